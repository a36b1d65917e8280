/*
 * Runs UserPreferencesService and ConfigurationManager against the real Config folder under the
 * application base directory. Tests share that folder, so each tracks the files it creates in
 * _written. Dispose deletes those files, then removes ProductionConfigs and Config only if they
 * are empty. Folders holding anything else survive.
 */
using NordaRen.Common.Models;
using NordaRen.Services;
using Xunit;

namespace NordaRen.Tests
{
    /// <summary>
    /// 使用程序目录下 Config 文件夹的测试，集中在一个类中顺序执行，结束时清理写入的文件
    /// </summary>
    public class ConfigFolderTests : IDisposable
    {
        private static readonly string ConfigDir = Path.Combine(AppContext.BaseDirectory, "Config");
        private static readonly string PreferencesPath = Path.Combine(ConfigDir, "UserPreferences.json");
        /// <summary>
        /// Starts with the preferences file because both preference tests write it. Other tests
        /// append their own paths.
        /// </summary>
        private readonly List<string> _written = new() { PreferencesPath };

        public void Dispose()
        {
            _written.Where(File.Exists).ToList().ForEach(File.Delete);
            // The child folder is tried before Config so that Config can be empty by the time it
            // is checked.
            foreach (var dir in new[] { Path.Combine(ConfigDir, "ProductionConfigs"), ConfigDir })
            {
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
        }

        [Fact]
        public void Preferences_SavedLoadedAndReset()
        {
            var service = new UserPreferencesService();
            var prefs = new UserPreferences { UserRoleIndex = 1, SelectedComPort = "COM7", SavedAt = DateTime.MinValue };
            prefs.ProductionTestPreferences.MaxRetryCount = 2;

            service.SavePreferences(prefs);
            var loaded = service.LoadPreferences();
            Assert.Equal("COM7", loaded.SelectedComPort);
            Assert.Equal(2, loaded.ProductionTestPreferences.MaxRetryCount);
            // SavedAt was set to DateTime.MinValue, so a recent value shows that saving stamped
            // the current time.
            Assert.True(DateTime.Now - loaded.SavedAt < TimeSpan.FromMinutes(1));

            service.ResetToDefaults();
            // After a reset, the default port COM1 comes back.
            Assert.Equal("COM1", service.LoadPreferences().SelectedComPort);
        }

        [Fact]
        public void Preferences_MissingOrUnreadable_GiveDefaults()
        {
            var service = new UserPreferencesService();
            // Depends on the earlier test's Dispose having deleted the file, since the folder is
            // shared.
            Assert.False(File.Exists(PreferencesPath));
            Assert.Equal(0, service.LoadPreferences().UserRoleIndex);

            Directory.CreateDirectory(ConfigDir);
            // Truncated JSON with a string where a number belongs must still load defaults, where
            // CommunicationModeIndex is 1.
            File.WriteAllText(PreferencesPath, "{\"UserRoleIndex\": \"x\"");
            Assert.Equal(1, service.LoadPreferences().CommunicationModeIndex);
        }

        [Fact]
        public async Task DefaultDirectory_ListsConfigurationsByContentOrFileName()
        {
            var manager = new ConfigurationManager(new ConfigurationConverter());
            string dir = manager.GetDefaultConfigDirectory();
            Assert.Equal(Path.Combine(ConfigDir, "ProductionConfigs"), dir);
            string named = Path.Combine(dir, "svc-test-named.json"), broken = Path.Combine(dir, "svc-test-broken.json");
            // Files are registered before writing so Dispose removes them even if an assertion
            // fails.
            _written.AddRange(new[] { named, broken });
            await manager.SaveConfigurationAsync(new ProductionConfig { ConfigurationName = "线体B" }, named);
            File.WriteAllText(broken, "[");

            var list = await manager.GetAvailableConfigurationsAsync();

            Assert.Equal("线体B", list.Single(f => f.FilePath == named).ConfigurationName);
            var fallback = list.Single(f => f.FileName == "svc-test-broken.json");
            // The unparsable file is still listed, named after its file name without the .json
            // extension.
            Assert.Equal("svc-test-broken", fallback.ConfigurationName);
        }
    }
}
