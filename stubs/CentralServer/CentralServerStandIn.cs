// Stand-in for the central server that the entity cache calls through the web server's database
// contexts and backend processor. It is not a rebuild: it answers every request from a commcell
// data file (JSON), read afresh for each request, honouring the ids, filters and user that the
// request carries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ApiMsg;
using AppMsg;
using CommonMsg;
using CvEntitiesMsg;
using EVGuiMsg;
using GALLANIX.WebServer.Services;
using SecurityMsg;

namespace CentralServer
{
    public class CentralServerStandIn : ICVAuthDbContext, ICVClientDbContext, ICVIDAEntityDbContext, ICVUsersDbContext,
        ICVCompanyDbContext, ICVEdgePlanDbContext, ICVMongoDBContext, IBackendProcessorService, IWebSessionInfoService,
        IApplicationCacheService
    {
        /// <summary>The application group of the file system agents.</summary>
        private const int FileSystemAppGroupId = 35;

        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() },
            WriteIndented = true
        };

        private readonly string dataFile;

        public CentralServerStandIn(string dataFile)
        {
            this.dataFile = dataFile;
        }

        /// <summary>The MongoDB connection status last recorded, if any.</summary>
        public int? LastMongoDBConnectionStatus { get; private set; }

        public CommcellData Read()
        {
            CommcellData data = JsonSerializer.Deserialize<CommcellData>(File.ReadAllText(dataFile), JsonOptions);
            JoinNames(data);
            return data;
        }

        /// <summary>
        /// A company's, plan's or server group's name is kept once, with it, as in the central
        /// server's database; every entity that refers to one is answered with its current name.
        /// </summary>
        private static void JoinNames(CommcellData data)
        {
            Dictionary<int, string> companyNames = data.companies.ToDictionary(c => (int)c.shortName.id, c => c.connectName);
            Dictionary<int, string> planNames = data.plans.ToDictionary(p => p.plan.planId, p => p.plan.planName);
            Dictionary<int, string> groupNames = data.serverGroups.ToDictionary(g => g.clientGroup.clientGroupId, g => g.name);

            IEnumerable<EntityBaseInfo> companyRefs = data.clients.Select(c => c.properties.client.clientEntity.entityInfo)
                .Concat(data.vms.Select(v => v.client.entityInfo))
                .Concat(data.vmGroups.Select(g => g.subClientEntity.entityInfo))
                .Concat(data.hypervisors.Select(h => h.properties.client.entityInfo))
                .Concat(data.devices.Select(d => d.client.entityInfo))
                .Concat(data.users.Select(u => u.userEntity.entityInfo))
                .Concat(data.userGroups.Select(g => g.userGroupEntity.entityInfo))
                .Concat(data.roles.Select(r => r.role.entityInfo))
                .Concat(data.plans.Select(p => p.plan.entityInfo))
                .Concat(data.serverGroups.Select(g => g.clientGroup.entityInfo));
            foreach (EntityBaseInfo info in companyRefs.Where(i => i != null && companyNames.ContainsKey(i.companyId)))
            {
                info.companyName = companyNames[info.companyId];
            }

            IEnumerable<PlanEntity> planRefs = data.clients.Select(c => c.properties.clientProps?.plan)
                .Concat(data.clients.SelectMany(c => c.properties.client.idaList ?? new List<IdaInfo>()).Select(i => i.summary?.defaultBackupset?.planEntity))
                .Concat(data.vms.Select(v => v.plan))
                .Concat(data.vmGroups.Select(g => g.planEntity))
                .Concat(data.devices.Select(d => d.plan))
                .Concat(data.users.Select(u => u.plan))
                .Concat(data.userGroups.Select(g => g.plan))
                .Concat(data.plans.Select(p => p.parent));
            foreach (PlanEntity plan in planRefs.Where(p => p != null && planNames.ContainsKey(p.planId)))
            {
                plan.planName = planNames[plan.planId];
            }

            IEnumerable<ClientGroupEntity> groupRefs = data.clients.SelectMany(c => c.properties.clientGroups ?? new List<ClientGroupEntity>())
                .Concat(data.serverGroups.Select(g => g.clientGroup));
            foreach (ClientGroupEntity group in groupRefs.Where(g => groupNames.ContainsKey(g.clientGroupId)))
            {
                group.clientGroupName = groupNames[group.clientGroupId];
            }
        }

        #region Users and permissions
        public int GetAdminUserId()
        {
            return Read().adminUserId;
        }

        public bool UserHasPermissionOnEntity(int userId, EntityType entityType, int permission, int entityId, int scope)
        {
            CommcellData data = Read();
            return entityType == EntityType.ET_COMMCELL ? data.viewAllUserIds.Contains(userId) : Sees(data, userId, entityType, entityId);
        }

        public List<GenericEntity> GetiDAObjectsWithPermission(int userId, int permission, EntityType entityType, bool includeChildren)
        {
            return GetEntitiesListWithPermission(userId, permission, entityType);
        }

        public List<GenericEntity> GetEntitiesListWithPermission(int userId, int permission, EntityType entityType)
        {
            CommcellData data = Read();
            if (data.permissions.TryGetValue(userId, out var grants) && grants.TryGetValue(entityType, out var entities))
            {
                return entities;
            }
            return new List<GenericEntity>();
        }

        private static bool Sees(CommcellData data, int userId, EntityType entityType, int entityId)
        {
            return data.viewAllUserIds.Contains(userId) ||
                (data.permissions.TryGetValue(userId, out var grants) &&
                 grants.Values.Any(list => list.Any(e => e._type_ == entityType && e.entityId == entityId)));
        }

        private static bool Wanted(List<int> ids, int id)
        {
            return !(ids?.Count > 0) || ids.Contains(id);
        }
        #endregion

        #region Settings
        public bool GetDefaultWebServerClientId(ref int clientId)
        {
            clientId = Read().settings.webServerClientId;
            return clientId > 0;
        }

        public MQConnectionInfo CT_GetMQConnectionString(int clientId)
        {
            return new MQConnectionInfo { connectionString = Read().settings.mqConnectionString };
        }

        public string GetMongoDBConnectionString(int clientId, int entityType, int attributeType)
        {
            return Read().settings.mongoDBConnectionStrings.GetValueOrDefault(clientId);
        }

        public bool SetMongoDBConnectionStatus(int clientId, int status)
        {
            LastMongoDBConnectionStatus = status;
            return true;
        }
        #endregion

        #region Clients
        public List<int> GetAppIdsForAppGroup(int appGroupId)
        {
            return Read().appGroups.GetValueOrDefault(appGroupId) ?? new List<int>();
        }

        public GetClientPropertiesResponse GetClientsForEdgeMode(GetClientPropertiesRequest req, int userId)
        {
            CommcellData data = Read();
            List<GenericEntity> asked = req.association?.entity ?? new List<GenericEntity>();
            List<int> clientIds = asked.Where(e => e._type_ == EntityType.CLIENT).Select(e => e.clientId).ToList();
            List<int> groupIds = asked.Where(e => e._type_ == EntityType.CLIENT_GROUP).Select(e => e.clientGroupId).ToList();
            List<int> appGroupIds = req.filterOptions?.ChildrenEntity?.Where(e => e.appGroupId > 0).Select(e => e.appGroupId).ToList();
            ExtendedClientFilter filter = req.extendedFilter ?? new ExtendedClientFilter();
            EpicClientFilter epicFilter = req.filterOptions?.epicClientFilter ?? EpicClientFilter.EPIC_CLIENT_FILTER_NONE;

            List<ClientInfo> clients = data.clients.Where(c =>
                    Wanted(clientIds, ClientId(c)) &&
                    (groupIds.Count == 0 || c.properties.clientGroups?.Any(g => groupIds.Contains(g.clientGroupId)) == true) &&
                    (filter.includeVMClients || !c.isVM) &&
                    !(filter.excludeInfrastructureClients && c.isInfrastructure) &&
                    !(filter.propertiesFilter?.hideLaptopAndDummyClients == true && c.isLaptop) &&
                    !(epicFilter == EpicClientFilter.EPIC_CLIENT_FILTER_NO_EPIC_CLIENTS && c.isEpicClient) &&
                    !(epicFilter == EpicClientFilter.EPIC_CLIENT_FILTER_INCLUDE_ONLY_EPIC_CLIENT && !c.isEpicClient) &&
                    (req.filterOptions?.getArchiverClients != true || c.isArchiver) &&
                    (!(appGroupIds?.Count > 0) || appGroupIds.Any(g => HasAgentIn(data, c, g))) &&
                    Sees(data, userId, EntityType.CLIENT, ClientId(c)))
                .Select(c => c.properties).ToList();

            return new GetClientPropertiesResponse { clientProperties = clients, filterQueryCount = clients.Count };
        }

        public Tuple<VMStatusInfoResp, bool> GetVMStatusInfoForUser(VMStatusInfoReq req)
        {
            CommcellData data = Read();
            List<int> vmIds = req.vmClients?.Select(c => c.clientId).ToList();
            List<VMStatusInfo> vms = data.vms.Where(v =>
                    Wanted(vmIds, v.client.clientId) && VendorWanted(v.vendor, req.excludeVendorType, req.filterVendorType) &&
                    Sees(data, req.userId, EntityType.CLIENT, v.client.clientId))
                .ToList();

            return Tuple.Create(new VMStatusInfoResp { vmStatusInfoList = vms, totalRecords = vms.Count }, true);
        }

        public GetSubClientPropertiesResponse AppGetSubclientProperties(int userId, int locale, GetSubClientPropertiesRequest req)
        {
            CommcellData data = Read();
            List<GenericEntity> asked = req.association?.entity ?? new List<GenericEntity>();
            List<int> subclientIds = asked.Where(e => e.subclientId > 0).Select(e => e.subclientId).ToList();
            List<int> appIds = asked.Where(e => e.applicationId > 0).Select(e => e.applicationId).ToList();
            ExtendedSubClientFilter filter = req.extendedFilter ?? new ExtendedSubClientFilter();

            List<SubClientInfo> groups = data.vmGroups.Where(g =>
                    Wanted(subclientIds, g.subClientEntity.subclientId) && Wanted(appIds, g.subClientEntity.applicationId) &&
                    VendorWanted(g.vsaSubclientProp?.vendorType ?? VSVendor.VS_NONE, filter.excludeVendorType, filter.filterVendorType) &&
                    Sees(data, userId, EntityType.SUBCLIENT_ENTITY_TYPE, g.subClientEntity.subclientId))
                .ToList();

            return new GetSubClientPropertiesResponse { subClientProperties = groups, filterQueryCount = groups.Count };
        }

        public LapTopClientLstResp AppGetDeviceList(string reqXml, ref int errorCode, ref string errorMessage)
        {
            CommcellData data = Read();
            var req = new LapTopClientListReq();
            XmlManagedMsg.XMLDecoder.ReadXml(reqXml, req);
            List<int> deviceIds = req.laptops?.Select(c => c.clientId).ToList();

            List<LapTopClientInfo> devices = data.devices.Where(d =>
                    Wanted(deviceIds, d.subClient.clientId) && Sees(data, req.user?.userId ?? 0, EntityType.CLIENT, d.subClient.clientId))
                .ToList();

            errorCode = 0;
            return new LapTopClientLstResp { clientsFileSystem = devices, filterQueryCount = devices.Count };
        }

        /// <summary>
        /// Which caches each entity belongs to, by the same rules as the requests for each cache.
        /// </summary>
        public GetTargetCacheForEntityResp AppGetTargetMongoCacheForEntities(GetTargetCacheForEntityReq req, ref int errorCode, ref string errorMessage)
        {
            CommcellData data = Read();
            var assocs = new List<EntityTargetCacheAssoc>();
            foreach (GenericEntity entity in req.entities ?? new List<GenericEntity>())
            {
                int id = entity.entityId;
                var assoc = new EntityTargetCacheAssoc
                {
                    entity = new GenericEntity { _type_ = (EntityType)entity.entityType, entityType = entity.entityType, entityId = id }
                };
                switch ((EntityType)entity.entityType)
                {
                    case EntityType.CLIENT:
                        ClientData client = data.clients.FirstOrDefault(c => ClientId(c) == id);
                        VMStatusInfo vm = data.vms.FirstOrDefault(v => v.client.clientId == id);
                        HypervisorData hypervisor = data.hypervisors.FirstOrDefault(h => h.properties.client.clientId == id);
                        bool fsAgent = client != null && !client.isVM && HasAgentIn(data, client, FileSystemAppGroupId);
                        bool fsServer = fsAgent && !client.isInfrastructure && !client.isLaptop;
                        assoc.isServer = Flag(client != null);
                        assoc.isFileServer = Flag(fsServer && !client.isEpicClient);
                        assoc.isEpicClient = Flag(fsServer && client.isEpicClient);
                        assoc.isArchiveServer = Flag(fsAgent && client.isArchiver);
                        assoc.isVM = Flag(vm != null && vm.vendor != VSVendor.KUBERNETES);
                        assoc.isK8App = Flag(vm?.vendor == VSVendor.KUBERNETES);
                        assoc.isLaptop = Flag(data.devices.Any(d => d.subClient.clientId == id));
                        assoc.isHypervisor = Flag(hypervisor != null && hypervisor.vendor != VSVendor.KUBERNETES);
                        assoc.isK8Cluster = Flag(hypervisor?.vendor == VSVendor.KUBERNETES);
                        break;
                    case EntityType.SUBCLIENT_ENTITY_TYPE:
                        SubClientInfo group = data.vmGroups.FirstOrDefault(g => g.subClientEntity.subclientId == id);
                        assoc.isVMGroup = Flag(group != null && group.vsaSubclientProp?.vendorType != VSVendor.KUBERNETES);
                        assoc.isK8AppGroup = Flag(group?.vsaSubclientProp?.vendorType == VSVendor.KUBERNETES);
                        break;
                    case EntityType.ET_USER:
                        assoc.isUser = Flag(data.users.Any(u => u.userEntity.userId == id));
                        break;
                    case EntityType.UserGroup:
                        assoc.isUserGroup = Flag(data.userGroups.Any(g => g.userGroupEntity.userGroupId == id));
                        break;
                    case EntityType.ROLE:
                        assoc.isRole = Flag(data.roles.Any(r => r.role.roleId == id));
                        break;
                    case EntityType.Company:
                        assoc.isCompany = Flag(data.companies.Any(c => c.shortName.id == id));
                        break;
                    case EntityType.Plan:
                        assoc.isPlan = Flag(data.plans.Any(p => p.plan.planId == id));
                        break;
                    case EntityType.CLIENT_GROUP:
                        assoc.isServerGroup = Flag(data.serverGroups.Any(g => g.clientGroup.clientGroupId == id));
                        break;
                }
                assocs.Add(assoc);
            }
            errorCode = 0;
            return new GetTargetCacheForEntityResp { targetEntityCaches = assocs };
        }

        private static int ClientId(ClientData client)
        {
            return client.properties.client.clientEntity.clientId;
        }

        private static bool HasAgentIn(CommcellData data, ClientData client, int appGroupId)
        {
            List<int> appIds = data.appGroups.GetValueOrDefault(appGroupId) ?? new List<int>();
            return client.properties.client.idaList?.Any(ida => appIds.Contains(ida.idaEntity?.applicationId ?? 0)) == true;
        }

        private static bool VendorWanted(VSVendor vendor, VSVendor excluded, VSVendor only)
        {
            return (excluded == VSVendor.VS_NONE || vendor != excluded) && (only == VSVendor.VS_NONE || vendor == only);
        }

        private static int Flag(bool isSet)
        {
            return isSet ? 1 : 0;
        }
        #endregion

        #region Users, companies and plans
        public ProcessingInfoBase GetUsersNewForAdminDLO(GetUserPropertiesRequest req)
        {
            CommcellData data = Read();
            int userId = req.processinginstructioninfo?.user?.userId ?? 0;
            List<int> userIds = req.users?.Select(u => u.userId).ToList();
            List<UserInfo> users = data.users.Where(u =>
                    Wanted(userIds, u.userEntity.userId) && Sees(data, userId, EntityType.ET_USER, u.userEntity.userId))
                .ToList();

            return new GetUserPropertiesResponse { users = users, filterQueryCount = users.Count };
        }

        public UMDSProviderListResp GetCompanyList(int userId, int locale, CompanyEntityReq req)
        {
            CommcellData data = Read();
            List<int> companyIds = req.companyList?.Select(c => c.providerId).ToList();
            List<UMDSProvider> companies = data.companies.Where(c =>
                    Wanted(companyIds, (int)c.shortName.id) && Sees(data, userId, EntityType.Company, (int)c.shortName.id))
                .ToList();

            return new UMDSProviderListResp { providers = companies, filterQueryCount = companies.Count };
        }

        public GetPlanSummaryResp AppPlanGetSummaryListV2(PlanType planType, PlanSubtype planSubtype, int userId, bool enabledOnly,
            bool includeDRLib, bool fullProps, bool expandMultiPhasePlan, int offset, int limit, int planTypeId,
            int maxNumOfReturnRows, List<int> planIds)
        {
            CommcellData data = Read();
            List<PlanSummary> plans = data.plans.Where(p =>
                    Wanted(planIds, p.plan.planId) && Sees(data, userId, EntityType.Plan, p.plan.planId))
                .ToList();

            return new GetPlanSummaryResp { plans = plans, filterQueryCount = plans.Count };
        }

        /// <summary>
        /// Counts the servers, VMs, VM groups, devices, users and user groups that use each plan.
        /// </summary>
        public PlanAssocEntitiesCountResp AppPlanGetNumOfAssocEntities(List<int> planIds, int userId)
        {
            CommcellData data = Read();
            IEnumerable<PlanEntity> usedPlans = data.clients.Select(c => c.properties.clientProps?.plan)
                .Concat(data.vms.Select(v => v.plan))
                .Concat(data.vmGroups.Select(g => g.planEntity))
                .Concat(data.devices.Select(d => d.plan))
                .Concat(data.users.Select(u => u.plan))
                .Concat(data.userGroups.Select(g => g.plan));

            return new PlanAssocEntitiesCountResp
            {
                planAssocEntitiesCount = planIds.Select(id => new PlanAssocEntitiesCount
                {
                    planId = id,
                    numAssocEntities = usedPlans.Count(p => p?.planId == id)
                }).ToList()
            };
        }
        #endregion

        #region Backend requests
        public Tuple<int, ProcessingInfoBase> HandleMessage(CSMessageBase request, Type responseType, int userId, int locale)
        {
            CommcellData data = Read();
            ProcessingInfoBase response;
            switch (request)
            {
                case VSPseudoClientsRequest req:
                    List<int> hypervisorIds = req.filterClients?.Select(c => c.clientId).ToList();
                    List<VSPseudoClientInfo> hypervisors = data.hypervisors.Where(h =>
                            Wanted(hypervisorIds, h.properties.client.clientId) && VendorWanted(h.vendor, req.excludeVendorType, req.filterVendorType) &&
                            Sees(data, userId, EntityType.CLIENT, h.properties.client.clientId))
                        .Select(h => h.properties).ToList();
                    response = new VSPseudoClientsResponse { VSPseudoClientsList = hypervisors, filterQueryCount = hypervisors.Count };
                    break;

                case GetServerListReq req:
                    List<ServerGroup> serverGroups = data.serverGroups.Where(g =>
                            Wanted(req.clientGroupIds, g.clientGroup.clientGroupId) &&
                            Sees(data, (int)req.userId, EntityType.CLIENT_GROUP, g.clientGroup.clientGroupId))
                        .ToList();
                    response = new GetServerListResp { groups = serverGroups, filterQueryCount = serverGroups.Count };
                    break;

                case GetUserGroupPropertiesRequest req:
                    List<int> userGroupIds = req.userGroups?.Select(g => g.userGroupId).ToList();
                    List<GroupInfo> userGroups = data.userGroups.Where(g =>
                            Wanted(userGroupIds, g.userGroupEntity.userGroupId) &&
                            Sees(data, userId, EntityType.UserGroup, g.userGroupEntity.userGroupId))
                        .ToList();
                    response = new GetUserGroupPropertiesResponse { userGroups = userGroups, filterQueryCount = userGroups.Count };
                    break;

                case GetRolesPropertiesRequest req:
                    List<int> roleIds = req.roleEntity?.Select(r => (int)r.roleId).ToList();
                    List<Role> roles = data.roles.Where(r =>
                            Wanted(roleIds, (int)r.role.roleId) && Sees(data, userId, EntityType.ROLE, (int)r.role.roleId))
                        .ToList();
                    response = new GetRolesPropertiesResponse { roleProperties = roles, filterQueryCount = roles.Count };
                    break;

                default:
                    response = new GenericResp { errorCode = 1, errorMessage = $"Request {request?.GetType().Name} is not handled" };
                    break;
            }
            return Tuple.Create(0, response);
        }
        #endregion
    }
}
