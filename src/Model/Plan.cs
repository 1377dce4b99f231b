/*
 * Cached plan document holding one PlanSummary record under Base's id.
 */
using ApiMsg;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    internal class Plan : Base
    {
        public PlanSummary plans { get; set; }
    }
}
