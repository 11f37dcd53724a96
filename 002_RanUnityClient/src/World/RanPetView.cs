/*
 * Builds and moves the world model of a pet, which may be the local owner's pet or another
 * player's. Init records the identity, builds the body from the mob model (the skin override or
 * the crow's own ids), and then builds the name label. If the model bundle is not ready yet, a
 * capsule stands in, and Update polls every half second until it can rebuild. GoTo, Stop and
 * ApplyRemote only set Target and Moving. Update then dead-reckons toward Target, drives the
 * animator's Speed and turns the label to face the camera. Worn costumes are skinned onto the
 * body's bones and hide egg pieces according to the slot table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// RanPetView.cs — the world model of a pet: body, worn costume pieces, name label,
    /// and motion dead-reckoned between server samples.
    /// </summary>
    public sealed class RanPetView : MonoBehaviour
    {
        public int GaeaId        { get; private set; }
        public int OwnerChaNum   { get; private set; }
        public int CrowMid       { get; private set; }
        public int CrowSid       { get; private set; }
        public string PetName    { get; private set; } = "";

        /// <summary>
        /// RefreshLabel uses this to decide where the owner's name comes from: the session for the
        /// local owner, the remote roster for anyone else.
        /// </summary>
        public bool IsOwner => OwnerChaNum == GameSession.ChaNum;

        // walk / run speeds
        public float WalkSpeed   = 15f;
        /// <summary>
        /// Update moves Speed × deltaTime per frame; at 35 with a 0.02 s frame, that is a 0.7 unit
        /// step.
        /// </summary>
        public float RunSpeed    = 35f;
        public bool  Running;

        // server setpoint, used to dead-reckon between samples
        public Vector3 Target    { get; private set; }
        /// <summary>
        /// GoTo sets this only when the target is more than 0.5 units away. Stop, Teleport and
        /// arrival in Update clear it.
        /// </summary>
        public bool    Moving    { get; private set; }

        //  model 
        private Animator    anim;
        /// <summary>
        /// The hashes are computed once for every pet. The has*Param flags are refreshed on each
        /// body build so that calls only go to controllers that declare those parameters.
        /// </summary>
        private static readonly int SpeedHash = Animator.StringToHash("Speed");
        private static readonly int SadHash = Animator.StringToHash("Sad");
        private static readonly int FunnyHash = Animator.StringToHash("Funny");
        private static readonly int FunnyIndexHash = Animator.StringToHash("FunnyIndex");
        private bool hasSadParam, hasFunnyParam, hasFunnyIndexParam;
        private GameObject bodyGo;
        private string bodyModelId;        // the mob model CLASS bodyGo was built from (e.g. "Arm_s")
        private readonly List<GameObject> suitPieces = new List<GameObject>();   // this pet's worn costume pieces
        private Camera billboardCamera;
        private TextMesh label;
        private Transform labelPivot;
        private Vector3 labelScale0 = Vector3.one;
        /// <summary>
        /// The default of 10 matches the capsule. A measured height replaces it only when it falls
        /// between 1 and 120.
        /// </summary>
        public float BodyHeight { get; private set; } = 10f;

        private bool sad;
        /// <summary>
        /// Non-null while the bundle is pending; Update polls for it and rebuilds the body once it
        /// is ready.
        /// </summary>
        private string awaitingModel;  // mob-model bundle fetch in flight
        private float nextModelCheck;
        private const float ModelCheckInterval = 0.5f;

        /// <summary>
        /// Order matters here: BuildLabel places its pivot from the BodyHeight that BuildBody
        /// measured, and SetName needs the label to exist.
        /// </summary>
        public void Init(int gaeaId, int ownerChaNum, string name, int crowMid, int crowSid, Vector3 pos)
        {
            GaeaId = gaeaId;
            OwnerChaNum = ownerChaNum;
            CrowMid = crowMid;
            CrowSid = crowSid;

            transform.position = pos;
            Target = pos;

            BuildBody();
            BuildLabel();
            SetName(name);
        }

        /// <summary>
        /// A value of -1 means no override, so BuildBody falls back to CrowMid/CrowSid.
        /// </summary>
        public int SkinMid { get; private set; } = -1;
        public int SkinSid { get; private set; } = -1;
        public float SkinScale { get; private set; } = 1f;

        /// <summary>GLOBAL APPEARANCE OVERRIDE ~ a negative mid or 0xFFFF clears it.
        /// Rebuilds only when the skin actually changes.</summary>
        public void SetSkin(int mid, int sid, float scale)
        {
            // For example, mid -3 or 0xFFFF clears the skin to -1/-1 with scale 1. A scale of zero
            // or below also becomes 1.
            bool clear = mid < 0 || mid == 0xFFFF;
            int newMid = clear ? -1 : mid;
            int newSid = clear ? -1 : sid;
            float newScale = clear || scale <= 0f ? 1f : scale;
            // An unchanged skin (scale compared approximately) returns here and skips the costly
            // body rebuild.
            if (newMid == SkinMid && newSid == SkinSid && Mathf.Approximately(newScale, SkinScale)) return;
            SkinMid = newMid;
            SkinSid = newSid;
            SkinScale = newScale;
            RebuildBody();
        }

        private void RebuildBody()
        {
            if (bodyGo != null)
            {
                Destroy(bodyGo);
                bodyGo = null;
                // The capsule path never assigns anim, so clearing it here keeps Update and SetSad
                // off the destroyed animator.
                anim = null;
            }
            BuildBody();                   // re-resolves the model and rebuilds BodyHeight
            if (labelPivot != null)
                labelPivot.localPosition = new Vector3(0f, BodyHeight * 1.06f, 0f);
            // Pushes the sad state into the freshly built animator, which starts without it.
            if (sad) SetSad(true);
            ApplySuit();                   // a pet may already be wearing costume pieces
        }

        /// <summary>DISPLAY ONLY ~ the owner's hair/face look carried by the pet.</summary>
        public void SetLook(short style, short color)
        {
            // Only stored; nothing in this view reads these values.
            LookStyle = style;
            LookColor = color;
        }

        public short LookStyle { get; private set; }
        public short LookColor { get; private set; }

        /// <summary>DISPLAY ONLY ~ a pet worn item, one per slot.</summary>
        public readonly int[] AccMid = { -1, -1 };
        public readonly int[] AccSid = { -1, -1 };

        public void SetAccessory(int slot, int mid, int sid)
        {
            // A slot outside 0..1 is ignored without error.
            if (slot < 0 || slot >= AccMid.Length) return;
            bool clear = mid < 0;
            int newMid = clear ? -1 : mid;
            int newSid = clear ? -1 : sid;
            // Wearing the same item again returns here, so the suit is not rebuilt.
            if (AccMid[slot] == newMid && AccSid[slot] == newSid) return;
            AccMid[slot] = newMid;
            AccSid[slot] = newSid;
            ApplySuit();
        }

        /// <summary>
        /// Static and shared by every pet view, so each missing stem or bone warning is logged only
        /// once while the app runs.
        /// </summary>
        private static readonly HashSet<string> suitWarned =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tears down the previous costume pieces and rebuilds them from AccMid/AccSid on the
        /// current body.
        /// </summary>
        private void ApplySuit()
        {
            foreach (GameObject piece in suitPieces)
                if (piece != null) Destroy(piece);
            suitPieces.Clear();
            // A capsule body, or one whose model id is unknown, wears no costume.
            if (bodyGo == null || string.IsNullOrEmpty(bodyModelId)) return;

            Dictionary<string, Transform> bones = null;
            List<int> baseSlots = PetPieceSlots.BaseSlotsOf(bodyModelId);

            // body-only crows: every egg piece shows until a worn costume takes its slot
            if (baseSlots != null)
                for (int s = 0; s < baseSlots.Count; s++) SetMobMeshVisible(s, true);
            // A skin override shows the plain body with every egg piece visible and no costume.
            if (SkinMid >= 0) return;

            // a worn suit replaces the egg piece by the costume's OWN slot
            var costumeSlot = new Dictionary<int, GameObject>();
            // Each worn item needs a wearing file and a non-rigid skinned piece in the library;
            // otherwise it is skipped.
            for (int i = 0; i < AccMid.Length; i++)
            {
                if (AccMid[i] < 0) continue;
                string file = RanItemTable.Get(AccMid[i], AccSid[i])?.PetWearingFile;
                if (string.IsNullOrEmpty(file)) continue;
                // Uses the uniform index's stem when it resolves one, and otherwise the wearing
                // file's name without its extension.
                string stem = global::RanUnityClient.CharacterCreation.RanUniformIndex
                                  .ResolveWearingFile(file) ?? Path.GetFileNameWithoutExtension(file);
                var suitAsset = RanMapBundles.Load<
                    global::RanUnityClient.CharacterCreation.GoldenPieceAsset>(
                    "CharacterModels/Golden/Pieces/" + stem);
                if (suitAsset == null || suitAsset.IsRigid || suitAsset.SubMeshes == null
                    || suitAsset.SubMeshes.Length == 0)
                {
                    if (suitWarned.Add(stem))
                        Debug.LogWarning($"[RanPetClient] pet costume {AccMid[i]}/{AccSid[i]} '{file}' -> no skinned piece "
                            + $"'{stem}' in the library (RAN Mobile > Build Character Piece Library (missing clothing only)).");
                    continue;
                }
                // Bones are collected lazily, once per call, and only when at least one piece is
                // usable.
                if (bones == null) bones = CollectBones(bodyGo.transform);
                GameObject goSuit = BuildSuitPiece(suitAsset, stem, bones);
                if (goSuit == null) continue;
                RanCharLight.Apply(goSuit);
                suitPieces.Add(goSuit);
                // A slot of -1 means the costume is added on top and hides nothing.
                int suitSlot = PetPieceSlots.CostumeSlotOf(file);
                if (suitSlot >= 0)
                {
                    // If both accessories map to slot 2, the first piece is deactivated and the
                    // second stays.
                    if (costumeSlot.TryGetValue(suitSlot, out var previous) && previous != null)
                        previous.SetActive(false);   // one per slot, last to resolve wins
                    costumeSlot[suitSlot] = goSuit;
                    // With base slots [0, 2, -1] and a suit slot of 2, only MobMesh1 is hidden.
                    if (baseSlots != null)
                        for (int s = 0; s < baseSlots.Count; s++)
                            if (baseSlots[s] == suitSlot) SetMobMeshVisible(s, false);
                }
            }
        }

        /// <summary>
        /// Builds a root under the body with one SkinnedMeshRenderer child per sub-mesh, binding
        /// each child's bones by name to the body's rig.
        /// </summary>
        private GameObject BuildSuitPiece(
            global::RanUnityClient.CharacterCreation.GoldenPieceAsset asset,
            string stem,
            Dictionary<string, Transform> bones)
        {
            GameObject root = new GameObject("Suit_" + stem);
            root.layer = bodyGo.layer;
            root.transform.SetParent(bodyGo.transform, false);
            for (int s = 0; s < asset.SubMeshes.Length; s++)
            {
                var sub = asset.SubMeshes[s];
                if (sub == null || sub.Mesh == null) continue;
                var child = new GameObject(string.Format("Suit_{0}_{1}", stem, s)) { layer = bodyGo.layer };
                child.transform.SetParent(root.transform, false);
                var smr = child.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = sub.Mesh;
                smr.sharedMaterials = sub.Materials;
                // Null BoneNames gives a renderer with no bones.
                var piece = new Transform[sub.BoneNames != null ? sub.BoneNames.Length : 0];
                int missing = 0;
                for (int b = 0; b < piece.Length; b++)
                {
                    piece[b] = FindBone(bones, sub.BoneNames[b]);
                    // An unmatched bone is bound to the body root so the array holds no null
                    // entries. The count feeds a single warning.
                    if (piece[b] == null) { piece[b] = bodyGo.transform; missing++; }
                }
                if (missing > 0 && suitWarned.Add(stem + "#bones"))
                    Debug.LogWarning($"[RanPetClient] pet costume '{stem}'[{s}]: {missing}/{piece.Length} bone(s) not on '{bodyModelId}' - bound to the body root.");
                smr.bones = piece;
                smr.rootBone = FindBone(bones, sub.RootBoneName) ?? bodyGo.transform;
                // Makes Unity recompute bounds every frame, so the piece is not culled by bounds
                // that do not follow the borrowed rig.
                smr.updateWhenOffscreen = true;
            }
            return root;
        }

        /// <summary>
        /// Each transform, inactive ones included, is stored under both its exact name and its
        /// folded name. The first transform returned for a key keeps it.
        /// </summary>
        private static Dictionary<string, Transform> CollectBones(Transform root)
        {
            var map = new Dictionary<string, Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!map.ContainsKey(t.name)) map[t.name] = t;
                string folded = FoldBoneName(t.name);
                if (!map.ContainsKey(folded)) map[folded] = t;
            }
            return map;
        }

        /// <summary>
        /// Tries the exact name first, then the folded form; an empty name finds nothing.
        /// </summary>
        private static Transform FindBone(Dictionary<string, Transform> bones, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (bones.TryGetValue(name, out Transform t)) return t;
            return bones.TryGetValue(FoldBoneName(name), out t) ? t : null;
        }

        private static string FoldBoneName(string name)
        {
            // Folding "Bip01 Spine" gives "~bip01_spine"; the leading ~ marks a key as folded.
            var sb = new StringBuilder("~", name.Length + 1);
            foreach (char c in name) sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            return sb.ToString();
        }

        private void SetMobMeshVisible(int index, bool visible)
        {
            // The body's meshes are looked up by the names MobMesh0, MobMesh1, and so on. A
            // missing name does nothing.
            Transform t = FindDeep(bodyGo.transform, string.Format("MobMesh{0}", index));
            if (t == null) return;
            Renderer r = t.GetComponent<Renderer>();
            if (r != null) r.enabled = visible;
        }

        /// <summary>
        /// Searches depth-first, root included, and returns the first match.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeep(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        private void BuildBody()
        {
            int mid = SkinMid >= 0 ? SkinMid : CrowMid;
            int sid = SkinMid >= 0 ? SkinSid : CrowSid;
            // The key packs sid into the upper 16 bits and mid into the lower 16. Mid 12 with sid
            // 3 gives 196620.
            string modelId = MobModelTable.Resolve((sid << 16) | (mid & 0xFFFF));
            // While the model is not ready it is requested and checked again in half a second.
            // Meanwhile the capsule stands in without a warning.
            bool awaiting = !string.IsNullOrEmpty(modelId) && !WorldNet.IsMobModelReady(modelId);
            awaitingModel = awaiting ? modelId : null;
            if (awaiting)
            {
                WorldNet.RequestMobModel(modelId);
                nextModelCheck = Time.unscaledTime + ModelCheckInterval;
            }
            GameObject prefab = string.IsNullOrEmpty(modelId) || awaiting
                ? null
                : RanMapBundles.Load<GameObject>($"CharacterModels/Mobs/{modelId}");
            // Stays null unless a prefab actually loaded, and ApplySuit relies on that.
            bodyModelId = prefab != null ? modelId : null;

            if (prefab != null)
            {
                bodyGo = Instantiate(prefab, transform);
                bodyGo.name = "Body";
                RanCharLight.Apply(bodyGo);
                // pet prefabs carry broken skinned bounds; repair them
                WorldNet.RepairSkinnedBounds(bodyGo);
                bodyGo.transform.localPosition = Vector3.zero;
                bodyGo.transform.localRotation = Quaternion.identity;
                // Multiplies the per-model scale by the skin scale; 0.5 × 2 renders at 1.
                bodyGo.transform.localScale = Vector3.one * RanModelScale.Of(modelId) * SkinScale;

                anim = bodyGo.GetComponentInChildren<Animator>();
                if (anim != null)
                {
                    // Root motion is off so that only Update moves the pet.
                    anim.applyRootMotion = false;
                    hasSadParam = HasParam(anim, "Sad");
                    hasFunnyParam = HasParam(anim, "Funny");
                    hasFunnyIndexParam = HasParam(anim, "FunnyIndex");
                }

                // measure the body height once per build
                var renderers = bodyGo.GetComponentsInChildren<Renderer>(true);
                if (renderers.Length > 0)
                {
                    Bounds b = renderers[0].bounds;
                    for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
                    // Takes the union of all renderer bounds. A height at or beyond the 1..120
                    // limits keeps the previous BodyHeight.
                    if (b.size.y > 1f && b.size.y < 120f) BodyHeight = b.size.y;
                }
            }
            else
            {
                if (!awaiting)
                    Debug.LogWarning(
                        $"[RanPetClient] no mob prefab for pet crow {mid}/{sid} (model '{modelId}') - "
                        + "capsule stands in. Build it with RanMobBuilder (VEHICLE_PET_TRANSPORT_PLAN.md §3.7).");
                // Unity's capsule is 2 tall, so at scale 5 it is 10 tall. Raised by 5, it spans
                // 0..10, matching BodyHeight 10.
                bodyGo = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                bodyGo.name = "Body";
                bodyGo.transform.SetParent(transform, false);
                bodyGo.transform.localScale = new Vector3(5f, 5f, 5f);
                bodyGo.transform.localPosition = new Vector3(0f, 5f, 0f);
                var col = bodyGo.GetComponent<Collider>();
                if (col != null) Destroy(col);
                BodyHeight = 10f;
            }
        }

        /// <summary>
        /// Builds a pivot at 1.06 × BodyHeight with an unshadowed, outlined TextMesh child anchored
        /// at its lower center.
        /// </summary>
        private void BuildLabel()
        {
            var pivot = new GameObject("NamePivot");
            pivot.transform.SetParent(transform, false);
            pivot.transform.localPosition = new Vector3(0f, BodyHeight * 1.06f, 0f);
            labelPivot = pivot.transform;
            // This is the base scale that Update multiplies by its distance factor.
            labelScale0 = pivot.transform.localScale;

            var go = new GameObject("Name");
            go.transform.SetParent(pivot.transform, false);
            label = go.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(label);
            label.anchor = TextAnchor.LowerCenter;
            label.alignment = TextAlignment.Center;
            label.fontSize = 64;
            label.fontStyle = FontStyle.Bold;
            float w = PlayerNameplate.ReferenceTextSize;
            label.characterSize = w;
            label.color = new Color(0.75f, 0.95f, 1f);                 // pale cyan
            var f = global::RanUnityClient.UI.RanFont.Main;
            // The main font and its material are used when available; otherwise the font from
            // ApplyGameFont stays.
            if (f != null) { label.font = f; go.GetComponent<MeshRenderer>().material = f.material; }
            var lmr = go.GetComponent<MeshRenderer>();
            lmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lmr.receiveShadows = false;
            // The outline width is 9% of the character size.
            RanWorldText.AddOutline(label, w * 0.09f);
        }

        public void SetName(string name)
        {
            // A null name is stored as empty.
            PetName = name ?? "";
            RefreshLabel();
        }

        public void SetSad(bool value)
        {
            sad = value;
            // The bool is set only when the controller declares Sad, but the label recolours in
            // either case.
            if (anim != null && hasSadParam) anim.SetBool(SadHash, value);
            RefreshLabel();
        }

        public void PlayFunny() => PlayFunny(1);

        public void PlayFunny(int index)
        {
            // Nothing plays while the pet is sad or when the controller has no Funny trigger.
            if (anim == null || !hasFunnyParam || sad) return;
            // The index is clamped to 1..3, so 7 plays act 3.
            if (hasFunnyIndexParam) anim.SetInteger(FunnyIndexHash, Mathf.Clamp(index, 1, 3));
            anim.SetTrigger(FunnyHash);
        }

        private static bool HasParam(Animator a, string name)
        {
            // An animator without a controller reports no parameters.
            if (a == null || a.runtimeAnimatorController == null) return false;
            foreach (var p in a.parameters) if (p.name == name) return true;
            return false;
        }

        private void RefreshLabel()
        {
            if (label == null) return;
            // Every client sees the OWNER's name next to the pet name.  The server
            // sends no owner name, so it is looked up from the remote-player roster.
            string owner = IsOwner ? GameSession.Name : RemotePlayerManager.Instance?.GetPlayer(OwnerChaNum)?.DisplayName;
            string suffix = string.IsNullOrEmpty(owner) ? null : " (" + owner + ")";
            // Pet "Crow" with owner "Hero" reads "Crow (Hero)".
            label.text = string.IsNullOrEmpty(suffix) ? PetName : PetName + suffix;
            // Light red while sad, pale cyan otherwise.
            label.color = sad ? new Color(1f, 0.6f, 0.6f) : new Color(0.75f, 0.95f, 1f);
        }

        // ----- appearance & motion-state -----

        public void Teleport(Vector3 pos)
        {
            // Jumps straight to pos and clears any pending motion.
            transform.position = pos;
            Target = pos;
            Moving = false;
        }

        public void GoTo(Vector3 target, bool run)
        {
            Target = target;
            Running = run;
            // Measured in 3D: 0.25 is 0.5 squared. Update, however, moves the pet on the
            // horizontal plane only.
            Moving = (target - transform.position).sqrMagnitude > 0.25f;
        }

        /// <summary>
        /// 1600 is 40 squared. Within 40 units the view halts where it is, with Target set to the
        /// server point.
        /// </summary>
        public void Stop(Vector3 at)
        {
            // the server has decided the truth.
            // snap only when the drift is large — a small correction looks like a stutter
            if ((at - transform.position).sqrMagnitude > 1600f) transform.position = at;
            Target = at;
            Moving = false;
        }

        /// <summary>one decoded GF_AROUND_PET_CHANGE</summary>
        public void ApplyRemote(bool isGoto, Vector3 cur, Vector3 tar, int flags)
        {
            // The view jumps to cur only beyond 60 units (3600 = 60²); otherwise it dead-reckons
            // from where it is.
            if (isGoto)
            {
                // jump the view to the departure point only when it has drifted far from it
                if ((cur - transform.position).sqrMagnitude > 3600f)
                    transform.position = cur;
                // Bit 1 or bit 4 means run: flags 5 runs, flags 2 walks.
                GoTo(tar, (flags & 1) != 0 || (flags & 4) != 0);
            }
            else
            {
                Stop(cur);
            }
        }

        private void Update()
        {
            // the mob-model bundle finished fetching ~ rebuild the body
            if (awaitingModel != null && Time.unscaledTime >= nextModelCheck)
            {
                // Uses unscaled time so polling continues while timeScale is paused. The model is
                // requested again on each check that is still not ready.
                nextModelCheck = Time.unscaledTime + ModelCheckInterval;
                // BuildBody clears awaitingModel once the model is ready, which ends this polling.
                if (WorldNet.IsMobModelReady(awaitingModel)) RebuildBody();
                else WorldNet.RequestMobModel(awaitingModel);
            }
            if (Moving)
            {
                // Y is zeroed so that distance and heading are horizontal only.
                Vector3 d = Target - transform.position;
                d.y = 0f;
                float dist = d.magnitude;
                float step = (Running ? RunSpeed : WalkSpeed) * Time.deltaTime;
                // A running pet at 0.02 s has a 0.7 step. At a distance of 0.5 it snaps to the
                // target's x/z and stops.
                if (dist <= step || dist < 0.05f)
                {
                    transform.position = new Vector3(Target.x, transform.position.y, Target.z);
                    Moving = false;
                }
                else
                {
                    transform.position += (d / dist) * step;
                    // Turns toward the heading with a Slerp factor of 10 × deltaTime.
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(d / dist), 10f * Time.deltaTime);
                }
                // ease the height toward the target
                float gy = Mathf.Lerp(transform.position.y, Target.y, 5f * Time.deltaTime);
                // Height is eased only while moving, including the arrival frame, so it can stop
                // short of Target.y.
                transform.position = new Vector3(transform.position.x, gy, transform.position.z);
            }

            // Speed is 0 when idle, 1 when walking and 2 when running.
            if (anim != null) anim.SetFloat(SpeedHash, Moving ? (Running ? 2f : 1f) : 0f);

            if (labelPivot != null)
            {
                // Camera.main is looked up until found, then cached.
                if (billboardCamera == null) billboardCamera = Camera.main;
                if (billboardCamera != null)
                {
                    labelPivot.rotation = billboardCamera.transform.rotation;
                    float d = Vector3.Distance(billboardCamera.transform.position, labelPivot.position);
                    // The label scale grows with distance as d/55 clamped to 1..2.2. At 110 units
                    // it doubles; under 55 it stays at base size.
                    labelPivot.localScale = labelScale0 * Mathf.Clamp(d / 55f, 1f, 2.2f);
                }
            }
        }

        /// <summary>Egg-piece and costume slots read from Resources/World/pet-piece-slots:
        /// "costume|file|slot" and "base|model|meshIndex|slot" lines.</summary>
        private static class PetPieceSlots
        {
            /// <summary>
            /// Costume keys are lowercase file stems. Bases are keyed by model id, ignoring case,
            /// and each list maps mesh index to slot.
            /// </summary>
            private static Dictionary<string, int> costume;
            private static Dictionary<string, List<int>> bases;

            public static int CostumeSlotOf(string wearingFile)
            {
                // Loads the table lazily on first use.
                Load();
                // "Hat_A.x" looks up the key "hat_a".
                string key = Path.GetFileNameWithoutExtension(wearingFile ?? "").ToLowerInvariant();
                return costume.TryGetValue(key, out int slot) ? slot : -1;
            }

            public static List<int> BaseSlotsOf(string modelId)
            {
                Load();
                // A null model id or an unknown model returns null, meaning there is no egg-piece
                // table.
                return modelId != null && bases.TryGetValue(modelId, out List<int> slots) ? slots : null;
            }

            private static void Load()
            {
                // A non-null costume marks the table as loaded, even when the asset was missing
                // and both dictionaries stay empty.
                if (costume != null) return;
                costume = new Dictionary<string, int>();
                bases = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
                TextAsset asset = Resources.Load<TextAsset>("World/pet-piece-slots");
                if (asset == null)
                {
                    Debug.LogWarning("[RanPetClient] Resources/World/pet-piece-slots.txt missing - pet costumes add on and never replace a part.");
                    return;
                }
                foreach (string raw in asset.text.Split('\n'))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with '#' are skipped, as are malformed rows.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] cols = line.Split('|');
                    // "costume|hat_a|2" stores costume["hat_a"] = 2; a later duplicate overwrites
                    // it.
                    if (cols[0] == "costume" && cols.Length >= 3 && int.TryParse(cols[2], out int slot))
                    {
                        costume[cols[1].ToLowerInvariant()] = slot;
                    }
                    else if (cols[0] == "base" && cols.Length >= 4
                             && int.TryParse(cols[2], out int mesh) && int.TryParse(cols[3], out int part))
                    {
                        // "base|m|2|5" pads m's list to [-1, -1, 5].
                        if (!bases.TryGetValue(cols[1], out List<int> list))
                            bases[cols[1]] = list = new List<int>();
                        while (list.Count <= mesh) list.Add(-1);
                        // A repeated mesh index for the same model keeps the last slot read.
                        list[mesh] = part;
                    }
                }
            }
        }
    }
}
