/*
 * Loads NPC shop item lists out of an RCC archive through the scene's RccReader and keeps one
 * persistent instance of itself across scene loads. Each shop file is read and parsed once, then
 * served from an in-memory cache keyed by file name. The shop format is two little-endian Int32
 * header fields (an unused version and an item count) followed by 16-byte records of four Int32
 * values. A missing reader, missing file or parse exception returns null and caches nothing, so
 * the next call for that file tries again.
 */
using System.Collections.Generic;
using System.IO;
using RanUnityClient.Assets;
using UnityEngine;

namespace RanUnityClient.Data
{
    /// <summary>
    /// Generic data manager for loading data from RCC archives.
    /// </summary>
    public class DataManager : MonoBehaviour
    {
        public static DataManager Instance { get; private set; }

        /// <summary>
        /// The first instance claims Instance and later duplicates destroy their own GameObject.
        /// DontDestroyOnLoad only applies to root objects, so a parented instance keeps its whole
        /// root alive instead.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                if (transform.parent == null)
                {
                    DontDestroyOnLoad(gameObject);
                }
                else
                {
                    DontDestroyOnLoad(transform.root.gameObject);
                }
            }
            else
            {
                Destroy(gameObject);
            }
        }

        [Header("Asset Paths")]
        public string glogicRccPath = "e:\\RAN-GS_EP9\\PeltaNix\\glogic.rcc";

        /// <summary>
        /// Cache of parsed shop lists by file name. A successfully parsed but empty list is cached
        /// too, so it is not re-read.
        /// </summary>
        private Dictionary<string, List<CrowSaleItem>> npcShopData = new Dictionary<string, List<CrowSaleItem>>();

        /// <summary>
        /// Loads NPC shop data from a file inside glogic.rcc.
        /// </summary>
        /// <param name="shopFileName">The name of the shop file (e.g., "shop_cowboy01.crowsale").</param>
        /// <returns>A list of items for sale, or null if not found.</returns>
        public List<CrowSaleItem> GetNpcShopItems(string shopFileName)
        {
            if (npcShopData.ContainsKey(shopFileName))
            {
                return npcShopData[shopFileName];
            }

            if (RccReader.Instance == null) { UnityEngine.Debug.LogError("RccReader instance is missing in the scene."); return null; }

            byte[] shopData = RccReader.Instance.ReadFileFromRcc(glogicRccPath, shopFileName);
            if (shopData == null) return null;

            try
            {
                var items = ParseCrowSale(shopData);
                npcShopData[shopFileName] = items;
                Debug.Log($"SUCCESS: Loaded {items.Count} items for shop '{shopFileName}'");
                return items;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error parsing shop file '{shopFileName}': {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads up to the header's count of records and stops early when fewer than 16 bytes
        /// remain. For example, with 48 bytes and a count of 5, records start at 8 and 24, the
        /// third would end at 56 &gt; 48, so 2 items come back. A zero or negative count yields an
        /// empty list.
        /// </summary>
        private List<CrowSaleItem> ParseCrowSale(byte[] data)
        {
            var items = new List<CrowSaleItem>();
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                // Fewer than 8 bytes cannot hold both header fields, so an empty list is returned
                // rather than letting ReadInt32 throw.
                if (data.Length < 8) return items;

                // VersionProcess
                reader.ReadInt32();
                // ItemSize
                int itemSize = reader.ReadInt32();

                for (int i = 0; i < itemSize; i++)
                {
                    if (ms.Position + 16 > ms.Length) break;
                    var item = new CrowSaleItem
                    {
                        itemMainId = reader.ReadInt32(),
                        itemSubId = reader.ReadInt32(),
                        price = reader.ReadInt32(),
                        stock = reader.ReadInt32()
                    };
                    items.Add(item);
                }
            }
            return items;
        }
    }
}
