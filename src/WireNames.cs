namespace EtgMultiplayer
{
    /// <summary>The gun soul recovery's name for the bonfire message (GunSoulResetWire's 242).</summary>
    internal enum MessageType : byte
    {
        ActivateBonfire = GunSoulResetWire.BonfireMessage
    }

    /// <summary>The switch hook's name for the authored audio frame kind Switch.</summary>
    internal static class AuthoredAudioObservationOperation
    {
        internal const byte SwitchEvent = AuthoredAudioDeliveryWire.Switch;
    }

    /// <summary>The death descriptor's name for EnemyDeathProfiles' dissolve variant.</summary>
    internal enum DeathVariant : byte
    {
        Dissolve = EnemyDeathProfiles.VariantDissolve
    }

    /// <summary>The datagram budget's name for the realtime channel: the state channel.</summary>
    internal static class KnownTransportChannel
    {
        internal const ChannelId Realtime = ChannelId.State;
    }

    /// <summary>The shrine relay's name for a send that went straight to the peer.</summary>
    internal static class EndpointSendRoute
    {
        internal const SendResult Direct = SendResult.Sent;
    }
}
