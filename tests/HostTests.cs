/*
 * Runs the plugin as host on this test's port and drives it with scripted store actions and
 * frames, then checks what sweeps, throws, the transporter, trash pickups and joiner traffic leave
 * behind. Each test starts from a fresh Store built by the constructor, and the base class tears
 * networking and objects down afterwards. The last two tests connect a raw TCP Peer as the joiner,
 * so its messages reach the host without a second game.
 */
using System.Linq;
using System.Net.Sockets;
using HarmonyLib;
using Mirror;
using SweepersHeaven.Net;
using Xunit;

namespace SweepersHeaven.Tests;

public class HostTests : Game
{
    public HostTests() => Store = new Store("host", Port);

    /// <summary>
    /// One entry per product in Store order; Unity's bool conversion makes a destroyed product read
    /// false, so false means recovered.
    /// </summary>
    bool[] Left => Store.Products.Select(product => (bool)product).ToArray();

    [Fact]
    public void LoadingPatchesTheGameAndDestroyingThePluginUnpatchesIt()
    {
        Assert.Contains("SweepersHeaven loaded", Log.ToString());
        Assert.True(Harmony.HasAnyPatches("SweepersHeaven"));
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Assert.False(Harmony.HasAnyPatches("SweepersHeaven"));
    }

    [Fact]
    public void LeavingServerAndClientModeClearsTheSession()
    {
        // One accepted sweep makes the counter 1. Shutting down both server and client, plus one
        // frame, must reset it and the synchronized-host flag.
        Play("sweep 3");
        Assert.Equal(1, Plugin.AcceptedRequests);
        NetworkServer.Shutdown();
        NetworkClient.Disconnect();
        Frame();
        Assert.Equal(0, Plugin.AcceptedRequests);
        Assert.False(Plugin.SynchronizedHost);
    }

    [Fact]
    public void SweepRecoversTheNearestProductsUpToMaxItemsAfterTheLift()
    {
        // At 0.3 s the products are lifted but none is recovered. By 0.4 s, products 1 to 5 are
        // gone: product 3 and its four neighbours, five in all, while 0 and 6 to 9 stay.
        Play("sweep 3", "wait 0.3");
        Assert.All(Left, Assert.True);
        Assert.True(Store.Products[3].transform.position.y > 0);
        Play("wait 0.1");
        Assert.Equal([true, false, false, false, false, false, true, true, true, true], Left);
        Assert.Equal(5, Plugin.RecoveredProducts);
        Assert.Contains("plays broom animation 0", Log.ToString());
    }

    [Fact]
    public void SweepIsRefusedFromTooFarWithoutTheBroomAndInsideTheCooldown()
    {
        // Three refusals are expected: product 8 is too far, equippedItem 0 holds no broom, and
        // the second of two back-to-back requests falls inside the cooldown. The 1.1 s waits keep
        // each case out of the previous one's cooldown, giving 1 accepted and 3 rejected.
        var player = NetworkServer.localConnection!.identity.GetComponent<PlayerNetwork>();
        Frame();
        Plugin.Request(Store.Products[8].netId, SweepAction.Collect, 0);
        Play("wait 1.1");
        player.equippedItem = 0;
        Plugin.Request(Store.Products[3].netId, SweepAction.Collect, 0);
        Play("wait 1.1");
        player.equippedItem = 3;
        Plugin.Request(Store.Products[3].netId, SweepAction.Collect, 0);
        Plugin.Request(Store.Products[3].netId, SweepAction.Collect, 0);
        Assert.Equal((1, 3), (Plugin.AcceptedRequests, Plugin.RejectedRequests));
    }

    [Fact]
    public void ThrowLiftsWithoutRecoveringAndIsRefusedWhenThrowingIsOff()
    {
        // After a throw all products remain and product 3 has moved past z 4.5. With throwing off,
        // product 0 stays at its starting z of 4 and nothing counts as recovered.
        Play("throw 3", "wait 1");
        Assert.All(Left, Assert.True);
        Assert.True(Store.Products[3].transform.position.z > 4.5f);
        Play("set Pickup Settings/Throw Items on Pickup false", "throw 0", "wait 1");
        Assert.Equal(4, Store.Products[0].transform.position.z);
        Assert.Equal(0, Plugin.RecoveredProducts);
    }

    [Fact]
    public void TheDrivenTransporterRecoversTheProductItTouchesUnlessAutoPickupIsOff()
    {
        // Driving into product 6 recovers only that product. With auto pickup off, product 0
        // survives the same drive.
        Play("drive 6", "wait 0.5");
        Assert.Equal([true, true, true, true, true, true, false, true, true, true], Left);
        Play("set Mini Transporter/Auto Pickup false", "drive 0", "wait 0.5");
        Assert.True(Store.Products[0]);
    }

    [Fact]
    public void OneTrashPickupClearsAllTrashSixteenAFrameWhenTheSettingIsOn()
    {
        // A plain pickup clears one piece and leaves 23. With the setting on, the trash 1 step
        // takes them down to 6, and the wait clears the rest. Each of the 24 pieces logs Cleared
        // trash exactly once.
        Play("trash 0", "wait 0.1");
        Assert.Equal(23, Store.Trash.Count(trash => trash));
        Play("set Trash/Pick Up All Trash At Once true", "trash 1");
        Assert.Equal(6, Store.Trash.Count(trash => trash));
        Play("wait 0.1");
        Assert.Equal(0, Store.Trash.Count(trash => trash));
        Assert.Equal(24, Log.ToString().Split("Cleared trash").Length - 1);
    }

    [Fact]
    public void AProductRecoveredByASweepIsNotRecoveredAgainByAnEmployee()
    {
        // The employee reaching product 3 after the sweep finds it already claimed, so the count
        // stays at 5 and no employee line is logged.
        Play("sweep 3", "wait 0.5", "employee 3");
        Assert.Equal(5, Plugin.RecoveredProducts);
        Assert.DoesNotContain("An employee recovered", Log.ToString());
    }

    [Fact]
    public void OnlyTheMarkerPingAdvertisesTheHostAndThenAJoinersSweepIsHandled()
    {
        // Before the marker ping, a sweep request and an ordinary ping with times 1 and 1 get only
        // a pong, and neither counter moves. The marker ping brings HostSettings with protocol 1
        // and motion showing product 3 at z 4, and after that the request with sequence 2 recovers
        // five.
        using var peer = new Peer(new TcpClient("localhost", Port), Frame);
        peer.Send(new SweepRequest { Sequence = 1, Target = Store.Products[3].netId });
        peer.Send(new NetworkPingMessage(1, 1));
        Assert.Equal(1, peer.Receive<NetworkPongMessage>().localTime);
        Assert.Equal(0, Plugin.AcceptedRequests + Plugin.RejectedRequests);
        peer.Send(new NetworkPingMessage(-931047.125, -931047.25));
        Assert.Equal(1, peer.Receive<HostSettings>().Protocol);
        Assert.Equal(4, peer.Receive<ProductMotion>(motion => motion.Id == Store.Products[3].netId).Position.z);
        peer.Send(new SweepRequest { Sequence = 2, Target = Store.Products[3].netId });
        Play("wait 0.5");
        Assert.Equal(5, Plugin.RecoveredProducts);
    }

    [Fact]
    public void ProductMotionAndChangedSettingsReachAJoiner()
    {
        // After the marker-ping handshake, throwing product 3 streams motion with y above 0 and z
        // past 4. Changing the pickup radius sends fresh HostSettings carrying radius 4.
        using var peer = new Peer(new TcpClient("localhost", Port), Frame);
        peer.Send(new NetworkPingMessage(-931047.125, -931047.25));
        peer.Receive<HostSettings>();
        Play("throw 3");
        Assert.True(peer.Receive<ProductMotion>(motion => motion.Position.y > 0).Position.z > 4);
        Play("set Pickup Settings/Pickup Radius 4");
        Assert.Equal(4, peer.Receive<HostSettings>().Radius);
    }
}
