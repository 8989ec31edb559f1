// Stand-in for Jotunn's PieceManager (Jotunn not available here): custom pieces, the game's
// piece tables (found by table or tool item name), custom categories and their labels.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        private readonly List<CustomPiece> m_pieces = new();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new();
        private readonly HashSet<PieceTable> m_tables = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null
                || m_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (Main.GameUp) Register(customPiece);
            return true;
        }

        // By the table's own name ("_HammerPieceTable") or by the tool item carrying it ("Hammer").
        public PieceTable GetPieceTable(string name)
        {
            if (ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name)) return table;
            }
            return null;
        }

        // A vanilla name gives its category; a new name gets the next value past the vanilla ones.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && Enum.IsDefined(vanilla)) return vanilla;
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                category = (Piece.PieceCategory)((int)Enum.GetValues<Piece.PieceCategory>().Max() + 1 + m_categories.Count);
                m_categories[name] = category;
            }
            return category;
        }

        public bool RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            PieceTable table = GetPieceTable(pieceTable);
            if (piece == null || table == null) return false;
            if (!string.IsNullOrEmpty(category)) piece.m_category = AddPieceCategory(category);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            m_tables.Add(table);
            RefreshCategories();
            return true;
        }

        // Re-reads each table's categories and their labels from the pieces it holds.
        private void RefreshCategories()
        {
            foreach (PieceTable table in m_tables)
            {
                if (table == null) continue;
                table.m_categories = table.m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>())
                    .Where(p => p != null).Select(p => p.m_category).Distinct().OrderBy(c => c).ToList();
                table.m_categoryLabels = table.m_categories
                    .Select(c => m_categories.FirstOrDefault(kv => kv.Value == c).Key ?? c.ToString()).ToList();
            }
        }

        private bool Register(CustomPiece piece) => RegisterPieceInPieceTable(piece.PiecePrefab, piece.PieceTable, piece.Category);

        internal int RegisterAll() => m_pieces.Count(p => p.PiecePrefab != null && Register(p));

        internal static void PiecesRegistered() => Main.SafeInvoke(OnPiecesRegistered, nameof(OnPiecesRegistered));
    }
}
