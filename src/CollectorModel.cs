/*
 * Builds the collector's blimp and landing pad from Unity primitives and hands their moving parts
 * and lamps to CollectorAirshipRig and CollectorPadLights. Each part loses its collider and gets a
 * shared material from Paint. Those materials come from AlbedoMaterial, which records every
 * material it makes in s_made. MaterialReady accepts anything recorded there whatever its shader,
 * and EnsureMaterial uses that test to repaint only renderers whose material fails it.
 * TryAttachSmoke works on its own, cloning a game smoke prefab under the exhaust lip once
 * PrefabManager finds one.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace BlueCollarTrolls;

/// <summary>
/// The collector's blimp and its landing pad, built from primitives (no art is shipped for them),
/// and the albedo materials they and the claim stake wear.
/// </summary>
public static class CollectorModel
{
    // Built to size, so no fitting; the blimp's pivot sits halfway up it.
    public const float FitScale = 1f;
    /// <summary>
    /// The pivot lies 1.55 from both ends. The envelope, a unit sphere scaled to 2.2 high and
    /// centred 0.45 up, tops out at 0.45 + 1.1 = 1.55. The gondola, a unit cube 0.5 high centred
    /// 1.3 down, bottoms out at -1.3 - 0.25 = -1.55.
    /// </summary>
    public const float HalfHeight = 1.55f;

    /// <summary>
    /// Height of the pad's landing surface above its pivot; every pad part is placed from it, and
    /// CollectorPadLights gets it as DeckHeight.
    /// </summary>
    private const float PadDeck = 0.5f;
    /// <summary>
    /// Prefab names TryAttachSmoke tries in order; the first one the game knows is used.
    /// </summary>
    private static readonly string[] SmokeNames = { "vfx_smelter_add" };
    /// <summary>
    /// Keyed by paint name only, so a later call with the same name but another colour gets the
    /// first colour's material; a destroyed entry is rebuilt.
    /// </summary>
    private static readonly Dictionary<string, Material> s_paints = new Dictionary<string, Material>();
    /// <summary>
    /// Every material AlbedoMaterial has returned, so MaterialReady keeps them whatever shader they
    /// carry.
    /// </summary>
    private static readonly HashSet<Material> s_made = new HashSet<Material>();

    public static GameObject Create()
    {
        GameObject blimp = new GameObject("BCT_CollectorBlimp");
        Transform root = blimp.transform;
        Color canvas = new Color(0.8f, 0.74f, 0.6f), wood = new Color(0.45f, 0.3f, 0.18f);
        Color metal = new Color(0.3f, 0.3f, 0.32f), brass = new Color(0.75f, 0.57f, 0.22f);
        // The envelope is stretched to 6 long along Z and raised 0.45, so its underside is at 0.45
        // - 1.1 = -0.65.
        Part(root, PrimitiveType.Sphere, "envelope", new Vector3(0f, 0.45f, 0f), new Vector3(2.2f, 2.2f, 6f), "canvas", canvas);
        Part(root, PrimitiveType.Cube, "gondola", new Vector3(0f, -1.3f, 0f), new Vector3(1.1f, 0.5f, 2.2f), "wood", wood);
        Part(root, PrimitiveType.Cube, "fin_v", new Vector3(0f, 0.45f, -2.6f), new Vector3(0.08f, 2f, 1f), "wood", wood);
        Part(root, PrimitiveType.Cube, "fin_h", new Vector3(0f, 0.45f, -2.6f), new Vector3(2f, 0.08f, 1f), "wood", wood);
        for (int i = 0; i < 4; i++)
        {
            // Struts at the corners x ±0.45, z ±0.8 (i = 0..3 gives (-,-), (-,+), (+,-), (+,+)).
            // Each spans -1.075 to -0.625, bridging the gondola's top at -1.05 and the envelope's
            // underside at -0.65.
            Part(root, PrimitiveType.Cube, "strut", new Vector3(i < 2 ? -0.45f : 0.45f, -0.85f, i % 2 == 0 ? -0.8f : 0.8f),
                new Vector3(0.08f, 0.45f, 0.08f), "metal", metal);
        }

        // The rig spins the propeller about its local X and the cog about its local Z.
        Transform propeller = Holder(root, "propeller", new Vector3(0f, -1.3f, -1.3f), new Vector3(0f, 90f, 0f));
        // Two crossed blades, long along local Y and local Z, lie across the local X spin axis.
        // The holder's 90° turn about Y points that axis along the blimp's length.
        Part(propeller, PrimitiveType.Cube, "blade", Vector3.zero, new Vector3(0.06f, 0.5f, 0.12f), "brass", brass);
        Part(propeller, PrimitiveType.Cube, "blade", Vector3.zero, new Vector3(0.06f, 0.12f, 0.5f), "brass", brass);
        Transform cog = Holder(root, "cog", new Vector3(-0.58f, -1.3f, 0.3f), new Vector3(0f, 90f, 0f));
        // A cylinder's own axis is Y; turning it 90° about X lines the wheel up with the cog's
        // local Z spin axis. The holder's turn points that axis sideways, out past the gondola's
        // left wall at x = -0.55.
        Part(cog, PrimitiveType.Cylinder, "wheel", Vector3.zero, new Vector3(0.4f, 0.03f, 0.4f), "brass", brass).localRotation = Quaternion.Euler(90f, 0f, 0f);
        Part(cog, PrimitiveType.Cube, "teeth", Vector3.zero, new Vector3(0.5f, 0.08f, 0.05f), "brass", brass);
        Part(cog, PrimitiveType.Cube, "teeth", Vector3.zero, new Vector3(0.08f, 0.5f, 0.05f), "brass", brass);
        Transform exhaust = Holder(root, "exhaust", new Vector3(0.62f, -1.1f, -0.7f), Vector3.zero);
        // A unit cylinder is 2 high, so at Y scale 0.25 the pipe spans -0.25 to 0.25, and the lip
        // holder below marks its open top.
        Part(exhaust, PrimitiveType.Cylinder, "pipe", Vector3.zero, new Vector3(0.14f, 0.25f, 0.14f), "metal", metal);
        Holder(exhaust, "exhaust_lip", new Vector3(0f, 0.25f, 0f), Vector3.zero);

        // Unity runs the rig's Awake inside AddComponent, before the fields below are set, so
        // Awake cannot see them.
        CollectorAirshipRig rig = blimp.AddComponent<CollectorAirshipRig>();
        rig.Propeller = propeller;
        rig.Cog = cog;
        rig.Exhaust = exhaust;
        // Two headlamps either side of the gondola's front, at z = 1.15, just past its end at 1.1.
        rig.Lamps = new[] { Lamp(root, new Vector3(-0.45f, -1.05f, 1.15f), 0.14f), Lamp(root, new Vector3(0.45f, -1.05f, 1.15f), 0.14f) };
        return blimp;
    }

    public static GameObject CreateLandingPad()
    {
        GameObject pad = new GameObject("landing_pad");
        Transform root = pad.transform;
        Color plank = new Color(0.5f, 0.36f, 0.22f);
        // The deck is 0.2 thick and centred 0.1 below PadDeck, so its top is exactly at PadDeck.
        Part(root, PrimitiveType.Cube, "deck", new Vector3(0f, PadDeck - 0.1f, 0f), new Vector3(3.2f, 0.2f, 3.2f), "plank", plank);
        // The ring is a cylinder 0.02 high centred on the deck top, so half of it shows above the
        // planks.
        Part(root, PrimitiveType.Cylinder, "mark", new Vector3(0f, PadDeck, 0f), new Vector3(2f, 0.01f, 2f), "mark", new Color(0.85f, 0.7f, 0.2f));
        Light[] lamps = new Light[4];
        for (int i = 0; i < 4; i++)
        {
            // Corners follow the struts' pattern; at ±1.45 the legs, 0.25 wide, stay inside the
            // deck's ±1.6 edge.
            float x = i < 2 ? -1.45f : 1.45f, z = i % 2 == 0 ? -1.45f : 1.45f;
            // Legs are PadDeck - 0.2 = 0.3 high and centred at 0.15, so they stand from the ground
            // to the deck's underside at 0.3.
            Part(root, PrimitiveType.Cube, "leg", new Vector3(x, (PadDeck - 0.2f) * 0.5f, z), new Vector3(0.25f, PadDeck - 0.2f, 0.25f), "plank", plank);
            // Posts run from the deck top at 0.5 up to 1.2.
            Part(root, PrimitiveType.Cube, "post", new Vector3(x, PadDeck + 0.35f, z), new Vector3(0.08f, 0.7f, 0.08f), "plank", plank);
            // Each lamp has diameter 0.18 and is centred at 1.28, so it sits on its post's top.
            lamps[i] = Lamp(root, new Vector3(x, PadDeck + 0.78f, z), 0.18f);
        }

        CollectorPadLights lights = pad.AddComponent<CollectorPadLights>();
        lights.Lamps = lamps;
        lights.DeckHeight = PadDeck;
        return pad;
    }

    // Gives every renderer under the object (maybe null) a material that can stay.
    public static void EnsureMaterial(GameObject model)
    {
        if (model == null)
        {
            return;
        }
        // Inactive children are included, so renderers switched off now are fixed too.
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            if (r != null && !MaterialReady(r.sharedMaterial))
            {
                // Any existing main texture carries over to the new material, which is named after
                // the renderer.
                r.sharedMaterial = AlbedoMaterial(r.sharedMaterial != null ? r.sharedMaterial.mainTexture as Texture2D : null, r.name);
            }
        }
    }

    // ObjLoader's albedo material (repaired in place once a live game material is found), on the plot shader meanwhile.
    public static Material AlbedoMaterial(Texture2D texture, string name)
    {
        Material mat = ObjLoader.CreateAlbedoMaterial(name + "_Mat", texture);
        // If ObjLoader's shader cannot render here, the plot shader is used when found. Otherwise
        // the material keeps its shader and is still recorded below.
        if (!FarmPlotModel.IsUsableShader(mat.shader))
        {
            Shader shader = FarmPlotModel.FindPlotShader();
            if (shader != null)
            {
                mat.shader = shader;
                mat.mainTexture = texture;
            }
        }
        s_made.Add(mat);
        return mat;
    }

    // A material can stay when its shader renders, or when it is one of ours that ObjLoader still repairs.
    public static bool MaterialReady(Material mat)
    {
        // Null is never ready, so EnsureMaterial also fills in missing materials.
        return mat != null && (s_made.Contains(mat) || FarmPlotModel.IsUsableShader(mat.shader));
    }

    // The game's smoke effect under the exhaust lip, or null while it cannot be found.
    public static GameObject TryAttachSmoke(Transform lip)
    {
        if (lip == null || PrefabManager.Instance == null)
        {
            return null;
        }
        foreach (string name in SmokeNames)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null)
            {
                // The smoke spawns at the lip's world pose and is parented keeping that pose, so
                // it moves with the blimp.
                GameObject smoke = Object.Instantiate(prefab, lip.position, lip.rotation);
                smoke.transform.SetParent(lip, true);
                return smoke;
            }
        }
        return null;
    }

    private static Transform Part(Transform parent, PrimitiveType type, string name, Vector3 pos, Vector3 scale, string paint, Color color)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = pos;
        part.transform.localScale = scale;
        // Primitives come with a collider; removing it at once leaves the model with no collision
        // of its own.
        Collider col = part.GetComponent<Collider>();
        if (col != null)
        {
            Object.DestroyImmediate(col);
        }
        Renderer rend = part.GetComponent<Renderer>();
        if (rend != null)
        {
            // All parts of one paint share the one material Paint caches.
            rend.sharedMaterial = Paint(paint, color);
        }
        return part.transform;
    }

    private static Transform Holder(Transform parent, string name, Vector3 pos, Vector3 euler)
    {
        // The holder is an empty transform used as a pivot, so its children turn or spin as one.
        Transform holder = new GameObject(name).transform;
        holder.SetParent(parent, false);
        holder.localPosition = pos;
        holder.localRotation = Quaternion.Euler(euler.x, euler.y, euler.z);
        return holder;
    }

    private static Light Lamp(Transform parent, Vector3 pos, float size)
    {
        // A lamp is a small painted sphere carrying a Light, with intensity set to 1.
        Light lamp = Part(parent, PrimitiveType.Sphere, "lamp", pos, Vector3.one * size, "lamp", new Color(1f, 0.85f, 0.45f)).gameObject.AddComponent<Light>();
        lamp.intensity = 1f;
        return lamp;
    }

    // One shared material per paint: a 2x2 texture of its colour on an albedo material.
    private static Material Paint(string name, Color color)
    {
        // A destroyed cached material compares equal to null in Unity, so it is rebuilt rather
        // than returned.
        if (s_paints.TryGetValue(name, out Material mat) && mat != null)
        {
            return mat;
        }
        Texture2D tex = new Texture2D(2, 2);
        tex.name = "collector_" + name;
        // i % 2 and i / 2 walk the four pixels (0,0), (1,0), (0,1), (1,1); Apply then uploads
        // them.
        for (int i = 0; i < 4; i++)
        {
            tex.SetPixel(i % 2, i / 2, color);
        }
        tex.Apply();
        mat = AlbedoMaterial(tex, "Collector_" + name);
        s_paints[name] = mat;
        return mat;
    }
}
