/*
 * Starts the entity cache application once for every test class in the CacheHost collection, on a
 * private temporary copy of the sample commcell data, and blocks until the first sync has turned
 * caching on. Tests change the central server's data through EditData, which rewrites the copied
 * file, and then send an operation so the caches read it again. Restore copies the sample back and
 * rebuilds every cache kind, which is why tests that change data call it in a finally block.
 * WaitFor polls a condition, and Dispose stops the application before deleting the data file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CentralServer;
using GALLANIX.Util.CommcellEntityCache;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace CommcellEntityCache.Tests
{
    /// <summary>
    /// The module started as the example starts it, on a copy of the sample commcell data, against
    /// the MongoDB stand-in that .ci/run starts. The module keeps its state in statics, so all tests
    /// share this one start.
    /// </summary>
    public class CacheHost : IDisposable
    {
        /// <summary>
        /// FindUp walks up from the test binary's folder, so the sample file is found wherever the
        /// tests are built; it throws FileNotFoundException if no folder above holds it.
        /// </summary>
        public static readonly string SampleDataFile = FindUp("stubs/CentralServer/commcell.json");

        /// <summary>
        /// The Guid in the name gives each host its own file in the shared temporary folder, so two
        /// runs on one machine do not overwrite each other's data.
        /// </summary>
        public readonly string DataFile = Path.Combine(Path.GetTempPath(), $"commcell-{Guid.NewGuid():N}.json");
        public readonly WebApplication App;
        public readonly CentralServerStandIn CentralServer;
        public readonly DataSyncMgr DataSync;

        public CacheHost()
        {
            File.Copy(SampleDataFile, DataFile);
            // Port 0 in the URL lets the operating system pick a free port, and LogLevel=ERROR
            // keeps the console output short.
            App = EntityCacheApp.Build(new[] { $"--DataFile={DataFile}", "--LocalClientId=2", "--LogLevel=ERROR", "--Urls=http://127.0.0.1:0" });
            // Wait blocks because a fixture constructor cannot be async; the hosted services have
            // started by the time it returns.
            App.StartAsync().Wait();
            CentralServer = App.Services.GetRequiredService<CentralServerStandIn>();
            // Single throws if no DataSyncMgr, or more than one, is registered among the hosted
            // services.
            DataSync = App.Services.GetServices<IHostedService>().OfType<DataSyncMgr>().Single();
            // The constructor fails the whole collection if caching is not on within 60 seconds.
            Assert.True(WaitFor(CacheConfig.IsCachingEnabled, 60), "the first sync did not turn caching on");
        }

        public int AdminUserId => CentralServer.GetAdminUserId();

        /// <summary>Changes the central server's data, as its database would change.</summary>
        public void EditData(Action<CommcellData> edit)
        {
            CommcellData data = CentralServer.Read();
            edit(data);
            // Writing to a ".new" file and moving it over DataFile swaps the whole file in one
            // step, so the data file is never rewritten in place.
            File.WriteAllText(DataFile + ".new", JsonSerializer.Serialize(data, CentralServerStandIn.JsonOptions));
            File.Move(DataFile + ".new", DataFile, true);
        }

        /// <summary>Puts the sample data back and rebuilds every cache from it.</summary>
        public void Restore()
        {
            File.Copy(SampleDataFile, DataFile, true);
            // The eight entity kinds whose caches the tests change; a kind left out here would
            // keep a test's edits after Restore.
            var everyKind = new[] { CvEntitiesMsg.EntityType.CLIENT, CvEntitiesMsg.EntityType.SUBCLIENT_ENTITY_TYPE, CvEntitiesMsg.EntityType.ET_USER,
                CvEntitiesMsg.EntityType.ET_USERGROUP, CvEntitiesMsg.EntityType.ET_ROLE, CvEntitiesMsg.EntityType.ET_COMPANY,
                CvEntitiesMsg.EntityType.ET_PLAN, CvEntitiesMsg.EntityType.CLIENT_GROUP };
            CacheReqProcessor.Instance.ProcessEntityOperation(AdminUserId, CommonMsg.OperationType.UPDATE_ALL,
                everyKind.Select(t => new CvEntitiesMsg.GenericEntity { entityType = (int)t, entityId = 1 }).ToList());
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Checks every 100 ms up to seconds × 10 times, so 60 gives at most 600 checks; the
            // final check on return still catches a condition that turned true after the last
            // sleep, and with 0 seconds the loop stops before calling condition, so only that
            // final check runs.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        private static string FindUp(string path)
        {
            // Stops at the file system root, where Parent is null.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, path)))
                {
                    return Path.Combine(dir.FullName, path);
                }
            }
            throw new FileNotFoundException(path);
        }

        public void Dispose()
        {
            // Stopping first means the application is no longer running when its data file is
            // deleted.
            App.StopAsync().Wait();
            File.Delete(DataFile);
        }
    }

    /// <summary>
    /// xUnit creates one CacheHost for all classes marked [Collection(nameof(CacheHost))] and does
    /// not run those classes in parallel, which the module's static state needs.
    /// </summary>
    [CollectionDefinition(nameof(CacheHost))]
    public class CacheHostCollection : ICollectionFixture<CacheHost>
    {
    }
}
