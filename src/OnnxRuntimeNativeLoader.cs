/*
 * Loads the ONNX Runtime native libraries from explicit paths under the application's base folder,
 * once per process, under a lock. EnsureLoaded first preloads the Visual C++ runtime on Windows,
 * then loads onnxruntime_providers_shared if it is found, then onnxruntime itself, keeping both
 * handles in static fields. File names and the runtimes/<rid>/native probe folder are built from
 * the current OS and process architecture.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GarbeTix;

internal static class OnnxRuntimeNativeLoader
{
    private static readonly object _lock = new();
    private static bool _loaded;
    private static nint _providersSharedHandle;
    private static nint _onnxRuntimeHandle;

    public static void EnsureLoaded()
    {
        lock (_lock)
        {
            if (_loaded)
            {
                return;
            }

            var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            var onnxFileName = GetPlatformLibraryFileName("onnxruntime");
            var onnxPath = FindNativeLibrary(onnxFileName);
            // Both paths are resolved before anything is loaded; the providers library is optional
            // and is loaded only when found.
            var providersSharedPath = FindNativeLibrary(GetPlatformLibraryFileName("onnxruntime_providers_shared"));

            try
            {
                if (isWindows)
                {
                    NativeDependencyPreloader.LoadSystemVisualCppRuntime();
                }

                if (providersSharedPath is not null)
                {
                    _providersSharedHandle = NativeLibrary.Load(providersSharedPath);
                }

                // On Windows a missing onnxruntime is fatal. Elsewhere the method returns without
                // loading it and leaves _loaded false, so later calls search again.
                if (onnxPath is null)
                {
                    if (isWindows)
                    {
                        throw new FileNotFoundException(
                            $"Could not find {onnxFileName} in '{AppContext.BaseDirectory}' or its runtime asset folders.");
                    }

                    return;
                }

                // Explicit loading prevents ONNX Runtime's managed loader from choosing another
                // onnxruntime.dll through PATH or from evaluating a mismatched probing order.
                _onnxRuntimeHandle = NativeLibrary.Load(onnxPath);
                _loaded = true;
            }
            catch (Exception ex)
            {
                // Every failure in the try is rewrapped here, including the FileNotFoundException
                // above and any failure from the Visual C++ preload. The message names the path
                // that was tried, or the base folder when none was found.
                throw new InvalidOperationException(
                    $"Failed to load ONNX Runtime native library from '{onnxPath ?? AppContext.BaseDirectory}'. " +
                    $"Check that the matching {onnxFileName} and its runtime dependencies are available.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Example: "onnxruntime" becomes onnxruntime.dll on Windows, libonnxruntime.dylib on macOS and
    /// libonnxruntime.so on any other OS.
    /// </summary>
    private static string GetPlatformLibraryFileName(string baseName)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return $"{baseName}.dll";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return $"lib{baseName}.dylib";
        }

        return $"lib{baseName}.so";
    }

    /// <summary>
    /// The base folder is tried before the runtime-specific folder. On Linux x64 the second
    /// candidate is &lt;base&gt;/runtimes/linux-x64/native/libonnxruntime.so.
    /// </summary>
    private static string? FindNativeLibrary(string fileName)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var runtimeIdentifier = GetRuntimeIdentifier();
        var candidates = new List<string> { Path.Combine(baseDirectory, fileName) };

        if (runtimeIdentifier is not null)
        {
            candidates.Add(Path.Combine(baseDirectory, "runtimes", runtimeIdentifier, "native", fileName));
        }

        return candidates.FirstOrDefault(File.Exists);
    }

    private static string? GetRuntimeIdentifier()
    {
        var osPrefix = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "win"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? "linux"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "osx"
                    : null;
        if (osPrefix is null)
        {
            return null;
        }

        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            _ => null
        };

        // Any other OS or architecture, such as 32-bit Arm, gives null, which limits the search to
        // the base folder.
        return architecture is null ? null : $"{osPrefix}-{architecture}";
    }
}
