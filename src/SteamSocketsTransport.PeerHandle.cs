using System;
using System.Net;
using System.Threading;

namespace EtgMultiplayer
{
    /// <summary>Transport peer identity. Never treat the endpoint as a stable join key in the Steam backend.</summary>
    public struct PeerHandle : IEquatable<PeerHandle>
    {
        public int id;
        public IPEndPoint endpoint;
        public bool IsValid { get { return id != 0; } }
        /// <summary>
        /// Equality and hashing use only the id, so handles with different endpoints but the same
        /// id are equal. A default handle has id 0 and is invalid.
        /// </summary>
        public bool Equals(PeerHandle other) { return id == other.id; }
        public override bool Equals(object obj) { return obj is PeerHandle && Equals((PeerHandle)obj); }
        public override int GetHashCode() { return id; }
        public override string ToString() { return endpoint != null ? endpoint.ToString() : ("peer#" + id); }
    }

    /// <summary>Strictly positive, process-monotonic peer handle ids: zero is reserved as the invalid
    /// handle, and exhausting the 31-bit range fails loudly instead of ever wrapping back to zero or a negative id
    /// (a wrapped id would make a stray client handle impersonate an older, possibly pending, peer record).</summary>
    internal static class PeerHandleAllocator
    {
        private static int next;
        internal static int Next()
        {
            // The first id is 1. Past int.MaxValue the increment wraps to a negative value.
            int value = Interlocked.Increment(ref next);
            if (value <= 0)
            {
                // Stepping back to int.MaxValue makes every later call fail too, instead of
                // climbing through negative ids back to reused positive ones.
                Interlocked.Decrement(ref next);
                throw new InvalidOperationException("peer handle ids are exhausted; the process must not wrap around (plan 5.4)");
            }
            return value;
        }
        /// <summary>
        /// An atomic read that returns the last id issued, or 0 if none has been issued yet.
        /// </summary>
        internal static int Peek { get { return Interlocked.CompareExchange(ref next, 0, 0); } }
    }
}
