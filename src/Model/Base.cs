/*
 * Base for cached entity documents: a Mongo integer _id plus an integer creation stamp.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal abstract class Base
    {
        [BsonId]
        public int _id { get; set; }
        public int created_at { get; set; }
    }
}
