/*
 * A mesh and diffuse texture are loaded once from a glb file and cached for every claim stake. A
 * failed or missing load is remembered, so it is not retried. AttachVisual adds a child with that
 * mesh, an albedo material and a mesh collider, then disables every other renderer and collider on
 * the stake. If the child already exists, only its material is repaired.
 */
using System;
using System.IO;
using UnityEngine;
using Jotunn;

namespace BlueCollarTrolls;

/// <summary>
/// Claim stake model. Read once from ClaimStake.glb beside the plugin, same shape as
/// FarmPlotModel, then reused for every stake.
/// </summary>
public static class ClaimStakeModel
{
    private const string VisualName = "ClaimStakeVisual";

    private static Mesh s_mesh;
    private static Texture2D s_diffuse;
    private static bool s_loadFailed;
    private static bool s_loggedMissing;

    /// <summary>Attach the mesh as a plain child of the stake.</summary>
    public static void TryAttach(GameObject stake)
    {
        if (stake == null)
        {
            return;
        }

        ClaimStake marker = stake.GetComponent<ClaimStake>();
        if (marker == null)
        {
            return;
        }

        AttachVisual(stake);
    }

    public static void AttachVisual(GameObject stake)
    {
        if (stake == null)
        {
            return;
        }

        // The earlier path for a stake that already has its model. The material is repaired and
        // the sign hidden again without loading anything.
        Transform existing = stake.transform.Find(VisualName);
        if (existing != null)
        {
            Repair(existing.GetComponent<Renderer>());
            HideVanillaSign(stake, existing);
            return;
        }

        EnsureLoaded();
        // When loading failed, the method returns before HideVanillaSign, so the stake keeps its
        // vanilla look.
        if (s_mesh == null)
        {
            return;
        }

        GameObject visual = new GameObject(VisualName);
        visual.transform.SetParent(stake.transform, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;
        // The child takes the stake's layer, so rendering and collision treat it like the stake
        // itself.
        visual.layer = stake.layer;

        MeshFilter filter = visual.AddComponent<MeshFilter>();
        filter.sharedMesh = s_mesh;
        MeshRenderer mr = visual.AddComponent<MeshRenderer>();
        mr.sharedMaterial = CollectorModel.AlbedoMaterial(s_diffuse, "ClaimStake");
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        mr.receiveShadows = true;

        try
        {
            // If adding the collider fails, the failure is logged and the visual is kept without a
            // collider.
            MeshCollider col = visual.AddComponent<MeshCollider>();
            col.sharedMesh = s_mesh;
            col.convex = false;
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning("[Blue Collar Trolls] Claim Stake mesh collider failed: " + ex.Message);
        }

        HideVanillaSign(stake, visual.transform);
    }

    private static void Repair(Renderer renderer)
    {
        // Nothing happens when the material is already ready. Otherwise the material is rebuilt
        // from its own texture, or from the cached diffuse when it has none.
        if (renderer == null || CollectorModel.MaterialReady(renderer.sharedMaterial))
        {
            return;
        }

        Texture tex =
            renderer.sharedMaterial != null
                ? renderer.sharedMaterial.mainTexture
                : s_diffuse;
        renderer.sharedMaterial = CollectorModel.AlbedoMaterial(tex as Texture2D, "ClaimStake");
    }

    private static void HideVanillaSign(GameObject stake, Transform visual)
    {
        // Inactive children are included. The visual and anything under it are skipped, so only
        // the model stays rendered and collidable.
        Renderer[] renderers = stake.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r == null || r.transform == visual || r.transform.IsChildOf(visual))
            {
                continue;
            }

            r.enabled = false;
        }

        Collider[] cols = stake.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            Collider c = cols[i];
            if (c == null || c.transform == visual || c.transform.IsChildOf(visual))
            {
                continue;
            }

            c.enabled = false;
        }
    }

    private static void EnsureLoaded()
    {
        // After a failure no further load is attempted, because s_loadFailed stays set.
        if (s_mesh != null || s_loadFailed)
        {
            return;
        }

        string path = FindFile();
        if (string.IsNullOrEmpty(path))
        {
            s_loadFailed = true;
            if (!s_loggedMissing)
            {
                s_loggedMissing = true;
                Jotunn.Logger.LogWarning("[Blue Collar Trolls] ClaimStake.glb was not found next to the plugin.");
            }

            return;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The glb bytes are handed to UnionHallModel, which fills both cache fields. A false
            // result marks the load as failed.
            if (!UnionHallModel.TryLoadFirstMesh(bytes, out s_mesh, out s_diffuse))
            {
                s_loadFailed = true;
                Jotunn.Logger.LogWarning("[Blue Collar Trolls] ClaimStake.glb had no mesh.");
                return;
            }

            Jotunn.Logger.LogInfo(
                "[Blue Collar Trolls] loaded Claim Stake model from " + path + " ("
                + s_mesh.vertexCount + " verts, "
                + (s_diffuse != null ? s_diffuse.width + "x" + s_diffuse.height : "no texture") + ")."
            );
        }
        catch (Exception ex)
        {
            s_loadFailed = true;
            Jotunn.Logger.LogError("[Blue Collar Trolls] failed to load ClaimStake.glb: " + ex);
        }
    }

    private static string FindFile()
    {
        // Both spellings are tried in every directory, in the order given by FarmPlotModel. The
        // first existing file wins, and missing or empty directories are skipped.
        string[] names = { "ClaimStake.glb", "claimstake.glb" };
        string[] dirs = FarmPlotModel.GetSearchDirectories();
        for (int i = 0; i < dirs.Length; i++)
        {
            if (string.IsNullOrEmpty(dirs[i]) || !Directory.Exists(dirs[i]))
            {
                continue;
            }

            for (int j = 0; j < names.Length; j++)
            {
                string path = Path.Combine(dirs[i], names[j]);
                if (File.Exists(path))
                {
                    return path;
                }
            }
        }

        return null;
    }
}
