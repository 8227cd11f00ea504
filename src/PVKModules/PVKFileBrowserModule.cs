/*
 * Shows the contents of one directory in a WPF ListBox, starting from the parent control's
 * CurrentModPath. A refresh builds the item list in a fixed order (an optional "[..]" parent link,
 * then subdirectories, then files), passes it through the search and type filters, and refills the
 * ListBox. Double-clicking a folder moves into it and pushes the previous folder onto a back
 * stack. Double-clicking a .pvk file raises FileDoubleClicked. An optional FileSystemWatcher on
 * the current folder queues refreshes on the UI dispatcher, and the context menu forwards its
 * commands to the parent control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ModManagerGUI.PVKModules
{
    public class PVKFileBrowserModule
    {
        /// <summary>
        /// Supplies the root path, the search text box and the operations that the context menu
        /// forwards to.
        /// </summary>
        private readonly PVKManagementControl _parent;
        private readonly ListBox _fileListBox;
        /// <summary>
        /// The folder being listed and watched. It starts at the parent's CurrentModPath and
        /// changes only through UpdateWatcherPath or SetCurrentPath.
        /// </summary>
        private string _currentBrowserPath;
        /// <summary>
        /// Takes precedence over _showAllFiles in ApplyFilters.
        /// </summary>
        private bool _showPvkOnly = false;
        private bool _checkPvkIntegrity = false;
        /// <summary>
        /// Null whenever no watcher runs: after StopFileWatcher, while the path does not exist, or
        /// if creating the watcher threw.
        /// </summary>
        private FileSystemWatcher _fileWatcher;
        
        /// <summary>
        /// Raised with the full path of a non-directory .pvk item that the user double-clicked.
        /// </summary>
        public event EventHandler<string> FileDoubleClicked;
        /// <summary>
        /// Defaults to true, so every file passes the type filter until SetFilterOptions changes
        /// it.
        /// </summary>
        private bool _showAllFiles = true;
        /// <summary>
        /// True by default, but the constructor starts no watcher. A watcher starts only on
        /// SetAutoRefresh(true) or on the first path change.
        /// </summary>
        private bool _autoRefresh = true;

        // 文件夹导航栈
        private Stack<string> _directoryStack = new Stack<string>();

        /// <summary>
        /// Wires the ListBox events and the context menu but does not fill the list. The caller
        /// must call RefreshFileList or SetCurrentPath before anything is shown.
        /// </summary>
        public PVKFileBrowserModule(PVKManagementControl parent, ListBox fileListBox)
        {
            _parent = parent;
            _fileListBox = fileListBox;
            _currentBrowserPath = _parent.CurrentModPath;
            InitializeFileBrowser();
        }

        /// <summary>
        /// Only stores the flags. The list changes at the next RefreshFileList.
        /// </summary>
        public void SetFilterOptions(bool showAllFiles, bool showPvkOnly, bool checkPvkIntegrity)
        {
            _showAllFiles = showAllFiles;
            _showPvkOnly = showPvkOnly;
            _checkPvkIntegrity = checkPvkIntegrity;

            System.Console.WriteLine($"文件浏览器过滤选项已设置: ShowAllFiles={showAllFiles}, ShowPvkOnly={showPvkOnly}, CheckPvkIntegrity={checkPvkIntegrity}");
        }

        /// <summary>
        /// Directories and the "[..]" link skip both the search and the type filter. A file must
        /// contain the search text and then pass the first matching rule: PVK-only, then show-all,
        /// then .pvk or .ini. For example, with search "mod" and PVK-only set, "MyMod.ini" matches
        /// the search but is dropped by its extension.
        /// </summary>
        private List<PVKManagementControl.PVKFileItem> ApplyFilters(List<PVKManagementControl.PVKFileItem> allItems)
        {
            if (allItems == null) return new List<PVKManagementControl.PVKFileItem>();
            var filteredItems = new List<PVKManagementControl.PVKFileItem>();
            // 搜索框：只保留名称包含搜索文字的文件（不区分大小写）
            string searchText = _parent.txtPVKFileSearch.Text;

            foreach (var item in allItems)
            {
                // 保留文件夹和特殊项
                if (item.IsDirectory || item.Name == "[..]")
                {
                    filteredItems.Add(item);
                    continue;
                }

                // The match is an ordinal, case-insensitive substring test. An empty search keeps
                // every file.
                if (!string.IsNullOrEmpty(searchText) && item.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // The empty-folder hint item has an empty FullPath, so its extension is "". It
                // passes only under show-all, and only if it matches the search.
                string ext = Path.GetExtension(item.FullPath)?.ToLower() ?? "";
                bool shouldInclude = true;

                System.Console.WriteLine($"检查文件: {item.Name}, 扩展名: {ext}");
                System.Console.WriteLine($"过滤设置: ShowAllFiles={_showAllFiles}, ShowPvkOnly={_showPvkOnly}");

                // 根据过滤选项判断
                if (_showPvkOnly)
                {
                    shouldInclude = ext == ".pvk";
                    System.Console.WriteLine($"  [只显示PVK] 包含: {shouldInclude}");
                }
                else if (_showAllFiles)
                {
                    shouldInclude = true;
                    System.Console.WriteLine($"  [显示所有] 包含: true");
                }
                else
                {
                    shouldInclude = ext == ".pvk" || ext == ".ini" || item.IsDirectory;
                    System.Console.WriteLine($"  [默认] 包含: {shouldInclude} (PVK或INI)");
                }

                // PVK完整性检查（如果启用）
                if (_checkPvkIntegrity && ext == ".pvk" && shouldInclude)
                {
                    bool isValidPvk = CheckPvkIntegrity(item.FullPath);
                    System.Console.WriteLine($"  [完整性检查] 结果: {isValidPvk}");
                    shouldInclude = isValidPvk;
                }

                if (shouldInclude)
                {
                    filteredItems.Add(item);
                    System.Console.WriteLine($"  √ 包含文件: {item.Name}");
                }
                else
                {
                    System.Console.WriteLine($"  × 排除文件: {item.Name}");
                }
            }

            System.Console.WriteLine($"过滤结果: 原始{allItems.Count}项, 过滤后{filteredItems.Count}项");
            return filteredItems;
        }

        /// <summary>
        /// Passes any file that exists and has a nonzero length. It does not read the contents. Any
        /// exception counts as a failed check.
        /// </summary>
        private bool CheckPvkIntegrity(string pvkPath)
        {
            try
            {
                if (!File.Exists(pvkPath))
                    return false;

                // 检查文件大小
                var fileInfo = new FileInfo(pvkPath);
                if (fileInfo.Length == 0)
                {
                    System.Console.WriteLine("PVK完整性检查: 文件为空");
                    return false;
                }

                System.Console.WriteLine("PVK完整性检查: 通过 (基本检查)");
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"PVK完整性检查异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Turning auto-refresh off also stops the current watcher at once. Turning it on starts
        /// watching the current folder immediately.
        /// </summary>
        public void SetAutoRefresh(bool enabled)
        {
            _autoRefresh = enabled;
            if (enabled)
            {
                StartFileWatcher();
            }
            else
            {
                StopFileWatcher();
            }
        }

        /// <summary>
        /// Stops any previous watcher first, so at most one watcher exists. It watches the top
        /// level only, because IncludeSubdirectories is left at its default. Creation errors are
        /// swallowed and leave no watcher.
        /// </summary>
        private void StartFileWatcher()
        {
            if (!Directory.Exists(_currentBrowserPath)) return;

            StopFileWatcher();
            try
            {
                _fileWatcher = new FileSystemWatcher
                {
                    Path = _currentBrowserPath,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };

                // The watcher raises events on worker threads, so every kind of change goes
                // through the dispatcher. Each event causes a full refresh, so a burst of changes
                // queues several refreshes.
                _fileWatcher.Changed += (s, e) => RefreshOnUI();
                _fileWatcher.Created += (s, e) => RefreshOnUI();
                _fileWatcher.Deleted += (s, e) => RefreshOnUI();
                _fileWatcher.Renamed += (s, e) => RefreshOnUI();
            }
            catch
            {
                // 忽略文件监控错误
            }
        }

        /// <summary>
        /// Disables events before disposing and clears the field, so later calls do nothing.
        /// </summary>
        private void StopFileWatcher()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }
        }

        /// <summary>
        /// BeginInvoke queues the refresh without waiting, so the watcher thread never blocks on
        /// the UI.
        /// </summary>
        private void RefreshOnUI()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshFileList();
            }));
        }

        /// <summary>
        /// The path is stored even when auto-refresh is off, so navigation works without a watcher.
        /// The watcher is only rebuilt when auto-refresh is on.
        /// </summary>
        private void UpdateWatcherPath(string newPath)
        {
            _currentBrowserPath = newPath;
            if (!_autoRefresh) return;

            StopFileWatcher();
            StartFileWatcher();
        }

        /// <summary>
        /// Clears the back stack, because history from the old location no longer applies.
        /// </summary>
        public void SetCurrentPath(string path)
        {
            _currentBrowserPath = path;
            _directoryStack.Clear();
            UpdateWatcherPath(path);
            RefreshFileList();
        }

        /// <summary>
        /// If the path is empty or missing, it returns before clearing, so the old items stay
        /// visible. Any other failure while building the list shows an error box and can leave the
        /// list empty.
        /// </summary>
        public void RefreshFileList()
        {
            if (string.IsNullOrEmpty(_currentBrowserPath) || !Directory.Exists(_currentBrowserPath))
                return;

            _fileListBox.Items.Clear();

            try
            {
                // A folder counts as a temporary edit folder when its path contains the system
                // temp path anywhere.
                bool isTempEditFolder = _currentBrowserPath.Contains(Path.GetTempPath());

                // 创建原始项目列表：包含文件夹和文件
                var allItems = new List<PVKManagementControl.PVKFileItem>();

                // "[..]" is offered everywhere except at the mod root and in temp folders. The
                // comparison is an exact string match, so the same folder written with a trailing
                // separator still gets "[..]".
                if (_currentBrowserPath != _parent.CurrentModPath && !isTempEditFolder)
                {
                    string parentPath = Directory.GetParent(_currentBrowserPath)?.FullName;
                    if (!string.IsNullOrEmpty(parentPath))
                    {
                        allItems.Add(CreateDirectoryItem("[..]", parentPath));
                    }
                }

                // 添加子目录
                allItems.AddRange(GetDirectories());

                // 添加所有文件，由后续的过滤决定显示哪些
                allItems.AddRange(GetFiles());

                // 临时目录为空时添加提示项
                if (isTempEditFolder && allItems.Count == 0)
                {
                    // Added only when the temp folder has no subfolders and no files at all.
                    allItems.Add(CreateEmptyFolderItem());
                }

                // 应用过滤器：根据过滤选项过滤显示的项目
                var filteredItems = ApplyFilters(allItems);

                foreach (var item in filteredItems)
                {
                    _fileListBox.Items.Add(item);
                }

                System.Console.WriteLine($"文件列表刷新完成: 原始{allItems.Count}项, 过滤后{filteredItems.Count}项");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"刷新文件列表失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Names are wrapped as "[name]". If enumeration fails, the error is only logged and
        /// whatever was collected is returned.
        /// </summary>
        private List<PVKManagementControl.PVKFileItem> GetDirectories()
        {
            var directories = new List<PVKManagementControl.PVKFileItem>();

            try
            {
                foreach (string dir in Directory.GetDirectories(_currentBrowserPath))
                {
                    var dirInfo = new DirectoryInfo(dir);
                    directories.Add(CreateDirectoryItem($"[{dirInfo.Name}]", dir));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取目录失败: {ex.Message}");
            }

            return directories;
        }

        /// <summary>
        /// Each file's extension is lowercased here, so the filters and CreateFileItem compare
        /// against lowercase values.
        /// </summary>
        private List<PVKManagementControl.PVKFileItem> GetFiles()
        {
            var files = new List<PVKManagementControl.PVKFileItem>();

            try
            {
                foreach (string file in Directory.GetFiles(_currentBrowserPath))
                {
                    var fileInfo = new FileInfo(file);
                    string extension = Path.GetExtension(file).ToLower();
                    files.Add(CreateFileItem(fileInfo, extension));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取文件失败: {ex.Message}");
            }

            return files;
        }

        /// <summary>
        /// Skips items with an empty FullPath, such as the empty-folder hint. A selected "[..]"
        /// contributes its parent folder path.
        /// </summary>
        public List<string> GetSelectedPaths()
        {
            List<string> paths = new List<string>();
            foreach (PVKManagementControl.PVKFileItem item in _fileListBox.SelectedItems)
            {
                if (!string.IsNullOrEmpty(item.FullPath))
                    paths.Add(item.FullPath);
            }
            return paths;
        }

        /// <summary>
        /// The menu is built once. Its item visibility is recomputed each time it opens.
        /// </summary>
        private void InitializeFileBrowser()
        {
            _fileListBox.SelectionChanged += OnFileListSelectionChanged;
            _fileListBox.MouseDoubleClick += OnFileListDoubleClick;
            _fileListBox.ContextMenu = CreateStaticContextMenu();
        }

        private void LstPVKFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_fileListBox.SelectedItem is PVKManagementControl.PVKFileItem selectedItem &&
                !selectedItem.IsDirectory &&
                Path.GetExtension(selectedItem.Name).ToLower() == ".pvk")
            {
                FileDoubleClicked?.Invoke(this, selectedItem.FullPath);
                e.Handled = true;
            }
        }

        /// <summary>
        /// UpdateContextMenuState finds the items by their Header text. Renaming a header here
        /// without changing the matching case there leaves that item's visibility unmanaged.
        /// </summary>
        private ContextMenu CreateStaticContextMenu()
        {
            var contextMenu = new ContextMenu();

            var createPVKItem = new MenuItem
            {
                Header = "创建PVK",
                Icon = new TextBlock { Text = "📦" }
            };
            createPVKItem.Click += (s, e) => CreatePVKFromSelection();
            contextMenu.Items.Add(createPVKItem);

            var editInfoItem = new MenuItem
            {
                Header = "编辑基本信息",
                Icon = new TextBlock { Text = "📝" }
            };
            editInfoItem.Click += (s, e) => EditSelectedInfo();
            contextMenu.Items.Add(editInfoItem);

            var extractPVKItem = new MenuItem
            {
                Header = "解压PVK",
                Icon = new TextBlock { Text = "📂" }
            };
            extractPVKItem.Click += (s, e) => ExtractSelectedPVK();
            contextMenu.Items.Add(extractPVKItem);

            var deleteItem = new MenuItem
            {
                Header = "删除",
                Icon = new TextBlock { Text = "🗑️" }
            };
            deleteItem.Click += (s, e) => DeleteSelectedItems();
            contextMenu.Items.Add(deleteItem);

            contextMenu.Items.Add(new Separator());

            var refreshItem = new MenuItem
            {
                Header = "刷新",
                Icon = new TextBlock { Text = "🔄" }
            };
            refreshItem.Click += (s, e) => RefreshFileList();
            contextMenu.Items.Add(refreshItem);

            contextMenu.Opened += (s, e) => UpdateContextMenuState(contextMenu);

            return contextMenu;
        }

        /// <summary>
        /// For example, a single selected folder outside a temp folder shows 创建PVK, 编辑基本信息 and 删除,
        /// and hides 解压PVK. Inside a temp folder, 删除 stays visible but is disabled, and the PVK
        /// commands are hidden.
        /// </summary>
        public void UpdateContextMenuState(ContextMenu contextMenu)
        {
            if (contextMenu == null) return;

            var selectedPaths = GetSelectedPaths();
            bool hasSelection = selectedPaths.Count > 0;
            // These checks query the disk at the time the menu opens, so an item deleted since the
            // last refresh counts as neither a folder nor a .pvk file.
            bool hasDirectory = selectedPaths.Any(p => Directory.Exists(p));
            bool hasPvkFile = selectedPaths.Any(p => File.Exists(p) && Path.GetExtension(p).ToLower() == ".pvk");
            bool singleSelection = selectedPaths.Count == 1;
            bool isTempEditFolder = _currentBrowserPath?.Contains(Path.GetTempPath()) ?? false;

            // OfType skips the Separator, which the foreach cast would otherwise reject.
            foreach (MenuItem item in contextMenu.Items.OfType<MenuItem>())
            {
                string header = item.Header?.ToString() ?? "";

                switch (header)
                {
                    case "创建PVK":
                        item.Visibility = !isTempEditFolder && hasDirectory && singleSelection
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                        break;

                    case "编辑基本信息":
                        item.Visibility = !isTempEditFolder && (hasDirectory || hasPvkFile) && singleSelection
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                        break;

                    case "解压PVK":
                        item.Visibility = !isTempEditFolder && hasPvkFile && singleSelection
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                        break;

                    case "删除":
                        item.Visibility = hasSelection
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                        item.IsEnabled = !isTempEditFolder;
                        break;

                    case "刷新":
                        break;
                }
            }
        }

        private void OnFileListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedPaths = GetSelectedPaths();
            Console.WriteLine($"选择改变: 选中{selectedPaths.Count}项");
        }

        /// <summary>
        /// "[..]" goes back through the stack when there is history. Without history it moves to
        /// the parent folder without pushing, so the stack stays empty. Only .pvk files mark the
        /// event handled. Every other file is handed to the parent's TryLoadPVKFile.
        /// </summary>
        private void OnFileListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_fileListBox.SelectedItem is PVKManagementControl.PVKFileItem selectedItem)
            {
                if (selectedItem.IsDirectory)
                {
                    if (selectedItem.Name == "[..]" && _directoryStack.Count > 0)
                        NavigateBack();
                    else if (selectedItem.Name == "[..]")
                    {
                        // 没有历史时直接进入上级目录
                        UpdateWatcherPath(selectedItem.FullPath);
                        RefreshFileList();
                    }
                    else
                        NavigateToFolder(selectedItem.FullPath);
                }
                else
                {
                    var extension = Path.GetExtension(selectedItem.FullPath).ToLower();

                    if (extension == ".pvk")
                    {
                        FileDoubleClicked?.Invoke(this, selectedItem.FullPath);
                        e.Handled = true;
                    }
                    else
                    {
                        _parent.TryLoadPVKFile(selectedItem.FullPath);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the folder being left before switching, so NavigateBack returns to it.
        /// </summary>
        private void NavigateToFolder(string path)
        {
            _directoryStack.Push(_currentBrowserPath);
            UpdateWatcherPath(path);
            RefreshFileList();
        }

        /// <summary>
        /// Does nothing when there is no history.
        /// </summary>
        public void NavigateBack()
        {
            if (_directoryStack.Count > 0)
            {
                string previousPath = _directoryStack.Pop();
                UpdateWatcherPath(previousPath);
                RefreshFileList();
            }
        }

        /// <summary>
        /// Releases the watcher only. The ListBox event handlers stay attached.
        /// </summary>
        public void Cleanup()
        {
            StopFileWatcher();
        }

        private void CreatePVKFromSelection() => _parent.CreatePVKFromSelection();
        
        /// <summary>
        /// Acts on the first selected path only. A .pvk file opens the info-only editor and a
        /// folder opens the folder editor. Anything else, such as another file type or a path
        /// removed since the last refresh, shows a warning.
        /// </summary>
        private void EditSelectedInfo()
        {
            var selectedPaths = GetSelectedPaths();
            if (selectedPaths.Count == 0) return;

            string selectedPath = selectedPaths[0];
            
            if (File.Exists(selectedPath) && Path.GetExtension(selectedPath).ToLower() == ".pvk")
            {
                _parent.EditSelectedPVKForInfoOnly();
            }
            else if (Directory.Exists(selectedPath))
            {
                _parent.EditSelectedInfo();
            }
            else
            {
                MessageBox.Show("请选择有效的文件夹或PVK文件", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ExtractSelectedPVK() => _parent.ExtractSelectedPVK();
        private void DeleteSelectedItems() => _parent.DeleteSelectedPVK();

        /// <summary>
        /// 添加目录到文件列表ListBox
        /// </summary>
        private void AddDirectoriesToFileList()
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(_currentBrowserPath))
                {
                    var dirInfo = new DirectoryInfo(dir);
                    _fileListBox.Items.Add(CreateDirectoryItem($"[{dirInfo.Name}]", dir));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"添加目录失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 添加所有文件到文件列表ListBox
        /// </summary>
        private void AddAllFilesToFileList()
        {
            try
            {
                foreach (var file in Directory.GetFiles(_currentBrowserPath))
                {
                    var fileInfo = new FileInfo(file);
                    var extension = Path.GetExtension(file).ToLower();
                    _fileListBox.Items.Add(CreateFileItem(fileInfo, extension));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"添加文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Callers pass the display name already bracketed, such as "[..]" or "[Textures]". The
        /// size is reported as 0 and the text fields are left empty.
        /// </summary>
        private PVKManagementControl.PVKFileItem CreateDirectoryItem(string name, string fullPath)
        {
            var dirInfo = new DirectoryInfo(fullPath);
            return new PVKManagementControl.PVKFileItem
            {
                Name = name,
                Version = "",
                LastWriteTime = dirInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                Size = "",
                Type = "文件夹",
                IsEncrypted = "",
                FullPath = fullPath,
                IsDirectory = true,
                LastWriteTimeRaw = dirInfo.LastWriteTime,
                SizeInBytes = 0, // 文件夹大小为0
                FileExtension = ""
            };
        }

        /// <summary>
        /// .pvk files get a fixed Version of "1.0" without the file being read. Other files get a
        /// type built from the extension: ".ini" becomes "INI文件", and a file with no extension gets
        /// just "文件".
        /// </summary>
        private PVKManagementControl.PVKFileItem CreateFileItem(FileInfo fileInfo, string extension)
        {
            bool isPvk = extension == ".pvk";
            return new PVKManagementControl.PVKFileItem
            {
                Name = fileInfo.Name,
                Version = isPvk ? "1.0" : "",
                LastWriteTime = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                Size = FormatFileSize(fileInfo.Length),
                Type = isPvk ? "PVK文件" : extension.ToUpper().TrimStart('.') + "文件",
                IsEncrypted = "",
                FullPath = fileInfo.FullName,
                IsDirectory = false,
                LastWriteTimeRaw = fileInfo.LastWriteTime,
                SizeInBytes = fileInfo.Length,
                FileExtension = extension
            };
        }

        /// <summary>
        /// 空目录提示项
        /// </summary>
        private PVKManagementControl.PVKFileItem CreateEmptyFolderItem()
        {
            // It has no path and IsDirectory is false, so it is left out of selections and treated
            // as a file on double-click.
            return new PVKManagementControl.PVKFileItem
            {
                Name = "空文件夹",
                Version = "",
                LastWriteTime = "",
                Size = "",
                Type = "提示",
                IsEncrypted = "",
                FullPath = "",
                IsDirectory = false
            };
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches GB, then prints up
        /// to two decimals. For example, 1536 gives "1.5 KB", 1048576 gives "1 MB", and 5 TB gives
        /// "5120 GB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes == 0) return "0 B";
            string[] sizes = { "B", "KB", "MB", "GB" };
            int i = 0;
            double d = bytes;
            while (d >= 1024 && i < sizes.Length - 1) { d /= 1024; i++; }
            return $"{d:0.##} {sizes[i]}";
        }
    }
}
