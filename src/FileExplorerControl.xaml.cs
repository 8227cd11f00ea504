/*
 * Lists one folder's contents in lstFiles, starting at a root given to SetCurrentDirectory and
 * moving into subfolders on double-click. Refresh rebuilds the rows from currentPath, and
 * LoadFileList turns directory entries into PVKFileItem rows: a parent row, then folders, then
 * files. Selection changes are forwarded to FileSelected listeners. The root and the current
 * folder are the only state; navigation changes currentPath alone, so the root still decides when
 * the parent row appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using FileItem = ModManagerGUI.PVKManagementControl.PVKFileItem;

namespace ModManagerGUI
{
    /// <summary>
    /// MOD管理页的文件资源浏览器：列出当前文件夹，双击文件夹进入，[..] 返回上级
    /// </summary>
    public partial class FileExplorerControl : UserControl
    {
        /// <summary>
        /// Folder passed to SetCurrentDirectory; no parent row is shown while currentPath is
        /// exactly this string.
        /// </summary>
        private string rootPath;
        private string currentPath;

        public event EventHandler<FileItem> FileSelected;

        public FileExplorerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets both the root and the current folder, so any earlier navigation is discarded.
        /// </summary>
        public void SetCurrentDirectory(string path)
        {
            rootPath = path;
            currentPath = path;
            Refresh();
        }

        public void Refresh()
        {
            lstFiles.ItemsSource = LoadFileList(currentPath);
        }

        private List<FileItem> LoadFileList(string path)
        {
            var items = new List<FileItem>();
            try
            {
                // A null, empty or missing path yields an empty list rather than an error.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    return items;

                // 浏览子文件夹时才显示上级目录
                if (path != rootPath)
                {
                    // Parent row; FullPath is null when the folder has no parent (a drive root),
                    // and the double-click handler ignores such rows.
                    items.Add(new FileItem { Name = "[..]", Type = "上级目录", FullPath = Directory.GetParent(path)?.FullName, IsDirectory = true });
                }

                var folder = new DirectoryInfo(path);
                // Folders come before files, each group sorted by name; folder names are bracketed
                // to set them apart from files.
                foreach (var dirInfo in folder.GetDirectories().OrderBy(d => d.Name))
                {
                    items.Add(new FileItem
                    {
                        Name = $"[{dirInfo.Name}]",
                        LastWriteTime = dirInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        Type = "文件夹",
                        FullPath = dirInfo.FullName,
                        IsDirectory = true
                    });
                }

                foreach (var fileInfo in folder.GetFiles().OrderBy(f => f.Name))
                {
                    items.Add(new FileItem
                    {
                        Name = fileInfo.Name,
                        LastWriteTime = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        Size = ModManagerWindow.FormatFileSize(fileInfo.Length),
                        Type = ModManagerWindow.GetFileType(fileInfo.Extension),
                        FullPath = fileInfo.FullName
                    });
                }
            }
            catch (Exception)
            {
                // 忽略错误
            }
            // Also reached after a swallowed exception, in which case the rows gathered before the
            // failure are returned.
            return items;
        }

        private void LstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every row is reported to listeners, including folders and the parent row.
            if (lstFiles.SelectedItem is FileItem fileItem)
            {
                FileSelected?.Invoke(this, fileItem);
            }
        }

        private void LstFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only folder rows with a path navigate; double-clicking a file does nothing here.
            if (lstFiles.SelectedItem is FileItem fileItem && fileItem.IsDirectory && fileItem.FullPath != null)
            {
                currentPath = fileItem.FullPath;
                Refresh();
            }
        }
    }
}
