/*
 * Builds host-side transmogrify packets and applies received ones on a client. The host path
 * checks the wire IDs, stamps a nonzero rolling sequence and hands the fields to
 * EnemyTransmogrifyWire.Build. The client path runs a decoded frame through a fixed order of
 * rejections and only then drives the client view through VFX, audio, resource swap and
 * retirement. The only state kept across calls is the set of entity IDs already applied, so a
 * second frame for the same entity is treated as a duplicate until Reset clears the set.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Testable ENM6 host/client policy.
    public sealed class EnemyTransmogrifyTracker
    {
        /// <summary>
        /// Keyed by the frame's original EntityId, not by the new entity ID, and filled only by
        /// ApplyClientFrame once every rejection check has passed.
        /// </summary>
        readonly HashSet<ushort> appliedEntities = new HashSet<ushort>();
        /// <summary>
        /// Last sequence handed out; Reset leaves it untouched, so numbering keeps rising across
        /// resets.
        /// </summary>
        uint nextSequence;

        public void Reset()
        {
            appliedEntities.Clear();
        }

        public bool HasApplied(ushort entityId)
        {
            return appliedEntities.Contains(entityId);
        }

        public static bool CanTransmogrifyForm(
            bool isTransmogrified,
            string currentActorName,
            string targetActorName)
        {
            // Blocks only a repeat into the actor it already is: (false, any, any) gives true,
            // (true, "Chicken", "Chicken") gives false, and null on both sides also counts as
            // equal.
            return !isTransmogrified || !string.Equals(
                currentActorName,
                targetActorName,
                StringComparison.Ordinal);
        }

        public bool TryBuildHostPacket(int oldWireId, int spawnedNewWireId, string newGuid,
            string prefabName, float posX, float posY, string vfxName, byte revision,
            out byte[] packet)
        {
            packet = null;
            if (oldWireId < 0 || oldWireId > EnemyTransmogrifyWire.NoEntityId ||
                string.IsNullOrEmpty(newGuid))
                return false;
            // A spawned ID that is negative, above 65535 or equal to the old ID is sent as absent,
            // so the frame carries NoEntityId with the flag clear.
            bool hasNewId = spawnedNewWireId >= 0 &&
                spawnedNewWireId <= EnemyTransmogrifyWire.NoEntityId &&
                spawnedNewWireId != oldWireId;
            ushort newId = hasNewId
                ? (ushort)spawnedNewWireId
                : EnemyTransmogrifyWire.NoEntityId;
            bool chicken = string.Equals(
                prefabName,
                EnemyTransmogrifyWire.ChickenPrefabName,
                StringComparison.Ordinal);
            // Build rejects zero, so wrap-around skips it: from uint.MaxValue the counter goes to
            // 0 and then to 1. The number is spent even when Build then returns null.
            unchecked { if (++nextSequence == 0) ++nextSequence; }
            packet = EnemyTransmogrifyWire.Build((ushort)oldWireId, newId, hasNewId,
                newGuid, posX, posY, vfxName, chicken, nextSequence, revision);
            return packet != null;
        }

        // Side effects run only after every precondition has succeeded, so duplicate and
        // same-form frames cannot spawn audio/particles or retire the replica.
        public EnemyTransmogrifyResult ApplyClientFrame(EnemyTransmogrifyFrame frame,
            IEnemyTransmogrifyClientView view)
        {
            if (frame == null || view == null || string.IsNullOrEmpty(frame.NewGuid))
                return EnemyTransmogrifyResult.InvalidFrame;
            if (appliedEntities.Contains(frame.EntityId))
                return EnemyTransmogrifyResult.DuplicateEntity;
            string prefabName;
            string targetActorName;
            if (!view.TryResolvePrefab(frame.NewGuid, out prefabName, out targetActorName))
                return EnemyTransmogrifyResult.UnknownPrefab;
            bool currentForm;
            string currentActorName;
            if (view.TryGetReplicaForm(frame.EntityId, out currentForm, out currentActorName) &&
                !string.IsNullOrEmpty(targetActorName) &&
                !CanTransmogrifyForm(currentForm, currentActorName, targetActorName))
                return EnemyTransmogrifyResult.AlreadySameForm;

            appliedEntities.Add(frame.EntityId);
            if (frame.HasVfx && !string.IsNullOrEmpty(frame.VfxName))
            {
                view.SpawnPoofVfx(frame.VfxName, frame.PosX, frame.PosY);
            }
            view.PlayAudio(
                frame.EntityId,
                EnemyTransmogrifyWire.AudioAppearEvent);
            if (frame.IsChicken || string.Equals(
                prefabName,
                EnemyTransmogrifyWire.ChickenPrefabName,
                StringComparison.Ordinal))
                view.PlayAudio(
                    frame.EntityId,
                    EnemyTransmogrifyWire.AudioChickenCluckEvent);
            // -1 tells the view that no new entity ID came with the frame.
            int newEntityId = frame.HasNewEntityId ? frame.NewEntityId : -1;
            view.SwapReplicaResource(frame.EntityId, newEntityId, frame.NewGuid,
                frame.PosX, frame.PosY);
            view.RetireOldReplica(frame.EntityId);
            return EnemyTransmogrifyResult.Applied;
        }
    }
}
