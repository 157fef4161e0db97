// Plays the mod loader and the game for one player around SweepersHeaven: `host PORT`, `join PORT`
// (on localhost) or `vanilla PORT` (a host without the plugin), then one action a line on standard input.
using System.Collections.Concurrent;
using System.Globalization;
using Mirror;
using StarterAssets;
using SweepersHeaven;
using UnityEngine;

string role = args[0];
int port = int.Parse(args[1]);
bool server = role != "join";
Plugin? plugin = role == "vanilla" ? null : new GameObject().AddComponent<Plugin>();
if (server)
{
    NetworkServer.Listen(port);
    NetworkClient.ConnectHost();
    // Each joiner gets its player on the host at the spawn point, holding the broom (item 3).
    NetworkServer.OnConnectedEvent = connection =>
    {
        var joiner = Spawn<PlayerNetwork>(default, 1000 + (uint)connection.connectionId, connection);
        joiner.equippedItem = 3;
        connection.identity = joiner.GetComponent<NetworkIdentity>();
    };
}
else NetworkClient.Connect("localhost", port);

// The scene, built alike in every process so that netIds match.
uint nextId = 1;
var player = Spawn<PlayerNetwork>(default, nextId++, NetworkServer.localConnection);
player.isLocalPlayer = true;
player.equippedItem = 3;
player.gameObject.AddComponent<FirstPersonController>();
if (server) NetworkServer.localConnection!.identity = player.GetComponent<NetworkIdentity>();
var camera = new GameObject().AddComponent<Camera>();
camera.transform.position = new(0, 1.6f, 0);
var products = new StolenProductSpawn[10];
for (int i = 0; i < products.Length; i++)
{
    products[i] = Spawn<StolenProductSpawn>(i < 8 ? new(-2.8f + i * 0.8f, 0, 4) : new(i == 8 ? -4 : 4, 0, 9), nextId++);
    products[i].gameObject.AddComponent<Rigidbody>();
    products[i].gameObject.AddComponent<Collider>();
}
var transporter = Spawn<MiniTransportBehaviour>(new(0, 0, -3), nextId++, NetworkServer.localConnection);
var trash = new TrashSpawn[24];
for (int i = 0; i < trash.Length; i++) trash[i] = Spawn<TrashSpawn>(new(-6 + i * 0.5f, 0, -6), nextId++);

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) is not null;) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
float waitUntil = 0;
Vector3? driveTo = null;
while (!lines.IsCompleted || Time.unscaledTime < waitUntil || driveTo is not null)
{
    NetworkLoop.Process();
    if (driveTo is { } target)
    {
        // Drives at 6 units a second and stops half a unit short of the product.
        var toTarget = target - transporter.transform.position;
        transporter.hasDriver = toTarget.magnitude > 0.5f;
        if (transporter.hasDriver) transporter.transform.position += toTarget.normalized * 0.1f;
        else driveTo = null;
    }
    Time.Step(1 / 60f);
    Thread.Sleep(15);
    if (Time.unscaledTime >= waitUntil && driveTo is null && lines.TryTake(out var line) && !Run(line.Trim())) break;
}

bool Run(string line)
{
    var words = line.Split(' ');
    int n = words.Length > 1 && int.TryParse(words[1], out var number) ? number : 0;
    switch (words[0])
    {
        case "quit":
            return false;
        case "sweep" or "throw":
            camera.transform.forward = (products[n].transform.position - camera.transform.position).normalized;
            Input.Press(words[0] == "throw" ? KeyCode.Mouse1 : plugin?.Config.Bind("Controls", "Pickup Key", KeyCode.Mouse0, "").Value ?? KeyCode.Mouse0);
            break;
        case "drive":
            // The host's player drives the transporter into product N from behind it.
            transporter.transform.position = products[n].transform.position + new Vector3(0, 0, 2.5f);
            transporter.isOwned = true;
            driveTo = products[n].transform.position;
            break;
        case "trash":
            trash[n].UserCode_CmdClearTrash();
            break;
        case "employee":
            products[n].RecoverStolenProductFromEmployee();
            break;
        case "set" when plugin is not null:
            int split = line.LastIndexOf(' ');
            plugin.Config[line[4..split]].SetSerializedValue(line[(split + 1)..]);
            break;
        case "wait":
            waitUntil = Time.unscaledTime + float.Parse(words[1], CultureInfo.InvariantCulture);
            break;
        case "list":
            for (int i = 0; i < products.Length; i++)
                Console.WriteLine($"product {i}: {(products[i] ? products[i].transform.position.ToString() : "gone")}");
            Console.WriteLine($"trash left: {trash.Count(item => item)}");
            break;
        default:
            Console.WriteLine($"Unknown action: {line}");
            break;
    }
    return true;
}

T Spawn<T>(Vector3 position, uint netId, NetworkConnectionToClient? owner = null) where T : NetworkBehaviour, new()
{
    var gameObject = new GameObject();
    gameObject.transform.position = position;
    var identity = gameObject.AddComponent<NetworkIdentity>();
    identity.netId = netId;
    var behaviour = gameObject.AddComponent<T>();
    if (server) NetworkServer.Spawn(gameObject, owner);
    else NetworkClient.Spawn(identity);
    return behaviour;
}
