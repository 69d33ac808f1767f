using System;
using System.IO;
using SdaClientProtocolProxies.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SdaWindowsClient.Tests
{
    /// <summary>
    /// Points every folder the client uses at a new temp folder: LocalApplicationData (Mono takes it
    /// from XDG_DATA_HOME) for the logs and ETS5, and the settings folder that App.OnStartup sets.
    /// </summary>
    internal static class TestFolders
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "SdaWindowsClient.Tests", Guid.NewGuid().ToString("N"));

        static TestFolders()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            ServiceIdSettings.AppSpecificSettingsPath = Path.Combine(Root, "settings");
            // the first log line comes first, as in App.OnStartup
            Loggers.Connection.Info("tests start");
        }

        public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static void Use()
        {
        }
    }
}
