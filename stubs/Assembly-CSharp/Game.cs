// Plain stand-in for the game's own classes (Assembly-CSharp) that SweepersHeaven patches and calls.
// Recovery and trash clearing log what they recovered and destroy it; the broom animation logs.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class StolenProductSpawn : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdRecoverStolenProduct() => Recover("Recovered");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecoverStolenProductFromEmployee() => Recover("An employee recovered");

    void Recover(string who)
    {
        Console.WriteLine($"{who} stolen product {netId}.");
        Destroy(gameObject);
    }
}

public class TrashSpawn : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdClearTrash()
    {
        Console.WriteLine($"Cleared trash {netId}.");
        Destroy(gameObject);
    }
}

public class PlayerNetwork : NetworkBehaviour
{
    public int equippedItem;
    public void UserCode_CmdPlayAnimation__Int32(int animationID) => Console.WriteLine($"Player {netId} plays broom animation {animationID}.");
}

public class MiniTransportBehaviour : NetworkBehaviour
{
    public bool hasDriver;
}

public class MiniTransportRework : NetworkBehaviour
{
    public bool hasDriver;
}

namespace StarterAssets
{
    public class FirstPersonController : MonoBehaviour
    {
        public static FirstPersonController Instance = null!;
        public bool allowPlayerInput = true;
        void Awake() => Instance = this;
    }
}
