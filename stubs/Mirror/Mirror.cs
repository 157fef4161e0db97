// Plain stand-in for Mirror, the game's networking: a message is its id and what Writer<T> packs, read
// back by Reader<T>; loopback TCP frames are read on threads into a queue that NetworkLoop.Process
// empties on the main thread; host mode joins the server and a local client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Mirror;

public interface NetworkMessage { }

public static class Channels
{
    public const int Reliable = 0, Unreliable = 1;
}

public sealed class NetworkWriter() : BinaryWriter(new MemoryStream())
{
    public void WriteByte(byte value) => Write(value);
    public void WriteBool(bool value) => Write(value);
    public void WriteInt(int value) => Write(value);
    public void WriteUInt(uint value) => Write(value);
    public void WriteFloat(float value) => Write(value);
    public void WriteVector3(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    public void WriteQuaternion(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
}

public sealed class NetworkReader(byte[] payload) : BinaryReader(new MemoryStream(payload))
{
    public bool ReadBool() => ReadBoolean();
    public int ReadInt() => ReadInt32();
    public uint ReadUInt() => ReadUInt32();
    public float ReadFloat() => ReadSingle();
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}

public static class Writer<T>
{
    public static Action<NetworkWriter, T>? write;
}

public static class Reader<T>
{
    public static Func<NetworkReader, T>? read;
}

public struct NetworkPingMessage(double localTime, double predictedTimeAdjusted) : NetworkMessage
{
    public double localTime = localTime, predictedTimeAdjusted = predictedTimeAdjusted;
}

public struct NetworkPongMessage(double localTime) : NetworkMessage
{
    public double localTime = localTime;
}

public static class MessagePacking
{
    static MessagePacking()
    {
        Writer<NetworkPingMessage>.write = (writer, message) => { writer.Write(message.localTime); writer.Write(message.predictedTimeAdjusted); };
        Reader<NetworkPingMessage>.read = reader => new(reader.ReadDouble(), reader.ReadDouble());
        Writer<NetworkPongMessage>.write = (writer, message) => writer.Write(message.localTime);
        Reader<NetworkPongMessage>.read = reader => new(reader.ReadDouble());
    }

    /// <summary>A hash of the type's full name, the same in every process.</summary>
    public static ushort Id<T>()
    {
        uint hash = 2166136261;
        foreach (char c in typeof(T).FullName!) hash = (hash ^ c) * 16777619;
        return (ushort)(hash ^ hash >> 16);
    }

    public static byte[] Pack<T>(T message)
    {
        var writer = new NetworkWriter();
        writer.Write(Id<T>());
        Writer<T>.write!(writer, message);
        return ((MemoryStream)writer.BaseStream).ToArray();
    }
}

public static class NetworkLoop
{
    internal static readonly ConcurrentQueue<Action> received = new();

    public static void Process()
    {
        while (received.TryDequeue(out var action)) action();
    }

    internal static void Write(Stream stream, byte[] payload)
    {
        try { stream.Write([.. BitConverter.GetBytes(payload.Length), .. payload], 0, payload.Length + 4); }
        catch (IOException) { } // its reader reports the closed connection
    }

    internal static void Read(Stream stream, Action<byte[]> receive, Action closed) => new Thread(() =>
    {
        var reader = new BinaryReader(stream);
        try { while (true) { var payload = reader.ReadBytes(reader.ReadInt32()); received.Enqueue(() => receive(payload)); } }
        catch (Exception) { received.Enqueue(closed); }
    }) { IsBackground = true }.Start();
}

public class NetworkConnectionToClient
{
    internal readonly Stream? stream; // null for the host's own connection
    public readonly int connectionId;
    /// <summary>
    /// Both flags start as true here. In Mirror, isReady waits for the client's ready message and
    /// isAuthenticated waits for the authenticator.
    /// </summary>
    public bool isReady = true, isAuthenticated = true;
    public NetworkIdentity identity = null!;
    public readonly HashSet<NetworkIdentity> owned = [];

    internal NetworkConnectionToClient(int connectionId, Stream? stream)
    {
        this.connectionId = connectionId;
        this.stream = stream;
    }

    /// <summary>
    /// channelId is ignored here, so unreliable messages such as the pong go the same ordered way;
    /// Mirror sends them on the transport's unreliable channel.
    /// </summary>
    public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
    {
        var payload = MessagePacking.Pack(message);
        if (stream is not null) NetworkLoop.Write(stream, payload);
        else NetworkLoop.received.Enqueue(() => NetworkClient.Handle(payload));
    }
}

public static class NetworkServer
{
    static readonly Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>> handlers = [];
    static TcpListener? listener;
    static int nextConnectionId = 1;
    public static bool active { get; private set; }
    public static NetworkConnectionToClient? localConnection { get; private set; }
    public static readonly Dictionary<int, NetworkConnectionToClient> connections = [];
    public static readonly Dictionary<uint, NetworkIdentity> spawned = [];
    public static Action<NetworkConnectionToClient>? OnConnectedEvent;

    /// <summary>
    /// requireAuthentication is ignored in this stub; Mirror disconnects an unauthenticated
    /// connection that sends a message which requires authentication.
    /// </summary>
    public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
        where T : struct, NetworkMessage => handlers[MessagePacking.Id<T>()] = (connection, reader) => handler(connection, Reader<T>.read!(reader));

    public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(MessagePacking.Id<T>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RegisterMessageHandlers() => RegisterHandler<NetworkPingMessage>(NetworkTime.OnServerPing, false);

    public static void Listen(int port)
    {
        handlers.Clear();
        active = true;
        RegisterMessageHandlers();
        var socket = listener = new TcpListener(IPAddress.Loopback, port);
        socket.Start();
        new Thread(() =>
        {
            try { while (true) { var client = socket.AcceptTcpClient(); NetworkLoop.received.Enqueue(() => Accept(client)); } }
            catch (Exception) { } // stopped
        }) { IsBackground = true }.Start();
    }

    static void Accept(TcpClient client)
    {
        var connection = new NetworkConnectionToClient(nextConnectionId++, client.GetStream());
        connections.Add(connection.connectionId, connection);
        NetworkLoop.Read(connection.stream!, payload => Handle(connection, payload), () => connections.Remove(connection.connectionId));
        OnConnectedEvent?.Invoke(connection);
    }

    internal static void AddLocalConnection() => connections[0] = localConnection = new(0, null);

    internal static void Handle(NetworkConnectionToClient connection, byte[] payload)
    {
        var reader = new NetworkReader(payload);
        if (active && handlers.TryGetValue(reader.ReadUInt16(), out var handler)) handler(connection, reader);
    }

    /// <summary>Registers an object whose netId is set; a host's own client spawns it too.</summary>
    public static void Spawn(GameObject gameObject, NetworkConnectionToClient? ownerConnection = null)
    {
        // Mirror gives the object its own netId and sends spawn messages to observing clients.
        // This stub keeps the netId the caller set and only records the identity and its owner.
        var identity = gameObject.GetComponent<NetworkIdentity>();
        spawned[identity.netId] = identity;
        identity.connectionToClient = ownerConnection!;
        ownerConnection?.owned.Add(identity);
        if (NetworkClient.active) NetworkClient.Spawn(identity);
    }

    public static void Shutdown()
    {
        listener?.Stop();
        foreach (var connection in connections.Values) connection.stream?.Close();
        connections.Clear();
        spawned.Clear();
        localConnection = null;
        active = false;
    }
}

public static class NetworkClient
{
    static readonly Dictionary<ushort, Action<NetworkReader>> handlers = [];
    static Stream? stream; // null in host mode
    public static bool active { get; private set; }
    /// <summary>
    /// Here ready follows active; in Mirror it becomes true only after NetworkClient.Ready is
    /// called.
    /// </summary>
    public static bool ready => active;
    public static bool isConnected => active;
    public static readonly Dictionary<uint, NetworkIdentity> spawned = [];

    public static void Connect(string address, int port)
    {
        var connection = stream = new TcpClient(address, port).GetStream();
        Start();
        NetworkLoop.Read(connection, Handle, () => { if (stream == connection) Disconnect(); });
    }

    public static void ConnectHost()
    {
        NetworkServer.AddLocalConnection();
        Start();
    }

    static void Start()
    {
        handlers.Clear();
        active = true;
        RegisterMessageHandlers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RegisterMessageHandlers() => RegisterHandler<NetworkPongMessage>(NetworkTime.OnClientPong, false);

    public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
        handlers[MessagePacking.Id<T>()] = reader => handler(Reader<T>.read!(reader));

    public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(MessagePacking.Id<T>());

    public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
    {
        var payload = MessagePacking.Pack(message);
        if (stream is not null) NetworkLoop.Write(stream, payload);
        else if (NetworkServer.localConnection is { } local) NetworkLoop.received.Enqueue(() => NetworkServer.Handle(local, payload));
    }

    internal static void Handle(byte[] payload)
    {
        var reader = new NetworkReader(payload);
        if (active && handlers.TryGetValue(reader.ReadUInt16(), out var handler)) handler(reader);
    }

    public static void Spawn(NetworkIdentity identity)
    {
        spawned[identity.netId] = identity;
        // Only the first NetworkBehaviour gets OnStartClient here; Mirror calls it on every
        // NetworkBehaviour of the object.
        identity.GetComponent<NetworkBehaviour>()?.OnStartClient();
    }

    public static void Disconnect()
    {
        stream?.Close();
        stream = null;
        active = false;
        spawned.Clear();
    }
}

public sealed class NetworkIdentity : Component
{
    public uint netId;
    public NetworkConnectionToClient connectionToClient = null!;
}

public class NetworkBehaviour : MonoBehaviour
{
    public bool isLocalPlayer, isOwned;
    public uint netId => GetComponent<NetworkIdentity>().netId;
    public virtual void OnStartClient() { }
}

public static class NetworkTime
{
    public static double rtt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void OnServerPing(NetworkConnectionToClient conn, NetworkPingMessage message) =>
        conn.Send(new NetworkPongMessage(message.localTime), Channels.Unreliable);

    /// <summary>
    /// rtt is the last single sample in this stub; Mirror smooths it with a moving average.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void OnClientPong(NetworkPongMessage message) => rtt = Time.unscaledTime - message.localTime;
}
