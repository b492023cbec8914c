/*
 * Releases everything kept for a departed peer seat, runs a client's response to a host leave once
 * recovery writes have flushed, and tracks shadow-player projectiles and beams so the damage they
 * cause can be suppressed. ReleaseDepartedSeat clears participant, slot-keyed and pickup records
 * for one seat. HandleRemoteLeave only snapshots the current session identity. TickRemoteLeave is
 * polled later and acts only while that snapshot still matches. The shadow helpers check
 * membership in static sets, and PruneDeadShadowObjects drops entries whose Unity objects have
 * been destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
                /// <summary>
                /// Entries can outlive their Unity objects, and PruneDeadShadowObjects removes them
                /// once they compare equal to null.
                /// </summary>
                static readonly HashSet<Projectile> shadowProjectiles;
        static readonly HashSet<BeamController> shadowBeams;
        const string ShadowPlayerActorName = "EtgShadowPlayer";
        /// <summary>
        /// Counts seats released, not counting calls that returned early on a null seat.
        /// </summary>
        long peerSeatsReleased;
        void ReleaseDepartedSeat(Peer seat, string reason)
        {
            if (seat == null) return;
            int retiredSlot = seat.assignedSlot;
            Guid retiredIdentity = seat.participantId;
            ReleaseSteamParticipant(retiredIdentity);
            // Release every slot-keyed record retained for the departed occupant.
            if (retiredIdentity != Guid.Empty) participants.Remove(retiredIdentity);
            if (retiredSlot > 0)
            {
                // Slot-keyed cleanup runs only for a positive slot, so a seat that never got a
                // slot touches only identity-keyed records.
                RetireActiveItemAnswersForRebind(retiredSlot, Guid.Empty);
                ResetHeartStorageSlot((byte)retiredSlot);
                InvalidatePingSlot(retiredSlot);
                statsSlotOwners.Remove(retiredSlot); statsLastSentRevision.Remove(retiredIdentity);
                playerVitals.Remove(retiredSlot); vitalsEquipment.Remove(retiredSlot);
                statsTable.Remove(retiredSlot); curseBySlot.Remove(retiredSlot);
                // The slot gets a blank life whose revision is one past the old one; for example,
                // revision 4 becomes a default life at revision 5.
                coopLives[retiredSlot] = new CoopLife { lifeRevision = GetCoopLife(retiredSlot).lifeRevision + 1 };
                rescueSequences.Remove(retiredSlot); finalReadyVitals.Remove(retiredSlot);
            }
            hitHistories.Remove(seat);
            if (retiredIdentity != Guid.Empty)
            {
                // Clears the capacity-blocked flag and removes the identity from the beneficiary
                // and acknowledgement sets of every pickup outcome.
                pickupOutcomeCapacityBlocked = false;
                foreach (PickupOutcome outcome in pickupOutcomes.Values)
                { outcome.beneficiaries.Remove(retiredIdentity); outcome.acknowledged.Remove(retiredIdentity); }
            }
            peerSeatsReleased++;
            LogBoth("Departed seat released (" + reason + "): identity=" + retiredIdentity.ToString("N") +
                " slot=" + retiredSlot + " participants=" + participants.Count + " peers=" + peers.Count);
        }

        /// <summary>
        /// Snapshot taken by HandleRemoteLeave, used to tell whether a later tick still belongs to
        /// the same session and host link.
        /// </summary>
        bool remoteLeavePending; Guid remoteLeaveWire; uint remoteLeaveEpoch;
        PeerHandle remoteLeaveSource; Peer remoteLeavePeer;
        float remoteLeaveRetryAt;
        void HandleRemoteLeave()
        {
            if (!IsClient) return;
            // If manualPeer is not in peers, remoteLeavePeer stays null, and the first tick
            // cancels because its lookup fails.
            remoteLeavePending = true; remoteLeaveWire = wireSessionId; remoteLeaveEpoch = sessionEpoch;
            remoteLeaveSource = manualPeer; peers.TryGetValue(manualPeer, out remoteLeavePeer);
        }
        /// <summary>
        /// Polled repeatedly; returns true only on the tick that actually leaves, and false while
        /// waiting, cancelled or idle.
        /// </summary>
        bool TickRemoteLeave()
        {
            if (!remoteLeavePending) return false;
            Peer current;
            // Any change in role, wire session, epoch, manual peer or the peer object itself drops
            // the pending leave without acting.
            if (!IsClient || wireSessionId != remoteLeaveWire || sessionEpoch != remoteLeaveEpoch ||
                !manualPeer.Equals(remoteLeaveSource) || !peers.TryGetValue(remoteLeaveSource, out current) ||
                !object.ReferenceEquals(current, remoteLeavePeer))
            { remoteLeavePending = false; remoteLeaveRetryAt = 0; return false; }
            if (Time.unscaledTime < remoteLeaveRetryAt) return false;
            // On a failed flush the session is kept and retried after 3 seconds of unscaled time,
            // so a paused game still advances the retry.
            if (!FlushRecoveryWrites(true, true))
            { remoteLeaveRetryAt = Time.unscaledTime + 3f;
                LogBoth("Host leave awaits recovery writes; session retained."); return false; }
            remoteLeavePending = false; remoteLeaveRetryAt = 0;
            LogBoth("Host requested cooperative leave.");
            // When already at the main menu with the network menu present, only the team room is
            // closed and the full teardown below is skipped.
            if (Foyer.DoMainMenu && networkMenu != null)
            {
                CloseTeamRoom(MenuText("The host disbanded the team.", "房主已解散队伍。"), false);
                return true;
            }
            DumpFrameSeries(); ReleaseRecoveryProtection(); ResetLocalSessionState(); SteamSessionTeardown("host-left");
            linkError = "Host left the multiplayer session.";
            // The game is unpaused before LoadMainMenu, and the menu-reopen flag is set only when
            // a GameManager exists.
            if (GameManager.HasInstance && GameManager.Instance.IsPaused) GameManager.Instance.ForceUnpause();
            if (GameManager.HasInstance)
            {
                GameManager.Instance.LoadMainMenu();
                reopenNetworkMenuAfterLeave = true;
            }
            return true;
        }
        bool ShadowPlayerGunsEnabled
        {
            get { return cfgShadowPlayerGuns != null && cfgShadowPlayerGuns.Value; }
        }
        /// <summary>
        /// Uses Unity's overloaded null comparison, which is also true for destroyed objects.
        /// </summary>
        static bool IsDeadShadowProjectile(Projectile p) { return p == null; }
        static bool IsDeadShadowBeam(BeamController b) { return b == null; }
        static void PruneDeadShadowObjects()
        {
            if (shadowProjectiles.Count > 0)
                shadowProjectiles.RemoveWhere(IsDeadShadowProjectile);
            if (shadowBeams.Count > 0)
                shadowBeams.RemoveWhere(IsDeadShadowBeam);
        }
        internal static bool IsShadowPlayer(GameActor actor)
        {
            PlayerController player = actor as PlayerController;
            return player != null && shadowPlayerSet.Contains(player);
        }
        internal static bool IsShadowProjectile(Projectile p)
        {
            return p != null && shadowProjectiles.Contains(p);
        }
        internal static bool IsShadowBeam(BeamController b)
        {
            return b != null && shadowBeams.Contains(b);
        }
        /// <summary>
        /// Damage is suppressed while either shadow depth counter is positive, when the source name
        /// is the shadow actor name, or when the target's actor is a shadow player.
        /// </summary>
        internal static bool ShadowPlayerSuppressesDamage(HealthHaver health, string sourceName)
        {
            // Suppress every damage source raised while a shadow action or effect is active.
            if (shadowActionDepth > 0 || shadowEffectDepth > 0 ||
                sourceName == ShadowPlayerActorName) return true;
            return health != null && IsShadowPlayer(health.gameActor);
        }
        /// <summary>
        /// Also forgets a beam component on the same object, so a projectile-backed beam leaves
        /// both sets together.
        /// </summary>
        internal static void ForgetShadowProjectile(Projectile p)
        {
            if (p == null) return;
            shadowProjectiles.Remove(p);
            BeamController beam = p.GetComponent<BeamController>();
            if (beam != null) shadowBeams.Remove(beam);
        }
        /// <summary>
        /// Maps a slot to the identity that owns its stats; the revision map below is keyed by
        /// identity instead.
        /// </summary>
        readonly Dictionary<int, Guid> statsSlotOwners = new Dictionary<int, Guid>();
        readonly Dictionary<Guid, uint> statsLastSentRevision = new Dictionary<Guid, uint>();
        ConfigEntry<bool> cfgShadowPlayerGuns;

        // Player statistics kept host-side, keyed by the per-session player slot.
        readonly PlayerStatsTable statsTable = new PlayerStatsTable();
        readonly Dictionary<int, VitalsEquipmentWire.Assembly> vitalsEquipment =
            new Dictionary<int, VitalsEquipmentWire.Assembly>();
        /// <summary>
        /// Curse value per slot, removed with the other slot records when a seat is released.
        /// </summary>
        readonly Dictionary<int, byte> curseBySlot = new Dictionary<int, byte>();
    }
}
