/*
 * Holds a character's health, mana, damage, defense, mastery and resistance figures as sixteen
 * plain public integer fields, with no logic of its own.
 */
namespace RanUnityClient.World.Character
{
    /// <summary>
    /// As a struct, a default instance has every field at zero, and each assignment copies all
    /// sixteen values.
    /// </summary>
    public struct DerivedStats
    {
        public int MaxHp;
        public int MaxMp;
        public int MaxSp;
        public int MinDamage;
        public int MaxDamage;
        public int Defense;
        public int HitRate;
        public int AvoidRate;
        public int MeleeMastery;
        public int MissileMastery;
        public int EnergyMastery;
        public int ResistFire;
        public int ResistCold;
        public int ResistElectric;
        public int ResistPoison;
        public int ResistSpirit;
    }

}
