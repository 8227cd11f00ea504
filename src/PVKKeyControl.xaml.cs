/*
 * A WPF user control that keeps local login accounts for the mod manager and decides what the
 * key-detail panel shows based on who is signed in. Accounts, login history and remember-me values
 * live under one HKEY_CURRENT_USER subkey. Accounts, history and the remembered password are
 * AES-encrypted and Base64-encoded with a key built in the constructor, so that key must exist
 * before anything is loaded. Logging in or registering sets currentAccount; LoginSuccessful then
 * switches panels, publishes the username to PKeyFileHandler.CurrentUserContext, and shows either
 * the admin account list or the user's own key detail. Logout undoes that state, and the built-in
 * "SysAdmin" account is recognized by name throughout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace ModManagerGUI
{
    public partial class PVKKeyControl : UserControl
    {
        /// <summary>
        /// Backing field for Instance. The constructor overwrites it, so when several controls are
        /// created it refers to the one constructed last.
        /// </summary>
        private static PVKKeyControl _instance;
        /// <summary>
        /// Guards both the lazy lookup in Instance and the assignment in the constructor, so the
        /// two never update _instance at the same time.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Returns the registered control. If none has been registered yet, it searches the open
        /// application windows for one and caches the result, so later reads skip the tree walk. It
        /// returns null when no window contains a PVKKeyControl.
        /// </summary>
        public static PVKKeyControl Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = FindExistingInstance();
                    }
                    return _instance;
                }
            }
        }
        /// <summary>
        /// Walks each open window's visual tree in window enumeration order and returns the first
        /// PVKKeyControl found. It returns null when there is no current Application, no window
        /// collection, or no match.
        /// </summary>
        private static PVKKeyControl FindExistingInstance()
        {
            if (System.Windows.Application.Current == null || System.Windows.Application.Current.Windows == null)
                return null;

            foreach (Window window in System.Windows.Application.Current.Windows)
            {
                var instance = FindVisualChild<PVKKeyControl>(window);
                if (instance != null)
                    return instance;
            }
            return null;
        }
        private string currentModPath;
        /// <summary>
        /// True between LoginSuccessful and Logout. A non-forced Logout acts only while this is
        /// true and autoLogoutOnTabSwitch is on.
        /// </summary>
        private bool isLoggedIn = false;
        /// <summary>
        /// The account whose keys or mods the detail panel shows now. It differs from
        /// currentAccount while the admin is browsing another user, and it is null while the panel
        /// is hidden.
        /// </summary>
        private AccountInfo currentlyDisplayedAccount;
        /// <summary>
        /// The signed-in account, or null when logged out. The permission checks below compare its
        /// Username to "SysAdmin" without regard to case.
        /// </summary>
        private AccountInfo currentAccount;
        /// <summary>
        /// Lets a non-forced Logout call sign the user out; it is changed through
        /// SetAutoLogoutOnTabSwitch.
        /// </summary>
        private bool autoLogoutOnTabSwitch = true;
        /// <summary>
        /// Subkey holding the values Accounts, LoginHistory, RememberMe, LastUsername and
        /// LastPassword.
        /// </summary>
        private const string REGISTRY_PATH = @"SOFTWARE\MeteorModManager\PVKAccounts";
        /// <summary>
        /// The 32-byte AES key filled by InitializeEncryptionKey. EncryptData and DecryptData both
        /// depend on it, so it must be set before any registry load.
        /// </summary>
        private byte[] encryptionKey;
        private DateTime loginLockoutUntil = DateTime.MinValue;
        /// <summary>
        /// Salt length in bytes for GenerateSalt and VerifyPassword. DecryptData also uses it as
        /// the IV length, which matches the 16-byte AES block.
        /// </summary>
        private const int SALT_SIZE = 16;
        /// <summary>
        /// PBKDF2 output length: 32 bytes, stored as a 44-character Base64 string.
        /// </summary>
        private const int KEY_SIZE = 32;
        /// <summary>
        /// PBKDF2 iteration count. Stored hashes are recomputed and compared, not migrated, so
        /// changing this makes every existing PasswordHash stop matching.
        /// </summary>
        private const int ITERATIONS = 10000;
        private CheckBox chkRememberMe;
        private const string HISTORY_KEY = "LoginHistory";
        /// <summary>
        /// Cap on remembered usernames, applied both when the history is loaded and when a name is
        /// added.
        /// </summary>
        private const int MAX_HISTORY_COUNT = 10;
        /// <summary>
        /// In-memory account list, SysAdmin included. LoadAccountsFromRegistry replaces it
        /// wholesale, and SaveAccountsToRegistry writes it back in full after every change.
        /// </summary>
        private List<AccountInfo> accounts = new List<AccountInfo>();
        /// <summary>
        /// Recent usernames, newest first. AddToLoginHistory keeps them unique without regard to
        /// case, and they fill the username drop-down.
        /// </summary>
        private List<string> loginHistory = new List<string>();

        public PVKKeyControl()
        {
            InitializeComponent();
            lock (_lock)
            {
                // Registering here lets Instance return this control without a tree search.
                _instance = this;
            }
            // cmbUsername is looked up by name, and every focus hook below sits inside its null
            // check. If it is missing, none of the input boxes clear the error message on focus.
            cmbUsername = this.FindName("cmbUsername") as ComboBox;
            chkRememberMe = this.FindName("chkRememberPassword") as CheckBox;
            if (cmbUsername != null)
            {
                cmbUsername.GotFocus += TextBox_GotFocus;
                // When remember-me is unchecked, choosing another name from the history empties
                // the password box. This keeps a password typed for one name from being submitted
                // for another.
                cmbUsername.SelectionChanged += (s, e) =>
                {
                    if (chkRememberMe != null && chkRememberMe.IsChecked != true)
                    {
                        var passwordBox = this.FindName("txtPassword") as PasswordBox;
                        if (passwordBox != null)
                            passwordBox.Password = "";
                    }
                };
                var txtPassword = this.FindName("txtPassword") as PasswordBox;
                if (txtPassword != null)
                {
                    txtPassword.GotFocus += TextBox_GotFocus;
                }
                var txtNewUsername = this.FindName("txtNewUsername") as TextBox;
                if (txtNewUsername != null)
                {
                    txtNewUsername.GotFocus += TextBox_GotFocus;
                }
                var txtNewPassword = this.FindName("txtNewPassword") as PasswordBox;
                if (txtNewPassword != null)
                {
                    txtNewPassword.GotFocus += TextBox_GotFocus;
                }
                var txtConfirmPassword = this.FindName("txtConfirmPassword") as PasswordBox;
                if (txtConfirmPassword != null)
                {
                    txtConfirmPassword.GotFocus += TextBox_GotFocus;
                }
            }
            // The key must exist before the three loads below, because each of them decrypts
            // registry values. DecryptData returns "" on any failure, which would look the same as
            // having no saved data.
            InitializeEncryptionKey();
            LoadAccountsFromRegistry();
            // UpdateUsernameComboBox keeps whatever text is already there, and LoadRememberMe then
            // puts the remembered username into the box.
            LoadLoginHistory();
            LoadRememberMe();
            var lstAccounts = this.FindName("lstAccounts") as ListView;
            if (lstAccounts != null)
            {
                lstAccounts.SelectionChanged += LstAccounts_SelectionChanged;
            }
            if (accounts == null || accounts.Count == 0)
            {
                LoadAccountsFromRegistry();
            }
            // This only moves focus to the password box when remember-me is on and a username was
            // restored; it does not sign in.
            CheckAutoLogin();
        }
        /// <summary>
        /// Same search as FindExistingInstance, but it does not first check Application.Current or
        /// its window list for null.
        /// </summary>
        private static PVKKeyControl FindInstance()
        {
            foreach (Window window in System.Windows.Application.Current.Windows)
            {
                var instance = FindVisualChild<PVKKeyControl>(window);
                if (instance != null)
                    return instance;
            }
            return null;
        }
        /// <summary>
        /// Depth-first, pre-order search. Each child is tested before its own subtree, so the match
        /// nearest the front of the tree wins, and the parent itself is never returned.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                    return typedChild;

                T found = FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }

            return null;
        }


        /// <summary>
        /// The account is recorded as displayed before it is shown, so SyncModListFromMainWindow
        /// can later redraw the same account.
        /// </summary>
        public void UpdateKeyDetailForAccount(AccountInfo account)
        {
            if (account == null)
                return;
            currentlyDisplayedAccount = account;
            ShowKeyDetailWindowForAccount(account);
        }
        /// <summary>
        /// Three cases. An admin viewing another user first gets that user's mod list pushed and a
        /// view-only selection. Any other signed-in viewer gets a normal selection. Selecting
        /// "SysAdmin" itself is view-only. The container becomes visible only when the detail
        /// window could be found.
        /// </summary>
        private void ShowKeyDetailWindowForAccount(AccountInfo account)
        {
            if (account == null)
                return;
            var keyDetailContainer = this.FindName("keyDetailContainer") as Border;
            if (keyDetailContainer == null)
                return;
            // pvkKeyDetail is cached on the first lookup, so later calls skip FindName.
            if (pvkKeyDetail == null)
            {
                pvkKeyDetail = this.FindName("pvkKeyDetail") as PVKKeyDetailWindow;
            }
            if (pvkKeyDetail != null)
            {
                string username = account.Username;

                // 管理员查看其他账号时，先刷新MOD列表
                if (currentAccount != null &&
                    currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase) &&
                    currentAccount.Username != username)
                {
                    // 获取所选用户创建的MOD列表并同步到详情窗口
                    List<string> modList = GetModsCreatedByUser(username);
                    // With no matching mods, the detail window still receives one entry, "base",
                    // rather than an empty list.
                    if (modList.Count == 0)
                        modList.Add("base");
                    pvkKeyDetail.ReceiveModList(modList);
                    // 设置选中状态
                    pvkKeyDetail.SetSelectedAccount(username, true);
                }
                else
                {
                    // 只设置选中状态
                    bool isForViewing = username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase);
                    pvkKeyDetail.SetSelectedAccount(username, isForViewing);
                }
                keyDetailContainer.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Compares each saved mod's creator to the username with an exact, case-sensitive match.
        /// Any exception stops the scan and returns the mods matched so far, possibly none.
        /// </summary>
        private List<string> GetModsCreatedByUser(string username)
        {
            var userMods = new List<string>();

            try
            {
                List<string> allMods = PKeyFileHandler.GetSavedMods();
                foreach (string modName in allMods)
                {
                    string modCreator = PKeyFileHandler.GetFileCreator(modName);
                    if (modCreator == username)
                    {
                        userMods.Add(modName);
                    }
                }
            }
            catch (Exception)
            {
            }
            return userMods;
        }
        /// <summary>
        /// Unlike ShowKeyDetailWindowForAccount, this does nothing when pvkKeyDetail has not been
        /// resolved yet. It also does not itself check who is signed in.
        /// </summary>
        public void ViewUserModsAsAdmin(string username)
        {
            if (string.IsNullOrEmpty(username))
                return;
            if (pvkKeyDetail != null)
            {
                List<string> userMods = GetModsCreatedByUser(username);
                if (userMods.Count == 0)
                    userMods.Add("base");
                pvkKeyDetail.ReceiveModList(userMods);
                pvkKeyDetail.SetSelectedAccount(username, true);
                var keyDetailContainer = this.FindName("keyDetailContainer") as Border;
                if (keyDetailContainer != null)
                {
                    keyDetailContainer.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Resolves the detail window on demand and hands it the list unchanged. Any exception
        /// raised along the way is swallowed.
        /// </summary>
        public void ForwardModListToDetail(List<string> modList)
        {
            try
            {
                if (pvkKeyDetail == null)
                {
                    pvkKeyDetail = this.FindName("pvkKeyDetail") as PVKKeyDetailWindow;
                }
                if (pvkKeyDetail != null)
                {
                    pvkKeyDetail.ReceiveModList(modList);
                }
            }
            catch (Exception)
            {
            }
        }
        private void ShowKeyDetailWindowForCurrentAccount()
        {
            if (currentAccount == null)
                return;
            ShowKeyDetailWindowForAccount(currentAccount);
        }
        private void HideKeyDetailWindow()
        {
            var keyDetailContainer = this.FindName("keyDetailContainer") as Border;
            if (keyDetailContainer != null)
            {
                keyDetailContainer.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Reads the encrypted, '|'-separated history. For example, a decrypted value of
        /// "bob|alice||bob" becomes [bob, alice]: empty parts are dropped, Distinct runs
        /// case-sensitively, and the result is capped at MAX_HISTORY_COUNT. Any failure leaves an
        /// empty history and skips the drop-down refresh.
        /// </summary>
        private void LoadLoginHistory()
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so a first run
                // reads from a new empty key instead of getting null.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        string encryptedHistory = key.GetValue(HISTORY_KEY) as string;

                        if (!string.IsNullOrEmpty(encryptedHistory))
                        {
                            string historyData = DecryptData(encryptedHistory);

                            if (!string.IsNullOrEmpty(historyData))
                            {
                                loginHistory = historyData.Split('|')
                                    .Where(x => !string.IsNullOrEmpty(x))
                                    .Distinct()
                                    .Take(MAX_HISTORY_COUNT)
                                    .ToList();
                            }
                        }
                    }
                }
                UpdateUsernameComboBox();
            }
            catch (Exception)
            {
                loginHistory = new List<string>();
            }
        }

        /// <summary>
        /// Writes only when at least one name exists, so this method never stores an emptied
        /// history. ClearRegistryAccounts removes the stored value directly instead.
        /// </summary>
        private void SaveLoginHistory()
        {
            try
            {
                if (loginHistory.Count > 0)
                {
                    string historyData = string.Join("|", loginHistory);
                    string encryptedHistory = EncryptData(historyData);

                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                    {
                        if (key != null)
                        {
                            key.SetValue(HISTORY_KEY, encryptedHistory, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Moves the name to the front. For example, history [alice, Bob, carol] plus a login as
        /// "bob" removes "Bob" without regard to case and gives [bob, alice, carol]. An eleventh
        /// distinct name drops the oldest one. Both the drop-down and the registry are refreshed
        /// afterwards.
        /// </summary>
        private void AddToLoginHistory(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                return;

            // 移除已存在的相同用户名
            loginHistory.RemoveAll(x => x.Equals(username, StringComparison.OrdinalIgnoreCase));

            // 添加到开头
            loginHistory.Insert(0, username);

            // 限制历史记录数量
            if (loginHistory.Count > MAX_HISTORY_COUNT)
            {
                // Take keeps the first ten entries, which are the newest ones because names are
                // inserted at index 0.
                loginHistory = loginHistory.Take(MAX_HISTORY_COUNT).ToList();
            }

            // 更新ComboBox
            UpdateUsernameComboBox();

            // 保存到注册表
            SaveLoginHistory();
        }

        /// <summary>
        /// Rebuilds the drop-down items in loginHistory order, so the most recent name is listed
        /// first.
        /// </summary>
        private void UpdateUsernameComboBox()
        {
            if (cmbUsername != null)
            {
                // 保存当前输入
                string currentInput = cmbUsername.Text;

                cmbUsername.Items.Clear();

                // 添加登录历史
                foreach (var historyName in loginHistory)
                {
                    cmbUsername.Items.Add(historyName);
                }

                // 恢复当前输入
                cmbUsername.Text = currentInput;
            }
        }

        public void SetAutoLogoutOnTabSwitch(bool enabled)
        {
            autoLogoutOnTabSwitch = enabled;
        }
        /// <summary>
        /// Hashes a fixed application string with SHA-256 to get a 32-byte key, which makes the AES
        /// cipher AES-256. Because the input never changes, the same key comes out on every run,
        /// which is what lets data from an earlier session decrypt. Editing the string makes stored
        /// accounts, history and remembered passwords unreadable, and the loader then replaces the
        /// accounts with a fresh SysAdmin-only list.
        /// </summary>
        private void InitializeEncryptionKey()
        {
                    string appName = "MeteorModManager";
                    string appVersion = "1.0";
                    string combinedString = appName + "_" + appVersion + "_ENCRYPTION_KEY_SEED_PLACEHOLDER";
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        encryptionKey = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedString));
                    }
        }
        /// <summary>
        /// One stored account. Salt and PasswordHash are Base64 strings from GenerateSalt and
        /// HashPassword, and both times round-trip through the "o" format in SerializeAccounts.
        /// </summary>
        public class AccountInfo
        {
            public string Id { get; set; }
            public string Username { get; set; }
            public string PasswordHash { get; set; }
            public string Salt { get; set; }
            public DateTime CreatedTime { get; set; }
            public DateTime LastLogin { get; set; }

            /// <summary>
            /// Text used wherever the account is shown through ToString: "SysAdmin" renders as an
            /// empty string, and any other account as "✅ " followed by the name.
            /// </summary>
            public override string ToString()
            {
                if (Username.Equals("SysAdmin", System.StringComparison.OrdinalIgnoreCase))
                    return "";
                return "✅ " + Username;
            }
        }
        /// <summary>
        /// Starts from an empty list and takes the decrypted XML only if it yields at least one
        /// account. It then seeds SysAdmin when no account is named exactly "SysAdmin". Decrypt and
        /// parse failures are swallowed, so an empty or unreadable store ends up as a SysAdmin-only
        /// list.
        /// </summary>
        private void LoadAccountsFromRegistry()
        {
            try
            {
                accounts = new List<AccountInfo>();
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        // This is the Base64 string written by SaveAccountsToRegistry: a random IV
                        // followed by the encrypted XML.
                        string encryptedData = key.GetValue("Accounts") as string;
                        if (!string.IsNullOrEmpty(encryptedData))
                        {
                            try
                            {
                                string decryptedData = DecryptData(encryptedData);
                                if (!string.IsNullOrEmpty(decryptedData))
                                {
                                    // A result with zero accounts is ignored. That leaves the
                                    // empty list, which is then seeded with SysAdmin below.
                                    List<AccountInfo> loadedAccounts = DeserializeAccounts(decryptedData);
                                    if (loadedAccounts != null && loadedAccounts.Count > 0)
                                    {
                                        accounts = loadedAccounts;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                bool adminExists = false;
                foreach (var account in accounts)
                {
                    // This is an exact, case-sensitive name test. CreateDefaultAdminAccount,
                    // called below, adds nothing unless the list is empty.
                    if (account.Username == "SysAdmin")
                    {
                        adminExists = true;
                        break;
                    }
                }
                if (!adminExists)
                {
                    CreateDefaultAdminAccount();
                }
                UpdateAccountList();
            }
            catch (Exception)
            {
                accounts = new List<AccountInfo>();
                CreateDefaultAdminAccount();
            }
        }
        /// <summary>
        /// Serializes, encrypts and writes the whole list as one string value. If serialization or
        /// encryption yields "", the write is skipped and the previously stored value stays. If a
        /// registry call throws, the value is blanked instead; the next load reads that as no
        /// accounts and seeds SysAdmin.
        /// </summary>
        private void SaveAccountsToRegistry()
        {
            try
            {
                string serializedData = SerializeAccounts();
                if (!string.IsNullOrEmpty(serializedData))
                {
                    string encryptedData = EncryptData(serializedData);
                    if (!string.IsNullOrEmpty(encryptedData))
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH, true))
                        {
                            if (key != null)
                            {
                                key.SetValue("Accounts", encryptedData, RegistryValueKind.String);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH, true))
                    {
                        if (key != null)
                        {
                            key.SetValue("Accounts", "", RegistryValueKind.String);
                        }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Treats RememberMe as set only when it reads back as "1". When set, it restores the last
        /// username into the drop-down and decrypts the saved password into the password box. A
        /// password that fails to decrypt comes back as "" and is not filled in.
        /// </summary>
        private void LoadRememberMe()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("RememberMe");
                        // Any stored value type works here, because the comparison goes through
                        // ToString. SaveRememberMe writes the strings "1" and "0".
                        bool rememberMe = value != null && value.ToString() == "1";
                        if (chkRememberMe != null)
                        {
                            chkRememberMe.IsChecked = rememberMe;
                        }
                        if (rememberMe)
                        {
                            string lastUsername = key.GetValue("LastUsername")?.ToString();
                            if (!string.IsNullOrEmpty(lastUsername))
                            {
                                cmbUsername.Text = lastUsername;
                            }
                            string encryptedPassword = key.GetValue("LastPassword")?.ToString();
                            if (!string.IsNullOrEmpty(encryptedPassword))
                            {
                                string decryptedPassword = DecryptData(encryptedPassword);
                                var txtPassword = this.FindName("txtPassword") as PasswordBox;
                                if (txtPassword != null && !string.IsNullOrEmpty(decryptedPassword))
                                {
                                    txtPassword.Password = decryptedPassword;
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
        /// Called from LoginSuccessful while the login fields still hold what was typed. With
        /// remember-me off, the saved username and password are removed; the false argument keeps
        /// DeleteValue from throwing when they are already absent.
        /// </summary>
        private void SaveRememberMe()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        bool rememberMe = chkRememberMe != null && chkRememberMe.IsChecked == true;
                        key.SetValue("RememberMe", rememberMe ? "1" : "0");
                        if (rememberMe)
                        {
                            if (cmbUsername != null && !string.IsNullOrEmpty(cmbUsername.Text))
                            {
                                key.SetValue("LastUsername", cmbUsername.Text);
                            }
                            var txtPassword = this.FindName("txtPassword") as PasswordBox;
                            if (txtPassword != null && !string.IsNullOrEmpty(txtPassword.Password))
                            {
                                string encryptedPassword = EncryptData(txtPassword.Password);
                                key.SetValue("LastPassword", encryptedPassword);
                            }
                        }
                        else
                        {
                            key.DeleteValue("LastUsername", false);
                            key.DeleteValue("LastPassword", false);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds SysAdmin only when the list is empty, with a fresh salt and a LastLogin of
        /// DateTime.MinValue. It then persists the list and refreshes the user list right away.
        /// </summary>
        private void CreateDefaultAdminAccount()
        {
            if (accounts.Count == 0)
            {
                string salt = GenerateSalt();
                // A new salt is drawn on every seeding, so the stored salt and hash change each
                // time even though the password string is the same.
                string passwordHash = HashPassword("ADMIN_PASSWORD_PLACEHOLDER", salt);

                accounts.Add(new AccountInfo
                {
                    Id = Guid.NewGuid().ToString(),
                    Username = "SysAdmin",
                    PasswordHash = passwordHash,
                    Salt = salt,
                    CreatedTime = DateTime.Now,
                    LastLogin = DateTime.MinValue
                });

                SaveAccountsToRegistry();
                UpdateAccountList();
            }
        }

        private void CheckAutoLogin()
        {
            if (chkRememberMe != null && chkRememberMe.IsChecked == true && cmbUsername != null && !string.IsNullOrEmpty(cmbUsername.Text))
            {
                var txtPassword = this.FindName("txtPassword") as PasswordBox;
                if (txtPassword != null)
                {
                    txtPassword.Focus();
                }
            }
        }

        /// <summary>
        /// Produces 16 random bytes from the cryptographic generator, Base64-encoded to 24
        /// characters ending in "==".
        /// </summary>
        private string GenerateSalt()
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] saltBytes = new byte[SALT_SIZE];
                rng.GetBytes(saltBytes);
                return Convert.ToBase64String(saltBytes);
            }
        }

        /// <summary>
        /// Runs PBKDF2 with HMAC-SHA256 over the password and the decoded salt for ITERATIONS
        /// rounds, takes KEY_SIZE bytes and returns them as Base64. It returns null for an empty
        /// password or salt, a non-Base64 salt, or any other error. Callers compare the result with
        /// the stored string, so a null fails against any non-null stored hash.
        /// </summary>
        private string HashPassword(string password, string salt)
        {
            try
            {
                if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(salt))
                {
                    return null;
                }
                byte[] saltBytes;
                try
                {
                    // The salt must be Base64. A bad salt makes this method return null instead of
                    // throwing to the caller.
                    saltBytes = Convert.FromBase64String(salt);
                }
                catch (FormatException)
                {
                    return null;
                }
                using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(
                    password,
                    saltBytes,
                    ITERATIONS,
                    HashAlgorithmName.SHA256))
                {
                    byte[] keyBytes = pbkdf2.GetBytes(KEY_SIZE);
                    return Convert.ToBase64String(keyBytes);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Before hashing, this also rejects salts that do not decode to exactly SALT_SIZE bytes,
        /// which the login path does not check. For example, a well-formed 12-byte salt fails here.
        /// </summary>
        private bool VerifyPassword(string password, AccountInfo account)
        {
            try
            {
                if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(account.Salt) || string.IsNullOrEmpty(account.PasswordHash))
                {
                    return false;
                }
                try
                {
                    byte[] saltBytes = Convert.FromBase64String(account.Salt);
                    if (saltBytes.Length != SALT_SIZE)
                    {
                        return false;
                    }
                }
                catch (FormatException)
                {
                    return false;
                }
                string computedHash = HashPassword(password, account.Salt);
                // Plain string equality of the two Base64 hashes.
                return computedHash == account.PasswordHash;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes an Accounts root with one Account element per entry, each carrying an Id
        /// attribute and the Username, PasswordHash, Salt and two "o"-formatted time elements. It
        /// returns "" on failure, which SaveAccountsToRegistry treats as nothing to write.
        /// </summary>
        private string SerializeAccounts()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = Encoding.UTF8
                }))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Accounts");

                    foreach (var account in accounts)
                    {
                        writer.WriteStartElement("Account");
                        writer.WriteAttributeString("Id", account.Id);
                        writer.WriteElementString("Username", account.Username);
                        writer.WriteElementString("PasswordHash", account.PasswordHash);
                        writer.WriteElementString("Salt", account.Salt);
                        writer.WriteElementString("CreatedTime", account.CreatedTime.ToString("o"));
                        writer.WriteElementString("LastLogin", account.LastLogin.ToString("o"));
                        writer.WriteEndElement(); // Account
                    }

                    writer.WriteEndElement(); // Accounts
                    writer.WriteEndDocument();
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads every Account directly under the Accounts root. A missing Id gets a new GUID,
        /// missing text elements become "", and times that fail to parse stay at DateTime.MinValue.
        /// Malformed XML gives an empty list rather than a partial one.
        /// </summary>
        private List<AccountInfo> DeserializeAccounts(string xmlData)
        {
            List<AccountInfo> loadedAccounts = new List<AccountInfo>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlData);

                // The XPath is absolute, so Account elements anywhere other than directly under
                // the root Accounts element are ignored.
                XmlNodeList accountNodes = doc.SelectNodes("/Accounts/Account");
                if (accountNodes != null)
                {
                    foreach (XmlNode node in accountNodes)
                    {
                        AccountInfo account = new AccountInfo
                        {
                            Id = node.Attributes["Id"]?.Value ?? Guid.NewGuid().ToString(),
                            Username = node.SelectSingleNode("Username")?.InnerText ?? "",
                            PasswordHash = node.SelectSingleNode("PasswordHash")?.InnerText ?? "",
                            Salt = node.SelectSingleNode("Salt")?.InnerText ?? ""
                        };
                        // TryParse returns false for a missing element's null text, which leaves
                        // the default value in place.
                        if (DateTime.TryParse(node.SelectSingleNode("CreatedTime")?.InnerText, out DateTime createdTime))
                        {
                            account.CreatedTime = createdTime;
                        }
                        if (DateTime.TryParse(node.SelectSingleNode("LastLogin")?.InnerText, out DateTime lastLogin))
                        {
                            account.LastLogin = lastLogin;
                        }

                        loadedAccounts.Add(account);
                    }
                }
            }
            catch (Exception)
            {
                return new List<AccountInfo>();
            }
            return loadedAccounts;
        }

        /// <summary>
        /// Returns Base64 of the IV followed by the ciphertext, with a fresh random IV each call,
        /// so the same text encrypts to a different string each time. For example, a 5-byte UTF-8
        /// input pads to one 16-byte block, giving 16 + 16 = 32 bytes and 44 Base64 characters.
        /// Empty input and any failure both return "".
        /// </summary>
        private string EncryptData(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                    return "";

                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = encryptionKey;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.GenerateIV();
                    byte[] iv = aes.IV;
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The IV is written ahead of the ciphertext so that DecryptData can read
                        // it back from the first 16 bytes.
                        ms.Write(iv, 0, iv.Length);
                        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(dataBytes, 0, dataBytes.Length);
                            // FlushFinalBlock writes the last PKCS7-padded block. Without it,
                            // ms.ToArray() would miss the end of the data.
                            cs.FlushFinalBlock();
                        }

                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Reverses EncryptData by splitting off the first 16 bytes as the IV and decrypting the
        /// rest. Bad Base64, a wrong key or bad padding all end in "" rather than an exception, so
        /// callers cannot tell a failure from empty data.
        /// </summary>
        private string DecryptData(string encryptedData)
        {
            try
            {
                if (string.IsNullOrEmpty(encryptedData))
                    return "";
                byte[] encryptedBytes = Convert.FromBase64String(encryptedData);
                // Input shorter than an IV is treated as empty.
                if (encryptedBytes.Length < SALT_SIZE)
                {
                    return "";
                }
                using (Aes aes = Aes.Create())
                {
                    aes.Key = encryptionKey;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    byte[] iv = new byte[SALT_SIZE];
                    Buffer.BlockCopy(encryptedBytes, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    // For example, 48 decoded bytes give a 16-byte IV and 32 bytes of ciphertext.
                    byte[] dataBytes = new byte[encryptedBytes.Length - iv.Length];
                    Buffer.BlockCopy(encryptedBytes, iv.Length, dataBytes, 0, dataBytes.Length);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (MemoryStream ms = new MemoryStream(dataBytes))
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (StreamReader reader = new StreamReader(cs, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public void SetCurrentModPath(string modPath)
        {
            currentModPath = modPath;
        }

        public void InitializeWithModPath(string modPath)
        {
            currentModPath = modPath;
        }

        /// <summary>
        /// The order of checks decides which message is shown: first the reserved name, then
        /// duplicates ignoring case, then emptiness, then the 3-character and 6-character minimums.
        /// For example, "sysadmin" is refused as reserved, and "Ab" fails the length check. On
        /// success the account is saved, added to history and signed in directly, with no separate
        /// login.
        /// </summary>
        private void CreateNewAccount(string username, string password)
        {
            if (username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
            {
                ShowErrorMessage("不能使用系统内置账号名");
                return;
            }
            // The match ignores case, so "BOB" is refused when "bob" already exists.
            if (accounts.FirstOrDefault(a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase)) != null)
            {
                ShowErrorMessage("该账号已存在！");
                return;
            }
            if (string.IsNullOrWhiteSpace(username))
            {
                ShowErrorMessage("账号不能为空");
                return;
            }
            if (username.Length < 3)
            {
                ShowErrorMessage("账号至少需要3个字符");
                return;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                ShowErrorMessage("密码不能为空");
                return;
            }
            if (password.Length < 6)
            {
                ShowErrorMessage("密码至少需要6个字符");
                return;
            }
            string salt = GenerateSalt();
            string passwordHash = HashPassword(password, salt);
            AccountInfo newAccount = new AccountInfo
            {
                Id = Guid.NewGuid().ToString(),
                Username = username,
                PasswordHash = passwordHash,
                Salt = salt,
                CreatedTime = DateTime.Now,
                LastLogin = DateTime.MinValue
            };
            // The account is persisted before LoginSuccessful runs, so it is stored even if a
            // later UI step throws.
            accounts.Add(newAccount);
            SaveAccountsToRegistry();
            // 添加到登录历史
            AddToLoginHistory(username);
            UpdateAccountList();
            // currentAccount has to be set before LoginSuccessful, which reads it for the status
            // text, the user context and the panel mode.
            currentAccount = newAccount;
            LoginSuccessful();
        }


        /// <summary>
        /// Works on the lstAccounts view. It refuses SysAdmin first, then any caller who is not
        /// signed in as SysAdmin, and only then asks for confirmation. Unlike
        /// BtnAdminDeleteAccount_Click, it removes only the account and leaves that user's key
        /// files in place.
        /// </summary>
        private void DeleteSelectedAccount()
        {
            var lstAccounts = this.FindName("lstAccounts") as ListView;
            if (lstAccounts == null) return;

            var selectedAccount = lstAccounts.SelectedItem as AccountInfo;
            if (selectedAccount != null)
            {
                bool isCurrentUserAdmin = currentAccount != null &&
                                          currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase);

                // SysAdmin is refused before the permission check, so not even the admin can
                // remove it.
                if (selectedAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("系统内置账号不可删除", "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!isCurrentUserAdmin)
                {
                    MessageBox.Show("只有管理员可以删除账号", "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var result = MessageBox.Show($"确定要删除账号 '{selectedAccount.Username}' 吗？\n此操作不可撤销！",
                    "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    // The account is removed in memory first, and then the whole list is
                    // rewritten.
                    accounts.Remove(selectedAccount);
                    SaveAccountsToRegistry();
                    UpdateAccountList();

                    MessageBox.Show($"已成功删除账号: {selectedAccount.Username}", "删除成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("请先选择一个要删除的账号", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Finds the account with an exact, case-sensitive comparison, so typing "Bob" does not
        /// find an account stored as "bob".
        /// </summary>
        private void LoginExistingAccount(string username, string password)
        {
            AccountInfo account = null;
            foreach (var acc in accounts)
            {
                if (acc.Username == username)
                {
                    account = acc;
                    break;
                }
            }
            if (account == null)
            {
                ShowErrorMessage("账号不存在");
                return;
            }
            // HashPassword returns null for an empty or non-Base64 salt. That null cannot equal a
            // non-null stored hash, so such an account reports a wrong password.
            string inputHash = HashPassword(password, account.Salt);
            if (inputHash == account.PasswordHash)
            {
                // LastLogin is stamped and saved before the session starts.
                account.LastLogin = DateTime.Now;
                SaveAccountsToRegistry();
                // 添加到登录历史
                AddToLoginHistory(username);
                currentAccount = account;
                LoginSuccessful();
            }
            else
            {
                ShowErrorMessage("密码错误");
            }
        }
        private void LinkResetAccounts_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("确定要重置账号系统吗", "确认重置", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                ClearRegistryAccounts();
            }
        }

        /// <summary>
        /// Opens the key without creating it, so if the key does not exist nothing is deleted, but
        /// the in-memory reset still runs. Once the account list is cleared,
        /// CreateDefaultAdminAccount seeds and saves a new SysAdmin.
        /// </summary>
        private void ClearRegistryAccounts()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("Accounts", false);
                        key.DeleteValue(HISTORY_KEY, false);
                        key.DeleteValue("RememberMe", false);
                        key.DeleteValue("LastUsername", false);
                        key.DeleteValue("LastPassword", false);
                    }
                }

                // 清空登录历史
                loginHistory.Clear();
                UpdateUsernameComboBox();

                accounts.Clear();
                CreateDefaultAdminAccount();
                MessageBox.Show("已重置账号和历史记录", "清理完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"清理失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The order matters. Remember-me is saved while the login fields still hold what was
        /// typed. The username is published to the shared context before the panels and key detail
        /// are set up for the account's role. This method expects currentAccount to be set already.
        /// </summary>
        private void LoginSuccessful()
        {
            isLoggedIn = true;
            loginLockoutUntil = DateTime.MinValue;
            SaveRememberMe();
            UpdateLoginStatus();
            UpdateCurrentAccountDisplay();
            if (currentAccount != null)
            {
                // Shared context that Logout sets back to null. It is filled here before the
                // role-specific UI is built.
                PKeyFileHandler.CurrentUserContext.Username = currentAccount.Username;
            }
            ShowMainPanel();
            UpdateUIMode();
            InitializeMainContent();
            UpdateKeyDetailDisplayMode();
            EnsureEmptyBaseForNewUser();
        }
        /// <summary>
        /// For a non-admin user with no "base" PKey file yet, this asks the detail window to show
        /// an empty base entry.
        /// </summary>
        private void EnsureEmptyBaseForNewUser()
        {
            if (currentAccount == null || currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                return;

            var pvkKeyDetail = this.FindName("pvkKeyDetail") as PVKKeyDetailWindow;
            if (pvkKeyDetail != null)
            {
                if (!PKeyFileHandler.PKeyFileExists("base"))
                {
                    pvkKeyDetail.EnsureEmptyBaseDisplay();
                }
            }
        }

        /// <summary>
        /// SysAdmin gets no key detail at login; the panel opens only when it picks an account from
        /// the list. Other users see their own detail straight away.
        /// </summary>
        private void UpdateKeyDetailDisplayMode()
        {
            if (currentAccount == null)
                return;
            if (currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
            {
                HideKeyDetailWindow();
                currentlyDisplayedAccount = null;
            }
            else
            {
                currentlyDisplayedAccount = currentAccount;
                ShowKeyDetailWindowForCurrentAccount();
            }
        }

        /// <summary>
        /// Each field is filled only if it is found. The login time is taken at the moment of the
        /// call, and the count leaves out SysAdmin; for example, accounts SysAdmin, alice and bob
        /// show 2.
        /// </summary>
        private void UpdateLoginStatus()
        {
            var txtLoggedInUser = this.FindName("txtLoggedInUser") as TextBlock;
            var txtLoginTime = this.FindName("txtLoginTime") as TextBlock;
            var txtAccountCount = this.FindName("txtAccountCount") as TextBlock;
            if (currentAccount != null)
            {
                if (txtLoggedInUser != null)
                {
                    if (currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                    {
                        txtLoggedInUser.Text = "当前用户: 管理员 (系统内置)";
                    }
                    else
                    {
                        txtLoggedInUser.Text = $"当前用户: {currentAccount.Username}";
                    }
                }
                if (txtLoginTime != null)
                {
                    txtLoginTime.Text = $"登录时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                }
                if (txtAccountCount != null)
                {
                    int userAccountCount = accounts.Count(a => !a.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase));
                    txtAccountCount.Text = $"用户账号数量: {userAccountCount}";
                }
            }
        }

        /// <summary>
        /// Each of the three Show methods leaves exactly one panel visible among those found.
        /// ShowErrorMessage relies on that to decide where a message goes.
        /// </summary>
        private void ShowLoginPanel()
        {
            var loginPanel = this.FindName("loginPanel") as Grid;
            var registerPanel = this.FindName("registerPanel") as Grid;
            var mainPanel = this.FindName("mainPanel") as Grid;
            if (loginPanel != null)
                loginPanel.Visibility = Visibility.Visible;
            if (registerPanel != null)
                registerPanel.Visibility = Visibility.Collapsed;
            if (mainPanel != null)
                mainPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowRegisterPanel()
        {
            var loginPanel = this.FindName("loginPanel") as Grid;
            var registerPanel = this.FindName("registerPanel") as Grid;
            var mainPanel = this.FindName("mainPanel") as Grid;
            if (loginPanel != null)
                loginPanel.Visibility = Visibility.Collapsed;
            if (registerPanel != null)
                registerPanel.Visibility = Visibility.Visible;
            if (mainPanel != null)
                mainPanel.Visibility = Visibility.Collapsed;
            // Clears the registration fields and hides any earlier registration error every time
            // the panel opens.
            var txtNewUsername = this.FindName("txtNewUsername") as TextBox;
            var txtNewPassword = this.FindName("txtNewPassword") as PasswordBox;
            var txtConfirmPassword = this.FindName("txtConfirmPassword") as PasswordBox;
            var txtRegisterError = this.FindName("txtRegisterError") as TextBlock;
            if (txtNewUsername != null) txtNewUsername.Text = "";
            if (txtNewPassword != null) txtNewPassword.Password = "";
            if (txtConfirmPassword != null) txtConfirmPassword.Password = "";
            if (txtRegisterError != null) txtRegisterError.Visibility = Visibility.Collapsed;
        }

        private void ShowMainPanel()
        {
            var loginPanel = this.FindName("loginPanel") as Grid;
            var registerPanel = this.FindName("registerPanel") as Grid;
            var mainPanel = this.FindName("mainPanel") as Grid;
            if (loginPanel != null)
                loginPanel.Visibility = Visibility.Collapsed;
            if (registerPanel != null)
                registerPanel.Visibility = Visibility.Collapsed;
            if (mainPanel != null)
                mainPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Refills lstAccounts from scratch with every account except SysAdmin, then updates the
        /// count using the same exclusion.
        /// </summary>
        private void UpdateAccountList()
        {
            var lstAccounts = this.FindName("lstAccounts") as ListView;
            if (lstAccounts == null) return;
            lstAccounts.Items.Clear();

            // 过滤掉管理员账号，只显示真正的普通账号
            foreach (var account in accounts)
            {
                // 跳过管理员账号
                if (!account.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    lstAccounts.Items.Add(account);
                }
            }

            // 更新账号数量显示（排除管理员）
            var txtAccountCount = this.FindName("txtAccountCount") as TextBlock;
            if (txtAccountCount != null)
            {
                int userAccountCount = accounts.Count(a => !a.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase));
                txtAccountCount.Text = $"用户账号数量: {userAccountCount}";
            }
        }
        /// <summary>
        /// With an account selected, only the delete button's state and tooltip change. The detail
        /// text fields are cleared and the change-password button collapsed only when nothing is
        /// selected.
        /// </summary>
        private void LstAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var lstAccounts = sender as ListView;
            if (lstAccounts == null) return;
            var txtSelectedUsername = this.FindName("txtSelectedUsername") as TextBlock;
            var txtSelectedCreated = this.FindName("txtSelectedCreated") as TextBlock;
            var txtSelectedLastLogin = this.FindName("txtSelectedLastLogin") as TextBlock;
            var txtSelectedStatus = this.FindName("txtSelectedStatus") as TextBlock;
            var btnDeleteAccount = this.FindName("btnDeleteAccount") as Button;
            var btnChangePassword = this.FindName("btnChangePassword") as Button;

            var selectedAccount = lstAccounts.SelectedItem as AccountInfo;
            if (selectedAccount != null)
            {
                bool isCurrentUserAdmin = currentAccount != null &&
                                         currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase);

                if (btnDeleteAccount != null)
                {
                    if (isCurrentUserAdmin)
                    {
                        // 管理员可以删除普通账号，但不能删除管理员账号
                        bool isAdminAccount = selectedAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase);
                        btnDeleteAccount.IsEnabled = !isAdminAccount;
                        btnDeleteAccount.ToolTip = isAdminAccount ? "不能删除管理员账号" : "删除选中的账号";
                    }
                    else
                    {
                        // 普通用户不能删除任何账号
                        btnDeleteAccount.IsEnabled = false;
                        btnDeleteAccount.ToolTip = "只有管理员可以删除账号";
                    }
                }
            }
            else
            {
                if (txtSelectedUsername != null) txtSelectedUsername.Text = "";
                if (txtSelectedCreated != null) txtSelectedCreated.Text = "";
                if (txtSelectedLastLogin != null) txtSelectedLastLogin.Text = "";
                if (txtSelectedStatus != null) txtSelectedStatus.Text = "";
                if (btnDeleteAccount != null)
                {
                    btnDeleteAccount.IsEnabled = false;
                }
                if (btnChangePassword != null)
                {
                    btnChangePassword.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Runs the same checks as BtnChangePassword_Click, but opens the dialog with its
        /// parameterless constructor and keeps the user signed in afterwards. Each change draws a
        /// new salt, so the new hash differs even when the new password equals the old one.
        /// </summary>
        private void ChangePasswordForCurrentAccount()
        {
            if (currentAccount == null || currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
            {
                ShowErrorMessage("内置账号不支持修改密码");
                return;
            }

            var changePasswordDialog = new ChangePasswordDialog();
            if (changePasswordDialog.ShowDialog() == true)
            {
                try
                {
                    // VerifyPassword also rejects a stored salt of the wrong length, which shows
                    // up here as a wrong old password.
                    if (!VerifyPassword(changePasswordDialog.OldPassword, currentAccount))
                    {
                        ShowErrorMessage("旧密码错误");
                        return;
                    }

                    // A whitespace-only new password fails here, as well as one shorter than six
                    // characters.
                    if (string.IsNullOrWhiteSpace(changePasswordDialog.NewPassword) || changePasswordDialog.NewPassword.Length < 6)
                    {
                        ShowErrorMessage("新密码至少需要6个字符");
                        return;
                    }

                    if (changePasswordDialog.NewPassword != changePasswordDialog.ConfirmPassword)
                    {
                        ShowErrorMessage("两次输入的新密码不一致");
                        return;
                    }

                    string newSalt = GenerateSalt();
                    string newPasswordHash = HashPassword(changePasswordDialog.NewPassword, newSalt);

                    currentAccount.Salt = newSalt;
                    currentAccount.PasswordHash = newPasswordHash;

                    SaveAccountsToRegistry();
                    ShowSuccessMessage("密码修改成功！");
                }
                catch (Exception ex)
                {
                    ShowErrorMessage($"修改密码失败: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// The checks run in order: old password, length, then match. Only when all pass are the
        /// salt and hash replaced and saved, after which the user is forced out.
        /// </summary>
        private void BtnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            if (currentAccount == null)
            {
                ShowErrorMessage("请先登录");
                return;
            }

            // 管理员不能修改密码
            if (currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
            {
                ShowErrorMessage("系统管理员密码不能修改");
                return;
            }

            // If the control is not hosted in a ModManagerWindow, the click does nothing and shows
            // no message.
            var mainWindow = Window.GetWindow(this) as ModManagerWindow;
            if (mainWindow == null)
                return;

            ChangePasswordDialog dialog = new ChangePasswordDialog(mainWindow);
            dialog.Title = "修改我的密码";

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // 验证旧密码
                    if (!VerifyPassword(dialog.OldPassword, currentAccount))
                    {
                        ShowErrorMessage("旧密码错误");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(dialog.NewPassword) || dialog.NewPassword.Length < 6)
                    {
                        ShowErrorMessage("新密码至少需要6个字符");
                        return;
                    }

                    if (dialog.NewPassword != dialog.ConfirmPassword)
                    {
                        ShowErrorMessage("两次输入的新密码不一致");
                        return;
                    }

                    string newSalt = GenerateSalt();
                    string newPasswordHash = HashPassword(dialog.NewPassword, newSalt);

                    currentAccount.Salt = newSalt;
                    currentAccount.PasswordHash = newPasswordHash;

                    SaveAccountsToRegistry();
                    ShowSuccessMessage("密码修改成功！");

                    MessageBox.Show("密码已修改，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    // A forced logout ends the session even when autoLogoutOnTabSwitch is off.
                    Logout(true);
                }
                catch (Exception ex)
                {
                    ShowErrorMessage($"修改密码失败: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Shows the name and role. SysAdmin is drawn red and bold; everyone else is set back to
        /// black or gray at normal weight, so admin styling from an earlier session does not
        /// linger.
        /// </summary>
        private void UpdateCurrentAccountDisplay()
        {
            if (currentAccount == null)
                return;

            var txtCurrentAccountName = this.FindName("txtCurrentAccountName") as TextBlock;
            var txtAccountType = this.FindName("txtAccountType") as TextBlock;

            if (txtCurrentAccountName != null)
            {
                txtCurrentAccountName.Text = $"用户名：{currentAccount.Username}";

                // 管理员账号显示为红色
                if (currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    txtCurrentAccountName.Foreground = System.Windows.Media.Brushes.Red;
                    txtCurrentAccountName.FontWeight = FontWeights.Bold;
                }
                else
                {
                    txtCurrentAccountName.Foreground = System.Windows.Media.Brushes.Black;
                    txtCurrentAccountName.FontWeight = FontWeights.Normal;
                }
            }

            if (txtAccountType != null)
            {
                // 账号类型文本
                bool isAdmin = currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase);
                txtAccountType.Text = isAdmin ? "管理员" : "普通账号";

                if (isAdmin)
                {
                    txtAccountType.Foreground = System.Windows.Media.Brushes.Red;
                    txtAccountType.FontWeight = FontWeights.Bold;
                }
                else
                {
                    txtAccountType.Foreground = System.Windows.Media.Brushes.Gray;
                    txtAccountType.FontWeight = FontWeights.Normal;
                }
            }
        }

        /// <summary>
        /// Switches the main panel by role. SysAdmin sees the all-accounts list and loses the
        /// key-management title and the save and reset buttons. Other users get their info panel,
        /// the change-password button, those key controls and their own key detail.
        /// </summary>
        private void UpdateUIMode()
        {
            bool isAdmin = currentAccount != null && currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase);
            var adminAccountListPanel = this.FindName("adminAccountListPanel") as Border;
            var userAccountInfoPanel = this.FindName("userAccountInfoPanel") as Border;
            var btnChangePassword = this.FindName("btnChangePassword") as Button;

            // 密钥管理一级菜单和按钮
            var txtKeyManagementTitle = this.FindName("txtKeyManagementTitle") as TextBlock;
            var btnSaveKey = this.FindName("btnSaveKey") as Button;
            var btnResetKey = this.FindName("btnResetKey") as Button;


            if (isAdmin)
            {
                if (adminAccountListPanel != null)
                    adminAccountListPanel.Visibility = Visibility.Visible;

                if (userAccountInfoPanel != null)
                    userAccountInfoPanel.Visibility = Visibility.Collapsed;

                if (btnChangePassword != null)
                    btnChangePassword.Visibility = Visibility.Collapsed;

                // 管理员模式：隐藏密钥管理一级菜单和按钮
                if (txtKeyManagementTitle != null)
                    txtKeyManagementTitle.Visibility = Visibility.Collapsed;

                if (btnSaveKey != null)
                    btnSaveKey.Visibility = Visibility.Collapsed;

                if (btnResetKey != null)
                    btnResetKey.Visibility = Visibility.Collapsed;

                LoadAllAccountsList();
            }
            else
            {
                if (adminAccountListPanel != null)
                    adminAccountListPanel.Visibility = Visibility.Collapsed;

                if (userAccountInfoPanel != null)
                    userAccountInfoPanel.Visibility = Visibility.Visible;

                if (btnChangePassword != null)
                    btnChangePassword.Visibility = Visibility.Visible;

                // 普通用户模式：显示密钥管理一级菜单和按钮
                if (txtKeyManagementTitle != null)
                    txtKeyManagementTitle.Visibility = Visibility.Visible;

                if (btnSaveKey != null)
                    btnSaveKey.Visibility = Visibility.Visible;

                if (btnResetKey != null)
                    btnResetKey.Visibility = Visibility.Visible;

                ShowKeyDetailWindowForCurrentAccount();
                UpdateCurrentAccountDisplay();
            }
        }
        /// <summary>
        /// Clears the selection in lstAllAccounts, hides the detail and forgets the displayed
        /// account, so SyncModListFromMainWindow does not redraw it.
        /// </summary>
        private void BtnClearSelection_Click(object sender, RoutedEventArgs e)
        {
            var lstAccounts = this.FindName("lstAllAccounts") as ListView;
            if (lstAccounts != null)
            {
                lstAccounts.SelectedItem = null;
                HideKeyDetailWindow();
                currentlyDisplayedAccount = null;  // 清空显示状态
            }
        }

        /// <summary>
        /// Rebuilds lstAllAccounts without SysAdmin. Items.Clear drops any selection, so the admin
        /// buttons end up disabled until a new pick.
        /// </summary>
        private void LoadAllAccountsList()
        {
            var lstAccounts = this.FindName("lstAllAccounts") as ListView;
            if (lstAccounts == null)
                return;
            lstAccounts.Items.Clear();
            foreach (var account in accounts)
            {
                // 跳过管理员账号，只显示真正的普通账号
                if (!account.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    lstAccounts.Items.Add(account);
                }
            }
            UpdateAdminButtonsState();
        }

        /// <summary>
        /// The delete and change-password buttons are enabled only while an account is selected. If
        /// any of the three elements is missing, nothing changes.
        /// </summary>
        private void UpdateAdminButtonsState()
        {
            var lstAccounts = this.FindName("lstAllAccounts") as ListView;
            var btnAdminDeleteAccount = this.FindName("btnAdminDeleteAccount") as Button;
            var btnAdminChangePassword = this.FindName("btnAdminChangePassword") as Button;

            if (lstAccounts == null || btnAdminDeleteAccount == null || btnAdminChangePassword == null)
                return;

            bool hasSelection = lstAccounts.SelectedItem != null;
            btnAdminDeleteAccount.IsEnabled = hasSelection;
            btnAdminChangePassword.IsEnabled = hasSelection;
        }

        /// <summary>
        /// For SysAdmin, a pick shows that user's mods view-only through ViewUserModsAsAdmin; any
        /// other signed-in user goes through UpdateKeyDetailForAccount. Losing the selection hides
        /// the detail but leaves currentlyDisplayedAccount unchanged.
        /// </summary>
        private void LstAllAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAdminButtonsState();

            var selectedAccount = lstAllAccounts.SelectedItem as AccountInfo;
            if (selectedAccount != null)
            {
                if (currentAccount != null && currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    // 管理员查看账号MOD列表，不切换密钥
                    currentlyDisplayedAccount = selectedAccount;
                    ViewUserModsAsAdmin(selectedAccount.Username);
                }
                else
                {
                    UpdateKeyDetailForAccount(selectedAccount);
                }
            }
            else
            {
                HideKeyDetailWindow();
            }
        }

        public void SyncModListFromMainWindow(List<string> modList)
        {
            try
            {
                // 直接转发到详情窗口
                ForwardModListToDetail(modList);

                // 已登录时重新显示当前账号的详情，从密钥文件重新读取密钥并绘制
                if (currentAccount != null && currentlyDisplayedAccount != null)
                {
                    // When the admin is viewing another user, this call pushes that user's own mod
                    // list, replacing the list forwarded just above.
                    ShowKeyDetailWindowForAccount(currentlyDisplayedAccount);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The detail panel is closed before the confirmation box, so it stays closed even if the
        /// deletion is cancelled. Key files are removed first. If any of them fails,
        /// DeleteAllUserPKeyFiles throws, the account is kept and the error is shown, while files
        /// already removed stay removed.
        /// </summary>
        private void BtnAdminDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            var lstAccounts = this.FindName("lstAllAccounts") as ListView;
            if (lstAccounts == null || lstAccounts.SelectedItem == null)
            {
                ShowErrorMessage("请先选择一个要删除的账号");
                return;
            }

            var selectedAccount = lstAccounts.SelectedItem as AccountInfo;
            if (selectedAccount != null)
            {
                // 如果删除的是当前正在详情面板显示的账户，立即关闭面板
                if (currentlyDisplayedAccount?.Id == selectedAccount.Id)
                {
                    HideKeyDetailWindow();
                    currentlyDisplayedAccount = null;
                }

                var result = MessageBox.Show($"确定要删除账号 '{selectedAccount.Username}' 吗？\n此操作不可撤销！",
                                           "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // 1. 删除该账户创建的所有PKey文件
                        DeleteAllUserPKeyFiles(selectedAccount.Username);

                        // 2. 删除账号
                        accounts.Remove(selectedAccount);
                        SaveAccountsToRegistry();
                        LoadAllAccountsList();

                        ShowSuccessMessage($"已成功删除账号 '{selectedAccount.Username}' 及其所有文件");
                    }
                    catch (Exception ex)
                    {
                        ShowErrorMessage($"删除账号时出错: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// 删除某个用户创建的所有PKey文件
        /// </summary>
        private void DeleteAllUserPKeyFiles(string username)
        {
            // Deletes every saved mod whose creator exactly equals the username. A failure on one
            // mod is counted but does not stop the loop. For example, three matching mods where
            // one delete returns false end with the other two gone and an IOException reporting 1
            // failure.
            try
            {
                if (string.IsNullOrEmpty(username))
                    return;

                List<string> allMods = PKeyFileHandler.GetSavedMods();
                int deletedCount = 0;
                int failedCount = 0;

                foreach (string modName in allMods)
                {
                    try
                    {
                        string modCreator = PKeyFileHandler.GetFileCreator(modName);
                        if (modCreator == username)
                        {
                            // A false return counts as a failure in the same way an exception
                            // does.
                            bool deleted = PKeyFileHandler.DeletePKeyFile(modName);
                            if (deleted)
                            {
                                deletedCount++;
                            }
                            else
                            {
                                failedCount++;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        failedCount++;
                    }
                }

                if (failedCount > 0)
                    throw new IOException($"{failedCount} 个密钥文件删除失败");
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Admin reset for the selected account, with no old-password check. A new salt and hash
        /// replace the stored ones, and the whole list is saved.
        /// </summary>
        private void BtnAdminChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var lstAccounts = this.FindName("lstAllAccounts") as ListView;
            if (lstAccounts == null || lstAccounts.SelectedItem == null)
            {
                ShowErrorMessage("请先选择一个账号");
                return;
            }

            var selectedAccount = lstAccounts.SelectedItem as AccountInfo;
            if (selectedAccount == null)
            {
                ShowErrorMessage("无效的账号选择");
                return;
            }
            var mainWindow = Window.GetWindow(this) as ModManagerWindow;
            if (mainWindow == null)
                return;
            ChangePasswordDialog dialog = new ChangePasswordDialog(mainWindow);
            dialog.Title = $"修改账号 '{selectedAccount.Username}' 的密码";

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(dialog.NewPassword) || dialog.NewPassword.Length < 6)
                    {
                        ShowErrorMessage("新密码至少需要6个字符");
                        return;
                    }

                    if (dialog.NewPassword != dialog.ConfirmPassword)
                    {
                        ShowErrorMessage("两次输入的新密码不一致");
                        return;
                    }

                    // A new salt is drawn, so the new hash differs even if the new password equals
                    // the old one.
                    string newSalt = GenerateSalt();
                    string newPasswordHash = HashPassword(dialog.NewPassword, newSalt);

                    selectedAccount.Salt = newSalt;
                    selectedAccount.PasswordHash = newPasswordHash;

                    SaveAccountsToRegistry();
                    ShowSuccessMessage($"账号 '{selectedAccount.Username}' 的密码修改成功！");
                }
                catch (Exception ex)
                {
                    ShowErrorMessage($"修改密码失败: {ex.Message}");
                }
            }
        }
        private void InitializeMainContent()
        {
            UpdateLoginStatus();
            UpdateCurrentAccountDisplay();
        }

        /// <summary>
        /// Only when SysAdmin exists, gives it a fresh salt and a new hash of the same fixed
        /// password string CreateDefaultAdminAccount uses, then saves.
        /// </summary>
        private void RecalculateAllAccountHashes()
        {
            try
            {
                bool adminUpdated = false;
                var admin = accounts.FirstOrDefault(a => a.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase));
                if (admin != null)
                {
                    string salt = GenerateSalt();
                    string hash = HashPassword("ADMIN_PASSWORD_PLACEHOLDER", salt);
                    admin.Salt = salt;
                    admin.PasswordHash = hash;
                    adminUpdated = true;
                }
                if (adminUpdated)
                {
                    SaveAccountsToRegistry();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Acts when forced, or when signed in with auto-logout on; otherwise the call is ignored.
        /// For a non-admin, the detail window auto-saves the current mod first; this must come
        /// before currentAccount is cleared, because the admin test reads it. The password box is
        /// emptied only when remember-me is off, so a remembered password survives logout.
        /// </summary>
        public void Logout(bool forceLogout = false)
        {
            if (forceLogout || (isLoggedIn && autoLogoutOnTabSwitch))
            {
                if (currentAccount != null && !currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    var pvkKeyDetail = this.FindName("pvkKeyDetail") as PVKKeyDetailWindow;
                    if (pvkKeyDetail != null)
                    {
                        pvkKeyDetail.AutoSaveCurrentMod();
                    }
                }

                PKeyFileHandler.CurrentUserContext.Username = null;
                isLoggedIn = false;
                currentAccount = null;
                currentlyDisplayedAccount = null;
                var txtPassword = this.FindName("txtPassword") as PasswordBox;
                if (txtPassword != null && chkRememberMe != null && chkRememberMe.IsChecked != true)
                    txtPassword.Password = "";
                HideKeyDetailWindow();
                ShowLoginPanel();
            }
        }

       
        /// <summary>
        /// Only a signed-in non-admin can save, and the detail window then writes its current mod.
        /// </summary>
        private void BtnSaveKey_Click(object sender, RoutedEventArgs e)
        {
            if (currentAccount == null || currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("管理员账号不支持保存密钥功能", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var pvkKeyDetail = this.FindName("pvkKeyDetail") as PVKKeyDetailWindow;
            if (pvkKeyDetail == null)
            {
                MessageBox.Show("无法访问密钥详情窗口", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            pvkKeyDetail.SaveCurrentModToPKeyFile();
        }
        /// <summary>
        /// Resets the keys of the detail window's selected mod after confirmation. SysAdmin and
        /// callers who are not signed in are refused, and so is the case where no mod is selected.
        /// </summary>
        private void BtnResetKey_Click(object sender, RoutedEventArgs e)
        {
            if (currentAccount == null || currentAccount.Username.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("管理员账号不支持此功能", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var pvkKeyDetail = this.FindName("pvkKeyDetail") as PVKKeyDetailWindow;
            if (pvkKeyDetail == null)
            {
                MessageBox.Show("无法访问密钥详情窗口", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 获取当前选中的MOD
            string selectedMod = pvkKeyDetail.SelectedMod;
            if (string.IsNullOrEmpty(selectedMod))
            {
                MessageBox.Show("请先选择一个MOD", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 确认重置
            var result = MessageBox.Show($"确定要重置MOD '{selectedMod}' 的所有PVK密钥吗？", 
                "确认重置", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                ResetModKeys(pvkKeyDetail, selectedMod);
            }
        }
        
        /// <summary>
        /// Deletes the mod's PKey file, then blanks CKey and LKey for every entry of that mod in
        /// the window's in-memory data, working on a snapshot of the keys, and redraws. If any step
        /// throws, it shows the error and returns false.
        /// </summary>
        private bool ResetModKeys(PVKKeyDetailWindow pvkWindow, string modName)
        {
            try
            {
                // 1. 删除PKey文件
                PKeyFileHandler.DeletePKeyFile(modName);
                
                // 2. 清空该MOD的所有密钥
                if (pvkWindow.KeyData.ContainsKey(modName))
                {
                    var modData = pvkWindow.KeyData[modName];
                    var keysToReset = modData.Keys.ToList();
                    foreach (string key in keysToReset)
                    {
                        if (modData.ContainsKey(key))
                        {
                            modData[key].CKey = "";
                            modData[key].LKey = "";
                        }
                    }
                }
                
                // 3. 刷新显示
                pvkWindow.UpdateDisplay();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"重置失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

       
        public AccountInfo GetCurrentAccount()
        {
            return currentAccount;
        }

        public bool IsLoggedIn()
        {
            return isLoggedIn;
        }

        /// <summary>
        /// Trims the username but passes the password exactly as typed. If either field is empty,
        /// the flow stops here with the login error text.
        /// </summary>
        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (cmbUsername == null)
                return;
            string username = cmbUsername.Text.Trim();
            var txtPassword = this.FindName("txtPassword") as PasswordBox;
            if (txtPassword == null)
                return;
            string password = txtPassword.Password;
            HideErrorMessage();
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ShowErrorMessage("请输入账号和密码");
                return;
            }
            LoginExistingAccount(username, password);
        }

        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            ShowRegisterPanel();
        }

        /// <summary>
        /// Only the password match is checked here; the other rules live in CreateNewAccount. Its
        /// errors land in txtRegisterError, because the register panel is the visible one.
        /// </summary>
        private void BtnCreateAccount_Click(object sender, RoutedEventArgs e)
        {
            var txtNewUsername = this.FindName("txtNewUsername") as TextBox;
            var txtNewPassword = this.FindName("txtNewPassword") as PasswordBox;
            var txtConfirmPassword = this.FindName("txtConfirmPassword") as PasswordBox;
            var txtRegisterError = this.FindName("txtRegisterError") as TextBlock;
            if (txtNewUsername == null || txtNewPassword == null || txtConfirmPassword == null || txtRegisterError == null)
                return;

            string username = txtNewUsername.Text.Trim();
            string password = txtNewPassword.Password;
            string confirmPassword = txtConfirmPassword.Password;

            txtRegisterError.Visibility = Visibility.Collapsed;
            if (password != confirmPassword)
            {
                txtRegisterError.Text = "两次输入的密码不一致";
                txtRegisterError.Visibility = Visibility.Visible;
                return;
            }
            CreateNewAccount(username, password);
        }

        private void BtnCancelRegister_Click(object sender, RoutedEventArgs e)
        {
            ShowLoginPanel();
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            Logout(true);
        }

        private void BtnDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedAccount();
        }
        private void LinkCreateAccount_Click(object sender, RoutedEventArgs e)
        {
            ShowRegisterPanel();
        }

        /// <summary>
        /// Hides only the login error text. A registration error stays until the panel is reopened
        /// or the form is submitted again.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            HideErrorMessage();
        }

        private void ShowErrorMessage(string message)
        {
            // 提示显示在用户当前所在的面板：注册面板写入注册错误提示，主面板弹窗
            var registerPanel = this.FindName("registerPanel") as Grid;
            var mainPanel = this.FindName("mainPanel") as Grid;
            var txtRegisterError = this.FindName("txtRegisterError") as TextBlock;
            if (registerPanel?.Visibility == Visibility.Visible && txtRegisterError != null)
            {
                txtRegisterError.Text = message;
                txtRegisterError.Visibility = Visibility.Visible;
                return;
            }
            if (mainPanel?.Visibility == Visibility.Visible)
            {
                MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // If neither of those panels is visible, the message goes into the login panel's error
            // text.
            var txtErrorMessage = this.FindName("txtErrorMessage") as TextBlock;
            if (txtErrorMessage != null)
            {
                txtErrorMessage.Text = message;
                txtErrorMessage.Visibility = Visibility.Visible;
            }
        }

        private void HideErrorMessage()
        {
            var txtErrorMessage = this.FindName("txtErrorMessage") as TextBlock;
            if (txtErrorMessage != null)
            {
                txtErrorMessage.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowSuccessMessage(string message)
        {
            MessageBox.Show(message, "成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
