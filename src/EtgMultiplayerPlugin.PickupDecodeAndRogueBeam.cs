/*
 * Serializes equipment pickup state to a compact binary record and reads it back with strict range
 * and layout checks, then applies the decoded values to live guns, items and consumables. On the
 * client, a per-tick routine runs the pilot past scene. It keeps the ship inside the camera
 * viewport through a movement restrictor and damages the player when a firing rogue beam mesh
 * overlaps the hitbox. A pure 2D geometry layer does that overlap test in mesh-local space. The
 * file also rotates ghost ships from quantized aim angles, and rewrites the armor-loss debris call
 * so the drop is also sent over the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BepInEx.Bootstrap;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Written into a frame's Text by StampRogueBeamDamageFlag when a "rogue-beam/" renderer's
        /// beam is firing and can hit players.
        /// </summary>
        private const string RogueBeamFiringTag = "rogue-beam-firing";

        /// <summary>
        /// TickClientPilotPastPlay removes the movement restrictor and skips beam damage while this
        /// is false.
        /// </summary>
        private bool pastSceneIsPilot;
        /// <summary>
        /// ApplyPickupState uses this for a PassiveItem and ActivePickedThisRun for any other
        /// non-gun pickup, writing the picked-this-run flag by reflection.
        /// </summary>
        private static readonly FieldInfo PassivePickedThisRun;
        private static readonly FieldInfo ActivePickedThisRun;
        /// <summary>
        /// True only while ApplyPickupState is inside MidGameDeserialize;
        /// SharedPassiveDeserializePrefix reads it.
        /// </summary>
        private bool applyingPickupState;
        /// <summary>
        /// The rigidbody that currently has ClientPilotCameraBoundsRestrictor attached, or null
        /// when none is attached.
        /// </summary>
        private SpeculativeRigidbody clientPilotBoundsBody;
        /// <summary>
        /// Pixel-space viewport corners, refreshed on every controlled tick before the restrictor
        /// can run.
        /// </summary>
        private IntVector2 clientPilotBoundsLowerLeft;
        private IntVector2 clientPilotBoundsUpperRight;
        /// <summary>
        /// Per-sender counter stamped on armor drop events; it skips 0 when it wraps.
        /// </summary>
        private uint playerArmorDropSequence;

        /// <summary>
        /// The fixed header is 29 bytes: a ushort id, kind, flags, four ints and two floats, plus
        /// the merged-gun count byte. Each merged gun adds a ushort, then a ushort extra count
        /// follows. An id comes from recoveryId if it is given, otherwise it is raw when ground is
        /// null, otherwise it is mapped through ground. With a ground map, invalid input returns
        /// null. Without one, it throws.
        /// </summary>
        private static byte[] EncodePickupStateCore(PickupState state,
            CompatPickupWireMap ground, Func<int, byte, int> recoveryId = null,
            int metronomeGun = -1) {
            // The stream wraps this fixed array and cannot grow, so the computed size must match
            // every byte the writer emits.
            int size = PickupStateEncodedSize(state);
            int wireId = recoveryId != null ? recoveryId(state.pickupId, state.kind) :
                ground == null ? state.pickupId :
                ground.ToWirePickupId(state.pickupId, false);
            // The uint cast also rejects negative ids; for example, -1 becomes 4294967295. Merged
            // guns are allowed only on kind 1, and at most 16 of them.
            if ((uint)wireId > 65535u || state.mergedGunIds.Count > 16 ||
                (state.kind != 1 && state.mergedGunIds.Count != 0)) {
                if (ground != null) return null;
                throw new InvalidDataException("Invalid equipment state.");
            }
            // With a ground map, TryMetronomeGun overwrites the caller's metronomeGun; without
            // one, the argument is used as given.
            Type metronomeType;
            if (ground != null &&
                !TryMetronomeGun(state, out metronomeGun, out metronomeType, ground)) {
                return null;
            }
            // extended records whether any id written in this record is 824 or higher; merged guns
            // are OR-ed in below.
            bool extended = wireId >= 824 || metronomeGun >= 824;
            byte[] buffer = new byte[size];
            using (MemoryStream stream = new MemoryStream(buffer))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
                writer.Write((ushort)wireId);
                writer.Write(state.kind);
                writer.Write(state.flags);
                writer.Write(state.ammo);
                writer.Write(state.clip);
                writer.Write(state.timeCooldown);
                writer.Write(state.damageCooldown);
                writer.Write(state.roomCooldown);
                writer.Write(state.uses);
                writer.Write((byte)state.mergedGunIds.Count);
                for (int i = 0; i < state.mergedGunIds.Count; i++) {
                    int gunId = state.mergedGunIds[i];
                    if (recoveryId != null) {
                        gunId = recoveryId(gunId, (byte)1);
                    } else if (ground != null) {
                        gunId = ground.ToWirePickupId(gunId, true);
                    }
                    if ((uint)gunId > 65535u) {
                        if (ground != null) return null;
                        throw new InvalidDataException("Invalid equipment state.");
                    }
                    extended |= gunId >= 824;
                    writer.Write((ushort)gunId);
                }
                writer.Write((ushort)state.extra.Count);
                for (int i = 0; i < state.extra.Count; i++) {
                    object value = state.extra[i];
                    if (value is int) {
                        writer.Write((byte)1);
                        // When a metronome gun id is known, it replaces the first int extra only;
                        // later int extras are written unchanged.
                        writer.Write(i == 0 && metronomeGun >= 0 ? metronomeGun : (int)value);
                    } else if (value is float) {
                        writer.Write((byte)2);
                        writer.Write((float)value);
                    } else if (value is bool) {
                        writer.Write((byte)3);
                        writer.Write((bool)value);
                    } else if (value is string) {
                        byte[] text = Encoding.UTF8.GetBytes((string)value);
                        writer.Write((byte)4);
                        // The string is written as a ushort byte count followed by raw UTF-8
                        // bytes.
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                    } else {
                        // Tag 5 covers null and any unsupported type; the decoder reads it back as
                        // null.
                        writer.Write((byte)5);
                    }
                }
                // Byte 3 is the flags byte, after the 2-byte id and the kind byte, and it is
                // patched in place. 0x80 marks extended ids and 0x40 marks an extended metronome
                // gun. The ground-mode decoder masks both bits off again.
                if (ground != null && extended) {
                    buffer[3] |= 0x80;
                    if (metronomeGun >= 824) buffer[3] |= 0x40;
                }
                return buffer;
            }
        }

        /// <summary>
        /// No map and no recovery, so the flags byte comes back exactly as read.
        /// </summary>
        private static PickupState DecodePickupState(byte[] packet, int offset, int length) {
            return DecodePickupStateCore(packet, offset, length, null, false);
        }

        /// <summary>
        /// Returns null instead of throwing for bad input. Short reads surface as
        /// EndOfStreamException, an IOException. Invalid UTF-8 surfaces as
        /// DecoderFallbackException, an ArgumentException. Both are caught at the end.
        /// </summary>
        private static PickupState DecodePickupStateCore(byte[] packet, int offset,
            int length, CompatPickupWireMap ground, bool recovery = false) {
            // 31 is the smallest record: 29 header bytes plus the extra count, with no merged guns
            // and no extras. Writing the check as offset > packet.Length - length avoids
            // overflowing offset + length.
            if (length < 31 || length > MaxPickupStateBytes || offset < 0 ||
                offset > packet.Length - length) {
                return null;
            }
            try {
                using (MemoryStream stream = new MemoryStream(packet, offset, length, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                    PickupState state = new PickupState();
                    state.pickupId = reader.ReadUInt16();
                    // The extended check uses the raw wire id, before the ground map translates
                    // it.
                    bool extended = state.pickupId >= 824;
                    if (ground != null) {
                        state.pickupId = ground.FromWirePickupId(state.pickupId, false);
                        if (state.pickupId < 0) return null;
                    }
                    state.kind = reader.ReadByte();
                    byte rawFlags = reader.ReadByte();
                    bool metronomeFlag = (rawFlags & 0x40) != 0;
                    bool extendedFlag = (rawFlags & 0x80) != 0;
                    // Ground mode clears both marker bits, recovery clears only 0x40, and plain
                    // decoding keeps all bits. The 0xE0 check below then allows only bits 0 to 4
                    // to remain set.
                    state.flags = ground != null ? (byte)(rawFlags & 0x3F) :
                        recovery ? (byte)(rawFlags & 0xBF) : rawFlags;
                    state.ammo = reader.ReadInt32();
                    state.clip = reader.ReadInt32();
                    state.timeCooldown = reader.ReadSingle();
                    state.damageCooldown = reader.ReadSingle();
                    state.roomCooldown = reader.ReadInt32();
                    state.uses = reader.ReadInt32();
                    int mergedCount = reader.ReadByte();
                    // Same rule as the encoder: no more than 16 merged guns, and only on kind 1.
                    if (mergedCount > 16 || (state.kind != 1 && mergedCount > 0)) {
                        return null;
                    }
                    for (int i = 0; i < mergedCount; i++) {
                        int gunId = reader.ReadUInt16();
                        extended |= gunId >= 824;
                        if (ground != null) {
                            gunId = ground.FromWirePickupId(gunId, true);
                            if (gunId < 0) return null;
                        }
                        state.mergedGunIds.Add(gunId);
                    }
                    int extraCount = reader.ReadUInt16();
                    Type metronomeType = null;
                    if (ground != null) {
                        // In ground mode, the 0x80 bit must equal "some id is 824 or higher, or
                        // the metronome bit is set". A set metronome bit also requires
                        // TryMetronomeLayout to report a metronome type.
                        if (extendedFlag != (extended || metronomeFlag) ||
                            !TryMetronomeLayout(state, extraCount, out metronomeType) ||
                            (metronomeFlag && metronomeType == null)) {
                            return null;
                        }
                    }
                    bool metronomeLayout = metronomeType != null;
                    // Kinds 1 to 4 are the only accepted kinds, and every count and cooldown must
                    // be non-negative and within its cap. The damage cooldown cap is ten times the
                    // time cooldown cap. Floats must be finite.
                    if (state.kind < 1 || state.kind > 4 || (state.flags & 0xE0) != 0 ||
                        state.ammo < 0 || state.ammo > 1000000 ||
                        state.clip < 0 || state.clip > 1000000 ||
                        !IsFinite(state.timeCooldown) || state.timeCooldown < 0f ||
                        state.timeCooldown > 1e+06f ||
                        !IsFinite(state.damageCooldown) || state.damageCooldown < 0f ||
                        state.damageCooldown > 1e+07f ||
                        state.roomCooldown < 0 || state.roomCooldown > 1000000 ||
                        state.uses < 0 || state.uses > 1000000 || extraCount > 64) {
                        return null;
                    }
                    for (int i = 0; i < extraCount; i++) {
                        byte tag = reader.ReadByte();
                        // In the metronome layout, every extra must be an int.
                        if (metronomeLayout && tag != 1) return null;
                        if (tag == 1) {
                            int value = reader.ReadInt32();
                            if (metronomeLayout && i == 0) {
                                // The first int must be 824 or higher exactly when the metronome
                                // bit is set. ground is non-null here, because metronomeType is
                                // set only in ground mode.
                                if (metronomeFlag != (value >= 824)) return null;
                                value = ground.FromWirePickupId(value, true);
                                if (value < 0) return null;
                            }
                            state.extra.Add(value);
                        } else if (tag == 2) {
                            float value = reader.ReadSingle();
                            if (!IsFinite(value)) return null;
                            state.extra.Add(value);
                        } else if (tag == 3) {
                            byte value = reader.ReadByte();
                            if (value > 1) return null;
                            state.extra.Add(value != 0);
                        } else if (tag == 4) {
                            int textLength = reader.ReadUInt16();
                            // Text is capped at 512 bytes and must fit in the bytes still left in
                            // the record.
                            if (textLength > 512 ||
                                textLength > stream.Length - stream.Position) {
                                return null;
                            }
                            // This decoder throws on invalid bytes, and the ArgumentException
                            // handler turns that into null.
                            state.extra.Add(new UTF8Encoding(false, true)
                                .GetString(reader.ReadBytes(textLength)));
                        } else if (tag == 5) {
                            state.extra.Add(null);
                        } else {
                            return null;
                        }
                    }
                    // A jail key record must be kind 4 with exactly one int extra in the range 1
                    // to TrapOwnerFamily.
                    if (state.pickupId == NpcJailKeyId) {
                        if (state.kind != 4 || state.extra.Count != 1 ||
                            !(state.extra[0] is int) || (int)state.extra[0] <= 0 ||
                            (int)state.extra[0] > TrapOwnerFamily) {
                            return null;
                        }
                    }
                    // Trailing bytes after the last extra make the whole record invalid.
                    return stream.Position == stream.Length ? state : null;
                }
            } catch (IOException) {
                return null;
            } catch (ArgumentException) {
                return null;
            }
        }

        /// <summary>
        /// When the gun already carries merged ids, the list is compared in order and the local
        /// volley is always kept; a mismatch is only logged. Otherwise each id is duct-taped onto
        /// the gun in list order, and ids the database does not resolve to a Gun are skipped.
        /// </summary>
        private static void ReconstructMergedVolley(Gun gun, PickupState state) {
            if (state.mergedGunIds.Count == 0) return;
            if (gun.DuctTapeMergedGunIDs != null && gun.DuctTapeMergedGunIDs.Count > 0) {
                bool same = gun.DuctTapeMergedGunIDs.Count == state.mergedGunIds.Count;
                if (same) {
                    for (int i = 0; i < state.mergedGunIds.Count; i++) {
                        if (gun.DuctTapeMergedGunIDs[i] != state.mergedGunIds[i]) {
                            same = false;
                        }
                    }
                }
                if (!same) {
                    Instance.LogBoth("Merged gun state conflicts with the recipient; keeping the local volley.");
                }
                return;
            }
            foreach (int gunId in state.mergedGunIds) {
                Gun merged = PickupObjectDatabase.GetById(gunId) as Gun;
                if (merged != null) {
                    DuctTapeItem.DuctTapeGuns(merged, gun);
                }
            }
        }

        private void ApplyPickupState(PickupObject pickup, PickupState state,
            bool inventory, bool acquired = false) {
            // Kind 4 consumables reuse the generic fields. ammo is the currency value, clip the
            // key bullets, and timeCooldown and roomCooldown the heal and armor amounts. uses is
            // the ammo mode, applied only when it is 2 or less.
            if (state.kind == 4) {
                CurrencyPickup currency = pickup as CurrencyPickup;
                KeyBulletPickup key = pickup as KeyBulletPickup;
                HealthPickup health = pickup as HealthPickup;
                AmmoPickup ammo = pickup as AmmoPickup;
                if (currency != null) currency.currencyValue = state.ammo;
                if (key != null) key.numberKeyBullets = state.clip;
                if (health != null) {
                    health.healAmount = state.timeCooldown;
                    health.armorAmount = state.roomCooldown;
                }
                if (ammo != null && state.uses <= 2) {
                    ammo.mode = (AmmoPickup.AmmoPickupMode)state.uses;
                }
                return;
            }
            // Flag bits: 1 picked up, 2 stat processed, 4 stat mods processed, 8 ever acquired, 16
            // minus-one gun. An acquire keeps the local stat-processed value.
            if (!acquired) {
                pickup.HasBeenStatProcessed = (state.flags & 2) != 0;
            }
            pickup.HasProcessedStatMods = (state.flags & 4) != 0;
            Gun gun = pickup as Gun;
            if (gun != null) {
                ReconstructMergedVolley(gun, state);
                // Being in an inventory forces both picked-up flags on, whatever the record says.
                gun.HasBeenPickedUp = inventory || (state.flags & 1) != 0;
                gun.HasEverBeenAcquiredByPlayer = inventory || (state.flags & 8) != 0;
                gun.IsMinusOneGun = (state.flags & 16) != 0;
                if (gun.IsMinusOneGun) {
                    gun.CanBeDropped = false;
                    gun.CanBeSold = false;
                }
                // On an acquire without bit 1, the gun keeps its local ammo and clip.
                if (!acquired || (state.flags & 1) != 0) {
                    gun.ammo = state.ammo;
                    if (inventory) {
                        // The clip is clamped to capacity; for example, a record clip of 12 with
                        // capacity 8 gives 8.
                        gun.ClipShotsRemaining = Math.Min(state.clip, gun.ClipCapacity);
                    }
                }
            } else {
                FieldInfo pickedField = pickup is PassiveItem
                    ? PassivePickedThisRun : ActivePickedThisRun;
                pickedField.SetValue(pickup, inventory || (state.flags & 1) != 0);
                PlayerItem item = pickup as PlayerItem;
                if (item != null) {
                    item.CurrentTimeCooldown = state.timeCooldown;
                    item.CurrentDamageCooldown = state.damageCooldown;
                    item.CurrentRoomCooldown = state.roomCooldown;
                    item.numberOfUses = state.uses;
                }
            }
            // Extras are applied to ground pickups, and also to a MetronomeItem in an inventory.
            // The previous flag value is restored in finally, so a nested call leaves the outer
            // state intact. The list copy keeps MidGameDeserialize from changing state.extra.
            if (!inventory || pickup is MetronomeItem) {
                bool wasApplying = applyingPickupState;
                applyingPickupState = true;
                try {
                    pickup.MidGameDeserialize(new List<object>(state.extra));
                } finally {
                    applyingPickupState = wasApplying;
                }
            }
            if (inventory) {
                ChestTeleporterItem teleporter = pickup as ChestTeleporterItem;
                // Chest-carry takeover happens only when a teleporter has just been acquired into
                // an inventory.
                if (acquired && teleporter != null) {
                    TakeOverChestCarry(teleporter);
                }
            }
        }

        /// <summary>
        /// As a Harmony bool prefix, false skips the original method. Passive deserialization is
        /// therefore suppressed only while ApplyPickupState is feeding extras.
        /// </summary>
        public static bool SharedPassiveDeserializePrefix() {
            return Instance == null || !Instance.applyingPickupState;
        }

        /// <summary>
        /// Only identities starting with "rogue-beam/" are considered, and the frame is tagged only
        /// while the beam is firing with HitsPlayers set.
        /// </summary>
        private static void StampRogueBeamDamageFlag(Renderer renderer, string identity,
            PastSceneWire.Frame frame) {
            if (renderer == null || frame == null || identity == null ||
                !identity.StartsWith("rogue-beam/", StringComparison.Ordinal)) {
                return;
            }
            BasicBeamController beam = renderer.GetComponent<BasicBeamController>();
            if (beam != null && beam.State == BasicBeamController.BeamState.Firing &&
                beam.HitsPlayers) {
                frame.Text = RogueBeamFiringTag;
            }
        }

        /// <summary>
        /// Any failed precondition detaches the restrictor. The restrictor is re-attached when the
        /// player's rigidbody changes, with the old one detached first so a body never holds two
        /// subscriptions. Beam damage runs only while reconnectWait.Slot is 0.
        /// </summary>
        private void TickClientPilotPastPlay() {
            if (!sessionStarted || !IsClient || !pastSceneActive || !pastSceneIsPilot ||
                !GameManager.HasInstance) {
                ClearClientPilotPastPlay();
                return;
            }
            var gm = GameManager.Instance;
            PlayerController player = gm.PrimaryPlayer;
            CameraController camera = gm.MainCameraController;
            bool controlled = !gm.IsLoadingLevel && !pastSceneLocked && camera != null &&
                camera.ManualControl && player is PlayerSpaceshipController &&
                player.specRigidbody != null && player.healthHaver != null &&
                player.healthHaver.IsAlive && !IsNetworkGhost(player);
            if (!controlled) {
                ClearClientPilotPastPlay();
                return;
            }

            // Viewport (0,0) and (1,1) are the camera's bottom-left and top-right corners,
            // converted to physics pixels.
            clientPilotBoundsLowerLeft = PhysicsEngine.UnitToPixel(
                BraveUtility.ViewportToWorldpoint(new Vector2(0f, 0f), ViewportType.Camera));
            clientPilotBoundsUpperRight = PhysicsEngine.UnitToPixel(
                BraveUtility.ViewportToWorldpoint(new Vector2(1f, 1f), ViewportType.Camera));
            if (clientPilotBoundsBody != player.specRigidbody) {
                ClearClientPilotPastPlay();
                clientPilotBoundsBody = player.specRigidbody;
                clientPilotBoundsBody.MovementRestrictor +=
                    ClientPilotCameraBoundsRestrictor;
            }
            if (reconnectWait.Slot == 0) TickClientRogueBeamDamage(player);
        }
        private void ClearClientPilotPastPlay() {
            if (clientPilotBoundsBody == null) return;
            clientPilotBoundsBody.MovementRestrictor -=
                ClientPilotCameraBoundsRestrictor;
            clientPilotBoundsBody = null;
        }
        /// <summary>
        /// A move is rejected only if the collider is already past an edge and the offset moves
        /// further outward, so a ship outside the bounds can still move back in. For example, with
        /// LowerLeft.x at 10, a bound of 12 and offset x going from 5 to 4, the move is blocked.
        /// Going from 5 to 6 is allowed.
        /// </summary>
        private void ClientPilotCameraBoundsRestrictor(
            SpeculativeRigidbody specRigidbody, IntVector2 prevPixelOffset,
            IntVector2 pixelOffset, ref bool validLocation) {
            if (!validLocation || specRigidbody == null ||
                specRigidbody.PixelColliders == null ||
                specRigidbody.PixelColliders.Count == 0) {
                return;
            }
            PixelCollider main = specRigidbody.PixelColliders[0];
            // The top edge is tested with the second collider, or with the first when only one
            // collider exists.
            PixelCollider botDesk = specRigidbody.PixelColliders[
                Math.Min(1, specRigidbody.PixelColliders.Count - 1)];
            if (main.LowerLeft.x < clientPilotBoundsLowerLeft.x &&
                pixelOffset.x < prevPixelOffset.x) { validLocation = false; return; }
            if (main.UpperRight.x > clientPilotBoundsUpperRight.x &&
                pixelOffset.x > prevPixelOffset.x) { validLocation = false; return; }
            if (main.LowerLeft.y < clientPilotBoundsLowerLeft.y &&
                pixelOffset.y < prevPixelOffset.y) { validLocation = false; return; }
            if (botDesk.UpperRight.y > clientPilotBoundsUpperRight.y &&
                pixelOffset.y > prevPixelOffset.y) { validLocation = false; }
        }
        /// <summary>
        /// Uses the world corners of the hitbox and stops at the first live, visible, damaging beam
        /// view that overlaps it, so at most one hit is applied per tick.
        /// </summary>
        private void TickClientRogueBeamDamage(PlayerController player) {
            if (!CanClientBeHitByBeam(player) || player.specRigidbody == null ||
                player.specRigidbody.HitboxPixelCollider == null) {
                return;
            }
            var hb = player.specRigidbody.HitboxPixelCollider;
            Vector2 lo = hb.UnitBottomLeft, hi = hb.UnitTopRight;
            Vector2 center = (lo + hi) * 0.5f;
            Vector3 c0 = new Vector3(lo.x, lo.y, 0f), c1 = new Vector3(hi.x, lo.y, 0f);
            Vector3 c2 = new Vector3(hi.x, hi.y, 0f), c3 = new Vector3(lo.x, hi.y, 0f);
            foreach (var vis in pastSceneViews.Values) {
                if (vis == null || !vis.IsAlive() || !vis.RogueBeamDamaging ||
                    !vis.RendererEnabled ||
                    !BeamMeshOverlapsWorldBox(vis.CurrentMesh, vis.RootTransform,
                        c0, c1, c2, c3)) {
                    continue;
                }
                Transform tf = vis.RootTransform;
                Vector2 dir = center -
                    new Vector2(tf.position.x, tf.position.y);
                // If the beam root sits within 0.01 units of the hitbox center (squared length
                // below 0.0001), the hit direction falls back to straight down.
                if (dir.sqrMagnitude < 0.0001f) dir = Vector2.down;
                else dir.Normalize();
                // ApplyClientBeamDamage receives a fixed source name string and null for the last
                // argument.
                ApplyClientBeamDamage(player, hb, dir,
                    "H.M. Absolution", null);
                return;
            }
        }
        /// <summary>
        /// The world box is moved into the mesh's local space so the vertices need no transform,
        /// and z is ignored. A quick rejection against mesh.bounds runs before the per-submesh
        /// triangle test.
        /// </summary>
        private static bool BeamMeshOverlapsWorldBox(Mesh mesh, Transform tf,
            Vector3 c0w, Vector3 c1w, Vector3 c2w, Vector3 c3w) {
            if (mesh == null || tf == null) return false;
            var verts = mesh.vertices;
            if (verts == null || verts.Length < 3 || mesh.subMeshCount < 1) {
                return false;
            }
            Vector3 c0 = tf.InverseTransformPoint(c0w);
            Vector3 c1 = tf.InverseTransformPoint(c1w);
            Vector3 c2 = tf.InverseTransformPoint(c2w);
            Vector3 c3 = tf.InverseTransformPoint(c3w);
            float qMinX = Mathf.Min(Mathf.Min(c0.x, c1.x), Mathf.Min(c2.x, c3.x));
            float qMaxX = Mathf.Max(Mathf.Max(c0.x, c1.x), Mathf.Max(c2.x, c3.x));
            float qMinY = Mathf.Min(Mathf.Min(c0.y, c1.y), Mathf.Min(c2.y, c3.y));
            float qMaxY = Mathf.Max(Mathf.Max(c0.y, c1.y), Mathf.Max(c2.y, c3.y));
            Bounds mb = mesh.bounds;
            if (qMaxX < mb.min.x || qMinX > mb.max.x ||
                qMaxY < mb.min.y || qMinY > mb.max.y) {
                return false;
            }
            Vector2 q0 = new Vector2(c0.x, c0.y), q1 = new Vector2(c1.x, c1.y);
            Vector2 q2 = new Vector2(c2.x, c2.y), q3 = new Vector2(c3.x, c3.y);
            for (int s = 0; s < mesh.subMeshCount; s++) {
                int[] tris = mesh.GetTriangles(s);
                if (RogueBeamMeshOverlapsLocalQuad(verts, tris, q0, q1, q2, q3)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each triangle, an AABB rejection runs first. An overlap then counts if a quad corner
        /// or the quad center lies in the triangle, a triangle vertex lies in the quad, or an edge
        /// pair crosses. Index triples out of range are skipped, and a trailing partial triple is
        /// ignored.
        /// </summary>
        internal static bool RogueBeamMeshOverlapsLocalQuad(
            Vector3[] verts, int[] tris,
            Vector2 q0, Vector2 q1, Vector2 q2, Vector2 q3) {
            if (verts == null || tris == null || tris.Length < 3) return false;
            float qMinX = Mathf.Min(Mathf.Min(q0.x, q1.x), Mathf.Min(q2.x, q3.x));
            float qMaxX = Mathf.Max(Mathf.Max(q0.x, q1.x), Mathf.Max(q2.x, q3.x));
            float qMinY = Mathf.Min(Mathf.Min(q0.y, q1.y), Mathf.Min(q2.y, q3.y));
            float qMaxY = Mathf.Max(Mathf.Max(q0.y, q1.y), Mathf.Max(q2.y, q3.y));
            Vector2 qCenter = (q0 + q1 + q2 + q3) * 0.25f;
            for (int i = 0; i + 2 < tris.Length; i += 3) {
                int ia = tris[i], ib = tris[i + 1], ic = tris[i + 2];
                if (ia < 0 || ib < 0 || ic < 0 ||
                    ia >= verts.Length || ib >= verts.Length ||
                    ic >= verts.Length) {
                    continue;
                }
                Vector2 a = new Vector2(verts[ia].x, verts[ia].y);
                Vector2 b = new Vector2(verts[ib].x, verts[ib].y);
                Vector2 c = new Vector2(verts[ic].x, verts[ic].y);
                float tMinX = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
                float tMaxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
                float tMinY = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                float tMaxY = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                if (tMaxX < qMinX || tMinX > qMaxX ||
                    tMaxY < qMinY || tMinY > qMaxY) {
                    continue;
                }
                if (PointInTriangle2D(qCenter, a, b, c) ||
                    PointInTriangle2D(q0, a, b, c) ||
                    PointInTriangle2D(q1, a, b, c) ||
                    PointInTriangle2D(q2, a, b, c) ||
                    PointInTriangle2D(q3, a, b, c) ||
                    PointInConvexQuad2D(a, q0, q1, q2, q3) ||
                    PointInConvexQuad2D(b, q0, q1, q2, q3) ||
                    PointInConvexQuad2D(c, q0, q1, q2, q3) ||
                    TriangleEdgesOverlapQuad(a, b, c, q0, q1, q2, q3)) {
                    return true;
                }
            }
            return false;
        }
        private static bool TriangleEdgesOverlapQuad(
            Vector2 a, Vector2 b, Vector2 c,
            Vector2 q0, Vector2 q1, Vector2 q2, Vector2 q3) {
            return SegmentIntersectsQuad2D(a, b, q0, q1, q2, q3) ||
                SegmentIntersectsQuad2D(b, c, q0, q1, q2, q3) ||
                SegmentIntersectsQuad2D(c, a, q0, q1, q2, q3);
        }
        private static bool SegmentIntersectsQuad2D(
            Vector2 p0, Vector2 p1, Vector2 q0, Vector2 q1,
            Vector2 q2, Vector2 q3) {
            return SegmentsIntersect2D(p0, p1, q0, q1) ||
                SegmentsIntersect2D(p0, p1, q1, q2) ||
                SegmentsIntersect2D(p0, p1, q2, q3) ||
                SegmentsIntersect2D(p0, p1, q3, q0);
        }
        /// <summary>
        /// Twice the signed area of a, b, c; it is positive when c lies to the left of the line
        /// from a to b.
        /// </summary>
        private static float Cross2D(Vector2 a, Vector2 b, Vector2 c) {
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }
        /// <summary>
        /// The point counts as inside or on an edge unless the signs disagree beyond a 1e-5
        /// tolerance, so either winding order works.
        /// </summary>
        private static bool PointInTriangle2D(
            Vector2 p, Vector2 a, Vector2 b, Vector2 c) {
            float d1 = Cross2D(a, b, p), d2 = Cross2D(b, c, p),
                d3 = Cross2D(c, a, p);
            bool hasNeg = d1 < -0.00001f || d2 < -0.00001f || d3 < -0.00001f;
            bool hasPos = d1 > 0.00001f || d2 > 0.00001f || d3 > 0.00001f;
            return !(hasNeg && hasPos);
        }
        /// <summary>
        /// The quad is split along the diagonal from q0 to q2, which covers it only when the quad
        /// is convex.
        /// </summary>
        private static bool PointInConvexQuad2D(
            Vector2 p, Vector2 q0, Vector2 q1, Vector2 q2, Vector2 q3) {
            return PointInTriangle2D(p, q0, q1, q2) ||
                PointInTriangle2D(p, q0, q2, q3);
        }
        /// <summary>
        /// Only a proper crossing returns true; collinear or endpoint-touching segments return
        /// false, and the point tests cover those cases.
        /// </summary>
        private static bool SegmentsIntersect2D(
            Vector2 p0, Vector2 p1, Vector2 q0, Vector2 q1) {
            float d1 = Cross2D(q0, q1, p0), d2 = Cross2D(q0, q1, p1);
            float d3 = Cross2D(p0, p1, q0), d4 = Cross2D(p0, p1, q1);
            return ((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f)) &&
                ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f));
        }

        /// <summary>
        /// The angle is wrapped into the range -180 to 180, snapped to one of eight 45-degree
        /// steps, and the offset from that step is rounded to 10 degrees. For example, an aim of 0
        /// gives index 10 % 8 = 2, a snapped angle of -90 and an offset of 90, so the result is 0.
        /// An aim of 30 gives an offset of 75, and Mathf.Round(7.5) is 8, so the result is -10.
        /// </summary>
        internal static float ComputeShipRotatePointZ(float aimDegrees) {
            float gunAngle = aimDegrees % 360f;
            if (gunAngle > 180f) gunAngle -= 360f;
            else if (gunAngle < -180f) gunAngle += 360f;
            int candidateIndex = (int)((472.5f - gunAngle) / 45f) % 8;
            float snappedAngle = candidateIndex * -45f;
            float bestDistance = gunAngle - snappedAngle;
            float snapDistance = Mathf.Round(bestDistance / 10f) * 10f;
            return -90f + snapDistance;
        }

        private static void ApplyGhostShipRotation(
            Peer p, tk2dBaseSprite shipSpr, bool isDodgeRolling) {
            if (isDodgeRolling || p == null || shipSpr == null ||
                shipSpr.transform.parent == null ||
                shipSpr.transform.parent.name != "PlayerRotatePoint") {
                return;
            }
            // The gun angle is taken from presGunAngle when presGunPlayed is set, otherwise from
            // remoteGunAngle.
            ushort quantizedAim = p.presGunPlayed ? p.presGunAngle : p.remoteGunAngle;
            // The quantized range 0 to 65535 maps to 0 to 360 degrees; for example, 16384 is about
            // 90.001 degrees.
            float gunAngle = quantizedAim * 360f / 65535f;
            float zRotation = ComputeShipRotatePointZ(gunAngle);
            shipSpr.transform.parent.rotation = Quaternion.Euler(0f, 0f, zRotation);
        }

        /// <summary>
        /// After each load of lostAllArmorVFX, the value is duplicated into a local, so the
        /// original code still gets it. Each DebrisObject.Trigger(Vector3, float, float) call
        /// becomes a static call to PlayerArmorDropTrigger. The prefab local and argument 0 are
        /// pushed as the two extra parameters.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
            PlayerArmorDropTranspiler(System.Collections.Generic.IEnumerable<
                HarmonyLib.CodeInstruction> instructions,
                System.Reflection.Emit.ILGenerator generator) {
            System.Reflection.MethodInfo trigger = HarmonyLib.AccessTools.Method(
                typeof(DebrisObject), "Trigger",
                new Type[] { typeof(Vector3), typeof(float), typeof(float) });
            System.Reflection.FieldInfo prefabField = HarmonyLib.AccessTools.Field(
                typeof(PlayerController), "lostAllArmorVFX");
            System.Reflection.Emit.LocalBuilder prefab = generator
                .DeclareLocal(typeof(UnityEngine.GameObject));
            foreach (HarmonyLib.CodeInstruction instruction in instructions) {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld &&
                    object.Equals(instruction.operand, prefabField)) {
                    yield return instruction;
                    yield return new HarmonyLib.CodeInstruction(
                        System.Reflection.Emit.OpCodes.Dup);
                    yield return new HarmonyLib.CodeInstruction(
                        System.Reflection.Emit.OpCodes.Stloc, prefab);
                    continue;
                }
                if ((instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt ||
                        instruction.opcode == System.Reflection.Emit.OpCodes.Call) &&
                    object.Equals(instruction.operand, trigger)) {
                    HarmonyLib.CodeInstruction loadPrefab =
                        new HarmonyLib.CodeInstruction(
                            System.Reflection.Emit.OpCodes.Ldloc, prefab);
                    // Labels move to the first inserted load, so branches that targeted the call
                    // also run the added loads.
                    loadPrefab.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return loadPrefab;
                    yield return new HarmonyLib.CodeInstruction(
                        System.Reflection.Emit.OpCodes.Ldarg_0);
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = HarmonyLib.AccessTools.Method(
                        typeof(EtgMultiplayerPlugin), "PlayerArmorDropTrigger");
                    yield return instruction;
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// The original Trigger always runs first. A network event follows only for the primary
        /// player as the Soldier, once local vitals are ready. A client sends it to manualPeer with
        /// its own slot, and the host broadcasts it with slot 0.
        /// </summary>
        public static void PlayerArmorDropTrigger(DebrisObject debris,
            Vector3 force, float height, float angularVelocityModifier,
            GameObject prefab, PlayerController player) {
            debris.Trigger(force, height, angularVelocityModifier);
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null || !instance.LocalVitalsReady() ||
                player != GameManager.Instance.PrimaryPlayer ||
                player.characterIdentity != PlayableCharacters.Soldier) {
                return;
            }
            // Alternate is true when the dropped prefab is the marine prefab's alternate
            // armor-loss VFX.
            PlayerController marine = ((GameObject)BraveResources.Load(
                "PlayerMarine", ".prefab")).GetComponent<PlayerController>();
            Vector3 where = debris.transform.position;
            // For example, 4294967295 wraps to 0 and is then set to 1, so 0 never appears as a
            // sequence number.
            if (unchecked(++instance.playerArmorDropSequence) == 0u) {
                instance.playerArmorDropSequence = 1u;
            }
            PlayerArmorDropEvent drop = new PlayerArmorDropEvent {
                Slot = instance.IsClient ? instance.mySlot : (byte)0,
                Alternate = prefab == marine.lostAllArmorAltVfx,
                Sequence = instance.playerArmorDropSequence,
                X = where.x,
                Y = where.y,
                Z = where.z,
                Height = height,
                Spin = debris.angularVelocity
            };
            byte[] packet = PlayerArmorDropWire.Build(drop,
                EtgMultiplayerPlugin.WireRevision);
            if (instance.IsClient) {
                instance.SendWorldPacket(packet, instance.manualPeer);
            } else {
                instance.BroadcastWorldPacket(packet);
            }
        }
    }
}
