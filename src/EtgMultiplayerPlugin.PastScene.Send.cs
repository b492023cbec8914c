/*
 * Batches captured scene state into outgoing world packets and periodically rescans scene
 * controllers and roots. Each id's newest packet array replaces any unfinished send for that id,
 * and SendPastSceneStates spreads a shared budget of 48 packets per call across the ids in turn.
 * ReadPastSceneRenderer turns one source into a frame, falling back to a cached mesh frame.
 * RefreshPastSceneRoots runs at most every half second, rescanning live controllers and dropping
 * destroyed entries from both maps.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        float pastSceneControllerScanAt;
        long pastSceneSent;
        readonly Dictionary<Component, string> pastSceneControllers = new Dictionary<Component, string>();
        readonly Dictionary<uint, byte[][]> pastSceneLatestStates = new Dictionary<uint, byte[][]>();
        readonly Dictionary<uint, PastSceneSend> pastSceneSends = new Dictionary<uint, PastSceneSend>();
        readonly Dictionary<GameObject, float> pastSceneRootScans = new Dictionary<GameObject, float>();
        readonly List<GameObject> pastScenePrunedRoots = new List<GameObject>();
        readonly List<Component> pastScenePrunedControllers = new List<Component>();
        readonly List<uint> pastSceneSendIds = new List<uint>();
        void SendPastSceneStates() {
            foreach (KeyValuePair<uint, byte[][]> item in pastSceneLatestStates) {
                PastSceneSend send;
                if (!pastSceneSends.TryGetValue(item.Key, out send)) pastSceneSends[item.Key] = send = new PastSceneSend();
                send.Packets = item.Value;
                // Restarting at zero means a newer state discards whatever remained of an older
                // one still being sent for that id.
                send.Next = 0;
            }
            pastSceneLatestStates.Clear();
            const int packetsPerTick = 48;
            int budget = packetsPerTick;
            while (budget > 0 && pastSceneSends.Count > 0) {
                bool progress = false;
                pastSceneSendIds.Clear();
                // Keys are copied first because finished sends are removed from the dictionary
                // inside the loop.
                pastSceneSendIds.AddRange(pastSceneSends.Keys);
                foreach (uint id in pastSceneSendIds) {
                    PastSceneSend send = pastSceneSends[id];
                    // Preserve frame order and leave packets queued when the broadcast fails.
                    if (!BroadcastWorldPacket(send.Packets[send.Next])) continue;
                    pastSceneSent++;
                    send.Next++;
                    budget--;
                    progress = true;
                    if (send.Next == send.Packets.Length) pastSceneSends.Remove(id);
                    if (budget == 0) break;
                }
                // A full pass with no successful broadcast stops the loop instead of spinning, and
                // the remaining packets wait for the next call.
                if (!progress) break;
            }
        }
        static PastSceneWire.Frame ReadPastSceneRenderer(PastSceneSource source) {
            PastSceneWire.Frame frame = PastSceneCapture.ReadRenderer(source.Renderer, source.Id, source.Identity);
            if (frame != null) {
                // Only frames of kind 2 are cached, and rogue beam sources keep whatever was
                // cached before.
                if (!source.IsRogueBeam) source.LastMeshFrame = frame.Kind == 2 ? frame : null;
                return frame;
            }
            // With no frame read, the cached mesh frame is returned marked invisible, or null if
            // nothing was cached.
            if (source.LastMeshFrame != null) source.LastMeshFrame.Visible = false;
            return source.LastMeshFrame;
        }
        void RefreshPastSceneRoots(float now) {
            if (now < pastSceneControllerScanAt) return;
            pastSceneControllerScanAt = now + 0.5f;
            pastScenePrunedControllers.Clear();
            foreach (KeyValuePair<Component, string> controller in pastSceneControllers) {
                // Unity's bool conversion is false for destroyed objects, which are collected and
                // removed after the loop because a dictionary cannot change while it is
                // enumerated.
                if (!controller.Key) pastScenePrunedControllers.Add(controller.Key);
                else CollectPastSceneController(controller.Key, controller.Value);
            }
            foreach (Component controller in pastScenePrunedControllers) pastSceneControllers.Remove(controller);
            pastScenePrunedRoots.Clear();
            foreach (GameObject root in pastSceneRootScans.Keys) if (!root) pastScenePrunedRoots.Add(root);
            foreach (GameObject root in pastScenePrunedRoots) pastSceneRootScans.Remove(root);
        }
    }
}
