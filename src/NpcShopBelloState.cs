namespace EtgMultiplayer
{
    /// <summary>
    /// The Bello shopkeeper FSM's variables, captured with a shop and put back when the shop is
    /// restored from a journal.
    /// </summary>
    internal sealed class NpcShopBelloState
    {
        public bool betrayed;
        public string idleAnimation;
        public string idleChat;
        public string idleChatStopper;
        public string purchaseAnimation;
        public string purchaseChat;
        public string talkAnimation;
    }
}
