// Stand-in for the game's SteamManager: starts the Steam stand-in on Awake, pumps its callbacks once a frame
// as the game does, and shuts it down on destroy. The plug-in hooks Awake and reads the two private fields.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour {
    private static SteamManager s_instance;
    private bool m_bInitialized;

    private void Awake() {
        s_instance = this;
        try {
            m_bInitialized = SteamAPI.Init();
        } catch (System.Exception) {
            m_bInitialized = false;
        }
    }

    private void Update() {
        if (m_bInitialized) {
            SteamAPI.RunCallbacks();
        }
    }

    private void OnDestroy() {
        if (s_instance == this) {
            s_instance = null;
        }
        if (m_bInitialized) {
            SteamAPI.Shutdown();
            m_bInitialized = false;
        }
    }
}
