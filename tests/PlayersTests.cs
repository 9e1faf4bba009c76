/*
 * Checks the players route against the forecast and portrait routes, and checks how the portrait
 * key from Players.Json reacts to a player's gear. All tests share the world of the "world"
 * collection, so any test that changes a player restores it in a finally block for the tests that
 * run after it.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using MuninMap.Live;
using MuninMap.Models;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("world")]
    public class PlayersTests
    {
        private readonly WorldFixture world;
        public PlayersTests(WorldFixture world) { this.world = world; }

        /// <summary>
        /// Runs eleven frames, then reads the players array from /players.json over HTTP.
        /// </summary>
        private JsonElement[] Route()
        {
            world.Frames(11);
            return JsonDocument.Parse(world.Get("/players.json").body).RootElement.GetProperty("players").EnumerateArray().ToArray();
        }

        [Fact]
        public void PlayersRouteGivesEachPlayerTheWeatherOfTheirBiomeAndAPortraitKeyThatOpens()
        {
            var ps = Route();
            var f = JsonDocument.Parse(world.Get("/forecast.json").body).RootElement.GetProperty("biomes").EnumerateArray()
                .ToDictionary(b => b.GetProperty("biome").GetString(), b => b.GetProperty("weather")[0].GetString());
            // The two world players come back in order, and the first one's third position value
            // is 200.
            Assert.Equal(new[] { "Ragnhild", "Bjorn" }, ps.Select(p => p.GetProperty("name").GetString()));
            Assert.Equal(200, ps[0].GetProperty("pos")[2].GetDouble());
            // Each player's weather must equal the first forecast slot of its biome: Meadows for
            // the first player and Black Forest for the second.
            Assert.Equal(f["Meadows"], ps[0].GetProperty("weather").GetProperty("name").GetString());
            Assert.Equal(f["Black Forest"], ps[1].GetProperty("weather").GetProperty("name").GetString());
            var keys = ps.Select(p => p.GetProperty("portrait").GetString()).ToArray();
            Assert.NotEqual(keys[0], keys[1]);
            foreach (var k in keys) Assert.Equal(HttpStatusCode.OK, world.Get("/portraits/" + k + ".json").status);
        }

        [Fact]
        public void PortraitKeyFollowsGearAndVariantsButNotEmptySlotsOrVariantZero()
        {
            var z = ZDOMan.instance.GetZDO(ZNet.instance.m_players[0].m_characterID);
            // Reads the key from Players.Json directly, not over HTTP, so each ZDO change shows at
            // once without running frames.
            string Key() => JsonDocument.Parse(Players.Json()).RootElement.GetProperty("players")[0].GetProperty("portrait").GetString();
            var root = ModelStore.Root;
            ModelStore.Root = null; // keeps these looks out of the portrait queue
            try
            {
                var a = Key();
                Assert.Equal(a, Key());
                // A shoulder variant alone leaves the key as it was. The left item's variant does
                // change it: 1 and 2 give different keys, and 0 gives back the key of no variant.
                z.Set("ShoulderItemVariant", 3);
                Assert.Equal(a, Key());
                z.Set("LeftItemVariant", 1);
                var v1 = Key();
                z.Set("LeftItemVariant", 2);
                Assert.NotEqual(a, v1);
                Assert.NotEqual(v1, Key());
                z.Set("LeftItemVariant", 0);
                Assert.Equal(a, Key());
                z.Set("RightItem", "Torch".GetStableHashCode());
                Assert.NotEqual(a, Key());
            }
            finally
            {
                // Puts back the gear the other tests expect, including SwordIron in the right
                // hand.
                z.Set("ShoulderItemVariant", 0); z.Set("LeftItemVariant", 0); z.Set("RightItem", "SwordIron".GetStableHashCode());
                ModelStore.Root = root;
            }
        }

        [Fact]
        public void PlayerWhereNoEnvironmentIsHasNullWeather()
        {
            var players = ZNet.instance.m_players;
            // The test treats x = 7000 as a place with no environment, and the new player becomes
            // index 2 after the two world players.
            players.Add(new ZNet.PlayerInfo { m_name = "Sailor", m_position = new Vector3(7000f, 0f, 0f) });
            // The finally removes the extra player by index and runs frames again, so later reads
            // of the route no longer list it.
            try { Assert.Equal(JsonValueKind.Null, Route()[2].GetProperty("weather").ValueKind); }
            finally { players.RemoveAt(2); world.Frames(11); }
        }
    }
}
