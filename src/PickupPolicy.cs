/*
 * Holds the rules and helpers for rolling Tier 2 rewards from guardian drops. GreenDropTable draws
 * from a Choices list filled by other code, and it calls the plugin instance to check the rng and
 * report each roll. GreenPolicy decides which catalog entries qualify by tier, scrap, hidden
 * status and Quality variant, and QualityCompatibility reads the Quality plugin's tiers through
 * reflection. RewardRouting turns fixed reward pickups into table entries, and UnlockVisit merges
 * several unlock checks into one decision about bands. The test helpers swap a native RNG field
 * for a scoped replacement and keep one generator per run seed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace AqueductGreens
{
    public sealed class GreenDropTable : PickupDropTable
    {
        /// <summary>
        /// The draw pool; its count is the table's pickup count, so an empty list makes the table
        /// report zero pickups.
        /// </summary>
        internal List<PickupIndex> Choices = new List<PickupIndex>();
        public override int GetPickupCount() => Choices.Count;

        public override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng)
        {
            // With no choices this returns before the plugin hooks run or the rng is touched, so
            // an empty table uses up no random draws.
            if (Choices.Count == 0) return UniquePickup.none;
            AqueductGreensPlugin.Instance?.VerifyRewardRng(rng);
            // The upper bound of RangeInt is exclusive, so with three choices the index is 0, 1 or
            // 2.
            var pickup = Choices[rng.RangeInt(0, Choices.Count)];
            AqueductGreensPlugin.Instance?.ReportBaseRoll(pickup);
            return new UniquePickup(pickup);
        }

        public override void GenerateDistinctPickupsPreReplacement(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng)
        {
            // CombatDirector.DirectorRewardDropHandler touches only the first returned item.
            // Returning every remaining option here creates phantom extra Item Quality shrines.
            AqueductGreensPlugin.Instance?.VerifyRewardRng(rng);
            // Works on a copy so that the removals below never change Choices, and so each entry
            // can be drawn at most once per call.
            var pool = new List<PickupIndex>(Choices);
            // Stops at whichever runs out first: a desiredCount of 5 with 3 choices adds 3.
            // Because && short-circuits, desiredCount is not decremented once the pool is empty.
            while (pool.Count > 0 && desiredCount-- > 0)
            {
                var i = rng.RangeInt(0, pool.Count);
                dest.Add(new UniquePickup(pool[i]));
                pool.RemoveAt(i);
            }
        }
    }

    static class GreenPolicy
    {
        /// <summary>
        /// An exact match that ignores case; a null name matches neither string and so gives false.
        /// </summary>
        internal static bool IsGreenScrapName(string? name) =>
            string.Equals(name, "ScrapGreen", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "ScrapGreenSuppressed", StringComparison.OrdinalIgnoreCase);

        internal static bool IsNativeGuardianName(string? name)
        {
            if (name is null) return false;
            // Strips the "(Clone)" suffix that Unity adds to instantiated objects, so a spawned
            // copy matches its prefab's name.
            name = name.Replace("(Clone)", "").Trim();
            return string.Equals(name, "LemurianBruiserMasterFire", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "LemurianBruiserMasterIce", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first reason that applies, or null when the item is allowed. The order
        /// matters: a Tier 2 green scrap that is also hidden reports "green scrap".
        /// </summary>
        internal static string? Exclusion(bool isTier2, bool hidden, bool isGreenScrap, bool isQualityVariant)
        {
            if (!isTier2) return "not Tier 2";
            if (isGreenScrap) return "green scrap";
            if (isQualityVariant) return "Quality variant (rolled by Quality instead)";
            if (hidden) return "hidden/internal item";
            return null;
        }

        /// <summary>
        /// Keeps the catalog's order. Because &amp;&amp; short-circuits, available is only called
        /// on items that pass enabled.
        /// </summary>
        internal static List<T> EnabledAvailable<T>(IEnumerable<T> catalog, Func<T, bool> enabled, Func<T, bool> available)
        {
            var choices = new List<T>();
            foreach (var item in catalog)
                if (enabled(item) && available(item)) choices.Add(item);
            return choices;
        }
    }

    /// Player-unlock membership in a single drop visit. The first observation decides
    /// whether healthy guardians' unrelated bands may survive for the paired Aqueduct cache.
    sealed class UnlockVisit
    {
        internal bool Captured { get; private set; }
        /// <summary>
        /// Starts as true, so bands are kept until a visit has begun.
        /// </summary>
        internal bool PreserveBands { get; private set; } = true;
        internal void Begin(bool someoneNeedsBands) { PreserveBands = someoneNeedsBands; Captured = true; }
        internal void Observe(bool someoneNeedsBands)
        {
            // The first observation sets the value outright and replaces the default. Later ones
            // can only turn it on: false then true ends true, and true then false stays true.
            if (!Captured) { Begin(someoneNeedsBands); return; }
            PreserveBands |= someoneNeedsBands;
        }
        /// <summary>
        /// Returns to the uncaptured state, so the next Observe begins a new visit.
        /// </summary>
        internal void Clear() { Captured = false; PreserveBands = true; }
    }

    /// <summary>
    /// Every access to the Quality plugin's types and methods goes through reflection or its config
    /// entry.
    /// </summary>
    sealed class QualityCompatibility
    {
        internal const string PluginGuid = "com.Gorakh.ItemQualities";
        MethodInfo? _getQualityTier;
        object? _baseQuality;
        MethodInfo? _getItemIndexOfQuality;
        MethodInfo? _isPickupRuleEnabled;
        Type? _tierType;
        ConfigEntry<float>? _globalChance;

        internal bool Installed { get; private set; }
        internal string? Version { get; private set; }
        /// <summary>
        /// Variant inspection needs both optional methods. GetQualityTier is required separately,
        /// and Initialize throws if it is missing.
        /// </summary>
        internal bool CanInspectVariants => _getItemIndexOfQuality != null && _isPickupRuleEnabled != null;
        internal string Summary => Installed
            ? $"Quality {Version}; Global Quality Chance=" + (_globalChance == null ? "unknown" : _globalChance.Value.ToString("0.##") + "%") + "."
            : "Quality is not installed.";

        internal void Initialize()
        {
            Installed = Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info);
            if (!Installed) return;
            Version = info.Metadata.Version.ToString();
            // If the config entry is missing, chance stays null and Summary reports the chance as
            // unknown.
            info.Instance.Config.TryGetEntry<float>(new ConfigDefinition("General", "Global Quality Chance"), out var chance);
            _globalChance = chance;
            var assembly = info.Instance.GetType().Assembly;
            // Passing true makes a missing type throw here instead of returning null.
            var catalog = assembly.GetType("ItemQualities.QualityCatalog", true)!;
            var tier = assembly.GetType("ItemQualities.QualityTier", true)!;
            _getQualityTier = catalog.GetMethod("GetQualityTier", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemIndex) }, null)
                ?? throw new MissingMethodException(catalog.FullName, "GetQualityTier(ItemIndex)");
            // The None tier is the base-quality marker that IsVariant and GetQualityName compare
            // against.
            _baseQuality = Enum.Parse(tier, "None");
            _tierType = tier;
            // This lookup and the rule lookup below may return null; that only disables
            // InspectVariants and does not stop initialization.
            _getItemIndexOfQuality = catalog.GetMethod("GetItemIndexOfQuality", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemIndex), tier }, null);
            var rules = assembly.GetType("ItemQualities.Utilities.Extensions.RuleExtensions");
            _isPickupRuleEnabled = rules?.GetMethod("IsPickupRuleEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(RuleBook), typeof(PickupIndex) }, null);
        }
        internal bool IsVariant(ItemIndex item)
        {
            if (!Installed) return false;
            if (_getQualityTier is null) throw new InvalidOperationException("Quality's catalog could not be checked.");
            // Compares the boxed enum values, so any tier other than None counts as a variant.
            return !Equals(_getQualityTier.Invoke(null, new object[] { item }), _baseQuality);
        }

        internal string GetQualityName(PickupIndex pickup)
        {
            if (!Installed) return "base quality";
            var def = PickupCatalog.GetPickupDef(pickup);
            if (def is null || def.itemIndex == ItemIndex.None) return "not an item";
            var value = _getQualityTier!.Invoke(null, new object[] { def.itemIndex });
            return Equals(value, _baseQuality) ? "base quality" : value.ToString() ?? "unknown";
        }

        internal IEnumerable<(string Tier, bool Registered, bool RuleEnabled)> InspectVariants(ItemIndex baseItem)
        {
            // Yields nothing at all when either optional method is missing, rather than reporting
            // every tier as unregistered.
            if (!Installed || !CanInspectVariants) yield break;
            foreach (var name in new[] { "Uncommon", "Rare", "Epic", "Legendary" })
            {
                var tier = Enum.Parse(_tierType!, name);
                var index = (ItemIndex)_getItemIndexOfQuality!.Invoke(null, new[] { baseItem, tier })!;
                var pickup = PickupCatalog.FindPickupIndex(index);
                // A tier counts as registered only when the lookup returns a different, real item
                // that has a pickup and whose own tier reads back as the tier requested.
                bool variant = index != baseItem && index != ItemIndex.None && pickup != PickupIndex.none &&
                    Equals(_getQualityTier!.Invoke(null, new object[] { index }), tier);
                // Outside a run, or when there is no rule book, a registered variant counts as
                // enabled; the rule is only checked during a run.
                bool enabled = variant && (!Run.instance || Run.instance.ruleBook == null ||
                    (bool)_isPickupRuleEnabled!.Invoke(null, new object[] { Run.instance.ruleBook, pickup })!);
                yield return (name, variant, enabled);
            }
        }
    }

    static class RewardRouting
    {
        internal static void MoveFixedRewardsToTables<TPickup, TTable>(IEnumerable<TPickup>? originals,
            Func<TPickup, bool> isReplacedReward, List<TPickup> retainedPickups, List<TTable> tables, TTable rewardTable, bool hasAllowedChoices)
        {
            // Null originals leave both output lists unchanged.
            if (originals is null) return;
            // A specific green/blacklisted template plus its allowed table would materialize an
            // otherwise-excluded item. Move the whole fixed pair into the table exactly once.
            foreach (var original in originals)
            {
                // Each replaced pickup adds one table entry. When there are no allowed choices, a
                // replaced pickup is dropped entirely.
                if (!isReplacedReward(original)) retainedPickups.Add(original);
                else if (hasAllowedChoices) tables.Add(rewardTable);
            }
        }
    }

    /// <summary>
    /// Writes a replacement into an instance field and puts the saved value back on Dispose, so the
    /// override lasts only for a using scope.
    /// </summary>
    sealed class ScopedFieldOverride<T> : IDisposable where T : class
    {
        object? _target;
        readonly FieldInfo _field;
        readonly object? _original;

        internal ScopedFieldOverride(object target, FieldInfo field, T replacement)
        {
            if (target is null) throw new ArgumentNullException(nameof(target));
            if (field is null) throw new MissingFieldException("The native test-drop RNG field was not found.");
            if (replacement is null) throw new ArgumentNullException(nameof(replacement));
            // The field's type must equal T exactly, and the field must belong to the target's
            // type, so the SetValue calls cannot fail on type.
            if (field.IsStatic || field.FieldType != typeof(T) || !field.DeclaringType!.IsInstanceOfType(target))
                throw new ArgumentException("The native test-drop RNG field has an incompatible type or owner.", nameof(field));
            _field = field;
            // The old value is read before the write so that Dispose can restore it.
            _original = field.GetValue(target);
            field.SetValue(target, replacement);
            _target = target;
        }
        public void Dispose()
        {
            if (_target is null) return;
            _field.SetValue(_target, _original);
            // Clearing the target makes any further Dispose call do nothing.
            _target = null;
        }
    }

    enum TestMode { Normal, Random, Locked }

    sealed class TestRandomStream<T> where T : class
    {
        readonly Func<ulong, T> _create;
        T? _current;
        /// <summary>
        /// The seed that made the current generator; a different seed passed to Get causes a new
        /// one to be created.
        /// </summary>
        ulong _runSeed;

        internal TestRandomStream(Func<ulong, T> create) => _create = create;

        internal T Get(ulong runSeed)
        {
            // Each seed creates one independent generator.  Do not
            // re-copy/phase-shift by every native reward pop/array-index
            // call; that can reduce a full 119-cache seed to one class.
            if (_current == null || _runSeed != runSeed) { _current = _create(runSeed); _runSeed = runSeed; }
            return _current;
        }
        /// <summary>
        /// Makes the next Get create a new generator even when the seed is the same.
        /// </summary>
        internal void Reset() => _current = null;
    }

    /// <summary>
    /// Holds per-guardian test state as plain fields; the component defines no Unity callbacks of
    /// its own.
    /// </summary>
    public sealed class TestGuardian : MonoBehaviour
    {
        internal TestMode Mode;
        internal bool DropHandlerObserved;
        internal Vector3 LootAnchor;
        internal string? Label;
    }
}
