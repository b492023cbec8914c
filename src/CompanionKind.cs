namespace EtgMultiplayer
{
    // The companion code's names for the record kinds of CompanionsWire: a companion run by its own
    // AI is an actor, and an orbital from an upgrade loop is the upgrade orbital.
    internal static class CompanionKind
    {
        internal const byte NativeAi = CompanionsWire.KindActor;
        internal const byte Orbital = CompanionsWire.KindOrbital;
        internal const byte SilenceOrbital = CompanionsWire.KindOrbitalUpgrade;
    }
}
