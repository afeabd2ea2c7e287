/*
 * Each test copies the sample root to a fresh temporary folder and changes one input:
 * settings.json at the root, or manifest.json or benchmark-manifest.json in the active model
 * folder. It then loads TextClassifierOnnxOptions through BertModelSettings.Load and checks the
 * values that result. The last test feeds these options, with the model folder, to
 * BertModelIdentity.Compute to see which changes alter the identity string. Each SampleRoot is
 * disposed at the end of its test, which deletes its copy.
 */
namespace GarbeTix.Tests;

/// <summary>Model settings and the content identity that covers them.</summary>
public class SettingsTests
{
    private static TextClassifierOnnxOptions Load(SampleRoot root) => BertModelSettings.Load(root.Root, root.Folder);

    /// <summary>
    /// A JSON null and a zero both give 1 chunk, and the capitalised "InferenceChunks" key is still
    /// read, so property names are matched without regard to case.
    /// </summary>
    [Theory]
    [InlineData("null", 1)]
    [InlineData("{\"inferenceChunks\": 0}", 1)]
    [InlineData("{\"InferenceChunks\": 4}", 4)]
    public void InferenceChunksComeFromTheRootSettings(string settings, int expected)
    {
        using var root = new SampleRoot();
        File.WriteAllText(Path.Combine(root.Root, "settings.json"), settings);
        Assert.Equal(expected, Load(root).InferenceChunks);
    }

    /// <summary>
    /// A truncated settings file must throw a JsonException or a subtype of it rather than fall
    /// back to the default of 1.
    /// </summary>
    [Fact]
    public void UnreadableRootSettingsAreAnError()
    {
        using var root = new SampleRoot();
        File.WriteAllText(Path.Combine(root.Root, "settings.json"), "{\"inferenceChunks\": ");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Load(root));
    }

    /// <summary>
    /// An explicit temperature wins over evaluation.metrics.best_T (2.0 over 3.0). best_T is used
    /// only when temperature is absent. A non-numeric best_T or a missing manifest gives 1.0.
    /// </summary>
    [Theory]
    [InlineData("{\"temperature\": 2.0, \"evaluation\": {\"metrics\": {\"best_T\": 3.0}}}", 2.0)]
    [InlineData("{\"evaluation\": {\"metrics\": {\"best_T\": 3.0}}}", 3.0)]
    [InlineData("{\"evaluation\": {\"metrics\": {\"best_T\": \"warm\"}}}", 1.0)]
    [InlineData(null, 1.0)]
    public void TemperatureComesFromTheTrainingManifest(string? manifest, double expected)
    {
        using var root = new SampleRoot();
        // The null case deletes the training manifest so the no-manifest default is exercised.
        if (manifest is null)
            File.Delete(Path.Combine(root.Folder, "manifest.json"));
        else
            root.Write("manifest.json", manifest);
        Assert.Equal(expected, Load(root).BestT);
    }

    /// <summary>
    /// 100 is clamped down to 64, 0 is raised to 1, and 8.5 gives 8.
    /// </summary>
    [Theory]
    [InlineData("100", 64)]
    [InlineData("0", 1)]
    [InlineData("8.5", 8)]
    public void BatchSizeIsAWholeNumberClampedToOneToSixtyFour(string batchSize, int expected)
    {
        using var root = new SampleRoot();
        // Only recipe.inferenceBatchSize is replaced, so the rest of the shipped benchmark
        // manifest still loads. Parsing the string yields a JSON number node, not a string.
        root.EditBenchmark(manifest => manifest["recipe"]!["inferenceBatchSize"] = System.Text.Json.Nodes.JsonNode.Parse(batchSize));
        Assert.Equal(expected, Load(root).InferenceBatchSize);
    }

    [Fact]
    public void BenchmarkManifestGivesTheRecipeAndKeepsANonNumericThresholdAsNull()
    {
        using var root = new SampleRoot();
        root.EditBenchmark(manifest =>
        {
            // The whole recipe object is replaced, so every recipe field checked below comes from
            // this literal.
            manifest["recipe"] = System.Text.Json.Nodes.JsonNode.Parse(
                "{\"windowStrategy\": \"Uniform5\", \"documentPooling\": \"MaxLogits\", \"firstWindowWeight\": 3.0, \"unknownStrategy\": \"Energy\", \"useMarginThresholds\": false}");
            manifest["perLabelMarginThresholds"] = System.Text.Json.Nodes.JsonNode.Parse("{\"Invoice\": \"wide\", \"Letter\": 0.25}");
            manifest["energyThreshold"] = 1.5;
        });
        var options = Load(root);
        Assert.Equal(("Uniform5", "MaxLogits", 3.0, "Energy", 1.5), (options.WindowStrategy, options.DocumentPooling, options.FirstWindowWeight, options.UnknownStrategy, options.EnergyThreshold));
        // Looking up "invoice" finds the "Invoice" entry, so label keys are case-insensitive. The
        // non-numeric "wide" entry is kept with a null value rather than dropped.
        Assert.True(options.PerLabelMarginThresholds.TryGetValue("invoice", out double? wide));
        Assert.Null(wide);
        Assert.Equal(0.25, options.PerLabelMarginThresholds["Letter"]);
    }

    [Fact]
    public void DefaultsApplyWithoutABenchmarkManifest()
    {
        using var root = new SampleRoot();
        File.Delete(Path.Combine(root.Folder, "benchmark-manifest.json"));
        var options = Load(root);
        // These are the defaults used when the benchmark manifest is absent.
        Assert.Equal(("LegacyChunks", "MeanLogits", 2.0, "Legacy", 8), (options.WindowStrategy, options.DocumentPooling, options.FirstWindowWeight, options.UnknownStrategy, options.InferenceBatchSize));
        Assert.Null(options.ActiveLabels);
        Assert.Null(options.GlobalThreshold);
        Assert.False(options.UsePerTypeThresholds);
        Assert.Empty(options.PerLabelThresholds);
    }

    [Fact]
    public void IdentityChangesWithAnOnnxFileOrASettingOnly()
    {
        using var root = new SampleRoot();
        var options = Load(root);
        string identity = BertModelIdentity.Compute(root.Folder, options);
        // Reversing the active label order must leave the identity unchanged, so label order does
        // not count.
        options.ActiveLabels = new(options.ActiveLabels!.Reverse());
        // A fresh load yields the same identity as the first one.
        Assert.Equal(identity, BertModelIdentity.Compute(root.Folder, Load(root)));
        Assert.Equal(identity, BertModelIdentity.Compute(root.Folder, options));

        // Changing one per-label threshold to 0.7 must change the identity.
        options.PerLabelThresholds["Letter"] = 0.7;
        Assert.NotEqual(identity, BertModelIdentity.Compute(root.Folder, options));

        // Appending a single space to tokenizer.json must change the identity, so file content in
        // the onnx folder is covered.
        File.AppendAllText(Path.Combine(root.Onnx, "tokenizer.json"), " ");
        Assert.NotEqual(identity, BertModelIdentity.Compute(root.Folder, Load(root)));
    }
}
