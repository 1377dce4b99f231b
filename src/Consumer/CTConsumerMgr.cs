using GALLANIX.WebServer.Services;
using System;
using System.Threading;

namespace GALLANIX.Util.CommcellEntityCache.Consumer
{
    /// <summary>
    /// A singleton class that initilizes the Change tracking consumer that listens to messages from MO
    /// and manages the lifecycle of the <see cref="CTSubscriber"/> CT consumer.
    /// </summary>
    public class CTConsumerMgr : CacheBase
    {
        /// <summary>
        /// Static, so one subscriber serves the whole process however many managers are created.
        /// </summary>
        private const string COMMCELL_ENTITY_CACHE = "CommcellEntityCacheModule";

        // Synchronization locks
        private static object consumerLock = new object();
        private static CTSubscriber ctSubscriber = null;


        public CTConsumerMgr()
        {
            CacheLogger.Write(Severity.sDEBUG, "Initialized CTConsumerMgr");
        }


        /// <summary>
        /// Sets up an MQ subscriber to recieve CT msgs from server using a synchronized lock
        /// </summary>
        /// <returns></returns>
        public bool Setup()
        {
            // Checked again inside the lock so that concurrent callers create only one subscriber,
            // while later calls skip the lock.
            if (ctSubscriber == null)
            {
                try
                {
                    lock (consumerLock)
                    {
                        if (ctSubscriber == null)
                        {
                            // Can block for a long time while holding the lock, because the
                            // connect loop below retries without end.
                            if (InitializeCTConsumer() == false)
                            {
                                // Clears a subscriber that was created but then failed.
                                ctSubscriber = null;
                                return false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CacheLogger.Write(Severity.sERROR, ex.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets up a CT subscriber by attempting to connect to the MQ using the connection string in DB and MQ provided by commserve
        /// Once connection is made, MQ consumers are instantiated for every entity type that has a backing cache
        /// </summary>
        /// <returns></returns>
        private bool InitializeCTConsumer()
        {
            ApiMsg.MQConnectionInfo connInfo = null;
            const int DEFAULT_DELAY_IN_SECONDS = 10;
            
            CacheLogger.Write(Severity.sWARN, "Calling stored proc [CT_GetMQConnectionString] to fetch default MQ server configuration for entity change tracking.");
            // The argument 0 is passed through as is.
            connInfo = ClientDBRef.CT_GetMQConnectionString(0);
            
            if (connInfo != null)
            {
                if (String.IsNullOrEmpty(connInfo.connectionString))
                {
                    CacheLogger.Write(Severity.sERROR, "Failed to fetch valid MQ connection string from stored proc [CT_GetMQConnectionString]");
                    return false;
                }

                CacheLogger.Write(Severity.sWARN, "Setting up Cache consumer with broker URI : " + connInfo.connectionString);

                var subscriber = new CTSubscriber(connInfo.connectionString);

                int delayInSec = DEFAULT_DELAY_IN_SECONDS; // 10 seconds
                // Never gives up once a connection string exists; the wait grows 10, 20, … 120
                // seconds, then starts again at 10. Each retry builds a new topic subscriber on
                // the same object.
                while (!subscriber.Setup())
                {
                    CacheLogger.Write(Severity.sERROR, $"Failed to connect to ActiveMQ serivce at [{connInfo.connectionString}]. Entity cache data will not sync. Re-attempting connection in {delayInSec} seconds.");
                    Thread.Sleep(delayInSec * 1000);
                    if(delayInSec >= 120)
                    {
                        delayInSec = DEFAULT_DELAY_IN_SECONDS;
                    } 
                    else
                    {
                        delayInSec += 10;
                    }
                }

                // True is returned only after a successful connect, since the loop above has no
                // other exit; only then do other callers see the subscriber.
                ctSubscriber = subscriber;
                return true;
            }
            else
            {
                CacheLogger.Write(Severity.sWARN, "Failed to get MQ connection details from stored proc [CT_GetMQConnectionString]");
            }

            return false;
        }
    }
}
