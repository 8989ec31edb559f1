using HarmonyLib;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Lets plants on a farm plot grow: any biome, no cultivated ground needed, no
    /// grow-space check, and (with greenhouses allowed) no roof check.
    /// </summary>
    [HarmonyPatch]
    public static class PlantBiomePatch
    {
        [HarmonyPatch(typeof(Plant), "UpdateHealth")]
        [HarmonyPrefix]
        public static void Plant_UpdateHealth_Prefix(Plant __instance)
        {
            // A plant on a plot (or any plant, when all biomes are allowed) gets every biome and
            // needs no cultivated ground, so the vanilla update right after does not wither it.
            UnityEngine.Vector3 pos = __instance.transform.position;
            // "On a plot" means within 0.85 × PlotSize of the plot's centre, a circle. PlotSize 4
            // gives a reach of 3.4.
            bool onPlot = false;
            for (int i = 0; i < FarmPlot.Instances.Count; i++)
            {
                FarmPlot plot = FarmPlot.Instances[i];
                if (plot == null) continue;
                float distSq = (plot.transform.position - pos).sqrMagnitude;
                float reach = plot.PlotSize * 0.85f;
                if (distSq <= reach * reach) { onPlot = true; break; }
            }
            if (onPlot || (BlueCollarTrollsPlugin.AllowAllBiomes != null && BlueCollarTrollsPlugin.AllowAllBiomes.Value))
            {
                // -1 has every bit set, so the plant matches every biome flag.
                __instance.m_biome = unchecked((Heightmap.Biome)(-1));
                __instance.m_needCultivatedGround = false;
            }
        }

        // With greenhouses allowed, a plant on a plot counts as having no roof over it.
        [HarmonyPatch(typeof(Plant), "HaveRoof")]
        [HarmonyPrefix]
        public static bool Plant_HaveRoof_Prefix(Plant __instance, ref bool __result)
        {
            if (BlueCollarTrollsPlugin.AllowGreenhouses == null || !BlueCollarTrollsPlugin.AllowGreenhouses.Value)
            {
                // Returning true lets the vanilla roof check run.
                return true;
            }

            UnityEngine.Vector3 pos = __instance.transform.position;
            for (int i = 0; i < FarmPlot.Instances.Count; i++)
            {
                FarmPlot plot = FarmPlot.Instances[i];
                if (plot == null) { continue; }
                float distSq = (plot.transform.position - pos).sqrMagnitude;
                float reach = plot.PlotSize * 0.85f;
                if (distSq <= reach * reach)
                {
                    __result = false;
                    // Returning false skips the vanilla method, so __result is the answer it gets.
                    return false;
                }
            }

            return true;
        }

        // A plant on a plot always has grow space.
        [HarmonyPatch(typeof(Plant), "HaveGrowSpace")]
        [HarmonyPrefix]
        public static bool Plant_HaveGrowSpace_Prefix(Plant __instance, ref bool __result)
        {
            UnityEngine.Vector3 pos = __instance.transform.position;
            for (int i = 0; i < FarmPlot.Instances.Count; i++)
            {
                FarmPlot plot = FarmPlot.Instances[i];
                if (plot == null) { continue; }
                float distSq = (plot.transform.position - pos).sqrMagnitude;
                float reach = plot.PlotSize * 0.85f;
                if (distSq <= reach * reach)
                {
                    __result = true;
                    // Skips the vanilla grow-space check for plants on a plot.
                    return false;
                }
            }

            return true;
        }
    }
}
