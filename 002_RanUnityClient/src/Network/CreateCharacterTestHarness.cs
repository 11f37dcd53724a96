/*
 * An Inspector-configured IMGUI panel for driving character creation by hand. Each frame, OnGUI
 * draws four buttons: connect, check the name locally, build and hex-dump the request without
 * sending it, and send it through CreateCharacterClient. Start subscribes to that client's events
 * so that asynchronous replies update the same status line the buttons write to. Sending assumes a
 * connection was opened first with button 1.
 */
using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Minimal IMGUI harness to exercise create-character against the server.
    ///
    /// Attach to any GameObject, press Play:
    ///   1. connect to the server
    ///   2. validate the name locally
    ///   3. dump the CHA_NEW_REQ packet bytes to the console
    ///   4. send CHA_NEW_REQ; results arrive through CreateCharacterClient events.
    /// </summary>
    public class CreateCharacterTestHarness : MonoBehaviour
    {
        [Header("Server")]
        public string serverIp   = "127.0.0.1";
        public int    serverPort = 29001;

        [Header("Character")]
        public string characterName = "TestHero";
        /// <summary>
        /// Packed as a 32-bit int at offset 8 of the request; the ushort fields below fill the WORD
        /// slots at offsets 12 to 20.
        /// </summary>
        public int    classIndex    = 0;
        public ushort school        = 0;
        public ushort face          = 0;
        public ushort hair          = 0;
        public ushort hairColor     = 0;
        public ushort sex           = 0;     // 0 male, 1 female

        /// <summary>
        /// Written by both the button handlers and the event callbacks, so it shows whichever ran
        /// last.
        /// </summary>
        string lastStatus = "idle";

        void Start()
        {
            // Subscription happens only here, so if no client instance exists when Start runs,
            // replies never reach the status line.
            if (CreateCharacterClient.Instance != null)
            {
                CreateCharacterClient.Instance.OnCreateSucceeded += r =>
                    SetStatus($"SUCCESS chaNum={r.CharacterDbNumber} remain={r.RemainingSlots}");
                CreateCharacterClient.Instance.OnCreateFailed += msg => SetStatus($"FAILED: {msg}");
                CreateCharacterClient.Instance.OnCharacterListComplete += () => SetStatus("character list complete");
            }
        }

        void SetStatus(string s) { lastStatus = s; Debug.Log("[RAN Test] " + s); }

        void OnGUI()
        {
            GUILayout.BeginArea(new Rect(10, 10, 420, 320), GUI.skin.box);
            GUILayout.Label("RAN create-character test");
            // Null-checked so the panel still draws, showing false, when no NetworkManager exists.
            bool connected = NetworkManager.Instance != null && NetworkManager.Instance.IsConnected;
            GUILayout.Label($"connected: {connected}");
            GUILayout.Label("status: " + lastStatus);
            GUILayout.Space(6);

            GUILayout.Label("name:"); characterName = GUILayout.TextField(characterName);
            GUILayout.Space(6);

            if (GUILayout.Button("1. Connect"))
            {
                // Without a NetworkManager the click does nothing and the status stays unchanged.
                if (NetworkManager.Instance != null)
                {
                    NetworkManager.Instance.ConnectToServer(serverIp, serverPort);
                    SetStatus("connecting...");
                }
            }

            if (GUILayout.Button("2. Validate name only (no send)"))
            {
                var err = CharacterNameValidator.Validate(characterName, false);
                SetStatus(err == CharacterNameValidator.NameError.Ok ? "name OK" :
                          $"name rejected: {err} - {CharacterNameValidator.DescribeError(err)}");
            }

            if (GUILayout.Button("3. Dump packet bytes (no send)"))
            {
                // Builds the 60-byte request locally from the normalized name; nothing is sent.
                byte[] p = CreateCharacterPackets.BuildCreateCharacter(
                    classIndex, school, face, hair, hairColor, sex,
                    CharacterNameValidator.Normalize(characterName));
                // Hex without dashes, so the dump always starts 3C0000001D010000, which is dwSize
                // 60 then dwType 0x011D, little-endian.
                Debug.Log($"[RAN Test] {p.Length} bytes: {BitConverter.ToString(p).Replace("-", "")}");
                SetStatus($"dumped {p.Length} bytes to console");
            }

            if (GUILayout.Button("4. Send CHA_NEW"))
            {
                if (CreateCharacterClient.Instance == null)
                {
                    SetStatus("CreateCharacterClient missing");
                }
                else
                {
                    // The event handlers replace this status when the server's reply is decoded.
                    SetStatus("sending...");
                    CreateCharacterClient.Instance.RequestCreateCharacter(
                        classIndex, school, face, hair, hairColor, sex, characterName);
                }
            }
            GUILayout.EndArea();
        }
    }
}
