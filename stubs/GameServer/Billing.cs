// Stands in for the game server that the client talks to. It is NOT the real game server.
// Billing.cs: stands in for the real-money billing service behind the top-ups (card codes, PromptPay,
// the web top-up). It takes no payment: whatever it is asked, the answer is unpaid. No key, setting,
// argument or date changes that.
namespace GameServer
{
    public static class Billing
    {
        /// <summary>Whether the card code, payment intent or web top-up of this reference was paid: never.</summary>
        public static bool IsPaid(string reference) => false;
    }
}
