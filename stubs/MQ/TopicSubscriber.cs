// Stand-in for the product's message queue client library (GALLANIX.MQ.Base).
using System;

namespace GALLANIX.MQ.Base
{
    public abstract class ActiveMQSubscriber
    {
        public event Action<string> OnMessageReceived;

        protected void RaiseMessageReceived(string message)
        {
            OnMessageReceived?.Invoke(message);
        }
    }

    public class TopicSubscriber : ActiveMQSubscriber
    {
        public TopicSubscriber(string topicName, string connectionString, string consumerName)
        {
        }
    }
}
