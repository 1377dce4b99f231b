/*
 * Cached server document holding one ClientInfo record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class Server : Base
    {
        public ClientInfo clientProperties { get; set; }
    }
}
