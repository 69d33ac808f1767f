using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using log4net.Config;
using LibSdaClient;
using SdaClientProtocolProxies.Settings;
using SdaWindowsClient.Properties;

#if !PRODUCTION
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
#endif

[assembly: XmlConfigurator(ConfigFile = "Client.exe.config", Watch = true)]

namespace SdaWindowsClient
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string assemblyFileLocation = Assembly.GetExecutingAssembly().Location;

            SdaExtensionUtils.IsSelsatiaVersion = assemblyFileLocation.ToLower().Contains("selsatia");
            Loggers.Connection.InfoFormat($"=== Starting up {(SdaExtensionUtils.IsSelsatiaVersion ? "Selsatia S1" : "Remote Access")} Client for Windows {FileVersionInfo.GetVersionInfo(assemblyFileLocation).FileVersion} ===");

            if (SdaExtensionUtils.IsSelsatiaVersion)
            {
                ServiceIdSettings.AppSpecificSettingsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Selsatia\QuadeRix\Settings");
                KnxIpProxySettings.DefaultExposePrefix = $"S1 - ";
            }
            else
            {
                ServiceIdSettings.AppSpecificSettingsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SecureDeviceAccess");
            }

            DispatcherUnhandledException += OnDispatcherUnhandledException;

            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;

            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                if (args.ExceptionObject is Exception exception)
                {
                    LogAndShowMessage(exception);
                }
            };
        }

        private Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var requestingAssemblyName = args.Name.Split(',')[0];
            var filePath = Path.Combine(GetArchitectureSpecificPath(), requestingAssemblyName + ".dll");
            return File.Exists(filePath) ? Assembly.LoadFrom(filePath) : null;
        }

        // returns the architecture specific path based on the current process
        private string GetArchitectureSpecificPath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), System.Environment.Is64BitProcess ? "x64" : "x86");
        }

        /// <summary>
        /// dispatcher to process internal application errors as frameworks exceptions
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs dispatcherUnhandledExceptionEventArgs)
        {
            LogAndShowMessage(dispatcherUnhandledExceptionEventArgs.Exception);

            // set handled as true, so there is a chance to close Log FileStreams and shutdown Application gracefuly
            dispatcherUnhandledExceptionEventArgs.Handled = true;
        }

        private static void LogAndShowMessage(Exception exception)
        {
            var resultText = string.Format("An unexpected error occurred: {0}\r\n" +
                                           "Please restart the application as soon as possible!", exception);
            Loggers.Connection.Fatal(resultText);
            MessageBox.Show(resultText, SdaWindowsClient.Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (UserSettings.Default.ClearLogFilesOnNextClose)
            {
                // Approach was verified as safe:
                // 1. All log message pattern writing is already over (ClientMain.Close() was invoked directly before)
                // 2. IF anything should still try to log, we don't crash, but lose log entries
                Loggers.ClearLogFiles();
            }

            // Reset setting, so it's not enabled in next startup
            UserSettings.Default.ClearLogFilesOnNextClose = false;

            ServiceIdSettings.SaveCache();

            UserSettings.SaveCache();

            if (!UserSettings.Default.SavePasswordOfLastUser)
            {
                UserSettings.ClearSavedPassword();
            }

            Loggers.EnforceClosingLogFiles();

            base.OnExit(e);
        }
    }

}
