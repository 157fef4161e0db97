/*
 * The plugin lets a broom or a driven transporter recover several stolen products at once, with
 * the host validating every request and then running the game's own server recovery methods. A
 * client probes the host with a marked ping, receives HostSettings, and then sends SweepRequest
 * messages from broom clicks or vehicle contact. The host puts each request through a
 * per-connection RequestGate and range and equipment checks, then places the chosen products in
 * pending. On the host, each Update runs ServerTick, which invokes due recoveries, drains queued
 * trash, drops dead peers and broadcasts product motion. Clients pass that motion to a follower
 * component on each product.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using SweepersHeaven.Net;
using UnityEngine;

namespace SweepersHeaven;

[BepInPlugin("SweepersHeaven", "SweepersHeaven", "1.4.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points here; the patches
    /// dereference it with '!', so they rely on Awake having run.
    /// </summary>
    internal static Plugin? Instance;

    /// <summary>
    /// Host-side state for one connection: the gate that orders and rate-limits its requests.
    /// </summary>
    sealed class Peer
    {
        internal readonly RequestGate Gate = new();
    }

    /// <summary>
    /// A product accepted for collection, with the unscaled time after which ServerTick may run the
    /// game's recovery on it.
    /// </summary>
    sealed class Pending
    {
        internal StolenProductSpawn? Item;
        internal float At;
    }

    readonly Dictionary<NetworkConnectionToClient, Peer> peers = [];
    /// <summary>
    /// Keyed by netId; Nearby and HandleRequest skip ids already here, which keeps pending.Add from
    /// ever meeting a duplicate key.
    /// </summary>
    readonly Dictionary<uint, Pending> pending = [];
    /// <summary>
    /// Products whose motion is broadcast on the host or followed on a client; on the host,
    /// destroyed entries are pruned in ServerTick.
    /// </summary>
    readonly Dictionary<uint, StolenProductSpawn> tracked = [];
    /// <summary>
    /// Client motion that arrived before its product existed locally; Track applies it and removes
    /// it.
    /// </summary>
    readonly Dictionary<uint, ProductMotion> earlyMotion = [];
    /// <summary>
    /// The last sent motion and its send time per product, used to skip unchanged updates and to
    /// time the 2-second keepalive.
    /// </summary>
    readonly Dictionary<uint, ProductMotion> lastMotion = [];
    readonly Dictionary<uint, float> lastMotionAt = [];
    /// <summary>
    /// Reusable scratch lists, because entries cannot be removed from a dictionary while it is
    /// being enumerated.
    /// </summary>
    readonly List<uint> removeIds = [];
    readonly List<NetworkConnectionToClient> removePeers = [];
    readonly Queue<TrashSpawn> trashQueue = [];
    /// <summary>
    /// Host-side claim sets; an id claimed here is not recovered again until ResetServer.
    /// </summary>
    readonly RecoveryLedger productsRecovered = new(), trashRecovered = new();
    Harmony? harmony;
    ConfigEntry<bool> featureEnabled = null!, throwItems = null!, vehiclePickup = null!, allTrash = null!;
    ConfigEntry<float> pickupRadius = null!, cooldown = null!;
    ConfigEntry<int> maxItems = null!;
    ConfigEntry<KeyCode> pickupKey = null!;
    /// <summary>
    /// On the host, rebuilt from config every Update. On a client, it holds the last HostSettings
    /// received: Protocol 0 until one arrives, or 255 after the probes go unanswered.
    /// </summary>
    HostSettings host;
    uint sequence;
    int probes;
    float nextProbe, nextMotion, localCooldown;
    float nextVehicleCheck;
    Vector3 lastVehiclePosition;
    /// <summary>
    /// Set while ServerTick clears trash, so the clears it triggers do not queue another batch.
    /// </summary>
    bool wasServer, wasClient, processingTrash;
    internal int AcceptedRequests, RecoveredProducts, RejectedRequests, FailedRecoveries;
    /// <summary>
    /// A client whose host is at Protocol 0 or 255 fails this check and never sends sweep requests.
    /// </summary>
    internal bool SynchronizedHost => featureEnabled.Value && host.Enabled && host.Protocol == ProtocolVersion;
    const byte ProtocolVersion = 1;
    /// <summary>
    /// Resolved once when the plugin is constructed; Awake refuses to start if any of them is null.
    /// </summary>
    readonly MethodInfo? recover = AccessTools.Method(typeof(StolenProductSpawn), "UserCode_CmdRecoverStolenProduct"),
        clearTrash = AccessTools.Method(typeof(TrashSpawn), "UserCode_CmdClearTrash"),
        animate = AccessTools.Method(typeof(PlayerNetwork), "UserCode_CmdPlayAnimation__Int32");

    void Awake()
    {
        Instance = this;
        featureEnabled = Config.Bind("General", "Enabled", true, "Enable SweepersHeaven. The host controls shared actions.");
        pickupRadius = Config.Bind("Pickup Settings", "Pickup Radius", 2.5f,
            new ConfigDescription("Host: radius around the product you aim at.", new AcceptableValueRange<float>(0.5f, 5f)));
        maxItems = Config.Bind("Pickup Settings", "Max Items to Pick", 5,
            new ConfigDescription("Host: maximum products in one sweep or throw.", new AcceptableValueRange<int>(1, 50)));
        throwItems = Config.Bind("Pickup Settings", "Throw Items on Pickup", true, "Host: lift products during collection and allow right-click throws.");
        pickupKey = Config.Bind("Controls", "Pickup Key", KeyCode.Mouse0, "Collect products with the broom. Right mouse button throws them.");
        vehiclePickup = Config.Bind("Mini Transporter", "Auto Pickup", true, "Host: recover products touched by a moving Mini Transporter.");
        allTrash = Config.Bind("Trash", "Pick Up All Trash At Once", false, "Host: one normal trash pickup clears the store's current trash.");
        cooldown = Config.Bind("Pickup Settings", "Sweep Cooldown", 1f,
            new ConfigDescription("Host: minimum seconds between sweeps from one player.", new AcceptableValueRange<float>(0.15f, 5f)));
        // Checked before PatchAll, so a missing method leaves nothing patched, and the later '!'
        // uses of these fields rely on this check.
        if (recover is null || clearTrash is null || animate is null)
            throw new MissingMethodException("The game's server collection or broom animation methods were not found.");
        MessageCodec.Register();
        harmony = new Harmony("SweepersHeaven");
        harmony.PatchAll();
        Config.SettingChanged += SettingsChanged;
        Logger.LogInfo("SweepersHeaven loaded. The host validates collection and sends product motion to supported peers.");
    }

    /// <summary>
    /// Snapshot of the host-side config that is sent to peers.
    /// </summary>
    HostSettings Settings() => new()
    {
        Protocol = ProtocolVersion,
        Enabled = featureEnabled.Value,
        Radius = pickupRadius.Value,
        Limit = maxItems.Value,
        Cooldown = cooldown.Value,
        Throw = throwItems.Value,
        Vehicle = vehiclePickup.Value
    };

    void SettingsChanged(object? sender, SettingChangedEventArgs args)
    {
        // Only an active server pushes changes; a client's host field comes only from received
        // messages.
        if (!NetworkServer.active) return;
        host = Settings();
        foreach (var peer in peers.Keys)
            if (peer.isReady) peer.Send(host);
    }

    internal void RegisterServer()
    {
        // Mirror calls this through the postfix each time server handlers are registered, so state
        // from an earlier session is cleared first.
        ResetServer();
        MessageCodec.Register();
        // The true argument makes Mirror require an authenticated connection.
        NetworkServer.RegisterHandler<SweepRequest>(HandleRequest, true);
        host = Settings();
    }

    internal void RegisterClient()
    {
        ResetClient();
        MessageCodec.Register();
        NetworkClient.RegisterHandler<HostSettings>(value =>
        {
            // A mismatched protocol leaves host unchanged, so Update keeps probing and then marks
            // the host 255.
            if (value.Protocol != ProtocolVersion)
            {
                Logger.LogWarning($"Unsupported SweepersHeaven protocol {value.Protocol}. Expected {ProtocolVersion}.");
                return;
            }
            host = value;
            Logger.LogInfo($"Host settings received: enabled={host.Enabled}, radius={host.Radius}, limit={host.Limit}.");
        }, true);
        NetworkClient.RegisterHandler<ProductMotion>(ReceiveMotion, true);
    }

    /// <summary>
    /// Answers a discovery ping. It registers the connection as a peer once, sends the current
    /// settings, and sends every tracked product's position to remote connections.
    /// </summary>
    internal void Advertise(NetworkConnectionToClient connection)
    {
        if (!NetworkServer.active || connection is null || !connection.isAuthenticated) return;
        if (!peers.ContainsKey(connection))
        {
            peers.Add(connection, new Peer());
            Logger.LogInfo($"SweepersHeaven peer registered: connection {connection.connectionId}.");
        }
        connection.Send(Settings());
        // The scene is scanned into tracked before the snapshot, so products not yet tracked are
        // included.
        foreach (var item in FindObjectsOfType<StolenProductSpawn>()) Track(item);
        if (connection != NetworkServer.localConnection)
            foreach (var item in tracked.Values)
                if (item) connection.Send(Motion(item));
    }

    void Update()
    {
        bool server = NetworkServer.active, client = NetworkClient.active;
        // A falling edge of server or client activity clears that role's state.
        if (wasServer && !server) ResetServer();
        if (wasClient && !client) ResetClient();
        wasServer = server;
        wasClient = client;
        // The host re-reads its config every frame, so host always matches the current values.
        if (server) { host = Settings(); ServerTick(); }
        // A remote client without settings sends a probe at t, t+2 and t+4 seconds. At the check
        // due at t+6, probes is already 3, so Protocol becomes 255 and probing stops.
        if (client && !server && NetworkClient.ready && NetworkClient.isConnected
            && host.Protocol == 0 && Time.unscaledTime >= nextProbe)
        {
            if (probes < 3)
            {
                NetworkClient.Send(new NetworkPingMessage(-931047.125d, -931047.25d));
                probes++;
                nextProbe = Time.unscaledTime + 2f;
            }
            else
            {
                host.Protocol = 255;
                Logger.LogWarning("This host did not advertise SweepersHeaven. Normal game pickup remains available; synchronized sweeps are disabled.");
            }
        }
        ReadBroomInput();
        ReadVehicleContact();
    }

    void ReadBroomInput()
    {
        if (!SynchronizedHost || !NetworkClient.ready || Time.unscaledTime < localCooldown) return;
        var fp = StarterAssets.FirstPersonController.Instance;
        if (!fp || !fp.allowPlayerInput || !Camera.main) return;
        var network = fp.GetComponent<PlayerNetwork>();
        // The same equipped-item value 3 is required again by HandleRequest on the host.
        if (!network || !network.isLocalPlayer || network.equippedItem != 3) return;
        bool collect = Input.GetKeyDown(pickupKey.Value), throwIt = Input.GetMouseButtonDown(1);
        if (!collect && !throwIt) return;
        // The ray reaches 5 units and ignores triggers; the product is found on the hit collider
        // or on one of its parents.
        if (!Physics.Raycast(Camera.main.transform.position, Camera.main.transform.forward, out var hit, 5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return;
        var product = hit.collider.GetComponentInParent<StolenProductSpawn>();
        if (!product) return;
        // Right-click alone needs throws enabled on the host; if both are pressed in the same
        // frame, collect wins.
        if (throwIt && !collect && !host.Throw) return;
        Request(product.netId, collect ? SweepAction.Collect : SweepAction.Throw, 0);
        // The local cooldown uses the host's value, so a follow-up request is not sent before the
        // host's gate would accept it.
        localCooldown = Time.unscaledTime + host.Cooldown;
    }

    void ReadVehicleContact()
    {
        // One check every 0.15 seconds, the host's gate floor for vehicle requests, so none is refused
        // for timing.
        if (!SynchronizedHost || !host.Vehicle || !NetworkClient.ready || Time.unscaledTime < nextVehicleCheck) return;
        nextVehicleCheck = Time.unscaledTime + 0.15f;
        foreach (var vehicle in FindObjectsOfType<NetworkBehaviour>())
        {
            // Only the transporter this client drives, and only while it moves.
            if (!vehicle.isOwned || vehicle is not (MiniTransportBehaviour { hasDriver: true } or MiniTransportRework { hasDriver: true })) continue;
            var position = vehicle.transform.position;
            bool moved = (position - lastVehiclePosition).sqrMagnitude > 0f;
            lastVehiclePosition = position;
            // The return also means only the first owned, driven transporter found is ever
            // considered in a check.
            if (!moved) return;
            // The nearest product it touches is requested.
            StolenProductSpawn? touched = null;
            foreach (var collider in Physics.OverlapSphere(position, 1.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var product = collider.GetComponentInParent<StolenProductSpawn>();
                if (product && (!touched || (product.transform.position - position).sqrMagnitude < (touched!.transform.position - position).sqrMagnitude))
                    touched = product;
            }
            if (touched) Request(touched!.netId, SweepAction.Vehicle, vehicle.netId);
            return;
        }
    }

    internal void Request(uint target, SweepAction action, uint vehicle)
    {
        // The host handles the request directly through its local connection. That connection is
        // added as a peer on first use because the host never probes itself.
        if (!SynchronizedHost || !NetworkClient.ready) return;
        // Pre-incremented, so the first request of a session has sequence 1; the host's gate
        // refuses any sequence that is not newer.
        var request = new SweepRequest { Sequence = ++sequence, Target = target, Action = action, Vehicle = vehicle };
        if (NetworkServer.active)
        {
            var local = NetworkServer.localConnection;
            if (local is not null)
            {
                if (!peers.ContainsKey(local)) peers.Add(local, new Peer());
                HandleRequest(local, request);
            }
        }
        else NetworkClient.Send(request);
    }

    /// <summary>
    /// Prefers the connection's player object and falls back to any owned object that has
    /// PlayerNetwork; null leads to a counted rejection.
    /// </summary>
    static PlayerNetwork? Actor(NetworkConnectionToClient connection)
    {
        if (connection.identity && connection.identity.TryGetComponent<PlayerNetwork>(out var player)) return player;
        foreach (var identity in connection.owned)
            if (identity && identity.TryGetComponent<PlayerNetwork>(out player)) return player;
        return null;
    }

    internal void HandleRequest(NetworkConnectionToClient connection, SweepRequest request)
    {
        // A connection that never advertised is not in peers and is ignored without counting a
        // rejection.
        if (!featureEnabled.Value || connection is null || !connection.isReady || !peers.TryGetValue(connection, out var peer)) return;
        // Vehicle requests use 0.15 s, the gate's floor, which matches the client's check
        // interval.
        if (!peer.Gate.Accept(request.Sequence, Time.unscaledTime,
            request.Action == SweepAction.Vehicle ? 0.15 : cooldown.Value))
        {
            RejectedRequests++;
            return;
        }
        var actor = Actor(connection);
        if (!actor || !NetworkServer.spawned.TryGetValue(request.Target, out var target))
        {
            RejectedRequests++;
            return;
        }
        if (!target.TryGetComponent<StolenProductSpawn>(out var clicked)
            || productsRecovered.Contains(clicked.netId) || pending.ContainsKey(clicked.netId))
        {
            return;
        }
        var origin = actor.transform;
        bool vehicleAction = request.Action == SweepAction.Vehicle;
        if (vehicleAction)
        {
            if (!vehiclePickup.Value || !NetworkServer.spawned.TryGetValue(request.Vehicle, out var vehicleIdentity)) return;
            var classic = vehicleIdentity.TryGetComponent<MiniTransportBehaviour>(out var classicVehicle);
            var modern = vehicleIdentity.TryGetComponent<MiniTransportRework>(out var modernVehicle);
            if (!((classic && classicVehicle.hasDriver) || (modern && modernVehicle.hasDriver)) || vehicleIdentity.connectionToClient != connection) return;
            origin = vehicleIdentity.transform;
            if ((origin.position - clicked.transform.position).sqrMagnitude > 16f) return;
        }
        else if (request.Action != SweepAction.Collect && request.Action != SweepAction.Throw || actor.equippedItem != 3
            || (origin.position - clicked.transform.position).sqrMagnitude > 36f
            || request.Action == SweepAction.Throw && !throwItems.Value)
        {
            RejectedRequests++;
            return;
        }
        // A vehicle takes only the touched product; a broom takes up to maxItems of the nearest
        // ones.
        var products = Nearby(clicked, vehicleAction ? 1 : maxItems.Value);
        if (products.Count == 0) return;
        AcceptedRequests++;
        if (!vehicleAction)
        {
            try { animate!.Invoke(actor, [0]); }
            catch (TargetInvocationException exception)
            {
                Logger.LogWarning($"Broom animation failed in the game RPC: {exception.InnerException ?? exception}. Product collection continues.");
            }
        }
        foreach (var item in products)
        {
            Track(item);
            if (throwItems.Value)
            {
                if (item.TryGetComponent<Rigidbody>(out var body))
                    body.AddForce((Vector3.up + origin.forward * 0.35f) * 3.5f, ForceMode.Impulse);
            }
            // Throw only lifts. Collect and Vehicle queue recovery, delayed 0.35 s when throwItems
            // is on and due at once otherwise.
            if (request.Action != SweepAction.Throw)
                pending.Add(item.netId, new Pending { Item = item, At = Time.unscaledTime + (throwItems.Value ? 0.35f : 0f) });
        }
        // Forces the next ServerTick to broadcast motion without waiting out the 0.1-second
        // interval.
        nextMotion = 0f;
    }

    /// <summary>
    /// Collects the target plus nearby products that are neither pending nor recovered, keyed by
    /// netId so an overlap hit on the target is not added twice. They are sorted by distance to the
    /// target, with netId breaking ties for a fixed order, and only the first limit are kept. For
    /// example, 8 found with limit 5 keeps the 5 closest.
    /// </summary>
    List<StolenProductSpawn> Nearby(StolenProductSpawn target, int limit)
    {
        var found = new Dictionary<uint, StolenProductSpawn> { [target.netId] = target };
        foreach (var collider in Physics.OverlapSphere(target.transform.position, pickupRadius.Value, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore))
        {
            var product = collider.GetComponentInParent<StolenProductSpawn>();
            if (product && product.netId != 0 && !pending.ContainsKey(product.netId) && !productsRecovered.Contains(product.netId))
                found[product.netId] = product;
        }
        var result = new List<StolenProductSpawn>(found.Values);
        result.Sort((a, b) =>
        {
            float ad = (a.transform.position - target.transform.position).sqrMagnitude,
                  bd = (b.transform.position - target.transform.position).sqrMagnitude;
            int order = ad.CompareTo(bd);
            return order == 0 ? a.netId.CompareTo(b.netId) : order;
        });
        if (result.Count > limit) result.RemoveRange(limit, result.Count - limit);
        return result;
    }

    internal bool ClaimProduct(StolenProductSpawn product)
    {
        // Claims only on the server. Id 0 and an id already claimed return false, and the patches
        // use that to skip the game method.
        if (!NetworkServer.active) return false;
        return productsRecovered.Claim(product.netId);
    }

    internal bool ClaimTrash(TrashSpawn trash) =>
        NetworkServer.active && trashRecovered.Claim(trash.netId);

    internal void QueueTrash()
    {
        // Calls are ignored while ServerTick is clearing trash, because each clear re-runs the
        // patch, and while an earlier batch is still queued. Otherwise every unclaimed trash item
        // in the scene is queued.
        if (!featureEnabled.Value || !allTrash.Value || processingTrash || trashQueue.Count > 0
            || !NetworkServer.active) return;
        foreach (var trash in FindObjectsOfType<TrashSpawn>())
            if (!trashRecovered.Contains(trash.netId)) trashQueue.Enqueue(trash);
    }

    void InvokeRecovery(MethodInfo method, object target, string operation)
    {
        // Reflection wraps exceptions from the game method in TargetInvocationException. The
        // prefix's ledger claim stays in place, so the item is counted as failed and not retried.
        try { method.Invoke(target, null); }
        catch (TargetInvocationException exception)
        {
            FailedRecoveries++;
            Logger.LogError($"{operation} failed in the game server method: {exception.InnerException ?? exception}. The transaction will not be replayed.");
        }
    }

    void ServerTick()
    {
        removeIds.Clear();
        foreach (var pair in pending)
        {
            if (Time.unscaledTime < pair.Value.At) continue;
            // Destroyed or already recovered products are skipped, but their entry is still
            // removed from pending.
            if (pair.Value.Item && !productsRecovered.Contains(pair.Key))
                InvokeRecovery(recover!, pair.Value.Item, $"Recover product {pair.Key}");
            removeIds.Add(pair.Key);
        }
        foreach (uint id in removeIds) pending.Remove(id);
        processingTrash = true;
        try
        {
            // At most 16 trash items are cleared per tick, so a large store is cleared over
            // several frames.
            for (int i = 0; i < 16 && trashQueue.Count > 0; i++)
            {
                var trash = trashQueue.Dequeue();
                if (trash && !trashRecovered.Contains(trash.netId))
                    InvokeRecovery(clearTrash!, trash, $"Clear trash {trash.netId}");
            }
        }
        finally { processingTrash = false; }
        removePeers.Clear();
        // A peer is dropped once its connectionId no longer maps to that same connection object,
        // which also covers an id that was reused.
        foreach (var connection in peers.Keys)
            if (!NetworkServer.connections.TryGetValue(connection.connectionId, out var live) || live != connection)
                removePeers.Add(connection);
        foreach (var connection in removePeers) peers.Remove(connection);
        // Motion goes out at most every 0.1 s; pruning above runs every tick.
        if (Time.unscaledTime < nextMotion) return;
        nextMotion = Time.unscaledTime + 0.1f;
        removeIds.Clear();
        foreach (var pair in tracked)
        {
            if (!pair.Value) { removeIds.Add(pair.Key); continue; }
            // While the feature is off, destroyed products are still pruned but nothing is sent.
            if (!featureEnabled.Value) continue;
            var motion = Motion(pair.Value);
            // A product is sent when it has moved more than 0.005 units (2.5e-05 = 0.005²), turned
            // more than 0.5°, or gone 2 s or longer since its last send. Keepalive sends use the
            // reliable channel, and change-only sends use the unreliable one.
            bool keepalive = !lastMotionAt.TryGetValue(pair.Key, out float previousAt)
                || Time.unscaledTime - previousAt >= 2f;
            bool changed = !lastMotion.TryGetValue(pair.Key, out var previous)
                || (previous.Position - motion.Position).sqrMagnitude > 2.5e-05f
                || Quaternion.Angle(previous.Rotation, motion.Rotation) > 0.5f;
            if (!keepalive && !changed) continue;
            lastMotion[pair.Key] = motion;
            lastMotionAt[pair.Key] = Time.unscaledTime;
            foreach (var connection in peers.Keys)
                if (connection.isReady && connection != NetworkServer.localConnection)
                    connection.Send(motion, keepalive ? Channels.Reliable : Channels.Unreliable);
        }
        foreach (uint id in removeIds) { tracked.Remove(id); lastMotion.Remove(id); lastMotionAt.Remove(id); }
    }

    static ProductMotion Motion(StolenProductSpawn product) => new()
    {
        Id = product.netId,
        Position = product.transform.position,
        Rotation = product.transform.rotation
    };

    internal void Track(StolenProductSpawn product)
    {
        // On a client, only the first call for a product adds a follower; a later call reuses it
        // and applies any buffered motion.
        if (!product || product.netId == 0) return;
        tracked[product.netId] = product;
        // The host only records the product for broadcasting.
        if (NetworkServer.active) return;
        var follower = product.GetComponent<ProductMotionFollower>();
        if (!follower)
        {
            follower = product.gameObject.AddComponent<ProductMotionFollower>();
            follower.Initialize(product);
        }
        if (earlyMotion.TryGetValue(product.netId, out var motion))
        {
            follower.Receive(motion);
            earlyMotion.Remove(product.netId);
        }
    }

    void ReceiveMotion(ProductMotion motion)
    {
        // Ignored on the host, before the host is synchronized, and for id 0.
        if (NetworkServer.active || !SynchronizedHost || motion.Id == 0) return;
        if (NetworkClient.spawned.TryGetValue(motion.Id, out var identity))
        {
            if (!identity.TryGetComponent<StolenProductSpawn>(out var product)) return;
            Track(product);
            product.GetComponent<ProductMotionFollower>().Receive(motion);
        }
        else if (earlyMotion.Count < 4096) earlyMotion[motion.Id] = motion;
    }

    internal void ResetServer()
    {
        // earlyMotion is client state and is left alone here.
        peers.Clear();
        pending.Clear();
        trashQueue.Clear();
        productsRecovered.Clear();
        trashRecovered.Clear();
        tracked.Clear();
        lastMotion.Clear();
        lastMotionAt.Clear();
        AcceptedRequests = RecoveredProducts = RejectedRequests = FailedRecoveries = 0;
        processingTrash = false;
    }

    internal void ResetClient()
    {
        // Followers receive Restore before tracked is emptied, because the list of products is
        // lost afterwards.
        foreach (var product in tracked.Values)
            if (product) product.GetComponent<ProductMotionFollower>()?.Restore();
        tracked.Clear();
        earlyMotion.Clear();
        // default sets Protocol to 0, so probing starts again on the next connection.
        host = default;
        sequence = 0;
        probes = 0;
        nextProbe = localCooldown = 0f;
    }

    void OnDestroy()
    {
        // Unsubscribing first keeps a settings change from being pushed while state is being torn
        // down.
        Config.SettingChanged -= SettingsChanged;
        ResetClient();
        ResetServer();
        NetworkClient.UnregisterHandler<HostSettings>();
        NetworkClient.UnregisterHandler<ProductMotion>();
        NetworkServer.UnregisterHandler<SweepRequest>();
        harmony?.UnpatchAll(harmony.Id);
        if (Instance == this) Instance = null;
    }
}
