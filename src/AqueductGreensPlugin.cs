/*
 * Swaps the Aqueduct guardians' band rewards for a green item drawn from a pool the player
 * configures, unless the current visit is set to keep the native bands based on whether some
 * player still lacks the band unlocks. Awake binds settings and installs hooks; Start waits for
 * loading to finish, then registers one allow checkbox per eligible base green. On the server, the
 * MasterDropDroplet.DropItems hook replaces the guardian's band pickups and tables with two shared
 * GreenDropTable instances holding the current pool. It runs the native drop under a per-run
 * reward stream and restores the droplet's arrays afterwards. Host console commands audit the pool
 * and Quality variants and spawn marked test guardians, whose drops land on a tray and use their
 * own stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace AqueductGreens
{
    /// <summary>
    /// The two hard dependencies must be present at or above the listed versions. The item-quality
    /// dependency is soft, so the plugin loads without it and the Quality integration reports
    /// whether it is installed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("___riskofthunder.RoR2BepInExPack", "1.49.0")]
    [BepInDependency("com.rune580.riskofoptions", "2.8.6")]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class AqueductGreensPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.AqueductGreens";
        public const string PluginName = "Aqueduct Greens";
        public const string PluginVersion = "1.0.8";

        /// <summary>
        /// Static handle for the console commands, which are static methods. OnDestroy clears it
        /// only when it still points at this instance.
        /// </summary>
        internal static AqueductGreensPlugin Instance;

        /// <summary>
        /// One entry per registered base green, in menu registration order. Entries are only ever
        /// appended, and RegisterNewGreenItems skips known indices, so no item gets a second
        /// checkbox.
        /// </summary>
        private readonly List<ItemOption> _items = new List<ItemOption>();
        /// <summary>
        /// Tracks per-visit band protection. It is started at run start and at each stage
        /// population, then fed fresh unlock state before every guardian drop.
        /// </summary>
        private readonly UnlockVisit _visit = new UnlockVisit();
        private readonly QualityCompatibility _quality = new QualityCompatibility();
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _testCommands;
        private ConfigEntry<bool> _logRolls;
        /// <summary>
        /// Both shared tables receive the current pool before each replaced drop and differ only in
        /// canDropBeReplaced. This lets a substituted table carry the same flag as the table it
        /// stands in for.
        /// </summary>
        private GreenDropTable _replaceableTable;
        private GreenDropTable _fixedTable;
        /// <summary>
        /// _ready gates every reward change and most commands. _initializationFailed stops
        /// InitializeItems from retrying after a catalog error.
        /// </summary>
        private bool _ready;
        private bool _initializationFailed;
        /// <summary>
        /// True only while a test guardian's DropItems call runs, so ReportBaseRoll logs its rolls
        /// even when roll logging is off.
        /// </summary>
        private bool _inTestDrop;
        private Texture2D _menuIconTexture;
        private Sprite _menuIcon;
        private string _menuName = PluginName;
        /// <summary>
        /// Label of the natural guardian whose replaced drop is in progress. While it is non-null,
        /// the natural RNG check and the final-drop log treat the drop as a natural replacement.
        /// </summary>
        private string _activeNaturalGuardianLabel;
        private int _matchedNaturalRngCalls;
        private int _mismatchedNaturalRngCalls;
        /// <summary>
        /// Reward RNG for natural guardians, seeded from the run seed XORed with its own constant,
        /// which differs from the test stream's. The RNG checks compare instances by reference
        /// against Get, so they rely on Get handing back one instance per run until Reset.
        /// </summary>
        private readonly TestRandomStream<Xoroshiro128Plus> _naturalRewardRandom = new TestRandomStream<Xoroshiro128Plus>(runSeed => new Xoroshiro128Plus(runSeed ^ 7177886955095136483UL));

        // Addressable GUIDs of the native guardian master prefabs.
        private const string KjaroGuid = "2ea73dc7dd4e1fc4b8a127f7fcf4f193";
        private const string RunaldGuid = "59807e19f1b695749b9846a2d4770da4";
        /// <summary>
        /// Reflected handle to MasterDropDroplet's rng field, whether public or not. The drop hooks
        /// hand it to ScopedFieldOverride so native table rolls during a replaced drop see this
        /// plugin's streams.
        /// </summary>
        private static readonly FieldInfo DropRngField = typeof(MasterDropDroplet)
            .GetField("rng", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Test masters spawned this stage, for ag_test_kill and ag_test_info. The list is cleared
        /// at each scene population and at run end.
        /// </summary>
        private readonly List<CharacterMaster> _testMasters = new List<CharacterMaster>();
        /// <summary>
        /// Addressable loads of guardian prefabs, kept even when a load fails so OnDestroy can
        /// release every valid handle.
        /// </summary>
        private readonly List<AsyncOperationHandle<GameObject>> _guardianAssetHandles = new List<AsyncOperationHandle<GameObject>>();
        private readonly List<GameObject> _testLootTrays = new List<GameObject>();
        /// <summary>
        /// Final test drops counted by the quality name the Quality integration returns for each
        /// pickup.
        /// </summary>
        private readonly Dictionary<string, int> _testQualityTotals = new Dictionary<string, int>();
        /// <summary>
        /// Shared advancing reward RNG for every marked test guardian in a run. Its separate seed
        /// constant keeps test kills from drawing on the natural guardians' stream.
        /// </summary>
        private readonly TestRandomStream<Xoroshiro128Plus> _testRewardRandom = new TestRandomStream<Xoroshiro128Plus>(runSeed => new Xoroshiro128Plus(runSeed ^ 12237376889169071136UL));
        /// <summary>
        /// Increasing number appended to test guardian labels. It is reset at run start, so labels
        /// restart at #1.
        /// </summary>
        private int _nextTestGuardianId;
        /// <summary>
        /// Mode stamped onto each newly spawned test guardian. Changing it never alters guardians
        /// already spawned.
        /// </summary>
        private TestMode _testMode = TestMode.Normal;
        private GameObject _kjaroPrefab;
        private GameObject _runaldPrefab;
        /// <summary>
        /// Refuses overlapping spawn or cycle commands. It is cleared when the guarded coroutine
        /// ends, whether it succeeds or fails.
        /// </summary>
        private bool _testCycleRunning;
        /// <summary>
        /// Marker of the test guardian whose drop is running right now. RedirectTestLoot,
        /// ReportBaseRoll and VerifyRewardRng read it; DropGuardianItems restores the previous
        /// value when the drop ends.
        /// </summary>
        private TestGuardian _activeTestLoot;
        private int _matchedTestRngCalls;
        private int _mismatchedTestRngCalls;

        /// <summary>
        /// Menu presentation loads before the toggles are added because they register under
        /// _menuName. Per-item checkboxes come later, once Start sees loading finished and the item
        /// catalog can be read.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _enabled = Config.Bind("General", "Enabled", true,
                "Replace the Aqueduct guardians' band rewards after the bands are unlocked.");
            _testCommands = Config.Bind("Testing", "Enable test commands", false,
                "Allow host-only ag_test_* console commands. Use in a separate test run. No restart required.");
            _logRolls = Config.Bind("Testing", "Log base item rolls", false,
                "Log the base item selected before Quality's native upgrade roll. No restart required.");
            LoadMenuPresentation();
            AddToggle(_enabled);
            AddToggle(_testCommands);
            AddToggle(_logRolls);
            // The DropItems hook changes rewards; the droplet hook only moves and logs test
            // pickups. Every hook and event added here is removed in OnDestroy.
            On.RoR2.MasterDropDroplet.DropItems += DropGuardianItems;
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 += RedirectTestLoot;
            SceneDirector.onPrePopulateSceneServer += BeginScene;
            Run.onRunStartGlobal += RunStarted;
            Run.onRunDestroyGlobal += RunEnded;
            NetworkUser.onNetworkUserUnlockablesUpdated += UserUnlockablesUpdated;
            // These tables are created at runtime rather than loaded as assets, so OnDestroy
            // destroys them.
            _replaceableTable = ScriptableObject.CreateInstance<GreenDropTable>();
            _replaceableTable.name = "AqueductGreensReplaceable";
            _replaceableTable.canDropBeReplaced = true;
            _fixedTable = ScriptableObject.CreateInstance<GreenDropTable>();
            _fixedTable.name = "AqueductGreensFixed";
            _fixedTable.canDropBeReplaced = false;
        }

        /// <summary>
        /// Coroutine that checks once per frame until the game reports loading finished, then
        /// builds the item list.
        /// </summary>
        private IEnumerator Start()
        {
            while (!RoR2Application.loadFinished)
                yield return null;
            InitializeItems();
        }

        /// <summary>
        /// Registers a checkbox under this mod's menu name; the label defaults to the config key.
        /// SetAllItems matches the returned option's Identifier against visible controls.
        /// </summary>
        private CheckBoxOption AddToggle(ConfigEntry<bool> entry, string displayName = null)
        {
            var option = new CheckBoxOption(entry, new CheckBoxConfig
            {
                name = displayName ?? entry.Definition.Key,
                restartRequired = false
            });
            ModSettingsManager.AddOption(option, PluginGuid, _menuName);
            return option;
        }

        private void InitializeItems()
        {
            // After one success or one failure, later calls return at once.
            if (_ready || _initializationFailed) return;
            try
            {
                _quality.Initialize();
                // Saving is suspended so each of the many Bind calls does not rewrite the config
                // file. The finally block turns saving back on and writes once.
                Config.SaveOnConfigSet = false;
                ModSettingsManager.AddOption(new GenericButtonOption("Allow all greens", "Allowed green items",
                    "Check every green item. This replaces your current guardian-item blacklist.", "Allow all",
                    () => SetAllItems(true)), PluginGuid, _menuName);
                ModSettingsManager.AddOption(new GenericButtonOption("Blacklist all greens", "Allowed green items",
                    "Uncheck every green item. Randomized guardians drop nothing until at least one item is allowed. First-unlock bands stay protected.", "Blacklist all",
                    () => SetAllItems(false)), PluginGuid, _menuName);
                // Builds the initial checkboxes. _ready is set only after this succeeds, so no
                // drop sees a half-built item list.
                RegisterNewGreenItems();
                _ready = true;
                Logger.LogInfo($"Version {PluginVersion}: registered {_items.Count} base green items. Both ScrapGreen and ScrapGreenSuppressed are excluded; Regenerating Scrap is allowed. Quality detected: {_quality.Installed}.");
            }
            catch (Exception ex)
            {
                // _ready stays false, so DropGuardianItemsCore hands every drop to the original
                // method and guardians keep their native rewards.
                _initializationFailed = true;
                Logger.LogError($"Item catalog could not be validated; keeping original rewards. {ex}");
            }
            finally
            {
                Config.SaveOnConfigSet = true;
                Config.Save();
            }
        }

        /// <summary>
        /// Can be called repeatedly: the set of already registered indices means each call adds
        /// only items not seen before. This lets CurrentPool and ag_quality pick up greens that
        /// appear after startup.
        /// </summary>
        private void RegisterNewGreenItems()
        {
            var registered = new HashSet<ItemIndex>(_items.Select(entry => entry.Item.itemIndex));
            var wasEnabled = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            var added = 0;
            try
            {
                // Sorting by localized name, then by ordinal internal name, gives a stable menu
                // order even when two items share a display name.
                foreach (var item in ItemCatalog.allItemDefs
                    .Where(item => item && item.tier == ItemTier.Tier2)
                    .OrderBy(item => Language.GetString(item.nameToken), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.name, StringComparer.Ordinal))
                {
                    // HashSet.Add returns false for an index already present, so a duplicate
                    // definition is skipped without a second Bind.
                    if (Exclusion(item) != null || !registered.Add(item.itemIndex)) continue;
                    var name = Language.GetString(item.nameToken);
                    // The config key is the internal item name, so a change of game language keeps
                    // the saved choices.
                    var config = Config.Bind("Allowed green items", item.name, true,
                        "Allow " + name + " as a guardian reward. Checked means allowed; unchecked means blacklisted. All qualities of this item follow this setting. The item must be available in the current run.");
                    var menu = AddToggle(config, name);
                    _items.Add(new ItemOption { Item = item, Allowed = config, MenuOption = menu });
                    added++;
                }
            }
            finally
            {
                // Restores the caller's save setting. A save happens here only when saving was on;
                // during InitializeItems it is off, and that method saves for itself.
                Config.SaveOnConfigSet = wasEnabled;
                if (added > 0 && wasEnabled) Config.Save();
            }
            // Logged only after initialization; the first batch is counted by InitializeItems' own
            // message.
            if (added > 0 && _ready)
                Logger.LogInfo($"Registered {added} additional green item(s) after catalog initialization.");
        }

        /// <summary>
        /// Applies one value to every registered item. Saving is suspended during the loop and done
        /// once at the end.
        /// </summary>
        private void SetAllItems(bool allowed)
        {
            // Only controls that are currently active in the scene are gathered; these are the
            // checkboxes of an open menu.
            var open = FindObjectsOfType<RiskOfOptions.Components.Options.ModSettingsBool>()
                .Where(control => control && control.gameObject.activeInHierarchy).ToArray();
            Config.SaveOnConfigSet = false;
            try
            {
                foreach (var item in _items)
                {
                    // SubmitValue on each visible control whose settingToken matches keeps an open
                    // menu in step with the new config value. A control that throws only logs a
                    // warning, and the config value below is still set.
                    foreach (var control in open.Where(control => control.settingToken == item.MenuOption.Identifier))
                        try { control.SubmitValue(allowed); }
                        catch (Exception ex) { Logger.LogWarning("Could not refresh a visible item checkbox: " + ex.Message); }
                    item.Allowed.Value = allowed;
                }
            }
            finally { Config.SaveOnConfigSet = true; Config.Save(); }
        }

        /// <summary>
        /// Returns null when the item is eligible, otherwise a reason string that ag_pool prints.
        /// Four facts go to GreenPolicy: tier 2, hidden, green scrap (by definition or by name),
        /// and whether the Quality integration reports the index as a variant.
        /// </summary>
        private string Exclusion(ItemDef item)
        {
            return GreenPolicy.Exclusion(item.tier == ItemTier.Tier2, item.hidden,
                item == RoR2Content.Items.ScrapGreen || GreenPolicy.IsGreenScrapName(item.name),
                _quality.IsVariant(item.itemIndex));
        }

        /// <summary>
        /// Built fresh on every call. An empty result means replaced guardian rewards are
        /// suppressed, not that bands come back.
        /// </summary>
        private List<PickupIndex> CurrentPool()
        {
            // Returns an empty list before the catalog is ready or outside a run.
            if (!_ready || !Run.instance) return new List<PickupIndex>();
            RegisterNewGreenItems();
            // Exclusion is re-checked for each registered entry. The allowed checkbox and run
            // availability (item available and its expansion not locked) then filter the entries.
            // Entries without a pickup index and duplicate pickups are removed.
            return GreenPolicy.EnabledAvailable(_items.Where(entry => Exclusion(entry.Item) == null),
                entry => entry.Allowed.Value,
                entry => Run.instance.IsItemAvailable(entry.Item.itemIndex) && !Run.instance.IsItemExpansionLocked(entry.Item.itemIndex))
                .Select(entry => PickupCatalog.FindPickupIndex(entry.Item.itemIndex))
                .Where(pickup => pickup != PickupIndex.none)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Uses the most recently loaded scene definition and its base scene name; returns false
        /// when no scene is recorded.
        /// </summary>
        private static bool IsAqueduct()
        {
            return SceneCatalog.mostRecentSceneDef &&
                SceneCatalog.mostRecentSceneDef.baseSceneName == "goolake";
        }

        /// <summary>
        /// Decides whether the bands must be protected, leaning toward true. Missing band items, no
        /// run, no network users, or a missing user or unlock list all give true. So does any user
        /// lacking the fire band, ice band or elemental rings unlockable that exists.
        /// </summary>
        private static bool SomeoneNeedsBands()
        {
            var fire = RoR2Content.Items.FireRing;
            var ice = RoR2Content.Items.IceRing;
            if (!fire || !ice || !Run.instance) return true;
            var elementalRings = UnlockableCatalog.GetUnlockableDef("Items.ElementalRings");
            var users = NetworkUser.readOnlyInstancesList;
            // With nobody connected, unlock state cannot be checked, so protection stays on.
            if (users.Count == 0) return true;
            foreach (var user in users)
            {
                if (!user || user.unlockables == null) return true;
                if (fire.unlockableDef && !user.unlockables.Contains(fire.unlockableDef)) return true;
                if (ice.unlockableDef && !user.unlockables.Contains(ice.unlockableDef)) return true;
                if (elementalRings && !user.unlockables.Contains(elementalRings)) return true;
            }
            // Reached only when every user holds every existing unlockable. For example, two users
            // who both hold all three give false here, and rewards may be randomized. If none of
            // the three unlockable definitions exist, this returns true.
            return !fire.unlockableDef && !ice.unlockableDef && !elementalRings;
        }

        /// <summary>
        /// Resets both reward streams, the natural label, the id counter and all check totals, so
        /// each run starts fresh.
        /// </summary>
        private void RunStarted(Run run)
        {
            _testRewardRandom.Reset();
            ResetNaturalRewardRandomness();
            _nextTestGuardianId = 0;
            _matchedTestRngCalls = _mismatchedTestRngCalls = 0;
            _testQualityTotals.Clear();
            // Only the server starts a visit, since the drop hook never replaces rewards on a
            // client.
            if (NetworkServer.active) _visit.Begin(SomeoneNeedsBands());
        }
        /// <summary>
        /// Clears every per-run state and any trays, and returns the test mode to Normal so a new
        /// run does not inherit it.
        /// </summary>
        private void RunEnded(Run run) { _visit.Clear(); ClearTestLootTrays(); _testMasters.Clear(); _testQualityTotals.Clear(); _testMode = TestMode.Normal; _testRewardRandom.Reset(); _matchedTestRngCalls = _mismatchedTestRngCalls = 0; ResetNaturalRewardRandomness(); }
        /// <summary>
        /// Each stage population starts a new visit from the unlock state at that moment and
        /// discards the previous stage's test masters and trays.
        /// </summary>
        private void BeginScene(SceneDirector director) { _testMasters.Clear(); ClearTestLootTrays(); _visit.Begin(SomeoneNeedsBands()); }
        /// <summary>
        /// Unlock updates are forwarded only on the server and only while on Aqueduct; elsewhere
        /// the next BeginScene recomputes the state.
        /// </summary>
        private void UserUnlockablesUpdated(NetworkUser user)
        { if (NetworkServer.active && IsAqueduct()) _visit.Observe(SomeoneNeedsBands());}

        /// <summary>
        /// True when the pickup's item is the fire or ice band; an unknown pickup gives false.
        /// </summary>
        private static bool IsBand(PickupIndex pickup)
        {
            var def = PickupCatalog.GetPickupDef(pickup);
            return def != null && (def.itemIndex == RoR2Content.Items.FireRing.itemIndex || def.itemIndex == RoR2Content.Items.IceRing.itemIndex);
        }
        /// <summary>
        /// Compares the table name with any "(Clone)" suffix removed, so instantiated copies of the
        /// band tables are recognized too.
        /// </summary>
        private static bool IsBandTable(PickupDropTable table)
        { return table && (table.name.Replace("(Clone)", "").Trim() == "dtFireRing" || table.name.Replace("(Clone)", "").Trim() == "dtIceRing"); }

        private static CharacterMaster DropMaster(MasterDropDroplet drop)
        {
            return drop.GetComponent<CharacterMaster>();
        }

        /// <summary>
        /// A master counts first by GreenPolicy's check of its name. Failing that, the body name
        /// and the droplet's band contents decide, and legacy entries with an empty pickupName are
        /// skipped before IsBand.
        /// </summary>
        private static bool IsGuardian(MasterDropDroplet drop)
        {
            var master = DropMaster(drop);
            if (!master) return false;
            if (GreenPolicy.IsNativeGuardianName(master.name)) return true;
            // An Elder Lemurian body only counts when it carries the band reward.
            var body = master.GetBody();
            return body && body.name.StartsWith("LemurianBruiserBody", StringComparison.Ordinal)
                && (drop.pickupsToDrop != null
                && drop.pickupsToDrop.Any(p => !string.IsNullOrEmpty(p.pickupName) && IsBand(p))
                || drop.dropTables != null && drop.dropTables.Any(IsBandTable));
        }

        /// <summary>
        /// Entry point for every MasterDropDroplet.DropItems call. A test marker only takes effect
        /// when test commands are on and the droplet is a recognized guardian.
        /// </summary>
        private void DropGuardianItems(On.RoR2.MasterDropDroplet.orig_DropItems orig, MasterDropDroplet self)
        {
            var marker = self.GetComponent<TestGuardian>();
            var previousLoot = _activeTestLoot;
            // The previous value is kept so the finally block can restore it; a drop that throws
            // leaves no marker behind.
            _activeTestLoot = marker && _testCommands.Value && IsGuardian(self) ? marker : null;
            try
            {
                // On the server, a test drop runs with the droplet's rng field handed to a
                // ScopedFieldOverride holding the test stream. Otherwise the using resource is
                // null, which C# allows and simply does not dispose.
                using (NetworkServer.active && _activeTestLoot
                    ? new ScopedFieldOverride<Xoroshiro128Plus>(self, DropRngField, _testRewardRandom.Get(Run.instance.seed)) : null)
                    DropGuardianItemsCore(orig, self, marker);
            }
            finally { _activeTestLoot = previousLoot; }
        }

        /// <summary>
        /// Does the actual reward swap once the drop has been cleared for replacement. The
        /// droplet's arrays are changed only while the original method runs.
        /// </summary>
        private void DropGuardianItemsCore(On.RoR2.MasterDropDroplet.orig_DropItems orig, MasterDropDroplet self, TestGuardian marker)
        {
            // Set before any checks, so TestCycle can count the drop even when the rewards stay
            // unchanged.
            if (marker) marker.DropHandlerObserved = true;
            bool isTestGuardian = marker && _testCommands.Value;
            // Any failed condition hands the drop to the original method untouched: a client, the
            // mod disabled, not ready, not on Aqueduct (unless a test guardian), or not a
            // guardian.
            if (!NetworkServer.active || !_enabled.Value || !_ready || (!IsAqueduct() && !isTestGuardian) || !IsGuardian(self))
            {
                orig(self);
                return;
            }
            // Unlock state is refreshed at the moment of death, before PreserveBands is read.
            _visit.Observe(SomeoneNeedsBands());
            bool preserveBands = _visit.PreserveBands;
            // Test modes override the visit: Random forces replacement, Locked forces protection,
            // and Normal keeps the real state.
            if (isTestGuardian && marker.Mode != TestMode.Normal)
                preserveBands = marker.Mode == TestMode.Locked;
            if (preserveBands)
            {
                if (isTestGuardian) Say("First-unlock protection: keeping this test guardian's native band reward.");
                orig(self);
                return;
            }

            // Original arrays are kept so the finally block can put them back.
            var originalPickups = self.pickupsToDrop;
            var originalTables = self.dropTables;
            var pool = CurrentPool();
            var fixedPickups = new List<SerializablePickupIndex>();
            // Both shared tables are reassigned on every replaced drop, so they always hold the
            // pool computed for the latest drop.
            _replaceableTable.Choices = pool;
            _fixedTable.Choices = pool;
            var fixedTables = new List<PickupDropTable>();
            // Legacy pickups go through RewardRouting with the band predicate, _fixedTable and
            // whether the pool is non-empty. Whatever it adds to fixedTables comes before the
            // replacements for the original tables below.
            RewardRouting.MoveFixedRewardsToTables(originalPickups, original =>
                !string.IsNullOrEmpty(original.pickupName) && IsBand(original),
                fixedPickups, fixedTables, _fixedTable, pool.Count > 0);
            // A native guardian with exactly one drop table has that table replaced even when its
            // name is not a band table name.
            bool replacesSimplePool = GreenPolicy.IsNativeGuardianName(DropMaster(self).name)
                && originalTables != null && originalTables.Length == 1;
            // Each original table is kept unless it is a band table or that single native table.
            // Such a table becomes the replaceable or fixed shared table, matching its own
            // canDropBeReplaced, or is dropped when the pool is empty. For example, a native
            // guardian whose one table allows replacement ends with [_replaceableTable], or with
            // no tables if every green is blacklisted.
            if (originalTables != null)
                foreach (var table in originalTables)
                    if (!IsBandTable(table) && !(replacesSimplePool && table))
                        fixedTables.Add(table);
                    else if (pool.Count > 0)
                        fixedTables.Add(table.canDropBeReplaced ? _replaceableTable : _fixedTable);
            // An empty pool does not restore the bands; the replaced table slots were simply left
            // out above.
            if (pool.Count == 0)
                Logger.LogWarning("No allowed, available greens: suppressing randomized guardian rewards. Enable at least one green item.");
            var previousNaturalLabel = _activeNaturalGuardianLabel;
            try
            {
                _inTestDrop = isTestGuardian;
                // A null array stays null when it was null before and nothing was added, so the
                // native method sees the same null or non-null shape.
                self.pickupsToDrop = originalPickups == null ? null : fixedPickups.ToArray();
                self.dropTables = originalTables == null && fixedTables.Count == 0 ? null : fixedTables.ToArray();
                // Natural drops get a label for logs and the RNG check; test drops identify
                // themselves through _activeTestLoot instead.
                if (!isTestGuardian) _activeNaturalGuardianLabel = NaturalGuardianLabel(DropMaster(self));
                // Test drops already run under the test stream set in DropGuardianItems; natural
                // replacement drops get the per-run natural stream here.
                using (isTestGuardian
                    ? null
                    : new ScopedFieldOverride<Xoroshiro128Plus>(self, DropRngField, _naturalRewardRandom.Get(Run.instance.seed)))
                    orig(self);
            }
            finally
            {
                // The droplet gets its original rewards back even if the original method throws,
                // so later drops start from the native data.
                self.pickupsToDrop = originalPickups;
                self.dropTables = originalTables;
                _inTestDrop = false;
                _activeNaturalGuardianLabel = previousNaturalLabel;
            }
        }

        /// <summary>
        /// Logs a base roll during any test drop, or for every roll when roll logging is on. It
        /// names the active test guardian first, otherwise a natural guardian if one is dropping.
        /// </summary>
        internal void ReportBaseRoll(PickupIndex pickup)
        {
            if (_inTestDrop || _logRolls.Value) Say(
                "Base item roll: " + ItemName(pickup) + " (Quality rolls afterward)." +
                (_activeTestLoot ? " Guardian=" + _activeTestLoot.Label + "." :
                    (_activeNaturalGuardianLabel != null ? " Guardian=" + _activeNaturalGuardianLabel + "." : "")));
        }

        /// <summary>
        /// Localized name followed by the internal name in brackets; an unknown pickup falls back
        /// to the index's own text.
        /// </summary>
        internal static string ItemName(PickupIndex pickup)
        {
            var def = PickupCatalog.GetPickupDef(pickup);
            return def != null ? Language.GetString(def.nameToken) + " [" + def.internalName + "]"
                : pickup.ToString();
        }

        internal static void Say(string message)
        {
            Debug.Log("[Aqueduct Greens] " + message);
        }

        /// <summary>
        /// Undoes what Awake and the test commands set up: hooks and events, addressable handles,
        /// trays, the runtime tables and the menu icon objects.
        /// </summary>
        private void OnDestroy()
        {
            On.RoR2.MasterDropDroplet.DropItems -= DropGuardianItems;
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 -= RedirectTestLoot;
            SceneDirector.onPrePopulateSceneServer -= BeginScene;
            Run.onRunStartGlobal -= RunStarted;
            Run.onRunDestroyGlobal -= RunEnded;
            NetworkUser.onNetworkUserUnlockablesUpdated -= UserUnlockablesUpdated;
            ReleaseGuardianAssetHandles();
            ClearTestLootTrays();
            if (_replaceableTable) Destroy(_replaceableTable);
            if (_fixedTable) Destroy(_fixedTable);
            if (_menuIcon) Destroy(_menuIcon);
            if (_menuIconTexture) Destroy(_menuIconTexture);
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Defaults used when mod-options.json is missing or leaves out a field; FromJsonOverwrite
        /// writes only the fields present in the JSON.
        /// </summary>
        [Serializable] private sealed class MenuPresentation { public string name = PluginName; public string description = ""; }
        /// <summary>
        /// Reads an optional menu name and description, then an optional icon, from the plugin
        /// DLL's folder. Any failure only logs a warning and keeps the defaults.
        /// </summary>
        private void LoadMenuPresentation()
        {
            string directory = Path.GetDirectoryName(typeof(AqueductGreensPlugin).Assembly.Location);
            var presentation = new MenuPresentation();
            try
            {
                string path = Path.Combine(directory, "mod-options.json");
                if (File.Exists(path)) JsonUtility.FromJsonOverwrite(File.ReadAllText(path), presentation);
            }
            catch (Exception ex) { Logger.LogWarning("Could not read mod-options.json; using default menu presentation. " + ex.Message); }
            // A blank or whitespace name falls back to PluginName; otherwise the name is trimmed.
            _menuName = string.IsNullOrWhiteSpace(presentation.name) ? PluginName : presentation.name.Trim();
            ModSettingsManager.SetModDescription(presentation.description ?? "", PluginGuid, _menuName);
            try
            {
                string iconPath = Path.Combine(directory, "options-icon.png");
                if (!File.Exists(iconPath)) return;
                // The 2x2 size is a placeholder: LoadImage resizes the texture to the image, and
                // its true argument makes the texture non-readable after upload. If loading fails,
                // the texture stays assigned and OnDestroy destroys it.
                _menuIconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(_menuIconTexture, File.ReadAllBytes(iconPath), true))
                    throw new InvalidDataException("options-icon.png is not a supported image.");
                // The sprite covers the whole loaded image with a centered pivot.
                _menuIcon = Sprite.Create(_menuIconTexture, new Rect(0f, 0f, _menuIconTexture.width, _menuIconTexture.height), new Vector2(.5f, .5f));
                ModSettingsManager.SetModIcon(_menuIcon, PluginGuid, _menuName);
            }
            catch (Exception ex) { Logger.LogWarning("Could not load the optional options-icon.png; gameplay settings are still available. " + ex.Message); }
        }

        /// <summary>
        /// Resets the natural stream, its active label and its match counters together, so checks
        /// from one run never carry into the next.
        /// </summary>
        private void ResetNaturalRewardRandomness()
        {
            _naturalRewardRandom.Reset();
            _activeNaturalGuardianLabel = null;
            _matchedNaturalRngCalls = _mismatchedNaturalRngCalls = 0;
        }

        /// <summary>
        /// Maps the fire and ice Elder Lemurian master names, ignoring case and any "(Clone)"
        /// suffix, to guardian labels. Any other master keeps its cleaned name with a generic
        /// suffix.
        /// </summary>
        private static string NaturalGuardianLabel(CharacterMaster master)
        {
            string name = master.name.Replace("(Clone)", "").Trim();
            if (string.Equals(name, "LemurianBruiserMasterFire", StringComparison.OrdinalIgnoreCase)) return "Kjaro (natural)";
            if (string.Equals(name, "LemurianBruiserMasterIce", StringComparison.OrdinalIgnoreCase)) return "Runald (natural)";
            return name + " (natural guardian reward)";
        }

        /// <summary>
        /// Only active while a natural replacement drop runs.
        /// </summary>
        private void VerifyNaturalRewardRng(Xoroshiro128Plus actual)
        {
            if (_activeNaturalGuardianLabel == null) return;
            // Matched means the RNG object a table received is the very instance Get returns for
            // this run. In other words, the override on the droplet's rng field reached the table;
            // any other instance is a mismatch and is always logged.
            bool matched = ReferenceEquals(actual, _naturalRewardRandom.Get(Run.instance.seed));
            if (matched) _matchedNaturalRngCalls++; else _mismatchedNaturalRngCalls++;
            if (_logRolls.Value || !matched)
                Say("NATURAL RNG CHECK: Guardian=" + _activeNaturalGuardianLabel + "; " + (matched ? "matched advancing natural stream" : "MISMATCH — unexpected native RNG") + ".");
        }

        /// <summary>
        /// Prints the natural match totals kept since the last reset.
        /// </summary>
        private void ReportNaturalRngTotals()
        {
            Say($"NATURAL RNG CHECKS (this run): matched={_matchedNaturalRngCalls}, mismatched={_mismatchedNaturalRngCalls}. First-unlock rewards use their original path; command tests use a separate stream.");
        }

        /// <summary>
        /// Server-only audit of the Quality integration. It stops after the summary when Quality is
        /// absent or its inspection API is unavailable.
        /// </summary>
        [ConCommand(commandName = "ag_quality", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer,
            helpText = "ag_quality [full]. Inspect Quality version/chance, green quality variants and run-rule availability; print cumulative test tiers.")]
        private static void QualityCommand(ConCommandArgs args)
        {
            if (!Instance || !Instance._ready) { Say("The mod is not ready."); return; }
            var mod = Instance; Say(mod._quality.Summary);
            if (!mod._quality.Installed) return;
            if (!mod._quality.CanInspectVariants)
            {
                Say("This Quality version does not expose the variant/rule inspection API. Native drops still use its normal hooks.");
                return;
            }
            // Any first argument other than "full", in any case, gives the short report.
            bool full = args.Count > 0 && string.Equals(args[0], "full", StringComparison.OrdinalIgnoreCase);
            // New greens are registered first, so the audit covers the same items that the pool
            // can draw from.
            mod.RegisterNewGreenItems();
            int registeredVariants = 0, disabledVariants = 0, missingVariants = 0;
            foreach (var entry in mod._items)
            {
                var variants = mod._quality.InspectVariants(entry.Item.itemIndex).ToArray();
                registeredVariants += variants.Count(status => status.Registered);
                disabledVariants += variants.Count(status => status.Registered && !status.RuleEnabled);
                // Each base item is expected to have four quality variants, so its shortfall is
                // four minus the registered ones; for example, three registered counts one
                // missing.
                missingVariants += 4 - variants.Count(status => status.Registered);
                // By default, skip an item whose four quality variants are all registered and enabled.
                // Any unusual/disabled/missing variant is still reported automatically. Add "full" for a complete table.
                if (!full && variants.Length == 4 && !variants.Any(status => !status.Registered || !status.RuleEnabled)) continue;
                // An item is listed when "full" is given, or when it has a variant that is
                // unregistered, disabled by run rules, or missing.
                Say("QUALITY VARIANTS: " + Language.GetString(entry.Item.nameToken) + ": " + string.Join(", ", variants.Select(status =>
                    status.Tier + "=" + (!status.Registered ? "not registered" : (status.RuleEnabled ? "enabled" : "disabled by run rules")))));
            }
            // Also prints the cumulative test tier totals, so one command shows both the setup and
            // the observed results.
            Say($"QUALITY AUDIT: {registeredVariants} registered green variants, {disabledVariants} disabled by current run rules, {missingVariants} missing. Base-item blacklists still apply to all qualities. ag_quality full lists every item.");
            mod.ReportTestQualityTotals();
        }

        /// <summary>
        /// Walks every tier-2 definition, counts exclusions by cause, and marks the audit FAIL when
        /// an eligible item has no checkbox. It never spawns or grants anything.
        /// </summary>
        [ConCommand(commandName = "ag_pool", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer,
            helpText = "ag_pool [full]. Audit summary; add full to list every green item and its status. Does not spawn or grant items.")]
        private static void PoolCommand(ConCommandArgs args)
        {
            if (!Instance || !Instance._ready) { Say("Item catalog is not ready."); return; }
            bool full = args.Count > 0 && string.Equals(args[0], "full", StringComparison.OrdinalIgnoreCase);
            var mod = Instance;
            var pool = mod.CurrentPool();
            var registered = new HashSet<ItemIndex>(mod._items.Select(entry => entry.Item.itemIndex));
            int missing = 0, excludedVariants = 0, excludedBases = 0, excludedHidden = 0;
            // The pool is computed once up front, which also registers any new greens before the
            // registered set is built.
            foreach (var item in ItemCatalog.allItemDefs
                .Where(item => item && item.tier == ItemTier.Tier2)
                .OrderBy(item => Language.GetString(item.nameToken), StringComparer.OrdinalIgnoreCase))
            {
                var exclusion = mod.Exclusion(item);
                if (exclusion != null)
                {
                    // Quality aliases are counted and skipped before the other causes, so they
                    // never add to the scrap or hidden counts. An item that is both scrap and
                    // hidden adds to both.
                    if (mod._quality.IsVariant(item.itemIndex)) { excludedVariants++; continue; }
                    if (item == RoR2Content.Items.ScrapGreen || GreenPolicy.IsGreenScrapName(item.name)) excludedBases++;
                    if (item.hidden) excludedHidden++;
                    if (full) Say("EXCLUDED: " + Language.GetString(item.nameToken) + " [" + item.name + "] — " + exclusion);
                    continue;
                }
                // Missing checkboxes are reported even without "full".
                if (!registered.Contains(item.itemIndex)) { missing++; Say("ERROR missing checkbox: " + item.name); continue; }
                if (!full) continue;
                var entry = mod._items.First(candidate => candidate.Item == item);
                var pickup = PickupCatalog.FindPickupIndex(item.itemIndex);
                // Status precedence: a blacklisted item is reported as such first, then no run,
                // then pool membership.
                string availability = !entry.Allowed.Value ? "BLACKLISTED" :
                    (!Run.instance ? "NO RUN" : (pool.Contains(pickup) ? "IN POOL" : "LOCKED/DISABLED IN RUN"));
                Say(availability + ": " + Language.GetString(item.nameToken) + " [" + item.name + "]");
            }
            // Counted only for the summary line; CurrentPool draws from tier 2 alone.
            int hexes = ItemCatalog.allItemDefs.Count(item => item && item.tier == (ItemTier)13);
            Say($"Version {PluginVersion} AUDIT {(missing == 0 ? "PASS" : "FAIL")}: {registered.Count} eligible base greens registered, {pool.Count} currently in pool, {missing} missing. Excluded: {excludedBases} green scrap definitions, {excludedHidden} hidden/internal greens, {excludedVariants} Quality aliases. {hexes} hexes are a separate tier. Regenerating Scrap stays eligible.");
            Say($"Quality installed: {mod._quality.Installed}. First-unlock protection this visit: {mod._visit.PreserveBands}. Test mode: {mod._testMode}. ag_pool full lists every item; ag_test_cycle 1 random spawns and kills one pair.");
        }

        /// <summary>
        /// Checks run in order: catalog ready, host with an active run, then the test toggle. The
        /// first failure prints its own hint and returns false.
        /// </summary>
        private static bool CheckTestCommand(ConCommandArgs args)
        {
            if (!Instance || !Instance._ready)
            {
                Say("The mod has not finished loading its item catalog.");
                return false;
            }
            if (!NetworkServer.active || !Run.instance)
            {
                Say("Start a run as the host first.");
                return false;
            }
            if (!Instance._testCommands.Value)
            {
                Say("Enable Testing > Enable test commands in Aqueduct Greens' Mod Options first.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pair count from the first argument, clamped to 1–10. With no argument it is 1; "25"
        /// gives 10, and "0" or a negative value gives 1.
        /// </summary>
        private static int PairCount(ConCommandArgs args)
        {
            return args.Count == 0 ? 1 : Math.Max(1, Math.Min(10, args.GetArgInt(0)));
        }

        /// <summary>
        /// Prefers the sender's body, then the sending local user's cached body, then the first
        /// local user's body; it may return null.
        /// </summary>
        private static CharacterBody ResolvePlayer(ConCommandArgs args)
        {
            if (args.senderBody) return args.senderBody;
            if (args.localUserSender != null && args.localUserSender.cachedBody)
                return args.localUserSender.cachedBody;
            return LocalUserManager.GetFirstLocalUser()?.cachedBody;
        }

        /// <summary>
        /// The mode is an optional second argument.
        /// </summary>
        private static bool ApplyOptionalMode(ConCommandArgs args)
        {
            if (args.Count < 2) return true;
            // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers outside the
            // enum's members.
            if (!Enum.TryParse(args[1], true, out TestMode mode) || !Enum.IsDefined(typeof(TestMode), mode))
            {
                Say("Mode must be normal, random, or locked.");
                return false;
            }
            // Stored as the global mode, so later spawns without a mode argument keep using it.
            Instance._testMode = mode;
            return true;
        }

        /// <summary>
        /// Requires exactly one argument and only changes the mode for guardians spawned
        /// afterwards.
        /// </summary>
        [ConCommand(commandName = "ag_test_mode", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer,
            helpText = "ag_test_mode normal|random|locked. Only affects newly spawned test guardians, never your save or natural guardians.")]
        private static void TestModeCommand(ConCommandArgs args)
        {
            if (!CheckTestCommand(args)) return;
            // Any count other than one, or an unknown name, prints the usage line and leaves the
            // mode unchanged.
            if (args.Count != 1 || !Enum.TryParse(args[0], true, out TestMode mode) || !Enum.IsDefined(typeof(TestMode), mode))
            {
                Say("Usage: ag_test_mode normal|random|locked");
                return;
            }
            Instance._testMode = mode;
            Say($"New test guardians use {mode} mode. Normal uses actual unlock state; Random simulates unlocked; Locked simulates first-unlock protection. Natural guardians and profile unlocks are unchanged.");
        }

        /// <summary>
        /// True only for a master whose body exists and whose health component reports alive.
        /// </summary>
        private static bool HasLiveBody(CharacterMaster master)
        {
            if (!master) return false;
            var body = master.GetBody();
            return body && body.healthComponent && body.healthComponent.alive;
        }

        /// <summary>
        /// Loads the guardian prefabs and spawns pairs without killing them.
        /// </summary>
        [ConCommand(commandName = "ag_test_spawn", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer,
            helpText = "ag_test_spawn [pairs:1-10] [normal|random|locked]. Spawn the actual native band guardians nearby, with AI disabled.")]
        private static void TestSpawnCommand(ConCommandArgs args)
        {
            if (!CheckTestCommand(args) || !ApplyOptionalMode(args)) return;
            var player = ResolvePlayer(args);
            if (!player)
            {
                Say("You need a living player body.");
                return;
            }
            // Only one test coroutine may run at a time.
            if (Instance._testCycleRunning)
            {
                Say("A guardian test is already running.");
                return;
            }
            // The flag is set before the coroutine starts, so a second command is refused.
            // GuardTest clears it when spawning finishes or fails.
            Instance._testCycleRunning = true;
            Say($"Version {PluginVersion}: loading native guardians for a spawn-only test.");
            Instance.StartCoroutine(Instance.GuardTest(Instance.SpawnAfterLoading(player, PairCount(args))));
        }

        /// <summary>
        /// Kills only living marked test masters; natural guardians are never touched.
        /// </summary>
        [ConCommand(commandName = "ag_test_kill", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer,
            helpText = "Instantly kill only living guardians spawned with Aqueduct Greens' test commands.")]
        private static void TestKillCommand(ConCommandArgs args)
        {
            if (CheckTestCommand(args)) Instance.KillTestGuardians();
        }

        /// <summary>
        /// Unlike ag_test_spawn, this does not set the running flag itself. TestCycle sets it on
        /// its first step, which StartCoroutine runs immediately.
        /// </summary>
        [ConCommand(commandName = "ag_test_cycle", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer,
            helpText = "ag_test_cycle [pairs:1-10] [normal|random|locked]. Spawn native guardians, wait for their bodies, then instantly kill that batch.")]
        private static void TestCycleCommand(ConCommandArgs args)
        {
            if (!CheckTestCommand(args) || !ApplyOptionalMode(args)) return;
            var player = ResolvePlayer(args);
            if (!player)
            {
                Say("TEST STOPPED: no living host player body was found. Spawn your survivor and resume gameplay first.");
                return;
            }
            if (Instance._testCycleRunning)
            {
                Say("A test cycle is already running.");
                return;
            }
            // PairCount is evaluated twice from the same arguments, so the announced count and the
            // spawned count agree.
            Say($"Version {PluginVersion}: starting test with {PairCount(args)} pair(s), mode {Instance._testMode}. Let gameplay run briefly while their bodies initialize.");
            Instance.StartCoroutine(Instance.GuardTest(Instance.TestCycle(player, PairCount(args))));
        }

        /// <summary>
        /// Drives an inner coroutine by hand, so an exception in any step is caught, reported and
        /// logged, and ends the test rather than propagating into Unity's coroutine runner.
        /// </summary>
        private IEnumerator GuardTest(IEnumerator steps)
        {
            // Steps are pulled one at a time and each yielded value is passed on unchanged, so the
            // inner coroutine's frame waits are kept.
            try
            {
                while (true)
                {
                    bool moved = false;
                    object current = null;
                    Exception failure = null;
                    // Step outside the yield: C# does not allow a yield inside a try block that has a catch.
                    try { moved = steps.MoveNext(); if (moved) current = steps.Current; }
                    catch (Exception ex) { failure = ex; }
                    if (failure != null)
                    {
                        Say("TEST FAILED: " + failure.GetType().Name + ": " + failure.Message + ". See LogOutput.log for the stack trace.");
                        Logger.LogError(failure);
                        break;
                    }
                    if (!moved) break;
                    yield return current;
                }
            }
            finally
            {
                (steps as IDisposable)?.Dispose();
                // Disposing the inner enumerator runs its own finally blocks when the test stops
                // early, and the running flag is cleared in every outcome.
                _testCycleRunning = false;
            }
        }

        /// <summary>
        /// Full test: load prefabs, spawn, wait for bodies, kill the batch through the normal death
        /// path, then report how many drop callbacks were seen.
        /// </summary>
        private IEnumerator TestCycle(CharacterBody player, int pairs)
        {
            // Set on the first step, which runs synchronously inside StartCoroutine.
            _testCycleRunning = true;
            try
            {
                // Prefab loading errors are thrown and reach GuardTest, which reports them.
                var loading = LoadGuardianPrefabs();
                while (loading.MoveNext()) yield return loading.Current;
                if (!player)
                {
                    Say("TEST STOPPED: host player body disappeared while loading assets.");
                    yield break;
                }
                var spawned = SpawnTestGuardians(player, pairs);
                // Zero masters means the prefabs could not be used or every summon failed; the
                // failure was already printed by SpawnTestGuardians.
                if (spawned.Count == 0)
                {
                    Say("TEST FAILED: no native guardian masters were summoned. See the preceding failure line or run ag_test_info.");
                    yield break;
                }

                // Let the spawned guardians finish body setup before checking them.
                yield return null;
                // Two frames let the summoned masters create their bodies before the living check
                // starts.
                yield return null;
                // Real time keeps advancing while the game is paused, so the wait ends after 15
                // seconds even then. Masters still without a living body are reported and kept for
                // ag_test_kill.
                float deadline = Time.realtimeSinceStartup + 15f;
                while (spawned.Any(master => !HasLiveBody(master)) && Time.realtimeSinceStartup < deadline)
                    yield return null;
                yield return null;

                // Only masters with a living body are killed and counted, so a pending master
                // never shows up as a failed drop.
                var ready = spawned.Where(HasLiveBody).ToList();
                foreach (var master in ready)
                    Say("READY: " + master.name + "; " + DescribeDropHandler(master.GetComponent<MasterDropDroplet>()));
                // Bodies that did not appear in time are reported but stay in the tracked list for
                // a later retry.
                if (ready.Count < spawned.Count)
                    Say($"BODY TIMEOUT: {ready.Count}/{spawned.Count} guardians have living bodies. Pending masters are retained for ag_test_kill; unpause gameplay and retry that command.");

                // Use the engine's ordinary death/drop path instead of DropItems. The optional
                // loot anchor only changes rigidbody spawn position, not reward selection.
                KillTestGuardians(ready);
                // Two frames let death and drop handlers run before the DropHandlerObserved flags
                // are counted.
                yield return null;
                yield return null;
                // A drop counts as observed once DropGuardianItemsCore has flagged the master's
                // marker, whether or not its rewards were replaced.
                int observedDrops = ready.Count(master => master && master.GetComponent<TestGuardian>() && master.GetComponent<TestGuardian>().DropHandlerObserved);
                Say($"TEST RESULT: {ready.Count} living guardian(s) were targeted; native drop callbacks observed for {observedDrops}. ag_pool only audits items; it never spawns enemies.");
            }
            finally
            {
                _testCycleRunning = false;
            }
        }

        /// <summary>
        /// Spawn-only variant: same loading and player check as TestCycle, but the spawned masters
        /// are left alive.
        /// </summary>
        private IEnumerator SpawnAfterLoading(CharacterBody player, int pairs)
        {
            var loading = LoadGuardianPrefabs();
            while (loading.MoveNext()) yield return loading.Current;
            if (!player)
            {
                Say("TEST STOPPED: host player body disappeared while loading assets.");
                yield break;
            }
            SpawnTestGuardians(player, pairs);
        }

        /// <summary>
        /// Resolves each prefab from the cache, then MasterCatalog, then Addressables by GUID with
        /// a 15-second real-time limit. Failures are thrown for GuardTest to report.
        /// </summary>
        private IEnumerator LoadGuardianPrefabs()
        {
            var names = new[] { "LemurianBruiserMasterFire", "LemurianBruiserMasterIce" };
            var guids = new[] { KjaroGuid, RunaldGuid };
            var prefabs = new[] { _kjaroPrefab, _runaldPrefab };
            for (int i = 0; i < prefabs.Length; i++)
            {
                // The local array starts from the cached fields, so a previously loaded prefab
                // skips both lookups.
                if (!prefabs[i]) prefabs[i] = MasterCatalog.FindMasterPrefab(names[i]);
                if (!prefabs[i])
                {
                    // Loads the actual native prefab by GUID; it never substitutes a Lemurian.
                    Say("Loading native asset " + names[i] + " asynchronously; it was not found in MasterCatalog.");
                    // The GUIDs point to the native master prefabs.
                    var handle = Addressables.LoadAssetAsync<GameObject>(guids[i]);
                    // Stored before waiting, so even a timed-out or failed load is released in
                    // OnDestroy.
                    _guardianAssetHandles.Add(handle);
                    float deadline = Time.realtimeSinceStartup + 15f;
                    while (!handle.IsDone && Time.realtimeSinceStartup < deadline)
                        yield return null;
                    // A timeout throws rather than falling back, so a test never runs with only
                    // one guardian.
                    if (!handle.IsDone) throw new TimeoutException("Native guardian asset " + names[i] + " did not load in 15 seconds.");
                    if (handle.Status != AsyncOperationStatus.Succeeded || !handle.Result)
                        throw new InvalidOperationException("Native guardian asset " + names[i] + " could not be loaded.", handle.OperationException);
                    prefabs[i] = handle.Result;
                }
            }
            // The cache fields are written only after both prefabs resolve, so a failure leaves
            // the previous cache unchanged.
            _kjaroPrefab = prefabs[0];
            _runaldPrefab = prefabs[1];
        }

        /// <summary>
        /// Releases only handles that are still valid, then empties the list so a second call does
        /// nothing.
        /// </summary>
        private void ReleaseGuardianAssetHandles()
        {
            foreach (var handle in _guardianAssetHandles)
                if (handle.IsValid()) Addressables.Release(handle);
            _guardianAssetHandles.Clear();
        }

        /// <summary>
        /// Places pairs in a grid ahead of the player and returns the masters that were actually
        /// summoned. All of them share one loot anchor.
        /// </summary>
        private List<CharacterMaster> SpawnTestGuardians(CharacterBody player, int pairs)
        {
            var spawned = new List<CharacterMaster>();
            // Both prefabs must exist and carry a CharacterMaster, otherwise nothing is spawned
            // and the empty list is returned.
            if (!_kjaroPrefab || !_runaldPrefab || !_kjaroPrefab.GetComponent<CharacterMaster>() || !_runaldPrefab.GetComponent<CharacterMaster>())
            {
                Say("SPAWN FAILED: could not load both native guardian CharacterMaster prefabs. No ordinary Elder Lemurian was substituted.");
                return spawned;
            }
            Say("Native prefab " + _kjaroPrefab.name + ": " + DescribeDropHandler(_kjaroPrefab.GetComponent<MasterDropDroplet>()));
            Say("Native prefab " + _runaldPrefab.name + ": " + DescribeDropHandler(_runaldPrefab.GetComponent<MasterDropDroplet>()));

            // The aim direction is flattened onto the horizontal plane.
            var forward = player.inputBank ? player.inputBank.aimDirection : player.transform.forward;
            forward.y = 0f;
            // A near-vertical aim flattens to almost zero, so world forward is used to keep
            // Normalize meaningful.
            if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            forward.Normalize();
            // Cross of up and forward gives the player's right on the horizontal plane.
            var right = Vector3.Cross(Vector3.up, forward);

            // One tray anchor for the whole batch; a nearby existing tray is reused.
            var lootAnchor = CreateTestLootTray(player.footPosition, forward);
            for (int i = 0; i < pairs; i++)
            {
                // Rows of three: row i/3 sits 10 units ahead plus 4 per row, and column i%3 is
                // shifted by -7, 0 or +7 to the right. For example, i=4 is row 1 and column 0,
                // centered 14 units straight ahead; Kjaro stands 2 units left of that center and
                // Runald 2 units right.
                var center = player.footPosition + forward * (10f + (i / 3) * 4f) + right * ((i % 3 - 1) * 7f);
                Spawn(_kjaroPrefab, center - right * 2f);
                Spawn(_runaldPrefab, center + right * 2f);
            }
            Say($"Spawned {spawned.Count} native test guardians in {_testMode} mode. AI disabled. ag_test_kill kills only these marked test spawns.");
            return spawned;

            // Drops the position onto ground found by a downward ray from 20 units above, then
            // summons on the monster team ignoring team limits, facing back toward the player.
            void Spawn(GameObject prefab, Vector3 position)
            {
                // Without a world hit within 80 units, the unadjusted position is used.
                if (Physics.Raycast(position + Vector3.up * 20f, Vector3.down, out var hit, 80f, LayerIndex.world.mask))
                    position = hit.point + Vector3.up * 1.0f;
                // The summon ignores team member limits, so test pairs spawn even when the monster
                // team is full.
                var summon = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = position,
                    rotation = Quaternion.LookRotation(-forward),
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    preSpawnSetupCallback = summoned =>
                    {
                        // The marker is added in the pre-spawn callback, so the master is
                        // recognized as a test guardian from the moment it exists.
                        var guardian = summoned.gameObject.AddComponent<TestGuardian>();
                        guardian.Mode = _testMode;
                        guardian.LootAnchor = lootAnchor;
                        guardian.Label = (prefab == _kjaroPrefab ? "Kjaro" : "Runald") + " #" + (++_nextTestGuardianId);
                        // Every BaseAI component is disabled, leaving the guardians idle.
                        var ai = summoned.GetComponents<RoR2.CharacterAI.BaseAI>();
                        for (int i = 0; i < ai.Length; i++) ai[i].enabled = false;
                    }
                };
                var master = summon.Perform();
                if (master)
                {
                    // The marker is added again only if the callback did not, and the label is
                    // assigned only when empty. This way each guardian takes exactly one id.
                    var marker = master.GetComponent<TestGuardian>() ?? master.gameObject.AddComponent<TestGuardian>();
                    marker.Mode = _testMode;
                    marker.LootAnchor = lootAnchor;
                    // The label uses "Kjaro" only when this prefab is the cached Kjaro prefab;
                    // every other prefab is labeled "Runald".
                    if (string.IsNullOrEmpty(marker.Label)) marker.Label = (prefab == _kjaroPrefab ? "Kjaro" : "Runald") + " #" + (++_nextTestGuardianId);
                    spawned.Add(master);
                    _testMasters.Add(master);
                }
                else Say("SPAWN FAILED: MasterSummon returned no master for " + prefab.name + ".");
            }
        }

        /// <summary>
        /// Kills marked masters from the given list, or from all tracked masters, then prints the
        /// running quality totals.
        /// </summary>
        private void KillTestGuardians(List<CharacterMaster> selected = null)
        {
            int killed = 0;
            // A copy is iterated, so the tracked list can be pruned afterwards without disturbing
            // the loop.
            foreach (var master in (selected ?? _testMasters).ToArray())
            {
                if (!master || !master.GetComponent<TestGuardian>()) continue;
                var body = master.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    body.healthComponent.Suicide(null, null, default);
                    killed++;
                }
            }
            // Prunes destroyed masters and those whose body is dead; masters with no body yet stay
            // tracked for a later retry.
            _testMasters.RemoveAll(master => !master || (master.GetBody() && master.GetBody().healthComponent && !master.GetBody().healthComponent.alive));
            Say($"Instantly killed {killed} test guardians through their normal death/drop handlers.");
            ReportTestQualityTotals();
        }

        /// <summary>
        /// One-line summary of a droplet's tables, legacy pickup names and guardian recognition,
        /// used in spawn and info messages.
        /// </summary>
        private static string DescribeDropHandler(MasterDropDroplet drop)
        {
            if (!drop) return "NO MasterDropDroplet component";
            string tables = drop.dropTables == null ? "null" : string.Join(", ", drop.dropTables.Select(table => table ? table.name : "null"));
            string legacy = drop.pickupsToDrop == null ? "null" : string.Join(", ", drop.pickupsToDrop.Select(pickup => pickup.pickupName ?? "null"));
            return $"tables=[{tables}], legacy=[{legacy}], recognized={IsGuardian(drop)}";
        }

        /// <summary>
        /// Needs only the plugin instance, so it works before readiness and outside a run.
        /// </summary>
        [ConCommand(commandName = "ag_test_info", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer,
            helpText = "Print the loaded mod version, player context, native guardian prefab metadata, and pending test bodies.")]
        private static void TestInfoCommand(ConCommandArgs args)
        {
            // Unlike the other test commands, this does not check readiness, hosting or the test
            // toggle.
            if (!Instance) return;
            var player = ResolvePlayer(args);
            Say($"Version {PluginVersion}; ready={Instance._ready}; enabled={Instance._enabled.Value}; testCommands={Instance._testCommands.Value}; server={NetworkServer.active}; playerBody={(player ? player.name : "none")}; testRunning={Instance._testCycleRunning}.");
            Say("Marked test guardians share one advancing native reward RNG for this run. Each base/final drop log names its guardian.");
            Instance.ReportNaturalRngTotals();
            foreach (string name in new[] { "LemurianBruiserMasterFire", "LemurianBruiserMasterIce" })
            {
                var master = MasterCatalog.FindMasterPrefab(name);
                Say("Catalog " + name + ": " + (master ? DescribeDropHandler(master.GetComponent<MasterDropDroplet>()) : "not registered"));
            }
            foreach (var master in Instance._testMasters.Where(master => master))
                Say($"Tracked {master.name}: liveBody={HasLiveBody(master)}; {DescribeDropHandler(master.GetComponent<MasterDropDroplet>())}");
        }

        /// <summary>
        /// Returns the point that test drops start above.
        /// </summary>
        private Vector3 CreateTestLootTray(Vector3 playerFeet, Vector3 forward)
        {
            // A solid, visible tray keeps test pickups out of hazards while preserving their physical drop event.
            var anchor = playerFeet + forward * 6f;
            // Any tray whose position is within 20 units of the new anchor (squared distance under
            // 400) is reused, so batches spawned nearby share one tray.
            foreach (var existing in _testLootTrays)
            {
                if (!existing) continue;
                var delta = existing.transform.position - anchor;
                // Drops start 2.75 units above the reused tray's center.
                if (delta.sqrMagnitude < 20f * 20f) return existing.transform.position + Vector3.up * 2.75f;
            }
            float groundY = playerFeet.y;
            // Hits against trigger colliders are ignored; without a ground hit, the tray sits at
            // the player's foot height.
            if (Physics.Raycast(anchor + Vector3.up * 20f, Vector3.down, out var hit, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                groundY = hit.point.y;

            // A primitive cube with its collider becomes an 8 by 8 slab, half a unit thick,
            // centered on the ground point.
            var tray = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tray.name = "Aqueduct Greens test loot tray";
            int layer = LayerMask.NameToLayer("World");
            if (layer >= 0) tray.layer = layer;
            // Only the horizontal anchor is used; the height comes from the ground ray.
            tray.transform.position = new Vector3(anchor.x, groundY, anchor.z);
            tray.transform.localScale = new Vector3(8f, .5f, 8f);
            _testLootTrays.Add(tray);
            Say("A small test loot tray is placed nearby. Test drops are moved above it after their native Quality roll.");
            // Same height above the center as for a reused tray.
            return tray.transform.position + Vector3.up * 2.75f;
        }

        /// <summary>
        /// Passes natural pickups through unchanged and only logs them; moves test pickups onto the
        /// tray and tallies their quality.
        /// </summary>
        private void RedirectTestLoot(On.RoR2.PickupDropletController.orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig,
            GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // No test guardian is currently dropping.
            if (!NetworkServer.active || !_activeTestLoot)
            {
                orig(pickupInfo, position, velocity);
                if (NetworkServer.active && _activeNaturalGuardianLabel != null && _logRolls.Value)
                {
                    var pickup = pickupInfo.pickup.pickupIndex;
                    Say("FINAL GUARDIAN DROP: " + ItemName(pickup) + " — " + _quality.GetQualityName(pickup)
                        + ". Guardian=" + _activeNaturalGuardianLabel + ". Native drop position preserved.");
                }
                return;
            }
            // Keep the native Quality pickup and rigidbody type, but move only this test-drop event's visible start point.
            var before = new HashSet<int>(FindObjectsOfType<PickupDropletController>().Select(drop => drop.GetInstanceID()));
            // UnityEngine.Random scatters the start point, so positioning draws nothing from the
            // reward streams.
            var offset = UnityEngine.Random.insideUnitCircle;
            position = _activeTestLoot.LootAnchor + new Vector3(offset.x, 0f, offset.y);
            // The original velocity is replaced by a straight upward launch, so the pickup falls
            // back onto the tray.
            velocity = Vector3.up * 7f;
            orig(pickupInfo, position, velocity);
            foreach (var droplet in FindObjectsOfType<PickupDropletController>())
            {
                if (before.Contains(droplet.GetInstanceID())) continue;
                // Continuous collision keeps fast droplets from passing through the tray.
                var body = droplet.GetComponent<Rigidbody>();
                // Kinematic bodies get ContinuousSpeculative because Unity's ContinuousDynamic
                // mode applies only to non-kinematic bodies.
                if (body) body.collisionDetectionMode = body.isKinematic ? CollisionDetectionMode.ContinuousSpeculative : CollisionDetectionMode.ContinuousDynamic;
            }
            // The pickup index is read from the info passed to the original method, after any
            // quality upgrade has already been applied to it.
            var pickupIndex = pickupInfo.pickup.pickupIndex;
            string tier = _quality.GetQualityName(pickupIndex);
            // TryGetValue leaves count at 0 for a tier seen for the first time.
            _testQualityTotals.TryGetValue(tier, out int count);
            _testQualityTotals[tier] = count + 1;
            Say("FINAL TEST DROP: " + ItemName(pickupIndex) + " — " + tier + ". Guardian=" + _activeTestLoot.Label + ". Native Quality roll preserved.");
        }

        /// <summary>
        /// Prints the test totals kept since the last reset.
        /// </summary>
        private void ReportTestQualityTotals()
        {
            // Only these five names are printed. A name of any other kind returned by the Quality
            // integration is still counted but not shown.
            var labels = new[] { "base quality", "Uncommon", "Rare", "Epic", "Legendary" };
            Say("TEST QUALITY TOTALS (this run): " + string.Join(", ", labels.Select(tier =>
                tier + "=" + (_testQualityTotals.TryGetValue(tier, out int count) ? count : 0))));
            Say($"TEST RNG CHECKS (this run): matched={_matchedTestRngCalls}, mismatched={_mismatchedTestRngCalls}. Counts reflect actual RNG arguments received by the native table path.");
        }

        /// <summary>
        /// Destroys trays that still exist, then forgets all of them.
        /// </summary>
        private void ClearTestLootTrays()
        {
            foreach (var tray in _testLootTrays)
                if (tray) Destroy(tray);
            _testLootTrays.Clear();
        }

        /// <summary>
        /// Receives the RNG a drop table was given. Outside a test drop it defers to the natural
        /// check; during one it compares against the test stream instance.
        /// </summary>
        internal void VerifyRewardRng(Xoroshiro128Plus actual)
        {
            // Without an active test marker, the check is handed to the natural verifier.
            if (!_activeTestLoot) { VerifyNaturalRewardRng(actual); return; }
            if (ReferenceEquals(actual, _testRewardRandom.Get(Run.instance.seed))) _matchedTestRngCalls++;
            else { _mismatchedTestRngCalls++; Say("TEST RNG MISMATCH: Guardian=" + _activeTestLoot.Label + ". The native table received a different RNG; retain this log for diagnosis."); }
        }

        /// <summary>
        /// Links one base green to its allow setting and to the checkbox that SetAllItems
        /// refreshes.
        /// </summary>
        private sealed class ItemOption
        {
            internal ItemDef Item;
            internal ConfigEntry<bool> Allowed;
            internal CheckBoxOption MenuOption;
        }
    }
}
