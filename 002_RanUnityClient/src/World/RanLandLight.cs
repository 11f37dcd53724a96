/*
 * Loads per-map lighting records from a pipe-separated text resource into a lazily built,
 * case-insensitive table. At runtime it uses those records to move terrain and piece renderers
 * onto the RAN/Land shader. ConvertTerrain looks up the map's record, swaps URP or Standard
 * materials through a shared source-to-copy cache, rebuilds the global point-light grid textures,
 * and builds static-shadow overlay meshes from a binary resource. ConvertPieces swaps materials in
 * mode 1 and gives each lit renderer a property block holding its two nearest point lights.
 * Publish and PublishFog push sun colors, the night blend and fog as global shader values. The
 * cache, grid textures and shadow-owned objects are static and outlive a map; what was destroyed
 * is released at the start of the next conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// "Classic" lighting for converted map terrain.
    ///
    /// Baked in the export (map-lights.txt): one sun per style (noon / night),
    /// the map's point lights and its static-shadow list.
    ///
    /// Runtime part of this file: terrain and piece materials swap to RAN/Land,
    /// point lights are packed into grid textures for the shader, and the map's
    /// static shadows are built as overlay meshes under the terrain.
    /// </summary>
    public static class RanLandLight
    {
        /// <summary>
        /// Holds one record per asset key, filled in by whichever rows name that key; fields
        /// without a row keep their defaults.
        /// </summary>
        public sealed class MapLights
        {
            /// <summary>Map flag WhenDayPointLightValue_Off.</summary>
            public bool WhenDayPointOff;
            /// <summary>Night is on this map (otherwise night keeps the noon color).</summary>
            public bool NightAndDay = true;
            /// <summary>The terrain is an octree (land mode 2).</summary>
            public bool OctreeTerrain;
            /// <summary>
            /// Set by any S row whose style field is not exactly "night"; a later row for the same
            /// style overwrites an earlier one.
            /// </summary>
            public RanSunTable.Sun Noon;
            public RanSunTable.Sun Night;
            /// <summary>
            /// The position of a light in this list is the index written into the grid texture and
            /// the column it occupies in the light texture, so order matters.
            /// </summary>
            public readonly List<Point> Points = new List<Point>();
            /// <summary>Static-shadow asset names.</summary>
            public readonly List<string> Shadows = new List<string>();
        }

        /// <summary>
        /// Range is a radius used by the grid build, the piece broad phase and the shader (as the w
        /// of the position); Att reaches the shader with w set to 0.
        /// </summary>
        public struct Point
        {
            public Vector3 Pos;
            public Color Diffuse;
            public Color Ambient;
            public float Range;
            public Vector3 Att;
        }

        /// <summary>Key: asset name with extension, e.g. "1_0.map".</summary>
        private static Dictionary<string, MapLights> table;

        /// <summary>
        /// Loads the table on first use. Returns null for a null asset or for a key no row
        /// mentioned; lookup ignores case.
        /// </summary>
        public static MapLights For(string asset)
        {
            Load();
            return asset != null && table.TryGetValue(asset, out var m) ? m : null;
        }

        private static void Load()
        {
            // The table is assigned before the resource is read, so a missing resource leaves an
            // empty table and is not looked for again.
            if (table != null)
            {
                return;
            }
            table = new Dictionary<string, MapLights>(StringComparer.OrdinalIgnoreCase);
            var asset = Resources.Load<TextAsset>("World/map-lights");
            if (asset == null)
            {
                Debug.LogWarning("[RAN Land] Resources/World/map-lights.txt ไม่มี - รัน tools/assets/world/export_lights.py");
                return;
            }
            // Splitting on '\n' and then trimming each line also strips the '\r' of CRLF files.
            foreach (var rawLine in asset.text.Split('\n'))
            {
                var line = rawLine.Trim();
                // Blank lines, lines under three characters and lines starting with '#' are
                // skipped.
                if (line.Length < 3 || line[0] == '#')
                {
                    continue;
                }
                // f[0] is the row type and f[1] the asset key, for example "1_0.map".
                var f = line.Split('|');
                if (f.Length < 3)
                {
                    continue;
                }
                // Any line with at least three fields creates the record, even an unknown type or
                // a row too short to use, so For then returns a record with defaults.
                if (!table.TryGetValue(f[1], out var m))
                {
                    table[f[1]] = m = new MapLights();
                }
                switch (f[0])
                {
                    // W row: f[4] and f[5] are flags that count as true only when exactly "1", and
                    // f[6] names the terrain kind. f[2] and f[3] are not read.
                    case "W":
                        if (f.Length >= 7)
                        {
                            m.WhenDayPointOff = f[4] == "1";
                            m.NightAndDay = f[5] == "1";
                            m.OctreeTerrain = f[6] == "octree";
                        }
                        break;
                    // S row: f[2] is the style, f[3] the direction "x,y,z", and f[4] and f[5] are
                    // RGB diffuse and ambient.
                    case "S":
                        if (f.Length >= 6)
                        {
                            var sun = new RanSunTable.Sun
                            {
                                Direction = ParseV3(f[3]),
                                Diffuse = ParseColor(f[4]),
                                Ambient = ParseColor(f[5]),
                                Valid = true
                            };
                            if (f[2] == "night")
                            {
                                m.Night = sun;
                            }
                            else
                            {
                                m.Noon = sun;
                            }
                        }
                        break;
                    // H row: f[2] is a shadow asset name. Duplicates are kept, and only the count
                    // of names is used elsewhere here.
                    case "H":
                        if (f.Length >= 3)
                        {
                            m.Shadows.Add(f[2].Trim());
                        }
                        break;
                    // P row: f[2] is the position, f[3] and f[4] are colors, f[5] is the range and
                    // f[7] the attenuation vector. f[6] is not read, and rows under eight fields
                    // are dropped.
                    case "P":
                        if (f.Length >= 8)
                        {
                            var att = ParseV3(f[7]);
                            m.Points.Add(new Point
                            {
                                Pos = ParseV3(f[2]),
                                Diffuse = ParseColor(f[3]),
                                Ambient = ParseColor(f[4]),
                                Range = Parse(f[5]),
                                Att = att
                            });
                        }
                        break;
                }
            }
        }

        // ------------------------------------------------------------------
        // Runtime: swap terrain materials to RAN/Land
        // ------------------------------------------------------------------

        private static Shader landShader;
        /// <summary>
        /// Property ids are computed once when the class initializes and reused on every material.
        /// </summary>
        private static readonly int LandModeId = Shader.PropertyToID("_LandMode");
        // source material -> converted RAN/Land material (per-load instances)
        private static readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();

        /// <summary>
        /// Shader.Find is cached only once it succeeds. While it returns null, both Convert entry
        /// points return early and try again on the next call.
        /// </summary>
        private static Shader LandShader
        {
            get
            {
                if (landShader == null)
                {
                    landShader = Shader.Find("RAN/Land");
                }
                return landShader;
            }
        }

        /// <summary>
        /// Swap every URP-lit material under a converted terrain GameObject to RAN/Land
        /// in terrain mode. BaseMap/ST, the _BaseColor tint and the blend state are kept.
        /// </summary>
        public static void ConvertTerrain(GameObject terrain, string asset)
        {
            if (terrain == null || LandShader == null)
            {
                return;
            }
            var m = For(asset);
            // octree terrain uses land mode 2
            float mode = m != null && m.OctreeTerrain ? 2f : 0f;
            // Pruning runs before swapping, so a cache entry whose source material was destroyed
            // cannot be matched, and its RAN/Land copy is destroyed.
            PruneCache();
            var swapped = 0;
            foreach (var r in terrain.GetComponentsInChildren<Renderer>(true))
            {
                // Swap returns 1 per renderer that had at least one material replaced, so this
                // counts renderers, not materials.
                swapped += Swap(r, mode);
                // Every renderer under the terrain stops casting and keeps receiving shadows,
                // whether or not any of its materials were swapped.
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = true;
            }
            // With no record or no point lights, BuildGrid zeroes the global grid size, which the
            // shader reads as no point lights.
            BuildGrid(m);
            var shadows = BuildStaticShadow(terrain, asset, m);
            Debug.Log($"[RAN Land] {asset}: terrain {swapped} material(s) -> RAN/Land mode {mode} "
                + $"(lights {(m != null ? m.Points.Count : 0)}, static shadow {shadows})");
        }

        /// <summary>
        /// Found lazily like the land shader; stays null when RAN/LandShadow is absent.
        /// </summary>
        private static Shader shadowShader;
        /// <summary>
        /// Prefix for the overlay child names, followed by the quad-group index and the texture
        /// name.
        /// </summary>
        private const string ShadowObjectName = "RanStaticShadow";
        // shadow overlay object -> mesh / material / texture it owns
        private static readonly List<KeyValuePair<GameObject, UnityEngine.Object>> shadowOwned = new List<KeyValuePair<GameObject, UnityEngine.Object>>();

        // Lift of the shadow quads above the terrain against z-fighting
        private const float ShadowLift = 0.06f;

        // Frees what belonged to shadow overlay objects that were destroyed
        private static void PruneShadows()
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (var i = shadowOwned.Count - 1; i >= 0; i--)
            {
                // Unity's overloaded equality makes a destroyed GameObject compare equal to null,
                // which marks its owned objects for release.
                if (shadowOwned[i].Key == null)
                {
                    var o = shadowOwned[i].Value;
                    // Textures come from Resources.Load and are unloaded. Meshes and materials
                    // were created here and are destroyed.
                    if (o is Texture2D texture)
                    {
                        // UnloadAsset frees the GPU memory of the
                        // Resources-loaded texture now
                        Resources.UnloadAsset(texture);
                    }
                    else if (o != null)
                    {
                        UnityEngine.Object.Destroy(o);
                    }
                    shadowOwned.RemoveAt(i);
                }
            }
        }

        // Static-shadow quads are drawn as an overlay child of the converted
        // terrain with the RAN/LandShadow shader
        private static Shader ShadowShader
        {
            get
            {
                if (shadowShader == null)
                {
                    shadowShader = Shader.Find("RAN/LandShadow");
                }
                return shadowShader;
            }
        }

        /// <summary>
        /// Returns the number of overlay objects built. Zero covers no record, no H rows, a missing
        /// shader or a missing data file.
        /// </summary>
        private static int BuildStaticShadow(GameObject terrain, string asset, MapLights m)
        {
            // Pruning runs first, even when this map has no shadows, so overlays from a replaced
            // terrain are freed.
            PruneShadows();
            if (m == null || m.Shadows.Count == 0)
            {
                return 0;
            }
            if (ShadowShader == null)
            {
                Debug.LogWarning("[RAN Land] ไม่มีเชเดอร์ RAN/LandShadow - ข้ามเงาพื้นอบไว้");
                return 0;
            }
            // The asset name keeps its extension, so "1_0.map" loads the resource
            // World/Shadow/1_0.map.
            var data = Resources.Load<TextAsset>("World/Shadow/" + asset);
            if (data == null)
            {
                Debug.LogWarning($"[RAN Land] {asset}: map-lights มีแถว H แต่ไม่มี Resources/World/Shadow/{asset}.bytes");
                return 0;
            }
            var built = 0;
            try
            {
                // Layout: the 4-char magic "RSH1", a uint32 group count, then for each group a
                // byte-length-prefixed texture name, uint32 vertex and index counts, three floats
                // per vertex, two UV floats per vertex, and uint32 indices.
                using var br = new System.IO.BinaryReader(new System.IO.MemoryStream(data.bytes));
                if (new string(br.ReadChars(4)) != "RSH1")
                {
                    throw new System.IO.InvalidDataException("magic");
                }
                // The quads are in world space; bring them into the terrain's local space
                var shift = terrain.transform.worldToLocalMatrix;
                // Any read past the end throws EndOfStreamException, which the catch below logs.
                var count = (int)br.ReadUInt32();
                for (var i = 0; i < count; i++)
                {
                    var texName = new string(br.ReadChars(br.ReadByte()));
                    var vertexCount = (int)br.ReadUInt32();
                    var indexCount = (int)br.ReadUInt32();
                    var vertices = new Vector3[vertexCount];
                    for (var v = 0; v < vertexCount; v++)
                    {
                        // The lift is added to the world Y before the transform, so the quads sit
                        // 0.06 world units above the terrain surface.
                        var p = new Vector3(br.ReadSingle(), br.ReadSingle() + ShadowLift, br.ReadSingle());
                        // The child is parented with an identity local transform, so mapping world
                        // points into terrain-local space puts each quad back at its stored world
                        // position.
                        vertices[v] = shift.MultiplyPoint3x4(p);
                    }
                    var uvs = new Vector2[vertexCount];
                    for (var v = 0; v < vertexCount; v++)
                    {
                        uvs[v] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    }
                    var indices = new int[indexCount];
                    for (var j = 0; j < indexCount; j++)
                    {
                        indices[j] = (int)br.ReadUInt32();
                    }
                    // The group's data is already read, so skipping a missing texture still leaves
                    // the stream at the start of the next group.
                    var tex = Resources.Load<Texture2D>("World/Shadow/" + texName);
                    if (tex == null)
                    {
                        Debug.LogWarning($"[RAN Land] {asset}: ไม่มี Resources/World/Shadow/{texName}");
                        continue;
                    }
                    // This sets wrapMode on the shared Resources texture itself.
                    tex.wrapMode = TextureWrapMode.Clamp;
                    var mesh = new Mesh
                    {
                        name = $"{asset} static shadow {i}",
                        indexFormat = vertexCount > 65535
                            ? UnityEngine.Rendering.IndexFormat.UInt32
                            : UnityEngine.Rendering.IndexFormat.UInt16
                    };
                    mesh.vertices = vertices;
                    mesh.uv = uvs;
                    // The final true makes Unity compute the mesh bounds from the vertices.
                    mesh.SetTriangles(indices, 0, true);
                    // Passing true releases the CPU-side copy, so the mesh can no longer be read
                    // from script.
                    mesh.UploadMeshData(true);
                    var material = new Material(ShadowShader)
                    {
                        name = $"{texName} (RAN/LandShadow)"
                    };
                    material.SetTexture("_ShadowTex", tex);
                    var obj = new GameObject($"{ShadowObjectName}_{i}_{texName}")
                    {
                        layer = terrain.layer
                    };
                    // worldPositionStays false keeps the identity local transform that the vertex
                    // conversion relies on.
                    obj.transform.SetParent(terrain.transform, false);
                    obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = obj.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = material;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    // The mesh, material and texture are each registered against the overlay
                    // object, so PruneShadows releases all three once it is destroyed.
                    shadowOwned.Add(new KeyValuePair<GameObject, UnityEngine.Object>(obj, mesh));
                    shadowOwned.Add(new KeyValuePair<GameObject, UnityEngine.Object>(obj, material));
                    shadowOwned.Add(new KeyValuePair<GameObject, UnityEngine.Object>(obj, tex));
                    built++;
                }
            }
            catch (Exception e)
            {
                // Groups built before the exception stay in the scene and are counted in the
                // return value.
                Debug.LogWarning($"[RAN Land] {asset}: อ่าน Shadow/{asset}.bytes ไม่ได้ ({e.Message}) - ข้ามเงาพื้นอบไว้");
            }
            finally
            {
                // release the native copy of the TextAsset
                Resources.UnloadAsset(data);
            }
            return built;
        }

        /// <summary>Renderers baked from .pi_ get the shader's point-light block.</summary>
        public static void ConvertPieces(GameObject pieces, string asset)
        {
            if (pieces == null || LandShader == null)
            {
                return;
            }
            var m = For(asset);
            // One block is reused for all renderers and cleared before each one is filled.
            var block = new MaterialPropertyBlock();
            var candidates = new List<KeyValuePair<float, int>>();
            var swapped = 0;
            var lightsSet = 0;
            foreach (var r in pieces.GetComponentsInChildren<Renderer>(true))
            {
                // Mode 1 also flips the texture V axis in Convert.
                swapped += Swap(r, 1);
                if (m == null || m.Points.Count == 0)
                {
                    continue;
                }
                var b = r.bounds;
                // This is the squared half-diagonal of the world-space bounds.
                var ext2 = b.extents.sqrMagnitude;
                candidates.Clear();
                for (var i = 0; i < m.Points.Count; i++)
                {
                    var p = m.Points[i];
                    var d2 = (p.Pos - b.center).sqrMagnitude;
                    // broad phase: light range sphere against the renderer's bounds
                    if (d2 <= p.Range * p.Range + ext2)
                    {
                        candidates.Add(new KeyValuePair<float, int>(d2, i));
                    }
                }
                if (candidates.Count == 0)
                {
                    continue;
                }
                // nearest first, so the two nearest are used
                candidates.Sort((a, c) => a.Key.CompareTo(c.Key));
                block.Clear();
                // The shader has exactly two slots. An unused second slot gets a zero position,
                // whose w of 0 marks it off.
                for (var n = 0; n < 2; n++)
                {
                    var key = n == 0 ? "_PieceLt0" : "_PieceLt1";
                    if (n < candidates.Count)
                    {
                        var p = m.Points[candidates[n].Value];
                        // The w component carries the range, and a w of 0 means the slot is off.
                        block.SetVector(key + "Pos", new Vector4(p.Pos.x, p.Pos.y, p.Pos.z, p.Range));
                        block.SetVector(key + "Dif", p.Diffuse);
                        block.SetVector(key + "Amb", p.Ambient);
                        block.SetVector(key + "Att", new Vector4(p.Att.x, p.Att.y, p.Att.z, 0f));
                    }
                    else
                    {
                        block.SetVector(key + "Pos", Vector4.zero); // w=0 -> off
                    }
                }
                // Renderers with no candidate light skip this call and keep whatever property
                // block they had.
                r.SetPropertyBlock(block);
                lightsSet++;
            }
            Debug.Log($"[RAN Land] {asset}: pieces {swapped} material(s) -> RAN/Land, {lightsSet} renderer(s) with point lights");
        }

        /// <summary>Hot-loading new maps replaces renderers; forget destroyed sources.</summary>
        private static void PruneCache()
        {
            // Dead keys are collected first, because the dictionary cannot change while it is
            // being enumerated.
            List<Material> dead = null;
            foreach (var kv in converted)
            {
                if (kv.Key == null)
                {
                    (dead ?? (dead = new List<Material>())).Add(kv.Key);
                }
            }
            if (dead == null)
            {
                return;
            }
            foreach (var key in dead)
            {
                if (converted.TryGetValue(key, out var mat) && mat != null)
                {
                    UnityEngine.Object.Destroy(mat);
                }
                converted.Remove(key);
            }
        }

        /// <summary>
        /// sharedMaterials returns an array copy. Replacing entries has no effect until the array
        /// is assigned back, which happens only when something changed.
        /// </summary>
        private static int Swap(Renderer r, float mode)
        {
            var mats = r.sharedMaterials;
            var changed = false;
            for (var i = 0; i < mats.Length; i++)
            {
                var src = mats[i];
                // Null slots, materials without a shader and materials already on RAN/Land are
                // left as they are.
                if (src == null || src.shader == null || src.shader == LandShader)
                {
                    continue;
                }
                var shaderName = src.shader.name;
                if (shaderName != "Universal Render Pipeline/Lit"
                    && shaderName != "Universal Render Pipeline/Simple Lit"
                    && shaderName != "Standard")
                {
                    continue;
                }
                // A cached copy is reused across renderers, so all renderers sharing a source
                // material share one RAN/Land material.
                if (!converted.TryGetValue(src, out var dst) || dst == null)
                {
                    dst = Convert(src, mode);
                    converted[src] = dst;
                }
                mats[i] = dst;
                changed = true;
            }
            if (changed)
            {
                r.sharedMaterials = mats;
            }
            return changed ? 1 : 0;
        }

        private static Material Convert(Material src, float mode)
        {
            var mat = new Material(LandShader) { name = src.name + " (RAN/Land)" };
            // Prefers the URP _BaseMap, falls back to Standard's _MainTex, and otherwise uses no
            // texture.
            var baseMap = src.HasProperty("_BaseMap") ? src.GetTexture("_BaseMap")
                : (src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null);
            mat.SetTexture("_BaseMap", baseMap);
            // Scale and offset are read only from _BaseMap. A source with only _MainTex gets a
            // scale of (1,1) and an offset of (0,0).
            var st = src.HasProperty("_BaseMap") ? src.GetTextureScale("_BaseMap") : Vector2.one;
            var off = src.HasProperty("_BaseMap") ? src.GetTextureOffset("_BaseMap") : Vector2.zero;
            // Mode 1 mirrors V. An offset of 0.25 with a scale of 2 becomes an offset of 0.75 with
            // a scale of -2.
            if (mode == 1f)
            {
                off.y = 1f - off.y;
                st.y = -st.y;
            }
            mat.SetTextureScale("_BaseMap", st);
            mat.SetTextureOffset("_BaseMap", off);
            if (src.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", src.GetColor("_BaseColor"));
            }
            // Standard has no _AlphaClip/_Surface; its _Mode is 0 opaque, 1 cutout, 2 fade, 3 transparent.
            var standardSrc = src.shader.name == "Standard" && src.HasProperty("_Mode");
            // Alpha clipping is on when the URP toggle is above 0.5, or when a Standard source is
            // in cutout mode (1).
            var alphaClip = (src.HasProperty("_AlphaClip") && src.GetFloat("_AlphaClip") > 0.5f)
                            || (standardSrc && Mathf.Approximately(src.GetFloat("_Mode"), 1f));
            mat.SetFloat("_AlphaClip", alphaClip ? 1f : 0f);
            if (src.HasProperty("_Cutoff"))
            {
                mat.SetFloat("_Cutoff", src.GetFloat("_Cutoff"));
            }
            // Without blend properties the defaults are 1 and 0, that is One and Zero.
            var blend = src.HasProperty("_SrcBlend") ? src.GetFloat("_SrcBlend") : 1f;
            var dstBlend = src.HasProperty("_DstBlend") ? src.GetFloat("_DstBlend") : 0f;
            // Transparent means a URP _Surface above 0.5, or a Standard _Mode of 2 or 3.
            var transparent = (src.HasProperty("_Surface") && src.GetFloat("_Surface") > 0.5f)
                              || (standardSrc && src.GetFloat("_Mode") > 1.5f);
            // Opaque sources always draw (One, Zero); a transparent premultiplied
            // source with SrcBlend One is switched to SrcAlpha
            if (!transparent)
            {
                blend = 1f;
                dstBlend = 0f;
            }
            // Only transparent sources with the premultiply keyword and SrcBlend One get SrcAlpha.
            // Their DstBlend is kept.
            if (transparent && blend == 1f && src.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON"))
            {
                blend = (float)UnityEngine.Rendering.BlendMode.SrcAlpha;
            }
            mat.SetFloat("_SrcBlend", blend);
            mat.SetFloat("_DstBlend", dstBlend);
            // Without these properties the defaults are ZWrite on and Cull 2, which is back-face
            // culling.
            mat.SetFloat("_ZWrite", src.HasProperty("_ZWrite") ? src.GetFloat("_ZWrite") : 1f);
            mat.SetFloat("_Cull", src.HasProperty("_Cull") ? src.GetFloat("_Cull") : 2f);
            mat.SetFloat(LandModeId, mode);
            // The source render queue is copied, so opaque, cutout and transparent draw order is
            // kept.
            mat.renderQueue = src.renderQueue;
            // Opaque materials get no RenderType override.
            if (transparent)
            {
                mat.SetOverrideTag("RenderType", "Transparent");
            }
            else if (alphaClip)
            {
                mat.SetOverrideTag("RenderType", "TransparentCutout");
            }
            return mat;
        }

        // ------------------------------------------------------------------
        // Runtime: point lights for the shader
        // ------------------------------------------------------------------

        private static Texture2D gridTex;
        /// <summary>
        /// One column per point light and four rows: position plus range, diffuse, ambient, and
        /// attenuation.
        /// </summary>
        private static Texture2D lightTex;
        /// <summary>
        /// Holds the record the textures were built for, compared by reference, so converting the
        /// same map again reuses them.
        /// </summary>
        private static MapLights gridFor;

        // Cells of the point set's xz bounds; each cell lists the point indices
        // whose range disc overlaps it (at most MaxPerCell).
        private const float Cell = 64f;
        /// <summary>
        /// Slots per cell. Entries beyond 16 are dropped and counted in the overflow warning.
        /// </summary>
        private const int MaxPerCell = 16;

        private static void BuildGrid(MapLights m)
        {
            // Returns early only when the same record was used last time and its textures still
            // exist.
            if (m == gridFor && gridTex != null)
            {
                return;
            }
            gridFor = m;
            if (gridTex != null)
            {
                // Destroy is deferred to the end of the frame, while the fields are cleared at
                // once.
                UnityEngine.Object.Destroy(gridTex);
            }
            if (lightTex != null)
            {
                UnityEngine.Object.Destroy(lightTex);
            }
            gridTex = null;
            lightTex = null;
            if (m == null || m.Points.Count == 0)
            {
                Shader.SetGlobalVector(GridSizeId, Vector4.zero);
                return;
            }
            // The bounds take in each light's full range, so every disc lies inside the grid.
            var minX = float.MaxValue;
            var minZ = float.MaxValue;
            var maxX = float.MinValue;
            var maxZ = float.MinValue;
            foreach (var p in m.Points)
            {
                minX = Mathf.Min(minX, p.Pos.x - p.Range);
                maxX = Mathf.Max(maxX, p.Pos.x + p.Range);
                minZ = Mathf.Min(minZ, p.Pos.z - p.Range);
                maxZ = Mathf.Max(maxZ, p.Pos.z + p.Range);
            }
            // For example, X bounds from -100 to 100 span 200, and 200 / 64 = 3.125 rounds up to 4
            // columns. There is always at least one cell per axis.
            var cx = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / Cell));
            var cz = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / Cell));
            var cells = new List<int>[cx * cz];
            // Starting at 1 keeps the texture at least cx pixels wide, even if every cell were
            // empty.
            var maxUsed = 1;
            var overflow = 0;
            for (var i = 0; i < m.Points.Count; i++)
            {
                var p = m.Points[i];
                // The cell span of the light's square is clamped to the grid, which guards against
                // float rounding at the edges.
                var x0 = Mathf.Clamp(Mathf.FloorToInt((p.Pos.x - p.Range - minX) / Cell), 0, cx - 1);
                var x1 = Mathf.Clamp(Mathf.FloorToInt((p.Pos.x + p.Range - minX) / Cell), 0, cx - 1);
                var z0 = Mathf.Clamp(Mathf.FloorToInt((p.Pos.z - p.Range - minZ) / Cell), 0, cz - 1);
                var z1 = Mathf.Clamp(Mathf.FloorToInt((p.Pos.z + p.Range - minZ) / Cell), 0, cz - 1);
                for (var z = z0; z <= z1; z++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        // skip cells the light's range disc does not reach
                        var px = Mathf.Clamp(p.Pos.x, minX + x * Cell, minX + (x + 1) * Cell);
                        var pz = Mathf.Clamp(p.Pos.z, minZ + z * Cell, minZ + (z + 1) * Cell);
                        if ((px - p.Pos.x) * (px - p.Pos.x) + (pz - p.Pos.z) * (pz - p.Pos.z) > p.Range * p.Range)
                        {
                            continue;
                        }
                        var list = cells[z * cx + x] ?? (cells[z * cx + x] = new List<int>());
                        if (list.Count >= MaxPerCell)
                        {
                            overflow++;
                            continue;
                        }
                        list.Add(i);
                        maxUsed = Mathf.Max(maxUsed, list.Count);
                    }
                }
            }

            // Each row is one z, with cx cells side by side, each using maxUsed consecutive
            // pixels. The format is a linear single float.
            gridTex = new Texture2D(cx * maxUsed, cz, TextureFormat.RFloat, false, true)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "RanLandGrid"
            };
            var grid = new Color[cx * maxUsed * cz];
            for (var z = 0; z < cz; z++)
            {
                for (var x = 0; x < cx; x++)
                {
                    var list = cells[z * cx + x];
                    for (var s = 0; s < maxUsed; s++)
                    {
                        // -1 marks an empty slot. Slots hold point indices stored as floats.
                        grid[z * cx * maxUsed + x * maxUsed + s] = new Color(list != null && s < list.Count ? list[s] : -1, 0, 0, 0);
                    }
                }
            }
            gridTex.SetPixels(grid);
            // Passing true for the second argument makes the texture unreadable from script after
            // upload.
            gridTex.Apply(false, true);

            // There is one column per light, so the texture width grows with the map's point
            // count.
            lightTex = new Texture2D(m.Points.Count, 4, TextureFormat.RGBAFloat, false, true)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "RanLandLights"
            };
            var lights = new Color[m.Points.Count * 4];
            for (var i = 0; i < m.Points.Count; i++)
            {
                var p = m.Points[i];
                // SetPixels fills from the bottom row up, so row 0 is position plus range, and
                // rows 1 to 3 are diffuse, ambient and attenuation.
                lights[i] = new Color(p.Pos.x, p.Pos.y, p.Pos.z, p.Range);
                lights[m.Points.Count + i] = p.Diffuse;
                lights[m.Points.Count * 2 + i] = p.Ambient;
                lights[m.Points.Count * 3 + i] = new Color(p.Att.x, p.Att.y, p.Att.z, 0f);
            }
            lightTex.SetPixels(lights);
            lightTex.Apply(false, true);

            Shader.SetGlobalTexture(GridId, gridTex);
            Shader.SetGlobalTexture(LightsId, lightTex);
            // x and y are the grid origin, z is the inverse cell size used to find a cell, and w
            // is the slot count per cell.
            Shader.SetGlobalVector(GridInfoId, new Vector4(minX, minZ, 1f / Cell, maxUsed));
            // w is set to 1 here. The no-lights path writes an all-zero vector instead.
            Shader.SetGlobalVector(GridSizeId, new Vector4(cx, cz, m.Points.Count, 1f));
            if (overflow > 0)
            {
                Debug.LogWarning($"[RAN Land] point-light grid: {overflow} cell entries over {MaxPerCell}");
            }
        }

        private static readonly int GridId = Shader.PropertyToID("_RanLandGrid");
        private static readonly int LightsId = Shader.PropertyToID("_RanLandLights");
        private static readonly int GridInfoId = Shader.PropertyToID("_RanLandGridInfo");
        private static readonly int GridSizeId = Shader.PropertyToID("_RanLandGridSize");

        // ------------------------------------------------------------------
        // Runtime: push the active map styles to RAN/Land
        // ------------------------------------------------------------------

        private static readonly int SunDirId = Shader.PropertyToID("_RanLandSunDir");
        private static readonly int NoonAmbId = Shader.PropertyToID("_RanLandNoonAmb");
        private static readonly int NoonDifId = Shader.PropertyToID("_RanLandNoonDif");
        private static readonly int NightAmbId = Shader.PropertyToID("_RanLandNightAmb");
        private static readonly int NightDifId = Shader.PropertyToID("_RanLandNightDif");
        private static readonly int BlendId = Shader.PropertyToID("_RanLandBlend");

        /// <summary>
        /// Written only by PublishFog.
        /// </summary>
        private static readonly int FogId = Shader.PropertyToID("_RanLandFog");
        private static readonly int FogRangeId = Shader.PropertyToID("_RanLandFogRange");

        /// <summary>RAN/Land per-pixel distance fog: color, on/off and start/end range.</summary>
        public static void PublishFog(Color fogScreen, float start, float end, bool on)
        {
            // The fog color alpha carries the on/off flag rather than the color's own alpha.
            Shader.SetGlobalVector(FogId, new Vector4(fogScreen.r, fogScreen.g, fogScreen.b, on ? 1f : 0f));
            // Only x and y (start and end distance) are set; z and w are zero.
            Shader.SetGlobalVector(FogRangeId, new Vector4(start, end, 0f, 0f));
        }

        /// <summary>
        /// Noon/night styles, blend = the fraction of night actually displayed.
        /// </summary>
        public static void Publish(RanSunTable.Sun noon, RanSunTable.Sun night, float blend, bool whenDayPointOff)
        {
            // Night is only a local copy, so the caller's value is unchanged.
            if (!night.Valid)
            {
                night = noon; // no night style -> noon lighting
            }
            // The noon direction is used when it is valid and non-zero. Night directions are never
            // read.
            var dir = noon.Valid && noon.Direction.sqrMagnitude > 1e-6f
                ? noon.Direction.normalized
                : new Vector3(-1f, -2f, 2f).normalized; // default sun direction
            // The direction is negated so the shader gets the vector pointing toward the sun.
            Shader.SetGlobalVector(SunDirId, -dir); // world -> toward the sun
            Shader.SetGlobalVector(NoonAmbId, noon.Ambient);
            Shader.SetGlobalVector(NoonDifId, noon.Diffuse);
            Shader.SetGlobalVector(NightAmbId, night.Ambient);
            Shader.SetGlobalVector(NightDifId, night.Diffuse);
            // point-light multiplier for maps with WhenDayPointLightValue_Off
            var pointMul = whenDayPointOff ? (blend > 0.5f ? 0f : 1f - blend * 2f) : 1f;
            // x is the night fraction, y is 0 when the flag is set and 1 otherwise, z is the
            // point-light multiplier, and w is 1.
            Shader.SetGlobalVector(BlendId, new Vector4(blend, whenDayPointOff ? 0f : 1f, pointMul, 1f));
        }

        private static Vector3 ParseV3(string s)
        {
            // Expects "x,y,z". Fewer than three parts gives zero, and extra parts are ignored.
            var parts = s.Split(',');
            return parts.Length >= 3
                ? new Vector3(Parse(parts[0]), Parse(parts[1]), Parse(parts[2]))
                : Vector3.zero;
        }

        private static Color ParseColor(string s)
        {
            // An RGB triple with alpha forced to 1. Fewer than three parts gives black.
            var parts = s.Split(',');
            return parts.Length >= 3
                ? new Color(Parse(parts[0]), Parse(parts[1]), Parse(parts[2]), 1f)
                : Color.black;
        }

        private static float Parse(string s)
        {
            // Invariant culture makes "1.5" read the same in any locale, and an unparsable part
            // becomes 0.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
        }
    }
}
