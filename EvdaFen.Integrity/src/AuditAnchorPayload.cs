using System.Globalization;
using System.Text;

namespace EvdaFen.Integrity;

/// <summary>
/// What the orchestrator signs: the chain's head at a point in time. `ChainKey`
/// scopes the anchor to one tenant/registry chain over the fixed Evdafen schema; `HeadEventHash`
/// is that chain's HeadEventHash at sign time (32 bytes); `HeadIngestSeq` is the source chain_seq of
/// the event whose hash IS the head — the legacy-join key (NOT a destination-table seq: migration
/// rewrites the destination's own seq but carries the source value through); `EventCount` is the
/// number of DISTINCT source IngestSeqs included, so replay can assert it re-hashed the exact set
/// (after dedup across the destination's duplicate-ingest_seq legacy rows). `AnchoredAt` is UTC,
/// microsecond-precision (the signature covers it). Self-delimiting canonical encoding so the signed
/// bytes are unambiguous.
/// </summary>
public sealed record AuditAnchorPayload(
    string ChainKey,
    byte[] HeadEventHash,
    long HeadIngestSeq,
    long EventCount,
    DateTimeOffset AnchoredAt) : ICanonicalSignable
{
    public byte[] CanonicalBytes()
    {
        var sb = new StringBuilder();
        // Every field, the last included, ends with the 0x1F delimiter, which gives the trailing
        // empty element that FromCanonicalBytes requires.
        static void Field(StringBuilder s, string value) { s.Append(value); s.Append('\x1F'); }

        Field(sb, ChainKey);
        // An empty hash encodes as an empty field and still round-trips; the length is not checked
        // here.
        Field(sb, Convert.ToHexString(HeadEventHash));
        // A negative value would carry a leading '-', which the NumberStyles.None parse rejects,
        // so only non-negative sequences and counts round-trip.
        Field(sb, HeadIngestSeq.ToString(CultureInfo.InvariantCulture));
        Field(sb, EventCount.ToString(CultureInfo.InvariantCulture));
        // Serialized through UtcDateTime, so the "O" form always ends in "Z". FromCanonicalBytes
        // renormalizes via AdjustToUniversal + the canonical round-trip.
        Field(sb, AnchoredAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Reconstructs a payload from its canonical bytes — the inverse of CanonicalBytes, used by replay
    /// to reconstruct AnchoredAt so the signature verifies (the clock is part of what the orchestrator
    /// attests to). Round-trip (renormalize, re-emit) is enforced byte-exactly below: a malformed,
    /// short, or non-UTC canonical blob returns null rather than silently producing a corrupt payload
    /// whose hex/hash/count can't be trusted.
    /// </summary>
    public static AuditAnchorPayload? FromCanonicalBytes(byte[] signedBytes)
    {
        // Invalid UTF-8 decodes to replacement characters that re-encode differently, so such
        // input fails the byte-exact check below.
        var fields = Encoding.UTF8.GetString(signedBytes).Split('\x1F');
        // Exactly 5 real fields plus the trailing-delimiter empty element. A truncated or appended
        // field is out-of-schema and just fails to reconcile.
        if (fields.Length != 6 || fields[5].Length != 0) return null;

        var culture = CultureInfo.InvariantCulture;
        byte[] headHash;
        try { headHash = Convert.FromHexString(fields[1]); }
        catch (FormatException) { return null; }

        // NumberStyles.None: no sign/whitespace/thousands tolerance — a strict integer grammar, no
        // accepted-noncanonical special case.
        if (!long.TryParse(fields[2], NumberStyles.None, culture, out var headSeq)
            || !long.TryParse(fields[3], NumberStyles.None, culture, out var count)
            || !DateTimeOffset.TryParseExact(fields[4], "O", culture, DateTimeStyles.AdjustToUniversal, out var anchoredAt))
            return null;

        // AdjustToUniversal leaves anchoredAt at offset zero, so re-serializing through
        // UtcDateTime reproduces the parsed text.
        var payload = new AuditAnchorPayload(fields[0], headHash, headSeq, count, anchoredAt);

        // Universal gate: re-serialize and require byte-identical match with the input. Covers the
        // UTC precondition (fixed "...Z"), fixed-width ISO fraction, upper-case hex
        // (Convert.ToHexString round-trip rejects non-upper), canonical integer decimal, and
        // trailing-delimiter shape. A non-canonical, short, or non-UTC blob cannot verify.
        if (!payload.CanonicalBytes().AsSpan().SequenceEqual(signedBytes)) return null;
        return payload;
    }

    /// <summary>
    /// Canonical AnchoredAt: microsecond UTC. PostgreSQL timestamptz stores microseconds, so truncating
    /// to whole microseconds (0 ticks) makes the signed value the value that round-trips exactly.
    /// </summary>
    public static DateTimeOffset MicrosecondUtcNow()
    {
        var now = DateTimeOffset.UtcNow;
        // Each tick is 100 ns, so dropping the remainder modulo 10 keeps whole microseconds: ticks
        // ending in 4567 become 4560.
        var truncatedTicks = now.UtcDateTime.Ticks - (now.UtcDateTime.Ticks % 10);
        // A zero offset keeps the value identical to its UtcDateTime, which is what CanonicalBytes
        // serializes.
        return new DateTimeOffset(truncatedTicks, TimeSpan.Zero);
    }
}

/// <summary>
/// A persisted anchor: the signed payload (which carries ChainKey) plus the detached envelope. Replay
/// partitions by payload.ChainKey.
/// </summary>
public sealed record StoredAuditAnchor(long AnchorId, AuditAnchorPayload Payload, string KeyId, byte[] Signature);
