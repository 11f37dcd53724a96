using UnityEngine;
using RanUnityClient.Assets;

namespace RanUnityClient.Ep1
{
    /// <summary>CTF locator: while Ep1War.CtfLocatorTarget reports a target, a flat arrow lies on
    /// the ground in front of the player and points toward it, tinted in the other team's color.</summary>
    public sealed class Ep7CtfLocator : MonoBehaviour
    {
        public static readonly Color TeamRed = new Color(0.89f, 0.29f, 0.29f);
        public static readonly Color TeamBlue = new Color(0.30f, 0.55f, 0.95f);

        /// <summary>
        /// Team 0 is red; every other value, including out-of-range ones, gives blue.
        /// </summary>
        public static Color TeamColor(int team) => team == 0 ? TeamRed : TeamBlue;

        static Ep7CtfLocator instance;
        Transform player;
        SpriteRenderer arrow;
        float playerHeight = 18f;
        static Sprite arrowSprite;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Boot runs after the first scene loads; this guard and DontDestroyOnLoad keep exactly
            // one locator alive across scene changes.
            if (instance != null) return;
            var go = new GameObject("Ep7CtfLocator");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Ep7CtfLocator>();
        }

        void LateUpdate()
        {
            if (!Ep1War.CtfLocatorTarget(out Vector3 target) || !FindPlayer())
            {
                // Only toggles when the arrow is active, so idle frames with no target make no
                // SetActive calls.
                if (arrow != null && arrow.gameObject.activeSelf) arrow.gameObject.SetActive(false);
                return;
            }
            EnsureArrow();
            Vector3 from = player.position;
            Vector3 f = target - from;
            // Flattened so the arrow stays horizontal and a height difference does not tilt the
            // direction.
            f.y = 0f;
            // A squared length of 0.01 means within 0.1 units horizontally; normalizing anything
            // shorter gives no usable direction.
            if (f.sqrMagnitude < 0.01f)
            {
                // Standing on the target: no direction to show.
                arrow.gameObject.SetActive(false);
                return;
            }
            f.Normalize();

            if (!arrow.gameObject.activeSelf) arrow.gameObject.SetActive(true);
            // Size and forward offset both scale with the measured height: the default 18 gives a
            // 9.9-unit arrow centred 9.9 units ahead, raised 0.30 above the player's position.
            float scale = playerHeight * 0.55f;
            arrow.transform.localScale = new Vector3(scale, scale, 1f);
            arrow.transform.position = from + f * (playerHeight * 0.55f) + Vector3.up * 0.30f;
            // Lie flat on the ground, with the sprite's up (the tip) along the direction to the target.
            arrow.transform.rotation = Quaternion.LookRotation(Vector3.down, f);

            // The team is clamped to 0..1 and flipped, so the arrow always takes the other team's
            // color.
            Color team = TeamColor(1 - Mathf.Clamp(Ep1War.Ctf.Team, 0, 1));
            // Alpha swings between 0.5 and 1.0 (period about 1.26 s) on unscaled time, so it keeps
            // pulsing while timeScale is 0.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f);
            arrow.color = new Color(team.r, team.g, team.b, pulse);
        }

        bool FindPlayer()
        {
            // The cached transform compares equal to null once destroyed, so a new player is
            // searched for and re-measured.
            if (player != null) return true;
            GameObject go = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
            if (go == null) return false;
            player = go.transform;
            float h = 0f;
            // Height is the highest renderer top above the player's pivot; outside 1..200 the
            // previous value (18 at start) is kept.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                h = Mathf.Max(h, r.bounds.max.y - player.position.y);
            if (h > 1f && h < 200f) playerHeight = h;
            return true;
        }

        void EnsureArrow()
        {
            if (arrow != null) return;
            var go = new GameObject("CtfLocatorArrow");
            go.transform.SetParent(transform, false);
            arrow = go.AddComponent<SpriteRenderer>();
            arrow.sprite = ArrowSprite();
            arrow.sortingOrder = 50;
        }

        /// <summary>White arrow sprite drawn from a signed-distance field. The inside is bright and
        /// darkens toward the rim (never below 0.25), so the tint reads as an outlined arrow.</summary>
        public static Sprite ArrowSprite()
        {
            // Built once and shared through the static cache.
            if (arrowSprite != null) return arrowSprite;
            const int size = 128;
            var sprite_tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            sprite_tex.wrapMode = TextureWrapMode.Clamp;
            sprite_tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[size * size];
            for (int j = 0; j < size; j++)
            {
                for (int i = 0; i < size; i++)
                {
                    // "up" = tip end; the texture's V runs bottom-up.
                    float u = (i + 0.5f) / size * 2f - 1f;
                    float v = (j + 0.5f) / size * 2f - 1f;
                    float d = ArrowSdf(u, v);
                    // One pixel is 2/128 = 1/64 in these units, so coverage fades across about one
                    // pixel at the edge.
                    const float aa = 1f / (size * 0.5f);
                    // Shifted 0.06 inward (about four pixels), so the bright core stops short of
                    // the edge and the rim darkens toward 0.25.
                    float light = Mathf.Clamp01(0.5f - (d + 0.06f) / aa);
                    float cover = Mathf.Clamp01(0.5f - d / aa);
                    byte brightness = (byte)(255f * Mathf.Lerp(0.25f, 1f, light));
                    pixels[j * size + i] = new Color32(brightness, brightness, brightness, (byte)(255f * cover));
                }
            }
            sprite_tex.SetPixels32(pixels);
            sprite_tex.Apply();
            // pixelsPerUnit equals the texture size, so the sprite is one world unit wide before
            // localScale; centre pivot.
            arrowSprite = Sprite.Create(sprite_tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return arrowSprite;
        }

        /// <summary>Signed distance to the arrow: a triangular head (base at v=0.05, tip at
        /// v=0.92) joined to a shaft of half-width 0.3 reaching down to about v=-0.85.</summary>
        static float ArrowSdf(float u, float v)
        {
            // Min of the two terms is their union: ring bounds the head (half-width about 0.78 at
            // its base), tri the shaft, whose top at v=0.10 overlaps the head base at 0.05 so no
            // gap shows.
            float ring = Mathf.Max(v * -1f + 0.05f, Mathf.Abs(u) * 1.12f + (v - 0.92f) * 1.0f);
            // The shaft's bottom edge slants with u, from about v=-0.925 at u=-0.3 to -0.775 at
            // u=0.3.
            float tri = Mathf.Max(Mathf.Abs(u) - 0.30f, Mathf.Max(v - 0.10f, -v - 0.85f + u * 0.25f));
            return Mathf.Min(ring, tri);
        }
    }
}
