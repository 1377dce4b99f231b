using AppMgrCppSharp;
using GALLANIX.MQ.Base;
using GALLANIX.WebServer.Services;
using System ;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// A class that sets up an EntityChangeTracking Consumer that inits MQ subscriber object to subscribe to entity change msgs
    /// processes the entities in the msg and routes it to the right entity cache
    /// </summary>
    public class CTSubscriber : CacheBase
    {
        // Topic name for the change tracking event queue broker address-<ServerTypeId>
        const string topicName = "VirtualTopic.EntityChange";

        
        // Private properties
        /// <summary>
        /// Active MQ subscriber class to recieve msgs from MQ/ comm server
        /// </summary>
        private GALLANIX.MQ.Base.ActiveMQSubscriber subscriber;

        /// <summary>
        /// List of available CT consumers
        /// </summary>
        private List<CTConsumer> consumerList;

        /// <summary>
        /// Connection string for the broker on the CS to recieve messages from
        /// </summary>
        private string connStr;


        // Constructor
        public CTSubscriber(string _connStr)
        {
            // The consumer list is fixed here; a new entity type needs its consumer added to this
            // list as well as a subclass.
            this.connStr = _connStr;

            //List of consumers that will process the CT messages
            consumerList = new List<CTConsumer>
            {
                new ClientCTConsumer(),
                new SubclientCTConsumer(),
                new UserCTConsumer(),
                new UserGroupCTConsumer(),
                new RoleCTConsumer(),
                new CompanyCTConsumer (),
                new ClientGroupCTConsumer(),
                new PlanCTConsumer()
            };
        }



        // Private methods
        /// <summary>
        /// Sets up an active MQ subscriber to subscribe to CT messages on a specific topic
        /// </summary>
        /// <returns>Connection status</returns>
        internal bool Setup()
        {
            CacheLogger.Write(Severity.sWARN, "Setting up MQ subscriber(CTSubscriber) to track entity changes");

            try
            {
                string hostName = string.Empty;
                
                //Fetch client host-name ot build topic name
                CVClientCppSharp.getLocalNetHostName(ref hostName);
                
                // Falls back to the topic name when the host name is empty, so the consumer name
                // stays well-formed.
                string topicClient = string.IsNullOrEmpty(hostName) ? topicName : hostName;

                // Generate unique consumer name based on client process id to avoid processing msgs multiple times
                string consumerName = $"Consumer.{topicClient}.{Process.GetCurrentProcess().Id}.{topicName}";

                CacheLogger.Write(Severity.sWARN, $"Entity change tracking consumer info. topic: [{topicName}]; consumer: [{consumerName}]; client: [{topicClient}]");

                this.subscriber = new TopicSubscriber(topicName, this.connStr, consumerName);
                // The handler is attached after the subscriber is built; messages that arrive
                // before that are not seen by this class.
                this.subscriber.OnMessageReceived += CT_OnMessageReceived;
             }
            catch (Exception ex)
            {
                // Cleared so a failed setup leaves no half-built subscriber behind; the caller
                // retries.
                this.subscriber = null;
                CacheLogger.Write(Severity.sERROR, $"Failed to setup CTSubscriber. Exception : {ex.ToString()}");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Call back method that processes CT messages from MQ and deserializes it to <see cref="ApiMsg.EntityChangeTrackingEvent"/>
        /// message type and processes it further.
        /// </summary>
        /// <param name="message">A string type CT msg from MQ</param>
        internal void CT_OnMessageReceived(String message)
        {
            CacheLogger.Write(Severity.sDEBUG, $"Received ActiveMQ message. msg: [{message}]");

            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    var entityChangeTrackingEvent = new ApiMsg.EntityChangeTrackingEvent();
                    // Decodes into a new object, so the null check below never fails; decode
                    // errors land in the catch.
                    XmlManagedMsg.XMLDecoder.ReadXml(message, entityChangeTrackingEvent);

                    if (entityChangeTrackingEvent != null)
                    {
                        ProcessMessageReceived(entityChangeTrackingEvent);
                    }
                    else
                    {
                        CacheLogger.Write(Severity.sWARN, "Failed to serialize message for entity change tracking. Skipping");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the message is dropped, so one bad message does
                    // not stop the subscription.
                    CacheLogger.Write(Severity.sERROR, "Failed to process entity change tracking message. Exception : " + ex.ToString());
                }
            }
            else
            {
                CacheLogger.Write(Severity.sWARN, "Received invalid entity change tracking event from ActiveMQ. Skipping.");
            }
        }


        /// <summary>
        /// Processes CT message <see cref="ApiMsg.EntityChangeTrackingEvent"/> by determining its entity type and operation type
        /// and goes further to redirect it to the right internal entity cache for processing <see cref="CTConsumer"/>
        /// </summary>
        /// <param name="ctMessage">A entity change tracking message of type <see cref="ApiMsg.EntityChangeTrackingEvent"/></param>
        private void ProcessMessageReceived(ApiMsg.EntityChangeTrackingEvent ctMessage)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // A message needs either a positive type and id or a non-empty entity list; anything
            // else is logged and ignored.
            if ( (ctMessage?.entityType > 0 && ctMessage?.entityId > 0) ||
                (ctMessage?.entities?.Count > 0) )
            {
                if(ctMessage?.entityType > 0)
                {
                    if(ctMessage?.entityId > 0)
                    {
                        CacheLogger.Write(Severity.sINFO, 
                                                $@"Processing Entity change tracking message. Operation: [{System.Enum.GetName(typeof(CommonMsg.OperationType), ctMessage.operation)}];" +
                                                $@" entityType : [{System.Enum.GetName(typeof(CvEntitiesMsg.EntityType), ctMessage.entityType)}]; entityId : [{ctMessage.entityId}]");
                    }
                }

                if (ctMessage?.entities?.Count > 0)
                {
                    
                    CacheLogger.Write(Severity.sINFO, 
                                            $@"Processing Entity change tracking message. Operation: [{System.Enum.GetName(typeof(CommonMsg.OperationType), ctMessage.operation)}];" +
                                            $@" entity count : [{ctMessage.entities.Count}]");
                }

                // Parallely process CT msgs for cache entities
                Parallel.ForEach(this.consumerList, (consumer) =>
                {
                    consumer.ProcessMessage(ctMessage);
                });
                

                CacheLogger.Write(Severity.sDEBUG, $"Completed processing ActiveMQ message. Operation: [{System.Enum.GetName(typeof(CommonMsg.OperationType), ctMessage.operation)}]");
            }
            else
            {
                CacheLogger.Write(Severity.sWARN, "Failed to process ActiveMQ message. Error: [Missing/Invalid information]");
            }

            // Reached even when the check above fails, so a null message throws here; the caller's
            // catch logs it.
            CacheLogger.Write(Severity.sWARN, $@"Cache Query Processed. userId : [{ctMessage.userId}]; operation : [{System.Enum.GetName(typeof(CommonMsg.OperationType), ctMessage.operation)}];" +
                                                                            $@" Time Elapsed : {sw.ElapsedMilliseconds} ms");

            // Written to both the cache log and the general log.
            this.Logger.Write(Severity.sWARN, $@"Cache Query Processed. userId : [{ctMessage.userId}]; operation : [{System.Enum.GetName(typeof(CommonMsg.OperationType), ctMessage.operation)}];" +
                                                                            $@" Time Elapsed : {sw.ElapsedMilliseconds} ms");
        }

    }
}
