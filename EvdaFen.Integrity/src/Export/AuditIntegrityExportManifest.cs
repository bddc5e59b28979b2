using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdaFen.Integrity.Export;

/// <summary>
/// The manifest of an exported audit log: what this export contains, taken as of
/// export time, and the hash of its events file. This is everything an offline
/// verifier needs to read first, before reading a single event.
/// </summary>
public sealed record AuditIntegrityExportManifest
{
    /// <summary>Always <c>evdafen-integrity-export</c>; present so a stray file is recognisable.</summary>
    public string Kind { get; init; } = AuditIntegrityExportFormat.Kind;

    /// <summary>
    /// Format revision. A reader checks this and refuses a revision it does not
    /// understand rather than guessing.
    /// </summary>
    public int FormatVersion { get; init; } = AuditIntegrityExportFormat.Version;

    /// <summary>The hash chain exported.</summary>
    public required string ChainKey { get; init; }

    /// <summary>
    /// When the export was produced. Recorded for operators; default when the
    /// manifest carries no readable timestamp.
    /// </summary>
    public required DateTimeOffset ExportedAt { get; init; }

    /// <summary>Number of lines in the events file.</summary>
    public required long EventCount { get; init; }

    /// <summary>
    /// The ingest sequence of the first and last events. Null when the export is empty.
    /// </summary>
    public long? FirstIngestSeq { get; init; }
    /// <inheritdoc cref="FirstIngestSeq" />
    public long? LastIngestSeq { get; init; }

    /// <summary>
    /// The <c>event_hash</c> of the last event. Binds the manifest to the file:
    /// substituting a different events file under the same manifest is caught
    /// because the head no longer matches.
    /// </summary>
    public string? HeadEventHash { get; init; }

    /// <summary>
    /// SHA-256 (lowercase hex) of the events file as given.
    /// </summary>
    public required string EventsSha256 { get; init; }

    /// <summary>
    /// The checkpoint id of the anchor included in the export, or null when there is none.
    /// </summary>
    public long? AnchorId { get; init; }

    /// <summary>
    /// Present when the export is a STRETCH of the chain rather than from its first
    /// event: the <c>ingest_seq</c> the stretch starts at. Null for a full export.
    /// </summary>
    public long? FromIngestSeq { get; init; }

    /// <summary>
    /// The checkpoint the stretch continues from, or null for a full export.
    /// </summary>
    public long? StartAnchorId { get; init; }

    /// <summary>
    /// Number of unchained events in the export. Zero when the manifest does not carry it.
    /// </summary>
    public required long UnchainedEventCount { get; init; }

    /// <summary>
    /// The language of the bundled verifier's reader-facing words, or null when the
    /// manifest carries none.
    /// </summary>
    public string? ReaderLanguage { get; init; }
}

/// <summary>The export file is unparseable or not what this verifier understands.</summary>
public sealed class AuditIntegrityExportFormatException : Exception
{
    /// <summary>Create with a message that a human can act on.</summary>
    public AuditIntegrityExportFormatException(string message) : base(message) { }
}

/// <summary>
/// Reads an export back: the manifest, the anchors and the events.
/// </summary>
public sealed class AuditIntegrityExportReader : IDisposable
{
    private readonly System.IO.Compression.ZipArchive _archive;

    private AuditIntegrityExportReader(
        System.IO.Compression.ZipArchive archive,
        AuditIntegrityExportManifest manifest,
        string? anchorJson,
        string? startAnchorJson)
    {
        _archive = archive;
        Manifest = manifest;
        AnchorJson = anchorJson;
        StartAnchorJson = startAnchorJson;
    }

    /// <summary>The parsed manifest.</summary>
    public AuditIntegrityExportManifest Manifest { get; }

    /// <summary>The anchor document's text, or null when the export carries none.</summary>
    public string? AnchorJson { get; }

    /// <summary>Checkpoint covering the stretch's start, or null when the export carries none.</summary>
    public string? StartAnchorJson { get; }

    /// <summary>
    /// Open an export zip. Throws <see cref="AuditIntegrityExportFormatException"/>
    /// when the manifest or the events file is missing.
    /// </summary>
    /// <param name="zip">A readable, seekable stream of the zip.</param>
    public static AuditIntegrityExportReader Open(Stream zip)
    {
        System.IO.Compression.ZipArchive archive;
        try
        {
            // The archive takes ownership of the stream and closes it when the reader is disposed;
            // a stream that is not a zip surfaces as InvalidDataException, here or while an entry
            // is read.
            archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: false);
        }
        catch (InvalidDataException)
        {
            throw new AuditIntegrityExportFormatException("the file is not a zip archive");
        }

        try
        {
            // The manifest is read into memory because it is small. events.ndjson is only checked
            // for presence, so a large events file is never buffered at open; ReadEvents and
            // ComputeEventsSha256 stream it later.
            var manifestBytes = ReadBytes(archive, AuditIntegrityExportFormat.ManifestEntry)
                ?? throw new AuditIntegrityExportFormatException("the export has no manifest.json");
            if (archive.GetEntry(AuditIntegrityExportFormat.EventsEntry) is null)
            {
                throw new AuditIntegrityExportFormatException("the export has no events.ndjson");
            }

            // Parsing comes after both presence checks, so a missing file is reported before any
            // problem in the manifest's content.
            var manifest = ParseManifest(manifestBytes);
            // Both anchors are optional: an absent entry gives null, while an empty entry gives an
            // empty array and is still decoded.
            var anchorBytes = ReadBytes(archive, AuditIntegrityExportFormat.AnchorEntry);
            var startAnchorBytes = ReadBytes(archive, AuditIntegrityExportFormat.StartAnchorEntry);
            return new AuditIntegrityExportReader(
                archive,
                manifest,
                anchorBytes is null ? null : DecodeOrThrow(anchorBytes, AuditIntegrityExportFormat.AnchorEntry),
                startAnchorBytes is null ? null : DecodeOrThrow(startAnchorBytes, AuditIntegrityExportFormat.StartAnchorEntry));
        }
        catch (InvalidDataException)
        {
            // A damaged entry surfaces as the zip format's exception when it is read.
            archive.Dispose();
            throw new AuditIntegrityExportFormatException("the zip archive is damaged");
        }
        catch
        {
            // The format throws above: dispose, then let them reach the caller.
            archive.Dispose();
            // On any failure no reader takes ownership of the archive, so it is disposed here and
            // the original exception is rethrown unchanged.
            throw;
        }
    }

    /// <summary>
    /// Stream the events file, one event per line. Lines are 1-based in any error.
    /// </summary>
    public IEnumerable<AuditIntegrityExportEvent> ReadEvents()
    {
        // This is an iterator, so the entry is opened on the first MoveNext and not when
        // ReadEvents is called, and errors appear during enumeration. Each enumeration opens a
        // fresh stream, so events can be read more than once. The null-forgiving operator relies
        // on Open having checked that the entry exists.
        using var stream = _archive.GetEntry(AuditIntegrityExportFormat.EventsEntry)!.Open();
        // Every line counts, blank ones too. A blank line in the middle of the file fails as
        // invalid JSON, so its number still matches what an editor shows.
        var lineNumber = 0;
        foreach (var rawLine in ReadLines(stream))
        {
            lineNumber++;
            string line;
            try
            {
                line = StrictUtf8.GetString(rawLine);
            }
            catch (DecoderFallbackException)
            {
                throw LineError(lineNumber, "is not valid UTF-8");
            }

            yield return ParseEvent(line, lineNumber);
        }
    }

    /// <summary>
    /// SHA-256 (lowercase hex) of the events file, streamed. This is what the
    /// manifest's <c>eventsSha256</c> must equal.
    /// </summary>
    public string ComputeEventsSha256()
    {
        using var stream = _archive.GetEntry(AuditIntegrityExportFormat.EventsEntry)!.Open();
        // This hashes the entry's bytes exactly as stored, line endings included. A CRLF copy
        // therefore hashes differently even though ReadEvents reads it the same. The lowercase hex
        // matches the manifest's form for a plain string comparison.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>Release the underlying archive.</summary>
    public void Dispose() => _archive.Dispose();

    /// <summary>
    /// Lines of a stream as raw bytes, split on LF; a carriage return at end of line
    /// is dropped for CRLF files.
    /// </summary>
    private static IEnumerable<byte[]> ReadLines(Stream stream)
    {
        // The accumulator carries a line across 64 KiB chunk boundaries and is reused for every
        // line.
        var line = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        // Read may return fewer bytes than the buffer holds, so the loop runs until it returns 0.
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            var start = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != (byte)'\n')
                {
                    continue;
                }

                line.Write(buffer, start, i - start);
                // ToArray copies the line before SetLength(0) clears the accumulator, so a yielded
                // line never shares storage with the next one.
                yield return TrimCarriageReturn(line.ToArray());
                line.SetLength(0);
                start = i + 1;
            }

            // The unterminated tail of this chunk is kept for the next chunk.
            line.Write(buffer, start, read - start);
        }

        // A final line without LF is still yielded. A file ending in LF gives no extra empty line,
        // and an empty file yields nothing.
        if (line.Length > 0)
        {
            yield return TrimCarriageReturn(line.ToArray());
        }
    }

    /// <summary>
    /// Only one trailing CR is removed: "a\r\r" becomes "a\r". A lone CR is never treated as a line
    /// break.
    /// </summary>
    private static byte[] TrimCarriageReturn(byte[] line) =>
        line.Length > 0 && line[^1] == (byte)'\r' ? line[..^1] : line;

    private static byte[]? ReadBytes(System.IO.Compression.ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name);
        if (entry is null)
        {
            return null;
        }

        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static string DecodeOrThrow(byte[] bytes, string entryName)
    {
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            throw new AuditIntegrityExportFormatException($"{entryName} is not valid UTF-8");
        }
    }

    private static AuditIntegrityExportManifest ParseManifest(byte[] bytes)
    {
        var text = DecodeOrThrow(bytes, AuditIntegrityExportFormat.ManifestEntry);
        JsonDocument document;
        try
        {
            // Default options reject comments and trailing commas, so the manifest must be plain
            // JSON.
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            throw new AuditIntegrityExportFormatException("the manifest is not valid JSON");
        }

        // Every value is copied out into strings and numbers before the document is disposed,
        // because a JsonElement is unusable afterwards.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new AuditIntegrityExportFormatException("the manifest is not a JSON object");
            }

            // Kind is checked before version, so an unrelated JSON file is reported as not an
            // export rather than as an unsupported version.
            if (StrictJson.StringField(root, "kind") != AuditIntegrityExportFormat.Kind)
            {
                throw new AuditIntegrityExportFormatException(
                    "the file is not a Evdafen integrity export");
            }

            var formatVersion = StrictJson.IntegerField(root, "formatVersion")
                ?? throw ManifestFieldError("formatVersion");
            // Only revision 1 is read; every other value is refused, including 0 and negatives.
            if (formatVersion != AuditIntegrityExportFormat.Version)
            {
                throw new AuditIntegrityExportFormatException(
                    $"format version {formatVersion} is not supported by this verifier " +
                    "(it reads version 1); use a newer verifier");
            }

            // ExportedAt falls back to the default value instead of failing. Optional fields stay
            // null when StrictJson gives null, except the unchained count, which becomes 0.
            return new AuditIntegrityExportManifest
            {
                ChainKey = StrictJson.StringField(root, "chainKey") ?? throw ManifestFieldError("chainKey"),
                ExportedAt = root.TryGetProperty("exportedAt", out var e)
                    && e.ValueKind == JsonValueKind.String
                    && e.TryGetDateTimeOffset(out var exportedAt)
                        ? exportedAt
                        : default,
                EventCount = StrictJson.IntegerField(root, "eventCount") ?? throw ManifestFieldError("eventCount"),
                FirstIngestSeq = StrictJson.IntegerField(root, "firstIngestSeq"),
                LastIngestSeq = StrictJson.IntegerField(root, "lastIngestSeq"),
                HeadEventHash = StrictJson.StringField(root, "headEventHash"),
                EventsSha256 = StrictJson.StringField(root, "eventsSha256")
                    ?? throw ManifestFieldError("eventsSha256"),
                AnchorId = StrictJson.IntegerField(root, "anchorId"),
                FromIngestSeq = StrictJson.IntegerField(root, "fromIngestSeq"),
                StartAnchorId = StrictJson.IntegerField(root, "startAnchorId"),
                UnchainedEventCount = StrictJson.IntegerField(root, "unchainedEventCount") ?? 0,
                ReaderLanguage = AuditIntegrityExportFormat.NormalizeReaderLanguage(
                    StrictJson.StringField(root, "readerLanguage")),
            };
        }
    }

    private static AuditIntegrityExportEvent ParseEvent(string line, int lineNumber)
    {
        JsonDocument document;
        try
        {
            // Each line is parsed on its own, so a JSON object split across lines fails on its
            // first line.
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            throw LineError(lineNumber, "is not valid JSON");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw LineError(lineNumber, "is not a JSON object");
            }

            return new AuditIntegrityExportEvent(
                ChainKey: StrictJson.StringField(root, "chainKey") ?? throw FieldError(lineNumber, "chainKey"),
                IngestSeq: StrictJson.IntegerField(root, "ingestSeq") ?? throw FieldError(lineNumber, "ingestSeq"),
                EventId: StrictJson.GuidField(root, "eventId") ?? throw FieldError(lineNumber, "eventId"),
                PrevHash: StrictJson.HashField(root, "prevHash") ?? throw FieldError(lineNumber, "prevHash"),
                EventHash: StrictJson.HashField(root, "eventHash") ?? throw FieldError(lineNumber, "eventHash"),
                RawEvent: StrictJson.StringField(root, "rawEvent") ?? throw FieldError(lineNumber, "rawEvent"));
        }
    }

    private static AuditIntegrityExportFormatException LineError(int lineNumber, string problem) =>
        new($"events.ndjson line {lineNumber} {problem}");

    private static AuditIntegrityExportFormatException FieldError(int lineNumber, string field) =>
        LineError(lineNumber, $"has a missing or invalid {field}");

    private static AuditIntegrityExportFormatException ManifestFieldError(string field) =>
        new($"the manifest has a missing or invalid {field}");

    // Fails on invalid UTF-8 rather than substituting U+FFFD, which would make two
    // distinct byte sequences read the same.
    private static readonly System.Text.UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
