using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    /// <summary>
    /// A map's sky and root fog: two counter-rotating sky bands and a set of drifting cloud sheets that follow the
    /// camera, plus linear fog whose colour blends between the map's day and night colours by the current day factor.
    /// The per-map settings come from <c>Resources/World/map-sky</c>.
    ///
    /// The camera's far clip sits 20 units past the fog end, and the camera clears to the fog colour.
    /// </summary>
    public sealed class RanSkyDome : MonoBehaviour
    {
        private readonly List<Transform> layers = new List<Transform>();
        private readonly List<float> speeds = new List<float>();
        private readonly List<Material> bandMats = new List<Material>();
        private readonly List<Material> cloudMats = new List<Material>();

        // Each cloud layer's own drift speed, in radians per second around the vertical axis.
        private static readonly float[] CloudSpeed =
        {
            // One opposing pair each.
             0.0022f, -0.0022f,
             0.0028f, -0.0028f,
             0.0032f, -0.0032f,
             0.0034f, -0.0034f
        };
        /// <summary>
        /// Indexed alongside CloudSpeed, so it must have at least as many entries.
        /// </summary>
        private static readonly float[] CloudWidth = { 200f, 200f, 200f, 200f, 250f, 250f, 300f, 300f };

        /// <summary>The band's roll around its axis, in radians per second; the second band rolls the other way.
        /// LateUpdate converts it to degrees against the frame's time step.</summary>
        private const float BandRotate = 0.013f;
        /// <summary>
        /// The band mesh has radius 0.5 and height 1, so these scales give a 10000-unit radius and
        /// a 10000-unit height.
        /// </summary>
        private const float BandWidth = 20000f;
        private const float BandHeight = 10000f;
        private const float BandRepeat = 4f;

        // The cloud quad's vertical scale.
        private const float CloudHeight = 75f;

        public struct Settings
        {
            public bool SkyEnable, CloudEnable, SunMoon;
            public Color FogDay, FogNight;
            public float FogStart, FogEnd;
            public bool SkyFog;
        }

        private static class Table
        {
            private static Dictionary<string, Settings> rows;

            // A map the table has no row for falls back to the defaults instead of keeping whatever the last map
            // left behind.
            public static Settings For(string mapAsset)
            {
                Load();
                // Keys match column 0 exactly and case-sensitively. A null map name also gets the
                // fallback.
                return rows != null && mapAsset != null && rows.TryGetValue(mapAsset, out Settings row)
                    ? row : Fallback;
            }

            private static void Load()
            {
                if (rows != null)
                {
                    return;
                }
                // Set before reading, so a missing file is not looked for again, and every map
                // then gets Fallback.
                rows = new Dictionary<string, Settings>();
                TextAsset text = Resources.Load<TextAsset>("World/map-sky");
                if (text == null)
                {
                    Debug.LogWarning("[RAN Sky] Resources/World/map-sky.txt not found; every map falls back to the engine's"
                        + " default fog. Run Tools/WldTerrain/export_sky_fog.py.");
                    return;
                }
                // Row format is name|sky|cloud|sunmoon|day r,g,b|night r,g,b|fog start|fog end,
                // with an optional |skyfog. Trim also drops the CR of CRLF files. Rows with fewer
                // than 8 columns are skipped, and a later row for the same name replaces an
                // earlier one.
                foreach (string raw in text.text.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }
                    string[] cols = line.Split('|');
                    if (cols.Length < 8)
                    {
                        continue;
                    }
                    // Only the exact text "1" turns a flag on. A bad start or end value falls back
                    // to 750 or 2180.
                    rows[cols[0]] = new Settings
                    {
                        SkyEnable = cols[1] == "1",
                        CloudEnable = cols[2] == "1",
                        SunMoon = cols[3] == "1",
                        FogDay = ParseColor(cols[4]),
                        FogNight = ParseColor(cols[5]),
                        FogStart = ParseFloat(cols[6], 750f),
                        FogEnd = ParseFloat(cols[7], 2180f),
                        SkyFog = cols.Length > 8 && cols[8].Trim() == "1"
                    };
                }
            }

            private static Color ParseColor(string text)
            {
                string[] rgb = text.Split(',');
                // Components are 0..255. A component that fails to parse reads as 128, and any
                // count other than three gives grey.
                return rgb.Length == 3
                    ? new Color(ParseFloat(rgb[0], 128f) / 255f, ParseFloat(rgb[1], 128f) / 255f, ParseFloat(rgb[2], 128f) / 255f)
                    : Color.grey;
            }

            /// <summary>
            /// Invariant culture makes a decimal point parse the same in every locale.
            /// </summary>
            private static float ParseFloat(string text, float fallback) =>
                float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    ? value : fallback;

            private static readonly Settings Fallback = new Settings
            {
                SkyEnable = true,
                CloudEnable = true,
                SunMoon = false,
                FogDay = new Color(0x59 / 255f, 0x87 / 255f, 0xB3 / 255f),
                FogNight = new Color(0x3C / 255f, 0x3C / 255f, 0x5E / 255f),
                FogStart = 750f,
                FogEnd = 2180f,
                SkyFog = true
            };
        }

        // The fog state is one global render state, so the live settings are kept here once, not per object.
        private static Settings liveSettings;
        private static bool liveHas;
        private static Camera liveCam;
        private static RanSkyDome liveDome;

        /// <summary>The instance the day cycle calls into, so the day factor moves the fog and the sky together.</summary>
        public static void ApplyDayFactor(float baseFact)
        {
            // Unity's null check also treats a destroyed dome as absent, so the call drops through
            // to the fog-only path.
            if (liveDome != null)
            {
                liveDome.SetDayFactor(baseFact);
                return;
            }
            if (liveHas)
            {
                ApplyFogNow(liveSettings, liveCam, baseFact);
            }
        }

        // The fog is re-applied from the day factor, and the bands and clouds are tinted from the same fog colour,
        // so the sky can never be lighter than the scene it sits behind.
        public static RanSkyDome Build(Transform parent, Camera camera, string mapAsset)
        {
            Settings settings = Table.For(mapAsset);
            // ApplyFog sets the fixed state, such as the mode and clear flags. The ApplyDayFactor
            // call before returning then overwrites the colour, the end distance and the far clip.
            ApplyFog(settings, camera);

            liveSettings = settings;
            liveHas = true;
            liveCam = camera;
            // Cleared first so that a sky-off map never goes on tinting the previous map's dome.
            liveDome = null;
            if (!settings.SkyEnable)
            {
                Debug.Log("[RAN Sky] " + mapAsset + ": SKY_PROPERTY has the sky off; fog only.");
                ApplyDayFactor(CurrentDayFactor());
                return null;
            }

            GameObject go = new GameObject("Sky");
            go.transform.SetParent(parent, false);
            RanSkyDome dome = go.AddComponent<RanSkyDome>();
            dome.follow = camera != null ? camera.transform : null;
            dome.cam = camera;
            dome.settings = settings;
            dome.hasSettings = true;
            dome.BuildLayers(settings);
            liveDome = dome;
            ApplyDayFactor(CurrentDayFactor());
            return dome;
        }

        private static float CurrentDayFactor()
        {
            return RanDayNight.BaseFactNow;
        }

        private Transform follow;
        private Camera cam;
        private Settings settings;
        private bool hasSettings;

        private static Color ApplyFogNow(Settings s, Camera camera, float baseFact)
        {
            // Example: with day red 200, night red 60 and factor 0.25, red is floor(50 + 45) = 95.
            // A red factor of 0.5 then gives floor(47.5) + floor(105) = 152.
            baseFact = Mathf.Clamp01(baseFact);
            Color fog;
            if (s.SkyFog)
            {
                // Day and night colours blended by the day factor, as three bytes, floored.
                float r = Mathf.Floor(s.FogDay.r * 255f * baseFact + s.FogNight.r * 255f * (1f - baseFact));
                float g = Mathf.Floor(s.FogDay.g * 255f * baseFact + s.FogNight.g * 255f * (1f - baseFact));
                float b = Mathf.Floor(s.FogDay.b * 255f * baseFact + s.FogNight.b * 255f * (1f - baseFact));
                float red = RanDayNight.RedFactNow;
                if (red > 0f)
                {
                    // While the red factor is up the fog is drawn toward (210, 130, 60) by that factor.
                    r = Mathf.Floor(r * (1f - red)) + Mathf.Floor(210f * red);
                    g = Mathf.Floor(g * (1f - red)) + Mathf.Floor(130f * red);
                    b = Mathf.Floor(b * (1f - red)) + Mathf.Floor(60f * red);
                }
                fog = new Color(
                    Mathf.Min(r, 255f) / 255f,
                    Mathf.Min(g, 255f) / 255f,
                    Mathf.Min(b, 255f) / 255f);
            }
            else
            {
                // Without SkyFog the colour stays at the day colour and ignores the red factor,
                // but the end distance below still moves.
                fog = s.FogDay;
            }
            // Below full day the far end is pulled in, by up to 50 units at full night.
            float fogEnd = s.FogEnd - (baseFact < 1f ? 50f * (1f - baseFact) : 0f);

            RenderSettings.fogColor = fog;
            RenderSettings.fogStartDistance = s.FogStart;
            RenderSettings.fogEndDistance = fogEnd;

            // The same numbers onto the terrain's own surface shaders.
            RanLandLight.PublishFog(fog, s.FogStart, fogEnd, true);

            if (camera != null)
            {
                // The clip is 20 past the fog end, and the clear is the fog colour.
                camera.backgroundColor = fog;
                // Never below 100, however near the fog ends.
                camera.farClipPlane = Mathf.Max(fogEnd + 20f, 100f);
            }
            return fog;
        }

        // RenderSettings is a device-shaped global, so the base fog state is set here once per map.
        private static void ApplyFog(Settings settings, Camera camera)
        {
            // Linear mode is what makes the start and end distances take effect.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = settings.FogDay;
            RenderSettings.fogStartDistance = settings.FogStart;
            RenderSettings.fogEndDistance = settings.FogEnd;
            if (camera != null)
            {
                // The background clears to the fog colour every frame.
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = settings.FogDay;
                camera.farClipPlane = Mathf.Max(settings.FogEnd, 100f);
            }
        }

        private void BuildLayers(Settings settings)
        {
            // Shader.Find only finds shaders included in the build. Without the shader the dome
            // stays empty, but SetDayFactor still drives the fog.
            Shader shader = Shader.Find("RAN/Sky");
            if (shader == null)
            {
                Debug.LogWarning("[RAN Sky] RAN/Sky shader not found; no sky built.");
                return;
            }

            Mesh bandMesh = BuildBand();

            // Two copies of the additive band, one rolling each way, tinted with the fog colour.
            for (int i = 0; i < 2; i++)
            {
                string name = "SkyBand" + i;
                // With the additive blend, the band's brightness follows the fog tint, so it dims
                // as night comes on.
                Transform layer = MakeLayer(shader, bandMesh, name, "fractal",
                    settings.FogDay, BlendMode.One, BlendMode.One);
                layer.localScale = new Vector3(BandWidth, BandHeight, BandWidth);
                bandMats.Add(layer.GetComponent<MeshRenderer>().sharedMaterial);
                Add(layer, (i == 0 ? 1f : -1f) * BandRotate);
            }

            if (!settings.CloudEnable)
            {
                return;
            }

            Mesh quadMesh = BuildQuad();
            for (int i = 0; i < CloudSpeed.Length; i++)
            {
                string name = "SkyCloud" + i;
                // Textures cloud00 to cloud07, one per layer.
                Transform layer = MakeLayer(shader, quadMesh, name, "cloud0" + i,
                    FogWhite(settings.FogDay), BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha);
                layer.localScale = new Vector3(CloudWidth[i], CloudHeight, CloudWidth[i]);
                // A random starting angle keeps the sheets from lining up.
                layer.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                cloudMats.Add(layer.GetComponent<MeshRenderer>().sharedMaterial);
                Add(layer, CloudSpeed[i]);
            }
        }

        private void Add(Transform layer, float speed)
        {
            layers.Add(layer);
            speeds.Add(speed);
        }

        // Keeps the band and cloud tints in lockstep with the fog instead of freezing them at the day colour.
        public void SetDayFactor(float baseFact)
        {
            if (!hasSettings)
            {
                return;
            }
            Color fog = ApplyFogNow(settings, cam, baseFact);
            for (int i = 0; i < bandMats.Count; i++)
            {
                if (bandMats[i] != null)
                {
                    bandMats[i].SetColor("_Color", fog);
                }
            }
            Color cloudTint = FogWhite(fog);
            for (int i = 0; i < cloudMats.Count; i++)
            {
                if (cloudMats[i] != null)
                {
                    cloudMats[i].SetColor("_Color", cloudTint);
                }
            }
        }

        private Transform MakeLayer(Shader shader, Mesh mesh, string name, string texture,
            Color tint, BlendMode src, BlendMode dst)
        {
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;

            // Each layer gets its own material, so recolouring one dome never touches another.
            Material material = new Material(shader);
            Texture2D tex = Resources.Load<Texture2D>("World/Sky/" + texture);
            if (tex != null)
            {
                material.SetTexture("_MainTex", tex);
            }
            else
            {
                Debug.LogWarning("[RAN Sky] Resources/World/Sky/" + texture + ".png missing"
                    + " - run Tools/WldTerrain/export_sky_fog.py.");
            }
            material.SetColor("_Color", tint);
            material.SetFloat("_SrcBlend", (float)src);
            material.SetFloat("_DstBlend", (float)dst);

            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            return go.transform;
        }

        // The cloud tint: the fog colour pulled halfway toward white.
        private static Color FogWhite(Color fog)
        {
            return new Color(
                fog.r + (1f - fog.r) * 0.5f,
                fog.g + (1f - fog.g) * 0.5f,
                fog.b + (1f - fog.b) * 0.5f,
                1f);
        }

        // 16 segments around, v = 0 at the rim up to v = 1 at the top, u repeating four times around, capped by a
        // fan to the centre above. Unit radius and height — the GameObject's scale gives it its world size.
        private static Mesh BuildBand()
        {
            const int segments = 16;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            for (int i = 0; i <= segments; i++) // one seam past full circle, so u runs 0 -> 4 without wrapping
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                Vector3 rim = new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f);
                vertices.Add(rim);
                uvs.Add(new Vector2((float)i / segments * BandRepeat, 0f));
                vertices.Add(rim + Vector3.up);
                uvs.Add(new Vector2((float)i / segments * BandRepeat, 1f));

                if (i == segments)
                {
                    break;
                }
                // Vertex 2i is rim point i and 2i+1 the top point above it. Each segment is two
                // triangles joining one pair to the next.
                int k = i * 2;
                tris.AddRange(new[] { k, k + 1, k + 3, k, k + 3, k + 2 });
            }
            int center = vertices.Count;
            vertices.Add(Vector3.up);
            // u = 2 is the middle of the 0..4 range.
            uvs.Add(new Vector2(2f, 1f));
            for (int i = 0; i < segments; i++)
            {
                tris.AddRange(new[] { center, i * 2 + 3, i * 2 + 1 });
            }

            Mesh mesh = new Mesh { name = "RanSkyBand" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Huge bounds keep the layers from ever being frustum-culled as they follow the
            // camera.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f);
            return mesh;
        }

        // The cloud sheet: a four-vertex quad, u 0..1 and v 0..1.
        private static Mesh BuildQuad()
        {
            Mesh mesh = new Mesh { name = "RanSkyCloud" };
            // The top edge is at height 2 and z 0, and the lower edge is 1.5 wide at z 2, so the
            // sheet leans. At width 200 and height 75 that puts the top 150 up and the lower edge
            // 400 out.
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f),
                new Vector3(-1.5f, 0f, 2f), new Vector3(1.5f, 0f, 2f)
            });
            mesh.SetUVs(0, new List<Vector2>
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            });
            mesh.SetTriangles(new List<int> { 0, 1, 2, 2, 1, 3 }, 0);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f);
            return mesh;
        }

        private void LateUpdate()
        {
            if (follow != null)
            {
                // Only the position follows the camera; the layers keep their own rotation.
                transform.position = follow.position;
            }
            // Speeds are radians per second; Rotate takes degrees.
            float step = Time.deltaTime * 57.29578f;
            for (int i = 0; i < layers.Count; i++)
            {
                if (layers[i] != null)
                {
                    layers[i].Rotate(0f, speeds[i] * step, 0f, Space.Self);
                }
            }
        }
    }
}
