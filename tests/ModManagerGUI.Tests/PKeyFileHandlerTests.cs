using System;
using System.IO;
using Xunit;

namespace ModManagerGUI.Tests
{
    public class PKeyFileHandlerTests
    {
        private static readonly string AppRoot = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void KeyFileLivesInTheModFolder()
        {
            Assert.Equal(Path.Combine(AppRoot, "base", "Meteor.pvkey"), PKeyFileHandler.GetPKeyFilePath("base"));
            Assert.Equal(Path.Combine(AppRoot, "mods", "keytest_path", "Meteor.pvkey"), PKeyFileHandler.GetPKeyFilePath("keytest_path"));
            Assert.True(Directory.Exists(Path.Combine(AppRoot, "mods", "keytest_path")));
            Assert.Throws<ArgumentException>(() => PKeyFileHandler.GetPKeyFilePath(" "));
        }

        [Fact]
        public void ExistsAndDeleteFollowTheKeyFile()
        {
            string path = PKeyFileHandler.GetPKeyFilePath("keytest_delete");
            File.WriteAllText(path, "x");
            Assert.True(PKeyFileHandler.PKeyFileExists("keytest_delete"));

            Assert.True(PKeyFileHandler.DeletePKeyFile("keytest_delete"));
            Assert.False(File.Exists(path));
            Assert.False(PKeyFileHandler.PKeyFileExists("keytest_delete"));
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
            Assert.Equal("LegacyFile", PKeyFileHandler.ExtractCreatorFromData("<PVKKeys><PVK Name=\"a\" /></PVKKeys>"));
            Assert.Equal("Unknown", PKeyFileHandler.ExtractCreatorFromData("not xml"));
        }

        [Fact]
        public void FileThatDoesNotDecryptGivesNoKeys()
        {
            File.WriteAllText(PKeyFileHandler.GetPKeyFilePath("keytest_broken"), Convert.ToBase64String(new byte[48]));
            try
            {
                Assert.Equal("", PKeyFileHandler.DecryptData("not base64"));
                Assert.Empty(PKeyFileHandler.LoadPKeyFile("keytest_broken", "alice", "id1", true));
                Assert.Equal("Unknown", PKeyFileHandler.GetFileCreator("keytest_broken"));
                Assert.Empty(PKeyFileHandler.LoadPKeyFile("keytest_missing", "alice", "id1", true));
            }
            finally
            {
                PKeyFileHandler.DeletePKeyFile("keytest_broken");
            }
        }
    }
}
