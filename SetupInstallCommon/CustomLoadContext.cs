/*
 * A collectible load context that resolves managed references from the dependency folders in
 * order, then the main DLL's folder. Otherwise it returns null, so the default context resolves
 * them. Native libraries are looked up only in two fixed subfolders of the main folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace SetupInstallCommon;

public class CustomLoadContext : AssemblyLoadContext
{
    private readonly string _mainDir;
    private readonly string[] _dependencyDirs;
    private readonly string[] _nativeSearchPaths;

    public CustomLoadContext(string contextName, string mainDllPath, string[] dependencyDirs) : base(contextName, isCollectible: true)
    {
        _mainDir = Path.GetDirectoryName(mainDllPath);
        // Only the win-x64 layouts are searched, whatever the process architecture.
        _nativeSearchPaths = new[]
        {
            Path.Combine(_mainDir, "runtimes", "win-x64", "native"),
            Path.Combine(_mainDir, "x64")
        };
        _dependencyDirs = dependencyDirs;
    }

    protected override Assembly Load(AssemblyName assemblyName)
    {
        // 1. 의존성 디렉터리들에서 DLL 찾기
        foreach (var dir in _dependencyDirs)
        {
            var candidate = Path.Combine(dir, $"{assemblyName.Name}.dll");
            if (File.Exists(candidate))
                return LoadFromAssemblyPath(candidate);
        }

        // 2. 메인 폴더에서 찾기
        var mainPath = Path.Combine(_mainDir, $"{assemblyName.Name}.dll");
        if (File.Exists(mainPath))
            return LoadFromAssemblyPath(mainPath);

        // 3. 못 찾으면 null -> 기본 컨텍스트에서 찾도록
        return null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        foreach (var searchDir in _nativeSearchPaths)
        {
            var candidate = Path.Combine(searchDir, unmanagedDllName);
            // A bare name gets the extension: "foo" becomes "foo.dll", while "foo.DLL" is kept as
            // it is.
            if (!candidate.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                candidate += ".dll";

            if (File.Exists(candidate))
            {
                return LoadUnmanagedDllFromPath(candidate);
            }
        }
        // Zero lets the runtime fall back to its default native library probing.
        return IntPtr.Zero;
    }

}
