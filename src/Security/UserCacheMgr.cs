/*
 * Provides the user-specific steps for the generic cache manager base. These steps fetch users
 * through CommservReqHelper, take the user list and each user's ID from the response, unwrap the
 * cached model, and wrap cached results in a GetUserPropertiesResponse. It also builds the filter
 * that limits a caller to the users they may see. One instance is shared through Instance, and the
 * constructor installs UserFieldMap as the field map the base uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    class UserCacheMgr : CacheMgrBase<UserInfo, GALLANIX.Util.CommcellEntityCache.Model.User>
    {
        #region static variables
        static object lockObj = new object();
        static UserCacheMgr? _userMgr = null;
        #endregion

        #region Properties
        /// <summary>
        /// The instance is created on first use. The second null check inside the lock keeps two
        /// threads that both saw null from each creating one.
        /// </summary>
        public static UserCacheMgr Instance
        {
            get
            {
                if (_userMgr == null)
                {
                    lock (lockObj)
                    {
                        if (_userMgr == null)
                        {
                            _userMgr = new UserCacheMgr();
                        }
                    }
                }
                return _userMgr;
            }
        }
        #endregion

        #region Constructor
        UserCacheMgr() : base("User", CacheType.USER, EntityType.User)
        {
            this.fieldMap = new UserFieldMap();
        }
        #endregion

        #region Abstact method implementation

        /// <summary>
        /// Passes primaryCacheType to the fetch helper, not the cacheType argument, along with the
        /// optional ID list.
        /// </summary>
        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, Int32 _userId, List<Int32>? _entityIds = null)
        {
            return CommservReqHelper.Instance.GetUsersFromCommserver(primaryCacheType, _userId,_entityIds);
        }
        internal override List<UserInfo> GetEntityListFromResponse(CSMessageBase response)
        {
            // Expects the response to be a GetUserPropertiesResponse and returns its users list.
            return (response as GetUserPropertiesResponse)!.users!;
        }
        internal override int GetIDFromEntity(UserInfo entity)
        {
            return entity.userEntity!.userId;
        }

        internal override UserInfo GetEntityFromModel(Model.User model)
        {
            return model.users!;
        }

        /// <summary>
        /// filterQueryCount carries the count passed in by the caller, which can differ from the
        /// number of users in the list.
        /// </summary>
        internal override ProcessingInfoBase CreateGETResponse(List<UserInfo> cacheResponse, int cacheRetCount)
        {
            var response = new GetUserPropertiesResponse()
            {
                filterQueryCount = cacheRetCount,
                users = cacheResponse
            };
            return response;
        }

        /// <summary>
        /// A caller who can view all gets a match-all filter. Any other caller gets an In filter on
        /// the ID field over the visible entities of this entity type plus their own user ID, with
        /// duplicates removed. For visible users 5 and 7 and user ID 7, the filter is In [5, 7].
        /// </summary>
        internal override void BuildBaseFilter(UserEntityMap userEntityMap, out FilterDefinition<GALLANIX.Util.CommcellEntityCache.Model.User>? baseFilter)
        {
            if (!userEntityMap.canViewAll)
            {
                var visibleEntitiesIds = userEntityMap.visibleEntities.Where(x => x._type_ == primaryEntityType)
                                    .Select(x => x.entityId).ToList();
                //adding userid to list, so user is not deleted from cache
                visibleEntitiesIds.Add(userEntityMap.userId);

                baseFilter = Builders<GALLANIX.Util.CommcellEntityCache.Model.User>.Filter.In(fieldMap.GetIDField(),
                                                                                 visibleEntitiesIds.Distinct().ToList()
                                                );
                return;
            }
            baseFilter = Builders<GALLANIX.Util.CommcellEntityCache.Model.User>.Filter.Where(_ => true);
        }
        #endregion

    }
}
