/*
 * Builds and checks a fixed 24-byte packet. It holds a constant 4-byte header, message and kind
 * bytes, an active flag, a revision, a ushort id, a uint sequence, a face phase byte, a zero byte
 * at offset 15 and two floats. Fields use BitConverter, so host byte order. The Read helpers
 * assume the packet starts at offset 0 and was validated first.
 */
using System;

namespace EtgMultiplayer {
	public static class BossActorVisualWire {
		public const byte Message = 0xd0;
		public const byte BroEnrage = 1;
		public const byte Active = 1;
		public const byte FaceNone = 0;
		public const byte FaceHold = 1;
		public const byte FaceOut = 2;
		public const int Size = 24;

		/// <summary>
		/// Byte 15 stays zero because the array is new, which ValidRange requires.
		/// </summary>
		public static byte[] Build(byte kind, bool active, ushort id, uint sequence, byte revision, byte facePhase = FaceNone, float faceElapsed = 0f, float faceClipTime = 0f) {
			byte[] bytes = new byte[Size];
			Array.Copy(BitConverter.GetBytes(1296520261u), 0, bytes, 0, 4);
			bytes[4] = Message;
			bytes[5] = kind;
			bytes[6] = active ? Active : (byte)0;
			bytes[7] = revision;
			Array.Copy(BitConverter.GetBytes(id), 0, bytes, 8, 2);
			Array.Copy(BitConverter.GetBytes(sequence), 0, bytes, 10, 4);
			bytes[14] = facePhase;
			Array.Copy(BitConverter.GetBytes(faceElapsed), 0, bytes, 16, 4);
			Array.Copy(BitConverter.GetBytes(faceClipTime), 0, bytes, 20, 4);
			return bytes;
		}

		/// <summary>
		/// A null array gets length 0 and fails the size check.
		/// </summary>
		public static bool Valid(byte[] data, byte revision) {
			return ValidRange(data, 0, data == null ? 0 : data.Length, revision);
		}

		/// <summary>
		/// packetLength must be exactly Size, and packetOffset locates the packet inside a larger
		/// buffer.
		/// </summary>
		internal static bool ValidRange(byte[] data, int packetOffset, int packetLength, byte revision) {
			if (data == null || packetLength != Size) return false;
			if (BitConverter.ToUInt32(data, packetOffset) != 1296520261u) return false;
			if (data[packetOffset + 4] != Message || data[packetOffset + 5] != BroEnrage) return false;
			if ((data[packetOffset + 6] & ~Active) != 0) return false;
			if (data[packetOffset + 7] != revision) return false;
			// A zero sequence is never valid.
			if (BitConverter.ToUInt32(data, packetOffset + 10) == 0U) return false;
			if (data[packetOffset + 14] > FaceOut) return false;
			if (data[packetOffset + 15] != 0) return false;
			float elapsed = BitConverter.ToSingle(data, packetOffset + 16);
			float clip = BitConverter.ToSingle(data, packetOffset + 20);
			// The negated comparisons also reject NaN, not just negatives and infinities.
			if (!(elapsed >= 0f) || float.IsInfinity(elapsed) || !(clip >= 0f) || float.IsInfinity(clip)) return false;
			// An inactive packet must carry FaceNone.
			return (data[packetOffset + 6] & Active) != 0 || data[packetOffset + 14] == FaceNone;
		}

		public static bool IsActive(byte[] data) { return (data[6] & Active) != 0; }
		public static ushort ReadId(byte[] data) { return BitConverter.ToUInt16(data, 8); }
		public static uint ReadSequence(byte[] data) { return BitConverter.ToUInt32(data, 10); }
		public static byte ReadFacePhase(byte[] data) { return data[14]; }
		public static float ReadFaceElapsed(byte[] data) { return BitConverter.ToSingle(data, 16); }
		public static float ReadFaceClipTime(byte[] data) { return BitConverter.ToSingle(data, 20); }
	}
}
