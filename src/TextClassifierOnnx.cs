/*
 * Keeps a count-bounded set of disposable resources keyed by a string identity and lends them out
 * through leases that count borrowers, so a resource is disposed only once it has left the set and
 * no lease holds it. Acquire creates or reuses an entry, raises its lease count and access stamp,
 * then trims the least recently touched idle entries. Release, Clear and Dispose all collect
 * resources under one lock and dispose them after the lock is released. The file also declares a
 * result record with a label, confidence and threshold details, and a mutable bag of inference
 * settings.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Runtime.CompilerServices;

using Tokenizers.DotNet;

namespace GarbeTix;

/// <summary>
/// Bounds native inference resources without disposing one still borrowed by an
/// active request.
/// </summary>
internal sealed class RetainedResourceCache<T> : IDisposable where T : class, IDisposable
{
    /// <summary>
    /// This is a soft limit: leased entries are never evicted, so the count can exceed it until
    /// leases return.
    /// </summary>
    private readonly int _maximumRetained;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    /// <summary>
    /// A single increasing stamp shared by every entry, so a lower LastAccess means touched
    /// earlier; trimming evicts the lowest.
    /// </summary>
    private long _accessSequence;
    private bool _disposed;

    internal RetainedResourceCache(int maximumRetained)
    {
        if (maximumRetained < 1) throw new ArgumentOutOfRangeException(nameof(maximumRetained));
        _maximumRetained = maximumRetained;
    }

    /// <summary>
    /// The factory runs inside the lock and only when the identity is absent, so concurrent callers
    /// for one identity share one resource, and a throwing factory adds nothing. Example with limit
    /// 1: A is leased, then B is acquired, and trimming finds no idle entry, so both stay;
    /// releasing A gives it the newer stamp and makes it idle, so A is evicted and disposed.
    /// </summary>
    internal Lease Acquire(string identity, Func<T> factory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        ArgumentNullException.ThrowIfNull(factory);
        Lease lease;
        List<T> trimmed;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_entries.TryGetValue(identity, out Entry? entry))
            {
                entry = new(identity, factory());
                _entries.Add(identity, entry);
            }
            entry.LeaseCount++;
            entry.LastAccess = ++_accessSequence;
            lease = new(this, entry);
            // Trimming comes after the new lease is counted, so the entry just handed out cannot
            // be evicted.
            trimmed = TrimUnlocked();
        }

        // Dispose is called outside the lock so a slow disposal does not block other callers.
        DisposeAll(trimmed);
        return lease;
    }

    internal void Clear()
    {
        List<T> disposable;
        lock (_gate) disposable = RetireAllUnlocked();
        DisposeAll(disposable);
    }

    internal int RetainedCount { get { lock (_gate) return _entries.Count; } }

    public void Dispose()
    {
        List<T> disposable;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            disposable = RetireAllUnlocked();
        }
        DisposeAll(disposable);
    }

    private void Release(Entry entry)
    {
        List<T> disposable = [];
        lock (_gate)
        {
            // This ignores a release that has no matching acquire; each Lease already releases at
            // most once.
            if (entry.LeaseCount <= 0) return;
            entry.LeaseCount--;
            entry.LastAccess = ++_accessSequence;
            // A retired entry is no longer in the dictionary, so its last borrower disposes it;
            // otherwise this release may have left an idle entry that can now be trimmed.
            if (entry.Retired && entry.LeaseCount == 0) disposable.Add(entry.Resource);
            else disposable.AddRange(TrimUnlocked());
        }
        DisposeAll(disposable);
    }

    private List<T> TrimUnlocked()
    {
        List<T> disposable = [];
        while (_entries.Count > _maximumRetained)
        {
            // Only a vacant resource may leave the cache.
            Entry? candidate = _entries.Values
                .Where(entry => entry.LeaseCount == 0)
                .MinBy(entry => entry.LastAccess);
            // Every entry over the limit is leased, so the loop stops instead of spinning.
            if (candidate is null) break;
            _entries.Remove(candidate.Identity);
            candidate.Retired = true;
            disposable.Add(candidate.Resource);
        }
        return disposable;
    }

    private List<T> RetireAllUnlocked()
    {
        List<T> disposable = [];
        foreach (Entry entry in _entries.Values)
        {
            entry.Retired = true;
            // Leased entries are only marked retired here; the final Release of each one disposes
            // it.
            if (entry.LeaseCount == 0) disposable.Add(entry.Resource);
        }
        _entries.Clear();
        return disposable;
    }

    private static void DisposeAll(IEnumerable<T> resources)
    {
        foreach (T resource in resources) resource.Dispose();
    }

    internal sealed class Entry(string identity, T resource)
    {
        internal string Identity { get; } = identity;
        internal T Resource { get; } = resource;
        internal int LeaseCount { get; set; }
        internal long LastAccess { get; set; }
        internal bool Retired { get; set; }
    }

    internal sealed class Lease(RetainedResourceCache<T> owner, Entry entry) : IDisposable
    {
        private RetainedResourceCache<T>? _owner = owner;
        private readonly Entry _entry = entry;

        internal T Resource => _entry.Resource;
        internal string Identity => _entry.Identity;

        public void Dispose()
        {
            // Exchange lets only the first of repeated or concurrent Dispose calls reach Release.
            RetainedResourceCache<T>? owner = Interlocked.Exchange(ref _owner, null);
            owner?.Release(_entry);
        }
    }
}

public record ClassificationResultOnnx(string DocumentType, double Confidence,
                                   bool IsConfident = true,
                                   double DecisionScore = double.NaN,
                                   double? Threshold = null,
                                   string ThresholdKind = "legacy");

public class TextClassifierOnnxOptions
{
    public string? LocalModelPath { get; set; }
    public bool VerboseLogging { get; set; } = false;
    public SessionOptions? SessionOptions { get; set; }
    public HashSet<string>? ActiveLabels { get; set; }
    public int InferenceChunks { get; set; } = 1;
    public int InferenceBatchSize { get; set; } = 8;
    public bool UsePerTypeThresholds { get; set; } = false;
    public double BestT { get; set; } = 1.0;
    public double? GlobalThreshold { get; set; }
    public string WindowStrategy { get; set; } = "LegacyChunks";
    public string DocumentPooling { get; set; } = "MeanLogits";
    public double FirstWindowWeight { get; set; } = 2.0;
    public bool UseMarginThresholds { get; set; } = false;
    public bool UseErrorGuard { get; set; } = false;
    public string UnknownStrategy { get; set; } = "Legacy";
    public double? GlobalMarginThreshold { get; set; }
    public double? EnergyThreshold { get; set; }
    /// <summary>
    /// Keys match regardless of case, and a label may map to null.
    /// </summary>
    public Dictionary<string, double?> PerLabelThresholds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double?> PerLabelMarginThresholds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double?> PerLabelErrorGuardThresholds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
