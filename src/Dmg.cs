using HarmonyLib;
using UnityEngine;

namespace QuanoNia
{
    // Damage comes in nine flavours: the neutral "damage" plus eight types.
    // The panel groups them into seven categories.
    internal static class Dmg
    {
        /// <summary>
        /// Index 0 is the plain damage; indices 1 to 8 follow the order of Vec.
        /// </summary>
        internal const int Slots = 9;   // order of the float arrays below
        internal const int Cats = 7;    // Physical Fire Frost Lightning Poison Spirit Other

        /// <summary>
        /// Maps a slot index to a category index into CatGlyph and CatColor. Slot 0 and any index
        /// outside 1 to 8 fall to Other (6).
        /// </summary>
        internal static int CatOf(int slot)
        {
            switch (slot)
            {
                case 1: case 2: case 3: return 0; // blunt slash pierce
                case 4:                 return 1; // fire
                case 5:                 return 2; // frost
                case 6:                 return 3; // lightning
                case 7:                 return 4; // poison
                case 8:                 return 5; // spirit
                default:                return 6; // plain damage
            }
        }

        // A damage block in float form; this is what we keep, never a Unity object.
        internal static float[] Vec(HitData.DamageTypes d)
        {
            return new float[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce,
                                 d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
        }

        /// <summary>
        /// Only positive entries count, so a negative entry never lowers the total. An empty array
        /// gives 0.
        /// </summary>
        internal static float Sum(float[] v)
        {
            float s = 0f;
            for (int i = 0; i < v.Length; i++) if (v[i] > 0f) s += v[i];
            return s;
        }

        /// <summary>
        /// On ties the lower index wins. An all-zero or empty array returns 0.
        /// </summary>
        internal static int Top(float[] v)
        {
            int best = 0;
            for (int i = 1; i < v.Length; i++) if (v[i] > v[best]) best = i;
            return best;
        }

        /// <summary>
        /// Both tables are indexed by CatOf's result, so each needs exactly Cats entries in
        /// category order.
        /// </summary>
        internal static readonly string[] CatGlyph =
            { "hand-fist", "flame", "snowflake", "lightning", "drop", "ghost", "skull" };
        internal static readonly Color[] CatColor =
        {
            new Color(0.80f, 0.74f, 0.62f),
            new Color(0.96f, 0.47f, 0.18f),
            new Color(0.48f, 0.78f, 0.98f),
            new Color(0.98f, 0.86f, 0.34f),
            new Color(0.50f, 0.82f, 0.32f),
            new Color(0.70f, 0.92f, 0.86f),
            new Color(0.70f, 0.56f, 0.56f),
        };
    }
}
