/*
 * Starts one world for the whole "world" collection: a temp folder with a config naming a free
 * port, the host's world built there, the plugin loaded and one frame run. Tests reach the
 * plugin's web server through Get and Bytes, and advance the game with Frames and Until. Parallel
 * runs are off because every test shares this state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<WorldFixture> { }

    // The host's world with the plugin loaded as the host loads it, its web server on a port the test picks.
    public sealed class WorldFixture
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "munin-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly HttpClient http = new HttpClient();

        public WorldFixture()
        {
            // Port 0 has the OS pick a free loopback port, which is read back and then released
            // for the plugin.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var config = Path.Combine(Folder, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The config is written before the world is built and the plugin loaded.
            File.WriteAllText(Path.Combine(config, "munin.map.cfg"), "[Web]\nPort = " + Port + "\n");
            World.Build(Folder);
            World.LoadPlugin();
            Frames(1);
        }

        public void Frames(int n, float dt = 0.1f)
        {
            for (var i = 0; i < n; i++) MonoBehaviour.RunFrame(dt);
        }

        /// <summary>Runs frames, with a little real time for the extractors' threads, until done() holds.</summary>
        public bool Until(Func<bool> done, int frames = 600)
        {
            for (var i = 0; i < frames; i++)
            {
                // done is checked before each frame and once more after the last one.
                if (done()) return true;
                Frames(1, 0.5f);
                Thread.Sleep(10);
            }
            return done();
        }

        public (HttpStatusCode status, string body) Get(string path)
        {
            // Blocks on the request and returns a non-success status rather than throwing.
            var r = http.GetAsync("http://localhost:" + Port + path).Result;
            return (r.StatusCode, r.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// GetByteArrayAsync throws on a non-success status.
        /// </summary>
        public byte[] Bytes(string path) => http.GetByteArrayAsync("http://localhost:" + Port + path).Result;
    }
}
