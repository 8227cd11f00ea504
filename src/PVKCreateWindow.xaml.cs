/*
 * Drives a WPF window that packs dropped files and folders into a .pvk archive. Drops go through
 * ProcessDroppedItems, which keeps _selectedItems free of duplicate and nested paths;
 * RecollectAllFilesWithCommonRoot then expands those items into SelectedFiles and the list view is
 * rebuilt. StartCreationProcess validates the input and login, writes the single-folder INI, and
 * reads every file into PvkFileEntry objects with paths relative to a shared base directory. It
 * then looks up a key pair for the mod and hands everything to PvkCreator on a background thread,
 * while a timed sequence moves the progress bar. _isCreating, set through SetCreatingState, blocks
 * drops and the create button until the run ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ModManagerGUI
{
    public partial class PVKCreateWindow
    {
        /// <summary>
        /// Every file to pack, expanded from _selectedItems. It is cleared and rebuilt on each
        /// recollect, so it holds files only and never folders, and its count drives the create
        /// button, the hint text and the drop-zone state.
        /// </summary>
        public List<string> SelectedFiles { get; private set; } = new();

        /// <summary>
        /// True between SetCreatingState(true) and SetCreatingState(false); the drop handlers, the
        /// create button and window closing all check it.
        /// </summary>
        private bool _isCreating;

        private PvkCreator _pvkCreator = new PvkCreator();

        // PVK名称属性
        public string PVKName => txtName.Text.Trim();
        // 版本号属性
        public string Version => txtVersion.Text.Trim();

        // 日志中不输出密钥明文
        private static string MaskKey(string key)
        {
            // Any non-empty key logs as the same three asterisks, so the console shows neither its
            // content nor its length.
            return string.IsNullOrEmpty(key) ? "" : "***";
        }

        /// <summary>
        /// Looks up the key pair for pvkName in the key file of modName for the signed-in account.
        /// It returns null only when there is no PVKKeyControl instance, no login or no account.
        /// When no entry matches, or the lookup throws, it returns a fixed fallback pair with
        /// encryption off instead.
        /// </summary>
        private PvkKeyPair GetKeysFromPvKeyFile(string modName, string pvkName)
        {
            try
            {
                System.Console.WriteLine("开始获取密钥 - GetKeysFromPvKeyFile");
                System.Console.WriteLine($"调用时间: {DateTime.Now:HH:mm:ss.fff}");

                // 1. 检查PVKKeyControl实例
                System.Console.WriteLine("1. 检查PVKKeyControl实例...");
                var pvkControl = PVKKeyControl.Instance;
                System.Console.WriteLine($"   Instance: {(pvkControl != null ? "存在" : "null")}");

                // Each of the three guard steps shows a warning and returns null;
                // StartCreationProcess replaces a null result with default keys.
                if (pvkControl == null)
                {
                    System.Console.WriteLine("  ❌ 错误: PVKKeyControl.Instance 为 null");
                    ShowWarning("请先登录账号才能创建PVK文件");
                    return null;
                }

                // 2. 检查是否登录
                System.Console.WriteLine("2. 检查登录状态...");
                bool isLoggedIn = pvkControl.IsLoggedIn();
                System.Console.WriteLine($"   登录状态: {isLoggedIn}");

                if (!pvkControl.IsLoggedIn())
                {
                    System.Console.WriteLine("  ❌ 错误: 未登录");
                    ShowWarning("请先登录账号才能创建PVK文件");
                    return null;
                }

                // 3. 获取账号信息
                var currentAccount = pvkControl.GetCurrentAccount();
                System.Console.WriteLine("3. 获取账号信息...");
                System.Console.WriteLine($"   账号: {(currentAccount != null ? "获取成功" : "null")}");

                if (currentAccount == null)
                {
                    System.Console.WriteLine("  ❌ 错误: 无法获取账号信息");
                    ShowWarning("无法获取账号信息");
                    return null;
                }

                System.Console.WriteLine($"   用户名: {currentAccount.Username}");
                System.Console.WriteLine($"   用户ID: {currentAccount.Id}");

                // 4. 检查是否为管理员
                bool isAdminUser = currentAccount.Username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase);
                System.Console.WriteLine("4. 检查管理员权限...");
                System.Console.WriteLine($"   是否为管理员: {isAdminUser}");

                // 5. 调用PKeyFileHandler.LoadPKeyFile
                System.Console.WriteLine("5. 调用 PKeyFileHandler.LoadPKeyFile...");
                System.Console.WriteLine($"   参数: modName='{modName}', username='{currentAccount.Username}', userId='{currentAccount.Id}', isAdmin={isAdminUser}");

                // The admin flag is a case-insensitive comparison of the username against one
                // fixed name, and it is passed to LoadPKeyFile unchanged.
                var keyData = PKeyFileHandler.LoadPKeyFile(
                    modName,
                    currentAccount.Username,
                    currentAccount.Id,
                    isAdminUser);

                // 6. 检查keyData内容
                System.Console.WriteLine("6. 获取密钥数据结果...");
                System.Console.WriteLine($"   keyData: {(keyData != null ? $"有 {keyData.Count} 条记录" : "null")}");

                // A null result and an empty result both fall through to the fallback pair below.
                if (keyData != null && keyData.Count > 0)
                {
                    // 显示所有可用的密钥
                    System.Console.WriteLine("   密钥数据内容:");
                    int keyIndex = 1;
                    foreach (var kvp in keyData)
                    {
                        System.Console.WriteLine($"     [{keyIndex}] PVK名称: '{kvp.Key}'");
                        System.Console.WriteLine($"         LKey: '{MaskKey(kvp.Value.LKey)}'");
                        System.Console.WriteLine($"         CKey: '{MaskKey(kvp.Value.CKey)}'");
                        System.Console.WriteLine($"         启用加密: {kvp.Value.EnableEncryption}");
                        keyIndex++;
                    }

                    // 7. 查找匹配的PVK密钥
                    System.Console.WriteLine($"\n7. 查找匹配的PVK密钥: '{pvkName}'");

                    // Three rules are tried in order and the first hit is returned: exact key,
                    // then case-insensitive key, then either string containing the other.
                    if (keyData.ContainsKey(pvkName))
                    {
                        System.Console.WriteLine($"   ✅ 找到精确匹配！");
                        var result = keyData[pvkName];
                        System.Console.WriteLine($"      返回密钥: LKey='{MaskKey(result.LKey)}', CKey='{MaskKey(result.CKey)}', 加密={result.EnableEncryption}");
                        return result;
                    }
                    else
                    {
                        System.Console.WriteLine($"   精确匹配未找到");

                        // 尝试不区分大小写的匹配
                        var caseInsensitiveMatch = keyData.Keys.FirstOrDefault(k =>
                            k.Equals(pvkName, StringComparison.OrdinalIgnoreCase));

                        if (caseInsensitiveMatch != null)
                        {
                            System.Console.WriteLine($"   🔍 找到不区分大小写匹配: '{caseInsensitiveMatch}'");
                            var result = keyData[caseInsensitiveMatch];
                            System.Console.WriteLine($"      返回密钥: LKey='{MaskKey(result.LKey)}', CKey='{MaskKey(result.CKey)}', 加密={result.EnableEncryption}");
                            return result;
                        }
                        else
                        {
                            System.Console.WriteLine($"   不区分大小写匹配未找到");

                            // 尝试查找包含关系
                            System.Console.WriteLine($"   尝试部分匹配...");
                            // The partial match takes the first entry, in dictionary enumeration
                            // order, where either name contains the other. For example, pvkName
                            // 'pack_v2' matches a key 'pack', and it would equally match
                            // 'pack_v2_old'.
                            foreach (var kvp in keyData)
                            {
                                if (pvkName.Contains(kvp.Key) || kvp.Key.Contains(pvkName))
                                {
                                    System.Console.WriteLine($"   🔍 找到部分匹配: '{kvp.Key}' (在 '{pvkName}' 中)");
                                    var result = kvp.Value;
                                    System.Console.WriteLine($"      返回密钥: LKey='{MaskKey(result.LKey)}', CKey='{MaskKey(result.CKey)}', 加密={result.EnableEncryption}");
                                    return result;
                                }
                            }

                            System.Console.WriteLine($"   ⚠️  所有匹配方式都未找到");
                        }
                    }
                }
                else
                {
                    System.Console.WriteLine($"   ⚠️  没有密钥数据");
                }

                // 8. 回退到默认密钥
                System.Console.WriteLine("8. 使用默认密钥作为回退");
                System.Console.WriteLine($"   默认LKey: '123456'");
                System.Console.WriteLine($"   默认CKey: ''");
                System.Console.WriteLine($"   默认加密: false");

                // Reached when key data is missing or nothing matched. The caller treats this pair
                // as a normal result, so creation goes ahead unencrypted with these fixed keys.
                return new PvkKeyPair
                {
                    LKey = "123456",
                    CKey = "",
                    EnableEncryption = false
                };
            }
            catch (Exception ex)
            {
                // A failure shows a dialog but still returns the fallback pair rather than null,
                // so creation continues.
                System.Console.WriteLine($"  ❌ 异常发生: {ex.Message}");
                System.Console.WriteLine($"  堆栈: {ex.StackTrace}");
                ShowError($"从PKEY文件获取密钥失败: {ex.Message}");

                return new PvkKeyPair
                {
                    LKey = "123456",
                    CKey = "",
                    EnableEncryption = false
                };
            }
        }

        // 窗口拖拽相关变量
        private Point? dragStartPoint;
        /// <summary>
        /// dragStartPoint is the cursor position, relative to the window, when a drag began.
        /// isDragging is true only while the left button is held after a press on a draggable area.
        /// </summary>
        private bool isDragging = false;

        // 存储文件到根目录的映射
        private Dictionary<string, string> _fileToRootMap = new(StringComparer.OrdinalIgnoreCase);

        // 存储用户添加的顶层项目
        private List<string> _selectedItems = new();

        // 窗口鼠标按下开始拖拽
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查鼠标是否在标题区域
            if (e.OriginalSource is FrameworkElement element &&
                IsDraggableArea(element))
            {
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving at the window
                // even when a fast drag leaves its bounds; marking the press handled stops other
                // handlers acting on it.
                isDragging = true;
                dragStartPoint = e.GetPosition(this);
                this.CaptureMouse();
                e.Handled = true;
            }
        }

        // 窗口鼠标释放结束拖拽
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                // Release resets both fields and the capture, so the next press starts a fresh
                // drag.
                isDragging = false;
                dragStartPoint = null;
                this.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        // 窗口鼠标移动更新位置
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // GetPosition is relative to the window, so moving the window by the offset puts the
            // cursor back at dragStartPoint and the start point never needs updating. For example,
            // a start at (100, 20) and a move to (110, 25) shift the window 10 right and 5 down.
            // Checking LeftButton also ends a drag whose button-up never arrived.
            if (isDragging && dragStartPoint.HasValue &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                var currentPosition = e.GetPosition(this);
                var diff = currentPosition - dragStartPoint.Value;

                // 更新窗口位置
                this.Left += diff.X;
                this.Top += diff.Y;
            }
        }

        // 检查元素是否可拖拽
        private bool IsDraggableArea(FrameworkElement element)
        {
            // 检查元素类型
            var excludedTypes = new[]
            {
        typeof(Button),
        typeof(TextBox),
        typeof(ComboBox),
        typeof(CheckBox),
        typeof(RadioButton),
        typeof(Slider),
        typeof(ScrollViewer),
        typeof(ScrollBar)
    };

            // Input controls and scroll parts start a drag only when one of their visual ancestors
            // is the Border named titleBar. Every other element, anywhere in the window, starts
            // one. The parent walk stops at the first ancestor that is not a FrameworkElement.
            if (excludedTypes.Any(type => type.IsAssignableFrom(element.GetType())))
            {
                // 检查是否是标题区域内的元素
                var parent = System.Windows.Media.VisualTreeHelper.GetParent(element) as FrameworkElement;
                while (parent != null)
                {
                    if (parent is Border border && border.Name == "titleBar")
                        return true;
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent) as FrameworkElement;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// UpdateUI and UpdateDropZoneVisibility run after InitializeComponent because they write
        /// to the named controls it creates. With nothing selected, they disable clearing and show
        /// the drop hint.
        /// </summary>
        public PVKCreateWindow()
        {
            InitializeComponent();
            UpdateUI();

            this.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            this.MouseLeftButtonUp += Window_MouseLeftButtonUp;
            this.MouseMove += Window_MouseMove;

            RightClickCloseHelper.EnableRightClickClose(this);
            UpdateDropZoneVisibility();

            // 添加输入框的键盘事件处理
            txtName.KeyDown += TxtName_KeyDown;
            txtDescription.KeyDown += TxtDescription_KeyDown;
            txtVersion.KeyDown += TxtVersion_KeyDown;
        }

        /// <summary>
        /// Enter in the name box saves name, version and description to the folder's INI.
        /// SaveBasicInfoToIni does nothing unless exactly one folder is selected.
        /// </summary>
        private void TxtName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveBasicInfoToIni();
                e.Handled = true;
            }
        }

        private void TxtDescription_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter appends a line break at the end of the text, not at the caret, and moves
            // the caret after it. Plain Enter saves, as in the other boxes. Setting Handled keeps
            // the TextBox from also acting on the key.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                txtDescription.AppendText(Environment.NewLine);
                txtDescription.CaretIndex = txtDescription.Text.Length;
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                SaveBasicInfoToIni();
                e.Handled = true;
            }
        }

        private void TxtVersion_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveBasicInfoToIni();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Thin wrapper over the Win32 private-profile INI calls, bound to the one file path given
        /// at construction.
        /// </summary>
        public class IniFileHelper
        {
            private string _filePath;

            [DllImport("kernel32")]
            private static extern long WritePrivateProfileString(
                string section, string key, string val, string filePath);

            [DllImport("kernel32")]
            private static extern int GetPrivateProfileString(
                string section, string key, string def,
                System.Text.StringBuilder retVal, int size, string filePath);

            public IniFileHelper(string filePath)
            {
                _filePath = filePath;
            }

            public void WriteValue(string section, string key, string value)
            {
                // The Win32 call creates the file and the section when they are missing; its
                // return value is discarded.
                WritePrivateProfileString(section, key, value, _filePath);
            }

            public string ReadValue(string section, string key, string defaultValue = "")
            {
                var retVal = new System.Text.StringBuilder(255);
                // An empty string is passed as the Win32 default and defaultValue is applied
                // afterwards, so a key that exists with an empty value also yields defaultValue.
                // The 255-character buffer caps how much of a value comes back.
                GetPrivateProfileString(section, key, "", retVal, 255, _filePath);
                return string.IsNullOrEmpty(retVal.ToString()) ? defaultValue : retVal.ToString();
            }
        }

        /// <summary>
        /// Writes the name, version and trimmed description to section pvkinfo of an INI named
        /// after the folder and placed inside it. For example, a selection of D:\mods\pack writes
        /// D:\mods\pack\pack.ini. Any other selection, including a single file, leaves the disk
        /// untouched and shows nothing.
        /// </summary>
        private void SaveBasicInfoToIni()
        {
            try
            {
                if (_selectedItems.Count == 1 && Directory.Exists(_selectedItems[0]))
                {
                    string folderPath = _selectedItems[0];
                    var iniHelper = new IniFileHelper(Path.Combine(folderPath,
                        Path.GetFileName(folderPath) + ".ini"));

                    iniHelper.WriteValue("pvkinfo", "name", this.PVKName);
                    iniHelper.WriteValue("pvkinfo", "version", this.Version);
                    iniHelper.WriteValue("pvkinfo", "info", txtDescription.Text.Trim());

                    ShowInfo("基本信息已保存到INI文件");
                }
            }
            catch (Exception ex)
            {
                ShowError($"保存INI文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Refreshes the hint and the clear button from SelectedFiles, then the create button. The
        /// count is of expanded files, so one folder holding 12 files shows 12.
        /// </summary>
        private void UpdateUI()
        {
            int totalSelected = SelectedFiles.Count;

            if (totalSelected == 0)
            {
                txtDropHint.Text = "";
                btnClearSelection.IsEnabled = false;
            }
            else
            {
                txtDropHint.Text = $"已选择 {totalSelected} 个文件";
                btnClearSelection.IsEnabled = true;
            }

            UpdateCreateButtonState();
        }

        /// <summary>
        /// Can be called from any thread because the work goes through Dispatcher.Invoke, which
        /// runs inline when already on the UI thread. The enum's integer value becomes the bar
        /// position on a 0 to 100 scale. A status, when given, goes to the tooltip and to a
        /// txtProgressStatus TextBlock if the window defines one.
        /// </summary>
        private void UpdateProgress(CreationProgress progress, string status = null)
        {
            Dispatcher.Invoke(() =>
            {
                // 更新进度条
                progressBar.Value = (int)progress;

                // 更新进度条的ToolTip显示当前状态（如果有）
                if (!string.IsNullOrEmpty(status))
                {
                    progressBar.ToolTip = status;

                    // 尝试查找TextBlock并更新它
                    var statusText = this.FindName("txtProgressStatus") as System.Windows.Controls.TextBlock;
                    if (statusText != null)
                    {
                        statusText.Text = status;
                    }
                }
            });
        }

        /// <summary>
        /// Creating is allowed only when no run is active, the trimmed name is non-empty and at
        /// least one file was collected; the button text follows _isCreating.
        /// </summary>
        private void UpdateCreateButtonState()
        {
            // 按钮可用条件：不在创建中、有PVK名称、有文件
            bool canCreate = !_isCreating &&
                            !string.IsNullOrEmpty(PVKName) &&
                            SelectedFiles.Count > 0;

            btnCreate.IsEnabled = canCreate;

            // 创建中显示特殊文本
            if (_isCreating)
            {
                btnCreate.Content = "正在创建...";
            }
            else
            {
                btnCreate.Content = "✅ 创建";
            }
        }

        // 添加一个属性来跟踪当前选择的项目
        public string SourcePath
        {
            // Computed on every read from the first selected item: a file gives its directory and
            // a folder gives itself. An empty selection, or a path that no longer exists, gives
            // null. Assignments have no effect.
            get
            {
                if (_selectedItems.Count > 0)
                {
                    var firstItem = _selectedItems[0];

                    if (System.IO.File.Exists(firstItem))
                    {
                        // 获取文件所在目录
                        return System.IO.Path.GetDirectoryName(firstItem);
                    }
                    else if (System.IO.Directory.Exists(firstItem))
                    {
                        // 直接返回文件夹路径
                        return firstItem;
                    }
                }
                return null;
            }
            private set { } // 为了兼容可能存在的setter，但实际忽略
        }

        // 添加方法来控制拖拽区域的显示/隐藏
        private void UpdateDropZoneVisibility()
        {
            // The drop hint and the file list are shown one at a time, chosen by whether any file
            // was collected. A dropped folder that contains no files keeps the hint visible.
            if (SelectedFiles.Count == 0)
            {
                dropZoneHint.Visibility = Visibility.Visible;
                lstFiles.Visibility = Visibility.Collapsed;
            }
            else
            {
                dropZoneHint.Visibility = Visibility.Collapsed;
                lstFiles.Visibility = Visibility.Visible;
            }
        }

        #region 拖放处理
        /// <summary>
        /// While a file drop hovers over the border, it is outlined in DodgerBlue and the effect is
        /// Copy; other data gets None. During creation the handler returns without setting
        /// anything.
        /// </summary>
        private void Border_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // 如果正在创建，禁用拖放
            if (_isCreating)
            {
                return;
            }

            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                if (sender is Border border)
                {
                    border.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
                    border.BorderThickness = new System.Windows.Thickness(2);
                }
                e.Effects = System.Windows.DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void Border_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Only non-file data is rejected here; for file data, the effect set in DragEnter is
            // left as it is.
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clearing the local values lets the border fall back to the brush and thickness from its
        /// style or XAML.
        /// </summary>
        private void Border_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            if (sender is Border border)
            {
                border.ClearValue(Border.BorderBrushProperty);
                border.ClearValue(Border.BorderThicknessProperty);
            }
            e.Handled = true;
        }

        private void Border_Drop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                // The highlight is removed before any early return, so it also clears on a drop
                // during creation or a drop without file data.
                if (sender is Border border)
                {
                    border.ClearValue(Border.BorderBrushProperty);
                    border.ClearValue(Border.BorderThicknessProperty);
                }

                // 正在创建时不接受拖放
                if (_isCreating || !e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                    return;

                // FileDrop data is an array of full paths, each a file or a folder exactly as
                // dropped.
                var droppedPaths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (droppedPaths == null || droppedPaths.Length == 0)
                    return;

                // 处理拖入的所有项目
                ProcessDroppedItems(droppedPaths);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                ShowError($"处理拖放失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Merges dropped paths into _selectedItems so that no entry equals or lies inside another.
        /// Each path is normalized with GetFullPath and trailing-separator trimming, then compared
        /// case-insensitively with the current entries. A path equal to an entry, or under an
        /// existing folder, is skipped; existing entries under the new path are removed. For
        /// example, with D:\mods\pack selected, dropping D:\mods\pack\tex is skipped, while
        /// dropping D:\mods replaces pack with mods.
        /// </summary>
        private void ProcessDroppedItems(string[] paths)
        {
            try
            {
                // 分离文件和文件夹
                var newItems = new List<string>();

                // 步骤1：收集所有待处理项
                foreach (var path in paths)
                {
                    string normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

                    // 步骤2：检查是否已经存在相同或子目录
                    bool shouldAdd = true;

                    // Iterating over a copy lets entries be removed from _selectedItems inside the
                    // loop. The separator appended before StartsWith keeps D:\mods\pack2 from
                    // counting as inside D:\mods\pack.
                    foreach (var existingItem in _selectedItems.ToList())
                    {
                        string existingNormalized = Path.GetFullPath(existingItem).TrimEnd(Path.DirectorySeparatorChar);

                        // 完全相同的路径
                        if (existingNormalized.Equals(normalizedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            shouldAdd = false;
                            break;
                        }

                        // 已有项目是当前路径的父目录
                        else if (normalizedPath.StartsWith(existingNormalized + Path.DirectorySeparatorChar,
                                 StringComparison.OrdinalIgnoreCase))
                        {
                            shouldAdd = false;
                            break;
                        }

                        // 当前路径是已有项目的父目录，已有的子项目由它包含
                        else if (existingNormalized.StartsWith(normalizedPath + Path.DirectorySeparatorChar,
                                 StringComparison.OrdinalIgnoreCase))
                        {
                            _selectedItems.Remove(existingItem);
                        }
                    }

                    if (shouldAdd)
                    {
                        // The path is stored as dropped, not in its normalized form.
                        newItems.Add(path);
                    }
                }

                // When every dropped path was already covered, nothing is rebuilt and only a hint
                // is shown.
                if (newItems.Count == 0)
                {
                    ShowInfo("没有新项目可添加，所有项目已存在");
                    return;
                }

                // 步骤3：添加新项目
                _selectedItems.AddRange(newItems);

                // 步骤4：重新收集所有文件并建立根目录映射
                RecollectAllFilesWithCommonRoot();

                // 步骤5：设置SourcePath（取第一个项目）
                if (newItems.Count > 0)
                {
                    var firstItem = newItems[0];
                    if (File.Exists(firstItem))
                    {
                        SourcePath = Path.GetDirectoryName(firstItem);
                    }
                    else if (Directory.Exists(firstItem))
                    {
                        SourcePath = firstItem;
                    }
                }

                // 步骤6：更新PVK名称
                AutoSetBasicInfo(_selectedItems.ToArray());

                // 步骤7：加载文件列表
                LoadFileList(_selectedItems.ToArray());

                // The count reported is of top-level items added, not of files.
                ShowInfo($"已添加 {newItems.Count} 个新项目");
            }
            catch (Exception ex)
            {
                ShowError($"处理拖放项目失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds SelectedFiles and _fileToRootMap from scratch. A file item adds itself, mapped
        /// to its own directory; a folder item adds every file beneath it recursively, mapped to
        /// that folder. Items no longer on disk are skipped without notice. It must run after any
        /// change to _selectedItems or to folder contents, such as the INI write before creation.
        /// </summary>
        private void RecollectAllFilesWithCommonRoot()
        {
            SelectedFiles.Clear();
            _fileToRootMap.Clear();
            StringBuilder debugSb = new StringBuilder();

            // 方案：根据文件是单独还是在文件夹中来确定根目录
            foreach (var item in _selectedItems)
            {
                if (File.Exists(item))
                {
                    // 单个文件
                    string fileRoot = Path.GetDirectoryName(item);
                    SelectedFiles.Add(item);

                    // 存储文件所在目录作为"虚拟"根目录
                    // 这样单个文件不会有额外的顶层文件夹
                    _fileToRootMap[item] = fileRoot;
                    debugSb.AppendLine($"  - 单个文件，根目录: {fileRoot}");
                }
                else if (Directory.Exists(item))
                {
                    // 文件夹中的所有文件
                    var dirFiles = Directory.GetFiles(item, "*.*", SearchOption.AllDirectories);

                    foreach (var file in dirFiles)
                    {
                        SelectedFiles.Add(file);

                        // 存储根目录用于计算相对路径
                        _fileToRootMap[file] = item; // item就是选择的文件夹

                        debugSb.AppendLine($"    * {file}");
                    }
                }
            }
        }

        // 确保每个文件都知道自己的根目录
        private void RecollectAllFilesWithRootInfo()
        {
            // 清空现有数据
            SelectedFiles.Clear();
            _fileToRootMap.Clear();

            // Same expansion as RecollectAllFilesWithCommonRoot, except that a file item whose
            // directory comes back null or empty is not added.
            foreach (var item in _selectedItems)
            {
                if (File.Exists(item))
                {
                    // 单个文件的根目录就是其父目录
                    string fileRoot = Path.GetDirectoryName(item);
                    if (!string.IsNullOrEmpty(fileRoot))
                    {
                        SelectedFiles.Add(item);
                        _fileToRootMap[item] = fileRoot;
                    }
                }
                else if (Directory.Exists(item))
                {
                    // 文件夹及其中的所有文件
                    var dirFiles = Directory.GetFiles(item, "*.*", SearchOption.AllDirectories);

                    foreach (var file in dirFiles)
                    {
                        SelectedFiles.Add(file);
                        // 每个文件记录其对应的根目录（即用户选择的文件夹）
                        _fileToRootMap[file] = item;
                    }
                }
            }
        }

        /// <summary>
        /// Shows a short-lived message in the hint line. After 3 seconds it is replaced by the drop
        /// prompt or the current file count; the replacement goes through the dispatcher because
        /// the continuation runs on a pool thread. Overlapping calls each schedule their own reset.
        /// </summary>
        private void ShowInfo(string message)
        {
            txtDropHint.Text = message;
            System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (SelectedFiles.Count == 0)
                        txtDropHint.Text = "拖放文件/文件夹到右侧区域";
                    else
                        txtDropHint.Text = $"已选择 {SelectedFiles.Count} 个文件";
                });
            });
        }

        /// <summary>
        /// Fills in defaults from the selection without overwriting typed values: the name only
        /// when it is empty, and likewise the version. An empty selection instead resets name,
        /// description and version to their defaults.
        /// </summary>
        private void AutoSetBasicInfo(string[] paths)
        {
            if (paths.Length == 0)
            {
                txtName.Text = "";
                txtDescription.Text = "";
                txtVersion.Text = "1.0";
                UpdateCreateButtonState();
                return;
            }

            if (string.IsNullOrEmpty(txtName.Text))
            {
                // One item names the PVK after the file without its extension, or after the
                // folder. Several items get a count-based name; for example, two folders and one
                // file give 混合项目_3个.
                if (paths.Length == 1)
                {
                    // 单个项目的情况
                    var singlePath = paths[0];

                    if (File.Exists(singlePath))
                    {
                        // 单个文件
                        var fileName = Path.GetFileNameWithoutExtension(singlePath);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            txtName.Text = fileName;
                        }
                    }
                    else if (Directory.Exists(singlePath))
                    {
                        // 单个文件夹
                        var folderName = Path.GetFileName(singlePath.TrimEnd(Path.DirectorySeparatorChar));
                        if (!string.IsNullOrEmpty(folderName))
                        {
                            txtName.Text = folderName;
                        }
                    }
                }
                else
                {
                    // 多个项目的情况
                    var fileCount = paths.Count(p => File.Exists(p));
                    var folderCount = paths.Count(p => Directory.Exists(p));

                    // 根据项目类型生成不同的默认名称
                    if (fileCount == 0 && folderCount > 0)
                    {
                        txtName.Text = $"多个文件夹_{folderCount}个";
                    }
                    else if (fileCount > 0 && folderCount == 0)
                    {
                        txtName.Text = $"多个文件_{fileCount}个";
                    }
                    else
                    {
                        txtName.Text = $"混合项目_{fileCount + folderCount}个";
                    }
                }
            }

            // 设置默认版本号（只在版本号为空时设置）
            if (string.IsNullOrEmpty(txtVersion.Text))
            {
                txtVersion.Text = "1.0";
            }

            // 自动更新创建按钮状态
            UpdateCreateButtonState();
        }

        /// <summary>
        /// Builds the list view from the top-level selected items, not from the expanded files.
        /// Paths are de-duplicated by normalized full path, keeping the first spelling seen, then
        /// ordered folders first and by name within each group. Folder rows show recursive file and
        /// subfolder counts, so each rebuild walks the whole tree.
        /// </summary>
        private void LoadFileList(string[] itemsToDisplay = null)
        {
            try
            {
                var files = new ObservableCollection<FileListItem>();

                // 如果没有传入要显示的项目，使用所有已选项目
                if (itemsToDisplay == null)
                {
                    itemsToDisplay = _selectedItems.ToArray();
                }

                // 去重处理
                var normalizedItems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in itemsToDisplay)
                {
                    var normalizedPath = Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar);
                    if (!normalizedItems.ContainsKey(normalizedPath))
                    {
                        normalizedItems[normalizedPath] = item;
                    }
                }

                // 文件夹在前，按名称排序
                var sortedItems = normalizedItems.Values
                    .OrderByDescending(p => Directory.Exists(p) ? 1 : 0)
                    .ThenBy(p => Path.GetFileName(p));

                foreach (var item in sortedItems)
                {
                    if (File.Exists(item))
                    {
                        var fileInfo = new FileInfo(item);
                        files.Add(new FileListItem
                        {
                            Type = FileType.File,
                            FileName = Path.GetFileName(item),
                            FilePath = Path.GetDirectoryName(item) ?? "",
                            FileSize = FormatFileSize(fileInfo.Length),
                            FullPath = item
                        });
                    }
                    else if (Directory.Exists(item))
                    {
                        var dirInfo = new DirectoryInfo(item);
                        var fileCount = Directory.GetFiles(item, "*.*", SearchOption.AllDirectories).Length;
                        var folderCount = Directory.GetDirectories(item, "*.*", SearchOption.AllDirectories).Length;

                        files.Add(new FileListItem
                        {
                            Type = FileType.Folder,
                            FileName = Path.GetFileName(item.TrimEnd(Path.DirectorySeparatorChar)),
                            FilePath = Path.GetDirectoryName(item) ?? "",
                            FileSize = $"文件夹 ({fileCount}个文件, {folderCount}个子文件夹)",
                            FullPath = item
                        });
                    }
                }

                // Assigning a fresh collection replaces the list; the hint, the buttons and the
                // drop zone are then refreshed from SelectedFiles.
                lstFiles.ItemsSource = files;
                UpdateUI();
                UpdateDropZoneVisibility();
            }
            catch (Exception ex)
            {
                ShowError($"加载文件列表失败: {ex.Message}");
            }
        }

        // 计算相对路径
        private string GetRelativePath(string fullPath, string basePath)
        {
            // Relies on Uri.MakeRelativeUri, which treats the base as a directory only when it
            // ends in a separator. D:\mods\pack\ against D:\mods\pack\tex\a.dds gives tex/a.dds;
            // without the separator, the result would start with pack/. Slashes are turned back
            // into the platform separator and percent escapes such as %20 are decoded.
            try
            {
                // 确保basePath以目录分隔符结尾（如果是文件夹）
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                Uri baseUri = new Uri(basePath);
                Uri fullUri = new Uri(fullPath);

                string relativePath = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString()
                    .Replace('/', Path.DirectorySeparatorChar));

                // 如果为空，说明是同一个文件
                if (string.IsNullOrEmpty(relativePath))
                {
                    // An empty relative result means both paths name the same location, so the
                    // bare file name is used.
                    return Path.GetFileName(fullPath);
                }

                return relativePath;
            }
            catch
            {
                // 如果出错，回退到简单方法
                if (fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Fallback for paths that cannot form a Uri: plain prefix stripping against
                    // the separator-terminated base, or else the file name alone.
                    string relativePath = fullPath.Substring(basePath.Length);
                    return string.IsNullOrEmpty(relativePath) ? Path.GetFileName(fullPath) : relativePath;
                }
                return Path.GetFileName(fullPath);
            }
        }

        // 格式化文件大小
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value is below 1024 or the unit reaches TB, and prints up
            // to two decimals: 1536 gives 1.5 KB, 1048576 gives 1 MB and 500 gives 500 B.
            if (bytes == 0)
                return "0 B";

            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double convertedBytes = bytes;

            while (convertedBytes >= 1024 && i < suffix.Length - 1)
            {
                convertedBytes /= 1024;
                i++;
            }

            return $"{convertedBytes:0.##} {suffix[i]}";
        }

        /// <summary>
        /// Sums only the files that still exist when called, so deleted files count as zero.
        /// </summary>
        private string CalculateTotalSize()
        {
            long totalSize = 0;
            foreach (var file in SelectedFiles)
            {
                if (System.IO.File.Exists(file))
                {
                    totalSize += new FileInfo(file).Length;
                }
            }
            return FormatFileSize(totalSize);
        }

        #endregion

        #region 按钮事件
        /// <summary>
        /// Creation starts only after validation passes. StartCreationProcess then runs
        /// asynchronously, and this handler returns at its first await.
        /// </summary>
        private void BtnCreate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!ValidateInputs())
                return;

            StartCreationProcess();
        }

        /// <summary>
        /// Checks, in order, the name, the collected files and the login, stopping at the first
        /// failure with a warning. An empty name also moves focus to the name box.
        /// </summary>
        private bool ValidateInputs()
        {
            if (string.IsNullOrEmpty(PVKName))
            {
                ShowWarning("请输入PVK名称");
                txtName.Focus();
                return false;
            }

            if (SelectedFiles.Count == 0)
            {
                ShowWarning("请拖放文件或文件夹到右侧区域");
                return false;
            }

            // 检查是否已登录
            var pvkControl = PVKKeyControl.Instance;
            if (pvkControl == null || !pvkControl.IsLoggedIn())
            {
                ShowWarning("请先登录账号才能创建PVK文件");
                return false;
            }

            return true;
        }

        private void BtnClearSelection_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_selectedItems.Count == 0)
            {
                ShowInfo("当前没有选择任何项目");
                return;
            }

            // After confirmation, ClearSelection(false) drops the selected items and files but
            // keeps the name, version and description.
            if (System.Windows.MessageBox.Show(
                $"确定要清空所有已选择的 {_selectedItems.Count} 个项目吗？\n加密信息将保留。",
                "确认清空",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                // 清空选择但保留加密信息
                ClearSelection(false);  // 传入false表示保留加密信息
            }
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // During creation, closing needs a confirmation first; when idle, the window closes
            // directly.
            if (_isCreating)
            {
                if (System.Windows.MessageBox.Show("正在创建PVK文件，确定要取消吗？", "确认取消",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
        }
        #endregion

        #region 核心逻辑
        /// <summary>
        /// Declared async void so it can serve as a click target. An exception escaping it would go
        /// to the dispatcher rather than to a caller, so all exceptions are caught here. The
        /// finally block resets the creating state on every exit, including the early returns.
        /// </summary>
        private async void StartCreationProcess()
        {
            try
            {
                // 1. 基本验证
                if (!ValidateInputs())
                    return;

                // 2. 检查登录状态
                var pvkControl = PVKKeyControl.Instance;
                if (pvkControl == null || !pvkControl.IsLoggedIn())
                {
                    ShowWarning("请先登录账号才能创建PVK文件");
                    return;
                }

                // 3. 如果是单个文件夹，确保INI文件已保存
                if (_selectedItems.Count == 1 && Directory.Exists(_selectedItems[0]))
                {
                    // The INI is written before files are collected again, so a new or updated INI
                    // is part of the package. Without the recollect, a newly created INI would be
                    // missing from SelectedFiles.
                    SaveBasicInfoToIni();
                    // 重新收集文件，使新写入的INI也被打包
                    RecollectAllFilesWithCommonRoot();
                }

                // 4. 设置创建中状态
                SetCreatingState(true);
                // From here the window is locked: inputs and drops stay disabled until the finally
                // block.
                UpdateProgress(CreationProgress.Initializing, "准备文件条目...");

                // 5. 准备文件条目
                var fileEntries = await PrepareFileEntries();

                // 6. 获取自动保存路径
                string saveFolderPath = GetAutoSaveFolderPath();
                if (string.IsNullOrEmpty(saveFolderPath))
                {
                    ShowError("无法确定保存路径");
                    SetCreatingState(false);
                    return;
                }

                // 7. 获取密钥
                string modName = DetermineModName();
                // Keys are looked up by the mod name derived from the first selected item and by
                // the typed PVK name. A null result, meaning no session or account, is replaced by
                // the same fixed pair the lookup itself falls back to.
                var keys = GetKeysFromPvKeyFile(modName, PVKName);
                if (keys == null)
                {
                    ShowWarning("无法获取密钥，使用默认值");
                    keys = new PvkKeyPair { LKey = "123456", CKey = "", EnableEncryption = false };
                }

                // 8. 创建PVK文件
                bool success = await CreatePvkFile(saveFolderPath, PVKName, fileEntries, keys);

                // The output is the save folder plus the PVK name with .pvk. On success the
                // selection is cleared but the typed info is kept, ready for another package.
                if (success)
                {
                    // 创建成功后显示保存路径
                    string savePath = System.IO.Path.Combine(saveFolderPath, PVKName + ".pvk");
                    ShowSuccess($"PVK文件创建成功！\n已保存到：{savePath}");
                    ClearSelection(false);  // 传入false保留加密信息;
                }
            }
            catch (Exception ex)
            {
                ShowError($"创建过程出错：{ex.Message}");
            }
            finally
            {
                SetCreatingState(false);
            }
        }

        /// <summary>
        /// A file selection saves next to the file; a folder selection saves beside the folder, in
        /// its parent, so D:\mods\pack leads to D:\mods. Only the first selected item is
        /// considered. A drive root has no parent, so it gives null after an error dialog.
        /// </summary>
        private string GetAutoSaveFolderPath()
        {
            if (_selectedItems.Count == 0)
                return null;

            var firstItem = _selectedItems[0];
            string folderPath = null;

            if (System.IO.File.Exists(firstItem))
            {
                // 单个文件 → 文件所在目录
                folderPath = System.IO.Path.GetDirectoryName(firstItem);
            }
            else if (System.IO.Directory.Exists(firstItem))
            {
                // 文件夹 → 文件夹的父目录
                var parent = Directory.GetParent(firstItem);
                folderPath = parent?.FullName;
            }

            if (string.IsNullOrEmpty(folderPath))
            {
                ShowError("无法确定保存目录");
                return null;
            }

            return folderPath;
        }

        /// <summary>
        /// Runs on a pool thread and reads each collected file fully into memory. Paths are made
        /// relative to a base directory. For one folder the base is the folder itself; for several
        /// items it is their common parent. A single file has no base and is stored by name alone.
        /// Entries with the same relative directory and name are kept once, first one wins, so
        /// items without a common parent keep only the first file of each name.
        /// </summary>
        private async Task<List<PvkFileEntry>> PrepareFileEntries()
        {
            return await Task.Run(() =>
            {
                var entries = new List<PvkFileEntry>();
                var addedFilePaths = new Dictionary<string, PvkFileEntry>(StringComparer.OrdinalIgnoreCase);

                // 计算基础目录（单个文件夹为其本身，多个项目为公共父目录）
                string baseDirectory = "";
                // Same base rules as CreatePvkFile, but without a trailing separator and with no
                // fallback when there is no common parent.
                if (_selectedItems.Count == 1 && Directory.Exists(_selectedItems[0]))
                {
                    baseDirectory = _selectedItems[0];
                }
                else if (_selectedItems.Count > 1)
                {
                    baseDirectory = FindCommonParentDirectory(_selectedItems) ?? "";
                }

                foreach (string filePath in SelectedFiles)
                {
                    if (System.IO.File.Exists(filePath))
                    {
                        var fileInfo = new FileInfo(filePath);

                        // 计算相对于基础目录的路径
                        string relativePath = string.IsNullOrEmpty(baseDirectory)
                            ? System.IO.Path.GetFileName(filePath)
                            : GetRelativePath(filePath, baseDirectory);

                        // 标准化路径：使用正斜杠作为PVK格式，分离目录和文件名
                        string normalizedPath = relativePath.Replace('\\', '/');

                        // 分离目录和文件名
                        string directoryPath = Path.GetDirectoryName(normalizedPath) ?? "";
                        // With base D:\mods\pack, D:\mods\pack\tex\a.dds becomes tex/a.dds, giving
                        // file name a.dds and the directory part before it as FilePath.
                        string fileName = Path.GetFileName(normalizedPath);

                        // 使用完整路径作为去重键（避免不同目录下同名文件被去重）
                        string uniqueKey = $"{directoryPath}/{fileName}";

                        // 去重：相同的相对路径已经添加过则跳过
                        if (addedFilePaths.ContainsKey(uniqueKey))
                        {
                            continue;
                        }

                        // 记录大小和数据，偏移量和CRC32稍后计算
                        var entry = new PvkFileEntry
                        {
                            FileName = fileName,  // 只保存文件名
                            FilePath = directoryPath,
                            FileSize = (uint)fileInfo.Length,
                            CompressedSize = 0, // PVK文件未压缩
                            Offset = 0,   // 稍后计算
                            Flags = 0,       // 通常为0
                            Crc32 = 0, // 稍后计算
                            Timestamp = (ulong)fileInfo.LastWriteTime.ToFileTimeUtc(),
                            Data = System.IO.File.ReadAllBytes(filePath)
                        };

                        // Offset and Crc32 stay zero here, and the full file bytes travel in Data.
                        // Timestamp is the last write time as a UTC Windows file time.
                        addedFilePaths[uniqueKey] = entry;
                        entries.Add(entry);
                    }
                }

                return entries;
            });
        }

        /// <summary>
        /// 找到所有文件的公共根目录
        /// </summary>
        private string FindCommonRootForAllFiles()
        {
            // Finds a shared directory for the collected files by trimming the first file's
            // directory until every other file's directory starts with it. A single file gives its
            // own directory; no common ancestor gives an empty string.
            if (SelectedFiles.Count == 0)
                return "";

            if (SelectedFiles.Count == 1)
            {
                var file = SelectedFiles[0];
                return System.IO.Path.GetDirectoryName(file) ?? "";
            }

            // 多个文件时，找到最长的公共目录
            var firstParents = new List<string>();
            foreach (var file in SelectedFiles)
            {
                var parent = System.IO.Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(parent))
                    firstParents.Add(parent);
            }

            if (firstParents.Count == 0)
                return "";

            var common = firstParents[0];
            for (int i = 1; i < firstParents.Count; i++)
            {
                while (!firstParents[i].StartsWith(common, StringComparison.OrdinalIgnoreCase))
                {
                    common = System.IO.Path.GetDirectoryName(common);
                    if (string.IsNullOrEmpty(common))
                        return "";
                }
            }

            return common;
        }

        /// <summary>
        /// 验证PVK路径是否正确（用于调试）
        /// </summary>
        private bool ValidatePvkPaths(List<PvkFileEntry> entries)
        {
            // Flags an entry when its first path segment equals the name of a selected folder, or
            // of a selected file's directory, and more segments follow. Returns true only when no
            // entry is flagged.
            var debugInfo = new System.Text.StringBuilder();
            debugInfo.AppendLine("=== PVK路径验证 ===");

            bool hasErrors = false;

            foreach (var entry in entries)
            {
                string fullPath = string.IsNullOrEmpty(entry.FilePath)
                    ? entry.FileName
                    : $"{entry.FilePath}/{entry.FileName}";

                debugInfo.AppendLine($"路径: {fullPath}");

                string[] parts = fullPath.Split('/');
                if (parts.Length > 0)
                {
                    // 检查第一个部分是否匹配任何选中的顶层文件夹名
                    bool isTopLevelFolder = _selectedItems.Any(item =>
                    {
                        string folderName = "";
                        if (Directory.Exists(item))
                            folderName = Path.GetFileName(item.TrimEnd(Path.DirectorySeparatorChar));
                        else if (File.Exists(item))
                            folderName = Path.GetFileName(Path.GetDirectoryName(item));

                        return !string.IsNullOrEmpty(folderName) &&
                               parts[0].Equals(folderName, StringComparison.OrdinalIgnoreCase);
                    });

                    if (isTopLevelFolder && parts.Length > 1)
                    {
                        debugInfo.AppendLine($"  ⚠️  错误：包含顶层文件夹 '{parts[0]}'，应该被移除！");
                        hasErrors = true;
                    }
                }
            }

            debugInfo.AppendLine(hasErrors ? "❌ 验证失败：路径包含多余的顶层文件夹" : "✅ 验证通过");

            return !hasErrors;
        }

        /// <summary>
        /// Returns the first selected folder, or selected file's directory, that is a prefix of
        /// filePath, checked in selection order. Otherwise it returns the file's own directory, or
        /// an empty string when there is none.
        /// </summary>
        private string GetRootDirectoryForFile(string filePath)
        {
            foreach (var selectedItem in _selectedItems)
            {
                if (Directory.Exists(selectedItem) && filePath.StartsWith(selectedItem, StringComparison.OrdinalIgnoreCase))
                {
                    return selectedItem;
                }
                else if (System.IO.File.Exists(selectedItem))
                {
                    var dir = Path.GetDirectoryName(selectedItem);
                    if (!string.IsNullOrEmpty(dir) && filePath.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                    {
                        return dir;
                    }
                }
            }

            // 如果找不到特定的根目录，则使用文件自身的目录
            return Path.GetDirectoryName(filePath) ?? "";
        }

        /// <summary>
        /// Asks for a save location with a WinForms dialog, proposing the PVK name with .pvk added
        /// unless already present. Cancel returns null, and the dialog is disposed either way.
        /// </summary>
        private string GetSavePath()
        {
            using (var saveDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveDialog.Title = "保存PVK文件";
                saveDialog.Filter = "PVK文件 (*.pvk)|*.pvk|所有文件 (*.*)|*.*";
                saveDialog.FileName = PVKName.EndsWith(".pvk", StringComparison.OrdinalIgnoreCase) ? PVKName : PVKName + ".pvk";
                saveDialog.DefaultExt = ".pvk";

                if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return saveDialog.FileName;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs creation off the UI thread and turns any exception into an error dialog and false.
        /// It copies the key pair into a PvkConfig and computes a separator-terminated base
        /// directory. That base is a single file's directory, a single folder itself, or the common
        /// parent of several items, falling back to the first item's location. isSingleFile holds
        /// only when exactly one file was collected.
        /// </summary>
        private async Task<bool> CreatePvkFile(string folderPath, string pvkName, List<PvkFileEntry> fileEntries, PvkKeyPair keys)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    string fullPath = Path.Combine(folderPath, pvkName + ".pvk");

                    var config = new PvkConfig
                    {
                        Lkey = keys.LKey,
                        Ckey = keys.CKey,
                        EnableEncryption = keys.EnableEncryption
                    };

                    // 判断是否为单个文件创建
                    bool isSingleFile = SelectedFiles.Count == 1 && File.Exists(SelectedFiles[0]);

                    string baseDirectory = "";
                    if (_selectedItems.Count == 1)
                    {
                        // 只选择了一个文件或文件夹
                        var item = _selectedItems[0];
                        if (System.IO.File.Exists(item))
                        {
                            baseDirectory = System.IO.Path.GetDirectoryName(item);
                        }
                        else if (System.IO.Directory.Exists(item))
                        {
                            baseDirectory = item;
                        }
                    }
                    else if (_selectedItems.Count > 1)
                    {
                        // 找出所有选中项的公共父目录
                        var commonParent = FindCommonParentDirectory(_selectedItems);
                        if (!string.IsNullOrEmpty(commonParent))
                        {
                            baseDirectory = commonParent;
                        }
                        else
                        {
                            // 如果找不到公共父目录，使用第一个项目的目录
                            var firstItem = _selectedItems[0];
                            if (System.IO.File.Exists(firstItem))
                            {
                                baseDirectory = System.IO.Path.GetDirectoryName(firstItem);
                            }
                            else if (System.IO.Directory.Exists(firstItem))
                            {
                                baseDirectory = firstItem;
                            }
                        }
                    }

                    // 确保baseDirectory不为空，并且以目录分隔符结尾
                    if (!string.IsNullOrEmpty(baseDirectory))
                    {
                        // The separator is appended only when missing, so D:\mods and D:\mods\
                        // both become D:\mods\.
                        if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            baseDirectory += Path.DirectorySeparatorChar;
                        }
                    }

                    bool result = await CreatePvkFileWithProgress(fullPath, fileEntries, config, baseDirectory, isSingleFile);

                    // On success the run is appended to the log file and the bar is set to
                    // complete. LogCreationInfo reads the text boxes through the dispatcher
                    // because this code runs on a pool thread.
                    if (result)
                    {
                        // 记录创建信息
                        LogCreationInfo(fullPath, fileEntries.Count, baseDirectory);
                        Dispatcher.Invoke(() => UpdateProgress(CreationProgress.Completed, "PVK文件创建完成！"));
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Dialogs must be shown on the UI thread, hence the dispatcher.
                    Dispatcher.Invoke(() => ShowError($"创建PVK文件失败：{ex.Message}"));
                    return false;
                }
            });
        }

        /// <summary>
        /// Runs PvkCreator.CreatePvkFile on a pool thread while a parallel task steps the bar
        /// through fixed percentages on a timer, independent of the creator's real progress. The
        /// delays are 300 ms below 40%, 200 ms below 70% and 100 ms after, so the full sequence
        /// lasts about 3.5 s. When the creator finishes, the token cancels any remaining steps.
        /// </summary>
        private async Task<bool> CreatePvkFileWithProgress(string savePath, List<PvkFileEntry> fileEntries,
                                                   PvkConfig config, string baseDirectory, bool isSingleFile)
        {
            // 所有进度点列表
            var progressUpdates = new List<(int percentage, string status)>
    {
        // 初始阶段 (0%-35%)
        (0, "开始创建PVK文件..."),
        (5, "验证输出路径..."),
        (10, "准备文件结构..."),
        (15, "处理文件路径信息..."),
        (20, "生成安全密钥..."),
        (25, "写入文件头信息..."),
        (30, "写入文件条目..."),
        (35, "开始写入文件数据..."),

        // 文件处理阶段 (40%-80%)
        (40, "处理文件数据..."),
        (50, "继续处理文件数据..."),
        (60, "计算文件CRC32校验..."),
        (70, "更新文件条目偏移量..."),
        (80, "计算文件头CRC32..."),

        // 完成阶段 (90%-100%)
        (90, "完成最后的写入操作..."),
        (95, "验证文件完整性..."),
        (100, "PVK文件创建完成！")
    };

            // 创建一个取消标记
            var cts = new System.Threading.CancellationTokenSource();

            // 启动进度更新任务
            var progressTask = Task.Run(async () =>
            {
                // Each percentage is cast to CreationProgress; C# allows casting any int to an
                // enum, so the intermediate steps need no named members.
                foreach (var (percentage, status) in progressUpdates)
                {
                    Dispatcher.Invoke(() => UpdateProgress((CreationProgress)percentage, status));
                    await Task.Delay(percentage < 40 ? 300 : (percentage < 70 ? 200 : 100),
                                    cts.Token);
                }
            });

            try
            {
                // 创建实际的PVK文件
                var pvkCreator = new PvkCreator();
                bool createResult = await Task.Run(() =>
                {
                    return pvkCreator.CreatePvkFile(savePath, fileEntries, config, baseDirectory, isSingleFile);
                });

                // 取消进度更新线程
                cts.Cancel();
                // Task.Delay throws TaskCanceledException when the token fires mid-wait. Awaiting
                // the task and swallowing that exception ensures no stale progress update lands
                // after this point.
                try { await progressTask; } catch (TaskCanceledException) { }

                // 显示完成进度
                if (createResult)
                {
                    // Completed is set here so the bar ends at its final state even when the
                    // creator finished before the timed sequence.
                    Dispatcher.Invoke(() => UpdateProgress(CreationProgress.Completed, "PVK文件创建完成！"));
                }

                return createResult;
            }
            catch (Exception ex)
            {
                // 发生异常时确保取消进度更新
                cts.Cancel();
                // The bar goes back to the Initializing position with a failure status. The
                // exception is rethrown, so the catch in CreatePvkFile returns false.
                Dispatcher.Invoke(() =>
                {
                    ShowError($"创建过程中出错：{ex.Message}");
                    UpdateProgress(CreationProgress.Initializing, "创建失败");
                });
                throw; // 重新抛出异常，让外层处理
            }
        }

        /// <summary>
        /// Reduces the items to directories: folders as they are, files to their parent, with
        /// duplicates removed. It then trims the first directory until every other one lies under
        /// it. Both sides get a trailing separator, so D:\mods\pack does not count as inside
        /// D:\mods\pa. For D:\a\b\x.txt and D:\a\c, the candidate D:\a\b fails and is trimmed to
        /// D:\a, which is the result. Paths on different drives trim past the root and give null.
        /// </summary>
        private string FindCommonParentDirectory(List<string> paths)
        {
            if (paths == null || paths.Count == 0) return null;

            // 如果只有一个路径
            if (paths.Count == 1)
            {
                // A single item gives the folder itself or the file's directory, or null when it
                // no longer exists.
                var path = paths[0];
                if (Directory.Exists(path))
                    return path;
                else if (System.IO.File.Exists(path))
                    return Path.GetDirectoryName(path);
                return null;
            }

            // 收集所有目录
            var dirs = new List<string>();
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    dirs.Add(path);
                }
                else if (System.IO.File.Exists(path))
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !dirs.Contains(dir))
                        dirs.Add(dir);
                }
            }

            if (dirs.Count == 0) return null;

            // 找出最长的公共父目录
            string common = dirs[0];
            for (int i = 1; i < dirs.Count; i++)
            {
                while (!(dirs[i].TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(
                           common.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    common = Path.GetDirectoryName(common);
                    if (string.IsNullOrEmpty(common))
                        return null;
                }
            }

            return common;
        }

        /// <summary>
        /// Appends a plain-text record to logs\pvk_create.log under the application directory,
        /// creating the folder when needed. Every failure is swallowed, so logging cannot change
        /// the creation result. PVKName and Version are read through the dispatcher because the
        /// caller runs on a pool thread.
        /// </summary>
        private void LogCreationInfo(string savePath, int fileCount, string baseDirectory)
        {
            try
            {
                string logInfo = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] PVK创建成功\n" +
                                $"保存路径: {savePath}\n" +
                                $"文件数量: {fileCount}\n" +
                                $"基础目录: {baseDirectory ?? "无"}\n" +
                                $"PVK名称: {Dispatcher.Invoke(() => PVKName)}\n" +
                                $"版本: {Dispatcher.Invoke(() => Version)}\n" +
                                $"------------------------\n";

                // 保存到日志文件
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "pvk_create.log");
                if (!Directory.Exists(Path.GetDirectoryName(logPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                }

                File.AppendAllText(logPath, logInfo, Encoding.UTF8);
            }
            catch
            {
                // 忽略日志错误
            }
        }

        /// <summary>
        /// Derives the mod name from the first selected item. Paths under the application's base
        /// folder give base, and paths under its mods folder give the first segment after it.
        /// Otherwise the result is the folder's own name or a file's directory name, or unknown
        /// when nothing applies. For example, with the application in C:\App\, C:\App\mods\foo\bar
        /// gives foo.
        /// </summary>
        private string DetermineModName()
        {
            if (_selectedItems.Count == 0)
                return "unknown";

            var firstItem = _selectedItems[0];
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // 检查是否在base目录下
            string basePath = Path.Combine(baseDirectory, "base");
            if (firstItem.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return "base";
            }

            // 检查是否在mods目录下
            string modsPath = Path.Combine(baseDirectory, "mods");
            if (firstItem.StartsWith(modsPath, StringComparison.OrdinalIgnoreCase))
            {
                var relativePath = firstItem.Substring(modsPath.Length).TrimStart('\\', '/');
                var parts = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0)
                {
                    return parts[0];
                }
            }

            // 尝试获取文件夹名或文件名
            if (Directory.Exists(firstItem))
            {
                return Path.GetFileName(firstItem.TrimEnd(Path.DirectorySeparatorChar));
            }
            else if (System.IO.File.Exists(firstItem))
            {
                var dir = Path.GetDirectoryName(firstItem);
                if (!string.IsNullOrEmpty(dir))
                    return Path.GetFileName(dir);
            }

            return "unknown";
        }

        /// <summary>
        /// Empties the selection, the collected files and the list view. Name, version and
        /// description are reset only when clearAll is true, so both callers here keep them.
        /// UpdateUI and the drop-zone refresh then disable the clear button and show the drop hint.
        /// </summary>
        private void ClearSelection(bool clearAll = false)
        {
            _selectedItems.Clear();
            SelectedFiles.Clear();
            lstFiles.ItemsSource = null;

            // 只有在明确要求时才清空输入框
            if (clearAll)
            {
                // 清空PVK名称、版本和描述
                txtName.Text = "";
                txtVersion.Text = "1.0";
                txtDescription.Text = "";
            }
            // 否则保留名称和其他信息

            SourcePath = null;

            UpdateUI();
            UpdateDropZoneVisibility();
        }

        /// <summary>
        /// _isCreating is set first because UpdateUI, at the end, recomputes the create button from
        /// it. The clear button is enabled only when idle with files collected. Entering the state
        /// shows a determinate 0 to 100 bar at 0; leaving hides it and resets it to 0.
        /// </summary>
        private void SetCreatingState(bool isCreating)
        {
            _isCreating = isCreating;

            // 禁用/启用控件
            txtName.IsEnabled = !isCreating;
            txtVersion.IsEnabled = !isCreating;
            txtDescription.IsEnabled = !isCreating;
            btnClearSelection.IsEnabled = !isCreating && SelectedFiles.Count > 0;
            btnCancel.IsEnabled = !isCreating;

            // 显示/隐藏进度条
            if (isCreating)
            {
                progressBar.Visibility = Visibility.Visible;
                progressBar.IsIndeterminate = false; // 设置为false，手动控制进度
                progressBar.Value = 0;
                progressBar.Maximum = 100;
                btnCreate.Content = "⏳ 正在创建...";
            }
            else
            {
                progressBar.Visibility = Visibility.Collapsed;
                progressBar.Value = 0;
                btnCreate.Content = "✅ 创建";
            }

            // 更新UI状态
            UpdateUI();
        }
        #endregion

        #region 其他事件
        private void lstFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The name is required for creation, so each edit re-evaluates the create button.
        /// </summary>
        private void txtName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateCreateButtonState();
        }

        /// <summary>
        /// Closing during creation needs an explicit Yes; any other answer cancels the close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // 检查是否正在创建
            if (_isCreating)
            {
                if (System.Windows.MessageBox.Show("正在创建PVK文件，确定要关闭窗口吗？", "确认关闭",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
        }
        #endregion

        #region 消息显示
        /// <summary>
        /// The three dialog helpers are modal and block until dismissed. They must run on the UI
        /// thread, which is why background code wraps them in Dispatcher.Invoke.
        /// </summary>
        private void ShowSuccess(string message)
        {
            System.Windows.MessageBox.Show(message, "创建成功",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void ShowWarning(string message)
        {
            System.Windows.MessageBox.Show(message, "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        private void ShowError(string message)
        {
            System.Windows.MessageBox.Show(message, "错误",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        #endregion
    }
}
