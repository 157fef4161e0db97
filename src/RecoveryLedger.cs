/*
 * A set of network ids in which Claim succeeds once for each nonzero id until Clear empties it.
 */
namespace SweepersHeaven;

internal sealed class RecoveryLedger
{
    readonly System.Collections.Generic.HashSet<uint> recovered = [];

    internal bool Claim(uint id) => id != 0 && recovered.Add(id);
    internal bool Contains(uint id) => recovered.Contains(id);
    internal void Clear() => recovered.Clear();
}
