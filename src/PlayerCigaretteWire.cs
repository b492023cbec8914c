/*
 * Turns a cigarette frame (root sprite pose, smoke emitter state and live particles) into a fixed
 * 160-byte body followed by 36 bytes per particle. The body is split into fragments of at most
 * 1136 bytes, each with a 28-byte header, and rebuilt into a frame on the receiving side. Encode
 * produces every fragment of one sequence. ValidRange checks a fragment's header and its size
 * against the declared body length. Assembly.Add indexes its buffers with the header's chunk and
 * length fields without checking them, so fragments are expected to pass Valid first. When Add has
 * every fragment it passes the body to ReadBody, which returns null for inconsistent flags,
 * non-finite floats or impossible particle lifetimes.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer {
internal static class PlayerCigaretteWire {
	/// <summary>Reliable one-byte acquire, revise, or release notification.</summary>
	internal const byte StateMessage = 104;
	/// <summary>Reliable compact robbery-effect notification.</summary>
	internal const byte EventMessage = 105;
	/// <summary>Canonical durable item carried by the wire.</summary>
	internal const int ItemId = 203;
	/// <summary>Fragment containing authority, slot, instance, revision,
	/// sequence, source tick, stable body length, chunk, and chunk count.</summary>
	internal const int HeaderSize = 28;
	/// <summary>Fixed leading body containing presentation state and emitter
	/// variables which change without changing rendered particles.</summary>
	internal const int BodySize = 160;
	/// <summary>Exact per-particle body.</summary>
	internal const int ParticleSize = 36;
	/// <summary>Applicable r25 native live-particle bound.</summary>
	internal const int MaxParticles = 1000;
	/// <summary>Greatest body bytes carried in one fragment.</summary>
	internal const int ChunkBytes = 1136;
	/// <summary>Complete maximum logical body, including particles.</summary>
	internal const int MaxBodySize = BodySize + MaxParticles * ParticleSize;

	/// <summary>Player, active mesh, and both materials match snapshot.</summary>
	internal const ushort RootAlive = 1 << 0;
	/// <summary>Smoke root exists and is enabled.</summary>
	internal const ushort SmokeAlive = 1 << 1;
	/// <summary>Mesh and both renderers are visible.</summary>
	internal const ushort RootVisible = 1 << 2;
	/// <summary>Smoke renderer is visible.</summary>
	internal const ushort SmokeVisible = 1 << 3;
	/// <summary>Emitter is playing and masks particle reconstruction.</summary>
	internal const ushort Emitting = 1 << 4;
	/// <summary>Emitter is playing within the explicit prewarmed range.</summary>
	internal const ushort Playing = 1 << 5;
	/// <summary>Root horizontal flip.</summary>
	internal const ushort FlipX = 1 << 6;
	/// <summary>Root vertical flip.</summary>
	internal const ushort FlipY = 1 << 7;
	/// <summary>Root applies IsPerpendicular offset.</summary>
	internal const ushort Perpendicular = 1 << 8;
	/// <summary>Root material uses DebrisPitfallShader.</summary>
	internal const ushort Pitfall = 1 << 9;
	/// <summary>
	/// Mask 0x33: the two alive bits together with Emitting and Playing.
	/// </summary>
	internal const ushort Lifecycle = RootAlive |
		SmokeAlive | Emitting | Playing;
	/// <summary>The capture's names for the flag bits above; an override colour is sent for the
	/// pitfall material only.</summary>
	internal const ushort RootPresent = RootAlive, SmokePresent = SmokeAlive,
		SmokeEmission = Emitting, RootAnimationPlaying = Playing, RootFlipX = FlipX,
		RootFlipY = FlipY, RootPerpendicular = Perpendicular, RootOverrideColor = Pitfall;
	/// <summary>Clip and material index meaning none; readers treat it as no clip / out of range.</summary>
	internal const ushort NoClip = ushort.MaxValue, NoMaterial = ushort.MaxValue;

	// Stock pitfall shader path.
	internal const string PitfallShader = "Brave/DebrisPitfallShader";

	/// <summary>
	/// Builds the whole body first and then slices it. Every returned fragment carries the same
	/// slot, revision, instance, sequence, source tick and body length, so a receiver can join
	/// them. lifecycle picks EventMessage instead of StateMessage for all fragments.
	/// </summary>
	internal static byte[][] Encode(Frame frame, byte revision,
		bool lifecycle) {
		// With 10 particles the body is 160 + 10 * 36 = 520 bytes. With none it is exactly
		// BodySize.
		var body = new byte[BodySize +
			frame.Particles.Length * ParticleSize];
		ProjectileWire.WriteUInt16(body, 0, frame.Flags);
		body[2] = frame.RootLayer;
		body[3] = frame.SmokeLayer;
		ProjectileWire.WriteUInt16(body, 4, frame.Sprite);
		ProjectileWire.WriteUInt16(body, 6, frame.Clip);
		ProjectileWire.WriteUInt16(body, 8, frame.AnimationFrame);
		ProjectileWire.WriteUInt16(body, 10, frame.Material);
		// Casting to uint keeps the bit pattern, and ReadBody reads these back with ToInt32, so
		// negative layers and orders round-trip.
		ProjectileWire.WriteUInt32(body, 12, (uint)frame.RootSortingLayer);
		ProjectileWire.WriteUInt32(body, 16, (uint)frame.RootSortingOrder);
		PutPose(body, 20, frame.Root);
		PutVector(body, 56, frame.SpriteScale);
		ProjectileWire.WriteSingle(body, 68, frame.Height);
		PutColor(body, 72, frame.Color);
		PutPose(body, 76, frame.Smoke);
		ProjectileWire.WriteUInt32(body, 112, (uint)frame.SmokeSortingLayer);
		ProjectileWire.WriteUInt32(body, 116, (uint)frame.SmokeSortingOrder);
		// The count is not capped here. More than MaxParticles particles give a declared length
		// above MaxBodySize, so ValidRange rejects every fragment of that frame.
		ProjectileWire.WriteUInt16(body, 120,
			(ushort)frame.Particles.Length);
		// Byte 123 is left zero, and ReadBody rejects a body where it is not.
		body[122] = frame.SimulationSpace;
		ProjectileWire.WriteUInt32(body, 124, (uint)frame.RenderQueue);
		// Bytes 128 to 159 hold eight floats, and ReadBody requires each of them to be finite.
		ProjectileWire.WriteSingle(body, 128, frame.OverrideColor.r);
		ProjectileWire.WriteSingle(body, 132, frame.OverrideColor.g);
		ProjectileWire.WriteSingle(body, 136, frame.OverrideColor.b);
		ProjectileWire.WriteSingle(body, 140, frame.OverrideColor.a);
		ProjectileWire.WriteSingle(body, 144, frame.TextureScale.x);
		ProjectileWire.WriteSingle(body, 148, frame.TextureScale.y);
		ProjectileWire.WriteSingle(body, 152, frame.TextureOffset.x);
		ProjectileWire.WriteSingle(body, 156, frame.TextureOffset.y);
		// Per-particle layout: position at 0-11, size 12, rotation 16, start lifetime 20,
		// remaining lifetime 24, four colour bytes at 28 and the seed at 32.
		for (var index = 0; index < frame.Particles.Length; index++) {
			var particle = frame.Particles[index];
			var offset = BodySize + index * ParticleSize;
			PutVector(body, offset, particle.Position);
			ProjectileWire.WriteSingle(body, offset + 12, particle.Size);
			ProjectileWire.WriteSingle(body, offset + 16, particle.Rotation);
			ProjectileWire.WriteSingle(body, offset + 20, particle.StartLifetime);
			ProjectileWire.WriteSingle(body, offset + 24, particle.RemainingLifetime);
			PutColor(body, offset + 28, particle.Color);
			ProjectileWire.WriteUInt32(body, offset + 32, particle.Seed);
		}
		// Ceiling division. A full body of 160 + 1000 * 36 = 36160 bytes needs 32 chunks: 31 full
		// ones plus a last one of 944 bytes. A particle-free body fits in one chunk.
		var chunks = (body.Length + ChunkBytes - 1) / ChunkBytes;
		var packets = new byte[chunks][];
		for (var chunk = 0; chunk < chunks; chunk++) {
			var length = Math.Min(ChunkBytes, body.Length - chunk * ChunkBytes);
			var packet = packets[chunk] =
				new byte[HeaderSize + length];
			ProjectileWire.WriteUInt32(packet, 0, 1296520261u);
			packet[4] = lifecycle ? EventMessage : StateMessage;
			// Byte 7 is never written, so it stays zero, as ValidRange requires.
			packet[5] = frame.Slot;
			packet[6] = revision;
			ProjectileWire.WriteUInt32(packet, 8, frame.Instance);
			ProjectileWire.WriteUInt32(packet, 12, frame.Sequence);
			ProjectileWire.WriteUInt32(packet, 16, frame.SourceTick);
			// The full body length rides in every fragment so the receiver can size its buffer
			// from whichever fragment arrives first.
			ProjectileWire.WriteUInt32(packet, 20, (uint)body.Length);
			ProjectileWire.WriteUInt16(packet, 24, (ushort)chunk);
			ProjectileWire.WriteUInt16(packet, 26, (ushort)chunks);
			// Fragment n carries body bytes from n * ChunkBytes onward.
			Buffer.BlockCopy(body, chunk * ChunkBytes, packet,
				HeaderSize, length);
		}
		return packets;
	}

	/// <summary>
	/// A null packet is passed with length 0, and ValidRange rejects it at its null check.
	/// </summary>
	internal static bool Valid(byte[] packet, byte revision) {
		return ValidRange(packet, 0,
			packet == null ? 0 : packet.Length, revision);
	}

	/// <summary>
	/// start lets the fragment sit inside a larger buffer. The fragment must carry at least one
	/// body byte and at most ChunkBytes. The slot must be at most 3, the revision must match the
	/// caller's, the pad byte must be zero, and instance and sequence must be nonzero.
	/// </summary>
	internal static bool ValidRange(byte[] packet, int start,
			int packetLength, byte revision) {
		if (packet == null || packetLength <= HeaderSize ||
				packetLength > HeaderSize + ChunkBytes ||
				BitConverter.ToUInt32(packet, start) != 1296520261u ||
				(packet[start + 4] != StateMessage &&
					packet[start + 4] != EventMessage) ||
				packet[start + 5] > 3 ||
				packet[start + 6] != revision ||
				packet[start + 7] != 0 ||
				BitConverter.ToUInt32(packet, start + 8) == 0 ||
				BitConverter.ToUInt32(packet, start + 12) == 0)
			return false;
		// Read as signed, so a length with its top bit set becomes negative and fails the BodySize
		// test below.
		var length = BitConverter.ToInt32(packet, start + 20);
		var chunk = BitConverter.ToUInt16(packet, start + 24);
		var chunks = BitConverter.ToUInt16(packet, start + 26);
		// The declared length must be a whole number of particles, and the chunk count and this
		// fragment's size must both follow from it. For length 520: (520 - 160) % 36 == 0, chunks
		// must be 1, and the packet must be 28 + 520 = 548 bytes. For length 36160, chunk 31 must
		// be 28 + 944 = 972 bytes.
		return length >= BodySize && length <= MaxBodySize &&
			(length - BodySize) % ParticleSize == 0 &&
			chunks == (length + ChunkBytes - 1) / ChunkBytes &&
			chunk < chunks && packetLength == HeaderSize +
				Math.Min(ChunkBytes, length - chunk * ChunkBytes);
	}

	/// <summary>
	/// Returns null rather than throwing on any inconsistency. The particle count at byte 120 must
	/// agree with the body length, which ties the header's length field to the body's own contents.
	/// </summary>
	private static Frame ReadBody(byte[] body) {
		var particleCount = BitConverter.ToUInt16(body, 120);
		var flags = BitConverter.ToUInt16(body, 0);
		// Flag bits above Pitfall (0xfc00) must be clear, both layers must be within 0-31, the
		// simulation space must not exceed World, and the pad byte must be zero. A dead smoke root
		// may have no particles, visibility or emission. A dead root may not be visible or
		// playing.
		if (body.Length != BodySize + particleCount * ParticleSize ||
				(flags & 0xfc00) != 0 || body[2] > 31 || body[3] > 31 ||
				body[122] > (byte)ParticleSystemSimulationSpace.World ||
				body[123] != 0 ||
				((flags & SmokeAlive) == 0 &&
					(particleCount != 0 ||
						(flags & (SmokeVisible | Emitting)) != 0)) ||
				((flags & RootAlive) == 0 &&
					(flags & (RootVisible | Playing)) != 0))
			return null;
		// Covers the root pose, sprite scale and height. The colour bytes at 72-75 are skipped
		// because they are not floats.
		for (var offset = 20; offset < 72; offset += 4)
			if (!Finite(BitConverter.ToSingle(body, offset))) return null;
		// Smoke pose floats. The integers at 112-127 are not checked here.
		for (var offset = 76; offset < 112; offset += 4)
			if (!Finite(BitConverter.ToSingle(body, offset))) return null;
		// Override colour, texture scale and texture offset.
		for (var offset = 128; offset < BodySize; offset += 4)
			if (!Finite(BitConverter.ToSingle(body, offset))) return null;
		var frame = new Frame {
			Flags = flags,
			RootLayer = body[2],
			SmokeLayer = body[3],
			Sprite = BitConverter.ToUInt16(body, 4),
			Clip = BitConverter.ToUInt16(body, 6),
			AnimationFrame = BitConverter.ToUInt16(body, 8),
			Material = BitConverter.ToUInt16(body, 10),
			RootSortingLayer = BitConverter.ToInt32(body, 12),
			RootSortingOrder = BitConverter.ToInt32(body, 16),
			Root = ReadPose(body, 20),
			SpriteScale = ReadVector(body, 56),
			Height = BitConverter.ToSingle(body, 68),
			Color = ReadColor(body, 72),
			Smoke = ReadPose(body, 76),
			SmokeSortingLayer = BitConverter.ToInt32(body, 112),
			SmokeSortingOrder = BitConverter.ToInt32(body, 116),
			SimulationSpace = body[122],
			Particles = new Particle[particleCount],
			RenderQueue = BitConverter.ToInt32(body, 124),
			OverrideColor = new Color(BitConverter.ToSingle(body, 128),
				BitConverter.ToSingle(body, 132),
				BitConverter.ToSingle(body, 136),
				BitConverter.ToSingle(body, 140)),
			TextureScale = new Vector2(BitConverter.ToSingle(body, 144),
				BitConverter.ToSingle(body, 148)),
			TextureOffset = new Vector2(BitConverter.ToSingle(body, 152),
				BitConverter.ToSingle(body, 156))
		};
		for (var index = 0; index < particleCount; index++) {
			var offset = BodySize + index * ParticleSize;
			// The first 28 bytes of a particle are seven floats. Colour and seed are raw bytes and
			// need no finite check.
			for (var value = 0; value < 28; value += 4)
				if (!Finite(BitConverter.ToSingle(body, offset + value)))
					return null;
			var particle = new Particle {
				Position = ReadVector(body, offset),
				Size = BitConverter.ToSingle(body, offset + 12),
				Rotation = BitConverter.ToSingle(body, offset + 16),
				StartLifetime = BitConverter.ToSingle(body, offset + 20),
				RemainingLifetime = BitConverter.ToSingle(body, offset + 24),
				Color = ReadColor(body, offset + 28),
				Seed = BitConverter.ToUInt32(body, offset + 32)
			};
			// A lifetime must be positive, and the remaining lifetime must lie in [0, start].
			// Start 2 with remaining 0.5 passes, while remaining 3 or start 0 rejects the whole
			// frame.
			if (particle.Size < 0 || particle.StartLifetime <= 0 ||
					particle.RemainingLifetime < 0 ||
					particle.RemainingLifetime > particle.StartLifetime)
				return null;
			frame.Particles[index] = particle;
		}
		return frame;
	}

	private static bool Finite(float value) {
		return !float.IsNaN(value) && !float.IsInfinity(value);
	}

	private static void PutVector(byte[] body, int offset, Vector3 value) {
		ProjectileWire.WriteSingle(body, offset, value.x);
		ProjectileWire.WriteSingle(body, offset + 4, value.y);
		ProjectileWire.WriteSingle(body, offset + 8, value.z);
	}

	private static Vector3 ReadVector(byte[] body, int offset) {
		return new Vector3(BitConverter.ToSingle(body, offset),
			BitConverter.ToSingle(body, offset + 4),
			BitConverter.ToSingle(body, offset + 8));
	}

	/// <summary>
	/// A pose takes 36 bytes: position, Euler angles and scale at 12 bytes each. Root poses sit at
	/// 20-55 and smoke poses at 76-111.
	/// </summary>
	private static void PutPose(byte[] body, int offset, Pose pose) {
		PutVector(body, offset, pose.Position);
		PutVector(body, offset + 12, pose.Euler);
		PutVector(body, offset + 24, pose.Scale);
	}

	private static Pose ReadPose(byte[] body, int offset) {
		return new Pose {
			Position = ReadVector(body, offset),
			Euler = ReadVector(body, offset + 12),
			Scale = ReadVector(body, offset + 24)
		};
	}

	/// <summary>
	/// One byte per channel, so a particle's colour fits in four bytes.
	/// </summary>
	private static void PutColor(byte[] body, int offset, Color32 color) {
		body[offset] = color.r;
		body[offset + 1] = color.g;
		body[offset + 2] = color.b;
		body[offset + 3] = color.a;
	}

	private static Color32 ReadColor(byte[] body, int offset) {
		return new Color32(body[offset], body[offset + 1], body[offset + 2],
			body[offset + 3]);
	}

	internal struct Pose {
		internal Vector3 Position, Euler, Scale;
	}

	internal struct Particle {
		internal Vector3 Position;
		internal float Size, Rotation, StartLifetime, RemainingLifetime;
		internal Color32 Color;
		internal uint Seed;
	}

	/// <summary>
	/// Slot, Instance, Sequence and SourceTick travel in the fragment header, not the body.
	/// Assembly.Add fills them in after decoding.
	/// </summary>
	internal sealed class Frame {
		internal byte Slot, RootLayer, SmokeLayer, SimulationSpace;
		internal uint Instance, Sequence, SourceTick;
		internal ushort Flags, Sprite, AnimationFrame, Material;
		/// <summary>
		/// Defaults to NoClip.
		/// </summary>
		internal ushort Clip = ushort.MaxValue;
		internal int RootSortingLayer, RootSortingOrder;
		internal int SmokeSortingLayer, SmokeSortingOrder;
		internal int RenderQueue;
		internal Pose Root, Smoke;
		internal Vector3 SpriteScale;
		internal Vector2 TextureScale, TextureOffset;
		internal float Height;
		internal Color32 Color;
		internal Color OverrideColor;
		/// <summary>
		/// Starts empty so a frame with no particles encodes to exactly BodySize bytes.
		/// </summary>
		internal Particle[] Particles = new Particle[0];
	}

	/// <summary>
	/// Holds one body under assembly at a time. Sequence is the sequence being collected, and
	/// Applied is the last one decoded successfully. Zero in either means none, which valid
	/// fragments can't carry.
	/// </summary>
	internal sealed class Assembly {
		internal uint Sequence, Applied, SourceTick;
		internal byte[] Body;
		internal bool[] Chunks;
		internal int Received;

		/// <summary>
		/// Returns a frame only when this fragment completes a body that decodes. Otherwise it
		/// returns null: for stale or duplicate fragments, for fragments that disagree with the
		/// sequence in progress, for incomplete bodies and for failed decodes. The packet must hold
		/// exactly one fragment at offset 0.
		/// </summary>
		internal Frame Add(byte[] packet) {
			var sequence = BitConverter.ToUInt32(packet, 12);
			// The unchecked subtraction compares sequences across wraparound. With Applied
			// 0xFFFFFFFE, sequence 1 gives a difference of 3 and is accepted. Anything at or
			// before Applied, or before the sequence in progress, is dropped.
			if (Applied != 0 && unchecked((int)(sequence - Applied)) <= 0 ||
					Sequence != 0 && unchecked((int)(sequence -
						Sequence)) < 0)
				return null;
			// A newer sequence discards any partial body. Whichever fragment arrives first sizes
			// the buffers.
			if (Body == null || Sequence != sequence) {
				Sequence = sequence;
				SourceTick = BitConverter.ToUInt32(packet, 16);
				Body = new byte[BitConverter.ToInt32(packet, 20)];
				Chunks = new bool[BitConverter.ToUInt16(packet, 26)];
				Received = 0;
			}
			// Fragments of the same sequence must agree on length and source tick. The chunk count
			// is not rechecked because ValidRange derives it from the length.
			if (Body.Length != BitConverter.ToInt32(packet, 20) ||
					SourceTick != BitConverter.ToUInt32(packet, 16))
				return null;
			var chunk = BitConverter.ToUInt16(packet, 24);
			// Ignoring duplicates keeps Received an exact count of distinct chunks.
			if (Chunks[chunk]) return null;
			Buffer.BlockCopy(packet, HeaderSize, Body,
				chunk * ChunkBytes, packet.Length - HeaderSize);
			Chunks[chunk] = true;
			// The body is complete once every chunk flag has been set.
			if (++Received != Chunks.Length) return null;
			var frame = ReadBody(Body);
			// The buffer is dropped even on a failed decode. Applied then stays put, so a resend
			// of that sequence is assembled again from scratch.
			Body = null;
			if (frame == null) return null;
			// Header fields are taken from the completing fragment.
			frame.Slot = packet[5];
			frame.Instance = BitConverter.ToUInt32(packet, 8);
			frame.Sequence = sequence;
			frame.SourceTick = SourceTick;
			Applied = sequence;
			return frame;
		}
	}
}
}
