/*
 * Builds and starts the stand-in web service. Build makes the ASP.NET application over the state
 * read from a data file, with the command-line arguments (e.g. --urls http://127.0.0.1:5080).
 * Start runs it in-process (tests) on the given URL, port 0 taking a free port, and returns the
 * running server with the base URL it actually bound; disposing it stops the server.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PortalServer
{
    public sealed class PortalServerApp : IDisposable, IAsyncDisposable
    {
        private readonly WebApplication _app;

        /// <summary>
        /// e.g. "http://127.0.0.1:5080", without a trailing slash.
        /// </summary>
        public string BaseUrl { get; }

        private PortalServerApp(WebApplication app, string baseUrl)
        {
            _app = app;
            BaseUrl = baseUrl;
        }

        public static WebApplication Build(string dataFile, string[] args)
        {
            var data = PortalData.Load(dataFile);
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            PortalEndpoints.Map(app, data);
            return app;
        }

        /// <summary>
        /// Starts the server in-process, logging warnings only.
        /// </summary>
        public static PortalServerApp Start(string dataFile, string url = "http://127.0.0.1:0")
        {
            var data = PortalData.Load(dataFile);
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            PortalEndpoints.Map(app, data);
            app.StartAsync().GetAwaiter().GetResult();

            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            var baseUrl = addresses?.Addresses.FirstOrDefault() ?? url;
            return new PortalServerApp(app, baseUrl.TrimEnd('/'));
        }

        public void Dispose()
        {
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
