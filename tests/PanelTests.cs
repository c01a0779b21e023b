using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace QuanoNia.Tests
{
    /// <summary>Jobs 8 to 15: the summary panel, its keys, tips, compendium page, language, look and
    /// the rune shield. Points are screen pixels from the bottom left, with the panel as it stands
    /// while the death screen is up.</summary>
    public class PanelTests
    {
        const string Respawn = "click 1000 90", FirstRow = "hover 1100 615", FirstChip = "hover 1060 588";
        const string Wolf = "hit Wolf slash=40", Imp = "hit Imp fire=60";

        // Job 8: damage by category, attackers with their attacks and the killer, effects split,
        // the streak; the eye button keeps its setting, and the close button closes.
        [Fact]
        public void SummaryShowsDamageAttackersAndEffects()
        {
            using var play = HitTests.Game();
            play.Write("QuanoNia/Ragnar.txt", "D|" + DateTime.Now.AddMinutes(-1).Ticks + "|Swamp|1|100\n");
            string screen = play.Run("effect Rested", "effect Poison", Wolf, "wait 1", Imp, "wait 2", "screen");
            Assert.Contains("SeneaL Strong: 40 Physical", screen);
            Assert.Contains("SeneaL Body: 40%", screen);
            Assert.Contains("SeneaL Strong: 60 Fire", screen);
            Assert.Contains("SeneaL Body: Biggest hit: 60", screen);
            Assert.Contains("SeneaL Body: Killed by Imp in the Meadows  · Death streak: 2", screen);
            Assert.Matches("Strong: Imp\n.*Strong: 60  60%\n.*Body: Spell · 60 Fire\n.*Strong: Wolf\n.*Strong: 40  40%\n.*Body: Bite · 40 Slash\n", screen);
            string tips = play.Run(FirstChip, "hover 1000 337", "hover 1230 337");
            Assert.Contains("Spell — Killing blow", tips);
            Assert.Contains(": Poisoned | Poison eats your health", tips);
            Assert.Contains(": Rested | Health regeneration +100%", tips);

            Assert.DoesNotContain("Spell · 60 Fire", play.Run("click 1390 798", "screen"));
            Assert.Contains("Show attacks under attackers = false", File.ReadAllText(play.Config("draneza.deathrecap.cfg")));
            Assert.DoesNotContain("DeathSummary", play.Run("click 1405 918", "screen"));
        }

        // Job 9: F8 shows the last death at any time, from the file after a restart; with none,
        // a message; nothing while chat has focus.
        [Fact]
        public void ReopenKeyShowsTheLastDeath()
        {
            string file;
            using (var play = HitTests.Game())
            {
                Assert.Contains("message: No deaths recorded yet.", play.Run("key F8", "screen"));
                play.Run("hit Troll blunt=200", "wait 2", Respawn, "wait 1");
                file = File.ReadAllText(play.Config("QuanoNia/Ragnar.txt"));
            }
            using (var play = new Play(("QuanoNia/Ragnar.txt", file)))
            {
                Assert.DoesNotContain("DeathSummary", play.Run("type on", "key F8", "screen"));
                string open = play.Run("type off", "key F8", "screen");
                Assert.Contains("panel DeathSummary [480,210 960x660]", open);
                Assert.Contains("Killed by Troll in the Meadows", open);
                Assert.DoesNotContain("DeathSummary", play.Run("key F8", "screen"));
            }
        }

        // Job 10: Esc closes the summary and not into the pause menu; the cursor and the controls
        // follow the screen and the summary; the UI hides behind the pause menu.
        [Fact]
        public void EscCursorAndInput()
        {
            using var play = HitTests.Game();
            Assert.Contains("cursor: free", play.Run("hit Troll blunt=200", "wait 2", "screen"));
            string closed = play.Run("key Escape", "screen");
            Assert.DoesNotContain("DeathSummary", closed);
            Assert.Contains("pause menu: hidden", closed);
            string menu = play.Run("key Escape", "wait 0.1", "screen");
            Assert.Contains("pause menu: shown", menu);
            Assert.DoesNotContain("panel", menu);

            string open = play.Run("key Escape", "wait 0.1", Respawn, "wait 1", "key F8", "screen");
            Assert.Contains("cursor: free", open);
            Assert.Contains("controls: take no input", open);
            string playing = play.Run("key Escape", "screen");
            Assert.Contains("cursor: locked", playing);
            Assert.Contains("controls: take input", playing);
            Assert.Contains("pause menu: hidden", playing);
        }

        // Job 11: rows, chips, buttons and effects show their tips beside the cursor; a segment
        // under the cursor lights.
        [Fact]
        public void HoveringShowsTipsBesideTheCursor()
        {
            using (var play = HitTests.Game())
            {
                play.Run("effect Poison", Wolf, Imp, "wait 2");
                string row = play.Run(FirstRow);
                Assert.Contains("tooltip [1118,", row);
                Assert.Contains("Imp | 60 (60%) · 1 hits | Fire: 60", row);
                Assert.Contains("Spell — Killing blow | 1 hits · 60", play.Run(FirstChip));
                Assert.Contains(": Hide death summary", play.Run("hover 815 90"));
                Assert.Contains(": Poisoned", play.Run("hover 1000 337"));
                play.Run("hover 997 705");
                var scales = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>()
                    .Where(i => i.gameObject.name == "Segment").Select(i => i.transform.localScale.x);
                Assert.Equal(new[] { 1f, 1.06f }, scales);
            }
            // Near the right edge the tip turns to the cursor's left, and stays on the screen.
            using (var play = HitTests.Game("[3 - Summary]\nPanel size = 1.6\n"))
            {
                var m = Regex.Match(play.Run(Wolf, Imp, "wait 2", "hover 1670 660"), @"tooltip \[(\d+),\d+ (\d+)x");
                int x = int.Parse(m.Groups[1].Value), w = int.Parse(m.Groups[2].Value);
                Assert.InRange(x + w, 1000, 1670);
            }
        }

        // Which segment lies under a point: by its angle from twelve, clockwise; nothing in the
        // hole or past the rim.
        [Fact]
        public void RingSegmentUnderThePoint()
        {
            using var play = HitTests.Game();
            play.Run(Wolf, Imp, "wait 2");
            Assert.Contains(": Wolf", play.Run("hover 1047 755"));
            Assert.Contains(": Wolf", play.Run("hover 1090 705"));
            Assert.Contains(": Imp", play.Run("hover 1047 655"));
            Assert.Contains(": Imp", play.Run("hover 997 705"));
            Assert.Contains("no tooltip", play.Run("hover 1047 705"));
            Assert.Contains("no tooltip", play.Run("hover 990 762"));
        }

        // Job 12: the death records are the compendium's second page; with none it says so, and
        // with the setting off there is no page.
        [Fact]
        public void CompendiumPageListsEachKeptDeath()
        {
            using (var play = HitTests.Game("[2 - Death screen]\nWait for respawn click = false\n"))
            {
                Assert.Matches("^== Welcome ==\n.*\n== Death records ==\nNo deaths recorded yet.\n== Building", play.Run("compendium"));
                string page = HitTests.Records(play, "hit Troll blunt=200", "wait 12", "hit Wolf slash=200", "wait 2");
                Assert.Contains("1. Killed by Wolf", page);
                Assert.Contains("2. Killed by Troll", page);
            }
            using (var play = HitTests.Game("[4 - Extras]\nCompendium entry = false\n"))
                Assert.DoesNotContain("Death records", play.Run("compendium"));
        }

        // Job 13: Auto follows the game's language; a fixed language does not.
        [Fact]
        public void LanguageFollowsTheGameOnAuto()
        {
            using (var play = HitTests.Game())
                Assert.Contains("SeneaL Title: ÖLDÜN", play.Run("language Turkish", "hit Troll 1 blunt=200", "wait 2", "screen"));
            using (var play = HitTests.Game("[1 - General]\nLanguage = English\n"))
                Assert.Contains("SeneaL Title: YOU HAVE DIED", play.Run("language Turkish", "hit Troll blunt=200", "wait 2", "screen"));
        }

        // Turkish puts a comma in seconds and the sign before a share; a hit type with no text of
        // its own is unknown.
        [Fact]
        public void TurkishFormatsAndUnknownHitTypes()
        {
            using var play = HitTests.Game("[1 - General]\nLanguage = Turkish\n");
            string screen = play.Run("env Undefined damage=200", "wait 2", "screen");
            Assert.Contains("SeneaL Strong: 0,1 saniyede 100 hasar aldın", screen);
            Assert.Contains("SeneaL Body: Çayırlarda öldün: Bilinmeyen", screen);
            Assert.Contains("SeneaL Body: %100", screen);
        }

        // Job 14: SeneaL's look when it is there and on, the built-in look otherwise; Panel size
        // scales both.
        [Fact]
        public void LookAndSize()
        {
            using (var play = HitTests.Game())
                Assert.Contains("SeneaL Title: YOU HAVE DIED", play.Run("hit Troll blunt=200", "wait 2", "screen"));
            using (var play = HitTests.Game("[3 - Summary]\nUse SeneaL UI look = false\nPanel size = 1.5\n"))
            {
                string screen = play.Run("hit Troll blunt=200", "wait 2", "screen");
                Assert.Contains("AveriaSerifLibre-Bold SDF: YOU HAVE DIED", screen);
                Assert.DoesNotContain("SeneaL Title", screen);
                Assert.Contains("panel DeathScreen [465,84 990x237]", screen);
                Assert.Contains("panel DeathSummary [240,165 1440x990]", screen);
            }
        }

        // Job 15: what the rune shield absorbs shows beside the damage taken; off, nothing does.
        [Fact]
        public void RuneShieldAbsorptionIsShown()
        {
            using (var play = new Play())
            {
                Assert.Contains("Took 100 damage in 0.1 seconds · rune shield absorbed 30", play.Run("hit Troll blunt=200", "wait 2", "screen"));
                Assert.Contains("Took 100 damage in 0.1 seconds · <color=#6FB7FF>rune shield absorbed 30</color>", HitTests.Records(play));
            }
            using (var play = HitTests.Game())
                Assert.DoesNotContain("rune shield absorbed", play.Run("hit Troll blunt=200", "wait 2", "screen"));
        }

        // Full health counts only while the rune shield is full too.
        [Fact]
        public void FullHealthWaitsForAFullShield()
        {
            string[] fight = { "hit Troll blunt=60", "wait 1", "heal", "wait 1", "hit Wolf slash=200", "wait 2" };
            using (var play = new Play())
                Assert.Contains("Troll", HitTests.Records(play, fight));
            using (var play = HitTests.Game())
                Assert.DoesNotContain("Troll", HitTests.Records(play, fight));
        }
    }
}
