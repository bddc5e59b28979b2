using System;
using System.Globalization;
using System.Linq;
using System.Text;
using EvdaFen.Integrity;
using EvdaFen.Integrity.Export;

namespace EvdaFen.Verifier;

/// <summary>
/// The whole answer that evdafen-verify prints and --report saves: the headline in the chosen
/// language, then the technical report, always in English.
/// </summary>
public static class ReportRenderer
{
    public static string Render(string exportPath, AuditIntegrityVerificationReport report, string language)
    {
        var text = new StringBuilder();
        // Lines end in LF only, and numbers do not depend on the machine's regional settings.
        void Line(FormattableString line) => text.Append(line.ToString(CultureInfo.InvariantCulture)).Append('\n');

        foreach (string headline in VerdictHeadline.Lines(report, language))
        {
            Line($"{headline}");
        }

        Line($"");
        Line($"Export:            {AsciiOnly(exportPath)}");
        // A file that is not an export at all has no manifest.
        if (report.Manifest is { } manifest)
        {
            Line($"Chain:             {AsciiOnly(manifest.ChainKey)}");
            Line($"Exported at:       {manifest.ExportedAt:O}");
            Line($"Events:            {manifest.EventCount} ({manifest.UnchainedEventCount} unchained)");
        }

        Line($"Events verified:   {report.EventsVerified}");
        if (report.Anchor is { } anchor)
        {
            Line($"Anchor:            {Anchor(anchor)}");
            Line($"                   {(report.AnchorSource == AnchorSource.Supplied ? "supplied with --anchor" : "from the export")}");
        }

        if (report.StartAnchor is { } start)
        {
            Line($"Start checkpoint:  {Anchor(start)}");
        }

        if (report.EventsAfterAnchor > 0)
        {
            Line($"After the anchor:  {report.EventsAfterAnchor} events recorded after the anchor");
        }

        Line($"");
        foreach (IntegrityCheckResult check in report.Checks)
        {
            string status = check.Status switch
            {
                IntegrityCheckStatus.Passed => "passed",
                IntegrityCheckStatus.Failed => "FAILED",
                _ => "not run",
            };
            Line($"  {(int)check.Check}. {check.Check}: {status}{(check.Detail is null ? "" : " - " + AsciiOnly(check.Detail))}");
            if (check.AtIngestSeq is not null || check.AtEventId is not null)
            {
                Line($"     at ingestSeq {check.AtIngestSeq}, event {check.AtEventId}");
            }
        }

        Line($"");
        Line($"{report.Verdict switch
        {
            IntegrityVerdict.Verified => "VERIFIED (0)",
            IntegrityVerdict.ConsistentButUnanchored => "CONSISTENT NOT ANCHORED (3)",
            _ => "NOT VERIFIED (1)",
        }}");
        return text.ToString();
    }

    /// <summary>
    /// The text with every character outside printable ASCII replaced by '?', so a value read from
    /// a file never puts raw bytes on the terminal.
    /// </summary>
    public static string AsciiOnly(string text)
        => string.Concat(text.Select(c => c is >= ' ' and <= '~' ? c : '?'));

    private static string Anchor(PublishedAuditAnchor anchor)
        => string.Create(CultureInfo.InvariantCulture, $"id {anchor.AnchorId?.ToString() ?? "(none)"}, head ingestSeq {anchor.Payload.HeadIngestSeq}, {anchor.Payload.EventCount} events, anchored at {AsciiOnly(anchor.AnchoredAtText ?? "?")}");
}
