/*
 * Translates short field names and event payload types into dotted property paths inside entity
 * records, with one set of tables for each entity kind. Each subclass passes its primary field,
 * projection root and id path to the base constructor. The base constructor then calls the virtual
 * populate methods, so the subclass registers its tables in static dictionaries keyed by its
 * concrete runtime type. The tables are static and guarded by ContainsKey checks, so only the
 * first instance of each subclass fills them and every later instance reads the same shared
 * dictionaries. Lookups go through the base methods, which fall back to the input field, an empty
 * string or a fresh empty collection when a type or key has no entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;



namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Each instance holds only three strings, while the lookup tables live in static dictionaries
    /// shared by all instances and keyed by concrete subclass. A subclass supplies its tables by
    /// overriding the two populate methods. One that overrides neither still gets lookups that
    /// return fallbacks.
    /// </summary>
    public abstract class EntityFieldMap
    {
        #region Member Variables
       
        /// <summary>
        /// Caller-facing name of the entity's main field, such as "clientName". GetPrimaryField
        /// returns it untranslated in every subclass except PlanFieldMap.
        /// </summary>
        protected string primaryField;
        /// <summary>
        /// Root segment of the entity's paths, e.g. "vmStatusInfoList" for VMFieldMap; in each
        /// subclass here, every path in its tables begins with this root.
        /// </summary>
        protected string primaryProjection;
        /// <summary>
        /// Full dotted path to the entity's id; it is returned as stored and never passed through
        /// the field map.
        /// </summary>
        protected string idField;
        #endregion


        #region Static members
        /// <summary>
        /// Per subclass type, a list of field names; every subclass shown registers an empty list.
        /// </summary>
        protected static Dictionary<Type, List<string>> globalSearchFieldListMap;
        /// <summary>
        /// Per subclass type, maps a payload type to a dotted path; on lookup that path is run
        /// through the field map once more.
        /// </summary>
        protected static Dictionary<Type, Dictionary<ApiMsg.CTEventCustomPayloadType, string>> payloadAttributeMap;
        /// <summary>
        /// Per subclass type, maps caller-facing names (short names or alternate paths) to full
        /// dotted paths under the projection root.
        /// </summary>
        protected static Dictionary<Type, Dictionary<string, string>> fieldAttributeMap;
        #endregion

        #region Constructors
        /// <summary>
        /// The dictionaries must exist before the populate calls, because the overrides call
        /// ContainsKey and Add on them and would throw a NullReferenceException on a null map.
        /// </summary>
        public EntityFieldMap(string _primaryField, string _primaryProjection, string _idField)
        {
            this.primaryField = _primaryField;
            this.primaryProjection = _primaryProjection;
            this.idField = _idField;
            // Each static map is created only by the first construction of any subclass; later
            // constructions of every type reuse it.
            if (fieldAttributeMap == null)
            {
                fieldAttributeMap = new Dictionary<Type, Dictionary<string, string>>();
            }
            if (payloadAttributeMap == null)
            {
                payloadAttributeMap = new Dictionary<Type, Dictionary<ApiMsg.CTEventCustomPayloadType, string>>();
            }
            if (globalSearchFieldListMap == null)
            {
                globalSearchFieldListMap = new Dictionary<Type, List<string>>();
            }

            
            // Virtual calls from the base constructor run the subclass overrides before the
            // subclass constructor body. This works because the overrides touch only static state
            // and GetType(), nothing the subclass constructor sets.
            PopulateFieldMap();
            PopulatePayloadMap();
        }
        #endregion

        /// <summary>
        /// Does a single lookup with no chaining. For example, VMFieldMap maps "name" to
        /// "vmStatusInfoList.name" and stops there, even though that result is itself a key mapping
        /// to "vmStatusInfoList.client.clientName". An unknown field such as "foo" comes back as
        /// "foo", and null or "" come back unchanged.
        /// </summary>
        internal virtual string GetMapValForField(string field)
        {
            if (!String.IsNullOrEmpty(field))
            {
                if (fieldAttributeMap.TryGetValue(this.GetType(), out var mapOfFields) && mapOfFields.TryGetValue(field, out string transformedField))
                {
                    return transformedField;
                }
            }
            return field;
        }
        /// <summary>
        /// Resolves a payload type to a path in two steps: the type's payload table, then the field
        /// map.
        /// </summary>
        internal virtual string GetAttributeForPayloadType(ApiMsg.CTEventCustomPayloadType pType)
        {
                // None short-circuits before any dictionary is touched.
                if (pType == ApiMsg.CTEventCustomPayloadType.eCTPayLoad_None)
                {
                return string.Empty;
                }

                // A miss happens either when the type has no payload table or when its table lacks
                // this payload type. RoleFieldMap, PlanFieldMap and CompanyFieldMap have no table
                // because they don't override PopulatePayloadMap. Both misses give the same empty
                // string as None.
                if (payloadAttributeMap.TryGetValue(this.GetType(), out var mapOfPayloads) && mapOfPayloads.TryGetValue(pType, out string attribute))
                {
                // Example: VMFieldMap with BackupTime yields "vmStatusInfoList.bkpEndTime", which
                // is not a field-map key, so it is returned as is.
                return GetMapValForField(attribute);
                }
                return string.Empty;
            
           
            
        }
        /// <summary>
        /// Returns the stored list object itself, so changes to it are seen by every instance of
        /// that type. An unregistered type gets a new empty list on each call, and changes to it
        /// are not kept.
        /// </summary>
        internal virtual List<string> GetGlobalSearchFieldList()
        {
            if (globalSearchFieldListMap.TryGetValue(this.GetType(), out var list))
            { 
              return list;
            }

            return new List<string>();
        }

        /// <summary>
        /// As with the search list, a hit hands back the shared dictionary itself, and a miss
        /// returns a new empty one each time.
        /// </summary>
        internal virtual Dictionary<string, string> GetFieldMap()
        {
            if (fieldAttributeMap.TryGetValue(this.GetType(), out var map))
            {
                return map;
            }

            return new Dictionary<string, string>();
        }
        /// <summary>
        /// Base does nothing; without an override, no field table is registered and
        /// GetMapValForField returns every field unchanged.
        /// </summary>
        protected virtual void PopulateFieldMap()
        {

        }
        /// <summary>
        /// Base does nothing; without an override, GetAttributeForPayloadType returns an empty
        /// string for every payload type.
        /// </summary>
        protected virtual void PopulatePayloadMap()
        {
           
        }

        /// <summary>
        /// Returns the constructor value raw; PlanFieldMap overrides this to translate it through
        /// the field map.
        /// </summary>
        internal virtual string GetPrimaryField()
        {
            return primaryField;
        }
        internal virtual string GetPrimaryProjection()
        {
            return primaryProjection;
        }

        /// <summary>
        /// Not virtual, so every subclass returns exactly the id path given to the base
        /// constructor.
        /// </summary>
        internal string GetIDField()
        {
            return idField;
        }

    }

    #region Entity Field Maps
    /// <summary>
    /// Maps subclient-based entities: short names, "sc."-prefixed paths and companyId are all
    /// rewritten to paths under "subClientProperties".
    /// </summary>
    internal class VMGroupFieldMap : EntityFieldMap
    {
        public VMGroupFieldMap():base("subclientName", "subClientProperties", "subClientProperties.subClientEntity.subclientId")
        {
        }

       


        protected override void PopulateFieldMap()
        {
            // Only the first VMGroupFieldMap instance gets past this check; later instances find
            // the table already registered.
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                { {"subclientName", "subClientProperties.subClientEntity.subclientName" },
                    { "name", "subClientProperties.subClientEntity.subclientName" },
                     { "sc.subClientEntity.subclientName", "subClientProperties.subClientEntity.subclientName" },
                     { "sc.subClientEntity.vendorType", "subClientProperties.vsaSubclientProp.vendorType" },
                    {  "sc.subClientEntity.clientName", "subClientProperties.subClientEntity.clientName" },
                     {  "sc.planEntity.planName", "subClientProperties.planEntity.planName" },
                    {  "sc.commonProperties.lastBackupTime", "subClientProperties.commonProperties.lastBackupTime" },

                     {  "sc.commonProperties.lastBackupSize", "subClientProperties.commonProperties.lastBackupSize" },
                      {  "companyId", "subClientProperties.subClientEntity.entityInfo.companyId" } });


            }

            // Registering an empty list means GetGlobalSearchFieldList returns this stored list
            // rather than a new one per call.
            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           

        }



        protected override void PopulatePayloadMap()
        {

            // Four payload types are mapped here; any other type, such as a job id, resolves to an
            // empty string.
            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_BackupTime, "subClientProperties.commonProperties.lastBackupTime" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_BackupSize, "subClientProperties.commonProperties.lastBackupSize" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanId, "subClientProperties.planEntity.planId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanName, "subClientProperties.planEntity.planName" }


                });
            }
        }
    }


    /// <summary>
    /// Here "name" and "vmStatusInfoList.name" point to different targets: the display name and the
    /// client name. The key a caller passes therefore decides which one it gets.
    /// </summary>
    internal class VMFieldMap : EntityFieldMap
    {
        public VMFieldMap():base("name", "vmStatusInfoList", "vmStatusInfoList.client.clientId")
        {
        }

       


        protected override void PopulateFieldMap()
        {
            // "vmGroup" resolves to the next-backup subclient name, so a VM's group is read from
            // that nested entity.
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                { {"name", "vmStatusInfoList.name" },
                    { "vmStatusInfoList.name", "vmStatusInfoList.client.clientName" },
                     {"vendor", "vmStatusInfoList.vendor" },
                    {  "pseudoClient.clientName", "vmStatusInfoList.pseudoClient.clientName" },
                     {  "vmUsedSpace", "vmStatusInfoList.vmUsedSpace" },
                    {  "vmSize", "vmStatusInfoList.vmSize" },
                     {  "vmStatus", "vmStatusInfoList.vmStatus" },
                    {  "bkpEndTime", "vmStatusInfoList.bkpEndTime" },
                     {  "appsDiscovered", "vmStatusInfoList.discoveredApps.appsDiscovered" },
                    {  "vmHost", "vmStatusInfoList.vmHost" },
                     {  "vmGroup", "vmStatusInfoList.vsaNextBackupSubClientEntity.subclientName" },
                    {  "applicationSize", "vmStatusInfoList.applicationSize" },
                      {  "strOSName", "vmStatusInfoList.strOSName" },
                       {  "companyId", "vmStatusInfoList.client.entityInfo.companyId" }
            });


            }

            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           

        }



        protected override void PopulatePayloadMap()
        {

            // Job-related payloads all read from lastBackupJobInfo; BackupTime instead reads
            // bkpEndTime, a separate field from the job's end time.
            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_BackupTime, "vmStatusInfoList.bkpEndTime" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_VMApplicationSize, "vmStatusInfoList.applicationSize" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_JobStartTime, "vmStatusInfoList.lastBackupJobInfo.startTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_JobEndTime, "vmStatusInfoList.lastBackupJobInfo.endTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_JobID, "vmStatusInfoList.lastBackupJobInfo.jobID" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CommCellJobId, "vmStatusInfoList.lastBackupJobInfo.commCellID" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CloudJobStatusInternal, "vmStatusInfoList.lastBackupJobInfo.status" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_FailureReasonIds, "vmStatusInfoList.lastBackupJobInfo.failureReasonIds" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_FailureReasonMesgEnglish, "vmStatusInfoList.lastBackupJobInfo.failureReasonMessageEnglish" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyId, "vmStatusInfoList.client.entityInfo.companyId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyName, "vmStatusInfoList.client.entityInfo.companyName" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanId, "vmStatusInfoList.plan.planId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanName, "vmStatusInfoList.plan.planName" }


                });
            }
        }
    }




    
    /// <summary>
    /// Client entities. Input keys written with brackets, like "client.idaList[0]...", become paths
    /// with a dotted ".0." segment, so they read the first entry of idaList.
    /// </summary>
    internal class ServerFieldMap : EntityFieldMap
    {
        public ServerFieldMap():base("clientName", "clientProperties", "clientProperties.client.clientEntity.clientId")
        {
           
        }



        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                // "name", "clientName" and "client.clientEntity.displayName" all resolve to the
                // same displayName path.
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                {                   { "name", "clientProperties.client.clientEntity.displayName" },
                    { "clientName", "clientProperties.client.clientEntity.displayName" },
                     { "client.clientEntity.displayName", "clientProperties.client.clientEntity.displayName" },
                     {  "client.formattedBkt", "clientProperties.client.idaList.0.summary.lastBackupTime" },
                    {  "client.applicationSize", "clientProperties.client.idaList.0.summary.size" },
                     {  "client.idaList[0].summary.defaultBackupset.planEntity.planName", "clientProperties.client.idaList.0.summary.defaultBackupset.planEntity.planName" },
                    {  "client.clientEntity.hostName", "clientProperties.client.clientEntity.hostName" },
                     {  "client.idaList", "clientProperties.client.idaList.idaEntity.appName" },
                    {   "clientProps.IsDeletedClient",  "clientProperties.clientProps.IsDeletedClient"},
                    {   "client.versionInfo.version",  "clientProperties.client.versionInfo.version"},
                
                     {  "client.osInfo.OsDisplayInfo.OSName", "clientProperties.client.osInfo.OsDisplayInfo.OSName" },
                    {  "client.versionInfo.UpdateStatus", "clientProperties.client.versionInfo.UpdateStatus" },
                     {  "client.formattedLastBackupEndTime", "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.endTime.time" },
                    {  "companyId", "clientProperties.client.clientEntity.entityInfo.companyId" },
                      {  "client.slaStatus", "clientProperties.client.idaList.0.summary.slaStatus" },
                       {  "client.idaList[0].summary.slaCategoryDescription", "clientProperties.client.idaList.0.summary.slaCategoryDescription" }

            });


            }
            
            // Same empty-list registration as the other subclasses, so the search-field lookup
            // hits.
            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           
        }

      

        protected override void PopulatePayloadMap()
        {
            
            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                // BackupTime and JobEndTime resolve to the same lastBackupJobInfo end-time path.
                // Network readiness payloads read from clientProps rather than from idaList.
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                   {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_BackupTime, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.endTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_JobStartTime, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.startTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_JobEndTime, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.endTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_JobID, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.jobID" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CommCellJobId, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.commCellID" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CloudJobStatusInternal, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.status" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_FailureReasonIds, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.failureReasonIds" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_FailureReasonMesgEnglish, "clientProperties.client.idaList.0.AgentProperties.commonProperties.lastBackupJobInfo.failureReasonMessageEnglish" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_VMApplicationSize, "clientProperties.client.idaList.0.summary.size" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_NetworkType, "clientProperties.clientProps.networkReadiness.status" },
                     {ApiMsg.CTEventCustomPayloadType.eCTPayload_LastUpdatedTime, "clientProperties.clientProps.networkReadiness.lastUpdatedTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_LastOnlineTime, "clientProperties.clientProps.networkReadiness.lastOnlineTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_OfflineTime, "clientProperties.clientProps.networkReadiness.offlineTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyId, "clientProperties.client.clientEntity.entityInfo.companyId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyName, "clientProperties.client.clientEntity.entityInfo.companyName" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanId, "clientProperties.client.idaList.0.summary.defaultBackupset.planEntity.planId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanName, "clientProperties.client.idaList.0.summary.defaultBackupset.planEntity.planName" }

                });
            }
        }
    }


    /// <summary>
    /// File-system device entities. Keys under "deviceSummary." are rewritten to paths under
    /// "clientsFileSystem".
    /// </summary>
    internal class DeviceFieldMap : EntityFieldMap
    {
        public DeviceFieldMap():base("clientName", "clientsFileSystem", "clientsFileSystem.subClient.clientId")
        {
           
        }




        /// <summary>
        /// "deviceSummary.clientOwners" resolves to the userName inside the owners list, so the
        /// target path crosses a collection.
        /// </summary>
        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                {                   { "clientName", "clientsFileSystem.client.clientName" },
                    { "name", "clientsFileSystem.client.clientName" },
                     {  "deviceSummary.clientName", "clientsFileSystem.client.clientName" },
                     { "deviceSummary.planName", "clientsFileSystem.plan.planName" },
                    {  "deviceSummary.isClientDeconfigured", "clientsFileSystem.isClientDeconfigured" },
                     {  "deviceSummary.totalbackupsize", "clientsFileSystem.totalBackupSize" },
                     { "deviceSummary.lastDataProtectedTime", "clientsFileSystem.lastDataProtectedTime.time" },
                
                     {  "deviceSummary.clientOwners", "clientsFileSystem.clientOwners.owners.userName" },
                    {  "companyId", "clientsFileSystem.client.entityInfo.companyId" }
            });


            }

            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           
        }

      

        protected override void PopulatePayloadMap()
        {
            
            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                // BackupTime uses lastDataProtectedTime, while JobStartTime and JobEndTime use
                // lastBackupJobInfo. VMApplicationSize is served by totalBackupSize here.
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_BackupTime, "clientsFileSystem.lastDataProtectedTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_JobStartTime, "clientsFileSystem.lastBackupJobInfo.startTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_JobEndTime, "clientsFileSystem.lastBackupJobInfo.endTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_JobID, "clientsFileSystem.lastBackupJobInfo.jobID" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CommCellJobId, "clientsFileSystem.lastBackupJobInfo.commCellID" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CloudJobStatusInternal, "clientsFileSystem.lastBackupJobInfo.status" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_FailureReasonIds, "clientsFileSystem.lastBackupJobInfo.failureReasonIds" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_FailureReasonMesgEnglish, "clientsFileSystem.lastBackupJobInfo.failureReasonMessageEnglish" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_VMApplicationSize, "clientsFileSystem.totalBackupSize" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_NetworkType, "clientsFileSystem.readinessStatus" },
                     {ApiMsg.CTEventCustomPayloadType.eCTPayload_LastUpdatedTime, "clientsFileSystem.readinessLastUpdatedTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_LastOnlineTime, "clientsFileSystem.lastOnlineTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_OfflineTime, "clientsFileSystem.lastOfflineTime.time" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyId, "clientsFileSystem.client.entityInfo.companyId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyName, "clientsFileSystem.client.entityInfo.companyName" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanId, "clientsFileSystem.plan.planId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanName, "clientsFileSystem.plan.planName" }

                });
            }
        }
    }



    /// <summary>
    /// User entities. The primary field "username" is itself a key in the field map, mapping to the
    /// userEntity name.
    /// </summary>
    internal class UserFieldMap : EntityFieldMap
    {
        public UserFieldMap() : base("username", "users", "users.userEntity.userId")
        {
            
        }



        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                {                   { "username", "users.userEntity.userName" },
                    { "name", "users.userEntity.userName" },
                     {  "companyId", "users.userEntity.entityInfo.companyId" }

            });


            }

            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }

           
        }

      

        protected override void PopulatePayloadMap()
        {
            
            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                // Only the two plan payloads are mapped, so any other payload type for users
                // resolves to an empty string.
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanId, "users.plan.planId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanName, "users.plan.planName" }

                });
            }
        }
    }


    /// <summary>
    /// User group entities. Both "userGroupName" and "userGroupEntity.userGroupName" resolve to the
    /// same path.
    /// </summary>
    internal class UserGroupFieldMap : EntityFieldMap
    {
        public UserGroupFieldMap() : base("userGroupName", "userGroups", "userGroups.userGroupEntity.userGroupId")
        {
            // The base constructor has already run this override. The ContainsKey guards make this
            // second call leave every map unchanged.
            PopulateFieldMap();
        }



        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                {                   { "userGroupName", "userGroups.userGroupEntity.userGroupName" },
                    { "name", "userGroups.userGroupEntity.userGroupName" },
                     {  "userGroupEntity.userGroupName", "userGroups.userGroupEntity.userGroupName" },
                     {  "description", "userGroups.description" },
                    {  "enabled", "userGroups.enabled" },
                    {  "companyId", "userGroups.userGroupEntity.entityInfo.companyId" }

            });


            }

            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           

        }

      

        protected override void PopulatePayloadMap()
        {
            
            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                // Only plan name and plan id are mapped for user groups.
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                      { ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanName, "userGroups.plan.planName" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_PlanId, "userGroups.plan.planId" }
                   

                });
            }
        }
    }

    /// <summary>
    /// Role entities. With no PopulatePayloadMap override, no payload table is registered and every
    /// payload type resolves to an empty string.
    /// </summary>
    internal class RoleFieldMap : EntityFieldMap
    {
        public RoleFieldMap() : base("roleName", "roleProperties", "roleProperties.role.roleId")
        {
        }



        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                    {{ "roleName", "roleProperties.role.roleName" },
                    { "name", "roleProperties.role.roleName" },
                     { "companyId", "roleProperties.role.entityInfo.companyId" }});


            }

            // The role's search-field list is still registered, even though it has no payload
            // table.
            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           

        }

       
    }

    /// <summary>
    /// Virtual server entities. The key "VSPseudoClientsList" maps to itself, so that lookup
    /// returns the same string whether or not it hits.
    /// </summary>
    internal class VirtualServerFieldMap : EntityFieldMap
    {
        public VirtualServerFieldMap() : base("name", "VSPseudoClientsList", "VSPseudoClientsList.client.clientId")
        {
        }




        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                    {{ "VSPseudoClientsList", "VSPseudoClientsList" },
                    { "name", "VSPseudoClientsList.client.displayName" },
                     {  "companyId", "VSPseudoClientsList.client.entityInfo.companyId" }});


            }

            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           

        }



        protected override void PopulatePayloadMap()
        {

            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                // Only company id and name are mapped. Their paths match the companyId field-map
                // target for the id.
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyId, "VSPseudoClientsList.client.entityInfo.companyId" },
                    {ApiMsg.CTEventCustomPayloadType.eCTPayload_CompanyName, "VSPseudoClientsList.client.entityInfo.companyName" },
                });
            }
        }
    }

    /// <summary>
    /// Plan entities. There is no payload override, so payload lookups always return an empty
    /// string.
    /// </summary>
    internal class PlanFieldMap : EntityFieldMap
    {
        public PlanFieldMap():base("planName", "plans", "plans.plan.planId")
        {
        }


        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                { {"planName", "plans.plan.planName" },
                    { "companyId", "plans.plan.entityInfo.companyId" },
                     {  "name", "plans.plan.planName" },
                     {  "planSummary.plan.planName", "plans.plan.planName" },
                     {  "planSummary.subtype", "plans.subtype" },
                    {  "planSummary.rpoInMinutes", "plans.rpoInMinutes" },
                     {  "planSummary.numCopies", "plans.numCopies" },
                     { "planSummary.planStatusFlag", "plans.planStatusFlag" }});


            }

            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
        }

     

        /// <summary>
        /// Returns a literal that equals the projection passed to the base constructor; the stored
        /// field is not read.
        /// </summary>
        internal override string GetPrimaryProjection()
        {
            return "plans";
            
        }
        /// <summary>
        /// Translates the primary field, unlike the base: this returns "plans.plan.planName" where
        /// other subclasses return a raw name such as "clientName".
        /// </summary>
        internal override string GetPrimaryField()
        {
            return GetMapValForField("planName");

        }

    }
    /// <summary>
    /// Server group entities. "associationValue" is rewritten to "groups.groupAssocType".
    /// </summary>
    internal class ServerGroupFieldMap : EntityFieldMap
    {
        public ServerGroupFieldMap():base("name", "groups", "groups.clientGroup.clientGroupId")
        {
        }



        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                {                   { "name", "groups.name" },
                     {  "companyId", "groups.clientGroup.entityInfo.companyId" },
                     {  "associationValue", "groups.groupAssocType" }

                         });


            }

            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           

        }

      

        protected override void PopulatePayloadMap()
        {
            
            if (!payloadAttributeMap.ContainsKey(this.GetType()))
            {
                // A single payload mapping, the server group name, which resolves to the same path
                // as the "name" field.
                payloadAttributeMap.Add(this.GetType(), new Dictionary<ApiMsg.CTEventCustomPayloadType, string>()
                {
                     {ApiMsg.CTEventCustomPayloadType.eCTPayLoad_ServerGroupName, "groups.name" },

                });
            }
        }
    }

    

    /// <summary>
    /// Company entities. The id path "providers.shortName.id" is the same path that "companyId"
    /// maps to.
    /// </summary>
    internal class CompanyFieldMap : EntityFieldMap
    {
        public CompanyFieldMap() : base("domainName", "providers", "providers.shortName.id")
        {
            // Repeats the call the base constructor already made; the guard leaves the existing
            // table in place.
            PopulateFieldMap();
        }

    


        protected override void PopulateFieldMap()
        {
            if (!fieldAttributeMap.ContainsKey(this.GetType()))
            {
                // "name" and "domainName" both resolve to the shortName domainName path. No
                // payload table is registered for companies.
                fieldAttributeMap.TryAdd(this.GetType(), new Dictionary<string, string>()
                {                   {  "domainName", "providers.shortName.domainName" },
                    {  "connectName", "providers.connectName" },
                     {  "fullNameColumn", "providers.primaryContacts.fullName" },
                     {  "associatedEntities", "providers.associatedEntitiesCount" },
                   { "name", "providers.shortName.domainName" },
                   {  "companyId", "providers.shortName.id" }});


            }

            // Registers the empty search-field list, as every other subclass here does.
            if (!globalSearchFieldListMap.ContainsKey(this.GetType()))
            {
                globalSearchFieldListMap.Add(this.GetType(), new List<string>());
            }
           
        }

        

    }
    #endregion
}
