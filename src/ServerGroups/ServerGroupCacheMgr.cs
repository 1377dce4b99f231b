/*
 * Keeps the MongoDB server group cache in step with the CommServe and with the cached servers that
 * embed group membership. Adding fetches group details, writes them, pulls those groups out of
 * every cached server and refetches each group's clients for the server cache manager; requested
 * IDs the CommServe no longer returns are deleted. Updating either patches cached documents from
 * custom payload fields and renames changed groups inside servers, or falls back to a full add.
 * Deleting pulls the groups from four server-type collections, and the remaining overrides supply
 * filter, fetch and conversion hooks.
 */
using Model = GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Helper;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using GALLANIX.Util.CommcellEntityCache.Servers;
using GALLANIX.WebServer.Services;

namespace GALLANIX.Util.CommcellEntityCache.ServerGroups
{
    internal class ServerGroupCacheMgr : CacheMgrBase<AppMsg.ServerGroup, Model.ServerGroup>
    {
        private static object lockObj = new object();
        private static ServerGroupCacheMgr _serverGroupMgr = null;
        public static ServerGroupCacheMgr Instance
        {
            get
            {
                // Double-checked locking, as in the other cache managers: only the first caller
                // that finds no instance creates one under the lock.
                if (_serverGroupMgr == null)
                {
                    lock (lockObj)
                    {
                        if (_serverGroupMgr == null)
                        {
                            _serverGroupMgr = new ServerGroupCacheMgr();
                        }
                    }
                }
                return _serverGroupMgr;
            }
        }

        public ServerGroupCacheMgr() : base("Server Group", CacheType.SERVERGROUP, CvEntitiesMsg.EntityType.CLIENT_GROUP)
        {
            // fieldMap translates custom payload types into document field paths when
            // UpdateEntities patches groups in place.
            this.fieldMap = new ServerGroupFieldMap();
        }

        #region CRUD Operations

        /// <summary>
        /// Private method to update server group associations in Dependent(s) cache.
        /// </summary>
        /// <param name="primaryEntityIds"></param>
        private void UpdateCGAssocForDependantCache(List<int> primaryEntityIds, int userId)
        {
            // A null list compares false here, so null and empty lists both just log a warning.
            if (primaryEntityIds?.Count > 0)
            {
                //UnSet stale associations in Server Cache
                var pullGroupsUpdate = Builders<Model.Server>.Update.PullFilter(
                    s => s.clientProperties.clientGroups,
                    cg => primaryEntityIds.Contains(cg.clientGroupId));
                // The filter s => true pulls the listed groups from every cached server, so
                // memberships removed at the CommServe do not linger; the loop below then writes
                // back the current members. Reading Result blocks until the update finishes, so
                // the pull completes before any refetch.
                var updateResult = cacheDbAccess.Server.UpdateManyAsync(s => true, pullGroupsUpdate);
                CacheBase.CacheLogger.Write(Severity.Verbose, $"Succesfully unset {cacheName} associations for [{updateResult.Result.ModifiedCount}] Servers"
                    , "UpdateCGAssocForDependantCache", 66);

                //Check whether the cache of other affected entities should be refreshed
                // Here Server depend on Server Group.
                // Get Clients and their Server Group details & update in Cache.
                foreach (int groupId in primaryEntityIds)
                {
                    // One CommServe request per group: for IDs [5, 7], the clients of group 5 are
                    // fetched and passed to the server cache manager, then those of group 7.
                    var response = CommservReqHelper.Instance.GetClientsForCGFromCommserver(CacheType.SERVERGROUP, userId, groupId);
                    ServerCacheMgr.Instance.AddEntitiesToCache_Wrapper(response);
                    CacheBase.CacheLogger.Write(Severity.Debug, $"Succesfully updated dependant Server Cache for {cacheName} [{groupId}]"
                        , "UpdateCGAssocForDependantCache", 75);
                }
                CacheBase.CacheLogger.Write(Severity.Trace, $"Succesfully updated dependant caches for [{primaryEntityIds.Count}] {cacheName}"
                    , "UpdateCGAssocForDependantCache", 79);
            }
            else
            {
                CacheBase.CacheLogger.Write(Severity.Warning, $"No {cacheName} received for association update."
                    , "UpdateCGAssocForDependantCache", 83);
            }
        }

        /// <summary>
        /// Private method to update server group name in Server cache
        /// </summary>
        /// <param name="renamedGroups"></param>
        private void UpdateDependantEntriesCGName(List<CvEntitiesMsg.GenericEntity> renamedGroups)
        {
            // A null list would throw here; the only caller passes a list it has checked to be
            // non-empty.
            foreach (var serverGroup in renamedGroups)
            {
                //Update Server Group in Server Cache
                var serverFilter = Builders<Model.Server>.Filter.ElemMatch(s => s.clientProperties.clientGroups, cg => cg.clientGroupId == serverGroup.clientGroupId);
                // FirstMatchingElement maps to MongoDB's positional operator, which renames only the array
                // element matched by the ElemMatch filter above in each server.
                var renameUpdate = Builders<Model.Server>.Update.Set(s => s.clientProperties.clientGroups.FirstMatchingElement().clientGroupName, serverGroup.clientGroupName);

                // Each rename waits on Result before the log line, so renames run one group at a
                // time.
                var updateResult = cacheDbAccess.Server.UpdateManyAsync(serverFilter, renameUpdate);

                CacheBase.CacheLogger.Write(Severity.Verbose, $"Succesfully updated {cacheName} name [{serverGroup.clientGroupName}] in [{updateResult.Result.ModifiedCount}] Servers."
                    , "UpdateDependantEntriesCGName", 98);
            }
            CacheBase.CacheLogger.Write(Severity.Trace, $"Succesfully updated [{renamedGroups.Count}] {cacheName} names in dependant caches."
                , "UpdateDependantEntriesCGName", 101);
        }

        /// <summary>
        /// Delete Server Group from dependent tables
        /// </summary>
        /// <param name="entities"></param>
        protected override void DeleteDependantEntities(List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            // Duplicate IDs are dropped; unlike AddEntities and UpdateEntities, entityType is not
            // checked here.
            List<int> primaryEntityIds = entities.Select(d => d.entityId).Distinct().ToList();

            // Unset in Server Table
            var pullGroupsUpdate = Builders<Model.Server>.Update.PullFilter(
                    s => s.clientProperties.clientGroups,
                    cg => primaryEntityIds.Contains(cg.clientGroupId));
            // All four UpdateManyAsync calls are started before any Result is read, so the log
            // line waits for every collection's pull to finish.
            var serverUpdate = cacheDbAccess.Server.UpdateManyAsync(s => true, pullGroupsUpdate);
            var fsServerUpdate = cacheDbAccess.FSServer.UpdateManyAsync(s => true, pullGroupsUpdate);
            var archiveServerUpdate = cacheDbAccess.ArchiveServer.UpdateManyAsync(s => true, pullGroupsUpdate);
            var epicClientUpdate = cacheDbAccess.EpicClient.UpdateManyAsync(s => true, pullGroupsUpdate);
            CacheBase.CacheLogger.Write(Severity.Trace, $"Successfully removed {cacheName} associations for [{serverUpdate.Result.ModifiedCount}] Servers, [{fsServerUpdate.Result.ModifiedCount}] File Servers, " +
                $"[{archiveServerUpdate.Result.ModifiedCount}] Archive Servers, [{epicClientUpdate.Result.ModifiedCount}] Epic Clients", "DeleteDependantEntities", 115);
        }

        /// <summary>
        /// Update the subset of provided Server Groups in the cache, with the updated information from commserv.
        /// </summary>
        /// <param name="userId">Commcell user, under whom the cache population is triggered.</param>
        /// <param name="entities">List containing entites whose information is to be updated.</param>
        internal override void UpdateEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            if (entities?.Count > 0)
            {
                //get distinct client group ids
                var entityIds = entities.Where(s => s.entityType == (int)primaryEntityType).ToList().Select(x => x.entityId).Distinct().ToList();

                var _filterExpression = Builders<Model.ServerGroup>.Filter.Where(x => entityIds.Contains(x.groups.clientGroup.clientGroupId));

                // Only groups already in the cache are considered, and their names are captured
                // now so a rename can be detected after the update.
                var clientGroupDocuments = cacheDbAccess.ServerGroup.Find(_filterExpression).ToList();
                List<CvEntitiesMsg.GenericEntity> clientGroupEntities = new List<CvEntitiesMsg.GenericEntity>();

                clientGroupDocuments.ForEach(serverGroup =>
                {
                    clientGroupEntities.Add(new CvEntitiesMsg.GenericEntity
                    {
                        _type_ = primaryEntityType,
                        entityType = (int)primaryEntityType,
                        entityId = serverGroup.groups.clientGroup.clientGroupId,
                        clientGroupId = serverGroup.groups.clientGroup.clientGroupId,
                        clientGroupName = serverGroup.groups.clientGroup.clientGroupName
                    });
                });

                // Three paths follow: an XML blob is ignored, a custom payload patches fields in
                // place, and anything else refreshes the groups from the CommServe.
                if (clientGroupEntities?.Count > 0)
                {
                    if (!string.IsNullOrEmpty(payload?.xmlBlob))
                    {
                        CacheBase.CacheLogger.Write(Severity.Debug, $"{cacheName} cache will not process XML blob. No updates will happen."
                            , "UpdateEntities", 148);
                    }
                    else if (payload?.customPayload?.Count > 0)
                    {
                        CacheBase.CacheLogger.Write(Severity.Debug, $"Processing [{payload.customPayload.Count}] custom payload for {cacheName} cache"
                            , "UpdateEntities", 152);

                        List<UpdateDefinition<Model.ServerGroup>> updateExpressions = new List<UpdateDefinition<Model.ServerGroup>>();
                        // Loop through all custom payloads for individual updates.
                        foreach (var item in payload.customPayload)
                        {
                            // Payload types with no mapped field are skipped. A CLIENT_GROUP_NAME
                            // item produces two Set operations, so a payload holding one name item
                            // and one unmapped item yields two updates.
                            string field = fieldMap.GetAttributeForPayloadType(item.payloadType);
                            if (!string.IsNullOrEmpty(field))
                            {
                                updateExpressions.Add(Builders<Model.ServerGroup>.Update.Set(field, item.val));

                                //custom payload provides data in a different format
                                if (item.payloadType == ApiMsg.CTEventCustomPayloadType.CLIENT_GROUP_NAME)
                                {
                                    updateExpressions.Add(Builders<Model.ServerGroup>.Update.Set(x => x.groups.clientGroup.clientGroupName, item.val));
                                }
                            }
                        }

                        if (updateExpressions?.Count > 0)
                        {
                            //combine the individual change requests
                            var finalUpdateExpression = Builders<Model.ServerGroup>.Update.Combine(updateExpressions);

                            //update in the database & log results
                            using (var cancelSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(CACHE_WRITE_TIMEOUT_MILLISECONDS)))
                            {
                                CacheBase.CacheLogger.Write(Severity.Debug, $"Preparing to update [{updateExpressions.Count}] fields for [{clientGroupEntities.Count}] {cacheName} in {cacheName} cache"
                                    , "UpdateEntities", 172);

                                // With IsUpsert false, a group removed from the cache since the
                                // Find above is not recreated by this update.
                                var dbCacheResponse = cacheDbAccess.ServerGroup.UpdateManyAsync(_filterExpression, finalUpdateExpression, new UpdateOptions { IsUpsert = false }, cancelSource.Token);

                                CacheBase.CacheLogger.Write(Severity.Debug, $"Updated [{dbCacheResponse.Result.ModifiedCount}] {cacheName} out of [{dbCacheResponse.Result.MatchedCount}] matching {cacheName}s in {cacheName} cache"
                                    , "UpdateEntities", 175);
                            }

                            //get all the cg ids & names updated
                            clientGroupDocuments = cacheDbAccess.ServerGroup.Find(_filterExpression).ToList();
                            // Keyed by group ID with groups.name as the value; ToDictionary would
                            // throw if two cached documents shared an ID.
                            var updatedGrpMap = clientGroupDocuments.Select(x => new
                            {
                                id = x.groups.clientGroup.clientGroupId,
                                name = x.groups.name
                            }).ToDictionary(x => x.id, x => x.name);

                            var changedGrpList = new List<CvEntitiesMsg.GenericEntity>();
                            foreach (CvEntitiesMsg.GenericEntity entity in clientGroupEntities)
                            {
                                // Only groups whose name actually changed are passed on: group 4
                                // going from A to B is renamed inside servers, while an unchanged
                                // group, or one missing from the re-read, is skipped.
                                if (updatedGrpMap.TryGetValue(entity.clientGroupId, out string newName) && newName != entity.clientGroupName)
                                {
                                    changedGrpList.Add(new CvEntitiesMsg.GenericEntity
                                    {
                                        _type_ = primaryEntityType,
                                        entityType = (int)primaryEntityType,
                                        entityId = entity.clientGroupId,
                                        clientGroupId = entity.clientGroupId,
                                        clientGroupName = newName
                                    });
                                }
                            }

                            if (changedGrpList?.Count > 0)
                            {
                                CacheBase.CacheLogger.Write(Severity.Info, $"Updating [{clientGroupDocuments.Count}] {cacheName} Names in Dependant Caches"
                                    , "UpdateEntities", 200);
                                UpdateDependantEntriesCGName(changedGrpList);
                            }
                        }
                    }
                    else
                    {
                        CacheBase.CacheLogger.Write(Severity.Trace, $"Updating [{clientGroupEntities.Count}] {cacheName} in {cacheName} cache"
                            , "UpdateEntities", 207);
                        // Without a usable payload the groups are fetched again from the CommServe
                        // rather than patched.
                        AddEntities(userId, clientGroupEntities); // Calls add, because we need to brining in new updated details
                    }

                }
                else
                {
                    CacheBase.CacheLogger.Write(Severity.Debug, $"No matching {cacheName}s found in cache for update operation"
                        , "UpdateEntities", 213);
                    // No CommServe request is made when none of the IDs are cached.
                    return;
                }
            }
        }
        /// <summary>
        /// Add Server Groups to the cache. Associate the server groups & update the dependent records.
        /// </summary>
        /// <param name="userId">Commcell user, under whom the cache population is triggered.</param>
        /// <param name="entities">List containing all the entities of the caches for which the entity is to be added</param>
        internal override void AddEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            // Any exception is logged with its full text and is not rethrown, so callers get no
            // signal that the add failed.
            try
            {
                if (entities?.Count > 0)
                {
                    // Take new Group Ids from payload and add
                    List<int> _entityIds = entities.Where(e => e.entityType == (int)primaryEntityType).Select(d => d.entityId).Distinct().ToList();

                    // Get all Client Groups from CS, on which action was performed.
                    // 4. Call CS API to get data for the Group Ids
                    List<int> _updatedCgIds = new List<int>();
                    // A requested group the CommServe does not return is treated as deleted
                    // further below.
                    var response = CommservReqHelper.Instance.GetClientGroupsFromCommserver(primaryCacheType, userId, _entityIds);
                    if (response?.groups?.Count > 0)
                    {
                        // 5. Update the information in the cache.
                        _updatedCgIds = response.groups.Select(x => x.clientGroup.clientGroupId).ToList();
                        // The group documents are written first, and the association refresh that
                        // follows uses only the IDs the CommServe returned.
                        this.AddEntitiesToCache(response);

                        // 6. Also scan the other Entities Cache,
                        // Update Server Group associations in Dependent Caches
                        this.UpdateCGAssocForDependantCache(_updatedCgIds, userId);
                    }
                    else
                    {
                        CacheBase.CacheLogger.Write(Severity.Trace, $"No {cacheName} returned from SQL server."
                        , "AddEntities", 241);
                    }

                    //7. Remove Cache Entries for Client Groups which have been deleted.
                    this.DeleteEntitiesFromCache(_entityIds.Except(_updatedCgIds).ToList(), false);
                }
                else
                {
                    CacheBase.CacheLogger.Write(Severity.Trace, $"Unable to find {cacheName} information in request. User : [{userId}]"
                        , "AddEntities", 249);
                }
            }
            catch (Exception ex)
            {
                CacheBase.CacheLogger.Write(Severity.Error, "" + ex, "AddEntities", 254);
            }
        }
        #endregion

        #region Base Overrides
        internal override void BuildBaseFilter(Model.UserEntityMap userEntityMap, out FilterDefinition<Model.ServerGroup> baseFilter)
        {
            // building the base filter
            baseFilter = Builders<Model.ServerGroup>.Filter.Where(_ => true);
            // Users with canViewAll keep the match-all filter; others see only groups whose IDs
            // appear among their visible entities of the primary type.
            if (!userEntityMap.canViewAll)
            {
                // Visible Server Group Ids
                var visibleServerGroupIds = userEntityMap.visibleEntities.Where(x => x._type_ == this.primaryEntityType).Select(x => x.clientGroupId).ToList();
                // The out parameter is assigned on both paths, since it starts as match-all and is
                // only replaced here.
                baseFilter = Builders<Model.ServerGroup>.Filter.Where(x => visibleServerGroupIds.Contains(x.groups.clientGroup.clientGroupId));
            }
        }

        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            // The request uses primaryCacheType rather than the cacheType argument.
            return CommservReqHelper.Instance.GetClientGroupsFromCommserver(this.primaryCacheType, _userId, _entityIds);
        }

        internal override List<AppMsg.ServerGroup> GetEntityListFromResponse(CSMessageBase response)
        {
            // Any other response type makes the as-cast null, and reading groups would then throw.
            return (response as AppMsg.GetServerListResp).groups;
        }

        internal override int GetIDFromEntity(AppMsg.ServerGroup entity)
        {
            return entity.clientGroup.clientGroupId;
        }

        internal override AppMsg.ServerGroup GetEntityFromModel(Model.ServerGroup model)
        {
            return model.groups;
        }

        internal override ProcessingInfoBase CreateGETResponse(List<AppMsg.ServerGroup> cacheResponse, int cacheRetCount)
        {
            // Cached results are wrapped in the same response type the CommServe fetch returns, so
            // one reader handles both.
            return new AppMsg.GetServerListResp() { filterQueryCount = cacheRetCount, groups = cacheResponse };
        }

        #endregion
    }
}
