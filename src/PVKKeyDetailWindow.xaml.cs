/*
 * Manages a WPF panel for per-mod PVK key pairs. Mods are listed on the left, and the selected
 * mod's PVK rows, each with a CKey and LKey text box, are on the right. Shared state is modNames,
 * keyData (mod to PVK name to key pair), modPvkNames (names found on disk), selectedMod and
 * selectedPvks. Mod lists arrive through ReceiveModList or SyncModListFromManager, folders are
 * scanned for known PVK names, and keys are loaded per user from pkey files through
 * PKeyFileHandler. Edits are written into keyData when a text box loses focus and are saved back
 * with ownership checks. After any state change UpdateDisplay must run, because it repairs keyData
 * and rebuilds both grids.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xaml;

namespace ModManagerGUI
{
    public partial class PVKKeyDetailWindow : UserControl
    {
        /// <summary>
        /// Exposes the selected mod name; the three properties below return the live collections
        /// themselves, so a caller that changes them changes what the next UpdateDisplay draws.
        /// </summary>
        public string SelectedMod
        {
            get { return selectedMod; }
        }

        public Dictionary<string, Dictionary<string, PvkKeyPair>> KeyData
        {
            get { return keyData; }
        }

        public List<string> ModNames
        {
            get { return modNames; }
        }

        public List<string> SelectedPvks
        {
            get { return selectedPvks; }
        }

        /// <summary>
        /// Appends sn01 to sn255 after the names from the field initializer, which have already run
        /// by the time the constructor calls this. The D2 format pads to at least two digits: 7
        /// becomes "sn07", while 123 stays "sn123".
        /// </summary>
        private void InitializeEncryptedPvkNames()
        {
            for (int i = 1; i <= 255; i++)
            {
                encryptedPvkNames.Add(string.Format("sn{0:D2}", i));
            }
        }

        /// <summary>
        /// Holds, per mod, the PVK names found as subfolders plus Meteor, kept sorted. Key
        /// generation and rename duplicate checks use this list. Its names can differ from
        /// keyData's keys once rows are deleted or loaded from a file.
        /// </summary>
        private Dictionary<string, List<string>> modPvkNames = new Dictionary<string, List<string>>();
        private List<string> modNames = new List<string>();
        /// <summary>
        /// Holds the per-mod key table and is the only source for the right panel rows and for
        /// saving. ValidateAndFixData guarantees every listed mod has an entry and a pair for each
        /// name in modPvkNames.
        /// </summary>
        private Dictionary<string, Dictionary<string, PvkKeyPair>> keyData = new Dictionary<string, Dictionary<string, PvkKeyPair>>();
        /// <summary>
        /// Holds the multi-selection of PVK names in the right panel. Its first entry acts as the
        /// anchor for Shift-click ranges.
        /// </summary>
        private List<string> selectedPvks = new List<string>();
        private string selectedMod = string.Empty;
        /// <summary>
        /// Used only by the rename and delete paths, where it decides the highlight and
        /// delete-button visibility restored by CancelPvkEdit.
        /// </summary>
        private string selectedPvk = string.Empty;

        // 固定加密PVK列表
        private List<string> encryptedPvkNames = new List<string>
        {
            "cmodel", "Common", "image", "Level", "mc", "mmv", "music", "Patch",
            "pmodel", "PScriptLib", "SFX", "texture", "ctexture", "ETexture", "ptexture",
            "TexturePatch", "UITexture", "waves"
        };

        /// <summary>
        /// The order matters here. InitializeComponent must create rightDetailGrid and
        /// leftModListGrid before UpdateDisplay touches them, and the whitelist must be complete
        /// before anything scans folders.
        /// </summary>
        public PVKKeyDetailWindow()
        {
            InitializeComponent();
            InitializeEncryptedPvkNames();

            // InitializeData empties all state, so the first UpdateDisplay shows the empty-state
            // placeholder until a mod list arrives.
            InitializeData();
            UpdateDisplay();

            // 订阅 Loaded 事件
            this.Loaded += UserControl_Loaded;
            // Key handling is attached to the host window on load and detached on unload, so a
            // detached control stops receiving F2, Delete and Ctrl+A from that window.
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Reads the Id of the account from the PVKKeyControl singleton. It returns null when there
        /// is no instance, no current account, or an exception; the result is passed straight to
        /// LoadPKeyFile.
        /// </summary>
        private string GetCurrentAccountId()
        {
            try
            {
                var control = PVKKeyControl.Instance;
                if (control != null)
                {
                    var accountInfo = control.GetCurrentAccount();
                    if (accountInfo != null)
                    {
                        return accountInfo.Id;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, and inserts Meteor into it
        /// (re-sorted) when missing. SavePvkName therefore edits modPvkNames by writing into the
        /// returned list. An unknown mod gets a fresh one-item list that is not stored.
        /// </summary>
        private List<string> GetPvkNamesForMod(string modName)
        {
            if (modPvkNames.ContainsKey(modName))
            {
                var pvks = modPvkNames[modName];
                if (!pvks.Contains("Meteor"))
                {
                    pvks.Add("Meteor");
                    pvks.Sort();
                }
                return pvks;
            }
            else
            {
                return new List<string> { "Meteor" };
            }
        }

        /// <summary>
        /// Only recolours the existing name cells; the grid is not rebuilt, so the key text boxes
        /// keep their focus and content.
        /// </summary>
        public void ClearSelectedPvks()
        {
            selectedPvks.Clear();
            UpdateRightPanelSelection();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the control is not hosted in a Window; in that
            // case no keyboard shortcuts are attached.
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.PreviewKeyDown += Window_PreviewKeyDown;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.PreviewKeyDown -= Window_PreviewKeyDown;
            }
        }

        /// <summary>
        /// 用户控件加载完成事件 - 自动加载base目录的pkey文件
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Background priority defers the check until layout and the first render are done. The
            // base keys load only when base/Meteor.pvkey exists under the application directory,
            // and they merge into keyData["base"] even if base is not yet listed.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var baseSearchPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "base", "Meteor.pvkey");

                if (File.Exists(baseSearchPath))
                {
                    LoadModFromPKeyFile("base");
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Saves the selected mod's keys under a creator name. Without permission, and after the
        /// user confirms, every PVK of the mod gets fresh random keys and the current user becomes
        /// the creator, so someone else's file is saved with new keys. With permission, an explicit
        /// creatorUsername is kept; otherwise the current user is used. A successful save reloads
        /// keys for all mods and redraws.
        /// </summary>
        public bool SaveCurrentModToPKeyFile(string creatorUsername = null)
        {
            if (string.IsNullOrEmpty(selectedMod))
            {
                MessageBox.Show("请先选择一个MOD", "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!keyData.ContainsKey(selectedMod))
            {
                MessageBox.Show("当前MOD没有数据", "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Comes from the user context or the parent control, and falls back to "Unknown" when
            // neither yields a name.
            string actualCreator = GetCurrentUsernameFromParent();

            bool hasPermission = CheckModPermission(selectedMod, actualCreator);

            if (!hasPermission)
            {
                var result = MessageBox.Show(
                    "无权限编辑此MOD的pkey\n\n是否要生成新的密钥覆盖并保存？",
                    "保存确认",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return false;
                }

                // Also redraws and shows its own success box before the save below runs.
                GenerateKeysForAllPvks();
                creatorUsername = actualCreator;
            }
            else if (string.IsNullOrEmpty(creatorUsername))
            {
                creatorUsername = actualCreator;
            }

            // Saves keyData for the mod as it stands in memory, including any edits not yet
            // reflected on screen.
            bool success = PKeyFileHandler.SavePKeyFile(selectedMod, keyData[selectedMod], creatorUsername, null);

            if (success)
            {
                MessageBox.Show($"MOD '{selectedMod}' 的PVK密钥已保存成功",
                              "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);

                // The admin flag is a case-insensitive comparison against the one hard-coded name
                // that the rest of the class also treats as the administrator.
                bool isAdmin = actualCreator.Equals("示例管理员", StringComparison.OrdinalIgnoreCase);
                // Blanks every mod's keys and then reloads only mods the user owns (or all mods
                // for the admin). Unsaved edits in other mods are replaced by file contents or
                // left empty.
                LoadUserPvksForCurrentUser(actualCreator, isAdmin);

                UpdateDisplay();
            }
            return success;
        }

        /// <summary>
        /// Takes the user name from the shared user context first. Failing that, it walks up the
        /// visual tree to the first PVKKeyControl ancestor and reads its private currentAccount
        /// field by reflection. The walk stops at that first ancestor even when it has no account,
        /// and any exception is swallowed, leaving the "Unknown" result.
        /// </summary>
        private string GetCurrentUsernameFromParent()
        {
            try
            {
                string username = PKeyFileHandler.CurrentUserContext.Username;
                if (!string.IsNullOrEmpty(username))
                {
                    return username;
                }

                DependencyObject parent = VisualTreeHelper.GetParent(this);
                while (parent != null)
                {
                    if (parent is PVKKeyControl control)
                    {
                        // If the private field is not found, GetField returns null; the
                        // null-conditional then yields null and the method falls through to
                        // "Unknown".
                        var field = typeof(PVKKeyControl).GetField("currentAccount", BindingFlags.NonPublic | BindingFlags.Instance);
                        var currentAccount = field?.GetValue(control) as PVKKeyControl.AccountInfo;
                        if (currentAccount != null)
                        {
                            return currentAccount.Username;
                        }
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
            catch (Exception)
            {
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns false for an empty name, a missing pkey file, or a file that yields no keys.
        /// Otherwise it merges the loaded pairs over keyData[modName]: it replaces matching names,
        /// adds new ones and keeps the rest. The display is rebuilt only when this mod is the
        /// selected one.
        /// </summary>
        public bool LoadModFromPKeyFile(string modName, string username = null, bool isAdmin = false)
        {
            if (string.IsNullOrEmpty(modName))
            {
                return false;
            }

            bool fileExists = PKeyFileHandler.PKeyFileExists(modName);

            if (!fileExists)
            {
                return false;
            }

            var loadedKeys = PKeyFileHandler.LoadPKeyFile(modName, username, GetCurrentAccountId(), isAdmin);

            if (loadedKeys.Count == 0)
            {
                return false;
            }

            if (!keyData.ContainsKey(modName))
            {
                keyData[modName] = new Dictionary<string, PvkKeyPair>();
            }

            foreach (var kvp in loadedKeys)
            {
                keyData[modName][kvp.Key] = kvp.Value;
            }

            if (selectedMod == modName)
            {
                UpdateDisplay();
                // Loaded priority runs after the rebuilt rows are laid out, so the scroll offset
                // applies to the new content.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    ScrollToPvk("cmodel");
                }));
            }

            return true;
        }

        /// <summary>
        /// Saves the selected mod silently. The admin can always save; any other user can save only
        /// when the file's creator is empty, "Unknown", "LegacyFile" or the user themself. Unlike
        /// SaveCurrentModToPKeyFile, this method never prompts or regenerates keys, and all
        /// exceptions are swallowed.
        /// </summary>
        public void AutoSaveCurrentMod()
        {
            try
            {
                string username = GetCurrentUsernameFromParent();

                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(selectedMod) || !keyData.ContainsKey(selectedMod))
                {
                    return;
                }

                if (!username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase))
                {
                    string fileCreator = PKeyFileHandler.GetFileCreator(selectedMod);
                    if (!string.IsNullOrEmpty(fileCreator) &&
                        fileCreator != "Unknown" &&
                        fileCreator != "LegacyFile" &&
                        fileCreator != username)
                    {
                        return;
                    }
                }

                PKeyFileHandler.SavePKeyFile(selectedMod, keyData[selectedMod], username, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Saves every listed mod that has key data, passing no creator and making no permission
        /// check. The whole loop sits inside one try, so the first exception stops the remaining
        /// saves.
        /// </summary>
        public void AutoSaveAllMods()
        {
            try
            {
                int savedCount = 0;

                foreach (var modName in modNames)
                {
                    if (keyData.ContainsKey(modName))
                    {
                        bool success = PKeyFileHandler.SavePKeyFile(modName, keyData[modName], null, null);
                        if (success)
                        {
                            savedCount++;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the list of saved mods, putting "base" first when base/Meteor.pvkey exists. It
        /// registers any mod not yet listed and then loads each mod's keys. When the 50-mod cap
        /// stops AddModFromSavedData, LoadModFromPKeyFile still fills keyData for that mod, but the
        /// mod stays out of modNames.
        /// </summary>
        private void TryLoadSavedMods()
        {
            try
            {
                var savedMods = PKeyFileHandler.GetSavedMods();

                var basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "base", "Meteor.pvkey");
                if (File.Exists(basePath))
                {
                    if (!savedMods.Contains("base"))
                    {
                        savedMods.Insert(0, "base");
                    }
                }

                foreach (var modName in savedMods)
                {
                    if (!modNames.Contains(modName))
                    {
                        AddModFromSavedData(modName);
                    }

                    LoadModFromPKeyFile(modName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// F2 renames only when exactly one row is selected, that row is visible and its name is
        /// not fixed. Delete and Ctrl+A are ignored when the key comes from a TextBox, so they keep
        /// their text-editing meaning inside key cells. Ctrl+A selects every key of the selected
        /// mod.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                if (!string.IsNullOrEmpty(selectedMod) && selectedPvks.Count == 1)
                {
                    var border = FindSelectedPvkBorder(selectedPvks[0]);
                    if (border != null && !IsFixedPvk(selectedPvks[0]))
                    {
                        EnterPvkEditMode(border, selectedPvks[0]);
                        e.Handled = true;
                    }
                }
            }
            else if (e.Key == Key.Delete && !(e.OriginalSource is TextBox))
            {
                if (!string.IsNullOrEmpty(selectedMod) && selectedPvks.Count > 0)
                {
                    DeleteSelectedPvks();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !(e.OriginalSource is TextBox))
            {
                if (!string.IsNullOrEmpty(selectedMod) && keyData.ContainsKey(selectedMod))
                {
                    selectedPvks.Clear();
                    selectedPvks.AddRange(keyData[selectedMod].Keys);
                    UpdateRightPanelSelection();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Name cells are the column-0 Borders whose Tag holds the PVK name. The method returns the
        /// first match, or null when the row is not drawn.
        /// </summary>
        private Border FindSelectedPvkBorder(string pvkName)
        {
            foreach (var child in rightDetailGrid.Children)
            {
                if (child is Border border && Grid.GetColumn(border) == 0)
                {
                    var tag = border.Tag as string;
                    if (tag != null && tag == pvkName)
                    {
                        return border;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resets the mod list, keys and selection but leaves modPvkNames intact. It ensures Meteor
        /// is whitelisted, so Meteor folders are picked up by scans and count as fixed.
        /// </summary>
        private void InitializeData()
        {
            try
            {
                modNames.Clear();
                keyData.Clear();
                selectedPvks.Clear();
                selectedMod = string.Empty;

                if (!encryptedPvkNames.Contains("Meteor"))
                {
                    encryptedPvkNames.Add("Meteor");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Enforces the 50-mod cap with a warning. Unlike AddMod, it adds the name without
        /// de-duplication and without redrawing. Each scanned PVK plus Meteor gets an empty pair,
        /// and the mod becomes selected only when nothing is selected yet.
        /// </summary>
        private void AddModFromSavedData(string modName)
        {
            if (modNames.Count >= 50)
            {
                MessageBox.Show("最多只能添加50个Mod", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            modNames.Add(modName);

            string modPath = GetModPath(modName);
            List<string> pvkNames = ScanModFolderForSubdirectories(modPath);

            if (!pvkNames.Contains("Meteor"))
            {
                pvkNames.Add("Meteor");
                pvkNames.Sort();
            }

            modPvkNames[modName] = pvkNames;
            keyData[modName] = new Dictionary<string, PvkKeyPair>();

            foreach (var pvkName in pvkNames)
            {
                keyData[modName][pvkName] = new PvkKeyPair();
            }

            if (string.IsNullOrEmpty(selectedMod))
            {
                selectedMod = modName;
            }
        }

        /// <summary>
        /// Branches on the selection size. With none selected it asks and then fills every PVK.
        /// With one it generates immediately. With several it asks once and then generates for each
        /// selected name.
        /// </summary>
        private void BtnCreateKey_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(selectedMod))
            {
                MessageBox.Show("请先选择一个Mod", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (selectedPvks.Count == 0)
            {
                var result = MessageBox.Show("当前没有选中的PVK，是否要为所有PVK生成随机key？", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    GenerateKeysForAllPvks();
                }
            }
            else if (selectedPvks.Count == 1)
            {
                GenerateKeyForPvk(selectedPvks[0]);
            }
            else
            {
                var result = MessageBox.Show($"是否为选中的 {selectedPvks.Count} 个PVK生成随机key？", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    foreach (var pvkName in selectedPvks)
                    {
                        GenerateKeyForPvk(pvkName);
                    }
                }
            }
        }

        /// <summary>
        /// Silently ignores a mod or PVK missing from keyData. LKey is redrawn until it differs
        /// from CKey; with 62^16 possible keys a repeat is practically never needed. The new values
        /// are pushed into the visible text boxes instead of rebuilding the grid.
        /// </summary>
        private void GenerateKeyForPvk(string pvkName)
        {
            if (!keyData.ContainsKey(selectedMod) || !keyData[selectedMod].ContainsKey(pvkName))
            {
                return;
            }

            string randomCKey = GenerateRandomKey(16);
            string randomLKey = GenerateRandomKey(16);

            while (randomCKey == randomLKey)
            {
                randomLKey = GenerateRandomKey(16);
            }

            keyData[selectedMod][pvkName].CKey = randomCKey;
            keyData[selectedMod][pvkName].LKey = randomLKey;

            UpdateSelectedPvkKeyDisplay(pvkName, randomCKey, randomLKey);
        }

        /// <summary>
        /// Locates the row through its name cell and then takes the column 1 and column 2 Borders
        /// in that row. It sets their Text and raises TextBox's non-public OnTextChanged by
        /// reflection with a synthetic event. keyData is not written here; the caller has already
        /// stored the values. Only the first matching row is updated.
        /// </summary>
        private void UpdateSelectedPvkKeyDisplay(string pvkName, string ckeyValue, string lkeyValue)
        {
            foreach (var child in rightDetailGrid.Children)
            {
                if (child is Border border)
                {
                    int row = Grid.GetRow(border);

                    if (Grid.GetColumn(border) == 0)
                    {
                        var tag = border.Tag as string;
                        if (tag != null && tag == pvkName)
                        {
                            var rowBorders = rightDetailGrid.Children.OfType<Border>()
                                .Where(b => Grid.GetRow(b) == row)
                                .ToList();

                            var ckeyBorder = rowBorders.FirstOrDefault(b => Grid.GetColumn(b) == 1);
                            if (ckeyBorder != null)
                            {
                                if (ckeyBorder.Child is TextBox ckeyTextBox)
                                {
                                    ckeyTextBox.Text = ckeyValue;
                                    // If the reflective lookup finds nothing, method is null and
                                    // the null-conditional Invoke skips the call, leaving only the
                                    // Text assignment.
                                    var method = typeof(TextBox).GetMethod("OnTextChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                                    method?.Invoke(ckeyTextBox, new object[] { new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None) });
                                }
                            }

                            var lkeyBorder = rowBorders.FirstOrDefault(b => Grid.GetColumn(b) == 2);
                            if (lkeyBorder != null)
                            {
                                if (lkeyBorder.Child is TextBox lkeyTextBox)
                                {
                                    lkeyTextBox.Text = lkeyValue;
                                    var method = typeof(TextBox).GetMethod("OnTextChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                                    method?.Invoke(lkeyTextBox, new object[] { new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None) });
                                }
                            }
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same single value into both the CKey and LKey boxes of the row. The
        /// reflective lookup starts from the box's runtime type rather than TextBox.
        /// </summary>
        private void UpdateSelectedPvkKeyDisplay(string pvkName, string keyValue)
        {
            foreach (var child in rightDetailGrid.Children)
            {
                if (child is Border border)
                {
                    int row = Grid.GetRow(border);

                    if (Grid.GetColumn(border) == 0)
                    {
                        var tag = border.Tag as string;
                        if (tag != null && tag == pvkName)
                        {
                            var rowBorders = rightDetailGrid.Children.OfType<Border>()
                                .Where(b => Grid.GetRow(b) == row)
                                .ToList();

                            var ckeyBorder = rowBorders.FirstOrDefault(b => Grid.GetColumn(b) == 1);
                            if (ckeyBorder != null)
                            {
                                if (ckeyBorder.Child is TextBox ckeyTextBox)
                                {
                                    ckeyTextBox.Text = keyValue;
                                    var method = ckeyTextBox.GetType().GetMethod("OnTextChanged",
                                        BindingFlags.NonPublic | BindingFlags.Instance);
                                    method?.Invoke(ckeyTextBox, new object[] { new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None) });
                                }
                            }

                            var lkeyBorder = rowBorders.FirstOrDefault(b => Grid.GetColumn(b) == 2);
                            if (lkeyBorder != null)
                            {
                                if (lkeyBorder.Child is TextBox lkeyTextBox)
                                {
                                    lkeyTextBox.Text = keyValue;
                                    var method = lkeyTextBox.GetType().GetMethod("OnTextChanged",
                                        BindingFlags.NonPublic | BindingFlags.Instance);
                                    method?.Invoke(lkeyTextBox, new object[] { new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None) });
                                }
                            }
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Iterates the mod's scanned name list when one exists, otherwise keyData's keys. Only
        /// names that also have a pair in keyData get keys, so pairs known only to keyData are
        /// skipped whenever modPvkNames has an entry for the mod. The method then redraws and
        /// reports success.
        /// </summary>
        private void GenerateKeysForAllPvks()
        {
            if (!keyData.ContainsKey(selectedMod))
            {
                return;
            }

            List<string> pvkList = modPvkNames.ContainsKey(selectedMod)
                ? modPvkNames[selectedMod]
                : keyData[selectedMod].Keys.ToList();

            foreach (var pvkName in pvkList)
            {
                if (keyData[selectedMod].ContainsKey(pvkName))
                {
                    string randomCKey = GenerateRandomKey(16);
                    string randomLKey = GenerateRandomKey(16);

                    while (randomCKey == randomLKey)
                    {
                        randomLKey = GenerateRandomKey(16);
                    }

                    keyData[selectedMod][pvkName].CKey = randomCKey;
                    keyData[selectedMod][pvkName].LKey = randomLKey;
                }
            }

            UpdateDisplay();
            MessageBox.Show("已为所有PVK生成随机key", "成功",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Draws one cryptographic random byte at a time and maps it onto a 62-character alphabet.
        /// Bytes at or above the limit are rejected so that each character is equally likely.
        /// </summary>
        private string GenerateRandomKey(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var result = new StringBuilder(length);
            var buffer = new byte[1];
            // 256 % 62 is 8, so limit is 248 = 4 × 62. Bytes 0–247 map evenly, each character four
            // times, and 248–255 are redrawn. A 16-character key needs about 16.5 draws on
            // average.
            int limit = 256 - (256 % chars.Length);

            using (var random = RandomNumberGenerator.Create())
            {
                while (result.Length < length)
                {
                    random.GetBytes(buffer);
                    if (buffer[0] >= limit)
                    {
                        continue;
                    }
                    result.Append(chars[buffer[0] % chars.Length]);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns a new 17-name list on each call, so callers may change it freely. It does not
        /// include "texture", sn names or Meteor.
        /// </summary>
        private List<string> GetFixedPvkList()
        {
            return new List<string>
            {
                "cmodel", "Common", "image", "Level", "mc", "mmv", "music",
                "Patch", "pmodel", "PScriptLib", "SFX", "ctexture", "ETexture",
                "ptexture", "TexturePatch", "UITexture", "waves"
            };
        }

        /// <summary>
        /// Enforces the 50-mod cap, then de-duplicates the name with a numeric suffix: adding
        /// "base" when "base" and "base1" exist yields "base2". Meteor is not added here;
        /// ValidateAndFixData inside UpdateDisplay adds it. The new mod becomes selected, and
        /// autoSave runs the full save with its prompts.
        /// </summary>
        private void AddMod(string modName, bool autoSave = false)
        {
            if (modNames.Count >= 50)
            {
                MessageBox.Show("最多只能添加50个Mod", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string newModName = modName;
            int counter = 1;
            while (modNames.Contains(newModName))
            {
                newModName = $"{modName}{counter}";
                counter++;
            }

            modNames.Add(newModName);

            string modPath = GetModPath(newModName);
            List<string> pvkNames = ScanModFolderForSubdirectories(modPath);

            modPvkNames[newModName] = pvkNames;
            keyData[newModName] = new Dictionary<string, PvkKeyPair>();

            foreach (var pvkName in pvkNames)
            {
                keyData[newModName][pvkName] = new PvkKeyPair();
            }

            selectedMod = newModName;
            selectedPvks.Clear();

            UpdateDisplay();
            ResetPvkScrollPosition();

            if (autoSave)
            {
                SaveCurrentModToPKeyFile();
            }
        }

        /// <summary>
        /// ValidateAndFixData runs first so every listed mod has pairs before either panel is
        /// built. Both scrolls are deferred. Render priority is higher than Loaded, so the jump to
        /// the top runs first and the cmodel scroll runs last, leaving cmodel's row in view when it
        /// exists.
        /// </summary>
        public void UpdateDisplay()
        {
            ValidateAndFixData();
            UpdateLeftPanel();
            UpdateRightPanel();

            // 滚动到顶部（保证始终显示第一个PVK）
            ResetPvkScrollToTop();

            this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                ScrollToPvk("cmodel");
            }));
        }

        /// <summary>
        /// For each listed mod, scans its folder when no name list is stored (an empty list if none
        /// are found), adds Meteor, and creates empty pairs for listed names missing from keyData.
        /// Existing pairs and extra keys are kept. As a result, a PVK removed from keyData but
        /// still in modPvkNames comes back as an empty row on the next redraw.
        /// </summary>
        private void ValidateAndFixData()
        {
            foreach (var modName in modNames)
            {
                if (!modPvkNames.ContainsKey(modName))
                {
                    string modPath = GetModPath(modName);
                    var foundPvkNames = ScanModFolderForSubdirectories(modPath);
                    if (foundPvkNames.Count > 0)
                    {
                        modPvkNames[modName] = foundPvkNames;
                    }
                    else
                    {
                        modPvkNames[modName] = new List<string>();
                    }
                }

                var pvkNames = modPvkNames[modName];
                if (!pvkNames.Contains("Meteor"))
                {
                    pvkNames.Add("Meteor");
                    pvkNames.Sort();
                    modPvkNames[modName] = pvkNames;
                }

                if (!keyData.ContainsKey(modName))
                {
                    keyData[modName] = new Dictionary<string, PvkKeyPair>();
                    foreach (var pvkName in pvkNames)
                    {
                        keyData[modName][pvkName] = new PvkKeyPair();
                    }
                }
                else
                {
                    var existingPvks = keyData[modName].Keys.ToList();
                    foreach (var pvkName in pvkNames)
                    {
                        if (!existingPvks.Contains(pvkName))
                        {
                            keyData[modName][pvkName] = new PvkKeyPair();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the name's position in keyData's key enumeration order and scrolls the nearest
        /// ancestor ScrollViewer to position × 40 px. For example, index 3 gives offset 120. The
        /// method does nothing without a selected mod or when the name is absent.
        /// </summary>
        private void ScrollToPvk(string pvkName)
        {
            if (string.IsNullOrEmpty(pvkName) || string.IsNullOrEmpty(selectedMod))
                return;

            int index = -1;
            var pvkList = keyData.ContainsKey(selectedMod) ? keyData[selectedMod].Keys.ToList() : new List<string>();
            for (int i = 0; i < pvkList.Count; i++)
            {
                if (pvkList[i] == pvkName)
                {
                    index = i;
                    break;
                }
            }

            if (index >= 0)
            {
                double rowHeight = 40;
                double targetOffset = index * rowHeight;

                var scrollViewer = FindParentScrollViewer(rightDetailGrid);
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToVerticalOffset(targetOffset);
                }
            }
        }

        /// <summary>
        /// Searches downward from the grid's parent for the first ScrollViewer, whereas ScrollToPvk
        /// searches upward from the grid. The two may reach different viewers depending on the XAML
        /// layout.
        /// </summary>
        private void ResetPvkScrollToTop()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                var scrollViewer = FindVisualChild<ScrollViewer>(rightDetailGrid.Parent);
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToTop();
                }
            }));
        }

        /// <summary>
        /// Performs a depth-first, pre-order search and returns the first descendant of type T, or
        /// null for a null parent or no match.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                    return (T)child;

                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the mod list from scratch with one 40 px row per mod; only the last row gets a
        /// bottom border. Ownership is checked per mod, which queries PKeyFileHandler for each one
        /// on every redraw.
        /// </summary>
        private void UpdateLeftPanel()
        {
            leftModListGrid.Children.Clear();
            leftModListGrid.RowDefinitions.Clear();

            string currentUsername = GetCurrentUsernameFromParent();

            for (int i = 0; i < modNames.Count; i++)
            {
                var rowDef = new RowDefinition { Height = new GridLength(40) };
                leftModListGrid.RowDefinitions.Add(rowDef);

                bool isOwned = IsOwnedByCurrentUser(modNames[i], currentUsername);
                var modButton = CreateModButton(modNames[i], i == modNames.Count - 1, isOwned);
                Grid.SetRow(modButton, i);
                leftModListGrid.Children.Add(modButton);
            }
        }

        /// <summary>
        /// Checks in order: an empty user is denied, the admin name (case-insensitive) is allowed,
        /// a mod with no file is allowed, and a creator that is empty, "Unknown" or "LegacyFile" is
        /// allowed. Otherwise the creator must equal the user exactly; this comparison is ordinal
        /// and case-sensitive, so "UserA" and "usera" do not match.
        /// </summary>
        private bool CheckModPermission(string modName, string currentUsername)
        {
            if (string.IsNullOrEmpty(currentUsername))
            {
                return false;
            }

            if (currentUsername.Equals("示例管理员", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!PKeyFileHandler.PKeyFileExists(modName))
            {
                return true;
            }

            string fileCreator = PKeyFileHandler.GetFileCreator(modName);

            if (string.IsNullOrEmpty(fileCreator) || fileCreator == "Unknown" || fileCreator == "LegacyFile")
            {
                return true;
            }

            return fileCreator == currentUsername;
        }

        /// <summary>
        /// Applies the same rules as CheckModPermission without the admin shortcut. This decides
        /// the red italic style, so the admin still sees other users' mods marked as not owned.
        /// </summary>
        private bool IsOwnedByCurrentUser(string modName, string currentUsername)
        {
            if (string.IsNullOrEmpty(currentUsername))
            {
                return false;
            }

            if (!PKeyFileHandler.PKeyFileExists(modName))
            {
                return true;
            }

            string fileCreator = PKeyFileHandler.GetFileCreator(modName);

            if (string.IsNullOrEmpty(fileCreator) || fileCreator == "Unknown" || fileCreator == "LegacyFile")
            {
                return true;
            }

            return fileCreator == currentUsername;
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ScrollViewer ancestor, or null when the
        /// grid is not inside one.
        /// </summary>
        private static ScrollViewer FindParentScrollViewer(DependencyObject child)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is ScrollViewer)
                    return (ScrollViewer)parent;

                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Draws a mod entry. The selected entry gets the accent background and white text. An
        /// unselected mod owned by someone else gets red italic text and a tooltip. The Tag carries
        /// the mod name read by the click handler.
        /// </summary>
        private Border CreateModButton(string modName, bool showBottomBorder, bool isOwned = true)
        {
            bool isSelected = modName == selectedMod;

            var border = new Border
            {
                Background = isSelected ? (Brush)FindResource("AccentBrush") : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, showBottomBorder ? 1 : 0),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                Tag = modName,
                Cursor = Cursors.Hand
            };

            var textBlock = new TextBlock
            {
                Text = modName,
                Style = (Style)FindResource("CaptionText"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2),
                Tag = modName
            };

            if (isSelected)
            {
                textBlock.Foreground = Brushes.White;
            }
            else if (!isOwned)
            {
                textBlock.Foreground = Brushes.Red;
                textBlock.FontStyle = FontStyles.Italic;
                textBlock.ToolTip = "此MOD属于其他用户，点击生成随机密钥可保存为新文件";
            }

            border.Child = textBlock;

            // A single left click selects the mod, drops the PVK selection, rebuilds both panels
            // and jumps to the top before the deferred cmodel scroll. Other buttons and double
            // clicks are left unhandled.
            border.MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
                {
                    var tag = border.Tag as string;
                    if (tag != null)
                    {
                        selectedMod = tag;
                        selectedPvks.Clear();
                        UpdateDisplay();
                        ResetPvkScrollPosition();
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                        {
                            ScrollToPvk("cmodel");
                        }));
                    }
                    e.Handled = true;
                }
            };

            return border;
        }

        /// <summary>
        /// Jumps to the top immediately, searching the grid's descendants, not its ancestors, for a
        /// ScrollViewer.
        /// </summary>
        private void ResetPvkScrollPosition()
        {
            var scrollViewer = FindScrollViewer(rightDetailGrid);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToTop();
            }
        }

        /// <summary>
        /// Performs a depth-first descendant search like FindVisualChild but has no null guard, so
        /// parent must not be null.
        /// </summary>
        private ScrollViewer FindScrollViewer(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer)
                    return (ScrollViewer)child;

                var result = FindScrollViewer(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Shows the placeholder when no mod is selected or the selected mod has no data. Otherwise
        /// each key of the selected mod, sorted with the default string comparer, becomes a 40 px
        /// row: name cell in column 0, CKey in column 1 and LKey in column 2. Rebuilding discards
        /// all previous cells and their text boxes.
        /// </summary>
        private void UpdateRightPanel()
        {
            if (string.IsNullOrEmpty(selectedMod) || !keyData.ContainsKey(selectedMod))
            {
                ShowEmptyState();
                return;
            }

            rightDetailGrid.Children.Clear();
            rightDetailGrid.RowDefinitions.Clear();

            var pvkList = keyData[selectedMod].Keys.OrderBy(k => k).ToList();

            for (int i = 0; i < pvkList.Count; i++)
            {
                var pvkName = pvkList[i];
                var rowDef = new RowDefinition { Height = new GridLength(40) };
                rightDetailGrid.RowDefinitions.Add(rowDef);

                var pvkCell = CreatePvkNameCell(pvkName, i, i == pvkList.Count - 1);
                rightDetailGrid.Children.Add(pvkCell);

                var ckeyCell = CreateInputCell(selectedMod, pvkName, "CKey", 1, i, i == pvkList.Count - 1);
                rightDetailGrid.Children.Add(ckeyCell);

                var lkeyCell = CreateInputCell(selectedMod, pvkName, "LKey", 2, i, i == pvkList.Count - 1);
                rightDetailGrid.Children.Add(lkeyCell);
            }
        }

        /// <summary>
        /// Clears the grid and leaves a single 40 px row holding a grey hint that spans all three
        /// columns.
        /// </summary>
        private void ShowEmptyState()
        {
            rightDetailGrid.Children.Clear();
            rightDetailGrid.RowDefinitions.Clear();

            var emptyText = new TextBlock
            {
                Text = "请选择一个MOD以查看和编辑PVK密钥数据",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray,
                FontSize = 14,
                Margin = new Thickness(0, 50, 0, 0)
            };

            Grid.SetRow(emptyText, 0);
            Grid.SetColumnSpan(emptyText, 3);
            rightDetailGrid.Children.Add(emptyText);

            rightDetailGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        }

        /// <summary>
        /// Replaces all state, including modPvkNames, with the given mods. Each mod gets its
        /// scanned PVKs plus Meteor with empty-string keys, and the first mod is selected. Nothing
        /// is redrawn here, and the 50-mod cap does not apply. A null list throws inside the try
        /// and leaves the state cleared.
        /// </summary>
        public void ReceiveModList(List<string> modList)
        {
            try
            {
                modNames.Clear();
                keyData.Clear();
                modPvkNames.Clear();
                selectedPvks.Clear();
                selectedMod = string.Empty;

                foreach (var modName in modList)
                {
                    modNames.Add(modName);

                    string modPath = GetModPath(modName);
                    List<string> pvkNames = ScanModFolderForSubdirectories(modPath);

                    if (!pvkNames.Contains("Meteor"))
                    {
                        pvkNames.Add("Meteor");
                        pvkNames.Sort();
                    }

                    modPvkNames[modName] = pvkNames;
                    keyData[modName] = new Dictionary<string, PvkKeyPair>();

                    foreach (var pvkName in pvkNames)
                    {
                        keyData[modName][pvkName] = new PvkKeyPair
                        {
                            CKey = "",
                            LKey = ""
                        };
                    }
                }

                if (modNames.Any())
                {
                    selectedMod = modNames[0];
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps "base" in any letter case to &lt;app directory&gt;/base, and any other name to
        /// &lt;app directory&gt;/mods/&lt;name&gt;.
        /// </summary>
        private string GetModPath(string modName)
        {
            if (modName.Equals("base", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "base");
            }
            else
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mods", modName);
            }
        }

        /// <summary>
        /// Returns the sorted immediate subfolder names that exactly match a whitelist entry. The
        /// match is case-sensitive, so a folder named "Texture" is not matched by "texture". A
        /// missing folder gives an empty list, and an I/O error returns whatever was collected
        /// before it.
        /// </summary>
        private List<string> ScanModFolderForSubdirectories(string modPath)
        {
            var pvkNames = new List<string>();

            try
            {
                if (Directory.Exists(modPath))
                {
                    var subDirs = Directory.GetDirectories(modPath);

                    foreach (var subDir in subDirs)
                    {
                        string dirName = Path.GetFileName(subDir);
                        if (!string.IsNullOrEmpty(dirName) && encryptedPvkNames.Contains(dirName))
                        {
                            pvkNames.Add(dirName);
                        }
                    }

                    pvkNames.Sort();
                }
            }
            catch (Exception)
            {
            }

            return pvkNames;
        }

        /// <summary>
        /// Drops every mod except "base" (any case) together with its keys and name list, then adds
        /// each managed mod not already present with blank pairs. Base therefore keeps its loaded
        /// keys. A selected mod that was dropped remains the selection and shows the empty state,
        /// unless the new list re-adds it blank. No mod cap applies here.
        /// </summary>
        public void SyncModListFromManager(List<string> modList)
        {
            try
            {
                string currentUsername = GetCurrentUsernameFromParent();
                bool isAdmin = !string.IsNullOrEmpty(currentUsername) && currentUsername.Equals("示例管理员", StringComparison.OrdinalIgnoreCase);

                var modsToRemove = modNames.Where(m => !m.Equals("base", StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var modName in modsToRemove)
                {
                    modNames.Remove(modName);
                    if (keyData.ContainsKey(modName))
                    {
                        keyData.Remove(modName);
                    }
                    if (modPvkNames.ContainsKey(modName))
                    {
                        modPvkNames.Remove(modName);
                    }
                }

                foreach (var modName in modList)
                {
                    if (!modNames.Contains(modName))
                    {
                        modNames.Add(modName);

                        string modPath = GetModPath(modName);
                        List<string> pvkNames = ScanModFolderForSubdirectories(modPath);

                        if (!pvkNames.Contains("Meteor"))
                        {
                            pvkNames.Add("Meteor");
                            pvkNames.Sort();
                        }

                        modPvkNames[modName] = pvkNames;
                        keyData[modName] = new Dictionary<string, PvkKeyPair>();

                        foreach (var pvkName in pvkNames)
                        {
                            keyData[modName][pvkName] = new PvkKeyPair();
                        }
                    }
                }

                if (string.IsNullOrEmpty(selectedMod) && modNames.Any())
                {
                    selectedMod = modNames[0];
                }

                UpdateDisplay();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the column-0 name cell. Its Tag holds the name used by FindSelectedPvkBorder and
        /// UpdateRightPanelSelection, and its colours mirror the current selection.
        /// </summary>
        private Border CreatePvkNameCell(string pvkName, int row, bool showBottomBorder)
        {
            bool isSelected = selectedPvks.Contains(pvkName);

            var border = new Border
            {
                Background = isSelected ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("LightBackground"),
                BorderThickness = new Thickness(0, 0, 0, showBottomBorder ? 1 : 0),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                Tag = pvkName,
                Cursor = Cursors.Hand
            };

            var textBlock = new TextBlock
            {
                Text = pvkName,
                Style = (Style)FindResource("CaptionText"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2),
                Tag = pvkName
            };

            if (isSelected)
            {
                textBlock.Foreground = Brushes.White;
            }

            border.Child = textBlock;

            // A double click also raises a first event with ClickCount 1, which selects the row.
            // The second event can then enter edit mode, but only for a non-fixed name that is the
            // sole selection. Ctrl toggles the row, Shift selects a range, and a plain click
            // replaces the selection. The cells are restyled without a rebuild.
            border.MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    if (e.ClickCount == 2)
                    {
                        if (!IsFixedPvk(pvkName) && selectedPvks.Count == 1 && selectedPvks[0] == pvkName)
                        {
                            EnterPvkEditMode(border, pvkName);
                        }
                        e.Handled = true;
                    }
                    else if (e.ClickCount == 1)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            if (selectedPvks.Contains(pvkName))
                            {
                                selectedPvks.Remove(pvkName);
                            }
                            else
                            {
                                selectedPvks.Add(pvkName);
                            }
                        }
                        else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                        {
                            HandleShiftClickSelection(pvkName);
                        }
                        else
                        {
                            selectedPvks.Clear();
                            selectedPvks.Add(pvkName);
                        }

                        UpdateRightPanelSelection();
                        e.Handled = true;
                    }
                }
            };

            Grid.SetColumn(border, 0);
            Grid.SetRow(border, row);
            return border;
        }

        /// <summary>
        /// Uses the first selected name as the anchor and selects the inclusive range between it
        /// and the clicked row in sorted order. For example, anchor index 5 and click index 2
        /// select indexes 2–5. The list is rebuilt from the lower index, so the anchor for the next
        /// Shift-click becomes that lower end. When either name is not found, only the clicked row
        /// is selected.
        /// </summary>
        private void HandleShiftClickSelection(string clickedPvkName)
        {
            if (selectedPvks.Count == 0)
            {
                selectedPvks.Add(clickedPvkName);
                return;
            }

            var pvkList = keyData.ContainsKey(selectedMod)
                ? keyData[selectedMod].Keys.OrderBy(k => k).ToList()
                : new List<string>();

            var anchorPvk = selectedPvks.First();
            int anchorIndex = pvkList.IndexOf(anchorPvk);
            int clickedIndex = pvkList.IndexOf(clickedPvkName);

            if (anchorIndex >= 0 && clickedIndex >= 0)
            {
                selectedPvks.Clear();
                int start = Math.Min(anchorIndex, clickedIndex);
                int end = Math.Max(anchorIndex, clickedIndex);
                for (int i = start; i <= end; i++)
                {
                    selectedPvks.Add(pvkList[i]);
                }
            }
            else
            {
                selectedPvks.Clear();
                selectedPvks.Add(clickedPvkName);
            }
        }

        /// <summary>
        /// Counts the 18 initial names, sn01 to sn255 and Meteor as fixed. Because folder scans
        /// only return whitelisted names, only names that arrive from loaded files or
        /// AddNewSnPvkToCurrentMod can pass this check.
        /// </summary>
        private bool IsFixedPvk(string pvkName)
        {
            return encryptedPvkNames.Contains(pvkName);
        }

        /// <summary>
        /// Unselected text is set explicitly to black, replacing the white foreground a cell had
        /// while selected.
        /// </summary>
        private void UpdateRightPanelSelection()
        {
            foreach (var child in rightDetailGrid.Children)
            {
                if (child is Border border && Grid.GetColumn(border) == 0)
                {
                    var tag = border.Tag as string;
                    if (tag != null)
                    {
                        bool isSelected = selectedPvks.Contains(tag);
                        border.Background = isSelected ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("LightBackground");

                        if (border.Child is TextBlock textBlock)
                        {
                            textBlock.Foreground = isSelected ? Brushes.White : Brushes.Black;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After confirmation, removes the selected names' pairs from the selected mod only;
        /// folders on disk are untouched. Names still present in modPvkNames are recreated empty by
        /// ValidateAndFixData during the redraw.
        /// </summary>
        private void DeleteSelectedPvks()
        {
            if (selectedPvks.Count == 0 || string.IsNullOrEmpty(selectedMod))
                return;

            var result = MessageBox.Show(
                $"确定要从当前Mod '{selectedMod}' 中删除选中PVK的密钥数据吗？\n\n此操作将删除选中PVK的ckey和lkey数据，不会删除实际的文件夹。",
                $"确认删除 {selectedPvks.Count}",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                foreach (var pvkName in selectedPvks)
                {
                    if (keyData.ContainsKey(selectedMod) && keyData[selectedMod].ContainsKey(pvkName))
                    {
                        keyData[selectedMod].Remove(pvkName);
                    }
                }

                selectedPvks.Clear();
                UpdateDisplay();

                MessageBox.Show($"已从Mod '{selectedMod}' 中删除选中PVK的密钥数据", "成功",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Wraps the cell's TextBlock in a Grid when needed, so a TextBox can take its place at the
        /// same index, and reuses the Grid when one is already there. The original background and
        /// any Button in the Grid travel in the TextBox's Tag, so SavePvkName and CancelPvkEdit can
        /// restore them. Names are capped at 20 characters.
        /// </summary>
        private void EnterPvkEditMode(Border border, string oldPvkName)
        {
            var container = border.Child as Grid;
            if (border.Child is TextBlock cellText)
            {
                border.Child = container = new Grid();
                container.Children.Add(cellText);
            }
            if (container == null)
                return;

            var originalTextBlock = container.Children.OfType<TextBlock>().FirstOrDefault();
            if (originalTextBlock == null)
                return;

            var originalBackground = border.Background;

            border.Background = (Brush)FindResource("LightBackground");

            var deleteButton = container.Children.OfType<Button>().FirstOrDefault();
            if (deleteButton != null)
            {
                deleteButton.Visibility = Visibility.Hidden;
            }

            var textBox = new TextBox
            {
                Text = oldPvkName,
                Style = (Style)FindResource("ModernTextBox"),
                FontSize = originalTextBlock.FontSize,
                FontFamily = originalTextBlock.FontFamily,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Brushes.Blue,
                MaxLength = 20,
                Tag = new Tuple<Brush, Button>(originalBackground, deleteButton)
            };

            int originalIndex = container.Children.IndexOf(originalTextBlock);
            if (originalIndex >= 0)
            {
                container.Children.RemoveAt(originalIndex);
                Grid.SetColumn(textBox, 0);
                container.Children.Insert(originalIndex, textBox);
            }

            textBox.Focus();
            textBox.SelectAll();

            // Enter saves and Escape restores the cell. Losing focus saves only while the box is
            // still inside the container; once CancelPvkEdit removes it, its Parent is null, so
            // the focus loss caused by that removal does not save a second time.
            textBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    SavePvkName(textBox, oldPvkName, border, container);
                }
                else if (e.Key == Key.Escape)
                {
                    CancelPvkEdit(border, oldPvkName, container, originalBackground, deleteButton);
                }
            };

            textBox.LostFocus += (s, e) =>
            {
                if (textBox.Parent != null && textBox.Parent == container)
                {
                    SavePvkName(textBox, oldPvkName, border, container);
                }
            };
        }

        /// <summary>
        /// Validates in order: empty name, unchanged name, name already among the mod's PVKs, and
        /// characters other than letters, digits and underscore ("pvk_2" passes, "pvk-2" fails).
        /// Every failure restores the old cell. On success it renames the folder on disk and
        /// updates the stored name list in place. It then moves the pair to the new key in every
        /// mod holding the old name and redraws.
        /// </summary>
        private void SavePvkName(TextBox textBox, string oldPvkName, Border border, Grid container)
        {
            string newPvkName = textBox.Text.Trim();
            var tag = textBox.Tag as Tuple<Brush, Button>;
            var originalBackground = tag?.Item1;
            var deleteButton = tag?.Item2;

            if (string.IsNullOrWhiteSpace(newPvkName))
            {
                MessageBox.Show("文件夹名称不能为空", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                CancelPvkEdit(border, oldPvkName, container, originalBackground, deleteButton);
                return;
            }

            if (newPvkName == oldPvkName)
            {
                CancelPvkEdit(border, oldPvkName, container, originalBackground, deleteButton);
                return;
            }

            var allPvkList = GetPvkNamesForMod(selectedMod);
            if (allPvkList.Contains(newPvkName) && newPvkName != oldPvkName)
            {
                MessageBox.Show($"文件夹名称 '{newPvkName}' 已存在", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CancelPvkEdit(border, oldPvkName, container, originalBackground, deleteButton);
                return;
            }

            if (!Regex.IsMatch(newPvkName, @"^[a-zA-Z0-9_]+$"))
            {
                MessageBox.Show("文件夹名称只能包含字母、数字和下划线", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CancelPvkEdit(border, oldPvkName, container, originalBackground, deleteButton);
                return;
            }

            string modPath = GetModPath(selectedMod);
            string oldFolderPath = Path.Combine(modPath, oldPvkName);
            string newFolderPath = Path.Combine(modPath, newPvkName);

            try
            {
                // Directory.Move throws when the source folder is missing or the target already
                // exists. The catch below then reports the error and restores the old name without
                // touching keyData.
                Directory.Move(oldFolderPath, newFolderPath);

                int index = allPvkList.IndexOf(oldPvkName);
                if (index >= 0)
                {
                    allPvkList[index] = newPvkName;
                    modPvkNames[selectedMod] = allPvkList;

                    foreach (var modName in modNames)
                    {
                        if (keyData.ContainsKey(modName) && keyData[modName].ContainsKey(oldPvkName))
                        {
                            var pvkData = keyData[modName][oldPvkName];
                            keyData[modName].Remove(oldPvkName);
                            keyData[modName][newPvkName] = pvkData;
                        }
                    }

                    if (selectedPvk == oldPvkName)
                    {
                        selectedPvk = newPvkName;
                    }

                    CancelPvkEdit(border, newPvkName, container, null, deleteButton);
                    UpdateDisplay();

                    MessageBox.Show($"已成功重命名文件夹为 '{newPvkName}'", "成功",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"重命名文件夹失败: {ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);

                CancelPvkEdit(border, oldPvkName, container, originalBackground, deleteButton);
            }
        }

        /// <summary>
        /// Restores the background, either the saved one or a colour chosen by comparing with
        /// selectedPvk. It swaps the first TextBox back for a fresh TextBlock at index 0 and resets
        /// the border Tag, so after a rename the lookups find the row under its new name.
        /// </summary>
        private void CancelPvkEdit(Border border, string pvkName, Grid container,
            Brush originalBackground = null, Button deleteButton = null)
        {
            if (originalBackground != null)
            {
                border.Background = originalBackground;
            }
            else
            {
                border.Background = pvkName == selectedPvk ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("LightBackground");
            }

            if (deleteButton != null)
            {
                deleteButton.Visibility = (pvkName == selectedPvk) ? Visibility.Visible : Visibility.Hidden;
            }

            var textBox = container.Children.OfType<TextBox>().FirstOrDefault();
            if (textBox != null)
            {
                container.Children.Remove(textBox);
            }

            var textBlock = new TextBlock
            {
                Text = pvkName,
                Style = (Style)FindResource("CaptionText"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2),
                Tag = pvkName
            };

            if (pvkName == selectedPvk)
            {
                textBlock.Foreground = Brushes.White;
            }

            Grid.SetColumn(textBlock, 0);
            container.Children.Insert(0, textBlock);
            border.Tag = pvkName;
        }

        /// <summary>
        /// Builds a new menu on every call, anchored to the cell and opened at once. Its rename
        /// entry enters edit mode without the IsFixedPvk check that F2 and double click apply, and
        /// its delete entry acts on all mods.
        /// </summary>
        private void ShowPvkContextMenu(Border border, string pvkName, MouseButtonEventArgs e)
        {
            var contextMenu = new ContextMenu();

            var renameItem = new MenuItem
            {
                Header = "重命名",
                Tag = pvkName
            };
            renameItem.Click += (s, args) =>
            {
                EnterPvkEditMode(border, pvkName);
            };
            contextMenu.Items.Add(renameItem);

            var deleteItem = new MenuItem
            {
                Header = "删除",
                Tag = pvkName
            };
            deleteItem.Click += (s, args) =>
            {
                DeletePvk(pvkName);
            };
            contextMenu.Items.Add(deleteItem);

            contextMenu.PlacementTarget = border;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// After confirmation, removes the name's pair from every listed mod; removing a missing
        /// key simply does nothing. Folders on disk are not touched.
        /// </summary>
        private void DeletePvk(string pvkName)
        {
            var result = MessageBox.Show(
                $"确定要从所有Mod中删除PVK '{pvkName}' 的密钥数据吗？\n\n此操作将删除该PVK的所有ckey和lkey数据，不会删除实际的文件夹。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    foreach (var modName in modNames)
                    {
                        if (keyData.ContainsKey(modName))
                        {
                            keyData[modName].Remove(pvkName);
                        }
                    }

                    if (selectedPvk == pvkName)
                    {
                        selectedPvk = string.Empty;
                    }

                    UpdateDisplay();
                    MessageBox.Show($"已删除PVK '{pvkName}' 的所有密钥数据", "成功",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"删除PVK数据失败: {ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Builds a key cell whose Tag records mod, PVK and key type. The captured modName keeps
        /// the box writing to the mod it was built for. Two GotFocus handlers run: one restyles the
        /// box, the other applies the same Ctrl, Shift or plain selection rules as a name-cell
        /// click. Typed text reaches keyData only on LostFocus.
        /// </summary>
        private Border CreateInputCell(string modName, string pvkName, string keyType, int column, int row, bool showBottomBorder)
        {
            var textBox = new TextBox
            {
                Style = (Style)FindResource("ModernTextBox"),
                Height = 30,
                Margin = new Thickness(1),
                Padding = new Thickness(2, 0, 2, 0),
                FontSize = 11,
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = new Tuple<string, string, string>(modName, pvkName, keyType),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = Brushes.LightGray,
                Background = Brushes.White,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextWrapping = TextWrapping.NoWrap,
                AcceptsReturn = false
            };

            textBox.GotFocus += (s, e) =>
            {
                textBox.BorderBrush = (Brush)FindResource("AccentBrush");
                textBox.Background = Brushes.LightYellow;
            };

            textBox.LostFocus += (s, e) =>
            {
                textBox.BorderBrush = Brushes.LightGray;
                textBox.Background = Brushes.White;
                SaveKeyValue(modName, pvkName, keyType, textBox.Text);
            };

            textBox.GotFocus += (s, e) =>
            {
                if (!string.IsNullOrEmpty(pvkName))
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        if (selectedPvks.Contains(pvkName))
                        {
                            selectedPvks.Remove(pvkName);
                        }
                        else
                        {
                            selectedPvks.Add(pvkName);
                        }
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    {
                        HandleShiftClickSelection(pvkName);
                    }
                    else
                    {
                        selectedPvks.Clear();
                        selectedPvks.Add(pvkName);
                    }

                    UpdateRightPanelSelection();
                }
            };

            if (keyData.ContainsKey(modName) && keyData[modName].ContainsKey(pvkName))
            {
                var pvkData = keyData[modName][pvkName];
                // Any key type other than "CKey" shows the LKey value.
                textBox.Text = keyType == "CKey" ? pvkData.CKey : pvkData.LKey;
            }

            var border = new Border
            {
                BorderThickness = new Thickness(0),
                Child = textBox,
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };

            Grid.SetColumn(border, column);
            Grid.SetRow(border, row);
            return border;
        }

        /// <summary>
        /// Does nothing when the mod or PVK no longer exists, for example after the row was
        /// deleted, or when the key type is neither name. The value is stored exactly as typed.
        /// </summary>
        private void SaveKeyValue(string modName, string pvkName, string keyType, string value)
        {
            if (!keyData.ContainsKey(modName) || !keyData[modName].ContainsKey(pvkName))
                return;

            if (keyType == "CKey")
            {
                keyData[modName][pvkName].CKey = value;
            }
            else if (keyType == "LKey")
            {
                keyData[modName][pvkName].LKey = value;
            }
        }

        /// <summary>
        /// Creates the selected mod's entry before checking permission, using the same creator
        /// rules as AutoSaveCurrentMod and a warning on refusal. An existing name keeps its pair. A
        /// new name gets an empty pair and is added to the sorted name list.
        /// </summary>
        private void AddNewSnPvkToCurrentMod(string newPvkName)
        {
            if (!keyData.ContainsKey(selectedMod))
            {
                keyData[selectedMod] = new Dictionary<string, PvkKeyPair>();
            }

            string username = GetCurrentUsernameFromParent();
            if (!string.IsNullOrEmpty(username) && !username.Equals("示例管理员", StringComparison.OrdinalIgnoreCase))
            {
                string fileCreator = PKeyFileHandler.GetFileCreator(selectedMod);
                if (!string.IsNullOrEmpty(fileCreator) &&
                    fileCreator != "Unknown" &&
                    fileCreator != "LegacyFile" &&
                    fileCreator != username)
                {
                    MessageBox.Show($"无权限修改MOD '{selectedMod}'\n该MOD属于用户: {fileCreator}",
                                  "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (!keyData[selectedMod].ContainsKey(newPvkName))
            {
                keyData[selectedMod][newPvkName] = new PvkKeyPair();

                if (modPvkNames.ContainsKey(selectedMod))
                {
                    if (!modPvkNames[selectedMod].Contains(newPvkName))
                    {
                        modPvkNames[selectedMod].Add(newPvkName);
                        modPvkNames[selectedMod].Sort();
                    }
                }
                else
                {
                    modPvkNames[selectedMod] = new List<string> { newPvkName };
                }
            }

            UpdateDisplay();
        }

        /// <summary>
        /// When base is not listed, AddMod creates and selects it. Otherwise only the in-memory
        /// keys of base are blanked, and its file is left as it is. The display is redrawn in both
        /// cases.
        /// </summary>
        public void EnsureEmptyBaseDisplay()
        {
            try
            {
                if (!modNames.Contains("base"))
                {
                    AddMod("base");
                }
                else
                {
                    if (keyData.ContainsKey("base"))
                    {
                        foreach (var kvp in keyData["base"])
                        {
                            kvp.Value.CKey = "";
                            kvp.Value.LKey = "";
                        }
                    }
                }

                UpdateDisplay();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds base through AddMod, which also selects it. Choosing modNames[0] afterwards picks
        /// base whenever the list was empty beforehand.
        /// </summary>
        private void InitializeBaseData()
        {
            AddMod("base");

            if (modNames.Any())
            {
                selectedMod = modNames[0];
            }
        }

        /// <summary>
        /// Works on a copy of modNames. For each mod with a pkey file, it merges the loaded keys,
        /// or blanks every key of the mod when the file yields nothing. Mods without a file keep
        /// their current keys, and an error on one mod skips only that mod.
        /// </summary>
        private void LoadUserMods(string username, bool isAdmin)
        {
            try
            {
                var modsToProcess = modNames.ToList();

                foreach (var modName in modsToProcess)
                {
                    try
                    {
                        bool fileExists = PKeyFileHandler.PKeyFileExists(modName);

                        if (fileExists)
                        {
                            var loadedKeys = PKeyFileHandler.LoadPKeyFile(modName, username, GetCurrentAccountId(), isAdmin);
                            if (loadedKeys != null && loadedKeys.Count > 0)
                            {
                                if (!keyData.ContainsKey(modName))
                                {
                                    keyData[modName] = new Dictionary<string, PvkKeyPair>();
                                }

                                foreach (var kvp in loadedKeys)
                                {
                                    keyData[modName][kvp.Key] = kvp.Value;
                                }
                            }
                            else
                            {
                                if (keyData.ContainsKey(modName))
                                {
                                    var pvks = keyData[modName].Keys.ToList();
                                    foreach (var pvk in pvks)
                                    {
                                        keyData[modName][pvk].CKey = "";
                                        keyData[modName][pvk].LKey = "";
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                UpdateDisplay();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds the mod without the 50-mod cap and ensures it has a pair for each of the 17 fixed
        /// names, keeping any pairs it already has.
        /// </summary>
        private void CreateEmptyModForDisplay(string modName)
        {
            if (!modNames.Contains(modName))
            {
                modNames.Add(modName);
            }

            if (!keyData.ContainsKey(modName))
            {
                keyData[modName] = new Dictionary<string, PvkKeyPair>();
            }

            var fixedPvks = GetFixedPvkList();
            foreach (var pvk in fixedPvks)
            {
                if (!keyData[modName].ContainsKey(pvk))
                {
                    keyData[modName][pvk] = new PvkKeyPair();
                }
            }
        }

        /// <summary>
        /// Rebuilds the view around base alone and loads it with the given user's keys, passing
        /// isAdmin as false to the loader. Both LoadUserMods and this method redraw afterwards.
        /// </summary>
        public void ViewUserModsAsAdmin(string username)
        {
            if (string.IsNullOrEmpty(username))
                return;

            modNames.Clear();
            keyData.Clear();
            selectedMod = string.Empty;
            selectedPvks.Clear();

            InitializeData();

            InitializeBaseData();

            LoadUserMods(username, false);

            UpdateDisplay();
            ResetPvkScrollPosition();
        }

        /// <summary>
        /// Ignores an empty user name. Otherwise it selects the first mod, clears the PVK selection
        /// and reloads every mod's keys for the account before redrawing.
        /// </summary>
        public void SetSelectedAccount(string username, bool isAdmin = false)
        {
            if (!string.IsNullOrEmpty(username))
            {
                selectedPvks.Clear();
                if (modNames.Any())
                {
                    selectedMod = modNames[0];
                }

                LoadUserPvksForCurrentUser(username, isAdmin);
                UpdateDisplay();
            }
        }

        /// <summary>
        /// Runs two passes. First it blanks every key in every mod, then it loads files only for
        /// mods the user owns, or for all mods when isAdmin is set. Loaded pairs replace only names
        /// already present, so names found in a file but absent from keyData are dropped, unlike in
        /// LoadModFromPKeyFile. Exceptions stop the reload and leave the remaining keys blank.
        /// </summary>
        private void LoadUserPvksForCurrentUser(string username, bool isAdmin)
        {
            try
            {
                foreach (var mod in modNames)
                {
                    if (keyData.ContainsKey(mod))
                    {
                        var pvks = keyData[mod].Keys.ToList();
                        foreach (var pvk in pvks)
                        {
                            keyData[mod][pvk].CKey = "";
                            keyData[mod][pvk].LKey = "";
                        }
                    }
                }

                foreach (var mod in modNames)
                {
                    bool isOwned = IsOwnedByCurrentUser(mod, username);

                    if (isOwned || isAdmin)
                    {
                        var loadedKeys = PKeyFileHandler.LoadPKeyFile(mod, username, GetCurrentAccountId(), isAdmin);
                        if (loadedKeys != null && loadedKeys.Count > 0)
                        {
                            if (!keyData.ContainsKey(mod))
                            {
                                keyData[mod] = new Dictionary<string, PvkKeyPair>();
                            }

                            foreach (var kvp in loadedKeys)
                            {
                                if (keyData[mod].ContainsKey(kvp.Key))
                                {
                                    keyData[mod][kvp.Key] = kvp.Value;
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
    }
}
