namespace RanUnityClient.UI.Hud;

using RanUnityClient.World.CharEffects;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Rainbow colour cycling applied to a UGUI text, using the
/// colour from <see cref="RanPieceEffect.RainbowNow"/>.
///
/// Lives as a Unity <see cref="MonoBehaviour"/> so each label can
/// opt in by getting the component added / enabled or disabled -
/// labels without it pay no per-frame Update() work.
///
/// Usage:
/// <code>RanRainbowText.Apply(text, on);</code> - adds / enables or
/// disables the component to match the requested state.</summary>
[DisallowMultipleComponent]
public sealed class RanRainbowText : MonoBehaviour
{
    private UnityEngine.UI.Text? target;
	public RanRainbowText()
	{
	}


    /// <summary>Adds (or disables) the <see cref="RanRainbowText"/>
    /// component on the supplied text so the colour oscillation
    /// runs only when the host asked for it.</summary>
    public static void Apply(UnityEngine.UI.Text? text, bool on)
    {
        if (text == null)
        {
            return;
        }

        // DisallowMultipleComponent allows one per object, so an existing component is reused
        // rather than added again.
        RanRainbowText? existing = text.GetComponent<RanRainbowText>();
        if (!on)
        {
            if (existing != null)
            {
                // Disabling stops the updates but leaves the text on its last rainbow colour.
                existing.enabled = false;
            }

            return;
        }

        if (existing == null)
        {
            existing = text.gameObject.AddComponent<RanRainbowText>();
            // Set here as well as in Awake, since Awake is deferred while the object is inactive.
            existing.target = text;
        }

        existing.enabled = true;
    }

    private void Awake()
    {
        if (this.target == null)
        {
            this.target = GetComponent<UnityEngine.UI.Text>();
        }
    }

    private void Update()
    {
        if (this.target == null)
        {
            // With no Text to colour, the component turns itself off so it stops running every
            // frame.
            this.enabled = false;
            return;
        }

        // One colour for the whole label - no per-character phase.
        this.target.color = RanPieceEffect.RainbowNow(0f);
    }
}
