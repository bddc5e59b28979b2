using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EvdaFen.Integrity.Export;

/// <summary>
/// The integrity-export archive format: the names of its entries, its kind tag and version, the
/// reader languages its guide ships in, and the JSON options its entries are written with. The
/// archive carries a chain's events with their prev and event hashes, so the chain can be
/// recomputed offline and compared against a signed chain-head anchor.
/// </summary>
public static class AuditIntegrityExportFormat
{
    /// <summary>The `kind` tag that identifies an integrity-export archive: <c>evdafen-integrity-export</c>.</summary>
    public const string Kind = "evdafen-integrity-export";

    /// <summary>The integrity-export format version this library writes and reads.</summary>
    public const int Version = 1;

    /// <summary>Name of the per-event NDJSON entry inside the archive.</summary>
    public const string EventsEntry = "events.ndjson";

    /// <summary>
    /// Name of the optional signed-chain-head anchor entry: the platform's signed snapshot of a
    /// chain head, in the shape of <c>anchor.json</c>.
    /// </summary>
    public const string AnchorEntry = "anchor.json";

    /// <summary>
    /// Name of the optional start-anchor entry: a second signed chain-head snapshot, in the same
    /// shape as <see cref="AnchorEntry"/>.
    /// </summary>
    public const string StartAnchorEntry = "start-anchor.json";

    /// <summary>Name of the manifest/index JSON entry inside the archive.</summary>
    public const string ManifestEntry = "manifest.json";

    /// <summary>Name of the plain-text reader-guide entry placed first in the archive.</summary>
    public const string ReadmeEntry = "README.txt";

    /// <summary>Default verification guide URL used when neither the exporter nor the reader supplies one.</summary>
    public const string DefaultVerificationGuideUrl = "https://trust.vendor.example/verification";

    /// <summary>Default reader language when none is supplied — English (en).</summary>
    public const string DefaultReaderLanguage = "en";

    /// <summary>
    /// Normalizes a reader-language tag to a supported language code or <c>null</c> if unrecognized.
    /// Accepts bare codes (<c>sv</c>, <c>en</c>) as well as region-tagged forms (<c>sv-SE</c>,
    /// <c>en_US</c>). Unrecognized tags return <c>null</c> so the exporter can fall back to
    /// <see cref="DefaultReaderLanguage"/>.
    /// </summary>
    public static string? NormalizeReaderLanguage(string? language)
    {
        // Null, empty or blank tags give null, leaving the fallback to the caller.
        if (string.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        // Only the part before the first '-' or '_' counts, after trimming and lowering: " sv-SE "
        // and "EN_us" give "sv" and "en", while "fr-FR" gives null.
        var code = language.Trim().ToLowerInvariant().Split('-', '_')[0];

        // Array.IndexOf compares exactly, so the lowering above is what lets "SV" match.
        return Array.IndexOf(ReaderLanguages, code) < 0 ? null : code;
    }

    /// <summary>
    /// The reader languages the exporter can ship the plain-language README in: Swedish and English.
    /// </summary>
    public static readonly string[] ReaderLanguages = ["sv", "en"];

    internal static readonly JsonWriterOptions LineWriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false
    };

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; the manifest is
    /// indented for readers.
    /// </summary>
    internal static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true
    };
}

/// <summary>
/// One event as the export carries it: its chain key, ingest sequence, event id, the chain hashes
/// as stored, and the raw event JSON.
/// </summary>
public sealed record AuditIntegrityExportEvent(
    string ChainKey,
    long IngestSeq,
    Guid EventId,
    byte[] PrevHash,
    byte[] EventHash,
    string RawEvent);
