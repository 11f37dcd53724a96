using RanUnityClient.Assets;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Sound ids of UI actions that have no sound of their own in the table.</summary>
    public static class RanDefaultUiSound
    {
        /// <summary>Buying hands over an item: the pick-up sound.</summary>
        public const int BuyItem = RanSoundTable.PICKUP_ITEM;
        /// <summary>Selling pays out: the coin sound.</summary>
        public const int SellItem = RanSoundTable.ITEMDROP_COIN;
    }
}
