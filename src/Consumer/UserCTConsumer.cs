using System.Collections.Generic;
using GALLANIX.Util.CommcellEntityCache.Security;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// CT Consumer object to process User CT ActiveMQ messages.
    /// Responds to CT requests to user by invoking Cache management routines <see cref="UserCacheMgr"/>
    /// </summary>
    internal class UserCTConsumer : CTConsumer
    {
        public UserCTConsumer() : base("User")
        {
            // Filters messages to user entities only.
            targetEntityType = CvEntitiesMsg.EntityType.user;
        }

        /// <summary>
        /// UPDATE, DELETE and UPDATE_ALL for users reach only the user cache.
        /// </summary>
        internal override List<CacheMgr> GetTargetCaches()
        {
            return new List<CacheMgr>
            {
                UserCacheMgr.Instance
            };
        }
    }
}
