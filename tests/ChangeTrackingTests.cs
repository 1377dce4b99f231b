using System;
using System.Collections.Generic;
using System.Diagnostics;
using ApiMsg;
using AppMsg;
using CommonMsg;
using CvEntitiesMsg;
using GALLANIX.Util.CommcellEntityCache;
using GALLANIX.Util.CommcellEntityCache.Query;
using Microsoft.Extensions.Primitives;
using MQTTnet;
using MQTTnet.Formatter;
using Xunit;

namespace CommcellEntityCache.Tests
{
    /// <summary>
    /// Change tracking events published on the broker's VirtualTopic.EntityChange topic.
    /// </summary>
    [Collection(nameof(CacheHost))]
    public class ChangeTrackingTests
    {
        private readonly CacheHost host;

        public ChangeTrackingTests(CacheHost host)
        {
            this.host = host;
        }

        private void Publish(string text)
        {
            var broker = new Uri(host.CentralServer.CT_GetMQConnectionString(0).connectionString);
            using IMqttClient client = new MqttClientFactory().CreateMqttClient();
            client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(broker.Host, broker.Port).WithProtocolVersion(MqttProtocolVersion.V311).Build()).Wait();
            // No quality-of-service level is set, so the builder's default applies.
            client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("VirtualTopic/EntityChange").WithPayload(text).Build()).Wait();
            client.DisconnectAsync().Wait();
        }

        private static string Event(OperationType operation, int clientId)
        {
            // The event is encoded with the same XML encoder the module's message library
            // provides, so the cache sees the format it expects.
            return XmlManagedMsg.XMLEncoder.encode(new EntityChangeTrackingEvent
            {
                operation = operation,
                userId = 1,
                entities = new List<GenericEntity> { new GenericEntity { entityType = (int)EntityType.CLIENT, entityId = clientId } }
            });
        }

        private bool ServerCached(int clientId)
        {
            // An empty filter and no other query parameters.
            var req = new QueryParser(StringValues.Empty, null, null, null, null, null, null, null).Build();
            // The cast throws InvalidCastException if the processor answers with a different
            // response type, such as an error response.
            return ((GetClientPropertiesResponse)CacheReqProcessor.Instance.ProcessGETEntityReq(CacheType.SERVER, host.AdminUserId, req))
                .clientProperties.Exists(c => c.client.clientEntity.clientId == clientId);
        }

        /// <summary>
        /// Publishes the event, again each second while it has not taken effect (the module may
        /// still be subscribing), for up to 30 seconds.
        /// </summary>
        private bool PublishUntil(string text, Func<bool> applied)
        {
            // Each round publishes and then waits up to one second, so about 30 publishes at most;
            // republishing DELETE is harmless because the condition stays true once the server is
            // gone.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30);)
            {
                Publish(text);
                if (CacheHost.WaitFor(applied, 1))
                {
                    return true;
                }
            }
            return false;
        }

        [Fact]
        public void EventsFromTheBrokerReachTheCachesAndBadMessagesAreSkipped()
        {
            try
            {
                // After this succeeds the module is known to be subscribed, so the messages below
                // are published once without retry.
                Assert.True(PublishUntil(Event(OperationType.DELETE, 101), () => !ServerCached(101)), "DELETE of server 101 did not arrive");

                // Text that is not XML, and then an empty payload, are both sent before the real
                // event.
                Publish("not a change tracking event");
                Publish("");
                // If either bad message had stopped the listener, this ADD would never be applied
                // and the wait below would fail.
                Publish(Event(OperationType.ADD, 101));

                Assert.True(CacheHost.WaitFor(() => ServerCached(101), 10), "ADD of server 101 after the bad messages did not arrive");
            }
            finally
            {
                // Puts server 101 back even when an assertion fails partway.
                host.Restore();
            }
        }
    }
}
