/*
 * Accepts one connection's requests only in increasing sequence order and at least a cooldown
 * apart, never less than 0.15 s.
 */
namespace SweepersHeaven;

internal sealed class RequestGate
{
    uint lastSequence;
    bool hasSequence;
    double nextAllowed;

    internal bool Accept(uint sequence, double now, double cooldown)
    {
        // The signed difference handles wraparound: sequence 1 arriving after 4294967295 gives 2,
        // so it counts as newer.
        if (hasSequence && (int)(sequence - lastSequence) <= 0)
            return false;

        // The sequence is recorded even when the cooldown then refuses the request, so the same
        // sequence cannot be resent later.
        lastSequence = sequence;
        hasSequence = true;

        if (double.IsNaN(now) || double.IsInfinity(now) || now < nextAllowed)
            return false;

        nextAllowed = now + System.Math.Max(0.15, cooldown);
        return true;
    }
}
