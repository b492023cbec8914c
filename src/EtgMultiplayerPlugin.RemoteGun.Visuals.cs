/*
 * Draws a remote teammate's held guns on this client and replays their reload casings and charge
 * effects. Each frame, UpdateRemoteGunVisual runs the primary path and then the secondary path for
 * a peer's ghost body. Each path checks the weapon descriptor, sprite collection hash and sprite
 * id before it creates or re-sprites a tk2d sprite object. It then places that object at the ghost
 * plus a hand offset, rotates it to the aim angle and flips it with a hysteresis mirror test. When
 * a check fails, the primary path retires the slot's charge effects and presentation and disposes
 * its visual, while the secondary path only disposes its own. Per-slot state lives in shared
 * dictionaries: remoteGunVisuals, remoteSecondaryGunVisuals, remoteSecondarySamples,
 * remoteGunOperations and remoteChargeStates.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Brave.BulletScript;
using Dungeonator;

namespace EtgMultiplayer;

public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns true if any tracked teammate shot owned by this slot was first seen no earlier than
    /// 0.25 s before since. For example, with since = 10.0, a shot with firstSeen 9.8 counts and
    /// one with firstSeen 9.7 does not. Null entries are skipped, and any exception during the scan
    /// yields false.
    /// </summary>
    private bool RemoteGunShotSeen(int slot, float since)
    {
        try
        {
            // This 0.25 s slack also accepts a shot that arrived slightly before the operation's
            // recorded start time.
            float low = since - 0.25f;
            foreach (KeyValuePair<ulong, PlayerShot> pair in teammateShots)
            {
                PlayerShot shot = pair.Value;
                if (shot != null && shot.frame != null && shot.frame.owner == slot && shot.firstSeen >= low) return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Takes the reload time from the native Gun behind the resolved visual resource. The result is
    /// 0 when there is no resource, no gun, a non-positive AdjustedReloadTime, or an exception
    /// during lookup, so callers get 0 whenever no usable duration exists.
    /// </summary>
    private float RemoteGunReloadDuration(ushort gunId)
    {
        try
        {
            GunVisualResource resource = ResolveGunVisual(gunId);
            Gun gun = resource != null ? resource.nativeGun : null;
            return gun != null && gun.AdjustedReloadTime > 0f ? gun.AdjustedReloadTime : 0f;
        }
        catch (Exception) { return 0f; }
    }

    /// <summary>
    /// Logs only when verboseLogs is set, at most 60 messages over the object's lifetime and no
    /// more than one per second of unscaled time. Messages over these limits are dropped, not
    /// queued.
    /// </summary>
    private void RemoteReloadLog(string message)
    {
        if (!verboseLogs || remoteReloadLogs >= 60) return;
        float now = Time.unscaledTime;
        if (now - remoteReloadLogAt < 1f) return;
        remoteReloadLogAt = now;
        remoteReloadLogs++;
        LogBoth("[casing] " + message);
    }

    /// <summary>
    /// Tells whether a scheduled reload still matches live state. Slot must be 0–3, and the slot's
    /// registered remote player must be this exact Peer object, so a replacement Peer for the same
    /// slot fails the check. Secondary reloads compare against the slot's secondary sample, and
    /// primary reloads compare against the peer's own fields.
    /// </summary>
    private bool RemoteReloadRoutineCurrent(int slot, Peer peer, ushort gunId,
        ushort operation, bool secondary = false)
    {
        if (peer == null || slot < 0 || slot > 3) return false;
        Peer current;
        if (!remotePlayers.TryGetValue(slot, out current) || !object.ReferenceEquals(current, peer)) return false;
        if (secondary)
        {
            RemoteSecondarySample sample;
            return remoteSecondarySamples.TryGetValue(slot, out sample) && sample.present &&
                sample.phase == 2 && sample.operationId == operation;
        }
        // A primary reload stays current only while remoteReloadPeer records this peer for the
        // slot and the peer is still in phase 2 with the same gun id and operation id.
        return object.ReferenceEquals(remoteReloadPeer[slot], peer) && peer.remotePhase == 2 &&
            peer.remoteGunId == gunId && peer.remoteOperationId == operation;
    }

    /// <summary>
    /// Schedules shell and clip debris for a remote reload from the shadow gun's reload settings.
    /// For a secondary reload, the gun id and operation come from the override arguments, which
    /// default to 65535 and 0. Otherwise they are read from the peer.
    /// </summary>
    private void StartRemoteReloadCasings(int slot, Peer peer, bool secondary = false,
        ushort overrideGunId = 65535, ushort overrideOperation = 0)
    {
        if (peer == null || slot < 0 || slot > 3) return;
        ushort gunId = secondary ? overrideGunId : peer.remoteGunId;
        ushort operation = secondary ? overrideOperation : peer.remoteOperationId;
        // Without a wire map or a matching shadow gun, every count is 0, so the call ends in the
        // no-config branch below.
        Gun gun = pickupWireMap != null ? pickupWireMap.ShadowGun(gunId) : null;
        GameObject shell = gun != null ? gun.shellCasing : null;
        GameObject clip = gun != null ? gun.clipObject : null;
        int shells = gun != null ? gun.shellsToLaunchOnReload : 0;
        int shellFrame = gun != null ? gun.reloadShellLaunchFrame : 0;
        int clips = gun != null ? gun.clipsToLaunchOnReload : 0;
        int clipFrame = gun != null ? gun.reloadClipLaunchFrame : 0;

        bool wantShell = shells > 0 && shell != null;
        bool wantClip = clips > 0 && clip != null;
        // A part is wanted only when it has both a positive count and a prefab. If neither part
        // qualifies, the call is counted as unconfigured and logged, and nothing is scheduled.
        if (!wantShell && !wantClip)
        {
            remoteReloadNoConfig++;
            RemoteReloadLog("reload slot=" + slot + " op=" + operation + " gun=" + gunId +
                " nS=" + shells + " frameS=" + shellFrame + " nC=" + clips + " frameC=" + clipFrame +
                " wantS=0 wantC=0 cause=no-config");
            return;
        }
        bool fpsFallback;
        // Prefers the normal reload animation and falls back to the empty-magazine reload
        // animation when the normal name is null or empty.
        string animation = gun != null && !string.IsNullOrEmpty(gun.reloadAnimation) ?
            gun.reloadAnimation : (gun != null ? gun.emptyReloadAnimation : null);
        float fps = RemoteGunClipFps(gun, animation, out fpsFallback);
        // Half of one send interval is subtracted from each launch time to cover network delay,
        // and the send rate is clamped to at least 1 Hz so the lag never exceeds 0.5 s. At 20 Hz
        // the lag is 0.025 s, so shellFrame 6 at 12 fps gives 6/12 − 0.025 = 0.475 s. Results
        // below zero are clamped to 0.
        float sendLag = 0.5f / Mathf.Max(cfgSendRateHz.Value, 1f);
        float shellDelay = wantShell ? Mathf.Max(0f, shellFrame / fps - sendLag) : 0f;
        float clipDelay = wantClip ? Mathf.Max(0f, clipFrame / fps - sendLag) : 0f;
        RemoteReloadLog("reload slot=" + slot + " op=" + operation + " gun=" + gunId +
            " nS=" + shells + " frameS=" + shellFrame + " nC=" + clips + " frameC=" + clipFrame +
            " wantS=" + (wantShell ? "1" : "0") + " wantC=" + (wantClip ? "1" : "0") +
            " fps=" + fps + " delayS=" + shellDelay + " delayC=" + clipDelay +
            " fpsFallback=" + (fpsFallback ? "true" : "false"));
        // An unwanted part is passed with a count of 0, so the coroutine gets prefabs only for
        // parts that passed the checks above. Slot, peer, gun and operation are passed along with
        // the secondary flag.
        StartCoroutine(RemoteReloadCasingRoutine(slot, peer, gunId,
            operation, shell, wantShell ? shells : 0, shellFrame, shellDelay,
            clip, wantClip ? clips : 0, clipFrame, clipDelay, secondary));
    }

    /// <summary>
    /// Spawns one clip as debris at z −0.05, rotated by angle, and triggers it with a downward
    /// vector. A null prefab, a failed spawn or a missing DebrisObject each end the call without
    /// effect.
    /// </summary>
    private void SpawnRemoteReloadClip(GameObject prefab, Vector3 position, float angle)
    {
        if (prefab == null) return;
        GameObject clip = SpawnManager.SpawnDebris(prefab,
            position.WithZ(-0.05f), Quaternion.Euler(0f, 0f, angle));
        if (clip == null) return;
        DebrisObject debris = clip.GetComponent<DebrisObject>();
        if (debris == null) return;
        debris.Trigger(new Vector3(0f, -1f, 0f), 0.25f, 1f);
    }

    /// <summary>
    /// Mirror test with hysteresis: an unmirrored gun flips once the normalized angle exceeds 105°
    /// in magnitude, and a mirrored gun unflips only below 75°. Between those values the previous
    /// state is kept, so 100° stays unmirrored or mirrored as it was, which stops flicker near
    /// vertical aim.
    /// </summary>
    private static bool MirrorGun(bool mirrored, float angle)
    {
        if (!mirrored && Mathf.Abs(BrakeAngle180(angle)) > 105f) return true;
        if (mirrored && Mathf.Abs(BrakeAngle180(angle)) < 75f) return false;
        return mirrored;
    }

    /// <summary>
    /// Wraps an angle into −180..180. C# % keeps the sign of the dividend, so 540 becomes 180, and
    /// −270 stays −270 after % before the final step lifts it to 90.
    /// </summary>
    private static float BrakeAngle180(float angle)
    {
        angle %= 360f;
        if (angle > 180f) angle -= 360f;
        if (angle < -180f) angle += 360f;
        return angle;
    }

    /// <summary>
    /// Checks the slot's pending gun operation against this peer. An entry whose owner, wire
    /// session, session epoch or origin binding no longer matches is removed and counted as a
    /// reset. A pending fire is resolved once its deadline passes, or marked not pending as soon as
    /// a matching shot is seen.
    /// </summary>
    private void ConsumeRemoteGunOperation(Peer peer)
    {
        if (peer == null) return;
        int slot = peer.assignedSlot;
        RemoteGunOperation operation;
        if (!remoteGunOperations.TryGetValue(slot, out operation) || operation == null) return;
        if (!object.ReferenceEquals(operation.owner, peer) || operation.wireSession != wireSessionId ||
            operation.epoch != sessionEpoch || operation.originBinding != peer.originBinding)
        {
            remoteGunOperations.Remove(slot);
            remoteGunOperationResets++;
            return;
        }
        if (!operation.firePending) return;
        // The deadline check comes first, so a fire past its deadline is resolved even if a shot
        // also arrived this frame.
        if (Time.unscaledTime >= operation.fireDeadline)
        {
            ResolveRemoteGunFire(operation);
            return;
        }
        if (RemoteGunShotSeen(operation.slot, operation.fireStartedAt))
            operation.firePending = false;
    }

    /// <summary>
    /// Per-frame entry for one remote peer. A missing ghost retires the slot's charge effects and
    /// presentation and skips both draw paths. Otherwise the primary visual is updated before the
    /// secondary.
    /// </summary>
    private void UpdateRemoteGunVisual(Peer peer, GameObject ghost)
    {
        if (peer == null) return;
        int slot = peer.assignedSlot;

        if (ghost == null)
        {
            RetireRemoteCharge(slot, "ghost-missing");
            RetireRemoteGunPresentation(slot, "ghost-missing");
            return;
        }
        UpdateRemotePrimaryGunVisual(peer, ghost, slot);
        UpdateRemoteSecondaryGunVisual(peer, ghost, slot);
    }

    /// <summary>
    /// Leaving phase 3 ends charge effects at once, before any other check.
    /// </summary>
    private void UpdateRemotePrimaryGunVisual(Peer peer, GameObject ghost, int slot)
    {
        if (peer.remotePhase != 3) RetireRemoteCharge(slot, "phase-left");
        RemoteGunVisual existing;
        bool hadVisual = remoteGunVisuals.TryGetValue(slot, out existing) && existing.go != null;
        // drawReady is cleared up front and written back, so any early return below leaves the
        // visual marked not ready. SetRemoteGunRendererVisible then refuses to show it.
        if (hadVisual)
        {
            existing.drawReady = false;
            remoteGunVisuals[slot] = existing;
        }
        // No gun is drawn when the gun id equals TrapOwnerFamily, when state bit 16 or 32 is set
        // (mask 48), or when the peer is in phase 5. The out-of-hand-phase label, and its counter,
        // apply only when phase 5 alone caused the refusal.
        if (peer.remoteGunId == TrapOwnerFamily || (peer.remoteGunState & 48) != 0 || peer.remotePhase == 5)
        {
            bool novaOriginDisplaced = peer.remoteGunId != TrapOwnerFamily && (peer.remoteGunState & 48) == 0;
            if (novaOriginDisplaced) remoteGunOutOfHandFrames++;
            RetireRemoteCharge(slot, novaOriginDisplaced ? "out-of-hand-phase" : "no-gun");
            if (hadVisual)
                DisposeRemoteGunVisual(slot, novaOriginDisplaced ? "out-of-hand-phase" : "no-gun");
            RetireRemoteGunPresentation(slot, novaOriginDisplaced ? "out-of-hand-phase" : "no-gun");
            LogRemoteGun(slot, peer, novaOriginDisplaced ? "out-of-hand-phase" : "no-gun");
            return;
        }

        // The descriptor must be present, of kind 0, and describe the same gun id. If not, the
        // visual is dropped and a new descriptor is requested. remoteGunGated makes
        // descriptorGated count each gated stretch once rather than every frame.
        RemoteWeaponDescriptor descriptor = DescriptorFor(slot);
        if (descriptor == null || !descriptor.present || descriptor.kind != 0 || descriptor.gunId != peer.remoteGunId)
        {
            RetireRemoteCharge(slot, "no-descriptor");
            if (hadVisual)
                DisposeRemoteGunVisual(slot, "no-descriptor");
            RetireRemoteGunPresentation(slot, "no-descriptor");
            if (!peer.remoteGunGated)
            {
                peer.remoteGunGated = true;
                descriptorGated++;
            }
            RequestWeaponDescriptor(peer);
            LogRemoteGun(slot, peer, "no-descriptor");
            return;
        }
        // The gate is lifted and any pending gun operation is processed before resource lookup, so
        // a frame that later refuses to draw still advances that operation.
        peer.remoteGunGated = false;
        ConsumeRemoteGunOperation(peer);

        // Looks the gun up by id first and falls back to the descriptor's collection hash and base
        // sprite id. Successful fallbacks are counted.
        GunVisualResource resource = ResolveGunVisual(peer.remoteGunId);
        if (resource == null || resource.collection == null)
        {
            resource = ResolveGunVisualByHash(descriptor.collectionHash, descriptor.baseSpriteId);
            if (resource != null && resource.collection != null) descriptorDrawnFromHash++;
        }
        if (resource == null || resource.collection == null)
        {
            descriptorCollectionUnresolved++;
            descriptorLastRefusal = "gun" + peer.remoteGunId + " atlas" + descriptor.collectionHash + " unresolved at draw";
            RetireRemoteCharge(slot, "resource-missing");
            if (hadVisual)
                DisposeRemoteGunVisual(slot, "resource-missing");
            RetireRemoteGunPresentation(slot, "resource-missing");
            LogRemoteGun(slot, peer, "resource-missing");
            return;
        }
        // The local atlas hash must equal the one the remote sent. On a mismatch, a proven
        // alternate form of the gun is tried before the draw is refused.
        ushort localHash = CollectionHash(resource.collection);
        if (descriptor.collectionHash != localHash)
        {
            GunVisualResource resolvedForm = ResolveProvenFormGunVisual(peer.remoteGunId,
                descriptor.collectionHash, descriptor.baseSpriteId);
            if (resolvedForm == null)
            {
                descriptorHashMismatch++;
                descriptorLastRefusal = "draw gun" + peer.remoteGunId + " remote" + descriptor.collectionHash +
                    " local" + localHash + " sprite" + descriptor.baseSpriteId;
                RetireRemoteCharge(slot, "collection-mismatch");
                if (hadVisual)
                    DisposeRemoteGunVisual(slot, "collection-mismatch");
                RetireRemoteGunPresentation(slot, "collection-mismatch");
                LogRemoteGun(slot, peer, "collection-mismatch");
                return;
            }
            resource = resolvedForm;
        }
        // The sprite id the peer reports must exist in the resolved collection. Otherwise the
        // visual is disposed rather than drawn with a wrong frame.
        if (!GunSpriteDrawable(resource, peer.remoteGunSprite))
        {
            remoteGunSpriteFallbacks++;
            RetireRemoteCharge(slot, "sprite-unavailable");
            if (hadVisual)
                DisposeRemoteGunVisual(slot, "sprite-unavailable");
            RetireRemoteGunPresentation(slot, "sprite-unavailable");
            LogRemoteGun(slot, peer, "sprite-unavailable");
            return;
        }

        // The visual object is rebuilt when none exists, the gun changed, the ghost body was
        // replaced, or the descriptor it was built from is no longer current. A failed create
        // needs no dispose here because the old visual was already disposed.
        if (!hadVisual || existing.gunId != peer.remoteGunId || !object.ReferenceEquals(existing.body, ghost) ||
            !WeaponDescriptorOriginCurrent(peer, existing.origin))
        {
            if (hadVisual)
                DisposeRemoteGunVisual(slot, "switch");
            existing = CreateRemoteGunVisual(slot, peer, resource, ghost, descriptor);
            if (existing.go == null)
            {
                RetireRemoteCharge(slot, "create-failed");
                RetireRemoteGunPresentation(slot, "create-failed");
                LogRemoteGun(slot, peer, "create-failed");
                return;
            }
        }
        else if (existing.sprite == null || existing.spriteId != peer.remoteGunSprite || !object.ReferenceEquals(existing.sprite.Collection, resource.collection))
        {
            // If re-spriting fails, only the charge is retired. The visual is kept, but drawReady
            // stays false from the earlier step.
            if (!ApplyRemoteGunSprite(slot, ref existing, resource, peer.remoteGunSprite))
            {
                RetireRemoteCharge(slot, "sprite-unavailable");
                return;
            }
        }

        Vector2 anchor = ghost.transform.position;
        // Reprojected presentation angle and offset are used only when a presentation has played
        // for this same gun id. The footer mirror state always follows the raw shot angle.
        bool reprojected = peer.presGunPlayed && peer.presGunId == peer.remoteGunId;
        // Wire angles map 0..65535 onto 0..360°, so 16384 becomes about 90.0°.
        float shotAngle = peer.remoteGunAngle * 360f / 65535f;
        bool footerMirror = MirrorGun(existing.footerMirrored, shotAngle);
        float angle = reprojected ? peer.presGunAngle * 360f / 65535f : shotAngle;
        Vector2 offset = reprojected ? peer.presGunOffset : peer.remoteGunOffset;
        // An offset shorter than 0.001 units (squared length 0.000001) counts as unset and falls
        // back to the descriptor's hand anchor.
        if (offset.sqrMagnitude < 0.000001f) offset = descriptor.handAnchor;
        bool mirrored = MirrorGun(existing.mirrored, angle);
        try
        {
            // The gun sits 0.01 lower in z than the ghost body.
            existing.go.transform.position = new Vector3(anchor.x + offset.x, anchor.y + offset.y, ghost.transform.position.z - 0.01f);
            existing.go.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            tk2dBaseSprite gunSprite = existing.sprite;
            if (gunSprite != null)
            {
                gunSprite.FlipY = mirrored;
                gunSprite.renderer.enabled = true;
                gunSprite.UpdateZDepth();
            }
        }
        catch (Exception visualError)
        {
            if (existing.sprite != null && existing.sprite.renderer != null)
                existing.sprite.renderer.enabled = false;
            if (++remoteGunSpriteFallbacks <= 8) LogBoth("remote gun placement failed: " + visualError.Message);
            RetireRemoteCharge(slot, "placement-failed");
            RetireRemoteGunPresentation(slot, "placement-failed");
            LogRemoteGun(slot, peer, "placement-failed");
            return;
        }
        // These values are written back into the dictionary entry, so the stored visual keeps the
        // mirror states, wire angle, flags and operation it was last drawn with. drawReady becomes
        // true only here.
        existing.mirrored = mirrored;
        existing.footerMirrored = footerMirror;
        existing.aimAngle = peer.remoteGunAngle;
        existing.stateFlags = peer.remoteGunState;
        existing.lastOperationId = peer.remoteOperationId;
        existing.lastPhase = peer.remotePhase;
        existing.drawReady = true;
        remoteGunVisuals[slot] = existing;

        if (remoteGunVfxReplay != null)
        {
            // The replay hook gets the plain slot for a primary gun. Errors thrown by the hook are
            // ignored.
            try { remoteGunVfxReplay(slot); } catch (Exception) { }
        }
        // Charge effects use the raw shot angle and footer mirror, not the reprojected angle used
        // for the gun body.
        UpdateRemoteChargeVisual(slot, peer, existing.go, resource, descriptor, shotAngle, footerMirror);
        LogRemoteGun(slot, peer, "drawn");
        TickRemoteGunPresentation(slot, peer, descriptor, existing);
    }

    /// <summary>
    /// Secondary path. Unlike the primary path, it never retires charge effects or presentation; a
    /// refusal only disposes its own visual.
    /// </summary>
    private void UpdateRemoteSecondaryGunVisual(Peer peer, GameObject ghost, int slot)
    {
        RemoteGunVisual existing;
        bool hadVisual = remoteSecondaryGunVisuals.TryGetValue(slot, out existing) && existing.go != null;
        if (hadVisual)
        {
            existing.drawReady = false;
            remoteSecondaryGunVisuals[slot] = existing;
        }
        RemoteSecondarySample sample;
        bool sampled = remoteSecondarySamples.TryGetValue(slot, out sample) && sample.present;
        RemoteWeaponDescriptor descriptor = DescriptorFor(slot);
        // Drawing needs a present sample, a present kind-0 descriptor and bit 1 of secondaryFlags.
        // The awaiting counter only grows when a sample exists.
        if (!sampled || descriptor == null || !descriptor.present || descriptor.kind != 0 ||
            (descriptor.secondaryFlags & 1) == 0)
        {
            if (sampled) remoteSecondaryAwaitingDescriptor++;
            if (hadVisual) DisposeRemoteSecondaryGunVisual(slot, sampled ? "no-descriptor" : "sample-absent");
            return;
        }
        GunVisualResource resource = ResolveGunVisual(descriptor.secondaryGunId);
        if (resource == null || resource.collection == null)
        {
            resource = ResolveGunVisualByHash(descriptor.secondaryCollectionHash, descriptor.secondaryBaseSpriteId);
            if (resource != null && resource.collection != null) descriptorDrawnFromHash++;
        }
        if (resource == null || resource.collection == null)
        {
            remoteSecondaryAwaitingDescriptor++;
            if (hadVisual) DisposeRemoteSecondaryGunVisual(slot, "resource-missing");
            return;
        }
        // A hash mismatch refuses the draw directly; the secondary path has no proven-form
        // fallback.
        if (descriptor.secondaryCollectionHash != CollectionHash(resource.collection))
        {
            remoteSecondaryCollectionMismatches++;
            descriptorLastRefusal = "secondary gun" + descriptor.secondaryGunId + " remote" +
                descriptor.secondaryCollectionHash + " local" + CollectionHash(resource.collection) +
                " sprite" + descriptor.secondaryBaseSpriteId;
            if (hadVisual) DisposeRemoteSecondaryGunVisual(slot, "collection-mismatch");
            return;
        }
        if (!GunSpriteDrawable(resource, sample.spriteId))
        {
            remoteSecondarySpriteFallbacks++;
            if (hadVisual) DisposeRemoteSecondaryGunVisual(slot, "sprite-unavailable");
            return;
        }
        // Rebuild conditions are the same as the primary path's, compared against the descriptor's
        // secondary gun id.
        if (!hadVisual || existing.gunId != descriptor.secondaryGunId || !object.ReferenceEquals(existing.body, ghost) ||
            !WeaponDescriptorOriginCurrent(peer, existing.origin))
        {
            if (hadVisual) DisposeRemoteSecondaryGunVisual(slot, "switch");
            existing = CreateRemoteSecondaryGunVisual(slot, ghost, descriptor, resource, sample.spriteId);
            if (existing.go == null) return;
        }
        else if (existing.sprite == null || existing.spriteId != sample.spriteId ||
            !object.ReferenceEquals(existing.sprite.Collection, resource.collection))
        {
            if (!ApplyRemoteSecondaryGunSprite(slot, ref existing, resource, sample.spriteId)) return;
        }

        Vector2 anchor = ghost.transform.position;
        // Angle and offset come from the secondary sample, with the same wire-to-degree scale and
        // zero-offset fallback as the primary gun.
        float angle = sample.angle * 360f / 65535f;
        Vector2 offset = sample.offset;
        if (offset.sqrMagnitude < 0.000001f) offset = descriptor.secondaryHandAnchor;
        bool mirrored = MirrorGun(existing.mirrored, angle);
        try
        {
            existing.go.transform.position = new Vector3(anchor.x + offset.x, anchor.y + offset.y, ghost.transform.position.z - 0.01f);
            existing.go.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            tk2dBaseSprite secondaryRender = existing.sprite;
            if (secondaryRender != null)
            {
                secondaryRender.FlipY = mirrored;
                secondaryRender.renderer.enabled = true;
                secondaryRender.UpdateZDepth();
            }
        }
        catch (Exception visualError)
        {
            if (existing.sprite != null && existing.sprite.renderer != null)
                existing.sprite.renderer.enabled = false;
            if (++remoteSecondarySpriteFallbacks <= 8)
                LogBoth("remote secondary gun placement failed: " + visualError.Message);
            return;
        }
        existing.mirrored = mirrored;
        existing.aimAngle = sample.angle;
        existing.stateFlags = sample.state;
        existing.lastOperationId = sample.operationId;
        existing.lastPhase = sample.phase;
        existing.drawReady = true;
        remoteSecondaryGunVisuals[slot] = existing;
        if (remoteGunVfxReplay != null)
        {
            // ~slot maps slots 0..3 to −1..−4, so the hook can tell a secondary gun from a primary
            // one with the same slot.
            try { remoteGunVfxReplay(~slot); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Builds a new unparented GameObject with a tk2dSprite whose renderer starts disabled; the
    /// placement step enables it. On failure the object is destroyed and go is left null. The entry
    /// is still stored, but the next frame sees go == null and treats it as no visual.
    /// </summary>
    private RemoteGunVisual CreateRemoteSecondaryGunVisual(
        int slot, GameObject body, RemoteWeaponDescriptor origin,
        GunVisualResource resource, ushort spriteId)
    {
        RemoteGunVisual visual = new RemoteGunVisual();
        visual.body = body;
        visual.origin = origin;
        try
        {
            GameObject gameObject = new GameObject("EtgmRemoteSecondaryGun_" + slot);
            visual.go = gameObject;
            gameObject.transform.parent = null;
            tk2dSprite sprite = gameObject.AddComponent<tk2dSprite>();
            visual.sprite = sprite;
            sprite.renderer.enabled = false;
            if (!GunSpriteDrawable(resource, spriteId))
                throw new InvalidOperationException("remote secondary gun sprite unavailable");
            sprite.SetSprite(resource.collection, spriteId);
            visual.gunId = origin.secondaryGunId;
            visual.spriteId = spriteId;
            // Creation time is stored in milliseconds of unscaled time.
            visual.created = (long)(Time.unscaledTime * 1000f);
            remoteSecondaryVisualsCreated++;
        }
        catch (Exception visualError)
        {
            LogBoth("remote secondary gun visual failed for gun " + origin.secondaryGunId + ": " + visualError.Message);
            if (visual.sprite != null && visual.sprite.renderer != null)
                visual.sprite.renderer.enabled = false;
            if (visual.go != null) Destroy(visual.go);
            visual.go = null;
        }
        remoteSecondaryGunVisuals[slot] = visual;
        return visual;
    }

    /// <summary>
    /// Hides the renderer before swapping the sprite so a stale frame is never shown; the placement
    /// step re-enables it. Returns false, without logging, when there is no sprite or the sprite id
    /// is not drawable.
    /// </summary>
    private bool ApplyRemoteSecondaryGunSprite(int slot, ref RemoteGunVisual visual,
        GunVisualResource resource, ushort spriteId)
    {
        try
        {
            if (visual.sprite == null || !GunSpriteDrawable(resource, spriteId)) return false;
            visual.sprite.renderer.enabled = false;
            visual.sprite.SetSprite(resource.collection, spriteId);
            visual.spriteId = spriteId;
            remoteSecondarySpriteUpdates++;
            remoteSecondaryGunVisuals[slot] = visual;
            return true;
        }
        catch (Exception error)
        {
            if (visual.sprite != null && visual.sprite.renderer != null)
                visual.sprite.renderer.enabled = false;
            if (++remoteSecondarySpriteFallbacks <= 8)
                LogBoth("remote secondary gun sprite failed: " + error.Message);
            remoteSecondaryGunVisuals[slot] = visual;
            return false;
        }
    }

    /// <summary>
    /// The retire hook is called with ~slot before the object is destroyed. The entry is removed
    /// and counted as retired even when its object was already gone.
    /// </summary>
    private void DisposeRemoteSecondaryGunVisual(int slot, string reason)
    {
        RemoteGunVisual visual;
        if (!remoteSecondaryGunVisuals.TryGetValue(slot, out visual)) return;
        if (remoteGunVfxRetire != null)
        {
            try { remoteGunVfxRetire(~slot); } catch (Exception) { }
        }
        if (visual.go != null)
        {
            if (visual.sprite != null && visual.sprite.renderer != null)
                visual.sprite.renderer.enabled = false;
            Destroy(visual.go);
            remoteSecondaryVisualsDisposed++;
        }
        remoteSecondaryGunVisuals.Remove(slot);
        remoteSecondaryRetired++;
    }

    /// <summary>
    /// Applies the requested visibility to both the primary and secondary visuals of the peer's
    /// slot. Returns true if either renderer actually changed.
    /// </summary>
    private bool SetRemoteGunVisualsVisible(Peer peer, GameObject ghost, bool visible)
    {
        if (peer == null) return false;
        int slot = peer.assignedSlot;
        bool changed = false;
        RemoteGunVisual visual;
        if (remoteGunVisuals.TryGetValue(slot, out visual))
            changed |= SetRemoteGunRendererVisible(peer, ghost, visual, visible);
        if (remoteSecondaryGunVisuals.TryGetValue(slot, out visual))
            changed |= SetRemoteGunRendererVisible(peer, ghost, visual, visible);
        return changed;
    }

    private bool SetRemoteGunRendererVisible(Peer peer, GameObject ghost,
        RemoteGunVisual visual, bool visible)
    {
        if (visual.sprite == null) return false;
        // A renderer can be shown only if its object exists, it was fully drawn this frame, it
        // belongs to this ghost and its descriptor origin is still current. In every other case it
        // is forced hidden.
        visible = visible && visual.go != null && visual.drawReady && object.ReferenceEquals(visual.body, ghost) &&
            WeaponDescriptorOriginCurrent(peer, visual.origin);
        Renderer renderer = visual.sprite.renderer;
        // The renderer is written only when its state differs from the target, so repeated calls
        // report no change.
        if (renderer == null || renderer.enabled == visible) return false;
        renderer.enabled = visible;
        return true;
    }

    /// <summary>
    /// Tracks charge effects for one slot while the peer is in phase 3. A new RemoteChargeState
    /// replaces the old one whenever the gun or operation id changes. Otherwise elapsed time grows
    /// by the frame delta multiplied by statsTable.ValueFor for the slot.
    /// </summary>
    private void UpdateRemoteChargeVisual(int slot, Peer peer, GameObject go, GunVisualResource resource, RemoteWeaponDescriptor descriptor, float angle, bool mirrored)
    {
        if (peer == null || go == null) return;
        try
        {
            remoteChargeLastFlags = peer.remoteOperationFlags;
            if (peer.remotePhase != 3)
            {
                RetireRemoteCharge(slot, "phase-left");
                return;
            }
            RemoteChargeState state;
            bool active = remoteChargeStates.TryGetValue(slot, out state) && state != null;
            if (!active || state.gunId != peer.remoteGunId || state.operationId != peer.remoteOperationId)
            {
                if (active) RetireRemoteCharge(slot, "operation-changed");
                // A newly created state gets no time added on its first frame.
                state = new RemoteChargeState
                {
                    slot = slot,
                    gunId = peer.remoteGunId,
                    operationId = peer.remoteOperationId
                };
                remoteChargeStates[slot] = state;
                remoteChargeStarts++;
            }
            else
            {
                state.elapsed += BraveTime.DeltaTime * statsTable.ValueFor(slot, 19, 1f);
            }
            // When the gun has no charged module, the state counts as unresolved only once.
            ProjectileModule module = ResolveChargedModule(resource != null ? resource.nativeGun : null);
            if (module == null)
            {
                if (!state.unresolvedCounted)
                {
                    state.unresolvedCounted = true;
                    remoteChargeUnresolved++;
                }
                return;
            }
            // Elapsed time picks the charge projectile, and the module's list position gives its
            // level; −1 means no current charge level.
            ProjectileModule.ChargeProjectile charge = module.GetChargeProjectile(state.elapsed);
            int level = LevelIndexOf(module, charge);
            int previous = state.level;
            if (level == previous)
            {
                // On an unchanged level, only the anchor is kept in place.
                if (level >= 0) EnsureRemoteChargeAnchor(state, go, descriptor, angle, mirrored);
                return;
            }
            ProjectileModule.ChargeProjectile old = previous >= 0 && previous < module.chargeProjectiles.Count
                ? module.chargeProjectiles[previous] : null;
            if (old != null)
            {
                // The previous level's effects are destroyed unless a new charge exists and the
                // old level requests delayed VFX destruction.
                if (charge == null || !old.DelayedVFXDestruction) DestroyRemoteChargeLevel(state, previous);
            }
            state.level = level;
            // A level change is counted only when leaving a real level, not on the first entry
            // from −1.
            if (previous >= 0) remoteChargeLevelChanges++;
            if (level < 0) return;
            Transform anchor = EnsureRemoteChargeAnchor(state, go, descriptor, angle, mirrored);
            if (anchor == null) return;
            if (!SpawnRemoteChargeLevel(state, level, module.chargeProjectiles[level], anchor, angle))
            {
                remoteChargeUnresolved++;
            }
        }
        catch (Exception chargeError)
        {
            // Any exception retires the slot's charge, and only the first 8 errors are logged.
            if (++remoteChargeErrors <= 8) LogBoth("remote charge vfx failed: " + chargeError.Message);
            RetireRemoteCharge(slot, "charge-error");
        }
    }

    /// <summary>
    /// Finds the charge projectile's index by reference. Returns −1 for null inputs or when it is
    /// not in the list.
    /// </summary>
    private static int LevelIndexOf(ProjectileModule module, ProjectileModule.ChargeProjectile charge)
    {
        if (module == null || charge == null || module.chargeProjectiles == null) return -1;
        for (int index = 0; index < module.chargeProjectiles.Count; index++)
            if (object.ReferenceEquals(module.chargeProjectiles[index], charge)) return index;
        return -1;
    }

    /// <summary>
    /// Spawns the VFX for one charge level from a pool clone fetched per slot, gun and level. The
    /// effect is placed 0.1 lower in z than the anchor and attached to it, using the wrapped angle.
    /// The level is recorded in state.levels so it can be destroyed later. Returns false when the
    /// charge uses no VFX or no pool is available.
    /// </summary>
    private bool SpawnRemoteChargeLevel(RemoteChargeState state, int level,
        ProjectileModule.ChargeProjectile charge, Transform anchor, float angle)
    {
        if (state == null || anchor == null || charge == null) return false;
        if (!charge.UsesVfx || charge.VfxPool == null) return false;
        VFXPool pool = charge.VfxPool;
        pool = GetRemoteChargeClone(state.slot, state.gunId, level, pool);
        if (pool == null) return false;
        Vector3 position = anchor.position - new Vector3(0f, 0f, 0.1f);
        pool.SpawnAtPosition(position, BrakeAngle180(angle), anchor,
            new Vector2?(Vector2.zero), new Vector2?(Vector2.zero), new float?(2f), true, null, null, false);
        try { pool.ToggleRenderers(true); } catch (Exception) { }
        state.levels.Add(new RemoteChargeLevel { level = level, clone = pool });
        remoteChargeSpawns++;
        return true;
    }
}
