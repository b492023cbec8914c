namespace EtgMultiplayer
{
    // Allocates 16-bit wire IDs. Exhaustion is permanent: once it returns false it
    // never wraps back to zero or recycles an ID.
    public static class EntityIdAllocator
    {
        public const int Capacity = 65536;

        /// <summary>
        /// Hands out 0 through 65535 in order. After 65535, next becomes 65536 and every later call
        /// fails. A negative next also fails.
        /// </summary>
        public static bool TryAllocate(ref int next, out ushort id)
        {
            id = 0;
            if (next < 0 || next >= Capacity) return false;
            id = (ushort)next;
            next++;
            return true;
        }
    }
}
