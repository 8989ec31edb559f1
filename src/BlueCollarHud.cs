/*
 * Draws an on-screen panel with one card per nearby Trolward, and floating name labels above
 * workers and collector stakes, all through Unity's immediate-mode GUI. Render runs once per GUI
 * event: it filters Trolward.Instances by range and status, sizes the panel from the scale and
 * layout settings, handles Alt or drag-to-move, and then draws the header, two toggle buttons and
 * the cards. Drag state lives in static fields across calls, and the position is written back to
 * the plugin's config only when EndDrag runs. WantsCursor carries the cursor request to a Harmony
 * postfix, which keeps the game from re-capturing the mouse.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BlueCollarTrolls
{
    public static class BlueCollarHud
    {
        /// <summary>
        /// Cleared and refilled on every Render pass, so the list only ever holds the wards chosen
        /// for the current event.
        /// </summary>
        private static readonly List<Trolward> s_renderWards = new List<Trolward>();

        // Modern Dark Slate and Gold Theme Palette
        private static readonly Color ColHeaderBg = new Color(0.12f, 0.16f, 0.22f, 1f);
        private static readonly Color ColBorder = new Color(0.74f, 0.58f, 0.28f, 1f);
        private static readonly Color ColCardBg = new Color(0.08f, 0.10f, 0.14f, 0.96f);
        private static readonly Color ColCardBorder = new Color(0.20f, 0.26f, 0.36f, 0.85f);
        private static readonly Color ColProgressBarBg = new Color(0.04f, 0.06f, 0.08f, 0.90f);
        private static readonly Color ColProgressFill = new Color(0.24f, 0.70f, 0.44f, 0.90f);
        private static readonly Color ColProgressLow = new Color(0.88f, 0.32f, 0.28f, 0.90f);

        private static readonly Color ColGold = new Color(1f, 0.84f, 0.38f, 1f);
        private static readonly Color ColWhite = new Color(0.92f, 0.95f, 0.98f, 1f);
        private static readonly Color ColDim = new Color(0.65f, 0.72f, 0.82f, 1f);
        private static readonly Color ColGreen = new Color(0.40f, 0.92f, 0.50f, 1f);
        private static readonly Color ColRed = new Color(0.98f, 0.40f, 0.40f, 1f);
        private static readonly Color ColYellow = new Color(1f, 0.82f, 0.32f, 1f);
        private static readonly Color ColCyan = new Color(0.40f, 0.82f, 1f, 1f);

        /// <summary>
        /// Set by Render and read by BlueCollarHudCursorPatch; it is true while a drag is active or
        /// either Alt key is held.
        /// </summary>
        internal static bool WantsCursor { get; private set; }

        private static Texture2D s_whiteTex;
        private static Texture2D WhiteTex
        {
            get
            {
                // Built lazily as a 1x1 white pixel, so that DrawSolidRect can tint it to any
                // colour through GUI.color.
                if (s_whiteTex == null)
                {
                    s_whiteTex = new Texture2D(1, 1);
                    s_whiteTex.SetPixel(0, 0, Color.white);
                    s_whiteTex.Apply();
                }
                return s_whiteTex;
            }
        }

        private static void InitStyles()
        {
            // s_headerTitleStyle serves as the marker that every style has been built, so they are
            // all created once. This needs GUI.skin, which is why it is called from inside Render
            // and not at load.
            if (s_headerTitleStyle != null) return;
            s_headerTitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                normal = { textColor = ColGold },
                alignment = TextAnchor.MiddleLeft
            };

            s_cardTitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                normal = { textColor = ColWhite },
                alignment = TextAnchor.MiddleLeft
            };

            s_badgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight
            };

            s_textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                normal = { textColor = ColWhite },
                alignment = TextAnchor.MiddleLeft
            };

            s_dimStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                normal = { textColor = ColDim },
                alignment = TextAnchor.MiddleLeft
            };

            s_buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                normal = { textColor = ColGold }
            };
        }

        public static void Render()
        {
            // When the HUD is switched off in the middle of a drag, the drag is ended and its
            // position saved, and the cursor request is dropped so the patch stops unlocking the
            // mouse.
            if (!BlueCollarTrollsPlugin.Enabled.Value || !BlueCollarTrollsPlugin.HudVisible.Value)
            {
                EndDrag(save: true);
                WantsCursor = false;
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                EndDrag(save: true);
                WantsCursor = false;
                return;
            }

            InitStyles();

            Vector3 playerPos = player.transform.position;
            s_renderWards.Clear();

            // Squared so that it can be compared with sqrMagnitude below without a square root.
            float maxRangeSq = HudRangeSq();
            bool showAll = BlueCollarTrollsPlugin.HudShowAllGlobal.Value;
            for (int i = 0; i < Trolward.Instances.Count; i++)
            {
                Trolward ward = Trolward.Instances[i];
                if (ward == null) continue;

                // With the global scope on, the range check is skipped and every live ward is a
                // candidate.
                if (!showAll && (ward.transform.position - playerPos).sqrMagnitude > maxRangeSq)
                    continue;

                // A ward whose HudStatus is 0 is listed only when HudShowIdle is on.
                if (BlueCollarTrollsPlugin.HudShowIdle.Value || ward.HudStatus != 0)
                {
                    s_renderWards.Add(ward);
                }
            }

            // With no cards to show, nothing is drawn, and any drag in progress is saved and
            // ended.
            if (s_renderWards.Count == 0)
            {
                EndDrag(save: true);
                WantsCursor = false;
                return;
            }

            // The user scale is held between 0.6 and 1.8, and every size below is multiplied by
            // it.
            float scale = Mathf.Clamp(BlueCollarTrollsPlugin.HudScale.Value, 0.6f, 1.8f);
            bool detailed = BlueCollarTrollsPlugin.HudDetailedContracts.Value;
            
            float headerWidth = detailed ? 420f : 320f;
            float cardHeight = detailed ? 108f : 62f;
            float rowSpacing = 6f;

            float baseWidth = headerWidth * scale;
            // The height is the 32 px header area, plus one card and a 6 px gap per ward, plus 8
            // px of bottom padding. For example, two compact cards at scale 1 give 32 + 2*(62+6) +
            // 8 = 176.
            float baseHeight = (32f + s_renderWards.Count * (cardHeight + rowSpacing) + 8f) * scale;

            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool cursorUnlocked = Cursor.lockState != CursorLockMode.Locked || Cursor.visible;
            // Holding Alt or dragging asks for a free cursor. A drag that starts later in this
            // pass sets the flag again.
            WantsCursor = s_isDragging || altHeld;

            if (WantsCursor)
            {
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }

            // During a drag the live position is used in place of the saved config, which is only
            // written when the drag ends.
            float normX = (s_isDragging && s_hasDragPos) ? s_dragNormX : Mathf.Clamp(BlueCollarTrollsPlugin.HudScreenX.Value, 0f, 1f);
            float normY = (s_isDragging && s_hasDragPos) ? s_dragNormY : Mathf.Clamp(BlueCollarTrollsPlugin.HudScreenY.Value, 0f, 1f);

            // The normalised 0..1 position is mapped onto the free space left over by the panel.
            // For example, on a 1920 px screen with a 420 px panel, 0.5 gives x = 750, and 1 puts
            // the right edge flush with the screen.
            float hudX = normX * (Screen.width - baseWidth);
            float hudY = normY * (Screen.height - baseHeight);

            Rect hudRect = new Rect(hudX, hudY, baseWidth, baseHeight);

            float btnWidth = 54f * scale;
            float btnHeight = 20f * scale;
            float btnY = hudY + 4f * scale;
            // Both buttons are right-aligned in the header. At scale 1 with a 420 px panel at x 0,
            // the scope button starts at 362 and the layout button starts at 304.
            Rect detBtnRect = new Rect(hudX + baseWidth - (btnWidth * 2f + 8f * scale), btnY, btnWidth, btnHeight);
            Rect globBtnRect = new Rect(hudX + baseWidth - (btnWidth + 4f * scale), btnY, btnWidth, btnHeight);
            Rect dragHandleRect = hudRect;

            // Requested on every pass in the same call order, so the ID stays the same across the
            // layout, input and repaint events.
            int dragControlId = GUIUtility.GetControlID(FocusType.Passive);
            Vector2 mousePos = GuiMouse();
            // A drag may only start when a cursor is actually available: from Alt, from an already
            // unlocked or visible cursor, or from the open union menu.
            bool uiReady = WantsCursor || cursorUnlocked || UnionGui.IsOpen;
            Event evt = Event.current;
            bool leftPressed = evt != null && evt.type == EventType.MouseDown && evt.button == 0;
            bool releasedAnywhere = evt != null && evt.type == EventType.MouseUp && evt.button == 0;

            if (!s_isDragging && uiReady && leftPressed)
            {
                // Clicks on the two buttons are left out, so pressing a button does not also pick
                // up the panel.
                if (dragHandleRect.Contains(mousePos) && !detBtnRect.Contains(mousePos) && !globBtnRect.Contains(mousePos))
                {
                    s_isDragging = true;
                    WantsCursor = true;
                    // The offset keeps the grab point fixed under the mouse, so the panel does not
                    // jump to put its corner at the cursor.
                    s_dragOffset = mousePos - new Vector2(hudX, hudY);
                    s_dragNormX = normX;
                    s_dragNormY = normY;
                    s_hasDragPos = true;
                    s_dragHotId = dragControlId;
                    GUIUtility.hotControl = dragControlId;
                    // The mouse-down event is consumed here, so other GUI and game handlers do not
                    // also react to it.
                    evt.Use();
                }
            }

            if (s_isDragging)
            {
                // The position is followed for as long as the physical button is held, even on
                // events that are not mouse events.
                if (Input.GetMouseButton(0) && !releasedAnywhere)
                {
                    Vector2 target = mousePos - s_dragOffset;
                    // Mathf.Max(1, ...) avoids a division by zero or a negative value when the
                    // panel is as wide or as tall as the screen.
                    s_dragNormX = Mathf.Clamp01(target.x / Mathf.Max(1f, Screen.width - baseWidth));
                    s_dragNormY = Mathf.Clamp01(target.y / Mathf.Max(1f, Screen.height - baseHeight));
                    s_hasDragPos = true;

                    normX = s_dragNormX;
                    normY = s_dragNormY;
                    // The rectangles are rebuilt from the new position, so this pass already draws
                    // the panel and its buttons where the mouse has moved them.
                    hudX = normX * (Screen.width - baseWidth);
                    hudY = normY * (Screen.height - baseHeight);
                    hudRect = new Rect(hudX, hudY, baseWidth, baseHeight);

                    btnY = hudY + 4f * scale;
                    detBtnRect.x = hudX + baseWidth - (btnWidth * 2f + 8f * scale);
                    detBtnRect.y = btnY;
                    globBtnRect.x = hudX + baseWidth - (btnWidth + 4f * scale);
                    globBtnRect.y = btnY;

                    if (evt != null && (evt.type == EventType.MouseDown || evt.type == EventType.MouseDrag))
                        evt.Use();
                }
                else if (releasedAnywhere || (evt != null && evt.type == EventType.Repaint))
                {
                    EndDrag(save: true);
                    // The hot control is released only if it is still the one this drag claimed.
                    if (GUIUtility.hotControl == s_dragHotId) GUIUtility.hotControl = 0;
                    if (releasedAnywhere)
                        evt.Use();
                }
            }

            // The background opacity is kept at 0.1 or above, so the panel area never becomes
            // fully invisible.
            float opacity = Mathf.Clamp(BlueCollarTrollsPlugin.HudBgOpacity.Value, 0.1f, 1f);
            Color bgCol = new Color(0.06f, 0.08f, 0.11f, opacity);
            DrawSolidRect(hudRect, bgCol);
            DrawBorderRect(hudRect, ColBorder, 1.5f);

            Rect headerRect = new Rect(hudX, hudY, baseWidth, 28f * scale);
            // The header turns a warm colour while the panel can be moved.
            Color headerBgCol = (altHeld || s_isDragging) ? new Color(0.28f, 0.22f, 0.10f, 1f) : ColHeaderBg;
            DrawSolidRect(headerRect, headerBgCol);

            string headerTitle = showAll ? "⚔\uFE0F TROLL LABOR CONTRACTS (ALL)" : "⚔\uFE0F TROLL LABOR CONTRACTS";
            GUI.Label(new Rect(hudX + 8f * scale, hudY + 2f * scale, baseWidth - 140f * scale, 24f * scale), headerTitle, s_headerTitleStyle);

            // The button is labelled with the mode it switches to. The config change takes effect
            // on the next pass, because detailed has already been read for this one.
            string layoutLabel = detailed ? "Compact" : "Details";
            if (GUI.Button(detBtnRect, layoutLabel, s_buttonStyle))
            {
                BlueCollarTrollsPlugin.HudDetailedContracts.Value = !detailed;
            }

            string scopeLabel = showAll ? "Nearby" : "Global";
            if (GUI.Button(globBtnRect, scopeLabel, s_buttonStyle))
            {
                BlueCollarTrollsPlugin.HudShowAllGlobal.Value = !showAll;
            }

            // Cards start just below the 28 px header and step down by the scaled card height plus
            // the 6 px gap.
            float currentY = hudY + 34f * scale;
            for (int i = 0; i < s_renderWards.Count; i++)
            {
                Trolward ward = s_renderWards[i];
                DrawContractCard(hudX + 6f * scale, currentY, baseWidth - 12f * scale, cardHeight * scale, ward, playerPos, scale, detailed);
                currentY += (cardHeight + rowSpacing) * scale;
            }
        }

        private static void DrawContractCard(float x, float y, float w, float h, Trolward ward, Vector3 playerPos, float scale, bool detailed)
        {
            Rect cardRect = new Rect(x, y, w, h);
            DrawSolidRect(cardRect, ColCardBg);
            DrawBorderRect(cardRect, ColCardBorder, 1f);

            // All text and values on the card come from this one snapshot, taken with the player's
            // position.
            TrollContractData d = ward.GetContractData(playerPos);

            string icon = "👷";
            switch ((TrolwardKind)d.Kind)
            {
                case TrolwardKind.Lumber: icon = "🌲"; break;
                case TrolwardKind.Mining: icon = "⛏\uFE0F"; break;
                case TrolwardKind.Farming: icon = "🌾"; break;
                case TrolwardKind.Apiary: icon = "🍯"; break;
                case TrolwardKind.Sorting: icon = "📦"; break;
                case TrolwardKind.Defense: icon = "🛡\uFE0F"; break;
                case TrolwardKind.Gradener: icon = "🌿"; break;
            }

            // When the worker name is empty, the name of the kind is shown instead, followed by
            // the level.
            string nameplate = $"{icon} {(!string.IsNullOrEmpty(d.WorkerName) ? d.WorkerName : d.KindName)} (Lv.{d.Level})";
            GUI.Label(new Rect(x + 6f * scale, y + 2f * scale, w * 0.58f, 18f * scale), nameplate, s_cardTitleStyle);

            Color badgeCol = ColDim;
            // Status 1 is green, 2 is red, 3 and 4 are yellow, and any other value keeps the dim
            // colour.
            switch (d.Status)
            {
                case 1: badgeCol = ColGreen; break;
                case 2: badgeCol = ColRed; break;
                case 3: badgeCol = ColYellow; break;
                case 4:
                    badgeCol = ColYellow;
                    break;
            }
            // The badge style is shared by all cards, so its colour is set again right before each
            // label.
            s_badgeStyle.normal.textColor = badgeCol;
            GUI.Label(new Rect(x + w * 0.56f, y + 2f * scale, w * 0.40f, 18f * scale), "● " + d.StatusText, s_badgeStyle);

            float barX = x + 6f * scale;
            float barY = y + 22f * scale;
            float barW = w - 12f * scale;
            float barH = 12f * scale;

            // The bar's full width stands for at least 3600 seconds. For example, 1800 seconds of
            // fuel against a 3600-second cap fills half the bar. Under 600 seconds the fill turns
            // to the low colour.
            float maxFuelCap = Mathf.Max(3600f, BlueCollarTrollsPlugin.FuelCapSeconds.Value);
            float fuelPct = Mathf.Clamp01(d.FuelSeconds / maxFuelCap);

            DrawSolidRect(new Rect(barX, barY, barW, barH), ColProgressBarBg);
            if (fuelPct > 0f)
            {
                Color fillCol = d.FuelSeconds < 600f ? ColProgressLow : ColProgressFill;
                DrawSolidRect(new Rect(barX, barY, barW * fuelPct, barH), fillCol);
            }
            DrawBorderRect(new Rect(barX, barY, barW, barH), ColCardBorder, 1f);

            // The fuel text is drawn over the bar itself, and its colour switches to red when
            // there is no fuel.
            string fuelText = d.FuelSeconds > 0f ? $"⏱\uFE0F {d.TimeRemaining} ({d.StockCount} provisions stored)" : "⚠\uFE0F No Fuel (Starving)";
            s_dimStyle.normal.textColor = d.FuelSeconds > 0f ? ColWhite : ColRed;
            GUI.Label(new Rect(barX + 4f * scale, barY - 1f * scale, barW - 8f * scale, barH + 2f * scale), fuelText, s_dimStyle);

            if (detailed)
            {
                float textY1 = y + 37f * scale;
                string taskTxt = "⚡ Task: " + d.CurrentTask;
                s_textStyle.normal.textColor = ColWhite;
                GUI.Label(new Rect(x + 6f * scale, textY1, w - 12f * scale, 17f * scale), taskTxt, s_textStyle);

                float textY2 = textY1 + 17f * scale;
                string toolTxt;
                // A tool name of "None" is treated the same as having no tool, so the required
                // tool is shown if there is one.
                if (d.EquippedToolName != null && d.EquippedToolName != "None")
                {
                    toolTxt = "🪓 Tool: " + d.EquippedToolName + " (" + d.EquippedToolStats + ")";
                    s_textStyle.normal.textColor = ColGold;
                }
                else if (d.RequiredTool != null)
                {
                    toolTxt = "⚠\uFE0F Needs: " + d.RequiredTool + " (Equip in Union Menu)";
                    s_textStyle.normal.textColor = ColYellow;
                }
                else
                {
                    toolTxt = "ℹ\uFE0F Tool: Hands-on / Unarmed";
                    s_textStyle.normal.textColor = ColDim;
                }
                GUI.Label(new Rect(x + 6f * scale, textY2, w - 12f * scale, 17f * scale), toolTxt, s_textStyle);

                float textY3 = textY2 + 17f * scale;
                string infoTxt = "";
                // Farming and Gradener share the seed line. Every other kind not matched here
                // shows the stock count.
                if (d.Kind == (int)TrolwardKind.Farming || d.Kind == (int)TrolwardKind.Gradener)
                {
                    infoTxt = "🌱 Seeds: " + d.SeedsInfo;
                }
                else if (d.Kind == (int)TrolwardKind.Apiary)
                {
                    infoTxt = "🍯 Apiary: " + d.HoneyInfo;
                }
                else if (d.Kind == (int)TrolwardKind.Sorting)
                {
                    infoTxt = "📦 Hauling & Sorting Active";
                }
                else
                {
                    infoTxt = $"🏛\uFE0F Dues Chest: {d.StockCount} items in stock";
                }
                // The line is yellow only when the seed or honey info text contains "Needs".
                s_textStyle.normal.textColor = infoTxt.Contains("Needs") ? ColYellow : ColWhite;
                GUI.Label(new Rect(x + 6f * scale, textY3, w - 12f * scale, 17f * scale), infoTxt, s_textStyle);

                float textY4 = textY3 + 17f * scale;
                // The vault part is added only when a vault is connected.
                string vaultStr = d.VaultConnected ? $" · 🏛\uFE0F Vault: {d.VaultName}" : "";
                string statsTxt = $"📍 {d.Biome} · {d.Distance:0}m away{vaultStr}";
                s_dimStyle.normal.textColor = ColDim;
                GUI.Label(new Rect(x + 6f * scale, textY4, w - 12f * scale, 16f * scale), statsTxt, s_dimStyle);
            }
            else
            {
                // The compact layout shows just the biome and the distance under the fuel bar.
                float textY1 = y + 38f * scale;
                string statsTxt = $"📍 {d.Biome} · {d.Distance:0}m";
                s_dimStyle.normal.textColor = ColDim;
                GUI.Label(new Rect(x + 6f * scale, textY1, w - 12f * scale, 16f * scale), statsTxt, s_dimStyle);
            }
        }

        /// <summary>
        /// Draws each worker's and each stake's name at its projected screen point. Nothing is
        /// drawn while the union menu or the minimap is open, or without a main camera.
        /// </summary>
        public static void RenderNames()
        {
            if (!BlueCollarTrollsPlugin.Enabled.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || UnionGui.IsOpen) return;
            Camera cam = Camera.main;
            if (cam == null) return;

            if (Minimap.IsOpen()) return;

            if (s_nameStyle == null) s_nameStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = ColGold } // Gold Dark Fantasy Text
            };

            // Unlike HudRangeSq, this has a minimum of 8 and falls back to 40 when the HudRange
            // entry is null, and it is squared on the next line.
            float rangeSq = (BlueCollarTrollsPlugin.HudRange != null) ? Mathf.Max(8f, BlueCollarTrollsPlugin.HudRange.Value) : 40f;
            rangeSq *= rangeSq;
            Vector3 playerPos = player.transform.position;

            for (int i = 0; i < Trolward.Instances.Count; i++)
            {
                Trolward w = Trolward.Instances[i];
                if (w == null) continue;
                Vector3 headPos;
                // Wards that report no worker head position are skipped.
                if (!w.TryWorkerHead(out headPos)) continue;
                if ((headPos - playerPos).sqrMagnitude > rangeSq) continue;

                Vector3 sp = cam.WorldToScreenPoint(headPos);
                // Points behind or very close to the camera plane are skipped, since their
                // projection would land in the wrong place.
                if (sp.z <= 0.1f) continue;

                // Screen space has its origin at the bottom-left and GUI space at the top-left, so
                // y is flipped.
                float flippedY = Screen.height - sp.y;
                string label = w.WorkerName;
                if (string.IsNullOrEmpty(label)) continue;

                // The 300x22 box is centred horizontally on the head, with its lower part just
                // above the projected point.
                Rect r = new Rect(sp.x - 150f, flippedY - 18f, 300f, 22f);
                // Labels whose box lies entirely off screen are culled.
                if (r.xMax < 0 || r.x > Screen.width || r.yMax < 0 || r.y > Screen.height) continue;

                // GUI.color tints the gold style colour. The copy drawn 1 px down-right in black
                // is the shadow, and the white-tinted copy on top keeps the gold unchanged. The
                // previous colour is then put back.
                Color bak = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.9f); // Dark black shadow
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), label, s_nameStyle);
                GUI.color = Color.white;
                GUI.Label(r, label, s_nameStyle);
                GUI.color = bak;
            }

            // The stakes are labelled in the same way as the workers, using their name point and
            // DisplayName.
            for (int i = 0; i < CollectorStake.Instances.Count; i++)
            {
                CollectorStake s = CollectorStake.Instances[i];
                if (s == null) continue;
                Vector3 headPos;
                if (!s.TryNamePoint(out headPos)) continue;
                if ((headPos - playerPos).sqrMagnitude > rangeSq) continue;

                Vector3 sp = cam.WorldToScreenPoint(headPos);
                if (sp.z <= 0.1f) continue;

                float flippedY = Screen.height - sp.y;
                string label = s.DisplayName;
                if (string.IsNullOrEmpty(label)) continue;

                Rect r = new Rect(sp.x - 150f, flippedY - 18f, 300f, 22f);
                if (r.xMax < 0 || r.x > Screen.width || r.yMax < 0 || r.y > Screen.height) continue;

                Color bak = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.9f);
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), label, s_nameStyle);
                GUI.color = Color.white;
                GUI.Label(r, label, s_nameStyle);
                GUI.color = bak;
            }
        }

        private static Vector2 GuiMouse()
        {
            Vector3 m = Input.mousePosition;
            // Converts Input.mousePosition, which has a bottom-left origin, into GUI coordinates
            // with a top-left origin, to match the rectangles in Render.
            return new Vector2(m.x, Screen.height - m.y);
        }

        private static void EndDrag(bool save)
        {
            // The position is persisted only when a drag was running and had a position. The flags
            // are cleared in every case.
            if (save && s_isDragging && s_hasDragPos)
            {
                BlueCollarTrollsPlugin.HudScreenX.Value = s_dragNormX;
                BlueCollarTrollsPlugin.HudScreenY.Value = s_dragNormY;
            }
            s_isDragging = false;
            s_hasDragPos = false;
        }

        private static float HudRangeSq()
        {
            // The range is at least 1, so a zero or negative setting still gives a usable radius.
            float range = Mathf.Max(1f, BlueCollarTrollsPlugin.HudRange.Value);
            return range * range;
        }

        private static void DrawSolidRect(Rect rect, Color col)
        {
            // GUI.color is restored afterwards, so the tint does not leak into any drawing that
            // follows.
            Color prev = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(rect, WhiteTex);
            GUI.color = prev;
        }

        private static void DrawBorderRect(Rect rect, Color col, float thickness)
        {
            // Four strips of the given thickness are drawn inside the rectangle's edges: top,
            // bottom, left and right.
            DrawSolidRect(new Rect(rect.x, rect.y, rect.width, thickness), col);
            DrawSolidRect(new Rect(rect.x, rect.y + rect.height - thickness, rect.width, thickness), col);
            DrawSolidRect(new Rect(rect.x, rect.y, thickness, rect.height), col);
            DrawSolidRect(new Rect(rect.x + rect.width - thickness, rect.y, thickness, rect.height), col);
        }

        /// <summary>
        /// The drag state persists across GUI events and frames. The normalised position is only
        /// valid while s_hasDragPos is set.
        /// </summary>
        private static bool s_isDragging;
        private static int s_dragHotId;
        private static Vector2 s_dragOffset;
        private static bool s_hasDragPos;
        private static float s_dragNormX;
        private static float s_dragNormY;

        private static GUIStyle s_headerTitleStyle;
        private static GUIStyle s_cardTitleStyle;
        private static GUIStyle s_badgeStyle;
        private static GUIStyle s_textStyle;
        private static GUIStyle s_dimStyle;
        private static GUIStyle s_buttonStyle;
        private static GUIStyle s_nameStyle;
    }

    /// <summary>
    /// Harmony runs this after the game's mouse capture update, so while the HUD wants the cursor
    /// it is unlocked and shown again every time the game would capture it.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class BlueCollarHudCursorPatch
    {
        private static void Postfix()
        {
            if (!BlueCollarHud.WantsCursor) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
