// Stand-in for PoV's rune shield: a BepInEx plug-in whose shield takes what its charge covers off
// each hit on the local player, and recharges over time.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("pov.passivetree", "PoV", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ShieldEnabled;
        public static ConfigEntry<float> ShieldSize;

        void Awake()
        {
            ShieldEnabled = Config.Bind("Rune shield", "Enabled", true,
                new ConfigDescription("Whether the rune shield absorbs damage."));
            ShieldSize = Config.Bind("Rune shield", "Size", 30f,
                new ConfigDescription("How much damage a full shield absorbs.", new AcceptableValueRange<float>(0f, 1000f)));
            EnergyShield.Current = EnergyShield.Max;
            new Harmony("pov.passivetree").PatchAll(typeof(Plugin).Assembly);
        }

        // A tenth of the shield comes back each second.
        void Update()
        {
            EnergyShield.Current = Mathf.Min(EnergyShield.Max, EnergyShield.Current + EnergyShield.Max * 0.1f * Time.deltaTime);
        }
    }

    public static class EnergyShield
    {
        public static float Current;
        public static int absorbedFrame = -1;
        public static float Max => Plugin.ShieldSize.Value;
        // What the shield has absorbed in the frame absorbedFrame.
        public static float AbsorbedThisFrame { get; private set; }

        internal static void Absorb(float amount)
        {
            if (absorbedFrame != Time.frameCount) AbsorbedThisFrame = 0f;
            absorbedFrame = Time.frameCount;
            AbsorbedThisFrame += amount;
            Current -= amount;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    static class AbsorbPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (!Plugin.ShieldEnabled.Value || __instance != Player.m_localPlayer) return;
            float total = hit.m_damage.GetTotalDamage();
            float take = Mathf.Min(total, EnergyShield.Current);
            if (take <= 0f) return;
            hit.m_damage.Modify((total - take) / total);
            EnergyShield.Absorb(take);
        }
    }
}
