/*
 * Builds the requests that fetch each kind of cached entity from the CommServe and hands back the
 * raw responses. One shared instance comes from the lazily created Instance property, and its
 * constructor loads the application ids of app group 35 once for GetFSAppIds. Each
 * Get...FromCommserver method checks the user id and the CacheType it accepts, turns an optional
 * id list into request entities, and passes the request to one of the DB or message references it
 * calls. Replies from CSRef.HandleMessage and UsersDBRef go through
 * ProcessHandleMessageResponseObj, which turns a GenericResp error reply into null.
 * PopulateEntityMapForUser separately builds the map of entities one user may view.
 */
using System;
using System.Collections.Generic;
using GALLANIX.WebServer.Services;
using CvEntitiesMsg;
using AppMsg;
using XmlManagedMsg;
using CommonMsg;
using static GALLANIX.Util.CommcellEntityCache.Model.UserEntityMap;
using GALLANIX.Util.CommcellEntityCache.Model;
using System.Linq;
using ApiMsg;
using EVGuiMsg;
using SecurityMsg;

namespace GALLANIX.Util.CommcellEntityCache.Helper
{
    public class CommservReqHelper : CacheBase
    {
        /// <summary>
        /// Lock object for the one-time creation of the shared instance inside Instance.
        /// </summary>
        private static Object lockObj = new object();
        /// <summary>
        /// Set on the first read of Instance; nothing in this class resets it afterwards.
        /// </summary>
        private static CommservReqHelper _commservReqHelper = null;
        /// <summary>
        /// Application ids of app group 35, fetched once per object in the constructor and handed
        /// out unchanged by GetFSAppIds.
        /// </summary>
        private List<int> fsAppIds;
        /// <summary>
        /// Double-checked creation: the outer null test avoids taking the lock once the instance
        /// exists. The inner test, made while holding lockObj, stops two threads that both saw null
        /// from each building an instance and overwriting the other's.
        /// </summary>
        public static CommservReqHelper Instance
        {
            get
            {
                if (_commservReqHelper == null)
                {
                    lock (lockObj)
                    {
                        if (_commservReqHelper == null)
                        {
                            _commservReqHelper = new CommservReqHelper();
                        }
                    }
                }
                return _commservReqHelper;
            }
        }
        public CommservReqHelper()
        {
            // A new object always starts with fsAppIds null, so the app group lookup runs once for
            // every constructed instance.
            if (fsAppIds == null)
            {
                fsAppIds = IdaDBRef.GetAppIdsForAppGroup(35);
            }
            CacheLogger.Write(Severity.ERROR, "Initialized data source for cache");
        }

        /// <summary>
        /// Accepts SERVER, FSSERVER, ARCHIVESERVER and EPICCLIENT. Returns null for a non-positive
        /// user id or any other cache type. If building or sending the request throws, it logs the
        /// exception and returns an empty response instead, so a caller can tell rejected input
        /// (null) apart from a failed call (empty object).
        /// </summary>
        internal GetClientPropertiesResponse GetClientsFromCommserver(CacheType cacheType, int _userId, List<int> _clientIds = null)
        {
            try
            {
                if (_userId <= 0)
                {
                    return null;
                }
                Associations association = new Associations
                {
                    entity = new List<GenericEntity>()
                };
                // A null-conditional Count compared with 0 is false when the list is null, so a
                // null list and an empty list both take the branch logged as fetching all clients,
                // and the association list is sent empty.
                if (_clientIds?.Count > 0)
                {
                    CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServer", _clientIds.Count, cacheType.ToString(), _userId));
                    // Each id becomes a CLIENT_ENTITY_TYPE association with the id in both
                    // clientId and entityId. Ids are not deduplicated, so a repeated id is sent
                    // twice.
                    _clientIds.ForEach(cId => { association.entity.Add(new GenericEntity { _type_ = EntityType.CLIENT_ENTITY_TYPE, clientId = cId, entityId = cId }); });
                }
                else
                {
                    CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch ALL {0} for user [{1}] from CommServer", cacheType.ToString(), _userId));
                }
                // Base request shared by every case. It runs as the given user with locale 0,
                // leaves hidden clients out, keeps infrastructure, laptop and dummy clients, and
                // asks for IDA summaries. ChildrenEntity starts as an empty list so that the cases
                // below can add app group filters to it.
                GetClientPropertiesRequest clientReq = new GetClientPropertiesRequest() { 
                    processinginstructioninfo = new ProcessingInstructionInfo
                    {
                        user = new UserEntity { userId = _userId },
                        locale = new LocaleEntity { localeId = 0 }
                    },
                    association = association,
                    filterOptions = new ListOptions { ChildrenEntity = new List<GenericEntity>() },
                    extendedFilter = new ExtendedClientFilter() { hiddenclients = false, excludeInfrastructureClients = false,
                        propertiesFilter = new ClientPropertiesFilter {  includeIdaSummary = true, hideLaptopAndDummyClients = false } } };
                // Example: FSSERVER and EPICCLIENT set the same exclusions and the same appGroupId
                // 35 child filter. They differ only in the epic filter, where FSSERVER sends
                // NO_EPIC_CLIENTS and EPICCLIENT sends INCLUDE_ONLY_EPIC_CLIENT.
                switch (cacheType)
                {
                    // SERVER adds no app group filter and instead asks for VM clients and all
                    // clients.
                    case CacheType.SERVER:
                        clientReq.extendedFilter.includeVMClients = true;
                        clientReq.extendedFilter.getAllClients = true;
                        break;
                    case CacheType.FSSERVER:
                        clientReq.extendedFilter.excludeInfrastructureClients = true;
                        clientReq.extendedFilter.propertiesFilter.hideLaptopAndDummyClients = true;
                        clientReq.filterOptions.epicClientFilter = EpicClientFilter.EPIC_CLIENT_FILTER_NO_EPIC_CLIENTS;
                        clientReq.filterOptions.ChildrenEntity.Add(new GenericEntity { appGroupId = 35 });
                        break;
                    // ARCHIVESERVER leaves the base request's infrastructure and laptop/dummy
                    // settings as they are and only adds the archiver flag and the app group
                    // filter.
                    case CacheType.ARCHIVESERVER:
                        clientReq.filterOptions.getArchiverClients = true;
                        clientReq.filterOptions.ChildrenEntity.Add(new GenericEntity {appGroupId = 35 });
                        break;
                    case CacheType.EPICCLIENT:
                        clientReq.extendedFilter.excludeInfrastructureClients = true;
                        clientReq.extendedFilter.propertiesFilter.hideLaptopAndDummyClients = true;
                        clientReq.filterOptions.epicClientFilter = EpicClientFilter.EPIC_CLIENT_FILTER_INCLUDE_ONLY_EPIC_CLIENT;
                        clientReq.filterOptions.ChildrenEntity.Add(new GenericEntity { appGroupId = 35 });
                        break;
                    // Returns before any call is made, so nothing reaches the CommServe for an
                    // unsupported type.
                    default:
                        CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                        return null;
                }

                // The user id is sent twice, once inside the request's processing info and once as
                // a separate argument.
                return IdaDBRef.GetClientsForEdgeMode(clientReq, _userId);
            }
            catch (Exception e)
            {
                // Logs at FATAL and swallows the exception, so control falls through to the empty
                // response below.
                CacheLogger.Write(Severity.FATAL, e.ToString());
            }
            return new GetClientPropertiesResponse();
        }

        /// <summary>
        /// Accepts VM and K8_APP. Unlike the client method it neither checks _userId nor catches
        /// exceptions. An unsupported type returns null, and a failed flag or a null reply gives an
        /// empty VMStatusInfoResp.
        /// </summary>
        internal VMStatusInfoResp GetVMsFromCommserver(CacheType cacheType, int _userId, List<int> _vmIds = null)
        {
            // Left empty when no ids are given, which is the case logged as fetching all VMs.
            List<ClientEntity> virtualMachines = new List<ClientEntity>();
            if (_vmIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB", _vmIds.Count, cacheType, _userId));
                _vmIds.ForEach(id =>
                {
                    virtualMachines.Add(new ClientEntity { clientId = id });
                });
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB.", cacheType, _userId));
            }
            // VM_STATUS_ALL together with includeDiscovered asks for VMs in every status,
            // discovered ones included.
            VMStatusInfoReq getVmReq = new VMStatusInfoReq
            {
                userId = _userId,
                locale = new LocaleEntity { localeId = 0 },
                vmStatus = VmStatusEnum.VM_STATUS_ALL,
                includeDiscovered = true,
                vmClients = virtualMachines,
            };
            // VM and K8_APP split the same query on the Kubernetes vendor: VM excludes that vendor
            // and K8_APP keeps only it.
            switch (cacheType)
            {
                case CacheType.VM:
                    getVmReq.excludeVendorType = CommonMsg.VSVendor.VS_MSKUBERNETES;
                    break;
                case CacheType.K8_APP:
                    getVmReq.filterVendorType = CommonMsg.VSVendor.VS_MSKUBERNETES;
                    break;
                default:
                    CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                    return null;
            }
            // Item1 is the reply and Item2 a success flag. The reply is returned only when the
            // flag is true and the reply is non-null.
            var vmStatusTuple = IdaDBRef.GetVMStatusInfoForUser(getVmReq);
            VMStatusInfoResp vmStatusResp = vmStatusTuple.Item1;
            if (vmStatusTuple.Item2 && vmStatusResp != null)
            {
                return vmStatusResp;
            }
            // Reached when the flag is false or the reply is null, so the log does not say which
            // of the two happened.
            CacheLogger.Write(Severity.ERROR, string.Format("Failed to fetch {0} for user [{1}] from CommServ DB", cacheType, _userId));
            return new VMStatusInfoResp();
        }

        /// <summary>
        /// Accepts VMGROUP and K8_APPGROUP. _level defaults to the detail property level. It
        /// returns null for a non-positive user id or any other type, and an empty response when an
        /// exception is thrown.
        /// </summary>
        internal GetSubClientPropertiesResponse GetVMGroupsFromCommserver(CacheType cacheType, int _userId, ListPropertyLevels _level = ListPropertyLevels.DETAIL_PROPERTY_LEVEL, List<int> vmGroupIds = null)
        {
            try
            {
                if (_userId <= 0)
                {
                    return null;
                }
                Associations association = new Associations
                {
                    entity = new List<GenericEntity>()
                };
                if (vmGroupIds?.Count > 0)
                {
                    CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch {0} for [{1}] {2} , for user [{3}] from CommServ DB", cacheType.ToString(), vmGroupIds.Count , cacheType, _userId ));
                    vmGroupIds.ForEach(vmgId => 
                    {
                        // Each VM group is sent as a subclient association with application id 106
                        // and the group id in both subclientId and entityId.
                        association.entity.Add(new GenericEntity
                        {
                            applicationId = 106,
                            _type_ = EntityType.SUBCLIENT_ENTITY_TYPE,
                            subclientId = vmgId,
                            entityId = vmgId
                        }); 
                    });
                }
                else
                {
                    CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch ALL {0} for user [{1}] from CommServ DB",cacheType , _userId));
                    // When no ids are given, one subclient association with only application id
                    // 106 is sent, rather than the empty association list the client methods use.
                    association.entity.Add(new GenericEntity
                    {
                        applicationId = 106,
                        _type_ = EntityType.SUBCLIENT_ENTITY_TYPE
                    });
                }
                // includeVMPseudoSubclients is false, so pseudo subclients are left out of the
                // result.
                GetSubClientPropertiesRequest vmgReq = new GetSubClientPropertiesRequest
                {
                    association = association,
                    filterOptions = new ListOptions
                    {
                        propertyLevel = _level
                    },
                    extendedFilter = new ExtendedSubClientFilter { includeVMPseudoSubclients = false }
                };
                // The same Kubernetes vendor split as the VM method: VMGROUP excludes the vendor
                // and K8_APPGROUP keeps only it.
                switch(cacheType)
                {
                    case CacheType.VMGROUP:
                        vmgReq.extendedFilter.excludeVendorType = CommonMsg.VSVendor.VS_MSKUBERNETES;
                        break;
                    case CacheType.K8_APPGROUP:
                        vmgReq.extendedFilter.filterVendorType = CommonMsg.VSVendor.VS_MSKUBERNETES;
                        break;
                    default:
                        CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                        return null;
                }
                return ClientDBRef.AppGetSubclientProperties(_userId, 0, vmgReq);
            }
            catch (Exception e)
            {
                CacheLogger.Write(Severity.FATAL, e.ToString());
            }
            return new GetSubClientPropertiesResponse();
        }

        /// <summary>
        /// Accepts only USER. Returns null for a non-positive user id, a wrong type, or a reply
        /// that is a GenericResp error.
        /// </summary>
        internal GetUserPropertiesResponse GetUsersFromCommserver(CacheType cacheType, int _userId, List<int> userIds = null)
        {
            if (_userId <= 0)
            {
                return null;
            }
            if (cacheType != CacheType.USER)
            {
                CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                return null;
            }
            // The processing info names the admin user id from AuthDBRef rather than _userId, so
            // _userId here serves only for the guard and the log lines.
            var userPropsReq = new GetUserPropertiesRequest
            {
                processinginstructioninfo = new ProcessingInstructionInfo
                {
                    user = new UserEntity { userId = AuthDBRef.GetAdminUserId() },
                    locale = new LocaleEntity { localeId = 0 }
                },
                level = ListPropertyLevels.ARSPROPERTIES,
                users = new List<UserEntity>()
            };
            if (userIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB.", userIds.Count, cacheType, _userId));
                userIds.ForEach(uId =>
                {
                    userPropsReq.users.Add(new UserEntity { userId = uId });
                });
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType, _userId));
            }
            // A GenericResp reply is logged as an error and yields null. Any other reply is cast
            // with as, which also gives null if the reply is some other type.
            ProcessingInfoBase userPropertyResponse = UsersDBRef.GetUsersNewForAdminDLO(userPropsReq);
            if(ProcessHandleMessageResponseObj(cacheType, userPropertyResponse))
            {
                return userPropertyResponse as GetUserPropertiesResponse;
            }
            return null;
        }

        /// <summary>
        /// Accepts only USERGROUP. Unlike the user request, this one carries no processing info;
        /// the user id reaches the CommServe as a HandleMessage argument along with the expected
        /// reply type.
        /// </summary>
        internal GetUserGroupPropertiesResponse GetUserGroupsFromCommserver(CacheType cacheType, int _userId, List<int> userGrpIds = null)
        {
            if (_userId <= 0)
            {
                return null;
            }
            if (cacheType != CacheType.USERGROUP)
            {
                CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                return null;
            }
            GetUserGroupPropertiesRequest userGrpPropReq = new GetUserGroupPropertiesRequest
            {
                level = ListPropertyLevels.ARSPROPERTIES,
                flag = UserGroupFilterFlag.EACM_NOFLAG,
                userGroups = new List<UserGroupEntity>()
            };
            if (userGrpIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB.", 
                    userGrpIds.Count, cacheType.ToString(), _userId));
                userGrpIds.ForEach(uGrpId =>
                {
                    userGrpPropReq.userGroups.Add(new UserGroupEntity { userGroupId = uGrpId });
                });
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType.ToString(), _userId));
            }
            // HandleMessage returns a tuple; only Item2, the parsed reply, is used here.
            var userGrpPropertyResp = CSRef.HandleMessage(userGrpPropReq, typeof(GetUserGroupPropertiesResponse), _userId, 0);
            if(ProcessHandleMessageResponseObj(cacheType, userGrpPropertyResp.Item2))
            {
                return userGrpPropertyResp.Item2 as GetUserGroupPropertiesResponse;
            }
            return null;
        }

        /// <summary>
        /// Accepts only ROLE. Role ids are uint, unlike the int id lists the other methods take.
        /// </summary>
        internal GetRolesPropertiesResponse GetRolesFromCommserver(CacheType cacheType, int _userId, List<uint> roleIds = null)
        {
            if (_userId <= 0)
            {
                return null;
            }
            if (cacheType != CacheType.ROLE)
            {
                CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                return null;
            }
            GetRolesPropertiesRequest roleReq = new GetRolesPropertiesRequest()
            {
                processinginstructioninfo = new ProcessingInstructionInfo
                {
                    user = new UserEntity { userId = _userId },
                    locale = new LocaleEntity { localeId = 0 }
                },
                listPropertyLevel = ListPropertyLevels.SECRUOTY_INFO
            };
            if (roleIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB",
                   roleIds.Count, cacheType.ToString(), _userId));
                // roleEntity is created only when ids are given, so a fetch of all roles sends it
                // unset instead of as an empty list.
                roleReq.roleEntity = new List<RoleEntity>();
                roleIds.ForEach(rId =>
                {
                    roleReq.roleEntity.Add(new RoleEntity { roleId = rId });
                });

            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType.ToString(), _userId));
            }

            // The reply passes the same GenericResp check as the user group reply before it is
            // cast.
            var rolesResponse = CSRef.HandleMessage(roleReq, typeof(GetRolesPropertiesResponse), _userId, 0);
            if (ProcessHandleMessageResponseObj(cacheType, rolesResponse.Item2))
            {
                return rolesResponse.Item2 as GetRolesPropertiesResponse;
            }
            return null;
        }

        /// <summary>
        /// Accepts only DEVICE. The request is XML-encoded before AppGetDeviceList is called, and
        /// its reply is returned without the GenericResp check.
        /// </summary>
        internal LapTopClientLstResp GetDevicesFromCommserver(CacheType cacheType, int _userId, List<int> deviceIds = null)
        {
            if (_userId <= 0)
            {
                return null;
            }
            if (cacheType != CacheType.DEVICE)
            {
                CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                return null;
            }
            LapTopClientListReq deviceReq = new LapTopClientListReq()
            {
                user = new UserEntity { userId = _userId },
            };
            if (deviceIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB.",
                    deviceIds.Count, cacheType.ToString(), _userId));
                // laptops stays unset when no ids are given, which is the case logged as fetching
                // all devices.
                deviceReq.laptops = new List<ClientEntity>();
                deviceIds.ForEach(id =>
                {
                    deviceReq.laptops.Add(new ClientEntity { clientId = id });
                });
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType.ToString(), _userId));
            }
            // Receive the call's error code and message by reference. Neither is read afterwards,
            // so a failure shows only through what AppGetDeviceList returns.
            int outRespError = 0;
            string outRespErrorMsg = string.Empty;
            return ClientDBRef.AppGetDeviceList(XMLEncoder.encode(deviceReq), ref outRespError, ref outRespErrorMsg);
        }

        /// <summary>
        /// Accepts only PLAN. planIds is not turned into entities; the list itself, or null, is
        /// passed straight through as the last argument.
        /// </summary>
        internal GetPlanSummaryResp GetPlansListFromCommserver(CacheType cacheType, int userId, List<int> planIds = null)
        {
            if (userId <= 0)
            {
                return null;
            }
            if (cacheType != CacheType.PLAN)
            {
                CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                return null;
            }
            // Named locals for the positional arguments below: no plan type or subtype filter, not
            // enabled-only, DR library included, full properties, multi-phase plans not expanded,
            // offset and limit 0, plan type -1 and 0 maximum rows.
            PlanType eType = PlanType.PLAN_NONE;
            PlanSubtype ePSub = PlanSubtype.PLAN_SUBTYPE_NONE;
            bool bEnabledOnly = false;
            bool bIncludeDRLib = true;
            bool bFullProps = true;
            bool bExpandMultiPhasePlan = false;
            int offset = 0;
            int limit = 0;
            int iPlanType = -1;
            int maxNumOfReturnRows = 0;

            if(planIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB.",
                                planIds.Count, cacheType.ToString(), userId));
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType.ToString(), userId));
            }

            return PlanDbRef.AppPlanGetSummaryListV2( eType, ePSub, userId,
              bEnabledOnly, bIncludeDRLib, bFullProps, bExpandMultiPhasePlan, offset, limit, iPlanType, maxNumOfReturnRows, planIds );
        }

        /// <summary>
        /// Accepts HYPERVISOR and K8_CLUSTER. Here the type check runs after the request is built,
        /// but it still returns null before anything is sent.
        /// </summary>
        internal VSPseudoClientsResponse GetVirtualServersFromCommserver(CacheType cacheType, int _userId, List<int> vsServerIds = null)
        {
            if (_userId <= 0)
            {
                return null;
            }
            VSPseudoClientsRequest vsServerReq = new VSPseudoClientsRequest()
            {
                user = new UserEntity { userId = _userId },
                filterClients = new List<ClientEntity>()
            };
            // HYPERVISOR excludes the Kubernetes vendor and K8_CLUSTER keeps only it, the same
            // split used for VMs and VM groups.
            switch (cacheType)
            {
                case CacheType.HYPERVISOR:
                    vsServerReq.excludeVendorType = CommonMsg.VSVendor.VS_MSKUBERNETES;
                    break;
                case CacheType.K8_CLUSTER:
                    vsServerReq.filterVendorType = CommonMsg.VSVendor.VS_MSKUBERNETES;
                    break;
                default:
                    CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                    return null;
            }
            if (vsServerIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB", 
                    vsServerIds.Count, cacheType.ToString(), _userId));
                vsServerIds.ForEach(vsId =>
                {
                    // Ids go into filterClients, which starts empty, so a call with no ids sends
                    // an empty filter.
                    vsServerReq.filterClients.Add(new ClientEntity { clientId = vsId });
                });
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType.ToString(), _userId));
            }
            // The reply is checked for a GenericResp error before it is cast to
            // VSPseudoClientsResponse.
            var virtualServerResp = CSRef.HandleMessage(vsServerReq, typeof(VSPseudoClientsResponse), _userId, 0);
            if (ProcessHandleMessageResponseObj(cacheType, virtualServerResp.Item2))
            {
                return virtualServerResp.Item2 as VSPseudoClientsResponse;
            }
            return null;
        }

        /// <summary>
        /// Accepts only COMMSERVER companies under the COMPANY type. Each id becomes a
        /// ProviderEntity, and the reply from GetCompanyList is returned without the GenericResp
        /// check.
        /// </summary>
        internal UMDSProviderListResp GetCompaniesFromCommserver(CacheType cacheType, int _userId, List<int> companyIds = null)
        {
            if (_userId <= 0)
            {
                return null;
            }
            if (cacheType != CacheType.COMPANY)
            {
                CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                return null;
            }
            CompanyEntityReq companyEntityReq = new CompanyEntityReq
            {
                companyList = new List<ProviderEntity>()
            };
            if (companyIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB.",
                    companyIds.Count, cacheType.ToString(), _userId));
                companyIds.ForEach(id =>
                {
                    companyEntityReq.companyList.Add(new ProviderEntity { providerId = id });
                });
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType.ToString(), _userId));
            }            
            return CompanyDbRef.GetCompanyList(_userId, 0, companyEntityReq);
        }

        /// <summary>
        /// Accepts only SERVERGROUP. Returns null for a non-positive user id, a wrong type, or a
        /// GenericResp error reply.
        /// </summary>
        internal GetServerListResp GetClientGroupsFromCommserver(CacheType cacheType, int _userId, List<int> clientGrpIds = null)
        {
            if (_userId <= 0)
            {
                return null;
            }
            if (cacheType != CacheType.SERVERGROUP)
            {
                CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                return null;
            }
            // The cast to uint keeps the value unchanged because the guard above allows only
            // positive ids; for example, user 17 is sent as 17u.
            GetServerListReq clientGrpPropReq = new GetServerListReq
            {
                userId = (uint)_userId,
                clientGroupIds = new List<int>()
            };
            if (clientGrpIds?.Count > 0)
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch [{0}] {1} for user [{2}] from CommServ DB.",
                    clientGrpIds.Count, cacheType.ToString(), _userId));
                clientGrpIds.ForEach(cGrpId =>
                {
                    // Ids are copied one by one into the request's own list, so the caller's list
                    // is not placed in the request.
                    clientGrpPropReq.clientGroupIds.Add(cGrpId);
                });
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch all {0} for user [{1}] from CommServ DB", cacheType.ToString(), _userId));
            }
            var clientGrpPropertyResp = CSRef.HandleMessage(clientGrpPropReq, typeof(GetServerListResp), _userId, 0);
            if (ProcessHandleMessageResponseObj(cacheType, clientGrpPropertyResp.Item2))
            {
                return clientGrpPropertyResp.Item2 as GetServerListResp;
            }
            return null;
        }

        /// <summary>
        /// Sends the same request the SERVER case builds, with VM clients and all clients, but its
        /// association is one client group instead of a list of clients. _clientGroupId is not
        /// range-checked and is sent as given.
        /// </summary>
        internal GetClientPropertiesResponse GetClientsForCGFromCommserver(CacheType cacheType, int _userId, int _clientGroupId)
        {
            try
            {
                if (_userId <= 0)
                {
                    return null;
                }
                if (cacheType != CacheType.SERVERGROUP)
                {
                    CacheLogger.Write(Severity.ERROR, "Unsupported cache [" + cacheType.ToString() + "] for this subroutine.");
                    return null;
                }

                Associations association = new Associations
                {
                    entity = new List<GenericEntity>()
                };

                CacheLogger.Write(Severity.DEBUG, string.Format("Sending request to fetch Servers for client group [{0}] for user [{1}] from CommServer",
                    _clientGroupId, _userId));

                // A single CLIENT_GROUP_ENTITY_TYPE association with the group id in both
                // clientGroupId and entityId.
                association.entity.Add(new GenericEntity
                {
                    _type_ = EntityType.CLIENT_GROUP_ENTITY_TYPE,
                    clientGroupId = _clientGroupId,
                    entityId = _clientGroupId
                });

                GetClientPropertiesRequest clientReq = new GetClientPropertiesRequest
                {
                    processinginstructioninfo = new ProcessingInstructionInfo
                    {
                        user = new UserEntity { userId = _userId },
                        locale = new LocaleEntity { localeId = 0 }
                    },
                    association = association,
                    filterOptions = new ListOptions { ChildrenEntity = new List<GenericEntity>() },
                    extendedFilter = new ExtendedClientFilter
                    {
                        hiddenclients = false,
                        excludeInfrastructureClients = false,
                        includeVMClients = true,
                        getAllClients = true,
                        propertiesFilter = new ClientPropertiesFilter
                        { includeIdaSummary = true, hideLaptopAndDummyClients = false }
                    }
                };
                return IdaDBRef.GetClientsForEdgeMode(clientReq, _userId);
            }
            catch (Exception e)
            {
                CacheLogger.Write(Severity.FATAL, e.ToString());
            }
            // As in GetClientsFromCommserver, this empty response is reached only after an
            // exception was logged.
            return new GetClientPropertiesResponse();
        }

        /// <summary>
        /// Method to create a map of user and the actual entities visible to a particular user.
        ///  Check if user has permission to view entities. If yes, get all entities.
        ///  Else get only visible entities to user.
        ///  
        /// </summary>
        /// <param name="_userId"></param>
        /// <param name="cacheEntityType"></param>
        /// <param name="userEntities"></param>
        internal void PopulateEntityMapForUser(int _userId, EntityType cacheEntityType, out UserEntityMap userEntities)
        {
            // One permission check on the commcell entity decides whether any per-entity lookup is
            // needed at all. The numeric arguments are passed unchanged to AuthDBRef.
            bool bCanViewAll = AuthDBRef.UserHasPermissionOnEntity(_userId, EntityType.COMMCELL_ENTITY_TYPE, 31, 0, 2);

            // The out parameter is assigned before any branch, so callers always receive a map.
            // When canViewAll is true, visibleEntities stays empty and the flag alone grants
            // access to everything.
            userEntities = new UserEntityMap
            {
                userId = _userId,
                canViewAll = bCanViewAll,
                visibleEntities = new List<GenericEntity>()
            };
            if (!bCanViewAll)
            {
                List<GenericEntity> lstVisibleEntities;
                // The six entity types that IsIDAEntity accepts are looked up with the iDA
                // permission query; every other type uses the generic entity permission list.
                if(IsIDAEntity(cacheEntityType))
                {
                    lstVisibleEntities = AuthDBRef.GetiDAObjectsWithPermission(_userId, 0, cacheEntityType, true);
                }
                else
                {
                    lstVisibleEntities = AuthDBRef.GetEntitiesListWithPermission(_userId, 0, cacheEntityType);
                }
                userEntities.visibleEntities.AddRange(lstVisibleEntities);
                // populate map for the user. Map has userId as key which can be used for quick lookup.
                if (userEntities?.visibleEntities?.Count > 0)
                {
                    // A user who can view only some entities and gets none back is logged at
                    // ERROR. The map is still returned, with canViewAll false and an empty list.
                    CacheLogger.Write(Severity.DEBUG, string.Format("User [{0}] has permissions to view [{1}] [{2}]",
                        _userId, userEntities?.visibleEntities?.Count, Enum.GetName(typeof(EntityType), cacheEntityType)));
                }
                else
                {
                    CacheLogger.Write(Severity.ERROR, string.Format("Failed to get any [{0}] for user [{1}] with View permission",
                        Enum.GetName(typeof(EntityType), cacheEntityType), _userId));
                }
            }
            else
            {
                CacheLogger.Write(Severity.DEBUG, string.Format("User [{0}] has permissions to view all {1} ",
                    _userId, Enum.GetName(typeof(EntityType), cacheEntityType)));
            }
        }

        /// <summary>
        /// True only for the commcell, client, app type, instance, backup set and subclient entity
        /// types, which picks the permission query used in PopulateEntityMapForUser.
        /// </summary>
        private bool IsIDAEntity(EntityType type)
        {
            if(type == EntityType.COMMCELL_ENTITY_TYPE || type == EntityType.CLIENT_ENTITY_TYPE || type == EntityType.APPTYPE_ENTITY_TYPE || type == EntityType.INSTANCE_ENTITY_TYPE ||
                 type == EntityType.BACKUPSET_ENTITY_TYPE || type == EntityType.SUBCLIENT_ENTITY_TYPE)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the stored list itself rather than a copy, so a change made by a caller alters
        /// the list the shared instance holds.
        /// </summary>
        internal List<int> GetFSAppIds()
        {
            return fsAppIds;
        }

        /// <summary>
        /// Treats any reply that is a GenericResp as an error. Every other reply, null included,
        /// counts as success; for a null reply the caller's as-cast then still yields null.
        /// </summary>
        private bool ProcessHandleMessageResponseObj(CacheType cType, ProcessingInfoBase xmlResp)
        {
            GenericResp errorResponse = xmlResp as GenericResp;
            if(errorResponse != null)
            {
                // Falls back to error code 1 when none was set. Example: a GenericResp with
                // neither field set for cache ROLE logs error code 1 with the message naming ROLE.
                int errorCode = errorResponse.errorCodeFieldSpecified ? errorResponse.errorCode : 1;
                string errorMessage;
                if(errorResponse.errorMessageFieldSpecified)
                {
                    errorMessage = errorResponse.errorMessage;
                }
                else
                {
                    errorMessage = "Failed to process request to get [" + Enum.GetName(typeof(CacheType), cType) + "] properties.";
                }
                CacheLogger.Write(Severity.ERROR, string.Format("Failed to fetch [{0}] properties. errorCode :: [{1}]; errorMessage ::[{2}].",
                    Enum.GetName(typeof(CacheType), cType), errorCode, errorMessage));
                return false;
            }
            return true;
        }
    }
}
