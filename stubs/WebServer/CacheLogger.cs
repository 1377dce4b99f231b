// Stand-in for the web server's cache logger: writes each line at or above a given level to the
// console.
using System;

namespace GALLANIX.WebServer.Services
{
    public class CacheLogger : ICVEntityCacheLoggerService
    {
        private readonly Severity lowestLevel;

        /// <param name="lowestLevel">The least important level that is still written.</param>
        public CacheLogger(Severity lowestLevel)
        {
            this.lowestLevel = lowestLevel;
        }

        public void Write(Severity severity, string message)
        {
            if (severity <= lowestLevel)
            {
                Console.WriteLine($"{DateTime.UtcNow:O} [{severity}] {message}");
            }
        }

        public void Write(Severity severity, string message, string method)
        {
            Write(severity, $"{method}: {message}");
        }

        public void Write(Severity severity, string message, string method, int line)
        {
            Write(severity, $"{method}({line}): {message}");
        }
    }
}
