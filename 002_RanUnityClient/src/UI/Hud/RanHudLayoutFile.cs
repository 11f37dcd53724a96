using System;

namespace RanUnityClient.UI.Hud
{
    /// <summary>One HUD control in the layout table: its code name, the canvas corner it measures
    /// from, its top-left (or, when round, its centre) and its size on the reference canvas.</summary>
    [Serializable]
    public sealed class RanHudControl
    {
        public string id;
        /// <summary>TL, TR, BL, BR, TC or BC.</summary>
        public string anchor;
        public float x, y, w, h;
        public bool round;
        /// <summary>Allowed to stack on other controls; left out of the collision checks.</summary>
        public bool overlay;
        /// <summary>The height follows the content rather than h.</summary>
        public bool derivedHeight;
        public string note;

        public RanHudControl Clone() => (RanHudControl)MemberwiseClone();
    }

    /// <summary>The saved form of the layout, <c>Resources/UI/hud_mobile_layout.json</c>.</summary>
    [Serializable]
    public sealed class RanHudLayoutFile
    {
        public RanHudControl[] controls;
    }
}
