/*
 * Runs the launcher's main window. On construction it restores the full-screen toggle from
 * config.ini, may show the migration dialog, makes sure FileRedi.ini exists, then scans the base
 * folder and each subfolder of mods into an ordered list and shows the mod recorded as selected.
 * The list and the current index are shared state: the mouse wheel steps through them, and each
 * display re-reads that mod's ini and info.jpg and writes its name back as SelectedMod. Clicking
 * the image starts an executable chosen by a per-user registry value, windowed or full screen per
 * config.ini. Closing the settings, migration or mod manager dialog rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace ModManagerGUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Mods in scan order: base first when its folder exists, then the subfolders of mods.
        /// LoadAllMods rebuilds it in place, and currentModIndex points into it.
        /// </summary>
        private List<ModData> availableMods;
        /// <summary>
        /// Position in availableMods of the mod on screen. It starts at 0, so the first scanned mod
        /// shows unless FileRedi.ini names another; it only means something while the list is
        /// non-empty.
        /// </summary>
        private int currentModIndex;
        /// <summary>
        /// Cursor position relative to the window when a drag began; OnMouseMove measures each
        /// movement against it.
        /// </summary>
        private Point dragStartPoint;

        /// <summary>
        /// The order of steps matters. The migration dialog is modal, so the mod scan below runs
        /// only after it closes and sees the disk as the dialog left it. FileRedi.ini is created
        /// before it is read for the selection.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because the steps below read and set named controls such as
            // FullScreenToggle and btnSettings.
            InitializeComponent();
            
            // 初始化数据
            availableMods = new List<ModData>();
            
            // 初始化全屏设置从config.ini
            InitializeFullScreenSetting();
            
            // 检查是否需要显示迁移窗口（在初始化其他设置之前）
            Console.WriteLine("检查是否需要迁移...");
            // True only when there is no base folder but at least one of the listed resource files
            // or folders sits in the application directory.
            bool needsMigration = ShouldShowMigrationWindow();
            if (needsMigration)
            {
                Console.WriteLine("需要迁移，显示迁移窗口...");
                try
                {
                    // Unlike ShowMigrationWindow, no owner is set here; a failure is only logged
                    // and startup goes on.
                    MigrationWindow migrationWindow = new MigrationWindow();
                    migrationWindow.ShowDialog();
                    Console.WriteLine("迁移窗口创建成功");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("创建迁移窗口失败: " + ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }
            else
            {
                Console.WriteLine("不需要迁移");
            }
            
            // 创建默认配置文件（如果不存在）
            CreateDefaultConfigFile();
            
            // 绑定设置按钮点击事件
            btnSettings.Click += BtnSettings_Click;
            
            // 加载所有可用的MOD
            LoadAllMods();
            
            // 显示当前MOD
            if (availableMods.Count > 0)
            {
                // 检查FileRedi.ini中是否有选择的MOD记录
                string selectedModFromConfig = ReadSelectedModFromConfig();
                
                // 如果有记录，找到对应的MOD索引
                if (!string.IsNullOrEmpty(selectedModFromConfig))
                {
                    // The stored name is matched against folder names without regard to case. If
                    // nothing matches, for example because that mod folder was removed, the index
                    // stays 0.
                    int modIndex = availableMods.FindIndex(m => m.Name.Equals(selectedModFromConfig, StringComparison.OrdinalIgnoreCase));
                    if (modIndex >= 0)
                    {
                        currentModIndex = modIndex;
                    }
                }
                
                // DisplayMod also writes this mod's name back to FileRedi.ini, so every startup
                // rewrites SelectedMod even when nothing changed.
                DisplayMod(availableMods[currentModIndex]);
            }
        }
        
        // 初始化全屏设置
        private void InitializeFullScreenSetting()
        {
            // 读取config.ini中的全屏设置
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
            
            // The first line starting with FullScreen whose second space-separated token parses as
            // an integer decides. "FullScreen 1" checks the toggle; "FullScreen 0" or "FullScreen
            // 2" leaves it unchecked. Lines that fail to parse are skipped and the scan goes on.
            if (File.Exists(configPath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(configPath);
                    foreach (string line in lines)
                    {
                        string trimmedLine = line.Trim();
                        // This is a prefix test, so a line such as "FullScreenMode 1" also
                        // matches.
                        if (trimmedLine.StartsWith("FullScreen", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] parts = trimmedLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2 && int.TryParse(parts[1], out int value))
                            {
                                FullScreenToggle.IsChecked = (value == 1);
                                // Returning here skips the default below. Reaching the end of the
                                // file, or a read error, falls through to unchecked.
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("读取config.ini失败: " + ex.Message);
                }
            }
            
            // 如果config.ini不存在或没有FullScreen配置，默认为不全屏
            FullScreenToggle.IsChecked = false;
        }
        
        // 全屏切换按钮点击事件
        private void FullScreenToggle_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only true maps to 1, so both null and false write 0.
            int fullScreenValue = FullScreenToggle.IsChecked == true ? 1 : 0;
            UpdateConfigFileFullScreenSetting(fullScreenValue);
        }
        
        // 更新config.ini中的全屏设置
        private void UpdateConfigFileFullScreenSetting(int fullScreenValue)
        {
            // Rewrites config.ini in place. Only the first FullScreen line is replaced, and every
            // other line keeps its text and order. When the file is missing, a full default file
            // is written instead.
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
                
                if (File.Exists(configPath))
                {
                    // 读取现有config.ini
                    var lines = File.ReadAllLines(configPath).ToList();
                    bool foundFullScreen = false;
                    
                    // 更新FullScreen参数
                    for (int i = 0; i < lines.Count; i++)
                    {
                        string line = lines[i];
                        string trimmedLine = line.Trim();
                        
                        // 找到FullScreen参数行
                        if (trimmedLine.StartsWith("FullScreen", StringComparison.OrdinalIgnoreCase))
                        {
                            // The whole line is replaced, so any extra tokens or spacing after the
                            // value are dropped.
                            lines[i] = $"FullScreen {fullScreenValue}";
                            foundFullScreen = true;
                            break;
                        }
                    }
                    
                    // 如果没有找到，则添加（放在RelayServer后面）
                    if (!foundFullScreen)
                    {
                        // Starts by appending at the end; the loop below moves the spot to just
                        // after the first RelayServer line. Example: lines "Sound 0", "RelayServer
                        // 0", "Width 1920" give insertIndex 2, so FullScreen lands between
                        // RelayServer and Width.
                        int insertIndex = lines.Count;
                        for (int i = 0; i < lines.Count; i++)
                        {
                            if (lines[i].Trim().StartsWith("RelayServer"))
                            {
                                insertIndex = i + 1;
                                break;
                            }
                        }
                        
                        if (insertIndex < lines.Count && !string.IsNullOrWhiteSpace(lines[insertIndex - 1]))
                        {
                            lines.Insert(insertIndex, $"FullScreen {fullScreenValue}");
                        }
                        else
                        {
                            lines.Insert(insertIndex, $"FullScreen {fullScreenValue}");
                        }
                    }
                    
                    // 写回config.ini（保持ANSI编码）
                    File.WriteAllLines(configPath, lines, System.Text.Encoding.Default);
                }
                else
                {
                    // 如果config.ini不存在，创建默认配置
                    CreateDefaultConfigIni(fullScreenValue);
                }
            }
            catch (Exception ex)
            {
                // Failures, such as a locked or read-only file, are only logged to the console.
                // The toggle keeps its new state even though the file was not updated.
                Console.WriteLine("更新config.ini失败: " + ex.Message);
            }
        }
        
        // 创建默认的config.ini
        private void CreateDefaultConfigIni(int fullScreenValue = 0)
        {
            // Replaces any existing config.ini with these eight lines. The optional argument lets
            // the toggle's current value go straight into the FullScreen entry.
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
                var defaultLines = new List<string>
                {
                    "DisplayColor 32",
                    "Width 1920", 
                    "Height 1080",
                    "TexQuality 2",
                    "ModelQuality 2",
                    "Sound 0",
                    $"FullScreen {fullScreenValue}",
                    "RelayServer 0"
                };
                
                // Written with Encoding.Default, while FileRedi.ini is written with Encoding.UTF8.
                File.WriteAllLines(configPath, defaultLines, System.Text.Encoding.Default);
                Console.WriteLine("已创建默认配置文件: config.ini");
            }
            catch (Exception ex)
            {
                Console.WriteLine("创建config.ini失败: " + ex.Message);
            }
        }
        
        // 迁移按钮点击事件
        private void BtnMigration_Click(object sender, RoutedEventArgs e)
        {
            ShowMigrationWindow();
        }
        
        // 显示迁移窗口
        private void ShowMigrationWindow()
        {
            // Modal and centred on this window. Once it closes, the mod list is rebuilt so any
            // folder changes on disk show at once.
            try
            {
                MigrationWindow migrationWindow = new MigrationWindow();
                migrationWindow.Owner = this;
                migrationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                migrationWindow.ShowDialog();
                
                // 迁移窗口关闭后，重新加载MOD列表
                ReloadAndDisplayMods();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开迁移窗口失败: {ex.Message}", 
                               "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        // 检查是否需要显示迁移窗口
        private bool ShouldShowMigrationWindow()
        {
            // 检查游戏根目录是否存在需要迁移的文件或文件夹
            string gameRootPath = AppDomain.CurrentDomain.BaseDirectory;
            // If the base folder exists, no prompt is shown, whatever else is in the root.
            string baseFolderPath = Path.Combine(gameRootPath, "base");
            
            // 如果base文件夹不存在，且根目录有传统资源文件或文件夹，则显示迁移提示
            if (!Directory.Exists(baseFolderPath))
            {
                // 检查根目录是否有传统资源文件
                string[] traditionalFiles = {
                    "Meteor.res", "ctexture.pak", "ETexture.pak"
                };
                
                string[] traditionalFolders = {
                    "image", "mc", "texture"
                };
                
                // Any one of the three files or three folders is enough. For example, an image
                // folder alone, with no base folder, makes the method return true.
                bool hasTraditionalFiles = traditionalFiles.Any(f => File.Exists(Path.Combine(gameRootPath, f)));
                bool hasTraditionalFolders = traditionalFolders.Any(f => Directory.Exists(Path.Combine(gameRootPath, f)));
                
                return hasTraditionalFiles || hasTraditionalFolders;
            }
            
            return false;
        }
        
        // 创建默认配置文件
        private void CreateDefaultConfigFile()
        {
            // Writes the template only when FileRedi.ini is absent, so an existing file is never
            // touched here; SelectedMod starts as base.
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileRedi.ini");
                
                if (!File.Exists(configPath))
                {
                    var defaultLines = new List<string>
                    {
                        "#=============================================",
                        "#                     Meteor MOD 系统配置文件FileRedi.ini",
                        "#                      注意，此文档必须保存为UTF-8带BOM",
                        "#                                            林晓。",
                        "# =============================================",
                        "[Settings]",
                        "# 选择的MOD名称 (base 或 mods目录下的文件夹名称)",
                        "SelectedMod=base",
                        "",
                        "[Startup]",
                        "# 预加载启动文件夹配置",
                        "# 0=使用BASE文件夹中的资源 (默认)",
                        "# 1=优先使用选中MOD文件夹中的资源",
                        "# 启动预加载pvk文件",
                        "EnablePreloadVFS=1",
                        "# 固定路径",
                        "AsScripts=0",
                        "# 固定路径",
                        "ddfix_assets=0",
                        "# 默认加载base资源",
                        "image=0",
                        "# 默认加载base资源",
                        "mc=0",
                        "# 默认加载base资源",
                        "mmv=0",
                        "# 默认加载base资源",
                        "texture=0",
                        "",
                        "[ScanPath]",
                        "# 扫描路径配置（按优先级顺序）",
                        "# 路径将按从上到下的顺序进行搜索",
                        "# 基础资源路径",
                        "base/",
                        "mods/"
                    };
                    
                    // With Encoding.UTF8, WriteAllLines emits a byte order mark, which matches
                    // what the template's own header asks for.
                    File.WriteAllLines(configPath, defaultLines, System.Text.Encoding.UTF8);
                    Console.WriteLine("已创建默认配置文件: FileRedi.ini");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; ReadSelectedModFromConfig then finds no file and returns
                // null.
                Console.WriteLine("创建配置文件失败: " + ex.Message);
            }
        }
        
        // 从FileRedi.ini读取选择的MOD
        private string ReadSelectedModFromConfig()
        {
            // Tracks whether the scan is inside [Settings]; any other bracketed line ends the
            // section, so a SelectedMod line elsewhere is ignored. Returns the first value found,
            // or null when the file, section or line is missing or the read fails.
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileRedi.ini");
                
                if (File.Exists(configPath))
                {
                    string[] lines = File.ReadAllLines(configPath);
                    bool inSettingsSection = false;
                    
                    foreach (string line in lines)
                    {
                        string trimmedLine = line.Trim();
                        
                        // 检查是否进入[Settings]段落
                        if (trimmedLine.Equals("[Settings]", StringComparison.OrdinalIgnoreCase))
                        {
                            inSettingsSection = true;
                            continue;
                        }
                        
                        // 检查是否离开[Settings]段落
                        if (trimmedLine.StartsWith("[") && inSettingsSection)
                        {
                            // A later [Settings] header still re-enters the section, because the
                            // equality test above runs first.
                            inSettingsSection = false;
                            continue;
                        }
                        
                        // 在[Settings]段落中查找SelectedMod=
                        if (inSettingsSection && trimmedLine.StartsWith("SelectedMod=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only a line with exactly one '=' counts. "SelectedMod=mymod" yields
                            // "mymod", while "SelectedMod=a=b" splits into three parts and is
                            // skipped, and the scan goes on.
                            string[] modParts = trimmedLine.Split('=');
                            if (modParts.Length == 2)
                            {
                                return modParts[1].Trim();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略读取错误
            }
            
            return null;
        }
        
        // 写入选择的MOD到FileRedi.ini
        private void WriteSelectedModToConfig(string modName)
        {
            // Edits only the first SelectedMod line inside [Settings] and keeps every other line.
            // If the file is missing, it starts from a four-line stub that already holds
            // SelectedMod=base, which is then simply overwritten.
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileRedi.ini");
                
                // 读取现有配置文件，如果不存在则创建新的
                var lines = new List<string>();
                
                if (File.Exists(configPath))
                {
                    lines = File.ReadAllLines(configPath).ToList();
                }
                else
                {
                    // 创建默认配置
                    lines.Add("# FileRedi DLL 配置文件");
                    lines.Add("[Settings]");
                    lines.Add("# 选择的MOD名称 (base 或 mods目录下的文件夹名称)");
                    lines.Add("SelectedMod=base");
                }
                
                // 查找并替换或添加SelectedMod行
                bool foundModLine = false;
                bool inSettingsSection = false;
                int settingsSectionIndex = -1;
                
                // Uses the same section tracking as ReadSelectedModFromConfig, so reader and
                // writer agree on which line holds the selection.
                for (int i = 0; i < lines.Count; i++)
                {
                    string trimmedLine = lines[i].Trim();
                    
                    // 找到[Settings]段落
                    if (trimmedLine.Equals("[Settings]", StringComparison.OrdinalIgnoreCase))
                    {
                        inSettingsSection = true;
                        settingsSectionIndex = i;
                        continue;
                    }
                    
                    // 离开[Settings]段落
                    if (trimmedLine.StartsWith("[") && inSettingsSection)
                    {
                        inSettingsSection = false;
                        continue;
                    }
                    
                    // 在[Settings]段落中找到SelectedMod行
                    if (inSettingsSection && trimmedLine.StartsWith("SelectedMod=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = $"SelectedMod={modName}";
                        foundModLine = true;
                        break;
                    }
                }
                
                // 如果没有找到SelectedMod行，添加到[Settings]段落
                if (!foundModLine)
                {
                    string newLine = $"SelectedMod={modName}";
                    
                    // When the key is missing but the section exists, the loop walks from the line
                    // after the header to the next bracketed line. Example: "[Settings]", a
                    // comment, a blank line, "[Startup]" give insertIndex 3, so the entry goes
                    // after the blank line, just before [Startup]. With no section at all, a new
                    // one is appended at the end.
                    if (settingsSectionIndex >= 0)
                    {
                        // 找到[Settings]段落后的位置插入
                        int insertIndex = settingsSectionIndex + 1;
                        
                        // 移动到段落末尾（下一个段落或SelectedMod行之前）
                        while (insertIndex < lines.Count && !lines[insertIndex].Trim().StartsWith("[") && 
                               !lines[insertIndex].Trim().StartsWith("SelectedMod="))
                        {
                            insertIndex++;
                        }
                        
                        lines.Insert(insertIndex, newLine);
                    }
                    else
                    {
                        // 如果没有[Settings]段落，创建它
                        lines.Add("[Settings]");
                        lines.Add("# 选择的MOD名称 (base 或 mods目录下的文件夹名称)");
                        lines.Add(newLine);
                    }
                }
                
                // 写回文件
                File.WriteAllLines(configPath, lines, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Unlike the other config helpers, a failure here is shown in a message box.
                // DisplayMod calls this for each mod shown, so a failing write brings up a box on
                // every scroll step.
                MessageBox.Show($"写入FileRedi.ini失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        // 界面拖动功能
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A left press that does not come from a Button starts a window drag by capturing the
            // mouse. Capture keeps move events arriving even when the cursor outruns the window.
            base.OnMouseLeftButtonDown(e);
            if (!(e.OriginalSource is System.Windows.Controls.Button))
            {
                dragStartPoint = e.GetPosition(this);
                this.CaptureMouse();
            }
        }
        
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Releasing capture ends the drag, because OnMouseMove only moves the window while it
            // holds capture.
            this.ReleaseMouseCapture();
        }
        
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Moves the window by the cursor's distance from the drag start point, in window
            // coordinates. Example: a drag starts at (100, 50) and the cursor is next seen at
            // (112, 47). The window moves 12 right and 3 up, which puts the cursor back at (100,
            // 50) relative to it, so each event applies only the new movement.
            if (e.LeftButton == MouseButtonState.Pressed && this.IsMouseCaptured)
            {
                Point currentPoint = e.GetPosition(this);
                Vector offset = currentPoint - dragStartPoint;
                this.Left += offset.X;
                this.Top += offset.Y;
            }
        }
        
        // 图片区域滚动事件
        private void ImageArea_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // With zero or one mod there is nothing to switch to.
            if (availableMods.Count <= 1) return;
            
            // Wheel up (positive Delta) steps back and wheel down steps forward, wrapping at both
            // ends. With three mods, index 0 scrolled up becomes 2, and index 2 scrolled down
            // becomes 0.
            if (e.Delta > 0)
            {
                // 向上滚动，切换到上一个MOD
                currentModIndex--;
                if (currentModIndex < 0)
                    currentModIndex = availableMods.Count - 1; // 循环到最后一个
            }
            else
            {
                // 向下滚动，切换到下一个MOD
                currentModIndex++;
                if (currentModIndex >= availableMods.Count)
                    currentModIndex = 0; // 循环到第一个
            }
            
            // Each step also stores the new mod as SelectedMod through DisplayMod.
            DisplayMod(availableMods[currentModIndex]);
        }
        
        // 加载所有可用的MOD
        private void LoadAllMods()
        {
            // Clears first, so every call rebuilds the list from disk and drops the old ModData
            // objects.
            availableMods.Clear();
            
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            
            // An exception stops the scan but keeps the mods already added.
            try
            {
                // 添加base资源
                string baseModPath = Path.Combine(baseDir, "base");
                if (Directory.Exists(baseModPath))
                {
                    // Added first, so base sits at index 0 whenever its folder exists.
                    ModData baseMod = CreateModData(baseModPath, "base");
                    if (baseMod != null)
                    {
                        availableMods.Add(baseMod);
                    }
                }
                
                // 添加mods目录下的所有子文件夹
                string modsBasePath = Path.Combine(baseDir, "mods");
                if (Directory.Exists(modsBasePath))
                {
                    // Every subfolder counts as a mod, whether or not it has an ini or an image;
                    // the order is whatever GetDirectories returns.
                    string[] modFolders = Directory.GetDirectories(modsBasePath);
                    foreach (string modFolder in modFolders)
                    {
                        string modName = Path.GetFileName(modFolder);
                        ModData modData = CreateModData(modFolder, modName);
                        if (modData != null)
                        {
                            availableMods.Add(modData);
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                // 忽略加载MODs时的错误
            }
        }
        
        // 创建ModData对象
        private ModData CreateModData(string modPath, string modName)
        {
            // Fills the display fields from the mod's ini and the image state from info.jpg;
            // DisplayMod refreshes both again before showing the mod.
            ModData modData = new ModData
            {
                Name = modName,
                Path = modPath
            };
            
            RefreshModInfoFromIni(modData);
            RefreshModImage(modData);
            
            return modData;
        }
        
        // 从ini文件读取MOD信息
        private void RefreshModInfoFromIni(ModData modData)
        {
            string iniPath;
            // The base folder reads base.ini; any other mod reads an ini named after its own
            // folder, so mods/xyz reads mods/xyz/xyz.ini.
            if (modData.Name == "base")
            {
                iniPath = Path.Combine(modData.Path, "base.ini");
            }
            else
            {
                iniPath = Path.Combine(modData.Path, modData.Name + ".ini");
            }
            
            if (File.Exists(iniPath))
            {
                // ReadIniFile lowercases keys, so Title= and TITLE= both match "title". Each
                // missing key falls back on its own; the description tries description, then info,
                // then a fixed placeholder.
                var iniData = ReadIniFile(iniPath);
                modData.Title = iniData.ContainsKey("title") ? iniData["title"] : modData.Name;
                modData.Version = iniData.ContainsKey("version") ? iniData["version"] : "1.0";
                modData.Author = iniData.ContainsKey("author") ? iniData["author"] : "未知作者";
                modData.Description = iniData.ContainsKey("description") ? iniData["description"] : 
                                     (iniData.ContainsKey("info") ? iniData["info"] : "暂无描述");
            }
            else
            {
                // Without an ini file, the folder name becomes the title and fixed defaults fill
                // the rest.
                modData.Title = modData.Name;
                modData.Version = "1.0";
                modData.Author = "未知作者";
                modData.Description = "暂无描述信息";
            }
        }
        
        
        // 获取CallExe设置
        private int GetCallExeSetting()
        {
            // Reads the per-user value that decides what a click starts. OpenSubKey returns null
            // when the key does not exist, and ?. turns that into a null value and so the default
            // 0. Convert.ToInt32 accepts a DWORD or a numeric string; a non-numeric string throws
            // and is caught, which also gives 0.
            try
            {
                string registryPath = @"Software\MeteorModManager";
                string valueName = "CallExe";
                
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
                {
                    object value = key?.GetValue(valueName);
                    if (value != null)
                    {
                        return Convert.ToInt32(value);
                    }
                }
                
                return 0; // 默认值未调用exe
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取CallExe注册表设置失败: {ex.Message}");
                return 0; // 出错时返回默认值
            }
        }
        
        // 刷新MOD图片路径
        private void RefreshModImage(ModData modData)
        {
            // Looks only for a file named info.jpg directly in the mod folder. Without it,
            // ImagePath is cleared, so a path from an earlier refresh is not reused.
            string infoPath = Path.Combine(modData.Path, "info.jpg");
            if (File.Exists(infoPath))
            {
                modData.ImagePath = infoPath;
                modData.HasImage = true;
            }
            else
            {
                modData.ImagePath = null;
                modData.HasImage = false;
            }
        }
        
        // 图片区域鼠标进入事件
        private void ImageArea_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering enlarges the image slightly, and leaving returns it to 1.0; a press shrinks
            // it and starts the launch.
            ScaleImageSmoothly(1.05, 200); // 轻微放大，200毫秒动画
        }
        
        // 图片区域鼠标离开事件
        private void ImageArea_MouseLeave(object sender, MouseEventArgs e)
        {
            ScaleImageSmoothly(1.0, 200); // 恢复原始大小，200毫秒动画
        }
        
        // 图片区域鼠标按下事件
        private void ImageArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 按下时缩小
            ScaleImageSmoothly(0.85, 150); // 缩小到85%，150毫秒动画
            
            // 启动游戏EXE
            LaunchGameExe();
        }
        
        // 图片区域鼠标释放事件
        private void ImageArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 检查鼠标是否还在图片区域内
            if (e.GetPosition(imageContainer).X >= 0 && 
                e.GetPosition(imageContainer).X <= imageContainer.ActualWidth &&
                e.GetPosition(imageContainer).Y >= 0 && 
                e.GetPosition(imageContainer).Y <= imageContainer.ActualHeight)
            {
                // 如果还在区域内，保持轻微放大
                ScaleImageSmoothly(1.04, 150); // 放大到104%，150毫秒动画
            }
            else
            {
                // 如果已离开区域，恢复原始大小
                ScaleImageSmoothly(1.0, 150); // 恢复原始大小，150毫秒动画
            }
        }
        
        // 平滑缩放图片
        private void ScaleImageSmoothly(double targetScale, int durationMs)
        {
            // 确保变换中心在图片中心
            imageContainer.RenderTransformOrigin = new Point(0.5, 0.5);
            
            // 创建动画
            var scaleXAnimation = new DoubleAnimation
            {
                To = targetScale,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            // Separate animations drive ScaleX and ScaleY to the same target. Only To is set, so
            // each starts from the current animated value; a press that arrives mid-hover
            // continues smoothly from, say, 1.03 down to 0.85 instead of jumping.
            var scaleYAnimation = new DoubleAnimation
            {
                To = targetScale,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            // 应用动画
            imageScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
            // BeginAnimation replaces any running animation on the property, so the latest mouse
            // event always decides the target.
            imageScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
        }
        
        
        // 从config.ini读取全屏设置
        private int GetFullScreenSettingFromConfig()
        {
            // Uses the same first-matching-line rule as InitializeFullScreenSetting but returns
            // the raw number. LaunchGameExe treats only 1 as full screen, so 2, or a missing file,
            // means windowed.
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
                
                if (File.Exists(configPath))
                {
                    string[] lines = File.ReadAllLines(configPath);
                    
                    foreach (string line in lines)
                    {
                        string trimmedLine = line.Trim();
                        
                        // 查找FullScreen参数
                        if (trimmedLine.StartsWith("FullScreen", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] parts = trimmedLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2 && int.TryParse(parts[1], out int value))
                            {
                                return value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取config.ini全屏设置失败: {ex.Message}");
            }
            
            return 0; // 默认值不全屏
        }
        
        // 启动游戏EXE
        private void LaunchGameExe()
        {
            // All three settings are read fresh on every click, so changes from the settings
            // window apply without a restart. For setting 0, or any unknown value, nothing starts
            // and a prompt is shown instead.
            try
            {
                // 获取games根目录
                string gameRootPath = AppDomain.CurrentDomain.BaseDirectory;
                
                // 从config.ini读取全屏设置
                int fullScreen = GetFullScreenSettingFromConfig();
                
                // 读取CallExe注册表设置
                int callExeSetting = GetCallExeSetting();
                
                // 读取关闭设置
                bool closeAfterLaunch = GetCloseAfterLaunchSetting();
                
                // 根据CallExe设置确定要启动的程序
                string targetExe = "";
                string arguments = "";
                
                switch (callExeSetting)
                {
                    // Example: setting 1 with FullScreen 0 runs config.exe with the argument "w";
                    // with FullScreen 1 it runs with no arguments.
                    case 1: // 调用Config.exe
                        // If the lowercase name is not found, the capitalised one is tried; the
                        // File.Exists check below decides whether anything starts.
                        targetExe = Path.Combine(gameRootPath, "config.exe");
                        if (!File.Exists(targetExe))
                        {
                            targetExe = Path.Combine(gameRootPath, "Config.exe");
                        }
                        // 非全屏时使用w参数启动Config.exe
                        arguments = fullScreen == 1 ? "" : "w";
                        break;
                        
                    // Same lookup and argument rule as case 1, for the other executable.
                    case 2: // 调用Meteor.exe
                        targetExe = Path.Combine(gameRootPath, "Meteor.exe");
                        if (!File.Exists(targetExe))
                        {
                            targetExe = Path.Combine(gameRootPath, "meteor.exe");
                        }
                        // 非全屏时使用w参数启动Meteor.exe
                        arguments = fullScreen == 1 ? "" : "w";
                        break;
                        
                    case 0: // 未调用exe
                    default:
                        // 不启动任何程序，显示提示
                        MessageBox.Show("未调用exe，请先修改设置。", 
                                      "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                }
                
                // 检查文件是否存在
                if (File.Exists(targetExe))
                {
                    // 启动目标程序
                    Process process = new Process();
                    process.StartInfo.FileName = targetExe;
                    if (!string.IsNullOrEmpty(arguments))
                    {
                        process.StartInfo.Arguments = arguments;
                    }
                    // The working directory is the application folder, so relative paths in the
                    // started program resolve there, not in this process's current directory.
                    process.StartInfo.WorkingDirectory = gameRootPath;
                    process.Start();
                    // Dispose frees only this Process object's resources; the started program
                    // keeps running.
                    process.Dispose();
                    
                    // 检查是否需要启动后关闭
                    if (closeAfterLaunch)
                    {
                        // 延迟一小段时间让程序完全启动，然后关闭本窗口
                        Task.Delay(1000).ContinueWith(t => 
                        {
                            // The delay gives the started program a second before this window
                            // closes. The continuation runs on a thread-pool thread, so Close has
                            // to go through the Dispatcher to reach the UI thread.
                            this.Dispatcher.Invoke(() => 
                            {
                                this.Close();
                            });
                        });
                    }
                }
                else
                {
                    // 获取当前选择的程序名用于错误提示
                    string exeName = callExeSetting == 1 ? "config.exe" : "Meteor.exe";
                    // Only two names can appear here, because setting 0 returned earlier; any
                    // value other than 1 is reported under the second executable's name.
                    MessageBox.Show($"未找到{exeName}，请确保文件存在于游戏目录中！", 
                                  "文件未找到", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Failures from Process.Start, for example an executable that cannot be run, end
                // up here.
                MessageBox.Show($"启动游戏失败: {ex.Message}", 
                              "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        // 获取关闭设置
        private bool GetCloseAfterLaunchSetting()
        {
            // Opens the same registry key with CreateSubKey, which creates the key if it is
            // absent. Only a stored value of exactly 1 means close after launch; anything else, or
            // a read error, gives false.
            try
            {
                string registryPath = @"Software\MeteorModManager";
                string valueName = "CloseAfterLaunch";
                
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(valueName);
                        if (value != null)
                        {
                            return Convert.ToInt32(value) == 1;
                        }
                    }
                }
                
                return false; // 默认值为false
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取注册表设置失败: {ex.Message}");
                return false;
            }
        }
        
        // 显示MOD信息
        private void DisplayMod(ModData modData)
        {
            // Re-reads the ini and image for the mod on every call, so edits made while the app
            // runs show on the next display. The mod's name is then stored as SelectedMod, which
            // makes whatever is on screen the selection. Exceptions are swallowed, so a failure
            // partway can leave some of the previous mod's fields on screen.
            try
            {
                // 刷新MOD信息以反映最新的设置
                RefreshModInfoFromIni(modData);
                RefreshModImage(modData);
                
                // 更新UI
                txtModTitle.Text = modData.Title;
                txtModVersion.Text = modData.Version;
                txtModAuthor.Text = modData.Author;
                txtModInfo.Text = modData.Description;
                
                // 检查并加载图片
                if (modData.HasImage && File.Exists(modData.ImagePath))
                {
                    // The second File.Exists check covers a file that disappeared after
                    // RefreshModImage ran.
                    LoadModImage(modData.ImagePath);
                }
                else
                {
                    // 使用默认图片
                    modImagePlaceholder.Visibility = Visibility.Visible;
                    // The placeholder and the image are always toggled as a pair, so only one of
                    // them is visible.
                    imgModImage.Visibility = Visibility.Collapsed;
                }
                WriteSelectedModToConfig(modData.Name);
            }
            catch (Exception)
            {
                // 忽略显示MOD信息时的错误
            }
        }
        
        
        
        // 读取ini文件
        private Dictionary<string, string> ReadIniFile(string filePath)
        {
            // Flat key/value reader. Section headers and lines without '=' are skipped, keys are
            // trimmed and lowercased, and a repeated key keeps its last value. Split with a count
            // of 2 cuts at the first '=' only, so "Title = A=B" gives key "title" and value "A=B".
            // If the file cannot be read, an empty dictionary comes back.
            var result = new Dictionary<string, string>();
            
            try
            {
                string[] lines = File.ReadAllLines(filePath);
                
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    
                    // 跳过空行和注释行
                    if (string.IsNullOrEmpty(trimmedLine) || 
                        trimmedLine.StartsWith(";") || 
                        trimmedLine.StartsWith("#"))
                        continue;
                    
                    // 解析键值对
                    string[] parts = trimmedLine.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim().ToLower();
                        string value = parts[1].Trim();
                        result[key] = value;
                    }
                }
            }
            catch (Exception)
            {
                // 忽略ini文件读取错误
            }
            
            return result;
        }
        
        // 加载MOD图片
        private void LoadModImage(string imagePath)
        {
            try
            {
                // new Uri needs an absolute path; mod paths are built from the application folder,
                // so they are absolute. With OnLoad, EndInit reads the whole file into memory, so
                // the file is not held open. Freeze makes the bitmap read-only and usable from any
                // thread.
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
        bitmap.UriSource = new Uri(imagePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze(); // 冻结以确保线程安全
                
                // 更新UI线程中的图片
                this.Dispatcher.Invoke(() =>
                {
                    // Invoke called from the UI thread runs this update straight away; a decode
                    // failure shows the placeholder instead.
                    imgModImage.Source = bitmap;
                    imgModImage.Visibility = Visibility.Visible;
                    modImagePlaceholder.Visibility = Visibility.Collapsed;
                });
            }
            catch (Exception)
            {
                // 确保显示占位符
                this.Dispatcher.Invoke(() =>
                {
                    modImagePlaceholder.Visibility = Visibility.Visible;
                    imgModImage.Visibility = Visibility.Collapsed;
                });
            }
        }
        
        
        
        // 设置按钮点击事件
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Modal. After it closes, the list is rebuilt so the current mod's text and image
            // reflect any changes.
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
            
            ReloadAndDisplayMods();
        }

        // 重新加载MOD列表并显示当前MOD
        private void ReloadAndDisplayMods()
        {
            // The index is kept by position, not by name, and resets to 0 only when it falls past
            // the end. Example: four mods with index 3 and one removed gives 3 >= 3, so the index
            // becomes 0. If an earlier mod was removed instead, another mod now sits at that
            // index, and it is shown and stored as SelectedMod. With an empty list the screen is
            // not updated.
            LoadAllMods();
            if (availableMods.Count > 0)
            {
                // 确保当前MOD索引有效
                if (currentModIndex >= availableMods.Count)
                {
                    currentModIndex = 0;
                }
                DisplayMod(availableMods[currentModIndex]);
            }
        }
        
        // MOD管理按钮点击事件
        private void BtnModManager_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the settings dialog: modal, then a full rescan of the mod folders.
            ModManagerWindow modManagerWindow = new ModManagerWindow();
            modManagerWindow.Owner = this;
            modManagerWindow.ShowDialog();

            // MOD管理窗口关闭后，重新加载MOD列表
            ReloadAndDisplayMods();
        }
    }
}
