using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DiscordBot.Tests
{
    // The stand-in and the built bot, each as its own process, the bot in a fresh working folder.
    // Every line either prints is kept; the tests type lines into the stand-in as a member would.
    public class BotFixture : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly List<string> _lines = new List<string>();
        private readonly string _url = $"http://127.0.0.1:{FreePort()}";
        private readonly Process _standIn;
        private Process _bot;

        public BotFixture()
        {
            _standIn = Start("stubs/DiscordStandIn", "DiscordStandIn", $"--urls {_url}", null, _lines);
            Wait(0, "Now listening on");
            StartBot();
        }

        /// <summary>
        /// The count of lines printed so far; Wait skips that many, so only output that comes later
        /// can match.
        /// </summary>
        public int Mark => _lines.Count;

        public static Process Start(string project, string name, string arguments, Dictionary<string, string> environment = null, List<string> lines = null, string folder = null)
        {
            // The test project's folder inside the base directory is swapped for the target
            // project's, so the same build output layout is used under src or
            // stubs/DiscordStandIn.
            var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "DiscordBot.Tests"), project), name + ".dll");
            var info = new ProcessStartInfo("dotnet", $"{dll} {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder ?? Path.GetTempPath() };
            // Dropping any inherited token means only the environment passed in can set it; the
            // no-token test depends on this.
            info.Environment.Remove("DISCORD_TOKEN");
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                info.Environment[pair.Key] = pair.Value;
            }
            var process = Process.Start(info);
            process.OutputDataReceived += (_, e) =>
            {
                // Output events arrive on another thread, so the list is locked here and in Wait.
                if (e.Data != null && lines != null) lock (lines) lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
            return process;
        }

        public void StartBot()
        {
            _bot?.Kill(true);
            var mark = Mark;
            var environment = new Dictionary<string, string>
            {
                ["DISCORD_TOKEN"] = "MTI4MjQwMDAwMDAwMDAwMDAwMQ.GhXyZa.abcdefghijklmnopqrstuvwxyz0123456789AB",
                ["DISCORD_API_URL"] = _url + "/api/v10/"
            };
            _bot = Start("src", "DiscordBot", "", environment, _lines, Folder);
            // The mark is taken before the start, so the rename done by an earlier bot does not
            // satisfy this wait.
            Wait(mark, "PATCH /api/v10/channels/1282371700113276940 ", "bot online✔");
        }

        // Waits for a line after the mark that holds every part, and returns it.
        public string Wait(int mark, params string[] parts)
        {
            // Polls every 100 ms for up to 20 seconds, then fails the test and shows every line
            // after the mark.
            for (var time = Stopwatch.StartNew(); time.Elapsed.TotalSeconds < 20; Thread.Sleep(100))
            {
                lock (_lines)
                {
                    var line = _lines.Skip(mark).FirstOrDefault(l => parts.All(l.Contains));
                    if (line != null) return line;
                }
            }
            Assert.Fail($"No line with {string.Join(", ", parts)} in:\n{string.Join("\n", _lines.Skip(mark))}");
            return null;
        }

        public string Type(string line, params string[] parts)
        {
            var mark = Mark;
            _standIn.StandardInput.WriteLine(line);
            return Wait(mark, parts);
        }

        public string Say(string user, string channel, string text) => Type($"say {user} {channel} {text}", "sent ").Substring(5);

        public static string Posted(string channel) => $"POST /api/v10/channels/{channel}/messages {{\"content\":\"";

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _bot.Kill(true);
            _standIn.Kill(true);
            Directory.Delete(Folder, true);
        }
    }
}
