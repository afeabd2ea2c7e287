/*
 * Groups six path strings and a read-only label list into one immutable record with value
 * equality.
 */
using System.Collections.Generic;

namespace GarbeTix
{
    public sealed record ClassLocatorModelContract(
        string ActiveModelFolder,
        string InferenceFolder,
        string ModelPath,
        string TokenizerPath,
        string ConfigPath,
        IReadOnlyList<string> Labels,
        string BenchmarkManifestPath
    );
}
