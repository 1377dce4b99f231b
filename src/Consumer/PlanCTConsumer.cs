/*
 * Routes Plan change tracking messages to the plan cache; ADD instead adds to the caches the
 * database associates with each plan.
 */
using GALLANIX.Util.CommcellEntityCache.Plans;
using System.Collections.Generic;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process Plan CT ActiveMQ messages
    /// </summary>
    internal class PlanCTConsumer : CTConsumer
    {
        public PlanCTConsumer() : base("Plan")
        {
            // Set here so that ProcessMessage keeps only Plan entities.
            targetEntityType = CvEntitiesMsg.EntityType.Plan;
        }

        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                PlanCacheMgr.Instance
            };
        }
    }
}
