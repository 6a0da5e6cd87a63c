/*
 * Holds what AssemblyLoadUtils needs to launch a method: the DLL path, type, constructor and call
 * arguments, load-context name and STA choice, all fixed at construction.
 */
#nullable enable

using System.Runtime.Loader;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.Converters;
using YamlDotNet.Serialization.NamingConventions;

namespace SetupInstallCommon;

public class AssemblyStartConfig(
    string? dllPath,
    string? typeName,
    object[]? typeConstructorArgs,
    string? methodName,
    string contextName,
    object? []? launchArgs, bool useSTAThread) 
{
    /// <summary>
    /// No constructor parameter sets this, so async results are always awaited.
    /// </summary>
    public bool WaitForCompleteIfAsync { get; } = true;
    public string? DllPath { get; } =  dllPath;
    public string? TypeName { get; } = typeName;
    public object [] ? TypeConstructorArgs { get; } = typeConstructorArgs;
    public string? MethodName { get; } = methodName;
    public string ContextName { get; } = contextName;
    public object? []? LaunchArgs { get; } = launchArgs;
    public bool UseSTAThread { get; } = useSTAThread;
}
