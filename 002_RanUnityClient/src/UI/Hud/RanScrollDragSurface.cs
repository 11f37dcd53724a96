using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Put beside a ScrollRect on its viewport: a see-through raycast target over the whole
    /// viewport, so a drag that starts in a gap between rows still reaches the ScrollRect. It sits
    /// under the rows, so a tap on a row stays the row's.
    /// </summary>
    public sealed class RanScrollDragSurface : MonoBehaviour
    {
        void Awake()
        {
            Graphic g = GetComponent<Graphic>();
            if (g == null)
            {
                g = gameObject.AddComponent<Image>();
                g.color = new Color(0f, 0f, 0f, 0f);
            }
            g.raycastTarget = true;
        }
    }
}
