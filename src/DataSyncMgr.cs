using GALLANIX.Util.CommcellEntityCache.DB;
using Microsoft.Extensions.Hosting;
using GALLANIX.WebServer.Services;
using GALLANIX.Util.CommcellEntityCache.Servers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;
using AppMgrCppSharp;
using GALLANIX.Util.CommcellEntityCache.Virtualization;
using GALLANIX.Util.CommcellEntityCache.Device;
using GALLANIX.Util.CommcellEntityCache.Consumer;
using GALLANIX.Util.CommcellEntityCache.Security;
using GALLANIX.Util.CommcellEntityCache.ServerGroups;
using System.Diagnostics;
using System.Collections.Concurrent;
using GALLANIX.Util.CommcellEntityCache.Company;
using GALLANIX.Util.CommcellEntityCache.Plans;

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Hosted service that connects the entity cache to MongoDB, fills every cache manager once,
    /// starts the live-update consumer and then refreshes all caches every four hours on its own
    /// thread.
    /// </summary>
    public class DataSyncMgr : DataSyncMgrBase
    {
        /// <summary>
        /// Static so a second instance of this service reuses the consumer already created instead
        /// of starting another.
        /// </summary>
        private static CTConsumerMgr _ctConsumerMgr;
        /// <summary>
        /// Static and set once; while non-null, InitializeMongoDbConnection does no work and leaves
        /// the reported client Id at -1.
        /// </summary>
        private static EntityDBAccess cacheAccess;
        public DataSyncMgr(ICVAuthDbContext dbContext,
            ICVClientDbContext clientDb,
            ICVEntityCacheLoggerService logger,
            IWebSessionInfoService sessionInfo,
            ICVMongoDBContext mongoDbRef,
            IBackendProcessorService csRef,
            ICVIDAEntityDbContext iDADbRef,
            ICVUsersDbContext userDbRef,
            IApplicationCacheService appCacheRef,
            ICVCompanyDbContext companyRef,
            ICVEdgePlanDbContext planDbRef)
            : base(dbContext, clientDb, logger, sessionInfo, mongoDbRef, csRef, iDADbRef, userDbRef, appCacheRef, companyRef, planDbRef)
        {
            CacheLogger.Write(Severity.Info, $"Preparing to initialize MongoDB cache initialization thread.");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            CacheLogger.Write(Severity.Info, $"Initiating background thread to initialize and sync mongodb cache for commcell entity caching.");

            if (!stoppingToken.IsCancellationRequested)
            {
                int actualClientId = 0;
                if (ClientDBRef.GetDefaultWebServerClientId(ref actualClientId))
                {
                    int localClientId = GetLocalClientId();
                    CacheLogger.Write(Severity.Info,
                        $"Designated Webserver client Id : [{actualClientId}]; local client Id : [{localClientId}]");

                    //Iniatlize connection to MongoDB based on designated webserver client Id
                    if (InitializeMongoDbConnection(actualClientId, out int finalMongoClientId))
                    {
                        // Touching Instance forces the request processor singleton to be created
                        // before any cache is filled.
                        _ = CacheReqProcessor.Instance;
                        // Only the host whose MongoDB ended up in use does the refresh and starts
                        // the consumer; every other host skips the loop and returns.
                        if (localClientId == finalMongoClientId)
                        {
                            //Refresh Commcell entity cache
                            RefreshCommcellEntityCache();

                            //Create CTConsumer for real time cache syncs
                            if (KickStartCTConsumer())
                            {
                                //Cache refresh loop
                                bool checkMongoHealth = true;
                                // Runs until the host stops the service and cancels stoppingToken.
                                while (!stoppingToken.IsCancellationRequested)
                                {
                                    if (checkMongoHealth)
                                    {
                                        // Runs on every other pass because checkMongoHealth flips
                                        // each loop, so the check happens roughly every 8 hours.
                                        EntityDBAccess.CheckMongoDBConnectionHealth();
                                    }
                                    CacheLogger.Write(Severity.Info,
                                        "Commcell Entity cache to be refreshed in [4] hours. Sleeping...");

                                    //Sleep for 4 hours, or until the service stops
                                    await Task.Delay(4 * 60 * 60 * 1000, stoppingToken);

                                    //Refresh Commcell entity cache
                                    RefreshCommcellEntityCache();

                                    // Flip the flag so the next pass skips the health check.
                                    checkMongoHealth = !checkMongoHealth;
                                }
                            }
                        }
                    }
                    else
                    {
                        CacheLogger.Write(Severity.Info, $"Failed to initialized connection to MongoDB on client [{actualClientId}]. Please check logs for more details");
                    }
                }
                else
                {
                    CacheLogger.Write(Severity.Info, $"Failed to setup Commcell Entity cache. Please check logs for more details");
                }
            }

            //Don't exit service; hold main thread
            await Task.Delay(1);
        }

        /// <summary>
        /// Cleans up resources used by commcell entity caching framework
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <returns></returns>
        public async override Task StopAsync(CancellationToken stoppingToken)
        {
            await base.StopAsync(stoppingToken);
            CacheLogger.Write(Severity.Debug, $"Background thread to initialize Commcell Entity caching cleaned up.");
        }

        /// <summary>
        /// A refresh that completes turns caching on and any exception from a refresh turns it off
        /// through CacheConfig; the loop in ExecuteAsync still calls this again after the next sleep.
        /// </summary>
        private void RefreshCommcellEntityCache()
        {
            try
            {
                SyncCache();
                CacheConfig.EnableCaching();
            }
            catch (Exception e)
            {
                CacheConfig.DisableCaching();
                CacheLogger.Write(Severity.Error, e.ToString());
                CacheLogger.Write(Severity.Error,
                    $"Failed to refresh Commcell entity cache framework. Suspending further processing for cache. Please see logs for more details");
            }
        }

        /// <summary>
        /// Returns -1 when the native call leaves the Id at 0, so a missing local Id never matches
        /// a real client Id.
        /// </summary>
        private int GetLocalClientId()
        {
            //Fetch Local Client Id
            uint localClientId = 0;
            CVClientCppSharp.GetLocalClientId(ref localClientId);
            if (localClientId > 0)
            {
                return (int)localClientId;
            }
            return -1;
        }

        /// <summary>
        /// Initializes connection to MongoDB. After initialize a designated client Id as being the one having MongoDB
        /// </summary>
        /// <returns></returns>
        protected bool InitializeMongoDbConnection(int mongoClientId, out int finalMongoClientId)
        {
            // Stays -1 when a connection already exists; callers then see true with an Id that
            // matches no local client.
            finalMongoClientId = -1;

            try
            {
                //Initialize MongoDB connection
                if (cacheAccess == null)
                {
                    int localClientId = GetLocalClientId();
                    /* According to logic design, local mongoDB instance is the preferred option.
                    So, local cache instance will be initialized first and a check will be done to see if connection mongoDB
                    on 'mongoClientId' is online. If yes, it will replace localhost instance setting */
                    int sleepInterval = 10; //10 sec
                    // When the designated host is this machine, the remote attempt is skipped and
                    // only the local connection is made.
                    if (localClientId != mongoClientId)
                    {
                        cacheAccess = new EntityDBAccess(mongoClientId);
                        if (cacheAccess.Setup())
                        {
                            finalMongoClientId = mongoClientId;
                            return true;
                        }

                        //If failed for remote instance client Id, switch over to local
                        CacheLogger.Write(Severity.Error, $"MongoDB on client [{mongoClientId}] unresponsive. Switching to local MongoDB client [id = {localClientId}]");
                    }

                    // Replaces the failed remote instance; this loop blocks until the local
                    // MongoDB answers.
                    cacheAccess = new EntityDBAccess(localClientId);
                    while (!cacheAccess.Setup())
                    {
                        CacheLogger.Write(Severity.Error, $"Failed to initialize connection to local MongoDB . Re-attempting in {sleepInterval} seconds..");
                        // Sleep until mongoDB comes online
                        Thread.Sleep(sleepInterval * 1000);
                        // Back-off grows 10, 20, ... 120 seconds, then restarts at 10, so the wait
                        // never exceeds two minutes.
                        if (sleepInterval >= 120)
                        {
                            sleepInterval = 10;
                        }
                        else
                        {
                            sleepInterval += 10;
                        }
                    }

                    finalMongoClientId = localClientId;
                }
            }
            catch (Exception e)
            {
                CacheLogger.Write(Severity.Error, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true even when Setup fails; only an exception returns false and stops the
        /// refresh loop from starting.
        /// </summary>
        private bool KickStartCTConsumer()
        {
            try
            {
                // Create ActiveMQ consumer for CacheAnnounce messages
                if (_ctConsumerMgr == null)
                {
                    _ctConsumerMgr = new CTConsumerMgr();
                    if (!_ctConsumerMgr.Setup())
                    {
                        CacheLogger.Write(Severity.Error, $"Failed to initialize ActiveMQ consumer. ");
                    }
                }
            }
            catch (Exception e)
            {
                CacheLogger.Write(Severity.Error, e.ToString());
                return false;
            }

            return true;
        }

        private void SyncCache()
        {
            // The K8 application manager appears twice, so it is refreshed twice in each pass,
            // possibly at the same time.
            var cacheList = new List<CacheMgr>()
            {
                /*Servers*/ServerCacheMgr.Instance, 
                /*FSServers*/ FSServerCacheMgr.Instance,
                /*ArchiveServer*/ ArchiveServerCacheMgr.Instance,
                /*Epics*/ EpicClientCacheMgr.Instance,
                /*Media Agents*/ DeviceCacheMgr.Instance,
                /*VM Groups*/ VMGroupCacheMgr.Instance,
                /*K8 App Groups*/ K8ApplicationGrpCacheMgr.Instance,
                /*VMs*/ VMCacheMgr.Instance,
                /*K8 Apps*/ K8ApplicationCacheMgr.Instance,
                /*K8 Apps*/ K8ApplicationCacheMgr.Instance,
                /*Hypervisors*/ HypervisorCacheMgr.Instance,
                /*K8Cluster*/ K8ClusterCacheMgr.Instance,
                /*Users*/UserCacheMgr.Instance,
                /*UserGroups*/UserGroupCacheMgr.Instance,
                /*ServerGroups*/ServerGroupCacheMgr.Instance,
                /*Roles*/RoleCacheMgr.Instance,
                /*Company*/CompanyCacheMgr.Instance,
                /*Plans*/PlanCacheMgr.Instance
            };

            var watch = new Stopwatch();
            watch.Start();
            //Send first pass in parallel
            Parallel.ForEach(cacheList, (cMgr) =>
            {
                // Results of this first pass are ignored; the second pass repeats every refresh
                // and records the failures.
                cMgr.RefreshCache();
            });

            ConcurrentBag<CacheMgr> failedCaches = new ConcurrentBag<CacheMgr>();
            Parallel.ForEach(cacheList, (cMgr) =>
            {
                if (!cMgr.RefreshCache())
                {
                    failedCaches.Add(cMgr);
                }
            });

            // The null check never fires here since the bag is created just above; an empty bag
            // skips the serial retry.
            if ((failedCaches?.Count ?? 0) > 0)
            {
                CacheLogger.Write(Severity.Info, $"Failed to refresh [{failedCaches.Count}] caches in parallel. "+
                        "Re-attempting refresh of failed caches in serial order.");

                // Failed caches are retried one at a time, and the result of this retry is neither
                // checked nor logged.
                foreach (var cMgr in failedCaches)
                {
                    cMgr.RefreshCache();
                }
            }

            failedCaches.Clear();
            watch.Stop();

            CacheLogger.Write(Severity.Info, $"CommcellEntityCache synchronization complete. Time Elapsed : {watch.ElapsedMilliseconds} ms");
        }
    }
}
