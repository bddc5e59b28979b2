/*
 * Defines the result shapes for verifying an export: six check identifiers, per-check status, an
 * overall verdict, and where an anchor came from. It also defines a per-check result record that
 * can point at an ingest sequence or event, and a report record that bundles the manifest,
 * verdict, checks, counts and anchors.
 */
namespace EvdaFen.Integrity.Export;

public enum IntegrityCheckId
{
    Format,
    Signature,
    Linkage,
    Recomputation,
    AnchorBinding,
    Continuity
}

public enum IntegrityCheckStatus
{
    Passed,
    Failed,
    NotRun
}

public enum IntegrityVerdict
{
    Verified,
    ConsistentButUnanchored,
    Failed
}

public enum AnchorSource
{
    None,
    Bundled,
    Supplied
}

public sealed record IntegrityCheckResult(
    IntegrityCheckId Check,
    IntegrityCheckStatus Status,
    string? Detail = null,
    long? AtIngestSeq = null,
    Guid? AtEventId = null)
{
    /// <summary>
    /// A passing result carries no detail or location.
    /// </summary>
    public static IntegrityCheckResult Pass(IntegrityCheckId check)
        => new(check, IntegrityCheckStatus.Passed);
}

public sealed record AuditIntegrityVerificationReport(
    AuditIntegrityExportManifest Manifest,
    IntegrityVerdict Verdict,
    IReadOnlyList<IntegrityCheckResult> Checks,
    long EventsVerified,
    PublishedAuditAnchor? Anchor,
    AnchorSource AnchorSource,
    long EventsAfterAnchor,
    PublishedAuditAnchor? StartAnchor = null);
