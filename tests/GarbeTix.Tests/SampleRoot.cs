using System.Text.Json.Nodes;

// The tests share the classifier pool and the shared classifier instance, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeTix.Tests;

/// <summary>
/// A copy of the sample model root in a temporary folder, which a test may change freely.
/// </summary>
internal sealed class SampleRoot : IDisposable
{
    public static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "sample");

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "garbetix-tests", Guid.NewGuid().ToString("N"));
    public string Folder => Path.Combine(Root, "models", "active");
    public string Onnx => Path.Combine(Folder, "onnx");

    public SampleRoot()
    {
        foreach (string file in Directory.GetFiles(Shipped, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(Root, Path.GetRelativePath(Shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>Writes a file given relative to the active model folder.</summary>
    public void Write(string relativePath, string text) => File.WriteAllText(Path.Combine(Folder, relativePath), text);

    /// <summary>Changes the benchmark manifest of the active model folder.</summary>
    public void EditBenchmark(Action<JsonObject> edit)
    {
        string path = Path.Combine(Folder, "benchmark-manifest.json");
        var manifest = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        edit(manifest);
        File.WriteAllText(path, manifest.ToJsonString());
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
