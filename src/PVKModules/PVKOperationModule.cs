/*
 * Packs folders into .pvk archives, unpacks them, stages them in a temp folder for editing and
 * repacks them, choosing a lock key (LKey) and verify key (CKey) for each job. Creating and
 * repacking derive a mod name from where a folder sits under the application's base or mods
 * directory. GetKeysFromPvKeyFile then loads the matching entry of that mod's meteor.pvkey through
 * PKeyFileHandler for the logged-in account, and the code falls back to default keys or the static
 * PVKManagementControl.PVKConfig values. Files are gathered by CollectFilesFromFolderWithProgress
 * and handed to PvkCreator, while extraction and editing go through PvkLoader and PvkExtractor.
 * Progress goes out through the status, value, completed and cancelled events, and a cancelled job
 * raises OperationCancelled and then rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ModManagerGUI.PVKModules
{
    /// <summary>
    /// Instances hold only the parent control and a PVKKeyControl. Every operation builds its own
    /// loader, extractor or creator, so calls carry no state between them beyond what the parent
    /// control and the static config supply.
    /// </summary>
    public class PVKOperationModule
    {
        // 事件使用 (string 和 int)
        public event EventHandler<string> ProgressStatusChanged;
        public event EventHandler<int> ProgressValueChanged;
        /// <summary>
        /// Raised after a successful create, extract, edit or repack, following a half-second pause
        /// at 100%. A step that fails returns false without raising it.
        /// </summary>
        public event EventHandler OperationCompleted;
        /// <summary>
        /// Raised in each operation's OperationCanceledException handler before the exception is
        /// rethrown, and also directly by CancelCurrentOperation.
        /// </summary>
        public event EventHandler OperationCancelled;

        /// <summary>
        /// Created in the constructor. The key lookups below go through PVKKeyControl.Instance
        /// rather than this field.
        /// </summary>
        private PVKKeyControl _keyControl;
        /// <summary>
        /// The owning control, read for currentBrowserPath, which is the batch output folder and
        /// the context for key lookups, and for SelectedPaths.
        /// </summary>
        private readonly PVKManagementControl _parent;

        public PVKOperationModule(PVKManagementControl parent)
        {
            _parent = parent;
            _keyControl = new PVKKeyControl();
        }

        // ==================== 直接使用pvkey文件的方法 ====================

        private string FindPvKeyFileInFolder(string folderPath, string modName)
        {
            // Looks in three places in turn. First the folder itself, where a file named after the
            // mod or named meteor (ignoring case) wins and otherwise the first listed file is
            // used. Then the parent folder, where only a file named after this folder or meteor is
            // accepted. Last, PKeyFileHandler.GetPKeyFilePath. An I/O error, such as a missing
            // folder, ends in null through the outer catch.
            try
            {
                // 直接检查当前文件夹下的.pvkey文件（只检查一级目录）
                string[] pvkFiles = Directory.GetFiles(folderPath, "*.pvkey", SearchOption.TopDirectoryOnly);

                if (pvkFiles.Length > 0)
                {
                    // Example: a folder holding a.pvkey and foo.pvkey with modName "Foo" skips
                    // a.pvkey and returns foo.pvkey. With only a.pvkey present nothing matches, so
                    // the return after the loop hands back a.pvkey.
                    foreach (string pvkFile in pvkFiles)
                    {
                        string pvkFileName = Path.GetFileNameWithoutExtension(pvkFile);
                        // 优先匹配同名文件
                        if (pvkFileName.ToLower() == modName.ToLower() ||
                            pvkFileName.ToLower() == "meteor")
                        {
                            return pvkFile;
                        }
                    }
                    // 如果没有同名文件，返回第一个找到的
                    return pvkFiles[0];
                }

                // 如果当前文件夹没有，检查父文件夹
                string parentPath = Directory.GetParent(folderPath)?.FullName;
                // The parent is searched only when the folder itself has no .pvkey at all. If any
                // exists there, one of them has already been returned even when its name matches
                // nothing.
                if (!string.IsNullOrEmpty(parentPath) && Directory.Exists(parentPath))
                {
                    // A parent-level file must match the folder's own name, not modName. So
                    // ...\Tex looks for Tex.pvkey or meteor.pvkey beside the Tex folder, and
                    // unlike the first level there is no first-file fallback.
                    string parentFolderName = Path.GetFileName(folderPath);
                    pvkFiles = Directory.GetFiles(parentPath, "*.pvkey", SearchOption.TopDirectoryOnly);

                    foreach (string pvkFile in pvkFiles)
                    {
                        string pvkFileName = Path.GetFileNameWithoutExtension(pvkFile);
                        // 检查父文件夹中的.pvkey文件是否匹配当前文件夹
                        if (pvkFileName.ToLower() == parentFolderName.ToLower() ||
                            pvkFileName.ToLower() == "meteor")
                        {
                            return pvkFile;
                        }
                    }
                }

                // 如果还是没找到，尝试使用默认的GetPKeyFilePath
                try
                {
                    // Reached when neither level matched. Exceptions from the handler become null
                    // here rather than reaching the outer catch, so nothing is logged for them.
                    return PKeyFileHandler.GetPKeyFilePath(modName);
                }
                catch
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FindPvKeyFileInFolder] 异常: {ex.Message}");
                return null;
            }
        }

        private bool ValidatePvKeyFile(string pvKeyPath, string expectedModName, PVKKeyControl.AccountInfo currentAccount, bool isAdmin)
        {
            // Runs its checks in a fixed order: the file exists, its content is non-empty,
            // decryption yields text, and the header names expectedModName. Each failed check
            // shows its own error box and returns false. Only after all of these pass is the
            // creator compared with an ini author. Any exception shows a generic failure box, and
            // true means every check passed or the user accepted an author mismatch.
            try
            {
                if (!File.Exists(pvKeyPath))
                {
                    System.Windows.MessageBox.Show("密钥配置文件不存在", "密钥配置缺失", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                // 读取加密的文件内容
                string encryptedContent = File.ReadAllText(pvKeyPath, System.Text.Encoding.UTF8);
                if (string.IsNullOrEmpty(encryptedContent))
                {
                    System.Windows.MessageBox.Show("密钥配置文件内容为空", "密钥配置错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                // 解密内容
                string decryptedData = DecryptPvKeyContent(encryptedContent);
                if (string.IsNullOrEmpty(decryptedData))
                {
                    System.Windows.MessageBox.Show("密钥配置文件解密失败", "密钥配置错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                // 验证文件头
                if (!ValidateFileHeader(decryptedData, expectedModName))
                {
                    System.Windows.MessageBox.Show("密钥配置文件验证失败", "密钥配置不匹配", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                Console.WriteLine("[ValidatePvKeyFile] 文件头验证通过");

                // 验证作者信息
                string creator = ExtractCreatorFromData(decryptedData);
                Console.WriteLine($"[ValidatePvKeyFile] 文件创建者: {creator}");

                // 验证.ini文件中的作者信息
                string iniAuthor = GetAuthorFromIniFile(Path.GetDirectoryName(pvKeyPath));
                // The author check runs only when both names are known and the creator is neither
                // "Unknown" nor "LegacyFile"; otherwise validation passes on the header alone. The
                // comparison ignores case, so "ModTeam" against "modteam" passes without a prompt.
                if (!string.IsNullOrEmpty(iniAuthor) && !string.IsNullOrEmpty(creator) &&
                    creator != "Unknown" && creator != "LegacyFile")
                {
                    if (!creator.Equals(iniAuthor, StringComparison.OrdinalIgnoreCase))
                    {
                        // 作者不匹配，警告用户
                        var result = System.Windows.MessageBox.Show(
                            "密钥配置文件作者与项目作者不一致，是否继续？",
                            "作者验证",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Question);

                        // Any answer other than Yes returns false. Only an explicit Yes lets a
                        // file with a mismatched author through.
                        if (result != System.Windows.MessageBoxResult.Yes)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Console.WriteLine($"[ValidatePvKeyFile] 作者验证通过: {creator}");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ValidatePvKeyFile] 异常: {ex.Message}");
                System.Windows.MessageBox.Show("验证密钥配置文件失败", "密钥配置错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        private string DecryptPvKeyContent(string encryptedContent)
        {
            try
            {
                // Converts any handler exception into null. ValidatePvKeyFile reports null the
                // same way as an empty result: as a decryption failure.
                return PKeyFileHandler.DecryptData(encryptedContent);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DecryptPvKeyContent] 解密异常: {ex.Message}");
                return null;
            }
        }

        private bool ValidateFileHeader(string decryptedData, string expectedModName)
        {
            try
            {
                // Empty input on either side fails before any parsing. This means an empty
                // expected name never reaches the legacy substring test below.
                if (string.IsNullOrEmpty(decryptedData) || string.IsNullOrEmpty(expectedModName))
                {
                    return false;
                }

                // 检查新的XML格式
                if (decryptedData.Contains("<METEOR-PKEY"))
                {
                    // 解析XML
                    var doc = new System.Xml.XmlDocument();
                    // With XmlResolver set to null, LoadXml resolves no external DTDs or entities,
                    // so parsing the decrypted key text opens no further files or URLs.
                    doc.XmlResolver = null;
                    // Malformed XML throws here and lands in the catch, which returns false
                    // without trying the legacy check. A well-formed document whose root has
                    // another name falls through to the legacy test instead.
                    doc.LoadXml(decryptedData);

                    var element = doc.DocumentElement;
                    if (element != null && element.Name == "METEOR-PKEY")
                    {
                        string modName = element.GetAttribute("MOD");
                        string signature = element.GetAttribute("Signature");

                        // Both attributes must agree: MOD is compared ignoring case and Signature
                        // must match exactly. A root of METEOR-PKEY with MOD="foo" and
                        // Signature="METEOR_MOD_MANAGER_V3" passes for expectedModName "Foo",
                        // while a missing attribute fails.
                        bool isValid = modName.Equals(expectedModName, StringComparison.OrdinalIgnoreCase) &&
                                     signature == "METEOR_MOD_MANAGER_V3";
                        Console.WriteLine($"[ValidateFileHeader] 新格式验证: MOD={modName}, 期望={expectedModName}, 有效={isValid}");
                        return isValid;
                    }
                }

                // 兼容旧的格式
                bool isValidOld = decryptedData.Contains($"MOD=\"{expectedModName}\"");
                // The legacy test above passes when the text contains MOD="<expectedModName>"
                // anywhere, compared case-sensitively. So MOD="foo" fails for "Foo" here, although
                // the XML path would accept it.
                Console.WriteLine($"[ValidateFileHeader] 旧格式验证: 期望={expectedModName}, 有效={isValidOld}");
                return isValidOld;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ValidateFileHeader] 异常: {ex.Message}");
                return false;
            }
        }

        private string ExtractCreatorFromData(string decryptedData)
        {
            // Wraps the handler so that a parsing exception yields "Unknown" instead of
            // propagating into ValidatePvKeyFile's catch and its generic failure box.
            try
            {
                return PKeyFileHandler.ExtractCreatorFromData(decryptedData);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ExtractCreatorFromData] 异常: {ex.Message}");
                return "Unknown";
            }
        }

        private string GetAuthorFromIniFile(string folderPath)
        {
            // Scans every top-level .ini in listing order and returns the value after the first
            // author= or creator= line that has text after the equals sign. The key is matched
            // ignoring case, and both the line and the value are trimmed. Returns null when no
            // line qualifies or the folder cannot be listed.
            try
            {
                // 查找.ini文件
                string[] iniFiles = Directory.GetFiles(folderPath, "*.ini", SearchOption.TopDirectoryOnly);

                foreach (string iniFile in iniFiles)
                {
                    try
                    {
                        string[] iniContent = File.ReadAllLines(iniFile);
                        foreach (string line in iniContent)
                        {
                            string trimmedLine = line.Trim();

                            // 查找作者信息
                            if ((trimmedLine.StartsWith("author=", StringComparison.OrdinalIgnoreCase) ||
                                 trimmedLine.StartsWith("creator=", StringComparison.OrdinalIgnoreCase)))
                            {
                                int equalsIndex = trimmedLine.IndexOf('=');
                                // Rejects a key with no value. For "author=" the equals sign is at
                                // index 6 and the length is 7, so 6 < 6 fails and the scan
                                // continues with later lines and files. A line "author=   " is
                                // trimmed to that same form first.
                                if (equalsIndex > 0 && equalsIndex < trimmedLine.Length - 1)
                                {
                                    string author = trimmedLine.Substring(equalsIndex + 1).Trim();
                                    Console.WriteLine($"[GetAuthorFromIniFile] 从 {Path.GetFileName(iniFile)} 找到作者: {author}");
                                    return author;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read is logged and skipped, so the remaining .ini
                        // files are still tried.
                        Console.WriteLine($"[GetAuthorFromIniFile] 读取 {iniFile} 异常: {ex.Message}");
                    }
                }

                Console.WriteLine($"[GetAuthorFromIniFile] 未找到 .ini 文件或作者信息");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetAuthorFromIniFile] 异常: {ex.Message}");
                return null;
            }
        }

        private PvkKeyPair GetKeysFromPvKeyFile(string currentPath, string modName, string pvkEntryName)
        {
            // Returns the key pair for one PVK entry of a mod's meteor.pvkey. It returns null when
            // the file is missing, no one is logged in, the load yields nothing, no entry matches,
            // or anything throws, and several of these cases also show a message box. The file
            // location comes from modName alone, through GetPvKeyPathDirectly.
            try
            {
                Console.WriteLine($"=== [GetKeysFromPvKeyFile] 调试开始 ===");
                Console.WriteLine($"当前路径: {currentPath}");
                Console.WriteLine($"MOD名称: {modName}");
                Console.WriteLine($"PVK条目: {pvkEntryName}");

                // 直接构造路径，不依赖PKeyFileHandler
                string expectedPath = GetPvKeyPathDirectly(modName);
                Console.WriteLine($"[直接获取] .pvkey文件路径: {expectedPath}");

                // GetPvKeyPathDirectly maps "base" to <BaseDirectory>\base\meteor.pvkey and a name
                // like "Foo" to <BaseDirectory>\mods\Foo\meteor.pvkey. A failed path build also
                // fails this check.
                if (!File.Exists(expectedPath))
                {
                    Console.WriteLine($"[错误] .pvkey文件不存在: {expectedPath}");
                    return null;
                }

                Console.WriteLine($"[成功] 找到.pvkey文件: {expectedPath}");

                // 获取账号信息
                var keyControlInstance = PVKKeyControl.Instance;
                // Loading requires a logged-in account from the shared PVKKeyControl.Instance.
                // Without one, a warning box is shown and null is returned, which
                // CreatePVKFromFolderAsync then replaces with default keys.
                if (keyControlInstance == null || !keyControlInstance.IsLoggedIn())
                {
                    Console.WriteLine($"[错误] 用户未登录");
                    System.Windows.MessageBox.Show("请先登录才能访问密钥配置文件", "登录要求",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return null;
                }

                var currentAccount = keyControlInstance.GetCurrentAccount();
                if (currentAccount == null)
                {
                    Console.WriteLine($"[错误] 获取账号信息失败");
                    return null;
                }

                Console.WriteLine($"[账号] 当前用户: {currentAccount.Username}, ID: {currentAccount.Id}");

                // 检查是否有管理员权限
                bool isAdmin = currentAccount.Username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase);
                // isAdmin, set just above, is true only for the one account name it is compared
                // with, ignoring case. It is passed unchanged to LoadPKeyFile along with the
                // username and id.
                Console.WriteLine($"[权限] 是管理员: {isAdmin}");

                // 使用 PKeyFileHandler 加载文件
                var keyData = PKeyFileHandler.LoadPKeyFile(modName, currentAccount.Username, currentAccount.Id, isAdmin);

                // The loaded dictionary's keys are matched against pvkEntryName below. Both null
                // and an empty dictionary count as failure and show an error box naming the mod.
                if (keyData == null || keyData.Count == 0)
                {
                    Console.WriteLine($"[错误] 加载密钥数据失败或为空");

                    // 如果加载失败，直接显示错误
                    System.Windows.MessageBox.Show($"无法加载 {modName} 的密钥数据",
                        "密钥错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return null;
                }

                // Matching below falls through three tiers: the exact key, then the first key
                // equal ignoring case, then the first key where either name contains the other,
                // compared case-sensitively. For "Tex" and keys {"Textures", "Models"}, the first
                // two tiers fail and the third picks "Textures".
                Console.WriteLine($"[成功] 加载 {keyData.Count} 个密钥条目");

                // 查找匹配的PVK条目
                PvkKeyPair matchedPvk = null;

                // 方法1: 精确匹配PVK名称
                if (keyData.ContainsKey(pvkEntryName))
                {
                    matchedPvk = keyData[pvkEntryName];
                    Console.WriteLine($"[匹配] 精确匹配: {pvkEntryName}");
                }
                else
                {
                    // 方法2: 不区分大小写匹配
                    string matchedKey = keyData.Keys.FirstOrDefault(k =>
                        k.Equals(pvkEntryName, StringComparison.OrdinalIgnoreCase));

                    if (matchedKey != null)
                    {
                        matchedPvk = keyData[matchedKey];
                        Console.WriteLine($"[匹配] 不区分大小写匹配: {matchedKey}");
                    }
                    else
                    {
                        // 方法3: 部分匹配
                        foreach (var kvp in keyData)
                        {
                            // Stops at the first hit. When several keys overlap the requested
                            // name, which one wins depends on the dictionary's enumeration order.
                            if (pvkEntryName.Contains(kvp.Key) || kvp.Key.Contains(pvkEntryName))
                            {
                                matchedPvk = kvp.Value;
                                Console.WriteLine($"[匹配] 部分匹配: {kvp.Key}");
                                break;
                            }
                        }
                    }
                }

                // On no match, every available entry name is logged so it can be compared with the
                // requested name, and a warning box is shown.
                if (matchedPvk == null)
                {
                    Console.WriteLine($"[错误] 未找到匹配的PVK条目: {pvkEntryName}");
                    Console.WriteLine($"[可用条目] 共{keyData.Count}个:");
                    foreach (var key in keyData.Keys)
                    {
                        Console.WriteLine($"  - {key}");
                    }

                    System.Windows.MessageBox.Show($"未找到 '{pvkEntryName}' 的密钥配置",
                        "密钥缺失", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return null;
                }

                // 检查PvkKeyPair是否有EnableEncryption属性
                bool hasEncryptionProperty = matchedPvk.GetType().GetProperty("EnableEncryption") != null;
                Console.WriteLine($"[属性检查] PvkKeyPair是否有EnableEncryption属性: {hasEncryptionProperty}");

                // EnableEncryption is read through reflection, so the code also copes with a
                // PvkKeyPair type that lacks the property. When the property is present and holds
                // a bool, its value seeds enableEncryption; otherwise the value stays false.
                bool enableEncryption = false;
                if (hasEncryptionProperty)
                {
                    var encryptionProp = matchedPvk.GetType().GetProperty("EnableEncryption");
                    if (encryptionProp != null)
                    {
                        var value = encryptionProp.GetValue(matchedPvk);
                        if (value is bool boolValue)
                        {
                            enableEncryption = boolValue;
                        }
                    }
                }

                Console.WriteLine($"[成功] 找到密钥: LKey长度={matchedPvk.LKey?.Length ?? 0}, " +
                                 $"CKey长度={matchedPvk.CKey?.Length ?? 0}, " +
                                 $"加密={enableEncryption}");

                // 确保LKey有值
                if (string.IsNullOrEmpty(matchedPvk.LKey) || matchedPvk.LKey == "123456")
                {
                    // This branch covers a missing LKey and one already equal to "123456". Only
                    // the missing one is replaced, on the matched object itself, so callers
                    // receive "123456" in both cases.
                    Console.WriteLine($"[警告] LKey为空或为默认值");
                    if (string.IsNullOrEmpty(matchedPvk.LKey))
                    {
                        matchedPvk.LKey = "123456";
                        Console.WriteLine($"[设置] 使用默认LKey: 123456");
                    }
                }

                // 加密判断逻辑
                if (string.IsNullOrEmpty(matchedPvk.CKey))
                {
                    // The encryption flag follows CKey. An empty CKey forces EnableEncryption to
                    // false even if the file said true. A set CKey keeps the file's flag, or, when
                    // the type has no such property, builds a new pair with encryption on only if
                    // CKey is not "123456".
                    Console.WriteLine($"[信息] CKey为空，将不启用加密");
                    // 如果有EnableEncryption属性，设置为false
                    if (hasEncryptionProperty)
                    {
                        var encryptionProp = matchedPvk.GetType().GetProperty("EnableEncryption");
                        encryptionProp?.SetValue(matchedPvk, false);
                    }
                }
                else
                {
                    Console.WriteLine($"[信息] CKey已设置");

                    // 如果PvkKeyPair没有EnableEncryption属性，根据文件格式判断
                    if (!hasEncryptionProperty)
                    {
                        // 旧版本文件，根据文件格式判断是否加密
                        bool inferredEncryption = !string.IsNullOrEmpty(matchedPvk.CKey) && matchedPvk.CKey != "123456";
                        Console.WriteLine($"[兼容处理] 旧版本文件，自动判断加密: {inferredEncryption}");

                        // 创建新的PvkKeyPair实例来设置正确的加密标志
                        matchedPvk = new PvkKeyPair
                        {
                            CKey = matchedPvk.CKey,
                            LKey = matchedPvk.LKey,
                            EnableEncryption = inferredEncryption
                        };
                    }
                    else
                    {
                        // 如果有属性，使用文件中的EnableEncryption标志
                        Console.WriteLine($"[加密设置] 使用文件中设置的加密标志: {enableEncryption}");
                    }
                }

                Console.WriteLine($"[最终验证] 密钥配置:");
                Console.WriteLine($"  - LKey (长度: {matchedPvk.LKey?.Length ?? 0})");
                Console.WriteLine($"  - CKey (长度: {matchedPvk.CKey?.Length ?? 0})");

                // 获取最终的加密状态
                bool finalEncryption = false;
                // The final flag is read again from whichever object is returned, because the
                // branch above may have replaced matchedPvk. It is used only for the log line.
                if (matchedPvk.GetType().GetProperty("EnableEncryption") != null)
                {
                    var value = matchedPvk.GetType().GetProperty("EnableEncryption")?.GetValue(matchedPvk);
                    if (value is bool boolVal)
                    {
                        finalEncryption = boolVal;
                    }
                }
                Console.WriteLine($"  - 加密: {finalEncryption}");

                Console.WriteLine($"=== [GetKeysFromPvKeyFile] 调试结束 ===");
                return matchedPvk;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetKeysFromPvKeyFile] 异常: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }

        // ==================== 辅助方法 ====================

        private string GetPvKeyPathDirectly(string modName)
        {
            // Builds the path without checking it. "base" in any case maps to
            // <BaseDirectory>\base\meteor.pvkey and every other name to
            // <BaseDirectory>\mods\<modName>\meteor.pvkey, so the key file always has that one
            // name. Existence is only logged, and a null modName throws inside and makes the
            // method return an empty path.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // 构造路径
                if (modName.Equals("base", StringComparison.OrdinalIgnoreCase))
                {
                    // base模式
                    string basePath = Path.Combine(baseDir, "base");
                    string pvkPath = Path.Combine(basePath, "meteor.pvkey");

                    Console.WriteLine($"[路径构造] base模式: {pvkPath}");
                    Console.WriteLine($"[路径验证] 目录存在: {Directory.Exists(basePath)}");
                    Console.WriteLine($"[路径验证] 文件存在: {File.Exists(pvkPath)}");

                    return pvkPath;
                }
                else
                {
                    // MOD模式
                    string modPath = Path.Combine(baseDir, "mods", modName);
                    string pvkPath = Path.Combine(modPath, "meteor.pvkey");

                    Console.WriteLine($"[路径构造] MOD模式: {pvkPath}");
                    Console.WriteLine($"[路径验证] 目录存在: {Directory.Exists(modPath)}");
                    Console.WriteLine($"[路径验证] 文件存在: {File.Exists(pvkPath)}");

                    return pvkPath;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetPvKeyPathDirectly] 异常: {ex.Message}");
                return "";
            }
        }

        private string DetermineModName(string folderPath)
        {
            // Picks a mod name from where folderPath sits, using the first rule that applies.
            // Under <BaseDirectory>\base the name is "base", and the mods directory itself gives
            // "mods". Below mods it is the first path segment. Otherwise it is the parent folder's
            // name if the parent holds an .ini file, and failing that the folder's own name.
            // Examples: D:\App\mods\Foo\Tex\Sub gives "Foo", and E:\Work\Foo\Tex with Foo.ini in
            // E:\Work\Foo also gives "Foo".
            try
            {
                string folderName = Path.GetFileName(folderPath);
                Console.WriteLine($"[DetermineModName] 文件夹名称: {folderName}");

                // 特殊处理：如果路径在base目录下
                string current = folderPath;
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string modsDir = Path.Combine(baseDir, "mods");
                // The tests below are plain text prefixes that ignore case. A path is recognised
                // only when written in the same absolute form as BaseDirectory, and a relative
                // path falls through to the later rules.
                string baseModDir = Path.Combine(baseDir, "base");

                // 检查是否在base目录下
                if (current.StartsWith(baseModDir, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[DetermineModName] 识别为 base 目录");
                    return "base";
                }

                // 检查是否在mods目录下
                if (current.StartsWith(modsDir, StringComparison.OrdinalIgnoreCase))
                {
                    // 获取相对于mods目录的路径
                    string relativePath = current.Substring(modsDir.Length).TrimStart('\\', '/');
                    // The separator after the prefix has been trimmed, so D:\App\mods\Foo\Tex
                    // becomes Foo\Tex before splitting. The mods directory itself leaves nothing
                    // behind and yields "mods".
                    if (string.IsNullOrEmpty(relativePath))
                    {
                        return "mods";
                    }

                    // mods目录下的第一级文件夹就是MOD名称
                    string[] pathParts = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (pathParts.Length > 0)
                    {
                        string modName = pathParts[0];
                        Console.WriteLine($"[DetermineModName] 从路径结构识别: {modName}");
                        return modName;
                    }
                }

                // 检查父目录是否有.ini文件
                string parentPath = Directory.GetParent(folderPath)?.FullName;
                if (!string.IsNullOrEmpty(parentPath))
                {
                    // A parent that cannot be listed throws here. The catch then returns the
                    // folder name, which is the same result as the final rule.
                    string[] iniFiles = Directory.GetFiles(parentPath, "*.ini", SearchOption.TopDirectoryOnly);
                    if (iniFiles.Length > 0)
                    {
                        string result = Path.GetFileName(parentPath);
                        Console.WriteLine($"[DetermineModName] 使用父文件夹名称: {result}");
                        return result;
                    }
                }

                Console.WriteLine($"[DetermineModName] 默认使用文件夹名称: {folderName}");
                return folderName;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DetermineModName] 异常: {ex.Message}");
                return Path.GetFileName(folderPath);
            }
        }

        public PvkKeyPair GetKeysForPvk(PvkKeyContext context)
        {
            // Passes a PvkKeyContext's path, mod name and PVK name straight to
            // GetKeysFromPvKeyFile. Null means no usable keys, and any message box has already
            // been shown by that lookup. A null context throws inside the try and also ends in
            // null.
            try
            {
                Console.WriteLine($"[获取密钥] 为 {context.PvkName} 查找.pvkey");
                var keys = GetKeysFromPvKeyFile(context.PvkPath, context.ModName, context.PvkName);

                if (keys != null)
                {
                    Console.WriteLine($"[获取密钥] .pvkey中找到密钥");
                    return keys;
                }
                else
                {
                    Console.WriteLine($"[获取密钥] .pvkey中未找到密钥");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[获取密钥] 异常: {ex.Message}");
                return null;
            }
        }

        // ==================== 核心操作方法 ====================

        public async Task<bool> CreatePVKFromFolderAsync(string folderPath, string pvkPath,
            IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // Packs one folder into pvkPath. The output file name without its extension selects
            // the .pvkey entry, and the folder's location gives the mod name. Value events go 10,
            // then file collection reports through progress, then 70 and 100. Cancellation raises
            // OperationCancelled and rethrows; other errors show a box and return false, as do an
            // empty folder and a false result from PvkCreator.
            try
            {
                OnProgressStatusChanged("正在创建PVK文件...");
                OnProgressValueChanged(10);

                // 提取PVK名称（去掉.pvk扩展名）
                string pvkName = Path.GetFileNameWithoutExtension(pvkPath);

                // 确定MOD名称
                string modName = DetermineModName(folderPath);
                Console.WriteLine($"[PVK创建] PVK名称: {pvkName}, MOD名称: {modName}");

                // 直接从.pvkey文件获取密钥
                PvkKeyPair keys = GetKeysFromPvKeyFile(folderPath, modName, pvkName);

                if (keys == null)
                {
                    // Null covers every lookup failure, including ones that already showed a
                    // message box. The build continues with the "123456" LKey, no CKey and
                    // encryption off rather than stopping.
                    Console.WriteLine($"[PVK创建] 无法从.pvkey获取密钥，使用默认值");
                    // 使用默认密钥
                    keys = new PvkKeyPair
                    {
                        LKey = "123456",
                        CKey = "",
                        EnableEncryption = false
                    };
                }

                Console.WriteLine($"[PVK创建] 使用密钥: LKey长度={keys.LKey?.Length ?? 0}, CKey长度={keys.CKey?.Length ?? 0}, 加密={keys.EnableEncryption}");

                var config = new PvkConfig
                {
                    Lkey = keys.LKey,
                    Ckey = keys.CKey,
                    EnableEncryption = keys.EnableEncryption
                };

                Console.WriteLine($"创建PVK配置: 加密={config.EnableEncryption}");

                // Collection reads every file fully into memory before packing starts. It throws
                // OperationCanceledException when cancelled and rethrows read errors, which reach
                // the generic catch here and abort the whole PVK.
                var files = await CollectFilesFromFolderWithProgress(folderPath, progress, cancellationToken);
                if (files.Count == 0)
                {
                    System.Windows.MessageBox.Show($"文件夹 {Path.GetFileName(folderPath)} 中没有文件", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                OnProgressStatusChanged("正在打包文件...");
                OnProgressValueChanged(70);

                var pvkCreator = new PvkCreator();
                if (pvkCreator.CreatePvkFile(pvkPath, files, config, folderPath, false))
                {
                    OnProgressValueChanged(100);
                    OnProgressStatusChanged("创建完成");
                    // The pause keeps 100% and the completed status visible before
                    // OperationCompleted fires. The token is not passed, so cancellation cannot
                    // cut the pause short.
                    await Task.Delay(500);
                    OnOperationCompleted();
                    return true;
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                OnOperationCancelled();
                throw;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"创建PVK失败: {ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

    public async Task<bool> ExtractPVKFileAsync(string pvkPath, string extractPath, 
        IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // Unpacks pvkPath into extractPath using keys from GetLKeyFromSettings and
            // GetCKeyFromSettings. Those use the selected .pvk or the browser path to find a
            // .pvkey entry and otherwise fall back to the static config. An empty load is reported
            // before the load-key result is looked at.
            try
            {
                OnProgressStatusChanged("正在解压PVK文件...");
                OnProgressValueChanged(10);

                // 解压需要密钥，检查是否能从.pvkey获取
                string lKey = GetLKeyFromSettings();
                string cKey = GetCKeyFromSettings();

                var loader = new PvkLoader();
                
                OnProgressStatusChanged("正在验证密钥...");
                OnProgressValueChanged(30);
                
                // LoadPvkFile reports separately whether the load key and the verify key matched.
                // Besides an empty result, only a failed load key stops extraction here; the
                // verify result is passed on to the extractor.
                var files = loader.LoadPvkFile(pvkPath, lKey, cKey, out bool loadKeyVerified, out bool verifyKeyVerified);

                if (files.Count == 0)
                {
                    System.Windows.MessageBox.Show("无法加载PVK文件或文件为空", "错误", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                if (!loadKeyVerified)
                {
                    System.Windows.MessageBox.Show("加载密钥验证失败", "安全验证失败", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                OnProgressStatusChanged("正在解压文件...");
                OnProgressValueChanged(60);

                var extractor = new PvkExtractor();
                if (extractor.ExtractPvkFiles(files, extractPath, true, verifyKeyVerified))
                {
                    OnProgressValueChanged(100);
                    OnProgressStatusChanged("解压完成");
                    await Task.Delay(500); // 显示100%一段时间
                    OnOperationCompleted();
                    return true;
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                OnOperationCancelled();
                throw;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"解压PVK失败: {ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

    public async Task<bool> EditPVKFileAsync(string pvkPath, 
        IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // Prepares a PVK for editing by unpacking it into <Temp>\PVKEdit\<pvk name>. Unlike
            // extraction, it reads keys only from the static PVKManagementControl.PVKConfig. The
            // staging path is not returned, so repacking has to rebuild it from the same temp root
            // and file name.
            try
            {
                OnProgressStatusChanged("正在进入编辑模式...");
                OnProgressValueChanged(10);

                // 编辑需要密钥，从静态配置获取
                string verifyKey = PVKManagementControl.PVKConfig.CurrentCKey;
                string lockKey = PVKManagementControl.PVKConfig.CurrentLKey;

                // Checked before the file is opened. An empty LKey or "123456" blocks editing even
                // if that key would load the file.
                if (string.IsNullOrEmpty(lockKey) || lockKey == "123456")
                {
                    System.Windows.MessageBox.Show("必须设置有效的加载密钥(Lkey)才能编辑PVK文件", "安全验证",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                var loader = new PvkLoader();
                
                OnProgressStatusChanged("正在验证密钥...");
                OnProgressValueChanged(30);
                
                var files = loader.LoadPvkFile(pvkPath, lockKey, verifyKey, 
                    out bool loadKeyVerified, out bool verifyKeyVerified);
                
                // A failed load key stops the edit before any temp folder is touched.
                if (!loadKeyVerified)
                {
                    System.Windows.MessageBox.Show("加载密钥验证失败，无法编辑文件", "密码错误", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                // 解压到临时目录进行编辑
                string tempPath = Path.Combine(Path.GetTempPath(), "PVKEdit", Path.GetFileNameWithoutExtension(pvkPath));
                // Deleting an earlier staging folder first keeps files from a previous edit of a
                // PVK with the same name out of this one, and so out of the later repack.
                // Directory.Delete throws if a file inside is locked, which ends in the generic
                // error box.
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);
                
                Directory.CreateDirectory(tempPath);

                OnProgressStatusChanged("正在解压文件到临时目录...");
                OnProgressValueChanged(60);

                var extractor = new PvkExtractor();
                if (!extractor.ExtractPvkFiles(files, tempPath, true, verifyKeyVerified))
                {
                    System.Windows.MessageBox.Show("解压PVK文件失败", "错误", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                OnProgressValueChanged(100);
                OnProgressStatusChanged("编辑模式准备完成");
                await Task.Delay(500);
                
                OnOperationCompleted();
                return true;
            }
            catch (OperationCanceledException)
            {
                OnOperationCancelled();
                throw;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"编辑PVK失败: {ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        public async Task<bool> RepackEditedPVKAsync(string tempEditPath, string originalPvkPath, 
            IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // Rebuilds the PVK at originalPvkPath from the edited folder. Keys come from the
            // .pvkey entry named after the original file, looked up under the mod name of the
            // folder that holds it. LKey and CKey each fall back separately to the settings
            // lookup, and the config always has EnableEncryption false.
            try
            {
                OnProgressStatusChanged("正在重新打包PVK文件...");
                OnProgressValueChanged(20);

                // 临时目录中无法得知PVK名称，按原PVK文件取密钥
                string pvkFolder = Path.GetDirectoryName(originalPvkPath) ?? "";
                // Example: D:\App\mods\Foo\Tex.pvk gives the folder D:\App\mods\Foo, mod "Foo" and
                // entry "Tex", so the lookup reads D:\App\mods\Foo\meteor.pvkey.
                var keys = GetKeysFromPvKeyFile(pvkFolder, DetermineModNameForOperation(pvkFolder), Path.GetFileNameWithoutExtension(originalPvkPath));
                string lKey = !string.IsNullOrEmpty(keys?.LKey) ? keys.LKey : GetLKeyFromSettings();
                string cKey = !string.IsNullOrEmpty(keys?.CKey) ? keys.CKey : GetCKeyFromSettings();

                // An empty LKey can only come from the fallback when the static config holds an
                // empty string, because a null there becomes "123456".
                if (string.IsNullOrEmpty(lKey))
                {
                    System.Windows.MessageBox.Show("LKey不能为空", "错误", System.Windows.MessageBoxButton.OK, 
                        System.Windows.MessageBoxImage.Error);
                    return false;
                }

                var config = new PvkConfig
                {
                    Lkey = lKey,
                    Ckey = cKey,
                    EnableEncryption = false
                };

                OnProgressStatusChanged("正在收集文件...");
                OnProgressValueChanged(50);
                // Entries take the staging folder's own name as their top directory. For
                // ...\PVKEdit\Tex, a file a.dds at its root is stored under Tex.
                var files = await CollectFilesFromFolderWithProgress(tempEditPath, progress, cancellationToken);
                if (files.Count == 0)
                {
                    System.Windows.MessageBox.Show("没有找到要打包的文件", "错误", System.Windows.MessageBoxButton.OK, 
                        System.Windows.MessageBoxImage.Error);
                    return false;
                }

                OnProgressStatusChanged("正在创建PVK文件...");
                OnProgressValueChanged(80);
                
                var pvkCreator = new PvkCreator();
                // The output goes to originalPvkPath itself, with tempEditPath as the source root.
                // A false result is not reported; the method simply returns false.
                if (pvkCreator.CreatePvkFile(originalPvkPath, files, config, tempEditPath, false))
                {
                    OnProgressValueChanged(100);
                    OnProgressStatusChanged("重打包完成");
                    await Task.Delay(500);
                    OnOperationCompleted();
                    return true;
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                OnOperationCancelled();
                throw;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"重打包失败: {ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }



        public async Task<BatchOperationResult> BatchCreatePVKAsync(List<string> folderPaths, 
            IProgress<BatchProgress> progress = null, CancellationToken cancellationToken = default)
        {
            // Creates one PVK per folder in turn, writing <currentBrowserPath>\<folder name>.pvk.
            // A folder whose target file already exists is skipped and counts as neither a success
            // nor a failure. Cancellation during a folder's build propagates as
            // OperationCanceledException.
            var result = new BatchOperationResult();
            
            try
            {
                for (int i = 0; i < folderPaths.Count; i++)
                {
                    // Checked before each folder. A cancellation between folders breaks out and
                    // returns the counts so far, without throwing or raising OperationCancelled.
                    if (cancellationToken.IsCancellationRequested) break;

                    string folderPath = folderPaths[i];
                    string folderName = Path.GetFileName(folderPath);
                    // Output goes to the parent's current browser folder, not beside the source. A
                    // source D:\src\Tex writes Tex.pvk into the browser folder.
                    string pvkPath = Path.Combine(_parent.currentBrowserPath, folderName + ".pvk");
                    
                    progress?.Report(new BatchProgress
                    {
                        CurrentItem = folderName,
                        CurrentIndex = i,
                        TotalCount = folderPaths.Count,
                        Status = $"正在处理: {folderName}"
                    });

                    try
                    {
                        if (!File.Exists(pvkPath))
                        {
                            // Each call also raises this module's own status, value and completed
                            // events, so listeners see the 10-to-100 sequence repeat for every
                            // folder.
                            if (await CreatePVKFromFolderAsync(folderPath, pvkPath, 
                                new Progress<int>(p => {
                                    // Maps a folder's own 0–100 onto the whole batch: item i
                                    // contributes i full shares plus p, divided by the folder
                                    // count with integer division. With 4 folders, i = 2 and p =
                                    // 50 give (200 + 50) / 4 = 62.
                                    int overallProgress = (i * 100 + p) / folderPaths.Count;
                                    progress?.Report(new BatchProgress
                                    {
                                        CurrentItem = folderName,
                                        CurrentIndex = i,
                                        TotalCount = folderPaths.Count,
                                        Progress = overallProgress,
                                        Status = $"正在创建 {folderName}.pvk ({p}%)"
                                    });
                                }), cancellationToken))
                            {
                                result.SuccessCount++;
                            }
                            else
                            {
                                // A false return, which covers empty folders and failed packing,
                                // is recorded with just the folder name. Exceptions that escape
                                // add their message instead.
                                result.FailedItems.Add($"{folderName}");
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so a cancellation is not recorded as a per-folder failure. It
                        // reaches the outer handler, which raises OperationCancelled before
                        // rethrowing.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        result.FailedItems.Add($"{folderName} - {ex.Message}");
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                OnOperationCancelled();
                throw;
            }
        }

        public void CancelCurrentOperation()
        {
            // Only notifies listeners. It holds no token source, so by itself it does not stop a
            // running operation.
            OnOperationCancelled();
        }

        // ==================== 私有辅助方法 ====================

        private async Task<List<PvkFileEntry>> CollectFilesFromFolderWithProgress(string folderPath, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // Reads every file under folderPath recursively into PvkFileEntry objects, giving each
            // a directory path that begins with the folder's own name. Cancellation is checked
            // before each file, and any read failure is rethrown so no PVK is built with files
            // missing.
            var files = new List<PvkFileEntry>();
            try
            {
                string folderName = Path.GetFileName(folderPath);

                // 文件路径始终以文件夹名开头，即使所有文件都在根目录
                // 任何文件夹都要有至少一层嵌套

                Console.WriteLine($"[PVKOperationModule强制嵌套] 处理文件夹: {folderName}");

                // 获取所有文件（递归）
                var allFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
                int totalFiles = allFiles.Length;

                Console.WriteLine($"[PVKOperationModule强制嵌套] 找到 {totalFiles} 个文件");

                for (int i = 0; i < allFiles.Length; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string filePath = allFiles[i];
                    // A file that disappears between listing and reading is skipped here and
                    // simply left out of the result.
                    if (File.Exists(filePath))
                    {
                        var fileInfo = new FileInfo(filePath);

                        // 计算相对于原始文件夹的路径
                        string relativeToRoot = filePath.Substring(folderPath.Length).TrimStart('\\', '/');
                        // Example: folderPath C:\x\Tex and file C:\x\Tex\a\b.dds give a\b.dds and
                        // the directory a, which is stored below as Tex\a. C:\x\Tex\c.dds has no
                        // directory part and is stored under Tex. TrimStart also handles a
                        // folderPath given with a trailing separator.
                        string relativeDir = Path.GetDirectoryName(relativeToRoot) ?? "";

                        // 核心强制规则：
                        // 1. 如果文件在根目录（没有子目录），文件路径为 "文件夹名"
                        // 2. 如果文件有子目录，文件路径为 "文件夹名\子目录结构"
                        if (string.IsNullOrEmpty(relativeDir))
                        {
                            // 根目录文件：强制使用文件夹名作为目录路径
                            relativeDir = folderName;
                            Console.WriteLine($"根目录 -> '{folderName}\\{Path.GetFileName(filePath)}'");
                        }
                        else
                        {
                            // 子目录文件：文件夹名\子目录路径
                            relativeDir = folderName + "\\" + relativeDir;
                            Console.WriteLine($"子目录 -> '{relativeDir}\\{Path.GetFileName(filePath)}'");
                        }

                        try
                        {
                            // FileSize is the length cast to uint. Timestamp is the last-write
                            // time as a Windows FILETIME value, counted in 100-ns ticks since 1601
                            // UTC.
                            var entry = new PvkFileEntry
                            {
                                FileName = Path.GetFileName(filePath),
                                FilePath = relativeDir, // 绝对不会为空
                                Data = File.ReadAllBytes(filePath),
                                FileSize = (uint)fileInfo.Length,
                                Timestamp = (ulong)fileInfo.LastWriteTime.ToFileTime()
                            };
                            files.Add(entry);

                            // 更新进度
                            int fileProgress = (i * 100) / totalFiles;
                            // The percentage uses the index of the current file. With 20 files it
                            // runs 0, 5, … 95, so 100 is left to the callers' own events. An empty
                            // folder never enters the loop, so totalFiles is never a zero divisor.
                            progress?.Report(fileProgress);

                            // 每10个文件延迟一下
                            if (i % 10 == 0)
                            {
                                // Every tenth file, starting with the first, the method yields for
                                // a millisecond so the caller's context can run. The delay also
                                // throws if the token has been cancelled.
                                await Task.Delay(1, cancellationToken);
                            }
                        }
                        catch (Exception ex)
                        {
                            // 记录错误并中止，不打包缺少文件的PVK
                            Console.WriteLine($"读取文件失败 {filePath}: {ex.Message}");
                            throw;
                        }
                    }
                }

                Console.WriteLine($"{folderName} 处理完成，共 {files.Count} 个文件");

                // 验证：确保第一个文件有目录路径
                if (files.Count > 0)
                {
                    // Only logs the first entry's full path as a check of the prefix rule; it
                    // changes nothing.
                    var firstFile = files[0];
                    string fullPath = string.IsNullOrEmpty(firstFile.FilePath)
                        ? firstFile.FileName
                        : firstFile.FilePath + "\\" + firstFile.FileName;
                    Console.WriteLine($"第一个文件路径: {fullPath}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"收集文件失败: {ex.Message}");
                throw;
            }
            return files;
        }


        private string GetLKeyFromSettings()
        {
            // Resolves the load key for extraction and as the repack fallback. If the context
            // names a .pvk, that entry's LKey in the mod's .pvkey is used when non-empty.
            // Otherwise PVKConfig.CurrentLKey is used, with null becoming "123456" and an empty
            // string returned as it is.
            try
            {
                // 获取当前PVK/MOD的密钥
                string pvkName = ExtractPvkNameFromContext();

                if (!string.IsNullOrEmpty(pvkName))
                {
                    string currentPath = _parent?.currentBrowserPath;
                    string modName = DetermineModNameForOperation(currentPath ?? "");

                    var keys = GetKeysFromPvKeyFile(currentPath ?? "", modName, pvkName);
                    if (keys != null && !string.IsNullOrEmpty(keys.LKey))
                    {
                        Console.WriteLine($"[GetLKeyFromSettings] 从.pvkey获取: {keys.LKey.Substring(0, Math.Min(3, keys.LKey.Length))}...");
                        return keys.LKey;
                    }
                }

                // 回退到静态配置
                Console.WriteLine($"[GetLKeyFromSettings] 回退到静态配置");
                return PVKManagementControl.PVKConfig.CurrentLKey ?? "123456";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetLKeyFromSettings] 异常: {ex.Message}");
                return PVKManagementControl.PVKConfig.CurrentLKey ?? "123456";
            }
        }

        private string GetCKeyFromSettings()
        {
            // Mirrors GetLKeyFromSettings for the verify key. The difference is that the static
            // fallback returns "" for both null and empty instead of a default key.
            try
            {
                // 获取当前PVK/MOD的密钥
                string pvkName = ExtractPvkNameFromContext();

                if (!string.IsNullOrEmpty(pvkName))
                {
                    string currentPath = _parent?.currentBrowserPath;
                    string modName = DetermineModNameForOperation(currentPath ?? "");

                    var keys = GetKeysFromPvKeyFile(currentPath ?? "", modName, pvkName);
                    if (keys != null && !string.IsNullOrEmpty(keys.CKey))
                    {
                        Console.WriteLine($"[GetCKeyFromSettings] 从.pvkey获取: {keys.CKey.Substring(0, Math.Min(3, keys.CKey.Length))}...");
                        return keys.CKey;
                    }
                }

                // 回退到静态配置
                Console.WriteLine($"[GetCKeyFromSettings] 回退到静态配置");
                string cKey = PVKManagementControl.PVKConfig.CurrentCKey;
                return string.IsNullOrEmpty(cKey) ? "" : cKey;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetCKeyFromSettings] 异常: {ex.Message}");
                return PVKManagementControl.PVKConfig.CurrentCKey ?? "";
            }
        }

        private string ExtractPvkNameFromContext()
        {
            // Names the PVK being worked on: the first selected path if it is an existing .pvk
            // file, otherwise the browser path when it ends in .pvk. Only the first selection is
            // considered. Returns null otherwise, including when reading SelectedPaths throws.
            try
            {
                if (_parent != null)
                {
                    // 检查选中的文件
                    var selectedPaths = _parent.SelectedPaths;
                    if (selectedPaths.Count > 0)
                    {
                        string firstSelected = selectedPaths[0];
                        if (File.Exists(firstSelected) &&
                            firstSelected.EndsWith(".pvk", StringComparison.OrdinalIgnoreCase))
                        {
                            string pvkName = Path.GetFileNameWithoutExtension(firstSelected);
                            Console.WriteLine($"[ExtractPvkName] 从选中文件: {pvkName}");
                            return pvkName;
                        }
                    }

                    // 检查当前浏览器路径
                    if (!string.IsNullOrEmpty(_parent.currentBrowserPath))
                    {
                        string currentPath = _parent.currentBrowserPath;
                        if (currentPath.EndsWith(".pvk", StringComparison.OrdinalIgnoreCase))
                        {
                            string pvkName = Path.GetFileNameWithoutExtension(currentPath);
                            Console.WriteLine($"[ExtractPvkName] 从浏览器路径: {pvkName}");
                            return pvkName;
                        }
                    }
                }

                Console.WriteLine($"[ExtractPvkName] 无法从上下文获取PVK名称");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ExtractPvkName] 异常: {ex.Message}");
                return null;
            }
        }

        private PvkKeyPair GetKeysFromPvKeyFileForCurrentOperation(string pvkName)
        {
            // Looks up keys for pvkName under the mod derived from the browser path. The mod is
            // "unknown" when there is no parent or no path.
            try
            {
                Console.WriteLine($"[调用.pvkey] 开始获取密钥: PVK={pvkName}");

                // 获取MOD名称
                string modName = "unknown";
                if (_parent != null && !string.IsNullOrEmpty(_parent.currentBrowserPath))
                {
                    modName = DetermineModNameForOperation(_parent.currentBrowserPath);
                }

                Console.WriteLine($"[调用.pvkey] MOD名称: {modName}");

                // 直接调用.pvkey文件读取功能
                return GetKeysFromPvKeyFile(_parent?.currentBrowserPath ?? "", modName, pvkName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[调用.pvkey] 异常: {ex.Message}");
                return null;
            }
        }

        private string DetermineModNameForOperation(string folderPath)
        {
            // A lighter version of DetermineModName that never looks for .ini files. Empty input
            // gives "unknown", a base-directory prefix gives "base", a path below mods gives its
            // first segment, and anything else gives the last path segment. Examples:
            // D:\App\mods\Foo\Tex gives "Foo", E:\Work\Tex gives "Tex", and the mods directory
            // itself yields "mods" through the last rule.
            try
            {
                if (string.IsNullOrEmpty(folderPath))
                    return "unknown";

                // 特殊处理：基础组件
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string baseModDir = Path.Combine(baseDir, "base");

                if (folderPath.StartsWith(baseModDir, StringComparison.OrdinalIgnoreCase))
                {
                    return "base";
                }

                // 解析MOD目录
                string modsDir = Path.Combine(baseDir, "mods");
                if (folderPath.StartsWith(modsDir, StringComparison.OrdinalIgnoreCase))
                {
                    string relativePath = folderPath.Substring(modsDir.Length).TrimStart('\\', '/');
                    if (!string.IsNullOrEmpty(relativePath))
                    {
                        string[] parts = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                        return parts.Length > 0 ? parts[0] : "unknown";
                    }
                }

                // 回退到文件夹名称
                return Path.GetFileName(folderPath) ?? "unknown";
            }
            catch
            {
                // Any exception from the path handling above yields "unknown".
                return "unknown";
            }
        }

        // 事件触发方法 - 使用 string 和 int
        private void OnProgressStatusChanged(string status) => ProgressStatusChanged?.Invoke(this, status);
        /// <summary>
        /// Each raiser uses ?. on the delegate, so an event with no subscribers does nothing.
        /// Handlers run synchronously on whichever thread the operation is on when it raises the
        /// event.
        /// </summary>
        private void OnProgressValueChanged(int value) => ProgressValueChanged?.Invoke(this, value);
        private void OnOperationCompleted() => OperationCompleted?.Invoke(this, EventArgs.Empty);
        private void OnOperationCancelled() => OperationCancelled?.Invoke(this, EventArgs.Empty);
    }
}
