/*
 * Immediate-mode Unity GUI for running troll ward crews and farm plots. It draws either its own
 * centred panel or, through DrawHosted, inside a rect lent by the shared hall window. OpenWard and
 * OpenPlot pick the target, and each clears the other's. Update closes the own-window menu on
 * death, Escape, controller B or distance, and OnGUI redraws from the same fields every frame. The
 * ward panel reads and writes crew, tool, claim, collector and pantry state straight on Trolward,
 * ClaimStake, CollectorStake and the dues chest, so buttons take effect the frame they are
 * clicked. Close clears both targets, relocks the cursor, and closes the hall window only when a
 * ward menu was hosted there.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace BlueCollarTrolls;

/// <summary>
/// Full-screen Manage menu for the Troll Labor Union.
///
/// One tab manages a union hall's crew. The other tab handles the farm plots around it.
/// The menu draws in its own window, or inside the shared hall window when that one is
/// hosting it. A single farm plot has a smaller menu of its own.
/// </summary>
public class UnionGui : MonoBehaviour
{
    /// <summary>
    /// Scroll offset of the hall list drawn by DrawWardList. It is kept across frames because
    /// immediate-mode GUI remembers nothing between OnGUI passes.
    /// </summary>
    private Vector2 m_hallScroll = Vector2.zero;
    /// <summary>
    /// True only while the menu draws in its own window. When the hall hosts the menu this stays
    /// false, so Update skips its close checks and OnGUI draws nothing; DrawHosted handles the
    /// hosted case.
    /// </summary>
    private bool    m_open;
    /// <summary>
    /// The ward whose crew is shown. It can be null while hosted until a hall is picked in the
    /// list.
    /// </summary>
    private Trolward m_ward;
    /// <summary>
    /// Set only by OpenPlot. When it is not null, OnGUI draws the small single-plot menu instead of
    /// the ward panel.
    /// </summary>
    private FarmPlot m_targetPlot;

    /// <summary>
    /// Shared by the plots tab and the single-plot menu. Both open paths reset it, so a list never
    /// opens scrolled partway down.
    /// </summary>
    private Vector2 m_scrollPos     = Vector2.zero;
    private Vector2 m_wardScrollPos = Vector2.zero;
    /// <summary>
    /// The tab is not reset by OpenWard, so reopening the menu returns to the tab last used.
    /// </summary>
    private int     m_selectedTab   = 0; // 0: Trolls & Union Rep, 1: Farm Plots
    /// <summary>
    /// Index into the ward's seats. SelectedSeat clamps it whenever the crew shrinks.
    /// </summary>
    private int     m_selectedSeat  = 0; // which troll the left panel manages
    /// <summary>
    /// Name buffer for the single-plot menu. Typing changes only this field. The plot's name is
    /// written on Apply Name, on Done, or when a grow option is picked.
    /// </summary>
    private string  m_editingName   = "";

    /// <summary>
    /// Solid 1x1 textures stretched by GUI.DrawTexture as panel, card and highlight backgrounds.
    /// They are built once in Awake.
    /// </summary>
    private Texture2D m_bgTex;
    private Texture2D m_cardTex;
    private Texture2D m_selectedTex;

    public static UnionGui Instance { get; private set; }
    /// <summary>
    /// Counts as open in either mode: its own window (m_open), or hosted inside the hall window
    /// under the "bluecollar" key.
    /// </summary>
    public static bool IsOpen => Instance != null && (Instance.m_open || MyMods.HallClient.IsHosting("bluecollar"));

    /// <summary>
    /// How far away the hall can be and still run the menu.
    /// It grows with the extra reach bought for Earl.
    /// </summary>
    private static float ManageReach() =>
        10f + (BlueCollarTrollsPlugin.EarlInteractExtra != null
            ? BlueCollarTrollsPlugin.EarlInteractExtra.Value : 4f);

    /// <summary>
    /// The last UnionGui to wake becomes Instance. OnDestroy clears Instance only if it still
    /// points here, so destroying an older copy cannot null out a newer one.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        m_bgTex = MakeTex(new Color(0.08f, 0.10f, 0.14f, 0.96f));
        m_cardTex = MakeTex(new Color(0.12f, 0.15f, 0.20f, 0.90f));
        m_selectedTex = MakeTex(new Color(0.24f, 0.45f, 0.30f, 0.95f));
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private static Texture2D MakeTex(Color col)
    {
        // A one-pixel texture; DrawTexture stretches it to fill whatever rect it is drawn in.
        // Apply uploads the pixel, and without it the colour would not show.
        var tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, col);
        tex.Apply();
        return tex;
    }

    /// <summary>Open the full-screen Manage menu focused on a specific ward.</summary>
    public void OpenWard(Trolward ward)
    {
        // Target, scrolls and seat are reset before asking the hall. This way the hosted panel
        // also starts on the first seat of the new ward.
        m_ward = ward;
        m_targetPlot = null;
        m_scrollPos = Vector2.zero;
        m_wardScrollPos = Vector2.zero;
        m_selectedSeat = 0;
        // When the hall window accepts the "bluecollar" key, it owns drawing and closing. m_open
        // stays false, so this component's own window and Update checks stay off.
        if (MyMods.HallClient.TryOpen("bluecollar"))
        {
            m_open = false;
            return;
        }
        // The hall could not host, so the menu falls back to its own centred window drawn by
        // OnGUI.
        m_open = true;
    }

    /// <summary>Open the menu focused on a specific Farm Plot from hammer-hit.</summary>
    public void OpenPlot(FarmPlot plot)
    {
        m_targetPlot = plot;
        m_ward = null;
        // The name box starts from the plot's current name, or an empty string when no plot is
        // given.
        m_editingName = plot != null ? plot.PlotName : "";
        // Plot menus never go through the hall window; they always use this component's own
        // window.
        m_open = true;
        m_scrollPos = Vector2.zero;
        m_wardScrollPos = Vector2.zero;
    }

    /// <summary>Closes the Manage menu.</summary>
    public void Close()
    {
        // This must be read before the targets are cleared. A plot menu is never hosted, so
        // closing it leaves the hall window open.
        var hosted = m_targetPlot == null && MyMods.HallClient.IsHosting("bluecollar");
        m_open = false;
        m_ward = null;
        m_targetPlot = null;
        // Hides and locks the cursor again for normal play, undoing what Update and OnGUI set each
        // frame while open.
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        if (hosted) MyMods.HallClient.Close();
    }

    private void Update()
    {
        // Runs only for the own-window menu. The hosted menu is closed by the hall, and its
        // distance is checked in DrawHosted instead.
        if (!m_open) return;

        // Set every frame, because the game may take the cursor back while the menu is up.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        // ESC and controller B close the menu, as does the player dying.
        var p = Player.m_localPlayer;
        // A missing local player also closes the menu, so the distance checks below always have a
        // position to measure from.
        if (p == null || p.IsDead() || Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
        {
            Close();
            return;
        }

        if (m_targetPlot != null)
        {
            // A plot menu has a fixed reach of 8 m, unlike the ward's ManageReach. A destroyed or
            // disabled plot closes it at once.
            if (m_targetPlot.gameObject == null || !m_targetPlot.gameObject.activeInHierarchy || Vector3.Distance(p.transform.position, m_targetPlot.transform.position) > 8f)
            {
                Close();
                return;
            }
        }

        if (m_ward != null)
        {
            // Close when you walk away from the crew, so nobody is managed blind from
            // across the yard. The reach tracks your Earl upgrade.
            if (m_ward.gameObject == null || !m_ward.gameObject.activeInHierarchy || Vector3.Distance(p.transform.position, m_ward.transform.position) > ManageReach())
            {
                // With no EarlInteractExtra config this reach is 10 + 4 = 14 m; with the config
                // value 6 it is 16 m.
                Close();
            }
        }
    }

    private void OnGUI()
    {
        if (!m_open) return;

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        if (m_targetPlot != null)
        {
            DrawSinglePlotMenu();
            return;
        }

        // While the shared hall is hosting, it draws the menu through DrawHosted.
        if (m_open && m_ward != null && !MyMods.HallClient.IsHosting("bluecollar"))
            DrawWardMenu();
    }

    /// <summary>
    /// Draws just our tabs inside the hall's main window.
    ///
    /// The hall owns the window and its way of closing. Everything here renders
    /// inside the rect it is given; no window of our own is opened.
    /// </summary>
    public void DrawHosted(Rect body)
    {
        // The list takes 32% of the body, capped at 300 px. For a 1000 px body: list 300, detail
        // starts 310 px in and is 690 wide. For 600 px: list 192, detail 398.
        var listW = Mathf.Min(300, body.width * 0.32f);
        var listRect = new Rect(body.x, body.y, listW, body.height);
        var detailRect = new Rect(listRect.xMax + 10f, body.y, body.width - listW - 10f, body.height);

        // The list is drawn first and may change m_ward during this pass, so the checks below see
        // the new pick at once.
        DrawWardList(listRect);

        // A destroyed ward is cleared here, so it stops showing as selected in later frames.
        if (m_ward == null || m_ward.gameObject == null)
        {
            m_ward = null;
            GUI.Label(new Rect(detailRect.x + 8f, detailRect.y + 8f, detailRect.width - 16f, 48f), "Select a ward. You can manage it from within a few steps.");
            return;
        }

        // Too far from the selected ward: say so instead of drawing its crew panel.
        var p = Player.m_localPlayer;
        // With no local player the gap is taken as 99 m. That is past the default 14 m reach, so
        // the crew panel stays hidden.
        var gap = p != null ? Vector3.Distance(p.transform.position, m_ward.transform.position) : 99f;
        // The ward stays selected when out of reach; only its panel is swapped for a distance
        // message. Walking back in shows the panel again with no reselect.
        if (gap > ManageReach())
        {
            GUI.Label(new Rect(detailRect.x + 8f, detailRect.y + 8f, detailRect.width - 16f, 48f),
                $"{m_ward.JobLabel} is {gap:0}m away. Walk closer to manage this crew.");
            return;
        }

        DrawWardIn(detailRect);
    }

    /// <summary>The left list: every union hall, with an in-range marker.</summary>
    private void DrawWardList(Rect area)
    {
        GUI.DrawTexture(area, m_bgTex);
        var p = Player.m_localPlayer;

        // First pass only counts real halls, skipping crew seats, so the scroll content height can
        // be set before any row is drawn.
        int halls = 0;
        for (int i = 0; i < Trolward.Instances.Count; i++)
        {
            var t = Trolward.Instances[i];
            if (t != null && t.gameObject != null && !t.IsCrewSeat) halls++;
        }

        // Stops before BeginScrollView, so there is no scroll view left to close on this path.
        if (halls == 0)
        {
            GUI.Label(new Rect(area.x + 8f, area.y + 8f, area.width - 16f, 40f), "No wards are loaded.");
            return;
        }

        // Scrollable, so a long list of halls never runs past the bottom of the area.
        const float rowH = 52f;
        var viewport = new Rect(area.x + 6f, area.y + 6f, area.width - 12f, area.height - 12f);
        // 18 px is left for the vertical scrollbar. Three halls give content 3 × 52 = 156 px tall;
        // it scrolls only when that exceeds the viewport.
        var content = new Rect(0f, 0f, viewport.width - 18f, halls * rowH);
        m_hallScroll = GUI.BeginScrollView(viewport, m_hallScroll, content);

        float y = 0f;
        for (int i = 0; i < Trolward.Instances.Count; i++)
        {
            var t = Trolward.Instances[i];
            // Uses the same filter as the counting pass, so the rows drawn match the height
            // reserved for them.
            if (t == null || t.gameObject == null || t.IsCrewSeat) continue;

            var gap = p != null ? Vector3.Distance(p.transform.position, t.transform.position) : 99f;
            var near = gap <= ManageReach();
            // Rows within reach read "in range"; the rest show their rounded distance, for example
            // "37m".
            var tag = near ? "in range" : $"{gap:0}m";
            var label = t.IsUnionHall ? "Union Hall" : t.WorkerName;
            var shown = $"{label}\n{tag}  ·  {FormatTime(t.HudFuel)}  ·  {t.HudStock} food";

            // Each button is 4 px shorter than its row step, which leaves a gap between rows.
            var row = new Rect(0f, y, content.width, rowH - 4f);
            var oldCol = GUI.backgroundColor;
            // Green marks the selected ward even when it is out of range. Grey marks out-of-range
            // halls that are not selected.
            if (t == m_ward) GUI.backgroundColor = new Color(0.35f, 0.85f, 0.45f);
            else if (!near) GUI.backgroundColor = new Color(0.55f, 0.55f, 0.55f);
            // Clicking selects a ward even when it is far away. DrawHosted then shows the distance
            // message instead of the crew.
            if (GUI.Button(row, shown))
            {
                m_ward = t;
                m_selectedSeat = 0;
                m_scrollPos = Vector2.zero;
            }
            // Restored after each row so the tint does not leak into the next button.
            GUI.backgroundColor = oldCol;
            y += rowH;
        }

        GUI.EndScrollView();
    }

    private void DrawWardMenu()
    {
        float width = 720f;
        float height = 700f;
        // The fixed 720x700 panel is centred on the screen.
        float x = (Screen.width - width) * 0.5f;
        float y = (Screen.height - height) * 0.5f;

        DrawWardIn(new Rect(x, y, width, height));
    }

    /// <summary>
    /// The crew panel, inside any rect: a screen-centred box on its own, or the
    /// hall's window when hosted.
    /// </summary>
    private void DrawWardIn(Rect area)
    {
        GUI.DrawTexture(area, m_bgTex);

        // 16 px padding inside the background. Every path below must reach EndArea, or GUILayout's
        // begin/end pairs fall out of balance.
        GUILayout.BeginArea(new Rect(area.x + 16f, area.y + 16f, area.width - 32f, area.height - 32f));
        GUILayout.Label("<b><size=18><color=#ffd700>🏛️ TROLL LABOR UNION — LOCAL 404</color></size></b>");
        GUILayout.Label("<size=11><color=#888888>E talks to the union, every time. Shift+E opens the dues chest.</color></size>");
        GUILayout.Space(2f);

        // Top Tab Toggles
        GUILayout.BeginHorizontal();
        // The active tab is tinted green and the other grey. Only the colour shows which tab is
        // current.
        GUI.backgroundColor = (m_selectedTab == 0) ? new Color(0.35f, 0.85f, 0.45f) : new Color(0.7f, 0.7f, 0.7f);
        if (GUILayout.Button("👷 Troll & Union Rep Management", GUILayout.Height(28f))) m_selectedTab = 0;

        GUI.backgroundColor = (m_selectedTab == 1) ? new Color(0.35f, 0.85f, 0.45f) : new Color(0.7f, 0.7f, 0.7f);
        if (GUILayout.Button("🌾 Managed Farm & Garden Plots", GUILayout.Height(28f))) m_selectedTab = 1;

        GUI.backgroundColor = new Color(0.85f, 0.72f, 0.28f);
        // The Earl's jobs button asks the hall client for the "earl" window and does not change
        // this menu's own state.
        if (GUILayout.Button("Earl's jobs", GUILayout.Height(28f)))
        {
            // Earl's jobs live in a window of their own.
            MyMods.HallClient.TryOpen("earl");
        }
        // Reset so the colour does not carry into the status line and later controls.
        GUI.backgroundColor = Color.white;
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);

        // Work time of the selected troll, and the shared pantry
        var seat = SelectedSeat();
        // Work time shows for the selected troll only, while the food count is the ward's shared
        // stock.
        var workTimeString = FormatTime(seat != null ? seat.HudFuel : 0f);
        var selName = seat != null ? seat.WorkerName : "Troll";
        var stock = m_ward.HudStock;

        GUILayout.BeginHorizontal();
        GUILayout.Label($"<b>{selName} work time:</b> <color=#aaffaa>{workTimeString}</color> | <b>Shared pantry:</b> <color=#ffdd88>{stock} food</color>");
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Open Dues Chest", GUILayout.Width(150f), GUILayout.Height(24f)))
        {
            // OpenDuesChest calls Close, which sets m_ward to null in the middle of this draw
            // pass.
            OpenDuesChest();
        }
        GUILayout.EndHorizontal();
        // Opening the chest closed the menu: nothing is left to draw this pass.
        if (m_ward == null)
        {
            // Ends the area opened above before returning, so GUILayout stays balanced after the
            // menu has closed.
            GUILayout.EndArea();
            return;
        }
        GUILayout.Space(4f);

        // Tab 0 is crew management; any other value draws the plots tab.
        if (m_selectedTab == 0)
        {
            DrawTrollAndRepTab();
        }
        else
        {
            DrawPlotsTab();
        }

        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        GUILayout.Label("<color=#88ff88>🌱 Union Soil Conditioning Active: All crops thrive in any biome.</color>");
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close", GUILayout.Width(100f), GUILayout.Height(26f)))
        {
            // After Close the rest of this pass still runs; only EndArea follows, and it does not
            // touch m_ward.
            Close();
        }
        GUILayout.EndHorizontal();

        GUILayout.EndArea();
    }

    private void DrawTrollAndRepTab()
    {
        // Fixed 500 px scroll height. The whole crew tab scrolls inside it while the header and
        // footer stay put.
        m_wardScrollPos = GUILayout.BeginScrollView(m_wardScrollPos, GUILayout.Height(500f));

        // The crew bar chooses which troll the settings below belong to.
        var seat = SelectedSeat();
        // The bar can change m_selectedSeat, but the seat fetched above is used for the rest of
        // this pass. The new pick shows on the next frame.
        DrawCrewBar(seat);
        DrawEquipment(seat);
        GUILayout.Space(8f);

        // Auto-deposit to the nearest Viking Vault, when one is in range.
        bool vaultExists = m_ward.FindNearestVault(out string vaultName, out float vaultDist) != null;
        bool autoDeposit = m_ward.AutoDepositToVault;
        
        GUILayout.BeginHorizontal();
        if (vaultExists)
        {
            string vaultLabel = autoDeposit 
                ? $"<b>Vault Auto-Deposit:</b> <color=#88ff88>[✔ ENABLED]</color> → <b>{vaultName}</b> ({vaultDist:F1}m away)"
                : $"<b>Vault Auto-Deposit:</b> <color=#cccccc>[  DISABLED]</color> → <b>{vaultName}</b> ({vaultDist:F1}m away)";
            
            GUI.backgroundColor = autoDeposit ? new Color(0.3f, 0.9f, 0.4f) : new Color(0.8f, 0.8f, 0.8f);
            if (GUILayout.Button(vaultLabel, GUILayout.Height(26f)))
            {
                // Flips the ward's auto-deposit flag directly; the change is live with no save
                // step.
                m_ward.AutoDepositToVault = !autoDeposit;
            }
            GUI.backgroundColor = Color.white;
        }
        else
        {
            // Without the VaultSearchRange config the message shows 40 m.
            float searchRange = BlueCollarTrollsPlugin.VaultSearchRange != null ? BlueCollarTrollsPlugin.VaultSearchRange.Value : 40f;
            GUILayout.Label($"<color=#888888>🏛️ No Viking Vault within {searchRange:F0}m (harvests go to dues chest)</color>");
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);

        // The troll whose job, claim, level and food the panels below manage.
        // With nobody hired there is nothing to manage, so we stop here.
        if (seat == null)
        {
            // Ends the scroll view opened at the top, so the layout stays balanced on this early
            // return.
            GUILayout.EndScrollView();
            return;
        }

        // 1. Profession
        GUILayout.Label($"<b><size=14><color=#88ccff>1. {seat.WorkerName} — profession</color></size></b>");
        GUILayout.Space(2f);
        GUILayout.BeginHorizontal();
        // The bound is inclusive, so seven buttons draw, one for each of PieceNames[0] through
        // [6]. The index is stored as the seat's KindIndex.
        for (int i = 0; i <= 6; i++)
        {
            GUI.backgroundColor = (seat.KindIndex == i) ? new Color(0.4f, 1f, 0.45f) : Color.white;
            // Shortens each piece name by removing " Trolward" for the button text.
            if (GUILayout.Button(BlueCollarTrollsPlugin.PieceNames[i].Replace(" Trolward", ""), GUILayout.Height(24f)))
            {
                seat.KindIndex = i;
            }
            GUI.backgroundColor = Color.white;
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);

        // Claim
        DrawClaims(seat);

        GUILayout.Space(8f);

        // 2. Level and upgrade
        string tierDesc;
        // Levels 1 and 2 have their own text. Any other value, such as 3, falls to the Tier 3
        // text.
        switch (seat.WorkerLevel)
        {
            case 1: tierDesc = "Tier 1 (Apprentice - max 2 farm plots, standard speed)"; break;
            case 2: tierDesc = "Tier 2 (Journeyman - max 4 farm plots, +25% speed)"; break;
            default: tierDesc = "Tier 3 (Master - unlimited plots, +50% speed & range)"; break;
        }

        GUILayout.Label($"<b><size=14><color=#88ccff>2. This troll: <color=#ffd700>Level {seat.WorkerLevel}</color></size></b>  <color=#cccccc><size=11>{tierDesc}</size></color>");
        GUILayout.Space(2f);

        if (seat.WorkerLevel < 3)
        {
            // Level 1 costs 200 coins to reach Tier 2 and level 2 costs 500 to reach Tier 3. The
            // label string is built to match the number.
            int upgradeCost = (seat.WorkerLevel == 1) ? 200 : 500;
            string costStr = (seat.WorkerLevel == 1) ? "200 Coins" : "500 Coins";
            if (GUILayout.Button($"Upgrade this troll to Tier {seat.WorkerLevel + 1} (Cost: {costStr})", GUILayout.Height(26f)))
            {
                // Coins are counted from the player's inventory only, not the dues chest. With no
                // player the count is 0.
                int coins = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems(EarlQuests.SharedName("Coins")) : 0;
                // Both costs are above 0, so passing this check means a player was found above.
                // The calls that follow cannot reach a missing player.
                if (coins >= upgradeCost)
                {
                    Player.m_localPlayer.GetInventory().RemoveItem(EarlQuests.SharedName("Coins"), upgradeCost);
                    // Coins are removed before the level rises. Clicking at 199 coins with a cost
                    // of 200 changes nothing and shows the shortfall message.
                    seat.WorkerLevel++;
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"{seat.WorkerName} promoted to Tier {seat.WorkerLevel}!");
                }
                else
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Not enough Coins! Need {upgradeCost} coins.");
                }
            }
        }
        else
        {
            GUILayout.Label("<color=#aaffaa>⭐ This troll is at Maximum Tier (Master).</color>");
        }

        GUILayout.Space(8f);

        // 3. Food. Shared by the whole crew.
        DrawPantry();

        // 4. Blimps and their landing pads.
        DrawCollectors();

        GUILayout.Space(8f);
        // Plain info text drawn at the foot of the tab.
        GUILayout.Label("<size=11><color=#888888>Union Rep and HUD placement: http://127.0.0.1:8790/</color></size>");

        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Open the hall's dues chest, closing this menu first.
    /// </summary>
    private void OpenDuesChest()
    {
        // Does nothing without a chest or a local player, and the menu stays open.
        var chest = m_ward != null ? m_ward.Larder : null;
        if (chest == null || Player.m_localPlayer == null) return;
        // The menu closes before the chest opens, so the container UI is not drawn under this
        // full-screen panel.
        Close();
        // Tells CharacterInteractionPatch to let this chest open from here.
        CharacterInteractionPatch.AllowChest(chest);
        try
        {
            // The bypass flag is on only for the length of the Interact call. The finally block
            // turns it off even if Interact throws, so later container interactions are patched as
            // usual.
            CharacterInteractionPatch.s_bypassContainerPatch = true;
            chest.Interact(Player.m_localPlayer, false, false);
        }
        finally
        {
            CharacterInteractionPatch.s_bypassContainerPatch = false;
        }
    }

    /// <summary>
    /// The Union Rep keeps one work tool per troll, tagged to that troll's seat, and hands it over.
    /// Only tools are handled, never armour. Taking a tool back returns it to <i>your</i> inventory.
    /// </summary>
    private void DrawEquipment(Trolward seat)
    {
        // Nothing to equip without a selected seat, so no box is opened.
        if (seat == null) return;

        GUILayout.Space(8f);
        GUILayout.BeginVertical(GUI.skin.box);

        var tool = seat.RequiredToolName;
        GUILayout.Label($"<b><size=14><color=#88ccff>Equip {seat.WorkerName}</color></size></b>");

        // A seat whose job needs no tool gets a one-line note, and the box is closed before
        // returning.
        if (tool == null)
        {
            GUILayout.Label($"<color=#aaffaa>{seat.WorkerName} does not use a tool.</color>");
            GUILayout.EndVertical();
            return;
        }

        GUILayout.Label("<size=11><color=#888888>Click a tool below. It is stored in the dues chest and only this troll uses it.</color></size>");

        var equipped = seat.EquippedTool;
        // A tool can be equipped yet not accepted for the current job, for example after the
        // profession was changed. It then shows in amber with a warning.
        var fits = equipped != null && seat.IsAcceptedToolForCurrentJob(equipped);

        if (equipped != null && equipped.m_shared != null)
        {
            var name = seat.GetEquippedToolName();
            var stats = seat.GetEquippedToolStats();
            GUILayout.BeginHorizontal();
            if (fits)
                GUILayout.Label("<b>Equipped:</b> <color=#ffd700>" + name + "</color> <color=#aaffaa>(" + stats + ")</color>");
            else
                GUILayout.Label("<b>Equipped:</b> <color=#ffdd88>" + name + "</color> <color=#ff8888>does not fit this job</color>");
            GUILayout.FlexibleSpace();
            GUI.backgroundColor = new Color(0.9f, 0.4f, 0.3f);
            // The && runs only after the button reports a click, so the take-back needs both a
            // click and a local player.
            if (GUILayout.Button("Take back", GUILayout.Width(110f), GUILayout.Height(24f))
                && Player.m_localPlayer != null)
                seat.TryUnequipToolToPlayer(Player.m_localPlayer);
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();
        }
        else
        {
            GUILayout.Label($"<color=#ffdd88>Nothing equipped. " + seat.WorkerName + " needs <b>" + tool + "</b> and will not work until you click one.</color>");
        }

        // Tools in the player's own inventory.
        var player = Player.m_localPlayer;
        int shown = 0;
        if (player != null)
        {
            // Iterates a copy of the inventory list, so an equip that changes the player's
            // inventory does not alter the list being looped over.
            foreach (var item in new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems()))
            {
                if (item == null || item.m_shared == null) continue;
                // Only items the seat accepts for its current job are offered as buttons.
                if (!seat.IsAcceptedToolForCurrentJob(item)) continue;
                shown++;
                GUI.backgroundColor = new Color(0.3f, 0.8f, 0.4f);
                if (GUILayout.Button("Equip " + ItemLabel(item) + " from inventory", GUILayout.Height(26f)))
                    seat.TryEquipToolFromPlayer(player, item);
                GUI.backgroundColor = Color.white;
            }
        }

        // Tools in the hall's dues chest. Tools already slotted, or kept for another
        // troll, are not offered.
        if (m_ward != null && m_ward.Larder != null && m_ward.Larder.GetInventory() != null)
        {
            foreach (var item in m_ward.Larder.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                if (!seat.IsAcceptedToolForCurrentJob(item)) continue;
                // Dues-chest tools already slotted in this seat, or reserved by another seat, are
                // skipped. This stops one tool from being offered to two trolls.
                if (seat.IsSlottedTool(item)) continue;
                if (seat.IsReservedByOtherSeat(item)) continue;

                shown++;
                if (GUILayout.Button("Equip " + ItemLabel(item) + " from the dues chest", GUILayout.Height(26f)))
                    seat.TryEquipToolFromBox(item);
            }
        }

        // The "none found" note shows only when nothing can be offered and the troll lacks a
        // fitting tool. A troll with a fitting tool needs no warning.
        if (shown == 0 && (equipped == null || !fits))
        {
            GUILayout.Label("<color=#ffdd88>No " + tool + " in your inventory or the dues chest.</color>");
        }

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Send a worker out to a claim. Claiming ground keeps wood, ore and stone in the work range
    /// instead of bringing back everything found near the hall.
    /// </summary>
    private void DrawClaims(Trolward seat)
    {
        GUILayout.Label("<b><size=14><color=#88ccff>Work claim</color></size></b>");
        GUILayout.Label("<size=11><color=#888888>Plant a Claim Stake in a stand of trees or on a vein, then send this troll there. Wood and ore still go to the dues chest. Rename the stake with E.</color></size>");

        // A null claim means the troll works the hall yard. The yard button turns green in that
        // case.
        var current = seat.AssignedClaim();

        // Claim range defaults to 120 m when the config entry is missing.
        float assignRange = BlueCollarTrollsPlugin.ClaimAssignRange != null ? BlueCollarTrollsPlugin.ClaimAssignRange.Value : 120f;

        GUI.backgroundColor = current == null ? new Color(0.4f, 1f, 0.45f) : Color.white;
        if (GUILayout.Button("Hall yard — work around the union hall", GUILayout.Height(24f)))
            seat.AssignClaim(null);
        GUI.backgroundColor = Color.white;

        int listed = 0;
        for (int i = 0; i < ClaimStake.Instances.Count; i++)
        {
            var stake = ClaimStake.Instances[i];
            if (stake == null) continue;

            float gap = Vector3.Distance(stake.transform.position, m_ward.transform.position);
            bool assigned = (current == stake);
            // Stakes beyond range are hidden unless they are this seat's current claim. A claim
            // that has ended up out of range stays visible, so it can still be seen and changed.
            if (!assigned && gap > assignRange) continue;
            
            listed++;
            GUILayout.BeginHorizontal();
            GUI.backgroundColor = assigned ? new Color(0.4f, 1f, 0.45f) : Color.white;
            if (GUILayout.Button(assigned
                    ? $"Working {stake.DisplayName}  ({gap:0}m, {stake.Radius:0}m radius)"
                    : $"Send to {stake.DisplayName}  ({gap:0}m)", GUILayout.Height(24f)))
            {
                // Range is checked again on click. Clicking an assigned stake that is now out of
                // range only shows a message and does not reassign it.
                if (gap <= assignRange)
                    seat.AssignClaim(stake);
                else
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That claim is too far from the hall.");
            }
            GUI.backgroundColor = Color.white;
            if (GUILayout.Button("-", GUILayout.Width(28f), GUILayout.Height(24f)))
                stake.Radius = stake.Radius - 5f;
            if (GUILayout.Button("+", GUILayout.Width(28f), GUILayout.Height(24f)))
                stake.Radius = stake.Radius + 5f;
            GUILayout.EndHorizontal();
        }

        if (listed == 0)
            GUILayout.Label("<color=#888888>No claim stakes within " + assignRange.ToString("0") + "m. Hammer → DFG → Claim Stake.</color>");
    }

    /// <summary>
    /// The blimps, one row each. Each has its own pad, its own radius, and its own facing,
    /// for landing in a good place. Buttons nudge rather than typing, so it works on a
    /// controller.
    /// </summary>
    private void DrawCollectors()
    {
        // Collectors are listed only on a union hall, not on single crew seats.
        if (m_ward == null || !m_ward.IsUnionHall) return;

        GUILayout.Space(8f);
        GUILayout.Label("<b><size=14><color=#88ccff>Collectors</color></size></b>");
        GUILayout.Label("<size=11><color=#888888>Hammer → DFG → Collector Stake. It puts down a landing pad. The blimp lands on ground drops, fills its hold, and hauls them onto the pad. Open the pad to take them. It eats from this dues chest. Facing turns the nose. Scale is the size of the blimp.</color></size>");

        float assignRange = BlueCollarTrollsPlugin.ClaimAssignRange != null ? BlueCollarTrollsPlugin.ClaimAssignRange.Value : 120f;

        int drawn = 0;
        for (int i = 0; i < CollectorStake.Instances.Count; i++)
        {
            var stake = CollectorStake.Instances[i];
            if (stake == null) continue;

            float gap = Vector3.Distance(stake.transform.position, m_ward.transform.position);
            // Unlike claims, collector stakes are shown only within the claim-assign range; none
            // are kept visible beyond it.
            if (gap > assignRange) continue;

            drawn++;
            GUILayout.Label(stake.DisplayName + "  " + stake.StatusText + "  " +
                            FormatTime(stake.ShownFuel) + "  (" + gap.ToString("0") + "m)", GUILayout.Height(22f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(stake.Radius.ToString("0") + "m", GUILayout.Width(48f), GUILayout.Height(22f));
            if (GUILayout.Button("-", GUILayout.Width(28f), GUILayout.Height(22f))) stake.SetRadius(stake.Radius - 5f);
            if (GUILayout.Button("+", GUILayout.Width(28f), GUILayout.Height(22f))) stake.SetRadius(stake.Radius + 5f);
            // The format shows a sign: 15 prints "+15", -30 prints "-30", and 0 prints "0".
            GUILayout.Label("Face " + stake.Facing.ToString("+0;-0;0") + "°", GUILayout.Width(78f), GUILayout.Height(22f));
            // Facing turns in 15° steps and scale in 0.1 steps, so a controller can set both with
            // buttons alone.
            if (GUILayout.Button("-", GUILayout.Width(28f), GUILayout.Height(22f))) stake.NudgeFacing(-15f);
            if (GUILayout.Button("+", GUILayout.Width(28f), GUILayout.Height(22f))) stake.NudgeFacing(15f);
            GUILayout.Label("Scale " + stake.ModelScale.ToString("0.0"), GUILayout.Width(78f), GUILayout.Height(22f));
            if (GUILayout.Button("-", GUILayout.Width(28f), GUILayout.Height(22f))) stake.NudgeScale(-0.1f);
            if (GUILayout.Button("+", GUILayout.Width(28f), GUILayout.Height(22f))) stake.NudgeScale(0.1f);
            GUILayout.EndHorizontal();
        }

        if (drawn == 0)
            GUILayout.Label("<color=#888888>No collector stakes within " + assignRange.ToString("0") + "m.</color>");
    }

    /// <summary>Who is on the books. Hire opens another mouth whose food comes out of the same pantry; dismiss just frees the seat.</summary>
    private void DrawCrewBar(Trolward seat)
    {
        GUILayout.Label("<b><size=14><color=#88ccff>Crew</color></size></b>");
        GUILayout.BeginHorizontal();

        // One button for each seat. A seat that returns null shows a numbered "Troll" placeholder.
        int count = m_ward.SeatCount;
        for (int i = 0; i < count; i++)
        {
            var worker = m_ward.GetSeat(i);
            var name = worker != null ? $"{i + 1}. {worker.WorkerName}" : $"{i + 1}. Troll";
            GUI.backgroundColor = (i == m_selectedSeat) ? new Color(0.4f, 1f, 0.45f) : Color.white;
            if (GUILayout.Button(name, GUILayout.Height(26f)))
                m_selectedSeat = i;
            GUI.backgroundColor = Color.white;
        }

        if (count < Trolward.MaxCrew)
        {
            GUI.backgroundColor = new Color(0.45f, 0.7f, 1f);
            // HireTroll runs only after a click, because of the && short-circuit. The new seat is
            // selected only when hiring succeeds, and it is taken to be the last index.
            if (GUILayout.Button("+ Hire", GUILayout.Width(80f), GUILayout.Height(26f)) && m_ward.HireTroll())
                m_selectedSeat = m_ward.SeatCount - 1;
            GUI.backgroundColor = Color.white;
        }

        GUILayout.EndHorizontal();

        // Seat 1 is the home hall's man and cannot be dismissed. The rest can be let go, which
        // frees the seat for someone else.
        if (seat != null && seat.SeatIndex > 0)
        {
            GUI.backgroundColor = new Color(0.9f, 0.4f, 0.3f);
            if (GUILayout.Button("Dismiss " + seat.WorkerName, GUILayout.Height(22f)))
            {
                m_ward.DismissSeat(seat.SeatIndex);
                // Keeps the selection inside the crew after it shrinks. With three seats and the
                // third selected, dismissing leaves count 2 and the selection moves to index 1.
                if (m_selectedSeat >= m_ward.SeatCount) m_selectedSeat = m_ward.SeatCount - 1;
            }
            GUI.backgroundColor = Color.white;
        }
    }

    /// <summary>The shared food pantry, and how much work time each food is worth.</summary>
    private void DrawPantry()
    {
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.Label("<b><size=14><color=#88ccff>Shared food</color></size></b>");
        GUILayout.Label("<size=11><color=#888888>One pantry for the whole crew. The troll with the least work time left eats next. If they are equally hungry, the one hired first eats. Put food in with Shift+E.</color></size>");

        var chest = m_ward.Larder;
        var inv = chest != null ? chest.GetInventory() : null;

        int counted = 0;
        if (inv != null)
        {
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                // A food's points are the sum of its health, stamina and eitr values. Items whose
                // sum is 0 or less are not food and are skipped.
                float points = item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr;
                if (points <= 0f) continue;
                counted++;
                // The result is in minutes. With the default 60 seconds per point, a food worth 20
                // + 20 + 0 = 40 points gives 40 × 60 / 60 = 40 min.
                int seconds = Mathf.RoundToInt(points * (BlueCollarTrollsPlugin.FoodSecondsPerPoint != null ? BlueCollarTrollsPlugin.FoodSecondsPerPoint.Value : 60f) / 60f);
                // Each stack is listed once with its count, and the time shown is for one item.
                GUILayout.Label($"<color=#ffdd88>{item.m_stack}× {ItemLabel(item)}</color>  <color=#888888>~{seconds} min of work each</color>");
            }
        }

        if (counted == 0)
            GUILayout.Label("<color=#ff8888>The pantry is empty. The crew will not work until there is food in the dues chest.</color>");

        GUILayout.EndVertical();
    }

    /// <summary>The seat the left-hand panels are managing. Clamped to who is actually on a team.</summary>
    private Trolward SelectedSeat()
    {
        if (m_ward == null) return null;

        int count = m_ward.SeatCount;
        // A ward reporting zero seats is treated as having one, so the index clamps to 0. GetSeat
        // may still return null, which the callers handle.
        if (count < 1) count = 1;
        // The clamp is written back to m_selectedSeat, so later frames and the crew bar highlight
        // agree with the seat shown.
        if (m_selectedSeat >= count) m_selectedSeat = count - 1;
        if (m_selectedSeat < 0) m_selectedSeat = 0;
        return m_ward.GetSeat(m_selectedSeat);
    }

    /// <summary>An item's plain name, without its Valheim $ localization key.</summary>
    private static string ItemLabel(ItemDrop.ItemData item)
    {
        // A null item or null shared data gives an empty key instead of throwing.
        var nameKey = item?.m_shared?.m_name ?? "";
        var localised = Jotunn.Managers.LocalizationManager.Instance != null
            ? Jotunn.Managers.LocalizationManager.Instance.TryTranslate(nameKey)
            : nameKey;
        // When translation gives nothing, it falls back to the raw key with any leading '$'
        // removed.
        if (string.IsNullOrEmpty(localised)) localised = nameKey.TrimStart('$');
        return localised;
    }

    private void DrawPlotsTab()
    {
        // Plots are gathered using the farming profession's range setting, whatever profession the
        // selected troll has.
        float range = BlueCollarTrollsPlugin.Settings[(int)TrolwardKind.Farming].Range.Value;
        Vector3 trolwardPos = m_ward.transform.position;

        // Collect nearby plots
        var nearby = new List<FarmPlot>();
        for (int i = 0; i < FarmPlot.Instances.Count; i++)
        {
            var p = FarmPlot.Instances[i];
            if (p != null && Vector3.Distance(p.transform.position, trolwardPos) <= range)
            {
                nearby.Add(p);
            }
        }

        if (nearby.Count == 0)
        {
            // The message prints the range exactly as configured and returns before the scroll
            // view is opened.
            GUILayout.Box($"No Farm Plots detected within {range}m of this ward.\nBuild a Farm Plot (4x4 or 8x8) using your Hammer to get started!", GUILayout.Height(80f));
            return;
        }

        // Rows and their grow options scroll together so a long grow list
        // never pushes the row off the page.
        m_scrollPos = GUILayout.BeginScrollView(m_scrollPos, GUILayout.Height(430f));
        for (int i = 0; i < nearby.Count; i++)
        {
            // The row number comes from the plot's place in this filtered list, so it can change
            // as plots come into or leave range.
            DrawPlotRow(nearby[i], i);
            GUILayout.Space(6f);
        }
        GUILayout.EndScrollView();
    }

    private void DrawPlotRow(FarmPlot plot, int index)
    {
        // The counts are fetched once per row and used only for the status label.
        plot.GetPlotCounts(out int empty, out int growing, out int ripe);

        GUI.DrawTexture(GUILayoutUtility.GetRect(0f, 0f), m_cardTex); // Background hack for style
        GUILayout.BeginVertical(GUI.skin.box);

        GUILayout.BeginHorizontal();
        GUILayout.Label($"<b>#{index + 1}</b>", GUILayout.Width(25f));

        // Nickname field
        string currentName = plot.PlotName;
        // The field holds at most 30 characters. The plot is written only when the text changes,
        // so idle frames do not reassign the name.
        string newName = GUILayout.TextField(currentName, 30, GUILayout.Width(180f));
        if (newName != currentName) plot.PlotName = newName;

        GUILayout.Label($"({plot.PlotSize}x{plot.PlotSize})", GUILayout.Width(55f));
        GUILayout.Label($"<color=#aaffaa>{ripe} ripe</color> | <color=#88ccff>{growing} growing</color> | <color=#ffdd88>{empty} empty</color>");
        GUILayout.EndHorizontal();

        GUILayout.Space(4f);

        GUILayout.Label($"<b>Growing:</b> <color=#ffdd66>{plot.SelectionLabel}</color>");
        GUILayout.Space(2f);
        // Every option for this kind of plot is offered.
        DrawGrowOptions(plot, columns: plot.Kind == FarmPlot.PlotKind.Normal ? 4 : 2, height: 22f);

        GUILayout.EndVertical();
    }

    private void DrawSinglePlotMenu()
    {
        float width = 640f;
        // The single-plot window is a fixed 640x520 and centred.
        float height = 520f; // Expanded height to fit all flowers/herbs!
        float x = (Screen.width - width) * 0.5f;
        float y = (Screen.height - height) * 0.5f;

        GUI.DrawTexture(new Rect(x, y, width, height), m_bgTex);

        GUILayout.BeginArea(new Rect(x + 16f, y + 16f, width - 32f, height - 32f));

        // Garden and Tree get their own titles, and any other kind falls back to the farm plot
        // title.
        string kindTitle = m_targetPlot.Kind == FarmPlot.PlotKind.Garden ? "🌿 GARDEN BED" :
                          (m_targetPlot.Kind == FarmPlot.PlotKind.Tree ? "🌲 TREE PLOT" : "🌾 FARM PLOT");

        GUILayout.Label($"<b><size=18><color=#ffd700>{kindTitle}</color></size></b>");
        GUILayout.Space(8f);

        // Nickname field in single mode
        GUILayout.BeginHorizontal();
        GUILayout.Label("<b>Plot Nickname:</b>", GUILayout.Width(110f));
        // Allows 32 characters here, against 30 in the ward tab's inline field.
        m_editingName = GUILayout.TextField(m_editingName, 32, GUILayout.Width(220f));
        if (GUILayout.Button("Apply Name", GUILayout.Width(100f)))
        {
            m_targetPlot.PlotName = m_editingName;
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(6f);

        m_targetPlot.GetPlotCounts(out int empty, out int growing, out int ripe);
        GUILayout.Label($"<b>Dimensions:</b> {m_targetPlot.PlotSize}x{m_targetPlot.PlotSize} ({m_targetPlot.SlotCount} slots) | <b>Status:</b> <color=#aaffaa>{ripe} ripe</color>, <color=#88ccff>{growing} growing</color>, <color=#ffdd88>{empty} empty</color>");

        GUILayout.Space(12f);

        GUILayout.Label($"<b>Select what to grow:</b>  <color=#ffdd66>{m_targetPlot.SelectionLabel}</color>");
        // Describe whatever is chosen: what it costs, what it yields, and its notes.
        var shownGrow = GrowCatalog.Find(m_targetPlot.Kind, m_targetPlot.Selection);
        // Cost, yield and notes are shown only when the catalog finds the selection and its Id is
        // not 0.
        if (shownGrow != null && shownGrow.Id != 0)
        {
            GUILayout.Label("<color=#cccccc>" + shownGrow.Cost + "  →  " + shownGrow.Yield + "</color>");
            GUILayout.Label("<size=11><color=#99aa99>" + shownGrow.Notes + "</color></size>");
        }

        GUILayout.Space(4f);

        // Shares m_scrollPos with the plots tab; OpenPlot reset it to the top.
        m_scrollPos = GUILayout.BeginScrollView(m_scrollPos, GUILayout.Height(240f));
        DrawGrowOptions(m_targetPlot, columns: 2, height: 30f);
        GUILayout.EndScrollView();

        GUILayout.Space(8f);

        GUILayout.BeginHorizontal();
        GUILayout.Label("<color=#aaffaa>🌱 All biomes supported by the Farmer Troll.</color>");
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Done", GUILayout.Width(100f), GUILayout.Height(28f)))
        {
            // Done saves the buffered name before closing, so an edit without Apply Name is kept.
            m_targetPlot.PlotName = m_editingName;
            Close();
        }
        GUILayout.EndHorizontal();

        GUILayout.EndArea();
    }

    /// <summary>
    /// The grow options for a plot, in fixed-size rows of a few columns, so the list
    /// never runs off the right of the window.
    /// </summary>
    private void DrawGrowOptions(FarmPlot plot, int columns, float height)
    {
        // Options are laid out in rows of perRow. With 7 options and 2 columns the rows hold 2, 2,
        // 2, 1; with 4 columns they hold 4, 3.
        var options = GrowCatalog.Listed(plot.Kind);
        // A column count below 1 is treated as 1, which keeps the loop stepping forward.
        int perRow = columns < 1 ? 1 : columns;

        int i = 0;
        while (i < options.Length)
        {
            GUILayout.BeginHorizontal();
            // The second condition stops the last row early when fewer options remain than there
            // are columns.
            for (int col = 0; col < perRow && i + col < options.Length; col++)
            {
                var option = options[i + col];
                GUI.backgroundColor = plot.Selection == option.Id ? new Color(0.4f, 1f, 0.45f) : Color.white;
                if (GUILayout.Button(option.Name, GUILayout.Height(height)))
                {
                    plot.Selection = option.Id;
                    // In the single-plot menu, picking a grow option also saves a typed name that
                    // is not empty. In the ward tab m_targetPlot is null, so only the selection
                    // changes.
                    if (m_targetPlot == plot && !string.IsNullOrEmpty(m_editingName))
                        plot.PlotName = m_editingName;
                }
                GUI.backgroundColor = Color.white;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);
            i += perRow;
        }
    }

    private static string FormatTime(float seconds)
    {
        // Negative times show as zero. Seconds are rounded first, so 59.6 becomes 60 and prints
        // "1:00".
        int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
        // From one hour up it prints hours and minutes: 3725 s gives 3725 / 3600 = 1 hour and 125
        // / 60 = 2 minutes, shown as "1h 2m".
        if (total >= 3600) return $"{total / 3600:0}h {(total % 3600) / 60:0}m";
        // Under an hour it prints minutes and padded seconds: 125 s shows as "2:05".
        return $"{total / 60:0}:{total % 60:00}";
    }
}
