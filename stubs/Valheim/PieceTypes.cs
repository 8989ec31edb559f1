// Stand-in for Valheim's build pieces: Piece, PieceTable, WearNTear, Sign, PrivateArea and CraftingStation (game not available here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Flags] public enum UsageTagFlags { None = 0 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_allowAltGroundPlacement;
    public bool m_clipGround;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public string m_dlc = "";
    public UsageTagFlags m_usage;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<Piece.PieceCategory> m_categories = new();
    public List<string> m_categoryLabels = new();
}

// Settings only: the stand-in's pieces neither wear nor break.
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public bool m_supports = true;
    public MaterialType m_materialType;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_destroyNoise;
    public bool m_burnable = true;
    public bool m_ashDamageImmune;
    public bool m_snowDamageImmune;
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
}

/// <summary>
/// This stub's sign is only Hoverable, with no Interact, so using it cannot edit its text; the
/// game's Sign is also Interactable and lets a player write on it when used.
/// </summary>
public class Sign : MonoBehaviour, Hoverable
{
    public string m_defaultText = "Sign";
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;
    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_text, text ?? ""); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "\"" + GetText() + "\"";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => "";
}

// A ward: enabled or not, kept in its ZDO.
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        // Any user toggles the ward here; the game lets only the ward's creator switch it on or
        // off.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set("enabled", !IsEnabled());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_guardstone_activate";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHoverOffset() => Utils.HoverTop(gameObject);
}

// Using a station opens the inventory screen (its crafting side in the game).
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        // Any use opens the screen here, whatever the station's surroundings; the game first
        // checks the station's roof and fire needs before letting it be used.
        if (repeat || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHoverOffset() => Utils.HoverTop(gameObject);
}
