using HarmonyLib;
using UnityEngine;

namespace QuanoNia;

/// <summary>
/// Brackets Character.ApplyDamage for the local player. The prefix takes a snapshot of health, the incoming
/// damage row and the shield's absorbed total. The postfix reports to the recorder how much health actually
/// left and how much the shield absorbed during the call.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
static class ApplyDamagePatch
{
    internal sealed class State { public float Hp; public float[] Before; public float Shield; }

    /// <summary>
    /// Priority.First, so the health and shield snapshot is taken before other prefixes can change
    /// the hit.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(Character __instance, HitData hit, out State __state)
    {
        // Null by default, so the postfix skips calls the prefix rejected or threw on.
        __state = null;
        try
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (hit == null || __instance.IsDead()) return;
            __state = new State { Hp = __instance.GetHealth(), Before = Dmg.Vec(hit.m_damage), Shield = Shield.AbsorbedNow() };
        }
        catch (System.Exception e) { Plugin.LogOnce("ApplyDamage prefix", e); }
    }

    /// <summary>
    /// Runs after other postfixes, so health and shield are read once every other change to them
    /// has been made.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character __instance, HitData hit, State __state)
    {
        if (__state == null) return;
        try
        {
            // What actually left the health pool; `max(0, …)` clamps the case where health went up instead.
            float lost = __state.Hp - Mathf.Max(0f, __instance.GetHealth());
            // If the shield's running total dropped during the call, absorbed counts as zero
            // instead of going negative.
            float absorbed = Mathf.Max(0f, Shield.AbsorbedNow() - __state.Shield);
            Recorder.OnApplied(hit, Mathf.Max(0f, lost), __state.Before, absorbed);
        }
        catch (System.Exception e) { Plugin.LogOnce("ApplyDamage postfix", e); }
    }
}
