/*
 * Fullscreen hooks fixed off: Set does nothing and IsOn is always false.
 */
namespace RanUnityClient.World {
public static class RanPageFullscreen {
    public const bool IsWeb = false;
    public static void Set(bool on) { }
    public static bool IsOn => false;
}
}
