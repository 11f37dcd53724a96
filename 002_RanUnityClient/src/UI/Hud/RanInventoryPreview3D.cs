using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// A real 3D figure in a ui slot instead of a static icon. It assembles
    /// the character's dress, renders it through a dedicated camera into a
    /// RenderTexture driving the slot's RawImage, and poses it with the
    /// locomotion controller, weapon sheathed.
    ///
    /// Isolation: the preview camera renders only the preview layer; the
    /// model's renderers go to layer 29, and the world cameras drop that
    /// layer while the preview exists. Everything is restored and destroyed
    /// with the component.
    /// </summary>
    public sealed class RanInventoryPreview3D : MonoBehaviour
    {
        /// <summary>Model renderers; world cameras never render it.</summary>
        private const int PreviewLayer = 29;

        /// <summary>
        /// Stages sit far below the world, one slot apart along X. Slot 2, for example, is placed
        /// at (2000, -20000, 0).
        /// </summary>
        private static readonly Vector3 SceneOrigin = new Vector3(0f, -20000f, 0f);
        private const float SceneSpacing = 1000f;
        private static readonly List<RanInventoryPreview3D> live = new List<RanInventoryPreview3D>();

        private int sceneSlot;
        private RenderTexture renderTexture;
        private Camera previewCamera;
        private GameObject sceneRoot;
        private GameObject model;
        private Material composite;
        private RawImage output;
        private readonly List<Camera> maskedCameras = new List<Camera>();

        // Last built combination, so redundant Slot pushes don't rebuild
        // (every rebuild respawns the whole dress).
        private int builtSex = -1;
        private int builtClass = -1;
        private int builtFace = -1;
        private int builtHair = -1;
        private int builtWeapon = -1;
        private int builtUpper = -1;
        private int builtLower = -1;
        private int builtFoot = -1;
        private int builtHairColor = -1;

        // -2 sentinel so the first build never matches the -1
        // "no equipped override" slot id.
        private int builtUpperSid = -2;

        private int builtLowerSid = -2;
        private int builtFootSid = -2;
        private int builtWeaponSid = -2;

        // -2 sentinels: the first build never matches (bare head / bare
        // hand is the 0 default, not "unset").
        private int builtHeadMid = -2;
        private int builtHeadSid = -2;
        private int builtHandMid = -2;
        private int builtHandSid = -2;

        /// <summary>Lazy-conversion session token (stale callbacks bail).</summary>
        private int lazyGeneration;

        /// <summary>Head-only bust framing for the character window's
        /// portrait thumbnails.</summary>
        private bool headShot;

        private float headAspect = 0.75f;

        /// <summary>The camera stays enabled for this many rendered
        /// frames after a build, then auto-disables: the one-shot
        /// portrait already captured its frame, and leaving the camera
        /// on costs per-frame rendering for as long as the window
        /// exists.</summary>
        private int headFramesLeft;

        /// <summary>
        /// The lowest stage slot that no live preview occupies, so a new
        /// model and camera never overlap another live preview's.
        /// </summary>
        private static int NextFreeSlot()
        {
            // The loop always ends. With n live previews, at most n slots are taken, so a free
            // slot no higher than n is found. Slots freed in OnDestroy are reused.
            for (int slot = 0; ; slot++)
            {
                bool used = false;
                foreach (RanInventoryPreview3D other in live)
                {
                    if (other != null && other.sceneSlot == slot)
                    {
                        used = true;
                        break;
                    }
                }
                if (!used)
                {
                    return slot;
                }
            }
        }

        /// <summary>True for any live preview's camera: those are never
        /// masked as world cameras.</summary>
        private static bool IsLivePreviewCamera(Camera cam)
        {
            foreach (RanInventoryPreview3D other in live)
            {
                if (other != null && other.previewCamera == cam)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Invalidate the build memo so the next Slot push
        /// rebuilds (the lazy-conversion re-apply needs this: the
        /// memo is already set for the miss-shaped build).</summary>
        private void ForgetBuilt()
        {
            builtSex = builtClass = builtFace = builtHair = -1;
            builtWeapon = builtUpper = builtLower = builtFoot = builtHairColor = -1;
            builtUpperSid = builtLowerSid = builtFootSid = builtWeaponSid = -2;
            builtHeadMid = builtHeadSid = -2;
            builtHandMid = builtHandSid = -2;
        }

        /// <summary>
        /// Turn the UI into a live figure rendered into a RenderTexture.
        /// </summary>
        public static RanInventoryPreview3D Create(RawImage target)
        {
            if (target == null)
            {
                return null;
            }
            // Build prepares an empty stage only. Nothing is drawn until SetAppearance supplies a
            // model.
            RanInventoryPreview3D preview = target.gameObject.AddComponent<RanInventoryPreview3D>();
            preview.output = target;
            preview.Build();
            return preview;
        }

        /// <summary>
        /// Portrait-thumbnail mode for the character window: a close shot
        /// of the HEAD, one-shot, at the given aspect. Same dress pipeline
        /// as the inventory preview.
        /// </summary>
        public static RanInventoryPreview3D CreateHeadShot(RawImage target, float aspect)
        {
            if (target == null)
            {
                return null;
            }
            RanInventoryPreview3D preview = target.gameObject.AddComponent<RanInventoryPreview3D>();
            preview.output = target;
            preview.headShot = true;
            preview.headAspect = aspect;
            preview.Build();
            // One-shot portrait: the camera only runs for a few frames
            // after each build.
            preview.previewCamera.enabled = false;
            return preview;
        }

        /// <summary>
        /// Head-shot camera tracking: re-frame the head on each of the
        /// remaining capture frames, then switch the camera off.
        /// </summary>
        private void LateUpdate()
        {
            if (!headShot || headFramesLeft <= 0)
            {
                return;
            }
            if (model != null)
            {
                FrameHead();
            }
            // The decrement runs only when the count is above zero. Four frames after a build, the
            // camera turns off on the fourth LateUpdate.
            if (--headFramesLeft == 0 && previewCamera != null)
            {
                previewCamera.enabled = false;
            }
        }

        private void Build()
        {
            // Portrait-shaped target at a 768-tall reference height
            // (320 for head shots), width from the slot's aspect.
            Vector2 size = output.rectTransform.rect.size;
            // The layout rect can still be zero-sized before the first layout pass, so sizeDelta
            // is tried next. If both are degenerate, the aspect defaults to 0.6.
            if (size.x < 1f || size.y < 1f)
            {
                size = output.rectTransform.sizeDelta;
            }
            float aspect = size.x > 1f && size.y > 1f ? size.x / size.y : 0.6f;
            // Head shots use the requested aspect; the paperdoll keeps
            // the slot's aspect.
            if (headShot)
            {
                aspect = headAspect;
            }
            int height = headShot ? 320 : 768;
            // A 300x400 slot gives aspect 0.75, so the paperdoll is 576x768. A head shot at aspect
            // 0.75 is 240x320. Very narrow or very wide aspects are clamped to between 128 and
            // 1024 pixels wide.
            int width = Mathf.Clamp(Mathf.RoundToInt(height * aspect), 128, 1024);
            renderTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32) { name = headShot ? "HudPortraitRT" : "InventoryPreviewRT", antiAliasing = 1 };
            renderTexture.Create();
            output.texture = renderTexture;
            // The composite material premultiplies rgb in the pixel
            // shader, so the RenderTexture stays straight alpha and
            // color.a fades the preview uniformly.
            output.color = Color.white;
            // The figure must not swallow clicks meant for the slot underneath.
            output.raycastTarget = false;
            output.material = LoadComposite();

            // The camera, lights and model all live under this root, so destroying it tears down
            // the whole stage.
            sceneRoot = new GameObject("InventoryPreviewScene");
            // Free stage slot: the model and camera must not overlap
            // ANY live preview's model and camera.
            sceneSlot = NextFreeSlot();
            // The slot is picked before this preview joins the list, so its own default sceneSlot
            // of 0 cannot make slot 0 look taken. Joining before the camera exists lets later
            // previews see this camera as a preview camera and leave it unmasked.
            live.Add(this);
            sceneRoot.transform.position = SceneOrigin + new Vector3(SceneSpacing * sceneSlot, 0f, 0f);

            // Until the first framing, the camera sits at the stage origin.
            GameObject cameraObject = new GameObject("InventoryPreviewCamera");
            cameraObject.transform.SetParent(sceneRoot.transform, false);
            previewCamera = cameraObject.AddComponent<Camera>();
            previewCamera.targetTexture = renderTexture;
            previewCamera.aspect = aspect;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            // A fully transparent clear lets the window art show around the figure.
            previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            previewCamera.orthographic = true;
            previewCamera.cullingMask = 1 << PreviewLayer;
            // The camera looks back along -Z so the model faces the screen.
            previewCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            // Key light plus a soft fill, both limited to the preview layer.
            AddLight("Key", 1.05f, new Vector3(22f, -155f, 0f));
            AddLight("Fill", 0.40f, new Vector3(12f, -25f, 0f));

            MaskFromWorldCameras();
        }

        private void AddLight(string name, float intensity, Vector3 euler)
        {
            GameObject lightObject = new GameObject("InventoryPreview" + name + "Light");
            lightObject.transform.SetParent(sceneRoot.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.cullingMask = 1 << PreviewLayer;
            lightObject.transform.rotation = Quaternion.Euler(euler);
        }

        /// <summary>
        /// The ui shader's premultiplying twin: takes straight alpha and
        /// premultiplies in the pixel shader.
        /// </summary>
        private Material LoadComposite()
        {
            Shader shader = Shader.Find("RAN/UIPremultiplied")
                            ?? Resources.Load<Shader>("Shaders/RanUIPremultiplied");
            // With no material, the RawImage uses Unity's default UI material.
            if (shader == null)
            {
                Debug.LogWarning("[RanInventoryPreview3D] RAN/UIPremultiplied is missing; the preview falls back to the default UI composite and will look washed out against the window art.");
                return null;
            }
            composite = new Material(shader) { name = "InventoryPreviewComposite" };
            return composite;
        }

        /// <summary>
        /// World cameras stop rendering the preview layer while this
        /// preview exists; every camera masked here is restored in
        /// OnDestroy.
        /// </summary>
        private void MaskFromWorldCameras()
        {
            // Camera.allCameras lists only cameras enabled at this moment.
            foreach (Camera camera in Camera.allCameras)
            {
                // Other live preview cameras are excluded: head-shot
                // windows coexist and need the preview layer.
                if (camera != previewCamera && camera != null
                    && !IsLivePreviewCamera(camera)
                    && (camera.cullingMask & (1 << PreviewLayer)) != 0)
                {
                    camera.cullingMask &= ~(1 << PreviewLayer);
                    maskedCameras.Add(camera);
                }
            }
        }

        /// <summary>
        /// Drag turn: the character turns on its feet, not the camera.
        /// </summary>
        public void Turn(float degrees)
        {
            if (model != null)
            {
                // The figure turns about its own vertical axis at its root pivot. The camera stays
                // fixed.
                model.transform.Rotate(0f, degrees, 0f, Space.Self);
            }
        }

        /// <summary>
        /// Dress the figure with the shown combination: (re)builds only
        /// when it actually changed. mid 0 = the class default.
        /// </summary>
        public void SetAppearance(
            int sex,
            int classIndex,
            int face,
            int hair,
            int weaponMid,
            int upperMid,
            int lowerMid,
            int footMid,
            int hairColor,
            int upperSid = -1,
            int lowerSid = -1,
            int footSid = -1,
            int weaponSid = -1,
            int headMid = 0,
            int headSid = -1,
            int handMid = 0,
            int handSid = -1)
        {
            // The memo is honoured only while a model exists. After a failed assemble, the next
            // push always retries, even with identical arguments.
            if (model != null
                && sex == builtSex
                && classIndex == builtClass
                && face == builtFace
                && hair == builtHair
                && weaponMid == builtWeapon
                && upperMid == builtUpper
                && lowerMid == builtLower
                && footMid == builtFoot
                && hairColor == builtHairColor
                && upperSid == builtUpperSid
                && lowerSid == builtLowerSid
                && footSid == builtFootSid
                && weaponSid == builtWeaponSid
                && headMid == builtHeadMid
                && headSid == builtHeadSid
                && handMid == builtHandMid
                && handSid == builtHandSid)
            {
                return;
            }

            if (model != null)
            {
                Destroy(model);
            }

            // Assemble inside a lazy-content miss scope: when parts are
            // not on disk yet, the build is miss-shaped, and the preview
            // rebuilds once the missing parts are ready.
            bool lazyScope = RanLazyContent.Enabled;
            List<RanLazyContent.MissKey> misses = null;
            using (RanLazyContent.MissScope scope = RanLazyContent.BeginScope("invprev", RanLazyContent.Prio.Self))
            {
                model = CharacterCreation.CharacterAssembler.Assemble(
                    sex,
                    classIndex,
                    face,
                    hair,
                    weaponMid,
                    upperMid,
                    lowerMid,
                    footMid,
                    hairColor,
                    upperSid,
                    lowerSid,
                    footSid,
                    weaponSid,
                    0,
                    -1,
                    false,
                    headMid,
                    headSid,
                    handMid,
                    handSid,
                    0,
                    -1,
                    GameSession.WornAt(19).AppearanceId.Item1,
                    GameSession.WornAt(19).AppearanceId.Item2);
                if (lazyScope && scope.Count > 0)
                {
                    misses = new List<RanLazyContent.MissKey>(scope.Misses);
                }
            }
            // Generation token: a newer Slot push makes an older pending
            // re-apply no-op.
            if (lazyScope)
            {
                // The generation advances on every build while lazy content is enabled, even one
                // with no misses. Any later push therefore silences a re-apply that an earlier
                // push registered.
                int generation = ++lazyGeneration;
                if (misses != null)
                {
                    // The memo is cleared before the callback is registered, so a repeat push in
                    // the meantime also rebuilds instead of matching the earlier combination.
                    ForgetBuilt();
                    RanLazyContent.WhenReady("invprev", misses, this, () =>
                    {
                        // Unity's overloaded equality makes a destroyed component compare equal to
                        // null, so a callback that fires after teardown returns here.
                        if (this == null || generation != lazyGeneration)
                        {
                            return;
                        }

                        // Rebuild even when the combination is THE SAME
                        // one that missed: clearing the memo is the
                        // difference.
                        ForgetBuilt();
                        SetAppearance(
                            sex, classIndex, face, hair,
                            weaponMid, upperMid, lowerMid, footMid, hairColor,
                            upperSid, lowerSid, footSid, weaponSid,
                            headMid, headSid, handMid, handSid);
                    }, RanLazyContent.Prio.Self);
                }
            }
            if (model == null)
            {
                Debug.LogError("[RanInventoryPreview3D] could not assemble the character "
                               + $"(class {classIndex}, sex {sex}); the preview stays empty.");
                return;
            }
            // The memo is written only for a complete build. A miss-shaped figure never counts as
            // built, so pushing the same combination again rebuilds it.
            if (misses == null)
            {
                builtSex = sex;
                builtClass = classIndex;
                builtFace = face;
                builtHair = hair;
                builtWeapon = weaponMid;
                builtUpper = upperMid;
                builtLower = lowerMid;
                builtFoot = footMid;
                builtHairColor = hairColor;
                builtUpperSid = upperSid;
                builtLowerSid = lowerSid;
                builtFootSid = footSid;
                builtWeaponSid = weaponSid;
                builtHeadMid = headMid;
                builtHeadSid = headSid;
                builtHandMid = handMid;
                builtHandSid = handSid;
            }

            model.name = "InventoryPreviewCharacter";
            // The pose is sampled before the figure is parented. After that, worldPositionStays
            // false and the zeroed local transform place it exactly at the stage origin.
            StandAtEase(model, sex, weaponMid, weaponSid);
            model.transform.SetParent(sceneRoot.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // Grade glow from the session's grade pack.
            try
            {
                // The glow is attached before the layer pass below, so anything it adds under the
                // model also lands on the preview layer.
                RanGradeGlow.Attach(model, RanGradeGlow.GradePack.FromGameSession());
            }
            catch (System.Exception gradeIssue)
            {
                // The figure already exists; a glow failure must never
                // leave the window without its paperdoll.
                Debug.LogWarning("[RanInventoryPreview3D] grade chain failed on the paperdoll: " + gradeIssue.Message);
            }
            // Every descendant, active or not, goes to the preview layer. The preview camera and
            // both lights see only this layer.
            SetLayerRecursively(model, PreviewLayer);
            if (headShot)
            {
                FrameHead();
                previewCamera.enabled = true;
                // Camera stays live for this many frames, then
                // auto-disables in LateUpdate, which also re-frames the
                // head on each of them.
                headFramesLeft = 4;
            }
            else
            {
                Frame();
            }

            // The preview figure needs no colliders.
            Collider[] colliders = model.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                colliders[index].enabled = false;
            }
        }

        /// <summary>
        /// Standing pose: the locomotion controller idles at Speed 0 out
        /// of combat, is evaluated once and then switched off so the pose
        /// stays fixed. The weapon is shown sheathed.
        /// </summary>
        private static void StandAtEase(GameObject figure, int sex, int weaponMid, int weaponSid)
        {
            try
            {
                RuntimeAnimatorController controller = World.WorldSceneBuilder.LoadLocomotionController(
                    sex, weaponMid, weaponSid, 0, 0, false);
                if (controller != null)
                {
                    Animator animator = figure.GetComponent<Animator>();
                    if (animator == null)
                    {
                        animator = figure.AddComponent<Animator>();
                    }
                    animator.runtimeAnimatorController = controller;
                    animator.applyRootMotion = false;
                    // No culling on a one-figure stage.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // Only parameters the controller really declares, with the matching type, are
                    // set. Unity logs a warning for a parameter that does not exist.
                    foreach (AnimatorControllerParameter parameter in animator.parameters)
                    {
                        if (parameter.name == "Speed" && parameter.type == AnimatorControllerParameterType.Float)
                        {
                            animator.SetFloat("Speed", 0f);
                        }
                        if (parameter.name == "InCombat" && parameter.type == AnimatorControllerParameterType.Bool)
                        {
                            animator.SetBool("InCombat", false);
                        }
                    }
                    // Rebind resets the animator to the new controller's default state before the
                    // pose is sampled.
                    animator.Rebind();
                    animator.Update(0f);
                    // Two passes settle the pose; then the controller
                    // stays OFF so the sampled pose does not drift.
                    animator.Update(0.020000f);
                    animator.enabled = false;
                }
                else
                {
                    Debug.LogWarning("[RanInventoryPreview3D] no locomotion controller; the figure keeps its bind pose.");
                }
            }
            catch (System.Exception stanceIssue)
            {
                Debug.LogWarning("[RanInventoryPreview3D] stand pose failed: " + stanceIssue.Message);
            }

            // Paperdolls show the weapon SHEATHED.
            RanWeaponCarry.SetDrawn(figure, false);
        }

        /// <summary>
        /// Fit the whole body into the orthographic frame: the body
        /// counts, the held weapon and particle, trail and line renderers
        /// do not, unless nothing else is left to measure.
        /// </summary>
        private void Frame()
        {
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return;
            }
            Bounds bounds = new Bounds();
            bool first = false;
            for (int index = 0; index < renderers.Length; index++)
            {
                if (UnderWeapon(renderers[index].transform))
                {
                    continue;
                }

                if (renderers[index] is ParticleSystemRenderer
                    || renderers[index] is TrailRenderer
                    || renderers[index] is LineRenderer)
                {
                    continue;
                }

                if (!first)
                {
                    bounds = renderers[index].bounds;
                    first = true;
                }
                else
                {
                    bounds.Encapsulate(renderers[index].bounds);
                }
            }

            // Only weapon and effect renderers were found, so every renderer is measured after
            // all. At least one exists, because the empty case returned above.
            if (!first)
            {
                bounds = renderers[0].bounds;
                for (int index = 1; index < renderers.Length; index++)
                {
                    bounds.Encapsulate(renderers[index].bounds);
                }
            }

            // The camera centers on the measured bounds, sized to their
            // half height.
            float halfHeight = Mathf.Max(0.1f, bounds.extents.y);
            previewCamera.orthographicSize = halfHeight;
            // With the camera turned 180 degrees, 30 units toward +Z is in front of the figure,
            // well inside the 200 far plane.
            previewCamera.transform.position = new Vector3(bounds.center.x, bounds.center.y, bounds.center.z + 30f);
            previewCamera.nearClipPlane = 0.05f;
            previewCamera.farClipPlane = 200f;
        }

        /// <summary>
        /// Portrait framing for the character-window thumbnails: the
        /// frame is 30% of the body height, centered horizontally on the
        /// head. The Bip01 Head bone's height gives the body height; a
        /// model with no usable head bone estimates it from the body
        /// bounds.
        /// </summary>
        private void FrameHead()
        {
            Bounds bounds = new Bounds();
            bool first = false;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                if (UnderWeapon(renderers[index].transform))
                {
                    continue;
                }

                if (renderers[index] is ParticleSystemRenderer
                    || renderers[index] is TrailRenderer
                    || renderers[index] is LineRenderer)
                {
                    continue;
                }

                if (!first)
                {
                    bounds = renderers[index].bounds;
                    first = true;
                }
                else
                {
                    bounds.Encapsulate(renderers[index].bounds);
                }
            }

            // With no body renderer, the full-body framing is used. With no renderers at all, that
            // framing leaves the camera where it was.
            if (!first)
            {
                Frame();
                return;
            }

            // Head bone, under either naming.
            Transform head = null;
            Transform[] transforms = model.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                if (transforms[index].name == "Bip01 Head" || transforms[index].name == "Bip01_Head")
                {
                    head = transforms[index];
                    break;
                }
            }

            // The model root sits at the stage origin, so its height is the feet line.
            float groundY = model.transform.position.y;
            float headY;
            float headX;
            float bodyHeight;
            // A head bone at or just above the feet is treated as unusable, and the body bounds
            // are used instead.
            if (head != null && head.position.y > groundY + 0.01f)
            {
                headY = head.position.y;
                headX = head.position.x;
                // The head bone is taken to sit at 0.87 of the body height. A head 1.566 above the
                // ground gives a body 1.8 tall.
                bodyHeight = (headY - groundY) / 0.87f;
            }
            else
            {
                bodyHeight = Mathf.Max(0.1f, bounds.size.y);
                headY = groundY + bodyHeight * 0.87f;
                headX = bounds.center.x;
            }

            // Frame = 30% of the body height, reaching from 0.24 body
            // heights below the head bone to 0.06 above it; horizontally
            // the face is centered.
            float halfHeight = bodyHeight * 0.15f;
            float cameraY = headY + bodyHeight * 0.06f - halfHeight;
            previewCamera.orthographicSize = halfHeight;
            previewCamera.transform.position = new Vector3(headX, cameraY, bounds.center.z + 30f);
            previewCamera.nearClipPlane = 0.05f;
            previewCamera.farClipPlane = 200f;
        }

        /// <summary>True if the transform lives under a "Weapon" holder
        /// of the figure: weapon bounds are kept out of the framing.</summary>
        private bool UnderWeapon(Transform t)
        {
            // The walk stops at the model root, so a "Weapon" object above the figure never
            // counts.
            for (Transform step = t; step != null && step != model.transform; step = step.parent)
            {
                if (step.name == "Weapon")
                {
                    return true;
                }
            }
            return false;
        }

        private static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        private void OnDestroy()
        {
            // Leaving the list first frees this stage slot and this camera for previews created
            // afterwards.
            live.Remove(this);
            foreach (Camera camera in maskedCameras)
            {
                if (camera != null)
                {
                    camera.cullingMask |= 1 << PreviewLayer;
                }
            }
            maskedCameras.Clear();
            if (sceneRoot != null)
            {
                Destroy(sceneRoot);
            }
            // Composite exists only when the shader was found.
            if (composite != null)
            {
                Destroy(composite);
            }
            if (renderTexture != null)
            {
                // The GPU memory is released before the asset itself is destroyed.
                renderTexture.Release();
                Destroy(renderTexture);
            }
        }
    }
}
