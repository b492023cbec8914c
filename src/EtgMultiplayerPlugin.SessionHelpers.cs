using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        /// <summary>Starts the down/revive/lives, vitals and pickup state of a session afresh (session
        /// start, epoch change, host continuation, leave).</summary>
        private void ResetCombatSession()
        {
            ResetCoopSession();
            ResetVitalsSession();
            ResetPickupSession();
        }

        /// <summary>Session HUD overlays (notices, rescue hints, contact cues) draw only in a
        /// started session outside the main menu, with no panel, settlement or blocking screen
        /// open.</summary>
        private bool SessionOverlayAllowed()
        {
            return sessionStarted && !Foyer.DoMainMenu && !panelOpen && !settlementVisible && !IsBlockingOverlayUiOpen();
        }

        /// <summary>Drops the slot's replicated guns (held and off-hand), their descriptors and
        /// samples, so a later tenant of the slot re-applies its own equipment.</summary>
        private void ClearRemoteCharacterEquipment(int slot)
        {
            DisposeRemoteGunVisual(slot, "slot-removed");
            DisposeRemoteSecondaryGunVisual(slot, "slot-removed");
            remoteSecondarySamples.Remove(slot);
            remoteGunDescriptors.Remove(slot);
            remoteWeaponDescriptorHeads.Remove(slot);
            remoteGunLogAt.Remove(slot);
        }

        /// <summary>Host: the slot's tenant is gone, so its refused claims on floor pickups are
        /// forgotten (the next tenant's refusals are logged again). Outcomes it won stay stored, so
        /// a repeated claim after a rejoin still gets its stored answer.</summary>
        private void RetireFloorPickupClaims(int slot)
        {
            if (IsClient || slot <= 0) return;
            int pending = 0;
            foreach (NetPickup entry in netPickupsById.Values)
                if (entry != null && !entry.claimed) entry.rejectLogged = false;
            foreach (PickupOutcome outcome in pickupOutcomes.Values)
                if (outcome.slot == slot && outcome.winner != Guid.Empty && !outcome.acknowledged.Contains(outcome.winner)) pending++;
            if (pending > 0) LogBoth("Pickup claims of departed slot " + slot + ": " + pending + " won outcome(s) kept for a rejoin");
        }

        /// <summary>Releases the pose namespace and the spatial pose state the slot's departed
        /// tenant left, so the slot's next tenant starts from no position and no history.</summary>
        private void ResetRemotePoseTrackers(Peer oldPeer, int slot)
        {
            if (oldPeer != null) ReleasePeerPoseNamespace(oldPeer);
            Peer current;
            if (remotePlayers.TryGetValue(slot, out current) && current != null && current != oldPeer)
                ResetRemotePoseSpatialState(current);
        }
    }
}
