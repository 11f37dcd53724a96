using RanUnityClient.Network;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// The plain text HUD used when the textured one has no layout to build from: the
    /// character's name and level, HP / MP / SP and experience in one block at the top left.
    /// </summary>
    public sealed class PlayerHud : MonoBehaviour
    {
        Text text;
        string shown;

        public static PlayerHud Create(Transform canvas)
        {
            var go = new GameObject("PlayerHud", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(canvas, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(12f, -12f);
            rt.sizeDelta = new Vector2(420f, 120f);
            var hud = go.AddComponent<PlayerHud>();
            hud.text = go.GetComponent<Text>();
            hud.text.font = RanFont.Main;
            hud.text.fontSize = 18;
            hud.text.alignment = TextAnchor.UpperLeft;
            hud.text.color = Color.white;
            hud.text.raycastTarget = false;
            hud.Refresh();
            return hud;
        }

        void Update() => Refresh();

        void Refresh()
        {
            if (!GameSession.HasCharacter) return;
            long toNext = GameSession.ExpToNext;
            string now = GameSession.Name + "  Lv." + GameSession.Level
                + "\nHP " + GameSession.Hp + "/" + GameSession.MaxHp
                + "\nMP " + GameSession.Mp + "/" + GameSession.MaxMp
                + "\nSP " + GameSession.Sp + "/" + GameSession.MaxSp
                + "\nEXP " + (toNext > 0 ? (GameSession.Exp * 100.0 / toNext).ToString("0.00") + "%" : GameSession.Exp.ToString());
            // The text is only set when it changes, so an idle frame rebuilds nothing.
            if (now == shown) return;
            shown = now;
            text.text = now;
        }
    }
}
