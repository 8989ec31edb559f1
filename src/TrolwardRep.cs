/*
 * Defines a plain record of a ward's contract figures, and the union rep that stands beside a
 * ward. Each frame the rep matches its scale to RepScale, cancels its own movement, has the ward
 * reposition it and lets EarlLines consider it. Interacting opens the union dialog for the ward,
 * or the ward's larder when Shift is held. The hover text pairs a status-based line, picked at
 * most once every eight seconds, with the key hints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Holds only public fields and no behavior, so each value is whatever its builder sets.
    /// </summary>
    public class TrollContractData
    {
        public int WardId;
        public string WardName;
        public int Kind;
        public string KindName;
        public string WorkerName;

        public int Level;
        public int Status;
        public string StatusText;
        public float FuelSeconds;
        public string TimeRemaining;

        public int StockCount;
        public string RequiredTool;
        public bool HasTool;

        public string EquippedToolName;
        public int EquippedToolTier;
        public string EquippedToolStats;
        public string CurrentTask;
        public string VaultName;
        public bool VaultConnected;

        public string SeedsInfo;
        public string HoneyInfo;
        public string Biome;
        public float Distance;

        public float PosX;
        public float PosY;
        public float PosZ;

        public float RepOffsetX;
        public float RepOffsetY;
        public float RepOffsetZ;
        public float RepRotation;
    }

    /// <summary>
    /// Implements the game's Interactable and Hoverable interfaces so the rep can be used and
    /// hovered like other game objects.
    /// </summary>
    public class TrolwardRep : MonoBehaviour, Interactable, Hoverable
    {
        private const string DefaultHover = "Troll Union Rep";
        /// <summary>
        /// The $KEY_Use tokens are left for the game's text localization to replace with the bound
        /// key.
        /// </summary>
        internal const string HoverText = "[<color=yellow><b>$KEY_Use</b></color>] Talk to the union\n[<color=yellow><b>Shift+$KEY_Use</b></color>] Dues chest";

        private Trolward m_ward;
        private Character m_character;
        private Container m_larder;
        /// <summary>
        /// Counts down in Update. Once it is at or below zero, the next GetHoverText picks a new
        /// line and resets it to ComplaintRefresh.
        /// </summary>
        private float m_complaintTimer;
        private string m_complaint;
        /// <summary>
        /// Keeps the failed-to-open warning to one log line per rep.
        /// </summary>
        private bool m_loggedOpenFail;
        private const float ComplaintRefresh = 8f;

        /// <summary>
        /// The larder can still be null at setup, so Interact reads it from the ward again when
        /// needed.
        /// </summary>
        public void Setup(Trolward ward)
        {
            m_ward = ward;
            m_larder = ward != null ? ward.Larder : null;
            m_character = GetComponent<Character>();
        }

        private void Update()
        {
            float scale = BlueCollarTrollsPlugin.RepScale.Value;
            // Rescales only when the scale is off by more than 0.01, so the transform is not
            // rewritten every frame.
            if (Mathf.Abs(transform.localScale.x - scale) > 0.01f)
            {
                transform.localScale = Vector3.one * scale;
            }
            if (m_character != null)
            {
                // A zero move direction every frame keeps the rep's character standing in place.
                m_character.SetMoveDir(Vector3.zero);
            }
            if (m_ward != null)
            {
                m_ward.UpdateRepTransform();
            }
            m_complaintTimer -= Time.deltaTime;
            EarlLines.Consider(this);
        }

        /// <summary>
        /// Registration follows the enabled state, so EarlLines only tracks reps that are active.
        /// </summary>
        private void OnEnable() { EarlLines.Register(this); }
        private void OnDisable() { EarlLines.Unregister(this); }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            // Held use is ignored, so keeping the key down does not reopen the dialog.
            if (hold)
            {
                return false;
            }
            if (m_larder == null && m_ward != null)
            {
                m_larder = m_ward.Larder;
            }
            // Shift+E goes straight to the ward's own dues chest, bypassing the dialog.
            if (CharacterInteractionPatch.ShiftHeld())
            {
                if (m_larder == null)
                {
                    return false;
                }
                try
                {
                    // The larder is opened as a plain use. A throw is logged once and reported as
                    // a failed interaction.
                    return m_larder.Interact(human, false, false);
                }
                catch (Exception ex)
                {
                    if (!m_loggedOpenFail)
                    {
                        m_loggedOpenFail = true;
                        Jotunn.Logger.LogWarning("[Blue Collar Trolls] union rep could not open the dues box: " + ex.Message);
                    }
                }
                return false;
            }
            // Without Shift, the dialog for this ward opens and Earl plays. Without a ward, the
            // interaction fails.
            if (m_ward != null)
            {
                UnionGui.Instance?.OpenWard(m_ward);
                m_ward.PlayEarl();
                return true;
            }
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverName()
        {
            return DefaultHover;
        }

        public string GetHoverText()
        {
            // Hover text is requested repeatedly, but a new line is picked only after the timer
            // runs out. A player hovering for 20 s sees at most three different lines.
            if (m_complaintTimer <= 0f)
            {
                m_complaintTimer = ComplaintRefresh;
                m_complaint = PickComplaint();
            }
            return m_complaint + "\n" + HoverText;
        }

        public float GetHoverOffset()
        {
            // Falls back to 4 m when the config entry is not bound yet.
            return BlueCollarTrollsPlugin.EarlInteractExtra?.Value ?? 4f;
        }

        // Status-aware one-liners, so walking up to the ward tells you the platform, not a constant.
        private string PickComplaint()
        {
            // A rep without a ward reads status 0 and kind 0, so it gets the on-break lines.
            int status = m_ward != null ? m_ward.HudStatus : 0;
            int kind = m_ward != null ? m_ward.KindIndex : 0;
            var options = new List<string>();
            // Status 2 gives the unfed lines, status 1 the working lines, status 3 the no-tool
            // lines, and any other value the on-break lines. Only the kinds listed in each switch
            // get a kind-specific line.
            if (status == 2)
            {
                switch ((TrolwardKind)kind)
                {
                    case TrolwardKind.Lumber: options.Add("Dues are in arrears. The boys are sharpening axes and staring. Morale."); break;
                    case TrolwardKind.Mining: options.Add("No food, no pick-ups. That's the whole platform."); break;
                    case TrolwardKind.Farming: options.Add("The harvest crew walked off the plot. Sickle down, breakfast first."); break;
                    case TrolwardKind.Sorting: options.Add("The walkout is total, inventory frozen mid-sort. You didn't feed them, so that's on you."); break;
                    case TrolwardKind.Defense: options.Add("They're picketing the gate. The wolves are watching. This is leverage."); break;
                }
                options.Add("Management has 24 hours. The boys know where the pantry is.");
                options.Add("The larder's empty and somebody is going to hear about it.");
            }
            else if (status == 1)
            {
                switch ((TrolwardKind)kind)
                {
                    case TrolwardKind.Lumber: options.Add("Clear-cut green-lit. The boys still grumble the axe budget's frozen."); break;
                    case TrolwardKind.Mining: options.Add("The quarry crew filed a grievance about dust in the lunch pails."); break;
                    case TrolwardKind.Farming: options.Add("The crop union is demanding rubber boots and a ladder they refuse to climb."); break;
                    case TrolwardKind.Sorting: options.Add("Somebody keeps finding cheese where cheese doesn't belong. Hazard pay."); break;
                    case TrolwardKind.Defense: options.Add("Night shift again. The boys want a hot-meal allowance at sunrise."); break;
                }
                options.Add("Dues received. The boys are back on the clock.");
                options.Add("Contract's satisfied. For now. We'll see about the weekend.");
            }
            else if (status == 3)
            {
                switch ((TrolwardKind)kind)
                {
                    case TrolwardKind.Lumber: options.Add("No axe on the ledger. The crew can't cut a thing until management signs one over."); break;
                    case TrolwardKind.Mining: options.Add("The crew's got no pickaxe. You don't mine a rock with a spoon, brother."); break;
                    case TrolwardKind.Defense: options.Add("Equipment's still the club. A better one in the box would raise morale. Funny how that works."); break;
                }
                options.Add("Equipment's on paper only. No tool, no work. Talk to the box.");
                options.Add("The boys are clocked in and standing around. With no gear, that's a field trip.");
            }
            else
            {
                switch ((TrolwardKind)kind)
                {
                    case TrolwardKind.Lumber: options.Add("They're leaning on their sticks. Classic."); break;
                    case TrolwardKind.Mining: options.Add("Break time. The pickaxes stay where they dropped them."); break;
                    case TrolwardKind.Farming: options.Add("On break. The crops aren't going anywhere, apparently."); break;
                    case TrolwardKind.Sorting: options.Add("On break. The cheese is safe. This time."); break;
                    case TrolwardKind.Defense: options.Add("The boys are on break. Union rules. The gate is still watched."); break;
                }
                options.Add("The boys are on break. Union rules.");
            }
            if (options.Count == 0)
            {
                return "The boys sent a delegate.";
            }
            // Random.Range with integers excludes the maximum, so every index from 0 to Count − 1
            // can be chosen.
            return options[UnityEngine.Random.Range(0, options.Count)];
        }
    }
}
