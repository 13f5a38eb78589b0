// Stand-in for the dependency mod named in the plugin's BepInDependency attribute: its mod registry,
// which keeps what each registered mod gave.
using System.Collections.Generic;

namespace Obeliskial_Essentials
{
    public static class Essentials
    {
        /// <summary>The arguments of each RegisterMod call, in order.</summary>
        public static readonly List<object[]> RegisteredMods = new List<object[]>();

        public static void RegisterMod(string name, string author, string description, string version, int date, string link,
            string[] contentFolders, string folderName, int priority, string[] type, string comment, bool enabled)
        {
            RegisteredMods.Add(new object[] { name, author, description, version, date, link, contentFolders, folderName, priority, type, comment, enabled });
        }
    }
}
