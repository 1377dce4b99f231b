using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using GALLANIX.Util.CommcellEntityCache.DB;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Query;
using GALLANIX.WebServer.Services;
using MongoDB.Bson;
using MongoDB.Driver;

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Common cache manager: keeps one MongoDB collection of TModel documents, each holding one
    /// central server entity TEntity under _id = the entity's id, and answers the CacheMgr requests
    /// from it. Subclasses say how to fetch, read and identify their entities.
    /// </summary>
    internal abstract class CacheMgrBase<TEntity, TModel> : CacheMgr where TModel : Base, new()
    {
        protected const int CACHE_WRITE_TIMEOUT_MILLISECONDS = 60 * 1000;

        /// <summary>
        /// The model member that holds the entity.
        /// </summary>
        private static readonly PropertyInfo entityProperty = typeof(TModel).GetProperties().First(p => p.PropertyType == typeof(TEntity));

        protected string cacheName;
        protected CacheType primaryCacheType;
        protected CvEntitiesMsg.EntityType primaryEntityType;
        protected EntityFieldMap fieldMap;
        protected EntityDBAccess cacheDbAccess;

        protected CacheMgrBase(string _cacheName, CacheType _cacheType, CvEntitiesMsg.EntityType _entityType)
        {
            cacheName = _cacheName;
            primaryCacheType = _cacheType;
            primaryEntityType = _entityType;
            cacheDbAccess = new EntityDBAccess();
        }

        protected IMongoCollection<TModel> cacheCollection => cacheDbAccess.DB.GetCollection<TModel>(Collection.GetCollectionName(primaryCacheType));

        #region Subclass members
        internal abstract CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null);

        internal abstract List<TEntity> GetEntityListFromResponse(CSMessageBase response);

        internal abstract int GetIDFromEntity(TEntity entity);

        internal abstract TEntity GetEntityFromModel(TModel model);

        /// <summary>
        /// Wraps one page of entities and the total match count in this cache's response message.
        /// A cache that builds its response in its own GetEntityList has none.
        /// </summary>
        internal virtual ProcessingInfoBase CreateGETResponse(List<TEntity> cacheResponse, int cacheRetCount)
        {
            throw new NotSupportedException($"{cacheName} cache builds its response in GetEntityList");
        }

        /// <summary>
        /// Limits a user to the entities of this cache's entity type that the user may see; a user
        /// who can view all sees everything.
        /// </summary>
        internal virtual void BuildBaseFilter(UserEntityMap userEntityMap, out FilterDefinition<TModel> baseFilter)
        {
            baseFilter = Builders<TModel>.Filter.Where(_ => true);
            if (!userEntityMap.canViewAll)
            {
                List<int> visibleEntityIds = userEntityMap.visibleEntities.Where(x => x._type_ == primaryEntityType)
                                                .Select(x => x.entityId).Distinct().ToList();
                baseFilter = Builders<TModel>.Filter.In(fieldMap.GetIDField(), visibleEntityIds);
            }
        }

        /// <summary>
        /// One page of the user's entities that match the request, with the total match count.
        /// </summary>
        protected virtual ProcessingInfoBase GetEntityList(int _userId, ApiMsg.CommcellEntityListReq listReq, UserEntityMap userEntityMap)
        {
            QueryDefinition<TModel> queryDef = QueryBuilder<TModel>.BuildQuery(listReq);
            FilterDefinition<TModel> dbFilter = GetUserFilter(queryDef, userEntityMap);

            long count = cacheCollection.CountDocuments(dbFilter);
            List<TModel> modelObjs = cacheCollection.Find(dbFilter, new FindOptions { Collation = new Collation("en") })
                .Sort(queryDef.sortDef)
                .Skip(queryDef.offset)
                .Limit(queryDef.limit)
                .Project<TModel>(queryDef.projectDef)
                .ToList();

            return CreateGETResponse(modelObjs.Select(GetEntityFromModel).ToList(), (int)count);
        }

        /// <summary>
        /// Carries a change of the given entities into the caches that hold copies of them.
        /// previousEntities, when given, are the cached copies from before the change.
        /// </summary>
        internal virtual void UpdateDependantEntities(List<TEntity> entities, List<TEntity> previousEntities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            CacheLogger.Write(Severity.Debug, $"No dependant caches to update for {cacheName}");
        }

        /// <summary>
        /// Removes what other caches hold of the deleted entities.
        /// </summary>
        protected virtual void DeleteDependantEntities(List<CvEntitiesMsg.GenericEntity> primaryEntities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            CacheLogger.Write(Severity.Debug, $"No dependant caches to clear for {cacheName}");
        }
        #endregion

        #region CacheMgr
        internal override ProcessingInfoBase GetEntityListForUser(int _userId, ApiMsg.CommcellEntityListReq req, UserEntityMap userEntityMap)
        {
            if (req?.hardRefresh == true)
            {
                CacheLogger.Write(Severity.Info, $"Hard refresh requested for {cacheName} cache");
                RefreshCache();
            }
            return GetEntityList(_userId, req, userEntityMap);
        }

        /// <summary>
        /// Matches the search text on the fields the request names, else on the field map's global
        /// search fields, else on the primary field.
        /// </summary>
        internal override ProcessingInfoBase GetGlobalSearchEntityListForUser(int _userId, ApiMsg.CommcellEntityListReq req, UserEntityMap userEntityMap)
        {
            List<string> searchFields = req?.fullSearchFilter?.attrPath;
            if (!(searchFields?.Count > 0))
            {
                searchFields = fieldMap.GetGlobalSearchFieldList();
            }
            if (searchFields.Count == 0)
            {
                searchFields = new List<string> { fieldMap.GetPrimaryField() };
            }

            // The request is shared by the caches searched in parallel, so each gets its own copy.
            var searchReq = new ApiMsg.CommcellEntityListReq
            {
                rowFilter = req?.rowFilter,
                colFilter = req?.colFilter,
                sortCriteria = req?.sortCriteria,
                groupByCriteria = req?.groupByCriteria,
                offset = req?.offset ?? 0,
                limit = req?.limit ?? 0,
                fullSearchFilter = new ApiMsg.CommcellEntityFullSearchCriteria
                {
                    attrPath = searchFields,
                    searchStrRegEx = req?.fullSearchFilter?.searchStrRegEx
                }
            };
            return GetEntityList(_userId, searchReq, userEntityMap);
        }

        internal override int GetEntityCountForUser(int _userId, ApiMsg.CommcellEntityListReq listReq, UserEntityMap userEntityMap)
        {
            return (int)cacheCollection.CountDocuments(GetUserFilter(QueryBuilder<TModel>.BuildQuery(listReq), userEntityMap));
        }

        internal override List<AggregationCount> GetEntityCountGroupByFieldForUser(int _userId, ApiMsg.CommcellEntityListReq listReq, UserEntityMap userEntityMap)
        {
            var counts = new List<AggregationCount>();
            FilterDefinition<TModel> dbFilter = GetUserFilter(QueryBuilder<TModel>.BuildQuery(listReq), userEntityMap);

            foreach (string groupByField in listReq?.groupByCriteria?.groupByAttrList ?? new List<string>())
            {
                var groups = cacheCollection.Aggregate()
                    .Match(dbFilter)
                    .Group(new BsonDocument
                    {
                        { "_id", "$" + fieldMap.GetMapValForField(groupByField) },
                        { "count", new BsonDocument("$sum", 1) }
                    })
                    .ToList();

                counts.AddRange(groups.Select(g => new AggregationCount
                {
                    groupBy = g["_id"].IsBsonNull ? string.Empty : g["_id"].ToString(),
                    count = g["count"].ToInt32()
                }));
            }
            return counts;
        }

        /// <summary>
        /// Fetches the entities from the central server and writes them into the cache; those it no
        /// longer returns leave the cache. Renames reach the dependant caches.
        /// </summary>
        internal override void AddEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            List<int> entityIds = GetIdsOfOwnType(entities);
            if (entityIds.Count == 0)
            {
                CacheLogger.Write(Severity.Debug, $"No {cacheName} entities in request to add");
                return;
            }

            CSMessageBase response = GetResponseFromCSDB(primaryCacheType, userId, entityIds);
            List<TEntity> freshEntities = (response == null ? null : GetEntityListFromResponse(response)) ?? new List<TEntity>();
            List<int> freshIds = freshEntities.Select(GetIDFromEntity).ToList();

            List<TEntity> cachedEntities = cacheCollection.Find(Builders<TModel>.Filter.In(x => x._id, freshIds)).ToList()
                                            .Select(GetEntityFromModel).ToList();
            List<int> cachedIds = cachedEntities.Select(GetIDFromEntity).ToList();

            AddEntitiesToCache(response);
            DeleteEntitiesFromCache(entityIds.Except(freshIds).ToList(), false);

            if (cachedEntities.Count > 0)
            {
                UpdateDependantEntities(freshEntities.Where(e => cachedIds.Contains(GetIDFromEntity(e))).ToList(), cachedEntities);
            }
        }

        /// <summary>
        /// Updates the cached entities among the given ones: a custom payload is applied to their
        /// documents, else they are fetched again.
        /// </summary>
        internal override void UpdateEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            List<int> entityIds = GetIdsOfOwnType(entities);
            FilterDefinition<TModel> cachedFilter = Builders<TModel>.Filter.In(x => x._id, entityIds);
            List<TModel> cachedModels = entityIds.Count > 0 ? cacheCollection.Find(cachedFilter).ToList() : new List<TModel>();
            if (cachedModels.Count == 0)
            {
                CacheLogger.Write(Severity.Debug, $"No matching {cacheName}s found in cache for update operation");
                return;
            }

            if (payload?.customPayload?.Count > 0)
            {
                UpdateDefinition<TModel> update = CustomPayloadBuilder<TModel>.BuildUpdateDefinition(payload, fieldMap, out int updateCount);
                if (updateCount > 0)
                {
                    using (var cancelSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(CACHE_WRITE_TIMEOUT_MILLISECONDS)))
                    {
                        UpdateResult result = cacheCollection.UpdateMany(cachedFilter, update, null, cancelSource.Token);
                        CacheLogger.Write(Severity.Debug, $"Updated [{result.ModifiedCount}] out of [{result.MatchedCount}] {cacheName}s from custom payload");
                    }
                    List<TEntity> updatedEntities = cacheCollection.Find(cachedFilter).ToList().Select(GetEntityFromModel).ToList();
                    UpdateDependantEntities(updatedEntities, cachedModels.Select(GetEntityFromModel).ToList(), payload);
                }
            }
            else
            {
                List<int> cachedIds = cachedModels.Select(m => m._id).ToList();
                AddEntities(userId, entities.Where(e => cachedIds.Contains(e.entityId)).ToList());
            }
        }

        internal override void DeleteEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            DeleteEntitiesFromCache(GetIdsOfOwnType(entities), true);
        }

        /// <summary>
        /// Fetches every entity of this cache from the central server as the admin user; the cache
        /// then holds exactly those. False when the central server gives no entity list.
        /// </summary>
        internal override bool RefreshCache()
        {
            CSMessageBase response = GetResponseFromCSDB(primaryCacheType, AuthDBRef.GetAdminUserId());
            List<TEntity> entities = response == null ? null : GetEntityListFromResponse(response);
            if (entities == null)
            {
                CacheLogger.Write(Severity.Error, $"No {cacheName}s received from the central server. Cache left as it was.");
                return false;
            }

            List<int> entityIds = entities.Select(GetIDFromEntity).ToList();
            AddEntitiesToCache(response);
            DeleteResult result = cacheCollection.DeleteMany(Builders<TModel>.Filter.Nin(x => x._id, entityIds));
            CacheLogger.Write(Severity.Info, $"Refreshed {cacheName} cache with [{entityIds.Count}] entities; [{result.DeletedCount}] stale ones removed");
            return true;
        }
        #endregion

        #region Cache writes
        /// <summary>
        /// Upserts every entity of a central server response, each as one document.
        /// </summary>
        protected void AddEntitiesToCache(CSMessageBase response)
        {
            List<TEntity> entities = response == null ? null : GetEntityListFromResponse(response);
            if (!(entities?.Count > 0))
            {
                return;
            }

            int createdAt = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var writes = entities.Select(entity =>
            {
                var model = new TModel { _id = GetIDFromEntity(entity), created_at = createdAt };
                entityProperty.SetValue(model, entity);
                return new ReplaceOneModel<TModel>(Builders<TModel>.Filter.Eq(x => x._id, model._id), model) { IsUpsert = true };
            }).ToList();

            using (var cancelSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(CACHE_WRITE_TIMEOUT_MILLISECONDS)))
            {
                BulkWriteResult<TModel> result = cacheCollection.BulkWrite(writes, null, cancelSource.Token);
                CacheLogger.Write(Severity.Debug, $"Wrote [{writes.Count}] {cacheName}s to cache; [{result.Upserts.Count}] new");
            }
        }

        /// <summary>
        /// Removes the entities with these ids, and with deleteDependants what other caches hold of
        /// them.
        /// </summary>
        protected void DeleteEntitiesFromCache(List<int> entityIds, bool deleteDependants)
        {
            if (!(entityIds?.Count > 0))
            {
                return;
            }

            DeleteResult result = cacheCollection.DeleteMany(Builders<TModel>.Filter.In(x => x._id, entityIds));
            CacheLogger.Write(Severity.Debug, $"Removed [{result.DeletedCount}] {cacheName}s from cache");

            if (deleteDependants)
            {
                DeleteDependantEntities(entityIds.Select(id => new CvEntitiesMsg.GenericEntity
                {
                    _type_ = primaryEntityType,
                    entityType = (int)primaryEntityType,
                    entityId = id
                }).ToList());
            }
        }
        #endregion

        /// <summary>
        /// The request's filters within the user's scope.
        /// </summary>
        private FilterDefinition<TModel> GetUserFilter(QueryDefinition<TModel> queryDef, UserEntityMap userEntityMap)
        {
            BuildBaseFilter(userEntityMap, out FilterDefinition<TModel> baseFilter);
            return queryDef.filter != null ? Builders<TModel>.Filter.And(baseFilter, queryDef.filter) : baseFilter;
        }

        private List<int> GetIdsOfOwnType(List<CvEntitiesMsg.GenericEntity> entities)
        {
            return entities?.Where(e => e.entityType == (int)primaryEntityType).Select(e => e.entityId).Distinct().ToList() ?? new List<int>();
        }
    }
}
