/*
 * These tests check that a BertModelSnapshot holds models/.activation.lock exclusively while it
 * lives. They also check that it releases the lock on Dispose or when construction fails, and that
 * it rejects versions that are not bare folder names. For RetainedResourceCache, they check that
 * leased resources are never evicted, that vacant ones go least recently used first, and that
 * failed creations leave nothing behind.
 */
namespace GarbeTix.Tests;

/// <summary>The activation guard of BertModelSnapshot and the sharing of classifiers.</summary>
public class SnapshotTests
{
    private static string LockPath(SampleRoot root) => Path.Combine(root.Root, "models", ".activation.lock");

    /// <summary>
    /// Opening with FileShare.None fails with an IOException while another handle holds the file.
    /// Because FileNotFoundException is also an IOException, a missing file also returns false.
    /// </summary>
    private static bool CanOpenForWriting(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    [Fact]
    public void ActivationLockIsHeldWhileTheSnapshotLives()
    {
        using var root = new SampleRoot();
        // The lock file is created first so that a false probe result means the lock is held, not
        // that the file is absent.
        File.WriteAllText(LockPath(root), "");
        var snapshot = new BertModelSnapshot(root.Root, "active");
        Assert.False(CanOpenForWriting(LockPath(root)));
        snapshot.Dispose();
        Assert.True(CanOpenForWriting(LockPath(root)));
    }

    [Fact]
    public void ActivationLockIsReleasedWhenOpeningFails()
    {
        using var root = new SampleRoot();
        File.WriteAllText(LockPath(root), "");
        // Overwriting model.onnx with three bytes makes opening fail. The lock must still be free
        // afterwards.
        File.WriteAllBytes(Path.Combine(root.Onnx, "model.onnx"), [1, 2, 3]);
        Assert.Throws<InvalidOperationException>(() => new BertModelSnapshot(root.Root, "active"));
        Assert.True(CanOpenForWriting(LockPath(root)));
    }

    /// <summary>
    /// Empty, blank, dot and dot-dot names and any name with a separator must be rejected with
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(" ")]
    [InlineData(".")]
    [InlineData("..")]
    [InlineData("models/active")]
    [InlineData("../active")]
    public void VersionMustBeABareFolderName(string version)
    {
        Assert.Throws<ArgumentException>(() => new BertModelSnapshot(SampleRoot.Shipped, version));
    }

    /// <summary>
    /// Records disposal so the tests can see when the cache disposes a resource.
    /// </summary>
    private sealed class Resource : IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// The capacity is 2. When "newer" is acquired there are three entries, so the only vacant one,
    /// "older", is disposed. When "last" is acquired, "newer" is now the only vacant entry and is
    /// evicted, while "leased" survives both times.
    /// </summary>
    [Fact]
    public void CacheEvictsTheLeastRecentlyUsedVacantResourceAndNeverALeasedOne()
    {
        using var cache = new RetainedResourceCache<Resource>(2);
        var leased = cache.Acquire("leased", () => new Resource());
        var older = cache.Acquire("older", () => new Resource());
        older.Dispose();
        var newer = cache.Acquire("newer", () => new Resource());
        newer.Dispose();
        Assert.True(older.Resource.Disposed);
        Assert.False(newer.Resource.Disposed);
        Assert.False(leased.Resource.Disposed);

        var last = cache.Acquire("last", () => new Resource());
        Assert.True(newer.Resource.Disposed);
        Assert.False(leased.Resource.Disposed);
        last.Dispose();
        leased.Dispose();
    }

    [Fact]
    public void SecondDisposeOfALeaseDoesNotReleaseAnotherLease()
    {
        // With a capacity of 1, both leases share the "shared" resource. If the second Dispose of
        // first counted again, "shared" would be vacant and evicted when "other" is added.
        using var cache = new RetainedResourceCache<Resource>(1);
        var first = cache.Acquire("shared", () => new Resource());
        var second = cache.Acquire("shared", () => new Resource());
        first.Dispose();
        first.Dispose();
        cache.Acquire("other", () => new Resource()).Dispose();
        Assert.False(second.Resource.Disposed);
    }

    [Fact]
    public void FailedCreationLeavesNothingCached()
    {
        using var cache = new RetainedResourceCache<Resource>(2);
        // The creator's exception propagates to the caller and RetainedCount stays 0.
        Assert.Throws<InvalidOperationException>(() => cache.Acquire("broken", () => throw new InvalidOperationException()));
        Assert.Equal(0, cache.RetainedCount);
        // The session pool likewise throws InvalidOperationException for a model path that does
        // not exist.
        Assert.Throws<InvalidOperationException>(() => BertOnnxSessionPool.Acquire(new TextClassifierOnnxOptions { LocalModelPath = "/nonexistent" }, null!, 0));
    }
}
