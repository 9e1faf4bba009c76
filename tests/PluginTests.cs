/*
 * Checks that the plugin loaded by the fixture serves HTTP on the port it was given. Unknown
 * routes, missing model files and encoded paths that climb out of the model store must all answer
 * 404.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Program.Tests
{
    [Collection("world")]
    public class PluginTests
    {
        private readonly WorldFixture world;
        public PluginTests(WorldFixture world) { this.world = world; }

        [Fact]
        public void LoadedPluginAnswersOverHttpOnThePortItWasGiven()
        {
            var (status, body) = world.Get("/players.json");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(2, JsonDocument.Parse(body).RootElement.GetProperty("players").GetArrayLength());
        }

        [Theory]
        [InlineData("/nothing")]
        [InlineData("/models/missing.glb")]
        [InlineData("/models/..%2F..%2Fmunin.map.cfg")]
        public void UnknownRoutesMissingFilesAndPathsLeavingTheStoreAre404(string path)
        {
            Assert.Equal(HttpStatusCode.NotFound, world.Get(path).status);
        }
    }
}
