/*
 * Runs optional checks from Start, chosen by two inspector toggles. One reads an NPC shop file
 * through DataManager, and the other starts a server connection through NetworkManager. With both
 * toggles off it only logs that it skipped. Results go to the Unity log only.
 */
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.Data;
using System.Collections.Generic;

namespace RanUnityClient
{
    public class RanTestRunner : MonoBehaviour
    {
        /// <summary>
        /// Both default to false, so adding the component to a scene runs nothing until a toggle is
        /// set.
        /// </summary>
        [Header("Manual Test Toggles")]
        public bool runRccShopTest = false;
        public bool runNetworkConnectTest = false;

        void Start()
        {
            if (!runRccShopTest && !runNetworkConnectTest)
            {
                Debug.Log("[RanTest] Skipped. Enable test toggles on RanTestRunner to run validation tests.");
                return;
            }

            Debug.Log("=========================================");
            Debug.Log("[RanTest] Starting Unity Client Validation Tests...");
            Debug.Log("=========================================");

            // Each test needs its singleton; when a toggle is on but the singleton is missing, the
            // else branch logs a failure instead.
            if (runRccShopTest && DataManager.Instance != null)
            {
                Debug.Log("[RanTest] Attempting to read '2011_1_archer.crowsale' from glogic.rcc...");
                
                // Test if we can stream-read a file from the RCC archive dynamically
                List<CrowSaleItem> shopItems = DataManager.Instance.GetNpcShopItems("2011_1_archer.crowsale");
                
                // Only null counts as failure; an empty list still reports success with a count of
                // 0 and skips the first-item line.
                if (shopItems != null)
                {
                    Debug.Log($"[RanTest] SUCCESS! Loaded {shopItems.Count} items from RCC archive!");
                    if (shopItems.Count > 0)
                    {
                        var first = shopItems[0];
                        Debug.Log($"[RanTest] First item -> MainID: {first.itemMainId}, SubID: {first.itemSubId}, Price: {first.price}");
                    }
                }
                else
                {
                    Debug.LogError("[RanTest] FAILED: Could not load shop data. Double check if DataManager has the correct path in the Inspector.");
                }
            }
            else if (runRccShopTest)
            {
                Debug.LogError("[RanTest] FAILED: DataManager Instance is missing.");
            }

            if (runNetworkConnectTest && NetworkManager.Instance != null)
            {
                Debug.Log("[RanTest] Testing TCP network connection... (Make sure your LoginServer is running)");
                // Only starts the connection; success or failure is not checked here.
                NetworkManager.Instance.ConnectToServer();
            }
            else if (runNetworkConnectTest)
            {
                Debug.LogError("[RanTest] FAILED: NetworkManager Instance is missing.");
            }
        }
    }
}
