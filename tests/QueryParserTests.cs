/*
 * Checks that the query parameters given to QueryParser become the Mongo filter, sort, offset and
 * limit for the Server model. It does this by rendering the definitions to BSON and comparing them
 * with the expected documents.
 */
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Query;
using Microsoft.Extensions.Primitives;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Xunit;

namespace CommcellEntityCache.Tests
{
    [Collection(nameof(CacheHost))]
    public class QueryParserTests
    {
        [Fact]
        public void QueryParametersBecomeTheMongoQuery()
        {
            // The filter has the form field:operator:value and the sort has the form
            // field:direction; the two numbers become the offset and the limit.
            var req = new QueryParser(new StringValues("name:eq:srv1"), null, null, "name:-1", "2", "5", null, null).Build();
            QueryDefinition<Server> query = QueryBuilder<Server>.BuildQuery(req);

            var args = new RenderArgs<Server>(BsonSerializer.LookupSerializer<Server>(), BsonSerializer.SerializerRegistry);
            // The name field maps to the server's displayName path, and one eq condition still
            // comes back inside an $or.
            Assert.Equal(BsonDocument.Parse("{ '$or' : [{ 'clientProperties.client.clientEntity.displayName' : 'srv1' }] }"), query.filter.Render(args));
            Assert.Equal(BsonDocument.Parse("{ 'clientProperties.client.clientEntity.displayName' : -1 }"), query.sortDef.Render(args));
            Assert.Equal(2, query.offset);
            Assert.Equal(5, query.limit);
        }
    }
}
