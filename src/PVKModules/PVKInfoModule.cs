/*
 * Moves a PVK's four descriptive fields (name, version, author, info) between the parent control's
 * text boxes and a small INI file. Every text-box read and write goes through the parent's
 * Dispatcher, so the save paths can gather field values from any thread before the file write runs
 * on a worker via Task.Run. The save entry points choose a target folder from the parent's
 * editingContext, isEditingPVK flag and current browser or mod path, and each of them ends in
 * SavePVKInfoToIniFile, which writes a single [PVKInfo] section. ReadPVKInfoFromIni parses that
 * section, or a modconfig section, back into a PVKInfo, trying several text encodings in turn. The
 * two edit-mode setters share one flag that decides which text boxes are enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using static ModManagerGUI.PVKManagementControl;

namespace ModManagerGUI.PVKModules
{
    /// <summary>
    /// Holds no copy of the field values: the parent's text boxes are the only store, and every
    /// getter and setter reads or writes them directly.
    /// </summary>
    public class PVKInfoModule
    {
        /// <summary>
        /// Supplies the text boxes, the Dispatcher and the editing state (editingContext,
        /// isEditingPVK, currentBrowserPath, currentModPath) that decide where saves go.
        /// </summary>
        private readonly PVKManagementControl _parent;
        /// <summary>
        /// Shared by SetEditMode and SetFolderEditMode; the later call wins, and the Update methods
        /// read it inside the Dispatcher call.
        /// </summary>
        private bool _isEditing = false;

        /// <summary>
        /// The argument is null when LoadPVKInfoToForm was given no stored info and filled the form
        /// with defaults.
        /// </summary>
        public event EventHandler<PVKInfo> InfoLoaded;
        /// <summary>
        /// Carries the values after CleanTextForIni, so subscribers see exactly what was written to
        /// the file.
        /// </summary>
        public event EventHandler<PVKInfo> InfoSaved;
        public event EventHandler EditModeChanged;

        public PVKInfoModule(PVKManagementControl parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// With stored info, every field is copied as is, including nulls. Without it, the title
        /// falls back to pvkName, the version to 1.0 and the other two fields to empty text.
        /// InfoLoaded fires in both cases.
        /// </summary>
        public void LoadPVKInfoToForm(PVKInfo pvkInfo, string pvkName)
        {
            if (pvkInfo != null)
            {
                SetPVKTitle(pvkInfo.Name);
                SetPVKVersion(pvkInfo.Version);
                SetPVKAuthor(pvkInfo.Author);
                SetPVKInfo(pvkInfo.Info);
            }
            else
            {
                SetPVKTitle(pvkName);
                SetPVKVersion("1.0");
                SetPVKAuthor("");
                SetPVKInfo("");
            }

            InfoLoaded?.Invoke(this, pvkInfo);
        }

        /// <summary>
        /// Resets the form to the same defaults the null branch of LoadPVKInfoToForm uses, except
        /// that the title is emptied. No event is raised.
        /// </summary>
        public void ClearPVKInfo()
        {
            SetPVKTitle("");
            SetPVKVersion("1.0");
            SetPVKAuthor("");
            SetPVKInfo("");
        }

        /// <summary>
        /// Enables or disables all four fields together, then notifies listeners.
        /// </summary>
        public void SetEditMode(bool enableEdit)
        {
            _isEditing = enableEdit;
            UpdateEditControlsState();
            EditModeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same flag as SetEditMode, but the title box stays disabled whatever enableEdit is; only
        /// version, author and info follow the flag.
        /// </summary>
        public void SetFolderEditMode(bool enableEdit)
        {
            _isEditing = enableEdit;
            UpdateFolderEditControlsState();
            EditModeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes name, version, author and info under [PVKInfo] to folderPath/&lt;name&gt;.ini,
        /// creating the folder if needed and overwriting any existing file. The file name comes
        /// from pvkName, or from the title box when pvkName is null. For example, folder X, pvkName
        /// null and title Foo give X\Foo.ini. The name line, by contrast, always takes the title
        /// box when it is not null, so the file name and the stored name can differ.
        /// </summary>
        public async Task SavePVKInfoToIniFile(string folderPath, string pvkName = null)
        {
            try
            {
                // An empty path or an empty name ends the save quietly: nothing is written and
                // InfoSaved is not raised.
                if (string.IsNullOrEmpty(folderPath))
                {
                    Console.WriteLine("文件夹路径为空，跳过INI文件保存");
                    return;
                }

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("创建目录: " + folderPath);
                }

                var nameForFile = pvkName ?? GetPVKTitle();
                if (string.IsNullOrEmpty(nameForFile))
                {
                    Console.WriteLine("PVK名称为空，跳过INI文件保存");
                    return;
                }

                var iniPath = Path.Combine(folderPath, $"{nameForFile}.ini");
                Console.WriteLine("保存INI文件到文件夹: " + iniPath);

                bool fileExists = File.Exists(iniPath);
                if (fileExists)
                {
                    Console.WriteLine($"INI文件已存在: {iniPath}，将进行覆盖");
                }

                // All four values are read through the Dispatcher here, before the worker thread
                // starts, because the background write must not touch the UI controls.
                var title = GetPVKTitle() ?? nameForFile;
                var version = GetPVKVersion() ?? "1.0";
                var author = GetPVKAuthor() ?? "示例作者";
                var info = GetPVKInfo() ?? "pvkcreateor";

                // Flattening each value to one line keeps the line-based parser in
                // ReadPVKInfoFromIni able to read the file back.
                title = CleanTextForIni(title);
                version = CleanTextForIni(version);
                author = CleanTextForIni(author);
                info = CleanTextForIni(info);

                var iniContent = new List<string>
                {
                    "[PVKInfo]",
                    $"name={title}",
                    $"version={version}",
                    $"author={author}",
                    $"info={info}"
                };

                // append is false, so the file is replaced rather than extended.
                // UTF8Encoding(true) writes a byte order mark.
                await Task.Run(() =>
                {
                    using (var writer = new StreamWriter(iniPath, false, new UTF8Encoding(true)))
                    {
                        foreach (var line in iniContent)
                        {
                            writer.WriteLine(line);
                        }
                    }
                });

                Console.WriteLine($"INI文件已{(fileExists ? "更新" : "创建")}: {iniPath}");

                var pvkInfo = new PVKInfo
                {
                    Name = title,
                    Version = version,
                    Author = author,
                    Info = info
                };

                InfoSaved?.Invoke(this, pvkInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存配置文件失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Has three possible targets. With an editingContext that has an original path, the file
        /// goes into its TempEditPath under the context's PvkName. Otherwise, while editing a PVK
        /// whose browser path lies under the system temp folder, it goes there. In every other case
        /// it goes to the current folder.
        /// </summary>
        public async Task SavePVKInfoToAppropriateLocation()
        {
            try
            {
                if (_parent.editingContext != null && !string.IsNullOrEmpty(_parent.editingContext.OriginalPvkPath))
                {

                    var tempPath = _parent.editingContext.TempEditPath;
                    var pvkName = _parent.editingContext.PvkName;

                    // If the temp edit folder does not exist, nothing is saved and no error is
                    // raised.
                    if (Directory.Exists(tempPath))
                    {
                        await SavePVKInfoToIniFile(tempPath, pvkName);
                        Console.WriteLine("PVK信息已保存到临时目录: " + tempPath);
                    }
                }
                else
                {
                    // The == true test treats a null currentBrowserPath as false instead of a null
                    // bool.
                    if (_parent.isEditingPVK && _parent.currentBrowserPath?.Contains(Path.GetTempPath()) == true)
                    {
                        await SavePVKInfoToIniFile(_parent.currentBrowserPath, GetCurrentPVKName());
                        Console.WriteLine("PVK信息已保存到临时编辑目录");
                        return;
                    }

                    await SavePVKInfoToCurrentFolder();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存到适当位置失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The browser path takes precedence over the mod path. The target folder must already
        /// exist, unlike in SavePVKInfoToIniFile, which creates missing folders.
        /// </summary>
        private async Task SavePVKInfoToCurrentFolder()
        {
            try
            {

                var currentPath = _parent.currentBrowserPath ?? _parent.currentModPath;

                if (string.IsNullOrEmpty(currentPath) || !Directory.Exists(currentPath))
                {
                    Console.WriteLine("当前路径无效，无法保存INI文件");
                    return;
                }

                var pvkName = GetPVKTitle();
                if (string.IsNullOrEmpty(pvkName))
                {
                    Console.WriteLine("PVK名称为空，无法保存");
                    return;
                }

                await SavePVKInfoToIniFile(currentPath, pvkName);
                Console.WriteLine("PVK信息已保存到当前文件夹: " + currentPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存到当前文件夹失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Prefers the editing context's PvkName, even when that is null or empty; only without a
        /// context does it read the title box directly, and that read does not go through the
        /// Dispatcher.
        /// </summary>
        private string GetCurrentPVKName()
        {
            if (_parent.editingContext != null)
            {
                return _parent.editingContext.PvkName;
            }

            return _parent.txtPVKTitle?.Text?.Trim() ?? "Unknown";
        }

        /// <summary>
        /// Always returns a PVKInfo, never null. A missing file, an unreadable file or a thrown
        /// error yields the instance created here, with only the fields that were parsed before the
        /// failure set.
        /// </summary>
        public PVKInfo ReadPVKInfoFromIni(string iniPath)
        {
            var pvkInfo = new PVKInfo();

            try
            {
                if (!File.Exists(iniPath))
                {
                    Console.WriteLine("INI文件不存在: " + iniPath);
                    return pvkInfo;
                }

                Console.WriteLine("读取INI文件: " + iniPath);

                string[] lines = null;
                // Tried in order, and the first encoding that decodes without an exception wins.
                // The strict UTF-8 decoders throw on invalid byte sequences, so non-UTF-8 files
                // fall through to the later entries.
                var encodings = new[] {
                    new UTF8Encoding(false, true),
                    new UTF8Encoding(true, true),
                    Encoding.Default,
                    Encoding.GetEncoding("GB2312"),
                    Encoding.GetEncoding("GBK"),
                    Encoding.ASCII
                };

                foreach (var encoding in encodings)
                {
                    try
                    {
                        lines = File.ReadAllLines(iniPath, encoding);
                        Console.WriteLine("使用编码读取成功: " + encoding.EncodingName);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("使用编码 " + encoding.EncodingName + " 读取失败: " + ex.Message);
                    }
                }

                if (lines == null)
                {
                    Console.WriteLine("所有编码尝试都失败");
                    return pvkInfo;
                }

                string currentSection = "";
                bool hasValidData = false;

                // Blank lines, and lines whose first non-space character is ; or #, are skipped. A
                // [..] line switches the current section. Every other line is read as key=value.
                foreach (var line in lines)
                {
                    string trimmedLine = line.Trim();

                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";") || trimmedLine.StartsWith("#"))
                        continue;

                    if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                    {
                        currentSection = trimmedLine.Trim('[', ']').Trim();
                        Console.WriteLine($"找到段: {currentSection}");
                        continue;
                    }

                    // Splits at the first = only, so info=a=b gives the key info and the value
                    // a=b. Lines with no = are ignored.
                    var parts = trimmedLine.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        var key = parts[0].Trim();
                        var value = parts[1].Trim();
                        Console.WriteLine($"解析键值对: {key} = {value}");

                        // Section and key matching ignore case. Keys that appear before any
                        // section header, or under any other section, are dropped.
                        if (currentSection.Equals("PVKInfo", StringComparison.OrdinalIgnoreCase) ||
                            currentSection.Equals("modconfig", StringComparison.OrdinalIgnoreCase))
                        {
                            hasValidData = true;

                            // title is an alias for name and description is an alias for info.
                            // When a key repeats, the last occurrence overwrites the earlier ones.
                            switch (key.ToLower())
                            {
                                case "name":
                                case "title":
                                    pvkInfo.Name = CleanIniValue(value);
                                    Console.WriteLine($"设置名称: {pvkInfo.Name}");
                                    break;
                                case "version":
                                    pvkInfo.Version = CleanIniValue(value);
                                    Console.WriteLine($"设置版本: {pvkInfo.Version}");
                                    break;
                                case "author":
                                    pvkInfo.Author = CleanIniValue(value);
                                    Console.WriteLine($"设置作者: {pvkInfo.Author}");
                                    break;
                                case "info":
                                case "description":
                                    pvkInfo.Info = CleanIniValue(value);
                                    Console.WriteLine($"设置描述: {pvkInfo.Info}");
                                    break;
                                case "type":
                                    pvkInfo.Type = CleanIniValue(value);
                                    Console.WriteLine($"设置类型: {pvkInfo.Type}");
                                    break;
                            }
                        }
                    }
                }

                if (hasValidData)
                {
                    Console.WriteLine($"成功读取PVK信息: {pvkInfo.Name}, {pvkInfo.Version}, {pvkInfo.Author}, {pvkInfo.Info}");
                }
                else
                {
                    Console.WriteLine("未在INI文件中找到有效数据");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("读取INI文件失败 " + iniPath + ": " + ex.Message);
            }

            return pvkInfo;
        }

        /// <summary>
        /// Compares the form against the defaults for a new PVK. Because &amp;&amp; binds tighter
        /// than ||, it returns true when the title is non-empty and differs from the default new
        /// name, when the version is non-empty and not 1.0, or when author or info holds any text.
        /// For example, title at the default, version 1.0 and empty author and info give false,
        /// while version 2.0 alone gives true. An emptied version counts as unmodified.
        /// </summary>
        public bool HasUserModifiedPVKInfo()
        {
            try
            {

                var currentTitle = GetPVKTitle() ?? "";
                var currentVersion = GetPVKVersion() ?? "";
                var currentAuthor = GetPVKAuthor() ?? "";
                var currentInfo = GetPVKInfo() ?? "";

                if (!string.IsNullOrEmpty(currentTitle) && currentTitle != "新建PVK" ||
                    !string.IsNullOrEmpty(currentVersion) && currentVersion != "1.0" ||
                    !string.IsNullOrEmpty(currentAuthor) ||
                    !string.IsNullOrEmpty(currentInfo))
                {
                    Console.WriteLine("检测到用户已修改基本信息");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("检查用户修改状态失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it or observe failures; exceptions are logged here
        /// and not rethrown. HandleEnterKeySaveAsync follows the same path but rethrows.
        /// </summary>
        public async void HandleEnterKeySave()
        {
            try
            {
                Console.WriteLine("PVKInfoModule: 处理回车键保存");

                // The parent's state is read once, so both the branch test and the save use the
                // same snapshot.
                var editingContext = _parent.editingContext;
                var isEditingPVK = _parent.isEditingPVK;

                if (editingContext != null || isEditingPVK)
                {
                    await SaveToCurrentContext(editingContext);
                }
                else
                {
                    await SaveToCurrentPath();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("回车键保存失败: " + ex.Message);
            }
        }

        /// <summary>
        /// The original path can be a folder or a .pvk file. For a folder, the INI is written
        /// inside it; for a .pvk file, it is written next to the file in its parent folder. The
        /// extension check ignores case. In both cases the file name comes from the title box,
        /// because no name is passed. A path that is neither an existing folder nor an existing
        /// .pvk file writes nothing.
        /// </summary>
        private async Task SaveToCurrentContext(EditingContext editingContext)
        {
            try
            {
                if (editingContext != null)
                {
                    if (Directory.Exists(editingContext.OriginalPvkPath))
                    {
                        await SavePVKInfoToIniFile(editingContext.OriginalPvkPath);
                        Console.WriteLine("回车键保存文件夹基本信息: " + editingContext.OriginalPvkPath);
                    }
                    else if (File.Exists(editingContext.OriginalPvkPath) && Path.GetExtension(editingContext.OriginalPvkPath).ToLower() == ".pvk")
                    {
                        var folderPath = Path.GetDirectoryName(editingContext.OriginalPvkPath);
                        await SavePVKInfoToIniFile(folderPath);
                        Console.WriteLine("回车键保存PVK文件基本信息: " + editingContext.OriginalPvkPath);
                    }
                }
                else
                {
                    await SaveToCurrentPath();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存到编辑上下文失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Skips the save without an error when the path is missing, the folder does not exist or
        /// the title is empty.
        /// </summary>
        private async Task SaveToCurrentPath()
        {
            try
            {
                var currentPath = _parent.currentBrowserPath ?? _parent.currentModPath;
                if (!string.IsNullOrEmpty(currentPath) && Directory.Exists(currentPath))
                {
                    var pvkName = GetPVKTitle();
                    if (!string.IsNullOrEmpty(pvkName))
                    {
                        await SavePVKInfoToIniFile(currentPath, pvkName);
                        Console.WriteLine("回车键保存到当前路径: " + currentPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存到当前路径失败: " + ex.Message);
                throw;
            }
        }

        public async Task HandleEnterKeySaveAsync()
        {
            try
            {
                Console.WriteLine("PVKInfoModule: 异步处理回车键保存");

                var editingContext = _parent.editingContext;
                var isEditingPVK = _parent.isEditingPVK;

                if (editingContext != null || isEditingPVK)
                {
                    await SaveToCurrentContext(editingContext);
                }
                else
                {
                    await SaveToCurrentPath();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("回车键保存失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a snapshot from the form without touching disk. Type is always "0", whatever was
        /// read from the INI.
        /// </summary>
        public PVKInfo GetCurrentPVKInfo()
        {
            return new PVKInfo
            {
                Name = GetPVKTitle() ?? "",
                Version = GetPVKVersion() ?? "1.0",
                Author = GetPVKAuthor() ?? "",
                Info = GetPVKInfo() ?? "",
                Type = "0"
            };
        }

        #region UI Helper Methods

        /// <summary>
        /// The getters trim and return empty text, never null, even when the box itself is absent.
        /// Dispatcher.Invoke blocks until the UI thread has run the delegate, so worker threads get
        /// the current value.
        /// </summary>
        private string GetPVKTitle()
        {
            return _parent.Dispatcher.Invoke(() =>
                _parent.txtPVKTitle?.Text?.Trim() ?? "");
        }

        /// <summary>
        /// Does nothing when the box is absent. The setters store text untrimmed, unlike the
        /// getters, which trim it.
        /// </summary>
        private void SetPVKTitle(string title)
        {
            _parent.Dispatcher.Invoke(() =>
            {
                if (_parent.txtPVKTitle != null)
                    _parent.txtPVKTitle.Text = title;
            });
        }

        private string GetPVKVersion()
        {
            return _parent.Dispatcher.Invoke(() =>
                _parent.txtPVKVersion?.Text?.Trim() ?? "");
        }

        private void SetPVKVersion(string version)
        {
            _parent.Dispatcher.Invoke(() =>
            {
                if (_parent.txtPVKVersion != null)
                    _parent.txtPVKVersion.Text = version;
            });
        }

        private string GetPVKAuthor()
        {
            return _parent.Dispatcher.Invoke(() =>
                _parent.txtPVKAuthor?.Text?.Trim() ?? "");
        }

        private void SetPVKAuthor(string author)
        {
            _parent.Dispatcher.Invoke(() =>
            {
                if (_parent.txtPVKAuthor != null)
                    _parent.txtPVKAuthor.Text = author;
            });
        }

        private string GetPVKInfo()
        {
            return _parent.Dispatcher.Invoke(() =>
                _parent.txtPVKInfo?.Text?.Trim() ?? "");
        }

        private void SetPVKInfo(string info)
        {
            _parent.Dispatcher.Invoke(() =>
            {
                if (_parent.txtPVKInfo != null)
                    _parent.txtPVKInfo.Text = info;
            });
        }

        /// <summary>
        /// Runs on the UI thread because it changes IsEnabled and ToolTip on the controls.
        /// </summary>
        private void UpdateEditControlsState()
        {
            _parent.Dispatcher.Invoke(() =>
            {

                if (_parent.txtPVKTitle != null)
                {
                    _parent.txtPVKTitle.IsEnabled = _isEditing;
                    _parent.txtPVKTitle.ToolTip = _isEditing ? "可编辑的PVK名称" : "双击PVK文件查看信息";
                }

                if (_parent.txtPVKVersion != null)
                {
                    _parent.txtPVKVersion.IsEnabled = _isEditing;
                    _parent.txtPVKVersion.ToolTip = _isEditing ? "可编辑的版本号" : "双击PVK文件查看信息";
                }

                if (_parent.txtPVKAuthor != null)
                {
                    _parent.txtPVKAuthor.IsEnabled = _isEditing;
                    _parent.txtPVKAuthor.ToolTip = _isEditing ? "可编辑的作者信息" : "双击PVK文件查看信息";
                }

                if (_parent.txtPVKInfo != null)
                {
                    _parent.txtPVKInfo.IsEnabled = _isEditing;
                    _parent.txtPVKInfo.ToolTip = _isEditing ? "可编辑的描述信息" : "双击PVK文件查看信息";
                }

                Console.WriteLine(string.Format("PVK基本信息编辑模式: {0}", _isEditing ? "启用" : "禁用"));
            });
        }

        /// <summary>
        /// The title box is disabled unconditionally here, so it stays read-only even when
        /// _isEditing is true.
        /// </summary>
        private void UpdateFolderEditControlsState()
        {
            _parent.Dispatcher.Invoke(() =>
            {
                if (_parent.txtPVKTitle != null)
                {
                    _parent.txtPVKTitle.IsEnabled = false;
                    _parent.txtPVKTitle.ToolTip = "名称固定为文件夹名";
                }

                if (_parent.txtPVKVersion != null)
                {
                    _parent.txtPVKVersion.IsEnabled = _isEditing;
                    _parent.txtPVKVersion.ToolTip = _isEditing ? "可编辑的版本号" : "双击PVK文件查看信息";
                }

                if (_parent.txtPVKAuthor != null)
                {
                    _parent.txtPVKAuthor.IsEnabled = _isEditing;
                    _parent.txtPVKAuthor.ToolTip = _isEditing ? "可编辑的作者信息" : "双击PVK文件查看信息";
                }

                if (_parent.txtPVKInfo != null)
                {
                    _parent.txtPVKInfo.IsEnabled = _isEditing;
                    _parent.txtPVKInfo.ToolTip = _isEditing ? "可编辑的描述信息" : "双击PVK文件查看信息";
                }

                Console.WriteLine(string.Format("文件夹基本信息编辑模式: 名称固定，其他{0}", _isEditing ? "启用" : "禁用"));
            });
        }

        /// <summary>
        /// Any control character other than CR, LF and tab becomes a space. Line breaks and tabs
        /// are then also turned into spaces, runs of whitespace collapse to one space, and the ends
        /// are trimmed. The result is cut to 500 characters. For example, "A\r\n  B\tC" becomes "A
        /// B C". Null and empty input give empty text.
        /// </summary>
        private string CleanTextForIni(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            var cleaned = new StringBuilder();
            foreach (char c in text)
            {
                if (!char.IsControl(c) ||
                    c == '\r' || c == '\n' || c == '\t')
                {
                    cleaned.Append(c);
                }
                else
                {
                    cleaned.Append(' ');
                }
            }

            var result = cleaned.ToString();
            result = result.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\s+", " ").Trim();

            if (result.Length > 500)
                result = result.Substring(0, 500);

            return result;
        }

        /// <summary>
        /// Applies the same single-line cleanup to values read from the file, so reading and
        /// writing store the same normalised form.
        /// </summary>
        private string CleanIniValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            // 注释只在行首（读取时已跳过），值中的;和#是正文
            value = CleanTextForIni(value.Trim());

            return value;
        }

        #endregion
    }
}
