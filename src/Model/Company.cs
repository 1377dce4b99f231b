/*
 * Cached company document holding one UMDSProvider record under Base's id.
 */
using AppMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class Company : Base
    {
        public UMDSProvider providers { get; set; }
    }
}
