/*
 * Input is ready when allInput is set; under foyerOnly, only in the foyer; otherwise, when
 * downedByUs and not loading.
 */
namespace EtgMultiplayer {
    internal static class ReadinessPolicy {
        internal static bool InputReady(bool allInput, bool foyerOnly,
            bool isFoyer, bool loading, bool downedByUs) {
            if (allInput) return true;
            if (foyerOnly) return isFoyer;
            return downedByUs && !loading;
        }
    }
}
