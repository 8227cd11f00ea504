/*
 * Hosts the PVK management page: a file list over the current folder, a form for a package's name,
 * version, author and info, and commands to create, extract, edit, repack and delete packages.
 * Work is split across helper modules built in the constructor (browser, info form, operations),
 * whose events drive the progress bar and auto-refresh. Most commands first pass
 * CheckLoginRequired, then resolve load and content keys from a per-mod key lookup or the static
 * PVKConfig, run ShowProgress, UpdateProgress and HideProgress, and end with a list refresh.
 * isEditingPVK and editingContext hold the edit state that the Enter-key handler reads.
 */
using ModManagerGUI.PVKModules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ModManagerGUI
{
    public partial class PVKManagementControl : UserControl
    {
        #region 字段和属性
        /// <summary>
        /// Filter flags mirrored from the settings check boxes by SaveFileBrowserSettings and
        /// ApplyFileBrowserFilters, and pushed back into the boxes by LoadFileBrowserSettings.
        /// </summary>
        private bool _showAllFiles = false;
        private bool _showPvkOnly = false;
        /// <summary>
        /// Token source for the current cancellable command (full edit, repack, create from
        /// selection, extract). HideProgress disposes it and sets it to null, so each command
        /// creates a new one when it starts.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private PVKFileBrowserModule _fileBrowserModule;
        private PVKInfoModule _pvkInfoModule;
        private PVKOperationModule _pvkOperationModule;
        private FileBrowserSettingsManager _fileBrowserSettingsManager;

        /// <summary>
        /// A second, separate source used only by CreatePVKFromWindow and the file collection it
        /// starts; the cancel button signals both sources, and HideProgress does not dispose this
        /// one.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private bool isFileBrowserSettingsExpanded = false;
        /// <summary>
        /// Set by SetCurrentModPath and InitializeWithModPath; ReadPVKInfo searches for INI files
        /// under this folder.
        /// </summary>
        public string currentModPath = null;
        /// <summary>
        /// Folder the list and new packages refer to; during a full edit it is switched to the temp
        /// extraction folder, which the Enter handler uses to recognise that state.
        /// </summary>
        public string currentBrowserPath = null;
        /// <summary>
        /// True only in full edit mode and in info-only edit mode; it enables the repack button and
        /// routes Enter-key saves.
        /// </summary>
        public bool isEditingPVK = false;
        /// <summary>
        /// Set by every edit entry point; its TempEditPath tells BtnRepack_Click and TxtPVK_KeyDown
        /// which kind of edit is running.
        /// </summary>
        public EditingContext editingContext = null;

        /// <summary>
        /// Stored integrity-check flag, written by the settings methods along with the filter
        /// flags.
        /// </summary>
        private bool _checkPvkIntegrity = true;
        /// <summary>
        /// Read by IsAutoRefreshEnabled; it starts true and changes only when a check box named
        /// chkAutoRefresh can be found.
        /// </summary>
        private bool _autoRefresh = true;

        public string CurrentModPath => currentModPath;
        public string CurrentBrowserPath => currentBrowserPath;
        /// <summary>
        /// Each read asks the browser module afresh (an empty list when the module is null), so a
        /// method that reads it several times sees the selection as it is at each read.
        /// </summary>
        public List<string> SelectedPaths => _fileBrowserModule?.GetSelectedPaths() ?? new List<string>();
        public bool HasSelectedPaths => SelectedPaths.Count > 0;
        public string FirstSelectedPath => SelectedPaths.FirstOrDefault();

        public event EventHandler LoginRequested;
        #endregion

        #region 构造函数和初始化
        public PVKManagementControl()
        {
            InitializeComponent();

            // Runs after InitializeComponent because it attaches handlers to the XAML text boxes,
            // which exist only from that point.
            BindEnterKeyEvents();
            _fileBrowserSettingsManager = new FileBrowserSettingsManager(this);
            _pvkOperationModule = new PVKOperationModule(this);
            _pvkOperationModule.ProgressStatusChanged += OnOperationProgressStatusChanged;
            _pvkOperationModule.ProgressValueChanged += OnOperationProgressValueChanged;
            _pvkOperationModule.OperationCompleted += OnOperationCompleted;
            _pvkOperationModule.OperationCancelled += OnOperationCancelled;

            _fileBrowserModule = new PVKFileBrowserModule(this, lstPVKFiles);
            _fileBrowserModule.FileDoubleClicked += OnFileDoubleClicked;

            _pvkInfoModule = new PVKInfoModule(this);
            _pvkInfoModule.InfoLoaded += OnPVKInfoLoaded;
            _pvkInfoModule.InfoSaved += OnPVKInfoSaved;
            _pvkInfoModule.EditModeChanged += OnEditModeChanged;

            // Runs last because it attaches the context menu to lstPVKFiles and refreshes through
            // _fileBrowserModule, both of which must already exist.
            InitializePVKManager();
        }

        /// <summary>
        /// A status-only update keeps the bar's current value by passing it straight back in.
        /// </summary>
        private void OnOperationProgressStatusChanged(object sender, string status)
        {
            UpdateProgress((int)progressBar.Value, status);
        }

        /// <summary>
        /// A value-only update passes a null status, which ExecuteUpdateProgress leaves untouched.
        /// </summary>
        private void OnOperationProgressValueChanged(object sender, int value)
        {
            UpdateProgress(value, null);
        }

        /// <summary>
        /// A finished operation hides progress and then refreshes when auto-refresh is on; the
        /// cancelled handler below only hides progress.
        /// </summary>
        private void OnOperationCompleted(object sender, EventArgs e)
        {
            HideProgress();
            PerformAutoRefresh();
        }

        private void OnOperationCancelled(object sender, EventArgs e)
        {
            HideProgress();
        }

        private void OnPVKInfoLoaded(object sender, PVKInfo pvkInfo)
        {
            Console.WriteLine($"PVK信息已加载: {pvkInfo.Name}");
        }

        /// <summary>
        /// After the info module saves, the save indicator is shown for three seconds.
        /// </summary>
        private void OnPVKInfoSaved(object sender, PVKInfo pvkInfo)
        {
            Console.WriteLine($"PVK信息已保存: {pvkInfo.Name}");
            ShowPVKSaveStatus();
        }

        private void OnEditModeChanged(object sender, EventArgs e)
        {
            Console.WriteLine("编辑模式已改变");
        }

        /// <summary>
        /// Only existing files with a .pvk extension (compared in lower case) are opened; folders
        /// fail File.Exists and other files are ignored.
        /// </summary>
        private void OnFileDoubleClicked(object sender, string filePath)
        {
            if (File.Exists(filePath) && Path.GetExtension(filePath).ToLower() == ".pvk")
            {
                TryLoadPVKFile(filePath);
            }
        }
        #endregion

        #region 登录验证和创建窗口
        /// <summary>
        /// Login is checked before the dialog opens; only a true dialog result starts creation, and
        /// errors from building or showing the window are reported here. CreatePVKFromWindow is
        /// async void, so it catches its own errors.
        /// </summary>
        private void BtnCreatePVK_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckLoginRequired("创建PVK")) return;

            try
            {
                var createWindow = new PVKCreateWindow
                {
                    Owner = Application.Current.MainWindow
                };

                if (createWindow.ShowDialog() == true)
                {
                    CreatePVKFromWindow(createWindow);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开创建窗口失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true only when a PVKKeyControl can be found and reports a logged-in user. A
        /// missing control, a logged-out state or any exception shows a message box and returns
        /// false; the account lookup after the login test only writes to the console.
        /// </summary>
        private bool CheckLoginRequired(string operationName)
        {
            try
            {
                var pvkControl = GetPVKKeyControlInstance();
                if (pvkControl == null)
                {
                    MessageBox.Show("无法访问账号系统，请重启程序后重试", "系统错误",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                if (!pvkControl.IsLoggedIn())
                {
                    ShowLoginRequiredMessage(operationName);
                    return false;
                }

                var currentAccount = pvkControl.GetCurrentAccount();
                if (currentAccount != null)
                {
                    Console.WriteLine($"当前登录用户: {currentAccount.Username}, 执行操作: {operationName}");

                    if (currentAccount.Username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("管理员账号，跳过额外验证");
                        return true;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"检查登录状态失败: {ex.Message}");
                MessageBox.Show($"系统错误: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Searches three places in order and returns the first hit: the static Instance, then the
        /// main window's visual tree, then every open window's tree. Null comes back when nothing
        /// is found or a step throws; CheckLoginRequired reports null as a system error, while
        /// other callers use null-conditional access and carry on.
        /// </summary>
        private PVKKeyControl GetPVKKeyControlInstance()
        {
            try
            {
                if (PVKKeyControl.Instance != null)
                {
                    Console.WriteLine("成功通过静态Instance获取PVKKeyControl");
                    return PVKKeyControl.Instance;
                }

                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    var control = FindVisualChild<PVKKeyControl>(mainWindow);
                    if (control != null)
                    {
                        Console.WriteLine("成功在主窗口中查找PVKKeyControl");
                        return control;
                    }
                }

                foreach (Window window in Application.Current.Windows)
                {
                    var control = FindVisualChild<PVKKeyControl>(window);
                    if (control != null)
                    {
                        Console.WriteLine($"在窗口 {window.Title} 中找到PVKKeyControl");
                        return control;
                    }
                }

                Console.WriteLine("警告: 未找到PVKKeyControl实例");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取PVKKeyControl实例失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its own subtree, and an
        /// earlier sibling's whole subtree before later siblings. Returns the first match, or null
        /// when there is none or the parent is null. Only the visual tree is walked, so elements
        /// not yet in it are not found.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                var result = FindVisualChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private void ShowLoginRequiredMessage(string operationName)
        {
            MessageBox.Show($"执行 {operationName} 操作需要用户登录。\n\n请先登录账号以继续操作。", "需要登录",
                          MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void OnLoginRequested()
        {
            LoginRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Creates a package from the folder chosen in the create dialog, writing it into the
        /// browsing folder. It confirms any overwrite, deletes the old file, runs
        /// CreatePVKFromFolder, then reports the outcome. Cancellation and other errors are caught
        /// here because this async void method has no awaiting caller.
        /// </summary>
        private async void CreatePVKFromWindow(PVKCreateWindow createWindow)
        {
            try
            {
                ShowProgress("正在创建PVK文件...");
                // This source, not _cancellationTokenSource, is the one CreatePVKFromFolder passes
                // to file collection.
                cancellationTokenSource = new CancellationTokenSource();

                string pvkName = createWindow.PVKName;
                string sourcePath = createWindow.SourcePath;
                // The package goes into the browsing folder under the dialog's name, and
                // GetFullPath normalises the result; for example browsing folder C:\mods\a and
                // name pack give C:\mods\a\pack.pvk. A null browsing path makes Combine throw, and
                // the general catch reports it.
                string pvkPath = Path.Combine(currentBrowserPath, pvkName + ".pvk");
                pvkPath = Path.GetFullPath(pvkPath);

                Console.WriteLine($"开始创建PVK文件: {pvkPath}");
                Console.WriteLine($"源文件夹: {sourcePath}");

                // An existing package is deleted only after the user confirms; declining, or a
                // failed delete, hides progress and stops without creating anything.
                if (File.Exists(pvkPath))
                {
                    if (MessageBox.Show($"PVK文件 {pvkName}.pvk 已存在，是否覆盖？", "确认覆盖",
                                      MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        HideProgress();
                        Console.WriteLine("用户选择不覆盖现有文件");
                        return;
                    }

                    try
                    {
                        File.Delete(pvkPath);
                        Console.WriteLine($"已删除现有文件: {pvkPath}");
                    }
                    catch (Exception ex)
                    {
                        HideProgress();
                        MessageBox.Show($"无法覆盖现有文件: {ex.Message}", "错误",
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                UpdateProgress(10, $"正在处理: {pvkName}");

                // CreatePVKFromFolder shows its own detailed errors; a false result here adds only
                // the generic failure message.
                if (await CreatePVKFromFolder(sourcePath, pvkPath))
                {
                    UpdateProgress(100, "创建完成");
                    // The half-second pause keeps 100% visible before the bar is hidden.
                    await Task.Delay(500);
                    HideProgress();

                    if (IsAutoRefreshEnabled())
                    {
                        RefreshPVKFileList();
                    }

                    MessageBox.Show($"创建完成！成功创建 {pvkName}.pvk", "完成",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                    Console.WriteLine($"PVK创建成功: {pvkPath}");
                    return;
                }

                HideProgress();
                MessageBox.Show("创建PVK失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Console.WriteLine($"PVK创建失败: {pvkPath}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation arrives as OperationCanceledException from file collection, which
                // CreatePVKFromFolder lets through its filtered catch.
                HideProgress();
                Console.WriteLine("PVK创建操作被取消");
                MessageBox.Show("操作已取消", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                HideProgress();
                Console.WriteLine($"创建PVK过程出错: {ex.Message}\n{ex.StackTrace}");
                MessageBox.Show($"创建过程出错: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExtractPVK_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("解压 PVK 功能待实现");
        }
        #endregion

        #region 设置管理
        /// <summary>
        /// Pushes the stored flags into the check boxes; if that throws, it retries with fixed
        /// fallback values (show all, not PVK-only, no integrity check, auto-refresh on).
        /// </summary>
        private void LoadFileBrowserSettings()
        {
            try
            {
                SetFileBrowserSettingsToControls(_showAllFiles, _showPvkOnly, _checkPvkIntegrity, _autoRefresh);
                Console.WriteLine($"加载文件浏览器设置: ShowAllFiles={_showAllFiles}, ShowPvkOnly={_showPvkOnly}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载文件浏览器设置失败: {ex.Message}");
                SetFileBrowserSettingsToControls(true, false, false, true);
            }
        }

        /// <summary>
        /// The check boxes are looked up by name because FileBrowserSettingsManager creates them at
        /// runtime and registers them with RegisterName; a box that is not registered yet is
        /// skipped.
        /// </summary>
        private void SetFileBrowserSettingsToControls(bool showAllFiles, bool showPvkOnly, bool checkPvkIntegrity, bool autoRefresh)
        {
            try
            {
                var chkShowAllFiles = this.FindName("chkShowAllFiles") as CheckBox;
                var chkShowPvkOnly = this.FindName("chkShowPvkOnly") as CheckBox;
                var chkCheckPvkIntegrity = this.FindName("chkCheckPvkIntegrity") as CheckBox;
                var chkAutoRefresh = this.FindName("chkAutoRefresh") as CheckBox;

                if (chkShowAllFiles != null) chkShowAllFiles.IsChecked = showAllFiles;
                if (chkShowPvkOnly != null) chkShowPvkOnly.IsChecked = showPvkOnly;
                if (chkCheckPvkIntegrity != null) chkCheckPvkIntegrity.IsChecked = checkPvkIntegrity;
                if (chkAutoRefresh != null) chkAutoRefresh.IsChecked = autoRefresh;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"设置文件浏览器控件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Reverse of SetFileBrowserSettingsToControls: copies each check box found into its field,
        /// treating an indeterminate (null) state as false. Fields whose box is missing keep their
        /// old values.
        /// </summary>
        private void SaveFileBrowserSettings()
        {
            try
            {
                var chkShowAllFiles = this.FindName("chkShowAllFiles") as CheckBox;
                var chkShowPvkOnly = this.FindName("chkShowPvkOnly") as CheckBox;
                var chkCheckPvkIntegrity = this.FindName("chkCheckPvkIntegrity") as CheckBox;
                var chkAutoRefresh = this.FindName("chkAutoRefresh") as CheckBox;

                if (chkShowAllFiles != null) _showAllFiles = chkShowAllFiles.IsChecked == true;
                if (chkShowPvkOnly != null) _showPvkOnly = chkShowPvkOnly.IsChecked == true;
                if (chkCheckPvkIntegrity != null) _checkPvkIntegrity = chkCheckPvkIntegrity.IsChecked == true;
                if (chkAutoRefresh != null) _autoRefresh = chkAutoRefresh.IsChecked == true;

                Console.WriteLine($"文件浏览器设置已保存: ShowAllFiles={_showAllFiles}, ShowPvkOnly={_showPvkOnly}, CheckPvkIntegrity={_checkPvkIntegrity}, AutoRefresh={_autoRefresh}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"保存文件浏览器设置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves the boxes into the fields, then applies the filters; ApplyFileBrowserFilters
        /// already refreshes when the browser module exists, and auto-refresh adds another refresh.
        /// </summary>
        public void ApplySettings()
        {
            try
            {
                SaveFileBrowserSettings();
                ApplyFileBrowserFilters();

                if (_autoRefresh)
                {
                    RefreshPVKFileList();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"应用文件浏览器设置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the three filter boxes directly, and unlike SaveFileBrowserSettings a missing box
        /// counts as false here. It stores the values, hands them to the browser module and
        /// refreshes; chkAutoRefresh is not read here.
        /// </summary>
        private void ApplyFileBrowserFilters()
        {
            try
            {
                Console.WriteLine($"=== 开始应用文件过滤器 ===");

                bool showAllFiles = false;
                bool showPvkOnly = false;
                bool checkPvkIntegrity = false;

                var chkAllFiles = this.FindName("chkShowAllFiles") as CheckBox;
                var chkPvkOnly = this.FindName("chkShowPvkOnly") as CheckBox;
                var chkIntegrity = this.FindName("chkCheckPvkIntegrity") as CheckBox;

                if (chkAllFiles != null) showAllFiles = chkAllFiles.IsChecked ?? false;
                if (chkPvkOnly != null) showPvkOnly = chkPvkOnly.IsChecked ?? false;
                if (chkIntegrity != null) checkPvkIntegrity = chkIntegrity.IsChecked ?? false;

                Console.WriteLine($"当前过滤设置: ShowAllFiles={showAllFiles}, ShowPvkOnly={showPvkOnly}");

                _showAllFiles = showAllFiles;
                _showPvkOnly = showPvkOnly;
                _checkPvkIntegrity = checkPvkIntegrity;

                if (_fileBrowserModule != null)
                {
                    _fileBrowserModule.SetFilterOptions(showAllFiles, showPvkOnly, checkPvkIntegrity);
                    RefreshPVKFileList();
                }

                Console.WriteLine($"=== 文件过滤器应用完成 ===");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"应用文件浏览器过滤器失败: {ex.Message}");
            }
        }
        #endregion

        #region 进度显示
        /// <summary>
        /// Called once from the constructor: builds the list's context menu, then does the first
        /// refresh through SyncModSelectionToPVK.
        /// </summary>
        private void InitializePVKManager()
        {
            InitializePVKContextMenu();
            SyncModSelectionToPVK();
        }

        /// <summary>
        /// Callable from any thread: it runs directly on the UI thread, otherwise it marshals with
        /// Dispatcher.Invoke, which blocks the caller until the controls are updated.
        /// </summary>
        private void ShowProgress(string status = "正在处理...")
        {
            try
            {
                if (this.Dispatcher.CheckAccess())
                {
                    ExecuteShowProgress(status);
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ExecuteShowProgress(status);
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ShowProgress: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets the bar to 0% and shows the cancel button; if any of the five named controls is
        /// missing it returns without changing anything.
        /// </summary>
        private void ExecuteShowProgress(string status)
        {
            try
            {
                if (progressArea == null || txtProgressStatus == null ||
                    progressBar == null || txtProgressPercent == null || btnCancelOperation == null)
                {
                    Console.WriteLine("Progress controls are not initialized");
                    return;
                }

                progressArea.Visibility = Visibility.Visible;
                txtProgressStatus.Text = status ?? "正在处理...";
                progressBar.Value = 0;
                txtProgressPercent.Text = "0%";
                btnCancelOperation.Visibility = Visibility.Visible;
                // Forces a layout pass now so the area is measured before the work that follows.
                progressArea.UpdateLayout();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ExecuteShowProgress: {ex.Message}");
            }
        }

        private void HideProgress()
        {
            try
            {
                if (this.Dispatcher.CheckAccess())
                {
                    ExecuteHideProgress();
                }
                else
                {
                    this.Dispatcher.Invoke(() => ExecuteHideProgress());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in HideProgress: {ex.Message}");
            }
        }

        /// <summary>
        /// Besides collapsing the area, hiding disposes _cancellationTokenSource and sets it to
        /// null, so code that still needs that token must not call HideProgress first. The other
        /// source, cancellationTokenSource, is left alone.
        /// </summary>
        private void ExecuteHideProgress()
        {
            try
            {
                if (progressArea != null)
                {
                    progressArea.Visibility = Visibility.Collapsed;
                }

                if (btnCancelOperation != null)
                {
                    btnCancelOperation.Visibility = Visibility.Collapsed;
                }

                try
                {
                    // Disposal errors are logged separately so the visibility changes above still
                    // count.
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
                catch (Exception cancellationEx)
                {
                    Console.WriteLine($"Error disposing cancellation token: {cancellationEx.Message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ExecuteHideProgress: {ex.Message}");
            }
        }

        /// <summary>
        /// Same dispatching rule as ShowProgress: direct on the UI thread, Dispatcher.Invoke from
        /// anywhere else.
        /// </summary>
        private void UpdateProgress(int value, string status = null)
        {
            try
            {
                if (this.Dispatcher.CheckAccess())
                {
                    ExecuteUpdateProgress(value, status);
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ExecuteUpdateProgress(value, status);
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in UpdateProgress: {ex.Message}");
            }
        }

        /// <summary>
        /// A value outside 0..100 leaves the bar and percent text unchanged, but the status still
        /// updates; a null or empty status leaves the status text unchanged. For example (150, "x")
        /// changes only the status text, and (40, null) shows 40% and keeps the old status.
        /// </summary>
        private void ExecuteUpdateProgress(int value, string status)
        {
            try
            {
                if (progressBar == null || txtProgressPercent == null || txtProgressStatus == null)
                {
                    return;
                }

                if (value >= 0 && value <= 100)
                {
                    progressBar.Value = value;
                    txtProgressPercent.Text = $"{value}%";
                }

                if (!string.IsNullOrEmpty(status))
                {
                    txtProgressStatus.Text = status;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ExecuteUpdateProgress: {ex.Message}");
            }
        }

        /// <summary>
        /// Signals both token sources and the operation module, shows a cancelling message, and two
        /// seconds later hides the bar and auto-refreshes. A running operation stops only where it
        /// checks its token, so the bar may close before the work has actually ended.
        /// </summary>
        private void BtnCancelOperation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _cancellationTokenSource?.Cancel();
                cancellationTokenSource?.Cancel();
                _pvkOperationModule.CancelCurrentOperation();
                UpdateProgress(0, "操作已取消...");

                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                // The timer stops itself on its first tick, so the hide and refresh run once.
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    HideProgress();
                    PerformAutoRefresh();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"取消操作失败: {ex.Message}");
                HideProgress();
            }
        }
        #endregion

        #region 文件浏览和设置
        /// <summary>
        /// Points both the mod path and the browsing path at the new folder and clears
        /// isEditingPVK; editingContext is kept. This method does not call RefreshPVKFileList
        /// itself.
        /// </summary>
        public void SetCurrentModPath(string modPath)
        {
            currentModPath = modPath;
            currentBrowserPath = modPath;

            if (_fileBrowserModule != null)
            {
                _fileBrowserModule.SetCurrentPath(modPath);
            }

            isEditingPVK = false;
        }
        private void SyncModSelectionToPVK()
        {
            RefreshPVKFileList();
        }

        /// <summary>
        /// The flag flips before the manager call; hiding also saves the check boxes into the
        /// fields through the manager.
        /// </summary>
        private void BtnToggleFileBrowserSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!isFileBrowserSettingsExpanded)
            {
                isFileBrowserSettingsExpanded = true;
                _fileBrowserSettingsManager.ShowSettings();
            }
            else
            {
                isFileBrowserSettingsExpanded = false;
                _fileBrowserSettingsManager.HideSettings();
            }
        }
        /// <summary>
        /// Used by the settings panel's own buttons so the toggle flag stays in step with the
        /// panel.
        /// </summary>
        private void HideFileBrowserSettings()
        {
            isFileBrowserSettingsExpanded = false;
            _fileBrowserSettingsManager.HideSettings();
        }

        /// <summary>
        /// Returns the cached _autoRefresh flag, which starts true.
        /// </summary>
        private bool IsAutoRefreshEnabled()
        {
            try
            {
                return _autoRefresh;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Refresh failures are only logged, since this runs after operations finish or are
        /// cancelled.
        /// </summary>
        private void PerformAutoRefresh()
        {
            try
            {
                if (IsAutoRefreshEnabled())
                {
                    Console.WriteLine("执行自动刷新...");
                    RefreshPVKFileList();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"自动刷新失败: {ex.Message}");
            }
        }

        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null) yield break;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T typedChild)
                {
                    yield return typedChild;
                }

                foreach (var childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }

        private void LoadPVKInfoToForm(PVKInfo pvkInfo, string pvkName)
        {
            _pvkInfoModule.LoadPVKInfoToForm(pvkInfo, pvkName);
        }
        #endregion

        #region 右键菜单
        /// <summary>
        /// Menu order is create, edit info, extract, separator, delete, separator, refresh. Each
        /// item calls a public command method that does its own login and selection checks, so the
        /// menu itself checks nothing.
        /// </summary>
        private void InitializePVKContextMenu()
        {
            var contextMenu = new ContextMenu();

            var createPvkItem = new MenuItem
            {
                Header = "创建PVK",
                Icon = new TextBlock { Text = "📦" }
            };
            createPvkItem.Click += (s, e) => CreatePVKFromSelection();

            var editInfoItem = new MenuItem
            {
                Header = "编辑基本信息",
                Icon = new TextBlock { Text = "📝" }
            };
            editInfoItem.Click += (s, e) => EditSelectedInfo();

            var extractItem = new MenuItem
            {
                Header = "解压PVK",
                Icon = new TextBlock { Text = "📂" }
            };
            extractItem.Click += (s, e) => ExtractSelectedPVK();

            var deleteItem = new MenuItem
            {
                Header = "删除",
                Icon = new TextBlock { Text = "🗑️" }
            };
            deleteItem.Click += (s, e) => DeleteSelectedPVK();

            var refreshItem = new MenuItem
            {
                Header = "刷新",
                Icon = new TextBlock { Text = "🔄" }
            };
            refreshItem.Click += (s, e) => RefreshPVKFileList();

            contextMenu.Items.Add(createPvkItem);
            contextMenu.Items.Add(editInfoItem);
            contextMenu.Items.Add(extractItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(deleteItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(refreshItem);

            lstPVKFiles.ContextMenu = contextMenu;

            // On each opening the browser module is handed the menu through UpdateContextMenuState
            // before it appears.
            contextMenu.Opened += (s, e) =>
            {
                SelectedPaths.Clear();
                foreach (PVKFileItem fileItem in lstPVKFiles.SelectedItems)
                {
                    if (!string.IsNullOrEmpty(fileItem.FullPath))
                    {
                        SelectedPaths.Add(fileItem.FullPath);
                    }
                }

                _fileBrowserModule?.UpdateContextMenuState(contextMenu);
                Console.WriteLine($"上下文菜单打开: 选中{SelectedPaths.Count}项");
            };

            contextMenu.Closed += (s, e) =>
            {
                Console.WriteLine("上下文菜单关闭");
            };
        }
        #endregion

        #region 文件操作
        /// <summary>
        /// Requires login and exactly one selected path: a folder goes to EditFolderInfo, an
        /// existing .pvk file to EditPVKFileInfo, and anything else gets a warning.
        /// BtnEditInfo_Click does the same checks without the login step.
        /// </summary>
        public void EditSelectedInfo()
        {
            if (!CheckLoginRequired("编辑基本信息")) return;

            try
            {
                if (SelectedPaths.Count == 0)
                {
                    MessageBox.Show("请先选择要编辑的文件夹或PVK文件", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (SelectedPaths.Count > 1)
                {
                    MessageBox.Show("请选择单个文件夹或PVK文件进行编辑", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string targetPath = SelectedPaths[0];

                if (Directory.Exists(targetPath))
                {
                    EditFolderInfo(targetPath);
                }
                else if (File.Exists(targetPath) && Path.GetExtension(targetPath).ToLower() == ".pvk")
                {
                    EditPVKFileInfo(targetPath);
                }
                else
                {
                    MessageBox.Show("请选择有效的文件夹或PVK文件", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"编辑失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads every file under folderPath, subfolders included, into memory as PvkFileEntry
        /// records whose FilePath always starts with the folder's own name. An invalid or empty
        /// folder shows a message and returns an empty list. Any other error shows a message and
        /// returns what was collected so far; cancellation propagates to the caller.
        /// </summary>
        private async Task<List<PvkFileEntry>> CollectFilesFromFolderWithProgress(string folderPath, CancellationToken cancellationToken)
        {
            var files = new List<PvkFileEntry>();

            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                MessageBox.Show("文件夹路径无效", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return files;
            }

            try
            {
                string folderName = Path.GetFileName(folderPath);
                Console.WriteLine($"开始收集文件夹: {folderPath}, 文件夹名称: {folderName}");

                // The whole tree is listed up front, so totalFiles is fixed before progress
                // reporting starts.
                var allFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
                int totalFiles = allFiles.Length;

                Console.WriteLine($"找到 {totalFiles} 个文件");

                if (totalFiles == 0)
                {
                    MessageBox.Show("文件夹中没有文件", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return files;
                }

                // 统一格式：所有文件都以文件夹名称开头，根目录文件也一样
                for (int i = 0; i < allFiles.Length; i++)
                {
                    // Checked before each file, so cancelling stops between files and never
                    // halfway through one.
                    cancellationToken.ThrowIfCancellationRequested();

                    string filePath = allFiles[i];
                    // A file removed between listing and this point is skipped without a message.
                    if (File.Exists(filePath))
                    {
                        var fileInfo = new FileInfo(filePath);

                        // 1. 获取相对于根文件夹的路径
                        string relativePath = filePath.Substring(folderPath.Length).TrimStart('\\', '/');
                        Console.WriteLine($"处理文件: {filePath}");
                        Console.WriteLine($"相对路径: {relativePath}");

                        // 2. 所有文件都加上文件夹名称作为根目录
                        string pvkFilePath = Path.GetDirectoryName(relativePath);
                        // Example with folderPath C:\m\Pack: C:\m\Pack\a.txt has relative path
                        // a.txt with no directory, so FilePath becomes Pack; C:\m\Pack\sub\b.dds
                        // has relative path sub\b.dds, so FilePath becomes Pack\sub. FileName is
                        // always the bare file name.
                        if (string.IsNullOrEmpty(pvkFilePath))
                        {
                            // 根目录文件 -> 也加上文件夹名称
                            pvkFilePath = folderName;
                            Console.WriteLine($"{folderName} 根目录文件 -> PVK内路径: '{folderName}\\{Path.GetFileName(filePath)}'");
                        }
                        else
                        {
                            // 子目录文件 -> 加上文件夹名称作为父目录
                            pvkFilePath = folderName + "\\" + pvkFilePath;
                            Console.WriteLine($"{folderName} 子目录文件 -> PVK内路径: '{pvkFilePath}\\{Path.GetFileName(filePath)}'");
                        }

                        try
                        {
                            // The whole file is loaded with ReadAllBytes, the length is cast to
                            // uint, and Timestamp stores the last-write time as a Windows file
                            // time so it can be restored later with DateTime.FromFileTime.
                            var fileEntry = new PvkFileEntry
                            {
                                FileName = Path.GetFileName(filePath),
                                FilePath = pvkFilePath,
                                Data = File.ReadAllBytes(filePath),
                                FileSize = (uint)fileInfo.Length,
                                Timestamp = (ulong)fileInfo.LastWriteTime.ToFileTime()
                            };

                            files.Add(fileEntry);

                            // 进度报告
                            int progress = (i * 100) / totalFiles;
                            UpdateProgress(progress, $"收集文件: {relativePath} ({i + 1}/{totalFiles})");

                            // Every tenth file (i = 0, 10, 20, ...) the loop yields briefly, so
                            // the dispatcher can process pending work such as repainting the bar.
                            if (i % 10 == 0)
                            {
                                await Task.Delay(1);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be read is logged and left out; collection goes
                            // on with the next file.
                            Console.WriteLine($"读取文件失败 {filePath}: {ex.Message}");
                        }
                    }
                }

                Console.WriteLine($"文件收集完成，共 {files.Count} 个文件");

                // 打印文件结构供调试
                Console.WriteLine($"\n=== {folderName} 文件夹的PVK内结构 ===");
                foreach (var entry in files)
                {
                    string fullPath = string.IsNullOrEmpty(entry.FilePath) ? entry.FileName : entry.FilePath + "\\" + entry.FileName;
                    Console.WriteLine($"  - {fullPath}");
                }
                Console.WriteLine($"=== 结束 ===\n");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // The filter lets OperationCanceledException escape to the caller, while any other
                // error ends collection with a message and keeps the partial list.
                MessageBox.Show($"收集文件失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return files;
        }

        /// <summary>
        /// Resolves the load key. A key-file entry for the name from GetPvkNameFromContext wins
        /// when it is non-empty and not the default "123456"; otherwise PVKConfig.CurrentLKey is
        /// used, or "123456" if that is null. Lookup exceptions are logged and fall through to the
        /// static value.
        /// </summary>
        private string GetLKeyFromSettings()
        {
            // 调试方法入口
            DebugKeySource("GetLKeyFromSettings(私有)", PVKConfig.CurrentLKey ?? "123456", "静态变量");

            try
            {
                // 1. 首先尝试从.pvkey文件获取当前PVK的密钥
                string pvkName = GetPvkNameFromContext();
                if (!string.IsNullOrEmpty(pvkName))
                {
                    var keyFromPvKey = GetKeysFromPvKeyForCurrentPvk(pvkName);
                    // A key-file value equal to the default "123456" is treated as unset and falls
                    // through to the static configuration.
                    if (keyFromPvKey != null && !string.IsNullOrEmpty(keyFromPvKey.LKey) && keyFromPvKey.LKey != "123456")
                    {
                        DebugKeySource("GetLKeyFromSettings", keyFromPvKey.LKey, ".pvkey文件");
                        return keyFromPvKey.LKey;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[密钥获取异常] LKey: {ex.Message}");
            }

            // 2. 回退到静态配置
            return PVKConfig.CurrentLKey ?? "123456";
        }

        /// <summary>
        /// Same lookup order as GetLKeyFromSettings, but the fallback differs: an empty or null
        /// static CKey gives an empty string, not "123456". A static value of "123456" is still
        /// returned as is.
        /// </summary>
        private string GetCKeyFromSettings()
        {
            // 调试方法入口
            DebugKeySource("GetCKeyFromSettings(私有)", PVKConfig.CurrentCKey ?? "123456", "静态变量");

            try
            {
                // 1. 首先尝试从.pvkey文件获取当前PVK的密钥
                string pvkName = GetPvkNameFromContext();
                if (!string.IsNullOrEmpty(pvkName))
                {
                    var keyFromPvKey = GetKeysFromPvKeyForCurrentPvk(pvkName);
                    if (keyFromPvKey != null && !string.IsNullOrEmpty(keyFromPvKey.CKey) && keyFromPvKey.CKey != "123456")
                    {
                        DebugKeySource("GetCKeyFromSettings", keyFromPvKey.CKey, ".pvkey文件");
                        return keyFromPvKey.CKey;
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"[密钥获取异常] CKey: {ex.Message}");
            }

            // 2. 回退到静态配置
            if (!string.IsNullOrEmpty(PVKConfig.CurrentCKey))
            {
                return PVKConfig.CurrentCKey;
            }

            return "";
        }

        /// <summary>
        /// Logs only the key's length, the source label and up to five stack frames; frame 0 is
        /// this method and frame 1 its caller. The ?? 0 keeps a null key from throwing.
        /// </summary>
        private void DebugKeySource(string methodName, string keyValue, string source)
        {
            Console.WriteLine($"[密钥调试] {methodName}: 长度={keyValue?.Length ?? 0}, 来源={source}, 时间={DateTime.Now:HH:mm:ss.fff}");

            var stackTrace = new System.Diagnostics.StackTrace(true);
            Console.WriteLine($"[调用堆栈] {methodName}:");
            for (int i = 0; i < Math.Min(5, stackTrace.FrameCount); i++)
            {
                var method = stackTrace.GetFrame(i).GetMethod();
                Console.WriteLine($"  {i}: {method.DeclaringType?.Name}.{method.Name}");
            }
        }

        /// <summary>
        /// Picks a name in priority order: the trimmed title box text; then the browsing path (its
        /// name without .pvk when it ends in .pvk, else the folder's name if it exists); then the
        /// first selected path, tested the same way. Returns null when none applies. Because the
        /// title box comes first, whatever the form shows decides which key entry is used; for
        /// example an empty title and browsing path C:\mods\foo give foo.
        /// </summary>
        private string GetPvkNameFromContext()
        {
            // 1. 从PVK标题框获取
            if (!string.IsNullOrEmpty(txtPVKTitle?.Text))
            {
                string title = txtPVKTitle.Text.Trim();
                if (!string.IsNullOrEmpty(title))
                {
                    Console.WriteLine($"[PVK名称] 从标题框: {title}");
                    return title;
                }
            }

            // 2. 从当前路径获取
            if (!string.IsNullOrEmpty(currentBrowserPath))
            {
                // 如果路径是PVK文件
                if (currentBrowserPath.EndsWith(".pvk", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFileNameWithoutExtension(currentBrowserPath);
                }

                // 如果当前路径是文件夹，取文件夹名
                if (Directory.Exists(currentBrowserPath))
                {
                    return Path.GetFileName(currentBrowserPath);
                }
            }

            // 3. 从选中路径获取
            if (SelectedPaths.Count > 0)
            {
                string selected = SelectedPaths[0];
                if (File.Exists(selected) && selected.EndsWith(".pvk", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFileNameWithoutExtension(selected);
                }
                if (Directory.Exists(selected))
                {
                    return Path.GetFileName(selected);
                }
            }

            Console.WriteLine("[PVK名称] 无法确定当前PVK名称");
            return null;
        }

        /// <summary>
        /// First calls the operation module's non-public GetKeysFromPvKeyFile by reflection and
        /// returns its result when that is a PvkKeyPair. If the module or the method is missing, or
        /// the call returns anything else, DirectReadFromPvKeyFile is tried instead. Any exception,
        /// including one from the reflected call, returns null.
        /// </summary>
        private PvkKeyPair GetKeysFromPvKeyForCurrentPvk(string pvkName)
        {
            try
            {
                Console.WriteLine($"[.pvkey调试] 开始获取密钥: PVK={pvkName}");

                // 确定MOD名称
                string modName = DetermineModNameForPvKey(currentBrowserPath);
                Console.WriteLine($"[.pvkey调试] 确定MOD名称: {modName}");

                // 方法1：通过反射调用_pvkOperationModule的方法
                if (_pvkOperationModule != null)
                {
                    // Only non-public instance methods are searched, so renaming that method, or
                    // making it public or static, makes this lookup find nothing.
                    var method = _pvkOperationModule.GetType().GetMethod("GetKeysFromPvKeyFile",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    if (method != null)
                    {
                        Console.WriteLine($"[.pvkey调试] 调用GetKeysFromPvKeyFile方法");
                        // The argument array must match that method's parameters in count and
                        // order (path, mod name, PVK name); a mismatch throws, which the catch
                        // turns into null.
                        var result = method.Invoke(_pvkOperationModule, new object[] { currentBrowserPath, modName, pvkName });
                        if (result is PvkKeyPair keyPair)
                        {
                            Console.WriteLine($"[.pvkey调试] 成功获取密钥: LKey长度={keyPair.LKey?.Length ?? 0}, CKey长度={keyPair.CKey?.Length ?? 0}");
                            return keyPair;
                        }
                        else
                        {
                            Console.WriteLine($"[.pvkey调试] GetKeysFromPvKeyFile返回null");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"[.pvkey调试] 未找到GetKeysFromPvKeyFile方法");
                    }
                }
                else
                {
                    Console.WriteLine($"[.pvkey调试] _pvkOperationModule为null");
                }

                // 方法2：直接读取.pvkey文件
                return DirectReadFromPvKeyFile(modName, pvkName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[.pvkey调试] 异常: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Loads the key file for modName through PKeyFileHandler.LoadPKeyFile and returns the
        /// value of the first entry whose key equals pvkName, ignoring case. Returns null when
        /// there is no data, no match, or an error.
        /// </summary>
        private PvkKeyPair DirectReadFromPvKeyFile(string modName, string pvkName)
        {
            try
            {
                Console.WriteLine($"[直接读取.pvkey] 开始: MOD={modName}, PVK={pvkName}");

                // 直接调用PKeyFileHandler.LoadPKeyFile
                var keyData = PKeyFileHandler.LoadPKeyFile(modName, "test", "test", false);

                if (keyData == null || keyData.Count == 0)
                {
                    Console.WriteLine($"[直接读取.pvkey] 密钥数据为空");
                    return null;
                }

                Console.WriteLine($"[直接读取.pvkey] 找到{keyData.Count}个条目");

                foreach (var entry in keyData)
                {
                    Console.WriteLine($"[直接读取.pvkey] 检查条目: {entry.Key}");
                    // Entries are checked in the order the dictionary yields them; the first
                    // case-insensitive match wins.
                    if (entry.Key.Equals(pvkName, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"[直接读取.pvkey] 找到匹配条目");
                        return entry.Value;
                    }
                }

                Console.WriteLine($"[直接读取.pvkey] 未找到匹配条目");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[直接读取.pvkey] 异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Maps a path to a mod name. Anything under &lt;app&gt;\base is base, anything under
        /// &lt;app&gt;\mods is the first folder below mods, and any other path gives its last
        /// segment. Example with app folder C:\App\: C:\App\mods\Foo\data gives Foo and
        /// C:\Other\Bar gives Bar, while C:\App\mods itself falls through to its own name, mods. An
        /// empty input or an error gives unknown.
        /// </summary>
        private string DetermineModNameForPvKey(string folderPath)
        {
            try
            {
                if (string.IsNullOrEmpty(folderPath))
                    return "unknown";

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string baseDir = Path.Combine(appDir, "base");

                if (folderPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[MOD名称] 识别为base目录");
                    return "base";
                }

                string modsDir = Path.Combine(appDir, "mods");

                if (folderPath.StartsWith(modsDir, StringComparison.OrdinalIgnoreCase))
                {
                    string relativePath = folderPath.Substring(modsDir.Length).TrimStart('\\', '/');
                    if (!string.IsNullOrEmpty(relativePath))
                    {
                        string[] pathParts = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (pathParts.Length > 0)
                        {
                            Console.WriteLine($"[MOD名称] 从路径识别: {pathParts[0]}");
                            return pathParts[0];
                        }
                    }
                }

                string folderName = Path.GetFileName(folderPath);
                Console.WriteLine($"[MOD名称] 使用文件夹名: {folderName}");
                return folderName;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MOD名称] 异常: {ex.Message}");
                return "unknown";
            }
        }

        private string DetermineModName(string folderPath)
        {
            try
            {
                if (_pvkOperationModule == null)
                    return "unknown";

                var method = _pvkOperationModule.GetType().GetMethod("DetermineModName",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (method != null)
                {
                    return method.Invoke(_pvkOperationModule, new object[] { folderPath }) as string;
                }

                return "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Edit-time variant that takes the PVK name explicitly and finds the mod with
        /// DetermineModNameForEdit. Any non-empty key from the key file is returned, "123456"
        /// included; otherwise PVKConfig.CurrentLKey, or "123456" when that is null. Only the
        /// reflection lookup is tried, not DirectReadFromPvKeyFile.
        /// </summary>
        private string GetLKeyFromSettingsForPvk(string pvkName)
        {
            try
            {
                Console.WriteLine($"[获取LKey] 为PVK '{pvkName}' 查找密钥");

                string modName = DetermineModNameForEdit(currentBrowserPath);
                Console.WriteLine($"[获取LKey] MOD名称: {modName}");

                var keyPair = GetKeysFromPvKeyFileForPvk(currentBrowserPath, modName, pvkName);
                if (keyPair != null && !string.IsNullOrEmpty(keyPair.LKey))
                {
                    Console.WriteLine($"[获取LKey] 成功获取: 长度={keyPair.LKey.Length}");
                    return keyPair.LKey;
                }

                Console.WriteLine("[获取LKey] 从.pvkey获取失败，使用静态配置");
                return PVKConfig.CurrentLKey ?? "123456";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[获取LKey] 异常: {ex.Message}");
                return PVKConfig.CurrentLKey ?? "123456";
            }
        }

        /// <summary>
        /// Unlike GetCKeyFromSettings, this fallback is "123456" when the static CKey is null and
        /// never an empty string.
        /// </summary>
        private string GetCKeyFromSettingsForPvk(string pvkName)
        {
            try
            {
                Console.WriteLine($"[获取CKey] 为PVK '{pvkName}' 查找密钥");

                string modName = DetermineModNameForEdit(currentBrowserPath);

                var keyPair = GetKeysFromPvKeyFileForPvk(currentBrowserPath, modName, pvkName);
                if (keyPair != null && !string.IsNullOrEmpty(keyPair.CKey))
                {
                    Console.WriteLine($"[获取CKey] 成功获取: 长度={keyPair.CKey.Length}");
                    return keyPair.CKey;
                }

                Console.WriteLine("[获取CKey] 从.pvkey获取失败，使用静态配置");
                return PVKConfig.CurrentCKey ?? "123456";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[获取CKey] 异常: {ex.Message}");
                return PVKConfig.CurrentCKey ?? "123456";
            }
        }

        /// <summary>
        /// Works like DetermineModNameForPvKey, but first replaces an existing .pvk file path with
        /// its folder. A null path is not checked up front: the StartsWith call throws and the
        /// catch returns unknown.
        /// </summary>
        private string DetermineModNameForEdit(string folderPath)
        {
            try
            {
                Console.WriteLine($"[DetermineModNameForEdit] 分析路径: {folderPath}");

                if (File.Exists(folderPath) && folderPath.EndsWith(".pvk", StringComparison.OrdinalIgnoreCase))
                {
                    folderPath = Path.GetDirectoryName(folderPath);
                    Console.WriteLine($"[DetermineModNameForEdit] 提取目录: {folderPath}");
                }

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string baseDir = Path.Combine(appDir, "base");
                string modsDir = Path.Combine(appDir, "mods");

                if (folderPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("[DetermineModNameForEdit] 识别为base");
                    return "base";
                }

                if (folderPath.StartsWith(modsDir, StringComparison.OrdinalIgnoreCase))
                {
                    string relativePath = folderPath.Substring(modsDir.Length).TrimStart('\\', '/');
                    if (!string.IsNullOrEmpty(relativePath))
                    {
                        string[] pathParts = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (pathParts.Length > 0)
                        {
                            Console.WriteLine($"[DetermineModNameForEdit] 识别为MOD: {pathParts[0]}");
                            return pathParts[0];
                        }
                    }
                }

                string folderName = Path.GetFileName(folderPath);
                Console.WriteLine($"[DetermineModNameForEdit] 默认使用文件夹名: {folderName}");
                return folderName;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DetermineModNameForEdit] 异常: {ex.Message}");
                return "unknown";
            }
        }

        /// <summary>
        /// Reflection-only lookup of the operation module's non-public GetKeysFromPvKeyFile. It
        /// returns null when the module or method is missing, when the result is not a PvkKeyPair,
        /// or when the call throws.
        /// </summary>
        private PvkKeyPair GetKeysFromPvKeyFileForPvk(string folderPath, string modName, string pvkName)
        {
            try
            {
                Console.WriteLine($"[GetKeysFromPvKeyFileForPvk] 开始: MOD={modName}, PVK={pvkName}");

                if (_pvkOperationModule == null)
                {
                    Console.WriteLine("[警告] _pvkOperationModule为null");
                    return null;
                }

                var method = _pvkOperationModule.GetType().GetMethod("GetKeysFromPvKeyFile",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (method != null)
                {
                    var keyPair = method.Invoke(_pvkOperationModule, new object[] { folderPath, modName, pvkName }) as PvkKeyPair;
                    if (keyPair != null)
                    {
                        Console.WriteLine("[GetKeysFromPvKeyFileForPvk] 成功获取密钥");
                        return keyPair;
                    }
                    Console.WriteLine("[GetKeysFromPvKeyFileForPvk] GetKeysFromPvKeyFile返回null");
                }
                else
                {
                    Console.WriteLine("[GetKeysFromPvKeyFileForPvk] 未找到GetKeysFromPvKeyFile方法");
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetKeysFromPvKeyFileForPvk] 异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Encryption is on when the static config says so. Otherwise the cmbPVKEncryption combo
        /// box decides, and it counts as on only when the selected item's Tag text is "1". A
        /// missing box, no selection or an error means off.
        /// </summary>
        private bool IsEncryptionEnabled()
        {
            try
            {
                if (PVKConfig.CurrentEncryption)
                    return true;

                var cmbEncryption = this.FindName("cmbPVKEncryption") as ComboBox;
                if (cmbEncryption != null)
                {
                    var selectedItem = cmbEncryption.SelectedItem as ComboBoxItem;
                    return selectedItem?.Tag?.ToString() == "1";
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Full edit flow for the first selected .pvk: resolve keys, validate the load key, fill
        /// the form, extract the package into %TEMP%\PVKEdit\&lt;name&gt;, then point the browser
        /// at that folder. editingContext then records the original and temp paths, and
        /// isEditingPVK is true only in full mode. Saving back happens later in BtnRepack_Click.
        /// The method is async void, so callers do not wait and every error is handled inside.
        /// </summary>
        public async void EditSelectedPVK()
        {
            if (!CheckLoginRequired("编辑PVK")) return;

            var pvkControl = GetPVKKeyControlInstance();
            var currentAccount = pvkControl?.GetCurrentAccount();
            // These account checks only write to the console; they never block the edit.
            if (currentAccount != null)
            {
                Console.WriteLine($"用户 '{currentAccount.Username}' 正在编辑PVK");

                if (!currentAccount.Username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("普通用户编辑PVK，可能会有权限限制");
                }
            }

            // With nothing selected it returns without a message.
            if (SelectedPaths.Count == 0) return;

            try
            {
                string pvkPath = SelectedPaths[0];
                if (!File.Exists(pvkPath) || Path.GetExtension(pvkPath).ToLower() != ".pvk")
                {
                    MessageBox.Show("请选择有效的PVK文件进行编辑", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string pvkName = Path.GetFileNameWithoutExtension(pvkPath);
                Console.WriteLine($"=== 开始编辑PVK: {pvkName} ===");

                // 1. 从.pvkey文件获取密钥
                string lkey = GetLKeyFromSettingsForPvk(pvkName);
                string ckey = GetCKeyFromSettingsForPvk(pvkName);

                Console.WriteLine($"编辑PVK - 从.pvkey获取: CKey={ckey?.Substring(0, Math.Min(3, ckey?.Length ?? 0))}..., LKey={lkey?.Substring(0, Math.Min(3, lkey?.Length ?? 0))}...");

                // 2. 验证LKey是否为默认密钥
                if (string.IsNullOrEmpty(lkey) || lkey == "123456")
                {
                    // An empty or default load key stops the edit before any progress is shown;
                    // answering Yes switches the owning ModManagerWindow to tab index 2.
                    if (MessageBox.Show("必须设置有效的加载密钥(Lkey)才能编辑PVK文件。\n\n当前使用的是默认密钥，可能无法正确解密文件。\n\n是否立即打开PVK设置配置密钥？",
                                  "安全验证", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes &&
                        Window.GetWindow(this) is ModManagerWindow ownerWindow)
                    {
                        ownerWindow.tabMain.SelectedIndex = 2; // PVK密钥页
                    }
                    return;
                }

                ShowProgress("正在进入编辑模式...");
                // Creates the token source that the cancel button signals during this command.
                _cancellationTokenSource = new CancellationTokenSource();

                if (!File.Exists(pvkPath) || Path.GetExtension(pvkPath).ToLower() != ".pvk")
                {
                    HideProgress();
                    MessageBox.Show("请选择有效的PVK文件进行编辑", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 先读取PVK信息并加载到表单中
                PVKInfo pvkInfo = ReadPVKInfo(pvkName);
                Console.WriteLine($"编辑前读取PVK信息: {pvkInfo.Name}, {pvkInfo.Version}, {pvkInfo.Author}, {pvkInfo.Info}");
                // The form is filled from ReadPVKInfo, which looks for INI files under
                // currentModPath, before the package is opened; the extracted INI refills it below
                // when one exists.
                LoadPVKInfoToForm(pvkInfo, pvkName);
                SetPVKInfoEditMode(true);

                UpdateProgress(10, $"正在准备编辑: {pvkName}");
                var pvkLoader = new PvkLoader();

                UpdateProgress(20, "正在验证密钥...");
                Console.WriteLine($"使用密钥验证PVK文件 - LKey长度: {lkey.Length}, CKey长度: {ckey?.Length ?? 0}");

                bool decryptKeyValid;
                bool lkeyValid;
                // LoadPvkFile reports two results through out parameters: lkeyValid gates all
                // editing, while decryptKeyValid only decides whether encrypted entries can be
                // edited.
                var pvkFiles = pvkLoader.LoadPvkFile(pvkPath, lkey, ckey, out lkeyValid, out decryptKeyValid);

                Console.WriteLine($"密钥验证结果 - 加载密钥有效: {lkeyValid}, 解密密钥有效: {decryptKeyValid}");

                if (!lkeyValid)
                {
                    HideProgress();
                    MessageBox.Show($"加载密钥验证失败，无法编辑文件。\n\n请检查PVK设置中的LKey是否正确。\n当前使用的LKey: {lkey}\n\n如果忘记密钥，请联系PVK文件的创建者。",
                        "密码错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 检查文件中是否有加密文件
                bool requiresCKey = false;
                bool hasEncryptedFiles = false;
                // Bit 0 of an entry's Flags marks it encrypted; a single such entry is enough to
                // require the content key.
                foreach (var file in pvkFiles)
                {
                    if ((file.Flags & 1) != 0)
                    {
                        requiresCKey = true;
                        hasEncryptedFiles = true;
                        break;
                    }
                }

                Console.WriteLine($"文件加密状态 - 需要CKey: {requiresCKey}, 有加密文件: {hasEncryptedFiles}");

                // 如果有加密文件但CKey无效，显示警告但允许继续（用于重打包）
                if (requiresCKey && (string.IsNullOrEmpty(ckey) || ckey == "123456" || !decryptKeyValid))
                {
                    // A missing or default key and a wrong key get different wording; declining
                    // either one hides progress and ends the edit.
                    string message = string.IsNullOrEmpty(ckey) || ckey == "123456"
                        ? "PVK文件包含加密内容，但未提供有效的解密密钥(Ckey)。\n\n当前只能查看文件列表，无法编辑加密文件的内容，但基本信息仍可编辑。\n\n是否继续进入部分编辑模式？"
                        : "PVK文件包含加密内容，但提供的解密密钥(Ckey)不正确。\n\n当前只能查看文件列表，无法编辑加密文件的内容，但基本信息仍可编辑。\n\n是否继续进入部分编辑模式？";

                    if (MessageBox.Show(message, "缺少解密密钥",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        HideProgress();
                        return;
                    }
                }

                // Each package name maps to one fixed folder under %TEMP%\PVKEdit. Leftovers from
                // an earlier edit are deleted first; if that fails the old contents stay, and
                // CreateDirectory reuses the existing folder.
                string tempPath = Path.Combine(Path.GetTempPath(), "PVKEdit", Path.GetFileNameWithoutExtension(pvkPath));
                Console.WriteLine($"临时编辑路径: {tempPath}");

                if (Directory.Exists(tempPath))
                {
                    try
                    {
                        Directory.Delete(tempPath, true);
                        Console.WriteLine($"已清理现有临时目录");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"清理临时目录失败: {ex.Message}");
                    }
                }

                Directory.CreateDirectory(tempPath);
                Console.WriteLine($"已创建临时目录");

                UpdateProgress(50, "正在解压PVK文件...");
                // ExtractPVKFile looks up the keys itself through GetLKeyFromSettings and
                // GetCKeyFromSettings. When it returns false, its own specific message has already
                // been shown before this generic one.
                if (!await ExtractPVKFile(pvkPath, tempPath))
                {
                    HideProgress();
                    MessageBox.Show("解压PVK文件失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                UpdateProgress(80, "正在读取配置文件...");
                // The INI expected after extraction is <temp>\<name>.ini. When it exists it
                // overrides the form; otherwise the current form is written there through
                // SavePVKInfoToIniFile.
                string iniPath = Path.Combine(tempPath, Path.GetFileNameWithoutExtension(pvkPath) + ".ini");
                PVKInfo newPvkInfo = null;
                if (File.Exists(iniPath))
                {
                    newPvkInfo = ReadPVKInfoFromIni(iniPath);
                    Console.WriteLine($"已读取PVK配置文件");
                    if (newPvkInfo != null)
                    {
                        LoadPVKInfoToForm(newPvkInfo, pvkName);
                    }
                }
                else
                {
                    Console.WriteLine("未找到PVK配置文件，使用之前读取的信息");
                    await SavePVKInfoToIniFile(tempPath, pvkName);
                }

                // 判断是否可以完全编辑（有CKey且能解密所有文件）
                bool canEditFiles = !requiresCKey || (!string.IsNullOrEmpty(ckey) && ckey != "123456" && decryptKeyValid);

                // Full mode applies when no entry is encrypted, or when the CKey is non-empty, not
                // "123456" and decrypted successfully; the same test sets HasValidCKey. For
                // example, a package with no encrypted entries gets full mode whatever the CKey
                // is.
                if (canEditFiles)
                {
                    // 完全编辑模式：可以编辑文件内容
                    isEditingPVK = true;
                    SetPVKInfoEditMode(true);
                    editingContext = new EditingContext
                    {
                        OriginalPvkPath = pvkPath,
                        TempEditPath = tempPath,
                        PvkName = Path.GetFileNameWithoutExtension(pvkPath),
                        HasValidCKey = !string.IsNullOrEmpty(ckey) && ckey != "123456" && decryptKeyValid
                    };
                    Console.WriteLine("进入完全编辑模式（可编辑基本信息和文件内容）");
                }
                else
                {
                    // 只读模式：基本信息可编辑，文件内容不可编辑
                    isEditingPVK = false;
                    SetPVKInfoEditMode(true); // 基本信息框保持可编辑
                    // In partial mode isEditingPVK stays false, so TryFindRepackButton disables
                    // the repack button and Enter-key saves take the non-editing path.
                    editingContext = new EditingContext
                    {
                        OriginalPvkPath = pvkPath,
                        TempEditPath = tempPath,
                        PvkName = Path.GetFileNameWithoutExtension(pvkPath),
                        HasValidCKey = false
                    };
                    Console.WriteLine("进入部分编辑模式（可编辑基本信息，但文件内容只读）");

                    MessageBox.Show("由于缺少有效的解密密钥(Ckey)，文件内容为只读模式，但基本信息仍可编辑并会在重打包时保存",
                                  "部分编辑模式", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // The Enter handler tests currentBrowserPath for the system temp path, so setting
                // it here routes form saves to the extracted copy.
                _fileBrowserModule.SetCurrentPath(tempPath);
                currentBrowserPath = tempPath;

                UpdateProgress(100, "编辑模式准备完成");
                await Task.Delay(500);
                HideProgress();
                RefreshPVKFileList();

                string modeDescription = canEditFiles ? "完全编辑" : "部分编辑";
                string modeMessage = $"已进入{modeDescription}模式";
                if (canEditFiles)
                {
                    modeMessage += "\n\n可以编辑基本信息和文件内容，修改后请点击'重打包'按钮保存更改";
                }
                else
                {
                    modeMessage += "\n\n可以编辑基本信息，但文件内容为只读模式。基本信息仍会在重打包时保存。";
                }

                MessageBox.Show(modeMessage, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                Console.WriteLine($"PVK编辑模式启动完成 - 模式: {modeDescription}");

                // Runs last, once isEditingPVK has its final value.
                UpdateButtonStatesSafe();
            }
            catch (OperationCanceledException)
            {
                HideProgress();
                Console.WriteLine("PVK编辑操作被取消");
                MessageBox.Show("操作已取消", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                HideProgress();
                Console.WriteLine($"编辑PVK失败: {ex.Message}\n{ex.StackTrace}");
                MessageBox.Show($"编辑失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);

                try
                {
                    // Cleanup removes the temp folder derived from the first selected path, and
                    // any failure is only logged.
                    string tempPath = Path.Combine(Path.GetTempPath(), "PVKEdit",
                        Path.GetFileNameWithoutExtension(SelectedPaths[0]));
                    if (Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, true);
                        Console.WriteLine("已清理临时目录");
                    }
                }
                catch (Exception cleanupEx)
                {
                    Console.WriteLine($"清理临时目录失败: {cleanupEx.Message}");
                }
            }
        }

        private void UpdateButtonStatesSafe()
        {
            try
            {
                // 直接查找并更新重打包按钮
                Console.WriteLine("更新按钮状态 - 安全模式");

                // 尝试找到重打包按钮
                TryFindRepackButton();

                Console.WriteLine("按钮状态更新完成");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新按钮状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries a fixed list of names and updates only the first button found: it is enabled
        /// exactly when isEditingPVK is true and gets a matching tooltip. If none of the names
        /// exists, nothing changes.
        /// </summary>
        private void TryFindRepackButton()
        {
            try
            {
                // 常见的重打包按钮名称
                string[] buttonNames = {
            "btnRepack", "btnRepackPVK", "btnRepackage",
            "btnSaveAndRepack", "btnApplyChanges", "btnRepackPVKFiles"
        };

                foreach (string name in buttonNames)
                {
                    var button = this.FindName(name) as Button;
                    if (button != null)
                    {
                        button.IsEnabled = isEditingPVK;
                        button.ToolTip = isEditingPVK ? "保存修改并重新打包PVK文件" : "只读模式下无法重打包";
                        Console.WriteLine($"找到并更新按钮: {name}");
                        return;
                    }
                }

                Console.WriteLine("未找到重打包按钮");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"查找重打包按钮失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Only a full edit from EditSelectedPVK sets a TempEditPath under the system temp path.
        /// Folder edits, single-file edits and info-only edits are ignored here unless their path
        /// happens to lie in the temp folder.
        /// </summary>
        private async void BtnRepack_Click(object sender, RoutedEventArgs e)
        {
            // 只重打包完全编辑时解压到的临时目录
            if (editingContext?.TempEditPath?.Contains(Path.GetTempPath()) != true) return;

            try
            {
                ShowProgress("正在重新打包PVK文件...");
                _cancellationTokenSource = new CancellationTokenSource();

                // The operation module repacks the temp folder over the original package.
                // Progress<int> captures the UI context when it is created here, so its reports
                // reach UpdateProgress on the UI thread.
                bool result = await _pvkOperationModule.RepackEditedPVKAsync(
                    editingContext.TempEditPath, editingContext.OriginalPvkPath,
                    new Progress<int>(progress => UpdateProgress(progress)),
                    _cancellationTokenSource.Token);

                if (result)
                {
                    MessageBox.Show($"重打包完成！已保存到 {Path.GetFileName(editingContext.OriginalPvkPath)}", "完成",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show("操作已取消", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Progress is hidden and the list refreshed whatever the outcome; hiding also
                // disposes the token source created above.
                HideProgress();
                RefreshPVKFileList();
            }
        }

        /// <summary>
        /// Info-only edit: reads the keys straight from PVKConfig, validates the load key, takes
        /// the package's INI from memory, and sets editingContext with TempEditPath null. That null
        /// is what makes the Enter handler call SaveAndRepackPVKInfo, which rewrites the package in
        /// place. Nothing is extracted and no temp folder is used.
        /// </summary>
        public async void EditSelectedPVKForInfoOnly()
        {
            if (!CheckLoginRequired("编辑PVK基本信息")) return;
            if (SelectedPaths.Count == 0) return;

            try
            {
                string pvkPath = SelectedPaths[0];
                if (!File.Exists(pvkPath) || Path.GetExtension(pvkPath).ToLower() != ".pvk")
                {
                    MessageBox.Show("请选择有效的PVK文件", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string pvkName = Path.GetFileNameWithoutExtension(pvkPath);
                string ckey = PVKConfig.CurrentCKey;
                string lkey = PVKConfig.CurrentLKey;

                Console.WriteLine($"编辑PVK基本信息 - CKey长度: {ckey?.Length ?? 0}, LKey长度: {lkey?.Length ?? 0}");

                if (string.IsNullOrEmpty(lkey) || lkey == "123456")
                {
                    if (MessageBox.Show("必须设置有效的加载密钥(Lkey)才能编辑PVK文件。\n\n当前使用的是默认密钥，可能无法正确解密文件。\n\n是否立即打开PVK设置配置密钥？",
                                  "安全验证", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes &&
                        Window.GetWindow(this) is ModManagerWindow ownerWindow)
                    {
                        ownerWindow.tabMain.SelectedIndex = 2; // PVK密钥页
                    }
                    return;
                }

                ShowProgress("正在进入基本信息编辑模式...");

                var pvkLoader = new PvkLoader();
                UpdateProgress(30, "正在验证密钥...");

                bool lkeyValid, decryptKeyValid;
                // Keys come only from PVKConfig here, not from the per-mod key lookup that
                // EditSelectedPVK uses.
                var pvkFiles = pvkLoader.LoadPvkFile(pvkPath, lkey, ckey, out lkeyValid, out decryptKeyValid);

                if (!lkeyValid)
                {
                    HideProgress();
                    MessageBox.Show("加载密钥验证失败，无法编辑文件", "密码错误",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                PVKInfo pvkInfo = null;
                // The first entry whose name ends in .ini is used, decoded as UTF-8; without one,
                // the form gets defaults named after the file.
                string iniContent = FindIniFileInPVK(pvkFiles);
                if (!string.IsNullOrEmpty(iniContent))
                {
                    pvkInfo = ParseIniContent(iniContent);
                    Console.WriteLine($"从PVK包内INI文件读取信息成功");
                }
                else
                {
                    pvkInfo = new PVKInfo
                    {
                        Name = pvkName,
                        Version = "1.0",
                        Author = "",
                        Info = "",
                        Type = "0"
                    };
                    Console.WriteLine("PVK包内没有INI文件，使用默认信息");
                }

                LoadPVKInfoToForm(pvkInfo, pvkName);
                SetPVKInfoEditMode(true);

                editingContext = new EditingContext
                {
                    OriginalPvkPath = pvkPath,
                    TempEditPath = null,
                    PvkName = pvkName,
                    HasValidCKey = decryptKeyValid
                };
                // isEditingPVK true with TempEditPath null is the state TxtPVK_KeyDown looks for
                // to repack in place.
                isEditingPVK = true;

                UpdateProgress(100, "基本信息编辑模式准备完成");
                await Task.Delay(500);
                HideProgress();

                MessageBox.Show("已进入PVK基本信息编辑模式。\n\n修改后按回车键保存，信息将直接保存到PVK包内。",
                              "编辑模式", MessageBoxButton.OK, MessageBoxImage.Information);
                Console.WriteLine($"PVK基本信息编辑模式启动: {pvkPath}");
            }
            catch (Exception ex)
            {
                HideProgress();
                Console.WriteLine($"编辑PVK基本信息失败: {ex.Message}\n{ex.StackTrace}");
                MessageBox.Show($"编辑失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the text of the first .ini entry in list order, whatever its folder or base
        /// name. An exception while decoding moves on to the next .ini entry; null when there is
        /// none.
        /// </summary>
        private string FindIniFileInPVK(List<PvkFileEntry> files)
        {
            foreach (var file in files)
            {
                if (file.FileName.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string content = Encoding.UTF8.GetString(file.Data);
                        Console.WriteLine($"找到INI文件: {file.FileName}");
                        return content;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"读取INI文件内容失败: {ex.Message}");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Minimal INI reader. Blank lines and lines starting with # or ; are skipped, [section]
        /// lines switch the section, and only key=value lines inside a section named PVKInfo (any
        /// case) are used. Keys match case-insensitively, unknown keys are ignored, later
        /// duplicates overwrite earlier ones, and absent keys stay null. Parse errors are logged
        /// and the fields read so far are kept.
        /// </summary>
        private PVKInfo ParseIniContent(string iniContent)
        {
            PVKInfo pvkInfo = new PVKInfo();
            try
            {
                using (var reader = new StringReader(iniContent))
                {
                    string line;
                    string currentSection = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        string trimmedLine = line.Trim();
                        if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#") || trimmedLine.StartsWith(";"))
                            continue;

                        if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                        {
                            currentSection = trimmedLine.Trim('[', ']');
                            continue;
                        }

                        if (currentSection.Equals("PVKInfo", StringComparison.OrdinalIgnoreCase))
                        {
                            // Splitting at the first '=' only keeps any later ones in the value;
                            // for example info=a=b gives a=b, and a line without '=' is ignored.
                            var parts = trimmedLine.Split(new[] { '=' }, 2);
                            if (parts.Length == 2)
                            {
                                string key = parts[0].Trim();
                                string value = parts[1].Trim();

                                switch (key.ToLower())
                                {
                                    case "name": pvkInfo.Name = value; break;
                                    case "version": pvkInfo.Version = value; break;
                                    case "author": pvkInfo.Author = value; break;
                                    case "info": pvkInfo.Info = value; break;
                                    case "type": pvkInfo.Type = value; break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解析INI内容失败: {ex.Message}");
            }
            return pvkInfo;
        }
        /// <summary>
        /// Reads only the first six header bytes: four magic bytes, a version byte, then a flags
        /// byte whose bit 0 marks encryption (offsets 0, 4 and 5 of PvkFileHeader). Wrong magic, a
        /// file too short to index, or any I/O error returns false. The version byte is read only
        /// to advance to flags.
        /// </summary>
        private bool CheckIfPvkRequiresCKey(string pvkPath)
        {
            try
            {
                using (var stream = new FileStream(pvkPath, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(stream))
                {
                    byte[] magic = reader.ReadBytes(4);
                    if (magic[0] != 0x50 || magic[1] != 0x56 || magic[2] != 0x4B || magic[3] != 0x00)
                        return false;

                    byte version = reader.ReadByte();
                    byte flags = reader.ReadByte();

                    return (flags & 0x01) != 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the package with keys from GetLKeyFromSettings and GetCKeyFromSettings, refuses an
        /// empty result or an invalid load key, writes the files with ExtractFilesWithoutNesting,
        /// then makes sure &lt;extractPath&gt;\&lt;pvkName&gt;.ini exists. Each failure shows its
        /// own message and returns false.
        /// </summary>
        private async Task<bool> ExtractPVKFile(string pvkPath, string extractPath)
        {
            try
            {
                string lkey = GetLKeyFromSettings();
                string ckey = GetCKeyFromSettings();

                var pvkLoader = new PvkLoader();
                bool lkeyValid, decryptKeyValid;
                var pvkFiles = pvkLoader.LoadPvkFile(pvkPath, lkey, ckey, out lkeyValid, out decryptKeyValid);

                if (pvkFiles.Count == 0)
                {
                    MessageBox.Show("无法加载PVK文件或文件为空", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                if (!lkeyValid)
                {
                    MessageBox.Show("加载密钥验证失败", "安全验证失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                var pvkExtractor = new PvkExtractor();
                bool result = ExtractFilesWithoutNesting(pvkFiles, extractPath, decryptKeyValid);

                // 在解压后，检查INI文件是否存在
                if (result)
                {
                    string iniPath = Path.Combine(extractPath,
                        Path.GetFileNameWithoutExtension(pvkPath) + ".ini");

                    // A missing INI is generated by CreateIniFromPVKInfo from the INI beside the
                    // .pvk file, or from defaults.
                    if (!File.Exists(iniPath))
                    {
                        Console.WriteLine($"警告: 解压后未找到INI文件: {iniPath}");
                        // 尝试从PVK文件创建INI文件
                        CreateIniFromPVKInfo(pvkPath, extractPath);
                    }
                    else
                    {
                        Console.WriteLine($"INI文件解压成功: {iniPath}");
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"解压PVK失败 {Path.GetFileName(pvkPath)}: {ex.Message}", "错误",
                          MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes every entry under extractPath after removing at most one known top-level folder
        /// (sn01 to sn255 and a fixed set of names) from its stored FilePath. Example: FilePath
        /// sn03\maps lands in extractPath\maps, FilePath texture lands in extractPath itself, and
        /// Other\x stays extractPath\Other\x. Per-file errors are logged and skipped, and the
        /// method still returns true.
        /// </summary>
        private bool ExtractFilesWithoutNesting(List<PvkFileEntry> files, string extractPath, bool decryptKeyValid)
        {
            // Nothing is written unless decryptKeyValid is true; the caller then sees false.
            if (!decryptKeyValid)
            {
                MessageBox.Show("无法解压加密文件：缺少有效的解密密钥", "解密失败",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            try
            {
                Console.WriteLine($"开始解压文件到: {extractPath}");

                if (!Directory.Exists(extractPath))
                {
                    Directory.CreateDirectory(extractPath);
                }

                // 定义需要去掉的文件夹名称列表
                var foldersToRemove = new List<string>();

                // 添加sn文件夹（sn01-sn255）
                for (int i = 1; i <= 255; i++)
                {
                    // D2 pads to at least two digits: 1 to 9 become sn01 to sn09, 10 to 99 stay
                    // two digits, and 100 to 255 have three, as in sn100.
                    foldersToRemove.Add($"sn{i:D2}");
                }

                // 添加其他文件夹
                foldersToRemove.AddRange(new[]
                {
            "cmodel", "Common", "image", "Level", "mc",
            "mmv", "music", "Patch", "pmodel", "PScriptLib",
            "SFX", "texture"
        });

                foreach (var file in files)
                {
                    try
                    {
                        // 去掉文件夹前缀
                        string filePath = file.FilePath;

                        // 检查是否需要去掉文件夹前缀
                        foreach (string folderToRemove in foldersToRemove)
                        {
                            // The prefix must be followed by a backslash, so sn01 matches sn01\x
                            // but not sn011\x, and paths written with forward slashes are not
                            // stripped. The first matching name wins because of the break.
                            if (!string.IsNullOrEmpty(filePath) && filePath.StartsWith(folderToRemove + "\\", StringComparison.OrdinalIgnoreCase))
                            {
                                filePath = filePath.Substring(folderToRemove.Length + 1);
                                Console.WriteLine($"去掉文件夹前缀: {folderToRemove} -> 新路径: {filePath}");
                                break;
                            }
                            // 如果文件直接就在根目录（没有路径）
                            else if (filePath != null && filePath.Equals(folderToRemove, StringComparison.OrdinalIgnoreCase))
                            {
                                filePath = "";
                                Console.WriteLine($"去掉根文件夹: {folderToRemove} -> 根目录");
                                break;
                            }
                        }

                        string dirPath = string.IsNullOrEmpty(filePath) ?
                            extractPath : Path.Combine(extractPath, filePath);
                        string fullFilePath = Path.Combine(dirPath, file.FileName);

                        // Entries whose directory or file path resolves outside extractPath, for
                        // example through .. segments or a rooted FilePath that Combine keeps as
                        // is, are skipped before any folder is created.
                        if (!IsPathWithinFolder(extractPath, dirPath) || !IsPathWithinFolder(extractPath, fullFilePath))
                        {
                            Console.WriteLine($"跳过超出解压目录的条目: {file.FilePath}\\{file.FileName}");
                            continue;
                        }

                        if (!Directory.Exists(dirPath))
                        {
                            Directory.CreateDirectory(dirPath);
                        }

                        byte[] decryptedData = file.Data;

                        if ((file.Flags & 1) != 0 && decryptKeyValid)
                        {
                            string ckey = GetCKeyFromSettings();
                            if (!string.IsNullOrEmpty(ckey) && ckey != "123456")
                            {
                                Console.WriteLine($"解密文件: {file.FileName}");
                            }
                        }

                        // The entry's Data is written exactly as LoadPvkFile returned it.
                        File.WriteAllBytes(fullFilePath, decryptedData);

                        try
                        {
                            // Restores the stored last-write time; a timestamp that cannot be
                            // applied is only logged.
                            DateTime timestamp = DateTime.FromFileTime((long)file.Timestamp);
                            File.SetLastWriteTime(fullFilePath, timestamp);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"设置文件时间失败 {file.FileName}: {ex.Message}");
                        }

                        Console.WriteLine($"解压文件: {(string.IsNullOrEmpty(filePath) ? "" : filePath + "\\")}{file.FileName} -> {fullFilePath}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"解压单个文件失败 {file.FileName}: {ex.Message}");
                    }
                }

                Console.WriteLine($"解压完成，共处理 {files.Count} 个文件");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解压文件失败: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Normalises both paths with GetFullPath, trims trailing separators, appends exactly one,
        /// then compares as a case-insensitive prefix.
        /// </summary>
        private static bool IsPathWithinFolder(string basePath, string candidatePath)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // The appended separator keeps siblings that share a prefix from matching: base C:\out
            // becomes C:\out\, and candidate C:\out2\a becomes C:\out2\a\, which does not start
            // with it; the base itself matches.
            string fullBase = Path.GetFullPath(basePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string fullCandidate = Path.GetFullPath(candidatePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullCandidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes a six-line [PVKInfo] INI (name, version, author, info, type) into extractPath in
        /// UTF-8 with a byte-order mark. Each value passes through CleanTextForIni so it stays on
        /// one line. Missing fields fall back to the file name, 1.0, empty strings and type 0;
        /// errors are only logged.
        /// </summary>
        private void CreateIniFromPVKInfo(string pvkPath, string extractPath)
        {
            try
            {
                string pvkName = Path.GetFileNameWithoutExtension(pvkPath);
                string iniPath = Path.Combine(extractPath, pvkName + ".ini");

                Console.WriteLine($"创建INI文件在: {iniPath}");

                // 尝试从PVK加载信息
                var pvkInfo = ReadPVKInfoFromPVK(pvkPath);

                // 清理文本
                string cleanName = CleanTextForIni(pvkInfo?.Name ?? pvkName);
                string cleanVersion = CleanTextForIni(pvkInfo?.Version ?? "1.0");
                string cleanAuthor = CleanTextForIni(pvkInfo?.Author ?? "");
                string cleanInfo = CleanTextForIni(pvkInfo?.Info ?? "");
                string cleanType = CleanTextForIni(pvkInfo?.Type ?? "0");

                var iniLines = new List<string>
        {
            "[PVKInfo]",
            $"name={cleanName}",
            $"version={cleanVersion}",
            $"author={cleanAuthor}",
            $"info={cleanInfo}",
            $"type={cleanType}"
        };

                // 使用带BOM的UTF-8编码
                File.WriteAllLines(iniPath, iniLines, new UTF8Encoding(true));

                Console.WriteLine($"已自动创建INI文件: {iniPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"自动创建INI文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the INI next to the .pvk file (same folder, same base name) without opening the
        /// package. Without that INI it returns defaults that leave Type unset; null only on error,
        /// which the caller covers with ?? fallbacks.
        /// </summary>
        private PVKInfo ReadPVKInfoFromPVK(string pvkPath)
        {
            try
            {
                string pvkName = Path.GetFileNameWithoutExtension(pvkPath);
                string iniPath = Path.Combine(Path.GetDirectoryName(pvkPath), pvkName + ".ini");

                if (File.Exists(iniPath))
                {
                    Console.WriteLine($"从同目录找到INI文件: {iniPath}");
                    return ReadPVKInfoFromIni(iniPath);
                }

                return new PVKInfo
                {
                    Name = pvkName,
                    Version = "1.0",
                    Author = "",
                    Info = ""
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"从PVK文件读取信息失败: {ex.Message}");
                return null;
            }
        }

        private PVKInfo ReadPVKInfoFromIni(string iniPath)
        {
            return _pvkInfoModule.ReadPVKInfoFromIni(iniPath);
        }

        /// <summary>
        /// Context-menu creation: it needs login and exactly one selected folder, names the package
        /// after the title box text or else the folder, and has the operation module's
        /// CreatePVKFromFolderAsync write it into the browsing folder. An overwrite is confirmed,
        /// but the old file is not deleted here. Progress is always hidden in finally.
        /// </summary>
        public async void CreatePVKFromSelection()
        {
            if (!CheckLoginRequired("创建PVK")) return;

            var pvkControl = GetPVKKeyControlInstance();
            var currentAccount = pvkControl?.GetCurrentAccount();
            if (currentAccount != null)
            {
                Console.WriteLine($"用户 '{currentAccount.Username}' 正在创建PVK");

                if (!currentAccount.Username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("普通用户创建PVK，已记录");
                }
            }

            if (SelectedPaths.Count == 0) return;

            try
            {
                // Several items, or a single path that is not an existing folder, are refused.
                if (SelectedPaths.Count > 1 || !Directory.Exists(SelectedPaths[0]))
                {
                    MessageBox.Show("请选择单个文件夹进行PVK创建", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string folderPath = SelectedPaths[0];
                string folderName = Path.GetFileName(folderPath);
                // InvokeAsync reads the title box on the dispatcher and resumes with the trimmed
                // title, or with the folder name when the title is empty.
                string pvkName = await Dispatcher.InvokeAsync(() =>
    {
        if (!string.IsNullOrEmpty(txtPVKTitle?.Text?.Trim()))
        {
            return txtPVKTitle.Text.Trim();
        }
        return folderName;
    });

                // A null browsing path makes Combine throw, and the general catch reports it.
                string pvkPath = Path.Combine(CurrentBrowserPath, pvkName + ".pvk");
                // Declining the overwrite returns before any progress is shown.
                if (File.Exists(pvkPath))
                {
                    if (MessageBox.Show($"PVK文件 {pvkName}.pvk 已存在，是否覆盖？", "确认覆盖",
                                      MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                ShowProgress("正在创建PVK文件...");
                _cancellationTokenSource = new CancellationTokenSource();

                // 使用新的异步方法
                bool result = await _pvkOperationModule.CreatePVKFromFolderAsync(
                    folderPath, pvkPath,
                    new Progress<int>(progress => UpdateProgress(progress)),
                    _cancellationTokenSource.Token);

                if (result)
                {
                    MessageBox.Show($"创建完成！成功创建 {pvkName}.pvk", "完成",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("创建PVK失败", "错误",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show("操作已取消", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"创建过程出错: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                HideProgress();
            }
        }

        /// <summary>
        /// Builds a package in three steps: write &lt;folder&gt;\&lt;folder&gt;.ini from the form,
        /// read all files into memory, then pass them with the current keys and encryption setting
        /// to PvkCreator. On success the new file is loaded once as a check (logged only) and a
        /// list refresh is awaited. Returns false for an empty folder, a failed delete of an old
        /// file, a creator failure, or any error other than cancellation, which propagates. The
        /// caller must have set cancellationTokenSource.
        /// </summary>
        private async Task<bool> CreatePVKFromFolder(string folderPath, string pvkPath)
        {
            try
            {
                // 确保目标目录存在
                string targetDir = Path.GetDirectoryName(pvkPath);
                // Creating the parent folder lets a package target a folder that does not exist
                // yet.
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                    Console.WriteLine($"创建目录: {targetDir}");
                }

                string lkey = GetLKeyFromSettings();
                string ckey = GetCKeyFromSettings();
                bool encrypt = IsEncryptionEnabled();

                // Keys are resolved once and reused both for writing and for the check load below.
                var config = new PvkConfig
                {
                    Lkey = lkey,
                    Ckey = ckey,
                    EnableEncryption = encrypt
                };

                Console.WriteLine($"创建PVK配置: LKey长度={lkey?.Length ?? 0}, CKey长度={ckey?.Length ?? 0}, 加密={config.EnableEncryption}");

                // 先获取文件夹名称和PVK名称
                string pvkName = Path.GetFileNameWithoutExtension(pvkPath);
                string folderName = Path.GetFileName(folderPath);

                Console.WriteLine($"文件夹路径: {folderPath}");
                Console.WriteLine($"文件夹名称: {folderName}, PVK名称: {pvkName}");

                // 步骤1：基于标题框信息创建INI文件
                bool iniCreated = false;
                // The INI is written at most twice; a failure only warns, and packing goes on
                // without it.
                try
                {
                    Console.WriteLine($"开始创建INI文件...");

                    // 直接调用SavePVKInfoToIniFile方法，它会优先使用标题框信息
                    await _pvkInfoModule.SavePVKInfoToIniFile(folderPath, folderName);

                    // 检查INI文件是否已经创建
                    string iniPath = Path.Combine(folderPath, folderName + ".ini");
                    if (File.Exists(iniPath))
                    {
                        var iniInfo = new FileInfo(iniPath);
                        Console.WriteLine($"INI文件创建成功: {iniPath}, 大小: {iniInfo.Length} 字节");
                        iniCreated = true;

                        // 读取并打印INI文件内容用于调试
                        try
                        {
                            string[] iniContent = File.ReadAllLines(iniPath, Encoding.UTF8);
                            Console.WriteLine("INI文件内容:");
                            foreach (string line in iniContent)
                            {
                                Console.WriteLine($"  {line}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"读取INI文件内容失败: {ex.Message}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"警告: INI文件创建失败，文件不存在: {iniPath}");

                        // 尝试再次创建
                        Console.WriteLine($"尝试重新创建INI文件...");
                        await _pvkInfoModule.SavePVKInfoToIniFile(folderPath, folderName);

                        if (File.Exists(iniPath))
                        {
                            Console.WriteLine($"重新创建INI文件成功");
                            iniCreated = true;
                        }
                        else
                        {
                            Console.WriteLine($"重新创建INI文件仍然失败");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"创建INI文件异常: {ex.Message}");
                    Console.WriteLine($"堆栈跟踪: {ex.StackTrace}");

                    // 显示错误信息但继续执行
                    MessageBox.Show($"INI文件创建失败，但将继续创建PVK: {ex.Message}", "警告",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // 步骤2：收集文件夹中的所有文件
                var files = await CollectFilesFromFolderWithProgress(folderPath, cancellationTokenSource.Token);

                // Cancellation from collection is not caught here because of the filtered catch at
                // the end; the caller handles it.
                if (files.Count == 0)
                {
                    MessageBox.Show($"文件夹 {Path.GetFileName(folderPath)} 中没有文件", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // 检查INI文件是否已包含在文件列表中
                bool iniFileIncluded = false;
                // Collection reads the whole folder, so the INI written in step 1 is normally
                // already in the list under FilePath equal to the folder name. The manual add
                // covers an INI that was created but not collected, and puts it at the package
                // root with an empty FilePath.
                string expectedIniFileName = folderName + ".ini";

                Console.WriteLine($"检查文件列表中的INI文件:");
                foreach (var file in files)
                {
                    string displayPath = string.IsNullOrEmpty(file.FilePath) ? "根目录" : file.FilePath;
                    Console.WriteLine($"  - {displayPath}\\{file.FileName}");

                    if (file.FileName.Equals(expectedIniFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        iniFileIncluded = true;
                        Console.WriteLine($"找到INI文件在文件列表中: {file.FilePath}\\{file.FileName}");
                    }
                }

                if (!iniFileIncluded && iniCreated)
                {
                    Console.WriteLine($"警告: INI文件已创建但未包含在文件列表中: {expectedIniFileName}");

                    // 手动添加INI文件到文件列表
                    try
                    {
                        string iniPath = Path.Combine(folderPath, expectedIniFileName);
                        if (File.Exists(iniPath))
                        {
                            var iniFileInfo = new FileInfo(iniPath);
                            var iniEntry = new PvkFileEntry
                            {
                                FileName = expectedIniFileName,
                                FilePath = "",
                                Data = File.ReadAllBytes(iniPath),
                                FileSize = (uint)iniFileInfo.Length,
                                Timestamp = (ulong)iniFileInfo.LastWriteTime.ToFileTime()
                            };
                            files.Add(iniEntry);
                            Console.WriteLine($"已手动添加INI文件到文件列表: {expectedIniFileName}");
                            iniFileIncluded = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"手动添加INI文件失败: {ex.Message}");
                    }
                }

                Console.WriteLine($"最终打包的文件结构:");
                foreach (var file in files)
                {
                    string displayPath = string.IsNullOrEmpty(file.FilePath) ? "根目录" : file.FilePath;
                    Console.WriteLine($"  - {displayPath}\\{file.FileName}");
                }

                // 步骤3：使用完整的文件列表创建PVK
                var creator = new PvkCreator();

                // 如果文件已存在，先删除
                if (File.Exists(pvkPath))
                {
                    // An existing package at the target is deleted before packing; a failed delete
                    // aborts with a message before PvkCreator runs.
                    try
                    {
                        File.Delete(pvkPath);
                        Console.WriteLine($"清理已存在的PVK文件: {pvkPath}");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"无法删除已存在的文件: {ex.Message}", "错误",
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }

                Console.WriteLine($"开始创建PVK文件: {pvkPath}");
                bool success = creator.CreatePvkFile(pvkPath, files, config, folderPath, false);

                if (success)
                {
                    Console.WriteLine($"PVK文件创建成功: {pvkPath}, 加密状态: {config.EnableEncryption}");
                    Console.WriteLine($"包含文件数量: {files.Count}");

                    // 由于文件已创建，最后确认INI文件
                    Console.WriteLine($"INI文件状态: {(iniFileIncluded ? "已包含" : "未包含")}");

                    // 验证PVK文件是否正确创建
                    if (File.Exists(pvkPath))
                    {
                        var fileInfo = new FileInfo(pvkPath);
                        Console.WriteLine($"PVK文件验证: 大小={fileInfo.Length}字节, 路径={pvkPath}");

                        // 尝试验证PVK文件可以正确加载
                        try
                        {
                            // The check load uses the same keys; its result is only logged and
                            // does not change the return value.
                            var loader = new PvkLoader();
                            bool lkeyValid, decryptKeyValid;
                            var loadedFiles = loader.LoadPvkFile(pvkPath, lkey, ckey,
                                                               out lkeyValid, out decryptKeyValid);
                            Console.WriteLine($"PVK文件验证: 加载文件数量={loadedFiles.Count}, " +
                                             $"加载密钥有效={lkeyValid}, 解密密钥有效={decryptKeyValid}");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"PVK文件验证失败: {ex.Message}");
                        }
                    }
                    else
                    {
                        // A creator that reports success without producing the file is treated as
                        // a failure.
                        Console.WriteLine($"警告: PVK文件创建后不存在: {pvkPath}");
                        return false;
                    }

                    // BeginInvoke queues the refresh on the dispatcher, and awaiting the operation
                    // waits until the refresh has run.
                    await this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RefreshPVKFileList();
                    }));
                }
                else
                {
                    Console.WriteLine($"PVK文件创建失败: {pvkPath}");
                }

                if (success)
                {
                    Console.WriteLine($"PVK创建成功！文件: {Path.GetFileName(pvkPath)}\n包含文件: {files.Count} 个\nINI文件: {(iniFileIncluded ? "已包含" : "未包含")}");
                }
                else
                {
                    Console.WriteLine($"PVK创建失败: {Path.GetFileName(pvkPath)}");
                }

                return success;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Console.WriteLine($"创建PVK失败 {Path.GetFileName(folderPath)}: {ex.Message}");
                Console.WriteLine($"堆栈跟踪: {ex.StackTrace}");
                MessageBox.Show($"创建PVK失败 {Path.GetFileName(folderPath)}: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Extracts every selected .pvk into a folder named after it inside the browsing folder.
        /// Before starting it requires a non-empty load key and, for each selected package whose
        /// header marks encryption, a non-empty CKey other than "123456". Existing target folders
        /// are replaced only after confirmation. Per-package errors are shown and the loop
        /// continues; cancellation ends the loop, and the summary then says cancelled.
        /// </summary>
        public async void ExtractSelectedPVK()
        {
            if (!CheckLoginRequired("解压PVK")) return;

            string lkey = GetLKeyFromSettings();
            string ckey = GetCKeyFromSettings();

            if (string.IsNullOrEmpty(lkey))
            {
                MessageBox.Show("必须提供有效的加载密钥(LKey)才能解压PVK文件", "密钥无效",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            foreach (var pvkPath in SelectedPaths)
            {
                if (Path.GetExtension(pvkPath).ToLower() == ".pvk")
                {
                    if (CheckIfPvkRequiresCKey(pvkPath))
                    {
                        // One encrypted package without a usable CKey aborts the whole command
                        // before anything is extracted.
                        if (string.IsNullOrEmpty(ckey) || ckey == "123456")
                        {
                            MessageBox.Show($"文件 {Path.GetFileName(pvkPath)} 需要解密密钥(CKey)，但未提供有效密钥",
                                          "缺少解密密钥", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                }
            }

            var pvkControl = GetPVKKeyControlInstance();
            var currentAccount = pvkControl?.GetCurrentAccount();
            if (currentAccount != null)
            {
                Console.WriteLine($"用户 '{currentAccount.Username}' 正在解压PVK");

                if (!currentAccount.Username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("普通用户解压PVK，已记录");
                }
            }

            // This check comes after the key checks, so with no selection and no load key the key
            // message appears first.
            if (SelectedPaths.Count == 0)
            {
                MessageBox.Show("请先选择要解压的PVK文件", "提示",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                ShowProgress("正在解压PVK文件...");
                _cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = _cancellationTokenSource.Token;

                int totalFiles = SelectedPaths.Count;
                int processedFiles = 0;
                int successCount = 0;

                for (int i = 0; i < totalFiles; i++)
                {
                    if (cancellationToken.IsCancellationRequested) break;

                    string pvkPath = SelectedPaths[i];

                    if (File.Exists(pvkPath) && Path.GetExtension(pvkPath).ToLower() == ".pvk")
                    {
                        try
                        {
                            // Overall progress before each package is i × 100 / total; three
                            // packages give 0%, 33% and 66%. The operation module's own progress
                            // then overwrites the bar while that package runs.
                            UpdateProgress((i * 100) / totalFiles, $"正在解压: {Path.GetFileName(pvkPath)}");

                            string pvkName = Path.GetFileNameWithoutExtension(pvkPath);
                            // The target is <browsing folder>\<package name>; for example pack.pvk
                            // extracts into <browsing folder>\pack.
                            string extractPath = Path.Combine(CurrentBrowserPath, pvkName);

                            // Declining the overwrite, or a failed delete of the old folder, skips
                            // only this package.
                            if (Directory.Exists(extractPath))
                            {
                                if (MessageBox.Show($"文件夹 {pvkName} 已存在，是否覆盖？", "确认覆盖",
                                                  MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                                {
                                    continue;
                                }

                                try
                                {
                                    Directory.Delete(extractPath, true);
                                    Console.WriteLine($"已删除现有目录: {extractPath}");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"删除目录失败: {ex.Message}");
                                    MessageBox.Show($"无法删除现有目录: {ex.Message}", "错误",
                                                  MessageBoxButton.OK, MessageBoxImage.Error);
                                    continue;
                                }
                            }


                            bool success = await _pvkOperationModule.ExtractPVKFileAsync(
    pvkPath, extractPath,
    new Progress<int>(progress => UpdateProgress(progress)),
    cancellationToken);

                            if (success)
                            {
                                successCount++;
                                Console.WriteLine($"解压成功: {Path.GetFileName(pvkPath)} -> {extractPath}");
                            }
                            else
                            {
                                Console.WriteLine($"解压失败: {Path.GetFileName(pvkPath)}");
                            }

                            await Task.Delay(50);
                        }
                        catch (OperationCanceledException)
                        {
                            Console.WriteLine($"解压操作被取消: {Path.GetFileName(pvkPath)}");
                            break;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"解压文件失败 {Path.GetFileName(pvkPath)}: {ex.Message}");
                            MessageBox.Show($"解压失败 {Path.GetFileName(pvkPath)}: {ex.Message}", "错误",
                                          MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        Console.WriteLine($"跳过无效文件: {pvkPath}");
                    }

                    processedFiles++;
                }

                // The cancellation state is read here, before the finally block disposes the
                // source and sets it to null.
                bool wasCancelled = _cancellationTokenSource?.Token.IsCancellationRequested == true;
                string resultMessage = wasCancelled ?
                    "操作已取消" :
                    $"解压完成！成功解压 {successCount}/{totalFiles} 个PVK文件";

                MessageBox.Show(resultMessage, "完成", MessageBoxButton.OK,
                              wasCancelled ? MessageBoxImage.Information : MessageBoxImage.Information);
                Console.WriteLine($"解压操作完成: {resultMessage}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解压过程出错: {ex.Message}");
                MessageBox.Show($"解压过程出错: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // HideProgress already disposes and clears _cancellationTokenSource, so the
                // explicit disposal after it usually finds null.
                HideProgress();
                RefreshPVKFileList();
                try
                {
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
                catch (Exception cancellationEx)
                {
                    Console.WriteLine($"清理 cancellation token 失败: {cancellationEx.Message}");
                }
            }
        }

        /// <summary>
        /// Asks once for the whole selection, wording the prompt for one folder, one file or
        /// several items, then deletes through DeleteSelectedItems. The list is refreshed only when
        /// every item succeeded; after a partial failure the user sees the per-item list followed
        /// by a general failure message.
        /// </summary>
        public void DeleteSelectedPVK()
        {
            if (SelectedPaths.Count == 0)
            {
                MessageBox.Show("请先选择要删除的文件或文件夹", "提示",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string message;
                if (SelectedPaths.Count == 1)
                {
                    string itemName = Path.GetFileName(SelectedPaths[0]);
                    if (Directory.Exists(SelectedPaths[0]))
                    {
                        message = $"确定要删除文件夹 '{itemName}' 吗？\n此操作将删除文件夹及其所有内容。";
                    }
                    else
                    {
                        message = $"确定要删除文件 '{itemName}' 吗？";
                    }
                }
                else
                {
                    message = $"确定要删除选中的 {SelectedPaths.Count} 个项目吗？";
                }

                if (MessageBox.Show(message, "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    bool deleteResult = DeleteSelectedItems();

                    if (deleteResult)
                    {
                        RefreshPVKFileList();
                        MessageBox.Show("删除成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("部分或全部项目删除失败，请检查文件是否被占用或没有权限。", "删除失败",
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Folders go through DeleteDirectorySafe and files through File.Delete; paths that no
        /// longer exist are skipped and count as success. Any failure clears allSuccess and adds
        /// the item's name to the list shown at the end.
        /// </summary>
        private bool DeleteSelectedItems()
        {
            bool allSuccess = true;
            List<string> failedItems = new List<string>();

            foreach (string path in SelectedPaths)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        // 尝试删除文件夹
                        if (DeleteDirectorySafe(path))
                        {
                            Console.WriteLine($"成功删除文件夹: {path}");
                        }
                        else
                        {
                            allSuccess = false;
                            failedItems.Add(Path.GetFileName(path));
                            Console.WriteLine($"删除文件夹失败: {path}");
                        }
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                        Console.WriteLine($"成功删除文件: {path}");
                    }
                }
                catch (Exception ex)
                {
                    allSuccess = false;
                    failedItems.Add(Path.GetFileName(path));
                    Console.WriteLine($"删除失败 {path}: {ex.Message}");
                }
            }

            // 如果有失败的项目，显示详细信息
            if (failedItems.Count > 0)
            {
                MessageBox.Show($"以下项目删除失败:\n\n{string.Join("\n", failedItems)}\n\n" +
                              $"可能的原因:\n• 文件正在被其他程序使用\n• 没有足够的权限\n• 文件被锁定",
                              "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return allSuccess;
        }

        // 安全的文件夹删除方法
        private bool DeleteDirectorySafe(string directoryPath)
        {
            try
            {
                // 首先尝试标准删除
                try
                {
                    // Only UnauthorizedAccessException, which Directory.Delete raises for
                    // read-only files, leads to the attribute-reset retry; other errors return
                    // false through the outer catch.
                    Directory.Delete(directoryPath, true);
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // 如果权限不足，尝试重置文件属性后再删除
                    return DeleteDirectoryWithResetAttributes(directoryPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"安全删除目录失败 {directoryPath}: {ex.Message}");
                return false;
            }
        }

        // 设置文件属性为正常后再删除
        private bool DeleteDirectoryWithResetAttributes(string directoryPath)
        {
            // Clears attributes across the whole tree, then retries the recursive delete once.
            try
            {
                ResetFileAttributesRecursive(directoryPath);
                Directory.Delete(directoryPath, true);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"重置属性后删除失败 {directoryPath}: {ex.Message}");
                return false;
            }
        }

        // 递归重置文件属性
        private void ResetFileAttributesRecursive(string directoryPath)
        {
            // Sets Normal on the folder, on each file and, recursively, on each subfolder. A
            // failure on a single file is logged and the walk continues; a failure listing a
            // folder stops only that branch.
            try
            {
                // 重置目录属性
                if (Directory.Exists(directoryPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);
                    dirInfo.Attributes = FileAttributes.Normal;
                }

                // 重置所有文件属性
                foreach (string file in Directory.GetFiles(directoryPath))
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"重置文件属性失败 {file}: {ex.Message}");
                    }
                }

                // 递归重置子目录属性
                foreach (string subDir in Directory.GetDirectories(directoryPath))
                {
                    ResetFileAttributesRecursive(subDir);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"递归重置属性失败 {directoryPath}: {ex.Message}");
            }
        }

        private void SetPVKInfoEditMode(bool enableEdit)
        {
            _pvkInfoModule.SetEditMode(enableEdit);
        }
        #endregion

        #region 重打包和信息读取
        /// <summary>
        /// Rewrites the package in place with the form's info: it loads every entry with the
        /// current keys, replaces or adds &lt;PvkName&gt;.ini, and packs them again. The original
        /// is moved to &lt;path&gt;.bak first; on success the backup is deleted, on failure the new
        /// file is removed and the backup restored. Encryption is used only when it is enabled and
        /// the edit started with a valid content key.
        /// </summary>
        private async Task SaveAndRepackPVKInfo()
        {
            try
            {
                if (editingContext == null || string.IsNullOrEmpty(editingContext.OriginalPvkPath))
                {
                    MessageBox.Show("编辑上下文无效", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ShowProgress("正在保存基本信息并重新打包...");

                string pvkPath = editingContext.OriginalPvkPath;
                string lkey = GetLKeyFromSettings();
                string ckey = GetCKeyFromSettings();

                var pvkLoader = new PvkLoader();
                bool lkeyValid, decryptKeyValid;
                var originalFiles = pvkLoader.LoadPvkFile(pvkPath, lkey, ckey, out lkeyValid, out decryptKeyValid);

                if (!lkeyValid)
                {
                    HideProgress();
                    MessageBox.Show("加载密钥验证失败，无法重新打包", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string newIniContent = CreateIniContentFromForm();
                var updatedFiles = UpdateOrAddIniFile(originalFiles, newIniContent, editingContext.PvkName);

                var config = new PvkConfig
                {
                    Lkey = lkey,
                    Ckey = ckey,
                    EnableEncryption = IsEncryptionEnabled() && editingContext.HasValidCKey
                };

                var creator = new PvkCreator();

                // 原包先移为备份，新包写成功后再删除，失败时还原
                string backupPath = pvkPath + ".bak";
                // Example: pack.pvk becomes pack.pvk.bak. Any older .bak is deleted first, and
                // File.Delete does nothing for a missing file, so File.Move never meets an
                // existing target.
                if (File.Exists(pvkPath))
                {
                    File.Delete(backupPath);
                    File.Move(pvkPath, backupPath);
                }

                if (creator.CreatePvkFile(pvkPath, updatedFiles, config, Path.GetDirectoryName(pvkPath), false))
                {
                    File.Delete(backupPath);
                    UpdateProgress(100, "保存并重新打包完成");
                    await Task.Delay(500);
                    HideProgress();

                    MessageBox.Show("PVK基本信息已成功保存到包内！", "成功",
                                  MessageBoxButton.OK, MessageBoxImage.Information);

                    // The form is reloaded from the info module's current values, not from the
                    // rewritten package.
                    var updatedInfo = _pvkInfoModule.GetCurrentPVKInfo();
                    LoadPVKInfoToForm(updatedInfo, editingContext.PvkName);
                }
                else
                {
                    // Restoring deletes whatever pack.pvk the creator left behind before moving
                    // the backup back.
                    if (File.Exists(backupPath))
                    {
                        File.Delete(pvkPath);
                        File.Move(backupPath, pvkPath);
                    }
                    HideProgress();
                    MessageBox.Show("重新打包失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                HideProgress();
                Console.WriteLine($"保存并重新打包失败: {ex.Message}");
                MessageBox.Show($"保存失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the [PVKInfo] section from the form with name, version, author and info lines,
        /// each ending in a newline. No type line is written here; UpdateOrAddIniFile appends one
        /// when the package already has an INI.
        /// </summary>
        private string CreateIniContentFromForm()
        {
            var pvkInfo = _pvkInfoModule.GetCurrentPVKInfo();
            string name = pvkInfo.Name;
            string version = pvkInfo.Version;
            string author = pvkInfo.Author;
            string info = pvkInfo.Info;

            StringBuilder iniContent = new StringBuilder();
            iniContent.AppendLine("[PVKInfo]");
            iniContent.AppendLine($"name={name}");
            iniContent.AppendLine($"version={version}");
            iniContent.AppendLine($"author={author}");
            iniContent.AppendLine($"info={info}");

            return iniContent.ToString();
        }

        /// <summary>
        /// Rebuilds the list in the same order, swapping every entry named &lt;pvkName&gt;.ini (any
        /// case, any folder) for one with the new text. The replacement keeps the old FilePath and
        /// Flags, gets the current time, and takes its type line from the old INI parsed with
        /// ParseIniContent, or 0 when it had none. Without such an entry, a new root-level entry
        /// with Flags 0 and no type line is appended.
        /// </summary>
        private List<PvkFileEntry> UpdateOrAddIniFile(List<PvkFileEntry> originalFiles, string newIniContent, string pvkName)
        {
            List<PvkFileEntry> updatedFiles = new List<PvkFileEntry>();
            bool iniFound = false;

            foreach (var file in originalFiles)
            {
                if (file.FileName.Equals(pvkName + ".ini", StringComparison.OrdinalIgnoreCase))
                {
                    // 表单没有类型字段，沿用包内原有的类型
                    string iniText = newIniContent + $"type={ParseIniContent(Encoding.UTF8.GetString(file.Data)).Type ?? "0"}{Environment.NewLine}";
                    // FileSize is the UTF-8 byte count, so it matches Data's length; a Chinese
                    // character, for instance, counts as 3 bytes.
                    var iniEntry = new PvkFileEntry
                    {
                        FileName = file.FileName,
                        FilePath = file.FilePath,
                        Data = Encoding.UTF8.GetBytes(iniText),
                        FileSize = (uint)Encoding.UTF8.GetByteCount(iniText),
                        Timestamp = (ulong)DateTime.Now.ToFileTime(),
                        Flags = file.Flags
                    };
                    updatedFiles.Add(iniEntry);
                    iniFound = true;
                    Console.WriteLine($"更新INI文件: {file.FileName}");
                }
                else
                {
                    updatedFiles.Add(file);
                }
            }

            if (!iniFound)
            {
                var newIniEntry = new PvkFileEntry
                {
                    FileName = pvkName + ".ini",
                    FilePath = "",
                    Data = Encoding.UTF8.GetBytes(newIniContent),
                    FileSize = (uint)Encoding.UTF8.GetByteCount(newIniContent),
                    Timestamp = (ulong)DateTime.Now.ToFileTime(),
                    Flags = 0
                };
                updatedFiles.Add(newIniEntry);
                Console.WriteLine($"添加新的INI文件: {newIniEntry.FileName}");
            }

            return updatedFiles;
        }

        private void CopyDirectory(string sourceDir, string destDir)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
            {
                return;
            }

            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destDir, file.Name);
                file.CopyTo(targetFilePath, true);
            }

            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                string newDestDir = Path.Combine(destDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestDir);
            }
        }

        /// <summary>
        /// Every refresh goes through the browser module, which the constructor creates before
        /// InitializePVKManager runs.
        /// </summary>
        private void RefreshPVKFileList()
        {
            _fileBrowserModule.RefreshFileList();
        }

        /// <summary>
        /// Every keystroke in the search box triggers a full refresh.
        /// </summary>
        private void TxtPVKFileSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshPVKFileList();
        }

        /// <summary>
        /// Looks under currentModPath for PVK\&lt;name&gt;\&lt;name&gt;.ini, then for
        /// &lt;name&gt;.ini directly in it, and parses the first one found. A missing INI gives
        /// defaults (the name, 1.0, empty author and info, type 0), and so does any error,
        /// including a null currentModPath.
        /// </summary>
        private PVKInfo ReadPVKInfo(string pvkName)
        {
            PVKInfo info = new PVKInfo();
            try
            {
                string infoPath = Path.Combine(Path.Combine(currentModPath, "PVK", pvkName), pvkName + ".ini");

                if (!File.Exists(infoPath))
                {
                    infoPath = Path.Combine(currentModPath, pvkName + ".ini");
                }

                if (!File.Exists(infoPath))
                {
                    string pvkPath = Path.Combine(currentModPath, pvkName + ".pvk");
                    if (File.Exists(pvkPath))
                    {
                        infoPath = Path.Combine(Path.GetDirectoryName(pvkPath), pvkName + ".ini");
                    }
                }

                if (File.Exists(infoPath))
                {
                    Console.WriteLine($"找到INI文件: {infoPath}");
                    string[] lines = File.ReadAllLines(infoPath);
                    string currentSection = "";

                    foreach (string line in lines)
                    {
                        string trimmedLine = line.Trim();
                        // Unlike ParseIniContent, lines starting with ; are not skipped here, and
                        // the section name is compared case-sensitively, so a [pvkinfo] section is
                        // ignored.
                        if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#")) continue;

                        if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                        {
                            currentSection = trimmedLine.Trim('[', ']');
                            continue;
                        }

                        var parts = trimmedLine.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string value = parts[1].Trim();

                            if (currentSection == "PVKInfo")
                            {
                                switch (key.ToLower())
                                {
                                    case "name": info.Name = value; break;
                                    case "version": info.Version = value; break;
                                    case "author": info.Author = value; break;
                                    case "info": info.Info = value; break;
                                    case "type": info.Type = value; break;
                                }
                            }
                        }
                    }

                    return info;
                }
                else
                {
                    Console.WriteLine($"未找到INI文件: {infoPath}");
                }

                info.Name = pvkName;
                info.Version = "1.0";
                info.Author = "";
                info.Info = "";
                info.Type = "0";
                return info;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取PVK信息失败: {ex.Message}");
                return new PVKInfo { Name = pvkName, Version = "1.0", Author = "", Info = "", Type = "0" };
            }
        }

        /// <summary>
        /// Unlike SetCurrentModPath, this leaves currentBrowserPath and the browser module's path
        /// unchanged before refreshing.
        /// </summary>
        public void InitializeWithModPath(string modPath)
        {
            currentModPath = modPath;
            RefreshPVKFileList();
            SyncModSelectionToPVK();
        }
        #endregion

        #region 文件加载和信息处理
        private void LstPVKFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 这个事件在构造函数中已经被重新绑定到模块方法
            // 保留这个方法是为了避免XAML错误
        }

        /// <summary>
        /// A missing file shows an error. For a .pvk it starts EditSelectedPVK, which takes its
        /// target from SelectedPaths, not from filePath. Any other file gets info from ReadPVKInfo
        /// by its base name and is shown with edit mode off.
        /// </summary>
        public void TryLoadPVKFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    MessageBox.Show("文件不存在", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string pvkName = Path.GetFileNameWithoutExtension(filePath);
                Console.WriteLine($"尝试加载PVK文件: {filePath}");

                if (Path.GetExtension(filePath).ToLower() == ".pvk")
                {
                    EditSelectedPVK();
                }
                else
                {
                    var pvkInfo = ReadPVKInfo(pvkName);
                    if (pvkInfo == null)
                    {
                        pvkInfo = new PVKInfo
                        {
                            Name = pvkName,
                            Version = "1.0",
                            Author = "",
                            Info = $"文件: {pvkName}",
                            Type = "0"
                        };
                    }

                    LoadPVKInfoToForm(pvkInfo, pvkName);
                    SetPVKInfoEditMode(false);
                    Console.WriteLine($"成功加载文件信息: {pvkInfo.Name}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载文件失败: {ex.Message}\n{ex.StackTrace}");
                MessageBox.Show($"加载文件失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private T FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild && typedChild.Name == name)
                {
                    return typedChild;
                }

                var result = FindVisualChild<T>(child, name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private void ClearPVKInfo()
        {
            _pvkInfoModule.ClearPVKInfo();
        }
        #endregion

        #region 编辑基本信息
        /// <summary>
        /// Same checks and dispatch as EditSelectedInfo, without the login step.
        /// </summary>
        private void BtnEditInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedPaths.Count == 0)
                {
                    MessageBox.Show("请先选择要编辑的文件夹或PVK文件", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (SelectedPaths.Count > 1)
                {
                    MessageBox.Show("请选择单个文件夹或PVK文件进行编辑", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string targetPath = SelectedPaths[0];

                if (Directory.Exists(targetPath))
                {
                    EditFolderInfo(targetPath);
                }
                else if (File.Exists(targetPath) && Path.GetExtension(targetPath).ToLower() == ".pvk")
                {
                    EditPVKFileInfo(targetPath);
                }
                else
                {
                    MessageBox.Show("请选择有效的文件夹或PVK文件", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"编辑失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edits the info of a plain folder: it reads &lt;folder&gt;\&lt;folder&gt;.ini if present,
        /// otherwise fills the form with the folder name, version 1.0 and empty fields.
        /// editingContext points both paths at the folder, so BtnRepack_Click ignores it unless the
        /// folder lies in the temp path; isEditingPVK is left as it was.
        /// </summary>
        private void EditFolderInfo(string folderPath)
        {
            try
            {
                string folderName = Path.GetFileName(folderPath);
                Console.WriteLine($"编辑文件夹基本信息: {folderPath}");

                string iniPath = Path.Combine(folderPath, folderName + ".ini");
                PVKInfo existingInfo = null;

                if (File.Exists(iniPath))
                {
                    existingInfo = ReadPVKInfoFromIni(iniPath);
                    Console.WriteLine($"找到现有INI文件: {iniPath}");
                }

                if (existingInfo != null)
                {
                    LoadPVKInfoToForm(existingInfo, folderName);
                }
                else
                {
                    // The form is cleared first, then filled directly; the title box is disabled
                    // so the name stays the folder name.
                    ClearPVKInfo();
                    txtPVKTitle.Text = folderName;
                    txtPVKTitle.IsEnabled = false;
                    txtPVKVersion.Text = "1.0";
                    txtPVKAuthor.Text = "";
                    txtPVKInfo.Text = "";
                }

                SetPVKInfoEditModeForFolder(true);

                editingContext = new EditingContext
                {
                    OriginalPvkPath = folderPath,
                    TempEditPath = folderPath,
                    PvkName = folderName,
                    HasValidCKey = true
                };

                MessageBox.Show($"已进入编辑模式，可以修改文件夹 '{folderName}' 的基本信息。\n\n名称固定为文件夹名，版本、作者、描述可自定义编辑。",
                              "编辑模式", MessageBoxButton.OK, MessageBoxImage.Information);

                Console.WriteLine($"文件夹编辑模式启动: {folderPath}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"编辑文件夹信息失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetPVKInfoEditModeForFolder(bool enableEdit)
        {
            _pvkInfoModule.SetFolderEditMode(enableEdit);
        }

        /// <summary>
        /// Loads info through ReadPVKInfo and sets editingContext with TempEditPath set to the
        /// package's folder. isEditingPVK is not changed here, so Enter-key saves follow whatever
        /// state it already holds.
        /// </summary>
        private void EditPVKFileInfo(string pvkPath)
        {
            try
            {
                string pvkName = Path.GetFileNameWithoutExtension(pvkPath);
                Console.WriteLine($"编辑PVK文件基本信息: {pvkPath}");

                PVKInfo pvkInfo = ReadPVKInfo(pvkName);

                LoadPVKInfoToForm(pvkInfo, pvkName);
                SetPVKInfoEditMode(true);

                editingContext = new EditingContext
                {
                    OriginalPvkPath = pvkPath,
                    TempEditPath = Path.GetDirectoryName(pvkPath),
                    PvkName = pvkName,
                    HasValidCKey = true
                };

                MessageBox.Show($"已进入编辑模式，可以修改PVK文件 '{pvkName}' 的基本信息。\n\n修改后信息会自动保存。",
                              "编辑模式", MessageBoxButton.OK, MessageBoxImage.Information);

                Console.WriteLine($"PVK文件编辑模式启动: {pvkPath}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"编辑PVK文件信息失败: {ex.Message}", "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region 回车键保存
        /// <summary>
        /// Shows the saved indicator and hides it three seconds later; each call starts its own
        /// one-shot timer.
        /// </summary>
        private void ShowPVKSaveStatus()
        {
            txtPVKSaveStatus.Visibility = Visibility.Visible;

            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += (s, e) =>
            {
                txtPVKSaveStatus.Visibility = Visibility.Collapsed;
                timer.Stop();
            };
            timer.Start();
        }

        private async Task SavePVKInfoToIniFile(string folderPath, string pvkName = null)
        {
            await _pvkInfoModule.SavePVKInfoToIniFile(folderPath, pvkName);
        }

        /// <summary>
        /// Attaches one Enter handler to the four info text boxes; any box that is null is skipped.
        /// </summary>
        private void BindEnterKeyEvents()
        {
            try
            {
                if (txtPVKTitle != null)
                {
                    txtPVKTitle.KeyDown += TxtPVK_KeyDown;
                }
                if (txtPVKVersion != null)
                {
                    txtPVKVersion.KeyDown += TxtPVK_KeyDown;
                }
                if (txtPVKAuthor != null)
                {
                    txtPVKAuthor.KeyDown += TxtPVK_KeyDown;
                }
                if (txtPVKInfo != null)
                {
                    txtPVKInfo.KeyDown += TxtPVK_KeyDown;
                }

                Console.WriteLine("PVK信息文本框回车键事件绑定完成");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"绑定回车键事件失败: {ex.Message}");
            }
        }
        /// <summary>
        /// Enter saves according to the edit state. In edit mode with TempEditPath null (info-only
        /// edit), the package is repacked in place. In edit mode while browsing inside the temp
        /// path, the info module saves to the extracted copy. Outside edit mode, the info module's
        /// own Enter handling saves. Handled is set only after a save that did not throw.
        /// </summary>
        private async void TxtPVK_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                try
                {
                    if (isEditingPVK && editingContext != null)
                    {
                        if (editingContext.TempEditPath == null)
                        {
                            await SaveAndRepackPVKInfo();
                            Console.WriteLine("回车键保存：PVK基本信息已保存并重新打包");
                        }
                        else if (currentBrowserPath?.Contains(Path.GetTempPath()) == true)
                        {
                            await _pvkInfoModule.SavePVKInfoToAppropriateLocation();
                            Console.WriteLine("回车键保存：信息已保存到临时目录");
                        }
                    }
                    else
                    {
                        await _pvkInfoModule.HandleEnterKeySaveAsync();
                        Console.WriteLine("回车键保存：信息已保存到同级文件夹");
                    }

                    ShowPVKSaveStatus();
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"回车键保存异常: {ex.Message}");
                    MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Describes the current edit: OriginalPvkPath is the package or folder being edited,
        /// TempEditPath is where its files are edited (null for info-only edits), PvkName is the
        /// base name used for the INI, and HasValidCKey says whether encrypted content may be
        /// repacked encrypted.
        /// </summary>
        public class EditingContext
        {
            public string OriginalPvkPath { get; set; }
            public string TempEditPath { get; set; }
            public string PvkName { get; set; }
            public bool HasValidCKey { get; set; }
        }
        #endregion

        /// <summary>
        /// Turns text into one INI line: control characters other than CR, LF and tab become
        /// spaces, line breaks become spaces, whitespace runs collapse to one space, the ends are
        /// trimmed, and the result is cut to 500 characters. For example " a\r\n\tb " becomes "a
        /// b". Null or empty input gives an empty string.
        /// </summary>
        private string CleanTextForIni(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (!char.IsControl(c) ||
                    c == '\r' || c == '\n' || c == '\t')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append(' ');
                }
            }

            string result = sb.ToString();

            // 清理连续空格和换行
            result = result.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // \s+ also catches tabs and any remaining whitespace, so no line break survives this
            // step.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\s+", " ").Trim();

            // 限制长度
            if (result.Length > 500)
            {
                result = result.Substring(0, 500);
            }

            return result;
        }

        /// <summary>
        /// Process-wide key settings shared by every instance and used wherever a key lookup falls
        /// back to static values. Both keys start as "123456", which the lookups treat as the unset
        /// default, and encryption starts off.
        /// </summary>
        public static class PVKConfig
        {
            public static string CurrentCKey { get; set; } = "123456";
            public static string CurrentLKey { get; set; } = "123456";
            public static bool CurrentEncryption { get; set; } = false;

            /// <summary>
            /// A null key resets to the default "123456"; only the key lengths are logged.
            /// </summary>
            public static void UpdateConfig(string ckey, string lkey, bool encryption)
            {
                CurrentCKey = ckey ?? "123456";
                CurrentLKey = lkey ?? "123456";
                CurrentEncryption = encryption;

                Console.WriteLine($"PVK配置已更新: CKey长度={CurrentCKey.Length}, LKey长度={CurrentLKey.Length}, 加密={CurrentEncryption}");
            }
        }

        /// <summary>
        /// One row of a file list: display values are preformatted strings (date, size, type,
        /// encryption text), and LastWriteTimeRaw and SizeInBytes hold the raw values.
        /// FileExplorerControl fills only Name, LastWriteTime, Size, Type, FullPath and
        /// IsDirectory.
        /// </summary>
        public class PVKFileItem
        {
            public string Name { get; set; }
            public string FileExtension { get; set; } = "";
            public string Version { get; set; }
            public string LastWriteTime { get; set; }
            public string Size { get; set; }
            public string Type { get; set; }
            public string IsEncrypted { get; set; }
            public string FullPath { get; set; }
            public bool IsDirectory { get; set; }
            public DateTime LastWriteTimeRaw { get; set; }
            public long SizeInBytes { get; set; }
        }

        /// <summary>
        /// Builds the settings panel's content on first show and toggles the panel's height and
        /// visibility. Its check boxes are created in code and registered by name on the parent
        /// control, which is how the parent's FindName lookups reach them. Changing a box saves the
        /// fields and refilters at once; Apply refilters, refreshes and closes; Cancel only closes,
        /// and closing saves again, so changes are kept either way.
        /// </summary>
        public class FileBrowserSettingsManager
        {
            private readonly PVKManagementControl _parent;
            private bool _isInitialized = false;

            public FileBrowserSettingsManager(PVKManagementControl parent)
            {
                _parent = parent;
            }

            public void ShowSettings()
            {
                try
                {
                    Console.WriteLine("FileBrowserSettingsManager: 显示设置");

                    // The controls are built only once, since RegisterName throws when the same
                    // name is registered a second time.
                    if (!_isInitialized)
                    {
                        InitializeSettings();
                        _isInitialized = true;
                    }

                    _parent.fileBrowserSettingsArea.Height = 500;
                    _parent.fileBrowserSettingsArea.Visibility = Visibility.Visible;
                    _parent.fileBrowserSettingsArea.UpdateLayout();

                    // Loaded after building, so new boxes show the stored flags instead of their
                    // unchecked defaults.
                    LoadCurrentSettings();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"FileBrowserSettingsManager 显示设置失败: {ex.Message}");
                }
            }

            public void HideSettings()
            {
                try
                {
                    Console.WriteLine("FileBrowserSettingsManager: 隐藏设置");
                    SaveSettings();

                    _parent.fileBrowserSettingsArea.Height = 0;
                    _parent.fileBrowserSettingsArea.Visibility = Visibility.Collapsed;
                    _parent.fileBrowserSettingsArea.UpdateLayout();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"FileBrowserSettingsManager 隐藏设置失败: {ex.Message}");
                }
            }

            private void InitializeSettings()
            {
                var contentPanel = _parent.fileBrowserSettingsContent;
                contentPanel.Children.Clear();

                var border = new Border
                {
                    Style = (Style)Application.Current.FindResource("ModernCard"),
                    Margin = new Thickness(10)
                };

                var innerPanel = new StackPanel
                {
                    Margin = new Thickness(0)
                };

                var title = new TextBlock
                {
                    Text = "📁 文件浏览器设置",
                    Style = (Style)Application.Current.FindResource("SubtitleText"),
                    Margin = new Thickness(0, 0, 0, 20)
                };
                innerPanel.Children.Add(title);

                CreateCheckBoxSetting(innerPanel, "显示所有文件", "chkShowAllFiles",
                    "显示所有文件类型，不仅仅是.pvk文件", false);
                CreateCheckBoxSetting(innerPanel, "只显示PVK文件", "chkShowPvkOnly",
                    "只显示.pvk文件，隐藏其他文件", false);
                CreateCheckBoxSetting(innerPanel, "检查PVK完整性", "chkCheckPvkIntegrity",
                    "检查PVK文件的完整性", false);

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 25, 0, 0)
                };

                var applyButton = new Button
                {
                    Content = "应用并关闭",
                    Width = 110,
                    Margin = new Thickness(0, 0, 10, 0),
                    Style = (Style)Application.Current.FindResource("AccentButton")
                };
                // WeakEventManager holds the handlers weakly, so the buttons' Click events do not
                // keep this manager alive.
                WeakEventManager<Button, RoutedEventArgs>.AddHandler(applyButton, "Click", OnApplyClick);

                var cancelButton = new Button
                {
                    Content = "取消",
                    Width = 110,
                    Style = (Style)Application.Current.FindResource("ModernButton")
                };
                WeakEventManager<Button, RoutedEventArgs>.AddHandler(cancelButton, "Click", OnCancelClick);

                buttonPanel.Children.Add(applyButton);
                buttonPanel.Children.Add(cancelButton);
                innerPanel.Children.Add(buttonPanel);

                border.Child = innerPanel;
                contentPanel.Children.Add(border);
            }

            private void CreateCheckBoxSetting(StackPanel parent, string content, string name, string tooltip, bool isChecked = false)
            {
                var settingPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 12)
                };

                var checkBox = new CheckBox
                {
                    Content = content,
                    Name = name,
                    ToolTip = tooltip,
                    IsChecked = isChecked,
                    VerticalAlignment = VerticalAlignment.Center,
                    Style = (Style)Application.Current.FindResource("ModernCheckBox")
                };
                WeakEventManager<CheckBox, RoutedEventArgs>.AddHandler(checkBox, "Checked", OnSettingChanged);
                WeakEventManager<CheckBox, RoutedEventArgs>.AddHandler(checkBox, "Unchecked", OnSettingChanged);
                settingPanel.Children.Add(checkBox);

                // Registering on the parent's name scope is what lets its FindName calls return
                // this box.
                _parent.RegisterName(name, checkBox);

                parent.Children.Add(settingPanel);
            }

            /// <summary>
            /// Runs on every check and uncheck, including changes made in code by
            /// LoadFileBrowserSettings. It saves the fields, rereads the three filter boxes (a
            /// missing one counts as false) and passes them to the browser module.
            /// </summary>
            private void OnSettingChanged(object sender, EventArgs e)
            {
                try
                {
                    Console.WriteLine($"设置改变 - 开始");

                    SaveSettings();

                    var checkBox = sender as CheckBox;
                    if (checkBox != null)
                    {
                        string settingName = checkBox.Name;
                        bool settingValue = checkBox.IsChecked == true;

                        Console.WriteLine($"设置实时改变: {settingName} = {settingValue}");

                        if (_parent != null && _parent._fileBrowserModule != null)
                        {
                            bool showAllFiles = false;
                            bool showPvkOnly = false;
                            bool checkPvkIntegrity = false;

                            var chkAllFiles = _parent.FindName("chkShowAllFiles") as CheckBox;
                            var chkPvkOnly = _parent.FindName("chkShowPvkOnly") as CheckBox;
                            var chkIntegrity = _parent.FindName("chkCheckPvkIntegrity") as CheckBox;

                            if (chkAllFiles != null) showAllFiles = chkAllFiles.IsChecked ?? false;
                            if (chkPvkOnly != null) showPvkOnly = chkPvkOnly.IsChecked ?? false;
                            if (chkIntegrity != null) checkPvkIntegrity = chkIntegrity.IsChecked ?? false;

                            Console.WriteLine($"实时设置: ShowAllFiles={showAllFiles}, ShowPvkOnly={showPvkOnly}");

                            _parent._fileBrowserModule.SetFilterOptions(showAllFiles, showPvkOnly, checkPvkIntegrity);

                            // BeginInvoke queues the refresh so it runs after the current Checked
                            // or Unchecked event has finished.
                            _parent.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                _parent.RefreshPVKFileList();
                            }));
                        }
                    }

                    Console.WriteLine($"设置改变 - 完成");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"设置改变异常: {ex.Message}");
                }
            }

            /// <summary>
            /// Saves the fields, reads all four boxes (missing ones count as false), passes the
            /// three filters to the browser module, refreshes, then closes the panel, which saves
            /// once more.
            /// </summary>
            private void OnApplyClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    Console.WriteLine("应用按钮点击 - 开始");

                    SaveSettings();

                    if (_parent != null)
                    {
                        bool showAllFiles = false;
                        bool showPvkOnly = false;
                        bool checkPvkIntegrity = false;
                        bool autoRefresh = false;

                        var chkAllFiles = _parent.FindName("chkShowAllFiles") as CheckBox;
                        var chkPvkOnly = _parent.FindName("chkShowPvkOnly") as CheckBox;
                        var chkIntegrity = _parent.FindName("chkCheckPvkIntegrity") as CheckBox;
                        var chkAutoRefresh = _parent.FindName("chkAutoRefresh") as CheckBox;

                        if (chkAllFiles != null) showAllFiles = chkAllFiles.IsChecked ?? false;
                        if (chkPvkOnly != null) showPvkOnly = chkPvkOnly.IsChecked ?? false;
                        if (chkIntegrity != null) checkPvkIntegrity = chkIntegrity.IsChecked ?? false;
                        if (chkAutoRefresh != null) autoRefresh = chkAutoRefresh.IsChecked ?? false;

                        Console.WriteLine($"应用设置: ShowAllFiles={showAllFiles}, ShowPvkOnly={showPvkOnly}");

                        if (_parent._fileBrowserModule != null)
                        {
                            _parent._fileBrowserModule.SetFilterOptions(showAllFiles, showPvkOnly, checkPvkIntegrity);
                        }

                        _parent.RefreshPVKFileList();
                    }

                    _parent.HideFileBrowserSettings();

                    Console.WriteLine("应用按钮点击 - 完成");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"应用按钮点击异常: {ex.Message}");
                }
            }

            private void OnCancelClick(object sender, RoutedEventArgs e)
            {
                _parent.HideFileBrowserSettings();
            }

            private void SaveSettings()
            {
                try
                {
                    _parent.SaveFileBrowserSettings();
                    Console.WriteLine("FileBrowserSettingsManager: 设置已保存");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"FileBrowserSettingsManager 保存设置失败: {ex.Message}");
                }
            }

            private void LoadCurrentSettings()
            {
                try
                {
                    _parent.LoadFileBrowserSettings();
                    Console.WriteLine("FileBrowserSettingsManager: 设置已加载");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"FileBrowserSettingsManager 加载设置失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Info fields as stored in a package INI's [PVKInfo] section: name, version, author, info
        /// and type, all kept as text.
        /// </summary>
        public class PVKInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Author { get; set; }
            public string Info { get; set; }
            public string Type { get; set; }
        }

        #region PvkChunk协议相关

        /// <summary>
        /// Header layout with no padding (Pack = 1): 4 magic bytes, version, flags, a 2-byte
        /// reserved field, a 16-byte salt, a 32-byte key hash and a 4-byte CRC, 60 bytes in all, at
        /// offsets 0, 4, 5, 6, 8, 24 and 56. Marshal.SizeOf gives these 60 bytes when headers are
        /// read from disk.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PvkFileHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] magic; // "PVK\0"
            public byte version;
            public byte flags;
            public ushort reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] salt;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] keyHash;
            public uint crc32;

            /// <summary>
            /// The argument is never read; calling this constructor creates the arrays at their
            /// fixed sizes and sets version 1 with flags, reserved and CRC zeroed, whereas
            /// default(PvkFileHeader) leaves the arrays null.
            /// </summary>
            public PvkFileHeader(bool init = false)
            {
                magic = new byte[] { 0x50, 0x56, 0x4B, 0x00 }; // "PVK\0"
                version = 0x01;
                flags = 0x00;
                reserved = 0;
                salt = new byte[16];
                keyHash = new byte[32];
                crc32 = 0;
            }
        }

        /// <summary>
        /// Static helpers around the header fields: a random salt, a PBKDF2 key hash, CRC-32, an
        /// AES transform of a buffer, and checks that read a file's header.
        /// </summary>
        public static class PvkEncryption
        {
            /// <summary>
            /// 16 random bytes from the system cryptographic random number generator, the header's
            /// salt size.
            /// </summary>
            public static byte[] GenerateSalt()
            {
                byte[] salt = new byte[16];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                {
                    rng.GetBytes(salt);
                }
                return salt;
            }

            /// <summary>
            /// PBKDF2 (Rfc2898DeriveBytes) over the key and salt with 10000 iterations, returning
            /// 32 bytes, the header's keyHash size. The same key and salt always give the same
            /// bytes, which ValidatePvkKey relies on.
            /// </summary>
            public static byte[] CalculateKeyHash(string key, byte[] salt)
            {
                using (var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(key, salt, 10000))
                {
                    return pbkdf2.GetBytes(32);
                }
            }

            /// <summary>
            /// Standard reflected CRC-32: start with all bits set, XOR each byte in and shift eight
            /// times, XORing 0xEDB88320 whenever the low bit is set, then invert. An empty array
            /// gives 0, and the ASCII digits 123456789 give CBF43926.
            /// </summary>
            public static uint CalculateCRC32(byte[] data)
            {
                uint crc = 0xFFFFFFFF;
                foreach (byte b in data)
                {
                    crc ^= b;
                    for (int j = 0; j < 8; j++)
                    {
                        if ((crc & 1) != 0)
                            crc = (crc >> 1) ^ 0xEDB88320;
                        else
                            crc >>= 1;
                    }
                }
                return ~crc;
            }

            /// <summary>
            /// Uses the 32-byte derived key, so AES runs with a 256-bit key, with a 16-byte zero IV
            /// and the library's default CBC mode and PKCS7 padding. The output replaces data
            /// through ref and grows to the next multiple of 16: 20 bytes become 32, and 16 become
            /// 32. Any exception returns false and leaves data as it was.
            /// </summary>
            public static bool EncryptDecryptData(ref byte[] data, string key, byte[] salt)
            {
                try
                {
                    using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
                    {
                        aes.Key = CalculateKeyHash(key, salt);
                        aes.IV = new byte[16];

                        using (var encryptor = aes.CreateEncryptor())
                        {
                            data = encryptor.TransformFinalBlock(data, 0, data.Length);
                        }
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            /// <summary>
            /// True only for a file at least one header long whose magic matches and whose flags
            /// bit 0 is set; short files, wrong magic and I/O errors give false. The bytes are
            /// pinned only while PtrToStructure copies them into the struct.
            /// </summary>
            public static bool IsPvkEncrypted(string filePath)
            {
                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    using (BinaryReader reader = new BinaryReader(fs))
                    {
                        if (fs.Length < Marshal.SizeOf(typeof(PvkFileHeader)))
                        {
                            return false;
                        }
                        var headerBytes = reader.ReadBytes(Marshal.SizeOf(typeof(PvkFileHeader)));
                        var headerHandle = GCHandle.Alloc(headerBytes, GCHandleType.Pinned);
                        var header = (PvkFileHeader)Marshal.PtrToStructure(headerHandle.AddrOfPinnedObject(), typeof(PvkFileHeader));
                        headerHandle.Free();
                        if (header.magic[0] != 0x50 || header.magic[1] != 0x56 || header.magic[2] != 0x4B || header.magic[3] != 0x00)
                        {
                            return false;
                        }
                        return (header.flags & 0x01) != 0;
                    }
                }
                catch
                {
                    return false;
                }
            }
            /// <summary>
            /// Reads the header's salt and stored hash, derives a hash from the given key with that
            /// salt, and returns true only when the two are byte-for-byte equal; any exception
            /// returns false.
            /// </summary>
            public static bool ValidatePvkKey(string filePath, string key)
            {
                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    using (BinaryReader reader = new BinaryReader(fs))
                    {
                        var headerBytes = reader.ReadBytes(Marshal.SizeOf(typeof(PvkFileHeader)));
                        var headerHandle = GCHandle.Alloc(headerBytes, GCHandleType.Pinned);
                        var header = (PvkFileHeader)Marshal.PtrToStructure(headerHandle.AddrOfPinnedObject(), typeof(PvkFileHeader));
                        headerHandle.Free();

                        byte[] calculatedHash = CalculateKeyHash(key, header.salt);
                        return calculatedHash.SequenceEqual(header.keyHash);
                    }
                }
                catch
                {
                    return false;
                }
            }
        }
        #endregion
    }
}
