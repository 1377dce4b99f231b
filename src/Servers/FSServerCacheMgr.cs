/*
 * Exposes a single lazily created cache manager for file system servers, built on the shared
 * client-based server cache logic with the FSSERVER cache type.
 */
using System.Collections.Concurrent;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;
using MongoDB.Driver;

namespace GALLANIX.Util.CommcellEntityCache.Servers
{
    /// <summary>
    /// Entity manager class for file system server cache
    /// </summary>
    internal class FSServerCacheMgr : ServerCacheMgrBase
    {
        static readonly object lockObj = new object();
        static FSServerCacheMgr _fsServerMgr = null;

        public static FSServerCacheMgr Instance

        {
            get
            {
                if (_fsServerMgr == null)
                {
                    lock (lockObj)
                    {
                        // The repeated null test inside the lock keeps threads that queued on the
                        // first check from each constructing a new manager.
                        if (_fsServerMgr == null)
                        {
                            _fsServerMgr = new FSServerCacheMgr();
                        }
                    }
                }
                return _fsServerMgr;
            }
        }

        /// <summary>
        /// With FSSERVER as the primary type, the base filter admits only visible clients that have
        /// application ID 0 or an ID returned by GetFSAppIds.
        /// </summary>
        public FSServerCacheMgr() : base("FSServer", CacheType.FSSERVER, CvEntitiesMsg.EntityType.CLIENT)
        {

        }
    }
}
