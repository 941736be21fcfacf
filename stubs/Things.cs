/*
 * Stand-in of the game's API (things, pawns, maps, factions), not the game: a thing is a def and a
 * stack; a pawn keeps its hediffs, mental state, relations and ideoligion certainty; injuries add
 * up until the pawn is downed (30) or killed (100), or until they reach the hit points of the part
 * they hit (head 25, brain 10), which kills; a killed pawn is dead and leaves the map.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public enum DestroyMode { Vanish }
    public enum ThingRequestGroup { FoodSourceNotPlantOrTree }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public Faction Faction;
        public Map Map { get; internal set; }
        public bool Destroyed { get; private set; }
        public bool Spawned => Map != null;
        public virtual string LabelShort => def.label;

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            Destroyed = true;
            Map?.DeSpawn(this);
        }

        /// <summary>Takes count off the stack as a new unspawned thing; the whole stack when count reaches it.</summary>
        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                Map?.DeSpawn(this);
                return this;
            }
            stackCount -= count;
            return new Thing { def = def, stackCount = count };
        }
    }

    public class Building : Thing { }

    public class Pawn : Thing
    {
        public string Name;
        public readonly Pawn_HealthTracker health;
        public readonly Pawn_MindState mindState;
        public readonly Pawn_RelationsTracker relations;
        public readonly Pawn_IdeoTracker ideo = new Pawn_IdeoTracker();

        public Pawn()
        {
            def = ThingDefOf.Human;
            health = new Pawn_HealthTracker(this);
            mindState = new Pawn_MindState(this);
            relations = new Pawn_RelationsTracker(this);
        }

        public override string LabelShort => Name;
        public RaceProperties RaceProps => def.race;
        public bool Dead => health.Dead;
        public bool InMentalState => mindState.mentalStateHandler.InMentalState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            // Kill here only marks the pawn dead, clears its mental state and despawns it, so no
            // corpse is left behind; in the game, a spawned pawn that is killed leaves a corpse on
            // the map.
            health.Dead = true;
            mindState.mentalStateHandler.CurState = null;
            Map?.DeSpawn(this);
        }

        /// <summary>Adds the damage's injury on the hit part, then checks for downing or death.</summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            Hediff injury = HediffMaker.MakeHediff(dinfo.Def.hediff, this);
            injury.Severity = dinfo.Amount;
            injury.Part = dinfo.HitPart;
            health.AddHediff(injury);
            health.CheckForStateChange(dinfo, injury);
        }
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();
        public bool Dead { get; internal set; }
        public bool Downed { get; private set; }

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        public Hediff AddHediff(HediffDef def)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn);
            AddHediff(hediff);
            return hediff;
        }

        public void AddHediff(Hediff hediff) => hediffSet.hediffs.Add(hediff);

        public void CheckForStateChange(DamageInfo? dinfo, Hediff hediff)
        {
            if (Dead) return;
            // The game decides downing from the pawn's capacities, such as consciousness and
            // moving. This stub uses only the summed severity of injury hediffs, so an illness or
            // any other hediff that is not an injury never downs or kills a pawn here.
            float injuries = hediffSet.hediffs.Where(h => h.def.injury).Sum(h => h.Severity);
            // Both parts of the stand-in body are vital: losing either kills.
            if (injuries >= 100f || hediff.Part != null && hediffSet.PartIsMissing(hediff.Part)) pawn.Kill(dinfo, hediff);
            else if (injuries >= 30f && !Downed) MakeDowned(dinfo, hediff);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MakeDowned(DamageInfo? dinfo, Hediff hediff) { Downed = true; }
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
        public IEnumerable<BodyPartRecord> GetNotMissingParts() => BodyPartRecord.Body.Where(p => !PartIsMissing(p));

        public bool PartIsMissing(BodyPartRecord part) =>
            hediffs.Where(h => h.def.injury && h.Part == part).Sum(h => h.Severity) >= part.def.hitPoints;
    }

    public class BodyPartRecord
    {
        public static readonly BodyPartRecord Head = new BodyPartRecord { def = BodyPartDefOf.Head, label = "head" };
        public static readonly BodyPartRecord Brain = new BodyPartRecord { def = BodyPartDefOf.Brain, label = "brain" };
        /// <summary>The parts of every pawn's body.</summary>
        public static readonly BodyPartRecord[] Body = { Head, Brain };
        public BodyPartDef def;
        public string label;
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public BodyPartRecord Part;
        public float Severity = 1f;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn) => new Hediff { def = def, pawn = pawn };
    }

    public struct DamageInfo
    {
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f,
            Thing instigator = null, BodyPartRecord hitPart = null)
        {
            // Armor penetration, angle and instigator are accepted but dropped, unlike the game's
            // DamageInfo, which stores them.
            Def = def;
            Amount = amount;
            HitPart = hitPart;
        }

        public DamageDef Def { get; }
        public float Amount { get; }
        public BodyPartRecord HitPart { get; }
    }

    public interface IIncidentTarget { }

    public class Map : IIncidentTarget
    {
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly ListerThings listerThings = new ListerThings();
        public bool IsPlayerHome { get; set; } = true;

        internal void DeSpawn(Thing thing)
        {
            listerThings.AllThings.Remove(thing);
            if (thing is Pawn pawn) mapPawns.pawns.Remove(pawn);
            thing.Map = null;
        }
    }

    public class MapPawns
    {
        internal readonly List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> FreeColonists =>
            pawns.Where(p => p.Faction != null && p.Faction.IsPlayer && p.RaceProps.Humanlike).ToList();
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        /// <summary>
        /// The group argument is ignored: every listed thing that is not a pawn and whose def gives
        /// nutrition is returned. The game instead returns the things registered for the requested
        /// group.
        /// </summary>
        public List<Thing> ThingsInGroup(ThingRequestGroup group) =>
            AllThings.Where(t => !(t is Pawn) && t.def.IsNutritionGivingIngestible).ToList();
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, Map map)
        {
            thing.Map = map;
            map.listerThings.AllThings.Add(thing);
            if (thing is Pawn pawn) map.mapPawns.pawns.Add(pawn);
            return thing;
        }
    }
}

namespace Verse.AI
{
    public class Pawn_MindState
    {
        public readonly MentalStateHandler mentalStateHandler;
        public Pawn_MindState(Pawn pawn) { mentalStateHandler = new MentalStateHandler(pawn); }
    }

    public class MentalStateHandler
    {
        private readonly Pawn pawn;
        public MentalState CurState;
        public bool InMentalState => CurState != null;

        public MentalStateHandler(Pawn pawn) { this.pawn = pawn; }

        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forceWake = false)
        {
            if (InMentalState || pawn.Dead) return false;
            CurState = new MentalState { def = stateDef, pawn = pawn };
            CurState.PostStart(reason);
            return true;
        }
    }

    public class MentalState
    {
        public MentalStateDef def;
        public Pawn pawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PostStart(string reason)
        {
            Find.LetterStack.ReceiveLetter($"{def.label}: {pawn.LabelShort}",
                $"{pawn.LabelShort} has had a mental break: {def.label}.", LetterDefOf.NegativeEvent);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Pawn_IdeoTracker
    {
        /// <summary>
        /// Certainty is fixed at 1 and nothing here changes it, whereas in the game a pawn's
        /// certainty in its ideoligion rises and falls.
        /// </summary>
        private float certainty = 1f;
        public float Certainty => certainty;
    }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
    }

    public class Pawn_RelationsTracker
    {
        private readonly Pawn pawn;
        public readonly List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();

        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }

        public Pawn GetFirstDirectRelationPawn(PawnRelationDef def) =>
            DirectRelations.FirstOrDefault(r => r.def == def)?.otherPawn;

        /// <summary>Relations go both ways: adding or removing one changes the other pawn too.</summary>
        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = otherPawn });
            otherPawn.relations.DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = pawn });
        }

        public bool TryRemoveDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            otherPawn.relations.DirectRelations.RemoveAll(r => r.def == def && r.otherPawn == pawn);
            return DirectRelations.RemoveAll(r => r.def == def && r.otherPawn == otherPawn) > 0;
        }
    }

    public class Faction
    {
        public FactionDef def;
        public string Name;
        private readonly Dictionary<Faction, int> goodwill = new Dictionary<Faction, int>();

        public bool IsPlayer => def.isPlayer;
        public static Faction OfPlayer => Find.FactionManager.AllFactions.FirstOrDefault(f => f.IsPlayer);
        public int GoodwillWith(Faction other) => goodwill.TryGetValue(other, out int g) ? g : 0;

        /// <summary>Goodwill is mutual and kept within ±100; falling to -75 or below turns the faction hostile.</summary>
        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true,
            bool canSendHostilityLetter = true)
        {
            if (other == this) return false;
            int before = GoodwillWith(other);
            int after = System.Math.Max(-100, System.Math.Min(100, before + goodwillChange));
            goodwill[other] = other.goodwill[this] = after;
            if (canSendHostilityLetter && before > -75 && after <= -75)
                Find.LetterStack.ReceiveLetter($"{Name} hostile", $"{Name} has become hostile ({after}).", LetterDefOf.NegativeEvent);
            return true;
        }
    }

    public class FactionManager
    {
        private readonly List<Faction> allFactions = new List<Faction>();
        public IEnumerable<Faction> AllFactions => allFactions;
        public void Add(Faction faction) => allFactions.Add(faction);
    }
}
