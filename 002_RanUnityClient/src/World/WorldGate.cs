/*
 * Listens for gate-prompt and map-change packets from the server, shows a prompt near the top of
 * the canvas with either one Move button or one button per exit, and sends a gate-enter request
 * carrying the gate id and the chosen exit index. HandlePrompt parses the payload into gateId,
 * promptToMap and the exits list, which BuildExitButtons, AutoEnterIfWanted and RequestMove then
 * read. HandleMapChange stores the destination and spawn in GameSession, saves them per character,
 * clears gateId and raises MapChanged. Attach creates the component and builds its UI. The packet
 * subscription follows OnEnable and OnDisable.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// Gate interaction and the map change flow.
    ///
    /// When the server reports that we stand at a gate, a "Move to the area" prompt is
    /// shown. Clicking Move sends the gate id and the chosen exit. The server answers with
    /// the destination map, gate and spawn position, and MapChanged is raised.
    public sealed class WorldGate : MonoBehaviour
    {
        // Map a test runner wants to reach without clicking the prompt. -1 disables it.
        public static int AutoEnterToMap { get; set; } = -1;

        // The map actually changed. Carries the new map id.
        public static event Action<int> MapChanged;

        // Fired when an auto-enter request is consumed, with the gate we
        // entered and the map we targeted.
        public static event Action<int, int> AutoEntered;

        /// <summary>
        /// Root of the prompt UI. Its active state also gates auto-enter, so hiding it stops
        /// repeated requests.
        /// </summary>
        private GameObject panel;
        private GameObject singleMoveButton;
        private Text label;
        // Multi-destination gates offer a button per exit.
        private readonly List<GameObject> exitButtons = new List<GameObject>();
        // (to_map, to_gate, mapname) per exit from the last prompt.
        private readonly List<(int toMap, int toGate, string mapName)> exits = new List<(int, int, string)>();
        /// <summary>
        /// The value -1 means no gate is open. It is set by each prompt and reset by a cancel
        /// prompt (negative id) or a map change. RequestMove and AutoEnterIfWanted do nothing while
        /// it is negative.
        /// </summary>
        private int gateId = -1;
        /// <summary>
        /// The prompt header's own destination. Auto-enter uses it when no listed exit matches the
        /// target.
        /// </summary>
        private int promptToMap = -1;

        public static WorldGate Attach(Transform worldRoot, Canvas canvas)
        {
            var holder = new GameObject("WorldGate");
            holder.transform.SetParent(worldRoot, false);
            var gate = holder.AddComponent<WorldGate>();
            gate.BuildUi(canvas);
            return gate;
        }

        private void OnEnable()
        {
            // Subscribes only if the handler exists at enable time. A handler created later
            // delivers nothing to this component until it is disabled and enabled again.
            if (PacketHandler.Instance != null)
                PacketHandler.Instance.OnPacketReceived += HandlePacket;
        }

        private void OnDisable()
        {
            if (PacketHandler.Instance != null)
                PacketHandler.Instance.OnPacketReceived -= HandlePacket;
        }

        private void BuildUi(Canvas canvas)
        {
            // The panel is anchored to top centre, 80 units down and 460x120 in size.
            // BuildExitButtons widens it for multi-exit gates.
            panel = new GameObject("GatePrompt", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(canvas.transform, false);
            var rt = (RectTransform)panel.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -80f);
            rt.sizeDelta = new Vector2(460f, 120f);
            panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.82f);

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(panel.transform, false);
            var textRt = (RectTransform)textGo.transform;
            textRt.anchorMin = new Vector2(0f, 0.45f);
            textRt.anchorMax = new Vector2(1f, 1f);
            textRt.offsetMin = new Vector2(12f, 0f);
            textRt.offsetMax = new Vector2(-12f, -8f);
            label = textGo.GetComponent<Text>();
            label.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            label.fontSize = 26;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;

            var buttonGo = new GameObject("Move", typeof(RectTransform), typeof(Image), typeof(Button));
            buttonGo.transform.SetParent(panel.transform, false);
            singleMoveButton = buttonGo;
            // Single-destination gates keep the lone button at the panel's half-way mark.
            var buttonRt = (RectTransform)buttonGo.transform;
            buttonRt.anchorMin = buttonRt.anchorMax = new Vector2(0.5f, 0f);
            buttonRt.pivot = new Vector2(0.5f, 0f);
            buttonRt.anchoredPosition = new Vector2(0f, 10f);
            buttonRt.sizeDelta = new Vector2(180f, 44f);
            buttonGo.GetComponent<Image>().color = new Color(0.20f, 0.42f, 0.72f, 1f);
            // The lone button uses the parameterless overload, so it always sends exit index 0.
            buttonGo.GetComponent<Button>().onClick.AddListener(RequestMove);
            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(buttonGo.transform, false);
            var labelRt = (RectTransform)labelGo.transform;
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = Vector2.zero;
            labelRt.offsetMax = Vector2.zero;
            var moveLabel = labelGo.GetComponent<Text>();
            moveLabel.font = label.font;
            moveLabel.fontSize = 24;
            moveLabel.alignment = TextAnchor.MiddleCenter;
            moveLabel.color = Color.white;
            moveLabel.text = "Move";

            // The panel starts hidden and only a valid prompt shows it.
            panel.SetActive(false);
        }

        private void HandlePacket(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_GATE_PROMPT: HandlePrompt(payload); break;

                case NetMsgType.NET_MSG_MAP_CHANGE:
                    // The catalog is cleared before the length check in HandleMapChange, so even a
                    // too-short map-change payload empties it.
                    RanShopNpcTable.Clear(); // the shop catalog is per-map
                    HandleMapChange(payload);
                    break;
            }
        }

        // Wire: [gateId:s32][toMap:s32][s32][nameLen:s32][name:utf8]
        //       [count:s32]([toMap:s32][toGate:s32][nameLen:s32][name:utf8])*
        // Multi-destination gates carry several exits; a button is offered for each.
        private void HandlePrompt(byte[] payload)
        {
            // 16 bytes cover the four fixed header ints. A shorter payload is ignored and leaves
            // the panel as it was.
            if (payload.Length < 16) return;
            gateId = BitConverter.ToInt32(payload, 0);
            if (gateId < 0)
            {
                // Cancel: hide the prompt.
                if (panel != null) panel.SetActive(false);
                return;
            }
            // The int at offset 8 is skipped.
            promptToMap = System.BitConverter.ToInt32(payload, 4);
            int nameLen = System.BitConverter.ToInt32(payload, 12);
            // The header name is used only if its length is positive and fits the payload;
            // otherwise a fallback is used. A known map id overrides it either way.
            string mapName = nameLen > 0 && 16 + nameLen <= payload.Length
                ? System.Text.Encoding.UTF8.GetString(payload, 16, nameLen) : "the area";
            if (RanMapNames.Knows(promptToMap)) mapName = RanMapNames.Resolve(promptToMap);

            exits.Clear();
            // A negative nameLen counts as zero. For example, nameLen 5 puts the exit count at
            // offset 21 and the first exit at 25.
            int off = 16 + Mathf.Max(0, nameLen);
            if (off + 4 <= payload.Length)
            {
                int count = BitConverter.ToInt32(payload, off); off += 4;
                // Each exit needs 12 bytes before its name. The loop stops at count or when fewer
                // bytes remain, so an oversized count yields fewer exits and a negative count
                // yields none.
                for (int i = 0; i < count && off + 12 <= payload.Length; i++)
                {
                    int toMap = BitConverter.ToInt32(payload, off); off += 4;
                    int toGate = BitConverter.ToInt32(payload, off); off += 4;
                    int nLen = BitConverter.ToInt32(payload, off); off += 4;
                    string nm = nLen > 0 && off + nLen <= payload.Length
                        ? System.Text.Encoding.UTF8.GetString(payload, off, nLen) : "?";
                    // The offset advances past the name even when it did not fit; the next bounds
                    // check then ends the loop.
                    off += Mathf.Max(0, nLen);
                    exits.Add((toMap, toGate, RanMapNames.Knows(toMap) ? RanMapNames.Resolve(toMap) : nm));
                }
            }
            // The buttons are built before the label because both depend on exits.Count.
            BuildExitButtons();
            if (label != null)
                label.text = exits.Count > 1
                    ? Tr.T("ประตูนี้ไปได้หลายที่ - เลือกปลายทาง")
                    : mapName + ": Move to the area.";
            if (panel != null) panel.SetActive(true);
            // Checking at once lets a pending auto-enter fire in the same frame the prompt
            // arrives.
            AutoEnterIfWanted();
        }

        // Builds one button per exit below the prompt text. A single exit keeps
        // the original lone Move button.
        private void BuildExitButtons()
        {
            // Buttons from the previous prompt are destroyed so they do not pile up on the panel.
            foreach (var b in exitButtons) if (b != null) Destroy(b);
            exitButtons.Clear();

            bool multi = exits.Count > 1;
            // The lone Move button shows for zero or one exit, and in both cases it sends exit
            // index 0.
            if (singleMoveButton != null) singleMoveButton.SetActive(!multi);
            if (!multi) return;

            RectTransform panelRt = (RectTransform)panel.transform;
            // For example, 3 exits give 200 + 450 = 650, and 5 exits give 950, which is capped to
            // 900.
            float panelWidth = Mathf.Min(900f, 200f + exits.Count * 150f);
            panelRt.sizeDelta = new Vector2(panelWidth, 120f);

            const float gap = 8f;
            // Width is the panel minus 24 padding and the gaps, shared per exit and capped at 170.
            // For example, 3 exits on 650 give 203.3, capped to 170, and 6 exits on 900 give (900
            // - 24 - 40) / 6 = 139.3.
            float width = Mathf.Min(170f, (panelWidth - 24f - gap * (exits.Count - 1)) / exits.Count);
            // This centres the row on the panel. With 3 buttons of width 170, the total is 526 and
            // start is -263 + 85 = -178, so the buttons sit at -178, 0 and 178.
            float start = -(width * exits.Count + gap * (exits.Count - 1)) * 0.5f + width * 0.5f;
            for (int i = 0; i < exits.Count; i++)
            {
                var btn = new GameObject("Exit" + i, typeof(RectTransform), typeof(Image), typeof(Button));
                btn.transform.SetParent(panel.transform, false);
                var rt = (RectTransform)btn.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(start, 10f);
                rt.sizeDelta = new Vector2(width, 46f);
                btn.GetComponent<Image>().color = new Color(0.20f, 0.42f, 0.72f, 1f);
                // A for loop shares one variable across iterations, so this copy gives each
                // listener its own index instead of the final value of i.
                int index = i;
                btn.GetComponent<Button>().onClick.AddListener(() => RequestMove(index));

                var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
                labelGo.transform.SetParent(btn.transform, false);
                var labelRt = (RectTransform)labelGo.transform;
                labelRt.anchorMin = Vector2.zero;
                labelRt.anchorMax = Vector2.one;
                labelRt.offsetMin = new Vector2(4f, 0f);
                labelRt.offsetMax = new Vector2(-4f, 0f);
                var txt = labelGo.GetComponent<Text>();
                txt.font = label != null ? label.font : RanFont.Main;
                txt.fontSize = 20;
                txt.alignment = TextAnchor.MiddleCenter;
                txt.horizontalOverflow = HorizontalWrapMode.Wrap;
                txt.color = Color.white;
                txt.text = exits[i].mapName;

                exitButtons.Add(btn);
                start += width + gap;
            }
        }

        private void AutoEnterIfWanted()
        {
            // Needs a visible prompt and an open gate, so nothing is sent between prompts or after
            // a map change.
            if (panel == null || !panel.activeSelf || gateId < 0) return;
            if (AutoEnterToMap < 0) return;
            // Pick the exit that goes to the target. If no exit lists it, only
            // the prompt's own destination may stand in for it.
            int exitIndex = -1;
            for (int i = 0; i < exits.Count; i++)
                if (exits[i].toMap == AutoEnterToMap) { exitIndex = i; break; }
            if (exitIndex < 0)
            {
                // Exit 0 stands in only when the prompt's header destination equals the target.
                if (promptToMap != AutoEnterToMap) return;
                exitIndex = 0;
            }
            int gate = gateId, target = AutoEnterToMap;
            // RequestMove hides the panel, and that is what stops Update from sending again on
            // later frames. AutoEnterToMap itself stays set.
            RequestMove(exitIndex);
            AutoEntered?.Invoke(gate, target);
        }

        // The auto-enter request is checked every frame, not only when a prompt arrives.
        private void Update()
        {
            // Covers AutoEnterToMap being set after the prompt arrived, which the check inside
            // HandlePrompt would miss.
            AutoEnterIfWanted();
        }

        private void RequestMove()
        {
            // Used by the single Move button listener.
            RequestMove(0);
        }

        // NET_MSG_GATE_ENTER: [gateId:i32][exitIndex:i32]
        private void RequestMove(int exitIndex)
        {
            if (gateId < 0 || NetworkManager.Instance == null) return;
            // 8-byte payload of two ints in the machine's byte order, which is what BitConverter
            // produces.
            byte[] b = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(gateId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(exitIndex), 0, b, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_GATE_ENTER, b));
            // gateId is kept after sending, so it still names the gate until a cancel or a map
            // change arrives.
            if (panel != null) panel.SetActive(false);
        }

        // [toMap][toGate][x][y][z][dir:f32] - the server already moved us and sent the position.
        private void HandleMapChange(byte[] payload)
        {
            // 24 bytes cover toMap, toGate, x, y, z and dir. The dir float is not read.
            if (payload.Length < 24) return;
            int toMap = BitConverter.ToInt32(payload, 0);
            int toGate = BitConverter.ToInt32(payload, 4);
            // Record when the map change happened (unscaled clock).
            WorldSceneBuilder.LastBuiltRealtime = Time.realtimeSinceStartup;
            Vector3 spawn = new Vector3(
                BitConverter.ToSingle(payload, 8), BitConverter.ToSingle(payload, 12), BitConverter.ToSingle(payload, 16));
            // Keep the server's destination and spawn position.
            GameSession.SetDestination(toMap, toGate);
            GameSession.SetSpawnPosition(spawn);
            // Remember the pose per character.
            if (GameSession.ChaNum > 0)
            {
                int cha = GameSession.ChaNum;
                PlayerPrefs.SetInt("Ran_LastMap_" + cha, toMap);
                PlayerPrefs.SetInt("Ran_LastGate_" + cha, toGate);
                PlayerPrefs.SetFloat("Ran_LastPosX_" + cha, spawn.x);
                PlayerPrefs.SetFloat("Ran_LastPosY_" + cha, spawn.y);
                PlayerPrefs.SetFloat("Ran_LastPosZ_" + cha, spawn.z);
                PlayerPrefs.Save();
            }
            if (panel != null) panel.SetActive(false);
            // Clearing the gate makes later clicks and auto-enter checks no-ops until a new prompt
            // arrives.
            gateId = -1;
            RanUnityClient.Assets.RanAudioManager.Instance.PlayMapBGM(toMap, 1.5f);
            Debug.Log($"[World] map change -> {toMap} gate {toGate} at {spawn}");
            // Raised last, after GameSession and PlayerPrefs already hold the new destination, so
            // listeners read current state.
            MapChanged?.Invoke(toMap);
        }
    }
}
