/*
 * Starts the game with the plug-in through Play and checks three results of loading: the ready
 * line in the startup log, the config file's section headers and key = value lines in file order,
 * and the exact set of game methods that carry a patch from the draneza.deathrecap owner.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace QuanoNia.Tests
{
    public class StartTests
    {
        // Job 1: the loader loads the plug-in; its settings are written, its patches are on, and
        // it says it is ready.
        [Fact]
        public void LoadingWritesTheSettingsAndPatchesTheGame()
        {
            // The using declaration disposes Play when the test ends, even when an assertion
            // fails.
            using var play = new Play();
            Assert.Contains("[Info   :QuanoNia] QuanoNia 1.2.0 is ready", play.Started);

            string cfg = File.ReadAllText(play.Config("draneza.deathrecap.cfg"));
            // Only whole lines wrapped in brackets count as headers, and matches keep file order,
            // so the assertion checks order as well.
            var sections = Regex.Matches(cfg, @"^\[(.*)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "1 - General", "2 - Death screen", "3 - Summary", "4 - Extras" }, sections);
            // Lines starting with #, [ or a line break are skipped, so comments and headers never
            // match; the lazy key stops at the first " = ".
            var settings = Regex.Matches(cfg, @"^([^#\[\r\n][^=\r\n]*?) = (.*)$", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value + " = " + m.Groups[2].Value);
            Assert.Equal(new[]
            {
                "Language = Auto", "Recap window = SinceFullHealth", "Window seconds = 20",
                "Wait for respawn click = true", "Auto respawn after seconds = 0", "Open summary on death = true",
                "Death screen delay = 1.5", "Red screen edges = true",
                "Reopen key = F8", "Panel size = 1", "Use SeneaL UI look = true", "Show attacks under attackers = true",
                "Chat line = true", "Compendium entry = true", "Deaths kept = 5", "Death streak counter = true", "Streak minutes = 10",
            }, settings);

            // Formats a method as "Type.Method:" plus " prefix" and/or " postfix", counting only
            // patches owned by draneza.deathrecap.
            string Patched(System.Reflection.MethodBase m)
            {
                var info = Harmony.GetPatchInfo(m);
                return m.DeclaringType.Name + "." + m.Name + ":"
                    + (info.Prefixes.Any(p => p.owner == "draneza.deathrecap") ? " prefix" : "")
                    + (info.Postfixes.Any(p => p.owner == "draneza.deathrecap") ? " postfix" : "");
            }
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("draneza.deathrecap"))
                .Select(Patched).OrderBy(s => s);
            Assert.Equal(new[]
            {
                "Character.ApplyDamage: prefix postfix", "Character.RPC_Damage: prefix", "Game._RequestRespawn: prefix",
                "GameCamera.UpdateMouseCapture: postfix", "HitData.ApplyArmor: prefix postfix", "HitData.ApplyResistance: prefix postfix",
                "HitData.BlockDamage: prefix postfix", "Menu.Update: prefix", "Player.OnDeath: prefix",
                "PlayerController.TakeInput: postfix", "SEMan.OnDamaged: prefix postfix", "TextsDialog.UpdateTextsList: postfix",
            }, patched);
        }
    }
}
