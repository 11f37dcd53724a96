namespace RanUnityClient.World
{
    /// <summary>Whether the local player is running or walking. Defaults to
    /// running.</summary>
    public static class RanMoveMode
    {
        /// <summary>
        /// Starts as running until Set is called.
        /// </summary>
        public static bool Running { get; private set; } = true;
        /// <summary>
        /// Replaces the flag directly; no change event is raised.
        /// </summary>
        public static void Set(bool running) { Running = running; }
    }
}
