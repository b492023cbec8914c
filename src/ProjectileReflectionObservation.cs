/*
 * Defines the logical projectile actors, reflection invocations and observation frames, plus the
 * fixed-size binary codec for them. Each encoding starts with a format byte, a kind byte, a flags
 * byte and a reserved zero, then the lease it belongs to. The decoders accept only the expected
 * lease, so a payload is tied to one lease. Validation runs before encoding and again after
 * decoding, so both sides enforce actor validity and finite floats. Hash supplies the FNV-1a
 * checksum the message codec compares with payload, state and result hashes.
 */
using System;
using System.IO;

namespace EtgMultiplayer
{
    // Logical projectile owners are transport participants or enemy ids, not
    // live actor references.
    public struct ProjectileReflectionActor : IEquatable<ProjectileReflectionActor>
    {
        /// <summary>
        /// Kind decides which of EnemyId and Player is meaningful; IsValid requires the other one
        /// to be zero or empty.
        /// </summary>
        public readonly ProjectileReflectionActorKind Kind;
        public readonly int EnemyId;
        public readonly ProjectileReflectionParticipant Player;

        public ProjectileReflectionActor(ProjectileReflectionActorKind kind,
            int enemyId, ProjectileReflectionParticipant player)
        {
            Kind = kind;
            EnemyId = enemyId;
            Player = player;
        }
        /// <summary>
        /// Absent needs everything zero. Player needs EnemyId 0 and a valid participant. Enemy
        /// needs an id from 0 to 65535 and an empty participant, so id 70000 fails.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool absentParticipant = Player.Slot == 0
                    && Player.Incarnation == Guid.Empty
                    && Player.ConnectionGeneration == 0;
                if (Kind == ProjectileReflectionActorKind.Absent)
                    return EnemyId == 0 && absentParticipant;
                if (Kind == ProjectileReflectionActorKind.Player)
                    return EnemyId == 0 && Player.IsValid;
                // Every kind other than Absent or Player falls through to here and is valid only
                // if it is Enemy.
                return Kind == ProjectileReflectionActorKind.Enemy
                    && EnemyId >= 0 && EnemyId <= ushort.MaxValue
                    && absentParticipant;
            }
        }
        /// <summary>
        /// Compares all three fields, including the unused one that IsValid keeps at zero.
        /// </summary>
        public bool Equals(ProjectileReflectionActor other)
        {
            return Kind == other.Kind && EnemyId == other.EnemyId
                && Player.Equals(other.Player);
        }
        public override bool Equals(object obj)
        {
            return obj is ProjectileReflectionActor
                && Equals((ProjectileReflectionActor)obj);
        }
        public override int GetHashCode()
        {
            // Mixes the fields with the multiplier 397; equal actors give equal hashes, as Equals
            // requires.
            return (((int)Kind * 397 ^ EnemyId) * 397) ^ Player.GetHashCode();
        }
    }
    /// <summary>
    /// Mutable values checked only by the codec's Valid when encoded or decoded.
    /// </summary>
    public sealed class ProjectileReflectionInvocation
    {
        public ProjectileReflectionActor NewOwner;
        public bool Retarget;
        public float MinimumSpeed, Scale, Damage, Spread;
    }
    // A sender-owned regular observation.
    public sealed class ProjectileReflectionObservation
    {
        /// <summary>
        /// Owner and Shooter must be valid actors, and either may be Absent.
        /// </summary>
        public ProjectileReflectionActor Owner;
        public ProjectileReflectionActor Shooter;
        // Values stay in native single precision.
        public float X, Y, Z;
        public float DirectionX, DirectionY;
        public float VelocityX, VelocityY;
        public float LastVelocityX, LastVelocityY;
        public float Speed, Damage, Angle, AdditionalScale;
        public float ScaleX, ScaleY, ScaleZ;
        /// <summary>
        /// DamageTypes is not range-checked. SpriteId may go as low as -1.
        /// </summary>
        public int DamageTypes;
        /// <summary>
        /// Packed into flag bits 1, 2, 4 and 8 of header byte 2.
        /// </summary>
        public bool PlayerCollision, EnemyCollision, ProjectileCollision;
        public bool Black;
        public int SpriteId;
    }
    // Integers are little-endian; floats keep their IEEE bit patterns, and
    // NaN and infinity are rejected.
    public static class ProjectileReflectionObservationCodec
    {
        public const byte Format = 1;
        /// <summary>
        /// 4 header bytes + 62 lease bytes + two 26-byte actors + 16 floats × 4 + DamageTypes +
        /// SpriteId = 190.
        /// </summary>
        public const int ObservationSize = 190;
        /// <summary>
        /// 4 header bytes + 62 lease bytes + a 26-byte actor + 4 floats × 4 = 108.
        /// </summary>
        public const int InvocationSize = 108;
        /// <summary>
        /// The kind byte stops an observation from being read as an invocation, and the reverse.
        /// </summary>
        const byte ObservationKind = 1, InvocationKind = 2;
        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// This order is the wire order. TryReadObservation reads each field by hand in the same
        /// order, so reordering this array means changing the reader too.
        /// </summary>
        static float[] Values(ProjectileReflectionObservation frame)
        {
            return new[] { frame.X, frame.Y, frame.Z, frame.DirectionX,
                frame.DirectionY, frame.VelocityX, frame.VelocityY,
                frame.LastVelocityX, frame.LastVelocityY, frame.Speed,
                frame.Damage, frame.Angle, frame.AdditionalScale,
                frame.ScaleX, frame.ScaleY, frame.ScaleZ };
        }
        /// <summary>
        /// Rejects null, invalid actors, a SpriteId below -1 and any non-finite float.
        /// </summary>
        static bool Valid(ProjectileReflectionObservation frame)
        {
            if (frame == null || !frame.Owner.IsValid
                || !frame.Shooter.IsValid || frame.SpriteId < -1)
                return false;
            foreach (float value in Values(frame))
                if (!Finite(value)) return false;
            return true;
        }
        /// <summary>
        /// Unlike an observation owner, the new owner may not be Absent.
        /// </summary>
        static bool Valid(ProjectileReflectionInvocation invocation)
        {
            return invocation != null && invocation.NewOwner.IsValid
                && invocation.NewOwner.Kind
                    != ProjectileReflectionActorKind.Absent
                && Finite(invocation.MinimumSpeed)
                && Finite(invocation.Scale) && Finite(invocation.Damage)
                && Finite(invocation.Spread);
        }
        /// <summary>
        /// Writes 62 bytes in the same order that ReadLease reads them.
        /// </summary>
        static void WriteLease(BinaryWriter writer,
            ProjectileReflectionLease lease)
        {
            writer.Write(lease.WireSession.ToByteArray());
            writer.Write(lease.Branch.ToByteArray());
            writer.Write(lease.AuthorityIncarnation.ToByteArray());
            writer.Write(lease.Floor);
            writer.Write(lease.ProjectileId);
            writer.Write(lease.Version);
        }
        static ProjectileReflectionLease ReadLease(BinaryReader reader)
        {
            return new ProjectileReflectionLease(
                new Guid(reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)),
                new Guid(reader.ReadBytes(16)), reader.ReadUInt16(),
                reader.ReadUInt32(), reader.ReadUInt64());
        }
        /// <summary>
        /// ReadActor reads the participant part back as a byte slot, a 16-byte Guid and a uint32
        /// generation, making 26 bytes per actor.
        /// </summary>
        static void WriteActor(BinaryWriter writer,
            ProjectileReflectionActor actor)
        {
            writer.Write((byte)actor.Kind);
            writer.Write(actor.EnemyId);
            writer.Write(actor.Player.Slot);
            writer.Write(actor.Player.Incarnation.ToByteArray());
            writer.Write(actor.Player.ConnectionGeneration);
        }
        /// <summary>
        /// Does no validation; callers run Valid on the finished record.
        /// </summary>
        static ProjectileReflectionActor ReadActor(BinaryReader reader)
        {
            ProjectileReflectionActorKind kind =
                (ProjectileReflectionActorKind)reader.ReadByte();
            int enemyId = reader.ReadInt32();
            return new ProjectileReflectionActor(kind, enemyId,
                new ProjectileReflectionParticipant(reader.ReadByte(),
                    new Guid(reader.ReadBytes(16)), reader.ReadUInt32()));
        }

        /// <summary>
        /// Returns null for an invalid lease or frame, so only frames that pass Valid are encoded.
        /// </summary>
        public static byte[] EncodeObservation(
            ProjectileReflectionLease lease,
            ProjectileReflectionObservation frame)
        {
            if (!lease.IsValid || !Valid(frame)) return null;
            using (MemoryStream memory = new MemoryStream(ObservationSize))
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(Format);
                writer.Write(ObservationKind);
                // Bits 1, 2, 4 and 8 hold the four collision and Black flags.
                writer.Write((byte)((frame.PlayerCollision ? 1 : 0)
                    | (frame.EnemyCollision ? 2 : 0)
                    | (frame.ProjectileCollision ? 4 : 0)
                    | (frame.Black ? 8 : 0)));
                writer.Write((byte)0);
                WriteLease(writer, lease);
                WriteActor(writer, frame.Owner);
                WriteActor(writer, frame.Shooter);
                foreach (float value in Values(frame))
                {
                    float source = value;
                    writer.Write(source);
                }
                writer.Write(frame.DamageTypes);
                writer.Write(frame.SpriteId);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// frame stays null on every failure, including a lease mismatch.
        /// </summary>
        public static bool TryReadObservation(byte[] data,
            ProjectileReflectionLease expectedLease,
            out ProjectileReflectionObservation frame)
        {
            frame = null;
            // Any flag bit above 8 is refused; for example, 0x10 fails.
            if (!expectedLease.IsValid || data == null
                || data.Length != ObservationSize || data[0] != Format
                || data[1] != ObservationKind
                || (data[2] & ~15) != 0 || data[3] != 0)
                return false;
            using (MemoryStream memory = new MemoryStream(data, false))
            using (BinaryReader reader = new BinaryReader(memory))
            {
                reader.BaseStream.Position = 4;
                // A frame encoded for a different lease is rejected here.
                if (!ReadLease(reader).Equals(expectedLease))
                    return false;
                ProjectileReflectionObservation value =
                    new ProjectileReflectionObservation();
                value.Owner = ReadActor(reader);
                value.Shooter = ReadActor(reader);
                value.X = reader.ReadSingle();
                value.Y = reader.ReadSingle();
                value.Z = reader.ReadSingle();
                value.DirectionX = reader.ReadSingle();
                value.DirectionY = reader.ReadSingle();
                value.VelocityX = reader.ReadSingle();
                value.VelocityY = reader.ReadSingle();
                value.LastVelocityX = reader.ReadSingle();
                value.LastVelocityY = reader.ReadSingle();
                value.Speed = reader.ReadSingle();
                value.Damage = reader.ReadSingle();
                value.Angle = reader.ReadSingle();
                value.AdditionalScale = reader.ReadSingle();
                value.ScaleX = reader.ReadSingle();
                value.ScaleY = reader.ReadSingle();
                value.ScaleZ = reader.ReadSingle();
                value.DamageTypes = reader.ReadInt32();
                value.SpriteId = reader.ReadInt32();
                value.PlayerCollision = (data[2] & 1) != 0;
                value.EnemyCollision = (data[2] & 2) != 0;
                value.ProjectileCollision = (data[2] & 4) != 0;
                value.Black = (data[2] & 8) != 0;
                // Re-checks the actors, sprite id and floats read from the wire.
                if (!Valid(value)) return false;
                frame = value;
                return true;
            }
        }

        /// <summary>
        /// Returns null for an invalid lease or invocation.
        /// </summary>
        public static byte[] EncodeInvocation(ProjectileReflectionLease lease,
            ProjectileReflectionInvocation invocation)
        {
            if (!lease.IsValid || !Valid(invocation)) return null;
            using (MemoryStream memory = new MemoryStream(InvocationSize))
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(Format);
                writer.Write(InvocationKind);
                writer.Write((byte)((invocation.Retarget ? 1 : 0)));
                writer.Write((byte)0);
                WriteLease(writer, lease);
                WriteActor(writer, invocation.NewOwner);
                writer.Write(invocation.MinimumSpeed);
                writer.Write(invocation.Scale);
                writer.Write(invocation.Damage);
                writer.Write(invocation.Spread);
                return memory.ToArray();
            }
        }
        /// <summary>
        /// Create in the message codec calls this with the request's expected lease, so the
        /// invocation must name that same lease.
        /// </summary>
        public static bool TryReadInvocation(byte[] data,
            ProjectileReflectionLease expectedLease,
            out ProjectileReflectionInvocation invocation)
        {
            invocation = null;
            if (!expectedLease.IsValid || data == null
                || data.Length != InvocationSize || data[0] != Format
                || data[1] != InvocationKind || (data[2] & ~1) != 0
                || data[3] != 0)
                return false;
            using (MemoryStream memory = new MemoryStream(data, false))
            using (BinaryReader reader = new BinaryReader(memory))
            {
                reader.BaseStream.Position = 4;
                if (!ReadLease(reader).Equals(expectedLease))
                    return false;
                ProjectileReflectionInvocation value =
                    new ProjectileReflectionInvocation();
                value.NewOwner = ReadActor(reader);
                // The header check allows only 0 or 1 in byte 2, so this is a plain bit test.
                value.Retarget = data[2] != 0;
                value.MinimumSpeed = reader.ReadSingle();
                value.Scale = reader.ReadSingle();
                value.Damage = reader.ReadSingle();
                value.Spread = reader.ReadSingle();
                if (!Valid(value)) return false;
                invocation = value;
                return true;
            }
        }
        /// <summary>
        /// Null and empty input both give 0.
        /// </summary>
        public static uint Hash(byte[] encoded)
        {
            return encoded == null ? 0u : Hash(encoded, 0, encoded.Length);
        }

        /// <summary>
        /// FNV-1a over 32 bits, with the standard offset basis and prime. A computed 0 is mapped to
        /// 1, so 0 only ever means no bytes. The message codec relies on this for its zero and
        /// nonzero hash rules.
        /// </summary>
        internal static uint Hash(byte[] encoded, int offset, int length)
        {
            if (length == 0)
                return 0;
            uint hash = 2166136261;
            for (int i = offset; i < offset + length; i++)
                hash = unchecked((hash ^ encoded[i]) * 16777619);
            return hash == 0 ? 1u : hash;
        }
    }
}
