namespace EvdaFen.Integrity.Export;

/// <summary>
/// A checkpoint this program verified before, remembered to compare later exports of the same chain with.
/// </summary>
public sealed record RememberedCheckpoint(
    string ChainKey,
    long? AnchorId,
    long HeadIngestSeq,
    string HeadEventHash,
    long EventCount,
    string AnchoredAt);
