/*
 * Exposes a single lazily created cache manager for Epic clients, which reuses the client-based
 * server cache logic under the EPICCLIENT cache type.
 */
using System.Collections.Concurrent;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
namespace GALLANIX.Util.CommcellEntityCache.Servers
{
    /// <summary>
    /// Entity manager class for epic client cache
    /// </summary>
    internal class EpicClientCacheMgr : ServerCacheMgrBase
    {
        static readonly object lockObj = new object();
        static EpicClientCacheMgr _epicClientMgr = null;

        public static EpicClientCacheMgr Instance

        {
            get
            {
                if (_epicClientMgr == null)
                {
                    lock (lockObj)
                    {
                        // Rechecking under the lock stops a thread that waited on it from
                        // overwriting a manager that another thread has already created.
                        if (_epicClientMgr == null)
                        {
                            _epicClientMgr = new EpicClientCacheMgr();
                        }
                    }
                }

                return _epicClientMgr;
            }
        }

        /// <summary>
        /// EPICCLIENT is not SERVER, so user filtering follows the FS application rule in
        /// BuildBaseFilter rather than admitting every visible client.
        /// </summary>
        public EpicClientCacheMgr() : base("Epic Client", CacheType.EPICCLIENT, CvEntitiesMsg.EntityType.CLIENT)
        {

        }
    }
}
