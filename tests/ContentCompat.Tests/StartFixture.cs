using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ContentCompat.Tests
{
    /// <summary>
    /// The plugin imports once per process, so the start runs once, as GameHost runs it, on a copy of the
    /// BepInEx folder that holds every test's input (the debug marker included).
    /// </summary>
    public sealed class StartFixture : IDisposable
    {
        private readonly StringWriter log = new StringWriter();

        public StartFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "contentcompat-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(AppContext.BaseDirectory, "BepInEx");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Console.SetOut(TextWriter.Synchronized(log));
            GameHost.Program.Start(Folder);
        }

        public string Folder { get; }

        public void Dispose() { Directory.Delete(Folder, true); }

        /// <summary>The plugin's console log so far.</summary>
        public string Log { get { return log.ToString(); } }

        public string DebugLog { get { return File.ReadAllText(Path.Combine(Folder, "config", "content-compat-debug.log")); } }

        public Globals Game { get { return Globals.Instance; } }

        /// <summary>Calls one of the plugin's private static methods.</summary>
        public static object CallPlugin(string method, params object[] args)
        {
            return typeof(ObeliskialContentCompat.ContentCompat).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
    }

    [CollectionDefinition("start")]
    public class StartCollection : ICollectionFixture<StartFixture>
    {
    }
}
