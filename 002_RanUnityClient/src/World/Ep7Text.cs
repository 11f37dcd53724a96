/*
 * Formats an item's random options as text, one option at a time in Option, with OptionSummary
 * joining them for each item; PickBag uses the joined text in its choice rows.
 */
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// EP-7 隨機選項的格式化文字。
    /// </summary>
    public static class Ep7Text
    {
        public static string Option(GameSession.ItemOption op)
        {
            int type = op.Type;
            // Only types 1 to 40 are formatted; any other type gives null.
            if (type <= 0 || type >= 41) return null;
            float calc = RanRandomOptType.Read(type, op.Value) * RanItemScales.RandomOpt(type);
            // A value that scales to zero is dropped rather than shown as +0.
            if (calc == 0f) return null;
            string sign = calc > 0 ? "+" : "-";
            // Integer types show the truncated absolute value, so -3.7 becomes "-3"; other types
            // show up to two decimals followed by a percent sign.
            sign += RanRandomOptType.IsInteger(type)
                ? Mathf.Abs((int)calc).ToString()
                : RanTextFormat.CutZero(Mathf.Abs(calc), 2) + "%";
            return RanGameWord.Get("ITEM_RANDOM_OPTION", type) + " " + sign;
        }

        public static string OptionSummary(GameSession.OwnedItem it)
        {
            var lines = new System.Collections.Generic.List<string>();
            if (it.Options != null)
            {
                foreach (var op in it.Options)
                {
                    string s = Option(op);
                    if (s != null) lines.Add(s);
                }
            }
            // Options that format to null are skipped, and null is returned when none remain or
            // Options is null.
            return lines.Count > 0 ? string.Join(", ", lines.ToArray()) : null;
        }
    }
}
