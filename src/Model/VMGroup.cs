/*
 * Cached VM group document holding one SubClientInfo record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class VMGroup : Base
    {
        public SubClientInfo subClientProperties { get; set; }
    }
}
