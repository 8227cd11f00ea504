/*
 * Plain settings holder for the launcher; the constructor starts it with an empty recent-mods
 * list, a DLL file name and a mods folder path, and leaves the other properties null.
 */
using System.Collections.Generic;
using System.IO;

namespace ModManagerGUI
{
    public class AppConfig
    {
        public string LastUsedKey { get; set; }
        public string GamePath { get; set; }
        public string DllPath { get; set; }
        public string ModsDirectory { get; set; }
        public List<string> RecentMods { get; set; }
        public string LastModName { get; set; }
        public string LastModVersion { get; set; }
        public string LastModAuthor { get; set; }
        public string LastModDescription { get; set; }

        // 初始化默认值
        public AppConfig()
        {
            RecentMods = new List<string>();
            DllPath = "FileRedi.dll";
            // Resolved once, at construction, from the process's working directory at that moment.
            ModsDirectory = Path.Combine(Directory.GetCurrentDirectory(), "mods");
        }
    }
}
