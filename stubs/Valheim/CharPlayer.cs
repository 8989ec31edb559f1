// Stand-in for Valheim's Humanoid, Player, PlayerController and GameCamera (game not available here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // One hand slot: the item goes to the right hand and shows on the VisEquipment.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // The triggerEquipEffects argument is ignored here, and so is the one on UnequipItem. The
        // game's Humanoid plays the item's equip effect when it is true.
        if (item == null || !m_inventory.GetAllItems().Contains(item) || !item.IsEquipable()) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        if (m_visEquipment != null && item.m_dropPrefab != null)
            m_visEquipment.SetRightItem(Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode(), item.m_quality);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (item != m_rightItem) return;
        m_rightItem = null;
        if (m_visEquipment != null) m_visEquipment.SetRightItem(0, 0);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Stand-in Viking";
    public long m_playerID;
    public GameObject m_hovering;   // stand-in: what the crosshair is on (set by the host or a test)
    public List<string> Messages = new List<string>();   // stand-in: every Message shown to this player
    public bool LastTakeInput { get; private set; }   // stand-in: what TakeInput answered this frame
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private float m_knownTimer;

    protected override void Awake()
    {
        base.Awake();
        m_knownRecipes = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
        Messages = new List<string>();
        // The game sets the player ID from the player profile when it spawns the player. This stub
        // derives it from the name's stable hash instead.
        if (m_playerID == 0L) m_playerID = 1000000L + (m_playerName.GetStableHashCode() & 0x7fffffff);
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void AddKnownPiece(Piece piece)
    {
        if (piece != null) m_knownRecipes.Add(piece.m_name);
    }

    // As the game: items once carried become known materials; a piece of a carried tool's table
    // is learned once all its resources are known.
    private void UpdateKnownRecipesList()
    {
        // Only build pieces are learned in this pass. The game's pass also learns crafting
        // recipes.
        var tables = new List<PieceTable>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
            if (item.m_shared.m_buildPieces != null) tables.Add(item.m_shared.m_buildPieces);
        }
        foreach (PieceTable table in tables)
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null || !piece.m_enabled || m_knownRecipes.Contains(piece.m_name)) continue;
                bool known = true;
                foreach (Piece.Requirement req in piece.m_resources)
                    if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) known = false;
                if (known) AddKnownPiece(piece);
            }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Messages.Add(msg);
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // The local player uses (E, Shift+E for alt) what it hovers while it takes input.
    private void Update()
    {
        if (this != m_localPlayer) return;
        if ((m_knownTimer -= Time.deltaTime) <= 0f) { m_knownTimer = 1f; UpdateKnownRecipesList(); }
        LastTakeInput = TakeInput();
        if (!LastTakeInput || m_hovering == null || !ZInput.GetButtonDown("Use")) return;
        Interactable target = m_hovering.GetComponentInParent<Interactable>();
        if (target != null) target.Interact(this, false, Input.GetKey(KeyCode.LeftShift));
    }

    /// <summary>
    /// Only three menus stop input in this stub. The game's Player.TakeInput also checks chat
    /// focus, the console, text input and the main menu.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen();
}

// Reads the movement keys into the player while no menu holds the input.
public class PlayerController : MonoBehaviour
{
    private Player m_character;
    public bool LastTakeInput { get; private set; }   // stand-in: what TakeInput answered this frame

    private void Awake() { m_character = GetComponent<Player>(); }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        LastTakeInput = TakeInput();
        Vector3 move = Vector3.zero;
        if (LastTakeInput)
        {
            if (Input.GetKey(KeyCode.W)) move.z += 1f;
            if (Input.GetKey(KeyCode.S)) move.z -= 1f;
            if (Input.GetKey(KeyCode.D)) move.x += 1f;
            if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        }
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : m_character.transform;
        Vector3 fwd = view.forward; fwd.y = 0f;
        Quaternion yaw = fwd.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(fwd.normalized) : Quaternion.identity;
        m_character.SetMoveDir(move.sqrMagnitude > 0f ? yaw * move.normalized : Vector3.zero);
        m_character.SetRun(LastTakeInput && Input.GetKey(KeyCode.LeftShift));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !InInventoryEtc();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc() => InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible();
}

// Follows the local player from behind; frees the cursor while a menu is open.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_height = 2.5f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Transform p = player.transform;
        transform.position = p.position + Vector3.up * m_height - p.forward * m_distance;
        Vector3 look = p.position + Vector3.up * 1.5f - transform.position;
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look.normalized);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool menu = InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = menu ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = menu;
    }
}
