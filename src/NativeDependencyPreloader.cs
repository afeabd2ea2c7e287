/*
 * Preloads the Visual C++ runtime DLLs on Windows, searching the Windows system folder and then
 * the application folder for each. Every required file is looked up before any failure is
 * reported, and the optional ones are loaded only after that. Loaded handles are kept in a static
 * list, and a lock plus a flag stop a successful load from being repeated by concurrent or later
 * calls.
 */
using System.Runtime.InteropServices;

namespace GarbeTix;

/// <summary>
/// Loads optional OS-managed Visual C++ runtime files before ONNX Runtime. A missing CONCRT140
/// is intentionally tolerated; a partially updated runtime installation remains a fatal error
/// because ONNX Runtime requires those files as a versioned set.
/// </summary>
public static class NativeDependencyPreloader
{
    private static readonly object Lock = new();
    private static readonly List<nint> Handles = [];
    private static readonly string[] RequiredVisualCppRuntimeFiles =
    [
        "VCRUNTIME140.dll",
        "VCRUNTIME140_1.dll",
        "MSVCP140.dll",
        "MSVCP140_1.dll"
    ];
    private static readonly string[] OptionalVisualCppRuntimeFiles =
    [
        "CONCRT140.dll",
        "VCAMP140.dll"
    ];
    /// <summary>
    /// Set only after every required file has loaded; a throw leaves it false, so a later call
    /// searches and loads again.
    /// </summary>
    private static bool _visualCppRuntimeLoaded;

    public static void LoadSystemVisualCppRuntime()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        lock (Lock)
        {
            if (_visualCppRuntimeLoaded)
            {
                return;
            }

            var missingRequired = new List<string>();
            foreach (var fileName in RequiredVisualCppRuntimeFiles)
            {
                // The x86 Visual C++ runtime has no VCRUNTIME140_1.dll; only 64-bit code uses it.
                if (fileName == "VCRUNTIME140_1.dll" && RuntimeInformation.ProcessArchitecture == Architecture.X86)
                {
                    continue;
                }

                var runtimePath = FindSystemRuntimeFile(fileName);
                if (runtimePath is null)
                {
                    missingRequired.Add(fileName);
                    continue;
                }

                Handles.Add(NativeLibrary.Load(runtimePath));
            }

            // Missing required files are collected so that one exception names all of them; files
            // found before the throw stay loaded.
            if (missingRequired.Count > 0)
            {
                throw new FileNotFoundException(
                    "Required Visual C++ runtime files were not found in the Windows system or application directory: " +
                    string.Join(", ", missingRequired));
            }

            foreach (var fileName in OptionalVisualCppRuntimeFiles)
            {
                var runtimePath = FindSystemRuntimeFile(fileName);
                if (runtimePath is not null)
                {
                    Handles.Add(NativeLibrary.Load(runtimePath));
                }
            }

            _visualCppRuntimeLoaded = true;
        }
    }

    /// <summary>
    /// The system folder takes precedence over the application folder; null means neither holds the
    /// file.
    /// </summary>
    private static string? FindSystemRuntimeFile(string fileName)
    {
        var systemPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), fileName);
        if (File.Exists(systemPath))
        {
            return systemPath;
        }

        var applicationPath = Path.Combine(AppContext.BaseDirectory, fileName);
        return File.Exists(applicationPath) ? applicationPath : null;
    }
}
