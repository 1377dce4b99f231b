// The start: a small ASP.NET Core app that does the web server's part for the entity cache module
// and no more. It registers the central server stand-in and the logger under the web server's
// service interfaces, runs DataSyncMgr as a hosted service, hands CVWebHandlerBase the service
// provider and maps a few routes onto QueryParser and CacheReqProcessor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApiMsg;
using AppMgrCppSharp;
using CentralServer;
using GALLANIX.Util.CommcellEntityCache;
using GALLANIX.Util.CommcellEntityCache.DB;
using GALLANIX.Util.CommcellEntityCache.Query;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

// Builds the app, then runs it; Run blocks until the host shuts down, and the hosted DataSyncMgr
// starts only at that point, not during Build.
EntityCacheApp.Build(args).Run();

public static class EntityCacheApp
{
    /// <summary>
    /// Settings: DataFile (the central server's commcell data), LocalClientId, LogLevel, Urls.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        // DataFile is resolved against the content root, so a relative path is read from the app
        // folder while an absolute one is used as given; with no DataFile set, Path.Combine throws
        // and the app does not start.
        var centralServer = new CentralServerStandIn(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["DataFile"]));
        // An absent LocalClientId reads as 0.
        CVClientCppSharp.LocalClientId = builder.Configuration.GetValue<uint>("LocalClientId");

        builder.Services.AddSingleton(centralServer);
        builder.Services.AddSingleton<ICVAuthDbContext>(centralServer);
        builder.Services.AddSingleton<ICVClientDbContext>(centralServer);
        builder.Services.AddSingleton<ICVIDAEntityDbContext>(centralServer);
        builder.Services.AddSingleton<ICVUsersDbContext>(centralServer);
        builder.Services.AddSingleton<ICVCompanyDbContext>(centralServer);
        builder.Services.AddSingleton<ICVEdgePlanDbContext>(centralServer);
        builder.Services.AddSingleton<ICVMongoDBContext>(centralServer);
        builder.Services.AddSingleton<IBackendProcessorService>(centralServer);
        builder.Services.AddSingleton<IWebSessionInfoService>(centralServer);
        builder.Services.AddSingleton<IApplicationCacheService>(centralServer);
        // With no LogLevel setting the logger is built at Severity.Info; a setting is read as a
        // Severity name.
        builder.Services.AddSingleton<ICVEntityCacheLoggerService>(new CacheLogger(builder.Configuration.GetValue("LogLevel", Severity.Info)));
        builder.Services.AddHostedService<DataSyncMgr>();

        WebApplication app = builder.Build();
        // Set after Build because app.Services exists only from then on, and before Run so that
        // handlers can reach the services when requests arrive.
        CVWebHandlerBase.ServiceProvider = app.Services;

        // mongoDBConnectionStatus is null until a status has been recorded.
        app.MapGet("/cache/status", () => Answer(new
        {
            cachingEnabled = CacheConfig.IsCachingEnabled(),
            mongoDBAlive = EntityDBAccess.IsDBAlive(),
            mongoDBConnectionStatus = centralServer.LastMongoDBConnectionStatus
        }));

        // userId is a required query parameter here and on every other route; a missing or
        // non-integer value is answered with 400 before the handler runs.
        app.MapGet("/cache/search", (int userId, HttpRequest request) =>
        {
            var cacheTypes = new List<CacheType>();
            // Names that are no GlobalEntitySearchType, or whose type has no cache, are skipped
            // rather than rejected, so a request naming only such types searches no caches.
            foreach (string name in Names(request.Query["searchTypes"]))
            {
                if (Enum.TryParse(name, true, out GlobalEntitySearchType searchType) &&
                    CacheReqProcessor.Instance.GetCacheTypeForGlobalSearchType(searchType, out CacheType cacheType))
                {
                    cacheTypes.Add(cacheType);
                }
            }
            // Values are cast to object so the serializer writes each one by its runtime type
            // rather than the declared one; a null result is sent as JSON null.
            return Answer(CacheReqProcessor.Instance.ProcessGlobalSearchReq(cacheTypes, userId, Parse(request.Query))
                ?.ToDictionary(r => r.Key, r => (object)r.Value));
        });

        // Unlike searchTypes above, an unknown name in types makes Enum.Parse throw instead of
        // being skipped.
        app.MapGet("/cache/count", (int userId, HttpRequest request) =>
            Answer(CacheReqProcessor.Instance.ProcessGETEntityCountReq(CacheTypes(request.Query), userId, Parse(request.Query))));

        app.MapGet("/cache/groupby", (int userId, HttpRequest request) =>
        {
            ApiMsg.CommcellEntityListReq req = Parse(request.Query);
            // groupBy names, comma separated or repeated, are appended to the group-by fields of
            // the parsed request.
            req.groupByCriteria.groupByAttrList.AddRange(Names(request.Query["groupBy"]));
            return Answer(CacheReqProcessor.Instance.ProcessGETEntityCountGroupByField(CacheTypes(request.Query), userId, req));
        });

        app.MapPost("/cache/entities/{operation}", async (string operation, int userId, HttpRequest request) =>
        {
            // operation is matched to an OperationType name ignoring case; any other value gives
            // 404.
            if (!Enum.TryParse(operation, true, out CommonMsg.OperationType opType))
            {
                return Results.NotFound();
            }
            // The body is read with the same options as the responses, so its enums may be sent by
            // name.
            EntityOperation body = await request.ReadFromJsonAsync<EntityOperation>(CentralServerStandIn.JsonOptions);
            return Answer(new { result = CacheReqProcessor.Instance.ProcessEntityOperation(userId, opType, body.entities, body.payload) });
        });

        // Literal paths such as /cache/status and /cache/count take precedence over this parameter
        // route, so it sees only other names; one that is no CacheType gives 404.
        app.MapGet("/cache/{cacheType}", (string cacheType, int userId, HttpRequest request) =>
            Enum.TryParse(cacheType, true, out CacheType type)
                ? Answer(CacheReqProcessor.Instance.ProcessGETEntityReq(type, userId, Parse(request.Query)))
                : Results.NotFound());

        return app;
    }

    private static ApiMsg.CommcellEntityListReq Parse(IQueryCollection query)
    {
        // A parameter missing from the query arrives here as an empty StringValues, not null.
        return new QueryParser(query["fq"], query["fqType"], query["fl"], query["sort"], query["start"], query["limit"],
            query["search"], query["hardRefresh"]).Build();
    }

    private static IEnumerable<string> Names(StringValues values)
    {
        // Splits each occurrence on commas and drops blanks and surrounding spaces: ?types=a,
        // b&types=c,, gives a, b and c.
        return values.SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static List<CacheType> CacheTypes(IQueryCollection query)
    {
        return Names(query["types"]).Select(name => Enum.Parse<CacheType>(name, true)).ToList();
    }

    private static IResult Answer(object response)
    {
        // Every response goes through this, so all are indented JSON with enums written by name.
        return Results.Json(response, CentralServerStandIn.JsonOptions);
    }

    /// <summary>
    /// The body of an entity operation: the entities and an optional change tracking payload.
    /// </summary>
    public class EntityOperation
    {
        /// <summary>
        /// These options leave property names case-sensitive, so the body keys must be exactly
        /// entities and payload.
        /// </summary>
        public List<CvEntitiesMsg.GenericEntity> entities { get; set; }
        public ApiMsg.EntityChangeTrackingEventPayLoad payload { get; set; }
    }
}
