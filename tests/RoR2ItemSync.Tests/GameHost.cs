/*
 * Starts the host executable under mono in its own game directory, with the built plugin DLLs
 * copied into BepInEx/plugins, then drives it by writing commands to its standard input and
 * reading its standard output. A background reader appends every output line to a shared list and
 * pulses that list's monitor. WaitFor and Run block on the same lock until a matching line appears
 * or their deadline passes. Run pairs each command with a result line by counting results, so it
 * stays aligned only while every result-producing command goes through Run. Client wraps a
 * WebSocket to the plugin's port and keeps the messages it receives, so tests can expect them out
 * of order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoR2ItemSync.Tests
{
    /// <summary>
    /// The stand-in game started with mono in a temporary game dir, the plugin installed as a user
    /// installs it, driven through standard input.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Every non-null stdout line in arrival order. It is also the monitor that the output
        /// handler pulses and that WaitFor and Run wait on, so all access holds its lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// The number of results already handed out by Run. The next Run returns the result line at
        /// this index among all result lines.
        /// </summary>
        private int _resultsRead;
        public readonly string GameDir;
        /// <summary>
        /// For a new directory this is a freshly chosen free port. When a directory is reused, it
        /// is read back from that directory's existing config.
        /// </summary>
        public readonly int Port;

        public GameHost(string config = "", string gameDir = null, bool localhost = true)
        {
            // A supplied directory is reused as it is, which lets a second host start on the first
            // host's files and config.
            GameDir = gameDir ?? Directory.CreateTempSubdirectory("ror2game").FullName;
            Port = FreePort();
            var plugins = Path.Combine(GameDir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // The config folder must exist before the config file is written below.
            Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config"));
            // Copies the three DLLs from the newest build output, overwriting copies left by an
            // earlier start in a reused directory.
            foreach (var dll in new[] { "RoR2ItemSync.dll", "websocket-sharp.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(Built("src/bin", "netstandard2.1"), dll), Path.Combine(plugins, dll), true);
            // Only a fresh directory gets a written config. It holds the Network section with the
            // free port, localhost binding unless localhost is false, and then the caller's text,
            // which can add further sections.
            if (gameDir == null)
                File.WriteAllText(ConfigPath, $"[Network]\nwebsocket_port = {Port}\n{(localhost ? "bind_mode = localhost\n" : "")}{config}");
            else
                Port = int.Parse(File.ReadAllLines(ConfigPath).First(l => l.StartsWith("websocket_port")).Split('=')[1].Trim());
            // Redirecting standard input and output requires UseShellExecute to be false.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Built("stubs/Host/bin", "net48"), "Host.exe")}\" --game-dir \"{GameDir}\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            _process = Process.Start(start);
            // Runs on a reader thread. A null Data marks the end of the stream and is dropped.
            // Each real line is added under the lock, and PulseAll wakes every waiting WaitFor or
            // Run so it re-checks.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            // Asynchronous reading starts only after the handler is attached, so no line is
            // missed.
            _process.BeginOutputReadLine();
            // The constructor returns only once the plugin's load line has appeared, so every test
            // starts with the plugin ready. A timeout fails through WaitFor's assertion.
            WaitFor(l => l.Contains("RoR2ItemSync v2.1.0 loaded."));
        }

        public string ConfigPath => Path.Combine(GameDir, "BepInEx", "config", "com.galviro.ror2itemsync.cfg");
        public string PluginDir => Path.Combine(GameDir, "BepInEx", "plugins");

        public static string Root
        {
            get
            {
                // Walks up from the test binary's folder to the first folder that holds README.md.
                // If none does, the walk passes the filesystem root and throws.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "README.md"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// Looks under every subfolder of bin for the framework folder and takes the most recently
        /// written one. First throws when no build exists.
        /// </summary>
        private static string Built(string bin, string framework) =>
            Directory.GetDirectories(Path.Combine(Root, bin)).Select(c => Path.Combine(c, framework))
                .Where(Directory.Exists).OrderByDescending(Directory.GetLastWriteTimeUtc).First();

        /// <summary>
        /// Binding port 0 on loopback makes the OS pick an unused port, which is read and then
        /// released. Nothing reserves it afterwards, so it is only likely to still be free when the
        /// host binds it.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the reader keeps
        /// appending.
        /// </summary>
        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

        /// <summary>
        /// Returns the first matching line at index after or later, and it also scans lines already
        /// received, so a line printed before the call still counts. Use after to skip earlier
        /// matches.
        /// </summary>
        public string WaitFor(Func<string, bool> match, int seconds = 20, int after = 0)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    var found = _lines.Skip(after).FirstOrDefault(match);
                    if (found != null) return found;
                    var left = deadline - DateTime.UtcNow;
                    // The remaining time is recomputed after every wake-up. Once it reaches zero,
                    // the assertion fails with the last 40 lines.
                    Assert.True(left > TimeSpan.Zero, "Timed out; host printed:\n" + string.Join("\n", _lines.TakeLast(40)));
                    // Wait releases the lock so the reader can add lines. It returns on a pulse or
                    // when left elapses, and then the scan repeats.
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>Types a command and returns its one line of result.</summary>
        public string Run(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            // Claims the next result slot. The first Run returns the first result line and the
            // second Run the second, whatever log lines came between them.
            var index = _resultsRead++;
            var deadline = DateTime.UtcNow.AddSeconds(20);
            lock (_lines)
            {
                while (true)
                {
                    // Results are recounted from the whole list on each pass. For example, with
                    // lines 'ok', a log line and 'error: x', index 1 returns 'error: x'.
                    var results = _lines.Where(IsResult).ToArray();
                    if (results.Length > index) return results[index];
                    Assert.True(DateTime.UtcNow < deadline, "No result for " + command);
                    // Each pass waits at most 200 ms, so the deadline check runs even when no new
                    // output arrives.
                    Monitor.Wait(_lines, 200);
                }
            }
        }

        // The library's own log lines can reach the console too; a result is ok, an error or an id.
        private static bool IsResult(string line) => line == "ok" || line.StartsWith("error: ") || line.Length > 0 && line.All(c => char.IsDigit(c) || c == ' ');

        /// <summary>Types a line without waiting for its result.</summary>
        public void Send(string line)
        {
            // Does not advance _resultsRead, so any result this line produces is counted by the
            // next Run.
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Ends the game as a crash does: nothing of the plugin runs.</summary>
        public void Kill()
        {
            // Stops the process without the quit command, so no shutdown code of the plugin runs.
            // WaitForExit returns only once the process is gone.
            _process.Kill();
            _process.WaitForExit();
        }

        public int Quit(int seconds = 20)
        {
            _process.StandardInput.WriteLine("quit");
            _process.StandardInput.Flush();
            // Fails if the process is still running after seconds. Otherwise the exit code is
            // returned.
            Assert.True(_process.WaitForExit(seconds * 1000), "Host did not exit");
            // Without a timeout it also waits for the last of the output.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>
        /// Opens a WebSocket to loopback at Port and reads one message before returning. That
        /// message stays in the client's seen list, so Expect("hello") can still find it.
        /// </summary>
        public async Task<Client> Connect()
        {
            var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/"), CancellationToken.None);
            var client = new Client(ws);
            // The session is open once hello arrives; broadcasts before that are not for it.
            await client.Next();
            return client;
        }

        public void Dispose()
        {
            // Tries a graceful quit first. If that throws, for example on the exit timeout, the
            // process is killed. Deleting the game directory then ignores any failure.
            if (!_process.HasExited)
            {
                try { Quit(); } catch { _process.Kill(); }
            }
            try { Directory.Delete(GameDir, true); } catch { }
        }
    }

    /// <summary>A companion app's WebSocket connection.</summary>
    public sealed class Client : IDisposable
    {
        public readonly ClientWebSocket Socket;
        /// <summary>
        /// Every message that Next has read and Expect has not yet taken, in arrival order.
        /// </summary>
        private readonly List<JObject> _seen = new List<JObject>();

        public Client(ClientWebSocket socket) { Socket = socket; }

        /// <summary>
        /// Sends the text as one complete text frame.
        /// </summary>
        public Task Send(string text) => Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        /// <summary>
        /// Serializes any object, anonymous types included, to compact JSON before sending.
        /// </summary>
        public Task Send(object message) => Send(JObject.FromObject(message).ToString(Newtonsoft.Json.Formatting.None));

        /// <summary>The next message, or null when the socket closes.</summary>
        public async Task<JObject> Next(int seconds = 20)
        {
            // Pieces are appended to text until EndOfMessage, so messages larger than the
            // 65,536-byte buffer are reassembled.
            var buffer = new byte[1 << 16];
            var text = new MemoryStream();
            // The whole read, across all frames, must finish within seconds. Otherwise the
            // cancellation makes ReceiveAsync throw rather than return null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                var r = await Socket.ReceiveAsync(buffer, cts.Token);
                // A close frame ends the read with null. Loops such as while (await Next() !=
                // null) rely on this to drain until the socket closes.
                if (r.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                // Each message is parsed as a JSON object and recorded in _seen before being
                // returned. Text that is not an object throws here.
                var message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                _seen.Add(message);
                return message;
            }
        }

        /// <summary>The first message of this type (and passing match), earlier ones included.</summary>
        public async Task<JObject> Expect(string type, Func<JObject, bool> match = null, int seconds = 20)
        {
            // Earlier messages are checked first, so a message read while waiting for another type
            // is not lost. The match is removed so it is returned only once.
            var found = _seen.FirstOrDefault(m => (string)m["type"] == type && (match == null || match(m)));
            if (found != null) { _seen.Remove(found); return found; }
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // The remaining time is rounded down to whole seconds, with at least 1. For
                // example, 2.7 s left gives 2 and 0.4 s gives 1.
                var left = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalSeconds);
                Assert.True(DateTime.UtcNow < deadline, "No " + type + "; saw " + string.Join(", ", _seen.Select(m => m["type"])));
                var m = await Next(left);
                Assert.True(m != null, "Socket closed waiting for " + type);
                // Messages that do not match stay in _seen for a later Expect or Seen.
                if ((string)m["type"] == type && (match == null || match(m))) { _seen.Remove(m); return m; }
            }
        }

        /// <summary>The messages of this type received so far and not yet expected.</summary>
        public JObject[] Seen(string type) => _seen.Where(m => (string)m["type"] == type).ToArray();

        public void Dispose() => Socket.Dispose();
    }
}
