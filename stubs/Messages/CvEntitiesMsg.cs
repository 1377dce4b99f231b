// Stand-in for the product's generated entity message library (CvEntitiesMsg): plain classes with
// the members the entity cache reads and writes.
using System.Collections.Generic;

namespace CvEntitiesMsg
{
    /// <summary>
    /// Entity kinds. Several names stand for one kind, so each alias carries the value of its kind.
    /// </summary>
    public enum EntityType
    {
        ET_UNKNOWN = 0,
        COMMCELL_ENTITY_TYPE = 1, ET_COMMCELL = COMMCELL_ENTITY_TYPE,
        CLIENT_ENTITY_TYPE = 2, CLIENT = CLIENT_ENTITY_TYPE, clientType = CLIENT_ENTITY_TYPE, ET_CLIENT = CLIENT_ENTITY_TYPE,
        EMDB_APP_TYPE_VSCLIENT = CLIENT_ENTITY_TYPE, VirtualServer = CLIENT_ENTITY_TYPE, LAPTOP_CLIENT = CLIENT_ENTITY_TYPE,
        APPTYPE_ENTITY_TYPE = 3,
        INSTANCE_ENTITY_TYPE = 4,
        BACKUPSET_ENTITY_TYPE = 5,
        SUBCLIENT_ENTITY_TYPE = 6, subclientType = SUBCLIENT_ENTITY_TYPE, EMDB_APP_TYPE_SUBCLIENT = SUBCLIENT_ENTITY_TYPE, APPGROUP = SUBCLIENT_ENTITY_TYPE,
        CLIENT_GROUP_ENTITY_TYPE = 7, CLIENT_GROUP = CLIENT_GROUP_ENTITY_TYPE, clientGroupType = CLIENT_GROUP_ENTITY_TYPE, ET_CLIENTGROUP = CLIENT_GROUP_ENTITY_TYPE,
        ET_USER = 8, User = ET_USER, user = ET_USER,
        ET_USERGROUP = 9, UserGroup = ET_USERGROUP, userGroup = ET_USERGROUP, group = ET_USERGROUP,
        ET_ROLE = 10, ROLE = ET_ROLE, commCellRoleType = ET_ROLE,
        ET_PLAN = 11, Plan = ET_PLAN, entityDomainPlan = ET_PLAN,
        ET_COMPANY = 12, Company = ET_COMPANY, company = ET_COMPANY,
        ET_RESOURCEPOOL = 13
    }

    public class GenericEntity
    {
        public EntityType _type_ { get; set; }
        public int entityType { get; set; }
        public int entityId { get; set; }
        public int clientId { get; set; }
        public int applicationId { get; set; }
        public int appGroupId { get; set; }
        public int subclientId { get; set; }
        public int userId { get; set; }
        public int userGroupId { get; set; }
        public int providerId { get; set; }
        public int clientGroupId { get; set; }
        public string clientGroupName { get; set; }
    }

    public class EntityBaseInfo
    {
        public int companyId { get; set; }
        public string companyName { get; set; }
        public int multiCommcellId { get; set; }
    }

    public class ClientEntity
    {
        public int clientId { get; set; }
        public string clientName { get; set; }
        public string displayName { get; set; }
        public string hostName { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
    }

    public class SubClientEntity
    {
        public int subclientId { get; set; }
        public string subclientName { get; set; }
        public int clientId { get; set; }
        public string clientName { get; set; }
        public string displayName { get; set; }
        public int applicationId { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
    }

    public class ClientGroupEntity
    {
        public int clientGroupId { get; set; }
        public string clientGroupName { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
    }

    public class UserEntity
    {
        public int userId { get; set; }
        public string userName { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
    }

    public class UserGroupEntity
    {
        public int userGroupId { get; set; }
        public string userGroupName { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
    }

    public class RoleEntity
    {
        public uint roleId { get; set; }
        public string roleName { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
    }

    public class PlanEntity
    {
        public int planId { get; set; }
        public string planName { get; set; }
        public string planSummary { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
    }

    public class ProviderEntity
    {
        public int providerId { get; set; }
    }

    public class IdaEntity
    {
        public int applicationId { get; set; }
        public string appName { get; set; }
    }

    public class LocaleEntity
    {
        public int localeId { get; set; }
    }

    public class Associations
    {
        public List<GenericEntity> entity { get; set; }
    }
}
