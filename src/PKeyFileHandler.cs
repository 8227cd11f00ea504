/*
 * Stores each mod's key pairs as an AES-encrypted XML file under the application folder and reads
 * them back behind a check on who created the file. Saving runs SerializeKeyData, then
 * EncryptData, then writes the Base64 text to the path from GetPKeyFilePath. Loading reverses
 * this: DecryptData, then the creator attributes are read from the root element and access is
 * decided, then ExtractXmlData cuts out the PVKKeys element and DeserializeKeyData turns it into a
 * dictionary. The shared state is the AES key, computed once by the static constructor, and the
 * process-wide current username. Public methods catch their exceptions and report failure as
 * false, an empty collection or "Unknown"; the save, export and import paths also show a message
 * box.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FileAccess = System.IO.FileAccess;
using File = System.IO.File;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace ModManagerGUI
{
    /// <summary>
    /// All members are static. The static constructor fills EncryptionKey before any member is
    /// first used, so every encrypt and decrypt call in the process uses the same key.
    /// </summary>
    public class PKeyFileHandler
    {
        // 全局程序根目录
        private static readonly string AppRoot = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each mod other than "base" gets a subfolder here named after the mod. The folder is
        /// created only when a save or import needs it.
        /// </summary>
        private static readonly string ModsRoot = Path.Combine(AppRoot, "mods");

        // AES加密参数
        private const int SALT_SIZE = 16;
        private const int KEY_SIZE = 32;
        /// <summary>
        /// Length in bytes of the IV that EncryptData writes at the front of its output and
        /// DecryptData reads back. It equals the AES block size.
        /// </summary>
        private const int IV_SIZE = 16;
        private const int ITERATIONS = 10000;

        // 用户上下文类，用于保存当前登录用户信息
        public static class CurrentUserContext
        {
            /// <summary>
            /// Process-wide and unsynchronised. SavePKeyFile reads it through GetCurrentUsername
            /// only when the caller passes no creator name, so it must be set before saving if
            /// saved files are to carry a real creator.
            /// </summary>
            public static string Username { get; set; }
        }

        // 静态构造函数，应用程序启动时执行
        static PKeyFileHandler()
        {
            // 初始化加密密钥
            EncryptionKey = GenerateEncryptionKey();
        }

        // 生成加密密钥
        private static byte[] GenerateEncryptionKey(string accountId = null)
        {
            // 结合应用标识信息派生密钥
            string appIdentifier = "MeteorModManager";
            // Hashes a fixed text with SHA-256 into a 32-byte value. The static constructor calls
            // this without an account ID, so the stored key comes from the second branch below.
            // Changing these strings or the format changes the key, and files written earlier will
            // then fail to decrypt and load as empty.
            string versionIdentifier = "1.0"; // 应用版本，可根据需要更新
            
            // 如果提供了账户ID，则进一步增强密钥安全性
            string keyMaterial;
            if (!string.IsNullOrEmpty(accountId))
            {
                // 使用账户ID增强密钥安全性
                keyMaterial = $"{appIdentifier}_{versionIdentifier}_PKEY_ENCRYPTION_{accountId}_2024";
            }
            else
            {
                // 普通模式
                keyMaterial = $"{appIdentifier}_{versionIdentifier}_PKEY_FILE_ENCRYPTION_2024";
            }

            using (var sha256 = SHA256.Create())
            {
                // SHA-256 yields 32 bytes. EncryptData and DecryptData copy only the first 16 of
                // them, so the cipher runs as AES-128.
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(keyMaterial));
            }
        }

        #region PKEY文件管理
        /// <summary>
        /// 获取指定MOD的PKEY文件路径
        /// </summary>
        /// <param name="modName">MOD名称</param>
        /// <returns>PKEY文件的完整路径</returns>
        public static string GetPKeyFilePath(string modName)
        {
            // Throws rather than returning a status. Callers that must not throw check the name
            // first or wrap the call in try/catch, as the callers in this class do.
            if (string.IsNullOrWhiteSpace(modName))
                throw new ArgumentException("MOD名称不能为空");

            // The comparison ignores case, so "Base" or "BASE" also map to the base folder rather
            // than to a mods subfolder.
            if (modName.Equals("base", StringComparison.OrdinalIgnoreCase))
            {
                // 基础MOD放在base目录下
                var baseDir = Path.Combine(AppRoot, "base");
                return Path.Combine(baseDir, "Meteor.pvkey");
            }
            else
            {
                // 其他MOD放在mods/{modname}目录下
                var modDir = Path.Combine(ModsRoot, modName);
                // Example: "MyMod" resolves to AppRoot\mods\MyMod plus the fixed file name, while
                // "base" resolves to AppRoot\base plus the same name. The mod name is combined as
                // given.
                return Path.Combine(modDir, "Meteor.pvkey");
            }
        }

        /// <summary>
        /// 保存PKEY文件
        /// </summary>
        public static bool SavePKeyFile(string modName, Dictionary<string, PvkKeyPair> keyData, string creatorUsername = null, string creatorAccountId = null)
        {
            // Overwrites any existing file for the mod. The steps run in this order: serialize,
            // encrypt, resolve the path, create the folder, write. A failure in any step is
            // caught, shown in a message box and reported as false.
            try
            {
                if (string.IsNullOrWhiteSpace(modName))
                {
                    MessageBox.Show("MOD名称不能为空", "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // 获取创建者信息
                if (string.IsNullOrEmpty(creatorUsername))
                    creatorUsername = GetCurrentUsername();

                // 序列化密钥数据
                string plainData = SerializeKeyData(modName, keyData, creatorUsername, creatorAccountId);

                // SerializeKeyData returns an empty string instead of throwing, for example when
                // keyData is null, so this check is how a serialization failure surfaces.
                if (string.IsNullOrEmpty(plainData))
                {
                    MessageBox.Show("数据序列化失败", "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // 添加加密层：加密整个PKEY文件
                string encryptedData = EncryptData(plainData);

                // 获取文件路径
                string filePath = GetPKeyFilePath(modName);

                // 确保目录存在
                string directory = Path.GetDirectoryName(filePath);
                // CreateDirectory also makes missing parent folders, so saving the first keys for
                // a new mod creates both the mods folder and the mod's subfolder.
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // 保存加密后的文件
                File.WriteAllText(filePath, encryptedData, Encoding.UTF8);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存PKEY文件失败: {ex.Message}", "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// 获取当前用户名
        /// </summary>
        private static string GetCurrentUsername()
        {
            // 尝试从存储的用户上下文获取
            string username = CurrentUserContext.Username;
            // The fallback order is the explicit creator argument, then this context value, then
            // the literal "Unknown". A file saved as "Unknown" with no account ID can later be
            // opened only by an administrator, because LoadPKeyFile rejects that name.
            if (!string.IsNullOrEmpty(username))
                return username;

            // 默认值
            return "Unknown";
        }

        /// <summary>
        /// Reports the creator stored in a mod's file without any permission check. A missing,
        /// empty or undecryptable file, or any exception, yields "Unknown". A file with no Creator
        /// but with a PVKKeys element yields "LegacyFile".
        /// </summary>
        public static string GetFileCreator(string modName)
        {
            try
            {
                string filePath = GetPKeyFilePath(modName);
                if (!File.Exists(filePath))
                    return "Unknown";

                string encryptedData = File.ReadAllText(filePath, Encoding.UTF8);
                if (string.IsNullOrEmpty(encryptedData))
                    return "Unknown";

                // 解密数据
                string plainData = DecryptData(encryptedData);
                if (string.IsNullOrEmpty(plainData))
                    return "Unknown";

                // 提取创建者信息
                return ExtractCreatorFromData(plainData);
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }
        /// <summary>
        /// 加载PKEY文件
        /// </summary>
        public static Dictionary<string, PvkKeyPair> LoadPKeyFile(string modName, string currentUsername = null, string currentAccountId = null, bool isAdmin = false)
        {
            // Returns the key pairs only when the caller passes both a username and an account ID
            // and is allowed to read the file. Every other outcome returns an empty dictionary, so
            // callers cannot tell it apart from a file with no keys: a missing file, a decryption
            // failure, a denial or a parse error.
            try
            {
                if (string.IsNullOrWhiteSpace(modName))
                    return new Dictionary<string, PvkKeyPair>();

                string filePath = GetPKeyFilePath(modName);
                if (!File.Exists(filePath))
                    return new Dictionary<string, PvkKeyPair>();

                // 读取加密文件
                string encryptedData = File.ReadAllText(filePath, Encoding.UTF8);
                if (string.IsNullOrEmpty(encryptedData))
                    return new Dictionary<string, PvkKeyPair>();

                // 解密文件
                string decryptedData = DecryptData(encryptedData);
                if (string.IsNullOrEmpty(decryptedData))
                    return new Dictionary<string, PvkKeyPair>();

                // 获取文件创建者信息
                var (fileCreatorUsername, fileCreatorAccountId) = ExtractCreatorInfoFromData(decryptedData);

                // 检查权限
                bool hasPermission = false;

                // 检查用户身份验证参数
                if (string.IsNullOrEmpty(currentUsername) || string.IsNullOrEmpty(currentAccountId))
                {
                    // The identity check comes before the admin check, so even with isAdmin true
                    // nothing is returned when either value is empty.
                    return new Dictionary<string, PvkKeyPair>(); // 没有身份验证参数，无权访问
                }

                // 权限检查逻辑：
                // 1. 管理员直接通过
                if (isAdmin)
                {
                    hasPermission = true;
                }
                // 2. 优先使用账户ID进行验证（更安全）
                else if (!string.IsNullOrEmpty(fileCreatorAccountId))
                {
                    // 文件有创建者账户ID，只允许创建者访问
                    if (fileCreatorAccountId == currentAccountId)
                    {
                        // Example: a file saved with CreatorId "42" opens for account "42"
                        // whatever username is passed. It returns empty for account "7" even if
                        // the username matches the stored Creator.
                        hasPermission = true;
                    }
                    else
                    {
                        hasPermission = false; // 账户ID不匹配，拒绝访问
                    }
                }
                // 3. 回退到用户名验证（向后兼容）
                else if (!string.IsNullOrEmpty(fileCreatorUsername) &&
                         fileCreatorUsername != "Unknown" &&
                         fileCreatorUsername != "LegacyFile")
                {
                    // 文件有明确的创建者，只允许创建者访问
                    if (fileCreatorUsername == currentUsername)
                    {
                        // Reached only when the file has no CreatorId (an absent attribute comes
                        // back as an empty string). For example, a file with Creator "userA" opens
                        // for username "userA" with any account ID. Files marked "Unknown" or
                        // "LegacyFile" fall to the final branch and open only for administrators.
                        hasPermission = true;
                    }
                    else
                    {
                        hasPermission = false; // 用户名不匹配，拒绝访问
                    }
                }
                else
                {
                    hasPermission = false; // 其他情况拒绝访问
                }

                if (!hasPermission)
                {
                    // 权限不足，返回空数据
                    return new Dictionary<string, PvkKeyPair>();
                }

                // 从解密数据中提取XML（处理可能的附加认证信息）
                string xmlData = ExtractXmlData(decryptedData);
                // ExtractXmlData strips the METEOR-PKEY wrapper so that PVKKeys becomes the
                // document root. That is what the "/PVKKeys/PVK" query in DeserializeKeyData
                // expects.
                if (string.IsNullOrEmpty(xmlData))
                    return new Dictionary<string, PvkKeyPair>();

                // 反序列化数据
                return DeserializeKeyData(xmlData);
            }
            catch (Exception)
            {
                return new Dictionary<string, PvkKeyPair>();
            }
        }

        // 从数据中提取创建者信息
        private static (string username, string accountId) ExtractCreatorInfoFromData(string data)
        {
            // Returns the Creator and CreatorId attributes of a METEOR-PKEY root; when CreatorId
            // is absent, GetAttribute gives an empty string, not null. Text that is not
            // well-formed XML makes LoadXml throw and yields ("Unknown", null). So the string
            // searches below run only on parsed XML whose root has another name or an empty
            // Creator.
            try
            {
                // 尝试提取根元素属性
                var doc = new XmlDocument();
                doc.LoadXml(data);
                var root = doc.DocumentElement;

                if (root != null && root.Name == "METEOR-PKEY")
                {
                    string username = root.GetAttribute("Creator");
                    string accountId = root.GetAttribute("CreatorId");
                    if (!string.IsNullOrEmpty(username))
                    {
                        return (username, accountId);
                    }
                }

                // 如果无法直接提取属性，尝试用字符串查找
                int creatorPos = data.IndexOf("Creator=\"");
                // The search text ends with the equals sign and quote, so it does not match inside
                // CreatorId. Example: in <X Creator="userA">, the start moves past the opening
                // quote and the slice up to the next quote gives "userA". An empty value makes
                // endPos equal creatorPos and falls through.
                if (creatorPos > 0)
                {
                    creatorPos += "Creator=\"".Length;
                    int endPos = data.IndexOf("\"", creatorPos);
                    if (endPos > creatorPos)
                    {
                        return (data.Substring(creatorPos, endPos - creatorPos), null);
                    }
                }

                // 检查是否是旧格式（无创建者）
                if (data.Contains("<PVKKeys") && !data.Contains("Creator="))
                    return ("LegacyFile", null);

                // Parsed XML with neither a creator attribute nor a PVKKeys element lands here.
                // LoadPKeyFile treats both "Unknown" and "LegacyFile" as having no owner.
                return ("Unknown", null);
            }
            catch (Exception)
            {
                return ("Unknown", null);
            }
        }

        /// <summary>
        /// Does the same lookup as ExtractCreatorInfoFromData but returns only the name. It adds an
        /// XPath search that takes the Creator of the first element, in document order, that
        /// carries one, so a creator stored on a nested element is also found.
        /// </summary>
        public static string ExtractCreatorFromData(string data)
        {
            try
            {
                // 尝试提取根元素属性
                var doc = new XmlDocument();
                doc.LoadXml(data);
                var root = doc.DocumentElement;

                if (root != null && root.Name == "METEOR-PKEY")
                {
                    string creator = root.GetAttribute("Creator");
                    if (!string.IsNullOrEmpty(creator))
                        return creator;
                }

                // 尝试简单提取属性
                var creatorNodes = doc.SelectNodes("//*[@Creator]");
                if (creatorNodes != null && creatorNodes.Count > 0)
                {
                    string creator = creatorNodes[0].Attributes["Creator"].Value;
                    if (!string.IsNullOrEmpty(creator))
                        return creator;
                }

                // 如果无法直接提取属性，尝试用字符串查找
                int creatorPos = data.IndexOf("Creator=\"");
                if (creatorPos > 0)
                {
                    creatorPos += "Creator=\"".Length;
                    int endPos = data.IndexOf("\"", creatorPos);
                    if (endPos > creatorPos)
                    {
                        string creator = data.Substring(creatorPos, endPos - creatorPos);
                        if (!string.IsNullOrEmpty(creator))
                            return creator;
                    }
                }

                // 检查是否是旧格式（无创建者）
                if (data.Contains("<PVKKeys") && !data.Contains("Creator="))
                    return "LegacyFile";

                return "Unknown";
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }

        // 从XML数据中提取创建者
        private static string GetCreatorFromXml(string xmlData)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlData);
                XmlElement root = doc.DocumentElement;

                if (root != null && root.HasAttribute("Creator"))
                    return root.GetAttribute("Creator");

                return "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        // 验证PKEY文件头
        private static bool ValidatePKeyHeader(string decryptedData, string expectedModName)
        {
            try
            {
                // 检查文件头
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(decryptedData);
                XmlElement root = doc.DocumentElement;

                if (root != null && root.Name == "METEOR-PKEY")
                {
                    string fileMod = root.GetAttribute("MOD");
                    string signature = root.GetAttribute("Signature");

                    // 验证MOD名称和签名
                    if (fileMod == expectedModName && signature == "METEOR_MOD_MANAGER_V3")
                    {
                        return true;
                    }
                }

                // 对于没有文件头的旧格式文件，直接验证XML内容
                if (decryptedData.Contains($"MOD=\"{expectedModName}\""))
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // 从解密数据中提取XML部分
        private static string ExtractXmlData(string decryptedData)
        {
            // Example: if "<PVKKeys" starts at 120 and the last "</PVKKeys>" starts at 500, the
            // slice starts at 120 and runs 500 + 10 - 120 = 390 characters, ending just after the
            // closing tag. If the closing tag comes before the opening one, Substring throws and
            // the empty string is returned.
            try
            {
                // 查找XML开始和结束标记
                int startPos = decryptedData.IndexOf("<PVKKeys");
                if (startPos < 0)
                    return "";

                int endPos = decryptedData.LastIndexOf("</PVKKeys>");
                if (endPos < 0)
                    return "";

                // 提取完整的XML部分
                return decryptedData.Substring(startPos, endPos + "</PVKKeys>".Length - startPos);
            }
            catch
            {
                return "";
            }
        }
        
        /// <summary>
        /// 检查PKEY文件是否存在
        /// </summary>
        public static bool PKeyFileExists(string modName)
        {
            // Checks only that the file is present, not that it decrypts or that the caller may
            // read it. An empty name gives false instead of the ArgumentException that
            // GetPKeyFilePath would throw.
            try
            {
                if (string.IsNullOrWhiteSpace(modName))
                    return false;
                return File.Exists(GetPKeyFilePath(modName));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除PKEY文件
        /// </summary>
        public static bool DeletePKeyFile(string modName)
        {
            // Returns true only when a file was present and deleted. A missing file, an empty name
            // or an I/O error gives false, with no message shown.
            try
            {
                if (string.IsNullOrWhiteSpace(modName))
                    return false;

                string filePath = GetPKeyFilePath(modName);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region 序列化和反序列化
        /// <summary>
        /// 序列化密钥数据
        /// </summary>
        private static string SerializeKeyData(string modName, Dictionary<string, PvkKeyPair> keyData, string creatorUsername, string creatorAccountId = null)
        {
            // The text starts directly with the METEOR-PKEY element because the declaration is
            // omitted. The Encoding setting has no effect when writing to a StringBuilder. The
            // writer escapes attribute and element values, so key text containing < or &
            // round-trips through DeserializeKeyData.
            try
            {
                var sb = new StringBuilder();
                using (var writer = XmlWriter.Create(sb, new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = Encoding.UTF8,
                    OmitXmlDeclaration = true
                }))
                {
                    writer.WriteStartElement("METEOR-PKEY");
                    writer.WriteAttributeString("MOD", modName);
                    writer.WriteAttributeString("Creator", creatorUsername);
                    // Without an account ID the file has no CreatorId attribute, and LoadPKeyFile
                    // then checks access by username alone.
                    if (!string.IsNullOrEmpty(creatorAccountId))
                        writer.WriteAttributeString("CreatorId", creatorAccountId);
                    writer.WriteAttributeString("Version", "3.2");
                    writer.WriteAttributeString("Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    writer.WriteAttributeString("Signature", "METEOR_MOD_MANAGER_V3");
                    writer.WriteAttributeString("ForceNoEncryption", "true");

                    writer.WriteStartElement("PVKKeys");

                    // Entries are written in key order under the default string comparer, so the
                    // same dictionary yields the same element order. A null keyData throws here
                    // and is caught, returning the empty string.
                    foreach (var kvp in keyData.OrderBy(k => k.Key))
                    {
                        writer.WriteStartElement("PVK");
                        writer.WriteAttributeString("Name", kvp.Key);
                        writer.WriteElementString("CKey", kvp.Value.CKey ?? "");
                        writer.WriteElementString("LKey", kvp.Value.LKey ?? "");
              
                        // Written as false for every entry. DeserializeKeyData does not read this
                        // element, so the value does not reach the loaded PvkKeyPair.
                        writer.WriteElementString("EnableEncryption", "false");
                        // Local time without a zone. DeserializeKeyData parses it back with
                        // DateTime.TryParse under the current culture.
                        writer.WriteElementString("LastModified", kvp.Value.LastModified.ToString("yyyy-MM-dd HH:mm:ss"));
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Expects PVKKeys as the document root, as ExtractXmlData produces it. A PVK without a
        /// Name is skipped, and a missing CKey or LKey becomes an empty string. A LastModified that
        /// fails to parse leaves whatever PvkKeyPair sets by default. Duplicate names keep the last
        /// entry, and a parse failure of the document yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, PvkKeyPair> DeserializeKeyData(string xmlData)
        {
            var result = new Dictionary<string, PvkKeyPair>();

            try
            {
                if (string.IsNullOrEmpty(xmlData))
                    return result;

                var doc = new XmlDocument();
                doc.LoadXml(xmlData);

                var pvkNodes = doc.SelectNodes("/PVKKeys/PVK");
                if (pvkNodes != null)
                {
                    foreach (XmlNode pvkNode in pvkNodes)
                    {
                        string name = pvkNode.Attributes["Name"]?.Value;
                        if (!string.IsNullOrEmpty(name))
                        {
                            var keyPair = new PvkKeyPair
                            {
                                CKey = pvkNode.SelectSingleNode("CKey")?.InnerText ?? "",
                                LKey = pvkNode.SelectSingleNode("LKey")?.InnerText ?? ""
                            };

                            // 最后修改时间
                            var lastModifiedNode = pvkNode.SelectSingleNode("LastModified");
                            if (lastModifiedNode != null && DateTime.TryParse(lastModifiedNode.InnerText, out DateTime lastModified))
                                keyPair.LastModified = lastModified;

                            result[name] = keyPair;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
        #endregion

        #region 加密/解密方法
        /// <summary>
        /// 加密数据
        /// </summary>
        private static string EncryptData(string plainText)
        {
            // The output is Base64 of the 16-byte random IV followed by the CBC ciphertext.
            // Example: 40 bytes going into the cipher are padded with PKCS7 to 48, and the IV
            // makes 64 bytes, which is 88 Base64 characters. Because each call uses a fresh IV,
            // saving the same data twice gives different text. Any exception yields the empty
            // string.
            try
            {
                if (string.IsNullOrEmpty(plainText))
                    return "";

                using (var aes = Aes.Create())
                {
                    // 使用静态加密密钥
                    byte[] tempKey = new byte[16];
                    // The key must be the same 16 bytes that DecryptData copies, or no saved file
                    // will decrypt.
                    Array.Copy(EncryptionKey, 0, tempKey, 0, 16);
                    aes.Key = tempKey;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    // 生成IV
                    aes.GenerateIV();
                    byte[] iv = aes.IV;

                    using (var encryptor = aes.CreateEncryptor())
                    using (var ms = new MemoryStream())
                    {
                        // 先写入IV
                        ms.Write(iv, 0, iv.Length);

                        // Disposing the writer and the CryptoStream at the end of this block
                        // flushes the final padded block into ms. ToArray must run after that,
                        // which is why it sits outside these inner usings.
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (var writer = new StreamWriter(cs, Encoding.UTF8))
                        {
                            writer.Write(plainText);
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

        // 静态加密密钥在静态构造函数中初始化
        private static readonly byte[] EncryptionKey;

        // 解密数据
        public static string DecryptData(string encryptedText)
        {
            // Reverses EncryptData: the first 16 bytes are the IV and the rest is ciphertext. The
            // empty string comes back for text that is not Base64, is shorter than 16 bytes, or
            // was encrypted with another key (which normally fails the PKCS7 padding check).
            // Callers treat that empty string as an unreadable file.
            try
            {
                if (string.IsNullOrEmpty(encryptedText))
                    return "";

                byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
                // A valid file holds at least the 16-byte IV. A shorter array would make the IV
                // copy below throw, so it is rejected here first.
                if (encryptedBytes.Length < IV_SIZE)
                    return "";

                using (var aes = Aes.Create())
                {
                    // 使用静态加密密钥
                    byte[] tempKey = new byte[16];
                    Array.Copy(EncryptionKey, 0, tempKey, 0, 16);
                    aes.Key = tempKey;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    // 从加密数据中提取IV
                    byte[] iv = new byte[IV_SIZE];
                    Array.Copy(encryptedBytes, 0, iv, 0, IV_SIZE);
                    aes.IV = iv;

                    // 提取加密数据
                    byte[] cipherBytes = new byte[encryptedBytes.Length - IV_SIZE];
                    Array.Copy(encryptedBytes, IV_SIZE, cipherBytes, 0, cipherBytes.Length);

                    using (var decryptor = aes.CreateDecryptor())
                    using (var ms = new MemoryStream(cipherBytes))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cs, Encoding.UTF8))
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
        #endregion

        #region 批量操作方法
        /// <summary>
        /// 获取所有已保存PKEY文件的MOD列表
        /// </summary>
        public static List<string> GetSavedMods()
        {
            // Finds mods by the presence of a key file alone, without decrypting. "base" comes
            // first, then subfolder names in the order Directory.GetDirectories returns them. On
            // an exception, the names gathered so far are returned.
            var savedMods = new List<string>();
            try
            {
                // 检查base MOD
                if (File.Exists(Path.Combine(AppRoot, "base", "meteor.pvkey")))
                    savedMods.Add("base");

                // 检查mods目录下的MOD
                if (Directory.Exists(ModsRoot))
                {
                    foreach (var modDir in Directory.GetDirectories(ModsRoot))
                    {
                        string modName = Path.GetFileName(modDir);
                        if (File.Exists(Path.Combine(modDir, "meteor.pvkey")))
                        {
                            savedMods.Add(modName);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return savedMods;
        }
        /// <summary>
        /// 导出PKEY文件到指定位置
        /// </summary>
        public static bool ExportPKeyFile(string modName, string exportPath)
        {
            // Copies the stored Base64 text as is, overwriting any file at exportPath, so the copy
            // keeps its creator attributes. When exportPath is a bare file name, GetDirectoryName
            // returns an empty string and the folder step is skipped. An empty modName throws in
            // GetPKeyFilePath and ends in the error message box.
            try
            {
                string sourcePath = GetPKeyFilePath(modName);
                if (!File.Exists(sourcePath))
                {
                    MessageBox.Show($"找不到MOD '{modName}' 的PKEY文件", "导出失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // 确保目标目录存在
                string targetDir = Path.GetDirectoryName(exportPath);
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // 复制文件
                File.Copy(sourcePath, exportPath, true);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出PKEY文件失败: {ex.Message}", "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// 从指定位置导入PKEY文件
        /// </summary>
        public static bool ImportPKeyFile(string modName, string importPath)
        {
            // Accepts a file if it is non-empty and decrypts to non-empty text. The MOD and
            // creator attributes inside are not compared with modName or the current user, so the
            // creator check happens only later, in LoadPKeyFile. The original file is copied, not
            // re-encrypted, and replaces any existing file for the mod.
            try
            {
                if (!File.Exists(importPath))
                {
                    MessageBox.Show("找不到要导入的文件", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // 先尝试读取文件
                string encryptedData = File.ReadAllText(importPath, Encoding.UTF8);
                if (string.IsNullOrEmpty(encryptedData))
                {
                    MessageBox.Show("导入文件内容为空", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // 尝试解密，验证文件有效性
                string decryptedData = DecryptData(encryptedData);
                if (string.IsNullOrEmpty(decryptedData))
                {
                    MessageBox.Show("导入的文件格式不正确或已损坏", "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // 获取目标路径
                string targetPath = GetPKeyFilePath(modName);
                string targetDir = Path.GetDirectoryName(targetPath);

                // 确保目标目录存在
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // 复制文件到目标位置
                File.Copy(importPath, targetPath, true);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导入PKEY文件失败: {ex.Message}", "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds one mod's key settings, with empty keys and encryption on by default. Its property
    /// names use Lkey and Ckey casing, which differs from the CKey and LKey members of PvkKeyPair
    /// used in this file.
    /// </summary>
    public class PvkConfig
    {
        public string Lkey { get; set; } = "";
        public string Ckey { get; set; } = "";
        public bool EnableEncryption { get; set; } = true;
    }
}
