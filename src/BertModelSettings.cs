/*
 * Builds the TextClassifierOnnxOptions for one model folder from three sources. The model root's
 * optional settings.json supplies only InferenceChunks. The folder's benchmark-manifest.json
 * supplies batching, pooling, labels, thresholds and window strategy. The training manifest
 * supplies the temperature. Contract checks and settings.json parsing run inside Load without a
 * catch, so their exceptions reach the caller. Each manifest reader instead swallows any exception
 * and keeps defaults. A manifest that fails partway keeps the values read before the error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarbeTix;

/// <summary>
/// Model-local inference settings captured at launch time.
/// </summary>
public static class BertModelSettings
{
    /// <summary>
    /// Reads benchmark-manifest.json twice, once for the benchmark options and again for the window
    /// strategy.
    /// </summary>
    public static TextClassifierOnnxOptions Load(string modelRoot, string modelFolder)
    {
        // The contract's labels, minus UnknownLabel, are validated before any option is read, so a
        // failed check stops Load before settings are built.
        var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(modelFolder);
        ClassLocatorModelContractInspector.ValidateLabels(contract, contract.Labels.Where(l => l != ClassLocatorModelContractInspector.UnknownLabel));
        string onnxFolder = Path.Combine(modelFolder, "onnx");
        var benchmark = LoadBenchmarkInferenceOptions(modelFolder);
        var settings = new LegacySettings();
        string settingsPath = Path.Combine(modelRoot, "settings.json");
        if (File.Exists(settingsPath))
        {
            // Property names match case-insensitively. A JSON null document deserializes to null,
            // and the ?? keeps the default object. Malformed JSON throws out of Load.
            settings = JsonSerializer.Deserialize<LegacySettings>(File.ReadAllText(settingsPath), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? settings;
        }

        return new TextClassifierOnnxOptions
        {
            LocalModelPath = onnxFolder,
            VerboseLogging = false,
            InferenceBatchSize = benchmark.InferenceBatchSize,
            InferenceChunks = settings.InferenceChunks > 0 ? settings.InferenceChunks : 1,
            BestT = LoadBestT(modelFolder),
            WindowStrategy = LoadWindowStrategy(modelFolder),
            DocumentPooling = benchmark.DocumentPooling,
            FirstWindowWeight = benchmark.FirstWindowWeight,
            ActiveLabels = benchmark.ActiveLabels,
            UnknownStrategy = benchmark.UnknownStrategy,
            UsePerTypeThresholds = benchmark.UsePerTypeThresholds,
            UseMarginThresholds = benchmark.UseMarginThresholds,
            UseErrorGuard = benchmark.UseErrorGuard,
            GlobalThreshold = benchmark.GlobalThreshold,
            PerLabelThresholds = benchmark.PerLabelThresholds,
            GlobalMarginThreshold = benchmark.GlobalMarginThreshold,
            PerLabelMarginThresholds = benchmark.PerLabelMarginThresholds,
            PerLabelErrorGuardThresholds = benchmark.PerLabelErrorGuardThresholds,
            EnergyThreshold = benchmark.EnergyThreshold,
        };
    }

    /// <summary>
    /// A top-level numeric "temperature" takes precedence over evaluation.metrics.best_T. For
    /// example, {"temperature":1.7,"evaluation":{"metrics":{"best_T":2.0}}} yields 1.7. With no
    /// manifest path, neither property, or a non-numeric best_T (its GetDouble throws and is
    /// caught), the result is 1.0.
    /// </summary>
    private static double LoadBestT(string modelFolder)
    {
        try
        {
            string? trainingManifestPath = CECommon.ClassBuilderModelLayout.ResolveManifestPath(modelFolder);
            if (trainingManifestPath is null) return 1.0;
            using var document = JsonDocument.Parse(File.ReadAllText(trainingManifestPath));
            if (document.RootElement.TryGetProperty("temperature", out var temperature) &&
                temperature.ValueKind == JsonValueKind.Number)
                return temperature.GetDouble();
            if (document.RootElement.TryGetProperty("evaluation", out var evaluation) &&
                evaluation.TryGetProperty("metrics", out var metrics) &&
                metrics.TryGetProperty("best_T", out var bestT))
                return bestT.GetDouble();
        }
        catch (Exception) { /* ignore malformed manifest */ }
        return 1.0;
    }

    /// <summary>
    /// Only a string at recipe.windowStrategy is used. A missing file, missing property, other JSON
    /// kind or parse failure all yield "LegacyChunks".
    /// </summary>
    private static string LoadWindowStrategy(string modelFolder)
    {
        try
        {
            string manifestPath = Path.Combine(modelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifestPath)) return "LegacyChunks";
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (document.RootElement.TryGetProperty("recipe", out var recipe) &&
                recipe.TryGetProperty("windowStrategy", out var strategy) &&
                strategy.ValueKind == JsonValueKind.String)
                return strategy.GetString() ?? "LegacyChunks";
        }
        catch (Exception) { /* ignore malformed manifest */ }
        return "LegacyChunks";
    }

    /// <summary>
    /// Starts from the BenchmarkInferenceOptions defaults. Each manifest property overwrites its
    /// field only when present with the expected JSON kind, so a wrongly typed value leaves the
    /// default in place.
    /// </summary>
    private static BenchmarkInferenceOptions LoadBenchmarkInferenceOptions(string modelFolder)
    {
        var options = new BenchmarkInferenceOptions();
        try
        {
            string manifestPath = Path.Combine(modelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifestPath)) return options;
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = document.RootElement;
            // Non-string entries and blank strings are dropped, and the set is case-insensitive,
            // so "A" and "a" collapse into one label. An empty array gives an empty set, which
            // differs from the null left when the property is absent.
            if (root.TryGetProperty("activeLabels", out var active) && active.ValueKind == JsonValueKind.Array)
                options.ActiveLabels = active.EnumerateArray()
                    .Where(value => value.ValueKind == JsonValueKind.String)
                    .Select(value => value.GetString())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)!;
            // These keys are read only under "recipe". The thresholds below are read from the
            // manifest root.
            if (root.TryGetProperty("recipe", out var recipe))
            {
                if (recipe.TryGetProperty("unknownStrategy", out var unknown) && unknown.ValueKind == JsonValueKind.String)
                    options.UnknownStrategy = unknown.GetString() ?? "Legacy";
                if (recipe.TryGetProperty("usePerTypeThresholds", out var usePerType) &&
                    usePerType.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    options.UsePerTypeThresholds = usePerType.GetBoolean();
                if (recipe.TryGetProperty("useMarginThresholds", out var useMargin) &&
                    useMargin.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    options.UseMarginThresholds = useMargin.GetBoolean();
                if (recipe.TryGetProperty("useErrorGuard", out var useGuard) &&
                    useGuard.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    options.UseErrorGuard = useGuard.GetBoolean();
                // TryGetInt32 rejects fractional or out-of-range numbers, which keep the default
                // of 8. Accepted values are clamped, so 0 becomes 1 and 100 becomes 64.
                if (recipe.TryGetProperty("inferenceBatchSize", out var batchSize) &&
                    batchSize.TryGetInt32(out int batchSizeValue))
                    options.InferenceBatchSize = Math.Clamp(batchSizeValue, 1, 64);
                if (recipe.TryGetProperty("documentPooling", out var pooling) && pooling.ValueKind == JsonValueKind.String)
                    options.DocumentPooling = pooling.GetString() ?? "MeanLogits";
                if (recipe.TryGetProperty("firstWindowWeight", out var firstWeight) && firstWeight.ValueKind == JsonValueKind.Number)
                    options.FirstWindowWeight = firstWeight.GetDouble();
            }
            options.GlobalThreshold = ReadNullableDouble(root, "globalThreshold");
            options.GlobalMarginThreshold = ReadNullableDouble(root, "globalMarginThreshold");
            options.EnergyThreshold = ReadNullableDouble(root, "energyThreshold");
            // A non-numeric value is stored as a null entry rather than skipped. Because keys
            // ignore case, a later name differing only in case overwrites an earlier one.
            if (root.TryGetProperty("perLabelThresholds", out var thresholds) && thresholds.ValueKind == JsonValueKind.Object)
                foreach (var property in thresholds.EnumerateObject())
                    options.PerLabelThresholds[property.Name] = property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetDouble() : null;
            if (root.TryGetProperty("perLabelMarginThresholds", out var marginThresholds) && marginThresholds.ValueKind == JsonValueKind.Object)
                foreach (var property in marginThresholds.EnumerateObject())
                    options.PerLabelMarginThresholds[property.Name] = property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetDouble() : null;
            if (root.TryGetProperty("perLabelErrorGuardThresholds", out var guardThresholds) && guardThresholds.ValueKind == JsonValueKind.Object)
                foreach (var property in guardThresholds.EnumerateObject())
                    options.PerLabelErrorGuardThresholds[property.Name] = property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetDouble() : null;
        }
        catch (Exception) { /* ignore malformed manifest */ }
        return options;
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON number, including a JSON string
    /// holding digits.
    /// </summary>
    private static double? ReadNullableDouble(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    /// <summary>
    /// Only InferenceChunks is read from settings.json. Other properties in that file are ignored
    /// by deserialization.
    /// </summary>
    private sealed class LegacySettings
    {
        public int InferenceChunks { get; set; } = 1;
    }
    /// <summary>
    /// Holds the manifest-derived values with their defaults. Threshold dictionaries ignore key
    /// case, which matters when labels are later matched against them.
    /// </summary>
    private sealed class BenchmarkInferenceOptions
    {
        public HashSet<string>? ActiveLabels { get; set; }
        public string UnknownStrategy { get; set; } = "Legacy";
        public bool UsePerTypeThresholds { get; set; }
        public bool UseMarginThresholds { get; set; }
        public bool UseErrorGuard { get; set; }
        public double? GlobalThreshold { get; set; }
        public Dictionary<string, double?> PerLabelThresholds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public double? GlobalMarginThreshold { get; set; }
        public Dictionary<string, double?> PerLabelMarginThresholds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public double? EnergyThreshold { get; set; }
        public Dictionary<string, double?> PerLabelErrorGuardThresholds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int InferenceBatchSize { get; set; } = 8;
        public string DocumentPooling { get; set; } = "MeanLogits";
        public double FirstWindowWeight { get; set; } = 2.0;
    }
}
