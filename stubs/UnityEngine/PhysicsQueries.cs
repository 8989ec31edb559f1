// Stand-in for UnityEngine's Physics queries, RaycastHit, QueryTriggerInteraction and LayerMask (fixed layer table) (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

public struct RaycastHit
{
    public Vector3 point { get; set; }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
    public static bool queriesHitTriggers { get; set; } = true;

    // enabled colliders on active objects whose layer is in the mask
    private static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        var list = new List<Collider>();
        foreach (var go in Object.LiveGameObjects())
        {
            if ((mask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
            foreach (var c in go.m_components)
                if (c is Collider col && col.enabled && !col.m_destroyed && (triggers || !col.isTrigger)) list.Add(col);
        }
        return list;
    }

    // the colliders whose world bounds reach the sphere
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = new List<Collider>();
        foreach (var c in Candidates(layerMask, queryTriggerInteraction))
        {
            c.WorldMinMax(out var lo, out var hi);
            if ((Vector3.Max(lo, Vector3.Min(hi, position)) - position).sqrMagnitude <= radius * radius) hits.Add(c);
        }
        return hits.ToArray();
    }

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
        int n = Math.Min(hits.Length, results.Length);
        Array.Copy(hits, results, n);
        return n;
    }

    // nearest entry of the ray into a collider's world bounds (a ray starting inside a box does not hit it)
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        if (dir.sqrMagnitude < 0.5f) return false;
        float best = maxDistance;
        bool found = false;
        float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
        // Each candidate is tested against its world-aligned box by the slab method, so a sphere
        // or capsule is hit at its box faces, where Unity tests the collider's actual shape.
        foreach (var c in Candidates(layerMask, queryTriggerInteraction))
        {
            c.WorldMinMax(out var lo, out var hi);
            float[] mn = { lo.x, lo.y, lo.z }, mx = { hi.x, hi.y, hi.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            bool miss = false;
            for (int i = 0; i < 3 && !miss; i++)
            {
                if (MathF.Abs(d[i]) < 1e-8f) { miss = o[i] < mn[i] || o[i] > mx[i]; continue; }
                float a = (mn[i] - o[i]) / d[i], b = (mx[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > enter) { enter = a; axis = i; }
                exit = MathF.Min(exit, b);
            }
            if (miss || axis < 0 || enter > exit || enter < 0f || enter > best) continue;
            best = enter;
            found = true;
            hitInfo = new RaycastHit { point = origin + dir * enter };
        }
        return found;
    }
}

public struct LayerMask
{
    private static readonly string[] s_names = new string[32];
    static LayerMask()
    {
        string[] table = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece",
            "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox",
            "character_noenv", "vehicle", null, null, null, "smoke", null, "character_net", "Default_small", "viewblock", "WaterVolume", "blocker" };
        Array.Copy(table, s_names, table.Length);
    }

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}
