using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    /// <summary>
    /// A map's worth of grass, batched into ONE mesh per map rather than one per blade.
    /// Each blade expands to two crossed cards of four vertices, drawn with alpha testing
    /// and no culling so both sides show.
    /// Built by Tools/WldTerrain/export_grass.py.
    /// </summary>
    public sealed class RanGrassField : MonoBehaviour
    {
        /// <summary>
        /// One blade as stored in the file, with rotation about the vertical axis.
        /// </summary>
        struct Blade
        {
            public Vector3 Position;
            public float Width, Height, Rotate;   // Rotate: radians, the file's
        }

        /// <summary>Builds the field for a map whose file exports to
        /// Resources/World/Grass/<paramref name="mapAsset"/>.bytes, or null when it has none —
        /// so most maps pay nothing for this existing.</summary>
        public static RanGrassField Build(Transform parent, string mapAsset)
        {
            var bytes = Resources.Load<TextAsset>("World/Grass/" + mapAsset);
            // A map with no grass asset creates no GameObject at all.
            if (bytes == null) return null;
            if (!TryParse(bytes.bytes, mapAsset, out string texture, out Blade[] blades))
                return null;

            var holder = new GameObject("Grass");
            holder.transform.SetParent(parent, false);
            var field = holder.AddComponent<RanGrassField>();
            field.BuildMesh(texture, blades, mapAsset);
            return field;
        }

        /// <summary>RANGRASS v1: "RANGRASS" / version / texture name / count / count × six
        /// floats (position, width, height, rotation).</summary>
        static bool TryParse(byte[] d, string mapName,
            out string texture, out Blade[] blades)
        {
            texture = null;
            blades = null;
            // 16 bytes is the smallest header: 8 magic bytes, the version and the name length.
            if (d == null || d.Length < 16
                || d[0] != (byte)'R' || d[1] != (byte)'A' || d[2] != (byte)'N' || d[3] != (byte)'G'
                || d[4] != (byte)'R' || d[5] != (byte)'A' || d[6] != (byte)'S' || d[7] != (byte)'S')
            {
                Debug.LogWarning($"[RAN Grass] {mapName}.bytes is not a RANGRASS export.");
                return false;
            }
            int at = 8;
            int version = ReadInt(d, ref at);
            if (version != 1)
            {
                Debug.LogWarning($"[RAN Grass] {mapName}.bytes is version {version}; this build " +
                                 "reads 1. Re-run Tools/WldTerrain/export_grass.py.");
                return false;
            }
            // The texture name is UTF-8, prefixed by its byte length. With a 5-byte name the blade
            // count sits at 21 and the first blade at 25, each blade taking 24 bytes.
            int nameLen = ReadInt(d, ref at);
            texture = Encoding.UTF8.GetString(d, at, nameLen);
            at += nameLen;

            int count = ReadInt(d, ref at);
            // Six float32s per blade: position x/y/z, width, height, rotation.
            blades = new Blade[count];
            for (int i = 0; i < count; i++)
                blades[i] = new Blade {
                    Position = new Vector3(ReadFloat(d, ref at), ReadFloat(d, ref at), ReadFloat(d, ref at)),
                    Width = ReadFloat(d, ref at), Height = ReadFloat(d, ref at),
                    Rotate = ReadFloat(d, ref at) };
            // An export with zero blades builds nothing.
            return count > 0;
        }

        void BuildMesh(string texture, Blade[] blades, string mapName)
        {
            var verts = new List<Vector3>(blades.Length * 8);
            var uvs = new List<Vector2>(blades.Length * 8);
            var normals = new List<Vector3>(blades.Length * 8);
            var tris = new List<int>(blades.Length * 12);

            foreach (var b in blades)
            {
                // Two crossed cards, each with a top and bottom vertex at either end.
                // Height is up.
                float hw = b.Width, hh = b.Height;
                float s = Mathf.Sin(b.Rotate), c = Mathf.Cos(b.Rotate);
                // Rotates local x/z about the vertical axis by Rotate and leaves y unchanged. At
                // Rotate 0 the first card lies along x and the second along z.
                Vector3 P(float x, float y, float z) =>
                    b.Position + new Vector3(x * c + z * s, y, -x * s + z * c);

                int v = verts.Count;
                // Each card runs top-left, bottom-left, top-right, bottom-right. The facing UVs
                // are added in that same order.
                var ends = new[] {
                    P(-hw, hh, 0), P(-hw, 0, 0), P(hw, hh, 0), P(hw, 0, 0),
                    P(0, hh, -hw), P(0, 0, -hw), P(0, hh, hw), P(0, 0, hw) };
                var facing = new[] {
                    new Vector2(0, 1), new Vector2(0, 0), new Vector2(1, 1), new Vector2(1, 0) };
                verts.AddRange(ends);
                for (int pair = 0; pair < 2; pair++)
                    foreach (var u in facing) uvs.Add(u);
                // All normals point up, so a card's shading does not depend on which way it faces.
                for (int i = 0; i < 8; i++) normals.Add(Vector3.up);
                for (int pair = 0; pair < 2; pair++)
                {
                    // Each card uses four vertices, q..q+3, for two triangles. With culling off,
                    // both sides draw.
                    int q = v + pair * 4;
                    tris.Add(q); tris.Add(q + 1); tris.Add(q + 2);
                    tris.Add(q + 2); tris.Add(q + 1); tris.Add(q + 3);
                }
            }

            var mesh = new Mesh { name = mapName + "_Grass" };
            // 16-bit indices address at most 65535 vertices. At 8 per blade, fields over 8125
            // blades switch to 32-bit indices.
            if (verts.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;     // 8 verts/blade: past the 16-bit index limit
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = BuildMaterial(texture);
            // The cards cast no shadow but still receive them.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = true;

            Debug.Log($"[RAN Grass] {mapName}: {blades.Length} blade(s) of {texture}.");
        }

        static Material BuildMaterial(string texture)
        {
            // URP Lit with alpha clipping, falling back to Standard.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Standard"));

            var tex = Resources.Load<Texture2D>("World/Grass/" + texture);
            if (tex != null)
            {
                mat.SetTexture("_BaseMap", tex);
                // The texture is set under both property names, so whichever shader was found
                // picks it up.
                mat.SetTexture("_MainTex", tex);           // Standard path
            }
            else Debug.LogWarning($"[RAN Grass] Resources/World/Grass/{texture}.png missing - " +
                                  "run Tools/WldTerrain/export_grass.py.");

            mat.SetColor("_BaseColor", Color.white);
            mat.SetFloat("_Surface", 0f);                  // opaque render path...
            mat.SetFloat("_AlphaClip", 1f);                // ...clipping alpha < _Cutoff
            // About 0.25, so texels under a quarter alpha are discarded.
            mat.SetFloat("_Cutoff", 64f / 255f);
            mat.SetFloat("_Cull", (float)CullMode.Off);
            mat.SetFloat("_Smoothness", 0f);
            mat.EnableKeyword("_ALPHATEST_ON");
            // The AlphaTest queue draws the grass after opaque geometry.
            mat.renderQueue = (int)RenderQueue.AlphaTest;
            return mat;
        }

        static int ReadInt(byte[] d, ref int p)
        {
            // The file stores ints little-endian, lowest byte first.
            int v = d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24);
            p += 4;
            return v;
        }
        static float ReadFloat(byte[] d, ref int p)
        {
            float v = BitConverter.ToSingle(d, p);
            p += 4;
            return v;
        }
    }
}
