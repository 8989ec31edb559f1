namespace BlueCollarTrolls
{
    /// <summary>
    /// Raised Garden Bed for short-cycle berry, mushroom, and flora plant selections.
    /// </summary>
    public class GardenBed : FarmPlot
    {
        /// <summary>
        /// Overrides the inherited default so this plot type shows its own name.
        /// </summary>
        public override string DefaultName => "Garden Bed";
    }
}
