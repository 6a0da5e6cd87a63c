/*
 * Base class for launching one installed version of a component. Subclasses supply the DLL, type,
 * method, context name, version and arguments, and Launch turns them into an AssemblyStartConfig
 * for AssemblyLoadUtils. Versions sit under <programs
 * path>/<ComponentName>/<version>/<StartDllName>.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace SetupInstallCommon
{
    public abstract class ComponentLauncher
    {
        #region Abstraction methods;

        protected abstract string StartDllName { get; }
        protected abstract string StartTypeName { get; }
        protected abstract string StartMethodName { get; }
        protected abstract string ContextName { get; }
        protected abstract Version CurrentVersion { get; }
        protected abstract object[] LaunchArgs { get; }
        protected abstract string ComponentName { get; }

        #endregion
        protected ComponentLauncher()
        {}
        
        protected virtual bool UseSTAThread => false;
        public async Task<int> Launch(Logger logger)
        {
            // GenerateComponentConfig runs outside the launcher's try block, so a missing install
            // throws FileNotFoundException to the caller instead of returning 1.
            var config = GenerateComponentConfig();
            return await AssemblyLoadUtils.LaunchFromStartConfigAsync(config, logger);

        }
        public bool ValidateVersionInstallation(Version version)
        {
            string path = GetPathToVersion(version);
            if (!Directory.Exists(path))
                return false;

            return File.Exists(Path.Combine(path, StartDllName));
        }
        public string GetPathToVersion(Version version)
        {
            // Version.ToString prints only the parts that were set: version 1.2.3 gives folder
            // "1.2.3", and version 1.2 gives "1.2".
            return Path.Combine(GetInstallFolder(), version.ToString());
        }
        public string GetInstallFolder()
        {
            // The base path is derived from the running executable's location.
            var path = Util.GetProgramsPath(Util.GetInstallLocationFromAgentPath(Environment.ProcessPath!), true);
            return Path.Combine(path, ComponentName);
        }

        public Version GetCurrentVersion()
        {
            return CurrentVersion;
        }

        protected virtual AssemblyStartConfig GenerateComponentConfig()
        {
            string versionInstallPath = GetPathToVersion(CurrentVersion);

            if (!Path.Exists(versionInstallPath))
            {
                throw new FileNotFoundException(
                    $"The component ( Start dll ${StartDllName} ) version {CurrentVersion} is not installed.");
            }

            string fullDllPath = Path.Combine(versionInstallPath, StartDllName);

            if (!File.Exists(fullDllPath))
            {
                throw new FileNotFoundException(
                    $"Could not find dll {StartDllName} for version {CurrentVersion} installation may be corrupted.");
            }

            return new AssemblyStartConfig(fullDllPath,
                StartTypeName, StartTypeConstructorArgs, StartMethodName, ContextName, LaunchArgs, UseSTAThread);
        }
        
        /// <summary>
        /// Defaults to no arguments, so the start type needs a parameterless constructor unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual object[] StartTypeConstructorArgs { get; } = [];
    }
}
