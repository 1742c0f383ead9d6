/*
 * Checks that Settings writes defaults on first load, saves each change at once, and reads the
 * auto-start values. The constructor points XDG_DATA_HOME at a new temporary folder, so
 * LocalApplicationData resolves there on Unix, and Dispose removes the folder.
 */
using System;
using System.IO;
using Xunit;

namespace HardwareAgentAdmin.Tests
{
    /// <summary>
    /// Settings writes under LocalApplicationData, which XDG_DATA_HOME points at a temporary
    /// folder here. Each test starts with no settings file.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly string folder;
        private readonly string settingsFile;

        public SettingsTests()
        {
            this.folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ha-settings-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(this.folder, "data"));
            // The name is joined with backslashes rather than Path.Combine. On Unix it is
            // therefore one file in the temporary folder whose name begins with "data", and
            // Dispose still deletes it.
            this.settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Sytaria\\HaSettings.json";
        }

        public void Dispose()
        {
            // The delete is recursive because Settings leaves files in the folder.
            Directory.Delete(this.folder, true);
        }

        private static Settings Load()
        {
            // A new Settings reads nothing until LoadSettings is called.
            var settings = new Settings();
            settings.LoadSettings();
            return settings;
        }

        [Fact]
        public void FirstLoadWritesDefaults()
        {
            // No settings file exists yet, so this load writes the defaults. A fresh load then
            // reads them back. OrganizationSys is expected to stay null because it has no default.
            Settings settings = Load();

            Assert.True(File.Exists(this.settingsFile));
            Settings reloaded = Load();
            Assert.Equal("https://cloud.sytariaworkplace.com/api", reloaded.EbApiUrl);
            Assert.Equal("C:\\ConnectorLogsHardware\\", reloaded.LogFilePath);
            Assert.Equal("4", reloaded.LogLevel);
            Assert.Null(settings.OrganizationSys);
        }

        [Fact]
        public void ChangeIsWrittenAtOnce()
        {
            // A separate Settings instance sees the value, which shows the change went to the file
            // right away.
            Load().AddOrUpdateAppSetting(Settings.Key_SmtpServer, "smtp.example.com");

            Assert.Equal("smtp.example.com", Load().SmtpServer);
        }

        [Fact]
        public void AutoStartupReadsTheRowsBox()
        {
            Settings settings = Load();
            // Keys are the row id followed by "_Auto". "True" and "false" show that case is
            // ignored, and a row with no key ("7") reads as false.
            settings.AddOrUpdateAppSetting("5_Auto", "True");
            settings.AddOrUpdateAppSetting("6_Auto", "false");

            Assert.True(settings.GetAutoStartup("5"));
            Assert.False(settings.GetAutoStartup("6"));
            Assert.False(settings.GetAutoStartup("7"));
        }

        [Fact]
        public void AutoStartIntervalThatDoesNotParseReadsAsTen()
        {
            Settings settings = Load();
            // A value that does not parse as a number makes AutoStartInterval return 10.
            settings.AddOrUpdateAppSetting(Settings.Key_AutoStartInterval, "soon");

            Assert.Equal(10, settings.AutoStartInterval);
        }
    }
}
