namespace EtgMultiplayer
{
    // The reflection handlers' names for phases of ProjectileReflectionHandoff.Phase. Each is
    // Stable, the only phase in which the handoff takes a new request: the authority is idle, no
    // handoff is moving, the lease is current.
    internal static class ProjectileReflectionAuthorityPhase
    {
        internal const ProjectileReflectionPhase Idle = ProjectileReflectionPhase.Stable;
    }

    internal static class ProjectileReflectionHandoffPhase
    {
        internal const ProjectileReflectionPhase Stable = ProjectileReflectionPhase.Stable;
        internal const ProjectileReflectionPhase Stopped = ProjectileReflectionPhase.Stable;
    }

    internal static class ProjectileReflectionLeasePhase
    {
        internal const ProjectileReflectionPhase Current = ProjectileReflectionPhase.Current;
    }

    // ArbitrateProjectileReflectionRequest's name for the endpoint's execution states.
    internal static class ProjectileReflectionEndpointState
    {
        internal const byte VisualOnly = ProjectileReflectionExecutionState.VisualOnly;
    }

    // ArbitrateProjectileReflectionRequest's names for what ProjectileReflectionHandoff.Receive
    // answers: Applied is a new request recorded in order (AcceptedInOrder); a recorded request
    // that was refused (its later duplicates get the same answer) carries state Aborted.
    internal static class RemoteStateResultKind
    {
        internal const byte Applied = ReceiveOutcome.AcceptedInOrder;
    }

    internal static class MessageApplyState
    {
        internal const byte DuplicateSame = TxnState.Aborted;
    }
}
