// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Fighting.cs: the mobs and the NPC by the start, target and attack, the mobs hitting back,
// death and revive, exp and levels, drops and pick-up, skills, status points, auto-sell.
// Layouts by the client's parsers, named at each reply. Crow ids of this area: main 100-109.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        /// <summary>Pow, Dex, Spi, Int, Str, Stm: the order of the status window and of the stat-up request; Pow, Spi,
        /// Str and Stm are the core's Power, Spirit, Strength and Stamina (which the join and the combat sheet read).</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int[] Stats
        {
            get => new[] { Power, Dex, Spirit, Int, Strength, Stamina };
            set { Power = value[0]; Dex = value[1]; Spirit = value[2]; Int = value[3]; Strength = value[4]; Stamina = value[5]; }
        }
        public int Dex { get; set; } = 5;
        public int Int { get; set; } = 5;
        public int StatPoints { get; set; } = 3;
        public int SkillPoints { get; set; } = 3;
        /// <summary>Known skills: [main, sub, level].</summary>
        public List<int[]> Skills { get; set; } = new List<int[]>();
        /// <summary>The skill bar, slot by slot: [main, sub], -1 for an empty slot.</summary>
        public List<int[]> SkillBar { get; set; } = new List<int[]>();
    }

    /// <summary>The rows of the client's Data/skills the stand-in's rules read: class mask, max level, and per
    /// level the cooldown, the value (negative: damage) and the MP used; per learn step the level and skill points.</summary>
    public static class SkillData
    {
        public sealed class Row
        {
            public int Main, Sub, ClassMask, MaxLevel;
            public List<(float delay, int value, int useMp)> Levels = new List<(float, int, int)>();
            public List<(int level, int skp)> Steps = new List<(int, int)>();
        }

        private static Dictionary<(int, int), Row> rows;

        public static Row Get(int main, int sub)
        {
            if (rows == null)
            {
                rows = new Dictionary<(int, int), Row>();
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    string f = Path.Combine(d.FullName, "002_RanUnityClient", "Resources", "Data", "skills.json");
                    if (!File.Exists(f)) continue;
                    foreach (var j in JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("skills").EnumerateArray())
                    {
                        int I(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.GetInt32() : 0;
                        var r = new Row { Main = I(j, "mainId"), Sub = I(j, "subId"), ClassMask = I(j, "classMask"), MaxLevel = I(j, "maxLevel") };
                        foreach (var l in j.GetProperty("levels").EnumerateArray())
                            r.Levels.Add((l.GetProperty("delay").GetSingle(), (int)l.GetProperty("value").GetSingle(), I(l, "useMp")));
                        foreach (var st in j.GetProperty("learnSteps").EnumerateArray()) r.Steps.Add((I(st, "level"), I(st, "skp")));
                        rows[(r.Main, r.Sub)] = r;
                    }
                    break;
                }
            }
            return rows.TryGetValue((main, sub), out var row) ? row : null;
        }
    }

    /// <summary>The mobs, the NPC and the items on the ground, shared by everyone in the world.</summary>
    public static class FightWorld
    {
        /// <summary>A kind of crow: main id (sub 0), name, kind (0 hostile, 3 NPC), level, HP, exp, blow, seconds between blows, drop.</summary>
        public sealed record Kind(int Main, string Name, byte CrowKind, int Level, int MaxHp, int Exp, int Blow, float BlowEvery, int DropMid, int DropSid);

        public static readonly Kind Slime = new Kind(100, "Meadow Slime", 0, 1, 60, 40, 3, 2.5f, 100, 0);
        public static readonly Kind Boar = new Kind(101, "Tusk Boar", 0, 2, 90, 55, 5, 2.5f, 100, 1);
        public static readonly Kind Brute = new Kind(102, "Stone Brute", 0, 6, 600, 200, 30, 1.5f, 100, 1);
        public static readonly Kind Guide = new Kind(103, "Field Guide Mira", 3, 1, 100, 0, 0, 0f, 0, 0);

        public sealed class Mob
        {
            public int GaeaId;
            public Kind Kind;
            public int Map;                 // the map it is placed on: only those there see it
            public float X, Y, Z;
            public int Hp;
            public bool Dead;
            public DateTime RespawnAt;
            public int Foe;                 // chaNum it hits back at, 0 = none
            public DateTime NextBlow;
            public int CrowId => Kind.Main;  // main | sub << 16, sub 0
            public bool IsNpc => Kind.CrowKind == 3;
        }

        public sealed class Drop
        {
            public int DropNum, Owner, Mid, Sid, Count = 1;
            public float X, Y, Z;
            public int Map;
            public DateTime Gone;
        }

        /// <summary>On the start map, around the start spot (its origin), a few character heights apart, on the camera's side of it.</summary>
        public static readonly List<Mob> Mobs = new List<Mob>
        {
            new Mob { GaeaId = 5001, Kind = Slime, Map = 2, X = 30f, Z = -50f, Hp = Slime.MaxHp },
            new Mob { GaeaId = 5002, Kind = Slime, Map = 2, X = -50f, Z = -45f, Hp = Slime.MaxHp },
            new Mob { GaeaId = 5003, Kind = Boar, Map = 2, X = 60f, Z = -20f, Hp = Boar.MaxHp },
            new Mob { GaeaId = 5004, Kind = Brute, Map = 2, X = -60f, Z = 70f, Hp = Brute.MaxHp },
            new Mob { GaeaId = 5005, Kind = Guide, Map = 2, X = 200f, Z = -100f, Hp = Guide.MaxHp },   // out of the talk prompt's reach of the start and of the way to the NPC area's driver
        };

        public static readonly List<Drop> Drops = new List<Drop>();
        public static int NextDropNum = 1;
        public const float RespawnSeconds = 15f;
        public const float DropSeconds = 120f;
        /// <summary>A mob lets its foe go (and is whole again) once the foe stands farther than this from it.</summary>
        public const float Leash = 150f;
        public static Timer Ticker;

        public static Mob Find(int gaeaId) => Mobs.FirstOrDefault(m => m.GaeaId == gaeaId);

        /// <summary>The exp rate by the level gap, from the client's own Data/exp_rate (1 when it is missing).</summary>
        public static float ExpRate(int myLevel, int mobLevel)
        {
            if (expRate == null)
            {
                expRate = Array.Empty<float>();
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    string f = Path.Combine(d.FullName, "002_RanUnityClient", "Resources", "Data", "exp_rate.json");
                    if (!File.Exists(f)) continue;
                    var root = JsonDocument.Parse(File.ReadAllText(f)).RootElement;
                    expBase = root.GetProperty("rangeBase").GetInt32();
                    expRate = root.GetProperty("table").EnumerateArray().Select(e => e.GetSingle()).ToArray();
                    break;
                }
            }
            if (expRate.Length == 0) return 1f;
            return expRate[Math.Clamp(mobLevel - myLevel + expBase, 0, expRate.Length - 1)];
        }
        private static float[] expRate;
        private static int expBase;
    }

    public sealed partial class Session
    {
        private static readonly Random Dice = new Random();
        private int selectedTarget;

        private static IEnumerable<Session> InWorld => Program.Sessions.Where(s => s.inWorld && s.ch != null);

        /// <summary>The character comes into the world: the crows of its map (887) with their names (CROW_NAMES) and
        /// levels (CROW_LEVELS), the items lying on its map's ground (ITEM_DROP), and where it stands (PLAYER_EXP).</summary>
        [OnEnterWorld]
        private void FightEnterWorld()
        {
            FightWorld.Ticker ??= new Timer(_ => { lock (Store.Lock) Tick(); }, null, 1000, 500);
            var alive = FightWorld.Mobs.Where(m => !m.Dead && m.Map == ch.MapId).ToList();
            var names = new Pw().I32(FightWorld.Mobs.Count);
            foreach (var m in FightWorld.Mobs)
            {
                byte[] n = Encoding.UTF8.GetBytes(m.Kind.Name);
                names.I32(m.CrowId).U8(m.Kind.CrowKind).U16(n.Length).Raw(n);
            }
            Send(NetMsgType.NET_MSG_CROW_NAMES, names, $"{FightWorld.Mobs.Count} crow names");
            var levels = new Pw().I32(FightWorld.Mobs.Count);
            foreach (var m in FightWorld.Mobs) levels.I32(m.CrowId).U16(m.Kind.Level);
            Send(NetMsgType.NET_MSG_CROW_LEVELS, levels, "crow levels");
            Send(NetMsgType.NET_MSG_GM_MOB_GEN, MobRecords(alive, false), $"{alive.Count} crows");
            foreach (var d in FightWorld.Drops.Where(d => d.Map == ch.MapId)) Send(NetMsgType.NET_MSG_ITEM_DROP, DropRecord(d), $"drop {d.DropNum} on the ground");
            SendProgress(false);
            SendStats();
        }

        /// <summary>887 as HandleSpawnBurst reads it: i32 count, 44-byte records (gaeaId, crowId, level,
        /// x, y, z, rotY, hp, maxHp, scale, flags: 1 NPC, 8 fresh).</summary>
        private static Pw MobRecords(IEnumerable<FightWorld.Mob> mobs, bool fresh)
        {
            var list = mobs.ToList();
            var w = new Pw().I32(list.Count);
            foreach (var m in list)
                w.I32(m.GaeaId).I32(m.CrowId).I32(m.Kind.Level).F32(m.X).F32(m.Y).F32(m.Z).F32(0f)
                 .I32(m.Hp).I32(m.Kind.MaxHp).F32(1f).I32((m.IsNpc ? 1 : 0) | (fresh ? 8 : 0));
            return w;
        }

        /// <summary>ITEM_DROP as HandleItemDrop hands it to RanGroundDrops.Add, by Add's names (the parser's own
        /// local names differ): dropId, mid, sid, count, money, x, y, z, owner chaNum, owner party, grade.</summary>
        private static Pw DropRecord(FightWorld.Drop d) =>
            new Pw().I32(d.DropNum).I32(d.Mid).I32(d.Sid).I32(d.Count).I32(0).F32(d.X).F32(d.Y).F32(d.Z).I32(d.Owner).I32(0).U8(0);

        /// <summary>Lays items on the ground of the character's map for the owner (0: anyone) to pick up until they go
        /// (Tick): ITEM_DROP to everyone. The mobs' drops and what is dropped from the bag.</summary>
        private void PutOnGround(int owner, int mid, int sid, int count, float x, float y, float z, string note)
        {
            var d = new FightWorld.Drop
            {
                DropNum = FightWorld.NextDropNum++, Owner = owner, Mid = mid, Sid = sid, Count = count,
                X = x, Y = y, Z = z, Map = ch.MapId, Gone = DateTime.UtcNow.AddSeconds(FightWorld.DropSeconds),
            };
            FightWorld.Drops.Add(d);
            ToMap(d.Map, NetMsgType.NET_MSG_ITEM_DROP, DropRecord(d), $"drop {d.DropNum} ({d.Mid}/{d.Sid}) {note}");
        }

        /// <summary>PLAYER_EXP as HandlePlayerExp reads it: chaNum, i64 exp, i64 exp to the next level, level,
        /// stat points, skill points, hp, maxHp, mp, maxMp, sp, maxSp, u8 levelled.</summary>
        private void SendProgress(bool levelled)
        {
            Send(NetMsgType.NET_MSG_PLAYER_EXP, new Pw().I32(ch.ChaNum).I64(ch.Exp).I64(ch.MaxExp).I32(ch.Level)
                .I32(ch.StatPoints).I32(ch.SkillPoints).I32(ch.Hp).I32(ch.MaxHp).I32(ch.Mp).I32(ch.MaxMp)
                .I32(ch.Sp).I32(ch.MaxSp).U8(levelled ? 1 : 0),
                $"Lv.{ch.Level} exp {ch.Exp}/{ch.MaxExp} HP {ch.Hp}/{ch.MaxHp} MP {ch.Mp}/{ch.MaxMp}{(levelled ? " LEVEL UP" : "")}");
        }

        private static void ToWorld(NetMsgType type, Pw w, string note = null)
        {
            byte[] b = w.ToArray();
            foreach (var s in InWorld) s.Send((uint)type, b, note);
        }

        /// <summary>To everyone in the world on that map: who sees what is on it.</summary>
        private static void ToMap(int map, NetMsgType type, Pw w, string note = null)
        {
            byte[] b = w.ToArray();
            foreach (var s in InWorld.Where(s => s.worldMap == map)) s.Send((uint)type, b, note);
        }

        // ---- target and attack -----------------------------------------------------------------

        /// <summary>448: i32 id, i32 crow (2 mob, 0 character). Kept; nothing is answered.</summary>
        [Handles(NetMsgType.NET_MSG_GCTRL_SELECT_TARGET)]
        private void OnSelectTarget(byte[] p)
        {
            var r = new Pr(p);
            int id = r.I32(), crow = r.I32();
            selectedTarget = crow == 2 ? id : 0;
            var m = FightWorld.Find(id);
            Log($"   target {(m != null ? $"{m.Kind.Name} ({m.Hp}/{m.Kind.MaxHp} HP)" : $"{id} (crow {crow})")}");
        }

        /// <summary>419: i32 target, i32 swing variant, i32 crow. A blow on a living mob: damage from the
        /// attacker's Pow, the mob now fights back; on a character (crow 0), the blow of a duel (DuelHit) or on a war's field (FieldHit).</summary>
        [Handles(NetMsgType.NET_MSG_GCTRL_ATTACK)]
        private void OnAttack(byte[] p)
        {
            var r = new Pr(p);
            int target = r.I32();
            r.I32();
            int crow = r.I32();
            var m = crow == 2 ? FightWorld.Find(target) : null;
            bool critical = Dice.Next(10) == 0;
            int damage = (4 + ch.Stats[Pow] + Dice.Next(4)) * (critical ? 2 : 1);
            if (crow == 0 && ch.Hp > 0 && (DuelHit(target, damage, critical) || FieldHit(target, damage, critical))) return;
            if (m == null || m.Dead || m.IsNpc || ch.Hp <= 0) { Log($"   attack on {target}: nothing to hit"); return; }
            Hit(m, damage, critical);
        }

        /// <summary>CROW_DAMAGE to everyone on its map as HandleMobDamage reads it: gaeaId, damage, hp left, attacker,
        /// u8 critical, u8 flags, u16 holdout. At 0 HP the mob dies.</summary>
        private void Hit(FightWorld.Mob m, int damage, bool critical)
        {
            m.Hp = Math.Max(0, m.Hp - damage);
            if (m.Foe == 0) m.NextBlow = DateTime.UtcNow.AddSeconds(m.Kind.BlowEvery);
            m.Foe = ch.ChaNum;
            ToMap(m.Map, NetMsgType.NET_MSG_CROW_DAMAGE, new Pw().I32(m.GaeaId).I32(damage).I32(m.Hp).I32(ch.ChaNum)
                .U8(critical ? 1 : 0).U8(0).U16(0), $"{m.Kind.Name} takes {damage}{(critical ? " (critical)" : "")}: {m.Hp}/{m.Kind.MaxHp}");
            if (m.Hp == 0) Kill(m);
        }

        /// <summary>GM_MOB_DEL (gaeaId, cause 0) to everyone on its map; the killer's combat record; exp to the killer by the level gap (PLAYER_EXP),
        /// a level up at the threshold; a war's score (WarKill); the mob's item on the ground (ITEM_DROP), owned by the killer.</summary>
        private void Kill(FightWorld.Mob m)
        {
            m.Dead = true;
            m.Foe = 0;
            m.RespawnAt = DateTime.UtcNow.AddSeconds(FightWorld.RespawnSeconds);
            ToMap(m.Map, NetMsgType.NET_MSG_GM_MOB_DEL, new Pw().I32(m.GaeaId).I32(0), $"{m.Kind.Name} dies");
            ch.MobKills++;
            SendCombatRecord(UpdateCombatRecord);
            GainExp((int)Math.Round(m.Kind.Exp * FightWorld.ExpRate(ch.Level, m.Kind.Level) * ExpScale));
            WarKill(ch, null);   // counts on a war's field, if the killer fights on one
            if (m.Kind.DropMid != 0) PutOnGround(ch.ChaNum, m.Kind.DropMid, m.Kind.DropSid, Math.Max(1, (int)EventItem), m.X, m.Y, m.Z, $"for '{ch.Name}'");
        }

        /// <summary>Exp in; each threshold passed is a level: +3 stat points, +1 skill point, +10 max HP,
        /// +5 max MP, all refilled, the next threshold 100 × level.</summary>
        private void GainExp(int exp)
        {
            ch.Exp += exp;
            bool levelled = false;
            while (ch.Exp >= ch.MaxExp)
            {
                ch.Exp -= ch.MaxExp;
                ch.Level++;
                ch.MaxExp = 100L * ch.Level;
                ch.StatPoints += 3;
                ch.SkillPoints += 1;
                ch.MaxHp += 10; ch.MaxMp += 5;
                ch.Hp = ch.MaxHp; ch.Mp = ch.MaxMp; ch.Sp = ch.MaxSp;
                levelled = true;
            }
            SendProgress(levelled);
            Store.Save();
        }

        // ---- status points -----------------------------------------------------------------------

        private const int Pow = 0, Dex = 1, Spi = 2, Int = 3, Str = 4, Stm = 5;

        /// <summary>PLAYER_STATS_UPDATE as HandlePlayerStatsUpdate hands it to GameSession.UpdateStats: the six stats
        /// (u16, in the status window's order Pow, Dex, Spi, Int, Str, Stm) and the points left (i32).</summary>
        private void SendStats()
        {
            var w = new Pw();
            foreach (int v in ch.Stats) w.U16(v);
            Send(NetMsgType.NET_MSG_PLAYER_STATS_UPDATE, w.I32(ch.StatPoints),
                 $"stats {string.Join(" ", ch.Stats)}, {ch.StatPoints} point(s) left");
        }

        /// <summary>A class's own stats before any point is placed, in the order of Stats, as the status window adds
        /// them to the placed ones (the client's class table): the women's classes 6-9 have the men's 0-3; any other, the first's.</summary>
        private static int[] ClassBase(int c) => (c >= 6 && c <= 9 ? c - 6 : c) switch
        {
            1 => new[] { 15, 10, 5, 5, 10, 10 },
            2 => new[] { 10, 15, 10, 5, 5, 10 },
            3 => new[] { 5, 10, 15, 15, 5, 5 },
            4 => new[] { 15, 15, 15, 15, 15, 15 },
            10 => new[] { 10, 10, 10, 15, 5, 5 },
            12 => new[] { 10, 15, 5, 5, 15, 5 },
            14 => new[] { 5, 5, 15, 20, 5, 5 },
            _ => new[] { 15, 15, 5, 5, 5, 10 },
        };

        /// <summary>What the status window's rows come to: attack min and max, defence, melee, shooting, energy,
        /// hit, avoid, max HP, MP, SP.</summary>
        private int[] Derived(int[] st) => new[]
        {
            4 + st[Pow], 7 + st[Pow], st[Stm], st[Str], st[Dex], st[Spi], st[Dex], st[Dex],
            ch.MaxHp + 5 * (st[Stm] - ch.Stats[Stm]), ch.MaxMp + 3 * (st[Spi] - ch.Stats[Spi]), ch.MaxSp + 2 * (st[Str] - ch.Stats[Str]),
        };

        /// <summary>9134: six i32, the points planned a stat → STAT_PREVIEW_FB: eleven i32, what each row would gain.</summary>
        [Handles(NetMsgType.NET_MSG_STAT_PREVIEW_REQ)]
        private void OnStatPreview(byte[] p)
        {
            var r = new Pr(p);
            int[] planned = ch.Stats.Select(v => v + Math.Max(0, r.I32())).ToArray();
            int[] now = Derived(ch.Stats), then = Derived(planned);
            var w = new Pw();
            for (int i = 0; i < now.Length; i++) w.I32(then[i] - now[i]);
            Send(NetMsgType.NET_MSG_STAT_PREVIEW_FB, w, "stat preview");
        }

        /// <summary>9116: u8 stat (0-5). With a point left it goes into the stat (Stm +5 max HP, Spi +3 max MP,
        /// Str +2 max SP); the stats, the progress and the combat sheet are sent back. With none, nothing is spent.</summary>
        [Handles(NetMsgType.NET_MSG_STAT_UP_REQ)]
        private void OnStatUp(byte[] p)
        {
            int stat = p.Length > 0 ? p[0] : -1;
            if (stat < 0 || stat > 5 || ch.StatPoints <= 0) { Log($"   stat {stat}: no stat point left, nothing spent"); return; }
            int[] st = (int[])ch.Stats.Clone();
            st[stat]++;
            int[] before = Derived(ch.Stats), after = Derived(st);
            ch.Stats = st;
            ch.StatPoints--;
            ch.MaxHp = after[8]; ch.MaxMp = after[9]; ch.MaxSp = after[10];
            ch.Hp += after[8] - before[8]; ch.Mp += after[9] - before[9]; ch.Sp += after[10] - before[10];
            SendStats();
            SendProgress(false);
            SendCombatStats();
            Store.Save();
        }

        // ---- skills ----------------------------------------------------------------------------

        private readonly Dictionary<(int, int), DateTime> skillReady = new Dictionary<(int, int), DateTime>();

        /// <summary>9118 → 9107 (PLAYER_SKILLS), then the world starts, as the core does on the first world request.</summary>
        [Handles(NetMsgType.NET_MSG_SKILLS_REQ)]
        private void OnSkillsRequest(byte[] p)
        {
            SendSkills();
            EnterWorld();
        }

        /// <summary>9107 as HandlePlayerSkills reads it: i32 n + (main, sub, level) each, then the bar: i32 a +
        /// (main, sub) a slot.</summary>
        private void SendSkills()
        {
            var w = new Pw().I32(ch.Skills.Count);
            foreach (var k in ch.Skills) w.I32(k[0]).I32(k[1]).I32(k[2]);
            w.I32(ch.SkillBar.Count);
            foreach (var b in ch.SkillBar) w.I32(b[0]).I32(b[1]);
            Send(NetMsgType.NET_MSG_PLAYER_SKILLS, w, $"{ch.Skills.Count} skill(s), {ch.SkillBar.Count(b => b[0] >= 0)} on the bar");
        }

        /// <summary>9142: i32 count + (main, sub) a level wanted. Each is checked as RanSkillLearn numbers its
        /// refusals (1 at the top, 3 not this class, 7 level too low, 10 skill points short) and answered
        /// SKILL_UP_FB (main, sub, level, refusal 0 = learnt); then the skills and the points left.</summary>
        [Handles(NetMsgType.NET_MSG_SKILL_UP_REQ)]
        private void OnSkillUp(byte[] p)
        {
            var r = new Pr(p);
            int n = r.I32();
            for (int i = 0; i < n && r.Left >= 8; i++)
            {
                int main = r.I32(), sub = r.I32();
                var row = SkillData.Get(main, sub);
                var known = ch.Skills.FirstOrDefault(k => k[0] == main && k[1] == sub);
                int rank = known?[2] ?? 0;
                int refusal = row == null ? 6
                    : rank >= row.MaxLevel || rank >= row.Steps.Count ? 1
                    : row.ClassMask != 0 && (row.ClassMask & (1 << ch.Class)) == 0 ? 3
                    : ch.Level < row.Steps[rank].level ? 7
                    : ch.SkillPoints < row.Steps[rank].skp ? 10
                    : 0;
                if (refusal == 0)
                {
                    ch.SkillPoints -= row.Steps[rank].skp;
                    if (known == null) ch.Skills.Add(new[] { main, sub, 1 }); else known[2]++;
                }
                Send(NetMsgType.NET_MSG_SKILL_UP_FB, new Pw().I32(main).I32(sub).I32(rank + (refusal == 0 ? 1 : 0)).I32(refusal),
                     refusal == 0 ? $"skill {main}/{sub} now level {rank + 1}" : $"skill {main}/{sub} refused ({refusal})");
            }
            SendSkills();
            SendProgress(false);
            Store.Save();
        }

        /// <summary>9144: i32 slot (0-39), main, sub (-1: clear). A known skill goes on the slot; the bar is sent back.</summary>
        [Handles(NetMsgType.NET_MSG_SKILL_QUICK_SET)]
        private void OnSkillQuickSet(byte[] p)
        {
            var r = new Pr(p);
            int slot = r.I32(), main = r.I32(), sub = r.I32();
            if (slot < 0 || slot >= 40) return;
            if (main >= 0 && !ch.Skills.Any(k => k[0] == main && k[1] == sub)) { Log($"   {main}/{sub} is not a known skill"); return; }
            while (ch.SkillBar.Count <= slot) ch.SkillBar.Add(new[] { -1, -1 });
            ch.SkillBar[slot] = main >= 0 ? new[] { main, sub } : new[] { -1, -1 };
            while (ch.SkillBar.Count > 0 && ch.SkillBar[^1][0] < 0) ch.SkillBar.RemoveAt(ch.SkillBar.Count - 1);
            SendSkills();
            Store.Save();
        }

        /// <summary>9108: main, sub, level, target, pick type (2 mob) [+ point, second targets]. A known skill off its
        /// cooldown with the MP for its level: the MP is spent, SKILL_START (caster, main, sub, item ids) tells the
        /// client it went off, its value plus the caster's Pow hits the mob. Refused: GCTRL_ATTACK_DAMAGE with 0 at
        /// 4, the reason at 20 (2 cooldown, 4 MP short), the cooldown left at 21 and the skill at 25.</summary>
        [Handles(NetMsgType.NET_MSG_SKILL_CAST)]
        private void OnSkillCast(byte[] p)
        {
            var r = new Pr(p);
            int main = r.I32(), sub = r.I32();
            r.I32();
            int target = r.I32(), pick = r.I32();
            var known = ch.Skills.FirstOrDefault(k => k[0] == main && k[1] == sub);
            var row = SkillData.Get(main, sub);
            if (known == null || row == null || ch.Hp <= 0) { Log($"   {main}/{sub} is not a known skill"); return; }
            var lv = row.Levels[Math.Clamp(known[2] - 1, 0, row.Levels.Count - 1)];
            float left = skillReady.TryGetValue((main, sub), out var at) ? (float)(at - DateTime.UtcNow).TotalSeconds : 0f;
            int reason = left > 0.2f ? 2 : ch.Mp < lv.useMp ? 4 : 0;
            if (reason != 0)
            {
                Send(NetMsgType.NET_MSG_GCTRL_ATTACK_DAMAGE, new Pw().I32(target).I32(0).Raw(new byte[12]).U8(reason)
                    .F32(Math.Max(0f, left)).I32(main).I32(sub), $"skill {main}/{sub} refused ({(reason == 2 ? "cooldown" : "MP short")})");
                return;
            }
            ch.Mp -= lv.useMp;
            skillReady[(main, sub)] = DateTime.UtcNow.AddSeconds(lv.delay);
            Send(NetMsgType.NET_MSG_SKILL_START, new Pw().I32(ch.ChaNum).I32(main).I32(sub).I32(0).I32(0), $"skill {main}/{sub} goes off");
            SendProgress(false);
            var m = pick == 2 ? FightWorld.Find(target) : null;
            if (m != null && !m.Dead && !m.IsNpc && lv.value < 0) Hit(m, -lv.value + ch.Stats[Pow], false);
        }

        // ---- pick up -------------------------------------------------------------------------------

        /// <summary>9127: i32 dropId, u8 by the pet. The drop must lie there and be the picker's or no
        /// one's: it goes into the bag, ITEM_DROP_GONE (dropId, taker) to everyone on its map, PICKUP_ITEM_ACK (mid, sid,
        /// grade) to the picker.</summary>
        [Handles(NetMsgType.NET_MSG_PICKUP_ITEM)]
        private void OnPickup(byte[] p)
        {
            int dropNum = new Pr(p).I32();
            var d = FightWorld.Drops.FirstOrDefault(x => x.DropNum == dropNum);
            if (d == null || (d.Owner != 0 && d.Owner != ch.ChaNum)) { Log($"   pick-up of {dropNum}: not there or not yours"); return; }
            if (!PutInBag(d.Mid, d.Sid, d.Count)) { Log($"   pick-up of {dropNum}: the bag is full"); return; }
            FightWorld.Drops.Remove(d);
            ToMap(d.Map, NetMsgType.NET_MSG_ITEM_DROP_GONE, new Pw().I32(d.DropNum).I32(ch.ChaNum), $"drop {d.DropNum} taken by '{ch.Name}'");
            Send(NetMsgType.NET_MSG_PICKUP_ITEM_ACK, new Pw().I32(d.Mid).I32(d.Sid).U8(0), $"picked up {d.Mid}/{d.Sid}");
        }

        /// <summary>Into the Items area's bag (Give), then the bag (9119) is sent; what a running bot picks up is
        /// counted by the stack's guid it went into (the stack may hold more from before the run).</summary>
        private bool PutInBag(int mid, int sid, int count)
        {
            var stacks = ch.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid).ToDictionary(i => i.Guid, i => i.Count);
            if (!Give(mid, sid, count)) return false;
            if (botRunning)
                foreach (var i in ch.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid))
                    lootedThisRun[i.Guid] = lootedThisRun.GetValueOrDefault(i.Guid) + i.Count - stacks.GetValueOrDefault(i.Guid);
            SendItems("after pick-up");
            Store.Save();
            return true;
        }

        // ---- the hunting bot's auto-sell ----------------------------------------------------------

        private bool botRunning;
        private readonly Dictionary<long, int> lootedThisRun = new Dictionary<long, int>();   // stack guid → how many of it this run picked up
        private DateTime nextSale;

        /// <summary>AUTO_SELL_BOT_STATE: bool running. A start begins a new run: only what is picked up in it may be sold.</summary>
        [Handles(NetMsgType.NET_MSG_AUTO_SELL_BOT_STATE)]
        private void OnAutoSellBotState(byte[] p)
        {
            botRunning = p.Length > 0 && p[0] != 0;
            if (botRunning) lootedThisRun.Clear();
            Log($"   hunting bot {(botRunning ? "on" : "off")}");
        }

        /// <summary>9633: u32 rows + (mid, sid, count, i64 guid) each. Refused (AUTO_SELL_FB code) when the bot is off (3),
        /// within 8 s of the last sale (2), a row is not in the bag (5), none picked up in this run (4; rows not picked up in it are kept when others were, and of a stack only as many as the run picked up are sold), has no sale flag (bit 1, as RanAutoSellRules reads it: 6)
        /// or no price (7); else each row's sell price × count is paid: the bag (9119), the money (PLAYER_MONEY: amount,
        /// points, gained) and AUTO_SELL_FB (0, items sold, earned).</summary>
        [Handles(NetMsgType.NET_MSG_AUTO_SELL_REMOTE)]
        private void OnAutoSellRemote(byte[] p)
        {
            var r = new Pr(p);
            int n = r.I32();
            var rows = new List<(int mid, int sid, int count, long guid)>();
            for (int i = 0; i < n && r.Left >= 20; i++) rows.Add((r.I32(), r.I32(), r.I32(), r.I64()));
            if (rows.Any(x => lootedThisRun.GetValueOrDefault(x.guid) > 0))   // the rest stays
                rows = rows.Where(x => lootedThisRun.GetValueOrDefault(x.guid) > 0).Select(x => (x.mid, x.sid, Math.Min(x.count, lootedThisRun[x.guid]), x.guid)).ToList();
            int code = !botRunning ? 3 : DateTime.UtcNow < nextSale ? 2 : 0;
            long earned = 0;
            foreach (var row in rows)
            {
                if (code != 0) break;
                var held = ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == row.guid && i.Mid == row.mid && i.Sid == row.sid && i.Count >= row.count);
                var item = SellRow(row.mid, row.sid);
                code = held == null ? 5 : lootedThisRun.GetValueOrDefault(held.Guid) <= 0 ? 4 : item == null || (item.Value.tradeFlags & 1) == 0 ? 6
                     : item.Value.sellPrice <= 0 ? 7 : 0;
                earned += code == 0 ? item.Value.sellPrice * row.count : 0;
            }
            if (code != 0) { Send(NetMsgType.NET_MSG_AUTO_SELL_FB, new Pw().I32(code).I32(0).I64(0), $"auto-sell refused ({code})"); return; }
            foreach (var row in rows)
            {
                Spend(Find(row.guid), row.count);
                lootedThisRun[row.guid] -= row.count;
            }
            ch.Money = (int)Math.Min(int.MaxValue, ch.Money + earned);
            nextSale = DateTime.UtcNow.AddSeconds(8);
            SendItems("after auto-sell");
            SendMoney();
            int sold = rows.Sum(x => x.count);
            Send(NetMsgType.NET_MSG_AUTO_SELL_FB, new Pw().I32(0).I32(sold).I64(earned), $"auto-sold {sold} item(s) for {earned}");
        }

        /// <summary>The sell price and trade flags of an item, from the client's Data/items (null when it has no row).</summary>
        private static (long sellPrice, int tradeFlags)? SellRow(int mid, int sid)
        {
            if (itemRows == null)
            {
                itemRows = new Dictionary<(int, int), (long, int)>();
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    string f = Path.Combine(d.FullName, "002_RanUnityClient", "Resources", "Data", "items.json");
                    if (!File.Exists(f)) continue;
                    foreach (var j in JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("items").EnumerateArray())
                        itemRows[(j.GetProperty("mainId").GetInt32(), j.GetProperty("subId").GetInt32())] =
                            (j.TryGetProperty("sellPrice", out var sp) ? sp.GetInt64() : 0, j.TryGetProperty("tradeFlags", out var tf) ? tf.GetInt32() : 0);
                    break;
                }
            }
            return itemRows.TryGetValue((mid, sid), out var row) ? row : null;
        }
        private static Dictionary<(int, int), (long, int)> itemRows;

        // ---- the world's clock: respawns, blows back (while the foe stays near), drops that go ------------------------------

        private static void Tick()
        {
            var now = DateTime.UtcNow;
            foreach (var m in FightWorld.Mobs.Where(m => m.Dead && now >= m.RespawnAt))
            {
                m.Dead = false;
                m.Hp = m.Kind.MaxHp;
                ToMap(m.Map, NetMsgType.NET_MSG_GM_MOB_GEN, MobRecords(new[] { m }, true), $"{m.Kind.Name} back");
            }
            foreach (var m in FightWorld.Mobs.Where(m => !m.Dead && m.Foe != 0 && now >= m.NextBlow))
            {
                var s = InWorld.FirstOrDefault(x => x.ch.ChaNum == m.Foe);
                bool away = s != null && (s.worldMap != m.Map || Math.Sqrt((s.ch.X - m.X) * (s.ch.X - m.X) + (s.ch.Z - m.Z) * (s.ch.Z - m.Z)) > FightWorld.Leash);
                if (s == null || s.ch.Hp <= 0 || away) { m.Foe = 0; m.Hp = m.Kind.MaxHp; continue; }
                m.NextBlow = now.AddSeconds(m.Kind.BlowEvery);
                s.TakeBlow(m);
            }
            foreach (var d in FightWorld.Drops.Where(d => now >= d.Gone).ToList())
            {
                FightWorld.Drops.Remove(d);
                ToMap(d.Map, NetMsgType.NET_MSG_ITEM_DROP_GONE, new Pw().I32(d.DropNum), $"drop {d.DropNum} gone");
            }
        }

        /// <summary>A mob's blow: CROW_ATTACK to everyone on its map as HandleMobAttack reads it (attacker, victim,
        /// damage, hp, maxHp, u8 flags); less the victim's Stm / 2, at least 1.</summary>
        private void TakeBlow(FightWorld.Mob m)
        {
            int damage = Math.Max(1, m.Kind.Blow + Dice.Next(3) - ch.Stats[Stm] / 2);
            ch.Hp = Math.Max(0, ch.Hp - damage);
            ToMap(m.Map, NetMsgType.NET_MSG_CROW_ATTACK, new Pw().I32(m.GaeaId).I32(ch.ChaNum).I32(damage).I32(ch.Hp).I32(ch.MaxHp).U8(0),
                $"{m.Kind.Name} hits '{ch.Name}' for {damage}: {ch.Hp}/{ch.MaxHp}");
            if (ch.Hp == 0) GoDown(m);
        }

        // ---- death and revive ---------------------------------------------------------------------

        private const int ReviveAtCheckpoint = 1;   // RanDeathClient.Nomal: the one way back offered here

        /// <summary>At 0 HP: the mobs let go; PLAYER_VITALS (chaNum, hp, maxHp, down 1) and ACTION_BRD (chaNum, 11
        /// falling) to everyone on its map; RESURRECT_INFO and its combat record to the fallen as RanDeathClient reads it (chaNum, the ways back, forced
        /// seconds, restore %, exp lost, exp back, cost, start map, start gate, auto seconds).</summary>
        private void GoDown(FightWorld.Mob killer)
        {
            foreach (var m in FightWorld.Mobs.Where(m => m.Foe == ch.ChaNum)) { m.Foe = 0; m.Hp = m.Kind.MaxHp; }
            LoseExpOnFall();
            ToMap(worldMap, NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(0).I32(ch.MaxHp).I32(1), $"'{ch.Name}' falls to {killer.Kind.Name}");
            ToMap(worldMap, NetMsgType.NET_MSG_ACTION_BRD, new Pw().I32(ch.ChaNum).I32(11).I32(0).I32(0), "falling");
            Send(NetMsgType.NET_MSG_RESURRECT_INFO, new Pw().I32(ch.ChaNum).I32(ReviveAtCheckpoint).F32(0f).F32(50f)
                .I64(0).I64(0).I64(0).I32(ch.MapId).I32(ch.GateId).I32(0), "revive offer: checkpoint");
            ch.MobDeaths++;
            SendCombatRecord(UpdateCombatRecord);
            Store.Save();
        }

        /// <summary>9241: i32 way back. Down and offered: back up with half the max HP: RESURRECT_FB (way, 1 ok, 0, 0),
        /// PLAYER_VITALS (down 0) and ACTION_BRD (0 idle) to everyone on its map, the progress with the HP. Else RESURRECT_FB 0.</summary>
        [Handles(NetMsgType.NET_MSG_RESURRECT_REQ)]
        private void OnResurrect(byte[] p)
        {
            int way = new Pr(p).I32();
            bool ok = ch.Hp <= 0 && way == ReviveAtCheckpoint;
            Send(NetMsgType.NET_MSG_RESURRECT_FB, new Pw().I32(way).I32(ok ? 1 : 0).I64(0).I64(0), ok ? "revived" : $"revive {way} refused");
            if (!ok) return;
            ch.Hp = Math.Max(1, ch.MaxHp / 2);
            ToMap(worldMap, NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(ch.Hp).I32(ch.MaxHp).I32(0), $"'{ch.Name}' stands up");
            ToMap(worldMap, NetMsgType.NET_MSG_ACTION_BRD, new Pw().I32(ch.ChaNum).I32(0).I32(0).I32(0), "idle");
            SendProgress(false);
            OfferExpRecovery();
            Store.Save();
        }
    }
}
