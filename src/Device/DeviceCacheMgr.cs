/*
 * A single shared cache manager for laptop clients, which overrides the hooks of CacheMgrBase for
 * this entity kind. Records are fetched from CommServe and unpacked from a LapTopClientLstResp.
 * Each record is keyed by its subclient's client id and is taken back out of the stored
 * Model.Device. Cached results are wrapped in a new LapTopClientLstResp that carries the returned
 * count.
 */
using System.Collections.Generic;
using AppMsg;
using CvEntitiesMsg;
using XmlManagedMsg;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Model;

namespace GALLANIX.Util.CommcellEntityCache.Device
{
    class DeviceCacheMgr : CacheMgrBase<LapTopClientInfo, Model.Device>
    {
        private static object lockObj = new object();

        private static DeviceCacheMgr _deviceMgr = null;

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists. The
        /// inner check stops two threads that both saw null from each building an instance.
        /// </summary>
        public static DeviceCacheMgr Instance
        {
            get
            {
                if (null == _deviceMgr)
                {
                    lock (lockObj)
                    {
                        if (null == _deviceMgr)
                        {
                            _deviceMgr = new DeviceCacheMgr();
                        }
                    }
                }

                return _deviceMgr;
            }
        }


        /// <summary>
        /// "Device" matches the collection name mapped to CacheType.DEVICE. The field map is set
        /// only after the base constructor has run.
        /// </summary>
        private DeviceCacheMgr() : base("Device", CacheType.DEVICE, EntityType.LAPTOP_CLIENT)
        {
            fieldMap = new DeviceFieldMap();
        }

        internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
        {
            // The cacheType argument is ignored, and DEVICE is always requested.
            return CommservReqHelper.Instance.GetDevicesFromCommserver(CacheType.DEVICE, _userId, _entityIds);
        }

        internal override List<LapTopClientInfo> GetEntityListFromResponse(CSMessageBase response)
        {
            // The response must be a LapTopClientLstResp. The as-cast gives null for any other
            // type, and reading the list from it then throws NullReferenceException.
            return (response as LapTopClientLstResp).clientsFileSystem;
        }

        internal override int GetIDFromEntity(LapTopClientInfo entity)
        {
            // The cache key is the client id held on the subclient, so the entity's subClient must
            // not be null.
            return entity.subClient.clientId;
        }

        internal override LapTopClientInfo GetEntityFromModel(Model.Device model)
        {
            return model.clientsFileSystem;
        }

        internal override ProcessingInfoBase CreateGETResponse(List<LapTopClientInfo> cacheResponse, int cacheRetCount)
        {
            return new LapTopClientLstResp()
            {
                filterQueryCount = cacheRetCount,
                clientsFileSystem = cacheResponse
            };
        }
    }
}
