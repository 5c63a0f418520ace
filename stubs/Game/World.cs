// Stand-in for the game's world (RoR2): the run with its rule book, stages, the local user with its
// unlockables and body, masters, bodies and their death, the masters' drops, pickup droplets, and the
// generated hook events (On.RoR2) that plug-ins add to the game's methods.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// The items and expansions named at run start are disabled.
    public class RuleBook
    {
        readonly HashSet<string> _disabled;
        internal RuleBook(IEnumerable<string> disabled) => _disabled = new HashSet<string>(disabled, StringComparer.OrdinalIgnoreCase);
        public bool IsItemEnabled(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) is var item && item && !_disabled.Contains(item.name);
        internal bool IsExpansionEnabled(string expansion) => !_disabled.Contains(expansion);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public ulong seed;
        public RuleBook ruleBook;
        internal Xoroshiro128Plus runRNG;

        public bool IsItemAvailable(ItemIndex itemIndex) => ruleBook.IsItemEnabled(itemIndex);
        public bool IsItemExpansionLocked(ItemIndex itemIndex)
        {
            var item = ItemCatalog.GetItemDef(itemIndex);
            return item && item.requiredExpansion != null && !ruleBook.IsExpansionEnabled(item.requiredExpansion);
        }

        /// Hosts a new run on golemplains and spawns the local player's body.
        internal static void Begin(IEnumerable<string> disabled)
        {
            if (instance) Destroy(instance.gameObject);
            var run = new GameObject("Run").AddComponent<Run>();
            run.seed = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
            run.runRNG = new Xoroshiro128Plus(run.seed);
            run.ruleBook = new RuleBook(disabled);
            instance = run;
            NetworkServer.active = true;
            onRunStartGlobal?.Invoke(run);
            // The first stage is always golemplains here, while the game picks it from its pool of
            // starting stages.
            SceneDirector.StartStage("golemplains");
            var player = new GameObject("CommandoBody(Clone)");
            player.AddComponent<CharacterBody>();
            player.AddComponent<HealthComponent>();
            player.AddComponent<InputBankTest>().aimDirection = Vector3.forward;
            LocalUserManager.GetFirstLocalUser().cachedBody = player.GetComponent<CharacterBody>();
        }

        void OnDestroy()
        {
            if (instance != this) return;
            onRunDestroyGlobal?.Invoke(this);
            foreach (var obj in FindObjectsOfType<Component>().Where(obj => obj is CharacterBody || obj is CharacterMaster || obj is PickupDropletController))
                Destroy(obj.gameObject);
            instance = null;
            NetworkServer.active = false;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;

        internal static void StartStage(string sceneName)
        {
            SceneCatalog.mostRecentSceneDef = SceneCatalog.scenes[sceneName];
            foreach (var director in FindObjectsOfType<SceneDirector>()) Destroy(director.gameObject);
            onPrePopulateSceneServer?.Invoke(new GameObject("Director").AddComponent<SceneDirector>());
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> _instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = _instances.AsReadOnly();
        public static event Action<NetworkUser> onNetworkUserUnlockablesUpdated;

        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();

        void Awake() => _instances.Add(this);
        void OnDestroy() => _instances.Remove(this);

        internal void Grant(UnlockableDef unlockable)
        {
            if (!unlockables.Contains(unlockable)) unlockables.Add(unlockable);
            onNetworkUserUnlockablesUpdated?.Invoke(this);
        }
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        static readonly LocalUser _first = new LocalUser();
        public static LocalUser GetFirstLocalUser() => _first;
    }

    public enum TeamIndex { Neutral, Player, Monster }

    [Flags]
    public enum DamageType : uint { Generic = 0 }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { mask = 1 << LayerMask.NameToLayer("World") };
        public int mask;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        CharacterBody _body;

        public CharacterBody GetBody() => _body;

        internal void SpawnBody(Vector3 position, Quaternion rotation)
        {
            var body = Instantiate(bodyPrefab);
            body.transform.position = position;
            body.transform.rotation = rotation;
            _body = body.GetComponent<CharacterBody>();
            _body.master = this;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        /// <summary>
        /// This is the transform's own position here, while the game's is lower, at the bottom of
        /// the body.
        /// </summary>
        public Vector3 footPosition => transform.position;
    }

    public class HealthComponent : MonoBehaviour
    {
        public bool alive { get; private set; } = true;

        /// Kills the body; its master's death drops the master's items.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = default)
        {
            // The killer, inflictor and damage type are ignored, and no damage or global death
            // events run here; only the master's drop follows.
            if (!alive) return;
            alive = false;
            var master = GetComponent<CharacterBody>().master;
            var drop = master ? master.GetComponent<MasterDropDroplet>() : null;
            if (drop) drop.DropItems();
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection;
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public TeamIndex? teamIndexOverride;
        /// <summary>
        /// Never read here, so a full team never blocks a summon. In the game, Perform returns null
        /// for a team at its member limit unless this is set.
        /// </summary>
        public bool ignoreTeamMemberLimit;
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform()
        {
            var master = masterPrefab ? UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>() : null;
            if (!master) return null;
            master.teamIndex = teamIndexOverride ?? master.teamIndex;
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class MasterDropDroplet : MonoBehaviour
    {
        public SerializablePickupIndex[] pickupsToDrop;
        public PickupDropTable[] dropTables;
        private Xoroshiro128Plus rng;

        void Awake()
        {
            if (Run.instance) rng = new Xoroshiro128Plus(Run.instance.runRNG.nextUlong);
        }

        public void DropItems() => global::On.RoR2.MasterDropDroplet.Invoke(this);

        /// The game's own DropItems: a droplet for each fixed pickup and each table's roll, at the body.
        internal void DropItemsOriginal()
        {
            var position = GetComponent<CharacterMaster>().GetBody().transform.position;
            var pickups = (pickupsToDrop ?? new SerializablePickupIndex[0]).Select(pickup => new UniquePickup(pickup))
                .Concat((dropTables ?? new PickupDropTable[0]).Where(table => table).Select(table => table.GeneratePickup(rng)));
            // Every droplet here starts from the same point with the same upward velocity. The
            // game instead spreads several droplets around the body by rotating each one's
            // velocity.
            foreach (var pickup in pickups.Where(pickup => pickup.pickupIndex != PickupIndex.none).ToList())
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup }, position, Vector3.up * 20f);
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) =>
            global::On.RoR2.PickupDropletController.Invoke(pickupInfo, position, velocity);

        internal static void CreatePickupDropletOriginal(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // Only a logged GameObject with an empty Rigidbody is made here. In the game the
            // droplet falls and becomes a pickup that players can collect.
            var droplet = new GameObject("PickupDroplet(Clone)");
            droplet.transform.position = position;
            droplet.AddComponent<PickupDropletController>().createPickupInfo = pickupInfo;
            droplet.AddComponent<Rigidbody>();
            var def = PickupCatalog.GetPickupDef(pickupInfo.pickup.pickupIndex);
            Debug.Log($"Pickup droplet: {Language.GetString(def.nameToken)} [{def.internalName}] at {position}");
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
}

// Each added hook is called in turn, its orig leading on to the next hook and the last to the game's own body.
namespace On.RoR2
{
    public static class MasterDropDroplet
    {
        public delegate void orig_DropItems(global::RoR2.MasterDropDroplet self);
        public delegate void hook_DropItems(orig_DropItems orig, global::RoR2.MasterDropDroplet self);
        static readonly List<hook_DropItems> _hooks = new List<hook_DropItems>();
        public static event hook_DropItems DropItems { add => _hooks.Add(value); remove => _hooks.Remove(value); }

        internal static void Invoke(global::RoR2.MasterDropDroplet self) => Call(_hooks.ToArray(), 0, self);
        static void Call(hook_DropItems[] hooks, int i, global::RoR2.MasterDropDroplet self)
        {
            // Hooks run here in the order they were added, so the first one added is outermost.
            // With MonoMod hooks the one added last runs first.
            if (i < hooks.Length) hooks[i](next => Call(hooks, i + 1, next), self);
            else self.DropItemsOriginal();
        }
    }

    public static class PickupDropletController
    {
        public delegate void orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity);
        public delegate void hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig,
            global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity);
        static readonly List<hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3> _hooks = new List<hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3>();
        public static event hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 { add => _hooks.Add(value); remove => _hooks.Remove(value); }

        internal static void Invoke(global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity) =>
            Call(_hooks.ToArray(), 0, pickupInfo, position, velocity);
        static void Call(hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3[] hooks, int i,
            global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity)
        {
            if (i < hooks.Length) hooks[i]((info, at, speed) => Call(hooks, i + 1, info, at, speed), pickupInfo, position, velocity);
            else global::RoR2.PickupDropletController.CreatePickupDropletOriginal(pickupInfo, position, velocity);
        }
    }
}
