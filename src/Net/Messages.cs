using Mirror;
using UnityEngine;

namespace SweepersHeaven.Net;

internal enum SweepAction : byte { Collect, Throw, Vehicle }

/// <summary>A client asks the host to collect or throw the products around Target, or to pick it up with a vehicle.</summary>
internal struct SweepRequest : NetworkMessage
{
    internal uint Sequence, Target, Vehicle;
    internal SweepAction Action;
}

/// <summary>The host's shared settings; Protocol 0 means not heard yet and 255 a host without the plugin.</summary>
internal struct HostSettings : NetworkMessage
{
    internal byte Protocol;
    internal bool Enabled, Throw, Vehicle;
    internal float Radius, Cooldown;
    internal int Limit;
}

/// <summary>A product's pose on the host.</summary>
internal struct ProductMotion : NetworkMessage
{
    internal uint Id;
    internal Vector3 Position;
    internal Quaternion Rotation;
}
