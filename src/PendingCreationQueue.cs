/*
 * Keeps key-value pairs in first-insertion order with fast lookup by key, using a dictionary that
 * maps each key to its node in a linked list. Overwriting a key keeps its place in the queue, and
 * peeking yields the oldest entry still present.
 */
using System.Collections.Generic;

namespace EtgMultiplayer {
    internal sealed class PendingCreationQueue<TKey, TValue> {
        private readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>>();
        /// <summary>
        /// Each key has exactly one node here and in order; Set, Remove and Clear update both
        /// together so they never drift apart.
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> entries = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

        public int Count => entries.Count;

        public bool ContainsKey(TKey key) {
            return entries.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value) {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (!entries.TryGetValue(key, out node)) {
                value = default(TValue);
                return false;
            }
            value = node.Value.Value;
            return true;
        }

        /// <summary>
        /// Returns true only for a new key appended at the tail; an existing key has its value
        /// replaced in place and returns false.
        /// </summary>
        public bool Set(TKey key, TValue value) {
            KeyValuePair<TKey, TValue> entry = new KeyValuePair<TKey, TValue>(key, value);
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (entries.TryGetValue(key, out node)) {
                node.Value = entry;
                return false;
            }

            entries.Add(key, order.AddLast(entry));
            return true;
        }

        public bool TryPeek(out KeyValuePair<TKey, TValue> entry) {
            LinkedListNode<KeyValuePair<TKey, TValue>> first = order.First;
            entry = first != null ? first.Value : default(KeyValuePair<TKey, TValue>);
            return first != null;
        }

        public void Remove(TKey key) {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (!entries.TryGetValue(key, out node)) {
                return;
            }

            // Removing by the stored node avoids searching the list; an absent key is simply
            // ignored.
            entries.Remove(key);
            order.Remove(node);
        }

        public void Clear() {
            entries.Clear();
            order.Clear();
        }
    }
}
