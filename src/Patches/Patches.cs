/*
 * Harmony hooks connect the plugin to Mirror networking and to the game's product and trash
 * objects. When each side registers its message handlers, the plugin sets up its own handlers. A
 * ping carrying both probe time values is answered with an advertisement instead of a pong, and a
 * pong carrying the probe value is dropped. Recovery and clear commands first claim their item in
 * a ledger. A failed claim skips the game method, and the claim result reaches the postfix through
 * Harmony's __state.
 */
namespace SweepersHeaven.Patches;

using HarmonyLib;
using Mirror;

[HarmonyPatch(typeof(NetworkServer), "RegisterMessageHandlers")]
static class ServerStartPatch
{
    static void Postfix() { Plugin.Instance!.RegisterServer(); }
}

[HarmonyPatch(typeof(NetworkClient), "RegisterMessageHandlers")]
static class ClientStartPatch
{
    static void Postfix() { Plugin.Instance!.RegisterClient(); }
}

[HarmonyPatch(typeof(NetworkTime), "OnServerPing")]
static class DiscoveryPatch
{
    static bool Prefix(NetworkConnectionToClient conn, NetworkPingMessage message)
    {
        // Only a ping with both probe values, as Plugin.Update sends, is intercepted. Any other
        // ping reaches the game's handler, and returning false skips the game's own reply.
        if (message.localTime != -931047.125 || message.predictedTimeAdjusted != -931047.25) return true;
        Plugin.Instance!.Advertise(conn);
        return false;
    }
}

[HarmonyPatch(typeof(NetworkTime), "OnClientPong")]
static class VanillaDiscoveryReplyPatch
{
    /// <summary>
    /// A pong whose localTime equals the probe value stops before the game's handler; every other
    /// pong passes.
    /// </summary>
    static bool Prefix(NetworkPongMessage message) => message.localTime != -931047.125;
}

[HarmonyPatch(typeof(StolenProductSpawn), "OnStartClient")]
static class ProductSpawnPatch
{
    static void Postfix(StolenProductSpawn __instance) => Plugin.Instance!.Track(__instance);
}

[HarmonyPatch(typeof(StolenProductSpawn), "UserCode_CmdRecoverStolenProduct")]
static class ProductRecoveryPatch
{
    static bool Prefix(StolenProductSpawn __instance, out bool __state)
    {
        // A false claim, on a client or for a netId already claimed, skips the game's recovery, so
        // a product is recovered at most once per server session.
        __state = Plugin.Instance!.ClaimProduct(__instance);
        return __state;
    }

    static void Postfix(bool __state)
    {
        // Harmony runs postfixes even when the prefix skipped the original, so __state keeps the
        // count to recoveries that actually ran.
        if (__state) Plugin.Instance!.RecoveredProducts++;
    }
}

[HarmonyPatch(typeof(StolenProductSpawn), "RecoverStolenProductFromEmployee")]
static class EmployeeRecoveryPatch
{
    static bool Prefix(StolenProductSpawn __instance, out bool __state)
    {
        // This path shares the ledger with the command path, so a product recovered through one
        // cannot be recovered through the other.
        __state = Plugin.Instance!.ClaimProduct(__instance);
        return __state;
    }

    static void Postfix(bool __state)
    {
        if (__state) Plugin.Instance!.RecoveredProducts++;
    }
}

[HarmonyPatch(typeof(TrashSpawn), "UserCode_CmdClearTrash")]
static class TrashRecoveryPatch
{
    /// <summary>
    /// Each trash item is cleared once; a clear that ran queues the store's other trash when "Pick Up
    /// All Trash At Once" is on.
    /// </summary>
    static bool Prefix(TrashSpawn __instance, out bool __state)
    {
        __state = Plugin.Instance!.ClaimTrash(__instance);
        return __state;
    }

    static void Postfix(bool __state)
    {
        // Clearing queued trash re-enters this postfix, and QueueTrash ignores those calls through
        // its processingTrash check.
        if (__state) Plugin.Instance!.QueueTrash();
    }
}
