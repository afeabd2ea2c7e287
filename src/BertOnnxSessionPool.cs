/*
 * Keys a small shared cache of BERT ONNX classifiers by a SHA-256 hash over the model folder's
 * file stamps and the option values. Acquire computes that key through CreateIdentity, then asks
 * the cache for a lease. It supplies a factory that builds and initializes a classifier, which
 * runs only when the cache invokes it. Every value is written in a length-prefixed,
 * culture-invariant form, so equal settings give equal keys on any machine.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace GarbeTix;

/// <summary>
/// Shares BERT ONNX classifier instances across callers in one consuming process.
/// </summary>
/// <remarks>
/// Identity is the full model folder path plus the size and last write time of every file in it,
/// the inference settings, every threshold field, the active label selection and the identity of
/// the supplied session options object.
/// Progress callbacks are deliberately excluded because only the creating caller can use them.
/// </remarks>
internal static class BertOnnxSessionPool
{
    private const int MaximumRetainedModels = 2;

    /// <summary>
    /// The cache is created with a limit of MaximumRetainedModels, shared by every caller in the
    /// process.
    /// </summary>
    private static readonly RetainedResourceCache<TextClassifierBertOnnx> Cache = new(MaximumRetainedModels);

    internal static RetainedResourceCache<TextClassifierBertOnnx>.Lease Acquire(
        TextClassifierOnnxOptions options,
        IProgress<CECommon.Structures.ProgressMessage> progress,
        int processId)
    {
        ArgumentNullException.ThrowIfNull(options);
        var key = CreateIdentity(options);
        return Cache.Acquire(key, () =>
        {
            var model = new TextClassifierBertOnnx(options);
            // If Initialize returns false, the model is disposed before throwing, so the
            // half-built instance is not leaked. The exception then leaves through Cache.Acquire.
            if (model.Initialize(progress, processId))
            {
                return model;
            }
            model.Dispose();
            throw new InvalidOperationException("Failed to initialize BERT ONNX classifier");
        });
    }

    internal static string CreateIdentity(TextClassifierOnnxOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.LocalModelPath))
        {
            throw new ArgumentException("A local ONNX model path is required", nameof(options));
        }
        // Trailing separators are trimmed and the path is upper-cased, so "models\bert\" and
        // "MODELS\bert" produce the same key.
        var folder = Path.GetFullPath(options.LocalModelPath).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var value = new StringBuilder(folder.ToUpperInvariant());
        if (Directory.Exists(folder))
        {
            // OrderBy is stable, so files with the same name in different subfolders keep their
            // enumeration order.
            foreach (var file in new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories)
                .OrderBy(static file => file.Name, StringComparer.OrdinalIgnoreCase))
            {
                AppendFileStamp(value, file);
            }

            // These two files are stamped again even if already listed; when one is missing, its
            // length and time are written as -1, so its absence still changes the key.
            AppendFileStamp(value, new FileInfo(Path.Combine(folder, "tokenizer.json")));
            AppendFileStamp(value, new FileInfo(Path.Combine(folder, "config.json")));
        }
        Append(value, options.InferenceChunks);
        Append(value, options.InferenceBatchSize);
        Append(value, options.BestT);
        Append(value, options.WindowStrategy);
        Append(value, options.DocumentPooling);
        Append(value, options.FirstWindowWeight);
        Append(value, options.UnknownStrategy);
        Append(value, options.UsePerTypeThresholds);
        Append(value, options.UseMarginThresholds);
        Append(value, options.UseErrorGuard);
        Append(value, options.GlobalThreshold);
        Append(value, options.GlobalMarginThreshold);
        Append(value, options.EnergyThreshold);
        // A null label list and an empty one append nothing, so both give the same key.
        if (options.ActiveLabels != null)
        {
            foreach (var label in options.ActiveLabels.OrderBy(
                static label => label,
                StringComparer.OrdinalIgnoreCase))
            {
                // Labels are upper-cased, so selections differing only by case share one
                // classifier.
                Append(value, label.ToUpperInvariant());
            }
        }
        foreach (var (label, threshold) in options.PerLabelThresholds.OrderBy(
            static pair => pair.Key,
            StringComparer.OrdinalIgnoreCase))
        {
            Append(value, label.ToUpperInvariant());
            Append(value, threshold);
        }
        foreach (var (label, threshold) in options.PerLabelMarginThresholds.OrderBy(
            static pair => pair.Key,
            StringComparer.OrdinalIgnoreCase))
        {
            Append(value, label.ToUpperInvariant());
            Append(value, threshold);
        }
        foreach (var (label, threshold) in options.PerLabelErrorGuardThresholds.OrderBy(
            static pair => pair.Key,
            StringComparer.OrdinalIgnoreCase))
        {
            Append(value, label.ToUpperInvariant());
            Append(value, threshold);
        }
        if (options.SessionOptions != null)
        {
            // This is the reference-based hash, so two separate but identically configured objects
            // usually yield different keys.
            Append(value, RuntimeHelpers.GetHashCode(options.SessionOptions));
        }
        // Hashing gives a fixed 64-character hex key however many files were stamped.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value.ToString()));
        return Convert.ToHexString(bytes);
    }

    private static void AppendFileStamp(StringBuilder value, FileInfo file)
    {
        // Refresh makes Exists, Length and LastWriteTimeUtc reflect the disk at this moment.
        file.Refresh();
        Append(value, file.FullName.ToUpperInvariant());
        Append(value, file.Exists ? file.Length : -1L);
        Append(value, file.Exists ? file.LastWriteTimeUtc.Ticks : -1L);
    }

    private static void Append(StringBuilder value, object? item)
    {
        // "R" and the invariant culture keep numbers locale-independent, so 0.5 is always "0.5",
        // never "0,5".
        var text = item switch
        {
            null => "<null>",
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            float number => number.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => item.ToString() ?? string.Empty
        };
        // The length prefix keeps items unambiguous: "ab" then "c" gives "|2:ab|1:c", while "a"
        // then "bc" gives "|1:a|2:bc".
        value.Append('|').Append(text.Length).Append(':').Append(text);
    }
}
