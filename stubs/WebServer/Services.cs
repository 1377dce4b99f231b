// Stand-in for the web server's service contracts that the entity cache calls: the database
// contexts, the backend processor and the logger, as the host registers them.
using System;
using System.Collections.Generic;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using EVGuiMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Log levels; the names of one level carry one value.
    /// </summary>
    public enum Severity
    {
        FATAL = 0,
        ALERT = 1,
        ERROR = 2, Error = ERROR, sERROR = ERROR,
        WARNING = 3, Warning = WARNING, sWARN = WARNING,
        INFORMATION = 4, Info = INFORMATION, Information = INFORMATION, sINFO = INFORMATION,
        DEBUG = 5, Debug = DEBUG, sDEBUG = DEBUG,
        TRACE = 6, Trace = TRACE, Verbose = TRACE
    }

    public class AuthDBService
    {
        public enum PermissionScope
        {
            None = 0
        }
    }

    public interface ICVEntityCacheLoggerService
    {
        void Write(Severity severity, string message);
        void Write(Severity severity, string message, string method);
        void Write(Severity severity, string message, string method, int line);
    }

    public interface IWebSessionInfoService
    {
    }

    public interface IApplicationCacheService
    {
    }

    public interface ICVAuthDbContext
    {
        bool UserHasPermissionOnEntity(int userId, EntityType entityType, int permission, int entityId, int scope);
        List<GenericEntity> GetiDAObjectsWithPermission(int userId, int permission, EntityType entityType, bool includeChildren);
        List<GenericEntity> GetEntitiesListWithPermission(int userId, int permission, EntityType entityType);
        int GetAdminUserId();
    }

    public interface ICVClientDbContext
    {
        bool GetDefaultWebServerClientId(ref int clientId);
        MQConnectionInfo CT_GetMQConnectionString(int clientId);
        GetTargetCacheForEntityResp AppGetTargetMongoCacheForEntities(GetTargetCacheForEntityReq req, ref int errorCode, ref string errorMessage);
        GetSubClientPropertiesResponse AppGetSubclientProperties(int userId, int locale, GetSubClientPropertiesRequest req);
        LapTopClientLstResp AppGetDeviceList(string reqXml, ref int errorCode, ref string errorMessage);
    }

    public interface ICVIDAEntityDbContext
    {
        List<int> GetAppIdsForAppGroup(int appGroupId);
        GetClientPropertiesResponse GetClientsForEdgeMode(GetClientPropertiesRequest req, int userId);
        Tuple<VMStatusInfoResp, bool> GetVMStatusInfoForUser(VMStatusInfoReq req);
    }

    public interface ICVUsersDbContext
    {
        ProcessingInfoBase GetUsersNewForAdminDLO(GetUserPropertiesRequest req);
    }

    public interface ICVCompanyDbContext
    {
        UMDSProviderListResp GetCompanyList(int userId, int locale, CompanyEntityReq req);
    }

    public interface ICVEdgePlanDbContext
    {
        GetPlanSummaryResp AppPlanGetSummaryListV2(PlanType planType, PlanSubtype planSubtype, int userId, bool enabledOnly,
            bool includeDRLib, bool fullProps, bool expandMultiPhasePlan, int offset, int limit, int planTypeId,
            int maxNumOfReturnRows, List<int> planIds);
        PlanAssocEntitiesCountResp AppPlanGetNumOfAssocEntities(List<int> planIds, int userId);
    }

    public interface ICVMongoDBContext
    {
        string GetMongoDBConnectionString(int clientId, int entityType, int attributeType);
        bool SetMongoDBConnectionStatus(int clientId, int status);
    }

    public interface IBackendProcessorService
    {
        Tuple<int, ProcessingInfoBase> HandleMessage(CSMessageBase request, Type responseType, int userId, int locale);
    }
}
