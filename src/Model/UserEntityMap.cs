/*
 * Pairs a user id with a canViewAll flag and a list of visible GenericEntity records; it has no
 * Mongo id of its own.
 */
using CvEntitiesMsg;
using System.Collections.Generic;

namespace GALLANIX.Util.CommcellEntityCache.Model
{
    public class UserEntityMap
    {
        public int userId { get; set; }
        public bool canViewAll { get; set; }
        public List<GenericEntity> visibleEntities { get; set; }
    }
}
