using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvdaFen.Integrity;

/// <summary>
/// Chain-of-custody hashing for audit events — shared by the stores that write the chain and by
/// the offline verifier. Each chain's events form a hash chain:
/// event_hash = SHA-256(prev_hash || canonical(event_json)), where prev_hash is 32 zero bytes for
/// the first event. Any edit, deletion, reorder or insertion anywhere in a chain breaks every event
/// hash from that point on — recomputable by anyone who holds only the event rows, which is exactly
/// what the verifier is.
///
/// There is one chain per tenant (chain key = the company id), plus one platform chain (chain
/// key = "platform") for the events with no tenant. Integrity is per chain, and a
/// deletion-truncation (dropping a chain's newest events, leaving a smaller, internally consistent
/// chain behind) is exposed by the signed chain-head anchors: a verifier comparing a chain with its
/// latest anchor detects exactly the case a tail cut produces.
/// </summary>
public static class AuditChainIntegrity
{
    /// <summary>Length of a chain link hash (SHA-256), and of the all-zero prev_hash of a chain's first event.</summary>
    public const int HashSize = 32;

    /// <summary>The chain key of the platform chain: the chain of every event with no company.</summary>
    public const string PlatformChainKey = "platform";

    /// <summary>prev_hash of the first event in any chain: 32 zero bytes.</summary>
    public static byte[] GenesisPrevHash => new byte[HashSize];

    /// <summary>The chain an event belongs to: per tenant when it has one, else the platform chain.</summary>
    public static string ChainKey(Guid? companyId) => companyId?.ToString("D") ?? PlatformChainKey;

    /// <summary>
    /// Hash of a chain link: SHA-256(prevHash || canonical(rawEventJson)). The event's JSON is
    /// canonicalized first (<see cref="CanonicalBytes"/>), so the hash is stable across storage
    /// and reformatting.
    /// </summary>
    public static byte[] ComputeEventHash(byte[] prevHash, string rawEventJson) =>
        ComputeEventHash(prevHash, CanonicalBytes(rawEventJson));

    /// <summary>
    /// Chain link hash over canonical bytes already in hand: SHA-256(prevHash || canonicalBytes).
    /// </summary>
    public static byte[] ComputeEventHash(byte[] prevHash, byte[] canonicalBytes)
    {
        // Plain concatenation with no separator or length prefix: for a first event, 32 zero bytes
        // plus the 7-byte canonical {"a":1} give a 39-byte buffer to hash.
        var buffer = new byte[prevHash.Length + canonicalBytes.Length];
        Buffer.BlockCopy(prevHash, 0, buffer, 0, prevHash.Length);
        Buffer.BlockCopy(canonicalBytes, 0, buffer, prevHash.Length, canonicalBytes.Length);
        return SHA256.HashData(buffer);
    }

    /// <summary>
    /// Checks one chain link already recorded in the store: the stored prev_hash must equal the chain
    /// head the link is expected to extend (<paramref name="expectedPrevHash"/>), and the stored event
    /// hash must be the recomputed SHA-256(storedPrevHash || canonical(storedEvent)). Any edit, reorder
    /// or missing event upstream breaks the expected prev_hash of every event that follows.
    /// </summary>
    public static AuditChainLinkResult CheckLink(
        ReadOnlySpan<byte> expectedPrevHash,
        byte[] prevHash,
        byte[] eventHash,
        string rawEventJson)
    {
        // The prev_hash check comes first: a link moved out of place reports BrokenLink even
        // though its own hash would still recompute.
        if (!prevHash.AsSpan().SequenceEqual(expectedPrevHash))
        {
            return AuditChainLinkResult.BrokenLink;
        }

        // Recomputed from the stored prevHash, which the check above has already tied to the
        // expected head.
        return ComputeEventHash(prevHash, rawEventJson).AsSpan().SequenceEqual(eventHash)
            ? AuditChainLinkResult.Intact
            : AuditChainLinkResult.HashMismatch;
    }

    /// <summary>
    /// Canonical form of an event's JSON for hashing: parse back to JSON values and re-emit object
    /// properties in ordinal key order, no whitespace, strings escaped by the writer, numbers in
    /// their raw form. A pure function of the input, so the value recomputed at verification time
    /// is identical to the one computed at write time, even after the event has been stored with
    /// a different key order or spacing, or reformatted.
    ///
    /// Caveats (inherited consistently by both sides of the comparison):
    /// • numbers are preserved as raw text — "1E+1" and "10" canonicalize differently, so an event
    ///   JSON round-tripped through a format that changes number spelling would read as HashMismatch;
    /// • duplicate property names are all kept, in their original order (the sort is stable), and
    ///   the sort compares names by UTF-16 code units.
    /// </summary>
    public static byte[] CanonicalBytes(string rawEventJson) =>
        Encoding.UTF8.GetBytes(CanonicalizeJson(rawEventJson));

    /// <summary><see cref="CanonicalBytes"/> as text.</summary>
    public static string CanonicalizeJson(string json)
    {
        // Invalid JSON throws JsonException from here; neither CheckLink nor CanonicalBytes
        // catches it.
        using var document = JsonDocument.Parse(json);
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();

        // Disposing the writer flushes it; WrittenSpan is read only after this block.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            WriteCanonical(writer, document.RootElement);
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();

                // Ordinal order sorts by UTF-16 code unit, so {"b":1,"a":2,"B":3} becomes
                // {"B":3,"a":2,"b":1}; OrderBy is stable, so duplicate names keep their input
                // order.
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    // No writer options are given, so names and strings are escaped by the default
                    // encoder; changing the options would change every hash.
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }

                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();

                foreach (var item in element.EnumerateArray())
                {
                    WriteCanonical(writer, item);
                }

                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;

            case JsonValueKind.Number:
                // The raw token is kept verbatim; it came from the parser, so validation is
                // skipped.
                writer.WriteRawValue(element.GetRawText(), skipInputValidation: true);
                break;

            case JsonValueKind.True:
            case JsonValueKind.False:
                writer.WriteBooleanValue(element.GetBoolean());
                break;

            default:
                // Only JSON null reaches here from a parsed document.
                writer.WriteNullValue();
                break;
        }
    }
}
