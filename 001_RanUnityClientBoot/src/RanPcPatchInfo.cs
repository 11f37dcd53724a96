using UnityEngine;

namespace RanUnityClient.Boot
{
    /// <summary>
    /// PC standalone EXE generation + default patch CDN (dev can override via PlayerPrefs).
    /// </summary>
    public static class RanPcPatchInfo
    {
        public const int PcExeGeneration = 1;

        public const string DefaultPatchDir = "https://cdn.patchhost.example/pc/codepatch/";

        /// <summary>
        /// PlayerPrefs key; a value saved here is used instead of DefaultPatchDir.
        /// </summary>
        public const string PrefsPatchBase = "ep9.pcPatchBase";

        public const string ManifestLeaf = "patch-manifest.json";

        /// <summary>
        /// File name of the game code library that the patches target.
        /// </summary>
        public const string GameAssembly = "Assembly-CSharp.dll";
    }
}
