/*
 * Property bag for one mod: its folder name and path, display text, and a preview image path with
 * a flag for whether one exists.
 */
namespace ModManagerGUI
{
    public class ModData
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string ImagePath { get; set; }
        public bool HasImage { get; set; }
    }
}
