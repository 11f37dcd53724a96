using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// skill.s.SPEC_TYPE transformations - invisibility, hallucinate, clones. The skill facts
    /// each character holds are sent to the client, which looks the skill up itself and works
    /// out the shape from its specs.
    /// </summary>
    public static class RanTransformClient
    {
        private const int SpecInvisible = 16;
        private const int SpecHallucinate = 49;
        private const int SpecClone = 100;

        /// <summary>Model ids by Hallucinate index; null where the index has no model.</summary>
        private static readonly string[] TransformSkinSet =
        {
            "mob_dm_01", "mob_mantis_boss", "mob_dr_01_1", null, "mob_fa_01",
            "mob_raikan_2", "mob_ch_01", "mob_zb_02", "mob_gr_01_1", "NPC_HR_01",
            "mob_tg_01", "npc_event_pig", "mob_rabbit", "skill_skeleton", "skill_garbage",
            "skill_cokemachine", null, "o_m6", "pet_Leopard", "skill_Leopard",
            "mob_vm_01", "mob_rb_02", "chgho", "santa", "mob_rabbit", "mob_bw_01",
            "mob_rudol", "tree_mob2008", "mob_christmas_nome", "Pet_002", "PN01",
        };

        public static string ModelOf(int index)
        {
            // Out-of-range indices give null, the same as empty entries.
            return index >= 0 && index < TransformSkinSet.Length ? TransformSkinSet[index] : null;
        }

        /// <summary>Only skill_cokemachine is lifted off the floor; every other skin stays
        /// where it is.</summary>
        internal static float FootLiftOf(string modelId)
        {
            // The lift is in model units, before RanModelScale is applied.
            return modelId == "skill_cokemachine" ? 6.44f : 0f;
        }

        // Which skill instances the character holds, keyed by slot id rather than skill -
        // the same skill can sit in more than one slot.
        private sealed class State
        {
            public readonly Dictionary<int, (int Skill, int Level, int Flags)> Slots =
                new Dictionary<int, (int Skill, int Level, int Flags)>();

            public int TransformIndex = -1;     // Hallucinate slot's value; -1 none
            public bool Invisible;
            public int InvisibleLevel;
            public int Clones;                  // spec.value
        }

        private static readonly Dictionary<int, State> byCha = new Dictionary<int, State>();

        /// <summary>A remote avatar that leaves takes its slots with it.</summary>
        public static void ForgetRemote(int chaNum) { byCha.Remove(chaNum); }
        /// <summary>
        /// byCha is static, so state outlives scene changes until Clear.
        /// </summary>
        public static void Clear() { byCha.Clear(); }

        /// <summary>A fact that lands on a character not here yet is held and drawn when it
        /// arrives.</summary>
        public static void OnPlayerSpawned(int chaNum)
        {
            if (byCha.TryGetValue(chaNum, out var st)) Apply(chaNum, st);
        }

        private static PacketHandler hooked;

        public static void EnsureListening()
        {
            var p = PacketHandler.Instance;
            // Subscribes once per PacketHandler instance. When the instance is replaced, the
            // handler moves to the new one so packets are never handled twice.
            if (p == null || ReferenceEquals(hooked, p)) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = p;
            p.OnPacketReceived += OnPacket;
        }

        private static void OnPacket(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_SKILL_FACT_HOLD: OnHold(p); break;
                case NetMsgType.NET_MSG_SKILL_FACT_END: OnEnd(p); break;
                case NetMsgType.NET_MSG_SKILL_FACT_SYNC:
                    OnSync(p);
                    break;
            }
        }

        private static void OnHold(byte[] p)
        {
            // { charNum, skill, level, flags, slot }
            if (p.Length < 36) return;
            int c = BitConverter.ToInt32(p, 0);
            // State is created even when the character is not in the scene yet. Apply then finds
            // no object, and OnPlayerSpawned draws it later.
            var st = Of(c);
            // Slot is at 16, with skill, level and flags at 4, 8 and 12. A hold on a slot already
            // held replaces that slot's entry.
            st.Slots[BitConverter.ToInt32(p, 16)] =
                (BitConverter.ToInt32(p, 4), BitConverter.ToInt32(p, 8), BitConverter.ToInt32(p, 12));
            Recompute(c, st);
        }

        private static void OnEnd(byte[] p)
        {
            if (p.Length < 8) return;
            int c = BitConverter.ToInt32(p, 0);
            if (!byCha.TryGetValue(c, out var st)) return; // an instance gone without ever having been on
            // An end for a slot not held changes nothing and skips the recompute.
            if (!st.Slots.Remove(BitConverter.ToInt32(p, 4))) return;
            Recompute(c, st);
        }

        private static void OnSync(byte[] p)
        {
            // { charNum, count, { slot, skill, level, flags } x count } - the whole set
            // replaces what's held for the character.
            if (p.Length < 8) return;
            int c = BitConverter.ToInt32(p, 0);
            var st = Of(c);
            st.Slots.Clear();
            int count = BitConverter.ToInt32(p, 4);
            // Each entry is 28 bytes, with fields at +0, +4, +8 and +12. Reading stops at count or
            // at the last whole entry in the buffer, so count 3 needs 8 + 3*28 = 92 bytes. A count
            // of zero or below leaves the character with no slots.
            for (int i = 0, off = 8; i < count && off + 28 <= p.Length; i++, off += 28)
            {
                st.Slots[BitConverter.ToInt32(p, off)] =
                    (BitConverter.ToInt32(p, off + 4), BitConverter.ToInt32(p, off + 8),
                     BitConverter.ToInt32(p, off + 12));
            }
            Recompute(c, st);
            // Recompute returns without drawing when the shape is unchanged, so Apply runs here as
            // well and a full sync always redraws the character.
            Apply(c, st);
        }

        private static State Of(int chaNum)
        {
            if (!byCha.TryGetValue(chaNum, out var st)) byCha[chaNum] = st = new State();
            return st;
        }

        private static void Recompute(int chaNum, State st)
        {
            int tf = -1;
            bool inv = false;
            int invLv = 0;
            int cl = 0;
            // Slot order, so the highest slot's invisible and hallucinate specs win;
            // clones take the largest value.
            var slots = new List<int>(st.Slots.Keys);
            // Dictionary enumeration order is not defined, so the keys are sorted before the
            // later-wins pass.
            slots.Sort();
            foreach (int slot in slots)
            {
                var (skill, level, flags) = st.Slots[slot];
                var sk = RanSkillTable.Get(skill, level);
                if (sk == null) continue;
                for (int i = 0; i < sk.Specs.Length; i++)
                {
                    var s = sk.Specs[i];
                    // The value is indexed by the slot's flags, clamped into the array. With three
                    // values, flags 5 reads Value[2] and negative flags read Value[0]. An empty or
                    // missing array gives 0.
                    float v = s.v1 != null && s.v1.Length > 0
                        ? s.v1[Mathf.Clamp(flags, 0, s.v1.Length - 1)] : 0f;
                    // A later invisible spec overrides an earlier one, and a value of 0 turns
                    // invisibility off again. A hallucinate spec whose flag bit 0 is clear sets
                    // the index back to -1, undoing an earlier slot's transform.
                    if (s.type == SpecInvisible)
                    {
                        inv = (int)v != 0;
                        invLv = (int)v;
                    }
                    else if (s.type == SpecHallucinate && s.v1 != null && s.v1.Length > 0)
                        tf = (sk.SpecFlagAt(i, flags) & 1) != 0 ? (int)v : -1;
                    else if (s.type == SpecClone)
                        cl = Mathf.Max(cl, (int)v);
                }
            }
            // Reapplying the same shape would rebuild the instance for nothing.
            if (tf == st.TransformIndex && inv == st.Invisible && invLv == st.InvisibleLevel
                && cl == st.Clones) return;
            st.TransformIndex = tf;
            st.Invisible = inv;
            st.InvisibleLevel = invLv;
            st.Clones = cl;
            Apply(chaNum, st);
        }

        private static void Apply(int chaNum, State st)
        {
            bool self = chaNum == GameSession.ChaNum;
            GameObject go;
            if (self)
                go = GameObject.FindGameObjectWithTag("Player");
            else
            {
                var rp = RemotePlayerManager.Instance != null
                    ? RemotePlayerManager.Instance.GetPlayer(chaNum) : null;
                go = rp != null ? rp.gameObject : null;
            }
            // A character not in the scene keeps its state in byCha for OnPlayerSpawned.
            if (go == null) return;
            var vis = go.GetComponent<RanTransformVisual>();
            if (vis == null)
            {
                // With no component yet and nothing to show, none is added. An existing component
                // still gets Set so it can remove itself.
                if (st.TransformIndex < 0 && !st.Invisible && st.Clones == 0) return;
                vis = go.AddComponent<RanTransformVisual>();
            }
            // The local player never hides from itself.
            vis.Set(st.TransformIndex, st.Invisible && !self, st.InvisibleLevel, chaNum, st.Clones);
        }
    }

    /// <summary>One presence's transformation shape - its own GameObject in place of the body.</summary>
    public sealed class RanTransformVisual : MonoBehaviour
    {
        // -1 none; otherwise the Hallucinate spec's model index.
        private int shownIndex = -1;
        private bool hidden;
        private GameObject transformBody;
        private Animator transformAnim;
        private Vector3 lastPos;
        private static readonly int SpeedHash = Animator.StringToHash("Speed");

        // Invisibility's own fact, kept to weigh whether this character is detected.
        private bool invisibleFact;
        private int hiderLevel;
        private int chaNum;               // which character - a party mate is always seen
        private float nextDetectCheck;
        private const float DetectCheckInterval = 0.2f;
        private bool hiddenOwnBody;
        private string awaitingModel;
        private float nextModelCheck;
        private const float ModelCheckInterval = 0.5f;
        private Collider hitCollider;

        // Exactly which renderers were disabled is remembered so only those are re-enabled.
        private readonly List<Renderer> disabled = new List<Renderer>();

        // Clones are translucent copies of the caster's current pose, drawn at offsets to
        // either side - no animator or bones of their own, just more draws.
        private readonly List<SkinnedMeshRenderer> cloneSkinned = new List<SkinnedMeshRenderer>();
        private readonly List<MeshRenderer> cloneStatic = new List<MeshRenderer>();
        private readonly List<Mesh> cloneBaked = new List<Mesh>();
        private readonly Dictionary<Material, Material> cloneMaterials = new Dictionary<Material, Material>();
        private int cloneCount;
        private Transform cloneModel;
        private float nextCloneScan;
        private const float CloneScanInterval = 0.5f;
        private const float CloneSpacing = 45f;
        private const float CloneAlpha = 0.45f;
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int SurfaceId = Shader.PropertyToID("_Surface");

        public void Set(int transformIndex, bool invisible, int invisibleLevel = 0, int cha = 0,
                        int clones = 0)
        {
            // Any change of the model index is a rebuild.
            if (shownIndex != transformIndex)
            {
                // Clearing also drops any pending model wait for the old index.
                ClearTransformBody();
                shownIndex = transformIndex;
                if (transformIndex >= 0) BuildTransformBody(transformIndex);
            }
            invisibleFact = invisible;
            hiderLevel = invisibleLevel;
            chaNum = cha;
            SetCloneCount(clones);
            // Runs after the rebuild so the own-body hiding accounts for the new replacement body.
            ApplyHidden(invisible && !Detected());
            // Nothing left to draw - the component itself should not outlive the facts.
            if (shownIndex < 0 && !invisible && cloneCount == 0) Destroy(this);
        }

        private void ApplyHidden(bool hide)
        {
            hidden = hide;
            // The own body comes off while hidden or while a replacement stands in for it.
            bool want = hide || transformBody != null;
            if (want != hiddenOwnBody) SetOwnBodyHidden(want);
            SetHitTappable(!hide);
            if (transformBody != null) transformBody.SetActive(!hide);
        }

        /// <summary>An invisible character is seen by a party mate, or by a player whose
        /// detection level reaches the hider's level and who is within the detection radius.</summary>
        private bool Detected()
        {
            // A character that is not invisible counts as seen, so detection never hides it.
            if (!invisibleFact) return true;
            if (chaNum != 0 && RanPartyClient.IsPartyMate(chaNum)) return true;
            var (maxLevel, radius) = RanBuffClient.RecVisible;
            // A detection level of 0 or below, or a hider above that level, keeps the character
            // hidden. The distance test is strict, so a character exactly at the radius is not
            // seen.
            if (maxLevel <= 0 || hiderLevel > maxLevel) return false;
            var player = GameObject.FindGameObjectWithTag("Player");
            return player != null && Vector3.Distance(player.transform.position, transform.position) < radius;
        }

        private void PollDetection()
        {
            // Unscaled time keeps checks running while the time scale is zero; at most five checks
            // a second.
            if (!invisibleFact || Time.unscaledTime < nextDetectCheck) return;
            nextDetectCheck = Time.unscaledTime + DetectCheckInterval;
            bool hide = !Detected();
            if (hide != hidden) ApplyHidden(hide);
        }

        private void BuildTransformBody(int index)
        {
            string modelId = RanTransformClient.ModelOf(index);
            // Cleared first so a build that succeeds, or finds no prefab, stops the polling.
            awaitingModel = null;
            // A model not loaded yet is requested and picked up later by PollAwaitingModel.
            if (!string.IsNullOrEmpty(modelId) && !WorldNet.IsMobModelReady(modelId))
            {
                awaitingModel = modelId;
                nextModelCheck = Time.unscaledTime + ModelCheckInterval;
                WorldNet.RequestMobModel(modelId);
                return;
            }
            var prefab = string.IsNullOrEmpty(modelId) ? null
                : RanMapBundles.Load<GameObject>("CharacterModels/Mobs/" + modelId);
            // Also reached when the index is out of range or its entry is null.
            if (prefab == null)
            {
                // Nothing in this build behind index - show it plainly rather than hide the body
                // with nothing drawn in its place.
                Debug.Log($"[Transform] TransformSkinSet index {index} " +
                    $"({modelId ?? "no mobile prefab"}) - keeping the normal body.");
                return;
            }
            transformBody = Instantiate(prefab, transform);
            transformBody.name = "TransformBody";
            RanCharLight.Apply(transformBody);
            WorldNet.RepairSkinnedBounds(transformBody);
            float scale = RanModelScale.Of(modelId);
            // The lift is added before scaling. At scale 2, skill_cokemachine sits 12.88 up plus
            // twice the prefab's own offset.
            transformBody.transform.localPosition =
                (prefab.transform.localPosition
                 + Vector3.up * RanTransformClient.FootLiftOf(modelId)) * scale;
            transformBody.transform.localRotation = Quaternion.identity;
            transformBody.transform.localScale = Vector3.one * scale;
            transformAnim = transformBody.GetComponentInChildren<Animator>();
            if (transformAnim != null)
            {
                // With root motion off, the model stays at its placed offset under the character.
                // AlwaysAnimate keeps it animating off screen. Rebind and Update(0) pose it right
                // away.
                transformAnim.applyRootMotion = false;
                transformAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                transformAnim.Rebind();
                transformAnim.Update(0f);
            }
            // Reset so the first Update after building does not read the jump as movement.
            lastPos = transform.position;
        }

        private void ClearTransformBody()
        {
            if (transformBody != null) Destroy(transformBody);
            transformBody = null;
            transformAnim = null;
            awaitingModel = null;
        }

        /// <summary>The requested model isn't in yet when the spec first arrives - picked up
        /// here once it is.</summary>
        private void PollAwaitingModel()
        {
            if (awaitingModel == null || Time.unscaledTime < nextModelCheck) return;
            nextModelCheck = Time.unscaledTime + ModelCheckInterval;
            // While the model is still missing, it is requested again on every check.
            if (!WorldNet.IsMobModelReady(awaitingModel)) { WorldNet.RequestMobModel(awaitingModel); return; }
            if (shownIndex < 0) { awaitingModel = null; return; }
            BuildTransformBody(shownIndex);
            // The earlier ApplyHidden ran with no replacement body, so the own body may still be
            // drawn; re-weigh it now that one exists.
            bool want = hidden || transformBody != null;
            if (want != hiddenOwnBody) SetOwnBodyHidden(want);
            if (transformBody != null) transformBody.SetActive(!hidden);
        }

        private void SetOwnBodyHidden(bool hide)
        {
            hiddenOwnBody = hide;
            if (hide)
            {
                // Renderers already disabled are not taken, so showing the body again leaves alone
                // those switched off elsewhere.
                disabled.Clear();
                foreach (var r in GetComponentsInChildren<Renderer>(false))
                {
                    // The replacement body is never hidden here.
                    if (transformBody != null && r.transform.IsChildOf(transformBody.transform)) continue;
                    if (!r.enabled) continue;
                    r.enabled = false;
                    disabled.Add(r);
                }
                return;
            }
            // Renderers destroyed meanwhile compare equal to null and are skipped.
            foreach (var r in disabled) if (r != null) r.enabled = true;
            disabled.Clear();
        }

        /// <summary>The "Hit" child's collider is what makes the character tappable.</summary>
        private void SetHitTappable(bool on)
        {
            if (hitCollider == null)
            {
                var hit = transform.Find("Hit");
                hitCollider = hit != null ? hit.GetComponent<Collider>() : null;
                // Without a Hit child nothing changes, and the lookup repeats on the next call.
                if (hitCollider == null) return;
            }
            hitCollider.enabled = on;
        }

        private void Update()
        {
            // The character's renderers can be rebuilt while hidden - once every one that was
            // disabled here is gone, hide the new set.
            if (hiddenOwnBody && RenderersDied())
            {
                // RenderersDied is also true when nothing was disabled, so an empty hide is
                // retried every frame until renderers appear.
                SetOwnBodyHidden(false);
                SetOwnBodyHidden(true);
            }
            PollAwaitingModel();
            PollDetection();
            if (transformAnim == null || hidden) return;
            // Speed is driven by whether the character moved since the last frame.
            var pos = transform.position;
            float sqr = (pos - lastPos).sqrMagnitude;
            lastPos = pos;
            // A squared distance of 0.0001 is 0.01 units per frame; slower than that, the model
            // idles.
            transformAnim.SetFloat(SpeedHash, sqr > 0.0001f ? 1f : 0f);
        }

        private bool RenderersDied()
        {
            for (int i = 0; i < disabled.Count; i++)
                if (disabled[i] != null) return false;
            return true;
        }

        // ---- clones ----

        private void SetCloneCount(int n)
        {
            // At most 8 clones, four on each side.
            n = Mathf.Clamp(n, 0, 8);
            if (n == cloneCount) return;
            cloneCount = n;
            if (n == 0) { ReleaseClones(); return; }
            nextCloneScan = 0f; // force an immediate renderer scan on the next LateUpdate
        }

        /// <summary>Rescanned periodically, since the character's body can be rebuilt
        /// whenever its appearance changes.</summary>
        private void ScanCloneRenderers()
        {
            cloneSkinned.Clear();
            cloneStatic.Clear();
            cloneModel = transform.Find("Model");
            if (cloneModel == null) return;
            foreach (var sr in cloneModel.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                if (sr.enabled && sr.sharedMesh != null) cloneSkinned.Add(sr);
            foreach (var mr in cloneModel.GetComponentsInChildren<MeshRenderer>(false))
                if (mr.enabled && mr.GetComponent<MeshFilter>()?.sharedMesh != null) cloneStatic.Add(mr);
            while (cloneBaked.Count < cloneSkinned.Count) cloneBaked.Add(new Mesh { name = "CloneBake" });
        }

        private Material CloneMaterialOf(Material src)
        {
            if (src == null) return null;
            // Copies are cached per source material; a copy destroyed elsewhere is rebuilt.
            if (cloneMaterials.TryGetValue(src, out var m) && m != null) return m;
            m = new Material(src) { name = src.name + " (clone)" };
            if (m.HasProperty(AlphaId)) m.SetFloat(AlphaId, CloneAlpha);
            else if (m.HasProperty(BaseColorId))
            {
                var c = m.GetColor(BaseColorId);
                c.a *= CloneAlpha;
                m.SetColor(BaseColorId, c);
            }
            // Surface 1 with the transparent keyword switches the URP material to transparent, and
            // queue 3000 is the transparent queue.
            if (m.HasProperty(SurfaceId)) { m.SetFloat(SurfaceId, 1f); m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); }
            if (m.HasProperty(SrcBlendId)) m.SetFloat(SrcBlendId, 5f);   // SrcAlpha
            if (m.HasProperty(DstBlendId)) m.SetFloat(DstBlendId, 10f); // OneMinusSrcAlpha
            if (m.HasProperty(ZWriteId)) m.SetFloat(ZWriteId, 0f);
            m.renderQueue = 3000;
            cloneMaterials[src] = m;
            return m;
        }

        private void ReleaseClones()
        {
            cloneSkinned.Clear();
            cloneStatic.Clear();
            cloneModel = null;
            // Baked meshes and material copies are created by this component, so they are
            // destroyed here.
            foreach (var m in cloneBaked) if (m != null) Destroy(m);
            cloneBaked.Clear();
            foreach (var m in cloneMaterials.Values) if (m != null) Destroy(m);
            cloneMaterials.Clear();
        }

        // LateUpdate so this reads this frame's pose, not last frame's.
        private void LateUpdate()
        {
            // Hidden characters draw no clones.
            if (cloneCount <= 0 || hidden) return;
            // A replaced Model child is rescanned at once; otherwise the scan runs every 0.5 s.
            if (transform.Find("Model") != cloneModel || Time.unscaledTime >= nextCloneScan)
            {
                nextCloneScan = Time.unscaledTime + CloneScanInterval;
                ScanCloneRenderers();
            }
            if (cloneSkinned.Count == 0 && cloneStatic.Count == 0) return;

            var root = transform;
            var right = root.right;
            for (int i = 0; i < cloneSkinned.Count; i++)
            {
                var sr = cloneSkinned[i];
                if (sr == null) continue;
                var baked = cloneBaked[i];
                // Baked with scale applied, so the draw matrix below carries only position and
                // rotation with a unit scale.
                sr.BakeMesh(baked, true);
                var mats = sr.sharedMaterials;
                for (int c = 0; c < cloneCount; c++)
                {
                    // Clone c sits CloneSpacing along the root's right, alternating sides and
                    // stepping outward: c=0 at +45, c=1 at -45, c=2 at +90, c=3 at -90.
                    var trs = Matrix4x4.TRS(sr.transform.position + right * (CloneSpacing * ((c % 2 == 0 ? c / 2 + 1 : -(c / 2 + 1)))),
                        sr.transform.rotation, Vector3.one);
                    for (int sub = 0; sub < baked.subMeshCount; sub++)
                    {
                        var m = CloneMaterialOf(sub < mats.Length ? mats[sub] : null);
                        if (m == null) continue;
                        Graphics.DrawMesh(baked, trs, m, sr.gameObject.layer, null, sub, null,
                            UnityEngine.Rendering.ShadowCastingMode.Off, false);
                    }
                }
            }
            foreach (var mr in cloneStatic)
            {
                if (mr == null) continue;
                var mf = mr.GetComponent<MeshFilter>();
                var mesh = mf?.sharedMesh;
                if (mesh == null) continue;
                var mats = mr.sharedMaterials;
                for (int c = 0; c < cloneCount; c++)
                {
                    // The offset multiplies after localToWorldMatrix, so it moves the copy in
                    // world space along the root's right, matching the skinned copies.
                    var trs = Matrix4x4.Translate(right * (CloneSpacing * ((c % 2 == 0 ? c / 2 + 1 : -(c / 2 + 1)))))
                        * mr.transform.localToWorldMatrix;
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        var m = CloneMaterialOf(sub < mats.Length ? mats[sub] : null);
                        if (m == null) continue;
                        Graphics.DrawMesh(mesh, trs, m, mr.gameObject.layer, null, sub, null,
                            UnityEngine.Rendering.ShadowCastingMode.Off, false);
                    }
                }
            }
        }

        private void OnDestroy()
        {
            // Restores the renderers and the tap collider whether the component is removed by Set
            // or goes with its object.
            SetOwnBodyHidden(false);
            SetHitTappable(true);
            ClearTransformBody();
            ReleaseClones();
        }
    }
}
