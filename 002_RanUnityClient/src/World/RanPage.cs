/*
 * Fixed page and bundle facts. Most members return constants or do nothing. BundleDir and BuildId
 * forward to RanPatchClient, and ManifestName is derived from the bundle directory.
 */
namespace RanUnityClient.World {

/// Page and content-bundle facts for the player. In this build every
/// browser hook is a fixed value or a no-op.
public static class RanPage {
    public const string ModeFull = "full";
    public const string ModeLite = "lite";
    public const string DefaultBundleDir = "bundles/";

    public static bool IsAppleMobile => false;

    /// <summary>
    /// ContentMode is always ModeFull, so this is always false.
    /// </summary>
    public static bool IsLite => ContentMode == ModeLite;

    public static string ContentMode => ModeFull;

    public static string BundleDir => RanPatchClient.BundleDir;

    /// <summary>
    /// Takes the last path segment of BundleDir: "cdn/bundles/" becomes "bundles". If that segment
    /// is empty, as with "/", it falls back to "bundles".
    /// </summary>
    public static string ManifestName {
        get {
            string dir = BundleDir.TrimEnd('/');
            int slash = dir.LastIndexOf('/');
            string name = slash >= 0 ? dir.Substring(slash + 1) : dir;
            return name.Length > 0 ? name : "bundles";
        }
    }

    /// All external calls are no-ops in this build.
    public static void Tele(string json) {}
    public static void Reload(string reason) {}

    /// Diagnostics; fixed values in this build.
    public static void Mark(string msg) {}
    /// <summary>
    /// -1 for these sizes and 0 for HeapMB are fixed values, not measurements.
    /// </summary>
    public static int GpuMB() { return -1; }
    public static int UsedHeapMB() { return -1; }
    public static int HeapMB => 0;

    /// <summary>
    /// Apart from SplitLayout, which is true, these flags are fixed false and the JSON strings are
    /// the literal text "null".
    /// </summary>
    public static bool SplitLayout => true;
    public static string GovCfgJson => "null";
    public static string SelfTestJson => "null";
    public static bool Recovery => false;
    public static int PreGrow(int targetMB) { return -1; }

    public static bool IsIPad => false;

    public static bool IsTouchDevice => false;

    public static string BuildId => RanPatchClient.Build;

    private static string NormalizeDir(string dir) {
        dir = (dir ?? string.Empty).Trim().Replace('\\', '/');
        if (dir.Length == 0 || dir == "/") return DefaultBundleDir;
        return dir.EndsWith("/") ? dir : dir + "/";
    }

    private static string NormalizeMode(string mode) {
        mode = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return mode.Length > 0 ? mode : ModeFull;
    }
}
}
