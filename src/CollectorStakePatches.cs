/*
 * Harmony patches make a sign that also has a CollectorStake component show the stake's hover text
 * and name instead of its own. A third patch has the stake drop its linked chest just before its
 * network view is destroyed.
 */
using HarmonyLib;
using UnityEngine;

namespace BlueCollarTrolls
{
    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    internal static class CollectorStakeHoverTextPatch
    {
        /// <summary>
        /// Runs after the vanilla method, so the sign's own text is replaced only when a stake is
        /// present.
        /// </summary>
        private static void Postfix(Sign __instance, ref string __result)
        {
            var stake = __instance != null ? __instance.GetComponent<CollectorStake>() : null;
            if (stake != null) __result = stake.HoverText();
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverName))]
    internal static class CollectorStakeHoverNamePatch
    {
        private static void Postfix(Sign __instance, ref string __result)
        {
            var stake = __instance != null ? __instance.GetComponent<CollectorStake>() : null;
            if (stake != null) __result = stake.DisplayName;
        }
    }

    // Survival removal clears link on destroy.
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Destroy))]
    internal static class CollectorStakeRemovePatch
    {
        /// <summary>
        /// As a prefix this runs while the stake is still intact; a view without a stake passes
        /// through unchanged.
        /// </summary>
        private static void Prefix(ZNetView __instance)
        {
            if (__instance == null) return;
            var stake = __instance.GetComponent<CollectorStake>();
            if (stake != null) stake.RemoveLinkedChest();
        }
    }
}
