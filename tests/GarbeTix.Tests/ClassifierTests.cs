/*
 * Exercises TextClassifierBertOnnx on the shipped sample model. Each Classify call builds a fresh
 * classifier from options that a test adjusts, classifies one text and disposes the classifier.
 * The document tests pin window choice and pooling by the top label and its confidence. The Decide
 * tests vary one decision rule at a time around a single known score. Lifetime tests cover
 * initialization failures, disposal (including a call waiting on the inference lock) and the
 * shared instance.
 */
using CECommon.Structures;

namespace GarbeTix.Tests;

/// <summary>Windows, pooling and decision rules of TextClassifierBertOnnx, and its direct use.</summary>
public class ClassifierTests
{
    private static readonly string ShippedOnnx = Path.Combine(SampleRoot.Shipped, "models", "active", "onnx");

    // Four pages of 563, 553, 343 and 323 tokens: Invoice words open page 1, Contract words page 2,
    // unknown words end page 3 and Letter words open page 4.
    private static readonly string PagedDocument = string.Join(' ',
        "[PAGE1]", Words("invoice", 60), Words("the", 500), "[PAGE2]", Words("contract", 100), Words("the", 450),
        "[PAGE3]", Words("the", 300), Words("lorem", 40), "[PAGE4]", Words("letter", 120), Words("the", 200));

    private static string Words(string word, int count) => string.Join(' ', Enumerable.Repeat(word, count));

    /// <summary>
    /// LocalModelPath is set before configure runs, so a test may still override it. The tests read
    /// index 0 as the top result.
    /// </summary>
    private static List<ClassificationResultOnnx> Classify(string text, Action<TextClassifierOnnxOptions> configure)
    {
        var options = new TextClassifierOnnxOptions { LocalModelPath = ShippedOnnx };
        configure(options);
        using var classifier = new TextClassifierBertOnnx(options);
        return classifier.ClassifyText(text);
    }

    // Three Invoice words in a window of five tokens give logits 2.4, 0, 0, 0: the top
    // probability is 0.7861, the margin 0.7148 and the energy 2.6407.
    private static ClassificationResultOnnx Decide(Action<TextClassifierOnnxOptions> configure) =>
        Classify("invoice invoice invoice", configure)[0];

    /// <summary>
    /// Each row names a strategy, a chunk count and the top label and confidence it must produce.
    /// The differing labels show which pages the chosen windows cover.
    /// </summary>
    [Theory]
    [InlineData("LegacyChunks", 1, "Invoice", 0.3475)]
    [InlineData("LegacyChunks", 3, "Contract", 0.2720)]
    [InlineData("HeadTail", 1, "Invoice", 0.3112)]
    [InlineData("PageAware2", 1, "Contract", 0.3117)]
    [InlineData("FirstTwoLast", 1, "Letter", 0.3216)]
    [InlineData("Uniform3", 1, "Letter", 0.2892)]
    [InlineData("RandomWindowTrain", 1, "Letter", 0.2892)]
    [InlineData("Uniform5", 1, "Contract", 0.2625)]
    public void WindowStrategiesChooseTheirWindows(string strategy, int chunks, string expectedLabel, double expectedConfidence)
    {
        var top = Classify(PagedDocument, options => (options.WindowStrategy, options.InferenceChunks) = (strategy, chunks))[0];
        Assert.Equal(expectedLabel, top.DocumentType);
        Assert.Equal(expectedConfidence, top.Confidence, 0.0001);
    }

    [Fact]
    public void Head512ReadsTheFirstWindowAndPageStrategiesWithoutPagesFallBackToUniform3()
    {
        // Renaming the markers removes every page boundary, so page-based strategies find no
        // pages.
        string pageless = PagedDocument.Replace("[PAGE", "[SIDE");
        // Head512 gives the same confidence as the single-chunk LegacyChunks row above.
        Assert.Equal(0.3475, Classify(PagedDocument, options => options.WindowStrategy = "Head512")[0].Confidence, 0.0001);
        Assert.Equal(Classify(pageless, options => options.WindowStrategy = "Uniform3")[0],
            Classify(pageless, options => options.WindowStrategy = "PageAware2")[0]);
    }

    /// <summary>
    /// All rows use Uniform3 windows. MeanLogits gives the same 0.2892 as the Uniform3 row above,
    /// where pooling is left at its default.
    /// </summary>
    [Theory]
    [InlineData("MeanLogits", "Letter", 0.2892)]
    [InlineData("MaxLogits", "Letter", 0.3765)]
    [InlineData("LogMeanExp", "Letter", 0.3080)]
    [InlineData("FirstWindowWeightedMean", "Invoice", 0.2707)]
    public void DocumentPoolingCombinesTheWindows(string pooling, string expectedLabel, double expectedConfidence)
    {
        var top = Classify(PagedDocument, options => (options.WindowStrategy, options.DocumentPooling) = ("Uniform3", pooling))[0];
        Assert.Equal(expectedLabel, top.DocumentType);
        Assert.Equal(expectedConfidence, top.Confidence, 0.0001);
    }

    [Fact]
    public void SoftmaxThresholdsAcceptFromTheirValueAndANullThresholdNeverAccepts()
    {
        // A threshold equal to the confidence itself still accepts, so the softmax comparison is
        // inclusive.
        var atThreshold = Decide(options => options.GlobalThreshold = Decide(_ => { }).Confidence);
        Assert.Equal((true, "global-softmax"), (atThreshold.IsConfident, atThreshold.ThresholdKind));
        // 0.79 lies just above the top probability 0.7861, so it refuses.
        Assert.False(Decide(options => options.GlobalThreshold = 0.79).IsConfident);
        Assert.False(Decide(_ => { }).IsConfident);

        var perType = Decide(options =>
        {
            (options.UsePerTypeThresholds, options.GlobalThreshold) = (true, 0.5);
            // A lower-case key still applies to the Invoice label. Its 0.79 replaces the global
            // 0.5 and refuses.
            options.PerLabelThresholds["invoice"] = 0.79;
        });
        Assert.Equal((false, 0.79, "per-type-softmax"), (perType.IsConfident, perType.Threshold, perType.ThresholdKind));
        var fallback = Decide(options =>
        {
            (options.UsePerTypeThresholds, options.GlobalThreshold) = (true, 0.5);
            // A null entry falls back to the global threshold and is reported under its own kind.
            options.PerLabelThresholds["Invoice"] = null;
        });
        Assert.Equal((true, 0.5, "global-softmax-fallback"), (fallback.IsConfident, fallback.Threshold, fallback.ThresholdKind));
        // Per-type thresholds with neither an entry nor a global threshold leave nothing to accept
        // from.
        Assert.False(Decide(options => options.UsePerTypeThresholds = true).IsConfident);
    }

    [Fact]
    public void MarginThresholdsGateTheTopLabel()
    {
        // The margin is 0.7148, so 0.71 accepts and the 0.72 below refuses. With no margin
        // threshold at all, the label is refused.
        var global = Decide(options => (options.GlobalThreshold, options.UseMarginThresholds, options.GlobalMarginThreshold) = (0.5, true, 0.71));
        Assert.Equal((true, "global-softmax+margin"), (global.IsConfident, global.ThresholdKind));
        Assert.False(Decide(options => (options.GlobalThreshold, options.UseMarginThresholds, options.GlobalMarginThreshold) = (0.5, true, 0.72)).IsConfident);
        Assert.False(Decide(options => (options.GlobalThreshold, options.UseMarginThresholds) = (0.5, true)).IsConfident);
        Assert.False(Decide(options =>
        {
            (options.GlobalThreshold, options.UseMarginThresholds, options.GlobalMarginThreshold, options.UsePerTypeThresholds) = (0.5, true, 0.5, true);
            // With per-type thresholds on, the Invoice margin entry of 0.72 overrides the global
            // margin of 0.5 and refuses.
            options.PerLabelMarginThresholds["Invoice"] = 0.72;
        }).IsConfident);
    }

    [Fact]
    public void ErrorGuardNeedsAProbabilityStrictlyAboveIt()
    {
        double confidence = Decide(_ => { }).Confidence;
        var atGuard = Decide(options =>
        {
            (options.GlobalThreshold, options.UseErrorGuard) = (0.5, true);
            // A guard equal to the probability refuses, while 0.78, just below 0.7861, accepts.
            options.PerLabelErrorGuardThresholds["Invoice"] = confidence;
        });
        Assert.Equal((false, "global-softmax+error-guard"), (atGuard.IsConfident, atGuard.ThresholdKind));
        Assert.True(Decide(options =>
        {
            (options.GlobalThreshold, options.UseErrorGuard) = (0.5, true);
            options.PerLabelErrorGuardThresholds["Invoice"] = 0.78;
        }).IsConfident);
    }

    [Fact]
    public void EnergyGatesAcceptFromTheirThreshold()
    {
        // The energy is 2.6407: 2.64 accepts, 2.65 refuses, and a missing energy threshold refuses
        // even when the softmax check passes.
        var energy = Decide(options => (options.UnknownStrategy, options.GlobalThreshold, options.EnergyThreshold) = ("Energy", 0.5, 2.64));
        Assert.Equal((true, "global-softmax+global-energy"), (energy.IsConfident, energy.ThresholdKind));
        Assert.False(Decide(options => (options.UnknownStrategy, options.GlobalThreshold, options.EnergyThreshold) = ("Energy", 0.5, 2.65)).IsConfident);
        Assert.False(Decide(options => (options.UnknownStrategy, options.GlobalThreshold) = ("Energy", 0.5)).IsConfident);

        // EnergyOnly reports the energy threshold and the energy as its decision score. A softmax
        // threshold alone is not enough for it.
        var energyOnly = Decide(options => (options.UnknownStrategy, options.EnergyThreshold) = ("EnergyOnly", 2.64));
        Assert.Equal((true, 2.64, "global-energy"), (energyOnly.IsConfident, energyOnly.Threshold, energyOnly.ThresholdKind));
        Assert.Equal(2.6407, energyOnly.DecisionScore, 0.0001);
        Assert.False(Decide(options => (options.UnknownStrategy, options.EnergyThreshold) = ("EnergyOnly", 2.65)).IsConfident);
        Assert.False(Decide(options => (options.UnknownStrategy, options.GlobalThreshold) = ("EnergyOnly", 0.5)).IsConfident);
    }

    [Fact]
    public void UnknownClassOnTopGivesNoResultsAndIsNeverListed()
    {
        // With [CLS] and [SEP], two unknown words give the unknown label 2 * 4 / 4 = 2 against 0
        // for the rest, so it is on top.
        Assert.Empty(Classify("lorem ipsum", options => options.UnknownStrategy = "UnknownClass"));
        Assert.Empty(Classify("lorem ipsum", options => options.UnknownStrategy = "UnknownClassEnergy"));
        // The unknown output stays open under UnknownClass even when it is not an active label.
        Assert.Empty(Classify("lorem ipsum", options => (options.UnknownStrategy, options.ActiveLabels) = ("UnknownClass", ["Invoice", "Letter"])));
        // Under the default strategy the same text still lists the three real labels but never the
        // unknown one.
        var legacy = Classify("lorem ipsum", _ => { });
        Assert.Equal(["Invoice", "Contract", "Letter"], legacy.Select(result => result.DocumentType));
    }

    [Fact]
    public void InactiveLabelsAreMasked()
    {
        // The text scores Invoice 1.6 and Contract 0.8, but Invoice is not active, so Contract
        // leads and Invoice's probability falls near zero.
        var results = Classify("invoice invoice contract", options => options.ActiveLabels = new(["Contract", "Letter"], StringComparer.OrdinalIgnoreCase));
        Assert.Equal("Contract", results[0].DocumentType);
        Assert.True(results.Single(result => result.DocumentType == "Invoice").Confidence < 1e-6);
    }

    [Fact]
    public void TemperatureChangesConfidenceButNotOrder()
    {
        var plain = Classify("invoice invoice contract", _ => { });
        // The top confidence drops while the label order stays the same.
        var scaled = Classify("invoice invoice contract", options => options.BestT = 2.0);
        Assert.Equal(plain.Select(result => result.DocumentType), scaled.Select(result => result.DocumentType));
        Assert.True(scaled[0].Confidence < plain[0].Confidence);
    }

    /// <summary>
    /// Collects every reported message so a test can inspect them.
    /// </summary>
    private sealed class Reports : List<ProgressMessage>, IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value) => Add(value);
    }

    [Theory]
    [InlineData("")]
    [InlineData("model.onnx")]
    [InlineData("tokenizer.json")]
    public void InitializeReportsAMissingModelPartAndReturnsFalse(string missing)
    {
        using var root = new SampleRoot();
        // An empty name removes the whole onnx folder rather than one file.
        if (missing == "")
            Directory.Delete(root.Onnx, recursive: true);
        else
            File.Delete(Path.Combine(root.Onnx, missing));
        var reports = new Reports();
        using var classifier = new TextClassifierBertOnnx(new TextClassifierOnnxOptions { LocalModelPath = root.Onnx });
        Assert.False(classifier.Initialize(reports, 7));
        // Exactly one report, an Error carrying the caller's process id 7.
        Assert.Equal((7, ProgressTypes.Error), (reports.Single().ProcessId, reports.Single().Type));
    }

    [Fact]
    public void CallsAfterDisposeThrow()
    {
        var classifier = new TextClassifierBertOnnx(new TextClassifierOnnxOptions { LocalModelPath = ShippedOnnx });
        classifier.Dispose();
        Assert.Throws<ObjectDisposedException>(() => classifier.Initialize());
        Assert.Throws<ObjectDisposedException>(() => classifier.ClassifyTexts(["invoice"]));

        // A batch that waits for the inference lock while the classifier is disposed stops there.
        var waited = new TextClassifierBertOnnx(new TextClassifierOnnxOptions { LocalModelPath = ShippedOnnx });
        Assert.True(waited.Initialize());
        // The private lock is read by reflection so the test can hold it while a classification
        // waits on it.
        object inferenceLock = typeof(TextClassifierBertOnnx)
            .GetField("_inferenceLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(waited)!;
        Exception? failure = null;
        var batch = new Thread(() => failure = Record.Exception(() => waited.ClassifyText("invoice")));
        lock (inferenceLock)
        {
            batch.Start();
            // Dispose runs while the test still holds the lock, so the waiting call only enters
            // after disposal. The test returns here, which shows Dispose does not wait for that
            // lock.
            SpinWait.SpinUntil(() => batch.ThreadState == ThreadState.WaitSleepJoin);
            waited.Dispose();
        }
        batch.Join();
        Assert.IsType<ObjectDisposedException>(failure);
    }

    [Fact]
    public void SharedInstanceIsDisposedByItsLastReleaseOrAtOnceByForceShutdown()
    {
        var options = new TextClassifierOnnxOptions { LocalModelPath = ShippedOnnx };
        try
        {
            // GetInstance with options and then without options returns one object and takes two
            // holds. A single release leaves it usable.
            var shared = TextClassifierBertOnnx.GetInstance(options);
            Assert.Same(shared, TextClassifierBertOnnx.GetInstance());
            TextClassifierBertOnnx.ReleaseInstance();
            Assert.NotEmpty(shared.ClassifyText("invoice"));
            // Disposing the shared object directly ends it, even though a hold remains.
            shared.Dispose();
            Assert.Throws<ObjectDisposedException>(() => shared.ClassifyText("invoice"));

            var forced = TextClassifierBertOnnx.GetInstance(options);
            Assert.NotSame(shared, forced);
            TextClassifierBertOnnx.GetInstance();
            // ForceShutdown disposes the instance at once despite two outstanding holds.
            TextClassifierBertOnnx.ForceShutdown();
            Assert.Throws<ObjectDisposedException>(() => forced.ClassifyText("invoice"));
        }
        finally
        {
            // This clears the static shared instance even when an assertion fails, so later tests
            // start without one.
            TextClassifierBertOnnx.ForceShutdown();
        }
    }
}
