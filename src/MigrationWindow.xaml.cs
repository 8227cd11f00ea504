using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace ModManagerGUI
{
    public partial class MigrationWindow : Window
    {
        private string gameRootPath;
        private List<MigrationItem> migrationItems;
        private Point dragStartPoint;

        
        private readonly string[] requiredDirectories = new string[]
        {
            "cmodel", "Common", "image", "Level", "mc", "mmv", "music", 
            "Patch", "pmodel", "PScriptLib", "SFX", "texture", "waves"
        };

        private readonly string[] requiredFiles = new string[]
        {
            "ctexture.pak", "ETexture.pak", "Meteor.res", "ptexture.pak",
            "TexturePatch.pak", "UITexture.pak", "waves.pak", "singlerec.ini"
        };

        public MigrationWindow()
        {
            InitializeComponent();
            
            // 获取游戏根目录（ModManager所在目录）
            gameRootPath = AppDomain.CurrentDomain.BaseDirectory;
            
            // 初始化迁移项目列表
            migrationItems = new List<MigrationItem>();
            
            // 启用右键关闭
            RightClickCloseHelper.EnableRightClickClose(this);
            
            // 加载窗口样式
            LoadWindowStyle();
            
            // 扫描游戏目录并填充迁移项目
            ScanGameDirectory();
            
            // 填充文件列表
            PopulateFileList();
            
            // 更新选择计数
            UpdateSelectedCount();
            
            // 检查并设置还原按钮状态
            UpdateRestoreButtonState();
        }
        
        private void ChkSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            SelectAllItems(true);
        }
        
        private void ChkSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            SelectAllItems(false);
        }
        
        private void BtnInvertSelection_Click(object sender, RoutedEventArgs e)
        {
            InvertSelection();
        }
        
        private void SelectAllItems(bool isSelected)
        {
            foreach (var item in migrationItems)
            {
                if (item.Exists)
                {
                    item.IsSelected = isSelected;
                }
            }
            
            UpdateAllCheckboxes();
            UpdateSelectedCount();
            UpdateSelectAllCheckbox();
        }
        
        private void InvertSelection()
        {
            foreach (var item in migrationItems)
            {
                if (item.Exists)
                {
                    item.IsSelected = !item.IsSelected;
                }
            }
            
            UpdateAllCheckboxes();
            UpdateSelectedCount();
            UpdateSelectAllCheckbox();
        }
        
        private void UpdateAllCheckboxes()
        {
            // 遍历文件列表中的所有复选框并更新状态
            foreach (var child in fileListPanel.Children)
            {
                if (child is Grid grid)
                {
                    var checkBox = grid.Children.OfType<CheckBox>().FirstOrDefault();
                    if (checkBox != null)
                    {
                        // 通过文本块找到对应的迁移项目
                        var textBlock = grid.Children.OfType<TextBlock>().FirstOrDefault(tb => 
                            !string.IsNullOrEmpty(tb.Text) && tb.Text != "📁" && tb.Text != "📄" && tb.Text != "文件夹" && tb.Text != "文件");
                        
                        if (textBlock != null)
                        {
                            string fileName = textBlock.Text;
                            if (fileName.Contains(" ("))
                            {
                                fileName = fileName.Substring(0, fileName.IndexOf(" ("));
                            }
                            
                            var item = migrationItems.FirstOrDefault(i => i.Name == fileName);
                            if (item != null && item.Exists)
                            {
                                checkBox.IsChecked = item.IsSelected;
                            }
                        }
                    }
                }
            }
        }
        
        private void UpdateSelectAllCheckbox()
        {
            if (chkSelectAll == null) return;
            
            var existingItems = migrationItems.Where(i => i.Exists).ToList();
            var selectedItems = existingItems.Where(i => i.IsSelected).ToList();
            
            if (existingItems.Count == 0)
            {
                chkSelectAll.IsChecked = false;
                chkSelectAll.IsEnabled = false;
            }
            else if (selectedItems.Count == 0)
            {
                chkSelectAll.IsChecked = false;
                chkSelectAll.IsEnabled = true;
            }
            else if (selectedItems.Count == existingItems.Count)
            {
                chkSelectAll.IsChecked = true;
                chkSelectAll.IsEnabled = true;
            }
            else
            {
                chkSelectAll.IsChecked = null;
                chkSelectAll.IsEnabled = true;
            }
        }
        
        // 复制目录及其所有内容
        private void CopyDirectory(string sourceDir, string targetDir, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDir);
            
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException($"源目录不存在: {sourceDir}");
            }
            
            // 创建目标目录
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            
            // 复制文件
            foreach (FileInfo file in dir.GetFiles())
            {
                string tempPath = Path.Combine(targetDir, file.Name);
                file.CopyTo(tempPath, true);
            }
            
            // 复制子目录
            if (copySubDirs)
            {
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    string tempPath = Path.Combine(targetDir, subDir.Name);
                    CopyDirectory(subDir.FullName, tempPath, copySubDirs);
                }
            }
        }

        private void LoadWindowStyle()
        {
            // 窗体拖动逻辑
            this.MouseLeftButtonDown += (s, e) =>
            {
                if (e.OriginalSource is Border border && border.Name == "")
                {
                    dragStartPoint = e.GetPosition(this);
                    this.CaptureMouse();
                }
            };

            this.MouseLeftButtonUp += (s, e) =>
            {
                this.ReleaseMouseCapture();
            };

            this.MouseMove += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed && this.IsMouseCaptured)
                {
                    Vector move = e.GetPosition(this) - dragStartPoint;
                    this.Left += move.X;
                    this.Top += move.Y;
                }
            };
        }

        private void ScanGameDirectory()
        {
            migrationItems.Clear();

            // 添加目录
            foreach (var dirName in requiredDirectories)
            {
                var dirPath = Path.Combine(gameRootPath, dirName);
                if (Directory.Exists(dirPath))
                {
                    migrationItems.Add(new MigrationItem
                    {
                        Name = dirName,
                        FullPath = dirPath,
                        IsDirectory = true,
                        IsSelected = true,
                        Exists = true
                    });
                }
                else
                {
                    // 仍然添加，但标记为不存在
                    migrationItems.Add(new MigrationItem
                    {
                        Name = dirName,
                        FullPath = dirPath,
                        IsDirectory = true,
                        IsSelected = false,
                        Exists = false
                    });
                }
            }
            
            // 添加sn开头的目录
            var snDirs = Directory.GetDirectories(gameRootPath, "sn*", SearchOption.TopDirectoryOnly)
                .Where(d => 
                {
                    var dirName = Path.GetFileName(d);
                    // 确保是snXXX格式的目录
                    return dirName.Length > 2 && 
                           dirName.StartsWith("sn") && 
                           int.TryParse(dirName.Substring(2), out _);
                })
                .OrderBy(d => d);
            
            foreach (var dir in snDirs)
            {
                var dirName = Path.GetFileName(dir);
                migrationItems.Add(new MigrationItem
                {
                    Name = dirName,
                    FullPath = dir,
                    IsDirectory = true,
                    IsSelected = true,
                    Exists = true
                });
            }

            // 添加文件
            foreach (var fileName in requiredFiles)
            {
                var filePath = Path.Combine(gameRootPath, fileName);
                if (File.Exists(filePath))
                {
                    migrationItems.Add(new MigrationItem
                    {
                        Name = fileName,
                        FullPath = filePath,
                        IsDirectory = false,
                        IsSelected = true,
                        Exists = true
                    });
                }
                else
                {
                    // 仍然添加，但标记为不存在
                    migrationItems.Add(new MigrationItem
                    {
                        Name = fileName,
                        FullPath = filePath,
                        IsDirectory = false,
                        IsSelected = false,
                        Exists = false
                    });
                }
            }
            
            // 添加snXX.pak格式的文件
            var snPakFiles = Directory.GetFiles(gameRootPath, "sn*.pak", SearchOption.TopDirectoryOnly)
                .Where(f => 
                {
                    var fileName = Path.GetFileName(f);
                    // 确保是snXX.pak格式的文件
                    if (fileName.Length <= 5) return false;
                    string prefix = fileName.Substring(0, 2);
                    string rest = fileName.Substring(2, fileName.Length - 6);
                    return prefix == "sn" && int.TryParse(rest, out _);
                })
                .OrderBy(f => f);
            
            foreach (var file in snPakFiles)
            {
                var fileName = Path.GetFileName(file);
                migrationItems.Add(new MigrationItem
                {
                    Name = fileName,
                    FullPath = file,
                    IsDirectory = false,
                    IsSelected = true,
                    Exists = true
                });
            }

            // 检查uninstall.ico文件（可选，仅存在时才添加）
            var optionalFiles = new string[] { "uninstall.ico" };
            foreach (var fileName in optionalFiles)
            {
                var filePath = Path.Combine(gameRootPath, fileName);
                if (File.Exists(filePath))
                {
                    migrationItems.Add(new MigrationItem
                    {
                        Name = fileName,
                        FullPath = filePath,
                        IsDirectory = false,
                        IsSelected = false, // 默认不选中可选文件
                        Exists = true,
                        IsOptional = true // 标记为可选文件
                    });
                }
            }
        }

        private void PopulateFileList()
        {
            fileListPanel.Children.Clear();
            
            // 先添加存在的项目
            var existingItems = migrationItems.Where(i => i.Exists).ToList();
            var nonExistingItems = migrationItems.Where(i => !i.Exists).ToList();
            
            // 添加存在的项目
            foreach (var item in existingItems)
            {
                AddMigrationItemToPanel(item);
            }
            
            // 如果有不存在的项目，添加一个分隔线
            if (nonExistingItems.Count > 0)
            {
                var separator = new Border
                {
                    Height = 1,
                    Background = Brushes.LightGray,
                    Margin = new Thickness(0, 10, 0, 10)
                };
                fileListPanel.Children.Add(separator);
                
                // 添加不存在的项目
                foreach (var item in nonExistingItems)
                {
                    AddMigrationItemToPanel(item);
                }
            }
            
            // 更新全选复选框状态
            UpdateSelectAllCheckbox();
        }

        private void AddMigrationItemToPanel(MigrationItem item)
        {
            // 创建包含复选框和文件信息的Grid
            var grid = new Grid
            {
                Height = 35,
                Margin = new Thickness(0, 2, 0, 2)
            };
            
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            // 复选框
            var checkBox = new CheckBox
            {
                IsChecked = item.IsSelected,
                IsEnabled = item.Exists, // 只有存在的文件才能选中
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            
            // 绑定Checked和Unchecked事件
            checkBox.Checked += (s, e) => 
            {
                item.IsSelected = true;
                UpdateSelectedCount();
                UpdateSelectAllCheckbox();
            };
            
            checkBox.Unchecked += (s, e) => 
            {
                item.IsSelected = false;
                UpdateSelectedCount();
                UpdateSelectAllCheckbox();
            };
            
            Grid.SetColumn(checkBox, 0);
            
            // 图标
            var icon = new TextBlock
            {
                Text = item.IsDirectory ? "📁" : "📄",
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            Grid.SetColumn(icon, 1);
            
            // 文件名
            var nameText = new TextBlock
            {
                Text = item.Name,
                Foreground = item.Exists ? Brushes.Black : Brushes.Gray,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                ToolTip = item.FullPath
            };
            
            // 如果不存在，添加警告标记
            if (!item.Exists)
            {
                nameText.Text += " (不存在)";
            }
            else if (item.IsOptional)
            {
                // 可选文件添加标记
                nameText.Text += " (可选)";
            }
            
            Grid.SetColumn(nameText, 2);
            
            // 文件类型
            var typeText = new TextBlock
            {
                Text = item.IsDirectory ? "文件夹" : "文件",
                Foreground = Brushes.Gray,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(typeText, 3);
            
            grid.Children.Add(checkBox);
            grid.Children.Add(icon);
            grid.Children.Add(nameText);
            grid.Children.Add(typeText);
            
            fileListPanel.Children.Add(grid);
        }

        private void UpdateSelectedCount()
        {
            var selectedCount = migrationItems.Count(i => i.IsSelected && i.Exists);
            var totalCount = migrationItems.Count(i => i.Exists);
            txtSelectedCount.Text = $"已选择 {selectedCount}/{totalCount} 个项目";
        }

        private async void BtnMigrate_Click(object sender, RoutedEventArgs e)
        {
            // 禁用按钮防止重复点击
            var clickedButton = sender as Button;
            if (clickedButton != null)
            {
                clickedButton.IsEnabled = false;
            }
            
            try
            {
                // 获取选中的项目（确保它们存在）
                var selectedItems = migrationItems.Where(i => i.IsSelected && i.Exists).ToList();
                
                if (selectedItems.Count == 0)
                {
                    MessageBox.Show("请至少选择一个项目进行迁移", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // 确认对话框
                var result = MessageBox.Show($"确定要迁移 {selectedItems.Count} 个项目到 base 文件夹吗？\n" +
                                           $"此操作可能需要一些时间。", "确认迁移", 
                                           MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result != MessageBoxResult.Yes)
                    return;
                
                try
                {
                    // 创建base文件夹
                    string basePath = Path.Combine(gameRootPath, "base");
                    string modsPath = Path.Combine(gameRootPath, "mods");
                    if (!Directory.Exists(basePath))
                    {
                        Directory.CreateDirectory(basePath);
                    }
                    // 创建mods文件夹
                    if (!Directory.Exists(modsPath))
                    {
                        Directory.CreateDirectory(modsPath);
                    }
                    
                    // 显示进度条
                    var progressBorder = (Border)this.FindName("progressBorder");
                    if (progressBorder != null)
                    {
                        progressBorder.Visibility = Visibility.Visible;
                    }
                    
                    int successCount = 0;
                    int errorCount = 0;
                    
                    // 开始迁移
                    for (int i = 0; i < selectedItems.Count; i++)
                    {
                        var item = selectedItems[i];
                        
                        try
                        {
                            // 更新进度
                            txtProgress.Text = $"正在迁移: {item.Name} ({i + 1}/{selectedItems.Count})";
                            progressBar.Value = i + 1;
                            progressBar.Maximum = selectedItems.Count;
                            
                            string targetPath = Path.Combine(basePath, item.Name);
                            
                            if (item.IsDirectory)
                            {
                                // 移动目录
                                if (Directory.Exists(targetPath))
                                {
                                    // 如果目标已存在，合并内容
                                    MergeDirectories(item.FullPath, targetPath);
                                }
                                else
                                {
                                    // 移动整个目录
                                    Directory.Move(item.FullPath, targetPath);
                                }
                            }
                            else
                            {
                                // 移动文件
                                if (File.Exists(targetPath))
                                {
                                    File.Delete(targetPath);
                                }
                                File.Move(item.FullPath, targetPath);
                            }

                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            System.Console.WriteLine($"迁移失败 {item.Name}: {ex.Message}");
                        }

                        await Dispatcher.Yield();
                    }
                    
                    // 创建base.ini文件（如果迁移成功）
                    if (successCount > 0 && errorCount == 0)
                    {
                        try
                        {
                            CreateBaseIniFile(basePath);
                            successCount++; // base.ini也算成功创建
                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            System.Console.WriteLine($"创建base.ini失败: {ex.Message}");
                        }
                    }

                    // 显示结果
                    if (errorCount == 0)
                    {
                        MessageBox.Show($"迁移完成! 所有 {successCount} 个条目已成功迁移到 base 文件夹。", 
                                      "迁移成功", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show($"迁移完成!\n成功: {successCount} 个\n失败: {errorCount} 个", 
                                      "迁移结果", MessageBoxButton.OK, MessageBoxImage.Warning);

                        // 已迁移的条目不再存在，重新扫描列表
                        ScanGameDirectory();
                        PopulateFileList();
                        UpdateSelectedCount();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"迁移过程出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                
                // 更新还原按钮状态
                UpdateRestoreButtonState();
            }
            finally
            {
                // 重新启用按钮
                if (clickedButton != null)
                {
                    clickedButton.IsEnabled = true;
                }
            }
        }

        // 创建base.ini文件
        private void CreateBaseIniFile(string basePath)
        {
            string iniContent = @"#=============================================
#      Meteor MOD 系统配置文件mod.ini
#      注意，此文档必须保存为UTF-8带BOM
#                  zenlelia。
#=============================================

[ModInfo]
title=base
author=昱泉国际
version=9.0.7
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
# 也可以指定单独的文件，例如，不过目前存在关联，暂时没有更详细的配置
# sn01=0
# sn02=1";

            string iniPath = Path.Combine(basePath, "base.ini");
            
            // 创建UTF-8带BOM的文件
            File.WriteAllText(iniPath, iniContent, System.Text.Encoding.UTF8);
            
            // 确保是UTF-8带BOM格式
            byte[] bom = System.Text.Encoding.UTF8.GetPreamble();
            byte[] content = System.Text.Encoding.UTF8.GetBytes(iniContent);
            
            using (var fs = new FileStream(iniPath, FileMode.Create))
            {
                fs.Write(bom, 0, bom.Length);
                fs.Write(content, 0, content.Length);
            }
        }

        // 合并目录的辅助方法
        private void MergeDirectories(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // 移动所有文件
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string targetFile = Path.Combine(targetDir, fileName);
                
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
                
                File.Move(file, targetFile);
            }

            // 递归处理子目录
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string subDirName = Path.GetFileName(subDir);
                string targetSubDir = Path.Combine(targetDir, subDirName);
                
                MergeDirectories(subDir, targetSubDir);
            }

            // 删除源目录
            Directory.Delete(sourceDir, true);
        }

        // 更新还原按钮状态
        private void UpdateRestoreButtonState()
        {
            string basePath = Path.Combine(gameRootPath, "base");
            
            if (btnRestore != null)
            {
                if (Directory.Exists(basePath))
                {
                    // 检查base文件夹是否有内容（包括文件和文件夹）
                    var entries = Directory.GetFileSystemEntries(basePath, "*", SearchOption.TopDirectoryOnly);
                    bool hasContent = entries.Length > 0;
                    
                    btnRestore.IsEnabled = hasContent;
                    btnRestore.ToolTip = hasContent ? $"点击还原 {entries.Length} 个项目到原始位置" : "base 文件夹为空";
                    btnRestore.Opacity = hasContent ? 1 : 0.6;
                }
                else
                {
                    btnRestore.IsEnabled = false;
                    btnRestore.ToolTip = "base 文件夹不存在";
                    btnRestore.Opacity = 0.6;
                }
            }
        }
        
       // 还原按钮点击事件
private void BtnRestore_Click(object sender, RoutedEventArgs e)
{
    try
    {
        string basePath = Path.Combine(gameRootPath, "base");
        
        if (!Directory.Exists(basePath))
        {
            return;
        }
        
        // 获取base文件夹中的所有项目（文件和文件夹）
        var entries = Directory.GetFileSystemEntries(basePath, "*", SearchOption.TopDirectoryOnly);
        
        if (entries.Length == 0)
        {
            return;
        }
        
        // 确认对话框
        var result = MessageBox.Show($"检测到 base 文件夹中有 {entries.Length} 个项目",
                                   $"确定要还原到原始位置吗",
                                   MessageBoxButton.YesNo, MessageBoxImage.Question);
        
        if (result != MessageBoxResult.Yes)
            return;
        
        // 进度统计
        int successCount = 0;
        int errorCount = 0;
        List<string> errorMessages = new List<string>();
        
        // 遍历base中的所有条目
        foreach (var entry in entries)
        {
            try
            {
                string entryName = Path.GetFileName(entry);
                
                // 特殊处理：直接删除base.ini配置文件
                if (entryName.Equals("base.ini", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Delete(entry);
                        Console.WriteLine($"已删除 base.ini 配置文件");
                        continue; // 跳过后续处理
                    }
                    catch (Exception ex)
                    {
                        errorMessages.Add($"删除base.ini失败: {ex.Message}");
                        errorCount++;
                        continue;
                    }
                }
                
                // 计算目标路径（直接放在游戏根目录）
                string sourcePath = entry;
                string targetPath = Path.Combine(gameRootPath, entryName);
                
                // 检查源路径是否存在
                bool isDir = Directory.Exists(sourcePath);
                bool isFile = File.Exists(sourcePath);
                
                if (!isDir && !isFile)
                {
                    continue;
                }
                
                // 检查目标位置是否已存在同名文件/文件夹
                if ((isDir && Directory.Exists(targetPath)) || (isFile && File.Exists(targetPath)))
                {
                    // 询问是否覆盖
                    var overwrite = MessageBox.Show(
                        $"目标 {entryName} 已存在，是否覆盖？\n\n" +
                        $"源路径: {sourcePath}\n" +
                        $"目标路径: {targetPath}",
                        $"确认覆盖 {entryName}",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    
                    if (overwrite != MessageBoxResult.Yes)
                    {
                        errorMessages.Add($"跳过: {entryName} (用户选择不覆盖)");
                        continue;
                    }
                    
                    // 删除已存在的目标
                    try
                    {
                        if (isDir)
                        {
                            Directory.Delete(targetPath, true);
                        }
                        else
                        {
                            File.Delete(targetPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorMessages.Add($"删除失败 {entryName}: {ex.Message}");
                        errorCount++;
                        continue;
                    }
                }
                
                // 执行移动操作
                try
                {
                    if (isDir)
                    {
                        Directory.Move(sourcePath, targetPath);
                    }
                    else
                    {
                        File.Move(sourcePath, targetPath);
                    }
                    successCount++;
                }
                catch (Exception ex)
                {
                    errorMessages.Add($"移动失败 {entryName}: {ex.Message}");
                    errorCount++;
                    continue;
                }
                
            }
            catch (Exception ex)
            {
                errorMessages.Add($"处理失败 {Path.GetFileName(entry)}: {ex.Message}");
                errorCount++;
            }
        }
        
        // 删除base.ini配置文件（如果存在）
        try
        {
            string iniPath = Path.Combine(basePath, "base.ini");
            if (File.Exists(iniPath))
            {
                File.Delete(iniPath);
                Console.WriteLine($"已删除 base.ini 配置文件");
            }
        }
        catch (Exception ex)
        {
            errorMessages.Add($"删除base.ini失败: {ex.Message}");
        }
        
        // 删除空的base文件夹
        try
        {
            if (Directory.Exists(basePath) && 
                Directory.GetFileSystemEntries(basePath).Length == 0)
            {
                Directory.Delete(basePath);
            }
        }
        catch (Exception ex)
        {
            errorMessages.Add($"删除空base文件夹失败: {ex.Message}");
        }
        
        // 删除空的mods文件夹（如果存在且为空）
        try
        {
            string modsPath = Path.Combine(gameRootPath, "mods");
            if (Directory.Exists(modsPath) && 
                Directory.GetFileSystemEntries(modsPath).Length == 0)
            {
                Directory.Delete(modsPath);
            }
        }
        catch (Exception ex)
        {
            errorMessages.Add($"删除空mods文件夹失败: {ex.Message}");
        }
        
        // 刷新UI
        ScanGameDirectory();
        PopulateFileList();
        UpdateSelectedCount();
        
        // 显示还原结果
        string resultMessage = $"✅ 还原完成!\n\n成功: {successCount} 个\n失败: {errorCount} 个";
        if (errorMessages.Count > 0)
        {
            resultMessage += $"\n\n失败详情:\n{string.Join("\n", errorMessages.Take(10))}";
            if (errorMessages.Count > 10)
            {
                resultMessage += $"\n... 还有 {errorMessages.Count - 10} 个错误";
            }
        }
        
        if (errorCount == 0)
        {
            MessageBox.Show(resultMessage, "还原成功", MessageBoxButton.OK, MessageBoxImage.Information);
            this.Close();
        }
        else
        {
            MessageBox.Show(resultMessage, "还原完成（有错误）", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    catch (Exception ex)
    {
        MessageBox.Show($"还原过程发生错误: {ex.Message}\n\n{ex.StackTrace}", 
                      "错误", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

        // 标题栏拖动事件处理程序
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = e.GetPosition(this);
            this.CaptureMouse();
        }

        // 关闭按钮点击事件
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
