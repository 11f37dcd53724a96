using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The three schools' crests, cut from the character-creation crest sheet (a 2x2 sheet: school
    /// 0 top-left, 1 top-right, 2 bottom-left), and the small HUD images that show one.
    /// </summary>
    public static class RanSchoolLogo
    {
        const string Sheet = "UI/CharacterCreation/gui_03_schoolmarkbig";
        static readonly Rect[] Quadrants =
        {
            new Rect(0.0f, 0.5f, 0.5f, 0.5f),
            new Rect(0.5f, 0.5f, 0.5f, 0.5f),
            new Rect(0.0f, 0.0f, 0.5f, 0.5f),
        };
        static readonly Sprite[] cache = new Sprite[3];
        static bool loaded;

        /// <summary>The crest of a school, or null for no school or when the sheet is not shipped.</summary>
        public static Sprite Get(int school)
        {
            if (school < 0 || school >= Quadrants.Length) return null;
            if (!loaded)
            {
                loaded = true;
                Texture2D tex = Resources.Load<Texture2D>(Sheet);
                if (tex != null)
                    for (int i = 0; i < Quadrants.Length; i++)
                    {
                        Rect q = Quadrants[i];
                        cache[i] = Sprite.Create(tex, new Rect(q.x * tex.width, q.y * tex.height, q.width * tex.width, q.height * tex.height),
                            new Vector2(0.5f, 0.5f), 100f);
                        cache[i].name = "school_logo_" + i;
                    }
            }
            return cache[school];
        }

        /// <summary>A square crest image of side <paramref name="size"/> with its top-left at
        /// <paramref name="topLeft"/> (y down) inside <paramref name="parent"/>; empty until Apply.</summary>
        public static Image Create(RectTransform parent, string name, Vector2 topLeft, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.enabled = false;
            return img;
        }

        /// <summary>Shows the school's crest on the image; false (and the image hidden) when there is none.</summary>
        public static bool Apply(Image image, int school)
        {
            if (image == null) return false;
            Sprite art = Get(school);
            image.sprite = art;
            image.enabled = art != null;
            return art != null;
        }
    }
}
