using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// One slot: a tree sapling planted in the middle of the soil.
    /// </summary>
    public class TreeBed : FarmPlot
    {
        public override string DefaultName => "Tree Plot";

        protected override void CalculateSlotOffsets()
        {
            // Cleared first so a repeated calculation does not stack a second slot.
            m_slotOffsets.Clear();
            // Exactly in the middle, at the measured soil surface height.
            m_slotOffsets.Add(new Vector3(0f, MeasureSoilSurfaceY(), 0f));
        }
    }
}
