using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Security;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process User Group CT ActiveMQ messages
    /// </summary>
    internal class UserGroupCTConsumer : CTConsumer
    {
        public UserGroupCTConsumer() : base("UserGroup")
        {
            // Filters messages to user group entities only.
            targetEntityType = CvEntitiesMsg.EntityType.userGroup;
        }

        /// <summary>
        /// UPDATE, DELETE and UPDATE_ALL for user groups reach only the user group cache.
        /// </summary>
        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                UserGroupCacheMgr.Instance
            };
        }
    }
}
