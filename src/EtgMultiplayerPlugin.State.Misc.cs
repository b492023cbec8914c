// State of other state.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.217.cs
        private float noticeClickBlockUntil;

        // EtgMultiplayerPlugin.250.cs
        private bool configuringPedestalView;

        // EtgMultiplayerPlugin.5.2.cs
        private static int quarantinedPlacements;

        // EtgMultiplayerPlugin.6.2.cs
        private int explosionChains;
        private int explosionGeneration;
        private int explosionTriggers;
    }
}
