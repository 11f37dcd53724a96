/*
 * Takes one screenshot from a player build and exits, but only when the command line carries the
 * selfshot flag with a path. Init runs after the first scene loads and hands the path and wait
 * time to a Runner that survives scene loads. The Runner's coroutine waits in real time, binds
 * overlay canvases to a camera and renders a 1280x720 PNG. It then logs the scene and server
 * settings and quits.
 */
using System;
using System.Collections;
using System.IO;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RanUnityClient
{
    /// <summary>
    /// จัดฉาก+ถ่าย shot หน้าจอเอง ใช้ build เดียวกับของลูกค้า
    /// เปิดเมื่อ build มีอาร์กิวเมนต์ <c>-ep7-selfshot &lt;path.png&gt;</c>
    /// (รอ <c>-ep7-selfshot-wait</c> วินาที ค่าเริ่มต้น 12) ถ่ายเสร็จแล้วปิดแอป
    /// </summary>
    public static class Ep7SelfShot
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            var path = Arg("-ep7-selfshot");
            if (string.IsNullOrEmpty(path)) return;

            // A missing or unparsable wait falls back to 12 seconds.
            float wait = float.TryParse(Arg("-ep7-selfshot-wait"), out float parsed) ? parsed : 12f;

            var go = new GameObject("Ep7SelfShot");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>().Begin(path, wait);
        }

        static string Arg(string name)
        {
            var args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] exists; a flag given last returns null,
            // and the first match wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }

        sealed class Runner : MonoBehaviour
        {
            public void Begin(string path, float wait) => StartCoroutine(Shoot(path, wait));

            IEnumerator Shoot(string path, float wait)
            {
                // Real time ignores timeScale, so the shot is still reached if the game is paused
                // by timeScale.
                float until = Time.realtimeSinceStartup + wait;
                while (Time.realtimeSinceStartup < until) yield return null;
                yield return new WaitForEndOfFrame();

                try
                {
                    var cam = Camera.main;
                    GameObject camHost = null;
                    // With no main camera, a temporary black-cleared one is made, then destroyed
                    // after the PNG is written.
                    if (cam == null)
                    {
                        camHost = new GameObject("Ep7SelfShotCam");
                        cam = camHost.AddComponent<Camera>();
                        cam.clearFlags = CameraClearFlags.SolidColor;
                        cam.backgroundColor = Color.black;
                    }

                    // หน้าล็อกอิน = Canvas Screen Space Overlay ไม่มีกล้อง - render target ได้
                    // เป็น UI ว่าง ต้องผูกกล้อง
                    const int W = 1280, H = 720;
                    var rt = new RenderTexture(W, H, 24);
                    foreach (var cv in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        // Only root overlay canvases are switched. The plane distance sits just
                        // past the near clip plane so the UI is not clipped. The canvases are not
                        // switched back, as the app quits next.
                        if (!cv.isRootCanvas || cv.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                        cv.renderMode = RenderMode.ScreenSpaceCamera;
                        cv.worldCamera = cam;
                        cv.planeDistance = cam.nearClipPlane + 0.5f;
                    }
                    Canvas.ForceUpdateCanvases();

                    var prev = cam.targetTexture;
                    cam.targetTexture = rt;
                    cam.Render();
                    RenderTexture.active = rt;
                    var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
                    // ReadPixels copies from RenderTexture.active, so it is set first.
                    tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                    tex.Apply();
                    RenderTexture.active = null;
                    cam.targetTexture = prev;

                    // The folder of the full path is created first, so writing into a new output
                    // folder does not fail.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    File.WriteAllBytes(path, tex.EncodeToPNG());
                    if (camHost != null) UnityEngine.Object.Destroy(camHost);

                    var nm = NetworkManager.Instance;
                    Debug.Log(
                        $"[ep7-selfshot] scene '{SceneManager.GetActiveScene().name}' -> {path}" +
                        $" ; login target {(nm != null ? nm.serverIp + ":" + nm.serverPort : "-")}" +
                        $" ; prefs {PlayerPrefs.GetString("Ran_ServerIP", "-")}" +
                        $" ; boot hosts https://game-online.example / play.game-online.example");
                }
                catch (Exception e)
                {
                    Debug.LogError($"[ep7-selfshot] failed: {e}");
                }

                // Quit sits outside the try, so the build closes whether or not the shot
                // succeeded.
                Application.Quit();
            }
        }
    }
}
