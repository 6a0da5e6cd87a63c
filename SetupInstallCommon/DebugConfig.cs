using System;
using System.IO;
using System.Runtime.CompilerServices;
using NLog;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

#nullable enable

namespace SetupInstallCommon;

/// <summary>
/// YAML-loaded debug config
/// </summary>
/// <example>
/// <code>
/// debug:
///   installer:
///     showInstallerLocationPopup: true
///     rollback:
///       validateInstallFootprint: false
///   shared:
///     openLinkOnError: https://www.google.com
///   agent: {}
/// </code>
/// </example>
public record DebugConfig
{
    /// <summary>
    /// path to debug config file. Won't be set by Yaml and will be set by argument.
    /// Can help about write-back
    /// </summary>
    [YamlIgnore] public string? DebugConfigFilePath { get; set; } = null;
    public InstallerDebugConfig Installer { get; set; } = new();
    public AgentDebugConfig Agent { get; set; } = new();
    public SharedDebugConfig Shared { get; set; } = new();

    /// <summary>
    /// Never throws: a null, empty, missing or unreadable path all yield defaults.
    /// </summary>
    public static DebugConfig Load(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return new DebugConfig();

        var logger = LogManager.GetLogger("InstallerDefaultLogger");

        if (!File.Exists(path))
        {
            logger.Warn($"Debug config {path} is not found. Use default values.");
            return new DebugConfig();
        }

        try
        {
            var yaml = File.ReadAllText(path);
            // Keys match property names in any case, as in the lower-case example, and keys
            // this version does not know are skipped.
            var deserializer = new DeserializerBuilder()
                .WithCaseInsensitivePropertyMatching()
                .IgnoreUnmatchedProperties()
                .Build();

            // The documented form nests the sections under a "debug" root; a file without it is
            // read as it is.
            var result = deserializer.Deserialize<DebugConfigFile>(yaml)?.Debug ?? deserializer.Deserialize<DebugConfig>(yaml);
            // Set after deserialization because the property is YamlIgnored.
            result.DebugConfigFilePath = path;
            logger.Info($"Loaded debug config: {result}");
            return result;
        }
        catch (Exception)
        {
            logger.Error($"Failed to load debug config from {path}. Use default values.");
            return new DebugConfig();
        }
    }

    private record DebugConfigFile
    {
        public DebugConfig? Debug { get; set; }
    }

    /// <summary>
    /// Null properties are omitted; DebugConfigFilePath is never written because it is ignored.
    /// </summary>
    public void WriteToFile(string path)
    {
        var serializer = new SerializerBuilder()
            .ConfigureDefaultValuesHandling(
                DefaultValuesHandling.OmitNull
            )
            .Build();
        var yaml = serializer.Serialize(this);

        File.WriteAllText(path, yaml);
    }
}
