/*
 * Runs a per-game component that, while the mod is active, drives several timed systems on each
 * game tick, each gated by a settings toggle. A corruption meter is fed by colonist deaths, mental
 * breaks and downings; it decays daily, and once it passes a threshold and a three-day cooldown it
 * fires a cascade event. Seven seals open on fixed day counts, each with a letter and a map
 * effect. A periodic defy-or-submit dialog either schedules a stronger raid or grants a silence
 * plus a debt that later ages the storyteller's adaptation, and a delayed victory letter follows
 * the seventh seal. Outside code calls the On* hooks, and the Pending/Tick field pairs carry state
 * between dialog callbacks and later tick checks. All of this state goes through ExposeData, and
 * GameComponentOnGUI draws a draggable panel from the same fields.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace CrimsonKing
{
    /// <summary>
    /// Tracks The Crimson King's domain:
    ///  - Corruption meter: accumulates from colony suffering events; triggers cascade events at threshold
    ///  - Seals: seven seals open on fixed game days, each with a themed effect
    ///  - Bride anniversary: a named letter every raidsBetweenBrides raids
    /// </summary>
    public class CrimsonKingGameComp : GameComponent
    {
        /// <summary>
        /// Incremented only by OnRaidFired; a bride letter is sent whenever this count is a
        /// multiple of raidsBetweenBrides.
        /// </summary>
        public int TotalRaidsFired;
        public int BridesFired;

        // ── Corruption meter ──────────────────────────────────────────────────
        public float CorruptionLevel = 0f;
        /// <summary>
        /// Starts at 0, so the first decay happens once a full game day has passed since tick 0; it
        /// is saved so the daily rhythm survives reloads.
        /// </summary>
        private int lastCorruptionDecayTick = 0;
        /// <summary>
        /// 180000 ticks is three days at 60000 ticks per day; the HUD uses the same constant to
        /// show the countdown.
        /// </summary>
        private const int CorruptionEventCooldownTicks = 180000; // 3 game days minimum between cascade events

        // ── Seal tracking ─────────────────────────────────────────────────────
        private List<bool> sealsOpened = new List<bool>(new bool[7]);
        /// <summary>
        /// Indexed by bride count minus one and clamped in OnRaidFired, so the eighth and later
        /// brides all reuse the last name.
        /// </summary>
        private static readonly string[] BrideNames = new[]
        {
            "A'tivik", "A'ghor", "A'distat", "A'zieb", "A'nuul", "A'habbat", "A'haideh"
        };

        /// <summary>
        /// The Game argument is not used; fields start from their initialisers, and on load
        /// ExposeData replaces them with saved values.
        /// </summary>
        public CrimsonKingGameComp(Game game) { }

        /// <summary>
        /// Read from the mod's static settings on every access, so changed settings apply from the
        /// next tick.
        /// </summary>
        private CrimsonKingSettings S => CrimsonKingMod.Settings;

        public override void GameComponentTick()
        {
            // When the mod is inactive nothing advances, including pending raids and timers, which
            // then fire late once it is active again.
            if (!CrimsonKingMod.IsActive) return;
            int currentTick = Find.TickManager.TicksGame;

            // The module toggles gate only the periodic checks; the punishment, void and victory
            // checks below run regardless, so events already scheduled still fire after a module
            // is turned off.
            if (S.enableCorruptionTracker) DecayAndCheckCorruption(currentTick);
            if (S.enableSealBreaks) CheckSealBreaks();
            if (S.enableKingWatches) CheckKingWatches(currentTick);
            if (S.enableSubmissionDebt) DrainSubmissionDebt(currentTick);
            CheckPunishmentRaid(currentTick);
            CheckVoidEvent(currentTick);
            CheckVictory(currentTick);
        }

        /// <summary>
        /// External hooks; each only adds to the meter, and whether a cascade fires is decided on
        /// the next tick by DecayAndCheckCorruption.
        /// </summary>
        public void OnColonistDied() { AddCorruption(S.corruptionPerDeath); }
        public void OnMentalBreak() { AddCorruption(S.corruptionPerMentalBreak); }
        /// <summary>
        /// Downing adds a fixed 8 points, unlike deaths and breaks, whose amounts come from
        /// settings.
        /// </summary>
        public void OnColonistDowned() { AddCorruption(8f); }

        private void AddCorruption(float amount)
        {
            // Caps the meter at three thresholds. For example, with a threshold of 100 the meter
            // stops at 300, which can pay for at most three cascades, each still spaced by the
            // cooldown.
            CorruptionLevel = Math.Min(CorruptionLevel + amount, S.corruptionThreshold * 3f);
        }

        private void DecayAndCheckCorruption(int tick)
        {
            // Decay runs at most once per game day. For example, with a decay of 5, a level of 12
            // drops to 7, and a level of 3 is floored at 0, never negative.
            if (tick - lastCorruptionDecayTick >= GenDate.TicksPerDay)
            {
                lastCorruptionDecayTick = tick;
                CorruptionLevel = Math.Max(0f, CorruptionLevel - S.corruptionDecayPerDay);
            }

            // Example: threshold 100 and level 130 with the cooldown passed leaves 30 and fires a
            // cascade. Inside the cooldown the level stays above the threshold and the HUD shows a
            // countdown instead.
            if (CorruptionLevel >= S.corruptionThreshold)
            {
                // -1 means no cascade has fired yet, so the first one is not delayed by the
                // cooldown.
                bool cooldownPassed = LastCorruptionEventTick < 0 ||
                    (tick - LastCorruptionEventTick >= CorruptionEventCooldownTicks);
                if (cooldownPassed)
                {
                    // The tick and the meter are updated before the cascade runs, so a cascade
                    // that fails or finds no map still consumes the threshold and restarts the
                    // cooldown.
                    LastCorruptionEventTick = tick;
                    CorruptionLevel -= S.corruptionThreshold; // consume part of the meter
                    FireCorruptionCascade();
                }
            }
        }

        private void FireCorruptionCascade()
        {
            // With no player home map the cascade does nothing, even though the meter has already
            // been reduced.
            Map map = Find.AnyPlayerHomeMap;
            if (map == null) return;

            // DLC escalation: each installed DLC gets a chance to supply the cascade event,
            // otherwise fall back to vanilla psychic events.
            bool fired = false;

            // Each DLC gets a chance only if no earlier one fired. With all four installed, the
            // vanilla fallback still runs in at least 0.5 × 0.65³ ≈ 13.7% of cascades, and in more
            // whenever an integration returns false.
            if (!fired && DLCHelper.HasAnomaly && Rand.Chance(0.5f))
                fired = CrimsonAnomalyIntegration.TryFireCascade(map);

            if (!fired && DLCHelper.HasRoyalty && Rand.Chance(0.35f))
                fired = CrimsonRoyaltyIntegration.TryFireCascade(map);
            if (!fired && DLCHelper.HasIdeology && Rand.Chance(0.35f))
                fired = CrimsonIdeologyIntegration.TryFireCascade(map);
            if (!fired && DLCHelper.HasBiotech && Rand.Chance(0.35f))
                fired = CrimsonBiotechIntegration.TryFireCascade(map);

            if (!fired)
            {
                // One of three incident names is picked uniformly; RangeInclusive with an upper
                // bound of Length - 1 yields indices 0 to 2.
                string[] incidents = { "MassHysteria", "PsychicDrone", "PsychicSoothe" };
                string chosen = incidents[Rand.RangeInclusive(0, incidents.Length - 1)];
                // A missing def returns null and is skipped without an error, but the letter below
                // is still sent.
                IncidentDef def = DefDatabase<IncidentDef>.GetNamedSilentFail(chosen);
                if (def != null)
                {
                    IncidentParms parms = StorytellerUtility.DefaultParmsNow(def.category, map);
                    // The incident runs only if its worker allows it now, using the storyteller's
                    // default parameters for the map.
                    if (def.Worker.CanFireNow(parms))
                        def.Worker.TryExecute(parms);
                }

                // This letter is sent only on the vanilla path. The shown figure adds the consumed
                // threshold back to report the level before the cascade; for example, 30 remaining
                // plus 100 shows 130.
                Find.LetterStack.ReceiveLetter(
                    "Corruption Cascade",
                    "Accumulated suffering has reached a breaking point " +
                    $"(Corruption: {CorruptionLevel + S.corruptionThreshold:F0}). " +
                    "The King's influence seeps inward — through the minds of those within.",
                    LetterDefOf.NegativeEvent);
            }
        }

        public void OnRaidFired()
        {
            TotalRaidsFired++;
            // Example: with raidsBetweenBrides at 5, brides arrive on raids 5, 10, 15 and so on.
            if (TotalRaidsFired % S.raidsBetweenBrides == 0)
            {
                BridesFired++;
                // Clamping keeps the index inside BrideNames however many brides have come, while
                // Ordinal still counts past seven.
                int idx = Math.Min(BridesFired - 1, BrideNames.Length - 1);
                string brideName = BrideNames[idx];
                Find.LetterStack.ReceiveLetter(
                    $"A Bride Arrives — {brideName}",
                    $"The {Ordinal(BridesFired)} Bride of the Crimson King descends. " +
                    $"She is called {brideName}.\n\n" +
                    "She does not come to test you. She comes to collect.",
                    LetterDefOf.ThreatBig);
            }
        }

        private void CheckSealBreaks()
        {
            // Whole days since the game began; seals compare against this with >=, so they open on
            // the first tick of or after their day.
            int day = GenDate.DaysPassed;
            while (sealsOpened.Count < 7) sealsOpened.Add(false);

            // Every seal whose day has passed and is not yet recorded opens in the same tick, in
            // order. A colony already past several seal days opens them all at once.
            for (int i = 0; i < SealDays.Length; i++)
            {
                if (!sealsOpened[i] && day >= SealDays[i])
                {
                    // Marked before OpenSeal runs, so an exception inside the seal effect cannot
                    // make the same seal fire again each tick.
                    sealsOpened[i] = true;
                    // Seal numbers are 1-based in OpenSeal, SealMessage and ApplySealEffect; the
                    // array index is i.
                    OpenSeal(i + 1);
                }
            }
        }

        private void OpenSeal(int n)
        {
            // The letter is sent even without a home map; the effects and extra raids need one and
            // are skipped otherwise.
            Map map = Find.AnyPlayerHomeMap;
            Find.LetterStack.ReceiveLetter(
                $"The {Ordinal(n)} Seal — {SealSins[n - 1]}",
                SealMessage(n),
                LetterDefOf.ThreatBig);

            // Apply seal-specific mechanical effect
            if (map != null) ApplySealEffect(n, map);

            // Mega-seals (4 = Envy, 7 = Pride) fire an extra raid
            if (n == 4 || n == 7)
            {
                if (map != null)
                {
                    var raidDef = IncidentDefOf.RaidEnemy;
                    var parms = StorytellerUtility.DefaultParmsNow(raidDef.category, map);
                    // Example: if the default raid points are 1000, seal 4 sends 1400 and seal 7
                    // sends 2000. forced = true asks the raid worker to run regardless of the
                    // usual storyteller conditions.
                    parms.points *= n == 7 ? 2.0f : 1.4f;
                    parms.forced = true;
                    raidDef.Worker.TryExecute(parms);

                    // Seal 7 (Pride) also gets an Anomaly event.
                    if (n == 7) CrimsonAnomalyIntegration.TryFireSeal7Event(map);
                }
            }
        }

        /// <summary>
        /// Returns fixed flavour text for seals 1 to 7; any other number gets a generic line.
        /// </summary>
        private static string SealMessage(int n)
        {
            switch (n)
            {
                case 1: return "The First Seal — Sloth — cracks open.\n\n" +
                    "Your colonists feel it first as exhaustion. Then as indifference. Then as something heavier: " +
                    "the creeping certainty that struggle is pointless.\n\n" +
                    "One mind surrenders entirely.";

                case 2: return "The Second Seal — Gluttony — fractures.\n\n" +
                    "Hunger becomes compulsion. Bodies that consumed without thought now pay the price. " +
                    "Your stores rot or vanish — not all at once, but enough to remind you that abundance is an illusion " +
                    "the King permits only briefly.";

                case 3: return "The Third Seal — Lust — splinters.\n\n" +
                    "Bonds that held your colony together snap like thread. Obsession replaces loyalty. " +
                    "What was cherished becomes contested. The King finds the destruction of chosen family far more satisfying " +
                    "than any raid.";

                case 4: return "The Fourth Seal — Envy — breaks.\n\n" +
                    "Your survival has been noticed. Others covet what you built. The King sends one who will take it.\n\n" +
                    "Every faction reconsiders its relationship with your continued existence.";

                case 5: return "The Fifth Seal — Wrath — shatters.\n\n" +
                    "Rage floods inward. The violence your colonists feared from outside arrives instead from within.\n\n" +
                    "The King finds this more satisfying than any raid He could send.";

                case 6: return "The Sixth Seal — Greed — fails.\n\n" +
                    "The King does not destroy your wealth. He collects it.\n\n" +
                    "A tithe, He calls it. For services rendered. For the privilege of surviving this long. " +
                    "He expects it paid without argument.";

                case 7: return "The Seventh Seal — Pride — is broken.\n\n" +
                    "You endured six sins and stood. You allowed yourself to believe that meant something.\n\n" +
                    "That belief is His favourite weapon.\n\n" +
                    "He does not merely arrive. He does not merely punish.\n\n" +
                    "He reminds you — with absolute clarity — exactly what you are.";

                default: return $"Seal {n} breaks. The darkness deepens.";
            }
        }

        /// <summary>
        /// Works on a snapshot of living, spawned free colonists taken once at the start, so pawns
        /// changed by one step stay in the list for later steps.
        /// </summary>
        private void ApplySealEffect(int n, Map map)
        {
            var pawns = map.mapPawns.FreeColonists
                .Where(p => !p.Dead && p.Spawned).ToList();

            switch (n)
            {
                case 1: // Sloth — massive surrender + inaction
                    // Pick one pawn to have a catatonic break
                    var sloth = pawns.Where(p => !p.InMentalState).RandomElementWithFallback();
                    // RandomElementWithFallback yields null when no colonist is free of a mental
                    // state, and then no break is started.
                    if (sloth != null)
                    {
                        // The false argument makes a missing def return null instead of throwing.
                        var catatonic = DefDatabase<MentalStateDef>.GetNamed("CatatonicBreakdown", false);
                        if (catatonic != null)
                            sloth.mindState.mentalStateHandler.TryStartMentalState(catatonic,
                                forceWake: true);
                    }
                    // Added even when no pawn was affected.
                    AddCorruption(5f); // Sloth begets more sloth
                    break;

                case 2: // Gluttony — food poisoning wave + spoilage
                    foreach (var p in pawns)
                    {
                        var food = HediffMaker.MakeHediff(HediffDefOf.FoodPoisoning, p);
                        food.Severity = 0.55f;
                        // Every listed colonist gets food poisoning at the same 0.55 severity.
                        p.health.AddHediff(food);
                    }
                    // Rot some stored food
                    var storedFood = map.listerThings.ThingsInGroup(ThingRequestGroup.FoodSourceNotPlantOrTree)
                        .Where(t => !(t is Building) && !t.def.IsDrug && t.def.IsNutritionGivingIngestible)
                        .ToList();
                    storedFood.Shuffle();
                    // Whole stacks are destroyed. For example, 10 food things gives 10 / 4 = 2,
                    // and 3 things gives max(1, 0) = 1. With 0 things the count is 1, but the loop
                    // bound stops it before any index.
                    int toRot = Math.Max(1, storedFood.Count / 4);
                    for (int i = 0; i < toRot && i < storedFood.Count; i++)
                    {
                        // The Destroyed check skips things already gone by the time the loop
                        // reaches them.
                        if (!storedFood[i].Destroyed) storedFood[i].Destroy(DestroyMode.Vanish);
                    }
                    break;

                case 3: // Lust — break bonds + social chaos
                    // Records both partners of each broken pair, so a pawn is counted in at most
                    // one break.
                    var pairsBroken = new HashSet<Pawn>();
                    int broken = 0;
                    foreach (var p in pawns.InRandomOrder())
                    {
                        // At most three pairs are broken per seal.
                        if (broken >= 3) break;
                        if (pairsBroken.Contains(p)) continue;
                        // Lover is checked first; spouse is used only when the pawn has no lover
                        // relation.
                        var partner = p.relations?.GetFirstDirectRelationPawn(PawnRelationDefOf.Lover)
                                 ?? p.relations?.GetFirstDirectRelationPawn(PawnRelationDefOf.Spouse);
                        // The partner must also be a listed colonist, so relations to pawns off
                        // the map or outside the colony stay intact.
                        if (partner != null && pawns.Contains(partner) && !pairsBroken.Contains(partner))
                        {
                            p.relations.TryRemoveDirectRelation(PawnRelationDefOf.Lover, partner);
                            // Both relation kinds are removed, whichever one was found.
                            p.relations.TryRemoveDirectRelation(PawnRelationDefOf.Spouse, partner);
                            pairsBroken.Add(p); pairsBroken.Add(partner); broken++;
                        }
                    }
                    var socialFight = DefDatabase<IncidentDef>.GetNamedSilentFail("SocialFight");
                    if (socialFight != null)
                    {
                        var parms = StorytellerUtility.DefaultParmsNow(socialFight.category, map);
                        // Runs with default parameters and no CanFireNow check; the worker's own
                        // result decides whether a fight starts.
                        socialFight.Worker.TryExecute(parms);
                    }
                    break;

                case 4: // Envy — faction goodwill crash + extra raid (handled in OpenSeal)
                    foreach (var faction in Find.FactionManager.AllFactions)
                    {
                        // Hits every visible non-player faction for -20 goodwill; the hostility
                        // letter may still be shown if a faction turns hostile.
                        if (faction != Faction.OfPlayer && !faction.IsPlayer && !faction.def.hidden)
                            faction.TryAffectGoodwillWith(Faction.OfPlayer, -20, canSendMessage: false, canSendHostilityLetter: true);
                    }
                    break;

                case 5: // Wrath — multiple colonists go berserk
                    var angry = pawns.Where(p => !p.InMentalState).ToList();
                    angry.Shuffle();
                    // Example: one eligible colonist gives 1; five eligible give 2 or 3.
                    int toAngry = Math.Min(Rand.RangeInclusive(2, 3), angry.Count);
                    for (int i = 0; i < toAngry; i++)
                        angry[i].mindState.mentalStateHandler.TryStartMentalState(
                            MentalStateDefOf.Berserk, forceWake: true);
                    AddCorruption(20f);
                    break;

                case 6: // Greed — the King's Tithe
                    // 40% of all stored silver and gold destroyed — He collects what you hoard.
                    int silverTaken = 0, goldTaken = 0;
                    // Iterates a copy, because SplitOff and Destroy change the map's thing lists
                    // during the loop.
                    foreach (var thing in map.listerThings.AllThings.ToList())
                    {
                        if (thing == null || thing.Destroyed) continue;
                        if (thing.def == ThingDefOf.Silver)
                        {
                            // Takes 40% of each stack, with at least 1. A stack of 75 loses 30,
                            // and a stack of 2 gives (int)0.8 = 0, raised to 1. A stack of 1 is
                            // taken whole. The running total adds the requested amount.
                            int take = Math.Max(1, (int)(thing.stackCount * 0.40f));
                            thing.SplitOff(take)?.Destroy(DestroyMode.Vanish);
                            silverTaken += take;
                        }
                        else if (thing.def == ThingDefOf.Gold)
                        {
                            int take = Math.Max(1, (int)(thing.stackCount * 0.40f));
                            thing.SplitOff(take)?.Destroy(DestroyMode.Vanish);
                            goldTaken += take;
                        }
                    }
                    AddCorruption(15f);
                    // The message is chosen from which totals are non-zero, so a colony with
                    // neither metal gets the "noticed" line.
                    string collectionMsg = (silverTaken > 0 && goldTaken > 0)
                        ? $"{silverTaken} silver and {goldTaken} gold were taken."
                        : silverTaken > 0 ? $"{silverTaken} silver was taken."
                        : goldTaken > 0 ? $"{goldTaken} gold was taken."
                        : "Nothing of value was found — but the King noticed.";
                    Find.LetterStack.ReceiveLetter(
                        "The King's Tithe",
                        $"The Sixth Seal exacts its price.\n\n{collectionMsg}",
                        LetterDefOf.NegativeEvent);
                    break;

                case 7: // Pride — the King's Reckoning
                    // Two random colonists enter murderous rage simultaneously
                    var victims = pawns.Where(p => !p.InMentalState).ToList();
                    victims.Shuffle();
                    // Falls back to Berserk when the def is missing.
                    MentalStateDef rageState = DefDatabase<MentalStateDef>.GetNamed("MurderousRage", false)
                        ?? MentalStateDefOf.Berserk;
                    // Up to two colonists, fewer if not enough are free of a mental state.
                    int rageCount = Math.Min(2, victims.Count);
                    for (int i = 0; i < rageCount; i++)
                        victims[i].mindState.mentalStateHandler.TryStartMentalState(rageState, forceWake: true);

                    // All colonists not in a mental state receive a blow — the Seal's toll
                    foreach (var p in pawns)
                    {
                        // Pawns already in a mental state are skipped, including the ones just
                        // enraged if their state started.
                        if (p.InMentalState) continue;
                        var head = p.health.hediffSet.GetNotMissingParts().FirstOrDefault(x => x.def == BodyPartDefOf.Head);
                        // Deals 12 blunt damage aimed at the head when one is found, or 18 with
                        // no part chosen otherwise.
                        DamageInfo dmg = head != null
                            ? new DamageInfo(DamageDefOf.Blunt, 12f, 0f, -1f, null, head)
                            : new DamageInfo(DamageDefOf.Blunt, 18f, 0f, -1f, null);
                        p.TakeDamage(dmg);
                    }

                    AddCorruption(50f);
                    // Queue a victory check — if the colony survives 3 days from now, declare victory
                    victoryCheckPending = true;
                    victoryCheckTick = Find.TickManager.TicksGame + 3 * GenDate.TicksPerDay;
                    break;
            }
        }

        private void CheckVictory(int tick)
        {
            // The flags are cleared before the map check, so this check runs only once even when
            // no living colonist remains and no letter is sent.
            if (!victoryCheckPending || victoryLetterSent) return;
            if (tick < victoryCheckTick) return;
            victoryCheckPending = false;
            victoryLetterSent = true;

            Map map = Find.AnyPlayerHomeMap;
            if (map == null || !map.mapPawns.FreeColonists.Any(p => !p.Dead)) return;

            Find.LetterStack.ReceiveLetter(
                "The King Acknowledges You",
                "Seven Seals. Seven sins. Your colony endured them all.\n\n" +
                "The Crimson King does not offer congratulations — that is a human weakness He discarded long ago.\n\n" +
                "What He offers instead is rarer: acknowledgment.\n\n" +
                "You were not supposed to survive this. The mathematics of misery were calculated against you. " +
                "Sloth should have stilled your hands. Gluttony should have emptied your stores. Lust should have broken your bonds. " +
                "Envy should have turned the world against you. Wrath should have made you destroy yourselves. Greed should have stripped you bare. " +
                "Pride should have shattered what remained.\n\n" +
                "And yet.\n\n" +
                "The King has watched countless colonies collapse under lesser weight. " +
                "He has seen civilizations unravel at the second seal. He has seen despair arrive before the first.\n\n" +
                "But not you.\n\n" +
                "He will not stop. The seals are broken but the campaign continues. He is patient in ways that outlast geology.\n\n" +
                "But for this moment — this single, quiet moment between the end of one thing and the beginning of what comes next — " +
                "the Crimson King turns His full gaze upon your colony.\n\n" +
                "Not as prey.\n\n" +
                "As an equal.",
                LetterDefOf.PositiveEvent
            );
        }
        // ── King's Watches ──────────────────────────────────────────────────

        public int LastCorruptionEventTick = -1; // exposed for HUD display
        /// <summary>
        /// -1 means the watch timer has not started; CheckKingWatches sets it on its first call.
        /// </summary>
        public int LastKingWatchesTick = -1;
        /// <summary>
        /// -1 means no silence has been granted; IsInSilence treats any value of 0 or less as none.
        /// </summary>
        public int SilenceEndTick = -1;
        public bool KingWatchesPending = false;

        /// <summary>
        /// True only while the current tick is before the end tick, so a silence ends on its own
        /// once the game passes it.
        /// </summary>
        public bool IsInSilence => SilenceEndTick > 0 && Find.TickManager.TicksGame < SilenceEndTick;

        /// <summary>
        /// The first call only records a baseline, so the first dialog comes a full cooldown after
        /// the check starts.
        /// </summary>
        private void CheckKingWatches(int tick)
        {
            // Pending blocks a second dialog while one is unanswered. A silence pauses the check,
            // but the timer keeps running, so the dialog can open right after the silence ends.
            if (KingWatchesPending || IsInSilence) return;
            if (LastKingWatchesTick < 0) { LastKingWatchesTick = tick; return; }

            // Example: a cooldown of 5 days is 300000 ticks.
            int cooldownTicks = S.kingWatchesCooldownDays * GenDate.TicksPerDay;
            if (tick - LastKingWatchesTick < cooldownTicks) return;

            LastKingWatchesTick = tick;
            // Pending stays true until ChooseDefiance or ChooseSubmission runs; closing the dialog
            // another way leaves watches blocked, and the flag is saved.
            KingWatchesPending = true;
            OpenKingWatchesDialog();
        }

        private void OpenKingWatchesDialog()
        {
            var defy = new DiaNode(
                $"You raise your fist against the sky.\n\n" +
                $"The King is amused. A harder raid ({S.punishmentPointsMul:F1}× points) " +
                $"arrives within 2 days. But defiance is noted.");
            // resolveTree closes the whole dialog once the action has run.
            defy.options.Add(new DiaOption("So be it.")
            {
                action = () => ChooseDefiance(),
                resolveTree = true
            });

            // The "+8 days" text matches the fixed 8 added in ChooseSubmission.
            var submit = new DiaNode(
                $"Your colonists bow their heads.\n\n" +
                $"{S.silenceDurationDays} days of near-silence follow — no major raids.\n\n" +
                $"But the debt accumulates: +8 days " +
                $"of accelerated threat scaling.");
            submit.options.Add(new DiaOption("We accept the price.")
            {
                action = () => ChooseSubmission(),
                resolveTree = true
            });

            // The root options only link to the two confirm nodes; nothing changes until a confirm
            // option's action runs.
            var root = new DiaNode(
                "The Crimson King turns His gaze upon your colony.\n\n" +
                "You feel the weight of His attention pressing through the sky. " +
                "No raid comes — not yet. He is measuring the depth of your suffering.\n\n" +
                "Do you defy His gaze, or submit to His patience?");
            root.options.Add(new DiaOption("Defy the King") { link = defy });
            root.options.Add(new DiaOption("Submit to His patience") { link = submit });

            // One DLC option at most: Anomaly first, otherwise Royalty.
            DiaOption dlcOpt = CrimsonAnomalyIntegration.BuildVoidWatchOption(this)
                ?? CrimsonRoyaltyIntegration.BuildWatchOption(this);
            // At most one DLC option is added: the Anomaly builder wins when it returns a value,
            // and Royalty is asked only when it returns null.
            if (dlcOpt != null) root.options.Add(dlcOpt);

            Find.WindowStack.Add(new Dialog_NodeTree(root, false, false, "The King's Eye Opens"));
        }

        private void ChooseDefiance()
        {
            KingWatchesPending = false;
            PunishmentRaidPending = true;
            // Two days is 120000 ticks; CheckPunishmentRaid fires the raid on the first tick at or
            // after this.
            PunishmentRaidTick = Find.TickManager.TicksGame + 2 * GenDate.TicksPerDay;
            Find.LetterStack.ReceiveLetter(
                "The King's Retribution",
                $"A harder raid ({S.punishmentPointsMul:F1}× points) approaches within 2 days.",
                LetterDefOf.ThreatBig);
        }

        private void ChooseSubmission()
        {
            KingWatchesPending = false;
            // Example: a silenceDurationDays of 3 ends the silence 180000 ticks from now.
            SilenceEndTick = Find.TickManager.TicksGame + S.silenceDurationDays * GenDate.TicksPerDay;
            if (S.enableSubmissionDebt)
                SubmissionDebtDays += CrimsonKingSettings_Const.SubmissionDebt;
            Find.LetterStack.ReceiveLetter(
                "The King's Silence",
                $"{S.silenceDurationDays} days of silence granted. " +
                "The King turns His eye elsewhere — briefly.",
                LetterDefOf.NeutralEvent);
        }

        // ── Punishment Raid ───────────────────────────────────────────────────

        public bool PunishmentRaidPending = false;
        /// <summary>
        /// Read only while PunishmentRaidPending is true.
        /// </summary>
        public int PunishmentRaidTick = -1;

        private void CheckPunishmentRaid(int tick)
        {
            if (!PunishmentRaidPending || tick < PunishmentRaidTick) return;
            // Cleared before the map check, so with no home map the raid is dropped, not retried.
            PunishmentRaidPending = false;

            Map map = Find.AnyPlayerHomeMap;
            if (map == null) return;

            var raidDef = IncidentDefOf.RaidEnemy;
            var parms = StorytellerUtility.DefaultParmsNow(raidDef.category, map);
            // Scales the storyteller's default points by the setting; for example, 1000 points at
            // 1.5 gives 1500.
            parms.points *= S.punishmentPointsMul;
            parms.forced = true;
            raidDef.Worker.TryExecute(parms);
        }

        // ── Void Watches event ─────────────────────────────────────────────────
        public bool VoidEventPending = false;
        public int VoidEventTick = -1;

        private void CheckVoidEvent(int tick)
        {
            // Same one-shot pattern as the punishment raid; the map is passed as found, even if
            // null.
            if (!VoidEventPending || tick < VoidEventTick) return;
            VoidEventPending = false;

            Map map = Find.AnyPlayerHomeMap;
            CrimsonAnomalyIntegration.FireVoidEvent(map);
        }

        // ── Victory ─────────────────────────────────────────────────────────────
        public bool victoryLetterSent = false;
        /// <summary>
        /// The victory check and the victory letter flag are both saved, so a reload does not
        /// resend the letter.
        /// </summary>
        public bool victoryCheckPending = false;
        public int victoryCheckTick = -1;

        public float SubmissionDebtDays = 0f;  // exposed for HUD display
        /// <summary>
        /// Starts at 0 like the corruption decay tick, so the first drain happens a full day after
        /// tick 0 once debt exists.
        /// </summary>
        private int lastDebtDrainTick = 0;

        private void DrainSubmissionDebt(int tick)
        {
            // With no debt the drain timer is not advanced, so new debt may drain on the very next
            // tick.
            if (SubmissionDebtDays <= 0f) return;
            // Drain up to 1 day of debt per game day
            if (tick - lastDebtDrainTick < GenDate.TicksPerDay) return;

            lastDebtDrainTick = tick;
            // Example: 2.5 days of debt drains 1, then 1, then 0.5 over three game days.
            float drain = Math.Min(1f, SubmissionDebtDays);
            SubmissionDebtDays -= drain;

            // Accelerate the storyteller by nudging adaptDays forward — effectively aging the colony
            var adaptation = Find.StoryWatcher?.watcherAdaptation;
            if (adaptation == null) return;
            // Reads the story watcher's non-public adaptDays field by reflection. FieldExists skips
            // the nudge when the field is absent, though the debt has already been reduced.
            var adaptField = Traverse.Create(adaptation).Field("adaptDays");
            if (adaptField.FieldExists())
                adaptField.SetValue(adaptField.GetValue<float>() + drain);
        }

        // ── Seal schedule (7 seals, one per sin) ───────────────────
        // Seals open at days: 30, 60, 90, 120, 150, 210, 270

        private static readonly int[] SealDays = { 30, 60, 90, 120, 150, 210, 270 };
        /// <summary>
        /// Parallel to SealDays: index = seal number - 1, used in letters and HUD tooltips.
        /// </summary>
        private static readonly string[] SealSins = { "Sloth", "Gluttony", "Lust", "Envy", "Wrath", "Greed", "Pride" };

        // ── Serialization ──────────────────────────────────────────────────────
        public override void ExposeData()
        {
            // Each default matches the field's initialiser, so older saves without a key load into
            // the same state as a new game.
            Scribe_Values.Look(ref TotalRaidsFired, "totalRaidsFired", 0);
            Scribe_Values.Look(ref BridesFired, "bridesFired", 0);
            Scribe_Values.Look(ref CorruptionLevel, "corruptionLevel", 0f);
            Scribe_Values.Look(ref LastCorruptionEventTick, "lastCorruptionEventTick", -1);
            Scribe_Values.Look(ref lastCorruptionDecayTick, "lastCorruptionDecayTick", 0);
            Scribe_Values.Look(ref SilenceEndTick, "silenceEndTick", -1);
            Scribe_Values.Look(ref KingWatchesPending, "kingWatchesPending", false);
            Scribe_Values.Look(ref LastKingWatchesTick, "lastKingWatchesTick", -1);
            Scribe_Values.Look(ref PunishmentRaidPending, "punishmentRaidPending", false);
            Scribe_Values.Look(ref PunishmentRaidTick, "punishmentRaidTick", -1);
            Scribe_Values.Look(ref SubmissionDebtDays, "submissionDebtDays", 0f);
            Scribe_Values.Look(ref lastDebtDrainTick, "lastDebtDrainTick", 0);
            Scribe_Values.Look(ref VoidEventPending, "voidEventPending", false);
            Scribe_Values.Look(ref VoidEventTick, "voidEventTick", -1);
            Scribe_Values.Look(ref victoryLetterSent, "victoryLetterSent", false);
            Scribe_Values.Look(ref victoryCheckPending, "victoryCheckPending", false);
            Scribe_Values.Look(ref victoryCheckTick, "victoryCheckTick", -1);
            // Saves the seal flags as a list of plain values.
            Scribe_Collections.Look(ref sealsOpened, "sealsOpened", LookMode.Value);
            // A save without the key loads null, which is replaced by seven closed seals.
            if (sealsOpened == null)
            {
                sealsOpened = new List<bool>(new bool[7]);
            }
            while (sealsOpened.Count < 7) sealsOpened.Add(false);
        }

        // ── HUD ─────────────────────────────────────────────────────────────────

        private const float OverlayW = 240f;
        /// <summary>
        /// Layout constants shared by the height calculation and the drawing code.
        /// </summary>
        private const float OverlayRowH = 20f;
        private const float OverlayPad = 6f;
        /// <summary>
        /// Static, so the panel position is kept across games within one run but is never saved; -1
        /// marks it as not yet placed.
        /// </summary>
        private static Vector2 _overlayPos = new Vector2(-1, -1);
        /// <summary>
        /// Drag state is also static, so a drag carries across repaint events of the same press.
        /// </summary>
        private static bool _isDragging = false;
        private static Vector2 _dragOffset = Vector2.zero;

        /// <summary>
        /// Called for each IMGUI event, so layout and drag handling run on repaint and mouse events
        /// alike.
        /// </summary>
        public override void GameComponentOnGUI()
        {
            if (!CrimsonKingMod.IsActive) return;
            if (Current.ProgramState != ProgramState.Playing) return;

            var settings = S;
            if (settings == null) return;

            // Calculate height based on active modules
            float overlayH = OverlayRowH + OverlayPad * 2; // title
            // The height is computed first, using the same per-row increments as the drawing
            // below, so the clamp knows the full panel size; any row added below must also be
            // added here.
            if (settings.enableCorruptionTracker)  overlayH += OverlayRowH + 3;
            if (settings.enableSubmissionDebt && SubmissionDebtDays > 0f) overlayH += OverlayRowH + 3;
            if (IsInSilence) overlayH += OverlayRowH + 3;
            // Seals add 6 instead of 3 to match the taller row.
            if (settings.enableSealBreaks) overlayH += OverlayRowH + 6; // seals row slightly taller
            overlayH += OverlayPad;

            // Initialise position on first draw (top-right corner)
            if (_overlayPos.x < 0)
                _overlayPos = new Vector2(UI.screenWidth - OverlayW - 8, 60);

            // Clamp to screen
            _overlayPos.x = Mathf.Clamp(_overlayPos.x, 0, UI.screenWidth  - OverlayW);
            // Clamps with the current height, so the panel stays on screen as rows appear and
            // disappear.
            _overlayPos.y = Mathf.Clamp(_overlayPos.y, 0, UI.screenHeight - overlayH);

            float x = _overlayPos.x;
            float y = _overlayPos.y;

            // Background
            var bgRect = new Rect(x, y, OverlayW, overlayH);
            // Dark translucent fill, then a one-pixel crimson border; the colour is reset to white
            // so later draws are not tinted.
            GUI.color = new Color(0.07f, 0.03f, 0.03f, 0.90f);
            GUI.DrawTexture(bgRect, BaseContent.WhiteTex);
            GUI.color = new Color(0.55f, 0.08f, 0.08f, 1f);
            Widgets.DrawBox(bgRect, 1);
            GUI.color = Color.white;

            float curY = y + OverlayPad;
            float innerX = x + OverlayPad;
            float barW = OverlayW - OverlayPad * 2;

            // Drag handle region (title bar)
            var titleRect = new Rect(x, y, OverlayW, OverlayRowH + OverlayPad * 2);
            // The title bar is both the drag handle and the tooltip region, and it is the same
            // rect tested in the input code below.
            TooltipHandler.TipRegion(titleRect, "Drag to reposition");
            // Highlighted while hovered or while a drag is in progress, even if the cursor has
            // left the bar.
            if (_isDragging || Mouse.IsOver(titleRect))
            {
                GUI.color = new Color(0.2f, 0.06f, 0.06f, 0.6f);
                GUI.DrawTexture(titleRect, BaseContent.WhiteTex);
            }

            // Title
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = new Color(0.85f, 0.18f, 0.18f);
            // The title width leaves 16 pixels at the right for the grip glyph drawn next.
            Widgets.Label(new Rect(innerX, curY, barW - 16, OverlayRowH), "☩  CRIMSON KING");
            GUI.color = new Color(0.55f, 0.15f, 0.15f);
            Widgets.Label(new Rect(innerX + barW - 14, curY, 14, OverlayRowH), "⠿");
            GUI.color = Color.white;
            // The title row advances by 6, matching the padding in the height calculation.
            curY += OverlayRowH + 6;

            // ── Corruption meter ──────────────────────────────────────
            if (settings.enableCorruptionTracker)
            {
                bool cascadeReady = CorruptionLevel >= settings.corruptionThreshold;
                int currentTick = Find.TickManager.TicksGame;
                float daysToEvent = 0f;
                // Countdown to the end of the cooldown. Example: last event at 200000 and now at
                // 290000 leaves 380000 - 290000 = 90000 ticks, or 1.5 days.
                if (cascadeReady && LastCorruptionEventTick >= 0)
                {
                    int ticksRemaining = (LastCorruptionEventTick + CorruptionEventCooldownTicks) - currentTick;
                    daysToEvent = Mathf.Max(0f, ticksRemaining / (float)GenDate.TicksPerDay);
                }

                // The bar is full at the threshold; levels above it, up to the triple cap, still
                // show a full bar.
                float fillPct = Mathf.Clamp01(CorruptionLevel / settings.corruptionThreshold);
                Color barColor;
                string rowLabel;

                if (cascadeReady)
                {
                    // The pulse uses real time, so it keeps animating while the game is paused.
                    float pulse = Mathf.Sin(Time.realtimeSinceStartup * 4f) * 0.5f + 0.5f;
                    barColor = Color.Lerp(new Color(0.85f, 0.10f, 0.10f), new Color(1f, 0.35f, 0.35f), pulse);
                    // Below 0.05 days, 3000 ticks, or when no cascade has yet fired, the row shows
                    // PENDING instead of a countdown.
                    rowLabel = daysToEvent > 0.05f
                        ? $"CASCADE in {daysToEvent:F1}d   ({CorruptionLevel:F0})"
                        : "CASCADE PENDING";
                }
                else
                {
                    barColor = new Color(0.80f, 0.12f, 0.12f);
                    rowLabel = $"Corruption   {CorruptionLevel:F0} / {settings.corruptionThreshold:F0}";
                }

                // This rect is used only for the tooltip; DrawBar builds its own from the same
                // numbers.
                var corRect = new Rect(innerX, curY, barW, OverlayRowH);
                DrawBar(innerX, curY, barW, OverlayRowH, fillPct, rowLabel, barColor, new Color(0.22f, 0.06f, 0.06f));

                string tooltip = cascadeReady
                    ? $"Corruption: {CorruptionLevel:F0} / {settings.corruptionThreshold:F0}\n" +
                      (daysToEvent > 0.05f ? $"Cascade fires in {daysToEvent:F1} days." : "Cascade fires next check.")
                    : $"Corruption: {CorruptionLevel:F0} / {settings.corruptionThreshold:F0}\n" +
                      $"Decays {settings.corruptionDecayPerDay:F1} / day.";
                TooltipHandler.TipRegion(corRect, tooltip);
                curY += OverlayRowH + 3;
            }

            // ── Submission debt ────────────────────────────────────────
            if (settings.enableSubmissionDebt && SubmissionDebtDays > 0f)
            {
                // The ceiling matches one submission's 8 days, so stacked debt above 8 shows a
                // full bar.
                float pct = Mathf.Clamp01(SubmissionDebtDays / CrimsonKingSettings_Const.SubmissionDebt);
                string label = $"Debt   {SubmissionDebtDays:F1} days";
                DrawBar(innerX, curY, barW, OverlayRowH, pct, label,
                    fill: new Color(0.70f, 0.45f, 0.05f),
                    bg:   new Color(0.20f, 0.13f, 0.03f));
                curY += OverlayRowH + 3;
            }

            // ── Silence status ────────────────────────────────────────
            if (IsInSilence)
            {
                // Computed from the current tick each frame; the row is drawn only while
                // IsInSilence holds, so the value stays positive.
                float daysRemaining = (SilenceEndTick - Find.TickManager.TicksGame) / (float)GenDate.TicksPerDay;
                Text.Anchor = TextAnchor.MiddleLeft;
                GUI.color = new Color(0.45f, 0.80f, 0.45f);
                Widgets.Label(new Rect(innerX, curY, barW, OverlayRowH), $"Silence   {daysRemaining:F1} days remaining");
                GUI.color = Color.white;
                curY += OverlayRowH + 3;
            }

            // ── Seals row ─────────────────────────────────────────────
            if (settings.enableSealBreaks)
            {
                Text.Anchor = TextAnchor.MiddleLeft;
                GUI.color = new Color(0.55f, 0.55f, 0.55f);
                Widgets.Label(new Rect(innerX, curY, 46, OverlayRowH), "Seals");
                GUI.color = Color.white;

                // Pips are 14 wide at a step of 17, leaving 3-pixel gaps; the seventh ends at 48 +
                // 6 × 17 + 14 = 164 pixels, inside the 228-pixel inner width.
                float pipSize = 14f;
                float pipGap = 17f;
                float pipStartX = innerX + 48;
                float pipY = curY + (OverlayRowH - pipSize) * 0.5f;

                for (int i = 0; i < 7; i++)
                {
                    // The count guard keeps the pip loop from reading past a short list.
                    bool broken = i < sealsOpened.Count && sealsOpened[i];
                    var pipRect = new Rect(pipStartX + i * pipGap, pipY, pipSize, pipSize);
                    GUI.color = broken ? new Color(0.85f, 0.18f, 0.18f) : new Color(0.18f, 0.08f, 0.08f);
                    GUI.DrawTexture(pipRect, BaseContent.WhiteTex);
                    GUI.color = new Color(0.50f, 0.06f, 0.06f);
                    Widgets.DrawBox(pipRect, 1);

                    // Tooltips show the scheduled day from SealDays, not the day the seal actually
                    // broke.
                    string pipTip = broken
                        ? $"Seal {i + 1} — {SealSins[i]} — broken (day {SealDays[i]})"
                        : $"Seal {i + 1} — {SealSins[i]} — intact (breaks day {SealDays[i]})";
                    TooltipHandler.TipRegion(pipRect, pipTip);
                }
                GUI.color = Color.white;
            }

            // ── Drag input ────────────────────────────────────────────
            Event evt = Event.current;
            // A drag starts only with a left click in the title bar, and Use stops that click
            // reaching widgets underneath. A left release anywhere ends the drag, and while
            // dragging the position follows the cursor minus the grab offset. The clamp applies on
            // the next call.
            switch (evt.type)
            {
                case EventType.MouseDown:
                    if (evt.button == 0 && titleRect.Contains(evt.mousePosition))
                    {
                        _isDragging = true;
                        // The offset keeps the grabbed point under the cursor instead of snapping
                        // the panel's corner to it.
                        _dragOffset = evt.mousePosition - _overlayPos;
                        evt.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (evt.button == 0) _isDragging = false;
                    break;
                case EventType.MouseDrag:
                    if (_isDragging)
                    {
                        _overlayPos = evt.mousePosition - _dragOffset;
                        evt.Use();
                    }
                    break;
            }

            // Reset GUI state
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Draws a track and a fill clamped to 0–1 of the width, then a left-aligned label. It
        /// leaves the font at Tiny, the anchor at MiddleLeft and the colour at white for the
        /// caller.
        /// </summary>
        private static void DrawBar(float x, float y, float w, float h,
            float fillPct, string label, Color fill, Color bg)
        {
            // Background track
            var bgRect = new Rect(x, y, w, h);
            GUI.color = bg;
            GUI.DrawTexture(bgRect, BaseContent.WhiteTex);
            // Fill portion
            float fillW = Mathf.Clamp01(fillPct) * w;
            // Zero fill skips the second draw entirely.
            if (fillW > 0)
            {
                GUI.color = fill;
                GUI.DrawTexture(new Rect(x, y, fillW, h), BaseContent.WhiteTex);
            }
            GUI.color = Color.white;
            // Label overlaid on bar (left-aligned, tiny font)
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(new Rect(x + 4, y, w - 4, h), label);
        }

        /// <summary>
        /// Named ordinals cover 1 to 7; larger numbers, such as brides past the seventh, become
        /// "8th", "9th" and so on.
        /// </summary>
        private static string Ordinal(int n)
        {
            switch (n) { case 1: return "First"; case 2: return "Second"; case 3: return "Third";
                         case 4: return "Fourth"; case 5: return "Fifth"; case 6: return "Sixth";
                         case 7: return "Seventh"; default: return $"{n}th"; }
        }
    }
}
