using System;
using System.Collections;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Android verification driver. Waits for patching and content loading, then puts two assembled
    /// characters on screen in front of a solid-colour background, with no account and no server, and logs a
    /// roster report for them.</summary>
    public sealed class RanAndroidDiag : MonoBehaviour
    {
        IEnumerator Start()
        {
            float t = 0;
            // Counts unscaled time so a zero timeScale cannot stall it. It gives up after 1800 s
            // and goes on either way, logging the gate state.
            while (!RanUnityClient.UI.RanPatchGate.Done && t < 1800) { t += Time.unscaledDeltaTime; yield return null; }
            Debug.Log($"[adiag] patch gate done={RanUnityClient.UI.RanPatchGate.Done} after {t:0}s");
            yield return new WaitForSecondsRealtime(2f);

            // Load the content, then hide the overlay canvases so the models can be seen.
            bool ready = false;
            RanLoadingScreen.RunContent(() => ready = true);
            t = 0;
            while (!ready && t < 1800) { t += Time.unscaledDeltaTime; yield return null; }
            int bundles = 0, hasGold = 0;
            // Counts open bundles and those whose name starts with "gold".
            foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) { bundles++; if (b.name.StartsWith("gold")) hasGold++; }
            Debug.Log($"[adiag] content ready={ready} after {t:0}s; bundles open {bundles} (gold {hasGold}) goldKnown={RanLazyContent.GoldKnown}");
            yield return new WaitForSecondsRealtime(1f);
            foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c.renderMode == RenderMode.ScreenSpaceOverlay && c.gameObject.name != "RanRosterDiag") c.gameObject.SetActive(false);

            var models = new System.Collections.Generic.List<GameObject>();
            // Paired by index: sexes[i] goes with classes[i].
            int[] sexes = { 0, 1 }; int[] classes = { 0, 6 };
            for (int i = 0; i < sexes.Length; i++)
            {
                GameObject m = null;
                try { m = RanUnityClient.CharacterCreation.CharacterAssembler.Assemble(sexes[i], classes[i], 0, 0, 0, 0, 0, 0, 0, -1, -1, -1, -1, 0, -1, false); }
                catch (Exception e) { Debug.LogError("[adiag] assemble threw: " + e); }
                // A null is kept too, so list positions still match sexes for RanRosterDiag.Build.
                models.Add(m);
                if (m != null)
                {
                    m.name = $"adiag_{sexes[i]}_{classes[i]}";
                    // Count already includes this model: the first goes to x = -4, the second to x
                    // = 4.
                    m.transform.position = new Vector3(models.Count * 8f - 12f, 0f, 0f);
                }
            }

            var lightGo = new GameObject("adiag_light");
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional; light.intensity = 1.5f;
            light.transform.rotation = Quaternion.Euler(35f, 160f, 0f);
            RenderSettings.ambientLight = new Color(0.5f, 0.5f, 0.52f);

            // One camera framing every assembled model, then a solid colour behind it. On a black background a
            // black body is indistinguishable from a failed render; on this one a missing part is a hole in the
            // colour.
            var camGo = new GameObject("adiag_cam");
            var cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.1f, 0.3f, 0.1f, 1f);
            cam.depth = 100f;
            cam.cullingMask = ~0;

            // If no renderer is found, a 2 m box at the origin is framed instead.
            Bounds b3 = new Bounds(Vector3.zero, Vector3.one * 2f); bool any = false;
            foreach (var m in models)
                if (m != null)
                    foreach (var r in m.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!any) { b3 = r.bounds; any = true; }
                        else b3.Encapsulate(r.bounds);
                    }
            // At least 1, so the camera distance and far plane never collapse.
            float radius = Mathf.Max(b3.extents.magnitude, 1f);
            // Placed in front along +z and slightly above, 2.2 radii from the centre; the far
            // plane is 20 radii.
            camGo.transform.position = b3.center + new Vector3(0f, 0.1f, 1f).normalized * radius * 2.2f;
            camGo.transform.LookAt(b3.center);
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = radius * 20f;
            Debug.Log($"[adiag] bounds c={b3.center:F1} s={b3.size:F1} cam={camGo.transform.position:F1} models={models.Count}");
            // Two frames render before the report is built.
            yield return null;
            yield return null;

            // The roster report goes to the log as ONE line, with the newlines turned into separators, so it
            // keeps its structure in logcat.
            string roster = RanUnityClient.UI.RanRosterDiag.Build(models, sexes.Length);
            Debug.Log("[adiag] " + roster.Replace("\n", " ⏎ "));
            Debug.Log("[adiag] done - model stays on screen 120 s");
            // Nothing created here is destroyed, so the scene stays as it is after the wait.
            yield return new WaitForSecondsRealtime(120f);
        }
    }
}
