/*
 * Loads the start map's gate, names, game text, build time, experience rates, a character model
 * and a splash texture through the client's own loaders. It checks the values shipped with the
 * client's resources.
 */
using RanUnityClient.World;
using UnityEngine;
using Xunit;

namespace RanUnityClient.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void TheShippedStartResourcesLoadThroughTheClientsOwnLoaders()
        {
            Assert.True(RanGateTable.TrySpawn(2, 0, out Vector3 spawn));
            Assert.Equal(Vector3.zero, spawn);
            Assert.Equal("w_school_01", RanMapCatalog.AssetName(2));
            Assert.Equal("School Grounds", RanMapNames.Resolve(2));
            Assert.Equal("No target in range.", RanGameText.Get("NOTARGET_SKILL"));
            Assert.Equal("2025.01.01.0000", RanBuildVersion.BuildTime);
            Assert.True(RanExpRate.Ready);
            // The rate table must be loaded, per Ready, and still give 0 for these arguments.
            Assert.Equal(0f, RanExpRate.Rate(10, 1));
            Assert.NotNull(Resources.Load<GameObject>("CharacterModels/Golden/skeleton-female"));
            Assert.Equal(4, Resources.Load<Texture2D>("UI/splash_bg").width);
        }
    }
}
