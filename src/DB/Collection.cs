/*
 * Maps each cache type to the name of the MongoDB collection that stores it, and keeps a separate
 * list of collection names no longer in use so that they can be found and removed. Lookup by type
 * never throws: NONE or any type missing from the map gives an empty string, which callers must
 * check for.
 */
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using CvEntitiesMsg;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization;

namespace GALLANIX.Util.CommcellEntityCache.DB
{
    public static class Collection
    {
        private static readonly Dictionary<CacheType, string> collDict = new Dictionary<CacheType, string>()
        {
            { CacheType.SERVER, "Server"},
            { CacheType.FSSERVER, "FSServer"},
            { CacheType.ARCHIVESERVER, "ArchiveServer"},
            { CacheType.EPICCLIENT, "EpicClient"},
            { CacheType.DEVICE, "Device"},
            { CacheType.USER, "User" },
            { CacheType.USERGROUP, "UserGroup"},
            { CacheType.ROLE, "Role"},
            { CacheType.COMPANY, "Company"},
            { CacheType.PLAN, "Plan"},
            { CacheType.SERVERGROUP, "ServerGroup"},
            { CacheType.VM, "VM"},
            { CacheType.VMGROUP, "VMGroup"},
            { CacheType.HYPERVISOR, "Hypervisor"},
            { CacheType.K8_APP, "K8Application"},
            { CacheType.K8_APPGROUP, "K8ApplicationGrp"},
            { CacheType.K8_CLUSTER, "K8Cluster"}
        };

        private static readonly List<string> deprecatedCollections = new List<string>()
        {
            // Should add deprecated collection names here, so that they can be cleaned up
            "UserVMGroupsMap",
            "Job",
            "EntityCacheStatus"
        };

        public static List<string> GetAllCollectionNames()
        {
            // Gives only the current names from the map, in the dictionary's enumeration order;
            // the deprecated names are kept apart and are not included.
            return collDict.Select(c => c.Value).ToList();
        }

        public static List<string> GetAllDeprecatedCollectionNames()
        {
            // Hands back the shared list itself rather than a copy, so any change a caller makes
            // is seen by every later caller.
            return deprecatedCollections;
        }

        public static string GetCollectionName(CacheType cType)
        {
            string collectionName;
            // NONE is rejected before the map is searched. For example, CacheType.VM gives "VM",
            // while CacheType.NONE or a type with no entry gives the empty string.
            if (CacheType.NONE != cType && collDict.TryGetValue(cType, out collectionName))
            {
                return collectionName;
            }

            return string.Empty;
        }
    }
}
