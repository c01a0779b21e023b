using System.Collections.Generic;

namespace QuanoNia;

/// <summary>One damage dealer (a monster, or an environment label) shown on the monster pane.</summary>
sealed class AttackerRec
{
    public int Stars;
    public int Kind;      // 2 = environment
    public string Key = "";
    public string Name = "";
    public string IconItem = "";
    public string Glyph = "";
    /// <summary>
    /// Starts at 1, so a new dealer already counts its first appearance.
    /// </summary>
    public int Count = 1;
}

sealed class BuffRec
{
    public int Hash;
    public string Name = "";
    public string Tip = "";
}

/// <summary>Everything one attack row was worth, grouped by the attack name.</summary>
sealed class AttackGroup
{
    public string Attack;
    public int Count;
    public float[] D = new float[Dmg.Slots];
    public bool Killing;        // contains the hit that killed
    public float Biggest;       // the single worst landing
    public float Total => Dmg.Sum(D);
    public float Shield;        // the rune shield ate this much of it — NOT damage taken
    public float Mit;           // what mitigation stopped on this attack, landed and stopped hits combined

    /// <summary>
    /// Groups attacker a's landed hits by attack name, keeping first-seen order until the sort. The
    /// lookup is linear, so the cost grows with hits times groups.
    /// </summary>
    internal static List<AttackGroup> Of(DeathRec r, int a)
    {
        var list = new List<AttackGroup>();
        var last = r.Last;
        foreach (var h in r.Hits) if (h.A == a)
        {
            AttackGroup g = null;
            foreach (var q in list) if (q.Attack == h.Attack) { g = q; break; }
            if (g == null) { g = new AttackGroup { Attack = h.Attack }; list.Add(g); }
            g.Count++;
            g.Shield += h.Shield;
            g.Mit    += h.MitTotal;
            for (int t = 0; t < Dmg.Slots; t++) g.D[t] += h.D[t];
            if (h.Total > g.Biggest) g.Biggest = h.Total;
            // Matched by reference, so only the exact final hit marks its group, not a hit with
            // equal values.
            if (ReferenceEquals(h, last)) g.Killing = true;
        }
        // Stopped hits add their mitigation to the group of the same attack, if that attack also landed.
        foreach (var h in r.Mits) if (h.A == a)
            foreach (var q in list) if (q.Attack == h.Attack) { q.Mit += h.MitTotal; break; }
        // Sorts by damage, highest first. The shield tiebreaks: two groups at 0 damage with
        // shields 40 and 10 score 0.04 and 0.01. List.Sort is unstable, so full ties may reorder.
        list.Sort((x, y) => (y.Total + y.Shield * 1e-3f).CompareTo(x.Total + x.Shield * 1e-3f));
        return list;
    }
    public string Chip()
    {
        // Example: "Bite ×3" for three hits, plain "Bite" for one.
        string s = Attack; if (Count > 1) s += " ×" + Count;
        // A swing the shield ate entirely is shown as shielded rather than as zero damage.
        if (Total < 0.5f && Shield >= 0.5f) return s + " · " + Text.F("shieldShort", Text.Num(Shield));
        return s + " · " + Text.Num(Total) + " " + Text.G("type" + Dmg.Top(D));
    }
    public string Breakdown()
    {
        var sb = new System.Text.StringBuilder();
        // Types under 0.5 are left out. If nothing reaches 0.5, the result is an empty string.
        for (int t = 0; t < Dmg.Slots; t++) if (D[t] >= 0.5f)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(Text.G("type" + t)).Append(": ").Append(Text.Num(D[t]));
        }
        if (Shield >= 0.5f)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append("<color=").Append(Text.ShieldHex).Append('>').Append(Text.F("shieldAte", Text.Num(Shield))).Append("</color>");
        }
        if (Mit >= 0.5f)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append("<color=").Append(Text.MitHex).Append('>').Append(Text.F("mitShort", Text.Num(Mit))).Append("</color>");
        }
        return sb.ToString();
    }
}
