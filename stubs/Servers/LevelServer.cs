// Stand-in for the game's level server (https://levels.example/, random-level ratings): a loopback HTTP server
// that takes level uploads at POST /upload.php and serves them back at GET /<folder>/<name>.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Servers
{
    public class LevelServer : IDisposable
    {
        readonly WebApplication app;

        public string Url { get; }

        public LevelServer(string storageDir)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
            app = builder.Build();
            app.Urls.Add("http://127.0.0.1:0");

            app.MapPost("/upload.php", async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                string folder = form["folder"];
                var file = form.Files.GetFile("file");
                if (file == null || Bad(folder) || Bad(file.FileName))
                    return Results.BadRequest("bad upload");
                var dir = Path.Combine(storageDir, folder);
                Directory.CreateDirectory(dir);
                using (var output = File.Create(Path.Combine(dir, file.FileName)))
                    await file.CopyToAsync(output);
                return Results.Text("ok");
            });

            app.MapGet("/{folder}/{name}", (string folder, string name) =>
            {
                var path = Path.Combine(storageDir, folder, name);
                if (Bad(folder) || Bad(name) || !File.Exists(path))
                    return Results.NotFound();
                return Results.Bytes(File.ReadAllBytes(path), "application/octet-stream");
            });

            app.Start();
            Url = app.Urls.First().TrimEnd('/') + "/";
        }

        static bool Bad(string name)
        {
            return string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('\\') || name.Contains("..");
        }

        // The default console lifetime would swallow Ctrl+C and SIGTERM meant for the whole process.
        class NoLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
