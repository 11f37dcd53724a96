using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// Tells the player WHY an input did nothing.
    ///
    /// A refusal that is silent is indistinguishable from a client with no such gate at all,
    /// so every refusal prints a labelled reason to the local chat.
    public static class RanInputBlockNotice
    {
        // The same refusal fires every frame an arrow is held or a cast is retried, and a flood
        // of it would be worse than the silence it replaced. A short quiet window per reason
        // keeps the sentence and drops the repetition.
        const float QuietSeconds = 5f;
        static string lastReason;
        /// <summary>
        /// Starting far in the past means the very first call is never inside a quiet window, even
        /// at time 0.
        /// </summary>
        static float lastAt = -99f;

        public static void Say(string reason, string logDetail = null)
        {
            if (string.IsNullOrEmpty(reason)) return;
            // Only a repeat of the same reason is held back. A different reason prints at once and
            // replaces it, so A, B, A within 5 seconds prints all three.
            if (reason == lastReason && Time.unscaledTime - lastAt < QuietSeconds) return;
            lastReason = reason;
            // Unscaled time keeps the window at 5 real seconds while the game is paused or slowed.
            lastAt = Time.unscaledTime;

            // With no chat manager the reason still reaches the Console log below.
            RanChatManager.Instance?.LocalSystem(reason);
            // The Console keeps the extra detail, which the player never needs but a bug
            // report does.
            Debug.LogWarning("[input] ปฏิเสธคำสั่ง: " + reason + (string.IsNullOrEmpty(logDetail) ? string.Empty : " | " + logDetail));
        }

        /// Whether a tap at this point will be claimed by something that is NOT the world:
        /// a HUD button, any selectable control, a scroll list or the joystick.
        public static bool IsControlUnder(Vector2 screenPosition)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return false;

            var ped = new PointerEventData(es) { position = screenPosition };
            var hits = new List<RaycastResult>(8);
            es.RaycastAll(ped, hits);
            if (hits.Count == 0) return false;

            // RaycastAll returns hits sorted, so only the topmost object decides. A control hidden
            // under another UI element does not count.
            Transform t = hits[0].gameObject.transform;
            return t.GetComponentInParent<RanHudButton>() != null
                || t.GetComponentInParent<Selectable>() != null
                || t.GetComponentInParent<ScrollRect>() != null
                || t.GetComponentInParent<VirtualJoystick>() != null;
        }

        /// The name of what owns a point, for the debug overlay: the path of the topmost UI
        /// object under it.
        public static string UiUnder(Vector2 screenPosition)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return "(ไม่มี EventSystem)";
            var ped = new PointerEventData(es) { position = screenPosition };
            var hits = new List<RaycastResult>(8);
            es.RaycastAll(ped, hits);
            if (hits.Count == 0) return "(ไม่มี UI)";
            Transform t = hits[0].gameObject.transform;
            // "NpcPortrait/CloseButton" beats a bare "CloseButton", which is the same word
            // in a dozen prefabs.
            string name = t.name;
            // The loop stops below the root, so the root's name is left out.
            // "Canvas/NpcPortrait/CloseButton" comes back as "NpcPortrait/CloseButton".
            for (Transform p = t.parent; p != null && p.parent != null; p = p.parent)
            {
                name = p.name + "/" + name;
            }
            return name;
        }
    }
}
