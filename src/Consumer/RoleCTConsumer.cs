/*
 * Routes commCellRoleType change tracking messages to the role cache for UPDATE, DELETE and
 * UPDATE_ALL.
 */
using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Security;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process Role CT ActiveMQ messages
    /// </summary>
    internal class RoleCTConsumer : CTConsumer
    {
        public RoleCTConsumer() : base("Role")
        {
            // Set after the base constructor runs, which only stores the name and logs it.
            targetEntityType = CvEntitiesMsg.EntityType.commCellRoleType;
        }

        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                RoleCacheMgr.Instance
            };
        }
    }
}
