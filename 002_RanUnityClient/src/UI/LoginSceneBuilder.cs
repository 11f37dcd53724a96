/*
 * Builds and swaps the pages of the pre-game lobby on one screen-space canvas named LoginCanvas.
 * These pages are the login form with its registration and language panels, server and channel
 * select, the character list with a 3D roster stage, and the two-step character creation page,
 * plus modal dialogs such as the PIN pad, patch notes, wait notice and confirm box. BuildLoginUI
 * must run first, because every other public Show method finds the canvas by name and returns
 * quietly when it is absent. Each page is a named child panel, and a Show method retires the other
 * pages by name before building, so only one lives at a time. The login form is hidden rather than
 * destroyed and comes back through ShowLoginPage. Choices reach callers through the Action
 * callbacks they pass in, and the only static state is the remembered server row and the create
 * page's selection delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Camera = UnityEngine.Camera;
using Button = UnityEngine.UI.Button;
using Font = UnityEngine.Font;
using GameObject = UnityEngine.GameObject;
using Image = UnityEngine.UI.Image;
using InputField = UnityEngine.UI.InputField;
using Mathf = UnityEngine.Mathf;
using RectTransform = UnityEngine.RectTransform;
using Sprite = UnityEngine.Sprite;
using Text = UnityEngine.UI.Text;
using Texture2D = UnityEngine.Texture2D;
using Vector2 = UnityEngine.Vector2;

namespace RanUnityClient.UI
{
    /// <summary>
    /// All members are static. Page state lives in locals captured by the button delegates that
    /// each Show method creates, so a rebuilt page starts from fresh state. The exceptions are
    /// selectedWorldIndex and createPageSelect, which outlive the page that set them.
    /// </summary>
    public static class LoginSceneBuilder
    {
        /// <summary>Model scene copies use one private layer; it must be excluded from every page camera.</summary>
        internal const int LobbyModelLayer = 30;
        /// <summary>
        /// Class icons run 0..7. ResolveClassIndex, ClassDisplayName and the row count of
        /// CharacterTypeToClassIndex all rely on this value being eight.
        /// </summary>
        private const int ClassIconCount = 8;
        /// <summary>
        /// Only the first four icons get tiles on the create page, and createPageSelect clamps the
        /// class to 0..3 to match.
        /// </summary>
        private const int OfferedClassIcons = 4;
        /// <summary>
        /// Icons at or above this value draw a whole board texture instead of a quarter of the
        /// class atlas. UsesBoard applies the test, and BoardUv gives the region.
        /// </summary>
        private const int FirstBoardIcon = 4;
        /// <summary>
        /// When this icon is selected, the create page appends its extra creation requirement to
        /// the class description.
        /// </summary>
        private const int ExtremeIcon = 4;
        /// <summary>
        /// Character select metrics in reference units at 1920x1080. They give the side margin, top
        /// and bottom margins, the bar kept clear under the profile card, the card column width,
        /// card height and gap, the create card height and the 3D stage width. Some of them are
        /// also used as plain sizes on other pages.
        /// </summary>
        private const float SelectSide = 56f;
        private const float SelectTop = 84f;
        private const float SelectBottom = 30f;
        private const float SelectBottomBar = 150f;
        private const float SelectColumnWidth = 500f;
        /// <summary>
        /// Cards step by height plus gap, which is 108 units. The third card therefore starts 216
        /// below the column top.
        /// </summary>
        private const float SelectCardHeight = 96f;
        private const float SelectCardGap = 12f;
        private const float SelectCreateHeight = 80f;
        private const float SelectStageWidth = 820f;

        // The login box sits on the right of the screen with an even margin.
        private const float LoginBoxRight = 0.94f;
        /// <summary>
        /// Login form width in reference units. The right edge sits at 94% of the canvas width, so
        /// on a 1920-wide canvas the box spans about x 1145 to 1805.
        /// </summary>
        private const float LoginBoxWidth = 660f;
        /// <summary>
        /// Inner padding of the login form and the first row offset. It also gives the left inset
        /// of the register form's first column, the channel rows on the server page and the toggle
        /// box size.
        /// </summary>
        private const float LoginBoxPad = 36f;

        /// <summary>
        /// Each ShowCreateCharacter call sets this to a delegate that closes over that page's
        /// locals, and SelectCreateChoice calls it. Nothing in this class clears it, so the
        /// delegate checks its own panel and returns false once that panel has been destroyed.
        /// </summary>
        private static Func<int, int, int, int, int, int, bool> createPageSelect;

        private const float TopChromeHeight = 144f;

        // ----------------------------------------------------------------- server select

        /// <summary>
        /// Remembered across re-opening the page. Event handlers capture the selected row's own index
        /// and server id, so construction order can never move a handler onto the wrong server.
        /// </summary>
        private static int selectedWorldIndex;

        /// <summary>
        /// Server page metrics: left margin of the server cards, card width, width of the
        /// right-hand channel box, and the channel row height and pitch. The height and pitch leave
        /// a 10-unit gap between rows.
        /// </summary>
        private const float ServerSide = 64f;
        private const float ServerCardWidth = 520f;
        private const float ServerBoxWidth = 700f;
        private const float ChannelRowHeight = 66f;
        private const float ChannelRowStep = 76f;

        /// <summary>Names of pages and dialogs drawn on the login canvas outside the login form.</summary>
        public const string PatchNotesButtonName = "PatchNotesButton";
        /// <summary>
        /// DestroyChildPanel and LoginFormShowing both look these child names up. Renaming one
        /// breaks both the replace-on-reopen path and the check for whether the form is visible.
        /// </summary>
        private const string PatchNotesPanelName = "PatchNotesPanel";
        private const string LoginWaitNoticeName = "LoginWaitNotice";

        // ------------------------------------------------------------------ page art

        internal const string LoginBackground = "UI/ep1_lobby_login";
        /// <summary>
        /// Resources paths, loaded through LoadUiSprite as either a Sprite or a Texture2D. Missing
        /// page art falls back to the login background. Missing login art falls back to a flat Deep
        /// fill.
        /// </summary>
        private const string ServerSelectBackground = "UI/ep75_lobby_server";
        private const string CharacterSelectBackground = "UI/ep1_lobby_charselect";
        private const string LoginMarkImage = "UI/ep1_login_mark";
        private const string LoginLogoImage = "UI/galdezo_logo_login";

        // Class icon (row) and sex (column: 0 male, 1 female) to the server's class index.
        private static readonly int[,] CharacterTypeToClassIndex =
        {
            { 0, 6 },
            { 1, 7 },
            { 8, 2 },
            { 9, 3 },
            { 4, 5 },
            { 10, 11 },
            { 12, 13 },
            { 14, 15 },
        };

        /// <summary>
        /// Quarters of a 2x2 school crest atlas, one per school 0..2. UV origin is bottom-left, so
        /// y 0.5 is the top row: school 0 is top-left, school 1 top-right and school 2 bottom-left.
        /// The array length also serves as the valid-school bound in ShowProfile.
        /// </summary>
        private static readonly Rect[] SchoolMarkUvs =
        {
            new Rect(0.0f, 0.5f, 0.5f, 0.5f),
            new Rect(0.5f, 0.5f, 0.5f, 0.5f),
            new Rect(0.0f, 0.0f, 0.5f, 0.5f),
        };

        /// <summary>
        /// Per-school suffix appended to the class and gender atlas paths. Callers clamp the school
        /// to 0..2 before indexing.
        /// </summary>
        private static readonly string[] SchoolArtSuffix = { "sm", "ha", "bh" };

        /// <summary>
        /// The four quarters of a class portrait atlas, indexed by class icon 0..3. Icons from
        /// FirstBoardIcon on use BoardUv instead.
        /// </summary>
        private static readonly Rect[] ClassPortraitUvs =
        {
            new Rect(0.0f, 0.5f, 0.5f, 0.5f),
            new Rect(0.5f, 0.5f, 0.5f, 0.5f),
            new Rect(0.0f, 0.0f, 0.5f, 0.5f),
            new Rect(0.5f, 0.0f, 0.5f, 0.5f),
        };

        /// <summary>
        /// Gender tile regions. Entries 0 and 1 are the male and female art for a selected tile and
        /// for the info row; entries 2 and 3 are the art on an unselected tile. Tile i picks i when
        /// selected and i + 2 otherwise.
        /// </summary>
        private static readonly Rect[] GenderPortraitUvs =
        {
            new Rect(0.020f, 0.727f, 0.220f, 0.214f),
            new Rect(0.260f, 0.707f, 0.230f, 0.200f),
            new Rect(0.520f, 0.727f, 0.220f, 0.214f),
            new Rect(0.760f, 0.707f, 0.230f, 0.200f),
        };

        /// <summary>
        /// Maps a class icon to the suffix of its description key. For example, icon 0 reads
        /// NEW_CHAR_SELECT_CLASS_DEC3 and icon 4 reads DEC0.
        /// </summary>
        private static readonly int[] ClassDescriptionIndex = { 3, 1, 2, 4, 0, 5, 6, 7 };

        // ------------------------------------------------------- class boards
        private static readonly string[] BoardStem =
        {
            "fight", "arms", "archer", "spirit", "extreme", "scientist", "assassin", "tricker",
        };

        /// <summary>
        /// Boards are sampled from their top half only: full width, from v 0.5 to 1.
        /// </summary>
        private static readonly Rect BoardUv = new Rect(0f, 0.5f, 1f, 0.5f);

        /// <summary>
        /// One server group on the server page. Channels holds its selectable channels, of which
        /// SelectServerGroup draws at most eight.
        /// </summary>
        public sealed class WorldEntry
        {
            public string Name = "";
            public bool IsNew;
            public List<ChannelEntry> Channels = new List<ChannelEntry>();
        }

        /// <summary>
        /// One channel row. ServerIndex is the value onSelectServer receives, and Full turns a
        /// click into the full-server notice instead. Open picks a green or red status light, and
        /// State with StateColor fills the right-hand text.
        /// </summary>
        public sealed class ChannelEntry
        {
            public string Label = "";
            /// <summary>
            /// Passed to the caller unchanged. It is not the row's position within Channels.
            /// </summary>
            public int ServerIndex;
            public string State = "";
            public Color StateColor = Color.white;
            public bool Open = true;
            public bool Full;
        }


        /// <summary>
        /// Finds a screen camera for the UI pages. It tries Camera.main first, then any root camera
        /// without a render texture, including inactive ones. Only when neither exists does it
        /// create a black solid-colour camera tagged MainCamera.
        /// </summary>
        internal static void EnsureCamera()
        {
            Camera camera = PageCamera(Camera.main);
            if (camera == null)
            {
                // Inactive cameras are included so that a disabled page camera is reused and
                // switched on below, rather than a second one being created beside it.
                foreach (Camera candidate in UnityEngine.Object.FindObjectsByType<Camera>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (candidate.targetTexture == null && PageCamera(candidate) != null)
                    {
                        camera = candidate;
                        break;
                    }
                }
            }

            if (camera == null)
            {
                // The MainCamera tag makes later Camera.main lookups, including the next
                // EnsureCamera call, return this same camera.
                GameObject cameraObject = new GameObject("Main Camera", typeof(Camera));
                cameraObject.tag = "MainCamera";
                camera = cameraObject.GetComponent<Camera>();
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
            }

            // activeSelf is enough here, because PageCamera only accepts root objects and a root
            // object's own flag decides whether it is active.
            if (!camera.gameObject.activeSelf)
            {
                camera.gameObject.SetActive(true);
            }

            // Clears bit 30 from the culling mask, so the page camera never draws the lobby model
            // copies. For example, a mask of everything becomes everything except 1 << 30; a mask
            // that already lacks the bit is unchanged.
            camera.cullingMask &= ~(1 << LobbyModelLayer);
            // Runs after the camera is chosen and activated, so a missing listener is added to the
            // camera that is now live.
            EnsureAudioListener(camera);
        }

        /// <summary>
        /// A page camera is a root-level camera that renders to the screen; child cameras and
        /// render-texture portrait cameras are rejected.
        /// </summary>
        private static Camera PageCamera(Camera candidate)
        {
            if (candidate == null)
            {
                return null;
            }
            if (candidate.transform.parent != null)
            {
                return null;
            }
            if (candidate.targetTexture != null)
            {
                return null;
            }

            return candidate;
        }

        /// <summary>
        /// Ensure at least one active AudioListener, adding one to the page camera if none exists.
        /// </summary>
        private static void EnsureAudioListener(Camera camera)
        {
            // Inactive listeners are listed too, but only one that is both active and enabled
            // counts as existing hearing.
            foreach (AudioListener l in UnityEngine.Object.FindObjectsByType<AudioListener>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (l.isActiveAndEnabled)
                {
                    return; // another camera (or rig) already provides hearing
                }
            }

            // A disabled listener already on the camera is left as it is; a component is added
            // only when none is present.
            if (camera.GetComponent<AudioListener>() == null)
            {
                camera.gameObject.AddComponent<AudioListener>();
            }
        }

        /// <summary>
        /// Builds the login canvas once and wires it to the LoginUIController on the
        /// LoginController object. Later code finds the canvas, its Background, LoginPanel and
        /// LanguagePanel by name, so those names are shared with ShowLoginPage, LoginFormShowing
        /// and the other Show methods. When the canvas already exists, only the background art is
        /// refreshed; no control is rebuilt and autoLogin is not acted on.
        /// </summary>
        public static void BuildLoginUI(bool autoLogin = false, bool playBackground = true, bool fadeIn = true)
        {
            RanUnityClient.Ep1.Ep1GmEffects.ClearWorldWeather();
            bool thai = RanUnityClient.World.RanLanguage.IsThai;

            // The camera and event system are ensured even when the canvas already exists, because
            // the early return below skips everything else.
            EnsureCamera();
            EnsureEventSystem();

            // GameObject.Find ignores inactive objects and any canvas renamed by
            // ApplyLoginLanguage. As a result, a canvas that is being destroyed this frame is not
            // taken for the live one.
            var existing = GameObject.Find("LoginCanvas");
            if (existing != null)
            {
                var back = existing.transform.Find("Background");
                if (back != null)
                {
                    var img = back.GetComponent<Image>();
                    if (img != null)
                        ApplyLoginBackground(img);
                }
                return;
            }

            GameObject canvasGO = new GameObject(
                "LoginCanvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            Ep1ReadableText.Ensure();

            Canvas canvas = canvasGO.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = canvasGO.GetComponent<CanvasScaler>();
            // Scales the 1920x1080 layout to the screen. A match of 0.5 blends width and height
            // logarithmically, so a 2560x1080 screen scales by the square root of 1.33 times 1.0,
            // about 1.15.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Background is created first, so it is the bottom sibling. BuildPageBand inserts
            // itself right after it, and later pages swap this image's sprite rather than adding
            // another image.
            Image background = CreateFullscreenImage(canvasGO.transform, "Background");
            ApplyLoginBackground(background);
            // The stamp is created at the top-left, and PlaceVersion moves it to the bottom-right
            // login position straight away.
            CreateVersionStamp(canvasGO.transform);
            ShowPageBand(canvasGO.transform, true);
            PlaceVersion(canvasGO.transform, true);
            if (canvasGO.GetComponent<Ep1SmallTextOk>() == null)
                canvasGO.AddComponent<Ep1SmallTextOk>();


            // Rows are stacked with fixed metrics rather than a layout group, so the panel height
            // always matches its contents.
            BladeShape loginPanel = BladeUi.Box(canvasGO.transform, "LoginPanel", 0.985f);
            var panelGO = loginPanel.gameObject;
            // Called after the panel exists because the logo takes the panel's sibling index. That
            // pushes the panel one slot later, so the panel draws above the logo.
            CreateLoginLogo(canvasGO.transform, panelGO);
            RectTransform panelRect = loginPanel.rectTransform;
            // Anchored at 94% of the width with a right-edge pivot. The box hangs to the left of
            // that point and stays vertically centred at any aspect ratio.
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(LoginBoxRight, 0.5f);
            panelRect.pivot = new Vector2(1f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;
            const float w = LoginBoxWidth;
            const float pad = LoginBoxPad; // an even margin on every side
            // y is the running distance from the box's top edge, and each PlaceBoxRow adds the row
            // height plus its gap. Traced through the rows below, y ends at 76, 168, 208, 298,
            // 362, 462, 552 and 592.
            float y = pad;
            PlaceBoxRow(BladeUi.Label(panelGO.transform, "UsernameLabel", Tr.T("ไอดี"), 24,
                BladeUi.LabelColor, TextAnchor.LowerLeft, false).rectTransform, ref y, 34f, 6f);
            InputField usernameField = CreateBladeField(panelGO.transform, "UsernameField", string.Empty,
                false);
            PlaceBoxRow(usernameField.transform as RectTransform, ref y, 72f, 20f);
            PlaceBoxRow(BladeUi.Label(panelGO.transform, "PasswordLabel", Tr.T("รหัสผ่าน"), 24,
                BladeUi.LabelColor, TextAnchor.LowerLeft, false).rectTransform, ref y, 34f, 6f);
            InputField passwordField = CreateBladeField(panelGO.transform, "PasswordField", string.Empty,
                true);
            PlaceBoxRow(passwordField.transform as RectTransform, ref y, 72f, 18f);

            // Keep the active field visible above the on-screen keyboard by shifting the LoginPanel.
            foreach (InputField formField in new[] { usernameField, passwordField })
            {
                formField.gameObject.AddComponent<RanKeyboardShift>().Panel = panelRect;
            }

            Toggle rememberToggle = CreateToggle(panelGO.transform, "RememberToggle", Tr.T("จำไอดี"));
            PlaceBoxRow(rememberToggle.transform as RectTransform, ref y, 44f, 20f);

            GameObject loginButton = BladeUi.MakeButton(panelGO.transform, "LoginButton",
                Tr.T("เข้าสู่เกม"), BladeUi.Kind.Primary, 32).gameObject;
            PlaceBoxRow(loginButton.transform as RectTransform, ref y, 86f, 14f);
            // The register and forgot buttons share one row. Both children are forced to expand,
            // so the layout group splits the row width evenly after the 10-unit spacing.
            GameObject secondaryRow = new GameObject("SecondaryRow",
                typeof(RectTransform), typeof(HorizontalLayoutGroup));
            secondaryRow.transform.SetParent(panelGO.transform, false);
            HorizontalLayoutGroup secondaryLayout = secondaryRow.GetComponent<HorizontalLayoutGroup>();
            secondaryLayout.spacing = 10f;
            secondaryLayout.childControlWidth = secondaryLayout.childControlHeight = true;
            secondaryLayout.childForceExpandWidth = secondaryLayout.childForceExpandHeight = true;
            PlaceBoxRow(secondaryRow.transform as RectTransform, ref y, 74f, 16f);
            GameObject registerNavButton = BladeUi.MakeButton(secondaryRow.transform,
                "RegisterNavButton", Tr.T("สมัคร"), BladeUi.Kind.Secondary, 0).gameObject;
            GameObject forgotButton = BladeUi.MakeButton(secondaryRow.transform, "ForgotButton",
                Tr.T("ลืมรหัสผ่าน"), BladeUi.Kind.Secondary, 0).gameObject;
            // Opens the account recovery page in the system browser; the client receives nothing
            // back from it.
            forgotButton.GetComponent<Button>().onClick.AddListener(delegate
            {
                Application.OpenURL("https://account.example/Account/Forgot");
            });
            // A plain holder row whose left and right halves are filled by the two CreateLegalLink
            // calls.
            GameObject legalRow = new GameObject("LegalRow", typeof(RectTransform));
            legalRow.transform.SetParent(panelGO.transform, false);
            PlaceBoxRow(legalRow.transform as RectTransform, ref y, 40f, 0f);
            CreateLegalLink(legalRow.transform, "PrivacyLink", Tr.T("นโยบายความเป็นส่วนตัว"), 0f,
                "https://account.example/legal/privacy");
            CreateLegalLink(legalRow.transform, "TermsLink", Tr.T("ข้อตกลงการใช้งาน"), 1f,
                "https://account.example/legal/terms");
            // Height is the final y plus the bottom pad less 4, so 592 + 36 - 4 = 624 for the rows
            // above. Adding or resizing a row therefore resizes the box with no other edit.
            panelRect.sizeDelta = new Vector2(w, y + pad - 4f);

            // Language
            GameObject langButton = BladeUi.MakeButton(canvasGO.transform, "LanguageButton",
                RanUnityClient.World.RanLanguage.IsThai ? "TH" : "EN",
                BladeUi.Kind.Secondary, 0).gameObject;
            RectTransform br = langButton.transform as RectTransform;
            BladeUi.Corner(br, new Vector2(1, 1), new Vector2(-24, -24), new Vector2(124, 72));

            // Update notes open the patch history; the button shows only when there are notes.
            GameObject patchNotesButton = BladeUi.MakeButton(canvasGO.transform, PatchNotesButtonName,
                Tr.Pick("อัปเดต", "Updates"), BladeUi.Kind.Secondary, 0).gameObject;
            // Both corner buttons use the top-right anchor. The notes button's -162 offset places
            // it beside the 124-wide language button rather than on top of it.
            BladeUi.Corner(patchNotesButton.transform as RectTransform, new Vector2(1, 1),
                new Vector2(-162, -24), new Vector2(190, 72));
            patchNotesButton.GetComponent<Button>().onClick.AddListener(RanPatchNotes.Open);
            // Sets the initial visibility only. SetPatchNotesButton changes it later without
            // rebuilding the canvas.
            patchNotesButton.SetActive(RanPatchNotes.HasNotes);

            // Language select
            GameObject langPanelGO = new GameObject("LanguagePanel", typeof(Image));
            langPanelGO.transform.SetParent(canvasGO.transform, false);
            Image langImg = langPanelGO.GetComponent<Image>();
            langImg.color = Ep1Theme.A(Ep1Theme.Deep, LoginBoxRight);
            RanUiSkin.ApplyFrame(langImg, 18);
            SetAnchoredRect(langPanelGO.GetComponent<RectTransform>(), Vector2.zero, new Vector2(560, 360));

            Text langLabel = CreateText(langPanelGO.transform, "Title",
                Tr.Pick("เลือกภาษา / Select Language", "Select Language / เลือกภาษา"),
                LobbyModelLayer, TextAnchor.MiddleCenter);
            SetAnchoredRect(langLabel.rectTransform, new Vector2(0, 120), new Vector2(520, 50));
            langLabel.color = Ep1Theme.Light;
            langLabel.fontStyle = FontStyle.Bold;

            GameObject thaiBtnGO = new GameObject("ThaiButton", typeof(Image), typeof(Button));
            thaiBtnGO.transform.SetParent(langPanelGO.transform, false);
            Image thaiBtnImg = thaiBtnGO.GetComponent<Image>();
            // The current language's button is drawn copper and the other button in the raised
            // colour, so the active choice can be read at a glance.
            thaiBtnImg.color = RanUnityClient.World.RanLanguage.IsThai
                ? Ep1Theme.A(Ep1Theme.Copper, 0.95f)
                : Ep1Theme.A(Ep1Theme.Raised, 0.95f);
            SetAnchoredRect(thaiBtnGO.GetComponent<RectTransform>(), new Vector2(0, 45), new Vector2(440, 72));
            RanUiSkin.ApplyButton(thaiBtnGO.GetComponent<Button>(), 8, true);
            Text thaiText = CreateText(thaiBtnGO.transform, "Text", "ไทย (Thai)",
                28, TextAnchor.MiddleCenter);
            Stretch(thaiText.rectTransform, 0f);
            thaiText.color = Color.white;
            thaiText.fontStyle = FontStyle.Bold;

            GameObject enBtnGO = new GameObject("EnglishButton", typeof(Image), typeof(Button));
            enBtnGO.transform.SetParent(langPanelGO.transform, false);
            Image enBtnImg = enBtnGO.GetComponent<Image>();
            enBtnImg.color = RanUnityClient.World.RanLanguage.IsThai
                ? Ep1Theme.A(Ep1Theme.Raised, 0.95f)
                : Ep1Theme.A(Ep1Theme.Copper, 0.95f);
            SetAnchoredRect(enBtnGO.GetComponent<RectTransform>(), new Vector2(0, -40), new Vector2(440, 72));
            RanUiSkin.ApplyButton(enBtnGO.GetComponent<Button>(), 8, true);
            Text enText = CreateText(enBtnGO.transform, "Text", "English",
                28, TextAnchor.MiddleCenter);
            Stretch(enText.rectTransform, 0f);
            enText.color = Color.white;
            enText.fontStyle = FontStyle.Bold;

            GameObject langCloseGO = new GameObject("LangCancelButton", typeof(Image), typeof(Button));
            langCloseGO.transform.SetParent(langPanelGO.transform, false);
            Image langCloseImg = langCloseGO.GetComponent<Image>();
            langCloseImg.color = Ep1Theme.A(Ep1Theme.Raised, 0.95f);
            SetAnchoredRect(langCloseGO.GetComponent<RectTransform>(), new Vector2(0, -130), new Vector2(300, 60));
            RanUiSkin.ApplyButton(langCloseGO.GetComponent<Button>(), 8, true);
            Text langCloseText = CreateText(langCloseGO.transform, "Text",
                Tr.Pick("ยกเลิก / Cancel", "Cancel / ยกเลิก"), 24, TextAnchor.MiddleCenter);
            Stretch(langCloseText.rectTransform, 0f);
            langCloseText.color = Color.white;

            // Built hidden. The language button's listener shows it and hides the login form.
            langPanelGO.SetActive(false);

            // Registration form: a centred 1480-wide box with two columns of labelled fields, a
            // numeric check code, a status line, and submit, cancel and reset buttons. It is built
            // hidden and takes the login form's place while open.
            BladeShape regShape = BladeUi.Box(canvasGO.transform, "RegisterPanel", 0.985f);
            GameObject regPanelGO = regShape.gameObject;
            RectTransform regRt = regShape.rectTransform;
            regRt.anchorMin = regRt.anchorMax = new Vector2(0.5f, 0.5f);
            regRt.pivot = new Vector2(0.5f, 0.5f);
            regRt.anchoredPosition = Vector2.zero;
            const float regW = 1480f;
            // The title, its accent bar and the case-sensitivity note run along the top of the
            // register box, placed from its top corners.
            BladeUi.Corner(BladeUi.Label(regPanelGO.transform, "Title",
                RanUnityClient.World.RanGameWord.Get("RAN_REGISTER_WINDOW", 0), 34,
                Ep1Theme.Light, TextAnchor.MiddleLeft, true).rectTransform,
                new Vector2(0, 1), new Vector2(58, -26), new Vector2(600, 50));
            BladeUi.Corner(BladeUi.AccentBar(regPanelGO.transform, "TitleBlade",
                new Vector2(10f, 32f)).rectTransform, new Vector2(0, 1), new Vector2(36, -35),
                new Vector2(10f, 32f));
            BladeUi.Corner(BladeUi.Label(regPanelGO.transform, "Info",
                RanUnityClient.World.RanGameText.Get("RAN_REGISTER_INFO_NOT_CASE_SENSITIVE"), 23,
                BladeUi.LabelColor, TextAnchor.MiddleRight, false).rectTransform,
                new Vector2(1, 1), new Vector2(-36, -30), new Vector2(760, 44));

            // Form metrics: the first row sits 92 below the top, rows step by 74, labels are 320
            // wide and fields are 350 wide by default.
            const float regBase = 92f, regRow = 74f, regLabel = 320f, regField = 350f;
            float regTop = regBase;

            // One labelled field of the two-column registration form.
            InputField RegRow(string fieldName, int column, int rowIndex, int labelIndex, bool secret,
                int limit, float fieldWidth = regField)
            {
                // Positions use top-left anchors. Column 0 starts at x 36 and column 1 at x 764,
                // and row r sits at y -92 - 74r. For column 1, row 2, the label lands at (764,
                // -240) and the field at (1094, -240).
                float rowX = LoginBoxPad + column * 728f;
                float rowY = -regTop - rowIndex * regRow;
                BladeUi.Corner(BladeUi.Label(regPanelGO.transform, fieldName + "Label",
                    RanUnityClient.World.RanGameWord.Get("RAN_REGISTER_WINDOW", labelIndex), 24,
                    BladeUi.LabelColor, TextAnchor.MiddleLeft, false).rectTransform,
                    new Vector2(0, 1), new Vector2(rowX, rowY), new Vector2(regLabel, 62f));
                InputField field = CreateBladeField(regPanelGO.transform, fieldName, string.Empty, secret);
                BladeUi.Corner(field.transform as RectTransform, new Vector2(0, 1),
                    new Vector2(rowX + regLabel + 10f, rowY), new Vector2(fieldWidth, 62f));
                field.characterLimit = limit;
                field.gameObject.AddComponent<RanKeyboardShift>().Panel = regRt;
                return field;
            }

            // Label indices are positions in the RAN_REGISTER_WINDOW word list. Index 0 is the
            // title and submit caption, 13 the reset caption and 14 the cancel caption, so each
            // row's number must match its field.
            InputField regUserField = RegRow("RegUsernameField", 0, 0, 1, false, 20, 350);
            InputField regPassField = RegRow("RegPasswordField", 0, 1, 2, true, 20, 350);
            InputField regConfirmField = RegRow("RegConfirmField", 0, 2, 3, true, 20, 350);
            InputField regPinField = RegRow("RegPinField", 0, 3, 4, true, 20, 350);
            InputField regPinConfirmField = RegRow("RegPinConfirmField", 0, 4, 5, true, 20, 350);
            // The check-code field sits beside the displayed code, so it is narrower at 220. It
            // holds at most five digits, which matches every generated code.
            InputField regCaptchaField = RegRow("RegCaptchaField", 0, 5, 9, false, 5, 220); // checkNum
            regCaptchaField.contentType = InputField.ContentType.IntegerNumber;
            InputField regMailField = RegRow("RegMailField", 1, 0, 6, false, 50, 350);
            regMailField.contentType = InputField.ContentType.EmailAddress;
            InputField regNameField = RegRow("RegFullNameField", 1, 1, 15, false, 50, 350);
            InputField regSaField = RegRow("RegSaField", 1, 2, 7, true, 20, 350);         // saPass
            InputField regSaConfirmField = RegRow("RegSaConfirmField", 1, 3, 8, true, 20, 350);
            InputField regReferralField = RegRow("RegReferralField", 1, 4, 17, false, 10, 350); // referrer
            regReferralField.contentType = InputField.ContentType.IntegerNumber;
            // The referral row and its label follow the server's "referral" feature flag.
            RanUnityClient.Ep1.Ep7FeatureState.Bind(regReferralField.gameObject, "referral");
            // The label is found by the name RegRow gave it, the field name plus "Label". Renaming
            // the referral row therefore breaks this Find.
            RanUnityClient.Ep1.Ep7FeatureState.Bind(
                regPanelGO.transform.Find("RegReferralFieldLabel").gameObject, "referral");
            // Holds the current code. The local functions capture the variable itself, so
            // SubmitRegistration always compares against the latest code after a reset.
            string regCaptcha = "";
            Text regCaptchaCode = BladeUi.Label(regPanelGO.transform, "CaptchaCode", "", 34,
                Ep1Theme.Accent, TextAnchor.MiddleLeft, true);
            BladeUi.Corner(regCaptchaCode.rectTransform, new Vector2(0, 1),
                new Vector2(606, -regTop - 5 * regRow), new Vector2(170, 62));
            // Random.Range with int arguments excludes the upper bound. Codes therefore run from
            // 10001 to 42000 and always have five digits, matching the field's limit.
            void RegNewCaptcha()
            {
                regCaptcha = UnityEngine.Random.Range(10001, 42001).ToString();
                regCaptchaCode.text = regCaptcha;
            }

            RegNewCaptcha();

            // The status line sits below the six rows, at 92 + 6 * 74 + 4 = 540 from the top. The
            // buttons follow 52 lower, at 592.
            float regStatusTop = regTop + 6 * regRow + 4f;
            Text regStatus = BladeUi.Label(regPanelGO.transform, "Status", "", 24,
                Ep1Theme.Accent, TextAnchor.MiddleLeft, true);
            BladeUi.Corner(regStatus.rectTransform, new Vector2(0, 1),
                new Vector2(pad, -regStatusTop), new Vector2(regW - 2 * 36, 40));
            // Null text clears the line. Good messages are drawn green and errors in the accent
            // colour.
            void RegSetStatus(string text, bool good)
            {
                regStatus.text = text ?? "";
                regStatus.color = good ? new Color(0.45f, 0.95f, 0.55f) : Ep1Theme.Accent;
            }

            float regButtonY = regStatusTop + 52f;
            // Submit reuses the window title word, index 0, as its caption.
            Button regSubmitButton = BladeUi.MakeButton(regPanelGO.transform, "SubmitRegButton",
                RanUnityClient.World.RanGameWord.Get("RAN_REGISTER_WINDOW", 0),
                BladeUi.Kind.Primary, LobbyModelLayer);
            BladeUi.Corner(regSubmitButton.transform as RectTransform, new Vector2(1, 1),
                new Vector2(-36, -regButtonY), new Vector2(320, 84));
            Button regCancelButton = BladeUi.MakeButton(regPanelGO.transform, "CancelRegButton",
                RanUnityClient.World.RanGameWord.Get("RAN_REGISTER_WINDOW", 14),
                BladeUi.Kind.Secondary, 0);
            BladeUi.Corner(regCancelButton.transform as RectTransform, new Vector2(1, 1),
                new Vector2(-370, -regButtonY - 6), new Vector2(220, 76));
            Button regResetButton = BladeUi.MakeButton(regPanelGO.transform, "ResetRegButton",
                RanUnityClient.World.RanGameWord.Get("RAN_REGISTER_WINDOW", 13),
                BladeUi.Kind.Secondary, 0);
            BladeUi.Corner(regResetButton.transform as RectTransform, new Vector2(1, 1),
                new Vector2(-604, -regButtonY - 6), new Vector2(220, 76));
            // Height is 592 + 84 + 30 = 706 units: the button row's offset plus room for the
            // 84-tall submit button and a bottom margin.
            regRt.sizeDelta = new Vector2(regW, regButtonY + SelectTop + SelectBottom);

            // Reset clears every field in this list, and so does opening the page. A field added
            // to the form must also be added here to be cleared.
            InputField[] regFields = new[]
            {
                regUserField, regPassField, regConfirmField, regPinField, regPinConfirmField,
                regCaptchaField,
                regMailField, regNameField, regSaField, regSaConfirmField,
                regReferralField,
            };
            void RegClearFields()
            {
                foreach (var f in regFields) f.text = string.Empty;
                RegSetStatus("", true);
                RegNewCaptcha();
            }


            // Each opening starts from an empty form with a fresh code. When the register_page
            // feature is off, the login form stays and nothing changes.
            void OpenRegisterPage()
            {
                if (!RanUnityClient.Ep1.Ep7FeatureState.Guard("register_page"))
                {
                    return; // registration is switched off
                }
                RegClearFields();
                panelGO.SetActive(false);
                regPanelGO.SetActive(true);
            }

            // Cancel returns to the login form. The submit and cancel listeners are attached
            // further down, once the controller exists.
            GameObject regBackToLoginGO = regCancelButton.gameObject;
            GameObject regSubmitGO = regSubmitButton.gameObject;
            regResetButton.onClick.AddListener(RegClearFields);
            regPanelGO.SetActive(false);

            // Status line shared with the controller, centred 54 units above the bottom. It is
            // built hidden and handed to the controller below.
            Text statusText = CreateText(canvasGO.transform, "StatusText", "", 26, TextAnchor.MiddleCenter);
            RectTransform statusRt = statusText.rectTransform;
            statusRt.anchorMin = new Vector2(0.5f, 0);
            statusRt.anchorMax = new Vector2(0.5f, 0);
            statusRt.pivot = new Vector2(0.5f, 0);
            statusRt.anchoredPosition = new Vector2(0, 54);
            statusRt.sizeDelta = new Vector2(980, 54);
            statusText.color = Ep1Theme.Gold;
            statusText.gameObject.SetActive(false);

            // Reuses an existing LoginController object and component. Rebuilding the canvas, as a
            // language switch does, therefore keeps one controller rather than stacking new ones.
            GameObject controllerGO = GameObject.Find("LoginController")
                ?? new GameObject("LoginController");
            LoginUIController controller = controllerGO.GetComponent<LoginUIController>();
            if (controller == null) controller = controllerGO.AddComponent<LoginUIController>();

            // The controller's EndRegisterEp7 runs first, before the panels swap back.
            void CloseRegisterPage()
            {
                controller.EndRegisterEp7();
                regPanelGO.SetActive(false);
                panelGO.SetActive(true);
            }

            // Builds the form, validates it locally and only then hands it to the controller.
            // Referral is 0 when its row is hidden by the feature flag or its trimmed text is not
            // an unsigned number. For example, "  123 " sends 123 and "abc" sends 0.
            void SubmitRegistration()
            {
                // Text fields are sent trimmed; passwords are sent as typed.
                var form = new LoginUIController.Ep7RegisterForm
                {
                    User = regUserField.text.Trim(),
                    Pass = regPassField.text,
                    Pass2 = regPinField.text,
                    Sa = regSaField.text,
                    Mail = regMailField.text.Trim(),
                    FullName = regNameField.text.Trim(),
                    Referral = (uint)((regReferralField.gameObject.activeSelf
                        && uint.TryParse(regReferralField.text.Trim(), out uint r)) ? (int)r : 0),
                };
                // The confirmation fields, the typed code and the expected code are passed
                // separately because they are checked but are not part of the form. A non-null
                // result stops the request and is shown as an error.
                string error = LoginUIController.ValidateEp7Register(
                    form, regConfirmField.text, regPinConfirmField.text, regSaConfirmField.text,
                    regCaptchaField.text.Trim(), regCaptcha);

                if (error != null)
                {
                    RegSetStatus(error, false);
                    return;
                }

                // Clears any earlier error before the request. The controller reports progress
                // through RegSetStatus, and the last delegate swaps back to the login form when
                // the controller invokes it.
                RegSetStatus("", true);
                controller.RegisterAccountEp7(form, RegSetStatus, delegate
                {
                    regPanelGO.SetActive(false);
                    panelGO.SetActive(true);
                });
            }

            // Wire LoginPanel buttons
            controller.usernameField = usernameField;
            controller.passwordField = passwordField;
            controller.statusText = statusText;

            controller.rememberIdToggle = rememberToggle;
            // The remember-ID flag and the saved name come from PlayerPrefs. A name is filled in
            // only when the flag is 1 and the saved string is non-empty.
            bool loadRemem = PlayerPrefs.GetInt("Ran_RememberID", 0) == 1;
            rememberToggle.isOn = loadRemem;
            if (loadRemem)
            {
                string saved = PlayerPrefs.GetString("Ran_SavedUsername", "");
                if (!string.IsNullOrEmpty(saved))
                {
                    usernameField.text = saved;
                    // Both the visible field and the controller's stored name receive the saved
                    // value.
                    controller.usernameInput = saved;
                }
            }

            var loginButton2 = loginButton.GetComponent<Button>();
            loginButton2.onClick.AddListener(controller.OnClickLogin);

            var regButton = registerNavButton.GetComponent<Button>();
            regButton.onClick.AddListener(OpenRegisterPage);
            // Visibility follows the register_page flag. OpenRegisterPage checks the same flag
            // again when clicked.
            RanUnityClient.Ep1.Ep7FeatureState.Bind(registerNavButton, "register_page");
            regBackToLoginGO.GetComponent<Button>().onClick.AddListener(CloseRegisterPage);
            regSubmitGO.GetComponent<Button>().onClick.AddListener(SubmitRegistration);
            // The language button hides the form while the chooser is up. LangButtonGate keeps the
            // button itself visible while any of the three panels shows.
            langButton.GetComponent<Button>().onClick.AddListener(delegate
            {
                panelGO.SetActive(false);
                langPanelGO.SetActive(true);
            });

            langCloseGO.GetComponent<Button>().onClick.AddListener(delegate
            {
                langPanelGO.SetActive(false);
                panelGO.SetActive(true);
            });

            // Switching language rebuilds the login canvas from scratch.
            void ApplyLoginLanguage(string lang)
            {
                // The language is set first, so the rebuilt canvas reads its text in the new
                // language. The rename makes BuildLoginUI's Find miss this canvas, which Destroy
                // removes only at the end of the frame. Without it, the rebuild would find the
                // dying canvas and return early.
                RanUnityClient.World.RanLanguage.Set(lang);
                canvasGO.name = "LoginCanvas_Old";
                UnityEngine.Object.Destroy(canvasGO);
                BuildLoginUI(autoLogin: false);
            }

            thaiBtnGO.GetComponent<Button>().onClick.AddListener(delegate
            {
                ApplyLoginLanguage("th");
            });
            enBtnGO.GetComponent<Button>().onClick.AddListener(delegate
            {
                ApplyLoginLanguage("en");
            });

            // The language button shows only while one of the login page's panels is up.
            LangButtonGate gate = canvasGO.AddComponent<LangButtonGate>();
            gate.Button = langButton;
            gate.LoginPanel = panelGO;
            gate.RegisterPanel = regPanelGO;
            gate.LanguagePanel = langPanelGO;

            // Log in straight away when requested.
            if (autoLogin)
            {
                controller.OnClickLogin();
            }
        }

        // ----------------------------------------------------------------- page chrome

        /// <summary>
        /// A bladed checkbox: the check mark is its own shape, driven by the Toggle.
        /// </summary>
        private static Toggle CreateToggle(Transform parent, string name, string labelText)
        {
            GameObject toggleGO = new GameObject(name,
                typeof(RectTransform), typeof(Toggle));
            toggleGO.transform.SetParent(parent, false);
            Toggle toggle = toggleGO.GetComponent<Toggle>();

            // A 36x36 box on the left edge, centred vertically. The rim outline and check mark are
            // its children, so they move with it.
            BladeShape box = BladeUi.Cut(toggleGO.transform, "Background", BladeUi.CardColor, 6f, true);
            BladeUi.Corner(box.rectTransform, new Vector2(0f, 0.5f), Vector2.zero,
                new Vector2(LoginBoxPad, LoginBoxPad));
            box.rectTransform.pivot = new Vector2(0f, 0.5f);
            BladeShape rim = BladeUi.Cut(box.transform, "Rim", BladeUi.LineColor, 6f, false);
            rim.Outline = 2f;
            BladeUi.Fill(rim.rectTransform, 0, 0, 0, 0);
            BladeShape mark = BladeUi.Cut(box.transform, "Checkmark", Ep1Theme.Accent, 4f, false);
            // The check mark is inset 8 on every side, filling a 20x20 square inside the box.
            BladeUi.Fill(mark.rectTransform, 8, 8, 8, 8);
            toggle.graphic = mark;
            toggle.targetGraphic = box;

            Text label = BladeUi.Label(toggleGO.transform, "Label", labelText, 24, Ep1Theme.Light,
                TextAnchor.MiddleLeft, false);
            // The label starts 50 units in, leaving 14 between the 36-unit box and the text.
            BladeUi.Fill(label.rectTransform, 50f, 0f, 0f, 0f);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The label is a child of the Toggle object and takes raycasts, so a click on the text
            // bubbles up and toggles as well.
            label.raycastTarget = true;
            return toggle;
        }

        /// <summary>
        /// A class icon and a sex select one of the sixteen sex-specific class indices.
        /// </summary>
        private static int ResolveClassIndex(int characterTypeIcon, int sex)
        {
            // Out-of-range input is clamped rather than rejected. Icon 2 with sex 1 gives 2, icon
            // 2 with sex 0 gives 8, and icon 9 is treated as icon 7.
            characterTypeIcon = Mathf.Clamp(characterTypeIcon, 0, ClassIconCount - 1);
            sex = Mathf.Clamp(sex, 0, 1);
            return CharacterTypeToClassIndex[characterTypeIcon, sex];
        }

        /// <summary>
        /// Character select: cards on the left, one solo 3D model in the middle and a profile card on
        /// the right. Built as a single GameObject so the page can be torn down completely.
        /// </summary>
        public static void ShowCharacterList(IReadOnlyList<CharacterListEntry> characters,
            Action onCreateCharacter, Action<CharacterListEntry> onDeleteCharacter,
            Action onBackToServerSelect, Action<CharacterListEntry> onEnterGame,
            Action onUserPanel = null)
        {
            // The page is built on the canvas that BuildLoginUI made. With no canvas the call does
            // nothing, and none of the callbacks will ever fire.
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null)
            {
                return;
            }

            // The character page replaces the login form.
            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null)
            {
                loginPanel.gameObject.SetActive(false);
            }

            // Every other page and dialog is retired first, including an older copy of this page,
            // so at most one CharacterListPanel exists.
            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");

            SetPageBackground(canvasGO, CharacterSelectBackground);
            ShowPageBand(canvasGO.transform, false);
            PlaceVersion(canvasGO.transform, false);

            // One live GameObject the teardown path can destroy wholesale.
            GameObject panelGO = new GameObject("CharacterListPanel", typeof(RectTransform));
            panelGO.transform.SetParent(canvasGO.transform, false);
            Stretch(panelGO.GetComponent<RectTransform>(), 0f);

            // At most six characters are listed. Any further entries are ignored by the cards, the
            // stage and the profile alike.
            bool any = characters != null && characters.Count > 0;
            List<CharacterListEntry> shown = new List<CharacterListEntry>();
            if (any)
            {
                for (int i = 0; i < characters.Count && i < 6; i++)
                {
                    shown.Add(characters[i]);
                }
            }

            // Selected row index, or -1 when the list is empty. Card clicks and the roster's
            // callback both write it, and Start and Delete read it through TrySelectedCharacter.
            int selectedIndex = any ? 0 : -1;

            // A skewed slab behind the model; kept hidden.
            BladeShape pedestal = BladeUi.Shape(panelGO.transform, "Pedestal",
                Ep1Theme.A(BladeUi.BandColor, .78f), false);
            pedestal.Shape = BladeShape.Form.Quad;
            pedestal.Fractions = true;
            BladeShape pedestal2 = pedestal;
            pedestal2.InsetTL = pedestal2.InsetBR = 0.2f;
            pedestal.Feather = 1.6f;
            RectTransform pedestalRt = pedestal.rectTransform;
            pedestalRt.anchorMin = new Vector2(0.5f, 0.12f);
            pedestalRt.anchorMax = new Vector2(0.5f, 0.88f);
            pedestalRt.pivot = new Vector2(0.5f, 0.5f);
            pedestalRt.sizeDelta = new Vector2(440, 0);
            pedestalRt.anchoredPosition = Vector2.zero;
            pedestal.gameObject.SetActive(false);

            // The live model stage fills the page's height.
            RawImage stage = new GameObject("RosterStage", typeof(RawImage)).GetComponent<RawImage>();
            stage.transform.SetParent(panelGO.transform, false);
            RectTransform stageRt = stage.rectTransform;
            stageRt.anchorMin = new Vector2(0.5f, 0f);
            stageRt.anchorMax = new Vector2(0.5f, 1f);
            stageRt.pivot = new Vector2(0.5f, 0.5f);
            stageRt.sizeDelta = new Vector2(SelectStageWidth, 0);
            stageRt.anchoredPosition = Vector2.zero;
            stage.raycastTarget = any; // a click on the stage selects its character

            // Name plates share the stage's rect.
            GameObject labelHost = new GameObject("NamePlates", typeof(RectTransform));
            labelHost.transform.SetParent(panelGO.transform, false);
            RectTransform labelRt = labelHost.GetComponent<RectTransform>();
            labelRt.anchorMin = stageRt.anchorMin;
            labelRt.anchorMax = stageRt.anchorMax;
            labelRt.pivot = new Vector2(0.5f, 0.5f);
            labelRt.sizeDelta = stageRt.sizeDelta;
            labelRt.anchoredPosition = Vector2.zero;

            // Left card column, one card per character.
            GameObject cardColumn = new GameObject("CharacterCards", typeof(RectTransform));
            cardColumn.transform.SetParent(panelGO.transform, false);
            // Cards are placed by explicit offsets from the column's top, so the column itself
            // needs no height.
            BladeUi.Corner(cardColumn.transform as RectTransform, new Vector2(0, 1),
                new Vector2(SelectSide, -84f), new Vector2(SelectColumnWidth, 0));

            // Parallel arrays indexed like shown. ShowProfile recolours both whenever the
            // selection changes.
            Button[] cards = new Button[shown.Count];
            Text[] cardSubs = new Text[shown.Count];
            // Stays null until BuildSelectStage runs, which may wait behind a content load. That
            // is why the card listeners call it with a null-conditional.
            CharacterRoster3D roster = null;
            for (int i = 0; i < shown.Count; i++)
            {
                CharacterListEntry entry = shown[i];
                Button card = BladeUi.MakeCard(cardColumn.transform, "Character" + (i + 1),
                    14f);
                // Card i's top sits i * 108 below the column top (0, 108, 216 and so on), leaving
                // 12 units between the 96-tall cards.
                BladeUi.Corner(card.transform as RectTransform, new Vector2(0, 1),
                    new Vector2(0f, -i * (SelectCardHeight + SelectCardGap)),
                    new Vector2(SelectColumnWidth, SelectCardHeight));
                Text nameText = BladeUi.Label(card.transform, "Name",
                    RanUnityClient.World.RanCharName.Display(entry.DisplayName), LobbyModelLayer,
                    Ep1Theme.Light, TextAnchor.LowerLeft, true);
                RectTransform nameRt = nameText.rectTransform;
                nameRt.anchorMin = new Vector2(0f, 0.5f);
                nameRt.anchorMax = new Vector2(1f, 1f);
                nameRt.offsetMin = new Vector2(28f, 0f);
                nameRt.offsetMax = new Vector2(-16f, -6f);
                nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
                // ClassIconOf yields -1 for an unknown class index, which shows "-" instead of a
                // class name. A level of 0 or less shows "Lv.-".
                int icon = ClassIconOf(entry.ClassIndex);
                string lv = entry.Level > 0
                    ? string.Format("Lv.{0}", entry.Level)
                    : "Lv.-";
                string cls = icon >= 0
                    ? ClassDisplayName(icon)
                    : "-";
                // For example, a level-45 entry with class index 7 reads "Lv.45 · " followed by
                // the class name for icon 1.
                string line = lv + " · " + cls;
                Text sub = BladeUi.Label(card.transform, "Sub", line, 24,
                    BladeUi.LabelColor, TextAnchor.UpperLeft, false);
                RectTransform subRt = sub.rectTransform;
                subRt.anchorMin = new Vector2(0f, 0f);
                subRt.anchorMax = new Vector2(1f, 0.5f);
                subRt.offsetMin = new Vector2(28, 4);
                subRt.offsetMax = new Vector2(-16, -2);
                sub.horizontalOverflow = HorizontalWrapMode.Overflow;
                cards[i] = card;
                cardSubs[i] = sub;
            }

            Button createButton = BladeUi.DashedCard(cardColumn.transform, "CreateButton",
                Tr.T("+ สร้างตัวละคร"));
            // Placed right below the last card; with two characters its top is at -216.
            BladeUi.Corner(createButton.transform as RectTransform, new Vector2(0, 1),
                new Vector2(0f, -shown.Count * (SelectCardHeight + SelectCardGap)),
                new Vector2(SelectColumnWidth, SelectCreateHeight));
            createButton.onClick.AddListener(delegate { onCreateCharacter?.Invoke(); });
            // Hidden once the three character slots are used.
            createButton.gameObject.SetActive(shown.Count < 3);

            // Right profile card for the selected character.
            BladeShape profileShape = BladeUi.Box(panelGO.transform, "ProfilePanel", .98f);
            GameObject profilePanel = profileShape.gameObject;
            RectTransform profileRt = profileShape.rectTransform;
            profileRt.anchorMin = new Vector2(1, 0);
            profileRt.anchorMax = new Vector2(1, 1);
            profileRt.pivot = new Vector2(1, 0.5f);
            // The profile card fills the right column from 150 above the bottom, leaving room for
            // Start and Delete, to 84 below the top. It is 500 wide, 56 in from the right edge.
            profileRt.offsetMin = new Vector2(-SelectSide - SelectColumnWidth, SelectBottomBar);
            profileRt.offsetMax = new Vector2(-SelectSide, -SelectTop);
            Text profileName = BladeUi.Label(profilePanel.transform, "Name", string.Empty, 36,
                Ep1Theme.Light, TextAnchor.MiddleLeft, true);
            BladeUi.Corner(profileName.rectTransform, new Vector2(0, 1), new Vector2(SelectBottom, -26),
                new Vector2(330, 52));
            profileName.horizontalOverflow = HorizontalWrapMode.Overflow;
            // School crest, top-right.
            RawImage profileSchoolMark = CreateAtlasImage(profilePanel.transform, "SchoolMark",
                "UI/CharacterCreation/gui_03_schoolmarkbig", SchoolMarkUvs[0],
                Vector2.zero, new Vector2(SelectTop, SelectTop));
            BladeUi.Corner(profileSchoolMark.rectTransform, new Vector2(1, 1),
                new Vector2(-24f, -20f), new Vector2(SelectTop, SelectTop));
            // Running top offset for the Info rows. Each call places a heading and a value, then
            // moves down 84.
            float infoY = 96f;

            // Places a heading 30 tall at infoY and a value 40 tall 32 below it, both widened to
            // the panel width less 60. Three calls put School at 96, Class at 180 and Level at
            // 264, leaving infoY at 348 for the divider.
            Text Info(string name, string label)
            {
                Text heading = BladeUi.Label(profilePanel.transform, name + "Label", label, 23,
                    BladeUi.LabelColor, TextAnchor.LowerLeft, false);
                BladeUi.Corner(heading.rectTransform, new Vector2(0, 1), new Vector2(30f, -infoY), new Vector2(440f, 30f));
                heading.rectTransform.anchorMax = new Vector2(1f, 1f);
                heading.rectTransform.sizeDelta = new Vector2(-2f * 30f, 30f);
                Text value = BladeUi.Label(profilePanel.transform, name, string.Empty, 28, Ep1Theme.Light,
                    TextAnchor.UpperLeft, true);
                BladeUi.Corner(value.rectTransform, new Vector2(0, 1), new Vector2(30f, -infoY - 32f), new Vector2(440f, 40f));
                value.rectTransform.anchorMax = new Vector2(1f, 1f);
                value.rectTransform.sizeDelta = new Vector2(-2f * 30f, 40f);
                value.horizontalOverflow = HorizontalWrapMode.Overflow;
                infoY += 84f;
                return value;
            }

            Text profileSchool = Info("School", RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 0));
            Text profileClass = Info("Class", RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 1));
            Text profileLevel = Info("Level", Tr.T("เลเวล"));
            // Thin divider above the description, which takes the rest.
            RectTransform divider = BladeUi.Shape(profilePanel.transform, "Divider",
                Ep1Theme.Raised, false).rectTransform;
            divider.anchorMin = new Vector2(0, 1);
            divider.anchorMax = new Vector2(1, 1);
            divider.pivot = new Vector2(0.5f, 1);
            // A 2-unit line just below the last Info row, from 354 to 356 down. The scrolling
            // description starts 18 below infoY.
            divider.offsetMin = new Vector2(SelectBottom, -infoY - 8f);
            divider.offsetMax = new Vector2(-30f, -infoY - 6f);
            Text profileClassText = CreateScrollText(profilePanel.transform, "ClassDescription",
                new Vector2(SelectColumnWidth / 25f, 18f), new Vector2(-14, -infoY - 18f));

            // The highlight loop runs before the range check. An index of -1 therefore clears
            // every highlight and leaves the profile text as it was.
            void ShowProfile(int index)
            {
                for (int c = 0; c < cards.Length; c++)
                {
                    BladeUi.SetCardSelected(cards[c], c == index);
                    cardSubs[c].color = c == index ? Ep1Theme.Gold : BladeUi.LabelColor;
                }

                if (index < 0 || index >= shown.Count)
                {
                    return;
                }

                CharacterListEntry picked = shown[index];
                profileName.text = RanUnityClient.World.RanCharName.Display(picked.DisplayName);
                profileLevel.text = picked.Level > 0 ? string.Format("Lv. {0}", picked.Level) : "-";
                // A negative School falls back to the school inferred from the character's
                // UpperMid value. A result outside 0..2 shows "-" and hides the crest.
                int school = picked.School >= 0
                    ? picked.School
                    : RanUnityClient.CharacterCreation.RanUniformIndex.ResolveSchool(picked.UpperMid);
                bool hasSchool = school >= 0 && school < SchoolMarkUvs.Length;
                profileSchool.text = hasSchool
                    ? RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_SCHOOL_NAME", school)
                    : "-";
                if (hasSchool)
                {
                    profileSchoolMark.uvRect = SchoolMarkUvs[school];
                }
                // The crest also stays hidden when its atlas texture failed to load.
                profileSchoolMark.gameObject.SetActive(hasSchool && profileSchoolMark.texture != null);
                int classIcon = ClassIconOf(picked.ClassIndex);
                bool hasClass = classIcon >= 0;
                profileClass.text = hasClass
                    ? RanUnityClient.World.RanCharClassWord.FullWithSex(picked.ClassIndex)
                    : "-";
                // A class without an icon gets an empty description. Otherwise the key's suffix
                // comes from ClassDescriptionIndex.
                profileClassText.text = hasClass
                    ? RanUnityClient.World.RanGameExtText.GetParagraph(string.Format(
                        "NEW_CHAR_SELECT_CLASS_DEC{0}", ClassDescriptionIndex[classIcon]))
                    : string.Empty;
                ResetScroll(profileClassText);
            }

            // Start and Delete act only on a real selection: one that is in range and has a DbNum
            // above zero. Otherwise picked is default and no callback is invoked.
            bool TrySelectedCharacter(out CharacterListEntry picked)
            {
                if (selectedIndex >= 0 && selectedIndex < shown.Count && shown[selectedIndex].DbNum > 0)
                {
                    picked = shown[selectedIndex];
                    return true;
                }

                picked = default(CharacterListEntry);
                return false;
            }

            // Adds the roster only when called, which may be a content load later than the page
            // build. Forcing a canvas layout pass first makes the stage rect current before the
            // roster reads it. Only a selection past the first row is replayed with SelectRow.
            void BuildSelectStage()
            {
                World.RanPage.Mark("stage:select");
                Canvas.ForceUpdateCanvases();
                roster = stage.gameObject.AddComponent<CharacterRoster3D>();
                roster.Solo = true;
                // The roster's row callback keeps selectedIndex and the profile in step when a
                // model on the stage is clicked.
                roster.Build(stage, labelRt, shown, delegate (int index)
                {
                    selectedIndex = index;
                    ShowProfile(index);
                });
                roster.BuildLabels(shown, RanFont.Main);
                if (selectedIndex > 0)
                {
                    roster.SelectRow(selectedIndex);
                }
            }

            // Card clicks select their character.
            for (int i = 0; i < cards.Length; i++)
            {
                // A copy made per iteration. A for loop shares one i across iterations, so
                // capturing i directly would leave every listener with its final value.
                int index = i;
                cards[i].onClick.AddListener(delegate
                {
                    RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                    selectedIndex = index;
                    ShowProfile(index);
                    roster?.SelectRow(index);
                });
            }

            // 3D stage: one solo model for the selected character.
            bool noExtras = !RanUnityClient.World.RanMapBundles.StageReady(true);

            if (any)
            {
                if (RanUnityClient.World.RanLazyContent.Enabled)
                {
                    // Lazy content: collect what each listed character needs before building the stage.
                    bool[] dressedClean = new bool[shown.Count];
                    // dressedClean marks entries already checked with no misses, so later passes
                    // of CollectRosterMisses skip them. rosterMisses collects what the content
                    // pull must fetch.
                    var rosterMisses = new List<World.RanLazyContent.MissKey>();

                    IEnumerator CollectRosterMisses(List<string> required)
                    {
                        for (int i = 0; i < shown.Count; i++)
                        {
                            // Stops as soon as the page has been torn down, because Unity reports
                            // a destroyed stage as null.
                            if (stage == null)
                            {
                                yield break; // the page closed mid-pull
                            }

                            if (dressedClean[i])
                            {
                                continue;
                            }

                            yield return CharacterRoster3D.CollectEntryMisses(
                                shown[i], required, rosterMisses);
                            // The miss list is shared by all entries, so an entry counts as clean
                            // only while nothing has been missed so far.
                            if (rosterMisses.Count == 0)
                            {
                                dressedClean[i] = true;
                            }
                        }
                    }

                    // The callback builds the stage only if the page still exists when loading
                    // finishes.
                    World.RanLoadingScreen.RunContent(true, CollectRosterMisses,
                        delegate
                        {
                            if (stage != null)
                            {
                                BuildSelectStage();
                            }
                        });
                }
                else if (!noExtras)
                {
                    BuildSelectStage();
                }
                else
                {
                    World.RanLoadingScreen.RunContent(true, delegate
                    {
                        if (stage != null)
                        {
                            BuildSelectStage();
                        }
                    });
                }
            }
            else
            {
                // No characters: only mark the page once any pending content has loaded.
                if (RanUnityClient.World.RanLazyContent.Enabled)
                {
                    World.RanLoadingScreen.RunContent(true, NoExtraContent, delegate
                    {
                        World.RanPage.Mark("stage:select");
                    });
                }
                else if (noExtras)
                {
                    World.RanLoadingScreen.RunContent(true, delegate
                    {
                        World.RanPage.Mark("stage:select");
                    });
                }
                else
                {
                    World.RanPage.Mark("stage:select");
                }
                // With no characters, the stage and profile are hidden and a centred hint points
                // at the create button instead.
                stage.gameObject.SetActive(false);
                profilePanel.SetActive(false);
                BladeUi.Corner(BladeUi.Label(panelGO.transform, "EmptyText",
                    Tr.F("ยังไม่มีตัวละคร\nกด {0} เพื่อสร้างตัวละครแรก", Tr.T("+ สร้างตัวละคร")), 32,
                    Ep1Theme.Gold, TextAnchor.MiddleCenter, true).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0f, 40f), new Vector2(560f, 200f));
            }

            // Bottom-left buttons: server select first, then the optional user panel 12 units to
            // its right.
            Button serverSelectButton = CreateCornerButton(panelGO.transform, "ServerSelectButton", RanUnityClient.World.RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 3),
                new Vector2(0, 0), new Vector2(SelectSide, SelectBottom), new Vector2(260, SelectCreateHeight),
                BladeUi.Kind.Secondary, 0);
            serverSelectButton.onClick.AddListener(delegate
            {
                onBackToServerSelect?.Invoke();
            });

            if (onUserPanel != null)
            {
                Button userPanelButton = CreateCornerButton(panelGO.transform, "UserPanelButton",
                    Tr.Pick("แผงผู้ใช้", "User panel"), new Vector2(0, 0),
                    new Vector2(SelectSide + 260f + SelectCardGap, SelectBottom), new Vector2(230, SelectCreateHeight),
                    BladeUi.Kind.Secondary, 0);
                userPanelButton.onClick.AddListener(delegate { onUserPanel(); });
            }

            Button startButton = CreateCornerButton(panelGO.transform, "StartButton",
                RanUnityClient.World.RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 1),
                new Vector2(1, 0), new Vector2(-SelectSide, SelectBottom), new Vector2(330, SelectCardHeight),
                BladeUi.Kind.Primary, 34);
            // Start and Delete stay disabled with an empty list. With characters present they
            // still rely on TrySelectedCharacter's checks.
            startButton.interactable = any;
            startButton.onClick.AddListener(delegate
            {
                if (TrySelectedCharacter(out CharacterListEntry picked))
                {
                    onEnterGame?.Invoke(picked);
                }
            });
            Button deleteCharButton = CreateCornerButton(panelGO.transform, "DeleteButton",
                RanUnityClient.World.RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 2),
                new Vector2(1, 0), new Vector2(-400, 38), new Vector2(180, SelectCreateHeight),
                BladeUi.Kind.Secondary, 0);
            deleteCharButton.interactable = any;
            deleteCharButton.onClick.AddListener(delegate
            {
                if (TrySelectedCharacter(out CharacterListEntry picked))
                {
                    onDeleteCharacter?.Invoke(picked);
                }
            });

            // Shows the number of characters listed on this page, at most six, not the length of
            // the list passed in.
            Text countText = BladeUi.Label(panelGO.transform, "CountText",
                Tr.F("คุณมีตัวละครเหลืออยู่ ({0}) ตัว", shown.Count), 24, BladeUi.LabelColor,
                TextAnchor.MiddleCenter, false);
            SetCornerRect(countText.rectTransform, new Vector2(0.5f, 0f),
                new Vector2(0, 50), new Vector2(440, 40));
            countText.horizontalOverflow = HorizontalWrapMode.Overflow;
            countText.color = Ep1Theme.Light;
            // A 2-unit black outline offset down and to the right lifts the count off the
            // background art.
            Outline countText_shadow = countText.gameObject.AddComponent<Outline>();
            countText_shadow.effectColor = new Color(0f, 0f, 0f, .85f);
            countText_shadow.effectDistance = new Vector2(2, -2);

            // Fills the profile for row 0 right away. A roster built later is synced separately
            // inside BuildSelectStage.
            if (any)
            {
                ShowProfile(selectedIndex);
            }
        }

        /// <summary>
        /// A scrolling text block clipped to its plate.
        /// </summary>
        private static Text CreateScrollText(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject viewport = new GameObject(name + "Scroll",
                typeof(RectTransform), typeof(ScrollRect));
            viewport.transform.SetParent(parent, false);
            RectTransform viewportRt = viewport.transform as RectTransform;
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = offsetMin;
            viewportRt.offsetMax = offsetMax;
            // The viewport object already carries a ScrollRect, so CreateScrollContent reuses it
            // and only adds the mask, content and scrollbar beneath. The inset is 0 because the
            // caller's offsets already place the block.
            Transform content = CreateScrollContent(viewport, 0f);
            Text text = BladeUi.Label(content, name, string.Empty, 24, Ep1Theme.Light,
                TextAnchor.UpperLeft, false);
            text.lineSpacing = 1.1f;
            return text;
        }

        /// <summary>Send the wheel back to the top after the text changes.</summary>
        private static void ResetScroll(Text text)
        {
            ScrollRect scroll = text != null ? text.GetComponentInParent<ScrollRect>() : null;
            if (scroll == null)
            {
                return;
            }
            if (scroll.content != null)
            {
                // The layout rebuild runs first, so the content height matches the new text before
                // the position is set against it.
                LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
            }
            // With a bottom-to-top scrollbar, 1 is the top of the content.
            scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// The inverse of CharacterTypeToClassIndex: both sexes of a class map back to one icon,
        /// for example 2 and 8 both to icon 2. Anything else, including negative indices, returns
        /// -1.
        /// </summary>
        private static int ClassIconOf(int classIndex)
        {
            switch (classIndex)
            {
                case 0: case 6: return 0;
                case 1: case 7: return 1;
                case 2: case 8: return 2;
                case 3: case 9: return 3;
                case 4: case 5: return 4;
                case 10: case 11: return 5;
                case 12: case 13: return 6;
                case 14: case 15: return 7;
                default: return -1;
            }
        }

        /// <summary>
        /// Side 0 takes the left half of the row and side 1 the right half. The text hugs the outer
        /// edge and keeps 8 units clear of the middle on its inner side.
        /// </summary>
        private static void CreateLegalLink(Transform parent, string name, string label,
            float side, string url)
        {
            // A fully transparent shape fills the half. The Button is added to it, with the text
            // as its target graphic.
            BladeShape host = BladeUi.Shape(parent, name, new Color(0f, 0f, 0f, 0f), true);
            RectTransform hostRt = host.rectTransform;
            hostRt.anchorMin = new Vector2(side * 0.5f, 0f);
            hostRt.anchorMax = new Vector2(side * 0.5f + 0.5f, 1f);
            hostRt.offsetMin = hostRt.offsetMax = Vector2.zero;
            // The italic comes from rich-text tags wrapped around the label.
            Text text = BladeUi.Label(host.transform, "Text", "<i>" + label + "</i>", 23,
                Ep1Theme.A(Ep1Theme.Muted, .95f),
                side < 0.5f ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, false);
            // Two bilingual legal labels must fit one half of the 660 px login box.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            // Best fit can shrink the text from its starting size down to 14, but never enlarges
            // it.
            text.resizeTextMaxSize = text.fontSize;
            text.resizeTextMinSize = 14;
            BladeUi.Fill(text.rectTransform, side < 0.5f ? 0f : 8f, 0f, side < 0.5f ? 8f : 0f, 0f);
            Button button = host.gameObject.AddComponent<Button>();
            button.targetGraphic = text;
            button.onClick.AddListener(delegate { Application.OpenURL(url); });
        }

        /// <summary>
        /// Stacks a row at the running y offset inside LoginPanel and advances it, so positioning
        /// never trusts a layout group to have already rebuilt.
        /// </summary>
        private static void PlaceBoxRow(RectTransform rt, ref float y, float height,
            float gapAfter)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The row is top-anchored and stretched across the box less the pad on each side. Its
            // top is y below the box top and its bottom y + height below. For example, y 168 with
            // height 34 spans 168 to 202, then a gap of 6 makes y 208.
            rt.offsetMin = new Vector2(LoginBoxPad, -y - height);
            rt.offsetMax = new Vector2(-LoginBoxPad, -y);
            y += height + gapAfter;
        }

        /// <summary>
        /// Shows or hides the page band behind the content. Built on first use; its accent bars
        /// always stay hidden.
        /// </summary>
        private static void ShowPageBand(Transform canvas, bool show, bool accents = true)
        {
            Transform band = canvas.Find("PageBand");
            if (band == null)
            {
                // When no band exists, hiding does nothing; the band is only created on a request
                // to show it.
                if (!show)
                    return;
                band = BuildPageBand(canvas);
            }

            band.gameObject.SetActive(show);
            foreach (string accentName in new[] { "Blade", "BladeHair" })
            {
                Transform existingAccent = band.Find(accentName);
                if (existingAccent != null)
                    existingAccent.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// A navy band slanted across the left of the page, just above the background.
        /// </summary>
        private static Transform BuildPageBand(Transform canvas)
        {
            RectTransform pageBand = new GameObject("PageBand", typeof(RectTransform)).GetComponent<RectTransform>();
            pageBand.SetParent(canvas, false);
            BladeUi.Fill(pageBand, 0, 0, 0, 0);
            Transform background = canvas.Find("Background");
            // Sits directly above the Background, so every page's controls, created later, draw
            // over it. With no Background it becomes the bottom sibling.
            pageBand.SetSiblingIndex(background != null ? background.GetSiblingIndex() + 1 : 0);

            BladeShape body = BladeUi.Shape(pageBand, "Band", Ep1Theme.A(BladeUi.BandColor, 0f), false);
            body.Shape = BladeShape.Form.Quad;
            body.Fractions = true;
            body.InsetBR = 0.22f;
            body.Feather = 1.6f;
            RectTransform bodyRt = body.rectTransform;
            bodyRt.anchorMin = Vector2.zero;
            // The band body covers the left 58% of the canvas at full height.
            bodyRt.anchorMax = new Vector2(0.58f, 1f);
            bodyRt.offsetMax = bodyRt.offsetMin = Vector2.zero;

            RectTransform edge = BladeUi.Shape(pageBand, "Edge", Color.clear, false).rectTransform;
            edge.anchorMin = Vector2.zero;
            edge.anchorMax = new Vector2(0f, 1f);
            edge.pivot = new Vector2(0f, 0.5f);
            edge.offsetMin = Vector2.zero;
            edge.offsetMax = new Vector2(6f, 0f);

            BladeShape accent = BladeUi.AccentBar(pageBand, "Blade", new Vector2(200f, 9f));
            // The accent bars are built but kept hidden.
            accent.gameObject.SetActive(false);
            RectTransform hairRt = accent.rectTransform;
            hairRt.anchorMin = hairRt.anchorMax = new Vector2(0.06f, 0.5f);
            hairRt.pivot = new Vector2(0f, 0.5f);
            hairRt.anchoredPosition = new Vector2(0f, 6f);

            BladeShape hair = BladeUi.AccentBar(pageBand,
                "BladeHair", new Vector2(320f, 3f));
            hair.color = Ep1Theme.A(Ep1Theme.Accent, .55f);
            hair.gameObject.SetActive(false);
            RectTransform hair2 = hair.rectTransform;
            hair2.anchorMin = hair2.anchorMax = new Vector2(0.06f, 0.5f);
            hair2.pivot = new Vector2(0f, 0.5f);
            hair2.anchoredPosition = new Vector2(LoginBoxPad / 2f, -SelectCardGap - 2);
            return pageBand;
        }

        /// <summary>
        /// Login and server pages get the larger bottom-right stamp; the character pages keep a
        /// small stamp at the bottom centre.
        /// </summary>
        private static void PlaceVersion(Transform canvas, bool bottomRight)
        {
            foreach (string name in new[] { "VersionShadow", "VersionLabel" })
            {
                Text text = canvas.Find(name)?.GetComponent<Text>();
                if (text == null)
                    continue;
                // The shadow copy sits one unit right of and below the label. In the bottom-right
                // placement, the label is at (-40, 22) and the shadow at (-39, 21).
                float shadow = name == "VersionShadow" ? 1f : 0f;
                RectTransform rt = text.rectTransform;
                Vector2 corner = bottomRight ? new Vector2(1, 0) : new Vector2(0.5f, 0);
                // Anchors and pivot share one point, so anchoredPosition is a plain offset from
                // that corner or bottom centre.
                rt.anchorMin = rt.anchorMax = rt.pivot = corner;
                rt.anchoredPosition = bottomRight
                    ? new Vector2(-40f + shadow, 22f - shadow)
                    : new Vector2(0 + shadow, 8f - shadow);
                text.alignment = bottomRight ? TextAnchor.LowerRight : TextAnchor.LowerCenter;
                text.fontSize = bottomRight ? 24 : 18;
            }
        }

        /// <summary>
        /// Every page's input is the bevelled steel plate with an underline that lights up while
        /// focused.
        /// </summary>
        private static InputField CreateBladeField(Transform parent, string name, string placeholder,
            bool isPassword = false)
        {
            BladeShape shape = BladeUi.Cut(parent, name, Color.clear, 6f, true);
            shape.CutBR = 0;
            BladeUi.Art(shape.transform, Ep1Theme.Well, 1f);
            InputField inputField = shape.gameObject.AddComponent<InputField>();
            // Underline along the bottom of the plate, lit while focused.
            BladeShape ruleShape = BladeUi.Shape(shape.transform, "Underline", BladeUi.LineColor, false);
            RectTransform rule = ruleShape.rectTransform;
            rule.anchorMin = new Vector2(0f, 0f);
            rule.anchorMax = new Vector2(1f, 0f);
            rule.pivot = new Vector2(0.5f, 0f);
            rule.anchoredPosition = Vector2.zero;
            // A 3-unit strip along the full bottom edge. BladeFieldFocus receives both the field
            // and this strip.
            rule.sizeDelta = new Vector2(0f, 3f);
            BladeFieldFocus focus = shape.gameObject.AddComponent<BladeFieldFocus>();
            focus.Field = inputField;
            focus.Underline = ruleShape;

            Text placeholderText = BladeUi.Label(shape.transform, "Placeholder", placeholder, 24,
                Ep1Theme.A(Ep1Theme.Muted, .55f), TextAnchor.MiddleLeft, false);
            // The placeholder and the text share the same insets, so the hint and the typed text
            // start at the same place.
            BladeUi.Fill(placeholderText.rectTransform, 20f, 3f, 16f, 0f);
            placeholderText.horizontalOverflow = HorizontalWrapMode.Overflow;
            Text textText = BladeUi.Label(shape.transform, "Text", string.Empty, 28, Ep1Theme.Light,
                TextAnchor.MiddleLeft, true);
            BladeUi.Fill(textText.rectTransform, 20f, 3f, 16f, 0f);
            // Rich text is off, so typed characters such as < and > show as entered rather than
            // being read as markup.
            textText.supportRichText = false;
            textText.horizontalOverflow = HorizontalWrapMode.Overflow;

            inputField.targetGraphic = shape;
            inputField.textComponent = textText;
            inputField.placeholder = placeholderText;
            inputField.customCaretColor = true;
            inputField.caretColor = Ep1Theme.Accent;
            inputField.selectionColor = Ep1Theme.A(Ep1Theme.Accent, 0.35f);

            if (isPassword)
            {
                // Reveal eye is built into the mask component
                shape.gameObject.AddComponent<RanMaskedPasswordField>();
            }
            else
            {
                // Non-secret fields are set to Standard. Callers such as the register form change
                // the content type afterwards for numbers and e-mail.
                inputField.contentType = InputField.ContentType.Standard;
            }

            return inputField;
        }

        /// <summary>
        /// MakeButton plus a corner placement. The kind and font size are passed to MakeButton
        /// unchanged.
        /// </summary>
        private static Button CreateCornerButton(Transform parent, string name, string label,
            Vector2 corner, Vector2 offset, Vector2 size,
            BladeUi.Kind kind = BladeUi.Kind.Secondary, int fontSize = 0)
        {
            Button button = BladeUi.MakeButton(parent, name, label, kind, fontSize);
            BladeUi.Corner(button.transform as RectTransform, corner, offset, size);
            return button;
        }

        // ----------------------------------------------------------- class picker

        /// <summary>Class name for a class icon (0..7).</summary>
        private static string ClassDisplayName(int classIcon)
        {
            return RanUnityClient.World.RanCharClassWord.ClassName(Mathf.Clamp(classIcon, 0, ClassIconCount - 1));
        }

        /// <summary>Resource path of a class board image for the given sex.</summary>
        private static string ClassBoard(int classIcon, int sex)
        {
            // For icon 4 with sex 1 this gives UI/CharacterCreation/w_extreme_board. An icon past
            // 7 clamps to the last stem.
            return "UI/CharacterCreation/" + (sex == 0 ? "m" : "w") + "_"
                + BoardStem[Mathf.Clamp(classIcon, 0, BoardStem.Length - 1)] + "_board";
        }

        /// <summary>Classes from the Extreme icon on are shown with a board instead of an atlas portrait.</summary>
        private static bool UsesBoard(int classIcon)
        {
            return classIcon >= FirstBoardIcon;
        }

        /// <summary>
        /// At least 1, even when the style table reports none. ClampStyleToClass then never gets a
        /// negative upper bound, and CycleFace never takes a modulo by zero.
        /// </summary>
        private static int FaceCountFor(int classIndex)
        {
            return Mathf.Max(1, RanUnityClient.CharacterCreation.Ep7CharStyle.FaceChoices(classIndex));
        }

        /// <summary>
        /// The same floor of 1 as FaceCountFor, applied to hair clamping and cycling.
        /// </summary>
        private static int HairCountFor(int classIndex)
        {
            return Mathf.Max(1, RanUnityClient.CharacterCreation.Ep7CharStyle.HairChoices(classIndex));
        }

        /// <summary>Text table key holding the style names of one class and sex.</summary>
        private static string StyleNameKey(string table, int classIcon, int sex)
        {
            switch (classIcon)
            {
                // Suffixes differ by class. Fighter and arms add _W for sex 1, archer and spirit
                // add _M for sex 0, and extreme adds one suffix for each sex. Icons above 4 get no
                // key.
                case 0: return sex != 0 ? table + "_FIGHTER_W" : table + "_FIGHTER";
                case 1: return sex != 0 ? table + "_ARMS_W" : table + "_ARMS";
                case 2: return sex != 0 ? table + "_ARCHER" : table + "_ARCHER_M";
                case 3: return sex != 0 ? table + "_SPIRIT" : table + "_SPIRIT_M";
                case 4: return sex != 0 ? table + "_EXTREME_W" : table + "_EXTREME_M";
                default: return null;
            }
        }

        /// <summary>Style name from the text table, or its 1-based number when there is none.</summary>
        private static string StyleLabel(string table, int classIcon, int sex, int styleId)
        {
            string key = StyleNameKey(table, classIcon, sex);
            string label = key != null ? RanUnityClient.World.RanGameWord.GetOrNull(key, styleId) : null;
            if (label == null)
            {
                // Without a table entry the label is the 1-based number; for example, styleId 2
                // shows "3".
                label = (styleId + 1).ToString();
            }
            return label;
        }

        /// <summary>
        /// Picks man or women art plus the school suffix; for example, school 1 with sex 0 gives
        /// gui_05_addclassmanha. The school is clamped before the suffix is indexed.
        /// </summary>
        private static string ClassAtlas(int school, int sex)
        {
            return "UI/CharacterCreation/gui_05_addclass" + (sex == 0 ? "man" : "women")
                + SchoolArtSuffix[Mathf.Clamp(school, 0, 2)];
        }

        /// <summary>
        /// One gender atlas per school, sharing SchoolArtSuffix with ClassAtlas; the school is
        /// clamped to 0..2.
        /// </summary>
        private static string GenderAtlas(int school)
        {
            return "UI/CharacterCreation/gui_04_addscgen_classbigg"
                + SchoolArtSuffix[Mathf.Clamp(school, 0, 2)];
        }

        /// <summary>
        /// Shows the language button only while the login form, register form or language chooser
        /// is active. On the server and character pages all three are hidden, so the button hides
        /// with them.
        /// </summary>
        private sealed class LangButtonGate : MonoBehaviour
        {
            public GameObject Button;
            public GameObject LoginPanel, RegisterPanel, LanguagePanel;

            /// <summary>
            /// LateUpdate runs after every Update, so panels switched anywhere during the frame are
            /// seen before rendering. SetActive is called only when the state actually changes.
            /// </summary>
            private void LateUpdate()
            {
                if (Button == null)
                {
                    return;
                }

                // Destroyed panels compare equal to null and count as hidden.
                bool visible = (LoginPanel != null && LoginPanel.activeSelf)
                    || (RegisterPanel != null && RegisterPanel.activeSelf)
                    || (LanguagePanel != null && LanguagePanel.activeSelf);
                if (Button.activeSelf != visible)
                {
                    Button.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// A marker component only. SetTileArt checks for it to lay a tile out with the art on top
        /// and the text below.
        /// </summary>
        private sealed class VerticalTile : MonoBehaviour { }

        /// <summary>
        /// Holds a dialog's confirm button disabled, showing the seconds left, until the countdown ends.
        /// </summary>
        private sealed class ConfirmCountdown : MonoBehaviour
        {
            private Button button;
            private Text caption;
            private string label;
            /// <summary>
            /// Seconds still to wait, as a float.
            /// </summary>
            private float left;

            /// <summary>
            /// Disables the target at once and writes the first caption. ShowConfirmDialog only
            /// calls this with a positive count.
            /// </summary>
            public void Begin(Button target, string text, int seconds)
            {
                button = target;
                label = text;
                left = seconds;
                // The caption is the first Text under the button. Without one, the countdown still
                // gates the button but shows no numbers.
                caption = target != null ? target.GetComponentInChildren<Text>() : null;
                if (button != null)
                {
                    button.interactable = false;
                }
                Refresh();
            }

            private void Update()
            {
                if (button == null || left <= 0f)
                {
                    return;
                }

                // Unscaled delta keeps the countdown running when Time.timeScale is 0.
                left -= Time.unscaledDeltaTime;
                if (left <= 0f)
                {
                    button.interactable = true;
                }
                Refresh();
            }

            private void Refresh()
            {
                if (caption == null)
                {
                    return;
                }

                // The remaining time is rounded up. With 4.2 seconds left an OK button reads "OK
                // (5)", and at 0 or below just "OK".
                caption.text = left > 0f
                    ? string.Format("{0} ({1})", label, Mathf.CeilToInt(left))
                    : label;
            }
        }

        // ----------------------------------------------------------- create page

        public static void ShowCreateCharacter(
            Action<string, int, int, int, int, int, int> onCreateCharacter,
            Action onCancel)
        {
            // Builds the two-step creation page over a live 3D preview: step one picks school, sex
            // and class, and step two picks face, hair, hair colour and name. onCreateCharacter
            // receives name, class index, school, face, hair, sex and hair colour, in that order.
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null)
            {
                return;
            }

            World.RanPage.Mark("stage:create");
            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null)
            {
                loginPanel.gameObject.SetActive(false);
            }

            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");

            SetPageBackground(canvasGO, CharacterSelectBackground);
            ShowPageBand(canvasGO.transform, false);
            PlaceVersion(canvasGO.transform, false);

            var panelGO = new GameObject("CharacterPanel", typeof(RectTransform));
            panelGO.transform.SetParent(canvasGO.transform, false);
            Stretch(panelGO.GetComponent<RectTransform>(), 0f);

            // Defaults: first class, male, first styles, untinted hair and the first school.
            int selectedClass = 0;
            int selectedSex = 0;
            int selectedFace = 0;
            int selectedHair = 0;
            int hairColorSlot = 0;
            int selectedSchool = 0;

            // The preview fills the whole page behind both steps. The canvas is updated before
            // CharacterPreview3D attaches, so the RawImage already has its full-page rect.
            RawImage portrait = new GameObject("CharacterPortrait",
                typeof(RawImage)).GetComponent<RawImage>();
            portrait.transform.SetParent(panelGO.transform, false);
            Stretch(portrait.rectTransform, 0f);
            Canvas.ForceUpdateCanvases();
            CharacterPreview3D preview3D = portrait.gameObject.AddComponent<CharacterPreview3D>();
            preview3D.Attach(portrait);
            // Both steps are full-page children toggled by ShowStep. The preview and the back,
            // primary and turn buttons sit outside them and stay visible on both steps.
            GameObject stepOne = new GameObject("SelectSchoolClassStep", typeof(RectTransform));
            stepOne.transform.SetParent(panelGO.transform, false);
            Stretch(stepOne.GetComponent<RectTransform>(), 0f);
            GameObject stepTwo = new GameObject("SelectStyleStep", typeof(RectTransform));
            stepTwo.transform.SetParent(panelGO.transform, false);
            Stretch(stepTwo.GetComponent<RectTransform>(), 0f);

            GameObject choicePanel = CreatePagePanel(stepOne.transform, "ChoicePanel",
                new Vector2(1, 1), new Vector2(-26f, -26f),
                new Vector2(SelectColumnWidth, 740f));
            CreateSectionLabel(choicePanel.transform, "SchoolLabel",
                RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 0), 326f);
            // School tiles are 148 wide with 7 between them, centred on x -155, 0 and 155 at y
            // 217.
            const float choiceWidth = 148f;
            const float choiceSpacing = 7f;
            const float choiceRow = 217f;
            Button[] schoolButtons = new Button[3];
            for (int i = 0; i < 3; i++)
            {
                schoolButtons[i] = CreateChoiceTile(choicePanel.transform, "School" + i,
                    RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_SCHOOL_NAME", i),
                    new Vector2(-(choiceWidth + choiceSpacing) + i * (choiceWidth + choiceSpacing),
                        choiceRow), new Vector2(choiceWidth, 150f), 23, vertical: true);
                // The recommended school's tile gets a badge label. SetTileArt later finds it by
                // name and raises the tile's text to make room.
                if (i == LoginUIController.RecommendedSchool)
                {
                    Text recommended = BladeUi.Label(schoolButtons[i].transform, "Recommended",
                        Tr.T("★ แนะนำ"), 23, Ep1Theme.Gold, TextAnchor.LowerCenter, true);
                    RectTransform recommendedRt = recommended.rectTransform;
                    recommendedRt.anchorMin = new Vector2(0f, 0f);
                    recommendedRt.anchorMax = new Vector2(1f, 0f);
                    recommendedRt.pivot = new Vector2(0.5f, 0f);
                    recommendedRt.anchoredPosition = new Vector2(0f, 4f);
                    recommendedRt.sizeDelta = new Vector2(0f, 30f);
                    recommended.horizontalOverflow = HorizontalWrapMode.Overflow;
                }
            }

            CreateSectionLabel(choicePanel.transform, "GenderLabel",
                RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 6), 108f);
            Button[] genderButtons = new Button[2];
            for (int i = 0; i < 2; i++)
            {
                // Two 226-wide gender tiles at x -117 and 117, each 66 tall.
                genderButtons[i] = CreateChoiceTile(choicePanel.transform, "Gender" + i,
                    RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_SEX_NAME", i),
                    new Vector2(-117f + i * 234f, 43f),
                    new Vector2(226f, ChannelRowHeight), 28);
            }

            CreateSectionLabel(choicePanel.transform, "ClassLabel",
                RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 1), -24f);
            Button[] classButtons = new Button[OfferedClassIcons];
            for (int i = 0; i < OfferedClassIcons; i++)
            {
                // Class tiles form a 2x2 grid: icon 0 at (-117, -89), icon 1 at (117, -89), icon 2
                // at (-117, -163) and icon 3 at (117, -163).
                int column = i % 2;
                int row = i / 2;
                string classLabel = ClassDisplayName(i);
                classButtons[i] = CreateChoiceTile(choicePanel.transform, "Class" + i, classLabel,
                    new Vector2(-117f + column * 234f, -89f - row * 74f),
                    new Vector2(226f, ChannelRowHeight), 26);
            }

            // Left info panel describing the current school, sex and class.
            GameObject infoPanel = CreatePagePanel(stepOne.transform, "InfoPanel",
                new Vector2(0, 1), new Vector2(26f, -104f),
                new Vector2(470f, 720f));
            // The info panel is re-anchored to run the full height on the left: 26 from the
            // bottom, 144 from the top, and 470 wide. This overrides the corner size given above.
            RectTransform infoRt = infoPanel.GetComponent<RectTransform>();
            infoRt.anchorMin = new Vector2(0, 0);
            infoRt.anchorMax = new Vector2(0, 1);
            infoRt.pivot = new Vector2(0, 0.5f);
            infoRt.offsetMin = new Vector2(26f, 26f);
            infoRt.offsetMax = new Vector2(496f, -144f);

            // Rows are stacked by the vertical layout from CreateScrollContent, so their creation
            // order is their order on screen: school row, its text, gender row, class row, class
            // text.
            Transform content = CreateScrollContent(infoPanel, 10f);
            (RawImage schoolMark, Text schoolName) = CreateInfoRow(content, "School",
                "UI/CharacterCreation/gui_03_schoolmarkbig", SchoolMarkUvs[0], 34);
            Text schoolDescription = CreateInfoParagraph(content, "SchoolDescription");
            (RawImage genderMark, Text genderName) = CreateInfoRow(content, "Gender",
                GenderAtlas(selectedSchool), GenderPortraitUvs[0], 30);
            (RawImage classMark, Text className) = CreateInfoRow(content, "Class",
                ClassAtlas(selectedSchool, selectedSex), ClassPortraitUvs[0], 30);
            Text classDescription = CreateInfoParagraph(content, "ClassDescription");

            // Style step: face, hair, hair colour and name.
            GameObject stylePanel = CreatePagePanel(stepTwo.transform, "StylePanel",
                new Vector2(1, 1), new Vector2(-26f, -26f),
                new Vector2(470f, 640f));

            Text title = CreateText(stylePanel.transform, "Title",
                RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE", 0), 34,
                TextAnchor.MiddleCenter);
            SetAnchoredRect(title.rectTransform, new Vector2(0, 272), new Vector2(430, 52));
            title.color = Ep1Theme.Gold;
            title.fontStyle = FontStyle.Bold;

            // One-line summary plate on the style step. RefreshClassOptions fills it with the
            // school, sex and class names.
            BladeShape selectedCard = BladeUi.Cut(stepTwo.transform, "SummaryPlate", Ep1Theme.A(Ep1Theme.Deep, .97f), 10f, false);
            SetCornerRect(selectedCard.rectTransform, new Vector2(0, 1),
                new Vector2(26f, -144f), new Vector2(720f, SelectSide));
            Text summary = BladeUi.Label(selectedCard.transform, "Summary", "", 26, Ep1Theme.Light,
                TextAnchor.MiddleLeft, true);
            Stretch(summary.rectTransform, 0f);
            summary.rectTransform.offsetMin = new Vector2(20f, 0);
            summary.horizontalOverflow = HorizontalWrapMode.Overflow;

            CreateSectionLabel(stylePanel.transform, "FaceLabel",
                RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 2), 200f);
            // Each style row is a centred value with "<" and ">" buttons 180 to either side.
            Text faceValue = CreateArrowRowValue(stylePanel.transform, "FaceValue", 140f);
            Button facePrev = CreateArrowButton(stylePanel.transform, "FacePrev", "<", new Vector2(-180f, 140f));
            Button faceNext = CreateArrowButton(stylePanel.transform, "FaceNext", ">", new Vector2(180f, 140f));
            CreateSectionLabel(stylePanel.transform, "HairLabel",
                RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 3), 62f);
            Text hairValue = CreateArrowRowValue(stylePanel.transform, "HairValue", 0f + 2f);
            Button hairPrev = CreateArrowButton(stylePanel.transform, "HairPrev", "<", new Vector2(-180f, 2f));
            Button hairNext = CreateArrowButton(stylePanel.transform, "HairNext", ">", new Vector2(180f, 2f));

            CreateSectionLabel(stylePanel.transform, "HairColorLabel",
                RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 7), -76f);
            // The swatch shows the chosen hair colour with its name on top. It takes no clicks;
            // only the arrows change it.
            Image hairColorSwatch = new GameObject("HairColorSwatch",
                typeof(Image)).GetComponent<Image>();
            hairColorSwatch.transform.SetParent(stylePanel.transform, false);
            hairColorSwatch.raycastTarget = false;
            RanUiSkin.ApplyFrame(hairColorSwatch, 8);
            SetAnchoredRect(hairColorSwatch.rectTransform, new Vector2(0, -136f), new Vector2(250, 50));
            Text hairColorName = CreateText(hairColorSwatch.transform, "Name", "", 22, TextAnchor.MiddleCenter);
            Stretch(hairColorName.rectTransform, 0f);
            hairColorName.raycastTarget = false;
            hairColorName.fontStyle = FontStyle.Bold;
            Button hairColorPrev = CreateArrowButton(stylePanel.transform, "HairColorPrev", "<", new Vector2(-180f, -136f));
            Button hairColorNext = CreateArrowButton(stylePanel.transform, "HairColorNext", ">", new Vector2(180f, -136f));

            // Character name
            InputField nameField = CreateBladeField(stylePanel.transform, "CharacterNameField",
                 RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 4),
                false);
            SetAnchoredRect(nameField.GetComponent<RectTransform>(), new Vector2(0, -232f), new Vector2(420, 68));
            // The name is capped at 16 characters; the field does no other checking.
            nameField.characterLimit = 16;
            nameField.gameObject.AddComponent<RanKeyboardShift>().Panel = stylePanel.GetComponent<RectTransform>();

            // Back steps from the style page to the choice page, or leaves character creation.
            Button backButton = CreateCornerButton(panelGO.transform, "BackButton",
                RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_PREV_BUTTON", 0),
                new Vector2(0, 1), new Vector2(26f, -58f), new Vector2(340, 70),
                BladeUi.Kind.Secondary, 0);
            // The primary button reads Next on the choice page and Create on the style page.
            Button primaryButton = CreateCornerButton(panelGO.transform, "PrimaryButton", "",
                new Vector2(1, 0), new Vector2(-26f, 26f), new Vector2(330, 88),
                BladeUi.Kind.Primary, 32);
            // ShowStep rewrites this label on every step change.
            Text primaryLabel = primaryButton.GetComponentInChildren<Text>();
            // Round arrows turn the preview model by 30 degrees.
            Button turnLeftButton = CreateRoundButton(panelGO.transform, "TurnLeft", "<",
                new Vector2(-448f, 32f));
            Button turnRightButton = CreateRoundButton(panelGO.transform, "TurnRight", ">",
                new Vector2(-368f, 32f));
            turnLeftButton.onClick.AddListener(delegate { preview3D.Turn(-30f); });
            turnRightButton.onClick.AddListener(delegate { preview3D.Turn(30f); });

            // Tile listeners only update the captured selection and call RefreshClassOptions,
            // which redraws every dependent control. value is a per-iteration copy for the same
            // reason as the card loop on the character list.
            for (int i = 0; i < schoolButtons.Length; i++)
            {
                int value = i;
                schoolButtons[i].onClick.AddListener(delegate
                {
                    RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                    selectedSchool = value;
                    RefreshClassOptions();
                });
            }

            for (int i = 0; i < genderButtons.Length; i++)
            {
                int value = i;
                genderButtons[i].onClick.AddListener(delegate
                {
                    RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                    selectedSex = value;
                    RefreshClassOptions();
                });
            }

            for (int i = 0; i < classButtons.Length; i++)
            {
                int value = i;
                classButtons[i].onClick.AddListener(delegate
                {
                    RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                    selectedClass = value;
                    RefreshClassOptions();
                    // The new class's attack swing sound plays after the refresh.
                    RanUnityClient.Assets.RanAudioManager.Instance.PlaySFX(
                        RanUnityClient.Assets.RanSoundTable.GetAttackSwingSound(selectedClass, 1));
                });
            }

            // The class index sent on creation, built from the selected icon and sex. For fighter
            // icon 0 with sex 1 it is 6.
            int ResolvedClassIndex()
            {
                return ResolveClassIndex(selectedClass, selectedSex);
            }

            // Keeps face and hair within the new class's counts after a class or sex change. For
            // example, face 5 on a class with three faces becomes 2.
            void ClampStyleToClass()
            {
                int classIndex = ResolvedClassIndex();
                selectedFace = Mathf.Clamp(selectedFace, 0, FaceCountFor(classIndex) - 1);
                selectedHair = Mathf.Clamp(selectedHair, 0, HairCountFor(classIndex) - 1);
            }
            // The chosen swatch's packed colour; untinted swatches fall back to the class's
            // default colour for the selected hair style.
            int ResolveHairColorSlot()
            {
                // CycleHairColor's wrap keeps hairColorSlot inside the swatch table, so this index
                // stays valid.
                ushort packed = RanUnityClient.CharacterCreation.RanHairColor.Swatches[hairColorSlot].Packed;
                if (!RanUnityClient.CharacterCreation.RanHairColor.IsUntinted(packed))
                {
                    return packed;
                }
                return RanUnityClient.CharacterCreation.Ep7CharStyle.DefaultHairColor(
                    ResolvedClassIndex(), selectedHair);
            }
            // Pushes every current choice to the 3D preview in one call.
            void RefreshPreview()
            {
                preview3D.ApplyStyle(ResolvedClassIndex(), selectedSex, selectedFace, selectedHair,
                    selectedSchool, ResolveHairColorSlot());
            }

            // The central redraw after any change. It clamps styles, reloads art for the current
            // school and sex, marks the selected tiles, refills the info rows, summary and style
            // labels, and finally updates the preview. Every listener on the page funnels through
            // here, so a new control that affects the look needs its redraw added here to stay in
            // step.
            void RefreshClassOptions()
            {
                ClampStyleToClass();

                // Atlases are loaded on each refresh. A missing one comes back null, and the tile
                // or mark that draws it is hidden.
                Texture2D classAtlas = Resources.Load<Texture2D>(ClassAtlas(selectedSchool, selectedSex));
                Texture2D genderAtlas = Resources.Load<Texture2D>(GenderAtlas(selectedSchool));
                Texture2D schoolAtlas = Resources.Load<Texture2D>("UI/CharacterCreation/gui_03_schoolmarkbig");

                for (int i = 0; i < schoolButtons.Length; i++)
                {
                    SetTileArt(schoolButtons[i], schoolAtlas, SchoolMarkUvs[i]);
                    SetChoiceSelected(schoolButtons[i], i == selectedSchool);
                }

                for (int i = 0; i < genderButtons.Length; i++)
                {
                    // The selected tile uses art 0 or 1 and the other tile uses 2 or 3. With sex 1
                    // selected, tile 0 shows entry 2 and tile 1 shows entry 1.
                    SetTileArt(genderButtons[i], genderAtlas, GenderPortraitUvs[i + (i == selectedSex ? 0 : 2)]);
                    SetChoiceSelected(genderButtons[i], i == selectedSex);
                }

                // Classes from the board icon on draw their own board texture for the selected
                // sex; the others share the class atlas.
                Texture2D ArtFor(int classIcon)
                {
                    return UsesBoard(classIcon)
                        ? Resources.Load<Texture2D>(ClassBoard(classIcon, selectedSex))
                        : classAtlas;
                }

                Rect UvFor(int classIcon)
                {
                    return UsesBoard(classIcon) ? BoardUv : ClassPortraitUvs[classIcon];
                }
                for (int i = 0; i < classButtons.Length; i++)
                {
                    SetTileArt(classButtons[i], ArtFor(i), UvFor(i));
                    SetChoiceSelected(classButtons[i], i == selectedClass);
                }
                SetMark(schoolMark, schoolAtlas, SchoolMarkUvs[selectedSchool], schoolName);
                schoolName.text = RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_SCHOOL_NAME",
                    selectedSchool);
                schoolDescription.text = SchoolDescription(selectedSchool);
                // The recommended school's description gains a bonus line, built from the
                // controller's multiplier (at most one decimal) and its maximum level.
                if (selectedSchool == LoginUIController.RecommendedSchool)
                {
                    schoolDescription.text += "\n\n" + Tr.F(
                        "★ โรงเรียนแนะนำ: สร้างตัวละครที่นี่รับ EXP x{0} จนถึง Lv.{1} (สิทธิ์ครั้งเดียวต่อไอดี)",
                        LoginUIController.SchoolBonusMultiplier.ToString("0.#"),
                        LoginUIController.SchoolBonusMaxLevel);
                }

                SetMark(genderMark, genderAtlas, GenderPortraitUvs[selectedSex], genderName);
                genderName.text = RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_SEX_NAME",
                    selectedSex);

                SetMark(classMark, ArtFor(selectedClass), UvFor(selectedClass), className);
                className.text = ClassDisplayName(selectedClass);
                classDescription.text = RanUnityClient.World.RanGameExtText.GetParagraph(
                    string.Format("NEW_CHAR_SELECT_CLASS_DEC{0}",
                        ClassDescriptionIndex[selectedClass]));
                // Only the Extreme icon appends the creation requirement text to its description.
                if (selectedClass == ExtremeIcon)
                {
                    classDescription.text += "\n\n" + Tr.T(
                        "★ เงื่อนไข: ต้องมีตัวละครอาชีพพื้นฐาน (นักสู้ นักดาบ นักธนู หมอผี) เพศเดียวกันในไอดีนี้ - ตัวพื้นฐาน 1 ตัว สร้างเอ็กซ์ตรีมได้ 1 ตัว");
                }

                summary.text = (schoolName.text + "   ·   " + genderName.text + "   ·   " + className.text);
                ResetScroll(classDescription);
                faceValue.text = StyleLabel("FACE_NAME", selectedClass, selectedSex, selectedFace);
                hairValue.text = StyleLabel("HAIR_NAME", selectedClass, selectedSex, selectedHair);
                RanUnityClient.CharacterCreation.RanHairColor.Swatch swatch =
                    RanUnityClient.CharacterCreation.RanHairColor.Swatches[hairColorSlot];
                // An untinted swatch shows the raised panel colour. A tinted one shows its own
                // colour, with dark text when its greyscale exceeds 0.55 so the name stays
                // legible.
                bool keep = RanUnityClient.CharacterCreation.RanHairColor.IsUntinted(swatch.Packed);
                hairColorSwatch.color = keep
                    ? Ep1Theme.Raised : RanUnityClient.CharacterCreation.RanHairColor.ToColor(swatch.Packed);
                hairColorName.text = HairSwatchName(hairColorSlot);
                hairColorName.color = keep
                ? Color.white : hairColorSwatch.color.grayscale > 0.55f ? Ep1Theme.Deep : Color.white;
                RefreshPreview();
            }

            // Swaps which step is visible and rewrites both bottom captions. The framing values
            // passed to the preview differ per step.
            void ShowStep(int step)
            {
                stepOne.SetActive(step == 0);
                stepTwo.SetActive(step == 1);
                backButton.GetComponentInChildren<Text>().text = step == 0
                    ? RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_PREV_BUTTON", 0)
                    : RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_STAGE_TITLE", 2);
                primaryLabel.text = step == 0
                    ? RanUnityClient.World.RanGameExtText.Get("NEW_CHAR_SELECT_PREV_BUTTON", 1)
                    : RanUnityClient.World.RanGameWord.Get("CREATE_CHARACTER_PAGE", 0);

                // The choice step frames the model closer than the style step.
                if (step == 0)
                {
                    preview3D.SetFraming(0.8f, .11f);
                }
                else
                {
                    preview3D.SetFraming(0.5f, .26f);
                }
            }

            // Face and hair wrap around the class's style count.
            void CycleFace(int direction)
            {
                int classIndex = ResolvedClassIndex();
                int count = FaceCountFor(classIndex);
                // Wraps in both directions. With three faces, face 0 and direction -1 gives ((0 -
                // 1) % 3 + 3) % 3 = 2, and face 2 with +1 gives 0.
                selectedFace = ((selectedFace + direction) % count + count) % count;
                RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                RefreshClassOptions();
            }

            void CycleHair(int direction)
            {
                int classIndex = ResolvedClassIndex();
                int count = HairCountFor(classIndex);
                selectedHair = ((selectedHair + direction) % count + count) % count;
                RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                RefreshClassOptions();
            }

            void CycleHairColor(int direction)
            {
                int count = RanUnityClient.CharacterCreation.RanHairColor.Swatches.Length;
                // Adding count before the modulo turns -1 from slot 0 into count - 1. This works
                // because direction is only ever -1 or +1.
                hairColorSlot = (hairColorSlot + direction + count) % count;
                RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                RefreshClassOptions();
            }



            facePrev.onClick.AddListener(delegate { CycleFace(-1); });
            faceNext.onClick.AddListener(delegate { CycleFace(+1); });
            hairPrev.onClick.AddListener(delegate { CycleHair(-1); });
            hairNext.onClick.AddListener(delegate { CycleHair(1); });
            hairColorPrev.onClick.AddListener(delegate { CycleHairColor(-1); });
            hairColorNext.onClick.AddListener(delegate { CycleHairColor(+1); });

            // On step two, Back returns to step one. On step one it leaves through onCancel.
            backButton.onClick.AddListener(delegate
            {
                if (stepTwo.activeSelf)
                {
                    ShowStep(0);
                    return;
                }

                if (onCancel != null)
                {
                    onCancel();
                    return;
                }

                // Without a cancel handler, fall back to an empty server page.
                Retire(panelGO);
                // Without a handler, the page retires itself and shows a server page with an empty
                // list and no select handler. That page shows only its empty-server notice.
                ShowServerSelect(Array.Empty<WorldEntry>(), null);
            });
            // On step one, Next only switches steps. On step two, Create passes the choices and
            // the typed name to the callback.
            primaryButton.onClick.AddListener(delegate
            {
                if (stepOne.activeSelf)
                {
                    RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                    ShowStep(1);
                    return;
                }

                RanUnityClient.Assets.RanAudioManager.Instance.PlayUISound(413);
                onCreateCharacter?.Invoke(nameField.text, ResolvedClassIndex(),
                    selectedSchool, selectedFace, selectedHair, selectedSex, ResolveHairColorSlot());
            });

            // Remote selection for the page just built. It clamps to the four offered classes and
            // to valid schools and sexes, sets face and hair for the refresh to clamp, then shows
            // step 1 if asked and step 0 for any other value.
            createPageSelect = delegate (int school, int sex, int classIcon, int face, int hair, int step)
            {
                if (panelGO == null)
                {
                    return false;
                }

                selectedSchool = Mathf.Clamp(school, 0, 2);
                selectedSex = Mathf.Clamp(sex, 0, 1);
                selectedClass = Mathf.Clamp(classIcon, 0, 3);
                selectedFace = Mathf.Max(0, face);
                selectedHair = Mathf.Max(0, hair);
                RefreshClassOptions();
                ShowStep(step == 1 ? 1 : 0);
                return true;
            };
            // Initial draw with the defaults, then step one.
            RefreshClassOptions();
            ShowStep(0);
        }

        /// <summary>Selects choices on an open character-creation page; false when none is open.</summary>
        public static bool SelectCreateChoice(int school, int sex, int classIcon, int step = 0,
            int face = 0, int hair = 0)
        {
            // The argument order differs from the delegate's: step is fourth here but last in the
            // delegate. SelectCreateChoice(1, 0, 2, 1) therefore picks school 1, male, icon 2, on
            // step two.
            return createPageSelect != null && createPageSelect(school, sex, classIcon, face, hair, step);
        }

        /// <summary>
        /// Choice tile for character creation: artwork plus a label. Selection is drawn by the card,
        /// never by recolouring the art.
        /// </summary>
        private static Button CreateChoiceTile(Transform parent, string name, string label,
            Vector2 position, Vector2 size, int fontSize, bool vertical = false)
        {
            Button tile = BladeUi.MakeCard(parent, name, 10f);
            SetAnchoredRect(tile.transform as RectTransform, position, size);
            if (vertical)
            {
                // Marks portrait-layout tiles for SetTileArt.
                tile.gameObject.AddComponent<VerticalTile>();
            }

            RawImage art = new GameObject("Art", typeof(RawImage)).GetComponent<RawImage>();
            art.transform.SetParent(tile.transform, false);
            art.raycastTarget = false;
            RectTransform artRt = art.rectTransform;
            artRt.anchorMin = artRt.anchorMax = new Vector2(0f, 0.5f);
            artRt.pivot = new Vector2(0f, 0.5f);
            artRt.anchoredPosition = new Vector2(8f, 0f);
            // The art starts as a square 14 smaller than the tile height, 8 in from the left. It
            // stays hidden until SetTileArt gives it a texture.
            artRt.sizeDelta = new Vector2(size.y - 14f, size.y - 14f);
            art.enabled = false;

            Text text = BladeUi.Label(tile.transform, "Label", label, fontSize, Ep1Theme.Light,
                TextAnchor.MiddleCenter, true);
            // The label fills the tile less 6 on each side until SetTileArt makes room for the
            // art.
            Stretch(text.rectTransform, 6f);
            text.lineSpacing = 0.95f;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return tile;
        }

        /// <summary>Shows a portrait on a tile, or hides the art box (text-only tile) when null.</summary>
        private static void SetTileArt(Button tile, Texture2D texture, Rect uv)
        {
            // Expects the Art child built by CreateChoiceTile, found by name.
            RawImage art = AtlasArtOf(tile);
            art.texture = texture;
            art.uvRect = uv;
            art.enabled = texture != null;
            RectTransform textRt = tile.transform.Find("Label") as RectTransform;
            // Tile height, used as the art width on horizontal tiles; a 66-tall gender tile starts
            // its text 66 from the left.
            float artSize = (tile.transform as RectTransform).sizeDelta.y;
            if (tile.GetComponent<VerticalTile>() != null)
            {
                // Portrait artwork rides the top and the text the bottom.
                RectTransform artRt = art.rectTransform;
                artRt.anchorMin = artRt.anchorMax = new Vector2(0.5f, 1f);
                artRt.pivot = new Vector2(0.5f, 1f);
                artRt.anchoredPosition = new Vector2(0f, -8f);
                // Portrait art is a fixed 66-unit square 8 below the top, and the text's top inset
                // of 74 clears it.
                artRt.sizeDelta = new Vector2(ChannelRowHeight, ChannelRowHeight);
                bool recommended = tile.transform.Find("Recommended") != null;
                if (textRt != null)
                {
                    // The bottom inset is 34 on the recommended tile, so its badge keeps the
                    // bottom strip to itself.
                    textRt.offsetMin = new Vector2(6f, recommended ? 34f : 8f);
                    textRt.offsetMax = new Vector2(-6f, texture != null ? -74f : -6f);
                }
                return;
            }
            if (textRt != null)
            {
                // Square artwork rides the left edge, so the text starts after it.
                textRt.offsetMin = new Vector2((texture != null ? artSize : 6f), 6f);
                textRt.offsetMax = new Vector2(-6f, -6f);
            }
        }

        /// <summary>Shows an info row's mark, hiding it when there is no artwork.</summary>
        private static void SetMark(RawImage mark, Texture2D texture, Rect uv, Text heading)
        {
            mark.texture = texture;
            mark.uvRect = uv;
            mark.gameObject.SetActive(texture != null);
        }

        /// <summary>
        /// Scrolling content for a panel: a clipped viewport, a vertical layout and an auto-hiding
        /// scrollbar.
        /// </summary>
        private static Transform CreateScrollContent(GameObject panel, float scrollbarInset = 10f)
        {
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(panel.transform, false);
            RectTransform viewportRt = viewport.GetComponent<RectTransform>();
            // The viewport is inset by scrollbarInset on every side, with 16 more on the scrollbar
            // side and 4 more on one other edge. The RectMask2D clips the content to this area.
            BladeUi.Fill(viewportRt, scrollbarInset, scrollbarInset, scrollbarInset + 16f,
                scrollbarInset + 4f);
            BladeUi.Fill(BladeUi.Shape(viewport.transform, "Grip", new Color(0, 0, 0, 0), true).rectTransform,
                0, 0, 0, 0);

            GameObject content = new GameObject("Content", typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            RectTransform contentRt = content.GetComponent<RectTransform>();
            // Content is pinned to the viewport's top and stretched across it. The size fitter
            // sets its height from its children, so the scroll range is that height minus the
            // viewport's.
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            contentRt.sizeDelta = Vector2.zero;

            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 10f;
            // RectOffset takes left, right, top, bottom: 10, 4, 10 and 16, with 10 between
            // children.
            layout.padding = new RectOffset(10, 4, 10, 16);
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Reuses a ScrollRect already on the panel, as CreateScrollText's viewport has, so a
            // panel never ends up with two.
            ScrollRect scroll = panel.GetComponent<ScrollRect>();
            if (scroll == null)
            {
                scroll = panel.AddComponent<ScrollRect>();
            }
            scroll.viewport = viewportRt;
            scroll.content = contentRt;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops at the ends with no elastic overscroll.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            GameObject bar = new GameObject("Scrollbar", typeof(RectTransform),
                typeof(Scrollbar));
            bar.transform.SetParent(panel.transform, false);
            RectTransform barRt = bar.transform as RectTransform;
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            // The bar is a 6-wide strip on the right edge, inset like the viewport and 10 further
            // from the top.
            barRt.offsetMin = new Vector2(-scrollbarInset - 6f, scrollbarInset + 6f);
            barRt.offsetMax = new Vector2(-scrollbarInset, -scrollbarInset - 10f);
            BladeUi.Fill(BladeUi.Shape(bar.transform, "Track",
                Ep1Theme.A(Ep1Theme.Raised, .9f), false).rectTransform, 0, 0, 0, 0);
            GameObject slidingArea = new GameObject("Sliding", typeof(RectTransform));
            slidingArea.transform.SetParent(bar.transform, false);
            BladeUi.Fill(slidingArea.transform as RectTransform, 0f, 0f, 0f, 0f);
            BladeShape handle = BladeUi.Shape(slidingArea.transform, "Handle",
                Ep1Theme.Accent, true);
            BladeUi.Fill(handle.rectTransform, 0f, 0f, 0f, 0f);

            Scrollbar scrollbar = bar.GetComponent<Scrollbar>();
            // Bottom-to-top makes value 1 the top, which matches the 1 that ResetScroll sets.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle.rectTransform;
            scrollbar.targetGraphic = handle;
            scroll.verticalScrollbar = scrollbar;
            // AutoHide hides the bar while the content fits inside the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content.transform;
        }

        /// <summary>
        /// A row for the info panel: a 76-square atlas mark, then a flexible-width name label, at
        /// least 56 tall. Both parts are returned so RefreshClassOptions can change the art and the
        /// text.
        /// </summary>
        private static (RawImage icon, Text text) CreateInfoRow(Transform content, string name,
            string resourcePath, Rect uv, int fontSize)
        {
            GameObject row = new GameObject(name + "Row",
                typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(content, false);
            HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 14f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = rowLayout.childForceExpandHeight = false;
            row.GetComponent<LayoutElement>().minHeight = SelectSide;

            RawImage icon = new GameObject(name + "Mark",
                typeof(RawImage), typeof(LayoutElement)).GetComponent<RawImage>();
            icon.transform.SetParent(row.transform, false);
            icon.texture = Resources.Load<Texture2D>(resourcePath);
            icon.uvRect = uv;
            icon.raycastTarget = false;
            LayoutElement iconLayout = icon.GetComponent<LayoutElement>();
            iconLayout.minWidth = iconLayout.preferredWidth = ChannelRowStep;
            iconLayout.minHeight = iconLayout.preferredHeight = ChannelRowStep;
            Text text = BladeUi.Label(row.transform, name + "Name", string.Empty, fontSize,
                Ep1Theme.Light, TextAnchor.MiddleLeft, true);
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            return (icon, text);
        }

        /// <summary>
        /// A wrapped paragraph with no fixed height. Its preferred height feeds the scroll
        /// content's height.
        /// </summary>
        private static Text CreateInfoParagraph(Transform content, string name)
        {
            Text text = BladeUi.Label(content, name, string.Empty, 24, Ep1Theme.Light,
                TextAnchor.UpperLeft, false);
            text.lineSpacing = 1.1f;
            return text;
        }

        /// <summary>
        /// School descriptions; the first school's text comes from the game's text table.
        /// </summary>
        private static string SchoolDescription(int school)
        {
            // Schools 1 and 2 use fixed local text. Every other value, negatives included, reads
            // the school 0 paragraph from the text table.
            switch (school)
            {
                case 1:
                    return Tr.T("ทิศทาง: ตั้งอยู่ทางเหนือ") + "\n" + Tr.T(
                        "แคมปัสฮันบุลคือสถาบันการศึกษาแห่งที่สองที่ Sacred Financial Group สร้างขึ้นทางตอนเหนือ บรรยากาศสะท้อนความยิ่งใหญ่ของอารยธรรมตะวันตกในยุครุ่งเรือง ทั้งหน้าต่างกระจกสี ลานกว้างอันงดงาม และพืชพรรณกับสัตว์นานาชนิด แสดงถึงความทุ่มเทของสถาบันด้านศิลปะและวิทยาศาสตร์ธรรมชาติ");
                case 2:
                    return Tr.T("ทิศทาง: ตั้งอยู่ทางใต้") + "\n" + Tr.T(
                        "แคมปัสฟีนิกซ์คือสถาบันการศึกษาแห่งที่สามของ Sacred Financial Group ตั้งอยู่ทางตอนใต้ มีชื่อเสียงด้านหลักสูตรวิศวกรรมขั้นสูงจนเป็นที่หลงใหลของสังคมชั้นสูง ฟีนิกซ์มอบเทคโนโลยีที่ล้ำสมัยและมีมูลค่าสูงที่สุดให้วิศวกรและนักวิทยาศาสตร์แห่งอนาคตได้ทดสอบทฤษฎีและการทดลองของตนอย่างอิสระ");
                default:
                    return RanUnityClient.World.RanGameExtText
                        .GetParagraph("NEW_CHAR_SELECT_SCHOOL_DEC0")
                        .Replace("TODO_NAME ", "");
            }
        }

        /// <summary>
        /// Display names of the hair colour swatches; unknown slots use the swatch's own name.
        /// </summary>
        private static string HairSwatchName(int slot)
        {
            // Slots 0 to 11 have local names. A higher slot reads the last swatch's own name and a
            // negative slot the first swatch's.
            switch (slot)
            {
                case 0: return Tr.T("สีเดิม");
                case 1: return Tr.T("สีดำ");
                case 2: return Tr.T("สีน้ำตาลเข้ม");
                case 3: return Tr.T("สีน้ำตาล");
                case 4: return Tr.T("สีบลอนด์");
                case 5: return Tr.T("สีเงิน");
                case 6: return Tr.T("สีขาว");
                case 7: return Tr.T("สีแดง");
                case 8: return Tr.T("สีน้ำเงิน");
                case 9: return Tr.T("สีม่วง");
                case 10: return Tr.T("สีเขียว");
                case 11: return Tr.T("สีชมพู");
                default: return RanUnityClient.CharacterCreation.RanHairColor
                        .Swatches[Mathf.Clamp(slot, 0,
                            RanUnityClient.CharacterCreation.RanHairColor.Swatches.Length - 1)].Name;
            }
        }

        /// <summary>
        /// On-screen PIN key pad covering the login canvas.
        /// </summary>
        public static void ShowPinPad(string headerText, Action<string> onConfirm, Action onCancel = null)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null)
            {
                return;
            }

            // Any open pad is retired first, so two pads never stack.
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            GameObject panelGO = new GameObject("PinPanel", typeof(RectTransform));
            panelGO.transform.SetParent(canvasGO.transform, false);
            RectTransform blocker = panelGO.GetComponent<RectTransform>();
            blocker.anchorMin = Vector2.zero;
            blocker.anchorMax = Vector2.one;
            blocker.offsetMin = blocker.offsetMax = Vector2.zero;
            // Made the last sibling so the pad draws over every page and dialog created earlier.
            panelGO.transform.SetAsLastSibling();
            Vector2 size = blocker.rect.size;
            if (size.x <= 1f || size.y <= 1f)
            {
                size = new Vector2(1080, 1920); // layout not resolved yet
            }

            Vector2 center = size / 2f;
            // Falls back to the OS Arial font at size 14 when the main font is not set.
            Font font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            var modal = new RanUnityClient.UI.Hud.RanNumpadModal(blocker, center, 2f, font);
            // Both paths destroy the pad's panel before calling out to the caller's handlers.
            modal.OpenPin(headerText,
                delegate (string typed)
                {
                    UnityEngine.Object.Destroy(panelGO);
                    onConfirm?.Invoke(typed);
                },
                delegate
                {
                    UnityEngine.Object.Destroy(panelGO);
                    onCancel?.Invoke();
                },
                4);
        }

        /// <summary>Closes the PIN pad if it is open.</summary>
        public static void HidePinPad()
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO != null)
            {
                DestroyChildPanel(canvasGO.transform, "PinPanel");
            }
        }

        /// <summary>
        /// Returns to the login form, destroying any page left from a previous attempt so it cannot
        /// resurface on the next login.
        /// </summary>
        public static void ShowLoginPage()
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null)
            {
                return;
            }

            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");

            Transform bgTransform = canvasGO.transform.Find("Background");
            if (bgTransform != null && bgTransform.TryGetComponent<Image>(out Image bgImage))
            {
                // Restores the login art that the server and character pages replaced.
                ApplyLoginBackground(bgImage);
            }

            // The band and version stamp go back to their login positions.
            ShowPageBand(canvasGO.transform, true);
            PlaceVersion(canvasGO.transform, true);

            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null)
            {
                // The form was only deactivated by page changes, so its fields still hold what was
                // typed.
                loginPanel.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Lists up to seven server groups as cards on the left, and the selected group's channels,
        /// up to eight, in a box on the right. A channel click passes ChannelEntry.ServerIndex to
        /// onSelectServer, or shows a full-server notice when Full is set. The back button appears
        /// only when onBackToLogin is given.
        /// </summary>
        public static void ShowServerSelect(IReadOnlyList<WorldEntry> worlds, Action<int> onSelectServer,
            Action onBackToLogin = null)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null)
            {
                return;
            }

            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null)
            {
                loginPanel.gameObject.SetActive(false);
            }

            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");

            SetPageBackground(canvasGO, ServerSelectBackground);
            ShowPageBand(canvasGO.transform, true, false);
            PlaceVersion(canvasGO.transform, true);

            GameObject panelGO = new GameObject("ServerPanel", typeof(RectTransform));
            panelGO.transform.SetParent(canvasGO.transform, false);
            Stretch(panelGO.GetComponent<RectTransform>(), 0f);

            Text title = BladeUi.Label(panelGO.transform, "Title", RanUnityClient.World.RanGameWord.Get("SELECT_SERVER", 0),
                40, Ep1Theme.Light, TextAnchor.LowerLeft, true);
            BladeUi.Corner(title.rectTransform, new Vector2(0, 1), new Vector2(ServerSide, -64), new Vector2(640, 60));
            title.horizontalOverflow = HorizontalWrapMode.Overflow;

            BladeUi.Corner(BladeUi.AccentBar(panelGO.transform, "TitleBlade",
                new Vector2(SelectBottomBar, 8f)).rectTransform, new Vector2(0, 1),
                new Vector2(ServerSide, -64 - (60 + 10)), new Vector2(SelectBottomBar, 8));

            // Rebuilds leave the previous controls parented to the same canvas. Remove the keyed
            // return button before deciding whether this page needs it again, otherwise the teardown
            // path disables only the most recent instance and the old label lingers behind the fresh UI.
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            if (onBackToLogin != null)
            {
                CreateCornerButton(canvasGO.transform, "ServerBackButton",
                    Tr.Pick("กลับหน้าล็อกอิน", "Back to login"), new Vector2(0, 0),
                    new Vector2(ServerSide, 40f), new Vector2(300f, 78f),
                    BladeUi.Kind.Secondary, 0).onClick.AddListener(delegate
                    {
                        RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                        // Removed before the callback because it is parented to the canvas, not
                        // the server panel. Retiring the panel alone would leave it over the login
                        // form.
                        DestroyChildPanel(canvasGO.transform, "ServerBackButton");
                        onBackToLogin();
                    });
            }
            BladeShape boxShape = BladeUi.Box(panelGO.transform, "ChannelPanel", .985f);
            RectTransform boxRt = boxShape.rectTransform;
            boxRt.anchorMin = boxRt.anchorMax = new Vector2(LoginBoxRight, 0.5f);
            boxRt.pivot = new Vector2(1, 0.5f);
            boxRt.anchoredPosition = Vector2.zero;
            // Starting height only; SelectServerGroup resizes the box to fit its channel count.
            boxRt.sizeDelta = new Vector2(ServerBoxWidth, 240f);
            if (worlds == null || worlds.Count == 0)
            {
                // With no servers, the box shows only a notice, and the method returns before any
                // server state, selectedWorldIndex included, is touched.
                BladeUi.Fill(BladeUi.Label(boxShape.transform, "EmptyText",
                    Tr.T("ยังไม่มีเซิร์ฟเวอร์ที่เปิดอยู่"), 28, Ep1Theme.Gold,
                    TextAnchor.MiddleCenter, true).rectTransform, LoginBoxPad, 20f, LoginBoxPad, 20f);
                return;
            }

            Text rightHead = BladeUi.Label(boxShape.transform, "Head", "", 32, Ep1Theme.Gold,
                TextAnchor.MiddleLeft, true);
            RectTransform headRt = rightHead.rectTransform;
            headRt.anchorMin = new Vector2(0f, 1f);
            headRt.anchorMax = new Vector2(1f, 1f);
            headRt.pivot = new Vector2(0.5f, 1f);
            headRt.offsetMin = new Vector2(58f, -86f);
            headRt.offsetMax = new Vector2(-36f, -36f);
            rightHead.horizontalOverflow = HorizontalWrapMode.Overflow;

            BladeUi.Corner(BladeUi.AccentBar(boxShape.transform, "HeadBlade",
                new Vector2(10f, SelectBottom)).rectTransform, new Vector2(0, 1),
                new Vector2(LoginBoxPad, -(SelectBottom + 16)), new Vector2(10f, SelectBottom));

            GameObject rowsGO = new GameObject("ChannelRows", typeof(RectTransform));
            rowsGO.transform.SetParent(boxShape.transform, false);
            RectTransform rowsRt = rowsGO.transform as RectTransform;
            rowsRt.anchorMin = new Vector2(0f, 1f);
            rowsRt.anchorMax = new Vector2(1f, 1f);
            rowsRt.pivot = new Vector2(0.5f, 1f);
            // Rows start 106 below the box top, under the heading and its bar. The zero-height
            // holder is filled by the per-row offsets.
            rowsRt.offsetMin = new Vector2(LoginBoxPad, -106f);
            rowsRt.offsetMax = new Vector2(-36f, -106f);

            // A stale index (the list is refetched) falls back to the first server rather than
            // leaving the channel panel empty.
            if (selectedWorldIndex < 0 || selectedWorldIndex >= worlds.Count)
            {
                selectedWorldIndex = 0;
            }

            // Card order matches the order of worlds, so a card's position in this list is its
            // world index.
            List<Button> worldButtons = new List<Button>();

            // Highlights one server and rebuilds its channel rows.
            void SelectServerGroup(int worldIndex)
            {
                // Records the choice in the static field so that reopening the page restores it,
                // highlights the matching card, and rebuilds the channel rows from scratch.
                selectedWorldIndex = worldIndex;
                for (int c = 0; c < worldButtons.Count; c++)
                {
                    BladeUi.SetCardSelected(worldButtons[c], c == worldIndex);
                }

                WorldEntry world = worlds[worldIndex];
                rightHead.text = world.Name;
                // Destroying children while iterating the Transform works here because Destroy
                // only takes effect at the end of the frame.
                foreach (Transform child in rowsGO.transform)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }

                int channelCount = Mathf.Min(world.Channels.Count, 8);
                for (int c = 0; c < channelCount; c++)
                {
                    ChannelEntry channel = world.Channels[c];
                    Button channelButton = BladeUi.MakeCard(rowsGO.transform,
                        string.Format("ChannelButton{0}", c + 1), 10f);
                    RectTransform channelRt = channelButton.transform as RectTransform;
                    channelRt.anchorMin = new Vector2(0f, 1f);
                    channelRt.anchorMax = new Vector2(1f, 1f);
                    channelRt.pivot = new Vector2(0.5f, 1f);
                    // Row c spans from -76c down to -76c - 66. Row 0 runs from 0 to -66 and row 1
                    // from -76 to -142, leaving 10 between them.
                    channelRt.offsetMin = new Vector2(0f, -c * ChannelRowStep - ChannelRowHeight);
                    channelRt.offsetMax = new Vector2(0f, -c * ChannelRowStep);
                    // A 6-wide status light on the row's left edge: green when Open, red
                    // otherwise.
                    RectTransform lightRt = BladeUi.Shape(channelButton.transform, "Light",
                        channel.Open ? new Color(0.3f, 0.95f, 0.45f) : new Color(1f, 0.25f, 0.25f),
                        false).rectTransform;
                    lightRt.anchorMin = new Vector2(0f, 0f);
                    lightRt.anchorMax = new Vector2(0f, 1f);
                    lightRt.pivot = new Vector2(0f, 0.5f);
                    lightRt.offsetMin = new Vector2(0f, 0f);
                    lightRt.offsetMax = new Vector2(6f, -10f);
                    Text channelLabel = BladeUi.Label(channelButton.transform, "Text", channel.Label,
                        LobbyModelLayer, Ep1Theme.Light, TextAnchor.MiddleLeft, true);
                    // The name keeps clear of the right 200 units, where the state text sits.
                    BladeUi.Fill(channelLabel.rectTransform, 28f, 0f, 200f, 0f);
                    channelLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                    Text stateLabel = BladeUi.Label(channelButton.transform, "State", channel.State, 28,
                        channel.StateColor, TextAnchor.MiddleRight, true);
                    BladeUi.Fill(stateLabel.rectTransform, 300f, 0f, 22f, 0f);
                    stateLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                    // Copied so the listener holds the values read when the row was built, not any
                    // later change to the entry.
                    int serverIndex = channel.ServerIndex;
                    bool full = channel.Full;
                    channelButton.onClick.AddListener(delegate
                    {
                        if (full)
                        {
                            ShowConfirmDialog(RanUnityClient.World.RanGameWord.Get("SELECT_SERVER", 0),
                                RanUnityClient.World.RanGameExtText.Get("LOGINSTAGE_FULL", 0), "OK", null);
                            return;
                        }

                        onSelectServer?.Invoke(serverIndex);
                    });
                }

                // The height fits the rows: 106 + n * 76 - 10 + 36, so three channels give 360. An
                // empty group still reserves one row.
                boxRt.sizeDelta = new Vector2(ServerBoxWidth,
                    106f + Mathf.Max(1, channelCount) * ChannelRowStep - 10f + LoginBoxPad);
            }

            // At most seven server cards, each 88 tall, stepping 100 down from y -168.
            int count = Mathf.Min(worlds.Count, 7);
            for (int i = 0; i < count; i++)
            {
                int worldIndex = i;
                WorldEntry entry = worlds[worldIndex];
                Button row = BladeUi.MakeCard(panelGO.transform,
                    string.Format("ServerButton{0}", i + 1), 14f);
                BladeUi.Corner(row.transform as RectTransform, new Vector2(0, 1),
                    new Vector2(ServerSide, -168f - i * 100f),
                    new Vector2(ServerCardWidth, 88f));
                worldButtons.Add(row);
                Text label = BladeUi.Label(row.transform, "Text", entry.Name, LobbyModelLayer,
                    Ep1Theme.Light, TextAnchor.MiddleLeft, true);
                BladeUi.Fill(label.rectTransform, 28f, 0f, 110f, 0f);
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                // New servers get a tag near the card's right end; the name label stops 110 short
                // of it.
                if (entry.IsNew)
                {
                    BladeShape tag = BladeUi.Skew(row.transform, "NewTag",
                        Ep1Theme.Accent, 8f, false);
                    BladeUi.Corner(tag.rectTransform, new Vector2(1, 0.5f),
                        new Vector2(-18f, 0f), new Vector2(SelectTop, 34f));
                    Text tagText = BladeUi.Label(tag.transform, "New", "NEW", 23,
                        Ep1Theme.Danger, TextAnchor.MiddleCenter, true);
                    BladeUi.Fill(tagText.rectTransform, 0, 0, 0, 0);
                    tagText.horizontalOverflow = HorizontalWrapMode.Overflow;
                }

                row.onClick.AddListener(delegate
                {
                    SelectServerGroup(worldIndex);
                });
            }

            // Draws the remembered or fallback group once all cards exist, since the highlight
            // loop needs the full card list.
            SelectServerGroup(selectedWorldIndex);
        }

        // ----------------------------------------------------------- notices and completion

        private static IEnumerator NoExtraContent(List<string> required)
        {
            // An empty collector, so the loading screen can run its lazy-content pass for a page
            // with nothing to collect.
            yield break;
        }

        /// <summary>Shows the post-download patch history as a modal over the login canvas.</summary>
        public static void ShowPatchNotes(string title, string body, Action onClose)
        {
            var canvas = GameObject.Find("LoginCanvas");
            if (canvas == null) return;
            // Reopening replaces a copy that is already open.
            DestroyChildPanel(canvas.transform, PatchNotesPanelName);

            GameObject dialogGO = new GameObject(PatchNotesPanelName, typeof(Image));
            dialogGO.transform.SetParent(canvas.transform, false);
            // A 72% black backdrop over the whole canvas takes raycasts, so nothing behind the
            // dialog can be clicked.
            Image blocker = dialogGO.GetComponent<Image>();
            blocker.color = new Color(0f, 0f, 0f, 0.72f);
            blocker.raycastTarget = true;
            Stretch(dialogGO.GetComponent<RectTransform>(), 0f);
            dialogGO.transform.SetAsLastSibling();

            GameObject box = new GameObject("Box", typeof(Image));
            box.transform.SetParent(dialogGO.transform, false);
            var panelImg = box.GetComponent<Image>();
            panelImg.color = Ep1Theme.A(Ep1Theme.Panel, .98f);
            RanUiSkin.ApplyFrame(panelImg, 18);
            var rt = box.GetComponent<RectTransform>();
            SetAnchoredRect(rt, Vector2.zero, new Vector2(1240, 860));

            // An empty or null title falls back to a default heading.
            var heading = BladeUi.Label(box.transform, "Title",
                string.IsNullOrEmpty(title) ? Tr.Pick("อัปเดตแพตช์ล่าสุด", "Latest update") : title,
                36, Ep1Theme.Light, TextAnchor.MiddleCenter, true);
            SetAnchoredRect(heading.rectTransform, new Vector2(0, 375), new Vector2(1160, 70));
            heading.horizontalOverflow = HorizontalWrapMode.Wrap;

            var content = CreateScrollText(box.transform, "Body",
                new Vector2(40, 130), new Vector2(-40, -120));
            content.fontSize = Mathf.Max(28, 24);
            // A null body shows an empty page.
            content.text = body ?? string.Empty;
            ResetScroll(content);

            var closeButton = CreateTextChoiceButton(box.transform, Tr.Pick("ปิด", "Close"),
                new Vector2(0, -360), new Vector2(340, 84));
            // Close retires the dialog before calling onClose.
            closeButton.onClick.AddListener(delegate
            {
                Retire(dialogGO);
                onClose?.Invoke();
            });
        }

        /// <summary>Shows or hides the login page's update-notes button (hidden until history exists).</summary>
        public static void SetPatchNotesButton(bool visible)
        {
            var canvas = GameObject.Find("LoginCanvas");
            var btn = canvas != null ? canvas.transform.Find(PatchNotesButtonName) : null;
            if (btn != null) btn.gameObject.SetActive(visible); // null-safe: not built yet
        }

        /// <summary>
        /// True only while the login form itself is on screen, with no dialog, PIN pad, patch notes
        /// or language panel over it.
        /// </summary>
        public static bool LoginFormShowing()
        {
            var canvas = GameObject.Find("LoginCanvas");
            if (canvas == null) return false;
            var panel = canvas.transform.Find("LoginPanel");
            // activeInHierarchy also reads false while the canvas itself is inactive.
            if (panel == null || !panel.gameObject.activeInHierarchy) return false;
            // The overlays are checked with activeSelf. A copy already renamed by Retire is never
            // found here.
            foreach (var name in new[]
            {
                LoginWaitNoticeName, "ConfirmDialog", "PinPanel", PatchNotesPanelName,
            })
            {
                var t = canvas.transform.Find(name);
                if (t != null && t.gameObject.activeSelf) return false;
            }

            var lang = canvas.transform.Find("LanguagePanel");
            // A missing language panel counts as closed.
            return lang == null || !lang.gameObject.activeSelf;
        }

        /// <summary>
        /// "Please wait" modal with one Cancel button, shown over the login page while a request is
        /// in flight so a stalled request cannot strand the client.
        /// </summary>
        public static void ShowLoginWaitNotice(string message, Action onCancel)
        {
            var canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;
            // Only one wait notice exists at a time; a new message replaces the old box.
            DestroyChildPanel(canvasGO.transform, LoginWaitNoticeName);

            GameObject dialogGO = new GameObject(LoginWaitNoticeName, typeof(Image));
            dialogGO.transform.SetParent(canvasGO.transform, false);
            Image blocker = dialogGO.GetComponent<Image>();
            blocker.color = new Color(0f, 0f, 0f, 0.72f);
            blocker.raycastTarget = true;
            Stretch(dialogGO.GetComponent<RectTransform>(), 0f);
            dialogGO.transform.SetAsLastSibling();

            GameObject box = new GameObject("Box", typeof(Image));
            box.transform.SetParent(dialogGO.transform, false);
            Image panelImg = box.GetComponent<Image>();
            panelImg.color = Ep1Theme.A(Ep1Theme.Panel, .98f);
            RanUiSkin.ApplyFrame(panelImg, 18);
            RectTransform rt = box.GetComponent<RectTransform>();
            SetAnchoredRect(rt, new Vector2(0f, 0f), new Vector2(720f, 340f));

            Text text = CreateText(box.transform, "Message", message, LobbyModelLayer, TextAnchor.MiddleCenter);
            SetAnchoredRect(text.rectTransform, new Vector2(0f, 50f), new Vector2(640f, 180f));
            text.color = Color.white;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 18;
            text.resizeTextMaxSize = LobbyModelLayer;

            Button cancelButton = CreateTextChoiceButton(box.transform,
                Tr.T("ยกเลิก"), new Vector2(0f, -110f), new Vector2(300f, ChannelRowStep));
            // Cancel closes the notice and then calls onCancel. HideLoginWaitNotice closes it
            // without calling onCancel.
            cancelButton.onClick.AddListener(delegate
            {
                Retire(dialogGO);
                onCancel?.Invoke();
            });
        }

        /// <summary>Dismisses the login wait modal.</summary>
        public static void HideLoginWaitNotice()
        {
            var canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;
            DestroyChildPanel(canvasGO.transform, LoginWaitNoticeName);
        }

        /// <summary>
        /// Modal with a title, a message and Cancel/confirm buttons over a dark backdrop. The confirm
        /// button can be held back by a countdown.
        /// </summary>
        public static void ShowConfirmDialog(string title, string message, string confirmLabel,
            Action onConfirm, Action onCancel = null, int countdownSeconds = 0)
        {
            var canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null)
            {
                return;
            }

            // A second dialog replaces the first, and the first dialog's callbacks are then never
            // called.
            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");

            GameObject dialogGO = new GameObject("ConfirmDialog", typeof(Image));
            dialogGO.transform.SetParent(canvasGO.transform, false);
            Image blocker = dialogGO.GetComponent<Image>();
            blocker.color = new Color(0f, 0f, 0f, 0.72f);
            blocker.raycastTarget = true; // swallow clicks behind the backdrop
            Stretch(dialogGO.GetComponent<RectTransform>(), 0f);
            dialogGO.transform.SetAsLastSibling();

            GameObject box = new GameObject("Box", typeof(Image));
            box.transform.SetParent(dialogGO.transform, false);
            Image panelImg = box.GetComponent<Image>();
            panelImg.color = Ep1Theme.A(Ep1Theme.Panel, .98f);
            RanUiSkin.ApplyFrame(panelImg, 18);
            RectTransform rt = box.GetComponent<RectTransform>();
            SetAnchoredRect(rt, Vector2.zero, new Vector2(720, 380));

            Text titleText = CreateText(box.transform, "Title", title, 38, TextAnchor.MiddleCenter);
            SetAnchoredRect(titleText.rectTransform, new Vector2(0, 128), new Vector2(660, 56));
            titleText.color = Ep1Theme.Gold;
            titleText.fontStyle = FontStyle.Bold;

            Text messageText = CreateText(box.transform, "Message", message, 28, TextAnchor.MiddleCenter);
            SetAnchoredRect(messageText.rectTransform, new Vector2(0, 20), new Vector2(640, 160));
            messageText.color = Color.white;
            messageText.horizontalOverflow = HorizontalWrapMode.Wrap;
            messageText.verticalOverflow = VerticalWrapMode.Truncate;
            messageText.resizeTextForBestFit = true;
            messageText.resizeTextMinSize = 16;
            messageText.resizeTextMaxSize = 28;

            // Cancel sits on the left and confirm on the right, both 300 by 76 and 165 off centre.
            Button cancelButton = CreateTextChoiceButton(box.transform,
                "CANCEL", new Vector2(-165f, -118f), new Vector2(300f, ChannelRowStep));
            cancelButton.onClick.AddListener(delegate
            {
                Retire(dialogGO);
                onCancel?.Invoke();
            });

            Button confirmButton = CreateTextChoiceButton(box.transform, confirmLabel,
                new Vector2(165f, -118f), new Vector2(300f, ChannelRowStep));
            if (!RanUiSkin.SetBronzeOn(confirmButton.GetComponent<Image>(), true))
            {
                // Red fallback when the bronze skin is unavailable.
                confirmButton.GetComponent<Image>().color = new Color(0.55f, 0.13f, 0.13f, 0.98f);
            }
            // Both buttons retire the dialog before invoking their callback. Retire renames it, so
            // a callback can open a new ConfirmDialog at once without DestroyChildPanel finding
            // this one.
            confirmButton.onClick.AddListener(delegate
            {
                Retire(dialogGO);
                onConfirm?.Invoke();
            });

            // Holds confirm back for the given number of seconds. Zero or a negative count leaves
            // it enabled.
            if (countdownSeconds > 0)
            {
                dialogGO.AddComponent<ConfirmCountdown>()
                    .Begin(confirmButton, confirmLabel, countdownSeconds);
            }
        }

        /// <summary>
        /// Retires a child page by name, if present.
        /// </summary>
        private static void DestroyChildPanel(Transform parent, string name)
        {
            // Transform.Find with a plain name looks only at direct children. Names that already
            // carry the retired suffix do not match.
            Transform previous = parent.Find(name);
            if (previous == null)
            {
                return;
            }

            Retire(previous.gameObject); // don't leave a transparent blocker eating clicks
        }

        /// <summary>Hides a page at once, renames it so lookups skip it, and destroys it.</summary>
        private static void Retire(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Object.Destroy only takes effect at the end of the frame. Deactivating at once stops
            // the page drawing and taking clicks now, and the rename keeps Find, DestroyChildPanel
            // and LoginFormShowing from returning it in the meantime.
            go.SetActive(false);
            go.name += " (retired)";
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Anchors and pivot sit on the same corner, so the offset is measured from that corner and
        /// the rect grows inward. For example, corner (1,0) with offset (-26, 26) puts the rect's
        /// bottom-right 26 in from both edges.
        /// </summary>
        private static void SetCornerRect(RectTransform rect, Vector2 corner, Vector2 offset, Vector2 size)
        {
            rect.anchorMin = corner;
            rect.anchorMax = corner;
            rect.pivot = corner;
            rect.anchoredPosition = offset;
            rect.sizeDelta = size;
        }

        private static GameObject CreatePagePanel(Transform parent, string name, Vector2 corner,
            Vector2 offset, Vector2 size)
        {
            BladeShape shape = BladeUi.Box(parent, name, .98f);
            SetCornerRect(shape.rectTransform, corner, offset, size);
            return shape.gameObject;
        }

        /// <summary>
        /// A gold heading centred on (10, y) in its parent, 430 wide, with a small accent bar
        /// placed 10 left of the text's left edge.
        /// </summary>
        private static Text CreateSectionLabel(Transform parent, string name, string label, float y)
        {
            Text text = BladeUi.Label(parent, name, label, 28, Ep1Theme.Gold, TextAnchor.MiddleLeft, true);
            SetAnchoredRect(text.rectTransform, new Vector2(10f, y), new Vector2(430, 44));
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            RectTransform bar = BladeUi.AccentBar(text.transform, "Blade",
                new Vector2(8f, 26f)).rectTransform;
            bar.anchorMax = bar.anchorMin = new Vector2(0, 0.5f);
            bar.pivot = new Vector2(1, 0.5f);
            bar.anchoredPosition = new Vector2(-10f, 0);
            return text;
        }

        /// <summary>
        /// Value text for a style row, 250 by 56. It ignores clicks, so the arrow buttons beside it
        /// are the only controls.
        /// </summary>
        private static Text CreateArrowRowValue(Transform parent, string name, float y)
        {
            Text text = CreateText(parent, name, string.Empty, 28, TextAnchor.MiddleCenter);
            SetAnchoredRect(text.rectTransform, new Vector2(0, y), new Vector2(250, SelectSide));
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// A 62-unit square cut plate with a gold glyph. The plate is the button's target graphic
        /// and receives the press response.
        /// </summary>
        private static Button CreateArrowButton(Transform parent, string name, string glyph, Vector2 position)
        {
            BladeShape shape = BladeUi.Cut(parent, name, Ep1Theme.Raised, 10f, true);
            SetAnchoredRect(shape.rectTransform, position, new Vector2(62f, 62f));
            Button button = shape.gameObject.AddComponent<Button>();
            button.targetGraphic = shape;
            RanUiSkin.ApplyPressResponse(button);
            Text text = BladeUi.Label(shape.transform, "Text", glyph, 32,
                Ep1Theme.Gold, TextAnchor.MiddleCenter, true);
            Stretch(text.rectTransform, 0f);
            return button;
        }

        /// <summary>Round icon button anchored to the bottom-right corner (turn arrows).</summary>
        private static Button CreateRoundButton(Transform parent, string name, string glyph, Vector2 offset)
        {
            BladeShape shape = BladeUi.Cut(parent, name, Ep1Theme.A(Ep1Theme.Panel, LoginBoxRight), SelectCardGap, true);
            // The button is 70 square (56 + 14), placed from the bottom-right corner. The turn
            // buttons at x -448 and -368 span about -518 to -368, clearing the primary button,
            // which spans -356 to -26.
            SetCornerRect(shape.rectTransform, new Vector2(1, 0),
                offset, new Vector2(SelectSide + 14, SelectSide + 14));
            BladeShape rim = BladeUi.Cut(shape.transform, "Rim", Ep1Theme.CopperDeep, SelectCardGap, false);
            rim.Outline = 2f;
            BladeUi.Fill(rim.rectTransform, 0, 0, 0, 0);
            Button button = shape.gameObject.AddComponent<Button>();
            button.targetGraphic = shape;
            RanUiSkin.ApplyPressResponse(button);
            Text text = BladeUi.Label(shape.transform, "Text", glyph, LobbyModelLayer,
                Ep1Theme.Light, TextAnchor.MiddleCenter, true);
            Stretch(text.rectTransform, 0f);
            return button;
        }

        /// <summary>
        /// A non-clickable RawImage showing one UV region of a Resources texture. A missing texture
        /// leaves texture null, which ShowProfile checks before showing the crest.
        /// </summary>
        private static RawImage CreateAtlasImage(Transform parent, string name,
            string resourcePath, Rect uvRect, Vector2 position, Vector2 size)
        {
            RawImage image = new GameObject(name, typeof(RawImage)).GetComponent<RawImage>();
            image.transform.SetParent(parent, false);
            image.texture = Resources.Load<Texture2D>(resourcePath);
            image.uvRect = uvRect;
            image.color = Color.white;
            image.raycastTarget = false;
            SetAnchoredRect(image.rectTransform, position, size);
            return image;
        }

        /// <summary>
        /// Finds the Art child by name and reads its RawImage. Only tiles from CreateChoiceTile,
        /// which always have that child, are passed in.
        /// </summary>
        private static RawImage AtlasArtOf(Button button)
        {
            return button.transform.Find("Art").GetComponent<RawImage>();
        }

        private static void SetChoiceSelected(Button button, bool selected)
        {
            BladeUi.SetCardSelected(button, selected);
        }

        /// <summary>
        /// Dialog button whose object name is its label with spaces removed, such as CANCEL or the
        /// confirm caption. Its text is padded 4 units inside the frame.
        /// </summary>
        private static Button CreateTextChoiceButton(Transform parent, string label,
            Vector2 position, Vector2 size)
        {
            GameObject buttonGO = new GameObject(label.Replace(" ", ""), typeof(Image), typeof(Button));
            buttonGO.transform.SetParent(parent, false);
            Image image = buttonGO.GetComponent<Image>();
            image.color = Ep1Theme.A(Ep1Theme.Deep, LoginBoxRight);
            SetAnchoredRect(buttonGO.GetComponent<RectTransform>(), position, size);
            Button button = buttonGO.GetComponent<Button>();
            RanUiSkin.ApplyButton(button, 8, true);
            Text text = CreateText(buttonGO.transform, "Text", label, 28, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform, 4f);
            text.color = Color.white;
            text.fontStyle = FontStyle.Bold;
            return button;
        }

        /// <summary>
        /// A framed button showing an atlas region inset 5 units. The art takes no raycasts, so
        /// clicks reach the button's own image.
        /// </summary>
        private static Button CreateAtlasButton(Transform parent, string name,
            string resourcePath, Rect uvRect, Vector2 position, Vector2 size)
        {
            GameObject buttonGO = new GameObject(name, typeof(Image), typeof(Button));
            buttonGO.transform.SetParent(parent, false);
            buttonGO.GetComponent<Image>().color = Ep1Theme.A(Ep1Theme.Raised, .96f);
            SetAnchoredRect(buttonGO.GetComponent<RectTransform>(), position, size);
            RanUiSkin.ApplyButton(buttonGO.GetComponent<Button>(), 8, false);
            RawImage art = new GameObject("Art", typeof(RawImage)).GetComponent<RawImage>();
            art.transform.SetParent(buttonGO.transform, false);
            art.texture = Resources.Load<Texture2D>(resourcePath);
            art.uvRect = uvRect;
            art.color = Color.white;
            art.raycastTarget = false;
            Stretch(art.rectTransform, 5f);
            return buttonGO.GetComponent<Button>();
        }

        /// <summary>
        /// Draws the full-screen login background, cropped to cover the screen.
        /// </summary>
        private static void ApplyLoginBackground(Image background)
        {
            ApplyBackgroundSprite(background, LoadLoginBackgroundSprite(), "login");
        }

        /// <summary>
        /// With a sprite, the image shows it untinted at full size under a cover component. Without
        /// one, the image is tinted Deep and a warning names the page.
        /// </summary>
        private static void ApplyBackgroundSprite(Image background, Sprite sprite, string what)
        {
            if (sprite != null)
            {
                background.sprite = sprite;
                background.color = Color.white;
                background.preserveAspect = false;
                background.type = Image.Type.Simple;
                // Backgrounds take no raycasts, so clicks on empty areas pass through to nothing
                // behind them.
                background.raycastTarget = false;
                CoverParentImage cover = background.GetComponent<CoverParentImage>();
                if (cover == null) cover = background.gameObject.AddComponent<CoverParentImage>();
                // Apply runs on every call, whether the cover component was just added or was
                // already there.
                cover.Apply();
                Debug.Log("[LoginSceneBuilder] " + what + " background loaded: " + sprite.name);
            }
            else
            {
                // Flat fill for a page without its own framed artwork, so nothing bleeds through.
                background.color = Ep1Theme.Deep;
                Debug.LogWarning("[LoginSceneBuilder] " + what + " background was not found in Resources/UI.");
            }
        }

        /// <summary>
        /// The login logo sits left of the form, just below the panel in draw order, and follows the
        /// panel's visibility.
        /// </summary>
        private static void CreateLoginLogo(Transform canvas, GameObject loginPanel)
        {
            Sprite mark = LoadUiSprite(LoginLogoImage);
            // When the logo art is missing, no logo object is created at all.
            if (mark == null)
            {
                return;
            }

            GameObject markGO = new GameObject("LoginLogo", typeof(RectTransform), typeof(Image));
            markGO.transform.SetParent(canvas, false);
            markGO.transform.SetSiblingIndex(loginPanel.transform.GetSiblingIndex()); // just below the panel
            RectTransform rt = markGO.transform as RectTransform;
            // Spans 6% to 94% of the width, less 720 units on the right, and 27% to 73% of the
            // height. On a 1920x1080 canvas that is about x 115 to 1085 and y 292 to 788, to the
            // left of the form.
            rt.anchorMin = new Vector2(0.06f, 0.27f);
            rt.anchorMax = new Vector2(LoginBoxRight, 0.73f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = new Vector2(-2 * 360, 0f);
            Image image = markGO.GetComponent<Image>();
            image.sprite = mark;
            image.preserveAspect = true;
            image.raycastTarget = false;
            markGO.AddComponent<RanFollowActive>().Target = loginPanel;
        }

        /// <summary>
        /// Sets the current page's fullscreen background (character select or server select).
        /// </summary>
        private static void SetPageBackground(GameObject canvasGO, string resourceName)
        {
            Image background = canvasGO.transform.Find("Background")?.GetComponent<Image>();
            if (background == null)
            {
                // Without a Background child, nothing changes.
                return;
            }

            Sprite sprite = LoadUiSprite(resourceName);
            if (sprite == null)
            {
                ApplyLoginBackground(background); // fall back to the shared login page background
                return;
            }
            ApplyBackgroundSprite(background, sprite, resourceName);
        }

        /// <summary>
        /// Accepts art imported either as a Sprite or as a plain texture. For a texture it builds a
        /// full-size Sprite with a centred pivot, so each call on that path creates a new Sprite
        /// object.
        /// </summary>
        private static Sprite LoadUiSprite(string resourceName)
        {
            Sprite sprite = Resources.Load<Sprite>(resourceName);
            if (sprite != null)
            {
                return sprite;
            }

            Texture2D texture = Resources.Load<Texture2D>(resourceName);
            if (texture == null)
            {
                return null;
            }

            return Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Routes UI input through the Input System module. It creates an EventSystem with that
        /// module when none exists, or adds the module to each existing EventSystem that lacks it,
        /// inactive ones included.
        /// </summary>
        private static void EnsureEventSystem()
        {
            EventSystem[] eventSystems = UnityEngine.Object.FindObjectsByType<EventSystem>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (eventSystems.Length == 0)
            {
                GameObject eventSystemGO = new GameObject("EventSystem");
                eventSystemGO.AddComponent<EventSystem>();
                eventSystemGO.AddComponent<InputSystemUIInputModule>();
                return;
            }

            foreach (EventSystem eventSystem in eventSystems)
            {
                if (eventSystem.GetComponent<InputSystemUIInputModule>() == null)
                {
                    eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
                }
            }
        }

        private static Image CreateFullscreenImage(Transform parent, string name)
        {
            GameObject imageGO = new GameObject(name, typeof(Image));
            imageGO.transform.SetParent(parent, false);
            Stretch(imageGO.GetComponent<RectTransform>(), 0f);
            return imageGO.GetComponent<Image>();
        }

        /// <summary>
        /// Login background art may be imported as a Sprite or as a Texture2D; either way the
        /// UI Image gets a Sprite.
        /// </summary>
        private static Sprite LoadLoginBackgroundSprite()
        {
            return LoadUiSprite(LoginBackground);
        }

        /// <summary>
        /// A framed input field: an outer image frame, an inner box inset 2.5, an optional badge on
        /// the left, then the placeholder and text offset past the badge. The password case adds
        /// the masking component instead of setting a content type.
        /// </summary>
        private static InputField CreateInputField(Transform parent, string name,
            string placeholder, bool isPassword = false, string labelIcon = "")
        {
            GameObject inputGO = new GameObject(name, typeof(Image), typeof(InputField));
            inputGO.transform.SetParent(parent, false);
            Image image = inputGO.GetComponent<Image>();
            image.color = Ep1Theme.A(Ep1Theme.CopperDeep, .95f);
            image.raycastTarget = true;
            RanUiSkin.ApplyFrame(image, 5);

            GameObject innerBoxGO = new GameObject("InnerBox", typeof(Image));
            innerBoxGO.transform.SetParent(inputGO.transform, false);
            Image innerBox = innerBoxGO.GetComponent<Image>();
            innerBox.color = Ep1Theme.A(Ep1Theme.Deep, .96f);
            innerBox.raycastTarget = false;
            RanUiSkin.ApplyFrame(innerBox, 3);
            Stretch(innerBoxGO.GetComponent<RectTransform>(), 2.5f);

            // When the HUD skin takes over the frame, the inner box goes transparent.
            bool skinOwnsColors = RanUnityClient.UI.Hud.RanHudSkin.SkinButton(
                image, false, 0.6f);
            if (skinOwnsColors)
            {
                innerBox.color = new Color(0f, 0f, 0f, 0f);
            }

            // Left text inset is 20 without a badge and 84 with one. 84 clears the 68-wide badge
            // placed 4 in, with 12 to spare.
            float iconW = 20f;
            if (!string.IsNullOrEmpty(labelIcon))
            {
                GameObject labelGO = new GameObject("Badge", typeof(Image));
                labelGO.transform.SetParent(innerBoxGO.transform, false);
                Image badge = labelGO.GetComponent<Image>();
                badge.color = Ep1Theme.A(Ep1Theme.Raised, .92f);
                badge.raycastTarget = false;
                RanUiSkin.ApplyFrame(badge, 2);
                if (skinOwnsColors)
                {
                    RanUnityClient.UI.Hud.RanHudSkin.SkinButton(badge, true, 0.8f);
                }
                RectTransform labelRt = labelGO.GetComponent<RectTransform>();
                labelRt.anchorMin = new Vector2(0, 0);
                labelRt.anchorMax = new Vector2(0, 1);
                labelRt.pivot = new Vector2(0, 0.5f);
                labelRt.anchoredPosition = new Vector2(4f, 0);
                labelRt.sizeDelta = new Vector2(68f, -8);
                Text labelText = CreateText(labelGO.transform, "Label", labelIcon, 18, TextAnchor.MiddleCenter);
                labelText.raycastTarget = false;
                Stretch(labelText.rectTransform, 0f);
                labelText.fontStyle = FontStyle.Bold;
                labelText.color = skinOwnsColors ? Ep1Theme.Light : Ep1Theme.Gold;
                iconW = 84f;
            }

            InputField inputField = inputGO.GetComponent<InputField>();

            Text placeholderText = CreateText(innerBoxGO.transform, "Placeholder", placeholder, 24,
                TextAnchor.MiddleLeft);
            placeholderText.raycastTarget = false;
            placeholderText.fontStyle = FontStyle.Italic;
            placeholderText.color = skinOwnsColors
                ? Ep1Theme.A(Ep1Theme.Muted, 0.5f)
                : Ep1Theme.A(Ep1Theme.Muted, 0.45f);
            RectTransform phRt = placeholderText.rectTransform;
            phRt.anchorMin = Vector2.zero;
            phRt.anchorMax = Vector2.one;
            phRt.offsetMin = new Vector2(iconW, 2f);
            phRt.offsetMax = new Vector2(-16f, -2f);

            Text inputText = CreateText(innerBoxGO.transform, "Text", "", 26, TextAnchor.MiddleLeft);
            inputText.raycastTarget = false;
            inputText.color = Color.white;
            inputText.fontStyle = FontStyle.Bold;
            RectTransform textRt = inputText.rectTransform;
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(iconW, 2f);
            textRt.offsetMax = new Vector2(-16f, -2f);

            inputField.targetGraphic = image;
            inputField.textComponent = inputText;
            inputField.placeholder = placeholderText;

            if (isPassword)
            {
                // Reveal eye is built into the mask component
                inputGO.AddComponent<RanMaskedPasswordField>();
            }
            else
            {
                inputField.contentType = InputField.ContentType.Standard;
            }

            return inputField;
        }

        // Build stamp, top-left. Both labels carry the stamp; the shadow is offset by one unit so the
        // mark reads as embossed against the background.
        private static void CreateVersionStamp(Transform canvas)
        {
            string version = RanBuildVersion.Display;
            MakeVersionLabel(canvas, "VersionShadow", version, new Vector2(21f, -21f),
                new Color(0f, 0f, 0f, 0.85f));
            MakeVersionLabel(canvas, "VersionLabel", version, new Vector2(20f, -20f), Ep1Theme.Gold);
        }

        /// <summary>
        /// A 400 by 50 label at the top-left. Overflow is allowed both ways, so a long version
        /// string is never cut off.
        /// </summary>
        private static void MakeVersionLabel(Transform canvas, string name, string version,
            Vector2 offset, Color color)
        {
            Text text = CreateText(canvas, name, version, 24, TextAnchor.UpperLeft);
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            RectTransform rt = text.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(400, 50);
        }

        /// <summary>
        /// Plain UI Text in the main font. Sizes under 23 are raised to 23 and allowed to overflow
        /// vertically, so a requested 18 becomes 23 and can spill past a rect sized for 18.
        /// </summary>
        private static Text CreateText(Transform parent, string name, string text, int fontSize, TextAnchor anchor)
        {
            GameObject textGO = new GameObject(name, typeof(Text));
            textGO.transform.SetParent(parent, false);
            Text uiText = textGO.GetComponent<Text>();
            uiText.text = text;
            uiText.font = RanFont.Main;
            if (fontSize < 23)
            {
                fontSize = 23;
                uiText.verticalOverflow = VerticalWrapMode.Overflow;
            }
            uiText.fontSize = fontSize;
            uiText.alignment = anchor;
            return uiText;
        }

        /// <summary>
        /// Centre anchors and pivot: anchoredPosition is the offset of the rect's centre from the
        /// parent's centre, and sizeDelta is its full size.
        /// </summary>
        private static void SetAnchoredRect(RectTransform rect, Vector2 anchoredPosition, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Fills the parent with an equal margin on all sides; a padding of 6 leaves 6 units at
        /// each edge.
        /// </summary>
        private static void Stretch(RectTransform rect, float padding)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }
    }
}
