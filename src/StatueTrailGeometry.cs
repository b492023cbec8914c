using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Checks a received statue trail node's line settings against the limits StatueTrailWire
    /// enforces, and maps its world points onto the client's replica.
    /// </summary>
    internal static class StatueTrailGeometry
    {
        internal struct Point
        {
            public float x, y, z;
        }

        /// <summary>
        /// Both widths must be finite, within 0..MaxWidth, and not both zero. The outputs are the
        /// inputs when valid and 0 otherwise.
        /// </summary>
        internal static bool Widths(float start, float end, out float startWidth, out float endWidth)
        {
            bool ok = Finite(start) && Finite(end) && start >= 0f && end >= 0f &&
                      start <= StatueTrailWire.MaxWidth && end <= StatueTrailWire.MaxWidth &&
                      (start > 0f || end > 0f);
            startWidth = ok ? start : 0f;
            endWidth = ok ? end : 0f;
            return ok;
        }

        internal static bool CapsOk(uint cornerVertices, uint capVertices)
        {
            return cornerVertices <= StatueTrailWire.MaxCapVertices && capVertices <= StatueTrailWire.MaxCapVertices;
        }

        /// <summary>LineAlignment: 0 view, 1 local.</summary>
        internal static bool AlignmentOk(uint alignment)
        {
            return alignment <= 1u;
        }

        /// <summary>LineTextureMode values 0 to 3.</summary>
        internal static bool TextureModeOk(uint textureMode)
        {
            return textureMode <= 3u;
        }

        /// <summary>
        /// A replica statue stands where the host's statue stands, so a host world point is the
        /// replica's world point.
        /// </summary>
        internal static Point WorldToReplica(float x, float y, float z)
        {
            return new Point { x = x, y = y, z = z };
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
