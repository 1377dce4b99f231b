/*
 * Cached device document holding one LapTopClientInfo record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class Device : Base
    {
        public LapTopClientInfo clientsFileSystem { get; set; }
    }
}
