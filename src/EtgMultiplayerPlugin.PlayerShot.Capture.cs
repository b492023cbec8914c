/*
 * Captures the local player's projectiles and turns each into a description (gun wire id, flat
 * module index, variant index and kind) that another process can turn back into the same prefab.
 * It also writes and reads their per-frame state as 0x77 packets, whose 52-byte frames start at
 * byte 24. On the sending side, CaptureLocalPlayerShot wraps CapturePlayerShotNative, which gets a
 * description from DescribePlayerShot and DescribeGunShot, samples the sprite with
 * ReadLocalPlayerShot and registers the shot; BuildPlayerShotPacket then writes shots in the wire
 * layout. On the receiving side, HandlePlayerShots checks the header, runs
 * ValidatePlayerShotFrames over the whole packet, then decodes each frame with ReadPlayerShotFrame
 * into teammateShots, keyed by slot and id. Shots that cannot be described travel as kind 3
 * shells, and counters and rate-limited logs record the dropped or unresolved cases.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private static tk2dBaseSprite PlayerShotSprite(Projectile projectile)
        {
            // A null projectile yields null, so callers can pass the result of GunShotProjectileAt
            // straight in.
            if (projectile == null) return null;
            // When the projectile has no sprite of its own, the first tk2d sprite among its
            // children is used, inactive ones included.
            return projectile.sprite != null ? projectile.sprite : projectile.GetComponentInChildren<tk2dBaseSprite>(true);
        }

        /// <summary>
        /// Maps one flat index onto the gun's modules in a fixed order: the source volley (or
        /// singleModule, counted as one, when there is no volley), then the alternate volley, then
        /// each of those modules' finalVolley projectiles in turn. For example, with 2 source
        /// modules and 1 alternate module, index 4 is reduced to 2, then to 1, and selects
        /// finalVolley.projectiles[1] of the first module whose final volley has at least 2
        /// entries. It can return true with a null module, so callers still check it.
        /// </summary>
        private static bool TryGunShotModule(Gun gun, int moduleIndex, out ProjectileModule module)
        {
            module = null;
            ProjectileVolleyData source = gun.RawSourceVolley;
            ProjectileVolleyData alternate = gun.alternateVolley;
            int sourceCount = source != null ? source.projectiles.Count : 1;
            int alternateCount = alternate != null ? alternate.projectiles.Count : 0;
            if (moduleIndex < sourceCount) { module = source != null ? source.projectiles[moduleIndex] : gun.singleModule; return true; }
            moduleIndex -= sourceCount;
            if (moduleIndex < alternateCount) { module = alternate.projectiles[moduleIndex]; return true; }
            moduleIndex -= alternateCount;
            // Final volleys are walked in the same source-then-alternate order, so an index stays
            // stable only while the gun's volleys are unchanged.
            for (int i = 0; i < sourceCount + alternateCount; i++)
            {
                ProjectileModule candidate = i < sourceCount ? (source != null ? source.projectiles[i] : gun.singleModule) : alternate.projectiles[i - sourceCount];
                ProjectileVolleyData finalVolley = candidate?.finalVolley;
                if (finalVolley == null) continue;
                if (moduleIndex < finalVolley.projectiles.Count) { module = finalVolley.projectiles[moduleIndex]; return true; }
                moduleIndex -= finalVolley.projectiles.Count;
            }
            return false;
        }
        /// <summary>
        /// kind 1 addresses module.projectiles, and a variant one past the end names
        /// finalProjectile. kind 2 addresses chargeProjectiles. Any other kind, including the shell
        /// kind 3, yields null.
        /// </summary>
        private static Projectile GunShotProjectileAt(ProjectileModule module, int kind, int variant)
        {
            if (kind == 1)
            {
                if (variant < module.projectiles.Count) return module.projectiles[variant];
                // With 3 projectiles, variant 3 returns finalProjectile, which may itself be null.
                // Variant 4 returns null.
                return variant == module.projectiles.Count ? module.finalProjectile : null;
            }
            return kind == 2 && module.chargeProjectiles != null && variant < module.chargeProjectiles.Count ? module.chargeProjectiles[variant].Projectile : null;
        }
        /// <summary>
        /// Searches one gun's prefab for a projectile equal to the live one and returns the first
        /// description whose indices resolve back to a prefab. matchMode 0 compares projectiles
        /// with ProjectileMatches. Mode 1 needs the same sprite collection and frame. Mode 2 needs
        /// only the same collection.
        /// </summary>
        private NetworkProjectile DescribeGunShot(Gun gun, Projectile projectile, int matchMode, bool requireSprite = true)
        {
            // A null gun takes TrapOwnerFamily as its template. The next line rejects that value,
            // so the dereference of gun below never sees null.
            ushort template = gun != null ? ToWireGunId(gun.PickupObjectId) : (ushort)TrapOwnerFamily;
            if (template == TrapOwnerFamily) return null;
            // The database prefab replaces the passed gun, so indices are computed against the
            // same object a peer's ResolveWireGun returns rather than against a live instance.
            gun = PickupObjectDatabase.GetById(gun.PickupObjectId) as Gun;
            if (gun == null) return null;
            // Modes 1 and 2 compare sprites, so they need a live sprite even when requireSprite is
            // false.
            bool needsSprite = requireSprite || matchMode != 0;
            tk2dBaseSprite liveSprite = needsSprite ? PlayerShotSprite(projectile) : null;
            if (needsSprite && liveSprite == null) return null;
            // Module and variant travel as single bytes, so both searches stop at 256.
            for (int moduleIndex = 0; moduleIndex < 256; moduleIndex++)
            {
                ProjectileModule module;
                if (!TryGunShotModule(gun, moduleIndex, out module)) break;
                if (module == null) continue;
                for (int pass = 0; pass < 2; pass++)
                {
                    // Charged modules try their charge projectiles first and other modules their
                    // normal list first, so the more likely list wins when both contain a match.
                    int kind = module.shootStyle == ProjectileModule.ShootStyle.Charged ? (pass == 0 ? 2 : 1) : (pass == 0 ? 1 : 2);
                    // For kind 1 the count includes the finalProjectile slot only when it is set,
                    // matching GunShotProjectileAt's one-past-the-end rule.
                    int count = kind == 1 ? module.projectiles.Count + (module.finalProjectile != null ? 1 : 0) : (module.chargeProjectiles != null ? module.chargeProjectiles.Count : 0);
                    for (int variant = 0; variant < count && variant < 256; variant++)
                    {
                        Projectile source = GunShotProjectileAt(module, kind, variant);
                        tk2dBaseSprite sourceSprite = needsSprite ? PlayerShotSprite(source) : null;
                        if (source == null || needsSprite && sourceSprite == null) continue;
                        if (!(matchMode == 0 ? ProjectileMatches(source, projectile, true) : PlayerShotFrameMatches(sourceSprite, liveSprite, matchMode == 2))) continue;
                        NetworkProjectile description = new NetworkProjectile();
                        description.kind = (byte)kind;
                        description.template = template;
                        description.module = (byte)moduleIndex;
                        description.variant = (byte)variant;
                        // Round-trips the description through the same resolver a receiver uses. A
                        // match that could not be resolved from its wire id is skipped and the
                        // search continues.
                        if (ResolvePlayerShotPrefab(description) == null) continue;
                        return description;
                    }
                }
            }
            return null;
        }
        private static bool PlayerShotFrameMatches(tk2dBaseSprite source, tk2dBaseSprite live, bool allowCollectionMatch)
        {
            // Collections are compared by reference, so equal contents in distinct collection
            // objects never match.
            if (source == null || live == null || source.Collection != live.Collection) return false;
            // When allowCollectionMatch is true, any frame of the same collection is accepted,
            // which makes mode 2 the loosest test.
            return source.spriteId == live.spriteId || allowCollectionMatch;
        }
        private Projectile ResolvePlayerShotPrefab(NetworkProjectile description)
        {
            if (description == null) return null;
            // Goes through the wire id, not the local pickup id, so it gives the same answer on
            // every peer that shares the wire mapping.
            Gun gun = ResolveWireGun(description.template);
            if (gun == null) return null;
            ProjectileModule module;
            if (!TryGunShotModule(gun, description.module, out module) || module == null) return null;
            return GunShotProjectileAt(module, description.kind, description.variant);
        }
        /// <summary>
        /// The variant these values name among the variants this process knows, or null. None is
        /// known until one is added to playerShotVariants; a shot that names none (profile,
        /// projectile and basis 0) then matches none either.
        /// </summary>
        private PlayerShotVariantDefinition ResolvePlayerShotVariant(byte profile, byte a, byte b, byte c, byte d,
            int projectile, int basis)
        {
            // Find returns the first entry in list order, so among entries that agree on all seven
            // values the earlier one wins.
            return playerShotVariants.Find(value => value.profile == profile && value.a == a && value.b == b &&
                value.c == c && value.d == d && value.projectile == projectile && value.basis == basis);
        }
        /// <summary>
        /// A known variant's hit effects on the player it hit, each one that affects players.
        /// direction is the shot's direction of travel.
        /// </summary>
        private static void ApplyPlayerShotHitEffectsToPlayer(PlayerController player,
            PlayerShotVariantDefinition variant, Vector2 direction)
        {
            foreach (GameActorEffect effect in variant.hitEffects)
                if (effect != null && effect.AffectsPlayers) player.ApplyEffect(effect);
        }
        /// <summary>
        /// Precondition: the projectile has a sprite with a non-null collection, because the cache
        /// key reads its collection name. CapturePlayerShotNative checks both before calling.
        /// </summary>
        private NetworkProjectile DescribePlayerShot(Projectile projectile)
        {
            // The source gun is taken from the recorded source id first, then from a beam's gun or
            // PossibleSourceGun, and last from the primary player's current gun. This gives the
            // search a likely first candidate.
            int sourceId = PlayerShotSourceId(projectile);
            Gun sourceGun = sourceId >= 0 ? PickupObjectDatabase.GetById(sourceId) as Gun : null;
            if (sourceGun == null)
            {
                BeamController beam = projectile.GetComponent<BeamController>(); sourceGun = beam != null && beam.Gun != null ? beam.Gun : projectile.PossibleSourceGun;
            }
            if (sourceGun == null) sourceGun = GameManager.Instance.PrimaryPlayer.CurrentGun;
            // The key combines gun id, projectile name and collection name, for example
            // "56:<projectile name>:<collection name>", with "-" when no gun was found. The cached
            // description is returned to callers, who copy its fields.
            string cacheKey = (sourceGun != null ? sourceGun.PickupObjectId.ToString() : "-") + ":" + projectile.name + ":" + PlayerShotSprite(projectile).Collection.name;
            NetworkProjectile description;
            if (playerShotTemplates.TryGetValue(cacheKey, out description)) return description;
            // Each match mode is tried on the source gun first and then on every other database
            // pickup before the next, looser mode starts. A strict match on any gun therefore
            // beats a loose match on the source gun.
            for (int matchMode = 0; matchMode < 3 && description == null; matchMode++)
            {
                description = DescribeGunShot(sourceGun, projectile, matchMode);
                // A hit here ends the loop through its description == null condition.
                if (description != null) continue;
                foreach (PickupObject pickup in PickupObjectDatabase.Instance.Objects)
                {
                    if (pickup == sourceGun) continue;
                    // Pickups that are not guns become null here, and DescribeGunShot returns null
                    // for them.
                    description = DescribeGunShot(pickup as Gun, projectile, matchMode);
                    if (description != null) break;
                }
            }
            // Only hits are cached, so an unresolved projectile repeats the full search on every
            // capture. Each failing key is logged once, for at most 30 distinct keys.
            if (description != null) playerShotTemplates[cacheKey] = description;
            else if (unknownPlayerShots.Count < 30 && unknownPlayerShots.Add(cacheKey)) LogBoth("Teammate projectile asset unresolved: " + cacheKey);
            return description;
        }
        private void CaptureLocalPlayerShot(Projectile projectile)
        {
            PlayerShotProductionContext context;
            // Capture runs only when BeginPlayerShotCapture accepts it and supplies the production
            // context used by every later check.
            if (!BeginPlayerShotCapture(projectile, out context)) return;
            try
            {
                CapturePlayerShotNative(projectile, context);
            }
            catch (Exception ex)
            {
                PlayerShotProductionEntry entry;
                PlayerShot shot;
                // The production entry is removed only if the shot got as far as localPlayerShots,
                // since its key needs the id assigned there.
                if (localPlayerShots.TryGetValue(projectile, out shot) &&
                    playerShotProduction.TryGetValue(PlayerShotKey(context.slot, shot.frame.id), out entry))
                {
                    RemovePlayerShotProduction(entry);
                }
                ShotDropLog("production-capture", ex.Message);
            }
            finally
            {
                // Runs on every exit, whether early return, completion or exception, so the flag
                // is cleared even when capture fails.
                playerShotCaptureActive = false;
            }
        }
        private void CapturePlayerShotNative(Projectile projectile, PlayerShotProductionContext context)
        {
            // A projectile already in localPlayerShots returns silently, so capturing the same
            // projectile twice is a no-op.
            if (!sessionStarted || !LocalVitalsReady() || projectile == null ||
                !PrepareLocalPlayerShotOwner() || !PlayerShotProductionContextCurrent(context) ||
                localPlayerShots.ContainsKey(projectile)) return;
            // Shots owned by anyone other than the primary player are counted and never sent.
            if (projectile.Owner != GameManager.Instance.PrimaryPlayer) { playerShotForeignOwner++; return; }
            projectile.SkipDistanceElapsedCheck = true;
            // Shots the shadow draws are tracked by the shadow path instead of being captured as
            // normal shots.
            if (ShadowDrawsPlayerShot(GameManager.Instance.PrimaryPlayer, projectile))
            {
                TrackCoopPastDuelShadowProjectile(projectile); return;
            }
            if (projectile.GetComponent<BeamController>() != null) { playerShotBeamSkipped++; return; }
            tk2dBaseSprite body = PlayerShotSprite(projectile);
            // A sprite without a collection is counted as not ready and the shot is dropped. A
            // null sprite instead continues as a shell.
            if (body != null && body.Collection == null) { playerShotNotReady++; return; }
            // Both a missing body and an unresolved description leave description null, which
            // sends the shot below as a shell of kind 3.
            NetworkProjectile description = body == null ? null : DescribePlayerShot(projectile);
            if (body == null) NoteUnknownPlayerShotBody(projectile);
            else if (description == null) playerShotUnresolved++;
            // The context, owner and world-tracking checks are made again after the possibly long
            // template search, and inactive projectiles are dropped.
            if (!PlayerShotProductionContextCurrent(context) || projectile.Owner != context.player ||
                PlayerShotTrackedByWorld(projectile) || !projectile.gameObject.activeInHierarchy) return;
            if (body is tk2dTiledSprite) playerShotTiledCaptured++;
            PlayerShot shot = new PlayerShot();
            shot.ownerLease = localPlayerShotOwner;
            shot.frame = new NetworkProjectile();
            // Ids stop at uint.MaxValue instead of wrapping, because the receiver rejects id 0
            // and a wrapped counter would collide with live ids.
            if (nextPlayerShotId == uint.MaxValue)
            {
                playerShotIdExhausted++;
                return;
            }
            // The pre-increment uses up the id even if registration below fails, so ids may have
            // gaps.
            shot.frame.id = ++nextPlayerShotId; shot.frame.projectile = projectile;
            if (description == null)
            {
                // A shell carries only the TrapOwnerFamily template and kind 3, with module and
                // variant left at their defaults.
                shot.shell = true; shot.frame.kind = 3; shot.frame.template = TrapOwnerFamily;
            }
            else
            {
                int sourceId = PlayerShotSourceId(projectile);
                // A resolved shot is still flagged as a shell when its source id is known but
                // pickupWireMap has no shadow gun for it.
                shot.shell = sourceId >= 0 && pickupWireMap != null && pickupWireMap.ShadowGun(sourceId) == null;
                shot.frame.kind = description.kind;
                shot.frame.template = description.template; shot.frame.module = description.module; shot.frame.variant = description.variant;
            }
            // The shot enters localPlayerShots only after production registration succeeds.
            if (!RegisterPlayerShotProduction(shot, context)) return;
            localPlayerShots[projectile] = shot;
            ReadLocalPlayerShot(shot);
            PlayerShotProductionEntry Production;
            // The first sample must pass PlayerShotLocalFrameValid. If it fails, the production
            // entry is removed and nothing is sent.
            if (!PlayerShotLocalFrameValid(shot))
            {
                if (playerShotProduction.TryGetValue(PlayerShotKey(context.slot, shot.frame.id), out Production))
                    RemovePlayerShotProduction(Production);
                playerShotProductionInvalidFrames++;
                return;
            }
            WatchProjectile(projectile);
            if (!LocalPlayerShotProductionCurrent(shot, context)) return;
            ShotMakeLog(true, shot.frame);
            // A one-item list with start 0 and count 1 passes SendPlayerShots' bounds check.
            SendPlayerShots(new List<PlayerShot> { shot }, 0, 1);
        }
        private void NoteUnknownPlayerShotBody(Projectile projectile)
        {
            // Every missing body is counted, but only the first 30 distinct gun:name ids are
            // logged, each once.
            playerShotNoSprite++;
            if (unknownPlayerShotBodies.Count >= 30) return;
            Gun g = projectile.PossibleSourceGun;
            string id = (g != null ? g.PickupObjectId.ToString() : "-") + ":" + projectile.name;
            if (!unknownPlayerShotBodies.Add(id)) return;
            List<string> comps = new List<string>();
            // Lists the root component type names plus a count of all components in children,
            // including inactive ones, to show what the body is made of.
            foreach (Component c in projectile.GetComponents<Component>()) if (c != null) comps.Add(c.GetType().Name);
            LogBoth("Teammate projectile body is not a tk2d sprite: " + id + " comps=" + string.Join(",", comps.ToArray()) + " children=" + projectile.GetComponentsInChildren<Component>(true).Length);
        }
        private void NotePlayerShotVisualMissing(NetworkProjectile frame, string reason)
        {
            // Only the exact reason "prefab" counts as a missing prefab, and every other reason
            // counts as a missing visual. Logging is limited to 30 distinct ids.
            if (reason == "prefab") playerShotNoPrefab++; else playerShotNoVisual++;
            if (unknownPlayerShotVisuals.Count >= 30) return;
            string id = frame.template + ":" + frame.kind + ":" + frame.module + ":" + frame.variant + ":" + reason;
            if (!unknownPlayerShotVisuals.Add(id)) return;
            LogBoth("Teammate projectile visual unresolved (" + reason + "): " + id);
        }
        private static void ReadLocalPlayerShot(PlayerShot shot)
        {
            Projectile projectile = shot.frame.projectile;
            tk2dBaseSprite body = PlayerShotSprite(projectile);
            shot.frame.velocity = projectile.specRigidbody != null ? projectile.specRigidbody.Velocity : Vector2.zero;
            // Velocity is scaled by Time.timeScale and zeroed when the frame's delta time is 0.
            // For example, (10, 0) at timeScale 0.5 is sent as (5, 0), and as (0, 0) while paused.
            shot.frame.velocity *= BraveTime.DeltaTime > 0f ? Time.timeScale : 0f;
            if (body == null)
            {
                Transform transform = projectile.transform;
                shot.frame.position = transform.position;
                shot.frame.angle = transform.eulerAngles.z;
                shot.frame.scale = transform.lossyScale;
                // Flag 1 marks the bodiless shot as visible, and spriteId and height are 0 because
                // there is no sprite to describe.
                shot.frame.flags = 1;
                shot.frame.spriteId = 0; shot.height = 0f;
                shot.color = projectile.HasDefaultTint ? (Color32)projectile.DefaultTintColor : (Color32)Color.white;
                return;
            }
            shot.frame.position = body.transform.position;
            // The clamp keeps a negative sprite id at 0 and caps it at TrapOwnerFamily before the
            // cast to ushort.
            shot.frame.spriteId = (ushort)Mathf.Clamp(body.spriteId, 0, TrapOwnerFamily);
            shot.frame.angle = body.transform.eulerAngles.z;
            Vector3 lossyScale = body.transform.lossyScale;
            // The scale sent is the sprite's own scale times the transform's world scale, per
            // axis. For example, a sprite scale of 2 under a lossy scale of 0.5 gives 1.
            shot.frame.scale = new Vector2(body.scale.x * lossyScale.x, body.scale.y * lossyScale.y);
            // The flag bits are 1 for renderer enabled, 2 for FlipX, 4 for FlipY and 8 for
            // perpendicular. An enabled sprite flipped vertically sends 5.
            shot.frame.flags = (byte)((body.renderer.enabled ? 1 : 0) | (body.FlipX ? 2 : 0) | (body.FlipY ? 4 : 0) | (body.IsPerpendicular ? 8 : 0));
            shot.height = body.HeightOffGround; shot.color = body.color;
        }
        private byte[] BuildPlayerShotPacket(List<PlayerShot> shots, int start, int count, uint sourceMillis, bool acceptsShell = true, byte[] packet = null)
        {
            // Writing start > Count - count rather than start + count > Count keeps the bounds
            // test from overflowing. An empty or out-of-range slice returns null.
            if (shots == null || start < 0 || count <= 0 || start > shots.Count - count) return null;
            // Message type 119 is 0x77 with 52-byte frames. Frame i starts at 24 + i * 52, so the
            // third frame starts at 128.
            packet = BuildPlayerShotHeader(119, count, 52, sourceMillis, packet);
            if (packet == null) return null;
            bool legacy = AllocA1Pilot.Legacy(16);
            for (int i = 0; i < count; i++)
            {
                PlayerShot shot = shots[start + i];
                // A null shot, or one whose lease is no longer the current local owner, abandons
                // the whole packet rather than sending part of it.
                if (shot == null || !ReferenceEquals(shot.ownerLease, localPlayerShotOwner)) return null;
                NetworkProjectile frame = shot.frame;
                int o = 24 + i * 52;
                if (legacy)
                {
                    // The legacy branch writes the same offsets with BitConverter, which uses this
                    // machine's byte order. The receiver reads them back with BitConverter.
                    Array.Copy(BitConverter.GetBytes(frame.id), 0, packet, o, 4);
                    Array.Copy(BitConverter.GetBytes(frame.template), 0, packet, o + 4, 2);
                    packet[o + 6] = frame.module; packet[o + 7] = frame.variant; packet[o + 8] = frame.kind; packet[o + 9] = frame.flags;
                    Array.Copy(BitConverter.GetBytes(frame.spriteId), 0, packet, o + 10, 2);
                    // Nine floats fill bytes 12 to 47, in this order: position x, y, z, velocity
                    // x, y, angle, scale x, y and height.
                    float[] fields = { frame.position.x, frame.position.y, frame.position.z, frame.velocity.x, frame.velocity.y, frame.angle,
                        frame.scale.x, frame.scale.y, shot.height };
                    for (int v = 0; v < fields.Length; v++) Array.Copy(BitConverter.GetBytes(fields[v]), 0, packet, o + 12 + v * 4, 4);
                }
                else
                {
                    ProjectileWire.WriteUInt32(packet, o, frame.id);
                    ProjectileWire.WriteUInt16(packet, o + 4, frame.template);
                    packet[o + 6] = frame.module; packet[o + 7] = frame.variant; packet[o + 8] = frame.kind; packet[o + 9] = frame.flags;
                    ProjectileWire.WriteUInt16(packet, o + 10, frame.spriteId);
                    ProjectileWire.WriteSingle(packet, o + 12, frame.position.x);
                    ProjectileWire.WriteSingle(packet, o + 16, frame.position.y);
                    ProjectileWire.WriteSingle(packet, o + 20, frame.position.z);
                    ProjectileWire.WriteSingle(packet, o + 24, frame.velocity.x);
                    ProjectileWire.WriteSingle(packet, o + 28, frame.velocity.y);
                    ProjectileWire.WriteSingle(packet, o + 32, frame.angle);
                    ProjectileWire.WriteSingle(packet, o + 36, frame.scale.x);
                    ProjectileWire.WriteSingle(packet, o + 40, frame.scale.y);
                    ProjectileWire.WriteSingle(packet, o + 44, shot.height);
                }
                if (acceptsShell && shot.shell)
                {
                    // When the receiver accepts shells, a shell's kind byte is sent as 3. A charge
                    // shot marks itself with flag 32 so that ArtKind on the receiver can recover
                    // the real kind.
                    packet[o + 8] = 3;
                    if (frame.kind == 2) packet[o + 9] |= 32;
                }
                // Bytes 48 to 51 carry the RGBA tint, which completes the 52-byte frame.
                packet[o + 48] = shot.color.r; packet[o + 49] = shot.color.g; packet[o + 50] = shot.color.b; packet[o + 51] = shot.color.a;
            }
            return packet;
        }
        private void SendPlayerShots(List<PlayerShot> shots, int start, int count)
        {
            if (shots == null || start < 0 || count <= 0 || start > shots.Count - count) return;
            // No packet is built here. The only effect is resetting playerShotTimer to 0 for each
            // shot whose production is still current.
            for (int index = start; index < start + count; index++)
            {
                PlayerShot shot = shots[index];
                if (!LocalPlayerShotProductionCurrent(shot, playerShotProductionContext)) continue;
                playerShotTimer = 0f;
            }
        }
        private void ShotDropLog(string channel, string message)
        {
            // At most one line per second of unscaled time is logged. Calls in between only
            // increase the suppressed count, which the next printed line reports and then clears.
            if (Time.unscaledTime - shotDropLogAt < 1f) { shotDropLogSuppressed++; return; }
            shotDropLogAt = Time.unscaledTime;
            LogBoth("[shots-drop] " + channel + ": " + message + (shotDropLogSuppressed > 0L ? " (+" + shotDropLogSuppressed + " suppressed)" : ""));
            shotDropLogSuppressed = 0L;
        }
        private void ShotMakeLog(bool sending, NetworkProjectile frame)
        {
            if (!verboseLogs && !PlayerShotModel.Diag && !PlayerShotModel.Trace) return;
            // There are two limits: no more than 60 lines in a 60-second window, and at least one
            // second between two send lines or between two receive lines. The suppressed count is
            // shared by both directions.
            if (Time.unscaledTime - shotMakeLogWindowAt > 60f) { shotMakeLogWindowAt = Time.unscaledTime; shotMakeLogsInWindow = 0; }
            if (shotMakeLogsInWindow >= 60 || Time.unscaledTime - (sending ? shotMakeSendLogAt : shotMakeRecvLogAt) < 1f)
            { shotMakeLogSuppressed++; return; }
            if (sending) shotMakeSendLogAt = Time.unscaledTime; else shotMakeRecvLogAt = Time.unscaledTime;
            shotMakeLogsInWindow++;
            LogBoth((sending ? "[shots-make] send: " : "[shots-make] recv: slot=" + frame.owner + " ") + "id=" + frame.id + " tmpl=" + frame.template + " kind=" + frame.kind + " mv=" + frame.module + ":" + frame.variant + " flags=" + frame.flags + " pos=" + frame.position.x.ToString("F1") + "," + frame.position.y.ToString("F1") + (shotMakeLogSuppressed > 0L ? " (+" + shotMakeLogSuppressed + " suppressed)" : ""));
            shotMakeLogSuppressed = 0L;
        }

        private bool ValidatePlayerShotFrames(byte[] packet, int slot)
        {
            // Byte 6 holds the frame count. Every frame is checked before any is applied, so one
            // bad frame drops the whole packet.
            for (int i = 0; i < packet[6]; i++)
            {
                int o = 24 + i * 52;
                // All nine floats must be finite, which covers position, velocity, angle, scale
                // and height.
                for (int v = 0; v < 9; v++) if (!IsFinite(BitConverter.ToSingle(packet, o + 12 + v * 4))) return false;
                uint fid = BitConverter.ToUInt32(packet, o);
                // The duplicate test compares each id only with earlier frames in the same packet.
                // Ids already held in teammateShots are handled by the sequence test in
                // HandlePlayerShots.
                bool duplicateId = false; for (int j = 0; j < i; j++) if (BitConverter.ToUInt32(packet, 24 + j * 52) == fid) { duplicateId = true; break; }
                byte kind = packet[o + 8], flags = packet[o + 9];
                Vector3 position = new Vector3(BitConverter.ToSingle(packet, o + 12), BitConverter.ToSingle(packet, o + 16), BitConverter.ToSingle(packet, o + 20));
                Vector2 velocity = new Vector2(BitConverter.ToSingle(packet, o + 24), BitConverter.ToSingle(packet, o + 28));
                Vector2 scale = new Vector2(BitConverter.ToSingle(packet, o + 36), BitConverter.ToSingle(packet, o + 40));
                float height = BitConverter.ToSingle(packet, o + 44);
                ushort template = BitConverter.ToUInt16(packet, o + 4);
                // A trap frame is kind 3 with the TrapOwnerFamily template. It must carry module
                // and variant 0 and may not use flag 32, which only non-trap shells may set.
                bool trapProjectile = kind == 3 && template == TrapOwnerFamily;
                int allowedFlags = 0x01 | 0x02 | 0x04 | 0x08 | 0x10;
                if (kind == 3 && !trapProjectile) allowedFlags |= 32;
                // Also rejected: a non-trap frame whose template maps to no gun, position or
                // velocity above magnitude 1e5 (square 1e10), scale above 100 on either axis, and
                // height above 1000.
                if (fid == 0 || duplicateId || kind < 1 || kind > 3 || (flags & ~allowedFlags) != 0 ||
                    (trapProjectile ? packet[o + 6] != 0 || packet[o + 7] != 0 : FromWireGunId(template) == TrapOwnerFamily) ||
                    position.sqrMagnitude > 1e10f || velocity.sqrMagnitude > 1e10f ||
                    Mathf.Abs(scale.x) > 100f || Mathf.Abs(scale.y) > 100f || Mathf.Abs(height) > 1000f)
                {
                    shotFrameRejected++;
                    ShotDropLog("frame-rejected", "0x77 frame rejected by the sanity check (slot=" + slot + " kind=" + kind + " flags=" + flags + " scale=" + scale.x + "," + scale.y + " height=" + height + "): the whole packet is dropped, rejected=" + shotFrameRejected);
                    return false;
                }
            }
            return true;
        }
        private static void ReadPlayerShotFrame(byte[] packet, int o, PlayerShot shot, uint sequence, int slot, float receivedAt, uint sourceMillis, float mappedTime)
        {
            NetworkProjectile f = shot.frame;
            f.id = BitConverter.ToUInt32(packet, o);
            f.template = BitConverter.ToUInt16(packet, o + 4);
            f.module = packet[o + 6]; f.variant = packet[o + 7];
            shot.shell = packet[o + 8] == 3;
            f.kind = CompatShotShell.ArtKind(packet[o + 8], f.template, packet[o + 9]);
            f.flags = (byte)(packet[o + 9] & ~32);
            f.spriteId = BitConverter.ToUInt16(packet, o + 10);
            f.position = new Vector3(BitConverter.ToSingle(packet, o + 12), BitConverter.ToSingle(packet, o + 16), BitConverter.ToSingle(packet, o + 20));
            f.velocity = new Vector2(BitConverter.ToSingle(packet, o + 24), BitConverter.ToSingle(packet, o + 28));
            f.angle = BitConverter.ToSingle(packet, o + 32);
            f.scale = new Vector2(BitConverter.ToSingle(packet, o + 36), BitConverter.ToSingle(packet, o + 40));
            shot.height = BitConverter.ToSingle(packet, o + 44);
            shot.color = new Color32(packet[o + 48], packet[o + 49], packet[o + 50], packet[o + 51]);
            f.sequence = sequence; f.lastPacket = receivedAt; f.owner = slot; f.silence = 0f; f.sourceMillis = sourceMillis;
            shot.motion.Add(f.position.x, f.position.y, f.position.z, mappedTime, sequence, f.velocity.x, f.velocity.y);
        }
        private bool HandlePlayerShots(byte[] packet)
        {
            // The header must be complete before any byte is read. The slot sits at byte 5, the
            // sequence at byte 8 and the source time at byte 20.
            if (!IsCompletePlayerShotPacket(packet, false, 0, -1)) { shotHeaderRejected++; return false; }
            int slot = packet[5]; uint sequence = BitConverter.ToUInt32(packet, 8);
            // Accepts slots 0 to 3 except this process's own: mySlot on a client, 0 on the host.
            // Sequence 0 is never valid.
            if (slot < 0 || slot > 3 || slot == (IsClient ? mySlot : 0) || sequence == 0) { shotHeaderRejected++; return false; }
            if (!ValidatePlayerShotFrames(packet, slot)) return false;
            PlayerShotOwnerLease holder;
            if (!TryPlayerShotOwner(packet, out holder)) { shotHeaderRejected++; return false; }
            float arrivalClock = SampleArrivalTime();
            uint sourceMillis = BitConverter.ToUInt32(packet, 20);
            float mappedTime = arrivalClock;
            // Outside legacy mode, the sender's clock is mapped onto local time per slot. An
            // observation the offset rejects drops the packet, and Classify only updates counters.
            if (!SourceClock.Legacy)
            {
                if (!playerShotSourceOffset[slot].Observe(sourceMillis, arrivalClock, sequence)) { sourceClockAnomalies++; return false; }
                byte state = playerShotSourceOffset[slot].Classify(sourceMillis, arrivalClock);
                if (state == 1) sourceClockNetGaps++;
                else if (state == 2) sourceClockSourceStalls++;
                mappedTime = playerShotSourceOffset[slot].Map(sourceMillis);
            }
            playerShotSnapshotsReceived++;
            for (int i = 0; i < packet[6]; i++)
            {
                // The lease is checked again for every frame. If it stops being current partway,
                // the frames already applied stay and the method returns false.
                if (!PlayerShotOwnerCurrent(holder)) return false;
                int o = 24 + i * 52;
                uint id = BitConverter.ToUInt32(packet, o);
                ulong key = PlayerShotKey(slot, id);
                // Ids already announced as ended are ignored, so a late frame cannot bring back a
                // finished shot. Each ignored id is logged once, for up to 20 ids.
                if (endedTeammateShots.Contains(key))
                {
                    shotEndedLatchDrops++;
                    if (loggedEndedLatchIds.Count < 20 && loggedEndedLatchIds.Add(id))
                        ShotDropLog("ended-latch", "0x77 frame ignored: slot=" + slot + " id=" + id + " was already announced as ended (latch=" + shotEndedLatchDrops + ")");
                    continue;
                }
                PlayerShot shot;
                bool exists = teammateShots.TryGetValue(key, out shot);
                if (exists)
                {
                    // The signed difference handles sequence wraparound. For example, old
                    // 4294967295 and new 2 give +3, which is newer, while equal or older sequences
                    // are dropped.
                    if (unchecked((int)(sequence - shot.frame.sequence)) <= 0) { shotStaleSequenceDrops++; continue; }
                    ushort framedTemplate = BitConverter.ToUInt16(packet, o + 4);
                    byte framedKind = packet[o + 8];
                    // An existing shot's template, shell flag, kind, module and variant must not
                    // change. A frame that changes any of them is dropped instead of applied.
                    if (shot.frame.template != framedTemplate ||
                        shot.shell != (framedKind == 3) ||
                        shot.frame.kind != CompatShotShell.ArtKind(framedKind, framedTemplate, packet[o + 9]) ||
                        shot.frame.module != packet[o + 6] || shot.frame.variant != packet[o + 7])
                    { shotDescriptionDrops++; continue; }
                }
                else if (teammateShots.Count >= 1024)
                {
                    // New shots beyond 1024 tracked teammate shots are dropped, while updates to
                    // existing shots still apply.
                    shotCapacityDrops++;
                    ShotDropLog("capacity", "0x77 frame dropped: the teammate ghost table is full (1024), slot=" + slot + " id=" + id + " capacity=" + shotCapacityDrops);
                    continue;
                }
                if (!exists) shot = AcquireTeammateShot(holder, playerShotSourceOffset[slot].Recalibrations);
                if (!SourceClock.Legacy)
                {
                    // A new shot's clock starts from the presentation time. When the slot's offset
                    // is recalibrated, the motion history is cleared and the clock is aligned
                    // 0.055 seconds behind now.
                    bool freshClock = !shot.clock.Seeded;
                    if (freshClock) shot.clock.Seed(SourceClock.InitialDisplayTime(replicaPresentationTime, UnityEngine.Time.unscaledTime));
                    if (shot.frame.clockCalibration != playerShotSourceOffset[slot].Recalibrations)
                    { shot.frame.clockCalibration = playerShotSourceOffset[slot].Recalibrations; shot.motion = default(ProjectileMotionHistory); shot.clock.Align(UnityEngine.Time.unscaledTime - 0.055f); }
                    // Only shots that already have a clock are checked for samples mapped too far
                    // ahead of their display time. Those samples are skipped without being
                    // applied.
                    if (!freshClock && SourceClock.IsFutureSampleAnomaly(mappedTime, shot.clock.DisplayTime, arrivalClock))
                    { shot.clock.Anomaly(); sourceClockAnomalies++; continue; }
                }
                ReadPlayerShotFrame(packet, o, shot, sequence, slot, arrivalClock, sourceMillis, mappedTime);
                UpdateTeammateShotModel(shot, exists, mappedTime);
                // The shot is stored after decoding and model update, so a skipped frame never
                // leaves a new entry behind.
                teammateShots[key] = shot;
                if (!exists)
                {
                    ShotMakeLog(false, shot.frame);
                    shot.firstSeen = Time.unscaledTime;
                    // Only non-shell shots are noted as authoritative and spawn a fire casing,
                    // once each, on first sight.
                    if (!shot.shell) { NoteTeammateAuthoritativeShot(slot, shot); SpawnRemoteFireCasing(shot); }
                }
            }
            return PlayerShotOwnerCurrent(holder);
        }
    }
}
