/*
 * Maps PC keyboard input to HUD actions: Alt plus a digit sends a quick chat, and rebindable keys
 * fire item slots, pick up loot, toggle windows, the minimap, run and peace modes, and the system
 * menu. Attach adds the component only on the PC layout and hands it the HUD and window
 * controller. Update polls every frame and bails out while a text field has focus, the option
 * window is open, or no window controller was given. TypingIntoUi is public and static, and it
 * keeps a per-frame cache in static fields that every caller shares.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Keyboard shortcuts for the PC layout (item slots, windows, quick chat).
    /// Ignores keys while a text field has focus.
    /// </summary>
    public sealed class RanHotkeys : MonoBehaviour
    {
        private RanHudMobile hud;
        private RanHudWindows windows;
        /// <summary>
        /// Shared by every caller of TypingIntoUi, not per instance, so one full scan per frame
        /// serves all of them.
        /// </summary>
        private static bool focusScanResult;
        /// <summary>
        /// Starts at -1 so the first call always scans, because Time.frameCount is never negative.
        /// </summary>
        private static int focusScanFrame = -1;

        /// <summary>Attach the shortcuts if this is a PC-skin build.</summary>
        public static void Attach(RanHudMobile hud, RanHudWindows windows)
        {
            // On non-PC layouts nothing is added, so no shortcuts run at all.
            if (!RanPcSkillBar.UsesPcLayout)
            {
                return;
            }
            var hks = hud.gameObject.AddComponent<RanHotkeys>();
            hks.hud = hud;
            hks.windows = windows;
        }

        /// <summary>True while any InputField has focus (so typing isn't eaten).</summary>
        public static bool TypingIntoUi()
        {
            // With no EventSystem in the scene there is no selection, so typing is reported as
            // false.
            GameObject sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (sel == null)
            {
                return false;
            }
            // GetComponentInParent also matches a child of an InputField, such as its text or
            // caret object.
            if (sel.GetComponentInParent<InputField>() != null)
            {
                return true;
            }
            // The selection is not an input field, but one may still hold focus.
            // Scan for it at most once per frame.
            if (focusScanFrame == Time.frameCount)
            {
                return focusScanResult;
            }
            focusScanFrame = Time.frameCount;
            // Cleared before the scan so a frame with no focused field caches false rather than
            // last frame's answer.
            focusScanResult = false;
            // Unsorted lookup, since only the existence of one focused field matters and the loop
            // stops at the first hit.
            foreach (InputField field in FindObjectsByType<InputField>(FindObjectsSortMode.None))
            {
                if (field != null && field.isFocused)
                {
                    focusScanResult = true;
                    break;
                }
            }
            return focusScanResult;
        }

        private void Update()
        {
            // Checked in this order, so a missing keyboard or an active text field blocks every
            // shortcut below, including quick chat.
            if (Keyboard.current == null || TypingIntoUi() || RanOptionWindow.IsOpen || windows == null)
            {
                return;
            }

            // Alt + 1..9, 0: quick chat, sent direct.
            if (RanKeyBindings.AltHeld())
            {
                for (int q = 0; q < 10; q++)
                {
                    // q runs 0 to 9: q = 0 gives Digit1, q = 8 gives Digit9, and q = 9 is mapped
                    // to Digit0, so the number row left to right sends chats 0 to 9.
                    Key qk = q == 9 ? Key.Digit0 : Key.Digit1 + q;
                    if (Keyboard.current[qk].wasPressedThisFrame)
                    {
                        RanUnityClient.World.RanQuickChat.Send(q);
                    }
                }
            }

            // Item slot shortcuts (rebindable).
            for (int w = 0; w < 3; w++)
            {
                // This assumes Potion0 is followed by the other two slot actions in the Action
                // enum, so w = 1 gives the second slot.
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Potion0 + w))
                {
                    // Slot indices passed to the HUD are 0, 1 and 2.
                    hud.FireItemSlot(w);
                }
            }

            // The Alt branch does not return, so these bindings are still checked on frames where
            // Alt is held.
            if (RanKeyBindings.Pressed(RanKeyBindings.Action.PickUp))
            {
                PickUpNearest();
            }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Inventory)) { windows.ToggleInventory(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Status)) { windows.ToggleStatus(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Skills)) { windows.ToggleSkills(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Party)) { windows.ToggleParty(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Quest)) { windows.ToggleQuest(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Club)) { windows.ToggleClub(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Friend)) { windows.ToggleFriend(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.LargeMap)) { windows.ToggleLargeMap(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Pet)) { windows.TogglePet(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Vehicle)) { windows.ToggleVehicle(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Mail)) { windows.ToggleMail(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Emote)) { windows.ToggleEmote(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Menu)) { windows.ToggleMenu(); }

            // The item mall is toggled through a static entry point, not through the window
            // controller.
            if (RanKeyBindings.Pressed(RanKeyBindings.Action.ItemMall)) { RanItemMallWindow.ToggleFromMenu(); }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Minimap))
            {
                hud.FireMinimap();
            }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.RunToggle))
            {
                hud.ToggleRunMode();
            }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.PeaceToggle))
            {
                RanIdleStance.TogglePeace();
            }

            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Cancel))
            {
                // Cancel goes to a static system-menu toggle, so it does not depend on the windows
                // instance.
                RanHudWindows.ToggleSystemMenu();
            }
        }

        private void PickUpNearest()
        {
            RanPickup.PickUpNearest();
        }
    }
}
