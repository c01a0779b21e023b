using System.Reflection;
using HarmonyLib;

namespace QuanoNia
{
    // After death the game requests a respawn by itself. With this patch nothing
    // respawns on its own: the player waits on the death screen until he clicks Respawn,
    // so the summary can be read instead of racing a 10-second timer.
    // When the game allows no respawn after death, nothing is overridden.
    [HarmonyPatch(typeof(Game), "_RequestRespawn")]
    internal static class HoldRespawnPatch
    {
        private static readonly FieldInfo AfterDeath =
            AccessTools.Field(typeof(Game), "m_respawnAfterDeath");

        private static bool Prefix(Game __instance)
        {
            // Any failure lets the game respawn normally, so an exception never keeps the player
            // down.
            try
            {
                if (!Plugin.HoldRespawn.Value) return true;
                // Once Released is set, the game's own respawn request goes through.
                if (!DeathUi.IsDead || DeathUi.Released || AfterDeath == null) return true;
                // A missing or non-bool value also falls through to the game.
                if (AfterDeath.GetValue(__instance) is not true) return true;  // no respawn allowed
                // Logs only when the hold starts; later requests while holding stay silent.
                if (!DeathUi.Holding) Plugin.Log.LogInfo("Respawn waits for the Respawn button");
                DeathUi.Holding = true;
                return false;   // hold: respawn waits for the button
            }
            catch { return true; }
        }
    }
}
