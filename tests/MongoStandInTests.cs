using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AppMsg;
using CvEntitiesMsg;
using GALLANIX.Util.CommcellEntityCache.DB;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Xunit;
using Server = GALLANIX.Util.CommcellEntityCache.Model.Server;

namespace CommcellEntityCache.Tests
{
    /// <summary>
    /// The MongoDB stand-in as the module's driver uses it.
    /// </summary>
    [Collection(nameof(CacheHost))]
    public class MongoStandInTests
    {
        private readonly IMongoDatabase db = new EntityDBAccess().DB;

        [Fact]
        public void SetupMakesTheCollectionsAndIndexesAndDropsTheDeprecatedOnes()
        {
            db.CreateCollection("Job");

            Assert.True(new EntityDBAccess().Setup());

            List<string> names = db.ListCollectionNames().ToList();
            Assert.Empty(Collection.GetAllCollectionNames().Except(names));
            Assert.DoesNotContain("Job", names);
            var serverIndexes = db.GetCollection<BsonDocument>("Server").Indexes.List().ToList().Select(i => i["key"].AsBsonDocument.Names.Single());
            Assert.Equal(new[] { "_id", "clientProperties.client.clientEntity.clientId", "clientProperties.client.clientEntity.clientName",
                "clientProperties.client.clientEntity.displayName" }, serverIndexes.OrderBy(n => n));
            Assert.True(EntityDBAccess.IsDBAlive());
        }

        [Fact]
        public void ServerDocumentGoesThroughEveryOperationTheCacheUses()
        {
            IMongoCollection<Server> servers = db.GetCollection<Server>("StandInCheck");
            servers.DeleteMany(_ => true);
            var server = new Server
            {
                _id = 7,
                clientProperties = new ClientInfo
                {
                    client = new ClientDetail { clientEntity = new ClientEntity { clientId = 7, displayName = "srv7", entityInfo = new EntityBaseInfo { companyId = 11 } } },
                    clientGroups = new List<ClientGroupEntity> { new ClientGroupEntity { clientGroupId = 1, clientGroupName = "a" }, new ClientGroupEntity { clientGroupId = 2, clientGroupName = "b" } }
                }
            };

            servers.ReplaceOne(s => s._id == 7, server, new ReplaceOptions { IsUpsert = true });
            Assert.Equal(server.ToBsonDocument(), servers.Find(s => s._id == 7).Single().ToBsonDocument());

            var byName = Builders<Server>.Filter.Regex("clientProperties.client.clientEntity.displayName", new BsonRegularExpression(new Regex("SRV", RegexOptions.IgnoreCase)));
            Assert.Equal(1, servers.CountDocuments(byName));
            var groups = servers.Aggregate().Match(byName)
                .Group(new BsonDocument { { "_id", "$clientProperties.client.clientEntity.entityInfo.companyId" }, { "count", new BsonDocument("$sum", 1) } }).ToList();
            Assert.Equal(new BsonDocument { { "_id", 11 }, { "count", 1 } }, groups.Single());

            Assert.Equal(1, servers.UpdateMany(byName, Builders<Server>.Update.Set("clientProperties.client.clientEntity.displayName", "srv7-new")).ModifiedCount);
            servers.UpdateMany(Builders<Server>.Filter.ElemMatch(s => s.clientProperties.clientGroups, g => g.clientGroupId == 2),
                Builders<Server>.Update.Set(s => s.clientProperties.clientGroups.FirstMatchingElement().clientGroupName, "b-new"));
            servers.UpdateMany(_ => true, Builders<Server>.Update.PullFilter(s => s.clientProperties.clientGroups, g => new[] { 1 }.Contains(g.clientGroupId)));

            ClientInfo stored = servers.Find(s => s._id == 7).Single().clientProperties;
            Assert.Equal("srv7-new", stored.client.clientEntity.displayName);
            Assert.Equal("b-new", stored.clientGroups.Single().clientGroupName);

            Assert.Equal(1, servers.DeleteOne(s => s._id == 7).DeletedCount);
            Assert.Equal(0, servers.CountDocuments(_ => true));
        }
    }
}
