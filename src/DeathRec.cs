/*
 * Holds one death's dealers, landed hits, fully stopped hits and active statuses, and derives each
 * total the report needs on demand by walking those lists. Hits refer to dealers by index A into
 * Attackers, so Killer and the per-attacker sums rely on that index matching the list. Damage
 * totals count only landed Hits, while mitigation totals also walk Mits. The text helpers combine
 * these sums with Text formatting for the headline, killing blow and footer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoNia;

/// <summary>The full record of one death: dealers, landed hits, hits stopped outright and active statuses.</summary>
sealed class DeathRec
{
    public DateTime When;
    public string Biome = "";
    public float MaxHp;
    public int Streak = 1;
    public readonly List<AttackerRec> Attackers = new();
    public readonly List<HitRec> Hits = new();
    public readonly List<BuffRec> Buffs = new();   // statuses active when you died
    public readonly List<HitRec> Mits = new();     // hits a mitigation stopped outright — nothing landed
    public bool HasMit {
        get { if (Mits.Count > 0) return true; foreach (var h in Hits) if (h.HasMit) return true; return false; }
    }

    /// <summary>Mitigation by damage category, landed hits and stopped hits combined.</summary>
    public float[] MitCats()
    {
        // Seven categories. Dmg.CatOf folds each of the Dmg.Slots slots into one of them.
        var m = new float[Dmg.Cats];
        // Pass 0 walks landed hits and pass 1 stopped hits, so one loop body sums both lists; each
        // hit's per-slot M value is added to the category Dmg.CatOf gives that slot.
        for (int p = 0; p < 2; p++)             // 0 landed, 1 stopped
            foreach (var h in p == 0 ? Hits : Mits)
                for (int i = 0; i < Dmg.Slots; i++) m[Dmg.CatOf(i)] += h.M[i];
        return m;
    }
    /// <summary>Mitigation by its five sources.</summary>
    public float[] MitSources()
    {
        var m = new float[Mit.Sources];
        for (int p = 0; p < 2; p++)
            foreach (var h in p == 0 ? Hits : Mits)
                for (int j = 0; j < Mit.Sources; j++) m[j] += h.Ms[j];
        return m;
    }
    /// <summary>
    /// Recomputes MitCats on every read, so it walks both lists each time.
    /// </summary>
    public float MitTotal => Dmg.Sum(MitCats());
    public float AttackerMit(int a)
    {
        float s = 0;
        for (int p = 0; p < 2; p++)
            foreach (var h in p == 0 ? Hits : Mits) if (h.A == a) s += h.MitTotal;
        return s;
    }
    public int Stopped => Mits.Count;

    public float Total     { get { float s = 0; foreach (var h in Hits) s += h.Total;  return s; } }
    public float ShieldTotal { get { float s = 0; foreach (var h in Hits) s += h.Shield; return s; } }
    /// <summary>
    /// The first hit's T is negated, so T counts back from the death; e.g. T = -4.2 gives 4.2 s,
    /// while a T above -0.1 gives the 0.1 floor.
    /// </summary>
    public float Duration  => Hits.Count == 0 ? 0 : Mathf.Max(0.1f, -Hits[0].T);
    public HitRec Last     => Hits.Count == 0 ? null : Hits[^1];
    /// <summary>
    /// Null when there are no hits or the last hit's index A falls outside Attackers.
    /// </summary>
    public AttackerRec Killer => Last != null && Last.A >= 0 && Last.A < Attackers.Count ? Attackers[Last.A] : null;

    public float[] Cats()
    {
        var c = new float[Dmg.Cats];
        foreach (var h in Hits) for (int i = 0; i < Dmg.Slots; i++) c[Dmg.CatOf(i)] += h.D[i];
        return c;
    }
    public float[] Slots()
    {
        var c = new float[Dmg.Slots];
        foreach (var h in Hits) for (int i = 0; i < Dmg.Slots; i++) c[i] += h.D[i];
        return c;
    }
    public float AttackerTotal(int a)
    {
        float s = 0; foreach (var h in Hits) if (h.A == a) s += h.Total; return s;
    }
    public float AttackerShield(int a)
    {
        float s = 0; foreach (var h in Hits) if (h.A == a) s += h.Shield; return s;
    }
    /// <summary>The "Taken …" footer line, with the shield's share appended only when it ate something.</summary>
    public string TakenLine()
    {
        string line = Text.F("taken", Text.Num(Total), Text.Sec(Duration));
        if (ShieldTotal >= 0.5f) line += " · <color=" + Text.ShieldHex + ">" + Text.F("shieldTotal", Text.Num(ShieldTotal)) + "</color>";
        return line;
    }
    public string Headline()
    {
        string at = Text.BiomeIn(Biome);
        var k = Killer;
        if (k == null)            return Text.F("killedNone", at);
        // Kind 2 marks an environment dealer, named without stars; other dealers get their star
        // count.
        if (k.Kind == 2)          return Text.F("killedEnv", at, k.Name);
        return Text.F("killedBy", at, Text.Starred(k.Name, k.Stars));
    }
    public string KillingBlow()
    {
        var h = Last;
        if (h == null) return "-";
        // The type label is the dominant slot from Dmg.Top; the shield note is added only when the
        // shield ate 0.5 or more.
        int t = Dmg.Top(h.D);
        string s = h.Attack + " " + Text.Num(h.Total) + " " + Text.G("type" + t);
        if (h.Shield >= 0.5f) s += " (" + Text.F("shieldAte", Text.Num(h.Shield)) + ")";
        return s;
    }
}
