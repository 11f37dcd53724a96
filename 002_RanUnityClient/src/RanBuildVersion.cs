using UnityEngine;

namespace RanUnityClient
{
    /// <summary>
    /// เลขเวอร์ชันของบิ้วที่แสดงให้เห็น
    ///
    /// - <see cref="GameVersion"/> = เวอร์ชันเนื้อหาเกม
    /// - <see cref="BuildTime"/> มาจาก <c>Resources/build_stamp</c> - ถ้าไม่มีไฟล์หรือไฟล์ว่าง
    ///   ใช้เวลาปัจจุบันของเครื่องที่รัน (DateTime.Now) แทน
    ///
    /// รูปแบบเวลา yyyy.MM.dd.HHmm
    /// </summary>
    public static class RanBuildVersion
    {
        /// <summary>
        /// เวอร์ชัน **เนื้อหาเกม**
        /// </summary>
        public const string GameVersion = "2569.10.28";

        /// <summary>ชื่อ resource ข้อความ 1 บรรทัดที่เก็บเวลาบิ้ว</summary>
        public const string ResourcePath = "build_stamp";

        /// <summary>รูปแบบเวลาบิ้ว</summary>
        public const string StampFormat = "yyyy.MM.dd.HHmm";

        /// <summary>
        /// Null until BuildTime is first read. After that the same string is returned, so a
        /// clock-time fallback stays fixed for the whole session.
        /// </summary>
        static string cachedBuildTime;

        /// <summary>
        /// ข้อความโชว์: เลขเวอร์ชันเกม + เวลาบิ้ว -
        /// "v.2569.10.28  (2569.04.30.1430)"
        /// </summary>
        public static string Display => "v." + GameVersion + "  (" + BuildTime + ")";

        /// <summary>
        /// เวลาบิ้ว (yyyy.MM.dd.HHmm) - อ่านครั้งเดียวแล้วเก็บไว้ และปล่อย resource ออกจากหน่วยความจำ
        /// </summary>
        public static string BuildTime
        {
            get
            {
                if (cachedBuildTime != null) return cachedBuildTime;

                var asset = Resources.Load<TextAsset>(ResourcePath);
                // Trim drops a trailing newline from the stamp file. A file holding only
                // whitespace counts as empty and falls back to the clock.
                var stamp = asset != null ? asset.text.Trim() : null;
                // The fallback uses local time in StampFormat. For example, 14:30 gives a stamp
                // ending in ".1430".
                cachedBuildTime = string.IsNullOrEmpty(stamp)
                    ? System.DateTime.Now.ToString(StampFormat)
                    : stamp;

                // The text is already held in cachedBuildTime, so the asset is not needed after
                // this.
                if (asset != null) Resources.UnloadAsset(asset);
                return cachedBuildTime;
            }
        }

        /// <summary>เดิมคือเวลาบิ้ว ตอนนี้เวอร์ชันเกมคือ <see cref="GameVersion"/> - ใช้ <see cref="BuildTime"/> สำหรับเวลาบิ้ว</summary>
        [System.Obsolete("Stamp เดิมคือเวลาบิ้ว ตอนนี้เวอร์ชันเกมคือ GameVersion - ใช้ BuildTime สำหรับเวลาบิ้ว")]
        public static string Stamp => BuildTime;
    }
}
