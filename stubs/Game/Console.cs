// Stand-in for the game console (RoR2): it registers every static [ConCommand] method of the game and the
// loaded plug-ins, runs a submitted line as the local user, and offers the commands with which the host
// plays the game's part: help, run_start, run_end, stage, unlock, spawn and kill_all.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// The flags are never read, so every command runs at once as the local user; in the game,
    /// ExecuteOnServer commands are sent to the server and SenderMustBeServer commands are refused
    /// from other senders.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1 << 2, SenderMustBeServer = 1 << 6 }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public CharacterBody senderBody;
        public LocalUser localUserSender;
        public int Count => userArgs.Count;
        public string this[int i] => userArgs[i];
        public int GetArgInt(int index) => int.Parse(userArgs[index], CultureInfo.InvariantCulture);
    }

    public static class Console
    {
        static readonly SortedDictionary<string, (MethodInfo method, string helpText)> _commands = new SortedDictionary<string, (MethodInfo, string)>();

        internal static void Register(IEnumerable<Assembly> assemblies)
        {
            _commands.Clear();
            foreach (var method in assemblies.SelectMany(assembly => assembly.GetTypes()).SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                foreach (var command in method.GetCustomAttributes<ConCommandAttribute>())
                    _commands[command.commandName] = (method, command.helpText);
        }

        /// Splits the line into words (quotes group words) and runs the command as the local user.
        public static void Submit(string line)
        {
            var words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Cast<Match>().Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value).ToList();
            if (words.Count == 0) return;
            if (!_commands.TryGetValue(words[0], out var command)) { Debug.Log("Unknown command: " + words[0]); return; }
            var user = LocalUserManager.GetFirstLocalUser();
            try { command.method.Invoke(null, new object[] { new ConCommandArgs { userArgs = words.Skip(1).ToList(), senderBody = user.cachedBody, localUserSender = user } }); }
            catch (TargetInvocationException ex) { Debug.Log(words[0] + " failed: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message); }
        }

        [ConCommand(commandName = "help", helpText = "List the console commands.")]
        static void Help(ConCommandArgs args)
        {
            foreach (var command in _commands) Debug.Log(command.Key + ": " + command.Value.helpText);
        }

        [ConCommand(commandName = "run_start", helpText = "run_start [disabled item or expansion names]. Host a new run on golemplains.")]
        static void RunStart(ConCommandArgs args)
        {
            Run.Begin(args.userArgs);
            Debug.Log($"Run started on golemplains (seed {Run.instance.seed}); disabled: {(args.Count == 0 ? "none" : string.Join(", ", args.userArgs))}.");
        }

        [ConCommand(commandName = "run_end", helpText = "End the run.")]
        static void RunEnd(ConCommandArgs args)
        {
            if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
            Debug.Log("No run.");
        }

        [ConCommand(commandName = "stage", helpText = "stage <golemplains|goolake>. Start that stage of the run.")]
        static void Stage(ConCommandArgs args)
        {
            if (!Run.instance) { Debug.Log("Start a run first."); return; }
            SceneDirector.StartStage(args[0]);
            Debug.Log("Stage " + args[0] + " started.");
        }

        [ConCommand(commandName = "unlock", helpText = "unlock <unlockable>. Grant an unlockable to the local user, such as Items.ElementalRings.")]
        static void Unlock(ConCommandArgs args)
        {
            NetworkUser.readOnlyInstancesList[0].Grant(UnlockableCatalog.GetUnlockableDef(args[0]) ?? throw new ArgumentException("No unlockable is named " + args[0] + "."));
            Debug.Log("Unlocked " + args[0] + ".");
        }

        [ConCommand(commandName = "spawn", helpText = "spawn <master>. A natural spawn 20 units ahead of the player.")]
        static void Spawn(ConCommandArgs args)
        {
            var player = LocalUserManager.GetFirstLocalUser().cachedBody;
            if (!player) { Debug.Log("Start a run first."); return; }
            var prefab = MasterCatalog.FindMasterPrefab(args[0]) ?? throw new ArgumentException("No master is named " + args[0] + ".");
            var master = new MasterSummon { masterPrefab = prefab, position = player.footPosition + player.inputBank.aimDirection * 20f, teamIndexOverride = TeamIndex.Monster }.Perform();
            Debug.Log("Spawned " + master.name + " at " + master.GetBody().footPosition + ".");
        }

        [ConCommand(commandName = "kill_all", helpText = "Kill every living monster body.")]
        static void KillAll(ConCommandArgs args)
        {
            var monsters = UnityEngine.Object.FindObjectsOfType<CharacterBody>().Where(body => body.master && body.master.teamIndex == TeamIndex.Monster && body.healthComponent.alive).ToList();
            foreach (var body in monsters) body.healthComponent.Suicide();
            Debug.Log($"Killed {monsters.Count} monster(s).");
        }
    }
}
