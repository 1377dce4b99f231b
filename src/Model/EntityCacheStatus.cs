/*
 * Holds an entity name and its last UTC sync time, keyed by a Mongo ObjectId instead of Base's
 * integer id.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    public class EntityCacheStatus
    {
        [BsonId]
        public ObjectId _id { get; set; }
        public string entityName { get; set; }
        public int lastSyncTimeUTC { get; set; }
    }
}
