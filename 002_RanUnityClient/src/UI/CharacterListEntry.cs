namespace RanUnityClient.UI
{
    // One row of the character (business card) carousel: one saved character.
    // Gear fields are nSKINCHAR.nOrigin values (-1 = bare) used for the
    // preview rig.
    public struct CharacterListEntry
    {
        public int DbNum;
        public string DisplayName;
        public int ClassIndex;          // 0-based GLCC_ class
        public int Sex;                 // 0 male / 1 female
        public int Face;                // nSTYLE[SEX][FACE] index
        public int Hair;                // 0-based hair type (card row uses +1)
        public int HairColor;           // 0-based color index (default 0xFF)
        public int Level;
        public int UpperMid, LowerMid, FootMid, WeaponMid;
        public int HeadMid, HeadSid;
        public int BeltMid, BeltSid;
        public int UpperSid, LowerSid, FootSid, WeaponSid;
        public int School;              // 0 SG / 1 MP / 2 PHX
        public byte WeaponGrade, UpperGrade, LowerGrade, HandGrade, FootGrade;
        public int HandMid, HandSid;    // gauntlet slot (never dressed)

        /// <summary>
        /// Belt and gauntlet slots and all grades are not parameters here: they always start bare
        /// with grade 0 and must be set afterwards. Sid defaults of -1 mean bare, and school -1
        /// lies outside 0–2.
        /// </summary>
        public CharacterListEntry(int dbNum, string displayName, int classIndex, int sex, int face, int hair, int level = 1,
            int upperMid = 0, int lowerMid = 0, int footMid = 0, int weaponMid = 0, int hairColor = 0,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1, int school = -1)
        {
            DbNum = dbNum;
            DisplayName = displayName;
            ClassIndex = classIndex;
            Sex = sex;
            Face = face;
            Hair = hair;
            HairColor = hairColor;
            Level = level;
            UpperMid = upperMid;
            LowerMid = lowerMid;
            FootMid = footMid;
            WeaponMid = weaponMid;
            HeadMid = headMid;
            // A struct constructor must assign every field, so the slots without parameters get
            // fixed bare values.
            BeltMid = 0;
            BeltSid = -1;
            UpperSid = upperSid;
            LowerSid = lowerSid;
            FootSid = footSid;
            WeaponSid = weaponSid;
            HeadSid = headSid;
            School = school;
            WeaponGrade = UpperGrade = LowerGrade = HandGrade = FootGrade = 0;
            HandMid = 0;
            HandSid = -1;
        }
    }
}
