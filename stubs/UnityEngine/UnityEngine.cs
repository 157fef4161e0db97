// Plain stand-in for the part of Unity that SweepersHeaven and its example use: objects, components,
// vectors, sphere colliders with a simple physics step, input, and Time.Step as the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    bool destroyed;

    public static implicit operator bool(Object? value) => value is not null && !value.destroyed;

    /// <summary>
    /// Destruction takes effect at once here, so the object tests false right away; Unity delays
    /// the actual destruction until after the current Update loop.
    /// </summary>
    public static void Destroy(Object value)
    {
        if (!value) return;
        value.destroyed = true;
        if (value is GameObject gameObject)
        {
            GameObject.live.Remove(gameObject);
            foreach (var component in gameObject.components.ToArray()) Destroy(component);
        }
        else if (value is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.live.SelectMany(gameObject => gameObject.components).OfType<T>().Where(found => found).ToArray();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> live = [];
    internal readonly List<Component> components = [];

    public GameObject()
    {
        live.Add(this);
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) is not null;
    /// <summary>This stand-in has no hierarchy, so the parent search ends at the object itself.</summary>
    public T GetComponentInParent<T>() => GetComponent<T>();
}

public class MonoBehaviour : Component
{
    internal void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public sealed class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    /// <summary>Set apart from rotation: this stand-in does not turn one into the other.</summary>
    public Vector3 forward = Vector3.forward;
}

public sealed class Camera : Component
{
    /// <summary>
    /// Returns the first camera found; Unity returns the first enabled camera tagged MainCamera.
    /// </summary>
    public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault()!;
}

public sealed class Rigidbody : Component
{
    public Vector3 velocity;
    public bool isKinematic;

    /// <summary>Bodies have mass 1, so an impulse adds to the velocity.</summary>
    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (!isKinematic && mode == ForceMode.Impulse) velocity += force;
    }
}

public enum ForceMode { Impulse = 1 }

public sealed class Collider : Component
{
    public float radius = 0.25f;
}

public struct RaycastHit
{
    public Collider collider;
}

public enum QueryTriggerInteraction { Ignore = 1 }

public static class Physics
{
    public const int DefaultRaycastLayers = -5;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        // layerMask and queryTriggerInteraction are ignored in this stub, unlike Unity, which
        // filters hits by both.
        hitInfo = default;
        direction = direction.normalized;
        foreach (var collider in Object.FindObjectsOfType<Collider>())
        {
            var toCenter = collider.transform.position - origin;
            float along = Vector3.Dot(toCenter, direction), miss = toCenter.sqrMagnitude - along * along;
            if (miss > collider.radius * collider.radius) continue;
            float distance = along - (float)Math.Sqrt(collider.radius * collider.radius - miss);
            if (distance < 0 || distance > maxDistance) continue;
            maxDistance = distance;
            hitInfo.collider = collider;
        }
        return hitInfo.collider is not null;
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Object.FindObjectsOfType<Collider>().Where(collider => (collider.transform.position - position).magnitude <= radius + collider.radius).ToArray();

    /// <summary>Moves non-kinematic bodies with gravity; the floor is y = 0, where they stop.</summary>
    internal static void Step(float seconds)
    {
        foreach (var body in Object.FindObjectsOfType<Rigidbody>())
        {
            if (body.isKinematic) continue;
            body.velocity.y -= 9.81f * seconds;
            var position = body.transform.position + body.velocity * seconds;
            if (position.y <= 0) { position.y = 0; body.velocity = default; }
            body.transform.position = position;
        }
    }
}

public enum KeyCode { Mouse0 = 323, Mouse1 = 324 }

public static class Input
{
    static readonly HashSet<KeyCode> pressed = [];
    public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    public static bool GetMouseButtonDown(int button) => pressed.Contains(KeyCode.Mouse0 + button);
    public static void Press(KeyCode key) => pressed.Add(key);
    internal static void Release() => pressed.Clear();
}

public static class Time
{
    public static float unscaledTime { get; private set; }

    /// <summary>One frame: time advances, physics moves, then Update runs on every live behaviour.</summary>
    public static void Step(float seconds)
    {
        unscaledTime += seconds;
        Physics.Step(seconds);
        // Only Update runs in this stub; Start, FixedUpdate and LateUpdate are never called,
        // unlike in Unity.
        foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            if (behaviour) behaviour.Call("Update");
        Input.Release();
    }
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public readonly float sqrMagnitude => x * x + y * y + z * z;
    public readonly float magnitude => (float)Math.Sqrt(sqrMagnitude);
    /// <summary>
    /// A zero vector gives NaN components here; Unity's normalized returns a zero vector when the
    /// magnitude is very small.
    /// </summary>
    public readonly Vector3 normalized => this * (1 / magnitude);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion(float x, float y, float z, float w)
{
    public float x = x, y = y, z = z, w = w;
    public static Quaternion identity => new(0, 0, 0, 1);

    public static float Angle(Quaternion a, Quaternion b) =>
        (float)(Math.Acos(Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1)) * 360 / Math.PI);
}
