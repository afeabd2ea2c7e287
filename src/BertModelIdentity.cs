/*
 * Produces a lowercase hex SHA-256 identity from two parts: a digest of every file under the model
 * folder's "onnx" subfolder, and a JSON form of the inference options. Two calls give the same
 * identity only when both the file bytes and those option values match. Per-file digests are
 * cached by path together with a stamp of length, last-write ticks and creation ticks. A file is
 * hashed again only when that stamp changes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GarbeTix;

/// <summary>Stable identity for BERT/ONNX model bytes.</summary>
public static class BertModelIdentity
{
    /// <summary>
    /// One lock guards both cache lookups and hashing, so concurrent Compute calls hash files one
    /// at a time.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keys are file paths compared case-insensitively. Each value pairs the stamp seen before
    /// hashing with the hex digest.
    /// </summary>
    private static readonly Dictionary<string, (string Stamp, string Digest)> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static string Compute(string modelFolder, TextClassifierOnnxOptions options)
    {
        // Ordinal sorting makes the joined string independent of the order in which the file
        // system lists files.
        string[] files = Directory.GetFiles(Path.Combine(modelFolder, "onnx"), "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .ToArray();
        // Each line reads "relative/path:hexdigest", with backslashes turned into forward slashes.
        // The same tree therefore yields the same text on any path-separator style.
        string fileDigest = string.Join("\n", files.Select(file => Path.GetRelativePath(modelFolder, file).Replace('\\', '/') + ":" + Hash(file)));
        // Label sets and per-label dictionaries are sorted so that hash-set and dictionary
        // iteration order cannot change the JSON. LocalModelPath and VerboseLogging are not part
        // of the identity.
        string recipe = JsonSerializer.Serialize(new
        {
            options.InferenceChunks,
            options.InferenceBatchSize,
            options.BestT,
            options.WindowStrategy,
            options.DocumentPooling,
            options.FirstWindowWeight,
            ActiveLabels = options.ActiveLabels is null ? null : options.ActiveLabels.Order(StringComparer.Ordinal).ToArray(),
            options.UnknownStrategy,
            options.UsePerTypeThresholds,
            options.UseMarginThresholds,
            options.UseErrorGuard,
            options.GlobalThreshold,
            options.GlobalMarginThreshold,
            options.EnergyThreshold,
            PerLabelThresholds = options.PerLabelThresholds.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(),
            PerLabelMarginThresholds = options.PerLabelMarginThresholds.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(),
            PerLabelErrorGuardThresholds = options.PerLabelErrorGuardThresholds.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(),
        });
        return Digest(System.Text.Encoding.UTF8.GetBytes(fileDigest + "\n" + recipe));
    }

    private static string Hash(string file)
    {
        static string Stamp(string path)
        {
            var info = new FileInfo(path);
            return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}:{info.CreationTimeUtc.Ticks}";
        }

        string before = Stamp(file);
        lock (Gate)
        {
            if (Cache.TryGetValue(file, out var cached) && cached.Stamp == before)
            {
                return cached.Digest;
            }

            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            string digest = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            // A changed stamp after hashing means the file was written during the read. The method
            // throws instead of caching a digest of mixed content.
            if (Stamp(file) != before)
            {
                throw new IOException("BERT model changed while its identity was being read.");
            }
            // Once the cache holds more than 256 entries, it is emptied completely before the new
            // entry is added.
            if (Cache.Count > 256)
            {
                Cache.Clear();
            }
            Cache[file] = (before, digest);
            return digest;
        }
    }

    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
