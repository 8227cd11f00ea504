/*
 * xUnit tests for PKeyFileHandler covering where key files live, existence and deletion, reading
 * the creator from key XML, and who may load the keys. Each test works on real files under the
 * app's base directory. Tests that write a key file delete it again in a finally block so later
 * runs start clean.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ModManagerGUI.Tests
{
    public class PKeyFileHandlerTests
    {
        /// <summary>
        /// Expected paths are built from this root because the handler places key files beneath the
        /// same directory.
        /// </summary>
        private static readonly string AppRoot = AppDomain.CurrentDomain.BaseDirectory;

        // 读取路径不再建目录，写入前由测试自己建好MOD目录
        private static string KeyFileFor(string modName)
        {
            string path = PKeyFileHandler.GetPKeyFilePath(modName);
            // Reading a path does not create its folder (asserted below), so any test that writes
            // must create it first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        [Fact]
        public void KeyFileLivesInTheModFolder()
        {
            // "base" maps directly under the root, while every other mod name goes under
            // mods/<name>.
            Assert.Equal(Path.Combine(AppRoot, "base", "Meteor.pvkey"), PKeyFileHandler.GetPKeyFilePath("base"));
            Assert.Equal(Path.Combine(AppRoot, "mods", "keytest_path", "Meteor.pvkey"), PKeyFileHandler.GetPKeyFilePath("keytest_path"));
            Assert.False(PKeyFileHandler.PKeyFileExists("keytest_unread"));
            Assert.Equal("Unknown", PKeyFileHandler.GetFileCreator("keytest_unread"));
            // Asking about a missing mod must not leave an empty mod folder behind.
            Assert.False(Directory.Exists(Path.Combine(AppRoot, "mods", "keytest_unread")));
            Assert.Throws<ArgumentException>(() => PKeyFileHandler.GetPKeyFilePath(" "));
        }

        [Fact]
        public void ExistsAndDeleteFollowTheKeyFile()
        {
            string path = KeyFileFor("keytest_delete");
            File.WriteAllText(path, "x");
            Assert.True(PKeyFileHandler.PKeyFileExists("keytest_delete"));

            Assert.True(PKeyFileHandler.DeletePKeyFile("keytest_delete"));
            Assert.False(File.Exists(path));
            Assert.False(PKeyFileHandler.PKeyFileExists("keytest_delete"));
            // Deleting again returns false once no file remains.
            Assert.False(PKeyFileHandler.DeletePKeyFile("keytest_delete"));
            Assert.False(PKeyFileHandler.PKeyFileExists(""));
        }

        [Fact]
        public void CreatorIsReadFromTheKeyXml()
        {
            Assert.Equal("alice", PKeyFileHandler.ExtractCreatorFromData(
                "<METEOR-PKEY MOD=\"m\" Creator=\"alice\"><PVKKeys /></METEOR-PKEY>"));
            Assert.Equal("bob", PKeyFileHandler.ExtractCreatorFromData(
                "<Root><PVKKeys Creator=\"bob\" /></Root>"));
            // A PVKKeys element with no Creator attribute anywhere gives "LegacyFile", while text
            // that fails to parse gives "Unknown".
            Assert.Equal("LegacyFile", PKeyFileHandler.ExtractCreatorFromData("<PVKKeys><PVK Name=\"a\" /></PVKKeys>"));
            Assert.Equal("Unknown", PKeyFileHandler.ExtractCreatorFromData("not xml"));
        }

        [Fact]
        public void FileThatDoesNotDecryptGivesNoKeys()
        {
            // Valid Base64 that was not produced by the handler's encryption, so it cannot yield
            // key XML.
            File.WriteAllText(KeyFileFor("keytest_broken"), Convert.ToBase64String(new byte[48]));
            try
            {
                Assert.Equal("", PKeyFileHandler.DecryptData("not base64"));
                // Even with the final flag set to true, an undecryptable or missing file gives an
                // empty result rather than throwing.
                Assert.Empty(PKeyFileHandler.LoadPKeyFile("keytest_broken", "alice", "id1", true));
                Assert.Equal("Unknown", PKeyFileHandler.GetFileCreator("keytest_broken"));
                Assert.Empty(PKeyFileHandler.LoadPKeyFile("keytest_missing", "alice", "id1", true));
            }
            finally
            {
                PKeyFileHandler.DeletePKeyFile("keytest_broken");
            }
        }

        [Fact]
        public void OnlyTheCreatorOrAnAdminLoadsTheKeys()
        {
            string xml = "<METEOR-PKEY MOD=\"keytest_owner\" Creator=\"alice\"><PVKKeys><PVK Name=\"cmodel\">" +
                         "<CKey>c1</CKey><LKey>l1</LKey></PVK></PVKKeys></METEOR-PKEY>";
            // EncryptData is private static, so reflection is used to write a file that
            // LoadPKeyFile can read back.
            var encrypt = typeof(PKeyFileHandler).GetMethod("EncryptData", BindingFlags.NonPublic | BindingFlags.Static);
            File.WriteAllText(KeyFileFor("keytest_owner"), (string)encrypt.Invoke(null, new object[] { xml }));
            try
            {
                // "alice" matches the Creator attribute, so she loads the keys without the flag.
                Assert.Equal("l1", PKeyFileHandler.LoadPKeyFile("keytest_owner", "alice", "id1")["cmodel"].LKey);
                Assert.Equal("c1", PKeyFileHandler.LoadPKeyFile("keytest_owner", "bob", "id2", true)["cmodel"].CKey);
                // A non-creator without the flag gets no keys.
                Assert.Empty(PKeyFileHandler.LoadPKeyFile("keytest_owner", "bob", "id2"));
                // 用户名本身不带管理员权限
                Assert.Empty(PKeyFileHandler.LoadPKeyFile("keytest_owner", "示例用户", "id3"));
            }
            finally
            {
                PKeyFileHandler.DeletePKeyFile("keytest_owner");
            }
        }
    }
}
