/*
 * Decides whether to send an enemy update, using padded viewport rectangles and room state.
 * ShouldSend sends whenever anything is unresolved or the point is in a viewport; otherwise it
 * sends only for an awake or visible room.
 */
namespace EtgMultiplayer {
    internal struct ScopeRect {
        public float xMin, yMin, xMax, yMax;
        public ScopeRect(float xMin, float yMin, float xMax, float yMax) { this.xMin = xMin; this.yMin = yMin; this.xMax = xMax; this.yMax = yMax; }
        public bool Contains(float x, float y, float pad) { return x >= xMin - pad && x <= xMax + pad && y >= yMin - pad && y <= yMax + pad; }
    }
    internal static class EnemyScopeConvergence {
        public const float ViewportPad = 2f;
        public static bool AnyViewportContains(ScopeRect[] viewports, int count, float x, float y) {
            if (viewports == null) return false;
            // A count past the array length is clamped; a count of zero or less checks nothing and
            // returns false.
            if (count > viewports.Length) count = viewports.Length;
            for (int i = 0; i < count; i++) if (viewports[i].Contains(x, y, ViewportPad)) return true;
            return false;
        }
        public static bool ShouldSend(bool loading, bool rosterObserved, bool pointResolved,
            bool inViewport, bool roomResolved, bool roomAwake, bool roomVisible) {
            if (loading || !rosterObserved || !pointResolved || inViewport || !roomResolved) return true;
            return roomAwake ? true : roomVisible;
        }
    }
}
