namespace BlueCollarTrolls
{
    /// <summary>A ward's trade; the order is the kind index of BlueCollarTrollsPlugin.PrefabNames.</summary>
    public enum TrolwardKind { Lumber, Mining, Farming, Sorting, Defense, Gradener, Apiary }
}
