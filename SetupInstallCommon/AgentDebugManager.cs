/*
 * Holds debug overrides for three mock types (Agent, DrasaTorAlpha, DrasaTorHelper), taken from an
 * AgentDebugConfig: local file or folder paths, plus fake current and latest versions. Initialize
 * stores the config and rebuilds three per-type lookup tables from its non-null fields. The
 * getters answer from those tables and return null for a null type or for a type with no override.
 * GetMockLatestVersion picks the type from the last path segment of a URI, parsed by
 * GetMockFromString.
 */
namespace SetupInstallCommon
{
    public class AgentDebugManager
    {
        /// <summary>
        /// Returns false when Initialize was passed null, since Config is then null.
        /// </summary>
        public bool IsUnitTestMode => Config?.InUnitTestMode ?? false;

        /// <summary>
        /// Starts as an empty config and is replaced whole by Initialize, which also accepts null.
        /// </summary>
        public AgentDebugConfig Config { get; private set; } = new AgentDebugConfig();

        /// <summary>
        /// These three tables are empty until Initialize runs, so before that every getter returns
        /// null and HasMockLocalPaths returns false.
        /// </summary>
        private readonly Dictionary<MockType, Version> _mockToCurrentVersion = new();

        private readonly Dictionary<MockType, Version> _mockToLatestVersion = new();

        private readonly Dictionary<MockType, string> _mockToLocalPath = new();

        public enum MockType
        {
            Agent,
            DrasaTorAlpha,
            DrasaTorHelper,
        }

        /// <summary>
        /// Paths are mapped before versions. If a version string is malformed, Version.Parse throws
        /// after Config and the path table have already been replaced.
        /// </summary>
        public void Initialize(AgentDebugConfig debugConfig)
        {
            Config = debugConfig;

            InitMockDownloadLocationMap();
            InitVersionMap();
        }

        public bool HasMockLocalPaths()
        {
            return _mockToLocalPath.Count > 0;
        }

        private void InitVersionMap()
        {
            // Clearing first lets Initialize be called more than once, because Dictionary.Add
            // throws on a key left over from an earlier call.
            _mockToCurrentVersion.Clear();
            _mockToLatestVersion.Clear();

            // Each config field gives at most one entry, and a null field leaves that type out of
            // the table. For example, "1.2.3" parses to 1.2.3, while text that is not two to four
            // numeric parts makes Version.Parse throw.
            if (Config?.MockCurrentAgentVersion != null)
            {
                _mockToCurrentVersion.Add(MockType.Agent, Version.Parse(Config.MockCurrentAgentVersion));
            }

            if (Config?.MockLatestAgentVersion != null)
            {
                _mockToLatestVersion.Add(MockType.Agent, Version.Parse(Config.MockLatestAgentVersion));
            }

            if (Config?.MockCurrentDrasaTorAlphaVersion != null)
            {
                _mockToCurrentVersion.Add(MockType.DrasaTorAlpha, Version.Parse(Config.MockCurrentDrasaTorAlphaVersion));
            }

            if (Config?.MockLatestDrasaTorAlphaVersion != null)
            {
                _mockToLatestVersion.Add(MockType.DrasaTorAlpha, Version.Parse(Config.MockLatestDrasaTorAlphaVersion));
            }

            if (Config?.MockCurrentHelperVersion != null)
            {
                _mockToCurrentVersion.Add(MockType.DrasaTorHelper, Version.Parse(Config.MockCurrentHelperVersion));
            }

            if (Config?.MockLatestHelperVersion != null)
            {
                _mockToLatestVersion.Add(MockType.DrasaTorHelper, Version.Parse(Config.MockLatestHelperVersion));
            }
        }

        private void InitMockDownloadLocationMap()
        {
            // This follows the same rebuild-from-empty rule as InitVersionMap. The Agent entry is
            // a file path, while DrasaTorAlpha gets a root path and DrasaTorHelper a folder.
            _mockToLocalPath.Clear();

            if (Config?.LocalAgentFilePath != null)
            {
                _mockToLocalPath.Add(AgentDebugManager.MockType.Agent, Config.LocalAgentFilePath);
            }

            if (Config?.LocalDrasaTorAlphaRootPath != null)
            {
                _mockToLocalPath.Add(AgentDebugManager.MockType.DrasaTorAlpha, Config.LocalDrasaTorAlphaRootPath);
            }

            if (Config?.LocalHelperFolder != null)
            {
                _mockToLocalPath.Add(AgentDebugManager.MockType.DrasaTorHelper, Config.LocalHelperFolder);
            }
        }

        /// <summary>
        /// A null type and a type with no mapped path both return null, so callers cannot tell the
        /// two cases apart.
        /// </summary>
        public string? GetMockDownloadLocation(MockType? requestedType)
        {
            if (requestedType == null)
            {
                return null;
            }

            if (_mockToLocalPath.TryGetValue((MockType)requestedType, out var path))
            {
                return path;
            }

            return null;
        }

        public Version? GetMockCurrentVersion(MockType? type)
        {
            if (type == null)
            {
                return null;
            }

            if (_mockToCurrentVersion.TryGetValue((MockType)type, out var version))
            {
                return version;
            }

            return null;
        }

        public Version? GetMockLatestVersion(Uri uri)
        {
            // The code uses the final path segment with slashes trimmed. For a URI ending in
            // "/DrasaTorHelper/", the segment "DrasaTorHelper/" becomes "DrasaTorHelper". A URI
            // with an empty path gives "", which does not parse, so the result is null.
            var rawType = uri.Segments[uri.Segments.Length - 1].Trim('/');

            var type = GetMockFromString(rawType);

            if (type == null)
            {
                return null;
            }

            if (_mockToLatestVersion.TryGetValue((MockType)type, out var version))
            {
                return version;
            }

            return null;
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here and also accepts numeric strings. For example, "1"
        /// parses as DrasaTorAlpha.
        /// </summary>
        public static MockType? GetMockFromString(string typeName)
        {
            // On failure this returns null rather than default(MockType), which would be Agent.
            if (Enum.TryParse<MockType>(typeName, out var type))
            {
                return type;
            }

            return null;
        }
    }
}
