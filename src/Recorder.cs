using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuanoNia;

internal static class Recorder
{
    private const float MaxAge = 180f;
    private static readonly List<LiveHit> Hits = new List<LiveHit>();
    private static HitData _rawHit;
    private static Src _rawSrc;
    private static Src _poisonSrc, _fireSrc;
    private static float _poisonAt, _fireAt;
    private static float _lastFull = -1f;        // last instant health and rune shield were both full
    private static readonly float[] _mit = new float[Dmg.Slots];
    private static readonly float[] _mitSrc = new float[Mit.Sources];

    // Private fields read to find what an attacker is swinging or visibly holding.
    private static readonly FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
    private static readonly FieldInfo PreviousAttack = AccessTools.Field(typeof(Humanoid), "m_previousAttack");
    private static readonly FieldInfo AttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
    private static readonly FieldInfo VisRight = AccessTools.Field(typeof(VisEquipment), "m_rightItem");
    private static readonly FieldInfo VisLeft = AccessTools.Field(typeof(VisEquipment), "m_leftItem");

    // Generic attack names for creatures, picked by a keyword in the name of the weapon prefab that hit.

    private static readonly string[][] Keywords =
    {
        new[]{"bite","atk_bite"}, new[]{"claw","atk_claw"}, new[]{"scratch","atk_claw"}, new[]{"swipe","atk_claw"},
        new[]{"tail","atk_tail"}, new[]{"stomp","atk_stomp"}, new[]{"kick","atk_stomp"},
        new[]{"slam","atk_slam"}, new[]{"smash","atk_slam"}, new[]{"punch","atk_punch"}, new[]{"fist","atk_punch"}, new[]{"unarmed","atk_punch"},
        new[]{"headbutt","atk_charge"}, new[]{"charge","atk_charge"}, new[]{"horn","atk_charge"}, new[]{"gore","atk_charge"},
        new[]{"spit","atk_spit"}, new[]{"breath","atk_breath"}, new[]{"throw","atk_throw"}, new[]{"rock","atk_throw"},
        new[]{"spell","atk_spell"}, new[]{"fireball","atk_spell"}, new[]{"nova","atk_spell"}, new[]{"magic","atk_spell"}, new[]{"explo","atk_explosion"}, new[]{"aoe","atk_explosion"},
        new[]{"sting","atk_sting"}, new[]{"grab","atk_grab"}, new[]{"tentacle","atk_tentacle"}, new[]{"shoot","atk_shot"}, new[]{"sweep","atk_sweep"}, new[]{"peck","atk_peck"},
    };

    // Notes the last moment the player stood at full health with a full rune shield; a recap can start there.
    internal static void Tick()
    {
        var p = Player.m_localPlayer;
        if (p != null && !p.IsDead() && p.GetHealth() >= p.GetMaxHealth() - 0.5f && Shield.Full()) _lastFull = Time.time;
    }

    /// <summary>Remembers a raw hit and who it is from, so the attacker of a creature no longer there can
    /// still be spoken for. Poison and fire get their own sources, since their ticks can follow much later.</summary>
    internal static void OnRawHit(HitData hit)
    {
        if (hit == null) return;
        // A new raw hit starts its mitigation totals from zero.
        _rawHit = hit; Array.Clear(_mit, 0, _mit.Length); Array.Clear(_mitSrc, 0, _mitSrc.Length);
        _rawSrc = Resolve(hit);
        // World sources are never stored as poison or fire appliers, so a tick cannot replace
        // whoever applied the effect.
        if (_rawSrc.Kind != 2)
        {
            if (hit.m_damage.m_poison > 0f) { _poisonSrc = _rawSrc; _poisonAt = Time.time; }
            if (hit.m_damage.m_fire > 0f) { _fireSrc = _rawSrc; _fireAt = Time.time; }
        }
    }

    /// <summary>The damage of the hit being recorded before one mitigation step runs; to be paired with
    /// MitEnd after that step.</summary>
    internal static float[] MitStart(HitData hit)
    {
        // Any other hit returns null, which makes the matching MitEnd do nothing.
        return hit != null && hit == _rawHit ? Dmg.Vec(hit.m_damage) : null;
    }

    internal static void MitEnd(HitData hit, float[] before, int source)
    {
        if (before == null || hit == null || hit != _rawHit) return;
        var after = Dmg.Vec(hit.m_damage);
        for (int i = 0; i < Dmg.Slots; i++)
        {
            float d = before[i] - after[i];
            // Only decreases count. A type the step raised is ignored rather than subtracted.
            if (d > 0f) { _mit[i] += d; _mitSrc[source] += d; }
        }
    }

    /// <summary>Records a hit applied to the player: its source, the health it cost split by damage type,
    /// and what mitigation removed from it.</summary>
    internal static void OnApplied(HitData hit, float lost, float[] before, float shield)
    {
        // Mitigation gathered since the raw hit belongs to this hit only if it is the same one.
        bool have = hit == _rawHit && _rawSrc != null;
        var mit = new float[Dmg.Slots]; var mitSrc = new float[Mit.Sources];
        if (have) { Array.Copy(_mit, mit, 9); Array.Copy(_mitSrc, mitSrc, 5); }
        // Whatever the damage lost since the caller's snapshot, beyond what the shield took, counts as
        // mitigation and is spread over the damage types in proportion to what each lost.
        var cur = Dmg.Vec(hit.m_damage);
        var mine = new float[Dmg.Slots];
        float mTot = 0f;
        // Only types that fell count toward the spread; a type that grew adds nothing.
        for (int i = 0; i < Dmg.Slots; i++) { mine[i] = Mathf.Max(0f, before[i] - cur[i]); mTot += mine[i]; }
        // The part lost neither to the shield nor to earlier tracked steps. Before 50, after 20
        // and shield 10 give rest 20. If slash fell 30 and pierce fell 10, slash gets 15 and
        // pierce 5, and all 20 go to Mit.Other.
        float rest = Dmg.Sum(before) - Dmg.Sum(cur) - shield;
        if (rest > 0.05f && mTot > 0f)
        {
            for (int i = 0; i < Dmg.Slots; i++) mit[i] += mine[i] * rest / mTot;
            mitSrc[Mit.Other] += rest;
        }
        // Neither health nor shield took anything, so the hit only shows what defence stopped.
        bool mitOnly = lost <= 0.05f && shield <= 0.05f;
        if (mitOnly && Dmg.Sum(mit) < 0.5f) return;  // nothing lost and nothing worth showing
        var src = have ? _rawSrc : Resolve(hit);
        // Cleared so that a later hit can neither take this hit's source nor its mitigation.
        _rawHit = null; _rawSrc = null;
        if (src.Kind == 2)     // damage over time is credited to whoever applied it
        {
            // Poison ticks are credited for 60 s after the poisoning hit and burn ticks for 30 s.
            // After that they stay with the world source.
            if (hit.m_hitType == HitData.HitType.Poisoned && _poisonSrc != null && Time.time - _poisonAt < 60f) src = _poisonSrc.With(Text.G("poisonTick"));
            else if (hit.m_hitType == HitData.HitType.Burning && _fireSrc != null && Time.time - _fireAt < 30f) src = _fireSrc.With(Text.G("burnTick"));
        }
        // The share applied per type, read back from the actual hit.
        var post = cur;
        float postSum = Dmg.Sum(post);
        // A hit mitigated to zero has no per-type amounts left, so the split falls back to the
        // amounts before mitigation.
        if (postSum <= 0f) { post = before; postSum = Dmg.Sum(post); }
        var lh = new LiveHit { Time = Time.time, Src = src, Shield = shield, M = mit, Ms = mitSrc, MitOnly = mitOnly };
        if (postSum <= 0f) lh.D[SlotOf(hit.m_hitType)] = lost;  // no per-type amounts at all: the whole loss goes to the hit type's slot
        else for (int i = 0; i < Dmg.Slots; i++) if (post[i] > 0f) lh.D[i] = lost * post[i] / postSum;
        Hits.Add(lh);
        float cut = Time.time - MaxAge;
        while (Hits.Count > 0 && (Hits[0].Time < cut || Hits.Count > 400)) Hits.RemoveAt(0);
    }

    private static int SlotOf(HitData.HitType t)
    {
        switch (t)
        {
            default: return 0;
            case HitData.HitType.Poisoned: return 7;
            case HitData.HitType.Burning:
            case HitData.HitType.CinderFire:
            case HitData.HitType.AshlandsOcean:
            case (HitData.HitType)22: return 4;
            case HitData.HitType.Freezing: return 5;
        }
    }

    /// <summary>Builds the record of a death from the hits inside the recap window and the player's active
    /// buffs, then clears the recorder. The hits are copied, so nothing later can change them.</summary>
    internal static DeathRec Finish(Player p)
    {
        float now = Time.time;
        float minT;
        if (Plugin.Window.Value == RecapWindow.LastSeconds) minT = now - Plugin.WindowSeconds.Value;
        else minT = _lastFull >= 0f ? Mathf.Max(_lastFull, now - MaxAge) : now - MaxAge;
        var recent = new List<LiveHit>();
        var mitOnly = new List<LiveHit>();
        // The 0.01 s slack keeps a hit landing exactly at the window edge.
        foreach (var h in Hits) if (h.Time >= minT - 0.01f) (h.MitOnly ? mitOnly : recent).Add(h);
        if (recent.Count == 0)     // nothing inside the window: keep the last hit that cost health
            for (int i = Hits.Count - 1; i >= 0; i--) if (!Hits[i].MitOnly) { recent.Add(Hits[i]); break; }

        var r = new DeathRec { When = DateTime.Now, MaxHp = p.GetMaxHealth(), Biome = BiomeOf(p.transform.position) };
        // Hits are grouped by attacker; distinct zdos tell how many of that attacker took part.
        var sets = new Dictionary<string, HashSet<string>>();
        foreach (var h in recent)
        {
            int ai = -1;
            for (int i = 0; i < r.Attackers.Count; i++) if (r.Attackers[i].Key == h.Src.Key) { ai = i; break; }
            if (ai < 0)
            {
                var a = new AttackerRec { Key = h.Src.Key, Name = h.Src.Name, Stars = h.Src.Stars,
                    Kind = h.Src.Kind, IconItem = h.Src.IconItem, Glyph = h.Src.Glyph };
                r.Attackers.Add(a); ai = r.Attackers.Count - 1; sets[a.Key] = new HashSet<string>();
            }
            if (!string.IsNullOrEmpty(h.Src.Zdo)) sets[h.Src.Key].Add(h.Src.Zdo);
            var hr = new HitRec { A = ai, Attack = h.Src.Attack, T = h.Time - now, Shield = h.Shield };
            Array.Copy(h.D, hr.D, Dmg.Slots);
            Array.Copy(h.M, hr.M, Dmg.Slots); Array.Copy(h.Ms, hr.Ms, Mit.Sources); hr.HasMit = true;
            r.Hits.Add(hr);
        }
        foreach (var h in mitOnly)         // hits that were fully mitigated, kept for the defence summary
        {
            var mr = new HitRec { A = -1, Attack = h.Src.Attack, T = h.Time - now };
            // A fully mitigated hit from an attacker with no health-costing hit keeps A = -1.
            for (int i = 0; i < r.Attackers.Count; i++) if (r.Attackers[i].Key == h.Src.Key) { mr.A = i; break; }
            Array.Copy(h.M, mr.M, Dmg.Slots); Array.Copy(h.Ms, mr.Ms, Mit.Sources);
            mr.HasMit = true; r.Mits.Add(mr);
        }
        // Sources without a zdo add nothing to their set, so at least one attacker is counted.
        foreach (var a in r.Attackers) a.Count = Mathf.Max(1, sets[a.Key].Count);

        try
        {
            foreach (var se in p.GetSEMan().GetStatusEffects())
                if (se != null && se.m_icon != null)
                {
                    var b = new BuffRec { Hash = se.NameHash(), Name = Localization.instance.Localize(se.m_name) };
                    string tip = ""; try { tip = Localization.instance.Localize(se.GetTooltipString()); } catch { }
                    b.Tip = tip ?? "";
                    r.Buffs.Add(b);
                }
        }
        catch (Exception e) { Plugin.LogOnce("Buffs", e); }

        var last = Store.Latest;
        // The streak continues only when the previous death lies within StreakMinutes.
        if (last != null && (r.When - last.When).TotalMinutes <= Plugin.StreakMinutes.Value) r.Streak = last.Streak + 1;
        // Reset so that the next life starts with no hits, appliers or full moment.
        Hits.Clear(); _poisonSrc = null; _fireSrc = null; _lastFull = -1f;
        return r;
    }

    private static string BiomeOf(Vector3 pos)
    {
        // Positions above 3000 report "Dungeon" without a biome lookup.
        if (pos.y > 3000f) return "Dungeon";
        try
        {
            var b = Heightmap.FindBiome(pos);
            // When the heightmap gives no biome, the world generator is asked.
            if (b == Heightmap.Biome.None && WorldGenerator.instance != null) b = WorldGenerator.instance.GetBiome(pos);
            return b.ToString();
        }
        catch { return ""; }
    }

    private static Src Resolve(HitData hit)
    {
        Character att = null;
        try { att = hit.GetAttacker(); } catch { }
        if (att != null) return FromCharacter(att, att.gameObject, hit);

        // The attacker has an id but no live character, so it is resolved from its zdo and prefab.
        if (!hit.m_attacker.IsNone())
        {
            try
            {
                var zdo = ZDOMan.instance.GetZDO(hit.m_attacker);
                var prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                var ch = prefab != null ? prefab.GetComponent<Character>() : null;
                if (ch != null)
                {
                    var s = FromCharacter(ch, prefab, hit);
                    // Stored levels start at 1, with 1 as the default, so a missing level gives 0
                    // stars.
                    s.Stars = Mathf.Max(0, zdo.GetInt(ZDOVars.s_level, 1) - 1);
                    s.Key = "c:" + prefab.name + ":" + s.Stars;
                    s.Zdo = hit.m_attacker.ToString();
                    return s;
                }
            }
            catch { }
            // An attacker that cannot be resolved becomes a world source (Kind 2), so its poison
            // or burn ticks can still be credited.
            var u = World(HitData.HitType.Undefined);
            u.Name = Text.G("unknown"); u.Attack = Text.G("atk");
            return u;
        }
        return World(hit.m_hitType);
    }

    private static Src World(HitData.HitType t)
    {
        var s = new Src { Kind = 2, Key = "w:" + t };
        s.Attack = s.Name = Text.G("env_" + t) ?? Text.G("unknown");
        s.Glyph = GlyphOf(t);
        return s;
    }

    private static string GlyphOf(HitData.HitType t)
    {
        switch (t)
        {
            case HitData.HitType.Fall:
            case HitData.HitType.Impact: return "arrow-fat-down";
            case HitData.HitType.Drowning:
            case HitData.HitType.Water:
            case HitData.HitType.AshlandsOcean: return "waves";
            case HitData.HitType.Burning:
            case HitData.HitType.CinderFire:
            case (HitData.HitType)22:
            case (HitData.HitType)23: return "flame";
            case HitData.HitType.Freezing: return "snowflake";
            case HitData.HitType.Poisoned: return "drop";
            case HitData.HitType.Smoke: return "wind";
            case HitData.HitType.Tree: return "tree";
            case HitData.HitType.Boat: return "boat";
            case HitData.HitType.Turret:
            case HitData.HitType.Catapult: return "crosshair";
            case HitData.HitType.Self: return "user";
            case HitData.HitType.Cart:
            case HitData.HitType.Structural:
            case HitData.HitType.Stalagtite:
            case (HitData.HitType)24: return "hammer";
            default: return "skull";
        }
    }

    private static Src FromCharacter(Character c, GameObject go, HitData hit)
    {
        var s = new Src();
        string prefab = Utils.GetPrefabName(go);
        bool player = c.IsPlayer();
        s.Kind = player ? 1 : 0;
        try { s.Name = c.GetHoverName(); } catch { }
        if (string.IsNullOrEmpty(s.Name)) s.Name = Localization.instance.Localize(c.m_name);
        // Self-inflicted hits share a single "p:" key under this label.
        if (c == Player.m_localPlayer) s.Name = Text.G("self");
        try { s.Stars = Mathf.Max(0, c.GetLevel() - 1); } catch { }
        // Stars are part of a creature's key, so the same prefab at another star level counts as a
        // separate attacker.
        s.Key = player ? "p:" + s.Name : "c:" + prefab + ":" + s.Stars;
        try { if (c.GetZDOID() != ZDOID.None) s.Zdo = c.GetZDOID().ToString(); } catch { }
        s.Glyph = player ? "user" : "paw-print";
        if (!player) s.IconItem = TrophyOf(go);

        var weapon = BestWeapon(c, go, hit, player);
        if (weapon != null)
        {
            var d = weapon.GetComponent<ItemDrop>();
            s.Attack = AttackName(weapon, d, player);
            // A player's icon is the weapon. A creature keeps its trophy and falls back to the
            // weapon only when it has no trophy.
            if (player || string.IsNullOrEmpty(s.IconItem)) s.IconItem = HasIcon(d) ? weapon.name : s.IconItem;
        }
        else s.Attack = Text.G(player ? "unarmed" : "atk");
        return s;
    }

    private static bool HasIcon(ItemDrop d) => d != null && d.m_itemData != null && d.m_itemData.m_shared != null
        && d.m_itemData.m_shared.m_icons != null && d.m_itemData.m_shared.m_icons.Length > 0 && d.m_itemData.m_shared.m_icons[0] != null;

    private static string TrophyOf(GameObject go)
    {
        try
        {
            var cd = go.GetComponent<CharacterDrop>();
            if (cd == null || cd.m_drops == null) return "";
            foreach (var d in cd.m_drops)
            {
                if (d == null || d.m_prefab == null) continue;
                var it = d.m_prefab.GetComponent<ItemDrop>();
                if (it != null && it.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return d.m_prefab.name;
            }
        }
        catch { }
        return "";
    }

    /// <summary>The attack prefab that best matches the hit: the current or previous attack's weapon first,
    /// then default and random items, then what is visibly held, each scored against the hit.</summary>
    private static GameObject BestWeapon(Character c, GameObject go, HitData hit, bool player)
    {
        var cands = new List<GameObject>();
        GameObject current = null;
        try
        {
            if (c is Humanoid hmn)
            {
                current = WeaponOf(CurrentAttack?.GetValue(hmn) as Attack);
                if (current == null) current = WeaponOf(PreviousAttack?.GetValue(hmn) as Attack);
                if (current != null) cands.Add(current);
                if (hmn.m_defaultItems != null) cands.AddRange(hmn.m_defaultItems);
                if (hmn.m_randomWeapon != null) cands.AddRange(hmn.m_randomWeapon);
                if (hmn.m_randomSets != null) foreach (var set in hmn.m_randomSets) if (set != null && set.m_items != null) cands.AddRange(set.m_items);
                if (hmn.m_randomItems != null) foreach (var r in hmn.m_randomItems) if (r != null) cands.Add(r.m_prefab);
            }
            var vis = go.GetComponent<VisEquipment>();
            if (vis != null && ObjectDB.instance != null)
            {
                foreach (var fld in new[] { VisRight, VisLeft })
                {
                    if (fld == null) continue;
                    var v = fld.GetValue(vis);
                    // The field holds an item hash; 0 means nothing is held.
                    if (v is int hash && hash != 0)
                    {
                        var item = ObjectDB.instance.GetItemPrefab(hash);
                        if (item != null) cands.Add(item);
                    }
                }
            }
        }
        catch (Exception e) { Plugin.LogOnce("Weapons", e); }

        float[] dmg = Dmg.Vec(hit.m_damage);
        GameObject best = null;
        // A candidate must score above 0.25, or the attack gets the generic name. A current weapon
        // with no damage still scores 0.3.
        float bestScore = 0.25f;
        foreach (var cand in cands)
        {
            if (cand == null) continue;
            var d = cand.GetComponent<ItemDrop>();
            if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
            var sh = d.m_itemData.m_shared;
            float[] wd = Dmg.Vec(sh.m_damages);
            bool isCurrent = cand == current;
            if (Dmg.Sum(wd) <= 0f && !isCurrent) continue;  // shields and misc items say nothing about what hit
            // Negatives are clamped, so the cosine lies between 0 and 1. A skill match adds 0.4, a
            // status effect match 0.6 and the current attack 0.3.
            float score = Cos(dmg, wd);
            if (hit.m_skill != Skills.SkillType.None && sh.m_skillType == hit.m_skill) score += 0.4f;
            if (hit.m_statusEffectHash != 0 && sh.m_attackStatusEffect != null
                && sh.m_attackStatusEffect.NameHash() == hit.m_statusEffectHash) score += 0.6f;
            if (isCurrent) score += 0.3f;
            // The comparison is strict, so the earliest candidate wins a tie, and the current
            // weapon comes first.
            if (score > bestScore) { bestScore = score; best = cand; }
        }
        return best;
    }

    private static GameObject WeaponOf(Attack at)
    {
        var w = at != null && AttackWeapon != null ? AttackWeapon.GetValue(at) as ItemDrop.ItemData : null;
        if (w == null) return null;
        if (w.m_dropPrefab != null) return w.m_dropPrefab;
        // Items without a drop prefab are looked up by their shared data.
        return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(w.m_shared) : null;
    }

    private static float Cos(float[] a, float[] b)
    {
        float dot = 0f, la = 0f, lb = 0f;
        for (int i = 0; i < a.Length; i++)
        {
            float x = Mathf.Max(0f, a[i]), y = Mathf.Max(0f, b[i]);
            dot += x * y; la += x * x; lb += y * y;
        }
        // A zero vector has no direction, so it scores 0 instead of dividing by zero.
        if (la <= 0f || lb <= 0f) return 0f;
        return dot / Mathf.Sqrt(la * lb);
    }

    private static string AttackName(GameObject prefab, ItemDrop d, bool player)
    {
        if (!player)
        {
            string name = prefab.name.ToLowerInvariant();
            // The first keyword in table order wins when a name contains several.
            foreach (var kv in Keywords) if (name.Contains(kv[0])) return Text.G(kv[1]);
        }
        if (d != null && d.m_itemData != null && d.m_itemData.m_shared != null)
        {
            string n = Localization.instance.Localize(d.m_itemData.m_shared.m_name);
            // Skips names that still hold a "$" token or contain an underscore.
            if (!string.IsNullOrEmpty(n) && !n.StartsWith("$") && n.IndexOf('_') < 0) return n;
        }
        return Text.G(player ? "unarmed" : "atk");
    }

}
