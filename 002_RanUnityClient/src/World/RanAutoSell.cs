using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>The auto-sell loop: while the bot runs with auto-sell on and a
    /// pass card in the bag, a nearly full bag sends the sellable rows to the
    /// server as one batch and waits for the answer.
    ///
    /// Every sale goes through <see cref="Sweep"/>, with <c>RanAutoSellRules</c>
    /// judging each row. The loop only fires when the bag is short of free
    /// cells, never on a plain timer. The Sell button calls Sweep directly.</summary>
    public sealed class RanAutoSell : MonoBehaviour
    {
        /// <summary>
        /// Measured from each send, so batches start at least 8 s apart even when the answer comes
        /// back at once.
        /// </summary>
        const float SweepCooldown = 8f;  // floor between batches
        const float BatchTimeout = 15f;  // if the answer never lands, give up our own wait
        readonly List<GameSession.OwnedItem> pending = new List<GameSession.OwnedItem>();

        public static RanAutoSell Instance { get; private set; }

        /// <summary>True while a batch is waiting for the server's answer.</summary>
        public bool Running => awaitingAnswer;

        Transform player;
        WorldNet net;
        RanAutoBot bot;
        float nextSweep;
        float sentAt;
        bool awaitingAnswer;
        // WorldNet.Instance may not exist yet when this is attached, so this
        // subscribes lazily from Update rather than in Attach.
        WorldNet listeningTo;

        public static RanAutoSell Attach(Transform worldRoot, Transform player, RanAutoBot bot, WorldNet net)
        {
            // the last one attached is the live one
            var go = new GameObject("AutoSell");
            go.transform.SetParent(worldRoot, false);
            var a = go.AddComponent<RanAutoSell>();
            a.player = player;
            a.bot = bot;
            a.net = net;
            Instance = a;
            return a;
        }

        void Listen()
        {
            var n = WorldNet.Instance;
            // Same listener as before: nothing to move.
            if (ReferenceEquals(n, listeningTo)) return;
            // Unhook from the old instance before taking the new one, or its events would still
            // reach these handlers.
            if (listeningTo != null)
            {
                listeningTo.AutoSellFbReceived -= OnAutoSellFb;
                listeningTo.RebuyListReceived -= OnRebuyList;
                listeningTo.RebuyFbReceived -= OnRebuyFb;
            }
            listeningTo = n;
            if (listeningTo != null)
            {
                listeningTo.AutoSellFbReceived += OnAutoSellFb;
                listeningTo.RebuyListReceived += OnRebuyList;
                listeningTo.RebuyFbReceived += OnRebuyFb;
            }
        }

        // a disabled copy must not keep answering the listener's events
        void OnDisable()
        {
            // Clearing listeningTo makes the next Listen after re-enabling subscribe again,
            // because Listen only acts when the instance differs.
            if (listeningTo == null) return;
            listeningTo.AutoSellFbReceived -= OnAutoSellFb;
            listeningTo.RebuyListReceived -= OnRebuyList;
            listeningTo.RebuyFbReceived -= OnRebuyFb;
            listeningTo = null;
        }

        void OnDestroy()
        {
            // A later Attach may already have replaced Instance, and that newer copy must stay
            // reachable.
            if (Instance == this) Instance = null;
        }

        /// <summary>Tells the server whether the bot runs. Starting begins a
        /// fresh sale history; stopping drops any batch still waiting for an
        /// answer.</summary>
        public static void SetBotRunning(bool running)
        {
            // With no WorldNet the server is not told, but a start still clears the history.
            WorldNet.Instance?.SendAutoSellBotState(running);
            if (running) RanAutoSellHistory.BeginRun();
            else Instance?.CancelPending();
        }

        void CancelPending()
        {
            // An answer that lands after this finds pending empty, so it logs no rows, though it
            // still shows the sold count and earnings.
            pending.Clear();
            awaitingAnswer = false;
        }

        public static List<GameSession.OwnedItem> Candidates()
        {
            var list = new List<GameSession.OwnedItem>();
            var bag = GameSession.Bag;
            // No bag yet gives an empty list, never null.
            if (bag == null) return list;
            var settings = RanBotSettings.AutoSellSettings();
            for (int i = 0; i < bag.Count; i++)
            {
                var d = RanItemTable.Get(bag[i].MainId, bag[i].SubId);
                if (RanAutoSellRules.ShouldSell(bag[i], d, settings, out _))
                    list.Add(bag[i]);
            }
            return list;
        }

        /// <summary>
        /// Counts only unworn rows (Slot &lt; 0) holding at least one item. Example: UsableCells 40
        /// with 38 such rows gives 2; more rows than cells clamps to 0.
        /// </summary>
        public static int FreeCells()
        {
            var bag = GameSession.Bag;
            int used = 0;
            if (bag != null)
                for (int i = 0; i < bag.Count; i++)
                    if (bag[i].Slot < 0 && bag[i].Count > 0) used++;
            // usable capacity, so the watcher sweeps when the bag is actually about to fill
            return Mathf.Max(0, GameSession.UsableCells - used);
        }

        void Update()
        {
            // Does nothing until Attach has supplied both.
            if (player == null || net == null) return;
            Listen(); // before the first Sweep can fire
            if (awaitingAnswer)
            {
                if (Time.time - sentAt > BatchTimeout)
                {
                    CancelPending();
                    Notice(Tr.T("ขายอัตโนมัติ: ไม่ได้รับคำตอบจากเซิร์ฟเวอร์"));
                }
                // No new batch while one is outstanding, so two batches never overlap.
                return;
            }
            if (ShouldSweep()) Sweep(manual: false);
        }

        /// <summary>The loop's whole gate, in one place: the switches, the
        /// pass, and that the bag genuinely needs the room.</summary>
        bool ShouldSweep()
        {
            if (!RanBotSettings.Running || !RanBotSettings.AutoSell) return false;
            if (!RanAutoSellPass.Active) return false;
            if (GameSession.IsDown) return false;
            if (RanAtlasWindow.AnyOpen) return false;
            // The cheap checks come first; Candidates, which walks the whole bag, runs only once
            // everything else passes.
            if (Time.time < nextSweep) return false;
            // Fires at or below the threshold. Example: with a setting of 3, a bag with 3 free
            // cells sweeps and one with 4 does not.
            if (FreeCells() > RanBotSettings.AutoSellFreeCells) return false;
            return Candidates().Count > 0;
        }

        /// <summary>Manual and automatic both land here.</summary>
        public void Sweep(bool manual)
        {
            if (awaitingAnswer) return;
            var rows = Candidates();
            if (rows.Count == 0)
            {
                if (manual) Notice(Tr.T("ขายอัตโนมัติ: ไม่มีของที่เข้าเงื่อนไขให้ขาย"));
                // An empty check still starts the cooldown, which also holds off the automatic
                // loop for 8 s.
                nextSweep = Time.time + SweepCooldown;
                return;
            }
            SendBatch(rows);
        }

        public void SendBatch(List<GameSession.OwnedItem> rows)
        {
            // Without a WorldNet the batch is dropped, and no wait or cooldown starts.
            if (rows == null || rows.Count == 0 || net == null) return;
            pending.Clear();
            // A separate copy, so the answer is matched against exactly what was sent even if the
            // caller reuses its list.
            pending.AddRange(rows);
            net.SendAutoSellRemote(rows);
            awaitingAnswer = true;
            sentAt = Time.time;
            nextSweep = Time.time + SweepCooldown;
        }

        void OnAutoSellFb(int fb, int sold, long earned)
        {
            // Any answer ends the wait, a refusal as well as a success.
            awaitingAnswer = false;
            if (fb != 0)
            {
                pending.Clear();
                Notice(RefusalWord(fb));
                return;
            }
            // logged with the reason they went
            var settings = RanBotSettings.AutoSellSettings();
            for (int i = 0; i < pending.Count; i++)
            {
                var item = pending[i];
                var def = RanItemTable.Get(item.MainId, item.SubId);
                // A row whose definition is gone was still sold but is left out of the history.
                if (def == null) continue;
                // Price per row comes from the table. Example: SellPrice 250 times Count 4 is
                // 1000. The total shown below is the server's earned figure, which may differ from
                // the sum.
                long price = def.SellPrice * item.Count;
                // Run again only to get the reason. The true/false result is ignored, and the
                // reason follows the settings as they are now.
                RanAutoSellRules.ShouldSell(item, def, settings, out var why);
                RanAutoSellHistory.Add(item, RanItemCustom.GradedName(def, item), price, why);
            }
            pending.Clear();
            var line = Tr.F("ขายอัตโนมัติ: ขาย {0} ชิ้น ได้ {1:N0} (ดูรายการ/ซื้อคืนได้ที่ประวัติการขาย)", sold, earned);
            Notice(line);
            RanHudMobile.Instance?.AddChatLine($"<color=#{RanChatColor.HexOf(RanChatType.No)}>{line}</color>", RanChatType.No);
        }

        static string RefusalWord(int fb)
        {
            switch (fb)
            {
                case 1: return Tr.T("ขายอัตโนมัติ: ต้องมีบัตรบอทขายออโต้ในกระเป๋า (ไม่มีบัตรหรือบัตรหมดอายุ)");
                case 2: return Tr.T("ขายอัตโนมัติ: เร็วเกินไป รออีกครู่");
                case 3: return Tr.T("ขายอัตโนมัติ: ต้องเปิดบอทก่อน");
                case 4: return Tr.T("ขายอัตโนมัติ: ขายได้เฉพาะของที่ได้จากการล่าในรอบบอทนี้");
                case 5: return Tr.T("ขายอัตโนมัติ: ของไม่อยู่ในกระเป๋าแล้ว");
                case 6: return Tr.T("ขายอัตโนมัติ: มีของที่ขายไม่ได้อยู่ในรายการ");
                case 7: return Tr.T("ขายอัตโนมัติ: มีของราคา 0 อยู่ในรายการ");
                default: return Tr.T("ขายอัตโนมัติ: เซิร์ฟเวอร์ปฏิเสธรายการนี้");
            }
        }

        // the server's buyback list decides which sold rows can still be bought back
        void OnRebuyList(bool supplies, List<WorldNet.RebuyItem> items) =>
            RanAutoSellHistory.ReconcileWithRebuyList(items);

        void OnRebuyFb(int fb, long guid)
        {
            // 5: the buyback went through
            if (fb == 5) RanAutoSellHistory.MarkBoughtBack(guid);
        }

        public void Cancel() { CancelPending(); }

        static void Notice(string line)
        {
            // With no HUD the line goes to the Unity log.
            var hud = RanHudMobile.Instance;
            if (hud != null) hud.ShowNotice(line);
            else Debug.Log("[auto-sell] " + line);
        }
    }
}
