using CECommon.Structures;
using GarbeTix;

// Opens one model version of a model root and classifies the texts given after it.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: GarbeTix.Example <model root> <version> <text> [<text> ...]");
    return 2;
}

string[] texts = args[2..];
using var snapshot = new BertModelSnapshot(args[0], args[1], new ConsoleProgress());
Console.WriteLine($"Content identity: {snapshot.ContentIdentity}");
Console.WriteLine($"Active labels: {string.Join(", ", snapshot.ActiveLabels)}");
// One text goes through Predict (its top five results), several through one PredictBatch.
IReadOnlyList<IReadOnlyList<ClassificationResultOnnx>> results = texts.Length == 1 ? [snapshot.Predict(texts[0])] : snapshot.PredictBatch(texts);
for (int index = 0; index < texts.Length; index++)
{
    Console.WriteLine($"Text: {texts[index]}");
    if (results[index].Count == 0)
        Console.WriteLine("  (no result)");
    foreach (var result in results[index])
        Console.WriteLine($"  {result.DocumentType,-12} {result.Confidence:F4}  confident: {result.IsConfident}  threshold: {result.Threshold?.ToString() ?? "none"} ({result.ThresholdKind})");
}
return 0;

/// <summary>Writes progress messages to the error stream as they are reported.</summary>
sealed class ConsoleProgress : IProgress<ProgressMessage>
{
    public void Report(ProgressMessage value) => Console.Error.WriteLine($"[{value.Type}] {value.Message}");
}
