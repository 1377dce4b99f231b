/*
 * Provides the single, lazily created VM group cache, named VMGroup, with the VMGROUP cache type
 * and the EMDB_APP_TYPE_SUBCLIENT entity type; all of its behaviour comes from
 * VMGroupCacheMgrBase.
 */
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Helper;
using System;
using GALLANIX.Util.CommcellEntityCache.Constants;

namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{
    internal class VMGroupCacheMgr : VMGroupCacheMgrBase
    {
        private static object lockObj = new object();
        private static VMGroupCacheMgr _vmGroupMgr = null;

        public static VMGroupCacheMgr Instance
        {
            get
            {
                if (_vmGroupMgr == null)
                {
                    lock (lockObj)
                    {
                        // The inner test keeps two concurrent first callers from each building an
                        // instance.
                        if (_vmGroupMgr == null)
                        {
                            _vmGroupMgr = new VMGroupCacheMgr();
                        }
                    }
                }

                return _vmGroupMgr;
            }
        }

        private VMGroupCacheMgr() : base("VMGroup", CacheType.VMGROUP, CvEntitiesMsg.EntityType.EMDB_APP_TYPE_SUBCLIENT)
        {

        }
    }
}
