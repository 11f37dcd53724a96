using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Site10 uses stable UniformIndexMid/SubId numbers for costume display models.
    /// Resolve them to Unity resource names so a piece can be shown before the game
    /// assigns its runtime item id, without scanning costume-model folders.
    /// </summary>
    public static class RanUniformIndex
    {
        /// <summary>
        /// Each Golden resource is read once on first use and kept until Reload.
        /// </summary>
        private const string IndexResource = "CharacterModels/Golden/uniform-index";
        private const string KitResource = "CharacterModels/Golden/creation-kits";
        private const string PieceIndexResource = "CharacterModels/Golden/piece-index";

        private static Dictionary<(int mid, int sid), string> pieces;
        private static Dictionary<(int school, int cls), StartingKit> kits;
        private static Dictionary<string, string> wearingFiles;
        private static Dictionary<string, string> wearingFileSlots;
        private static Dictionary<string, HatHair> hatHair;
        private static Dictionary<string, string> addHairCps;
        private static Dictionary<string, string> pieceToWearingFile;

        /// <summary>A school's starter kit for one class.</summary>
        public readonly struct StartingKit
        {
            public readonly int UpperMid;
            public readonly int LowerMid;
            public readonly int FootMid;
            public readonly int WeaponMid;

            public StartingKit(int upperMid, int lowerMid, int footMid, int weaponMid)
            {
                UpperMid = upperMid;
                LowerMid = lowerMid;
                FootMid = footMid;
                WeaponMid = weaponMid;
            }
        }

        // Words in a wearingFile stem that mark a piece as hat-like, or as worn over the hair.
        private static readonly string[] HatWords = { "cap", "hat", "helmet", "head", "hair", "crown", "turban", "beret", "band" };
        private static readonly string[] OverHairWords = { "mask", "halo", "glass", "_eff", "wing", "horn" };

        /// <summary>
        /// How a headgear's model acts over the character's own hair.
        /// </summary>
        public enum HatHair { Base, None, New }

        private static HatHair ParseHatHair(string text)
        {
            switch (text)
            {
                case "NONE": return HatHair.None;
                case "NEW": return HatHair.New;
                default: return HatHair.Base;
            }
        }

        /// <summary>
        /// How this headgear acts over the player's hair, from its slot, its archived hair column
        /// and the names of its file and item.
        /// </summary>
        public static HatHair HatHairOf(string wearingFile)
        {
            return HatHairOf(wearingFile, null);
        }

        public static HatHair HatHairOf(string wearingFile, string itemName)
        {
            if (string.IsNullOrEmpty(wearingFile))
            {
                return HatHair.Base;
            }

            EnsureWearingFilesLoaded();
            // Lookups lowercase the stem and drop folder and extension, so index keys must already
            // be lowercase to match: "Items/Cap_01.CPS" looks up "cap_01".
            string stem = Path.GetFileNameWithoutExtension(wearingFile).ToLowerInvariant();

            HatHair archived;
            // A stem missing from the index leaves archived at its default, HatHair.Base.
            hatHair.TryGetValue(stem, out archived);

            // Only headgear slots act over the hair at all.
            if (!string.Equals(SlotOfWearingFile(wearingFile), "HEADGEAR", StringComparison.OrdinalIgnoreCase))
            {
                return HatHair.Base;
            }

            // An archived NEW wins outright, but an archived NONE is not returned here. It falls
            // through to the name rules below like Base does.
            if (archived == HatHair.New)
            {
                return HatHair.New;
            }

            // The item's name settles what the file name cannot.
            if (!string.IsNullOrEmpty(itemName) && NameSaysWornOverHair(itemName))
            {
                return HatHair.Base;
            }

            // Reached only when the item name gave no over-hair answer, so the file stem decides
            // between None and Base.
            if (!IsWornOverHair(stem))
            {
                return HatHair.None;
            }

            return HatHair.Base;
        }

        // Glasses, masks, wings and halos are worn over the hair; hat-like names say no.
        private static bool NameSaysWornOverHair(string itemName)
        {
            string lower = itemName.ToLowerInvariant();
            // Hat words are checked first and win, so a name holding both "hat" and "mask" counts
            // as not worn over the hair.
            foreach (string w in new[] { "หมวก", "cap", "hat", "helmet", "crown", "turban", "beret" })
            {
                if (lower.Contains(w))
                {
                    return false;
                }
            }

            foreach (string w in new[] { "แว่น", "หน้ากาก", "ปีก", "รัศมี", "glass", "mask", "wing", "halo" })
            {
                if (lower.Contains(w))
                {
                    return true;
                }
            }

            return false;
        }

        // Hat-like stems are not worn over the hair; "cog" stems and over-hair words are.
        private static bool IsWornOverHair(string stem)
        {
            // Hat words win over the "cog" prefix too. "cog_hat" is not worn over the hair, while
            // "cog_x" is. Since "hair", "head" and "band" are hat words, a stem like
            // "hairband_eff" also comes out false.
            foreach (string w in HatWords)
            {
                if (stem.Contains(w))
                {
                    return false;
                }
            }

            if (stem.StartsWith("cog", StringComparison.Ordinal))
            {
                return true;
            }

            foreach (string w in OverHairWords)
            {
                if (stem.Contains(w))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The wearingFile's own add-hair decoration from the piece index, or null when it has none.
        /// </summary>
        public static string AddHairCpsOf(string wearingFile)
        {
            if (string.IsNullOrEmpty(wearingFile))
            {
                return null;
            }

            EnsureWearingFilesLoaded();
            string stem = Path.GetFileNameWithoutExtension(wearingFile).ToLowerInvariant();
            string pair;
            // An empty fifth column counts as no decoration, the same as a missing one.
            return addHairCps.TryGetValue(stem, out pair) && pair.Length > 0 ? pair : null;
        }

        /// <summary>The wearingFile in its publisher item slot ("HEADGEAR"), or null when unmapped.</summary>
        public static string SlotOfWearingFile(string wearingFile)
        {
            if (string.IsNullOrEmpty(wearingFile))
            {
                return null;
            }

            EnsureWearingFilesLoaded();
            string stem = Path.GetFileNameWithoutExtension(wearingFile).ToLowerInvariant();
            string slot;
            // A row with only two columns has no slot, so this returns null and HatHairOf answers
            // Base.
            return wearingFileSlots.TryGetValue(stem, out slot) ? slot : null;
        }

        /// <summary>Resolves a wearingFile parsed from an item archive to the package-local piece name.</summary>
        public static string ResolveWearingFile(string wearingFile)
        {
            if (string.IsNullOrEmpty(wearingFile))
            {
                return null;
            }

            EnsureWearingFilesLoaded();
            string stem = Path.GetFileNameWithoutExtension(wearingFile).ToLowerInvariant();
            return wearingFiles.TryGetValue(stem, out string resolved) ? resolved : null;
        }

        /// <summary>
        /// The wearingFile that loads a given piece, for fixtures that name pieces directly.
        /// Inverts the wearingFile index, falling back to pieceName.cps for pieces with no index entry.
        /// </summary>
        public static string WearingFileOfPiece(string pieceName)
        {
            if (string.IsNullOrEmpty(pieceName))
            {
                return null;
            }

            EnsureWearingFilesLoaded();
            // The inverse is built lazily from wearingFiles, so Reload must clear it as well or it
            // would outlive the index it came from.
            if (pieceToWearingFile == null)
            {
                pieceToWearingFile = new Dictionary<string, string>();
                foreach (var pair in wearingFiles)
                {
                    // When several stems load the same piece, the first one enumerated keeps it.
                    if (!pieceToWearingFile.ContainsKey(pair.Value))
                    {
                        pieceToWearingFile[pair.Value] = pair.Key + ".cps";
                    }
                }
            }

            // Piece-name keys are compared case-sensitively, but the fallback lowercases: "Hat_A"
            // with no entry gives "hat_a.cps".
            return pieceToWearingFile.TryGetValue(pieceName, out string wearingFile) ? wearingFile : pieceName.ToLowerInvariant() + ".cps";
        }

        // The piece index maps each wearingFile stem to its piece, slot, hair mode and add-hair decoration.
        private static void EnsureWearingFilesLoaded()
        {
            // All four wearingFile tables are filled together, and only wearingFiles is checked. A
            // missing asset leaves them empty but non-null, so the load is not retried until
            // Reload.
            if (wearingFiles != null)
            {
                return;
            }

            wearingFiles = new Dictionary<string, string>();
            wearingFileSlots = new Dictionary<string, string>();
            hatHair = new Dictionary<string, HatHair>();
            addHairCps = new Dictionary<string, string>();
            TextAsset asset = Resources.Load<TextAsset>(PieceIndexResource);
            if (asset == null)
            {
                Debug.LogWarning("[RanUniformIndex] Missing CharacterModels/Golden/piece-index. Run 'RAN Mobile/Build Character Piece Library' to generate it.");
                return;
            }

            // Trim below strips the '\r' left by CRLF line endings.
            string[] lines = asset.text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // The format is plain comma splitting with no quoting, so fields cannot contain
                // commas. A repeated stem keeps its last row.
                string[] fields = line.Split(',');
                if (fields.Length < 2)
                {
                    continue;
                }

                string key = fields[0].Trim();
                wearingFiles[key] = fields[1].Trim();
                if (fields.Length >= 3)
                {
                    wearingFileSlots[key] = fields[2].Trim();
                }

                if (fields.Length >= 4)
                {
                    hatHair[key] = ParseHatHair(fields[3].Trim());
                }

                if (fields.Length >= 5)
                {
                    addHairCps[key] = fields[4].Trim();
                }
            }
        }

        public static StartingKit ResolveKit(int school, int classIndex)
        {
            EnsureKitsLoaded();
            // An unknown school/class pair gives the all-zero kit, whose mids all read as "no
            // piece".
            return kits.TryGetValue((school, classIndex), out StartingKit kit) ? kit : default;
        }

        /// <summary>
        /// The starter weapon a class carries, taken from the first school's kit for that class
        /// that has one. 0 when no kit gives the class a weapon.
        /// </summary>
        public static int StarterWeaponMid(int classIndex)
        {
            EnsureKitsLoaded();
            // This is the first matching kit the dictionary enumeration reaches, not a fixed
            // school.
            foreach (var pair in kits)
            {
                if (pair.Key.cls == classIndex && pair.Value.WeaponMid > 0)
                {
                    return pair.Value.WeaponMid;
                }
            }
            return 0;
        }

        /// <summary>
        /// The school a whole uniform belongs to, from its upper piece. -1 when no starter kit
        /// matches or the upper piece is shared by kits of different schools.
        /// </summary>
        public static int ResolveSchool(int upperMid)
        {
            if (upperMid <= 0)
            {
                return -1;
            }

            EnsureKitsLoaded();
            int found = -1;
            foreach (var pair in kits)
            {
                if (pair.Value.UpperMid == upperMid)
                {
                    // The same upper piece may appear in several classes of one school. It is
                    // ambiguous only across schools. For example, school 1 for two classes gives
                    // 1, while schools 1 and 2 give -1.
                    if (found >= 0 && found != pair.Key.school)
                    {
                        return -1;
                    }
                    found = pair.Key.school;
                }
            }
            return found;
        }

        private static void EnsureKitsLoaded()
        {
            if (kits != null)
            {
                return;
            }

            kits = new Dictionary<(int school, int cls), StartingKit>();
            TextAsset asset = Resources.Load<TextAsset>(KitResource);
            if (asset == null)
            {
                Debug.LogWarning("[RanUniformIndex] Missing CharacterModels/Golden/creation-kits. Run 'RAN Mobile/Build Character Piece Library' to generate it.");
                return;
            }

            string[] lines = asset.text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] fields = line.Split(',');
                // Columns are school, class, upper, lower, foot and weapon. Extra columns are
                // ignored.
                if (fields.Length < 6)
                {
                    continue;
                }

                int[] v = new int[6];
                bool ok = true;
                // Parsing stops at the first bad field, and the whole row is then skipped. A
                // repeated school/class pair keeps its last row.
                for (int j = 0; j < 6 && ok; j++)
                {
                    ok = int.TryParse(fields[j], out v[j]);
                }

                if (ok)
                {
                    kits[(v[0], v[1])] = new StartingKit(v[2], v[3], v[4], v[5]);
                }
            }
        }

        private static void EnsureLoaded()
        {
            if (pieces != null)
            {
                return;
            }

            pieces = new Dictionary<(int, int), string>();
            TextAsset asset = Resources.Load<TextAsset>(IndexResource);
            if (asset == null)
            {
                Debug.LogWarning("[RanUniformIndex] Missing CharacterModels/Golden/uniform-index. Run 'RAN Mobile/Build Character Piece Library' to generate it.");
                return;
            }

            string[] lines = asset.text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] fields = line.Split(',');
                // Column 0 is not read. The mid is in column 1, the sid in column 2 and the piece
                // name in column 3.
                if (fields.Length < 4 || !int.TryParse(fields[1], out int mid) || !int.TryParse(fields[2], out int sid))
                {
                    continue;
                }

                pieces[(mid, sid)] = fields[3].Trim();
            }
        }

        public static string Resolve(int mid, int sid)
        {
            // A zero mid means an empty slot. It returns before the index is even loaded.
            if (mid == 0)
            {
                return null;
            }

            EnsureLoaded();
            if (pieces.TryGetValue((mid, sid), out string resolved))
            {
                return resolved;
            }

            // Signup/mock exposures carry the UniformIndexMid without the matching SubId.
            // For those, the class/faction-specific mid identifies the idle display model.
            if (mid > 0)
            {
                foreach (var pair in pieces)
                {
                    if (pair.Key.Item1 == mid)
                    {
                        return pair.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clearing every table makes the next lookup re-read all three resources.
        /// </summary>
        public static void Reload()
        {
            pieces = null;
            kits = null;
            wearingFiles = null;
            wearingFileSlots = null;
            hatHair = null;
            addHairCps = null;
            pieceToWearingFile = null;
        }
    }
}
