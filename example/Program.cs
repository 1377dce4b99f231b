// The start: a small ASP.NET Core app that does the web server's part for the entity cache module
// and no more. It registers the central server stand-in and the logger under the web server's
// service interfaces, runs DataSyncMgr as a hosted service, hands CVWebHandlerBase the service
// provider and maps a few routes onto QueryParser and CacheReqProcessor.
using System;
using System.IO;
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

EntityCacheApp.Build(args).Run();

public static class EntityCacheApp
{
    /// <summary>
    /// Settings: DataFile (the central server's commcell data), LocalClientId, LogLevel, Urls.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        var centralServer = new CentralServerStandIn(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["DataFile"]));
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
        builder.Services.AddSingleton<ICVEntityCacheLoggerService>(new CacheLogger(builder.Configuration.GetValue("LogLevel", Severity.Info)));
        builder.Services.AddHostedService<DataSyncMgr>();

        WebApplication app = builder.Build();
        CVWebHandlerBase.ServiceProvider = app.Services;

        app.MapGet("/cache/status", () => Answer(new
        {
            cachingEnabled = CacheConfig.IsCachingEnabled(),
            mongoDBAlive = EntityDBAccess.IsDBAlive(),
            mongoDBConnectionStatus = centralServer.LastMongoDBConnectionStatus
        }));

        app.MapGet("/cache/{cacheType}", (string cacheType, int userId, HttpRequest request) =>
            Enum.TryParse(cacheType, true, out CacheType type)
                ? Answer(CacheReqProcessor.Instance.ProcessGETEntityReq(type, userId, Parse(request.Query)))
                : Results.NotFound());

        return app;
    }

    private static ApiMsg.CommcellEntityListReq Parse(IQueryCollection query)
    {
        return new QueryParser(query["fq"], query["fqType"], query["fl"], query["sort"], query["start"], query["limit"],
            query["search"], query["hardRefresh"]).Build();
    }

    private static IResult Answer(object response)
    {
        return Results.Json(response, CentralServerStandIn.JsonOptions);
    }
}
