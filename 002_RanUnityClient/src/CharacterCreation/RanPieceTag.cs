using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Identifies a piece spawned into a character's appearance tree, so the
    /// character's EP7 default look can drive it at runtime.
    /// </summary>
    public sealed class RanPieceTag : MonoBehaviour
    {
        public string Cps;
        public string Label;
        public string Stem;
        public bool Rigid;

        /// <summary>Slot index for the piece's label; -1 for anything else.</summary>
        public int Slot
        {
            get
            {
                // Matching is exact and case-sensitive. A null Label also falls through, and no
                // label maps to 5.
                switch (Label)
                {
                    case "Face":  return 0;
                    case "Body":  return 1;
                    case "Leg":   return 2;
                    case "Hand":  return 3;
                    case "Weapon":return 4;
                    case "Foot":  return 6;
                    case "Hair":   return 7;
                    case "Headgear": return 8;
                    case "Vehicle":  return 9;
                }
                // Any label beginning with "Weapon_" shares weapon slot 4. Everything else gets
                // -1.
                return Label != null && Label.StartsWith("Weapon_", System.StringComparison.Ordinal) ? 4 : -1;
            }
        }
    }
}
