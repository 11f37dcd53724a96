namespace RanUnityClient.World
{
    /// <summary>
    /// ชื่อตัวละครที่แสดง — ตัดส่วน #id ท้ายชื่อออกเมื่อ <see cref="HideId"/> เปิด (ค่าเริ่มต้นเปิด).</summary>
    public static class RanCharName
    {
        public static bool HideId = true;

        /// <summary>ชื่อสำหรับแสดง — ตัดตั้งแต่ '#' แรกเมื่อ <see cref="HideId"/> เปิด.</summary>
        public static string Display(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? string.Empty;
            if (!HideId) return name;
            int h = name.IndexOf('#');
            // Display cuts at the first '#', but IdOf reads after the last one: "A#b#7" shows as
            // "A" and has id 7. A name that starts with '#' is shown whole.
            return h > 0 ? name.Substring(0, h) : name;
        }

        /// <summary>ตัวเลขหลัง '#' ตัวสุดท้าย — 0 ถ้าไม่มีหรืออ่านไม่ได้.</summary>
        public static int IdOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int h = name.LastIndexOf('#');
            return h < 0 || !int.TryParse(name.Substring(h + 1), out int id) ? 0 : id;
        }
    }
}
