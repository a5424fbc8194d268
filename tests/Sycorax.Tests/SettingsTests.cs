/*
 * The settings file (AppSettings, setting.xml) and the network settings kept in it
 * (NetworkSettingManager): save and reload. AppSettings is static, so these tests share one class
 * and never run at the same time.
 */
using System;
using System.IO;
using System.Linq;
using Sycorax.Model;
using Xunit;

namespace Sycorax.Tests
{
    /// <summary>
    /// AppSettings is static, so the constructor gives every test an empty Settings dictionary, and
    /// each test also gets its own temporary folder through the field initializer.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly string folder = TestDicom.NewFolder();

        public SettingsTests()
        {
            // Without this reset, values set by an earlier test would leak into the next.
            AppSettings.Settings = new AppSettings.SerializableStringDictionary();
        }

        public void Dispose()
        {
            // Removes the folder recursively along with setting.xml and its subfolder.
            Directory.Delete(folder, true);
        }

        private string SaveAndReload()
        {
            // The "Sycorax" subfolder does not exist yet, so Save must create it.
            string path = Path.Combine(folder, "Sycorax", "setting.xml");
            AppSettings.Save(path);
            // Clearing the dictionary before Load ensures the values read back come from the file,
            // not from memory.
            AppSettings.Settings = new AppSettings.SerializableStringDictionary();
            AppSettings.Load(path);
            return path;
        }

        [Fact]
        public void AppSettings_SavedValuesComeBackAfterLoad()
        {
            AppSettings.SetStringValue("App", "Language", "ja-JP");
            AppSettings.SetBooleanValue("App", "ShowStartUp", false);
            AppSettings.SetIntegerValue("PACS", "MaxResult", 150);
            AppSettings.SetDoubleValue("DICOM", "Gamma", 1.5);

            SaveAndReload();

            Assert.Equal("ja-JP", AppSettings.GetStringValue("App", "Language", null));
            Assert.False(AppSettings.GetBooleanValue("App", "ShowStartUp", true));
            Assert.Equal(150, AppSettings.GetIntegerValue("PACS", "MaxResult", 0));
            Assert.Equal(1.5, AppSettings.GetDoubleValue("DICOM", "Gamma", 1.0));
        }

        [Fact]
        public void AppSettings_CorruptFileIsDeletedAndDefaultsApply()
        {
            string path = Path.Combine(folder, "setting.xml");
            // XML that breaks off, so Load cannot parse it.
            File.WriteAllText(path, "<SerializableStringDictionary><App>");

            AppSettings.Load(path);

            Assert.False(File.Exists(path));
            // After the corrupt file is deleted, a lookup returns the caller's default, true here.
            Assert.True(AppSettings.GetBooleanValue("App", "ShowStartUp", true));
        }

        [Fact]
        public void NetworkSettingManager_SavedServersComeBackAndRemovedOnesStayGone()
        {
            NetworkSettingManager manager = new NetworkSettingManager();
            manager.AETitle = "SYCORAX";
            manager.Port = 11112;
            manager.Servers.Add(new NetworkSettingManager.ServerInfo("Archive", "ARCHIVE", "localhost", 104, true));
            manager.Servers.Add(new NetworkSettingManager.ServerInfo("Backup", "BACKUP", "backup.example", 4242, false));
            manager.Save();
            // manager.Save only writes into AppSettings; SaveAndReload is what puts those values
            // into the file and reads them back.
            SaveAndReload();

            NetworkSettingManager loaded = new NetworkSettingManager();
            loaded.Load();

            // A saved valid port turns EnableStartServer on; with no port, as in the last test, it
            // stays off.
            Assert.True(loaded.EnableStartServer);
            Assert.Equal(11112, loaded.Port);
            // SettingValue joins name, AE title, host and port with commas; the constructor's last
            // bool is not part of it.
            Assert.Equal(new[] { "Archive,ARCHIVE,localhost,104", "Backup,BACKUP,backup.example,4242" },
                loaded.Servers.Select(s => s.SettingValue).ToArray());

            // The removed server must not come back after the next save and reload.
            loaded.Servers.RemoveAt(0);
            loaded.Save();
            SaveAndReload();
            NetworkSettingManager reloaded = new NetworkSettingManager();
            reloaded.Load();

            Assert.Equal(new[] { "Backup,BACKUP,backup.example,4242" }, reloaded.Servers.Select(s => s.SettingValue).ToArray());
        }

        [Fact]
        public void NetworkSettingManager_WithoutLocalPortDoesNotStartTheServer()
        {
            // Only the AE title is stored, with no local port.
            AppSettings.SetStringValue("PACS", "AETitle", "SYCORAX");

            NetworkSettingManager manager = new NetworkSettingManager();
            manager.Load();

            Assert.Equal(NetworkSettingManager.InvalidPortNumber, manager.Port);
            Assert.False(manager.EnableStartServer);
        }
    }
}
