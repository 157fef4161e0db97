/*
 * Runs the plugin as a joiner, with a loopback TcpListener playing the host through a Peer, and
 * checks how the joiner handles pings, host settings and product motion. The constructor must
 * start listening before the Store connects, then accepts that one connection and stops listening.
 */
using System.Net;
using System.Net.Sockets;
using Mirror;
using SweepersHeaven.Net;
using UnityEngine;
using Xunit;

namespace SweepersHeaven.Tests;

public class JoinerTests : Game
{
    readonly Peer host;

    public JoinerTests()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        Store = new Store("join", Port);
        host = new Peer(listener.AcceptTcpClient(), Frame);
        listener.Stop();
    }

    [Fact]
    public void AHostThatAnswersOnlyPongsEndsInDisabledSweeps()
    {
        // Three pings answered only with plain pongs, and no HostSettings, lead to disabled sync
        // within 2.5 s. The rtt check shows the pongs were still taken as ordinary time replies.
        for (int probe = 0; probe < 3; probe++)
            host.Send(new NetworkPongMessage(host.Receive<NetworkPingMessage>().localTime));
        Play("wait 2.5");
        Assert.Contains("synchronized sweeps are disabled", Log.ToString());
        Assert.True(NetworkTime.rtt < 1000);
    }

    [Fact]
    public void HostSettingsOfAnotherProtocolAreIgnoredAndASweepGoesToTheHost()
    {
        // Settings with protocol 2 leave SynchronizedHost false. Protocol 1 switches it on, so
        // sweep 3 goes to the host as a SweepRequest for product 3.
        host.Receive<NetworkPingMessage>();
        host.Send(new HostSettings { Protocol = 2, Enabled = true });
        Play("wait 0.1");
        Assert.False(Plugin.SynchronizedHost);
        host.Send(new HostSettings { Protocol = 1, Enabled = true, Cooldown = 1 });
        Play("wait 0.1", "sweep 3");
        Assert.Equal(Store.Products[3].netId, host.Receive<SweepRequest>().Target);
    }

    [Fact]
    public void MotionIsFollowedAndMotionBeforeASpawnIsAppliedAtTheSpawn()
    {
        // Motion for product 0 moves it to y 2. Motion for netId 99 arrives before any object has
        // that id, so it is held and applied when such an object with StolenProductSpawn is
        // spawned, putting it at x 5.
        host.Send(new HostSettings { Protocol = 1, Enabled = true });
        host.Send(new ProductMotion { Id = Store.Products[0].netId, Position = new(1, 2, 3), Rotation = Quaternion.identity });
        host.Send(new ProductMotion { Id = 99, Position = new(5, 0, 5), Rotation = Quaternion.identity });
        Play("wait 0.5");
        Assert.Equal(2, Store.Products[0].transform.position.y);
        var late = new GameObject();
        late.AddComponent<NetworkIdentity>().netId = 99;
        late.AddComponent<StolenProductSpawn>();
        NetworkClient.Spawn(late.GetComponent<NetworkIdentity>());
        Assert.Equal(5, late.transform.position.x);
    }
}
