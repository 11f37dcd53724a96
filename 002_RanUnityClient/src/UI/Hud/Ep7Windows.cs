/*
 * Previews any of twelve EP7 sample panels by index and supplies the captions for EP7 confirm
 * buttons. Show always hides every open Ep7Window under the canvas first. Indices 0 to 6 go to the
 * personal lock window's sample, with n passed through as the variant. Indices 7 to 11 each open
 * one other window's sample. Any other index leaves everything hidden. Ep7YesNo looks up the
 * MODAL_BUTTON game word by position and falls back to a translated default when the lookup
 * returns null.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // แผง EP7 ทั้ง 12 แบบ สำหรับเปิดดูเป็นตัวอย่าง
    public static class Ep7WindowsShot
    {
        /// <summary>
        /// The order matches Show's routing. The first seven entries are lock variants 0 to 6, then
        /// chaos machine is 7 and reborn is 11.
        /// </summary>
        public static readonly string[] Names =
        {
            "ep7_lock_info", "ep7_lock_create", "ep7_lock_input", "ep7_lock_change",
            "ep7_lock_reset", "ep7_lock_recover", "ep7_lock_recover_result",
            "ep7_chaos_machine", "ep7_contribution_shop", "ep7_box_specific",
            "ep7_random_option_rebuild", "ep7_reborn",
        };

        public static int Count => Names.Length;

        // เปิดแผงตัวอย่างลำดับ n (ซ่อนทุกแผงก่อนเสมอ)
        public static void Show(Transform canvas, int n)
        {
            HideAll(canvas);
            if (n >= 0 && n < 7) Ep7PersonalLockWindow.ShowSample(canvas, n); // กว้าง 7 แบบ (0-6)
            else
                switch (n)
                {
                    case 7: Ep7ChaosMachineWindow.ShowSample(canvas); break;
                    case 8: Ep7ContributionShopWindow.ShowSample(canvas); break;
                    case 9: Ep7BoxSpecificWindow.ShowSample(canvas); break;
                    case 10: Ep7RandomOptionRebuildWindow.ShowSample(canvas); break;
                    case 11: Ep7RebornWindow.ShowSample(canvas); break;
                }
        }

        public static void HideAll(Transform canvas)
        {
            if (canvas == null) return;
            // Passing true includes inactive objects, so windows under disabled parents are still
            // found. Only windows reporting IsOpen are hidden.
            foreach (var w in canvas.GetComponentsInChildren<Ep7Window>(true))
                if (w.IsOpen) w.Hide();
        }
    }

    // ข้อความปุ่มยืนยันของ EP7: ใช้คำเกม MODAL_BUTTON ก่อน ถ้าไม่มีใช้คำแปลสำรอง
    public static class Ep7YesNo
    {
        /// <summary>
        /// Positions 0 to 3 of MODAL_BUTTON are read as Ok, Cancel, Yes and No.
        /// </summary>
        public static string Ok => Word(0) ?? Tr.T("ตกลง");
        public static string Cancel => Word(1) ?? Tr.T("ยกเลิก");
        public static string Yes => Word(2) ?? Tr.T("ใช่");
        public static string No => Word(3) ?? Tr.T("ไม่");
        private static string Word(int index) { return RanGameWord.GetOrNull("MODAL_BUTTON", index); }
    }
}
