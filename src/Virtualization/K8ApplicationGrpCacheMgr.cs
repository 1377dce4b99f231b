/*
 * Supplies the Kubernetes application group cache manager, created on the first read of Instance
 * and reused afterwards; it builds on the VM group cache base with the K8_APPGROUP cache type and
 * the APPGROUP entity type.
 */
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
using GALLANIX.Util.CommcellEntityCache.DB;

namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{
    //
    //Class provides capacity to cache server related information.
    //
    class K8ApplicationGrpCacheMgr : VMGroupCacheMgrBase
    {
        private static object lockObj = new object();

        public static K8ApplicationGrpCacheMgr Instance
        {
            get
            {
                // Once the instance exists, reads skip the lock, so only the first reads pay for
                // locking.
                if (_k8AppGrpMgr == null)
                {
                    lock (lockObj)
                    {
                        if (_k8AppGrpMgr == null)
                        {
                            _k8AppGrpMgr = new K8ApplicationGrpCacheMgr();
                        }
                    }
                }
                return _k8AppGrpMgr;
            }
        }

        private static K8ApplicationGrpCacheMgr _k8AppGrpMgr = null;

        private K8ApplicationGrpCacheMgr()
            : base("K8 Apps Group", CacheType.K8_APPGROUP, CvEntitiesMsg.EntityType.APPGROUP)
        {
        }
    }
}
