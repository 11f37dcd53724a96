using UnityEngine;
using RanUnityClient.UI;

namespace RanUnityClient.World {
// ══════════════════════════════════════════════════════════════════════
//  Party option codes as the server sends them: item share mode, gold
//  share mode and public/private filter.
// ══════════════════════════════════════════════════════════════════════
public struct RanPartyOption {
    // Share mode.
    public const int ItemDefault     = 0;
    public const int ItemFree        = 1;  // free-for-pickup
    public const int ItemLeader      = 2;
    public const int ItemRound       = 3;
    public const int ItemNSize       = 4;
    public const int ItemLeaderShare = 4;
    public const int ItemDice        = 5;  // lucky dice

    // Gold share mode.
    public const int MoneyDefault = 0;
    public const int MoneyFree    = 1;
    public const int MoneyLeader  = 2;
    public const int MoneyEqual   = 3;
    public const int MoneyNSize   = 4;

    public int Item;
    public int Money;
    public int Filter;   // 0 = public, 1 = private

    /// <summary>
    /// Filter is stored as given. Only zero versus non-zero matters to Private and Equals.
    /// </summary>
    public RanPartyOption(int item, int money, int filter) {
        Item = item; Money = money; Filter = filter;
    }
    /// <summary>
    /// A private party maps to filter 1.
    /// </summary>
    public RanPartyOption(int item, int money, bool privateParty)
        : this(item, money, privateParty ? 1 : 0) { }

    /// <summary>
    /// Everything at code 0, and the party is public.
    /// </summary>
    public static RanPartyOption Default => new RanPartyOption(ItemDefault, MoneyDefault, 0);

    public bool Private => Filter != 0;

    public bool Equals(RanPartyOption o) {
        // Compares Private rather than Filter, so any two non-zero filters are equal. This is
        // separate from object.Equals.
        return Item == o.Item && Money == o.Money && Private == o.Private;
    }

    /// Whether the codes map onto words this client knows about. A code outside
    /// either index set is data from a different content pack, not a party.
    public bool IsValid {
        get {
            // Item and Money must each be in 0 to 3.
            return Item >= 0 && Item < ItemNSize
                && Money >= 0 && Money < MoneyNSize;
        }
    }

    /// `PARTY_MODAL_TEXT_EX`, the word that means the party is NOT PUBLIC,
    /// with this client's own Thai label as fallback.
    public static string PrivateWord {
        // The lookup returns null when the word is absent, and then the Thai label goes through
        // Tr.T.
        get { return RanGameWord.GetOrNull("PARTY_MODAL_TEXT_EX", 0) ?? Tr.T("ส่วนตัว"); }
    }

    /// The exact description the native card shows; never [ToString].
    public string ItemWord  { get { return RanGameWord.Get("PARTY_MODAL_ITEM_OPTION", Item); } }
    public string MoneyWord { get { return RanGameWord.Get("PARTY_MODAL_MONEY_OPTION", Money); } }
}
}
