/*
 * Each claim stake lives on a sign object and registers itself in a static list while enabled, so
 * Find can look one up by its ZDOID. The work radius is stored in the object's ZDO and clamped to
 * 10–80 on both read and write, falling back to the configured value or 30. The display name comes
 * from the sign's text, with placeholder texts mapped to a default. Two Sign hover patches route
 * hover text and name to the stake for signs that have one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BlueCollarTrolls;

/// <summary>
/// Claim stake sign. Its sign text names the work area and its ZDO keeps the work radius.
/// </summary>
public class ClaimStake : UnityEngine.MonoBehaviour
{
    private const string RadiusKey = "bct_stake_radius";

    internal static readonly List<ClaimStake> Instances = new();

    private ZNetView m_nview;

    /// <summary>
    /// Returns ZDOID.None when the view is missing, invalid or has no ZDO. Find treats that as no
    /// match.
    /// </summary>
    public ZDOID Id => View != null && View.IsValid() && View.GetZDO() != null ? View.GetZDO().m_uid : ZDOID.None;

    public float Radius
    {
        get
        {
            float configured =
                BlueCollarTrollsPlugin.ClaimRadius != null
                    ? BlueCollarTrollsPlugin.ClaimRadius.Value
                    : 30f;
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return Mathf.Clamp(configured, 10f, 80f);
            }

            // A stored value is clamped too. With config 5 and nothing stored, this yields 10.
            return Mathf.Clamp(zdo.GetFloat(RadiusKey, configured), 10f, 80f);
        }
        set
        {
            ZDO zdo = Zdo;
            if (zdo != null)
            {
                // When no ZDO is available, the setter stores nothing.
                zdo.Set(RadiusKey, Mathf.Clamp(value, 10f, 80f));
            }
        }
    }

    public string DisplayName
    {
        get
        {
            string text = ReadSignText();
            if (string.IsNullOrWhiteSpace(text))
            {
                return "Claim Stake";
            }

            text = text.Trim();
            // Common placeholder texts are treated as unnamed and shown as the default name.
            if (text == "Sign" || text == "..." || text == "Claim Stake")
            {
                return "Claim Stake";
            }

            return text;
        }
    }

    private ZNetView View
    {
        get
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            return m_nview;
        }
    }

    private ZDO Zdo
    {
        get
        {
            ZNetView view = View;
            if (view == null || !view.IsValid())
            {
                return null;
            }

            return view.GetZDO();
        }
    }

    public static ClaimStake Find(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }

        for (int i = 0; i < Instances.Count; i++)
        {
            ClaimStake candidate = Instances[i];
            // The null check skips entries Unity has destroyed but that are still in the list.
            if (candidate != null && candidate.Id == id)
            {
                return candidate;
            }
        }

        return null;
    }

    private void OnEnable()
    {
        // Guards against adding the stake twice when it is enabled again.
        if (!Instances.Contains(this))
        {
            Instances.Add(this);
        }

        // Runs on every enable. AttachVisual repairs an existing model instead of adding a second
        // one.
        ClaimStakeModel.TryAttach(gameObject);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    public string GetHoverName()
    {
        return DisplayName;
    }

    public string GetHoverText()
    {
        return DisplayName + string.Format("\n<color=#ffdd88>{0:0}m work radius</color>", Radius) + "\n[<color=yellow><b>$KEY_Use</b></color>] Rename\nAssign a troll from the union rep";
    }

    private string ReadSignText()
    {
        Sign sign = GetComponent<Sign>();
        if (sign == null)
        {
            return "";
        }

        try
        {
            return sign.GetText() ?? "";
        }
        catch
        {
            // Read failures give an empty string, which DisplayName turns into the default name.
            return "";
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Sign), "GetHoverText")]
internal static class ClaimStakeHoverTextPatch
{
    private static bool Prefix(Sign __instance, ref string __result)
    {
        ClaimStake stake = __instance != null ? __instance.GetComponent<ClaimStake>() : null;
        if (stake == null)
        {
            return true;
        }

        __result = stake.GetHoverText();
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Sign), "GetHoverName")]
internal static class ClaimStakeHoverNamePatch
{
    private static bool Prefix(Sign __instance, ref string __result)
    {
        ClaimStake stake = __instance != null ? __instance.GetComponent<ClaimStake>() : null;
        if (stake == null)
        {
            return true;
        }

        __result = stake.GetHoverName();
        return false;
    }
}
