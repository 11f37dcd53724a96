using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Network
{
    // Watches the connection while in the world and shows a reconnect prompt if it drops, so a lost
    // link is recoverable instead of a silent hang.
    // Spawned by Ensure().
    public sealed class RanConnectionWatch : MonoBehaviour
    {
        static RanConnectionWatch instance;
        /// <summary>
        /// While set, no further prompt is shown. NoteReconnected or SelfTestDismiss clears it.
        /// </summary>
        bool shown;
        // After a return from background, give the OS time to flush a resumable connection before
        // declaring it dead.
        float graceUntil;

        // Voluntary disconnects (logout, change-character-to-login) flag themselves so the watch
        // doesn't pop a "lost connection" prompt for something the player asked for.
        static bool expected;

        /// <summary>
        /// The flag is consumed by the next drop, or cleared once connected again with a character.
        /// </summary>
        public static void ExpectDisconnect() { expected = true; }

        /// <summary>
        /// This builds the overlay directly and skips RanReconnect.Begin.
        /// </summary>
        internal static void SelfTestTrigger()
        {
            Ensure();
            if (instance.shown) return;
            instance.shown = true;
            RanReconnect.BuildSelfTestOverlay(instance.transform);
        }

        internal static Button SelfTestButton
        {
            get
            {
                // Lookup prefers the "QuitBtn" button, including inactive ones, and otherwise
                // falls back to the first button in the overlay.
                var overlay = instance != null ? instance.transform.Find("DisconnectOverlay") : null;
                if (overlay == null) return null;
                foreach (var b in overlay.GetComponentsInChildren<Button>(true))
                    if (b != null && b.gameObject.name == "QuitBtn") return b;
                return overlay.GetComponentInChildren<Button>(true);
            }
        }

        internal static void SelfTestDismiss()
        {
            if (instance == null) return;
            RanReconnect.Cancel();
            var overlay = instance.transform.Find("DisconnectOverlay");
            if (overlay != null) Object.Destroy(overlay.gameObject);
            instance.shown = false;
        }

        internal static void NoteReconnected()
        {
            if (instance != null) instance.shown = false;
            expected = false;
        }

        public static void Ensure()
        {
            // Ensure is idempotent: calling it again reuses the existing instance.
            if (instance != null) return;
            var go = new GameObject("ConnectionWatch");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<RanConnectionWatch>();
        }

        void Start()
        {
            // No prompt ever appears through this path without a NetworkManager when Start runs.
            if (NetworkManager.Instance != null)
                NetworkManager.Instance.OnDisconnected += OnDropped;
        }

        void OnDestroy()
        {
            if (NetworkManager.Instance != null)
                NetworkManager.Instance.OnDisconnected -= OnDropped;
        }

        // Returning from background: start a short grace window before checking the link.
        void OnApplicationPause(bool paused)
        {
            // The check runs 2 seconds after resuming.
            if (!paused) graceUntil = Time.unscaledTime + 2f;
        }

        void Update()
        {
            // Clearing the flag here keeps a leftover flag from swallowing a later, genuine drop.
            if (expected && NetworkManager.Instance != null && NetworkManager.Instance.IsConnected && GameSession.HasCharacter)
                expected = false;
            if (shown || !InWorld || GameSession.PendingTransfer != null) return;
            // A graceUntil of 0 means no check is pending. This poll runs only once per resume;
            // other drops arrive through OnDisconnected.
            if (graceUntil <= 0f || Time.unscaledTime < graceUntil) return;
            graceUntil = 0f;
            if (NetworkManager.Instance != null && !NetworkManager.Instance.IsConnected)
                OnDropped();
        }

        static bool InWorld => GameSession.HasCharacter && WorldNet.Instance != null;

        void OnDropped()
        {
            if (shown || !InWorld) return;
            // A map-transfer/relogin disconnect is ours – the reconnect flow handles it.
            if (GameSession.PendingTransfer != null) return;
            if (expected) { expected = false; return; } // user asked to log out / change character
            shown = true;
            RanReconnect.Begin(transform);
        }
    }
}
