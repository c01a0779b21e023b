using HarmonyLib;

namespace QuanoNia
{
    // While the summary is open and the player is alive, the game's own controls
    // take no input, so clicks and keys go to the panel only.
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class InputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // This can only turn true into false and never grants input the game refused. While
            // dead it leaves the result alone.
            if (__result && DeathUi.PanelOpen && !DeathUi.IsDead)
                __result = false;
        }
    }
}
