using HarmonyLib;

namespace QuanoNia
{
    // The three steps that remove damage. Each before/after pair hands the change
    // to the recorder together with the number of its step.
    [HarmonyPatch(typeof(HitData), "BlockDamage")]
    internal static class MitBlockPatch
    {
        /// <summary>
        /// The prefix runs first and the postfix last, so the snapshot brackets every other patch
        /// on this method and counts their changes too. __state carries the snapshot from the
        /// prefix to the postfix.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HitData __instance, out float[] __state) { __state = Recorder.MitStart(__instance); }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HitData __instance, float[] __state) { Recorder.MitEnd(__instance, __state, Mit.Block); }
    }

    /// <summary>
    /// The step numbers Mit.Block, Resist, Armor and Effects each belong to a single method, so each one must stay unique.
    /// </summary>
    [HarmonyPatch(typeof(HitData), "ApplyResistance")]
    internal static class MitResistPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HitData __instance, out float[] __state) { __state = Recorder.MitStart(__instance); }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HitData __instance, float[] __state) { Recorder.MitEnd(__instance, __state, Mit.Resist); }
    }

    [HarmonyPatch(typeof(HitData), "ApplyArmor")]
    internal static class MitArmorPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HitData __instance, out float[] __state) { __state = Recorder.MitStart(__instance); }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HitData __instance, float[] __state) { Recorder.MitEnd(__instance, __state, Mit.Armor); }
    }
}
