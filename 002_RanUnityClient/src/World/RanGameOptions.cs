/*
 * Keeps per-device client options in PlayerPrefs, storing each bool as the int 1 or 0 and the chat
 * language as an int clamped to 0..2. Every setter writes, saves at once and raises Changed, and
 * two setters also send the new value to the server after saving. HideOthersCostume alone keeps an
 * in-memory copy, loaded on first read, so later reads skip PlayerPrefs.
 */
using RanUnityClient.Ep1;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGameOptions
    {
        /// <summary>
        /// PlayerPrefs keys: renaming one orphans the saved choice, and the option falls back to
        /// its default.
        /// </summary>
        public const string PrefRefuseParty = "Ran_Opt_RefuseParty";
        public const string PrefRefuseTrade = "Ran_Opt_RefuseTrade";
        public const string PrefNameDisplay = "Ran_Opt_NameDisplay";
        public const string PrefAutoCrowHp = "Ran_Opt_AutoCrowHp";
        public const string PrefAutoRebirth = "Ran_Opt_AutoRebirth";
        public const string PrefRefuseDuel = "Ran_Opt_RefuseDuel";
        /// <summary>
        /// This key uses the Ep1_ prefix rather than Ran_; changing either prefix loses values
        /// already saved.
        /// </summary>
        public const string PrefRefuseRevive = "Ep1_Opt_RefuseRevive";
        public const string PrefChatLanguage = "Ran_Opt_ChatLanguage";
        public const string PrefDragAim = "Ran_Opt_DragAim";
        public const string PrefTapToMove = "Ran_Opt_TapToMove";
        public const string PrefAimSlowMotion = "Ran_Opt_AimSlowMotion";
        public const string PrefSkillAutoTarget = "Ran_Opt_SkillAutoTarget";
        public const string PrefHideOthersCostume = "Ran_Opt_HideOthersCostume";

        /// <summary>
        /// Raised with no argument after every write from any setter, so listeners must reread
        /// whichever options they need.
        /// </summary>
        public static event System.Action Changed;

        public static bool RefuseParty
        {
            get => Get(PrefRefuseParty, false);
            set => Set(PrefRefuseParty, value);
        }

        public static bool RefuseTrade
        {
            get => Get(PrefRefuseTrade, false);
            set
            {
                // Saved locally first, then sent with Ep1Protocol.SendDisTrade, so Changed has
                // already fired before the send.
                Set(PrefRefuseTrade, value);
                Ep1Protocol.SendDisTrade(value);
            }
        }

        public static bool RefuseDuel
        {
            get => Get(PrefRefuseDuel, false);
            set => Set(PrefRefuseDuel, value);
        }

        public static bool RefuseRevive
        {
            get => Get(PrefRefuseRevive, false);
            set
            {
                // Same order as RefuseTrade: save and raise Changed, then call
                // Ep1Gaps1.SendNonRebirth.
                Set(PrefRefuseRevive, value);
                Ep1Gaps1.SendNonRebirth(value);
            }
        }

        public static bool NameDisplay
        {
            get => Get(PrefNameDisplay, true);
            set => Set(PrefNameDisplay, value);
        }

        public static bool AutoCrowHp
        {
            get => Get(PrefAutoCrowHp, true);
            set => Set(PrefAutoCrowHp, value);
        }

        public static bool AutoRebirth
        {
            get => Get(PrefAutoRebirth, false);
            set => Set(PrefAutoRebirth, value);
        }

        /// <summary>ภาษาแชท 0=ไทย 1=EN 2=CN</summary>
        public static int ChatLanguage
        {
            // Clamped on read as well, so a stored 5 reads as 2 and a stored -1 reads as 0.
            get => Mathf.Clamp(PlayerPrefs.GetInt(PrefChatLanguage, 0), 0, 2);
            set
            {
                // Out-of-range input is clamped before saving, e.g. 3 is stored as 2.
                PlayerPrefs.SetInt(PrefChatLanguage, Mathf.Clamp(value, 0, 2));
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }


        public static bool DragAim
        {
            get => Get(PrefDragAim, true);
            set => Set(PrefDragAim, value);
        }

        public static bool TapToMove
        {
            get => Get(PrefTapToMove, true);
            set => Set(PrefTapToMove, value);
        }

        public static bool AimSlowMotion
        {
            get => Get(PrefAimSlowMotion, false);
            set => Set(PrefAimSlowMotion, value);
        }

        public static bool SkillAutoTarget
        {
            get => Get(PrefSkillAutoTarget, true);
            set => Set(PrefSkillAutoTarget, value);
        }

        public static bool HideOthersCostume
        {
            get
            {
                // The first read loads from PlayerPrefs and sets the flag, and later reads return
                // the cached field without touching PlayerPrefs.
                if (!hideCostumeLoaded) { hideCostume = Get(PrefHideOthersCostume, false); hideCostumeLoaded = true; }
                return hideCostume;
            }
            // The cache is updated before Set, so a Changed listener that reads this property
            // already sees the new value.
            set { hideCostume = value; hideCostumeLoaded = true; Set(PrefHideOthersCostume, value); }
        }

        static bool hideCostume, hideCostumeLoaded;

        /// <summary>
        /// Any nonzero int counts as true, and a missing key yields the default encoded as 1 or 0.
        /// </summary>
        static bool Get(string key, bool def) => PlayerPrefs.GetInt(key, def ? 1 : 0) != 0;

        static void Set(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            // Save runs on every write, so each toggle is flushed at once rather than at shutdown.
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
