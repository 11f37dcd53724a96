/*
 * Tells whether a crow id is a training dummy, using a set built on the first IsDummy call and
 * reused after that.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The crows that count as training dummies, read from Resources/Data/training_dummies.json
    /// (written by tools/data/ep75/export_client.py), with a built-in list when the file is missing.
    /// </summary>
    public static class RanTrainingDummy
    {
        /// <summary>
        /// Null until the first IsDummy call and never rebuilt afterwards.
        /// </summary>
        private static HashSet<int> ids;

        public static bool IsDummy(int crowId)
        {
            if (ids == null)
            {
                ids = new HashSet<int>();
                TextAsset asset = Resources.Load<TextAsset>("Data/training_dummies");
                if (asset == null)
                {
                    foreach (int id in BuiltInDummies)
                    {
                        ids.Add(id);
                    }
                    Debug.LogWarning("[dummy] Resources/Data/training_dummies.json is missing - using the built-in R75 list (tools/data/ep75/export_client.py writes the file).");
                    return ids.Contains(crowId);
                }
                File file = JsonUtility.FromJson<File>(asset.text);
                // A file that parses but has no crows array leaves the set empty and does not fall
                // back to the built-in list.
                if (file != null && file.crows != null)
                {
                    foreach (Row row in file.crows)
                    {
                        ids.Add(row.crowId);
                    }
                }
            }
            return ids.Contains(crowId);
        }

        // Used when the data file is missing.
        private static readonly int[] BuiltInDummies = new int[]
        {
            1638408,
        };

        /// <summary>
        /// JsonUtility reads an object holding a crows array whose elements each carry an integer
        /// crowId.
        /// </summary>
        [System.Serializable] private sealed class Row { public int crowId; }
        [System.Serializable] private sealed class File { public Row[] crows; }
    }
}
