using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Keeps a button face in the theme's bronze skin. The colour a caller paints on the face
    /// (a blue tab, a grey tab, a red "drop") is read as the theme's button kind and the matching
    /// skin is put on instead. A later explicit skin call turns this off (Ep1Theme.StopAuto).
    /// </summary>
    public sealed class RanBronzeFace : MonoBehaviour
    {
        Image face;

        public static void Attach(Image face)
        {
            if (face == null) return;
            RanBronzeFace b = face.GetComponent<RanBronzeFace>();
            if (b == null) b = face.gameObject.AddComponent<RanBronzeFace>();
            b.face = face;
            b.enabled = true;
            b.Skin();
        }

        void LateUpdate()
        {
            // The skin leaves the face white, so any other colour is a new paint to read.
            if (face != null && face.color != Color.white) Skin();
        }

        void Skin() => Ep1Theme.ApplyButton(face, Ep1Theme.KindOf(face.color));
    }

    /// <summary>
    /// Put on a window body under the copper chrome: every HUD button face in it that no skin has
    /// claimed (a plain tinted plate) gets the bronze face, again as rows are rebuilt.
    /// </summary>
    public sealed class RanBronzeSweep : MonoBehaviour
    {
        const float Every = 0.5f;
        float next;

        void Start() => Sweep();

        void LateUpdate()
        {
            if (Time.unscaledTime < next) return;
            Sweep();
        }

        void Sweep()
        {
            next = Time.unscaledTime + Every;
            if (!RanBotWidgets.Copper(transform)) return;
            foreach (RanHudButton b in GetComponentsInChildren<RanHudButton>(true))
            {
                Image face = b.Face;
                if (face == null || face.GetComponent<RanBronzeFace>() != null) continue;
                if (face.sprite == null || face.sprite == RanHudSkin.RectButton) RanBronzeFace.Attach(face);
            }
        }
    }
}
