/*
 * Checks ClassLocatorModelContractInspector on disposable copies of the sample model folder.
 * InspectActiveModelFolder requires the folder, its onnx files and a well-formed id2label in
 * config.json. ValidateLabels then compares the labels with a catalog and checks the benchmark
 * manifest. Edit rewrites chosen manifest fields before validation, so each case changes only what
 * it lists. ReadTrainingDocumentCount gives null for any missing or unusable count.
 */
using System.Text.Json.Nodes;

namespace GarbeTix.Tests;

/// <summary>The model contract: required files, id2label, catalog and benchmark manifest checks.</summary>
public class InspectorTests
{
    /// <summary>
    /// The model also carries __unknown__, yet this catalog is accepted without it.
    /// </summary>
    private static readonly string[] Catalog = ["Invoice", "Contract", "Letter"];

    private static ClassLocatorModelContract Validate(SampleRoot root, IEnumerable<string>? catalog = null)
    {
        var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(root.Folder);
        ClassLocatorModelContractInspector.ValidateLabels(contract, catalog ?? Catalog);
        return contract;
    }

    // Each pair is a dotted path into the benchmark manifest and its new JSON value; no value removes it.
    private static void Edit(SampleRoot root, string[] edits) => root.EditBenchmark(manifest =>
    {
        for (int index = 0; index < edits.Length; index += 2)
        {
            string[] path = edits[index].Split('.');
            // Walks every path segment but the last, creating missing objects on the way. For
            // example, recipe.useErrorGuard ends at the recipe object.
            var parent = path[..^1].Aggregate(manifest, (node, name) => (node[name] ??= new JsonObject()).AsObject());
            // A path with no value after it is the final, unpaired entry and is removed instead.
            if (index + 1 < edits.Length)
                parent[path[^1]] = JsonNode.Parse(edits[index + 1]);
            else
                parent.Remove(path[^1]);
        }
    });

    [Theory]
    [InlineData("", typeof(DirectoryNotFoundException))]
    [InlineData("onnx", typeof(DirectoryNotFoundException))]
    [InlineData("onnx/model.onnx", typeof(FileNotFoundException))]
    [InlineData("onnx/tokenizer.json", typeof(FileNotFoundException))]
    [InlineData("onnx/config.json", typeof(FileNotFoundException))]
    public void EachRequiredPartMustExist(string missing, Type expected)
    {
        using var root = new SampleRoot();
        // An empty name resolves to the model folder itself.
        string path = Path.Combine(root.Folder, missing);
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
        else
            File.Delete(path);
        Assert.Throws(expected, () => ClassLocatorModelContractInspector.InspectActiveModelFolder(root.Folder));
    }

    /// <summary>
    /// Each case pairs a broken id2label with a fragment of the message it must raise. This covers
    /// an array, a non-numeric key, a gap, a repeated key, a blank label, a single label, labels
    /// differing only in case, and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"id2label\": [\"Invoice\", \"Contract\"]}", "object-valued")]
    [InlineData("{\"id2label\": {\"0\": \"Invoice\", \"one\": \"Contract\"}}", "non-numeric")]
    [InlineData("{\"id2label\": {\"0\": \"Invoice\", \"2\": \"Contract\"}}", "contiguous")]
    [InlineData("{\"id2label\": {\"0\": \"Invoice\", \"0\": \"Contract\"}}", "contiguous")]
    [InlineData("{\"id2label\": {\"0\": \"Invoice\", \"1\": \" \"}}", "empty label")]
    [InlineData("{\"id2label\": {\"0\": \"Invoice\"}}", "at least two")]
    [InlineData("{\"id2label\": {\"0\": \"Invoice\", \"1\": \"INVOICE\"}}", "case-ambiguous")]
    [InlineData("{\"id2label\": ", "not valid JSON")]
    public void Id2LabelMustBeAContiguousMapOfDistinctLabels(string config, string expectedMessage)
    {
        using var root = new SampleRoot();
        root.Write("onnx/config.json", config);
        var error = Assert.Throws<InvalidOperationException>(() => ClassLocatorModelContractInspector.InspectActiveModelFolder(root.Folder));
        Assert.Contains(expectedMessage, error.Message);
    }

    [Fact]
    public void Id2LabelKeysMayComeInAnyOrder()
    {
        using var root = new SampleRoot();
        root.Write("onnx/config.json", "{\"id2label\": {\"1\": \"Contract\", \"0\": \"Invoice\"}}");
        // Labels come back ordered by their numeric key, not by their order in the file.
        Assert.Equal(["Invoice", "Contract"], ClassLocatorModelContractInspector.InspectActiveModelFolder(root.Folder).Labels);
    }

    [Fact]
    public void CatalogMismatchNamesWhatIsMissingAndUnexpected()
    {
        using var root = new SampleRoot();
        var error = Assert.Throws<InvalidOperationException>(() => Validate(root, ["Invoice", "Contract", "Receipt"]));
        Assert.Contains("Missing model labels: [Receipt]", error.Message);
        Assert.Contains("Unexpected model labels: [Letter]", error.Message);
        // A blank catalog entry and two entries differing only in case are refused as well.
        Assert.Throws<InvalidOperationException>(() => Validate(root, ["Invoice", " "]));
        Assert.Throws<InvalidOperationException>(() => Validate(root, ["Invoice", "Contract", "Letter", "letter"]));
    }

    /// <summary>
    /// Refused cases include a catalog that differs, is missing or holds a non-string; active
    /// labels that are too few, case-duplicated or unknown; a labels field; a zero or missing
    /// temperature; out-of-range or non-numeric thresholds; an unknown pooling or zero first-window
    /// weight; and quantization without a validation that applied it, or with a blank fallback
    /// reason.
    /// </summary>
    [Theory]
    [InlineData("catalogLabels", "[\"Invoice\", \"Contract\"]")]
    [InlineData("catalogLabels")]
    [InlineData("catalogLabels", "[\"Invoice\", \"Contract\", \"Letter\", 3]")]
    [InlineData("activeLabels", "[\"Invoice\"]")]
    [InlineData("activeLabels", "[\"Invoice\", \"invoice\"]")]
    [InlineData("activeLabels", "[\"Invoice\", \"Receipt\"]")]
    [InlineData("labels", "[\"Invoice\", \"Contract\", \"Letter\"]")]
    [InlineData("temperature", "0")]
    [InlineData("temperature")]
    [InlineData("globalThreshold", "1.5")]
    [InlineData("energyThreshold", "\"high\"")]
    [InlineData("recipe.documentPooling", "\"Median\"")]
    [InlineData("recipe.firstWindowWeight", "0")]
    [InlineData("recipe.onnxQuantization", "\"DynamicInt8\"")]
    [InlineData("recipe.onnxQuantization", "\"DynamicInt8\"", "onnxValidation", "{\"quantization\": \"None\", \"requestedQuantization\": \"DynamicInt8\", \"fallbackReason\": \" \"}")]
    [InlineData("perLabelThresholds")]
    [InlineData("perLabelThresholds", "{\"Receipt\": 0.5}")]
    [InlineData("perLabelThresholds.Invoice", "1.5")]
    [InlineData("recipe.useMarginThresholds", "true")]
    [InlineData("recipe.useMarginThresholds", "true", "perLabelMarginThresholds", "{\"Invoice\": \"high\"}")]
    [InlineData("recipe.useMarginThresholds", "true", "perLabelMarginThresholds", "{}", "globalMarginThreshold", "2")]
    [InlineData("recipe.useErrorGuard", "true")]
    [InlineData("recipe.useErrorGuard", "true", "perLabelErrorGuardThresholds", "{\"Invoice\": null}")]
    public void BenchmarkManifestIsRefused(params string[] edits)
    {
        using var root = new SampleRoot();
        Edit(root, edits);
        Assert.Throws<InvalidOperationException>(() => Validate(root));
    }

    /// <summary>
    /// A null per-label entry, a null global threshold with a negative energy threshold, a recorded
    /// quantization fallback with its reason, and no recipe at all are all accepted.
    /// </summary>
    [Theory]
    [InlineData("activeLabels", "[\"Invoice\", \"Letter\"]", "perLabelThresholds", "{\"Letter\": null}")]
    [InlineData("globalThreshold", "null", "energyThreshold", "-3.5")]
    [InlineData("recipe.onnxQuantization", "\"DynamicInt8\"", "onnxValidation", "{\"quantization\": \"DynamicInt8\"}")]
    [InlineData("recipe.onnxQuantization", "\"DynamicInt8\"", "onnxValidation", "{\"quantization\": \"None\", \"requestedQuantization\": \"DynamicInt8\", \"fallbackReason\": \"no INT8 kernels\"}")]
    [InlineData("recipe.useMarginThresholds", "true", "perLabelMarginThresholds", "{\"Invoice\": null, \"Letter\": 0.2}")]
    [InlineData("recipe.useErrorGuard", "true", "perLabelErrorGuardThresholds", "{\"Invoice\": 0.9}")]
    [InlineData("recipe")]
    public void BenchmarkManifestIsAccepted(params string[] edits)
    {
        using var root = new SampleRoot();
        Edit(root, edits);
        Validate(root);
    }

    [Fact]
    public void InvalidBenchmarkJsonIsRefused()
    {
        using var root = new SampleRoot();
        root.Write("benchmark-manifest.json", "{\"catalogLabels\": [");
        // Inspection does not read the benchmark manifest, so it succeeds. Only the calls that
        // read the manifest fail.
        var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(root.Folder);
        Assert.Contains("not valid JSON", Assert.Throws<InvalidOperationException>(() => ClassLocatorModelContractInspector.ValidateLabels(contract, Catalog)).Message);
        Assert.Throws<InvalidOperationException>(() => ClassLocatorModelContractInspector.ReadTrainingDocumentCount(contract));
    }

    /// <summary>
    /// A missing field, a negative number, a string and a value above Int32.MaxValue all give null.
    /// </summary>
    [Theory]
    [InlineData("trainingDocuments")]
    [InlineData("trainingDocuments", "-1")]
    [InlineData("trainingDocuments", "\"120\"")]
    [InlineData("trainingDocuments", "3000000000")]
    public void TrainingDocumentCountIsNullUnlessAWholeNonNegativeNumber(params string[] edits)
    {
        using var root = new SampleRoot();
        Edit(root, edits);
        Assert.Null(ClassLocatorModelContractInspector.ReadTrainingDocumentCount(Validate(root)));
    }

    [Fact]
    public void TrainingDocumentCountIsNullWithoutABenchmarkManifest()
    {
        using var root = new SampleRoot();
        File.Delete(Path.Combine(root.Folder, "benchmark-manifest.json"));
        // Removing the manifest still passes Validate, so the manifest is optional there.
        Assert.Null(ClassLocatorModelContractInspector.ReadTrainingDocumentCount(Validate(root)));
    }
}
