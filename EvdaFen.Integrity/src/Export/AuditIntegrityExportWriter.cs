/*
 * Builds a zip archive for one audit chain and returns its manifest. The archive holds a readme
 * entry, then a newline-delimited JSON events entry that is SHA-256 hashed as it is written, then
 * optional anchor and start-anchor JSON entries, and finally a manifest. The manifest records the
 * event count, the sequence range, the head hash and the events digest. Any anchor or event from
 * another chain causes a throw, and the destination stream stays open afterwards.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using static System.Buffers.BuffersExtensions;
using System.Text.Json;

namespace EvdaFen.Integrity.Export;

public static class AuditIntegrityExportWriter
{
    public static async Task<AuditIntegrityExportManifest> WriteAsync(
        Stream destination,
        string chainKey,
        IAsyncEnumerable<AuditIntegrityExportEvent> events,
        StoredAuditAnchor? anchor,
        long unchainedEventCount,
        DateTimeOffset exportedAt,
        StoredAuditAnchor? startAnchor = null,
        string? verificationGuideUrl = null,
        string? readerLanguage = null,
        CancellationToken ct = default)
    {
        // Both anchors are checked before the archive is created, so a mismatch throws before
        // anything is written to the destination.
        if (anchor is not null && anchor.Payload.ChainKey != chainKey)
            throw new ArgumentException($"Anchor {anchor.AnchorId} belongs to chain {anchor.Payload.ChainKey}, not {chainKey}.", nameof(anchor));
        if (startAnchor is not null && startAnchor.Payload.ChainKey != chainKey)
            throw new ArgumentException($"Start anchor {startAnchor.AnchorId} belongs to chain {startAnchor.Payload.ChainKey}, not {chainKey}.", nameof(startAnchor));

        // leaveOpen keeps the caller's stream usable once the archive is disposed at method exit,
        // which is when the zip's central directory is written.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        await WriteTextEntryAsync(archive, AuditIntegrityExportFormat.ReadmeEntry,
                AuditIntegrityExportReadme.Build(
                    chainKey,
                    verificationGuideUrl ?? AuditIntegrityExportFormat.DefaultVerificationGuideUrl,
                    startAnchor is not null),
                ct);

        // These are running totals over the stream; with zero events, first, last and head stay
        // null and so do the matching manifest fields.
        long count = 0;
        long? first = null;
        long? last = null;
        byte[]? head = null;
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The block closes the events entry before any later entry is created, because Create mode
        // allows only one open entry at a time.
        await using (var entry = archive.CreateEntry(AuditIntegrityExportFormat.EventsEntry).Open())
        {
            // One buffer is reused for every event; ResetWrittenCount empties it before each line.
            var line = new ArrayBufferWriter<byte>();
            await foreach (var auditEvent in events.WithCancellation(ct))
            {
                // A foreign event throws partway through, after earlier lines have already been
                // written to the entry.
                if (auditEvent.ChainKey != chainKey)
                    throw new InvalidOperationException($"Event {auditEvent.EventId} belongs to chain {auditEvent.ChainKey}, not {chainKey}.");

                line.ResetWrittenCount();
                WriteLine(line, auditEvent);
                // The hash covers exactly the bytes written, including each trailing newline, so
                // EventsSha256 digests the entry's uncompressed content.
                sha256.AppendData(line.WrittenSpan);
                await entry.WriteAsync(line.WrittenMemory, ct);
                count++;
                // first keeps the first IngestSeq seen, while last and head track the most recent
                // event; sequences 5, 6, 7 give first 5 and last 7.
                first ??= auditEvent.IngestSeq;
                last = auditEvent.IngestSeq;
                head = auditEvent.EventHash;
            }
        }

        if (anchor is not null)
            await WriteTextEntryAsync(archive, AuditIntegrityExportFormat.AnchorEntry, AuditAnchorPublication.ToJson(anchor), ct);
        if (startAnchor is not null)
            await WriteTextEntryAsync(archive, AuditIntegrityExportFormat.StartAnchorEntry,
                    AuditAnchorPublication.ToJson(startAnchor), ct);

        var manifest = new AuditIntegrityExportManifest
        {
            ChainKey = chainKey,
            ExportedAt = exportedAt,
            EventCount = count,
            FirstIngestSeq = first,
            LastIngestSeq = last,
            HeadEventHash = head is null ? null : Convert.ToHexString(head),
            EventsSha256 = Convert.ToHexStringLower(sha256.GetHashAndReset()),
            AnchorId = anchor?.AnchorId,
            FromIngestSeq = startAnchor?.Payload.HeadIngestSeq,
            StartAnchorId = startAnchor?.AnchorId,
            UnchainedEventCount = unchainedEventCount,
            ReaderLanguage = AuditIntegrityExportFormat.NormalizeReaderLanguage(readerLanguage)
        };
        // The manifest is written after all other entries.
        await WriteTextEntryAsync(archive, AuditIntegrityExportFormat.ManifestEntry,
                JsonSerializer.Serialize(manifest, AuditIntegrityExportFormat.ManifestJsonOptions), ct);
        return manifest;
    }

    private static void WriteLine(IBufferWriter<byte> buffer, AuditIntegrityExportEvent auditEvent)
    {
        // Disposing the writer flushes its JSON into the buffer; without that, the newline would
        // land before the object's bytes.
        using (var writer = new Utf8JsonWriter(buffer, AuditIntegrityExportFormat.LineWriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("chainKey", auditEvent.ChainKey);
            writer.WriteNumber("ingestSeq", auditEvent.IngestSeq);
            writer.WriteString("eventId", auditEvent.EventId);
            writer.WriteString("prevHash", Convert.ToHexString(auditEvent.PrevHash));
            writer.WriteString("eventHash", Convert.ToHexString(auditEvent.EventHash));
            writer.WriteString("rawEvent", auditEvent.RawEvent);
            writer.WriteEndObject();
        }
        buffer.Write("\n"u8);
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark, so each entry starts directly with its
    /// text.
    /// </summary>
    private static async Task WriteTextEntryAsync(ZipArchive archive, string name, string content, CancellationToken ct)
    {
        await using var entry = archive.CreateEntry(name).Open();
        await entry.WriteAsync(Encoding.UTF8.GetBytes(content), ct);
    }
}
