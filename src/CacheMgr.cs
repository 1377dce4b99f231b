using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Contract for an entity cache manager: per-user counts, grouped counts, filtered and
    /// global-search listing, add, update and delete of entities, and full refresh.
    /// </summary>
    public abstract class CacheMgr : CacheBase
    {
        /// <summary>
        /// Runs the base constructor, so creating any manager fills the shared static services.
        /// </summary>
        protected CacheMgr() : base()
        {
        }

        /// <summary>
        /// Counts the entities the user can see that match the request, scoped by the user's entity
        /// map.
        /// </summary>
        internal abstract int GetEntityCountForUser(int _userId, ApiMsg.CommcellEntityListReq listReq, UserEntityMap userEntityMap);        

        /// <summary>
        /// Same scope as the plain count, but split into one AggregationCount per value of the
        /// grouping field.
        /// </summary>
        internal abstract List<GALLANIX.Util.CommcellEntityCache.AggregationCount> GetEntityCountGroupByFieldForUser(int _userId, 
            ApiMsg.CommcellEntityListReq listReq, UserEntityMap userEntityMap);

        /// <summary>
        /// Gets entities from database using global search string
        /// </summary>
        /// <param name="_userId">user id</param>
        /// <param name="req">request object containing clientId and filter</param>
        /// <returns></returns>
        internal abstract ProcessingInfoBase GetGlobalSearchEntityListForUser(int _userId, ApiMsg.CommcellEntityListReq req, UserEntityMap userEntityMap);

        /// <summary>
        /// Gets entities from database using filters
        /// </summary>
        /// <param name="_userId">user id</param>
        /// <param name="req">request object containing clientId and filter</param>
        /// <returns></returns>
        internal abstract ProcessingInfoBase GetEntityListForUser(int _userId, ApiMsg.CommcellEntityListReq req, UserEntityMap userEntityMap);

        /// <summary>
        /// Update an entity in the app cache and in the database
        /// </summary>
        /// <param name="userId">Useful if triggered by a user action like web ui</param>
        /// <param name="entities">The entity collection that has changed</param>
        /// <param name="payload">Optional - supply if data was changed using OMS async resonse</param>
        internal abstract void UpdateEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null);

        /// <summary>
        /// Add entity in the app cache and in the database
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="entities"></param>
        /// <param name="payload">Optional - supply if data was changed using OMS async resonse</param>
        internal abstract void AddEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null);

        /// <summary>
        /// Delete entity in the app cache and in the database
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="entities"></param>
        /// <param name="payload">Optional - supply if data was changed using OMS async resonse</param>
        internal abstract void DeleteEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null);

        /// <summary>
        /// Rebuilds the cache; the returned flag reports whether the refresh succeeded.
        /// </summary>
        internal abstract bool RefreshCache();
    }
}
