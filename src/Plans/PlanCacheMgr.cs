/*
 * Keeps plan summaries in a MongoDB-backed cache and copies changed plan names into other cached
 * collections that embed a plan reference. A single shared manager is created lazily through
 * Instance. UpdateDependantEntities works out which plans were renamed, then starts one task per
 * target collection and waits for all of them. GetEntityList serves a filtered, sorted and paged
 * plan list with a total match count, then fills association counts from the CommServe database.
 * The small overrides at the end fetch plans from the CommServe, pull the list out of the
 * response, key each entity by planId and map stored documents back to summaries.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using Model = GALLANIX.Util.CommcellEntityCache.Model;
using MongoDB.Driver;
using System.Linq;
using GALLANIX.WebServer.Services;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALLANIX.Util.CommcellEntityCache.Query;
using System;
using GALLANIX.Util.CommcellEntityCache.DB;

namespace GALLANIX.Util.CommcellEntityCache.Plans
{
    /// <summary>
    /// Stores ApiMsg.PlanSummary entities as Model.Plan documents. The private constructor passes
    /// the cache name, cache type and entity type to the base class.
    /// </summary>
    internal class PlanCacheMgr : CacheMgrBase<ApiMsg.PlanSummary, Model.Plan>
    {
        /// <summary>
        /// Shared lock that only guards the first creation of the manager.
        /// </summary>
        private static object lockObj = new object();
        private static PlanCacheMgr _planMgr;

        /// <summary>
        /// Double-checked locking: once the manager exists, the outer null check skips the lock.
        /// </summary>
        public static PlanCacheMgr Instance
        {
            get
            {
                if (_planMgr == null)
                {
                    lock (lockObj)
                    {
                        // Checked again under the lock, so two threads that both saw null build
                        // only one manager.
                        if (_planMgr == null)
                        {
                            _planMgr = new PlanCacheMgr();
                        }
                    }
                }

                return _planMgr;
            }
        }
        /// <summary>
        /// Private, so Instance is the only way to get a manager. fieldMap is set before any caller
        /// can reach the object.
        /// </summary>
        private PlanCacheMgr() : base("Plan", CacheType.PLAN, CvEntitiesMsg.EntityType.entityDomainPlan)
        {
            fieldMap = new PlanFieldMap();
        }

        /// <summary>
        /// entityList holds the fresh plans whose names go into the dependent caches. previousEntityList,
        /// when given, holds the cached copies from before the change, used to find the renamed ones.
        /// </summary>
        internal override void UpdateDependantEntities(List<ApiMsg.PlanSummary> entityList, List<ApiMsg.PlanSummary> previousEntityList, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            // Any payload makes the call a no-op after logging, so only list-based changes are
            // propagated.
            if (payload != null)
            {
                CacheLogger.Write(Severity.Information, cacheName + " will not process any custom payload for updating Dependant Entities. UpdateDependantEntities operation will be skipped.", nameof(UpdateDependantEntities));
                return;
            }

            List<ApiMsg.PlanSummary> planSummaryList;
            // Without previous copies, every entity in entityList is treated as renamed and pushed
            // to the dependants.
            if (previousEntityList != null)
            {
                // ToDictionary throws ArgumentException if previousEntityList holds the same
                // planId twice.
                Dictionary<int, string> planID2NameDict = previousEntityList.ToDictionary(x => x.plan.planId, x => x.plan.planName);

                // Only plans whose fresh name differs from the name in previousEntityList go on, so a
                // summary-only change does not touch dependant caches. The indexer throws
                // KeyNotFoundException if an entity in entityList has no planId in previousEntityList.
                // Example: fresh {7:"Gold", 9:"Bronze"} and cached {7:"Gold", 9:"Silver"} leave only
                // plan 9, and it carries the new name "Bronze".
                planSummaryList = entityList?.Where(s => planID2NameDict[s.plan.planId] != s.plan.planName)?.ToList();
                
                CacheLogger.Write(Severity.Information, $" [{planSummaryList?.Count ?? 0}]  out of [{entityList?.Count ?? 0}] {cacheName} updates will be proccesed for UpdateDepedantEntities operation.", nameof(UpdateDependantEntities));
            }
            else
                planSummaryList = entityList;

            // Only an empty list returns here. With a null list, the ?. comparison yields false
            // and execution goes on.
            if (planSummaryList?.Count == 0)
            {
                CacheLogger.Write(Severity.Debug, "No entities provided to update dependant cache(s) for [" + cacheName + "]", nameof(UpdateDependantEntities));
                return;
            }

            // Each target collection gets its own task. Inside each task, Parallel.ForEach runs
            // one UpdateMany per plan, so all collections are updated at the same time and no
            // order between them is kept.
            var tasks = new List<Task>();

            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    // Plan documents whose parent is this plan get both the parent's name and its
                    // summary, not just the name.
                    var update = Builders<Model.Plan>.Update
                        .Set("plans.parent.planName", planSummary.plan.planName)
                        .Set("plans.parent.planSummary", planSummary.plan.planSummary);

                    var filter = Builders<Model.Plan>.Filter.Where(x => x.plans.parent.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.Plan.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] {2} derived from {3} entity Id : [{4}]; name : [{5}]", result.ModifiedCount, result.MatchedCount, cacheName, cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));
                });

            }));

            // The four server collections each get two tasks: one for the client's own plan and
            // one for the plan on the default backup set. The foreach variable is fresh in each
            // iteration, so each lambda updates its own collection.
            foreach (var serverCache in new List<IMongoCollection<Model.Server>>() { cacheDbAccess.FSServer, cacheDbAccess.ArchiveServer, cacheDbAccess.EpicClient, cacheDbAccess.Server })
            {

                tasks.Add(Task.Factory.StartNew(() =>
                {

                    Parallel.ForEach(planSummaryList, (planSummary) =>
                    {

                        // Only the name is rewritten. Documents that already hold the new name
                        // count as matched but not modified in the log.
                        var update = Builders<Model.Server>.Update
                        .Set("clientProperties.clientProps.plan.planName", planSummary.plan.planName);

                        var filter = Builders<Model.Server>.Filter.Where(x => x.clientProperties.clientProps.plan.planId == planSummary.plan.planId);
                        var result = serverCache.UpdateMany(filter, update);
                        CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [{2}] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                            result.ModifiedCount, result.MatchedCount, serverCache.CollectionNamespace.CollectionName,
                            cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                    });
                }));

                tasks.Add(Task.Factory.StartNew(() =>
                {
                    Parallel.ForEach(planSummaryList, (planSummary) =>
                    {

                        // The [0] index means only the first entry of idaList is matched and
                        // updated; plans set on later entries are left as they are.
                        var update = Builders<Model.Server>.Update
                            .Set(x => x.clientProperties.client.idaList[0].summary.defaultBackupset.planEntity.planName, planSummary.plan.planName);

                        var filter = Builders<Model.Server>.Filter.Where(x => x.clientProperties.client.idaList[0].summary.defaultBackupset.planEntity.planId == planSummary.plan.planId);
                        var result = serverCache.UpdateMany(filter, update);
                        CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [{2}] cache having Default Backupset associated with {3} entity Id : [{4}]; name : [{5}]",
                            result.ModifiedCount, result.MatchedCount, serverCache.CollectionNamespace.CollectionName,
                            cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                    });
                }));

            }

            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    // VM documents are matched on the plan inside vmStatusInfoList.
                    var update = Builders<Model.VM>.Update.Set("vmStatusInfoList.plan.planName", planSummary.plan.planName);
                    var filter = Builders<Model.VM>.Filter.Where(x => x.vmStatusInfoList.plan.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.VM.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [{2}] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                        result.ModifiedCount, result.MatchedCount, cacheDbAccess.VM.CollectionNamespace.CollectionName,
                        cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                });
            }));

            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    var update = Builders<Model.VMGroup>.Update.Set("subClientProperties.planEntity.planName", planSummary.plan.planName);
                    var filter = Builders<Model.VMGroup>.Filter.Where(x => x.subClientProperties.planEntity.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.VMGroup.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [{2}] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                        result.ModifiedCount, result.MatchedCount, cacheDbAccess.VMGroup.CollectionNamespace.CollectionName,
                        cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                });
            }));

            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    var update = Builders<Model.User>.Update.Set(x => x.users.plan.planName, planSummary.plan.planName);
                    var filter = Builders<Model.User>.Filter.Where(x => x.users.plan.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.User.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [{2}] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                        result.ModifiedCount, result.MatchedCount, cacheDbAccess.User.CollectionNamespace.CollectionName,
                        cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));


                });
            }));

            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    var update = Builders<Model.UserGroup>.Update.Set(x => x.userGroups.plan.planName, planSummary.plan.planName);
                    var filter = Builders<Model.UserGroup>.Filter.Where(x => x.userGroups.plan.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.UserGroup.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [[{2}]] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                        result.ModifiedCount, result.MatchedCount, cacheDbAccess.UserGroup.CollectionNamespace.CollectionName,
                        cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                });
            }));

            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    // The K8Application collection is addressed through Model.VM builders, so its
                    // documents are matched and updated by the same vmStatusInfoList.plan paths as
                    // VMs.
                    var update = Builders<Model.VM>.Update.Set(x => x.vmStatusInfoList.plan.planName, planSummary.plan.planName);
                    var filter = Builders<Model.VM>.Filter.Where(x => x.vmStatusInfoList.plan.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.K8Application.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [[{2}]] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                        result.ModifiedCount, result.MatchedCount, cacheDbAccess.K8Application.CollectionNamespace.CollectionName,
                        cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                });
            }));

            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    // K8ApplicationGrp is likewise addressed through Model.VMGroup builders, using
                    // the subClientProperties.planEntity paths.
                    var update = Builders<Model.VMGroup>.Update.Set(x => x.subClientProperties.planEntity.planName, planSummary.plan.planName);
                    var filter = Builders<Model.VMGroup>.Filter.Where(x => x.subClientProperties.planEntity.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.K8ApplicationGrp.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [{2}] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                        result.ModifiedCount, result.MatchedCount, cacheDbAccess.K8ApplicationGrp.CollectionNamespace.CollectionName,
                        cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                });
            }));


            tasks.Add(Task.Factory.StartNew(() =>
            {

                Parallel.ForEach(planSummaryList, (planSummary) =>
                {

                    // Devices carry the plan under clientsFileSystem.
                    var update = Builders<Model.Device>.Update.Set(x => x.clientsFileSystem.plan.planName, planSummary.plan.planName);
                    var filter = Builders<Model.Device>.Filter.Where(x => x.clientsFileSystem.plan.planId == planSummary.plan.planId);
                    var result = cacheDbAccess.Device.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, string.Format("Updated [{0}] out of [{1}] matching records in [{2}] cache associated with {3} entity Id : [{4}]; name : [{5}]",
                        result.ModifiedCount, result.MatchedCount, cacheDbAccess.Device.CollectionNamespace.CollectionName,
                        cacheName, planSummary.plan.planId, planSummary.plan.planName), nameof(UpdateDependantEntities));

                });
            }));

            // Tasks are waited on in list order. Wait rethrows a task's failure as an
            // AggregateException, which ends the method at the first failed task.
            tasks.ForEach((task) =>
            {
                task.Wait();
            });

        }
        
        /// <summary>
        /// Builds the query from listReq and ANDs it with the base filter for userEntityMap. The
        /// count and the page fetch then run in parallel on the same filter. The count ignores
        /// offset and limit, so it reports every match, not just those on the page.
        /// </summary>
        protected override ProcessingInfoBase GetEntityList(int _userId,
            ApiMsg.CommcellEntityListReq listReq, Model.UserEntityMap userEntityMap)
        {
            QueryDefinition<Model.Plan> queryDef = QueryBuilder<Model.Plan>.BuildQuery(listReq);
            BuildBaseFilter(userEntityMap, out FilterDefinition<Model.Plan> oBaseFilter);
            // A request without its own filter falls back to the base filter alone.
            var dbFilter =  queryDef.filter != null ? Builders<Model.Plan>.Filter.And(oBaseFilter, queryDef.filter) : oBaseFilter;

            // Filled inside getListTask and read only after WaitAll, so the outer code sees the
            // task's assignment.
            List<int> planIds = new List<int>();
            var countTask = Task<long>.Factory.StartNew(() => cacheDbAccess.Plan.CountDocuments(dbFilter));
            var getListTask = Task<List<Model.Plan>>.Factory.StartNew(() =>
            {

                // _id is always projected in, because association counts are matched back to plans
                // by _id even when the request's projection leaves it out.
                queryDef.projectDef = queryDef.projectDef.Include(x => x._id);
                // The "en" collation makes sorting follow English linguistic order rather than
                // binary string order.
                var modelObjs = (cacheDbAccess.Plan.Find(dbFilter,new FindOptions{ Collation = new Collation("en") }).
                    Sort(queryDef.sortDef).
                    Skip(queryDef.offset).
                    Limit(queryDef.limit).
                    Project<Model.Plan>(queryDef.projectDef)).ToList();
                // Only plans flagged isnumAssocEntitiesSet are sent for a count. Distinct keeps a
                // plan ID from being asked for twice.
                planIds = modelObjs.Where(x => x.plans.isnumAssocEntitiesSet).
                    Select(x => x._id).Distinct().ToList();

                return modelObjs;
            });


            // Sits outside the try, so a failed count or fetch surfaces as an AggregateException
            // from WaitAll.
            Task.WaitAll(countTask, getListTask);

            // A failed association lookup is only logged, and the page is still returned without
            // fresh counts.
            try
            {
                if (planIds?.Count > 0)
                {
                    // ToDictionary throws if the response repeats a planId; the catch below logs
                    // that like any other lookup failure.
                    var planAssocCountDict = CacheBase.PlanDbRef.AppPlanGetNumOfAssocEntities(planIds,_userId).planAssocEntitiesCount.ToDictionary(x => x.planId, x => x.numAssocEntities);
                    // Only the plans with a returned count take it; the others keep what they have.
                    getListTask.Result.Where(x => planAssocCountDict.ContainsKey(x._id)).ToList().ForEach(x => x.plans.numAssocEntities = planAssocCountDict[x._id]);
                }
            }
            catch (Exception ex)
            {
                CacheLogger.Write(Severity.Error, "Error in fetching NumOfAssocEntities from CS DB: " + ex.ToString(), nameof(GetEntityList));
            }
            // Example: 250 matches with offset 40 and limit 20 give 20 plans and a
            // filterQueryCount of 250. The long count is cast to int.
            return new ApiMsg.GetPlanSummaryResp()
            {
                plans = getListTask.Result.Select(x => x.plans).ToList(),
                filterQueryCount = (int)countTask.Result
            };
        }

        /// <summary>
        /// The cacheType argument is not used; the request is made with primaryCacheType.
        /// </summary>
        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            return Helper.CommservReqHelper.Instance.GetPlansListFromCommserver(primaryCacheType, _userId, _entityIds);
        }
        /// <summary>
        /// The as-cast gives null for any other response type, and reading plans then throws
        /// NullReferenceException.
        /// </summary>
        internal override List<ApiMsg.PlanSummary> GetEntityListFromResponse(CSMessageBase response)
        {
            return (response as ApiMsg.GetPlanSummaryResp).plans;
        }
        /// <summary>
        /// planId is the key the base class uses for each cached plan entity.
        /// </summary>
        internal override int GetIDFromEntity(ApiMsg.PlanSummary entity)
        {
            return entity.plan.planId;
        }
        /// <summary>
        /// The stored document's plans field is returned as the summary itself, not as a copy.
        /// </summary>
        internal override ApiMsg.PlanSummary GetEntityFromModel(Model.Plan model)
        {
            return model.plans;
        }
    }
}
