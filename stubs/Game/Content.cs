// Stand-in for the game's content and catalogs (RoR2): a handful of items with their English names,
// pickups, unlockables, scenes, the Elder Lemurian masters with their band drop tables, drop tables with
// the replacement that plug-ins register, the run's xoroshiro128+ generator, and the game's load.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    /// <summary>
    /// Only three tiers exist here; the game's ItemTier also has others, such as Lunar, Boss and
    /// NoTier.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3 }

    public class ItemDef : ScriptableObject
    {
        public ItemTier tier;
        public bool hidden;
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public UnlockableDef unlockableDef;
        /// <summary>
        /// An expansion name as a plain string here, where the game's ItemDef holds an
        /// ExpansionDef.
        /// </summary>
        internal string requiredExpansion;
    }

    public class UnlockableDef : ScriptableObject { }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef FireRing, IceRing, ScrapGreen;
        }
    }

    public static class ItemCatalog
    {
        public static ItemDef[] allItemDefs { get; internal set; } = new ItemDef[0];
        /// Raised by the game's load before the catalogs are built, so that plug-ins can add items.
        public static event Action<List<ItemDef>> collectItems;
        internal static void Build(List<ItemDef> items)
        {
            collectItems?.Invoke(items);
            collectItems = null;
            for (int i = 0; i < items.Count; i++) items[i].itemIndex = (ItemIndex)i;
            allItemDefs = items.ToArray();
        }
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < allItemDefs.Length ? allItemDefs[(int)itemIndex] : null;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class UnlockableCatalog
    {
        internal static readonly Dictionary<string, UnlockableDef> defs = new Dictionary<string, UnlockableDef>();
        public static UnlockableDef GetUnlockableDef(string name) => name != null && defs.TryGetValue(name, out var def) ? def : null;
    }

    public static class SceneCatalog
    {
        internal static readonly Dictionary<string, SceneDef> scenes = new Dictionary<string, SceneDef>();
        public static SceneDef mostRecentSceneDef { get; internal set; }
    }

    public static class MasterCatalog
    {
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        public static GameObject FindMasterPrefab(string name) => name != null && prefabs.TryGetValue(name, out var prefab) ? prefab : null;
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) => this.value = value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => $"PickupIndex({value})";
    }

    public class PickupDef
    {
        public ItemIndex itemIndex;
        public string nameToken, internalName;
    }

    /// One pickup per item, at the item's own index.
    public static class PickupCatalog
    {
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) ? new PickupIndex((int)itemIndex) : PickupIndex.none;
        internal static PickupIndex FindPickupIndex(string internalName) =>
            ItemCatalog.allItemDefs.Select(item => FindPickupIndex(item.itemIndex)).Where(pickup => GetPickupDef(pickup).internalName == internalName).DefaultIfEmpty(PickupIndex.none).First();
        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            var item = ItemCatalog.GetItemDef((ItemIndex)pickupIndex.value);
            return item ? new PickupDef { itemIndex = item.itemIndex, nameToken = item.nameToken, internalName = "ItemIndex." + item.name } : null;
        }
    }

    [Serializable]
    public struct SerializablePickupIndex
    {
        public string pickupName;
        public static implicit operator PickupIndex(SerializablePickupIndex pickup) => PickupCatalog.FindPickupIndex(pickup.pickupName);
    }

    public struct UniquePickup
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) => this.pickupIndex = pickupIndex;
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        /// The replacements that plug-ins register; each may turn a replaceable pickup into another.
        public static readonly List<Func<UniquePickup, Xoroshiro128Plus, UniquePickup>> pickupReplacements = new List<Func<UniquePickup, Xoroshiro128Plus, UniquePickup>>();
        public bool canDropBeReplaced = true;

        public abstract int GetPickupCount();
        public abstract UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng);
        public abstract void GenerateDistinctPickupsPreReplacement(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng);

        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => Replace(GeneratePickupPreReplacement(rng), rng);
        public void GenerateDistinctPickups(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng)
        {
            int start = dest.Count;
            GenerateDistinctPickupsPreReplacement(dest, desiredCount, rng);
            for (int i = start; i < dest.Count; i++) dest[i] = Replace(dest[i], rng);
        }

        UniquePickup Replace(UniquePickup pickup, Xoroshiro128Plus rng)
        {
            if (canDropBeReplaced && pickup.pickupIndex != PickupIndex.none)
                foreach (var replace in pickupReplacements) pickup = replace(pickup, rng);
            return pickup;
        }
    }

    /// The guardians' band tables: always the one pickup.
    sealed class SinglePickupDropTable : PickupDropTable
    {
        internal PickupIndex pickup;
        public override int GetPickupCount() => 1;
        public override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng) => new UniquePickup(pickup);
        public override void GenerateDistinctPickupsPreReplacement(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng)
        {
            if (desiredCount > 0) dest.Add(new UniquePickup(pickup));
        }
    }

    /// xoroshiro128+, its state seeded from the ulong through splitmix64.
    public class Xoroshiro128Plus
    {
        ulong _s0, _s1;

        public Xoroshiro128Plus(ulong seed)
        {
            _s0 = SplitMix(ref seed);
            _s1 = SplitMix(ref seed);
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ z >> 27) * 0x94D049BB133111EBUL;
            return z ^ z >> 31;
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = _s0, s1 = _s1, result = s0 + s1;
                s1 ^= s0;
                _s0 = (s0 << 24 | s0 >> 40) ^ s1 ^ s1 << 16;
                _s1 = s1 << 37 | s1 >> 27;
                return result;
            }
        }

        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    public static class RoR2Application
    {
        public static bool loadFinished { get; private set; }

        /// The game's start: the plug-ins' Awake and first frame, the game's content with what the
        /// plug-ins add, the catalogs, then loadFinished and frames until every Start has run.
        public static void Load(params string[] pluginPaths)
        {
            Quit();
            ModSettingsManager.mods.Clear();
            PickupDropTable.pickupReplacements.Clear();
            var assemblies = Chainloader.Load(pluginPaths);
            Engine.Frame();
            BuildContent();
            assemblies.Add(typeof(RoR2Application).Assembly);
            Console.Register(assemblies);
            new GameObject("NetworkUser").AddComponent<NetworkUser>();
            loadFinished = true;
            Engine.RunFrames();
        }

        /// Destroys every scene object, the plug-ins' among them.
        public static void Quit()
        {
            Engine.DestroyScene();
            loadFinished = false;
        }

        static void BuildContent()
        {
            Language.strings.Clear();
            UnlockableCatalog.defs.Clear();
            var rings = UnlockableCatalog.defs["Items.ElementalRings"] = ScriptableObject.CreateInstance<UnlockableDef>();
            rings.name = "Items.ElementalRings";
            var items = new List<ItemDef>();
            ItemDef Item(string name, string english, ItemTier tier, bool hidden = false)
            {
                var item = ScriptableObject.CreateInstance<ItemDef>();
                item.name = name;
                item.tier = tier;
                item.hidden = hidden;
                item.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
                Language.strings[item.nameToken] = english;
                items.Add(item);
                return item;
            }
            Item("Syringe", "Soldier's Syringe", ItemTier.Tier1);
            Item("Hoof", "Paul's Goat Hoof", ItemTier.Tier1);
            Item("Behemoth", "Brilliant Behemoth", ItemTier.Tier3);
            Item("Missile", "AtG Missile Mk. 1", ItemTier.Tier2);
            Item("Feather", "Hopoo Feather", ItemTier.Tier2);
            Item("ChainLightning", "Ukulele", ItemTier.Tier2);
            Item("Seed", "Leeching Seed", ItemTier.Tier2);
            Item("SprintOutOfCombat", "Red Whip", ItemTier.Tier2);
            (RoR2Content.Items.FireRing = Item("FireRing", "Kjaro's Band", ItemTier.Tier2)).unlockableDef = rings;
            (RoR2Content.Items.IceRing = Item("IceRing", "Runald's Band", ItemTier.Tier2)).unlockableDef = rings;
            Item("RegeneratingScrap", "Regenerating Scrap", ItemTier.Tier2).requiredExpansion = "DLC1";
            RoR2Content.Items.ScrapGreen = Item("ScrapGreen", "Item Scrap, Green", ItemTier.Tier2);
            Item("ScrapGreenSuppressed", "Strange Scrap, Green", ItemTier.Tier2);
            Item("HiddenGreenHelper", "Hidden Green Helper", ItemTier.Tier2, true);
            ItemCatalog.Build(items);

            SceneCatalog.scenes.Clear();
            SceneCatalog.mostRecentSceneDef = null;
            foreach (var sceneName in new[] { "golemplains", "goolake" })
            {
                var scene = SceneCatalog.scenes[sceneName] = ScriptableObject.CreateInstance<SceneDef>();
                scene.name = scene.baseSceneName = sceneName;
            }

            var body = new GameObject("LemurianBruiserBody", true);
            body.AddComponent<CharacterBody>();
            body.AddComponent<HealthComponent>();
            MasterCatalog.prefabs.Clear();
            Addressables.assets.Clear();
            GameObject Master(string name, string table, ItemDef band)
            {
                var master = MasterCatalog.prefabs[name] = new GameObject(name, true);
                master.AddComponent<CharacterMaster>().bodyPrefab = body;
                master.AddComponent<BaseAI>();
                var drop = master.AddComponent<MasterDropDroplet>();
                if (band is null) return master;
                var bandTable = ScriptableObject.CreateInstance<SinglePickupDropTable>();
                bandTable.name = table;
                bandTable.pickup = PickupCatalog.FindPickupIndex(band.itemIndex);
                drop.dropTables = new PickupDropTable[] { bandTable };
                return master;
            }
            // The native guardian masters are addressable assets under their GUIDs.
            Addressables.assets["2ea73dc7dd4e1fc4b8a127f7fcf4f193"] = Master("LemurianBruiserMasterFire", "dtFireRing", RoR2Content.Items.FireRing);
            Addressables.assets["59807e19f1b695749b9846a2d4770da4"] = Master("LemurianBruiserMasterIce", "dtIceRing", RoR2Content.Items.IceRing);
            Master("LemurianBruiserMaster", null, null);
        }
    }
}
