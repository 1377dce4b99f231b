/*
 * Routes client group change tracking messages to the server group cache, the only cache used for
 * UPDATE, DELETE and UPDATE_ALL.
 */
using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.ServerGroups;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process client group CT ActiveMQ messages
    /// </summary>
    internal class ClientGroupCTConsumer : CTConsumer
    {
        public ClientGroupCTConsumer() : base("ClientGroup")
        {
            // Matched as an int against each incoming entity type.
            targetEntityType = CvEntitiesMsg.EntityType.clientGroupType;
        }

        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                ServerGroupCacheMgr.Instance
            };
        }
    }
}
