/*
 * Cached VM document holding one VMStatusInfo record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class VM : Base
    {
        public VMStatusInfo vmStatusInfoList { get; set; }
    }
}
