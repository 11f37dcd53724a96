/*
 * Renders a 3D character preview into a RenderTexture that a UI RawImage displays, using a
 * separate scene root with an orthographic camera and two directional lights that see only the
 * preview layer. Attach sizes the texture, builds that scene and loads the first model. ApplyStyle
 * and ApplyWornStyle update the stored selection and rebuild the model, but only once the scene
 * exists, so Attach must run first for anything to appear. LoadSelection assembles the model,
 * poses it idle, moves it onto the preview layer and frames it, and retries later when lazily
 * loaded content is still missing. Drag, scroll and two-finger pinch change yaw and zoom, and
 * LateUpdate pushes the framing to the camera every frame.
 */
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.CharacterCreation;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Light = UnityEngine.Light;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using Touchscreen = UnityEngine.InputSystem.Touchscreen;

namespace RanUnityClient.UI
{
    public sealed class CharacterPreview3D : MonoBehaviour, IDragHandler, IScrollHandler
    {
        /// <summary>
        /// The camera's culling mask and both lights are limited to this layer, and every loaded
        /// model is moved onto it, so world objects on other layers stay out of the preview.
        /// </summary>
        private const int PreviewLayer = 30;
        /// <summary>
        /// Degrees of yaw per pixel of horizontal drag, so a 100 px drag turns the model 35
        /// degrees.
        /// </summary>
        private const float DragRotateSpeed = 0.35f;
        private const float ScrollZoomSpeed = 0.05f;
        private const float PinchZoomSpeed = 0.01f;
        /// <summary>
        /// Bounds for the user-driven zoomMultiplier only; pageZoom has its own 0.15 to 3 clamp in
        /// SetFraming.
        /// </summary>
        private const float MinZoom = 0.4f;
        private const float MaxZoom = 2.5f;

        private RenderTexture       renderTexture;
        private GameObject          sceneRoot;
        private GameObject          modelRoot;
        private Camera              previewCamera;

        /// <summary>
        /// Both stay at these defaults until FrameImportedModel measures a real model.
        /// </summary>
        private float baseOrthoSize = 8.0f;
        private float modelHeight   = 16.0f;
        private float zoomMultiplier = 1.0f;

        // Page-sized framing for the hero panel: a zoom applied from the first frame and
        // a vertical focus point (fraction of the model's height where the camera aims). Set via
        // SetFraming and multiplied onto the zoomMultiplier-driven framing.
        private float pageZoom  = 1.0f;
        private float pageFocus = 0.0f;

        private float userYaw;
        /// <summary>
        /// Holds the previous frame's finger distance in x; y is unused. Null means no pinch is in
        /// progress.
        /// </summary>
        private Vector2? lastPinchTouchPositionsDistance;

        private int school;
        private int sex;
        private int face;
        private int hair;
        private int hairColor;
        private int schoolId;

        // When set, LoadSelection bakes the caller's equipped parts into the preview model instead of the starter kit.
        private bool hasWornOverride;
        private int wornUpperMid, wornLowerMid, wornFootMid, wornWeaponMid, wornHeadMid;
        /// <summary>
        /// A sid of -1 marks a slot with no sub-id.
        /// </summary>
        private int wornUpperSid = -1, wornLowerSid = -1, wornFootSid = -1, wornWeaponSid = -1, wornHeadSid = -1;

        /// <summary>
        /// Incremented on every lazy-mode load; a deferred rebuild callback runs only if its
        /// captured value still matches, so an older load cannot overwrite a newer one.
        /// </summary>
        private int lazyGeneration;
        /// <summary>
        /// Assigned once per instance from the static serial, so each preview registers its
        /// lazy-content waits under its own stable key.
        /// </summary>
        private string lazyKey;
        private static int lazyKeySerial;

        public void Attach(RawImage output)
        {
            // Size fallback chain: the laid-out rect, then sizeDelta, then the full screen, used
            // when the rect is not laid out yet.
            var rect = output.rectTransform.rect.size;
            if (rect.x < 1f || rect.y < 1f)
                rect = output.rectTransform.sizeDelta;
            if (rect.x < 1f || rect.y < 1f)
                rect = new Vector2(Screen.width, Screen.height);

            var aspect = rect.x > 1f && rect.y > 1f ? rect.x / rect.y : 1f;
            // Texture height follows the screen height, clamped to 256..1024, and width follows
            // the aspect. For example a 1440 px screen and a 0.5 aspect give 1024 x 512.
            var height = Mathf.Clamp(Screen.height, 256, 1024);
            var width = Mathf.Clamp(Mathf.RoundToInt(height * aspect), 128, 2048);

            // 16-bit depth buffer with no MSAA.
            renderTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {
                name = "CharacterPreviewRenderTexture",
                antiAliasing = 1
            };
            renderTexture.Create();

            output.texture = renderTexture;
            output.color = Color.white;
            BuildScene();
            LoadSelection();
        }

        /// <summary>Page-sized framing applied from the first frame (SetActive order is unreliable).</summary>
        public void SetFraming(float zoom, float focusHeightFraction)
        {
            // Resetting zoomMultiplier drops any earlier user scroll or pinch, so the page framing
            // applies as given.
            pageZoom  = Mathf.Clamp(zoom, 0.15f, 3f);
            pageFocus = focusHeightFraction;
            zoomMultiplier = 1f;
            ApplyFraming();
        }

        public void ApplyStyle(int newSchool, int newSex, int newFace, int newHair, int newSchoolId = 0, int newHairColor = 0)
        {
            // Out-of-range inputs are clamped rather than rejected: class to 0..19, sex to 0..1,
            // face and hair to non-negative, school id to 0..2. Hair colour is not clamped.
            var classCountClamp = 20;
            newSchool = Mathf.Clamp(newSchool, 0, classCountClamp - 1);
            newSex   = Mathf.Clamp(newSex, 0, 1);
            newFace  = Mathf.Max(0, newFace);
            newHair  = Mathf.Max(0, newHair);
            newSchoolId = Mathf.Clamp(newSchoolId, 0, 2);
            // Nothing changed and a normal (non-worn) model is already shown, so no rebuild is
            // needed.
            if (school == newSchool && sex == newSex && face == newFace && hair == newHair && schoolId == newSchoolId
                && hairColor == newHairColor && !hasWornOverride && modelRoot != null)
                return;

            // Only the hair colour changed: retint the current model in place instead of rebuilding it.
            var onlyRgbTintChanged = school == newSchool && sex == newSex && face == newFace && hair == newHair
                && schoolId == newSchoolId && !hasWornOverride && modelRoot != null;

            school      = newSchool;
            sex         = newSex;
            face        = newFace;
            hair        = newHair;
            hairColor   = newHairColor;
            schoolId    = newSchoolId;
            // Switching back to the starter-kit path clears the worn override.
            hasWornOverride = false;
            wornHeadMid = 0; wornHeadSid = -1;   // a style change reverts any preview-worn head gear

            // Only reached when hair colour alone differs.
            if (onlyRgbTintChanged)
            {
                ApplyHairColor();
                return;
            }

            // Before Attach there is no scene; the stored values are used when Attach calls
            // LoadSelection.
            if (sceneRoot != null)
                LoadSelection();
        }

        /// <summary>Shows the given class and sex with the given equipped parts (0 = empty slot) baked onto the model. Same face/hair handling as ApplyStyle.</summary>
        public void ApplyWornStyle(int classIndex, int newSex, int newFace, int newHair,
                                   int upperMid, int lowerMid, int footMid, int weaponMid, int newHairColor = 0,
                                   int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
                                   int headMid = 0, int headSid = -1)
        {
            // Unlike ApplyStyle there is no unchanged-input check, so every call rebuilds once the
            // scene exists. schoolId keeps its previous value.
            school    = Mathf.Clamp(classIndex, 0, 19);
            sex       = Mathf.Clamp(newSex, 0, 1);
            face      = Mathf.Max(0, newFace);
            hair      = Mathf.Max(0, newHair);
            hairColor = newHairColor;
            hasWornOverride = true;
            wornUpperMid  = upperMid;
            wornLowerMid  = lowerMid;
            wornFootMid   = footMid;
            wornWeaponMid = weaponMid;
            wornUpperSid  = upperSid;
            wornLowerSid  = lowerSid;
            wornFootSid   = footSid;
            wornWeaponSid = weaponSid;
            wornHeadMid   = headMid;
            wornHeadSid   = headSid;

            if (sceneRoot != null)
                LoadSelection();
        }

        private void BuildScene()
        {
            sceneRoot = new GameObject("CharacterPreviewScene");

            var camObj = new GameObject("CharacterPreviewCamera");
            // The scene root is a separate top-level object, not a child of this component, which
            // is why OnEnable, OnDisable and OnDestroy manage it explicitly.
            camObj.transform.SetParent(sceneRoot.transform, false);
            previewCamera = camObj.AddComponent<Camera>();
            previewCamera.targetTexture   = renderTexture;
            if (renderTexture != null && renderTexture.height > 0)
                previewCamera.aspect = (float)renderTexture.width / renderTexture.height;
            previewCamera.clearFlags      = CameraClearFlags.SolidColor;
            // A fully transparent clear colour lets the RawImage show only the character over the
            // UI behind it.
            previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            previewCamera.orthographic    = true;
            previewCamera.cullingMask     = 1 << PreviewLayer;
            // The camera sits 30 units along +z looking at the origin, where FrameImportedModel
            // centres the model.
            camObj.transform.position     = new Vector3(0f, 0f, 30f);
            camObj.transform.LookAt(Vector3.zero);

            var keyObj = new GameObject("CharacterPreviewKeyLight");
            keyObj.transform.SetParent(sceneRoot.transform, false);
            var keyLight = keyObj.AddComponent<Light>();
            keyLight.type        = LightType.Directional;
            keyLight.intensity   = 1.8f;
            keyLight.cullingMask = 1 << PreviewLayer;
            keyObj.transform.rotation = Quaternion.Euler(25f, -30f, 0f);

            var fillObj = new GameObject("CharacterPreviewFillLight");
            fillObj.transform.SetParent(sceneRoot.transform, false);
            var fillLight = fillObj.AddComponent<Light>();
            fillLight.type        = LightType.Directional;
            fillLight.intensity   = 0.8f;
            fillLight.cullingMask = 1 << PreviewLayer;

            // Called only when no WorldNet instance exists.
            if (WorldNet.Instance == null)
                WorldSceneBuilder.ClearCharacterLight();

            fillObj.transform.rotation = Quaternion.Euler(10f, 145f, 0f);
        }

        /// <summary>
        /// Non-lazy mode destroys the old model before assembling. Lazy mode keeps it as previous
        /// and destroys it only after a new model has been built.
        /// </summary>
        private void LoadSelection()
        {
            // With lazy content enabled a failed load keeps the current model until the new one exists.
            var keepCurrent = RanLazyContent.Enabled;
            var previous = modelRoot;
            if (!keepCurrent && modelRoot != null)
                Destroy(modelRoot);

            // Start from the worn parts; the block below replaces them with the school's starter
            // kit when no worn override is set.
            var resolvedUpper = wornUpperMid; var resolvedLower = wornLowerMid; var resolvedFoot = wornFootMid; var resolvedWeapon = wornWeaponMid;
            var resolvedUpperS = wornUpperSid; var resolvedLowerS = wornLowerSid; var resolvedFootS = wornFootSid; var resolvedWeaponS = wornWeaponSid;
            var idleWeaponMid = wornWeaponMid;
            // The idle animation lookup receives sub-id 0 instead of -1 for an empty weapon slot.
            var idleWeaponSid = wornWeaponSid < 0 ? 0 : wornWeaponSid;
            if (!hasWornOverride)
            {
                // Default (non-worn) preview only — worn override bakes the caller's own equipped items.
                var v = RanUniformIndex.ResolveKit(schoolId, school);
                resolvedUpper = v.UpperMid; resolvedLower = v.LowerMid; resolvedFoot = v.FootMid;
                (int wm, int ws) = Ep7CharStyle.StarterRHand(school);
                idleWeaponMid = wm;
                // Starter weapon: a non-positive mid means none, which becomes -1 for assembly and
                // sid 0 for the idle lookup.
                idleWeaponSid = wm > 0 ? ws : 0;
                var starterSid = 1;
                resolvedFootS = starterSid; resolvedLowerS = starterSid; resolvedUpperS = starterSid;
                resolvedWeapon = wm > 0 ? wm : -1;
                resolvedWeaponS = wm > 0 ? ws : -1;
            }
            List<RanLazyContent.MissKey> missesSnapshot = null;
            GameObject loadedModel;
            // The scope records content misses during assembly. The list is copied inside the
            // using block so it can be used after the scope is disposed.
            using (RanLazyContent.MissScope s = RanLazyContent.BeginScope("preview", 0))
            {
                loadedModel = CharacterAssembler.Assemble(
                    sex, school, face, hair, resolvedWeapon, resolvedUpper, resolvedLower, resolvedFoot,
                    hairColor, resolvedUpperS, resolvedLowerS, resolvedFootS, resolvedWeaponS, 0, -1, false,
                    hasWornOverride ? wornHeadMid : 0, hasWornOverride ? wornHeadSid : -1, 0, -1, 0, -1, 0, -1, null);
                if (keepCurrent && s.Count > 0)
                    missesSnapshot = new List<RanLazyContent.MissKey>(s.Misses);
            }
            if (keepCurrent)
            {
                // Missing content: rebuild once it arrives, unless a newer load has superseded this one.
                lazyGeneration++;
                // Capture the generation for this load; the callback compares it with the field
                // when it fires.
                var generation = lazyGeneration;
                if (missesSnapshot != null)
                {
                    if (!hasWornOverride)
                        RanRuntimeCounters.Inc(RanCounter.GoldMissCreate, missesSnapshot[0].Path);
                    if (lazyKey == null)
                    {
                        lazyKeySerial++;
                        lazyKey = "preview:" + lazyKeySerial;
                    }
                    // Once the missing content arrives the whole selection is rebuilt from the
                    // current fields, not from the values used here.
                    RanLazyContent.WhenReady(lazyKey, missesSnapshot, this, () =>
                    {
                        if (generation == lazyGeneration)
                            ReapplyLastStyle();
                    }, 0);
                }

                // In lazy mode a failed build returns here and leaves the previous model on
                // screen.
                if (loadedModel == null)
                {
                    Debug.LogError($"CharacterAssembler failed to build sex={sex} class={school} face={face} hair={hair}");
                    return;
                }

                if (previous != null)
                    Destroy(previous);
            }

            modelRoot = loadedModel;
            // Reached in non-lazy mode when assembly fails; the old model is already destroyed, so
            // the preview shows nothing.
            if (modelRoot == null)
            {
                Debug.LogError($"CharacterAssembler failed to build sex={sex} class={school} face={face} hair={hair}");
                return;
            }

            modelRoot.transform.SetParent(sceneRoot.transform, false);
            modelRoot.name = "CharacterModel_ClientEP9_Assembled";
            PlayIdle(modelRoot, idleWeaponMid, idleWeaponSid);
            SetLayerRecursively(modelRoot, PreviewLayer);
            // Framing resets the local rotation to identity, so the user's yaw has to be reapplied
            // after it.
            FrameImportedModel(modelRoot);
            modelRoot.transform.localRotation = Quaternion.Euler(0f, userYaw, 0f);
        }

        private void ReapplyLastStyle()
        {
            // `this == null` relies on Unity's overloaded equality to catch a component destroyed
            // before a deferred callback fires.
            if (this == null || sceneRoot == null) return;
            LoadSelection();
        }

        /// <summary>Retints the hair of the current model in place, without reassembling it.</summary>
        private void ApplyHairColor()
        {
            CharacterAssembler.ApplyHairColor(modelRoot, hairColor);
        }

        private void PlayIdle(GameObject model, int weaponMid, int weaponSid)
        {
            // An Animator is added when the assembled model has none; if no controller is found
            // the model simply stays unanimated.
            var animator = model.GetComponent<Animator>();
            if (animator == null)
                animator = model.AddComponent<Animator>();
            var controller = WorldSceneBuilder.LoadLocomotionController(sex, weaponMid, weaponSid, 0, 0, false, school, 0, 0);
            if (controller == null)
                return;
            animator.runtimeAnimatorController = controller;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Speed is set only if the controller defines it as a float, so controllers without
            // that parameter are not written to.
            foreach (var param in animator.parameters)
            {
                if (param.type == AnimatorControllerParameterType.Float && param.name == "Speed")
                {
                    animator.SetFloat("Speed", 0f);
                    break;
                }
            }
        }

        private void FrameImportedModel(GameObject imported)
        {
            // Renderers under a child named "Weapon" are skipped so a long weapon does not shift
            // the centre or inflate the height. Inactive renderers are included.
            var renderers = imported.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => !IsUnderNamedChild(renderer.transform, imported.transform, "Weapon"))
                .ToArray();
            if (renderers.Length == 0)
                return;

            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);

            // Shifting by the negative bounds centre places the body's centre at the point the
            // camera aims at.
            imported.transform.localPosition = -bounds.center;
            imported.transform.localRotation = Quaternion.identity;

            // Height is at least 1 so a degenerate mesh cannot give a zero-size camera. A 16-unit
            // model gives an ortho size of 8.16, which is half the height plus 2% margin.
            modelHeight    = Mathf.Max(1f, bounds.size.y);
            baseOrthoSize  = modelHeight * 0.51f;
            ApplyFraming();
        }

        // Applies the orthographic size and the vertical focus point to the preview camera.
        private void ApplyFraming()
        {
            if (previewCamera == null) return;
            // For example base 8.16, user zoom 1 and page zoom 0.8 give 6.528; a smaller size
            // makes the model appear larger.
            previewCamera.orthographicSize = baseOrthoSize * zoomMultiplier * pageZoom;
            var cp = previewCamera.transform.position;
            // Only the camera height changes: focus 0 aims at the model centre, and focus 0.25 on
            // a 16-unit model raises the camera by 4 units.
            previewCamera.transform.position = new Vector3(cp.x, modelHeight * pageFocus, cp.z);
        }

        private static bool IsUnderNamedChild(Transform node, Transform root, string childName)
        {
            // Walks up the parents and stops at root without checking root's own name.
            for (var current = node; current != null && current != root; current = current.parent)
            {
                if (current.name == childName)
                    return true;
            }
            return false;
        }

        public void Turn(float degrees)
        {
            // Yaw accumulates without wrapping; the value is kept across model rebuilds.
            userYaw += degrees;
            if (modelRoot != null)
                modelRoot.transform.localRotation = Quaternion.Euler(0f, userYaw, 0f);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Subtracting the delta turns the model the opposite way to the horizontal drag.
            userYaw -= eventData.delta.x * DragRotateSpeed;
            if (modelRoot != null)
                modelRoot.transform.localRotation = Quaternion.Euler(0f, userYaw, 0f);
        }

        public void OnScroll(PointerEventData eventData)
        {
            // Positive scroll lowers the multiplier and so zooms in. A scrollDelta.y of 2 lowers
            // it by 0.1; the camera picks up the change in LateUpdate.
            zoomMultiplier = Mathf.Clamp(zoomMultiplier - eventData.scrollDelta.y * ScrollZoomSpeed, MinZoom, MaxZoom);
        }

        private void Update()
        {
            HandlePinchZoom();
        }

        private void HandlePinchZoom()
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen == null)
                return;

            var touches = touchscreen.touches;
            var activeTouches = 0;
            var firstPosition = default(Vector2);
            var secondPosition = default(Vector2);

            // Only the first two pressed touches count; further fingers are ignored.
            foreach (var touch in touches)
            {
                if (!touch.press.isPressed)
                    continue;

                if (activeTouches == 0)
                    firstPosition = touch.position.ReadValue();
                else if (activeTouches == 1)
                    secondPosition = touch.position.ReadValue();

                activeTouches += 1;
                if (activeTouches >= 2)
                    break;
            }

            if (activeTouches < 2)
            {
                // Clearing the baseline means the next pinch starts from its own distance and does
                // not jump by the gap since the last one.
                lastPinchTouchPositionsDistance = null;
                return;
            }

            var distance = Vector2.Distance(firstPosition, secondPosition);
            if (lastPinchTouchPositionsDistance.HasValue)
            {
                var previousDistance = lastPinchTouchPositionsDistance.Value.x;
                // Spreading the fingers zooms in: moving them 50 px further apart lowers the
                // multiplier by 0.5, within the clamp.
                var delta = distance - previousDistance;
                zoomMultiplier = Mathf.Clamp(zoomMultiplier - delta * PinchZoomSpeed, MinZoom, MaxZoom);
            }

            lastPinchTouchPositionsDistance = new Vector2(distance, 0f);
        }

        private void LateUpdate()
        {
            // Runs every frame so scroll and pinch changes, which only set zoomMultiplier, reach
            // the camera.
            ApplyFraming();
        }

        private static void SetLayerRecursively(GameObject root, int layer)
        {
            // Recurses into every descendant so each mesh part lands on the layer the camera
            // renders.
            root.layer = layer;
            foreach (Transform child in root.transform)
                SetLayerRecursively(child.gameObject, layer);
        }

        private void OnDisable()
        {
            // The scene root is not parented to this object, so it has to be hidden and shown
            // explicitly to stop rendering while the component is disabled.
            if (sceneRoot != null)
                sceneRoot.SetActive(false);
        }

        private void OnEnable()
        {
            if (sceneRoot != null)
                sceneRoot.SetActive(true);
        }

        private void OnDestroy()
        {
            // The camera is detached from the texture before the texture is released.
            if (previewCamera != null)
                previewCamera.targetTexture = null;

            if (renderTexture != null)
                renderTexture.Release();

            // DestroyImmediate removes the camera, lights and model now rather than at the end of
            // the frame.
            if (sceneRoot != null)
                DestroyImmediate(sceneRoot);
        }
    }
}
