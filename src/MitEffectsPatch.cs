using HarmonyLib;

namespace QuanoNia
{
    // Status effects can take damage away as well; that change is the fourth step.
    [HarmonyPatch(typeof(SEMan), "OnDamaged")]
    internal static class MitEffectsPatch
    {
        /// <summary>
        /// Harmony injects the hit by its parameter name, so this must stay named hit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HitData hit, out float[] __state) { __state = Recorder.MitStart(hit); }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HitData hit, float[] __state) { Recorder.MitEnd(hit, __state, Mit.Effects); }
    }
}
