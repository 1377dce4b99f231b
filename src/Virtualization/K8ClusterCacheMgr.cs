/*
 * Supplies the Kubernetes cluster cache manager, created through Instance and reused on later
 * reads; it builds on the virtual server cache base with the K8_CLUSTER cache type and the virtual
 * server entity type.
 */
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
using GALLANIX.Util.CommcellEntityCache.DB;

namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{
    //
    //Class provides capacity to cache server related information.
    //
    class K8ClusterCacheMgr : VirtualServerCacheMgrBase
    {
        private static object lockObj = new object();

        public static K8ClusterCacheMgr Instance
        {
            get
            {
                if (_k8ClusterMgr == null)
                {
                    lock (lockObj)
                    {
                        if (_k8ClusterMgr == null)
                        {
                            _k8ClusterMgr = new K8ClusterCacheMgr();
                        }
                    }
                }
                return _k8ClusterMgr;
            }
        }

        private static K8ClusterCacheMgr _k8ClusterMgr = null;

        /// <summary>
        /// The constructor is public, so code that calls it directly gets a separate object, not
        /// the one Instance returns.
        /// </summary>
        public K8ClusterCacheMgr()
            : base("K8 Cluster", CacheType.K8_CLUSTER, CvEntitiesMsg.EntityType.VirtualServer)
        {
        }
    }
}
