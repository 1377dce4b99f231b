// Stand-in for the native client library's wrapper: the local client id comes from the host's
// settings, the host name from the machine.
namespace AppMgrCppSharp
{
    public static class CVClientCppSharp
    {
        /// <summary>
        /// This machine's client id; set by the host from its settings.
        /// </summary>
        public static uint LocalClientId { get; set; }

        public static void GetLocalClientId(ref uint clientId)
        {
            clientId = LocalClientId;
        }

        public static void getLocalNetHostName(ref string hostName)
        {
            hostName = System.Net.Dns.GetHostName();
        }
    }
}
