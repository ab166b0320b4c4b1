/*
 * Boots the client. Initialize prepares a logs folder and caps the thread pool, then loads and
 * saves the archive settings. It then builds a Kestrel web host on the configured client address
 * and runs it as a Windows service or as a console process. The host then calls ConfigureServices
 * and Configure on a Startup instance. Configure maps the archive and job HTTP routes, wires NLog
 * into the shared loggers and starts the timed archive worker. The settings calls come before the
 * host is built because UseUrls reads StaticGlobal.Bag.ArchiveConfig. A null Bag at that point
 * throws.
 */
using ClientService.ArchiveService;
using ClientService.Models;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using NLog.Web;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace ClientService.ServiceBase
{
    public class Startup
    {
        /// <summary>
        /// Policy name registered in ConfigureServices and applied in ConfigureWebHost; both places
        /// must use the same string.
        /// </summary>
        readonly string OriginPolicy = "_myAllowSpecificOrigins";

        /// <summary>
        /// Service mode only on Windows with no debugger attached, so a debug session on Windows or
        /// any run elsewhere uses host.Run. The result is also copied into Logger.IsService.
        /// </summary>
        private static bool RunAsWindowsService()
        {
            bool IsService = !System.Diagnostics.Debugger.IsAttached && RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            Logger.IsService = IsService;
            return IsService;
        }

        public static void Initialize(string[] args)
        {
            // The folder sits beside the binaries, joined by plain concatenation. A failure is
            // caught, so startup continues.
            try { Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "logs"); }
            catch (Exception) { Logger.LogError("Could not create log directory: " + AppDomain.CurrentDomain.BaseDirectory + "logs"); }
            Thread.CurrentThread.Name = "Main";
            // Caps both worker and I/O completion threads at 8 for the whole process.
            ThreadPool.SetMaxThreads(8, 8);
            Archive_Settings_Service.Initialize();
            Archive_Settings_Service.SaveSettings(true);

            var host = WebHost.CreateDefaultBuilder(args)
                .UseContentRoot(AppDomain.CurrentDomain.BaseDirectory)
                .ConfigureLogging((hostingContext, logging) =>
                {
                    logging.AddConfiguration(hostingContext.Configuration.GetSection("Logging"));
                    logging.AddConsole();
                    logging.AddDebug();
                    logging.AddEventSourceLogger();
                })
                .UseKestrel(options => options.AllowSynchronousIO = true)
                .UseStartup<Startup>()
                .UseUrls(StaticGlobal.Bag.ArchiveConfig.ClientWebServicePath)
                .Build();

            // Blocks until the host shuts down, either under the Windows service controller or as
            // a console process.
            if (RunAsWindowsService())
                host.RunAsService();
            else
                host.Run();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddRouting();
            // Any origin and header is allowed, but only GET and POST, the two verbs the routes in
            // ConfigureWebHost use.
            services.AddCors(options => options.AddPolicy(OriginPolicy, builder => {  builder.AllowAnyOrigin().WithMethods("GET", "POST").AllowAnyHeader(); }));
        }

        /// <summary>
        /// Called by the host after ConfigureServices. Routes are built first, then the loggers are
        /// assigned, and the worker starts last, once Logger.RuntimeLogs is set.
        /// </summary>
        public void Configure(IApplicationBuilder app, ILoggerFactory loggerFactory, IHostingEnvironment env)
        {
            ConfigureWebHost(app);
            ConfigureLogging(loggerFactory, env);
            Logger.LogInformation($"Current Directory: {AppDomain.CurrentDomain.BaseDirectory} \nApplication Type: {Assembly.GetEntryAssembly().GetCustomAttribute<TargetFrameworkAttribute>().FrameworkName}" +
                $" \nService Name: {Assembly.GetEntryAssembly().FullName} \nOperating System: {RuntimeInformation.OSDescription}");
            new Archive_TimedWorker().Initialize();
        }

        private void ConfigureWebHost(IApplicationBuilder app)
        {
            // CORS is added before the router so that route responses pass through the policy.
            app.UseCors(OriginPolicy);
            var routeBuilder = new RouteBuilder(app);
            // Each handler writes the string the service method returns as the response body.
            // Route values arrive as objects and are cast to string.
            routeBuilder.MapGet("archive/settings/{username}", context => context.Response.WriteAsync(Archive_Settings_Service.GetUserConfigJson(context.Response, (string)context.GetRouteValue("username"))));
            routeBuilder.MapPost("archive/settings/{username}", context => context.Response.WriteAsync(Archive_Settings_Service.PostSettingsJson(context.Response, context, (string)context.GetRouteValue("username"))));
            // Numeric segments go through int.Parse or long.Parse, so a non-numeric segment throws
            // inside the handler before the service is called.
            routeBuilder.MapPost("archive/jobdefinition/{username}/{jobdefinitionid}", context => context.Response.WriteAsync(Archive_Settings_Service.PostJobDefinitionJson(context.Response, context, (string)context.GetRouteValue("username"), int.Parse((string)context.GetRouteValue("jobdefinitionid")))));
            routeBuilder.MapGet("archive/history/{username}/{jobdefinitionid}", context => context.Response.WriteAsync(Archive_History_Service.GetHistorySummaryJson(context.Response, (string)context.GetRouteValue("username"), int.Parse((string)context.GetRouteValue("jobdefinitionid")))));
            routeBuilder.MapGet("archive/history/{username}/{jobdefinitionid}/{runid}/{page}", context => context.Response.WriteAsync(Archive_History_Service.GetHistoryDetailJson(context.Response, (string)context.GetRouteValue("username"), int.Parse((string)context.GetRouteValue("jobdefinitionid")), long.Parse((string)context.GetRouteValue("runid")), int.Parse((string)context.GetRouteValue("page")))));
            routeBuilder.MapGet("archive/jobruns/{username}/{page}", context => context.Response.WriteAsync(Archive_History_Service.GetJobRunsJson(context.Response, (string)context.GetRouteValue("username"), int.Parse((string)context.GetRouteValue("page")))));
            // GetNewId is called with 0, and its result is written as plain text.
            routeBuilder.MapGet("archive/newid", context => context.Response.WriteAsync(Archive_Settings_Service.GetNewId(context.Response, 0).ToString()));
            // The job id is converted with ToString and trimmed before parsing, so surrounding
            // whitespace in the segment is tolerated. The result is sent as its ToString text.
            routeBuilder.MapGet("job/cancel/{username}/{jobid}", context => context.Response.WriteAsync(Archive_Settings_Service.CancelRunningJob(context.Response, (string)context.GetRouteValue("username"), int.Parse(context.GetRouteValue("jobid").ToString().Trim())).ToString()));
            routeBuilder.MapGet("job/restart/{username}/{jobid}", context => context.Response.WriteAsync(Archive_Settings_Service.RestartCompletedRunOnceJob(context.Response, (string)context.GetRouteValue("username"), int.Parse(context.GetRouteValue("jobid").ToString().Trim())).ToString()));
            // The route table is built once. Requests matching none of these templates pass on to
            // later middleware.
            app.UseRouter(routeBuilder.Build());
        }

        private void ConfigureLogging(ILoggerFactory loggerFactory, IHostingEnvironment env)
        {
            // NLog is registered as a provider and loaded from nlog.config before the named
            // loggers are created from this factory.
            loggerFactory.AddNLog();
            loggerFactory.ConfigureNLog("nlog.config");
            // Two named loggers go into static fields: archive actions to Archive_History_Service,
            // and runtime messages to Logger.RuntimeLogs.
            Archive_History_Service.ArchiveActionLogs = loggerFactory.CreateLogger("Archive Action Logs");
            Logger.RuntimeLogs = loggerFactory.CreateLogger("Runtime Logs");
        }
    }
}
