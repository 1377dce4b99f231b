/*
 * Caches virtual server pseudo-client records as VirtualServer documents and keeps the VM and VM
 * group caches in line with them. The overrides adapt the generic base: they unwrap client info
 * from stored documents and CommServe responses, key records by client id, and wrap GET results.
 * When hypervisor or Kubernetes cluster records change, their current client and display names are
 * written into the dependent group and VM documents by two concurrent tasks. When they are
 * deleted, the groups under them are looked up and deleted through the matching group cache
 * manager. Other cache types get no dependent processing.
 */
using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Constants;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Linq;
using System.Threading.Tasks;
using System;
using GALLANIX.WebServer.Services;

namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{
    internal class VirtualServerCacheMgrBase : CacheMgrBase<AppMsg.VSPseudoClientInfo,VirtualServer>
    {

        protected VirtualServerCacheMgrBase(string _cacheName, CacheType _cacheType, CvEntitiesMsg.EntityType _entityType) : base(_cacheName, _cacheType, _entityType)
        {
            fieldMap = new VirtualServerFieldMap();
        }

        internal override ProcessingInfoBase CreateGETResponse(List<AppMsg.VSPseudoClientInfo> cacheResponse, int cacheRetCount)
        {
            return new AppMsg.VSPseudoClientsResponse()
            {
                filterQueryCount = cacheRetCount,
                VSPseudoClientsList = cacheResponse
            };
        }

        internal override AppMsg.VSPseudoClientInfo GetEntityFromModel(VirtualServer model)
        {
            return model.VSPseudoClientsList;
        }

        internal override List<AppMsg.VSPseudoClientInfo> GetEntityListFromResponse(CSMessageBase response)
        {
            return (response as AppMsg.VSPseudoClientsResponse).VSPseudoClientsList;
        }

        internal override int GetIDFromEntity(AppMsg.VSPseudoClientInfo entity)
        {
            return entity.client.clientId;
        }

        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            // Fetches with primaryCacheType and ignores the cacheType argument, so the request
            // always matches this manager's own cache.
            return CommservReqHelper.Instance.GetVirtualServersFromCommserver(primaryCacheType, _userId, _entityIds);
        }

        /// <summary>
        /// Renames only: when previousEntities is given, only clients whose display name changed are
        /// propagated. A payload makes this a no-op.
        /// </summary>
        internal override void UpdateDependantEntities(List<AppMsg.VSPseudoClientInfo> entities, List<AppMsg.VSPseudoClientInfo> previousEntities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            IMongoCollection<VMGroup> dependentVMGroupCache;
            CacheType depVMGrpCacheType;
            IMongoCollection<VM> dependentVMCache;
            CacheType depVMCacheType;

            if (payload != null)
            {
                CacheLogger.Write(Severity.Debug, "Custom payload not applicable for updating dependant entities of " + cacheName + ". Skipping.");
                return;
            }

            List<CvEntitiesMsg.ClientEntity> primaryEntities;
            if (previousEntities != null)
            {
                // ToDictionary throws on duplicate client ids in previousEntities, and the lookup below
                // throws if an entity in entities has no match in previousEntities.
                Dictionary<int, string> ID2DisplayNameDict = previousEntities.ToDictionary(x => x.client.clientId, x => x.client.displayName);

                // Keeps only renamed clients: if client 7's previous display name was A and its
                // new one is B, client 7 is kept, while equal names drop it.
                primaryEntities = entities?.Select(h => h.client).Where(x => ID2DisplayNameDict[x.clientId] != x.displayName).ToList();
            }
            else
            {
                // Without a previous snapshot, every client counts as changed; a null entities
                // list gives null here and leads to the warning branch.
                primaryEntities = entities?.Select(h => h.client).ToList();
            }

            // False for a null list as well as an empty one, so both end in the warning below.
            if (primaryEntities?.Count > 0)
            {
                CacheLogger.Write(Severity.Debug, $"Preparing to update dependant entities for [{primaryEntities?.Count ?? 0}] out of [{entities?.Count ?? 0}] {cacheName}s");

                // Kubernetes clusters map to application groups and applications, and hypervisors
                // map to VM groups and VMs; any other type returns without updating.
                if (primaryCacheType == CacheType.K8_CLUSTER)
                {
                    dependentVMCache = cacheDbAccess.K8Application;
                    dependentVMGroupCache = cacheDbAccess.K8ApplicationGrp;
                    depVMGrpCacheType = CacheType.K8_APPGROUP;
                    depVMCacheType = CacheType.K8_APP;
                }
                else if (primaryCacheType == CacheType.HYPERVISOR)
                {
                    dependentVMCache = cacheDbAccess.VM;
                    dependentVMGroupCache = cacheDbAccess.VMGroup;
                    depVMGrpCacheType = CacheType.VMGROUP;
                    depVMCacheType = CacheType.VM;
                }
                else
                {
                    return;
                }

                // The group and VM updates touch different collections and run as separate tasks.
                // Task.WaitAll below blocks until both finish, and an exception from either
                // surfaces there as an AggregateException.
                var vmGrpTask = Task.Factory.StartNew(() =>
                {

                    // Reads every group document once to find which clients have groups, so
                    // clients with none issue no UpdateMany call.
                    IEnumerable<int> filterPrimaryEntityIds =
                        dependentVMGroupCache.Find(_ => true)
                            .ToList()
                            .Select(x => x.subClientProperties.subClientEntity.clientId).Distinct().ToList();

                    Parallel.ForEach(primaryEntities.Where(p => filterPrimaryEntityIds.Contains(p.clientId)).ToList(),
                        (pEntity) =>
                        {
                            var dependantEntityFilter =
                                Builders<VMGroup>.Filter.Eq(h => h.subClientProperties.subClientEntity.clientId,
                                    pEntity.clientId);


                            // Both name fields are overwritten with the client's current values.
                            var update = Builders<VMGroup>.Update
                                .Set("subClientProperties.subClientEntity.clientName", pEntity.clientName)
                                .Set("subClientProperties.subClientEntity.displayName", pEntity.displayName);

                            // Updates every group of this client; ModifiedCount falls below
                            // MatchedCount when a document already held these names.
                            var res = dependentVMGroupCache.UpdateMany(dependantEntityFilter, update);
                            CacheLogger.Write(Severity.Info,
                                $"Updated [{res.ModifiedCount}] out of [{res.MatchedCount}] matching {Enum.GetName(typeof(CacheType), depVMGrpCacheType)}s associated to {Enum.GetName(typeof(CacheType), primaryCacheType)} with Id : [{pEntity.clientId}]; name : [{pEntity.clientName}]");
                        });
                }
                );

                var vmTask = Task.Factory.StartNew(() =>
                {
                    // Applies the same pre-filter to VMs, matched on each VM's pseudoClient id
                    // rather than its own client id.
                    IEnumerable<int> filterPrimaryEntityIds =
                        dependentVMCache.Find(_ => true)
                            .ToList()
                            .Select(x => x.vmStatusInfoList.pseudoClient.clientId).Distinct().ToList();

                    Parallel.ForEach(primaryEntities.Where(p => filterPrimaryEntityIds.Contains(p.clientId)).ToList(),
                        (pEntity) =>
                        {
                            var dependantEntityFilter =
                                Builders<VM>.Filter.Eq(h => h.vmStatusInfoList.pseudoClient.clientId,
                                    pEntity.clientId);

                            var update = Builders<VM>.Update
                                .Set("vmStatusInfoList.pseudoClient.clientName", pEntity.clientName)
                                .Set("vmStatusInfoList.pseudoClient.displayName", pEntity.displayName);

                            var res = dependentVMCache.UpdateMany(dependantEntityFilter, update);
                            CacheLogger.Write(Severity.Info,
                                $"Updated [{res.ModifiedCount}] out of [{res.MatchedCount}] matching {Enum.GetName(typeof(CacheType), depVMCacheType)}s associated to {Enum.GetName(typeof(CacheType), primaryCacheType)} with Id : [{pEntity.clientId}]; name : [{pEntity.clientName}]");
                        });
                }
                );


                Task.WaitAll(vmGrpTask, vmTask);

                CacheLogger.Write(Severity.Info, $"Successfully inserted/updated {cacheName} into {Enum.GetName(typeof(CacheType), depVMCacheType)} & {Enum.GetName(typeof(CacheType), depVMGrpCacheType)}");
            }
            else
            {
                CacheLogger.Write(Severity.Warning, "No entities provided to update dependant cache(s) for [" + cacheName + "]");
            }
        }

        protected override void DeleteDependantEntities(List<CvEntitiesMsg.GenericEntity> primaryEntities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            CacheMgr dependentEntitiesCacheMgr;

            // A null or empty list only logs the warning below.
            if (primaryEntities?.Count > 0)
            {
                CacheLogger.Write(Severity.Debug, $"Preparing to delete dependant entities for [{primaryEntities?.Count ?? 0}] {cacheName}s");

                IMongoCollection<VMGroup> dependentCacheCollection;
                CacheType depVMGrpCacheType;

                // Only group collections are searched here; VM documents are not touched by this
                // method.
                if (primaryCacheType == CacheType.K8_CLUSTER)
                {
                    dependentCacheCollection = cacheDbAccess.K8ApplicationGrp;
                    dependentEntitiesCacheMgr = K8ApplicationGrpCacheMgr.Instance;
                    depVMGrpCacheType = CacheType.K8_APPGROUP;
                }
                else if (primaryCacheType == CacheType.HYPERVISOR)
                {
                    dependentCacheCollection = cacheDbAccess.VMGroup;
                    dependentEntitiesCacheMgr = VMGroupCacheMgr.Instance;
                    depVMGrpCacheType = CacheType.VMGROUP;
                }
                else
                {
                    return;
                }

                // Only EMDB_APP_TYPE_VSCLIENT entities act as parents, so [VSCLIENT 3, VSCLIENT 3,
                // other 4] gives [3].
                List<int> primaryEntityIds = primaryEntities.Where(o => o._type_ == CvEntitiesMsg.EntityType.EMDB_APP_TYPE_VSCLIENT).Select(p => p.entityId).Distinct().ToList();

                var depSubClientFilter = Builders<VMGroup>.Filter.Where(u => primaryEntityIds.Contains(u.subClientProperties.subClientEntity.clientId));

                // Collects the distinct subclient ids of groups whose owning client is one of
                // those parents.
                List<int> dependentEntityIds = dependentCacheCollection
                    .Find(depSubClientFilter)
                    .ToList()
                    .Select(x => x.subClientProperties.subClientEntity.subclientId)
                    .Distinct()
                    .ToList();

                CacheLogger.Write(Severity.Debug, $"Preparing to delete [{dependentEntityIds?.Count}] dependant {Enum.GetName(typeof(CacheType), depVMGrpCacheType)}s for {cacheName}s");

                List<CvEntitiesMsg.GenericEntity> dependantEntities = new List<CvEntitiesMsg.GenericEntity>();

                // Each group id becomes a subclient entity with entityId and subclientId both set
                // to that id, which is the shape passed to the group manager's DeleteEntities.
                dependentEntityIds.ForEach(dId => dependantEntities.Add(
                    new CvEntitiesMsg.GenericEntity()
                    {
                        _type_ = CvEntitiesMsg.EntityType.EMDB_APP_TYPE_SUBCLIENT,
                        entityType = (int)CvEntitiesMsg.EntityType.EMDB_APP_TYPE_SUBCLIENT,
                        entityId = dId,
                        subclientId = dId
                    }));

                // Deletes through the dependent cache manager rather than removing documents
                // directly, under the admin user id because this method receives no caller id.
                dependentEntitiesCacheMgr.DeleteEntities(CacheBase.AuthDBRef.GetAdminUserId(), dependantEntities);
            }
            else
            {
                CacheLogger.Write(Severity.Warning, "No entities provided to delete dependant cache(s) for [" + cacheName + "]");
            }
        }
    }
}
