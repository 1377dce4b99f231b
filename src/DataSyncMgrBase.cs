using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using GALLANIX.WebServer.Services;

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Base for the sync service: starts ExecuteAsync on a separate task and owns the token used to
    /// cancel it.
    /// </summary>
    public abstract class DataSyncMgrBase : CacheBase, IHostedService, IDisposable
    {
        private Task _task;
        protected abstract Task ExecuteAsync(CancellationToken stoppingToken);

        private readonly CancellationTokenSource _stopCts =
            new CancellationTokenSource();

        public DataSyncMgrBase(ICVAuthDbContext dbContext,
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
        }
        /// <summary>
        /// Starts the background cache synchronization thread
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            // _task is ExecuteAsync's own task, so StopAsync can cancel it and wait for it to end.
            _task = Task.Factory.StartNew(() => ExecuteAsync(_stopCts.Token)).Unwrap();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Cleans up resources used by commcell entity caching framework
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing to stop if the task was not started
            if (_task == null) return;

            try
            {
                _stopCts.Cancel();
            }
            finally
            {
                // Waits for the work to end or for the host's stop token; without one of these the
                // await never completes.
                await Task.WhenAny(_task, Task.Delay(Timeout.Infinite, cancellationToken));
            }
        }

        public virtual void Dispose()
        {
            // Cancels the shared token; the source itself is not disposed here.
            _stopCts.Cancel();
        }
    }
}
