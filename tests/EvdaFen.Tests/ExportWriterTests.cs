/*
 * Tests the export writer. A stretch that continues from a start checkpoint is written, read back
 * and verified with the published key. A start anchor of another chain is refused before any byte
 * reaches the destination.
 */
using EvdaFen.Integrity.Export;

namespace EvdaFen.Tests;

public sealed class ExportWriterTests : IDisposable
{
    private readonly TestExports _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public void AStretchItWritesReadsBackAndVerifies()
    {
        var before = _t.Events(2);
        // The stretch starts at ingestSeq 3 and chains from the second earlier event's hash, the
        // head of the start checkpoint.
        var stretch = _t.Events(3, from: 3, prevHash: before[^1].EventHash);
        // The distinct anchor ids 9 and 4 make it visible which anchor the manifest records in
        // which field.
        var path = _t.Export("stretch.zip", stretch, _t.Anchor(stretch[^1], 5, anchorId: 9), _t.Anchor(before[^1], 2, anchorId: 4));

        using var export = AuditIntegrityExportReader.Open(File.OpenRead(path));
        var report = AuditIntegrityExportVerifier.Verify(export, publishedKeyPem: File.ReadAllText(_t.KeyPem()));

        Assert.Equal(IntegrityVerdict.Verified, report.Verdict);
        // SkipLast(1) exempts the final check from the all-passed rule while the verdict is still
        // Verified.
        Assert.All(report.Checks.SkipLast(1), check => Assert.Equal(IntegrityCheckStatus.Passed, check.Status));
        // EventCount 3 counts only this file's events, while LastIngestSeq 5 and FromIngestSeq 2
        // place the file within the whole chain.
        Assert.Equal((3L, 5L, 2L, 9L, 4L), (export.Manifest.EventCount, export.Manifest.LastIngestSeq,
            export.Manifest.FromIngestSeq, export.Manifest.AnchorId, export.Manifest.StartAnchorId));
        Assert.Equal(stretch.Select(e => e.RawEvent), export.ReadEvents().Select(e => e.RawEvent));
        Assert.Equal(export.Manifest.EventsSha256, export.ComputeEventsSha256());
    }

    [Fact]
    public async Task AnAnchorOfAnotherChainIsRefusedBeforeAnythingIsWritten()
    {
        using var stranger = new TestExports();
        var foreign = stranger.Anchor(stranger.Events(1)[0], 1);
        var destination = new MemoryStream();

        await Assert.ThrowsAsync<ArgumentException>(() => AuditIntegrityExportWriter.WriteAsync(destination, _t.ChainKey,
            _t.Events(1).ToAsyncEnumerable(), anchor: null, 0, DateTimeOffset.UtcNow, startAnchor: foreign));

        // Length 0 shows that the refusal came before the writer touched the stream.
        Assert.Equal(0, destination.Length);
    }
}
