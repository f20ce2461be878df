using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Linq;

namespace LordeVio.Mac
{
    /// <summary>
    /// All members are static, so every field below is shared by the accept loop, every
    /// concurrently running request task and the background update task.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Sent in the User-Agent header, reported by /api/status, returned when an update check
        /// fails, and included in the telemetry payload.
        /// </summary>
        public const string CurrentVersion = "5.9.9";
        /// <summary>
        /// The environment variable, when set, replaces the default base for every remote URL in
        /// this class. /api/update/start only accepts download URLs that begin with this value, so
        /// a different base also changes which update URLs pass.
        /// </summary>
        public static readonly string SiteBaseUrl = Environment.GetEnvironmentVariable("STUDIO_SITE_URL") ?? "https://www.studio-site.example/rejiprogrami/";
        /// <summary>
        /// Static initializers run in textual order, so SiteBaseUrl is already set when these
        /// derived URLs are built.
        /// </summary>
        public static readonly string VersionJsonUrl = SiteBaseUrl + "indir/version.json";
        public static readonly string MacUpdateDefaultUrl = SiteBaseUrl + "indir/mac_update.zip";
        public static readonly string MacFullDownloadUrl = SiteBaseUrl + "indir/Studio_MacOS.zip";

        /// <summary>
        /// Holds the caffeinate child started by SetSleepPrevention. It is null when sleep
        /// prevention was never enabled or was turned off.
        /// </summary>
        private static Process? _caffeinateProcess;
        /// <summary>
        /// Written by RunMacAutoUpdateAsync on a background task and read directly by the status
        /// endpoints. The scale is 0 to 100.
        /// </summary>
        private static double _updateProgress = 0;
        private static string _updateStatus = "Hazır";
        /// <summary>
        /// Set to true under UpdateLock when an update starts, and reset in the update's finally
        /// block so another update can run after one finishes or fails.
        /// </summary>
        private static bool _isDownloadingUpdate = false;
        /// <summary>
        /// Guards only the check-and-set of _isDownloadingUpdate at the start of an update.
        /// Progress and status fields are written outside it.
        /// </summary>
        private static readonly object UpdateLock = new object();

        /// <summary>
        /// Records the last requested state, not whether caffeinate is actually running. It is set
        /// even on non-macOS systems or when starting the process fails.
        /// </summary>
        private static bool _preventSleepActive = true;

        /// <summary>
        /// A single shared client for all outbound requests. The 10-minute timeout is the outer
        /// limit; most calls also pass their own shorter CancellationTokenSource.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Startup order: set the User-Agent, create folders, enable sleep prevention, bind the
        /// listener, start accepting, then either print the ready marker or open a window. Both
        /// branches then block forever, so the process only ends when it is killed or when
        /// Environment.Exit runs after an update.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // Added once before any request is sent, because later changes to
            // DefaultRequestHeaders on a client already in use are not allowed.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd($"LordeVioProStudioMac/{CurrentVersion}");

            // ensure folders exist
            EnsureDirectoriesExist();

            // prevent sleep initially
            SetSleepPrevention(true);

            // start local server
            int port = FindFreeLocalPort();
            // HttpListener prefixes must end with a slash. The same string is handed to the UI
            // launcher and printed in server-only mode.
            string serverUrl = $"http://127.0.0.1:{port}/";

            using HttpListener listener = new HttpListener();
            listener.Prefixes.Add(serverUrl);
            listener.Start();

            // The accept loop runs on the thread pool and is not awaited, so Main can go on to
            // launch the UI while requests are already being accepted.
            _ = Task.Run(() => AcceptLoopAsync(listener));

            // In server-only mode no window is opened. The line "PLATO_STUDIO_READY:" plus the URL
            // on stdout is how a launching process learns the port.
            if (args.Contains("--server-only", StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine("PLATO_STUDIO_READY:" + serverUrl);
                // An infinite delay keeps Main, and with it the process, alive. The using on the
                // listener is therefore never reached in normal running.
                await Task.Delay(Timeout.Infinite);
            }
            else
            {
                LaunchNativeStudioWindow(serverUrl);
                await Task.Delay(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free ephemeral port on the loopback interface.
        /// The port is read from the bound endpoint and the socket is closed so HttpListener can
        /// bind it next.
        /// </summary>
        private static int FindFreeLocalPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Returns the LordeVio folder under the user's application data and creates it on every
        /// call. If the special folder is empty, the macOS Library/Application Support path under
        /// the home folder is used instead.
        /// </summary>
        private static string GetAppDataFolder()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
            }
            string folder = Path.Combine(appData, "LordeVio");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Resolves the games folder on every call. A path saved in games_folder.txt wins only if
        /// it is non-blank and the directory still exists. Otherwise the "GalnoVan Oyunlar" folder
        /// under Documents is used and created. Because this re-reads the config file each time,
        /// /api/games/set-folder changes are picked up immediately.
        /// </summary>
        private static string GetGamesFolder()
        {
            string appData = GetAppDataFolder();
            string configPath = Path.Combine(appData, "games_folder.txt");
            if (File.Exists(configPath))
            {
                try
                {
                    // Read errors are swallowed, so an unreadable config file quietly falls back
                    // to the default folder.
                    string saved = File.ReadAllText(configPath, Encoding.UTF8).Trim();
                    if (!string.IsNullOrWhiteSpace(saved) && Directory.Exists(saved))
                    {
                        return saved;
                    }
                }
                catch { }
            }

            // Some environments report an empty Documents path. The home folder plus "Documents"
            // is then used instead.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(docs))
            {
                docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            }
            string folder = Path.Combine(docs, "GalnoVan Oyunlar");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string GetFuayeFolder()
        {
            // This subfolder and the announcements folder live inside the games folder, so they
            // move when the games folder is changed.
            string folder = Path.Combine(GetGamesFolder(), "Fuaye Müzikleri");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string GetAnnouncementsFolder()
        {
            string folder = Path.Combine(GetGamesFolder(), "Anonslar");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Creates all four folders at startup. Any failure is swallowed so the server still
        /// starts; later calls to the same getters will hit the same error inside their own request
        /// handlers.
        /// </summary>
        private static void EnsureDirectoriesExist()
        {
            try
            {
                GetAppDataFolder();
                GetGamesFolder();
                GetFuayeFolder();
                GetAnnouncementsFolder();
            }
            catch { }
        }

        /// <summary>
        /// Only acts on macOS. Enabling starts caffeinate with -d and -i, which stop display and
        /// idle sleep, and -w with this process ID, so caffeinate ends by itself when the app
        /// exits. Disabling kills it. Every error is swallowed.
        /// </summary>
        private static void SetSleepPrevention(bool enable)
        {
            _preventSleepActive = enable;
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    if (enable)
                    {
                        // Skips starting a second caffeinate while one is still alive, so repeated
                        // enable requests do not pile up child processes.
                        if (_caffeinateProcess == null || _caffeinateProcess.HasExited)
                        {
                            _caffeinateProcess = Process.Start(new ProcessStartInfo
                            {
                                FileName = "/usr/bin/caffeinate",
                                Arguments = $"-di -w {Environment.ProcessId}",
                                UseShellExecute = false,
                                CreateNoWindow = true
                            });
                        }
                    }
                    else
                    {
                        if (_caffeinateProcess != null && !_caffeinateProcess.HasExited)
                        {
                            // The field is cleared after Kill, so the next enable starts a fresh
                            // process instead of checking a dead one.
                            _caffeinateProcess.Kill();
                            _caffeinateProcess = null;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an anonymous result object that the request handler serializes as-is. On
        /// non-macOS systems nothing is changed and a result marked simulated is returned.
        /// </summary>
        private static object ApplyMuteOtherApps(bool enable)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return new
                {
                    ok = true,
                    enabled = enable,
                    applied = false,
                    simulated = true,
                    note = "macOS üzerinde sistem uyarı sesleri (Alert Volume) kapatılır ve Spotify/Müzik duraklatılır. (Not: macOS'ta her uygulama için ayrı susturma CoreAudio kısıtına tabidir.)"
                };
            }

            try
            {
                string appleScript;
                // Enabling sets the system alert volume to 0 and pauses two media player apps if
                // they are running. Each AppleScript statement sits on its own line so it can
                // become its own -e argument below.
                if (enable)
                {
                    // silence alert volume, pause media
                    appleScript = "set volume alert volume 0\n" +
                                  "if application \"Spotify\" is running then tell application \"Spotify\" to pause\n" +
                                  "if application \"Music\" is running then tell application \"Music\" to pause";
                }
                else
                {
                    // Disabling only restores the alert volume to 100. Paused players are not
                    // resumed.
                    appleScript = "set volume alert volume 100";
                }

                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    Arguments = $"-e \"{appleScript.Replace("\"", "\\\"").Replace("\n", "\" -e \"")}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                // Waits at most 2 seconds and does not check the exit code. applied=true is
                // reported once the process has started, whatever osascript did.
                proc?.WaitForExit(2000);

                return new
                {
                    ok = true,
                    enabled = enable,
                    applied = true,
                    note = enable ? "macOS sistem uyarı sesleri kapatıldı ve Spotify/Müzik duraklatıldı." : "macOS sistem uyarı sesleri normal seviyesine döndürüldü."
                };
            }
            catch (Exception ex)
            {
                return new { ok = false, enabled = enable, applied = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Parses the text of pmset -g batt. The machine counts as on battery when the text
        /// contains "Battery Power". The percent is the run of digits just before the first '%'.
        /// Any failure, or a non-macOS system, yields (false, 100).
        /// </summary>
        private static (bool isOnBattery, int percent) GetPowerStatus()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    using var proc = Process.Start(new ProcessStartInfo
                    {
                        FileName = "/usr/bin/pmset",
                        Arguments = "-g batt",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    if (proc != null)
                    {
                        // Standard output is read to the end before WaitForExit, which keeps a
                        // full output pipe from blocking the child while this code waits on it.
                        string outStr = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit(1500);
                        bool onBattery = outStr.Contains("Battery Power", StringComparison.OrdinalIgnoreCase);
                        int pct = 100;
                        int idx = outStr.IndexOf('%');
                        // idx must be greater than 0 so at least one character can precede the
                        // '%'. If '%' is the first character, the default of 100 stays.
                        if (idx > 0)
                        {
                            // Walks backwards over digits. For "...\t87%; discharging", idx is the
                            // '%', start stops at the tab, and the span "87" parses to 87.
                            int start = idx - 1;
                            while (start >= 0 && char.IsDigit(outStr[start])) start--;
                            // If no digit precedes the '%', the span is empty, TryParse fails and
                            // pct stays 100.
                            if (int.TryParse(outStr.AsSpan(start + 1, idx - start - 1), out int parsedPct)) pct = parsedPct;
                        }
                        return (onBattery, pct);
                    }
                }
            }
            catch { }
            return (false, 100);
        }

        /// <summary>
        /// On macOS it runs the PlatoNativeWindowBin helper next to the app with the URL as its
        /// argument, or opens the URL in the default browser if the helper is missing. On Windows
        /// it opens the first browser found at fixed install paths in app mode with its own
        /// profile, or shell-executes the URL. Other systems get nothing, and every error is
        /// swallowed.
        /// </summary>
        private static void LaunchNativeStudioWindow(string url)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    string winBin = Path.Combine(AppContext.BaseDirectory, "PlatoNativeWindowBin");
                    if (File.Exists(winBin))
                    {
                        Process.Start(new ProcessStartInfo { FileName = winBin, Arguments = url, UseShellExecute = false });
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo { FileName = "/usr/bin/open", Arguments = url, UseShellExecute = false });
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Candidates are checked in array order and the first path that exists is
                    // used.
                    string? browserPath = new[]
                    {
                        "C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe",
                        "C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe",
                        "C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe"
                    }.FirstOrDefault(File.Exists);

                    if (browserPath != null)
                    {
                        // The browser gets a dedicated --user-data-dir under the app-data folder,
                        // together with --app mode, maximized start and extensions turned off.
                        string userDir = Path.Combine(GetAppDataFolder(), "StudioAppProfile");
                        Directory.CreateDirectory(userDir);
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = browserPath,
                            Arguments = $"--app=\"{url}\" --user-data-dir=\"{userDir}\" --start-maximized --disable-extensions",
                            UseShellExecute = false
                        });
                    }
                    else
                    {
                        // With UseShellExecute, the URL is opened by whatever handler the system
                        // has registered for http.
                        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each accepted context is handed to its own task, so a slow request never delays
        /// accepting the next one. Exceptions while the listener is still running are ignored and
        /// the loop continues. Once the listener stops, the loop ends.
        /// </summary>
        private static async Task AcceptLoopAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    _ = Task.Run(() => HandleRequestAsync(ctx));
                }
                catch
                {
                    if (!listener.IsListening) break;
                }
            }
        }

        /// <summary>
        /// Turns backslashes into slashes before taking the last segment, so Windows-style paths
        /// stored in a project still give a bare file name on macOS. For example, "C:\Music\a.mp3"
        /// becomes "a.mp3". Null or blank input gives "".
        /// </summary>
        private static string ExtractCrossPlatformFileName(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) return "";
            string p = rawPath.Trim().Replace('\\', '/');
            int idx = p.LastIndexOf('/');
            if (idx < 0) return p;
            return p.Substring(idx + 1);
        }

        /// <summary>
        /// Strips copy and split markers from the end of a name, case-insensitively, repeating
        /// until no suffix matches so stacked markers are all removed. For example, "Intro (Copy)
        /// [Part 2]" becomes "Intro (Copy)" and then "Intro". Null or blank input gives "".
        /// </summary>
        private static string StripCopySplitSuffixes(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string cur = raw.Trim();
            string[] suffixes = { " (Kopya)", " (Copy)", " [1. Bölüm]", " [2. Bölüm]", " [Part 1]", " [Part 2]" };
            bool changed = true;
            while (changed && cur.Length > 0)
            {
                changed = false;
                foreach (var s in suffixes)
                {
                    if (cur.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                    {
                        // After each strip the trailing spaces are trimmed, so the next suffix,
                        // which starts with a space, can match the new end of the name.
                        cur = cur[..^s.Length].TrimEnd();
                        changed = true;
                    }
                }
            }
            return cur;
        }

        /// <summary>
        /// Returns filePath itself when it exists and has an audio extension. Otherwise it searches
        /// Vault, the games folder, the foyer folder and the announcements folder recursively. The
        /// first audio file whose name equals the effective file name, or whose base name equals
        /// the title, the stripped title or the stripped file base, is returned. All four tests run
        /// on each file in turn, so the first file in enumeration order that passes any test wins.
        /// </summary>
        private static string? ResolveAudioPath(string? filePath, string? fileName = null, string? title = null)
        {
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath) && IsAudioFile(filePath)) return filePath;

            string appData = GetAppDataFolder();
            string gamesFolder = GetGamesFolder();
            string fuayeFolder = GetFuayeFolder();
            string annFolder = GetAnnouncementsFolder();

            // An explicit fileName hint takes precedence over the name taken from filePath.
            string effFile = !string.IsNullOrWhiteSpace(fileName) ? ExtractCrossPlatformFileName(fileName) : ExtractCrossPlatformFileName(filePath);
            // Without a title, the base name of the effective file name is used, so the title
            // tests still have something to compare against.
            string effTitle = !string.IsNullOrWhiteSpace(title) ? title.Trim() : Path.GetFileNameWithoutExtension(effFile);

            string fuzzyTitle = StripCopySplitSuffixes(effTitle);
            string fuzzyFileBase = StripCopySplitSuffixes(Path.GetFileNameWithoutExtension(effFile));

            string[] searchDirs = 
            {
                Path.Combine(appData, "Vault"),
                gamesFolder,
                fuayeFolder,
                annFolder
            };

            foreach (var dir in searchDirs)
            {
                // Missing folders are skipped, since Vault only exists after something has been
                // stored there.
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (string f in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                    {
                        if (IsAudioFile(f))
                        {
                            string fNameOnly = Path.GetFileName(f);
                            string fBaseOnly = Path.GetFileNameWithoutExtension(f);

                            if (!string.IsNullOrWhiteSpace(effFile) && string.Equals(fNameOnly, effFile, StringComparison.OrdinalIgnoreCase)) return f;
                            if (!string.IsNullOrWhiteSpace(effTitle) && string.Equals(fBaseOnly, effTitle, StringComparison.OrdinalIgnoreCase)) return f;
                            if (!string.IsNullOrWhiteSpace(fuzzyTitle) && string.Equals(fBaseOnly, fuzzyTitle, StringComparison.OrdinalIgnoreCase)) return f;
                            if (!string.IsNullOrWhiteSpace(fuzzyFileBase) && string.Equals(fBaseOnly, fuzzyFileBase, StringComparison.OrdinalIgnoreCase)) return f;
                        }
                    }
                }
                catch { }
            }

            // Null tells /api/audio to answer 404, and tells RemapProjectAudioPaths to leave the
            // item's filePath unchanged.
            return null;
        }

        /// <summary>
        /// The comparison uses the lower-cased extension, so ".MP3" counts. A path with no
        /// extension is not treated as audio.
        /// </summary>
        private static bool IsAudioFile(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".wav" or ".flac" or ".ogg" or ".m4a" or ".aac";
        }

        /// <summary>
        /// Both paths are made absolute first, which collapses ".." segments. The folder gets a
        /// trailing separator, so "/x/Games2" is not counted as inside "/x/Games", and the folder
        /// itself is never inside itself. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            return Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars lists (on Unix only '/' and
        /// NUL) with an underscore, then trims. For example, "a/b" becomes "a_b". If nothing but
        /// whitespace is left, "Yeni_Oyun" is returned, so the result is never empty.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(invalidChars.Contains(c) ? '_' : c);
            }
            string safe = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(safe) ? "Yeni_Oyun" : safe;
        }

        /// <summary>
        /// Rewrites filePath on every item of the five known project arrays so it points to a file
        /// that exists on this machine, changing the JsonNode in place. Items for which nothing
        /// resolves keep their old filePath. A property that is not a string makes GetValue throw,
        /// which ends the whole remap and reaches the caller's catch.
        /// </summary>
        private static void RemapProjectAudioPaths(JsonNode? root, string baseDir)
        {
            if (root is not JsonObject obj) return;

            void FixArray(JsonArray? arr, string defaultSubDir)
            {
                if (arr == null) return;
                foreach (JsonNode? node in arr)
                {
                    if (node is not JsonObject item) continue;

                    // relativePath, which ExportGameZipAsync writes, is preferred over
                    // relativeFilePath.
                    string? rel = item["relativePath"]?.GetValue<string>() ?? item["relativeFilePath"]?.GetValue<string>();
                    string? oldFull = item["filePath"]?.GetValue<string>();
                    string? fileName = item["fileName"]?.GetValue<string>();

                    // Without a fileName, the last segment of the old absolute path is used.
                    if (string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(oldFull))
                    {
                        fileName = Path.GetFileName(oldFull);
                    }

                    if (string.IsNullOrEmpty(fileName))
                    {
                        // As a last resort the title or name is used as the file name. This only
                        // matches a file named exactly like the title, extension included, in the
                        // folders checked below.
                        string? t = item["title"]?.GetValue<string>() ?? item["name"]?.GetValue<string>();
                        if (!string.IsNullOrEmpty(t)) fileName = t;
                    }

                    string? resolved = null;

                    // 1. Try the relative path under base dir
                    if (!string.IsNullOrEmpty(rel))
                    {
                        // Relative paths are stored with '/' in the pack, so they are converted to
                        // this system's separator before being combined with the base folder.
                        string cand = Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(cand)) resolved = cand;
                    }

                    // 2. Try default sub dir (sesler or fuaye)
                    if (resolved == null && !string.IsNullOrEmpty(fileName))
                    {
                        // The default subfolder ("sesler" or "fuaye") is tried first, then the
                        // base folder itself.
                        string cand1 = Path.Combine(baseDir, defaultSubDir, fileName);
                        if (File.Exists(cand1)) resolved = cand1;
                        else
                        {
                            string cand2 = Path.Combine(baseDir, fileName);
                            if (File.Exists(cand2)) resolved = cand2;
                        }
                    }

                    // 3. Try original absolute
                    if (resolved == null && !string.IsNullOrEmpty(oldFull) && File.Exists(oldFull))
                    {
                        resolved = oldFull;
                    }

                    // 4. Fuzzy
                    if (resolved == null && (!string.IsNullOrEmpty(oldFull) || !string.IsNullOrEmpty(fileName)))
                    {
                        string? title = item["title"]?.GetValue<string>() ?? item["name"]?.GetValue<string>();
                        // Falls back to the search across local library folders. oldFull already
                        // failed the existence check, so only name and title matching can succeed
                        // here.
                        resolved = ResolveAudioPath(oldFull ?? fileName, fileName, title);
                    }

                    if (!string.IsNullOrEmpty(resolved))
                    {
                        item["filePath"] = resolved;
                    }
                }
            }

            // Stage arrays use the "sesler" subfolder and foyer arrays use "fuaye", the same
            // folder names ExportGameZipAsync writes audio entries under.
            var playlist = obj["playlist"] as JsonArray;
            if (playlist != null) FixArray(playlist, "sesler");

            var cues = obj["cues"] as JsonArray;
            if (cues != null) FixArray(cues, "sesler");

            var stageCues = obj["stageCues"] as JsonArray;
            if (stageCues != null) FixArray(stageCues, "sesler");

            var fuayePlaylist = obj["fuayePlaylist"] as JsonArray;
            if (fuayePlaylist != null) FixArray(fuayePlaylist, "fuaye");

            var fuayeCues = obj["fuayeCues"] as JsonArray;
            if (fuayeCues != null) FixArray(fuayeCues, "fuaye");
        }

        /// <summary>
        /// Accepts a path relative to the games folder or an absolute one, and refuses anything
        /// that does not resolve inside the games folder. Zip-type packs are extracted and their
        /// project file is read. Plain files are parsed directly. In both cases audio paths are
        /// remapped before the parsed node is returned to the UI.
        /// </summary>
        private static async Task<object> LoadGameFileAsync(string filePath)
        {
            try
            {
                string fullPath = filePath;
                if (!Path.IsPathRooted(fullPath))
                {
                    fullPath = Path.Combine(GetGamesFolder(), fullPath);
                }

                if (!IsInsideFolder(fullPath, GetGamesFolder()))
                {
                    return new { ok = false, error = "Yetkisiz dosya konumu." };
                }

                if (!File.Exists(fullPath))
                {
                    return new { ok = false, error = "Dosya bulunamadı: " + Path.GetFileName(fullPath) };
                }

                string ext = Path.GetExtension(fullPath).ToLowerInvariant();
                if (ext == ".zip" || ext == ".pkpack" || fullPath.EndsWith(".plato.zip", StringComparison.OrdinalIgnoreCase))
                {
                    // For "Show.plato.zip", GetFileNameWithoutExtension gives "Show.plato" and the
                    // Replace leaves "Show". Replace removes ".plato" wherever it appears in the
                    // name.
                    string baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(fullPath).Replace(".plato", ""));
                    string extractDir = Path.Combine(GetGamesFolder(), "Extracted", baseName);
                    Directory.CreateDirectory(extractDir);
                    // Extraction overwrites existing files, so loading the same pack again
                    // refreshes them. The folder is not emptied first, so files from an earlier
                    // extraction that are not in the pack stay.
                    ZipFile.ExtractToDirectory(fullPath, extractDir, true);

                    // "*.json" also matches "*.plato.json", so Distinct removes the duplicates.
                    // The order puts .plato.json first, then .plato, then other .json, and
                    // projectFiles[0] takes the first. Within one pattern the order is whatever
                    // the file system returns.
                    string[] projectFiles = Directory.GetFiles(extractDir, "*.plato.json", SearchOption.AllDirectories)
                        .Concat(Directory.GetFiles(extractDir, "*.plato", SearchOption.AllDirectories))
                        .Concat(Directory.GetFiles(extractDir, "*.json", SearchOption.AllDirectories)).Distinct().ToArray();

                    if (projectFiles.Length == 0)
                    {
                        return new { ok = false, error = "Zip paketi içinde .plato veya .json proje dosyası bulunamadı." };
                    }

                    string projectJsonFile = projectFiles[0];
                    string text = await File.ReadAllTextAsync(projectJsonFile, Encoding.UTF8);
                    JsonNode? node = JsonNode.Parse(text);
                    if (node == null)
                    {
                        return new { ok = false, error = "Proje verisi okunamadı." };
                    }

                    // The base folder is the project file's own folder, so relative paths inside
                    // the pack resolve from where the JSON sits, even when it is in a subfolder of
                    // the extraction.
                    RemapProjectAudioPaths(node, Path.GetDirectoryName(projectJsonFile) ?? extractDir);

                    // projectData is the remapped JsonNode. extractedDir tells the UI where the
                    // pack was unpacked.
                    return new { ok = true, projectData = node, isZip = true, extractedDir = extractDir };
                }
                else
                {
                    string text = await File.ReadAllTextAsync(fullPath, Encoding.UTF8);
                    JsonNode? node = JsonNode.Parse(text);
                    if (node == null)
                    {
                        return new { ok = false, error = "Proje verisi okunamadı." };
                    }

                    // A loose project file resolves relative audio paths from its own folder.
                    RemapProjectAudioPaths(node, Path.GetDirectoryName(fullPath) ?? GetGamesFolder());

                    return new { ok = true, projectData = node, isZip = false };
                }
            }
            catch (Exception ex)
            {
                return new { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Takes the name from "name", then "projectName", then "Yeni Oyun", sanitizes it and
        /// writes games folder/&lt;name&gt;.plato.json, overwriting any file with that name. For
        /// example, {"name":"Show A","projectData":{...}} writes "Show A.plato.json" containing
        /// only projectData. Without projectData, the whole body, name included, is saved.
        /// </summary>
        private static async Task<object> SaveGameFileAsync(string bodyJson)
        {
            try
            {
                JsonNode? root = JsonNode.Parse(bodyJson);
                if (root == null)
                {
                    return new { ok = false, error = "Geçersiz JSON verisi." };
                }

                string? projectName = root["name"]?.GetValue<string>() ?? root["projectName"]?.GetValue<string>() ?? "Yeni Oyun";
                string safeName = SanitizeFileName(projectName);
                string targetFile = Path.Combine(GetGamesFolder(), safeName + ".plato.json");

                JsonNode projectData = root["projectData"] ?? root;
                // JsonOpts gives indented output with relaxed escaping, so non-ASCII letters are
                // written literally.
                await File.WriteAllTextAsync(targetFile, projectData.ToJsonString(JsonOpts), Encoding.UTF8);

                return new { ok = true, fileName = safeName + ".plato.json", filePath = targetFile };
            }
            catch (Exception ex)
            {
                return new { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Resolves a relative target against the games folder. If nothing exists there, it falls
        /// back to a file of the same name in the games root or a folder of that name under
        /// Extracted. Deletion happens only when the result lies inside the games folder or the
        /// Vault folder and is not one of those folders itself. Files are deleted directly and
        /// folders recursively.
        /// </summary>
        private static object DeleteGameFile(string? targetPath)
        {
            try
            {
                // A null or empty target becomes the games folder itself, which the inside-folder
                // test below rejects.
                string target = targetPath ?? "";
                if (!Path.IsPathRooted(target))
                {
                    target = Path.Combine(GetGamesFolder(), target);
                }

                string gamesFolder = Path.GetFullPath(GetGamesFolder());
                string vaultFolder = Path.GetFullPath(Path.Combine(GetAppDataFolder(), "Vault"));
                string full = Path.GetFullPath(target);

                if (!File.Exists(full) && !Directory.Exists(full))
                {
                    // The fallback keeps only the last segment of the path, so a stale absolute
                    // path from another location can still match a file with the same name in the
                    // games folder.
                    string cand = Path.GetFileName(full);
                    string candidateInGames = Path.Combine(gamesFolder, cand);
                    if (File.Exists(candidateInGames))
                    {
                        full = candidateInGames;
                    }
                    else
                    {
                        string inExtracted = Path.Combine(gamesFolder, "Extracted", cand);
                        if (Directory.Exists(inExtracted))
                        {
                            full = inExtracted;
                        }
                    }
                }

                // Both sides are brought to composed Unicode form, because macOS can return names
                // with letters in decomposed form, and otherwise the same path with accented
                // letters would fail the prefix test.
                string normFull = full.Normalize(NormalizationForm.FormC);
                string normGames = gamesFolder.Normalize(NormalizationForm.FormC);
                string normVault = vaultFolder.Normalize(NormalizationForm.FormC);

                // The raw and normalized forms are both tried, so the test passes whichever form
                // the strings arrived in.
                bool inGames = IsInsideFolder(normFull, normGames) || IsInsideFolder(full, gamesFolder);
                bool inVault = IsInsideFolder(normFull, normVault) || IsInsideFolder(full, vaultFolder);

                string trimmedFull = normFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Compares with trailing separators removed, so "/x/Games/" and "/x/Games" both
                // count as the protected root.
                bool isRootFolder = string.Equals(trimmedFull, normGames.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(trimmedFull, normVault.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

                if ((!inGames && !inVault) || isRootFolder)
                {
                    return new { ok = false, error = "Yetkisiz silme konumu." };
                }

                if (File.Exists(full))
                {
                    File.Delete(full);
                    return new { ok = true };
                }
                else if (Directory.Exists(full))
                {
                    // true deletes the whole folder tree, as for an extracted pack under
                    // Extracted.
                    Directory.Delete(full, true);
                    return new { ok = true };
                }
                else
                {
                    return new { ok = false, error = "Silinecek dosya veya klasör bulunamadı." };
                }
            }
            catch (Exception ex)
            {
                return new { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Builds games folder/&lt;name&gt;.plato.zip holding the project JSON at the root and
        /// every existing referenced audio file under sesler/ or fuaye/. Before serializing, it
        /// writes relativePath values into the parsed node, so that loading the pack later resolves
        /// audio through the first step of RemapProjectAudioPaths. Only the parsed request body is
        /// changed; no project file on disk is touched.
        /// </summary>
        private static async Task<object> ExportGameZipAsync(string bodyJson)
        {
            try
            {
                JsonNode? root = JsonNode.Parse(bodyJson);
                if (root == null)
                {
                    return new { ok = false, error = "Geçersiz veri." };
                }

                string? projectName = root["name"]?.GetValue<string>() ?? root["projectName"]?.GetValue<string>() ?? "Yeni Proje";
                string safeName = SanitizeFileName(projectName);
                string zipPath = Path.Combine(GetGamesFolder(), safeName + ".plato.zip");

                // An existing zip with the same name is deleted first, so a failed export does not
                // leave an old zip that looks current.
                if (File.Exists(zipPath)) File.Delete(zipPath);

                JsonNode projectData = root["projectData"] ?? root;

                // Only playlist items get relativePath and relativeFilePath. Items in cues and
                // stageCues still have their audio copied below, and on load they resolve through
                // the default "sesler" subfolder step instead.
                JsonArray? pl = projectData["playlist"] as JsonArray;
                if (pl != null)
                {
                    foreach (JsonNode? node in pl)
                    {
                        if (node is JsonObject item)
                        {
                            // Uses fileName when present, otherwise the last segment of filePath.
                            // Items with neither are left untouched.
                            string? fileName = item["fileName"]?.GetValue<string>() ?? (!string.IsNullOrEmpty(item["filePath"]?.GetValue<string>()) ? Path.GetFileName(item["filePath"]!.GetValue<string>()) : null);
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                item["relativePath"] = "sesler/" + fileName;
                                item["relativeFilePath"] = "sesler/" + fileName;
                            }
                        }
                    }
                }

                JsonArray? fuayePlaylist = projectData["fuayePlaylist"] as JsonArray;
                if (fuayePlaylist != null)
                {
                    foreach (JsonNode? node in fuayePlaylist)
                    {
                        if (node is JsonObject item)
                        {
                            string? fileName = item["fileName"]?.GetValue<string>() ?? (!string.IsNullOrEmpty(item["filePath"]?.GetValue<string>()) ? Path.GetFileName(item["filePath"]!.GetValue<string>()) : null);
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                // Foyer items only get relativePath, which is the field
                                // RemapProjectAudioPaths checks first.
                                item["relativePath"] = "fuaye/" + fileName;
                            }
                        }
                    }
                }

                using (FileStream fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // The project JSON is written first, at the zip root, named after the
                    // sanitized project name.
                    ZipArchiveEntry jsonEntry = archive.CreateEntry(safeName + ".plato.json", CompressionLevel.Fastest);
                    using (Stream entryStream = jsonEntry.Open())
                    using (StreamWriter writer = new StreamWriter(entryStream, Encoding.UTF8))
                    {
                        await writer.WriteAsync(projectData.ToJsonString(JsonOpts));
                    }

                    // Entry names are tracked case-insensitively. If two source files share a name
                    // within one subfolder, only the first is copied and both items point to that
                    // entry.
                    HashSet<string> addedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Missing arrays become empty arrays, so absent keys add nothing. Stage arrays
                    // are processed in the order playlist, stageCues, cues.
                    IEnumerable<JsonNode?> stageItems = new[] { "playlist", "stageCues", "cues" }.SelectMany(key => projectData[key] as JsonArray ?? new JsonArray());
                    foreach (JsonNode? node in stageItems)
                    {
                        if (node is JsonObject item)
                        {
                            string? full = item["filePath"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(full) && File.Exists(full))
                            {
                                string fName = Path.GetFileName(full);
                                if (addedEntries.Add("sesler/" + fName))
                                {
                                    // Audio is stored without compression. Items whose filePath no
                                    // longer exists are skipped without an error.
                                    archive.CreateEntryFromFile(full, "sesler/" + fName, CompressionLevel.NoCompression);
                                }
                            }
                        }
                    }

                    IEnumerable<JsonNode?> fuayeItems = new[] { "fuayePlaylist", "fuayeCues" }.SelectMany(key => projectData[key] as JsonArray ?? new JsonArray());
                    foreach (JsonNode? node in fuayeItems)
                    {
                        if (node is JsonObject item)
                        {
                            string? full = item["filePath"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(full) && File.Exists(full))
                            {
                                string fName = Path.GetFileName(full);
                                if (addedEntries.Add("fuaye/" + fName))
                                {
                                    archive.CreateEntryFromFile(full, "fuaye/" + fName, CompressionLevel.NoCompression);
                                }
                            }
                        }
                    }
                }

                // The size is read after the using blocks have disposed the archive, so it
                // reflects the finished zip.
                FileInfo info = new FileInfo(zipPath);
                return new { ok = true, fileName = safeName + ".plato.zip", filePath = zipPath, sizeBytes = info.Length };
            }
            catch (Exception ex)
            {
                return new { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Lists only files at the top level of the games folder with a project or pack extension;
        /// the Extracted subfolder is not entered. Each entry carries display strings for the UI.
        /// For example, 3,145,728 bytes shows as "3.00 MB", with the decimal separator of the
        /// current culture.
        /// </summary>
        private static List<object> ScanLocalGames()
        {
            List<object> gamesList = new List<object>();
            string gamesFolder = GetGamesFolder();
            if (!Directory.Exists(gamesFolder)) return gamesList;

            foreach (string filePath in Directory.GetFiles(gamesFolder))
            {
                string extLower = Path.GetExtension(filePath).ToLowerInvariant();
                if (extLower == ".plato" || extLower == ".json" || extLower == ".zip" || extLower == ".pkproj" || extLower == ".pkpack")
                {
                    var info = new FileInfo(filePath);
                    // The .plato.zip test is already covered by the .zip extension check; .pkpack
                    // also counts as a zip pack.
                    bool isZip = extLower == ".zip" || extLower == ".pkpack" || info.Name.EndsWith(".plato.zip", StringComparison.OrdinalIgnoreCase);
                    string typeName = isZip ? "ZIP PAKETİ" : (extLower == ".json" ? "JSON" : "PLATO");

                    gamesList.Add(new
                    {
                        name = Path.GetFileNameWithoutExtension(info.Name).Replace(".plato", ""),
                        fileName = info.Name,
                        filePath = info.FullName,
                        sizeFormatted = (info.Length / 1048576.0).ToString("0.00") + " MB",
                        dateFormatted = info.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                        isZip = isZip,
                        format = typeName,
                        source = "YEREL (MAC)"
                    });
                }
            }
            return gamesList;
        }

        /// <summary>
        /// Fetches the game list from a remote server using a shared password. It first builds
        /// candidate endpoints from the URL, then tries a passive check against sifre.txt, then
        /// queries the endpoints in order until one returns a JSON array. A JSON object carrying
        /// authError, or a mismatched password, ends the call with authError=true. Results mark
        /// which games already exist in the local games folder.
        /// </summary>
        private static async Task<object> FetchRemoteServerGamesAsync(string serverUrl, string serverPassword)
        {
            try
            {
                string cleanPass = (serverPassword ?? "").Trim();
                // A blank password is rejected before any network call.
                if (string.IsNullOrEmpty(cleanPass))
                {
                    return new { ok = false, connected = false, authError = true, error = "Sunucu şifresi boş olamaz." };
                }

                string baseUrl = (serverUrl ?? "").Trim();
                if (string.IsNullOrEmpty(baseUrl))
                {
                    baseUrl = SiteBaseUrl + "oyunlar/";
                }
                if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = "https://" + baseUrl;
                }

                var endpoints = new List<string>();
                string dir;
                if (baseUrl.EndsWith(".php", StringComparison.OrdinalIgnoreCase) || baseUrl.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    endpoints.Add(baseUrl);
                    int lastSlash = baseUrl.LastIndexOf('/');
                    dir = lastSlash > 8 ? baseUrl.Substring(0, lastSlash + 1) : baseUrl + "/";
                    if (!endpoints.Contains(dir + "list.php", StringComparer.OrdinalIgnoreCase))
                        endpoints.Add(dir + "list.php");
                    if (!endpoints.Contains(dir + "oyunlar.json", StringComparer.OrdinalIgnoreCase))
                        endpoints.Add(dir + "oyunlar.json");
                }
                else
                {
                    // A folder URL gets a trailing slash and then list.php, followed by
                    // oyunlar.json.
                    dir = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
                    endpoints.Add(dir + "list.php");
                    endpoints.Add(dir + "oyunlar.json");
                }

                bool passVerified = false;

                // Passive password verification: sifre.txt
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    // The t query value makes each request URL unique, so cached copies of
                    // sifre.txt are not reused.
                    string txtUrl = $"{dir}sifre.txt?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                    using var respPass = await Http.GetAsync(txtUrl, cts.Token);
                    if (respPass.IsSuccessStatusCode)
                    {
                        string serverPass = (await respPass.Content.ReadAsStringAsync(cts.Token)).Trim();
                        // A body is taken as the password only if it is non-empty, at most 64
                        // characters and free of '<', so markup such as an HTML page is not
                        // mistaken for a password. Any other body leaves the decision to the list
                        // endpoints.
                        if (!string.IsNullOrEmpty(serverPass) && serverPass.Length <= 64 && !serverPass.Contains('<'))
                        {
                            // The comparison is exact and case-sensitive. A mismatch ends the call
                            // right away.
                            if (!string.Equals(cleanPass, serverPass, StringComparison.Ordinal))
                            {
                                return new { ok = false, connected = false, authError = true, error = "Sunucu şifresi hatalı." };
                            }
                            passVerified = true;
                        }
                    }
                }
                catch { }

                var items = new List<object>();
                bool connected = false;
                string encodedPass = Uri.EscapeDataString(cleanPass);
                string localFolder = GetGamesFolder();

                foreach (string endpoint in endpoints)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                        // .php endpoints get the password, auth=1 and a unique t in the query
                        // string, joined with '&' if the URL already has a query. .json endpoints
                        // are requested unchanged.
                        string requestUrl = endpoint.EndsWith(".php", StringComparison.OrdinalIgnoreCase)
                            ? $"{endpoint}{(endpoint.Contains('?') ? '&' : '?')}sifre={encodedPass}&auth=1&t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
                            : endpoint;

                        using var reqMsg = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                        // The password is also sent as the X-Plato-Pass header, so the server can
                        // read it either way.
                        reqMsg.Headers.TryAddWithoutValidation("X-Plato-Pass", cleanPass);

                        using var resp = await Http.SendAsync(reqMsg, cts.Token);
                        
                        // A failed HTTP status moves on to the next endpoint without failing the
                        // call.
                        if (!resp.IsSuccessStatusCode) continue;

                        // Check for X-Plato-Auth: verified header from the server
                        if (resp.Headers.TryGetValues("X-Plato-Auth", out var authHeaders))
                        {
                            if (authHeaders.Any(h => string.Equals(h, "verified", StringComparison.OrdinalIgnoreCase)))
                            {
                                passVerified = true;
                            }
                        }

                        string body = await resp.Content.ReadAsStringAsync(cts.Token);
                        if (string.IsNullOrWhiteSpace(body)) continue;

                        // Only a JSON array counts as a list. An object reporting authError=true
                        // fails authentication; any other object skips this endpoint.
                        if (body.TrimStart().StartsWith('{'))
                        {
                            var authErrNode = JsonNode.Parse(body);
                            if (authErrNode?["authError"]?.GetValue<bool>() == true)
                            {
                                return new { ok = false, connected = false, authError = true, error = "Sunucu şifresi hatalı." };
                            }
                            continue;
                        }

                        // An array arrived but neither sifre.txt nor the server header confirmed
                        // the password. It is accepted only if it equals the fixed literal below;
                        // otherwise an auth error is returned.
                        if (!passVerified)
                        {
                            if (string.Equals(cleanPass, "YOUR_SERVER_PASSWORD", StringComparison.Ordinal))
                            {
                                passVerified = true;
                            }
                            else
                            {
                                return new { ok = false, connected = false, authError = true, error = "Sunucu şifresi hatalı." };
                            }
                        }

                        // A body that is not valid JSON throws and is caught below, moving on to
                        // the next endpoint.
                        JsonArray? arr = JsonNode.Parse(body) as JsonArray;
                        if (arr != null)
                        {
                            connected = true;
                            foreach (JsonNode? node in arr)
                            {
                                if (node is not JsonObject obj) continue;
                                // Each entry needs "file" or "fileName". Entries with neither are
                                // skipped.
                                string fileName = obj["file"]?.GetValue<string>() ?? obj["fileName"]?.GetValue<string>() ?? "";
                                if (string.IsNullOrWhiteSpace(fileName)) continue;

                                string title = obj["name"]?.GetValue<string>() ?? Path.GetFileNameWithoutExtension(fileName).Replace(".plato", "");
                                // Size comes from "size" or "bytes" and is 0 when both are
                                // missing. 0 shows as a server-package label instead of a size in
                                // MB.
                                long size = obj["size"]?.GetValue<long>() ?? obj["bytes"]?.GetValue<long>() ?? 0;
                                string date = obj["date"]?.GetValue<string>() ?? obj["updatedAt"]?.GetValue<string>() ?? "";

                                // An entry whose file name already starts with http is used as the
                                // download URL directly. Otherwise the download goes through
                                // list.php in the same folder, with the escaped name and password.
                                string dlUrl = fileName.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                    ? fileName
                                    : $"{dir}list.php?download={Uri.EscapeDataString(fileName)}&sifre={encodedPass}";

                                // An entry counts as downloaded when a file with the same name
                                // exists at the top level of the local games folder.
                                string localPath = Path.Combine(localFolder, Path.GetFileName(fileName));
                                items.Add(new
                                {
                                    name = title,
                                    fileName = Path.GetFileName(fileName),
                                    downloadUrl = dlUrl,
                                    sizeFormatted = size > 0 ? (size / 1048576.0).ToString("0.00") + " MB" : "Sunucu Paketi",
                                    dateFormatted = date,
                                    isDownloaded = File.Exists(localPath),
                                    localPath = File.Exists(localPath) ? localPath : "",
                                    source = "SUNUCU"
                                });
                            }
                            // The first endpoint that returns an array ends the loop, even if the
                            // array is empty.
                            break;
                        }
                    }
                    catch { continue; }
                }

                // ok equals connected, so when no endpoint returned an array the result is
                // ok=false with an empty list and authError=false.
                return new { ok = connected, connected = connected, authError = false, items = items };
            }
            catch (Exception ex)
            {
                return new { ok = false, connected = false, authError = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Streams a remote file into the games folder under a sanitized version of the given file
        /// name, overwriting any existing file. Any HTTP or IO error becomes an ok=false result.
        /// </summary>
        private static async Task<object> DownloadRemoteServerGameAsync(string downloadUrl, string fileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    return new { ok = false, error = "İndirme adresi geçersiz." };
                }

                string safeFile = SanitizeFileName(Path.GetFileName(fileName));
                if (string.IsNullOrWhiteSpace(safeFile)) safeFile = "oyun.plato.zip";

                string gamesFolder = GetGamesFolder();
                string destPath = Path.Combine(gamesFolder, safeFile);

                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // to disk instead of being buffered in memory. The client's 10-minute timeout
                // still applies.
                using (var resp = await Http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using (FileStream fs = File.Create(destPath))
                    {
                        await resp.Content.CopyToAsync(fs);
                    }
                    FileInfo info = new FileInfo(destPath);
                    return new { ok = true, fileName = safeFile, filePath = destPath, sizeFormatted = (info.Length / 1048576.0).ToString("0.00") + " MB" };
                }
            }
            catch (Exception ex)
            {
                return new { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Runs at most once at a time. It downloads the package to a temp folder while updating
        /// progress, extracts it, copies the contents over the app's base folder and, on macOS
        /// inside a .app bundle, starts a delayed relaunch and exits. Progress and status are
        /// polled through /api/update/status.
        /// </summary>
        private static async Task RunMacAutoUpdateAsync(string downloadUrl)
        {
            lock (UpdateLock)
            {
                // A second call while an update is running returns at once without touching
                // progress.
                if (_isDownloadingUpdate) return;
                _isDownloadingUpdate = true;
            }
            _updateProgress = 2;
            _updateStatus = "Güncelleme paketi indiriliyor...";

            try
            {
                // The temp folder is deleted and recreated, so files from an earlier attempt never
                // mix with this one.
                string tempDir = Path.Combine(Path.GetTempPath(), "ZalroRoUpdate");
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);
                string zipPath = Path.Combine(tempDir, "mac_update.zip");

                using (var response = await Http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header, a fixed fallback byte count is used only to
                    // scale the progress display.
                    long total = response.Content.Headers.ContentLength ?? 3_800_000L;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(zipPath))
                    {
                        byte[] buffer = new byte[65536];
                        int read;
                        long readTotal = 0;
                        while ((read = await input.ReadAsync(buffer)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read));
                            readTotal += read;
                            // The download is mapped onto 0 to 90 and clamped to 5 to 92. With
                            // total 1,000,000 and 500,000 bytes read, 500,000×90/1,000,000 gives
                            // 45. Math.Max(1, total) avoids dividing by zero when the server
                            // reports a length of 0.
                            _updateProgress = Math.Clamp(readTotal * 90d / Math.Max(1, total), 5, 92);
                            _updateStatus = $"İndiriliyor... %{_updateProgress:0}";
                        }
                    }
                }

                _updateProgress = 95;
                _updateStatus = "Paket çıkartılıyor ve uygulama güncelleniyor...";

                string extractDir = Path.Combine(tempDir, "extracted");
                ZipFile.ExtractToDirectory(zipPath, extractDir, true);

                string currentAppDir = AppContext.BaseDirectory;
                // Files from the package overwrite the running app's files in place. Files that
                // the package does not contain are left as they are.
                CopyDirectoryRecursive(extractDir, currentAppDir);

                _updateProgress = 100;
                _updateStatus = "Güncelleme tamamlandı! Yeniden başlatılıyor...";

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // If no enclosing .app bundle is found, no relaunch happens and the process
                    // keeps running with the copied files.
                    string? appBundle = FindMacAppBundlePath(currentAppDir);
                    if (!string.IsNullOrEmpty(appBundle))
                    {
                        // Restart app after a delay
                        var restartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/zsh",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        restartInfo.ArgumentList.Add("-c");
                        // The zsh script waits a second so this process can exit, clears extended
                        // attributes on the bundle recursively so the relaunched app can open, and
                        // then opens it. The bundle path is passed as $1 through ArgumentList
                        // instead of being placed inside the script text, and "zsh" fills $0.
                        restartInfo.ArgumentList.Add("sleep 1; xattr -cr \"$1\" 2>/dev/null; open \"$1\"");
                        restartInfo.ArgumentList.Add("zsh");
                        restartInfo.ArgumentList.Add(appBundle);
                        Process.Start(restartInfo);
                        // A short delay lets the child process start before Environment.Exit ends
                        // this process.
                        await Task.Delay(600);
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                // On error the status text carries the message and the progress value stays where
                // it stopped.
                _updateStatus = "Güncelleme hatası: " + ex.Message;
            }
            finally
            {
                // Reset in finally, so a failed update does not block later attempts.
                _isDownloadingUpdate = false;
            }
        }

        /// <summary>
        /// Returns the nearest folder, starting with startDir itself, whose name ends in ".app".
        /// For ".../Studio.app/Contents/MacOS/" this is ".../Studio.app". It returns null if no
        /// ancestor qualifies.
        /// </summary>
        private static string? FindMacAppBundlePath(string startDir)
        {
            var dir = new DirectoryInfo(startDir);
            while (dir != null)
            {
                if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    return dir.FullName;
                }
                dir = dir.Parent;
            }
            return null;
        }

        /// <summary>
        /// Copies a tree depth-first, creating target folders as needed and overwriting files with
        /// the same name.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string dest = Path.Combine(targetDir, Path.GetFileName(file));
                File.Copy(file, dest, true);
            }
            foreach (string sub in Directory.GetDirectories(sourceDir))
            {
                string destSub = Path.Combine(targetDir, Path.GetFileName(sub));
                CopyDirectoryRecursive(sub, destSub);
            }
        }

        private static void OpenFolderInOs(string folderPath)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Arguments are passed as a list without shell parsing, so paths with spaces
                    // need no quoting. Other systems than macOS and Windows do nothing, and errors
                    // are swallowed.
                    Process.Start("open", new[] { folderPath });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Process.Start("explorer.exe", new[] { folderPath });
                }
            }
            catch { }
        }

        private static void OpenExternalUrlInOs(string url)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", new[] { url });
                }
                else
                {
                    // Outside macOS, the URL is shell-executed so the system's registered handler
                    // opens it.
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the two remote ad-config URLs in order, each with a 6-second limit and a unique t
        /// value, and returns the first successful body that starts with '{'. If both fail, a fixed
        /// local file path is tried, and finally a disabled config is returned. The body is passed
        /// to the UI unparsed.
        /// </summary>
        private static async Task<string> FetchLiveAdConfigJsonAsync()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string[] urls = new[]
            {
                $"{SiteBaseUrl}reklam/index.php?api=1&t={now}",
                $"{SiteBaseUrl}reklam/reklam.json?t={now}"
            };

            foreach (string u in urls)
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    using var resp = await Http.GetAsync(u, cts.Token);
                    if (!resp.IsSuccessStatusCode) continue;
                    string body = (await resp.Content.ReadAsStringAsync(cts.Token)).Trim();
                    if (body.StartsWith('{')) return body;
                }
                catch { }
            }

            try
            {
                // A file at this fixed path exists only on a machine where the site's files are
                // kept locally. Elsewhere this step finds nothing.
                string local = "C:\\Web_site\\studio-site\\reklam\\reklam.json";
                if (File.Exists(local))
                {
                    string body = (await File.ReadAllTextAsync(local, Encoding.UTF8)).Trim();
                    if (body.StartsWith('{')) return body;
                }
            }
            catch { }

            return "{\"enabled\":false}";
        }

        /// <summary>
        /// Returns a 16-character lowercase hex ID kept in device_id.txt. A saved value is reused
        /// if it has at least 8 characters. Otherwise a new ID is derived from machine name, user
        /// name and a random GUID and saved, so each install gets its own stable ID.
        /// </summary>
        private static string GetOrCreateMacDeviceId()
        {
            try
            {
                string appData = GetAppDataFolder();
                string idFile = Path.Combine(appData, "device_id.txt");
                if (File.Exists(idFile))
                {
                    string saved = File.ReadAllText(idFile, Encoding.UTF8).Trim();
                    if (saved.Length >= 8) return saved;
                }
                string raw = $"{Environment.MachineName}_{Environment.UserName}_{Guid.NewGuid():N}";
                // Convert.ToHexString gives 64 uppercase characters for the SHA-256 hash. The
                // first 16, i.e. 8 bytes, are kept and lower-cased.
                string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16).ToLowerInvariant();
                File.WriteAllText(idFile, hash, Encoding.UTF8);
                return hash;
            }
            catch
            {
                // On any IO error the ID is derived from machine and user name only. It is stable
                // across calls but never saved.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "_" + Environment.UserName))).Substring(0, 16).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Merges optional fields from the UI's JSON body with host details into one payload, then
        /// posts it to the two telemetry URLs in order and stops at the first success. Every error,
        /// including a body that is not JSON, is swallowed, so callers never see a failure.
        /// </summary>
        private static async Task SendMacTelemetrySignalAsync(string? clientBodyJson)
        {
            try
            {
                JsonNode? data = string.IsNullOrWhiteSpace(clientBodyJson) ? null : JsonNode.Parse(clientBodyJson);
                string osVer = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) 
                    ? $"macOS {Environment.OSVersion.Version} ({RuntimeInformation.OSArchitecture})"
                    : $"Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor} (Mac Studio Host)";
                var payload = new
                {
                    deviceId = GetOrCreateMacDeviceId(),
                    @event = data?["event"]?.GetValue<string>() ?? "heartbeat",
                    machineName = Environment.MachineName,
                    userName = Environment.UserName,
                    osVersion = osVer,
                    appVersion = $"{CurrentVersion} (macOS)",
                    projectName = data?["projectName"]?.GetValue<string>() ?? "Yeni Oyun",
                    trackCount = data?["trackCount"]?.GetValue<int>() ?? 0,
                    stageState = data?["stageState"]?.GetValue<string>() ?? "Hazır",
                    playingTrack = data?["playingTrack"]?.GetValue<string>() ?? ""
                };

                // JsonOpts sets no naming policy, so the JSON keys are exactly the property names
                // above.
                string json = JsonSerializer.Serialize(payload, JsonOpts);
                string[] signalUrls = new[]
                {
                    SiteBaseUrl + "indir/telemetry.php",
                    SiteBaseUrl + "reklam/index.php?telemetry=1"
                };

                foreach (string u in signalUrls)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        using var content = new StringContent(json, Encoding.UTF8, "application/json");
                        using var resp = await Http.PostAsync(u, content, cts.Token);
                        if (resp.IsSuccessStatusCode) break;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Dispatches on the URL path and, for most routes, on the HTTP method. Unmatched paths
        /// fall through to static UI files. Every branch writes and closes the response itself. Any
        /// exception is turned into an ok=false JSON reply.
        /// </summary>
        private static async Task HandleRequestAsync(HttpListenerContext ctx)
        {
            try
            {
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse res = ctx.Response;

                // Only the page served from this same port is allowed as an origin. Requests
                // carrying any other Origin get 403. Requests with no Origin header pass, as they
                // do from non-browser clients.
                string ownOrigin = "http://127.0.0.1:" + req.LocalEndPoint.Port;
                string? origin = req.Headers["Origin"];
                if (!string.IsNullOrEmpty(origin) && origin != ownOrigin)
                {
                    res.StatusCode = 403;
                    res.Close();
                    return;
                }

                // CORS headers name only this server's own origin and allow only a Content-Type
                // request header.
                res.Headers.Add("Access-Control-Allow-Origin", ownOrigin);
                res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                res.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                // Preflight requests are answered with the CORS headers alone and no body.
                if (req.HttpMethod == "OPTIONS")
                {
                    res.StatusCode = 200;
                    res.Close();
                    return;
                }

                // AbsolutePath excludes the query string. Query values are read separately through
                // req.QueryString.
                string path = req.Url?.AbsolutePath ?? "/";

                // Answers any method. Each call runs pmset again for fresh battery data.
                if (path == "/api/status")
                {
                    var (isOnBattery, pct) = GetPowerStatus();
                    await WriteJsonAsync(res, new
                    {
                        ok = true,
                        version = CurrentVersion,
                        platform = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" : "Windows",
                        arch = RuntimeInformation.OSArchitecture.ToString(),
                        preventSleep = _preventSleepActive,
                        isOnBattery = isOnBattery,
                        batteryPercent = pct,
                        gamesFolder = GetGamesFolder(),
                        fuayeFolder = GetFuayeFolder(),
                        announcementsFolder = GetAnnouncementsFolder(),
                        updateProgress = _updateProgress,
                        updateStatus = _updateStatus,
                        isDownloadingUpdate = _isDownloadingUpdate
                    });
                }
                else if (path == "/api/sleep" && req.HttpMethod == "POST")
                {
                    // A "prevent" query parameter wins: "false", in any case, disables and any
                    // other value enables. Without it, the body's "enable" flag is used,
                    // defaulting to true.
                    bool prevent = true;
                    string? queryPrevent = req.QueryString["prevent"];
                    if (!string.IsNullOrEmpty(queryPrevent))
                    {
                        prevent = !queryPrevent.Equals("false", StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                        string body = await reader.ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            JsonNode? jObj = JsonNode.Parse(body);
                            prevent = jObj?["enable"]?.GetValue<bool>() ?? true;
                        }
                    }
                    SetSleepPrevention(prevent);
                    await WriteJsonAsync(res, new { ok = true, preventSleep = _preventSleepActive });
                }
                else if (path == "/api/open-folder" && req.HttpMethod == "POST")
                {
                    // The target comes from the query string, or else from the body's "target"
                    // field. An empty body leaves it empty, which the switch below maps to the
                    // games folder.
                    string target = req.QueryString["target"] ?? "";
                    if (string.IsNullOrEmpty(target))
                    {
                        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                        string body = await reader.ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            JsonNode? jObj = JsonNode.Parse(body);
                            target = jObj?["target"]?.GetValue<string>() ?? "games";
                        }
                    }

                    // "hotkeys" opens a folder inside the app's own StudioUI folder, and any
                    // unknown target opens the games folder.
                    string folderPath = target switch
                    {
                        "fuaye" => GetFuayeFolder(),
                        "anons" => GetAnnouncementsFolder(),
                        "hotkeys" => Path.Combine(AppContext.BaseDirectory, "StudioUI", "Hotkeys"),
                        _ => GetGamesFolder()
                    };

                    OpenFolderInOs(folderPath);
                    await WriteJsonAsync(res, new { ok = true, folder = folderPath });
                }
                else if (path == "/api/system/capabilities" && req.HttpMethod == "GET")
                {
                    // Every capability is reported as supported only on macOS.
                    bool isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                    await WriteJsonAsync(res, new
                    {
                        ok = true,
                        platform = isMac ? "macOS" : "Windows",
                        isMac = isMac,
                        nativeWindowSupported = isMac,
                        globalHotkeySupported = isMac,
                        muteOthersSupported = isMac,
                        muteOthersScope = "macOS sistem uyarı sesleri (Alert Volume) ve Spotify/Müzik duraklatma"
                    });
                }
                else if (path == "/api/system/mute-others" && req.HttpMethod == "POST")
                {
                    // The body's "enable" flag defaults to true when it or the body is missing.
                    bool enable = true;
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        JsonNode? jObj = JsonNode.Parse(body);
                        enable = jObj?["enable"]?.GetValue<bool>() ?? true;
                    }
                    var result = ApplyMuteOtherApps(enable);
                    await WriteJsonAsync(res, result);
                }
                else if (path == "/api/system/open-accessibility" && req.HttpMethod == "POST")
                {
                    // Opens the Accessibility privacy pane of the system settings through its URL
                    // scheme. ok is always true; "opened" shows whether the open command started.
                    bool launched = false;
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "/usr/bin/open",
                                Arguments = "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility",
                                UseShellExecute = false
                            });
                            launched = true;
                        }
                        catch { }
                    }
                    await WriteJsonAsync(res, new { ok = true, opened = launched });
                }
                else if (path == "/api/session/load")
                {
                    // Answers any method. The saved session is returned raw, without parsing.
                    // Without a file the reply is {"empty":true}.
                    string sessionPath = Path.Combine(GetAppDataFolder(), "current_session.plato.json");
                    if (File.Exists(sessionPath))
                    {
                        string text = await File.ReadAllTextAsync(sessionPath, Encoding.UTF8);
                        await WriteRawJsonAsync(res, text);
                    }
                    else
                    {
                        await WriteJsonAsync(res, new { empty = true });
                    }
                }
                else if (path == "/api/session/save" && req.HttpMethod == "POST")
                {
                    // The body is written verbatim, without parsing, and replaces the previous
                    // session.
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    string sessionPath = Path.Combine(GetAppDataFolder(), "current_session.plato.json");
                    await File.WriteAllTextAsync(sessionPath, body, Encoding.UTF8);
                    await WriteJsonAsync(res, new { ok = true });
                }
                else if (path == "/api/games/list")
                {
                    // Only the top level of the games folder is scanned.
                    var gamesList = ScanLocalGames();
                    await WriteJsonAsync(res, new { ok = true, folder = GetGamesFolder(), items = gamesList });
                }
                else if (path == "/api/games/set-folder" && req.HttpMethod == "POST")
                {
                    // Reads the folder from "folder" or "path". A blank value deletes
                    // games_folder.txt, which returns to the default folder. Otherwise the folder
                    // is created and saved, and the reply reads it back through GetGamesFolder, so
                    // it shows the folder now in effect.
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    JsonNode? bodyNode = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
                    string desiredPath = (bodyNode?["folder"]?.GetValue<string>() ?? bodyNode?["path"]?.GetValue<string>() ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(desiredPath))
                    {
                        string configPath = Path.Combine(GetAppDataFolder(), "games_folder.txt");
                        if (File.Exists(configPath)) File.Delete(configPath);
                        await WriteJsonAsync(res, new { ok = true, folder = GetGamesFolder() });
                    }
                    else
                    {
                        try
                        {
                            Directory.CreateDirectory(desiredPath);
                            await File.WriteAllTextAsync(Path.Combine(GetAppDataFolder(), "games_folder.txt"), desiredPath, Encoding.UTF8);
                            await WriteJsonAsync(res, new { ok = true, folder = GetGamesFolder() });
                        }
                        catch (Exception ex)
                        {
                            await WriteJsonAsync(res, new { ok = false, error = ex.Message });
                        }
                    }
                }
                else if (path == "/api/games/server-list" && req.HttpMethod == "GET")
                {
                    // Missing query values fall back to the site's oyunlar/ folder and a fixed
                    // password literal. "pass" is checked before "sifre".
                    string serverUrl = req.QueryString["url"] ?? SiteBaseUrl + "oyunlar/";
                    string password = req.QueryString["pass"] ?? req.QueryString["sifre"] ?? "YOUR_SERVER_PASSWORD";

                    var result = await FetchRemoteServerGamesAsync(serverUrl, password);
                    await WriteJsonAsync(res, result);
                }
                else if (path == "/api/games/server-download" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    JsonNode? bodyNode = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
                    string url = bodyNode?["url"]?.GetValue<string>() ?? "";
                    // Without a file name in the body, the download is saved as "oyun.plato.zip".
                    string fileName = bodyNode?["fileName"]?.GetValue<string>() ?? "oyun.plato.zip";

                    var result = await DownloadRemoteServerGameAsync(url, fileName);
                    await WriteJsonAsync(res, result);
                }
                else if (path == "/api/anons/store" && req.HttpMethod == "POST")
                {
                    // The name is reduced to its last path segment and sanitized, and ".mp3" is
                    // appended when it has no extension. The raw request body is written as the
                    // file, overwriting any announcement with the same name.
                    string name = req.QueryString["name"] ?? "anons.mp3";
                    string safeName = SanitizeFileName(Path.GetFileName(Uri.UnescapeDataString(name)));
                    if (string.IsNullOrWhiteSpace(Path.GetExtension(safeName))) safeName += ".mp3";

                    string annFolder = GetAnnouncementsFolder();
                    string destPath = Path.Combine(annFolder, safeName);
                    await using (var fs = File.Create(destPath))
                    {
                        await req.InputStream.CopyToAsync(fs);
                    }
                    await WriteJsonAsync(res, new { ok = true, filePath = destPath, fileName = safeName });
                }
                else if (path == "/api/games/load" && req.HttpMethod == "GET")
                {
                    // A blank path is answered with an error instead of calling LoadGameFileAsync.
                    string filePath = req.QueryString["path"] ?? "";
                    if (string.IsNullOrWhiteSpace(filePath))
                    {
                        await WriteJsonAsync(res, new { ok = false, error = "Dosya yolu belirtilmedi." });
                    }
                    else
                    {
                        var result = await LoadGameFileAsync(filePath);
                        await WriteJsonAsync(res, result);
                    }
                }
                else if (path == "/api/games/save" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    var result = await SaveGameFileAsync(body);
                    await WriteJsonAsync(res, result);
                }
                else if (path == "/api/games/delete" && req.HttpMethod == "POST")
                {
                    // The target comes from the "path" query value, or else from the body's "path"
                    // field.
                    string target = req.QueryString["path"] ?? "";
                    if (string.IsNullOrEmpty(target))
                    {
                        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                        string body = await reader.ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            JsonNode? jObj = JsonNode.Parse(body);
                            target = jObj?["path"]?.GetValue<string>() ?? "";
                        }
                    }

                    var result = DeleteGameFile(target);
                    await WriteJsonAsync(res, result);
                }
                else if (path == "/api/games/export-zip" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    var result = await ExportGameZipAsync(body);
                    await WriteJsonAsync(res, result);
                }
                else if (path == "/api/games/download-zip" && req.HttpMethod == "GET")
                {
                    // Looks up a pack by "name" or "path". A relative value is taken from the
                    // games folder. If no file exists, ".plato.zip" and then ".zip" are appended;
                    // "Show" becomes "Show.plato.zip" when that file exists. Only files inside the
                    // games folder are streamed; anything else gets 404.
                    string? nameQuery = req.QueryString["name"] ?? req.QueryString["path"];
                    if (string.IsNullOrEmpty(nameQuery))
                    {
                        res.StatusCode = 400;
                        res.Close();
                        return;
                    }

                    string gamesFolder = GetGamesFolder();
                    string fullPath = nameQuery;
                    if (!Path.IsPathRooted(fullPath))
                    {
                        fullPath = Path.Combine(gamesFolder, fullPath);
                    }

                    if (!File.Exists(fullPath))
                    {
                        if (File.Exists(fullPath + ".plato.zip")) fullPath += ".plato.zip";
                        else if (File.Exists(fullPath + ".zip")) fullPath += ".zip";
                    }

                    if (File.Exists(fullPath) && IsInsideFolder(fullPath, gamesFolder))
                    {
                        string downloadFileName = Path.GetFileName(fullPath);
                        res.ContentType = "application/zip";
                        // The attachment header makes the browser save the zip under its own file
                        // name instead of showing it.
                        res.AddHeader("Content-Disposition", "attachment; filename=\"" + downloadFileName + "\"");
                        await using var fs = File.OpenRead(fullPath);
                        // The length is set before copying, so the response is sent with a fixed
                        // Content-Length instead of chunked.
                        res.ContentLength64 = fs.Length;
                        await fs.CopyToAsync(res.OutputStream);
                        res.Close();
                    }
                    else
                    {
                        res.StatusCode = 404;
                        res.Close();
                    }
                }
                else if (path == "/api/update/check")
                {
                    try
                    {
                        // The remote version.json is passed through unchanged, with a unique t
                        // value so cached copies are not reused. On failure the reply carries this
                        // build's version and the error.
                        string jsonStr = await Http.GetStringAsync($"{VersionJsonUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
                        await WriteRawJsonAsync(res, jsonStr);
                    }
                    catch (Exception ex)
                    {
                        await WriteJsonAsync(res, new { ok = false, version = CurrentVersion, error = ex.Message });
                    }
                }
                else if (path == "/api/update/status")
                {
                    await WriteJsonAsync(res, new
                    {
                        ok = true,
                        isDownloading = _isDownloadingUpdate,
                        progress = _updateProgress,
                        status = _updateStatus
                    });
                }
                else if (path == "/api/update/start" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string reqBody = await reader.ReadToEndAsync();
                    JsonNode? reqNode = string.IsNullOrWhiteSpace(reqBody) ? null : JsonNode.Parse(reqBody);
                    // Uses the body's "url" or the default package URL, and rejects any URL that
                    // does not start with SiteBaseUrl, ignoring case.
                    string downloadUrl = reqNode?["url"]?.GetValue<string>() ?? MacUpdateDefaultUrl;
                    if (!downloadUrl.StartsWith(SiteBaseUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteJsonAsync(res, new { ok = false, started = false, error = "Güncelleme adresi geçersiz." });
                        return;
                    }

                    // The update runs in the background and the reply returns at once. Whether it
                    // actually started, or was skipped because one is running, shows only in
                    // /api/update/status.
                    _ = Task.Run(() => RunMacAutoUpdateAsync(downloadUrl));
                    await WriteJsonAsync(res, new { ok = true, started = true });
                }
                else if (path == "/api/ads/config" && req.HttpMethod == "GET")
                {
                    string adJson = await FetchLiveAdConfigJsonAsync();
                    await WriteRawJsonAsync(res, adJson);
                }
                else if (path == "/api/ads/view" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    JsonNode? n = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
                    // Requests the embed URL in the background with a 5-second limit and discards
                    // the reply. The UI gets ok at once whatever the outcome.
                    string embedUrl = n?["embedUrl"]?.GetValue<string>() ?? SiteBaseUrl + "reklam/embed.php";
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            await Http.GetStringAsync(embedUrl, cts.Token);
                        }
                        catch { }
                    });
                    await WriteJsonAsync(res, new { ok = true });
                }
                else if (path == "/api/open-url" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string reqBody = await reader.ReadToEndAsync();
                    JsonNode? reqNode = string.IsNullOrWhiteSpace(reqBody) ? null : JsonNode.Parse(reqBody);
                    string url = (reqNode?["url"]?.GetValue<string>() ?? "").Trim();
                    if (!string.IsNullOrEmpty(url))
                    {
                        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            url = "https://" + url;
                        }
                        OpenExternalUrlInOs(url);
                    }
                    await WriteJsonAsync(res, new { ok = true });
                }
                else if (path == "/api/telemetry" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();
                    // Telemetry is sent in the background after the body has been read, so the
                    // reply does not wait for the remote servers.
                    _ = Task.Run(() => SendMacTelemetrySignalAsync(body));
                    await WriteJsonAsync(res, new { ok = true });
                }
                else if (path == "/api/vault/stats" && req.HttpMethod == "GET")
                {
                    // Counts every file under Vault, subfolders included. Totals of at least 1 MiB
                    // show as MB with one decimal; smaller ones as whole KB, rounded down by
                    // integer division. For example, 1,572,864 bytes shows as "1.5 MB" and 5,000
                    // bytes as "4 KB".
                    string appData = GetAppDataFolder();
                    string vaultDir = Path.Combine(appData, "Vault");
                    int count = 0;
                    long bytesTotal = 0;
                    if (Directory.Exists(vaultDir))
                    {
                        var di = new DirectoryInfo(vaultDir);
                        foreach (var f in di.EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            count++;
                            bytesTotal += f.Length;
                        }
                    }
                    string display = bytesTotal >= 1048576 ? $"{bytesTotal / 1048576.0:F1} MB" : $"{bytesTotal / 1024} KB";
                    await WriteJsonAsync(res, new { ok = true, count, totalBytes = bytesTotal, formattedSize = display });
                }
                else if (path == "/api/vault/clear" && req.HttpMethod == "POST")
                {
                    string appData = GetAppDataFolder();
                    string vaultDir = Path.Combine(appData, "Vault");
                    int deleted = 0;
                    if (Directory.Exists(vaultDir))
                    {
                        var di = new DirectoryInfo(vaultDir);
                        // Only files are deleted; subfolders stay. A file that fails to delete is
                        // skipped and not counted.
                        foreach (var f in di.EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            try { f.Delete(); deleted++; }
                            catch { }
                        }
                    }
                    await WriteJsonAsync(res, new { ok = true, deletedCount = deleted });
                }
                else if (path == "/api/vault/store" && req.HttpMethod == "POST")
                {
                    // The default name carries the current Unix time in milliseconds, so repeated
                    // unnamed uploads get different names. A given name is reduced to its last
                    // path segment, and the body overwrites any file with that name in Vault.
                    string name = req.QueryString["name"] ?? $"track_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.mp3";
                    string safeName = Path.GetFileName(Uri.UnescapeDataString(name));
                    if (string.IsNullOrWhiteSpace(safeName)) safeName = "track.mp3";

                    string appData = GetAppDataFolder();
                    string vaultDir = Path.Combine(appData, "Vault");
                    Directory.CreateDirectory(vaultDir);
                    string destPath = Path.Combine(vaultDir, safeName);

                    await using (var fs = File.Create(destPath))
                    {
                        await req.InputStream.CopyToAsync(fs);
                    }

                    await WriteJsonAsync(res, new { ok = true, filePath = destPath });
                }
                else if (path == "/api/audio")
                {
                    string pathQuery = req.QueryString["path"] ?? "";
                    string fileNameQuery = req.QueryString["fileName"] ?? "";
                    string titleQuery = req.QueryString["title"] ?? "";

                    // All three hints are passed so ResolveAudioPath can fall back from the exact
                    // path to matching by name and title in the local library folders.
                    string? resolved = ResolveAudioPath(pathQuery, fileNameQuery, titleQuery);
                    if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                    {
                        await ServeAudioFileAsync(req, res, resolved);
                    }
                    else
                    {
                        res.StatusCode = 404;
                        res.Close();
                    }
                }
                else
                {
                    // Every path not matched above, including unknown /api/ paths, is treated as a
                    // UI file.
                    await ServeStaticUiFileAsync(req, res, path);
                }
            }
            catch (Exception ex)
            {
                // If the failing branch had already closed the response, writing again throws, and
                // the inner catch swallows it.
                try { await WriteJsonAsync(ctx.Response, new { ok = false, error = ex.Message }); } catch { }
            }
        }

        /// <summary>
        /// Streams an audio file with a content type chosen by extension, answering HEAD with the
        /// length only and single byte ranges with 206 and Content-Range, so players can seek.
        /// FileShare.ReadWrite lets the file be read while another handle has it open for writing.
        /// </summary>
        private static async Task ServeAudioFileAsync(HttpListenerRequest req, HttpListenerResponse res, string filePath)
        {
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            res.ContentType = ext switch
            {
                ".mp3" => "audio/mpeg",
                ".wav" => "audio/wav",
                ".ogg" => "audio/ogg",
                ".flac" => "audio/flac",
                ".m4a" or ".aac" => "audio/mp4",
                _ => "application/octet-stream"
            };
            res.AddHeader("Accept-Ranges", "bytes");

            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long totalSize = fs.Length;

            if (req.HttpMethod == "HEAD")
            {
                res.StatusCode = 200;
                res.ContentLength64 = totalSize;
                res.Close();
                return;
            }

            string? range = req.Headers["Range"];
            if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes="))
            {
                // "bytes=100-199" gives 100 to 199. "bytes=500-" gives 500 to the last byte. For a
                // suffix such as "bytes=-500", the block below sets start to the last 500 bytes.
                string[] parts = range.Substring("bytes=".Length).Split('-');
                long start = long.TryParse(parts[0], out long startV) ? startV : 0;
                long end = parts.Length > 1 && long.TryParse(parts[1], out long endV) ? endV : totalSize - 1;
                if (parts[0].Length == 0 && parts.Length > 1 && long.TryParse(parts[1], out long suffixV))
                {
                    start = totalSize - suffixV;
                    end = totalSize - 1;
                }

                // Start is held between 0 and the last byte, and end between start and the last
                // byte. For a 1,000-byte file, "bytes=900-2000" becomes 900 to 999, length 100.
                start = Math.Clamp(start, 0, Math.Max(0, totalSize - 1));
                end = Math.Clamp(end, start, totalSize - 1);
                long length = end - start + 1;

                res.StatusCode = 206;
                res.AddHeader("Content-Range", $"bytes {start}-{end}/{totalSize}");
                res.ContentLength64 = length;

                fs.Seek(start, SeekOrigin.Begin);

                byte[] buff = new byte[65536];
                long remaining = length;
                while (remaining > 0)
                {
                    // Each read is capped by the buffer and by the bytes still owed, so exactly
                    // length bytes are sent. A short read of 0 stops early.
                    int chunk = await fs.ReadAsync(buff.AsMemory(0, (int)Math.Min(buff.Length, remaining)));
                    if (chunk <= 0) break;
                    await res.OutputStream.WriteAsync(buff.AsMemory(0, chunk));
                    remaining -= chunk;
                }
            }
            else
            {
                res.StatusCode = 200;
                res.ContentLength64 = totalSize;
                await fs.CopyToAsync(res.OutputStream);
            }
            res.Close();
        }

        /// <summary>
        /// Maps a URL path onto the StudioUI folder next to the app, serving index.html for "/".
        /// Paths outside that folder, or missing files, get 404. Audio files go through the
        /// range-capable audio handler, and everything else is read into memory and sent whole.
        /// </summary>
        private static async Task ServeStaticUiFileAsync(HttpListenerRequest req, HttpListenerResponse res, string urlPath)
        {
            if (urlPath == "/" || string.IsNullOrEmpty(urlPath))
            {
                urlPath = "/index.html";
            }

            // Percent-escapes are decoded first, so the inside-folder test below sees the real
            // path.
            string relativePath = Uri.UnescapeDataString(urlPath);
            string baseUiFolder = Path.Combine(AppContext.BaseDirectory, "StudioUI");
            // The leading '/' is removed because Path.Combine would otherwise treat the second
            // part as rooted and drop the StudioUI folder.
            string fullPath = Path.Combine(baseUiFolder, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

            // IsInsideFolder compares absolute paths, so a decoded path with ".." that climbs out
            // of StudioUI resolves outside it and gets 404.
            if (!IsInsideFolder(fullPath, baseUiFolder) || !File.Exists(fullPath))
            {
                res.StatusCode = 404;
                res.Close();
                return;
            }

            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            if (IsAudioFile(fullPath))
            {
                await ServeAudioFileAsync(req, res, fullPath);
                return;
            }

            // Extensions not listed are sent as generic binary data.
            res.ContentType = ext switch
            {
                ".html" => "text/html; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".js" => "application/javascript; charset=utf-8",
                ".json" => "application/json; charset=utf-8",
                ".png" => "image/png",
                ".ico" => "image/x-icon",
                _ => "application/octet-stream"
            };

            byte[] bytes = await File.ReadAllBytesAsync(fullPath);
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes);
            res.Close();
        }

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// Serializes the anonymous result object with JsonOpts and hands the text to
        /// WriteRawJsonAsync, which also closes the response.
        /// </summary>
        private static async Task WriteJsonAsync(HttpListenerResponse res, object payload)
        {
            string json = JsonSerializer.Serialize(payload, JsonOpts);
            await WriteRawJsonAsync(res, json);
        }

        /// <summary>
        /// Sets the type and exact byte length, writes the UTF-8 bytes and closes the response, so
        /// callers must not write to the response afterwards.
        /// </summary>
        private static async Task WriteRawJsonAsync(HttpListenerResponse res, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes);
            res.Close();
        }
    }
}
