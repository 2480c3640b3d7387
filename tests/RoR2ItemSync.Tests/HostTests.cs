/*
 * Tests of the plugin's startup and server behavior through the host. They cover the config file
 * written on first load and honored on the next start, the hello and catalog sent on connect, and
 * error and rate-limit replies. They also check the close on an oversized frame, UDP discovery
 * answering only when not bound to localhost, diagnostics logging and a clean quit. Each test
 * builds its own host with extra config text and checks console lines or WebSocket messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoR2ItemSync.Tests
{
    public class HostTests
    {
        [Fact]
        public async Task LoadWritesEverySettingAndUsesEditedValuesOnTheNextStart()
        {
            // Not disposed: the second start uses its game dir.
            var first = new GameHost();
            // The directory is kept so the second host can reuse it.
            var dir = first.GameDir;
            {
                var host = first;
                // The load line reports the effective settings, including the port GameHost wrote.
                Assert.Contains(host.Lines, l => l == $"[Info   :RoR2ItemSync] [Config] cadence=500ms, bind=localhost, ws_port={host.Port}, udp_port=11421, discovery=True, journal_export=True");
                var cfg = File.ReadAllText(host.ConfigPath);
                // Every setting key must appear in the file at the start of its own line, as 'key
                // = '.
                foreach (var key in new[] { "log_broadcast_json", "inventory_update_ms", "bind_mode", "websocket_port", "udp_port", "enable_udp_discovery",
                    "export_to_disk", "export_directory", "retain_runs", "snapshot_interval_seconds", "enabled", "shutdown_wait_ms" })
                    Assert.Contains("\n" + key + " = ", cfg);
                Assert.Contains("## Which interfaces the WebSocket + UDP discovery bind to.", cfg);
                Assert.Contains("[Run Handoff]", cfg);
                // Quits before editing, so the next start reads the edited file.
                Assert.Equal(0, host.Quit());
                // Sets the cadence to 7000 and moves the server to a new free port. The hello
                // below reports 5000, so the loaded value is held at 5000.
                File.WriteAllText(host.ConfigPath, cfg.Replace("inventory_update_ms = 500", "inventory_update_ms = 7000")
                    .Replace($"websocket_port = {host.Port}", $"websocket_port = {GameHost.FreePort()}"));
            }
            using (var host = new GameHost(gameDir: dir))
            {
                // The server line must show the port read from the edited config.
                host.WaitFor(l => l.Contains($"[Server] WebSocket on 127.0.0.1:{host.Port}"));
                using var client = await host.Connect();
                var hello = await client.Expect("hello");
                Assert.Equal(5000, (int)hello["broadcast_intervals"]["inventory_update_ms"]);
            }
        }

        [Fact]
        public async Task ConnectGetsHelloAndTheArchiveCatalog()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            var hello = await client.Expect("hello");
            Assert.Equal("2.1.0", (string)hello["mod_version"]);
            // A fresh host reports the menu state and the default 500 ms cadence.
            Assert.Equal("menu", (string)hello["state"]);
            Assert.Equal("1.3.9", (string)hello["ror2_version"]);
            Assert.Equal(500, (int)hello["broadcast_intervals"]["inventory_update_ms"]);
            var capabilities = hello["capabilities"].Values<string>().ToArray();
            Assert.Contains("request_modded_items", capabilities);
            Assert.Contains("ack_run_archive", capabilities);
            // No run has happened yet, so the catalog sent after hello is empty.
            Assert.Empty((await client.Expect("run_archives_available"))["archives"]);
        }

        [Fact]
        public async Task WithRunHandoffOffHelloListsNoArchiveCapabilities()
        {
            using var host = new GameHost("[Run Handoff]\nenabled = false\n");
            using var client = await host.Connect();
            var hello = await client.Expect("hello");
            // With handoff off, no capability name contains archive, and other requests such as
            // ping still get answers.
            Assert.DoesNotContain(hello["capabilities"].Values<string>(), c => c.Contains("archive"));
            await client.Send(new { type = "ping" });
            Assert.NotNull(await client.Expect("pong"));
        }

        [Fact]
        public async Task BadRequestsGetErrorsAndAnOversizedFrameClosesTheSocket()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            await client.Expect("hello");
            await client.Send("not json");
            Assert.Equal("bad_json", (string)(await client.Expect("error"))["error"]);
            await client.Send(new { type = "request_everything", request_id = "r1" });
            var unknown = await client.Expect("error");
            Assert.Equal("unknown_request", (string)unknown["error"]);
            // An unknown type gets unknown_request, which echoes the request_id.
            Assert.Equal("r1", (string)unknown["request_id"]);
            await Task.Delay(600);
            // The literal null is valid JSON but not an object, and it also gets unknown_request.
            await client.Send("null");
            Assert.Equal("unknown_request", (string)(await client.Expect("error"))["error"]);

            await client.Send(new { type = "request_challenges" });
            await client.Expect("challenges");
            // A second request_challenges right after the first is rate limited, with
            // retry_after_ms from 1 to 5000.
            await client.Send(new { type = "request_challenges" });
            var limited = await client.Expect("error");
            Assert.Equal("rate_limited", (string)limited["error"]);
            Assert.InRange((int)limited["retry_after_ms"], 1, 5000);

            // 16385 spaces, one byte over 16384, make the server close the socket with
            // PolicyViolation. Next is drained until the close frame returns null.
            await client.Send(new string(' ', 16385));
            while (await client.Next() != null) { }
            Assert.Equal(WebSocketCloseStatus.PolicyViolation, client.Socket.CloseStatus);
        }

        [Fact]
        public async Task DiscoveryAnswersOnTheLanAndNotOnLocalhost()
        {
            // One free port is used for UDP by both hosts in turn.
            var udpPort = GameHost.FreePort();
            // localhost: false leaves bind_mode out of the written config.
            using (var host = new GameHost($"[Network]\nudp_port = {udpPort}\n", localhost: false))
            {
                var reply = await Discover(udpPort);
                // The reply is ROR2SYNC, an address of digits and dots, the WebSocket port and the
                // mod version, separated by colons.
                Assert.Matches($@"^ROR2SYNC:[0-9.]+:{host.Port}:2\.1\.0$", reply);
            }
            // With the default localhost binding, the same probe gets no reply.
            using (new GameHost($"[Network]\nudp_port = {udpPort}\n"))
                Assert.Null(await Discover(udpPort));
        }

        /// <summary>
        /// Sends DISCOVER to loopback at port up to six times, waiting 500 ms for a reply each
        /// time. It returns the first reply's text, or null after about 3 s.
        /// </summary>
        private static async Task<string> Discover(int port)
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            for (var attempt = 0; attempt < 6; attempt++)
            {
                await udp.SendAsync(Encoding.UTF8.GetBytes("DISCOVER"), 8, new IPEndPoint(IPAddress.Loopback, port));
                var receive = udp.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(500)) == receive) return Encoding.UTF8.GetString(receive.Result.Buffer);
            }
            return null;
        }

        [Fact]
        public async Task DiagnosticsLineEveryFiveSecondsAndBroadcastsLoggedWhenAsked()
        {
            using var host = new GameHost("[Diagnostics]\nlog_broadcast_json = true\n");
            // The diagnostics line must appear within 10 s, showing zero sessions before any
            // client connects.
            host.WaitFor(l => l.StartsWith("[Debug  :RoR2ItemSync] [Diag] sess=0 journal=0 bcastQ=0"), 10);
            using var client = await host.Connect();
            await client.Expect("hello");
            Assert.Equal("ok", host.Run("run"));
            // With log_broadcast_json on, each broadcast is logged with its client count and JSON.
            // The run start produces an inventory_update for the one client.
            host.WaitFor(l => l.StartsWith("[Info   :RoR2ItemSync] [Broadcast] -> 1 client(s): {\"type\":\"inventory_update\""));
        }

        [Fact]
        public async Task QuitStopsTheServerAndExitsZero()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            await client.Expect("hello");
            Assert.Equal(0, host.Quit());
            // Quit exits with 0 and logs that the server stopped.
            Assert.Contains("[Info   :RoR2ItemSync] WebSocket server stopped.", host.Lines);
            // Drains until the close frame, so the test ends only after the server has closed the
            // socket.
            while (await client.Next() != null) { }
        }
    }
}
