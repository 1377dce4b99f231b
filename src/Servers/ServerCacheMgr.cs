/*
 * Exposes a single lazily created manager for the general server cache and lets internal code push
 * a client-properties response into that cache.
 */
using System.Collections.Concurrent;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;
using MongoDB.Driver;

namespace GALLANIX.Util.CommcellEntityCache.Servers
{
    /// <summary>
    /// Entity manager class for server cache
    /// </summary>
    internal class ServerCacheMgr : ServerCacheMgrBase
    {
        static readonly object lockObj = new object();
        static ServerCacheMgr _serverMgr = null;

        public static ServerCacheMgr Instance

        {
            get
            {
                if (_serverMgr == null)
                {
                    lock (lockObj)
                    {
                        // Checked again under the lock so that concurrent first callers end up
                        // sharing one manager.
                        if (_serverMgr == null)
                        {
                            _serverMgr = new ServerCacheMgr();
                        }
                    }
                }

                return _serverMgr;
            }
        }

        /// <summary>
        /// SERVER is the only cache type whose base filter admits every visible client regardless
        /// of application ID.
        /// </summary>
        public ServerCacheMgr() : base("Server", CacheType.SERVER, CvEntitiesMsg.EntityType.CLIENT)
        {

        }

        /// <summary>
        /// Forwards a client-properties response to the inherited AddEntitiesToCache, so callers
        /// outside the class hierarchy can populate this cache.
        /// </summary>
        internal void AddEntitiesToCache_Wrapper(AppMsg.GetClientPropertiesResponse resp)
        {
            AddEntitiesToCache(resp);
        }

    }
}
