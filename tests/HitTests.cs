using System.Linq;
using HarmonyLib;
using Xunit;

namespace QuanoNia.Tests
{
    /// <summary>Jobs 2 to 4, and the recorder's rules: what each hit is kept as.</summary>
    public class HitTests
    {
        internal const string NoShield = "[Rune shield]\nEnabled = false\n";

        internal static Play Game(string settings = "") => new Play(
            ("pov.passivetree.cfg", NoShield),
            ("draneza.deathrecap.cfg", settings));

        // The compendium's death page after the commands, one line to a list entry.
        internal static string Records(Play play, params string[] first)
        {
            play.Run(first);
            string all = play.Run("compendium");
            int at = all.IndexOf("== Death records ==");
            return all.Substring(at, all.IndexOf("== Building ==") - at);
        }

        // Job 2: each attacker kind is named as it hit.
        [Fact]
        public void EachHitIsKeptWithItsAttacker()
        {
            using var play = Game();
            play.Run("hit Troll 2 blunt=10", "pvp Bjorn SwordIron slash=10", "pvp Ragnar Club blunt=5", "env Fall damage=10",
                     "hit Wolf slash=5", "leave Wolf", "hit Wolf slash=5", "pvp Sven Club blunt=5", "leave Sven",
                     "pvp Sven Club blunt=5", "hit Blob poison=200", "wait 2");
            string page = Records(play);
            Assert.Contains("• 2-star Troll: 10 — Slam · 10 Blunt", page);
            Assert.Contains("• Bjorn: 10 — Iron sword · 10 Slash", page);
            Assert.Contains("• Yourself: 5 — Club · 5 Blunt", page);
            Assert.Contains("• Fall: 10 — Fall · 10 True", page);
            Assert.Contains("• Wolf: 10 — Bite ×2 · 10 Slash", page);
            Assert.Contains("• Unknown: 5 — Attack · 5 Blunt", page);
        }

        // Job 2's limits: hits on another character, and hits older than three minutes, are not kept.
        [Fact]
        public void OtherCharactersHitsAndOldHitsAreNotKept()
        {
            using var play = Game();
            play.Run("hit Wolf slash=10", "wait 181", "hit Imp fire=10");
            var wolf = UnityEngine.Resources.FindObjectsOfTypeAll<Character>().First(c => c.gameObject.name == "Wolf(Clone)");
            wolf.RPC_Damage(0, new HitData { m_attacker = Player.m_localPlayer.GetZDOID(), m_damage = new HitData.DamageTypes { m_slash = 30 } });
            play.Run("hit Troll blunt=200", "wait 2");
            string page = Records(play);
            Assert.Contains("2 hits", page);
            Assert.DoesNotContain("Wolf", page);
        }

        // Job 3: what each defence took, and the hit that it stopped.
        [Fact]
        public void MitigationIsSplitBySource()
        {
            using var play = Game();
            string tip = play.Run("block 10", "resist slash 0.5", "armor 5", "effect Shielded", "hit Wolf slash=40",
                                  "hit Wolf slash=10", "block 0", "hit Troll blunt=200", "wait 2", "hover 800 795");
            Assert.Contains("Mitigated damage | Mitigated: 113 (53%) | Block: 20 | Resistance: 15 | Armor: 10 | Protective effects: 68 | Hits stopped completely: 1", tip);
            Assert.Contains("Took 100 damage in 0.1 seconds · 2 hits · 113 mitigated", Records(play));
        }

        static void HalveHit(HitData hit) => hit.m_damage.Modify(0.5f);

        // What another mod takes off inside ApplyDamage is mitigation by "other", spread over the
        // types by what each lost.
        [Fact]
        public void LossThatNoStepExplainsGoesToOtherMods()
        {
            using var play = Game();
            new Harmony("test.mod").Patch(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)),
                prefix: new HarmonyMethod(typeof(HitTests), nameof(HalveHit)));
            string tips = play.Run("hit Wolf slash=60 fire=20", "hit Troll blunt=300", "wait 2", "hover 800 795", "hover 700 694");
            Assert.Contains("Mitigated: 190 (66%) | Other (mods): 190", tips);
            Assert.Contains("Fire | Taken: 10 (10%) | Mitigated: 10 (50%)", tips);
        }

        // Job 4: poison ticks within 60 s and burn ticks within 30 s go to who applied them.
        [Fact]
        public void DamageOverTimeCountsForWhoAppliedIt()
        {
            using var play = Game();
            play.Run("hit Blob poison=5", "hit Imp fire=5", "wait 29", "env Burning fire=2", "env Poisoned poison=2", "wait 2",
                     "env Burning fire=2", "wait 28", "env Poisoned poison=2", "wait 2", "env Poisoned poison=2",
                     "hit Troll blunt=200", "wait 2");
            string page = Records(play);
            Assert.Contains("• Blob: 9 — Spit · 5 Poison, Poison over time ×2 · 4 Poison", page);
            Assert.Contains("• Imp: 7 — Spell · 5 Fire, Burning · 2 Fire", page);
            Assert.Contains("• Burning: 2 — Burning · 2 Fire", page);
            Assert.Contains("• Poison: 2 — Poison · 2 Poison", page);
        }

        // The weapon whose damage is most like the hit names the attack; none alike gives "Attack".
        [Fact]
        public void TheWeaponMostLikeTheHitNamesTheAttack()
        {
            using var play = Game();
            play.Run("hit Troll blunt=50", "hit Troll#2 blunt=20 pierce=20", "hit Wolf fire=10", "hit Imp fire=200", "wait 2");
            string page = Records(play);
            Assert.Contains("• Troll ×2: 90 — Slam · 50 Blunt, Throw · 40 Blunt", page);
            Assert.Contains("• Wolf: 10 — Attack · 10 Fire", page);
        }

        // The window: since full health, or the last seconds; with nothing inside it, the last hit
        // that cost health is kept.
        [Fact]
        public void TheRecapWindowChoosesTheHits()
        {
            string[] fight = { "hit Wolf slash=10", "wait 10", "heal", "wait 1", "hit Imp fire=10", "wait 10", "hit Troll blunt=200", "wait 2" };
            using (var play = Game())
            {
                play.Run(fight);
                string page = Records(play);
                Assert.Contains("Imp", page);
                Assert.DoesNotContain("Wolf", page);
            }
            using (var play = Game("[1 - General]\nRecap window = LastSeconds\nWindow seconds = 5\n"))
            {
                play.Run(fight);
                Assert.DoesNotContain("Imp", Records(play));
            }
            using (var play = Game("[1 - General]\nRecap window = LastSeconds\nWindow seconds = 5\n"))
            {
                play.Run("hit Wolf slash=10", "wait 10");
                Player.m_localPlayer.OnDeath();
                Assert.Contains("• Wolf: 10 — Bite · 10 Slash", Records(play));
            }
        }
    }
}
