/*
 * Shows floating damage numbers as a row of textured quads, one quad for each glyph, with optional
 * critical and crushing labels or a miss label, all taken from UI atlas controls. Spawn reuses a
 * pooled instance or makes one, and Build lays the glyph quads out by atlas pixel width, centred
 * on the anchor. Each LateUpdate turns the row toward the camera and scales pixels to world units
 * at the anchor's distance. It also raises the row after a delay and fades it out, and at FadeTime
 * it returns the instance to the pool. Materials are cached per control id and shared, while each
 * instance's alpha goes through a MaterialPropertyBlock.
 */
using System.Collections.Generic;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ตัวเลขดาเมจลอยเหนือหัว - นับหลักด้วย quad แยกต่อ 1 หลัก.</summary>
    public sealed class RanDamageNumber : MonoBehaviour
    {
        /// <summary>
        /// Multiplies the world size of one reference pixel, so a glyph of atlas width w ends up w
        /// * Scale pixels wide at ReferenceHeight.
        /// </summary>
        private const float Scale = 0.4f;
        /// <summary>
        /// Seconds the number stays still before rising.
        /// </summary>
        private const float MovingDelay = 0.5f;
        /// <summary>
        /// Initial rise speed in reference pixels per second; Accel is added to it each second once
        /// moving.
        /// </summary>
        private const float Velocity = 20f;
        private const float Accel = 30f;
        /// <summary>
        /// Alpha falls linearly from spawn, not from the start of movement, and the instance is
        /// released at this age.
        /// </summary>
        private const float FadeTime = 1f;
        /// <summary>
        /// Screen height in pixels that unit is computed against; scatter and rise distance are
        /// both in pixels at this height.
        /// </summary>
        private const float ReferenceHeight = 600f;


        /// <summary>
        /// Released instances wait here; Spawn pops them and skips any whose GameObject was
        /// destroyed.
        /// </summary>
        private static readonly Stack<RanDamageNumber> pool = new Stack<RanDamageNumber>();
        /// <summary>
        /// Indexed by digit value; red is used when dealt is true, blue otherwise.
        /// </summary>
        private static readonly string[] RedDigitIds =
        {
            "DAMAGE_DISPLAY_NUMBER_RED_0", "DAMAGE_DISPLAY_NUMBER_RED_1",
            "DAMAGE_DISPLAY_NUMBER_RED_2", "DAMAGE_DISPLAY_NUMBER_RED_3",
            "DAMAGE_DISPLAY_NUMBER_RED_4", "DAMAGE_DISPLAY_NUMBER_RED_5",
            "DAMAGE_DISPLAY_NUMBER_RED_6", "DAMAGE_DISPLAY_NUMBER_RED_7",
            "DAMAGE_DISPLAY_NUMBER_RED_8", "DAMAGE_DISPLAY_NUMBER_RED_9",
        };
        private static readonly string[] BlueDigitIds =
        {
            "DAMAGE_DISPLAY_NUMBER_BLUE_0", "DAMAGE_DISPLAY_NUMBER_BLUE_1",
            "DAMAGE_DISPLAY_NUMBER_BLUE_2", "DAMAGE_DISPLAY_NUMBER_BLUE_3",
            "DAMAGE_DISPLAY_NUMBER_BLUE_4", "DAMAGE_DISPLAY_NUMBER_BLUE_5",
            "DAMAGE_DISPLAY_NUMBER_BLUE_6", "DAMAGE_DISPLAY_NUMBER_BLUE_7",
            "DAMAGE_DISPLAY_NUMBER_BLUE_8", "DAMAGE_DISPLAY_NUMBER_BLUE_9",
        };
        /// <summary>
        /// Both URP and built-in colour names are set, so the fade works with whichever shader
        /// MaterialFor found.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Static and keyed by control id, so all instances share one material per glyph.
        /// </summary>
        private static readonly Dictionary<string, Material> materials =
            new Dictionary<string, Material>();

        private Camera view;
        private Vector3 anchor;
        private float age;
        /// <summary>
        /// Distance risen so far, in reference pixels.
        /// </summary>
        private float length;
        private float currentVelocity = Velocity;
        private float scatterX;
        private float scatterY;
        /// <summary>
        /// Number of slots filled by the last Build; LateUpdate tints only these.
        /// </summary>
        private int activeCount;
        /// <summary>
        /// Slots only grow; they are reused across spawns and hidden when not needed.
        /// </summary>
        private readonly List<MeshRenderer> slots = new List<MeshRenderer>();
        private readonly List<RanUiAtlas.Control> placed = new List<RanUiAtlas.Control>();
        /// <summary>
        /// Ten entries hold every digit of any positive int.
        /// </summary>
        private readonly int[] digitBuffer = new int[10];
        private MaterialPropertyBlock block;
        private float rowPixels;
        /// <summary>
        /// Static, so the missing-art warning is logged only once while it holds.
        /// </summary>
        private static bool reportedMissing;
        private static Mesh unitQuad;

        /// <summary>วาง 1 ตัวที่จุด world.</summary>
        public static RanDamageNumber Spawn(Transform parent, Camera view, Vector3 worldPos,
            int damage, bool dealt, bool critical, bool crushing = false)
        {
            if (view == null) view = Camera.main;

            RanDamageNumber instance = null;
            // Destroyed pooled objects compare equal to null under Unity and are discarded here.
            while (pool.Count > 0)
            {
                RanDamageNumber candidate = pool.Pop();
                if (candidate != null) { instance = candidate; break; }
            }
            if (instance == null)
            {
                var go = new GameObject("DamageNumber");
                instance = go.AddComponent<RanDamageNumber>();
            }

            instance.transform.SetParent(parent, false);
            instance.transform.position = worldPos;
            instance.gameObject.SetActive(true);
            instance.view = view;
            instance.anchor = worldPos;
            instance.age = 0f;
            instance.length = 0f;
            instance.currentVelocity = Velocity;
            // ± scatter เป็น pixel ที่ ReferenceHeight
            instance.scatterX = Random.Range(0, 20) - 10;
            instance.scatterY = Random.Range(0, 20) - 10;
            instance.Build(damage, dealt, critical, crushing);
            // Zero active slots means no usable control was found for this number.
            if (instance.activeCount == 0)
            {
                // ไม่มี art ของ DAMAGE_DISPLAY_* - ไม่เอา slot เปล่าลอยขึ้นไป
                if (!reportedMissing)
                {
                    reportedMissing = true;
                    Debug.LogWarning("[RanDamageNumber] no art for DAMAGE_DISPLAY_* - the number sheet is missing. "
                        + "Run Tools/make_ui_atlas.py, which writes Assets/Resources/UI/number_rgba.png "
                        + "from the client's Textures/gui/number.dds.");
                }
                // The instance goes straight back to the pool and callers get null, so they must
                // handle a null return.
                instance.Release();
                return null;
            }
            return instance;
        }

        private void Release()
        {
            // Detaching keeps the pooled object from being tied to its last parent's lifetime.
            transform.SetParent(null, false);
            gameObject.SetActive(false);
            pool.Push(this);
        }

        private void Build(int damage, bool dealt, bool critical, bool crushing = false)
        {
            placed.Clear();

            // แต่ละ control อาจอยู่คนละ atlas - sheet ของตัวเลขเป็นค่าตั้งต้น
            Texture2D sheet = RanUiAtlas.AtlasFor("DAMAGE_DISPLAY_NUMBER_RED_0");
            if (sheet == null)
            {
                // ไม่มี sheet - ไม่เอา slot เปล่าขนาดตาม control ลอยขึ้นไป
                activeCount = 0;
                HideSlotsFrom(0);
                return;
            }
            // no-damage row ใช้ขนาดของ Dummy (DamageSheet.xml: DAMAGE_DISPLAY_DUMMY)
            void AddControl(string id)
            {
                RanUiAtlas.Control c = RanUiAtlas.Get(id);
                if (c == null || c.Uv == null || c.Uv.Length < 4) return;
                placed.Add(c);
            }

            // Zero or negative damage shows only the miss label.
            if (damage <= 0)
            {
                AddControl("DAMAGE_DISPLAY_MISS");
            }
            else
            {
                if (critical) AddControl("DAMAGE_DISPLAY_CRITICAL");
                if (crushing) AddControl("DAMAGE_DISPLAY_CRUSHING_BLOW");
                string[] digits = dealt ? RedDigitIds : BlueDigitIds;
                int value = damage, digitCount = 0;
                // Digits come out least significant first: 305 fills the buffer with 5, 0, 3, and
                // the reverse loop adds 3, 0, 5.
                while (value > 0 && digitCount < digitBuffer.Length)
                {
                    digitBuffer[digitCount++] = value % 10;
                    value /= 10;
                }
                for (int i = digitCount - 1; i >= 0; i--) AddControl(digits[digitBuffer[i]]);
            }

            RanUiAtlas.Control dummy = RanUiAtlas.Get("DAMAGE_DISPLAY_DUMMY");
            // Labels take the Dummy height, or 47 if it is absent, instead of their own height.
            float fallbackHeight = dummy != null ? dummy.Height : 47f;
            float widthSum = 0f;
            for (int i = 0; i < placed.Count; i++) widthSum += placed[i].Width;
            rowPixels = widthSum;

            // Starts half the row width left of centre: widths 20, 20 and 20 give a row of 60, a
            // start of -30 and quad centres at -20, 0 and 20.
            float offset = -rowPixels * 0.5f;
            for (int i = 0; i < placed.Count; i++)
            {
                RanUiAtlas.Control c = placed[i];
                bool fixedHeight = c.Id == "DAMAGE_DISPLAY_CRITICAL" || c.Id == "DAMAGE_DISPLAY_MISS" || c.Id == "DAMAGE_DISPLAY_CRUSHING_BLOW";
                float width = c.Width;
                float height = fixedHeight ? fallbackHeight : c.Height;
                MeshRenderer r = SlotAt(i);
                Transform t = r.transform;
                t.localPosition = new Vector3(offset + width * 0.5f, 0f, 0f);
                // The quad is one unit square, so localScale equals the glyph's pixel size; the
                // root scale from LateUpdate turns pixels into world units.
                t.localScale = new Vector3(width, height, 1f);
                t.gameObject.SetActive(true);
                Texture2D atlas = RanUiAtlas.AtlasFor(c.Id);
                r.sharedMaterial = MaterialFor(atlas != null ? atlas : sheet, c);
                offset += width;
            }
            activeCount = placed.Count;
            // Hides slots left over from a longer earlier number.
            HideSlotsFrom(activeCount);
        }

        private MeshRenderer SlotAt(int index)
        {
            // Creates missing slots on demand; they share one quad mesh and cast no shadows.
            while (slots.Count <= index)
            {
                var go = new GameObject("d" + slots.Count);
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = UnitQuad();
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                slots.Add(r);
            }
            return slots[index];
        }

        private void HideSlotsFrom(int index)
        {
            for (int i = index; i < slots.Count; i++)
                if (slots[i] != null) slots[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// The key is only the control id, so a later call with another atlas for the same id
        /// returns the cached material.
        /// </summary>
        private static Material MaterialFor(Texture2D atlas, RanUiAtlas.Control control)
        {
            // key เป็น id: uv scale/offset ต่างกันต่อ glyph
            // Blend SrcAlpha/InvSrcAlpha
            string key = control.Id;
            if (materials.TryGetValue(key, out Material cached) && cached != null) return cached;

            // Tries shaders in this order and uses the first one found.
            Shader shader = Resources.Load<Shader>("Shaders/RanDamageNumber")
                         ?? Shader.Find("RAN/DamageNumber")
                         ?? Shader.Find("Universal Render Pipeline/Unlit")
                         ?? Shader.Find("Unlit/Transparent")
                         ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Debug.LogError("[damage] หา shader วาดตัวเลขไม่เจอสักตัว - ตัวเลขจะไม่ขึ้น");
                // A null material leaves that glyph's renderer with nothing to draw.
                return null;
            }
            var m = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            var scale = new Vector2(
                (float)control.Uv[2] / atlas.width,
                (float)control.Uv[3] / atlas.height);
            // Flips top-left pixel rectangles to bottom-left UV space: an atlas 256 tall with y 10
            // and height 20 gives a v offset of 226/256.
            var offset = new Vector2(
                (float)control.Uv[0] / atlas.width,
                (float)(atlas.height - control.Uv[1] - control.Uv[3]) / atlas.height);
            foreach (var prop in new[] { "_BaseMap", "_MainTex" })
            {
                if (!m.HasProperty(prop)) continue;
                m.SetTexture(prop, atlas);
                m.SetTextureScale(prop, scale);
                m.SetTextureOffset(prop, offset);
            }
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);     // Transparent
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            // Depth test Always keeps the number from being hidden behind world geometry.
            if (m.HasProperty("_ZTest")) m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHATEST_ON");
            // 3999 sits at the top of the transparent range, just under overlay at 4000.
            m.renderQueue = 3999;   // วาดทับ world
            materials[key] = m;
            return m;
        }

        private static Mesh UnitQuad()
        {
            if (unitQuad != null) return unitQuad;
            var mesh = new Mesh();
            mesh.name = "RanDamageNumberQuad";
            mesh.hideFlags = HideFlags.HideAndDontSave;
            // Centred on the origin, so localPosition is the glyph's centre.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f),
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            unitQuad = mesh;
            unitQuad.RecalculateNormals();
            unitQuad.RecalculateBounds();
            return unitQuad;
        }

        private void LateUpdate()
        {
            // Once moving, each frame adds Accel * dt to the velocity, then advances length by
            // velocity * dt.
            age += Time.deltaTime;
            // Nothing moves before MovingDelay; at age 0.6 with dt 0.1, velocity goes from 20 to
            // 23 and length grows by 2.3.
            if (age > MovingDelay)
            {
                currentVelocity += Accel * Time.deltaTime;
                length += currentVelocity * Time.deltaTime;
            }
            if (view == null) view = Camera.main;
            // Without any camera the number is released at once.
            if (view == null) { Release(); return; }

            // นิ่งก่อน MovingDelay (0.5s) แล้วค่อยลอยขึ้นเร่งขึ้น
            float distance = Vector3.Distance(view.transform.position, anchor);
            // One reference pixel in world units at the anchor: with a 60° field of view at
            // distance 10, 2 * 10 * tan 30° ≈ 11.55, and 11.55 / 600 ≈ 0.0192.
            float unit = view.orthographic
                ? view.orthographicSize * 2f / ReferenceHeight
                : 2f * distance * Mathf.Tan(view.fieldOfView * 0.5f * Mathf.Deg2Rad) / ReferenceHeight;

            transform.position = anchor + view.transform.right * (scatterX * unit)
                                        + view.transform.up * ((length - scatterY) * unit);
            // Copying the camera rotation keeps the quads facing the viewer.
            transform.rotation = view.transform.rotation;

            float sizeUnit = Scale * unit;
            Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            // Dividing by the parent's world scale keeps the on-screen size independent of the
            // parent; a zero component is treated as 1.
            transform.localScale = new Vector3(
                sizeUnit / (Mathf.Approximately(parentScale.x, 0f) ? 1f : parentScale.x),
                sizeUnit / (Mathf.Approximately(parentScale.y, 0f) ? 1f : parentScale.y),
                sizeUnit / (Mathf.Approximately(parentScale.z, 0f) ? 1f : parentScale.z));

            // At age 0.25 alpha is 0.75, and by the time movement starts at 0.5 it is already 0.5.
            float linearT = Mathf.Clamp01(age / FadeTime);
            float alpha = 1f - linearT;
            Color tint = new Color(1f, 1f, 1f, alpha);
            if (block == null) block = new MaterialPropertyBlock();
            for (int i = 0; i < activeCount && i < slots.Count; i++)
            {
                MeshRenderer r = slots[i];
                if (r == null) continue;
                // Reads the block first so that any other values on it are kept.
                r.GetPropertyBlock(block);
                block.SetColor(BaseColorId, tint);
                block.SetColor(ColorId, tint);
                r.SetPropertyBlock(block);
            }
            if (age >= FadeTime) Release();
        }
    }
}
