/*
 * Drives CacheReqProcessor's global search, count, grouped count and entity operation entry points
 * against the shared host, and checks the lists they return by the ids and names in the sample
 * data. Helpers build requests through QueryParser, list a cache as the admin, pick one server or
 * VM by id and send one-entity operations with an optional custom payload. A test that changes
 * data either edits the central server's file and then sends the operation that makes the caches
 * read it again, or sends a payload that the caches apply on their own. Every test that changes
 * data calls Restore in finally, so the other tests still see the counts of the sample data.
 */
using System.Collections.Generic;
using System.Linq;
using ApiMsg;
using AppMsg;
using CommonMsg;
using CvEntitiesMsg;
using GALLANIX.Util.CommcellEntityCache;
using GALLANIX.Util.CommcellEntityCache.Query;
using Microsoft.Extensions.Primitives;
using MongoDB.Bson;
using Xunit;

namespace CommcellEntityCache.Tests
{
    /// <summary>
    /// Global search, counts, grouped counts and entity operations with their
    /// dependant caches.
    /// </summary>
    [Collection(nameof(CacheHost))]
    public class SearchCountAndOperationTests
    {
        /// <summary>
        /// User 3 in the sample data, a non-admin whose results the tests compare with the admin's:
        /// for example, 2 servers against the admin's 6.
        /// </summary>
        private const int Bob = 3;
        private readonly CacheHost host;

        public SearchCountAndOperationTests(CacheHost host)
        {
            this.host = host;
        }

        private static CommcellEntityListReq Query(string fq = null, string search = null)
        {
            // A missing filter becomes StringValues.Empty, not a StringValues holding null; search
            // is the seventh argument.
            return new QueryParser(fq == null ? StringValues.Empty : new StringValues(fq), null, null, null, null, null, search, null).Build();
        }

        private T List<T>(CacheType cacheType, string fq = null) where T : ProcessingInfoBase
        {
            // The cast throws InvalidCastException if the processor answers with another response
            // type, such as an error response.
            return (T)CacheReqProcessor.Instance.ProcessGETEntityReq(cacheType, host.AdminUserId, Query(fq));
        }

        /// <summary>
        /// SingleOrDefault gives null when the server is not cached and throws if its id appears
        /// twice.
        /// </summary>
        private ClientInfo Server(int id) => List<GetClientPropertiesResponse>(CacheType.SERVER).clientProperties.SingleOrDefault(c => c.client.clientEntity.clientId == id);

        private VMStatusInfo VM(int id) => List<VMStatusInfoResp>(CacheType.VM).vmStatusInfoList.SingleOrDefault(v => v.client.clientId == id);

        private void Operate(OperationType operation, EntityType entityType, int entityId, EntityChangeTrackingEventPayLoad payload = null)
        {
            CacheReqProcessor.Instance.ProcessEntityOperation(host.AdminUserId, operation,
                new List<GenericEntity> { new GenericEntity { entityType = (int)entityType, entityId = entityId } }, payload);
        }

        private static EntityChangeTrackingEventPayLoad Payload(CTEventCustomPayloadType type, CTEventCustomPayloadOperation operation, string val = null)
        {
            // One custom payload item; val stays null for operations such as UNSET that need no
            // value.
            return new EntityChangeTrackingEventPayLoad
            {
                customPayload = new List<CTEventCustomPayload> { new CTEventCustomPayload { payloadType = type, operation = operation, val = val } }
            };
        }

        [Fact]
        public void GlobalSearchFindsInEachCacheTheMatchingEntitiesTheUserMaySee()
        {
            // A search type the processor cannot map becomes CacheType.NONE in the list; the
            // assertions below read the results under USER, PLAN and SERVER.
            var cacheTypes = new[] { GlobalEntitySearchType.ET_User, GlobalEntitySearchType.ET_Plan, GlobalEntitySearchType.ET_Commcell }
                .Select(t => CacheReqProcessor.Instance.GetCacheTypeForGlobalSearchType(t, out CacheType c) ? c : CacheType.NONE).ToList();

            // Searched as Bob, so the results hold only what Bob may see: the user "admin" also
            // contains an a but is not returned, and no plan is returned at all.
            var found = CacheReqProcessor.Instance.ProcessGlobalSearchReq(cacheTypes, Bob, Query(search: "name:contains:a"));

            Assert.Equal(new[] { "amy" }, ((GetUserPropertiesResponse)found[CacheType.USER]).users.Select(u => u.userEntity.userName));
            Assert.Empty(((GetPlanSummaryResp)found[CacheType.PLAN]).plans);
            Assert.Equal(new[] { "srv-alpha" }, ((GetClientPropertiesResponse)found[CacheType.SERVER]).clientProperties.Select(c => c.client.clientEntity.displayName));
        }

        [Fact]
        public void GlobalSearchWithoutFieldsSearchesThePrimaryField()
        {
            // Built without QueryParser: an empty field list and an upper-case pattern, which
            // still matches the server named srv-alpha, id 101.
            var req = new CommcellEntityListReq { fullSearchFilter = new CommcellEntityFullSearchCriteria { attrPath = new List<string>(), searchStrRegEx = "ALPHA" } };

            var found = CacheReqProcessor.Instance.ProcessGlobalSearchReq(new List<CacheType> { CacheType.SERVER }, host.AdminUserId, req);

            Assert.Equal(new[] { 101 }, ((GetClientPropertiesResponse)found[CacheType.SERVER]).clientProperties.Select(c => c.client.clientEntity.clientId));
        }

        [Fact]
        public void CountsMatchTheListsAndLeaveOutCacheTypesWithoutAManager()
        {
            // NONE has no cache manager, so it is missing from the result instead of being counted
            // as 0.
            var types = new List<CacheType> { CacheType.SERVER, CacheType.VM, CacheType.USER, CacheType.NONE };

            // The admin sees 6 servers, 2 VMs and 3 users; Bob sees 2, 1 and 2 of them.
            Assert.Equal(new Dictionary<CacheType, int> { [CacheType.SERVER] = 6, [CacheType.VM] = 2, [CacheType.USER] = 3 },
                CacheReqProcessor.Instance.ProcessGETEntityCountReq(types, host.AdminUserId, Query()));
            Assert.Equal(new Dictionary<CacheType, int> { [CacheType.SERVER] = 2, [CacheType.VM] = 1, [CacheType.USER] = 2 },
                CacheReqProcessor.Instance.ProcessGETEntityCountReq(types, Bob, Query()));
        }

        [Fact]
        public void GroupedCountsAreSummedOverTheCaches()
        {
            CommcellEntityListReq req = Query();
            // Build must leave groupByCriteria and its list set, because Add is called on them
            // directly.
            req.groupByCriteria.groupByAttrList.Add("companyId");

            var counts = CacheReqProcessor.Instance.ProcessGETEntityCountGroupByField(new List<CacheType> { CacheType.SERVER, CacheType.VM }, host.AdminUserId, req);

            // Keys are company ids as strings, and entities with no company fall under "0"; 1 + 3
            // + 4 = 8, the admin's 6 servers plus 2 VMs, so both caches are summed into one
            // dictionary.
            Assert.Equal(new Dictionary<string, int> { ["0"] = 1, ["11"] = 3, ["12"] = 4 }, counts);
        }

        [Fact]
        public void AddBringsANewServerIntoTheCachesItBelongsTo()
        {
            try
            {
                // A new server, id 109, whose only agent is application 33.
                host.EditData(d => d.clients.Add(new CentralServer.ClientData
                {
                    properties = new ClientInfo { client = new ClientDetail {
                        clientEntity = new ClientEntity { clientId = 109, clientName = "srv-delta", displayName = "srv-delta" },
                        idaList = new List<IdaInfo> { new IdaInfo { idaEntity = new IdaEntity { applicationId = 33 } } } } }
                }));

                Operate(OperationType.ADD, EntityType.CLIENT, 109);

                // filterQueryCount counts the matches: with only agent 33 the new server lands in
                // SERVER and FSSERVER but not in ARCHIVESERVER.
                Assert.Equal(1, List<GetClientPropertiesResponse>(CacheType.SERVER, "name:eq:srv-delta").filterQueryCount);
                Assert.Equal(1, List<GetClientPropertiesResponse>(CacheType.FSSERVER, "name:eq:srv-delta").filterQueryCount);
                Assert.Equal(0, List<GetClientPropertiesResponse>(CacheType.ARCHIVESERVER, "name:eq:srv-delta").filterQueryCount);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void UpdateOfARenamedPlanShowsTheNewNameOnThePlanAndOnWhatUsesIt()
        {
            try
            {
                // Only the file changes here; the caches keep the old name until the UPDATE below.
                host.EditData(d => d.plans.Single(p => p.plan.planId == 21).plan.planName = "Platinum");

                Operate(OperationType.UPDATE, EntityType.ET_PLAN, 21);

                Assert.Equal(1, List<GetPlanSummaryResp>(CacheType.PLAN, "planName:eq:Platinum").filterQueryCount);
                // The new plan name is copied into each place that holds plan 21: the server's
                // properties, its default backup set, VM 107 and Bob's user, while VM 105, on
                // another plan, keeps its name.
                Assert.Equal("Platinum", Server(101).clientProps.plan.planName);
                Assert.Equal("Platinum", Server(101).client.idaList[0].summary.defaultBackupset.planEntity.planName);
                Assert.Equal("Platinum", VM(107).plan.planName);
                Assert.Equal("Platinum", List<GetUserPropertiesResponse>(CacheType.USER, "username:eq:bob").users.Single().plan.planName);
                Assert.Equal("Silver", VM(105).plan.planName);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void PayloadOperationsChangeTheirFieldAlone()
        {
            try
            {
                // Snapshot of the whole VM document, so the check below can prove no other field
                // changed.
                BsonDocument before = VM(107).ToBsonDocument();

                Operate(OperationType.UPDATE, EntityType.CLIENT, 107, Payload(CTEventCustomPayloadType.eCTPayLoad_BackupTime, CTEventCustomPayloadOperation.SET, "1770000000"));
                BsonDocument after = VM(107).ToBsonDocument();
                Assert.Equal(1770000000, after["bkpEndTime"].AsInt32);
                // Copying the old value back makes the two documents equal only if bkpEndTime was
                // the single field the payload touched.
                after["bkpEndTime"] = before["bkpEndTime"];
                Assert.Equal(before, after);

                Operate(OperationType.UPDATE, EntityType.CLIENT, 107, Payload(CTEventCustomPayloadType.eCTPayLoad_VMApplicationSize, CTEventCustomPayloadOperation.INCREMENT, "10"));
                // INCREMENT adds to the stored number: 256 + 10 gives 266.
                Assert.Equal(266, VM(107).applicationSize);

                Operate(OperationType.UPDATE, EntityType.CLIENT, 107, Payload(CTEventCustomPayloadType.eCTPayload_FailureReasonIds, CTEventCustomPayloadOperation.PUSH, "E1"));
                Operate(OperationType.UPDATE, EntityType.CLIENT, 107, Payload(CTEventCustomPayloadType.eCTPayload_FailureReasonIds, CTEventCustomPayloadOperation.PUSH, "E2"));
                Operate(OperationType.UPDATE, EntityType.CLIENT, 107, Payload(CTEventCustomPayloadType.eCTPayload_FailureReasonIds, CTEventCustomPayloadOperation.PULL, "E1"));
                // PUSH appends and PULL removes by value, so pushing E1 and E2 and then pulling E1
                // leaves only E2.
                Assert.Equal(new[] { "E2" }, VM(107).lastBackupJobInfo.failureReasonIds);

                Operate(OperationType.UPDATE, EntityType.CLIENT, 107, Payload(CTEventCustomPayloadType.eCTPayLoad_PlanName, CTEventCustomPayloadOperation.UNSET));
                // UNSET clears the plan name alone; the plan id 21 stays in place.
                Assert.Null(VM(107).plan.planName);
                Assert.Equal(21, VM(107).plan.planId);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void OnlineAndUpdatedTimePayloadsLandInTheirOwnFields()
        {
            try
            {
                var payload = Payload(CTEventCustomPayloadType.eCTPayload_LastOnlineTime, CTEventCustomPayloadOperation.SET, "100");
                // The second item leaves operation at its default value, yet its time is still
                // applied.
                payload.customPayload.Add(new CTEventCustomPayload { payloadType = CTEventCustomPayloadType.eCTPayload_LastUpdatedTime, val = "200" });

                // One payload goes to server 101 and to client 106, which the DEVICE cache holds
                // as its only entry.
                Operate(OperationType.UPDATE, EntityType.CLIENT, 101, payload);
                Operate(OperationType.UPDATE, EntityType.CLIENT, 106, payload);

                NetworkReadiness readiness = Server(101).clientProps.networkReadiness;
                Assert.Equal((100, 200), (readiness.lastOnlineTime.time, readiness.lastUpdatedTime.time));
                LapTopClientInfo device = List<LapTopClientLstResp>(CacheType.DEVICE).clientsFileSystem.Single();
                // The same two times land in differently named fields per cache: lastUpdatedTime
                // for the server, readinessLastUpdatedTime for the device.
                Assert.Equal((100, 200), (device.lastOnlineTime.time, device.readinessLastUpdatedTime.time));
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void UpdateAllRebuildsTheUserCacheFromTheCentralServer()
        {
            try
            {
                host.EditData(d =>
                {
                    // User 2 is removed from the data and user 4 is added under the name cid.
                    d.users.RemoveAll(u => u.userEntity.userId == 2);
                    d.users.Add(new UserInfo { userEntity = new UserEntity { userId = 4, userName = "cid" } });
                });

                // UPDATE_ALL rebuilds the user cache from the file, so the removed user disappears
                // and the new one appears; the entity id is 1 just as in Restore.
                Operate(OperationType.UPDATE_ALL, EntityType.ET_USER, 1);

                Assert.Equal(new[] { "admin", "bob", "cid" }, List<GetUserPropertiesResponse>(CacheType.USER).users.Select(u => u.userEntity.userName).OrderBy(n => n));
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void DeleteOfACompanyRemovesItsEntities()
        {
            try
            {
                Operate(OperationType.DELETE, EntityType.ET_COMPANY, 12);

                // Of the admin's 6 servers, 2 VMs, 3 users and 2 companies, only those outside
                // company 12 are left.
                Assert.Equal(new[] { 101, 103, 104 }, List<GetClientPropertiesResponse>(CacheType.SERVER).clientProperties.Select(c => c.client.clientEntity.clientId).OrderBy(i => i));
                Assert.Equal(new[] { 107 }, List<VMStatusInfoResp>(CacheType.VM).vmStatusInfoList.Select(v => v.client.clientId));
                Assert.Equal(new[] { "admin", "bob" }, List<GetUserPropertiesResponse>(CacheType.USER).users.Select(u => u.userEntity.userName).OrderBy(n => n));
                Assert.Equal(new uint[] { 11 }, List<EVGuiMsg.UMDSProviderListResp>(CacheType.COMPANY).providers.Select(c => c.shortName.id));
            }
            finally
            {
                host.Restore();
            }
        }

        [Theory]
        [InlineData(201, CacheType.VMGROUP)]
        [InlineData(202, CacheType.K8_APPGROUP)]
        public void DeleteOfAHypervisorOrClusterRemovesItsGroups(int hypervisorId, CacheType groupCache)
        {
            try
            {
                // Each case deletes one hypervisor or cluster, and the group cache that belongs to
                // it must then be empty.
                Operate(OperationType.DELETE, EntityType.CLIENT, hypervisorId);

                Assert.Equal(0, List<GetSubClientPropertiesResponse>(groupCache).filterQueryCount);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void DeleteOfAServerGroupRemovesItsLinksInTheServers()
        {
            try
            {
                Operate(OperationType.DELETE, EntityType.CLIENT_GROUP, 41);

                // Server 101 was in group 41 alone and is left with no groups; server 103 was in
                // groups 41 and 42 and keeps only 42.
                Assert.Empty(Server(101).clientGroups);
                Assert.Equal(new[] { 42 }, Server(103).clientGroups.Select(g => g.clientGroupId));
                Assert.Equal(1, List<GetServerListResp>(CacheType.SERVERGROUP).filterQueryCount);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void RenamedCompanyShowsItsNewNameInTheCachesThatHoldIt()
        {
            try
            {
                // The company's display name is read from connectName.
                host.EditData(d => d.companies.Single(c => c.shortName.id == 11).connectName = "Acme Corp");

                Operate(OperationType.UPDATE, EntityType.ET_COMPANY, 11);

                // The new name shows in the company info of server 101, VM 107 and Bob's user,
                // while server 102 belongs to company 12 and keeps its name.
                Assert.Equal("Acme Corp", Server(101).client.clientEntity.entityInfo.companyName);
                Assert.Equal("Acme Corp", VM(107).client.entityInfo.companyName);
                Assert.Equal("Acme Corp", List<GetUserPropertiesResponse>(CacheType.USER, "username:eq:bob").users.Single().userEntity.entityInfo.companyName);
                Assert.Equal("Globex", Server(102).client.clientEntity.entityInfo.companyName);

                // A company cached without a domain name is renamed as well.
                host.EditData(d => d.companies.Single(c => c.shortName.id == 12).shortName.domainName = null);
                Operate(OperationType.UPDATE, EntityType.ET_COMPANY, 12);
                host.EditData(d => d.companies.Single(c => c.shortName.id == 12).connectName = "Globex Inc");
                Operate(OperationType.UPDATE, EntityType.ET_COMPANY, 12);

                Assert.Equal("Globex Inc", Server(102).client.clientEntity.entityInfo.companyName);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void RenamedServerGroupShowsItsNewNameInItsServers()
        {
            try
            {
                host.EditData(d => d.serverGroups.Single(g => g.clientGroup.clientGroupId == 41).name = "Linux Fleet");
                // Server 102 is in group 41 only, so Single holds.
                Operate(OperationType.UPDATE, EntityType.CLIENT_GROUP, 41);
                Assert.Equal("Linux Fleet", Server(102).clientGroups.Single().clientGroupName);

                // No file edit: the new name of group 42 comes from the payload's val.
                Operate(OperationType.UPDATE, EntityType.CLIENT_GROUP, 42,
                    Payload(CTEventCustomPayloadType.CLIENT_GROUP_NAME, CTEventCustomPayloadOperation.SET, "Windows Fleet"));
                Assert.Equal("Windows Fleet", Server(103).clientGroups.Single().clientGroupName);
                // Server 101, in group 41 alone, keeps that group's name, so the payload changed
                // only the holders of group 42.
                Assert.Equal("Linux Fleet", Server(101).clientGroups.Single().clientGroupName);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void RenamedHypervisorAndVMGroupShowTheirNewNamesInTheirGroupsAndVMs()
        {
            try
            {
                host.EditData(d =>
                {
                    // Renames hypervisor 201 and VM group 301 in the data; each cache sees its new
                    // name only after its own UPDATE below.
                    d.hypervisors.Single(h => h.properties.client.clientId == 201).properties.client.displayName = "vcenter-east";
                    d.vmGroups.Single(g => g.subClientEntity.subclientId == 301).subClientEntity.subclientName = "vmgroup-east";
                });

                Operate(OperationType.UPDATE, EntityType.CLIENT, 201);
                // VM 105 runs under hypervisor 201, and the VMGROUP cache's single entry carries
                // the hypervisor's display name.
                Assert.Equal("vcenter-east", VM(105).pseudoClient.displayName);
                Assert.Equal("vcenter-east", List<GetSubClientPropertiesResponse>(CacheType.VMGROUP).subClientProperties.Single().subClientEntity.displayName);

                Operate(OperationType.UPDATE, EntityType.SUBCLIENT_ENTITY_TYPE, 301);
                Assert.Equal("vmgroup-east", VM(105).vsaNextBackupSubClientEntity.subclientName);
                // The K8_APP entry belongs to another group, so its group name stays as it was.
                Assert.Equal("k8s-apps", List<VMStatusInfoResp>(CacheType.K8_APP).vmStatusInfoList.Single().vsaNextBackupSubClientEntity.subclientName);
            }
            finally
            {
                host.Restore();
            }
        }

        [Fact]
        public void OperationWithoutEntitiesDoesNothing()
        {
            // An empty list changes nothing, so this test needs no Restore, and the server count
            // stays at the sample's 6.
            CacheReqProcessor.Instance.ProcessEntityOperation(host.AdminUserId, OperationType.DELETE, new List<GenericEntity>());

            Assert.Equal(6, List<GetClientPropertiesResponse>(CacheType.SERVER).filterQueryCount);
        }
    }
}
