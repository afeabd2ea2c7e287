/*
 * Checks that an on-disk ClassLocator model folder has the files and label metadata the rest of
 * the program expects, and turns it into a ClassLocatorModelContract. InspectActiveModelFolder
 * must run first: it resolves the paths, reads the ordered labels from onnx/config.json and
 * records an optional benchmark manifest. ValidateLabels then compares those labels with a
 * catalog. When a manifest was found, it also checks the manifest's label lists, thresholds and
 * recipe settings against both. Every label comparison is ordinal and case-insensitive, and each
 * list is first checked for entries that differ only by case. Problems surface as exceptions, and
 * JSON syntax errors are rewrapped as InvalidOperationException with the file path.
 */
using System.IO;
using System.Text.Json;

namespace GarbeTix;

public static class ClassLocatorModelContractInspector
{
    /// <summary>
    /// Extra label a model may carry beyond the catalog. ValidateLabels leaves it out of the
    /// catalog comparison, matching it case-insensitively, but the manifest's "labels" list is
    /// still compared against the full config label set including it.
    /// </summary>
    public const string UnknownLabel = "__unknown__";

    /// <summary>
    /// Resolves the folder and checks its required files in a fixed order, throwing on the first
    /// one missing, so the message names the earliest absent piece.
    /// </summary>
    public static ClassLocatorModelContract InspectActiveModelFolder(string activeModelFolder)
    {
        if (string.IsNullOrWhiteSpace(activeModelFolder))
        {
            throw new ArgumentException("ClassLocator active model folder is required.", nameof(activeModelFolder));
        }

        // A relative folder is resolved against the process's current directory, and every path in
        // the returned contract is built from this absolute form.
        var fullModelFolder = Path.GetFullPath(activeModelFolder);
        if (!Directory.Exists(fullModelFolder))
        {
            throw new DirectoryNotFoundException($"ClassLocator active model folder does not exist: '{fullModelFolder}'.");
        }

        var onnxFolder = Path.Combine(fullModelFolder, "onnx");
        if (!Directory.Exists(onnxFolder))
        {
            throw new DirectoryNotFoundException($"ClassLocator ONNX inference folder does not exist: '{onnxFolder}'.");
        }

        var modelPath = Path.Combine(onnxFolder, "model.onnx");
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"ClassLocator ONNX model file does not exist: '{modelPath}'.", modelPath);
        }

        var tokenizerPath = Path.Combine(onnxFolder, "tokenizer.json");
        if (!File.Exists(tokenizerPath))
        {
            throw new FileNotFoundException($"ClassLocator tokenizer does not exist: '{tokenizerPath}'.", tokenizerPath);
        }

        var configPath = Path.Combine(onnxFolder, "config.json");
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException($"ClassLocator label configuration does not exist: '{configPath}'.", configPath);
        }

        // Labels are read only after all file checks pass. The benchmark manifest sits in the
        // model folder itself, not under onnx, and its absence is not an error: the contract just
        // carries null and later manifest checks are skipped.
        var labels = ReadLabels(configPath);
        var benchmarkManifestPath = Path.Combine(fullModelFolder, "benchmark-manifest.json");
        return new ClassLocatorModelContract(
            fullModelFolder,
            onnxFolder,
            modelPath,
            tokenizerPath,
            configPath,
            labels,
            File.Exists(benchmarkManifestPath) ? benchmarkManifestPath : null);
    }

    /// <summary>
    /// Checks that the model's labels, minus the unknown label, equal the catalog labels as a
    /// case-insensitive set, then validates the benchmark manifest if the contract has one. Returns
    /// normally only when every check passes.
    /// </summary>
    public static void ValidateLabels(ClassLocatorModelContract contract, IEnumerable<string> expectedCatalogLabels)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(expectedCatalogLabels);

        // Blank catalog entries are dropped before counting, so ["Invoice", " "] counts as one
        // label and fails the two-label minimum.
        var expectedLabels = expectedCatalogLabels
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .ToArray();
        if (expectedLabels.Length < 2)
        {
            throw new InvalidOperationException("At least two catalog labels are required to validate the ClassLocator model.");
        }

        EnsureUnambiguous(expectedLabels, "catalog");
        // Duplicate detection runs on the full model list, so two spellings of the unknown label
        // such as "__unknown__" and "__UNKNOWN__" are rejected here even though both would be
        // filtered out below.
        EnsureUnambiguous(contract.Labels, "ClassLocator model");

        var modelCatalogLabels = contract.Labels
            .Where(label => !label.Equals(UnknownLabel, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Example: model ["__unknown__", "Invoice", "Receipt"] and catalog ["invoice", "Receipt"]
        // give modelCatalogLabels ["Invoice", "Receipt"]. Both lookups succeed case-insensitively,
        // so both difference lists are empty and no error is raised.
        var expectedSet = expectedLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var modelSet = modelCatalogLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missingFromModel = expectedLabels.Where(label => !modelSet.Contains(label)).ToArray();
        var unexpectedInModel = modelCatalogLabels.Where(label => !expectedSet.Contains(label)).ToArray();
        if (missingFromModel.Length > 0 || unexpectedInModel.Length > 0)
        {
            throw new InvalidOperationException(
                $"ClassLocator model labels do not match the Content Match catalog. " +
                $"Missing model labels: [{string.Join(", ", missingFromModel)}]. " +
                $"Unexpected model labels: [{string.Join(", ", unexpectedInModel)}]. " +
                $"Model: '{contract.ActiveModelFolder}'.");
        }

        if (contract.BenchmarkManifestPath is not null)
        {
            ValidateBenchmarkManifest(contract, expectedLabels);
        }
    }

    /// <summary>
    /// Returns the manifest's trainingDocuments count, or null in several cases: no manifest, or a
    /// value that is absent, not a JSON number, outside the int range or negative. For instance,
    /// 2.5 or 3e10 fail TryGetInt32 and yield null. Only JSON syntax errors are converted; file
    /// read errors pass through unchanged.
    /// </summary>
    public static int? ReadTrainingDocumentCount(ClassLocatorModelContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        if (contract.BenchmarkManifestPath is null)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(contract.BenchmarkManifestPath));
            if (document.RootElement.TryGetProperty("trainingDocuments", out var value) &&
                value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var count) && count >= 0)
            {
                return count;
            }

            return null;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"ClassLocator benchmark manifest '{contract.BenchmarkManifestPath}' is not valid JSON: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Reads config.json's id2label object, whose keys are class indices written as strings. It
    /// returns the label strings ordered by index, so list position equals the model's output
    /// index.
    /// </summary>
    private static IReadOnlyList<string> ReadLabels(string configPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            if (!document.RootElement.TryGetProperty("id2label", out var id2Label) ||
                id2Label.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException($"ClassLocator config '{configPath}' has no object-valued id2label mapping.");
            }

            // Keys are sorted numerically after parsing, so {"1": "Receipt", "0": "Invoice"}
            // yields ["Invoice", "Receipt"] whatever the order in the file.
            var labels = id2Label.EnumerateObject()
                .Select(property =>
                {
                    // int.TryParse also accepts forms such as "-1" or "01"; those pass here and
                    // are rejected by the contiguity check below instead.
                    if (!int.TryParse(property.Name, out var index))
                    {
                        throw new InvalidOperationException(
                            $"ClassLocator config '{configPath}' contains non-numeric id2label key '{property.Name}'.");
                    }

                    if (property.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.Value.GetString()))
                    {
                        throw new InvalidOperationException(
                            $"ClassLocator config '{configPath}' contains an empty label for index {index}.");
                    }

                    return (Index: index, Label: property.Value.GetString()!);
                })
                .OrderBy(item => item.Index)
                .ToArray();

            if (labels.Length < 2)
            {
                throw new InvalidOperationException($"ClassLocator config '{configPath}' must define at least two labels.");
            }

            // Position i must hold index i, which rules out gaps, negatives and repeats. Keys "0"
            // and "2" fail at position 1, and keys "0" and "00" both parse to 0 and also fail at
            // position 1.
            for (var expectedIndex = 0; expectedIndex < labels.Length; expectedIndex++)
            {
                if (labels[expectedIndex].Index != expectedIndex)
                {
                    throw new InvalidOperationException(
                        $"ClassLocator config '{configPath}' id2label keys must be contiguous from zero.");
                }
            }

            var labelValues = labels.Select(item => item.Label).ToArray();
            // Distinct indices can still carry labels that differ only in case, which this
            // rejects.
            EnsureUnambiguous(labelValues, "ClassLocator model");
            return labelValues;
        }
        catch (JsonException ex)
        {
            // Only JSON syntax errors are rewrapped here; the InvalidOperationExceptions thrown
            // above are not JsonException and pass through as they are.
            throw new InvalidOperationException($"ClassLocator config '{configPath}' is not valid JSON: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Validates the benchmark manifest against the catalog labels and the model's config labels,
    /// failing on the first problem. The catalogLabels, activeLabels and labels arrays and a
    /// positive finite temperature are required. Everything else is checked only when present or
    /// when a recipe flag turns it on.
    /// </summary>
    private static void ValidateBenchmarkManifest(
        ClassLocatorModelContract contract,
        IReadOnlyList<string> expectedCatalogLabels)
    {
        var manifestPath = contract.BenchmarkManifestPath!;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = document.RootElement;

            // All three arrays are read before any comparison, so a missing or malformed array is
            // reported ahead of any set mismatch.
            var manifestCatalogLabels = ReadRequiredStringArray(root, "catalogLabels", manifestPath);
            var activeLabels = ReadRequiredStringArray(root, "activeLabels", manifestPath);
            var modelLabels = ReadRequiredStringArray(root, "labels", manifestPath);

            // catalogLabels must equal the catalog as a set, and activeLabels may be any subset of
            // it with at least two entries. labels must equal the config labels, including the
            // unknown label if the config has one.
            EnsureSameSet(manifestCatalogLabels, expectedCatalogLabels, "benchmark manifest catalogLabels", "Content Match catalog", manifestPath);
            EnsureSubset(activeLabels, expectedCatalogLabels, "benchmark manifest activeLabels", "Content Match catalog", manifestPath, minimumCount: 2);
            EnsureSameSet(modelLabels, contract.Labels, "benchmark manifest labels", "ONNX config labels", manifestPath);

            // Zero, negatives and any non-number such as a string or null are rejected, as is a
            // missing temperature.
            if (!root.TryGetProperty("temperature", out var temperature) ||
                temperature.ValueKind != JsonValueKind.Number ||
                !double.IsFinite(temperature.GetDouble()) ||
                temperature.GetDouble() <= 0d)
            {
                throw new InvalidOperationException(
                    $"ClassLocator benchmark manifest '{manifestPath}' has no positive finite temperature.");
            }

            // globalThreshold is optional and, when present and not null, must lie in [0, 1].
            // energyThreshold is optional and has no range, only a finiteness check.
            ValidateOptionalFiniteNumber(root, "globalThreshold", manifestPath, minimum: 0d, maximum: 1d);
            ValidateOptionalFiniteNumber(root, "energyThreshold", manifestPath);

            // A recipe that is missing or not an object counts as absent, so every recipe-driven
            // check below is skipped.
            var hasRecipe = root.TryGetProperty("recipe", out var recipe) && recipe.ValueKind == JsonValueKind.Object;
            if (hasRecipe)
            {
                // documentPooling is optional, but when present it must be one of the four named
                // strings, compared case-sensitively.
                if (recipe.TryGetProperty("documentPooling", out var documentPooling) &&
                    (documentPooling.ValueKind != JsonValueKind.String ||
                     documentPooling.GetString() is not ("MeanLogits" or "MaxLogits" or "LogMeanExp" or "FirstWindowWeightedMean")))
                {
                    throw new InvalidOperationException(
                        $"ClassLocator benchmark manifest '{manifestPath}' has an unsupported documentPooling.");
                }

                if (recipe.TryGetProperty("firstWindowWeight", out var firstWindowWeight) &&
                    (firstWindowWeight.ValueKind != JsonValueKind.Number ||
                     !double.IsFinite(firstWindowWeight.GetDouble()) ||
                     firstWindowWeight.GetDouble() <= 0d))
                {
                    throw new InvalidOperationException(
                        $"ClassLocator benchmark manifest '{manifestPath}' has an invalid firstWindowWeight.");
                }

                // A DynamicInt8 request must be backed by onnxValidation evidence. Either
                // quantization is "DynamicInt8", or quantization is "None" together with
                // requestedQuantization "DynamicInt8" and a nonblank fallbackReason. Other
                // onnxQuantization values are not checked.
                if (recipe.TryGetProperty("onnxQuantization", out var quantization) &&
                    quantization.ValueKind == JsonValueKind.String &&
                    quantization.GetString() == "DynamicInt8")
                {
                    // Initialised because the out assignment below sits inside a short-circuit
                    // chain, where the compiler cannot prove it ran. GetString is only reached
                    // after hasValidation confirms the element holds a string.
                    JsonElement validatedQuantization = default;
                    var hasValidation = root.TryGetProperty("onnxValidation", out var onnxValidation) &&
                                        onnxValidation.ValueKind == JsonValueKind.Object &&
                                        onnxValidation.TryGetProperty("quantization", out validatedQuantization) &&
                                        validatedQuantization.ValueKind == JsonValueKind.String;
                    var hasValidatedInt8 = hasValidation && validatedQuantization.GetString() == "DynamicInt8";
                    var hasAuditedFallback = hasValidation &&
                                             validatedQuantization.GetString() == "None" &&
                                             onnxValidation.TryGetProperty("requestedQuantization", out var requested) &&
                                             requested.ValueKind == JsonValueKind.String &&
                                             requested.GetString() == "DynamicInt8" &&
                                             onnxValidation.TryGetProperty("fallbackReason", out var fallbackReason) &&
                                             fallbackReason.ValueKind == JsonValueKind.String &&
                                             !string.IsNullOrWhiteSpace(fallbackReason.GetString());
                    if (!hasValidatedInt8 && !hasAuditedFallback)
                    {
                        throw new InvalidOperationException(
                            $"ClassLocator benchmark manifest '{manifestPath}' declares DynamicInt8 without validated INT8 evidence or an audited FP32 fallback.");
                    }
                }
            }

            // The flag must be JSON true; a string "true" or any other value leaves per-type
            // thresholds unchecked.
            if (hasRecipe && recipe.TryGetProperty("usePerTypeThresholds", out var usePerTypeThresholds) &&
                usePerTypeThresholds.ValueKind == JsonValueKind.True)
            {
                if (!root.TryGetProperty("perLabelThresholds", out var perLabelThresholds) || perLabelThresholds.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException(
                        $"ClassLocator benchmark manifest '{manifestPath}' enables per-type thresholds but has no perLabelThresholds object.");
                }

                var thresholdLabels = perLabelThresholds.EnumerateObject().Select(property => property.Name).ToArray();
                // Threshold keys may cover only some active labels, but each key must be an active
                // label and unique case-insensitively.
                EnsureSubset(thresholdLabels, activeLabels, "benchmark manifest threshold labels", "activeLabels", manifestPath);
                foreach (var property in perLabelThresholds.EnumerateObject())
                {
                    // A null threshold is accepted for a label. Any other value must be a finite
                    // number in [0, 1], so 1.5 or "0.5" fail.
                    if (property.Value.ValueKind != JsonValueKind.Null &&
                        (property.Value.ValueKind != JsonValueKind.Number ||
                         !double.IsFinite(property.Value.GetDouble()) ||
                         property.Value.GetDouble() is < 0d or > 1d))
                    {
                        throw new InvalidOperationException(
                            $"ClassLocator benchmark manifest '{manifestPath}' contains an invalid threshold for '{property.Name}'.");
                    }
                }
            }

            if (hasRecipe && recipe.TryGetProperty("useMarginThresholds", out var useMarginThresholds) &&
                useMarginThresholds.ValueKind == JsonValueKind.True)
            {
                // globalMarginThreshold is checked only when margin thresholds are on, and even
                // then it may be missing or null.
                ValidateOptionalFiniteNumber(root, "globalMarginThreshold", manifestPath, minimum: 0d, maximum: 1d);
                if (!root.TryGetProperty("perLabelMarginThresholds", out var perLabelMarginThresholds) ||
                    perLabelMarginThresholds.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException(
                        $"ClassLocator benchmark manifest '{manifestPath}' enables margin thresholds but has no perLabelMarginThresholds object.");
                }

                var thresholdLabels = perLabelMarginThresholds.EnumerateObject().Select(property => property.Name).ToArray();
                EnsureSubset(thresholdLabels, activeLabels, "benchmark manifest margin-threshold labels", "activeLabels", manifestPath);
                foreach (var property in perLabelMarginThresholds.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.Null &&
                        (property.Value.ValueKind != JsonValueKind.Number ||
                         !double.IsFinite(property.Value.GetDouble()) ||
                         property.Value.GetDouble() is < 0d or > 1d))
                    {
                        throw new InvalidOperationException(
                            $"ClassLocator benchmark manifest '{manifestPath}' contains an invalid margin threshold for '{property.Name}'.");
                    }
                }
            }

            if (hasRecipe && recipe.TryGetProperty("useErrorGuard", out var useErrorGuard) &&
                useErrorGuard.ValueKind == JsonValueKind.True)
            {
                if (!root.TryGetProperty("perLabelErrorGuardThresholds", out var perLabelErrorGuardThresholds) ||
                    perLabelErrorGuardThresholds.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException(
                        $"ClassLocator benchmark manifest '{manifestPath}' enables the error guard but has no perLabelErrorGuardThresholds object.");
                }

                var guardLabels = perLabelErrorGuardThresholds.EnumerateObject().Select(property => property.Name).ToArray();
                EnsureSubset(guardLabels, activeLabels, "benchmark manifest error-guard labels", "activeLabels", manifestPath);
                // Unlike the two threshold maps above, error-guard entries may not be null; each
                // must be a finite number in [0, 1].
                foreach (var property in perLabelErrorGuardThresholds.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.Number ||
                        !double.IsFinite(property.Value.GetDouble()) ||
                        property.Value.GetDouble() is < 0d or > 1d)
                    {
                        throw new InvalidOperationException(
                            $"ClassLocator benchmark manifest '{manifestPath}' contains an invalid error-guard threshold for '{property.Name}'.");
                    }
                }
            }
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"ClassLocator benchmark manifest '{manifestPath}' is not valid JSON: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Returns the named array's strings. Non-string elements map to null so that the blank check
    /// rejects them along with empty or whitespace strings. An empty array passes here and is left
    /// to the callers' count and set checks.
    /// </summary>
    private static IReadOnlyList<string> ReadRequiredStringArray(JsonElement root, string propertyName, string manifestPath)
    {
        if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException(
                $"ClassLocator benchmark manifest '{manifestPath}' has no '{propertyName}' array.");
        }

        var values = property.EnumerateArray()
            .Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() : null)
            .ToArray();
        if (values.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException(
                $"ClassLocator benchmark manifest '{manifestPath}' contains an empty '{propertyName}' label.");
        }

        return values.Select(value => value!).ToArray();
    }

    /// <summary>
    /// Both lists are checked for case-insensitive duplicates first, so equal sets mean the lists
    /// match one-to-one apart from order and case. Example: actual ["A", "b"] and expected ["a",
    /// "c"] report Missing [c] and Unexpected [b].
    /// </summary>
    private static void EnsureSameSet(
        IReadOnlyList<string> actual,
        IReadOnlyList<string> expected,
        string actualDescription,
        string expectedDescription,
        string manifestPath)
    {
        EnsureUnambiguous(actual, actualDescription);
        EnsureUnambiguous(expected, expectedDescription);

        var actualSet = actual.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var expectedSet = expected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (actualSet.SetEquals(expectedSet))
        {
            return;
        }

        var missing = expected.Where(label => !actualSet.Contains(label)).ToArray();
        var unexpected = actual.Where(label => !expectedSet.Contains(label)).ToArray();
        throw new InvalidOperationException(
            $"ClassLocator {actualDescription} in '{manifestPath}' do not match the {expectedDescription}. " +
            $"Missing: [{string.Join(", ", missing)}]. Unexpected: [{string.Join(", ", unexpected)}].");
    }

    /// <summary>
    /// A missing property or JSON null means there is nothing to check. Otherwise the value must be
    /// a finite number within whichever bounds are given. Because &amp;&amp; binds tighter than ||,
    /// each bound is tested only when supplied; with maximum 1, a globalThreshold of 1.2 throws.
    /// </summary>
    private static void ValidateOptionalFiniteNumber(
        JsonElement root,
        string propertyName,
        string manifestPath,
        double? minimum = null,
        double? maximum = null)
    {
        if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return;
        }

        if (property.ValueKind != JsonValueKind.Number ||
            !double.IsFinite(property.GetDouble()) ||
            minimum.HasValue && property.GetDouble() < minimum.Value ||
            maximum.HasValue && property.GetDouble() > maximum.Value)
        {
            throw new InvalidOperationException(
                $"ClassLocator benchmark manifest '{manifestPath}' contains an invalid '{propertyName}'.");
        }
    }

    /// <summary>
    /// Duplicates are rejected before the count, so minimumCount effectively counts distinct
    /// labels. With minimumCount 2, an activeLabels list holding one label fails even if that label
    /// is in the catalog.
    /// </summary>
    private static void EnsureSubset(
        IReadOnlyList<string> actual,
        IReadOnlyList<string> allowed,
        string actualDescription,
        string allowedDescription,
        string manifestPath,
        int minimumCount = 0)
    {
        EnsureUnambiguous(actual, actualDescription);
        EnsureUnambiguous(allowed, allowedDescription);
        if (actual.Count < minimumCount)
        {
            throw new InvalidOperationException(
                $"ClassLocator {actualDescription} in '{manifestPath}' must contain at least {minimumCount} labels; found {actual.Count}.");
        }

        var allowedSet = allowed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unexpected = actual.Where(label => !allowedSet.Contains(label)).ToArray();
        if (unexpected.Length > 0)
        {
            throw new InvalidOperationException(
                $"ClassLocator {actualDescription} in '{manifestPath}' is not a subset of the {allowedDescription}. " +
                $"Unexpected: [{string.Join(", ", unexpected)}].");
        }
    }

    /// <summary>
    /// Groups labels by case-insensitive ordinal comparison and reports the first group with more
    /// than one member. For ["Invoice", "Receipt", "INVOICE"] the message names "Invoice", the
    /// first spelling seen. Empty input passes.
    /// </summary>
    private static void EnsureUnambiguous(IEnumerable<string> labels, string source)
    {
        var duplicate = labels.GroupBy(label => label, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"Duplicate or case-ambiguous {source} label '{duplicate.Key}'.");
        }
    }
}
