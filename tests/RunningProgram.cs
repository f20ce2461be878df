/*
 * Runs a built program with dotnet in its own process and its own temporary HOME. It collects
 * every stdout line in a shared list and waits until a line with the expected ready prefix gives
 * the base URL for the HttpClient. StartStudio and StartSite choose the assembly, arguments and
 * environment. The JSON helpers parse every answer, and Dispose kills the process tree and deletes
 * the home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StudioTests
{
    // A built program started as a process, with its console read line by line.
    public sealed class RunningProgram : IDisposable
    {
        /// <summary>
        /// _lines is filled on the process's output-reading thread and read by WaitForOutput and
        /// Output, so every access goes through lock(_lines).
        /// </summary>
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public string Home { get; }
        public string Url { get; }
        public HttpClient Client { get; }

        private RunningProgram(string dll, string home, IEnumerable<string> args, string readyPrefix, IDictionary<string, string> env)
        {
            Home = home;
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(dll);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            // HOME points at the temporary folder and XDG_CONFIG_HOME is removed, so the program's
            // folders resolve under that home. The extra env entries are applied last and can
            // override either.
            info.Environment["HOME"] = home;
            info.Environment.Remove("XDG_CONFIG_HOME");
            foreach (var pair in env) info.Environment[pair.Key] = pair.Value;

            _process = Process.Start(info)!;
            // The handler is attached before BeginOutputReadLine, so no line is missed. A null
            // Data marks the end of output and is skipped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            try
            {
                // The URL is the rest of the first line that starts with the prefix. If it does
                // not come within about ten seconds, or is not a valid Uri, the process and its
                // children are killed before the exception goes on, because Dispose is never
                // called on an object whose constructor threw.
                Url = WaitForOutput(line => line.StartsWith(readyPrefix))[readyPrefix.Length..];
                Client = new HttpClient { BaseAddress = new Uri(Url) };
            }
            catch
            {
                _process.Kill(true);
                throw;
            }
        }

        /// <summary>
        /// siteUrl becomes STUDIO_SITE_URL, and --server-only is always passed. The program must
        /// print its ready prefix followed by its URL.
        /// </summary>
        public static RunningProgram StartStudio(string? siteUrl = null, string? dll = null, string? pathDir = null)
        {
            var env = new Dictionary<string, string>();
            if (siteUrl != null) env["STUDIO_SITE_URL"] = siteUrl;
            // pathDir is joined to PATH with a colon, the Unix separator.
            if (pathDir != null) env["PATH"] = pathDir + ":" + Environment.GetEnvironmentVariable("PATH");
            return new RunningProgram(dll ?? BuiltDll("StudioDll"), NewHome(), new[] { "--server-only" }, "PLATO_STUDIO_READY:", env);
        }

        public static RunningProgram StartSite(string password)
        {
            // Listening on port 0 makes the OS pick a free loopback port. The listener is stopped
            // at once so the site can bind that port, which is passed to it as its first argument.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new RunningProgram(BuiltDll("StudioSiteDll"), NewHome(), new[] { port.ToString(), password }, "STUDIO_SITE_READY:", new Dictionary<string, string>());
        }

        /// <summary>
        /// Built assembly paths come from AssemblyMetadata attributes on the test assembly. Single
        /// throws when a key is absent or repeated.
        /// </summary>
        public static string BuiltDll(string key)
        {
            return typeof(RunningProgram).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
        }

        private static string NewHome()
        {
            // Each instance gets a fresh, uniquely named temporary folder, which Dispose deletes.
            return Directory.CreateTempSubdirectory("studio-test-").FullName;
        }

        public string WaitForOutput(Func<string, bool> match)
        {
            // Polls 200 times at 50 ms, about ten seconds, and returns the first matching line,
            // including lines that arrived before the call. On timeout the message carries all
            // output so far.
            for (int i = 0; i < 200; i++)
            {
                lock (_lines)
                {
                    string? found = _lines.FirstOrDefault(match);
                    if (found != null) return found;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("The expected output did not come: " + Output());
        }

        public string Output()
        {
            lock (_lines) return string.Join("\n", _lines);
        }

        public async Task<JsonNode> GetJsonAsync(string path)
        {
            // GetStringAsync throws on a non-success status, unlike the POST helpers.
            return JsonNode.Parse(await Client.GetStringAsync(path))!;
        }

        public Task<JsonNode> PostJsonAsync(string path, string body)
        {
            return PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        public Task<JsonNode> PostBytesAsync(string path, byte[] body)
        {
            return PostAsync(path, new ByteArrayContent(body));
        }

        /// <summary>
        /// The status code is not checked, and the body is parsed as JSON whatever it is. A failing
        /// request therefore shows up as a parse error or a missing member.
        /// </summary>
        private async Task<JsonNode> PostAsync(string path, HttpContent content)
        {
            using var response = await Client.PostAsync(path, content);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        }

        public void Dispose()
        {
            Client.Dispose();
            // Kill(true) ends the process and its children before the wait, so the program's
            // folder and files are released before the home is removed.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
            // Any failure while deleting the home is ignored, so a file still in use cannot fail a
            // finished test.
            try { Directory.Delete(Home, true); } catch { }
        }
    }
}
