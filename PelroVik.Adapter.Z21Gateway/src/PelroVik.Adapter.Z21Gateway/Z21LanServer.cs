/*
 * Runs a UDP gateway as a hosted background service, keeping a table of clients keyed by sender
 * address and port that are registered implicitly on their first valid datagram. Each received
 * datagram is decoded into datasets. Logoff and broadcast-flag requests are handled here, and all
 * other datasets go to the runtime, whose responses are queued back to the sender. Broadcast
 * events from the runtime are fanned out to the clients whose flags ask for them. All outgoing
 * datagrams pass through one bounded channel drained by a single send loop, a cleanup loop expires
 * idle clients, and one lock guards the client table and each client's mutable state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using PelroVik.Protocol.Z21;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroVik.Adapter.Z21Gateway;

public sealed class Z21LanServer : BackgroundService
{
    /// <summary>
    /// Replies use WriteAsync and wait for room when the channel is full, while broadcasts use
    /// TryWrite and are dropped instead.
    /// </summary>
    private const int MaxOutgoingDatagrams = 4096;
    private readonly IOptions<Z21GatewayOptions> _options;
    private readonly Z21GatewayRuntime _runtime;
    private readonly TimeProvider _clock;
    private readonly ILogger<Z21LanServer> _logger;
    /// <summary>
    /// Guards _clients and every Client's Flags and subscription collections, which the receive
    /// loop, the broadcast handler and the cleanup loop all touch.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Client> _clients = new();
    /// <summary>
    /// Only SendLoopAsync reads, but the receive loop and the broadcast event both write, hence
    /// SingleWriter is false.
    /// </summary>
    private readonly Channel<Outbound> _outgoing = Channel.CreateBounded<Outbound>(new BoundedChannelOptions(MaxOutgoingDatagrams)
    {
        SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait,
    });
    private Socket? _socket;
    public Z21LanServer(IOptions<Z21GatewayOptions> options, Z21GatewayRuntime runtime, TimeProvider clock, ILogger<Z21LanServer> logger)
    { _options = options; _runtime = runtime; _clock = clock; _logger = logger; }
    /// <summary>
    /// Reads the actual bound port, so it reports the OS-chosen port when Port is configured as 0,
    /// and 0 before binding or after shutdown.
    /// </summary>
    public int BoundPort => (_socket?.LocalEndPoint as IPEndPoint)?.Port ?? 0;
    public int ClientCount { get { lock(_gate) return _clients.Count; } }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Z21GatewayOptions options = _options.Value;
        Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Parse(options.ListenAddress), options.Port));
        _socket = socket;
        // Broadcasts are attached only once the socket is bound and detached in finally before the
        // channel is completed, so no broadcast is queued after shutdown.
        _runtime.Broadcast += OnBroadcast;
        _logger.LogInformation("Z21 LAN gateway listening on {Address}:{Port}/udp", options.ListenAddress, BoundPort);
        Task sender = SendLoopAsync(socket, stoppingToken), cleanup = CleanupLoopAsync(stoppingToken);
        try
        {
            await ReceiveLoopAsync(socket, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (SocketException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            _runtime.Broadcast -= OnBroadcast;
            // Completing the writer lets ReadAllAsync in the send loop finish, and disposing the
            // socket aborts any send still pending.
            _outgoing.Writer.TryComplete();
            socket.Dispose();
            _socket = null;
            // The cleanup loop ends by throwing OperationCanceledException from its timer, which
            // is absorbed here.
            try { await Task.WhenAll(sender, cleanup); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            lock (_gate) _clients.Clear();
            _logger.LogInformation("Z21 LAN gateway stopped");
        }
    }
    private async Task ReceiveLoopAsync(Socket socket, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[65535];
        // Only a template for the address family; the real sender comes back in
        // result.RemoteEndPoint.
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancellationToken);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
            {
                // The buffer is already maximal. UDP tells us a larger
                // datagram was truncated, not that a client went away.
                // Dropping the whole socket would disconnect every desktop.
                _logger.LogWarning("Discarded oversized Z21 UDP datagram");
                continue;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                // An ICMP port-unreachable from one departed client must not
                // stop the shared socket for every other client.
                _logger.LogDebug("Ignored Z21 UDP connection reset: {SocketError}", ex.SocketErrorCode);
                continue;
            }
            // 1472 bytes is the largest UDP payload that fits a 1500-byte Ethernet frame after the
            // 20-byte IPv4 and 8-byte UDP headers.
            if (result.RemoteEndPoint is not IPEndPoint remote || result.ReceivedBytes < 4 || result.ReceivedBytes > 1472)
            {
                _logger.LogWarning("Discarded invalid Z21 UDP datagram of {Length} bytes", result.ReceivedBytes);
                continue;
            }
            // A batch can be invalid yet still carry the datasets that decoded correctly.
            Z21PacketBatch decoded = Z21DatagramCodec.Decode(buffer.AsSpan(0, result.ReceivedBytes));
            if (!decoded.IsValid)
            {
                foreach (Z21PacketError error in decoded.Errors)
                    _logger.LogWarning("Discarded malformed Z21 dataset at {Offset}: {Code}", error.Offset, error.Code);
                if (decoded.Packets.Count == 0) continue;
            }
            // Any valid dataset in a damaged datagram has already passed
            // the real protocol codec. Invalid datasets around it are
            // discarded without amplifying malformed input into replies.
            Client client = Touch(remote);
            foreach (Z21Packet packet in decoded.Packets)
            {
                // After a logoff, break skips any remaining datasets in the same datagram, so the
                // removed client is not re-registered.
                if (packet.Header == Z21Headers.Logoff && packet.Payload.Length == 0) { Remove(remote, "logoff"); break; }
                if (packet.Header == Z21Headers.SetBroadcastFlags)
                {
                    if (packet.Payload.Length == 4)
                    {
                        // The whole flag set is replaced, not merged; payload 01 00 00 00 reads
                        // little-endian as 1.
                        lock (_gate) client.Flags = (Z21BroadcastFlags)BinaryPrimitives.ReadUInt32LittleEndian(packet.Payload.Span);
                        continue;
                    }
                    _logger.LogWarning("Ignored invalid LAN_SET_BROADCASTFLAGS from {Client}", remote);
                    continue;
                }
                if (packet.Header == Z21Headers.GetBroadcastFlags && packet.Payload.Length == 0)
                {
                    await ReplyAsync(client, Z21ServerMessages.BroadcastFlags(client.Flags), cancellationToken);
                    continue;
                }
                // The runtime may ask for a locomotive subscription alongside its responses, and
                // the subscription is recorded before the responses are queued.
                Z21PacketHandling handling = _runtime.ProcessClientPacket(packet);
                if (handling.SubscribeLocomotive is int address) Subscribe(client, address);
                // Replies are awaited in order, so a full outgoing queue slows the receive loop
                // rather than dropping replies.
                foreach (Z21Packet response in handling.Responses) await ReplyAsync(client, response, cancellationToken);
            }
        }
    }
    private async Task SendLoopAsync(Socket socket, CancellationToken cancellationToken)
    {
        // The loop ends when the writer is completed or the token is cancelled.
        await foreach (Outbound item in _outgoing.Reader.ReadAllAsync(cancellationToken))
            try { await socket.SendToAsync(item.Datagram, SocketFlags.None, item.EndPoint, cancellationToken); }
            catch (SocketException ex) { _logger.LogDebug("Z21 UDP send to {Client} failed: {SocketError}", item.EndPoint, ex.SocketErrorCode); }
    }
    private async Task CleanupLoopAsync(CancellationToken cancellationToken)
    {
        // The check runs four times per timeout, clamped to 100–5000 ms: 10 s gives 2500 ms, 60 s
        // gives 15000 clamped to 5000, and 0 gives 100.
        TimeSpan interval = TimeSpan.FromMilliseconds(Math.Clamp(_options.Value.ClientTimeoutSeconds * 250.0, 100, 5000));
        using PeriodicTimer timer = new(interval, _clock);
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            // A client expires once its LastSeen is at or before now minus the timeout.
            DateTimeOffset cutoff = _clock.GetUtcNow().AddSeconds(-_options.Value.ClientTimeoutSeconds);
            string[] expired;
            lock (_gate) expired = _clients.Where(item => item.Value.LastSeen <= cutoff).Select(item => item.Key).ToArray();
            // Each key is removed under its own lock and logged only if it was still present,
            // since a logoff or eviction may already have removed it.
            foreach (string key in expired) { Client? value; lock (_gate) _clients.Remove(key, out value); if (value is not null) _logger.LogInformation("Z21 client {Client} expired after inactivity", value.EndPoint); }
        }
    }
    private Client Touch(IPEndPoint remote)
    {
        string key = Key(remote);
        lock (_gate)
        {
            // A known sender only refreshes LastSeen, which keeps it alive for cleanup and away
            // from eviction.
            if (_clients.TryGetValue(key, out Client? existing)) { existing.LastSeen = _clock.GetUtcNow(); return existing; }
            if (_clients.Count >= _options.Value.MaxClients)
            {
                // Picks the client with the oldest LastSeen to make room for the newcomer.
                KeyValuePair<string, Client> oldest = _clients.MinBy(item => item.Value.LastSeen);
                if (!oldest.Equals(default(KeyValuePair<string, Client>)))
                {
                    _clients.Remove(oldest.Key);
                    _logger.LogWarning("Z21 client limit reached; evicted {Client}", oldest.Value.EndPoint);
                }
            }
            // Stores a new IPEndPoint built from the sender's address and port rather than keeping
            // the received instance.
            Client created = new(new IPEndPoint(remote.Address, remote.Port), _clock.GetUtcNow());
            _clients.Add(key, created);
            _logger.LogInformation("Z21 client {Client} connected implicitly", created.EndPoint);
            return created;
        }
    }
    private void Subscribe(Client client, int address)
    {
        lock (_gate)
        {
            // The set rejects duplicates, so subscribing again to an address does not move it to
            // the back of the queue.
            if (!client.SubscribedLocomotiveSet.Add(address)) return;
            client.SubscribedLocomotives.Enqueue(address);
            // The queue holds subscription order, so the oldest one is dropped first; with a limit
            // of 2, subscribing 3, 5 and 7 leaves 5 and 7.
            while (client.SubscribedLocomotives.Count > _options.Value.MaxSubscribedLocomotivesPerClient)
                client.SubscribedLocomotiveSet.Remove(client.SubscribedLocomotives.Dequeue());
        }
    }
    private void Remove(IPEndPoint remote, string reason)
    {
        Client? value;
        lock (_gate) _clients.Remove(Key(remote), out value);
        if (value is not null) _logger.LogInformation("Z21 client {Client} removed: {Reason}", remote, reason);
    }
    private async ValueTask ReplyAsync(Client client, Z21Packet packet, CancellationToken cancellationToken)
        => await _outgoing.Writer.WriteAsync(new Outbound(client.EndPoint, packet.Encode()), cancellationToken);
    private void OnBroadcast(Z21GatewayBroadcast update)
    {
        Client[] targets;
        // Targets are chosen under the lock, since Wants reads the subscription set, and the
        // packet is encoded once and shared by every target.
        lock (_gate) targets = _clients.Values.Where(client => Wants(client, update)).ToArray();
        byte[] datagram = update.Packet.Encode();
        foreach (Client client in targets) _outgoing.Writer.TryWrite(new Outbound(client.EndPoint, datagram));
    }
    /// <summary>
    /// Locomotive updates need the driving flag plus either the all-locomotives flag or a
    /// subscription to that address; accessory and driving updates need only the driving flag.
    /// </summary>
    private static bool Wants(Client client, Z21GatewayBroadcast update) => update.Kind switch
    {
        Z21GatewayBroadcastKind.Locomotive => client.Flags.HasFlag(Z21BroadcastFlags.DrivingAndSwitching) &&
            (client.Flags.HasFlag(Z21BroadcastFlags.AllLocomotiveChanges) || (update.LocomotiveAddress is int address && client.SubscribedLocomotiveSet.Contains(address))),
        Z21GatewayBroadcastKind.Accessory or Z21GatewayBroadcastKind.Driving => client.Flags.HasFlag(Z21BroadcastFlags.DrivingAndSwitching),
        Z21GatewayBroadcastKind.System => client.Flags.HasFlag(Z21BroadcastFlags.SystemState),
        _ => false,
    };
    /// <summary>
    /// Address and port together identify a client, so two programs on one host are separate
    /// clients.
    /// </summary>
    private static string Key(IPEndPoint value) => $"{value.Address}:{value.Port}";
    /// <summary>
    /// Its Flags and subscriptions are changed and read only under _gate, except the flags echoed
    /// in a GetBroadcastFlags reply.
    /// </summary>
    private sealed class Client(IPEndPoint endPoint, DateTimeOffset now)
    {
        public IPEndPoint EndPoint { get; } = endPoint; public DateTimeOffset LastSeen { get; set; } = now;
        public Z21BroadcastFlags Flags { get; set; }
        /// <summary>
        /// The queue keeps subscription order for trimming, and the set gives fast membership
        /// checks for broadcast filtering.
        /// </summary>
        public Queue<int> SubscribedLocomotives { get; } = [];
        public HashSet<int> SubscribedLocomotiveSet { get; } = [];
    }
    private sealed record Outbound(IPEndPoint EndPoint, byte[] Datagram);
}
