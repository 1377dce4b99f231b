/*
 * Routes cache queries and entity change events for one user across many entity caches. Each query
 * method builds a per-entity-type permission map for the user once, then runs the cache managers
 * in parallel, each with the map entry for its entity type. Results go into a concurrent
 * dictionary that is copied out at the end. GetCacheMgrForCacheType is the single switch that
 * links a cache type to its manager singleton and to the entity type whose permissions apply.
 * Change operations flow the other way: one event is built and handed to every registered
 * change-tracking consumer in parallel. The singleton's private constructor fills the static
 * consumer list and global-search map that later calls read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppMsg;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;

using GALLANIX.Util.CommcellEntityCache.Servers;
using GALLANIX.Util.CommcellEntityCache.ServerGroups;
using GALLANIX.Util.CommcellEntityCache.Device;
using GALLANIX.Util.CommcellEntityCache.Virtualization;
using GALLANIX.Util.CommcellEntityCache.Security;
using GALLANIX.Util.CommcellEntityCache.Plans;
using GALLANIX.Util.CommcellEntityCache.Company;
using GALLANIX.Util.CommcellEntityCache.Consumer;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;

using ApiMsg;
using CvEntitiesMsg;
using CommonMsg;

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Singleton whose shared state lives in static fields, filled once by the private constructor
    /// reached through Instance.
    /// </summary>
    public class CacheReqProcessor : CacheBase
    {
        /// <summary>
        /// Guards the one-time creation in Instance.
        /// </summary>
        private static object lockObj = new Object();
        private static CacheReqProcessor _cacheReqProcessor = null;

        /// <summary>
        /// Change-tracking consumers that every entity operation is broadcast to; after
        /// construction the shown code only reads it, so the parallel loop in
        /// ProcessEntityOperation can iterate it concurrently.
        /// </summary>
        private static List<CTConsumer> consumerList;
        /// <summary>
        /// Maps global-search entity kinds to cache types; every cache type it yields has a case in
        /// GetCacheMgrForCacheType, so a resolved search kind always reaches a manager.
        /// </summary>
        private static Dictionary<GlobalEntitySearchType, CacheType> gSEntityType2CacheTypeMap;

        #region  Public Methods

        public static CacheReqProcessor Instance
        {
            get {                        
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops a thread that waited on the lock from building a second
                // instance.
                if (_cacheReqProcessor == null)
                {
                    lock (lockObj)
                    {
                        if (_cacheReqProcessor == null)
                        {
                            _cacheReqProcessor = new CacheReqProcessor();
                        }
                    }
                }
                return _cacheReqProcessor;
            }
        }

        private CacheReqProcessor()
        {
            // Eight consumers; ProcessEntityOperation hands the same event object to each of them,
            // so a consumer added here receives every entity operation.
            consumerList = new List<CTConsumer>() {
                new ClientCTConsumer(),
                new SubclientCTConsumer(),
                new UserCTConsumer(),
                new UserGroupCTConsumer(),
                new RoleCTConsumer(),
                new CompanyCTConsumer(),
                new PlanCTConsumer(),
                new ClientGroupCTConsumer()
            };

            InitializeMaps();

            CacheLogger.Write(Severity.Warning, "Initialized CacheReqProcessor. Ready to handle cache requests...");
        }

        private void InitializeMaps()
        {
            // Seventeen entries and no two search kinds share a cache type, so the mapping is
            // one-to-one.
            gSEntityType2CacheTypeMap = new Dictionary<GlobalEntitySearchType, CacheType>()
            {
                { GlobalEntitySearchType.ET_Commcell, CacheType.SERVER },
                { GlobalEntitySearchType.ET_FileSystemServer, CacheType.FSSERVER },
                { GlobalEntitySearchType.ET_ArchiveServer, CacheType.ARCHIVESERVER },
                { GlobalEntitySearchType.ET_EpicClient, CacheType.EPICCLIENT },               
                { GlobalEntitySearchType.ET_MediaAgent, CacheType.DEVICE },
                { GlobalEntitySearchType.ET_User, CacheType.USER },
                { GlobalEntitySearchType.ET_UserGroup, CacheType.USERGROUP },                
                { GlobalEntitySearchType.ET_Role, CacheType.ROLE },                
                { GlobalEntitySearchType.ET_EntityGroup, CacheType.SERVERGROUP },
                { GlobalEntitySearchType.ET_Plan, CacheType.PLAN },
                { GlobalEntitySearchType.ET_Company, CacheType.COMPANY },
                { GlobalEntitySearchType.ET_VSAProxyGroup, CacheType.VMGROUP },
                { GlobalEntitySearchType.ET_VirtualClient, CacheType.VM },
                { GlobalEntitySearchType.ET_Hypervisor, CacheType.HYPERVISOR },
                { GlobalEntitySearchType.ET_Application, CacheType.K8_APP },
                { GlobalEntitySearchType.ET_StatefulAppGroup, CacheType.K8_APPGROUP },
                { GlobalEntitySearchType.ET_Cluster, CacheType.K8_CLUSTER }
            };
        }

        /// <summary>
        /// Runs the shared list path for a single cache type and returns that type's result, or
        /// null when the request is null or the cache type produced no entry (no manager, no
        /// permission data, a null map, or an exception during the fetch).
        /// </summary>
        public ProcessingInfoBase ProcessGETEntityReq(
            CacheType cacheType,
            int userId,
            CommcellEntityListReq entityListReq)
        {
            Stopwatch st = new Stopwatch();
            st.Start();

            ProcessingInfoBase processingInfo = null;
            bool isSuccess = false;
            string cacheTypeStr = Enum.GetName(typeof(CacheType), cacheType);

            if (entityListReq != null)
            {
                CacheLogger.Write(Severity.Warning, $"Processing GET entity request for user : [{userId}]; entity : [{cacheTypeStr}]");

                // Wrapped in a one-element list so the same permission lookup and parallel fetch
                // used for several caches also serve this single query.
                List<CacheType> cTypes = new List<CacheType>() { cacheType };

                // The call returns a fresh dictionary, so TryGetValue only tells whether this
                // cache type made it into the results; on a miss processingInfo is left null and
                // the status stays FAIL.
                isSuccess = GetEntityListRespForCacheList(cTypes, userId, entityListReq).TryGetValue(cacheType, out processingInfo);
                if (!isSuccess)
                {
                    // failed to get processing info but obj exists
                    isSuccess = (processingInfo != null);
                }
            }
            else
            {
                CacheLogger.Write(Severity.Warning, "Invalid request to query [" + cacheTypeStr + "] cache.");
            }
            
            st.Stop();

            var statusStr = (isSuccess ? "SUCCESS" : "FAIL");
            CacheLogger.Write(Severity.Warning, $"GET Entity request completed with status [{statusStr}];. user : [{userId}];  entity : [{cacheTypeStr}]");

            return processingInfo;            
        }

        /// <summary>
        /// Same as the list path but with forGlobalSearch set, so each manager's global-search
        /// variant runs. Returns null when no cache types are given; otherwise a dictionary holding
        /// only the cache types that yielded a result.
        /// </summary>
        public Dictionary<CacheType, ProcessingInfoBase> ProcessGlobalSearchReq(
            List<CacheType> cacheTypes,
            int userId,
            CommcellEntityListReq entityListReq)
        {
            Stopwatch st = new Stopwatch();
            Dictionary<CacheType, ProcessingInfoBase> cacheProcInfoMap = null;
            bool isSuccess = false;

            st.Start();

            // cacheTypes may be null here; the null-conditional keeps the log line from throwing
            // and reports 0 caches.
            CacheLogger.Write(Severity.Warning, $"Processing Global Search request for user : [{userId}]; [{cacheTypes?.Count ?? 0}] caches;");

            if (cacheTypes?.Count > 0)
            {
                cacheProcInfoMap = GetEntityListRespForCacheList(
                    cacheTypes,
                    userId,
                    entityListReq, 
                    true);

                // A returned but empty dictionary is reported as FAIL, yet it is still handed back
                // to the caller rather than null.
                isSuccess = cacheProcInfoMap?.Count > 0;
            }
            else
            {
                CacheLogger.Write(Severity.Warning, $"Failed to fetch cache types to process global search request.");
                isSuccess = false;
            }

            st.Stop();

            var statusStr = (isSuccess ? "SUCCESS" : "FAIL");
            CacheLogger.Write(Severity.Warning, $"Global Search completed with status [{statusStr}];. user : [{userId}]; [{cacheTypes?.Count ?? 0}] caches;");

            return cacheProcInfoMap;
        }

        /// <summary>
        /// Returns one count per cache type that could be evaluated; a cache type with no manager,
        /// no permission entry or a null map is simply absent from the result rather than present
        /// as 0 or -1.
        /// </summary>
        public Dictionary<CacheType, int> ProcessGETEntityCountReq(
            List<CacheType> cacheTypes,
            int userId,
            CommcellEntityListReq entityListReq
            )
        {
            Stopwatch st = new Stopwatch();
            st.Start();

            ConcurrentDictionary<CacheType, int> cacheCounts = null;
            try
            {
                CacheLogger.Write(Severity.Warning,
                    $"Processing GET Count request on [{cacheTypes.Count}] caches. user : [{userId}], " +
                    "Query :[" + (entityListReq != null ? XmlManagedMsg.XMLEncoder.encode(entityListReq) : string.Empty) + "]");

                cacheCounts = new ConcurrentDictionary<CacheType, int>();

                // Built once before the loop so cache types sharing an entity type, such as SERVER
                // and VM which both use client permissions, reuse one permission lookup.
                ConcurrentDictionary<EntityType, UserEntityMap> entityTypeSecurityMap
                        = GetUserEntityTypeSecurityMap(
                            userId,
                            cacheTypes);

                if (entityTypeSecurityMap?.Count > 0)
                {
                    // Each cache type runs on its own worker; an exception in any of them ends the
                    // loop with an AggregateException, which the catch below logs, and the counts
                    // already stored are still returned.
                    Parallel.ForEach(cacheTypes, (cType) =>
                    {
                        CacheMgr cMgr = null; EntityType eType;
                        if (GetCacheMgrForCacheType(cType, out cMgr, out eType))
                        {
                            // -1 only ever reaches the log line below, marking a cache type whose
                            // count was never computed.
                            int cnt = -1;

                            Stopwatch waitTime = new Stopwatch();
                            waitTime.Start();
                            if (entityTypeSecurityMap.TryGetValue(eType, out UserEntityMap _map))
                            {                                
                                CacheLogger.Write(Severity.Debug,
                                    $"Fetching {Enum.GetName(typeof(CacheType), cType)} counts for user [{userId}]");

                                if (_map != null)
                                {
                                    cnt = cMgr.GetEntityCountForUser(
                                        userId,
                                        entityListReq,
                                        _map
                                        );
                                    // GetOrAdd keeps the first count stored for a cache type, so
                                    // if cacheTypes lists the same type twice the later count is
                                    // dropped.
                                    cacheCounts.GetOrAdd(cType, cnt);
                                }
                                else
                                {
                                    CacheLogger.Write(Severity.Warning,
                                        $"Invalid [User, Entity] map data provided. Please provide valid user permission data for user: [{userId}]; cache: {Enum.GetName(typeof(CacheType), cType)}");
                                }
                            }
                            else
                            {
                                CacheLogger.Write(Severity.Warning,
                                    $"Failed to get user permission data for user: [{userId}]; cache: {Enum.GetName(typeof(CacheType), cType)}");
                            }

                            waitTime.Stop();

                            CacheLogger.Write(Severity.Info,
                                $"[{Enum.GetName(typeof(CacheType), cType)}] => Count response computed for user : [{userId}]; count : [{cnt}]; " +
                                $"Time Elapsed : {waitTime.ElapsedMilliseconds} ms");
                        }
                        else
                        {
                            CacheLogger.Write(Severity.Warning, "Failed to resolve cache manager OR entity type for cache type : " + Enum.GetName(typeof(CacheType), cType));
                        }
                    });
                }
            }
            catch (Exception e)
            {
                CacheLogger.Write(Severity.Error, e.ToString() ?? "");
            }

            CacheLogger.Write(Severity.Warning,
                $"Finished calculating counts for [{cacheTypes.Count}] caches. user : [{userId}]; Time Elapsed : {st.ElapsedMilliseconds} ms");

            // Copied into a plain dictionary so callers get a snapshot apart from the concurrent
            // collection the workers wrote to.
            return new Dictionary<CacheType, int>(cacheCounts);
        }

        /// <summary>
        /// Unlike the per-type count method, results from all cache types are merged into one map
        /// keyed by group value, so the caller cannot tell which cache a group came from.
        /// </summary>
        public Dictionary<string, int> ProcessGETEntityCountGroupByField(
            List<CacheType> cacheTypes,
            int userId,
            CommcellEntityListReq entityListReq
            )
        {
            Stopwatch st = new Stopwatch();
            st.Start();

            ConcurrentDictionary<string, int> cacheGroupByCounts = null;
            try
            {
                CacheLogger.Write(Severity.Warning, $"Processing GET [Group-By] Count request on [{cacheTypes.Count}] caches. user : [{userId}], Query :[{XmlManagedMsg.XMLEncoder.encode(entityListReq)}]");

                cacheGroupByCounts = new ConcurrentDictionary<string, int>();

                ConcurrentDictionary<EntityType, UserEntityMap> entityTypeSecurityMap
                        = GetUserEntityTypeSecurityMap(
                            userId,
                            cacheTypes);

                if (entityTypeSecurityMap?.Count > 0)
                {
                    Parallel.ForEach(cacheTypes, (cType) =>
                    {
                        CacheMgr cMgr = null; EntityType eType;
                        if (GetCacheMgrForCacheType(cType, out cMgr, out eType))
                        {
                            List<AggregationCount> cnts = null;

                            Stopwatch waitTime = new Stopwatch();
                            waitTime.Start();
                            if (entityTypeSecurityMap.TryGetValue(eType, out UserEntityMap _map))
                            {                                
                                CacheLogger.Write(Severity.Debug,
                                    $"Fetching {Enum.GetName(typeof(CacheType), cType)} [group-by] counts for user [{userId}]");

                                if (_map != null)
                                {
                                    cnts = cMgr.GetEntityCountGroupByFieldForUser(
                                        userId,
                                        entityListReq,
                                        _map
                                        );

                                    if (cnts?.Count > 0)
                                    {
                                        foreach (var itr in cnts)
                                        {
                                            // Adds the group on first sight and otherwise sums
                                            // into it; for example SERVER reporting Windows with 5
                                            // and VM reporting Windows with 3 leave Windows at 8.
                                            // The update delegate may run again under contention,
                                            // but it reads only the old value and this item's
                                            // count.
                                            cacheGroupByCounts.AddOrUpdate(
                                                itr.groupBy,
                                                itr.count,
                                                (key, oldVal) =>
                                                {
                                                    return oldVal + itr.count;
                                                }
                                                );
                                        }
                                    }
                                }
                                else
                                {
                                    CacheLogger.Write(Severity.Warning,
                                        $"Invalid [User, Entity] map data provided. Please provide valid user permission data for user: [{userId}]; cache: {Enum.GetName(typeof(CacheType), cType)}");
                                }
                            }
                            else
                            {
                                CacheLogger.Write(Severity.Warning,
                                    $"Failed to get user permission data for user: [{userId}]; cache: {Enum.GetName(typeof(CacheType), cType)}");
                            }

                            waitTime.Stop();

                            CacheLogger.Write(Severity.Info,
                                $"Count request grouped by field processed. Entity : [{Enum.GetName(typeof(CacheType), cType)}]; " +
                                $"user : [{userId}]; num. of groups : [{cnts?.Count ?? 0}]; " +
                                $"Time Elapsed : {waitTime.ElapsedMilliseconds} ms");
                        }
                        else
                        {
                            CacheLogger.Write(Severity.Warning, "Failed to resolve cache manager OR entity type for cache type : " + Enum.GetName(typeof(CacheType), cType));
                        }
                    });
                }
            }
            catch (Exception e)
            {
                CacheLogger.Write(Severity.Error, e.ToString() ?? "");
            }

            CacheLogger.Write(Severity.Warning,
                $"Finished calculating counts grouped by field for [{cacheTypes.Count}] caches. user : [{userId}]; Time Elapsed : {st.ElapsedMilliseconds} ms");

            return new Dictionary<string, int>(cacheGroupByCounts);
        }
        #endregion

        #region  Private Methods

        /// <summary>
        /// Shared list path behind ProcessGETEntityReq and ProcessGlobalSearchReq. forGlobalSearch
        /// only picks which manager method runs; permission lookup, parallelism and error handling
        /// are the same. Each cache type contributes at most one entry, keyed by the cache type
        /// itself.
        /// </summary>
        private Dictionary<CacheType, ProcessingInfoBase> GetEntityListRespForCacheList(
            List<CacheType> cacheTypes,
            int userId,
            CommcellEntityListReq entityListReq,
            bool forGlobalSearch = false
            )
        {
            Stopwatch st = new Stopwatch();
            st.Start();

            ConcurrentDictionary<CacheType, ProcessingInfoBase> entityRespList = null;
            try
            {                
                CacheLogger.Write(Severity.Info, $"Received request to fetch entity list from [{cacheTypes.Count}] caches. user : [{userId}], Query :[{XmlManagedMsg.XMLEncoder.encode(entityListReq)}]");

                entityRespList = new ConcurrentDictionary<CacheType, ProcessingInfoBase>();

                ConcurrentDictionary<EntityType, UserEntityMap> entityTypeSecurityMap 
                    = GetUserEntityTypeSecurityMap(
                        userId,
                        cacheTypes);

                if (entityTypeSecurityMap?.Count > 0)
                {
                    Parallel.ForEach(cacheTypes, (cType) =>
                    {                    
                        CacheMgr cMgr = null; EntityType eType;
                        if (GetCacheMgrForCacheType(cType, out cMgr, out eType))
                        {
                            Stopwatch waitTime = new Stopwatch();
                            waitTime.Start();

                            if (entityTypeSecurityMap.TryGetValue(eType, out UserEntityMap _map))
                            {
                                CacheLogger.Write(Severity.Debug,
                                    $"Executing request to fetch [{Enum.GetName(typeof(CacheType), cType)}] list for user [{userId}]");

                                if (_map != null)
                                {
                                    if (forGlobalSearch)
                                    {
                                        // The manager call is evaluated before GetOrAdd runs, so a
                                        // duplicate cache type still does the full fetch and its
                                        // result is then discarded in favour of the first one
                                        // stored.
                                        entityRespList.GetOrAdd(
                                            cType,
                                            cMgr.GetGlobalSearchEntityListForUser(
                                                userId,
                                                entityListReq,
                                                _map
                                                )
                                            );
                                    }
                                    else
                                    {
                                        entityRespList.GetOrAdd(
                                            cType,                                            
                                            cMgr.GetEntityListForUser(
                                                userId,
                                                entityListReq,
                                                _map
                                                )
                                            );
                                    }
                                }
                                else
                                {
                                    CacheLogger.Write(Severity.Warning,
                                        $"Invalid [User, Entity] map data provided. Please provide valid user permission data for user: [{userId}]; cache: {Enum.GetName(typeof(CacheType), cType)}");
                                }                                
                            }
                            else
                            {
                                CacheLogger.Write(Severity.Warning,
                                    $"Failed to get user permission data for user: [{userId}]; cache: {Enum.GetName(typeof(CacheType), cType)}");
                            }

                            waitTime.Stop();

                            CacheLogger.Write(Severity.Info,
                                $"[{Enum.GetName(typeof(CacheType), cType)}] => List response computed for user : [{userId}]; " +
                                $"Time Elapsed : {waitTime.ElapsedMilliseconds} ms");
                        }
                        else
                        {
                            CacheLogger.Write(Severity.Warning, "Failed to resolve cache manager OR entity type for cache type : " + Enum.GetName(typeof(CacheType), cType));
                        }
                    });
                }
            }
            catch (Exception e)
            {
                CacheLogger.Write(Severity.Error, e.ToString() ?? "");
            }

            CacheLogger.Write(Severity.Warning,
                $"Finished computing entity list response from [{cacheTypes.Count}] caches. user : [{userId}]; Time Elapsed : {st.ElapsedMilliseconds} ms");

            // Returned even when the catch ran, so callers receive whatever entries were stored
            // before the failure.
            return new Dictionary<CacheType, ProcessingInfoBase>(entityRespList);
        }

        /// <summary>
        /// Wraps the operation in one EntityChangeTrackingEvent and gives that same object to the
        /// consumers concurrently, so they all share it. The return value is always an empty
        /// string; success or failure shows only in the log.
        /// </summary>
        public string ProcessEntityOperation(
                int userId, 
                OperationType opType,  
                List<CvEntitiesMsg.GenericEntity> entities, 
                EntityChangeTrackingEventPayLoad ctEventPayload = null)
        {
            Stopwatch st = new Stopwatch();
            st.Start();

            bool isSuccess = false;

            // A null or empty entity list skips dispatch entirely and is only logged.
            if (entities?.Count > 0)
            {
                try
                {
                    CacheLogger.Write(Severity.Warning, $"Received request to to process {Enum.GetName(typeof(OperationType), opType)} operation on [{entities.Count}] entities");

                    EntityChangeTrackingEvent ctMessage = new EntityChangeTrackingEvent
                    {
                        operation = opType,
                        entities = entities,
                        userId = userId,
                        payLoad = ctEventPayload
                    };

                    // The loop returns once the consumer calls have finished; an exception in one
                    // of them ends the loop with an AggregateException, which the catch logs and
                    // turns into a false status.
                    Parallel.ForEach(consumerList, (consumer) =>
                    {
                        consumer.ProcessMessage(ctMessage);
                    });

                    isSuccess = true;
                }
                catch (Exception e)
                {
                    isSuccess = false;
                    CacheLogger.Write(Severity.Error, e.ToString() ?? "");
                }
            }
            else
            {
                CacheLogger.Write(Severity.Warning, "No entities found in request for " + Enum.GetName(typeof(OperationType), opType) + " operation");
            }

            st.Stop();            
            CacheLogger.Write(Severity.Warning, $"Cache Query Processed. userId : [{userId}]; operation : [{Enum.GetName(typeof(OperationType), opType)}]; status : [{isSuccess}] ; Time Elapsed : {st.ElapsedMilliseconds} ms");

            return string.Empty;
        }

        /// <summary>
        /// Builds one permission map per entity type rather than per cache type, because several
        /// cache types share an entity type. When the user passes the commcell-level check, every
        /// entry is a canViewAll map and no per-type fetch happens; otherwise each entity type's
        /// map comes from CommservReqHelper. Cache types with no manager add nothing.
        /// </summary>
        private ConcurrentDictionary<EntityType, UserEntityMap> GetUserEntityTypeSecurityMap (
            int userId,
            List<CacheType> cacheTypes)
        {
            // Get user's security map for all cacheTypes in list
            var entityTypeSecurityMap = new ConcurrentDictionary<EntityType, UserEntityMap>();

            // Checked once for the whole request, not once per cache type.
            var hasViewAllRights = AuthDBRef.UserHasPermissionOnEntity(
                    userId,
                    EntityType.ET_COMMCELL,
                    31,
                    0,
                    (int)AuthDBService.PermissionScope.None);

            Parallel.ForEach(cacheTypes, (cType) =>
            {
                CacheMgr cMgr; EntityType eType;
                if (GetCacheMgrForCacheType(cType, out cMgr, out eType))
                {
                    if (hasViewAllRights)
                    {
                        // Every map built on this branch is identical, so it does not matter which
                        // worker's map ends up stored.
                        entityTypeSecurityMap.GetOrAdd(
                            eType,
                            new UserEntityMap
                            {
                                userId = userId,
                                canViewAll = hasViewAllRights
                            });
                    }
                    else
                    {
                        // The check avoids most repeat fetches but is not atomic with the GetOrAdd
                        // below: two workers whose cache types share an entity type, such as
                        // SERVER and FSSERVER, can both fetch, and only the first stored map is
                        // kept.
                        if (!entityTypeSecurityMap.ContainsKey(eType))
                        {
                            // fetch security details for entity type
                            CommservReqHelper.Instance.PopulateEntityMapForUser(
                                userId,
                                eType,
                                out UserEntityMap entityMapForUser);

                            // If the helper yields null it is still stored; the callers then log
                            // invalid permission data and skip that cache type.
                            entityTypeSecurityMap.GetOrAdd(
                                eType,
                                entityMapForUser);
                        }

                    }
                }
            });

            return entityTypeSecurityMap;
        }

        /// <summary>
        /// Pairs each cache type with its manager singleton and the entity type whose permissions
        /// govern it: nine cache types use client permissions, VMGROUP and K8_APPGROUP use
        /// client-group permissions, and the rest use their own entity type. Any other cache type
        /// returns false with a null manager and ET_UNKNOWN, which callers log and skip.
        /// </summary>
        private bool GetCacheMgrForCacheType(CacheType _type, out CacheMgr _cMgr, out EntityType _eType)
        {
            switch (_type)
            {
                case CacheType.SERVER:
                    _cMgr = ServerCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.FSSERVER:
                    _cMgr = FSServerCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.ARCHIVESERVER:
                    _cMgr = ArchiveServerCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.EPICCLIENT:
                    _cMgr = EpicClientCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.DEVICE:
                    _cMgr = DeviceCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.HYPERVISOR:
                    _cMgr = HypervisorCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.K8_CLUSTER:
                    _cMgr = K8ClusterCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.VMGROUP:
                    _cMgr = VMGroupCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENTGROUP;
                    return true;

                case CacheType.K8_APPGROUP:
                    _cMgr = K8ApplicationGrpCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENTGROUP;
                    return true;

                case CacheType.VM:
                    _cMgr = VMCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;

                case CacheType.K8_APP:
                    _cMgr = K8ApplicationCacheMgr.Instance;
                    _eType = EntityType.ET_CLIENT;
                    return true;
                
                case CacheType.USER:
                    _cMgr = UserCacheMgr.Instance;
                    _eType = EntityType.ET_USER;
                    return true;

                case CacheType.USERGROUP:
                    _cMgr = UserGroupCacheMgr.Instance;
                    _eType = EntityType.ET_USERGROUP;
                    return true;
 
                case CacheType.ROLE:
                    _cMgr = RoleCacheMgr.Instance;
                    _eType = EntityType.ET_ROLE;
                    return true;

                case CacheType.SERVERGROUP:
                    _cMgr = ServerGroupCacheMgr.Instance;
                    // SERVERGROUP is checked against resource-pool permissions, not the
                    // client-group permissions used by VMGROUP and K8_APPGROUP.
                    _eType = EntityType.ET_RESOURCEPOOL;
                    return true;

                case CacheType.PLAN:
                    _cMgr = PlanCacheMgr.Instance;
                    _eType = EntityType.ET_PLAN;
                    return true;

                case CacheType.COMPANY:
                    _cMgr = CompanyCacheMgr.Instance;
                    _eType = EntityType.ET_COMPANY;
                    return true;

                default:
                    _cMgr = null;
                    _eType = EntityType.ET_UNKNOWN;
                    return false;
            }
        }

        /// <summary>
        /// Reads the map filled in the constructor; an unknown search kind yields CacheType.NONE
        /// and false, and NONE also falls to the default case in GetCacheMgrForCacheType.
        /// </summary>
        public bool GetCacheTypeForGlobalSearchType(GlobalEntitySearchType gsEntityType, out CacheType _cacheType)
        {
            if (gSEntityType2CacheTypeMap.TryGetValue(gsEntityType, out CacheType cType))
            {
                _cacheType = cType;
                return true;
            }
            else
            {
                _cacheType = CacheType.NONE;
                return false;
            }
        }

        #endregion

    }
}
