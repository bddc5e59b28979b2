/*
 * Checks an integrity export, either a zip stream or an already opened reader, and returns a
 * report with one row per check. It first resolves the anchor (the caller's, or else the bundled
 * one) and any start checkpoint, tests their chain keys and how the segment fits, and checks their
 * signatures if a key is given. It then walks the events in order, testing chain key, ingestSeq
 * order, the prevHash link, the recomputed hash and the anchored event, and records the events
 * that sit at remembered checkpoint heads. After the walk it checks the manifest totals and
 * digest, agreement with remembered checkpoints, and the anchor's event count. ReportBuilder
 * collects the results, and the first failure ends the run.
 */
using System.Text.Json;

namespace EvdaFen.Integrity.Export;

/// <summary>
/// Verifies an integrity export: the events and their hash chain, the manifest, the signed
/// anchor and start checkpoint, and the checkpoints this program verified before.
///
/// It commits nothing: it opens the file, reads it in order, and reports.
/// </summary>
public static class AuditIntegrityExportVerifier
{
    /// <summary>
    /// Verifies the export at <paramref name="zip"/>. Without an anchor the one inside the file
    /// is used; without a key the signatures are not checked; without remembered checkpoints
    /// there is nothing to compare with.
    /// </summary>
    public static AuditIntegrityVerificationReport Verify(
        Stream zip,
        string? anchorJson = null,
        string? publishedKeyPem = null,
        IReadOnlyList<RememberedCheckpoint>? remembered = null)
    {
        // This is declared outside the try so that the using below covers only a reader that
        // opened. Only format exceptions from Open become a report; any other exception
        // propagates.
        AuditIntegrityExportReader export;
        try
        {
            export = AuditIntegrityExportReader.Open(zip);
        }
        catch (AuditIntegrityExportFormatException ex)
        {
            // Not an export at all: there is no manifest to name in the report.
            return new ReportBuilder(null) { SignatureChecked = publishedKeyPem is not null }.Fail(IntegrityCheckId.Format, ex.Message);
        }

        // The reader is disposed once the inner overload returns, whether that return is a failure
        // or a verdict.
        using (export)
            return Verify(export, anchorJson, publishedKeyPem, remembered);
    }

    /// <summary>
    /// This overload does not dispose the reader it is given; the caller keeps ownership of it.
    /// </summary>
    public static AuditIntegrityVerificationReport Verify(
        AuditIntegrityExportReader export,
        string? anchorJson = null,
        string? publishedKeyPem = null,
        IReadOnlyList<RememberedCheckpoint>? remembered = null)
    {
        var manifest = export.Manifest;
        // This is set before any failure can occur, so Fail and WalkCompleted know whether to
        // record the signature as passed, and Build does not say no key was given.
        var report = new ReportBuilder(manifest) { SignatureChecked = publishedKeyPem is not null };
        PublishedAuditAnchor? anchor = null;
        // The source is fixed before the fallback below replaces anchorJson. This way the report
        // still says whether the caller supplied the anchor.
        var anchorSource = anchorJson is not null ? AnchorSource.Supplied : AnchorSource.Bundled;
        // When neither the caller nor the export has an anchor, anchorJson stays null and the run
        // can end no better than ConsistentButUnanchored.
        anchorJson ??= export.AnchorJson;

        if (anchorJson is not null)
        {
            try
            {
                // A parse failure here ends the run as a Format failure before any event is read.
                anchor = AuditAnchorPublication.Read(anchorJson);
            }
            catch (FormatException ex)
            {
                return report.Fail(IntegrityCheckId.Format, ex.Message);
            }
            report.Anchor = anchor;
            report.AnchorSource = anchorSource;

            // An anchor for another chain could never bind to any event of this export, so the
            // mismatch is reported up front.
            if (anchor.Payload.ChainKey != manifest.ChainKey)
                return report.Fail(IntegrityCheckId.Format,
                    $"the anchor is for chain {anchor.Payload.ChainKey}, the export is chain {manifest.ChainKey}");
        }

        // The start checkpoint and the segment field travel together (the segment contract):
        // continuing from an event that is not there would fail as if the chain were broken,
        // and the chain is exactly what is not broken.
        PublishedAuditAnchor? startAnchor = null;
        var startAnchorJson = export.StartAnchorJson;
        if (startAnchorJson is not null)
        {
            try
            {
                startAnchor = AuditAnchorPublication.Read(startAnchorJson);
            }
            catch (FormatException ex)
            {
                return report.Fail(IntegrityCheckId.Format, $"start checkpoint: {ex.Message}");
            }
            report.StartAnchor = startAnchor;

            if (startAnchor.Payload.ChainKey != manifest.ChainKey)
                return report.Fail(IntegrityCheckId.Format,
                    $"the start checkpoint is for chain {startAnchor.Payload.ChainKey}, the export is chain {manifest.ChainKey}");

            // The manifest must say it continues from exactly the checkpoint's head. For example,
            // a checkpoint ending at 500 needs FromIngestSeq 500; a null FromIngestSeq also fails
            // this test.
            if (manifest.FromIngestSeq != startAnchor.Payload.HeadIngestSeq)
                return report.Fail(IntegrityCheckId.Format,
                    $"the manifest says the export continues from ingestSeq {manifest.FromIngestSeq}, " +
                    $"the start checkpoint ends at {startAnchor.Payload.HeadIngestSeq}");

            // The anchor must end strictly after the start checkpoint. If both end at 500, the
            // anchor signs nothing that this export holds.
            if (anchor is not null && anchor.Payload.HeadIngestSeq <= startAnchor.Payload.HeadIngestSeq)
                return report.Fail(IntegrityCheckId.Format,
                    $"the anchor ends at ingestSeq {anchor.Payload.HeadIngestSeq}, at or before the start " +
                    $"checkpoint at {startAnchor.Payload.HeadIngestSeq} - it covers none of these events");
        }
        else if (manifest.FromIngestSeq is { } fromIngestSeq)
            return report.Fail(IntegrityCheckId.Format,
                $"the manifest says the export continues from ingestSeq {fromIngestSeq}, but it carries no " +
                "start-anchor.json to continue from");

        if (publishedKeyPem is not null)
        {
            // If the key text contains PEM blocks, each block is a candidate key. Otherwise the
            // whole text is tried as a single key.
            var embedded = AuditAnchorSignature.PemBlocks(publishedKeyPem);
            IReadOnlyList<string> keys = embedded is { Count: > 0 } ? embedded : new SingleItemList<string>(publishedKeyPem);
            // The resolved anchor (supplied or bundled) and the start checkpoint are both checked
            // against the same candidate keys. A missing document is skipped.
            foreach (var (value, label) in new[]
                     {
                         (anchorJson, "the anchor"),
                         (export.StartAnchorJson, "the start checkpoint"),
                     })
            {
                if (value is null) continue;
                // The key lookup ignores its argument and always offers the same list. A non-null
                // result is the error text for that document.
                var error = AuditAnchorSignature.Verify(value, _ => keys);
                if (error is not null)
                    return report.Fail(IntegrityCheckId.Signature, $"{label}: {error}");
            }
        }

        // The first event's prevHash must equal this value: the head the start checkpoint signed,
        // or the genesis hash when there is no checkpoint.
        var priorHash = startAnchor?.Payload.HeadEventHash ?? AuditChainIntegrity.GenesisPrevHash;
        // This is the number of events before this segment. It is added to counts made in this
        // export before comparing them with totals signed for the whole chain.
        var eventsBeforeSegment = startAnchor?.Payload.EventCount ?? 0;
        var eventsWalked = 0L;
        // With a start checkpoint, the first event must lie above its head. Without one, lastSeq
        // is null, the lifted comparison below is false, and the first event may carry any
        // ingestSeq.
        long? lastSeq = startAnchor?.Payload.HeadIngestSeq;
        long? anchorSeenAtEvent = null;

        // Only checkpoints of this chain that lie beyond the start checkpoint can be checked
        // against these events. They are sorted in ascending order, so the first one that agrees
        // in Continuity is the oldest.
        var toCompare = (remembered ?? Array.Empty<RememberedCheckpoint>())
            .Where(c => c.ChainKey == manifest.ChainKey && c.HeadIngestSeq > (startAnchor?.Payload.HeadIngestSeq ?? 0))
            .OrderBy(c => c.HeadIngestSeq)
            .ToList();
        // Holding the heads in a set means the walk stores hashes only for events that a
        // checkpoint will ask about.
        var checkpointHeads = toCompare.Select(c => c.HeadIngestSeq).ToHashSet();
        // ingestSeq -> the event's hash and this export's count of events up to it,
        // for comparing the checkpoints remembered from before.
        var seen = new Dictionary<long, (string HeadEventHash, long Count)>();
        // Events are read lazily, so format errors and a damaged archive surface inside the loop
        // and are caught below.
        try
        {
          foreach (var ev in export.ReadEvents())
          {
            if (ev.ChainKey != manifest.ChainKey)
                return report.Fail(IntegrityCheckId.Format,
                    $"ingestSeq {ev.IngestSeq} belongs to chain {ev.ChainKey}, not {manifest.ChainKey}", item: ev);
            if (ev.IngestSeq <= lastSeq)
                return report.Fail(IntegrityCheckId.Format,
                    $"ingestSeq {ev.IngestSeq} follows {lastSeq} - events are not in chain order", item: ev);

            AuditChainLinkResult link;
            try
            {
                // CheckLink compares the expected prior hash with the event's prevHash and
                // recomputes eventHash from rawEvent. Unparsable rawEvent surfaces as one of the
                // two caught exception types.
                link = AuditChainIntegrity.CheckLink(priorHash, ev.PrevHash, ev.EventHash, ev.RawEvent);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return report.Fail(IntegrityCheckId.Recomputation,
                    "rawEvent is not valid JSON, so its hash cannot be recomputed",
                    item: ev);
            }

            // Any other result counts as a good link, and the walk goes on.
            switch (link)
            {
                case AuditChainLinkResult.BrokenLink:
                    // The message depends on position: any event after the first points to
                    // removal, insertion or reordering, and the first event points to a missing
                    // start or a mismatch with the start checkpoint.
                    return report.Fail(IntegrityCheckId.Linkage,
                        eventsWalked > 0
                            ? "prevHash is not the previous event's eventHash: an event was removed, inserted or reordered here"
                            : startAnchor is null
                                ? "the first event does not start from genesis (32 zero bytes), so the start of the chain is missing"
                                : "the first event does not continue from the start checkpoint: its prevHash is not the head the checkpoint signed",
                        item: ev);
                case AuditChainLinkResult.HashMismatch:
                    return report.Fail(IntegrityCheckId.Recomputation,
                        "eventHash does not recompute from rawEvent: the event's content was changed",
                        item: ev);
            }

            // The expected prior hash advances only after this event's link and hash have held.
            priorHash = ev.EventHash;
            lastSeq = ev.IngestSeq;
            // This updates per event, so Fail can say how many events held before the one that
            // failed.
            report.EventsVerified = ++eventsWalked;

            if (checkpointHeads.Contains(ev.IngestSeq))
                seen[ev.IngestSeq] = (Convert.ToHexString(ev.EventHash), eventsWalked);
            if (anchor is not null && ev.IngestSeq == anchor.Payload.HeadIngestSeq)
            {
                if (!ev.EventHash.AsSpan().SequenceEqual(anchor.Payload.HeadEventHash))
                    return report.Fail(IntegrityCheckId.AnchorBinding,
                        "the event at the anchored ingestSeq is not the event the anchor signed: history was rewritten",
                        item: ev);
                // This is the anchored event's position within this export. For example, an anchor
                // at the 250th event gives 250. Events after it are still walked.
                anchorSeenAtEvent = eventsWalked;
            }
          }
        }
        catch (AuditIntegrityExportFormatException ex)
        {
            return report.Fail(IntegrityCheckId.Format, ex.Message);
        }
        catch (InvalidDataException)
        {
            return report.Fail(IntegrityCheckId.Format, "the zip archive is damaged");
        }

        // The first three checks survived the whole walk.
        report.WalkCompleted();

        // The manifest is checked only after the walk because it needs the walked totals and the
        // final head.
        var manifestProblem = ManifestProblem(export, manifest, eventsWalked, lastSeq, priorHash);
        if (manifestProblem is not null)
            return report.Fail(IntegrityCheckId.Format, manifestProblem);

        // Continuity is computed here, but with an anchor it is reported only after the anchor
        // binding checks, so a binding failure takes precedence.
        var (continuity, continuityDetail) = Continuity(toCompare, seen, eventsBeforeSegment, lastSeq);

        if (anchor is null)
        {
            // This is called here so that a Continuity failure still shows why AnchorBinding did
            // not run, rather than the generic not-completed text.
            report.MarkUnanchored();
            return continuity != IntegrityCheckStatus.Failed
                ? report.SetContinuity(continuity, continuityDetail).Unanchored()
                : report.Fail(IntegrityCheckId.Continuity, continuityDetail);
        }

        // The walk never met the anchored ingestSeq.
        if (anchorSeenAtEvent is null)
            return report.Fail(IntegrityCheckId.AnchorBinding,
                $"the anchored ingestSeq {anchor.Payload.HeadIngestSeq} is not in the export: the chain was truncated or rewritten");

        // For example, a start checkpoint counting 1000 events plus an anchor met at the 250th
        // event gives 1250, which must equal the anchor's EventCount.
        var coveredUpTo = anchorSeenAtEvent + eventsBeforeSegment;
        if (coveredUpTo != anchor.Payload.EventCount)
            return report.Fail(IntegrityCheckId.AnchorBinding,
                $"the anchor signed {anchor.Payload.EventCount} events up to ingestSeq {anchor.Payload.HeadIngestSeq}, " +
                $"the export accounts for {coveredUpTo}");

        // This is marked before the Continuity result so that a Continuity failure still shows the
        // binding as passed.
        report.MarkAnchorBindingPassed();

        // For example, with 300 events walked and the anchor at the 250th, 50 events lie past the
        // anchor.
        return continuity == IntegrityCheckStatus.Failed
            ? report.Fail(IntegrityCheckId.Continuity, continuityDetail)
            : report.SetContinuity(continuity, continuityDetail).Anchored(eventsWalked - anchorSeenAtEvent.Value);
    }

    /// <summary>
    /// This returns the first mismatch in the order count, last ingestSeq, head hash, events
    /// digest, or null when they all agree.
    /// </summary>
    private static string? ManifestProblem(AuditIntegrityExportReader export, AuditIntegrityExportManifest manifest,
        long walked, long? lastSeq, byte[] head)
    {
        if (manifest.EventCount != walked)
            return $"the manifest lists {manifest.EventCount} events, the file holds {walked}: the file is incomplete";
        if (manifest.LastIngestSeq != lastSeq)
            return $"the manifest ends at ingestSeq {manifest.LastIngestSeq}, the file at {lastSeq}";
        // For an empty export the head is still the seed hash, not an event's hash, so the head
        // comparison is skipped.
        if (walked > 0 && !string.Equals(manifest.HeadEventHash, Convert.ToHexString(head), StringComparison.OrdinalIgnoreCase))
            return "the manifest's headEventHash is not the last event's hash";
        // The digest is compared as hex, ignoring case, just like the head hash above.
        var eventsSha256 = export.ComputeEventsSha256();
        if (!string.Equals(manifest.EventsSha256, eventsSha256, StringComparison.OrdinalIgnoreCase))
            return "events.ndjson does not match the manifest's SHA-256: the file changed after export";

        return null;
    }

    /// <summary>
    /// Goes through the checkpoints in ascending order and fails at the first one this export
    /// contradicts. It passes when at least one agrees and reports NotRun when none falls within
    /// the export.
    /// </summary>
    private static (IntegrityCheckStatus Status, string Detail) Continuity(
        List<RememberedCheckpoint> toCompare,
        Dictionary<long, (string HeadEventHash, long Count)> seen,
        long eventsBeforeSegment,
        long? lastIngestSeq)
    {
        var agreed = 0;
        RememberedCheckpoint? oldest = null;
        foreach (var checkpoint in toCompare)
        {
            // A checkpoint beyond the export's last event cannot be checked here and is not held
            // against it.
            if (checkpoint.HeadIngestSeq > (lastIngestSeq ?? 0))
                continue;

            // A checkpoint within range whose head was never recorded means the export lacks an
            // event at that ingestSeq.
            if (!seen.TryGetValue(checkpoint.HeadIngestSeq, out var walked))
                return (IntegrityCheckStatus.Failed,
                    $"a checkpoint Branevo signed on {checkpoint.AnchoredAt}, which this program verified before, ends at " +
                    $"ingestSeq {checkpoint.HeadIngestSeq}, but that event is not in this export: the chain was truncated or rewritten");

            if (!string.Equals(walked.HeadEventHash, checkpoint.HeadEventHash, StringComparison.OrdinalIgnoreCase))
                return (IntegrityCheckStatus.Failed,
                    $"the event at ingestSeq {checkpoint.HeadIngestSeq} is not the one in the checkpoint Branevo signed on {checkpoint.AnchoredAt}, " +
                    "which this program verified before: this export and that checkpoint cannot both be this chain");

            // For example, a checkpoint counting 1200 agrees when the walk reached its head at 200
            // events after a start checkpoint of 1000.
            if (walked.Count + eventsBeforeSegment != checkpoint.EventCount)
                return (IntegrityCheckStatus.Failed,
                    $"the checkpoint Branevo signed on {checkpoint.AnchoredAt}, which this program verified before, counted " +
                    $"{checkpoint.EventCount} events up to ingestSeq {checkpoint.HeadIngestSeq}, this export accounts " +
                    $"for {walked.Count + eventsBeforeSegment}");

            agreed++;
            // Because of the ascending sort, the first checkpoint to agree is the oldest.
            oldest ??= checkpoint;
        }

        if (agreed > 0)
            return (IntegrityCheckStatus.Passed,
                $"agrees with {agreed} checkpoint(s) this program verified before, the oldest taken {oldest!.AnchoredAt}");

        // The detail tells apart having nothing remembered and having only checkpoints newer than
        // this export.
        return (IntegrityCheckStatus.NotRun,
            toCompare.Count == 0
                ? "nothing to compare with yet: this is the first export of this chain this program has verified"
                : "nothing to compare with in this export: every checkpoint this program remembers is newer than it");
    }

    /// <summary>
    /// Holds one result per check. TryAdd keeps a result already recorded, while the indexer
    /// overwrites it.
    /// </summary>
    private sealed class ReportBuilder
    {
        private readonly AuditIntegrityExportManifest? _manifest;
        private readonly Dictionary<IntegrityCheckId, IntegrityCheckResult> _results = new();

        public ReportBuilder(AuditIntegrityExportManifest? manifest)
        {
            _manifest = manifest;
        }

        public long EventsVerified { get; set; }
        public PublishedAuditAnchor? Anchor { get; set; }
        public PublishedAuditAnchor? StartAnchor { get; set; }
        public AnchorSource AnchorSource { get; set; }
        public bool SignatureChecked { get; set; }

        public ReportBuilder SetContinuity(IntegrityCheckStatus status, string detail)
        {
            _results[IntegrityCheckId.Continuity] = new IntegrityCheckResult(IntegrityCheckId.Continuity, status, detail);
            return this;
        }

        /// <summary>
        /// Only checks with no result yet are marked passed. The signature row is marked passed
        /// only when a key was given.
        /// </summary>
        public void WalkCompleted()
        {
            if (SignatureChecked)
                _results.TryAdd(IntegrityCheckId.Signature, IntegrityCheckResult.Pass(IntegrityCheckId.Signature));
            _results.TryAdd(IntegrityCheckId.Format, IntegrityCheckResult.Pass(IntegrityCheckId.Format));
            _results.TryAdd(IntegrityCheckId.Linkage, IntegrityCheckResult.Pass(IntegrityCheckId.Linkage));
            _results.TryAdd(IntegrityCheckId.Recomputation, IntegrityCheckResult.Pass(IntegrityCheckId.Recomputation));
        }

        /// <summary>
        /// Records the failed row and ends the run with verdict Failed and no events after the
        /// anchor. With an event, undecided walk checks become NotRun with the count that held, and
        /// the signature, which was checked before the walk, counts as passed. Without an event,
        /// Build fills the rest.
        /// </summary>
        public AuditIntegrityVerificationReport Fail(IntegrityCheckId check, string detail, AuditIntegrityExportEvent? item = null)
        {
            _results[check] = new IntegrityCheckResult(check, IntegrityCheckStatus.Failed, detail, item?.IngestSeq, item?.EventId);

            if (item is not null)
            {
                if (SignatureChecked)
                    _results.TryAdd(IntegrityCheckId.Signature, IntegrityCheckResult.Pass(IntegrityCheckId.Signature));
                foreach (var id in new[] { IntegrityCheckId.Format, IntegrityCheckId.Linkage, IntegrityCheckId.Recomputation })
                    _results.TryAdd(id, new IntegrityCheckResult(id, IntegrityCheckStatus.NotRun,
                        $"held for the first {EventsVerified} events; not checked past ingestSeq {item.IngestSeq}"));
            }

            return Build(IntegrityVerdict.Failed, 0);
        }

        /// <summary>
        /// The detail depends on whether the export continues from a start checkpoint.
        /// </summary>
        public void MarkUnanchored()
        {
            _results[IntegrityCheckId.AnchorBinding] = new IntegrityCheckResult(IntegrityCheckId.AnchorBinding,
                IntegrityCheckStatus.NotRun,
                StartAnchor is null
                    ? "no anchor: the chain had not been anchored when it was exported"
                    : "no anchor covers this stretch yet: it was recorded after the checkpoint it continues from");
        }

        public void MarkAnchorBindingPassed() =>
            _results[IntegrityCheckId.AnchorBinding] = IntegrityCheckResult.Pass(IntegrityCheckId.AnchorBinding);

        public AuditIntegrityVerificationReport Unanchored()
        {
            MarkUnanchored();
            // With no anchor, every verified event counts as lying past an anchor.
            return Build(IntegrityVerdict.ConsistentButUnanchored, EventsVerified);
        }

        public AuditIntegrityVerificationReport Anchored(long eventsAfterAnchor)
        {
            MarkAnchorBindingPassed();
            return Build(IntegrityVerdict.Verified, eventsAfterAnchor);
        }

        private AuditIntegrityVerificationReport Build(IntegrityVerdict verdict, long eventsAfterAnchor)
        {
            // This yields one row for each IntegrityCheckId in enum order. A missing signature row
            // when no key was given gets its own text; any other missing row means the run stopped
            // before that check.
            var rows = Enum.GetValues<IntegrityCheckId>().Select(id =>
                _results.TryGetValue(id, out var r) ? r
                : id == IntegrityCheckId.Signature && !SignatureChecked
                    ? new IntegrityCheckResult(id, IntegrityCheckStatus.NotRun,
                        "no key given: run again with the key published on the Branevo trust portal, or check the signature yourself with verify-anchor.sh")
                    : new IntegrityCheckResult(id, IntegrityCheckStatus.NotRun,
                        "not completed: verification stops at the first failure")).ToList();
            return new AuditIntegrityVerificationReport(_manifest, verdict, rows, EventsVerified, Anchor, AnchorSource,
                eventsAfterAnchor, StartAnchor);
        }
    }
}
