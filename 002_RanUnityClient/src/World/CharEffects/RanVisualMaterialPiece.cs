/*
 * Binds named trace points on a character piece to live world positions, and drives the per-frame
 * shader inputs for pieces whose materials are .vm effect definitions. RanTracePoint.Build makes
 * one point per manifest trace; Create anchors each one rigidly to the piece transform, to the
 * bone weights of the nearest skinned vertex, or to the nearest bind bone, and Evaluate recomputes
 * its world position and normal whenever it is called. RanVisualMaterialPiece.Attach replaces any
 * earlier instance on the object, builds one material per ported manifest entry, puts it into the
 * matching renderer slots and runs Tick once. Update then calls Tick every frame, and OnDestroy
 * frees the materials Attach created.
 */
using System.Collections.Generic;
using RanUnityClient;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    // Bound world point (TRACE point-light position).
    public sealed class RanTracePoint
    {
        public readonly string Name;
        /// <summary>
        /// When set, the point is rigid: Evaluate transforms localPos and localNor by this
        /// transform and never reads the skin fields.
        /// </summary>
        private readonly Transform rigid;
        private readonly Vector3 localPos;
        private readonly Vector3 localNor;
        /// <summary>
        /// Skinned mode: the bone array and bind poses are read once in the constructor, and
        /// Evaluate indexes both with the bone indices stored in weight.
        /// </summary>
        private readonly SkinnedMeshRenderer skin;
        private readonly Transform[] bones;
        private readonly Matrix4x4[] bindposes;
        private readonly BoneWeight weight;
        private readonly bool valid;

        public bool IsValid { get { return valid; } }

        /// <summary>
        /// Rigid constructor; the point is valid only when the anchor transform is non-null.
        /// </summary>
        private RanTracePoint(string name, Transform rigid, Vector3 pos, Vector3 nor)
        {
            Name = name; this.rigid = rigid; localPos = pos; localNor = nor; valid = rigid != null;
        }

        /// <summary>
        /// Skinned constructor; skin.sharedMesh is dereferenced directly, and the callers pass only
        /// skins whose sharedMesh was non-null when they were chosen.
        /// </summary>
        private RanTracePoint(string name, SkinnedMeshRenderer skin, Vector3 pos, Vector3 nor, BoneWeight w)
        {
            Name = name;
            this.skin = skin;
            bones = skin.bones;
            bindposes = skin.sharedMesh.bindposes;
            localPos = pos; localNor = nor; weight = w;
            valid = bones != null && bindposes != null;
        }

        // Authored traces are in model SPACE; render nodes live in MAX world
        // space (axis-swapped). Pieces are parented under the root, so a trace
        // point rides with it and only rotates / translates.
        public static RanTracePoint Create(GameObject piece, RanCharEffectManifest.Trace trace)
        {
            // A null return makes Build leave this trace out of its dictionary.
            if (piece == null || trace == null) return null;

            // Position and normal are both converted out of authored space before any comparison
            // against mesh or bind-pose data.
            Vector3 authored = RanAuthoredSpace.Point(trace.Pos);
            Vector3 authoredNor = RanAuthoredSpace.Direction(trace.Nor);

            var skins = piece.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // No skinned mesh under the piece (inactive children included), or a trace marked
            // Static, gives a rigid point on the piece root.
            if (skins.Length == 0 || trace.Static)
                return new RanTracePoint(trace.Name, piece.transform, authored, authoredNor);

            Vector3 pos = authored;
            Vector3 nor = authoredNor;
            SkinnedMeshRenderer bestSkin = null;
            int bestVertex = -1;
            float bestDist = float.MaxValue;
            // bestPos and bestNor keep the authored values: the nearest vertex only supplies bone
            // weights, and the point itself stays where it was authored.
            Vector3 bestPos = pos;
            Vector3 bestNor = nor;

            // Nearest-vertex search by squared distance in mesh space across every readable skin;
            // unreadable meshes are skipped, and the strict comparison keeps the first vertex
            // found on a tie.
            foreach (var skin in skins)
            {
                Mesh shared = skin.sharedMesh;
                if (shared == null || !shared.isReadable) continue;
                Vector3[] vertices = shared.vertices;
                for (int i = 0; i < vertices.Length; i++)
                {
                    float d = (vertices[i] - pos).sqrMagnitude;
                    if (d >= bestDist) continue;
                    bestDist = d; bestSkin = skin; bestVertex = i;
                }
            }

            // Reached only when no readable skinned mesh contributed a single vertex.
            if (bestSkin == null || bestVertex < 0)
            {
                // Pure rigid pieces (face/hair/parts/tail) ride as children of
                // SKL bones, so authored SKL coordinates do not match the mesh.
                // Animated-rig pieces instead share the character rig, so their
                // SKL-relative traces are meant for whichever bone is nearest.
                if (!RanTracePoint.IsRigidPiece(piece) || RanTracePoint.IsAnimatedRig(piece))
                {
                    RanTracePoint fallback;
                    // When no bone can be found, or the bound point is invalid, control falls
                    // through to the rigid binding below.
                    if (BindToNearestBone(trace.Name, skins, authored, authoredNor, out fallback))
                        return fallback;
                }
                // Last resort: rigid anchor on the piece root with the authored position and
                // normal.
                return new RanTracePoint(trace.Name, piece.transform, authored, authoredNor);
            }

            // Bind the TRACE point to the nearest vertex's bone weights:
            // evaluate the original skin position through the bind poses, then
            // apply the bones' CURRENT world transforms every frame.
            BoneWeight[] weights = bestSkin.sharedMesh.boneWeights;
            // Missing or too short weight data falls back to full weight on bone 0.
            BoneWeight w = weights != null && bestVertex < weights.Length
                ? weights[bestVertex]
                : new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            // Evaluate pushes this position through bone.localToWorld times bindpose, so the
            // authored point is treated as being in the mesh's bind space.
            return new RanTracePoint(trace.Name, bestSkin, bestPos, bestNor, w);
        }

        /// <summary>
        /// True only when both an Animation and a SkinnedMeshRenderer exist somewhere under the
        /// piece, inactive children included.
        /// </summary>
        public static bool IsAnimatedRig(GameObject piece)
        {
            return piece != null
                && piece.GetComponentInChildren<Animation>(true) != null
                && piece.GetComponentInChildren<SkinnedMeshRenderer>(true) != null;
        }

        /// <summary>
        /// Reads RanPieceTag from the piece or any ancestor; false when no tag is found.
        /// </summary>
        public static bool IsRigidPiece(GameObject piece)
        {
            if (piece == null) return false;
            var tag = piece.GetComponentInParent<CharacterCreation.RanPieceTag>();
            return tag != null && tag.Rigid;
        }

        /// <summary>
        /// Picks the bind bone whose bind-space origin lies closest to authoredPos; it returns
        /// false only when no skin has usable bind poses and none has a rootBone.
        /// </summary>
        public static bool NearestBindBone(SkinnedMeshRenderer[] skins, Vector3 authoredPos,
                                           out SkinnedMeshRenderer skin, out int bone, out bool noBindposes)
        {
            skin = null;
            bone = -1;
            noBindposes = false;
            float bestDist = float.MaxValue;
            SkinnedMeshRenderer fallbackRoot = null;
            foreach (var s in skins)
            {
                if (s == null || s.sharedMesh == null) continue;
                Transform[] bones = s.bones;
                Matrix4x4[] poses = null;
                // Any exception while reading bindposes is treated the same as having none.
                try { poses = s.sharedMesh.bindposes; } catch { poses = null; }
                if (bones == null || poses == null || poses.Length == 0)
                {
                    // No traceable skeleton (e.g. the P3N limb bundle). Pose it
                    // off its own rootBone instead of failing, or every effect
                    // anchored into a limb silently misses.
                    if (fallbackRoot == null && s.rootBone != null) fallbackRoot = s;
                    continue;
                }
                // Using the smaller count keeps mismatched bone and bind-pose arrays from indexing
                // out of range.
                int count = Mathf.Min(bones.Length, poses.Length);
                for (int i = 0; i < count; i++)
                {
                    if (bones[i] == null) continue;
                    // The inverse bind pose maps the bone's origin into mesh space; a bind pose
                    // that translates by (0,-1,0) gives an origin of (0,1,0).
                    Vector3 boneOrigin = poses[i].inverse.MultiplyPoint3x4(Vector3.zero);
                    float d = (boneOrigin - authoredPos).sqrMagnitude;
                    if (d >= bestDist) continue;
                    bestDist = d; skin = s; bone = i;
                }
            }
            if (skin != null) return true;
            // noBindposes tells BindToNearestBone to pose the point off the chosen skin's
            // rootBone.
            if (fallbackRoot != null) { skin = fallbackRoot; noBindposes = true; return true; }
            return false;
        }

        private static bool BindToNearestBone(string name, SkinnedMeshRenderer[] skins,
                                              Vector3 pos, Vector3 nor, out RanTracePoint result)
        {
            result = null;
            SkinnedMeshRenderer bestSkin;
            int bestBone;
            bool noBindposes;
            if (!NearestBindBone(skins, pos, out bestSkin, out bestBone, out noBindposes))
                return false;
            if (noBindposes)
            {
                // Rigid point at the root bone's origin with an up normal; the authored position
                // and normal are dropped here.
                result = new RanTracePoint(name, bestSkin.rootBone, Vector3.zero, Vector3.up);
            }
            else
            {
                // Bind indices come from the same bone array returned above, so
                // they are interchangeable with the BoneWeight path in Evaluate.
                result = new RanTracePoint(name, bestSkin, pos, nor,
                    new BoneWeight { boneIndex0 = bestBone, weight0 = 1f });
            }
            // A false result sends Create on to the rigid piece-root binding.
            return result.IsValid;
        }

        // Current world position (and normal) of the point.
        public bool Evaluate(out Vector3 pos, out Vector3 nor)
        {
            // Rigid points take this branch first, so their skin fields are never touched.
            if (rigid != null)
            {
                pos = rigid.TransformPoint(localPos);
                nor = rigid.TransformDirection(localNor).normalized;
                return true;
            }
            if (!valid || skin == null || bones == null || bindposes == null)
            {
                // Invalid skinned points report the world origin with an up normal and return
                // false.
                pos = Vector3.zero; nor = Vector3.up; return false;
            }

            pos = Vector3.zero;
            nor = Vector3.zero;
            // Linear blend skinning of one point: with weights 0.75 and 0.25, pos = 0.75 × the
            // bone-0 result + 0.25 × the bone-1 result.
            Accumulate(weight.boneIndex0, weight.weight0, ref pos, ref nor);
            Accumulate(weight.boneIndex1, weight.weight1, ref pos, ref nor);
            Accumulate(weight.boneIndex2, weight.weight2, ref pos, ref nor);
            Accumulate(weight.boneIndex3, weight.weight3, ref pos, ref nor);

            // A near-zero summed normal, for example when every influence was skipped, falls back
            // to up instead of being normalised.
            if (nor.sqrMagnitude < 1e-8f) nor = Vector3.up;
            else nor.Normalize();
            return true;
        }

        private void Accumulate(int bone, float w, ref Vector3 pos, ref Vector3 nor)
        {
            // Unused BoneWeight slots carry weight 0 and are skipped, as are indices outside
            // either array.
            if (w <= 0f || bone < 0 || bone >= bones.Length || bone >= bindposes.Length)
                return;
            Transform t = bones[bone];
            if (t == null) return;
            // The bind pose takes the bind-space point into bone-local space, and the bone's
            // current localToWorld takes it on into world space.
            Matrix4x4 m = t.localToWorldMatrix * bindposes[bone];
            pos += m.MultiplyPoint3x4(localPos) * w;
            nor += m.MultiplyVector(localNor) * w;
        }

        /// <summary>
        /// Keys are case-insensitive, so two manifest traces that differ only in case leave only
        /// the later one.
        /// </summary>
        public static Dictionary<string, RanTracePoint> Build(GameObject piece, RanCharEffectManifest.Piece entry)
        {
            var result = new Dictionary<string, RanTracePoint>(System.StringComparer.OrdinalIgnoreCase);
            // A null entry or trace map yields an empty dictionary, never null.
            if (entry?.Traces == null) return result;
            foreach (var kv in entry.Traces)
            {
                var point = Create(piece, kv.Value);
                if (point != null) result[kv.Key] = point;
            }
            return result;
        }

        public static RanTracePoint Find(Dictionary<string, RanTracePoint> traces, string name)
        {
            if (traces == null || string.IsNullOrEmpty(name)) return null;
            RanTracePoint p;
            if (traces.TryGetValue(name, out p)) return p;

            // This runtime-generated piece rig omits unused secondary traces.
            // Fall back to the closest primary trace rather than suppressing
            // the script's point light.
            if (name.Equals("ENERGY02", System.StringComparison.OrdinalIgnoreCase)
                && traces.TryGetValue("ENERGY01", out p))
                return p;
            // The same alias applies to IMAGE02, which resolves to IMAGE01 when only that trace
            // exists.
            if (name.Equals("IMAGE02", System.StringComparison.OrdinalIgnoreCase)
                && traces.TryGetValue("IMAGE01", out p))
                return p;
            // Null when neither the exact name nor an alias is present.
            return null;
        }
    }

    // What the original ShaderControl does with a piece that uses a .vm effect
    // file as a material: keep the material's own OriginalDiffuse texture and
    // recolour it through the *effect's* glow/flow behaviour and vector params
    // (the effect colour is NOT what draws — e.g. ememberr has no Glow file at
    // all yet still shimmers in purple).
    public sealed class RanVisualMaterialPiece : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once per type and shared by every instance.
        /// </summary>
        private static readonly int Tex0Id = Shader.PropertyToID("_Tex0");
        private static readonly int Tex1Id = Shader.PropertyToID("_Tex1");
        private static readonly int Tex2Id = Shader.PropertyToID("_Tex2");
        private static readonly int Tex3Id = Shader.PropertyToID("_Tex3");
        private static readonly int Tex4Id = Shader.PropertyToID("_Tex4");
        private static readonly int Cube0Id = Shader.PropertyToID("_Cube0");
        private static readonly int ShininessId = Shader.PropertyToID("_ShininessTex");
        private static readonly int LevelFlowTexId = Shader.PropertyToID("_LevelFlowTex");
        private static readonly int ProgramId = Shader.PropertyToID("_Program");
        private static readonly int PassId = Shader.PropertyToID("_Pass");
        /// <summary>
        /// Tick fills these four slots in order from the entry's vector expressions, writing zero
        /// to any slot past the end of the list.
        /// </summary>
        private static readonly int[] VecIds =
        {
            Shader.PropertyToID("_Vec0"), Shader.PropertyToID("_Vec1"),
            Shader.PropertyToID("_Vec2"), Shader.PropertyToID("_Vec3"),
        };
        private static readonly int LightLevelId = Shader.PropertyToID("_LightLevel");
        private static readonly int LevelFlowColorId = Shader.PropertyToID("_LevelFlowColor");
        private static readonly int UserColor1Id = Shader.PropertyToID("_UserColor1");
        private static readonly int UserColor2Id = Shader.PropertyToID("_UserColor2");
        private static readonly int FAlphaId = Shader.PropertyToID("_FAlpha");
        private static readonly int AlphaRefId = Shader.PropertyToID("_AlphaRef");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int CullId = Shader.PropertyToID("_Cull");

        /// <summary>
        /// Cached across instances; a failed Shader.Find leaves it null, so the next Attach tries
        /// again.
        /// </summary>
        private static Shader vmShader;

        /// <summary>
        /// Per-material runtime state: the material, its vector expression trees, and the named
        /// parameter overrides read by vecparam nodes.
        /// </summary>
        private sealed class Entry
        {
            public Material Material;
            public List<Dictionary<string, object>> Vectors;
            public Dictionary<string, Vector4> Params;
            public float Alpha = 1f;
        }

        /// <summary>
        /// One entry per material that was actually built, in manifest order.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Sibling RanPieceEffect read at attach time; when it is missing, Tick uses pass 0 and
        /// white level colours.
        /// </summary>
        private RanPieceEffect pieceEffect;
        /// <summary>
        /// Seconds accumulated since attach; it drives the time, panner and rotator nodes.
        /// </summary>
        private float time;

        /// <summary>
        /// Maps a .vm file name, without regard to case, to a shader program index; null counts as
        /// empty, and -1 makes Attach skip that material.
        /// </summary>
        public static int ProgramOf(string fx)
        {
            switch ((fx ?? "").ToLowerInvariant())
            {
                case "w_cos_preppy_body.vm": return 0;
                case "m_cos_preppy_foot.vm": case "w_cos_preppy_leg.vm": return 1;
                case "tiger_weapon_kk.vm": return 2;
                case "m_cos_preppy_body.vm": return 3;
                case "m_cos_preppy_leg.vm": return 4;
                case "sss_samle0000.vm": return 5;
                case "mob_hb_bulldzer_vm.vm": return 6;
                case "mob_hb_bulldzer0_vm.vm": return 7;
                case "mob_chainsaw01.vm": return 8;
                case "mob_chainsaw02.vm": return 9;
                case "tiger_weapon00.vm": return 10;
                case "tiger_weapon01.vm": return 11;
                default: return -1;
            }
        }

        /// <summary>
        /// Builds the component and its materials, then assigns each material index m into every
        /// slot tuple whose material field equals m.
        /// </summary>
        public static RanVisualMaterialPiece Attach(GameObject pieceObject,
                                                     RanCharEffectManifest.Effect e,
                                                     List<(Renderer renderer, int slot, int material)> slots,
                                                     Color hairColor,
                                                     Color subColor)
        {
            if (pieceObject == null || e == null) return null;
            if (vmShader == null)
                vmShader = Shader.Find("RAN/VisualMaterial");
            if (vmShader == null)
            {
                Debug.LogWarning("[CharFX] RAN/VisualMaterial shader is missing (Resources/Shaders).");
                return null;
            }

            // Drop any previous .vm state before re-binding to a new colour.
            var stale = pieceObject.GetComponent<RanVisualMaterialPiece>();
            // Destroy is deferred until the end of the frame, so the old and new components
            // coexist briefly, and the old one frees its own materials in its OnDestroy.
            if (stale != null) Destroy(stale);
            var piece = pieceObject.AddComponent<RanVisualMaterialPiece>();
            piece.pieceEffect = pieceObject.GetComponent<RanPieceEffect>();

            var mats = RanJson.L(e.D, "materials");
            // No material list gives a component with no entries, and Tick then does nothing for
            // it.
            if (mats == null) return piece;
            // These two textures are loaded once and shared by every material built below.
            var specTex = RanCharEffectManifest.Texture("Shininess.dds");
            var flowTex = RanCharEffectManifest.Texture("level_flow.dds");

            for (int m = 0; m < mats.Count; m++)
            {
                var node = RanJson.Obj(mats[m]);
                string fx = node?.S("fx");
                // An entry without an fx name is skipped, and its slots keep their current
                // material.
                if (string.IsNullOrEmpty(fx)) continue;
                var def = RanCharEffectManifest.Vm(fx);
                int program = ProgramOf(fx);
                // Without a definition or a ported program, the warning is logged and the renderer
                // slots are left untouched.
                if (def == null || program < 0)
                {
                    Debug.LogWarning($"[CharFX] {pieceObject.name}: visual material {fx} has no port.");
                    continue;
                }

                // Each material is new and owned by this component, which is why OnDestroy
                // destroys it.
                var mat = new Material(vmShader) { name = fx };
                mat.SetFloat(ProgramId, program);

                var nodeTexs = RanJson.L(node, "textures");
                var defTexs = RanJson.L(def, "textures");
                // The node's own texture list is used only when its count matches the
                // definition's; otherwise the definition's list is used.
                if (nodeTexs == null || defTexs == null || nodeTexs.Count != defTexs.Count)
                    nodeTexs = defTexs;
                // At most five textures are bound, and any further names are ignored.
                int[] texIds = { Tex0Id, Tex1Id, Tex2Id, Tex3Id, Tex4Id };
                if (nodeTexs != null)
                    for (int i = 0; i < nodeTexs.Count && i < texIds.Length; i++)
                    {
                        var tex = RanCharEffectManifest.Texture(nodeTexs[i] as string);
                        if (tex != null) mat.SetTexture(texIds[i], tex);
                    }
                var cubes = RanJson.L(def, "cubes");
                // One shared cube map is bound whenever the definition lists any cube at all,
                // whatever its names.
                if (cubes != null && cubes.Count > 0)
                {
                    var cube = RanCharEffectManifest.CubeMap();
                    if (cube != null) mat.SetTexture(Cube0Id, cube);
                }
                if (specTex != null) mat.SetTexture(ShininessId, specTex);
                if (flowTex != null) mat.SetTexture(LevelFlowTexId, flowTex);
                mat.SetColor(UserColor1Id, hairColor);
                mat.SetColor(UserColor2Id, subColor);

                // A missing blend value reads as 0 and takes the default branch.
                int blendMode = def.I("blend", 0);
                float fAlpha = 1f;
                switch (blendMode)
                {
                    case 1:
                        // GLOW_ALPHA: cutout against the alpha, drawn at queue 2450.
                        mat.SetFloat(AlphaRefId, 64f / 255f);
                        mat.renderQueue = 2450;
                        break;
                    case 2:
                        // GLOW_ADD: alpha-blended without depth writes in the
                        // ordinary transparent queue.
                        mat.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        mat.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        mat.SetFloat(ZWriteId, 0f);
                        mat.SetFloat(AlphaRefId, -1f);
                        mat.renderQueue = 3000;
                        break;
                    default:
                        mat.SetFloat(AlphaRefId, -1f);
                        break;
                }
                // fAlpha is never changed from 1 anywhere in this method.
                mat.SetFloat(FAlphaId, fAlpha);
                // Back-face culling is set for every blend mode.
                mat.SetFloat(CullId, (float)UnityEngine.Rendering.CullMode.Back);

                var inst = new Entry { Material = mat, Alpha = fAlpha, Params = new Dictionary<string, Vector4>() };
                var vectors = new List<Dictionary<string, object>>();
                // Entries that RanJson.Obj does not turn into an object are dropped, which moves
                // later vectors down into lower _Vec slots.
                var defVectors = RanJson.L(def, "vectors");
                if (defVectors != null)
                    foreach (var v in defVectors)
                    {
                        var vec = RanJson.Obj(v);
                        if (vec != null) vectors.Add(vec);
                    }
                inst.Vectors = vectors;
                // Named node parameters are read as four floats each and later override vecparam
                // lookups by name.
                if (node.TryGetValue("params", out var pmv) && RanJson.Obj(pmv) is var pm && pm != null)
                    foreach (var kv in pm)
                    {
                        var pv = RanJson.Obj(kv.Value);
                        var f = RanJson.Floats(pv, "value", 4);
                        inst.Params[kv.Key] = new Vector4(f[0], f[1], f[2], f[3]);
                    }
                piece.entries.Add(inst);

                foreach (var slot in slots)
                {
                    if (slot.material != m || slot.renderer == null) continue;
                    // The array is written back as a whole, since editing the array returned by
                    // sharedMaterials alone does not change the renderer.
                    var shared = slot.renderer.sharedMaterials;
                    // A slot index past the renderer's material count is skipped.
                    if (slot.slot >= shared.Length) continue;
                    shared[slot.slot] = mat;
                    slot.renderer.sharedMaterials = shared;
                }
                // Tangents are generated only for readable meshes that lack them; the change lands
                // on the shared mesh, so other renderers using it see the tangents too.
                foreach (var r in pieceObject.GetComponentsInChildren<Renderer>(true))
                {
                    var skinned = r as SkinnedMeshRenderer;
                    var mesh = skinned != null
                        ? skinned.sharedMesh
                        : r.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh == null || !mesh.isReadable) continue;
                    if (mesh.tangents == null || mesh.tangents.Length == 0)
                        mesh.RecalculateTangents();
                }
            }
            // Initial colour pass so the piece never appears black on the
            // single settle frame before Update runs.
            piece.Tick(0f);
            return piece;
        }

        /// <summary>
        /// Frees only the materials created by Attach; the textures came from the manifest and are
        /// not destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var entry in entries)
                if (entry.Material != null) Destroy(entry.Material);
        }

        private void Update()
        {
            // Advances time by the frame delta and rewrites every material's inputs.
            Tick(Time.deltaTime);
        }

        private void Tick(float dt)
        {
            time += dt;
            int passIndex = 0;
            // Defaults used when no RanPieceEffect sits on the object: pass 0 and white for both
            // level colours.
            Color lightLevel = Color.white, flowColor = Color.white;
            if (pieceEffect != null)
            {
                passIndex = pieceEffect.VmPassIndex;
                lightLevel = pieceEffect.VmLevelColor;
                flowColor = pieceEffect.VmLevelFlowColor;
            }
            foreach (var entry in entries)
            {
                var mat = entry.Material;
                mat.SetFloat(PassId, passIndex);
                mat.SetColor(LightLevelId, lightLevel);
                mat.SetColor(LevelFlowColorId, flowColor);
                for (int i = 0; i < VecIds.Length; i++)
                {
                    // Vector expression i feeds _Vec i, and it is re-evaluated every tick because
                    // many node types depend on time.
                    Vector4 v = i < entry.Vectors.Count ? Eval(entry.Vectors[i], entry.Params) : Vector4.zero;
                    mat.SetVector(VecIds[i], v);
                }
            }
        }

        /// <summary>
        /// Recursive evaluation of one expression tree: the scalar operators use only the x of
        /// their children, and malformed or unknown nodes give Vector4.one.
        /// </summary>
        private Vector4 Eval(Dictionary<string, object> node, Dictionary<string, Vector4> prms)
        {
            string type = node.S("type", "");
            var kids = node.L("children");
            switch (type)
            {
                case "const":
                    return new Vector4(node.Floats("value", 1)[0], 0, 0, 0);
                case "const2":
                {
                    var f = node.Floats("value", 2);
                    return new Vector4(f[0], f[1], 0, 0);
                }
                case "const3":
                {
                    var f = node.Floats("value", 3);
                    return new Vector4(f[0], f[1], f[2], 0);
                }
                case "const4":
                {
                    var f = node.Floats("value", 4);
                    return new Vector4(f[0], f[1], f[2], f[3]);
                }
                case "panner":
                {
                    var s = node.Floats("speed", 2);
                    // Speed (0.1, 0) at time 5 gives (0.5, 0, 1, 1).
                    return new Vector4(s[0] * time, s[1] * time, 1, 1);
                }
                case "rotator":
                {
                    // Speed is in degrees per second: 90 at time 1 gives an angle of π/2, cs 0 and
                    // sn 1, so the result is (0, 1, -1, 0).
                    float ang = Mathf.PI * time * node.F("speed") / 180f;
                    float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    // The matrix rows, which the shader reads _Vec0/_Vec1 as.
                    var m0 = new Vector2(cs, sn);
                    var m1 = new Vector2(-sn, cs);
                    return new Vector4(m0.x, m0.y, m1.x, m1.y);
                }
                case "sine":
                {
                    if (kids == null || kids.Count != 1) return Vector4.one;
                    float period = node.F("period");
                    // A positive period gives an angular rate of 2π/period: period 4 with a child
                    // x of 1 gives sin(π/2) = 1; otherwise the rate is 1.
                    float f = period > 0 ? 2f * Mathf.PI / period : 1f;
                    return new Vector4(Mathf.Sin(Eval(RanJson.Obj(kids[0]), prms).x * f), 1, 1, 1);
                }
                case "add":
                    // add, multiply and sub need exactly two children and combine only their x
                    // values.
                    if (kids == null || kids.Count != 2) return Vector4.one;
                    return new Vector4(Eval(RanJson.Obj(kids[0]), prms).x + Eval(RanJson.Obj(kids[1]), prms).x, 1, 1, 1);
                case "multiply":
                    if (kids == null || kids.Count != 2) return Vector4.one;
                    return new Vector4(Eval(RanJson.Obj(kids[0]), prms).x * Eval(RanJson.Obj(kids[1]), prms).x, 1, 1, 1);
                case "sub":
                    if (kids == null || kids.Count != 2) return Vector4.one;
                    return new Vector4(Eval(RanJson.Obj(kids[0]), prms).x - Eval(RanJson.Obj(kids[1]), prms).x, 1, 1, 1);
                case "time":
                    // Raw elapsed seconds in x.
                    return new Vector4(time, 1, 1, 1);
                case "vecparam":
                {
                    // A named parameter from the node's params wins, with w forced to 1; otherwise
                    // the node's own three-float value is used.
                    string pname = node.S("name", "");
                    if (!string.IsNullOrEmpty(pname) && prms.TryGetValue(pname, out var v))
                        return new Vector4(v.x, v.y, v.z, 1);
                    var f = node.Floats("value", 3);
                    return new Vector4(f[0], f[1], f[2], 1);
                }
                default:
                    // Unknown node types evaluate to Vector4.one.
                    return Vector4.one;
            }
        }
    }
}
