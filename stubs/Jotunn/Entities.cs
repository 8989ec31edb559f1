// Stand-in for Jotunn's custom item and piece wrappers (Jotunn not available here).
// The fixReference flag resolves Jotunn's mock references; the stand-in has none.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            itemConfig?.Apply(ItemDrop);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig?.PieceTable;
            Category = pieceConfig?.Category;
            pieceConfig?.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }
    }
}
