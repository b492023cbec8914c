using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Rules for dragging a passive item out of the PC minimap dock to drop it. Every method reads
    /// only its arguments.
    /// </summary>
    internal static class MinimapDockDragRules
    {
        /// <summary>A press becomes a drag after moving this share of the screen height.</summary>
        internal const float DragThresholdScreenFraction = 0.01f;
        internal const float DragThresholdMinimumPixels = 4f;
        /// <summary>A drop needs the release this share of the screen height above the dock.</summary>
        internal const float DropMarginScreenFraction = 0.02f;

        internal enum DragReleaseAction
        {
            /// <summary>Not a drag: the release stays a plain click.</summary>
            None,
            /// <summary>A drag that ends without dropping; the item stays in the dock.</summary>
            Cancel,
            /// <summary>Drop the dragged item.</summary>
            Drop
        }

        /// <summary>The dock's drag handling runs with a keyboard and mouse while the map panel shows.</summary>
        internal static bool ShouldShowPcMinimapPanels(bool holdingMapKey, bool heldOpen, bool keyboardAndMouse)
        {
            return keyboardAndMouse && (holdingMapKey || heldOpen);
        }

        internal static bool HasEnteredDrag(float deltaX, float deltaY, float screenHeight)
        {
            float threshold = Math.Max(DragThresholdMinimumPixels, screenHeight * DragThresholdScreenFraction);
            return deltaX * deltaX + deltaY * deltaY >= threshold * threshold;
        }

        /// <summary>
        /// A moved drag that started in the dock and is released clearly above its top drops the
        /// item when the owner may drop it; any other moved drag is cancelled.
        /// </summary>
        internal static DragReleaseAction ResolveDragRelease(bool dragging, bool moved, float startY, float releaseY,
            float dockTopY, float screenHeight, bool canDrop)
        {
            if (!dragging || !moved) return DragReleaseAction.None;
            bool leftDock = startY <= dockTopY && releaseY - dockTopY >= screenHeight * DropMarginScreenFraction;
            return leftDock && canDrop ? DragReleaseAction.Drop : DragReleaseAction.Cancel;
        }
    }
}
