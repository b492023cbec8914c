/*
 * Moves the local player into and out of a downed ghost form and moves the team into end-of-run
 * settlement on victory or a full wipe. Victory and game-over requests set shared settlement
 * flags, capture portraits and weapon icons, freeze controls and pause the game; the host then
 * calls BeginSettlement while a client marks itself pending. Downing takes a snapshot with
 * ProtectCoopPlayer before ApplyCoopDowningNative turns the player into a ghost, so the snapshot
 * holds pre-ghost values. On the host, ObserveCoopVitals turns death counts into per-slot CoopLife
 * phases. RestoreCoopPlayer reverses the ghost form using that snapshot, and two per-frame guards
 * clear gun-hide override keys that were left behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// One-shot: victorySettlementRequested stays true even if setup throws, so a failed setup
        /// is never retried. When a settlement is already pending or finalized, only a native-page
        /// request gets through, and it only changes how the result is shown. Example: reason=2
        /// with nativeVictoryPage=true makes customVictoryPage false, so the native page owns
        /// settlement, nothing is captured or paused, and the host calls BeginSettlement(2).
        /// </summary>
        private void RequestVictorySettlement(byte reason = 2, bool nativeVictoryPage = false)
        {
            if (victorySettlementRequested) return;
            bool wasSettling = settlementPending || settlementFinalized;
            if (wasSettling && !nativeVictoryPage) return;
            victorySettlementRequested = true;
            // Reason 3 always uses the custom page, even when a native page was requested.
            bool customVictoryPage = reason == 3 || !nativeVictoryPage;
            nativeDeathPageOwnsSettlement = !customVictoryPage;
            settlementVisible = customVictoryPage;
            panelOpen = false;
            deathSummaryOpenReport = reason == 3 ? "custom-coop-past-duel" :
                (nativeVictoryPage ? "native-victory" : "custom-victory");
            try
            {
                // Removes the CoopResultsInput override from the local player before the native
                // victory page takes over.
                if (nativeVictoryPage && GameManager.HasInstance &&
                    GameManager.Instance.PrimaryPlayer != null)
                    GameManager.Instance.PrimaryPlayer.ClearInputOverride(CoopResultsInput);
                // Portraits and icons are captured before the pause so the custom page has them to
                // show.
                if (customVictoryPage)
                {
                    OnCustomVictorySettlementCleanup();
                    CaptureSettlementPortraits();
                    CaptureRuntimeWeaponIcons();
                    FreezeLocalRunControls();
                    GameManager manager = GameManager.Instance;
                    if (manager != null) manager.PauseRaw(true);
                }
                // A settlement that was already running has its presentation flags updated above
                // but is not started a second time.
                if (wasSettling) return;
                // Only the host starts settlement. A client just marks it pending and waits for
                // the host's result.
                if (!IsClient) BeginSettlement(reason);
                else
                {
                    settlementPending = true;
                    LogBoth("Victory page intercepted on client; waiting for host settlement.");
                }
                LogBoth(reason == 3
                    ? "CoopPast duel entered custom multiplayer settlement (reason=3)."
                    : "Normal victory entered custom multiplayer settlement.");
            }
            catch (Exception ex)
            {
                LogBoth("Custom victory settlement setup failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Client-only path. It clears the past scene and the boss death view first, then asks for
        /// the custom victory page with reason 2, because nativeVictoryPage defaults to false.
        /// </summary>
        private void OpenClientPastVictoryPage()
        {
            if (!IsClient || victorySettlementRequested) return;
            ClearPastScene();
            ClearBossDeathView();
            RequestVictorySettlement(reason: 2);
        }

        /// <summary>
        /// A client joins a game over only after the host has started settlement. The host first
        /// waits out a team clone in progress or a floor load. It then tries each revival route in
        /// order (hero sacrifice, team clone, gun-soul reset), and the first one that starts
        /// cancels the game over.
        /// </summary>
        private void RequestCoopGameOver() {
            if (gameOverRequested) return;
            GameManager manager = GameManager.Instance;
            if (manager == null) return;
            if (IsClient) {
                if (!settlementPending && !settlementFinalized) return;
            }
            else {
                if (teamCloneSlot != 0 || hostFloorLoading) return;
                if (TryBeginHeroSacrifice()) return;
                if (TryBeginTeamClone()) return;
                if (TryBeginGunSoulReset()) return;
            }
            // The flag is set before any setup that can throw, so a failure is counted in
            // gameOverRequestFailures and is not retried every frame.
            gameOverRequested = true;
            gameOverRequests++;
            nativeDeathPageOwnsSettlement = false;
            settlementVisible = true;
            panelOpen = false;
            // An active personal pause is handed off before the game is paused for settlement.
            if (personalPauseActive) HandoffPersonalPause();
            deathSummaryOpenReport = "custom-game-over";
            // On the host, BeginSettlement runs outside the try, so a failed portrait or icon
            // capture does not stop settlement.
            if (!IsClient) BeginSettlement(1);
            try {
                CaptureSettlementPortraits();
                CaptureRuntimeWeaponIcons();
                FreezeLocalRunControls();
                manager.PauseRaw(true);
                // Keeps the GameManager object alive across scene loads while settlement is shown.
                UnityEngine.Object.DontDestroyOnLoad(manager.gameObject);
            } catch (Exception ex) {
                gameOverRequestFailures++;
                LogBoth("Multiplayer settlement setup failed: " + ex.GetType().Name + " " + ex.Message);
            }
            LogBoth("Team wipe entered multiplayer settlement.");
        }

        /// <summary>
        /// Builds a compact state string for slots 0 to 3, with no space between the two words.
        /// Example: slot 0 connected and alive, slot 1 empty, gives "0:upalive,1:-alive,...".
        /// </summary>
        private string CoopSlotSummary() {
            StringBuilder builder = new StringBuilder();
            for (int slot = 0; slot <= 3; slot++) {
                if (builder.Length > 0) builder.Append(',');
                builder.Append(slot).Append(':').Append(CoopSlotConnected(slot) ? "up" : "-")
                    .Append(IsCoopDown(slot) ? "down" : "alive");
            }
            return builder.ToString();
        }

        /// <summary>
        /// The local slot (mySlot on a client, 0 on the host) counts as down when localDowned is
        /// set or the primary player is a ghost. This does not apply while a cookie revival or hero
        /// sacrifice is running; the check then falls through to the records.
        /// </summary>
        private bool IsCoopDown(int slot) {
            if (slot == (IsClient ? mySlot : 0) && (localDowned ||
                (GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null &&
                GameManager.Instance.PrimaryPlayer.IsGhost)))
                if (cookieRevivingPlayer == null && heroSacrificePlayer == null) return true;
            CoopLife life;
            // A CoopLife record decides the answer only once it has a death or reason 9. Otherwise
            // the latest vitals flags are used.
            if (coopLives.TryGetValue(slot, out life) && (life.deaths > 0 || life.reason == 9))
                return life.downed;
            PlayerVitals vitals;
            // Bit 1 of the flags is the down bit, as set by the host in ApplyLocalDowning.
            return playerVitals.TryGetValue(slot, out vitals) && (vitals.flags & 1) != 0;
        }

        /// <summary>
        /// Takes the snapshot once per player object, so a second downing of the same player cannot
        /// overwrite it with ghost-state values. If recovery protection already covers this player,
        /// its saved PreventAllDamage value is used, because the live flag may come from that
        /// protection. The instance ID lets RestoreCoopPlayer check whether the snapshot belongs to
        /// the player it restores.
        /// </summary>
        private void ProtectCoopPlayer(PlayerController player) {
            if (coopProtectedPlayer == player) return;
            coopProtectedPlayer = player;
            coopProtectedPlayerId = player.GetInstanceID();
            coopSavedPreventDamage = recoveryProtectedPlayer == player
                ? recoverySavedPreventDamage
                : player.healthHaver.PreventAllDamage;
            coopSavedCollisions = player.specRigidbody.CollideWithOthers;
            coopSavedColor = player.sprite != null ? player.sprite.color : Color.white;
        }

        /// <summary>
        /// Normal downing always counts a death.
        /// </summary>
        private void DownLocalPlayer(PlayerController player) { ApplyLocalDowning(player, true); }

        /// <summary>
        /// Acts only on a player the health system reports dead who is not already downed, and only
        /// before settlement is finalized. The pit fall is recovered first so the anchor is taken
        /// at the safe spot. The snapshot is taken before ghost conversion. With recordDeath false,
        /// the death counts are left alone but the sequence still rises.
        /// </summary>
        private void ApplyLocalDowning(PlayerController player, bool recordDeath) {
            if (localDowned || settlementFinalized || player == null ||
                !player.healthHaver.IsDead) return;
            RecoverCoopPitFall(player);
            localDownAnchor = player.specRigidbody.GetUnitCenter(ColliderType.HitBox);
            ProtectCoopPlayer(player);
            localDowned = true;
            if (recordDeath) {
                localVitals.deaths++;
            }
            // Raising the sequence and zeroing the send timer mark the vitals as changed for the
            // next send.
            localVitals.sequence++;
            vitalsSendTimer = 0f;
            if (recordDeath) {
                player.DeathsThisRun++;
            }
            ApplyCoopDowningNative(player, null);
            if (!IsClient) {
                // Flags byte: 1 = down, 2 = falling, 8 = hero eligible. Example: down, falling and
                // not eligible gives 1|2 = 3. The host feeds its own slot 0 straight into
                // ObserveCoopVitals because it owns the CoopLife records.
                localVitals.flags = (byte)(1 | (player.IsFalling ? 2 : 0) |
                    (localHeroEligible ? 8 : 0));
                ObserveCoopVitals(0, localVitals.deaths, true, localDownAnchor,
                    localGhostSpeed);
            }
            localLifePhase = 1;
            LogBoth("Player DOWN slot=" + mySlot + " death=" + localVitals.deaths +
                " phase=Downed profile=Downed inventory retained.");
        }

        /// <summary>
        /// Optional hook run between native steps. A null action is skipped, and every call in this
        /// code passes null.
        /// </summary>
        private static void ValidateCoopNative(Action validate) {
            if (validate != null) validate();
        }

        /// <summary>
        /// Reads a private OverridableBool field of PlayerController by name and caches the
        /// FieldInfo through the caller's ref, so each field is looked up once. A missing field
        /// returns null and leaves the cache null, so the lookup is tried again on every call. The
        /// log flag is shared by both fields, so only the first miss is logged.
        /// </summary>
        private OverridableBool CoopHideRenderers(PlayerController player,
            ref FieldInfo cache, string field) {
            if (player == null) return null;
            if (cache == null) {
                cache = typeof(PlayerController).GetField(field,
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (cache == null && !coopHideFieldMissingLogged) {
                    coopHideFieldMissingLogged = true;
                    LogBoth("coop gun-hide guard disabled: native field not found " + field);
                }
            }
            return cache != null ? cache.GetValue(player) as OverridableBool : null;
        }

        /// <summary>
        /// Returns the number of entries in the private m_overrides list, or -1 when it can't be
        /// read. -1 never equals a positive key count, so the callers then do nothing.
        /// </summary>
        private int CoopOverrideCount(OverridableBool value) {
            if (coopOverrideListField == null)
                coopOverrideListField = typeof(OverridableBool).GetField("m_overrides",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            System.Collections.IList list = coopOverrideListField != null
                ? coopOverrideListField.GetValue(value) as System.Collections.IList : null;
            return list != null ? list.Count : -1;
        }

        // Native single-key API. It does not rebuild OverridableBool,
        // sprite-batch, or ordering state owned by other systems.
        private bool ClearCoopGunHideKey(PlayerController player, string key) {
            OverridableBool gun = CoopHideRenderers(player, ref coopHideGunField,
                "m_hideGunRenderers");
            if (gun == null || !gun.HasOverride(key)) return false;
            player.ToggleGunRenderers(true, key);
            OverridableBool hand = CoopHideRenderers(player, ref coopHideHandField,
                "m_hideHandRenderers");
            if (hand != null && hand.HasOverride(key)) player.ToggleHandRenderers(true, key);
            return true;
        }

        /// <summary>
        /// The error flag is shared with the dodge-end guard, so only the first exception from
        /// either guard is ever logged.
        /// </summary>
        private void TickCoopStrandedGunHide() {
            try { TickCoopStrandedGunHideCore(); }
            catch (Exception ex) { CoopGunHideGuardError("stranded", ex); }
        }

        private void CoopGunHideGuardError(string scope, Exception error) {
            if (coopGunHideGuardErrorLogged) return;
            coopGunHideGuardErrorLogged = true;
            LogBoth("coop gun-hide guard error scope=" + scope + " " +
                error.GetType().Name + ": " + error.Message);
        }

        /// <summary>
        /// Runs only for a living local player who is not downed, falling or rolling, outside the
        /// foyer, level loads and settlement. It acts only while the gun is hidden, "postdodgeroll"
        /// is absent, and every active override is one of CoopStrandedGunHideKeys. Example: two
        /// listed keys and two overrides in total pass the check; a third, unlisted key makes the
        /// count 3 and leaves everything alone.
        /// </summary>
        private void TickCoopStrandedGunHideCore() {
            if (!GameManager.HasInstance) return;
            GameManager manager = GameManager.Instance;
            if (manager == null || manager.IsFoyer || manager.IsLoadingLevel) return;
            PlayerController player = manager.PrimaryPlayer;
            if (player == null || player.healthHaver == null || player.healthHaver.IsDead ||
                localDowned || settlementPending || settlementFinalized) return;
            if (player.IsFalling) return;
            if (player.IsDodgeRolling || player.CurrentRollState !=
                PlayerController.DodgeRollState.None) return;
            OverridableBool hide = CoopHideRenderers(player, ref coopHideGunField,
                "m_hideGunRenderers");
            if (hide == null || !hide.Value) return;
            if (hide.HasOverride("postdodgeroll")) return;
            int strandedKeys = 0;
            for (int i = 0; i < CoopStrandedGunHideKeys.Length; i++)
                if (hide.HasOverride(CoopStrandedGunHideKeys[i])) strandedKeys++;
            // Other native or unknown reasons own it.
            if (strandedKeys == 0 || CoopOverrideCount(hide) != strandedKeys) return;
            bool cleared = false;
            for (int i = 0; i < CoopStrandedGunHideKeys.Length; i++)
                if (ClearCoopGunHideKey(player, CoopStrandedGunHideKeys[i])) cleared = true;
            if (!cleared) return;
            coopStrandedHideClears++;
            // The log is throttled to once per 5 unscaled seconds, while coopStrandedHideClears
            // keeps the full count.
            if (Time.unscaledTime - coopStrandedHideLogAt >= 5f) {
                coopStrandedHideLogAt = Time.unscaledTime;
                LogBoth("coop gun-hide stranded key cleared count=" +
                    coopStrandedHideClears + " frame=" + Time.frameCount);
            }
        }

        /// <summary>
        /// Detects the frame where IsDodgeRolling goes from true to false and then retries for 30
        /// frames. Example: an edge at frame 1000 allows clearing up to frame 1030. Early returns
        /// skip the update of coopLastDodgeRolling, so the edge is tracked only while the guards
        /// pass. Only the first 6 edges are logged.
        /// </summary>
        private void TickCoopDodgeEndGunHide() {
            try {
                if (!GameManager.HasInstance) return;
                GameManager manager = GameManager.Instance;
                if (manager == null || manager.IsFoyer || manager.IsLoadingLevel) return;
                PlayerController player = manager.PrimaryPlayer;
                if (player == null || player.healthHaver == null || player.healthHaver.IsDead ||
                    localDowned || settlementPending || settlementFinalized) return;
                bool rolling = player.IsDodgeRolling;
                bool edge = coopLastDodgeRolling && !rolling;
                coopLastDodgeRolling = rolling;
                if (edge) {
                    coopDodgeEndEdges++; coopDodgeEndRetryUntilFrame = Time.frameCount + 30;
                    if (coopDodgeEndEdges <= 6)
                        LogBoth("coop gun-hide dodge-end edge count=" + coopDodgeEndEdges +
                            " frame=" + Time.frameCount);
                }
                if (rolling || Time.frameCount > coopDodgeEndRetryUntilFrame) return;
                OverridableBool hide = CoopHideRenderers(player, ref coopHideGunField,
                    "m_hideGunRenderers");
                if (hide == null || !hide.Value || hide.HasOverride("postdodgeroll")) return;
                // Only a lone "dodgeroll" override is cleared. Any other owner of the hide keeps
                // the gun hidden.
                if (!hide.HasOverride("dodgeroll")) return;
                if (CoopOverrideCount(hide) != 1) return; // another reason also owns it
                bool cleared = ClearCoopGunHideKey(player, "dodgeroll");
                if (cleared && coopDodgeEndEdges <= 6)
                    LogBoth("coop gun-hide dodge-end clear frame=" + Time.frameCount);
            } catch (Exception ex) { CoopGunHideGuardError("dodge-end", ex); }
        }

        /// <summary>
        /// The original ghost colors, flat color and shader flag are saved once per player object,
        /// so calling this again never saves ghost values as the originals. The steps stop the
        /// player's actions, hide the gun and hands under CoopDownInput, block damage, and rebuild
        /// the body as a ghost that still hits tiles and other players.
        /// </summary>
        private void ApplyCoopDowningNative(PlayerController player, Action validate) {
            if (ghostFormPlayer != player) {
                ghostFormPlayer = player;
                ghostSavedChargedColor = (Color)GhostChargedColorField.GetValue(player);
                ghostSavedUnchargedColor = (Color)GhostUnchargedColorField.GetValue(player);
                Material material = player.sprite.renderer.material;
                ghostSavedFlatColor = material.GetColor("_FlatColor");
                ghostSavedShaderFlag = material.GetVector("_SpecialFlags").x;
            }
            if (ghostMovementBody != null)
                ghostMovementBody.MovementRestrictor -= RestrictGhostMovement;
            ghostMovementBody = player.specRigidbody;
            ghostMovementBody.MovementRestrictor += RestrictGhostMovement;
            // The departure room is derived from the anchor set in ApplyLocalDowning. It is kept
            // only when that room is a permanent secret room.
            ghostDepartureRoom = localDownAnchor.GetAbsoluteRoom();
            if (ghostDepartureRoom != null && !IsPermanentSecretRoom(ghostDepartureRoom))
                ghostDepartureRoom = null;
            player.ClearInputOverride(CoopDownInput);
            ValidateCoopNative(validate);
            player.ForceStopDodgeRoll();
            ValidateCoopNative(validate);
            if (player.CurrentGun != null)
                player.CurrentGun.CeaseAttack(false, null);
            ValidateCoopNative(validate);
            if (player.CurrentSecondaryGun != null)
                player.CurrentSecondaryGun.CeaseAttack(false, null);
            ValidateCoopNative(validate);
            player.ToggleGunRenderers(false, CoopDownInput);
            ValidateCoopNative(validate);
            player.ToggleHandRenderers(false, CoopDownInput);
            ValidateCoopNative(validate);
            player.healthHaver.PreventAllDamage = true;
            ValidateCoopNative(validate);
            player.specRigidbody.Velocity = Vector2.zero;
            ValidateCoopNative(validate);
            player.IsGhost = true;
            player.specRigidbody.enabled = true;
            player.specRigidbody.CollideWithTileMap = true;
            player.specRigidbody.CollideWithOthers = true;
            // The ghost ignores the enemy collider and hitbox layers but keeps tile and player
            // collisions.
            player.specRigidbody.AddCollisionLayerIgnoreOverride(CollisionMask.LayerToMask(
                CollisionLayer.EnemyCollider, CollisionLayer.EnemyHitBox));
            player.specRigidbody.Reinitialize();
            // Overlap exceptions are registered only after Reinitialize applies the new collision
            // settings.
            PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(
                player.specRigidbody);
            ValidateCoopNative(validate);
            if (player.knockbackDoer != null) player.knockbackDoer.SetImmobile(false, CoopDownInput);
            player.knockbackComponent = Vector2.zero;
            player.immutableKnockbackComponent = Vector2.zero;
            player.ImpartedVelocity = Vector2.zero;
            ValidateCoopNative(validate);
            // Both the charged and uncharged ghost colors are set to GhostFormColor. The originals
            // saved above are put back by RestoreCoopPlayerNative.
            GhostChargedColorField.SetValue(player, GhostFormColor);
            GhostUnchargedColorField.SetValue(player, GhostFormColor);
            player.ChangeSpecialShaderFlag(0, 1f);
            player.ChangeFlatColorOverride(GhostFormColor);
            player.ToggleShadowVisiblity(false);
            player.IsVisible = true;
            player.sprite.renderer.enabled = true;
            player.sprite.gameObject.SetLayerRecursively(
                LayerMask.NameToLayer("FG_Reflection"));
            // An outline is added only when missing, with the Eevee outline type for that
            // character. Its renderers are then forced on.
            if (!SpriteOutlineManager.HasOutline(player.sprite))
                SpriteOutlineManager.AddOutlineToSprite(player.sprite,
                    player.outlineColor, 0.1f, 0f, player.characterIdentity ==
                        PlayableCharacters.Eevee ? SpriteOutlineManager.OutlineType.EEVEE :
                        SpriteOutlineManager.OutlineType.NORMAL);
            SpriteOutlineManager.ToggleOutlineRenderers(player.sprite, true);
            ValidateCoopNative(validate);
            // Clears the queued-animation flag and stops the animator, then gives full input back
            // so the ghost can move.
            GhostQueuedAnimationField.SetValue(player, false);
            player.spriteAnimator.Stop();
            player.CurrentInputState = PlayerInputState.AllInput;
            ValidateCoopNative(validate);
        }

        /// <summary>
        /// Host-only bookkeeping. A down report without an anchor is ignored, and reports with
        /// fewer deaths than recorded are stale. A higher death count starts a new episode:
        /// revival, rescuer and progress reset. When the report is not down, that death is also
        /// stored as revived.
        /// </summary>
        private void ObserveCoopVitals(int slot, int deaths, bool down,
            Vector2? downAnchor, float ghostSpeed) {
            if (IsClient || settlementFinalized || (down && downAnchor == null)) return;
            CoopLife life = GetCoopLife(slot);
            // Example: a record at 3 deaths ignores a late report of 2.
            if (deaths < life.deaths) return;
            if (deaths > life.deaths) {
                life.deaths = deaths; life.revival = CoopRevivalKind.Ordinary;
                life.downed = down; life.rescuer = -1; life.progress = 0f;
                if (!down) life.revivedDeaths = deaths;
                if (downAnchor != null) life.anchor = downAnchor.Value;
                life.anchorFloor = hostFloorCounter; life.ghostSpeed = ghostSpeed;
                life.episodeStart = Time.unscaledTime;
                SetLifePhase(life, down ? (byte)1 : (byte)0,
                    down ? (byte)1 : (byte)0);
                if (down) lastDownSlot = slot;
                coopLifeSendTimer = 0f; return;
            }
            // With an equal death count, a down report re-downs the player only if that death was
            // not already revived. Example: deaths=1 and revivedDeaths=1 ignores a repeated down
            // report for death 1.
            if (down && deaths > life.revivedDeaths && !life.downed) {
                life.downed = true;
                if (downAnchor != null) life.anchor = downAnchor.Value;
                life.anchorFloor = hostFloorCounter; life.ghostSpeed = ghostSpeed;
                life.episodeStart = Time.unscaledTime;
                SetLifePhase(life, 1, 1);
                lastDownSlot = slot; coopLifeSendTimer = 0f;
            } else if (!down && life.phase == 4 && life.committedPublished) {
                SetLifePhase(life, 5, 6);
                coopLifeSendTimer = 0f;
            } else if (!down && LifeIsDown(life.phase) && life.reason != 9) {
                SetLifePhase(life, 0, 7);
                coopLifeSendTimer = 0f;
            }
        }

        /// <summary>
        /// Stops and disposes any hero-sacrifice coroutine, clears the revival states, then
        /// restores the snapshot player. If that player is gone it falls back to PrimaryPlayer.
        /// ownsSnapshot keeps the saved values from being applied to a different player object.
        /// </summary>
        private void RestoreCoopPlayer(bool heal) {
            ClearBossRevival();
            ClearChestRevival();
            localHeroEligible = false;
            if (heroSacrificeRoutine != null) {
                IEnumerator routine = heroSacrificeRoutine;
                StopCoroutine(routine);
                (routine as IDisposable).Dispose();
            }
            localGunSoulWaiting = false; ClearCookieRevival();
            PlayerController player = coopProtectedPlayer;
            if (player == null && GameManager.HasInstance) player = GameManager.Instance.PrimaryPlayer;
            if (player != null) {
                bool ownsSnapshot = player.GetInstanceID() == coopProtectedPlayerId;
                RestoreCoopPlayerNative(player, heal, ownsSnapshot, coopSavedPreventDamage,
                    coopSavedCollisions, coopSavedColor, null);
            }
            // When no player is found, localDowned and the snapshot are left as they are.
            if (player == null) return;
            coopProtectedPlayer = null; coopProtectedPlayerId = 0;
            localDowned = false;
            localCloneWaiting = false;
            // The ghost corpse is released for the local slot, which is mySlot on a client and 0
            // on the host.
            ReleaseGhostCorpse(IsClient ? mySlot : 0);
            localVitals.sequence++; vitalsSendTimer = 0f;
        }

        /// <summary>
        /// Ghost colors are restored from the saved values only when ghostFormPlayer is this
        /// player; otherwise the base flat color is used. Input overrides and the CoopDownInput,
        /// generic and pitfall hide keys are lifted every time. Collisions, damage blocking and
        /// sprite color come back only from a snapshot this player owns.
        /// </summary>
        private void RestoreCoopPlayerNative(PlayerController player, bool heal,
            bool ownsSnapshot, bool savedPreventDamage, bool savedCollisions,
            Color savedColor, Action validate) {
            ClearGhostShots(IsClient ? mySlot : 0);
            ClearGhostExploration(player);
            if (player.IsGhost) {
                player.IsGhost = false;
                player.specRigidbody.RemoveCollisionLayerIgnoreOverride(CollisionMask.LayerToMask(
                    CollisionLayer.EnemyCollider, CollisionLayer.EnemyHitBox));
                if (ghostFormPlayer == player) {
                    GhostChargedColorField.SetValue(player, ghostSavedChargedColor);
                    GhostUnchargedColorField.SetValue(player, ghostSavedUnchargedColor);
                    player.ChangeSpecialShaderFlag(0, player.FlatColorOverridden
                        ? ghostSavedShaderFlag : 0f);
                    player.ChangeFlatColorOverride(player.FlatColorOverridden
                        ? ghostSavedFlatColor : player.baseFlatColorOverride);
                } else {
                    player.ChangeSpecialShaderFlag(0, 0f);
                    player.ChangeFlatColorOverride(player.baseFlatColorOverride);
                }
                player.OnOverrideColorsChanged();
                player.ToggleHandRenderers(true, "ghostliness");
                player.ToggleShadowVisiblity(true);
                player.CurrentInputState = PlayerInputState.AllInput;
                ValidateCoopNative(validate);
            }
            ghostFormPlayer = null;
            localDownAnchor = Vector2.zero;
            localGhostSpeed = 0f;
            if (heal) {
                HealthHaver health = player.healthHaver;
                // Players in a zero-health state, or with max health at or below 0, get at least 2
                // armor instead. Others get health min(1, max). Example: max 3 gives 1, and max
                // 0.5 gives 0.5.
                if (player.ForceZeroHealthState || health.GetMaxHealth() <= 0f)
                    health.Armor = Mathf.Max(2f, health.Armor);
                else health.ForceSetCurrentHealth(Mathf.Min(1f, health.GetMaxHealth()));
                ValidateCoopNative(validate);
                health.IsVulnerable = true;
                ValidateCoopNative(validate);
            }
            if (ownsSnapshot) {
                // Another active interlock may still own invulnerability,
                // so don't let a downed snapshot reopen it.
                player.healthHaver.PreventAllDamage = savedPreventDamage ||
                    recoveryProtectedPlayer == player;
            }
            ValidateCoopNative(validate);
            player.ClearInputOverride(CoopDownInput);
            ValidateCoopNative(validate);
            player.ClearInputOverride(CoopResultsInput);
            ValidateCoopNative(validate);
            if (heal) player.CurrentInputState = PlayerInputState.AllInput;
            ValidateCoopNative(validate);
            player.ToggleGunRenderers(true, CoopDownInput);
            ValidateCoopNative(validate);
            player.ToggleHandRenderers(true, CoopDownInput);
            ValidateCoopNative(validate);
            player.ToggleGunRenderers(true, "generic");
            ValidateCoopNative(validate);
            player.ToggleHandRenderers(true, "generic");
            ValidateCoopNative(validate);
            player.ToggleGunRenderers(true, "pitfall");
            ValidateCoopNative(validate);
            player.ToggleHandRenderers(true, "pitfall");
            ValidateCoopNative(validate);
            // Goes through ClearCoopGunHideKey, so "dodgeroll" is lifted only when it is present.
            ClearCoopGunHideKey(player, "dodgeroll");
            ValidateCoopNative(validate);
            if (ownsSnapshot)
                player.specRigidbody.CollideWithOthers = savedCollisions;
            ValidateCoopNative(validate);
            player.specRigidbody.Velocity = Vector2.zero;
            ValidateCoopNative(validate);
            // Reinitialize is followed by OnTeleportedPlayerReinitialized, the same pairing used
            // in pit recovery.
            player.specRigidbody.Reinitialize();
            OnTeleportedPlayerReinitialized(player.specRigidbody);
            ValidateCoopNative(validate);
            if (player.knockbackDoer != null) player.knockbackDoer.SetImmobile(false, CoopDownInput);
            ValidateCoopNative(validate);
            if (ownsSnapshot && player.sprite != null) player.sprite.color = savedColor;
            ValidateCoopNative(validate);
            if (player.spriteAnimator != null) player.spriteAnimator.Stop();
            ValidateCoopNative(validate);
            // Status effects are reset only when healing. Pit-fall recovery runs on every restore.
            if (heal) RestoreCoopStatusLayer(player);
            RecoverCoopPitFall(player);
            ValidateCoopNative(validate);
            // The 2-second invulnerability comes last, after health and status are settled.
            if (heal) player.healthHaver.TriggerInvulnerabilityPeriod(2f);
            ValidateCoopNative(validate);
        }

        // Downing or revival must not strand a player in the pit. Move to a
        // safe spot, then reuse the game's own fall recovery and collision restoration.
        private void RecoverCoopPitFall(PlayerController player) {
            // Destinations are tried in order: a living other player in the same room (two-player
            // co-op only), then the nearest FLOOR cell with 2x3 clearance shifted up one unit,
            // then the room's camera-centre reward spot. With no room, the position stays. An
            // exception from the co-op lookup is swallowed.
            if (player == null || !player.IsFalling) return;
            RoomHandler room = player.CurrentRoom;
            Vector3 destination = player.transform.position;
            PlayerController other = null;
            try {
                if (GameManager.HasInstance && GameManager.Instance.CurrentGameType ==
                    GameManager.GameType.COOP_2_PLAYER)
                    other = GameManager.Instance.GetOtherPlayer(player);
            } catch (Exception) {}
            if (other != null && other.healthHaver != null && other.healthHaver.IsAlive &&
                other.CurrentRoom == room) destination = other.transform.position;
            else if (room != null) {
                IntVector2? cell = room.GetNearestAvailableCell(destination,
                    new IntVector2?(new IntVector2(2, 3)),
                    new CellTypes?(CellTypes.FLOOR));
                if (cell != null) destination = cell.Value.ToVector2() +
                    new Vector2(0f, 1f);
                else destination = room.GetBestRewardLocation(IntVector2.One,
                    RoomHandler.RewardLocationStyle.CameraCenter).ToVector2();
            }
            // Only x and y move, so the player keeps its z depth.
            player.transform.position = new Vector3(destination.x, destination.y,
                player.transform.position.z);
            player.RecoverFromFall();
            player.specRigidbody.CollideWithTileMap = true;
            player.specRigidbody.CollideWithOthers = true;
            // All four private fields are looked up together, keyed on the first one. If that
            // field is missing, the lookups repeat on every call.
            if (coopDodgeRollStateField == null) {
                coopDodgeRollStateField = typeof(PlayerController).GetField("m_dodgeRollState",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                coopDodgeRollDepthField = typeof(PlayerController).GetField("m_currentDodgeRollDepth",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                coopLeapInteractablesField = typeof(PlayerController).GetField("m_leapInteractables",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                coopInterruptingPitRespawnField = typeof(PlayerController).GetField(
                    "m_interruptingPitRespawn",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // Forces the private dodge-roll state to its zero enum value and the roll depth to 0.
            // It also empties the leap list and clears the pit-respawn interrupt so no fall state
            // carries over.
            if (coopDodgeRollStateField != null)
                coopDodgeRollStateField.SetValue(player, Enum.ToObject(
                    coopDodgeRollStateField.FieldType, 0));
            if (coopDodgeRollDepthField != null) coopDodgeRollDepthField.SetValue(player, 0);
            System.Collections.IList leapInteractables = coopLeapInteractablesField != null
                ? coopLeapInteractablesField.GetValue(player) as System.Collections.IList : null;
            if (leapInteractables != null) leapInteractables.Clear();
            player.previousMineCart = null;
            if (coopInterruptingPitRespawnField != null)
                coopInterruptingPitRespawnField.SetValue(player, false);
            player.specRigidbody.Velocity = Vector2.zero;
            player.specRigidbody.Reinitialize();
            OnTeleportedPlayerReinitialized(player.specRigidbody);
            coopPitRecoveries++;
        }

        /// <summary>
        /// Clears fire, poison, curse, drain, stone-gun and freeze meters and ethereal state, then
        /// calls DidUnstealthyAction. It is only called on the heal path of a restore.
        /// </summary>
        private void RestoreCoopStatusLayer(PlayerController player) {
            if (player == null) return;
            player.IsOnFire = false;
            player.CurrentFireMeterValue = 0f;
            player.CurrentPoisonMeterValue = 0f;
            player.CurrentCurseMeterValue = 0f;
            player.CurrentDrainMeterValue = 0f;
            player.CurrentStoneGunTimer = 0f;
            player.FreezeAmount = 0f;
            player.IsFrozen = false;
            player.IsEthereal = false;
            player.DidUnstealthyAction();
        }
    }
}
