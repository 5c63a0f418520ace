// Stand-in for the optional Quality plug-in (GUID com.Gorakh.ItemQualities): four quality variants of every
// non-hidden green, added before the catalogs are built, its General / Global Quality Chance setting, and
// its roll, registered as the game's replacement, that upgrades a replaceable drop to a random tier.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace ItemQualities
{
    public enum QualityTier { None, Uncommon, Rare, Epic, Legendary }

    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "0.6.2")]
    public sealed class ItemQualitiesPlugin : BaseUnityPlugin
    {
        ConfigEntry<float> _chance;

        void Awake()
        {
            _chance = Config.Bind("General", "Global Quality Chance", 10f, "Percent chance that a replaceable drop becomes a random quality tier.");
            ItemCatalog.collectItems += QualityCatalog.AddVariants;
            PickupDropTable.pickupReplacements.Add(Roll);
        }

        UniquePickup Roll(UniquePickup pickup, Xoroshiro128Plus rng)
        {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || rng.RangeInt(0, 10000) >= _chance.Value * 100f) return pickup;
            var variant = QualityCatalog.GetItemIndexOfQuality(def.itemIndex, (QualityTier)rng.RangeInt(1, 5));
            return variant == ItemIndex.None ? pickup : new UniquePickup(PickupCatalog.FindPickupIndex(variant));
        }
    }

    public static class QualityCatalog
    {
        static readonly Dictionary<ItemDef, QualityTier> _tiers = new Dictionary<ItemDef, QualityTier>();
        static readonly Dictionary<ItemDef, ItemDef[]> _variants = new Dictionary<ItemDef, ItemDef[]>();

        internal static void AddVariants(List<ItemDef> items)
        {
            _tiers.Clear();
            _variants.Clear();
            foreach (var item in items.Where(item => item.tier == ItemTier.Tier2 && !item.hidden).ToList())
                _variants[item] = new[] { QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary }.Select(tier =>
                {
                    var variant = ScriptableObject.CreateInstance<ItemDef>();
                    variant.name = item.name + tier;
                    variant.tier = ItemTier.Tier2;
                    variant.nameToken = item.nameToken;
                    _tiers[variant] = tier;
                    items.Add(variant);
                    return variant;
                }).ToArray();
        }

        public static QualityTier GetQualityTier(ItemIndex itemIndex) =>
            ItemCatalog.GetItemDef(itemIndex) is var item && item && _tiers.TryGetValue(item, out var tier) ? tier : QualityTier.None;

        public static ItemIndex GetItemIndexOfQuality(ItemIndex itemIndex, QualityTier quality)
        {
            if (quality == QualityTier.None) return itemIndex;
            var item = ItemCatalog.GetItemDef(itemIndex);
            return item && _variants.TryGetValue(item, out var variants) ? variants[(int)quality - 1].itemIndex : ItemIndex.None;
        }
    }
}

namespace ItemQualities.Utilities.Extensions
{
    public static class RuleExtensions
    {
        public static bool IsPickupRuleEnabled(this RuleBook ruleBook, PickupIndex pickupIndex)
        {
            var def = PickupCatalog.GetPickupDef(pickupIndex);
            return def != null && ruleBook.IsItemEnabled(def.itemIndex);
        }
    }
}
