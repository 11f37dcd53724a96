/*
 * Fetches patch notes once as JSON, keeps the reply in a static field, and shows a login-screen
 * button when the reply is on and has text. Prefetch creates a persistent host whose Runner
 * component runs the fetch and then polls every half second to open the notes automatically, at
 * most once. That happens only after the patch gate is done and the login form is showing, and
 * only if the stored seen id differs from the reply's id. Opening the notes hands MarkSeen to the
 * login screen as its callback.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace RanUnityClient.UI
{
    /// <summary>
    /// ข่าวอัปเดตบนหน้าเข้าเกม: ดึง JSON จากเว็บครั้งเดียว แสดงปุ่มใน
    /// LoginSceneBuilder แล้วเปิดแคปให้อัตโนมัติเมื่อยังไม่เคยเห็นข่าวนั้น.
    /// </summary>
    public static class RanPatchNotes
    {
        const string ApiUrl = "https://game-portal.example/api/patchnotes";
        const string PrefSeen = "ran.patchnotes.seen";
        /// <summary>
        /// Request timeout in seconds; a timeout counts as a failure, and then no notes are shown.
        /// </summary>
        const int TimeoutSeconds = 8;

        /// <summary>
        /// Set on the first Prefetch so later calls start no second fetch or host.
        /// </summary>
        static bool started;
        /// <summary>
        /// Once true, the Runner stops checking; it is set when the notes open or turn out to be
        /// already seen.
        /// </summary>
        static bool autoShown;
        static Reply data;

        [Serializable]
        class Reply
        {
            public bool on;
            public string id, title, text;
        }

        public static bool HasNotes
        {
            // False until a fetch succeeds, and also when the reply is off or its text is empty.
            get { return data != null && data.on && !string.IsNullOrEmpty(data.text); }
        }

        public static void Prefetch()
        {
            if (started) return;
            started = true;

            var host = new GameObject("RanPatchNotes");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Runner>().StartCoroutine(Fetch());
        }

        public static void Open()
        {
            if (!HasNotes) return;
            LoginSceneBuilder.ShowPatchNotes(data.title, data.text, MarkSeen);
        }

        static IEnumerator Fetch()
        {
            using (UnityWebRequest request = UnityWebRequest.Get(ApiUrl))
            {
                request.timeout = TimeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[PatchNotes] " + request.error);
                    yield break;
                }

                try { data = JsonUtility.FromJson<Reply>(request.downloadHandler.text); }
                catch (Exception e)
                {
                    Debug.LogWarning("[PatchNotes] parse: " + e.Message);
                    // A parse failure clears data, so HasNotes stays false.
                    data = null;
                }
            }

            if (!HasNotes) yield break;
            // When the reply has no id, the text's hash as eight hex digits becomes the id that
            // Seen and MarkSeen compare.
            if (string.IsNullOrEmpty(data.id)) data.id = data.text.GetHashCode().ToString("x8");
            // Turns CRLF line endings into single newlines before display.
            data.text = data.text.Replace("\r\n", "\n");
            LoginSceneBuilder.SetPatchNotesButton(true);
        }

        static bool Seen()
        {
            // Any PlayerPrefs error counts as not seen, so the notes can open again.
            try { return PlayerPrefs.GetString(PrefSeen, "") == data.id; }
            catch { return false; }
        }

        static void MarkSeen()
        {
            try
            {
                PlayerPrefs.SetString(PrefSeen, data.id);
                PlayerPrefs.Save();
            }
            catch { }
        }

        sealed class Runner : MonoBehaviour
        {
            float nextCheck;

            void Update()
            {
                if (autoShown || !HasNotes || Time.unscaledTime < nextCheck) return;
                // Checks at most once every 0.5s of unscaled time.
                nextCheck = Time.unscaledTime + 0.5f;

                if (Seen())
                {
                    autoShown = true;
                    return;
                }
                // Leaves autoShown false until the patch gate has finished and the login form is
                // up, so a later check tries again.
                if (!RanPatchGate.Done || !LoginSceneBuilder.LoginFormShowing()) return;

                LoginSceneBuilder.SetPatchNotesButton(true);
                autoShown = true;
                Open();
                Debug.Log("[PatchNotes] shown id=" + data.id);
            }
        }
    }
}
