// The host: it does BepInEx's and the game's part. It loads every BepInEx plug-in in its folder,
// makes a small world of its own, and plays it from typed commands, 30 frames to a second of
// game time. The tests drive this class too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Builds the game's static instances and Player.m_localPlayer in its constructor, so a second
    /// Host replaces the first one's world. Commands reach it through Run, and every result is
    /// printed to the console rather than returned.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// One frame of game time. The wait command turns seconds into a count of these frames, so
        /// wait 1 plays 30 frames.
        /// </summary>
        const float Frame = 1f / 30f;
        /// <summary>
        /// The order matches HitData.DamageTypes.At and Character.m_resistances, so a name's index
        /// picks its field: fire is index 4, which At maps to m_fire.
        /// </summary>
        static readonly string[] Types = { "damage", "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };

        // The creatures: their word, health, trophy and weapons.
        static readonly Dictionary<string, (string Word, float Health, string Trophy, string[] Weapons)> Kinds = new()
        {
            ["Wolf"] = ("$enemy_wolf", 80f, "TrophyWolf", new[] { "Wolf_Bite" }),
            ["Troll"] = ("$enemy_troll", 600f, "TrophyTroll", new[] { "Troll_Slam", "Troll_Rock_Throw" }),
            ["Blob"] = ("$enemy_blob", 50f, null, new[] { "Blob_Spit" }),
            ["Imp"] = ("$enemy_imp", 40f, "TrophyImp", new[] { "Imp_Fireball" }),
        };

        /// <summary>
        /// Keys are stored without the leading $ because Localize strips it before the lookup, so
        /// $enemy_wolf shows as Wolf.
        /// </summary>
        static readonly Dictionary<string, string> Words = new()
        {
            ["enemy_wolf"] = "Wolf", ["enemy_troll"] = "Troll", ["enemy_blob"] = "Blob", ["enemy_imp"] = "Imp",
            ["item_sword_iron"] = "Iron sword", ["item_club"] = "Club",
            ["se_rested"] = "Rested", ["se_shielded"] = "Shielded", ["se_poison"] = "Poisoned", ["se_burning"] = "Burning",
        };

        // Creatures by "Wolf#1", other players by name; a creature or player that left stays here.
        readonly Dictionary<string, Character> _others = new();
        /// <summary>
        /// Made once in the constructor and never replaced; the player command renames it in place.
        /// </summary>
        readonly Player _player;
        /// <summary>
        /// Record pre-increments this counter, so the first record gets 1. Ids stay unique across
        /// players and creatures whatever their user numbers.
        /// </summary>
        uint _ids;
        /// <summary>
        /// The player's death state after the previous command, so Run reports a death or a return
        /// once, on the command during which it changed.
        /// </summary>
        bool _wasDead;

        public Host(string folder)
        {
            // Set before LoadPlugins because each plug-in's BaseUnityPlugin constructor reads
            // Paths.ConfigPath for its cfg file when its component is added.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            LoadPlugins();

            Localization.instance = new Localization();
            foreach (var w in Words) Localization.instance.m_words[w.Key] = w.Value;
            ObjectDB.instance = new ObjectDB();
            ZNetScene.instance = new ZNetScene();
            ZDOMan.instance = new ZDOMan();
            ZNet.instance = new ZNet();
            WorldGenerator.instance = new WorldGenerator();
            Chat.instance = new Chat();
            var main = new GameObject("_GameMain");
            // Player.OnDeath reaches this object through Game.instance to schedule the respawn.
            // Menu and GameCamera on the same object drive the pause menu and the cursor.
            main.AddComponent<Game>().m_playerProfile = new PlayerProfile("Ragnar");
            main.AddComponent<Menu>();
            main.AddComponent<GameCamera>();
            new TMP_FontAsset { name = "AveriaSerifLibre-Bold SDF" };

            // Effects are registered before the items because Blob_Spit and Imp_Fireball look up
            // Poison and Burning by name hash below. The last argument is the share of a hit left
            // while the effect is on: with Shielded, a hit of 30 becomes 20.1.
            Effect("Rested", "$se_rested", "Health regeneration +100%", 1f);
            Effect("Shielded", "$se_shielded", "Takes a third off every hit", 0.67f);
            Effect("Poison", "$se_poison", "Poison eats your health", 1f);
            Effect("Burning", "$se_burning", "Fire eats your health", 1f);
            Item("Wolf_Bite", "slash=22");
            Item("Troll_Slam", "blunt=60");
            Item("Troll_Rock_Throw", "blunt=40 pierce=20");
            Item("Blob_Spit", "poison=30").m_attackStatusEffect = ObjectDB.instance.GetStatusEffect("Poison".GetStableHashCode());
            Item("Imp_Fireball", "fire=25").m_attackStatusEffect = ObjectDB.instance.GetStatusEffect("Burning".GetStableHashCode());
            // Only the player's weapons get a word and a skill. The pvp command reads the skill
            // from the item it names.
            Item("SwordIron", "slash=35", "$item_sword_iron", Skills.SkillType.Swords);
            Item("Club", "blunt=12", "$item_club", Skills.SkillType.Clubs);
            // An empty damage string parses to all zeros, so trophies carry no damage but do get
            // an icon.
            foreach (var trophy in new[] { "TrophyWolf", "TrophyTroll", "TrophyImp" })
                Item(trophy, "", "", Skills.SkillType.None, ItemDrop.ItemData.ItemType.Trophy);
            // One template per kind is stored under the bare kind name, separate from the clones
            // that Creature makes. Its name hash matches the prefab hash that Record stores for
            // each creature, so ZNetScene.GetPrefab finds it.
            foreach (var kind in Kinds.Keys) ZNetScene.instance.m_prefabs.Add(MakeCreature(kind, kind).gameObject);

            // The local player is user 100, other players get 200 and up, and creatures use user
            // 1.
            _player = MakePlayer("Ragnar", 100);
            _player.gameObject.AddComponent<PlayerController>();
            Player.m_localPlayer = _player;
            EngineLoop.Frame(Frame);
        }

        // The plug-ins and the world go, as when the game closes.
        public void Dispose()
        {
            // UnpatchAll with no owner id removes every Harmony patch in the process, not only
            // those made under this id.
            new Harmony("example").UnpatchAll();
            EngineLoop.Clear();
        }

        // As BepInEx does: each plug-in class in an assembly built against the game goes on the
        // manager object.
        static void LoadPlugins()
        {
            // Plug-ins load into the host's own load context, so the Game and engine types they
            // use are the ones the host uses.
            var context = AssemblyLoadContext.GetLoadContext(typeof(Host).Assembly);
            var manager = new GameObject("BepInEx_Manager");
            // Files are taken in name order, so plug-in components are added in the same order on
            // every run.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f))
            {
                // Only assemblies that reference Game are loaded, which leaves out the host and
                // its libraries.
                if (!UsesGame(file)) continue;
                foreach (var type in context.LoadFromAssemblyName(AssemblyName.GetAssemblyName(file)).GetTypes())
                    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                        manager.AddComponent(type);
            }
        }

        /// <summary>
        /// Reads the reference table straight from the PE file, so checking a DLL loads nothing
        /// into the process. A file with no metadata gives false, and the stream is closed when the
        /// method returns.
        /// </summary>
        static bool UsesGame(string file)
        {
            using var pe = new PEReader(File.OpenRead(file));
            if (!pe.HasMetadata) return false;
            var md = pe.GetMetadataReader();
            return md.AssemblyReferences.Any(r => md.GetString(md.GetAssemblyReference(r).Name) == "Game");
        }

        // ------------------------------------------------------------ the world

        static void Effect(string name, string word, string tip, float damageFactor)
        {
            // The object name is what the effect command and GetStatusEffect look up; m_name is
            // the token shown to the player.
            ObjectDB.instance.m_StatusEffects.Add(new StatusEffect
            {
                name = name, m_name = word, m_tooltip = tip, m_damageFactor = damageFactor, m_icon = Icon(name),
            });
        }

        /// <summary>
        /// Returns the shared data so the caller can add to it, as the Blob_Spit and Imp_Fireball
        /// lines do. Each item is an inactive GameObject in ObjectDB, found again by its object
        /// name.
        /// </summary>
        static ItemDrop.ItemData.SharedData Item(string prefab, string damage, string word = "",
            Skills.SkillType skill = Skills.SkillType.None, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            var go = new GameObject(prefab);
            go.SetActive(false);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = word;
            shared.m_itemType = type;
            shared.m_skillType = skill;
            // Pairs are read from index 0: blunt=40 pierce=20 sets m_blunt to 40 and m_pierce to
            // 20 and leaves the other types at 0.
            shared.m_damages = Damage(damage.Split(' ', StringSplitOptions.RemoveEmptyEntries), 0);
            // The creatures' own weapons have no icon.
            if (word != "" || type == ItemDrop.ItemData.ItemType.Trophy) shared.m_icons = new[] { Icon(prefab) };
            ObjectDB.instance.m_items.Add(go);
            return shared;
        }

        /// <summary>
        /// A blank 32×32 texture. Only its name, such as TrophyWolf icon, tells one icon from
        /// another.
        /// </summary>
        static Sprite Icon(string name)
            => Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name + " icon" },
                             new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);

        /// <summary>
        /// Weapons and the trophy are looked up in ObjectDB, so items must be registered first. A
        /// name that is not found becomes null in m_defaultItems.
        /// </summary>
        static Humanoid MakeCreature(string kind, string name)
        {
            var (word, health, trophy, weapons) = Kinds[kind];
            var go = new GameObject(name);
            var c = go.AddComponent<Humanoid>();
            c.m_name = word;
            c.m_health = c.m_maxHealth = health;
            c.m_defaultItems = weapons.Select(ObjectDB.instance.GetItemPrefab).ToArray();
            if (trophy != null)
                go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(trophy) });
            return c;
        }

        /// <summary>
        /// Every player object is named Player(Clone), so Utils.GetPrefabName gives Player for each
        /// of them. The shown name comes from m_name.
        /// </summary>
        Player MakePlayer(string name, long user)
        {
            var go = new GameObject("Player(Clone)");
            var p = go.AddComponent<Player>();
            go.AddComponent<VisEquipment>();
            p.m_name = name;
            p.m_zdoid = Record(user, "Player", 1);
            return p;
        }

        // The character's record in the world, which stays after it is gone.
        ZDOID Record(long user, string prefab, int level)
        {
            // The record is stored under its id and is never removed, so GetZDO still finds a
            // character's level after the leave command destroys it.
            var id = new ZDOID(user, ++_ids);
            var zdo = new ZDO(prefab.GetStableHashCode());
            zdo.Set(ZDOVars.s_level, level);
            ZDOMan.instance.m_objectsByID[id] = zdo;
            return id;
        }

        // "Wolf" is Wolf#1; each is made when first named.
        Character Creature(string name)
        {
            // A bare name means instance 1, so Wolf becomes Wolf#1, while Wolf#2 makes a second
            // wolf with its own record. The kind is the text before the first #.
            string key = name.Contains('#') ? name : name + "#1";
            if (_others.TryGetValue(key, out var c)) return c;
            string kind = key.Substring(0, key.IndexOf('#'));
            if (!Kinds.ContainsKey(kind)) throw new ArgumentException("no creature called " + kind);
            c = MakeCreature(kind, kind + "(Clone)");
            // Creature records start at user 1 and level 1. A star count in the hit command raises
            // the level later.
            c.m_zdoid = Record(1, kind, 1);
            return _others[key] = c;
        }

        /// <summary>
        /// The local player's own name returns the local player. Each new name gets user 200 plus
        /// the current size of _others, which counts creatures too: with Wolf#1 already made, the
        /// first other player gets user 201.
        /// </summary>
        Character OtherPlayer(string name)
        {
            if (name == _player.m_name) return _player;
            if (!_others.TryGetValue(name, out var p)) _others[name] = p = MakePlayer(name, 200 + _others.Count);
            return p;
        }

        // ------------------------------------------------------------ commands

        public void Run(string line)
        {
            // Splitting on any whitespace with empty entries dropped means extra spaces or tabs
            // don't shift the arguments. A blank line, or one starting with #, prints nothing.
            var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            // Any exception from a command, such as an IndexOutOfRangeException from a missing
            // argument or a FormatException from a bad number, becomes one printed line. The death
            // check below still runs.
            try { Do(a); }
            catch (Exception e) { Say("cannot do \"" + line.Trim() + "\": " + e.Message); }
            // A hit that kills prints "has died". A wait that covers the 10-second respawn prints
            // "is back" with full health.
            if (_player.IsDead() != _wasDead) Say(_player.m_name + (_player.IsDead() ? " has died" : " is back, health " + Num(_player.GetHealth())));
            _wasDead = _player.IsDead();
        }

        void Do(string[] a)
        {
            switch (a[0])
            {
                case "hit":
                {
                    var c = Creature(a[1]);
                    int at = 2;
                    // With hit Wolf 2 slash=10, the creature and its record get level 3 and the
                    // pairs start at index 3. With hit Wolf slash=10, TryParse fails and the pairs
                    // start at index 2. The level stays for later hits.
                    if (a.Length > 2 && int.TryParse(a[2], out int stars))
                    {
                        c.m_level = stars + 1;
                        ZDOMan.instance.GetZDO(c.m_zdoid).Set(ZDOVars.s_level, c.m_level);
                        at = 3;
                    }
                    Hit(new HitData { m_attacker = c.m_zdoid, m_damage = Damage(a, at) });
                    break;
                }
                case "pvp":
                {
                    var p = OtherPlayer(a[1]);
                    // The named item supplies only the skill type and the right-hand item hash.
                    // The damage comes from the pairs starting at index 3, not from the item's own
                    // damages.
                    var item = ObjectDB.instance.GetItemPrefab(a[2]) ?? throw new ArgumentException("no item called " + a[2]);
                    p.GetComponent<VisEquipment>()?.SetRightItem(a[2]);
                    Hit(new HitData { m_attacker = p.m_zdoid, m_skill = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType, m_damage = Damage(a, 3) });
                    break;
                }
                case "env":
                    // The hit type is parsed by name, case-insensitively, or by number, as
                    // Enum.Parse allows. No attacker is set, so the id is None.
                    Hit(new HitData { m_hitType = Enum.Parse<HitData.HitType>(a[1], true), m_damage = Damage(a, 2) });
                    break;
                case "leave":
                    // The name is tried as written and then with #1, so leave Wolf destroys
                    // Wolf#1. An unknown name throws KeyNotFoundException, which Run prints.
                    UnityEngine.Object.Destroy((_others.TryGetValue(a[1], out var gone) ? gone : _others[a[1] + "#1"]).gameObject);
                    Say(a[1] + " is gone");
                    break;
                case "armor": _player.m_armor = Num(a[1]); break;
                case "block": _player.m_blockPower = Num(a[1]); break;
                // The factor multiplies that one type in ApplyResistance, so resist fire 0.5
                // halves fire damage.
                case "resist": _player.m_resistances[TypeOf(a[1])] = Num(a[2]); break;
                case "effect":
                    // Matches the effect's object name; an unknown name throws
                    // InvalidOperationException from First. Adding the same effect twice applies
                    // its factor twice, because OnDamaged multiplies once per list entry: Shielded
                    // twice leaves about 0.45 of a hit.
                    _player.GetSEMan().GetStatusEffects().Add(ObjectDB.instance.m_StatusEffects.First(s => s.name == a[1]));
                    break;
                // Sets health but doesn't clear the dead flag, so a dead player stays dead until
                // the respawn.
                case "heal": _player.m_health = _player.GetMaxHealth(); break;
                case "at": _player.transform.position = new Vector3(Num(a[1]), Num(a[2]), Num(a[3])); break;
                case "player":
                    Game.instance.m_playerProfile = new PlayerProfile(a[1]);
                    _player.m_name = a[1];
                    break;
                case "language": Localization.instance.m_language = a[1]; break;
                case "wait":
                    // Seconds are rounded to whole frames: wait 0.1 plays 3 frames, and wait 0.01
                    // (0.3 of a frame) plays none.
                    for (int i = (int)Math.Round(Num(a[1]) / Frame); i > 0; i--) EngineLoop.Frame(Frame);
                    break;
                // key F8 LeftControl passes F8 as the main key and LeftControl among the rest.
                // Each name is parsed case-insensitively.
                case "key": EngineLoop.Press(Enum.Parse<KeyCode>(a[1], true), a.Skip(2).Select(k => Enum.Parse<KeyCode>(k, true)), Frame); break;
                // Any word but on clears the focus. While the focus is on,
                // PlayerController.TakeInput returns false.
                case "type": Chat.instance.m_focus = a[1] == "on"; break;
                case "hover":
                    EngineLoop.MoveMouse(Num(a[1]), Num(a[2]));
                    EngineLoop.Frame(Frame);
                    // The mouse is moved and a frame played first, so the tooltip is drawn for the
                    // new position. Its text is read from its first child.
                    var tip = EngineLoop.Drawn().FirstOrDefault(go => go.name == "Tooltip");
                    var tipText = tip?.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
                    Say(tipText == null ? "no tooltip" : "tooltip " + Box(tip) + ": " + Plain(tipText.text));
                    break;
                case "click":
                    EngineLoop.MoveMouse(Num(a[1]), Num(a[2]));
                    // A frame is played after the click, so a later screen command shows what the
                    // click changed.
                    Say(EngineLoop.Click(Num(a[1]), Num(a[2])) ? "clicked" : "nothing to click there");
                    EngineLoop.Frame(Frame);
                    break;
                case "screen": Screen(); break;
                case "chat": foreach (var l in Chat.instance.m_lines) Say(l); break;
                case "compendium":
                    var texts = new TextsDialog();
                    texts.UpdateTextsList();
                    foreach (var page in texts.Pages) Say("== " + page.m_topic + " ==\n" + page.m_text);
                    break;
                default: Say("unknown command: " + a[0]); break;
            }
        }

        void Hit(HitData hit)
        {
            // Blocking, resistances, armor, status effects and death all happen inside RPC_Damage,
            // so the health printed here is the result after all of them.
            _player.RPC_Damage(0, hit);
            Say(_player.m_name + ": health " + Num(_player.GetHealth()) + "/" + Num(_player.GetMaxHealth()));
        }

        // Every visible text with its screen rect and font, then the state around the UI.
        void Screen()
        {
            foreach (var go in EngineLoop.Drawn())
            {
                // A drawn object whose parent has no parent counts as a top-level panel. It is
                // listed in the order that EngineLoop.Drawn gives.
                if (go.transform.parent != null && go.transform.parent.parent == null) Say("panel " + go.name + " " + Box(go));
                var t = go.GetComponent<TextMeshProUGUI>();
                if (t != null && t.text.Length > 0) Say("text " + Box(go) + " " + (t.font != null ? t.font.name : "no font") + ": " + Plain(t.text));
            }
            Say("message: " + _player.m_lastMessage);
            Say("cursor: " + (Cursor.lockState == CursorLockMode.None && Cursor.visible ? "free" : "locked"));
            // TakeInput is private, so it is called through reflection. If the method is not
            // found, GetMethod gives null and this line throws, and Run prints the error.
            bool input = (bool)typeof(PlayerController).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(_player.GetComponent<PlayerController>(), null);
            Say("controls: " + (input ? "take input" : "take no input"));
            Say("pause menu: " + (Menu.IsVisible() ? "shown" : "hidden"));
        }

        /// <summary>
        /// Each pair is type=amount. A pair with no = throws IndexOutOfRangeException, an unknown
        /// type throws from TypeOf, and a repeated type keeps its last amount.
        /// </summary>
        static HitData.DamageTypes Damage(string[] a, int from)
        {
            var d = new HitData.DamageTypes();
            foreach (var pair in a.Skip(from))
            {
                var kv = pair.Split('=');
                d.At(TypeOf(kv[0])) = Num(kv[1]);
            }
            return d;
        }

        static int TypeOf(string type)
        {
            // Case doesn't matter: FIRE and Fire both give 4.
            int i = Array.IndexOf(Types, type.ToLowerInvariant());
            return i >= 0 ? i : throw new ArgumentException("no damage type " + type + " (" + string.Join(", ", Types) + ")");
        }

        /// <summary>
        /// Parsing uses the invariant culture, so 0.5 reads the same whatever the machine's locale.
        /// Output keeps at most one decimal: 20.13 prints as 20.1 and 80 as 80.
        /// </summary>
        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string Num(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        static string Box(GameObject go)
        {
            // Each value is rounded to a whole number, as in [10,20 300x40].
            var r = ((RectTransform)go.transform).ScreenRect();
            return FormattableString.Invariant($"[{r.x:0},{r.y:0} {r.width:0}x{r.height:0}]");
        }

        /// <summary>
        /// Removes anything from a &lt; to the next &gt;, so rich-text tags vanish. Newlines become
        /// " | " to keep each item on one printed line.
        /// </summary>
        static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "").Replace("\n", " | ");

        static void Say(string text) => System.Console.WriteLine(text);
    }
}
