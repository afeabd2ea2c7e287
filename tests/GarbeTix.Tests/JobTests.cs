/*
 * Runs each job a calling program performs against the shipped sample model. These are predicting
 * through BertModelSnapshot, reading its identity and active labels, inspecting and validating the
 * model contract, loading settings, and using the classifier and its shared instance directly.
 * Most tests open the shipped root read-only. Those that change files use a SampleRoot copy.
 */
namespace GarbeTix.Tests;

/// <summary>One test for each job the library offers, joined as a calling program joins it.</summary>
public class JobTests
{
    private static readonly string ShippedFolder = Path.Combine(SampleRoot.Shipped, "models", "active");

    [Fact]
    public void Job01_SnapshotPredictsTheLabelOfItsWords()
    {
        using var snapshot = new BertModelSnapshot(SampleRoot.Shipped, "active");
        // The text holds only Invoice-driving words plus neutral ones, and the sample thresholds
        // accept the result.
        var results = snapshot.Predict("Invoice: payment due, total amount.");
        Assert.Equal("Invoice", results[0].DocumentType);
        Assert.True(results[0].IsConfident);
        Assert.Equal(results.Max(result => result.Confidence), results[0].Confidence);
    }

    [Fact]
    public void Job02_PredictBatchClassifiesEachTextAndGivesABlankTextNoResults()
    {
        using var snapshot = new BertModelSnapshot(SampleRoot.Shipped, "active");
        // The blank text still gets its own empty list, so result indices line up with the inputs.
        var results = snapshot.PredictBatch(["Dear Sir, yours sincerely", "  ", "the contract agreement was signed"]);
        Assert.Equal("Letter", results[0][0].DocumentType);
        Assert.Empty(results[1]);
        Assert.Equal("Contract", results[2][0].DocumentType);
    }

    [Fact]
    public void Job03_ContentIdentityFollowsTheOnnxFiles()
    {
        using var root = new SampleRoot();
        using var snapshot = new BertModelSnapshot(root.Root, "active");
        string before = snapshot.ContentIdentity;
        // The snapshot's identity equals one computed from the folder and the loaded settings.
        Assert.Equal(BertModelIdentity.Compute(root.Folder, BertModelSettings.Load(root.Root, root.Folder)), before);
        File.WriteAllText(Path.Combine(root.Onnx, "notes.txt"), "changed");
        // Adding any file to the onnx folder changes the identity, so it is not fixed when the
        // snapshot opens.
        Assert.NotEqual(before, snapshot.ContentIdentity);
    }

    [Fact]
    public void Job04_ActiveLabelsComeSortedFromTheBenchmarkManifest()
    {
        using var snapshot = new BertModelSnapshot(SampleRoot.Shipped, "active");
        Assert.Equal(["Contract", "Invoice", "Letter"], snapshot.ActiveLabels);
    }

    [Fact]
    public void Job05_InterruptedActivationIsRefused()
    {
        using var root = new SampleRoot();
        // An activation marker left in the models folder is enough to refuse opening the model.
        File.WriteAllText(Path.Combine(root.Root, "models", ".activation.json"), "{}");
        Assert.Throws<IOException>(() => new BertModelSnapshot(root.Root, "active"));
    }

    [Fact]
    public void Job06_PreloadNativeLoadsOnnxRuntime()
    {
        BertModelSnapshot.PreloadNative();
        // A second call is accepted. The check reads Linux's /proc/self/maps, so it only runs
        // there.
        BertModelSnapshot.PreloadNative();
        Assert.Contains("libonnxruntime.so", File.ReadAllText("/proc/self/maps"));
    }

    [Fact]
    public void Job07_InspectorReportsPathsAndLabelsInId2LabelOrder()
    {
        var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(ShippedFolder);
        Assert.Equal(Path.Combine(ShippedFolder, "onnx", "model.onnx"), contract.ModelPath);
        Assert.Equal(Path.Combine(ShippedFolder, "onnx", "tokenizer.json"), contract.TokenizerPath);
        Assert.Equal(Path.Combine(ShippedFolder, "benchmark-manifest.json"), contract.BenchmarkManifestPath);
        Assert.Equal(["Invoice", "Contract", "Letter", "__unknown__"], contract.Labels);
    }

    [Fact]
    public void Job08_ValidateLabelsAcceptsTheCatalogAndRefusesAnother()
    {
        var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(ShippedFolder);
        // The catalog matches regardless of case and order. Leaving out Letter is refused.
        ClassLocatorModelContractInspector.ValidateLabels(contract, ["letter", "Invoice", "Contract"]);
        Assert.Throws<InvalidOperationException>(() => ClassLocatorModelContractInspector.ValidateLabels(contract, ["Invoice", "Contract"]));
    }

    [Fact]
    public void Job09_TrainingDocumentCountIsRead()
    {
        var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(ShippedFolder);
        Assert.Equal(120, ClassLocatorModelContractInspector.ReadTrainingDocumentCount(contract));
    }

    [Fact]
    public void Job10_SettingsComeFromTheRootAndBothManifests()
    {
        var options = BertModelSettings.Load(SampleRoot.Shipped, ShippedFolder);
        Assert.Equal(Path.Combine(ShippedFolder, "onnx"), options.LocalModelPath);
        Assert.Equal(2, options.InferenceChunks);
        Assert.Equal(1.25, options.BestT);
        Assert.Equal("UnknownClass", options.UnknownStrategy);
        Assert.True(options.UsePerTypeThresholds);
        Assert.Equal(0.5, options.GlobalThreshold);
        // The lower-case key finds the Invoice threshold.
        Assert.Equal(0.6, options.PerLabelThresholds["invoice"]);
    }

    [Fact]
    public void Job11_ClassifierIsUsedDirectly()
    {
        var options = new TextClassifierOnnxOptions { LocalModelPath = Path.Combine(ShippedFolder, "onnx") };
        // Initialize still returns true on the instance GetInstance hands out.
        var classifier = TextClassifierBertOnnx.GetInstance(options);
        try
        {
            Assert.True(classifier.Initialize());
            Assert.Equal("Invoice", classifier.ClassifyText("invoice total")[0].DocumentType);
            Assert.Equal("Letter", classifier.ClassifyTexts(["invoice", "dear letter"])[1][0].DocumentType);
            // The text scores Contract 1.6 and Invoice 0.8, so the top two come in that order.
            Assert.Equal(["Contract", "Invoice"], classifier.GetTopPredictions("contract invoice contract", 2).Select(result => result.DocumentType));
        }
        finally
        {
            TextClassifierBertOnnx.ReleaseInstance();
        }
        // The only hold was released, so the instance is disposed.
        Assert.Throws<ObjectDisposedException>(() => classifier.ClassifyText("invoice"));

        // A release past the last one leaves the next shared instance to its holders.
        TextClassifierBertOnnx.ReleaseInstance();
        var again = TextClassifierBertOnnx.GetInstance(options);
        TextClassifierBertOnnx.GetInstance();
        TextClassifierBertOnnx.ReleaseInstance();
        // Two gets and one release leave one hold, so the instance still classifies until the
        // release in finally.
        try { Assert.NotEmpty(again.ClassifyText("invoice")); }
        finally { TextClassifierBertOnnx.ReleaseInstance(); }
    }

    [Fact]
    public void Job12_LongDocumentsAreReadInWindows()
    {
        // The sample reads two 510-token chunks; only the second holds a label's words.
        using var snapshot = new BertModelSnapshot(SampleRoot.Shipped, "active");
        // Neutral words fill the first chunk, so only the second chunk holds Contract words, and
        // they decide the label.
        var results = snapshot.Predict(string.Join(' ', Enumerable.Repeat("the", 510).Concat(Enumerable.Repeat("contract", 100))));
        Assert.Equal("Contract", results[0].DocumentType);
    }

    [Fact]
    public void Job13_DecisionRulesOfTheSampleApply()
    {
        using var snapshot = new BertModelSnapshot(SampleRoot.Shipped, "active");
        // The unknown words put the unknown label on top, which the sample's settings turn into no
        // results.
        Assert.Empty(snapshot.Predict("lorem ipsum dolor"));
        var letter = snapshot.Predict("dear letter")[0];
        // Letter is decided against the global 0.5, reported as a fallback.
        Assert.Equal(("Letter", 0.5, "global-softmax-fallback"), (letter.DocumentType, letter.Threshold, letter.ThresholdKind));
    }

    [Fact]
    public void Job14_SnapshotsOfOneModelShareOneClassifier()
    {
        // The snapshot keeps its pool lease private; the test reads the classifier it holds.
        static TextClassifierBertOnnx ClassifierOf(BertModelSnapshot snapshot) =>
            ((RetainedResourceCache<TextClassifierBertOnnx>.Lease)typeof(BertModelSnapshot)
                .GetField("lease", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(snapshot)!).Resource;
        // The first snapshot is disposed explicitly, so the test can check that the second still
        // works afterwards.
        var first = new BertModelSnapshot(SampleRoot.Shipped, "active");
        using var second = new BertModelSnapshot(SampleRoot.Shipped, "active");
        Assert.Same(ClassifierOf(first), ClassifierOf(second));
        first.Dispose();
        // Disposing one snapshot leaves the shared classifier working for the other.
        Assert.Equal("Invoice", second.Predict("invoice")[0].DocumentType);
    }
}
