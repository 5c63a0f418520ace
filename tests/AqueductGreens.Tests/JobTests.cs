/*
 * Drives the plug-in end to end through GameHost. Each test builds a fresh host, feeds console
 * command strings to Run, and asserts on three things: the log text Run returns, the config text
 * exposed as GameHost.Config and GreenEntries, and live Unity objects. Run executes its commands
 * in order on the same host, so later commands and later Run calls see the state set by earlier
 * ones, such as a blacklist set before run_start. Drops and Count reduce a log to regex match
 * counts. Tests that touch plug-in files or private fields restore or inspect them directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace AqueductGreens.Tests
{
    /// One test a job of jobs.md, each through the plug-in as the stand-in loader loads it.
    public class JobTests
    {
        /// <summary>
        /// Marks the band unlock for the player. In these tests the guardians' band drop is
        /// replaced only after this command has run.
        /// </summary>
        const string Unlock = "unlock Items.ElementalRings";
        /// <summary>
        /// Presses the button that sets every green entry to false. Tests then switch one green
        /// back on to make the pool a single known item.
        /// </summary>
        const string BlacklistAll = "mod_option \"Blacklist all greens\"";

        /// <summary>
        /// Counts droplet lines whose bracketed item index is exactly item; [^\[]* stops at the
        /// first bracket. The item name goes into the pattern unescaped, so it must be a plain
        /// identifier, e.g. "FireRing" matches "Pickup droplet: x [ItemIndex.FireRing]".
        /// </summary>
        static int Drops(string log, string item) => Regex.Matches(log, @"Pickup droplet: [^\[]*\[ItemIndex\." + item + @"\]").Count;
        /// <summary>
        /// Returns the raw number of regex matches of pattern in the log.
        /// </summary>
        static int Count(string log, string pattern) => Regex.Matches(log, pattern).Count;

        [Fact]
        public void LoadRegistersEachEligibleGreenInTheConfigAndTheOptionsPanel()
        {
            using var game = new GameHost();
            // The startup line reports the count of eligible base greens, which later tests rely
            // on being eight.
            Assert.Contains("[Info   :Aqueduct Greens] Version 1.0.8: registered 8 base green items.", game.Log);
            Assert.Contains("Quality detected: False.", game.Log);
            foreach (var line in new[] { "[General]", "Enabled = true", "[Testing]", "Enable test commands = false", "Log base item rolls = false" })
                Assert.Contains(line, GameHost.Config);
            var greens = GameHost.GreenEntries;
            // Entries are sorted ordinally before comparing, so the check holds whatever order the
            // plug-in registers them in; exactly these eight must appear as "= true" lines.
            Assert.Equal(new[] { "ChainLightning", "Feather", "FireRing", "IceRing", "Missile", "RegeneratingScrap", "Seed", "SprintOutOfCombat" },
                Regex.Matches(greens, @"^(\w+) = true", RegexOptions.Multiline).Select(match => match.Groups[1].Value).OrderBy(name => name, System.StringComparer.Ordinal));
            // The panel renders each option as "[Section] Name: value" lines, which the assertions
            // below match.
            var panel = game.Run("mod_options");
            Assert.Contains("Mod Options: Aqueduct Greens - Replaces the Aqueduct guardians' band rewards", panel);
            Assert.Contains("Icon: 16x16.", panel);
            foreach (var line in new[] { "[General] Enabled: on", "[Testing] Enable test commands: off", "[Testing] Log base item rolls: off",
                "[Allowed green items] Allow all greens: button \"Allow all\"", "[Allowed green items] Blacklist all greens: button \"Blacklist all\"" })
                Assert.Contains(line, panel);
            // Every green in the allowed section starts switched on.
            Assert.Equal(8, Count(panel, @"\[Allowed green items\] [^:]+: on"));
        }

        [Fact]
        public void SavedValuesSurviveTheStartAndBrokenMenuFilesFallBackToDefaults()
        {
            // Both files are read by every other host, so their bytes are saved here and written
            // back in finally even if an assertion fails.
            string json = Path.Combine(GameHost.PluginFolder, "mod-options.json"), icon = Path.Combine(GameHost.PluginFolder, "options-icon.png");
            var (savedJson, savedIcon) = (File.ReadAllText(json), File.ReadAllBytes(icon));
            try
            {
                // A truncated JSON object and a non-image icon exercise both fallback paths at
                // once.
                File.WriteAllText(json, "{ \"name\": ");
                File.WriteAllText(icon, "not an image");
                // The config is supplied before start; the asserts below show the saved false
                // values survive instead of being reset to defaults.
                using var game = new GameHost(config: "[General]\nEnabled = false\n[Allowed green items]\nFeather = false\n");
                Assert.Contains("[Warning:Aqueduct Greens] Could not read mod-options.json; using default menu presentation.", game.Log);
                Assert.Contains("[Warning:Aqueduct Greens] Could not load the optional options-icon.png", game.Log);
                Assert.Contains("registered 8 base green items", game.Log);
                // With the JSON unreadable the description is empty, which leaves two spaces
                // before "Icon: none.".
                Assert.Contains("Mod Options: Aqueduct Greens -  Icon: none.", game.Run("mod_options"));
                Assert.Contains("Enabled = false", GameHost.Config);
                Assert.Contains("Feather = false", GameHost.Config);
            }
            finally
            {
                File.WriteAllText(json, savedJson);
                File.WriteAllBytes(icon, savedIcon);
            }
        }

        [Fact]
        public void BlacklistAllAndAllowAllSetEveryGreenAndRefreshTheOpenPanel()
        {
            using var game = new GameHost();
            // The panel is opened first so that each button reply contains the refreshed panel
            // lines counted below.
            game.Run("mod_options");
            // Each button changes both the panel and the config file, so both are checked after
            // each press.
            Assert.Equal(8, Count(game.Run(BlacklistAll), @"\[Allowed green items\] [^:]+: off"));
            Assert.Equal(8, Count(GameHost.GreenEntries, @"\w+ = false"));
            Assert.Equal(8, Count(game.Run("mod_option \"Allow all greens\""), @"\[Allowed green items\] [^:]+: on"));
            Assert.Equal(8, Count(GameHost.GreenEntries, @"\w+ = true"));
            game.Run("mod_option Enabled false");
            Assert.Contains("Enabled = false", GameHost.Config);
        }

        [Fact]
        public void BandsDropUntilEveryPlayerHasThemThenAllowedGreensReplaceThem()
        {
            using var game = new GameHost();
            // Before any unlock, the Fire guardian on goolake still drops its own band.
            Assert.Equal(1, Drops(game.Run("run_start", "stage goolake", "spawn LemurianBruiserMasterFire", "kill_all"), "FireRing"));
            // A second Run call on the same host blacklists everything, allows only Red Whip,
            // unlocks, and starts a fresh run with both guardians.
            var unlocked = game.Run(BlacklistAll, "mod_option \"Red Whip\" true", Unlock, "run_start", "stage goolake",
                "spawn LemurianBruiserMasterFire", "spawn LemurianBruiserMasterIce", "kill_all");
            // Both guardians drop SprintOutOfCombat, and the total of two droplets shows no band
            // drops alongside it.
            Assert.Equal(2, Drops(unlocked, "SprintOutOfCombat"));
            Assert.Equal(2, Count(unlocked, "Pickup droplet"));
        }

        [Fact]
        public void AnEmptyPoolDropsNothingAndWarns()
        {
            using var game = new GameHost();
            // Hopoo Feather is allowed but disabled in the run, so no green is both allowed and available.
            var log = game.Run(BlacklistAll, "mod_option \"Hopoo Feather\" true", Unlock, "run_start Feather", "stage goolake", "spawn LemurianBruiserMasterIce", "kill_all");
            // An empty pool leaves no band as a fallback either; the guardian drops nothing.
            Assert.DoesNotContain("Pickup droplet", log);
            Assert.Contains("[Warning:Aqueduct Greens] No allowed, available greens: suppressing randomized guardian rewards.", log);
        }

        [Fact]
        public void OtherStagesTheDisabledSettingAndOtherLemuriansKeepTheNativeDrop()
        {
            using var game = new GameHost();
            // run_start without a stage command is not goolake, so the band drops even though it
            // is unlocked.
            Assert.Equal(1, Drops(game.Run(Unlock, "run_start", "spawn LemurianBruiserMasterFire", "kill_all"), "FireRing"));
            // With the mod disabled, goolake's Ice guardian keeps its native band.
            Assert.Equal(1, Drops(game.Run("mod_option Enabled false", "stage goolake", "spawn LemurianBruiserMasterIce", "kill_all"), "IceRing"));
            // The plain elder lemurian has no band table, so enabling the mod gives it no drop at
            // all.
            Assert.DoesNotContain("Pickup droplet", game.Run("mod_option Enabled true", "spawn LemurianBruiserMaster", "kill_all"));
        }

        [Fact]
        public void AnElderLemurianCarryingABandTableCountsAsAGuardian()
        {
            using var game = new GameHost();
            game.Run(BlacklistAll, "mod_option \"Red Whip\" true", Unlock, "run_start", "stage goolake");
            // A plain elder is summoned and given the Fire guardian's drop tables, so recognition
            // must come from the tables rather than the prefab name.
            var master = new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("LemurianBruiserMaster"), teamIndexOverride = TeamIndex.Monster }.Perform();
            master.GetComponent<MasterDropDroplet>().dropTables = MasterCatalog.FindMasterPrefab("LemurianBruiserMasterFire").GetComponent<MasterDropDroplet>().dropTables;
            Assert.Equal(1, Drops(game.Run("kill_all"), "SprintOutOfCombat"));
        }

        [Fact]
        public void AnUnlockDuringTheAqueductVisitKeepsTheBandsUntilTheNextVisit()
        {
            using var game = new GameHost();
            // The unlock happens after entering goolake, so this visit keeps the band.
            Assert.Equal(1, Drops(game.Run("run_start", "stage goolake", Unlock, "spawn LemurianBruiserMasterFire", "kill_all"), "FireRing"));
            // Re-entering goolake in the same run captures the unlock, so protection is off for
            // the new visit.
            Assert.Contains("First-unlock protection this visit: False.", game.Run("stage goolake", "ag_pool"));
            // Ending the run clears the visit state, and protection reads true again until the
            // next capture.
            Assert.Contains("First-unlock protection this visit: True.", game.Run("run_end", "ag_pool"));
        }

        [Fact]
        public void RollLoggingNamesTheBaseRollTheRngCheckAndTheFinalDrop()
        {
            using var game = new GameHost();
            // Roll logging is off by default, so a guardian kill writes no roll lines.
            Assert.DoesNotContain("Base item roll", game.Run(Unlock, "run_start", "stage goolake", "spawn LemurianBruiserMasterFire", "kill_all"));
            // Switching the option on mid-run takes effect for the next kill without restarting
            // the run.
            var log = game.Run("mod_option \"Log base item rolls\" true", "spawn LemurianBruiserMasterIce", "kill_all");
            Assert.Matches(@"NATURAL RNG CHECK: Guardian=Runald \(natural\); matched advancing natural stream\.", log);
            Assert.Matches(@"Base item roll: .+ \(Quality rolls afterward\)\. Guardian=Runald \(natural\)\.", log);
            // The three lines trace one kill: the RNG stream check, the base roll, then the final
            // drop at the native position.
            Assert.Matches(@"FINAL GUARDIAN DROP: .+ — base quality\. Guardian=Runald \(natural\)\. Native drop position preserved\.", log);
        }

        [Fact]
        public void PoolAuditListsEachGreensStatus()
        {
            using var game = new GameHost();
            // With no run every allowed green reads NO RUN, the blacklisted one reads BLACKLISTED,
            // and scrap and hidden items are listed with their exclusion reason.
            var noRun = game.Run("mod_option \"Hopoo Feather\" false", "ag_pool full");
            foreach (var line in new[] { "NO RUN: Ukulele [ChainLightning]", "BLACKLISTED: Hopoo Feather [Feather]",
                "EXCLUDED: Item Scrap, Green [ScrapGreen] — green scrap", "EXCLUDED: Hidden Green Helper [HiddenGreenHelper] — hidden/internal item" })
                Assert.Contains(line, noRun);
            // Starting a run with DLC1 marks Regenerating Scrap locked or disabled in the run.
            var run = game.Run("run_start DLC1", "ag_pool full");
            Assert.Contains("LOCKED/DISABLED IN RUN: Regenerating Scrap [RegeneratingScrap]", run);
            Assert.Contains("IN POOL: Ukulele [ChainLightning]", run);
            // Of the eight registered greens, Feather is blacklisted and Regenerating Scrap is
            // locked, leaving six in the pool.
            Assert.Contains("AUDIT PASS: 8 eligible base greens registered, 6 currently in pool, 0 missing. Excluded: 2 green scrap definitions, 1 hidden/internal greens, 0 Quality aliases.", run);
            // Without the "full" argument the audit omits the excluded entries.
            Assert.DoesNotContain("EXCLUDED", game.Run("ag_pool"));
        }

        [Fact]
        public void QualityAuditSaysWhenQualityIsNotInstalled()
        {
            using var game = new GameHost();
            Assert.Equal("[Aqueduct Greens] Quality is not installed.", game.Run("ag_quality").Trim());
        }

        [Fact]
        public void TestCommandsNeedARunAndTheSettingThenTakeOnlyNamedModes()
        {
            using var game = new GameHost();
            // The run check comes before the setting check, so with no run the setting is never
            // mentioned.
            Assert.Contains("Start a run as the host first.", game.Run("ag_test_mode random"));
            Assert.Contains("Enable Testing > Enable test commands in Aqueduct Greens' Mod Options first.", game.Run("run_start", "ag_test_kill"));
            game.Run("mod_option \"Enable test commands\" true");
            // A numeric mode is rejected with the usage text.
            Assert.Contains("Usage: ag_test_mode normal|random|locked", game.Run("ag_test_mode 9"));
            Assert.Contains("Mode must be normal, random, or locked.", game.Run("ag_test_spawn 1 sideways"));
            // Mode names are matched without regard to case, so "LOCKED" selects Locked; ag_pool
            // then reports the stored mode.
            Assert.Contains("New test guardians use Locked mode.", game.Run("ag_test_mode LOCKED"));
            Assert.Contains("Test mode: Locked.", game.Run("ag_pool"));
        }

        [Fact]
        public void TestSpawnSummonsMarkedGuardiansAheadOfThePlayerWithTheirAiOff()
        {
            using var game = new GameHost();
            var log = game.Run("run_start", "mod_option \"Enable test commands\" true", "ag_test_spawn 2");
            // The count is in pairs, so 2 pairs spawn four guardians.
            Assert.Contains("Spawned 4 native test guardians in Normal mode.", log);
            Assert.Contains("A small test loot tray is placed nearby.", log);
            var guardians = Object.FindObjectsOfType<TestGuardian>();
            Assert.Equal(4, guardians.Length);
            // Their AI is disabled, so they stay where they were placed.
            Assert.All(guardians, guardian => Assert.False(guardian.GetComponent<BaseAI>().enabled));
            // Each pair stands 10 units ahead of the player, on the floor.
            Assert.All(guardians.Select(guardian => guardian.GetComponent<CharacterMaster>().GetBody().footPosition), at => Assert.Equal((1f, 10f), (at.y, at.z)));
            // A request of 25 spawns 20 guardians, so the count is capped.
            Assert.Contains("Spawned 20 native test guardians", game.Run("ag_test_spawn 25"));
        }

        [Fact]
        public void TestKillDropsOnlyTheMarkedGuardiansLootOverTheTray()
        {
            using var game = new GameHost();
            // An ordinary Fire guardian is spawned alongside one marked pair to show the kill
            // targets only the marked ones.
            var log = game.Run("run_start", "mod_option \"Enable test commands\" true", "spawn LemurianBruiserMasterFire", "ag_test_spawn 1 locked", "ag_test_kill");
            Assert.Contains("Instantly killed 2 test guardians through their normal death/drop handlers.", log);
            Assert.Contains("TEST QUALITY TOTALS (this run): base quality=2,", log);
            var droplets = Object.FindObjectsOfType<PickupDropletController>();
            Assert.Equal(2, droplets.Length);
            // Every droplet must start within one unit (squared distance at most 1) of the tray
            // point at (0, 2.75, 6).
            Assert.All(droplets, droplet => Assert.InRange((droplet.transform.position - new Vector3(0f, 2.75f, 6f)).sqrMagnitude, 0f, 1f));
            // The unmarked guardian survives the test kill and is the only one left for kill_all.
            Assert.Contains("Killed 1 monster(s).", game.Run("kill_all"));
        }

        [Fact]
        public void TestCycleSpawnsKillsAndCountsTheDropCallbacks()
        {
            using var game = new GameHost();
            game.Run("run_start", "mod_option \"Enable test commands\" true", BlacklistAll, "mod_option \"Red Whip\" true");
            // A pair count of 0 still starts one pair.
            var random = game.Run("ag_test_cycle 0 random");
            Assert.Contains("starting test with 1 pair(s), mode Random.", random);
            // With only Red Whip allowed, random mode gives both guardians Red Whip.
            Assert.Equal(2, Count(random, "FINAL TEST DROP: Red Whip"));
            Assert.Contains("TEST RESULT: 2 living guardian(s) were targeted; native drop callbacks observed for 2.", random);
            var locked = game.Run("ag_test_cycle 1 locked");
            // Locked mode ignores the pool and drops each guardian's own band.
            Assert.Contains("FINAL TEST DROP: Kjaro's Band", locked);
            Assert.Contains("FINAL TEST DROP: Runald's Band", locked);
            Assert.Contains("TEST RESULT: 2 living guardian(s) were targeted; native drop callbacks observed for 2.", locked);
        }

        [Fact]
        public void TestInfoDescribesThePlayerThePrefabsAndTheTrackedGuardians()
        {
            using var game = new GameHost();
            // The info dump reports readiness flags, catalog prefabs and the guardians the test
            // spawn is tracking.
            var log = game.Run("run_start", "mod_option \"Enable test commands\" true", "ag_test_spawn", "ag_test_info");
            Assert.Contains("Version 1.0.8; ready=True; enabled=True; testCommands=True; server=True; playerBody=CommandoBody(Clone); testRunning=False.", log);
            Assert.Contains("NATURAL RNG CHECKS (this run): matched=0, mismatched=0.", log);
            Assert.Contains("Catalog LemurianBruiserMasterIce: tables=[dtIceRing], legacy=[null], recognized=True", log);
            Assert.Contains("Tracked LemurianBruiserMasterFire(Clone): liveBody=True; tables=[dtFireRing], legacy=[null], recognized=True", log);
        }

        [Fact]
        public void QualityVariantsStayOutOfTheListAndTestDropsNameTheirTier()
        {
            // A Quality chance of 100 makes every test drop roll a tier.
            using var game = new GameHost(quality: true, qualityConfig: "[General]\nGlobal Quality Chance = 100\n");
            Assert.Contains("registered 8 base green items", game.Log);
            Assert.Contains("Quality detected: True.", game.Log);
            Assert.Contains("40 Quality aliases", game.Run("ag_pool"));
            var audit = game.Run("ag_quality");
            Assert.Contains("Quality 0.6.2; Global Quality Chance=100%.", audit);
            Assert.DoesNotContain("QUALITY VARIANTS", audit);
            // 32 variants is four tiers for each of the eight greens, all enabled before a run
            // restricts any.
            Assert.Contains("QUALITY AUDIT: 32 registered green variants, 0 disabled by current run rules, 0 missing.", audit);
            Assert.Contains("QUALITY VARIANTS: Hopoo Feather: Uncommon=enabled, Rare=disabled by run rules, Epic=enabled, Legendary=enabled",
                game.Run("run_start FeatherRare", "ag_quality"));
            // The full audit lists one variants line for every green.
            Assert.Equal(8, Count(game.Run("ag_quality full"), "QUALITY VARIANTS"));
            var cycle = game.Run("mod_option \"Enable test commands\" true", "ag_test_cycle 2 random");
            // Each test drop names its tier, while its base roll still names one of the eight base
            // greens; so no drop stays at base quality.
            Assert.Equal(4, Count(cycle, @"FINAL TEST DROP: .+ — (Uncommon|Rare|Epic|Legendary)\."));
            Assert.Equal(4, Count(cycle, @"Base item roll: [^\]]+\[ItemIndex\.(Missile|Feather|ChainLightning|Seed|SprintOutOfCombat|FireRing|IceRing|RegeneratingScrap)\]"));
            Assert.Contains("TEST QUALITY TOTALS (this run): base quality=0,", cycle);
        }

        [Fact]
        public void GreenDropTablePicksFromItsChoicesWithTheGivenRng()
        {
            using var game = new GameHost();
            var table = ScriptableObject.CreateInstance<GreenDropTable>();
            table.Choices = new[] { 3, 4, 5 }.Select(i => PickupCatalog.FindPickupIndex((ItemIndex)i)).ToList();
            // A twin generator with the same seed predicts which index GeneratePickup draws.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(42), twin = new Xoroshiro128Plus(42);
            Assert.Equal(table.Choices[twin.RangeInt(0, 3)], table.GeneratePickup(rng).pickupIndex);
            var distinct = new List<UniquePickup>();
            // Asking for five distinct pickups from three choices yields each choice once.
            table.GenerateDistinctPickups(distinct, 5, rng);
            Assert.Equal(table.Choices, distinct.Select(pickup => pickup.pickupIndex).OrderBy(pickup => pickup.value));
            // An empty choice list returns PickupIndex.none instead of throwing.
            table.Choices = new List<PickupIndex>();
            Assert.Equal(PickupIndex.none, table.GeneratePickup(rng).pickupIndex);
            // With no choices, nothing is added, so the three earlier pickups remain.
            table.GenerateDistinctPickups(distinct, 2, rng);
            Assert.Equal(3, distinct.Count);
            // Across all the calls above the generator must have advanced exactly four draws;
            // comparing the next output of both generators proves it.
            twin = new Xoroshiro128Plus(42);
            for (int draws = 0; draws < 4; draws++) twin.RangeInt(0, 2);
            Assert.Equal(twin.nextUlong, rng.nextUlong);
        }

        [Fact]
        public void DestroyingThePluginUnhooksItAndDestroysWhatItMade()
        {
            using var game = new GameHost();
            game.Run(Unlock, "run_start", "mod_option \"Enable test commands\" true", "ag_test_spawn");
            var plugin = AqueductGreensPlugin.Instance;
            // The private table is read by reflection so that its destruction can be checked.
            var table = (Object)typeof(AqueductGreensPlugin).GetField("_replaceableTable", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(plugin)!;
            Object.Destroy(plugin.gameObject);
            // A destroyed Unity object compares false.
            Assert.False(table);
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), transform => transform.name == "Aqueduct Greens test loot tray");
            // The static event fields are null afterwards, so no handler the plug-in added is
            // still attached.
            foreach (var (type, name) in new[] { (typeof(Run), "onRunStartGlobal"), (typeof(Run), "onRunDestroyGlobal"),
                (typeof(SceneDirector), "onPrePopulateSceneServer"), (typeof(NetworkUser), "onNetworkUserUnlockablesUpdated") })
                Assert.Null(type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null));
            var log = game.Run("stage goolake", "spawn LemurianBruiserMasterFire", "kill_all");
            // Afterwards the earlier test pair plus the new Fire guardian drop three bands and
            // nothing else.
            Assert.Equal(3, Drops(log, "FireRing") + Drops(log, "IceRing"));
            Assert.Equal(3, Count(log, "Pickup droplet"));
            // The commands remain callable but report that the plug-in is no longer ready.
            Assert.Contains("Item catalog is not ready.", game.Run("ag_pool"));
            Assert.Contains("The mod is not ready.", game.Run("ag_quality"));
        }
    }
}
