using GALLANIX.WebServer.Services;

namespace GALLANIX.Util.CommcellEntityCache.Constants
{
    /// <summary>
    /// Log levels used by the entity cache's trace lines.
    /// </summary>
    public static class CommcellEntityCacheConst
    {
        public const Severity TRACE_DEBUG = Severity.Debug;
        public const Severity TRACE_INFO = Severity.Info;
    }
}

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// MongoDB connection status codes recorded in the central server; 0 is a healthy connection.
    /// </summary>
    public enum MessageCode
    {
        MONGO_DB_STATUS_ERR = 1,
        MONGO_DB_STATUS_UNKNOWN_ERR = 2
    }

    /// <summary>
    /// Ids of the central server's entity and attribute kinds that the cache reads its settings by.
    /// </summary>
    public static class DataAccess
    {
        public enum CvEntityType
        {
            CVEntityClient = 1
        }

        public enum CvEntityAttributeType
        {
            CVEntityClientAttrMongoDbConnectionStr = 1
        }
    }
}
