namespace RanUnityClient.World
{
    /// <summary>Item values as the server's item records carry them.</summary>
    public static class RanItemProtocol
    {
        /// <summary>Where a copy came from (<see cref="Network.GameSession.OwnedItem.GenType"/>).</summary>
        public static class ItemGeneration
        {
            /// <summary>Bought from an NPC shop: the origin the item window lets be thrown away.</summary>
            public const byte Npc = 2;
        }
    }
}
