/*
 * Builds the in-game system menu as a full-screen overlay, created hidden under a given parent.
 * Toggle opens and closes it. The backdrop and the cancel button close it, and the other buttons
 * close it before opening option or key windows, go back to character or server selection by
 * tearing down the world and rebuilding the login UI, confirm and then open the account deletion
 * web page, or quit. Attach registers the newest menu as the static Instance.
 */
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public class RanEscMenu : MonoBehaviour
    {
        /// <summary>
        /// Each Attach overwrites this, and OnDestroy clears it only if it still points at the menu
        /// being destroyed.
        /// </summary>
        public static RanEscMenu Instance { get; private set; }

        /// <summary>The delete-account page on the website, which takes the username and
        /// the account password.</summary>
        private const string DeleteAccountUrl = "https://game-portal.example/account/delete";

        public static RanEscMenu Attach(Transform parent)
        {
            // The new object starts active, so adding the component here runs Awake, and with it
            // BuildMenu, before SetActive(false) on the next lines.
            GameObject go = new GameObject("RanEscMenu", typeof(RectTransform), typeof(RanEscMenu));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Full-stretch anchors with a zero sizeDelta make the overlay cover the whole parent.
            rt.sizeDelta = Vector2.zero;

            // Starts hidden, so the first Toggle shows it.
            go.SetActive(false);

            RanEscMenu menu = go.GetComponent<RanEscMenu>();
            Instance = menu;
            return menu;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Awake()
        {
            BuildMenu();
        }

        public void Toggle()
        {
            gameObject.SetActive(!gameObject.activeSelf);
            if (gameObject.activeSelf)
            {
                // Bubble to the top while open so nothing drawn later covers it.
                transform.SetAsLastSibling();
            }
        }

        private void BuildMenu()
        {
            Image backdrop = gameObject.AddComponent<Image>();
            // Just enough to show it's a foreground layer; the world stays in view.
            backdrop.color = new Color(0f, 0f, 0f, 0.40f);
            // A Button on the backdrop itself means a click on the dimmed area toggles the menu
            // closed.
            Button backBtn = gameObject.AddComponent<Button>();
            backBtn.onClick.AddListener(Toggle);

            // Container (the plate behind the buttons)
            GameObject container = new GameObject("Container", typeof(RectTransform), typeof(Image));
            RectTransform crt = container.GetComponent<RectTransform>();
            crt.SetParent(this.transform, false);
            crt.anchorMin = new Vector2(0.5f, 0.5f);
            crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.pivot = new Vector2(0.5f, 0.5f);
            crt.anchoredPosition = Vector2.zero;

            Image conImg = container.GetComponent<Image>();
            // A neutral plate; skinned with the frame art when available, outlined otherwise.
            conImg.color = new Color(0.15f, 0.15f, 0.15f, 0.95f);
            // SkinFrame returns false when it cannot apply the frame art, and only then is a plain
            // outline added.
            if (!RanHudSkin.SkinFrame(conImg))
                RanPartyWindowParts.Outline(crt, new Color(0.55f, 0.57f, 0.62f, 1f));

            float ui = RanUiScale.WindowScale;
            // S reads the captured variable ui at call time, so every size from S below uses the
            // fitted value set at 209. panelWidth and panelHeight, computed before it, use the
            // unfitted value.
            int S(float v) => Mathf.RoundToInt(v * ui);

            float panelWidth = 570.0f * ui;
            float panelHeight = 420.0f * ui;

            // Keep the menu visible on 1280x720 (and nearby aspects) instead of
            // letting ~35% fall off the bottom. Scale down proportionally to the
            // viewport for small screens; larger screens are untouched.
            const float refW = 1502.0f;   // authoring screen width
            const float refH = 845.0f;    // authoring screen height
            float availH = refH;
            // Width is expressed in the 845-high reference space: on 1280x720 it comes to 845 ×
            // 1.778 ≈ 1502.
            float availW = Screen.height > 0 ? refH * Screen.width / Screen.height : refW; // virtual width = H * aspect
            // Example at ui 1.5: panelWidth 855 gives 794.3 / 855 ≈ 0.93, and panelHeight 630
            // gives 1412.3 / 630 ≈ 2.24. fit is therefore 0.93, so ui becomes about 1.39. At ui 1,
            // both ratios exceed 1 and nothing changes.
            float fit = Mathf.Min(availH * 0.94f / panelWidth, availW * 0.94f / panelHeight);
            // The clamp to 1 means the fit can only shrink the menu, never enlarge it.
            ui *= Mathf.Min(1.0f, fit);

            int pad = S(22);
            int spacing = S(11);
            int titleHeight = S(38);

            int buttonHeight = S(50);
            int buttonWidth = S(420);
            int fontTitle = S(30);
            int fontBtn = S(26);

            VerticalLayoutGroup layout = container.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(pad, pad, pad, pad);
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;

            // Height covers two pads, the title, eight buttons and eight gaps between nine
            // children. At ui 1 that is 44 + 38 + 400 + 88 = 570 tall by 420 wide.
            crt.sizeDelta = new Vector2(buttonWidth, pad * 2 + titleHeight + 8 * buttonHeight + spacing * 8);

            CreateTitle(container.transform, Tr.T("ระบบ"), titleHeight, fontTitle);
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("เลือกตัวละคร"), OnSelectCharacter);
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("เลือกเซิร์ฟเวอร์"), OnServerList);
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("ตัวเลือก"), OnOption);
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("ตั้งปุ่มลัด"), OnShortcutKeys);
            // With a null action, CreateButton adds no listener, so this button shows but does
            // nothing.
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("ช่วยเหลือ"), null);
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("ลบบัญชี"), OnDeleteAccount);
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("ออกจากเกม"), OnExitGame);
            CreateButton(buttonHeight, fontBtn, container.transform, Tr.T("ยกเลิก"), Toggle);
        }

        private void CreateTitle(Transform parent, string caption, int height, int fontSize)
        {
            GameObject title = new GameObject("Title", typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            title.GetComponent<RectTransform>().SetParent(parent, false);
            LayoutElement le = title.GetComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;

            Text text = title.GetComponent<Text>();
            text.text = caption;
            // Falls back to an OS Arial font when RanFont.Main is null.
            text.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.color = new Color(1f, 0.92f, 0.68f);
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
        }

        private void OnOption()
        {
            Toggle();
            // The menu closes first, and the option window then opens under the same parent the
            // menu lives in.
            RanOptionWindow.Show(transform.parent);
        }

        private void OnShortcutKeys()
        {
            Toggle();
            RanOptionWindow.ShowKeys(transform.parent);
        }

        private void CreateButton(int height, int fontSize, Transform parent, string label, UnityAction action)
        {
            GameObject btn = new GameObject(label + "Btn", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            btn.GetComponent<RectTransform>().SetParent(parent, false);

            LayoutElement le = btn.GetComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;

            Image img = btn.GetComponent<Image>();
            img.color = new Color(0.3f, 0.3f, 0.3f, 1f);
            // The grey tint is set before skinning and remains if SkinButton leaves the colour
            // alone.
            RanHudSkin.SkinButton(img);

            Button b = btn.GetComponent<Button>();
            if (action != null)
            {
                b.onClick.AddListener(action);
            }

            GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            RectTransform trt = textGo.GetComponent<RectTransform>();
            trt.SetParent(btn.transform, false);
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.sizeDelta = Vector2.zero;

            Text t = textGo.GetComponent<Text>();
            t.text = label;
            t.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            t.fontSize = fontSize;
            t.color = Color.white;
            t.alignment = TextAnchor.MiddleCenter;
            // Overflow on both axes keeps the label from wrapping or being cut off at large scaled
            // font sizes.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
        }

        private void OnSelectCharacter()
        {
            Debug.Log("[EscMenu] Select Character clicked.");
            // Unlike the server list path, the network connection is left open here. Only the
            // world is torn down and the login UI rebuilt, before the controller, if present,
            // returns to character select.
            World.WorldSceneBuilder.Teardown();
            LoginSceneBuilder.BuildLoginUI(false);
            if (LoginUIController.Instance != null)
                LoginUIController.Instance.ReturnToCharacterSelect();
        }

        public void LeaveWorldKeepingSession()
        {
            // Lets other code leave the world by the same route as the server list button.
            OnServerList();
        }

        private void OnServerList()
        {
            Debug.Log("[EscMenu] Server List clicked.");
            if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
            {
                // Message 174 is sent with no payload while still connected. The connection watch
                // is told to expect the drop before Disconnect closes the link.
                byte[] packet = PacketHandler.CreatePacket(174u, null);
                NetworkManager.Instance.SendData(packet);
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }

            // Runs whether or not a connection existed, so the login UI comes back even when
            // offline.
            World.WorldSceneBuilder.Teardown();
            LoginSceneBuilder.BuildLoginUI(false);
            if (LoginUIController.Instance != null)
                LoginUIController.Instance.ReloginForServerList();
        }

        /// <summary>Accounts are deleted on the website, since the password goes there over HTTPS;
        /// the client only asks for confirmation and then opens the delete page.</summary>
        private void OnDeleteAccount()
        {
            // The page opens only from the confirm callback; declining the dialog does nothing.
            RanConfirmDialog.Ask(
                Tr.T("ลบบัญชี"),
                Tr.T("การลบบัญชีเป็นการถาวร ตัวละคร ไอเทม และพอยต์ทั้งหมดจะหายไป และล็อกอินไม่ได้อีก\n" +
                     "กดยืนยันเพื่อไปหน้าลบบัญชี (ต้องใส่รหัสผ่านอีกครั้ง)"),
                () => Application.OpenURL(DeleteAccountUrl));
        }

        private void OnExitGame()
        {
            Debug.Log("[EscMenu] Exit Game clicked.");
            // Application.Quit has no effect when running inside the Unity editor.
            Application.Quit();
        }
    }
}
