/*
 * Keeps a snapshot of the auto-bot and the player's own market stall across a reconnect, and puts
 * both back once the same character is in a settled world again. Capture arms the snapshot once,
 * stopping the bot and clearing local stall state. OnBackInWorld starts the Restore coroutine on a
 * hidden persistent Host, and Forget drops the snapshot. Restore waits for the world, disarms, and
 * restarts the bot. It then either finds the stall still open or re-registers the remaining items,
 * reopening the stall when a time-limited license is in the bag.
 */
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Network
{
    public static class RanSessionRestore
    {
        private const float WorldReadyTimeout = 30f;
        private const float StallResumeGrace = 6f;

        /// <summary>
        /// armed makes Capture one-shot. It stays set across repeated drops until Restore or Forget
        /// clears it, so the first snapshot is the one kept.
        /// </summary>
        private static bool armed;
        private static int chaNum;
        private static bool botWasRunning;
        private static bool stallWasOpen;
        private static bool stallWasPremium;
        private static Host host;
        private static string stallTitle = string.Empty;
        /// <summary>
        /// Guid, price and count of each unsold stall item, in listing order.
        /// </summary>
        private static readonly List<(long Guid, long Price, int Number)> stallRows =
            new List<(long Guid, long Price, int Number)>();

        public static void Capture()
        {
            // A second drop before the restore finishes keeps the snapshot taken at the first
            // drop.
            if (armed) return;
            armed = true;
            chaNum = GameSession.ChaNum;
            botWasRunning = RanBotSettings.Running;
            // The bot is stopped and the HUD's auto indicator repainted here. RestoreBot starts it
            // again later.
            if (botWasRunning)
            {
                RanBotSettings.Running = false;
                RanAutoBot.Instance?.Stop();
                RanHudMobile.Instance?.PaintAuto();
            }

            stallWasOpen = RanMarketClient.MyStallOpen;
            stallWasPremium = RanMarketClient.MyStallOffline;
            stallTitle = RanMarketClient.MyTitle;
            stallRows.Clear();
            if (stallWasOpen)
            {
                foreach (RanMarketClient.SaleSlot s in RanMarketClient.MySlots)
                {
                    // Null slots, sold slots and slots whose item Guid is 0 are not recorded.
                    if (s == null || s.Sold || s.Item.Guid == 0) continue;
                    stallRows.Add((s.Item.Guid, s.Price, s.Number));
                }
            }
            // Local stall state is cleared whether or not a stall was open.
            RanMarketClient.ForgetMyStall();

            Debug.LogWarning($"[Reconnect] จดสถานะก่อนหลุด: บอท={botWasRunning} "
                           + $"ร้าน={stallWasOpen} (พรีเมียม={stallWasPremium}, {stallRows.Count} ชิ้น)");
        }

        public static void Forget()
        {
            armed = false;
            stallRows.Clear();
        }

        public static void OnBackInWorld()
        {
            if (!armed) return;
            // A different character discards the snapshot for good. For the same character armed
            // stays set until Restore has waited for the world, so a drop before then keeps it.
            if (GameSession.ChaNum != chaNum) { armed = false; return; }

            // A static class can't run coroutines, so a hidden DontDestroyOnLoad MonoBehaviour is
            // created once and reused.
            if (host == null)
            {
                var go = new GameObject("SessionRestore");
                Object.DontDestroyOnLoad(go);
                host = go.AddComponent<Host>();
            }
            host.Run(Restore());
        }

        private static IEnumerator Restore()
        {
            // After 30 s the restore goes ahead even if WorldReady never became true.
            float until = Time.unscaledTime + WorldReadyTimeout;
            while (Time.unscaledTime < until && !WorldReady())
                yield return null;
            // A drop while waiting leaves the snapshot armed for the next return to the world.
            if (!armed || RanReconnect.Active) yield break;
            armed = false;

            // One extra frame passes between disarming and the first restore step.
            yield return null;

            RestoreBot();
            yield return RestoreStall();
        }

        /// <summary>
        /// Ready means WorldNet exists with at least one mob and a drained spawn queue, and the
        /// mobile HUD is present.
        /// </summary>
        private static bool WorldReady()
        {
            WorldNet w = WorldNet.Instance;
            return w != null
                && w.MobCount > 0
                && w.SpawnQueueDrained
                && RanHudMobile.Instance != null;
        }

        private static void RestoreBot()
        {
            // Only restarts a bot that was running at Capture, and only if the new world has a
            // RanAutoBot.
            if (!botWasRunning) return;
            if (RanAutoBot.Instance == null)
            {
                Debug.LogWarning("[Reconnect] ไม่มี RanAutoBot ในโลกใหม่ - ไม่เปิดบอทต่อ");
                return;
            }
            RanBotSettings.Sync();
            RanBotSettings.Running = true;
            RanAutoBot.Instance.Begin();
            RanHudMobile.Instance?.PaintAuto();
            RanBotSettings.Touch();
            RanChatManager.PrintSystem(Tr.T("เปิดออโต้ต่อจากก่อนสายหลุดให้แล้ว"));
        }

        private static IEnumerator RestoreStall()
        {
            if (!stallWasOpen) yield break;

            // Waits up to 6 s for the stall to report as still open. If it does, nothing is
            // resent.
            float until = Time.unscaledTime + StallResumeGrace;
            while (Time.unscaledTime < until && !RanMarketClient.MyStallOpen)
                yield return null;

            if (RanMarketClient.MyStallOpen)
            {
                RanChatManager.PrintSystem(Tr.T("ร้านของคุณยังเปิดขายอยู่เหมือนเดิม"));
                yield break;
            }

            // Each recorded row whose item is still in the bag is re-registered, one per frame;
            // others are skipped. With three rows and one item gone, back ends at 2.
            int back = 0;
            foreach ((long guid, long price, int number) in stallRows)
            {
                if (!InBag(guid)) continue;
                RanMarketClient.SendRegItem(guid, price, number);
                back++;
                yield return null;
            }
            // The title is sent only when at least one item went back and a title was captured.
            if (back > 0 && !string.IsNullOrEmpty(stallTitle))
                RanMarketClient.SendTitle(0, stallTitle);

            long license = TimedLicenseGuid();
            // Reopening needs at least one re-registered item and a time-limited license in the
            // bag. Otherwise the player is told the stall closed, with the listings already set up
            // when back > 0.
            if (back > 0 && license != 0)
            {
                yield return null;
                RanMarketClient.SendOpen(license);
                RanChatManager.PrintSystem(Tr.F("เปิดร้าน \"{0}\" ต่อให้แล้วหลังต่อเน็ตใหม่", stallTitle));
                yield break;
            }

            RanChatManager.PrintSystem(back > 0
                ? Tr.T("ร้านปิดลงตอนสายหลุด (ใบอนุญาตแบบครั้งเดียวถูกใช้ไปแล้ว) "
                     + "ของทุกชิ้นยังอยู่ในกระเป๋า และตั้งรายการขายเดิมไว้ให้แล้ว กดเปิดร้านด้วยใบใหม่ได้เลย")
                : Tr.T("ร้านปิดลงตอนสายหลุด ของทุกชิ้นยังอยู่ในกระเป๋า"));
            RanHudMobile.Instance?.ShowNotice(Tr.T("ร้านปิดลงตอนสายหลุด"));
        }

        private static bool InBag(long guid)
        {
            foreach (GameSession.OwnedItem b in GameSession.Bag)
                if (b.Guid == guid) return true;
            return false;
        }

        /// <summary>
        /// Returns the Guid of the first bag item whose table entry is a time-limited
        /// private-market license. Returns 0 when no bag item qualifies.
        /// </summary>
        private static long TimedLicenseGuid()
        {
            foreach (GameSession.OwnedItem b in GameSession.Bag)
            {
                RanItemTable.Item def = RanItemTable.Get(b.MainId, b.SubId);
                if (def != null && def.IsPrivateMarketLicense && def.IsTimeLimit)
                    return b.Guid;
            }
            return 0;
        }

        private sealed class Host : MonoBehaviour
        {
            private Coroutine running;

            public void Run(IEnumerator routine)
            {
                // A new Run stops any restore still running, so only one coroutine works on the
                // snapshot at a time.
                if (running != null) StopCoroutine(running);
                running = StartCoroutine(routine);
            }
        }
    }
}
