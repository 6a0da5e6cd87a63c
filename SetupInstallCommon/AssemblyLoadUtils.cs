/*
 * Runs one method from an assembly inside a collectible load context and turns the outcome into an
 * exit code. LaunchFromStartConfigAsync loads the configured DLL and preloads the other DLLs in
 * its folder through LoadAllDllFromDirectory. It then invokes the method on the caller's thread or
 * a new STA thread, awaits a returned Task, and unloads the context at the end. Failures are
 * logged and reported as 1 rather than thrown.
 */
#nullable enable

using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Reflection;
using System.Threading.Tasks;
using NLog;

namespace SetupInstallCommon;

public static class AssemblyLoadUtils
{
    /// <summary>
    /// Launch method based on AssemblyStartConfig
    /// </summary>
    /// <param name="config"></param>
    /// <param name="logger"></param>
    /// <returns></returns>
    public static async Task<int> LaunchFromStartConfigAsync(AssemblyStartConfig config, Logger logger)
    {
        // The DLL's own folder is the only dependency directory, so CustomLoadContext resolves
        // references from there first.
        var alc = new CustomLoadContext(config.ContextName, config.DllPath!, new string[]
            { Path.GetDirectoryName(config.DllPath)! });
        try
        {
            var asm = alc.LoadFromAssemblyPath(config.DllPath!);
            // With throwOnError true, GetType throws for an unknown name, and the catch below
            // turns that into exit code 1.
            var type = asm.GetType(config.TypeName!, true)
                    ?? throw new ArgumentException($"Type '{config.TypeName}' not found!");

            LoadAllDllFromDirectory(Path.GetDirectoryName(config.DllPath!) ?? string.Empty, alc, config.DllPath!,
                logger);

            // Searches public and private, static and instance methods; several overloads with
            // this name throw AmbiguousMatchException, caught below.
            var method = type.GetMethod(config.MethodName!,
                             BindingFlags.Public | BindingFlags.NonPublic |
                             BindingFlags.Static | BindingFlags.Instance)
                         ?? throw new ArgumentException($"Method '{config.MethodName}' not found!");


            var target = method.IsStatic ? null : Activator.CreateInstance(type, config.TypeConstructorArgs);

            object? result = null;
            if (config.UseSTAThread)
            {
                Exception? threadException = null;
                // An exception cannot cross threads, so the thread stores it and the caller
                // rethrows it with its original stack after Join.
                var thread = new System.Threading.Thread(() =>
                {
                    try { result = method.Invoke(target, config.LaunchArgs); }
                    catch (Exception e) { threadException = e; }
                });
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                thread.Join();
                if (threadException != null)
                    ExceptionDispatchInfo.Capture(threadException).Throw();
            }
            else
            {
                result = method.Invoke(target, config.LaunchArgs);
            }

            // Wait for async completion
            if (config.WaitForCompleteIfAsync && result is Task task)
            {
                await task; // ← Wait till finishing async method.

                // A Task<int> finishing with 5 gives 5. A method returning 3 gives 3. A void
                // method, or any result that is not an int, gives 0.
                var resultProperty = task.GetType().GetProperty("Result");
                if (resultProperty != null)
                {
                    result = resultProperty.GetValue(task);
                }
                else
                {
                    result = null;
                }
            }

            return result is int i ? i : 0;
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"Failed to launch, or error running from dll context: {config.ContextName}");
            return 1;
        }
        finally
        {
            // The context unloads only once nothing references its assemblies; the forced
            // collection and finalizer wait let that happen here.
            alc.Unload();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Native DLLs fail with BadImageFormatException and are skipped silently; other load failures
    /// are only logged.
    /// </summary>
    public static void LoadAllDllFromDirectory(string directoryPath, CustomLoadContext alc, string mainDllPath,
        Logger logger)
    {
        foreach (var path in Directory.GetFiles(directoryPath, "*.dll"))
        {
            if (path == mainDllPath) continue;

            try
            {
                var asm = alc.LoadFromAssemblyPath(path);
                // Reference-only 이면 건너뛰기
                if (asm.GetCustomAttributes(typeof(System.Runtime.CompilerServices.ReferenceAssemblyAttribute), false)
                        .Length > 0)
                {
                    logger.Trace($"Skipping reference assembly: {path}");
                }
            }
            catch (BadImageFormatException)
            {
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Failed to load dependency DLL: {path}");
            }
        }
    }
}
