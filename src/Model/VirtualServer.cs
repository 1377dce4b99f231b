/*
 * Cached virtual server document holding one VSPseudoClientInfo record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class VirtualServer : Base
    {
        public VSPseudoClientInfo VSPseudoClientsList { get; set; }
    }
}
