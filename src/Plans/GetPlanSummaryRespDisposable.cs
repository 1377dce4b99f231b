/*
 * Holds a plan summary response whose reference Dispose sets back to null.
 */
using System;

namespace GALLANIX.Util.CommcellEntityCache.Plans
{
    class GetPlanSummaryRespDisposable : IDisposable
    {
        public ApiMsg.GetPlanSummaryResp planListResp;
        public void Dispose()
        {
            planListResp = null;
        }
    }

}
