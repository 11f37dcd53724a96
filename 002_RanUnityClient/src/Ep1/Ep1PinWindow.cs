/*
 * Opens a shared window that holds a numeric keypad for a four-digit code and passes the entered
 * code to the caller. BuildExtra creates the keypad when the window is built. OpenPin shows the
 * window and then opens the keypad, which hides the window on both confirm and cancel, and confirm
 * is invoked only on confirm.
 */
using System;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // ===== รหัสผ่าน — แป้นตัวเลข 4 หลัก =====

    public sealed class Ep1PinWindow : Ep1ListWindow
    {
        private static Ep1PinWindow instance;
        private RanNumpadModal pad;
        protected override string Title => Tr.Pick("ใส่รหัส", "Enter code");
        protected override float Width => 320f;
        protected override float Height => 380f;
        protected override float HeaderH => 0f;
        protected override void BuildExtra()
            => pad = new RanNumpadModal(Body, Client, Scale, Font, okTint: BtnGreen);

        public static void OpenPin(string header, Action<string> confirm)
        {
            var w = Ep1ListWindow.Ensure(ref instance);
            if (w == null) return;
            w.Show();
            const int digits = 4;
            w.pad.OpenPin(header, pin => { w.Hide(); confirm?.Invoke(pin); }, () => w.Hide(), digits);
        }
    }
}
