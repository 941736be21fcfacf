/*
 * Registers the mod, applies the assembly's Harmony patches at load, and draws the settings page
 * whose values the patches read at run time. The single CrimsonKingSettings instance is loaded in
 * the constructor and exposed through the static Settings property, so patch code reaches it
 * without a reference to the mod object. IsActive limits feature code to a game in progress under
 * the storyteller whose defName matches StorytellerDefName. GameComp fetches the per-game
 * component that holds counters and timers. Each draw of the settings window writes the current
 * values back to disk.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace CrimsonKing
{
    /// <summary>
    /// The game constructs this Mod subclass once at startup with the mod's content pack, which is
    /// when settings load and patches apply.
    /// </summary>
    public class CrimsonKingMod : Mod
    {
        /// <summary>
        /// Compared against the active storyteller's defName in IsActive; if it does not match the
        /// storyteller def's defName, the patches here return early and change nothing.
        /// </summary>
        public const string StorytellerDefName = "CrimsonKing";
        /// <summary>
        /// Unique id for the Harmony instance, under which all patches from PatchAll are
        /// registered.
        /// </summary>
        public const string HarmonyId        = "com.crimsonking.storyteller";

        /// <summary>
        /// Set once in the constructor; patches read it with null-conditional access, so they do
        /// nothing while it is still null.
        /// </summary>
        public static CrimsonKingSettings Settings { get; private set; }

        public CrimsonKingMod(ModContentPack content) : base(content)
        {
            // Settings are loaded before PatchAll so that any patch running afterward already
            // finds them in place.
            Settings = GetSettings<CrimsonKingSettings>();
            // PatchAll scans this assembly for HarmonyPatch classes, which applies the event
            // filter and the three corruption postfixes.
            new Harmony(HarmonyId).PatchAll();
            Log.Message("[CrimsonKing] The First Seal stirs. Harmony applied.");
        }

        public override string SettingsCategory() => "Crimson King";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // The content is 20 units narrower than the view to leave room for the vertical
            // scrollbar and is fixed at 980 tall; controls added past that height are clipped.
            Rect contentRect = new Rect(0, 0, inRect.width - 20, 980f);
            Widgets.BeginScrollView(inRect, ref _scroll, contentRect);

            Listing_Standard list = new Listing_Standard();
            list.Begin(contentRect);

            // ── FEATURE TOGGLES ──────────────────────────────────────────────
            SectionHeader(list, "Feature Toggles");

            list.CheckboxLabeled("Event Blacklist  —  No free gifts",
                ref Settings.enableEventBlacklist,
                "Blocks purely positive events: wanderer joins, resource pods, orbital traders, royal gifts. " +
                "Ambiguous events (eclipses, meteors) remain — they can still hurt.");

            list.CheckboxLabeled("Seven Brides  —  Boss raids",
                ref Settings.enableSevenBrides,
                "Every Nth raid is amplified into a named Bride assault with boosted points and ImmediateAttack " +
                "strategy. N and multiplier are configurable below.");

            list.CheckboxLabeled("Seal Breaks  —  Milestone events",
                ref Settings.enableSealBreaks,
                "Seven scripted events fire at days 30, 60, 90, 120, 150, 210, 270. " +
                "Each sends a letter and escalates a specific threat. Seals 4 and 7 force raids.");

            list.CheckboxLabeled("Corruption Tracker  —  Suffering accumulates",
                ref Settings.enableCorruptionTracker,
                "Deaths, mental breaks, and downings build hidden Corruption. At the threshold a cascade event " +
                "fires (mass hysteria, psychic drone, etc.).");

            list.CheckboxLabeled("King Watches  —  Interactable choice every N days",
                ref Settings.enableKingWatches,
                "A dialog appears periodically: Defy (harder raid in 2 days) or Submit (silence window but " +
                "threat scaling accelerates afterward).");

            list.CheckboxLabeled("Submission Debt  —  Silence has a price",
                ref Settings.enableSubmissionDebt,
                "Requires King Watches. After submitting, adapt-days growth inflates for a period as the King " +
                "collects what was borrowed.");

            list.Gap(14f);

            // ── SEVEN BRIDES SLIDERS ─────────────────────────────────────────
            SectionHeader(list, "Seven Brides");

            // The slider yields a float that is rounded to the nearest whole raid, so 6.6 becomes
            // 7; the minimum of 3 keeps the modulo in the raid filter from dividing by zero when
            // the value is set here.
            Settings.raidsBetweenBrides = Mathf.RoundToInt(
                list.SliderLabeled(
                    $"Raids between each Bride:  {Settings.raidsBetweenBrides}",
                    Settings.raidsBetweenBrides, 3f, 14f, 0.5f,
                    "Lower = Brides arrive more often. Default: 7."));

            Settings.bridePointsMul = list.SliderLabeled(
                $"Bride points multiplier:  {Settings.bridePointsMul:F2}×",
                Settings.bridePointsMul, 1.0f, 3.0f, 0.5f,
                "1.0 = same as a normal raid. Default: 1.6×.");

            list.Gap(14f);

            // ── CORRUPTION TRACKER SLIDERS ───────────────────────────────────
            SectionHeader(list, "Corruption Tracker");

            // Values are stored unrounded and the labels only format them, so a stored 99.6 shows
            // as 100.
            Settings.corruptionThreshold = list.SliderLabeled(
                $"Cascade threshold:  {Settings.corruptionThreshold:F0}",
                Settings.corruptionThreshold, 50f, 250f, 0.5f,
                "Corruption needed before a cascade fires. Lower = more frequent. Default: 100.");

            Settings.corruptionPerDeath = list.SliderLabeled(
                $"Per colonist death:  +{Settings.corruptionPerDeath:F0}",
                Settings.corruptionPerDeath, 10f, 60f, 0.5f,
                "Default: 35.");

            Settings.corruptionPerMentalBreak = list.SliderLabeled(
                $"Per mental break:  +{Settings.corruptionPerMentalBreak:F0}",
                Settings.corruptionPerMentalBreak, 5f, 30f, 0.5f,
                "Default: 15.");

            Settings.corruptionDecayPerDay = list.SliderLabeled(
                $"Decay per in-game day:  -{Settings.corruptionDecayPerDay:F1}",
                Settings.corruptionDecayPerDay, 0f, 5f, 0.5f,
                "0 = no decay, permanent build-up. Default: 1.5.");

            list.Gap(14f);

            // ── KING WATCHES SLIDERS ─────────────────────────────────────────
            SectionHeader(list, "King Watches");

            // Rounded to whole days, like the raid count above.
            Settings.kingWatchesCooldownDays = Mathf.RoundToInt(
                list.SliderLabeled(
                    $"Cooldown between dialogs:  {Settings.kingWatchesCooldownDays} days",
                    Settings.kingWatchesCooldownDays, 5f, 30f, 0.5f,
                    "Minimum days between King Watches dialogs. Default: 15."));

            // Whole days that the tribute options turn into ticks as days × 60000, one in-game
            // day, so the default of 3 gives a silence of 180000 ticks.
            Settings.silenceDurationDays = Mathf.RoundToInt(
                list.SliderLabeled(
                    $"Silence duration on submission:  {Settings.silenceDurationDays} days",
                    Settings.silenceDurationDays, 1f, 7f, 0.5f,
                    "Days of ThreatBig suppression after submitting. Default: 3."));

            Settings.punishmentPointsMul = list.SliderLabeled(
                $"Punishment raid multiplier:  {Settings.punishmentPointsMul:F2}×",
                Settings.punishmentPointsMul, 1.0f, 3.0f, 0.5f,
                "Points multiplier for the defiance punishment raid. Default: 1.6×.");

            list.Gap(18f);

            // Reset changes the fields in memory only; the Write call below saves them in the same
            // frame.
            if (list.ButtonText("Reset All to Defaults"))
                Settings.ResetToDefaults();

            list.End();
            Widgets.EndScrollView();
            // Write runs on every draw of the window, so each slider or checkbox change is saved
            // without a separate confirm step.
            Settings.Write();
        }

        // ── UI HELPERS ────────────────────────────────────────────────────────
        private static void SectionHeader(Listing_Standard list, string label)
        {
            list.GapLine(6f);
            // GUI.color is global Unity state; it is set to red for this label only and restored
            // to white at once, otherwise every widget drawn after it would be tinted.
            GUI.color = new Color(0.85f, 0.18f, 0.18f);
            list.Label($"— {label} —");
            GUI.color = Color.white;
            list.Gap(4f);
        }

        // ── GLOBAL STATE ──────────────────────────────────────────────────────
        private static Vector2 _scroll = Vector2.zero;

        /// <summary>
        /// False on the main menu, during loading, or under another storyteller; the
        /// null-conditional chain also gives false when no storyteller or def exists yet, since
        /// null never equals the name.
        /// </summary>
        public static bool IsActive =>
            Current.ProgramState == ProgramState.Playing &&
            Find.Storyteller?.def?.defName == StorytellerDefName;

        /// <summary>
        /// Null when no game exists; callers use ?. so a missing component skips their work.
        /// </summary>
        public static CrimsonKingGameComp GameComp =>
            Current.Game?.GetComponent<CrimsonKingGameComp>();
    }

    // ─── Settings ─────────────────────────────────────────────────────────────
    public class CrimsonKingSettings : ModSettings
    {
        // Toggles
        public bool enableEventBlacklist     = true;
        public bool enableSevenBrides        = true;
        public bool enableSealBreaks         = true;
        public bool enableCorruptionTracker  = true;
        public bool enableKingWatches        = true;
        public bool enableSubmissionDebt     = true;

        // Seven Brides
        public int   raidsBetweenBrides   = 7;
        /// <summary>
        /// Multiplies a Bride raid's points before the raid filter applies its 600-point floor.
        /// </summary>
        public float bridePointsMul       = 1.6f;

        // Corruption Tracker
        public float corruptionThreshold     = 100f;
        public float corruptionPerDeath      = 35f;
        public float corruptionPerMentalBreak= 15f;
        public float corruptionDecayPerDay   = 1.5f;

        // King Watches
        public int   kingWatchesCooldownDays = 15;
        public int   silenceDurationDays     = 3;
        public float punishmentPointsMul     = 1.6f;

        /// <summary>
        /// Each key's default must match its field initializer and ResetToDefaults; a key missing
        /// from a saved file takes the default given here.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref enableEventBlacklist,      "enableEventBlacklist",      true);
            Scribe_Values.Look(ref enableSevenBrides,         "enableSevenBrides",         true);
            Scribe_Values.Look(ref enableSealBreaks,          "enableSealBreaks",          true);
            Scribe_Values.Look(ref enableCorruptionTracker,   "enableCorruptionTracker",   true);
            Scribe_Values.Look(ref enableKingWatches,         "enableKingWatches",         true);
            Scribe_Values.Look(ref enableSubmissionDebt,      "enableSubmissionDebt",      true);
            Scribe_Values.Look(ref raidsBetweenBrides,        "raidsBetweenBrides",        7);
            Scribe_Values.Look(ref bridePointsMul,            "bridePointsMul",            1.6f);
            Scribe_Values.Look(ref corruptionThreshold,       "corruptionThreshold",       100f);
            Scribe_Values.Look(ref corruptionPerDeath,        "corruptionPerDeath",        35f);
            Scribe_Values.Look(ref corruptionPerMentalBreak,  "corruptionPerMentalBreak",  15f);
            Scribe_Values.Look(ref corruptionDecayPerDay,     "corruptionDecayPerDay",     1.5f);
            Scribe_Values.Look(ref kingWatchesCooldownDays,   "kingWatchesCooldownDays",   15);
            Scribe_Values.Look(ref silenceDurationDays,       "silenceDurationDays",       3);
            Scribe_Values.Look(ref punishmentPointsMul,       "punishmentPointsMul",       1.6f);
            base.ExposeData();
        }

        /// <summary>
        /// Writes the same values as the field initializers but does not save; the caller does
        /// that.
        /// </summary>
        public void ResetToDefaults()
        {
            enableEventBlacklist      = true;
            enableSevenBrides         = true;
            enableSealBreaks          = true;
            enableCorruptionTracker   = true;
            enableKingWatches         = true;
            enableSubmissionDebt      = true;
            raidsBetweenBrides        = 7;
            bridePointsMul            = 1.6f;
            corruptionThreshold       = 100f;
            corruptionPerDeath        = 35f;
            corruptionPerMentalBreak  = 15f;
            corruptionDecayPerDay     = 1.5f;
            kingWatchesCooldownDays   = 15;
            silenceDurationDays       = 3;
            punishmentPointsMul       = 1.6f;
        }
    }

    internal static class CrimsonKingSettings_Const
    {
        public const float SubmissionDebt = 8f;
    }
}
