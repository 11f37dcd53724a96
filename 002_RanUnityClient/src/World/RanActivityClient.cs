/*
 * Holds the activity definitions, loaded once from a JSON resource, together with per-activity
 * progress and per-class point totals that two server messages keep current. Definitions and
 * progress rows share one id, built from sid and mid. RequestSync sends an empty message of type
 * 9620; Handle routes the sync and completion messages. OnSync replaces all rows and totals and
 * raises Changed, while OnCompleted updates a single row and one total, raises Completed and then
 * Changed, and shows a notice.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanActivityClient
    {
        public const int StatusInProgress = 0;
        public const int StatusCompleted = 1;
        public const int StatusOrdering = 2;
        public const int StatusClosed = 3;

        public const int ClassLow = 0, ClassMedium = 1, ClassHigh = 2, ClassSize = 3;
        /// <summary>
        /// The uint cast turns a negative class into a huge value, so one comparison rejects both
        /// ends: -1 becomes 4294967295 and yields 0, as does 3.
        /// </summary>
        public static long PointsOf(int cls) => (uint)cls < ClassSize ? points[cls] : 0;

        // ----- definitions (loaded from Resources/Data/activities.json) -----

        static readonly List<Definition> defs = new List<Definition>();
        static readonly Dictionary<uint, Definition> defById = new Dictionary<uint, Definition>();
        static bool loaded;

        public static event Action Changed;
        public static event Action<Definition, string> Completed;   // definition + name from the message

        public static IReadOnlyList<Definition> All { get { EnsureLoaded(); return defs; } }
        public static Definition Get(uint id) { EnsureLoaded(); return defById.TryGetValue(id, out var d) ? d : null; }
        /// <summary>
        /// Unlike All and Get, this does not load definitions; it returns null until a sync or a
        /// completion has created the row.
        /// </summary>
        public static Progress ProgressOf(uint id) => rows.TryGetValue(id, out var r) ? r : null;

        // key = (sid << 16) | mid
        static readonly Dictionary<uint, Progress> rows = new Dictionary<uint, Progress>();

        // point totals per class
        static readonly long[] points = new long[3];

        static void EnsureLoaded()
        {
            if (loaded) return;
            // The flag is set before loading, so a missing or unparsable asset is not retried on
            // later calls and the lists simply stay empty.
            loaded = true;

            var asset = Resources.Load<TextAsset>("Data/activities");
            if (asset == null) { Debug.LogWarning("[RanActivityClient] Resources/Data/activities.json is missing - run Tools/import_activity.py."); return; }

            var file = JsonUtility.FromJson<File>(asset.text);
            if (file?.activities == null) return;

            foreach (var a in file.activities)
            {
                var d = new Definition
                {
                    Id = (uint)(a.sid << 16 | a.mid),
                    Mid = a.mid,
                    Sid = a.sid,
                    Class = a.cls,
                    Required = a.required,
                    RewardPoint = a.rewardPoint,
                    Kind = a.kind ?? string.Empty,
                    Title = a.title ?? string.Empty,
                    Desc = a.desc ?? string.Empty,
                    RewardTitle = a.rewardTitle ?? string.Empty,
                };
                defs.Add(d);
                // A repeated id stays twice in the list, but the lookup keeps only the later
                // definition.
                defById[d.Id] = d;
            }
            Debug.Log($"[RanActivityClient] {defs.Count} activities loaded.");
        }

        public static void RequestSync()
        {
            var mgr = NetworkManager.Instance;
            if (mgr == null) return;
            mgr.SendData(PacketHandler.CreatePacket(9620u, System.Array.Empty<byte>()));
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_ACTIVITY_SYNC: OnSync(p); return true;
                case NetMsgType.NET_MSG_ACTIVITY_COMPLETED: OnCompleted(p); return true;
            }
            // Any other message type is left unhandled and reported as such.
            return false;
        }

        static void OnSync(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            int off = 0;
            int n = BitConverter.ToInt32(p, off); off += 4;
            // Rows are cleared first, so each sync replaces the whole set; a count larger than the
            // payload stops at the last full 12-byte row.
            rows.Clear();
            for (int i = 0; i < n && off + 12 <= p.Length; i++)
            {
                var row = new Progress
                {
                    Id = (uint)BitConverter.ToInt32(p, off),
                    Status = BitConverter.ToInt32(p, off + 4),
                    Value = BitConverter.ToInt32(p, off + 8),
                };
                off += 12;
                rows[row.Id] = row;
            }
            // Point totals after the rows. A short payload leaves them unread.
            for (int g = 0; g < ClassSize && off + 8 <= p.Length; off += 8, g++)
                points[g] = BitConverter.ToInt64(p, off);
            Changed?.Invoke();
        }

        static void OnCompleted(byte[] p)
        {
            if (p == null || p.Length < 12) return;

            uint id = (uint)BitConverter.ToInt32(p, 0);
            int reward = BitConverter.ToInt32(p, 4);
            int cls = BitConverter.ToInt32(p, 8);
            int off = 12;
            // Optional name: 2-byte length, then UTF-8 bytes.
            var name = string.Empty;
            if (off + 2 <= p.Length)
            {
                int nameLen = BitConverter.ToUInt16(p, off); off += 2;
                if (nameLen > 0 && off + nameLen <= p.Length)
                    name = System.Text.Encoding.UTF8.GetString(p, off, nameLen);
            }

            // An existing row keeps its Value, and a new row starts with Value 0.
            if (rows.TryGetValue(id, out var row)) row.Status = StatusCompleted;
            else rows[id] = new Progress { Id = id, Status = StatusCompleted };
            // A class outside 0 to 2 still marks the activity completed but adds no points.
            if (cls >= 0 && cls < ClassSize) points[cls] += reward;

            // Get loads definitions if needed and returns null for an unknown id, which Completed
            // listeners then receive.
            var def = Get(id);
            Completed?.Invoke(def, name);
            Changed?.Invoke();

            var title = def != null && def.Title.Length > 0 ? RanGameText.Get(def.Title) : "?";
            UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("สำเร็จ: {0} (+{1} แต้ม)", title, reward));
        }

        [Serializable] sealed class File { public string version; public ActJson[] activities; }
        [Serializable] sealed class ActJson
        {
            public int mid, sid, cls, notify, byOrder, targetMid, targetSid, required, rewardPoint;
            public bool hasTarget;
            public string kind, rewardTitle, title, desc;
        }
        public sealed class Definition
        {
            public uint Id;
            public int Mid, Sid, Class, Required, RewardPoint;
            public string Kind = string.Empty, Title = string.Empty, Desc = string.Empty, RewardTitle = string.Empty;
        }
        public sealed class Progress { public uint Id; public int Status, Value; }
    }
}
