/*
 * Receives, validates and applies the host's boss-state packets on a client, and paces the host's
 * own boss broadcasts. HandleBossState checks a whole packet of fixed-size boss records. Only if
 * every record passes does it replace bossFrames and advance bossSequence and bossReceivedAt.
 * TickBossSync runs each tick: it first checks whether the session admits boss replay, sends the
 * host to TickHostBossSync, and on a client applies each fresh frame to the local replica actor,
 * health bars, intro sprites, camera and portrait. The remaining methods draw intro sprites or
 * write throttled, capped diagnostics from the shared counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Dungeonator;
using UnityEngine;
using BepInEx;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Packet layout as read here: byte 5 holds host toggles, byte 6 the record count, bytes
        /// 8–11 a sequence number, and records of 104 bytes each start at byte 12.
        /// </summary>
        private void HandleBossState(byte[] packet)
        {
            // The length must cover every declared record. With a count of 2, at least 12 + 2 ×
            // 104 = 220 bytes are needed, or the packet is dropped without being counted.
            if (packet == null || packet.Length < 12 || packet.Length < 12 + packet[6] * 104)
            {
                return;
            }
            uint sequence = BitConverter.ToUInt32(packet, 8);
            // The cast to int makes the comparison survive wraparound. If the last sequence is
            // 0xFFFFFFFF and the new one is 1, the difference is 2 and is accepted. Equal or older
            // sequences, and sequence 0, count as stale.
            if (sequence == 0 || (int)(sequence - this.bossSequence) <= 0)
            {
                this.bossRxStale++;
                return;
            }
            // Five independent bits of byte 5 (1, 2, 4, 8, 16). They are committed to the bossHost
            // fields only when the whole packet is accepted.
            bool hostManualCamera = (packet[5] & 1) != 0;
            bool hostLockToRoom = (packet[5] & 2) != 0;
            bool hostPitTilesBlocked = (packet[5] & 4) != 0;
            bool hostSpotlight = (packet[5] & 8) != 0;
            bool hostBlankLimited = (packet[5] & 16) != 0;
            // Records gather here first, so one bad record discards the whole packet and the
            // previous bossFrames stay in use.
            Dictionary<int, BossFrame> incoming = new Dictionary<int, BossFrame>();
            for (int i = 0; i < packet[6]; i++)
            {
                int offset = 12 + i * 104;
                // Record bytes 0–1 are the boss id, byte 2 its flag bits and byte 3 its phase.
                BossFrame frame = new BossFrame { id = BitConverter.ToUInt16(packet, offset), flags = packet[offset + 2], phase = packet[offset + 3] }; EnemyState boss;
            // With flag bits 1 and 8 both set, a phase above 15 is split for the gull boss: 0xC3
            // (195) becomes gullExecutedPhase 12 and phase 3. A record whose id has no local enemy
            // state is skipped, not rejected. For any other boss the phase stays above 15 and
            // fails the range check below.
            if (frame.phase > 15 && (frame.flags & 9) == 9)
            {
                if (!this.enemyStates.TryGetValue(frame.id, out boss)) continue;
                if (string.Equals(boss.guid, GullEnemyGuid, StringComparison.OrdinalIgnoreCase))
                {
                    frame.gullExecutedPhase = (byte)(frame.phase >> 4);
                    frame.phase &= 15;
                }
            }
                frame.hostManualCamera = hostManualCamera;
                // Room base position as two signed 16-bit values at record offsets 4 and 6,
                // compared later with the player's room base position.
                frame.room = new IntVector2(BitConverter.ToInt16(packet, offset + 4), BitConverter.ToInt16(packet, offset + 6));
                // Eight floats from record offsets 8 to 39. A NaN or infinity in any of them
                // abandons the whole packet without touching a counter.
                float[] values = new float[8];
                for (int j = 0; j < values.Length; j++)
                {
                    values[j] = BitConverter.ToSingle(packet, offset + 8 + j * 4);
                    if (!IsFinite(values[j]))
                    {
                        return;
                    }
                }
                frame.health = values[0];
                frame.maximum = values[1];
                frame.camera = new Vector2(values[2], values[3]);
                frame.height = values[4];
                frame.scale = values[5];
                frame.spriteOffset = new Vector2(values[6], values[7]);
                // Only the float fields of the intro section are checked here. Offsets 40, 56 and
                // 72 are the 32-bit sprite indices.
                foreach (int introOffset in new int[] { 44, 48, 52, 60, 64, 68, 76, 80, 84, 88, 92, 96, 100 })
                {
                    if (!IsFinite(BitConverter.ToSingle(packet, offset + introOffset)))
                    {
                        return;
                    }
                }
                frame.introSprite = BitConverter.ToInt32(packet, offset + 40);
                frame.introPosition = new Vector3(BitConverter.ToSingle(packet, offset + 44), BitConverter.ToSingle(packet, offset + 48), BitConverter.ToSingle(packet, offset + 52));
                frame.gunSprite = BitConverter.ToInt32(packet, offset + 56);
                frame.introHeight = BitConverter.ToSingle(packet, offset + 60);
                frame.shadowPosition = new Vector2(BitConverter.ToSingle(packet, offset + 64), BitConverter.ToSingle(packet, offset + 68));
                frame.shadowSprite = BitConverter.ToInt32(packet, offset + 72);
                frame.shadowHeight = BitConverter.ToSingle(packet, offset + 76);
                frame.zoomTarget = BitConverter.ToSingle(packet, offset + 80);
                frame.zoomCurrent = BitConverter.ToSingle(packet, offset + 84);
                frame.color = new Color(BitConverter.ToSingle(packet, offset + 88), BitConverter.ToSingle(packet, offset + 92), BitConverter.ToSingle(packet, offset + 96), BitConverter.ToSingle(packet, offset + 100));
                // gullExecutedPhase stays 0 for non-gull records. The phase limit is 14 with flag
                // 8 set and 6 without. Health must be above zero and no more than the maximum,
                // which is capped at 1e8. Scale is limited to ±100 and both zooms to 0.01–16. The
                // shadow sprite index must not be negative, and a repeated id in one packet
                // rejects the packet.
                if (frame.gullExecutedPhase <= 12 && frame.gullExecutedPhase <= frame.phase &&
                    frame.phase <= ((frame.flags & 8) != 0 ? 14 : 6) &&
                    frame.health > 0.0f && frame.maximum >= frame.health && frame.maximum <= 100000000f &&
                    Mathf.Abs(frame.scale) <= 100f && frame.zoomTarget >= 0.01f && frame.zoomTarget <= 16f &&
                    frame.zoomCurrent >= 0.01f && frame.zoomCurrent <= 16f && frame.shadowSprite >= 0 && !incoming.ContainsKey(frame.id))
                {
                    // Intro sprite fields get a separate flag-dependent check, counted apart from
                    // other rejects and logged at most 8 times.
                    if (!BossIntroFieldsValid(frame.flags, frame.introSprite, frame.gunSprite))
                    {
                        this.bossRxIntroInvalid++;
                        if (this.bossRxIntroInvalidLogged < 8) { this.bossRxIntroInvalidLogged++; this.LogBoth("BOSS-RX-REJECT INVALID(boss-intro-frame) id=" + frame.id + " flags=" + frame.flags + " phase=" + frame.phase + " introSprite=" + frame.introSprite + " gunSprite=" + frame.gunSprite); }
                        return;
                    }
                    incoming[frame.id] = frame;
                    this.RecordBossIntroFlags(frame.id, frame.flags);
                }
                else
                {
                    this.bossRxInvalid++;
                    // Logging is capped at 8 lines, while bossRxInvalid keeps counting every
                    // rejected packet.
                    if (this.bossRxInvalidLogged < 8) { this.bossRxInvalidLogged++; this.LogBoth("BOSS-RX-REJECT id=" + frame.id + " flags=" + frame.flags + " phase=" + frame.phase + " hp=" + frame.health + "/" + frame.maximum + " scale=" + frame.scale + " zoom=" + frame.zoomTarget + "/" + frame.zoomCurrent + " dup=" + (incoming.ContainsKey(frame.id) ? 1 : 0)); }
                    return;
                }
            }
            this.bossRxAccepted++;
            // The map is cleared, not merged, so a boss missing from this packet is dropped. A
            // valid packet with a count of 0 clears every frame.
            this.bossFrames.Clear();
            foreach (KeyValuePair<int, BossFrame> entry in incoming)
            {
                this.bossFrames[entry.Key] = entry.Value;
            }
            // The sequence moves forward only here, so a rejected packet never blocks a later
            // valid one.
            this.bossSequence = sequence;
            // TickBossSync treats frames older than 3 s, measured from this unscaled time, as
            // absent.
            this.bossReceivedAt = Time.unscaledTime;
            this.bossHostManualCamera = hostManualCamera;
            this.bossHostLockToRoom = hostLockToRoom;
            this.bossHostPitTilesBlocked = hostPitTilesBlocked;
            this.bossHostSpotlight = hostSpotlight;
            this.bossHostBlankLimited = hostBlankLimited;
        }

        /// <summary>
        /// Host pacing: parts and children go out every 0.05 s, and full state every 0.1 s. Each
        /// timer is reset to a fixed value, not adjusted by the overshoot, so a long frame sends
        /// once rather than in a burst.
        /// </summary>
        private void TickHostBossSync(float dt)
        {
            // Children broadcasts continue while retirements are pending even with no live boss.
            // Parts are sent only while a boss is alive.
            if (this.HasLiveBosses || this.bossChildrenRetirements.Count > 0)
            {
                this.bossPartsSendTimer -= dt;
                if (this.bossPartsSendTimer <= 0.0f)
                {
                    this.bossPartsSendTimer = 0.05f;
                    if (this.HasLiveBosses)
                    {
                        this.BroadcastBossParts();
                    }
                    this.BroadcastBossChildren();
                }
            }
            // State keeps broadcasting after the last boss is gone for as long as
            // hostBossStateClearRemaining is non-zero.
            if (!this.HasLiveBosses && this.hostBossStateClearRemaining == 0)
            {
                return;
            }
            this.bossSendTimer -= dt;
            if (this.bossSendTimer > 0.0f)
            {
                return;
            }
            this.bossSendTimer = 0.1f;
            this.BroadcastBossState();
        }
        /// <summary>
        /// Runs every tick on both host and client. Gate handling comes first, then the host
        /// returns through TickHostBossSync, and the rest of the method is the client replay.
        /// </summary>
        private void TickBossSync(float dt)
        {
            bool admittedSession = this.sessionStarted && this.CanCreateEnemyDummies();
            // Evaluated only when the session is not admitted and a client intro is active.
            // Otherwise it stays false.
            bool hostIntroStillRunning = !admittedSession && this.clientBossIntro && this.HostBossIntroStillRunning();
            // Closed gate, intro running locally, host intro finished, and a frame under 3 s old:
            // the local intro is ended at once, without waiting the 3 s below.
            if (!admittedSession && this.clientBossIntro && !hostIntroStillRunning && this.bossReceivedAt > 0.0f && Time.unscaledTime - this.bossReceivedAt <= 3.0f)
            {
                this.bossGateClosedRescues++;
                this.EndClientBossIntro();
                return;
            }
            // While the gate is closed and no host intro runs, nothing is replayed this tick. Time
            // accumulates toward the 3 s cleanup.
            if (!admittedSession && !hostIntroStillRunning)
            {
                this.bossGateClosedFrames++;
                this.bossGateClosedSeconds += dt;
                // bossGateClosedSeconds resets only once the session is admitted, so after 3 s
                // this cleanup, including the pit tile restore, repeats on every closed tick.
                if (this.bossGateClosedSeconds >= 3.0f)
                {
                    this.bossGateClosedRescues++;
                    this.EndClientBossIntro();
                    this.ReleaseBossCombatViewLease(GameManager.HasInstance ? GameManager.Instance : null, false);
                    if (this.bossPitTilesAppliedRoom != null)
                    {
                        ApplyBossRoomPitTiles(this.bossPitTilesAppliedRoom, false);
                        this.bossPitTilesAppliedRoom = null;
                    }
                }
                return;
            }
            if (admittedSession)
            {
                this.bossGateClosedSeconds = 0.0f;
            }
            if (!this.IsClient)
            {
                this.TickHostBossSync(dt);
                return;
            }
            GameManager manager = GameManager.Instance;
            if (manager == null)
            {
                return;
            }
            PlayerController player = manager.PrimaryPlayer;
            // Scratch collections are reused across ticks and cleared here instead of being
            // allocated each frame.
            List<HealthHaver> visibleBossBars = this.bossScratchVisible;
            visibleBossBars.Clear();
            StringBuilder bossBarSignature = this.bossScratchSignature;
            bossBarSignature.Length = 0;
            BossFrame arenaBoss = null;
            PortraitSlideSettings arenaPortrait = null;
            bool arenaGullIntro = false;
            HashSet<int> extant = this.bossScratchExtant;
            extant.Clear();
            // This condition guards the whole foreach. When frames are stale the loop is skipped,
            // but the code after it still runs with empty results, so bars get an empty list,
            // every intro sprite is destroyed and the intro ends.
            if (Time.unscaledTime - this.bossReceivedAt <= 3.0f)
            foreach (BossFrame frame in this.bossFrames.Values)
            {
                this.bossLoopFrames++;
                // Frames whose id has no live local actor are counted and skipped, so they never
                // enter extant.
                EnemyState boss; if (!this.enemyStates.TryGetValue(frame.id, out boss) || boss.actor == null) { this.bossLoopActorNull++; continue; }
                AIActor actor = boss.actor;
                // A frame flagged as arena boss (1) or health bar (2) forces a dormant or gone
                // replica back to normal, unless the client already marked it terminal.
                if (!boss.clientTerminal && (frame.flags & 3) != 0)
                {
                    if (actor.State != AIActor.ActorState.Normal)
                    {
                        actor.State = AIActor.ActorState.Normal;
                        this.bossReplicaAwakened++;
                    }
                    if (actor.IsGone)
                    {
                        actor.IsGone = false;
                        this.bossReplicaGoneCleared++;
                    }
                }

                if (actor.sprite != null)
                {
                    // Flag bit 4 sets visibility for the boss sprite and its outline child alike.
                    bool bossVisible = (frame.flags & 4) != 0;
                    actor.sprite.renderer.enabled = bossVisible;
                    Transform outline = actor.sprite.transform.Find("BraveOutlineSprite");
                    if (outline != null)
                    {
                        tk2dBaseSprite outlineSprite = outline.GetComponent<tk2dBaseSprite>();
                        if (outlineSprite != null && outlineSprite.IsOutlineSprite && outlineSprite.renderer != null)
                        {
                            outlineSprite.renderer.enabled = bossVisible;
                        }
                    }
                    actor.sprite.HeightOffGround = frame.height;
                    actor.sprite.color = frame.color;
                    // The sprite offset is written only when the sprite has its own transform. If
                    // the sprite sits on the actor root, setting localPosition would move the
                    // actor itself, so the write is skipped and counted.
                    if (!object.ReferenceEquals(actor.sprite.transform, actor.transform))
                    {
                        Vector3 bossPosition = actor.sprite.transform.localPosition;
                        bossPosition.x = frame.spriteOffset.x;
                        bossPosition.y = frame.spriteOffset.y;
                        actor.sprite.transform.localPosition = bossPosition;
                    }
                    else
                    {
                        this.bossRootPinsSkipped++;
                    }
                    actor.sprite.UpdateZDepth();
                }
                // Scale applies uniformly to x and y. z stays 1.
                actor.transform.localScale = new Vector3(frame.scale, frame.scale, 1.0f);

                this.DrawBossIntroActors(frame, actor);
                this.ApplyMeduziVisual(frame.id, actor);
                this.TrackGullFeatherPhase(frame, actor);
                this.TrackGullIntroPresentation(frame, actor);
                this.BossAnimSample(frame, actor, boss);
                // extant lists the ids handled this tick. Intro sprites for ids not in it are
                // destroyed after the loop.
                extant.Add(frame.id);

                bool roomMatch = player != null && player.CurrentRoom != null && player.CurrentRoom.area.basePosition == frame.room;
                if (roomMatch)
                {
                    this.bossLoopRoomOk++;
                }
                else
                {
                    this.bossLoopRoomBad++;
                }
                this.ReportBossRoomMatch(frame, player, roomMatch, actor);
                if (roomMatch)
                {
                    // If several frames in the player's room carry flag 1, the last one iterated
                    // becomes the arena boss.
                    if ((frame.flags & 1) != 0)
                    {
                        arenaBoss = frame;
                        arenaPortrait = this.BossPortraitSettings(actor, player.CurrentRoom);
                        arenaGullIntro = actor.GetComponent<GatlingGullIntroDoer>() != null;
                    }
                    // A bar needs flag 2 and a HealthHaver on the replica. Each missing condition
                    // is counted on its own.
                    if ((frame.flags & 2) == 0 || actor.healthHaver == null)
                    {
                        if ((frame.flags & 2) == 0)
                        {
                            this.bossBarNoFlag++;
                        }
                        else
                        {
                            this.bossBarNoHealth++;
                        }
                        continue;
                    }
                    HealthHaver bar = actor.healthHaver;
                    // The maximum is written only when it differs. Current health is forced every
                    // tick so the bar follows the host.
                    if (bar.GetMaxHealth() != frame.maximum)
                    {
                        bar.SetHealthMaximum(frame.maximum);
                    }
                    bar.ForceSetCurrentHealth(frame.health);
                    visibleBossBars.Add(bar);
                    // The signature pairs boss id with bar instance id, such as "7:1234;",
                    // describing exactly the bars shown this tick to UpdateClientBossBars.
                    bossBarSignature.Append(frame.id).Append(':')
                        .Append(bar.GetInstanceID()).Append(';');
                }
            }
            this.ReportBossLoop(player, arenaBoss, extant.Count);

            this.UpdateClientBossBars(visibleBossBars, player != null ? player.CurrentRoom : null, bossBarSignature.ToString());
            this.TickMeduziVisuals();
            if (this.bossIntroSprites.Count > 0)
            {
                // The keys are copied first so the dictionary is not enumerated while
                // DestroyBossIntroActors may change it.
                List<int> introIds = this.bossScratchIntroIds;
                introIds.Clear();
                foreach (int id in this.bossIntroSprites.Keys)
                {
                    introIds.Add(id);
                }
                for (int i = 0; i < introIds.Count; i++)
                {
                    if (!extant.Contains(introIds[i]))
                    {
                        this.DestroyBossIntroActors(introIds[i]);
                    }
                }
            }
            this.TickBossCameraLease(manager);
            this.TickClientDemonWallPlay(manager);
            this.TickClientBossArenaPlay(manager);
            this.TickClientBossBlankLimiter(manager);
            if (arenaBoss != null)
            {
                this.BeginClientBossIntro();
                // The camera is pinned to the host's camera point at z −10 and takes both the
                // host's target and current zoom.
                manager.MainCameraController.OverridePosition = arenaBoss.camera.ToVector3ZUp(-10.0f);
                manager.MainCameraController.OverrideZoomScale = arenaBoss.zoomTarget;
                manager.MainCameraController.CurrentZoomScale = arenaBoss.zoomCurrent;
                this.ReportBossZoomWrite(arenaBoss.id, arenaBoss.zoomTarget, arenaBoss.zoomCurrent);
                // The portrait phase is 12 for a gull intro and 3 otherwise. The gull also needs
                // its executed phase at 12. Each room key shows the portrait once because
                // shownBossPortraits.Add fails on repeats, and a phase past the portrait phase
                // closes it early.
                int arenaIntroPhase = arenaGullIntro ? 12 : 3;
                if (arenaBoss.phase == arenaIntroPhase && (!arenaGullIntro || arenaBoss.gullExecutedPhase == arenaIntroPhase))
                {
                    if (arenaPortrait != null && this.shownBossPortraits.Add(NetworkRoomKey(arenaBoss.room)))
                    {
                        this.bossPortraitsShown++;
                        this.StartCoroutine(GameUIRoot.Instance.bossController.TriggerBossPortraitCR(arenaPortrait));
                    }
                }
                else if (arenaBoss.phase > arenaIntroPhase && GameUIRoot.Instance != null)
                {
                    GameUIRoot.Instance.bossController.EndBossPortraitEarly();
                }
            }
            else
            {
                // No arena boss in the player's room this tick ends any client intro.
                this.EndClientBossIntro();
            }
            if (this.clientBossIntro)
            {
                // Feathers are advanced by hand by dt, with children included and no restart, and
                // only while the client intro runs.
                foreach (ParticleSystem feather in this.bossIntroFeathers.Values)
                {
                    if (feather != null)
                    {
                        feather.Simulate(dt, true, false);
                    }
                }
                this.PumpGullIntroVoices();
            }
            this.TickBossCombatViewLease(manager);
            this.TickClientDragunSpotlight(manager);
        }

        /// <summary>
        /// Logs only when the target or current zoom written differs from the last logged pair, at
        /// most 32 times. The "now" value is the age of the frame in use.
        /// </summary>
        private void ReportBossZoomWrite(int id, float target, float current)
        {
            if (this.bossZoomWritten == target && this.bossZoomWrittenCurrent == current) return;
            if (this.bossZoomWrites >= 32) return;
            this.bossZoomWritten = target; this.bossZoomWrittenCurrent = current; this.bossZoomWrites++;
            this.LogBoth("BOSS-ZOOM-WRITE id=" + id + " target=" + target.ToString("0.000", CultureInfo.InvariantCulture) + " current=" + current.ToString("0.000", CultureInfo.InvariantCulture) + " now=" + (Time.unscaledTime - this.bossReceivedAt).ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The shadow shows under flag 64. The intro sprite is created on first need, shows under
        /// flag 16 and follows the host's intro position. The gun is created the first time flag 32
        /// is set and afterwards hidden while that flag is clear.
        /// </summary>
        private void DrawBossIntroActors(BossFrame frame, AIActor actor)
        {
            tk2dSprite shadow = actor.ShadowObject != null ? actor.ShadowObject.GetComponent<tk2dSprite>() : null;
            if (shadow != null)
            {
                shadow.renderer.enabled = (frame.flags & 64) != 0;
                // The shadow index was checked non-negative on receipt. The upper bound depends on
                // the local collection, so an index out of range keeps the current sprite.
                if (frame.shadowSprite < shadow.Collection.spriteDefinitions.Length)
                {
                    shadow.SetSprite(frame.shadowSprite);
                }
                // When the sprite is the root, the shadow is placed relative to the actor's
                // current position by the host's shadow-minus-sprite offset. With the actor at
                // (10,5), shadow (3,2) and offset (1,1), it lands at (12,6). Otherwise the host
                // position is used as is.
                if (actor.sprite != null && object.ReferenceEquals(actor.sprite.transform, actor.transform))
                {
                    shadow.transform.position = (Vector3)((Vector2)actor.transform.position + (frame.shadowPosition - frame.spriteOffset));
                }
                else
                {
                    shadow.transform.position = frame.shadowPosition;
                }
                shadow.HeightOffGround = frame.shadowHeight;
                shadow.UpdateZDepth();
            }
            TryStartClientMeduziIntro(frame, actor);
            TryStartClientOldKingIntro(frame, actor);
            BossIntroDrawState introDraw = SelectBossIntroDrawState(frame.flags, (frame.flags & 4) != 0 || HasMirroredBossChildren(actor));
            if (!introDraw.draw)
            {
                if (introDraw.recordMissing)
                {
                    this.RecordBossIntroMaterialMissing(frame, actor);
                }
                this.DestroyBossIntroActors(frame.id);
                return;
            }
            tk2dSprite intro;
            bool hasSharedMaterial = false;
            // hasSharedMaterial is worked out only while no intro sprite exists. Flag 128 takes
            // the source from the replica's matching intro sprite rather than the boss sprite.
            if (!this.bossIntroSprites.TryGetValue(frame.id, out intro) || intro == null)
            {
                tk2dBaseSprite source = actor.sprite;
                if ((frame.flags & 128) != 0)
                {
                    tk2dBaseSprite replicaSource = FindReplicaIntroSprite(actor, frame.introSprite);
                    if (replicaSource != null)
                    {
                        source = replicaSource;
                        // If that source is already drawn by a mirrored child part, no intro
                        // sprite is made and any existing one is destroyed.
                        if (HasMirroredBossChildren(actor))
                        {
                            foreach (BossChildView child in this.GetBossChildren(frame.id, actor).parts.Values)
                            {
                                if (object.ReferenceEquals(child.source, replicaSource))
                                {
                                    hasSharedMaterial = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (!hasSharedMaterial)
                {
                    intro = CreateRocketSprite(source, "EtgmBossIntro_" + frame.id);
                    this.bossIntroSprites[frame.id] = intro;
                }
            }
            if (hasSharedMaterial)
            {
                this.DestroyBossIntroActors(frame.id);
                return;
            }
            else if (frame.introSprite < intro.Collection.spriteDefinitions.Length)
            {
                intro.SetSprite(frame.introSprite);
            }
            intro.renderer.enabled = (frame.flags & 16) != 0;
            intro.transform.position = frame.introPosition;
            intro.HeightOffGround = frame.introHeight;
            intro.UpdateZDepth();

            tk2dSprite gun;
            if ((frame.flags & 32) != 0)
            {
                if (!this.bossIntroGuns.TryGetValue(frame.id, out gun) || gun == null)
                {
                    this.bossIntroGuns[frame.id] = CreateRocketSprite(actor.sprite, "EtgmBossIntroGun_" + frame.id);
                }
            }
            if (this.bossIntroGuns.TryGetValue(frame.id, out gun) && gun != null)
            {
                gun.renderer.enabled = (frame.flags & 32) != 0;
                if (frame.gunSprite < gun.Collection.spriteDefinitions.Length)
                {
                    gun.SetSprite(frame.gunSprite);
                }
                gun.transform.position = actor.transform.position;
                gun.UpdateZDepth();
            }
        }

        /// <summary>
        /// Counts every frame but logs only the first time per boss id, since HashSet.Add returns
        /// false on repeats.
        /// </summary>
        private void RecordBossIntroMaterialSent(BossFrame frame, AIActor actor)
        {
            this.bossIntroMaterialFrames++;
            if (!this.bossIntroMaterialLogged.Add(frame.id))
            {
                return;
            }
            this.bossIntroMaterialBosses++;
            this.LogBoth("BOSS-INTRO-MATERIAL id=" + frame.id + " sprite=" + frame.introSprite + " phase=" + frame.phase + " flags=" + frame.flags + " height=" + frame.introHeight.ToString("0.###", CultureInfo.InvariantCulture) + " visible=" + ((frame.flags & 16) != 0 ? 1 : 0) + " boss=" + (actor != null ? actor.GetActorName() : "null"));
        }

        /// <summary>
        /// Same once-per-id logging as above, for frames whose intro sprite is unavailable.
        /// </summary>
        private void RecordBossIntroMaterialUnavailable(BossFrame frame)
        {
            this.bossIntroMaterialUnavailableFrames++;
            if (!this.bossIntroMaterialUnavailableLogged.Add(frame.id))
            {
                return;
            }
            this.bossIntroMaterialUnavailableBosses++;
            this.LogBoth("BOSS-INTRO-NOMAT host id=" + frame.id + " flags=" + frame.flags + " phase=" + frame.phase + " reason=sprite-missing");
        }

        /// <summary>
        /// Once-per-id log. The reason changes when the replica carries a MeduziIntroDoer.
        /// </summary>
        private void RecordBossIntroMaterialMissing(BossFrame frame, AIActor actor)
        {
            this.bossIntroNoMaterialFrames++;
            if (!this.bossIntroNoMaterialLogged.Add(frame.id))
            {
                return;
            }
            this.bossIntroNoMaterialBosses++;
            string reason = "no-material";
            if (actor != null && actor.GetComponent<MeduziIntroDoer>() != null)
            {
                reason = "dedicated-meduzi-clip";
            }
            this.LogBoth("BOSS-INTRO-NOMAT id=" + frame.id + " flags=" + frame.flags + " phase=" + frame.phase + " reason=" + reason);
        }

        private void ReportBossRoomMatch(BossFrame frame, PlayerController player, bool match, AIActor actor)
        {
            if (!this.verboseLogs) return;
            // This logs only in verbose mode, capped at 200 lines overall. It
            // logs the first result and any change at once, and otherwise at most once per second.
            if (this.bossRoomMatchLogs >= 200) return;
            float now = Time.unscaledTime;
            // On the first call bossRoomMatchKnown is false, so the throttle is bypassed and the
            // result is logged at once.
            bool changed = this.bossRoomMatchKnown && match != this.bossRoomMatchLast;
            if (this.bossRoomMatchKnown && !changed && now - this.bossRoomMatchLoggedAt < 1.0f) return;
            this.bossRoomMatchKnown = true;
            this.bossRoomMatchLast = match;
            this.bossRoomMatchLoggedAt = now;
            this.bossRoomMatchLogs++;
            string playerRoom = "null";
            if (player != null && player.CurrentRoom != null)
            {
                IntVector2 pr = player.CurrentRoom.area.basePosition;
                playerRoom = "(" + pr.x + "," + pr.y + ")";
            }
            string actorRoom = RoomKeyOrNull(actor);
            this.LogBoth("BOSS-ROOM-MATCH id=" + frame.id + " frame.room=(" + frame.room.x + "," + frame.room.y + ") player.Room=" + playerRoom + " match=" + (match ? 1 : 0) + " playerNull=" + (player == null ? 1 : 0) + " roomNull=" + (player == null || player.CurrentRoom == null ? 1 : 0) + " actorRoom=" + actorRoom + " flags=" + frame.flags + " phase=" + frame.phase + " intro=" + (this.clientBossIntro ? 1 : 0));
        }
        /// <summary>
        /// Returns the room base position as "(x,y)". It tries ParentRoom first, then the room at
        /// the actor's rounded centre, swallowing any exception in either, and gives "null" if both
        /// fail.
        /// </summary>
        private static string RoomKeyOrNull(AIActor actor)
        {
            if (actor == null) return "null";
            try { if (actor.ParentRoom != null) { IntVector2 b = actor.ParentRoom.area.basePosition; return "(" + b.x + "," + b.y + ")"; } } catch (Exception) { }
            try
            {
                RoomHandler room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(actor.CenterPosition.ToIntVector2(VectorConversions.Round));
                if (room != null) { IntVector2 b = room.area.basePosition; return "(" + b.x + "," + b.y + ")"; }
            }
            catch (Exception) { }
            return "null";
        }

        /// <summary>
        /// Verbose only, at most once per second and 400 lines in all. It compares the room found
        /// from the actor's position with the host player's room.
        /// </summary>
        private void ReportBossHostRoom(AIActor actor, BossFrame frame)
        {
            if (!this.verboseLogs) return;
            float now = Time.unscaledTime;
            if (now - this.bossHostRoomLoggedAt < 1.0f || this.bossHostRoomLogs >= 400) return;
            this.bossHostRoomLoggedAt = now;
            this.bossHostRoomLogs++;
            string actorRoom = "null";
            try
            {
                RoomHandler room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(actor.CenterPosition.ToIntVector2(VectorConversions.Round));
                if (room != null)
                {
                    IntVector2 ar = room.area.basePosition;
                    actorRoom = "(" + ar.x + "," + ar.y + ")";
                }
            }
            catch (Exception) { }
            string playerRoom = "null";
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            if (player != null && player.CurrentRoom != null)
            {
                IntVector2 pr = player.CurrentRoom.area.basePosition;
                playerRoom = "(" + pr.x + "," + pr.y + ")";
            }
            this.LogBoth("BOSS-HOST-ROOM id=" + frame.id + " frame.room=(" + frame.room.x + "," + frame.room.y + ") actorPosRoom=" + actorRoom + " hostPlayer.Room=" + playerRoom + " flags=" + frame.flags + " phase=" + frame.phase);
        }
        /// <summary>
        /// Checks run in order and the first failing one names the reason, so "loading" masks every
        /// later cause. "open" means every check passed.
        /// </summary>
        private string BossGateWhy(PlayerController player)
        {
            GameManager manager = GameManager.Instance;
            if (manager == null) return "no-gm";
            if (manager.IsLoadingLevel) return "loading";
            if (Dungeon.IsGenerating) return "generating";
            if (!this.sessionStarted) return "open-no-session";
            if (this.pendingStartSeen) return "pendingStart";
            if (this.followLoadTimer >= 0.0f) return "followLoad";
            if (manager.IsFoyer) return "foyer";
            if (manager.Dungeon == null) return "no-dungeon";
            if (manager.Dungeon.data == null) return "no-data";
            if (player == null) return "no-player";
            if (player.IsFalling) return "falling";
            if (player.CurrentRoom == null) return "no-room";
            if (!manager.Dungeon.data.rooms.Contains(player.CurrentRoom)) return "room-not-in-dungeon";
            return "open";
        }
        /// <summary>
        /// Verbose only, at most once per second. The post-increment caps it at 300 lines. The loop
        /// counters it prints are cumulative because nothing here resets them.
        /// </summary>
        private void ReportBossLoop(PlayerController player, BossFrame running, int extantCount)
        {
            if (!this.verboseLogs) return;
            float now = Time.unscaledTime;
            if (now - this.bossLoopLoggedAt < 1.0f) return;
            this.bossLoopLoggedAt = now;
            if (this.bossLoopLogs++ >= 300) return;
            string playerRoom = "null";
            if (player != null && player.CurrentRoom != null)
            {
                IntVector2 pr = player.CurrentRoom.area.basePosition;
                playerRoom = "(" + pr.x + "," + pr.y + ")";
            }
            this.LogBoth("BOSS-LOOP frames=" + this.bossLoopFrames + " actorNull=" + this.bossLoopActorNull + " roomOk=" + this.bossLoopRoomOk + " roomBad=" + this.bossLoopRoomBad + " extant=" + extantCount + " running=" + (running != null ? 1 : 0) + " intro=" + (this.clientBossIntro ? 1 : 0) + " player.Room=" + playerRoom + " bossFramesNow=" + this.bossFrames.Count + " enemyStatesNow=" + this.enemyStates.Count + " gateWhy=" + this.BossGateWhy(player) + " framesAge=" + (Time.unscaledTime - this.bossReceivedAt).ToString("0.0", CultureInfo.InvariantCulture));
        }
    }
}
