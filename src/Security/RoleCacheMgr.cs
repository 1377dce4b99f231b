/*
 * Adapts the shared cache manager base to roles. A lazily created singleton supplies the role
 * field map, fetches role properties from the CommServe for a user and optional IDs, and converts
 * between role messages, cached models, IDs and GET responses.
 */
using GALLANIX.Util.CommcellEntityCache.Helper;
using System.Collections.Generic;
using System.Linq;
using System;

using Models = GALLANIX.Util.CommcellEntityCache.Model;

namespace GALLANIX.Util.CommcellEntityCache.Security
{
    internal class RoleCacheMgr : CacheMgrBase<SecurityMsg.Role, Models.Role>
    {
        private static object lockObj = new object();
        private static RoleCacheMgr _roleMgr = null;
        public static RoleCacheMgr Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids taking the lock once the instance
                // exists, and the inner test stops two racing threads from each creating one.
                if (_roleMgr == null)
                {
                    lock (lockObj)
                    {
                        if (_roleMgr == null)
                        {
                            _roleMgr = new RoleCacheMgr();
                        }
                    }
                }
                return _roleMgr;
            }
        }

        RoleCacheMgr() : base("Role", CacheType.ROLE, CvEntitiesMsg.EntityType.ROLE)
        {
            this.fieldMap = new RoleFieldMap();
        }

        #region Base Overrides
        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            // Entity IDs are converted to unsigned values for the request, and a null ID list is
            // passed on as null.
            return CommservReqHelper.Instance.GetRolesFromCommserver(this.primaryCacheType, _userId, _entityIds?.Select(Convert.ToUInt32).ToList());
        }

        internal override List<SecurityMsg.Role> GetEntityListFromResponse(CSMessageBase response)
        {
            // A response of any other type makes the as-cast yield null, so reading roleProperties
            // would throw NullReferenceException.
            return (response as SecurityMsg.GetRolesPropertiesResponse).roleProperties;
        }

        internal override int GetIDFromEntity(SecurityMsg.Role entity)
        {
            return (int)entity.role.roleId;
        }

        internal override SecurityMsg.Role GetEntityFromModel(Models.Role model)
        {
            return model.roleProperties;
        }

        internal override ProcessingInfoBase CreateGETResponse(List<SecurityMsg.Role> cacheResponse, int cacheRetCount)
        {
            return new SecurityMsg.GetRolesPropertiesResponse() { filterQueryCount = cacheRetCount, roleProperties = cacheResponse };
        }
        #endregion
    }
}
