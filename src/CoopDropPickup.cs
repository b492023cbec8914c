/*
 * Declares value records for replicated pickups, fireplaces and ghost shots, and the client-side
 * contract for mirroring an enemy transmogrify onto its local replica. The event structs pair an
 * id, a uint sequence, a position and a flag byte. The three ghost-shot structs share an episode
 * or request-sequence pair with an angle. EnemyTransmogrifyResult classifies how one transform
 * frame was handled.
 */
using System;
using Dungeonator;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer
{
    public struct KickableEvent
    {
        public int Id;
        public int Slot;
        public int Sprite;
        public uint Sequence;
        public float X;
        public float Y;
        public float Z;
        public byte Flags;
    }

    public struct FireplaceEvent
    {
        public int Id;
        public uint Sequence;
        public float X;
        public float Y;
        public byte Flags;
        /// <summary>
        /// Slot is a byte here but an int in KickableEvent, so copying between the two narrows it.
        /// </summary>
        public byte Slot;
    }

    public struct GhostShotFrame
    {
        public uint Id; public int Slot, Episode; public uint RequestSequence;
        public float X, Y, Angle, Age;
    }

    public struct GhostShotIntent
    {
        public int Episode; public uint RequestSequence; public float Angle;
    }

    public struct GhostShotTerminal
    {
        public uint SampleSequence, Id; public byte Outcome; public int Slot; public float X, Y;
    }

    public interface IEnemyTransmogrifyClientView
    {
        bool TryResolvePrefab(string guid, out string prefabName, out string actorName);
        bool TryGetReplicaForm(int entityId, out bool isTransmogrified, out string actorName);
        void SpawnPoofVfx(string vfxName, float posX, float posY);
        void PlayAudio(int entityId, string eventName);
        void SwapReplicaResource(int oldEntityId, int newEntityId, string newGuid, float posX, float posY);
        void RetireOldReplica(int oldEntityId);
    }

    public enum EnemyTransmogrifyResult
    {
        /// <summary>
        /// Applied is the zero value, so a default-initialized result reads as Applied.
        /// </summary>
        Applied,
        DuplicateEntity,
        AlreadySameForm,
        UnknownPrefab,
        InvalidFrame
    }
}
