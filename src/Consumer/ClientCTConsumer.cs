/*
 * Consumer for client entities: clientType entities pass ProcessMessage's filter, and UPDATE,
 * DELETE and UPDATE_ALL fan out to the nine caches below.
 */
using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Device;
using GALLANIX.Util.CommcellEntityCache.Servers;
using GALLANIX.Util.CommcellEntityCache.Virtualization;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process client CT ActiveMQ messages
    /// </summary>
    internal class ClientCTConsumer : CTConsumer
    {
        public ClientCTConsumer() : base("Client")
        {
            targetEntityType = CvEntitiesMsg.EntityType.clientType;
        }

        /// <summary>
        /// Builds a new list on each call. ADD does not use it, since ADD picks caches per entity
        /// from the database associations.
        /// </summary>
        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                ServerCacheMgr.Instance,
                FSServerCacheMgr.Instance,
                ArchiveServerCacheMgr.Instance,
                EpicClientCacheMgr.Instance,

                DeviceCacheMgr.Instance,
                VMCacheMgr.Instance,
                K8ApplicationCacheMgr.Instance,
                HypervisorCacheMgr.Instance,
                K8ClusterCacheMgr.Instance
            };
        }
    }
}
