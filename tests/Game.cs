using System.IO;
using System.Net.Sockets;
using Mirror;
using UnityEngine;

namespace SweepersHeaven.Tests;

/// <summary>One player's game as the example runs it, on its own port, torn down after each test.</summary>
public abstract class Game : System.IDisposable
{
    static int nextPort = 27731;
    protected readonly int Port = nextPort++;
    protected readonly StringWriter Log = new();
    protected Store Store = null!;
    protected Plugin Plugin => Store.Plugin!;

    protected Game() => System.Console.SetOut(Log);

    protected void Frame()
    {
        Store.Frame();
        System.Threading.Thread.Sleep(1);
    }

    /// <summary>Each action and the frames it takes, at least one.</summary>
    protected void Play(params string[] lines)
    {
        foreach (var line in lines)
        {
            Store.Run(line);
            do Frame(); while (Store.Busy);
        }
    }

    public void Dispose()
    {
        NetworkServer.Shutdown();
        NetworkClient.Disconnect();
        foreach (var transform in Object.FindObjectsOfType<Transform>()) Object.Destroy(transform.gameObject);
        NetworkLoop.Process();
    }

    /// <summary>The other end of a connection, packing messages as the Mirror stand-in does.</summary>
    protected sealed class Peer(TcpClient client, System.Action frame) : System.IDisposable
    {
        readonly BinaryReader reader = new(client.GetStream());

        public void Send<T>(T message)
        {
            var payload = MessagePacking.Pack(message);
            client.GetStream().Write([.. System.BitConverter.GetBytes(payload.Length), .. payload]);
        }

        /// <summary>Runs frames until a T that fits arrives.</summary>
        public T Receive<T>(System.Func<T, bool>? fits = null)
        {
            for (int frames = 0; frames < 600; frame(), frames++)
                while (client.Available > 0)
                {
                    var message = new NetworkReader(reader.ReadBytes(reader.ReadInt32()));
                    if (message.ReadUInt16() != MessagePacking.Id<T>()) continue;
                    var value = Reader<T>.read!(message);
                    if (fits?.Invoke(value) ?? true) return value;
                }
            throw new System.TimeoutException(typeof(T).Name);
        }

        public void Dispose() => client.Dispose();
    }
}
