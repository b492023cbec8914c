using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>
    /// Each player slot's last accepted stat values (PlayerStatsWire.StatCount floats). Revision
    /// rises with every change, so a snapshot can be told apart from an older one.
    /// </summary>
    internal sealed class PlayerStatsTable
    {
        private readonly SortedDictionary<int, float[]> rows = new SortedDictionary<int, float[]>();

        public int Revision { get; private set; }
        /// <summary>Rows refused by Apply for a bad slot, length or non-finite value.</summary>
        public long Rejections { get; private set; }

        /// <summary>
        /// Stores a copy of values under slot 0-3. True only when that changed the table; equal
        /// values (bit for bit) change nothing.
        /// </summary>
        public bool Apply(int slot, float[] values)
        {
            if (slot < 0 || slot > 3 || values == null || values.Length != PlayerStatsWire.StatCount)
            {
                Rejections++;
                return false;
            }
            for (int i = 0; i < values.Length; i++)
            {
                if (!PlayerStatsWire.IsFinite(values[i]))
                {
                    Rejections++;
                    return false;
                }
            }
            float[] current;
            if (rows.TryGetValue(slot, out current) && SameBits(current, values)) return false;
            rows[slot] = (float[])values.Clone();
            Revision++;
            return true;
        }

        public void Remove(int slot)
        {
            if (rows.Remove(slot)) Revision++;
        }

        public void Clear()
        {
            if (rows.Count == 0) return;
            rows.Clear();
            Revision++;
        }

        /// <summary>The slots holding values, in ascending order.</summary>
        public byte[] Slots()
        {
            byte[] slots = new byte[rows.Count];
            int i = 0;
            foreach (int slot in rows.Keys) slots[i++] = (byte)slot;
            return slots;
        }

        /// <summary>The stored row, or null; callers must not change it.</summary>
        public float[] ValuesFor(int slot)
        {
            float[] values;
            return rows.TryGetValue(slot, out values) ? values : null;
        }

        /// <summary>One stat of a slot, or fallback when the slot or index has no value.</summary>
        public float ValueFor(int slot, int index, float fallback)
        {
            float[] values = ValuesFor(slot);
            return values != null && index >= 0 && index < values.Length ? values[index] : fallback;
        }

        public string Describe()
        {
            StringBuilder text = new StringBuilder();
            text.Append("rev").Append(Revision).Append(":slots");
            foreach (int slot in rows.Keys) text.Append(slot);
            text.Append(":rej").Append(Rejections);
            return text.ToString();
        }

        private static bool SameBits(float[] left, float[] right)
        {
            for (int i = 0; i < left.Length; i++)
                if (BitConverter.ToInt32(BitConverter.GetBytes(left[i]), 0) !=
                    BitConverter.ToInt32(BitConverter.GetBytes(right[i]), 0)) return false;
            return true;
        }
    }
}
