/*
 * Turns a reflection observation, with an optional Agunim state after it, into bytes, and turns
 * such bytes back into objects after checking them. It also wraps accepted bytes in an immutable
 * replica record. Encode hands the observation to ProjectileReflectionObservationCodec. With no
 * Agunim state it returns those bytes unchanged; otherwise it writes a four-byte header, the
 * observation bytes and three fixed fields. TryRead tells the two forms apart by array length
 * alone. ProjectileReflectionReplicaState.Create keeps bytes only after TryRead accepts them, then
 * stores a private copy and its hash for Same to compare.
 */
using System;
using System.IO;

namespace EtgMultiplayer {
    /// <summary>
    /// Extra per-projectile state carried only in the longer encoded form; it is built either by
    /// the caller before Encode or by TryRead from decoded fields.
    /// </summary>
    public sealed class ProjectileReflectionAgunimState {
        public readonly int PlayerReflects;
        public readonly float AnimationTimeScale;
        public readonly uint ConfigurationHash;

        public ProjectileReflectionAgunimState(int playerReflects, float animationTimeScale, uint configurationHash) {
            PlayerReflects = playerReflects;
            AnimationTimeScale = animationTimeScale;
            ConfigurationHash = configurationHash;
        }

        /// <summary>
        /// Needs a non-negative reflect count, a finite time scale (negative and zero are allowed)
        /// and a nonzero hash. Encode refuses to write an invalid state, and TryRead discards one
        /// it decodes.
        /// </summary>
        public bool IsValid {
            get {
                return PlayerReflects >= 0 && !float.IsNaN(AnimationTimeScale)
                    && !float.IsInfinity(AnimationTimeScale) && ConfigurationHash != 0;
            }
        }
    }

    public static class ProjectileReflectionStateCodec {
        public const byte Format = 1;
        private const int ObservationSize = 190;
        /// <summary>
        /// 4 header bytes, then the 190 observation bytes, then an int32, a float and a uint32, for
        /// 206 bytes in all.
        /// </summary>
        public const int AgunimSize = 4 + ObservationSize + 4 + 4 + 4;
        private const byte StateKind = 3;
        private const byte AgunimFlag = 1;

        public static byte[] Encode(
            ProjectileReflectionLease lease,
            ProjectileReflectionObservation observation,
            ProjectileReflectionAgunimState agunim) {
            // The observation is encoded first; if that fails the whole encode fails, whether or
            // not an Agunim state was given.
            byte[] common = ProjectileReflectionObservationCodec.EncodeObservation(lease, observation);
            // An invalid Agunim state makes the result null rather than quietly falling back to
            // the bare observation form.
            if (common == null || (agunim != null && !agunim.IsValid)) {
                return null;
            }

            // The bare form is just the observation bytes, with no header, which TryRead
            // recognises by their length.
            if (agunim == null) {
                return common;
            }

            using (var memory = new MemoryStream(AgunimSize))
            using (var writer = new BinaryWriter(memory)) {
                // Four header bytes: format, state kind, Agunim flag and a zero pad byte. TryRead
                // requires all four to match exactly.
                writer.Write(Format);
                writer.Write(StateKind);
                writer.Write(AgunimFlag);
                writer.Write((byte) 0);
                writer.Write(common);
                // BinaryWriter writes these little-endian, in the same order that TryRead reads
                // them back.
                writer.Write(agunim.PlayerReflects);
                writer.Write(agunim.AnimationTimeScale);
                writer.Write(agunim.ConfigurationHash);
                return memory.ToArray();
            }
        }

        public static bool TryRead(
            byte[] data,
            ProjectileReflectionLease expectedLease,
            out ProjectileReflectionObservation observation,
            out ProjectileReflectionAgunimState agunim) {
            observation = null;
            agunim = null;
            if (data == null) {
                return false;
            }

            // An array of exactly the observation size is read as a bare observation; no header is
            // expected in that case.
            if (data.Length == ObservationSize) {
                return ProjectileReflectionObservationCodec.TryReadObservation(data, expectedLease, out observation);
            }

            // Any other length besides 206, or any header byte that differs, rejects the data.
            if (data.Length != AgunimSize
                || data[0] != Format
                || data[1] != StateKind
                || data[2] != AgunimFlag
                || data[3] != 0) {
                return false;
            }

            using (var reader = new BinaryReader(new MemoryStream(data, false))) {
                // Skips the four header bytes so that the next read starts at the embedded
                // observation.
                reader.BaseStream.Position = 4;
                byte[] commonBytes = reader.ReadBytes(ObservationSize);
                ProjectileReflectionObservation common;
                // The embedded observation must also match the expected lease, the same as in the
                // bare form.
                if (!ProjectileReflectionObservationCodec.TryReadObservation(commonBytes, expectedLease, out common)) {
                    return false;
                }

                // C# evaluates arguments left to right, so the three fields are read in the order
                // Encode wrote them.
                var player = new ProjectileReflectionAgunimState(reader.ReadInt32(), reader.ReadSingle(), reader.ReadUInt32());
                if (!player.IsValid) {
                    return false;
                }
                // Both outputs are set only after every check passes, so a failed read leaves them
                // both null.
                observation = common;
                agunim = player;
                return true;
            }
        }
    }

    // Validated promotion of one immutable authoritative observation/state.
    public sealed class ProjectileReflectionReplicaState {
        public readonly ProjectileReflectionLease Lease;
        public readonly ProjectileReflectionParticipant Holder;
        public readonly uint WorldSequence;
        public readonly uint StateHash;
        /// <summary>
        /// The private copy that StateHash and Same rely on; it is never handed out directly.
        /// </summary>
        private readonly byte[] stateBytes;

        public byte[] StateBytes {
            // Each call returns a new clone, so a caller who changes the result cannot change the
            // stored state or make it disagree with StateHash.
            get { return (byte[]) stateBytes.Clone(); }
        }

        private ProjectileReflectionReplicaState(ProjectileReflectionLease lease, ProjectileReflectionParticipant holder, uint worldSequence, byte[] bytes) {
            Lease = lease;
            Holder = holder;
            WorldSequence = worldSequence;
            // Clones the input so later changes by the caller have no effect, then hashes that
            // copy so StateHash matches the stored bytes.
            stateBytes = (byte[]) bytes.Clone();
            StateHash = ProjectileReflectionObservationCodec.Hash(stateBytes);
        }

        public static ProjectileReflectionReplicaState Create(ProjectileReflectionLease lease, ProjectileReflectionParticipant holder, uint worldSequence, byte[] bytes) {
            ProjectileReflectionObservation observation;
            ProjectileReflectionAgunimState agunim;
            // Accepts only a valid lease and holder together with bytes that TryRead decodes
            // against that lease. The decoded objects are discarded here, and worldSequence is not
            // checked.
            return lease.IsValid && holder.IsValid && ProjectileReflectionStateCodec.TryRead(bytes, lease, out observation, out agunim)
                ? new ProjectileReflectionReplicaState(lease, holder, worldSequence, bytes)
                : null;
        }

        public bool TryRead(out ProjectileReflectionObservation observation, out ProjectileReflectionAgunimState agunim) {
            // Decodes the stored bytes again on each call instead of keeping the decoded objects.
            return ProjectileReflectionStateCodec.TryRead(stateBytes, Lease, out observation, out agunim);
        }

        public bool Same(ProjectileReflectionReplicaState other) {
            // Compares the cheap fields, hash and length first, so the byte-by-byte loop runs only
            // for likely matches.
            if (other == null || !Lease.Equals(other.Lease) || !Holder.Equals(other.Holder) || WorldSequence != other.WorldSequence || StateHash != other.StateHash || stateBytes.Length != other.stateBytes.Length) {
                return false;
            }
            for (int i = 0; i < stateBytes.Length; i++) {
                if (stateBytes[i] != other.stateBytes[i]) {
                    return false;
                }
            }
            return true;
        }
    }
}
