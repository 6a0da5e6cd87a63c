/*
 * Starts the agent from its Debug build output when run inside the source tree. RunAgentCommand
 * walks up from the running executable's folder to the first ancestor whose path ends with the
 * project root folder name. It then joins the fixed relative path and DLL name. Finally it asks
 * AssemblyLoadUtils to run the configured start type and method with the command-line arguments,
 * and returns that int result.
 */
using System.Runtime.InteropServices;

using SetupInstallCommon;

namespace SetupInstallVSTO
{
  internal static class VSDebugAgentAssemblyLoader
  {
    private static readonly string s_startDllName = "DrasaTorAgent.dll";
    private static readonly string s_startTypeName = "Program";
    private static readonly string s_startMethodName = "<Main>$";
    private static readonly string s_contextName = "AgentContext";
    private static readonly string s_drasaTorProjectRootFolderName = "DrasaTorSetup";


    private static readonly List<string> s_rootFolderToDllLibraryPath =
    [
      "DrasaTorAgent",
      "bin",
      "Debug",
      "net10.0-windows",
      "win-x64"
    ];


    public static async Task<int> RunAgentCommand(string[] commandLineArgs, NLog.Logger logger)
    {
      string startFolder = Path.GetDirectoryName(Environment.ProcessPath);

      while (startFolder is not null)
      {
        // The check is case-insensitive and on the path string, so a folder whose name merely ends
        // with that text also matches.
        if (startFolder.EndsWith(s_drasaTorProjectRootFolderName, StringComparison.OrdinalIgnoreCase))
        {
          break;
        }

        DirectoryInfo d = new(startFolder);
        startFolder = d.Parent?.FullName;
      }

      // Reaching the drive root without a match leaves startFolder null.
      if (startFolder is null)
      {
        throw new InvalidOperationException("Unable to start agent from dll library. Could not find DrasaTorSetup folder in path. Ensure you are running from Visual Studio under the DrasaTorSetup repo.");
      }

      // For example, a root folder C:\src\DrasaTorSetup gives
      // C:\src\DrasaTorSetup\DrasaTorAgent\bin\Debug\net10.0-windows\win-x64\DrasaTorAgent.dll.
      string assemblyFullPath = Path.Combine([startFolder, ..CollectionsMarshal.AsSpan(s_rootFolderToDllLibraryPath), s_startDllName]);
      logger.Trace("Starting agent dll from path: " + assemblyFullPath);

      return await AssemblyLoadUtils.LaunchFromStartConfigAsync(new AssemblyStartConfig(assemblyFullPath, s_startTypeName, [], s_startMethodName, s_contextName, [commandLineArgs], false), logger);
    }
  }
}
