/*
 * Writes table data files beside the client assembly before any test runs, then tests the client's
 * world code against them: data tables, derived stats, skill checks and cooldowns, auto-sell
 * rules, nav-mesh routes and movement, map bundles, chat, and world messages from the server.
 * WorldData runs once as the module loads and restores each file's earlier bytes when the process
 * exits. Tests drive the engine one frame at a time through EngineHost.RunFrame. Network tests go
 * through ChatWire, which accepts the client's socket on a loopback listener so a test can read
 * the frames the client sends and write frames for its handlers. Tests that touch static state
 * (cooldowns, move mode, club wars) set it themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using RanUnityClient.World.Character;
using UnityEngine;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>
    /// The tables' files, in their own formats, put beside the test assembly where Resources.Load reads them before
    /// any test runs (the tables read once); whatever was there is put back when the run ends.
    /// </summary>
    static class WorldData
    {
        /// <summary>
        /// Each file written, paired with its bytes from before the write, or null if it did not
        /// exist; Restore replays this list.
        /// </summary>
        static readonly List<(string path, byte[] was)> written = new List<(string, byte[])>();
        /// <summary>
        /// Directories created here only, removed after the files in Restore, since
        /// Directory.Delete without the recursive flag needs them empty.
        /// </summary>
        static readonly List<string> made = new List<string>();

        /// <summary>
        /// A module initializer runs as the test assembly loads, before any test, so tables that
        /// read their files once see these records.
        /// </summary>
        [ModuleInitializer]
        internal static void Write()
        {
            // 404/8 has a display name and typeId 0; 404/9 has no display name and an explicit
            // type, so the item test checks both fallbacks.
            Json("Data/items.json", "items",
                "{\"mainId\":404,\"subId\":8,\"name\":\"SWORD_404\",\"displayName\":\"Long Sword\",\"typeId\":0,\"level\":2,\"sellPrice\":30}," +
                "{\"mainId\":404,\"subId\":9,\"name\":\"SWORD_405\",\"type\":\"ARROW\",\"typeId\":1}");
            // Skill 4/2 carries a packed multiTargetSkill and hand rules; skill 9/1 has one level
            // and no sub skill.
            Json("Data/skills.json", "skills",
                "{\"mainId\":4,\"subId\":2,\"name\":\"BLADE_STRIKE\",\"maxLevel\":2,\"grade\":3,\"role\":\"NORMAL\",\"useLeftItem\":25,\"useRightItem\":1," +
                "\"levels\":[{\"delay\":3,\"useHp\":10},{\"delay\":4}],\"multiTargetSkill\":786439}," +
                "{\"mainId\":9,\"subId\":1,\"name\":\"PLAIN\",\"displayName\":\"Plain\",\"useRightItem\":1,\"levels\":[{\"delay\":1}]}");
            // The title holds an HTML entity, and only the mob-kill fields of the step are set.
            Json("Data/quests.json", "quests",
                "{\"id\":7007,\"title\":\"Fish &amp; Chips\",\"flags\":9,\"steps\":[{\"title\":\"Hunt\",\"mobKillId\":1234,\"mobKillNum\":5}]}");
            // Spawn, then two trigger corners, then destinations. Gate 1's list holds a malformed
            // entry between two good ones, gate 2 has none, and "9001|3" is too short to count as
            // a gate.
            Lines("World/map-gates.txt",
                "9001|0|1|10,0,20|0,0,0|10,4,6|",
                "9001|1|2|5,0,5|-2,0,-2|2,2,2|9002:0,bad,9003:1",
                "9001|2|2|0,0,0|0,0,0|1,1,1|",
                "9001|3");
            // A comment line, a map with its asset, map 450 with an empty asset (the catalog then
            // uses its own name), and a line whose id is not a number.
            Lines("World/map-wld.txt", "# comment", "9001|w_Test_01", "450|", "x|y");
            // Put back at process exit rather than after a test, since the tables have already
            // read the files by then.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Restore();
        }

        /// <summary>
        /// The Resources folder beside the client assembly, or beside the app base directory when
        /// that assembly has no location.
        /// </summary>
        static string Root
        {
            get
            {
                var loc = EngineHost.ClientAssembly?.Location;
                return Path.Combine(string.IsNullOrEmpty(loc) ? AppContext.BaseDirectory : Path.GetDirectoryName(loc), "Resources");
            }
        }

        /// <summary>
        /// Keeps the file's earlier bytes before overwriting it; content receives the old text, or
        /// null for a new file, so a table file that already exists keeps its own records.
        /// </summary>
        static void Put(string rel, Func<string, string> content)
        {
            string path = Path.Combine(Root, rel), dir = Path.GetDirectoryName(path);
            // Only a directory this run creates is listed, so Restore never deletes one that was
            // already there.
            if (!Directory.Exists(dir)) { made.Add(dir); Directory.CreateDirectory(dir); }
            byte[] was = File.Exists(path) ? File.ReadAllBytes(path) : null;
            written.Add((path, was));
            File.WriteAllText(path, content(was == null ? null : Encoding.UTF8.GetString(was)));
        }

        /// <summary>The records go first in the file's array, beside any the file already holds.</summary>
        static void Json(string rel, string array, string records) => Put(rel, old =>
        {
            // A new file holds just one object with the named array of these records.
            if (old == null) return "{\"" + array + "\":[" + records + "]}";
            // Finds the array's quoted key, then the first '[' after it; +1 is the index just past
            // that bracket, where the records go.
            int at = old.IndexOf('[', old.IndexOf("\"" + array + "\"", StringComparison.Ordinal)) + 1;
            // A comma goes in only when the old array had entries: "[]" becomes "[records]" and
            // "[{…}]" becomes "[records,{…}]".
            return old.Substring(0, at) + records + (old.Substring(at).TrimStart().StartsWith("]") ? "" : ",") + old.Substring(at);
        });

        /// <summary>
        /// Appends after the old text with trailing whitespace trimmed, so each line stays on its
        /// own and the file ends with a newline.
        /// </summary>
        static void Lines(string rel, params string[] lines) => Put(rel, old => (old == null ? "" : old.TrimEnd() + "\n") + string.Join("\n", lines) + "\n");

        static void Restore()
        {
            foreach (var (path, was) in written)
                if (was == null) File.Delete(path); else File.WriteAllBytes(path, was);
            foreach (var dir in made) Directory.Delete(dir);
        }
    }

    public class WorldTests
    {
        // ---- tables ----

        [Fact]
        public void TheItemTableReadsItsFileAndFallsBackToTheRecordNameAndTheSuitType()
        {
            // 404/8 takes its display name, and its typeId 0 reads as the SUIT type.
            var sword = RanItemTable.Get(404, 8);
            Assert.Equal("Long Sword", sword.Name);
            Assert.Equal("SUIT", sword.Type);
            Assert.Equal(2, sword.Level);
            // With no display name the record name is used, and the explicit type string wins over
            // typeId.
            var arrow = RanItemTable.Get(404, 9);
            Assert.Equal("SWORD_405", arrow.Name);
            Assert.Equal("ARROW", arrow.Type);
            // An unknown sub id gives null rather than a default item.
            Assert.Null(RanItemTable.Get(404, 10));
        }

        [Fact]
        public void TheSkillTableUnpacksTheSubSkillAndReadsHandRulesOneAndTwoAsEitherSwordOnMainIdsFourToSeven()
        {
            // 4/2 sits on main id 4, inside the four-to-seven range where the hand rules are
            // remapped.
            var blade = RanSkillTable.Get(4, 2);
            Assert.Equal("BLADE_STRIKE", blade.Name);
            // 786439 = 0x000C0007: main id in the low half, sub id in the high half.
            Assert.Equal(7, blade.MultiTargetMain);
            Assert.Equal(12, blade.MultiTargetSub);
            // The file's useRightItem 1 reads back as 3, while useLeftItem 25 is left alone.
            Assert.Equal(3, blade.UseRightItem);
            Assert.Equal(25, blade.UseLeftItem);
            // Levels are one-based and capped at the max level.
            Assert.Equal(4f, blade.At(9).Delay);
            // Main id 9 lies outside the remapped range, so its useRightItem 1 stays 1, and with
            // no multiTargetSkill it has no sub skill.
            var plain = RanSkillTable.Get(9, 1);
            Assert.Equal("Plain", plain.Name);
            Assert.Equal(1, plain.UseRightItem);
            Assert.False(plain.HasSubSkill);
        }

        [Fact]
        public void TheQuestTableDecodesEntitiesAndLeavesUnsetObjectivesUnneeded()
        {
            // "&amp;" is decoded to "&", and flags 9 sets the repeat and give-up checks but not
            // the daily one.
            var q = RanQuestTable.Get(7007);
            Assert.Equal("Fish & Chips", q.title);
            Assert.True(q.IsRepeat);
            Assert.True(q.IsGiveUp);
            Assert.False(q.IsDaily);
            var step = q.steps[0];
            // Only mobKillId and mobKillNum are set, so talk and level objectives read as not
            // needed.
            Assert.True(step.NeedsMobKill);
            Assert.False(step.NeedsTalk);
            Assert.False(step.NeedsLevel);
            // An id with no record gives its own digits as the title.
            Assert.Equal("424242", RanQuestTable.TitleOf(424242));
        }

        [Fact]
        public void TheGateTableBuildsTheTriggerFromTwoCornersAndAnExitNeedsADestination()
        {
            // Three lines parse for map 9001; the short "9001|3" line adds nothing.
            Assert.Equal(3, RanGateTable.ForMap(9001).Count);
            Assert.True(RanGateTable.TryFind(9001, 0, out var entrance));
            Assert.Equal(new Vector3(10, 0, 20), entrance.Spawn);
            // The centre is the midpoint of the corners (0,0,0) and (10,4,6), that is (5,2,3), and
            // the size is their difference.
            Assert.Equal(new Vector3(5, 2, 3), entrance.Trigger.center);
            Assert.Equal(new Vector3(10, 4, 6), entrance.Trigger.size);
            Assert.False(entrance.IsExit);
            Assert.True(RanGateTable.TryFind(9001, 1, out var door));
            Assert.True(door.IsExit);
            // The malformed middle entry is dropped and the two good map:gate pairs stay in order.
            Assert.Equal(new[] { new KeyValuePair<int, int>(9002, 0), new KeyValuePair<int, int>(9003, 1) }, door.Destinations);
            Assert.True(RanGateTable.TryFind(9001, 2, out var shut));
            // A gate with an empty destination list is not an exit.
            Assert.False(shut.IsExit);
            // A gate that is not in the table gives false and leaves the spawn at zero.
            Assert.False(RanGateTable.TrySpawn(9001, 7, out var none));
            Assert.Equal(Vector3.zero, none);
        }

        [Fact]
        public void TheMapCatalogPrefersTheWldAssetAndFallsBackToItsOwnNameForAnEmptyOne()
        {
            Assert.Equal("w_Test_01", RanMapCatalog.AssetName(9001));
            Assert.Equal("w_ctf_ground", RanMapCatalog.AssetName(450));
            // Map 9002 has no line in the file, so it has no asset name.
            Assert.Null(RanMapCatalog.AssetName(9002));
        }

        // ---- stats ----

        [Fact]
        public void DerivedStatsFloorEachTermAndTakeTheLargerOfMeleeAndMagic()
        {
            // The expected values follow the floors in the comments below; each term is floored on
            // its own before the sum.
            var s = RanStatCalculator.Calculate(0, 10, 15, 15, 5, 5, 5, 10);
            // 50 + floor(10*3.0) + floor(9*2.5)
            Assert.Equal(102, s.MaxHp);
            // melee floor(15*1.2) + floor(15*0.5) = 25 beats magic 6 + 2
            Assert.Equal(25, s.MinDamage);
            // The maximum comes from the melee side, which wins here as it does for the minimum.
            Assert.Equal(30, s.MaxDamage);
            Assert.Equal(11, s.MeleeMastery);
            // A level below one takes away: floor(-1 * 2.5) = -3.
            Assert.Equal(50 + 30 - 3, RanStatCalculator.Calculate(0, 0, 15, 15, 5, 5, 5, 10).MaxHp);
            // With the melee inputs at zero the magic side wins: floor(20*1.3) + floor(10*0.8) =
            // 26 + 8 = 34.
            var magic = RanStatCalculator.Calculate(3, 1, 0, 0, 10, 20, 0, 0);
            Assert.Equal(Mathf.FloorToInt(20 * 1.3f) + Mathf.FloorToInt(10 * 0.8f), magic.MinDamage);
        }

        // ---- skill checks and cooldowns ----

        static RanSkillTable.Skill Skill(int mid, int sid, float delay = 0f, int useHp = 0, int useMp = 0, int range = 10, int target = 1)
            => new RanSkillTable.Skill
            {
                MainId = mid, SubId = sid, Name = "S", Role = "NORMAL", MaxLevel = 3, Grade = 10, Range = range,
                ImpactTarget = target, ImpactSide = 1,
                Levels = new[] { new RanSkillTable.LevelData { Delay = delay, UseHp = useHp, UseMp = useMp } },
            };

        [Fact]
        public void ASkillCheckWantsATargetInRangeAndMoreHpThanItCostsAndRefusesInAPeaceZone()
        {
            // Cooldowns are static, so they are cleared first to keep another test's delay from
            // turning a check into DelayTime.
            RanSkillCooldowns.Clear();
            var s = Skill(900, 1, useHp: 50, useMp: 30, range: 10);
            // Reach is body radius + range + 2.
            Assert.Equal(RanSkillCheck.Result.NoTarget, RanSkillCheck.Check(s, 1, 3, 0, true, 5f, 1f, 100, 100, 0, 0));
            Assert.Equal(RanSkillCheck.Result.WrongTarget, RanSkillCheck.Check(s, 1, 3, 7, false, 5f, 1f, 100, 100, 0, 0));
            // The distance 13 equals the reach 1 + 10 + 2 and passes; 13.1 one line down is too
            // far.
            Assert.Equal(RanSkillCheck.Result.Ok, RanSkillCheck.Check(s, 1, 3, 7, true, 13f, 1f, 100, 100, 0, 0));
            Assert.Equal(RanSkillCheck.Result.TargetTooFar, RanSkillCheck.Check(s, 1, 3, 7, true, 13.1f, 1f, 100, 100, 0, 0));
            // HP equal to the cost of 50 is refused, 51 passes, so HP must be strictly more than
            // it costs.
            Assert.Equal(RanSkillCheck.Result.NotHp, RanSkillCheck.Check(s, 1, 3, 7, true, 5f, 1f, 50, 100, 0, 0));
            // MP equal to the cost of 30 passes, and 29 gives NotMp, so MP only needs to match the
            // cost.
            Assert.Equal(RanSkillCheck.Result.Ok, RanSkillCheck.Check(s, 1, 3, 7, true, 5f, 1f, 51, 30, 0, 0));
            Assert.Equal(RanSkillCheck.Result.NotMp, RanSkillCheck.Check(s, 1, 3, 7, true, 5f, 1f, 51, 29, 0, 0));
            // A zero in the third argument, instead of 3, refuses the cast and sets the peace-zone
            // flag.
            Assert.Equal(RanSkillCheck.Result.Failed, RanSkillCheck.Check(s, 1, 0, 7, true, 5f, 1f, 100, 100, 0, 0));
            Assert.True(RanSkillCheck.LastFailWasPeaceZone);
            // A passive skill fails for its role, and the peace-zone flag is cleared for that
            // failure.
            s.Role = "PASSIVE";
            Assert.Equal(RanSkillCheck.Result.Failed, RanSkillCheck.Check(s, 1, 3, 7, true, 5f, 1f, 100, 100, 0, 0));
            Assert.False(RanSkillCheck.LastFailWasPeaceZone);
        }

        [Fact]
        public void ACastStartsTheCooldownTheCheckThenRefusesUntilTheServerClearsIt()
        {
            RanSkillCooldowns.Clear();
            // Character level 20 is the value the cooldown length below depends on.
            GameSession.SetCharacter(1, "Tester", 0, 0, 0, 0, 20);
            var s = Skill(901, 1, delay: 5f, target: 0);
            // Grade 10 at skill level 3 and character level 20 adds 10 * 2 / 20 = 1 second to the delay.
            Assert.Equal(6f, RanSkillCooldowns.BaseLengthOf(s, 3), 3);
            // At skill level 1 nothing is added, so the length is just the 5-second delay.
            Assert.Equal(5f, RanSkillCooldowns.BaseLengthOf(s, 1), 3);
            // Begin starts the timer, so a little real time may already have passed when Remaining
            // is read; hence the range rather than an exact 5.
            RanSkillCooldowns.Begin(s, 1);
            float left = RanSkillCooldowns.Remaining(901, 1);
            Assert.InRange(left, 4.5f, 5f);
            // While the timer runs, the check refuses before looking at target or range.
            Assert.Equal(RanSkillCheck.Result.DelayTime, RanSkillCheck.Check(s, 1, 3, 0, true, 0f, 1f, 100, 100, 0, 0));
            // A resync of zero from the server ends the cooldown at once and the same check
            // passes.
            RanSkillCooldowns.Resync(901, 1, 0f);
            Assert.True(RanSkillCooldowns.IsReady(901, 1));
            Assert.Equal(RanSkillCheck.Result.Ok, RanSkillCheck.Check(s, 1, 3, 0, true, 0f, 1f, 100, 100, 0, 0));
        }

        // ---- auto sell ----

        static RanItemTable.Item Potion(int sellPrice = 10, int tradeFlags = 1, int typeId = 2)
            => new RanItemTable.Item { MainId = 5, SubId = 1, TypeId = typeId, DrugId = 1, SellPrice = sellPrice, TradeFlags = tradeFlags };

        [Fact]
        public void AutoSellKeepsWhatTheFixedGuardsProtectBeforeAnySetting()
        {
            // With both category switches on, only the fixed guards can keep the item.
            var all = new RanAutoSellRules.Settings { SellPotions = true, SellOther = true };
            // A first argument of -1 is an item in the bag; a slot value such as 5 reads as worn.
            var bag = new GameSession.OwnedItem(-1, 5, 1, 3);
            // Passing every guard sells the item, with NoRuleMatched as its reason.
            Assert.True(RanAutoSellRules.ShouldSell(bag, Potion(), all, out var why));
            Assert.Equal(RanAutoSellRules.Reason.NoRuleMatched, why);
            Assert.False(RanAutoSellRules.ShouldSell(new GameSession.OwnedItem(5, 5, 1, 3), Potion(), all, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepWorn, why);
            // tradeFlags 2 instead of 1 marks the item as not for sale.
            Assert.False(RanAutoSellRules.ShouldSell(bag, Potion(tradeFlags: 2), all, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepNoSaleFlag, why);
            Assert.False(RanAutoSellRules.ShouldSell(bag, Potion(sellPrice: 0), all, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepWorthless, why);
            // typeId 26 is kept as a quest item even though selling is on.
            Assert.False(RanAutoSellRules.ShouldSell(bag, Potion(typeId: 26), all, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepQuestItem, why);
            // A supply entry matching the item's main and sub id (5,1) keeps it for the bot.
            all.Supplies = new[] { (5, 1) };
            Assert.False(RanAutoSellRules.ShouldSell(bag, Potion(), all, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepBotSupply, why);
        }

        [Fact]
        public void AutoSellFollowsTheCategorySwitchAndKeepsItemsFromTheSetLevelUp()
        {
            var bag = new GameSession.OwnedItem(-1, 5, 1, 3);
            // The potions switch is off, so the potion is kept for its group.
            var off = new RanAutoSellRules.Settings { SellPotions = false };
            Assert.False(RanAutoSellRules.ShouldSell(bag, Potion(), off, out var why));
            Assert.Equal(RanAutoSellRules.Reason.KeepGroupOff, why);
            // The level guard is inclusive: level 50 against KeepLevelMin 50 is kept, and 49 is
            // sold.
            var levelled = new RanAutoSellRules.Settings { SellPotions = true, KeepLevelMin = 50 };
            var item = Potion();
            item.Level = 50;
            Assert.False(RanAutoSellRules.ShouldSell(bag, item, levelled, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepItemLevel, why);
            item.Level = 49;
            Assert.True(RanAutoSellRules.ShouldSell(bag, item, levelled, out _));
        }

        // ---- nav mesh, route and movement ----

        /// <summary>A nav mesh in its export format: squares of 10 (two clockwise triangles each), neighbours
        /// linked over shared walls, loaded the way RanNavMesh.Load does once it has the bytes.</summary>
        static RanNavMesh Mesh(params (int x, int z)[] squares)
        {
            var verts = new List<Vector3>();
            // Shared corners get one index, so neighbouring squares share vertex indices, which
            // Link needs to find them.
            var index = new Dictionary<(float, float), int>();
            int V(float x, float z)
            {
                if (!index.TryGetValue((x, z), out int i)) { i = verts.Count; index[(x, z)] = i; verts.Add(new Vector3(x, 0, z)); }
                return i;
            }
            var tris = new List<int[]>();
            foreach (var (sx, sz) in squares)
            {
                // Square (sx,sz) spans sx*10 to sx*10+10 in x and the same in z.
                float x0 = sx * 10, z0 = sz * 10, x1 = x0 + 10, z1 = z0 + 10;
                // Both triangles use the diagonal from (x0,z1) to (x1,z0), so each square's two
                // halves link across it.
                tris.Add(new[] { V(x0, z0), V(x0, z1), V(x1, z0) });
                tris.Add(new[] { V(x0, z1), V(x1, z1), V(x1, z0) });
            }
            // The neighbour across edge a-b is the other triangle holding both indices, or -1 at
            // an outer wall.
            int Link(int self, int a, int b)
            {
                for (int t = 0; t < tris.Count; t++)
                    if (t != self && Array.IndexOf(tris[t], a) >= 0 && Array.IndexOf(tris[t], b) >= 0) return t;
                return -1;
            }
            var w = new BinaryWriter(new MemoryStream());
            // Header bytes written as they stand, followed by the value 1.
            w.Write(new byte[] { 0x52, 0x41, 0x4E, 0x4E, 0x41, 0x56, 0x49, 0x00 });
            w.Write(1);
            // The vertex count, then x, y, z for each vertex.
            w.Write(verts.Count);
            foreach (var v in verts) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
            w.Write(tris.Count);
            for (int t = 0; t < tris.Count; t++)
            {
                int[] c = tris[t];
                // Per triangle: its three vertex indices, then each edge's endpoints as x,z pairs
                // in corner order.
                foreach (int i in c) w.Write(i);
                for (int s = 0; s < 3; s++)
                {
                    Vector3 a = verts[c[s]], b = verts[c[(s + 1) % 3]];
                    w.Write(a.x); w.Write(a.z); w.Write(b.x); w.Write(b.z);
                }
                // Four fixed floats written as they stand, then the triangle's centroid.
                w.Write(0f); w.Write(1f); w.Write(0f); w.Write(0f);
                Vector3 centre = (verts[c[0]] + verts[c[1]] + verts[c[2]]) / 3f;
                w.Write(centre.x); w.Write(centre.y); w.Write(centre.z);
                // The neighbour across each edge, from corner s to corner s+1, in the same order
                // as the edges above.
                for (int s = 0; s < 3; s++) w.Write(Link(t, c[s], c[(s + 1) % 3]));
            }
            byte[] data = ((MemoryStream)w.BaseStream).ToArray();
            var mesh = new RanNavMesh();
            const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
            // Parse and BuildIndex are non-public and are called through reflection in that order,
            // since a mesh loaded by name needs a bundle and none is present (see the bundle
            // test).
            Assert.True((bool)typeof(RanNavMesh).GetMethod("Parse", Own).Invoke(mesh, new object[] { data }));
            typeof(RanNavMesh).GetMethod("BuildIndex", Own).Invoke(mesh, null);
            return mesh;
        }

        // An L: along x from (0,0) to (2,0), then up z to (2,2); the square (1,1) is missing.
        static readonly (int, int)[] Ell = { (0, 0), (1, 0), (2, 0), (2, 1), (2, 2) };

        [Fact]
        public void ARouteOnTheMeshGoesRoundTheCornerWithEveryLegInSight()
        {
            var mesh = Mesh(Ell);
            Vector3 from = new Vector3(5, 0, 5), to = new Vector3(25, 0, 25);
            // from lies in square (0,0) and to in square (2,2), at opposite ends of the L.
            int a = mesh.FindClosestCell(from), b = mesh.FindClosestCell(to);
            Assert.True(mesh.IsPointInCell(a, from));
            // The square left out of the L at (1,1) blocks the straight line, so a plain
            // line-of-sight move cannot work.
            Assert.False(mesh.LineOfSightTest(a, from, b, to));
            var path = new RanNavPath();
            Assert.True(mesh.BuildNavigationPath(path, a, from, b, to));
            // Start, at least one corner point, and the goal.
            Assert.True(path.Count >= 3);
            Assert.Equal(from, path[0].Position);
            Assert.Equal(to, path[path.Count - 1].Position);
            // Each leg must be in sight of the one before, so no leg cuts over the gap.
            for (int i = 1; i < path.Count; i++)
                Assert.True(mesh.LineOfSightTest(path[i - 1].CellId, path[i - 1].Position, path[i].CellId, path[i].Position));
        }

        static PlayerMovement Walker(RanNavMesh mesh, Vector3 at)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            var m = go.AddComponent<PlayerMovement>();
            // Without a mesh the player moves in a straight line, as the chase test relies on.
            if (mesh != null) m.SetNavMesh(mesh, at);
            // One frame so the new component runs its start-up before the test moves it.
            EngineHost.RunFrame();
            return m;
        }

        static void RunUntil(Func<bool> done, int frames = 600)
        {
            // The short sleep gives each frame a nonzero delta time; the frame cap keeps a walk
            // that never ends from hanging the test.
            for (int i = 0; i < frames && !done(); i++) { Thread.Sleep(2); EngineHost.RunFrame(); }
        }

        [Fact]
        public void ThePlayerWalksTheRouteRoundTheCornerAndAnIslandFailsTheRoute()
        {
            // Square (5,5) shares no wall with the L, so it is an island no route can reach.
            var mesh = Mesh(new[] { (0, 0), (1, 0), (2, 0), (2, 1), (2, 2), (5, 5) });
            var m = Walker(mesh, new Vector3(5, 0, 5));
            m.MoveTo(new Vector3(25, 0, 25));
            Assert.False(m.LastRouteFailed);
            RunUntil(() => !m.HasDestination);
            Assert.False(m.HasDestination);
            // Arrival counts within the arrival radius, with a small margin for the last frame's
            // step.
            Assert.True(Vector3.Distance(m.transform.position, new Vector3(25, 0, 25)) <= m.ArrivalRadius + 0.02f);
            // The tracked cell still holds the player's position after the walk.
            Assert.True(mesh.IsPointInCell(m.NavCell, m.transform.position));
            // A goal on the island fails the route and leaves no destination.
            m.MoveTo(new Vector3(55, 0, 55));
            Assert.True(m.LastRouteFailed);
            Assert.False(m.HasDestination);
            UnityEngine.Object.DestroyImmediate(m.gameObject);
        }

        [Fact]
        public void AChaseStopsAtItsStopDistanceAndAWalkGoesAtTheWalkShareOfTheRunSpeed()
        {
            // The move mode is static; the test puts it back to true at the end so later tests see
            // it as before.
            RanMoveMode.Set(true);
            var m = Walker(null, Vector3.zero);
            // A stop distance of 10 short of z = 30 ends the chase at z = 20.
            m.MoveTo(new Vector3(0, 0, 30), 10f);
            RunUntil(() => !m.HasDestination);
            Assert.Equal(20f, m.transform.position.z, 1);
            RanMoveMode.Set(false);
            // After Set(false), a single frame shows how far one step goes at the walk speed.
            m.WalkTo(new Vector3(100, 0, 20));
            Vector3 before = m.transform.position;
            Thread.Sleep(20);
            EngineHost.RunFrame();
            float moved = Vector3.Distance(before, m.transform.position);
            // One step is RunSpeed times the walk factor the test asserts, times that frame's
            // delta time.
            Assert.Equal(m.RunSpeed * 0.42307696f * Time.deltaTime, moved, 3);
            RanMoveMode.Set(true);
            UnityEngine.Object.DestroyImmediate(m.gameObject);
        }

        // ---- bundles ----

        [Fact]
        public void WithNoBundleListALoadFindsNothingSoTheCallersFallbackRuns()
        {
            // With no bundle list every load gives null, so map and effect callers take their own
            // fallbacks.
            Assert.Null(RanMapBundles.Load<TextAsset>("World/NavMesh/w_Test_01"));
            Assert.Null(RanNavMesh.Load("w_Test_01"));
            Assert.Null(RanMapBundles.LoadPrefab("Effects/none"));
        }

        // ---- chat ----

        /// <summary>The chat manager with the client's network manager connected to a listener of the test's,
        /// which reads back what the client sends.</summary>
        sealed class ChatWire : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, read back from LocalEndpoint when
            /// connecting.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly GameObject net, packets, chatGo;
            readonly TcpClient server;
            public readonly RanChatManager Chat;
            public readonly List<uint> Got = new List<uint>();

            public ChatWire()
            {
                listener.Start();
                net = new GameObject("NetworkManager");
                var manager = net.AddComponent<NetworkManager>();
                packets = new GameObject("PacketHandler");
                // Each frame the client's handler receives adds its type to Got; Receive waits for
                // Got to grow.
                packets.AddComponent<PacketHandler>().OnPacketReceived += (t, _) => Got.Add(t);
                // A frame so the new components are set up before the connection starts.
                EngineHost.RunFrame();
                // OnConnected, not IsConnected: the socket reads as connected before the transport has the stream that sends.
                bool connected = false;
                manager.OnConnected += () => connected = true;
                manager.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                // Blocks until the client's connect reaches the listener.
                server = listener.AcceptTcpClient();
                // A blocking read that times out throws, so a test waiting for a frame that never
                // comes fails instead of hanging.
                server.ReceiveTimeout = 2000;
                NetworkTests.Wire.Until(() => connected);
                chatGo = new GameObject("Chat");
                // The chat manager is created only after the connection, once the network manager
                // can send.
                Chat = chatGo.AddComponent<RanChatManager>();
            }

            /// <summary>The chat lines sent so far: channel, target, message.</summary>
            public List<(int channel, string target, string text)> Sent(int expect)
            {
                var got = new List<(int, string, string)>();
                var s = server.GetStream();
                while (got.Count < expect)
                {
                    // Each frame starts with 8 bytes: a size that counts the header too, then the
                    // type.
                    byte[] head = Read(s, 8);
                    int size = BitConverter.ToInt32(head, 0);
                    uint type = BitConverter.ToUInt32(head, 4);
                    byte[] p = Read(s, size - 8);
                    // Frames of other types are read and skipped, so they do not count toward
                    // expect.
                    if (type != 9110u) continue;
                    // Payload: channel int at 0, target length u16 at 4, target from 6, message
                    // length u16 at 6+tl, message from 8+tl. For target "Bob", tl is 3, the
                    // message length sits at 9 and the text starts at 11.
                    int tl = BitConverter.ToUInt16(p, 4), ml = BitConverter.ToUInt16(p, 6 + tl);
                    got.Add((BitConverter.ToInt32(p, 0), Encoding.UTF8.GetString(p, 6, tl), Encoding.UTF8.GetString(p, 8 + tl, ml)));
                }
                return got;
            }

            /// <summary>A frame from the server, run through the client until its handlers have had it.</summary>
            public void Receive(uint type, byte[] payload)
            {
                // Got's count before the write tells when the handler has seen this frame.
                int had = Got.Count;
                server.GetStream().Write(PacketHandler.CreatePacket(type, payload));
                // Up to 400 frames with short sleeps; the loop stops as soon as the packet shows
                // up.
                for (int i = 0; i < 400 && Got.Count == had; i++) { Thread.Sleep(2); EngineHost.RunFrame(); }
                // One more frame after the packet arrives lets handlers act on it.
                EngineHost.RunFrame();
            }

            public bool Quiet()
            {
                // After 100 ms with nothing pending at the server end, the client sent nothing.
                Thread.Sleep(100);
                return server.Available == 0;
            }

            static byte[] Read(NetworkStream s, int n)
            {
                var b = new byte[n];
                // A read may return fewer bytes than asked, so it loops; a return of zero means
                // the client closed the socket.
                for (int at = 0; at < n;) { int r = s.Read(b, at, n - at); if (r <= 0) throw new IOException("closed"); at += r; }
                return b;
            }

            public void Dispose()
            {
                // Objects go first, then the server socket and the listener.
                UnityEngine.Object.DestroyImmediate(chatGo);
                UnityEngine.Object.DestroyImmediate(packets);
                UnityEngine.Object.DestroyImmediate(net);
                server.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void AWhisperCommandNamesItsTargetAndSendsTheRestOfTheLine()
        {
            using var wire = new ChatWire();
            // "/w" takes the next word as the target and the rest of the line as the message.
            wire.Chat.Submit("/w Bob see you at the gate");
            Assert.Equal(RanChatType.Private, wire.Chat.ChatType);
            Assert.Equal("Bob", wire.Chat.WhisperName);
            var sent = wire.Sent(1);
            // Target and text go out as they were split, without the command.
            Assert.Equal(((int)RanChatNet.Private, "Bob", "see you at the gate"), sent[0]);
            // /clear is the client's own: nothing goes out.
            wire.Chat.Submit("/clear");
            Assert.True(wire.Quiet());
            // A channel prefix switches the channel and is not sent.
            wire.Chat.Submit("/s back to all");
            Assert.Equal(RanChatType.Normal, wire.Chat.ChatType);
            var normal = wire.Sent(1)[0];
            // The "/s" prefix is stripped from the text sent out.
            Assert.Equal(((int)RanChatNet.Normal, "back to all"), (normal.channel, normal.text));
        }

        [Fact]
        public void PublicChatIsHeldToFiveLinesInThreeSecondsWhileSlashCommandsAndWhispersPass()
        {
            using var wire = new ChatWire();
            // Six public lines in a row; the limit lets the first five through.
            for (int i = 0; i < 6; i++) wire.Chat.Submit("line " + i);
            wire.Chat.Submit("/who");
            // Six frames: five lines, then "/who", which passes the limit.
            var sent = wire.Sent(6);
            for (int i = 0; i < 5; i++) Assert.Equal("line " + i, sent[i].text);
            Assert.Equal("/who", sent[5].text);
            // Nothing more follows, so the sixth line was held, not sent late.
            Assert.True(wire.Quiet());
        }

        [Fact]
        public void OnlyChannelsTheServerDoesNotEchoAreShownLocally()
        {
            // Normal and party lines are not echoed, so the client shows them itself.
            Assert.False(RanChatText.ServerEchoes(RanChatType.Normal));
            Assert.False(RanChatText.ServerEchoes(RanChatType.Party));
            Assert.True(RanChatText.ServerEchoes(RanChatType.Guild));
            Assert.True(RanChatText.ServerEchoes(RanChatType.ToAll));
            // A GM line carries 256 over its channel.
            Assert.Equal(RanChatType.Party, RanChatText.FromNet(256 + (int)RanChatNet.Party, out bool gm));
            Assert.True(gm);
            // The client's Faction type goes out as the Alliance channel.
            Assert.Equal(RanChatNet.Alliance, RanChatText.ToNet(RanChatType.Faction));
        }
    
        // ---- world messages ----

        /// <summary>The fields in wire order; a string goes as its u16 UTF-8 length, then its bytes.</summary>
        static byte[] Bytes(params object[] fields)
        {
            // A BinaryWriter writes ints and floats little-endian; byte arrays go raw, so they
            // also nest whole records; any other type writes nothing.
            var w = new BinaryWriter(new MemoryStream());
            foreach (var f in fields)
                switch (f)
                {
                    case int i: w.Write(i); break;
                    case float x: w.Write(x); break;
                    case byte[] b: w.Write(b); break;
                    case string t: var u = Encoding.UTF8.GetBytes(t); w.Write((ushort)u.Length); w.Write(u); break;
                }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        [Fact]
        public void AMobSpawnBurstPlacesEachWholeRecordAndDropsATruncatedOne()
        {
            using var wire = new ChatWire();
            // Mobs stand on whatever ground is there; a world another test entered must not be.
            foreach (var c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.gameObject.layer == 8) UnityEngine.Object.DestroyImmediate(c.transform.root.gameObject);
            var root = new GameObject("World");
            // The network handler is attached to a fresh world root.
            var net = WorldNet.Attach(root.transform, null, 20f);
            try
            {
                // A whole record: id 501 at (10,0,20) with 80 of 100 HP; record 502 is another
                // whole one.
                byte[] one = Bytes(501, 7001, 12, 10f, 0f, 20f, 90f, 80, 100, 1f, 0);
                byte[] two = Bytes(502, 7001, 12, 30f, 0f, 40f, 0f, 100, 100, 1f, 0);
                // The count says three, but the third record is cut short.
                wire.Receive(887, Bytes(3, one, two, new byte[20]));
                // Spawns are taken from a queue over frames, so frames run until it drains, up to
                // 10.
                for (int i = 0; i < 10 && !net.SpawnQueueDrained; i++) EngineHost.RunFrame();
                Assert.Equal(2, net.MobCount);
                Assert.Equal(new Vector3(10f, 0f, 20f), net.MobPosition(501).Value);
                Assert.True(net.TryGetMobStatus(501, out _, out int hp, out int maxHp));
                Assert.Equal((80, 100), (hp, maxHp));
                // A known id is updated in place.
                wire.Receive(887, Bytes(1, Bytes(501, 7001, 12, 11f, 0f, 21f, 90f, 0, 100, 1f, 0)));
                Assert.Equal(2, net.MobCount);
                Assert.Equal(new Vector3(11f, 0f, 21f), net.MobPosition(501).Value);
            }
            finally { UnityEngine.Object.DestroyImmediate(root); }
        }

        [Fact]
        public void ALateSourceAnswerForTheViewedItemIsDrawnInTheViewedColumnNotTheWornOne()
        {
            using var wire = new ChatWire();
            var root = new GameObject("World");
            WorldNet.Attach(root.transform, null, 20f);
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            try
            {
                // An item info window under a bare canvas.
                var info = RanAtlasWindow.Create<RanItemInfoWindow>(canvas.transform);
                // A Wayfarer Cloak viewed against a worn Plain Smock, both upper pieces.
                info.Display(new GameSession.OwnedItem(3, 232, 0, 1), false, -1, false, new GameSession.OwnedItem(-1, 207, 0, 1));
                // 9977: mid, sid, then one drop row (mob, map) and no shop rows.
                wire.Receive(9977, Bytes(232, 0, new byte[] { 1 }, "Crow", "Field", new byte[] { 0 }));
                // Finds the child with that name, including inactive ones, and joins the text of
                // every Text under it.
                string Column(string name) => string.Join("\n", Array.ConvertAll(Array.Find(info.GetComponentsInChildren<Transform>(true),
                    t => t.name == name).GetComponentsInChildren<UnityEngine.UI.Text>(true), t => t.text));
                Assert.Contains("Crow", Column("Viewed"));
                // The drop row must not land in the worn item's column.
                Assert.DoesNotContain("Crow", Column("Worn"));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(canvas);
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        [Fact]
        public void APlayerSpawnReadsItsNameByTheLengthBeforeItAndAMoveSendsThePlayerOn()
        {
            using var wire = new ChatWire();
            var root = new GameObject("World");
            WorldNet.Attach(root.transform, null, 20f);
            var players = new GameObject("RemotePlayers").AddComponent<RemotePlayerManager>();
            try
            {
                byte[] name = Encoding.UTF8.GetBytes("Mira");
                // Here the name is an int length followed by raw bytes, not the u16-prefixed
                // string Bytes writes; the asserts read back id 9301, level 35 and position
                // (100,0,200).
                byte[] spawn = Bytes(9301, 2, 0, 77, 1, 2, 3, 4, 35, 48, 100f, 0f, 200f, 0f, 500, 600, 40, name.Length, name);
                wire.Receive(9114, spawn);
                RemotePlayer p = players.GetPlayer(9301);
                Assert.NotNull(p);
                Assert.Equal("Mira", p.DisplayName);
                Assert.Equal(35, p.Level);
                Assert.Equal(new Vector3(100f, 0f, 200f), p.transform.position);
                // A move for 9301 toward x = 130.
                wire.Receive(413, Bytes(9301, 130f, 0f, 200f, 48f, new byte[] { 1 }));
                Vector3 before = p.transform.position;
                // After 20 short frames the player has moved toward the target and not gone past
                // it.
                for (int i = 0; i < 20; i++) { Thread.Sleep(5); EngineHost.RunFrame(); }
                Assert.True(p.transform.position.x > before.x && p.transform.position.x <= 130f);
                // A move for someone not spawned changes nothing and throws nothing.
                wire.Receive(413, Bytes(9999, 1f, 2f, 3f));
                Assert.Null(players.GetPlayer(9999));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(players.gameObject);
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        [Fact]
        public void AClubBattleBoardFillsTheBoardOfTheWarWithThatEnemyClub()
        {
            using var wire = new ChatWire();
            var root = new GameObject("World");
            WorldNet.Attach(root.transform, null, 20f);
            try
            {
                // 9891: a field the client skips, the enemy club, the row count, then name, score and "me" per row.
                byte[] board = Bytes(0, 7702, new byte[] { 2 }, "Ana", 5, new byte[] { 0 }, "Bo", 3, new byte[] { 1 });
                wire.Receive(9891, board);
                // The war is found by enemy club id in the static war list.
                var war = RanClubBattleClient.Wars.Find(w => w.Club == 7702);
                Assert.NotNull(war);
                Assert.Equal(new[] { ("Ana", 5, false), ("Bo", 3, true) }, war.Board);
            }
            finally
            {
                // OnWorldAttached runs after the test whatever its outcome, before the world root
                // is destroyed.
                RanClubBattleClient.OnWorldAttached();
                UnityEngine.Object.DestroyImmediate(root);
            }
        }
    }
}
