using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Assembles a full character out of a gender skeleton plus per-bone pieces.
    /// All geometry comes from the piece library under CharacterModels/Golden/Pieces;
    /// missing pieces are logged explicitly.
    ///
    /// Every skinned piece is a SkinnedMeshRenderer bound to the bone table of its asset, so all
    /// pieces deform through the shared skeleton's live bone hierarchy.
    /// </summary>
    public static class CharacterAssembler
    {
        private const string SkeletonRoot = "CharacterModels/Golden";
        private const string PieceRoot = "CharacterModels/Golden/Pieces";

        /// <summary>
        /// Class index -> weapon piece name. Used when the worn weapon names no shipped piece
        /// and its mid has no entry in <see cref="WeaponAssetByMid"/>.
        /// </summary>
        private static readonly Dictionary<int, string> ClassWeaponAsset = new Dictionary<int, string>
        {
            { 0, "Weapon_NLN0022_m" }, { 1, "Weapon_SDN0020_m" }, { 2, "Weapon_BDN0023_w" }, { 3, "Weapon_SRN0023_m" },
            { 6, "Weapon_NLN0022_w" }, { 7, "Weapon_SDN0020_w" }, { 8, "Weapon_BDN0023_m" }, { 9, "Weapon_SRN0023_m" },
        };

        /// <summary>
        /// Piece stem -> euler override applied on top of a rigid piece's local rotation.
        /// </summary>
        private static readonly Dictionary<string, Vector3> RigidPieceRotationOverrides =
            new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);

        // --------------------------------------------------------------------
        // Dress live-wear support
        // Piece names + no-item sentinels.
        // --------------------------------------------------------------------

        /// <summary>Weapon mid meaning "unarmed".</summary>
        public const int NoWeapon = -1;
        /// <summary>mid/sid equal to -1 store as a 0xffff wire value: ignore this slot.</summary>
        public const int EmptyId = 0xffff;

        // One-shot dedup of the missing-piece warnings.
        private static readonly HashSet<int> headgearPieceWarned = new HashSet<int>();
        private static readonly HashSet<int> beltPieceWarned = new HashSet<int>();
        private static readonly HashSet<int> vehiclePieceWarned = new HashSet<int>();

        // MaterialPropertyBlock keys for the URP-lit tint shader.
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // Class-base sentinels: the base piece an empty slot draws.
        private const int BaseUpper = -1;
        private const int BaseLower = -2;
        private const int BaseFoot = -3;
        private const int BaseHand = -4;

        /// <summary>
        /// Weapon mid -> (male, female) weapon piece, used when the item's own wearing file
        /// names no shipped piece.
        /// </summary>
        private static readonly Dictionary<int, (string, string)> WeaponAssetByMid = new Dictionary<int, (string, string)>
        {
            //           male asset              female asset
            { 28, ("Weapon_SDN0020_m", "Weapon_SDN0020_w") },
            { 29, ("Weapon_BDN0023_m", "Weapon_BDN0023_w") },
            { 75, ("Weapon_SRN0023_m", "Weapon_SRN0023_m") },
            { 82, ("Weapon_NLN0022_m", "Weapon_NLN0022_w") },
        };

        /// <summary>
        /// Assembles a character from explicit per-slot item ids (the character creation
        /// state or the server login payload). Each worn item is resolved through the item
        /// table to its wearing file and piece; empty slots draw the base pieces, and face
        /// and hair come from the style pieces.
        /// </summary>
        public static GameObject Assemble(
            int sex,
            int classIndex,
            int faceIndex,
            int hairIndex,
            int weaponMid = 0,
            int upperMid = 0,
            int lowerMid = 0,
            int footMid = 0,
            int hairColor = 0,
            int upperSid = -1,
            int lowerSid = -1,
            int footSid = -1,
            int weaponSid = -1,
            int vehicleMid = 0,
            int vehicleSid = -1,
            bool riding = false,
            int headMid = 0,
            int headSid = -1,
            int handMid = 0,
            int handSid = -1,
            int lhandMid = 0,
            int lhandSid = -1,
            int beltMid = 0,
            int beltSid = -1,
            string[] extraPieces = null)
        {
            // Any sex below 0 becomes male and any above 1 becomes female, so every later sex test
            // only has to tell 0 from 1.
            sex = Mathf.Clamp(sex, 0, 1);

            // The skeleton comes from Resources, while every piece comes through
            // RanMapBundles.Load under PieceRoot.
            string skeletonName = SkeletonRoot + "/" + (sex == 0 ? "skeleton-male" : "skeleton-female");
            var skeletonAsset = Resources.Load<GameObject>(skeletonName);
            if (skeletonAsset == null)
            {
                Debug.LogError($"[CharacterAssembler] Missing skeleton prefab: {skeletonName}. " +
                               $"Run 'RAN Mobile/Build Character Piece Library' in the editor.");
                // Callers get null and no object when the skeleton prefab is absent.
                return null;
            }

            // Works on a copy, so the destroys below never touch the loaded prefab.
            GameObject root = UnityEngine.Object.Instantiate(skeletonAsset);
            root.name = "CharacterModel_Assembled";

            // The skeleton ships as an inspection object with its own meshes; the piece assets
            // carry the actual character geometry, so the skeleton's body meshes are removed.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // The MeshFilter is read before the renderer is destroyed and is then destroyed
                // too, so no orphan mesh holder stays on the bone.
                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                // Destroyed immediately so the root this method returns already has none of the
                // skeleton's own meshes, even before the frame ends; the renderer array is a
                // snapshot, so destroying inside the loop is fine.
                DestroyNow(renderer);
                if (meshFilter != null)
                {
                    DestroyNow(meshFilter);
                }
            }

            // Bone names are matched case-insensitively, and with duplicate names the first
            // transform in hierarchy order wins, so a piece naming "bip01" binds to the same bone
            // as "Bip01".
            var skeleton = root.GetComponentsInChildren<Transform>(true)
                .GroupBy(bone => bone.name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Pieces whose bone table names Scene_Root bind to the instantiated root when the
            // skeleton has no bone of that name.
            if (!skeleton.ContainsKey("Scene_Root"))
            {
                skeleton["Scene_Root"] = root.transform;
            }

            // worldPositionStays false keeps the container at the root's origin, so pieces under
            // it sit at identity.
            Transform piecesRoot = new GameObject("Pieces").transform;
            piecesRoot.SetParent(root.transform, false);

            // "m"/"w" is the suffix the fallback piece names and the weapon maps use.
            string sexTag = sex == 0 ? "m" : "w";

            // Each slot wears the worn item's own model when it has one. An empty slot draws
            // the class base piece (the base sentinels), or the sex fallback piece when there is none.
            AttachSkinnedPiece(piecesRoot, skeleton,
                WornPath("UPPER", upperMid, upperSid, classIndex, sex, BaseUpper, "Body_" + sexTag), "Body");
            AttachSkinnedPiece(piecesRoot, skeleton,
                WornPath("LOWER", lowerMid, lowerSid, classIndex, sex, BaseLower, "Leg_" + sexTag), "Leg");
            AttachSkinnedPiece(piecesRoot, skeleton,
                WornPath("HAND", handMid, handSid, classIndex, sex, BaseHand, "Hand_" + sexTag), "Hand");
            AttachSkinnedPiece(piecesRoot, skeleton,
                WornPath("FOOT", footMid, footSid, classIndex, sex, BaseFoot, "Foot_" + sexTag), "Foot");

            // Extra pieces (such as a grade suit) are worn before the face and hair.
            if (extraPieces != null)
            {
                foreach (string extra in extraPieces)
                {
                    if (!string.IsNullOrEmpty(extra))
                    {
                        AttachSkinnedPiece(piecesRoot, skeleton, PieceRoot + "/" + extra, "GradeSuit");
                    }
                }
            }

            // Face and hair use the style pieces, falling back to the default style when the
            // chosen one is not in the piece library.
            AttachSkinnedPiece(piecesRoot, skeleton,
                StylePiecePath(Ep7CharStyle.FacePiece(sex, classIndex, faceIndex), Ep7CharStyle.FallbackFace(sex)), "Face");
            // The worn headgear decides whether the ordinary hair is drawn.
            string headgearFile = HeadgearWearingFile(headMid, headSid, classIndex);
            // The item name is looked up only for a worn headgear; an empty slot passes null.
            var hatHair = RanUniformIndex.HatHairOf(
                headgearFile, headMid > 0 ? WornItem(headMid, headSid)?.Name : null);
            // A HAT_HAIR_NEW hat wears its own hair piece, derived from the headgear's wearing
            // file, and is used only when the piece library has it.
            string hairPiece = null;
            // When the hat's own hair piece is missing, this downgrades to Base, so the character
            // is never left bald by an unbuilt piece.
            if (hatHair == RanUniformIndex.HatHair.New)
            {
                string hairCps = RanUniformIndex.AddHairCpsOf(headgearFile);
                string hairFile = RanUniformIndex.ResolveWearingFile(hairCps);
                if (hairFile != null &&
                    RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + hairFile) != null)
                {
                    hairPiece = PieceRoot + "/" + hairFile;
                }
                else
                {
                    Debug.LogWarning(
                        $"[dress] HEADGEAR {headMid}/{headSid} is HAT_HAIR_NEW and wants " +
                        $"hair piece '{hairCps ?? "none"}', which is not in the piece library; " +
                        $"wearing the ordinary hair instead of none.");
                    // Keep the base hair.
                    hatHair = RanUniformIndex.HatHair.Base;
                }
            }
            // Any hat-hair mode other than Base, including New, suppresses the style hair; at most
            // one of the style hair and the hat hair is attached.
            if (hatHair == RanUniformIndex.HatHair.Base)
            {
                AttachSkinnedPiece(piecesRoot, skeleton,
                    StylePiecePath(Ep7CharStyle.HairPiece(sex, classIndex, hairIndex), Ep7CharStyle.FallbackHair(sex)), "Hair");
            }
            else
            {
                Debug.Log(
                    $"[dress] HEADGEAR {headMid}/{headSid} is {hatHair} - the ordinary hair is not drawn.");
            }
            if (hairPiece != null)
            {
                // The hat hair goes through AttachPiece, so it may be rigid and may bring an
                // "_attach" half, unlike the style hair, which is forced skinned.
                AttachPiece(piecesRoot, skeleton, hairPiece, "Hair");
            }
            // Worn headgear. AttachPiece routes a rigid asset onto its anchor bone; a missing
            // asset is logged inside it.
            string itemHeadgearPiece = HeadgearPiecePath(headMid, headSid, classIndex);
            {
                if (itemHeadgearPiece != null)
                {
                    var headPiece = RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(itemHeadgearPiece);
                    Debug.Log($"[dress] HEADGEAR {headMid}/{headSid} (class {classIndex}) -> {itemHeadgearPiece}, anchor '{headPiece?.AnchorBoneName ?? "?"}', rigid {headPiece?.IsRigid}");
                    AttachPiece(piecesRoot, skeleton, itemHeadgearPiece, "Headgear");
                }
            }

            // Waistband slot (wings).
            string beltPiece = BeltPiecePath(beltMid, beltSid, classIndex);
            if (beltPiece != null)
            {
                Debug.Log($"[dress] WAISTBAND {beltMid}/{beltSid} (class {classIndex}) -> {beltPiece}");
                AttachPiece(piecesRoot, skeleton, beltPiece, "Belt");
            }

            // A weaponMid of 0 counts as an item for HasItem, so the default argument still
            // resolves through the class weapon map rather than leaving the hand empty.
            string weaponPiece = WeaponPath(weaponMid, weaponSid, classIndex, sexTag);
            if (weaponPiece != null)
            {
                var wpn = RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(weaponPiece);
                Debug.Log($"[dress] weapon {weaponMid} (class {classIndex}, {sexTag}) -> {weaponPiece}, anchor '{wpn?.AnchorBoneName ?? "?"}', rigid {wpn?.IsRigid}");
                AttachPiece(piecesRoot, skeleton, weaponPiece, "Weapon");
            }
            else
            {
                Debug.Log($"[dress] weapon {weaponMid} (class {classIndex}) -> nothing in hand.");
            }

            // Off-hand: the weapon's second model from its extra wearing file.
            string offHandPiece = OffHandWeaponPath(weaponMid, weaponSid, classIndex);
            // The main and second model can resolve to the same path; attaching it twice would
            // draw one weapon on top of itself.
            if (offHandPiece == weaponPiece)
            {
                offHandPiece = null; // nothing worth mirroring when both resolve to one asset
            }
            if (offHandPiece != null)
            {
                var wpnOff = RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(offHandPiece);
                Debug.Log($"[dress] weapon {weaponMid} off-hand (class {classIndex}, {sexTag}) -> {offHandPiece}, anchor '{wpnOff?.AnchorBoneName ?? "?"}', rigid {wpnOff?.IsRigid}");
                AttachPiece(piecesRoot, skeleton, offHandPiece, "Weapon");
            }

            // Left-hand item (e.g. a shield), worn from its own wearing file.
            string heldPiece = HeldItemPath(lhandMid, lhandSid, classIndex);
            if (heldPiece != null)
            {
                Debug.Log($"[dress] left hand {lhandMid}/{lhandSid} (class {classIndex}) -> {heldPiece}");
                AttachPiece(piecesRoot, skeleton, heldPiece, "Weapon");
            }

            // The left-hand item's second model, if it has one.
            string offHandSlot = lhandMid > 0
                ? OffHandWeaponPath(lhandMid, lhandSid, classIndex) : null;
            if (offHandSlot != null)
            {
                Debug.Log($"[dress] left hand {lhandMid}/{lhandSid} second model (class {classIndex}) -> {offHandSlot}");
                AttachPiece(piecesRoot, skeleton, offHandSlot, "Weapon");
            }

            // The vehicle is drawn only while riding.
            if (riding && vehicleMid > 0)
            {
                // VehiclePiecePath has no empty-slot guard of its own, so it relies on the
                // vehicleMid > 0 test above.
                string vehiclePiece = VehiclePiecePath(vehicleMid, vehicleSid, classIndex);
                if (vehiclePiece != null)
                {
                    var veh = RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(vehiclePiece);
                    Debug.Log($"[dress] VEHICLE {vehicleMid}/{vehicleSid} (class {classIndex}) -> {vehiclePiece}, anchor '{veh?.AnchorBoneName ?? "?"}', rigid {veh?.IsRigid}");
                    AttachPiece(piecesRoot, skeleton, vehiclePiece, "Vehicle");
                }
            }

            // Runs last so the hair piece, whichever path attached it, already exists when the
            // first "Hair" is searched for.
            ApplyHairColor(root, hairColor);
            return root;
        }

        /// <summary>The style piece path, or <paramref name="fallback"/> when that
        /// style is not in the piece library.</summary>
        private static string StylePiecePath(string piece, string fallback)
        {
            string path = PieceRoot + "/" + piece;
            // The fallback is returned without a load; if it is missing too, the attach logs it as
            // a missing piece.
            if (piece == fallback || RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(path) != null)
            {
                return path;
            }
            Debug.LogWarning(
                $"[CharacterAssembler] EP7 style piece '{piece}' is not in the piece " +
                $"library - using {fallback}.");
            return PieceRoot + "/" + fallback;
        }

        /// <summary>
        /// The worn head item's wearing file for this class, or null when the slot is empty
        /// or the item is unknown. It decides whether the ordinary character hair is drawn
        /// (RanUniformIndex.HatHairOf).
        /// </summary>
        private static string HeadgearWearingFile(int headMid, int headSid, int classIndex)
        {
            if (headMid <= 0)
            {
                return null;
            }
            string cha = WornItem(headMid, headSid)?.WearingFile(classIndex);
            return string.IsNullOrEmpty(cha) ? null : cha;
        }

        private static string HeadgearPiecePath(int headMid, int headSid, int classIndex)
        {
            if (headMid <= 0)
            {
                return null;
            }
            string cha = WornItem(headMid, headSid)?.WearingFile(classIndex);
            if (!string.IsNullOrEmpty(cha))
            {
                string file = RanUniformIndex.ResolveWearingFile(cha) ??
                              System.IO.Path.GetFileNameWithoutExtension(cha);
                if (RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + file) != null)
                {
                    return PieceRoot + "/" + file;
                }
            }
            // Key packs mid into the high 16 bits and sid into the low 16; mid 3, sid 7 gives
            // 0x00030007. A sid of -1 masks to 0xffff, the same key as sid EmptyId. The set is
            // static, so each pair warns once per session.
            if (headgearPieceWarned.Add((headMid << 16) | (headSid & 0xffff)))
            {
                Debug.LogWarning(
                    $"[dress] HEADGEAR {headMid}/{headSid} -> no piece in the library " +
                    $"(wearing file '{cha ?? "none"}'); the character stays bare-headed. " +
                    $"\"HEADGEAR\" is in RanAssetPipeline clothingSlots - re-run the " +
                    $"pipeline and RAN Mobile > Build Character Piece Library.");
            }
            return null;
        }

        private static string BeltPiecePath(int beltMid, int beltSid, int classIndex)
        {
            if (beltMid <= 0)
            {
                return null;
            }
            string cha = WornItem(beltMid, beltSid)?.WearingFile(classIndex);
            if (!string.IsNullOrEmpty(cha))
            {
                string file = RanUniformIndex.ResolveWearingFile(cha) ??
                              System.IO.Path.GetFileNameWithoutExtension(cha);
                if (RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + file) != null)
                {
                    return PieceRoot + "/" + file;
                }
            }
            if (beltPieceWarned.Add((beltMid << 16) | (beltSid & 0xffff)))
            {
                Debug.LogWarning(
                    $"[dress] WAISTBAND {beltMid}/{beltSid} -> no piece in the library " +
                    $"(wearing file '{cha ?? "none"}'); no wings are drawn. " +
                    $"\"WAISTBAND\" is in RanAssetPipeline clothingSlots - re-run the " +
                    $"pipeline and RAN Mobile > Build Character Piece Library.");
            }
            return null;
        }

        private static string VehiclePiecePath(int vehicleMid, int vehicleSid, int classIndex)
        {
            string cha = WornItem(vehicleMid, vehicleSid)?.WearingFile(classIndex);
            if (!string.IsNullOrEmpty(cha))
            {
                string file = RanUniformIndex.ResolveWearingFile(cha) ??
                              System.IO.Path.GetFileNameWithoutExtension(cha);
                if (RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + file) != null)
                {
                    return PieceRoot + "/" + file;
                }
            }
            if (vehiclePieceWarned.Add((vehicleMid << 16) | (vehicleSid & 0xffff)))
            {
                Debug.LogWarning(
                    $"[dress] VEHICLE {vehicleMid}/{vehicleSid} -> no piece in the library " +
                    $"(wearing file '{cha ?? "none"}'); the rider shows no board. Add " +
                    $"\"VEHICLE\" to RanAssetPipeline clothingSlots and re-run the piece export.");
            }
            return null;
        }

        /// <summary>True when a worn id names a real item (not the empty sentinels).</summary>
        public static bool HasItem(int mid)
        {
            // Mid 0 passes this test; only negatives, NoWeapon and EmptyId are rejected.
            return mid >= 0 && mid != EmptyId && mid != NoWeapon;
        }

        /// <summary>
        /// Maps the server hair colour through RanHairColor.Resolve using the gender and
        /// two-digit ordinal read off the hair piece's stem. Untagged pieces keep the raw value.
        /// </summary>
        private static int ResolveForPiece(Transform hairPiece, int hairColor)
        {
            RanPieceTag tag = hairPiece != null ? hairPiece.GetComponent<RanPieceTag>() : null;
            if (tag == null || string.IsNullOrEmpty(tag.Stem))
            {
                return hairColor;
            }
            // Gender is 0 when the stem starts with "Hair_m_" (case-sensitive), starts with "m_"
            // or ends with "_M" (either case); every other stem is 1.
            int gender = tag.Stem.StartsWith("Hair_m_") ||
                         tag.Stem.StartsWith("m_", StringComparison.OrdinalIgnoreCase) ||
                         tag.Stem.EndsWith("_M", StringComparison.OrdinalIgnoreCase)
                ? 0
                : 1;
            // The last two characters are the ordinal: "Hair_w_03" gives 3, "Hair_m_12" gives 12;
            // a stem whose tail does not parse gets 0.
            int ordinal = tag.Stem.Length >= 2 && int.TryParse(tag.Stem.Substring(tag.Stem.Length - 2), out int parsed)
                ? parsed
                : 0;
            return RanHairColor.Resolve(hairColor, gender, ordinal);
        }

        /// <summary>
        /// Applies the hair colour to the first piece named "Hair". Hair-ornament pieces
        /// are left at their authored colour. A piece whose cps has an effect spec gets
        /// that effect, coloured by the resolved hair colour; otherwise the tint goes in
        /// through a MaterialPropertyBlock and never instantiates a shared material.
        /// </summary>
        public static void ApplyHairColor(GameObject character, int hairColor)
        {
            if (character == null)
            {
                return;
            }

            // A character may carry more than one piece named "Hair"; the first one in the
            // hierarchy wins. The count and the renderers under the chosen piece are logged below.
            Transform hairPiece = null;
            int hairPieces = 0;
            // Includes the character root and walks in hierarchy order, so "first" means the
            // earliest Hair transform in that order.
            foreach (Transform bone in character.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name != "Hair")
                {
                    continue;
                }

                hairPieces++;
                if (hairPiece == null)
                {
                    hairPiece = bone;
                }
            }

            // Record the dye either way, also when no hair piece is present.
            RanUnityClient.World.CharEffects.RanHairDye.Set(character, ResolveForPiece(hairPiece, hairColor));
            if (hairPiece == null)
            {
                return;
            }

            var report = new StringBuilder();
            report.Append($"[hair] pieces named Hair: {hairPieces}; renderers under '{hairPiece.name}':");
            foreach (Renderer renderer in hairPiece.GetComponentsInChildren<Renderer>(true))
            {
                var skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                report.Append($" || {renderer.name}: mesh={(mesh != null ? mesh.name : "null")} sub={(mesh != null ? mesh.subMeshCount : 0)}");
                foreach (Material material in renderer.sharedMaterials)
                {
                    // HasProperty guards GetTexture, which would log an error on a shader without
                    // _BaseMap.
                    Texture texture = material != null && material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : null;
                    report.Append(" | mat=" + (material != null ? material.name : "null") +
                                  " shader=" + (material != null ? material.shader.name : "-") +
                                  " tex=" + (texture != null ? texture.name : "NONE"));
                }
            }
            RanPieceTag reportTag = hairPiece.GetComponent<RanPieceTag>();
            report.Append(" || tag: stem=" + (reportTag != null ? reportTag.Stem : "no tag") +
                          " cps=" + (reportTag != null ? reportTag.Cps : "-"));
            foreach (Renderer renderer in hairPiece.GetComponentsInChildren<Renderer>(true))
            {
                var skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                // Reading mesh.uv on a mesh without CPU access fails, so unreadable meshes are
                // only reported.
                if (mesh == null || !mesh.isReadable)
                {
                    report.Append(" || uv: unreadable");
                }
                else
                {
                    Vector2[] uv = mesh.uv;
                    report.Append($" || uv[{uv.Length}]:");
                    // At most the first four UVs are logged.
                    for (int i = 0; i < Mathf.Min(4, uv.Length); i++)
                    {
                        report.Append($" ({uv[i].x:F4},{uv[i].y:F4})");
                    }
                }
            }
            Debug.Log(report.ToString());

            // A piece whose cps resolves in the effect manifest gets its whole effect spec,
            // coloured by the resolved hair colour, instead of the plain tint below.
            {
                RanPieceTag hairTag = hairPiece.GetComponent<RanPieceTag>();
                var hairEffectPiece = hairTag != null
                    ? RanUnityClient.World.CharEffects.RanCharEffectManifest.PieceOf(hairTag.Cps)
                    : null;
                // The effect route returns before the property block, so an effect-driven hair
                // never gets the plain tint as well.
                if (hairEffectPiece != null && hairEffectPiece.Effects != null && hairEffectPiece.Effects.Length > 0)
                {
                    // The effect tint uses the piece-resolved colour; the plain tint below
                    // converts the raw hairColor.
                    Color pieceTint = RanHairColor.ToColor(ResolveForPiece(hairPiece, hairColor));
                    var hairEffectSet = new List<RanUnityClient.World.CharEffects.RanCharEffectManifest.Effect>(hairEffectPiece.Effects);
                    RanUnityClient.World.CharEffects.RanPieceEffect.Attach(hairPiece.gameObject, hairEffectPiece, hairEffectSet, 0, pieceTint, Color.black, true, false);
                    return;
                }
            }

            // An untinted colour keeps the authored material colour.
            bool noVendorColor = RanHairColor.IsUntinted(hairColor);

            // The block stays null for an untinted colour.
            MaterialPropertyBlock block = null;
            if (!noVendorColor)
            {
                Color tint = RanHairColor.ToColor(hairColor);
                block = new MaterialPropertyBlock();
                block.SetColor(BaseColorId, tint);
                block.SetColor(ColorId, tint);
            }

            // Applied to every renderer, including a block-less clear: a block that was
            // set earlier would otherwise stay.
            foreach (Renderer renderer in hairPiece.GetComponentsInChildren<Renderer>(true))
            {
                // Passing a null block clears any earlier per-renderer override, so re-dyeing to
                // an untinted colour restores the authored material colour.
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Resolves one (mid, sid) against the runtime item catalog, falling back from the
        /// exact sid to sid 1 and then sid 0. Null when the pair names no item.
        /// </summary>
        private static RanUnityClient.World.RanItemTable.Item WornItem(int mid, int sid)
        {
            if (mid < 0)
            {
                return null;
            }
            RanUnityClient.World.RanItemTable.Item item = null;
            // A negative sid skips the exact lookup and goes straight to sid 1, then sid 0.
            if (sid >= 0)
            {
                item = RanUnityClient.World.RanItemTable.Get(mid, sid);
            }
            return item ??
                   RanUnityClient.World.RanItemTable.Get(mid, 1) ??
                   RanUnityClient.World.RanItemTable.Get(mid, 0);
        }

        /// <summary>
        /// Logged path for a worn slot: the piece the item's own wearing file names for this
        /// class, the base piece when the item names no file this class can wear, or the
        /// supplied default piece for an empty slot.
        /// </summary>
        private static string WornPath(
            string slot, int itemMid, int itemSid, int classIndex, int sex, int baseSentinel, string fallbackAssetName)
        {
            // Only mid 0 or below counts as empty here.
            if (itemMid <= 0)
            {
                // An empty slot draws that class' base piece (the class-base sentinel),
                // or the sex fallback piece when there is none.
                string basePiece = RanUniformIndex.Resolve(baseSentinel, sex);
                Debug.Log($"[dress] {slot} empty -> base piece '{basePiece ?? fallbackAssetName}'" +
                          $"{(basePiece == null ? " (sex fallback)" : "")}");
                return PieceRoot + "/" + (basePiece ?? fallbackAssetName);
            }

            string ownPiece = null; // the wearing file the item names for this class
            var chaItem = WornItem(itemMid, itemSid);
            string wearingFile = chaItem?.WearingFile(classIndex);
            // A known item that names no model for THIS class draws the base piece; only an
            // unknown item id goes on to the fallback below.
            if (chaItem != null && string.IsNullOrEmpty(wearingFile))
            {
                string basePiece = RanUniformIndex.Resolve(baseSentinel, sex);
                Debug.Log($"[dress] {slot} {itemMid}/{itemSid} (class {classIndex}) names no wearing file for this class -> base piece '{basePiece ?? fallbackAssetName}'");
                return PieceRoot + "/" + (basePiece ?? fallbackAssetName);
            }

            // A wearing file the piece library files under ANOTHER slot is an upstream id
            // mix, not a missing model: refuse it and draw the base piece.
            if (!string.IsNullOrEmpty(wearingFile))
            {
                // A null slot means the library does not know the file, and the check is skipped.
                string pieceSlot = RanUniformIndex.SlotOfWearingFile(wearingFile);
                if (pieceSlot != null &&
                    !string.Equals(pieceSlot, slot, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError(
                        $"[dress] {slot} {itemMid}/{itemSid} (class {classIndex}) names " +
                        $"'{wearingFile}', which the piece library files under {pieceSlot}, " +
                        $"not {slot}. Refusing to wear it there and falling back to the base " +
                        $"piece - the id for this slot is wrong upstream, not the piece.");
                    string basePiece = RanUniformIndex.Resolve(baseSentinel, sex);
                    return PieceRoot + "/" + (basePiece ?? fallbackAssetName);
                }
            }

            if (!string.IsNullOrEmpty(wearingFile))
            {
                ownPiece = wearingFile;
                string filePiece = RanUniformIndex.ResolveWearingFile(wearingFile) ??
                                   System.IO.Path.GetFileNameWithoutExtension(wearingFile);
                // A file that resolves but has no built piece keeps ownPiece set, so the final log
                // can say the item's own model is missing.
                if (RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + filePiece) != null)
                {
                    Debug.Log($"[dress] {slot} {itemMid}/{itemSid} (class {classIndex}) -> {filePiece} (from {wearingFile})");
                    return PieceRoot + "/" + filePiece;
                }
            }

            // The fallback is resolved from the item mid; a null result drops to the sex fallback
            // name.
            string fallback = RanUniformIndex.Resolve(itemMid, 1);
            Debug.Log($"[dress] {slot} {itemMid} (class {classIndex}) -> " +
                      (fallback ?? fallbackAssetName + " (sex fallback)") +
                      (ownPiece != null ? $"; its own '{ownPiece}' is not in the piece library" : "; the item names no wearing file"));
            return PieceRoot + "/" + (fallback ?? fallbackAssetName);
        }

        /// <summary>
        /// Logged path for a weapon: the item's own wearing-file piece for the wielder's
        /// class, else the mid/class weapon map.
        /// </summary>
        private static string WeaponPath(int weaponMid, int weaponSid, int classIndex, string sexTag)
        {
            if (!HasItem(weaponMid))
            {
                return null;
            }

            // The item's own wearing file first; a file whose piece was not shipped falls
            // back to the mapped weapon model.
            string wanted;
            // wanted is non-null only when the item names a file whose piece is not in the
            // library.
            string asset = WearingFilePiece(weaponMid, weaponSid, classIndex, out wanted);
            if (asset != null)
            {
                return asset;
            }
            if (wanted != null)
            {
                Debug.Log($"[dress] weapon {weaponMid} wants piece '{wanted}', " +
                          $"which is not in the piece library - falling back to the class model.");
            }

            // A false result leaves the hand empty; WeaponPath then returns null.
            if (!ResolveWeaponAsset(classIndex, weaponMid, sexTag, out var assetName))
            {
                return null;
            }
            return PieceRoot + "/" + assetName;
        }

        /// <summary>
        /// The piece the item's wearing file names for the class, or null. When the file
        /// resolves but its piece is not in the library, <paramref name="wanted"/> names it.
        /// </summary>
        private static string WearingFilePiece(int weaponMid, int weaponSid, int classIndex, out string wanted)
        {
            wanted = null;
            string cha = WornItem(weaponMid, weaponSid)?.WearingFile(classIndex);
            if (string.IsNullOrEmpty(cha))
            {
                return null;
            }
            string file = RanUniformIndex.ResolveWearingFile(cha) ??
                          System.IO.Path.GetFileNameWithoutExtension(cha);
            if (RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + file) != null)
            {
                return PieceRoot + "/" + file;
            }
            // The file resolved but its model was never shipped (no piece in the library).
            wanted = $"{file} ({cha})";
            return null;
        }

        /// <summary>
        /// A left-hand item's piece: the wearing file the item table names, resolved through
        /// RanUniformIndex.ResolveWearingFile exactly as the weapon path does. Null when the
        /// item is unknown or its model was not shipped (the hand stays empty).
        /// </summary>
        private static string HeldItemPath(int itemMid, int itemSid, int classIndex)
        {
            // Unlike WeaponPath, mid 0 is rejected here, so an empty left hand never resolves to a
            // model.
            if (itemMid <= 0 || !HasItem(itemMid))
            {
                return null;
            }
            string cha = WornItem(itemMid, itemSid)?.WearingFile(classIndex);
            if (string.IsNullOrEmpty(cha))
            {
                return null;
            }
            string file = RanUniformIndex.ResolveWearingFile(cha) ??
                          System.IO.Path.GetFileNameWithoutExtension(cha);
            if (RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + file) == null)
            {
                Debug.LogWarning($"[dress] item {itemMid}/{itemSid} names '{cha}', which the " +
                                 $"piece library has not built - the hand stays empty.");
                return null;
            }
            return PieceRoot + "/" + file;
        }

        /// <summary>
        /// The second model of a weapon: the item's extra wearing file (WearingFileEx), with
        /// the same per-class piece resolution as the main model. Null when the item has no
        /// extra file or its model was not shipped.
        /// </summary>
        private static string OffHandWeaponPath(int weaponMid, int weaponSid, int classIndex)
        {
            if (!HasItem(weaponMid))
            {
                return null;
            }
            string cha = WornItem(weaponMid, weaponSid)?.WearingFileEx(classIndex);
            if (string.IsNullOrEmpty(cha))
            {
                return null;
            }
            string file = RanUniformIndex.ResolveWearingFile(cha) ??
                          System.IO.Path.GetFileNameWithoutExtension(cha);
            if (RanUnityClient.World.RanMapBundles.Load<ScriptableObject>(PieceRoot + "/" + file) != null)
            {
                return PieceRoot + "/" + file;
            }
            Debug.Log($"[dress] weapon {weaponMid} wants off-hand piece '{file}' ({cha}), " +
                      $"which is not in the piece library - re-run RanAssetPipeline and " +
                      $"rebuild the piece library. Wielding the right hand only.");
            return null;
        }

        private static bool ResolveWeaponAsset(int classIndex, int weaponMid, string sexTag, out string assetName)
        {
            // The mid map first, then the class map, then the class's starter weapon.
            {
                // Order is mid map, then class map, then starter weapon; the mid map wins even for
                // a class with a class-map entry.
                if (HasItem(weaponMid) && WeaponAssetByMid.TryGetValue(weaponMid, out var wearing))
                {
                    // Any sexTag other than "m" takes the female asset.
                    assetName = sexTag == "m" ? wearing.Item1 : wearing.Item2;
                    return true;
                }
            }

            if (!HasItem(weaponMid))
            {
                assetName = null;
                return false;
            }

            // Class indexes 0 to 3 and 6 to 9 have an entry; others fall through to the starter
            // weapon.
            if (ClassWeaponAsset.TryGetValue(classIndex, out assetName))
            {
                return true;
            }

            int starterMid = RanUniformIndex.StarterWeaponMid(classIndex);
            // Skipped when the starter is the worn weapon, whose mid-map entry was already checked
            // above.
            if (starterMid > 0 && starterMid != weaponMid)
            {
                if (WeaponAssetByMid.TryGetValue(starterMid, out var starterWearing))
                {
                    assetName = sexTag == "m" ? starterWearing.Item1 : starterWearing.Item2;
                    return true;
                }
                // A starter weapon outside the mid map wears its own wearing-file piece.
                string starterWanted;
                // The starter is looked up at sid 1.
                string starterAsset = WearingFilePiece(starterMid, 1, classIndex, out starterWanted);
                if (starterAsset != null)
                {
                    // WearingFilePiece returns a full path, and WeaponPath prefixes PieceRoot
                    // again, so the prefix and its slash are cut:
                    // "CharacterModels/Golden/Pieces/Foo" becomes "Foo".
                    assetName = starterAsset.Substring(PieceRoot.Length + 1);
                    return true;
                }
                if (starterWanted != null)
                {
                    Debug.Log($"[dress] class {classIndex} starter weapon {starterMid} " +
                              $"wants piece '{starterWanted}', which is not in the " +
                              $"piece library - nothing in hand.");
                }
            }

            assetName = null;
            return false;
        }

        private static void AttachPiece(Transform skinnedDestination,
            Dictionary<string, Transform> skeleton, string resourcePath, string label)
        {
            GoldenPieceAsset asset = RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(resourcePath);
            if (asset == null)
            {
                Debug.LogWarning($"[CharacterAssembler] Missing piece asset: {resourcePath}");
                return;
            }

            // A rigid piece is parented to its anchor bone and a skinned one to the pieces root;
            // the pieces root also serves as the parent for a rigid piece without an anchor.
            if (asset.IsRigid)
            {
                // The pieces root is passed so a piece with no anchor bone still has a parent.
                AttachRigidPiece(skeleton, asset, label, skinnedDestination);
            }
            else
            {
                AttachSkinnedPiece(skinnedDestination, skeleton, asset, label);
            }

            // A piece may have a second half shipped as "<path>_attach".
            AttachMovingHalf(skinnedDestination, skeleton, resourcePath, label);
        }

        /// <summary>
        /// Forced-skinned variant of <see cref="AttachPiece"/> for the character's base skin pieces,
        /// which rely on bone-weighted skinning. Loads the asset and delegates to the skinned attach.
        /// </summary>
        private static void AttachSkinnedPiece(Transform destination,
            Dictionary<string, Transform> skeleton, string resourcePath, string label)
        {
            GoldenPieceAsset asset = RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(resourcePath);
            if (asset == null)
            {
                Debug.LogWarning($"[CharacterAssembler] Missing piece asset: {resourcePath}");
                return;
            }

            AttachSkinnedPiece(destination, skeleton, asset, label);
        }

        /// <summary>
        /// Attaches the "<path>_attach" half of a piece when the library has one. Weapon,
        /// headgear and vehicle halves keep the piece's label; others get "&lt;label&gt;Moving".
        /// </summary>
        private static void AttachMovingHalf(Transform piecesRoot, Dictionary<string, Transform> skeleton,
            string resourcePath, string label)
        {
            // An "_attach" path never looks for an "_attach_attach" half, which bounds the
            // AttachPiece and AttachMovingHalf recursion to one level.
            if (resourcePath.EndsWith("_attach", StringComparison.Ordinal))
            {
                return;
            }
            string halfPath = resourcePath + "_attach";
            if (RanUnityClient.World.RanMapBundles.Load<GoldenPieceAsset>(halfPath) == null)
            {
                return;
            }
            Debug.Log($"[dress] {label} has a moving half -> {halfPath}");
            // Keeping the label matters because rigid attach gives a weapon carry driver only to
            // pieces labelled "Weapon".
            bool twoJoints = label == "Weapon" || label == "Headgear" || label == "Vehicle";
            AttachPiece(piecesRoot, skeleton, halfPath, twoJoints ? label : $"{label}Moving");
        }

        private static void AttachSkinnedPiece(Transform destination,
            Dictionary<string, Transform> skeleton, GoldenPieceAsset asset, string label)
        {
            // The path overload feeds body, face, style hair and extra pieces here, so a rigid
            // asset in those slots is skipped with a warning rather than rooted to a bone.
            if (asset.IsRigid)
            {
                Debug.LogWarning($"[CharacterAssembler] {label} is a rigid piece asset but was requested as skinned; skipping.");
                return;
            }

            // No empty "label" object is created for an asset without sub-meshes.
            if (asset.SubMeshes == null || asset.SubMeshes.Length == 0)
            {
                Debug.LogWarning($"[CharacterAssembler] {label} has no sub-meshes; skipping.");
                return;
            }

            var piece = new GameObject(label);
            piece.transform.SetParent(destination, false);
            TagPiece(piece, asset, label, false);

            for (int index = 0; index < asset.SubMeshes.Length; index++)
            {
                GoldenPieceAsset.SubMesh subMesh = asset.SubMeshes[index];
                var renderObject = new GameObject($"{label}_{index}");
                renderObject.transform.SetParent(piece.transform, false);

                var renderer = renderObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = subMesh.Mesh;
                renderer.sharedMaterials = subMesh.Materials;
                // The bone array keeps the asset's order, which must match the mesh's bind poses;
                // an unresolved name leaves a null entry in its slot instead of shifting the rest.
                renderer.bones = subMesh.BoneNames
                    .Select(boneName => ResolveBoneOrWarn(skeleton, boneName, $"{label}[{index}]"))
                    .ToArray();
                // With no resolvable root bone, the piece's own parent is used.
                renderer.rootBone = ResolveBoneOrWarn(skeleton, subMesh.RootBoneName, $"{label}[{index}]") ?? destination;
                // Bounds follow the animated bones, so a piece whose bind-pose bounds leave the
                // view is not culled.
                renderer.updateWhenOffscreen = true;
            }
        }

        private static void AttachRigidPiece(
            Dictionary<string, Transform> skeleton, GoldenPieceAsset asset, string label, Transform characterRoot = null)
        {
            if (!asset.IsRigid)
            {
                Debug.LogWarning($"[CharacterAssembler] {label} is a skinned piece asset but was requested as rigid; skipping.");
                return;
            }

            if (asset.SubMeshes == null || asset.SubMeshes.Length == 0)
            {
                Debug.LogWarning($"[CharacterAssembler] {label} has no sub-meshes; skipping.");
                return;
            }

            Transform attachBone;
            if (string.IsNullOrEmpty(asset.AnchorBoneName))
            {
                // No anchor bone: the piece hangs under the supplied root with its own local transform.
                attachBone = characterRoot;
                if (attachBone == null)
                {
                    Debug.LogWarning(
                        $"[CharacterAssembler] {label}: ชิ้นไร้ anchor แต่ไม่มีรากตัวละครให้เกาะ; ข้าม");
                    return;
                }
            }
            else if (!skeleton.TryGetValue(asset.AnchorBoneName, out attachBone))
            {
                Debug.LogWarning($"[CharacterAssembler] {label} anchor bone '{asset.AnchorBoneName}' not found on skeleton; skipping.");
                return;
            }

            // Child of the bone with the asset's local TRS.
            var piece = new GameObject(label);
            piece.transform.SetParent(attachBone, false);
            TagPiece(piece, asset, label, true);

            // Grip TRS is set after parenting with worldPositionStays false, so these values are
            // relative to the anchor bone.
            piece.transform.localPosition = asset.AnchorLocalPosition;
            piece.transform.localRotation = asset.AnchorLocalRotation;
            piece.transform.localScale = asset.AnchorLocalScale;
            if (RigidPieceRotationOverrides.TryGetValue(asset.name, out Vector3 rotationOverride))
            {
                // The override composes on the right, so it rotates in the piece's own frame after
                // the anchor rotation.
                piece.transform.localRotation *= Quaternion.Euler(rotationOverride);
            }

            // A weapon with a stow bone gets a RanWeaponCarry driver that moves it between its
            // grip (this piece's TRS) and the stow transform. Only weapons carry the driver.
            if (label == "Weapon" && !string.IsNullOrEmpty(asset.StowBoneName)
                && skeleton.TryGetValue(asset.StowBoneName, out Transform stowBone))
            {
                RanWeaponCarry carry = piece.AddComponent<RanWeaponCarry>();
                // Without a stow transform, the stow pose reuses the grip's local TRS, now
                // relative to the stow bone.
                Vector3 stowPosition = asset.HasStowTransform ? asset.StowLocalPosition : piece.transform.localPosition;
                Quaternion stowRotation = asset.HasStowTransform ? asset.StowLocalRotation : piece.transform.localRotation;
                Vector3 stowScale = asset.HasStowTransform ? asset.StowLocalScale : piece.transform.localScale;
                // The stow transform gets the same rotation override as the grip.
                if (asset.HasStowTransform && RigidPieceRotationOverrides.TryGetValue(asset.name, out Vector3 stowOverride))
                {
                    stowRotation *= Quaternion.Euler(stowOverride);
                }
                // The grip values are read back from the piece after the override, so the driver
                // starts from the pose already applied.
                carry.Configure(attachBone, stowBone, piece.transform.localPosition, piece.transform.localRotation, piece.transform.localScale,
                                stowPosition, stowRotation, stowScale);
            }
            else if (!string.IsNullOrEmpty(asset.StowBoneName))
            {
                Debug.LogWarning($"[CharacterAssembler] {label}: stow bone '{asset.StowBoneName}' is not on this skeleton; the weapon stays in hand.");
            }

            // A prebuilt rig shape replaces the plain sub-mesh objects.
            GameObject rigShape = RanUnityClient.World.RanMapBundles.Load<GameObject>("CharacterModels/Golden/AttachRigs/" + asset.name);
            if (rigShape != null)
            {
                GameObject instance = UnityEngine.Object.Instantiate(rigShape, piece.transform, false);

                // Sub-meshes with a cps get their own tags; the body tag drops its cps.
                if (asset.SubMeshes.Any(s => !string.IsNullOrEmpty(s.Cps)))
                {
                    RanPieceTag rigTag = piece.GetComponent<RanPieceTag>();
                    if (rigTag != null)
                    {
                        rigTag.Cps = null;
                    }
                    // Tags already in the shape are relabelled; otherwise one tag per cps renderer.
                    var shapeTags = instance.GetComponentsInChildren<RanPieceTag>(true);
                    // Tags already in the shape win: all are relabelled and none are added.
                    if (shapeTags.Length > 0)
                    {
                        for (int t = 0; t < shapeTags.Length; t++)
                        {
                            shapeTags[t].Label = $"{label}_{t}";
                            shapeTags[t].Stem = asset.name;
                            shapeTags[t].Rigid = true;
                        }
                        return;
                    }
                    var shapeRenderers = instance.GetComponentsInChildren<Renderer>(true);
                    // Renderers and sub-meshes are paired by index, up to the shorter of the two
                    // lists.
                    for (int s = 0; s < shapeRenderers.Length && s < asset.SubMeshes.Length; s++)
                    {
                        if (!string.IsNullOrEmpty(asset.SubMeshes[s].Cps))
                        {
                            RanPieceTag tag = shapeRenderers[s].gameObject.AddComponent<RanPieceTag>();
                            tag.Label = $"{label}_{s}";
                            tag.Stem = asset.name;
                            tag.Rigid = true;
                            tag.Cps = asset.SubMeshes[s].Cps;
                        }
                    }
                }
                return;
            }

            // Without a rig shape, one MeshFilter/MeshRenderer per sub-mesh; sub-meshes with a
            // cps get their own tags and the body tag drops its cps.
            bool tagShapes = false;
            // One sub-mesh with a cps is enough to move cps tagging from the body to the
            // sub-meshes.
            for (int i = 0; i < asset.SubMeshes.Length; i++)
            {
                if (!string.IsNullOrEmpty(asset.SubMeshes[i].Cps))
                {
                    tagShapes = true;
                    break;
                }
            }
            if (tagShapes)
            {
                RanPieceTag bodyTag = piece.GetComponent<RanPieceTag>();
                if (bodyTag != null)
                {
                    bodyTag.Cps = null;
                }
            }
            for (int index = 0; index < asset.SubMeshes.Length; index++)
            {
                GoldenPieceAsset.SubMesh subMesh = asset.SubMeshes[index];
                var renderObject = new GameObject($"{label}_{index}");
                renderObject.transform.SetParent(piece.transform, false);

                var meshFilter = renderObject.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = subMesh.Mesh;

                var meshRenderer = renderObject.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = subMesh.Materials;

                // Sub-meshes without a cps get no tag of their own.
                if (tagShapes && !string.IsNullOrEmpty(subMesh.Cps))
                {
                    RanPieceTag shapeTag = renderObject.AddComponent<RanPieceTag>();
                    shapeTag.Label = label;
                    shapeTag.Stem = asset.name;
                    shapeTag.Rigid = true;
                    shapeTag.Cps = subMesh.Cps;
                }
            }
        }

        /// <summary>
        /// Tags a piece with its label, stem and cps. Hair stems "Hair_&lt;g&gt;_&lt;NN&gt;" get the
        /// cps "&lt;g&gt;_hair&lt;NN&gt;.cps" (prefixed "ep9_" when the effect manifest has that
        /// spec for a low enough ordinal); other stems take RanUniformIndex.WearingFileOfPiece.
        /// </summary>
        private static void TagPiece(GameObject piece, GoldenPieceAsset asset, string label, bool rigid)
        {
            var tag = piece.AddComponent<RanPieceTag>();
            tag.Label = label;
            tag.Stem = asset != null ? asset.name : null;
            tag.Rigid = rigid;
            // Exactly two digits are required: "Hair_m_7" or "Hair_m_123" fall through to
            // WearingFileOfPiece.
            Match hairMatch = !string.IsNullOrEmpty(tag.Stem)
                ? Regex.Match(tag.Stem, "^Hair_([mw])_([0-9][0-9])$")
                : Match.Empty;
            // "Hair_w_03" gives "w_hair03.cps".
            tag.Cps = hairMatch.Success
                ? $"{hairMatch.Groups[1].Value}_hair{hairMatch.Groups[2].Value}.cps"
                : RanUniformIndex.WearingFileOfPiece(tag.Stem);
            if (hairMatch.Success)
            {
                int hairOrdinal = int.Parse(hairMatch.Groups[2].Value);
                bool male = hairMatch.Groups[1].Value == "m";
                // Male ordinals up to 5 and female ordinals up to 4 take the "ep9_" spec, and only
                // when the manifest has it: "w_hair03.cps" becomes "ep9_w_hair03.cps".
                if (hairOrdinal <= (male ? 5 : 4) &&
                    RanUnityClient.World.CharEffects.RanCharEffectManifest.PieceOf("ep9_" + tag.Cps) != null)
                {
                    tag.Cps = "ep9_" + tag.Cps;
                }
            }
        }

        /// <summary>
        /// Destroys the object immediately, in and out of play mode.
        /// </summary>
        private static void DestroyNow(UnityEngine.Object victim)
        {
            // Unity's null test also catches an object already destroyed.
            if (victim == null)
            {
                return;
            }
            // Immediate rather than deferred, so the caller's next hierarchy query no longer sees
            // the object.
            UnityEngine.Object.DestroyImmediate(victim);
        }

        private static Transform ResolveBoneOrWarn(
            Dictionary<string, Transform> skeleton, string boneName, string label)
        {
            // An empty or null bone name is logged and yields null like an unknown one.
            if (!string.IsNullOrEmpty(boneName) && skeleton.TryGetValue(boneName, out Transform bone))
            {
                return bone;
            }

            Debug.LogWarning($"[CharacterAssembler] {label}: bone '{boneName}' not found on skeleton.");
            return null;
        }
    }
}
