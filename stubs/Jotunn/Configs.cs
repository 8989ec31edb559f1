// Stand-in for Jotunn's item and piece configs (Jotunn not available here).
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// Only the name and description are applied here; Jotunn's ItemConfig also carries recipe,
    /// crafting station and requirement settings.
    /// </summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;

        internal void Apply(ItemDrop drop)
        {
            if (drop == null) return;
            if (Name != null) drop.m_itemData.m_shared.m_name = Name;
            if (Description != null) drop.m_itemData.m_shared.m_description = Description;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }

        internal void Apply(Piece piece)
        {
            if (piece == null) return;
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            piece.m_enabled = Enabled;
            if (Icon != null) piece.m_icon = Icon;
            if (!string.IsNullOrEmpty(Category)) piece.m_category = PieceManager.Instance.AddPieceCategory(Category);
        }
    }
}
