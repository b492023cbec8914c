/*
 * Declares, inside the partial plugin class, a transport kind enum and small value structs that
 * each bundle the fields of one record or sample; being structs, they are copied on assignment.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        internal enum TransportKind { None, Udp, Steam, Hybrid }
        private struct RemoteSecondarySample
        {
            public bool present;
            public ushort spriteId;
            public ushort angle;
            public byte state;
            public Vector2 offset;
            public byte phase;
            public ushort operationId;
            public byte operationFlags;
        }
        private struct SecretRoomSpawnRecord
        {
            public Vector2 position;
            public int pickupObjectId;
        }
        private struct StatusLogSample
        {
            public string Text;
            public float RepeatAt;
        }
        private struct SuperhotSample
        {
            public float movementRatio;
            public int watchCount;
            public bool rolling;
        }
        /// <summary>
        /// TableFlipOrigin is the only public type among these; the others are private to the
        /// plugin class.
        /// </summary>
        public struct TableFlipOrigin { public byte slot; public uint binding; }
    }
}
