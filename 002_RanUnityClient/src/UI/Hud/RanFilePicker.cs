using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Picks an image file from the device for the caller. The app's own files folder is where
    /// the player puts a picture to use; the newest PNG or JPG there is the one picked. Hands back
    /// null when there is none.
    /// </summary>
    public static class RanFilePicker
    {
        static readonly string[] Kinds = { ".png", ".jpg", ".jpeg" };

        public static void PickImage(Action<string> picked)
        {
            if (picked == null) return;
            string folder = Application.persistentDataPath;
            string found = null;
            try
            {
                if (Directory.Exists(folder))
                    found = new DirectoryInfo(folder).GetFiles()
                        .Where(f => Kinds.Contains(f.Extension.ToLowerInvariant()))
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Select(f => f.FullName).FirstOrDefault();
            }
            catch (Exception e) { Debug.LogWarning("[RanFilePicker] " + e.Message); }
            if (found == null)
                RanHudMobile.Instance?.ShowNotice(Tr.F("ไม่พบรูป PNG/JPG ในโฟลเดอร์ {0}", folder));
            picked(found);
        }
    }
}
