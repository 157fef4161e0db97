/*
 * Sets up one player's game around the plugin, then runs it one text action at a time. The
 * constructor starts Mirror as a host (server plus its own client) or as a client of localhost. It
 * then spawns the local player, ten products, the transporter and 24 trash piles, handing out
 * netIds from 1 in the same order in every process, so the same object has the same id everywhere:
 * player 1, products 2 to 11, transporter 12, trash 13 to 36. Frame processes Mirror's queued
 * messages, moves the transporter toward driveTo and steps the frame. Run turns a line into a key
 * press, a game call or a config change. Busy holds back the next line while a wait or a drive is
 * still running.
 */
using System.Globalization;
using Mirror;
using StarterAssets;
using SweepersHeaven;
using UnityEngine;

/// <summary>
/// The game's part for one player: the loader adds the plugin, Mirror starts (a host with its own
/// client, or a client of localhost), and the store is built alike in every process so netIds match.
/// </summary>
public sealed class Store
{
    public readonly Plugin? Plugin;
    public readonly StolenProductSpawn[] Products = new StolenProductSpawn[10];
    public readonly TrashSpawn[] Trash = new TrashSpawn[24];
    readonly bool server;
    readonly Camera camera;
    readonly MiniTransportBehaviour transporter;
    /// <summary>
    /// Set by the "wait" action; Busy stays true until Time.unscaledTime passes it.
    /// </summary>
    float waitUntil;
    /// <summary>
    /// Non-null only while a drive is running; Frame clears it once the transporter arrives.
    /// </summary>
    Vector3? driveTo;

    /// <summary>role: host, join or vanilla (a host without the plugin).</summary>
    public Store(string role, int port)
    {
        // Both host and vanilla act as the server; only join connects as a client.
        server = role != "join";
        // Without the plugin, Plugin stays null, so "set" falls through to the default case and
        // sweeps use Mouse0.
        if (role != "vanilla") Plugin = new GameObject().AddComponent<Plugin>();
        if (server)
        {
            NetworkServer.Listen(port);
            // ConnectHost comes after Listen and before any Spawn, so the host's own client is
            // active and records every object the server spawns.
            NetworkClient.ConnectHost();
            // Each joiner gets its player on the host at the spawn point, holding the broom (item 3).
            NetworkServer.OnConnectedEvent = connection =>
            {
                // Joiner ids start at 1000 to stay clear of the store's ids 1 to 36; connection 1
                // gets player 1001.
                var joiner = Spawn<PlayerNetwork>(default, 1000 + (uint)connection.connectionId, connection);
                joiner.equippedItem = 3;
                connection.identity = joiner.GetComponent<NetworkIdentity>();
            };
        }
        else NetworkClient.Connect("localhost", port);
        uint nextId = 1;
        // On a joining client localConnection is null, and Spawn ignores the owner there anyway.
        var player = Spawn<PlayerNetwork>(default, nextId++, NetworkServer.localConnection);
        player.isLocalPlayer = true;
        player.equippedItem = 3;
        player.gameObject.AddComponent<FirstPersonController>();
        if (server) NetworkServer.localConnection!.identity = player.GetComponent<NetworkIdentity>();
        camera = new GameObject().AddComponent<Camera>();
        camera.transform.position = new(0, 1.6f, 0);
        for (int i = 0; i < Products.Length; i++)
        {
            // Products 0 to 7 stand in a row at z 4, 0.8 apart from x -2.8 to 2.8; product 8 is at
            // (-4, 0, 9) and product 9 at (4, 0, 9).
            Products[i] = Spawn<StolenProductSpawn>(i < 8 ? new(-2.8f + i * 0.8f, 0, 4) : new(i == 8 ? -4 : 4, 0, 9), nextId++);
            // The Rigidbody lets the physics step move the product, and the Collider makes it
            // findable by raycasts and sphere overlaps.
            Products[i].gameObject.AddComponent<Rigidbody>();
            Products[i].gameObject.AddComponent<Collider>();
        }
        transporter = Spawn<MiniTransportBehaviour>(new(0, 0, -3), nextId++, NetworkServer.localConnection);
        // Trash lies along z -6 from x -6 to 5.5, half a unit apart.
        for (int i = 0; i < Trash.Length; i++) Trash[i] = Spawn<TrashSpawn>(new(-6 + i * 0.5f, 0, -6), nextId++);
    }

    public bool Busy => Time.unscaledTime < waitUntil || driveTo is not null;

    /// <summary>One frame: Mirror's messages, the transporter's drive, then the stand-in's frame step.</summary>
    public void Frame()
    {
        // Messages that arrived since the last frame are applied before anything moves.
        NetworkLoop.Process();
        if (driveTo is { } target)
        {
            // Drives at 6 units a second and stops half a unit short of the product.
            var toTarget = target - transporter.transform.position;
            // Starting 2.5 units behind, the transporter needs (2.5 - 0.5) / 0.1 = 20 frames to
            // arrive. hasDriver is false on arrival, which also ends the drive.
            transporter.hasDriver = toTarget.magnitude > 0.5f;
            if (transporter.hasDriver) transporter.transform.position += toTarget.normalized * 0.1f;
            else driveTo = null;
        }
        // Keys pressed by Run are seen by this step's Update calls and then released, so a press
        // lasts one frame.
        Time.Step(1 / 60f);
    }

    public bool Run(string line)
    {
        var words = line.Split(' ');
        // n is 0 when the second word is missing or is not a number, so "sweep" on its own targets
        // product 0.
        int n = words.Length > 1 && int.TryParse(words[1], out var number) ? number : 0;
        switch (words[0])
        {
            case "quit":
                return false;
            case "sweep" or "throw":
                camera.transform.forward = (Products[n].transform.position - camera.transform.position).normalized;
                // Sweep presses the pickup key configured in the plugin; Bind returns the existing
                // entry, so a value changed with "set" is used.
                Input.Press(words[0] == "throw" ? KeyCode.Mouse1 : Plugin?.Config.Bind("Controls", "Pickup Key", KeyCode.Mouse0, "").Value ?? KeyCode.Mouse0);
                break;
            case "drive":
                // The host's player drives the transporter into product N from behind it.
                transporter.transform.position = Products[n].transform.position + new Vector3(0, 0, 2.5f);
                transporter.isOwned = true;
                driveTo = Products[n].transform.position;
                break;
            case "trash":
                Trash[n].UserCode_CmdClearTrash();
                break;
            case "employee":
                Products[n].RecoverStolenProductFromEmployee();
                break;
            // The key is the text between "set " and the last space: "set Controls/Pickup Key
            // Mouse1" gives the key "Controls/Pickup Key" and the value "Mouse1".
            case "set" when Plugin is not null:
                int split = line.LastIndexOf(' ');
                Plugin.Config[line[4..split]].SetSerializedValue(line[(split + 1)..]);
                break;
            case "wait":
                // "wait 0.5" keeps Busy true for 30 frames of 1/60 s.
                waitUntil = Time.unscaledTime + float.Parse(words[1], CultureInfo.InvariantCulture);
                break;
            case "list":
                for (int i = 0; i < Products.Length; i++)
                    Console.WriteLine($"product {i}: {(Products[i] ? Products[i].transform.position.ToString() : "gone")}");
                Console.WriteLine($"trash left: {Trash.Count(item => item)}");
                break;
            default:
                Console.WriteLine($"Unknown action: {line}");
                break;
        }
        // Every action except quit returns true; false ends the input loop in Program.
        return true;
    }

    T Spawn<T>(Vector3 position, uint netId, NetworkConnectionToClient? owner = null) where T : NetworkBehaviour, new()
    {
        var gameObject = new GameObject();
        gameObject.transform.position = position;
        var identity = gameObject.AddComponent<NetworkIdentity>();
        identity.netId = netId;
        // netId is set before the behaviour is added and before spawning, because both spawn calls
        // record the object under that id.
        var behaviour = gameObject.AddComponent<T>();
        if (server) NetworkServer.Spawn(gameObject, owner);
        else NetworkClient.Spawn(identity);
        return behaviour;
    }
}
