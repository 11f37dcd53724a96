/*
 * Maps a class index (0–15) to fixed appearance data: how many faces and hairs are selectable, the
 * face and hair stems at each index, the starter right-hand item, and the packed default hair
 * colour. FaceCps and HairCps return null on a miss, and FacePiece and HairPiece then build a
 * generic name by sex; otherwise PieceName turns the stem into a piece name. Every accessor checks
 * the class through Known, and nothing here writes to the tables after static initialisation.
 */
using System;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// EP7 default-character appearance: per-class face and hair CPS stems,
    /// the number of selectable faces and hairs, starter weapons and default
    /// hair colours.
    /// </summary>
    public static class Ep7CharStyle
    {
        /// <summary>
        /// Every per-class table (HeadCps, HairCpsRows, HeadSelect, HairSelect, HairColorHead)
        /// holds 16 rows, and Known uses this as the exclusive upper bound, so it must match them.
        /// </summary>
        public const int ClassCount = 16;

        /// <summary>
        /// Range check shared by every public accessor; negative or too-large indices fall back to
        /// each caller's default instead of throwing.
        /// </summary>
        static bool Known(int classIndex) { return classIndex >= 0 && classIndex < ClassCount; }

        /// <summary>Number of selectable faces for this class.</summary>
        public static int FaceChoices(int classIndex) => Known(classIndex) ? HeadSelect[classIndex] : 1;
        /// <summary>
        /// Unknown classes report 1 choice, but a known class can report 0 (class 13 in both count
        /// tables). Counts can be smaller than the rows: class 0 offers 12 hairs from a 20-entry
        /// row.
        /// </summary>
        public static int HairChoices(int classIndex) => Known(classIndex) ? HairSelect[classIndex] : 1;

        /// <summary>CPS stem for a face, e.g. <c>m_new_face02</c>.</summary>
        public static string FaceCps(int classIndex, int face)
        {
            // Bounds come from the row's own length, not FaceChoices, so indices past the
            // selectable count still resolve; null is the miss signal FacePiece relies on.
            if (!Known(classIndex) || face < 0 || face >= HeadCps[classIndex].Length) return null;
            return HeadCps[classIndex][face];
        }

        /// <summary>
        /// Hair rows differ in length by class (20 entries for class 0, 9 for class 11), so an
        /// index valid for one class can return null for another.
        /// </summary>
        public static string HairCps(int classIndex, int hair)
        {
            if (!Known(classIndex) || hair < 0 || hair >= HairCpsTable[classIndex].Length) return null;
            return HairCpsTable[classIndex][hair];
        }

        static string[][] HairCpsTable => HairCpsRows;

        /// <summary>
        /// Convert a CPS stem to the piece name this codebase uses on disk.
        /// <c>m_new_face02</c> → <c>Face_m_02</c>;
        /// <c>m_hair06</c> → <c>Hair_m_06</c>; any other stem
        /// (<c>m_cos_Hair04</c>, <c>SHW0001_M</c>) passes through.
        /// </summary>
        public static string PieceName(string cpsStem)
        {
            if (string.IsNullOrEmpty(cpsStem)) return null;
            // Matching is case-insensitive, but only rewritten names come from the lowered copy; a
            // pass-through keeps the caller's original casing.
            string s = cpsStem.ToLowerInvariant();
            // The exact length limits the rewrite to two-digit suffixes: in m_new_face02, s[0]
            // gives m and Substring(10) gives 02, producing Face_m_02; m_face02 is left unchanged.
            if (s.Length == 12 && (s.StartsWith("m_new_face") || s.StartsWith("w_new_face")))
                return $"Face_{s[0]}_{s.Substring(10)}";
            // w_hair05 gives Hair_w_05; m_cos_Hair04 lowers to m_cos_hair04, fails both prefix
            // tests and is returned as given.
            if (s.Length == 8 && (s.StartsWith("m_hair") || s.StartsWith("w_hair")))
                return $"Hair_{s[0]}_{s.Substring(6)}";
            return cpsStem;
        }

        /// <summary>Piece name for a class's face; a generic name by sex and index when
        /// the face is not in the class table.</summary>
        public static string FacePiece(int sex, int classIndex, int face)
        {
            // A null stem means the class is unknown or the face index lies outside that class's
            // row.
            string c = FaceCps(classIndex, face);
            if (c != null) return PieceName(c);
            // Sex 0 gives m and any other value w; negatives clamp to 0 and the number pads to two
            // digits, so sex 1 with face -3 gives Face_w_00.
            return $"Face_{(sex == 0 ? "m" : "w")}_{Mathf.Max(0, face):D2}";
        }

        public static string HairPiece(int sex, int classIndex, int hair)
        {
            // For class 10, whose row has 10 entries, hair 12 falls through to the generic
            // Hair_m_12 when sex is 0.
            string c = HairCps(classIndex, hair);
            if (c != null) return PieceName(c);
            return $"Hair_{(sex == 0 ? "m" : "w")}_{Mathf.Max(0, hair):D2}";
        }

        /// <summary>
        /// The starter right-hand item and its count for a class;
        /// <c>(0, -1)</c> when the class has none.
        /// </summary>
        public static (int item, int booster) StarterRHand(int classIndex)
        {
            // Classes are grouped by shared starter item; classes 12 and 13 and any other index,
            // including negatives, reach the default.
            switch (classIndex)
            {
                case 0:  case 1:  case 6:  case 7:  return (23, 1);
                case 2:  case 5:  case 8:           return (29, 1);
                case 3:  case 9:                    return (75, 9);
                case 4:                             return (28, 24);
                case 10: case 11:                   return (245, 1);
                case 14: case 15:                   return (376, 1);
            }
            // The -1 second element marks the no-item case, distinct from every count the listed
            // classes return.
            return (0, -1);
        }

        public static string FallbackFace(int sex) => sex == 0 ? "Face_m_00" : "Face_w_00";
        public static string FallbackHair(int sex) => sex == 0 ? "Hair_m_00" : "Hair_w_00";

        /// <summary>
        /// The packed colour a new character's hair starts with. Indices from
        /// <c>nSHARE</c> up use the shared colours, from 20 up there is none.
        /// </summary>
        public static ushort DefaultHairColor(int classIndex, int hair)
        {
            // Unknown classes and negative hair indices get 0, the same value as the no-colour
            // case.
            if (!Known(classIndex) || hair < 0) return 0;
            // The shared table has 12 slots covering indices 8 to 19, so anything from 20 up has
            // no entry.
            if (hair >= 20) return 0;
            // Indices 8–19 ignore the class and read the shared table offset by nSHARE, so hair 9
            // reads SharedHairColor[1] for every class.
            if (hair >= nSHARE) return SharedHairColor[hair - nSHARE];
            // Below nSHARE the colour comes from the class's own row: class 2, hair 3 reads
            // FemaleA[3].
            return HairColorHead[classIndex][hair];
        }

        /// <summary>
        /// Each HairColorHead row holds exactly this many entries; a larger value would let
        /// DefaultHairColor read past a row.
        /// </summary>
        const int nSHARE = 8;

        // ----------------------------------------------------------- data ---

        static readonly string[][] HeadCps =
        {
            new[] { "m_face01","m_face00","m_face02","m_face03","m_face04","m_face05","m_new_face00","m_new_face01","m_new_face02","m_new_face03","m_new_face04","m_new_face05","m_new_face06" },
            new[] { "m_face01","m_face00","m_face02","m_face03","m_face04","m_face05","m_new_face00","m_new_face01","m_new_face02","m_new_face03","m_new_face04","m_new_face05","m_new_face06" },
            new[] { "w_face00","w_face01","w_face02","w_face03","w_face04","w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05" },
            new[] { "w_face00","w_face01","w_face02","w_face03","w_face04","w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05" },
            new[] { "m_face01","m_face00","m_face02","m_face03","m_face04","m_face05","m_new_face00","m_new_face01","m_new_face02","m_new_face03","m_new_face04","m_new_face05","m_new_face06" },
            new[] { "w_face00","w_face01","w_face02","w_face03","w_face04","w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05" },
            new[] { "w_face00","w_face01","w_face02","w_face03","w_face04","w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05" },
            new[] { "w_face00","w_face01","w_face02","w_face03","w_face04","w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05" },
            new[] { "m_face01","m_face00","m_face02","m_face03","m_face04","m_face05","m_new_face00","m_new_face01","m_new_face02","m_new_face03","m_new_face04","m_new_face05","m_new_face06" },
            new[] { "m_face01","m_face00","m_face02","m_face03","m_face04","m_face05","m_new_face00","m_new_face01","m_new_face02","m_new_face03","m_new_face04","m_new_face05","m_new_face06" },
            new[] { "m_new_face00","m_new_face01","m_new_face02","m_new_face03","m_new_face04","m_new_face05","m_new_face06","m_face00","m_face01","m_face02","m_face03","m_face04","m_face05" },
            new[] { "w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05","w_face00","w_face01","w_face02","w_face03","w_face04" },
            new[] { "m_face00","m_face01","m_face02","m_face03","m_face04","m_nem_face00","m_nem_face01","m_nem_face02","m_nem_face03","m_nem_face04","m_nem_face05" },
            new[] { "w_face00","w_face01","w_face02","w_face03","w_face04","w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05" },
            new[] { "m_new_face00","m_new_face01","m_new_face02","m_new_face03","m_new_face04","m_new_face05","m_new_face06","m_face00","m_face01","m_face02","m_face03","m_face04","m_face05" },
            new[] { "w_new_face00","w_new_face01","w_new_face02","w_new_face03","w_new_face04","w_new_face05","w_face00","w_face01","w_face02","w_face03","w_face04" },
        };

        static readonly string[][] HairCpsRows =
        {
            new[] { "m_hair01","m_hair00","m_hair02","m_hair03","m_hair04","m_hair05","SHW0001_M","SHW0002_M","m_hair06","m_hair07","m_hair08","m_hair09","m_cos_Hair01","m_cos_Hair02","m_cos_Hair03","m_cos_Hair04","m_cos_Hair05","m_cos_Hair06","m_cos_Hair07","m_cos_Hair08" },
            new[] { "m_hair01","m_hair00","m_hair02","m_hair03","m_hair04","m_hair05","SHW0001_M","SHW0002_M","m_hair06","m_hair07","m_hair08","m_hair09","m_cos_Hair01","m_cos_Hair02","m_cos_Hair03","m_cos_Hair04","m_cos_Hair05","m_cos_Hair06","m_cos_Hair07","m_cos_Hair08" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06","w_hair08","w_hair09","w_cos_Hair01","w_cos_Hair02","w_cos_Hair03","w_cos_Hair04","w_cos_Hair05","w_cos_Hair06","w_cos_Hair07","w_cos_Hair08","w_cos_Hair09" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06","w_hair08","w_hair09","w_cos_Hair01","w_cos_Hair02","w_cos_Hair03","w_cos_Hair04","w_cos_Hair05","w_cos_Hair06","w_cos_Hair07","w_cos_Hair08","w_cos_Hair09" },
            new[] { "m_hair01","m_hair00","m_hair02","m_hair03","m_hair04","m_hair05","SHW0001_M","SHW0002_M","m_hair06","m_hair07","m_hair08","m_hair09","m_cos_Hair01","m_cos_Hair02","m_cos_Hair03","m_cos_Hair04","m_cos_Hair05","m_cos_Hair06","m_cos_Hair07","m_cos_Hair08" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06","w_hair08","w_hair09","w_cos_Hair01","w_cos_Hair02","w_cos_Hair03","w_cos_Hair04","w_cos_Hair05","w_cos_Hair06","w_cos_Hair07","w_cos_Hair08","w_cos_Hair09" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06","w_hair08","w_hair09","w_cos_Hair01","w_cos_Hair02","w_cos_Hair03","w_cos_Hair04","w_cos_Hair05","w_cos_Hair06","w_cos_Hair07","w_cos_Hair08","w_cos_Hair09" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06","w_hair08","w_hair09","w_cos_Hair01","w_cos_Hair02","w_cos_Hair03","w_cos_Hair04","w_cos_Hair05","w_cos_Hair06","w_cos_Hair07","w_cos_Hair08","w_cos_Hair09" },
            new[] { "m_hair01","m_hair00","m_hair02","m_hair03","m_hair04","m_hair05","SHW0001_M","SHW0002_M","m_hair06","m_hair07","m_hair08","m_hair09","m_cos_Hair01","m_cos_Hair02","m_cos_Hair03","m_cos_Hair04","m_cos_Hair05","m_cos_Hair06","m_cos_Hair07","m_cos_Hair08" },
            new[] { "m_hair01","m_hair00","m_hair02","m_hair03","m_hair04","m_hair05","SHW0001_M","SHW0002_M","m_hair06","m_hair07","m_hair08","m_hair09","m_cos_Hair01","m_cos_Hair02","m_cos_Hair03","m_cos_Hair04","m_cos_Hair05","m_cos_Hair06","m_cos_Hair07","m_cos_Hair08" },
            new[] { "m_hair00","m_hair01","m_hair02","m_hair03","m_hair04","m_hair05","SHW0001_M","SHW0002_M","m_hair06","m_hair07" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06" },
            new[] { "m_hair00","m_hair01","m_hair02","m_hair03","m_hair04","SHW0001_W","SHW0002_W","m_hair05","m_hair06","m_hair08","m_hair09","m_cos_Hair01","m_cos_Hair02","m_cos_Hair03","m_cos_Hair04","m_cos_Hair05","m_cos_Hair06","m_cos_Hair07","m_cos_Hair08","m_cos_Hair09" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06","w_hair08","w_hair09","w_cos_Hair01","w_cos_Hair02","w_cos_Hair03","w_cos_Hair04","w_cos_Hair05","w_cos_Hair06","w_cos_Hair07","w_cos_Hair08","w_cos_Hair09" },
            new[] { "m_hair00","m_hair01","m_hair02","m_hair03","m_hair04","m_hair05","SHW0001_M","SHW0002_M","m_hair06","m_hair07","m_hair08" },
            new[] { "w_hair00","w_hair01","w_hair02","w_hair03","w_hair04","SHW0001_W","SHW0002_W","w_hair05","w_hair06","w_hair07","w_hair08" },
        };

        static readonly int[] HeadSelect = { 13, 13, 11, 11, 13, 11, 11, 11, 13, 13, 13, 11, 11, 0, 13, 11 };
        static readonly int[] HairSelect = { 12, 12, 11, 11, 12, 11, 11, 11, 12, 12,  6,  5, 11, 0,  6,  5 };

        /// <summary>
        /// Each of the four per-class rows holds nSHARE entries; MaleB differs from MaleA only in
        /// the order of its first two values, as FemaleB does from FemaleA.
        /// </summary>
        static readonly ushort[] MaleA        = { 0x598b, 0x77ff, 0x7ee6, 0x5f7f, 0x7e02, 0x7f52, 0x7bff, 0x7fff };
        static readonly ushort[] MaleB        = { 0x77ff, 0x598b, 0x7ee6, 0x5f7f, 0x7e02, 0x7f52, 0x7bff, 0x7fff };
        static readonly ushort[] FemaleA      = { 0x4658, 0x7646, 0x7b0f, 0x5dc4, 0x7ee8, 0x6a6d, 0x6ecc, 0x7fff };
        static readonly ushort[] FemaleB      = { 0x7646, 0x4658, 0x7b0f, 0x5dc4, 0x7ee8, 0x6a6d, 0x6ecc, 0x7fff };
        static readonly ushort[] SharedHairColor = { 0x0000, 0x7c00, 0x7c1f, 0x03e0, 0x03ff, 0x001f, 0x7fe0, 0x7de0, 0x3c1f, 0x31fa, 0x7ef3, 0x515f };

        /// <summary>
        /// One row per class, referencing the four arrays above rather than copies, so several
        /// classes share the same array instance.
        /// </summary>
        static readonly ushort[][] HairColorHead =
        {
            MaleA, MaleB, FemaleA, FemaleB, MaleA, FemaleA, FemaleB, FemaleA,
            MaleB, MaleA, MaleB, FemaleA, MaleB, FemaleA, MaleB, FemaleA,
        };
    }
}
