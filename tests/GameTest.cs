// Starts each test in a new game under the CrimsonKing storyteller, with the mod loaded once as the game does.
using System;
using System.IO;
using CrimsonKing;
using CrimsonKingExample;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrimsonKing.Tests
{
    public abstract class GameTest
    {
        /// <summary>
        /// Read once, right after the mod loads and before any test constructor resets the
        /// settings. It therefore keeps the value from the settings file written below (5) rather
        /// than the default.
        /// </summary>
        protected static readonly int BridesReadAtLoad;
        protected static readonly string Dir = Path.Combine(Path.GetTempPath(), "ck-tests-" + Guid.NewGuid().ToString("N"));

        static GameTest()
        {
            // The config folder is this run's own temp folder, so the settings file is read from
            // it and saved to it, and no run sees another run's file.
            GenFilePaths.ConfigFolderPath = Dir;
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, $"Mod_{Path.GetFileName(root)}_CrimsonKingSettings.xml"),
                "<SettingsBlock><raidsBetweenBrides>5</raidsBetweenBrides></SettingsBlock>");
            Host.LoadMod(root);
            BridesReadAtLoad = CrimsonKingMod.Settings.raidsBetweenBrides;
        }

        protected GameTest()
        {
            // Settings are static and shared by every test. Each test therefore starts from the
            // defaults with every expansion off, and turns on only the expansions it needs.
            S.ResetToDefaults();
            foreach (string dlc in new[] { "Royalty", "Ideology", "Biotech", "Anomaly" }) ModsConfig.SetActive("Ludeon.RimWorld." + dlc, false);
            Host.StartGame(DefDatabase<StorytellerDef>.GetNamed(CrimsonKingMod.StorytellerDefName));
        }

        protected static CrimsonKingSettings S => CrimsonKingMod.Settings;
        protected static CrimsonKingGameComp Comp => CrimsonKingMod.GameComp;
        protected static Map HomeMap => Find.AnyPlayerHomeMap;
        protected static int LettersLabeled(string start) => Find.LetterStack.letters.FindAll(l => l.label.StartsWith(start)).Count;
        protected static FiringIncident LastIncident => Find.Storyteller.incidentLog[Find.Storyteller.incidentLog.Count - 1];

        /// <summary>Loads a save that stands at the given day with only the given fields of the game component recorded.</summary>
        protected static void LoadAtDay(int day, string comp = "")
        {
            string path = Path.Combine(Dir, "day.xml");
            File.WriteAllText(path, $"<game><ticksGame>{day * GenDate.TicksPerDay}</ticksGame><CrimsonKing.CrimsonKingGameComp>{comp}</CrimsonKing.CrimsonKingGameComp></game>");
            Current.Game.Load(path);
        }

        protected static void OpenWatchesAndPick(params string[] options)
        {
            // Runs one tick past the cooldown so the watch dialog is open. Each option is then
            // chosen by the start of its text, in the order given.
            Host.Ticks(S.kingWatchesCooldownDays * GenDate.TicksPerDay + 1);
            foreach (string option in options)
                Host.OpenDialog.Choose(Host.OpenDialog.curNode.options.Find(o => o.text.StartsWith(option)));
        }
    }
}
