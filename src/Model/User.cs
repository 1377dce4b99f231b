/*
 * Cached user document holding one UserInfo record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class User : Base
    {
        public UserInfo users { get; set; }
    }
}
