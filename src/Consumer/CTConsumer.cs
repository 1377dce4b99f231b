/*
 * Filters entity change tracking messages down to one entity type and applies them to its backing
 * caches. The subscriber hands every message to every consumer in parallel. ProcessMessage keeps
 * only entities whose type matches targetEntityType, then ProcessChangeTrackingMsgForEntities
 * dispatches on the operation. ADD asks the database which caches each entity belongs to and adds
 * it only there, while UPDATE, DELETE and UPDATE_ALL go to every cache from the subclass's
 * GetTargetCaches. Subclasses must set targetEntityType in their constructor, since nothing in
 * this class assigns it.
 */
using GALLANIX.Util.CommcellEntityCache.Servers;
using GALLANIX.Util.CommcellEntityCache.Virtualization;
using GALLANIX.WebServer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// A generic CT consumer class to process CT messages for a specific entity type that will have a backing cache
    /// </summary>
    public abstract class CTConsumer: CacheBase
    {
        /// <summary>
        /// Name given by the subclass and used only in log text, where a trailing s is appended, so
        /// "Client" logs as "Clients".
        /// </summary>
        protected string _ctEntityName;
        /// <summary>
        /// Entity type this consumer accepts. It is compared as an int against each incoming
        /// entityType and stamped on every entity it forwards. It stays at the enum default unless
        /// the subclass constructor sets it.
        /// </summary>
        protected CvEntitiesMsg.EntityType targetEntityType;

        // abstract method expected to be implemented by respective CT consumers
        internal abstract List<CacheMgr> GetTargetCaches();


        // Abstract consumer class constructor
        public CTConsumer(string ctEntityName)
        {
            _ctEntityName = ctEntityName;
            CacheLogger.Write(Severity.sWARN, $"Initialized CTConsumer for [{ctEntityName}] entity: [{ctEntityName}]");
        }
        
        /// <summary>
        /// Abstract method to process a Change tracking message for the Client cache
        /// </summary>
        /// <param name="ctMessage"></param>
        internal bool ProcessMessage(ApiMsg.EntityChangeTrackingEvent ctMessage)
        {
            // Gathers matching entities from both places a message can carry them: the entities
            // list and the single entityType/entityId pair.
            List<CvEntitiesMsg.GenericEntity>  reqEntities = new List<CvEntitiesMsg.GenericEntity>();
            // Any exception here or in the downstream cache calls is logged and turned into a
            // false return. This includes the AggregateException thrown by the Parallel.ForEach
            // loops.
            try
            {
                // The null-conditional chain makes a null message or null list compare as false,
                // so nothing is added from the list.
                if(ctMessage?.entities?.Count > 0)
                {
                    // Only entityId is copied from each match. A fresh GenericEntity is built with
                    // both the enum and the int form of the type taken from targetEntityType.
                    ctMessage.entities.FindAll(g => g.entityType == (int)targetEntityType)
                                      .ForEach((entity) =>
                                      {

                                          reqEntities.Add
                                          (
                                              new CvEntitiesMsg.GenericEntity
                                              {
                                                  _type_ = targetEntityType,
                                                  entityType = (int)targetEntityType,
                                                  entityId = entity.entityId
                                              }
                                          );
                                      });
                }

                // The single-entity fields are read in addition to the list, so one message can
                // contribute entities from both sources, appended in that order.
                if (ctMessage?.entityType > 0)
                {
                    // Both type and id must be positive; a zero id skips this path even when the
                    // type matches.
                    if (ctMessage?.entityId > 0)
                    {
                        if (ctMessage.entityType == (int)targetEntityType)
                        {
                            reqEntities.Add
                                    (
                                        new CvEntitiesMsg.GenericEntity
                                        {
                                            _type_ = targetEntityType,
                                            entityType = (int)targetEntityType,
                                            entityId = ctMessage.entityId
                                        }
                                    );
                        }
                    }
                }

                // An empty list here means the message held nothing of this consumer's type. That
                // case falls through to return false without logging.
                if(reqEntities?.Count > 0)
                {
                    CacheLogger.Write(Severity.sINFO, 
                                                        $"Processing Entity change tracking message for {System.Enum.GetName(typeof(CommonMsg.OperationType), ctMessage.operation)} " + 
                                                        $"on [{reqEntities.Count}] {System.Enum.GetName(typeof(CvEntitiesMsg.EntityType), targetEntityType)} entities");
                    
                    // The whole message is passed along so that UPDATE can forward its payLoad.
                    ProcessChangeTrackingMsgForEntities(ctMessage.operation, reqEntities, ctMessage);
                    // True only when at least one entity of this type was forwarded and processing
                    // did not throw.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the subscriber's parallel loop over the other
                // consumers carries on.
                CacheLogger.Write(Severity.sERROR, ex.ToString());
            }

            return false;

        }


        /// <summary>
        /// Processes change tracking messages for client entities (Add/ Update/ Delete) events 
        /// </summary>
        /// <param name="opType"></param>
        /// <param name="entities"></param>
        /// <param name="ctEvent"></param>
        internal virtual void ProcessChangeTrackingMsgForEntities(CommonMsg.OperationType opType, 
                                                                    List<CvEntitiesMsg.GenericEntity> entities, 
                                                                    ApiMsg.EntityChangeTrackingEvent ctEvent)
        {
            // A null or empty list only logs a warning. UPDATE_ALL also needs at least one entity
            // to pass this check, even though it ignores them.
            if (entities?.Count > 0)
            {
                CacheLogger.Write(Severity.sDEBUG, $"Processing [{System.Enum.GetName(typeof(CommonMsg.OperationType), opType)}] operation on [{entities.Count}] entities");
                // Operation types other than these four make no cache change, yet the completion
                // log below is still written.
                switch (opType)
                {
                    case CommonMsg.OperationType.ADD:
                        ProcessEntityAddOp(entities, ctEvent);
                        break;

                    case CommonMsg.OperationType.UPDATE:
                        ProcessEntityUpdateOp(entities, ctEvent);
                        break;

                    case CommonMsg.OperationType.DELETE:
                        ProcessEntityDeleteOp(entities, ctEvent);
                        break;

                    // UPDATE_ALL discards the entity list and rebuilds every target cache.
                    case CommonMsg.OperationType.UPDATE_ALL:
                        ProcessEntityUpdateAllOp();
                        break;
                }

                CacheLogger.Write(Severity.sDEBUG, 
                                                                $"Completed procesing [{System.Enum.GetName(typeof(CommonMsg.OperationType), opType)}] " +
                                                                $"operation on [{entities.Count}] {_ctEntityName}s");
                return;
            }

            CacheLogger.Write(Severity.sWARN, "No CT entities found in request. Cannot execute : "+
                              $"[{System.Enum.GetName(typeof(CommonMsg.OperationType), opType)}] without entities. Please check logs");
        }



        /// <summary>
        /// Starts processing CT msgs for the ADD operation by invoking cache management operation 
        /// <see cref="CacheMgr.AddEntities(int, List{CvEntitiesMsg.GenericEntity}, string)"/> for every target cache associated
        /// with the entity in the msg <seealso cref="ApiMsg.EntityChangeTrackingEvent"/>
        /// </summary>
        /// <param name="entities">List of entities (Could be servers/vms/users..) to add to the cache</param>
        /// <param name="ctEvent"></param>
        internal virtual void ProcessEntityAddOp(List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEvent ctEvent)
        {
            if (entities?.Count > 0)
            {
                CacheLogger.Write(Severity.sDEBUG, $"Procesing [ADD] operation on [{entities.Count}] {_ctEntityName}s");
                ApiMsg.GetTargetCacheForEntityResp getTargetCacheResp = new ApiMsg.GetTargetCacheForEntityResp();
                // The whole entity list goes to the database in a single request.
                ApiMsg.GetTargetCacheForEntityReq req = new ApiMsg.GetTargetCacheForEntityReq 
                            { 
                                entities = entities 
                            };
                int retValue = 0;
                string errorMsg = string.Empty;

                CacheLogger.Write(Severity.sDEBUG, 
                                            $"Sending request to DB to fetch target cache associations for [{entities.Count}] entities");

                // The response holds, for each entity, flags naming the caches it belongs to. This
                // method decides only from the response content.
                getTargetCacheResp = ClientDBRef.AppGetTargetMongoCacheForEntities(req, ref retValue, ref errorMsg);

                // A null response or an empty association list only logs a warning, so no cache
                // receives the new entities.
                if (getTargetCacheResp?.targetEntityCaches?.Count > 0)
                {
                    foreach (ApiMsg.EntityTargetCacheAssoc assoc in getTargetCacheResp.targetEntityCaches)
                    {
                        // Associations with a non-positive type or id are skipped without logging.
                        if (assoc?.entity?.entityType > 0 &&
                            assoc?.entity?.entityId > 0)
                        {
                            // Each entity gets its own list so it reaches only its own caches. The
                            // entity object comes from the database response, not from the
                            // message.
                            List<CvEntitiesMsg.GenericEntity> targetEntities = new List<CvEntitiesMsg.GenericEntity>();

                            targetEntities.Add(assoc.entity);

                            // This text is for logging only and is built from the same flags
                            // GetCacheMgrForTargetCaches checks. For isServer=1 and isVM=1 it
                            // reads "[Server][VM]". A new flag needs adding in both places.
                            string allocatedCaches = 
                                ((assoc.isServer == 1) ? "[Server]" : string.Empty) +
                                ((assoc.isFileServer == 1) ? "[File Server]" : string.Empty) +
                                ((assoc.isVMGroup == 1) ? "[VMGroup]" : string.Empty) +
                                ((assoc.isVM == 1) ? "[VM]" : string.Empty) +
                                ((assoc.isLaptop == 1) ? "[Laptop]" : string.Empty) +
                                ((assoc.isArchiveServer == 1) ? "[Archive Server]" : string.Empty) +
                                ((assoc.isUser == 1) ? "[User]" : string.Empty) +
                                ((assoc.isUserGroup == 1) ? "[User Group]" : string.Empty) +
                                ((assoc.isRole == 1) ? "[Role]" : string.Empty) +
                                ((assoc.isEpicClient == 1) ? "[Epic Client]" : string.Empty) +
                                ((assoc.isK8App == 1) ? "[K8 App]" : string.Empty) +
                                ((assoc.isServerGroup == 1) ? "[Server Group]" : string.Empty) +
                                ((assoc.isK8AppGroup == 1) ? "[K8 App Group]" : string.Empty) +
                                ((assoc.isHypervisor == 1) ? "[Hypervisor]" : string.Empty) +
                                ((assoc.isK8Cluster == 1) ? "[K8 Cluster]" : string.Empty) +
                                ((assoc.isCompany == 1) ? "[Company]" : string.Empty) +
                                ((assoc.isPlan == 1) ? "[Plan]" : string.Empty);


                            CacheLogger.Write(Severity.sDEBUG, 
                                                $"Entity type [{assoc.entity.entityType}], Id [{assoc.entity.entityId}]; associated caches :{allocatedCaches}");

                            // Parallel.ForEach blocks until every selected cache finishes, so
                            // associations are handled one after another while their caches update
                            // concurrently. With no flag set the list is empty and nothing is
                            // added.
                            Parallel.ForEach(GetCacheMgrForTargetCaches(assoc), (cMgr) =>
                            {
                                // Adds run under the admin user id from AuthDBRef, with no
                                // payload.
                                cMgr.AddEntities(AuthDBRef.GetAdminUserId(), targetEntities, null);
                            });
                        }
                    }
                }
                else
                {
                    CacheLogger.Write(Severity.sWARN, 
                                            $"DB stored proc did not return any target cache associations for [{entities.Count}] entities");
                }
            }
            else
            {
                CacheLogger.Write(Severity.sWARN, "ProcessEntityAddOp cound not find any entities in request. No changes made.");
            }
        }


        /// <summary>
        /// Starts processing CT msgs for the UPDATE operation by invoking cache management operation
        /// <see cref="CacheMgr.UpdateEntities(int, List{CvEntitiesMsg.GenericEntity}, ApiMsg.EntityChangeTrackingEventPayLoad)"/> on all target caches
        /// registered in the system
        /// </summary>
        /// <param name="entities">List of entities (Could be servers/vms/users..) to add to the cache</param>
        /// <param name="ctEvent"></param>
        internal virtual void ProcessEntityUpdateOp(List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEvent ctEvent)
        {

            if (entities?.Count > 0)
            {
                CacheLogger.Write(Severity.sDEBUG, $"Procesing [UPDATE] operation on [{entities.Count}] {_ctEntityName}s");

                // Unlike ADD, no database lookup happens here. The whole entity list goes to every
                // cache GetTargetCaches returns.
                Parallel.ForEach(GetTargetCaches(), (cMgr) =>
                {
                    // The payLoad is forwarded as is. ctEvent is non-null on the ProcessMessage
                    // path, because the entities were taken from it.
                    cMgr.UpdateEntities(AuthDBRef.GetAdminUserId(), entities, ctEvent.payLoad);
                });
            }
            else
            {
                CacheLogger.Write(Severity.sWARN, "ProcessEntityUpdateOp cound not find any entities in request. No changes made.");
            }
        }


        /// <summary>
        /// Starts processing CT msgs for the DELETE operation by invoking cache management operation
        /// <see cref="CacheMgr.DeleteEntities(int, List{CvEntitiesMsg.GenericEntity}, ApiMsg.EntityChangeTrackingEventPayLoad)"/> on all target caches
        /// registered in the system
        /// </summary>
        /// <param name="entities">List of entities (Could be servers/vms/users..) to add to the cache</param>
        /// <param name="ctEvent"></param>
        internal virtual void ProcessEntityDeleteOp(List<CvEntitiesMsg.GenericEntity> entities, ApiMsg.EntityChangeTrackingEvent ctEvent)
        {

            if (entities?.Count > 0)
            {
                CacheLogger.Write(Severity.sDEBUG, $"Procesing [DELETE] operation on [{entities.Count}] {_ctEntityName}s");
                // As with UPDATE, every target cache receives the whole list and the call returns
                // once all caches finish.
                Parallel.ForEach(GetTargetCaches(), (cMgr) =>
                {
                    // DELETE sends no payload, only the entity list.
                    cMgr.DeleteEntities(AuthDBRef.GetAdminUserId(), entities, null);
                });
            }
            else
            {
                CacheLogger.Write(Severity.sWARN, "ProcessEntityDeleteOp cound not find any entities in request. No changes made.");
            }
        }



        /// <summary>
        /// Starts processing CT msgs for the UPDATE operation (Not to be confused with CT UPDATE ) by invoking cache management 
        /// operation <see cref="CacheMgr.RefreshCache"/> on all target caches registered in the system
        /// </summary>
        internal virtual void ProcessEntityUpdateAllOp()
        {
            CacheLogger.Write(Severity.sDEBUG, $"Procesing [UPDATE_ALL] operation on {_ctEntityName}s. This operation will rebuild the cache from scratch");
            // Each cache's RefreshCache runs concurrently, and this call returns after all of them
            // finish.
            Parallel.ForEach(GetTargetCaches(), (cMgr) =>
            {
                cMgr.RefreshCache();
            });
        }


        /// <summary>
        /// Returns a list of cachemanagers for the caches associated with the entity from the 
        /// <see cref="ApiMsg.EntityTargetCacheAssoc"/> ds.
        /// </summary>
        /// <param name="assoc">Entry of the target cache associations returned by the DB for an entity</param>
        /// <returns>A list of cache managers that manage target caches associated with an entitiy</returns>
        private List<CacheMgr> GetCacheMgrForTargetCaches(ApiMsg.EntityTargetCacheAssoc assoc)
        {
            // A new list is returned on each call; an association with no flag set yields an empty
            // list.
            List<CacheMgr> targetCacheList = new List<CacheMgr>();
            
            // Flags are independent, so one entity can map to several caches. Only the value 1
            // selects a cache; any other value is ignored.
            if (assoc.isServer == 1)
            {
                targetCacheList.Add(ServerCacheMgr.Instance);
            }

            if (assoc.isFileServer == 1)
            {
                targetCacheList.Add(FSServerCacheMgr.Instance);
            }

            if (assoc.isVMGroup == 1)
            {
                targetCacheList.Add(VMGroupCacheMgr.Instance);
            }

            if (assoc.isVM == 1)
            {
                targetCacheList.Add(VMCacheMgr.Instance);
            }

            if (assoc.isLaptop == 1)
            {
                // The isLaptop flag maps to the device cache.
                targetCacheList.Add(Device.DeviceCacheMgr.Instance);
            }

            if (assoc.isArchiveServer == 1)
            {
                targetCacheList.Add(ArchiveServerCacheMgr.Instance);
            }

            if (assoc.isUser == 1)
            {
                targetCacheList.Add(Security.UserCacheMgr.Instance);
            }

            if (assoc.isUserGroup == 1)
            {
                targetCacheList.Add(Security.UserGroupCacheMgr.Instance);
            }

            if (assoc.isRole == 1)
            {
                targetCacheList.Add(Security.RoleCacheMgr.Instance);
            }

            if (assoc.isEpicClient == 1)
            {
                targetCacheList.Add(EpicClientCacheMgr.Instance);
            }

            if(assoc.isK8App == 1)
            {
                targetCacheList.Add(K8ApplicationCacheMgr.Instance);
            }

            if(assoc.isK8AppGroup == 1)
            {
                targetCacheList.Add(K8ApplicationGrpCacheMgr.Instance);
            }

            if(assoc.isServerGroup == 1)
            {
                targetCacheList.Add(ServerGroups.ServerGroupCacheMgr.Instance);
            }

            if(assoc.isHypervisor == 1)
            {
                targetCacheList.Add(HypervisorCacheMgr.Instance);
            }

            if(assoc.isK8Cluster == 1)
            {
                targetCacheList.Add(K8ClusterCacheMgr.Instance);
            }

            if(assoc.isCompany == 1)
            {
                targetCacheList.Add(Company.CompanyCacheMgr.Instance);
            }

            if(assoc.isPlan == 1)
            {
                targetCacheList.Add(Plans.PlanCacheMgr.Instance);
            }

            // The order follows the checks above, but the caller runs the managers in parallel, so
            // it does not fix execution order.
            return targetCacheList;
        }
    }
}
