/*
 * Shows a talk button over the nearest talkable NPC while the mobile HUD exists. Each frame it
 * finds the main camera and the Player-tagged object if they are not cached yet. Every 0.2 s it
 * rescans for an NPC within 5 units, then projects a point above that NPC's body to the screen and
 * moves a button there, creating the button on first use. Clicking sends a talk-open request for
 * the NPC id stored in shownFor.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World {
/// Floating button above a talkable NPC near the player.
/// Shown only when [WorldNet.NearestTalkableNpc] finds one AND the HUD is up.
public sealed class RanNpcPrompt : MonoBehaviour {
    private RectTransform button;
    private Text label;

    private Transform player;
    private Camera cam;
    /// <summary>
    /// The NPC id from the last scan, where 0 means none. The click handler reads it too.
    /// </summary>
    private int shownFor;
    private float nextScan;

    private const float PlayerRadius = 5f;
    private const float ScanEvery = 0.2f;

    private void Update() {
        if (RanHudMobile.Instance == null) return;

        if (cam == null) cam = Camera.main;
        if (player == null) {
            GameObject p = GameObject.FindWithTag("Player");
            player = p != null ? p.transform : null;
        }
        if (cam == null || player == null || WorldNet.Instance == null) {
            Hide();
            return;
        }

        // Between scans the previous result is kept even if the player has moved.
        if (Time.time >= nextScan) {
            nextScan = Time.time + ScanEvery;
            shownFor = WorldNet.Instance.NearestTalkableNpc(player.position, PlayerRadius);
        }
        if (shownFor == 0) {
            Hide();
            return;
        }

        Transform root = WorldNet.Instance.MobRoot(shownFor);
        if (root == null) {
            Hide();
            return;
        }
        Ensure();
        // Project above the body, not its feet, so the prompt floats above the NPC.
        float body = WorldNet.Instance.MobBodyHeight(shownFor);
        // With a body height of 2, the prompt sits 3.1 units above the root.
        Vector3 head = root.position + new Vector3(0f, body * 1.55f, 0f);
        Vector3 screen = cam.WorldToScreenPoint(head);
        // A z of zero or less means the point is behind the camera, so the button is hidden
        // instead of being placed at a mirrored position.
        if (screen.z <= 0f) {
            button.gameObject.SetActive(false);
            return;
        }
        button.gameObject.SetActive(true);
        button.position = screen;
    }

    private void Hide() {
        if (button != null) button.gameObject.SetActive(false);
    }

    private void Ensure() {
        if (button != null) return;
        Button b = BladeUi.MakeButton(RanHudMobile.Instance.transform, "NpcTalkPrompt",
                                      Tr.T("คุย"), BladeUi.Kind.Primary, 0);
        button = (RectTransform)b.transform;
        // Anchors go to the lower-left corner and the pivot to the centre, so the button is
        // centred on the projected point.
        button.anchorMax = button.anchorMin = new Vector2(0f, 0f);
        button.pivot = new Vector2(0.5f, 0.5f);
        button.sizeDelta = new Vector2(150f, 56f);
        label = b.GetComponentInChildren<Text>(true);
        // shownFor is read when the click happens, so the request goes to the NPC from the most
        // recent scan.
        b.onClick.AddListener(() => {
            if (shownFor != 0) RanQuestState.SendNpcTalkOpen(shownFor);
        });
    }
}
}
