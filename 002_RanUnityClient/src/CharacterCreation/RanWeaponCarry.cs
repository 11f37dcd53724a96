using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Parks an equipped weapon at the back instead of in the drawn hand while its wielder is idle.
    /// Driven externally through SetDrawn.
    /// </summary>
    public sealed class RanWeaponCarry : MonoBehaviour
    {
        private Transform handBone;
        private Transform stowBone;
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        private Vector3 localScale = Vector3.one;
        private Vector3 stowPosition;
        private Quaternion stowRotation = Quaternion.identity;
        private Vector3 stowScale = Vector3.one;
        private bool drawn;

        /// <summary>One GetComponentsInChildren per character, not one per frame.</summary>
        private static readonly Dictionary<GameObject, RanWeaponCarry[]> carryCache = new Dictionary<GameObject, RanWeaponCarry[]>();

        /// <summary>
        /// True while the piece sits under the hand bone at its equip pose,
        /// false while it is parked at its stow.
        /// </summary>
        public bool IsDrawn => drawn;

        /// <summary>
        /// Stores the hand and stow bones with one local transform shared by both poses,
        /// then parks the piece at its stow.
        /// </summary>
        public void Configure(Transform hand, Transform stow, Vector3 localPos, Quaternion localRot, Vector3 localScl)
        {
            Configure(hand, stow, localPos, localRot, localScl, localPos, localRot, localScl);
        }

        /// <summary>
        /// Configures the piece with independent equipped and stowed local transforms,
        /// then parks it at its stow.
        /// </summary>
        public void Configure(
            Transform hand,
            Transform stow,
            Vector3 localPos,
            Quaternion localRot,
            Vector3 localScl,
            Vector3 stowPos,
            Quaternion stowRot,
            Vector3 stowScl)
        {
            // A new carry may sit under a character that is already cached, so every cached list
            // is dropped. DressGeneration tells outside holders to re-read too.
            ClearCache();
            DressGeneration++;

            handBone = hand;
            stowBone = stow;
            localPosition = localPos;
            localRotation = localRot;
            localScale = localScl;
            stowPosition = stowPos;
            stowRotation = stowRot;
            stowScale = stowScl;
            // Setting drawn first keeps MoveTo's early-out from skipping the stow. A fresh
            // component starts with drawn false, which would otherwise leave the piece unparented
            // from the back bone.
            drawn = true;
            Stow();
        }

        /// <summary>Worn: parent under the right-hand bone at its equip pose.</summary>
        public void Draw()
        {
            MoveTo(handBone, true);
        }

        /// <summary>Unworn: parent under the back-carry bone at its stow pose.</summary>
        public void Stow()
        {
            MoveTo(stowBone, false);
        }

        private void MoveTo(Transform bone, bool nowDrawn)
        {
            // A repeated Draw or Stow does nothing. With a null bone, both the piece and the drawn
            // flag stay as they were.
            if (drawn == nowDrawn || bone == null)
            {
                return;
            }

            drawn = nowDrawn;
            // Each bone has its own local pose, applied after the parent changes.
            transform.SetParent(bone, false);
            transform.localPosition = nowDrawn ? localPosition : stowPosition;
            transform.localRotation = nowDrawn ? localRotation : stowRotation;
            transform.localScale = nowDrawn ? localScale : stowScale;
        }

        /// <summary>Bumps with every Configure so a consumer holding a per-character carry
        /// list re-reads it.</summary>
        public static int DressGeneration { get; private set; }

        /// <summary>Drops any cached carry lists without counting them as a dress change.</summary>
        public static void ClearCache()
        {
            carryCache.Clear();
        }

        /// <summary>Draws or stows every weapon attached to one character.</summary>
        public static void SetDrawn(GameObject character, bool draw)
        {
            if (character == null)
            {
                return;
            }

            // The cached list is rebuilt when any of its carries has been destroyed.
            if (!carryCache.TryGetValue(character, out RanWeaponCarry[] carries) || !StillValid(carries))
            {
                // Inactive children are included, so hidden weapons are also moved and keep the
                // same drawn state.
                carries = character.GetComponentsInChildren<RanWeaponCarry>(true);
                carryCache[character] = carries;
            }

            for (int i = 0; i < carries.Length; i++)
            {
                if (draw)
                {
                    carries[i].Draw();
                }
                else
                {
                    carries[i].Stow();
                }
            }
        }

        private static bool StillValid(RanWeaponCarry[] carries)
        {
            for (int i = 0; i < carries.Length; i++)
            {
                // Unity's overloaded == reports destroyed components as null.
                if (carries[i] == null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
