using SweepersHeaven.Net;
using UnityEngine;

namespace SweepersHeaven;

/// <summary>
/// Holds a product on a client to the pose the host last sent. While following, the product's body is
/// kinematic so local physics does not fight the host; Restore gives it back its own state.
/// </summary>
public sealed class ProductMotionFollower : MonoBehaviour
{
    Rigidbody? body;
    bool following, wasKinematic;
    Vector3 position;
    Quaternion rotation;

    internal void Initialize(StolenProductSpawn product) => body = product.GetComponent<Rigidbody>();

    internal void Receive(ProductMotion motion)
    {
        if (!following && body)
        {
            wasKinematic = body!.isKinematic;
            body.isKinematic = true;
        }
        following = true;
        position = motion.Position;
        rotation = motion.Rotation;
        Update();
    }

    void Update()
    {
        if (!following) return;
        transform.position = position;
        transform.rotation = rotation;
    }

    internal void Restore()
    {
        if (following && body) body!.isKinematic = wasKinematic;
        following = false;
    }
}
