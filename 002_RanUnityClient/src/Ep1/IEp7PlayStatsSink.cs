using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>Host surface that builds the rows and labels of a play-stats panel.</summary>
    public interface IEp7PlayStatsSink
    {
        float StatsRowWidth { get; }

        /// <summary>
        /// Returns the row itself; its background image comes back through back.
        /// </summary>
        RectTransform StatsRow(float h, out Image back);

        Text StatsLabel(RectTransform parent, float x, float y, float w, float h, string text, Color colour, int size, TextAnchor align);
    }
}
