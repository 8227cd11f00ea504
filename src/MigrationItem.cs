/*
 * Plain data holder for one file or folder entry, with flags for selection, existence and being
 * optional.
 */
namespace ModManagerGUI
{
    public class MigrationItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsSelected { get; set; }
        public bool Exists { get; set; }
        public bool IsOptional { get; set; }
    }
}
