// Replaces the maker's SdaClientProtocolProxies.Settings.UsernameSettings: what is kept per portal
// user, in usernames.config in the settings folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SdaClientProtocolProxies.Settings
{
    public class UsernameSettings
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<UsernameSetting>));

        private static UsernameSettings _settings;

        private List<UsernameSetting> _entries = new List<UsernameSetting>();

        public static UsernameSettings Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new UsernameSettings();
                    if (File.Exists(FileName))
                    {
                        using (var stream = File.OpenRead(FileName))
                        {
                            _settings._entries = (List<UsernameSetting>)Serializer.Deserialize(stream);
                        }
                    }
                }
                return _settings;
            }
        }

        /// <summary>
        /// An entry is made when the user has none.
        /// </summary>
        public UsernameSetting this[string userName]
        {
            get
            {
                var entry = GetSettings(userName);
                if (entry == null)
                {
                    entry = new UsernameSetting { UserName = userName };
                    _entries.Add(entry);
                }
                return entry;
            }
        }

        public UsernameSetting GetSettings(string userName)
        {
            return _entries.FirstOrDefault(e => string.Equals(e.UserName, userName, StringComparison.OrdinalIgnoreCase));
        }

        public static void Save()
        {
            using (var stream = File.Create(FileName))
            {
                Serializer.Serialize(stream, Settings._entries);
            }
        }

        private static string FileName => Path.Combine(ServiceIdSettings.LocalAppDataPath, "usernames.config");
    }

    public class UsernameSetting
    {
        public string UserName { get; set; }

        [XmlIgnore]
        public ServiceId LastUsedId { get; set; }

        [XmlElement("LastUsedId")]
        public string LastUsedIdText
        {
            get => LastUsedId?.Id;
            set => LastUsedId = value == null ? null : new ServiceId(value, true);
        }
    }
}
