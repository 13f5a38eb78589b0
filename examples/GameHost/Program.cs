// The start: does the host's part, the loader's and the game's, for one run of the plugin.
using System;
using System.IO;
using BepInEx;
using ObeliskialContentCompat;
using UnityEngine;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GameHost <BepInEx folder>");
                return 2;
            }
            Start(args[0]);
            return 0;
        }

        /// <summary>
        /// Points the loader's paths at the folder's config/ and plugins/, creates the game's Globals, adds
        /// the plugin as the loader does, then starts the game's content load and runs frames until it ends.
        /// </summary>
        public static void Start(string bepInExFolder)
        {
            Paths.ConfigPath = Path.Combine(bepInExFolder, "config");
            Paths.PluginPath = Path.Combine(bepInExFolder, "plugins");
            new GameObject("Globals").AddComponent<Globals>();
            new GameObject("BepInEx_Manager").AddComponent<ContentCompat>();
            Globals.Instance.CreateGameContent();
            MonoBehaviour.RunFrames();
        }
    }
}
