/*
 * Stores one imported character piece as a Unity asset: its sub-meshes with their materials, plus,
 * depending on IsRigid, either per-sub-mesh skinning bone names or one anchor bone with a local
 * offset. Rigid weapons can also name a bone for the stowed state, with a separate stowed offset
 * flagged by HasStowTransform.
 */
using System;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Imported character piece: its sub-meshes with materials and, for skinned
    /// pieces, their bone bindings; for rigid pieces, the bone they hang from
    /// and the local transform relative to it, in hand and stowed.
    /// </summary>
    public sealed class GoldenPieceAsset : ScriptableObject
    {
        /// <summary>
        /// Selects which group of fields below applies: the anchor and stow fields for rigid
        /// pieces, the per-sub-mesh bone names for skinned ones.
        /// </summary>
        [Tooltip("True for rigid pieces (BDN0023 bow etc.) parented directly to a bone. False for skinned pieces.")]
        public bool IsRigid;

        [Tooltip("All sub-meshes to render. For skinned pieces, BoneNames/RootBoneName are populated. For rigid, they are empty.")]
        public SubMesh[] SubMeshes;

        /* ----- Rigid pieces only (IsRigid == true) ----- */
        [Tooltip("Rigid pieces only. Name of the bone this piece is parented to (e.g. Bip01_R_Hand).")]
        public string AnchorBoneName;

        [Tooltip("Rigid pieces only. Local transform of the mesh RELATIVE to AnchorBoneName, " +
                 "baked from the full source .X node chain (e.g. Bip01_L_Hand -> whal -> " +
                 "BDN0023) at build time. Do not default this to identity -- intermediate " +
                 "helper nodes between the mesh and the anchor bone commonly carry their own " +
                 "position/rotation/scale (the bow's 'whal' node alone has ~0.5x scale); " +
                 "dropping them is what caused the bow to render tiny and far from the hand.")]
        public Vector3 AnchorLocalPosition;

        /// <summary>
        /// Initialised to identity, so an asset with no rotation written adds no extra rotation
        /// relative to the anchor.
        /// </summary>
        public Quaternion AnchorLocalRotation = Quaternion.identity;
        /// <summary>
        /// Defaults to unit scale rather than the zero vector a Vector3 field otherwise starts at,
        /// which would collapse the mesh.
        /// </summary>
        public Vector3 AnchorLocalScale = Vector3.one;

        [Tooltip("Rigid weapons only. Bone the weapon hangs from while the character is NOT swinging - the back slot. " +
                 "RAN keeps two anchors per weapon and picks between them by attack mode (DxAttBoneLink.cpp:593: " +
                 "the hand bone's matrix when m_bAttackMode, the slot bone's otherwise); the value comes from the " +
                 ".cps's m_emWeaponWhereBack indexed into SKINTYPE_STING::m_szWHEREBACKTYPE. Empty means the piece " +
                 "is never stowed.")]
        public string StowBoneName;

        [Tooltip("Attach-bone weapons only (.abl pieces). True when StowLocal* below are authored and must be used " +
                 "while the weapon is sheathed, instead of reusing AnchorLocal*.")]
        public bool HasStowTransform;

        [Tooltip("Attach-bone weapons only. The local transform to use on StowBoneName while the weapon is sheathed. " +
                 "An ordinary .cps weapon does NOT have one and must not get one: its world matrix is static[0] * " +
                 "static[1] * bone, a model constant, so the same offset is right in both states " +
                 "(DxCharPart.cpp:1310-1313). An .abl attach-bone weapon is the opposite case - " +
                 "DxAttBoneLinkThreadNeedData::ComputeMatrix (:32) selects m_vNonAtkPos/m_vNonAtkRotate/" +
                 "m_vNonAtkScale together with the slot bone, so all four terms change on sheathe, not just the bone.")]
        public Vector3 StowLocalPosition;

        /// <summary>
        /// Same defaults as the anchor pair: identity rotation and, below, unit scale.
        /// </summary>
        public Quaternion StowLocalRotation = Quaternion.identity;
        public Vector3 StowLocalScale = Vector3.one;

        /// <summary>
        /// Marked Serializable so Unity stores each entry inline in the asset's SubMeshes array.
        /// </summary>
        [Serializable]
        public sealed class SubMesh
        {
            public Mesh Mesh;
            /// <summary>
            /// Material list kept beside its Mesh, so each sub-mesh carries its own set.
            /// </summary>
            public Material[] Materials;

            [Tooltip("Skinned only. Bone names in the exact order matching Mesh.bindposes. Empty for rigid.")]
            public string[] BoneNames;

            [Tooltip("Skinned only. Name of the SkinnedMeshRenderer.rootBone. Empty for rigid.")]
            public string RootBoneName;

            [Tooltip("Attach-bone objects only: the .aps this sub-mesh came from. The retail loads every .aps an .abf " +
                     "names as its own DxSkinPiece with its own effect chain (DxAttBoneData::SetAttBonePiece), so each " +
                     "half of a pair of wings carries different MULTITEX textures. Empty means the piece's own chain.")]
            public string Cps;
        }
    }
}
