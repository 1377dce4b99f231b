// Stand-in for the product's message queue client library (GALLANIX.MQ.Base): a real subscription
// on the ActiveMQ broker, through its MQTT connector with the MQTTnet client. The connection string
// names the broker, e.g. mqtt://localhost:1883.
using System;
using MQTTnet;
using MQTTnet.Formatter;

namespace GALLANIX.MQ.Base
{
    public abstract class ActiveMQSubscriber
    {
        /// <summary>Raised with the text of each message received.</summary>
        public event Action<string> OnMessageReceived;

        protected void RaiseMessageReceived(string message)
        {
            OnMessageReceived?.Invoke(message);
        }
    }

    public class TopicSubscriber : ActiveMQSubscriber
    {
        private readonly IMqttClient client;

        /// <summary>
        /// Connects and subscribes to the topic; throws when the broker cannot be reached.
        /// </summary>
        public TopicSubscriber(string topicName, string connectionString, string consumerName)
        {
            var broker = new Uri(connectionString);
            var factory = new MqttClientFactory();
            client = factory.CreateMqttClient();
            client.ApplicationMessageReceivedAsync += e =>
            {
                RaiseMessageReceived(e.ApplicationMessage.ConvertPayloadToString());
                return System.Threading.Tasks.Task.CompletedTask;
            };

            MqttClientOptions options = new MqttClientOptionsBuilder()
                .WithTcpServer(broker.Host, broker.Port > 0 ? broker.Port : 1883)
                .WithProtocolVersion(MqttProtocolVersion.V311)
                .WithClientId(consumerName)
                .WithCleanSession()
                .Build();
            MqttClientConnectResult connected = client.ConnectAsync(options).GetAwaiter().GetResult();
            if (connected.ResultCode != MqttClientConnectResultCode.Success)
            {
                throw new InvalidOperationException($"Broker {connectionString} refused the connection: {connected.ResultCode}");
            }

            // The broker's MQTT topics separate their levels with '/' where its own names use '.'.
            client.SubscribeAsync(factory.CreateSubscribeOptionsBuilder().WithTopicFilter(topicName.Replace('.', '/')).Build())
                .GetAwaiter().GetResult();
        }
    }
}
