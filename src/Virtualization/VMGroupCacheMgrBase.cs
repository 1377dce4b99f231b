using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{

    /// <summary>
    /// Entity manager class for vm group cache
    /// </summary>
    internal class VMGroupCacheMgrBase : CacheMgrBase<AppMsg.SubClientInfo, VMGroup>
    {
        protected VMGroupCacheMgrBase(string _cacheName, CacheType _cacheType, CvEntitiesMsg.EntityType _entityType) : base(_cacheName, _cacheType, _entityType)
        {
            fieldMap = new VMGroupFieldMap();
        }

        /// <summary>
        /// Prepare response from vm group cache
        /// </summary>
        /// <param name="cacheResponse"></param>
        /// <param name="cacheRetCount"></param>
        /// <returns></returns>
        internal override ProcessingInfoBase CreateGETResponse(List<AppMsg.SubClientInfo> cacheResponse, int cacheRetCount)
        {
            return new AppMsg.GetSubClientPropertiesResponse()
            {
                filterQueryCount = cacheRetCount,
                subClientProperties = cacheResponse
            };
        }

        /// <summary>
        /// Prepare vm group object from vm group cache model
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        internal override AppMsg.SubClientInfo GetEntityFromModel(VMGroup model)
        {
            return model.subClientProperties;
        }

        /// <summary>
        /// Obtain vm group objects from response
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        internal override List<AppMsg.SubClientInfo> GetEntityListFromResponse(CSMessageBase response)
        {
            return (response as AppMsg.GetSubClientPropertiesResponse).subClientProperties;
        }

        /// <summary>
        /// Get vm group Id
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        internal override int GetIDFromEntity(AppMsg.SubClientInfo entity)
        {
            return entity.subClientEntity.subclientId;
        }

        /// <summary>
        /// Get vm group response from  commcell
        /// </summary>
        /// <param name="cacheType"></param>
        /// <param name="_userId"></param>
        /// <param name="_entityIds"></param>
        /// <returns></returns>
        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            AppMsg.GetSubClientPropertiesResponse response = CommservReqHelper.Instance.GetVMGroupsFromCommserver(cacheType, _userId, AppMsg.ListPropertyLevels.COMMCELL, _entityIds);
            // A null or empty reply from the central server yields null, so callers get null
            // rather than an empty response and the filtering below never runs on null.
            if ((response?.subClientProperties?.Count ?? 0) == 0)
                return null;
            if(cacheType == CacheType.K8_APP)
            {
                // K8_APP keeps only application 106 groups whose vendor is Kubernetes; VMGROUP
                // keeps the rest of application 106. Any other cache type passes the reply through
                // unfiltered.
                response.subClientProperties = response.subClientProperties.Where(k => k.subClientEntity.applicationId == 106 && k.vsaSubclientProp.vendorType == CommonMsg.VSVendor.kKubernetes).ToList();
            }
            else if (cacheType == CacheType.VMGROUP)
            {
                response.subClientProperties = response.subClientProperties.Where(k => k.subClientEntity.applicationId == 106 && k.vsaSubclientProp.vendorType != CommonMsg.VSVendor.kKubernetes).ToList();
            }
            return response;
        }

        /// <summary>
        /// Build basefilter for vm group cache
        /// </summary>
        /// <param name="userEntityMap"></param>
        /// <param name="baseFilter"></param>
        internal override void BuildBaseFilter(UserEntityMap userEntityMap, out FilterDefinition<VMGroup> baseFilter)
        {
            // Users who can view all get a match-everything filter; otherwise it is replaced by
            // the visible-ID filter below.
            baseFilter = Builders<VMGroup>.Filter.Where(_ => true);
            if (!userEntityMap.canViewAll)
            {
                // Only visible entities of this cache's primary entity type count, so IDs granted
                // for other entity types never widen the filter.
                List<int> visibleSubclientIds = userEntityMap.visibleEntities.Where(x => x._type_ == primaryEntityType).Select(x => x.subclientId).ToList();
                // The application 106 check keeps records of other application types out even when
                // their subclient ID is visible.
                baseFilter = Builders<VMGroup>.Filter.Where(x => visibleSubclientIds.Contains(x.subClientProperties.subClientEntity.subclientId) &&
                                                          x.subClientProperties.subClientEntity.applicationId == 106);
            }
        }

        /// <summary>
        /// To do operation on Dependant database entities in case of override or no override to the entities
        /// </summary>
        /// <param name="entities">Entity list to update Dependant database(ex: K8_App, VM)</param>
        /// <param name="previousEntities">List to verify existing Dependant database(ex: K8_App, VM) to do operation based on that(Can be null for certain cases which do not need this logic)</param>
        /// <param name="payload">Customized payload to do Dependant collection operations if needed(Can be null for certain cases which do not need this logic)</param>
        internal override void UpdateDependantEntities(List<AppMsg.SubClientInfo> entities, List<AppMsg.SubClientInfo> previousEntities = null, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            //depended on primaryCacheType
            IMongoCollection<VM> dependentCacheDBCollection;

            List<AppMsg.SubClientInfo> processData;
            // A custom payload is not handled here, so the dependent records are left as they are.
            if (payload != null)
            {
                CacheLogger.Write(Severity.Info, "Custom payload is not processed for updating Dependant Entities of " + cacheName + ". UpdateDependantEntities operation will be skipped.");
                return;
            }
            if (previousEntities != null)
            {
                // ToDictionary throws on a duplicate subclient ID in previousEntities, and the lookups
                // below throw if an entity in the entities list has no match there.
                Dictionary<int, string> ID2SubclientName = previousEntities.ToDictionary(x => x.subClientEntity.subclientId, x => x.subClientEntity.subclientName);
                Dictionary<int, int> ID2PlanID = previousEntities.ToDictionary(x => x.subClientEntity.subclientId, x => x.planEntity.planId);
                // Only groups whose name or plan ID differs between the two lists are kept. For
                // example, group 7 renamed from "A" to "B" with plan 3 unchanged is kept; an
                // unchanged group is dropped.
                processData = entities.Where(x => ID2SubclientName[x.subClientEntity.subclientId] != x.subClientEntity.subclientName ||
                                                  ID2PlanID[x.subClientEntity.subclientId] != x.planEntity.planId)?.ToList();
            }
            else
            {
                processData = entities;
            }

            // K8_APPGROUP updates container application records and VMGROUP updates VM records;
            // any other primary cache type has no dependent collection and returns here.
            if (primaryCacheType == CacheType.K8_APPGROUP)
            {
                dependentCacheDBCollection = cacheDbAccess.K8Application;
            }
            else if (primaryCacheType == CacheType.VMGROUP)
            {
                dependentCacheDBCollection = cacheDbAccess.VM;
            }
            else
            {
                return;
            }

            string dependentCollectionName = dependentCacheDBCollection.CollectionNamespace.CollectionName;

            if (processData?.Count > 0)
            {
                CacheLogger.Write(Severity.Info, $" [{processData?.Count ?? 0}]  out of [{entities?.Count ?? 0}] {cacheName} updates will be proccesed for UpdateDepedantEntities operation.");

                FilterDefinition<VM> customFilter = Builders<VM>.Filter.Where(_ => true);
                // All dependent records are read once to learn which group IDs are referenced, so
                // groups nothing points at skip an update call.
                List<int> filterPrimaryEntityIds = dependentCacheDBCollection
                                 .Find(customFilter)
                                 .ToList()
                                 .Select(x => x.vmStatusInfoList.vsaNextBackupSubClientEntity.subclientId)
                                 .Distinct().ToList();

                // Each group's update touches only records whose vsaNextBackupSubClientEntity ID
                // matches that group, so the parallel updates never write the same documents.
                Parallel.ForEach(processData.Where(p => filterPrimaryEntityIds.Contains(p.subClientEntity.subclientId)).ToList(), pEntity =>
                {
                    var filter = Builders<VM>.Filter
                                         .Eq(h => h.vmStatusInfoList.vsaNextBackupSubClientEntity.subclientId, pEntity.subClientEntity.subclientId);
                    // Field paths are given as strings and must match the stored document layout;
                    // the name and both plan fields are set even when only one of them changed.
                    var update = Builders<VM>.Update
                                          .Set("vmStatusInfoList.vsaNextBackupSubClientEntity.subclientName", pEntity.subClientEntity.subclientName)
                                          .Set("vmStatusInfoList.plan.planId", pEntity.planEntity.planId)
                                          .Set("vmStatusInfoList.plan.planName", pEntity.planEntity.planName);
                    var updateResult = dependentCacheDBCollection.UpdateMany(filter, update);
                    CacheLogger.Write(Severity.Debug, $"Updated [{updateResult.ModifiedCount}] out of [{updateResult.MatchedCount}] matching {dependentCollectionName} records associated to {Enum.GetName(typeof(CacheType), primaryCacheType)} Id : [{pEntity.subClientEntity.clientId}]; name : [{pEntity.subClientEntity.clientName}]");
                });
                CacheLogger.Write(Severity.Warning, $"Successfully updated {cacheName} into {dependentCollectionName} cache");
            }
            else
            {
                // This is also logged when previousEntities showed no name or plan change at all.
                CacheLogger.Write(Severity.Error, "No entities provided to update dependant cache(s) for [" + cacheName + "]");
            }
        }
    }
}
