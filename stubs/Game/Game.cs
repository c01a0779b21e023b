// Stand-in for the game's own classes (the global namespace): characters and the damage pipeline,
// hits, the world's records, items and status effects, the respawn request, menus, chat, the
// compendium and the word list. The host fills the world.
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public int m_level = 1;
    public ZDOID m_zdoid;
    // The defences the host sets: block power, armor and a factor for each damage type.
    public float m_blockPower;
    public float m_armor;
    public readonly float[] m_resistances = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
    protected bool m_dead;
    readonly SEMan m_seman = new SEMan();

    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public int GetLevel() => m_level;
    public ZDOID GetZDOID() => m_zdoid;
    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public string GetHoverName() => Localization.instance.Localize(m_name);

    // The damage pipeline: each step changes the hit, then the rest takes health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead) return;
        if (m_blockPower > 0f) hit.BlockDamage(m_blockPower);
        hit.ApplyResistance(m_resistances);
        hit.ApplyArmor(m_armor);
        m_seman.OnDamaged(hit, hit.GetAttacker());
        ApplyDamage(hit);
        if (m_health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        m_health = Mathf.Max(0f, m_health - hit.m_damage.GetTotalDamage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath() { m_dead = true; }

    internal void Revive()
    {
        m_dead = false;
        m_health = m_maxHealth;
    }
}

public class Humanoid : Character
{
    public class ItemSet { public GameObject[] m_items; }
    public class RandomItem { public GameObject m_prefab; }

    public GameObject[] m_defaultItems;
    public GameObject[] m_randomWeapon;
    public ItemSet[] m_randomSets;
    public RandomItem[] m_randomItems;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_lastMessage = "";

    public override bool IsPlayer() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        Game.instance.RequestRespawn(10f, true);
    }

    /// <summary>
    /// This stub only keeps the last text, while the game shows it on the message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { m_lastMessage = msg; }
}

public class PlayerController : MonoBehaviour
{
    // Whether the game's controls take keys now.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
        => !(Chat.instance != null && Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible();
}

public class Attack
{
    private ItemDrop.ItemData m_weapon;
}

public class VisEquipment : MonoBehaviour
{
    // Item hashes, 0 for none.
    private int m_rightItem;
    private int m_leftItem;

    public void SetRightItem(string prefab) { m_rightItem = string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode(); }
}

public class HitData
{
    public enum HitType
    {
        Undefined, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree,
        Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean,
        AshlandsLava = 22, Incinerator, DrawBridge
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // The amount of one type, in the order of the fields.
        [UnscopedRef]
        public ref float At(int type)
        {
            switch (type)
            {
                case 0: return ref m_damage;
                case 1: return ref m_blunt;
                case 2: return ref m_slash;
                case 3: return ref m_pierce;
                case 4: return ref m_fire;
                case 5: return ref m_frost;
                case 6: return ref m_lightning;
                case 7: return ref m_poison;
                case 8: return ref m_spirit;
                default: throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        public float GetTotalDamage()
        {
            float sum = 0f;
            for (int i = 0; i < 9; i++) sum += At(i);
            return sum;
        }

        public void Modify(float factor) { for (int i = 0; i < 9; i++) At(i) *= factor; }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public int m_statusEffectHash;

    // The live character with the attacker's id, or null.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        return Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c => c.GetZDOID() == m_attacker);
    }

    // The block takes its power off the whole hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockDamage(float power)
    {
        float total = m_damage.GetTotalDamage();
        if (total > 0f) m_damage.Modify(Mathf.Max(0f, total - power) / total);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(float[] factors)
    {
        for (int i = 0; i < 9; i++) m_damage.At(i) *= factors[i];
    }

    // Armor takes its value off a hit that is more than twice as strong, and more off a weaker one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float armor)
    {
        float total = m_damage.GetTotalDamage();
        if (armor <= 0f || total <= 0f) return;
        float after = total > armor * 2f ? total - armor : total * total / (armor * 4f);
        m_damage.Modify(after / total);
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Clubs }
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // Effects that lower damage do so here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (var se in m_statusEffects) hit.m_damage.Modify(se.m_damageFactor);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    // What is left of a hit while the effect is on; 1 for effects that do not protect.
    public float m_damageFactor = 1f;

    public int NameHash() => name.GetStableHashCode();
    public string GetTooltipString() => m_tooltip;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType;
            public StatusEffect m_attackStatusEffect;
        }

        public enum ItemType { None, OneHandedWeapon, Trophy }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public ItemData m_itemData = new ItemData();
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; }
    public List<Drop> m_drops = new List<Drop>();
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
        => m_items.FirstOrDefault(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    readonly long m_userID;
    readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public bool IsNone() => m_userID == 0 && m_id == 0;
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(m_userID, m_id);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

// A character's record in the world; it stays after the character is gone.
public class ZDO
{
    readonly int m_prefab;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public ZDO(int prefab) { m_prefab = prefab; }

    public int GetPrefab() => m_prefab;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) { m_ints[hash] = value; }
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}

public class ZNet
{
    public static ZNet instance;
}

public class PlayerProfile
{
    readonly string m_name;
    public PlayerProfile(string name) { m_name = name; }
    public string GetName() => m_name;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;
    private bool m_respawnAfterDeath;
    float m_respawnAt = -1f;

    void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void RequestRespawn(float delay, bool afterDeath)
    {
        m_respawnAfterDeath = afterDeath;
        m_respawnAt = Time.time + delay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_respawnAt < 0f || Time.time < m_respawnAt) return;
        m_respawnAt = -1f;
        _RequestRespawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _RequestRespawn()
    {
        // The game spawns a new player object for the respawn, while this stub brings the same one
        // back to full health.
        Player.m_localPlayer?.Revive();
    }
}

public class Menu : MonoBehaviour
{
    static Menu s_instance;
    bool m_visible;

    void Awake() { s_instance = this; }

    public static bool IsVisible() => s_instance != null && s_instance.m_visible;

    // Esc opens and closes the pause menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public class GameCamera : MonoBehaviour
{
    void Update() { UpdateMouseCapture(); }

    // The cursor is locked and hidden while playing, and free while the menu shows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class Chat
{
    public static Chat instance;
    public readonly List<string> m_lines = new List<string>();
    public bool m_focus;

    public void AddString(string text) { m_lines.Add(text); }
    public bool HasFocus() => m_focus;
}

public class Console
{
    /// <summary>
    /// Always false in this stub, while the game's tells whether its console is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class TextInput
{
    /// <summary>
    /// Always false in this stub, while the game's tells whether a text input box is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class TextsDialog
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    private readonly List<TextInfo> m_texts = new List<TextInfo>();
    public IReadOnlyList<TextInfo> Pages => m_texts;

    // The game's own pages.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        // Two fixed pages in this stub, while the game builds the list from the local player's
        // known texts.
        m_texts.Clear();
        m_texts.Add(new TextInfo("Welcome", "The world is yours to explore."));
        m_texts.Add(new TextInfo("Building", "Craft a hammer to build."));
    }
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    // Replaces each $token found in the word list.
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

    // Terrain is loaded within 10 km of the centre; beyond it there is no heightmap.
    public static Biome FindBiome(Vector3 point)
        => Mathf.Sqrt(point.x * point.x + point.z * point.z) < 10000f ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    // Rings of one kilometre around the centre, and the sea beyond them.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // The game chooses biomes from noise over the world map; these even one-kilometre rings
        // are this stub's own.
        int ring = (int)(Mathf.Sqrt(point.x * point.x + point.z * point.z) / 1000f);
        return ring < 8 ? (Heightmap.Biome)(ring + 1) : Heightmap.Biome.Ocean;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class StringExtensionMethods
{
    // A fixed hash (FNV-1a), the same on every run.
    public static int GetStableHashCode(this string text)
    {
        // This hash gives other values than the game's own GetStableHashCode, so hashes made here
        // don't match the game's.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in text) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
