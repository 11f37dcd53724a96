/*
 * Turns small integer codes from item data into Thai display labels held in fixed string tables,
 * passing each found entry through Tr.T before returning it. Every lookup checks the index against
 * its table first, so negative or too-large codes never throw. What comes back on a miss differs
 * by method: TypeName gives a translated unknown-type label, LevelName falls back to entry 0, and
 * the rest return an empty string. Each table is position-sensitive, because an entry's index is
 * the code it answers for.
 */
namespace RanUnityClient.World
{
    // พจนานุกรม "CODE" ของไอเทม → ชื่อไทย ศัพท์คงที่
    public static class RanItemWords
    {
        /// <summary>
        /// A code outside 0..ItemType.Length-1, or an empty entry, yields the translated
        /// unknown-type label instead of blank text, so the caller always has something to show;
        /// e.g. typeId 2 gives the third entry and -1 gives the unknown label.
        /// </summary>
        public static string TypeName(int typeId)
        {
            string s = typeId >= 0 && typeId < ItemType.Length ? ItemType[typeId] : null;
            return string.IsNullOrEmpty(s) ? Tr.T("ไม่ทราบชนิด") : Tr.T(s);
        }

        /// <summary>
        /// Returns string.Empty rather than null on a miss, so callers can concatenate or test with
        /// IsNullOrEmpty; with 24 entries the valid codes are 0..23, so suit 24 gives empty.
        /// </summary>
        public static string SuitName(int suit)
        {
            return suit >= 0 && suit < ItemSuit.Length && !string.IsNullOrEmpty(ItemSuit[suit]) ? Tr.T(ItemSuit[suit]) : string.Empty;
        }

        /// <summary>
        /// Code 0 is a non-empty "none" entry, so it returns translated text rather than empty;
        /// only codes outside 0..19 give string.Empty.
        /// </summary>
        public static string AttackName(int att)
        {
            return att >= 0 && att < ItemAttack.Length && !string.IsNullOrEmpty(ItemAttack[att]) ? Tr.T(ItemAttack[att]) : string.Empty;
        }

        /// <summary>
        /// As with attacks, code 0 returns the translated "none" label; codes 18 and above or
        /// negative give string.Empty.
        /// </summary>
        public static string DrugName(int drug)
        {
            return drug >= 0 && drug < ItemDrug.Length && !string.IsNullOrEmpty(ItemDrug[drug]) ? Tr.T(ItemDrug[drug]) : string.Empty;
        }

        // index 0 คือ ธรรมดา
        public static string LevelName(int level)
        {
            // Unlike the other lookups there is no empty-entry check, and any out-of-range code
            // (e.g. -1 or 7) shows as the lowest grade instead of blank.
            return level >= 0 && level < ItemLevel.Length ? Tr.T(ItemLevel[level]) : Tr.T(ItemLevel[0]);
        }

        public static string BrightName(int bright)
        {
            // Only codes 0, 1 and 2 map to a label; anything else returns string.Empty.
            return bright >= 0 && bright < Bright.Length && !string.IsNullOrEmpty(Bright[bright]) ? Tr.T(Bright[bright]) : string.Empty;
        }

        /// <summary>
        /// Index equals the item type code, so inserting or reordering entries anywhere but the end
        /// shifts the meaning of every later code.
        /// </summary>
        static readonly string[] ItemType =
        {
            "ไอเทมสวมใส่", "ลูกธนู", "น้ำยา", "คัมภีร์สกิล", "บัตรบันทึกตำแหน่ง",
            "ของเควส", "ไอเทมตีบวก", "ยันต์", "ตั๋วรถเมล์", "รีเซ็ตแต้มสกิล",
            "รีเซ็ตแต้มสเตตัส", "รีเซ็ตแต้มสกิลและสเตตัส", "กล่องไอเทม", "ถอดชุดแฟชั่น (ลบ)",
            "โทรโข่ง", "ประทัด", "บัตรเพิ่มช่องตัวละคร", "เพิ่มแถวกระเป๋า (เป้)",
            "เช่าล็อกเกอร์", "ล็อกเกอร์ระยะไกล", "กล่องไอเทม (พรีเมียม)",
            "ใบอนุญาตร้านค้าส่วนตัว", "กล่องสุ่ม", "ถอดชุดแฟชั่น (แยก)",
            "ทรงผมตัวละคร", "ใบหน้าตัวละคร", "ไอเทมคำถาม", "CD ยืนยันตัวตน",
            "บัตรเทเลพอร์ตตัวละคร", "เรียกคลับ (ไม่ใช้งาน)", "ร้านทำผม (ไม่ใช้งาน)",
            "บัตรเปลี่ยนชื่อตัวละคร", "บัตรเปลี่ยนทรงผม", "บัตรเปลี่ยนสีผม",
            "สร้อยชุบชีวิต", "บัตรสัตว์เลี้ยง", "อาหารสัตว์เลี้ยง", "บัตรเปลี่ยนชื่อสัตว์เลี้ยง",
            "บัตรเปลี่ยนสีสัตว์เลี้ยง", "บัตรเปลี่ยนสไตล์สัตว์เลี้ยง",
            "คัมภีร์สกิลสัตว์เลี้ยง", "บัตรส่ง SMS", "ชุบชีวิตสัตว์เลี้ยง", "สร้อยป้องกันไอเทม",
            "ปรับโฉมไอเทม", "ยานพาหนะ", "แบตเตอรี่/น้ำมันยานพาหนะ", "บัตรไอเทม",
            "บัตร EXP", "บัตรเปลี่ยนเพศตัวละคร", "บัตรทิ้งขยะ", "บัตรเทเลพอร์ตแมพ",
            "ชุดสกินสัตว์เลี้ยง", "บัตรเปลี่ยนใบหน้า", "ตั๋วแท็กซี่", "ไอเทมวัตถุดิบ",
            "บัตรเรียก NPC", "กระสุนนิวตรอน", "กล่องข้าว", "บัตรสกิลคู่สัตว์เลี้ยง",
            "ลูกประคำเสริมพลัง", "ลูกประคำบรรเทา", "บัตรเปลี่ยนสีมอเตอร์ไซค์",
            "บัตรบูสต์มอเตอร์ไซค์", "Oblivion Potion (ใหม่)", "บัตรเปลี่ยนสีชุดแฟชั่น",
            "บัตรตู้จดหมาย", "ปลดล็อกช่องอาหาร", "บัตรพอยท์ (คืนได้)",
            "บัตรพอยท์ (คืนไม่ได้)", "คัมภีร์ผสมไอเทม", "บัตรออปชัน", "บัตรกันดรอป",
            "รีเซ็ตการผสม", "บัตรค้นหาร้านค้าส่วนตัว", "บัตรเปลี่ยนขนาด", "กระดาษห่อ",
            "กล่องห่อของขวัญ", "บัตรย้ายสถาบัน", "เปิดใช้ล็อกส่วนตัว",
            "รีเซ็ตล็อกส่วนตัว", "บัตรโอนไอเทม", "บัตรเปลี่ยนสีรถยนต์",
            "บัตรบูสต์ยานพาหนะ", "บัตรเชื่อมเครื่องมือซ่อม", "บัตรผนึก",
            "สุ่มออปชันใหม่", "กล่องเลือกของ", "เปลี่ยน PIN ล็อกส่วนตัว",
            "กู้คืน PIN ล็อกส่วนตัว", "ใส่ออปชันเซ็ต", "สุ่มออปชันเซ็ตใหม่",
            "บัตรจุติ-A", "บัตรจุติ-B", "ไอเทมแลกเปลี่ยน", "แต้มไอเทมแลกเปลี่ยน",
            "ต่ออายุชุดแฟชั่น", "คูปองกาชา", "บัตรผลงาน", "บัตรทรราช"
        };

        /// <summary>
        /// Equipment slot labels indexed by slot code; the order must match the codes in the item
        /// data.
        /// </summary>
        static readonly string[] ItemSuit =
        {
            "หัว (หมวก)", "ท่อนบน (เสื้อ/แจ็กเก็ต)", "ท่อนล่าง (กางเกง/กระโปรง)",
            "มือ (ถุงมือ)", "เท้า (รองเท้า)", "ถือในมือ (อาวุธ)", "สร้อยคอ",
            "กำไล", "แหวน", "สัตว์เลี้ยง A", "สัตว์เลี้ยง B", "ยานพาหนะ",
            "ลวดลายพาหนะ", "ชิ้นส่วนยานพาหนะ A", "ชิ้นส่วนยานพาหนะ B",
            "ชิ้นส่วนยานพาหนะ C", "ชิ้นส่วนยานพาหนะ D", "ชิ้นส่วนยานพาหนะ E",
            "ชิ้นส่วนยานพาหนะ F", "เข็มขัด", "ต่างหู", "เครื่องประดับ", "เครื่องตกแต่ง", "ปีก"
        };

        /// <summary>
        /// Weapon-class labels; index 0 is the no-weapon entry.
        /// </summary>
        static readonly string[] ItemAttack =
        {
            "ไม่มี", "ดาบ", "มีด", "มีดสั้น", "หอก", "ไม้", "ถุงมือ", "ธนู", "ขว้าง",
            "ปืน", "ปืนเรลกัน", "ปืนพอร์ทัล", "เคียว", "หอกคู่", "กงจักร", "หมัดแบบใหม่",
            "ไม่จำกัดอาวุธ", "ไม้กายสิทธิ์", "กล่องเวทย์", "แส้"
        };

        /// <summary>
        /// Consumable effect labels; index 0 is the no-effect entry.
        /// </summary>
        static readonly string[] ItemDrug =
        {
            "ไม่มี", "ฟื้นฟู HP", "ฟื้นฟู MP", "ฟื้นฟู SP", "ฟื้นฟู HP+MP", "ฟื้นฟู HP+SP",
            "ฟื้นฟู HP/MP/SP", "รักษาสถานะผิดปกติ", "กลับสถาบัน",
            "กลับไปยังตำแหน่ง StartPoint", "กลับไปยังตำแหน่ง BackPoint", "ชุบชีวิต",
            "ฟื้นฟู HP + รักษาสถานะผิดปกติ", "ฟื้นฟู HP+MP+SP + รักษาสถานะผิดปกติ",
            "เทเลพอร์ตไปแมพพิเศษ", "ฟื้นฟู CP", "บัตรผ่านด่าน", "บัตรรีเซ็ตดันเจียน"
        };

        /// <summary>
        /// Rarity grades from lowest to highest; LevelName relies on index 0 being the default.
        /// </summary>
        static readonly string[] ItemLevel =
        {
            "ธรรมดา", "หายาก", "ยูนีค", "อินฟินิตี้", "เอพิค"
        };

        /// <summary>
        /// Alignment labels for codes 0..2.
        /// </summary>
        static readonly string[] Bright =
        {
            "แสงสว่าง (ดี)", "ความมืด (ชั่ว)", "ทั้งสอง (เป็นกลาง)"
        };

        static string Pick(string[] table, int i)
        {
            return i >= 0 && i < table.Length && !string.IsNullOrEmpty(table[i]) ? Tr.T(table[i]) : null;
        }
    }
}
