/*
 * Rebuilds a character's model from equipment ids and puts it under the root's Model child in
 * place of the old one. Redress assembles inside a lazy-content scope that records pieces not yet
 * available. If assembly fails, the old model stays. On success the old child is replaced, an
 * Animator and locomotion controller are set, rider sound is added when riding, and the effect
 * chain is refreshed. When pieces were missing, WhenPiecesArrive registers a callback that
 * redresses again once they arrive; when all were present, CancelPieces drops any wait still
 * pending. IsLocalRoot chooses between the local player's and remote players' wait keys.
 */
using UnityEngine;
using RanUnityClient.CharacterCreation;

namespace RanUnityClient.World
{
    /// <summary>
    /// เปลี่ยน model ของตัวละครเมื่ออุปกรณ์เปลี่ยน — ประกอบ model ใหม่, แทน child เดิม,
    /// ตั้ง Animator controller และรอชิ้นส่วนที่ยังโหลดไม่มาแล้วแต่งใหม่อีกครั้ง.
    /// </summary>
    public static class RanCharacterDress
    {
        /// <summary>ชื่อ child ของ root ที่เก็บ model.</summary>
        public const string ModelChildName = "Model";

        /// <summary>ประกอบ model ใหม่จากอุปกรณ์ที่ให้มาแล้วแทนที่ model เดิมของ <paramref name="root"/>.
        /// ถ้าประกอบไม่ได้ คืน null และตัวละครคง model เดิมไว้.
        /// </summary>
        public static Animator Redress(GameObject root,
                                       int sex, int classIndex,
                                       int face, int hair,
                                       int weaponMid, int upperMid, int lowerMid, int footMid, int hairColor,
                                       int weaponSid = -1, int upperSid = -1, int lowerSid = -1, int footSid = -1,
                                       int leftMid = 0, int leftSid = 0,
                                       int vehicleMid = 0, int vehicleSid = -1, bool riding = false,
                                       int headMid = 0, int headSid = -1,
                                       int handMid = 0, int handSid = -1,
                                       int lhandItemMid = 0, int lhandItemSid = -1,
                                       int beltMid = 0, int beltSid = -1,
                                       RanGradeGlow.GradePack grades = default)
        {
            if (root == null) return null;

            GameObject go;
            System.Collections.Generic.List<RanLazyContent.MissKey> misses = null;
            // The scope gets self with 0 for the local player and remote with 3 for others, or
            // remote with 3 for everyone when lazy content is off; WhenReady below is passed the
            // same numbers.
            using (var missScope = RanLazyContent.BeginScope(
                       RanLazyContent.Enabled && IsLocalRoot(root) ? "self" : "remote",
                       RanLazyContent.Enabled && IsLocalRoot(root)
                           ? 0
                           : 3))
            {
                go = CharacterAssembler.Assemble(sex, classIndex, face, hair,
                    weaponMid, upperMid, lowerMid, footMid, hairColor,
                    upperSid, lowerSid, footSid, weaponSid,
                    vehicleMid, vehicleSid, riding,
                    headMid, headSid,
                    handMid, handSid,
                    lhandItemMid, lhandItemSid,
                    beltMid, beltSid,
                    RanGradeCps.PiecesFor(sex, grades));
                // The misses are copied while the scope is still open because they are used after
                // it is disposed.
                if (RanLazyContent.Enabled && missScope.Count > 0)
                    misses = new System.Collections.Generic.List<
                        RanLazyContent.MissKey>(missScope.Misses);
            }
            if (go == null)
            {
                // A wait is registered even when assembly fails, so the character is redressed
                // once the missing pieces arrive.
                if (misses != null) WhenPiecesArrive(root, misses);
                Debug.LogWarning($"[dress] could not assemble the model for weapon {weaponMid}, " +
                                 $"head {headMid}, upper {upperMid}, lower {lowerMid}, foot {footMid} - " +
                                 "the character keeps the model it had.");
                return null;
            }

            // แทน child model เดิม
            var old = root.transform.Find(ModelChildName);
            if (old != null)
            {
                // Destroy takes effect later, so the old child is renamed first; otherwise a Find
                // for Model in the same frame could still return it instead of the new one.
                old.name = "Model (replaced)";
                Object.Destroy(old.gameObject);
            }

            // false keeps the new model's local transform instead of its world position, and the
            // position is then reset to the root's origin.
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.name = ModelChildName;

            var animator = go.GetComponent<Animator>();
            // A model without an Animator gets one added, so the return value is never null on
            // success.
            if (animator == null) animator = go.AddComponent<Animator>();
            var controller = WorldSceneBuilder.LoadLocomotionController(sex, weaponMid, weaponSid,
                leftMid, leftSid, riding, classIndex, vehicleMid, vehicleSid);
            // If no controller is found, the Animator keeps whatever controller the model already
            // had.
            if (controller != null) animator.runtimeAnimatorController = controller;
            animator.applyRootMotion = false;

            // เสียงของพาหนะตาม rig ที่ขี่ (ยกเว้น hoverboard)
            if (riding)
            {
                var subType = RanRiderRig.ForVehicle(vehicleMid, vehicleSid);
                string anim = RanWeaponSubtype.AnimCode(subType);
                // Hoverboard rigs and rigs with no anim code get no rider sound.
                if (subType != RanAniSubType.HoverBoard && !string.IsNullOrEmpty(anim))
                {
                    var riderSound = go.AddComponent<RanRiderSound>();
                    // Sex 0 maps to m and any other value to w.
                    riderSound.Sex = sex == 0 ? "m" : "w";
                    riderSound.Rig = anim;
                }
            }

            CharEffects.RanCharEffectChain.Refresh(root);

            // A redress that still had misses waits again, so the character keeps redressing as
            // pieces arrive in stages.
            if (misses != null) WhenPiecesArrive(root, misses);
            else if (RanLazyContent.Enabled)
                // ครบทุกชิ้นแล้ว — ยกเลิกการแต่งใหม่ที่ยังรออยู่
                CancelPieces(root);
            return animator;
        }

        /// <summary>ยกเลิกการรอชิ้นส่วนของตัวละครนี้.</summary>
        static void CancelPieces(GameObject root)
        {
            if (root == null) return;
            // The local player uses the single key self; remote players are keyed by remote: plus
            // their ChaNum, so cancelling one remote leaves others waiting.
            if (IsLocalRoot(root))
            {
                RanLazyContent.Cancel("self");
                return;
            }
            // A root that is not local and has no RemotePlayer has no wait to cancel.
            var rp = root.GetComponent<RemotePlayer>();
            if (rp != null) RanLazyContent.Cancel("remote:" + rp.ChaNum);
        }

        /// <summary>รอชิ้นส่วนที่ยังไม่มา แล้วแต่งตัวละครใหม่เมื่อพร้อม.</summary>
        static void WhenPiecesArrive(GameObject root,
            System.Collections.Generic.List<RanLazyContent.MissKey> misses)
        {
            if (root == null) return;
            if (IsLocalRoot(root))
            {
                // For the local player the callback is WorldNet.ForceRedressSelf; for a remote it
                // is that player's RedressCurrent, with the same 0 and 3 used for the scope above.
                RanLazyContent.WhenReady("self", misses, root,
                    WorldNet.ForceRedressSelf, 0);
                return;
            }
            var rp = root.GetComponent<RemotePlayer>();
            if (rp != null)
                RanLazyContent.WhenReady("remote:" + rp.ChaNum, misses, rp,
                    rp.RedressCurrent, 3);
        }

        /// <summary>root เป็นตัวละครของผู้เล่นเองหรือไม่ (PlayerMovement.LocalPlayer หรือ tag Player).</summary>
        static bool IsLocalRoot(GameObject root)
        {
            if (root == null) return false;
            var pm = PlayerMovement.LocalPlayer;
            // The tag check covers a local player root that is not the PlayerMovement.LocalPlayer
            // object.
            if (pm != null && pm.gameObject == root) return true;
            return root.CompareTag("Player");
        }
    }
}
