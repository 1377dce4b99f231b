/*
 * Exposes a single lazily created cache manager for archive servers, which reuses the client-based
 * server cache logic under the ARCHIVESERVER cache type.
 */
using System.Collections.Concurrent;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;
using MongoDB.Driver;

namespace GALLANIX.Util.CommcellEntityCache.Servers
{
    /// <summary>
    /// Entity manager class for archive server cache
    /// </summary>
    internal class ArchiveServerCacheMgr : ServerCacheMgrBase
    {
        static readonly object lockObj = new object();
        static ArchiveServerCacheMgr _archiveServerMgr = null;

        public static ArchiveServerCacheMgr Instance

        {
            get
            {
                if (_archiveServerMgr == null)
                {
                    lock (lockObj)
                    {
                        // This second check runs under the lock, so a thread that waited there
                        // returns the manager another thread just built instead of replacing it.
                        if (_archiveServerMgr == null)
                        {
                            _archiveServerMgr = new ArchiveServerCacheMgr();
                        }
                    }
                }

                return _archiveServerMgr;
            }
        }

        /// <summary>
        /// Because the cache type is not SERVER, BuildBaseFilter keeps only visible clients whose
        /// application ID is 0 or one of the FS application IDs.
        /// </summary>
        public ArchiveServerCacheMgr() : base("Archive Server", CacheType.ARCHIVESERVER, CvEntitiesMsg.EntityType.CLIENT)
        {

        }
    }
}
