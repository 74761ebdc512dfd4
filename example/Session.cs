// The start's command interpreter: loads the plug-in the way the loader does, shows the title screen,
// starts a stage with Broly and plays input lines (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using FaintAnimeUtilities;
using GameHost;
using RoR2;
using UnityEngine;

namespace BrolyExample
{
    public class Session
    {
        /// <summary>
        /// Name of the body Stage.Begin spawns for the player; Broly then reads back whatever
        /// Stage.Player holds.
        /// </summary>
        public const string BodyName = "FaintBrolyFighterBody";
        /// <summary>
        /// Used both to parse numbers and to print them, so input and output use a dot as the
        /// decimal sign whatever the machine's locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly TextWriter output;
        public Session(TextWriter output) { this.output = output; }

        /// <summary>
        /// Only meaningful after Start has begun a stage; the command handlers read it without a
        /// check of their own.
        /// </summary>
        public CharacterBody Broly => Stage.Player;

        // Loads the plug-ins in the folder (once per process: the loader starts each plug-in once),
        // shows the title screen and starts a stage.
        public void Start(string pluginFolder)
        {
            // The plug-in's key in PluginInfos marks an earlier load in this process, so LoadFrom
            // runs only the first time and later Starts reset the host instead.
            if (!Chainloader.PluginInfos.ContainsKey("com.Vellarix.Broly")) Chainloader.LoadFrom(pluginFolder);
            else { Host.Reset(); FighterTitleScreen.Show(); }   // back on the title screen, the stage unloaded
            // The Unity bool test treats a missing or destroyed figure alike, printing "no
            // figure".
            var figure = FighterTitleScreen.Figure;
            output.WriteLine(figure
                ? $"title screen: {figure.name} at {V(figure.transform.position)}, scale {F(figure.transform.localScale.x)}"
                : "title screen: no figure");
            Stage.Begin(BodyName);
            // One 0.02 s step runs before the spawn line, so the printed position and facing are
            // those after the body's first update.
            Host.Step(0.02f);
            output.WriteLine($"stage: {BodyName} at {V(Broly.transform.position)} facing {V(Broly.transform.forward)}");
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null) Execute(line);
        }

        public void Execute(string line)
        {
            var t = Split(line);
            // Blank lines, and lines whose first word begins with #, do nothing and print nothing.
            if (t.Count == 0 || t[0].StartsWith("#")) return;
            // The error count before the command lets the loop below print only the errors raised
            // while this line ran.
            int errors = Host.Errors.Count;
            try
            {
                // Do returns false when no case matched the command word and word count; the
                // FormatException comes from Num on a word that isn't a number.
                if (!Do(t)) output.WriteLine("? skipped malformed line: " + line);
            }
            catch (FormatException) { output.WriteLine("? skipped malformed line: " + line); }
            // What the game would log from scripts that threw meanwhile.
            foreach (var e in Host.Errors.Skip(errors)) output.WriteLine("! " + e.GetType().Name + ": " + e.Message);
        }

        bool Do(List<string> t)
        {
            // The when guards check the word count, so a known command with too few or too many
            // words falls through to false, e.g. "wait" alone has one word and is reported as
            // malformed.
            switch (t[0])
            {
                case "loadout" when t.Count == 3: return Loadout(t[1], t[2]);
                case "spawn" when t.Count == 4 && (t[1] == "enemy" || t[1] == "boss"):
                    Stage.SpawnEnemy(new Vector3(Num(t[2]), 0f, Num(t[3])), t[1] == "boss");
                    return true;
                case "aim" when t.Count == 4: Stage.Aim(new Vector3(Num(t[1]), Num(t[2]), Num(t[3]))); return true;
                case "move" when t.Count == 3: Stage.Move(new Vector2(Num(t[1]), Num(t[2]))); return true;
                case "hold" when t.Count == 3 && Stage.IsButton(t[1]):
                    // The button is held for the given time, then released, and one more 0.02 s
                    // step lets the release be seen; "hold primary 1.5" runs 1.52 s in all.
                    Stage.SetButton(t[1], true); Host.Step(Num(t[2])); Stage.SetButton(t[1], false); Host.Step(0.02f);
                    return true;
                case "tap" when t.Count == 2 && Stage.IsButton(t[1]):
                    // A fixed press of 0.04 s, followed by the same 0.02 s step after release as
                    // hold.
                    Stage.SetButton(t[1], true); Host.Step(0.04f); Stage.SetButton(t[1], false); Host.Step(0.02f);
                    return true;
                case "wait" when t.Count == 2: Host.Step(Num(t[1])); return true;
                case "setting" when t.Count == 4: return Setting(t[1], t[2], t[3]);
                case "show" when t.Count == 1: Show(); return true;
            }
            return false;
        }

        bool Loadout(string slot, string key)
        {
            if (slot == "skin")
            {
                var identity = Broly.GetComponent<FighterIdentity>();
                // A body without FighterIdentity, or a skin key SelectSkin refuses, both count as
                // a malformed line.
                if (!identity || !identity.SelectSkin(key)) return false;
                output.WriteLine("skin: " + key);
                return true;
            }
            var locator = Broly.skillLocator;
            // Any slot name other than the four gives null, so def below is null and the line is
            // rejected.
            GenericSkill skill = slot == "primary" ? locator.primary : slot == "secondary" ? locator.secondary
                : slot == "utility" ? locator.utility : slot == "special" ? locator.special : null;
            // The first variant whose skillName equals key exactly wins; names are case-sensitive.
            var def = skill ? skill.skillFamily.variants.Select(v => v.skillDef).FirstOrDefault(d => d.skillName == key) : null;
            if (def == null) return false;
            skill.SetBaseSkill(def);
            output.WriteLine($"{slot}: {key}");
            return true;
        }

        // Changes a config entry as the options page would: through the entry's value, which raises
        // its SettingChanged.
        bool Setting(string section, string key, string value)
        {
            // Entries on the fighter's options page come first; otherwise every loaded plug-in's
            // config is searched, and the first one with that section and key is changed.
            var onPage = FighterSettings.Find(section, key);
            if (onPage != null)
            {
                onPage.Set(value);
                output.WriteLine($"setting: {section} / {key} = {onPage.Value}");
                return true;
            }
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var entry = info.Instance.Config.Keys.FirstOrDefault(d => d.Section == section && d.Key == key);
                if (entry == null) continue;
                var config = info.Instance.Config[entry];
                // The text is parsed by the entry itself; printing BoxedValue shows the value the
                // entry ended up holding.
                config.SetSerializedValue(value);
                output.WriteLine($"setting: {section} / {key} = {config.BoxedValue}");
                return true;
            }
            return false;
        }

        public void Show()
        {
            var body = Broly;
            var energy = body.GetComponent<EnergyController>();
            var forms = body.GetComponent<FormController>();
            var identity = body.GetComponent<FighterIdentity>();
            var meter = body.GetComponent<FighterHud>()?.Meters.FirstOrDefault();
            // Mastery stays 0 when the body has no FighterIdentity.
            var mastery = identity ? MasteryController.GetTotalMastery(body, identity.Survivor.Forms) : 0;
            output.WriteLine($"Broly: health {F(body.healthComponent.health)}/{F(body.healthComponent.fullHealth)}"
                + $" barrier {F(body.healthComponent.barrier)} Ki {F(energy.Current)}/{F(energy.Max)}"
                + $" form {forms.CurrentForm?.abbreviation} mastery {mastery}"
                + (meter != null ? $" rage {F(meter.fill() * 100f)}% \"{meter.label()}\"" : "")
                + $" state {StateName(body.gameObject)} at {V(body.transform.position)}");
            if (!string.IsNullOrEmpty(forms.LastMessage)) output.WriteLine("  message: " + forms.LastMessage);
            int i = 0;
            // Enemies are numbered from 1 in list order, and destroyed ones still take their
            // number as "gone", so numbers stay the same between shows.
            foreach (var enemy in Stage.Enemies)
            {
                i++;
                if (!enemy) { output.WriteLine($"enemy {i}: gone"); continue; }
                output.WriteLine($"enemy {i}: health {F(enemy.healthComponent.health)}/{F(enemy.healthComponent.fullHealth)}"
                    + $" at {V(enemy.transform.position)} state {StateName(enemy.gameObject)}");
            }
        }

        static string StateName(GameObject body)
        {
            // Only the state machine named "Body" is read; "none" covers both a missing machine
            // and one with no state.
            var state = EntityStateMachine.FindByCustomName(body, "Body")?.state;
            return state == null ? "none" : state.GetType().Name;
        }

        static float Num(string s) => float.Parse(s, NumberStyles.Float, Inv);
        /// <summary>
        /// At most one decimal: 2.46 prints as "2.5" and 3.0 as "3".
        /// </summary>
        static string F(float f) => f.ToString("0.#", Inv);
        static string V(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";

        // Words split on spaces; a name with spaces stands in double quotes.
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            // Quotes only toggle quoting and are dropped: a "b c" d gives three words, a, b c and
            // d. Runs of spaces give no empty words, but "" gives one. An unclosed quote runs to
            // the end of the line.
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
