/*
 * Sets up the runtime before and after the first scene loads. Before the load it fixes a landscape
 * orientation, caps the frame rate at 60 and keeps the screen awake. After the load it makes sure
 * each network and data singleton exists, reusing instances already in a scene, and resets
 * NetworkManager's address to a fixed local default that overrides any scene value.
 * HeartbeatHandler is attached to the PacketHandler's object.
 */
using System;
using RanUnityClient.Assets;
using RanUnityClient.Data;
using UnityEngine;
using RanUnityClient.World;

namespace RanUnityClient.Network
{
    public static class NetworkRuntimeBootstrapper
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void EnforceLandscapeEarly()
        {
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.orientation = ScreenOrientation.LandscapeLeft;
            Application.targetFrameRate = 60;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void EnsureRuntimeObjects()
        {
            // Creating NetworkManager first means its Awake has set Instance before PacketHandler,
            // HeartbeatHandler and the watch components run Start and subscribe through it.
            NetworkManager nm = EnsureComponent<NetworkManager>("NetworkManager");
            RanConnectionWatch.Ensure();
            RanBatterySaver.Ensure();
            RanUnfocusedThrottle.Ensure();
            nm.serverIp = "127.0.0.1";
            nm.serverPort = 29001;
            EnsureComponent<RccReader>("RccReader");
            EnsureComponent<DataManager>("DataManager");
            PacketHandler packetHandler = EnsureComponent<PacketHandler>("PacketHandler");
            // The heartbeat component is added only when missing, so repeated setup never produces
            // duplicate replies.
            var heartbeat = packetHandler.GetComponent<HeartbeatHandler>();
            if (heartbeat == null)
                packetHandler.gameObject.AddComponent<HeartbeatHandler>();
            EnsureComponent<CreateCharacterClient>("CreateCharacterClient");
        }

        static T EnsureComponent<T>(string objectName) where T : Component
        {
            // Any existing instance wins, whatever its object is named; the name is used only when
            // none is found.
            T existing = UnityEngine.Object.FindAnyObjectByType<T>();
            if (existing != null)
                return existing;

            // An object with the expected name is reused and given the component if it lacks one.
            GameObject go = GameObject.Find(objectName) ?? new GameObject(objectName);
            T component = go.GetComponent<T>();
            if (component == null)
                component = go.AddComponent<T>();
            return component;
        }
    }
}
