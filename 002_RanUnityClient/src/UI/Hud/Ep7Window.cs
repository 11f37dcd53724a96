/*
 * Shared base for the Ep7 list windows: it creates each window lazily on a canvas, lays out a
 * two-button footer and keeps captions in step with the language. Buttons registered through
 * Static keep a caption function, and RefreshStatics calls these again, together with SetTitle,
 * every time Show runs and whenever RanLanguage.Changed fires while the window is open. Subclasses
 * override Redraw so their row content is rebuilt on that same event.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using RanUnityClient.Ep1;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public abstract class Ep7Window : Ep1ListWindow
    {
        protected const float BtnH = 42f;

        /// <summary>
        /// Pairs of button and caption function. Entries are only ever added, so every registered
        /// button is relabelled on each refresh.
        /// </summary>
        private readonly List<System.ValueTuple<RanHudButton, System.Func<string>>> statics =
            new List<System.ValueTuple<RanHudButton, System.Func<string>>>();
        private bool languageHooked;

        protected override float FooterH { get { return 54f; } }

        /// <summary>
        /// Reuses the instance cached in the caller's static field. Otherwise it needs a canvas,
        /// falling back to the HUD canvas, and returns null without one, so callers must check.
        /// </summary>
        protected static T Get<T>(ref T instance, Transform canvas) where T : RanAtlasWindow
        {
            if (instance != null) return instance;
            if (canvas == null) canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.Canvas : null;
            if (canvas == null) return null;
            instance = RanAtlasWindow.Create<T>(canvas);
            return instance;
        }

        protected void SetHot(Image back, bool on)
        {
            if (back == null) return;
            // A hot row gets the skinned plate with a white tint so the sprite shows unchanged. A
            // cold row drops the sprite and returns to a flat RowBack fill.
            if (on) { Ep1Theme.SkinPlate(back, Ep1Theme.RowHotPlate, Scale); back.color = Color.white; }
            else { back.sprite = null; back.type = Image.Type.Simple; back.color = RowBack; }
        }

        protected Text InfoRow(string text, Color colour, float h = 34f, int size = 12)
        {
            var row = AddRow(h, out var back);
            back.color = new Color(0f, 0f, 0f, 0f);           // ไม่มีถาด — บรรทัดข้อความ
            var l = Label(row, 8f, 0f, RowWidth - 16f, h, text ?? string.Empty, colour, size, TextAnchor.MiddleLeft);
            l.horizontalOverflow = HorizontalWrapMode.Wrap;
            return l;
        }

        protected RanHudButton FooterButtons(System.Func<string> primary, System.Action onPrimary, System.Func<string> close)
        {
            // Two equal buttons with a 10 unit gap. For a RowWidth of 380, each is 185 wide and
            // the primary button starts at 195.
            var pair = (RowWidth - 10f) * 0.5f;
            var closeButton = Button(Footer, "close", 0f, 4f, pair, 42f,
                                     close != null ? close() : Tr.T("ปิด"), BtnGrey, Hide);
            Static(closeButton, close != null ? close : () => Tr.T("ปิด"));     // กากบาต
            if (primary == null) return null;                  // มีแค่กากบาตบนเท่านั้น เช่น ChatSettings
            var okButton = Button(Footer, "ok", pair + 10f, 4f, pair, 42f, primary(), BtnGreen, onPrimary);
            return Static(okButton, primary);
        }

        /// <summary>keeps always changes language</summary>
        protected RanHudButton Static(RanHudButton b, System.Func<string> caption)
        {
            if (b != null && caption != null) statics.Add((b, caption));
            return b;
        }

        /// <summary>rebuild</summary>
        protected virtual void RefreshStatics()
        {
            SetTitle(Title);
            foreach (var (b, caption) in statics)
                if (b != null && b.Label != null) b.Label.text = caption();
        }

        /// <summary>rebuild</summary>
        protected virtual void Redraw() { }

        public override void Show()
        {
            // Subscribes once per window, however many times it is shown.
            if (!languageHooked)
            {
                languageHooked = true;
                RanLanguage.Changed += OnLanguageChanged;
            }
            RefreshStatics();
            base.Show();
        }

        private void OnLanguageChanged()
        {
            if (this == null) { RanLanguage.Changed -= OnLanguageChanged; return; }
            if (!IsOpen) return;
            RefreshStatics();
            Redraw();
        }

        /// <summary>ctor name color</summary>
        protected static (string name, Color color) ItemTitle(int mid, int sid, Color fallback)
        {
            var d = RanItemTable.Get(mid, sid);
            // A missing table entry or an empty name gives a placeholder such as "(12/3)". The
            // colour comes from the item's level rank, or from the fallback when no entry exists.
            return (d != null && !string.IsNullOrEmpty(d.Name) ? d.Name : "(" + mid + "/" + sid + ")",
                    d != null ? RanItemColors.Rank(d.Level) : fallback);
        }

        protected static string Word(string key, int index, string fallback)
        {
            return RanGameWord.GetOrNull(key, index) ?? fallback;
        }
    }
}
