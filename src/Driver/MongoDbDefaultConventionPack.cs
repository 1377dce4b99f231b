/*
 * Builds a fixed set of BSON serialization conventions and exposes one shared instance. These
 * conventions decide how class maps find members, the id, extra elements and creator parameters
 * when documents are mapped to objects. The conventions are applied in the order they are added.
 */
using MongoDB.Bson.Serialization.Conventions;
using System.Collections.Generic;

namespace GALLANIX.Util.CommcellEntityCache.Driver
{
    class MongoDbDefaultConventionPack : IConventionPack
    {
        private static readonly IConventionPack __defaultConventionPack = new MongoDbDefaultConventionPack();

        public static IConventionPack Instance { get { return __defaultConventionPack; } }

        private readonly IEnumerable<IConvention> _conventions;

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoDbDefaultConventionPack" /> class.
        /// </summary>
        private MongoDbDefaultConventionPack()
        {
            var conventions = new List<IConvention>();
            conventions.Add(new ReadWriteMemberFinderConvention());
            // Only a member literally named "_id" is taken as the document id.
            conventions.Add(new NamedIdMemberConvention(new string[] { "_id" }));
            conventions.Add(new NamedExtraElementsMemberConvention(new string[] { "ExtraElements" }));
            // Passing false means unknown elements are not silently dropped. They go into a member
            // named ExtraElements if one exists, or deserialization fails if it does not.
            conventions.Add(new IgnoreExtraElementsConvention(false));
            conventions.Add(new ImmutableTypeClassMapConvention());
            conventions.Add(new NamedParameterCreatorMapConvention());
            // Lets string ids stored as ObjectId get generated values when they are left empty.
            conventions.Add(new StringObjectIdIdGeneratorConvention());
            conventions.Add(new LookupIdGeneratorConvention());
            _conventions = conventions;
        }

        /// <summary>
        /// Gets the conventions.
        /// </summary>
        /// <value>
        /// The conventions.
        /// </value>
        public IEnumerable<IConvention> Conventions
        {
            get { return _conventions; }
        }
    }
}
