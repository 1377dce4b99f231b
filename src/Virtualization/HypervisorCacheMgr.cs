/*
 * Supplies the hypervisor cache manager that the entity sync refresh list reads through Instance,
 * creating it on first access; the base class receives the cache name, the HYPERVISOR cache type
 * and the virtual server entity type.
 */
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
using GALLANIX.Util.CommcellEntityCache.DB;

namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{
    //
    //Class provides capacity to cache server related information.
    //
    class HypervisorCacheMgr : VirtualServerCacheMgrBase
    {
        private static object lockObj = new object();

        public static HypervisorCacheMgr Instance
        {
            get
            {
                if (_hypervisorMgr == null)
                {
                    // The lock and the second null check let only one of several racing threads
                    // create the instance.
                    lock (lockObj)
                    {
                        if (_hypervisorMgr == null)
                        {
                            _hypervisorMgr = new HypervisorCacheMgr();
                        }
                    }
                }
                return _hypervisorMgr;
            }
        }

        private static HypervisorCacheMgr _hypervisorMgr = null;

        public HypervisorCacheMgr()
            : base("Hypervisor", CacheType.HYPERVISOR, CvEntitiesMsg.EntityType.VirtualServer)
        {
        }
    }
}
