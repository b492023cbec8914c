namespace EtgMultiplayer
{
    // The callers' names for FrameWorkGovernor's phases and work classes: an enemy replica is
    // made in the create phase, a template catalog request is a control message, and the
    // catalog's chunks are a bulk stream.
    internal static class WorkStage
    {
        internal const int STAGE_ENEMIES = FrameWorkGovernor.PhaseCreate;
    }

    internal static class FrameWorkMessageId
    {
        internal const int TemplateRequest = FrameWorkGovernor.PhaseControl;
    }

    internal static class FrameWorkStreamId
    {
        internal const int TemplateCatalogChunk = FrameWorkGovernor.WorkClassBulk;
    }
}
