/*
 * Builds the Epic-1 overhead display for a character and plays its Epic-1 effects. The overhead
 * display is an item-shop sign, an MMR rank line, a name colour and a body scale. Spawn data is
 * parsed into the progress and shop state, then Refresh finds the local or remote nameplate and
 * Apply writes the text, colour and scale from that state. EnsureDriver must run once to start a
 * polling Driver that applies each newly seen nameplate. It also hooks card changes so the local
 * plate updates. baseScale is shared across calls so every rescale starts from the object's first
 * recorded scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Epic-1 ข้อมูลเหนือหัว + effects
    /// </summary>
    public static class Ep1Overhead
    {
        // ── MMR rank / ชื่อสี 20 ชุด ──
        public static string MmrRankName(int rank) => Ep7PkData.MmrRankName(rank);
        // ── MMR + sign from the spawn's tail ──
        // Six bytes: the MMR as an absolute uint, the MMR sign flag, then the item-shop sign flag.
        public const int SpawnTailBytes = 6;

        /// <summary>
        /// Reads the MMR from the first four bytes at offset at, and treats any nonzero byte at
        /// at+4 or at+5 as true. An overrunning slice is ignored, so with at=10 and a 15-byte
        /// payload nothing is stored.
        /// </summary>
        internal static void ReadSpawnTail(int cha, byte[] p, int at)
        {
            if (p == null || at < 0 || at + SpawnTailBytes > p.Length) return;
            uint mmr = BitConverter.ToUInt32(p, at);
            bool sign = p[at + 4] != 0;
            bool shopSign = p[at + 5] != 0;
            Ep1Progress.Mmr.SetFromSpawn(cha, mmr, sign);
            Ep1ItemShop.SetSignFromSpawn(cha, shopSign);
            Refresh(cha);
        }
        // index 0 คือค่าเริ่มต้น ไม่ใช่สี
        static readonly uint[] NameColors =
        {
            0xFFDAB9, 0xFFFACD, 0xFFF5EE, 0xF0FFF0, 0xE6E6FA, 0xFFE4E1, 0x2F4F4F, 0x696969,
            0x8470FF, 0x00BFFF, 0x40E0D0, 0x006400, 0x00FF00, 0xFFFF00, 0xCD5C5C, 0xCD853F,
            0xFF69B4, 0xFF1493, 0xEE82EE, 0xA020F0,
        };
        /// <summary>
        /// Index 0 and anything outside 1..20 give null, which leaves the default name colour.
        /// Index 10 reads 0x00BFFF, giving r=0, g=191/255≈0.75, b=1.
        /// </summary>
        public static Color? NameColor(int index)
        {
            if (index < 1 || index > NameColors.Length) return null;
            uint c = NameColors[index - 1];
            return new Color(((c >> 16) & 255) / 255f, ((c >> 8) & 255) / 255f, (c & 255) / 255f);
        }

        // ── ไอคอน + ป้ายหัว ──
        static PlayerNameplate PlateOf(int cha, out GameObject root)
        {
            root = null;
            if (cha == GameSession.ChaNum)
            { var l = PlayerNameplate.Local; if (l != null) root = l.gameObject; return l; }

            var p = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(cha) : null;
            if (p == null) return null;
            root = p.gameObject;
            return p.Nameplate;
        }

        /// <summary>ป้ายยศเฉพาะ — ส่งต่อให้ RanTitleClient</summary>
        public static void SetBadge(int cha, string badge) => RanTitleClient.ApplyBadge(cha, badge);

        /// <summary>Item Shop sign / MMR rank</summary>
        public static void Refresh(int cha)
        {
            var plate = PlateOf(cha, out var root);
            if (plate == null) return;
            Apply(cha, plate, root);
        }

        static void Apply(int cha, PlayerNameplate plate, GameObject root)
        {
            // Two parallel strings are built: rich-text markup for the overhead and a plain copy
            // for the messenger. The shop sign comes first, then MMR, separated by one space.
            var overhead = new StringBuilder();
            var messenger = new StringBuilder();
            if (Ep1ItemShop.SignOf(cha))
            {
                string s = Tr.Pick("ร้านไอเทม", "Item Shop");
                overhead.Append("<size=48><color=#FFD24A>[").Append(s).Append("]</color></size>");
                messenger.Append('[').Append(s).Append(']');
            }

            // Other players show MMR only when Others holds a true entry for them; no entry means
            // the badge is hidden.
            bool showMmr = cha == GameSession.ChaNum
                ? Ep1Progress.Mmr.BadgeOn
                : Ep1Progress.Mmr.Others.TryGetValue(cha, out var b) && b;
            if (showMmr)
            {
                // MMR ของตัวเองมาจาก Ep1Progress.Mmr ของคนอื่นมาจาก spawn หรือตารางอันดับ — ไม่มี entry ก็ไม่ขึ้นยศ
                long m = cha == GameSession.ChaNum ? Ep1Progress.Mmr.Value
                       : (Ep1Progress.Mmr.OthersValue.TryGetValue(cha, out var o) ? o : MmrFromBoard(cha));
                // A -1 from MmrFromBoard, meaning the player is not on the board, yields bare
                // "MMR" with no rank name. The uint cast is reached only for non-negative values.
                string rank = m >= 0 ? "MMR " + MmrRankName(Ep1Progress.Mmr.Rank((uint)m)) : "MMR";
                if (overhead.Length > 0) { overhead.Append(' '); messenger.Append(' '); }
                overhead.Append("<size=48><color=#B48CFF>").Append(rank).Append("</color></size>");
                messenger.Append(rank);
            }

            plate.SetEp1Line(overhead.ToString(), messenger.ToString());

            // ── สี/สเกลชื่อ ──
            // ตัวเราเองจาก Ep1CardState
            int colorIdx = 0; float scale = 1f;
            if (cha == GameSession.ChaNum)
            {
                // With ColorOn false the stored colour is ignored and index 0 (default) is used.
                colorIdx = Ep1CardState.ColorOn ? Ep1CardState.Color : 0;
                scale = Ep1CardState.Scale;
            }
            else if (Ep1CardState.TryGetLook(cha, out var look))
            {
                colorIdx = look.Color; scale = look.Scale;
            }
            plate.SetEp1NameColor(NameColor(colorIdx));
            ApplyScale(root, scale);
        }

        /// <summary>
        /// Holds each root's localScale as it was before the first non-1 scale, so repeated calls
        /// multiply that original instead of compounding.
        /// </summary>
        static readonly Dictionary<GameObject, Vector3> baseScale = new Dictionary<GameObject, Vector3>();
        static void ApplyScale(UnityEngine.GameObject root, float scale)
        {
            if (root == null) return;
            // Scales outside 0.5..2 fall back to 1, so 2.5 becomes 1.
            if (scale < 0.5f || scale > 2f) scale = 1f;
            if (!baseScale.TryGetValue(root, out var b))
            {
                // resetting scale back to 1 must be a no-op, not a universal localScale := 1
                if (Mathf.Abs(scale - 1f) < 0.001f) return;
                b = root.transform.localScale;
                baseScale[root] = b;
            }
            // With base (1,1,1), scale 1.5 gives 1.5; a later scale of 1 restores the recorded
            // base exactly.
            root.transform.localScale = b * scale;
        }
        static long MmrFromBoard(int cha)
        {
            // Linear scan of the MMR board; the first row whose ChaNum matches wins.
            foreach (var r in Ep1Ranking.Of(Ep1Ranking.Board.Mmr)) if ((int)r.ChaNum == cha) return r.Value;
            return -1;
        }

        /// <summary>item wear changed — payload starts with the character number</summary>
        internal static void OnLookChanged(byte[] p)
        {
            // At least four bytes are needed to read the character number.
            if (p == null || p.Length < 4) return;
            Refresh(BitConverter.ToInt32(p, 0));
        }

        // ── Effects ──
        public enum Flash { Activity, BattlePass }   // ใช้เอฟเฟกต์เดียวกัน

        /// <summary>เล่นเอฟเฟกต์ COMPLETE_ACTIVITY_EFFECT ที่ตัวละคร</summary>
        public static void FlashOf(int cha, Flash kind)
        {
            // The effect is spawned at the character's current position with no rotation and is
            // not parented, so it does not follow movement.
            PlateOf(cha, out var root);
            if (root == null) return;
            RanCharEffects.PlayAt("strCOMPLETE_ACTIVITY_EFFECT", root.transform.position, Quaternion.identity);
        }

        /// <summary>
        /// อีโมติคอน — เล่น TargetEffect ของไอเทมถ้ามี prefab ไม่งั้นลอยไอคอนไอเทมเหนือหัว 3 วิ
        /// </summary>
        public static void ShowEmoticon(int cha, int mid, int sid, Vector3 pos, int wave)
        {
            var item = RanItemTable.Get(mid, sid);
            var plate = PlateOf(cha, out var root);
            string fx = item?.TargetEffect;
            if (!string.IsNullOrEmpty(fx) && !RanFxLevel.IsOff)
            {
                // The prefab is looked up under "Effects/" by the effect's file name with its
                // extension stripped.
                var prefab = RanMapBundles.Load<GameObject>("Effects/" + Path.GetFileNameWithoutExtension(fx));
                if (prefab != null)
                {
                    var go = UnityEngine.Object.Instantiate(prefab);
                    go.name = "Ep1Emoticon";
                    // Without a root the caller's pos is used. With a root the effect is parented
                    // while keeping its world position, so it follows the character until it is
                    // destroyed after 6 seconds.
                    go.transform.position = root != null ? root.transform.position : pos;
                    if (root != null) go.transform.SetParent(root.transform, true);
                    UnityEngine.Object.Destroy(go, 6f);
                    return;
                }
            }
            // The icon fallback needs a nameplate and an item icon; otherwise nothing is shown.
            if (plate == null || item == null || item.Icon == null) return;
            var go2 = new GameObject("Ep1EmoticonIcon");
            go2.transform.SetParent(plate.OverheadRoot, false);
            // The offset and size are in ReferenceTextSize units. The scale is want/cur, and cur
            // is at least 1. With ReferenceTextSize 0.01 and an icon 0.64 wide, cur is 1, so the
            // scale is 0.6.
            go2.transform.localPosition = new Vector3(0, PlayerNameplate.ReferenceTextSize * 120f, 0);
            var sr = go2.AddComponent<SpriteRenderer>();
            sr.sprite = item.Icon;
            sr.sortingOrder = 40;
            float want = PlayerNameplate.ReferenceTextSize * 60f;
            float cur = Mathf.Max(1, item.Icon.bounds.size.x);
            go2.transform.localScale = Vector3.one * (want / cur);
            UnityEngine.Object.Destroy(go2, 3f);
        }

        static Ep1Overhead.Driver driver;
        /// <summary>Bootstrap ตัวเดียว</summary>
        public static void EnsureDriver()
        {
            // Repeat calls return here, so the Changed handler is subscribed only once.
            if (driver != null) return;
            var go = new GameObject("Ep1Overhead");
            UnityEngine.Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
            // ค่าการ์ดเปลี่ยน → อัปเดตป้ายของตัวเอง
            Ep1CardState.Changed += () => Refresh(GameSession.ChaNum);
        }

        /// <summary>
        /// Polls twice a second and applies each nameplate object once. Once the applied set grows
        /// past 2000, it drops entries whose Unity objects have been destroyed.
        /// </summary>
        sealed class Driver : MonoBehaviour
        {
            readonly HashSet<UnityEngine.Object> applied = new HashSet<UnityEngine.Object>();
            float next;

            void Update()
            {
                // Uses unscaled time so the polling continues when Time.timeScale is zero.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.5f;

                if (RemotePlayerManager.Instance != null)
                    foreach (var kv in RemotePlayerManager.Instance.All)
                    {
                        var p = kv.Value;
                        // HashSet.Add returns false for a player already handled, so later changes
                        // for that player reach the plate only through Refresh.
                        if (p == null || p.Nameplate == null || !applied.Add(p)) continue;
                        Apply(kv.Key, p.Nameplate, p.gameObject);
                    }
                var local = PlayerNameplate.Local;
                if (local != null && applied.Add(local)) Apply(GameSession.ChaNum, local, local.gameObject);

                // ทิ้งตัวที่ไม่อยู่แล้ว กันรั่วความจำ
                if (applied.Count > 2000)
                    applied.RemoveWhere(o => o == null);
            }
        }
    }
}
