/*
 * Supplies the Kubernetes application cache manager, built on the VM cache base with the K8_APP
 * cache type and the virtual server entity type; its constructor is private, so outside code
 * reaches the one object only through Instance.
 */
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
using GALLANIX.Util.CommcellEntityCache.DB;

namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{
    //
    //Class provides capacity to cache server related information.
    //
    class K8ApplicationCacheMgr : VMCacheMgrBase
    {
        private static object lockObj = new object();

        public static K8ApplicationCacheMgr Instance
        {
            get
            {
                if (_k8AppMgr == null)
                {
                    lock (lockObj)
                    {
                        // Checked again under the lock because another thread may have created the
                        // instance while this one waited.
                        if (_k8AppMgr == null)
                        {
                            _k8AppMgr = new K8ApplicationCacheMgr();
                        }
                    }
                }
                return _k8AppMgr;
            }
        }

        private static K8ApplicationCacheMgr _k8AppMgr = null;

        private K8ApplicationCacheMgr()
            : base("K8 Application", CacheType.K8_APP, CvEntitiesMsg.EntityType.VirtualServer)
        {
        }
    }
}
