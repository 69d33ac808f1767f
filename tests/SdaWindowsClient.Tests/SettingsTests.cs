/*
 * Checks that user settings saved to user.config and a password saved to last.config come back
 * after a reload, and how older or damaged files are read. Both paths are built from
 * AppSpecificSettingsPath, which TestFolders sets to a temp folder before any test runs.
 */
using System.IO;
using SdaClientProtocolProxies.Settings;
using Xunit;

namespace SdaWindowsClient.Tests
{
    public class SettingsTests
    {
        private static string ConfigFile => Path.Combine(ServiceIdSettings.AppSpecificSettingsPath, "user.config");
        private static string PasswordFile => Path.Combine(ServiceIdSettings.AppSpecificSettingsPath, "last.config");

        public SettingsTests()
        {
            TestFolders.Use();
        }

        [Fact]
        public void SettingsPersistAcrossARestart()
        {
            UserSettings.Default.UserName = "user@example.com";
            UserSettings.Default.RecentlyUsedQcIds = "SD-DEMO0001-CV2X9ZEQ-5G,SD-DEMO0002-CV2X9ZEQ-5G";
            UserSettings.Default.AutoReconnect = true;
            UserSettings.Default.AutoStartWhenConnecting = false;
            // SaveCache writes the values set on Default, and Load builds a separate object, so
            // the checks below test what was stored.
            UserSettings.SaveCache();

            var loaded = UserSettings.Load();
            Assert.Equal("user@example.com", loaded.UserName);
            Assert.Equal("SD-DEMO0001-CV2X9ZEQ-5G,SD-DEMO0002-CV2X9ZEQ-5G", loaded.RecentlyUsedQcIds);
            Assert.True(loaded.AutoReconnect);
            Assert.False(loaded.AutoStartWhenConnecting);

            // A file in an older layout, holding only UserName, must still load, and the missing
            // AutoStartWhenConnecting must come back true.
            File.WriteAllText(ConfigFile, "<?xml version=\"1.0\"?><UserSettings><UserName>old@example.com</UserName></UserSettings>");
            Assert.True(UserSettings.Load().AutoStartWhenConnecting);

            // Text that is not XML must make Load give null instead of throwing.
            File.WriteAllText(ConfigFile, "no settings");
            Assert.Null(UserSettings.Load());
        }

        [Fact]
        public void SavedPasswordIsReadBackAndCleared()
        {
            UserSettings.SavePassword("secret password");
            // The stored form must not hold the password as plain text.
            Assert.DoesNotContain("secret", File.ReadAllText(PasswordFile));
            Assert.Equal("secret password", UserSettings.ReadPassword());

            UserSettings.ClearSavedPassword();
            // After clearing, and below for a damaged file, ReadPassword must give an empty
            // string, not null and not an exception.
            Assert.Equal("", UserSettings.ReadPassword());

            File.WriteAllText(PasswordFile, "damaged");
            Assert.Equal("", UserSettings.ReadPassword());
        }
    }
}
