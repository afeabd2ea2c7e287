/*
 * Opens one model version for inference and holds it until disposal. If the models folder's
 * .activation.lock exists, the constructor first opens it for read, then refuses to continue while
 * .activation.json exists. It then resolves the version folder, loads its options and acquires a
 * pooled session lease. Predict and PredictBatch forward to the leased classifier. Dispose
 * releases the lease and then the lock handle.
 */
using System.Collections.Concurrent;
using CECommon.Structures;

namespace GarbeTix;

/// <summary>
/// Holds one shared, reference-counted ONNX session for the active/versioned model.
/// </summary>
public sealed class BertModelSnapshot : IDisposable
{
    private readonly RetainedResourceCache<TextClassifierBertOnnx>.Lease lease;
    /// <summary>
    /// While this handle is open with only read sharing, other attempts to open the lock file for
    /// writing fail.
    /// </summary>
    private readonly FileStream? publicationLease;
    private readonly TextClassifierOnnxOptions options;

    public string Folder { get; }
    /// <summary>
    /// Recomputed on every access. Files are rehashed only when their stamps changed, and an
    /// IOException is thrown if a file changes while being read.
    /// </summary>
    public string ContentIdentity => BertModelIdentity.Compute(Folder, options);
    /// <summary>
    /// Returns a new ordinal-sorted copy on each access, or an empty array when no active-label set
    /// was configured.
    /// </summary>
    public string[] ActiveLabels => options.ActiveLabels is null
        ? Array.Empty<string>()
        : options.ActiveLabels.Order(StringComparer.Ordinal).ToArray();

    public BertModelSnapshot(string root, string version, IProgress<ProgressMessage>? progress = null, int processId = 0)
    {
        // The version must be a single path segment: blank values, "a/b", "." and ".." are
        // rejected before any file access.
        if (string.IsNullOrWhiteSpace(version) || version != Path.GetFileName(version) || version is "." or "..")
            throw new ArgumentException("Select an active or fixed model version.", nameof(version));
        string activationLock = Path.Combine(CECommon.ClassBuilderModelLayout.ResolveModelsFolder(root), ".activation.lock");
        // The lock handle is taken before the interrupted-activation check and the folder
        // resolution, so those steps run with the handle already held.
        if (File.Exists(activationLock))
            publicationLease = new FileStream(activationLock, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (File.Exists(Path.Combine(CECommon.ClassBuilderModelLayout.ResolveModelsFolder(root), ".activation.json")))
                throw new IOException("Model activation was interrupted. Open ClassBuilder and recover this model root before inference.");
            Folder = CECommon.ClassBuilderModelLayout.ResolveActiveModelFolder(root, version);
            options = BertModelSettings.Load(root, Folder);
            lease = BertOnnxSessionPool.Acquire(options, progress, processId);
        }
        catch
        {
            // A constructor that throws leaves no object to dispose, so the lock handle is
            // released here before rethrowing.
            publicationLease?.Dispose();
            throw;
        }
    }

    /// <summary>Classify one text.</summary>
    public IReadOnlyList<ClassificationResultOnnx> Predict(string text,
        IProgress<ProgressMessage>? progress = null, int processId = 0)
        => lease.Resource.ClassifyText(text, progress, processId).Take(5).ToArray();

    /// <summary>Classify multiple texts in one GPU/CPU batch.</summary>
    public IReadOnlyList<List<ClassificationResultOnnx>> PredictBatch(IReadOnlyList<string> texts,
        IProgress<ProgressMessage>? progress = null, int processId = 0)
        => lease.Resource.ClassifyTexts(texts, progress, processId);

    /// <summary>
    /// Delegates to the native runtime loader so callers can load it before constructing any
    /// snapshot.
    /// </summary>
    public static void PreloadNative() => OnnxRuntimeNativeLoader.EnsureLoaded();

    /// <summary>
    /// The session lease is returned to the pool before the lock handle is released.
    /// </summary>
    public void Dispose()
    {
        lease.Dispose();
        publicationLease?.Dispose();
    }
}
