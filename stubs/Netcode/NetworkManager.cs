// A small working replacement for Unity.Netcode's NetworkManager: a host and its players in two
// game processes, over loopback TCP. Reading happens on background threads; every event is raised
// on the game's main thread, from Update, which the game program calls each frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Unity.Netcode;

public sealed class NetworkConfig
{
    public Il2CppStructArray<byte> ConnectionData = Array.Empty<byte>();
}

public sealed class NetworkManager
{
    public const ulong ServerClientId = 0;

    public static NetworkManager Singleton;

    // Where StartHost listens and StartClient connects; the game program sets them.
    public string Address = "127.0.0.1";
    public int Port;

    public NetworkConfig NetworkConfig = new();
    public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;
    public event Action<bool> OnClientStopped;

    public bool IsServer { get; private set; }
    public bool IsHost => IsServer;
    public bool IsClient { get; private set; }
    public bool IsConnectedClient { get; private set; }
    public bool IsListening { get; private set; }
    public bool ShutdownInProgress { get; private set; }
    public ulong LocalClientId { get; private set; }
    public string DisconnectReason { get; private set; } = "";
    public Il2CppSystem.Collections.Generic.List<ulong> ConnectedClientsIds { get; } = new();
    public CustomMessagingManager CustomMessagingManager { get; private set; }

    // Frame kinds on the wire: a join with its connection data, approved, refused, a named message.
    internal const byte Join = 1, Approved = 2, Refused = 3, Message = 4;

    private readonly ConcurrentQueue<Action> _events = new();
    private readonly Dictionary<ulong, Stream> _peers = new(); // Host: each approved player; player: the host as 0
    private TcpListener _listener;
    private ulong _nextId = 1;

    public sealed class ConnectionApprovalRequest
    {
        public ulong ClientNetworkId;
        public Il2CppStructArray<byte> Payload;
    }

    public sealed class ConnectionApprovalResponse
    {
        public bool Approved;
        public string Reason;
        public bool Pending;
    }

    public bool StartHost()
    {
        Begin();
        IsServer = IsClient = IsConnectedClient = true;
        _listener = new TcpListener(IPAddress.Parse(Address), Port);
        _listener.Start();
        ConnectedClientsIds.Add(ServerClientId);
        var listener = _listener;
        new Thread(() =>
        {
            try { while (true) Read(listener.AcceptTcpClient().GetStream(), null); }
            catch (Exception) { } // The listener was stopped
        }) { IsBackground = true }.Start();
        return true;
    }

    // Patched by the mod, so it must not be inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartClient()
    {
        Begin();
        IsClient = true;
        DisconnectReason = "";
        var bytes = NetworkConfig.ConnectionData?.ToArray() ?? Array.Empty<byte>();
        new Thread(() =>
        {
            try
            {
                var tcp = new TcpClient();
                tcp.Connect(Address, Port);
                var s = tcp.GetStream();
                _events.Enqueue(() => _peers[ServerClientId] = s);
                Write(s, Join, "", bytes);
                Read(s, ServerClientId);
            }
            catch (Exception) { _events.Enqueue(Lost); } // No host there
        }) { IsBackground = true }.Start();
        return true;
    }

    /// Shuts down on the next Update, as Netcode does.
    public void Shutdown()
    {
        if (IsListening) ShutdownInProgress = true;
    }

    /// Raises what arrived since the last frame; called by the game program each frame.
    public void Update()
    {
        if (ShutdownInProgress) Stop();
        while (_events.TryDequeue(out var e)) e();
    }

    private void Begin()
    {
        IsServer = IsClient = IsConnectedClient = false;
        IsListening = true;
        LocalClientId = 0;
        _nextId = 1;
        CustomMessagingManager = new CustomMessagingManager(this);
        while (_events.TryDequeue(out _)) { }
    }

    private void Stop()
    {
        var wasHost = IsServer;
        _listener?.Stop();
        _listener = null;
        foreach (var s in _peers.Values) s.Dispose();
        _peers.Clear();
        ConnectedClientsIds.Clear();
        IsListening = IsConnectedClient = ShutdownInProgress = false;
        // What the reader threads still hand in belongs to the session that ended.
        while (_events.TryDequeue(out _)) { }
        OnClientStopped?.Invoke(wasHost);
    }

    // The player's connection ended (refused, or the host gone): the disconnect first, then the
    // stop once shut down.
    private void Lost()
    {
        if (!IsListening) return;
        OnClientDisconnectCallback?.Invoke(LocalClientId);
        Stop();
    }

    /// Reads frames until the stream ends. from is the sender's id, or null for a player not yet
    /// approved; it is read and written on the main thread only.
    private void Read(Stream s, ulong? from)
    {
        new Thread(() =>
        {
            var r = new BinaryReader(s);
            try
            {
                while (true)
                {
                    var kind = r.ReadByte();
                    var text = r.ReadString();
                    var data = r.ReadBytes(r.ReadInt32());
                    if (kind == Join) _events.Enqueue(() => from = Approve(s, data));
                    else if (kind == Approved) _events.Enqueue(() => Connected(ulong.Parse(text)));
                    else if (kind == Refused) _events.Enqueue(() => DisconnectReason = text);
                    else if (kind == Message) _events.Enqueue(() => { if (from != null) CustomMessagingManager.Receive(text, from.Value, data); });
                }
            }
            catch (Exception) { }
            _events.Enqueue(() => Left(s, from));
        }) { IsBackground = true }.Start();
    }

    private ulong? Approve(Stream s, byte[] data)
    {
        var id = _nextId++;
        var response = new ConnectionApprovalResponse();
        ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = data }, response);
        if (!response.Approved)
        {
            Write(s, Refused, response.Reason ?? "", Array.Empty<byte>());
            s.Dispose();
            return null;
        }
        _peers[id] = s;
        ConnectedClientsIds.Add(id);
        Write(s, Approved, id.ToString(), Array.Empty<byte>());
        OnClientConnectedCallback?.Invoke(id);
        return id;
    }

    private void Connected(ulong id)
    {
        LocalClientId = id;
        IsConnectedClient = true;
        OnClientConnectedCallback?.Invoke(id);
    }

    private void Left(Stream s, ulong? id)
    {
        // A player's stream from an earlier session is not this session's loss.
        if (!IsServer) { if (_peers.GetValueOrDefault(ServerClientId) == s) Lost(); return; }
        if (id == null || !_peers.Remove(id.Value)) return;
        ConnectedClientsIds.Remove(id.Value);
        OnClientDisconnectCallback?.Invoke(id.Value);
    }

    internal void Send(ulong to, string name, byte[] data)
    {
        if (_peers.TryGetValue(to, out var s)) Write(s, Message, name, data);
    }

    private static void Write(Stream s, byte kind, string text, byte[] data)
    {
        try
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m, Encoding.UTF8);
            w.Write(kind); w.Write(text); w.Write(data.Length); w.Write(data);
            s.Write(m.ToArray());
        }
        catch (Exception) { } // A peer that is gone is reported by its reader
    }
}
