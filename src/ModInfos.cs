/*
 * Plain data holder for a mod's title, version, author and info text.
 */
namespace ModManagerGUI
{
    public class ModInfos
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Info { get; set; }
    }
}
