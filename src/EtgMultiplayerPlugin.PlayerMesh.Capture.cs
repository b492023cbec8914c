/*
 * Captures the local player's projectile and trail sprite meshes, encodes them into chunked
 * packets, and reassembles teammates' mesh packets for display. DiscoverLocalPlayerMeshes walks
 * the primary player's projectiles and tracked trails and registers each qualifying sprite's
 * MeshFilter in localPlayerMeshes through CaptureLocalPlayerMesh, which fixes the asset identity
 * and id. ReadLocalPlayerMesh later refreshes a registered frame's geometry and render state, and
 * BuildPlayerMeshPacket encodes a vertex slice of it. On receipt, HandlePlayerMesh sends kind-3
 * beam packets to a CompatBeamMeshReceiver and otherwise reassembles 72-vertex fragments per
 * sender and shot id in pendingPlayerMeshes, keeping at most one older incomplete epoch in
 * supersededPlayerMeshes, before publishing a completed frame to teammateMeshes.
 */
using System;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;

using BepInEx;
using BepInEx.Configuration;
using FullInspector;
using HarmonyLib;

using UnityEngine;
using tk2dRuntime.TileMap;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {

        /// <summary>
        /// Registration pass over the primary player's active projectiles that
        /// ShadowDrawsPlayerShot does not handle, followed by the tracked trails;
        /// CaptureLocalPlayerMesh ignores filters it already knows, so repeated passes only add new
        /// or changed sprites.
        /// </summary>
        private void DiscoverLocalPlayerMeshes()
        {
            PlayerController fingerprintOwner = GameManager.Instance.PrimaryPlayer;
            foreach (Projectile active in StaticReferenceManager.AllProjectiles)
            {
                if (active == null || !active.gameObject.activeInHierarchy ||
                    active.Owner != fingerprintOwner || ShadowDrawsPlayerShot(fingerprintOwner, active)) continue;
                bool activeIsBeam = active.GetComponent<BeamController>() != null;
                // Beam projectiles are skipped once four filters are registered, counting non-beam
                // captures too; other shots still pass until the 128-entry cap in
                // CaptureLocalPlayerMesh.
                if (activeIsBeam && localPlayerMeshes.Count >= 4) continue;
                tk2dBaseSprite baseSprite = PlayerShotSprite(active);
                // Beams and tiled sprites send every child sprite including the base one; other
                // shots skip the base sprite itself and send extra children only when the base
                // sprite has a collection.
                bool useAllSprites = activeIsBeam || baseSprite is tk2dTiledSprite;
                // Shared by ref across this projectile's children, so DescribePlayerShot runs at
                // most once per projectile per pass.
                NetworkProjectile description = null;
                playerMeshSpriteScratch.Clear();
                // One reused list avoids an allocation per projectile; inactive children are
                // included here but CaptureLocalPlayerMesh drops them.
                active.GetComponentsInChildren(true, playerMeshSpriteScratch);
                foreach (tk2dBaseSprite child in playerMeshSpriteScratch)
                {
                    if (!useAllSprites && child == baseSprite) continue;
                    if (!useAllSprites && (baseSprite == null || baseSprite.Collection == null)) continue;
                    CaptureLocalPlayerMesh(active, child, ref description);
                }
            }
            // A snapshot is iterated because destroyed trails are removed from localPlayerTrails
            // inside the loop, which would break a live enumerator.
            scratchTrailSnapshot.Clear();
            foreach (KeyValuePair<TrailController, PlayerTrailSource> pair in localPlayerTrails)
            {
                scratchTrailSnapshot.Add(pair);
            }
            foreach (KeyValuePair<TrailController, PlayerTrailSource> pair in scratchTrailSnapshot)
            {
                // Unity's overloaded null check is true for a destroyed TrailController, so its
                // entry is dropped.
                if (pair.Key == null)
                {
                    localPlayerTrails.Remove(pair.Key);
                    continue;
                }
                // The description lives on the trail source and is passed by ref, so it is
                // computed once and reused on later passes.
                CaptureLocalPlayerMesh(pair.Value.projectile, pair.Key.GetComponent<tk2dBaseSprite>(), ref pair.Value.description);
            }
            // Cleared so the list holds no sprite references between passes.
            playerMeshSpriteScratch.Clear();
        }

        /// <summary>
        /// Registers one sprite's MeshFilter with a frame holding its asset identity and a fresh
        /// id; geometry comes later from ReadLocalPlayerMesh. Identity is taken from the projectile
        /// description when its prefab has a sprite of the same collection; otherwise beams fall
        /// back to a generic settlement identity and other shots are dropped.
        /// </summary>
        private void CaptureLocalPlayerMesh(Projectile projectile, tk2dBaseSprite sprite,
            ref NetworkProjectile description, byte part = 0)
        {
            if (sprite == null || !sprite.gameObject.activeInHierarchy || sprite.Collection == null ||
                sprite.renderer == null || !sprite.renderer.enabled) return;
            MeshFilter filter = sprite.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0) return;
            LocalPlayerMesh known;
            if (localPlayerMeshes.TryGetValue(filter, out known))
            {
                // Keep the capture only while the filter keeps the same tk2d collection.
                if (known.collection == sprite.Collection) return;
                // A collection change means a different asset, so the old registration is dropped
                // and the filter is captured again under a new id.
                ForgetLocalPlayerMesh(filter);
            }
            ushort pattern;
            int total;
            // The wire format assumes quads in a single submesh; a pattern total over 2048, or a
            // full 128-entry map, is not captured.
            if (filter.sharedMesh.vertexCount % 4 != 0 || filter.sharedMesh.subMeshCount != 1 ||
                !ReadQuadPattern(filter.sharedMesh, out pattern, out total) || total > 2048 ||
                localPlayerMeshes.Count >= 128) return;
            bool genericBeam = projectile != null && projectile.GetComponent<BeamController>() != null;
            tk2dBaseSprite shotAsset = projectile != null ? PlayerShotSprite(projectile) : null;
            // Computed lazily and written back through ref, so sibling sprites of the same
            // projectile reuse it.
            if (description == null && shotAsset != null && shotAsset.Collection != null)
            {
                description = DescribePlayerShot(projectile);
            }
            PlayerMeshFrame captured = new PlayerMeshFrame();
            // settlement selects the generic beam path, which is encoded as kind 3.
            bool settlement = false;
            if (description == null)
            {
                if (!genericBeam) return;
                settlement = true;
            }
            else
            {
                captured.part = part;
                captured.shot.kind = description.kind; captured.shot.template = description.template;
                captured.shot.module = description.module; captured.shot.variant = description.variant;
                Projectile prefab = ResolveProjectilePrefab(captured.shot, null);
                if (prefab == null)
                {
                    if (!genericBeam) return;
                    settlement = true;
                }
                else
                {
                    tk2dBaseSprite baseAsset = PlayerShotSprite(prefab);
                    // Part 33 is accepted without a collection match. Any other
                    // part needs the base sprite's collection to match.
                    bool found = part == 33 ||
                        (baseAsset != null && baseAsset.Collection == sprite.Collection);
                    if (!found)
                    {
                        // Accept an exact ordinal match of any child sprite.
                        tk2dBaseSprite[] prefabSprites = prefab.GetComponentsInChildren<tk2dBaseSprite>(true);
                        // Child index i maps to part i + 1, so parts 1 to 32 name prefab children,
                        // e.g. a match at index 0 gives part 1; the scan stops after 32 children.
                        for (int i = 0; i < prefabSprites.Length && i < 32; i++)
                            if (prefabSprites[i].Collection == sprite.Collection)
                            { captured.part = (byte)(i + 1); found = true; break; }
                    }
                    if (!found)
                    {
                        if (!genericBeam)
                        {
                            // The log key pairs template and collection; at most 30 distinct keys
                            // are ever recorded, so each missing asset is logged once.
                            string missingAsset = description.template + ":" + sprite.Collection.name;
                            if (unresolvedPlayerMeshes.Count < 30 && unresolvedPlayerMeshes.Add(missingAsset))
                                LogBoth("Teammate mesh asset unresolved: " + missingAsset);
                            return;
                        }
                        settlement = true;
                    }
                }
            }
            // The settlement identity ignores the projectile description: part 0, kind 3, module
            // and variant 0, and the template is the beam's gun id mapped through pickupWireMap.
            if (settlement)
            {
                captured.part = 0;
                captured.shot.kind = 3;
                captured.shot.template = CompatBeamRelayPolicy.ResolveStableWireGunId(
                    pickupWireMap, ResolveLocalBeamGunId(projectile));
                captured.shot.module = 0;
                captured.shot.variant = 0;
            }
            // Ids wrap as uint and 0 is skipped because HandlePlayerMesh rejects id 0; with
            // nextPlayerMeshId at uint.MaxValue the first increment yields 0 and the second yields
            // 1.
            captured.shot.id = ++nextPlayerMeshId;
            if (captured.shot.id == 0) captured.shot.id = ++nextPlayerMeshId;
            localPlayerMeshes[filter] = new LocalPlayerMesh { projectile = projectile, sprite = sprite,
                collection = sprite.Collection, frame = captured };
        }

        /// <summary>
        /// Refreshes the registered frame in place from the live mesh and returns false when the
        /// mesh or its material can't be encoded. Vertices are stored as world-space offsets from
        /// the filter's position, which is sent once in the header.
        /// </summary>
        private static bool ReadLocalPlayerMesh(MeshFilter filter, LocalPlayerMesh local)
        {
            tk2dBaseSprite sprite = local.sprite;
            if (filter == null || sprite == null || !filter.gameObject.activeInHierarchy ||
                !sprite.renderer.enabled) return false;
            Mesh mesh = filter.sharedMesh;
            if (mesh == null || mesh.vertexCount <= 0 || mesh.vertexCount % 4 != 0 ||
                mesh.subMeshCount != 1) return false;
            PlayerMeshFrame captured = local.frame;
            int total;
            // Only the first total vertices are copied; the static scratch lists are shared across
            // calls.
            if (!ReadQuadPattern(mesh, out captured.pattern, out total) || total > 2048) return false;
            mesh.GetVertices(playerMeshVertices);
            mesh.GetUVs(0, playerMeshUvs);
            mesh.GetColors(playerMeshColors);
            if (playerMeshUvs.Count < total) return false;
            // The three arrays are reused while the vertex count is unchanged and reallocated
            // together when it changes.
            if (captured.vertices == null || captured.vertices.Length != total)
            {
                captured.vertices = new Vector3[total];
                captured.uv = new Vector2[total];
                captured.colors = new Color32[total];
            }
            playerMeshVertices.CopyTo(0, captured.vertices, 0, total);
            playerMeshUvs.CopyTo(0, captured.uv, 0, total);
            // A mesh without enough vertex colors takes the sprite's color for every vertex.
            if (playerMeshColors.Count >= total)
                playerMeshColors.CopyTo(0, captured.colors, 0, total);
            else
                for (int c = 0; c < total; c++) captured.colors[c] = sprite.color;
            captured.shot.position = filter.transform.position;
            for (int v = 0; v < captured.vertices.Length; v++)
            {
                // World-space displacement from the captured position.
                Vector3 relative = filter.transform.TransformPoint(captured.vertices[v]) -
                    captured.shot.position;
                // The 511 bound keeps the fixed-point encoding in BuildPlayerMeshPacket inside
                // Int16: 511 × 64 = 32704 fits, while 512 × 64 = 32768 would overflow. UVs must
                // lie in [0, 1] so u × 65535 fits an unsigned short.
                if (!IsFinite(relative.x) || !IsFinite(relative.y) || !IsFinite(relative.z) ||
                    Mathf.Abs(relative.x) >= 511f || Mathf.Abs(relative.y) >= 511f ||
                    Mathf.Abs(relative.z) >= 511f ||
                    !IsFinite(captured.uv[v].x) || !IsFinite(captured.uv[v].y) ||
                    captured.uv[v].x < 0f || captured.uv[v].x > 1f ||
                    captured.uv[v].y < 0f || captured.uv[v].y > 1f) return false;
                captured.vertices[v] = relative;
            }
            captured.shot.spriteId = (ushort)sprite.spriteId;
            // Bit 1 is always set and bit 2 marks the Player sorting layer; bits 4 and 8 are added
            // below, keeping flags within the low four bits HandlePlayerMesh accepts.
            captured.flags = (byte)(1 |
                (sprite.renderer.sortingLayerName == "Player" ? 2 : 0));
            captured.order = sprite.renderer.sortingOrder;
            captured.layer = (byte)sprite.gameObject.layer;
            Material material = sprite.renderer.sharedMaterial;
            if (material == null || material.shader == null) return false;
            // Codes 1 and 2 name two specific shaders and 0 any other; receivers reject codes
            // above 2.
            captured.shader = material.shader.name == "tk2d/CutoutVertexColorTintableTilted" ? (byte)1 :
                material.shader.name == "Brave/LitTk2dCustomFalloffTintableTiltedCutoutEmissive" ? (byte)2 : (byte)0;
            captured.emission = material.HasProperty("_EmissivePower") ? material.GetFloat("_EmissivePower") : 0f;
            // Only settlement parts read these channels.
            captured.blackBullet = captured.part == 33 && material.HasProperty("_BlackBullet") ?
                material.GetFloat("_BlackBullet") : 0f;
            captured.emissiveColorPower = captured.part == 33 &&
                material.HasProperty("_EmissiveColorPower") ? material.GetFloat("_EmissiveColorPower") : 0f;
            // White is the default; _OverrideColor wins over _TintColor when a material has both,
            // and the flag bit records which one was read.
            captured.tint = Color.white;
            if (material.HasProperty("_OverrideColor"))
            {
                captured.flags |= 4;
                captured.tint = material.GetColor("_OverrideColor");
            }
            else if (material.HasProperty("_TintColor"))
            {
                captured.flags |= 8;
                captured.tint = material.GetColor("_TintColor");
            }
            return true;
        }

        /// <summary>
        /// Picks the gun id for a beam settlement: the shot's tagged source id first, then the
        /// beam's gun, then the projectile's possible source gun, and -1 when none is known or the
        /// projectile is null.
        /// </summary>
        private int ResolveLocalBeamGunId(Projectile projectile)
        {
            if (projectile == null) return -1;
            int tagged = PlayerShotSourceId(projectile);
            if (tagged >= 0) return tagged;
            BeamController beam = projectile.GetComponent<BeamController>();
            if (beam != null && beam.Gun != null) return beam.Gun.PickupObjectId;
            return projectile.PossibleSourceGun != null ? projectile.PossibleSourceGun.PickupObjectId : -1;
        }

        /// <summary>
        /// Encodes vertices start through start + count - 1 of a frame as one packet. Kind 3 frames
        /// go through CompatBeamMeshCodec and yield null when encoding fails; other kinds use a
        /// 64-byte header plus 14 bytes per vertex, the layout HandlePlayerMesh reads back.
        /// </summary>
        private byte[] BuildPlayerMeshPacket(PlayerMeshFrame frame, int start, int count)
        {
            if (frame.shot.kind == 3)
            {
                var header = new CompatBeamMeshHeader {
                    Slot = IsClient ? mySlot : (byte)0, Id = frame.shot.id,
                    Sequence = frame.shot.sequence, WireGunId = frame.shot.template, Kind = 3,
                    Flags = frame.flags, Shader = frame.shader, SpriteId = frame.shot.spriteId,
                    Pattern = frame.pattern, PosX = frame.shot.position.x,
                    PosY = frame.shot.position.y, PosZ = frame.shot.position.z,
                    Emission = frame.emission, TintR = frame.tint.r, TintG = frame.tint.g,
                    TintB = frame.tint.b, TintA = frame.tint.a, SortingOrder = (short)frame.order,
                    Layer = frame.layer, BlackBullet = frame.blackBullet,
                    EmissiveColorPower = frame.emissiveColorPower
                };
                // The scratch array holds 72 vertices, so count can't exceed 72 on this path.
                for (int index = 0; index < count; index++)
                {
                    int vertex = start + index;
                    Vector3 position = frame.vertices[vertex];
                    Vector2 uv = frame.uv[vertex];
                    Color32 color = frame.colors[vertex];
                    genericBeamEncodeScratch[index] = new CompatBeamVertex {
                        X = position.x, Y = position.y, Z = position.z,
                        U = uv.x, V = uv.y, R = color.r, G = color.g,
                        B = color.b, A = color.a
                    };
                }
                byte[] beamPacket = new byte[CompatBeamMeshCodec.PacketLength(count)];
                return CompatBeamMeshCodec.TryEncodeChunkSlice(
                    Magic, WireRevision, header, genericBeamEncodeScratch, 0,
                    frame.vertices.Length, start, count, 3, beamPacket, out int beamLength) ? beamPacket : null;
            }
            // For example, 72 vertices give 64 + 72 × 14 = 1072 bytes.
            byte[] packet = new byte[64 + count * 14];
            WriteMeshUInt32(packet, 0, Magic);
            packet[4] = 121;
            packet[5] = IsClient ? mySlot : (byte)0;
            // The slice count fits one byte, while the total vertex count and start use 16-bit
            // fields at offsets 26 and 28.
            packet[6] = (byte)count;
            packet[7] = WireRevision;
            WriteMeshUInt32(packet, 8, frame.shot.id);
            WriteMeshUInt32(packet, 12, frame.shot.sequence);
            WriteMeshShort(packet, 16, frame.shot.template);
            packet[18] = frame.shot.module; packet[19] = frame.shot.variant;
            packet[20] = frame.shot.kind; packet[21] = frame.part; packet[22] = frame.flags; packet[23] = frame.shader;
            WriteMeshShort(packet, 24, frame.shot.spriteId); WriteMeshShort(packet, 26, frame.vertices.Length);
            WriteMeshShort(packet, 28, start); WriteMeshShort(packet, 30, frame.pattern);
            WriteMeshSingle(packet, 32, frame.shot.position.x);
            WriteMeshSingle(packet, 36, frame.shot.position.y);
            WriteMeshSingle(packet, 40, frame.shot.position.z);
            WriteMeshSingle(packet, 44, frame.emission);
            packet[48] = frame.tint.r; packet[49] = frame.tint.g; packet[50] = frame.tint.b; packet[51] = frame.tint.a;
            // Byte 55 stays zero; HandlePlayerMesh rejects a packet where it isn't.
            WriteMeshShort(packet, 52, frame.order); packet[54] = frame.layer;
            WriteMeshSingle(packet, 56, frame.blackBullet);
            WriteMeshSingle(packet, 60, frame.emissiveColorPower);
            for (int index = 0; index < count; index++)
            {
                int offset = 64 + index * 14;
                int vertex = start + index;
                Vector3 position = frame.vertices[vertex];
                // Positions are fixed-point in 1/64 steps, e.g. 1.5 becomes 96; UVs scale by
                // 65535, e.g. 0.25 becomes 16384.
                WriteMeshShort(packet, offset, Mathf.RoundToInt(position.x * 64f));
                WriteMeshShort(packet, offset + 2, Mathf.RoundToInt(position.y * 64f));
                WriteMeshShort(packet, offset + 4, Mathf.RoundToInt(position.z * 64f));
                WriteMeshShort(packet, offset + 6, Mathf.RoundToInt(frame.uv[vertex].x * 65535f));
                WriteMeshShort(packet, offset + 8, Mathf.RoundToInt(frame.uv[vertex].y * 65535f));
                Color32 color = frame.colors[vertex];
                packet[offset + 10] = color.r; packet[offset + 11] = color.g;
                packet[offset + 12] = color.b; packet[offset + 13] = color.a;
            }
            return packet;
        }

        /// <summary>
        /// Asset identity of a frame; a displayed remote mesh only takes newer epochs with the same
        /// identity.
        /// </summary>
        private static bool SamePlayerMeshAsset(PlayerMeshFrame first, PlayerMeshFrame second)
        {
            return first.shot.template == second.shot.template && first.shot.module == second.shot.module &&
                first.shot.variant == second.shot.variant && first.shot.kind == second.shot.kind &&
                first.part == second.part;
        }

        /// <summary>
        /// Every chunk of one sequence must repeat the same header, so a mismatch rejects the
        /// packet instead of mixing two payloads.
        /// </summary>
        private static bool SameMeshPayload(PlayerMeshFrame stored, PlayerMeshFrame frame, int total)
        {
            return SamePlayerMeshAsset(stored, frame) && stored.vertices.Length == total &&
                stored.pattern == frame.pattern && stored.shot.spriteId == frame.shot.spriteId &&
                stored.flags == frame.flags && stored.shader == frame.shader &&
                stored.shot.position == frame.shot.position && stored.order == frame.order &&
                stored.layer == frame.layer && stored.emission == frame.emission &&
                stored.blackBullet == frame.blackBullet &&
                stored.emissiveColorPower == frame.emissiveColorPower &&
                stored.tint.Equals((object)frame.tint);
        }

        /// <summary>
        /// Re-quantizes the stored values and compares them with a resent chunk, so a duplicate
        /// fragment is accepted only when its vertex bytes are identical.
        /// </summary>
        private static bool SameMeshFragment(PlayerMeshFrame frame, byte[] packet, int start, int count)
        {
            for (int i = 0; i < count; i++)
            {
                int offset = 64 + i * 14, vertex = start + i;
                Vector3 position = frame.vertices[vertex];
                Vector2 uv = frame.uv[vertex];
                Color32 color = frame.colors[vertex];
                if (BitConverter.ToInt16(packet, offset) != (short)Mathf.RoundToInt(position.x * 64f) ||
                    BitConverter.ToInt16(packet, offset + 2) != (short)Mathf.RoundToInt(position.y * 64f) ||
                    BitConverter.ToInt16(packet, offset + 4) != (short)Mathf.RoundToInt(position.z * 64f) ||
                    BitConverter.ToUInt16(packet, offset + 6) != (ushort)Mathf.RoundToInt(uv.x * 65535f) ||
                    BitConverter.ToUInt16(packet, offset + 8) != (ushort)Mathf.RoundToInt(uv.y * 65535f) ||
                    color.r != packet[offset + 10] || color.g != packet[offset + 11] ||
                    color.b != packet[offset + 12] || color.a != packet[offset + 13]) return false;
            }
            return true;
        }

        /// <summary>
        /// Per key, at most one older incomplete epoch kept as a repair target after a newer
        /// sequence started; its bytes count in supersededPlayerMeshBytes.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, PlayerMeshFrame> supersededPlayerMeshes
            = new System.Collections.Generic.Dictionary<ulong, PlayerMeshFrame>();
        /// <summary>
        /// Last sequence rejected per key after conflicting chunks; sequences at or before it are
        /// ignored. New keys are added only while the map has fewer than 256 entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, uint> rejectedMeshSequences
            = new System.Collections.Generic.Dictionary<ulong, uint>();
        /// <summary>
        /// Local captures keyed by MeshFilter, capped at 128 by CaptureLocalPlayerMesh.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<MeshFilter, LocalPlayerMesh> localPlayerMeshes
            = new System.Collections.Generic.Dictionary<MeshFilter, LocalPlayerMesh>();
        /// <summary>
        /// Per key of sender slot and shot id, the newest epoch being reassembled; up to 384
        /// entries, with bytes in pendingPlayerMeshBytes.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, PlayerMeshFrame> pendingPlayerMeshes
            = new System.Collections.Generic.Dictionary<ulong, PlayerMeshFrame>();
        /// <summary>
        /// Completed remote frames currently applied; new keys stop being added at 256 entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, RemotePlayerMesh> teammateMeshes
            = new System.Collections.Generic.Dictionary<ulong, RemotePlayerMesh>();
        /// <summary>
        /// Keys of ended shots; chunks for them are acknowledged and dropped.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<ulong> endedPlayerMeshes
            = new System.Collections.Generic.HashSet<ulong>();
        private readonly System.Collections.Generic.HashSet<string> unresolvedPlayerMeshes
            = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Reserved bytes at 24 per vertex (12 position, 8 UV, 4 color); with
        /// supersededPlayerMeshBytes, capped at 4194304 in total.
        /// </summary>
        private long pendingPlayerMeshBytes;
        private long supersededPlayerMeshBytes, supersededMeshCompletions, supersededMeshEvictions;
        private long meshConflictRejects, meshStaleCompletions;
        private readonly System.Collections.Generic.List<tk2dBaseSprite> playerMeshSpriteScratch
            = new System.Collections.Generic.List<tk2dBaseSprite>();
        private CompatBeamMeshReceiver genericBeamReceiver;
        /// <summary>
        /// Sized to one 72-vertex fragment, the chunk size HandlePlayerMesh uses.
        /// </summary>
        private readonly CompatBeamVertex[] genericBeamEncodeScratch = new CompatBeamVertex[72];
        private uint nextPlayerMeshId;
        private long playerMeshFramesReceived;
        private static readonly System.Collections.Generic.List<Vector3> playerMeshVertices;
        private static readonly System.Collections.Generic.List<Vector2> playerMeshUvs;
        private static readonly System.Collections.Generic.List<Color32> playerMeshColors;
        // A rejected mesh can never be consumed: release it immediately.
        private void ReleaseMeshSlot(ulong key, bool superseded)
        {
            // Drops the frame from whichever map it lives in and subtracts its reserved bytes; a
            // missing key leaves both totals unchanged.
            PlayerMeshFrame removed;
            if (superseded)
            {
                if (!supersededPlayerMeshes.TryGetValue(key, out removed)) return;
                supersededPlayerMeshBytes -= removed.pendingBytes;
                supersededPlayerMeshes.Remove(key);
                return;
            }
            PlayerMeshFrame current;
            if (!pendingPlayerMeshes.TryGetValue(key, out current)) return;
            pendingPlayerMeshBytes -= current.pendingBytes;
            pendingPlayerMeshes.Remove(key);
        }

        private CompatBeamMeshReceiver EnsureGenericBeamReceiver()
        {
            // Created on first use and kept, so its reassembly state persists across packets.
            if (genericBeamReceiver == null) genericBeamReceiver = new CompatBeamMeshReceiver(new UnityGenericBeamRenderSink(this));
            return genericBeamReceiver;
        }

        /// <summary>
        /// The header is decoded first so an invalid packet is refused before an owner lease is
        /// taken; the receiver then does its own reassembly and rendering.
        /// </summary>
        private bool HandleGenericBeamMesh(byte[] packet, out PlayerShotOwnerLease lease)
        {
            lease = null;
            int self = IsClient ? mySlot : 0;
            CompatBeamMeshHeader header;
            if (!CompatBeamMeshCodec.TryDecodeHeader(packet, packet.Length, Magic, WireRevision,
                3, self, pickupWireMap, out header)) return false;
            if (!TryPlayerShotOwner(header.Slot, IsClient ? myFloor : hostFloorCounter, currentEnvelopeBinding, out lease))
                return false;
            int beamSlot;
            uint beamSequence;
            bool beamCompleted;
            if (!EnsureGenericBeamReceiver().IngestPacket(packet, packet.Length, Magic,
                WireRevision, 3, self, pickupWireMap, SampleArrivalTime(),
                out beamSlot, out beamSequence, out beamCompleted)) return false;
            // Count only a completed mesh advance.
            if (beamCompleted) playerMeshFramesReceived++;
            return true;
        }

        /// <summary>
        /// Returns false for malformed, over-limit or conflicting packets, and true when the packet
        /// was used or deliberately ignored, such as an ended shot or an older sequence. The lease
        /// is set once the sender's ownership is bound.
        /// </summary>
        private bool HandlePlayerMesh(byte[] packet, out PlayerShotOwnerLease lease)
        {
            lease = null;
            byte genericKind;
            if (CompatBeamMeshCodec.TryPeekPacketKind(packet, out genericKind) && genericKind == 3)
            {
                return HandleGenericBeamMesh(packet, out lease);
            }
            if (!IsCompletePlayerMesh(packet)) return false;
            // A sender slot above 3, or equal to this peer's own slot (0 on the host), is refused.
            int senderSlot = packet[5], cnt = packet[6], start = BitConverter.ToUInt16(packet, 28);
            if (senderSlot > 3 || senderSlot == (IsClient ? mySlot : 0)) return false;
            PlayerMeshFrame frame = new PlayerMeshFrame();
            frame.shot.owner = senderSlot;
            frame.shot.id = BitConverter.ToUInt32(packet, 8);
            frame.shot.sequence = BitConverter.ToUInt32(packet, 12);
            frame.shot.template = BitConverter.ToUInt16(packet, 16);
            frame.shot.module = packet[18]; frame.shot.variant = packet[19];
            frame.shot.kind = packet[20]; frame.part = packet[21];
            frame.flags = packet[22]; frame.shader = packet[23];
            frame.shot.spriteId = BitConverter.ToUInt16(packet, 24);
            int total = BitConverter.ToUInt16(packet, 26); frame.pattern = BitConverter.ToUInt16(packet, 30);
            frame.shot.position = new Vector3(BitConverter.ToSingle(packet, 32), BitConverter.ToSingle(packet, 36),
                BitConverter.ToSingle(packet, 40));
            frame.emission = BitConverter.ToSingle(packet, 44);
            frame.tint = new Color32(packet[48], packet[49], packet[50], packet[51]);
            frame.order = BitConverter.ToInt16(packet, 52); frame.layer = packet[54];
            frame.blackBullet = BitConverter.ToSingle(packet, 56);
            frame.emissiveColorPower = BitConverter.ToSingle(packet, 60);
            // Only kinds 1 and 2 are valid here since kind 3 was routed above; flags must fit the
            // four bits the sender sets, and finite bounds guard values used in rendering.
            if (frame.shot.id == 0 || frame.shot.sequence == 0 || frame.shot.kind < 1 || frame.shot.kind > 2 ||
                frame.part > 33 || (frame.flags & ~15) != 0 ||
                frame.shader > 2 || !ValidQuadPattern(frame.pattern) ||
                !IsFinite(frame.shot.position.x) || !IsFinite(frame.shot.position.y) ||
                !IsFinite(frame.shot.position.z) || frame.shot.position.sqrMagnitude > 10000000000f ||
                !IsFinite(frame.emission) || Mathf.Abs(frame.emission) > 50000f ||
                !IsFinite(frame.blackBullet) || Mathf.Abs(frame.blackBullet) > 50000f ||
                !IsFinite(frame.emissiveColorPower) || Mathf.Abs(frame.emissiveColorPower) > 50000f ||
                frame.layer > 31 || packet[55] != 0) return false;
            // Bind before any collection mutation or sprite lookup.
            if (!TryPlayerShotOwner(senderSlot, IsClient ? myFloor : hostFloorCounter,
                currentEnvelopeBinding, out lease)) return false;
            ulong key = PlayerShotKey(senderSlot, frame.shot.id);
            // A reordered tail cannot resurrect an ended shot.
            if (endedPlayerMeshes.Contains(key)) return true;

            PlayerMeshFrame pending, retired;
            PlayerMeshFrame target = null;
            pendingPlayerMeshes.TryGetValue(key, out pending);
            supersededPlayerMeshes.TryGetValue(key, out retired);
            bool completingSuperseded = false;
            // A packet joins an existing reassembly only when its sequence equals the pending or
            // the superseded epoch exactly; otherwise it starts a new epoch.
            if (pending != null && pending.shot.sequence == frame.shot.sequence) target = pending;
            else if (retired != null && retired.shot.sequence == frame.shot.sequence) { target = retired; completingSuperseded = true; }
            if (target != null)
            {
                if (!SameMeshPayload(target, frame, total)) return false;
                // Chunks write into the stored frame, so the header just parsed is discarded after
                // the match.
                frame = target;
            }
            else
            {
                RemotePlayerMesh activeMesh;
                bool hasActive = teammateMeshes.TryGetValue(key, out activeMesh);
                // A different asset arriving under a live key is ignored rather than replacing it.
                if (hasActive && !SamePlayerMeshAsset(activeMesh.frame, frame)) return true;
                uint rejectedSequence;
                // Sequence checks use the signed difference so they survive uint wrap: with a
                // rejected sequence of uint.MaxValue and a new sequence 1, the difference wraps to
                // 2, so 1 counts as newer.
                if (rejectedMeshSequences.TryGetValue(key, out rejectedSequence) && (int)(frame.shot.sequence - rejectedSequence) <= 0) return true;
                uint currentSequence = pending != null ? pending.shot.sequence
                    : retired != null ? retired.shot.sequence : 0;
                // A sequence older than the tracked epoch is ignored; an equal one would have
                // matched above.
                if (currentSequence != 0 && (int)(frame.shot.sequence - currentSequence) < 0) return true;
                if (pending == null && retired == null && hasActive &&
                    (int)(frame.shot.sequence - activeMesh.frame.shot.sequence) <= 0) return true;
                if (pendingPlayerMeshes.Count >= 384 ||
                    (!hasActive && teammateMeshes.Count >= 256)) return false;

                // For example, a 200-vertex mesh reserves 200 × 24 = 4800 bytes.
                int reservedBytes = total * 24;
                if (pendingPlayerMeshBytes + supersededPlayerMeshBytes + reservedBytes >
                    4194304L) return false;
                tk2dBaseSprite prefabSprite = ResolvePlayerMeshSprite(frame);
                if (prefabSprite == null || prefabSprite.Collection == null ||
                    frame.shot.spriteId >= prefabSprite.Collection.spriteDefinitions.Length) return false;
                frame.vertices = new Vector3[total];
                frame.uv = new Vector2[total];
                frame.colors = new Color32[total];
                // One flag per 72-vertex fragment, rounded up: 200 vertices give (200 + 71) / 72 =
                // 3 fragments.
                frame.received = new bool[(total + 72 - 1) / 72];
                frame.pendingBytes = reservedBytes;
                // With only a superseded frame, it moves to pending here and the next block moves
                // it back, so it stays the superseded epoch. With both present, the older
                // superseded frame is evicted, so a key keeps at most one pending and one
                // superseded frame.
                if (pending == null && retired != null)
                {
                    pendingPlayerMeshes[key] = retired;
                    pendingPlayerMeshBytes += retired.pendingBytes;
                    supersededPlayerMeshes.Remove(key);
                    supersededPlayerMeshBytes -= retired.pendingBytes;
                    pending = retired;
                    retired = null;
                }
                else if (retired != null)
                {
                    supersededPlayerMeshes.Remove(key);
                    supersededPlayerMeshBytes -= retired.pendingBytes;
                    supersededMeshEvictions++;
                }
                // Start an untrusted newer epoch only after retaining any
                // incomplete old epoch as its repair target.
                if (pending != null)
                {
                    pendingPlayerMeshes.Remove(key);
                    pendingPlayerMeshBytes -= pending.pendingBytes;
                    supersededPlayerMeshes[key] = pending;
                    supersededPlayerMeshBytes += pending.pendingBytes;
                }
                frame.pendingSince = Time.unscaledTime;
                // The new frame becomes the pending epoch; pendingSince records when it started.
                pendingPlayerMeshes[key] = frame;
                pendingPlayerMeshBytes += reservedBytes;
            }
            frame.shot.lastPacket = SampleArrivalTime();
            // Fragments are 72-vertex spans addressed by start, e.g. start 144 is fragment 2.
            int fragment = start / 72;
            // A resent fragment is accepted only when identical; different data for it drops the
            // whole epoch, frees its slot and records the sequence so its later chunks are
            // ignored.
            if (frame.received[fragment])
            {
                if (SameMeshFragment(frame, packet, start, cnt)) return true;
                ReleaseMeshSlot(key, completingSuperseded);
                if (rejectedMeshSequences.Count < 256
                    || rejectedMeshSequences.ContainsKey(key))
                    rejectedMeshSequences[key] = frame.shot.sequence;
                meshConflictRejects++;
                return false;
            }
            for (int i = 0; i < cnt; i++)
            {
                int offset = 64 + i * 14, vertex = start + i;
                frame.vertices[vertex] = new Vector3(BitConverter.ToInt16(packet, offset) / 64f,
                    BitConverter.ToInt16(packet, offset + 2) / 64f, BitConverter.ToInt16(packet, offset + 4) / 64f);
                frame.uv[vertex] = new Vector2(BitConverter.ToUInt16(packet, offset + 6) / 65535f,
                    BitConverter.ToUInt16(packet, offset + 8) / 65535f);
                frame.colors[vertex] = new Color32(packet[offset + 10], packet[offset + 11],
                    packet[offset + 12], packet[offset + 13]);
            }
            frame.received[fragment] = true;
            frame.chunks++;
            // The frame completes only when every fragment has arrived; until then it stays in its
            // map.
            if (frame.chunks != frame.received.Length) return true;
            // Frees the slot that held the frame; completing the current epoch also drops an older
            // superseded one for the key.
            if (completingSuperseded)
            {
                supersededPlayerMeshes.Remove(key);
                supersededPlayerMeshBytes -= frame.pendingBytes;
                supersededMeshCompletions++;
            }
            else
            {
                pendingPlayerMeshes.Remove(key);
                pendingPlayerMeshBytes -= frame.pendingBytes;
                if (retired != null && retired != frame)
                {
                    supersededPlayerMeshes.Remove(key);
                    supersededPlayerMeshBytes -= retired.pendingBytes;
                }
            }
            RemotePlayerMesh active;
            // A completion at or before the displayed sequence, such as a superseded epoch
            // finishing late, is counted as stale and not shown.
            if (teammateMeshes.TryGetValue(key, out active) &&
                (int)(frame.shot.sequence - active.frame.shot.sequence) <= 0)
            {
                meshStaleCompletions++;
                return true;
            }
            // The RemotePlayerMesh object is kept for a key and only its frame is swapped before
            // the visual is applied.
            if (active == null) active = new RemotePlayerMesh();
            active.frame = frame; teammateMeshes[key] = active;
            ApplyPlayerMeshVisual(active);
            // Count only after the mesh has replaced the active remote slot.
            playerMeshFramesReceived++;
            return true;
        }
    }
}
