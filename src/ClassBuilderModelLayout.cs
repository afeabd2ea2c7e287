namespace CECommon;

/// <summary>
/// Resolves the folders and files of a model root: &lt;root&gt;/models/&lt;version&gt; holds one
/// model version, with its training manifest beside the onnx folder.
/// </summary>
public static class ClassBuilderModelLayout
{
    public static string ResolveModelsFolder(string root) => Path.Combine(root, "models");

    public static string ResolveActiveModelFolder(string root, string version) =>
        Path.Combine(ResolveModelsFolder(root), version);

    /// <summary>
    /// Returns the training manifest of a model folder, or null when it has none.
    /// </summary>
    public static string? ResolveManifestPath(string modelFolder)
    {
        string manifestPath = Path.Combine(modelFolder, "manifest.json");
        return File.Exists(manifestPath) ? manifestPath : null;
    }
}
