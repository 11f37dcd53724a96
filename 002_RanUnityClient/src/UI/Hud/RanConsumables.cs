using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The three consumable slots on the action bar. Each takes what it was
    /// filled with; a slot with nothing chosen uses the lowest-grade recovery
    /// item in the bag for its stat.
    ///
    /// Only recovery items (HP/MP/SP) land here.
    /// </summary>
    public sealed class RanConsumables : MonoBehaviour
    {
        private RanHudMobile hud;

        // 20 is POTION_TYPE_COOL_TIME_RELEASE; a drug ban does not stop it.
        public const int DrugEffectRelease = 20;

        /// <summary>
        /// One entry per slot. The index is cast to Restores (0 HP, 1 MP, 2 SP). An empty entry has
        /// Count 0, which Press ignores.
        /// </summary>
        private readonly GameSession.OwnedItem[] bound = new GameSession.OwnedItem[3];

        /// <summary>
        /// The order must match the slot index, because Refresh casts the index straight to this
        /// enum.
        /// </summary>
        private enum Restores
        {
            Hp,
            Mp,
            Sp,
        }

        public static RanConsumables Attach(RanHudMobile hud)
        {
            RanConsumables c = hud.gameObject.AddComponent<RanConsumables>();
            c.hud = hud;
            hud.ItemPressed += c.Press;
            // These static events hold this component. OnDestroy must unsubscribe all three, or
            // they keep calling a destroyed object.
            GameSession.ItemsChanged += c.Refresh;
            RanItemQuickSlots.Changed += c.Refresh;
            c.Refresh();
            return c;
        }

        private void OnDestroy()
        {
            if (hud != null) { hud.ItemPressed -= Press; }
            GameSession.ItemsChanged -= Refresh;
            RanItemQuickSlots.Changed -= Refresh;
        }

        /// <summary>Re-reads the bag and re-dresses each slot.</summary>
        public void Refresh()
        {
            for (int s = 0; s < bound.Length; s++)
            {
                Restores kind = (Restores)s;

                // A pinned slot binds to ITS OWN item - never a same-family
                // stand-in, which let slots 2 and 3 both land on the same potion
                // and double the merged count.
                GameSession.OwnedItem best = default;
                RanItemTable.Item item = null;
                (int pinMain, int pinSub) = RanItemQuickSlots.Get(s);
                // (0, 0) means the slot has no pin.
                bool pinned = pinMain != 0 || pinSub != 0;
                if (pinned)
                {
                    foreach (GameSession.OwnedItem o in GameSession.Bag)
                    {
                        if (o.MainId != pinMain || o.SubId != pinSub) { continue; }
                        RanItemTable.Item found = RanItemTable.Get(o.MainId, o.SubId);
                        if (found != null)
                        {
                            best = o;
                            item = found;
                            break;
                        }
                    }
                    // If a pinned item is absent from the bag or the table, the slot falls through
                    // to the automatic choice for its stat.
                    if (item != null)
                    {
                        bound[s] = best;
                        Draw(s, item, best.Count);
                        continue;
                    }
                }

                foreach (GameSession.OwnedItem o in GameSession.Bag)
                {
                    RanItemTable.Item cand = RanItemTable.Get(o.MainId, o.SubId);
                    // Only drugs count, and pet food is excluded even when it is flagged as a
                    // drug.
                    if (cand == null || !cand.IsDrug || cand.IsPetFood)
                    { continue; }
                    if (!Feeds(cand, kind)) { continue; }
                    // Weaker is strict, so among equal candidates the first one in the bag keeps
                    // the slot.
                    if (item == null || Weaker(cand, item))
                    {
                        best = o;
                        item = cand;
                    }
                }

                if (item == null) { bound[s] = default; }
                else
                {
                    bound[s] = best;
                }
                Draw(s, item, item == null ? 0 : best.Count);
            }
        }

        /// <summary>True when the drug restores that stat.</summary>
        private static bool Feeds(RanItemTable.Item item, Restores kind)
        {
            return kind switch
            {
                Restores.Hp => item.RestoresHp,
                Restores.Mp => item.RestoresMp,
                Restores.Sp => item.RestoresSp,
                _ => false,
            };
        }

        private static bool Weaker(RanItemTable.Item a, RanItemTable.Item b)
        {
            // A flat (non-ratio) item always counts as weaker than a ratio one. Between two flat
            // items, a 100 cure beats a 300 cure.
            if (a.Ratio != b.Ratio) { return !a.Ratio; }
            return a.CureVolume < b.CureVolume;
        }

        private void Draw(int slot, RanItemTable.Item item, int count)
        {
            // A slot with no button is still bound but never drawn.
            if (slot >= hud.ItemButtons.Count) { return; }
            RanHudButton button = hud.ItemButtons[slot];
            if (item == null)
            {
                // Back to the empty frame it was built with.
                button.RestorePlaceholder();
                button.Interactable = false;
                button.DisabledReason = Tr.T("ไม่มียาชนิดนี้ในกระเป๋า");
                Ep1.Ep1CoolOverlay.Bind(button.Icon, -1, -1);
                hud.SetItemCount(slot, 0);
                return;
            }
            button.Interactable = true;
            button.DisabledReason = null;
            if (button.Icon != null && item.Icon != null)
            {
                button.Icon.sprite = item.Icon;
                button.Icon.color = Color.white;
                button.Icon.enabled = true;
                button.FillIcon(hasArt: true);
            }
            Ep1.Ep1CoolOverlay.Bind(button.Icon, item.MainId, item.SubId);
            hud.SetItemCount(slot, count);
        }

        /// <summary>
        /// Uses the item bound to <paramref name="slot"/>, unless a rule blocks it or
        /// the stats it restores are already full.
        /// </summary>
        private void Press(int slot)
        {
            if (slot < 0 || slot >= bound.Length) { return; }
            GameSession.OwnedItem it = bound[slot];
            // bound is a snapshot from the last Refresh. An emptied slot does nothing.
            if (it.Count <= 0) { return; }

            RanItemTable.Item item = RanItemTable.Get(it.MainId, it.SubId);
            if (item == null) { return; }
            string blocked = DrugBlockedReason(item);
            if (blocked != null) { RanHudMobile.Instance?.ShowNotice(blocked); return; }

            // There is room when any stat the item restores is below max. An HP+MP potion still
            // works at full HP with MP missing.
            if (!HasRoom(item))
            { RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMREGEN_CURE_FAIL")); return; }

            WorldNet net = WorldNet.Instance;
            // With no WorldNet instance, the press is dropped without a notice.
            if (net != null) { net.SendUseItem(it.MainId, it.SubId, it.Guid); }
        }

        private static bool HasRoom(RanItemTable.Item item)
        {
            return (item.RestoresHp && GameSession.Hp < GameSession.MaxHp)
                || (item.RestoresMp && GameSession.Mp < GameSession.MaxMp)
                || (item.RestoresSp && GameSession.Sp < GameSession.MaxSp);
        }

        /// <summary>
        /// Why <paramref name="item"/> cannot be used from the quick slots, or null.
        /// <paramref name="restoresHp"/> stands in for the item's HP flag when no
        /// item is resolved.
        /// </summary>
        public static string DrugBlockedReason(RanItemTable.Item item, bool restoresHp = false)
        {
            // Checks run in a fixed order: map, drug ban, battlefield, duel. Only the first reason
            // found is returned.
            if (RanMapCatalog.IsBlockDrugItem(GameSession.MapId,
                item != null ? item.TypeId : 2))
            {
                return item == null
                    ? Tr.T("ยาใช้ไม่ได้ในพื้นที่นี้")
                    : Tr.F("{0}: ไอเท็มนี้ใช้ไม่ได้ในพื้นที่นี้", item.Name);
            }

            // With no item, the drug ban always applies, since no DrugId can exempt it.
            if ((item == null || item.DrugId != DrugEffectRelease)
                && RanBuffClient.DrugBanSecondsLeft > 0f)
            {
                return Tr.F("ติดผลสกิลห้ามใช้ยา - ใช้น้ำยาไม่ได้อีก {0} วินาที",
                    Mathf.CeilToInt(RanBuffClient.DrugBanSecondsLeft));
            }

            // The battlefield blocks HP recovery only - SP/MP stay.
            if (RanCtfWarClient.InBattleField
                && (item != null ? item.RestoresHp : restoresHp))
            {
                return Tr.T("School War: ในสนามรบห้ามใช้ยาฟื้นฟูเลือด (ยาฟื้นฟูมานา/SP ยังใช้ได้)");
            }

            // A duel with no recovery allowance blocks every drug.
            if (RanPvpClient.DuelActive && RanPvpClient.DuelRecoverLimit == 0)
            { return Tr.T("โหมดดวล ไม่สามารถใช้ยาได้"); }
            return null;
        }
    }
}
