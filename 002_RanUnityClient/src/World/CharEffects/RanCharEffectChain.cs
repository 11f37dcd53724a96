/*
 * Builds and rebuilds the effect objects worn by a character from the gear recorded in a
 * RanCharEffectState on its root. Refresh, which that component's Start also calls, destroys the
 * old "CharFX" holder and creates a new one. It then gathers .effskin overrides per slot from each
 * item's self-body effect. Next it walks every tagged piece: it merges the piece's manifest chains
 * with that slot's overrides, may add a synthetic grade glow, attaches piece effects and the glow
 * shell, and sends each chain to a spawner chosen by type. The static admission flag and density
 * are set on each Apply and describe the most recent character processed. AllSingleEgp reads the
 * JSON manifest on its own and does not depend on Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RanUnityClient.CharacterCreation;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Attaches each worn piece's effect chains from the effect manifest to the
    /// character: single effects, blur trails, particle sets and glow shells.
    /// </summary>
    public static class RanCharEffectChain
    {
        public const string HolderName = "CharFX";

        /// <summary>
        /// Every EGP file name that the manifest's type-0 definitions reference,
        /// deduped, in first-seen order.
        /// </summary>
        public static IEnumerable<string> AllSingleEgp()
        {
            // The set ignores case, so "Fire.egp" and "FIRE.EGP" are yielded once; HashSet.Add
            // returns false for the repeat.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            TextAsset manifest = Resources.Load<TextAsset>("CharEffects/char-effects");
            // This is an iterator, so the resource is only loaded when enumeration starts; a
            // missing manifest yields an empty sequence.
            if (manifest == null) yield break;
            Dictionary<string, object> root = RanJson.Obj(RanJson.Parse(manifest.text));
            List<object> defs = root != null ? RanJson.Arr(root["defs"]) : null;
            if (defs == null) yield break;
            foreach (object item in defs)
            {
                Dictionary<string, object> d = RanJson.Obj(item);
                if (d == null || RanJson.I(d, "t", 0) != 0) continue;
                string file = RanJson.S(d, "file", "");
                if (string.IsNullOrEmpty(file)) continue;
                // Backslashes become slashes so GetFileName strips folders on any platform, e.g.
                // "fx\\sword\\Fire.egp" gives "Fire.egp".
                string name = Path.GetFileName(file.Replace('\\', '/'));
                if (name.EndsWith(".egp", StringComparison.OrdinalIgnoreCase) && seen.Add(name))
                    yield return name;
            }
        }

        /// <summary>
        /// Recompute the outfit's FX from the character's recorded worn state.
        /// </summary>
        public static void Refresh(GameObject characterRoot)
        {
            if (characterRoot == null) return;
            RanCharEffectState st = characterRoot.GetComponent<RanCharEffectState>();
            // The state component is never added here, so a root without one gets no effects until
            // RanCharEffectState.Of or a direct AddComponent supplies it.
            if (st == null) return;
            Apply(characterRoot, st);
        }

        private static void Apply(GameObject root, RanCharEffectState st)
        {
            // Destroy only takes effect at the end of the frame, so the old holder is renamed and
            // deactivated first; otherwise a second Apply in the same frame would still match it
            // by name and it would keep rendering.
            for (int i = root.transform.childCount - 1; i >= 0; i--)
            {
                Transform c = root.transform.GetChild(i);
                if (c == null || c.name != HolderName) continue;
                c.name = HolderName + "~dead";
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            GameObject holder = new GameObject(HolderName);
            // Passing false keeps the holder at the root's local origin rather than its current
            // world pose.
            holder.transform.SetParent(root.transform, false);
            RanFxLevel.Owner owner = RanFxLevel.OwnerOf(root);
            // These statics are shared by all characters; Spawn reads applyAdmit, so they must be
            // set before any chain is spawned.
            applyAdmit = RanFxLevel.AdmitChar(owner);
            ApplyDensity = RanFxLevel.CharDensity(owner);

            // No manifest = no chains.
            if (!RanCharEffectManifest.Loaded && RanCharEffectManifest.PieceOf("probe.cps") == null
                && !RanCharEffectManifest.Loaded)
                return;

            // Inactive objects and the root itself are included; when two transforms share a name
            // (case-insensitive), the first in traversal order is kept.
            Dictionary<string, Transform> skeleton = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (!skeleton.ContainsKey(t.name)) skeleton[t.name] = t;
            Animator animator = root.GetComponentInChildren<Animator>();
            Transform character = root.transform;

            // Hair-dye color for the effect color channels.
            int hairPacked;
            // A dye marker in the hierarchy wins over the stored packed color; a packed value of 0
            // means no dye and maps to black.
            if (!RanHairDye.TryFind(root, out hairPacked))
                hairPacked = st.HairColorPacked;
            Color hairTint = hairPacked != 0 ? RanHairColor.ToColor(hairPacked) : Color.black;
            // Clothing dye has no source in this client — black = dye absent.
            Color clothTint = Color.black;

            // Slot-keyed .effskin overrides from the worn items.
            Dictionary<int, List<RanCharEffectManifest.Effect>> skinBySlot =
                new Dictionary<int, List<RanCharEffectManifest.Effect>>();
            // A bare name tries the array form first: "wing" becomes "wing.effskin_a" if the
            // manifest has that array, else "wing.effskin". The array form can feed several slots,
            // the single form one slot, and entries append, so two items on one slot both
            // contribute.
            void AddSkin(string name)
            {
                if (string.IsNullOrEmpty(name)) return;
                if (!name.EndsWith(".effskin", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".effskin_a", StringComparison.OrdinalIgnoreCase))
                {
                    if (RanCharEffectManifest.EffSkinArray(name + ".effskin_a") != null) name += ".effskin_a";
                    else name += ".effskin";
                }
                if (name.EndsWith(".effskin_a", StringComparison.OrdinalIgnoreCase))
                {
                    Dictionary<int, RanCharEffectManifest.Effect[]> arrParts = RanCharEffectManifest.EffSkinArray(name);
                    if (arrParts == null) return;
                    foreach (KeyValuePair<int, RanCharEffectManifest.Effect[]> kv in arrParts)
                    {
                        List<RanCharEffectManifest.Effect> l;
                        if (!skinBySlot.TryGetValue(kv.Key, out l)) skinBySlot[kv.Key] = l = new List<RanCharEffectManifest.Effect>();
                        l.AddRange(kv.Value);
                    }
                }
                else
                {
                    int slot;
                    RanCharEffectManifest.Effect[] chains;
                    // When EffSkin reports failure nothing is added for that name.
                    if (RanCharEffectManifest.EffSkin(name, out slot, out chains))
                    {
                        List<RanCharEffectManifest.Effect> l;
                        if (!skinBySlot.TryGetValue(slot, out l)) skinBySlot[slot] = l = new List<RanCharEffectManifest.Effect>();
                        l.AddRange(chains);
                    }
                }
            }
            // Call order fixes the order of override effects within a slot's list; items with no
            // id give null and are skipped.
            AddSkin(SelfBodyEffectOf(st.WeaponMid, st.WeaponSid));
            AddSkin(SelfBodyEffectOf(st.UpperMid, st.UpperSid));
            AddSkin(SelfBodyEffectOf(st.LowerMid, st.LowerSid));
            AddSkin(SelfBodyEffectOf(st.HeadMid, st.HeadSid));
            AddSkin(SelfBodyEffectOf(st.HandMid, st.HandSid));
            AddSkin(SelfBodyEffectOf(st.FootMid, st.FootSid));
            AddSkin(SelfBodyEffectOf(st.LHandMid, st.LHandSid));

            // Inactive pieces are included, so hidden parts still get their chains rebuilt.
            foreach (RanPieceTag p in root.GetComponentsInChildren<RanPieceTag>(true))
            {
                RanCharEffectManifest.Piece piece = RanCharEffectManifest.PieceOf(p.Cps);
                int slot = p.Slot;
                List<RanCharEffectManifest.Effect> chains = new List<RanCharEffectManifest.Effect>();
                if (piece != null) chains.AddRange(piece.Effects);
                List<RanCharEffectManifest.Effect> skinned;
                // A negative slot never takes overrides. Removing the slot gives its overrides
                // only to the first piece found with it, and leaves in the table only groups no
                // piece claimed.
                if (slot >= 0 && skinBySlot.TryGetValue(slot, out skinned))
                {
                    chains.AddRange(skinned);
                    skinBySlot.Remove(slot);
                }
                // Only weapon/clothing slots carry a grade level; "Uniform_-"
                // pieces are bare skin.
                int gradeLv = LevelForSlot(slot, st);
                // Ordinal match, so only the exact case "Uniform_-" marks a bare-skin piece.
                bool fresh = p.Stem != null && p.Stem.StartsWith("Uniform_-", StringComparison.Ordinal);
                if (fresh && gradeLv > 0)
                    Debug.Log(string.Format("[grade] {0}: bare skin piece '{1}' - no coat at level {2}",
                        p.Label, p.Stem, gradeLv));
                // A piece without its own .cps that holds further tagged pieces
                // gets no synthetic grade glow.
                bool cloneChild = p.Cps == null
                    && p.GetComponentsInChildren<RanPieceTag>(true).Length > 1;
                // Example: an upper piece (slot 1) with a nonzero grade level, a normal stem, its
                // own .cps and no type-8 chain gets this glow. The type and version are repeated
                // in the dictionary as doubles, as manifest entries carry them.
                if (gradeLv > 0 && !fresh && !cloneChild && slot >= 1 && slot <= 6
                    && !chains.Exists(x => x.Type == 8))
                    chains.Add(new RanCharEffectManifest.Effect
                        { Type = 8, Version = 0x106, D = new Dictionary<string, object> {
                            { "t", 8.0 }, { "v", (double)0x106 }, { "flag", (double)240 }, { "synthetic", true } } });
                // While WorldNet exists, pieces with no chains still go through Attach instead of
                // being detached.
                bool heavy = WorldNet.Instance != null;
                if (chains.Count == 0 && !heavy)
                {
                    RanPieceEffect.Detach(p.gameObject);
                    // The glow shell is refreshed disabled so any previous shell on the piece is
                    // updated to match the empty chain list.
                    RanGlowShell.Refresh(p, chains, false, null);
                    continue;
                }
                // Vehicle pieces keep their chains off the fixed bones.
                bool vehicle = p.Label != null && p.Label.StartsWith("Vehicle");
                RanPieceEffect.Attach(p.gameObject, piece, chains, gradeLv, hairTint, clothTint,
                    !vehicle, heavy);
                // Trace points are built once per piece and shared by the glow shell and every
                // spawn below.
                Dictionary<string, RanTracePoint> traces = RanTracePoint.Build(p.gameObject, piece);
                // The shell glow follows the character FX admission and density.
                RanGlowShell.Refresh(p, chains, applyAdmit && ApplyDensity > 0, traces);
                foreach (RanCharEffectManifest.Effect eff in chains)
                {
                    // Each effect is guarded on its own so one failure only skips that chain; the
                    // leftover loop below has no such guard.
                    try
                    {
                        Spawn(eff, p.gameObject, p.transform, traces, character, animator, skeleton, holder);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(string.Format("[CharFX] {0}: effect type {1} failed - {2}",
                            p.Cps, eff.Type, ex.Message));
                    }
                }
            }

            // Leftover skin groups with no matching piece: bone-list and
            // line-to-bone chains only.
            foreach (KeyValuePair<int, List<RanCharEffectManifest.Effect>> kv in skinBySlot)
                foreach (RanCharEffectManifest.Effect eff in kv.Value)
                    if (eff.Type == 24 || eff.Type == 27)
                        Spawn(eff, null, null, null, character, animator, skeleton, holder);
        }

        private static int GradeLevel(int grade)
        {
            // Slot-to-grade mapping lives in LevelForSlot; this only converts a raw grade to an
            // effect level.
            return RanPieceEffect.GradeEffectLevel(grade);
        }

        /// <summary>Grade effect level by slot: weapon and clothing slots only.</summary>
        private static int LevelForSlot(int slot, RanCharEffectState st)
        {
            switch (slot)
            {
                case 1: return GradeLevel(st.Upper);
                case 2: return GradeLevel(st.Lower);
                case 3: return GradeLevel(st.Hand);
                // Slots 4 and 5 both read the weapon grade; slot 0, the head, and any other slot
                // give 0 and so never get a synthetic glow.
                case 4:
                case 5: return GradeLevel(st.Weapon);
                case 6: return GradeLevel(st.Foot);
                default: return 0;
            }
        }

        /// <summary>The item's self-body effect name from the item table (a
        /// negative sid falls back to sid 0).</summary>
        private static string SelfBodyEffectOf(int mid, int sid)
        {
            // Zero or negative ids mean nothing is worn; a missing table entry also yields null
            // through the ?. operator.
            if (mid <= 0) return null;
            return RanItemTable.Get(mid, sid < 0 ? 0 : sid)?.SelfBodyEffect;
        }

        private static bool applyAdmit = true;

        /// <summary>
        /// Set on every Apply and only readable outside; it keeps its value between calls.
        /// </summary>
        internal static float ApplyDensity { get; private set; } = 1f;

        private static void Spawn(RanCharEffectManifest.Effect e, GameObject piece,
            Transform pieceTransform, Dictionary<string, RanTracePoint> traces,
            Transform character, Animator animator, Dictionary<string, Transform> skeleton,
            GameObject holder)
        {
            // Character FX gate.
            if (!applyAdmit) return;
            // Types 0 to 2 need a piece and 22 needs its transform. Types 23, 24 and 27 resolve
            // against the skeleton and run with a null piece, which is why leftover groups can use
            // 24 and 27. Other types, including the synthetic 8, are not spawned here.
            switch (e.Type)
            {
                case 0:           // single effect
                    if (piece != null) RanCharSingle.Attach(piece, e, traces, character, animator, holder);
                    break;
                case 1:           // blur trail
                    if (piece != null) RanCharBlur.Attach(piece, e, traces, animator, holder);
                    break;
                case 2:           // blur trail
                    if (piece != null) RanCharBlur.Attach(piece, e, traces, animator, holder);
                    break;

                case 22:          // particle
                    if (pieceTransform != null)
                        RanCharParticleSet.Attach(RanCharParticleSet.Kind.Particle, e,
                            character, pieceTransform, skeleton, holder);
                    break;
                case 23:          // bone position
                    RanCharParticleSet.Attach(RanCharParticleSet.Kind.BonePos, e,
                        character, pieceTransform, skeleton, holder);
                    break;
                case 24:          // bone list
                    RanCharParticleSet.Attach(RanCharParticleSet.Kind.BoneList, e,
                        character, pieceTransform, skeleton, holder);
                    break;
                case 27:          // line to bone
                    RanCharParticleSet.Attach(RanCharParticleSet.Kind.Line2Bone, e,
                        character, pieceTransform, skeleton, holder);
                    break;
            }
        }
    }

    /// <summary>
    /// Hair dye marker: stores the packed hair color on the model; every
    /// character's chain spawn reads it off the hierarchy.
    /// </summary>
    public sealed class RanHairDye : MonoBehaviour
    {
        /// <summary>
        /// Zero is treated as no dye by the chain code.
        /// </summary>
        public int Packed;

        public static void Set(GameObject model, int packed)
        {
            if (model == null) return;
            RanHairDye d = model.GetComponent<RanHairDye>();
            // An existing marker is reused, so repeated calls overwrite the color rather than
            // stacking components.
            if (d == null) d = model.AddComponent<RanHairDye>();
            d.Packed = packed;
        }

        /// <summary>Skips "Model (replaced)"; the last dye found wins.</summary>
        public static bool TryFind(GameObject root, out int packed)
        {
            packed = 0;
            if (root == null) return false;
            bool any = false;
            // Searches the root and all descendants, inactive ones included, in hierarchy order.
            RanHairDye[] all = root.GetComponentsInChildren<RanHairDye>(true);
            foreach (RanHairDye d in all)
            {
                // Every non-skipped marker overwrites the result, so the last one found wins. True
                // is returned even when its Packed is 0, which the caller then renders as black.
                if (d == null || d.gameObject.name == "Model (replaced)") continue;
                packed = d.Packed;
                any = true;
            }
            return any;
        }
    }

    /// <summary>
    /// Worn-gear state: weapon/clothing grades and the item ids and sids of
    /// each equipped piece.
    /// </summary>
    public sealed class RanCharEffectState : MonoBehaviour
    {
        public int Sex;
        /// <summary>
        /// Raw grades, turned into effect levels per slot by LevelForSlot.
        /// </summary>
        public int Weapon;
        public int Upper;
        public int Lower;
        public int Hand;
        public int Foot;
        /// <summary>
        /// Sid defaults to -1, which SelfBodyEffectOf treats as sid 0; a Mid of 0 means the slot is
        /// empty.
        /// </summary>
        public int WeaponMid; public int WeaponSid = -1;
        public int UpperMid;  public int UpperSid = -1;
        public int LowerMid;  public int LowerSid = -1;
        public int HeadMid;   public int HeadSid = -1;
        public int HandMid;   public int HandSid = -1;
        public int FootMid;   public int FootSid = -1;
        public int LHandMid;  public int LHandSid = -1;
        public int HairColorPacked;

        private void Start()
        {
            // Builds effects once when the component first runs; later gear changes need an
            // explicit RanCharEffectChain.Refresh.
            RanCharEffectChain.Refresh(gameObject);
        }

        public static RanCharEffectState Of(GameObject root)
        {
            // Get-or-add, so callers can fill fields before the new component's Start triggers the
            // first build.
            RanCharEffectState s = root.GetComponent<RanCharEffectState>();
            return s != null ? s : root.AddComponent<RanCharEffectState>();
        }
    }
}
