// State of other state.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.DisconnectBanner.cs
        private float noticeClickBlockUntil;

        // EtgMultiplayerPlugin.Pedestal.Placement.cs
        private bool configuringPedestalView;

        // EtgMultiplayerPlugin.NativeEnemyPlacementHooks.cs
        private static int quarantinedPlacements;

        // EtgMultiplayerPlugin.NativeExplosionHooks.cs
        private int explosionChains;
        private int explosionGeneration;
        private int explosionTriggers;
    }
}
