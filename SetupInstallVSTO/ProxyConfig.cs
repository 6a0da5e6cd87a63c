using NLog;
using SetupInstallCommon;
using YamlDotNet.Serialization;

namespace SetupInstallVSTO
{
    /// <summary>
    /// The proxy settings of an installation, kept in ProxyConfig.yaml in the DrasaTor data folder
    /// so that the agent and later installer runs can use them.
    /// </summary>
    public class ProxyConfig
    {
        public bool UseProxy { get; set; }
        public string? Address { get; set; }
        public string? Account { get; set; }

        private string? Password { get; set; }

        /// <summary>
        /// For the YAML reader.
        /// </summary>
        public ProxyConfig()
        {
        }

        public ProxyConfig(string? password)
        {
            Password = password;
        }

        public string? GetPassword()
        {
            return Password;
        }

        public void Save(Util.InstallerLocation location)
        {
            var path = Util.GetProxyConfigFilePath(location, true);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var serializer = new SerializerBuilder().IncludeNonPublicProperties().Build();
            File.WriteAllText(path, serializer.Serialize(this));
        }

        /// <summary>
        /// Returns null when there is no file, or when it cannot be read.
        /// </summary>
        public static ProxyConfig? Load(Util.InstallerLocation location, Logger logger)
        {
            var path = Util.GetProxyConfigFilePath(location, true);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var deserializer = new DeserializerBuilder().IncludeNonPublicProperties().Build();
                return deserializer.Deserialize<ProxyConfig>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to load the proxy config.");
                return null;
            }
        }
    }
}
