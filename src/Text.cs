/*
 * Holds a two-language text table and the helpers the rest of the plugin uses to turn keys and
 * numbers into display strings. Every lookup reads the Turkish property, so the language is chosen
 * on each call from the plugin's Language setting. When that setting forces neither language, it
 * follows the game's selected language. The lookups treat a missing key differently: G returns
 * null, Or substitutes a caller fallback, and F formats the key itself. The number helpers round
 * half away from zero and format with the invariant culture, and Turkish output changes the
 * decimal separator or the position of the percent sign.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;

namespace QuanoNia
{
    internal static class Text
    {
        internal const string ShieldHex = "#6FB7FF";
        internal const string MitHex = "#B8B2A7";

        /// <summary>
        /// Each value is a two-element array with Turkish at index 0 and English at index 1, and G
        /// depends on exactly that order. The placeholders are reordered per language rather than
        /// the arguments: for "taken", the Turkish text puts {1} (seconds) first. For "killedBy",
        /// English puts {1} before {0}. Callers therefore pass arguments in one fixed order. The
        /// entries "in_" and "b_" with an empty suffix are what BiomeIn falls back to and what
        /// BiomeName returns for an empty biome.
        /// </summary>
        private static readonly Dictionary<string, string[]> D = new Dictionary<string, string[]>
        {
            { "title", new[]{"ÖLÜM ÖZETİ","DEATH SUMMARY"} },
            { "taken", new[]{"{1} saniyede {0} hasar aldın","Took {0} damage in {1} seconds"} },
            { "killedBy", new[]{"{0} {1} tarafından öldürüldün","Killed by {1} {0}"} },
            { "killedEnv", new[]{"{0} öldün: {1}","Died {0}: {1}"} },
            { "killedNone", new[]{"{0} öldün","You died {0}"} },
            { "streak", new[]{"Üst üste {0}. ölüm","Death streak: {0}"} },
            { "damageTaken", new[]{"ALINAN HASAR","DAMAGE TAKEN"} },
            { "attackers", new[]{"SALDIRGANLAR","ATTACKERS"} },
            { "buffs", new[]{"ETKİLER","EFFECTS"} },
            { "noBuffs", new[]{"Üzerinde etki yoktu","No active effects"} },
            { "hits", new[]{"Alınan vuruş","Hits taken"} },
            { "biggest", new[]{"En büyük vuruş","Biggest hit"} },
            { "time", new[]{"Süre","Time"} },
            { "sec", new[]{"sn","s"} },
            { "attackerCount", new[]{"Saldırgan","Attackers"} },
            { "youDied", new[]{"ÖLDÜN","YOU HAVE DIED"} },
            { "respawn", new[]{"YENİDEN DOĞ","RESPAWN"} },
            { "respawnIn", new[]{"YENİDEN DOĞ ({0})","RESPAWN ({0})"} },
            { "summary", new[]{"Ölüm özeti","Death summary"} },
            { "killingBlow", new[]{"Son vuruş","Killing blow"} },
            { "more", new[]{"+{0} saldırgan daha","+{0} more attackers"} },
            { "noData", new[]{"Henüz kayıtlı ölüm yok.","No deaths recorded yet."} },
            { "compTitle", new[]{"Ölüm kayıtları","Death records"} },
            { "chat", new[]{"Ölüm: {0} · {2} sn'de {1} hasar · son vuruş {3}","Death: {0} · {1} damage in {2} s · killing blow {3}"} },
            { "starred", new[]{"{0} yıldızlı {1}","{0}-star {1}"} },
            { "hitsN", new[]{"{0} vuruş","{0} hits"} },
            { "close", new[]{"Kapat (Esc)","Close (Esc)"} },

            { "cat0", new[]{"Fiziksel","Physical"} },
            { "cat1", new[]{"Ateş","Fire"} },
            { "cat2", new[]{"Buz","Frost"} },
            { "cat3", new[]{"Yıldırım","Lightning"} },
            { "cat4", new[]{"Zehir","Poison"} },
            { "cat5", new[]{"Ruh","Spirit"} },
            { "cat6", new[]{"Diğer","Other"} },

            { "type0", new[]{"Saf","True"} },
            { "type1", new[]{"Darbe","Blunt"} },
            { "type2", new[]{"Kesme","Slash"} },
            { "type3", new[]{"Delme","Pierce"} },
            { "type4", new[]{"Ateş","Fire"} },
            { "type5", new[]{"Buz","Frost"} },
            { "type6", new[]{"Yıldırım","Lightning"} },
            { "type7", new[]{"Zehir","Poison"} },
            { "type8", new[]{"Ruh","Spirit"} },

            { "atk_bite", new[]{"Isırık","Bite"} },
            { "atk_claw", new[]{"Pençe","Claw"} },
            { "atk_tail", new[]{"Kuyruk","Tail"} },
            { "atk_stomp", new[]{"Tepme","Stomp"} },
            { "atk_slam", new[]{"Ezme","Slam"} },
            { "atk_punch", new[]{"Yumruk","Punch"} },
            { "atk_peck", new[]{"Gagalama","Peck"} },
            { "atk_charge", new[]{"Toslama","Charge"} },
            { "atk_spit", new[]{"Tükürük","Spit"} },
            { "atk_breath", new[]{"Nefes","Breath"} },
            { "atk_throw", new[]{"Fırlatma","Throw"} },
            { "atk_spell", new[]{"Büyü","Spell"} },
            { "atk_explosion", new[]{"Patlama","Explosion"} },
            { "atk_sting", new[]{"İğne","Sting"} },
            { "atk_grab", new[]{"Yakalama","Grab"} },
            { "atk_tentacle", new[]{"Dokunaç","Tentacle"} },
            { "atk_shot", new[]{"Atış","Shot"} },
            { "atk_sweep", new[]{"Savurma","Sweep"} },
            { "atk", new[]{"Saldırı","Attack"} },
            { "unarmed", new[]{"Yumruk","Fists"} },
            { "poisonTick", new[]{"Zehir etkisi","Poison over time"} },

            { "shieldTotal", new[]{"rün kalkanı {0} emdi","rune shield absorbed {0}"} },
            { "shieldAte", new[]{"{0} kalkan emdi","{0} absorbed by shield"} },
            { "shieldShort", new[]{"{0} kalkan","{0} shield"} },
            { "shieldLabel", new[]{"Kalkan emdi","Shield absorbed"} },
            { "burnTick", new[]{"Yanma","Burning"} },
            { "unknown", new[]{"Bilinmeyen","Unknown"} },
            { "self", new[]{"Kendin","Yourself"} },
            { "mitigated", new[]{"Azaltılan","Mitigated"} },
            { "takenRow", new[]{"Alınan","Taken"} },
            { "mitShort", new[]{"{0} azaltıldı","{0} mitigated"} },
            { "mitTitle", new[]{"Azaltılan hasar","Mitigated damage"} },
            { "mitStopped", new[]{"Tamamen durdurulan vuruş","Hits stopped completely"} },
            { "mitNone", new[]{"Bu kayıtta azaltılan hasar bilgisi yok (1.2.0 öncesi).","This record has no mitigated damage (before 1.2.0)."} },
            { "mitSrc0", new[]{"Blok","Block"} },
            { "mitSrc1", new[]{"Direnç","Resistance"} },
            { "mitSrc2", new[]{"Zırh","Armor"} },
            { "mitSrc3", new[]{"Koruma etkileri","Protective effects"} },
            { "mitSrc4", new[]{"Diğer (modlar)","Other (mods)"} },
            { "debuffs", new[]{"OLUMSUZ ETKİLER","DEBUFFS"} },
            { "goodBuffs", new[]{"OLUMLU ETKİLER","BUFFS"} },
            { "noDebuffs", new[]{"Olumsuz etki yoktu","No debuffs"} },
            { "noGoodBuffs", new[]{"Olumlu etki yoktu","No buffs"} },
            { "showSummary", new[]{"Ölüm özetini göster","Show death summary"} },
            { "hideSummary", new[]{"Ölüm özetini gizle","Hide death summary"} },
            { "showAttacks", new[]{"Saldırıları göster","Show attacks"} },
            { "hideAttacks", new[]{"Saldırıları gizle","Hide attacks"} },

            { "env_Fall", new[]{"Düşme","Fall"} },
            { "env_Drowning", new[]{"Boğulma","Drowning"} },
            { "env_Burning", new[]{"Yanma","Burning"} },
            { "env_Freezing", new[]{"Donma","Freezing"} },
            { "env_Poisoned", new[]{"Zehirlenme","Poison"} },
            { "env_Water", new[]{"Su","Water"} },
            { "env_Smoke", new[]{"Duman","Smoke"} },
            { "env_EdgeOfWorld", new[]{"Dünyanın kenarı","Edge of the world"} },
            { "env_Impact", new[]{"Çarpma","Impact"} },
            { "env_Cart", new[]{"Araba","Cart"} },
            { "env_Tree", new[]{"Devrilen ağaç","Falling tree"} },
            { "env_Self", new[]{"Kendin","Yourself"} },
            { "env_Structural", new[]{"Yapı","Structure"} },
            { "env_Turret", new[]{"Balista","Ballista"} },
            { "env_Boat", new[]{"Gemi","Ship"} },
            { "env_Stalagtite", new[]{"Sarkıt","Stalactite"} },
            { "env_Catapult", new[]{"Mancınık","Catapult"} },
            { "env_CinderFire", new[]{"Kor ateşi","Cinder fire"} },
            { "env_AshlandsOcean", new[]{"Kaynar deniz","Boiling sea"} },
            { "env_AshlandsLava", new[]{"Lav","Lava"} },
            { "env_Incinerator", new[]{"Yok edici","Obliterator"} },
            { "env_DrawBridge", new[]{"Asma köprü","Drawbridge"} },

            { "in_Meadows", new[]{"Çayırlarda","in the Meadows"} },
            { "in_BlackForest", new[]{"Kara Orman'da","in the Black Forest"} },
            { "in_Swamp", new[]{"Bataklıkta","in the Swamp"} },
            { "in_Mountain", new[]{"Dağda","in the Mountains"} },
            { "in_Plains", new[]{"Ovada","in the Plains"} },
            { "in_Mistlands", new[]{"Sisli Diyarlarda","in the Mistlands"} },
            { "in_AshLands", new[]{"Kül Diyarlarında","in the Ashlands"} },
            { "in_DeepNorth", new[]{"Derin Kuzey'de","in the Deep North"} },
            { "in_Ocean", new[]{"Okyanusta","at sea"} },
            { "in_Dungeon", new[]{"Zindanda","in a dungeon"} },
            { "in_", new[]{"Burada","here"} },
            { "b_Meadows", new[]{"Çayırlar","Meadows"} },
            { "b_BlackForest", new[]{"Kara Orman","Black Forest"} },
            { "b_Swamp", new[]{"Bataklık","Swamp"} },
            { "b_Mountain", new[]{"Dağ","Mountains"} },
            { "b_Plains", new[]{"Ova","Plains"} },
            { "b_Mistlands", new[]{"Sisli Diyarlar","Mistlands"} },
            { "b_AshLands", new[]{"Kül Diyarları","Ashlands"} },
            { "b_DeepNorth", new[]{"Derin Kuzey","Deep North"} },
            { "b_Ocean", new[]{"Okyanus","Ocean"} },
            { "b_Dungeon", new[]{"Zindan","Dungeon"} },
            { "b_", new[]{"?","?"} },
        };

        /// <summary>
        /// This is recomputed on every access with no caching, so a change to the setting or to the
        /// game language affects the very next string produced.
        /// </summary>
        internal static bool Turkish
        {
            get
            {
                switch (Plugin.Language.Value)
                {
                    case PanelLanguage.Turkish:
                        return true;
                    case PanelLanguage.English:
                        return false;
                    // This branch handles any setting other than the two forced languages. It uses
                    // Turkish only when the game's localization exists and reports "Turkish" as
                    // its selected language. A null instance or any exception from the call falls
                    // through to English.
                    default:
                        try
                        {
                            return Localization.instance != null
                                && Localization.instance.GetSelectedLanguage() == "Turkish";
                        }
                        catch { return false; }
                }
            }
        }

        /// <summary>
        /// Returns null, not the key, when the key is absent, so Or and F can each choose their own
        /// fallback. Keys are matched by exact, case-sensitive string equality.
        /// </summary>
        internal static string G(string key)
        {
            string[] p;
            if (!D.TryGetValue(key, out p)) return null;
            return Turkish ? p[0] : p[1];
        }

        /// <summary>
        /// For example, Or("b_Foo", "Foo") returns "Foo" because no "b_Foo" entry exists, while
        /// Or("b_Swamp", "Swamp") returns the localized biome name.
        /// </summary>
        internal static string Or(string key, string fallback)
        {
            string v = G(key);
            return v == null ? fallback : v;
        }

        /// <summary>
        /// If the key is missing, the key string itself becomes the format template, so F("xyz", 5)
        /// returns "xyz". string.Format throws a FormatException when a template refers to a
        /// placeholder index beyond the arguments supplied.
        /// </summary>
        internal static string F(string key, params object[] args)
        {
            return string.Format(G(key) ?? key, args);
        }

        /// <summary>
        /// Produces a whole number with no decimals, for example 12.5 becomes "13" and 12.4 becomes
        /// "12". The invariant culture keeps the output the same regardless of the system locale.
        /// </summary>
        internal static string Num(float v)
        {
            return Round(v).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Midpoints round away from zero rather than using the default to-even rounding. So 2.5
        /// becomes 3 rather than 2, and -2.5 becomes -3. The float is widened to double before
        /// rounding, and the result is truncated to int.
        /// </summary>
        private static int Round(float v)
        {
            return (int)System.Math.Round(v, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Always formats with one decimal using the invariant culture, which guarantees a '.' that
        /// can then be swapped. For example, 12.34 becomes "12.3" in English and "12,3" in Turkish.
        /// </summary>
        internal static string Sec(float v)
        {
            string s = v.ToString("0.0", CultureInfo.InvariantCulture);
            return Turkish ? s.Replace('.', ',') : s;
        }

        /// <summary>
        /// The argument is a fraction, not a percentage, and it is scaled by 100 and then rounded.
        /// For example, 0.375 becomes 37.5, which rounds to 38 and gives "38%" in English or "%38"
        /// in Turkish.
        /// </summary>
        internal static string Pct(float share)
        {
            string n = Round(share * 100f).ToString(CultureInfo.InvariantCulture);
            return Turkish ? "%" + n : n + "%";
        }

        /// <summary>
        /// A star count of zero or less returns the name untouched. Otherwise, 2 and "Boar" give
        /// "2-star Boar" in English and "2 yıldızlı Boar" in Turkish.
        /// </summary>
        internal static string Starred(string name, int stars)
        {
            if (stars <= 0) return name;
            return F("starred", stars, name);
        }

        /// <summary>
        /// The biome name is appended to the "in_" prefix. For example, "Swamp" gives "in the
        /// Swamp". An unlisted biome falls back to the bare "in_" entry, which reads "here" in
        /// English and "Burada" in Turkish.
        /// </summary>
        internal static string BiomeIn(string biome)
        {
            return Or("in_" + biome, G("in_"));
        }

        /// <summary>
        /// An unlisted biome returns the raw biome string unchanged. An empty biome matches the
        /// "b_" entry and gives "?".
        /// </summary>
        internal static string BiomeName(string biome)
        {
            return Or("b_" + biome, biome);
        }
    }
}
