/*
 * Chooses which cache entry to evict. Each SelectVictim overload scans parallel arrays and returns
 * the index of the least recently used entry that is not held, or -1 when there is none. The
 * resource overload skips entries with a positive reference count; the template overload skips
 * pinned entries. ProjectileTemplateKey is the key for template entries and compares by value.
 */
using System;

namespace EtgMultiplayer {
    public static class ProjectileTemplateCachePolicy {
        public const int ResourceCapacity = 512;

        /// <summary>
        /// A refs or lastUse array shorter than keys is allowed. Indexes past the end of refs count
        /// as unreferenced, and indexes past the end of lastUse count as used at time 0.
        /// </summary>
        public static int SelectVictim(ProjectileResourceKey[] keys, float[] lastUse, int[] refs) {
            if (keys == null || keys.Length == 0) {
                return -1;
            }
            int victim = -1;
            float victimUse = float.MaxValue;
            for (int i = 0; i < keys.Length; i++) {
                if (refs != null && i < refs.Length && refs[i] > 0) {
                    continue;
                }
                float use = lastUse != null && i < lastUse.Length ? lastUse[i] : 0f;
                // With lastUse {5, 2, 2}, index 0 is taken first, then index 1 because 2 is below
                // 5. Index 2 ties and is skipped, so the earliest of equal times wins and the
                // result is 1.
                if (victim < 0 || !(use >= victimUse)) {
                    victimUse = use;
                    victim = i;
                }
            }
            return victim;
        }

        public static int SelectVictim(ProjectileTemplateKey[] keys, float[] lastUse, bool[] pinned) {
            if (keys == null || keys.Length == 0) {
                return -1;
            }
            int victim = -1;
            float victimUse = float.MaxValue;
            for (int i = 0; i < keys.Length; i++) {
                if (pinned != null && i < pinned.Length && pinned[i]) {
                    continue;
                }
                float use = lastUse != null && i < lastUse.Length ? lastUse[i] : 0f;
                // Same choice rule as the resource overload: a smaller time replaces the candidate
                // and a tie keeps the earlier index.
                if (victim < 0 || !(use >= victimUse)) {
                    victimUse = use;
                    victim = i;
                }
            }
            return victim;
        }

        /// <summary>
        /// Half the count, rounded down; for example, 5 gives 2.
        /// </summary>
        public static int LegacyUnpinnedVictimCount(int count) {
            return count / 2;
        }
    }

    public struct ProjectileTemplateKey : IEquatable<ProjectileTemplateKey> {
        public readonly int Owner;
        public readonly ushort Template;
        public readonly byte Kind;
        public readonly byte Module;
        public readonly byte Variant;

        public ProjectileTemplateKey(int owner, ushort template, byte kind, byte module, byte variant) {
            Owner = owner;
            Template = template;
            Kind = kind;
            Module = module;
            Variant = variant;
        }

        public bool Equals(ProjectileTemplateKey other) {
            return Owner == other.Owner && Template == other.Template && Kind == other.Kind && Module == other.Module && Variant == other.Variant;
        }

        public override bool Equals(object obj) {
            return obj is ProjectileTemplateKey && Equals((ProjectileTemplateKey) obj);
        }

        /// <summary>
        /// Folds each field in by multiplying by 397 and adding, so keys that differ in any field
        /// usually hash differently.
        /// </summary>
        public override int GetHashCode() {
            int result = Owner;
            result = result * 397 + Template;
            result = result * 397 + Kind;
            result = result * 397 + Module;
            result = result * 397 + Variant;
            return result;
        }

        public override string ToString() {
            return "owner=" + Owner + " template=" + Template
                + " kind=" + Kind + " module=" + Module + " variant=" + Variant;
        }
    }
}
