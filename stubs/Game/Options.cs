// Stand-in for the options-menu plug-in (RiskOfOptions): it keeps each mod's name, description, icon and
// options in order, and its panel is opened, read and used through the console commands mod_options and
// mod_option, since there is no screen to show it on.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RiskOfOptions.Components.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.Events;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        internal sealed class Mod
        {
            public string name, description = "";
            public Sprite icon;
            public readonly List<BaseOption> options = new List<BaseOption>();
        }

        internal static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>();
        static GameObject _panel;

        static IEnumerable<BaseOption> AllOptions => mods.Values.SelectMany(mod => mod.options);
        static ModSettingsBool Control(CheckBoxOption option) => _panel.GetComponents<ModSettingsBool>().First(control => control.option == option);

        static Mod Get(string modGuid, string modName)
        {
            if (!mods.TryGetValue(modGuid, out var mod)) mods[modGuid] = mod = new Mod();
            mod.name = modName;
            return mod;
        }

        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            option.Identifier = $"{modGuid}.{option.Category}.{option.Name}".Replace(" ", "_").ToUpperInvariant();
            Get(modGuid, modName).options.Add(option);
        }
        public static void SetModDescription(string description, string modGuid, string modName) => Get(modGuid, modName).description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Get(modGuid, modName).icon = iconSprite;

        [ConCommand(commandName = "mod_options", helpText = "mod_options [close]. Open the Mod Options panel and print it, or close it.")]
        static void OpenPanel(ConCommandArgs args)
        {
            if (_panel) Object.Destroy(_panel);
            if (args.Count > 0 && args[0] == "close") { Debug.Log("Mod Options closed."); return; }
            _panel = new GameObject("Mod Options panel");
            foreach (var option in AllOptions.OfType<CheckBoxOption>())
            {
                var control = _panel.AddComponent<ModSettingsBool>();
                control.settingToken = option.Identifier;
                control.option = option;
                control.shown = option.entry.Value;
            }
            PrintPanel();
        }

        [ConCommand(commandName = "mod_option", helpText = "mod_option \"<option name>\" [true|false]. Set a checkbox (toggle without a value) or press a button in Mod Options.")]
        static void UseOption(ConCommandArgs args)
        {
            var option = AllOptions.FirstOrDefault(candidate => candidate.Name == args[0]);
            if (option is GenericButtonOption button) button.onButtonPressed();
            else if (option is CheckBoxOption checkBox)
            {
                var control = _panel ? Control(checkBox) : null;
                bool value = args.Count > 1 ? bool.Parse(args[1]) : !(control ? control.shown : checkBox.entry.Value);
                if (control) control.SubmitValue(value);
                else checkBox.entry.Value = value;
            }
            else Debug.Log("No option is named " + args[0] + ".");
            if (_panel) PrintPanel();
        }

        static void PrintPanel()
        {
            foreach (var mod in mods.Values)
            {
                Debug.Log($"Mod Options: {mod.name} - {mod.description} Icon: {(mod.icon ? mod.icon.texture.width + "x" + mod.icon.texture.height : "none")}.");
                foreach (var option in mod.options)
                    Debug.Log($"  [{option.Category}] {option.Name}: " + (option is CheckBoxOption checkBox
                        ? (Control(checkBox).shown ? "on" : "off")
                        : "button \"" + ((GenericButtonOption)option).buttonText + "\""));
            }
        }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string Identifier { get; internal set; }
        internal string Name, Category;
    }

    public class CheckBoxOption : BaseOption
    {
        internal readonly ConfigEntry<bool> entry;
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
        {
            entry = configEntry;
            Category = configEntry.Definition.Section;
            // The config entry's description is dropped here, while RiskOfOptions shows it with
            // the checkbox.
            Name = config.name ?? configEntry.Definition.Key;
        }
    }

    public class GenericButtonOption : BaseOption
    {
        internal readonly string buttonText;
        internal readonly UnityAction onButtonPressed;
        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            Name = name;
            Category = category;
            // The description argument is ignored here, while RiskOfOptions shows it with the
            // button.
            this.buttonText = buttonText;
            this.onButtonPressed = onButtonPressed;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class CheckBoxConfig
    {
        public string name;
        public bool restartRequired;
    }
}

namespace RiskOfOptions.Components.Options
{
    /// A checkbox of the open panel: it shows a value of its own until it is submitted.
    public class ModSettingsBool : MonoBehaviour
    {
        public string settingToken;
        internal CheckBoxOption option;
        internal bool shown;

        public void SubmitValue(bool newValue)
        {
            shown = newValue;
            option.entry.Value = newValue;
        }
    }
}
