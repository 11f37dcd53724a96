/*
 * Names character-creation result codes: one is success, two through eleven are failure reasons.
 */
namespace RanUnityClient.Network
{
    /// <summary>Character-creation result codes.</summary>
    public enum CreateCharacterCode
    {
        /// <summary>
        /// Zero is unnamed, so a default value matches no code.
        /// </summary>
        Ok = 1,
        DuplicateName = 2,
        BadLength = 3,
        SlotsFull = 4,
        SystemError = 5,
        ThaiCharError = 6,
        VietnamCharError = 7,
        BadName = 8,
        BadScale = 9,
        BadNameWb = 10,
        GmRestricted = 11,
    }
}
