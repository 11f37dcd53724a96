using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The auto-hunt bot the bot windows drive. While <see cref="RanBotSettings.Running"/> it
    /// drinks the chosen potions at their thresholds, revives and heals the party and keeps its
    /// buffs up, picks the monsters it may attack (by name, within its range of the character,
    /// the whole map, or the quest walker's hunting ground) and fights them through the combat
    /// controller with the attack skills of its slots in turn, and gathers the drops around it
    /// when nothing is left to fight.
    /// </summary>
    public sealed class RanAutoBot : MonoBehaviour
    {
        const float ThinkGap = 0.25f;
        const float DrinkGap = 0.3f;
        const float CastGap = 0.5f;
        const float AttackerMemory = 8f;

        public static RanAutoBot Instance { get; private set; }

        /// <summary>Hunting only the quest walker's monsters round its spot.</summary>
        public bool QuestHunting { get; private set; }
        /// <summary>When the quest hunt last had a monster to fight.</summary>
        public float LastQuestTargetTime { get; private set; }

        static float playerActedAt = -999f;
        static int attacker;
        static float attackedAt = -999f;

        Transform player;
        CombatController combat;
        WorldNet net;
        PlayerMovement movement;
        readonly HashSet<int> questCrows = new HashSet<int>();
        Vector3 questSpot;
        float questLeash;
        readonly List<WorldNet.MobListEntry> near = new List<WorldNet.MobListEntry>();
        readonly float[] nextDrink = new float[3];
        readonly Dictionary<int, float> drugUsedAt = new Dictionary<int, float>();
        readonly HashSet<int> refusedDrops = new HashSet<int>();
        float nextThink, nextCast;
        int skillTurn;
        bool engaged;

        /// <summary>The world's bot, with the parts that work through it: the quest walker, the
        /// auto-sell and the war potion.</summary>
        public static RanAutoBot Attach(Transform worldRoot, Transform player, CombatController combat, WorldNet net)
        {
            var go = new GameObject("AutoBot");
            go.transform.SetParent(worldRoot, false);
            var bot = go.AddComponent<RanAutoBot>();
            bot.player = player;
            bot.combat = combat;
            bot.net = net;
            bot.movement = player != null ? player.GetComponent<PlayerMovement>() : null;
            Instance = bot;
            RanBotSettings.Sync();
            RanQuestNavigator.Attach(worldRoot, player, bot, net);
            RanAutoSell.Attach(worldRoot, player, bot, net);
            RanWarPotion.Attach(worldRoot);
            return bot;
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Begin()
        {
            nextThink = 0f;
            skillTurn = 0;
            refusedDrops.Clear();
            RanAutoSell.SetBotRunning(true);
        }

        public void Stop()
        {
            if (QuestHunting) EndQuestHunt();
            else ReleaseTarget();
            RanAutoSell.SetBotRunning(false);
        }

        /// <summary>Lets go of the fight: no more swings and no chase.</summary>
        public void ReleaseTarget()
        {
            if (combat != null) combat.BreakOff();
        }

        /// <summary>Hunt only these monsters, within <paramref name="leash"/> of the spot.</summary>
        public void BeginQuestHunt(ICollection<int> crows, Vector3 spot, float leash)
        {
            questCrows.Clear();
            if (crows != null) foreach (int c in crows) questCrows.Add(c);
            questSpot = spot;
            questLeash = leash;
            QuestHunting = true;
            LastQuestTargetTime = Time.time;
            ReleaseTarget();
        }

        public void EndQuestHunt()
        {
            QuestHunting = false;
            questCrows.Clear();
            ReleaseTarget();
        }

        /// <summary>The player moved or cast by hand: with "player first" the bot waits.</summary>
        public static void NotePlayerAction() { playerActedAt = Time.time; }

        /// <summary>A monster hit the character: it is fought first while the bot remembers it.</summary>
        public static void NoteAttackedBy(int gaeaId)
        {
            attacker = gaeaId;
            attackedAt = Time.time;
        }

        /// <summary>An item the player keeps on the action bar's item slots, to use by hand.</summary>
        public static bool KeepForManual(GameSession.OwnedItem owned, RanItemTable.Item item)
        {
            for (int i = 0; i < RanItemQuickSlots.SlotCount; i++)
            {
                var (mid, sid) = RanItemQuickSlots.Get(i);
                if ((mid != 0 || sid != 0) && mid == owned.MainId && sid == owned.SubId) return true;
            }
            return false;
        }

        void Update()
        {
            if (!RanBotSettings.Running || player == null || combat == null) return;
            if (net == null) net = WorldNet.Instance;
            if (net == null || GameSession.IsDown || Time.time < nextThink) return;
            nextThink = Time.time + ThinkGap;

            Drink();
            if (RanBotSettings.PlayerFirst && (Time.time - playerActedAt < RanBotSettings.PlayerHoldSeconds
                                               || (movement != null && movement.IsPlayerMoving))) return;

            var effects = RanSkillEffects.Instance;
            bool canCast = effects != null && (!effects.IsCasting || effects.CanChainSkill) && Time.time >= nextCast;
            // "Party first": revive and heal come before buffs and the fight; otherwise the party
            // is seen to when there is nothing to fight.
            if (canCast && RanBotSettings.PartyFirst && HelpParty(effects)) return;
            if (canCast && RenewBuffs(effects)) return;

            int target = PickTarget();
            if (target == 0)
            {
                // After a kill the fight picks the nearest monster on its own, which may be one the
                // bot leaves alone: the bot's own fight ends here.
                if (engaged) { engaged = false; ReleaseTarget(); }
                if (canCast && !RanBotSettings.PartyFirst && HelpParty(effects)) return;
                Idle();
                return;
            }
            if (QuestHunting) LastQuestTargetTime = Time.time;
            engaged = true;
            if (combat.TargetIsPlayer || combat.TargetGaeaId != target) combat.SelectTarget(target);
            if (canCast && CastAttackSkill(effects, target)) return;
            combat.OnAttackButton();
        }

        // ---------------- targets ----------------

        /// <summary>The fight goes on with the current target while it is allowed; else the
        /// monster that hit last, else the nearest allowed one.</summary>
        int PickTarget()
        {
            float range = QuestHunting || RanBotSettings.WholeMap ? float.MaxValue : RanBotSettings.Range;
            net.CollectAliveMobsSorted(player.position, range, false, near, false);
            int held = combat.TargetIsPlayer ? 0 : combat.TargetGaeaId;
            int hitter = Time.time - attackedAt < AttackerMemory ? attacker : 0;
            int nearest = 0, found = 0;
            foreach (var m in near)
            {
                if (!Allowed(m)) continue;
                if (m.GaeaId == held) return held;
                if (m.GaeaId == hitter) found = hitter;
                if (nearest == 0) nearest = m.GaeaId;
            }
            return found != 0 ? found : nearest;
        }

        bool Allowed(WorldNet.MobListEntry m)
        {
            if (!RanBotSettings.MayAttack(m.Name)) return false;
            Vector3? at = net.MobPosition(m.GaeaId);
            if (at == null) return false;
            if (QuestHunting && (!questCrows.Contains(m.CrowId) || Flat(at.Value - questSpot) > questLeash)) return false;
            // "Stand still": only what is already in reach.
            return !RanBotSettings.StandStill || Flat(at.Value - player.position) <= combat.ReachTo(m.GaeaId);
        }

        /// <summary>Nothing to fight: drops first, then back toward the quest spot.</summary>
        void Idle()
        {
            if (RanBotSettings.AutoPickup && Gather()) return;
            if (QuestHunting && !RanBotSettings.StandStill && movement != null && !movement.HasDestination
                && Flat(player.position - questSpot) > questLeash * 0.5f)
                movement.MoveTo(questSpot, questLeash * 0.25f);
        }

        bool Gather()
        {
            var drops = RanGroundDrops.Instance;
            if (drops == null) return false;
            float range = RanBotSettings.WholeMap ? float.MaxValue : RanBotSettings.Range;
            int id = drops.NearestDrop(player.position, range, out Vector3 at);
            if (id == 0 || refusedDrops.Contains(id)) return false;
            if (Flat(at - player.position) <= RanPickup.SearchRange)
            {
                if (!RanPickup.PickUpNearest()) refusedDrops.Add(id);
                return true;
            }
            if (RanBotSettings.StandStill || movement == null) return false;
            movement.MoveTo(at, RanPickup.SearchRange * 0.5f);
            return true;
        }

        // ---------------- skills ----------------

        /// <summary>Revive a fallen party member, else heal whoever is under the threshold
        /// (the character too, with "heal self"). True when a cast went out.</summary>
        bool HelpParty(RanSkillEffects effects)
        {
            if (RanBotSettings.AutoRevive)
            {
                var revive = RanSkillTable.Get(RanBotSettings.ReviveMid, RanBotSettings.ReviveSid);
                int corpse = revive != null ? combat.NearestPartyCorpse(RanBotSettings.WholeMap ? float.MaxValue : RanBotSettings.Range) : 0;
                if (corpse != 0 && Cast(effects, revive, corpse, true)) return true;
            }
            var heal = RanSkillTable.Get(RanBotSettings.HealMid, RanBotSettings.HealSid);
            if (heal == null) return false;
            if (RanBotSettings.HealSelf && AtOrUnder(GameSession.Hp, GameSession.MaxHp, RanBotSettings.HealPercent)
                && Cast(effects, heal, GameSession.ChaNum, true)) return true;
            foreach (var m in RanPartyClient.Members)
                if (m.ChaNum != GameSession.ChaNum && !m.Offline && m.IsSameMap && m.Hp > 0
                    && AtOrUnder(m.Hp, m.MaxHp, RanBotSettings.HealPercent) && Cast(effects, heal, m.ChaNum, true)) return true;
            return false;
        }

        /// <summary>Casts a buff of the slots whose effect is not on the character.</summary>
        bool RenewBuffs(RanSkillEffects effects)
        {
            if (!RanBotSettings.AutoBuff) return false;
            foreach (var (mid, sid) in RanBotSettings.Buffs)
            {
                var buff = RanSkillTable.Get(mid, sid);
                if (buff != null && !Holds(mid, sid) && Cast(effects, buff, GameSession.ChaNum, true)) return true;
            }
            return false;
        }

        /// <summary>The next ready attack skill of the slots, in turn.</summary>
        bool CastAttackSkill(RanSkillEffects effects, int target)
        {
            var slots = RanBotSettings.Skills;
            for (int k = 0; k < slots.Length; k++)
            {
                int i = (skillTurn + k) % slots.Length;
                var skill = RanSkillTable.Get(slots[i].Mid, slots[i].Sid);
                if (skill == null || !Cast(effects, skill, target, false)) continue;
                skillTurn = i + 1;
                return true;
            }
            return false;
        }

        /// <summary>Casts a learned, ready skill the hands allow; out of its range the combat
        /// controller closes in first and casts on arrival.</summary>
        bool Cast(RanSkillEffects effects, RanSkillTable.Skill skill, int target, bool isPlayer)
        {
            int level = GameSession.SkillLevel(skill.MainId, skill.SubId);
            if (level <= 0 || RanSkillCooldowns.Remaining(skill.MainId, skill.SubId) > 0f) return false;
            var check = RanSkillCheck.HandsAndCost(skill, level);
            if (check != RanSkillCheck.Result.Ok && check != RanSkillCheck.Result.NotSp) return false;
            nextCast = Time.time + CastGap;
            bool self = isPlayer && target == GameSession.ChaNum;
            Vector3? at = self ? player.position : isPlayer ? PlayerAt(target) : net.MobPosition(target);
            if (!self && at != null && Flat(at.Value - player.position) > skill.TarRange)
            {
                combat.ReserveSkill(target, skill.TarRange, () => effects.BeginCast(skill, level, target, isPlayer), isPlayer);
                return true;
            }
            return effects.BeginCast(skill, level, target, isPlayer);
        }

        static Vector3? PlayerAt(int chaNum)
        {
            var rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(chaNum) : null;
            return rp != null ? rp.transform.position : (Vector3?)null;
        }

        static bool Holds(int mid, int sid)
        {
            foreach (var f in RanBuffClient.Facts)
                if (f.IsSet && f.MainId == mid && f.SubId == sid && (f.Infinite || f.AgeLeft > 0f)) return true;
            return false;
        }

        // ---------------- potions ----------------

        void Drink()
        {
            if (!Bar(0, GameSession.Hp, GameSession.MaxHp, RanBotSettings.HpPercent, RanBotSettings.HpItemMid, RanBotSettings.HpItemSid)
                && !Bar(1, GameSession.Mp, GameSession.MaxMp, RanBotSettings.MpPercent, RanBotSettings.MpItemMid, RanBotSettings.MpItemSid))
                Bar(2, GameSession.Sp, GameSession.MaxSp, RanBotSettings.SpPercent, RanBotSettings.SpItemMid, RanBotSettings.SpItemSid);
        }

        /// <summary>At or under the threshold, drinks the chosen item, or with none chosen the
        /// first potion of the bag for that bar that is not kept for the player's hand.</summary>
        bool Bar(int bar, int now, int max, int percent, int wantMid, int wantSid)
        {
            if (percent <= 0 || !AtOrUnder(now, max, percent) || Time.time < nextDrink[bar]) return false;
            nextDrink[bar] = Time.time + DrinkGap;
            bool chosen = wantMid != 0 || wantSid != 0;
            RanItemTable.Item pick = null;
            foreach (var owned in GameSession.Bag)
            {
                var it = RanItemTable.Get(owned.MainId, owned.SubId);
                if (it == null || !it.IsDrug || it.IsPetFood) continue;
                if (chosen ? owned.MainId != wantMid || owned.SubId != wantSid
                           : !(bar == 0 ? it.RestoresHp : bar == 1 ? it.RestoresMp : it.RestoresSp) || KeepForManual(owned, it)) continue;
                int key = (it.MainId << 16) | (it.SubId & 0xFFFF);
                if (it.CoolTime > 0 && drugUsedAt.TryGetValue(key, out float t) && Time.time < t + it.CoolTime) continue;
                pick = it;
                break;
            }
            if (pick == null || RanConsumables.DrugBlockedReason(pick, bar == 0) != null) return false;
            if (pick.CoolTime > 0) drugUsedAt[(pick.MainId << 16) | (pick.SubId & 0xFFFF)] = Time.time;
            net.SendUseItem(pick.MainId, pick.SubId, 0L);
            return true;
        }

        /// <summary>now/max at or under the percentage: 60 of 100 at 60 % is.</summary>
        static bool AtOrUnder(int now, int max, int percent) => max > 0 && now * 100L <= (long)max * percent;

        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    }
}
