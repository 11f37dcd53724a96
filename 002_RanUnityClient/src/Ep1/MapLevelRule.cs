/*
 * Checks a fixed table of per-map level rules after a level-up, where the first row matching the
 * map decides. A type 4 row fails when the level exceeds its value, and a type 6 row fails outside
 * its inclusive range. For example, level 196 on map 61 fails and level 170 passes. Maps without a
 * row never fail.
 */
namespace RanUnityClient.Ep1
{
    // กฎเลเวลของแมพที่ฝังไว้ ไม่อยู่ในข้อมูลเกม
    public static class MapLevelRule
    {
        public static bool FailsAfterLevelUp(int mapId, int level)
        {
            foreach (var r in Rules)
            {
                if (r[0] != mapId) continue;
                switch (r[1])
                {
                case 4: return r[2] < level;                 // 4 = เลเวลสูงสุด
                case 6: return level < r[2] || level > r[3]; // 6 = ช่วง
                default: return false;
                }
            }
            return false;
        }

        // [mapId, ชนิด, ค่า, ค่า2]  ชนิด 4 = สูงสุด · 6 = ช่วง
        private static readonly int[][] Rules =
        {
            new[] {  61, 6, 170, 195 },
            new[] {  62, 6, 170, 195 },
            new[] {  63, 6, 170, 195 },
            new[] { 161, 4, 117,   0 },
            new[] { 162, 4, 117,   0 },
        };
    }
}
