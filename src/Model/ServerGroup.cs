/*
 * Cached server group document; AppMsg.ServerGroup is written out because a bare ServerGroup means
 * this class.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class ServerGroup : Base
    {
        public AppMsg.ServerGroup groups { get; set; }
    }
}
