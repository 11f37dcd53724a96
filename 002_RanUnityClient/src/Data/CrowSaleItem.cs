namespace RanUnityClient.Data
{
    /// <summary>
    /// One NPC store row. Identity is the (itemMainId, itemSubId) pair.
    /// </summary>
    [System.Serializable]
    public struct CrowSaleItem
    {
        /// <summary>
        /// Two rows with the same main ID but different sub IDs are different items.
        /// </summary>
        public int itemMainId;
        public int itemSubId;
        public int price;
        public int stock;
    }
}
