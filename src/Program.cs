/*
 * Starts the price-checker server, or only checks a 1C connection when asked to. With the
 * arguments -Test1CConnector, a platform and a connection string, Main calls ConnectionTest. It
 * then exits with 0 on success, or with 1 after writing the error message to stderr. Otherwise it
 * sets up logging and settings, then hosts controllers and Razor pages as a Windows service on the
 * configured port, behind a small CORS middleware. Startup or run failures are only logged, and
 * the exit code stays 0.
 */
using System;
using System.Text;
using System.Diagnostics;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        public static int Main(string[] args)
        {
            string rootDir = AppContext.BaseDirectory;

            // This branch needs at least three arguments; with fewer, even when the flag is given,
            // the program falls through to server mode. It runs before Logger.Init, so nothing
            // here is written to the log file.
            if (args.Length > 2 && args[0] == "-Test1CConnector")
            {
                try
                {
                    ConnectionTest(args[1], args[2]);
                }
                catch (Exception exc)
                {
                    // UTF-8 output lets non-ASCII characters in the error message reach the
                    // console intact.
                    Console.OutputEncoding = System.Text.Encoding.UTF8;
                    Console.Error.WriteLine(exc.Message);
                    return 1;
                }

                return 0;
            }

            Logger.Init(rootDir, 104857600);
            Logger.Info("Root directory: " + rootDir, 1);
            // This must run before the builder reads Settings.ServerPort below.
            LoadSettings();

            try
            {
                Get1CPlatforms(); // Вывод версий 1С в лог

                WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = rootDir });
                builder.Logging.ClearProviders();
                builder.Logging.AddProvider(new FileLoggerProvider());
                builder.Logging.SetMinimumLevel(LogLevel.Information);
                builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
                builder.Host.UseWindowsService();
                
                builder.WebHost.UseUrls($"http://*:{Settings.ServerPort}");

                builder.Services.AddControllers().AddNewtonsoftJson();
                
                builder.Services.AddRazorPages(options =>
                {
                    options.Conventions.ConfigureFilter(new IgnoreAntiforgeryTokenAttribute());
                });

                var app = builder.Build();

                // Cors
                app.Use(async (context, next) =>
                {
                    // Every response gets permissive CORS headers, and a preflight OPTIONS request
                    // is answered here with 200 without ever reaching routing or controllers.
                    context.Response.Headers["Access-Control-Allow-Origin"] = "*";
                    context.Response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
                    context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization";

                    if (context.Request.Method == "OPTIONS")
                    {
                        context.Response.StatusCode = 200;
                        return;
                    }

                    await next();
                });

                app.UseAuthorization();
                app.UseRouting();
                app.MapControllers();
                app.MapRazorPages();

                app.Run();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message+"\n"+exc.StackTrace, 1);
            }

            return 0;
        }
        public static void ConnectionTest(string platform, string connectionString)
        {
            dynamic connector = null, connection = null;
            try
            {
                string connectorClass = GetConnectorName(platform, true);
                connector = Get1CInstance(connectorClass);
                connection = connector.Connect(connectionString);
                Get1CConfigurationInfo(connection);
            }
            finally
            {
                // The connection is released before the connector that created it. Collecting,
                // waiting for pending finalizers and collecting again lets any remaining COM
                // wrappers be finalized before the method returns.
                ReleaseComObjectSafe(connection);
                ReleaseComObjectSafe(connector);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
    }
}
