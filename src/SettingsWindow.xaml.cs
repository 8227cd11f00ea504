/*
 * Loads the game and mod-manager settings into this window's ComboBoxes from three places and
 * writes them all back when the window closes. The places are config.ini (space-separated "Key
 * Value" lines), FileRedi.ini (INI sections with "key=value") and values under HKEY_CURRENT_USER.
 * The constructor fills the resolution list first and then reads config.ini at once. The Loaded
 * event reads FileRedi.ini and hooks wheel handlers, and a dispatcher job queued at Loaded
 * priority then restores the registry-backed choices. Items are matched by their Tag text, except
 * resolutions, which are matched by their Content. The window also supports mouse dragging and
 * cycles ComboBox selections with the mouse wheel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;

namespace ModManagerGUI
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// Full path of FileRedi.ini, fixed in the constructor from the working directory at that
        /// moment. LoadConfig reads this path and SaveFileRediConfig overwrites it.
        /// </summary>
        private string configFilePath;
        /// <summary>
        /// Starts as "base" and, within this class, changes only when HandleSettingsSection reads a
        /// SelectedMod line. SaveFileRediConfig writes it back as "SelectedMod=...".
        /// </summary>
        private string currentSelectedMod;
        /// <summary>
        /// Holds the FullScreen value read from config.ini, or "0" if the key was absent. No
        /// control edits it, so SaveConfigIni writes it back unchanged.
        /// </summary>
        private string loadedFullScreen = "0";
        /// <summary>
        /// Cursor position relative to the window when the drag press happened. It is null whenever
        /// no drag is in progress.
        /// </summary>
        private Point? dragStartPoint;
        /// <summary>
        /// True from a press on a draggable area until the left button is released. It gates
        /// Window_MouseMove.
        /// </summary>
        private bool isDragging;
        /// <summary>
        /// Set in the constructor by reflection from the primary screen. Only the catch there
        /// assigns the 1920 x 1080 fallback; if the type lookup returns null, the field keeps its
        /// default value.
        /// </summary>
        private System.Drawing.Rectangle screenBounds;

        #region 私有方法和事件处理程序

        /// <summary>
        /// 保存RAM设置 - 直接保存MB设定值
        /// </summary>
        private void SaveRAMSetting()
        {
            // Any exception inside is swallowed, so a failed save leaves the registry as it was
            // without telling the user.
            try
            {
                // RAM设置的特殊处理：直接保存MB值，不需要转换
                int ramValue = 0; // 默认值为0

                // If RAMSettings is null or has no selection, ramValue stays 0 and 0 is still
                // written to the registry.
                var selectedRamItem = RAMSettings?.SelectedItem as ComboBoxItem;
                if (selectedRamItem != null && selectedRamItem.Tag != null)
                {
                    // The Tag must parse as an integer. A Tag of "256" gives 256, while a Tag of
                    // "abc" falls to the else branch.
                    if (int.TryParse(selectedRamItem.Tag.ToString(), out int selectedRam))
                    {
                        // 根据选择的值设置适当的RAM
                        switch (selectedRam)
                        {
                            // Only 0, 256 and 512 are kept as they are. Any other parsed number,
                            // for example 1024, is stored as 0 by the default branch.
                            case 0:    // 无限
                            case 256:  // 256MB
                            case 512:  // 512MB
                                ramValue = selectedRam; // 直接保存MB值
                                break;
                            default:
                                ramValue = 0; // 默认无限
                                break;
                        }
                    }
                    else
                    {
                        // A Tag that cannot be parsed is stored as 0, the same as the "no limit"
                        // choice.
                        ramValue = 0; // 解析失败时的默认值
                    }
                }

                // 直接保存到注册表（使用MB值）
                SaveRAMSettingToRegistry(ramValue);

            }
            catch (Exception)
            {
                // 静默失败，不弹窗
            }
        }

        /// <summary>
        /// 直接保存RAM设置到注册表 - 保存MB大小
        /// </summary>
        private void SaveRAMSettingToRegistry(int ramValue)
        {
            // Failures here are only written to the debug output, so closing the window is never
            // blocked by a registry error.
            try
            {
                // 使用标准的注册表保存方法
                using (var baseKey = Microsoft.Win32.Registry.CurrentUser)
                {
                    // CreateSubKey opens the key or creates the whole path if it is missing. The
                    // DWORD MaxMemoryMB written here is what LoadRAMSetting reads back.
                    using (var subKey = baseKey.CreateSubKey(@"SOFTWARE\MeteorModManager\Memory"))
                    {
                        if (subKey != null)
                        {
                            // 直接保存数值到注册表（MB值）
                            subKey.SetValue("MaxMemoryMB", ramValue, Microsoft.Win32.RegistryValueKind.DWord);

                        }
                        else
                        {
                            // CreateSubKey returning null is only logged; nothing is written in
                            // that case.
                            Debug.WriteLine("无法打开或创建注册表子键 SOFTWARE\\MeteorModManager\\Memory");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The message and stack trace go only to the debug output.
                Debug.WriteLine($"保存RAM设置到注册表失败: {ex.Message}");
                Debug.WriteLine($"堆栈跟踪: {ex.StackTrace}");
            }
        }
        #region 右键点击关闭处理
        /// <summary>
        /// 保存右键点击关闭设置（支持任何标签值）
        /// </summary>
        private void SaveRightClickCloseSetting()
        {
            // A non-numeric Tag makes int.Parse throw. The catch logs it and the helper is not
            // called, so the stored setting stays unchanged.
            try
            {
                // Used when nothing is selected or the selected item has no Tag, so a missing
                // choice saves as enabled.
                string settingValue = "1"; // 默认启用

                var selectedItem = cmbRightClickClose?.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    settingValue = selectedItem.Tag?.ToString() ?? "1";
                }

                // 直接保存数值到注册表（0=禁用，1=启用）
                int numericValue = int.Parse(settingValue);
                // Persistence is handed to RightClickCloseHelper, which LoadRightClickCloseSetting
                // also queries through IsRightClickCloseEnabled.
                RightClickCloseHelper.SaveSetting(numericValue);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"保存右键关闭设置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载右键关闭设置（直接存储0或1）
        /// </summary>
        private void LoadRightClickCloseSetting()
        {
            try
            {
                // The control may not exist when this runs; in that case the setting is simply not
                // shown.
                if (cmbRightClickClose == null) return;

                // 从Helper读取当前状态，转换为字符串格式
                string currentValue = RightClickCloseHelper.IsRightClickCloseEnabled() ? "1" : "0";

                // 查找并设置对应的ComboBoxItem
                foreach (ComboBoxItem item in cmbRightClickClose.Items)
                {
                    // The helper's boolean is turned into "1" or "0" and compared with each item's
                    // Tag. If no item carries that Tag, the current selection stays as it is.
                    if (item.Tag?.ToString() == currentValue)
                    {
                        item.IsSelected = true;
                        Debug.WriteLine($"[右键关闭] 成功加载设置: {item.Content} (值: {currentValue})");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[右键关闭] 加载设置失败: {ex.Message}");
            }
        }
        #endregion
        public SettingsWindow()
        {
            // Must run first, because every later step in the constructor touches controls created
            // by the XAML.
            InitializeComponent();
            // Resolved against the current working directory rather than the executable's folder,
            // so launching from another folder changes which file is used.
            configFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "FileRedi.ini");
            currentSelectedMod = "base"; // 默认值

            // 在构造函数中确保初始化完成后设置
            RightClickCloseHelper.EnableRightClickClose(this);

            // 添加窗口拖动事件
            this.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            // Release ends the drag and frees the mouse capture taken on press.
            this.MouseLeftButtonUp += Window_MouseLeftButtonUp;
            // Moves the window while a drag is active; see Window_MouseMove.
            this.MouseMove += Window_MouseMove;

            // 添加鼠标滚轮事件
            this.PreviewMouseWheel += Window_PreviewMouseWheel;

            // 初始化屏幕边界（兼容不同.NET版本）
            try
            {
                // The Forms type is looked up by assembly-qualified name. Type.GetType returns
                // null when it cannot be resolved, so the block is skipped rather than failing.
                Type screenType = Type.GetType("System.Windows.Forms.Screen, System.Windows.Forms");
                if (screenType != null)
                {
                    var primaryScreen = screenType.GetProperty("PrimaryScreen")?.GetValue(null);
                    var boundsProperty = primaryScreen?.GetType().GetProperty("Bounds");
                    // The "as Rectangle?" cast yields null if Bounds is missing or of another
                    // type, and the HasValue check then leaves the field unassigned.
                    var bounds = boundsProperty?.GetValue(primaryScreen) as System.Drawing.Rectangle?;
                    if (bounds.HasValue)
                    {
                        screenBounds = bounds.Value;
                    }
                }
            }
            catch
            {
                // 默认值
                screenBounds = new System.Drawing.Rectangle(0, 0, 1920, 1080);
            }

            // 加载系统分辨率
            LoadSystemResolutions();

            // 确保在窗口加载后再加载配置
            // 加载音效和分辨率设置
            this.Loaded += SettingsWindow_Loaded;
            // Runs synchronously in the constructor, after LoadSystemResolutions. That order
            // matters because ApplyConfigIniToUI looks for the saved resolution among the items
            // that LoadSystemResolutions has just added.
            LoadConfigIni();
            // 使用异步加载确保LoadCloseAfterLaunchSetting在LoadConfigIni之后执行
            this.Loaded += (s, e) =>
            {
                // Queued with BeginInvoke at Loaded priority, so it runs after the Loaded handlers
                // have finished, including SettingsWindow_Loaded, which is attached before this
                // one. The registry-backed choices are therefore applied last.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadCloseAfterLaunchSetting();
                    LoadStartupTabSetting();
                    LoadCallExeSetting();
                    LoadRightClickCloseSetting();
                    LoadRAMSetting();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            };
        }

        /// <summary>
        /// 加载RAM设置（用于启动时恢复）
        /// </summary>
        private void LoadRAMSetting()
        {
            // All failures, including a null RAMSettings, end in the catch and only log. The
            // ComboBox then keeps its XAML default.
            try
            {
                using (var baseKey = Microsoft.Win32.Registry.CurrentUser)
                {
                    // OpenSubKey returns null when the key was never created. Nothing is selected
                    // in that case and nothing is logged.
                    using (var subKey = baseKey.OpenSubKey(@"SOFTWARE\MeteorModManager\Memory"))
                    {
                        if (subKey != null)
                        {
                            var savedValue = subKey.GetValue("MaxMemoryMB");
                            // The DWORD comes back boxed as an int. ToString and TryParse turn it
                            // back into a number, and a missing value goes to the else branch.
                            if (savedValue != null && int.TryParse(savedValue.ToString(), out int ramValue))
                            {
                                // 根据保存的MB值恢复UI显示
                                string ramValueString = ramValue.ToString();

                                // RAMSettings is not null-checked here, unlike in SaveRAMSetting.
                                // A null control throws, and the catch logs it.
                                foreach (ComboBoxItem item in RAMSettings.Items)
                                {
                                    // A stored 512 selects the item whose Tag is "512". A stored
                                    // value that no Tag matches leaves the current selection in
                                    // place.
                                    if (item.Tag?.ToString() == ramValueString)
                                    {
                                        RAMSettings.SelectedItem = item;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Debug.WriteLine("注册表中未找到RAM设置");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"加载RAM设置失败: {ex.Message}");
            }
        }
        /// <summary>
        /// Call游戏退出选项
        /// </summary>
        private void CallExe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Writes the registry value on every selection change as well as in OnClosing. The
            // choice is therefore stored even if the later save is skipped.
            SaveCallExeSetting();
        }
        /// <summary>
        /// 保存启动TAB设置（1=自定义地图列表，2=Mod列表，3=图像列表，4=选项列表）
        /// </summary>
        private void SaveStartupTabSetting()
        {
            // A non-numeric Tag makes int.Parse throw, and the catch drops the save silently.
            try
            {
                // Used when nothing is selected or the Tag is null, so the first startup tab is
                // stored.
                string settingValue = "1"; // 默认值

                var selectedItem = cmbStartupTab?.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    settingValue = selectedItem.Tag?.ToString() ?? "1";
                }

                // 确保注册表键存在
                string registryKey = @"Software\MeteorModManager";
                // Same key and value name that LoadStartupTabSetting reads.
                string valueName = "StartupTab";

                // 直接保存到注册表，确保键存在
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey))
                {
                    if (key != null)
                    {
                        // Stored as a DWORD so that the loader can use Convert.ToInt32 on it
                        // directly.
                        int numericValue = int.Parse(settingValue);
                        key.SetValue(valueName, numericValue, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败，不弹窗
            }
        }

        /// <summary>
        /// 加载启动TAB设置（1=自定义地图列表，2=Mod列表，3=图像列表，4=选项列表）
        /// </summary>
        private void LoadStartupTabSetting()
        {
            try
            {
                // Returns before touching the registry if the control is absent.
                if (cmbStartupTab == null) return;

                // 从注册表读取设置
                string registryKey = @"Software\MeteorModManager";
                string valueName = "StartupTab";

                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryKey))
                {
                    if (key != null)
                    {
                        // GetValue returns null when the value was never saved, which leaves the
                        // XAML default selected.
                        object regValue = key.GetValue(valueName);
                        if (regValue != null)
                        {
                            // Accepts the stored DWORD and would also accept a numeric string.
                            // Anything non-numeric throws, and the empty catch ignores it.
                            int numericValue = Convert.ToInt32(regValue);
                            string valueToSet = numericValue.ToString(); // 直接使用数值字符串

                            // 在ComboBox中查找对应的项
                            foreach (ComboBoxItem item in cmbStartupTab.Items)
                            {
                                // The stored number is compared as text with each Tag; for example
                                // 2 matches Tag "2".
                                if (item.Tag?.ToString() == valueToSet)
                                {
                                    item.IsSelected = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // 键不存在，使用默认值（1=自定义地图列表）
                    }
                }
            }
            catch (Exception)
            {
                // 加载失败时使用默认值
            }
        }

        /// <summary>
        /// 窗口拖动相关事件处理
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查点击的元素是否允许拖动
            if (e.OriginalSource is FrameworkElement element)
            {
                // 控件类型白名单
                if (IsDraggableArea(element))
                {
                    // A drag starts only when IsDraggableArea accepts the exact element under the
                    // cursor.
                    isDragging = true;
                    // Measured relative to the window. Because the window then moves with the
                    // cursor, this point stays valid as the anchor for every later move.
                    dragStartPoint = e.GetPosition(this);
                    // Capture keeps MouseMove and MouseLeftButtonUp coming to the window even when
                    // the cursor leaves it during a fast drag.
                    this.CaptureMouse();
                    // Marks the press as handled so that elements further along the route don't
                    // also react to the drag press.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends a drag begun in Window_MouseLeftButtonDown. Releases that were not part of a drag
        /// are left unhandled.
        /// </summary>
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                // Clearing both fields stops Window_MouseMove from moving the window again.
                isDragging = false;
                dragStartPoint = null;
                // Gives the mouse back to normal hit-testing once the drag is over.
                this.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the window by the distance the cursor has moved away from its press point inside
        /// the window.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // The LeftButton check stops moving if the button was released without a
            // MouseLeftButtonUp reaching the window.
            if (isDragging && dragStartPoint.HasValue && e.LeftButton == MouseButtonState.Pressed)
            {
                var currentPosition = e.GetPosition(this);
                // For example, pressing at (100,20) and moving to (110,25) gives an offset of
                // (10,5). After the window shifts by that amount, the cursor is again at about
                // (100,20) relative to it.
                var offset = currentPosition - dragStartPoint.Value;

                // 直接移动窗口（无屏幕边界限制）
                this.Left += offset.X;
                this.Top += offset.Y;

            }
        }

        /// <summary>
        /// 判断元素是否为可拖动区域（精确到标题栏内部）
        /// </summary>
        private bool IsDraggableArea(FrameworkElement element)
        {
            // 禁止拖动的控件类型（按钮、输入框等交互控件）
            if (element is Button || element is TextBox || element is ComboBox ||
                element is CheckBox || element is RadioButton || element is Slider ||
                element is ScrollViewer || element is ScrollBar)
            {
                // 向上遍历父元素，检查是否在标题栏内
                var parent = VisualTreeHelper.GetParent(element) as FrameworkElement;
                // Walks up the visual tree from the control. The walk ends when a parent is not a
                // FrameworkElement, because the "as" cast then yields null.
                while (parent != null)
                {
                    // Only a Border named exactly "titleBar" counts, so interactive controls
                    // placed inside the title bar still start a drag.
                    if (parent is Border && parent.Name == "titleBar")
                    {
                        return true; // 属于标题栏内部，允许拖动
                    }
                    parent = VisualTreeHelper.GetParent(parent) as FrameworkElement;
                }
                // Interactive controls outside the title bar keep their normal click behaviour,
                // and no drag starts from them.
                return false; // 交互控件但不在标题栏内，禁止拖动
            }

            // 其他元素（非交互控件）均允许拖动
            return true;
        }





        /// <summary>
        /// 保存退出游戏后关闭功能设置
        /// </summary>
        private void SaveCloseAfterLaunchSetting()
        {
            // Same pattern as SaveStartupTabSetting: a bad Tag makes int.Parse throw, and the
            // exception is swallowed.
            try
            {
                // If nothing is selected, 0 is stored.
                string settingValue = "0"; // 默认值

                var selectedItem = cmbCloseAfterLaunch?.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    settingValue = selectedItem.Tag?.ToString() ?? "0";
                }

                // 确保注册表键存在
                string registryKey = @"Software\MeteorModManager";
                // Same value name that LoadCloseAfterLaunchSetting reads.
                string valueName = "CloseAfterLaunch";

                // 直接保存到注册表，确保键存在
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey))
                {
                    if (key != null)
                    {
                        // Stored as a DWORD so that Convert.ToInt32 in the loader reads it
                        // straight back.
                        int numericValue = int.Parse(settingValue);
                        key.SetValue(valueName, numericValue, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败，不弹窗
            }
        }

        /// <summary>
        /// 加载退出游戏后关闭功能设置 
        /// </summary>
        private void LoadCloseAfterLaunchSetting()
        {
            try
            {
                // Skips loading entirely when the control does not exist.
                if (cmbCloseAfterLaunch == null) return;

                // 从注册表读取设置
                string registryKey = @"Software\MeteorModManager";
                string valueName = "CloseAfterLaunch";

                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryKey))
                {
                    if (key != null)
                    {
                        // A missing value returns null and leaves the XAML default.
                        object regValue = key.GetValue(valueName);
                        if (regValue != null)
                        {
                            // A non-numeric stored value throws here and is silently ignored.
                            int numericValue = Convert.ToInt32(regValue);
                            string valueToSet = numericValue.ToString();

                            foreach (ComboBoxItem item in cmbCloseAfterLaunch.Items)
                            {
                                // The first item whose Tag equals the stored number is selected;
                                // with no match, the selection is unchanged.
                                if (item.Tag?.ToString() == valueToSet)
                                {
                                    item.IsSelected = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 窗口鼠标滚轮事件处理
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Hit-tests at the cursor so the wheel works on a ComboBox even when the event's
            // source is one of its inner template parts.
            Point mousePoint = e.GetPosition(this);
            // InputHitTest returns an IInputElement, which is cast so that the visual tree can be
            // walked. A null result skips the loop.
            DependencyObject hitObject = this.InputHitTest(mousePoint) as DependencyObject;

            ComboBox targetComboBox = null;
            // Climbs from the hit element through its visual parents until it reaches the ComboBox
            // that contains it, or runs out of parents.
            while (hitObject != null && targetComboBox == null)
            {
                if (hitObject is ComboBox comboBox)
                {
                    targetComboBox = comboBox;
                    break;
                }
                // Moves to the visual parent. Reaching the root gives null and ends the loop.
                hitObject = VisualTreeHelper.GetParent(hitObject);
            }

            // Disabled or empty boxes are skipped, and so are boxes whose drop-down is open, so
            // the list can scroll normally.
            if (targetComboBox != null && targetComboBox.IsEnabled && targetComboBox.Items.Count > 0 && !targetComboBox.IsDropDownOpen)
            {
                // After this event is handled, the per-ComboBox handler hooked by
                // SetupComboBoxWheelEvents is not called for it, so one wheel event changes the
                // selection only once.
                HandleComboBoxWheelScroll(targetComboBox, e.Delta);
                e.Handled = true;
            }
        }
        /// <summary>
        /// 设置所有ComboBox的鼠标滚轮事件
        /// </summary>
        private void SetupComboBoxWheelEvents()
        {
            // Finds only the ComboBoxes that are in the visual tree when this is called, which
            // happens from the Loaded event.
            var comboBoxes = FindVisualChildren<ComboBox>(this);
            foreach (var comboBox in comboBoxes)
            {
                // A second route to HandleComboBoxWheelScroll for cases where the window-level
                // preview handler did not handle the event.
                comboBox.PreviewMouseWheel += ComboBox_PreviewMouseWheel;
            }
        }
        /// <summary>
        /// ComboBox鼠标滚轮事件处理 [用于处理窗口内ComboBox控件的滚轮切换]
        /// </summary>
        private void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The sender is the ComboBox the handler was attached to, so no hit-testing is needed
            // here.
            ComboBox comboBox = sender as ComboBox;
            // Same conditions as the window-level handler: enabled, not empty and drop-down
            // closed.
            if (comboBox != null && comboBox.IsEnabled && comboBox.Items.Count > 0 && !comboBox.IsDropDownOpen)
            {
                HandleComboBoxWheelScroll(comboBox, e.Delta);
                e.Handled = true; // 防止事件冒泡
            }
        }

        /// <summary>
        /// 统一处理ComboBox的滚轮切换逻辑
        /// </summary>
        private void HandleComboBoxWheelScroll(ComboBox comboBox, int delta)
        {
            // 如果下拉菜单已经打开，让其正常滚动浏览
            if (comboBox.IsDropDownOpen)
            {
                // Repeats the callers' drop-down check so the method is safe to call from
                // anywhere.
                return;
            }

            // 获取当前选中的索引
            int currentIndex = comboBox.SelectedIndex;
            // With 3 items and index 0, wheel up gives -1 and wraps to 2. With index 2, wheel down
            // gives 3 and wraps to 0.
            int newIndex;

            // A positive Delta means wheel up. Only the sign is used, so each event moves one item
            // whatever its size.
            if (delta > 0)
            {
                // 向上滚动 - 选择上一项
                newIndex = currentIndex - 1;
                if (newIndex < 0)
                {
                    // 如果到顶部，切换到最后一项
                    newIndex = comboBox.Items.Count - 1;
                }
            }
            else
            {
                // 向下滚动 - 选择下一项
                newIndex = currentIndex + 1;
                // Also covers SelectedIndex -1: wheel down then selects index 0.
                if (newIndex >= comboBox.Items.Count)
                {
                    // 如果到底部，切换到第一项
                    newIndex = 0;
                }
            }

            // 应用新的选择
            if (newIndex >= 0 && newIndex < comboBox.Items.Count)
            {
                // 设置SelectedIndex本身会触发SelectionChanged事件
                comboBox.SelectedIndex = newIndex;
            }
        }

        /// <summary>
        /// 查找视觉树中的所有指定类型控件
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Yields lazily and depth-first: each child comes before its own descendants, then the
            // next sibling follows.
            if (depObj != null)
            {
                // Only the visual tree is searched, so elements that are not in it when this runs
                // are not returned.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        // A match is yielded, and its children are still searched, so nested
                        // ComboBoxes are found too.
                        yield return (T)child;
                    }

                    // Recursion goes one level deeper for each nesting step in the visual tree.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        /// <summary>
        /// 窗口加载完成事件
        /// </summary>
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 窗口加载完成后加载配置
            LoadConfig();

            // 设置所有ComboBox的鼠标滚轮事件
            SetupComboBoxWheelEvents();
        }
        #region 配置加载和保存方法

        /// <summary>
        /// 加载配置文件
        /// </summary>
        private void LoadConfig()
        {
            // Reads FileRedi.ini from configFilePath. Unlike the save methods, any error here is
            // shown to the user in a message box.
            try
            {
                // With no file, currentSelectedMod stays "base" and the Startup ComboBoxes keep
                // their XAML defaults.
                if (!File.Exists(configFilePath))
                {
                    return;
                }

                // ReadAllLines detects a leading byte order mark and removes it, so the first line
                // parses like any other.
                string[] lines = File.ReadAllLines(configFilePath);
                string currentSection = "";

                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    // Blank lines and lines starting with '#' are skipped, including the header
                    // that SaveFileRediConfig writes.
                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;

                    // 检查是否为节标记
                    if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                    {
                        // "[Startup]" becomes "Startup". Later key lines are routed according to
                        // this section name.
                        currentSection = trimmedLine.Trim('[', ']');
                        continue;
                    }

                    // Splits only at the first '=', so "a=b=c" gives key "a" and value "b=c".
                    string[] keyValue = trimmedLine.Split(new[] { '=' }, 2);
                    // Lines without '=', such as "base/" in [ScanPath], are ignored.
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0].Trim();
                        string value = keyValue[1].Trim();

                        // 根据当前节处理配置
                        switch (currentSection)
                        {
                            // Only the Settings and Startup sections are read; keys in any other
                            // section are skipped.
                            case "Settings":
                                HandleSettingsSection(key, value);
                                break;
                            case "Startup":
                                HandleStartupSection(key, value);
                                break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The file may be partly applied at this point, because the lines before the
                // failure have already been handled.
                MessageBox.Show($"加载配置文件时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 处理Settings节的配置
        /// </summary>
        private void HandleSettingsSection(string key, string value)
        {
            // Every other key in [Settings] is ignored.
            if (key == "SelectedMod")
            {
                // Kept in the field so that SaveFileRediConfig writes the same mod name back.
                currentSelectedMod = value;
                // The text box is only updated when it exists; the field is set either way.
                if (txtSelectedMod != null)
                {
                    txtSelectedMod.Text = value;
                }
            }
        }

        /// <summary>
        /// 处理Startup节的配置
        /// </summary>
        private void HandleStartupSection(string key, string value)
        {
            // EnablePreloadVFS and any other keys are not read. On save, EnablePreloadVFS is
            // always written as 1.
            switch (key)
            {
                case "image":
                    SetComboBoxSelection(cmbImage, value);
                    break;
                case "mc":
                    SetComboBoxSelection(cmbMc, value);
                    break;
                case "mmv":
                    SetComboBoxSelection(cmbMmv, value);
                    break;
                case "texture":
                    SetComboBoxSelection(cmbTexture, value);
                    break;
            }
        }

        /// <summary>
        /// 设置ComboBox选择
        /// </summary>
        private void SetComboBoxSelection(ComboBox comboBox, string value)
        {
            // Does nothing when the control is missing.
            if (comboBox == null) return;

            foreach (ComboBoxItem item in comboBox.Items)
            {
                // If no Tag matches, the current selection is kept, unlike SetComboBoxByTagValue,
                // which falls back to the first item.
                if (item.Tag?.ToString() == value)
                {
                    item.IsSelected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// 获取ComboBox的值
        /// </summary>
        private string GetComboBoxValue(ComboBox comboBox)
        {
            // Returns "0" when the box is null, has no selection or the item's Tag is null.
            // SaveFileRediConfig uses this for the four Startup keys.
            return (comboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0";
        }

        /// <summary>
        /// 获取ComboBox选中项的标签内容
        /// </summary>
        private string GetComboBoxTagValue(ComboBox comboBox)
        {
            // Gives the same result as GetComboBoxValue: the Tag text, or "0". SaveConfigIni uses
            // it.
            var selectedItem = comboBox?.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Tag != null)
            {
                return selectedItem.Tag.ToString();
            }
            // With no selection, "0" is written to config.ini for that key.
            return "0";
        }

        /// <summary>
        /// 加载config.ini配置文件 - 适配数值标签
        /// </summary>
        private void LoadConfigIni()
        {
            try
            {
                // Resolved against the working directory at the time of the call, in the same way
                // as SaveConfigIni.
                string configIniPath = Path.Combine(Directory.GetCurrentDirectory(), "config.ini");

                // Without the file the defaults are used instead; see SetDefaultConfigValues.
                if (!File.Exists(configIniPath))
                {
                    // loadedFullScreen stays "0" in this case, so the next save writes "FullScreen
                    // 0".
                    SetDefaultConfigValues();
                    return;
                }

                // Each line is read as a key, a space and a value, matching what SaveConfigIni
                // writes.
                string[] lines = File.ReadAllLines(configIniPath);
                var configDict = new Dictionary<string, string>();

                // 解析配置文件
                foreach (string line in lines)
                {
                    // Splits at the first space, with empty entries removed. "Width 1920" gives
                    // "Width" and "1920", while a line holding only a key is dropped.
                    var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        // The indexer overwrites, so if a key appears twice the last line wins.
                        configDict[parts[0].Trim()] = parts[1].Trim();
                    }
                }

                // 全屏由主窗口设置，保存时原样写回
                if (configDict.ContainsKey("FullScreen"))
                {
                    // Kept only so that SaveConfigIni can write the same value back, since no
                    // control here shows it.
                    loadedFullScreen = configDict["FullScreen"];
                }

                // 应用配置到UI
                ApplyConfigIniToUI(configDict);

            }
            catch (Exception)
            {
                // Any read or parse error falls back to the defaults instead of reporting it.
                SetDefaultConfigValues();
            }
        }

        /// <summary>
        /// 应用配置到UI（直接适配数值标签）
        /// </summary>
        private void ApplyConfigIniToUI(Dictionary<string, string> configDict)
        {
            // A single catch covers every step, so an exception during the resolution step leaves
            // the quality, sound and player settings unapplied.
            try
            {
                // 处理分辨率设置
                if (configDict.ContainsKey("Width") && configDict.ContainsKey("Height"))
                {
                    // Width and height are only used together; if either key is missing, the
                    // resolution list keeps the selection made by LoadSystemResolutions.
                    string width = configDict["Width"];
                    string height = configDict["Height"];
                    // Rebuilt in the "W x H" format that LoadSystemResolutions uses, so "1920" and
                    // "1080" give "1920 x 1080".
                    string resolutionStr = $"{width} x {height}";

                    bool resolutionFound = false;
                    foreach (ComboBoxItem item in ResolutionComboBox.Items)
                    {
                        // Matched on Content, because resolution items carry no Tag.
                        if (item.Content.ToString() == resolutionStr)
                        {
                            ResolutionComboBox.SelectedItem = item;
                            resolutionFound = true;
                            break;
                        }
                    }

                    // 如果找不到匹配项，添加并选中
                    if (!resolutionFound)
                    {
                        // A resolution not in the list, for example 1280 x 1024, is added as a new
                        // item without a Tag. SaveConfigIni reads it back from Content.
                        var newItem = new ComboBoxItem { Content = resolutionStr };
                        ResolutionComboBox.Items.Add(newItem);
                        ResolutionComboBox.SelectedItem = newItem;
                    }
                }

                // 处理贴图质量设置
                if (configDict.ContainsKey("TexQuality"))
                {
                    // A TexQuality value that no Tag matches selects the first item rather than
                    // keeping the XAML default.
                    SetComboBoxByTagValue(TextureComboBox, configDict["TexQuality"]);
                }

                // 处理模型质量设置
                if (configDict.ContainsKey("ModelQuality"))
                {
                    // Same first-item fallback as TexQuality.
                    SetComboBoxByTagValue(ModelQualityComboBox, configDict["ModelQuality"]);
                }

                // 处理音效设置
                if (configDict.ContainsKey("Sound"))
                {
                    string soundValue = configDict["Sound"];
                    // Same first-item fallback; for example Sound 7 with no "7" Tag selects index
                    // 0.
                    SetComboBoxByTagValue(SoundComboBox, soundValue);
                }

                // 处理玩家上限设置
                if (configDict.ContainsKey("RelayServer"))
                {
                    // RelayServer in the file corresponds to the player-count box, matched by Tag.
                    SetComboBoxByTagValue(PlayerCountComboBox, configDict["RelayServer"]);
                }


            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 设置默认配置值
        /// </summary>
        private void SetDefaultConfigValues()
        {
            // Any exception, such as a missing control, is swallowed and leaves the remaining
            // defaults unset.
            try
            {
                // 已选中分辨率时不再设置默认值
                if (ResolutionComboBox.SelectedIndex >= 0)
                {
                    // LoadSystemResolutions runs before this in the constructor and selects a
                    // resolution, so in that case the method returns before the other defaults are
                    // applied.
                    return;
                }

                // 设置其他默认值
                if (TextureComboBox.Items.Count > 0 && TextureComboBox.SelectedIndex == -1)
                {
                    // Index 0 is the first item, whatever its Tag.
                    TextureComboBox.SelectedIndex = 0;
                }

                if (ModelQualityComboBox.Items.Count > 0 && ModelQualityComboBox.SelectedIndex == -1)
                {
                    ModelQualityComboBox.SelectedIndex = 0;
                }

                if (SoundComboBox.Items.Count > 0 && SoundComboBox.SelectedIndex == -1)
                {
                    // Looks for Tag "1" and falls back to the first item if there is none.
                    SetComboBoxByTagValue(SoundComboBox, "1");
                }

                if (PlayerCountComboBox.Items.Count > 0 && PlayerCountComboBox.SelectedIndex == -1)
                {
                    // Selects by position, the item at index 16, not by a Tag value.
                    PlayerCountComboBox.SelectedIndex = 16; // 选择16
                }


            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 根据Tag值设置ComboBox选中项
        /// </summary>
        private void SetComboBoxByTagValue(ComboBox comboBox, string tagValue)
        {
            // Does nothing when the control is missing.
            if (comboBox == null) return;

            foreach (ComboBoxItem item in comboBox.Items)
            {
                // Compares the Tag text exactly, so "02" does not match a Tag of "2".
                if (item.Tag?.ToString() == tagValue)
                {
                    // Returns at the first match, so later items with the same Tag are never
                    // chosen.
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            // 如果找不到对应的项，选择第一项
            if (comboBox.Items.Count > 0)
            {
                // With no match, the first item is selected rather than leaving the box empty.
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// 加载系统分辨率
        /// </summary>
        private void LoadSystemResolutions()
        {
            // Must run before LoadConfigIni, which looks for the saved resolution among these
            // items.
            try
            {
                // 清空现有的分辨率选项
                ResolutionComboBox.Items.Clear();

                // 获取当前系统分辨率
                int systemWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
                // Uses the primary screen's bounds in pixels. This call references
                // System.Windows.Forms directly, unlike the reflection lookup in the constructor.
                int systemHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

                // 构建当前分辨率字符串
                string currentResolution = $"{systemWidth} x {systemHeight}";

                // 常见分辨率列表（包含当前系统分辨率）
                var commonResolutions = new HashSet<string>
        {
            currentResolution // 首先添加当前系统分辨率
        };

                // 定义常见分辨率（按优先级排序）
                string[] commonResolutionsList = new string[]
                {
            "3840 x 2160",   // 4K
            "3440 x 1440",   // 带鱼屏
            "2560 x 1440",   // 2K
            "2560 x 1080",   // 显示器常用
            "1920 x 1080",   // 1080p
            "1680 x 1050",   // 老式15英寸
            "1600 x 900",    // 16:9
            "1440 x 900",    // 16:10
            "1366 x 768",    // 笔记本常用
            "1280 x 720",    // 720p
            "1280 x 800",    // 16:10
            "1024 x 768",    // 4:3老式
            "800 x 600"      // 低分辨率
        };

                // 添加常见分辨率（避免重复）
                foreach (string resolution in commonResolutionsList)
                {
                    // The HashSet removes duplicates, so a 1920 x 1080 screen appears once even
                    // though the list also contains it.
                    commonResolutions.Add(resolution);
                }

                // 按分辨率从高到低排序
                var sortedResolutions = commonResolutions.OrderByDescending(r =>
                {
                    // Splits "2560 x 1440" into "2560" and "1440". Text that does not parse gets 0
                    // and sorts last.
                    string[] parts = r.Split(new string[] { " x " }, StringSplitOptions.None);
                    if (parts.Length == 2 && int.TryParse(parts[0], out int width))
                    {
                        return width;
                    }
                    // A width of 0 places the item at the end of the descending order.
                    return 0;
                }).ThenByDescending(r =>
                {
                    string[] parts = r.Split(new string[] { " x " }, StringSplitOptions.None);
                    if (parts.Length == 2 && int.TryParse(parts[1], out int height))
                    {
                        return height;
                    }
                    // Ties on width are broken by height, so "2560 x 1440" comes before "2560 x
                    // 1080".
                    return 0;
                });

                // 添加排序后的分辨率到ComboBox
                foreach (string resolution in sortedResolutions.ToList())
                {
                    // These items have Content but no Tag; both LoadConfigIni and SaveConfigIni
                    // work with the "W x H" text.
                    ResolutionComboBox.Items.Add(new ComboBoxItem { Content = resolution });
                }

                // 设置默认选中项为当前系统分辨率
                var currentItem = ResolutionComboBox.Items
                    .Cast<ComboBoxItem>()
                    .FirstOrDefault(item => item.Content.ToString() == currentResolution);

                // The screen's own resolution was added to the set, so a match is expected here.
                if (currentItem != null)
                {
                    ResolutionComboBox.SelectedItem = currentItem;
                }
                else
                {
                    // 如果找不到精确匹配，选择第一个（最高分辨率）
                    if (ResolutionComboBox.Items.Count > 0)
                    {
                        // Index 0 is the widest resolution after sorting.
                        ResolutionComboBox.SelectedIndex = 0;
                    }
                }

            }
            catch (Exception)
            {

                // 添加默认常用分辨率
                ResolutionComboBox.Items.Clear();
                // Used if anything above throws, for example if the screen query fails. The list
                // is replaced by three fixed sizes.
                ResolutionComboBox.Items.Add(new ComboBoxItem { Content = "1920 x 1080" });
                ResolutionComboBox.Items.Add(new ComboBoxItem { Content = "1366 x 768" });
                ResolutionComboBox.Items.Add(new ComboBoxItem { Content = "1280 x 720" });
                // Selects "1920 x 1080", the first fallback item.
                ResolutionComboBox.SelectedIndex = 0;
            }
        }

        #endregion
        #region 退出编辑文件处理

        /// <summary>
        /// 窗口关闭时保存设置
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // 保存FileRedi配置
            SaveFileRediConfig();

            // 保存config.ini配置
            SaveConfigIni();
            // Every close path saves, whether or not the Save button was used. Each save method
            // catches its own errors, so one failing step does not stop the ones after it.
            SaveRAMSetting();


            // 保存退出选项（重要！）
            SaveCloseAfterLaunchSetting();

            // 保存TAB启动选项
            SaveStartupTabSetting();

            // 保存退出选中项方法

            SaveCallExeSetting();
            // 保存右键关闭
            SaveRightClickCloseSetting();
            // e.Cancel is never set here, so the window always closes after saving.
            base.OnClosing(e);
        }

        /// <summary>
        /// 保存Call设置
        /// </summary>
        private void SaveCallExeSetting()
        {
            // A bad Tag makes int.Parse throw, and the exception is swallowed. This method runs
            // both on selection change and in OnClosing.
            try
            {
                // With no selection, 0 is stored.
                string settingValue = "0"; // 默认值

                var selectedItem = cmbCallExe?.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    settingValue = selectedItem.Tag?.ToString() ?? "0";
                }

                // 确保注册表键存在
                string registryKey = @"Software\MeteorModManager";
                // Same value name that LoadCallExeSetting reads.
                string valueName = "CallExe";

                // 直接保存到注册表，确保键存在
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey))
                {
                    if (key != null)
                    {
                        // Stored as a DWORD, which LoadCallExeSetting reads back with
                        // Convert.ToInt32.
                        int numericValue = int.Parse(settingValue);
                        key.SetValue(valueName, numericValue, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败，不弹窗
            }
        }

        /// <summary>
        /// 加载Call设置（用于启动时恢复）
        /// </summary>
        private void LoadCallExeSetting()
        {
            try
            {
                // Skips loading when the control is absent.
                if (cmbCallExe == null) return;

                // 从注册表读取设置
                string registryKey = @"Software\MeteorModManager";
                string valueName = "CallExe";

                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryKey))
                {
                    if (key != null)
                    {
                        // A missing value returns null and keeps the XAML default.
                        object regValue = key.GetValue(valueName);
                        if (regValue != null)
                        {
                            // A non-numeric stored value throws and is ignored by the empty catch.
                            int numericValue = Convert.ToInt32(regValue);
                            string valueToSet = numericValue.ToString();

                            foreach (ComboBoxItem item in cmbCallExe.Items)
                            {
                                // Selecting the matching item changes the selection, which can
                                // trigger CallExe_SelectionChanged and write the same value
                                // straight back.
                                if (item.Tag?.ToString() == valueToSet)
                                {
                                    item.IsSelected = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            // Only defers to the base implementation.
            base.OnSourceInitialized(e);
        }
        #endregion
        #region 关于设置文件的编辑方式


        /// <summary>
        /// 保存FileRedi.ini配置文件
        /// </summary>
        private void SaveFileRediConfig()
        {
            try
            {
                // The whole file is rebuilt from these lines on every save. Comments, keys or
                // ScanPath entries in the old file that are not produced here are not kept.
                var sb = new List<string>
        {
            "#=============================================",
            "#                     Meteor MOD 系统配置文件FileRedi.ini",
            "#                      注意，此文档必须保存为UTF-8带BOM",
            "#                                            林远。",
            "# ============================================="
        };

                // Settings部分
                sb.Add("[Settings]");
                sb.Add("# 选择的MOD名称 (base 或 mods目录下的文件夹名称)");
                // Writes back the mod name read from [Settings], or "base" if the file had none.
                sb.Add($"SelectedMod={currentSelectedMod}");
                sb.Add("");

                // Startup部分
                sb.Add("[Startup]");
                sb.Add("# 预加载启动文件夹配置");
                sb.Add("# 0=使用BASE文件夹中的资源 (默认)");
                sb.Add("# 1=优先使用选中MOD文件夹中的资源");
                sb.Add("# 启动预加载pvk文件");
                // Always written as 1; LoadConfig does not read this key.
                sb.Add("EnablePreloadVFS=1");
                sb.Add("# 默认加载base资源");
                // "0" is written when the box has no selection or no Tag; the same holds for mc,
                // mmv and texture.
                sb.Add($"image={GetComboBoxValue(cmbImage)}");
                sb.Add("# 默认加载base资源");
                sb.Add($"mc={GetComboBoxValue(cmbMc)}");
                sb.Add("# 默认加载base资源");
                sb.Add($"mmv={GetComboBoxValue(cmbMmv)}");
                sb.Add("# 默认加载base资源");
                sb.Add($"texture={GetComboBoxValue(cmbTexture)}");
                sb.Add("");

                // ScanPath部分
                sb.Add("[ScanPath]");
                sb.Add("# 扫描路径配置（按优先级顺序）");
                sb.Add("# 路径将按从上到下的顺序进行搜索");
                sb.Add("# 基础资源路径");
                // The scan paths are fixed: base/ first, then mods/.
                sb.Add("base/");
                sb.Add("mods/");
                sb.Add("");

                // Encoding.UTF8 writes a byte order mark before the text. The path is the one
                // fixed in the constructor.
                File.WriteAllLines(configFilePath, sb, Encoding.UTF8);
            }
            catch (Exception)
            {
                // 静默失败，不弹窗
            }
        }

        /// <summary>
        /// 保存config.ini配置文件
        /// </summary>
        private void SaveConfigIni()
        {
            try
            {
                // Recomputed from the working directory at save time, unlike configFilePath.
                string configPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "config.ini");

                // 获取分辨率设置
                string displayColor = "32";
                // The width and height defaults are kept when no resolution is selected or its
                // text does not split into two parts.
                string width = "1920";
                string height = "1080";

                string resolutionStr = (ResolutionComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
                if (!string.IsNullOrEmpty(resolutionStr))
                {
                    // "2560 x 1440" splits into "2560" and "1440"; text in any other format leaves
                    // the defaults in place.
                    string[] resolutionParts = resolutionStr.Split(new string[] { " x " }, StringSplitOptions.RemoveEmptyEntries);
                    if (resolutionParts.Length == 2)
                    {
                        width = resolutionParts[0].Trim();
                        height = resolutionParts[1].Trim();
                    }
                }

                // 通过Tag属性获取数值
                string texQuality = GetComboBoxTagValue(TextureComboBox);
                string modelQuality = GetComboBoxTagValue(ModelQualityComboBox);
                string sound = GetComboBoxTagValue(SoundComboBox);
                // Written back exactly as read by LoadConfigIni, or "0" if the file had no
                // FullScreen key.
                string fullScreen = loadedFullScreen; // 保留主窗口的全屏设置
                string relayServer = GetComboBoxTagValue(PlayerCountComboBox);

                // Produces eight "Key Value" lines joined by '\n', for example "Width 1920". This
                // is the format LoadConfigIni splits at the first space.
                string configContent = $"DisplayColor {displayColor}\nWidth {width}\nHeight {height}\nTexQuality {texQuality}\nModelQuality {modelQuality}\nSound {sound}\nFullScreen {fullScreen}\nRelayServer {relayServer}";

                // Overwrites the whole file. The byte order mark from Encoding.UTF8 is removed
                // again when ReadAllLines reads the file.
                File.WriteAllText(configPath, configContent, Encoding.UTF8);

            }
            catch (Exception)
            {
                // 静默失败，不弹窗
            }
        }
        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 直接关闭窗口，不弹窗
            try
            {
                // DialogResult can only be set on a window opened with ShowDialog. Elsewhere it
                // throws, the catch shows the message and Close is skipped. The actual saving
                // happens in OnClosing.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存配置文件时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cmbDdfixAssets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        #endregion
        #endregion
    }
}
