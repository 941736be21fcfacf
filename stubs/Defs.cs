/*
 * Stand-in of the game's API (defs and the game's own data), not the game: the def types that the
 * mod reads, DefDatabase, the DefOf classes, and CoreDefs, the few defs of the base game and its
 * expansions that the mod names, each with a plain worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defs.Values;
        public static void Add(T def) => defs[def.defName] = def;
        public static T GetNamedSilentFail(string defName) => defs.TryGetValue(defName, out T def) ? def : null;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}");
            return def;
        }
    }

    public class ThingDef : Def
    {
        public RaceProperties race;
        public bool IsDrug { get; set; }
        public bool IsNutritionGivingIngestible { get; set; }
    }

    public class RaceProperties { public bool Humanlike { get; set; } }
    public class HediffDef : Def { public bool injury; }
    public class MentalStateDef : Def { }
    public class DamageDef : Def { public HediffDef hediff; }
    public class BodyPartDef : Def { public float hitPoints; }
    public class LetterDef : Def { }
}

namespace RimWorld
{
    using Verse;

    public class StorytellerDef : Def { }
    public class IncidentCategoryDef : Def { }
    public class RaidStrategyDef : Def { }
    public class PawnRelationDef : Def { }
    public class FactionDef : Def { public bool isPlayer; public bool hidden; }

    public class IncidentDef : Def
    {
        public IncidentCategoryDef category;
        public Type workerClass = typeof(IncidentWorker);
        private IncidentWorker worker;

        public IncidentWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (IncidentWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    /// <summary>
    /// The DefOf fields here are built in code with fixed values; the game fills its DefOf fields
    /// from the defs it loads from XML, matched by defName.
    /// </summary>
    public static class IncidentCategoryDefOf
    {
        public static IncidentCategoryDef ThreatBig = new IncidentCategoryDef { defName = "ThreatBig" };
        public static IncidentCategoryDef ThreatSmall = new IncidentCategoryDef { defName = "ThreatSmall" };
        public static IncidentCategoryDef Misc = new IncidentCategoryDef { defName = "Misc" };
    }

    public static class IncidentDefOf
    {
        public static IncidentDef RaidEnemy = new IncidentDef
        {
            defName = "RaidEnemy", label = "enemy raid",
            category = IncidentCategoryDefOf.ThreatBig, workerClass = typeof(IncidentWorker_RaidEnemy),
        };
    }

    public static class RaidStrategyDefOf
    {
        public static RaidStrategyDef ImmediateAttack = new RaidStrategyDef { defName = "ImmediateAttack" };
    }

    public static class LetterDefOf
    {
        public static LetterDef ThreatBig = new LetterDef { defName = "ThreatBig" };
        public static LetterDef NegativeEvent = new LetterDef { defName = "NegativeEvent" };
        public static LetterDef NeutralEvent = new LetterDef { defName = "NeutralEvent" };
        public static LetterDef PositiveEvent = new LetterDef { defName = "PositiveEvent" };
    }

    public static class HediffDefOf
    {
        public static HediffDef FoodPoisoning = new HediffDef { defName = "FoodPoisoning", label = "food poisoning" };
        public static HediffDef Bruise = new HediffDef { defName = "Bruise", label = "bruise", injury = true };
    }

    public static class MentalStateDefOf
    {
        public static MentalStateDef Berserk = new MentalStateDef { defName = "Berserk", label = "berserk" };
    }

    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Lover = new PawnRelationDef { defName = "Lover" };
        public static PawnRelationDef Spouse = new PawnRelationDef { defName = "Spouse" };
    }

    public static class ThingDefOf
    {
        public static ThingDef Human = new ThingDef { defName = "Human", race = new RaceProperties { Humanlike = true } };
        public static ThingDef Silver = new ThingDef { defName = "Silver", label = "silver" };
        public static ThingDef Gold = new ThingDef { defName = "Gold", label = "gold" };
        public static ThingDef MealSimple = new ThingDef { defName = "MealSimple", label = "simple meal", IsNutritionGivingIngestible = true };
    }

    public static class BodyPartDefOf
    {
        public static BodyPartDef Head = new BodyPartDef { defName = "Head", hitPoints = 25f };
        public static BodyPartDef Brain = new BodyPartDef { defName = "Brain", hitPoints = 10f };
    }

    public static class DamageDefOf
    {
        public static DamageDef Blunt = new DamageDef { defName = "Blunt", hediff = HediffDefOf.Bruise };
    }

    public static class FactionDefOf
    {
        public static FactionDef PlayerColony = new FactionDef { defName = "PlayerColony", isPlayer = true };
        public static FactionDef OutlanderCivil = new FactionDef { defName = "OutlanderCivil" };
        public static FactionDef Pirate = new FactionDef { defName = "Pirate" };
        public static FactionDef Mechanoid = new FactionDef { defName = "Mechanoid", hidden = true };
    }

    /// <summary>The game's own data that the mod names: the DefOf defs and these.</summary>
    public static class CoreDefs
    {
        private static readonly string[] MiscIncidents =
            { "MassHysteria", "PsychicSoothe", "SocialFight", "MetalhorrorImplantation", "CreepJoinerArrival", "VoidProvocation",
              "WandererJoin", "ResourcePodCrash", "OrbitalTraderArrival" };
        private static readonly string[] ThreatIncidents =
            { "PsychicDrone", "NoctolRaid", "FleshbeastAttack", "VoidShadowRaid", "MechCluster" };

        public static void Load()
        {
            foreach (Type t in typeof(CoreDefs).Assembly.GetTypes().Where(t => t.Name.EndsWith("DefOf")))
                foreach (var f in t.GetFields())
                    Add((Def)f.GetValue(null));
            // These incidents use the base IncidentWorker, which only sends a neutral letter; in
            // the game they have their own workers with their own effects.
            foreach (string name in MiscIncidents)
                Add(new IncidentDef { defName = name, label = name, category = IncidentCategoryDefOf.Misc });
            foreach (string name in ThreatIncidents)
                Add(new IncidentDef { defName = name, label = name, category = IncidentCategoryDefOf.ThreatBig });
            Add(new HediffDef { defName = "PsychicAmplifier", label = "psylink" });
            Add(new HediffDef { defName = "PsychicShock", label = "psychic shock" });
            Add(new MentalStateDef { defName = "CatatonicBreakdown", label = "catatonic breakdown" });
            Add(new MentalStateDef { defName = "MurderousRage", label = "murderous rage" });
        }

        private static void Add(Def def) =>
            typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
    }
}
