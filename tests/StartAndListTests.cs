/*
 * Exercises the entity cache end to end against a shared CacheHost fixture. It checks that startup
 * fills each MongoDB collection and turns caching on, that Setup builds collections and indexes,
 * and that server and plan listing honour filters, sort, paging, field lists and per-user
 * visibility. Tests that edit the central server's data or overwrite host.DataFile restore it in a
 * finally block, because every test in the collection shares one fixture and the expected ids and
 * counts assume unchanged data. Other tests reach private DataSyncMgr members by reflection, and
 * one pauses and resumes the MongoDB process to watch health reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AppMsg;
using GALLANIX.Util.CommcellEntityCache;
using GALLANIX.Util.CommcellEntityCache.DB;
using GALLANIX.Util.CommcellEntityCache.Query;
using Microsoft.Extensions.Primitives;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace CommcellEntityCache.Tests
{
    /// <summary>
    /// The start, listing one cache for a user, the caching switch and MongoDB
    /// health.
    /// </summary>
    [Collection(nameof(CacheHost))]
    public class StartAndListTests
    {
        /// <summary>
        /// User id of a user without view-all rights; the visibility test expects it to see only
        /// servers 101 and 103.
        /// </summary>
        private const int Bob = 3;
        private readonly CacheHost host;

        public StartAndListTests(CacheHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// A null fq becomes StringValues.Empty rather than a StringValues wrapping null. The other
        /// strings go to QueryParser by position, and the result is cast because
        /// ProcessGETEntityReq serves every cache type.
        /// </summary>
        private GetClientPropertiesResponse ListServers(int userId, string fq = null, string sort = null, string start = null, string limit = null,
            string fl = null, string hardRefresh = null)
        {
            var req = new QueryParser(fq == null ? StringValues.Empty : new StringValues(fq), null, fl, sort, start, limit, null, hardRefresh).Build();
            return (GetClientPropertiesResponse)CacheReqProcessor.Instance.ProcessGETEntityReq(CacheType.SERVER, userId, req);
        }

        /// <summary>
        /// Keeps response order, so tests of unsorted results apply OrderBy before comparing.
        /// </summary>
        private static IEnumerable<int> Ids(GetClientPropertiesResponse resp)
        {
            return resp.clientProperties.Select(c => c.client.clientEntity.clientId);
        }

        [Fact]
        public void StartFillsEveryCacheFromTheCentralServerAndTurnsCachingOn()
        {
            // Document counts implied by the fixture's central server data; changing that data
            // means updating these numbers.
            var expected = new Dictionary<CacheType, int>
            {
                [CacheType.SERVER] = 6, [CacheType.FSSERVER] = 2, [CacheType.ARCHIVESERVER] = 1, [CacheType.EPICCLIENT] = 1, [CacheType.DEVICE] = 1,
                [CacheType.VM] = 2, [CacheType.K8_APP] = 1, [CacheType.VMGROUP] = 1, [CacheType.K8_APPGROUP] = 1, [CacheType.HYPERVISOR] = 1,
                [CacheType.K8_CLUSTER] = 1, [CacheType.USER] = 3, [CacheType.USERGROUP] = 2, [CacheType.ROLE] = 2, [CacheType.COMPANY] = 2,
                [CacheType.PLAN] = 3, [CacheType.SERVERGROUP] = 2
            };
            var db = new EntityDBAccess().DB;

            Assert.True(CacheConfig.IsCachingEnabled());
            Assert.True(EntityDBAccess.IsDBAlive());
            // An empty BsonDocument filter counts every document in the collection.
            Assert.All(expected, e => Assert.Equal(e.Value, db.GetCollection<BsonDocument>(Collection.GetCollectionName(e.Key)).CountDocuments(new BsonDocument())));
        }

        [Fact]
        public void SetupMakesTheCollectionsAndIndexesAndDropsTheDeprecatedOnes()
        {
            IMongoDatabase db = new EntityDBAccess().DB;
            // Creates a "Job" collection so Setup has a deprecated collection to drop, which the
            // later DoesNotContain checks.
            db.CreateCollection("Job");

            Assert.True(new EntityDBAccess().Setup());

            List<string> names = db.ListCollectionNames().ToList();
            Assert.Empty(Collection.GetAllCollectionNames().Except(names));
            Assert.DoesNotContain("Job", names);
            // Names.Single() assumes each index has exactly one key field and throws on a compound
            // index.
            var serverIndexes = db.GetCollection<BsonDocument>("Server").Indexes.List().ToList().Select(i => i["key"].AsBsonDocument.Names.Single());
            // Sorted alphabetically to match the OrderBy below, including the default _id index.
            Assert.Equal(new[] { "_id", "clientProperties.client.clientEntity.clientId", "clientProperties.client.clientEntity.clientName",
                "clientProperties.client.clientEntity.displayName" }, serverIndexes.OrderBy(n => n));
        }

        [Fact]
        public void ListAnswersTheMatchingServersInOrderWithTheTotalCount()
        {
            // Two servers contain "srv". Sorted by name ascending with limit 2, they come back as
            // 101 then 102, and filterQueryCount reports all matches.
            GetClientPropertiesResponse resp = ListServers(host.AdminUserId, "name:contains:srv", "name:1", null, "2");

            Assert.Equal(new[] { 101, 102 }, Ids(resp));
            Assert.Equal(2, resp.filterQueryCount);
        }

        [Fact]
        public void UserWhoMayNotViewAllSeesOnlyGrantedServers()
        {
            Assert.Equal(new[] { 101, 103 }, Ids(ListServers(Bob)).OrderBy(id => id));
        }

        [Theory]
        [InlineData("companyId:eq:11", new[] { 101, 103 })]
        [InlineData("name:neq:srv-beta", new[] { 101, 103, 104, 105, 106 })]
        [InlineData("companyId:gt:11", new[] { 102, 105, 106 })]
        [InlineData("name:gteq:m", new[] { 101, 102, 104, 105 })]
        [InlineData("companyId:lt:12", new[] { 101, 103, 104 })]
        [InlineData("name:lteq:epic-db", new[] { 103 })]
        [InlineData("companyId:in:0,12", new[] { 102, 104, 105, 106 })]
        [InlineData("companyId:nin:0,12", new[] { 101, 103 })]
        [InlineData("name:contains:ALP", new[] { 101 })]
        [InlineData("name:notContains:srv", new[] { 103, 104, 105, 106 })]
        [InlineData("name:startsWith:s", new[] { 101, 102 })]
        [InlineData("name:contains:srv.", new int[0])]
        [InlineData("client.clientEntity.hostName:eq:null", new int[0])]
        public void EachFilterOperatorSelectsItsServers(string fq, int[] expected)
        {
            // Operators pair up as complements over the six servers: in 0,12 gives 102, 104, 105
            // and 106, and nin gives the other two. "ALP" matching 101 shows contains ignores
            // case, and "srv." matching nothing shows the dot is taken literally.
            Assert.Equal(expected, Ids(ListServers(host.AdminUserId, fq)).OrderBy(id => id));
        }

        [Fact]
        public void SortAndPagingGiveOnePageAndTheTotalCount()
        {
            // Sorted by name descending, the first server is skipped and the next two are 102 and
            // 101. The count stays 6, so paging does not affect filterQueryCount.
            GetClientPropertiesResponse resp = ListServers(host.AdminUserId, sort: "name:-1", start: "1", limit: "2");

            Assert.Equal(new[] { 102, 101 }, Ids(resp));
            Assert.Equal(6, resp.filterQueryCount);
        }

        [Fact]
        public void FieldListProjectsOnlyTheNamedFields()
        {
            // Listing only "name" fills displayName and leaves clientName and clientGroups null,
            // so "name" maps to displayName.
            ClientInfo server = ListServers(host.AdminUserId, "name:eq:srv-alpha", fl: "name").clientProperties.Single();

            Assert.Equal("srv-alpha", server.client.clientEntity.displayName);
            Assert.Null(server.client.clientEntity.clientName);
            Assert.Null(server.clientGroups);
        }

        [Fact]
        public void PlanListCarriesTheAssociatedEntityCountsOfThePlansThatHaveOne()
        {
            try
            {
                // Clears the count flag on plan 23 in the central data. The eighth QueryParser
                // argument, "true", forces a hard refresh so the listing reads the edit.
                host.EditData(d => d.plans.Single(p => p.plan.planId == 23).isnumAssocEntitiesSet = false);
                var req = new QueryParser(StringValues.Empty, null, null, "name:1", null, null, null, "true").Build();

                var plans = ((ApiMsg.GetPlanSummaryResp)CacheReqProcessor.Instance.ProcessGETEntityReq(CacheType.PLAN, host.AdminUserId, req)).plans;

                Assert.Equal(new[] { ("Bronze", false), ("Gold", true), ("Silver", true) }, plans.Select(p => (p.plan.planName, p.isnumAssocEntitiesSet)));
                // Skip(1) drops Bronze, the plan without a count, leaving Gold at 6 and Silver at
                // 3.
                Assert.Equal(new[] { 6, 3 }, plans.Skip(1).Select(p => p.numAssocEntities));
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void HardRefreshPicksUpAChangeInTheCentralServer()
        {
            try
            {
                // Renames server 101 only in the central server's data, leaving the cache
                // unchanged.
                host.EditData(d => d.clients.First(c => c.properties.client.clientEntity.clientId == 101).properties.client.clientEntity.displayName = "srv-gamma");

                // Without a hard refresh the cache still holds the old name, so nothing matches.
                Assert.Empty(Ids(ListServers(host.AdminUserId, "name:eq:srv-gamma")));
                Assert.Equal(new[] { 101 }, Ids(ListServers(host.AdminUserId, "name:eq:srv-gamma", hardRefresh: "true")));
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void FailedSyncTurnsCachingOffAndTheNextOneOn()
        {
            // A private instance method, invoked directly to run one sync without waiting for the
            // refresh loop.
            MethodInfo sync = typeof(DataSyncMgr).GetMethod("RefreshCommcellEntityCache", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                // An unreadable data file makes the sync fail, which must turn caching off.
                System.IO.File.WriteAllText(host.DataFile, "not a commcell");
                sync.Invoke(host.DataSync, null);
                Assert.False(CacheConfig.IsCachingEnabled());

                host.Restore();
                sync.Invoke(host.DataSync, null);
                Assert.True(CacheConfig.IsCachingEnabled());
            }
            finally
            {
                host.Restore();
                // Turns caching back on even if an assertion failed, so later tests in the shared
                // fixture start with caching enabled.
                CacheConfig.EnableCaching();
            }
        }

        [Fact]
        public void StopEndsTheRefreshLoop()
        {
            // The private _task field on the base class holds the running refresh loop.
            var loop = (Task)typeof(DataSyncMgrBase).GetField("_task", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.DataSync);
            Assert.NotNull(loop);
            Assert.False(loop.IsCompleted);

            // The token limits StopAsync to ten seconds, so a loop that never ends fails the test
            // instead of hanging it.
            using (var hostStopTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                host.DataSync.StopAsync(hostStopTimeout.Token).Wait();
            }

            Assert.True(loop.IsCompleted);
        }

        [Fact]
        public void HealthFollowsMongoDBAndIsRecordedInTheCentralServer()
        {
            string pid = Environment.GetEnvironmentVariable("MONGOD_PID");
            Assert.False(string.IsNullOrEmpty(pid), "MONGOD_PID must name the MongoDB stand-in's process (.ci/run sets it)");
            try
            {
                // SIGSTOP freezes the database process, so connections fail while its data is
                // kept.
                Process.Start("kill", $"-STOP {pid}").WaitForExit();
                Assert.False(EntityDBAccess.IsDBAlive());
                // A failed liveness check records MONGO_DB_STATUS_ERR in the central server.
                Assert.Equal((int)MessageCode.MONGO_DB_STATUS_ERR, host.CentralServer.LastMongoDBConnectionStatus);
            }
            finally
            {
                // SIGCONT runs in finally so later tests never find the database paused.
                Process.Start("kill", $"-CONT {pid}").WaitForExit();
            }
            Assert.True(EntityDBAccess.IsDBAlive());
            // After the process resumes, a health check resets the recorded status to 0.
            EntityDBAccess.CheckMongoDBConnectionHealth();
            Assert.Equal(0, host.CentralServer.LastMongoDBConnectionStatus);
        }
    }
}
