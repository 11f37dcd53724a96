// Engine stand-in (not Unity): facts about the machine, read from the machine; the graphics device is the
// null device, as nothing is drawn.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        static string s_id;

        static string ReadFirst(string path, string prefix = null)
        {
            try
            {
                if (!File.Exists(path)) return null;
                foreach (var line in File.ReadLines(path))
                    if (prefix == null) return line.Trim();
                    else if (line.StartsWith(prefix)) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (Exception) { }
            return null;
        }

        public static string deviceModel => ReadFirst("/sys/class/dmi/id/product_name") ?? Environment.MachineName;
        /// <summary>
        /// Fixed at Desktop whatever the machine, unlike Unity, which reports Handheld or Console
        /// on those platforms.
        /// </summary>
        public static DeviceType deviceType => DeviceType.Desktop;
        /// <summary>A SHA-1 of the machine's id (or its name), stable across runs.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_id != null) return s_id;
                var raw = ReadFirst("/etc/machine-id") ?? Environment.MachineName;
                using (var sha = SHA1.Create())
                    return s_id = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
            }
        }
        public static string operatingSystem => RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : "");
        public static string processorType =>
            ReadFirst("/proc/cpuinfo", "model name") ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>
        /// Megabytes the .NET garbage collector may use, which can be less than the machine's RAM
        /// under a memory limit; Unity reports the system memory.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        public static int supportsMultisampledTextures => 0;
        /// <summary>Textures here keep their pixels in memory whatever the format, so every format is accepted.</summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}
