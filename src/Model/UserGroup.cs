/*
 * Cached user group document holding one GroupInfo record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class UserGroup : Base
    {
        public GroupInfo userGroups { get; set; }
    }
}
