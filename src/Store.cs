/*
 * Persists a short history of deaths per player name as a pipe-separated text file and builds a
 * rich-text report from it. One in-memory list caches the records for one name, and every entry
 * point calls Load first, which re-reads the file only when the current player name differs from
 * the cached one. Add puts the new record at the front, trims the list to the configured count and
 * rewrites the whole file through Save, so both the list and the file run newest first. Each
 * record is a D line followed by its A, H, M and B lines, and Report walks the same list to format
 * one block per death.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuanoNia;

/// <summary>
/// Keeps the most recent deaths, per character, in a small text file of its own. It never touches a
/// vanilla save. The file lives under BepInEx/config.
/// </summary>
internal static class Store
{
    /// <summary>
    /// Shared cache for the name held in _who, with the newest record at index 0; it is trimmed to
    /// Plugin.DeathsKept.Value both on load and on add.
    /// </summary>
    private static readonly List<DeathRec> Deaths = new List<DeathRec>();
    /// <summary>
    /// Name whose records Deaths holds and whose file Save writes.
    /// </summary>
    private static string _who;

    /// <summary>
    /// Returns the cached list itself, not a copy, so callers see later Add calls, and any change
    /// they make is written by the next Save.
    /// </summary>
    internal static List<DeathRec> All
    {
        get
        {
            Load();
            return Deaths;
        }
    }

    internal static DeathRec Latest
    {
        get
        {
            Load();
            // Index 0 is the newest because Add inserts at the front and Save writes the file in
            // list order.
            return Deaths.Count > 0 ? Deaths[0] : null;
        }
    }

    private static string Who()
    {
        try
        {
            // Any exception from the profile lookup is swallowed and falls through to the shared
            // "default" file, as does a missing game or profile.
            if (Game.instance != null && Game.instance.GetPlayerProfile() != null) return Game.instance.GetPlayerProfile().GetName();
        }
        catch
        {
        }

        return "default";
    }

    private static string FileOf(string who)
    {
        var safe = new StringBuilder();
        // Keeps letters, digits, '_' and '-' and turns every other character into '_', so "Ann
        // Lee" becomes "Ann_Lee.txt"; two names that differ only in such characters share one
        // file.
        foreach (var c in who) safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "QuanoNia"), safe + ".txt");
    }

    internal static void Add(DeathRec r)
    {
        Load();
        // Load runs first so the record joins the current player's list rather than a stale one,
        // and front insertion keeps newest-first order.
        Deaths.Insert(0, r);
        while (Deaths.Count > Plugin.DeathsKept.Value) Deaths.RemoveAt(Deaths.Count - 1);
        Save();
    }

    // ------------------------------------------------------------ files

    private static void Load()
    {
        // Skips all work while the player name is unchanged; after a name switch the list is
        // cleared and refilled from that player's file, and a missing file leaves it empty.
        var who = Who();
        if (who == _who) return;
        // _who is set before reading, so a read that throws is not tried again for the same name,
        // and the records parsed before the error stay in the list.
        _who = who;
        Deaths.Clear();

        try
        {
            var path = FileOf(who);
            if (!File.Exists(path)) return;

            DeathRec d = null;
            // Each line is split on '|', the separator that Clean removes from text fields on
            // save; lines with an empty or unknown first field are ignored.
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var f = line.Split('|');
                if (f.Length == 0) continue;

                switch (f[0])
                {
                    case "D":
                        d = new DeathRec
                        {
                            When = new DateTime(long.Parse(f[1], CultureInfo.InvariantCulture), DateTimeKind.Local),
                            Biome = f[2],
                            Streak = int.Parse(f[3], CultureInfo.InvariantCulture),
                            MaxHp = F(f[4])
                        };
                        Deaths.Add(d);
                        break;

                    case "A":
                        // A, H, M and B lines attach to the last D line read; any of them that
                        // appear before the first D line are dropped.
                        if (d == null) break;
                        d.Attackers.Add(new AttackerRec
                        {
                            Key = f[1],
                            Name = f[2],
                            Stars = int.Parse(f[3], CultureInfo.InvariantCulture),
                            Kind = int.Parse(f[4], CultureInfo.InvariantCulture),
                            IconItem = f[5],
                            Glyph = f[6],
                            Count = int.Parse(f[7], CultureInfo.InvariantCulture)
                        });
                        break;

                    case "H":
                        if (d == null) break;
                        var h = new HitRec { A = int.Parse(f[1], CultureInfo.InvariantCulture), Attack = f[2], T = F(f[3]) };
                        // Damage values start at field 4, and a shorter line leaves the remaining
                        // slots untouched. F turns an unparsable number into 0, while an int.Parse
                        // failure ends the whole read in the catch below.
                        for (var i = 0; i < Dmg.Slots && 4 + i < f.Length; i++) h.D[i] = F(f[4 + i]);
                        if (f.Length > 13) h.Shield = F(f[13]);
                        // Mitigation fields follow the shield on H lines only when present, and
                        // ReadMit then sets HasMit; Save writes them only when HasMit is true.
                        if (f.Length > 14) ReadMit(h, f, 14);
                        d.Hits.Add(h);
                        break;

                    case "M":
                        // An M line needs at least its time field; anything shorter is skipped.
                        if (d == null || f.Length <= 3) break;
                        var m = new HitRec { A = int.Parse(f[1], CultureInfo.InvariantCulture), Attack = f[2], T = F(f[3]) };
                        ReadMit(m, f, 4);
                        d.Mits.Add(m);
                        break;

                    case "B":
                        if (d == null) break;
                        d.Buffs.Add(new BuffRec
                        {
                            Hash = int.Parse(f[1], CultureInfo.InvariantCulture),
                            Name = f[2],
                            Tip = f.Length > 3 ? f[3].Replace('\u0001', '\n') : ""
                        });
                        break;
                }
            }

            while (Deaths.Count > Plugin.DeathsKept.Value) Deaths.RemoveAt(Deaths.Count - 1);
        }
        catch (Exception e)
        {
            // The error is logged and swallowed, so the caller gets whatever list was built so
            // far.
            Plugin.Log.LogWarning("Could not read the death records: " + e.Message);
        }
    }

    private static void Save()
    {
        try
        {
            var sb = new StringBuilder();
            // Rebuilds the full file from the list each time instead of appending, so trimming on
            // Add also shortens the file.
            foreach (var d in Deaths)
            {
                sb.Append("D|").Append(d.When.Ticks.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(Clean(d.Biome))
                  .Append('|').Append(d.Streak.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(S(d.MaxHp)).Append('\n');

                foreach (var a in d.Attackers)
                {
                    sb.Append("A|").Append(Clean(a.Key)).Append('|').Append(Clean(a.Name))
                      .Append('|').Append(a.Stars.ToString(CultureInfo.InvariantCulture))
                      .Append('|').Append(a.Kind.ToString(CultureInfo.InvariantCulture))
                      .Append('|').Append(Clean(a.IconItem))
                      .Append('|').Append(Clean(a.Glyph))
                      .Append('|').Append(a.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                foreach (var h in d.Hits)
                {
                    sb.Append("H|").Append(h.A.ToString(CultureInfo.InvariantCulture))
                      .Append('|').Append(Clean(h.Attack))
                      .Append('|').Append(S(h.T));
                    for (var i = 0; i < Dmg.Slots; i++) sb.Append('|').Append(S(h.D[i]));
                    sb.Append('|').Append(S(h.Shield));
                    if (h.HasMit) WriteMit(sb, h);
                    sb.Append('\n');
                }

                foreach (var m in d.Mits)
                {
                    sb.Append("M|").Append(m.A.ToString(CultureInfo.InvariantCulture))
                      .Append('|').Append(Clean(m.Attack))
                      .Append('|').Append(S(m.T));
                    WriteMit(sb, m);
                    sb.Append('\n');
                }

                foreach (var b in d.Buffs)
                    sb.Append("B|").Append(b.Hash.ToString(CultureInfo.InvariantCulture))
                      .Append('|').Append(Clean(b.Name))
                      .Append('|').Append(Clean(b.Tip.Replace('\n', '\u0001'))).Append('\n');
            }

            var path = FileOf(_who);
            // Creates the QuanoNia folder under the config path if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes UTF-8 without a byte order mark, matching the UTF-8 read in Load.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not save the death records: " + e.Message);
        }
    }

    private static void ReadMit(HitRec h, string[] f, int at)
    {
        h.HasMit = true;
        // Reads mitigation per damage slot and then per source, starting at position at, and stops
        // early if the line ends.
        for (var i = 0; i < Dmg.Slots && at + i < f.Length; i++) h.M[i] = F(f[at + i]);
        for (var i = 0; i < Mit.Sources && at + Dmg.Slots + i < f.Length; i++) h.Ms[i] = F(f[at + Dmg.Slots + i]);
    }

    private static void WriteMit(StringBuilder sb, HitRec h)
    {
        for (var i = 0; i < Dmg.Slots; i++) sb.Append('|').Append(S(h.M[i]));
        for (var i = 0; i < Mit.Sources; i++) sb.Append('|').Append(S(h.Ms[i]));
    }

    /// <summary>
    /// Keeps free text from breaking the format: "a|b\nc" is saved as "a/b c", and null becomes an
    /// empty field.
    /// </summary>
    private static string Clean(string s) =>
        string.IsNullOrEmpty(s) ? "" : s.Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Writes up to three decimals with a dot, so 12.34567 becomes "12.346" and 5 becomes "5".
    /// </summary>
    private static string S(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns 0 instead of throwing on a bad or missing number.
    /// </summary>
    private static float F(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

    // ------------------------------------------------------------ the case file

    /// <summary>All the records, as text.</summary>
    internal static string Report()
    {
        var all = All;
        if (all.Count == 0) return Text.G("noData");

        var sb = new StringBuilder();
        for (var i = 0; i < all.Count; i++)
        {
            var d = all[i];
            if (i > 0) sb.Append("\n\n");

            // Unity rich-text tags style each block, and numbering starts at 1 with the newest
            // death.
            sb.Append("<size=120%><color=#D9B36A>").Append(i + 1).Append(". ").Append(d.Headline()).Append("</color></size>\n");
            sb.Append("<color=#9A958A>").Append(d.When.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture))
              .Append(" · ").Append(Text.BiomeName(d.Biome));
            // The streak appears only when the Streak setting is on and the count is above 1.
            if (Plugin.Streak.Value && d.Streak > 1) sb.Append(" · ").Append(Text.F("streak", d.Streak));
            sb.Append("</color>\n");

            sb.Append(d.TakenLine()).Append(" · ").Append(Text.F("hitsN", d.Hits.Count));
            if (d.HasMit && d.MitTotal >= 0.5f) sb.Append(" · ").Append(Text.F("mitShort", Text.Num(d.MitTotal)));
            sb.Append('\n');

            sb.Append(Text.G("killingBlow")).Append(": ").Append(d.KillingBlow()).Append('\n');

            var c = d.Cats();
            // At least 1 so the percentage never divides by zero; with c[k] = 30 and Total = 120,
            // the share passed to Text.Pct is 0.25.
            var total = UnityEngine.Mathf.Max(1f, d.Total);
            var first = true;
            for (var k = 0; k < Dmg.Cats; k++)
            {
                // Categories below half a point are left out, and the line break after them is
                // added only if at least one was written.
                if (c[k] < 0.5f) continue;
                sb.Append(first ? "" : " · ").Append(Text.G("cat" + k)).Append(' ').Append(Text.Num(c[k]))
                  .Append(" (").Append(Text.Pct(c[k] / total)).Append(')');
                first = false;
            }
            if (!first) sb.Append('\n');

            for (var r = 0; r < d.Attackers.Count; r++)
            {
                var a = d.Attackers[r];
                sb.Append("• ").Append(Text.Starred(a.Name, a.Stars));
                if (a.Count > 1) sb.Append(" ×").Append(a.Count);
                sb.Append(": ").Append(Text.Num(d.AttackerTotal(r)));
                // Shield absorption is shown only when it reaches 0.5.
                if (d.AttackerShield(r) >= 0.5f) sb.Append(" (").Append(Text.F("shieldAte", Text.Num(d.AttackerShield(r)))).Append(')');
                sb.Append(" — ");
                var groups = AttackGroup.Of(d, r);
                for (var g = 0; g < groups.Count; g++)
                {
                    if (g > 0) sb.Append(", ");
                    sb.Append(groups[g].Chip());
                }
                sb.Append('\n');
            }
        }

        // Removes the newline left after the last line of the final block.
        return sb.ToString().TrimEnd('\n');
    }
}
