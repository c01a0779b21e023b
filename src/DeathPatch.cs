using HarmonyLib;

namespace QuanoNia;

/// <summary>
/// When the local player dies, finishes the recording, stores it, logs it, posts a chat line and
/// hands the record to the death screen.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
static class DeathPatch
{
    /// <summary>
    /// Runs before other OnDeath prefixes, so the recording closes before they act on the dying
    /// player.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(Player __instance)
    {
        try
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // Must come before Store.Add and the chat line, which both read this record.
            var rec = Recorder.Finish(__instance);
            Store.Add(rec);
            Plugin.Log.LogInfo($"Death recorded: {rec.Hits.Count} hits, {Text.Num(rec.Total)} damage, {Text.Num(rec.ShieldTotal)} absorbed by the rune shield, {Text.Num(rec.MitTotal)} mitigated ({rec.Stopped} hits stopped), killer {(rec.Killer != null ? rec.Killer.Key : "none")}, last attack {(rec.Last != null ? rec.Last.Attack : "-")}");

            if (Plugin.ChatLine.Value && Chat.instance != null)
                Chat.instance.AddString("<color=#D0584A>" + Text.F("chat", rec.Headline(), Text.Num(rec.Total), Text.Sec(rec.Duration), rec.KillingBlow()) + "</color>");

            // Called last. One catch covers every step, so a failure earlier skips the death
            // screen.
            DeathUi.OnDeath(rec);
        }
        catch (System.Exception e) { Plugin.LogOnce("OnDeath", e); }
    }
}
