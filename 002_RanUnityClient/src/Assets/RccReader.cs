using UnityEngine;
using System.IO;
using System.IO.Compression;
using System;

namespace RanUnityClient.Assets
{
    /// <summary>
    /// Singleton component that pulls single entries out of zip-format .rcc archives on demand.
    /// </summary>
    public class RccReader : MonoBehaviour
    {
        public static RccReader Instance { get; private set; }

        void Awake()
        {
            // The first instance wins. Later duplicates destroy their whole GameObject, not just
            // this component.
            if (Instance == null)
            {
                Instance = this;
                // DontDestroyOnLoad works only on root objects, so a nested instance keeps its
                // root alive, and everything under that root survives with it.
                if (transform.parent == null)
                    DontDestroyOnLoad(gameObject);
                else
                    // DontDestroyOnLoad only applies to root objects, so keep the top-level root.
                    DontDestroyOnLoad(transform.root.gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Reads a specific file from within an RCC archive.
        /// </summary>
        /// <param name="rccPath">The full path to the .rcc file.</param>
        /// <param name="fileNameInsideRcc">The full relative path of the file inside the RCC archive.</param>
        /// <returns>The raw byte array of the extracted file, or null if an error occurs or file is not found.</returns>
        public byte[] ReadFileFromRcc(string rccPath, string fileNameInsideRcc)
        {
            if (!File.Exists(rccPath))
            {
                Debug.LogError("RCC file not found: " + rccPath);
                return null;
            }

            try
            {
                // The archive is reopened on every call with nothing cached, so repeated reads pay
                // the open cost each time.
                using (ZipArchive archive = ZipFile.OpenRead(rccPath))
                {
                    // The entry name must match the path exactly as stored in the archive,
                    // including separators.
                    ZipArchiveEntry entry = archive.GetEntry(fileNameInsideRcc);
                    if (entry == null)
                    {
                        Debug.LogError("File '" + fileNameInsideRcc + "' not found inside RCC archive: " + rccPath);
                        return null;
                    }

                    using (Stream stream = entry.Open())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The whole entry is buffered in memory before returning, so large files
                        // cost their full size twice.
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                // Corrupt archives and IO errors also return null. Callers can tell them apart
                // from a missing entry only through the log.
                Debug.LogError("Error reading '" + fileNameInsideRcc + "' from RCC '" + rccPath + "': " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks if a file exists within an RCC archive.
        /// </summary>
        public bool FileExistsInRcc(string rccPath, string fileNameInsideRcc)
        {
            if (!File.Exists(rccPath))
            {
                return false;
            }
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(rccPath))
                {
                    return archive.GetEntry(fileNameInsideRcc) != null;
                }
            }
            catch
            {
                // An unreadable or corrupt archive reports false, the same as a missing entry, and
                // nothing is logged.
                return false;
            }
        }
    }
}
