/*
 * Plain data holder bundling a mod's path, its parsed ModInfos, its file list rows and an error
 * message.
 */
using System.Collections.Generic;
using FileItem = ModManagerGUI.PVKManagementControl.PVKFileItem;

namespace ModManagerGUI
{
    public class LoadModResult
    {
        public string ModPath { get; set; }
        public ModInfos ModInfo { get; set; }
        public List<FileItem> FileItems { get; set; }
        public string Error { get; set; }
    }
}
