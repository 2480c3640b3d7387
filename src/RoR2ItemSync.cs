/*
 * Runs the mod's network front end. A WebSocket server accepts client sessions, and while
 * discovery is on, two background UDP threads announce its address and answer "DISCOVER" probes.
 * Each SyncBehavior session queues its outbound JSON through an OrderedSender and rate-limits
 * inbound requests with a RequestBudget. Archive requests are handled on the socket thread; other
 * known requests are handed to Plugin.TryQueueRequest. Run archives are offered to every session,
 * and the caller can then poll WaitForArchiveReceipts until connected clients acknowledge. The
 * Plugin half adds plain data holders and hook delegate shapes used by other parts of the class.
 */
using BepInEx;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2ItemSync;

public partial class Plugin : BaseUnityPlugin
{
    private sealed class PickupAttempt
    {
        public CharacterMaster Master;
        public PickupIndex Pickup;
        public bool Notified;
    }

    private sealed class PendingChestOpen
    {
        public Dictionary<string, object> Player;
        public string SourceId;
        public string Kind;
        public string Tier;
        public int Cost;
        public float OpenedAtRealtime;
        public object BalancesAfter;
        public PickupIndex RolledPickup;
    }

    /// <summary>
    /// Carries the parameters of a request_run_journal message, copied field by field in
    /// SyncBehavior.OnMessage; the nullable members keep a field that was absent from the JSON
    /// distinct from an explicit zero or false.
    /// </summary>
    internal class RunJournalRequest
    {
        public string RequestId;
        public long? SinceSequence;
        public int? Limit;
        public string[] Severities;
        public string[] EventTypes;
        public int? StageNumber;
        public bool? IncludeSnapshots;
    }

    /// <summary>
    /// Each Detour delegate takes the matching Orig delegate as its first argument, so a handler
    /// can call through to the original method with the same master, scrapper or pickup arguments.
    /// </summary>
    private delegate void PickupNotificationDetour(PickupNotificationOrig orig, CharacterMaster master, UniquePickup pickup);

    private delegate void PickupNotificationOrig(CharacterMaster master, UniquePickup pickup);

    private delegate void ScrapperBeginDetour(ScrapperBeginOrig orig, ScrapperController self, UniquePickup pickup);

    private delegate void ScrapperBeginOrig(ScrapperController self, UniquePickup pickup);

    private delegate void ScrapperBeginIntDetour(ScrapperBeginIntOrig orig, ScrapperController self, int intPickupIndex);

    private delegate void ScrapperBeginIntOrig(ScrapperController self, int intPickupIndex);

    /// <summary>
    /// Each closed generic type gets its own dictionary, so the first request for a value calls
    /// ToString once and later requests return the stored string.
    /// </summary>
    private static class EnumName<T> where T : struct
    {
        private static readonly Dictionary<T, string> _names = new();

        public static string Of(T value)
        {
            if (!_names.TryGetValue(value, out var name))
            {
                name = value.ToString();
                _names[value] = name;
            }

            return name;
        }
    }

    private struct RecentChestDrop
    {
        public string SourceId;
        public int PickupValue;
        public float DropAtRealtime;
    }

    /// <summary>
    /// The disk export's open journal file, owned by the journal stream thread.
    /// </summary>
    private struct JournalStreamState
    {
        public StreamWriter writer;
        public string openRunId;
        public string openPath;
        public string openDir;
        public long writtenCount;
    }
}

// ---------------------------------------------------------------------------
// SyncServer
// ---------------------------------------------------------------------------
public class SyncServer
{
    private const string MulticastGroup = "239.255.255.250";
    /// <summary>
    /// Both port defaults are replaced by whatever Start receives.
    /// </summary>
    private int _wsPort = 11420;
    private int _udpPort = 11421;

    private WebSocketSharp.Server.WebSocketServer _wss;
    private Thread _broadcastThread;
    private Thread _listenerThread;
    /// <summary>
    /// Volatile because the broadcast and listener threads read it on every loop pass to decide
    /// whether to keep running.
    /// </summary>
    private volatile bool _running;

    private bool _localhostOnly;
    private string _version;
    private bool _discoveryEnabled = true;
    /// <summary>
    /// Only the local IP expires; the broadcast cache below has no TTL and is refreshed only when
    /// the local IP it was computed for changes.
    /// </summary>
    static readonly TimeSpan AddressCacheTtl = TimeSpan.FromSeconds(30);
    static readonly object _addressCacheLock = new();
    static string _cachedLocalIp;
    static DateTime _cachedLocalIpAt = DateTime.MinValue;
    static string _cachedBroadcastFor;
    static IPAddress _cachedBroadcast;

    public void Start(string version)
    {
        // Shorthand for listening on all interfaces at ports 11420 and 11421 with discovery on.
        Start(version, false, 11420, 11421, true);
    }

    public void Start(string version, bool localhostOnly, int wsPort, int udpPort, bool enableDiscovery)
    {
        _version = version;
        _localhostOnly = localhostOnly;
        _wsPort = wsPort;
        _udpPort = udpPort;
        // Discovery stays off whenever localhostOnly is set, even if enableDiscovery is true.
        _discoveryEnabled = enableDiscovery && !localhostOnly;

        var wsHost = localhostOnly ? IPAddress.Loopback : IPAddress.Any;
        _wss = new WebSocketSharp.Server.WebSocketServer(wsHost, _wsPort);
        _wss.AddWebSocketService<SyncBehavior>("/");
        _wss.Start();
        // Set before the threads start, because each loop exits as soon as it sees _running false.
        _running = true;

        // UDP discovery is skipped when localhost-only — the bind IP constraint
        // makes multicast pointless and exposing it would advertise a port
        // that doesn't accept connections from other machines.
        if (_discoveryEnabled)
        {
            _broadcastThread = new Thread(BroadcastLoop) { IsBackground = true };
            _broadcastThread.Start();

            _listenerThread = new Thread(ListenerLoop) { IsBackground = true };
            _listenerThread.Start();
        }

        var localIp = GetCachedLocalIp();
        Plugin.Log.LogInfo($"[Server] WebSocket on {(localhostOnly ? "127.0.0.1" : "0.0.0.0")}:{_wsPort}, " +
            $"UDP discovery {(_discoveryEnabled ? $"on port {_udpPort}" : "disabled")}, local IP: {localIp}");
    }

    /// <summary>
    /// Only clears the flag and stops the WebSocket server; the UDP threads are not joined and
    /// notice the flag after their current sleep (up to 2 s) or receive timeout (up to 1 s).
    /// </summary>
    public void Stop()
    {
        _running = false;
        _wss?.Stop();
        Plugin.Log.LogInfo("WebSocket server stopped.");
    }

    /// <summary>
    /// Falls back to 0 before Start has run or when the "/" service has no session manager.
    /// </summary>
    public int SessionCount => _wss?.WebSocketServices["/"]?.Sessions?.Count ?? 0;

    /// <summary>
    /// Each session only enqueues the message, so one slow client does not hold up delivery to the
    /// others.
    /// </summary>
    public void Broadcast(string message)
    {
        try
        {
            var sessions = _wss?.WebSocketServices["/"]?.Sessions;
            if (sessions == null) return;

            foreach (var session in sessions.Sessions)
            {
                if (session is SyncBehavior behavior)
                    behavior.SendJsonAsync(message);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Broadcast] Error: " + ex.Message); }
    }

    /// <summary>
    /// Each session gets the catalog first and then the offer; the per-session OfferArchive skips
    /// clients whose current transfer already matches or is newer than this record.
    /// </summary>
    internal void OfferArchive(RunArchiveRecord record)
    {
        try
        {
            var sessions = _wss?.WebSocketServices["/"]?.Sessions;
            if (sessions == null) return;
            foreach (var session in sessions.Sessions)
            {
                if (session is not SyncBehavior behavior) continue;
                behavior.SendArchiveCatalog();
                behavior.OfferArchive(record);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Archive] Delivery deferred: " + ex.Message); }
    }

    /// <summary>
    /// The set of sessions is fixed at call time, so clients that connect later are not waited for,
    /// and a client that disconnects stops counting as pending. With no connected sessions it
    /// returns true at once. It polls in steps of at most 20 ms; for example with milliseconds = 50
    /// and 45 ms elapsed, remaining is 5 and the last sleep is 5 ms before it returns false.
    /// </summary>
    internal bool WaitForArchiveReceipts(RunArchiveRecord record, int milliseconds)
    {
        var sessions = (_wss?.WebSocketServices["/"]?.Sessions?.Sessions)
            ?.OfType<SyncBehavior>()
            .Where(c => c.IsConnected)
            .ToArray() ?? Array.Empty<SyncBehavior>();
        var timer = Stopwatch.StartNew();
        while (sessions.Any(c => c.IsConnected && !c.HasAcknowledged(record)))
        {
            var remaining = milliseconds - (int)timer.ElapsedMilliseconds;
            if (remaining <= 0) return false;
            Thread.Sleep(Math.Min(20, remaining));
        }
        return true;
    }

    // ---- Broadcast loop ------------------------------------------------

    void BroadcastLoop()
    {
        using (var udp = new System.Net.Sockets.UdpClient())
        {
            udp.EnableBroadcast = true;
            // Join multicast group
            try { udp.JoinMulticastGroup(IPAddress.Parse(MulticastGroup)); }
            catch { /* non-fatal */ }

            // Announcements go to the fixed multicast group on the discovery port.
            var mcEp = new IPEndPoint(IPAddress.Parse(MulticastGroup), _udpPort);

            while (_running)
            {
                try
                {
                    var localIp = GetCachedLocalIp();
                    // Announcement format is prefix, IP, WebSocket port and version joined by
                    // colons, the same text the listener sends back to DISCOVER probes.
                    var msg = $"ROR2SYNC:{localIp}:{_wsPort}:{_version}";
                    var data = System.Text.Encoding.UTF8.GetBytes(msg);

                    // Send to multicast
                    udp.Send(data, data.Length, mcEp);

                    // Also send to subnet broadcast
                    try
                    {
                        // The broadcast address is derived from the same cached local IP, so it
                        // follows that address when it changes.
                        var broadcastIp = GetCachedSubnetBroadcast(localIp);
                        udp.Send(data, data.Length, new IPEndPoint(broadcastIp, _udpPort));
                    }
                    catch { /* broadcast may fail on some networks */ }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("UDP broadcast error: " + ex.Message); }

                Thread.Sleep(2000); // Broadcast every 2 seconds
            }
        }
    }

    // ---- Listener loop --------------------------------------------------

    void ListenerLoop()
    {
        try
        {
            using (var udp = new System.Net.Sockets.UdpClient())
            {
                // ReuseAddress has to be set before Bind so the socket can share the discovery
                // port with other sockets bound to it.
                udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket,
                    System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, _udpPort));

                // Join multicast group
                try { udp.JoinMulticastGroup(IPAddress.Parse(MulticastGroup)); }
                catch { /* non-fatal */ }

                // Without this timeout Receive would block indefinitely and the loop could not see
                // _running go false.
                udp.Client.ReceiveTimeout = 1000; // 1s timeout for shutdown checks

                while (_running)
                {
                    try
                    {
                        var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                        var data = udp.Receive(ref remoteEp);
                        var msg = System.Text.Encoding.UTF8.GetString(data);

                        // Only the exact text DISCOVER, ignoring surrounding whitespace, gets a
                        // reply; any other datagram is dropped silently.
                        if (msg.Trim() == "DISCOVER")
                        {
                            var localIp = GetCachedLocalIp();
                            var response = $"ROR2SYNC:{localIp}:{_wsPort}:{_version}";
                            var resData = System.Text.Encoding.UTF8.GetBytes(response);
                            // The reply goes straight back to the sender's endpoint rather than to
                            // the group.
                            udp.Send(resData, resData.Length, remoteEp);
                            Plugin.Log.LogInfo($"Discovery response sent to {remoteEp}");
                        }
                    }
                    catch (System.Net.Sockets.SocketException) { /* timeout — just loop */ }
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("UDP listener error: " + ex.Message); }
    }

    // ---- Helpers -------------------------------------------------------

    static string GetCachedLocalIp()
    {
        // Callers within 30 seconds of the last lookup get the stored address; after that
        // GetLocalIp runs again under the lock, so concurrent callers trigger only one lookup.
        lock (_addressCacheLock)
        {
            if (_cachedLocalIp != null && DateTime.UtcNow - _cachedLocalIpAt < AddressCacheTtl)
                return _cachedLocalIp;
            _cachedLocalIp = GetLocalIp();
            _cachedLocalIpAt = DateTime.UtcNow;
            return _cachedLocalIp;
        }
    }

    static IPAddress GetCachedSubnetBroadcast(string localIp)
    {
        lock (_addressCacheLock)
        {
            if (_cachedBroadcast != null && _cachedBroadcastFor == localIp) return _cachedBroadcast;
            _cachedBroadcast = GetSubnetBroadcast(localIp);
            _cachedBroadcastFor = localIp;
            return _cachedBroadcast;
        }
    }

    /// <summary>
    /// Returns the first usable IPv4 address from three sources in order: the local end of a routed
    /// UDP socket, the first up, non-loopback interface address, and finally 127.0.0.1.
    /// </summary>
    static string GetLocalIp()
    {
        // 1. Try to get the outbound LAN IP via a UDP socket trick
        //    (connect to a public IP, read back the local endpoint)
        try
        {
            using (var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp))
            {
                // Connecting a UDP socket sends no packet; it only makes the OS pick a route and
                // local address, which is then read back.
                socket.Connect("8.8.8.8", 80);
                var endpoint = socket.LocalEndPoint as IPEndPoint;
                if (endpoint?.Address != null)
                {
                    var ip = endpoint.Address.ToString();
                    if (!string.IsNullOrEmpty(ip) && ip != "0.0.0.0") return ip;
                }
            }
        }
        catch { /* socket trick failed — try fallback */ }

        // 2. Fallback: enumerate network interfaces (works on Linux/Steam Deck
        //    where the socket trick may fail)
        try
        {
            foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;
                if (iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !System.Net.IPAddress.IsLoopback(addr.Address))
                    {
                        var ip = addr.Address.ToString();
                        if (!string.IsNullOrEmpty(ip)) return ip;
                    }
                }
            }
        }
        catch { /* nothing else to try */ }

        return "127.0.0.1";
    }

    static IPAddress GetSubnetBroadcast(string localIp)
    {
        var ip = IPAddress.Parse(localIp);
        foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (var addr in iface.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.Equals(ip))
                {
                    var mask = addr.IPv4Mask.GetAddressBytes();
                    var bytes = ip.GetAddressBytes();
                    var broadcast = new byte[4];
                    for (int i = 0; i < 4; i++) broadcast[i] = (byte)(bytes[i] | ~mask[i]);
                    return new IPAddress(broadcast);
                }
            }
        }
        return IPAddress.Broadcast;
    }
}

// ---------------------------------------------------------------------------
// WebSocket behavior — one per client
// ---------------------------------------------------------------------------
public class SyncBehavior : WebSocketSharp.Server.WebSocketBehavior
{
    /// <summary>
    /// Rate limits and in-flight request caps are kept per connection.
    /// </summary>
    private readonly RequestBudget _requests = new();
    private readonly OrderedSender _sender;
    private readonly object _archiveGate = new();
    private RunArchiveTransfer _archive;
    /// <summary>
    /// Plain ints so they can be used with Interlocked and Volatile: _closed becomes 1 once on
    /// disconnect or close, and _opened becomes 1 only after the hello has been queued in OnOpen.
    /// </summary>
    private int _closed, _opened;
    /// <summary>
    /// One monotonic clock shared by all sessions provides the time values passed to RequestBudget.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Field names match the snake_case JSON keys so the deserializer can bind them without
    /// attributes; any field missing from the request stays null.
    /// </summary>
    private class InboundMessage
    {
        public string type;
        public string request_id;
        public long? since_sequence;
        public int? limit;
        public string[] severities;
        public string[] event_types;
        public int? stage_number;
        public bool? include_snapshots;
        public string run_id;
        public int? revision;
        public string transfer_id;
        public long? entry_count;
        public int? chunk_count;
    }

    /// <summary>
    /// Every outbound frame goes through the OrderedSender, which calls SendAsync with a completion
    /// callback and disconnects this client when its queue overflows or a send fails.
    /// </summary>
    public SyncBehavior() => _sender = new OrderedSender(
        (json, complete) => SendAsync(json, complete), () => Disconnect("Outbound queue overflow or send failure."), 67108864L, 4096);

    public void SendJson(string json) => SendJsonAsync(json);

    public void SendJsonAsync(string json)
    {
        // Messages for a closed or closing session are dropped rather than queued.
        if (IsConnected) _sender.Enqueue(json, null);
    }

    internal bool IsConnected => Volatile.Read(ref _closed) == 0 && State == WebSocketSharp.WebSocketState.Open;

    /// <summary>
    /// Swaps in a new transfer under the lock, then cancels the old one and starts the new one
    /// outside it, so the transfer callbacks never run while the gate is held.
    /// </summary>
    internal void OfferArchive(RunArchiveRecord record, bool requested = false)
    {
        if (record == null || !IsConnected || Volatile.Read(ref _opened) == 0) return;
        RunArchiveTransfer previous, next;
        lock (_archiveGate)
        {
            if (!IsConnected) return;
            // Unrequested offers are skipped when this client's current transfer already matches
            // the record or is newer; an explicit request (requested = true) always starts a fresh
            // transfer.
            if (!requested && _archive != null && (_archive.Matches(record) || _archive.IsNewerThan(record))) return;
            previous = _archive;
            next = new RunArchiveTransfer(record,
                (json, done) => IsConnected && _sender.Enqueue(json, done),
                detail => ReplyError("archive_unavailable", detail, "request_run_archive", null));
            _archive = next;
        }
        previous?.Cancel();
        next.Start();
    }

    internal void SendArchiveCatalog()
    {
        // Does nothing until OnOpen has marked the session opened, so the hello stays the first
        // message a client receives.
        if (Plugin.Archives == null || !IsConnected || Volatile.Read(ref _opened) == 0) return;
        var envelope = Plugin.NewEnvelope("run_archives_available");
        envelope["archives"] = Plugin.Archives.List().Select(r => new {
            run_id = r.RunId, revision = r.Revision, entry_count = r.EntryCount,
            captured_at = r.CapturedAt.ToString("o"), reason = (string)r.Capture["reason"]
        }).ToArray();
        SendJsonAsync(Newtonsoft.Json.JsonConvert.SerializeObject(envelope));
    }

    internal bool HasAcknowledged(RunArchiveRecord record)
    {
        RunArchiveTransfer transfer;
        lock (_archiveGate) transfer = _archive;
        // True only when the current transfer is for this exact record and has been acknowledged;
        // a newer offer that replaced it counts as not acknowledged.
        return transfer != null && transfer.Matches(record) && transfer.Acknowledged;
    }

    private void CancelArchive()
    {
        RunArchiveTransfer transfer;
        lock (_archiveGate) { transfer = _archive; _archive = null; }
        transfer?.Cancel();
    }

    internal void Disconnect(string reason)
    {
        // The exchange lets exactly one caller run the cleanup, even when several threads hit a
        // limit at the same time.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _requests.Close();
        _sender.Close();
        CancelArchive();
        // The close is sent with the PolicyViolation code, and any exception from the close
        // attempt is ignored because the session is already marked closed.
        try { Context.WebSocket.CloseAsync(WebSocketSharp.CloseStatusCode.PolicyViolation, reason); } catch { }
    }

    internal bool ReserveRequest()
    {
        // At most 16 requests per connection can be reserved at once; each successful reservation
        // must be paired with ReleaseRequest.
        return IsConnected && _requests.Reserve();
    }

    internal void ReleaseRequest() => _requests.Release();

    protected override void OnOpen()
    {
        try
        {
            // The hello and the last broadcast are given to the sender at start, before _opened is
            // set, so the catalog and archive offer that follow are queued behind them.
            _sender.Start(Plugin.BuildHelloMessage(), Plugin.LastBroadcast);
            Volatile.Write(ref _opened, 1);
            SendArchiveCatalog();
            // Find(null) returns the record offered to every new client, if there is one.
            OfferArchive(Plugin.Archives?.Find(null));
            Plugin.Log.LogInfo($"[WS] Client connected: {Context.UserEndPoint}, sessions: {Sessions.Count}");
        }
        catch (Exception ex)
        {
            Disconnect("Handshake failed.");
            Plugin.Log.LogWarning(ex.Message);
        }
    }

    protected override void OnClose(WebSocketSharp.CloseEventArgs e)
    {
        // Runs the same cleanup as Disconnect without its once-only guard; the budget's Close is a
        // flag plus clearing, so running it twice does no harm.
        Interlocked.Exchange(ref _closed, 1);
        _requests.Close();
        _sender.Close();
        CancelArchive();
        Plugin.Log.LogInfo($"[WS] Client disconnected: code={e.Code}");
    }
    /// <summary>
    /// The same error code is reported at most once per 0.5 s per connection, so a client repeating
    /// a bad request does not get a flood of error frames.
    /// </summary>
    void ReplyError(string code, string detail, string type, string requestId, int? retryMs = null)
    {
        if (IsConnected && _requests.ReportError(code, Clock.Elapsed.TotalSeconds))
            SendJsonAsync(Plugin.BuildErrorJson(code, detail, type, requestId, retryMs));
    }

    protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
    {
        if (!e.IsText || !IsConnected) return;
        // Every text frame costs one token from the connection's bucket, and frames over 16384
        // characters or beyond the token budget end the session instead of getting an error reply.
        if (e.Data.Length > 16 * 1024 || !_requests.Consume(Clock.Elapsed.TotalSeconds)) { Disconnect("Request size or traffic limit exceeded."); return; }
        InboundMessage msg;
        try
        {
            using var textReader = new StringReader(e.Data);
            // MaxDepth limits nesting to 16 levels, and CheckAdditionalContent rejects text after
            // the first JSON value, so both cases fall into the bad_json reply.
            using var reader = new Newtonsoft.Json.JsonTextReader(textReader) { MaxDepth = 16 };
            msg = new Newtonsoft.Json.JsonSerializer { CheckAdditionalContent = true }.Deserialize<InboundMessage>(reader);
        }
        catch (Newtonsoft.Json.JsonException) { ReplyError("bad_json", "Expected a JSON request object (maximum depth 16).", "", ""); return; }

        // Ping and archive acknowledgements are answered before the per-type interval check, so
        // they only cost a bucket token.
        if (msg?.type == "ping")
        {
            SendJsonAsync(Newtonsoft.Json.JsonConvert.SerializeObject(Plugin.NewEnvelope("pong")));
            return;
        }

        if (msg?.type == "ack_run_archive")
        {
            RunArchiveTransfer transfer;
            lock (_archiveGate) transfer = _archive;
            // The acknowledgement must match the run id, revision, transfer id and counts of this
            // connection's current transfer; any mismatch or missing transfer gets an error reply.
            if (transfer == null || !transfer.Acknowledge(msg.run_id, msg.revision, msg.transfer_id, msg.entry_count, msg.chunk_count))
                ReplyError("invalid_archive_ack", "Receipt does not match this connection's completed transfer.", msg.type, msg.request_id);
            return;
        }

        // Minimum seconds between two requests of the same type; for example a second
        // request_challenges 3 s after the first is refused with a retry hint of about 2000 ms.
        double interval;
        switch (msg?.type)
        {
            case "request_challenges": interval = 5; break;
            case "request_modded_items": interval = 10; break;
            case "request_run_archives":
            case "request_world_state":
            case "request_run_archive":
            case "request_run_journal":
                interval = 1; break;
            case "request_run_summary":
            case "request_loadout":
                interval = 0.5; break;
            default:
                // A JSON null body gives a null msg and also lands here, with a null type and
                // request id.
                ReplyError("unknown_request", "Unrecognized request type. Feature-detect against hello.capabilities.", msg?.type, msg?.request_id);
                return;
        }
        if (!_requests.Allow(msg.type, interval, Clock.Elapsed.TotalSeconds, out var retryAfterMs))
        {
            ReplyError("rate_limited", "Request rate limit exceeded.", msg.type, msg.request_id, retryAfterMs);
            return;
        }
        // Both archive request types are answered directly on this thread and never reach the
        // shared request queue.
        if (msg.type == "request_run_archives")
        {
            if (Plugin.Archives == null) { ReplyError("archive_unavailable", "Run handoff is disabled.", msg.type, msg.request_id); return; }
            SendArchiveCatalog();
            return;
        }
        if (msg.type == "request_run_archive")
        {
            // A record that cannot be found is reported as archive_not_found whether archives are
            // disabled or the run id is unknown.
            var record = Plugin.Archives?.Find(msg.run_id);
            if (record == null) { ReplyError("archive_not_found", "No retained capture exists for this run.", msg.type, msg.request_id); return; }
            OfferArchive(record, true); return;
        }

        // Only journal requests carry parameters; every other queued type is passed with a null
        // payload.
        var queued = msg.type == "request_run_journal"
            ? new Plugin.RunJournalRequest {
                RequestId = msg.request_id, SinceSequence = msg.since_sequence, Limit = msg.limit,
                Severities = msg.severities, EventTypes = msg.event_types,
                StageNumber = msg.stage_number, IncludeSnapshots = msg.include_snapshots
            }
            : null;
        // When the shared queue refuses the request the client is told to retry after 1000 ms,
        // even though the per-type interval for that request has already been recorded.
        if (!Plugin.TryQueueRequest(this, msg.type, queued))
            ReplyError("rate_limited", "Server request queue is busy. Retry later.", msg.type, msg.request_id, 1000);
    }

    protected override void OnError(WebSocketSharp.ErrorEventArgs e)
    {
        // Socket errors are logged through a shared throttle keyed "socket_error", so many failing
        // clients produce at most one warning per 5000 ms.
        Plugin.ThrottledWarn("socket_error", $"[WS] Error: {e.Message}", 5000);
    }
}

/// <summary>
/// A FIFO that refuses new items once capacity is reached instead of growing or dropping old ones;
/// every operation locks the inner queue.
/// </summary>
internal sealed class BoundedQueue<T>
{
    readonly int _capacity;
    readonly Queue<T> _items = new();
    public BoundedQueue(int capacity) => _capacity = capacity;
    public bool TryEnqueue(T item)
    {
        lock (_items)
        {
            if (_items.Count >= _capacity) return false;
            _items.Enqueue(item);
            return true;
        }
    }
    public bool TryDequeue(out T item)
    {
        lock (_items)
        {
            if (_items.Count == 0) { item = default; return false; }
            item = _items.Dequeue();
            return true;
        }
    }
    public int Count { get { lock (_items) return _items.Count; } }
}

/// <summary>
/// Per-connection limits: a token bucket for raw frames, a minimum interval per request type, a cap
/// on reserved in-flight requests and a throttle on error replies, all switched off by Close.
/// </summary>
internal sealed class RequestBudget
{
    readonly object _gate = new();
    readonly Dictionary<string, double> _last = new();
    readonly Dictionary<string, double> _lastError = new();
    /// <summary>
    /// The bucket holds at most 64 tokens and refills at 32 per second; _refilledAt starts at 0, so
    /// the first call tops the bucket up to full.
    /// </summary>
    double _tokens = 64, _refilledAt;
    int _pending;
    bool _closed;
    public bool Consume(double now)
    {
        lock (_gate)
        {
            if (_closed) return false;
            // Refill is proportional to the time since the last call; for example with 0 tokens, a
            // call 0.5 s later adds 16, spends one and leaves 15.
            _tokens = Math.Min(64, _tokens + Math.Max(0, now - _refilledAt) * 32);
            _refilledAt = now;
            if (_tokens < 1) return false;
            _tokens -= 1;
            return true;
        }
    }
    public bool Allow(string type, double interval, double now, out int retryMs)
    {
        lock (_gate)
        {
            retryMs = 0;
            if (_closed) return false;
            // The timestamp is stored only when a request is allowed, so refused attempts do not
            // push the next allowed time back; for example interval 5, previous 10.0 and now 12.3
            // give retryMs = ceil(2.7 × 1000) = 2700.
            if (_last.TryGetValue(type, out var previous) && now - previous < interval)
            {
                retryMs = (int)Math.Ceiling((interval - (now - previous)) * 1000.0);
                return false;
            }
            _last[type] = now;
            return true;
        }
    }
    public bool Reserve()
    {
        lock (_gate)
        {
            // Fails after Close or once 16 reservations are outstanding.
            if (_closed || _pending >= 16) return false;
            _pending++;
            return true;
        }
    }
    /// <summary>
    /// Never goes below zero, so an unmatched Release cannot open extra capacity.
    /// </summary>
    public void Release() { lock (_gate) { if (_pending > 0) _pending--; } }
    public bool ReportError(string code, double now)
    {
        lock (_gate)
        {
            // Allowed only if the same code was not reported in the last 0.5 s; the time is
            // recorded only on success.
            if (_closed || (_lastError.TryGetValue(code, out var previous) && now - previous < 0.5)) return false;
            _lastError[code] = now;
            return true;
        }
    }
    /// <summary>
    /// Once closed, every check returns false, and the per-type histories are cleared.
    /// </summary>
    public void Close() { lock (_gate) { _closed = true; _last.Clear(); _lastError.Clear(); } }
}
