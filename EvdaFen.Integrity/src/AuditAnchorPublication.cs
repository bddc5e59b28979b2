using System.Globalization;
using System.Text.Json;

namespace EvdaFen.Integrity;

/// <summary>
/// The flat JSON object a tenant downloads for an anchor: the signed fields, the signed
/// payload, and the signature, all in the exact formats this library verifies.
/// </summary>
public static class AuditAnchorPublication
{
    /// <summary>
    /// The anchor as the flat JSON object a tenant downloads: the signed fields
    /// (anchorId, chainKey, headEventHash, headIngestSeq, eventCount, anchoredAt), the signature
    /// (hex of "vault:vN:" + the DER signature's standard base64; vN is the key version that
    /// made it), and the exact bytes the signature covers (standard base64). Everything is in
    /// the formats this library carries and verifies in.
    /// </summary>
    public static string ToJson(StoredAuditAnchor anchor) =>
        JsonSerializer.Serialize(new
        {
            anchorId = anchor.AnchorId,
            chainKey = anchor.Payload.ChainKey,
            headEventHash = Convert.ToHexString(anchor.Payload.HeadEventHash),
            headIngestSeq = anchor.Payload.HeadIngestSeq,
            eventCount = anchor.Payload.EventCount,
            anchoredAt = anchor.Payload.AnchoredAt,
            keyId = anchor.KeyId,
            signature = Convert.ToHexString(anchor.Signature),
            signedPayload = Convert.ToBase64String(anchor.Payload.CanonicalBytes())
        });

    /// <summary>
    /// Reads an anchor file: when it carries signedPayload, the anchor's values come from those
    /// signed bytes; otherwise they come from the file's own fields.
    /// </summary>
    /// <exception cref="FormatException">The file is not an anchor.</exception>
    public static PublishedAuditAnchor Read(string json)
    {
        JsonDocument document;

        try
        {
            // A parse failure surfaces as FormatException, the one exception this method
            // documents.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            throw new FormatException("the anchor is not valid JSON");
        }

        using (document)
        {
            var root = document.RootElement;

            // TryGetProperty throws on an array or scalar root, so the kind is checked before any
            // field is read.
            if (root.ValueKind is not JsonValueKind.Object)
            {
                throw new FormatException("the anchor is not a JSON object");
            }

            long? anchorId = null;

            // anchorId is optional: absent or null leaves it null, but any other value that is not
            // an exact integer fails the read instead of being dropped.
            if (root.TryGetProperty("anchorId", out var anchorIdElement) &&
                anchorIdElement.ValueKind is not JsonValueKind.Null)
            {
                anchorId = StrictJson.IntegerField(root, "anchorId") ??
                           throw AnchorFieldError("anchorId");
            }

            // When signedPayload is present, the file's own chainKey, headEventHash,
            // headIngestSeq, eventCount and anchoredAt are never read, so they cannot override the
            // signed values.
            if (root.TryGetProperty("signedPayload", out var payloadElement) &&
                payloadElement.ValueKind is not JsonValueKind.Null)
            {
                var signed = StrictJson.Base64Field(root, "signedPayload") ??
                             throw AnchorFieldError("signedPayload");

                var payload = AuditAnchorPayload.FromCanonicalBytes(signed) ??
                              throw new FormatException("the anchor's signedPayload is not a Branevo anchor payload");

                // AnchoredAtText here is the signed time rendered in UTC round-trip ("O") form,
                // not the text the file shows.
                return new PublishedAuditAnchor(anchorId, payload, ValuesFromSignedBytes: true,
                    AnchoredAtText: payload.AnchoredAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            }

            // Without signedPayload every field is required; the first missing or malformed one,
            // in this order, names the error.
            var anchoredAt = StrictJson.StringField(root, "anchoredAt") ?? throw AnchorFieldError("anchoredAt");
            if (!DateTimeOffset.TryParse(anchoredAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var anchoredAtValue))
                throw AnchorFieldError("anchoredAt");

            var chainKey = StrictJson.StringField(root, "chainKey") ?? throw AnchorFieldError("chainKey");

            var head = StrictJson.HashField(root, "headEventHash") ?? throw AnchorFieldError("headEventHash");

            var headIngestSeq = StrictJson.IntegerField(root, "headIngestSeq") ??
                                throw AnchorFieldError("headIngestSeq");

            var eventCount = StrictJson.IntegerField(root, "eventCount") ?? throw AnchorFieldError("eventCount");

            // AnchoredAtText keeps the file's anchoredAt string exactly as written.
            return new PublishedAuditAnchor(anchorId,
                new AuditAnchorPayload(chainKey, head, headIngestSeq, eventCount, anchoredAtValue),
                ValuesFromSignedBytes: false, AnchoredAtText: anchoredAt);
        }
    }

    /// <summary>
    /// StrictJson reports absent and malformed alike as null, so one message covers both.
    /// </summary>
    private static FormatException AnchorFieldError(string field) =>
        new($"the anchor has a missing or invalid {field}");
}

/// <summary>
/// An anchor as read from a file: the payload comes from the signed bytes when the file carries
/// them (<paramref name="ValuesFromSignedBytes"/>), else from the file's own fields.
/// </summary>
/// <param name="AnchorId">What the file names as the anchor's id (not signed).</param>
/// <param name="AnchoredAtText">What the file shows as the anchoring time, as entered (not signed on its own).</param>
public sealed record PublishedAuditAnchor(
    long? AnchorId,
    AuditAnchorPayload Payload,
    bool ValuesFromSignedBytes,
    string? AnchoredAtText);
