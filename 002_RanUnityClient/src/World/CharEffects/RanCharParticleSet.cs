/*
 * Builds and animates one character-attached particle effect from a manifest entry, drawing every
 * live particle as a quad in one or two dynamic meshes. Attach reads the entry's settings and
 * resolves bones or authored points against the skeleton and piece. When nothing usable resolves
 * it destroys the new object and returns null; otherwise it creates the renderers and, for
 * Particle lists, prewarms. Each Update picks a path by kind: it ages and removes particles,
 * spawns new ones from a fractional count carried between frames, then rebuilds the mesh in world
 * space and moves it into renderer space in Commit. The vertex, color, UV and triangle lists are
 * scratch buffers cleared before each build, and the static normals list is shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// One charparticleset entry as a batched particle emitter.
    ///
    /// One mesh, two triangles a particle: a GameObject or LineRenderer per
    /// particle is far too dear for the counts these lists emit.
    ///
    /// Four kinds: Line2Bone (particles along lines between bones), BoneList
    /// (a path through bones), Particle (a path through points on a piece's mesh)
    /// and BonePos (a burst around one bone).
    /// </summary>
    public sealed class RanCharParticleSet : MonoBehaviour
    {
        /// <summary>
        /// Chosen once in Attach; it decides which settings Attach reads and which update and
        /// render path Update takes every frame.
        /// </summary>
        public enum Kind { Line2Bone, BoneList, Particle, BonePos }

        /// <summary>
        /// Creates a child of holder carrying the component, so holder and e must be non-null.
        /// Returns null, with the new object already destroyed, when a Line2Bone has no valid line,
        /// a BonePos lacks its bone or texture, or a BoneList or Particle list has no usable point.
        /// </summary>
        public static RanCharParticleSet Attach(
            Kind kind, RanCharEffectManifest.Effect e,
            Transform character, Transform piece,
            Dictionary<string, Transform> skeleton, GameObject holder)
        {
            var go = new GameObject(kind + " " + (piece != null ? piece.name : ""));
            go.transform.SetParent(holder.transform, false);
            var set = go.AddComponent<RanCharParticleSet>();
            set.kind = kind;
            set.def = e;
            set.character = character;
            set.piece = piece;
            set.flag = e.U("flag");
            // pec is an emission rate. Chain and BonePos kinds add pec * dt particles per frame;
            // Line2Bone adds pec * 0.0333 per emission tick.
            set.pec = e.I("pec", 70);
            // A lowered effect density scales the emission count down.
            float dens = RanCharEffectChain.ApplyDensity;
            // Example: pec 70 at density 0.5 becomes 35. At density 0.01, RoundToInt(0.7) is 1,
            // and Max keeps at least one. A pec of 0 is left at 0.
            if (dens < 0.999f && set.pec > 0)
                set.pec = Mathf.Max(1, Mathf.RoundToInt(set.pec * dens));
            set.color = e.C8("color", Color.white);
            set.color2 = e.C8("color2", Color.white);
            // Grid sizes are held at 1 or more, so the sequence step sizes and the modulo in
            // AddQuad never divide by zero.
            set.col = Mathf.Max(1, e.I("col", 8));
            set.row = Mathf.Max(1, e.I("row", 8));
            set.createLength = e.F("createLength", 1f);
            // life.x..life.y is the random lifetime range. size.x..size.y is the random start
            // size, and size.z multiplies it by the end of life.
            set.life = e.V2("life");
            set.size = e.V3("size");

            var tex = RanCharEffectManifest.Texture(e.S("tex"));
            // Only Line2Bone builds a second renderer, so only it needs the second texture.
            Texture2D tex2 = kind == Kind.Line2Bone ? RanCharEffectManifest.Texture(e.S("tex2")) : null;

            if (kind == Kind.Line2Bone)
            {
                set.otherColor = e.I("otherColor");
                set.shake = e.F("shake", 0.1f);
                set.scaleX = e.V2("scaleX");
                set.scaleY = e.V3("scaleY");
                set.camDist = e.V2("camDist");
                set.texRotate = e.V2("texRotate");
                set.withCamMove = e.I("withCamMove", 1) != 0;
                string[] bones = e.Strings("bones");
                // lines is an array of index pairs into bones; each valid pair becomes one segment
                // that particles are scattered along.
                var lines = RanJson.L(e.D, "lines");
                var resolved = new Transform[bones.Length];
                for (int i = 0; i < bones.Length; i++) resolved[i] = FindBone(skeleton, bones[i]);
                if (lines != null)
                    foreach (object lo in lines)
                    {
                        var pair = RanJson.Arr(lo);
                        if (pair == null || pair.Count < 2) continue;
                        int x = (int)RanJson.Num(pair[0]), y = (int)RanJson.Num(pair[1]);
                        // Pairs out of range or naming an unresolved bone are skipped. Example:
                        // with three bones, the pair [1,3] is dropped.
                        if (x < 0 || x >= resolved.Length || y < 0 || y >= resolved.Length) continue;
                        if (resolved[x] == null || resolved[y] == null) continue;
                        set.lines.Add(new[] { resolved[x], resolved[y] });
                    }
                if (set.lines.Count == 0) { Destroy(go); return null; }
            }
            else if (kind == Kind.BonePos)
            {
                set.rotate = e.V2("rotate");
                set.velocity3 = e.V3("velocity");
                // localPos is converted into engine space here, once, and used later as a
                // bone-local offset when flag bit 2 is set.
                set.posLocal = RanAuthoredSpace.Point(e.V3("localPos"));
                set.posBone = FindBone(skeleton, e.S("bone"));
                if (set.posBone == null || tex == null) { Destroy(go); return null; }
            }
            else
            {
                set.rotate = e.V2("rotate");
                set.velocity = e.V2("velocity");
                set.randomRange = e.F("randomRange");
                var pos = RanJson.L(e.D, "positions");
                // Particle lists of some pieces are authored in another space and
                // are brought onto the piece's mesh first.
                float[] toMesh = kind == Kind.Particle ? AblRootToMesh(piece) : null;
                if (pos != null)
                    foreach (object p in pos)
                    {
                        var o = RanJson.Obj(p); if (o == null) continue;
                        var bp = new BonePos { Rate = RanJson.F(o, "rate") };
                        // BoneList entries read their point from "base" and other kinds from
                        // "pos", three floats each.
                        var v = RanJson.Floats(o, kind == Kind.BoneList ? "base" : "pos", 3);
                        var p3 = new Vector3(v[0], v[1], v[2]);
                        // The table matrix applies in authored space, before the point is
                        // converted to engine space.
                        if (toMesh != null) p3 = DxTransformPoint(p3, toMesh);
                        bp.Base = RanAuthoredSpace.Point(p3);
                        if (kind == Kind.BoneList)
                        {
                            bp.Bone = FindBone(skeleton, RanJson.S(o, "bone"));
                            bp.Vertex = RanJson.I(o, "vertex") != 0;
                            // A BoneList point whose bone cannot be found is dropped. Kept points
                            // stay in the listed order, which ChainPosAt needs to be in ascending
                            // rate.
                            if (bp.Bone == null) continue;
                        }
                        set.chain.Add(bp);
                    }
                // No usable point means there is nothing to emit along, so the object is removed
                // and Attach reports failure.
                if (set.chain.Count == 0) { Destroy(go); return null; }
                // Particle lists follow the piece's mesh.
                if (kind == Kind.Particle && piece != null)
                    foreach (var bp in set.chain)
                        bp.World = BindToMesh(piece.gameObject, bp.Base);
            }

            // Precomputes the flipbook grid for AddQuad. Example: col 4, row 2 gives fullGrid 8,
            // offW 0.25, offH 0.5. Without the flag fullGrid stays 0 and AddQuad uses the whole
            // texture.
            if ((set.flag & UseSequence) != 0)
            {
                set.fullGrid = set.col * set.row;
                set.offW = 1f / set.col;
                set.offH = 1f / set.row;
            }
            // Renderers are built after the chain and lines are complete; Prewarm then runs on the
            // finished chain.
            set.BuildRenderers(tex, tex2);
            set.Prewarm();
            return set;
        }

        /// <summary>
        /// The authored-to-mesh matrix for a piece, matched by its CPS or stem name
        /// (or the transform's name) against the table; null when none applies.
        /// </summary>
        private static float[] AblRootToMesh(Transform piece)
        {
            // Looks for the tag on the piece itself first, then on its parents.
            var tag = piece == null ? null
                : piece.TryGetComponent<CharacterCreation.RanPieceTag>(out var own) ? own
                    : piece.GetComponentInParent<CharacterCreation.RanPieceTag>();
            // The key comes from the tag's Cps, else its Stem, else the piece name, else empty. It
            // is lower-cased for a case-insensitive substring match.
            string key = (tag != null ? tag.Cps ?? tag.Stem : null) ?? (piece != null ? piece.name : string.Empty) ?? string.Empty;
            string k = key.ToLowerInvariant();
            foreach (var entry in AblRootToMeshTable)
            {
                string sk = entry.Item1, needs = entry.Item2; float[] m = entry.Item3;
                // An empty first part matches on the second part alone, and an empty second part
                // on the first alone; otherwise both must appear. The first matching table row
                // wins.
                bool hit = sk.Length == 0 ? k.Contains(needs)
                    : needs.Length == 0 ? k.Contains(sk)
                    : k.Contains(sk) && k.Contains(needs);
                if (hit) return m;
            }
            return null;
        }

        /// <summary>(x,y,z,1)*M, DirectX row-vector (w = 1, all these rows have 0,0,0,1).</summary>
        private static Vector3 DxTransformPoint(Vector3 v, float[] m)
        {
            // Treats the array as row-major with the point as a row vector, so translation comes
            // from elements 12 to 14. The fourth column is not read.
            return new Vector3(
                v.x * m[0] + v.y * m[4] + v.z * m[8] + m[12],
                v.x * m[1] + v.y * m[5] + v.z * m[9] + m[13],
                v.x * m[2] + v.y * m[6] + v.z * m[10] + m[14]);
        }

        /// <summary>
        /// Follow the mesh after skinning: the nearest vertex of a plain or skinned
        /// mesh, else the nearest bind bone, else the authored point on the piece.
        /// </summary>
        private static Func<Vector3> BindToMesh(GameObject pieceObject, Vector3 authored)
        {
            // Vertices are compared with the authored point as they are stored in the mesh, so the
            // point is taken to be in mesh-local space. Meshes that are missing or not
            // CPU-readable are skipped.
            MeshFilter bestFilter = null; int bestVertex = -1; float bestFilterD = float.MaxValue;
            foreach (var filter in pieceObject.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh; if (mesh == null || !mesh.isReadable) continue;
                var vs = mesh.vertices;
                for (int i = 0; i < vs.Length; i++)
                {
                    float d = (vs[i] - authored).sqrMagnitude;
                    if (d < bestFilterD) { bestFilterD = d; bestFilter = filter; bestVertex = i; }
                }
            }
            SkinnedMeshRenderer bestSkin = null; int bestSkinVertex = -1; float bestSkinD = float.MaxValue;
            foreach (var skin in pieceObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = skin.sharedMesh; if (mesh == null || !mesh.isReadable) continue;
                var vs = mesh.vertices;
                for (int i = 0; i < vs.Length; i++)
                {
                    float d = (vs[i] - authored).sqrMagnitude;
                    if (d < bestSkinD) { bestSkinD = d; bestSkin = skin; bestSkinVertex = i; }
                }
            }
            // On a tie the plain mesh wins over the skinned one. A static vertex then simply
            // follows its filter's transform.
            if (bestFilter != null && bestFilterD <= bestSkinD)
            {
                var xf = bestFilter.transform;
                var local = bestFilter.sharedMesh.vertices[bestVertex];
                // Captures the transform and local vertex, so each call gives the vertex's current
                // world position.
                return () => xf.TransformPoint(local);
            }
            if (bestSkin != null)
            {
                var mesh = bestSkin.sharedMesh;
                var local = mesh.vertices[bestSkinVertex];
                var bones = bestSkin.bones; var binds = mesh.bindposes;
                var weights = mesh.boneWeights;
                // Skinned meshes without bone weights or bones stay with the piece.
                if (weights == null || weights.Length == 0 || bones == null || bones.Length == 0)
                {
                    var pieceTransform = pieceObject.transform;
                    return () => pieceTransform.TransformPoint(local);
                }
                // A vertex index beyond the weight array falls back to full weight on bone 0.
                var bone = bestSkinVertex < weights.Length ? weights[bestSkinVertex]
                    : new BoneWeight { boneIndex0 = 0, weight0 = 1f };
                // Linear blend skinning, recomputed on each call: every valid influence adds its
                // bone-matrix-times-bindpose result scaled by its weight.
                return () =>
                {
                    Vector3 p = Vector3.zero;
                    AddBone(bones, binds, local, bone.boneIndex0, bone.weight0, ref p);
                    AddBone(bones, binds, local, bone.boneIndex1, bone.weight1, ref p);
                    AddBone(bones, binds, local, bone.boneIndex2, bone.weight2, ref p);
                    AddBone(bones, binds, local, bone.boneIndex3, bone.weight3, ref p);
                    return p;
                };
            }
            // Reached when no readable vertex was found. Unless the piece counts as rigid and not
            // animated, it binds to the nearest bind bone instead.
            if ((!RanTracePoint.IsRigidPiece(pieceObject) || RanTracePoint.IsAnimatedRig(pieceObject))
                && RanTracePoint.NearestBindBone(
                    pieceObject.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                    authored, out var rigid, out int bind, out bool root))
            {
                if (root)
                {
                    var rb = rigid.rootBone;
                    // Yields the origin once the root bone has been destroyed.
                    return () => rb != null ? rb.position : Vector3.zero;
                }
                var boneT = rigid.bones[bind];
                var binding = rigid.sharedMesh.bindposes[bind];
                // The bone's world matrix times its bindpose carries the authored point along with
                // that bone's animation.
                return () => boneT != null ? (boneT.localToWorldMatrix * binding).MultiplyPoint3x4(authored) : Vector3.zero;
            }
            var root2 = pieceObject.transform;
            // Last fallback: the authored point moves rigidly with the piece's root transform.
            return () => root2.TransformPoint(authored);
        }

        private static void AddBone(Transform[] bones, Matrix4x4[] binds,
                                    Vector3 local, int b, float w, ref Vector3 pos)
        {
            // Influences with no weight, a bad index or a destroyed bone add nothing.
            if (w <= 0f || bones == null || b < 0 || b >= bones.Length || b >= binds.Length || bones[b] == null) return;
            pos += (bones[b].localToWorldMatrix * binds[b]).MultiplyPoint3x4(local) * w;
        }

        /// <summary>
        /// Looks a bone up by its name, then with spaces as underscores, then with
        /// underscores as spaces.
        /// </summary>
        public static Transform FindBone(Dictionary<string, Transform> skeleton, string name)
        {
            // Null or empty names and a missing skeleton give null without any lookup.
            if (skeleton == null || string.IsNullOrEmpty(name)) return null;
            if (skeleton.TryGetValue(name, out var t)) return t;
            // Example: "Bip01 Spine" is retried as "Bip01_Spine", and "Bip01_Spine" as "Bip01
            // Spine".
            string alt = name.Replace(' ', '_');
            if (skeleton.TryGetValue(alt, out t)) return t;
            alt = name.Replace('_', ' ');
            return skeleton.TryGetValue(alt, out t) ? t : null;
        }

        // ---- rendering -------------------------

        private void BuildRenderers(Texture2D t1, Texture2D t2)
        {
            // The trail flag selects the material variant used for Line2Bone.
            bool trail = kind == Kind.Line2Bone;
            for (int i = 0; i < 2; i++)
            {
                var tex = i == 0 ? t1 : t2;
                if (i == 1 && kind != Kind.Line2Bone) break;   // second texture only on Line2Bone
                var go = new GameObject("list" + i); go.transform.SetParent(transform, false);
                meshes[i] = new Mesh { name = "particles" };
                // Marked dynamic because Commit rewrites the mesh every frame.
                meshes[i].MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                renderers[i] = go.AddComponent<MeshRenderer>();
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
                materials[i] = RanCharEffectMaterials.Particle(tex, trail);
                renderers[i].sharedMaterial = materials[i];
            }
        }

        /// <summary>
        /// Destroys the meshes created in BuildRenderers when the set goes away.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var m in meshes) if (m != null) Destroy(m);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A set dies with its character. The Particle and BonePos checks below do the same
            // when their piece or bone is lost.
            if (character == null) { Destroy(gameObject); return; }
            // Particle : the piece this set is welded to has gone.
            if (kind == Kind.Particle && piece == null) { Destroy(gameObject); return; }
            if (kind == Kind.BonePos && posBone == null) { Destroy(gameObject); return; }
            if (kind == Kind.Line2Bone) UpdateLine2Bone(dt);
            else if (kind == Kind.BonePos) UpdateBonePos(dt);
            else UpdateChain(dt);
        }

        // ------------------------- Basic : Line2Bone

        // Unless UseAbsolute is set, the particles live in character space and
        // move along with the character.
        private void UpdateLine2Bone(float dt)
        {
            var cpos = character.position;
            // charMoveDir is the previous position minus the current one, so it points against the
            // character's motion. It stays zero on the first frame.
            if (started) charMoveDir = prevCharPos - cpos;
            else started = true;
            prevCharPos = cpos;

            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.Time += dt;
                if (p.Time >= p.Life) { particles.RemoveAt(i); continue; }
                // Without UseAbsolute, the position is rebuilt from the character's current
                // position plus the offset captured at spawn.
                if ((flag & UseAbsolute) == 0) p.Pos = cpos + p.CenterToPos;
                p.Rate = p.Time / p.Life;

                var ri = p.Color1;
                // Mode 2 drifts the tint toward color2 over life. Example: Color1.r 100, color.r
                // 0.2, color2.r 0.6 gives 100 + 0.4 * 255 * 0.5 = 151 at Rate 0.5.
                if (otherColor == 2)
                    ri = new Color32(
                        (byte)Mathf.Clamp(p.Color1.r + (color2.r - color.r) * 255f * p.Rate, 0, 255),
                        (byte)Mathf.Clamp(p.Color1.g + (color2.g - color.g) * 255f * p.Rate, 0, 255),
                        (byte)Mathf.Clamp(p.Color1.b + (color2.b - color.b) * 255f * p.Rate, 0, 255), 255);
                // a plateau: 0.3 .. 0.4 alpha = 1, fades in and out around it.
                float fade = p.Rate < 0.3f ? p.Rate / 0.3f
                           : p.Rate > 0.4f ? 1f - (p.Rate - 0.4f) / 0.6f : 1f;
                // Example: at Rate 0.7 the fade is 1 - 0.3 / 0.6 = 0.5, so alpha is half of
                // color.a.
                ri.a = (byte)(color.a * 255f * fade);
                p.Color = ri;
                // TexRotate only matters when withCamMove is off, and its velocity is then
                // non-zero.
                p.TexRotate += p.TexRotateVel * dt;
            }

            elapsedAdd += dt;
            // Emits in fixed ticks of about 1/30 s. Each tick resets the timer, so a long frame
            // still adds only one batch. Example: pec 70 adds 2.331 per tick.
            if (elapsedAdd > 0.0333f) { particleAdd += pec * 0.0333f; elapsedAdd = 0f; }

            // Segment lengths are remeasured each frame because the bones move.
            float total = 0f; var seg = new float[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            { seg[i] = (lines[i][0].position - lines[i][1].position).magnitude; total += seg[i]; }

            // Only whole particles are spawned; the fraction carries into the next frame.
            int want = (int)particleAdd; particleAdd -= want;
            if (want > 0 && total > 0f)
            {
                var cuts = new List<float>(want);
                // Cuts are uniform over the total length and sorted, so a single forward walk over
                // the segments places them all. Example: segments 2 and 3, cut 3.5: the walk
                // passes the first (acc 2), and t = 1.5 / 3 = 0.5 on the second.
                for (int i = 0; i < want; i++) cuts.Add(total * UnityEngine.Random.value);
                cuts.Sort();
                int line = 0; float acc = 0f;
                foreach (float cut in cuts)
                {
                    while (line < lines.Count && cut > acc + seg[line]) { acc += seg[line]; line++; }
                    // Guards a cut that lands past the last segment.
                    if (line >= lines.Count) break;
                    float t = seg[line] > 0f ? (cut - acc) / seg[line] : 0f;
                    var worldPos = Vector3.Lerp(lines[line][0].position, lines[line][1].position, t);
                    SpawnLine2Bone(worldPos, cpos);
                }
            }
            RenderLine2Bone();
        }

        /// <summary>
        /// A new trail particle: it rises mostly upward with a small sideways
        /// flick, pushed by the character's movement and slightly away from the
        /// character. Texture list 0 or 1 is a coin flip.
        /// </summary>
        private void SpawnLine2Bone(Vector3 worldPos, Vector3 charPos)
        {
            var p = new Particle { Pos = worldPos, CenterToPos = worldPos - charPos };
            var dir = new Vector3(
                UnityEngine.Random.Range(-1f, 1f) * 0.1f,
                UnityEngine.Random.value * 0.9f + 0.1f,
                UnityEngine.Random.Range(-1f, 1f) * 0.1f);
            dir += charMoveDir;
            dir += (worldPos - charPos).normalized * 0.05f;
            // Dir is used only to orient the quad in RenderLine2Bone. A zero direction falls back
            // to straight up.
            p.Dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.up;
            p.Life = life.x + (life.y - life.x) * UnityEngine.Random.value;
            p.Size = size.x + (size.y - size.x) * UnityEngine.Random.value;
            p.PosOffset = new Vector3(UnityEngine.Random.Range(-1f, 1f),
                UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * createLength;
            p.SizeBase = p.Size;
            // SizeDiff is the change from the start size to size.z times it.
            p.SizeDiff = p.Size * size.z - p.Size;

            var c = (Color32)color;
            var c2 = (Color32)color2;
            switch (otherColor)
            {
                case 1:   // between the two, per particle
                    float f = UnityEngine.Random.value;
                    c = new Color32(
                        (byte)Mathf.Clamp(c.r + (c2.r - c.r) * f, 0, 255),
                        (byte)Mathf.Clamp(c.g + (c2.g - c.g) * f, 0, 255),
                        (byte)Mathf.Clamp(c.b + (c2.b - c.b) * f, 0, 255), 255);
                    break;
                case 3:   // one or the other
                    if (UnityEngine.Random.value <= 0.5f) c = c2;
                    break;
            }
            p.Color1 = c;
            // Per-particle shift along the camera's forward axis, drawn from camDist.
            p.BoneToCamDist = UnityEngine.Random.Range(camDist.x, camDist.y);
            // withCamMove == 0: the texture spins on its own, independent of the camera.
            p.TexRotateVel = withCamMove ? 0f : UnityEngine.Random.Range(texRotate.x, texRotate.y);
            // Chooses which of the two meshes, and so which texture, draws this particle.
            p.TexList = UnityEngine.Random.value > 0.5f ? 0 : 1;
            particles.Add(p);
        }

        /// <summary>
        /// Builds the trail quads, one mesh per texture list, pulled toward the
        /// camera by each particle's camera distance.
        /// </summary>
        private void RenderLine2Bone()
        {
            // With no main camera nothing is rebuilt and the meshes keep their last contents.
            var cam = Camera.main; if (cam == null) return;
            var viewDir = cam.transform.forward;
            var viewUp = cam.transform.up;
            var viewRight = -cam.transform.right;
            var scaleXDiff = new Vector2(scaleX.y - scaleX.x, scaleY.y - scaleY.x);

            for (int list = 0; list < 2; list++)
            {
                // Both lists share the scratch buffers, so they are cleared before each list and
                // committed right after it.
                verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
                int shown = 0;
                foreach (var p in particles)
                {
                    if (p.TexList != list) continue;
                    // At most MaxFace quads per list; any further particles are not drawn this
                    // frame.
                    if (shown >= MaxFace) break;
                    float size = p.Size;
                    Vector3 vUp, vRight;
                    if (withCamMove)
                    {
                        // Projects the particle's direction onto the screen axes so the quad's
                        // long axis follows it on screen.
                        var v = new Vector2(Vector3.Dot(viewRight, p.Dir), Vector3.Dot(viewUp, p.Dir));
                        if (v.y < 0) v.y = -v.y;        // never below the horizon
                        v.y += 0.1f;                    // never flat along it
                        v.Normalize();
                        vUp = (viewRight * v.x + viewUp * v.y).normalized;
                        vRight = Vector3.Cross(viewDir, vUp).normalized;
                    }
                    else { vUp = p.Dir; vRight = new Vector3(-1f, 0f, 0f); }

                    vUp *= size; vRight *= size;
                    // Width grows linearly from scaleX.x at birth to scaleX.y at death.
                    float scaleXbase = scaleX.x + p.Rate * scaleXDiff.x;
                    // The top and bottom edges slide along the quad's up axis by scaleY.x and
                    // scaleY.y times Rate. scaleY.z is a fixed offset.
                    var sUp = vUp * scaleY.x * p.Rate;
                    var sUp2 = vUp * scaleY.y * p.Rate;
                    var sUp3 = vUp * scaleY.z;
                    // Moved along the camera's forward axis by BoneToCamDist; a negative value
                    // brings the quad nearer the camera.
                    var tri = p.Pos + viewDir * p.BoneToCamDist;

                    Vector3 v0, v1, v2, v3;
                    if (withCamMove)
                    {
                        v0 = tri + vUp + sUp + sUp3 + vRight * scaleXbase;
                        v1 = tri + vUp + sUp + sUp3 - vRight * scaleXbase;
                        v2 = tri - vUp + sUp2 + sUp3 + vRight * scaleXbase;
                        v3 = tri - vUp + sUp2 + sUp3 - vRight * scaleXbase;
                    }
                    else
                    {
                        // Corner offsets are taken into camera space, turned by TexRotate about
                        // the view axis, and brought back, which spins the quad in the screen
                        // plane.
                        var q = Quaternion.LookRotation(viewDir, viewUp);
                        var qr = q * Quaternion.AngleAxis(p.TexRotate * Mathf.Rad2Deg, Vector3.forward);
                        var center = tri + sUp + sUp3;
                        var centerDn = tri + sUp2 + sUp3;
                        v0 = center + qr * (Quaternion.Inverse(q) * (vUp + vRight * scaleXbase));
                        v1 = center + qr * (Quaternion.Inverse(q) * (vUp - vRight * scaleXbase));
                        v2 = centerDn + qr * (Quaternion.Inverse(q) * (-vUp + vRight * scaleXbase));
                        v3 = centerDn + qr * (Quaternion.Inverse(q) * (-vUp - vRight * scaleXbase));
                    }
                    AddQuad(v0, v1, v2, v3, p.Color, p.Rate);
                    shown++;
                }
                Commit(list);
            }
        }

        // ------------------------- Basic : Entire / BoneList / Particle

        private void UpdateChain(float dt)
        {
            // Guards against a chain emptied after Attach.
            if (chain.Count == 0) { Destroy(gameObject); return; }
            // a frame-rate hitch must not fire a burst
            if (dt > 0.033f) dt = 0.033f;

            var pieceMatrix = piece != null ? piece.localToWorldMatrix : Matrix4x4.identity;
            foreach (var bp in chain)
            {
                // A BoneList point with Vertex set is Base in that bone's space; otherwise it is
                // the bone's origin. Particle points use their mesh binding when there is one.
                if (kind == Kind.BoneList) bp.Pos = bp.Vertex ? bp.Bone.TransformPoint(bp.Base) : bp.Bone.position;
                else bp.Pos = bp.World != null ? bp.World() : bp.Base;
            }
            // movement and size follow the piece's scale.
            float scale = kind == Kind.Particle && piece != null ? piece.lossyScale.y : 1f;

            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                bool alive;
                // With UseRemain, a particle first spends two frames in ComputeCreatePos finding a
                // start and end point. Only then does FrameMoveAbsolute age and move it.
                if ((flag & UseRemain) != 0)
                {
                    if (!p.Play) ComputeCreatePos(p);
                    alive = FrameMoveAbsolute(p, dt, scale);
                }
                else alive = FrameMoveChain(p, dt);
                if (!alive) particles.RemoveAt(i);
            }

            // Steady emission of pec per second, with the fraction carried between frames.
            particleAdd += pec * dt;
            int want = (int)particleAdd; particleAdd -= want;
            for (int i = 0; i < want; i++) SpawnChain();

            RenderChain(pieceMatrix, scale);
        }

        /// <summary>
        /// Fills a Particle list up front with about pec * average life particles
        /// whose ages are spread across their lives, so the effect starts in its
        /// steady state.
        /// </summary>
        private void Prewarm()
        {
            if (kind != Kind.Particle) return;
            if ((flag & UseRemain) != 0 || pec <= 0 || chain.Count < 2) return;
            // Example: pec 70 and life 1..2 give round(70 * 1.5) = 105 particles, capped at
            // MaxFace.
            int want = Mathf.Min(MaxFace, Mathf.RoundToInt(pec * (life.x + life.y) * 0.5f));
            for (int i = 0; i < want; i++)
            {
                SpawnChain();
                var p = particles[particles.Count - 1];
                // SpawnChain appends, so the last element is the particle just made.
                p.Time = UnityEngine.Random.value * p.Life;   // random age within its life
            }
        }

        private void SpawnChain()
        {
            // Starts at the first chain point and fully transparent until its first move gives it
            // a ramp color.
            var p = new Particle
            {
                Pos = chain[0].Pos, Color = new Color(0, 0, 0, 0),
                Life = life.x + (life.y - life.x) * UnityEngine.Random.value,
                Size = size.x + (size.y - size.x) * UnityEngine.Random.value,
                Rotate = rotate.y * UnityEngine.Random.value,
                RotateVel = rotate.x + (rotate.y - rotate.x) * UnityEngine.Random.value,
            };
            p.SizeBase = p.Size;
            p.SizeDiff = p.Size * size.z - p.Size;          // NOT size.y
            if (kind == Kind.BoneList)
                p.PosOffset = new Vector3(
                    UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(-1f, 1f)) * createLength;
            // Bit 4 gives each particle a fixed random offset, up to randomRange on each axis,
            // added at render.
            if ((flag & 4u) != 0)
                p.RandomRange = new Vector3(
                    UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(-1f, 1f)) * randomRange;
            // UseRemain particles get a speed and one fixed rate along the chain that gives their
            // emit point.
            if ((flag & UseRemain) != 0)
            {
                p.Velocity = velocity.x + (velocity.y - velocity.x) * UnityEngine.Random.value;
                p.FirstPosRate = UnityEngine.Random.value;
            }
            // Gives the particle a fixed random rate along the chain to stay at instead of
            // travelling.
            if ((flag & UseCreateRandomDontMove) != 0)
                p.PosRate = UnityEngine.Random.value;
            particles.Add(p);
        }

        /// <summary>ComputeBonePos, piecewise linear across the listed points.</summary>
        private Vector3 ChainPosAt(float rate)
        {
            // Rates must ascend. Each interval is half-open, so duplicate rates form an empty
            // interval and never divide by zero. Example: rates 0, 0.5, 1 and rate 0.25 give the
            // midpoint of the first two points. A rate outside every interval gives the first
            // point.
            for (int i = 1; i < chain.Count; i++)
            {
                if (rate < chain[i - 1].Rate || rate >= chain[i].Rate) continue;
                float inv = 1f / (chain[i].Rate - chain[i - 1].Rate);
                return chain[i - 1].Pos * ((chain[i].Rate - rate) * inv)
                     + chain[i].Pos * ((rate - chain[i - 1].Rate) * inv);
            }
            return chain[0].Pos;
        }

        // Moves the particle along the chain by its age, or holds it at its own
        // random point when UseCreateRandomDontMove is set.
        private bool FrameMoveChain(Particle p, float dt)
        {
            p.Time += dt;
            if (p.Time >= p.Life) return false;
            p.Rate = p.Time / p.Life;
            // The rate along the chain is either the particle's age or its fixed random spot.
            float at = (flag & UseCreateRandomDontMove) != 0 ? p.PosRate : p.Rate;
            p.Pos = ChainPosAt(at) + p.PosOffset;
            // With size.z equal to 1 the size never changes, so the lerp is skipped.
            if (size.z != 1f) p.Size = p.SizeBase + p.SizeDiff * p.Rate;
            p.Color = Ramp(p.Rate);
            return true;
        }

        // The first call records the start point; the next one takes the end
        // point, places the particle randomly between them and starts it moving
        // along that difference.
        private void ComputeCreatePos(Particle p)
        {
            // Both calls sample the same chain rate one frame apart, so DirDiff is how far that
            // point moved in one frame.
            if (!p.Pos1)
            {
                p.FirstPos = ChainPosAt(p.FirstPosRate) + p.PosOffset;
                p.Pos1 = true;
                return;
            }
            var lastPos = ChainPosAt(p.FirstPosRate) + p.PosOffset;
            // The spawn point is a random blend of the two samples.
            float hi = UnityEngine.Random.value;
            float lo = 1f - hi;
            p.DirDiff = lastPos - p.FirstPos;
            p.Pos = p.FirstPos * hi + lastPos * lo;
            p.Play = true;
        }

        private bool FrameMoveAbsolute(Particle p, float dt, float scale)
        {
            if (!p.Play) return true;           // waits for the first ComputeCreatePos
            p.Time += dt;
            if (p.Time >= p.Life) return false;
            p.Rate = p.Time / p.Life;
            // Keeps drifting by the sampled frame-to-frame motion, scaled by its speed and the
            // piece's vertical scale.
            p.Pos += p.DirDiff * p.Velocity * dt * scale;
            if (size.z != 1f) p.Size = p.SizeBase + p.SizeDiff * p.Rate;
            p.Color = Ramp(p.Rate);
            return true;
        }

        private Color Ramp(float rate)
        {
            // Fades in over the first 20% of life and out over the last 20%. Example: rate 0.9
            // gives 0.5. The fade darkens the color, and alpha stays 1.
            float fade = rate < 0.2f ? rate / 0.2f
                       : rate > 0.8f ? 1f - (rate - 0.8f) / 0.2f : 1f;
            return new Color(color.r * fade, color.g * fade, color.b * fade, 1f);
        }

        /// <summary>
        /// Camera-facing quads in the list's own order.
        /// </summary>
        private void RenderChain(Matrix4x4 pieceMatrix, float scale)
        {
            var cam = Camera.main; if (cam == null) return;
            var camRot = cam.transform.rotation;
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
            int shown = 0;
            foreach (var p in particles)
            {
                // Particles still collecting their start and end points are not drawn.
                if ((flag & UseRemain) != 0 && !p.Play) continue;
                if (shown >= MaxFace) break;
                Vector3 at = p.Pos;
                if ((flag & 4u) != 0) at += p.RandomRange * scale;

                Vector3 v0, v1, v2, v3;
                if ((flag & UseRotate) != 0)
                {
                    // Spin is advanced here in rendering, so it still advances in frames whose
                    // update dt was clamped.
                    p.Rotate += p.RotateVel * Time.deltaTime;
                    float s = p.Size * scale;
                    // Corners sit on a circle of radius s at quarter turns: top, right, left,
                    // bottom when Rotate is 0. That order keeps AddQuad's two triangles covering
                    // the square.
                    v0 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate), s * Mathf.Cos(p.Rotate), 0f));
                    v1 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate + 1.5707964f), s * Mathf.Cos(p.Rotate + 1.5707964f), 0f));
                    v2 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate + 4.712389f), s * Mathf.Cos(p.Rotate + 4.712389f), 0f));
                    v3 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate + 3.1415927f), s * Mathf.Cos(p.Rotate + 3.1415927f), 0f));
                }
                else
                {
                    float s = p.Size * scale;
                    v0 = at + (camRot * new Vector3(-s, s, 0)); v1 = at + (camRot * new Vector3(s, s, 0));
                    v2 = at + (camRot * new Vector3(-s, -s, 0)); v3 = at + (camRot * new Vector3(s, -s, 0));
                }
                AddQuad(v0, v1, v2, v3, p.Color, p.Rate);
                shown++;
            }
            Commit(0);
        }

        // ------------------------- Basic : BonePos

        private void UpdateBonePos(float dt)
        {
            // Clamping dt keeps a hitch from firing a large burst.
            if (dt > 0.033f) dt = 0.033f;
            // Flag bit 2 adds the authored local offset, in the bone's space, to every particle.
            var offset = (flag & 2u) != 0 ? posLocal : Vector3.zero;
            bool remain = (flag & UseRemain) != 0;

            if (remain)
            {
                // About every 1/30 s, each waiting particle records its bone-space point in world
                // space: start point first, end point next. Then it begins moving.
                elapsedAdd += dt;
                if (elapsedAdd >= 0.0333f)
                {
                    elapsedAdd = 0f;
                    foreach (var p in particles)
                    {
                        if (p.Play) continue;
                        // A waiting particle's Pos still holds its bone-local spawn point, Dir *
                        // createLength.
                        var pos = posBone.TransformPoint(p.Pos + offset);
                        if (!p.Pos1) { p.FirstPos = pos; p.Pos1 = true; continue; }

                        float frand = UnityEngine.Random.value;
                        p.DirDiff = pos - p.FirstPos;
                        p.Pos = p.FirstPos * frand + pos * (1f - frand);
                        p.Play = true;
                    }
                }
            }

            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                if (remain && !p.Play) continue;
                p.Time += dt;
                if (p.Time >= p.Life) { particles.RemoveAt(i); continue; }
                p.Rate = p.Time / p.Life;
                // Without UseRemain, Pos stays in bone space and is moved along its random Dir.
                // RenderBonePos turns it into world space.
                if (!remain)
                {
                    if (size.z != 1f) p.Size = p.SizeBase + p.SizeDiff * p.Rate;
                    // FirstPosRate holds the start speed and PosRate the change over life.
                    // Example: speed 2 with velocity3.z 0.5 gives -1, so the speed is 1.5 at Rate
                    // 0.5.
                    if (velocity3.z != 1f) p.Velocity = p.FirstPosRate + p.PosRate * p.Rate;
                    p.Pos += p.Dir * p.Velocity * dt;
                }
                else p.Pos += p.DirDiff * p.Velocity * dt;
                p.Color = Ramp(p.Rate);
            }

            particleAdd += pec * dt;
            int want = (int)particleAdd; particleAdd -= want;
            for (int i = 0; i < want; i++)
            {
                // Dir is a random point in a unit cube, not normalized, so spawn distance and
                // speed vary with its length.
                var p = new Particle
                {
                    Dir = new Vector3(
                        UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f),
                        UnityEngine.Random.Range(-1f, 1f)),
                    Life = life.x + (life.y - life.x) * UnityEngine.Random.value,
                    Size = size.x + (size.y - size.x) * UnityEngine.Random.value,
                    Velocity = velocity3.x + (velocity3.y - velocity3.x) * UnityEngine.Random.value,
                    Rotate = rotate.y * UnityEngine.Random.value,
                    RotateVel = rotate.x + (rotate.y - rotate.x) * UnityEngine.Random.value,
                    Color = new Color(0, 0, 0, 0)
                };
                p.Pos = p.Dir * createLength;
                p.SizeBase = p.Size; p.SizeDiff = p.Size * size.z - p.Size;
                // For BonePos these two fields store the start speed and its change over life.
                p.FirstPosRate = p.Velocity;
                p.PosRate = p.Velocity * velocity3.z - p.Velocity;
                particles.Add(p);
            }
            RenderBonePos(offset, remain);
        }

        private void RenderBonePos(Vector3 offset, bool remain)
        {
            var cam = Camera.main; if (cam == null) return;
            var camRot = cam.transform.rotation;
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
            int shown = 0;
            foreach (var p in particles)
            {
                if (remain && !p.Play) continue;
                if (shown >= MaxFace) break;
                // UseRemain positions are already in world space; others are bone-local.
                var at = remain ? p.Pos : posBone.TransformPoint(p.Pos + offset);
                Vector3 v0, v1, v2, v3;
                float s = p.Size;
                if ((flag & UseRotate) != 0)
                {
                    p.Rotate += p.RotateVel * Time.deltaTime;
                    v0 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate), s * Mathf.Cos(p.Rotate), 0f));
                    v1 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate + 1.5707964f), s * Mathf.Cos(p.Rotate + 1.5707964f), 0f));
                    v2 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate + 4.712389f), s * Mathf.Cos(p.Rotate + 4.712389f), 0f));
                    v3 = at + (camRot * new Vector3(s * Mathf.Sin(p.Rotate + 3.1415927f), s * Mathf.Cos(p.Rotate + 3.1415927f), 0f));
                }
                else
                {
                    v0 = at + (camRot * new Vector3(-s, s, 0)); v1 = at + (camRot * new Vector3(s, s, 0));
                    v2 = at + (camRot * new Vector3(-s, -s, 0)); v3 = at + (camRot * new Vector3(s, -s, 0));
                }
                AddQuad(v0, v1, v2, v3, p.Color, p.Rate);
                shown++;
            }
            Commit(0);
        }

        // ------------------------- mesh ----

        private void AddQuad(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, Color32 c, float rate)
        {
            // With no flipbook, the quad spans the whole texture.
            Vector2 u0 = Vector2.zero, u1 = new Vector2(1f, 0f), u2 = new Vector2(0f, 1f), u3 = Vector2.one;
            if ((flag & UseSequence) != 0 && fullGrid > 0)
            {
                // Frame index from life fraction. Example: fullGrid 8, col 4, rate 0.7 gives index
                // 5, so ou = 0.25 and ov = 0.5. An index at or past the grid end adds no quad.
                int index = (int)(fullGrid * rate);
                if (index >= fullGrid) return;
                float ou = (index % col) / (float)col, ov = (index / col) / (float)row;
                u0 = new Vector2(ou, ov); u1 = new Vector2(ou + offW, ov);
                u2 = new Vector2(ou, ov + offH); u3 = new Vector2(ou + offW, ov + offH);
            }
            // Base index of this quad's four vertices within the buffers.
            int b = verts.Count;
            verts.Add(v0); verts.Add(v1); verts.Add(v2); verts.Add(v3);
            cols.Add(c); cols.Add(c); cols.Add(c); cols.Add(c);
            uvs.Add(u0); uvs.Add(u1); uvs.Add(u2); uvs.Add(u3);
            // Two triangles, (0,1,2) and (1,3,2), sharing the 1–2 diagonal.
            tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
            tris.Add(b + 1); tris.Add(b + 3); tris.Add(b + 2);
        }

        private void Commit(int list)
        {
            // Commit(1) on a kind with one list finds no mesh and does nothing.
            var m = meshes[list]; if (m == null) return;
            m.Clear();
            if (verts.Count > 0)
            {
                // The quads are built in world space; store them in the
                // renderer's local space.
                var worldToRenderer = renderers[list] != null ? renderers[list].transform : null;
                if (worldToRenderer != null)
                    for (int i = 0; i < verts.Count; i++) verts[i] = worldToRenderer.InverseTransformPoint(verts[i]);
                m.SetVertices(verts);
                // Every vertex gets the same backward normal.
                FillNormals(verts.Count);
                m.SetNormals(normals);
                m.SetColors(cols);
                m.SetUVs(0, uvs);
                m.SetTriangles(tris, 0);
                m.RecalculateBounds();
            }
            // An empty list hides its renderer.
            if (renderers[list] != null) renderers[list].enabled = verts.Count > 0;
        }

        /// <summary>
        /// Grows or trims the shared static list to exactly n entries, so SetNormals matches the
        /// vertex count.
        /// </summary>
        private static void FillNormals(int n)
        {
            while (normals.Count < n) normals.Add(Vector3.back);
            if (normals.Count > n) normals.RemoveRange(n, normals.Count - n);
        }

        // ---- fields --------------------------

        private const int MaxFace = 500;
        /// <summary>
        /// Bits of flag. Chain and BonePos kinds test 4u and 2u directly by value.
        /// </summary>
        private const uint UseRemain = 1u;
        private const uint UseAbsolute = 2u;
        private const uint UseRandomRange = 4u;
        private const uint UseSequence = 8u;
        private const uint UseRotate = 16u;
        private const uint UseCreateRandomDontMove = 32u;
        /// <summary>
        /// Same bit value as UseAbsolute. Line2Bone reads bit 2 as absolute space; BonePos reads it
        /// as the bone offset switch.
        /// </summary>
        private const uint UseBoneOffsetPos = 2u;

        private Kind kind;
        private uint flag;
        private RanCharEffectManifest.Effect def;
        private Transform character;
        private Transform piece;
        private Transform posBone;
        private Vector3 posLocal;
        private Vector3 velocity3;
        /// <summary>
        /// The fractional part of spawns owed, carried between frames.
        /// </summary>
        private float particleAdd;
        /// <summary>
        /// Timer for the roughly 1/30 s ticks in Line2Bone emission and BonePos start and end
        /// sampling.
        /// </summary>
        private float elapsedAdd;
        private Vector3 prevCharPos;
        private Vector3 charMoveDir;
        private bool started;
        private int pec;
        /// <summary>
        /// 1 blends the two colors per particle, 2 drifts toward color2 over life, 3 picks one of
        /// them. Any other value keeps color.
        /// </summary>
        private int otherColor;
        private int col;
        private int row;
        private float createLength;
        private float shake;
        private float randomRange;
        private Vector2 life;
        private Vector2 scaleX;
        private Vector2 rotate;
        private Vector2 velocity;
        private Vector2 camDist;
        private Vector2 texRotate;
        private Vector3 size;
        private Vector3 scaleY;
        private Color color;
        private Color color2;
        private bool withCamMove;
        /// <summary>
        /// Cell count of the flipbook grid; 0 when UseSequence is off.
        /// </summary>
        private int fullGrid;
        private float offW;
        private float offH;

        /// <summary>
        /// Live particles, iterated backwards when removing.
        /// </summary>
        private readonly List<Particle> particles = new List<Particle>();
        /// <summary>
        /// Ordered chain points that BoneList and Particle kinds emit along.
        /// </summary>
        private readonly List<BonePos> chain = new List<BonePos>();
        /// <summary>
        /// Resolved bone pairs; each is one Line2Bone segment.
        /// </summary>
        private readonly List<Transform[]> lines = new List<Transform[]>();
        /// <summary>
        /// Index 0 serves every kind; index 1 exists only for Line2Bone.
        /// </summary>
        private Material[] materials = new Material[2];
        private Mesh[] meshes = new Mesh[2];
        private MeshRenderer[] renderers = new MeshRenderer[2];
        /// <summary>
        /// Scratch buffers rebuilt for each mesh in AddQuad and emptied before each build.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Color32> cols = new List<Color32>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        // Name part, second name part (may be empty), row-major 4x4 matrix.
        private static readonly ValueTuple<string, string, float[]>[] AblRootToMeshTable =
        {
            new ValueTuple<string, string, float[]>("gun_l1202", "dark", new float[]
                { 0f, 2.567892f, 0f, 0f, 0f, 0f, 2.567892f, 0f, 2.567892f, 0f, 0f, 0f, 27.089762f, -0.721819f, -2.581466f, 1f }),
            new ValueTuple<string, string, float[]>("gun_s1202", "dark", new float[]
                { 0f, 3.965051f, 0f, 0f, 0f, 0f, 3.96505f, 0f, -3.96505f, 0f, 0f, 0f, -4.969337f, -1.643306f, -12.950798f, 1f }),
            new ValueTuple<string, string, float[]>("sgl0018", "", new float[]
                { 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, -0.675937f, 4.470355f, 1f }),
            new ValueTuple<string, string, float[]>("sgp0018", "", new float[]
                { 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, -0.675937f, 4.470355f, 1f }),
            new ValueTuple<string, string, float[]>("mc_ks_weapon_02", "", new float[]
                { 1f, 0f, 0f, 0f, 0f, -1f, 0f, 0f, 0f, 0f, -1f, 0f, -0.046776f, -0.272803f, -14.075015f, 1f }),
            new ValueTuple<string, string, float[]>("mc_sc_weapon_02", "", new float[]
                { 0f, 0f, -1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 0f, 4.182284f, 0f, 0f, 1f }),
        };

        /// <summary>
        /// Static and shared by every instance. It only ever holds Vector3.back, resized per
        /// Commit.
        /// </summary>
        private static readonly List<Vector3> normals = new List<Vector3>();

        /// <summary>
        /// One particle's state. Different kinds use different subsets of the fields.
        /// </summary>
        private sealed class Particle
        {
            public Vector3 Pos;
            public Vector3 CenterToPos;
            public Vector3 Dir;
            public Vector3 PosOffset;
            public Vector3 RandomRange;
            public Vector3 FirstPos;
            public Vector3 DirDiff;
            public float Life;
            public float Time;
            public float Size;
            public float SizeBase;
            public float SizeDiff;
            public float Rate;
            public float Rotate;
            public float RotateVel;
            public float TexRotate;
            public float TexRotateVel;
            public float BoneToCamDist;
            public float Velocity;
            /// <summary>
            /// The chain rate for UseRemain spawns in chain kinds; the start speed in BonePos.
            /// </summary>
            public float FirstPosRate;
            public float PosRate;
            public Color Color;
            public Color32 Color1;
            public int TexList;
            /// <summary>
            /// Set once the start and end points are known and the particle has begun moving.
            /// </summary>
            public bool Play;
            /// <summary>
            /// Set once the start point has been recorded.
            /// </summary>
            public bool Pos1;
        }

        /// <summary>
        /// One point of a chain. Pos is refreshed every frame in UpdateChain.
        /// </summary>
        private sealed class BonePos
        {
            public Transform Bone;
            public bool Vertex;
            public Vector3 Base;
            /// <summary>
            /// Position along the chain; points must be in ascending order of it.
            /// </summary>
            public float Rate;
            public Vector3 Pos;
            /// <summary>
            /// Mesh binding for Particle points; when null, the fixed Base is used.
            /// </summary>
            public Func<Vector3> World;
        }
    }
}
