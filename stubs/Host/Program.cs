// Stand-in for the game's server process: builds the world, loads the plugin and runs frames until stopped.
using System;
using System.Threading;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            World.Build(args.Length > 0 ? args[0] : "run");
            World.LoadPlugin();
            Console.WriteLine("MuninMap: http://localhost:" + MuninMap.MuninConfig.PORT + "/players.json (Ctrl+C stops)");
            while (true)
            {
                MonoBehaviour.RunFrame(1f / 30f);
                Thread.Sleep(33);
            }
        }
    }
}
