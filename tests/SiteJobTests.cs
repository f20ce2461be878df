/*
 * Each test starts the site program with a password and a studio pointed at the site's URL, then
 * drives the studio's server-list, download, update, ads and telemetry paths. It checks both the
 * studio's JSON and what the site served or printed. The site prints each request line with its
 * body, so tests that only need to know a request arrived wait on the site's output. The using
 * declarations dispose the studio before the site at the end of each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace StudioTests
{
    // The jobs that talk to the studio's web site and games server, here its stand-in in stubs/.
    public class SiteJobTests
    {
        /// <summary>
        /// Given to the site at start and sent as pass to the studio's server-list. Any other value
        /// must give authError.
        /// </summary>
        private const string Password = "perde-2026";

        [Fact]
        public async Task ServerListAnswersTheGamesOfTheServer()
        {
            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url);
            // Without a url argument, the studio is expected to use the site it was started with.
            // The site lists a single game, not yet present in the studio's games folder.
            JsonNode list = await studio.GetJsonAsync("api/games/server-list?pass=" + Password);
            Assert.True(list["connected"]!.GetValue<bool>());
            JsonNode game = list["items"]!.AsArray().Single()!;
            Assert.Equal("Ornek Oyun.plato.json", game["fileName"]!.GetValue<string>());
            Assert.False(game["isDownloaded"]!.GetValue<bool>());
        }

        [Fact]
        public async Task AWrongServerPasswordAnswersAuthErrorAndNoList()
        {
            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url);
            // Here the server address is given explicitly as the site's oyunlar/ path. With a
            // wrong pass, the answer must flag authError and carry no items member at all.
            string server = Uri.EscapeDataString(site.Url + "oyunlar/");
            JsonNode list = await studio.GetJsonAsync($"api/games/server-list?url={server}&pass=yanlis");
            Assert.True(list["authError"]!.GetValue<bool>());
            Assert.Null(list["items"]);
        }

        [Fact]
        public async Task ServerDownloadPutsTheGameIntoTheFolder()
        {
            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url);
            // The studio must take downloadUrl and fileName from its own list answer and save the
            // file under that name in its games folder.
            JsonNode game = (await studio.GetJsonAsync("api/games/server-list?pass=" + Password))["items"]![0]!;
            string url = game["downloadUrl"]!.GetValue<string>();
            JsonNode result = await studio.PostJsonAsync("api/games/server-download", new JsonObject { ["url"] = url, ["fileName"] = game["fileName"]!.GetValue<string>() }.ToJsonString());

            string games = (await studio.GetJsonAsync("api/status"))["gamesFolder"]!.GetValue<string>();
            Assert.Equal(Path.Combine(games, "Ornek Oyun.plato.json"), result["filePath"]!.GetValue<string>());
            // The saved bytes are compared with a direct fetch of the same URL from the site.
            Assert.Equal(await site.Client.GetByteArrayAsync(url), File.ReadAllBytes(result["filePath"]!.GetValue<string>()));
            // A second listing must now mark the game as downloaded.
            Assert.True((await studio.GetJsonAsync("api/games/server-list?pass=" + Password))["items"]![0]!["isDownloaded"]!.GetValue<bool>());
        }

        [Fact]
        public async Task UpdateCheckAnswersTheSitesVersion()
        {
            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url);
            JsonNode version = await studio.GetJsonAsync("api/update/check");
            // Version.Parse compares numerically component by component, so the site's version
            // must be above the 5.9.9 the studio reports in LocalJobTests.
            Assert.True(Version.Parse(version["version"]!.GetValue<string>()) > Version.Parse("5.9.9"));
        }

        [Fact]
        public async Task WithoutTheSiteUpdateCheckFailsAndAdsAreOff()
        {
            using RunningProgram studio = RunningProgram.StartStudio("http://127.0.0.1:9/");
            // With this site address the test expects nothing to answer. The update check must
            // give ok false with a non-empty error, and ads must be off.
            JsonNode check = await studio.GetJsonAsync("api/update/check");
            Assert.False(check["ok"]!.GetValue<bool>());
            Assert.False(string.IsNullOrEmpty(check["error"]!.GetValue<string>()));
            Assert.False((await studio.GetJsonAsync("api/ads/config"))["enabled"]!.GetValue<bool>());
        }

        [Fact]
        public async Task UpdateUnpacksThePackageOverTheProgramFolder()
        {
            // The built studio is copied, with its subfolders, into a fresh temporary program
            // folder. The update can then overwrite files there without touching the build output.
            string built = Path.GetDirectoryName(RunningProgram.BuiltDll("StudioDll"))!;
            string programDir = Directory.CreateTempSubdirectory("studio-program-").FullName;
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(programDir, Path.GetRelativePath(built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest);
            }

            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url, Path.Combine(programDir, "Studio.dll"));
            // Starts an update and polls up to 100 times at 100 ms, about ten seconds. It returns
            // once downloading has stopped and the status text differs from the text read before
            // the start.
            async Task<JsonNode> UpdateAsync()
            {
                string before = (await studio.GetJsonAsync("api/update/status"))["status"]!.GetValue<string>();
                Assert.True((await studio.PostJsonAsync("api/update/start", "{}"))["started"]!.GetValue<bool>());
                JsonNode status = await studio.GetJsonAsync("api/update/status");
                for (int i = 0; i < 100 && (status["isDownloading"]!.GetValue<bool>() || status["status"]!.GetValue<string>() == before); i++)
                {
                    Thread.Sleep(100);
                    status = await studio.GetJsonAsync("api/update/status");
                }
                return status;
            }

            // An explicit url that does not answer must report started false.
            Assert.False((await studio.PostJsonAsync("api/update/start", "{\"url\":\"http://127.0.0.1:9/mac_update.zip\"}"))["started"]!.GetValue<bool>());

            // A folder is created where the package's notes file is written, which makes unpacking
            // fail. The status must then start with the error text, with progress below 100.
            string notes = Path.Combine(programDir, "guncelleme_notlari.txt");
            Directory.CreateDirectory(notes);
            JsonNode failed = await UpdateAsync();
            Assert.StartsWith("Güncelleme hatası", failed["status"]!.GetValue<string>());
            Assert.True(failed["progress"]!.GetValue<double>() < 100);

            // With that folder removed, a second run must reach progress 100, write the notes file
            // and replace StudioUI/surum.txt with the package's version line.
            Directory.Delete(notes);
            Assert.Equal(100, (await UpdateAsync())["progress"]!.GetValue<double>());
            Assert.True(File.Exists(Path.Combine(programDir, "guncelleme_notlari.txt")));
            Assert.Equal("6.0.0\n", File.ReadAllText(Path.Combine(programDir, "StudioUI", "surum.txt")));
            Directory.Delete(programDir, true);
        }

        [Fact]
        public async Task AdsConfigIsTheSitesConfig()
        {
            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url);
            JsonNode config = await studio.GetJsonAsync("api/ads/config");
            Assert.True(config["enabled"]!.GetValue<bool>());
            Assert.Equal("Yeni sezon oyunları", config["title"]!.GetValue<string>());
        }

        [Fact]
        public async Task AdViewRequestsTheEmbedUrl()
        {
            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url);
            // The studio answers ok. The test then waits for the site to print the GET of the
            // embed path with an empty body, which shows the request was made.
            Assert.True((await studio.PostJsonAsync("api/ads/view", "{}"))["ok"]!.GetValue<bool>());
            site.WaitForOutput(line => line == "GET /reklam/embed.php");
        }

        [Fact]
        public async Task TelemetryPostsTheSignalToTheSite()
        {
            using RunningProgram site = RunningProgram.StartSite(Password);
            using RunningProgram studio = RunningProgram.StartStudio(site.Url);
            await studio.PostJsonAsync("api/telemetry", "{\"event\":\"gosteri_basladi\",\"projectName\":\"Bahar Gala\",\"trackCount\":2}");
            // The site prints bodies as they come, and the test waits for a line holding only },
            // taken as the end of the posted JSON.
            site.WaitForOutput(line => line == "}");
            string output = site.Output();
            string marker = "POST /indir/telemetry.php";
            // Everything after the telemetry request line's path is parsed as the signal.
            JsonNode signal = JsonNode.Parse(output[(output.IndexOf(marker, StringComparison.Ordinal) + marker.Length)..])!;
            Assert.Equal("gosteri_basladi", signal["event"]!.GetValue<string>());
            Assert.Equal("Bahar Gala", signal["projectName"]!.GetValue<string>());
            Assert.Equal(2, signal["trackCount"]!.GetValue<int>());
            // The studio must keep the given fields and add a deviceId of exactly 16 characters.
            Assert.Equal(16, signal["deviceId"]!.GetValue<string>().Length);
        }
    }
}
