// Stand-in for the trinket and binding framework mod (no package serves it): written from its callers only.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    public static class TrinketRegistry
    {
        public class Entry
        {
            public string id;
            public float extraMultiplier;
            public Trinket trinket;
            public Func<List<Item>> itemFactory;
        }

        internal static readonly List<Entry> Entries = new List<Entry>();

        // Creates the game trinket for a binding; the plug-in below offers it in the picker.
        public static void RegisterBinding(string id, string title, string description, string flavor, int cost,
            float extraMultiplier, float extraValue, Sprite icon, Func<List<Item>> itemFactory, object extra, int order)
        {
            if (string.IsNullOrEmpty(id) || FindEntry(id) != null)
            {
                throw new ArgumentException("binding id missing or taken: " + id);
            }
            Trinket trinket = ScriptableObject.CreateInstance<Trinket>();
            trinket.name = id;
            trinket.title = title;
            trinket.description = description;
            trinket.icon = icon;
            trinket.isBinding = true;
            Entries.Add(new Entry { id = id, extraMultiplier = extraMultiplier, trinket = trinket, itemFactory = itemFactory });
        }

        public static Entry FindEntry(string id)
        {
            return Entries.Find(e => e.id == id);
        }

        public static Entry FindEntryForTrinket(Trinket trinket)
        {
            return trinket == null ? null : Entries.Find(e => e.trinket == trinket);
        }
    }

    // Offers the registered bindings in every picker and hands each chosen binding's items to a new player.
    [BepInPlugin("com.cicismods.trinketandbindingframework", "Trinket and Binding Framework", "1.0.0")]
    public class FrameworkPlugin : BaseUnityPlugin
    {
        private ENT_Player _served;
        private readonly List<Trinket> _chosen = new List<Trinket>();

        private void Update()
        {
            UI_TrinketPicker[] pickers = UnityEngine.Object.FindObjectsOfType<UI_TrinketPicker>();
            foreach (UI_TrinketPicker picker in pickers)
            {
                foreach (TrinketRegistry.Entry e in TrinketRegistry.Entries)
                {
                    if (!picker.trinkets.Contains(e.trinket)) picker.trinkets.Add(e.trinket);
                }
                _chosen.Clear();
                _chosen.AddRange(picker.selectedTrinkets);
            }
            // The selection made in the menu lasts into the run that follows it.
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null || player == _served) return;
            _served = player;
            Inventory inventory = ENT_Player.GetInventory();
            foreach (Trinket chosen in _chosen)
            {
                TrinketRegistry.Entry e = TrinketRegistry.FindEntryForTrinket(chosen);
                List<Item> items = e == null || e.itemFactory == null ? null : e.itemFactory();
                if (items == null || inventory == null) continue;
                foreach (Item item in items) inventory.AddItemToInventoryCenter(item);
                Logger.LogInfo("Granted " + items.Count + " item(s) for " + e.id + ".");
            }
        }
    }
}
