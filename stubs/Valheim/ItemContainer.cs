// Stand-in for Valheim's Container (game not available here): a chest whose inventory lives in its ZDO as text and opens into InventoryGui.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        Load();
        if (m_nview.IsOwner() && m_defaultItems != null && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            foreach (GameObject item in m_defaultItems.GetDropList()) m_inventory.AddItem(item, 1);
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // The stub never reads m_checkGuardStone. Valheim's Interact also turns a player away from
        // a chest that stands inside a ward they have no access to.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestOpen", character is Player player ? player.GetPlayerID() : 0L);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Private chests open for their builder only (or when nobody built them).
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private || m_piece == null) return true;
        long creator = m_piece.GetCreator();
        return creator == 0L || creator == playerID;
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "OpenRespons", CheckAccess(playerID));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) { if (InventoryGui.instance != null) InventoryGui.instance.Show(this); }
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_cantopen");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        m_name + (m_inventory != null && m_inventory.GetAllItems().Count == 0 ? " ( $piece_container_empty )" : "")
        + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHoverOffset() => Utils.HoverTop(gameObject);

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        Save();
    }

    // One line per item: prefab, stack, quality, durability, variant, world level, equipped, x, y, custom data.
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        List<string> lines = new();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            GameObject prefab = ItemDrop.PrefabOf(item);
            if (prefab == null) continue;
            List<string> custom = new();
            foreach (KeyValuePair<string, string> kv in item.m_customData) custom.Add(Esc(kv.Key) + "=" + Esc(kv.Value));
            lines.Add(string.Join(",", Esc(Utils.GetPrefabName(prefab)), item.m_stack, item.m_quality,
                item.m_durability.ToString("R", CultureInfo.InvariantCulture), item.m_variant, item.m_worldLevel,
                item.m_equipped ? 1 : 0, item.m_gridPos.x, item.m_gridPos.y, Esc(string.Join("&", custom))));
        }
        // The stub keeps the items under s_items as escaped, comma-separated text lines. Valheim
        // instead writes the inventory into a ZPackage and stores that there as base64.
        m_nview.GetZDO().Set(ZDOVars.s_items, string.Join("\n", lines));
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || ObjectDB.instance == null) return;
        string text = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        m_loading = true;
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        items.Clear();
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split(',');
            GameObject prefab = f.Length >= 10 ? ObjectDB.instance.GetItemPrefab(Unesc(f[0])) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Int(f[1]);
            item.m_quality = Int(f[2]);
            item.m_durability = float.Parse(f[3], CultureInfo.InvariantCulture);
            item.m_variant = Int(f[4]);
            item.m_worldLevel = Int(f[5]);
            item.m_equipped = f[6] == "1";
            item.m_gridPos = new Vector2i(Int(f[7]), Int(f[8]));
            item.m_customData.Clear();
            foreach (string kv in Unesc(f[9]).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = kv.IndexOf('=');
                if (eq > 0) item.m_customData[Unesc(kv.Substring(0, eq))] = Unesc(kv.Substring(eq + 1));
            }
            items.Add(item);
        }
        m_inventory.Changed();
        m_loading = false;
    }

    private static string Esc(string s) => Uri.EscapeDataString(s ?? "");
    private static string Unesc(string s) => Uri.UnescapeDataString(s);
    private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
}
