using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QuanoNia;

/// <summary>Runs first on every damage RPC the local player receives, so the raw hit and its attacker
/// are remembered before later handlers change it.</summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class RpcDamagePatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            // Only the local player's hits are recorded; with no local player both sides can be
            // null and compare equal, so the null test keeps that case out.
            if (__instance == Player.m_localPlayer && __instance != null) Recorder.OnRawHit(hit);
        }
        catch (Exception e) { Plugin.LogOnce("RPC_Damage", e); }
    }
}

/// <summary>PoV's rune shield, read by reflection. It counts what it absorbs this frame, and its
/// charge tells whether it is full.</summary>
internal static class Shield
{
    private static bool _init;
    private static FieldInfo _current, _frame;
    private static MethodInfo _absorbed, _max;
    private static ConfigEntry<bool> _enabled;

    internal static bool Found { get { Init(); return _absorbed != null; } }

    private static void Init()
    {
        if (_init) return;
        // Set before the lookup so that a failed lookup is not retried on every call.
        _init = true;
        try
        {
            var t = AccessTools.TypeByName("PassiveTree.EnergyShield");
            if (t == null) return;
            _current = AccessTools.Field(t, "Current");
            _frame = AccessTools.Field(t, "absorbedFrame");
            _max = AccessTools.PropertyGetter(t, "Max");
            var a = AccessTools.PropertyGetter(t, "AbsorbedThisFrame");
            // The counter is accepted only with its frame field, because AbsorbedNow needs the
            // frame to tell a fresh count from a stale one.
            if (_frame != null && a != null) _absorbed = a;
            var pluginType = AccessTools.TypeByName("PassiveTree.Plugin");
            var f = pluginType != null ? AccessTools.Field(pluginType, "ShieldEnabled") : null;
            if (f != null) _enabled = f.GetValue(null) as ConfigEntry<bool>;
            Plugin.Log.LogInfo("PoV rune shield found: " + (_absorbed != null ? "absorbed damage is recorded" : "absorb counter missing, not recorded"));
        }
        catch (Exception e) { _absorbed = null; Plugin.LogOnce("Rune shield", e); }
    }

    internal static float AbsorbedNow()
    {
        Init();
        if (_absorbed == null) return 0f;
        try
        {
            // A count written in an earlier frame belongs to an earlier hit, so it reads as
            // nothing absorbed.
            if ((int)_frame.GetValue(null) != Time.frameCount) return 0f;
            return (float)_absorbed.Invoke(null, null);
        }
        catch (Exception e) { Plugin.LogOnce("Rune shield absorbed", e); return 0f; }
    }

    /// <summary>Whether the rune shield is full right now; a missing or disabled shield counts as full.
    /// The answer is held for a quarter second.</summary>
    private static float _fullCheckedAt = -10f;
    private static bool _full = true;
    internal static bool Full()
    {
        Init();
        if (_current == null || _max == null) return true;
        // Calls within 0.25 s reuse the last answer, so the reflection runs at most about four
        // times a second.
        if (Time.time - _fullCheckedAt < 0.25f) return _full;
        _fullCheckedAt = Time.time;
        try
        {
            if (_enabled != null && !_enabled.Value) _full = true;
            else
            {
                var max = (float)_max.Invoke(null, null);
                // Within half a point counts as full. With max 100, a charge of 99.6 is full. A
                // max of zero or less means there is no capacity, so it is also full.
                _full = max <= 0f || (float)_current.GetValue(null) >= max - 0.5f;
            }
        }
        catch (Exception e) { _full = true; Plugin.LogOnce("Rune shield full", e); }
        return _full;
    }
}

/// <summary>Who a hit came from, as resolved when it landed.</summary>
internal sealed class Src
{
    /// <summary>
    /// Groups hits by attacker: "p:" and name for players, "c:" prefab and stars for creatures,
    /// "w:" and hit type for the world.
    /// </summary>
    public string Key = "";
    public string Name = "";
    public string Attack = "";
    public string IconItem = "";
    public string Glyph = "";
    public string Zdo = "";
    public int Stars;
    /// <summary>
    /// 0 creature, 1 player, 2 world or environment, as set by FromCharacter and World.
    /// </summary>
    public int Kind;

    /// <summary>
    /// Shallow copy with only the attack changed, so the shared source stays as it was.
    /// </summary>
    public Src With(string attack) { var c = (Src)MemberwiseClone(); c.Attack = attack; return c; }
}
