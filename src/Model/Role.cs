/*
 * Cached role document; SecurityMsg.Role is written out because a bare Role here means this class.
 */
using SecurityMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class Role : Base
    {
        public SecurityMsg.Role roleProperties { get; set; }
    }
}
