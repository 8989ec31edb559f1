// Stand-in for Jotunn's ItemManager and LocalizationManager (Jotunn not available here).
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> m_items = new();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemDrop == null || m_items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            m_items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (Main.GameUp) AddAllToObjectDB();
            return true;
        }

        internal int AddAllToObjectDB()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return 0;
            foreach (CustomItem item in m_items)
                if (item.ItemPrefab != null && !db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
            return m_items.Count;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private static readonly Regex s_token = new(@"\$(\w+)");
        private static readonly string[] s_kinds = { "item", "piece", "enemy", "npc" };

        // Each "$token" becomes plain English ("$item_wood" -> "Wood"); other text is kept.
        public string TryTranslate(string word) => word == null ? null : s_token.Replace(word, m => Readable(m.Groups[1].Value));

        /// <summary>
        /// No localization is looked up in this stub, unlike Jotunn, which translates through the
        /// game: the token's words are capitalized and a leading item, piece, enemy or npc is
        /// dropped, so "$piece_stone_wall" splits into piece, stone and wall and gives "Stone
        /// Wall".
        /// </summary>
        private static string Readable(string token)
        {
            string[] words = token.Split('_', System.StringSplitOptions.RemoveEmptyEntries);
            int skip = words.Length > 1 && s_kinds.Contains(words[0]) ? 1 : 0;
            return string.Join(" ", words.Skip(skip).Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }
    }
}
