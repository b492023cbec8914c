/*
 * Mirrors enemy beam visuals from the host to clients, and also checks environment-state packet
 * slices, including custom chest names. On the host, Harmony postfixes on the beam shooter and the
 * Beholster controller feed CaptureMimicBeam. It checks that the session is hosting, that the
 * floor matches and that the actor qualifies. It then copies the beam mesh into a
 * MimicBeamWire.Frame and broadcasts it in fragments, or sends a geometry-free cease frame once
 * the beam disappears. On clients, HandleMimicBeam checks each fragment and rebuilds frames in
 * mimicBeamPending, keyed by beam id and sequence and bounded by per-beam, count and byte caps,
 * then commits them through mimicBeamReplay. A beam template built from a prefab's sprite
 * collections is cached after its first lookup.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using LightType = UnityEngine.LightType;
using DirectionType = DirectionalAnimation.DirectionType;
using FlipType = DirectionalAnimation.FlipType;
using Dungeonator;
using UnityEngine.Rendering;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Byte 25 selects the packet kind. Kinds 22 and 23 go to the custom chest check, and kinds
        /// 19 and 21 and NPC variant packets go to their own validators. Any other kind must be
        /// exactly 40 bytes, or the boss reward chest size when it is kind 5 with bit 8 of byte 27
        /// set. It must also carry WireRevision at byte 7 and pass the matching validator for kinds
        /// 14, 15, 17, 18 or 11. The length tests come before each index read.
        /// </summary>
        private static bool IsCompleteEnvironmentStateSlice(PacketSlice data)
        {
            if (data.Length >= 26 && (data[25] == 22 || data[25] == 23))
                return IsCompleteCustomChestSlice(data);
            if (data.Length >= 40 && data[25] == 19)
                return RatTrapdoorWire.ValidSlice(data, WireRevision);
            if (data.Length == 40 && data[25] == 21)
                return RatBossRoomWire.ValidSlice(data, Magic, WireRevision);
            if (IsNpcPersonalVariantPacketSlice(data))
                return ValidNpcPersonalVariantPacketSlice(data);
            return
                (data.Length == 40 ||
                 (data.Length == BossRewardChestPacketSize && data[25] == 5 && (data[27] & 8) != 0)) &&
                data[7] == WireRevision &&
                (data[25] != 14 || TorchWire.ValidSlice(data, WireRevision)) &&
                (data[25] != 15 || DemonFaceWaterWire.ValidSlice(data, WireRevision)) &&
                (data[25] != 17 || NpcBlocknerWire.ValidSlice(data, WireRevision)) &&
                (data[25] != 18 || ValidBigShotgunRequestSlice(data, WireRevision)) &&
                (data[25] != 11 || CrestDoorWire.IsCompletePacketSlice(data, Magic, WireRevision));
        }
        /// <summary>
        /// Kind 22 has a 40-byte fixed part and kind 23 has a 48-byte one. A name follows whose
        /// length is byte 26. For example, kind 22 with the name "a:b" must be exactly 43 bytes
        /// long.
        /// </summary>
        private static bool IsCompleteCustomChestSlice(PacketSlice data)
        {
            bool goop = data[25] == 23;
            int payload = goop ? 48 : 40;
            // The fixed header is the magic value at 0, then 125, 0 and 0 at bytes 4 to 6, the
            // wire revision at 7 and 1 at byte 24. The length test first makes sure a minimal
            // 3-byte name fits before any byte is read.
            if (data.Length < payload + 3 ||
                data.ReadUInt32(0) != Magic ||
                data[4] != 125 || data[5] != 0 || data[6] != 0 ||
                data[7] != WireRevision || data[24] != 1) return false;
            int sprite = data[26];
            // The name length must be 3 to 128, and the packet must end exactly at the name. Byte
            // 27 may only use bit 0.
            if (sprite < 3 ||
                sprite > 128 ||
                data.Length != payload + sprite ||
                (data[27] & ~1) != 0) return false;
            // These reserved bytes must be zero. For kind 23 they start at 40, because bytes 28 to
            // 39 hold the extra fields checked just below.
            for (int i = goop ? 40 : 28;
                i < payload; i++)
                if (data[i] != 0) return false;
            // The int at 8 must be positive, the uint at 12 nonzero, and both floats at 16 and 20
            // finite.
            float x = data.ReadSingle(16), y = data.ReadSingle(20);
            if (data.ReadInt32(8) <= 0 || data.ReadUInt32(12) == 0 ||
                float.IsNaN(x) || float.IsInfinity(x) ||
                float.IsNaN(y) || float.IsInfinity(y)) return false;
            // Kind 23 also needs a nonzero uint at 28, a positive int at 32 and a nonzero int at
            // 36.
            if (goop)
            {
                if (data.ReadUInt32(28) == 0 ||
                    data.ReadInt32(32) <= 0 ||
                    data.ReadInt32(36) == 0)
                    return false;
            }
            // Names beginning with "journal:" are refused. The prefix test needs at least 8 bytes
            // of name.
            if (sprite >= 8 && data[payload] == (byte)'j' &&
                data[payload + 1] == (byte)'o' && data[payload + 2] == (byte)'u' &&
                data[payload + 3] == (byte)'r' && data[payload + 4] == (byte)'n' &&
                data[payload + 5] == (byte)'a' && data[payload + 6] == (byte)'l' &&
                data[payload + 7] == (byte)':') return false;
            // The name must contain exactly one ':', neither first nor last, as the mod API's chest
            // keys do. A second ':' fails the character test. "a:b" passes, while ":ab", "ab:" and
            // "ab" fail.
            int sep = -1;
            for (int i = 0; i < sprite; i++)
            {
                byte c = data[payload + i];
                // Only the first ':' is recorded in sep and skipped. A later one falls through to
                // the character class.
                if (c == (byte)':' && sep < 0) { sep = i; continue; }
                if (!((c >= (byte)'a' && c <= (byte)'z') ||
                      (c >= (byte)'A' && c <= (byte)'Z') ||
                      (c >= (byte)'0' && c <= (byte)'9') ||
                      c == (byte)'.' || c == (byte)'-' || c == (byte)'_'))
                    return false;
            }
            return sep > 0 && sep < sprite - 1;
        }
        /// <summary>
        /// Returns true for MimicBeamGuid, for the two literal GUIDs, or for any actor with a
        /// BossFinalRobotDeathController or an AIBeamShooter component. A null actor gives false.
        /// </summary>
        private static bool HasCapturedEnemyBeam(AIActor actor)
        {
            return actor != null &&
                (actor.EnemyGuid == MimicBeamGuid ||
                 actor.EnemyGuid == "4b992de5b4274168a8878ef9bf7ea36b" ||
                 actor.EnemyGuid == "4d164ba3f62648809a4a82c90fc22cae" ||
                 actor.GetComponent<BossFinalRobotDeathController>() != null ||
                 actor.GetComponent<AIBeamShooter>() != null);
        }
        /// <summary>
        /// Caches the capture flag on the state and adds or removes the id, so
        /// hostMimicBeamCandidates matches the flag.
        /// </summary>
        private void RegisterMimicBeamOwner(int id, EnemyState state)
        {
            state.hasCapturedBeam = HasCapturedEnemyBeam(state.actor);
            if (state.hasCapturedBeam)
                hostMimicBeamCandidates.Add(id);
            else
                hostMimicBeamCandidates.Remove(id);
        }
        /// <summary>
        /// The three AIBeamShooter patches share one postfix, so capture runs every LateUpdate and
        /// again right after firing starts or stops. AccessTools.Method is given parameter types to
        /// pick the exact overloads.
        /// </summary>
        private void InstallMimicBeamHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(AIBeamShooter),
                    "LateUpdate", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "MimicBeamShooterPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(AIBeamShooter),
                    "StartFiringLaser", new[] { typeof(float) }),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "MimicBeamShooterPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(AIBeamShooter),
                    "StopFiringLaser", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "MimicBeamShooterPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(BeholsterController),
                    "LateUpdate", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "BeholsterBeamPostfix"));
        }
        /// <summary>
        /// Instance can be null before the plugin exists, so the postfix bails. The session and
        /// host checks happen in ObserveMimicBeam.
        /// </summary>
        public static void MimicBeamShooterPostfix(AIBeamShooter __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            plugin.ObserveMimicBeam(__instance);
        }
        /// <summary>
        /// Does its own host and session checks and the dummy-creation gate. Only the one listed
        /// GUID is handled. It passes a null shooter, so the beam id stays equal to the enemy id.
        /// </summary>
        public static void BeholsterBeamPostfix(
            BeholsterController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || plugin.IsClient ||
                !plugin.hosting || !plugin.sessionStarted ||
                !plugin.CanCreateEnemyDummies()) return;
            AIActor actor = __instance.aiActor;
            if (actor == null || actor.EnemyGuid !=
                "4b992de5b4274168a8878ef9bf7ea36b") return;
            int id;
            if (plugin.TryFindEnemyActor(actor, out id))
                plugin.CaptureMimicBeam(id, actor, null,
                    __instance.LaserBeam);
        }
        private void ObserveMimicBeam(AIBeamShooter shooter)
        {
            if (shooter == null || !sessionStarted || IsClient || !hosting)
                return;
            AIActor actor = shooter.aiActor;
            if (actor == null) return;
            // For this GUID only the AIBeamShooter that GetComponent returns is mirrored. Any
            // other shooter on the same actor is ignored.
            if (actor.EnemyGuid == "4d164ba3f62648809a4a82c90fc22cae" &&
                !ReferenceEquals(actor.GetComponent<AIBeamShooter>(), shooter))
                return;
            int id;
            if (!TryFindEnemyActor(actor, out id)) return;
            // A missing beam or beam object gives null, and CaptureMimicBeam then treats the beam
            // as not visible.
            Component beam = MimicBeamBeam(shooter);
            CaptureMimicBeam(id, actor, shooter, beam);
        }
        private static Component MimicBeamBeam(AIBeamShooter shooter)
        {
            BeamController beam = shooter.LaserBeam;
            if (beam == null || beam.gameObject == null) return null;
            return beam;
        }
        public void CaptureMimicBeam(
            int id, AIActor actor, AIBeamShooter shooter, Component beam)
        {
            if (!sessionStarted || IsClient || !hosting) return;
            // Ids above TrapOwnerFamily are ignored.
            if (actor == null || id < 0 || id > TrapOwnerFamily) return;
            // The floor comes from the tracked enemy state when there is one, otherwise from
            // myFloor. It must equal hostFloorCounter.
            int floor = myFloor;
            EnemyState enemyState;
            if (enemyStates.TryGetValue(id, out enemyState))
                floor = enemyState.floor;
            if (floor != hostFloorCounter) return;
            bool captured = HasCapturedEnemyBeam(actor);
            // Capture can be discovered a few typed frames after the creature
            // appears.  Re-seed the narrow candidate set at that edge.
            if (captured && enemyState != null &&
                enemyState.actor == actor &&
                !enemyState.hasCapturedBeam)
            {
                enemyState.hasCapturedBeam = true;
                hostMimicBeamCandidates.Add(id);
            }
            // The candidate flag is updated before this gate, so it stays current even while
            // dummies can't be created.
            if (!CanCreateEnemyDummies()) return;
            // The beam id keeps the enemy id in the low 16 bits and the shooter slot in bits 16 to
            // 23. For example, enemy 37 with slot 2 gives 37 | (2 << 16) = 131109. When the cache
            // lookup misses, the out parameter resets beamId to 0, so the slot path must reassign
            // it. The result is then cached per shooter by the code below.
            int beamId = id;
            if (shooter != null && !hostMimicBeamShooters.TryGetValue(
                shooter, out beamId))
            {
                int slot = Array.IndexOf(
                    actor.GetComponents<AIBeamShooter>(), shooter);
                // The slot must fit a byte, since BuildFrame and EmitCease store id >> 16 as
                // EmitterSlot.
                if (slot < 0 || slot > 255) return;
                beamId = id | (slot << 16);
            }
            HostMimicBeam host;
            bool hostKnown = hostMimicBeams.TryGetValue(beamId, out host);
            // The actor counts as owner only if it is captured, not a companion, not gone, not
            // dead and active in the hierarchy.
            bool owner = captured && actor.CompanionOwner == null &&
                !actor.IsGone && (actor.healthHaver == null ||
                !actor.healthHaver.IsDead) &&
                actor.gameObject != null && actor.gameObject.activeInHierarchy;
            MeshFilter filter = beam != null ?
                beam.GetComponent<MeshFilter>() : null;
            MeshRenderer renderer = beam != null ?
                beam.GetComponent<MeshRenderer>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            // The mesh must be quads, with 4 to 1024 vertices in a multiple of 4.
            bool visible = owner && renderer != null && renderer.enabled &&
                mesh != null && mesh.vertexCount >= 4 &&
                mesh.vertexCount % 4 == 0 &&
                mesh.vertexCount <= 1024;
            if (hostKnown)
            {
                host.observedVertices = mesh != null ?
                    mesh.vertexCount : 0;
                // The status reports the first failing condition, in this order, for diagnostics.
                host.captureStatus = !owner ? "owner-unavailable" :
                    beam == null ? "no-beam" :
                    renderer == null ? "no-renderer" :
                    !renderer.enabled ? "renderer-disabled" :
                    mesh == null ? "no-mesh" :
                    !visible ? "vertex-count" :
                    "sampling";
            }
            // Beams never sent produce nothing. A known beam sends a cease at once when it goes
            // from visible to hidden. While it stays hidden, ceases repeat at most every 0.05 s.
            // Clearing hasSignature forces the next visible frame to send.
            if (!visible)
            {
                if (!hostKnown) return;
                if (!host.visible &&
                    Time.unscaledTime - host.lastSentAt <
                        0.05f)
                    return;
                host.actor = actor;
                host.shooter = shooter;
                host.floor = floor;
                host.lastSampleAt = Time.unscaledTime;
                host.visible = false;
                host.hasSignature = false;
                host.lastSentAt = Time.unscaledTime;
                EmitCease(beamId, host);
                mimicBeamCeases++;
                return;
            }
            if (!hostKnown)
            {
                // At most 512 beams are tracked, and new ones beyond that are dropped silently.
                if (hostMimicBeams.Count >=
                    512)
                    return;
                host = new HostMimicBeam {
                    actor = actor, shooter = shooter, floor = floor };
                hostMimicBeams[beamId] = host;
                if (shooter != null) hostMimicBeamShooters[shooter] = beamId;
            }
            host.actor = actor;
            host.shooter = shooter;
            host.floor = floor;
            host.lastSampleAt = Time.unscaledTime;

            BasicBeamController basic = beam as BasicBeamController;
            bool damaging = basic != null &&
                basic.State == BasicBeamController.BeamState.Firing &&
                basic.HitsPlayers;
            Vector3 position = filter.transform.position;
            // An unchanged signature sends nothing within 0.05 s of the last send. A change in
            // vertex count, layer, damaging flag or origin sends at once. The vertex positions are
            // not part of the signature, so a reshaped mesh at the same origin waits up to 0.05 s.
            if (host.visible && host.hasSignature &&
                host.sigVertexCount == mesh.vertexCount &&
                host.sigLayer == renderer.gameObject.layer &&
                host.sigDamaging == damaging &&
                host.sigX == position.x &&
                host.sigY == position.y &&
                host.sigZ == position.z &&
                Time.unscaledTime - host.lastSentAt <
                    0.05f)
                return;
            MimicBeamWire.Frame frame = BuildFrame(
                beamId, beam, filter, renderer, mesh);
            host.observedVertices = mesh.vertexCount;
            // On rejection host.visible and lastSentAt are left as they were, so the next call
            // tries again.
            if (frame == null)
            {
                host.captureStatus = "geometry-rejected";
                mimicBeamGeometryRejected++;
                return;
            }
            host.captureStatus = "visible";
            frame.Sequence = NextMimicBeamSequence();
            host.sequence = frame.Sequence;
            // The signature is taken from the frame. Its X, Y and Z equal the filter position
            // compared above, because BuildFrame uses the filter transform as origin.
            host.hasSignature = true; host.sigVertexCount = frame.Vertices.Length;
            host.sigLayer = frame.Layer; host.sigDamaging = damaging;
            host.sigX = frame.X; host.sigY = frame.Y; host.sigZ = frame.Z;
            host.lastSentAt = Time.unscaledTime;
            bool wasVisible = host.visible;
            host.visible = true;
            // mimicBeamBegins counts only hidden-to-visible transitions.
            if (!wasVisible) mimicBeamBegins++;
            SendMimicBeamFrame(frame);
        }
        /// <summary>
        /// Vertices are stored in world orientation but relative to the origin. TransformPoint
        /// minus origin bakes in rotation and scale, which is why the frame scale is set to 1.
        /// Normals go through the inverse-transpose so they stay perpendicular under non-uniform
        /// scale. Radius is the largest absolute coordinate on any axis. For example, offsets
        /// (3,-5,0) and (1,2,0.5) give a radius of 5.
        /// </summary>
        private MimicBeamWire.Frame BuildFrame(
            int id, Component beam, MeshFilter filter,
            MeshRenderer renderer, Mesh mesh)
        {
            // The filter transform is the origin when a filter exists. Otherwise the beam's own
            // transform is used.
            Transform owner = filter != null ? filter.transform : beam.transform;
            Vector3 origin = owner.position;
            Vector3[] rawVertices = mesh.vertices;
            Vector2[] rawUvs = mesh.uv;
            Color32[] rawColors = mesh.colors32;
            int[] rawTriangles = mesh.triangles;
            if (rawVertices == null || rawTriangles == null) return null;
            int vertexCount = rawVertices.Length;
            // The vertex count is checked again here because mesh.vertices is a fresh copy.
            if (vertexCount < 4 || vertexCount >
                1024 ||
                vertexCount % 4 != 0) return null;
            // The maximum follows from the vertex cap. 1024 vertices make 256 quads, and each quad
            // needs two triangles of 3 indices, so 256 × 6 = 1536.
            if (rawTriangles.Length < 6 ||
                rawTriangles.Length >
                1536 ||
                rawTriangles.Length % 3 != 0) return null;

            MimicBeamWire.Frame result = new MimicBeamWire.Frame();
            // EnemyId keeps the low 16 bits of the beam id, and EmitterSlot takes bits 16 to 23.
            result.EnemyId = (ushort)id;
            result.EmitterSlot = (byte)(id >> 16);
            // Bit 1 marks a visible frame and bit 16 a beam that is firing and hits players. Cease
            // frames use 0.
            result.Flags = 1;
            BasicBeamController basic = beam as BasicBeamController;
            if (basic != null &&
                basic.State == BasicBeamController.BeamState.Firing &&
                basic.HitsPlayers) result.Flags |= 16;
            result.Collection = 0;
            result.Collection = MimicBeamCollectionId(beam);
            // A beam without a resolvable sprite collection can't be rebuilt, so no frame is
            // built.
            if (result.Collection == 0) return null;
            result.X = origin.x; result.Y = origin.y; result.Z = origin.z;
            result.ScaleX = result.ScaleY = result.ScaleZ = 1f;
            result.Layer = renderer != null ? (byte)renderer.gameObject.layer : (byte)0;
            if (renderer != null)
            {
                result.SortingLayerName = renderer.sortingLayerName;
                result.SortingOrder = renderer.sortingOrder;
            }
            tk2dBaseSprite sprite = beam.GetComponent<tk2dBaseSprite>();
            result.SpriteId = sprite != null ? (ushort)sprite.spriteId : (ushort)0;
            // The frame tint is opaque white. Colour comes from the per-vertex colours, which also
            // default to opaque white when the mesh has none.
            result.ColorR = result.ColorG = result.ColorB = 255;
            result.ColorA = 255;

            float radius = 0f;
            Vector3[] normals = mesh.normals;
            Matrix4x4 normalMatrix = owner.localToWorldMatrix.inverse.transpose;
            MimicBeamVertex[] copied = new MimicBeamVertex[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                Vector3 local = owner.TransformPoint(rawVertices[i]) - origin;
                MimicBeamVertex v = new MimicBeamVertex
                {
                    X = local.x,
                    Y = local.y,
                    Z = local.z
                };
                // Normals, UVs and colours are copied only when their array length matches the
                // vertex count. Otherwise the normals and UVs keep their default zero values.
                if (normals != null && normals.Length == vertexCount)
                {
                    Vector3 normal = normalMatrix.MultiplyVector(normals[i]).normalized;
                    v.NX = normal.x; v.NY = normal.y; v.NZ = normal.z;
                }
                if (rawUvs != null && rawUvs.Length == vertexCount)
                {
                    v.U = rawUvs[i].x; v.V = rawUvs[i].y;
                }
                if (rawColors != null && rawColors.Length == vertexCount)
                {
                    v.R = rawColors[i].r; v.G = rawColors[i].g;
                    v.B = rawColors[i].b; v.A = rawColors[i].a;
                }
                else { v.R = v.G = v.B = v.A = 255; }
                float ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z);
                if (ax > radius) radius = ax;
                if (ay > radius) radius = ay;
                if (az > radius) radius = az;
                copied[i] = v;
            }
            result.Radius = radius;
            ushort[] triangles = new ushort[rawTriangles.Length];
            for (int i = 0; i < rawTriangles.Length; i++)
            {
                int index = rawTriangles[i];
                // One out-of-range index discards the whole frame. Indices below 1024 always fit
                // the checked ushort cast.
                if (index < 0 || index >= vertexCount) return null;
                triangles[i] = checked((ushort)index);
            }
            result.Vertices = copied;
            result.Indices = triangles;
            return MimicBeamWire.ValidGeometry(result) ? result : null;
        }
        /// <summary>
        /// Returns 0 for a missing or unnamed collection, and BuildFrame treats 0 as unusable.
        /// Otherwise the key comes from BossChildrenWire.Key applied to the collection name.
        /// </summary>
        private uint MimicBeamCollectionId(Component beam)
        {
            tk2dBaseSprite sprite = beam.GetComponent<tk2dBaseSprite>();
            if (sprite == null || sprite.Collection == null) return 0;
            string name = sprite.Collection.name;
            if (string.IsNullOrEmpty(name)) return 0;
            return BossChildrenWire.Key(name);
        }
        /// <summary>
        /// A cease is a geometry-free frame with Flags 0. It takes a fresh sequence from the same
        /// counter as visible frames.
        /// </summary>
        private void EmitCease(int id, HostMimicBeam host)
        {
            MimicBeamWire.Frame frame = new MimicBeamWire.Frame {
                EnemyId = (ushort)id,
                EmitterSlot = (byte)(id >> 16),
                Flags = 0,
                Sequence = NextMimicBeamSequence() };
            host.sequence = frame.Sequence;
            SendMimicBeamFrame(frame);
        }
        /// <summary>
        /// Wraps past zero, so 0xFFFFFFFF is followed by 1. Zero is never issued.
        /// </summary>
        private uint NextMimicBeamSequence()
        {
            mimicBeamSequence++;
            if (mimicBeamSequence == 0) mimicBeamSequence = 1;
            return mimicBeamSequence;
        }
        /// <summary>
        /// Each fragment must encode to at most 1164 bytes and be accepted by the broadcast. The
        /// frame is counted as sent only when every fragment is accepted. If only some fragments
        /// are accepted, those still go out but the frame counts as rejected.
        /// </summary>
        private void SendMimicBeamFrame(MimicBeamWire.Frame frame)
        {
            int count = MimicBeamWire.FragmentCount(frame);
            if (count < 1) { mimicBeamRejected++; return; }
            int accepted = 0;
            for (int i = 0; i < count; i++)
            {
                byte[] bytes = MimicBeamWire.Encode(
                    frame, WireRevision, i);
                if (bytes != null && bytes.Length <= 1164 &&
                    SendMimicBeamPacket(bytes)) accepted++;
            }
            if (accepted == count)
            {
                mimicBeamSent++;
                if ((frame.Flags & 1) != 0) mimicBeamTxVisible++;
                else mimicBeamTxCease++;
            }
            else mimicBeamRejected++;
        }
        private bool SendMimicBeamPacket(byte[] packet)
        {
            return BroadcastWorldPacket(packet);
        }
        /// <summary>
        /// Client-side path. Each fragment is parsed and checked, and tombstoned enemies are
        /// refused. Fragments then join the pending reassembly for their beam and sequence. Cease
        /// packets commit at once, and visible frames commit once every fragment has arrived.
        /// </summary>
        public void HandleMimicBeam(byte[] data)
        {
            if (!sessionStarted || !IsClient) return;
            int chunk, count, vertexCount, indexCount;
            ushort rawId;
            uint rawSequence;
            if (!MimicBeamWire.TryReadFragment(data, (byte)WireRevision,
                out rawId, out rawSequence, out chunk, out count,
                out vertexCount, out indexCount))
            { mimicBeamRejected++; return; }
            if (!MimicBeamWire.ValidFragment(data, WireRevision))
            { mimicBeamRejected++; return; }
            if (IsEnemyTombstoned(rawId))
            { mimicBeamRejected++; return; }
            // Rebuilds the host's beam id from the wire enemy id and the emitter slot at byte 81,
            // the same id | slot << 16 layout.
            int id = rawId | (data[81] << 16);
            float now = Time.unscaledTime;
            if (float.IsNaN(now) || float.IsInfinity(now) || now < 0f)
            { mimicBeamRejected++; return; }
            // Scans pending frames of this beam before accepting. A clock earlier than a pending
            // start is refused. A sequence exactly 0x80000000 away from a pending one is refused
            // because it is ambiguous under wraparound; for example, pending 5 and incoming
            // 0x80000005. Frames older than 0.25 s are collected and expired after the loop, since
            // the dictionary can't change during enumeration.
            mimicBeamPendingExpired.Clear();
            foreach (MimicBeamPending pendingCandidate in
                mimicBeamPending.Values)
            {
                if (pendingCandidate.frame.BeamId != id) continue;
                if (now < pendingCandidate.startedAt)
                { mimicBeamRejected++; return; }
                if (unchecked(rawSequence - pendingCandidate.sequence) ==
                    0x80000000)
                { mimicBeamRejected++; return; }
                if (now - pendingCandidate.startedAt >
                    0.25f)
                    mimicBeamPendingExpired.Add(MimicBeamPendingKey(
                        id, pendingCandidate.sequence));
            }
            foreach (ulong expiredKey in mimicBeamPendingExpired)
                ExpireMimicBeamPending(expiredKey);
            if (!mimicBeamReplay.CanAcceptSequence(id, rawSequence))
            { mimicBeamRejected++; return; }
            // With bit 0 of byte 5 clear the packet is a header-only cease. If a fragmented frame
            // with the same sequence is pending, the conflict poisons that sequence and the frame
            // is rejected.
            if ((data[5] & 1) == 0)
            {
                if (mimicBeamPending.ContainsKey(
                    MimicBeamPendingKey(id, rawSequence)))
                {
                    mimicBeamReplay.RejectThrough(id, rawSequence);
                    PruneMimicBeamPending(id);
                    mimicBeamRejected++;
                    return;
                }
                AcceptMimicBeamFrame(MimicBeamWire.HeaderOnly(data), now);
                return;
            }
            // A new pending frame is refused once its beam has 8 pending or 384 are pending
            // overall. Its cost estimate is 2 bytes per index, 36 per vertex, 1 per fragment flag,
            // plus 128. For example, 400 vertices, 600 indices and 3 fragments give 1200 + 14400 +
            // 3 + 128 = 15731. The budget test subtracts instead of adding, so the sum can't
            // overflow.
            ulong key = MimicBeamPendingKey(id, rawSequence);
            MimicBeamPending pending;
            if (!mimicBeamPending.TryGetValue(key, out pending))
            {
                int sameBeam = 0;
                foreach (MimicBeamPending candidate in mimicBeamPending.Values)
                    if (candidate.frame.BeamId == id) sameBeam++;
                if (sameBeam >= 8 ||
                    mimicBeamPending.Count >=
                        384)
                { mimicBeamRejected++; return; }
                int cost = indexCount * sizeof(ushort) +
                    vertexCount * 36 + count + 128;
                int bytes = mimicBeamPendingBytes;
                if (cost > 4194304 - bytes)
                { mimicBeamRejected++; return; }
                MimicBeamWire.Frame header = MimicBeamWire.HeaderOnly(data);
                if (header == null) { mimicBeamRejected++; return; }
                // Geometry arrays are allocated only for visible frames, and fragments later fill
                // them.
                if ((header.Flags & 1) != 0)
                {
                    header.Vertices = new MimicBeamVertex[vertexCount];
                    header.Indices = new ushort[indexCount];
                }
                pending = new MimicBeamPending {
                    frame = header,
                    sequence = rawSequence, received = new bool[count],
                    startedAt = Time.unscaledTime,
                    bytes = cost };
                mimicBeamPending[key] = pending;
                mimicBeamPendingBytes = bytes + cost;
            }
            else if (rawSequence != pending.sequence ||
                count != pending.received.Length)
            {
                // The same sequence with a different fragment count poisons that sequence for the
                // beam.
                if (rawSequence == pending.sequence)
                {
                    mimicBeamReplay.RejectThrough(id, rawSequence);
                    PruneMimicBeamPending(id);
                }
                mimicBeamRejected++;
                return;
            }
            // This global cap also covers pathological datagrams that declare
            // small fragments making the aggregate durable frame too large.
            if (mimicBeamPendingBytes > 4194304)
            {
                DropMimicBeamFragment(key);
                mimicBeamRejected++; return;
            }
            int copiedVertices, copiedNormals, copiedUvs, copiedColors;
            // A repeated chunk must match what was already stored. A mismatch poisons the
            // sequence, and an identical repeat is counted as rejected without progress.
            bool duplicateChunk = pending.received[chunk];
            if (!(duplicateChunk
                ? MimicBeamWire.MatchesSlice(data, WireRevision, pending.frame)
                : MimicBeamWire.ReadInto(data, WireRevision,
                    pending.frame, out copiedVertices, out copiedNormals,
                    out copiedUvs, out copiedColors)))
            {
                mimicBeamReplay.RejectThrough(id, rawSequence);
                PruneMimicBeamPending(id);
                mimicBeamRejected++; return;
            }
            if (duplicateChunk) { mimicBeamRejected++; return; }
            pending.received[chunk] = true; pending.receivedChunks++;
            // The frame is complete once each fragment index has arrived once. The pending entry
            // is dropped first, which releases its byte budget before the commit.
            if (pending.receivedChunks < count) return;
            MimicBeamWire.Frame complete = pending.frame;
            DropMimicBeamFragment(key);
            AcceptMimicBeamFrame(complete, now);
        }
        /// <summary>
        /// After mimicBeamReplay accepts the frame, older incomplete frames of the same beam that
        /// can no longer be accepted are discarded.
        /// </summary>
        private void AcceptMimicBeamFrame(MimicBeamWire.Frame complete, float now)
        {
            if (!mimicBeamReplay.Accept(complete, now, false))
            { mimicBeamRejected++; return; }
            PruneMimicBeamPending(complete.BeamId);
            mimicBeamReceived++;
            if ((complete.Flags & 1) != 0) mimicBeamRxVisible++;
            else mimicBeamRxCease++;
        }
        /// <summary>
        /// The beam id fills the high 32 bits and the sequence the low 32. For example, id 131109
        /// with sequence 7 gives 0x0002002500000007.
        /// </summary>
        private static ulong MimicBeamPendingKey(int id, uint sequence)
        {
            return (((ulong)(uint)id) << 32) | sequence;
        }
        /// <summary>
        /// Poisons the expired sequence in the replay guard, counts a drop, then removes the entry
        /// and any other stale ones for the beam.
        /// </summary>
        private void ExpireMimicBeamPending(ulong key)
        {
            MimicBeamPending pending;
            if (!mimicBeamPending.TryGetValue(key, out pending)) return;
            int id = pending.frame.BeamId;
            mimicBeamReplay.RejectThrough(id, pending.sequence);
            mimicBeamDropped++;
            DropMimicBeamFragment(key);
            PruneMimicBeamPending(id);
        }
        /// <summary>
        /// Matches on the 16-bit EnemyId, so it clears every emitter slot of the enemy. Keys are
        /// gathered first and removed afterwards.
        /// </summary>
        private void DropMimicBeamPending(ushort id)
        {
            mimicBeamPendingRemoved.Clear();
            foreach (KeyValuePair<ulong, MimicBeamPending> candidate
                in mimicBeamPending)
                if (candidate.Value.frame.EnemyId == id)
                    mimicBeamPendingRemoved.Add(candidate.Key);
            foreach (ulong key in mimicBeamPendingRemoved)
                DropMimicBeamFragment(key);
        }
        /// <summary>
        /// Matches the full beam id, so other emitter slots of the same enemy are untouched.
        /// </summary>
        private void PruneMimicBeamPending(int id)
        {
            mimicBeamPendingRemoved.Clear();
            foreach (KeyValuePair<ulong, MimicBeamPending> candidate
                in mimicBeamPending)
                // Once another generation commits, drop every *incomplete*
                // stale sequence for this local beam key.
                if (candidate.Value.frame.BeamId == id &&
                    !mimicBeamReplay.CanAcceptSequence(id,
                        candidate.Value.sequence))
                    mimicBeamPendingRemoved.Add(candidate.Key);
            foreach (ulong key in mimicBeamPendingRemoved)
                DropMimicBeamFragment(key);
        }
        /// <summary>
        /// The byte total is clamped at zero so the accounting never goes negative.
        /// </summary>
        private void DropMimicBeamFragment(ulong key)
        {
            MimicBeamPending pending;
            if (!mimicBeamPending.TryGetValue(key, out pending)) return;
            mimicBeamPendingBytes =
                Math.Max(0, mimicBeamPendingBytes - pending.bytes);
            mimicBeamPending.Remove(key);
        }
        /// <summary>
        /// The result is cached even on failure, with resolved true and valid false, so a missing
        /// prefab is not loaded again. It is valid only when at least one named collection was
        /// registered.
        /// </summary>
        private MimicBeamTemplate GetMimicBeamTemplate()
        {
            if (mimicBeamTemplate != null) return mimicBeamTemplate;
            MimicBeamTemplate template = new MimicBeamTemplate();
            GameObject prefab = BraveResources.Load(
                MimicBeamTemplatePath, ".prefab") as GameObject;
            if (prefab == null) { template.valid = false; template.resolved = true;
                mimicBeamTemplate = template; return template; }
            tk2dBaseSprite sprite = prefab.GetComponent<tk2dBaseSprite>();
            if (sprite == null || sprite.Collection == null) {
                template.valid = false; template.resolved = true;
                mimicBeamTemplate = template; return template; }
            template.layer = prefab.layer;
            if (prefab.GetComponent<Renderer>() != null) {
                template.sortingLayerName =
                    prefab.GetComponent<Renderer>().sortingLayerName;
                template.sortingOrder =
                    prefab.GetComponent<Renderer>().sortingOrder; }
            AddMimicBeamCollection(template, sprite.Collection);
            template.valid = template.collections.Count > 0;
            template.resolved = true;
            mimicBeamTemplate = template;
            return template;
        }
        /// <summary>
        /// The first collection seen for a name is kept. A different object with the same name is
        /// recorded in ambiguous, where a later one replaces an earlier one, and registering the
        /// same object again changes nothing.
        /// </summary>
        private void AddMimicBeamCollection(
            MimicBeamTemplate template, tk2dSpriteCollectionData collection)
        {
            if (collection == null) return;
            string name = collection.name;
            if (string.IsNullOrEmpty(name)) return;
            MimicBeamSource other;
            if (template.collections.TryGetValue(name, out other))
            {
                // A name alone is insufficient for shared Unity/tk2d arrays.
                if (!ReferenceEquals(other.collection, collection))
                    template.ambiguous[name] = collection;
                return;
            }
            template.collections[name] = new MimicBeamSource {
                collection = collection };
        }
    }
}
