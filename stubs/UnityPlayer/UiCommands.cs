// Stand-in for the engine's player (not Unity): the screen, pointer and keyboard commands: dump, click, press, clicktext, tap, type, submit, key, hold.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityPlayer
{
    static class UiCommands
    {
        static GameObject s_Hovered;

        /// <summary>Runs a UI command; rest is the line after the command word. Prints "ok ..." or an error line.</summary>
        public static void Run(string command, string rest)
        {
            string error = command switch
            {
                "dump" => Dump(rest.Trim()),
                "click" => Click(TakeName(ref rest), 0f),
                "press" => Click(TakeName(ref rest), float.TryParse(rest.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float held) ? held : -1f),
                "clicktext" => Click(TakeName(ref rest), 0f, Unquote(rest.Trim())),
                "tap" => Tap(TakeName(ref rest)),
                "type" => Type(TakeName(ref rest), Unquote(rest)),
                "submit" => Submit(TakeName(ref rest)),
                "key" => PressKey(TakeName(ref rest), "0"),
                "hold" => PressKey(TakeName(ref rest), rest.Trim()),
                _ => "unknown command " + command,
            };
            Console.WriteLine(error == null ? "ok " + command : "player: " + command + ": " + error);
        }

        /// <summary>The first word of rest, or a "quoted name" holding spaces.</summary>
        static string TakeName(ref string rest)
        {
            rest = rest.TrimStart();
            int end;
            string name;
            if (rest.StartsWith("\"") && (end = rest.IndexOf('"', 1)) > 0) { name = rest.Substring(1, end - 1); rest = rest.Substring(end + 1); }
            else { end = rest.IndexOf(' '); name = end < 0 ? rest : rest.Substring(0, end); rest = end < 0 ? "" : rest.Substring(end + 1); }
            return name;
        }
        static string Unquote(string s) => s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s;

        /// <summary>The active object of that name, or at the path A/B/C (A anywhere; a * in A stands for any text, as in
        /// RemotePlayer_*_Alicia); UI objects first, then in creation order.</summary>
        static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            int hash = name.LastIndexOf('#');   // A/B/C#N: the Nth (from 0) of C and its active siblings of that name
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int nth))
            {
                var first = Find(name.Substring(0, hash));
                if (first == null || first.transform.parent == null) return nth == 0 ? first : null;
                foreach (Transform s in first.transform.parent)
                    if (s.gameObject.activeInHierarchy && s.name == first.name && nth-- == 0) return s.gameObject;
                return null;
            }
            var parts = name.Split(new[] { '/' }, 2);
            var pattern = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(parts[0]).Replace("\\*", ".*") + "$");
            GameObject found = null;
            foreach (var go in EngineHost.AllGameObjects())
            {
                if (!go.activeInHierarchy || !pattern.IsMatch(go.name)) continue;
                var t = parts.Length > 1 ? go.transform.Find(parts[1]) : go.transform;
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                if (t is RectTransform) return t.gameObject;
                found ??= t.gameObject;
            }
            return found;
        }

        // ---- dump ----
        static string Dump(string name)
        {
            var sb = new StringBuilder();
            if (name.Length > 0)
            {
                var go = Find(name);
                if (go == null) return "no active object " + name;
                DumpTree(go.transform, 0, sb);
            }
            else
                foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
                    if (c.isRootCanvas) DumpTree(c.transform, 0, sb);
            Console.Write(sb.ToString());
            return null;
        }

        static void DumpTree(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            sb.Append(' ', depth * 2).Append(t.name);
            foreach (var c in t.GetComponents<Component>())
            {
                switch (c)
                {
                    case Text x when x.enabled: sb.Append("  text=").Append(Quote(x.text)); break;
                    case InputField f when f.enabled: sb.Append("  input=").Append(Quote(f.text)).Append(f.isFocused ? " focused" : "").Append(f.IsInteractable() ? "" : " disabled"); break;
                    case Button b when b.enabled: sb.Append("  button ").Append(b.IsInteractable() ? "interactable" : "disabled"); break;
                    case Toggle g when g.enabled: sb.Append("  toggle ").Append(g.isOn ? "on" : "off").Append(g.IsInteractable() ? "" : " disabled"); break;
                    case TextMesh m: sb.Append("  text=").Append(Quote(m.text)); break;
                    case Animator a when a.StateName != null: sb.Append("  animator=").Append(a.StateName); break;
                    case RawImage r when r.enabled:
                        if (r.uvRect != new Rect(0f, 0f, 1f, 1f))
                            sb.Append(FormattableString.Invariant($"  uv=({r.uvRect.x:0.###}, {r.uvRect.y:0.###}, {r.uvRect.width:0.###}, {r.uvRect.height:0.###})"));
                        if (r.texture != null) sb.Append("  texture=").Append(r.texture.width).Append('x').Append(r.texture.height);
                        break;
                }
            }
            if (depth == 0 && !(t is RectTransform))
            {
                sb.Append(FormattableString.Invariant($"  at ({t.position.x:0.##}, {t.position.y:0.##}, {t.position.z:0.##})"));
                if (t.localScale != Vector3.one) sb.Append(FormattableString.Invariant($"  scale={t.localScale.x:0.##}"));
            }
            sb.Append('\n');
            foreach (Transform child in t) DumpTree(child, depth + 1, sb);
        }
        static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

        // ---- pointer ----
        /// <summary>A left click as the event system gives it: enter, down (up the hierarchy to the first handler), up, click;
        /// with seconds above 0 (press) the pointer stays down that long, frames running, before it comes up; with a text
        /// (clicktext) the pointer is on the middle of the first such text in the object's Text, where its layout puts it.</summary>
        static string Click(string name, float seconds, string text = null)
        {
            if (seconds < 0f) return "bad SECONDS";
            var go = Find(name);
            if (go == null) return "no active object " + name;
            var es = EventSystem.current;
            if (es == null) return "no EventSystem";
            foreach (var g in go.GetComponentsInParent<CanvasGroup>())
            {
                if (g.isActiveAndEnabled && !g.blocksRaycasts) return name + " is under a CanvasGroup that blocks no raycasts";
                if (g.isActiveAndEnabled && g.ignoreParentGroups) break;
            }
            Vector2 pos = ScreenPoint(go);
            if (text != null && TextPoint(go, text, ref pos) is string missing) return missing;
            InputFeed.MovePointer(pos);
            var canvas = go.GetComponentInParent<Canvas>();
            var hit = new RaycastResult { gameObject = go, module = canvas != null ? canvas.rootCanvas.GetComponent<GraphicRaycaster>() : null, screenPosition = pos };
            var data = new PointerEventData(es)
            {
                button = PointerEventData.InputButton.Left, position = pos, pressPosition = pos, delta = Vector2.zero, clickCount = 1, clickTime = Time.unscaledTime,
                eligibleForClick = true, useDragThreshold = true, pointerCurrentRaycast = hit, pointerPressRaycast = hit, pointerEnter = go,
            };
            Hover(go, data);

            if (ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject) es.SetSelectedGameObject(null, data);
            var pressed = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            if (pressed == null) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            data.pointerPress = pressed;
            data.rawPointerPress = go;

            void Up()
            {
                ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
                if (pressed != null && pressed == ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) && data.eligibleForClick)
                    ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerClickHandler);
                data.eligibleForClick = false;
                data.pointerPress = data.rawPointerPress = null;
            }
            if (seconds == 0f) Up();
            else
            {
                float upAt = Time.unscaledTime + seconds;
                Action wait = null;
                wait = () => { if (Time.unscaledTime >= upAt) { EngineHost.FrameStarting -= wait; Up(); } };
                EngineHost.FrameStarting += wait;
            }
            return pressed != null ? null : "nothing on or above " + name + " takes pointer events";
        }

        /// <summary>The screen point of the middle character of the first TEXT in the object's Text (rich-text tags counted as
        /// the layout counts them), in the middle of its line; an error when the object has no Text or no such text.</summary>
        static string TextPoint(GameObject go, string text, ref Vector2 pos)
        {
            var t = go.GetComponent<Text>();
            if (t == null) return go.name + " has no Text";
            int at = string.IsNullOrEmpty(text) ? -1 : (t.text ?? "").IndexOf(text, StringComparison.Ordinal);
            var gen = t.cachedTextGenerator;
            int mid = at + text.Length / 2;
            if (at < 0 || mid >= gen.characterCount) return "no \"" + text + "\" in " + go.name;
            int row = 0;
            while (row + 1 < gen.lineCount && gen.lines[row + 1].startCharIdx <= mid) row++;
            var c = gen.characters[mid];
            var local = new Vector2(c.cursorPos.x + c.charWidth * 0.5f, gen.lines[row].topY - gen.lines[row].height * 0.5f) / t.pixelsPerUnit;
            pos = RectTransformUtility.WorldToScreenPoint(UiCamera(go), t.rectTransform.TransformPoint(local));
            return null;
        }

        /// <summary>A tap on a world object where the world camera shows it: the pointer moves to that screen point, the
        /// left button goes down for a frame and comes up, as a finger or mouse would. The client picks from there.</summary>
        static string Tap(string name)
        {
            var go = Find(name);
            if (go == null) return "no active object " + name;
            if (go.transform is RectTransform) return name + " is on a canvas: click it";
            Camera cam = Camera.main;
            foreach (var c in Camera.allCameras) if (cam == null && c.targetTexture == null) cam = c;
            if (cam == null) return "no camera shows the world";
            var col = go.GetComponentInChildren<Collider>();
            Vector2? at = null;
            if (col == null) at = OnScreen(cam, go.transform.position);
            else
            {
                // the centre of its shape, else another point of it that nothing nearer covers
                var b = col.bounds;
                for (int i = 0; i < 27 && at == null; i++)
                {
                    Vector3 w = b.center + Vector3.Scale(new Vector3(Steps[i % 3], Steps[i / 3 % 3], Steps[i / 9]), b.extents);
                    var s = OnScreen(cam, w);
                    if (s != null && Physics.Raycast(cam.ScreenPointToRay(s.Value), out var hit, cam.farClipPlane) && hit.collider.transform.IsChildOf(go.transform))
                    {
                        var ui = new List<RaycastResult>();
                        EventSystem.current?.RaycastAll(new PointerEventData(EventSystem.current) { position = s.Value }, ui);
                        if (ui.Count == 0) at = s;
                    }
                }
            }
            if (at == null) return name + " is not in the camera's view";
            InputFeed.Tap(at.Value);
            return null;
        }

        static readonly float[] Steps = { 0f, -0.6f, 0.6f };

        static Vector2? OnScreen(Camera cam, Vector3 world)
        {
            Vector3 p = cam.WorldToScreenPoint(world);
            return p.z <= 0f || p.x < 0f || p.y < 0f || p.x > Screen.width || p.y > Screen.height ? null : new Vector2(p.x, p.y);
        }

        /// <summary>The pointer leaves the objects it was over that are not above the new one, and enters the new ones.</summary>
        static void Hover(GameObject go, PointerEventData data)
        {
            var before = Chain(s_Hovered);
            var after = Chain(go);
            foreach (var o in before) if (!after.Contains(o)) ExecuteEvents.Execute(o, data, ExecuteEvents.pointerExitHandler);
            foreach (var o in after) if (!before.Contains(o)) { data.hovered.Add(o); ExecuteEvents.Execute(o, data, ExecuteEvents.pointerEnterHandler); }
            s_Hovered = go;
        }
        static List<GameObject> Chain(GameObject go)
        {
            var l = new List<GameObject>();
            for (var t = go != null ? go.transform : null; t != null; t = t.parent) l.Add(t.gameObject);
            return l;
        }

        /// <summary>The centre of the object's rectangle on the screen (overlay canvases: screen = world xy).</summary>
        /// <summary>The camera that shows the object's canvas: its world camera for a world-space canvas, else none (overlay).</summary>
        static Camera UiCamera(GameObject go)
        {
            var canvas = go.GetComponentInParent<Canvas>();
            return canvas != null && canvas.rootCanvas.renderMode == RenderMode.WorldSpace ? canvas.rootCanvas.worldCamera : null;
        }

        static Vector2 ScreenPoint(GameObject go)
        {
            var cam = UiCamera(go);
            if (!(go.transform is RectTransform rt)) return RectTransformUtility.WorldToScreenPoint(cam, go.transform.position);
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return RectTransformUtility.WorldToScreenPoint(cam, (corners[0] + corners[2]) * 0.5f);
        }

        // ---- input fields ----
        static InputField Field(string name, out string error)
        {
            var go = Find(name);
            error = go == null ? "no active object " + name : null;
            var f = go != null ? go.GetComponentInParent<InputField>() : null;
            if (go != null && f == null) error = name + " is no InputField";
            else if (f != null && !f.IsInteractable()) error = name + " is not interactable";
            return error == null ? f : null;
        }

        static string Type(string name, string text)
        {
            var f = Field(name, out var error);
            if (f == null) return error;
            EventSystem.current?.SetSelectedGameObject(f.gameObject);
            f.Type(text);
            return null;
        }

        static string Submit(string name)
        {
            var f = Field(name, out var error);
            if (f == null) return error;
            f.Submit();
            return null;
        }

        // ---- keyboard ----
        static string PressKey(string name, string seconds)
        {
            if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out Key key) || key == Key.None) return "unknown key " + name;
            if (!float.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) || s < 0f) return "bad SECONDS " + seconds;
            InputFeed.PressKey(key, s);
            return null;
        }
    }
}
