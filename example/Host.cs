/*
 * The game's part, played on the stand-in in stubs/: loads the mod as the game does at startup,
 * starts a game under its storyteller with a home map, and carries out typed commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CrimsonKing;
using RimWorld;
using UnityEngine;
using Verse;

namespace CrimsonKingExample
{
    /// <summary>
    /// LoadMod must run before StartGame, whose def lookups need the defs it loads; Run and
    /// Colonist read the Current.Game that StartGame sets.
    /// </summary>
    public static class Host
    {
        public static CrimsonKingMod Mod;
        /// <summary>
        /// How many letters, log lines and incident-log entries News has already printed, so each
        /// one prints once.
        /// </summary>
        private static int lettersSeen, logSeen, incidentsSeen;

        /// <summary>Loads the game's data and the mod's Defs, then constructs the mod with its content pack.</summary>
        public static void LoadMod(string modRoot)
        {
            // DefDatabase.Add stores by defName, so a mod def that shares a core defName replaces
            // the core one.
            CoreDefs.Load();
            var pack = new ModContentPack(modRoot);
            pack.LoadDefs();
            Mod = new CrimsonKingMod(pack);
        }

        /// <summary>A new game under the storyteller: a home map with colonists, silver, gold and food, and factions.</summary>
        public static Game StartGame(StorytellerDef storyteller)
        {
            var game = new Game(storyteller);
            // Find reads Current.Game, so the spawning and lookups below need it set here; the
            // game components were already created by the constructor.
            Current.Game = game;
            Current.ProgramState = ProgramState.Playing;
            lettersSeen = logSeen = incidentsSeen = 0;
            var player = new Faction { def = FactionDefOf.PlayerColony, Name = "Colony" };
            game.factionManager.Add(player);
            foreach (var (def, name) in new[] { (FactionDefOf.OutlanderCivil, "Outlanders"), (FactionDefOf.Pirate, "Pirates"), (FactionDefOf.Mechanoid, "Mechanoids") })
                game.factionManager.Add(new Faction { def = def, Name = name });
            var map = new Map();
            game.Maps.Add(map);
            foreach (string name in new[] { "Ada", "Bram", "Cora", "Dov", "Esme" })
                GenSpawn.Spawn(new Pawn { Name = name, Faction = player }, map);
            // Colonist searches the home map, so the relations come after all five colonists are
            // spawned.
            Colonist("Ada").relations.AddDirectRelation(PawnRelationDefOf.Lover, Colonist("Bram"));
            Colonist("Cora").relations.AddDirectRelation(PawnRelationDefOf.Spouse, Colonist("Dov"));
            // Found only after LoadMod has run CoreDefs.Load; otherwise GetNamed logs an error and
            // returns null.
            Colonist("Esme").health.AddHediff(DefDatabase<HediffDef>.GetNamed("PsychicAmplifier"));
            // Silver comes as two stacks, 575 in all.
            foreach (var (def, count) in new[] { (ThingDefOf.Silver, 500), (ThingDefOf.Silver, 75), (ThingDefOf.Gold, 40) })
                GenSpawn.Spawn(new Thing { def = def, stackCount = count }, map);
            // 80 meals in eight stacks.
            for (int i = 0; i < 8; i++) GenSpawn.Spawn(new Thing { def = ThingDefOf.MealSimple, stackCount = 10 }, map);
            return game;
        }

        /// <summary>
        /// Matches the name ignoring case, so kill ada finds Ada; no match throws
        /// ArgumentException, which Run prints as an error line.
        /// </summary>
        public static Pawn Colonist(string name) =>
            Find.AnyPlayerHomeMap.mapPawns.FreeColonists.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no colonist named {name}");

        public static Dialog_NodeTree OpenDialog => Find.WindowStack.Windows.OfType<Dialog_NodeTree>().LastOrDefault();

        public static void Ticks(int n) { for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick(); }

        /// <summary>
        /// An unknown name throws ArgumentException without a logged error. With five colonists and
        /// no adaptation the parms carry 500 points; false means the worker could not fire or
        /// failed.
        /// </summary>
        public static bool Fire(string defName) =>
            Find.Storyteller.TryFire(new FiringIncident(DefDatabase<IncidentDef>.GetNamed(defName, false) ?? throw new ArgumentException($"no incident {defName}"),
                StorytellerUtility.DefaultParmsNow(null, Find.AnyPlayerHomeMap)));

        /// <summary>Draws the settings window once, as the game's settings dialog does, and returns what was drawn.</summary>
        public static List<string> DrawSettings() => Drawn(() => Mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 700f)));

        public static List<string> DrawHud() => Drawn(() => { foreach (var c in Current.Game.components) c.GameComponentOnGUI(); });

        /// <summary>
        /// Sets a Repaint event so drawing code acts as in a repaint pass, and returns a copy that
        /// the next Clear leaves intact.
        /// </summary>
        private static List<string> Drawn(Action draw)
        {
            Widgets.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            draw();
            return Widgets.Drawn.ToList();
        }

        /// <summary>Carries out one command and returns what it printed.</summary>
        public static List<string> Run(string line)
        {
            var output = new List<string>();
            // A blank line runs no command and returns only the news, as Program does at startup.
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return News().ToList();
            string rest = string.Join(" ", w.Skip(1));
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    // A missing argument throws IndexOutOfRangeException and a non-number throws
                    // FormatException; both are caught below. days 2 runs 120000 ticks.
                    case "tick": Ticks(int.Parse(w[1])); break;
                    case "days": Ticks(int.Parse(w[1]) * GenDate.TicksPerDay); break;
                    case "fire": output.Add(Fire(w[1]) ? $"{w[1]} fired" : $"{w[1]} did not fire"); break;
                    case "kill": Colonist(w[1]).Kill(null); break;
                    case "down": Colonist(w[1]).TakeDamage(new DamageInfo(DamageDefOf.Blunt, 30f)); break;
                    case "break": Colonist(w[1]).mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.Berserk); break;
                    case "pick":
                        Dialog_NodeTree dialog = OpenDialog ?? throw new ArgumentException("no dialog is open");
                        // Numbers are 1-based to match the list News prints, so pick 1 chooses
                        // options[0].
                        dialog.Choose(dialog.curNode.options[int.Parse(w[1]) - 1]);
                        break;
                    case "dlc": ModsConfig.SetActive(w[1], true); output.Add($"{w[1]} active"); break;
                    case "settings": output.AddRange(DrawSettings()); break;
                    case "hud": output.AddRange(DrawHud()); break;
                    case "set":
                        // The last word is the value and the words between are the label: set Raid
                        // points 1.5 stores 1.5f under Raid points. true or false give a bool; any
                        // other text must parse as an invariant-culture float.
                        Listing_Standard.Input[string.Join(" ", w.Skip(1).Take(w.Length - 2))] =
                            bool.TryParse(w.Last(), out bool b) ? (object)b : float.Parse(w.Last(), CultureInfo.InvariantCulture);
                        output.AddRange(DrawSettings());
                        break;
                    case "reset": Listing_Standard.Input["Reset All to Defaults"] = true; output.AddRange(DrawSettings()); break;
                    case "save": Current.Game.Save(rest); output.Add($"saved to {rest}"); break;
                    // A missing file throws an IOException and bad XML throws an XmlException;
                    // both become error lines.
                    case "load": Current.Game.Load(rest); output.Add($"loaded from {rest}"); break;
                    case "state": output.AddRange(State()); break;
                    default: output.Add($"unknown command: {w[0]}"); break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is IOException || e is System.Xml.XmlException)
            {
                // Exceptions of any other type are not caught here and leave Run.
                output.Add("error: " + e.Message);
            }
            // News is appended after errors too, so events a command caused before failing still
            // print.
            output.AddRange(News());
            return output;
        }

        /// <summary>Every field of the mod's game component, by name.</summary>
        private static IEnumerable<string> State()
        {
            var comp = CrimsonKingMod.GameComp;
            // Whole days passed, so tick 90000 is day 1.
            yield return $"day {GenDate.DaysPassed}, tick {Find.TickManager.TicksGame}, adaptDays {Find.StoryWatcher.watcherAdaptation.AdaptDays:F1}";
            // Instance fields, private ones included, of the component's runtime type; a
            // List<bool> prints comma-joined and null prints as empty.
            foreach (FieldInfo f in comp.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object v = f.GetValue(comp);
                yield return $"{f.Name} = {(v is List<bool> l ? string.Join(",", l) : v)}";
            }
        }

        /// <summary>Letters, log lines, fired incidents and dialogs that came since the last call.</summary>
        private static IEnumerable<string> News()
        {
            // News is lazy: a count advances only as its entry is enumerated, and Run enumerates
            // all of it.
            var letters = Find.LetterStack.letters;
            for (; lettersSeen < letters.Count; lettersSeen++)
                yield return $"LETTER [{letters[lettersSeen].def.defName}] {letters[lettersSeen].label}: {letters[lettersSeen].text.Replace("\n\n", " ")}";
            for (; logSeen < Log.Messages.Count; logSeen++) yield return "LOG " + Log.Messages[logSeen];
            var log = Find.Storyteller.incidentLog;
            // Points print rounded, and a missing raid strategy prints as a dash.
            for (; incidentsSeen < log.Count; incidentsSeen++)
                yield return $"INCIDENT {log[incidentsSeen].def.defName} points={log[incidentsSeen].parms.points:F0} " +
                    $"strategy={log[incidentsSeen].parms.raidStrategy?.defName ?? "-"} forced={log[incidentsSeen].parms.forced}";
            // The open dialog keeps no count, so it is reprinted after every command until it is
            // closed.
            if (OpenDialog is Dialog_NodeTree d)
            {
                yield return $"DIALOG {d.title}: {d.curNode.text.Replace("\n\n", " ")}";
                for (int i = 0; i < d.curNode.options.Count; i++) yield return $"  {i + 1}. {d.curNode.options[i].text}";
            }
        }
    }
}
