// Stand-in for Unity: Random, one xorshift128 generator whose state can be saved and restored.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Every draw advances the one shared state through the xorshift step in NextUInt, so saving
    /// state and assigning it back replays the same sequence. InitState derives all four words from
    /// the seed.
    /// </summary>
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        private static State s_state = Seeded((int)DateTime.UtcNow.Ticks);

        public static State state
        {
            get { return s_state; }
            set { s_state = value; }
        }

        public static void InitState(int seed) { s_state = Seeded(seed); }

        private static State Seeded(int seed)
        {
            uint s = (uint)seed;
            State st = new State();
            st.s0 = s;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            if ((st.s0 | st.s1 | st.s2 | st.s3) == 0u) st.s3 = 1u;
            return st;
        }

        private static uint NextUInt()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        // In [0, 1], both ends included.
        public static float value { get { return (NextUInt() & 0x7FFFFFu) / 8388607f; } }

        // Float range: max is included.
        public static float Range(float min, float max) { return min + value * (max - min); }

        // Integer range: max is excluded (returns min when max <= min).
        public static int Range(int min, int max)
        {
            if (max <= min) return min;
            return min + (int)(NextUInt() % (uint)(max - min));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * Mathf.PI);
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
