/*
 * Provides the user-group-specific steps for the generic cache manager base. It fetches groups
 * through CommservReqHelper and takes the group list and each group's ID from the response. It
 * also unwraps the cached model and wraps cached results in a GetUserGroupPropertiesResponse. One
 * instance is shared through Instance, and the constructor installs UserGroupFieldMap.
 * BuildBaseFilter is not overridden here.
 */
using System;
using System.Collections.Generic;
using GALLANIX.WebServer.Services;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Plans;
using AppMsg;
using ApiMsg;
using GALLANIX.Util.CommcellEntityCache.Query;
using MongoDB.Driver;
using GALLANIX.Util.CommcellEntityCache.Helper;
using EntityType = CvEntitiesMsg.EntityType;
using MongoDB.Bson;
using System.Dynamic;

namespace GALLANIX.Util.CommcellEntityCache.Security
{
    class UserGroupCacheMgr : CacheMgrBase<GroupInfo,GALLANIX.Util.CommcellEntityCache.Model.UserGroup>
    {
        #region static variables
        static object lockObj = new object();
        static UserGroupCacheMgr? _userGroupMgr = null;
        #endregion

        #region Properties
        /// <summary>
        /// The instance is created on first use, and the re-check inside the lock keeps concurrent
        /// first callers from creating two.
        /// </summary>
        public static UserGroupCacheMgr Instance
        {
            get
            {
                if (_userGroupMgr == null)
                {
                    lock (lockObj)
                    {
                        if (_userGroupMgr == null)
                        {
                            _userGroupMgr = new UserGroupCacheMgr();
                        }
                    }
                }
                return _userGroupMgr;
            }
        }
        #endregion

        #region Constructor
        UserGroupCacheMgr() : base("User Group", CacheType.USERGROUP, EntityType.UserGroup)
        {
            this.fieldMap = new UserGroupFieldMap();
        }
        #endregion

        #region Abstact method implementation

        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, Int32 _userId, List<Int32>? _entityIds = null)
        {
            // Forwards primaryCacheType, not the cacheType argument, together with the optional
            // group IDs.
            return CommservReqHelper.Instance.GetUserGroupsFromCommserver(primaryCacheType, _userId,_entityIds);
        }
        internal override List<GroupInfo> GetEntityListFromResponse(CSMessageBase response)
        {
            // Expects a GetUserGroupPropertiesResponse and returns its userGroups list.
            return (response as GetUserGroupPropertiesResponse)!.userGroups!;
        }
        internal override int GetIDFromEntity(GroupInfo entity)
        {
            return entity.userGroupEntity!.userGroupId;
        }

        internal override GroupInfo GetEntityFromModel(Model.UserGroup model)
        {
            return model.userGroups!;
        }

        /// <summary>
        /// filterQueryCount takes the caller's count, not the length of the list passed in.
        /// </summary>
        internal override ProcessingInfoBase CreateGETResponse(List<GroupInfo> cacheResponse, int cacheRetCount)
        {
            var response = new GetUserGroupPropertiesResponse()
            {
                filterQueryCount = cacheRetCount,
                userGroups = cacheResponse
            };
            return response;
        }
        #endregion



    }
}
