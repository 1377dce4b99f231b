/*
 * Routes subclient change tracking messages to the VMGroup and K8 application group caches. Both
 * caches are updated concurrently for UPDATE, DELETE and UPDATE_ALL.
 */
using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Virtualization;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process subclient CT ActiveMQ messages
    /// </summary>
    public class SubclientCTConsumer : CTConsumer
    {
        public SubclientCTConsumer() : base("Subclient")
        {
            targetEntityType = CvEntitiesMsg.EntityType.subclientType;
        }

        /// <summary>
        /// Builds a new list on each call; both caches receive every subclient operation except
        /// ADD.
        /// </summary>
        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                VMGroupCacheMgr.Instance,
                K8ApplicationGrpCacheMgr.Instance
            };
        }
    }
}
