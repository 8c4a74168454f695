// Stand-in for the app's back end, its sign-in service and its web host. The real services
// cannot be reached from here; this one answers what the app's code (002 ServiceClient,
// ServiceHelper, AccountManager, SyncManager, OktaAuthenticator, AirWatchClient) sends, with real
// in-memory storage seeded from seed.json. One process serves every host the code names (they are
// pointed at 127.0.0.1 by start.sh); the paths do not overlap:
//   back end   /ping /sys_setting /login /refresh_token /updates /{entity}... (BackEnd.cs)
//   sign-in    /oauth/token /saase2e/v3/securityServices/login /oauth2/{id}/v1/{authorize,token} (SignIn.cs)
//   web host   /assets/img/barcodeHelp/{market}/... and the device-management rename (WebHost.cs)
// A leading /api is ignored, so a HostURL of https://host or https://host/api both work.
// Start: `dotnet run --project stubs/Server -- --urls http://127.0.0.1:8080 [--seed file]`,
// or stubs/Server/start.sh for HTTPS on 443 with the hosts file and a local CA.
// Tests: `var app = Program.Build(new[] { "--urls", "http://127.0.0.1:0" }); await app.StartAsync();`
// then `Program.BaseAddress(app)`; `app.Services.GetRequiredService<Store>()` is the storage.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FensaZo.Stubs.Server
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var app = Build(args);
            if (string.IsNullOrEmpty(app.Configuration["urls"]))
                app.Urls.Add("http://127.0.0.1:8080");
            await app.RunAsync();
        }

        /// <summary>
        /// Builds the server without starting it. seedPath (else the `seed` setting, else the
        /// seed.json beside the assembly) is read once; every instance has its own storage.
        /// </summary>
        public static WebApplication Build(string[] args, string seedPath = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args ?? new string[0],
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            seedPath = seedPath ?? builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
            var store = Store.Load(seedPath);
            builder.Services.AddSingleton(store);

            var app = builder.Build();
            var logRequests = string.Equals(app.Configuration["log-requests"], "true", StringComparison.OrdinalIgnoreCase);
            app.Use(async (context, next) =>
            {
                var watch = Stopwatch.StartNew();
                context.Response.OnStarting(() =>
                {
                    // the app keeps the support code it is given and echoes it on later calls
                    var code = context.Request.Headers["x-pb-supportcode"].FirstOrDefault() ?? "SC-" + Store.NewToken(6);
                    context.Response.Headers["x-pb-supportcode"] = code;
                    context.Response.Headers["x-pb-api-time-taken-ms"] = watch.ElapsedMilliseconds.ToString();
                    return Task.CompletedTask;
                });
                await next();
                if (logRequests)
                    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {context.Request.Method} {context.Request.Host}{context.Request.PathBase}{context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
            });
            app.UsePathBase("/api");
            app.UseRouting();
            SignIn.Map(app, store);
            WebHost.Map(app, store);
            BackEnd.Map(app, store);
            return app;
        }

        /// <summary>The first address the started server listens on, e.g. http://127.0.0.1:41234.</summary>
        public static string BaseAddress(WebApplication app)
        {
            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            return (addresses?.Addresses.FirstOrDefault() ?? app.Urls.First()).TrimEnd('/');
        }

        /// <summary>
        /// A query parameter decoded the way the app encodes it: %XX only. '+' stays '+', since the
        /// app puts filters into URLs unencoded and an ISO time may carry a '+' offset.
        /// </summary>
        public static string Query(HttpContext context, string name)
        {
            var q = context.Request.QueryString.Value;
            if (string.IsNullOrEmpty(q)) return null;
            foreach (var part in q.TrimStart('?').Split('&'))
            {
                if (part.Length == 0) continue;
                var eq = part.IndexOf('=');
                var key = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq));
                if (key == name)
                    return eq < 0 ? string.Empty : Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            return null;
        }

        public static int? QueryInt(HttpContext context, string name)
        {
            return int.TryParse(Query(context, name), out var v) ? v : (int?)null;
        }

        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static IResult Json(JsonNode body, int status = 200)
        {
            return Results.Text(body == null ? "null" : body.ToJsonString(JsonOptions), "application/json", Encoding.UTF8, status);
        }

        public static IResult Error(int status, string message, string key = "message")
        {
            return Json(new JsonObject { [key] = message, ["status"] = status }, status);
        }

        public static async Task<JsonObject> ReadObject(HttpContext context)
        {
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                var text = await reader.ReadToEndAsync();
                if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
                try
                {
                    return JsonNode.Parse(text) as JsonObject;
                }
                catch (System.Text.Json.JsonException)
                {
                    return null;
                }
            }
        }

        /// <summary>(id, secret) of an `Authorization: Basic` header, or nulls.</summary>
        public static (string, string) BasicCredentials(HttpContext context)
        {
            var header = context.Request.Headers["Authorization"].FirstOrDefault();
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return (null, null);
            try
            {
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                var colon = text.IndexOf(':');
                return colon < 0 ? (text, null) : (text.Substring(0, colon), text.Substring(colon + 1));
            }
            catch (FormatException)
            {
                return (null, null);
            }
        }
    }
}
