/*
 * Opens one MongoDB connection for the whole process and prepares the entity cache database on it.
 * It picks a client id, fetches that client's connection string, and opens the client and
 * database. It then swaps in custom serialization conventions, creates and drops collections, and
 * rebuilds indexes. The client, database handle and client id are static, so every instance shares
 * them, and the last constructor to run decides which client id Setup connects with. Setup must
 * succeed before the typed collection properties or the health checks are used, because they all
 * read the shared database handle. Each health check probes the server with a listing call limited
 * to five seconds and reports failures by writing a status code through MongoDbRef.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.Util.CommcellEntityCache.Driver;
using GALLANIX.Util.CommcellEntityCache.Model;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;

namespace GALLANIX.Util.CommcellEntityCache.DB
{
    using Company = GALLANIX.Util.CommcellEntityCache.Model.Company;
    using Device = GALLANIX.Util.CommcellEntityCache.Model.Device;
    /// <summary>
    /// Adds connection setup, health probing and typed collection accessors to CacheBase, all
    /// working over the static client, database and lock declared at the end of the class.
    /// </summary>
    public class EntityDBAccess : CacheBase
    {
        /// <summary>
        /// Name of the database opened on the client in SetupMongoConnection; every collection and
        /// index below lives in it.
        /// </summary>
        public const string COMMCELL_ENTITY_CACHE = "CommcellEntityCache";
        /// <summary>
        /// Shared by all instances and stays -1 until a constructor assigns it. Setup passes it to
        /// SetupMongoConnection, and both health checks report status against it. A later instance
        /// built with a different id overwrites it for everyone.
        /// </summary>
        private static int mongoClientId = -1;

        /// <summary>
        /// A positive argument is used as is; otherwise the native layer is asked for the local
        /// client id. Example: new EntityDBAccess(0) on a machine whose local id is 7 sets
        /// mongoClientId to 7. If the lookup leaves 0, the shared field keeps whatever it held
        /// before.
        /// </summary>
        public EntityDBAccess(int clientId)
        {
            // If some clientId greater than 0 is passed then we will initialize mongo connection for that client
            // else default to the local mongo connection as previoulsy implemented
            if (clientId > 0)
            {
                mongoClientId = clientId;
            }
            else
            {
                uint localClientId = 0;
                // The native call fills localClientId by reference; if nothing is written it stays
                // 0, which the next check treats as no id.
                AppMgrCppSharp.CVClientCppSharp.GetLocalClientId(ref localClientId);
                if (localClientId > 0)
                {
                    mongoClientId = (int)localClientId;
                }
            }
        }

        /// <summary>
        /// Leaves mongoClientId untouched, so the instance uses whichever id an earlier constructor
        /// set, or -1 if none ran.
        /// </summary>
        public EntityDBAccess()
        {
        }

        /// <summary>
        /// Returns true only when the connection opens and the server answers the listing probe.
        /// The three initialization steps then run in a fixed order. On a false result or any
        /// exception, the static handles are cleared, so the next Setup builds a new connection and
        /// IsDBAlive returns false at once in the meantime.
        /// </summary>
        public bool Setup()
        {
            DateTime setupStart = DateTime.UtcNow;
            try
            {
                if (this.SetupMongoConnection(mongoClientId))
                {
                    CacheLogger.Write(WebServer.Services.Severity.INFORMATION, "Successfully initialized connection to MongoDB server. Proceeding with initializing entity cache database");
                    // Registered before any typed collection is touched below, because the driver
                    // applies conventions when it first builds the class map for a type.
                    this.InitializeConventionPacks();
                    // Missing collections must be created before InitializeCollectionIndexes walks
                    // the same name list and drops their indexes.
                    this.InitializeCollections();
                    this.InitializeCollectionIndexes();

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the connection or the initialization steps is only logged;
                // control falls through to the reset below, so Setup reports failure through its
                // return value instead of throwing.
                CacheLogger.Write(WebServer.Services.Severity.ERROR, ex.ToString());
            }

            // Reached both after an exception and when SetupMongoConnection returns false.
            db = null;
            client = null;
            return false;
        }

        /// <summary>
        /// Installs MongoDbDefaultConventionPack for every type, since the filter t =&gt; true
        /// matches all. A failure here is only logged, and Setup goes on to create collections
        /// anyway.
        /// </summary>
        private void InitializeConventionPacks()
        {
            try
            {
                // The stock pack is removed first so the custom pack registered under the same
                // name takes its place instead of applying beside it.
                ConventionRegistry.Remove("__defaults__"); //remove the default convention 
                ConventionRegistry.Register(
                    "__defaults__",
                    MongoDbDefaultConventionPack.Instance,
                    t => true);

                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, "Pelvevel Custom Convention Pack successfully applied to MongoDB driver");
            }
            catch (Exception ex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, ex.ToString());
            }

        }

        /// <summary>
        ///     Summary:- 
        ///             Checks if the database is active and accessible
        ///         
        ///     Return:-
        ///             Returns true if database is active, false otherwise
        /// </summary>
        public static bool IsDBAlive(String collName = null)
        {
            // Stays 0 for the generic catch, so only the four Mongo-specific failures below lead
            // to a status write.
            int mongoDBConnectionErrCode = 0;
            // db is null before Setup has succeeded or after it has failed, so no server call is
            // attempted then.
            if (db == null) return false;
            try
            {
                // The five-second token limits the listing call; when it fires, the driver throws
                // and the OperationCanceledException handler below records a timeout.
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(5000)))
                {
                    if (string.IsNullOrEmpty(collName))
                    {
                        // With no name given, the probe succeeds as soon as the server returns a
                        // cursor; the using block disposes that cursor.
                        using (var cursor = db.ListCollectionNames(null, timeoutCts.Token))
                            return cursor != null;
                    }
                    else
                    {
                        // With a name given, the token-bound listing acts as the probe, and the
                        // names are then gathered into a list to search.
                        List<String> collectionNames = db.ListCollectionNames(null, timeoutCts.Token) != null ? db.ListCollectionNames().ToList() : new List<String>();

                        // Example: collName "User" against the list ["User","Role"] returns true.
                        // An empty list skips this and falls through to return false.
                        if (collectionNames?.Count > 0)
                            return collectionNames.Contains(collName);
                    }
                }
            }
            catch (MongoDB.Driver.MongoAuthenticationException authex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] Failed to authenticate to MongoDB server. Summary : [" + authex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB server authentication exception. Exception : [{authex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (MongoDB.Driver.MongoConfigurationException configex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] Configuration issues found for MongoDB server. Summary : [" + configex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB server configuration exception. Exception : [{configex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (MongoDB.Driver.MongoConnectionException connectionex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] Failed to connect to MongoDB server. Summary : [" + connectionex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB server connection exception. Exception : [{connectionex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (OperationCanceledException timeoutex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] MongoDB operation timeout. Summary : [" + timeoutex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB operation timeout exception. Exception : [{timeoutex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (Exception ex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[GENERIC ERROR] Summary : [" + ex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, "Exception strack trace : [" + ex.StackTrace + "]");
            }
            // Only authentication, configuration, connection and timeout failures get here; a
            // generic exception is logged without any status write.
            if (mongoDBConnectionErrCode != 0)
            {
                CacheLogger.Write(WebServer.Services.Severity.WARNING, $"Preparing to set mongodb connection error code to [{mongoDBConnectionErrCode}] for clientId : [{mongoClientId}];");
                if (!MongoDbRef.SetMongoDBConnectionStatus(mongoClientId, mongoDBConnectionErrCode))
                {
                    CacheLogger.Write(WebServer.Services.Severity.ALERT, $"[WARN] Failed to set mognodb connection status in Commserv DB. clientId : [{mongoClientId}]");
                }
            }
            // Reached after any caught exception, and also when the named check found no
            // collections at all.
            return false;
        }

        /// <summary>
        /// Unlike IsDBAlive, this always writes a status code. It writes 0 when the probe
        /// completes, MONGO_DB_STATUS_ERR for the known Mongo failures and timeouts, and
        /// MONGO_DB_STATUS_UNKNOWN_ERR for anything else. A null db raises inside the try and ends
        /// up in the generic handler as an unknown error.
        /// </summary>
        public static void CheckMongoDBConnectionHealth()
        {
            int mongoDBConnectionErrCode = 0;
            try
            {
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(5000)))
                {
                    // The result is discarded; the only thing that matters is whether the call
                    // finishes within the token's five seconds.
                    db.ListCollectionNames(null, timeoutCts.Token);
                }
            }
            catch (MongoDB.Driver.MongoAuthenticationException authex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] Failed to authenticate to MongoDB server. Summary : [" + authex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB server authentication exception. Exception : [{authex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (MongoDB.Driver.MongoConfigurationException configex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] Configuration issues found for MongoDB server. Summary : [" + configex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB server configuration exception. Exception : [{configex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (MongoDB.Driver.MongoConnectionException connectionex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] Failed to connect to MongoDB server. Summary : [" + connectionex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB server connection exception. Exception : [{connectionex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (OperationCanceledException timeoutex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[MONGO ERROR] MongoDB operation timeout. Summary : [" + timeoutex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"MongoDB operation timeout exception. Exception : [{timeoutex.ToString()}]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_ERR;
            }
            catch (Exception ex)
            {
                CacheLogger.Write(WebServer.Services.Severity.ERROR, "[GENERIC ERROR] Summary : [" + ex.Message + "]");
                CacheLogger.Write(WebServer.Services.Severity.INFORMATION, "Exception strack trace : [" + ex.StackTrace + "]");
                mongoDBConnectionErrCode = (int)MessageCode.MONGO_DB_STATUS_UNKNOWN_ERR;
            }
            // Runs on success as well, so a healthy probe reports code 0 for this client.
            CacheLogger.Write(WebServer.Services.Severity.WARNING, $"Preparing to set mongodb connection error code to [{mongoDBConnectionErrCode}] for clientId : [{mongoClientId}];");
            if (!MongoDbRef.SetMongoDBConnectionStatus(mongoClientId, mongoDBConnectionErrCode))
            {
                CacheLogger.Write(WebServer.Services.Severity.ALERT, $"[WARN] Failed to set mognodb connection status in Commserv DB. clientId : [{mongoClientId}]");
            }
        }

        /// <summary>
        /// Creates the shared client and database at most once. The first thread under the lock
        /// builds them, and later callers find db set and skip ahead. The liveness probe runs
        /// outside the lock, for both new and reused connections, so every Setup still contacts the
        /// server.
        /// </summary>
        private Boolean SetupMongoConnection(int clientId = 0)
        {
            //If the connection object in being modified by someone else, wait for it to be idle before returning the handle
            //Otherwise, first thread that comes by instantiates the database and all the other threads get a reference to the same initialized database instance.
            lock (dbLock)
            {
                if (db is null)
                {
                    CacheLogger.Write(WebServer.Services.Severity.INFORMATION, $"Fetching MongoDB connection string from DB; MongoDB clientID: [{clientId}]");
                    // The connection string is looked up by client id together with the client
                    // entity type and the connection-string attribute type.
                    String connectionString = MongoDbRef.GetMongoDBConnectionString(clientId, (Int32)DataAccess.CvEntityType.CVEntityClient, (Int32)DataAccess.CvEntityAttributeType.CVEntityClientAttrMongoDbConnectionStr);
                    // Only the length is logged, never the string itself; a null result logs 0.
                    CacheLogger.Write(WebServer.Services.Severity.DEBUG, "MongoDB connection string length : [" + (connectionString?.Length ?? 0) + "]");

                    // Returns false before any client is created, so db stays null and Setup
                    // clears the handles.
                    if (String.IsNullOrWhiteSpace(connectionString))
                    {
                        // clientId 0 is logged as the default connection string; any other id is
                        // named in the message.
                        if (clientId == 0)
                            CacheLogger.Write(WebServer.Services.Severity.ERROR, "Failed to fetch valid [DEFAULT] MongoDB connection string from stored proc [GetMongoDBConnectionString]");
                        else
                            CacheLogger.Write(WebServer.Services.Severity.ERROR, $"Failed to fetch valid MongoDB connection string for clientID : [{clientId}] from stored proc [GetMongoDBConnectionString]");

                        return false;
                    }

                    // Neither building the MongoClient nor calling GetDatabase contacts the
                    // server, so the first real round trip is the IsDBAlive call at the end of
                    // this method.
                    client = new MongoClient(connectionString);
                    db = client.GetDatabase(COMMCELL_ENTITY_CACHE);

                    if (client is null || db is null)
                    {
                        CacheLogger.Write(WebServer.Services.Severity.INFORMATION, "MongoDB database CommcellEntityCache initialization failed. Please check logs for more details");
                        throw new MongoClientException("Unable to initialize connection to MongoDB and setup client. Please check your Mongo connection settings.");
                    }
                    CacheLogger.Write(WebServer.Services.Severity.INFORMATION, "MongoDB database CommcellEntityCache successfully initialized.");
                }
                else
                {
                    CacheLogger.Write(WebServer.Services.Severity.INFORMATION, "Mongo DB connection previously initialized. Skipping DB initialization");
                }
            }

            return EntityDBAccess.IsDBAlive();
        }

        /// <summary>
        /// Takes one snapshot of the existing collection names, then in parallel creates each
        /// required collection missing from it and drops each deprecated one present in it.
        /// Example: existing ["A","Old"], required ["A","B"] and deprecated ["Old"] create B and
        /// drop Old. The snapshot is only read inside the parallel bodies.
        /// </summary>
        protected void InitializeCollections()
        {
            // The null check guards only the cursor; when it passes, a second listing call
            // supplies the names.
            List<String> collNames = db.ListCollectionNames() != null ? db.ListCollectionNames().ToList() : new List<String>();
            System.Threading.Tasks.Parallel.ForEach(Collection.GetAllCollectionNames(), (collName) =>
            {
                if (!collNames.Contains(collName))
                {
                    db.CreateCollection(collName);
                    CacheLogger.Write(WebServer.Services.Severity.TRACE, "Successfully recreated mongo collection : [" + collName + "]");
                }
            });
            System.Threading.Tasks.Parallel.ForEach(Collection.GetAllDeprecatedCollectionNames(), (depCollName) =>
            {
                if (collNames.Contains(depCollName))
                {
                    db.DropCollection(depCollName);
                    CacheLogger.Write(WebServer.Services.Severity.TRACE, "Successfully dropped deprecated mongo collection : [" + depCollName + "]");
                }
            });
        }

        /// <summary>
        /// Rebuilds the index set on every Setup. It first drops all indexes on each required
        /// collection, which MongoDB does for every index except the one on _id, and then creates
        /// ascending single-field indexes for each entity type.
        /// </summary>
        protected void InitializeCollectionIndexes()
        {
            System.Threading.Tasks.Parallel.ForEach(Collection.GetAllCollectionNames(),
                (collName) =>
            {
                // Runs in parallel across collections and must finish before the CreateMany calls
                // below, which is ensured because Parallel.ForEach returns only when all bodies
                // are done.
                db.GetCollection<BsonDocument>(collName).Indexes.DropAll();
            });

            // Each CreateIndexModel becomes its own single-field index, so Device documents get
            // two separate indexes on nested sub-client name and id, not one compound index.
            List<CreateIndexModel<Device>> devIndexes = new List<CreateIndexModel<Device>>();
            devIndexes.Add(new CreateIndexModel<Device>(Builders<Device>.IndexKeys.Ascending(_ => _.clientsFileSystem.subClient.clientName)));
            devIndexes.Add(new CreateIndexModel<Device>(Builders<Device>.IndexKeys.Ascending(_ => _.clientsFileSystem.subClient.clientId)));

            this.Device.Indexes.CreateMany(devIndexes);

            List<CreateIndexModel<Server>> svrIndexes = new List<CreateIndexModel<Server>>();
            svrIndexes.Add(new CreateIndexModel<Server>(Builders<Server>.IndexKeys.Ascending(_ => _.clientProperties.client.clientEntity.clientId)));
            svrIndexes.Add(new CreateIndexModel<Server>(Builders<Server>.IndexKeys.Ascending(_ => _.clientProperties.client.clientEntity.clientName)));
            svrIndexes.Add(new CreateIndexModel<Server>(Builders<Server>.IndexKeys.Ascending(_ => _.clientProperties.client.clientEntity.displayName)));

            // The same three Server index models are reused for every collection that stores
            // Server documents under a different collection name.
            this.Server.Indexes.CreateMany(svrIndexes);
            this.FSServer.Indexes.CreateMany(svrIndexes);
            this.ArchiveServer.Indexes.CreateMany(svrIndexes);
            this.EpicClient.Indexes.CreateMany(svrIndexes);

            List<CreateIndexModel<VM>> vmIndexes = new List<CreateIndexModel<VM>>();
            vmIndexes.Add(new CreateIndexModel<VM>(Builders<VM>.IndexKeys.Ascending(_ => _.vmStatusInfoList.client.clientId)));
            vmIndexes.Add(new CreateIndexModel<VM>(Builders<VM>.IndexKeys.Ascending(_ => _.vmStatusInfoList.client.clientName)));

            this.VM.Indexes.CreateMany(vmIndexes);
            // K8Application stores VM documents, so it receives the same client id and name
            // indexes as VM.
            this.K8Application.Indexes.CreateMany(vmIndexes);

            List<CreateIndexModel<VMGroup>> vmGrpIndexes = new List<CreateIndexModel<VMGroup>>();
            vmGrpIndexes.Add(new CreateIndexModel<VMGroup>(Builders<VMGroup>.IndexKeys.Ascending(_ => _.subClientProperties.subClientEntity.subclientId)));
            vmGrpIndexes.Add(new CreateIndexModel<VMGroup>(Builders<VMGroup>.IndexKeys.Ascending(_ => _.subClientProperties.subClientEntity.subclientName)));

            this.VMGroup.Indexes.CreateMany(vmGrpIndexes);
            // K8ApplicationGrp stores VMGroup documents and shares their sub-client id and name
            // indexes.
            this.K8ApplicationGrp.Indexes.CreateMany(vmGrpIndexes);

            List<CreateIndexModel<User>> usrIndexes = new List<CreateIndexModel<User>>();
            usrIndexes.Add(new CreateIndexModel<User>(Builders<User>.IndexKeys.Ascending(_ => _.users.userEntity.userId)));
            usrIndexes.Add(new CreateIndexModel<User>(Builders<User>.IndexKeys.Ascending(_ => _.users.userEntity.userName)));

            this.User.Indexes.CreateMany(usrIndexes);

            List<CreateIndexModel<UserGroup>> uGrpIndexes = new List<CreateIndexModel<UserGroup>>();
            uGrpIndexes.Add(new CreateIndexModel<UserGroup>(Builders<UserGroup>.IndexKeys.Ascending(_ => _.userGroups.userGroupEntity.userGroupId)));
            uGrpIndexes.Add(new CreateIndexModel<UserGroup>(Builders<UserGroup>.IndexKeys.Ascending(_ => _.userGroups.userGroupEntity.userGroupName)));

            this.UserGroup.Indexes.CreateMany(uGrpIndexes);

            List<CreateIndexModel<Role>> roleIndexes = new List<CreateIndexModel<Role>>();
            roleIndexes.Add(new CreateIndexModel<Role>(Builders<Role>.IndexKeys.Ascending(_ => _.roleProperties.role.roleId)));
            roleIndexes.Add(new CreateIndexModel<Role>(Builders<Role>.IndexKeys.Ascending(_ => _.roleProperties.role.roleName)));

            this.Role.Indexes.CreateMany(roleIndexes);

            List<CreateIndexModel<VirtualServer>> hypIndexes = new List<CreateIndexModel<VirtualServer>>();
            hypIndexes.Add(new CreateIndexModel<VirtualServer>(Builders<VirtualServer>.IndexKeys.Ascending(_ => _.VSPseudoClientsList.client.clientId)));
            hypIndexes.Add(new CreateIndexModel<VirtualServer>(Builders<VirtualServer>.IndexKeys.Ascending(_ => _.VSPseudoClientsList.client.clientName)));

            this.Hypervisor.Indexes.CreateMany(hypIndexes);
            // K8Cluster stores VirtualServer documents and shares the hypervisor client id and
            // name indexes.
            this.K8Cluster.Indexes.CreateMany(hypIndexes);

            List<CreateIndexModel<Plan>> planIndexes = new List<CreateIndexModel<Plan>>();
            planIndexes.Add(new CreateIndexModel<Plan>(Builders<Plan>.IndexKeys.Ascending(_ => _.plans.plan.planId)));
            planIndexes.Add(new CreateIndexModel<Plan>(Builders<Plan>.IndexKeys.Ascending(_ => _.plans.plan.planName)));

            this.Plan.Indexes.CreateMany(planIndexes);

            List<CreateIndexModel<ServerGroup>> svrGrpIndexes = new List<CreateIndexModel<ServerGroup>>();
            svrGrpIndexes.Add(new CreateIndexModel<ServerGroup>(Builders<ServerGroup>.IndexKeys.Ascending(_ => _.groups.clientGroup.clientGroupId)));
            // The second server-group key is the group name at groups.name, not a field on
            // clientGroup.
            svrGrpIndexes.Add(new CreateIndexModel<ServerGroup>(Builders<ServerGroup>.IndexKeys.Ascending(_ => _.groups.name)));

            this.ServerGroup.Indexes.CreateMany(svrGrpIndexes);

            List<CreateIndexModel<Company>> comIndexes = new List<CreateIndexModel<Company>>();
            // Company documents are indexed on the short name's id and domain name.
            comIndexes.Add(new CreateIndexModel<Company>(Builders<Company>.IndexKeys.Ascending(_ => _.providers.shortName.id)));
            comIndexes.Add(new CreateIndexModel<Company>(Builders<Company>.IndexKeys.Ascending(_ => _.providers.shortName.domainName)));

            this.Company.Indexes.CreateMany(comIndexes);
        }

        /// <summary>
        /// Gives access to the shared database handle, which is null until Setup succeeds.
        /// </summary>
        internal IMongoDatabase DB { get { return db; } }

        /// <summary>
        /// Each property read builds a new collection handle from the CacheType-to-name mapping,
        /// without a server round trip. Reading any of these while db is null throws a
        /// NullReferenceException.
        /// </summary>
        internal IMongoCollection<Device> Device => db.GetCollection<Device>(Collection.GetCollectionName(CacheType.DEVICE));

        internal IMongoCollection<Server> Server => db.GetCollection<Server>(Collection.GetCollectionName(CacheType.SERVER));

        /// <summary>
        /// FSServer, ArchiveServer and EpicClient keep Server documents in separate collections,
        /// chosen by their own CacheType values.
        /// </summary>
        internal IMongoCollection<Server> FSServer => db.GetCollection<Server>(Collection.GetCollectionName(CacheType.FSSERVER));

        internal IMongoCollection<VM> VM => db.GetCollection<VM>(Collection.GetCollectionName(CacheType.VM));

        internal IMongoCollection<VM> K8Application => db.GetCollection<VM>(Collection.GetCollectionName(CacheType.K8_APP));

        internal IMongoCollection<VMGroup> VMGroup => db.GetCollection<VMGroup>(Collection.GetCollectionName(CacheType.VMGROUP));

        internal IMongoCollection<VMGroup> K8ApplicationGrp => db.GetCollection<VMGroup>(Collection.GetCollectionName(CacheType.K8_APPGROUP));

        internal IMongoCollection<User> User => db.GetCollection<User>(Collection.GetCollectionName(CacheType.USER));

        internal IMongoCollection<Server> ArchiveServer => db.GetCollection<Server>(Collection.GetCollectionName(CacheType.ARCHIVESERVER));

        internal IMongoCollection<UserGroup> UserGroup => db.GetCollection<UserGroup>(Collection.GetCollectionName(CacheType.USERGROUP));

        internal IMongoCollection<Role> Role => db.GetCollection<Role>(Collection.GetCollectionName(CacheType.ROLE));

        internal IMongoCollection<Server> EpicClient => db.GetCollection<Server>(Collection.GetCollectionName(CacheType.EPICCLIENT));

        internal IMongoCollection<VirtualServer> Hypervisor => db.GetCollection<VirtualServer>(Collection.GetCollectionName(CacheType.HYPERVISOR));

        internal IMongoCollection<VirtualServer> K8Cluster => db.GetCollection<VirtualServer>(Collection.GetCollectionName(CacheType.K8_CLUSTER));

        internal IMongoCollection<ServerGroup> ServerGroup => db.GetCollection<ServerGroup>(Collection.GetCollectionName(CacheType.SERVERGROUP));
        internal IMongoCollection<Plan> Plan => db.GetCollection<Plan>(Collection.GetCollectionName(CacheType.PLAN));
        internal IMongoCollection<Company> Company => db.GetCollection<Company>(Collection.GetCollectionName(CacheType.COMPANY));

        /// <summary>
        /// Static, so one client serves every instance; it is reset to null whenever Setup fails.
        /// </summary>
        protected static MongoClient client;
        /// <summary>
        /// Written only inside SetupMongoConnection and by the reset in Setup; every accessor and
        /// health check reads it without taking the lock.
        /// </summary>
        protected static IMongoDatabase db;
        /// <summary>
        /// Guards only the creation of client and db in SetupMongoConnection.
        /// </summary>
        private static readonly object dbLock = new object();

    }
}
