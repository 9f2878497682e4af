/*
 * Checks configuration loading, user overrides, the settings lock password and saving through the
 * real user.settings file of the machine. Each SettingsTests instance snapshots that file, deletes
 * it so the test starts with no user settings, and on Dispose writes the snapshot back or deletes
 * the file again. SettingsFirst is installed as the assembly's collection orderer so this class
 * runs before every other collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Prirorio.Network;
using Prirorio.Services;
using Prirorio.Services.Settings;
using Prirorio.ViewModels.MediaManagementTab;
using Prirorio.ViewModels.RecordingTab;
using Prirorio.ViewModels.SystemTab;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Prirorio.Tests.SettingsFirst", "Prirorio.Tests")]

namespace Prirorio.Tests
{
    public class SettingsFirst : ITestCollectionOrderer
    {
        /// <summary>
        /// Collections named for SettingsTests get key 0 and all others 1; OrderBy is stable, so
        /// the rest keep their given order.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(x => x.DisplayName.EndsWith(nameof(SettingsTests)) ? 0 : 1);
    }

    /// <summary>
    /// Through the machine's user.settings; what was there before is put back. These tests run first
    /// (the test collections run one after another): once WindowsBase is loaded, as the device-info
    /// parser of the cluster tests loads it, Mono's System.Xaml fails every load and save with "An item
    /// with the same key has already been added. Key: System.Windows.Media".
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// The file path comes by reflection from the private _configurationPath of a throwaway
        /// service, once per test run.
        /// </summary>
        private static readonly string UserSettings = (string)typeof(ConfigurationService).GetField("_configurationPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new ConfigurationService());
        /// <summary>
        /// The shipped configuration is expected beside the test assembly.
        /// </summary>
        private static readonly string AppConfig = Path.Combine(Path.GetDirectoryName(typeof(SettingsTests).Assembly.Location), "Configuration.xaml");
        /// <summary>
        /// Field initializers run before the constructor body, so the snapshot is taken before the
        /// file is deleted.
        /// </summary>
        private readonly byte[] _saved = File.Exists(UserSettings) ? File.ReadAllBytes(UserSettings) : null;

        public SettingsTests() => File.Delete(UserSettings);

        public void Dispose()
        {
            // A null snapshot means there was no file before the test, so none is left behind.
            if (_saved == null)
                File.Delete(UserSettings);
            else
                File.WriteAllBytes(UserSettings, _saved);
        }

        [Fact]
        public void TheShippedConfigurationLoadsWithTheUsersOverridesUntilTheyAreReset()
        {
            var service = new ConfigurationService();
            var configuration = Bootstrapper.LoadConfiguration(AppConfig, service);
            Assert.Equal(new[] { typeof(RecordingVm), typeof(MediaManagementVm), typeof(SystemVm) }, configuration.Pages);
            Assert.IsType<ClusterCommunicatorFactory>(configuration.Cluster);
            Assert.True(new Uri(configuration.RmtUrl).IsLoopback);

            // Only [CanOverride] values are the user's.
            configuration.DropFramesReportThreshold = 9;
            configuration.CapturedFramesThreshold = "500";
            configuration.WarnFrameDiffInMM = true;
            configuration.RmtShortTimeout = 1;
            service.SaveUserConfigOverride();

            service = new ConfigurationService();
            configuration = Bootstrapper.LoadConfiguration(AppConfig, service);
            Assert.Equal(AppConfig, service.GetAppConfigPath());
            // The three overridable values come back from the user file, while RmtShortTimeout
            // reverts to its shipped value of 5000.
            Assert.Equal((9u, "500", true, 5000), (configuration.DropFramesReportThreshold, configuration.CapturedFramesThreshold, configuration.WarnFrameDiffInMM, configuration.RmtShortTimeout));

            service.ResetConfigToDefault();
            // Resetting also rewrites the configuration already loaded, not just the file.
            Assert.Equal((5u, "10%", false), (configuration.DropFramesReportThreshold, configuration.CapturedFramesThreshold, configuration.WarnFrameDiffInMM));
            configuration = Bootstrapper.LoadConfiguration(AppConfig, new ConfigurationService());
            // A fresh load shows the reset was saved.
            Assert.Equal((5u, "10%", false), (configuration.DropFramesReportThreshold, configuration.CapturedFramesThreshold, configuration.WarnFrameDiffInMM));
        }

        [Fact]
        public void TheSettingsLockPasswordIsKeptAcrossAReload()
        {
            var security = new SecurityService(new ConfigurationService());
            Assert.False(security.SettingsUnlockPasswordSet());
            security.UpdateSettingsUlockPassword("1234");

            // The password must not appear in the file as typed.
            Assert.DoesNotContain("1234", File.ReadAllText(UserSettings));
            security = new SecurityService(new ConfigurationService());
            Assert.True(security.SettingsUnlockPasswordSet());
            Assert.True(security.ValidateSettingsUnlockPassword("1234"));
            Assert.False(security.ValidateSettingsUnlockPassword("123"));
            // An empty password clears the lock. (Mono's System.Xaml writes an empty string as the two
            // characters "", so this is not read back from the file.)
            security.UpdateSettingsUlockPassword("");
            Assert.False(security.SettingsUnlockPasswordSet());
        }

        [Fact]
        public void ASaveAfterTheFileWasBrieflyLockedKeepsTheOtherSettings()
        {
            // Disposing the writer saves Kept.
            using (var writer = new ConfigurationService().Edit())
                writer.SetValue("Kept", "1");
            var service = new ConfigurationService();
            IConfigurationWriter edit;
            // An exclusive lock is held while the edit begins, so the service cannot read the file
            // at that moment.
            using (new FileStream(UserSettings, FileMode.Open, FileAccess.Read, FileShare.None))
                edit = service.Edit();
            // The save runs after the lock is released.
            using (edit)
                edit.SetValue("Changed", "2");
            service = new ConfigurationService();
            // A fresh service reads both values, so the blocked read did not cause Kept to be
            // lost.
            Assert.Equal(("1", "2"), (service.GetValue<string>("Kept"), service.GetValue<string>("Changed")));
        }
    }
}
