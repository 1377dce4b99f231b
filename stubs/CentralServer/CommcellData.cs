// Stand-in for the central server's database: the shape of the commcell data file (JSON) that the
// central server stand-in answers from.
using System.Collections.Generic;
using AppMsg;
using CommonMsg;
using CvEntitiesMsg;

namespace CentralServer
{
    public class CommcellData
    {
        public CommcellSettings settings { get; set; }
        public int adminUserId { get; set; }
        /// <summary>Users who may view every entity.</summary>
        public List<int> viewAllUserIds { get; set; } = new List<int>();
        /// <summary>Per user id, per entity type asked for: the entities granted to that user.</summary>
        public Dictionary<int, Dictionary<EntityType, List<GenericEntity>>> permissions { get; set; } = new Dictionary<int, Dictionary<EntityType, List<GenericEntity>>>();
        /// <summary>Per application group id: the application ids in it.</summary>
        public Dictionary<int, List<int>> appGroups { get; set; } = new Dictionary<int, List<int>>();

        public List<ClientData> clients { get; set; } = new List<ClientData>();
        public List<VMStatusInfo> vms { get; set; } = new List<VMStatusInfo>();
        public List<SubClientInfo> vmGroups { get; set; } = new List<SubClientInfo>();
        public List<HypervisorData> hypervisors { get; set; } = new List<HypervisorData>();
        public List<LapTopClientInfo> devices { get; set; } = new List<LapTopClientInfo>();
        public List<UserInfo> users { get; set; } = new List<UserInfo>();
        public List<GroupInfo> userGroups { get; set; } = new List<GroupInfo>();
        public List<SecurityMsg.Role> roles { get; set; } = new List<SecurityMsg.Role>();
        public List<UMDSProvider> companies { get; set; } = new List<UMDSProvider>();
        public List<ApiMsg.PlanSummary> plans { get; set; } = new List<ApiMsg.PlanSummary>();
        public List<ServerGroup> serverGroups { get; set; } = new List<ServerGroup>();
    }

    public class CommcellSettings
    {
        public int webServerClientId { get; set; }
        /// <summary>Per client id: the connection string of the MongoDB on that client.</summary>
        public Dictionary<int, string> mongoDBConnectionStrings { get; set; } = new Dictionary<int, string>();
        public string mqConnectionString { get; set; }
    }

    /// <summary>
    /// A client (server) with what the client requests filter on.
    /// </summary>
    public class ClientData
    {
        public ClientInfo properties { get; set; }
        public bool isVM { get; set; }
        public bool isEpicClient { get; set; }
        public bool isArchiver { get; set; }
        public bool isInfrastructure { get; set; }
        public bool isLaptop { get; set; }
    }

    public class HypervisorData
    {
        public VSPseudoClientInfo properties { get; set; }
        public VSVendor vendor { get; set; }
    }
}
