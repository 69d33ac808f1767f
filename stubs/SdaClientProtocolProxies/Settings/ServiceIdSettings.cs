// Replaces the maker's SdaClientProtocolProxies.Settings.ServiceIdSettings: the settings of one
// connector id, kept as <id>.config in the edition's settings folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SdaClientProtocolProxies.Settings
{
    public class ServiceIdSettings
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ServiceIdSettings));

        private static readonly Dictionary<string, ServiceIdSettings> Cache = new Dictionary<string, ServiceIdSettings>();

        public static string AppSpecificSettingsPath { get; set; }

        /// <summary>
        /// The settings folder, made when missing.
        /// </summary>
        public static string LocalAppDataPath
        {
            get
            {
                Directory.CreateDirectory(AppSpecificSettingsPath);
                return AppSpecificSettingsPath;
            }
        }

        public KnxIpProxySettings KnxIpSettings { get; set; } = new KnxIpProxySettings();

        public SelsatiaProxySettings SelsatiaSettings { get; set; } = new SelsatiaProxySettings();

        public TcpProxySettings TcpSettings { get; set; } = new TcpProxySettings();

        public ExternalCommandSettings ExternalCmdSettings { get; set; } = new ExternalCommandSettings();

        /// <summary>
        /// One instance per id; a missing or unreadable file gives the defaults.
        /// </summary>
        public static ServiceIdSettings GetSettingsWithCache(ServiceId serviceId)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(serviceId.Id, out var settings))
                {
                    try
                    {
                        using (var stream = File.OpenRead(GetFileName(serviceId.Id)))
                        {
                            settings = (ServiceIdSettings)Serializer.Deserialize(stream);
                        }
                    }
                    catch (Exception)
                    {
                        settings = new ServiceIdSettings();
                    }
                    Cache[serviceId.Id] = settings;
                }
                return settings;
            }
        }

        public static void SaveCache()
        {
            lock (Cache)
            {
                foreach (var entry in Cache)
                {
                    using (var stream = File.Create(GetFileName(entry.Key)))
                    {
                        Serializer.Serialize(stream, entry.Value);
                    }
                }
            }
        }

        private static string GetFileName(string id) => Path.Combine(LocalAppDataPath, id + ".config");
    }
}
