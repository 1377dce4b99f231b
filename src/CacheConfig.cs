using GALLANIX.WebServer.Handlers;

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// class to store and control on/off state of entity caching at runtime in memory - in RAM
    /// </summary>
    public class CacheConfig : CacheBase
    {
        /// <summary>
        /// Static, so one switch governs all cache instances in the process; caching starts off
        /// until EnableCaching runs.
        /// </summary>
        private static bool isCachingWorking = false; // default is to disable caching
        private static object lockObj = new object();

        // returns current state of caching working
        public static bool IsCachingEnabled()
        {
            return isCachingWorking;
        }

        // turns caching on
        public static void EnableCaching()
        {
            // The lock serializes the check and set so only the call that actually changes the
            // state writes the log line; repeated enables log nothing.
            lock (lockObj)
            {
                if (!isCachingWorking)
                {
                    isCachingWorking = true;
                    CacheLogger.Write(GALLANIX.WebServer.Services.Severity.Information, "Caching has been [Enabled]");
                }
            }
        }

        // turns caching off
        public static void DisableCaching()
        {
            lock (lockObj)
            {
                // Disabling an already disabled cache is a no-op and writes no log entry.
                if (isCachingWorking)
                {
                    isCachingWorking = false;
                    CacheLogger.Write(GALLANIX.WebServer.Services.Severity.Information, "Caching has been [Disabled]");
                }
            }
        }

    }
}
