using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Icons of the menu entries and HUD buttons, by id ("bag", "quest", "hud_walk" …). Supplied
    /// art is a finished medallion shipped under <c>Resources/UI/MenuIcons/</c>; without it the
    /// theme's own HUD icon stands in, and with neither the caller draws its glyph.
    /// </summary>
    public static class RanMenuIcons
    {
        const string Folder = "UI/MenuIcons/";
        // Misses are cached as null too, so a missing icon is looked up once.
        static readonly Dictionary<string, Sprite> supplied = new Dictionary<string, Sprite>();

        public static bool IsSuppliedArt(string id) => Supplied(id) != null;

        public static Sprite Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Sprite s = Supplied(id);
            return s != null ? s : Ep1Theme.HudIcon(id);
        }

        static Sprite Supplied(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!supplied.TryGetValue(id, out Sprite s))
                supplied[id] = s = Resources.Load<Sprite>(Folder + id);
            return s;
        }
    }
}
