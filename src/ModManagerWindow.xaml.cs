/*
 * Drives the mod manager window. It fills a selector with the base folder plus every subfolder of
 * mods, loads the chosen folder's ini into the text boxes and preview image, and writes edits back
 * to that ini. A dropped folder or zip is copied into mods under a name taken from the drop, and a
 * fresh ini is written for it. Delete and share do their file work on the thread pool and report
 * progress through the one shared status border. currentModPath is the state almost every handler
 * reads; the selector's SelectionChanged sets it, and a FileSystemWatcher on the mods folder
 * rebuilds the selector whenever a folder appears, vanishes or is renamed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Binding = System.Windows.Data.Binding;
using FileItem = ModManagerGUI.PVKManagementControl.PVKFileItem;

namespace ModManagerGUI
{
    public partial class ModManagerWindow : Window
    {
        /// <summary>
        /// Mouse position relative to the window at the moment a drag began, or null when no drag
        /// is active. Window_MouseMove measures every move against it.
        /// </summary>
        private Point? dragStartPoint;
        private bool isDragging;
        /// <summary>
        /// Busy flag shared by delete and share. Each sets it for the length of its file work, so a
        /// second click on either button is refused with a message instead of starting a parallel
        /// operation.
        /// </summary>
        private bool isPacking = false;
        /// <summary>
        /// Hide timer for delete and pack messages. Every status method stops both timers before
        /// showing text, so an older pending hide cannot collapse a newer message early.
        /// </summary>
        private DispatcherTimer packStatusTimer;
        /// <summary>
        /// Hide timer for save messages. It runs for 2 seconds (3 from the parameterless
        /// ShowSaveStatus), against 3 for packStatusTimer, and is stopped by the other status
        /// methods for the same reason.
        /// </summary>
        private DispatcherTimer saveStatusTimer;
        /// <summary>
        /// Watches only the top level of the mods folder. It stays null when the folder was missing
        /// at startup, and OnClosed checks for that.
        /// </summary>
        private FileSystemWatcher modsWatcher;
        /// <summary>
        /// Set once the PVK management preload has run. Both preload methods read it under
        /// preloadLock.
        /// </summary>
        private bool isPVKControlPreloaded = false;
        /// <summary>
        /// Both roots come from the working directory at construction, so the app must be started
        /// from the game folder for mods and base to be found.
        /// </summary>
        private string modsDirectory;
        private string baseDirectory;

        /// <summary>
        /// One row of the drop list. Type is "Folder", "Zip" or "File". ItemType turns Folder into
        /// the folder label and every other type, zip included, into the file label shown in the
        /// first column.
        /// </summary>
        public class DroppedFileItem
        {
            public string Type { get; set; }
            public string FileName { get; set; }
            public string FilePath { get; set; }
            public string ItemType => Type == "Folder" ? "文件夹" : "文件";
        }

        /// <summary>
        /// Bound to lstDroppedFiles. It is refilled on every drop and emptied again when processing
        /// ends, whether that processing succeeds or fails.
        /// </summary>
        private List<DroppedFileItem> droppedFiles = new List<DroppedFileItem>();
        /// <summary>
        /// Captured from the same working directory as modsDirectory. Dropped mods are written
        /// under it, while delete and the selector use modsDirectory, so both point at the same
        /// mods folder.
        /// </summary>
        private string gameRootPath = Directory.GetCurrentDirectory();
        private object preloadLock = new object();
        /// <summary>
        /// True while the path-search settings panel is shown. TabMain_SelectionChanged uses it to
        /// pick a window height of 980 instead of 600 on the mod tab.
        /// </summary>
        private bool isSettingsExpanded = false;
        /// <summary>
        /// Set by LoadModConfig and SaveModInfoToIni to the ini being edited, and null when the
        /// folder has none. CreateNewIniFile writes to this path, so SaveModInfoToIni must set it
        /// first.
        /// </summary>
        private string currentIniFilePath;
        private string currentModPath;
        /// <summary>
        /// Background loader. Its DoWork reads the ini and the file list for a path passed as the
        /// argument, and its completion handler applies the result on the UI thread.
        /// </summary>
        private BackgroundWorker modLoaderWorker;


        /// <summary>
        /// Sort column key and direction used by SortFileListBackground. GridViewColumnHeader_Click
        /// changes them from the header's Tag.
        /// </summary>
        private string currentSortColumn = "Name";
        private bool isSortAscending = true;
        /// <summary>
        /// Path-search combo boxes keyed by their exact ini key, such as "cmodel" or "waves.pak".
        /// ShowModSettings fills the dictionary and HideModSettings empties it; while it is empty
        /// every key saves the value the ini already holds.
        /// </summary>
        private Dictionary<string, ComboBox> dynamicComboBoxes = new Dictionary<string, ComboBox>();

        public ModManagerWindow()
        {
            // Must run first so that every named control in the markup exists before the path
            // setup and InitializeModManager use them.
            InitializeComponent();
    
            // 初始化路径
            modsDirectory = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "mods");
            // The paths are set before InitializeModManager because the watcher, the selector and
            // the preloads all read them.
            baseDirectory = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "base");

            // 启用右键关闭
            RightClickCloseHelper.EnableRightClickClose(this);

            // The window has no system frame (WindowStyle None), so dragging is done by hand
            // through these three handlers.
            this.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            this.MouseLeftButtonUp += Window_MouseLeftButtonUp;
            this.MouseMove += Window_MouseMove;

            // Progress reporting is switched on, but DoWork reports none; results arrive only
            // through e.Result in the completion handler.
            modLoaderWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            modLoaderWorker.DoWork += ModLoaderWorker_DoWork;
            modLoaderWorker.RunWorkerCompleted += ModLoaderWorker_RunWorkerCompleted;

            // This fills the selector, and the resulting selection sets currentModPath before any
            // Loaded work runs.
            InitializeModManager();

            // Deferred at Background priority so the tab change happens after layout and
            // rendering. An index outside 0–3 is ignored and the first tab stays selected.
            this.Loaded += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    int startupTabIndex = GetStartupTabFromRegistry();
                    if (tabMain != null && startupTabIndex >= 0 && startupTabIndex < tabMain.Items.Count)
                    {
                        tabMain.SelectedIndex = startupTabIndex;
                        ShowFloatingTab(startupTabIndex);
                    }
                }), DispatcherPriority.Background);
            };

            // Hover switching is attached once the tab control has its template parts; before
            // that, hit tests cannot find TabItem visuals.
            this.Loaded += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    EnableTabHoverSwitching();
                }), DispatcherPriority.Loaded);
            };

            // InitializeModManager has already set currentModPath, to the base folder or to the
            // selected mod, so this normally shows that folder's preview image right away.
            if (!string.IsNullOrEmpty(currentModPath))
            {
                string modFolderName = Path.GetFileName(currentModPath);
                LoadModImage(currentModPath, modFolderName);
            }

            // These steps walk the visual tree and talk to the PVK key control, so they wait until
            // the window is loaded. AddMouseWheelSupportToAllComboBoxes only reaches combo boxes
            // that exist at that moment.
            this.Loaded += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
    
                    SyncModListToPVKKeyControl();
                    AddMouseWheelSupportToAllComboBoxes(this);

                }), DispatcherPriority.Background);
            };
            InitializeWheelTabSwitching();

            InitializeFileExplorerEvents();
        }


        /// <summary>
        /// Reads the startup tab from the application's key under HKCU\Software. The stored value
        /// counts from 1, so a stored 3 becomes index 2, the keys tab. A missing key or value, or
        /// any read or conversion error, gives index 0. A stored 0 gives -1, which the caller's
        /// range check rejects.
        /// </summary>
        private int GetStartupTabFromRegistry()
        {
            try
            {
                string regPath = @"Software\MeteorModManager";
                string valueName = "StartupTab";
                
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(valueName);
                        if (value != null)
                        {
                            int startupTab = Convert.ToInt32(value);
                            Console.WriteLine($"从注册表读取启动标签页: {startupTab}");
                            // Turns the 1-based stored number into the 0-based SelectedIndex.
                            return startupTab - 1; // 转换为0-based索引
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取注册表启动标签页设置失败: {ex.Message}");
            }
            
            return 0; // 默认返回第一个标签页
        }

        #region 窗口拖动
        /// <summary>
        /// Starts a drag only when the pressed element counts as draggable. Capturing the mouse
        /// keeps move and up events coming even when a fast drag leaves the window. Marking the
        /// event handled stops the press from reaching other handlers.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.FrameworkElement originalSource = e.OriginalSource as System.Windows.FrameworkElement;

            if (originalSource != null && IsDraggableArea(originalSource))
            {
                isDragging = true;
                dragStartPoint = e.GetPosition(this);
                this.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the drag and releases the capture taken on press. It does nothing for clicks that
        /// never started a drag.
        /// </summary>
        private void Window_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                dragStartPoint = null;
                this.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The offset is measured in window coordinates, and the window moves by that same offset,
        /// so the pointer returns to the start point and dragStartPoint stays valid. Example: press
        /// at (100,20), move to (110,25); the window shifts by (+10,+5) and the pointer is at
        /// (100,20) again.
        /// </summary>
        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isDragging && dragStartPoint.HasValue && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPos = e.GetPosition(this);
                Vector offset = currentPos - dragStartPoint.Value;

                Left += offset.X;
                Top += offset.Y;
            }
        }

        /// <summary>
        /// Only the element that received the press is checked. Panels, text blocks and borders
        /// always start a drag. Buttons, text boxes, combo boxes, check boxes, radio buttons,
        /// sliders, scroll viewers and scroll bars start one only when an ancestor is a Border
        /// named titleBar.
        /// </summary>
        private bool IsDraggableArea(System.Windows.FrameworkElement element)
        {
            if (element is System.Windows.Controls.Button ||
                element is System.Windows.Controls.TextBox ||
                element is System.Windows.Controls.ComboBox ||
                element is System.Windows.Controls.CheckBox ||
                element is System.Windows.Controls.RadioButton ||
                element is System.Windows.Controls.Slider ||
                element is System.Windows.Controls.ScrollViewer ||
                element is System.Windows.Controls.Primitives.ScrollBar)
            {
                System.Windows.FrameworkElement parent = System.Windows.Media.VisualTreeHelper.GetParent(element) as System.Windows.FrameworkElement;
                // Climbs the visual tree until it reaches the root, where GetParent returns null
                // or a non-FrameworkElement ends the loop.
                while (parent != null)
                {
                    if (parent is System.Windows.Controls.Border && parent.Name == "titleBar")
                        return true;
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent) as System.Windows.FrameworkElement;
                }
                return false;
            }
            return true;
        }
        #endregion

        #region 模块切换
        private void InitializeFileExplorerEvents()
        {
            // The explorer's selection event is only logged. Selecting a file changes no state in
            // this window.
            fileExplorerControl.FileSelected += (sender, fileItem) =>
            {
                Console.WriteLine($"文件选中: {fileItem.Name}");
            };
        }

        /// <summary>
        /// Marks the matching page dot and flashes a centered label naming the tab. An index
        /// outside 0–3 leaves the icon and text empty but still plays the animation.
        /// </summary>
        private void ShowFloatingTab(int tabIndex)
        {
            UpdatePageIndicators(tabIndex);
            string icon = "";
            string text = "";
            switch (tabIndex)
            {
                case 0:
                    icon = "📦";
                    text = "MOD管理";
                    break;
                case 1:
                    icon = "🎮";
                    text = "PVK管理";
                    break;
                case 2:
                    icon = "🔑";
                    text = "PVK密钥";
                    break;
                case 3:
                    icon = "❓";
                    text = "帮助和关于";
                    break;
            }
            floatingTabIcon.Text = icon;
            floatingTabText.Text = text;

            floatingTabDisplay.Visibility = Visibility.Visible;
            // The fade-in reaches 0.9 in 300 ms. The fade-out on the same property starts at 1500
            // ms and takes over, so the label is gone by 2100 ms.
            DoubleAnimation fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 0.9,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation fadeOut = new DoubleAnimation
            {
                From = 0.9,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(600),
                BeginTime = TimeSpan.FromMilliseconds(1500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // A new storyboard is built on each call. Beginning one on a property that is already
            // animating replaces the old animation, so rapid tab changes restart the flash instead
            // of stacking.
            Storyboard sb = new Storyboard();
            sb.Children.Add(fadeIn);
            sb.Children.Add(fadeOut);

            Storyboard.SetTarget(fadeIn, floatingTabDisplay);
            Storyboard.SetTarget(fadeOut, floatingTabDisplay);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));

            // Hides the border once the opacity reaches 0, so it takes no part in layout or
            // rendering until the next flash.
            sb.Completed += (s, e) =>
            {
                floatingTabDisplay.Visibility = Visibility.Hidden;
            };

            sb.Begin();
        }

        private void UpdatePageIndicators(int selectedIndex)
        {
            SetIndicatorState(dotMOD, selectedIndex == 0);
            SetIndicatorState(dotPVK, selectedIndex == 1);
            SetIndicatorState(dotPVKKey, selectedIndex == 2);
            SetIndicatorState(dotHelp, selectedIndex == 3);
        }

        /// <summary>
        /// The selected dot becomes a 10 px circle painted with the PrimaryBrush resource; the
        /// others become 30 px grey pills. FindResource throws if PrimaryBrush is missing from the
        /// resources.
        /// </summary>
        private void SetIndicatorState(Border indicator, bool isSelected)
        {
            if (isSelected)
            {
                indicator.Width = 10;
                indicator.CornerRadius = new CornerRadius(5);
                indicator.Background = (SolidColorBrush)FindResource("PrimaryBrush");
            }
            else
            {
                indicator.Width = 30;
                indicator.CornerRadius = new CornerRadius(4);
                indicator.Background = Brushes.LightGray;
            }
        }

        /// <summary>
        /// Each dot's Tag holds its tab index as text, "0" to "3". The direct call to
        /// TabMain_SelectionChanged refreshes the panels even when the index did not change, since
        /// SelectionChanged fires only on a change.
        /// </summary>
        private void Dot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Border dot = sender as Border;
            if (dot != null && dot.Tag != null)
            {
                int targetIndex = Convert.ToInt32(dot.Tag);
                tabMain.SelectedIndex = targetIndex;
                ShowFloatingTab(targetIndex);
                TabMain_SelectionChanged(null, null);
            }
        }
        #endregion

        /// <summary>
        /// Because this is a preview (tunnelling) event on the window, it runs before any child
        /// sees the wheel. It climbs from the element under the pointer; if that chain reaches a
        /// scroll-capable control, the wheel is left alone. Otherwise the wheel switches tabs and
        /// is marked handled, so nothing below scrolls.
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            bool isOverScrollableControl = false;
            while (originalSource != null)
            {
                if (originalSource == null)
                    break;

                // Runs and other text elements are not visuals, so VisualTreeHelper cannot give
                // their parent; the logical tree leads up to the hosting control instead.
                if (originalSource is Run || originalSource is TextElement)
                {
                    originalSource = LogicalTreeHelper.GetParent(originalSource);
                    continue;
                }

                // 对于Visual类型的元素，使用VisualTreeHelper
                if (originalSource is Visual || originalSource is System.Windows.Media.Media3D.Visual3D)
                {
                    // 检查是否是可滚动控件
                    if (originalSource is ScrollViewer ||
                        originalSource is System.Windows.Controls.Primitives.ScrollBar ||
                        originalSource is System.Windows.Controls.ListBox ||
                        originalSource is System.Windows.Controls.ListView ||
                        originalSource is System.Windows.Controls.ComboBox ||
                        originalSource is System.Windows.Controls.TextBox ||
                        originalSource is System.Windows.Controls.TreeView ||
                        originalSource is System.Windows.Controls.DataGrid ||
                        originalSource is System.Windows.Controls.RichTextBox)
                    {
                        isOverScrollableControl = true;
                        break;
                    }

                    // 检查ScrollViewer的滚动条区域
                    if (originalSource is FrameworkElement element)
                    {
                        if (element is ScrollViewer scrollViewer)
                        {
                            Point mousePos = e.GetPosition(scrollViewer);

                            // 获取ScrollViewer的内部结构
                            var scrollContentPresenter = GetChild<ScrollContentPresenter>(scrollViewer);
                            if (scrollContentPresenter != null)
                            {
                                // 检查鼠标是否在垂直滚动条上
                                var verticalScrollBar = GetChild<System.Windows.Controls.Primitives.ScrollBar>(scrollContentPresenter, "PART_VerticalScrollBar");
                                if (verticalScrollBar != null)
                                {
                                    var scrollBarBounds = new Rect(
                                        verticalScrollBar.TranslatePoint(new Point(0, 0), scrollViewer),
                                        new Size(verticalScrollBar.ActualWidth, verticalScrollBar.ActualHeight));

                                    if (scrollBarBounds.Contains(mousePos))
                                    {
                                        isOverScrollableControl = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // 获取下一个父元素
                    DependencyObject nextParent = null;

                    // The branch above already holds a Visual or Visual3D, so VisualTreeHelper
                    // gives the parent. A failure ends the climb as if no scrollable control had
                    // been found.
                    try
                    {
                        // 尝试使用VisualTreeHelper
                        if (originalSource is Visual || originalSource is System.Windows.Media.Media3D.Visual3D)
                        {
                            nextParent = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
                        }
                        else
                        {
                            // 如果不是Visual类型，尝试使用LogicalTreeHelper
                            nextParent = LogicalTreeHelper.GetParent(originalSource);
                        }
                    }
                    catch
                    {
                        break;
                    }

                    originalSource = nextParent;
                }
                else
                {
                    // 非Visual类型的元素，使用LogicalTreeHelper
                    originalSource = LogicalTreeHelper.GetParent(originalSource);
                }
            }

            // 如果不在可滚动控件上，才切换标签
            if (!isOverScrollableControl)
            {
                SwitchTabWithWheel(e.Delta);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree. A child is checked before its descendants, so the
        /// first match in tree order wins. Returns null for a null parent or when nothing matches.
        /// </summary>
        private T GetChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                // 检查当前子元素
                T result = child as T;
                if (result != null)
                    return result;

                // 递归检查子元素的子元素
                T childResult = GetChild<T>(child);
                if (childResult != null)
                    return childResult;
            }

            return null;
        }
        /// <summary>
        /// A match needs both the name and the type. A same-named element of another type does not
        /// stop the search; its descendants are still searched.
        /// </summary>
        private T GetChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                // 检查当前子元素
                FrameworkElement fe = child as FrameworkElement;
                if (fe != null && fe.Name == childName)
                {
                    T result = child as T;
                    if (result != null)
                        return result;
                }

                // 递归检查子元素的子元素
                T childResult = GetChild<T>(child, childName);
                if (childResult != null)
                    return childResult;
            }

            return null;
        }
        private void InitializeWheelTabSwitching()
        {
        }
        
        /// <summary>
        /// The same tab switching as the window-level handler, but with a shorter list of controls
        /// that keep the wheel. Any ComboBox, ListBox, ListView, TextBox or ScrollViewer ancestor
        /// returns without handling the event.
        /// </summary>
        private void TabMain_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            DependencyObject current = originalSource;

            while (current != null)
            {
                if (current is ComboBox ||
                    current is ListBox ||
                    current is ListView ||
                    current is TextBox ||
                    current is ScrollViewer)
                {
                    return;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            SwitchTabWithWheel(e.Delta);
            e.Handled = true;
        }
        /// <summary>
        /// Wheel up (positive delta) moves to the previous tab and wheel down to the next, both
        /// wrapping. With four tabs: up from 0 gives (0 − 1 + 4) % 4 = 3, and down from 3 gives 4 %
        /// 4 = 0. totalTabs is added because C# % keeps the sign of the left operand.
        /// </summary>
        private void SwitchTabWithWheel(int delta)
        {
            int currentIndex = tabMain.SelectedIndex;
            int totalTabs = tabMain.Items.Count;

            if (delta > 0)
            {
                currentIndex = (currentIndex - 1 + totalTabs) % totalTabs;
            }
            else
            {
                currentIndex = (currentIndex + 1) % totalTabs;
            }

            // The direct call makes the panels follow the new index even if SelectionChanged's
            // handler was skipped.
            tabMain.SelectedIndex = currentIndex;
            ShowFloatingTab(currentIndex);
            TabMain_SelectionChanged(null, null);
        }

        /// <summary>
        /// Hit-tests under the pointer on every move over the tab strip and selects the tab being
        /// hovered. Setting SelectedIndex raises SelectionChanged, which runs
        /// TabMain_SelectionChanged through the subscription made in InitializeModManager.
        /// </summary>
        private void EnableTabHoverSwitching()
        {
            tabMain.MouseMove += (sender, e) =>
            {
                Point position = e.GetPosition(tabMain);
                HitTestResult result = VisualTreeHelper.HitTest(tabMain, position);

                if (result != null)
                {
                    TabItem tabItem = FindVisualParent<TabItem>(result.VisualHit);
                    if (tabItem != null && !tabItem.IsSelected)
                    {
                        int index = tabMain.Items.IndexOf(tabItem);
                        if (index >= 0 && index != tabMain.SelectedIndex)
                        {
                            tabMain.SelectedIndex = index;
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Starting with the hit element itself, the method returns the nearest element of type T,
        /// or null when it reaches the root.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                T parent = child as T;
                if (parent != null)
                    return parent;

                child = VisualTreeHelper.GetParent(child);
            }

            return default(T);
        }
        /// <summary>
        /// Recursively attaches the focus-and-wheel handlers to every combo box already in the
        /// visual tree. Combo boxes built later, such as those in the settings panel, are not
        /// covered.
        /// </summary>
        private void AddMouseWheelSupportToAllComboBoxes(DependencyObject parent)
        {
            if (parent == null) return;

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is System.Windows.Controls.ComboBox comboBox)
                {
                    SetupComboBoxMouseWheelSupport(comboBox);
                }

                AddMouseWheelSupportToAllComboBoxes(child);
            }
        }
        //MOD管理 选择器
        #region mod管理 删除
        private async void BtnDeleteMod_Click(object sender, RoutedEventArgs e)
        {
            // 1. 确认当前选择的MOD
            if (cmbModSelector.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("请先选择一个MOD", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // 2. 获取选中的MOD名称和路径
            string modName = "";
            // The Tag of a selector item is the folder name and Content is only display text, so
            // the path is built from Tag. If the selection is not a ComboBoxItem, both values stay
            // empty and the existence check below rejects it.
            string modPath = "";

            // 获取选中项的Tag（英文名称）和完整路径
            if (cmbModSelector.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem)
            {
                string selectedTag = selectedItem.Tag?.ToString();

                // 不允许删除 base 目录
                if (selectedTag == "base")
                {
                    // The base entry's Tag is "base". Deletion is refused there, so only folders
                    // under mods can be removed.
                    System.Windows.MessageBox.Show("不能删除 base 目录", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                modName = selectedTag;
                modPath = System.IO.Path.Combine(modsDirectory, selectedTag);
            }

            // 3. 验证MOD是否存在
            if (string.IsNullOrEmpty(modPath) || !Directory.Exists(modPath))
            {
                System.Windows.MessageBox.Show("选中的MOD不存在或路径无效", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // 4. 二次确认对话框
            var result = System.Windows.MessageBox.Show(
                $"确定要删除 MOD '{modName}' 吗？\n\n此操作将永久删除以下目录：\n{modPath}",
                "确认删除",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes)
                return;

            // 5. 禁用按钮防止重复点击
            if (isPacking)
            {
                // The busy check comes after the confirmation dialog, so a user can confirm and
                // still be told another operation is running.
                System.Windows.MessageBox.Show("正在处理其他操作，请稍候...", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // 6. 显示状态并执行删除
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            if (button != null) button.IsEnabled = false;

            try
            {
                // Setting isPacking here also blocks the share button's work until the finally
                // block clears it.
                isPacking = true; // 复用打包状态变量标识操作进行中
                ShowDeleteStatus($"开始删除: {modName}", false);

                // 执行删除
                bool success = await DeleteModAsync(modPath, modName);

                // 7. 重要UI更新 - 刷新所有相关UI状态
                if (success)
                {
                    // After success OnModDeleted rebuilds the selector and re-selects base when
                    // needed. The watcher's Deleted event triggers another rebuild of its own.
                    System.Windows.MessageBox.Show($"MOD '{modName}' 已成功删除！", "删除成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    ShowDeleteStatus($"删除完成: {modName}");

                    // 刷新UI状态
                    OnModDeleted(modName); // 通知PVK控件更新
                    // The explorer keeps a stale listing until refreshed, since its folder may
                    // have been the one deleted.
                    fileExplorerControl.Refresh(); // 刷新文件浏览器
                }
                else
                {
                    System.Windows.MessageBox.Show("删除失败，请检查文件权限", "删除失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    ShowDeleteStatus("删除失败");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"删除失败: {ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                ShowDeleteStatus($"删除失败: {ex.Message}");
            }
            finally
            {
                isPacking = false;
                if (button != null) button.IsEnabled = true;
            }
        }
        // 显示删除状态信息
        private void ShowDeleteStatus(string message, bool autoHide = true)
        {
            // Both pending hide timers are stopped first, so an older timer cannot hide this
            // message. The icon and colour are chosen from the message text, and checks earlier in
            // the chain win. A message with the failure word shows red, one with the completion
            // word green, the start-delete prefix an orange hourglass, the in-progress-delete
            // prefix a bin, and anything else a warning sign. Example: the preparing message
            // matches none of these and shows the warning sign.
            if (borderSaveStatus == null) return;

            // 停止之前的定时器
            if (packStatusTimer != null)
            {
                packStatusTimer.Stop();
                packStatusTimer = null;
            }

            if (saveStatusTimer != null)
            {
                saveStatusTimer.Stop();
                saveStatusTimer = null;
            }

            // 查找并更新状态栏的子元素
            if (borderSaveStatus.Child is System.Windows.Controls.StackPanel stackPanel &&
                stackPanel.Children.Count > 1)
            {

                // 更新图标和文本
                if (stackPanel.Children[0] is System.Windows.Controls.TextBlock iconBlock)
                {
                    if (message.Contains("失败"))
                    {
                        iconBlock.Text = "✗";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    }
                    else if (message.Contains("完成"))
                    {
                        iconBlock.Text = "✓";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                    }
                    else if (message.Contains("开始删除"))
                    {
                        iconBlock.Text = "⏳";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                    }
                    else if (message.Contains("正在删除"))
                    {
                        iconBlock.Text = "🗑️"; // 使用垃圾桶图标
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                    }
                    else
                    {
                        iconBlock.Text = "⚠️";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                    }
                }

                // The text colour follows the same order as the icon, but anything that is neither
                // failure nor completion becomes orange.
                if (stackPanel.Children[1] is System.Windows.Controls.TextBlock textBlock)
                {
                    textBlock.Text = message;

                    // 根据消息内容设置文本颜色
                    if (message.Contains("失败"))
                    {
                        textBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    }
                    else if (message.Contains("完成"))
                    {
                        textBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                    }
                    else
                    {
                        textBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                    }
                }
            }

            // 显示状态栏
            borderSaveStatus.Visibility = Visibility.Visible;

            // 如果需要自动隐藏，设置定时器
            if (autoHide)
            {
                // With autoHide the border collapses after 3 seconds. Without it, the message
                // stays until the next status call replaces or hides it.
                packStatusTimer = new System.Windows.Threading.DispatcherTimer();
                packStatusTimer.Interval = TimeSpan.FromSeconds(3);
                packStatusTimer.Tick += (s, args) =>
                {
                    borderSaveStatus.Visibility = Visibility.Collapsed;
                    packStatusTimer.Stop();
                    packStatusTimer = null;
                };
                packStatusTimer.Start();
            }
        }

        // 异步删除MOD
        private async Task<bool> DeleteModAsync(string modPath, string modName)
        {
            // All file work runs on the thread pool, and every status update goes through
            // Dispatcher.Invoke. That blocks the worker until the UI applies it, so the captured
            // counters are read at the moment of the call. Files go first, then subfolders deepest
            // first, then the root. Single file or folder failures are logged and skipped. The
            // result is true only when the root folder no longer exists.
            try
            {
                return await Task.Run(() =>
                {
                    // 更新UI显示准备信息
                    this.Dispatcher.Invoke(() =>
                    {
                        ShowDeleteStatus($"正在准备删除...", false);
                    });

                    // 首先获取所有文件和目录的列表，用于统计
                    DirectoryInfo dirInfo = new DirectoryInfo(modPath);
                    // The full file list is read up front so the total is known. An unreadable
                    // subfolder makes this call throw, and the outer catch turns that into false.
                    FileInfo[] allFiles = dirInfo.GetFiles("*.*", SearchOption.AllDirectories);
                    int totalFiles = allFiles.Length;
                    int deletedFiles = 0;

                    this.Dispatcher.Invoke(() =>
                    {
                        ShowDeleteStatus($"正在删除文件: 0/{totalFiles} 个文件", false);
                    });

                    // 先删除所有文件
                    foreach (FileInfo file in allFiles)
                    {
                        try
                        {
                            file.Delete();
                            deletedFiles++;

                            // 每10个文件更新一次状态
                            if (deletedFiles % 10 == 0 || deletedFiles == totalFiles)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    ShowDeleteStatus($"正在删除文件: {deletedFiles}/{totalFiles} 个文件", false);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"删除文件 {file.FullName} 失败: {ex.Message}");
                        }
                    }

                    // 然后删除所有空目录（从最深层开始）
                    this.Dispatcher.Invoke(() =>
                    {
                        ShowDeleteStatus($"正在删除目录结构...", false);
                    });

                    // A longer full path is always deeper than its parent, so sorting by length,
                    // longest first, removes children before their parents. Example: "…\a\b\c"
                    // comes before "…\a\b".
                    var allDirs = dirInfo.GetDirectories("*", SearchOption.AllDirectories)
                                        .OrderByDescending(d => d.FullName.Length)
                                        .ToList();

                    int deletedDirs = 0;
                    // The extra 1 counts the root folder, which is deleted separately below.
                    int totalDirs = allDirs.Count + 1; // +1 是根目录

                    foreach (DirectoryInfo dir in allDirs)
                    {
                        try
                        {
                            // Recursive delete removes anything a failed file delete left behind
                            // in this subfolder.
                            dir.Delete(true);
                            deletedDirs++;

                            // 每5个目录更新一次状态
                            if (deletedDirs % 5 == 0)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    ShowDeleteStatus($"正在删除目录: {deletedDirs}/{totalDirs} 个目录", false);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"删除目录 {dir.FullName} 失败: {ex.Message}");
                        }
                    }

                    // 最后删除根目录
                    try
                    {
                        // Recursive delete on the root also sweeps up leftovers the loops above
                        // could not remove. If this throws, the method returns false straight
                        // away.
                        dirInfo.Delete(true);
                        deletedDirs++;

                        // 完成状态更新
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowDeleteStatus($"删除完成: {deletedFiles} 个文件, {deletedDirs} 个目录", false);
                        });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"删除根目录 {modPath} 失败: {ex.Message}");
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowDeleteStatus($"删除目录失败: {ex.Message}", false);
                        });
                        return false;
                    }

                    // 确保根目录已被删除
                    bool isDeleted = !Directory.Exists(modPath);

                    if (isDeleted)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowDeleteStatus($"删除完成: {modName}", false);
                        });
                    }

                    return isDeleted;
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"删除MOD失败: {ex.Message}");
                this.Dispatcher.Invoke(() =>
                {
                    ShowDeleteStatus($"删除失败: {ex.Message}", false);
                });
                return false;
            }
        }
        #endregion

        #region mod管理 拖拽
        /// <summary>
        /// Hovering gives the combo box focus. While its drop-down is open, the wheel moves the
        /// selection one item per notch and is marked handled. At either end, or with the list
        /// closed, the event is left for the default handling. Example: at index 0, wheel up does
        /// nothing here.
        /// </summary>
        private void SetupComboBoxMouseWheelSupport(System.Windows.Controls.ComboBox comboBox)
        {
            if (comboBox == null)
                return;

            // 鼠标进入时获得焦点
            comboBox.MouseEnter += (sender, e) =>
            {
                System.Windows.Controls.ComboBox cb = sender as System.Windows.Controls.ComboBox;
                if (cb != null && !cb.IsFocused)
                {
                    cb.Focus();
                }
            };

            // 鼠标滚轮事件
            comboBox.PreviewMouseWheel += (sender, e) =>
            {
                System.Windows.Controls.ComboBox cb = sender as System.Windows.Controls.ComboBox;
                if (cb != null && cb.IsFocused && cb.IsDropDownOpen && cb.Items.Count > 0)
                {
                    int currentSelected = cb.SelectedIndex;

                    if (e.Delta > 0)
                    {
                        if (currentSelected > 0)
                        {
                            cb.SelectedIndex = currentSelected - 1;
                            e.Handled = true;
                        }
                    }
                    else if (e.Delta < 0)
                    {
                        if (currentSelected < cb.Items.Count - 1)
                        {
                            cb.SelectedIndex = currentSelected + 1;
                            e.Handled = true;
                        }
                    }
                }
            };
        }
        /// <summary>
        /// Only drags that carry file paths are accepted, and they show the copy cursor. Other data
        /// falls through unhandled.
        /// </summary>
        private void Border_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;

                // 显示提示
                Grid hintGrid = this.FindName("dropZoneHint") as Grid;
                if (hintGrid != null)
                {
                    hintGrid.Visibility = Visibility.Visible;
                }

                e.Handled = true;
            }
        }

        // 拖拽悬停事件
        private void Border_DragOver(object sender, DragEventArgs e)
        {
            // DragOver runs repeatedly during a drag and must set Effects each time, or the cursor
            // falls back to the default effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        // 拖拽离开事件
        private void Border_DragLeave(object sender, DragEventArgs e)
        {
            // The hint comes back only when no drop is being shown. While a list of dropped items
            // is visible it stays hidden.
            Grid hintGrid = this.FindName("dropZoneHint") as Grid;
            if (droppedFiles.Count == 0 && hintGrid != null)
            {
                hintGrid.Visibility = Visibility.Visible;
            }
            e.Handled = true;
        }

        // 放下文件事件
        private async void Border_Drop(object sender, DragEventArgs e)
        {
            // Every dropped path is listed for display, but ProcessDroppedFilesAsync imports only
            // the first one.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Handled = true;
                return;
            }

            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

            if (files == null || files.Length == 0)
            {
                e.Handled = true;
                return;
            }

            // 清空之前的拖拽文件列表
            droppedFiles.Clear();

            // 添加新的拖拽文件
            foreach (string file in files)
            {
                // A folder is detected by existence first. The extension test is case-insensitive
                // through ToLower, so "Pack.ZIP" counts as Zip.
                var dropItem = new DroppedFileItem
                {
                    FilePath = file,
                    FileName = Path.GetFileName(file),
                    Type = Directory.Exists(file) ? "Folder" :
                          (Path.GetExtension(file).ToLower() == ".zip" ? "Zip" : "File")
                };
                droppedFiles.Add(dropItem);
            }

            // The list is shown before the await, so it stays visible during the copy and is
            // cleared when processing ends.
            UpdateDroppedFilesUI();
            await ProcessDroppedFilesAsync(files);

            e.Handled = true;
        }

        // 更新拖拽文件UI
        private void UpdateDroppedFilesUI()
        {
            // List<T> raises no change notifications. Setting ItemsSource to null and back forces
            // the ListView to re-read droppedFiles.
            Grid hintGrid = this.FindName("dropZoneHint") as Grid;
            ListView listView = this.FindName("lstDroppedFiles") as ListView;

            if (droppedFiles.Count > 0)
            {
                if (hintGrid != null)
                {
                    hintGrid.Visibility = Visibility.Collapsed;
                }
                if (listView != null)
                {
                    // 清空并重新设置ItemsSource
                    listView.ItemsSource = null;
                    listView.ItemsSource = droppedFiles;
                    listView.Visibility = Visibility.Visible;
                }
            }
            else
            {
                if (hintGrid != null)
                {
                    hintGrid.Visibility = Visibility.Visible;
                }
                if (listView != null)
                {
                    listView.Visibility = Visibility.Collapsed;
                }
            }
        }

        // 异步处理拖拽的文件
        private async Task ProcessDroppedFilesAsync(string[] files)
        {
            // Imports one mod: checks that the first path is a folder or zip, takes the mod's
            // folder name from the middle part of the drop's name, and asks before overwriting an
            // existing folder. It then copies or extracts into mods, regenerates the ini, and
            // refreshes the selector, the PVK key list and the explorer. The finally block always
            // empties the drop list.
            if (files == null || files.Length == 0)
                return;

            string sourcePath = files[0];

            try
            {
                // 判断是文件夹还是ZIP文件
                bool isDirectory = Directory.Exists(sourcePath);
                bool isFile = File.Exists(sourcePath);
                // A file with any other extension, or a path that no longer exists, is rejected
                // below with a warning.
                bool isZip = isFile && Path.GetExtension(sourcePath).ToLower() == ".zip";

                if (!isDirectory && !isZip)
                {
                    System.Windows.MessageBox.Show("只支持拖放文件夹或zip压缩包", "不支持的文件类型", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    droppedFiles.Clear();
                    UpdateDroppedFilesUI();
                    return;
                }

                // 获取MOD名称
                string fullModName = isDirectory ?
                    Path.GetFileName(sourcePath) :
                    Path.GetFileNameWithoutExtension(sourcePath);

                // 解析MOD名称
                var (author, modName, version) = ParseModName(fullModName);
                Console.WriteLine($"DEBUG: 原始名称 = {fullModName}");
                Console.WriteLine($"DEBUG: 解析结果 - 作者: {author}, 名称: {modName}, 版本: {version}");
                
                // ParseModName does not throw on an empty name, so this check can come after the
                // parse.
                if (string.IsNullOrEmpty(fullModName))
                {
                    System.Windows.MessageBox.Show("无法获取MOD名称", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    droppedFiles.Clear();
                    UpdateDroppedFilesUI();
                    return;
                }

                // 检查MOD名称是否包含无效字符
                char[] invalidChars = Path.GetInvalidFileNameChars();
                // The name is checked for characters Windows forbids in file names before it is
                // used to build paths.
                foreach (char c in invalidChars)
                {
                    if (fullModName.Contains(c))
                    {
                        System.Windows.MessageBox.Show($"MOD名称包含无效字符: {c}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        droppedFiles.Clear();
                        UpdateDroppedFilesUI();
                        return;
                    }
                }
                // The folder under mods is the middle part of the name. Example: "auth_Swords_2.1"
                // gives "Swords", "auth-Swords" gives "Swords", and "Swords" gives "Swords". Two
                // drops that share a middle part therefore target the same folder and trigger the
                // overwrite prompt.
                string modDirName = ExtractSuffixFromModName(fullModName);
                // 中间部分为空或只有点时，目标会落在mods目录本身或其上级
                if (modDirName.Trim('.', ' ').Length == 0)
                {
                    System.Windows.MessageBox.Show("无法获取MOD名称", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    droppedFiles.Clear();
                    UpdateDroppedFilesUI();
                    return;
                }
                string modsFolder = Path.Combine(gameRootPath, "mods");
                if (!Directory.Exists(modsFolder))
                {
                    Directory.CreateDirectory(modsFolder);
                }

                string targetPath = Path.Combine(modsFolder, modDirName);

                // 检查目标目录是否已存在
                if (Directory.Exists(targetPath))
                {
                    var result = System.Windows.MessageBox.Show($"MOD '{modDirName}' 已存在，是否覆盖？",
                        "确认覆盖", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                    if (result != System.Windows.MessageBoxResult.Yes)
                    {
                        droppedFiles.Clear();
                        UpdateDroppedFilesUI();
                        return;
                    }

                    // The old folder is removed completely before copying, so files from the
                    // previous version do not mix with the new ones.
                    Directory.Delete(targetPath, true);
                }

                Directory.CreateDirectory(targetPath);

                // 处理文件夹
                if (isDirectory)
                {
                    // Empty folders are copied too, so the mod keeps its full folder layout.
                    await CopyAllFilesFromDirectoryAsync(sourcePath, targetPath, copyEmptyDirectories: true);
                }
                // 处理ZIP文件
                else if (isZip)
                {
                    // The full name is passed so the extractor can spot a single wrapper folder
                    // named after the archive.
                    await ProcessDroppedZipArchiveAsync(sourcePath, targetPath, fullModName);
                }

                // 检查是否已存在MOD配置文件
                if (!CheckIfModIniExists(targetPath, modDirName))
                {
                    // 创建新的MOD配置文件（使用完整的MOD名称）
                    CreateModConfigFile(targetPath, fullModName);
                }
                else
                {
                    // 存在配置文件，同样重新生成
                    CreateModConfigFile(targetPath, fullModName);
                }

                // This path matches the name CreateModConfigFile writes, since both come from the
                // same middle part, and it is the folder-named ini that LoadModConfig later looks
                // for.
                string expectedIni = Path.Combine(targetPath, modDirName + ".ini");
                Console.WriteLine($"DEBUG: 期望的INI路径 = {expectedIni}");
                Console.WriteLine($"DEBUG: 文件是否存在 = {File.Exists(expectedIni)}");
                System.Windows.MessageBox.Show($"MOD '{modDirName}'", "添加成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                // The rebuild keeps the current selection by folder name; the new mod is not
                // selected automatically.
                LoadModSelector();
                SyncModListToPVKKeyControl();

                OnModAdded(modDirName);

                // Shows the new folder in the explorer when it exists under the same mods root.
                string fullTargetPath = System.IO.Path.Combine(modsDirectory, modDirName);
                if (Directory.Exists(fullTargetPath))
                {
                    fileExplorerControl.SetCurrentDirectory(fullTargetPath);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"添加MOD失败: {ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                droppedFiles.Clear();
                UpdateDroppedFilesUI();
            }
        }

        // 处理ZIP压缩包
        private async Task ProcessDroppedZipArchiveAsync(string zipPath, string targetPath, string fullModName)
        {
            // Extracts into a fresh GUID-named temp folder, so the extraction never collides with
            // existing files. A single wrapper folder is stripped only when its name equals the
            // derived folder name or the full name. Example: "auth_Swords_1.0.zip" holding only
            // "Swords\…" copies the contents of Swords, while one holding only "Other\…" keeps
            // Other as a subfolder. Any failure is rethrown with an extraction-failed prefix.
            try
            {
                // 1. 解压ZIP到临时目录
                string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempDir);

                try
                {
                    await Task.Run(() =>
                    {
                        // Extraction runs on the thread pool so large archives do not freeze the
                        // window. The copy after it resumes on the calling UI thread.
                        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempDir);
                    });

                    string originalSuffix = ExtractSuffixFromModName(fullModName);

                    string[] rootDirs = Directory.GetDirectories(tempDir);
                    string[] rootFiles = Directory.GetFiles(tempDir);

                    // The wrapper rule needs exactly one folder and no loose files at the
                    // archive's root.
                    if (rootDirs.Length == 1 && rootFiles.Length == 0)
                    {
                        string innerDir = rootDirs[0];
                        string innerDirName = Path.GetFileName(innerDir);

                        if (innerDirName == originalSuffix || innerDirName == fullModName)
                        {
                            await CopyAllFilesFromDirectoryAsync(innerDir, targetPath, copyEmptyDirectories: true);
                        }
                        else
                        {
                            await CopyAllFilesFromDirectoryAsync(tempDir, targetPath, copyEmptyDirectories: true);
                        }
                    }
                    else
                    {
                        await CopyAllFilesFromDirectoryAsync(tempDir, targetPath, copyEmptyDirectories: true);
                    }
                }
                finally
                {
                    // 清理临时目录
                    try
                    {
                        // Removing the temp folder is best effort; a failure here is ignored so it
                        // cannot hide the result of the import.
                        Directory.Delete(tempDir, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"解压ZIP文件失败: {ex.Message}", ex);
            }
        }

        // 完整复制目录内容
        private async Task CopyAllFilesFromDirectoryAsync(string sourcePath, string targetPath, bool copyEmptyDirectories = false)
        {
            // 确保目标目录存在
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }

            // 获取所有文件
            string[] allFiles = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);

            // 复制所有文件
            for (int i = 0; i < allFiles.Length; i++)
            {
                // Each file keeps its path relative to sourcePath. Example: source "C:\t\Swords"
                // with file "C:\t\Swords\maps\a.pak" becomes "target\maps\a.pak". Existing target
                // files are overwritten.
                string sourceFile = allFiles[i];
                string relativePath = GetRelativePath(sourcePath, sourceFile);
                string targetFile = Path.Combine(targetPath, relativePath);

                // 确保目标目录存在
                string targetDir = Path.GetDirectoryName(targetFile);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // 复制文件（保留时间戳）
                File.Copy(sourceFile, targetFile, true);

                // 每10个文件让出一点时间
                if (i % 10 == 0)
                {
                    // The copies themselves run on the calling thread, here the UI thread.
                    // Awaiting a 1 ms delay at i = 0, 10, 20 and so on lets the dispatcher process
                    // input and rendering between batches.
                    await Task.Delay(1);
                }
            }

            // 复制空目录（如果需要）
            if (copyEmptyDirectories)
            {
                // The file pass only creates folders that hold files, so this pass adds the empty
                // ones.
                string[] allDirs = Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories);

                foreach (string sourceDir in allDirs)
                {
                    string relativePath = GetRelativePath(sourcePath, sourceDir);
                    string targetDir = Path.Combine(targetPath, relativePath);

                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                }
            }
        }

        /// <summary>
        /// Splits a drop's name into author, mod name and version; underscores take priority over
        /// hyphens. "a_n_v" gives (a, n, v); "a_n" gives (a, n, "1.0"); "a_n_1_2" gives (a, n,
        /// "1_2"). "a-n-v-x" gives (a, n, v) and drops x. "a-b_c" gives ("a-b", c, "1.0"). A name
        /// with neither separator gives ("Unknown", name, "1.0").
        /// </summary>
        private (string author, string modName, string version) ParseModName(string fullName)
        {
            // 优先按下划线分隔：作者_名称_版本
            if (fullName.Contains("_"))
            {
                // Because the name contains an underscore, Split always returns at least two
                // parts, so one of the three branches below always returns.
                string[] parts = fullName.Split('_');

                if (parts.Length == 3)
                {
                    return (parts[0], parts[1], parts[2]);
                }
                else if (parts.Length == 2)
                {
                    return (parts[0], parts[1], "1.0");
                }
                else if (parts.Length > 3)
                {
                    string author = parts[0];
                    string modName = parts[1];
                    // Everything after the second underscore is put back together, so versions
                    // that themselves contain underscores survive.
                    string version = string.Join("_", parts.Skip(2));
                    return (author, modName, version);
                }
            }

            // 其次按连字符分隔
            if (fullName.Contains("-"))
            {
                string[] parts = fullName.Split('-');

                // The hyphen test above means this is always true; a fourth and later parts are
                // discarded.
                if (parts.Length >= 2)
                {
                    string author = parts[0];
                    string modName = parts[1];
                    string version = parts.Length > 2 ? parts[2] : "1.0";
                    return (author, modName, version);
                }
            }

            return ("Unknown", fullName, "1.0");
        }

        // 从MOD名称中提取后缀
        private string ExtractSuffixFromModName(string modName)
        {
            // The middle part decides both the folder name under mods and the ini file name.
            var (author, suffix, version) = ParseModName(modName);
            return suffix;
        }

        // 检查MOD目录中是否已存在配置文件
        private bool CheckIfModIniExists(string modPath, string fullModName)
        {
            // 获取预期的INI文件名（只包含后缀部分）
            var (author, modName, version) = ParseModName(fullModName);
            // Re-parsing the already-extracted folder name gives back that same name unless the
            // folder name itself contains separators.
            string expectedIniFile = $"{modName}.ini";

            // 只检查正确的INI文件名
            string potentialPath = Path.Combine(modPath, expectedIniFile);
            return File.Exists(potentialPath);
        }

        // 创建单个MOD配置文件
        private void CreateModConfigFile(string modPath, string modName)
        {
            try
            {
                // Writes "<middle part>.ini" into the mod folder, replacing any existing file.
                // Errors are only logged, so a failed write still lets the import report success.
                var (author, fullName, version) = ParseModName(modName);
                // 创建配置文件（使用 名称.ini）
                string iniFileName = $"{fullName}.ini";
                string iniPath = Path.Combine(modPath, iniFileName);

                string content = BuildIniContent(fullName, author, version);

                // Encoding.UTF8 writes a byte order mark, which the template's own header says the
                // ini must have.
                using (var writer = new StreamWriter(iniPath, false, Encoding.UTF8))
                {
                    writer.Write(content);
                }

                Console.WriteLine($"已创建配置文件: {iniPath}");
                Console.WriteLine($"作者: {author}, 名称: {fullName}, 版本: {version}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"创建配置文件失败: {ex.Message}");
            }
        }

        // 构建INI文件内容
        private string BuildIniContent(string modName, string author, string version = "1.0")
        {
            // Every path-search key defaults to 0 and title is set to the middle part, not the
            // full dropped name. Doubled quotes inside the verbatim string produce single quote
            // characters in the file.
            string cleanVersion = CleanVersionString(version);

            string content = $@"#=============================================
#      Meteor MOD 系统配置文件 {modName}.ini
#      注意，此文档必须保存为UTF-8带BOM
#                  云中客。
#=============================================

[ModInfo]
title={modName}
author={author}
version={cleanVersion}
info=《流星蝴蝶剑·net》是由昱泉国际于2002年发行的网络格斗游戏，其开发过程中从暗杀类游戏逐步调整为多人对战模式。游戏采用古龙同名小说背景，以冷兵器格斗为核心玩法，因独特的多人竞技机制被玩家称为""武侠CS""。
image=info.jpg

[ModConfig]
# 路径搜索文件夹配置 (0=使用BASE补全, 1=仅使用MOD自身)
cmodel=0
Common=0
Level=0
music=0
Patch=0
pmodel=0
PScriptLib=0
SFX=0
UserData=0
Waves=0
# 路径搜索文件配置 (0=使用BASE补全, 1=仅使用MOD自身)
ctexture.pak=0
ETexture.pak=0
Meteor.res=0
ptexture.pak=0
TexturePatch.pak=0
UITexture.pak=0
waves.pak=0
user.cfg=0
# 也可以指定单独的文件,
# sn01=0
# snxx=1
";
            return content;
        }

        // 清理版本号中的非法字符
        private string CleanVersionString(string version)
        {
            // Removes characters Windows forbids in file names. Example: "1.0/beta" becomes
            // "1.0beta". A null or empty input, or one with nothing left after cleaning, gives
            // "1.0".
            if (string.IsNullOrEmpty(version))
            {
                return "1.0";
            }

            // 移除非法文件名字符
            char[] invalidChars = Path.GetInvalidFileNameChars();
            StringBuilder cleanVersion = new StringBuilder();

            foreach (char c in version)
            {
                if (!invalidChars.Contains(c))
                {
                    cleanVersion.Append(c);
                }
            }

            return cleanVersion.Length > 0 ? cleanVersion.ToString() : "1.0";
        }

        // 获取相对路径
        private string GetRelativePath(string basePath, string targetPath)
        {
            // Both paths are made absolute. The base gets a trailing separator so that
            // "C:\mods\ab" is not taken as lying inside "C:\mods\a".
            try
            {
                basePath = Path.GetFullPath(basePath);
                targetPath = Path.GetFullPath(targetPath);

                // 确保基础路径以分隔符结尾
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                // 检查目标路径是否在基础路径下
                if (targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Fast path: for a target inside the base, the relative path is just the rest
                    // of the string after the base.
                    return targetPath.Substring(basePath.Length);
                }

                // 如果不在，计算相对路径
                string[] baseParts = basePath.Split(Path.DirectorySeparatorChar);
                string[] targetParts = targetPath.Split(Path.DirectorySeparatorChar);

                // 找到共同的基础路径长度
                int commonLength = 0;
                int minLength = Math.Min(baseParts.Length, targetParts.Length);

                while (commonLength < minLength &&
                       string.Equals(baseParts[commonLength], targetParts[commonLength],
                                    StringComparison.OrdinalIgnoreCase))
                {
                    commonLength++;
                }

                // 构建相对路径
                var relativeParts = new List<string>();

                // 添加需要向上移动的目录（使用..）
                for (int i = commonLength; i < baseParts.Length - 1; i++)
                {
                    relativeParts.Add("..");
                }

                // 添加目标路径的剩余部分
                for (int i = commonLength; i < targetParts.Length; i++)
                {
                    relativeParts.Add(targetParts[i]);
                }

                return string.Join(Path.DirectorySeparatorChar.ToString(), relativeParts);
            }
            catch
            {
                // Any path error falls back to just the file name, which puts the file at the top
                // level of the copy or archive.
                return Path.GetFileName(targetPath);
            }
        }
        public void OnModAdded(string modName)
        {
            // The PVK key list is refreshed here only when its tab is showing. Otherwise
            // TabMain_SelectionChanged refreshes it when that tab is opened.
            if (tabMain.SelectedIndex == 2 && pvkKeyControl != null)
            {
                SyncModListToPVKKeyControl();
            }
        }

        // 添加MOD删除时的联动更新
        public void OnModDeleted(string modName)
        {
            // Runs through Dispatcher.Invoke so callers on any thread can use it. The rebuild
            // restores the selection by folder name. When currentModPath, as left by the selector
            // handler, still names the deleted folder, base is chosen and the explorer moves to
            // the base directory.
            this.Dispatcher.Invoke(() =>
            {
                // 刷新MOD选择器
                LoadModSelector();

                // 如果删除的是当前选中的MOD，切换到base
                if (currentModPath == System.IO.Path.Combine(modsDirectory, modName))
                {
                    foreach (System.Windows.Controls.ComboBoxItem item in cmbModSelector.Items)
                    {
                        if (item.Tag?.ToString() == "base")
                        {
                            cmbModSelector.SelectedItem = item;
                            break;
                        }
                    }

                    fileExplorerControl.SetCurrentDirectory(baseDirectory);
                }
            });
            if (tabMain.SelectedIndex == 2 && pvkKeyControl != null)
            {
                SyncModListToPVKKeyControl();
            }
        }
        #endregion

        private void InitializeModManager()
        {
            // Starts from the base folder so the preloads and the first load have a path before
            // the selector picks one.
            currentModPath = baseDirectory;
    
            // 初始化顺序
            PreloadPVKControl();
            // Both preloads queue work that Invokes back to the UI thread. That work can run only
            // after the constructor returns and the dispatcher is free.
            PreloadPVKKeyControl();
            // The watcher is started before the first selector fill, so changes made while the
            // window opens are not missed.
            InitializeFileSystemWatcher();
            LoadModSelector();

            // Subscribed here, so the startup tab chosen in the Loaded handler already goes
            // through the normal panel switching.
            tabMain.SelectionChanged += TabMain_SelectionChanged;

            if (lstDroppedFiles != null)
            {
                lstDroppedFiles.ItemsSource = droppedFiles;
            }

            currentSortColumn = "Name";
            isSortAscending = true;
        }

        private void InitializeFileSystemWatcher()
        {
            try
            {
                // Watches only the top level of mods for created, deleted and renamed entries, so
                // edits inside a mod folder do not fire. Setting Path to a missing folder throws;
                // the catch then leaves the app running without live refresh.
                modsWatcher = new FileSystemWatcher();
                modsWatcher.Path = modsDirectory;
                modsWatcher.IncludeSubdirectories = false;
                modsWatcher.Created += OnModsDirectoryChanged;
                modsWatcher.Deleted += OnModsDirectoryChanged;
                modsWatcher.Renamed += OnModsDirectoryRenamed;
                modsWatcher.EnableRaisingEvents = true;

                Console.WriteLine($"已启动文件系统监控: {modsDirectory}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化文件系统监控失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Watcher events arrive on a thread-pool thread. Dispatcher.Invoke moves the full selector
        /// rebuild onto the UI thread.
        /// </summary>
        private void OnModsDirectoryChanged(object sender, FileSystemEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                Console.WriteLine($"MOD目录变化: {e.ChangeType} - {e.Name}");
                RefreshModList();
            });
        }

        private void OnModsDirectoryRenamed(object sender, RenamedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                Console.WriteLine($"MOD重命名: {e.OldName} -> {e.Name}");
                RefreshModList();
            });
        }

        /// <summary>
        /// Events are switched off before Dispose, so no callback tries to touch the window after
        /// it has closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // 停止文件系统监控
            if (modsWatcher != null)
            {
                modsWatcher.EnableRaisingEvents = false;
                modsWatcher.Dispose();
            }

            base.OnClosed(e);
        }
        
        #region mod管理打包
        /// <summary>
        /// Packs the selected folder into "author_title_version.zip" in the working directory. The
        /// three parts come from the folder's ini, or from the text boxes when there is no ini. It
        /// asks about overwriting and shows the file count and size before starting. Unsaved
        /// text-box edits are written to the ini first, so they end up in the archive.
        /// </summary>
        private async void BtnShareMod_Click(object sender, RoutedEventArgs e)
        {
            // 1. 确认当前选择的MOD
            if (cmbModSelector.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("请先选择一个MOD", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // 2. 获取当前MOD路径 - 使用已有的currentModPath
            string currentModPath = this.currentModPath;

            if (string.IsNullOrEmpty(currentModPath) || !Directory.Exists(currentModPath))
            {
                System.Windows.MessageBox.Show("当前选中的MOD不存在或路径无效", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // 3. 获取文件夹名称
            string folderName = Path.GetFileName(currentModPath);

            // 4. 从INI文件读取信息
            Dictionary<string, string> iniData = null;
            // The folder-named ini is tried first and base.ini second, so the base folder, whose
            // two candidates are both base.ini, also finds its file.
            string[] possibleIniFiles = new[]
            {
                $"{folderName}.ini",   // 格式: 文件名.ini
                "base.ini"              // base目录的配置文件
            };

            foreach (string iniFile in possibleIniFiles)
            {
                string iniPath = Path.Combine(currentModPath, iniFile);
                if (File.Exists(iniPath))
                {
                    iniData = ReadIniFile(iniPath);
                    break; // 找到第一个存在的INI文件就使用
                }
            }

            // 5. 准备ZIP命名信息
            string authorName, modTitle, modVersion;

            // 如果找到INI文件且包含必要信息，使用INI中的数据
            if (iniData != null)
            {
                // Missing or empty ini values fall back to a placeholder author, the folder name
                // as title, and version "1.0".
                authorName = iniData.ContainsKey("author") && !string.IsNullOrEmpty(iniData["author"])
                            ? iniData["author"]
                            : "未知作者";

                modTitle = iniData.ContainsKey("title") && !string.IsNullOrEmpty(iniData["title"])
                          ? iniData["title"]
                          : folderName; // 备用：使用文件夹名

                modVersion = iniData.ContainsKey("version") && !string.IsNullOrEmpty(iniData["version"])
                            ? iniData["version"]
                            : "1.0";
            }
            else
            {
                // 如果没有INI文件，从文本框获取数据
                authorName = txtModAuthor.Text?.Trim();
                modTitle = txtModTitle.Text?.Trim();
                modVersion = txtModVersion.Text?.Trim();
            }

            // 验证数据
            if (string.IsNullOrEmpty(authorName))
            {
                // 使用默认作者名
                authorName = "昱泉国际";
            }

            if (string.IsNullOrEmpty(modTitle))
            {
                System.Windows.MessageBox.Show("MOD名称不能为空", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(modVersion))
            {
                modVersion = "1.0";
            }

            // 清理非法文件名字符
            authorName = CleanFileName(authorName);
            modTitle = CleanFileName(modTitle);
            modVersion = CleanFileName(modVersion);

            string outputName = $"{authorName}_{modTitle}_{modVersion}.zip";

            // 检查是否包含非法字符
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars)
            {
                if (outputName.Contains(c))
                {
                    System.Windows.MessageBox.Show($"文件名包含无效字符: {c}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
            }

            if (!outputName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                outputName += ".zip";
            }

            // 设置保存位置为当前目录（与.exe同级）
            string currentDir = Directory.GetCurrentDirectory();
            string outputPath = Path.Combine(currentDir, outputName);

            // 如果文件已存在，提示是否覆盖
            if (File.Exists(outputPath))
            {
                var overwriteResult = System.Windows.MessageBox.Show($"文件 {outputName} 已存在，是否覆盖？",
                    "确认覆盖", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                if (overwriteResult != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            // 6. 禁用按钮
            if (isPacking)
            {
                System.Windows.MessageBox.Show("正在打包中，请稍候...", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            if (button != null) button.IsEnabled = false;

            // 7. 二次确认
            try
            {
                // 计算文件总数和大小
                string[] allFiles = Directory.GetFiles(currentModPath, "*.*", SearchOption.AllDirectories);
                long totalSize = 0;
                foreach (string file in allFiles)
                {
                    FileInfo fi = new FileInfo(file);
                    totalSize += fi.Length;
                }

                // 格式化文件大小
                string sizeStr;
                // The thresholds are strict, so exactly 1024 bytes shows as "1024 B" and 5,242,880
                // bytes as "5.00 MB".
                if (totalSize > 1024 * 1024 * 1024)
                    sizeStr = $"{totalSize / (1024.0 * 1024 * 1024):0.00} GB";
                else if (totalSize > 1024 * 1024)
                    sizeStr = $"{totalSize / (1024.0 * 1024):0.00} MB";
                else if (totalSize > 1024)
                    sizeStr = $"{totalSize / 1024.0:0.00} KB";
                else
                    sizeStr = $"{totalSize} B";

                string confirmMessage = $"准备打包 {allFiles.Length} 个文件，总大小约 {sizeStr}。\n" +
                                       "打包过程可能需要较长时间，是否继续？";

                var finalConfirm = System.Windows.MessageBox.Show(confirmMessage,
                    "打包确认", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);

                if (finalConfirm != System.Windows.MessageBoxResult.Yes)
                {
                    // This return is inside the try, so the finally still re-enables the button
                    // and clears isPacking.
                    return;
                }

                // The flag is set only after the last confirmation, so cancelling never leaves it
                // set.
                isPacking = true;
                // 在打包前保存INI文件
                SaveModInfoToIni();
                // 8. 显示打包状态
                ShowPackStatus($"开始打包: {outputName}", false);

                // 9. 执行打包
                bool success = await PackModToZipAsync(currentModPath, outputPath);

                if (success)
                {
                    System.Windows.MessageBox.Show($"MOD已成功打包为 {outputName}！",
                        "打包成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    ShowPackStatus($"打包完成: {outputName}");
                }
                else
                {
                    System.Windows.MessageBox.Show("打包失败，请检查文件权限和磁盘空间",
                        "打包失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    ShowPackStatus("打包失败");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"打包失败: {ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                ShowPackStatus($"打包失败: {ex.Message}");
            }
            finally
            {
                isPacking = false;
                if (button != null) button.IsEnabled = true;
            }
        }
        private void ShowPackStatus(string message, bool autoHide = true)
        {
            // Same structure as ShowDeleteStatus, but with blue for in-progress messages and the
            // pack keywords. Example: the message for 10 of 25 files packed contains the
            // in-progress prefix and shows a blue hourglass.
            if (borderSaveStatus == null) return;

            if (packStatusTimer != null)
            {
                packStatusTimer.Stop();
                packStatusTimer = null;
            }

            if (saveStatusTimer != null)
            {
                saveStatusTimer.Stop();
                saveStatusTimer = null;
            }
            if (borderSaveStatus.Child is System.Windows.Controls.StackPanel stackPanel &&
                stackPanel.Children.Count > 1)
            {

                // 更新图标和文本
                if (stackPanel.Children[0] is System.Windows.Controls.TextBlock iconBlock)
                {
                    if (message.Contains("失败"))
                    {
                        iconBlock.Text = "✗";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    }
                    else if (message.Contains("完成"))
                    {
                        iconBlock.Text = "✓";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                    }
                    else if (message.Contains("开始打包") || message.Contains("正在打包"))
                    {
                        iconBlock.Text = "⏳";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                    }
                    else
                    {
                        iconBlock.Text = "↗️";
                        iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                    }
                }

                if (stackPanel.Children[1] is System.Windows.Controls.TextBlock textBlock)
                {
                    textBlock.Text = message;

                    // 根据消息内容设置文本颜色
                    if (message.Contains("失败"))
                    {
                        textBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    }
                    else if (message.Contains("完成"))
                    {
                        textBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                    }
                    else
                    {
                        textBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                    }
                }
            }

            // 显示状态栏
            borderSaveStatus.Visibility = Visibility.Visible;

            // 如果需要自动隐藏，设置定时器
            if (autoHide)
            {
                packStatusTimer = new System.Windows.Threading.DispatcherTimer();
                packStatusTimer.Interval = TimeSpan.FromSeconds(3);
                packStatusTimer.Tick += (s, args) =>
                {
                    borderSaveStatus.Visibility = Visibility.Collapsed;
                    packStatusTimer.Stop();
                    packStatusTimer = null;
                };
                packStatusTimer.Start();
            }
        }

        // 异步打包MOD为ZIP文件
        private async Task<bool> PackModToZipAsync(string modDirectory, string outputPath)
        {
            // Builds the archive on the thread pool and sends progress to the UI through blocking
            // Dispatcher.Invoke calls. FileMode.Create truncates an existing archive; the
            // overwrite question was asked earlier.
            try
            {
                return await Task.Run(() =>
                {
                    // 更新UI显示开始
                    this.Dispatcher.Invoke(() =>
                    {
                        ShowPackStatus($"正在准备打包...", false);
                    });

                    using (FileStream fs = new FileStream(outputPath, FileMode.Create))
                    using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        // 获取所有文件（包括子目录）
                        var files = Directory.GetFiles(modDirectory, "*.*", SearchOption.AllDirectories)
                                             .Where(f => !f.Equals(outputPath, StringComparison.OrdinalIgnoreCase))
                                             .ToList();

                        int totalFiles = files.Count;
                        int processed = 0;

                        // 更新UI显示总数
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowPackStatus($"正在打包: 0/{totalFiles} 个文件", false);
                        });

                        // 添加所有文件到ZIP
                        foreach (string file in files)
                        {
                            // A file that cannot be read is logged and skipped, and packing
                            // continues with the rest; the pack is then reported as failed.
                            try
                            {
                                string relativePath = GetRelativePath(modDirectory, file);

                                var entry = archive.CreateEntry(relativePath);

                                using (Stream entryStream = entry.Open())
                                using (FileStream fileStream = File.OpenRead(file))
                                {
                                    fileStream.CopyTo(entryStream);
                                }

                                processed++;

                                // 每处理10个文件或者processed等于totalFiles时更新状态
                                if (processed % 10 == 0 || processed == totalFiles)
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        ShowPackStatus($"正在打包: {processed}/{totalFiles} 个文件", false);
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"打包文件 {file} 失败: {ex.Message}");
                                // 继续处理其他文件
                            }
                        }

                        Console.WriteLine($"打包完成: {processed}/{totalFiles} 个文件");

                        // 更新UI最终状态（但不立即隐藏）
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowPackStatus($"打包完成: {processed}/{totalFiles} 个文件", false);
                        });

                        // 有文件未能打包时不算成功
                        if (processed < totalFiles)
                            return false;
                    }

                    // 验证ZIP文件是否创建成功
                    bool isSuccess = File.Exists(outputPath);

                    if (isSuccess)
                    {
                        FileInfo fileInfo = new FileInfo(outputPath);
                        string fileSize = FormatFileSize(fileInfo.Length);

                        // 最终状态更新
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowPackStatus($"打包完成: {fileSize}", false);
                        });
                    }

                    return isSuccess;
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"打包MOD失败: {ex.Message}");
                this.Dispatcher.Invoke(() =>
                {
                    ShowPackStatus($"打包失败: {ex.Message}", false);
                });
                return false;
            }
        }

        // 清理文件名中的非法字符
        private string CleanFileName(string fileName)
        {
            // Null or empty input is returned unchanged; the caller's checks have already replaced
            // empty values.
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            // 移除非法字符
            char[] invalidChars = Path.GetInvalidFileNameChars();
            StringBuilder cleanedName = new StringBuilder();

            foreach (char c in fileName)
            {
                if (!invalidChars.Contains(c))
                {
                    cleanedName.Append(c);
                }
            }

            return cleanedName.ToString().Trim();
        }
        #endregion

        //PVK管理
        #region PVK管理
        private void PreloadPVKControl()
        {
            // Task.Run takes the lock off the UI thread, and the body Invokes back because
            // controls must be created and touched on the UI thread. The markup names
            // pvkManagementControl, so InitializeComponent has already assigned it and the
            // creation branch runs only if that field is null. Errors are swallowed.
            Task.Run(() =>
            {
                lock (preloadLock)
                {
                    if (!isPVKControlPreloaded)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                if (pvkManagementControl == null)
                                {
                                    pvkManagementControl = new PVKManagementControl();
                                    // 设置为不可见，预加载到内存
                                    pvkManagementControl.Visibility = Visibility.Collapsed;
                                    pvkManagementControl.SetCurrentModPath(currentModPath);
                                    pvkManagementControl.InitializeWithModPath(currentModPath);
                                }
                                isPVKControlPreloaded = true;
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                }
            });
        }
        /// <summary>
        /// Uses the same lock and reads the same flag, but never sets it. Its body therefore runs
        /// only when it takes the lock before PreloadPVKControl's Invoke has set the flag. As with
        /// the other preload, the markup has already assigned pvkKeyControl.
        /// </summary>
        private void PreloadPVKKeyControl()
        {
            Task.Run(() =>
            {
                lock (preloadLock)
                {
                    if (!isPVKControlPreloaded)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                if (pvkKeyControl == null)
                                {
                                    pvkKeyControl = new PVKKeyControl();
                                    // 设置为不可见，预加载到内存
                                    pvkKeyControl.Visibility = Visibility.Collapsed;
                                    pvkKeyControl.SetCurrentModPath(currentModPath);
                                    pvkKeyControl.InitializeWithModPath(currentModPath);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                }
            });
        }

        #endregion

        //MOD管理
        #region mod管理模块
        private void ModLoaderWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread with the mod path as the argument. A null or empty
            // argument leaves e.Result null, and the completion handler then returns without doing
            // anything. Exceptions inside the try are turned into an Error string instead of
            // failing the worker.
            string modPath = e.Argument as string;
            if (string.IsNullOrEmpty(modPath))
                return;

            try
            {
                var modInfo = LoadModConfigBackground(modPath);
                var fileItems = LoadFileListBackground(modPath);

                e.Result = new LoadModResult
                {
                    ModPath = modPath,
                    ModInfo = modInfo,
                    FileItems = fileItems
                };
            }
            catch (Exception ex)
            {
                e.Result = new LoadModResult { Error = ex.Message };
            }
        }

        /// <summary>
        /// "base" comes first when that folder exists, followed by every subfolder of mods by
        /// folder name in the order the file system returns them. Any error returns whatever was
        /// collected so far.
        /// </summary>
        private List<string> GetAllModList()
        {
            var modList = new List<string>();

            try
            {
                // 添加base目录
                if (Directory.Exists(baseDirectory))
                {
                    modList.Add("base");
                }

                // 添加mods目录下的所有MOD
                if (Directory.Exists(modsDirectory))
                {
                    string[] modDirs = Directory.GetDirectories(modsDirectory);
                    foreach (string modDir in modDirs)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(modDir);
                        modList.Add(dirInfo.Name);
                    }
                }
            }
            catch (Exception)
            {
            }

            return modList;
        }

        /// <summary>
        /// Sends the plain folder-name list, not the display titles. A missing control or any error
        /// is ignored.
        /// </summary>
        private void SyncModListToPVKKeyControl()
        {
            try
            {
                var modList = GetAllModList();

                // 直接同步给PVKKeyControl
                if (pvkKeyControl != null)
                {
                    pvkKeyControl.SyncModListFromMainWindow(modList);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// e.Error is set only when DoWork throws outside its own try; caught errors arrive in
        /// loadResult.Error. On success currentModPath moves to the loaded path before the text
        /// boxes and image are filled.
        /// </summary>
        private void ModLoaderWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                System.Windows.MessageBox.Show($"加载MOD时出错: {e.Error.Message}", "错误",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            var loadResult = e.Result as LoadModResult;
            if (loadResult == null)
                return;

            if (!string.IsNullOrEmpty(loadResult.Error))
            {
                System.Windows.MessageBox.Show($"加载MOD时出错: {loadResult.Error}", "错误",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            currentModPath = loadResult.ModPath;

            // 只更新UI，其他控件通过文件系统监控自动更新
            UpdateModInfoUI(loadResult.ModInfo);

            // 只更新当前路径，其他控件会通过文件系统监控收到通知
            if (pvkManagementControl != null)
            {
                pvkManagementControl.SetCurrentModPath(currentModPath);
            }
        }

        /// <summary>
        /// Reads only "&lt;folder&gt;.ini". "description" wins over "info" for the description
        /// field. Missing keys get defaults, and a read error leaves the fields as ModInfos
        /// constructs them.
        /// </summary>
        private ModInfos LoadModConfigBackground(string modPath)
        {
            ModInfos modInfo = new ModInfos();
            try
            {
                string folderName = Path.GetFileName(modPath);

                string possibleIniFile = $"{folderName}.ini";
                string iniPath = Path.Combine(modPath, possibleIniFile);

                if (File.Exists(iniPath))
                {
                    var iniData = ReadIniFileBackground(iniPath);

                    // 从[ModInfo]节点读取
                    modInfo.Title = iniData.ContainsKey("title") ? iniData["title"] : folderName;
                    modInfo.Version = iniData.ContainsKey("version") ? iniData["version"] : "1.0";
                    modInfo.Author = iniData.ContainsKey("author") ? iniData["author"] : "未知作者";
                    modInfo.Info = iniData.ContainsKey("description") ? iniData["description"] :
                                  (iniData.ContainsKey("info") ? iniData["info"] : "暂无描述");
                }
                else
                {
                    // 如果没有配置文件，使用文件夹名称
                    modInfo.Title = folderName;
                    modInfo.Version = "1.0";
                    modInfo.Author = "未知作者";
                    modInfo.Info = "暂无描述信息";
                }
            }
            catch (Exception)
            {
                // 忽略错误，使用默认值
            }
            return modInfo;
        }

        /// <summary>
        /// A "[..]" entry pointing at the parent folder is added only when the listed path differs
        /// from currentModPath, that is, when a subfolder is being browsed. Folder names are
        /// wrapped in brackets and the list is sorted at the end. Any error returns the entries
        /// gathered so far.
        /// </summary>
        private List<FileItem> LoadFileListBackground(string modPath)
        {
            var items = new List<FileItem>();

            try
            {
                if (!Directory.Exists(modPath))
                    return items;

                if (modPath != currentModPath)
                {
                    items.Add(new FileItem
                    {
                        Name = "[..]",
                        LastWriteTime = "",
                        Size = "",
                        Type = "上级目录",
                        FullPath = Directory.GetParent(modPath)?.FullName,
                        IsDirectory = true,
                        LastWriteTimeRaw = DateTime.MinValue,
                        SizeInBytes = 0
                    });
                }

                string[] directories = Directory.GetDirectories(modPath);
                string[] directoryFiles = Directory.GetFiles(modPath);

                foreach (string dir in directories)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(dir);
                    items.Add(new FileItem
                    {
                        Name = $"[{dirInfo.Name}]",
                        LastWriteTime = dirInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        Size = "",
                        Type = "文件夹",
                        FullPath = dir,
                        IsDirectory = true,
                        LastWriteTimeRaw = dirInfo.LastWriteTime,
                        SizeInBytes = 0
                    });
                }

                foreach (string file in directoryFiles)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    items.Add(new FileItem
                    {
                        Name = fileInfo.Name,
                        LastWriteTime = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        Size = FormatFileSize(fileInfo.Length),
                        Type = GetFileType(fileInfo.Extension),
                        FullPath = file,
                        IsDirectory = false,
                        LastWriteTimeRaw = fileInfo.LastWriteTime,
                        SizeInBytes = fileInfo.Length
                    });
                }

                items = SortFileListBackground(items);
            }
            catch (Exception)
            {
                // 忽略错误
            }
            return items;
        }
        /// <summary>
        /// Folders always come before files, whatever the direction. Within each group the current
        /// column decides the order. "[..]" has the minimum time and size, so it leads the folders
        /// in ascending time or size order. An unknown column key returns the list unsorted.
        /// </summary>
        private List<FileItem> SortFileListBackground(List<FileItem> items)
        {
            if (items.Count == 0)
                return items;

            switch (currentSortColumn)
            {
                case "Name":
                    if (isSortAscending)
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenBy(x => x.Name).ToList();
                    else
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenByDescending(x => x.Name).ToList();
                case "LastWriteTime":
                    if (isSortAscending)
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenBy(x => x.LastWriteTimeRaw).ToList();
                    else
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenByDescending(x => x.LastWriteTimeRaw).ToList();
                case "Size":
                    if (isSortAscending)
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenBy(x => x.SizeInBytes).ToList();
                    else
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenByDescending(x => x.SizeInBytes).ToList();
                case "Type":
                    if (isSortAscending)
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenBy(x => x.Type).ToList();
                    else
                        return items.OrderBy(x => x.IsDirectory ? 0 : 1).ThenByDescending(x => x.Type).ToList();
                default:
                    return items;
            }
        }

        /// <summary>
        /// The image is loaded from currentModPath, which the completion handler has just set to
        /// the loaded path.
        /// </summary>
        private void UpdateModInfoUI(ModInfos modInfo)
        {
            txtModTitle.Text = modInfo.Title;
            txtModVersion.Text = modInfo.Version;
            txtModAuthor.Text = modInfo.Author;
            txtModInfo.Text = modInfo.Info;
            LoadModImage(currentModPath, Path.GetFileName(currentModPath));
        }

        /// <summary>
        /// Clicking the same column again flips the direction; a new column starts ascending. Only
        /// the fields change, and the next list load applies them.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var headerClicked = sender as GridViewColumnHeader;
            if (headerClicked != null && headerClicked.Tag != null)
            {
                string columnKey = headerClicked.Tag.ToString();

                if (currentSortColumn == columnKey)
                {
                    isSortAscending = !isSortAscending;
                }
                else
                {
                    currentSortColumn = columnKey;
                    isSortAscending = true;
                }
            }
        }

        /// <summary>
        /// Items.Clear in LoadModSelector raises this handler with no selection, which is ignored.
        /// Otherwise the item's Tag decides the path: "base" maps to the base folder, any other
        /// name to mods\&lt;name&gt;. The ini, the explorer and the PVK control are then updated to
        /// that path.
        /// </summary>
        private void CmbModSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = cmbModSelector.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                string modFolderName = selectedItem.Tag?.ToString();

                string modPath;
                if (modFolderName == "base")
                {
                    modPath = baseDirectory;
                }
                else
                {
                    modPath = System.IO.Path.Combine(modsDirectory, modFolderName);
                }

                currentModPath = modPath;

                LoadModConfig(currentModPath);
                fileExplorerControl.SetCurrentDirectory(currentModPath);

                if (pvkManagementControl != null)
                {
                    pvkManagementControl.SetCurrentModPath(currentModPath);
                }
                if (tabMain.SelectedIndex == 2 && pvkKeyControl != null)
                {
                    SyncModListToPVKKeyControl();
                }
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another process holds it open for
        /// writing. Section headers are not tracked, so a key that appears again in a later section
        /// replaces the earlier value. Keys are lowercased. Lines starting with "=" are skipped
        /// because the index must be above 0. Example: "Title = X" stores "title" → "X".
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> ReadIniFileBackground(string filePath)
        {
            var dict = new System.Collections.Generic.Dictionary<string, string>();

            try
            {
                if (!System.IO.File.Exists(filePath))
                    return dict;

                using (var fs = new FileStream(filePath, System.IO.FileMode.Open,
                         FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string originalLine = line.Trim();

                        if (string.IsNullOrEmpty(originalLine) ||
                            originalLine.StartsWith(";") ||
                            originalLine.StartsWith("#"))
                        {
                            continue;
                        }

                        int equalIndex = originalLine.IndexOf('=');

                        if (equalIndex > 0)
                        {
                            string key = originalLine.Substring(0, equalIndex).Trim().ToLower();
                            string value = originalLine.Substring(equalIndex + 1).Trim();
                            dict[key] = value;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略错误
            }

            return dict;
        }
        
        #endregion

        #region 切换模块
        /// <summary>
        /// Hides all four panels and shows the selected one. The window is 980 tall only on the mod
        /// tab with settings expanded, and 600 otherwise. The tab strip and the direct callers both
        /// come through here; the arguments are never read, so nulls are fine.
        /// </summary>
        private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tabModManagement.Visibility = Visibility.Collapsed;
            tabPVKManagement.Visibility = Visibility.Collapsed;
            tabPVKKey.Visibility = Visibility.Collapsed;
            tabHelpAbout.Visibility = Visibility.Collapsed;

            if (tabMain.SelectedIndex == 0)
            {
                tabModManagement.Visibility = Visibility.Visible;

                if (pvkKeyControl != null)
                {
                    pvkKeyControl.Visibility = Visibility.Collapsed;
                }

                this.Height = isSettingsExpanded ? 980 : 600;
            }
            else if (tabMain.SelectedIndex == 1)
            {
                tabPVKManagement.Visibility = Visibility.Visible;

                if (pvkKeyControl != null)
                {
                    pvkKeyControl.Visibility = Visibility.Collapsed;
                }
                SwitchToPVKManagementInstantly();
            }
            else if (tabMain.SelectedIndex == 2)
            {
                // The key list is synced before the panel becomes visible, so it does not briefly
                // show an old list.
                SyncModListToPVKKeyControl();
                tabPVKKey.Visibility = Visibility.Visible;
    
                if (pvkKeyControl != null)
                {
                    pvkKeyControl.Visibility = Visibility.Visible;
                }

                this.Height = 600;
                SwitchToPVKKeyInstantly();
            }
            else if (tabMain.SelectedIndex == 3)
            {
                tabHelpAbout.Visibility = Visibility.Visible;
    
                if (pvkKeyControl != null)
                {
                    pvkKeyControl.Visibility = Visibility.Collapsed;
                }

                this.Height = 600;
            }

            ShowFloatingTab(tabMain.SelectedIndex);
        }
        /// <summary>
        /// Shows the key control at once and queues another list sync at Background priority, after
        /// the current layout pass.
        /// </summary>
        private void SwitchToPVKKeyInstantly()
        {
            if (pvkKeyControl != null)
            {
                pvkKeyControl.Visibility = Visibility.Visible;
                this.Height = 600;

                // 异步更新MOD列表，不阻塞UI
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SyncModListToPVKKeyControl();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        /// <summary>
        /// The work is sent to the thread pool but immediately Invoked back, so
        /// InitializeWithModPath runs on the UI thread after the current handler finishes. Errors
        /// are swallowed.
        /// </summary>
        private void SwitchToPVKManagementInstantly()
        {
            if (pvkManagementControl != null)
            {
                pvkManagementControl.Visibility = Visibility.Visible;
                this.Height = 600;

                System.Threading.Tasks.Task.Run(() =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            pvkManagementControl.InitializeWithModPath(currentModPath);
                        }
                        catch (Exception)
                        {
                        }
                    });
                });
            }
        }
        #endregion

        /// <summary>
        /// Remembers the selected folder name, then refills the list: base first, then each mod
        /// shown as "title - author", with the folder name added in brackets when the title
        /// differs. Example: folder Swords whose ini has title "Blade Set" and author "x" shows as
        /// "Blade Set - x (Swords)". Restoring the selection raises SelectionChanged again, which
        /// reloads the text boxes from disk and discards unsaved edits.
        /// </summary>
        private void LoadModSelector()
        {
            string savedSelection = null;
            if (cmbModSelector.SelectedItem != null)
            {
                var selectedItem = cmbModSelector.SelectedItem as ComboBoxItem;
                if (selectedItem?.Tag != null)
                {
                    savedSelection = selectedItem.Tag.ToString();
                }
            }

            cmbModSelector.Items.Clear();

            if (Directory.Exists(baseDirectory))
            {
                var baseItem = new ComboBoxItem
                {
                    Content = "base",
                    Tag = "base"
                };
                cmbModSelector.Items.Add(baseItem);
            }

            if (Directory.Exists(modsDirectory))
            {
                string[] modDirs = Directory.GetDirectories(modsDirectory);
                foreach (string modDir in modDirs)
                {
                    // 获取文件夹名
                    string modFolderName = new DirectoryInfo(modDir).Name;

                    string modTitle = modFolderName;
                    string modAuthor = "未知作者";

                    // Same search order as sharing: the folder-named ini first, then base.ini.
                    string[] possibleIniFiles = new[]
                    {
                        $"{modFolderName}.ini",
                        "base.ini"
                    };

                    foreach (string iniFile in possibleIniFiles)
                    {
                        string iniPath = Path.Combine(modDir, iniFile);
                        if (File.Exists(iniPath))
                        {
                            var iniData = ReadIniFile(iniPath);
                            if (iniData.ContainsKey("title") && !string.IsNullOrEmpty(iniData["title"]))
                            {
                                modTitle = iniData["title"];
                            }
                            if (iniData.ContainsKey("author") && !string.IsNullOrEmpty(iniData["author"]))
                            {
                                modAuthor = iniData["author"];
                            }
                            break; // 找到第一个存在的INI文件就使用
                        }
                    }

                    string displayName = modTitle == modFolderName ?
                        $"{modTitle} - {modAuthor}" :
                        $"{modTitle} - {modAuthor} ({modFolderName})";

                    var item = new ComboBoxItem
                    {
                        Content = displayName,
                        Tag = modFolderName,
                        ToolTip = $"路径: {modDir}"
                    };
                    cmbModSelector.Items.Add(item);
                }
            }

            if (!string.IsNullOrEmpty(savedSelection))
            {
                foreach (ComboBoxItem item in cmbModSelector.Items)
                {
                    if (item.Tag?.ToString() == savedSelection)
                    {
                        cmbModSelector.SelectedItem = item;
                        break;
                    }
                }
            }

            if (cmbModSelector.SelectedItem == null && cmbModSelector.Items.Count > 0)
            {
                cmbModSelector.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// LoadModSelector already falls back to the first item. This branch sets the path and
        /// reloads the config the same way the selector handler does.
        /// </summary>
        public void RefreshModList()
        {
            LoadModSelector();
            SyncModListToPVKKeyControl();
            if (cmbModSelector.SelectedItem == null && cmbModSelector.Items.Count > 0)
            {
                cmbModSelector.SelectedIndex = 0;
                var selectedItem = cmbModSelector.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    string modFolderName = selectedItem.Tag?.ToString();
                    if (modFolderName == "base")
                    {
                        currentModPath = baseDirectory;
                    }
                    else
                    {
                        currentModPath = System.IO.Path.Combine(modsDirectory, modFolderName);
                    }
                    LoadModConfig(currentModPath);
                }
            }
        }

        /// <summary>
        /// Unlike ReadIniFile, this tracks sections and keeps only [ModInfo] values. Key matching
        /// is case-sensitive, so "Title=" is ignored. Read errors are logged and return the fields
        /// as ModInfos constructs them.
        /// </summary>
        private ModInfos ReadModInfo(string iniFilePath)
        {
            ModInfos modInfo = new ModInfos();
            try
            {
                string[] lines = File.ReadAllLines(iniFilePath);
                string currentSection = "";

                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();

                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;

                    if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                    {
                        currentSection = trimmedLine.Trim('[', ']');
                        continue;
                    }

                    string[] parts = trimmedLine.Split(new char[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim();
                        string value = parts[1].Trim();

                        if (currentSection == "ModInfo")
                        {
                            switch (key)
                            {
                                case "title":
                                    modInfo.Title = value;
                                    break;
                                case "author":
                                    modInfo.Author = value;
                                    break;
                                case "version":
                                    modInfo.Version = value;
                                    break;

                                case "info":
                                    modInfo.Info = value;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取MOD信息失败: {ex.Message}");
            }
            return modInfo;
        }


        /// <summary>
        /// Clears the fields first, so they are blank rather than stale if something throws later.
        /// The base folder maps to base.ini, which is the same as its folder name plus ".ini".
        /// currentIniFilePath is set only when the file exists.
        /// </summary>
        private void LoadModConfig(string modPath)
        {
            try
            {
                ClearModConfig();

                string folderName = Path.GetFileName(modPath);

                // 确定配置文件名和路径
                string iniFileName;
                if (folderName == "base")
                {
                    iniFileName = "base.ini";
                }
                else
                {
                    iniFileName = $"{folderName}.ini";
                }

                string iniPath = Path.Combine(modPath, iniFileName);

                if (File.Exists(iniPath))
                {
                    currentIniFilePath = iniPath;
                    Dictionary<string, string> iniData = ReadIniFile(iniPath);

                    txtModTitle.Text = iniData.ContainsKey("title") ? iniData["title"] : folderName;
                    txtModVersion.Text = iniData.ContainsKey("version") ? iniData["version"] : "1.0";
                    txtModAuthor.Text = iniData.ContainsKey("author") ? iniData["author"] : "未知作者";

                    // 优先使用 description 字段，其次 info 字段
                    txtModInfo.Text = iniData.ContainsKey("description") ? iniData["description"] :
                                     (iniData.ContainsKey("info") ? iniData["info"] : "暂无描述");

                    // 路径搜索设置显示INI中保存的值
                    foreach (var pair in dynamicComboBoxes)
                    {
                        if (iniData.ContainsKey(pair.Key.ToLower()))
                        {
                            SetComboBoxSelection(pair.Value, iniData[pair.Key.ToLower()]);
                        }
                    }
                }
                else
                {
                    // 如果没有配置文件，使用文件夹名称作为Title
                    txtModTitle.Text = folderName;
                    txtModVersion.Text = "1.0";
                    txtModAuthor.Text = "未知作者";
                    txtModInfo.Text = "暂无描述信息";
                    currentIniFilePath = null;
                }
                LoadModImage(modPath, folderName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"加载MOD配置时出错: {ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The placeholder is shown first. info.jpg wins, then png, jpeg, bmp and gif in that
        /// order. CacheOption OnLoad decodes the whole image at EndInit and releases the file, so
        /// the folder can be deleted or the image replaced while it is on screen. A decode error
        /// brings the placeholder back.
        /// </summary>
        private void LoadModImage(string modPath, string folderName)
        {
            try
            {
                imgModImage.Visibility = Visibility.Collapsed;
                modImagePlaceholder.Visibility = Visibility.Visible;

                string infoJpgPath = Path.Combine(modPath, "info.jpg");
                if (File.Exists(infoJpgPath))
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(infoJpgPath);
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    imgModImage.Source = bitmap;
                    imgModImage.Visibility = Visibility.Visible;
                    modImagePlaceholder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    string[] extensions = { ".png", ".jpeg", ".bmp", ".gif" };
                    foreach (string ext in extensions)
                    {
                        string imagePath = Path.Combine(modPath, "info" + ext);
                        if (File.Exists(imagePath))
                        {
                            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            bitmap.BeginInit();
                            bitmap.UriSource = new Uri(imagePath);
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.EndInit();
                            imgModImage.Source = bitmap;
                            imgModImage.Visibility = Visibility.Visible;
                            modImagePlaceholder.Visibility = Visibility.Collapsed;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载MOD图片失败: {ex.Message}");
                imgModImage.Visibility = Visibility.Collapsed;
                modImagePlaceholder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Ignores sections and lowercases keys. Splitting at the first "=" only keeps later equals
        /// signs in the value, so "info=a=b" gives "a=b". A line starting with "=" is stored under
        /// an empty key. File.ReadAllLines detects and strips a UTF-8 byte order mark.
        /// </summary>
        private Dictionary<string, string> ReadIniFile(string filePath)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            try
            {
                string[] lines = File.ReadAllLines(filePath);
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    if (!string.IsNullOrEmpty(trimmedLine) && !trimmedLine.StartsWith(";") && !trimmedLine.StartsWith("#"))
                    {
                        var parts = trimmedLine.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim().ToLower();
                            string value = parts[1].Trim();
                            dict[key] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取INI文件失败: {ex.Message}");
            }
            return dict;
        }

        /// <summary>
        /// Example: ".pak" gives "PAK" plus the file suffix; a file without an extension gets only
        /// the suffix.
        /// </summary>
        internal static string GetFileType(string extension)
        {
            return extension.ToUpper().TrimStart('.') + "文件";
        }

        /// <summary>
        /// Returns null while the settings panel is closed, because the dictionary is empty then.
        /// </summary>
        private ComboBox GetComboBoxByKey(string key)
        {
            if (dynamicComboBoxes.ContainsKey(key))
            {
                return dynamicComboBoxes[key];
            }
            return null;
        }

        /// <summary>
        /// Resets every path-search combo box to "0". LoadModConfig calls this first, so a key the
        /// ini lacks shows "0".
        /// </summary>
        private void ClearModConfig()
        {
            txtModTitle.Text = "";
            txtModAuthor.Text = "";
            txtModVersion.Text = "";
            txtModInfo.Text = "";
            currentIniFilePath = null;

            foreach (var comboBox in dynamicComboBoxes.Values)
            {
                if (comboBox != null)
                {
                    SetComboBoxSelection(comboBox, "0");
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Saves to the folder's own <folder>.ini, the file LoadModConfig reads (base.ini for the
        /// base folder). The whole file is rewritten from the form.
        /// </summary>
        private void BtnSaveModConfig_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentModPath))
            {
                System.Windows.MessageBox.Show("请先选择一个MOD", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                string iniPath = Path.Combine(currentModPath, Path.GetFileName(currentModPath) + ".ini");

                SaveModConfig(iniPath);
                System.Windows.MessageBox.Show("配置保存成功！", "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"保存配置时出错: {ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnReloadModConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(currentModPath))
            {
                LoadModConfig(currentModPath);
            }
        }

        /// <summary>
        /// Rebuilds the whole file from a fixed template, the text boxes and the combo boxes, so
        /// comments or keys not in the template are lost. A missing combo box, as when the settings
        /// panel is closed, keeps the value the ini holds, or "0" when it has none. Encoding.UTF8
        /// writes a byte order mark.
        /// </summary>
        private void SaveModConfig(string iniFilePath)
        {
            Dictionary<string, string> savedData = File.Exists(iniFilePath) ? ReadIniFile(iniFilePath) : new Dictionary<string, string>();
            string GetConfigValue(string key) => GetComboBoxByKey(key) != null ? GetComboBoxValue(GetComboBoxByKey(key))
                : (savedData.ContainsKey(key.ToLower()) ? savedData[key.ToLower()] : "0");

            List<string> lines = new List<string>
            {
                "#=============================================",
                "#      Meteor MOD 系统配置文件mod.ini",
                "#      注意，此文档必须保存为UTF-8带BOM",
                "#                  云中客。",
                "#=============================================",
                "",
                "[ModInfo]",
                $"title={txtModTitle.Text}",
                $"author={txtModAuthor.Text}",
                $"version={txtModVersion.Text}",
                $"info={txtModInfo.Text}",
                "image=info.jpg",
                "",
                "[ModConfig]",
                "# 路径搜索文件夹配置 (0=使用BASE补全, 1=仅使用MOD自身)",
                $"cmodel={GetConfigValue("cmodel")}",
                $"Common={GetConfigValue("Common")}",
                $"Level={GetConfigValue("Level")}",
                $"music={GetConfigValue("music")}",
                $"Patch={GetConfigValue("Patch")}",
                $"pmodel={GetConfigValue("pmodel")}",
                $"PScriptLib={GetConfigValue("PScriptLib")}",
                $"SFX={GetConfigValue("SFX")}",
                $"UserData={GetConfigValue("UserData")}",
                $"Waves={GetConfigValue("Waves")}",
                "# 路径搜索文件配置 (0=使用BASE补全, 1=仅使用MOD自身)",
                $"ctexture.pak={GetConfigValue("ctexture.pak")}",
                $"ETexture.pak={GetConfigValue("ETexture.pak")}",
                $"Meteor.res={GetConfigValue("Meteor.res")}",
                $"ptexture.pak={GetConfigValue("ptexture.pak")}",
                $"TexturePatch.pak={GetConfigValue("TexturePatch.pak")}",
                $"UITexture.pak={GetConfigValue("UITexture.pak")}",
                $"waves.pak={GetConfigValue("waves.pak")}",
                $"user.cfg={GetConfigValue("user.cfg")}",
                "# 也可以指定单独的文件,",
                "# sn01=0",
                "# snxx=1",
            };

            File.WriteAllLines(iniFilePath, lines, Encoding.UTF8);
        }

        /// <summary>
        /// Both directions first save the current form to the folder's own ini, then switch the
        /// panel. Opening sets the height to 980 and builds the combo boxes; closing returns to 600
        /// and clears them. A save error is shown but does not stop the toggle.
        /// </summary>
        private void BtnToggleSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!isSettingsExpanded)
            {
                try
                {
                    UpdateComboBoxValuesFromUI();

                    if (!string.IsNullOrEmpty(currentModPath))
                    {
                        string iniPath = Path.Combine(currentModPath, Path.GetFileName(currentModPath) + ".ini");
                        SaveModConfig(iniPath);
                        ShowSaveStatus("保存成功！", true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"自动保存配置时出错: {ex.Message}");
                    System.Windows.MessageBox.Show($"保存配置时出现错误: {ex.Message}", "保存失败",
                                  System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                this.Height = 980;
                isSettingsExpanded = true;
                ShowModSettings();
            }
            else
            {
                try
                {
                    UpdateComboBoxValuesFromUI();

                    if (!string.IsNullOrEmpty(currentModPath))
                    {
                        string iniPath = Path.Combine(currentModPath, Path.GetFileName(currentModPath) + ".ini");
                        SaveModConfig(iniPath);
                        ShowSaveStatus("保存成功！", true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"自动保存配置时出错: {ex.Message}");
                    System.Windows.MessageBox.Show($"保存配置时出现错误: {ex.Message}", "保存失败",
                                  System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }

                this.Height = 600;
                isSettingsExpanded = false;
                HideModSettings();
            }
        }

        /// <summary>
        /// Always shows a green check with the given message and hides it after 2 seconds. It stops
        /// any pending pack or delete hide first.
        /// </summary>
        private void ShowSaveStatus(string message = "保存成功！", bool autoHide = true)
        {
            if (borderSaveStatus == null) return;

            if (packStatusTimer != null)
            {
                packStatusTimer.Stop();
                packStatusTimer = null;
            }
            if (saveStatusTimer != null)
            {
                saveStatusTimer.Stop();
                saveStatusTimer = null;
            }
            if (borderSaveStatus.Child is System.Windows.Controls.StackPanel stackPanel &&
                stackPanel.Children.Count > 1)
            {
                if (stackPanel.Children[0] is System.Windows.Controls.TextBlock iconBlock)
                {
                    iconBlock.Text = "✓";
                    iconBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                }
                if (stackPanel.Children[1] is System.Windows.Controls.TextBlock textBlock)
                {
                    textBlock.Text = message;
                    textBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                }
            }

            borderSaveStatus.Visibility = Visibility.Visible;
            if (autoHide)
            {
                saveStatusTimer = new System.Windows.Threading.DispatcherTimer();
                saveStatusTimer.Interval = TimeSpan.FromSeconds(2);
                saveStatusTimer.Tick += (s, args) =>
                {
                    borderSaveStatus.Visibility = Visibility.Collapsed;
                    saveStatusTimer.Stop();
                    saveStatusTimer = null;
                };

                saveStatusTimer.Start();
            }
        }

        /// <summary>
        /// ShowSaveStatus() with no arguments binds to the parameterless overload, not to the one
        /// whose parameters are all optional. So this also rebuilds the selector and keeps the old
        /// status text.
        /// </summary>
        private void SaveCurrentModConfig()
        {
            try
            {
                UpdateComboBoxValuesFromUI();

                if (!string.IsNullOrEmpty(currentModPath))
                {
                    string iniPath = Path.Combine(currentModPath, Path.GetFileName(currentModPath) + ".ini");
                    SaveModConfig(iniPath);
                    ShowSaveStatus();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"自动保存配置时出错: {ex.Message}");
                System.Windows.MessageBox.Show($"保存配置时出现错误: {ex.Message}", "保存失败",
                              System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Invoking an empty action at Background priority from the UI thread makes the dispatcher
        /// first process pending higher-priority work, such as input and layout. Selection changes
        /// are applied before the combo values are read.
        /// </summary>
        private void UpdateComboBoxValuesFromUI()
        {
            this.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds the settings panel in code: 10 folder keys and 8 file keys, each a combo box with
        /// items tagged "0" and "1". Each box is registered under its ini key, and the panel is put
        /// into scrollViewerSettings. The final LoadModConfig sets every new box to the ini's
        /// value, or "0" when it has none. FindResource throws if any named style is missing.
        /// </summary>
        private void ShowModSettings()
        {
            dynamicComboBoxes.Clear();

            var borderModSettings = new Border
            {
                Style = (Style)FindResource("ModernCard"),
                Margin = new Thickness(10, 10, 10, 10),
                VerticalAlignment = VerticalAlignment.Top,
                Name = "borderModSettings"
            };

            var stackPanel = new System.Windows.Controls.StackPanel();

            var settingsTitle = new System.Windows.Controls.TextBlock
            {
                Text = "⚙️ MOD主设置",
                Style = (Style)FindResource("SubtitleText"),
                Margin = new Thickness(0, 0, 0, 15)
            };
            stackPanel.Children.Add(settingsTitle);

            var settingsInfo = new System.Windows.Controls.TextBlock
            {
                Text = "0 缺省BASE,1 MOD自带",
                Style = (Style)FindResource("BodyText"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            stackPanel.Children.Add(settingsInfo);

            var settingsPanel = new System.Windows.Controls.StackPanel();

            var folderConfigLabel = new System.Windows.Controls.TextBlock
            {
                Text = "📁 文件夹配置",
                Style = (Style)FindResource("CaptionText"),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 5)
            };
            settingsPanel.Children.Add(folderConfigLabel);

            var folderWrapPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };

            var folderConfigs = new[]
            {
        new { Key = "cmodel", Name = "cmodel" },
        new { Key = "Common", Name = "Common" },
        new { Key = "Level", Name = "Level" },
        new { Key = "music", Name = "music" },
        new { Key = "Patch", Name = "Patch" },
        new { Key = "pmodel", Name = "pmodel" },
        new { Key = "PScriptLib", Name = "PScriptLib" },
        new { Key = "SFX", Name = "SFX" },
        new { Key = "UserData", Name = "UserData" },
        new { Key = "Waves", Name = "Waves" }
            };

            foreach (var config in folderConfigs)
            {
                var configPanel = new System.Windows.Controls.StackPanel { Width = 180, Margin = new Thickness(0, 0, 15, 10) };

                var label = new System.Windows.Controls.TextBlock
                {
                    Text = config.Name,
                    Style = (Style)FindResource("CaptionText"),
                    Margin = new Thickness(0, 0, 0, 5)
                };

                var comboBox = new ComboBox
                {
                    Style = (Style)FindResource("ModernComboBox")
                };
                comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "0 - 使用BASE补全", Tag = "0" });
                comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "1 - 仅MOD自身", Tag = "1" });

                // The key is the exact ini key SaveModConfig asks for, case included; a mismatch
                // would save that entry as "0".
                dynamicComboBoxes[config.Key] = comboBox;

                configPanel.Children.Add(label);
                configPanel.Children.Add(comboBox);
                folderWrapPanel.Children.Add(configPanel);
            }

            settingsPanel.Children.Add(folderWrapPanel);

            var fileConfigLabel = new System.Windows.Controls.TextBlock
            {
                Text = "📄 文件配置",
                Style = (Style)FindResource("CaptionText"),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 5)
            };
            settingsPanel.Children.Add(fileConfigLabel);

            var fileWrapPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 15) };

            var fileConfigs = new[]
            {
        new { Key = "ctexture.pak", Name = "ctexture.pak" },
        new { Key = "ETexture.pak", Name = "ETexture.pak" },
        new { Key = "Meteor.res", Name = "Meteor.res" },
        new { Key = "ptexture.pak", Name = "ptexture.pak" },
        new { Key = "TexturePatch.pak", Name = "TexturePatch.pak" },
        new { Key = "UITexture.pak", Name = "UITexture.pak" },
        new { Key = "waves.pak", Name = "waves.pak" },
        new { Key = "user.cfg", Name = "user.cfg" }
            };

            foreach (var config in fileConfigs)
            {
                var configPanel = new System.Windows.Controls.StackPanel { Width = 180, Margin = new Thickness(0, 0, 15, 10) };

                var label = new System.Windows.Controls.TextBlock
                {
                    Text = config.Name,
                    Style = (Style)FindResource("CaptionText"),
                    Margin = new Thickness(0, 0, 0, 5)
                };

                var comboBox = new ComboBox
                {
                    Style = (Style)FindResource("ModernComboBox")
                };
                comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "0 - 使用BASE补全", Tag = "0" });
                comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "1 - 仅MOD自身", Tag = "1" });

                dynamicComboBoxes[config.Key] = comboBox;

                configPanel.Children.Add(label);
                configPanel.Children.Add(comboBox);
                fileWrapPanel.Children.Add(configPanel);
            }

            settingsPanel.Children.Add(fileWrapPanel);

            stackPanel.Children.Add(settingsPanel);
            borderModSettings.Child = stackPanel;

            ScrollViewer scrollViewer = this.FindName("scrollViewerSettings") as ScrollViewer;
            // Setting Content replaces whatever panel was shown before.
            scrollViewer.Content = borderModSettings;

            if (!string.IsNullOrEmpty(currentModPath))
            {
                LoadModConfig(currentModPath);
            }
        }

        /// <summary>
        /// Clearing the dictionary makes every later save keep the ini's values for all path keys,
        /// because GetComboBoxByKey then returns null.
        /// </summary>
        private void HideModSettings()
        {
            ScrollViewer scrollViewer = this.FindName("scrollViewerSettings") as ScrollViewer;
            scrollViewer.Content = null;

            dynamicComboBoxes.Clear();
        }

        /// <summary>
        /// Enter moves logical focus to the window itself, so the edit leaves the text box, and
        /// then saves the ModInfo fields.
        /// </summary>
        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender is TextBox)
            {
                System.Windows.Input.FocusManager.SetFocusedElement(this, this);

                SaveModInfoToIni();
            }
        }

        /// <summary>
        /// Updates the ini in place. Inside [ModInfo] it replaces the title, author, version and
        /// info lines whose text differs from the text boxes. At the next section header it inserts
        /// any missing keys and stops scanning. A missing file is created from the full template
        /// instead. The file is written only when something changed. Example: "title=Old" with
        /// "New" in the title box becomes "title=New".
        /// </summary>
        private void SaveModInfoToIni()
        {
            if (string.IsNullOrEmpty(currentModPath))
                return;

            string folderName = Path.GetFileName(currentModPath);

            // 确定配置文件名
            string iniFileName;
            if (folderName == "base")
            {
                iniFileName = "base.ini";
            }
            else
            {
                iniFileName = $"{folderName}.ini";
            }

            currentIniFilePath = Path.Combine(currentModPath, iniFileName);

            if (!File.Exists(currentIniFilePath))
            {
                CreateNewIniFile(folderName);
                return;
            }

            try
            {
                var lines = File.ReadAllLines(currentIniFilePath).ToList();
                bool hasModInfoSection = false;
                bool needsUpdate = false;

                for (int i = 0; i < lines.Count; i++)
                {
                    string trimmedLine = lines[i].Trim();

                    // A header closes [ModInfo] only after that section was seen. When [ModInfo]
                    // is the last section, the loop ends without inserting, and only existing keys
                    // are updated.
                    if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                    {
                        if (trimmedLine.Equals("[ModInfo]", StringComparison.OrdinalIgnoreCase))
                        {
                            hasModInfoSection = true;
                        }
                        else
                        {
                            if (hasModInfoSection)
                            {
                                InsertOrUpdateModInfo(lines, i);
                                needsUpdate = true;
                                break;
                            }
                        }
                        continue;
                    }

                    if (hasModInfoSection)
                    {
                        if (trimmedLine.Contains("="))
                        {
                            var parts = trimmedLine.Split(new[] { '=' }, 2);
                            if (parts.Length == 2)
                            {
                                string key = parts[0].Trim().ToLower();

                                switch (key)
                                {
                                    case "title":
                                        // The whole line is compared, so "title = X" with the same
                                        // value is still rewritten as "title=X".
                                        if (lines[i] != $"title={txtModTitle.Text}")
                                        {
                                            lines[i] = $"title={txtModTitle.Text}";
                                            needsUpdate = true;
                                        }
                                        break;

                                    case "author":
                                        if (lines[i] != $"author={txtModAuthor.Text}")
                                        {
                                            lines[i] = $"author={txtModAuthor.Text}";
                                            needsUpdate = true;
                                        }
                                        break;

                                    case "version":
                                        if (lines[i] != $"version={txtModVersion.Text}")
                                        {
                                            lines[i] = $"version={txtModVersion.Text}";
                                            needsUpdate = true;
                                        }
                                        break;

                                    case "info":
                                        if (lines[i] != $"info={txtModInfo.Text}")
                                        {
                                            lines[i] = $"info={txtModInfo.Text}";
                                            needsUpdate = true;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }

                // With no [ModInfo] section at all, a complete one is appended at the end of the
                // file.
                if (!hasModInfoSection)
                {
                    lines.Add("");
                    lines.Add("[ModInfo]");
                    lines.Add($"title={txtModTitle.Text}");
                    lines.Add($"author={txtModAuthor.Text}");
                    lines.Add($"version={txtModVersion.Text}");
                    lines.Add($"info={txtModInfo.Text}");
                    lines.Add("image=info.jpg");
                    needsUpdate = true;
                }

                if (needsUpdate)
                {
                    // ShowSaveStatus runs only after a real write, so unchanged saves show
                    // nothing.
                    File.WriteAllLines(currentIniFilePath, lines, Encoding.UTF8);

                    ShowSaveStatus();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"保存MOD信息时出错: {ex.Message}", "错误",
                              System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Collects the keys already listed under [ModInfo], stopping at the first blank, comment
        /// or header line. Each missing key is inserted at the same index, the next header, so
        /// added lines appear in reverse order: image, info, version, author, title. A blank line
        /// before that header stays above the new lines.
        /// </summary>
        private void InsertOrUpdateModInfo(List<string> lines, int insertPosition)
        {
            HashSet<string> existingKeys = new HashSet<string>();

            for (int i = 0; i < insertPosition; i++)
            {
                string trimmedLine = lines[i].Trim();

                if (trimmedLine.StartsWith("[ModInfo]"))
                {
                    for (int j = i + 1; j < insertPosition; j++)
                    {
                        string keyLine = lines[j].Trim();
                        if (string.IsNullOrEmpty(keyLine) || keyLine.StartsWith("#") || keyLine.StartsWith("["))
                            break;

                        var parts = keyLine.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            existingKeys.Add(parts[0].Trim().ToLower());
                        }
                    }
                    break;
                }
            }

            if (!existingKeys.Contains("title"))
                lines.Insert(insertPosition, $"title={txtModTitle.Text}");

            if (!existingKeys.Contains("author"))
                lines.Insert(insertPosition, $"author={txtModAuthor.Text}");

            if (!existingKeys.Contains("version"))
                lines.Insert(insertPosition, $"version={txtModVersion.Text}");

            if (!existingKeys.Contains("info"))
                lines.Insert(insertPosition, $"info={txtModInfo.Text}");

            if (!existingKeys.Contains("image"))
                lines.Insert(insertPosition, "image=info.jpg");
        }


        /// <summary>
        /// Writes to currentIniFilePath, which SaveModInfoToIni sets before calling. The
        /// path-search keys are always written as 0 here, whatever the combo boxes show.
        /// </summary>
        private void CreateNewIniFile(string folderName)
        {
            try
            {
                var lines = new List<string>
                {
                    "#=============================================",
                    "#      Meteor MOD 系统配置文件mod.ini",
                    "#      注意，此文档必须保存为UTF-8带BOM",
                    "#                  云中客。",
                    "#=============================================",
                    "",
                    "[ModInfo]",
                    $"title={txtModTitle.Text}",
                    $"author={txtModAuthor.Text}",
                    $"version={txtModVersion.Text}",
                    $"info={txtModInfo.Text}",
                    "image=info.jpg",
                    "",
                    "[ModConfig]",
                    "# 路径搜索文件夹配置 (0=使用BASE补全, 1=仅使用MOD自身)",
                    "cmodel=0",
                    "Common=0",
                    "Level=0",
                    "music=0",
                    "Patch=0",
                    "pmodel=0",
                    "PScriptLib=0",
                    "SFX=0",
                    "UserData=0",
                    "Waves=0",
                    "# 路径搜索文件配置 (0=使用BASE补全, 1=仅使用MOD自身)",
                    "ctexture.pak=0",
                    "ETexture.pak=0",
                    "Meteor.res=0",
                    "ptexture.pak=0",
                    "TexturePatch.pak=0",
                    "UITexture.pak=0",
                    "waves.pak=0",
                    "user.cfg=0",
                    "# 也可以指定单独的文件，例如，不过目前存在关联，暂时没有更详细的配置",
                    "# sn01=0",
                    "# sn02=1"
                };

                File.WriteAllLines(currentIniFilePath, lines, Encoding.UTF8);

                ShowSaveStatus();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"创建INI文件时出错: {ex.Message}", "错误",
                              System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only shows the border and leaves its current text. It also queues a selector rebuild at
        /// Background priority, so a renamed title appears in the list. Each call keeps its timer in
        /// saveStatusTimer, so the other status methods stop it; it collapses the border after 3
        /// seconds.
        /// </summary>
        private void ShowSaveStatus()
        {
            System.Windows.Controls.Panel.SetZIndex(borderSaveStatus, 1000);
            borderSaveStatus.Visibility = Visibility.Visible;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    string currentSelection = null;
                    if (cmbModSelector.SelectedItem != null)
                    {
                        var selectedItem = cmbModSelector.SelectedItem as ComboBoxItem;
                        if (selectedItem?.Tag != null)
                        {
                            currentSelection = selectedItem.Tag.ToString();
                        }
                    }

                    LoadModSelector();

                    if (!string.IsNullOrEmpty(currentSelection))
                    {
                        foreach (ComboBoxItem item in cmbModSelector.Items)
                        {
                            if (item.Tag?.ToString() == currentSelection)
                            {
                                cmbModSelector.SelectedItem = item;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"刷新MOD列表失败: {ex.Message}");
                }
            }), System.Windows.Threading.DispatcherPriority.Background);

            saveStatusTimer?.Stop();
            DispatcherTimer timer = saveStatusTimer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += (s, e) =>
            {
                borderSaveStatus.Visibility = Visibility.Collapsed;
                timer.Stop();
            };
            timer.Start();
        }


        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is GB. Example: 1536 gives
        /// "1.5 KB", 1023 gives "1023 B", and 5 TiB gives "5120 GB".
        /// </summary>
        internal static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double len = bytes;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// A null combo box or an empty selection both give "0", the BASE fallback value.
        /// </summary>
        private string GetComboBoxValue(ComboBox comboBox)
        {
            var selectedItem = comboBox?.SelectedItem as System.Windows.Controls.ComboBoxItem;
            return selectedItem?.Tag?.ToString() ?? "0";
        }

        /// <summary>
        /// When no item has a matching Tag, the current selection is left unchanged.
        /// </summary>
        private void SetComboBoxSelection(ComboBox comboBox, string value)
        {
            if (comboBox == null) return;

            foreach (System.Windows.Controls.ComboBoxItem item in comboBox.Items)
            {
                if (item.Tag?.ToString() == value)
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing target files. A missing source folder returns
        /// without doing anything.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
                return;

            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string targetFilePath = Path.Combine(destDir, file.Name);
                file.CopyTo(targetFilePath, true);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            foreach (DirectoryInfo subDir in dirs)
            {
                string targetSubDirPath = Path.Combine(destDir, subDir.Name);
                CopyDirectory(subDir.FullName, targetSubDirPath);
            }
        }

        private void SyncModSelectionToPVK()
        {
        }

        private void InitializePVKContextMenu()
        {
        }
    }
}
