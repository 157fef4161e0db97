/*
 * Checks RequestGate and RecoveryLedger directly, with no game running. The assembly attribute
 * turns off parallel runs, which the Game-based tests need because they redirect the global
 * console and share Mirror's static server and client.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SweepersHeaven.Tests;

public class RuleTests
{
    [Fact]
    public void GateRefusesReplaysStaleSequencesAndRequestsInsideTheCooldownAndTakesWrapAround()
    {
        // Accept takes a sequence, a time and a cooldown. A refused request still spends its
        // sequence, so 6 stays refused at 20.
        var gate = new RequestGate();
        Assert.True(gate.Accept(5, 10, 1));
        Assert.False(gate.Accept(5, 20, 1)); // replay
        Assert.False(gate.Accept(4, 20, 1)); // stale
        Assert.False(gate.Accept(6, 10.5, 1)); // inside the cooldown, and 6 is spent
        Assert.False(gate.Accept(6, 20, 1));
        Assert.True(gate.Accept(7, 11, 0));
        Assert.False(gate.Accept(8, 11.1, 0)); // the 0.15 s floor
        // 11.2 is 0.2 s after the last accepted time of 11, past the floor, which shows the
        // refused 8 did not restart the timing.
        Assert.True(gate.Accept(9, 11.2, 0));
        Assert.False(gate.Accept(10, double.NaN, 0));
        // Sequences wrap: 0 counts as newer than uint.MaxValue, after which uint.MaxValue is
        // stale.
        var wrapping = new RequestGate();
        Assert.True(wrapping.Accept(uint.MaxValue, 0, 0));
        Assert.True(wrapping.Accept(0, 1, 0)); // past uint.MaxValue
        Assert.False(wrapping.Accept(uint.MaxValue, 2, 0));
    }

    [Fact]
    public void LedgerClaimsEachIdOnceAndNeverZero()
    {
        // Id 0 is never claimable, a second claim of an id fails, and Clear forgets every claim.
        var ledger = new RecoveryLedger();
        Assert.False(ledger.Claim(0));
        Assert.True(ledger.Claim(3));
        Assert.False(ledger.Claim(3));
        Assert.True(ledger.Contains(3));
        ledger.Clear();
        Assert.True(ledger.Claim(3));
    }
}
