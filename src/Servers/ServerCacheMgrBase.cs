/*
 * Adapts the generic cache manager to client records, storing Server models that hold ClientInfo
 * and keying each entity by its client ID. Data is fetched from the CommServe through
 * CommservReqHelper, and cached results are returned wrapped in a GetClientPropertiesResponse
 * together with the filtered count. BuildBaseFilter limits each user's queries to the client IDs
 * they may see, and it applies an application rule to every cache type except SERVER. The shown
 * subclasses pass only a display name and a cache type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
namespace GALLANIX.Util.CommcellEntityCache.Servers
{
    /// <summary>
    /// Base entity manager class for server caches
    /// </summary>
    internal class ServerCacheMgrBase : CacheMgrBase<AppMsg.ClientInfo, Server>
    {
        public ServerCacheMgrBase(string _cacheName, CacheType _cacheType, CvEntitiesMsg.EntityType _entityType) : base(_cacheName, _cacheType, _entityType)
        {
            // The field map is set after the base constructor runs, so base-class code that uses
            // fieldMap must not run during construction.
            fieldMap = new ServerFieldMap();
        }

        internal override ProcessingInfoBase CreateGETResponse(List<AppMsg.ClientInfo> cacheResponse, int cacheRetCount)
        {
            return new AppMsg.GetClientPropertiesResponse()
            {
                filterQueryCount = cacheRetCount,
                clientProperties = cacheResponse
            };
        }

        internal override AppMsg.ClientInfo GetEntityFromModel(Server model)
        {
            return model.clientProperties;
        }

        internal override List<AppMsg.ClientInfo> GetEntityListFromResponse(CSMessageBase response)
        {
            // This expects a GetClientPropertiesResponse; any other response type makes the cast
            // return null, and reading clientProperties then throws.
            return (response as AppMsg.GetClientPropertiesResponse).clientProperties;
        }

        internal override int GetIDFromEntity(AppMsg.ClientInfo entity)
        {
            return entity.client.clientEntity.clientId;
        }

        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            // The request uses this manager's primaryCacheType, so the cacheType argument is not
            // passed on; a null _entityIds list is forwarded unchanged.
            return CommservReqHelper.Instance.GetClientsFromCommserver(primaryCacheType, _userId, _entityIds);
        }

        internal override void BuildBaseFilter(UserEntityMap userEntityMap, out FilterDefinition<Server> baseFilter)
        {
            // The filter starts as match-all, so users with canViewAll see every cached server.
            baseFilter = Builders<Server>.Filter.Where(_ => true);
            if (!userEntityMap.canViewAll)
            {
                List<int> visibleClientIds = new List<int>();
                //Adding entity IDs of all servers
                if (primaryCacheType == CacheType.SERVER)
                {
                    // Distinct collapses repeated entries for the same client, for example one
                    // entry per application on that client.
                    visibleClientIds.AddRange(userEntityMap.visibleEntities.Where(c => c._type_ == primaryEntityType)
                                             .Select(c => c.clientId).Distinct().ToList());
                }
                else//Adding entity IDs of fs servers
                {
                    // The FS application IDs are requested on every filter build for the
                    // non-SERVER caches.
                    List<int> fsAppIds = CommservReqHelper.Instance.GetFSAppIds();
                    // Example: visible entries (client 5, app 0), (client 5, app in fsAppIds) and
                    // (client 7, app not in the list) yield [5].
                    visibleClientIds.AddRange(userEntityMap.visibleEntities.Where(c => c._type_ == primaryEntityType && (c.applicationId == 0 //To handle BMR and mysql
                                                                                                                         || fsAppIds.Contains(c.applicationId)))
                                                                                                                         .Select(c => c.clientId).Distinct().ToList());

                }

                // If the user has no matching visible entities, the list is empty and the filter
                // matches no servers.
                baseFilter = Builders<Server>.Filter.Where(x => visibleClientIds.Contains(x.clientProperties.client.clientEntity.clientId));
            }
        }
    }
}
