/*
 * Unit-tests the helpers the plug-in's jobs rely on, each called directly with small inputs.
 * GreenPolicy decides exclusions and matches names, UnlockVisit tracks band protection per visit,
 * and RewardRouting moves fixed bands to tables. ScopedFieldOverride swaps and restores a field,
 * TestRandomStream caches generators by seed, and QualityCompatibility inspects variants. Only the
 * last test needs a GameHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Xunit;

namespace AqueductGreens.Tests
{
    /// The rules that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void ExclusionReasonsComeInOrderAndOnlyTheBandGuardiansNamesMatch()
        {
            // A false first argument gives "not Tier 2" whatever the rest. After that the third
            // argument gives green scrap, then the fourth a Quality variant, then the second a
            // hidden item; all false except the first gives null.
            Assert.Equal("not Tier 2", GreenPolicy.Exclusion(false, true, true, true));
            Assert.Equal("green scrap", GreenPolicy.Exclusion(true, true, true, true));
            Assert.Equal("Quality variant (rolled by Quality instead)", GreenPolicy.Exclusion(true, true, false, true));
            Assert.Equal("hidden/internal item", GreenPolicy.Exclusion(true, true, false, false));
            Assert.Null(GreenPolicy.Exclusion(true, false, false, false));
            // Scrap names are matched case-insensitively and include the suppressed form.
            Assert.True(GreenPolicy.IsGreenScrapName("scrapgreensuppressed"));
            // Guardian names match regardless of case and with a "(Clone)" suffix, but the plain
            // elder name and null never match.
            Assert.True(GreenPolicy.IsNativeGuardianName("lemurianbruisermasterICE(Clone)"));
            Assert.False(GreenPolicy.IsNativeGuardianName("LemurianBruiserMaster(Clone)"));
            Assert.False(GreenPolicy.IsNativeGuardianName(null));
        }

        [Fact]
        public void EnabledAvailableKeepsCatalogOrderAndAsksAvailabilityOnlyOfEnabledItems()
        {
            var asked = new List<int>();
            // Order follows the input, and the asked list shows availability is queried only for
            // enabled items: 4 is never asked.
            Assert.Equal(new[] { 3, 2 }, GreenPolicy.EnabledAvailable(new[] { 3, 1, 4, 2 }, item => item != 4, item => { asked.Add(item); return item != 1; }));
            Assert.Equal(new[] { 3, 1, 2 }, asked);
        }

        [Fact]
        public void TheFirstObservationOfAVisitDecidesAndLaterOnesOnlyTurnProtectionOn()
        {
            // A fresh visit preserves bands until something is observed.
            var visit = new UnlockVisit();
            Assert.True(visit.PreserveBands);
            // The first observation decides; later true can turn protection on, but a later false
            // never turns it off.
            visit.Observe(false);
            Assert.False(visit.PreserveBands);
            visit.Observe(true);
            visit.Observe(false);
            Assert.True(visit.PreserveBands);
            // Begin starts a new decision, and Clear returns to the uncaptured default of
            // preserving.
            visit.Begin(false);
            Assert.False(visit.PreserveBands);
            visit.Clear();
            Assert.False(visit.Captured);
            Assert.True(visit.PreserveBands);
        }

        [Fact]
        public void FixedBandsMoveToTheTableOnceEachOrDisappearWithAnEmptyPool()
        {
            List<string> kept = new List<string>(), tables = new List<string>();
            // With the last argument true, each band occurrence is dropped from kept and adds one
            // table entry, so two bands give two tables.
            RewardRouting.MoveFixedRewardsToTables(new[] { "a", "band", "b", "band" }, pickup => pickup == "band", kept, tables, "greens", true);
            Assert.Equal(new[] { "a", "b" }, kept);
            Assert.Equal(new[] { "greens", "greens" }, tables);
            // With false, bands are dropped and no table is added, while other pickups append to
            // kept.
            RewardRouting.MoveFixedRewardsToTables(new[] { "band", "c" }, pickup => pickup == "band", kept, tables, "greens", false);
            Assert.Equal(new[] { "a", "b", "c" }, kept);
            Assert.Equal(2, tables.Count);
        }

        /// <summary>
        /// Offers a matching instance field, a field of another type, and a static field, to cover
        /// the constructor's checks.
        /// </summary>
        sealed class Holder
        {
            public string Value = "original";
            public object Other = "other";
            public static string Shared = "shared";
        }

        [Fact]
        public void AFieldOverrideRestoresOnceAndARejectedOneWritesNothing()
        {
            var holder = new Holder();
            var field = typeof(Holder).GetField(nameof(Holder.Value))!;
            // The value is written at construction and restored by the first Dispose only; a
            // second Dispose leaves a later value alone.
            var scope = new ScopedFieldOverride<string>(holder, field, "swapped");
            Assert.Equal("swapped", holder.Value);
            scope.Dispose();
            Assert.Equal("original", holder.Value);
            holder.Value = "later";
            scope.Dispose();
            Assert.Equal("later", holder.Value);
            // A static field, a field type that differs from T, a target of the wrong type, and a
            // null field all throw.
            Assert.Throws<ArgumentException>(() => new ScopedFieldOverride<string>(holder, typeof(Holder).GetField(nameof(Holder.Shared))!, "x"));
            Assert.Throws<ArgumentException>(() => new ScopedFieldOverride<string>(holder, typeof(Holder).GetField(nameof(Holder.Other))!, "x"));
            Assert.Throws<ArgumentException>(() => new ScopedFieldOverride<string>("not a holder", field, "x"));
            Assert.Throws<MissingFieldException>(() => new ScopedFieldOverride<string>(holder, null!, "x"));
            // None of the rejected constructions wrote anything.
            Assert.Equal(("later", "other", "shared"), (holder.Value, holder.Other, Holder.Shared));
        }

        [Fact]
        public void ARandomStreamKeepsOneGeneratorPerSeedUntilReset()
        {
            var stream = new TestRandomStream<Xoroshiro128Plus>(seed => new Xoroshiro128Plus(seed));
            var first = stream.Get(1);
            // Get returns the same generator for a seed until Reset discards the cache.
            Assert.Same(first, stream.Get(1));
            var second = stream.Get(2);
            Assert.NotSame(first, second);
            stream.Reset();
            Assert.NotSame(second, stream.Get(2));
        }

        [Fact]
        public void QualityCompatibilityTellsVariantsAndNonItemsApart()
        {
            using var game = new GameHost(quality: true);
            var quality = new QualityCompatibility();
            quality.Initialize();
            ItemIndex Find(string name) => ItemCatalog.allItemDefs.Single(item => item.name == name).itemIndex;
            Assert.False(quality.IsVariant(Find("Feather")));
            Assert.True(quality.IsVariant(Find("FeatherEpic")));
            Assert.Equal("Epic", quality.GetQualityName(PickupCatalog.FindPickupIndex(Find("FeatherEpic"))));
            Assert.Equal("not an item", quality.GetQualityName(PickupIndex.none));
            // With no Quality config given, the summary shows the default chance of 10%.
            Assert.Equal("Quality 0.6.2; Global Quality Chance=10%.", quality.Summary);
            // The hidden helper has no registered variants in any tier.
            Assert.All(quality.InspectVariants(Find("HiddenGreenHelper")), status => Assert.False(status.Registered));
        }
    }
}
