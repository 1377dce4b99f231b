// Stand-in for the product's generated API message library (ApiMsg): list requests, change
// tracking events and plan messages, with the members the entity cache uses. An is...Set flag
// tells whether its field was given a value.
using System.Collections.Generic;
using AppMsg;
using CommonMsg;
using CvEntitiesMsg;

namespace ApiMsg
{
    public enum FilterOperator { NONE = 0, EQ, NEQ, GT, GTEQ, LT, LTEQ, IN, NIN }

    public enum GlobalEntitySearchType
    {
        ET_Commcell = 1, ET_FileSystemServer, ET_ArchiveServer, ET_EpicClient, ET_MediaAgent, ET_User, ET_UserGroup, ET_Role,
        ET_EntityGroup, ET_Plan, ET_Company, ET_VSAProxyGroup, ET_VirtualClient, ET_Hypervisor, ET_Application,
        ET_StatefulAppGroup, ET_Cluster
    }

    public enum CTEventCustomPayloadOperation { SET = 0, UNSET, PUSH, PULL, INCREMENT }

    /// <summary>
    /// Fields a change event's custom payload can carry; CLIENT_GROUP_NAME is the server group name.
    /// </summary>
    public enum CTEventCustomPayloadType
    {
        eCTPayLoad_None = 0,
        eCTPayLoad_BackupTime, eCTPayLoad_BackupSize, eCTPayLoad_JobStartTime, eCTPayLoad_JobEndTime, eCTPayload_JobID,
        eCTPayload_CommCellJobId, eCTPayload_CloudJobStatusInternal, eCTPayload_FailureReasonIds, eCTPayload_FailureReasonMesgEnglish,
        eCTPayLoad_VMApplicationSize, eCTPayload_NetworkType, eCTPayload_LastUpdatedTime, eCTPayload_LastOnlineTime,
        eCTPayload_OfflineTime, eCTPayload_CompanyId, eCTPayload_CompanyName, eCTPayLoad_PlanId, eCTPayLoad_PlanName,
        eCTPayLoad_ServerGroupName, CLIENT_GROUP_NAME = eCTPayLoad_ServerGroupName
    }

    public class CommcellEntityAttributeFilter
    {
        public string attrPath { get; set; }
        public FilterOperator filterOp { get; set; }
        public List<string> filterValue { get; set; }
        public string regEx { get; set; }
    }

    public class CommcellEntityRowFilter
    {
        public List<CommcellEntityAttributeFilter> attrFilter { get; set; }
        public string opType { get; set; }
    }

    public class CommcellEntityColumnFilter
    {
        public List<string> attrPath { get; set; }
    }

    public class CommcellEntityFullSearchCriteria
    {
        public List<string> attrPath { get; set; }
        public string searchStrRegEx { get; set; }
    }

    public class CommcellEntitySortCriterion
    {
        public string attrPath { get; set; }
        public SortDirection sortDir { get; set; }
    }

    public class CommcellEntitySortCriteria
    {
        public List<CommcellEntitySortCriterion> criteria { get; set; }
    }

    public class CommcellEntityGropyByCriteria
    {
        public List<string> groupByAttrList { get; set; }
    }

    public class CommcellEntityListReq : CSMessageBase
    {
        private int _offset, _limit;

        public CommcellEntityRowFilter rowFilter { get; set; }
        public CommcellEntityColumnFilter colFilter { get; set; }
        public CommcellEntityFullSearchCriteria fullSearchFilter { get; set; }
        public CommcellEntitySortCriteria sortCriteria { get; set; }
        public CommcellEntityGropyByCriteria groupByCriteria { get; set; }
        public int offset { get => _offset; set { _offset = value; isoffsetSet = true; } }
        public int limit { get => _limit; set { _limit = value; islimitSet = true; } }
        public bool hardRefresh { get; set; }

        public bool isoffsetSet { get; set; }
        public bool islimitSet { get; set; }
        public bool isrowFilterSet => rowFilter != null;
        public bool iscolFilterSet => colFilter != null;
        public bool isfullSearchFilterSet => fullSearchFilter != null;
        public bool issortCriteriaSet => sortCriteria != null;
    }

    public class CTEventCustomPayload
    {
        private CTEventCustomPayloadOperation _operation;

        public CTEventCustomPayloadType payloadType { get; set; }
        public CTEventCustomPayloadOperation operation { get => _operation; set { _operation = value; isoperationSet = true; } }
        public bool isoperationSet { get; set; }
        public string val { get; set; }
    }

    public class CTEventClientPayload
    {
        public ClientType type { get; set; }
    }

    public class EntityChangeTrackingEventPayLoad
    {
        public List<CTEventCustomPayload> customPayload { get; set; }
        public CTEventClientPayload clientPayload { get; set; }
        public string xmlBlob { get; set; }
    }

    public class EntityChangeTrackingEvent : CSMessageBase
    {
        public OperationType operation { get; set; }
        public int userId { get; set; }
        public int entityType { get; set; }
        public int entityId { get; set; }
        public List<GenericEntity> entities { get; set; }
        public EntityChangeTrackingEventPayLoad payLoad { get; set; }
    }

    public class MQConnectionInfo
    {
        public string connectionString { get; set; }
    }

    public class EntityTargetCacheAssoc
    {
        public GenericEntity entity { get; set; }
        public int isServer { get; set; }
        public int isFileServer { get; set; }
        public int isVMGroup { get; set; }
        public int isVM { get; set; }
        public int isLaptop { get; set; }
        public int isArchiveServer { get; set; }
        public int isUser { get; set; }
        public int isUserGroup { get; set; }
        public int isRole { get; set; }
        public int isEpicClient { get; set; }
        public int isK8App { get; set; }
        public int isServerGroup { get; set; }
        public int isK8AppGroup { get; set; }
        public int isHypervisor { get; set; }
        public int isK8Cluster { get; set; }
        public int isCompany { get; set; }
        public int isPlan { get; set; }
    }

    public class GetTargetCacheForEntityReq : CSMessageBase
    {
        public List<GenericEntity> entities { get; set; }
    }

    public class GetTargetCacheForEntityResp : ProcessingInfoBase
    {
        public List<EntityTargetCacheAssoc> targetEntityCaches { get; set; }
    }

    public class PlanSummary
    {
        private int _numAssocEntities;

        public PlanEntity plan { get; set; }
        public PlanEntity parent { get; set; }
        public int subtype { get; set; }
        public int rpoInMinutes { get; set; }
        public int numCopies { get; set; }
        public int planStatusFlag { get; set; }
        public int numAssocEntities { get => _numAssocEntities; set { _numAssocEntities = value; isnumAssocEntitiesSet = true; } }
        public bool isnumAssocEntitiesSet { get; set; }
    }

    public class GetPlanSummaryResp : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<PlanSummary> plans { get; set; }
    }

    public class PlanAssocEntitiesCount
    {
        public int planId { get; set; }
        public int numAssocEntities { get; set; }
    }

    public class PlanAssocEntitiesCountResp : ProcessingInfoBase
    {
        public List<PlanAssocEntitiesCount> planAssocEntitiesCount { get; set; }
    }
}
