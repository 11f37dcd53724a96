/*
 * Loads a map's binary navigation mesh from its scene bundle and answers movement and route
 * queries over its triangle cells, using the X and Z axes for walking and each cell's plane for
 * height. Parse fills the vertex and cell arrays, and BuildIndex must then run, because it sizes
 * the per-cell search arrays and fills the XZ bucket grid that the point lookups use.
 * FindClosestCell looks in the point's own bucket first, then searches rings of buckets, then
 * scans every cell. ResolveMotion walks a move cell by cell through linked walls and slides along
 * walls with no link. BuildNavigationPath runs a search that shares the NavHeap and the
 * session-stamped arrays, so two searches on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The map's walkable navigation mesh: triangle cells with their walls, plane and links to the
    /// neighbouring cells, a grid index for point lookups, wall-sliding motion and a path search
    /// across the cells.
    ///
    /// Client-only and read-only.
    /// </summary>
    public sealed class RanNavMesh
    {
        /// <summary>
        /// Wall indices. Wall 0 runs from V0 to V1, wall 1 from V1 to V2 and wall 2 from V2 to V0.
        /// The same index selects the cell's S, L and M fields.
        /// </summary>
        private const int SideAb = 0;
        private const int SideBc = 1;
        private const int SideCa = 2;

        /// <summary>
        /// Tolerance in XZ units. A point within this distance of a wall line is classed as on the
        /// line.
        /// </summary>
        private const float eps = 0.001f;
        /// <summary>
        /// Caps the cell-to-cell walks in ResolveMotion and LineOfSightTest. A walk still running
        /// after 100 hops stops where it is.
        /// </summary>
        private const int MaxCellHops = 100;
        /// <summary>
        /// The largest ring radius, in buckets, that FindClosestCellOffMesh searches before it
        /// falls back to scanning every cell.
        /// </summary>
        private const int GridCells = 64;

        /// <summary>
        /// Parse requires the first eight bytes of the data to match this header exactly, and it is
        /// also passed to the bundle loader.
        /// </summary>
        private static readonly byte[] NavMagic = { 0x52, 0x41, 0x4E, 0x4E, 0x41, 0x56, 0x49, 0x00 };

        private Vector3[] vertices;
        private Cell[] cells;

        /// <summary>
        /// The search scratch arrays below are indexed by cell id. A cell's entries only count when
        /// sessionId matches the heap's current session, so a new search never has to clear them.
        /// </summary>
        private int[] sessionId;
        /// <summary>
        /// True while the cell is still in the heap and its cost may still be lowered.
        /// </summary>
        private bool[] open;
        private float[] arrivalCost;
        /// <summary>
        /// Cached per session so that a later, cheaper arrival can reuse the heuristic without
        /// computing it again.
        /// </summary>
        private float[] heuristic;
        /// <summary>
        /// The wall of this cell that faces the neighbour it was reached from, and so points toward
        /// the end cell. A value of -1 means that neighbour has no link back.
        /// </summary>
        private int[] arrivalWall;
        private int pathSession;
        private NavHeap navHeap;

        /// <summary>
        /// Maps a packed bucket key to every cell whose XZ bounding box overlaps that bucket, so
        /// one cell can appear in several lists.
        /// </summary>
        private Dictionary<long, List<int>> grid;
        private float cellSizeXz;
        private Bounds bounds;

        /// <summary>
        /// Generation stamps that stop the ring search from scoring a cell twice when the cell sits
        /// in several buckets.
        /// </summary>
        private int[] visitStamp;
        private int visitGeneration;

        public string MapName { get; private set; }

        /// <summary>
        /// Reads 0 until Parse has built the cells array.
        /// </summary>
        public int CellCount => cells != null ? cells.Length : 0;

        /// <summary>
        /// Load a map's navmesh by map file name (World/NavMesh/&lt;MapFileName&gt;) from its scene
        /// assetbundle. Null when the navmesh is absent or does not parse.
        /// </summary>
        public static RanNavMesh Load(string mapName)
        {
            // A null or empty name never reaches the bundle loader.
            if (string.IsNullOrEmpty(mapName))
            {
                return null;
            }

            TextAsset asset = RanMapBundles.LoadTextAssetWithMagic("World/NavMesh/" + mapName, NavMagic);
            if (asset == null)
            {
                return null;
            }

            RanNavMesh mesh = new RanNavMesh { MapName = mapName };
            // Parse and then BuildIndex, in that order. Every query depends on the grid and
            // scratch arrays that BuildIndex creates from the parsed cells.
            if (!mesh.Parse(asset.bytes))
            {
                Debug.LogError($"[NavMesh] '{mapName}' is not a navmesh export - re-run navmesh_export.py.");
                return null;
            }

            mesh.BuildIndex();
            return mesh;
        }

        private bool Parse(byte[] data)
        {
            // Sixteen bytes is the smallest size that holds the eight-byte header, the version and
            // the vertex count.
            if (data == null || data.Length < 16 ||
                data[0] != NavMagic[0] || data[1] != NavMagic[1] || data[2] != NavMagic[2] || data[3] != NavMagic[3] ||
                data[4] != NavMagic[4] || data[5] != NavMagic[5] || data[6] != NavMagic[6] || data[7] != NavMagic[7])
            {
                return false;
            }

            int p = 8;
            // All integers are four bytes, little-endian, read in file order, with p advancing
            // past each one.
            int version = ReadInt(data, ref p);
            if (version != 1)
            {
                Debug.LogError($"[NavMesh] '{MapName}' is version {version}; this build reads 1.");
                return false;
            }
            // Each vertex is three floats, so twelve bytes.
            int vertCount = ReadInt(data, ref p);
            vertices = new Vector3[vertCount];
            for (int i = 0; i < vertCount; i++)
            {
                vertices[i] = ReadVector3(data, ref p);
            }
            // Each cell record is 100 bytes. That is three vertex indices (12), three walls of
            // four floats each (48), the plane normal (12), the plane D (4), the centre (12) and
            // three links (12).
            int cellCount = ReadInt(data, ref p);
            cells = new Cell[cellCount];
            for (int id = 0; id < cellCount; id++)
            {
                Cell c = new Cell();
                c.V0 = ReadInt(data, ref p);
                c.V1 = ReadInt(data, ref p);
                c.V2 = ReadInt(data, ref p);
                c.S0 = ReadSide(data, ref p);
                c.S1 = ReadSide(data, ref p);
                c.S2 = ReadSide(data, ref p);
                c.PlaneNormal = ReadVector3(data, ref p);
                c.PlaneD = ReadFloat(data, ref p);
                c.Center = ReadVector3(data, ref p);
                c.L0 = ReadInt(data, ref p);
                c.L1 = ReadInt(data, ref p);
                c.L2 = ReadInt(data, ref p);
                Vector3 va = vertices[c.V0];
                Vector3 vb = vertices[c.V1];
                Vector3 vc = vertices[c.V2];
                // M0, M1 and M2 are the midpoints of walls AB, BC and CA.
                c.M0 = (va + vb) * 0.5f;
                c.M1 = (vc + vb) * 0.5f;
                c.M2 = (vc + va) * 0.5f;
                // Each WD is the distance between two wall midpoints, used as the cost of crossing
                // the cell from one wall to another. WD0 joins AB and BC, WD1 joins BC and CA, and
                // WD2 joins CA and AB. For a triangle at (0,0,0), (10,0,0) and (0,0,10), WD0 = 5,
                // WD1 = 5 and WD2 ≈ 7.07.
                c.WD0 = (c.M0 - c.M1).magnitude;
                c.WD1 = (c.M1 - c.M2).magnitude;
                c.WD2 = (c.M2 - c.M0).magnitude;
                cells[id] = c;
            }
            // The parse succeeds only when the reads end exactly at the end of the data, so
            // trailing bytes make it fail.
            return p == data.Length;
        }

        private static int ReadInt(byte[] d, ref int p)
        {
            // Assembles a little-endian 32-bit integer. The top byte's shift sets the sign bit, so
            // negative link values round-trip.
            int v = d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24);
            p += 4;
            return v;
        }

        private static float ReadFloat(byte[] d, ref int p)
        {
            float v = BitConverter.ToSingle(d, p);
            p += 4;
            return v;
        }

        private static Vector3 ReadVector3(byte[] d, ref int p)
        {
            float x = ReadFloat(d, ref p);
            float y = ReadFloat(d, ref p);
            float z = ReadFloat(d, ref p);
            return new Vector3(x, y, z);
        }

        private static Side ReadSide(byte[] d, ref int p)
        {
            Side s = new Side();
            // The wall's endpoints are stored as XZ pairs, with X first and then Z.
            s.A = new Vector2(ReadFloat(d, ref p), ReadFloat(d, ref p));
            s.B = new Vector2(ReadFloat(d, ref p), ReadFloat(d, ref p));
            Vector2 n = (s.B - s.A).normalized;
            // The normal is the unit direction from A to B turned a quarter turn. For A=(0,0) and
            // B=(1,0) it is (0,-1). The column tests treat the side this normal points to as the
            // cell's interior.
            s.Normal = new Vector2(n.y, -n.x);
            return s;
        }

        private void BuildIndex()
        {
            sessionId     = new int[cells.Length];
            open          = new bool[cells.Length];
            arrivalCost   = new float[cells.Length];
            heuristic     = new float[cells.Length];
            arrivalWall   = new int[cells.Length];
            // -1 is never a session number, because pathSession starts at 0 and is incremented
            // before use. So every cell starts out unvisited.
            for (int i = 0; i < cells.Length; ++i)
                sessionId[i] = -1;

            navHeap = new NavHeap();

            grid = new Dictionary<long, List<int>>(cells.Length);

            // The vertex bounding box. With no vertices it keeps these extreme starting values.
            Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (Vector3 v in vertices)
            {
                mn = Vector3.Min(mn, v);
                mx = Vector3.Max(mx, v);
            }

            bounds = new Bounds();
            bounds.SetMinMax(mn, mx);

            // Buckets are fixed squares 50 units wide on X and Z.
            cellSizeXz = 50f;

            for (int id = 0; id < cells.Length; ++id)
            {
                Vector3 va = vertices[cells[id].V0];
                Vector3 vb = vertices[cells[id].V1];
                Vector3 vc = vertices[cells[id].V2];

                // Registers the cell in every bucket its XZ bounding box touches. For example, a
                // triangle with x from 40 to 120 spans buckets 0 to 2 on X.
                int minX = Bucket(Mathf.Min(va.x, Mathf.Min(vb.x, vc.x)));
                int maxX = Bucket(Mathf.Max(va.x, Mathf.Max(vb.x, vc.x)));
                int minZ = Bucket(Mathf.Min(va.z, Mathf.Min(vb.z, vc.z)));
                int maxZ = Bucket(Mathf.Max(va.z, Mathf.Max(vb.z, vc.z)));

                for (int x = minX; x <= maxX; ++x)
                {
                    for (int z = minZ; z <= maxZ; ++z)
                    {
                        long key = Key(x, z);
                        if (!grid.TryGetValue(key, out List<int> list))
                        {
                            list = new List<int>(4);
                            grid[key] = list;
                        }
                        list.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Floors rather than truncates, so x = -10 falls in bucket -1 instead of bucket 0.
        /// </summary>
        private int Bucket(float v) => Mathf.FloorToInt(v / cellSizeXz);

        /// <summary>
        /// Packs X into the high 32 bits and Z, as unsigned, into the low 32 bits, so negative
        /// bucket numbers still give distinct keys.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        public bool IsValidCell(int cellId) => cells != null && cellId >= 0 && cellId < cells.Length;

        /// <summary>
        /// Height of the cell plane at a point, or the cell centre's height when the plane is vertical.
        /// </summary>
        public float HeightOnCell(int cellId, float x, float z)
        {
            ref Cell c = ref cells[cellId];
            // A plane with an almost zero Y normal gives no usable height, so the cell centre's
            // height is used instead.
            if (Mathf.Abs(c.PlaneNormal.y) < 1e-6f)
            {
                return c.Center.y;
            }
            // Solves n·p + D = 0 for y. With n = (0,1,0) and D = -5, every point on the cell gets
            // y = 5.
            return -(c.PlaneNormal.x * x + c.PlaneNormal.z * z + c.PlaneD) / c.PlaneNormal.y;
        }

        public Vector3 CellCenter(int cellId) => cells[cellId].Center;

        private static float SignedDistance(in Side s, Vector2 point)
        {
            // Positive on the side the wall's Normal points to, which is the cell's interior.
            return Vector2.Dot(point - s.A, s.Normal);
        }

        private static PointSide ClassifyPoint(in Side s, Vector2 point, float epsilon)
        {
            float d = SignedDistance(in s, point);
            if (d >  epsilon) return PointSide.RightSide;
            if (d < -epsilon) return PointSide.LeftSide;
            return PointSide.OnLine;
        }

        // ------------------------------------------------------------
        // Returns true if the path's line crosses the side within the side's extent,
        // and writes the crossing point.
        // ------------------------------------------------------------

        private static bool Intersects(Vector2 pathA, Vector2 pathB, in Side s, out Vector2 hit)
        {
            hit = default;

            // The path is P(t) = pathA + t·(pathB − pathA) and the wall is W(d) = s.A + d·(s.B −
            // s.A). The code solves for both parameters.
            float pax = pathA.x, paz = pathA.y;
            float wax = s.A.x, waz = s.A.y;
            float wbx = s.B.x, wbz = s.B.y;
            float pbx = pathB.x, pbz = pathB.y;

            float ma = paz - waz,  ma2 = wbx - wax;
            float mb = pax - wax,  mb2 = wbz - waz;
            float mc = pbx - pax,  mc2 = pbz - paz;
            float mm = ma * ma2 - mb * mb2;
            float mm2 = mc * mb2 - mc2 * ma2;

            // A zero determinant means the path and the wall are parallel, so there is no single
            // crossing point.
            if (mm2 == 0f) return false;

            float t = mm / mm2;
            float d = (ma * mc - mb * mc2) / mm2;

            hit = new Vector2(pax + t * mc, paz + t * mc2);

            if (t >= 0f && t <= 1f && d >= 0f && d <= 1f) return true;
            // Only the wall parameter d has to lie in [0,1]. The path parameter t may fall
            // outside, so the hit can lie beyond either end of the path.
            if (d >= 0f && d <= 1f) return true;

            return false;
        }

        // ------------------------------------------------------------
        // Per-cell wall access.
        // ------------------------------------------------------------

        private static Side SideOf(in Cell c, int side)
        {
            // Any side value other than 0 or 1 selects the CA wall.
            switch (side)
            {
                case SideBc: return c.S1;
                case SideAb: return c.S0;
                default:     return c.S2;
            }
        }

        private static int LinkOf(in Cell c, int side)
        {
            switch (side)
            {
                case SideBc: return c.L1;
                case SideAb: return c.L0;
                default:     return c.L2;
            }
        }

        // ============================================================
        // Reports whether the path exits the cell (and through which wall and into
        // which neighbour), ends inside it, or neither.
        // ============================================================

        private PathResult ClassifyPathToCell(int cellId, Vector2 pathA, Vector2 pathB,
                                              out int nextCell, out int sideHit, out Vector2 hit)
        {
            // A wall counts as the exit when pathB is on it or outside it, pathA is on it or
            // inside it, and the path line crosses it within its extent. The walls are tested in
            // AB, BC, CA order, and the first match wins.
            ref Cell c = ref cells[cellId];
            nextCell = -1; sideHit = -1; hit = default;

            int lhsFound = 0;
            for (int side = SideAb; side <= SideCa; ++side)
            {
                Side s = SideOf(in c, side);
                if (ClassifyPoint(in s, pathB, eps) != PointSide.RightSide)
                {
                    if (ClassifyPoint(in s, pathA, eps) != PointSide.LeftSide &&
                        Intersects(pathA, pathB, in s, out Vector2 h))
                    {
                        hit = h;
                        nextCell = LinkOf(in c, side);
                        sideHit = side;
                        return PathResult.ExitingCell;
                    }
                }
                else
                {
                    ++lhsFound;
                }
            }

            // EndingCell requires pathB to be strictly inside all three walls. Any other outcome
            // without an exit is NoRelationship.
            return lhsFound == 3 ? PathResult.EndingCell : PathResult.NoRelationship;
        }

        /// <summary>
        /// "Column" means the vertical prism over the triangle, so height is ignored. A point up to
        /// eps outside a wall still counts as inside it.
        /// </summary>
        private bool IsPointInCellColumn(int cellId, Vector2 point)
        {
            ref Cell c = ref cells[cellId];
            int insideFound = 0;
            for (int side = SideAb; side <= SideCa; ++side)
            {
                Side s = SideOf(in c, side);
                if (ClassifyPoint(in s, point, eps) != PointSide.LeftSide)
                {
                    ++insideFound;
                }
            }
            return insideFound == 3;
        }

        private void ForcePointToWallInterior(int cellId, int side, ref Vector2 point)
        {
            Side s = SideOf(in cells[cellId], side);
            // The point is pushed only along this one wall's normal. A point on or outside the
            // wall ends 0.001 inside it: for d = -0.2 it moves 0.201, which leaves d = 0.001. A
            // point already within eps inside is moved by at least 0.001 more.
            float d = SignedDistance(in s, point);
            if (d <= eps)
            {
                if (d <= 0f) d -= 0.001f;
                d = Mathf.Abs(d);
                d = Mathf.Max(0.001f, d);
                point = point + s.Normal * d;
            }
        }

        private void ForcePointToCellColumn(int cellId, ref Vector2 point)
        {
            Vector3 c = cells[cellId].Center;
            Vector2 center = new Vector2(c.x, c.z);

            // The path is cast from the cell centre to the point. An EndingCell result means the
            // point is already strictly inside, and it is left unchanged.
            PathResult result = ClassifyPathToCell(cellId, center, point,
                                                   out int _, out int _, out Vector2 h);
            if (result == PathResult.ExitingCell)
            {
                // 98% of the way from the center to the wall, so the point lands strictly inside.
                Vector2 delta = (h - center) * 0.98f;
                // For a centre at (0,0) and an exit hit at (10,0), the point becomes (9.8,0).
                Vector2 p = center + delta;

                point = IsPointInCellColumn(cellId, p) ? p : center;
            }
            else if (result == PathResult.NoRelationship)
            {
                // No usable exit was found, so the point falls back to the cell centre.
                point = center;
            }
        }

        private void ProjectPathOnCellWall(int cellId, int side, ref Vector2 pathA, ref Vector2 pathB)
        {
            Side s = SideOf(in cells[cellId], side);
            // Keeps only the part of the move that runs along the wall. A move of (3,4) against a
            // wall running along X becomes (3,0).
            Vector2 sideDirection = (s.B - s.A).normalized;
            Vector2 delta = pathB - pathA;
            delta = Vector2.Dot(delta, sideDirection) * sideDirection;
            pathB = pathA + delta;

            // The slide's start is pulled inside the cell, and its end is pushed to the wall's
            // inner side, so the next classification starts inside the cell.
            ForcePointToCellColumn(cellId, ref pathA);
            ForcePointToWallInterior(cellId, side, ref pathB);
        }

        public Vector3 ResolveMotion(Vector3 start, int startCell, Vector3 desired,
                                     out int endCell)
        {
            endCell = startCell;
            // With an invalid start cell the desired position is returned as it is, height
            // included, and endCell keeps the invalid id.
            if (!IsValidCell(startCell)) return desired;

            Vector2 pathA = new Vector2(start.x, start.z);
            Vector2 pathB = new Vector2(desired.x, desired.z);
            int c = startCell;

            PathResult result = PathResult.NoRelationship;

            // Coordinates are truncated to integers. A move from (10.2, 5.7) to (10.9, 5.1) counts
            // as no move and returns desired unchanged, without clamping or re-heighting.
            bool samePoint = (int)pathA.x == (int)pathB.x && (int)pathA.y == (int)pathB.y;
            if (samePoint) return desired;

            for (int i = 0; i < MaxCellHops; ++i)
            {
                if (result == PathResult.EndingCell || samePoint) break;

                result = ClassifyPathToCell(c, pathA, pathB,
                                            out int nextCell, out int sideHit, out Vector2 hit);

                if (result == PathResult.ExitingCell)
                {
                    // A linked wall continues the same path in the neighbour, starting from the
                    // crossing point.
                    if (nextCell >= 0)
                    {
                        pathA = hit;
                        c = nextCell;
                    }
                    else
                    {
                        // Wall: slide along it, then step just short of the projected end.
                        pathA = hit;
                        ProjectPathOnCellWall(c, sideHit, ref pathA, ref pathB);

                        // After the slide, only 98% of the projected move is kept, so the end
                        // stays just inside the wall.
                        Vector2 delta = (pathB - pathA) * 0.98f;
                        pathB = pathA + delta;
                    }
                }
                else if (result == PathResult.NoRelationship)
                {
                    // The start is not in a position the cell can classify, so it is pulled into
                    // the column and the walk tries again.
                    ForcePointToCellColumn(c, ref pathA);
                }

                // The loop ends when the path ends inside the current cell, when start and end
                // truncate to the same integers, or after MaxCellHops.
                samePoint = (int)pathA.x == (int)pathB.x && (int)pathA.y == (int)pathB.y;
            }

            endCell = c;

            // Only the XZ end position is kept. Its height is taken from the plane of the cell the
            // walk ended in.
            Vector3 resolved = new Vector3(pathB.x, 0f, pathB.y);
            resolved.y = HeightOnCell(c, resolved.x, resolved.z);
            return resolved;
        }

        /// <summary>
        /// The cell whose column holds the point (nearest in height when several do), or the
        /// closest cell when none does, so an off-mesh point still lands on a real triangle.
        /// </summary>
        public int FindClosestCell(Vector3 point)
        {
            // -1 marks an empty or unparsed mesh.
            if (cells == null || cells.Length == 0) return -1;

            Vector2 point2D = new Vector2(point.x, point.z);

            // Fast path: the cells in the point's own bucket whose column holds it.
            int best = -1;
            float bestDeltaY = float.MaxValue;

            if (grid.TryGetValue(Key(Bucket(point.x), Bucket(point.z)), out List<int> bucket))
            {
                foreach (int id in bucket)
                {
                    if (!IsPointInCellColumn(id, point2D)) continue;

                    // When cells are stacked over the same XZ point, the one whose plane is
                    // nearest the point's height wins, so a point on an upper floor picks the
                    // upper cell.
                    float dy = Mathf.Abs(HeightOnCell(id, point.x, point.z) - point.y);
                    if (dy < bestDeltaY)
                    {
                        bestDeltaY = dy;
                        best = id;
                    }
                }
            }

            if (best >= 0) return best;

            return FindClosestCellOffMesh(point, point2D);
        }

        private int FindClosestCellOffMesh(Vector3 point, Vector2 point2D)
        {
            // Creating the stamp array resets the generation. Bumping the generation marks every
            // stamp from the previous call as stale, and a full clear runs only when the counter
            // would overflow.
            if (visitStamp == null || visitStamp.Length != cells.Length)
            {
                visitStamp = new int[cells.Length];
                visitGeneration = 0;
            }
            if (++visitGeneration == int.MaxValue)
            {
                System.Array.Clear(visitStamp, 0, visitStamp.Length);
                visitGeneration = 1;
            }

            int best = -1;
            float bestCost = float.MaxValue;

            int centreX = Bucket(point.x);
            int centreZ = Bucket(point.z);

            for (int ring = 0; ring <= GridCells; ++ring)
            {
                for (int x = centreX - ring; x <= centreX + ring; ++x)
                    for (int z = centreZ - ring; z <= centreZ + ring; ++z)
                    {
                        // Ring r visits only the border of the square of buckets r away from the
                        // centre bucket. The inner buckets were already visited by smaller rings.
                        if (ring > 0 && x != centreX - ring && x != centreX + ring &&
                            z != centreZ - ring && z != centreZ + ring) continue;

                        if (!grid.TryGetValue(Key(x, z), out List<int> bucket)) continue;
                        foreach (int id in bucket)
                        {
                            if (visitStamp[id] == visitGeneration) continue;
                            visitStamp[id] = visitGeneration;

                            // The cost is the 3D distance from the point to where the line from
                            // the cell centre to the point leaves the cell. Cells that give no
                            // exit cost float.MaxValue.
                            float cost = ExitDistance(id, point, point2D);
                            if (cost < bestCost) { bestCost = cost; best = id; }
                        }
                    }

                // Nothing can be closer once the best found is within one ring of it.
                if (best >= 0 && bestCost <= ring * cellSizeXz) return best;
            }

            if (best >= 0) return best;

            // Nothing within the searched rings: scan every cell.
            for (int id = 0; id < cells.Length; ++id)
            {
                // If every cell gives float.MaxValue, the comparison never succeeds and the result
                // stays -1.
                float cost = ExitDistance(id, point, point2D);
                if (cost < bestCost) { bestCost = cost; best = id; }
            }

            return best;
        }

        /// <summary>
        /// Forces the point into the cell's column and onto its plane.
        /// </summary>
        public Vector3 SnapToCell(int cellId, Vector3 point)
        {
            // An invalid cell id returns the point unchanged.
            if (!IsValidCell(cellId)) return point;

            Vector2 p = new Vector2(point.x, point.z);
            if (!IsPointInCellColumn(cellId, p))
            {
                ForcePointToCellColumn(cellId, ref p);
            }
            // The returned height always comes from the cell's plane, whatever height the input
            // point had.
            return new Vector3(p.x, HeightOnCell(cellId, p.x, p.y), p.y);
        }
        private float ExitDistance(int cellId, Vector3 point, Vector2 point2D)
        {
            Vector3 c = cells[cellId].Center;
            Vector2 center = new Vector2(c.x, c.z);

            // The distance is measured at the exit point on the cell's boundary, with the height
            // taken on the cell's plane, and not at the cell centre.
            if (ClassifyPathToCell(cellId, center, point2D,
                                   out int _, out int _, out Vector2 hit2) != PathResult.ExitingCell)
            {
                return float.MaxValue;
            }

            Vector3 hit = new Vector3(hit2.x, HeightOnCell(cellId, hit2.x, hit2.y), hit2.y);
            return (hit - point).magnitude;
        }

        /// <summary>
        /// FindClosestCell followed by SnapToCell.
        ///
        /// A point the mesh was never authored over still resolves to a real triangle,
        /// and the mover is forced onto it. Returns the point unchanged only when the
        /// mesh is empty.
        /// </summary>
        public Vector3 SnapToMesh(Vector3 point, out int cellId)
        {
            cellId = FindClosestCell(point);
            return cellId >= 0 ? SnapToCell(cellId, point) : point;
        }

        public bool IsPointInCell(int cellId, Vector3 point)
        {
            return IsValidCell(cellId) && IsPointInCellColumn(cellId, new Vector2(point.x, point.z));
        }

        public Vector3 WallMidpoint(int cellId, int side)
        {
            ref Cell c = ref cells[cellId];
            // Any side value other than 0 or 1 returns the CA midpoint.
            switch (side)
            {
                case SideAb: return c.M0;
                case SideBc: return c.M1;
                default:     return c.M2;
            }
        }

        public Vector3 CellNormal(int cellId) => cells[cellId].PlaneNormal;

        public int CellLink(int cellId, int side) => LinkOf(in cells[cellId], side);

        // ============================================================
        // Walks the mesh between two positions and reports whether the straight
        // line stays on linked cells and ends in the end cell.
        // ============================================================

        public bool LineOfSightTest(int startId, Vector3 startPos, int endId, Vector3 endPos)
        {
            if (!IsValidCell(startId) || !IsValidCell(endId)) return false;

            Vector2 pathA = new Vector2(startPos.x, startPos.z);
            Vector2 pathB = new Vector2(endPos.x, endPos.z);
            int c = startId;

            // Each hop re-casts the full line from the original start position in the next cell,
            // rather than from the crossing point.
            for (int i = 0; i < MaxCellHops; ++i)
            {
                PathResult r = ClassifyPathToCell(c, pathA, pathB,
                                                  out int nextCell, out int _, out Vector2 _);

                if (r == PathResult.ExitingCell)
                {
                    // An exit through a wall with no link blocks the line.
                    if (nextCell < 0) return false;
                    c = nextCell;
                }
                else if (r == PathResult.EndingCell)
                {
                    return c == endId;
                }
                else
                {
                    // A NoRelationship result is treated as a clear line.
                    return true;
                }
            }
            // Running out of hops counts as no line of sight.
            return false;
        }

        // ============================================================
        // A* across the cells, searched from the end cell back to the start so the
        // walk from the start follows each cell's arrival wall toward the end.
        // One way point per wall crossed, at the wall's midpoint.
        // ============================================================

        public bool BuildNavigationPath(RanNavPath path, int startId, Vector3 startPos, int endId, Vector3 endPos)
        {
            if (!IsValidCell(startId) || !IsValidCell(endId)) return false;

            bool found = false;
            // A fresh session number makes every stamp from earlier searches stale. The heap's
            // goal is the start position, because the search runs from the end cell toward it.
            ++pathSession;
            navHeap.Setup(pathSession, startPos);
            // Seeds the end cell with zero cost and no caller.
            QueryForPath(endId, -1, 0f);

            while (navHeap.NotEmpty && !found)
            {
                int top = navHeap.GetTop();
                // The popped cell was reached from a neighbour it has no link back to, so no wall
                // leads back toward the end and the search gives up.
                if (arrivalWall[top] == -1) return false;

                if (top == startId) found = true;
                else ProcessCell(top);
            }

            if (!found) return false;

            // Two points for the start and end positions, plus one for each cell walked from the
            // start. If start cell 7 leads through cell 3 to end cell 12, the count is 4. The
            // steps bound stops a looping chain of arrival walls.
            int wayPointCount = 2;
            for (int id = startId, steps = 0;
                 id >= 0 && id != endId && arrivalWall[id] >= 0 && steps < cells.Length;
                 id = LinkOf(in cells[id], arrivalWall[id]), ++steps)
            {
                ++wayPointCount;
            }

            path.Setup(this, startPos, startId, endPos, endId, wayPointCount);

            // A vertical cell before any sloped one gets height 0.
            float lastHeight = 0f;
            for (int id = startId, steps = 0;
                 id >= 0 && id != endId && arrivalWall[id] >= 0 && steps < cells.Length;
                 ++steps)
            {
                int side = arrivalWall[id];
                // The way point is the arrival wall's midpoint snapped into the cell, so it lies
                // on the cell's plane.
                Vector3 wayPoint = SnapToCell(id, WallMidpoint(id, side));

                // A vertical cell has no usable plane height: keep the last one.
                if (cells[id].PlaneNormal.y <= 0.0001f) wayPoint.y = lastHeight;
                else lastHeight = wayPoint.y;

                path.AddWayPoint(wayPoint, id, side);
                // Follows the arrival wall's link to the next cell toward the end.
                id = LinkOf(in cells[id], side);
            }

            path.EndPath();
            return true;
        }

        private void ProcessCell(int cellId)
        {
            // Ignores cells that were not touched in the current search.
            if (sessionId[cellId] != navHeap.SessionId) return;

            open[cellId] = false;
            ref Cell c = ref cells[cellId];
            float cost = arrivalCost[cellId];

            // Leaving through each of the other two walls adds the midpoint distance from the
            // arrival wall to that wall. Arriving through AB, an exit through BC adds WD0 and an
            // exit through CA adds WD2. The first call in each case goes back across the arrival
            // wall with cost 0.
            switch (arrivalWall[cellId])
            {
                case SideAb:
                    if (c.L0 >= 0) QueryForPath(c.L0, cellId, 0f);
                    if (c.L1 >= 0) QueryForPath(c.L1, cellId, cost + c.WD0);
                    if (c.L2 >= 0) QueryForPath(c.L2, cellId, cost + c.WD2);
                    break;
                case SideBc:
                    if (c.L1 >= 0) QueryForPath(c.L1, cellId, 0f);
                    if (c.L2 >= 0) QueryForPath(c.L2, cellId, cost + c.WD1);
                    if (c.L0 >= 0) QueryForPath(c.L0, cellId, cost + c.WD0);
                    break;
                case SideCa:
                    if (c.L2 >= 0) QueryForPath(c.L2, cellId, 0f);
                    if (c.L0 >= 0) QueryForPath(c.L0, cellId, cost + c.WD2);
                    if (c.L1 >= 0) QueryForPath(c.L1, cellId, cost + c.WD1);
                    break;
            }
        }

        private void QueryForPath(int cellId, int caller, float cost)
        {
            float heuristicCost;
            float combinedCost;

            // The first time a cell is touched in a session it is stamped, given its fields and
            // pushed onto the heap.
            if (sessionId[cellId] != navHeap.SessionId)
            {
                sessionId[cellId] = navHeap.SessionId;

                if (caller >= 0)
                {
                    open[cellId]        = true;
                    heuristic[cellId]   = ComputeHeuristic(cellId, navHeap.Goal);
                    heuristicCost       = heuristic[cellId];
                    arrivalCost[cellId] = cost;
                    arrivalWall[cellId] = WallFacing(cellId, caller);
                }
                else
                {
                    // The seed (end) cell gets no heuristic and is marked closed. SideAb only
                    // stands in its arrivalWall so that the popped value is not -1.
                    open[cellId]        = false;
                    arrivalCost[cellId] = 0f;
                    heuristic[cellId]   = 0f;
                    heuristicCost       = 0f;
                    arrivalWall[cellId] = SideAb;
                }

                combinedCost = arrivalCost[cellId] + heuristicCost;
                navHeap.Add(cellId, combinedCost);
            }
            else
            {
                // After the first touch, only a cell still open and now reached more cheaply is
                // updated. Ties keep the earlier arrival.
                if (!open[cellId]) return;
                if (cost >= arrivalCost[cellId]) return;

                heuristicCost      = heuristic[cellId];
                arrivalCost[cellId] = cost;

                int side = WallFacing(cellId, caller);
                if (side >= 0) arrivalWall[cellId] = side; // keep the previous wall if the caller is not linked

                combinedCost = arrivalCost[cellId] + heuristicCost;
                // Costs here only go down, which is why Adjust only needs to sift up.
                navHeap.Adjust(cellId, combinedCost);
            }
        }

        private int WallFacing(int cellId, int neighbour)
        {
            ref Cell c = ref cells[cellId];
            if (c.L0 == neighbour) return SideAb;
            if (c.L1 == neighbour) return SideBc;
            if (c.L2 == neighbour) return SideCa;
            return -1;
        }

        /// <summary>
        /// The largest per-axis distance, height included. For a centre at (0,0,0) and a goal at
        /// (3,1,-4) the result is 4.
        /// </summary>
        private float ComputeHeuristic(int cellId, Vector3 goal)
        {
            Vector3 center = cells[cellId].Center;
            float a = Mathf.Abs(goal.x - center.x);
            float b = Mathf.Abs(goal.y - center.y);
            float c = Mathf.Abs(goal.z - center.z);
            return Mathf.Max(Mathf.Max(a, b), c);
        }

        // ============================================================
        // Turning point at the end of a linked wall: the wall vertex with the shorter
        // total distance to the three positions, nudged 1% toward the other vertex
        // (line) or the cell centre (point). Returns false off-mesh or for a bad wall.
        // ============================================================

        public bool GetTurningPoint(out Vector3 turning, int cellId, int linkWall,
                                    Vector3 startPos, Vector3 targetPos, Vector3 endPos,
                                    bool typeLine)
        {
            turning = default;
            if (!IsValidCell(cellId)) return false;

            ref Cell cell = ref cells[cellId];

            Vector3 wallA, wallB;
            switch (linkWall)
            {
                case SideAb: wallA = vertices[cell.V0]; wallB = vertices[cell.V1]; break;
                case SideBc: wallA = vertices[cell.V1]; wallB = vertices[cell.V2]; break;
                case SideCa: wallA = vertices[cell.V2]; wallB = vertices[cell.V0]; break;
                default: return false;
            }

            // Compares the summed distances from each wall endpoint to the three positions.
            float lengthA = (wallA - startPos).magnitude + (targetPos - wallA).magnitude + (endPos - wallA).magnitude;
            float lengthB = (wallB - startPos).magnitude + (targetPos - wallB).magnitude + (endPos - wallB).magnitude;

            if (lengthA < lengthB)
            {
                // Moves 1% of the way toward the other endpoint or the cell centre. For wallA =
                // (0,0,0) and wallB = (10,0,0) with typeLine set, the result is (0.1,0,0).
                turning = wallA + ((typeLine ? wallB : cell.Center) - wallA) * 0.01f;
            }
            else
            {
                turning = wallB + ((typeLine ? wallA : cell.Center) - wallB) * 0.01f;
            }
            return true;
        }

        // ============================================================
        // Binary min-heap of open cells keyed by combined cost.
        // ============================================================

        private sealed class NavHeap
        {
            /// <summary>
            /// A list-backed binary heap: the children of index i are 2i+1 and 2i+2, and the lowest
            /// Cost sits at index 0.
            /// </summary>
            private readonly List<Node> nodes = new List<Node>(64);

            public int SessionId { get; private set; }

            public Vector3 Goal { get; private set; }

            public bool NotEmpty => nodes.Count > 0;

            /// <summary>
            /// Clears the nodes so that no cell from an earlier search survives, and records the
            /// session number used to validate the scratch arrays.
            /// </summary>
            public void Setup(int session, Vector3 goal)
            {
                Goal = goal;
                SessionId = session;
                nodes.Clear();
            }

            public void Add(int cell, float cost)
            {
                nodes.Add(new Node { Cell = cell, Cost = cost });
                SiftUp(nodes.Count - 1);
            }

            /// <summary>
            /// Finds the cell by linear scan and then only sifts up, so the new cost must not be
            /// higher than the old one. An absent cell is ignored.
            /// </summary>
            public void Adjust(int cell, float cost)
            {
                for (int i = 0; i < nodes.Count; ++i)
                {
                    if (nodes[i].Cell == cell)
                    {
                        nodes[i] = new Node { Cell = cell, Cost = cost };
                        SiftUp(i);
                        return;
                    }
                }
            }

            /// <summary>
            /// Requires NotEmpty. The last node replaces the root and sifts down to restore heap
            /// order.
            /// </summary>
            public int GetTop()
            {
                int top = nodes[0].Cell;
                int last = nodes.Count - 1;
                nodes[0] = nodes[last];
                nodes.RemoveAt(last);
                if (nodes.Count > 0) SiftDown(0);
                return top;
            }

            private void SiftUp(int i)
            {
                // Shifts parents down into a hole and writes the node once at its final index.
                // Equal costs stop the climb.
                Node node = nodes[i];
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (nodes[parent].Cost <= node.Cost) break;
                    nodes[i] = nodes[parent];
                    i = parent;
                }
                nodes[i] = node;
            }

            private void SiftDown(int i)
            {
                Node node = nodes[i];
                int count = nodes.Count;
                while (true)
                {
                    int child = i * 2 + 1;
                    if (child >= count) break;
                    // Picks the cheaper child, so the smaller cost rises toward the root.
                    if (child + 1 < count && nodes[child + 1].Cost < nodes[child].Cost) ++child;
                    if (nodes[child].Cost >= node.Cost) break;
                    nodes[i] = nodes[child];
                    i = child;
                }
                nodes[i] = node;
            }

            private struct Node
            {
                public int Cell;
                public float Cost;
            }
        }

        /// <summary>
        /// V are vertex indices, S the walls in XZ, and L the neighbour cell ids across each wall,
        /// where a negative value means no neighbour. PlaneNormal and PlaneD satisfy n·p + D = 0 on
        /// the cell. M and WD are derived in Parse.
        /// </summary>
        private struct Cell
        {
            public int V0;
            public int V1;
            public int V2;
            public Side S0;
            public Side S1;
            public Side S2;
            public Vector3 PlaneNormal;
            public float PlaneD;
            public Vector3 Center;
            public int L0;
            public int L1;
            public int L2;
            public Vector3 M0;
            public Vector3 M1;
            public Vector3 M2;
            public float WD0;
            public float WD1;
            public float WD2;
        }

        /// <summary>
        /// The outcome of ClassifyPathToCell, which decides each step of ResolveMotion,
        /// LineOfSightTest and ForcePointToCellColumn.
        /// </summary>
        private enum PathResult
        {
            NoRelationship = 0,
            EndingCell = 1,
            ExitingCell = 2,
        }

        /// <summary>
        /// RightSide means a signed distance above eps, on the side of the wall's Normal. OnLine is
        /// within eps either way.
        /// </summary>
        private enum PointSide
        {
            OnLine = 0,
            LeftSide = 1,
            RightSide = 2,
        }

        /// <summary>
        /// A wall's endpoints in XZ, with a unit normal facing into the cell.
        /// </summary>
        private struct Side
        {
            public Vector2 A;
            public Vector2 B;
            public Vector2 Normal;
        }
    }
}
