namespace EtgMultiplayer
{
    /// <summary>World packet type bytes (header byte 4) of the player shot and rage face streams.</summary>
    internal enum WorldMsg : byte
    {
        /// <summary>PlayerRageFaceWire.EventMessage: a rage face lifecycle event.</summary>
        PlayerRageFaceEvent = PlayerRageFaceWire.EventMessage,
        /// <summary>A batch of a player's pellet shots (52-byte records).</summary>
        PlayerPelletShots = 119,
        /// <summary>Ids of a player's shots that ended (4-byte records).</summary>
        PlayerShotEnds = 120
    }
}
