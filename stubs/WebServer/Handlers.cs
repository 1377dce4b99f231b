// Stand-in for the web server's handler base: services come from the service provider that the
// host hands in.
using System;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Handlers
{
    public class CVWebHandlerBase
    {
        /// <summary>
        /// The host's service provider; set by the host before any handler is created.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }

        protected ICVEntityCacheLoggerService Logger => GetService<ICVEntityCacheLoggerService>();

        protected T GetService<T>()
        {
            return (T)ServiceProvider?.GetService(typeof(T));
        }
    }
}
