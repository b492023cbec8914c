using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        /// <summary>
        /// Set when a share key press found a pickup to share, and cleared on any frame the key is
        /// not held.
        /// </summary>
        private bool shareKeyConsumed;
        /// <summary>
        /// Reset to default, together with secondaryShot, by ClearShadowPlayers.
        /// </summary>
        private ShadowShotPulse primaryShot;
        private ShadowShotPulse secondaryShot;

        /// <summary>
        /// Gun ids that have already logged a DriveShadowGun exception, so each id logs only once
        /// until ClearShadowPlayers empties the set.
        /// </summary>
        private readonly HashSet<int> shadowDriveErrorGunIds = new HashSet<int>();
        /// <summary>
        /// Keyed by peer slot. DriveShadowGun takes its mirror flag from an entry only when the
        /// entry is drawReady and its gunId matches the driven gun.
        /// </summary>
        private readonly Dictionary<int, RemoteGunVisual> remoteSecondaryGunVisuals = new Dictionary<int, RemoteGunVisual>();
        /// <summary>
        /// Latest secondary gun sample per peer slot. TickShadowPlayer uses it only when present is
        /// set.
        /// </summary>
        private readonly Dictionary<int, RemoteSecondarySample> remoteSecondarySamples = new Dictionary<int, RemoteSecondarySample>();
        /// <summary>
        /// Replaces the gun in one rig slot: it stops and unregisters the old gun, resets the
        /// slot's firing state, then builds a hidden copy of the wire map's shadow gun. The new id
        /// is recorded before any early return, so a failed build leaves the slot empty and is not
        /// retried until the wanted id changes.
        /// </summary>
        private void EquipShadowGun(ShadowPeerRig rig, ushort gunId, bool secondary)
        {
            Gun old = secondary ? rig.secondaryGun : rig.activeGun;
            if (old != null)
            {
                // The depth is raised around game calls and lowered in finally, so it stays
                // balanced even when CeaseAttack or Destroy throws.
                shadowActionDepth++;
                try
                {
                    // Stopping the attack before removal ends any running fire on the old gun.
                    // Removing it from m_guns and the stowed-time map keeps the inventory from
                    // pointing at a destroyed object.
                    old.CeaseAttack(false, null);
                    if (rig.pc && rig.pc.inventory != null)
                    {
                        var guns = rig.pc.inventory.m_guns;
                        if (guns != null) guns.Remove(old);
                        var stowed = rig.pc.inventory.m_gunStowedTime;
                        if (stowed != null) stowed.Remove(old);
                    }
                    Destroy(old.gameObject);
                }
                finally { shadowActionDepth--; }
            }
            // Clears per-slot firing memory (was-firing, held, semi-auto timer, relay window, beam
            // restart time, trick form), so the new gun starts idle instead of inheriting the old
            // gun's state.
            if (secondary)
            {
                rig.secondaryGun = null;
                rig.secondaryGunId = gunId;
                rig.secondaryWasFiring = false;
                rig.secondaryFireHeld = false;
                rig.secondarySemiAutoTimer = 0f;
                rig.secondaryDynamicRelayUntil = 0f;
                rig.secondaryBeamRestartNextAt = 0f;
                rig.secondaryTrickAlternate = false;
                if (rig.pc && rig.pc.inventory != null) rig.pc.inventory.m_currentSecondaryGun = null;
            }
            else
            {
                rig.activeGun = null;
                rig.activeGunId = gunId;
                rig.wasFiring = false;
                rig.primaryFireHeld = false;
                rig.semiAutoTimer = 0f;
                rig.activeDynamicRelayUntil = 0f;
                rig.primaryBeamRestartNextAt = 0f;
                rig.primaryTrickAlternate = false;
                if (rig.pc && rig.pc.inventory != null) rig.pc.inventory.m_currentGun = null;
            }
            // TrapOwnerFamily works as the "no gun" id here: the slot stays empty, as it does when
            // the rig or the wire map is missing.
            if (gunId == TrapOwnerFamily || !rig.pc || !rig.root || pickupWireMap == null) return;
            var shadow = pickupWireMap.ShadowGun(gunId);
            if (!shadow) return;
            shadowActionDepth++;
            try
            {
                var inst = Instantiate(shadow.gameObject);
                if (!inst) return;
                var gun = inst.GetComponent<Gun>();
                if (!gun) { Destroy(inst); return; }
                // The gun needs its own pivot child. DriveShadowGun moves gun.transform.parent
                // each frame, and if the parent were the rig root, that move would also shift the
                // whole rig.
                if (!rig.pc.gunAttachPoint || rig.pc.gunAttachPoint == rig.root.transform)
                {
                    rig.pc.gunAttachPoint = new GameObject("EtgmShadowGunPivot").transform;
                    rig.pc.gunAttachPoint.parent = rig.root.transform;
                }
                var attach = secondary && rig.pc.SecondaryGunPivot ? rig.pc.SecondaryGunPivot : rig.pc.gunAttachPoint;
                // Activates every inactive transform from the attach point up to the rig root, so
                // the gun sits in an active hierarchy. The walk stops at the root.
                for (var active = attach; active != null; active = active.parent)
                {
                    if (active.gameObject != null && !active.gameObject.activeSelf)
                        active.gameObject.SetActive(true);
                    if (active == rig.root.transform) break;
                }
                inst.transform.parent = attach;
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;
                // Binds the copy to the shadow PlayerController and gives it infinite ammo. It
                // also turns off reload blanks and reflects, so remote reloads cause no local side
                // effects.
                gun.Initialize(rig.pc);
                gun.HasBeenPickedUp = true;
                gun.LocalInfiniteAmmo = true;
                gun.blankDuringReload = false;
                gun.reflectDuringReload = false;
                if (rig.pc.inventory != null)
                {
                    var guns = rig.pc.inventory.m_guns;
                    if (guns != null) guns.Add(gun);
                    var stowed = rig.pc.inventory.m_gunStowedTime;
                    // The new gun is registered as stowed for zero time and set as the current gun
                    // of its slot.
                    if (stowed != null) stowed[gun] = 0f;
                    if (secondary) rig.pc.inventory.m_currentSecondaryGun = gun;
                    else rig.pc.inventory.m_currentGun = gun;
                }
                if (!inst.activeSelf) inst.SetActive(true);
                // Passing true also reaches inactive children, so every part of the copy is hidden
                // while it can still fire.
                foreach (var renderer in inst.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null) renderer.enabled = false;
                // The slot is assigned only after the build succeeds, so every early return above
                // leaves it null.
                if (secondary) rig.secondaryGun = gun; else rig.activeGun = gun;
            }
            finally { shadowActionDepth--; }
        }

        /// <summary>
        /// Applies one frame of remote gun input. Bit 1 of state, or phase 1, 3 or 7, asks for
        /// sustained fire, but phase 2 vetoes it. Bit 128 with a new nonzero operationId asks for a
        /// one-off shot. Bit 64 selects the trick gun's alternate form. wasFiring and lastShot
        /// belong to the caller's slot and carry state between frames.
        /// </summary>
        private void DriveShadowGun(int slot, ShadowPeerRig rig, Gun gun, ref bool wasFiring,
            ref ushort lastShot, Vector3 ghostPos, ushort aimQuant, Vector2 handOffset,
            byte state, byte phase, ushort operationId)
        {
            if (gun == null) return;
            // Which slot is driven is decided by reference identity with rig.secondaryGun, not by
            // any id.
            bool secondary = rig != null && object.ReferenceEquals(gun, rig.secondaryGun);
            bool discardActiveShot = shadowDiscardActiveShot;
            // The outer flag is saved here and restored in finally. Inside, the flag is true while
            // this slot's dynamic relay window is still open.
            shadowDiscardActiveShot = rig != null && Time.unscaledTime < (secondary ? rig.secondaryDynamicRelayUntil : rig.activeDynamicRelayUntil);
            shadowActionDepth++;
            try
            {
                // Maps the 0–65535 wire value onto 0–360 degrees. For example, 16384 gives 16384 ×
                // 360 / 65535 ≈ 90.0°.
                float aimDeg = aimQuant * 360f / 65535f;
                float aimRad = aimDeg * Mathf.Deg2Rad;
                var remoteGun = secondary ? remoteSecondaryGunVisuals : remoteGunVisuals;
                // Uses the remote draw's mirror flag when it describes this same gun. Otherwise it
                // derives the flag from the sprite's current FlipY and the aim angle.
                bool flip = remoteGun.TryGetValue(slot, out var remote) &&
                    remote.drawReady && remote.gunId == gun.PickupObjectId ?
                    remote.mirrored :
                    MirrorGun(gun.sprite != null && gun.sprite.FlipY, aimDeg);
                // The pivot is moved rather than the gun, and the gun is pinned to the pivot's
                // origin, so the hand offset fully decides where the gun sits.
                Vector3 pivot = ghostPos + new Vector3(handOffset.x, handOffset.y, 0);
                if (gun.transform.parent != null)
                    gun.transform.parent.position = pivot;
                if (gun.sprite != null && gun.sprite.FlipY != flip)
                    gun.HandleSpriteFlip(flip);
                gun.transform.localPosition = Vector3.zero;
                Vector3 activeOrigin = pivot;
                // Aims at a point 100 units out along the angle. At 90°, for example, the target
                // is pivot + (0, 100).
                Vector3 aimFromActive = activeOrigin + new Vector3(
                    Mathf.Cos(aimRad) * 100f,
                    Mathf.Sin(aimRad) * 100f, 0f);
                if (rig != null && rig.pc != null)
                    rig.pc.unadjustedAimPoint = aimFromActive;
                gun.HandleAimRotation(aimFromActive);
                // The sprite is hidden again every frame in case game code re-enabled it.
                if (gun.sprite != null && gun.sprite.renderer != null && gun.sprite.renderer.enabled)
                    gun.sprite.renderer.enabled = false;
                // Example: state 1 with phase 2 gives false, and state 0 with phase 3 gives true.
                bool wantSustainEffect = phase != 2 && ((state & 1) != 0 ||
                    phase == 1 || phase == 3 || phase == 7);
                // Each operation id fires at most once. If id 7 arrives on two frames in a row,
                // the second frame has lastShot == 7 and is ignored.
                bool wantBoundaryEffect = (state & 128) != 0 && operationId != 0 && operationId != lastShot;
                if (wantBoundaryEffect) lastShot = operationId;
                try
                {
                    // The trick form is matched before any firing, so the shot comes from the form
                    // the remote player is using.
                    if (gun.IsTrickGun && rig != null)
                    {
                        bool targetAlt = (state & 64) != 0;
                        if (secondary) SwapShadowTrickGunForm(rig, gun, targetAlt, ref rig.secondaryTrickAlternate, ref wasFiring);
                        else SwapShadowTrickGunForm(rig, gun, targetAlt, ref rig.primaryTrickAlternate, ref wasFiring);
                    }
                    if (wantSustainEffect || wantBoundaryEffect)
                    {
                        // Tops up ammo to at least max(AdjustedMaxAmmo, 100) and, for guns that
                        // cost money, funds to at least max(cost per shot, 100), so local resource
                        // checks do not block a remote shot.
                        gun.LocalInfiniteAmmo = true;
                        gun.ammo = Mathf.Max(gun.ammo, Mathf.Max(gun.AdjustedMaxAmmo, 100));
                        if (gun.RequiresFundsToShoot && rig != null && rig.pc != null && rig.pc.carriedConsumables != null)
                        {
                            int minimumCurrency = Mathf.Max(gun.CurrencyCostPerShot, 100);
                            if (rig.pc.carriedConsumables.Currency < minimumCurrency)
                                rig.pc.carriedConsumables.Currency = minimumCurrency;
                        }
                        // Copies the remote player's vitals onto the shadow body, with a floor of
                        // 0.5. For example, maximum 6 and health 0 set health to 0.5. The maximum
                        // is rewritten only when it differs by more than 0.01.
                        if (gun.IsHeroSword && rig != null && rig.pc != null && rig.pc.healthHaver != null &&
                            playerVitals.TryGetValue(slot, out var targetVitals) && targetVitals != null && targetVitals.maximum > 0f)
                        {
                            float maximum = Mathf.Max(0.5f, targetVitals.maximum);
                            float health = Mathf.Clamp(targetVitals.health, 0.5f, maximum);
                            if (Mathf.Abs(rig.pc.healthHaver.GetMaxHealth() - maximum) > 0.01f)
                                rig.pc.healthHaver.SetHealthMaximum(maximum);
                            rig.pc.healthHaver.ForceSetCurrentHealth(health);
                        }
                        // Refills the clip once one shot or fewer is left, and cancels any reload,
                        // so the attack is never refused for an empty clip.
                        if (gun.ClipCapacity > 0 && gun.ClipShotsRemaining <= 1)
                            gun.MoveBulletsIntoClip(gun.ClipCapacity);
                        if (gun.IsReloading) gun.ClearReloadData();
                        if (wasFiring)
                        {
                            // A new boundary shot while already firing ends the current attack
                            // when no sustained fire is wanted or the gun is semi-automatic. The
                            // Attack call below then starts a fresh shot.
                            if (wantBoundaryEffect &&
                                (!wantSustainEffect || gun.DefaultModule != null && gun.DefaultModule.shootStyle == ProjectileModule.ShootStyle.SemiAutomatic))
                            { gun.CeaseAttack(false, null); wasFiring = false; }
                        }
                        var restartAt = rig != null ? (secondary ? rig.secondaryBeamRestartNextAt : rig.primaryBeamRestartNextAt) : 0f;
                        // A beam that stopped on its own is restarted, but no more than once every
                        // 0.15 seconds per slot.
                        bool beamRestart = !gun.IsFiring && gun.HasShootStyle(ProjectileModule.ShootStyle.Beam) && Time.unscaledTime >= restartAt;
                        if (!wasFiring || beamRestart)
                        {
                            if (beamRestart && rig != null)
                            {
                                if (secondary) rig.secondaryBeamRestartNextAt = Time.unscaledTime + 0.15f;
                                else rig.primaryBeamRestartNextAt = Time.unscaledTime + 0.15f;
                            }
                            gun.Attack(null, null);
                            if (rig != null)
                            {
                                if (secondary) rig.secondarySemiAutoTimer = 0f; else rig.semiAutoTimer = 0f;
                            }
                        }
                        else if (wantSustainEffect)
                        {
                            bool semiAuto = gun.DefaultModule != null && gun.DefaultModule.shootStyle == ProjectileModule.ShootStyle.SemiAutomatic;
                            bool charged = gun.HasShootStyle(ProjectileModule.ShootStyle.Charged);
                            bool firingHeld = rig != null && (secondary ? rig.secondaryFireHeld : rig.primaryFireHeld);
                            float semiTimer = rig != null ? (secondary ? rig.secondarySemiAutoTimer : rig.semiAutoTimer) : 0f;
                            float cooldown = BraveInput.HasInstanceForPlayer(0) ?
                                BraveInput.ControllerFakeSemiAutoCooldown : 0.25f;
                            // When the hold timer helper returns true, the gun is re-triggered
                            // with cease then attack, and the timer resets only if that attack
                            // succeeds. Otherwise the held attack simply continues. Without a
                            // BraveInput instance for player 0, the cooldown is 0.25 seconds.
                            if (StepSemiAutoHoldTimer(true, firingHeld, semiAuto, charged, BraveTime.DeltaTime, cooldown, ref semiTimer))
                            {
                                gun.CeaseAttack(false, null);
                                if (gun.Attack(null, null) == Gun.AttackResult.Success) semiTimer = 0f;
                            }
                            else gun.ContinueAttack();
                            if (rig != null)
                            {
                                if (secondary) rig.secondarySemiAutoTimer = semiTimer;
                                else rig.semiAutoTimer = semiTimer;
                            }
                        }
                        // Any fire branch leaves the slot marked as firing, so the next frame
                        // continues the attack instead of restarting it.
                        wasFiring = true;
                    }
                    // With no sustained fire wanted, the semi-auto timer resets and a running
                    // attack is ceased with true, after any one-off boundary shot above.
                    if (!wantSustainEffect)
                    {
                        if (rig != null)
                        {
                            if (secondary) rig.secondarySemiAutoTimer = 0f; else rig.semiAutoTimer = 0f;
                        }
                        if (wasFiring) { gun.CeaseAttack(true, null); wasFiring = false; }
                    }
                }
                catch (Exception ex)
                {
                    // Logs only on the first failure for this gun id. Clearing wasFiring when fire
                    // is not wanted stops later frames from treating the gun as still firing.
                    if (shadowDriveErrorGunIds.Add(gun.PickupObjectId))
                        LogBoth("ShadowPlayer DriveShadowGun failed gunId=" + gun.PickupObjectId + ": " + ex);
                    if (!wantSustainEffect) wasFiring = false;
                }
            }
            finally { shadowActionDepth--; shadowDiscardActiveShot = discardActiveShot; }
        }

        /// <summary>
        /// Runs once per peer per frame to keep that peer's rig matched to its ghost. The rig is
        /// rebuilt whenever it is missing, broken, or was built for a different character identity.
        /// </summary>
        private void TickShadowPlayer(Peer p, GameObject ghost)
        {
            // When shadow guns are off, the ghost wants the ship, or either argument is null, the
            // rig is torn down instead of updated.
            if (!ShadowPlayerGunsEnabled || GhostWantsShip() || p == null || ghost == null)
            {
                if (p != null) DestroyShadowPeer(p.assignedSlot);
                return;
            }
            // Frames whose count is a multiple of 64 also prune dead shadow objects.
            if ((Time.frameCount & 63) == 0) PruneDeadShadowObjects();
            int j = p.assignedSlot;
            if (!shadowPeers.TryGetValue(j, out ShadowPeerRig rig) || rig == null || rig.pc == null || rig.root == null || rig.charIdentity != p.charIdentity)
            {
                DestroyShadowPeer(j);
                rig = CreateShadowPeerRig(p, ghost);
                if (rig == null) return;
                shadowPeers[j] = rig;
            }
            Vector3 g = ghost.transform.position;
            rig.root.transform.position = g;
            SyncShadowBodyPosition(rig.pc, g);
            if (rig.pc.sprite != null)
            {
                rig.pc.sprite.FlipX = p.presFlip;
            }
            if (GameManager.HasInstance && GameManager.Instance.Dungeon != null && GameManager.Instance.Dungeon.data != null)
            {
                // The room is looked up only when the floored cell changes, which avoids a dungeon
                // query on most frames.
                var cell = new IntVector2(Mathf.FloorToInt(g.x), Mathf.FloorToInt(g.y));
                if (!rig.hasRoomCell || cell != rig.lastRoomCell)
                {
                    rig.lastRoomCell = cell;
                    rig.hasRoomCell = true;
                    var room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(cell);
                    rig.pc.m_currentRoom = room;
                }
            }
            var shadowDescriptor = DescriptorFor(j);
            // The presentation values are used when presGunPlayed is set; otherwise the remote gun
            // values are used. Id, angle and offset always come from the same source.
            ushort shadowGunId = p.presGunPlayed ? p.presGunId : p.remoteGunId;
            ushort shadowAimQuant = p.presGunPlayed ? p.presGunAngle : p.remoteGunAngle;
            Vector2 shadowHandOffset = p.presGunPlayed ? p.presGunOffset : p.remoteGunOffset;
            // A sentinel gun id, either of state bits 16 or 32 (mask 48), or phase 5 forces the
            // empty id. For example, state 0x10 gives 0x10 & 48 = 16, so the primary gun is
            // unequipped.
            bool boss = shadowGunId == TrapOwnerFamily ||
                (p.remoteGunState & 48) != 0 ||
                p.remotePhase == 5;
            if (boss) shadowGunId = TrapOwnerFamily;
            if (rig.activeGunId != shadowGunId)
                EquipShadowGun(rig, shadowGunId, false);
            // Fire is held only when the primary slot is not in that forced-empty case and state
            // bit 1 is set.
            rig.primaryFireHeld = !boss && (p.remoteGunState & 1) != 0;
            if (rig.activeGun != null)
            {
                // A near-zero offset, with squared length under 1e-6, is replaced by the
                // descriptor's hand anchor, but only when the descriptor describes this same gun.
                if (shadowDescriptor != null && shadowDescriptor.gunId == shadowGunId && shadowHandOffset.sqrMagnitude < 0.000001f)
                    shadowHandOffset = shadowDescriptor.handAnchor;
                // State and phase are passed only when the shown gun is the remote gun. Otherwise
                // zeros go through: phase 0 is not 1, 3 or 7, and bit 128 is clear, so the gun is
                // aimed but never fires.
                bool semanticGun = shadowGunId == p.remoteGunId;
                DriveShadowGun(j, rig, rig.activeGun, ref rig.wasFiring,
                    ref rig.lastPrimaryShot, g, shadowAimQuant, shadowHandOffset,
                    semanticGun ? p.remoteGunState : (byte)0,
                    semanticGun ? p.remotePhase : (byte)0,
                    p.remoteOperationId);
            }
            // The secondary slot stays empty unless a present sample exists, the descriptor names
            // a real secondary gun, and the sample has neither state bit in 48 nor phase 5.
            ushort shadowSecondaryGunId = TrapOwnerFamily;
            RemoteSecondarySample shadowSecondary = default;
            bool haveShadowSecondary = remoteSecondarySamples.TryGetValue(j, out shadowSecondary) && shadowSecondary.present;
            if (haveShadowSecondary && shadowDescriptor != null && shadowDescriptor.secondaryGunId != TrapOwnerFamily &&
                (shadowSecondary.state & 48) == 0 &&
                shadowSecondary.phase != 5) shadowSecondaryGunId = shadowDescriptor.secondaryGunId;
            if (rig.secondaryGunId != shadowSecondaryGunId)
                EquipShadowGun(rig, shadowSecondaryGunId, true);
            rig.secondaryFireHeld = shadowSecondaryGunId != TrapOwnerFamily && haveShadowSecondary && (shadowSecondary.state & 1) != 0;
            if (rig.secondaryGun != null)
            {
                // A near-zero sample offset falls back to the descriptor's secondary hand anchor
                // when a descriptor exists.
                Vector2 secondaryOffset = shadowSecondary.offset.sqrMagnitude < 0.000001f && shadowDescriptor != null ? shadowDescriptor.secondaryHandAnchor : shadowSecondary.offset;
                DriveShadowGun(j, rig, rig.secondaryGun, ref rig.secondaryWasFiring, ref rig.lastSecondaryShot,
                    g, shadowSecondary.angle, secondaryOffset, shadowSecondary.state, shadowSecondary.phase, shadowSecondary.operationId);
            }
            // When the compat policy allows it, the shadow body's post-movement callback runs once
            // with zero movement, inside the action depth, so listeners can react to guns on the
            // shadow player.
            if (rig.pc != null && rig.pc.specRigidbody != null && rig.pc.specRigidbody.OnPostRigidbodyMovement != null &&
                CompatBeamRelayPolicy.CanDriveShadowPostMovement(pickupWireMap, rig.activeGun != null, rig.activeGunId, rig.secondaryGun != null, rig.secondaryGunId))
            {
                shadowActionDepth++;
                try { rig.pc.specRigidbody.OnPostRigidbodyMovement(rig.pc.specRigidbody, Vector2.zero, IntVector2.Zero); }
                finally { shadowActionDepth--; }
            }
        }

        /// <summary>
        /// Removes the slot entry before tearing anything down, so a second call for the same slot
        /// returns at once. Both guns are ceased and destroyed. The movement callback is cleared,
        /// and the controller leaves the shadow set and the active flag items before the root is
        /// destroyed.
        /// </summary>
        private void DestroyShadowPeer(int slot)
        {
            if (!shadowPeers.TryGetValue(slot, out ShadowPeerRig rig)) return;
            shadowPeers.Remove(slot);
            if (rig == null) return;
            shadowActionDepth++;
            try
            {
                if (rig.activeGun != null)
                {
                    rig.activeGun.CeaseAttack(false, null);
                    Destroy(rig.activeGun.gameObject);
                }
                if (rig.secondaryGun != null)
                {
                    rig.secondaryGun.CeaseAttack(false, null);
                    Destroy(rig.secondaryGun.gameObject);
                }
                if (rig.pc != null)
                {
                    if (rig.pc.specRigidbody != null) rig.pc.specRigidbody.OnPostRigidbodyMovement = null;
                    shadowPlayerSet.Remove(rig.pc);
                    if (PassiveItem.ActiveFlagItems != null) PassiveItem.ActiveFlagItems.Remove(rig.pc);
                }
                if (rig.root != null) Destroy(rig.root);
            }
            finally { shadowActionDepth--; }
        }

        /// <summary>
        /// Resets the shot pulses and the logged error ids on every call. The trick-form and
        /// transformed-gun maps are cleared only outside a session. The rest returns early when
        /// every shadow collection is already empty and the effect depth is zero.
        /// </summary>
        private void ClearShadowPlayers()
        {
            primaryShot = secondaryShot = default;
            shadowDriveErrorGunIds.Clear();
            if (!sessionStarted)
            {
                localTrickGunAlternate.Clear();
                transformedGunTargetIds.Clear();
            }
            if (shadowPeers.Count == 0 && shadowPlayerSet.Count == 0 && shadowProjectiles.Count == 0 &&
                shadowBeams.Count == 0 && shadowEffectFrames.Count == 0 && shadowEffectDepth == 0) return;
            // The keys are copied first because DestroyShadowPeer removes entries from shadowPeers
            // during the loop.
            var active = new List<int>(shadowPeers.Keys);
            for (int i = 0; i < active.Count; i++)
                DestroyShadowPeer(active[i]);
            shadowPlayerSet.Clear();
            shadowProjectiles.Clear();
            shadowBeams.Clear();
            shadowEffectFrames.Clear();
            shadowEffectDepth = 0;
        }

        /// <summary>
        /// Uses the configured key, or F when no plugin or config entry exists. When
        /// pressedThisFrame is true, only the first frame of a press counts; otherwise any held
        /// frame counts.
        /// </summary>
        private static bool ReadShareKey(bool pressedThisFrame)
        {
            var plugin = Instance;
            var key = plugin != null && plugin.cfgShareKey != null ?
                plugin.cfgShareKey.Value : KeyCode.F;
            return pressedThisFrame ? Input.GetKeyDown(key) : Input.GetKey(key);
        }

        /// <summary>
        /// Sharing requires a started session with ready local vitals, full unoverridden player
        /// input, and no pause, boss intro, checkpoint block, open panel, downed state or
        /// settlement. A negative rescue-target index is also required.
        /// </summary>
        private bool CanUsePickupSharing()
        {
            var gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            var player = gameManager != null ? gameManager.PrimaryPlayer : null;
            bool modalInput = player != null && player.CurrentInputState == PlayerInputState.AllInput
                && !player.IsInputOverridden;
            return sessionStarted && player != null && LocalVitalsReady() && !gameManager.IsPaused &&
                !GameManager.IsBossIntro && !CheckpointLocalBlocked && !clientBossIntro &&
                !panelOpen && !localDowned && !settlementPending && !settlementFinalized &&
                modalInput && FindLocalRescueTarget(player) < 0;
        }

        /// <summary>
        /// Picks the closest owned, unclaimed, visible pickup in a matching room within 2.5 units,
        /// since 6.25 is 2.5 squared. For example, a pickup 2 units away (4) qualifies and one 3
        /// units away (9) does not.
        /// </summary>
        private NetPickup NearestPrivatePickup()
        {
            if (!CanUsePickupSharing()) return null;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            Vector2 center = player.specRigidbody.GetUnitCenter(ColliderType.HitBox);
            NetPickup best = null;
            float bestDist = 6.25f;
            foreach (var entry in netPickupsById.Values)
            {
                // Only pickups owned by this participant and not claimed or pending a claim are
                // candidates.
                if (entry.owner != participantId || entry.owner == Guid.Empty || entry.claimed ||
                    entry.pendingClaim || !PickupPresentationActive(entry))
                    continue;
                Vector2 entryPos = entry.position;
                if (!PickupShareRoomMatch(player.CurrentRoom, entryPos.GetAbsoluteRoom())) continue;
                float d = (center - entryPos).sqrMagnitude;
                // Equal distances prefer the lowest netId.
                if (d > bestDist || (best != null && d == bestDist && entry.netId > best.netId)) continue;
                bestDist = d;
                best = entry;
            }
            return best;
        }

        // Manual aiming is a local UI refinement only; never a shared selection.
        private NetPickup PrivatePickupToShare()
        {
            if (!CanUsePickupSharing()) return null;
            // In manual mode, only the highlighted pickup can be shared, with the same ownership,
            // claim, presentation and room checks as the nearest search. There is no fallback to
            // the nearest pickup.
            if (pickupHighlightManual)
            {
                if (TryGetSelectedPickupHighlight(out PickupHighlightCandidate candidate))
                {
                    NetPickup entry = null;
                    RewardPedestal pedestal = candidate.native as RewardPedestal;
                    // Pedestals are matched through the pedestal map; other pickups through their
                    // object's instance id.
                    bool found = pedestal != null
                        ? pedestalPickups.TryGetValue(pedestal, out entry)
                        : candidate.pickup != null &&
                            netPickupsByObject.TryGetValue(candidate.pickup.GetInstanceID(), out entry);
                    if (found && entry != null && entry.owner == participantId &&
                        entry.owner != Guid.Empty && !entry.claimed && !entry.pendingClaim &&
                        PickupPresentationActive(entry) &&
                        PickupShareRoomMatch(GameManager.Instance.PrimaryPlayer.CurrentRoom,
                            entry.position.GetAbsoluteRoom()))
                    {
                        return entry;
                    }
                }
                return null;
            }
            return NearestPrivatePickup();
        }

        /// <summary>
        /// Acts only on the frame the share key goes down, and only if sharing is allowed and a
        /// pickup was chosen.
        /// </summary>
        private void TickPickupSharingInput()
        {
            if (!ReadShareKey(false)) shareKeyConsumed = false;
            if (!ReadShareKey(true) || !CanUsePickupSharing()) return;
            var entry = PrivatePickupToShare();
            if (entry == null) return;
            shareKeyConsumed = true;
            RequestPickupSharing(entry.netId);
        }

        /// <summary>
        /// Checks again everything the chooser checked, plus reach for this side's slot: mySlot on
        /// a client and 0 on the host. A client marks pendingShare before sending, so repeated
        /// presses send nothing new but still return true.
        /// </summary>
        private bool RequestPickupSharing(int id)
        {
            NetPickup entry;
            if (!CanUsePickupSharing() || !netPickupsById.TryGetValue(id, out entry) ||
                entry.owner != participantId || entry.owner == Guid.Empty ||
                entry.claimed || entry.pendingClaim || !PickupShareInReach(IsClient ? mySlot : 0, entry))
                return false;
            if (IsClient)
            {
                if (!entry.pendingShare)
                {
                    entry.pendingShare = true;
                    SendPickupShare(entry);
                }
            }
            else CommitPickupSharing(entry);
            return true;
        }

        /// <summary>
        /// A room counts as secret if it ever was one, has a secret room manager, or comes from a
        /// SECRET prototype category.
        /// </summary>
        private static bool IsSecretRoom(RoomHandler room)
        {
            if (room == null) return false;
            return room.WasEverSecretRoom || room.secretRoomManager != null ||
                (room.area != null && room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.SECRET);
        }

        /// <summary>
        /// A room that was ever secret counts as opened when it has no manager or its manager
        /// reports open. A room that never was one counts as opened only by its SECRET category.
        /// </summary>
        private static bool IsOpenedSecretRoom(RoomHandler room)
        {
            if (room == null) return false;
            if (room.WasEverSecretRoom) return room.secretRoomManager == null || room.secretRoomManager.IsOpen;
            return room.area != null && room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.SECRET;
        }

        /// <summary>
        /// Rooms match when they are the same, when either is unknown, or when either is an opened
        /// secret room. That lets a pickup be shared across an opened secret room's boundary.
        /// </summary>
        private static bool PickupShareRoomMatch(RoomHandler playerRoom, RoomHandler pickupRoom)
        {
            if (playerRoom == pickupRoom) return true;
            if (playerRoom == null || pickupRoom == null) return true;
            return IsOpenedSecretRoom(playerRoom) || IsOpenedSecretRoom(pickupRoom);
        }

        /// <summary>
        /// Pickups without a pedestal need a live pickup that is not being sold. Every pickup also
        /// needs the slot alive with a known position, both rounded cells valid, the two within 2.5
        /// units (squared 6.25), and matching rooms.
        /// </summary>
        private bool PickupShareInReach(int slot, NetPickup entry)
        {
            if (entry.pedestalVariant == 0 && (entry.pickup == null ||
                entry.pickup.IsBeingSold) || IsCoopDown(slot) || !TryCoopPosition(slot, out Vector2 pos)) return false;
            var gameManager = GameManager.Instance;
            var cell = pos.ToIntVector2(VectorConversions.Round);
            var pickupCell = entry.position.ToIntVector2(VectorConversions.Round);
            var data = gameManager.Dungeon.data;
            if ((pos - entry.position).sqrMagnitude > 6.25f ||
                !data.CheckInBoundsAndValid(cell) || !data.CheckInBoundsAndValid(pickupCell)) return false;

            var playerRoom = data.GetAbsoluteRoomFromPosition(cell);
            var pickupRoom = data.GetAbsoluteRoomFromPosition(pickupCell);
            return PickupShareRoomMatch(playerRoom, pickupRoom);
        }

        /// <summary>
        /// Records when the request was sent, then sends a pickup control packet over the manual
        /// peer connection.
        /// </summary>
        private void SendPickupShare(NetPickup entry)
        {
            entry.shareSentAt = Time.unscaledTime;
            SendWorldPacket(BuildPickupControl(SettlementHeaderSize, entry.netId), manualPeer);
        }

        /// <summary>
        /// Sends the pickup definition to every peer with a positive slot and a receive age under
        /// 8. An owned pickup goes only to its owner. The message is built once, on the first
        /// qualifying peer; byte 23 is then set to the pedestal variant, and nothing is sent if the
        /// build fails.
        /// </summary>
        private void PublishPickupDefinition(NetPickup entry)
        {
            byte[] message = null;
            foreach (var peer in peers.Values)
            {
                if (peer.assignedSlot <= 0 || peer.lastRx >= 8f ||
                    (entry.owner != Guid.Empty && peer.participantId != entry.owner)) continue;
                if (message == null)
                {
                    message = BuildPickupMessage(81, entry.netId, entry.state,
                        entry.position, entry.owner, 0);
                    if (message == null) return;
                    message[23] = entry.pedestalVariant;
                }
                SendWorldPacket(message, peer.handle);
            }
        }
    }
}
