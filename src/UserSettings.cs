/*
 * Holds the per-user client preferences, saved as XML to user.config and read back through one
 * static cached instance, and stores the last user's password separately in last.config through
 * SecureIt. Default loads the file on first access and returns the same object afterwards. When
 * the file is missing or unreadable it falls back to a new instance with defaults, and edits stay
 * in memory until Save or SaveCache writes them. XmlSerializer assigns properties through their
 * setters, so the setters that push values into logging or library settings also run when the file
 * is loaded.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using SdaClientProtocolProxies;
using SdaClientProtocolProxies.Settings;
using LibSdaClient;

// Community solutions implemented:
// https://stackoverflow.com/questions/2337966/how-to-dynamically-change-log4net-log-level
// https://stackoverflow.com/questions/1661510/how-to-modify-log4net-runtime-configuration-xml
// Official log4net documentation (20 years old):
// https://logging.apache.org/log4net/release/features/programmatic-configuration.html

namespace SdaWindowsClient
{
    // Replaces custom Windows Settings (i.e. Properties/Settings.settings) to be valid across all editions (RTM, Home), all project types.
    // Requires a project reference to "System.Xml.Serialization".
    // HINT: Can't use DataContractJsonSerializer, as we need a parameterless constructor

    [Serializable]
    public class UserSettings // in same namespace as project settings to for easier compatiblity
    {
        /// <summary>
        /// Shared by Save and Load for every instance.
        /// </summary>
        private readonly static XmlSerializer _serializer = new XmlSerializer(typeof(UserSettings));

        /// <summary>
        /// Null until the first Default or GetSettingsWithCache call; afterwards it is the one
        /// instance that SaveCache writes.
        /// </summary>
        private static UserSettings _cachedSettings = null;

        private bool _extendedLogging;

        /// <summary>
        /// Set here so that a missing file, or one without this element, still yields true.
        /// </summary>
        public UserSettings()
        {
            AutoStartWhenConnecting = true;
        }

        public string UserName { get; set; }

        public string QuickConnectId { get; set; }

        public string RecentlyUsedQcIds { get; set; }

        public int ConnectControlSelectedTabIndex { get; set; }

        public bool AutoStartWhenConnecting { get; set; }

        private bool _enableSelsatiaFeaturesByDefault;
        public bool EnableSelsatiaFeaturesByDefault
        {
            get => _enableSelsatiaFeaturesByDefault;
            // Copies the value into the library's GlobalSettings, both when the UI sets it and
            // when Load deserializes it.
            set
            {
                _enableSelsatiaFeaturesByDefault = value;
                GlobalSettings.EnableSelsatiaFeaturesByDefault = _enableSelsatiaFeaturesByDefault;
            }
        }

        public bool ClearLogFilesOnNextClose { get; set; }

        public bool ShowOnlyActiveConnectors { get; set; }

        public bool AutoReconnect { get; set; }

        public bool ExtendedLogging
        {
            get => _extendedLogging;
            // Switches the log4net root level between Debug and Info and raises the
            // configuration-changed event so the change takes effect; the SDA library gets the
            // same flag.
            set
            {
                _extendedLogging = value;

                ((Hierarchy)LogManager.GetRepository()).Root.Level = _extendedLogging ? Level.Debug : Level.Info;
                ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);

                // also forward to library
                SdaClient.SetExtendedLogging(_extendedLogging);
            }
        }

        public bool SavePasswordOfLastUser { get; set; }

        public bool EnableEtsAccessForLan { get; set; }

        public void Save()
        {
            // FileMode.Create truncates an existing file, so each save replaces the whole content.
            using (FileStream fs = new FileStream(GetConfigFileName(), FileMode.Create, FileAccess.Write))
            {
                _serializer.Serialize(fs, this);
            }
        }

        private static string GetConfigFileName() => Path.Combine(ServiceIdSettings.LocalAppDataPath, "user.config");
        private static string GetPwFileName() => Path.Combine(ServiceIdSettings.LocalAppDataPath, "last.config");

        public static UserSettings Default
        {
            get
            {
                return GetSettingsWithCache();
            }
        }

        public static UserSettings GetSettingsWithCache()
        {
            if (_cachedSettings != null)
            {
                return _cachedSettings;
            }

            SaveCache();

            _cachedSettings = Load();
            // Load returns null when the file is missing or cannot be read, so the defaults of a
            // new instance are used.
            if (_cachedSettings == null)
            {
                _cachedSettings = new UserSettings();
            }

            return _cachedSettings;
        }

        public static UserSettings Load()
        {
            // Deserialize
            string fileName = GetConfigFileName();

            if (!File.Exists(fileName))
            {
                return null;
            }

            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    return (UserSettings)_serializer.Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                // The exception message is logged and the caller falls back to defaults; the
                // unreadable file stays until the next Save overwrites it.
                Loggers.Connection.ErrorFormat("failed to load user.config, using default: " + ex.Message);
                return null;
            }
        }

        public static void SaveCache()
        {
            _cachedSettings?.Save();
        }

        public static void SavePassword(string password)
        {
            // The file holds the Base64 text of the DPAPI-protected UTF-16 password.
            File.WriteAllText(GetPwFileName(), SecureIt.EncryptString(SecureIt.ToSecureString(password)));
        }

        public static string ReadPassword()
        {
            // Stays empty when no file exists. If the file cannot be decrypted, DecryptString
            // gives an empty SecureString, so the result is again empty.
            string lastUserPassword = string.Empty;

            if (File.Exists(GetPwFileName()))
            {
                lastUserPassword = SecureIt.ToInsecureString(SecureIt.DecryptString(File.ReadAllText(GetPwFileName())));
            }

            return lastUserPassword;
        }

        public static void ClearSavedPassword()
        {
            // Called from App.OnExit when SavePasswordOfLastUser is off.
            if (File.Exists(GetPwFileName()))
            {
                File.Delete(GetPwFileName());
            }
        }
    }
}
