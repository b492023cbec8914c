namespace EtgMultiplayer
{
    /// <summary>
    /// The sprite type of the replica visuals that show another player's doctor tent show, so
    /// they are told apart from the tent's own sprites.
    /// </summary>
    internal sealed class NpcDoctorSprite : tk2dSprite
    {
    }
}
