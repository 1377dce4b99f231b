using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;

namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Holds process-wide service references shared by every cache object; each is set once by
    /// whichever constructor first finds it null, and later constructors never replace it.
    /// </summary>
    public class CacheBase : CVWebHandlerBase
    {
        /// <summary>
        /// Guards the null checks and assignments in both constructors so concurrent construction
        /// cannot resolve or assign the same static twice.
        /// </summary>
        private static readonly object cacheBaseLock = new object();

        /// <summary>
        /// static access to RequestUser session info service
        /// </summary>
        protected static IWebSessionInfoService WebSessionInfo { get; set; }

        /// <summary>
        /// static access to auth database
        /// </summary>
        protected static ICVAuthDbContext AuthDBRef { get; set; }

        /// <summary>
        /// static access to company client database
        /// </summary>
        protected static ICVClientDbContext ClientDBRef { get; set; }

        /// <summary>
        /// static access to idaEntity database
        /// </summary>
        protected static ICVIDAEntityDbContext IdaDBRef { get; set; }

        /// <summary>
        /// static access to users database
        /// </summary>
        protected static ICVUsersDbContext UsersDBRef { get; set; }

        /// <summary>
        /// static access to cache logger
        /// </summary>
        protected static ICVEntityCacheLoggerService CacheLogger { get; set; }

        /// <summary>
        /// Static access to the MongoDB context.
        /// </summary>
        protected static ICVMongoDBContext MongoDbRef { get; set; }

        /// <summary>
        /// static access to backend processor
        /// </summary>
        protected static IBackendProcessorService CSRef { get; set; }

        /// <summary>
        /// static access to application cache
        /// </summary>
        protected static IApplicationCacheService AppCacheRef { get; set; }

        /// <summary>
        /// static access to plan database
        /// </summary>
        protected static ICVEdgePlanDbContext PlanDbRef { get; set; }

        /// <summary>
        /// static access to company database
        /// </summary>
        protected static ICVCompanyDbContext CompanyDbRef { get; set; }

        /// <summary>
        /// Resolves each missing shared service from the handler's service lookup. This constructor
        /// never assigns PlanDbRef, so that reference stays null unless the injecting constructor
        /// runs first.
        /// </summary>
        public CacheBase() : base()
        {
            // Checking null and assigning must happen together under the lock; otherwise two
            // threads could both see null and each assign a different instance.
            lock (cacheBaseLock)
            {
                if (WebSessionInfo == null)
                {
                    WebSessionInfo = GetService<IWebSessionInfoService>();
                }

                if (AuthDBRef == null)
                {
                    AuthDBRef = GetService<ICVAuthDbContext>();
                }

                if (ClientDBRef == null)
                {
                    ClientDBRef = GetService<ICVClientDbContext>();
                }

                if (CacheLogger == null)
                {
                    CacheLogger = GetService<ICVEntityCacheLoggerService>();
                }

                if (MongoDbRef == null)
                {
                    MongoDbRef = GetService<ICVMongoDBContext>();
                }

                if (CSRef == null)
                {
                    CSRef = GetService<IBackendProcessorService>();
                }

                if(IdaDBRef == null)
                {
                    IdaDBRef = GetService<ICVIDAEntityDbContext>();
                }

                if(UsersDBRef == null)
                {
                    UsersDBRef = GetService<ICVUsersDbContext>();
                }

                if(AppCacheRef == null)
                {
                    AppCacheRef = GetService<IApplicationCacheService>();
                }

                if (CompanyDbRef == null)
                {
                    CompanyDbRef = GetService<ICVCompanyDbContext>();
                }
            }
        }

        /// <summary>
        /// Constructor to create the Cache object initialized with dependency references
        /// </summary>
        /// <param name="dbContext">Auth DB context</param>
        /// <param name="clientDb">Client DB context</param>
        /// <param name="logger">logger service</param>
        /// <param name="sessionInfo">User session info service</param>
        public CacheBase(ICVAuthDbContext dbContext, ICVClientDbContext clientDb, ICVEntityCacheLoggerService logger, IWebSessionInfoService sessionInfo, ICVMongoDBContext mongoDbRef, IBackendProcessorService commservRef, ICVIDAEntityDbContext iDARef, ICVUsersDbContext userRef, IApplicationCacheService appCacheRef, ICVCompanyDbContext companyRef, ICVEdgePlanDbContext planDbRef) : base()
        {
            // First caller wins: if the parameterless constructor already filled a reference, the
            // injected argument for it is ignored. A null argument leaves that reference null for
            // the next constructor to fill.
            lock (cacheBaseLock)
            {
                if (WebSessionInfo == null)
                {
                    WebSessionInfo = sessionInfo;
                }

                if (AuthDBRef == null)
                {
                    AuthDBRef = dbContext;
                }

                if (ClientDBRef == null)
                {
                    ClientDBRef = clientDb;
                }

                if (CacheLogger == null)
                {
                    CacheLogger = logger;
                }

                if (MongoDbRef == null)
                {
                    MongoDbRef = mongoDbRef;
                }

                if (CSRef == null)
                {
                    CSRef = commservRef;
                }

                if(IdaDBRef == null)
                {
                    IdaDBRef = iDARef;
                }

                if (UsersDBRef == null)
                {
                    UsersDBRef = userRef;
                }

                if (AppCacheRef == null)
                {
                    AppCacheRef = appCacheRef;
                }

                if(PlanDbRef == null)
                {
                    PlanDbRef = planDbRef;
                }

                if(CompanyDbRef == null)
                {
                    CompanyDbRef = companyRef;
                }
            }
        }

        /// <summary>
        /// Get a logger that is available for any entity collection/copy
        /// </summary>
        /// <returns></returns>
        public ICVEntityCacheLoggerService GetLogger()
        {
            // Returns the shared static logger, so every instance logs to the same sink.
            return CacheBase.CacheLogger;
        }
    }
}
