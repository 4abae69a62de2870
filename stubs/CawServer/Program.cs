// Stand-in for the CAW server that the program connects to
// (https://<server>/endpoint/services/dalvotor/...): HTTPS on this machine with the self-signed
// certificate beside this file, state in memory from seed.json, replies computed from that state.
// Start: dotnet run --project stubs/CawServer -- --urls https://127.0.0.1:5443 [--seed path]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CawServer
{
    public static class CawServerApp
    {
        public const string DefaultUrls = "https://127.0.0.1:5443";

        /// <summary>
        /// Builds the server; each route group maps its routes over the same State.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? DefaultUrls);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
                https.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(
                    Path.Combine(AppContext.BaseDirectory, "cawserver.pfx"), "cawserver")));
            State state = State.Load(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(state);

            WebApplication app = builder.Build();
            SyncRoutes.Map(app, state);
            UpdateRoutes.Map(app, state);
            WebRoutes.Map(app, state);
            return app;
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            CawServerApp.Create(args).Run();
        }
    }
}
