/*
 * Drives the studio program end to end over HTTP. Each test starts its own instance through
 * RunningProgram.StartStudio with a fresh temporary home, calls its api paths through the shared
 * HttpClient, and checks both the JSON answers and the files left on disk. The private helpers
 * build shared fixtures: Track makes repeatable byte contents, StoreTwoTracksAndFuayeAsync places
 * three known audio files, and Project wraps three paths into the body that the save, export and
 * load tests pass around. Folder paths are always read back from api/status rather than built by
 * the test, so the tests follow wherever the studio puts its folders under the temporary home.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace StudioTests
{
    // The jobs that the studio does on this machine alone, each through the running program.
    public class LocalJobTests
    {
        /// <summary>
        /// Byte i is the low eight bits of i * seed + 1, since the byte cast wraps, so contents are
        /// repeatable and differ per seed. For example, Track(1000, 7) starts 1, 8, 15, and its
        /// byte 100 is 701 mod 256 = 189. Tests compare files and ranges against a fresh call
        /// instead of keeping the array.
        /// </summary>
        private static byte[] Track(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * seed + 1)).ToArray();
        }

        /// <summary>
        /// Reads one string member of api/status by name. If the member is absent, the
        /// null-forgiving access fails the test with a NullReferenceException rather than an
        /// assertion message.
        /// </summary>
        private static async Task<string> FolderAsync(RunningProgram studio, string name)
        {
            return (await studio.GetJsonAsync("api/status"))[name]!.GetValue<string>();
        }

        /// <summary>
        /// Stores acilis.mp3 (3000 bytes, seed 3) and final.mp3 (2000 bytes, seed 5) through
        /// api/vault/store and keeps the filePath each answer reports, then writes karsilama.mp3
        /// (1000 bytes, seed 7) straight into the reported fuaye folder on disk. These sizes are
        /// what later tests check: 5000 total vault bytes, a 2000-byte HEAD length and the /1000 in
        /// a content range.
        /// </summary>
        private static async Task<(string first, string second, string fuaye)> StoreTwoTracksAndFuayeAsync(RunningProgram studio)
        {
            string first = (await studio.PostBytesAsync("api/vault/store?name=acilis.mp3", Track(3000, 3)))["filePath"]!.GetValue<string>();
            string second = (await studio.PostBytesAsync("api/vault/store?name=final.mp3", Track(2000, 5)))["filePath"]!.GetValue<string>();
            string fuaye = Path.Combine(await FolderAsync(studio, "fuayeFolder"), "karsilama.mp3");
            await File.WriteAllBytesAsync(fuaye, Track(1000, 7));
            return (first, second, fuaye);
        }

        /// <summary>
        /// Builds a save body whose projectData holds one item in each of playlist, cues and
        /// fuayePlaylist, each with the given path and its file name. Tests pass either real paths
        /// or paths that do not exist, to see how load and export treat them. The outer name
        /// decides the written file name, so Gala gives Gala.plato.json.
        /// </summary>
        private static string Project(string name, string first, string second, string fuaye)
        {
            return new JsonObject
            {
                ["name"] = name,
                ["projectData"] = new JsonObject
                {
                    ["name"] = name,
                    ["playlist"] = new JsonArray(
                        new JsonObject { ["title"] = "Açılış", ["fileName"] = Path.GetFileName(first), ["filePath"] = first }),
                    ["cues"] = new JsonArray(
                        new JsonObject { ["title"] = "Final", ["fileName"] = Path.GetFileName(second), ["filePath"] = second }),
                    ["fuayePlaylist"] = new JsonArray(
                        new JsonObject { ["title"] = "Karşılama", ["fileName"] = Path.GetFileName(fuaye), ["filePath"] = fuaye })
                }
            }.ToJsonString();
        }

        /// <summary>
        /// Collects the filePath of every item in one named list of a load answer, in order, so a
        /// test can compare the whole list with a one-element array.
        /// </summary>
        private static string[] PlaylistPaths(JsonNode load, string list)
        {
            return load["projectData"]![list]!.AsArray().Select(item => item!["filePath"]!.GetValue<string>()).ToArray();
        }

        [Fact]
        public async Task StartPrintsTheReadyUrlAndServes()
        {
            using var studio = RunningProgram.StartStudio();
            // The ready line must give a loopback URL with a port and a trailing slash, because
            // RunningProgram uses it as the HttpClient base address and relative paths like
            // api/status resolve against it.
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", studio.Url);

            // An OPTIONS preflight must succeed and must name the studio's own origin, which is
            // the URL without its trailing slash, since that is the form an Origin header takes.
            using var response = await studio.Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "api/status"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(studio.Url.TrimEnd('/'), response.Headers.GetValues("Access-Control-Allow-Origin").Single());

            // A POST carrying a foreign Origin header must get 403 before it runs. The empty games
            // folder proves the save did not happen, since a save of Gala would leave a file
            // there.
            var fromAnotherSite = new HttpRequestMessage(HttpMethod.Post, "api/games/save") { Content = new StringContent("{\"name\":\"Gala\"}") };
            fromAnotherSite.Headers.Add("Origin", "http://example.org");
            using var refused = await studio.Client.SendAsync(fromAnotherSite);
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Empty(Directory.GetFiles(await FolderAsync(studio, "gamesFolder")));
        }

        [Fact]
        public async Task StudioScreenIsServedFromBesideTheProgram()
        {
            using var studio = RunningProgram.StartStudio();
            // The root path must serve UTF-8 HTML that refers to the api paths the page calls.
            using var page = await studio.Client.GetAsync("/");
            Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType!.ToString());
            string html = await page.Content.ReadAsStringAsync();
            Assert.Contains("/api/status", html);
            Assert.Contains("/api/games/list", html);

            // index.html must return exactly the same text as the root path, and an unknown page
            // must give 404.
            Assert.Equal(html, await studio.Client.GetStringAsync("index.html"));
            Assert.Equal(HttpStatusCode.NotFound, (await studio.Client.GetAsync("yok.html")).StatusCode);
        }

        [Fact]
        public async Task StatusTellsVersionFoldersAndUpdateState()
        {
            using var studio = RunningProgram.StartStudio();
            // The reported version 5.9.9 is also the floor that SiteJobTests compares the site's
            // update version against.
            JsonNode status = await studio.GetJsonAsync("api/status");
            Assert.Equal("5.9.9", status["version"]!.GetValue<string>());
            string games = status["gamesFolder"]!.GetValue<string>();
            // The games folder must sit under Documents inside the HOME that RunningProgram set,
            // so this test and the others only write inside the temporary home.
            Assert.Equal(Path.Combine(studio.Home, "Documents", "GalnoVan Oyunlar"), games);
            Assert.True(Directory.Exists(status["fuayeFolder"]!.GetValue<string>()));
            Assert.True(Directory.Exists(status["announcementsFolder"]!.GetValue<string>()));
            Assert.Equal(100, status["batteryPercent"]!.GetValue<int>());
            Assert.Equal("Hazır", status["updateStatus"]!.GetValue<string>());
        }

        [Fact]
        public async Task SleepPreventionFollowsTheRequest()
        {
            using var studio = RunningProgram.StartStudio();
            // Sleep prevention starts on in a fresh home.
            Assert.True((await studio.GetJsonAsync("api/status"))["preventSleep"]!.GetValue<bool>());

            // The switch is accepted both as a prevent query value and as an enable member of a
            // JSON body. Each answer and the following status show the value from the last call.
            Assert.False((await studio.PostJsonAsync("api/sleep?prevent=false", ""))["preventSleep"]!.GetValue<bool>());
            Assert.False((await studio.GetJsonAsync("api/status"))["preventSleep"]!.GetValue<bool>());
            Assert.True((await studio.PostJsonAsync("api/sleep", "{\"enable\":true}"))["preventSleep"]!.GetValue<bool>());
        }

        [Fact]
        public async Task OpenFolderAnswersTheFolderOfTheTarget()
        {
            using var studio = RunningProgram.StartStudio();
            // open-folder takes its target from either the JSON body or the query string. For
            // fuaye and anons, the answered folder must equal the one status reports.
            Assert.Equal(await FolderAsync(studio, "fuayeFolder"), (await studio.PostJsonAsync("api/open-folder", "{\"target\":\"fuaye\"}"))["folder"]!.GetValue<string>());
            Assert.Equal(await FolderAsync(studio, "announcementsFolder"), (await studio.PostJsonAsync("api/open-folder?target=anons", ""))["folder"]!.GetValue<string>());

            // For hotkeys there is no status member to compare with, so only the folder's
            // existence is checked, with its path as the failure message.
            string hotkeys = (await studio.PostJsonAsync("api/open-folder?target=hotkeys", ""))["folder"]!.GetValue<string>();
            Assert.True(Directory.Exists(hotkeys), hotkeys);
        }

        [Fact]
        public async Task CapabilitiesTellThePlatform()
        {
            using var studio = RunningProgram.StartStudio();
            JsonNode caps = await studio.GetJsonAsync("api/system/capabilities");
            // Both flags are compared with whether the test process itself runs on macOS, so the
            // same assertion holds on every platform.
            Assert.Equal(OperatingSystem.IsMacOS(), caps["isMac"]!.GetValue<bool>());
            Assert.Equal(OperatingSystem.IsMacOS(), caps["muteOthersSupported"]!.GetValue<bool>());
        }

        [Fact]
        public async Task MuteOthersAnswersForThePlatform()
        {
            using var studio = RunningProgram.StartStudio();
            JsonNode result = await studio.PostJsonAsync("api/system/mute-others", "{\"enable\":false}");
            Assert.True(result["ok"]!.GetValue<bool>());
            Assert.False(result["enabled"]!.GetValue<bool>());
            // Turning muting off answers ok and enabled false everywhere, but applied is true only
            // when running on macOS.
            Assert.Equal(OperatingSystem.IsMacOS(), result["applied"]!.GetValue<bool>());
        }

        [Fact]
        public async Task AccessibilitySettingsOpenOnlyOnMac()
        {
            using var studio = RunningProgram.StartStudio();
            JsonNode result = await studio.PostJsonAsync("api/system/open-accessibility", "");
            // opened follows the platform in the same way, with an empty body.
            Assert.Equal(OperatingSystem.IsMacOS(), result["opened"]!.GetValue<bool>());
        }

        [Fact]
        public async Task SessionComesBackAsSaved()
        {
            using var studio = RunningProgram.StartStudio();
            // A fresh home has no session and load reports empty.
            Assert.True((await studio.GetJsonAsync("api/session/load"))["empty"]!.GetValue<bool>());

            string session = "{\"playlist\":[{\"title\":\"Açılış\"},{\"title\":\"Final\"}],\"currentIndex\":1}";
            Assert.True((await studio.PostJsonAsync("api/session/save", session))["ok"]!.GetValue<bool>());
            // After a save, load must return the saved text exactly as a string, so the studio may
            // not reformat or reorder the JSON it keeps.
            Assert.Equal(session, await studio.Client.GetStringAsync("api/session/load"));
        }

        [Fact]
        public async Task GamesListShowsTheGameFilesOfTheFolder()
        {
            using var studio = RunningProgram.StartStudio();
            string games = await FolderAsync(studio, "gamesFolder");
            // Three game formats are written plus a .txt file that must be left out of the list.
            File.WriteAllText(Path.Combine(games, "Gala.plato.json"), "{}");
            File.WriteAllBytes(Path.Combine(games, "Turne.plato.zip"), new byte[2048]);
            File.WriteAllText(Path.Combine(games, "Eski.pkproj"), "{}");
            File.WriteAllText(Path.Combine(games, "notlar.txt"), "liste dışı");

            JsonNode list = await studio.GetJsonAsync("api/games/list");
            Assert.Equal(games, list["folder"]!.GetValue<string>());
            // The items are sorted by name here, so the studio's own ordering does not matter to
            // the test.
            var items = list["items"]!.AsArray().OrderBy(i => i!["name"]!.GetValue<string>()).ToArray();
            Assert.Equal(new[] { "Eski", "Gala", "Turne" }, items.Select(i => i!["name"]!.GetValue<string>()));
            // After sorting, the formats line up with Eski.pkproj, Gala.plato.json and
            // Turne.plato.zip.
            Assert.Equal(new[] { "PLATO", "JSON", "ZIP PAKETİ" }, items.Select(i => i!["format"]!.GetValue<string>()));
            // The 2048-byte zip is about 0.002 MB, so with two decimal places it must show as 0.00
            // MB.
            Assert.Equal("0.00 MB", items[2]!["sizeFormatted"]!.GetValue<string>());
            // Only the first ten characters, the dd.MM.yyyy day, are compared with today, so the
            // time part of dateFormatted is free.
            Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy"), items[1]!["dateFormatted"]!.GetValue<string>()[..10]);
        }

        [Fact]
        public async Task SetFolderUsesTheGivenFolderAndAnEmptyOneResets()
        {
            using var studio = RunningProgram.StartStudio();
            string original = await FolderAsync(studio, "gamesFolder");
            string other = Path.Combine(studio.Home, "Sahne Oyunlari");

            // set-folder answers the folder it now uses. A later save must land there, and the
            // list must report it as its folder.
            Assert.Equal(other, (await studio.PostJsonAsync("api/games/set-folder", new JsonObject { ["folder"] = other }.ToJsonString()))["folder"]!.GetValue<string>());
            await studio.PostJsonAsync("api/games/save", "{\"name\":\"Gala\"}");
            Assert.True(File.Exists(Path.Combine(other, "Gala.plato.json")));
            Assert.Equal(other, (await studio.GetJsonAsync("api/games/list"))["folder"]!.GetValue<string>());

            // An empty folder string goes back to the default that the test read first, and status
            // must agree.
            Assert.Equal(original, (await studio.PostJsonAsync("api/games/set-folder", "{\"folder\":\"\"}"))["folder"]!.GetValue<string>());
            Assert.Equal(original, await FolderAsync(studio, "gamesFolder"));
        }

        [Fact]
        public async Task SaveWritesTheProjectIntoTheFolder()
        {
            using var studio = RunningProgram.StartStudio();
            // The slash in Gala/Bahar is expected to become an underscore, so the file is named
            // Gala_Bahar.plato.json directly inside the games folder.
            JsonNode saved = await studio.PostJsonAsync("api/games/save", "{\"name\":\"Gala/Bahar\",\"projectData\":{\"playlist\":[{\"title\":\"A\"},{\"title\":\"B\"}]}}");
            Assert.Equal("Gala_Bahar.plato.json", saved["fileName"]!.GetValue<string>());

            string file = Path.Combine(await FolderAsync(studio, "gamesFolder"), "Gala_Bahar.plato.json");
            Assert.Equal(file, saved["filePath"]!.GetValue<string>());
            // The written file's top level is projectData itself, because its two-entry playlist
            // is read straight from the root.
            Assert.Equal(2, JsonNode.Parse(File.ReadAllText(file))!["playlist"]!.AsArray().Count);
        }

        [Fact]
        public async Task LoadRemapsAudioPathsToFilesThatExist()
        {
            using var studio = RunningProgram.StartStudio();
            var (first, second, fuaye) = await StoreTwoTracksAndFuayeAsync(studio);
            // The saved project names paths that do not exist here: a /Volumes path, a C:\ path
            // and a missing path. Load must swap each one for the existing file with the same
            // name, meaning the two vault copies and the fuaye file.
            await studio.PostJsonAsync("api/games/save", Project("Gala", "/Volumes/Eski/acilis.mp3", "C:\\Muzik\\final.mp3", "/yok/karsilama.mp3"));

            // The path is a bare file name, which load must resolve inside the games folder. isZip
            // stays false for a .json project.
            JsonNode load = await studio.GetJsonAsync("api/games/load?path=Gala.plato.json");
            Assert.True(load["ok"]!.GetValue<bool>());
            Assert.False(load["isZip"]!.GetValue<bool>());
            Assert.Equal(new[] { first }, PlaylistPaths(load, "playlist"));
            Assert.Equal(new[] { second }, PlaylistPaths(load, "cues"));
            Assert.Equal(new[] { fuaye }, PlaylistPaths(load, "fuayePlaylist"));
        }

        [Fact]
        public async Task LoadAnswersAnErrorForAMissingFileAndAnEmptyPath()
        {
            using var studio = RunningProgram.StartStudio();
            JsonNode missing = await studio.GetJsonAsync("api/games/load?path=Yok.plato.json");
            Assert.False(missing["ok"]!.GetValue<bool>());
            // The error texts are compared exactly, so any change of the studio's wording breaks
            // these assertions.
            Assert.Equal("Dosya bulunamadı: Yok.plato.json", missing["error"]!.GetValue<string>());

            JsonNode empty = await studio.GetJsonAsync("api/games/load?path=");
            Assert.False(empty["ok"]!.GetValue<bool>());
            Assert.Equal("Dosya yolu belirtilmedi.", empty["error"]!.GetValue<string>());

            // A file that exists but lies in the temporary home, outside the games folder, must be
            // refused with its own error rather than loaded.
            string outside = Path.Combine(studio.Home, "notlar.json");
            File.WriteAllText(outside, "{}");
            Assert.Equal("Yetkisiz dosya konumu.", (await studio.GetJsonAsync("api/games/load?path=" + Uri.EscapeDataString(outside)))["error"]!.GetValue<string>());
        }

        [Fact]
        public async Task DeleteRemovesAGameOfTheFolder()
        {
            using var studio = RunningProgram.StartStudio();
            string file = (await studio.PostJsonAsync("api/games/save", "{\"name\":\"Gala\"}"))["filePath"]!.GetValue<string>();

            // Delete accepts the bare file name that save produced and removes the file at the
            // path save reported.
            Assert.True((await studio.PostJsonAsync("api/games/delete", "{\"path\":\"Gala.plato.json\"}"))["ok"]!.GetValue<bool>());
            Assert.False(File.Exists(file));
        }

        [Fact]
        public async Task DeleteRefusesEverythingOutsideTheGamesFolderAndTheVault()
        {
            using var studio = RunningProgram.StartStudio();
            string games = await FolderAsync(studio, "gamesFolder");
            string outside = Path.Combine(studio.Home, "kisisel.txt");
            File.WriteAllText(outside, "silinmemeli");
            // A sibling folder is made whose path begins with the games folder's path. It is still
            // outside that folder, so the studio must compare whole folder names rather than text
            // prefixes.
            Directory.CreateDirectory(games + " Yedek");

            // The four targets are an absolute file outside, a relative path climbing out, the
            // games folder itself and the sibling. Each must be refused with the same error, and
            // all of them must still exist afterwards.
            foreach (string target in new[] { outside, "../../kisisel.txt", games, games + " Yedek" })
            {
                JsonNode result = await studio.PostJsonAsync("api/games/delete", new JsonObject { ["path"] = target }.ToJsonString());
                Assert.False(result["ok"]!.GetValue<bool>());
                Assert.Equal("Yetkisiz silme konumu.", result["error"]!.GetValue<string>());
            }
            Assert.True(File.Exists(outside));
            Assert.True(Directory.Exists(games));
            Assert.True(Directory.Exists(games + " Yedek"));
        }

        [Fact]
        public async Task ExportZipHoldsTheProjectAndItsAudio()
        {
            using var studio = RunningProgram.StartStudio();
            var (first, second, fuaye) = await StoreTwoTracksAndFuayeAsync(studio);

            // Export takes the same project body as save and writes Gala.plato.zip. Its reported
            // filePath is opened directly.
            JsonNode export = await studio.PostJsonAsync("api/games/export-zip", Project("Gala", first, second, fuaye));
            Assert.Equal("Gala.plato.zip", export["fileName"]!.GetValue<string>());

            using ZipArchive zip = ZipFile.OpenRead(export["filePath"]!.GetValue<string>());
            // Entries are sorted ordinally so the check depends neither on zip order nor on
            // culture. The project json sits at the root, playlist and cue audio under sesler/,
            // and fuaye audio under fuaye/.
            Assert.Equal(new[] { "Gala.plato.json", "fuaye/karsilama.mp3", "sesler/acilis.mp3", "sesler/final.mp3" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            using var entry = new MemoryStream();
            // The cue track's bytes inside the zip must equal the vault copy.
            zip.GetEntry("sesler/final.mp3")!.Open().CopyTo(entry);
            Assert.Equal(File.ReadAllBytes(second), entry.ToArray());
        }

        [Fact]
        public async Task LoadOfAnExportedZipPointsAtTheUnpackedAudio()
        {
            using var studio = RunningProgram.StartStudio();
            var (first, second, fuaye) = await StoreTwoTracksAndFuayeAsync(studio);
            string zipPath = (await studio.PostJsonAsync("api/games/export-zip", Project("Gala", first, second, fuaye)))["filePath"]!.GetValue<string>();
            // Clearing the vault and deleting the fuaye file leaves the zip as the only copy of
            // the audio. A load that kept the old paths would then fail the byte check below.
            await studio.PostJsonAsync("api/vault/clear", "");
            File.Delete(fuaye);

            // Here the full zip path is escaped into the query rather than given as a bare name.
            JsonNode load = await studio.GetJsonAsync("api/games/load?path=" + Uri.EscapeDataString(zipPath));
            Assert.True(load["isZip"]!.GetValue<bool>());
            // Load is expected to unpack into Extracted/Gala inside the games folder and rewrite
            // every list's paths into that folder.
            string extracted = Path.Combine(await FolderAsync(studio, "gamesFolder"), "Extracted", "Gala");
            Assert.Equal(extracted, load["extractedDir"]!.GetValue<string>());
            Assert.Equal(new[] { Path.Combine(extracted, "sesler", "acilis.mp3") }, PlaylistPaths(load, "playlist"));
            Assert.Equal(new[] { Path.Combine(extracted, "sesler", "final.mp3") }, PlaylistPaths(load, "cues"));
            Assert.Equal(new[] { Path.Combine(extracted, "fuaye", "karsilama.mp3") }, PlaylistPaths(load, "fuayePlaylist"));
            // Comparing with a fresh Track(3000, 3) shows that the unpacked file holds the
            // original bytes, since the vault copy is already gone.
            Assert.Equal(Track(3000, 3), File.ReadAllBytes(Path.Combine(extracted, "sesler", "acilis.mp3")));
        }

        [Fact]
        public async Task DownloadZipAnswersTheZipOr404()
        {
            using var studio = RunningProgram.StartStudio();
            var (first, second, fuaye) = await StoreTwoTracksAndFuayeAsync(studio);
            string zipPath = (await studio.PostJsonAsync("api/games/export-zip", Project("Gala", first, second, fuaye)))["filePath"]!.GetValue<string>();

            // download-zip finds the export by project name and answers it typed application/zip,
            // with the same bytes as the file.
            using var response = await studio.Client.GetAsync("api/games/download-zip?name=Gala");
            Assert.Equal("application/zip", response.Content.Headers.ContentType!.ToString());
            Assert.Equal(File.ReadAllBytes(zipPath), await response.Content.ReadAsByteArrayAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await studio.Client.GetAsync("api/games/download-zip?name=Yok")).StatusCode);

            // A copy of the zip outside the games folder, asked for by path, must give 404 just
            // like an unknown name.
            string outside = Path.Combine(studio.Home, "Gala.plato.zip");
            File.Copy(zipPath, outside);
            Assert.Equal(HttpStatusCode.NotFound, (await studio.Client.GetAsync("api/games/download-zip?path=" + Uri.EscapeDataString(outside))).StatusCode);
        }

        [Fact]
        public async Task AnnouncementsAreStoredInTheirFolder()
        {
            using var studio = RunningProgram.StartStudio();
            string folder = await FolderAsync(studio, "announcementsFolder");
            // A name with an extension is kept as given, while Kapanis without one is stored as
            // Kapanis.mp3. Each file must hold exactly the posted bytes.
            await studio.PostBytesAsync("api/anons/store?name=Giris.wav", Track(500, 3));
            JsonNode second = await studio.PostBytesAsync("api/anons/store?name=Kapanis", Track(700, 5));

            Assert.Equal("Kapanis.mp3", second["fileName"]!.GetValue<string>());
            Assert.Equal(Track(500, 3), File.ReadAllBytes(Path.Combine(folder, "Giris.wav")));
            Assert.Equal(Track(700, 5), File.ReadAllBytes(Path.Combine(folder, "Kapanis.mp3")));
        }

        [Fact]
        public async Task VaultCountsStoredFilesAndClears()
        {
            using var studio = RunningProgram.StartStudio();
            // Two stores of 3000 and 2000 bytes must give count 2 and totalBytes 5000.
            await studio.PostBytesAsync("api/vault/store?name=acilis.mp3", Track(3000, 3));
            await studio.PostBytesAsync("api/vault/store?name=final.mp3", Track(2000, 5));

            JsonNode stats = await studio.GetJsonAsync("api/vault/stats");
            Assert.Equal(2, stats["count"]!.GetValue<int>());
            Assert.Equal(5000, stats["totalBytes"]!.GetValue<long>());
            // clear reports the 2 files it deleted, and stats then count 0.
            Assert.Equal(2, (await studio.PostJsonAsync("api/vault/clear", ""))["deletedCount"]!.GetValue<int>());
            Assert.Equal(0, (await studio.GetJsonAsync("api/vault/stats"))["count"]!.GetValue<int>());
        }

        [Fact]
        public async Task AudioIsStreamedByPathAndByFileName()
        {
            using var studio = RunningProgram.StartStudio();
            var (first, _, _) = await StoreTwoTracksAndFuayeAsync(studio);

            // A HEAD by fileName must find final.mp3 among the stored files and report its
            // 2000-byte length.
            using var head = await studio.Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "api/audio?fileName=final.mp3"));
            Assert.Equal(HttpStatusCode.OK, head.StatusCode);
            Assert.Equal(2000, head.Content.Headers.ContentLength);

            // A GET by full path must answer the acilis track typed audio/mpeg, with all 3000
            // bytes.
            using var get = await studio.Client.GetAsync("api/audio?path=" + Uri.EscapeDataString(first));
            Assert.Equal("audio/mpeg", get.Content.Headers.ContentType!.ToString());
            Assert.Equal(Track(3000, 3), await get.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task AudioFindsACopiedTitleAnswersRangesAnd404ForUnknown()
        {
            using var studio = RunningProgram.StartStudio();
            await StoreTwoTracksAndFuayeAsync(studio);

            // The title karsilama (Kopya) has no file of its own, and the studio is expected to
            // match it to karsilama.mp3 in the fuaye folder. The Range 100-199 is inclusive, so
            // the 206 answer holds 100 bytes.
            var request = new HttpRequestMessage(HttpMethod.Get, "api/audio?title=" + Uri.EscapeDataString("karsilama (Kopya)"));
            request.Headers.Range = new RangeHeaderValue(100, 199);
            using var slice = await studio.Client.SendAsync(request);
            Assert.Equal(HttpStatusCode.PartialContent, slice.StatusCode);
            // Those 100 bytes match the header 100-199/1000 and the exclusive slice [100..200] of
            // the 1000-byte track.
            Assert.Equal("bytes 100-199/1000", slice.Content.Headers.ContentRange!.ToString());
            Assert.Equal(Track(1000, 7)[100..200], await slice.Content.ReadAsByteArrayAsync());

            // A title matching nothing gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await studio.Client.GetAsync("api/audio?title=Bilinmeyen")).StatusCode);

            // An existing text file in the temporary home, asked for by path, must also give 404.
            string notAudio = Path.Combine(studio.Home, "notlar.txt");
            File.WriteAllText(notAudio, "ses değil");
            Assert.Equal(HttpStatusCode.NotFound, (await studio.Client.GetAsync("api/audio?path=" + Uri.EscapeDataString(notAudio))).StatusCode);
        }

        [Fact]
        [UnsupportedOSPlatform("windows")]
        public async Task OpenUrlHandsTheUrlToTheOsWithHttps()
        {
            // A script named xdg-open is written to a new temporary folder and made executable. It
            // appends its first argument and a newline to opened.txt beside itself. StartStudio
            // puts that folder first on PATH, so the studio's request to open a URL runs this
            // script.
            string bin = Directory.CreateTempSubdirectory("studio-open-").FullName;
            string opener = Path.Combine(bin, "xdg-open");
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened.txt\"\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var studio = RunningProgram.StartStudio(pathDir: bin);

            Assert.True((await studio.PostJsonAsync("api/open-url", "{\"url\":\"example.org\"}"))["ok"]!.GetValue<bool>());
            string opened = Path.Combine(bin, "opened.txt");
            // The script runs in another process, so the test polls up to 100 times at 50 ms,
            // about five seconds, for the file to appear.
            for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(50);
            Assert.Equal("https://example.org\n", File.ReadAllText(opened));
            Directory.Delete(bin, true);
        }
    }
}
