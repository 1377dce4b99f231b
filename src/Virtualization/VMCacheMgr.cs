/*
 * Keeps a cache of virtual machine status records, stored as VM documents, on top of the generic
 * cache manager base. VMCacheMgr exposes one lazily created shared instance, configured as the VM
 * cache for the EMDB_APP_TYPE_VSCLIENT entity type. VMCacheMgrBase supplies the conversions the
 * base class asks for: the record inside a stored document, its client id, the list inside a
 * CommServe response, and the GET response wrapper. An update that carries a virtual-machine
 * client payload first adds any VM ids the cache lacks, then runs the ordinary update.
 */
using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Helper;
using System;
using GALLANIX.Util.CommcellEntityCache.Constants;
using MongoDB.Driver;
using System.Linq;
using GALLANIX.WebServer.Services;

namespace GALLANIX.Util.CommcellEntityCache.Virtualization
{
    internal class VMCacheMgr : VMCacheMgrBase
    {
        private static object lockObj = new object();
        private static VMCacheMgr _vmMgr = null;

        public static VMCacheMgr Instance
        {
            get
            {
                // The unlocked test skips locking once the instance exists. The second test inside
                // the lock stops two threads that both saw null from each creating an instance.
                if (_vmMgr == null)
                {
                    lock (lockObj)
                    {
                        if (_vmMgr == null)
                        {
                            _vmMgr = new VMCacheMgr();
                        }
                    }
                }

                return _vmMgr;
            }
        }

        /// <summary>
        /// Private, so outside code gets this cache only through Instance.
        /// </summary>
        private VMCacheMgr() : base("VM", CacheType.VM, CvEntitiesMsg.EntityType.EMDB_APP_TYPE_VSCLIENT){}
    }

    internal class VMCacheMgrBase : CacheMgrBase<AppMsg.VMStatusInfo, VM>
    {
        protected VMCacheMgrBase(string _cacheName, CacheType _cacheType, CvEntitiesMsg.EntityType _entityType) : base(_cacheName, _cacheType, _entityType)
        {
            fieldMap = new VMFieldMap();
        }

        internal override ProcessingInfoBase CreateGETResponse(List<AppMsg.VMStatusInfo> cacheResponse, int cacheRetCount)
        {
            return new AppMsg.VMStatusInfoResp()
            {
                totalRecords = cacheRetCount,
                vmStatusInfoList = cacheResponse
            };
        }

        internal override void UpdateEntities(int userId, List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEventPayLoad payload = null)
        {
            if (payload != null)
            {
                if (payload.clientPayload?.type == CommonMsg.ClientType.VIRTUAL_MACHINE)
                {
                    // Only entities of the primary type count, so entities with ids 5, 5 and 9
                    // give [5, 9].
                    var entityIds = entities.Where(s => s._type_ == primaryEntityType).Select(x => x.entityId).Distinct().ToList();

                    var filter = Builders<VM>.Filter.Where(x => entityIds.Contains(x.vmStatusInfoList.client.clientId));

                    // Reduces the stored documents that match to their distinct client ids, which
                    // are the payload VMs the cache already holds.
                    var cacheEntityIds = cacheDbAccess.VM.Find(filter).ToList().Select(x => x.vmStatusInfoList.client.clientId).Distinct().ToList();

                    CacheLogger.Write(Severity.Verbose, $"Processing [VIRTUAL MACHINE] client payload for {cacheName} cache");

                    // With payload ids [5, 9] and cached ids [9], only 5 is new.
                    var newEntityIds = entityIds.Except(cacheEntityIds).Distinct().ToList();
                    List<CvEntitiesMsg.GenericEntity> newVmEntities = new List<CvEntitiesMsg.GenericEntity>();
                    // Each new VM becomes a minimal entity whose entityId and clientId are both
                    // the VM's id.
                    newEntityIds.ForEach(id => newVmEntities.Add(
                        new CvEntitiesMsg.GenericEntity()
                        {
                            _type_ = primaryEntityType,
                            entityType = (int)primaryEntityType,
                            entityId = id,
                            clientId = id
                        }));

                    CacheLogger.Write(Severity.Debug, $"Found [{newVmEntities.Count}] brand new {cacheName}s in payload. Adding them to {cacheName} cache.");
                    AddEntities(userId, newVmEntities);
                }
            }
            
            // Runs on every call, with or without a payload, after any new VMs were added.
            base.UpdateEntities(userId,entities, payload);
        }

        internal override AppMsg.VMStatusInfo GetEntityFromModel(VM model)
        {
            return model.vmStatusInfoList;
        }

        internal override List<AppMsg.VMStatusInfo> GetEntityListFromResponse(CSMessageBase response)
        {
            return (response as AppMsg.VMStatusInfoResp).vmStatusInfoList;
        }

        internal override int GetIDFromEntity(AppMsg.VMStatusInfo entity)
        {
            return entity.client.clientId;
        }

        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            var res = CommservReqHelper.Instance.GetVMsFromCommserver(cacheType, _userId, _entityIds);

            // A null response, a null list and an empty list all give null.
            if ((res?.vmStatusInfoList?.Count ?? 0) == 0) { return null; }

            if (primaryCacheType == CacheType.VM) // removing k8s apps
            {
                res.vmStatusInfoList = res.vmStatusInfoList.Where(k => k.vendor != CommonMsg.VSVendor.KUBERNETES).ToList();
            }
            else if (primaryCacheType == CacheType.K8_APP) // removing vms
            {
                // The K8_APP cache keeps only Kubernetes entries; any other cache type gets the
                // list unfiltered.
                res.vmStatusInfoList = res.vmStatusInfoList.Where(k => k.vendor == CommonMsg.VSVendor.KUBERNETES).ToList();
            }

            return res;
        }
    }
}
