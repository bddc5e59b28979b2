/*
 * Tests the chain primitives and the export verifier's format checks: canonical JSON and event
 * hashing, telling a broken link from an altered event, the detail each kind of damaged export
 * fails with, and the two-language reader's guide. Each test builds its events, anchors and zip
 * files through a TestExports instance that Dispose deletes. Damage is applied afterwards by
 * rewriting one zip entry in place with TestExports.Edit, so the rest of the export stays valid.
 */
using System.Text.Json.Nodes;
using EvdaFen.Integrity;
using EvdaFen.Integrity.Export;

namespace EvdaFen.Tests;

public sealed class ChainAndExportTests : IDisposable
{
    private readonly TestExports _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public void CanonicalJsonOrdersKeysOrdinallyAndKeepsRawNumbers()
    {
        const string json = "{ \"b\": 1, \"a\": {\"d\": 1E+1, \"c\": [2.50, true, null]}, \"B\": \"x\" }";

        // Keys sort ordinally, so uppercase "B" (0x42) comes before "a" and "b", nested objects
        // are sorted too, and whitespace is dropped. Number text such as 2.50 and 1E+1 is kept
        // exactly as written, not normalized.
        Assert.Equal("{\"B\":\"x\",\"a\":{\"c\":[2.50,true,null],\"d\":1E+1},\"b\":1}", AuditChainIntegrity.CanonicalizeJson(json));
        // The two inputs differ only in key order and whitespace, and they must give the same
        // event hash.
        Assert.Equal(AuditChainIntegrity.ComputeEventHash(AuditChainIntegrity.GenesisPrevHash, json),
            AuditChainIntegrity.ComputeEventHash(AuditChainIntegrity.GenesisPrevHash, "{\"b\":1,\"B\":\"x\",\"a\":{\"c\":[2.50,true,null],\"d\":1E+1}}"));
        // A null id gives the chain key "platform".
        Assert.Equal("platform", AuditChainIntegrity.ChainKey(null));
    }

    [Fact]
    public void CheckLinkTellsABrokenLinkFromAChangedEvent()
    {
        var events = _t.Events(2);
        var (first, second) = (events[0], events[1]);

        // With the previous event's true hash and the event's own raw text, the link is intact.
        Assert.Equal(AuditChainLinkResult.Intact, AuditChainIntegrity.CheckLink(first.EventHash, second.PrevHash, second.EventHash, second.RawEvent));
        // The prevHash still matches, but the raw text is the first event's, so it no longer
        // recomputes to second.EventHash.
        Assert.Equal(AuditChainLinkResult.HashMismatch, AuditChainIntegrity.CheckLink(first.EventHash, second.PrevHash, second.EventHash, first.RawEvent));
        // A link out of place is broken even when its content changed too.
        Assert.Equal(AuditChainLinkResult.BrokenLink, AuditChainIntegrity.CheckLink(second.EventHash, second.PrevHash, second.EventHash, first.RawEvent));
    }

    /// <summary>
    /// Each row breaks one thing in an otherwise valid export. Single below requires exactly one
    /// failed check, and its detail must start with the expected text.
    /// </summary>
    [Theory]
    [InlineData("no manifest", "the export has no manifest.json")]
    [InlineData("no events", "the export has no events.ndjson")]
    [InlineData("another kind", "the file is not a Evdafen integrity export")]
    [InlineData("format version 2", "format version 2 is not supported by this verifier")]
    [InlineData("line not JSON", "events.ndjson line 2 is not valid JSON")]
    [InlineData("field missing", "events.ndjson line 1 has a missing or invalid eventId")]
    [InlineData("CRLF line endings", "events.ndjson does not match the manifest's SHA-256")]
    [InlineData("events out of order", "ingestSeq 2 follows 2 - events are not in chain order")]
    [InlineData("manifest's last ingestSeq", "the manifest ends at ingestSeq 9, the file at 3")]
    [InlineData("manifest's head", "the manifest's headEventHash is not the last event's hash")]
    [InlineData("anchor head not in export", "the anchored ingestSeq 4 is not in the export")]
    [InlineData("anchor count not in export", "the anchor signed 4 events up to ingestSeq 3, the export accounts for 3")]
    [InlineData("start anchor not fromIngestSeq", "the manifest says the export continues from ingestSeq 1, the start checkpoint ends at 2")]
    public void ADamagedExportFailsWithItsReason(string damage, string expected)
    {
        // Four events are made, but most rows export only the first three, so events[3] exists
        // only as a head that an anchor can name outside the file.
        var events = _t.Events(4);
        // The usual anchor covers ingestSeq 3 and counts 3 events, which matches the three
        // exported events.
        var anchor = _t.Anchor(events[2], 3);
        // The stretch row exports events 3 and 4 with a start checkpoint ending at ingestSeq 2.
        // The manifest edit below then claims the export continues from 1.
        var path = damage == "start anchor not fromIngestSeq"
            ? _t.Export("export.zip", events[2..], _t.Anchor(events[3], 4), _t.Anchor(events[1], 2))
            : _t.Export("export.zip", events[..3], damage == "anchor head not in export" ? _t.Anchor(events[3], 4)
                : damage == "anchor count not in export" ? _t.Anchor(events[2], 4) : anchor);
        // Edits to events.ndjson. A null here leaves the entry alone, while a change that returns
        // null deletes the entry. CRLF keeps every line valid JSON, so only the manifest's SHA-256
        // notices it. Turning "ingestSeq":3 into 2 makes two events share ingestSeq 2.
        Func<string, string?>? eventsChange = damage switch
        {
            "no events" => _ => null,
            "line not JSON" => text => text.Replace("\n{", "\nnot JSON {"),
            "field missing" => text => text.Replace("eventId", "eventID"),
            "CRLF line endings" => text => text.Replace("\n", "\r\n"),
            "events out of order" => text => text.Replace("\"ingestSeq\":3", "\"ingestSeq\":2"),
            _ => null,
        };
        if (eventsChange is not null)
            TestExports.Edit(path, "events.ndjson", eventsChange);
        // Every row passes through this edit. Rows not listed here write the manifest back with
        // the same content.
        TestExports.Edit(path, "manifest.json", text =>
        {
            var manifest = JsonNode.Parse(text)!;
            switch (damage)
            {
                // Returning null makes Edit delete manifest.json.
                case "no manifest": return null;
                case "another kind": manifest["kind"] = "another-export"; break;
                case "format version 2": manifest["formatVersion"] = 2; break;
                // The file ends at ingestSeq 3 while the manifest now claims 9.
                case "manifest's last ingestSeq": manifest["lastIngestSeq"] = 9; break;
                // Points the manifest's head at the first event's hash instead of the third's.
                case "manifest's head": manifest["headEventHash"] = Convert.ToHexString(events[0].EventHash); break;
                case "start anchor not fromIngestSeq": manifest["fromIngestSeq"] = 1; break;
            }

            return manifest.ToJsonString();
        });

        using var stream = File.OpenRead(path);
        // The verifier reads a bare stream and is given no key here.
        var report = AuditIntegrityExportVerifier.Verify(stream);

        Assert.Equal(IntegrityVerdict.Failed, report.Verdict);
        Assert.StartsWith(expected, report.Checks.Single(c => c.Status == IntegrityCheckStatus.Failed).Detail);
    }

    [Fact]
    public void TheReadersGuideNamesTheStartCheckpointOnlyForAStretch()
    {
        // isSegment chooses the stretch form, whose file list names start-anchor.json in both the
        // Swedish and the English text.
        var full = AuditIntegrityExportReadme.Build("chain-1", "https://guide.example", isSegment: false);
        var stretch = AuditIntegrityExportReadme.Build("chain-1", "https://guide.example", isSegment: true);

        Assert.DoesNotContain("start-anchor.json", full);
        Assert.Contains("start-anchor.json  kontrollpunkten den här sträckan fortsätter från", stretch);
        Assert.Contains("start-anchor.json  the checkpoint this stretch continues from", stretch);
        Assert.Contains("bash verify-anchor.sh start-anchor.json key.pem", stretch);
        // The chain key follows "Kedja:" and "Chain:", each line ending in LF.
        Assert.Contains("Kedja: chain-1\n", full);
        Assert.Contains("Chain: chain-1\n", full);
        Assert.Contains("  https://guide.example\n", full);
        // No CR anywhere, so the guide is LF-only.
        Assert.DoesNotContain('\r', full);
    }
}
