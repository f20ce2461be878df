// Stand-in for the studio's web site and games server: serves the site's paths from site/ on 127.0.0.1
// and prints every request it gets, so that the studio can be run and tested on this machine.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace StudioSite
{
    public static class Program
    {
        private static readonly string SiteFolder = Path.Combine(AppContext.BaseDirectory, "site");
        private static string _password = "";

        public static async Task Main(string[] args)
        {
            int port = int.Parse(args[0]);
            _password = args[1];
            string siteUrl = $"http://127.0.0.1:{port}/";

            using HttpListener listener = new HttpListener();
            listener.Prefixes.Add(siteUrl);
            listener.Start();
            Console.WriteLine("STUDIO_SITE_READY:" + siteUrl);

            while (listener.IsListening)
            {
                HttpListenerContext ctx = await listener.GetContextAsync();
                _ = Task.Run(() => HandleRequestAsync(ctx));
            }
        }

        private static async Task HandleRequestAsync(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;
            try
            {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                string body = await reader.ReadToEndAsync();
                Console.WriteLine($"{req.HttpMethod} {req.Url?.PathAndQuery} {body}".TrimEnd());

                string path = Uri.UnescapeDataString(req.Url?.AbsolutePath ?? "/").TrimStart('/');
                if (path == "oyunlar/list.php")
                {
                    await ServeGamesListAsync(req, res);
                }
                else if ((path == "indir/telemetry.php" && req.HttpMethod == "POST") || (path == "reklam/embed.php" && req.HttpMethod == "GET"))
                {
                    await WriteAsync(res, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
                }
                else
                {
                    await ServeSiteFileAsync(res, path);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Hata: " + ex.Message);
                res.StatusCode = 500;
                res.Close();
            }
        }

        private static async Task ServeGamesListAsync(HttpListenerRequest req, HttpListenerResponse res)
        {
            if (req.QueryString["sifre"] != _password)
            {
                await WriteAsync(res, "application/json", Encoding.UTF8.GetBytes("{\"authError\":true}"));
                return;
            }

            res.AddHeader("X-Plato-Auth", "verified");
            string? download = req.QueryString["download"];
            if (download != null)
            {
                await ServeSiteFileAsync(res, "oyunlar/" + Path.GetFileName(download));
                return;
            }

            var games = new JsonArray();
            foreach (var info in new DirectoryInfo(Path.Combine(SiteFolder, "oyunlar")).GetFiles().OrderBy(f => f.Name))
            {
                games.Add(new JsonObject
                {
                    ["file"] = info.Name,
                    ["size"] = info.Length,
                    ["date"] = info.LastWriteTime.ToString("dd.MM.yyyy HH:mm")
                });
            }
            await WriteAsync(res, "application/json", Encoding.UTF8.GetBytes(games.ToJsonString()));
        }

        private static async Task ServeSiteFileAsync(HttpListenerResponse res, string path)
        {
            string fullPath = Path.Combine(SiteFolder, path);
            string contentType = Path.GetExtension(fullPath) == ".json" ? "application/json" : "application/octet-stream";
            if (File.Exists(fullPath) && Path.GetFileName(fullPath) != "sifre.txt")
            {
                await WriteAsync(res, contentType, await File.ReadAllBytesAsync(fullPath));
            }
            else if (fullPath.EndsWith(".zip") && Directory.Exists(fullPath[..^".zip".Length]))
            {
                // the update package is zipped from its folder when it is asked for
                using var zip = new MemoryStream();
                ZipFile.CreateFromDirectory(fullPath[..^".zip".Length], zip);
                await WriteAsync(res, "application/zip", zip.ToArray());
            }
            else
            {
                res.StatusCode = 404;
                res.Close();
            }
        }

        private static async Task WriteAsync(HttpListenerResponse res, string contentType, byte[] bytes)
        {
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes);
            res.Close();
        }
    }
}
