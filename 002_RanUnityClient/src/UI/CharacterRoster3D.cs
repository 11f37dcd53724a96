/*
 * Renders the confirmed characters as live 3-D models into a RenderTexture shown by a RawImage,
 * and lets the player pick one by clicking, dragging or calling Step. Build must run first: it
 * sizes the texture from the image's aspect, creates an off-screen scene of camera and lights that
 * sees only one layer, assembles a model per entry, then lays the row out and computes a wide
 * framing. Every selection goes through Select, which relaxes the previous slot, moves the
 * selection effect, plays a win pose then a guard pose through an override controller, and sets
 * camera targets that LateUpdate eases toward each frame. In Solo mode only the selected model is
 * active and a long drag steps to a neighbour instead of panning. OnDestroy detaches and releases
 * the texture and destroys the scene.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using RanUnityClient.CharacterCreation;
using RanUnityClient.World;

namespace RanUnityClient.UI
{
    using UI = UnityEngine.UI;

    /// <summary>Shows all confirmed characters as one live 3-D roster.</summary>
    public sealed class CharacterRoster3D : MonoBehaviour, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// The roster camera's culling mask contains only this layer, so every model, effect and
        /// light object must be moved onto it or it will not appear in the texture.
        /// </summary>
        private const int PreviewLayer = 30;
        /// <summary>
        /// Preferred gap between neighbouring stands, as a fraction of the tallest model's height,
        /// before FrameRoster clamps it to fit the view.
        /// </summary>
        private const float SpacingByHeight = 0.62f;
        /// <summary>
        /// Share of the view height the tallest model fills in the basic row framing; because ortho
        /// size is half the view height, the size is height divided by twice this.
        /// </summary>
        private const float RowShownHeightFraction = 0.56f;
        /// <summary>
        /// Lower bound for the wide framing's half height, so a short row is not zoomed in further
        /// than this share.
        /// </summary>
        private const float SingleShownHeightFraction = 0.58f;
        /// <summary>
        /// Floor for the spacing when many slots would not fit; the wide framing then grows to
        /// contain the wider span instead.
        /// </summary>
        private const float MinSpacingByHeight = 0.34f;
        /// <summary>
        /// Assumed half body width per unit height, used to keep the outer models inside the frame.
        /// </summary>
        private const float BodyHalfWidthByHeight = 0.22f;
        /// <summary>
        /// Multiplies the wide ortho size on selection, so the view shows 85% of the wide height
        /// and closes in on the chosen slot.
        /// </summary>
        private const float SelectedZoom = 0.85f;

        /// <summary>
        /// Read per slot in BuildLabels; a head label is created only while this is true.
        /// </summary>
        private static readonly bool ShowHeadLabels = false;
        /// <summary>
        /// Time constant in seconds for EaseCamera; after about 0.22 s the camera has covered
        /// roughly 63% of the remaining distance to its target.
        /// </summary>
        private const float CameraEase = 0.22f;
        private UI.RawImage output;
        private RenderTexture renderTexture;
        private GameObject sceneRoot;
        private Camera rosterCamera;
        private RectTransform labelParent;
        private GameObject selectionEffect;
        // Framing targets (ortho size + local camera position) and the current, eased, values.
        private float wideOrthoSize;
        private Vector3 wideCameraPosition;
        private float targetOrthoSize;
        private Vector3 targetCameraPosition;
        /// <summary>
        /// Slots in display order; a slot's index is not the entry's index because entries that
        /// fail to assemble get no slot, which is why each slot keeps SourceIndex.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>(8);
        /// <summary>
        /// Slot index of the current selection; -1 until the first Select, which Select uses to
        /// detect the first selection.
        /// </summary>
        private int selected = -1;
        private System.Action<int> onSelectionChanged;
        public bool Solo;                       // one spotlit interactive model per page
        /// <summary>
        /// In Solo mode the model fills 74% of the view height.
        /// </summary>
        private const float SoloShownHeightFraction = 0.74f;
        /// <summary>
        /// In Solo mode the feet sit 8% of the view height above the bottom edge.
        /// </summary>
        private const float SoloFeetFraction = 0.08f;
        private Material compositeMaterial;
        /// <summary>
        /// True only between an OnBeginDrag that could measure the drag scale and the matching
        /// OnEndDrag, outside Solo; EaseCamera pauses while it is set so the drag is not fought.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// World units of camera travel per screen pixel, measured at drag start; it can be
        /// negative, see OnBeginDrag.
        /// </summary>
        private float dragWorldPerPixel;
        private float dragStartScreenX;
        private float dragStartCameraX;
        /// <summary>
        /// Screen x where a Solo drag began; only compared with the release position in OnEndDrag.
        /// </summary>
        private float soloDragStartX;

        /// <summary>
        /// Slot index, not the entry index passed to the selection callback.
        /// </summary>
        public int Selected { get { return selected; } }
        public int Count { get { return slots.Count; } }

        /// <summary>
        /// Maps an entry index to its slot; returns false when that entry was left out because it
        /// failed to assemble or the index is not present.
        /// </summary>
        public bool SelectRow(int sourceIndex)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].SourceIndex == sourceIndex)
                {
                    Select(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The order below matters: the texture must exist before BuildScene targets it, the models
        /// before FrameRoster measures them, and the framing before Select(0), because
        /// FocusCameraOn does nothing while wideOrthoSize is still zero.
        /// </summary>
        public void Build(UI.RawImage target, RectTransform labels,
            IReadOnlyList<CharacterListEntry> characters, System.Action<int> selectionChanged)
        {
            output = target;
            labelParent = labels;
            onSelectionChanged = selectionChanged;
            Vector2 size = target.rectTransform.rect.size;
            // The rect can be zero-sized before the first layout pass, so the stored sizeDelta is
            // used instead.
            if (size.x < 1f || size.y < 1f)
            {
                size = target.rectTransform.sizeDelta;
            }
            // Falls back to 16:9 when neither size is usable.
            float aspect = size.x > 1f && size.y > 1f ? size.x / size.y : 16f / 9f;
            // Texture height follows the screen height clamped to 256..1024; e.g. a 1440 px screen
            // gives 1024, and with aspect 2 the width is 2048, while aspect 2.5 would ask 2560 and
            // is clamped to 2048.
            int textureHeight = Mathf.Clamp(Screen.height, 256, 1024);
            int textureWidth = Mathf.Clamp(Mathf.RoundToInt(textureHeight * aspect), 128, 2048);
            // A 16-bit depth buffer lets overlapping models depth-sort inside the texture.
            renderTexture = new RenderTexture(textureWidth, textureHeight, 16, RenderTextureFormat.ARGB32)
            {
                name = "CharacterRosterRenderTexture",
                antiAliasing = 1
            };
            renderTexture.Create();
            output.texture = renderTexture;
            output.color = Color.white;
            // May be null when the shader is missing, in which case the RawImage uses its default
            // UI material.
            output.material = LoadCompositeMaterial();

            BuildScene(aspect);
            BuildCharacters(characters);
            FrameRoster(aspect);
            // With no slots nothing is selected and selected stays -1.
            if (slots.Count > 0)
            {
                Select(0);
            }
        }

        /// <summary>A missing shader is loud, not fatal: the roster falls back to the default UI composite.</summary>
        private Material LoadCompositeMaterial()
        {
            // The shader is looked up by name first and loaded from Resources only when
            // Shader.Find returns null.
            Shader shader = Shader.Find("RAN/UIPremultiplied")
                ?? Resources.Load<Shader>("Shaders/RanUIPremultiplied");
            if (shader == null)
            {
                Debug.LogWarning("[CharacterRoster3D] RAN/UIPremultiplied" +
                    " is missing; the roster falls back to the default UI composite and the " +
                    "selection effect will look washed out.");
                return null;
            }
            // Kept in a field so OnDestroy can destroy it; it is set only when a shader was found.
            compositeMaterial = new Material(shader) { name = "RosterComposite" };
            return compositeMaterial;
        }

        private void BuildScene(float aspect)
        {
            // Parent of the camera, lights, models and selection effect, so OnEnable, OnDisable
            // and OnDestroy can toggle or remove the whole roster at once.
            sceneRoot = new GameObject("CharacterRosterScene");

            GameObject cameraObject = new GameObject("CharacterRosterCamera");
            cameraObject.transform.SetParent(sceneRoot.transform, false);
            rosterCamera = cameraObject.AddComponent<Camera>();
            rosterCamera.targetTexture = renderTexture;
            rosterCamera.aspect = aspect;
            rosterCamera.clearFlags = CameraClearFlags.SolidColor;
            rosterCamera.backgroundColor = new Color(0f, 0f, 0f, 0f); // transparent over the menu
            rosterCamera.orthographic = true;
            rosterCamera.cullingMask = 1 << PreviewLayer;
            // The camera sits at z = 30 turned 180° about y, so it looks down -z at the models
            // standing around the origin; as a side effect screen right maps to decreasing world
            // x.
            rosterCamera.transform.position = new Vector3(0f, 0f, 30f);
            rosterCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            GameObject keyObject = new GameObject("CharacterRosterKeyLight");
            keyObject.transform.SetParent(sceneRoot.transform, false);
            Light keyLight = keyObject.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.intensity = 1.7f;
            keyObject.transform.rotation = Quaternion.Euler(22f, -155f, 0f);

            GameObject fillObject = new GameObject("CharacterRosterFillLight");
            fillObject.transform.SetParent(sceneRoot.transform, false);
            Light fillLight = fillObject.AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.intensity = 0.75f;
            // WorldSceneBuilder.ClearCharacterLight is called only when there is no WorldNet
            // instance.
            if (WorldNet.Instance == null)
            {
                WorldSceneBuilder.ClearCharacterLight();
            }
            fillObject.transform.rotation = Quaternion.Euler(12f, -25f, 0f);
        }

        /// <summary>
        /// Maps the entry's fields onto the assembler's positional arguments; the literal 0, -1,
        /// false and null fill the parameters the roster does not take from the entry. Shared by
        /// BuildCharacters and CollectEntryMisses so both assemble the same model.
        /// </summary>
        internal static GameObject AssembleEntry(CharacterListEntry entry)
        {
            return CharacterAssembler.Assemble(entry.Sex, entry.ClassIndex, entry.Face, entry.Hair,
                entry.WeaponMid, entry.UpperMid, entry.LowerMid, entry.FootMid, entry.HairColor,
                entry.UpperSid, entry.LowerSid, entry.FootSid, entry.WeaponSid, 0, -1, false,
                entry.HeadMid, entry.HeadSid, entry.HandMid, entry.HandSid, 0, -1,
                entry.BeltMid, entry.BeltSid, null);
        }

        /// <summary>Collects the content misses of one entry's assembly, and their distinct
        /// buckets when a bucket list is given.</summary>
        internal static System.Collections.IEnumerator CollectEntryMisses(
            CharacterListEntry entry, List<string> buckets, List<RanLazyContent.MissKey> misses)
        {
            // Only misses is cleared, so the caller can pass one buckets list across several
            // entries and collect their distinct buckets together.
            misses.Clear();
            // The assembly runs inside RanLazyContent.CollectMissesAsync through the lambda, which
            // fills misses while this coroutine yields.
            yield return RanLazyContent.CollectMissesAsync(
                () => AssembleEntry(entry), misses);
            if (buckets == null) yield break;
            for (int i = 0; i < misses.Count; i++)
            {
                string bucket = misses[i].Bucket;
                // Empty bucket names are skipped and duplicates are filtered with a linear
                // Contains.
                if (!string.IsNullOrEmpty(bucket) && !buckets.Contains(bucket))
                    buckets.Add(bucket);
            }
        }

        private void BuildCharacters(IReadOnlyList<CharacterListEntry> characters)
        {
            if (characters == null) return;
            // Holds every assembly result, including nulls, so its count lines up with
            // characters.Count for RanRosterDiag.Check.
            List<GameObject> cropSource = new List<GameObject>();
            for (int i = 0; i < characters.Count; i++)
            {
                CharacterListEntry entry = characters[i];
                GameObject model = AssembleEntry(entry);
                cropSource.Add(model);
                // A failed assembly is logged and skipped, so later slots shift down; e.g. with
                // entries 0, 1, 2 and entry 1 failing, the slots hold SourceIndex 0 and 2.
                if (model == null)
                {
                    Debug.LogError("[CharacterRoster3D] could not assemble '" + entry.DisplayName + "' "
                        + string.Format("(class {0}, sex {1}); it is left out of the line-up.",
                            entry.ClassIndex, entry.Sex));
                    continue;
                }
                model.name = string.Format("Roster_{0}_{1}", i, entry.DisplayName);
                model.transform.SetParent(sceneRoot.transform, false);
                Animator animator = PlayIdle(model, entry.Sex, entry.WeaponMid, entry.WeaponSid);
                // Layer is set here and again in FrameRoster after the grade effects are attached.
                SetLayerRecursively(model, PreviewLayer);
                Slot slot = new Slot
                {
                    Model = model,
                    SourceIndex = i,
                    Height = 1f,
                    Animator = animator,
                    Grades = new RanGradeGlow.GradePack
                    {
                        Weapon = entry.WeaponGrade,
                        Upper = entry.UpperGrade,
                        Lower = entry.LowerGrade,
                        Hand = entry.HandGrade,
                        Foot = entry.FootGrade,
                    },
                    SexTag = entry.Sex == 0 ? "m" : "w",
                };
                if (animator != null && animator.runtimeAnimatorController != null)
                {
                    string controllerName = animator.runtimeAnimatorController.name;
                    // Strips a trailing "-Locomotion" from the controller name, e.g.
                    // "X-Locomotion" gives "X", so lobby clips can be looked up per rig; without a
                    // controller RigId stays null.
                    slot.RigId = controllerName.EndsWith("-Locomotion")
                        ? controllerName.Substring(0, controllerName.Length - "-Locomotion".Length)
                        : controllerName;
                }
                slots.Add(slot);
            }
            RanRosterDiag.Check(cropSource, characters.Count);
        }

        private void FrameRoster(float aspect)
        {
            // With no slots the camera keeps its defaults and wideOrthoSize stays zero, which
            // disables FocusCameraOn.
            if (slots.Count == 0) return;
            float maxHeight = 0f;
            List<Bounds> allBounds = new List<Bounds>(slots.Count);
            foreach (Slot slot in slots)
            {
                // Measured without weapon and effect renderers so a long weapon or particles do
                // not inflate the height or move the centre.
                Bounds bounds = MeasureWithoutWeapon(slot.Model);
                allBounds.Add(bounds);
                // Clamped to 0.01 so later divisions and scaling never see zero.
                slot.Height = Mathf.Max(0.01f, bounds.size.y);
                maxHeight = Mathf.Max(maxHeight, slot.Height);
            }

            // Example with tallest height 2 and aspect 16:9: halfWidth 0.44, basicOrthoSize 2 /
            // 1.12 ≈ 1.786, visibleHalfW ≈ 3.175 and preferred spacing 1.24.
            float halfWidth = maxHeight * BodyHalfWidthByHeight;
            float basicOrthoSize = maxHeight / (RowShownHeightFraction * 2f);
            float visibleHalfW = basicOrthoSize * aspect;
            float spacing = maxHeight * SpacingByHeight;
            if (slots.Count > 1)
            {
                // Largest gap that keeps all stands plus a body half width on each end inside the
                // basic view; in the example with 3 slots it is (6.35 - 0.88) / 2 ≈ 2.735, so
                // spacing stays 1.24.
                float fitToView = (2f * visibleHalfW - 2f * halfWidth) / (slots.Count - 1);
                // With 10 slots fitToView is 5.47 / 9 ≈ 0.608, below the 0.68 floor, so spacing
                // becomes 0.68 and the row is wider than the basic view.
                spacing = Mathf.Max(maxHeight * MinSpacingByHeight, Mathf.Min(spacing, fitToView));
            }
            float groupSpan = spacing * (slots.Count - 1);

            for (int i = 0; i < slots.Count; i++)
            {
                Slot slot = slots[i];
                Bounds bounds = allBounds[i];
                // Centres the group on x = 0; three slots 1.24 apart stand at -1.24, 0 and 1.24.
                float x = i * spacing - groupSpan * 0.5f;
                // Offsets the model by its measured bounds so the body's centre lines up with x
                // and z = 0 and its lowest renderer sits on y = 0.
                Vector3 position = new Vector3(
                    x - bounds.center.x,
                    -bounds.min.y,
                    -bounds.center.z);
                slot.Model.transform.localPosition = position;
                slot.Model.transform.localRotation = Quaternion.identity;
                // Stand is the floor point used for click hits, snapping, camera focus, effect
                // placement and labels.
                slot.Stand = new Vector3(x, 0f, 0f);
            }

            foreach (Slot slot in slots)
            {
                try
                {
                    // A failing effect chain is only logged, so one bad model does not stop the
                    // rest of the roster from framing.
                    RanGradeGlow.Attach(slot.Model, slot.Grades);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[CharacterRoster3D] effect chain on '" + slot.Model.name + "': " + e.Message);
                }
                // Applied again after Attach so anything now under the model is also on the
                // preview layer.
                SetLayerRecursively(slot.Model, PreviewLayer);
            }

            // The larger of the height-based half height and the half height needed to fit the
            // whole row at this aspect; in the 3-slot example max(1.724, 0.945) = 1.724, with 10
            // slots (3.06 + 0.44) / 1.778 ≈ 1.969 wins.
            float shownHalfH = Mathf.Max(maxHeight / (SingleShownHeightFraction * 2f),
                (groupSpan * 0.5f + halfWidth) / aspect);
            // The 3-slot example ends at max(1.786, 1.724) ≈ 1.786, the 10-slot one at about
            // 1.969.
            wideOrthoSize = Mathf.Max(basicOrthoSize, shownHalfH);
            // Camera y of 0.92 × size makes the view span -0.08 × size to 1.92 × size, so the
            // floor sits just above the bottom edge.
            wideCameraPosition = new Vector3(0f, wideOrthoSize * 0.92f, 30f);

            rosterCamera.orthographicSize = wideOrthoSize;
            rosterCamera.transform.position = wideCameraPosition;
            // Targets equal the current values so EaseCamera holds still until a selection sets
            // new ones.
            targetOrthoSize = wideOrthoSize;
            targetCameraPosition = wideCameraPosition;
        }

        private static Bounds MeasureWithoutWeapon(GameObject model)
        {
            // Inactive renderers are included so hidden parts still count toward the measurement.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true)
                .Where(r => !IsUnderNamedChild(r.transform, model.transform, "Weapon"))
                .Where(r => !(r is ParticleSystemRenderer)
                    && !(r is TrailRenderer)
                    && !(r is LineRenderer)
                    && !IsUnderNamedChild(r.transform, model.transform, "CharFX"))
                .ToArray();
            if (renderers.Length == 0)
            {
                // With nothing to measure the model is treated as a unit box at its own position.
                return new Bounds(model.transform.position, Vector3.one);
            }

            // Starts from the first renderer's bounds rather than a default Bounds, which would
            // drag the origin into the result.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }

        /// <summary>Whether the node itself or one of its ancestors below `root` is named `childName`.</summary>
        private static bool IsUnderNamedChild(Transform node, Transform root, string childName)
        {
            // Walks from the node up to, but not including, root, so the root's own name is never
            // tested.
            for (Transform cursor = node; cursor != null && cursor != root; cursor = cursor.parent)
            {
                if (cursor.name == childName)
                    return true;
            }
            return false;
        }

        /// <summary>Mounts the shared locomotion controller the player uses and keeps it standing.</summary>
        private static Animator PlayIdle(GameObject model, int sex,
            int weaponMid, int weaponSid)
        {
            // An Animator already on the model is reused rather than duplicated.
            Animator animator = model.GetComponent<Animator>();
            if (animator == null) animator = model.AddComponent<Animator>();
            // Grip and draw-pose clip variants come from the equipped weapons.
            RuntimeAnimatorController locomotion = WorldSceneBuilder.LoadLocomotionController(
                sex, weaponMid, weaponSid, 0, 0, false, -1, 0, 0);
            // Without a locomotion controller the bare Animator is returned, and PlaySelectPose
            // later skips the slot because it has no controller.
            if (locomotion == null)
            {
                return animator;
            }
            animator.runtimeAnimatorController = locomotion;
            // Root motion is off so idle clips cannot move the model off its Stand, and
            // AlwaysAnimate keeps it animating though it is seen only through the roster texture.
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Speed is set only when the controller declares it as a float, since setting an
            // undeclared Animator parameter logs a warning.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Float
                    && parameter.name == "Speed")
                {
                    animator.SetFloat("Speed", 0f);
                    break;
                }
            }
            return animator;
        }

        /// <summary>Choose a character when the player touches its displayed column.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (rosterCamera == null || slots.Count == 0) return;
            if (eventData.dragging) return; // drag ends also raise Click
            if (Solo) return; // one spotlit model; the arrows move the lineup
            // Projects through the RawImage rect, so the hit is in the roster's world, not the
            // UI's.
            float? worldX = ProjectToWorldX(eventData.position, eventData.pressEventCamera);
            if (worldX == null) return;

            int nearest = NearestSlot(worldX.Value, out float bestDistance);
            // A single slot has no neighbour; its height sets the tolerance instead.
            float tolerance = slots.Count > 1
                ? Mathf.Abs(slots[1].Stand.x - slots[0].Stand.x) * 0.55f
                : slots[0].Height * 0.45f;
            if (nearest >= 0 && bestDistance <= tolerance)
            {
                Select(nearest);
            }
        }

        /// <summary>Pan the gallery by dragging horizontally.</summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            // Reset first so an early return leaves OnDrag and OnEndDrag inactive.
            dragging = false;
            if (rosterCamera == null || slots.Count == 0) return;
            if (Solo)
            {
                soloDragStartX = eventData.position.x;
                return;
            }
            // Measure the world travel of a probe distance in screen pixels.
            float probe = Mathf.Max(50f, Screen.width * 0.05f); // px
            Vector2 start = eventData.position;
            Vector2 end = eventData.position + new Vector2(probe, 0f);
            float? w0 = ProjectToWorldX(start, eventData.pressEventCamera);
            float? w1 = ProjectToWorldX(end, eventData.pressEventCamera);
            if (w0 == null || w1 == null) return;
            // Measured through ProjectToWorldX, so the ratio carries the sign too: the camera
            // faces -z, screen right maps to decreasing world x and the value comes out negative.
            // E.g. 50 px covering -0.5 world gives -0.01.
            dragWorldPerPixel = (w1.Value - w0.Value) / probe;
            dragStartScreenX = eventData.position.x;
            dragStartCameraX = rosterCamera.transform.position.x;
            dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Solo || !dragging || rosterCamera == null) return;
            float deltaScreenX = eventData.position.x - dragStartScreenX;
            // Moves the camera by the finger's travel times the ratio, measured from the drag
            // start rather than per frame, so the row follows the finger without accumulating
            // error; only x changes, zoom and height stay.
            float cameraX = dragStartCameraX - deltaScreenX * dragWorldPerPixel;
            Vector3 position = rosterCamera.transform.position;
            rosterCamera.transform.position = new Vector3(cameraX, position.y, position.z);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Solo mode: a long enough horizontal drag flips to the neighbour.
            if (Solo)
            {
                // Threshold is 6% of the screen width, e.g. about 115 px on a 1920 px screen;
                // shorter drags do nothing.
                float drag = eventData.position.x - soloDragStartX;
                if (slots.Count > 1 && Mathf.Abs(drag) > Screen.width * 0.06f)
                {
                    // Drag left moves forward.
                    Step(drag < 0f ? 1 : -1);
                }
                return;
            }
            bool wasDragging = dragging;
            dragging = false;
            if (!wasDragging || slots.Count == 0) return;

            // Snap: if near a different slot, select it (its framing centers it); otherwise
            // re-center the CURRENT selection at the standard framing.
            float _;
            // Snaps to the stand nearest the camera's x after the pan.
            int nearest = NearestSlot(rosterCamera.transform.position.x, out _);
            if (nearest < 0) return;
            if (nearest != selected)
            {
                Select(nearest);
            }
            else if (selected >= 0)
            {
                // Dragging did not leave the current slot, so only its framing is re-targeted and
                // EaseCamera glides back.
                FocusCameraOn(slots[selected]);
            }
        }

        /// <summary>
        /// Ties keep the lower index because only a strictly smaller distance replaces the best;
        /// with no slots it returns -1 and float.MaxValue.
        /// </summary>
        private int NearestSlot(float worldX, out float bestDistance)
        {
            int nearest = -1;
            bestDistance = float.MaxValue;
            for (int i = 0; i < slots.Count; i++)
            {
                float distance = Mathf.Abs(worldX - slots[i].Stand.x);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>Convert a screen position to the world-space X seen through the roster image.
        /// Uses the supplied event camera so hits remain correct.</summary>
        private float? ProjectToWorldX(Vector2 screenPos, Camera eventCamera)
        {
            // Returns null when the screen point cannot be mapped onto the image's plane; points
            // outside the rect still map and are clamped to its edge by InverseLerp.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                output.rectTransform, screenPos, eventCamera, out Vector2 local))
            {
                return null;
            }
            Rect rect = output.rectTransform.rect;
            float u = Mathf.InverseLerp(rect.xMin, rect.xMax, local.x);
            float v = Mathf.InverseLerp(rect.yMin, rect.yMax, local.y);
            // For an orthographic camera the x result does not depend on the z distance; 30 is the
            // camera's distance to the z = 0 plane.
            Vector3 world = rosterCamera.ViewportToWorldPoint(new Vector3(u, v, 30f));
            return world.x;
        }

        public void Step(int direction)
        {
            if (slots.Count == 0) return;
            // Wraps in both directions; C# % can be negative, hence the extra + Count. E.g.
            // selected 0, direction -1, 3 slots: (-1 % 3 + 3) % 3 = 2; from -1 with direction 1 it
            // gives 0.
            int next = ((selected + direction) % slots.Count + slots.Count) % slots.Count;
            Select(next);
        }

        public void Select(int index)
        {
            // Choosing the current slot again is a no-op: no pose restart, no effect restart and
            // no callback.
            if (index < 0 || index >= slots.Count || index == selected)
            {
                return;
            }
            if (selected >= 0 && selected < slots.Count)
            {
                // The outgoing one stops performing its win pose.
                RelaxPose(slots[selected]);
                RanWeaponCarry.SetDrawn(slots[selected].Model, false); // sheathe the unviewed one
            }
            // Captured before selected is overwritten; used to skip the Solo camera sweep on
            // entry.
            bool firstSelection = selected < 0;
            selected = index;
            if (Solo)
            {
                // One live model at a time.
                for (int i = 0; i < slots.Count; i++)
                {
                    // Only models whose active state differs are toggled, avoiding needless enable
                    // and disable calls.
                    if (slots[i].Model != null && slots[i].Model.activeSelf != (i == index))
                        slots[i].Model.SetActive(i == index);
                }
            }
            AttachSelectionEffect(slots[index]);
            PlaySelectPose(slots[index]);
            RanWeaponCarry.SetDrawn(slots[index].Model, true); // draw the viewed one's weapon
            FocusCameraOn(slots[index]);

            if (Solo && firstSelection && rosterCamera != null)
            {
                // No sweep-in on entry: the first frame already shows the selected one.
                rosterCamera.orthographicSize = targetOrthoSize;
                rosterCamera.transform.position = targetCameraPosition;
            }

            // The callback gets the entry index, not the slot index.
            onSelectionChanged?.Invoke(slots[index].SourceIndex);
        }

        /// <summary>Zooms onto the selected statue and shifts the centre column to match.</summary>
        private void FocusCameraOn(Slot slot)
        {
            // wideOrthoSize is zero until FrameRoster has framed at least one slot.
            if (rosterCamera == null || wideOrthoSize <= 0f) return;
            if (Solo)
            {
                // Example, height 2: size 2 / 1.48 ≈ 1.351, camera y ≈ 1.351 × 0.84 ≈ 1.135, view
                // from about -0.216 to 2.486, so the feet at 0 sit 8% above the bottom.
                targetOrthoSize = Mathf.Max(0.01f, slot.Height) / (SoloShownHeightFraction * 2f);
                targetCameraPosition = new Vector3(slot.Stand.x,
                    targetOrthoSize * ((0.5f - SoloFeetFraction) * 2f),
                    wideCameraPosition.z);
                return;
            }
            // With the 3-slot framing 1.786 × 0.85 ≈ 1.518, and the camera y becomes about 1.397
            // by the same 0.92 rule as the wide view.
            targetOrthoSize = wideOrthoSize * SelectedZoom;
            // Offset the camera horizontally so this slot is horizontally centered.
            targetCameraPosition = new Vector3(
                slot.Stand.x,
                targetOrthoSize * 0.92f,
                wideCameraPosition.z);
        }

        /// <summary>Smoothly lerps the camera toward the target after selection changes.</summary>
        private void EaseCamera()
        {
            if (rosterCamera == null || targetOrthoSize <= 0f) return;
            if (dragging) return; // honor the drag; ease after release
            // Exponential easing that is frame-rate independent; at 60 fps t ≈ 1 - e^(-0.0167 /
            // 0.22) ≈ 0.073 per frame.
            float t = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.0001f, CameraEase));
            rosterCamera.orthographicSize = Mathf.Lerp(rosterCamera.orthographicSize, targetOrthoSize, t);
            rosterCamera.transform.position = Vector3.Lerp(
                rosterCamera.transform.position, targetCameraPosition, t);
        }

        /// <summary>Plays the victory pose on the selected slot, then its guard pose.</summary>
        private void PlaySelectPose(Slot slot)
        {
            // Slots without a controller keep whatever their Animator plays.
            if (slot.Animator == null || slot.Animator.runtimeAnimatorController == null)
            {
                return;
            }
            // The sex-keyed victory pose, else the rig's own.
            AnimationClip win = LoadLobbyPose(slot.SexTag + "-Win")
                ?? LoadLobbyPose(slot.RigId + "-Win");
            // The resting guard.
            AnimationClip guard = LoadLobbyPose(slot.RigId + "-Guard")
                ?? LoadLobbyPose(slot.RigId + "-IdleGuard");
            if (win == null && guard == null)
            {
                return;
            }
            if (!EnsureOverride(slot))
            {
                return;
            }
            // Stops every coroutine on this component, including an earlier slot's pending switch
            // to guard, before starting this one.
            StopAllCoroutines();
            StartCoroutine(SelectPoseRoutine(slot, win, guard));
        }

        private System.Collections.IEnumerator SelectPoseRoutine(Slot slot,
            AnimationClip win, AnimationClip guard)
        {
            if (win != null)
            {
                SetPose(slot, win);
                // Waits one clip length in scaled time; the guard then stays until RelaxPose puts
                // the idle back.
                yield return new WaitForSeconds(win.length);
            }
            if (guard != null)
            {
                SetPose(slot, guard);
            }
        }

        /// <summary>Stops the pose routine and puts the base idle back on the slot.</summary>
        private void RelaxPose(Slot slot)
        {
            // Stops the pending win-to-guard switch so it cannot change a slot that is no longer
            // selected.
            StopAllCoroutines();
            if (slot.Override != null && slot.BaseIdle != null)
            {
                SetPose(slot, slot.BaseIdle);
            }
        }

        /// <summary>Wraps the slot's controller in an override and finds the idle clip it swaps.</summary>
        private static bool EnsureOverride(Slot slot)
        {
            // Reuses the cached override; when no idle clip was found earlier Override stays null,
            // so a later call builds a fresh one and searches again.
            if (slot.Override != null) return slot.BaseIdle != null;
            RuntimeAnimatorController runtime = slot.Animator.runtimeAnimatorController;
            AnimatorOverrideController controller = new AnimatorOverrideController(runtime)
            {
                name = runtime.name + "-Lobby"
            };
            // Which clip does THIS locomotion set call "idle"?
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>(
                controller.overridesCount);
            controller.GetOverrides(pairs);
            foreach (var pair in pairs)
            {
                // The first overridable clip whose name ends in "-Idle" becomes the clip every
                // pose swaps out.
                if (pair.Key != null && pair.Key.name.EndsWith("-Idle"))
                {
                    slot.BaseIdle = pair.Key;
                    break;
                }
            }
            // Without an idle clip nothing can be swapped, so the animator keeps its original
            // controller.
            if (slot.BaseIdle == null) return false;
            slot.Override = controller;
            // From here on the animator runs the override; mapping BaseIdle back to itself
            // restores the normal idle.
            slot.Animator.runtimeAnimatorController = controller;
            return true;
        }

        private static void SetPose(Slot slot, AnimationClip clip)
        {
            if (slot.Override == null || slot.BaseIdle == null || clip == null) return;
            // Every state that played the idle clip now plays this clip instead, without touching
            // the state machine.
            slot.Override[slot.BaseIdle] = clip;
            slot.Animator.SetFloat("Speed", 0f);
        }

        private static AnimationClip LoadLobbyPose(string name)
        {
            // Empty names return null without a bundle lookup.
            return string.IsNullOrEmpty(name)
                ? null
                : RanMapBundles.Load<AnimationClip>("Animations/Lobby/" + name);
        }

        /// <summary>Moves the selection effect to the selected column and restarts it.</summary>
        private void AttachSelectionEffect(Slot slot)
        {
            if (selectionEffect == null)
            {
                // Created once and reused for every later selection; LoadLevelUpEffect sets
                // usingBuiltGlow on every path before the fallback is built.
                selectionEffect = LoadLevelUpEffect() ?? BuildSelectionEffect();
            }
            selectionEffect.transform.SetParent(sceneRoot.transform, false);
            selectionEffect.transform.localPosition = slot.Stand;
            // The built glow is made at unit scale and scaled by the slot height; the loaded
            // prefab keeps its own size.
            selectionEffect.transform.localScale = Vector3.one * (usingBuiltGlow ? slot.Height : 1f);
            selectionEffect.SetActive(false);
            selectionEffect.SetActive(true); // restart the emission per selection
            foreach (ParticleSystem particle in selectionEffect.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clear before Play removes particles left over from the previous slot.
                particle.Clear(true);
                particle.Play(true);
            }
        }

        /// <summary>The converted level-up effect prefab when the catalog has one; null otherwise.</summary>
        private GameObject LoadLevelUpEffect()
        {
            string prefabName = RanCharEffects.PrefabFor("strLEVELUP_EFFECT");
            if (string.IsNullOrEmpty(prefabName))
            {
                usingBuiltGlow = true;
                return null;
            }
            GameObject authored = RanMapBundles.Load<GameObject>("Effects/" + prefabName);
            if (authored == null)
            {
                // Built-glow fallback: sized to the column on attach.
                Debug.LogWarning("[CharacterRoster3D] the level-up effect '" + prefabName
                    + "' has no prefab yet; the selection uses a built glow. Run "
                    + "RAN Mobile > Build Skill Effects to add it.");
                usingBuiltGlow = true;
                return null;
            }
            // Not parented yet; AttachSelectionEffect moves it under sceneRoot.
            GameObject instance = Object.Instantiate(authored);
            instance.name = "SelectionLight_" + prefabName;
            SetLayerRecursively(instance, PreviewLayer);
            usingBuiltGlow = false;
            return instance;
        }

        /// <summary>
        /// Meaningful only after LoadLevelUpEffect has run, which always happens before
        /// AttachSelectionEffect reads it.
        /// </summary>
        private bool usingBuiltGlow;

        /// <summary>A procedural selection light: an additive particle hoop around the standing
        /// column plus a pulsing point light.</summary>
        private static GameObject BuildSelectionEffect()
        {
            GameObject root = new GameObject("SelectionLight");
            root.layer = PreviewLayer;

            // Swirl: additive coins on a flat ring.
            GameObject ring = new GameObject("Swirl");
            ring.transform.SetParent(root.transform, false);
            ring.layer = PreviewLayer;
            ParticleSystem swirl = ring.AddComponent<ParticleSystem>();
            // Stopped straight after AddComponent because Unity does not allow changing
            // main.duration while the system is playing.
            swirl.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = swirl.main;
            main.duration = 2.0f;
            main.loop = true;
            main.startLifetime = 1.7f;
            main.startSpeed = 0f; // all motion comes from the module below
            main.startSize = 0.07f;
            // Warm gold.
            main.startColor = new Color(1.00f, 0.95f, 0.72f, 1f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy; // rides the column size
            main.maxParticles = 220;
            main.gravityModifier = 0f;
            var emission = swirl.emission;
            emission.rateOverTime = 60f;

            var shape = swirl.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Scaled by the slot height through the hierarchy, e.g. height 2 gives a hoop radius
            // of about 0.52.
            shape.radius = 0.26f;
            shape.radiusThickness = 0.25f; // mostly on the rim, a little wall fill
            // Turned 90° about x so the circle lies flat around the feet instead of facing the
            // camera.
            shape.rotation = new Vector3(90f, 0f, 0f);

            var velocity = swirl.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // Tangential spin carries each coin around the hoop while the vertical and
            // radial drift do the visible travel.
            velocity.orbitalY = new ParticleSystem.MinMaxCurve(1.9f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.34f, 0.72f);
            velocity.radial = new ParticleSystem.MinMaxCurve(-0.06f);

            // Brightens in, then fades to nothing.
            var color = swirl.colorOverLifetime;
            color.enabled = true;
            Gradient gold = new Gradient();
            // Alpha starts at 0, peaks at 22% of the lifetime and fades back to 0, so particles
            // never pop in or out.
            gold.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.88f, 0.55f), 0f),
                    new GradientColorKey(new Color(1f, 1f, 0.92f), 0.45f),
                    new GradientColorKey(new Color(0.75f, 0.88f, 1f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.22f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = new ParticleSystem.MinMaxGradient(gold);

            var size = swirl.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve sizeCurve = new AnimationCurve();
            sizeCurve.AddKey(0f, 0.35f);
            sizeCurve.AddKey(0.3f, 1f);
            sizeCurve.AddKey(1f, 0.15f);
            // Size multiplier rises from 0.35 to full at 30% of life, then shrinks to 0.15.
            size.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            var renderer = ring.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.material = BuildGlowMaterial();
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.sortingOrder = 1;
            swirl.Play(true);

            // Glow: soft point light near the column.
            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(root.transform, false);
            // Raised and pushed toward the camera, which sits on the +z side; scaled with the
            // effect like the hoop.
            glow.transform.localPosition = new Vector3(0f, 0.55f, 0.45f);
            glow.layer = PreviewLayer;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.93f, 0.72f);
            light.intensity = 2.4f;
            light.range = 3.2f;
            // Added after the intensity is set, because PulsingLight reads the base intensity in
            // Awake, which runs during AddComponent.
            glow.AddComponent<PulsingLight>();

            return root;
        }

        /// <summary>Additive particle material with a soft dot texture.</summary>
        private static Material BuildGlowMaterial()
        {
            // Sprites/Default is used when the Resources shader is absent.
            Shader shader = Resources.Load<Shader>("Shaders/RanEffect") ?? Shader.Find("Sprites/Default");
            Material material = new Material(shader)
            {
                name = "RosterSelectionGlow",
                mainTexture = BuildSoftDotTexture()
            };
            return material;
        }

        /// <summary>A soft round dot with a feathered edge.</summary>
        private static Texture2D BuildSoftDotTexture()
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "RosterGlowDot",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Normalised offset from the centre, -1..1 across the texture, so r reaches 1
                    // at the edge midpoints and exceeds it in the corners.
                    float dx = (x - (size - 1) * 0.5f) / ((size - 1) * 0.5f);
                    float dy = (y - (size - 1) * 0.5f) / ((size - 1) * 0.5f);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float edge = Mathf.Clamp01(1f - r);
                    // Squared falloff: full alpha at the centre, about 64 at r = 0.5, and 0 at or
                    // beyond r = 1.
                    byte a = (byte)Mathf.RoundToInt(edge * edge * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>Builds the name + level label above each column while head labels are enabled.</summary>
        public void BuildLabels(IReadOnlyList<CharacterListEntry> characters, Font font)
        {
            if (labelParent == null || characters == null) return;
            for (int i = 0; i < slots.Count; i++)
            {
                int sourceIndex = slots[i].SourceIndex;
                // Slots whose entry index is outside the given list are skipped, as are all slots
                // while ShowHeadLabels is false.
                if (sourceIndex < 0 || sourceIndex >= characters.Count || !ShowHeadLabels) continue;

                GameObject labelObject = new GameObject(string.Format("Name_{0}", sourceIndex), typeof(UI.Text));
                labelObject.transform.SetParent(labelParent, false);
                UI.Text text = labelObject.GetComponent<UI.Text>();
                text.font = font;
                text.fontSize = 26;
                text.fontStyle = FontStyle.Bold;
                text.alignment = TextAnchor.MiddleCenter;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.raycastTarget = false;
                text.color = Color.white;
                string displayName = RanCharName.Display(characters[sourceIndex].DisplayName);
                // The level line is added only for a level above zero.
                text.text = characters[sourceIndex].Level > 0
                    ? string.Format("{0}\n<Lv {1}>", displayName, characters[sourceIndex].Level)
                    : displayName;

                UI.Outline outline = labelObject.AddComponent<UI.Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
                outline.effectDistance = new Vector2(2f, -2f);

                RectTransform rect = text.rectTransform;
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(320f, 70f);
                // Stored on the slot so LateUpdate can place and tint it each frame.
                slots[i].Label = text;
            }
        }

        /// <summary>
        /// Runs after Update, so the camera eases first and labels are placed with this frame's
        /// camera.
        /// </summary>
        private void LateUpdate()
        {
            EaseCamera();

            if (rosterCamera == null || labelParent == null) return;
            Rect rect = output.rectTransform.rect;
            foreach (Slot slot in slots)
            {
                if (slot.Label == null) continue;
                // Head point is 8% above the measured height over the stand.
                Vector3 headWorld = slot.Stand + new Vector3(0f, slot.Height * 1.08f, 0f);
                Vector3 viewport = rosterCamera.WorldToViewportPoint(headWorld);
                // Labels follow their heads.
                slot.Label.rectTransform.anchoredPosition = new Vector2(
                    Mathf.Lerp(rect.xMin, rect.xMax, viewport.x),
                    Mathf.Lerp(rect.yMin, rect.yMax, viewport.y));
                // Gold for the selected slot, white for the rest.
                bool chosen = slots.IndexOf(slot) == selected;
                slot.Label.color = chosen ? new Color(1f, 0.86f, 0.36f) : Color.white;
            }
        }

        private static void SetLayerRecursively(GameObject root, int layer)
        {
            root.layer = layer;
            // Visits every descendant, inactive ones included.
            foreach (Transform child in root.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Hiding the scene root stops its camera from rendering while the roster is disabled;
        /// OnEnable shows it again.
        /// </summary>
        private void OnDisable()
        {
            if (sceneRoot != null)
            {
                sceneRoot.SetActive(false);
            }
        }

        private void OnEnable()
        {
            if (sceneRoot != null)
            {
                sceneRoot.SetActive(true);
            }
        }

        /// <summary>
        /// The camera is detached from the texture before release; the selection effect is
        /// destroyed first, then the root with the camera, lights and models under it.
        /// </summary>
        private void OnDestroy()
        {
            if (rosterCamera != null)
            {
                rosterCamera.targetTexture = null;
            }
            if (renderTexture != null)
            {
                renderTexture.Release();
            }
            if (compositeMaterial != null)
            {
                Destroy(compositeMaterial);
            }
            if (selectionEffect != null)
            {
                DestroyImmediate(selectionEffect);
            }
            if (sceneRoot != null)
            {
                DestroyImmediate(sceneRoot);
            }
        }

        /// <summary>
        /// Animates the selection point light: a gentle intensity shimmer
        /// that marks the chosen statue.
        /// </summary>
        private sealed class PulsingLight : MonoBehaviour
        {
            private Light target;
            private float baseIntensity;

            private void Awake()
            {
                target = GetComponent<Light>();
                // Intensity read once here; with no Light the base is 1 and Update does nothing.
                baseIntensity = target != null ? target.intensity : 1f;
            }

            private void Update()
            {
                if (target == null) return;
                // Slow shimmer: ±22% around 78% of the base intensity on a sine wave.
                target.intensity = baseIntensity * (0.78f + 0.22f * Mathf.Sin(Time.time * 3.1f));
            }
        }

        /// <summary>
        /// Per-model state; a reference type, so loops and methods that receive a Slot change the
        /// stored entry in place.
        /// </summary>
        private sealed class Slot
        {
            public GameObject Model;
            /// <summary>
            /// Floor point under the model in scene-root space, set by FrameRoster.
            /// </summary>
            public Vector3 Stand;
            public RanGradeGlow.GradePack Grades;
            public float Height;
            public UI.Text Label;
            /// <summary>
            /// Index into the characters list given to Build.
            /// </summary>
            public int SourceIndex;
            public Animator Animator;
            public string RigId;
            public string SexTag;           // "m" | "w" (victory pose lookup)
            /// <summary>
            /// Created lazily by EnsureOverride and reused for every later pose on this slot.
            /// </summary>
            public AnimatorOverrideController Override;
            /// <summary>
            /// The controller clip that poses replace; null means no "-Idle" clip was found.
            /// </summary>
            public AnimationClip BaseIdle;
        }
    }
}
