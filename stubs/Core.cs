/*
 * Stand-in of the game's API (Verse core), not the game: only the members that the mod and its
 * example call, each doing plain, real work. Mods, settings files, the game with its components,
 * ticks, randomness, and saving and loading through Scribe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string PackageId;

        /// <summary>Reads the packageId from the mod's About/About.xml.</summary>
        public ModContentPack(string rootDir)
        {
            RootDir = Path.GetFullPath(rootDir);
            PackageId = XElement.Load(Path.Combine(RootDir, "About", "About.xml")).Element("packageId")?.Value;
        }

        public string FolderName => Path.GetFileName(RootDir.TrimEnd('/', '\\'));

        /// <summary>
        /// Loads each def of the XML files under Defs/ into its DefDatabase: the element name is
        /// the def's type, each child sets the field of that name; unknown fields are skipped.
        /// </summary>
        public void LoadDefs()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(RootDir, "Defs"), "*.xml", SearchOption.AllDirectories))
                foreach (XElement el in XElement.Load(file).Elements())
                {
                    // Types are looked up only in the assembly that defines Def, so First throws
                    // for a def class defined elsewhere; the game searches every loaded assembly.
                    Type type = typeof(Def).Assembly.GetTypes().First(t => t.Name == el.Name.LocalName && typeof(Def).IsAssignableFrom(t));
                    var def = (Def)Activator.CreateInstance(type);
                    foreach (XElement field in el.Elements())
                    {
                        FieldInfo fi = type.GetField(field.Name.LocalName);
                        // Values go through Convert.ChangeType, so a def-reference or Type field
                        // throws InvalidCastException. The game's loader resolves references,
                        // lists and ParentName inheritance, and it reports unknown fields as
                        // errors.
                        if (fi != null) fi.SetValue(def, Convert.ChangeType(field.Value, fi.FieldType, CultureInfo.InvariantCulture));
                    }
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                }
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content) { Content = content; }

        /// <summary>Reads the settings from their file on the first call, defaults when it is absent.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                string path = GenFilePaths.SettingsFile(this, typeof(T));
                if (File.Exists(path)) Scribe.Load(path, modSettings.ExposeData);
            }
            return (T)modSettings;
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings
    {
        public Mod Mod { get; internal set; }
        public virtual void ExposeData() { }
        public void Write() => Scribe.Save(GenFilePaths.SettingsFile(Mod, GetType()), "SettingsBlock", ExposeData);
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameStandIn", "Config");

        public static string SettingsFile(Mod mod, Type settingsType) =>
            Path.Combine(ConfigFolderPath, $"Mod_{mod.Content.FolderName}_{settingsType.Name}.xml");
    }

    public static class ModsConfig
    {
        private static readonly HashSet<string> active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static bool IsActive(string packageId) => active.Contains(packageId);
        public static void SetActive(string packageId, bool on) { if (on) active.Add(packageId); else active.Remove(packageId); }
    }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Message(string text) => Messages.Add(text);
        public static void Error(string text) => Messages.Add("ERROR " + text);
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState;
        public static Game Game;
    }

    public abstract class GameComponent
    {
        public virtual void GameComponentTick() { }
        public virtual void GameComponentOnGUI() { }
        public virtual void ExposeData() { }
    }

    public class Game
    {
        public GameComponent[] components;
        public readonly TickManager tickManager = new TickManager();
        public readonly LetterStack letterStack = new LetterStack();
        public readonly WindowStack windowStack = new WindowStack();
        public readonly FactionManager factionManager = new FactionManager();
        public readonly List<Map> Maps = new List<Map>();
        public readonly Storyteller storyteller;
        public readonly StoryWatcher storyWatcher = new StoryWatcher();

        public Game(StorytellerDef storytellerDef)
        {
            storyteller = new Storyteller(storytellerDef);
            FillComponents();
        }

        /// <summary>Creates each GameComponent subclass of the loaded assemblies by its (Game) constructor.</summary>
        private void FillComponents()
        {
            components = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                })
                .Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract)
                .Select(t => (GameComponent)Activator.CreateInstance(t, this)).ToArray();
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Saves the tick count, the adaptation days and every component; maps and pawns stay in memory.</summary>
        public void Save(string path) => Scribe.Save(path, "game", ExposeData);

        /// <summary>Once the file is read, creates the components anew and reads them, the ticks and the adaptation days back.</summary>
        public void Load(string path) => Scribe.Load(path, () => { FillComponents(); ExposeData(); });

        private void ExposeData()
        {
            tickManager.ExposeData();
            storyWatcher.watcherAdaptation.ExposeData();
            foreach (GameComponent c in components) Scribe.Nested(c.GetType().FullName, c.ExposeData);
        }
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static WindowStack WindowStack => Current.Game.windowStack;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static Storyteller Storyteller => Current.Game?.storyteller;
        public static StoryWatcher StoryWatcher => Current.Game?.storyWatcher;
        public static Map AnyPlayerHomeMap => Current.Game?.Maps.FirstOrDefault(m => m.IsPlayerHome);
    }

    public class TickManager
    {
        private int ticksGame;
        public int TicksGame => ticksGame;

        public void DoSingleTick()
        {
            // Only counts the tick and runs the game components; the game's tick also advances the
            // maps, their things and the storyteller.
            ticksGame++;
            foreach (GameComponent c in Current.Game.components) c.GameComponentTick();
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGame, "ticksGame", 0);
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
        public static int DaysPassed => Find.TickManager.TicksGame / TicksPerDay;
    }

    public static class Rand
    {
        private static System.Random random = new System.Random();
        public static int Seed { set => random = new System.Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => Value < chance;
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    }

    public static class GenCollection
    {
        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            List<T> list = source.ToList();
            return list.Count == 0 ? fallback : list[Rand.RangeInclusive(0, list.Count - 1)];
        }

        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source)
        {
            List<T> list = source.ToList();
            list.Shuffle();
            return list;
        }

        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rand.RangeInclusive(0, i);
                T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        public static void SortBy<T, TSortBy>(this List<T> list, Func<T, TSortBy> selector) where TSortBy : IComparable
        {
            List<T> sorted = list.OrderBy(selector).ToList();
            list.Clear();
            list.AddRange(sorted);
        }
    }

    // ── Saving and loading ──────────────────────────────────────────────────
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    /// <summary>
    /// Only Value exists here; the game's LookMode also has Deep, Reference, Def and other modes.
    /// </summary>
    public enum LookMode { Value }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;

        public static void Save(string path, string rootName, Action expose)
        {
            node = new XElement(rootName);
            mode = LoadSaveMode.Saving;
            try
            {
                expose();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                node.Save(path);
            }
            finally { mode = LoadSaveMode.Inactive; node = null; }
        }

        public static void Load(string path, Action expose)
        {
            node = XElement.Load(path);
            // Only the LoadingVars pass runs; the game's load also runs cross-reference resolving
            // and post-load init passes.
            mode = LoadSaveMode.LoadingVars;
            try { expose(); }
            finally { mode = LoadSaveMode.Inactive; node = null; }
        }

        /// <summary>Runs expose inside the child node of that name; a load without it reads the defaults.</summary>
        internal static void Nested(string name, Action expose)
        {
            XElement parent = node;
            node = mode == LoadSaveMode.Saving ? new XElement(name) : parent.Element(name) ?? new XElement(name);
            expose();
            if (mode == LoadSaveMode.Saving) parent.Add(node);
            node = parent;
        }

        internal static T Parse<T>(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static class Scribe_Values
    {
        /// <summary>A value equal to its default is not written; a missing key loads the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (!EqualityComparer<T>.Default.Equals(value, defaultValue))
                    Scribe.node.Add(new XElement(label, Scribe.Format(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                value = el == null ? defaultValue : Scribe.Parse<T>(el.Value);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Writes one li element per item; a load without the key gives null.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list != null)
                    Scribe.node.Add(new XElement(label, list.Select(v => new XElement("li", Scribe.Format(v)))));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = Scribe.node.Element(label)?.Elements("li").Select(e => Scribe.Parse<T>(e.Value)).ToList();
            }
        }
    }
}
