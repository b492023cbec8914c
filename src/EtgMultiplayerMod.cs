/*
 * Encodes, validates and decodes two kinds of multiplayer packets (black hole distortion frames
 * and cooperative ping or phrase signals) and keeps the receiving side's state for each. A black
 * hole Frame is turned into bytes by Encode, checked by Valid or ValidRange, and rebuilt by
 * ReadValidated. BlackHolePresentationVisual.Apply consumes a Frame: it creates a distortion
 * render pass on the first live frame and tears it down when an ended frame arrives. Coop signals
 * follow the same Build, ValidPayload and ReadValidated path and are kept per slot in
 * CoopSignalState, which drops stale or too frequent ones. BossRushRoutes maps boss rush modes and
 * next-floor indices to scene, flow and prefab names and back again.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Owns at most one distortion material at a time; a non-null Material means it is currently
    /// registered as an extra render pass on the stored pixelator.
    /// </summary>
    internal sealed class BlackHolePresentationVisual
    {
        internal Material Material;
        /// <summary>
        /// Kept so that Clear deregisters from the same pixelator instance the material was
        /// registered with.
        /// </summary>
        private Pixelator pixelator;
        /// <summary>
        /// World-space center from the last live frame, kept so RefreshCenter can recompute the
        /// viewport position when the camera moves between frames.
        /// </summary>
        private Vector2 center;

        internal void Apply(BlackHolePresentationWire.Frame frame)
        {
            // An ended frame removes the pass entirely; a later live frame creates a fresh
            // material.
            if (frame.Ended)
            {
                Clear();
                return;
            }
            // Lazy creation: only the first live frame after construction or Clear allocates and
            // registers the material, and later frames reuse it.
            if (Material == null)
            {
                Material = new Material(ShaderCache.Acquire("Brave/Internal/DistortionRadius"));
                pixelator = Pixelator.Instance;
                pixelator.RegisterAdditionalRenderPass(Material);
            }
            center = frame.Center;
            Material.SetFloat("_Strength", frame.Strength);
            Material.SetFloat("_TimePulse", frame.TimePulse);
            Material.SetFloat("_RadiusFactor", frame.RadiusFactor);
            RefreshCenter();
        }

        /// <summary>
        /// Projects the stored world center through the main camera into viewport coordinates, so a
        /// center in the middle of the screen gives about (0.5, 0.5). Does nothing before the first
        /// live frame or after Clear.
        /// </summary>
        internal void RefreshCenter()
        {
            if (Material == null)
            {
                return;
            }
            var view = GameManager.Instance.MainCameraController.Camera.WorldToViewportPoint(
                center.ToVector3ZUp(0f));
            Material.SetVector("_WaveCenter", new Vector4(view.x, view.y, 0f, 0f));
        }

        /// <summary>
        /// Deregisters and destroys the material, then resets both fields; calling it again only
        /// repeats the field reset.
        /// </summary>
        internal void Clear()
        {
            if (Material != null)
            {
                if (pixelator != null)
                {
                    pixelator.DeregisterAdditionalRenderPass(Material);
                }
                UnityEngine.Object.Destroy(Material);
            }
            Material = null;
            pixelator = null;
        }
    }

    internal static class BlackHolePresentationWire
    {
        /// <summary>
        /// One struct carries three wire shapes: a live state frame, a bare end marker and a planet
        /// report. After ReadValidated, Ended and PlanetReport are never both true.
        /// </summary>
        internal struct Frame
        {
            internal byte Slot;
            internal uint Instance;
            internal uint Sequence;
            internal bool Ended;
            internal bool CoreActive;
            internal bool DestroysBullets;
            internal bool OuterLimits;
            internal bool PlanetReport;
            internal byte OwnerSlot;
            internal uint OwnerBinding;
            internal uint Planets;
            internal Vector2 Center;
            internal Vector2 PhysicsCenter;
            internal float Strength;
            internal float TimePulse;
            internal float RadiusFactor;
            internal float Radius;
            internal float RadiusSquared;
            internal float Gravity;
            internal float ActorGravity;
            internal float DamageRadius;
            internal float EnemyDps;
        }

        internal const byte StateMessage = 46;
        internal const byte EndMessage = 47;
        /// <summary>
        /// Header layout: magic (4 bytes), message id, slot, revision, flags, instance (4 bytes),
        /// sequence (4 bytes).
        /// </summary>
        internal const int HeaderSize = 16;
        /// <summary>
        /// Header plus 13 four-byte floats: 16 + 52 = 68.
        /// </summary>
        internal const int StateSize = 68;

        internal static byte[] Encode(Frame frame, byte revision)
        {
            // PlanetReport takes precedence over Ended. A report is 28 bytes: the header, an owner
            // slot byte, three zero padding bytes, the binding and the planet count.
            var bytes = new byte[frame.PlanetReport ? 28 : frame.Ended ? HeaderSize : StateSize];
            ProjectileWire.WriteUInt32(bytes, 0, 1296520261u);
            // Planet reports reuse the end message id and are told apart by flag byte 7 being 1.
            bytes[4] = frame.Ended || frame.PlanetReport ? EndMessage : StateMessage;
            bytes[5] = frame.Slot;
            bytes[6] = revision;
            if (!frame.Ended)
            {
                // Flag bits are 1, 2 and 4; for example CoreActive plus OuterLimits gives 5.
                bytes[7] = (byte)((frame.CoreActive ? 1 : 0)
                    | (frame.DestroysBullets ? 2 : 0)
                    | (frame.OuterLimits ? 4 : 0));
            }
            ProjectileWire.WriteUInt32(bytes, 8, frame.Instance);
            ProjectileWire.WriteUInt32(bytes, 12, frame.Sequence);
            if (frame.PlanetReport)
            {
                // Overwrites any flags written above, so a report always carries exactly 1 in byte
                // 7.
                bytes[7] = 1;
                bytes[16] = frame.OwnerSlot;
                ProjectileWire.WriteUInt32(bytes, 20, frame.OwnerBinding);
                ProjectileWire.WriteUInt32(bytes, 24, frame.Planets);
                return bytes;
            }
            if (frame.Ended)
            {
                return bytes;
            }
            ProjectileWire.WriteSingle(bytes, 16, frame.Center.x);
            ProjectileWire.WriteSingle(bytes, 20, frame.Center.y);
            ProjectileWire.WriteSingle(bytes, 24, frame.Strength);
            ProjectileWire.WriteSingle(bytes, 28, frame.TimePulse);
            ProjectileWire.WriteSingle(bytes, 32, frame.RadiusFactor);
            ProjectileWire.WriteSingle(bytes, 36, frame.PhysicsCenter.x);
            ProjectileWire.WriteSingle(bytes, 40, frame.PhysicsCenter.y);
            ProjectileWire.WriteSingle(bytes, 44, frame.Radius);
            ProjectileWire.WriteSingle(bytes, 48, frame.RadiusSquared);
            ProjectileWire.WriteSingle(bytes, 52, frame.Gravity);
            ProjectileWire.WriteSingle(bytes, 56, frame.ActorGravity);
            ProjectileWire.WriteSingle(bytes, 60, frame.DamageRadius);
            ProjectileWire.WriteSingle(bytes, 64, frame.EnemyDps);
            return bytes;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            // A null packet passes length 0, which fails the header-size check.
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }

        internal static bool ValidRange(
            byte[] packet,
            int start,
            int packetLength,
            byte revision)
        {
            // The length is checked before any read. The slot must be at most 3, the revision must
            // match the caller's, and an instance of 0 is rejected.
            if (packet == null
                || packetLength < HeaderSize
                || BitConverter.ToUInt32(packet, start) != 1296520261u
                || packet[start + 5] > 3
                || packet[start + 6] != revision
                || BitConverter.ToUInt32(packet, start + 8) == 0)
            {
                return false;
            }
            if (packet[start + 4] == EndMessage)
            {
                if (packet[start + 7] == 1)
                {
                    // The planet count is read as signed and must be positive, so a value such as
                    // 0x80000000 is rejected even though Frame.Planets is unsigned.
                    return packetLength == 28
                        && packet[start + 16] <= 3
                        && packet[start + 17] == 0
                        && packet[start + 18] == 0
                        && packet[start + 19] == 0
                        && BitConverter.ToUInt32(packet, start + 20) != 0
                        && BitConverter.ToInt32(packet, start + 24) > 0;
                }
                // A plain end marker needs a zero flag byte and exactly the header length.
                return packet[start + 7] == 0 && packetLength == HeaderSize;
            }
            // Only flag bits 0 to 2 are allowed, so a flag byte of 8 is rejected.
            if (packet[start + 4] != StateMessage
                || packetLength != StateSize
                || (packet[start + 7] & ~7) != 0)
            {
                return false;
            }
            // Scans all 13 floats and rejects NaN or infinity. From offset 44 on (Radius through
            // EnemyDps) negative values are also rejected, while centers, strength, pulse and
            // radius factor may be negative.
            for (var offset = HeaderSize; offset < StateSize; offset += 4)
            {
                var value = ProjectileWire.ReadSingle(packet, start + offset);
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
                if (offset >= 44 && value < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads from offset 0 and performs no checks itself, so it expects a packet that has
        /// already passed Valid.
        /// </summary>
        internal static Frame ReadValidated(byte[] packet)
        {
            var frame = new Frame
            {
                Slot = packet[5],
                Instance = BitConverter.ToUInt32(packet, 8),
                Sequence = BitConverter.ToUInt32(packet, 12),
                Ended = packet[4] == EndMessage,
            };
            // Reverses Encode's precedence: end id plus flag 1 becomes a planet report with Ended
            // cleared.
            if (frame.Ended && packet[7] == 1)
            {
                frame.Ended = false;
                frame.PlanetReport = true;
                frame.OwnerSlot = packet[16];
                frame.OwnerBinding = BitConverter.ToUInt32(packet, 20);
                frame.Planets = BitConverter.ToUInt32(packet, 24);
                return frame;
            }
            if (frame.Ended)
            {
                return frame;
            }
            frame.Center = new Vector2(ProjectileWire.ReadSingle(packet, 16),
                ProjectileWire.ReadSingle(packet, 20));
            frame.Strength = ProjectileWire.ReadSingle(packet, 24);
            frame.TimePulse = ProjectileWire.ReadSingle(packet, 28);
            frame.RadiusFactor = ProjectileWire.ReadSingle(packet, 32);
            // Flag bits are decoded only for state frames; the other shapes leave them false.
            frame.CoreActive = (packet[7] & 1) != 0;
            frame.DestroysBullets = (packet[7] & 2) != 0;
            frame.OuterLimits = (packet[7] & 4) != 0;
            frame.PhysicsCenter = new Vector2(
                ProjectileWire.ReadSingle(packet, 36),
                ProjectileWire.ReadSingle(packet, 40));
            frame.Radius = ProjectileWire.ReadSingle(packet, 44);
            frame.RadiusSquared = ProjectileWire.ReadSingle(packet, 48);
            frame.Gravity = ProjectileWire.ReadSingle(packet, 52);
            frame.ActorGravity = ProjectileWire.ReadSingle(packet, 56);
            frame.DamageRadius = ProjectileWire.ReadSingle(packet, 60);
            frame.EnemyDps = ProjectileWire.ReadSingle(packet, 64);
            return frame;
        }
    }

    /// <summary>
    /// Modes 0, 4 and 5 use the ordinary loader; only modes 2 and 3 are resolved through the tables
    /// below.
    /// </summary>
    internal static class BossRushRoutes
    {
        internal const byte Normal = 2;
        internal const byte Super = 3;
        internal const byte OrdinaryNormal = 4;
        internal const byte OrdinarySuper = 5;

        internal static bool ValidMode(byte mode)
        {
            return UsesOrdinaryLoader(mode) || mode == Normal || mode == Super;
        }

        internal static bool UsesOrdinaryLoader(byte mode)
        {
            return mode == 0
                || mode == OrdinaryNormal
                || mode == OrdinarySuper;
        }

        internal static bool ValidDestination(
            byte mode,
            int nextIndex,
            string scene)
        {
            if (UsesOrdinaryLoader(mode))
            {
                // The ordinary loader accepts any index from 0 to 100 and ignores the scene.
                return nextIndex >= 0 && nextIndex <= 100;
            }
            if (!TryResolve(mode, nextIndex, scene, out var _, out var _))
            {
                return false;
            }
            return true;
        }

        internal static bool TryResolve(
            byte mode,
            int nextIndex,
            string scene,
            out string flow,
            out string prefab)
        {
            flow = prefab = null;
            // The route must fall in 1..limit, so Super accepts nextIndex 2 to 9 and Normal
            // accepts 2 to 6. For example, Normal with nextIndex 3 gives route 2, Mainline[1] = 2,
            // scene "tt5" and flow "Bossrush_02_Gungeon"; Super with nextIndex 3 gives position 1,
            // "tt_sewer".
            var route = nextIndex - 1;
            int limit;
            switch (mode)
            {
                case Super:
                    limit = Scenes.Length;
                    break;
                case Normal:
                    limit = Mainline.Length;
                    break;
                default:
                    return false;
            }
            if (route < 1 || route > limit)
            {
                return false;
            }
            var scenePosition = mode == Normal ? Mainline[route - 1] : route - 1;
            // The caller's scene must match the table exactly under ordinal comparison, otherwise
            // the destination is refused.
            if (!string.Equals(scene, Scenes[scenePosition], StringComparison.Ordinal))
            {
                return false;
            }
            flow = Flows[scenePosition];
            prefab = Prefabs[scenePosition];
            return true;
        }

        /// <summary>
        /// Inverse of TryResolve: tries indices 2 to 9, which covers every Super route, and returns
        /// the first whose flow and prefab match. For Normal, candidates 7 to 9 fail on the limit.
        /// </summary>
        internal static bool TryDescribe(
            byte mode,
            string flow,
            string prefab,
            string scene,
            out int nextIndex)
        {
            nextIndex = 0;
            for (var candidate = 2; candidate <= 9; candidate++)
            {
                string candidateFlow;
                string candidatePrefab;
                if (TryResolve(mode, candidate, scene, out candidateFlow, out candidatePrefab)
                    && string.Equals(flow, candidateFlow, StringComparison.Ordinal)
                    && string.Equals(prefab, candidatePrefab, StringComparison.Ordinal))
                {
                    nextIndex = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scenes, Flows and Prefabs are parallel arrays indexed by scene position, so their order
        /// and lengths must stay aligned.
        /// </summary>
        private static readonly string[] Scenes =
        {
            "tt_castle", "tt_sewer", "tt5", "tt_cathedral",
            "tt_mines", "tt_catacombs", "tt_forge", "tt_bullethell",
        };
        private static readonly string[] Flows =
        {
            "Bossrush_01_Castle", "Bossrush_01a_Sewer", "Bossrush_02_Gungeon",
            "Bossrush_02a_Cathedral", "Bossrush_03_Mines", "Bossrush_04_Catacombs",
            "Bossrush_05_Forge", "Bossrush_06_BulletHell",
        };
        private static readonly string[] Prefabs =
        {
            "Base_Castle", "Base_Sewer", "Base_Gungeon", "Base_Cathedral",
            "Base_Mines", "Base_Catacombs", "Base_Forge", "Base_BulletHell",
        };
        /// <summary>
        /// Scene positions visited by Normal mode in order: castle, tt5, mines, catacombs, forge.
        /// </summary>
        private static readonly int[] Mainline = { 0, 2, 4, 5, 6 };
    }

    internal static class CoopSignalWire
    {
        internal const byte Message = 55;
        internal const int PhraseCount = 6;

        internal static byte[] Build(CoopSignal signal)
        {
            var ping = signal.Kind == CoopSignalKind.Ping;
            // A ping is 20 bytes (a 12-byte header plus X and Y floats); a phrase is 13 bytes (the
            // header plus a phrase id byte).
            var bytes = new byte[ping
                ? 20
                : 13];
            BitConverter.GetBytes(1296520261u).CopyTo(bytes, 0);
            bytes[4] = Message;
            bytes[5] = signal.Slot;
            // Byte 6 holds the signal kind here, where black hole packets carry a revision.
            bytes[6] = (byte)signal.Kind;
            bytes[7] = 0xFF;
            BitConverter.GetBytes(signal.Sequence).CopyTo(bytes, 8);
            if (ping)
            {
                BitConverter.GetBytes(signal.X).CopyTo(bytes, 12);
                BitConverter.GetBytes(signal.Y).CopyTo(bytes, 16);
            }
            else
            {
                bytes[12] = signal.PhraseId;
            }
            return bytes;
        }

        internal static bool ValidPayload(byte[] packet)
        {
            return ValidPayloadRange(packet, 0, packet == null ? 0 : packet.Length);
        }

        internal static bool ValidPayloadRange(byte[] packet, int start, int packetLength)
        {
            // Requires at least 13 bytes, a slot of at most 3, the 0xFF marker in byte 7 and a
            // non-zero sequence.
            if (packet == null
                || packetLength < 13
                || packet[start + 5] > 3
                || packet[start + 7] != 0xFF
                || BitConverter.ToUInt32(packet, start + 8) == 0)
            {
                return false;
            }
            var kind = (CoopSignalKind)packet[start + 6];
            if (kind == CoopSignalKind.Ping)
            {
                // Pings must be exactly 20 bytes with both coordinates finite.
                return packetLength == 20 && Finite(BitConverter.ToSingle(packet, start + 12))
                    && Finite(BitConverter.ToSingle(packet, start + 16));
            }
            // Any kind other than Ping or Phrase is rejected, and phrase ids must be below 6, so
            // id 6 fails.
            return kind == CoopSignalKind.Phrase
                && packetLength == 13
                && packet[start + 12] < PhraseCount;
        }

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Reads from offset 0 without checks and expects a packet that has already passed
        /// ValidPayload.
        /// </summary>
        internal static CoopSignal ReadValidated(byte[] packet)
        {
            var signal = new CoopSignal
            {
                Slot = packet[5],
                Kind = (CoopSignalKind)packet[6],
                Sequence = BitConverter.ToUInt32(packet, 8),
            };
            if (signal.Kind == CoopSignalKind.Ping)
            {
                signal.X = BitConverter.ToSingle(packet, 12);
                signal.Y = BitConverter.ToSingle(packet, 16);
            }
            else
            {
                signal.PhraseId = packet[12];
            }
            return signal;
        }
    }

    /// <summary>
    /// Keeps the newest ping and newest phrase for each of four slots, together with the floor and
    /// the local receipt time.
    /// </summary>
    internal sealed class CoopSignalState
    {
        private struct Entry
        {
            internal CoopSignal Signal;
            /// <summary>
            /// A signal from a different floor replaces the entry unconditionally, and reads for
            /// another floor fail.
            /// </summary>
            internal int Floor;
            internal float Since;
        }

        private const float PingSeconds = 6f;
        private const float PhraseSeconds = 4f;
        private const float PhraseCooldown = 1.5f;
        /// <summary>
        /// Indexed directly by slot, so a slot outside 0 to 3 throws IndexOutOfRangeException.
        /// </summary>
        private readonly Entry[] pings = new Entry[4];
        private readonly Entry[] phrases = new Entry[4];
        private uint sequence;

        /// <summary>
        /// Starts at 1, because a sequence of 0 marks an empty entry.
        /// </summary>
        internal uint NextSequence()
        {
            return ++sequence;
        }

        internal bool Store(CoopSignal signal, int floor, float now, bool limitPhrases)
        {
            var phrase = signal.Kind == CoopSignalKind.Phrase;
            var entries = phrase ? phrases : pings;
            var current = entries[signal.Slot];
            // Rejects the signal when the entry is non-empty on the same floor and the sequence is
            // not newer under wrap-aware comparison, or when a limited phrase arrives within the
            // cooldown. Current 10, incoming 9 gives -1 and is rejected. Current 0xFFFFFFFF,
            // incoming 1 gives 2 and is accepted. A phrase at 6.0 after one at 5.0 is 1.0 apart,
            // under 1.5, and is rejected.
            if (current.Floor == floor && current.Signal.Sequence != 0
                && (unchecked((int)(signal.Sequence - current.Signal.Sequence)) <= 0
                    || phrase && limitPhrases && now - current.Since < PhraseCooldown))
            {
                return false;
            }
            // Records the local receipt time, which drives both the cooldown and expiry.
            entries[signal.Slot] = new Entry { Signal = signal, Since = now, Floor = floor };
            return true;
        }

        /// <summary>
        /// Coordinates are written even when the result is false. A ping stored at 10 s is still
        /// shown at 15.9 s and is gone at 16 s.
        /// </summary>
        internal bool TryGetPing(int slot, int floor, float now, out float x, out float y)
        {
            var entry = pings[slot];
            x = entry.Signal.X;
            y = entry.Signal.Y;
            return entry.Signal.Sequence != 0 && entry.Floor == floor && now - entry.Since < PingSeconds;
        }

        /// <summary>
        /// Same rules as TryGetPing, but phrases expire after 4 seconds.
        /// </summary>
        internal bool TryGetPhrase(int slot, int floor, float now, out byte id)
        {
            var entry = phrases[slot];
            id = entry.Signal.PhraseId;
            return entry.Signal.Sequence != 0 && entry.Floor == floor
                && now - entry.Since < PhraseSeconds;
        }

        /// <summary>
        /// Resetting to default sets Sequence to 0, so the next signal from this slot is accepted
        /// whatever its sequence.
        /// </summary>
        internal void Remove(int slot)
        {
            pings[slot] = phrases[slot] = default(Entry);
        }

        /// <summary>
        /// Empties every slot but leaves this side's own sequence counter running.
        /// </summary>
        internal void Clear()
        {
            Array.Clear(pings, 0, pings.Length);
            Array.Clear(phrases, 0, phrases.Length);
        }
    }
}
