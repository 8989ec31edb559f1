// Stand-in for UnityEngine's Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider, CharacterController and Rigidbody:
// shapes with world bounds, no collision response (engine not available here).
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    // the shape's box in local space
    internal virtual void LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.zero; }

    internal void WorldMinMax(out Vector3 min, out Vector3 max)
    {
        LocalBox(out var c, out var s);
        Transform t = transform;
        min = max = t.TransformPoint(c - s * 0.5f);
        for (int i = 1; i < 8; i++)
        {
            var p = t.TransformPoint(c + new Vector3(((i & 1) - 0.5f) * s.x, (((i >> 1) & 1) - 0.5f) * s.y, (((i >> 2) & 1) - 0.5f) * s.z));
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
    }

    // world-space axis-aligned box around the shape
    public Bounds bounds { get { WorldMinMax(out var lo, out var hi); return new Bounds((lo + hi) * 0.5f, hi - lo); } }

    /// <summary>
    /// Capsules, character controllers and mesh colliders clamp to their world box here, so the
    /// point can lie off the shape's surface, where Unity returns a point on the capsule or convex
    /// mesh itself.
    /// </summary>
    public virtual Vector3 ClosestPoint(Vector3 position)
    {
        WorldMinMax(out var lo, out var hi);
        return Vector3.Max(lo, Vector3.Min(hi, position));
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }

    // clamped in the box's own (possibly rotated) space
    public override Vector3 ClosestPoint(Vector3 position)
    {
        var l = transform.InverseTransformPoint(position) - center;
        var h = size * 0.5f;
        l = new Vector3(Math.Clamp(l.x, -MathF.Abs(h.x), MathF.Abs(h.x)), Math.Clamp(l.y, -MathF.Abs(h.y), MathF.Abs(h.y)), Math.Clamp(l.z, -MathF.Abs(h.z), MathF.Abs(h.z)));
        return transform.TransformPoint(center + l);
    }
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (radius * 2f); }

    public override Vector3 ClosestPoint(Vector3 position)
    {
        var ls = transform.lossyScale;
        float r = radius * MathF.Max(MathF.Abs(ls.x), MathF.Max(MathF.Abs(ls.y), MathF.Abs(ls.z)));
        var c = transform.TransformPoint(center);
        var d = position - c;
        return d.magnitude <= r ? position : c + d.normalized * r;
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;   // 0 x, 1 y, 2 z
    internal override void LocalBox(out Vector3 c, out Vector3 s)
    {
        c = center;
        float d = radius * 2f, h = MathF.Max(height, d);
        s = new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d);
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    internal override void LocalBox(out Vector3 c, out Vector3 s)
    {
        if (sharedMesh is null) { c = Vector3.zero; s = Vector3.zero; return; }
        var b = sharedMesh.bounds;
        c = b.center;
        s = b.size;
    }
}

public class CharacterController : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    internal override void LocalBox(out Vector3 c, out Vector3 s)
    {
        c = center;
        float d = radius * 2f;
        s = new Vector3(d, MathF.Max(height, d), d);
    }
}

public class Rigidbody : Component
{
    private Vector3 m_velocity;
    // patched by name ("set_linearVelocity") in src/
    public Vector3 linearVelocity
    {
        get => m_velocity;
        [MethodImpl(MethodImplOptions.NoInlining)] set => m_velocity = value;
    }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public bool detectCollisions { get; set; } = true;

    // the frame loop moves non-kinematic bodies by their velocity (no gravity: there is no collision response to stop a fall)
    internal void Integrate(float dt) { if (!isKinematic) transform.position += m_velocity * dt; }
}
