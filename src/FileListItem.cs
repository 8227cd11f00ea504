/*
 * Holds one row of file details for display; ItemType exposes the Type enum as text so a list can
 * show it as a string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO.Compression;
using ModManagerGUI.Services;

namespace ModManagerGUI
{
    public class FileListItem
    {
        public FileType Type { get; set; }
        public string ItemType => Type.ToString();
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileSize { get; set; }
        public string FullPath { get; set; }

    }
}
