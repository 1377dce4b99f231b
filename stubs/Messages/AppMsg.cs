// Stand-in for the product's generated application message library (AppMsg): plain classes with
// the members the entity cache reads and writes.
using System.Collections.Generic;
using CommonMsg;
using CvEntitiesMsg;

namespace AppMsg
{
    public enum SortDirection { ASC = 0, DESC }

    public enum ListPropertyLevels { DETAIL_PROPERTY_LEVEL = 0, COMMCELL, ARSPROPERTIES, SECRUOTY_INFO }

    public enum EpicClientFilter { EPIC_CLIENT_FILTER_NONE = 0, EPIC_CLIENT_FILTER_NO_EPIC_CLIENTS, EPIC_CLIENT_FILTER_INCLUDE_ONLY_EPIC_CLIENT }

    public enum VmStatusEnum { VM_STATUS_ALL = 0 }

    public enum UserGroupFilterFlag { EACM_NOFLAG = 0 }

    public enum PlanType { PLAN_NONE = 0 }

    public enum PlanSubtype { PLAN_SUBTYPE_NONE = 0 }

    public class TimeInfo
    {
        public int time { get; set; }
    }

    public class JobInfo
    {
        public TimeInfo startTime { get; set; }
        public TimeInfo endTime { get; set; }
        public int jobID { get; set; }
        public int commCellID { get; set; }
        public int status { get; set; }
        public List<string> failureReasonIds { get; set; }
        public string failureReasonMessageEnglish { get; set; }
    }

    public class CommonProperties
    {
        public int lastBackupTime { get; set; }
        public long lastBackupSize { get; set; }
        public JobInfo lastBackupJobInfo { get; set; }
    }

    public class ProcessingInstructionInfo
    {
        public UserEntity user { get; set; }
        public LocaleEntity locale { get; set; }
    }

    // Servers
    public class IdaSummary
    {
        public int lastBackupTime { get; set; }
        public long size { get; set; }
        public string slaStatus { get; set; }
        public string slaCategoryDescription { get; set; }
        public BackupsetInfo defaultBackupset { get; set; }
    }

    public class BackupsetInfo
    {
        public PlanEntity planEntity { get; set; }
    }

    public class AgentProperties
    {
        public CommonProperties commonProperties { get; set; }
    }

    public class IdaInfo
    {
        public IdaEntity idaEntity { get; set; }
        public IdaSummary summary { get; set; }
        public AgentProperties AgentProperties { get; set; }
    }

    public class ClientDetail
    {
        public ClientEntity clientEntity { get; set; }
        public List<IdaInfo> idaList { get; set; }
    }

    public class NetworkReadiness
    {
        public int status { get; set; }
        public TimeInfo lastOnlineTime { get; set; }
        public TimeInfo lastUpdatedTime { get; set; }
        public TimeInfo offlineTime { get; set; }
    }

    public class ClientProps
    {
        public bool IsDeletedClient { get; set; }
        public PlanEntity plan { get; set; }
        public NetworkReadiness networkReadiness { get; set; }
    }

    public class ClientInfo
    {
        public ClientDetail client { get; set; }
        public ClientProps clientProps { get; set; }
        public List<ClientGroupEntity> clientGroups { get; set; }
    }

    public class ListOptions
    {
        public List<GenericEntity> ChildrenEntity { get; set; }
        public EpicClientFilter epicClientFilter { get; set; }
        public bool getArchiverClients { get; set; }
        public ListPropertyLevels propertyLevel { get; set; }
    }

    public class ClientPropertiesFilter
    {
        public bool includeIdaSummary { get; set; }
        public bool hideLaptopAndDummyClients { get; set; }
    }

    public class ExtendedClientFilter
    {
        public bool hiddenclients { get; set; }
        public bool excludeInfrastructureClients { get; set; }
        public bool includeVMClients { get; set; }
        public bool getAllClients { get; set; }
        public ClientPropertiesFilter propertiesFilter { get; set; }
    }

    public class GetClientPropertiesRequest : CSMessageBase
    {
        public ProcessingInstructionInfo processinginstructioninfo { get; set; }
        public Associations association { get; set; }
        public ListOptions filterOptions { get; set; }
        public ExtendedClientFilter extendedFilter { get; set; }
    }

    public class GetClientPropertiesResponse : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<ClientInfo> clientProperties { get; set; }
    }

    // Server groups
    public class ServerGroup
    {
        public ClientGroupEntity clientGroup { get; set; }
        public string name { get; set; }
        public int groupAssocType { get; set; }
    }

    public class GetServerListReq : CSMessageBase
    {
        public uint userId { get; set; }
        public List<int> clientGroupIds { get; set; }
    }

    public class GetServerListResp : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<ServerGroup> groups { get; set; }
    }

    // VM groups
    public class VsaSubclientProp
    {
        public VSVendor vendorType { get; set; }
    }

    public class SubClientInfo
    {
        public SubClientEntity subClientEntity { get; set; }
        public PlanEntity planEntity { get; set; }
        public CommonProperties commonProperties { get; set; }
        public VsaSubclientProp vsaSubclientProp { get; set; }
    }

    public class ExtendedSubClientFilter
    {
        public bool includeVMPseudoSubclients { get; set; }
        public VSVendor excludeVendorType { get; set; }
        public VSVendor filterVendorType { get; set; }
    }

    public class GetSubClientPropertiesRequest : CSMessageBase
    {
        public Associations association { get; set; }
        public ListOptions filterOptions { get; set; }
        public ExtendedSubClientFilter extendedFilter { get; set; }
    }

    public class GetSubClientPropertiesResponse : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<SubClientInfo> subClientProperties { get; set; }
    }

    // VMs
    public class VMStatusInfo
    {
        public string name { get; set; }
        public ClientEntity client { get; set; }
        public VSVendor vendor { get; set; }
        public ClientEntity pseudoClient { get; set; }
        public SubClientEntity vsaNextBackupSubClientEntity { get; set; }
        public int bkpEndTime { get; set; }
        public long applicationSize { get; set; }
        public JobInfo lastBackupJobInfo { get; set; }
        public PlanEntity plan { get; set; }
    }

    public class VMStatusInfoReq : CSMessageBase
    {
        public int userId { get; set; }
        public LocaleEntity locale { get; set; }
        public VmStatusEnum vmStatus { get; set; }
        public bool includeDiscovered { get; set; }
        public List<ClientEntity> vmClients { get; set; }
        public VSVendor excludeVendorType { get; set; }
        public VSVendor filterVendorType { get; set; }
    }

    public class VMStatusInfoResp : ProcessingInfoBase
    {
        public int totalRecords { get; set; }
        public List<VMStatusInfo> vmStatusInfoList { get; set; }
    }

    // Hypervisors
    public class VSPseudoClientInfo
    {
        public ClientEntity client { get; set; }
    }

    public class VSPseudoClientsRequest : CSMessageBase
    {
        public UserEntity user { get; set; }
        public List<ClientEntity> filterClients { get; set; }
        public VSVendor excludeVendorType { get; set; }
        public VSVendor filterVendorType { get; set; }
    }

    public class VSPseudoClientsResponse : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<VSPseudoClientInfo> VSPseudoClientsList { get; set; }
    }

    // Companies
    public class ProviderShortName
    {
        public uint id { get; set; }
        public string domainName { get; set; }
    }

    public class ContactInfo
    {
        public string fullName { get; set; }
    }

    public class UMDSProvider
    {
        public ProviderShortName shortName { get; set; }
        public string connectName { get; set; }
        public List<ContactInfo> primaryContacts { get; set; }
        public int associatedEntitiesCount { get; set; }
    }

    public class CompanyEntityReq : CSMessageBase
    {
        public List<ProviderEntity> companyList { get; set; }
    }

    // Devices
    public class ClientOwners
    {
        public List<UserEntity> owners { get; set; }
    }

    public class LapTopClientInfo
    {
        public ClientEntity client { get; set; }
        public SubClientEntity subClient { get; set; }
        public PlanEntity plan { get; set; }
        public bool isClientDeconfigured { get; set; }
        public long totalBackupSize { get; set; }
        public TimeInfo lastDataProtectedTime { get; set; }
        public ClientOwners clientOwners { get; set; }
        public JobInfo lastBackupJobInfo { get; set; }
        public int readinessStatus { get; set; }
        public TimeInfo lastOnlineTime { get; set; }
        public TimeInfo readinessLastUpdatedTime { get; set; }
        public TimeInfo lastOfflineTime { get; set; }
    }

    public class LapTopClientListReq : CSMessageBase
    {
        public UserEntity user { get; set; }
        public List<ClientEntity> laptops { get; set; }
    }

    public class LapTopClientLstResp : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<LapTopClientInfo> clientsFileSystem { get; set; }
    }

    // Users and user groups
    public class UserInfo
    {
        public UserEntity userEntity { get; set; }
        public PlanEntity plan { get; set; }
    }

    public class GetUserPropertiesRequest : CSMessageBase
    {
        public ProcessingInstructionInfo processinginstructioninfo { get; set; }
        public ListPropertyLevels level { get; set; }
        public List<UserEntity> users { get; set; }
    }

    public class GetUserPropertiesResponse : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<UserInfo> users { get; set; }
    }

    public class GroupInfo
    {
        public UserGroupEntity userGroupEntity { get; set; }
        public string description { get; set; }
        public bool enabled { get; set; }
        public PlanEntity plan { get; set; }
    }

    public class GetUserGroupPropertiesRequest : CSMessageBase
    {
        public ListPropertyLevels level { get; set; }
        public UserGroupFilterFlag flag { get; set; }
        public List<UserGroupEntity> userGroups { get; set; }
    }

    public class GetUserGroupPropertiesResponse : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<GroupInfo> userGroups { get; set; }
    }
}
