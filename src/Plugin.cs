/*
 * Loads the mod. It binds every user setting into static entries that the patches and the panel
 * read, applies all Harmony patches in the assembly, and then drives the recorder and the death UI
 * once per frame. Each setting is bound through one helper that gives it a falling order number,
 * so the settings manager shows the settings section by section in the order they are bound. An
 * exception thrown during the per-frame work is caught and logged only once for each place and
 * exception type, so a fault that repeats every frame does not flood the log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QuanoNia
{
    [BepInPlugin(Guid, "QuanoNia", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is the BepInEx plugin id and the Harmony id under which all patches are
        /// applied.
        /// </summary>
        public const string Guid = "draneza.deathrecap";
        public const string Version = "1.2.0";

        /// <summary>
        /// These static entries are shared with the static patch and UI classes, and they stay null
        /// until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<PanelLanguage> Language;
        internal static ConfigEntry<RecapWindow> Window;
        internal static ConfigEntry<float> WindowSeconds;
        internal static ConfigEntry<bool> HoldRespawn;
        internal static ConfigEntry<float> AutoRespawn;
        internal static ConfigEntry<bool> OpenOnDeath;
        internal static ConfigEntry<float> ScreenDelay;
        internal static ConfigEntry<bool> RedEdges;
        internal static ConfigEntry<KeyboardShortcut> ReopenKey;
        internal static ConfigEntry<float> PanelSize;
        internal static ConfigEntry<bool> UseSeneaL;
        internal static ConfigEntry<bool> ShowAttacks;
        internal static ConfigEntry<bool> ChatLine;
        internal static ConfigEntry<bool> Compendium;
        internal static ConfigEntry<int> DeathsKept;
        internal static ConfigEntry<bool> Streak;
        internal static ConfigEntry<float> StreakMinutes;

        private int _order = 1000;   // every setting gets its own falling number

        // One setting in the settings manager. The order keeps the list in the order
        // the settings are bound.
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string text,
                                       AcceptableValueBase range)
        {
            // Post-decrement hands out the current number and then lowers it: Language gets 1000,
            // Recap window gets 999, Window seconds gets 998, and so on. Passing a null range
            // leaves the value unrestricted.
            var attributes = new ConfigurationManagerAttributes { Order = _order-- };
            return Config.Bind(section,
                               key,
                               value,
                               new ConfigDescription(text, range, attributes));
        }

        private void Awake()
        {
            // The logger is captured first, so the rest of Awake and every later LogOnce call have
            // a log to write to.
            Log = Logger;
            Language = Bind("1 - General", "Language", PanelLanguage.Auto,
                "Language of the death screen. Auto follows the game language (Turkish or English).",
                null);
            Window = Bind("1 - General", "Recap window", RecapWindow.SinceFullHealth,
                "Which hits the summary counts: every hit since you were last at full health, or only the last seconds.",
                null);
            WindowSeconds = Bind("1 - General", "Window seconds", 20f,
                "Length of the window for LastSeconds. Hits older than 3 minutes are always dropped.",
                new AcceptableValueRange<float>(5f, 120f));

            HoldRespawn = Bind("2 - Death screen", "Wait for respawn click", true,
                "After death you stay down until you click Respawn, so you can read the summary. Off: the game respawns you after 10 seconds as usual.",
                null);
            // The default of 0 means a held respawn waits for the click with no time limit.
            AutoRespawn = Bind("2 - Death screen", "Auto respawn after seconds", 0f,
                "While waiting for the click, respawn by itself after this many seconds. 0 = never.",
                new AcceptableValueRange<float>(0f, 600f));
            OpenOnDeath = Bind("2 - Death screen", "Open summary on death", true,
                "Open the death summary together with the death screen. Off: open it with the summary button.",
                null);
            ScreenDelay = Bind("2 - Death screen", "Death screen delay", 1.5f,
                "Seconds between the killing blow and the death screen.",
                new AcceptableValueRange<float>(0f, 10f));
            RedEdges = Bind("2 - Death screen", "Red screen edges", true,
                "Darken the screen edges in red while you are dead.",
                null);

            ReopenKey = Bind("3 - Summary", "Reopen key", new KeyboardShortcut(KeyCode.F8),
                "Opens or closes the summary of your last death.",
                null);
            PanelSize = Bind("3 - Summary", "Panel size", 1f,
                "Size of the death screen and the summary.",
                new AcceptableValueRange<float>(0.6f, 1.6f));
            UseSeneaL = Bind("3 - Summary", "Use SeneaL UI look", true,
                "Draw the panels with SeneaL UI's theme when SeneaL UI is installed.",
                null);
            ShowAttacks = Bind("3 - Summary", "Show attacks under attackers", true,
                "Show each attacker's attacks under its name. The eye button in the Attackers box switches this too; off fits more attackers.",
                null);

            ChatLine = Bind("4 - Extras", "Chat line", true,
                "Write a one-line death summary into your own chat window (only you see it).",
                null);
            Compendium = Bind("4 - Extras", "Compendium entry", true,
                "Add a Death records page to the compendium with your last deaths.",
                null);
            DeathsKept = Bind("4 - Extras", "Deaths kept", 5,
                "How many deaths are kept for the compendium and the reopen key.",
                new AcceptableValueRange<int>(1, 20));
            Streak = Bind("4 - Extras", "Death streak counter", true,
                "Show how many times in a row you died.",
                null);
            StreakMinutes = Bind("4 - Extras", "Streak minutes", 10f,
                "Deaths closer together than this many minutes count as one streak.",
                new AcceptableValueRange<float>(1f, 120f));

            // Patching comes after all settings are bound, so a patch such as the respawn hold,
            // which reads HoldRespawn.Value, finds its entry already set.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("QuanoNia " + Version + " is ready");
        }

        private void Update()
        {
            // The recorder ticks before the UI in the same frame. If Recorder.Tick throws,
            // DeathUi.Tick is skipped for that frame.
            try { Recorder.Tick(); DeathUi.Tick(); }
            catch (Exception e) { LogOnce("Update", e); }
        }

        private static readonly HashSet<string> Logged = new HashSet<string>();
        internal static void LogOnce(string where, Exception e)
        {
            // HashSet.Add returns false for a key that is already present. For example, "Update"
            // plus "NullReferenceException" is warned about once, with the full exception text,
            // and later repeats stay silent for as long as the static set lives.
            if (Logged.Add(where + e.GetType().Name))
                Log.LogWarning(where + ": " + e);
        }
    }
}
