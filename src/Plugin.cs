/*
 * Entry point loaded by BepInEx: Awake stores the logger, binds the configuration entries that
 * other classes read through the static fields, and then applies every Harmony patch in the
 * assembly under the plugin's GUID.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Schizo
{
    [BepInPlugin(Guid, PluginName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "taldador.schizo";
        public const string PluginName = "Schizo";
        public const string Version = "1.1.0";

        /// <summary>
        /// Assigned in Awake; Phantoms logs through it, so it is null until the plugin has woken.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Read by Phantoms.SpawnForRound as the number of positions to request; fewer phantoms
        /// appear when a level offers fewer candidates.
        /// </summary>
        internal static ConfigEntry<int> PhantomCount;
        internal static ConfigEntry<bool> RerollEachRound;
        internal static ConfigEntry<bool> TellAfflictedPlayer;
        internal static ConfigEntry<bool> MonsterHallucinations;
        /// <summary>
        /// Both interval entries are in seconds, defaulting to a range of 45 to 120.
        /// </summary>
        internal static ConfigEntry<float> MonsterIntervalMin;
        internal static ConfigEntry<float> MonsterIntervalMax;
        internal static ConfigEntry<int> MaxMonstersAtOnce;

        private void Awake()
        {
            Log = Logger;

            PhantomCount = Config.Bind(
                "Hallucinations",
                "PhantomItemCount",
                5,
                "How many fake scrap items the afflicted player sees in the facility each round.");
            RerollEachRound = Config.Bind(
                "Affliction",
                "RerollEachRound",
                false,
                "Off: one player is picked the first time the ship lands and keeps it for the whole lobby. On: a new player is picked every landing. Only the host's setting matters.");
            TellAfflictedPlayer = Config.Bind(
                "Affliction",
                "TellAfflictedPlayer",
                false,
                "Show the afflicted player a warning when they get it. Off by default so they don't know.");
            MonsterHallucinations = Config.Bind(
                "Monsters",
                "Enabled",
                true,
                "The afflicted player sees monsters in the facility that aren't there. They can't hurt anyone.");
            MonsterIntervalMin = Config.Bind(
                "Monsters",
                "MinSecondsBetween",
                45f,
                "Shortest wait between fake monsters while the afflicted player is inside.");
            MonsterIntervalMax = Config.Bind(
                "Monsters",
                "MaxSecondsBetween",
                120f,
                "Longest wait between fake monsters while the afflicted player is inside.");
            MaxMonstersAtOnce = Config.Bind(
                "Monsters",
                "MaxAtOnce",
                1,
                "Most fake monsters that can be around the afflicted player at the same time.");

            // Runs after every entry is bound, so patched code that reads the static config fields
            // finds them set.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(PluginName + " " + Version + " loaded.");
        }
    }
}
