// Stand-in for the product's generated security message library (SecurityMsg): role messages.
using System.Collections.Generic;
using AppMsg;
using CvEntitiesMsg;

namespace SecurityMsg
{
    public class Role
    {
        public RoleEntity role { get; set; }
    }

    public class GetRolesPropertiesRequest : CSMessageBase
    {
        public ProcessingInstructionInfo processinginstructioninfo { get; set; }
        public ListPropertyLevels listPropertyLevel { get; set; }
        public List<RoleEntity> roleEntity { get; set; }
    }

    public class GetRolesPropertiesResponse : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<Role> roleProperties { get; set; }
    }
}
