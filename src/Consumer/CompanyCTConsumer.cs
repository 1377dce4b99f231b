/*
 * Routes Company change tracking messages to the company cache for UPDATE, DELETE and UPDATE_ALL;
 * ADD still uses the database associations.
 */
using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Company;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process company CT ActiveMQ messages
    /// </summary>
    internal class CompanyCTConsumer : CTConsumer
    {
        public CompanyCTConsumer() : base("Company")
        {
            targetEntityType = CvEntitiesMsg.EntityType.Company;
        }

        /// <summary>
        /// Returns a fresh single-item list on every call.
        /// </summary>
        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                CompanyCacheMgr.Instance
            };
        }
    }
}
