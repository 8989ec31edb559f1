/*
 * Harmony patches take over the player's use of objects that carry a Trolward. Plain use on a hall
 * chest, ward or crafting station opens the union window, and Shift+use lets one chest open. That
 * chest is tracked by a short-lived allowance in static fields: AllowChest sets it, and
 * TickChestAllow has to be polled to clear it. Until it is cleared, the RPC_OpenRespons prefix
 * blocks the contents of every other hall chest. Hover text, name and offset are replaced for
 * these objects and for characters with a TrolwardRep or TrollWorkerInteract, and while the union
 * window is open player input is cut off.
 */
using HarmonyLib;
using UnityEngine;

namespace BlueCollarTrolls;

// Everything a player does TO a troll union piece lives here. Plain [E] on a
// hall chest, ward or crafting station talks to the union. Shift+[E] opens
// the dues chest. Troll reps and workers supply their own hover text.
[HarmonyPatch]
public static class CharacterInteractionPatch
{
    /// <summary>While set, hall chests open through the vanilla Container.Interact.</summary>
    public static bool s_bypassContainerPatch;

    // The one hall chest that may open right now.
    private static Container s_chestAllowed;
    /// <summary>
    /// Set once InventoryGui is seen visible after AllowChest, so the allowance ends when that
    /// window next closes.
    /// </summary>
    private static bool s_sawChestOpen;            // it actually became visible once
    /// <summary>
    /// Absolute Time.time deadline. If the chest window never shows, the allowance is still dropped
    /// after this.
    /// </summary>
    private static float s_chestAllowUntil;        // grace lapse if it never opens

    /// <summary>
    /// Checks both shift keys through the legacy Input API.
    /// </summary>
    internal static bool ShiftHeld() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    // Shift+E lets this one hall chest open for a short grace window.
    internal static void AllowChest(Container container)
    {
        // Replaces any earlier allowance, so only the newest chest is allowed. Resetting the seen
        // flag makes the new window be tracked from scratch.
        s_chestAllowed = container;
        s_sawChestOpen = false;
        // Four-second grace: called at time 100, the chest stays allowed until 104 unless the
        // inventory shows first.
        s_chestAllowUntil = Time.time + 4f;
    }

    // cleared once InventoryGui hides after showing, or after the grace lapse.
    internal static void TickChestAllow()
    {
        if (s_chestAllowed == null)
        {
            return;
        }

        bool visible = false;
        // Any exception from the GUI query is treated as not visible.
        try { visible = InventoryGui.instance != null && InventoryGui.IsVisible(); }
        catch { }

        if (visible)
        {
            // Returning while the inventory is visible means the grace deadline cannot end the
            // allowance while the chest is actually open.
            s_sawChestOpen = true;
            return;
        }

        // Clears on close-after-show or on timeout. The bypass flag is reset here as well.
        if (s_sawChestOpen || Time.time > s_chestAllowUntil)
        {
            s_chestAllowed = null;
            s_sawChestOpen = false;
            s_bypassContainerPatch = false;
        }
    }

    private static bool IsHallContainer(Container container, out Trolward ward)
    {
        return TryWard(container, out ward);
    }

    private static bool TryWard(UnityEngine.Component source, out Trolward ward)
    {
        // A crew seat ward is redirected to its CrewHall. If that is null, the method reports no
        // ward.
        ward = source != null ? source.GetComponent<Trolward>() : null;
        if (ward != null && ward.IsCrewSeat)
            ward = ward.CrewHall;
        return ward != null;
    }

    // Plain Use talks to the union.
    private static void Talk(Trolward ward)
    {
        UnionGui.Instance?.OpenWard(ward);
        ward.PlayEarl();
    }

    private const string UnionHoverText =
        "[<color=yellow><b>$KEY_Use</b></color>] Talk to the union\n[<color=yellow><b>Shift+$KEY_Use</b></color>] Dues chest";

    private const string UnionHoverName = "Troll Union";

    private static float HoverOffset() =>
        BlueCollarTrollsPlugin.EarlInteractExtra != null ? BlueCollarTrollsPlugin.EarlInteractExtra.Value : 4f;

    [HarmonyPatch(typeof(Container), "Interact")]
    [HarmonyPrefix]
    public static bool Container_Interact_Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        // Containers without a ward fall through to vanilla untouched.
        if (!IsHallContainer(__instance, out Trolward ward))
            return true;
        // The allowed chest, or any chest while the bypass is set, opens through the vanilla
        // Interact.
        if (s_bypassContainerPatch || s_chestAllowed == __instance)
            return true;
        // Held-key repeats are consumed with a false result, so holding the key does nothing
        // further.
        if (hold)
        {
            __result = false;
            return false;
        }
        if (ShiftHeld())
        {
            // Sets the allowance and then lets vanilla open the chest in this same call.
            AllowChest(__instance);
            return true;
        }
        Talk(ward);
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(PrivateArea), "Interact")]
    [HarmonyPrefix]
    public static bool PrivateArea_Interact_Prefix(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
    {
        if (!TryWard(__instance, out Trolward ward))
            return true;
        if (hold)
        {
            __result = false;
            return false;
        }
        if (ShiftHeld())
        {
            // The ward's Larder is preferred. Otherwise a Container on the same object is used,
            // and if there is neither, nothing happens.
            Container chest = ward.Larder != null ? ward.Larder : __instance.GetComponent<Container>();
            if (chest == null)
            {
                __result = false;
                return false;
            }
            // AllowChest has to come before chest.Interact, so the Container prefix sees this
            // chest as allowed and passes it to vanilla instead of opening the union window.
            AllowChest(chest);
            __result = chest.Interact(human, false, false);
            return false;
        }
        Talk(ward);
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
    [HarmonyPrefix]
    public static bool PrivateArea_GetHoverText_Prefix(PrivateArea __instance, ref string __result)
    {
        // Only ward-backed areas get the union prompt. Others keep their vanilla text.
        if (!TryWard(__instance, out _))
            return true;
        __result = UnionHoverText;
        return false;
    }

    [HarmonyPatch(typeof(PrivateArea), "GetHoverName")]
    [HarmonyPrefix]
    public static bool PrivateArea_GetHoverName_Prefix(PrivateArea __instance, ref string __result)
    {
        if (!TryWard(__instance, out _))
            return true;
        __result = UnionHoverName;
        return false;
    }

    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    [HarmonyPrefix]
    public static bool CraftingStation_Interact_Prefix(CraftingStation __instance, Humanoid user, bool repeat, ref bool __result)
    {
        if (!TryWard(__instance, out Trolward ward))
            return true;
        // Repeat interactions are swallowed here the same way held use is on the ward.
        if (repeat)
        {
            __result = false;
            return false;
        }
        if (ShiftHeld())
        {
            Container chest = ward.Larder != null ? ward.Larder : __instance.GetComponent<Container>();
            if (chest == null)
            {
                __result = false;
                return false;
            }
            AllowChest(chest);
            __result = chest.Interact(user, false, false);
            return false;
        }
        Talk(ward);
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    [HarmonyPrefix]
    public static bool CraftingStation_GetHoverText_Prefix(CraftingStation __instance, ref string __result)
    {
        if (!TryWard(__instance, out _))
            return true;
        __result = UnionHoverText;
        return false;
    }

    [HarmonyPatch(typeof(CraftingStation), "GetHoverName")]
    [HarmonyPrefix]
    public static bool CraftingStation_GetHoverName_Prefix(CraftingStation __instance, ref string __result)
    {
        if (!TryWard(__instance, out _))
            return true;
        __result = UnionHoverName;
        return false;
    }

    [HarmonyPatch(typeof(CraftingStation), "GetHoverOffset")]
    [HarmonyPrefix]
    public static bool CraftingStation_GetHoverOffset_Prefix(CraftingStation __instance, ref float __result)
    {
        if (!TryWard(__instance, out _))
            return true;
        __result = HoverOffset();
        return false;
    }

    [HarmonyPatch(typeof(PrivateArea), "GetHoverOffset")]
    [HarmonyPrefix]
    public static bool PrivateArea_GetHoverOffset_Prefix(PrivateArea __instance, ref float __result)
    {
        if (!TryWard(__instance, out _))
            return true;
        __result = HoverOffset();
        return false;
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    [HarmonyPrefix]
    public static bool Container_GetHoverText_Prefix(Container __instance, ref string __result)
    {
        // Only a Trolward directly on the container counts here. The result is the same Talk/Dues
        // prompt used for wards and stations.
        if (__instance.GetComponent<Trolward>() == null)
            return true;
        __result = UnionHoverText;
        return false;
    }

    [HarmonyPatch(typeof(Container), "GetHoverOffset")]
    [HarmonyPrefix]
    public static bool Container_GetHoverOffset_Prefix(Container __instance, ref float __result)
    {
        if (__instance.GetComponent<Trolward>() == null)
            return true;
        __result = HoverOffset();
        return false;
    }

    [HarmonyPatch(typeof(Container), "GetHoverName")]
    [HarmonyPrefix]
    public static bool Container_GetHoverName_Prefix(Container __instance, ref string __result)
    {
        if (__instance.GetComponent<Trolward>() == null)
            return true;
        __result = UnionHoverName;
        return false;
    }

    [HarmonyPatch(typeof(Character), "GetHoverText")]
    [HarmonyPrefix]
    public static bool Character_GetHoverText_Prefix(Character __instance, ref string __result)
    {
        // A TrolwardRep takes precedence over a TrollWorkerInteract when a character has both. A
        // character with neither keeps vanilla behaviour.
        if (__instance == null)
            return true;
        TrolwardRep rep = __instance.GetComponent<TrolwardRep>();
        if (rep != null)
        {
            __result = rep.GetHoverText();
            return false;
        }
        TrollWorkerInteract worker = __instance.GetComponent<TrollWorkerInteract>();
        if (worker != null)
        {
            __result = worker.GetHoverText();
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    [HarmonyPrefix]
    public static bool Character_GetHoverName_Prefix(Character __instance, ref string __result)
    {
        if (__instance == null)
            return true;
        TrolwardRep rep = __instance.GetComponent<TrolwardRep>();
        if (rep != null)
        {
            __result = rep.GetHoverName();
            return false;
        }
        TrollWorkerInteract worker = __instance.GetComponent<TrollWorkerInteract>();
        if (worker != null)
        {
            __result = worker.GetHoverName();
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(Character), "GetHoverOffset")]
    [HarmonyPrefix]
    public static bool Character_GetHoverOffset_Prefix(Character __instance, ref float __result)
    {
        if (__instance == null)
            return true;
        TrolwardRep rep = __instance.GetComponent<TrolwardRep>();
        if (rep != null)
        {
            __result = rep.GetHoverOffset();
            return false;
        }
        TrollWorkerInteract worker = __instance.GetComponent<TrollWorkerInteract>();
        if (worker != null)
        {
            __result = worker.GetHoverOffset();
            return false;
        }
        return true;
    }

    // While the union window is open the player counts as being in a menu.
    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    [HarmonyPostfix]
    public static void InInventoryEtc_Postfix(ref bool __result)
    {
        // Only ever forces true, never clears a true result from vanilla.
        if (UnionGui.IsOpen)
            __result = true;
    }

    [HarmonyPatch(typeof(StoreGui), "IsVisible")]
    [HarmonyPostfix]
    public static void StoreGui_IsVisible_Postfix(ref bool __result)
    {
        // Any vanilla check of the trader window also reports open while the union window is up.
        if (UnionGui.IsOpen)
            __result = true;
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    [HarmonyPrefix]
    public static bool Player_TakeInput_Prefix(ref bool __result)
    {
        // Input is blocked both while the union window is open and while the HUD wants the cursor.
        // The PlayerController patch below mirrors this.
        if (UnionGui.IsOpen || BlueCollarHud.WantsCursor)
        {
            __result = false;
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    [HarmonyPrefix]
    public static bool PlayerController_TakeInput_Prefix(ref bool __result)
    {
        if (UnionGui.IsOpen || BlueCollarHud.WantsCursor)
        {
            __result = false;
            return false;
        }
        return true;
    }

    // A hall chest only shows its contents when it was opened on purpose.
    [HarmonyPatch(typeof(Container), "RPC_OpenRespons")]
    public static class ContainerOpenResponsePatch
    {
        /// <summary>
        /// Harmony skips this patch when the method is absent, instead of failing to patch.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Container), "RPC_OpenRespons") != null;
        }

        private static bool Prefix(Container __instance)
        {
            if (!IsHallContainer(__instance, out _))
                return true;
            // A hall chest's contents are shown only for the one allowed chest. Every other hall
            // chest response is dropped.
            return s_chestAllowed == __instance;
        }
    }
}
