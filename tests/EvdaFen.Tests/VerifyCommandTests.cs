/*
 * Runs evdafen-verify through VerifyCommand.Run on exports built by TestExports and checks the
 * exit code and printed text for each job. Jobs include a key given or not, no anchor, tampering,
 * a kept anchor, headline language, saving the answer, the checkpoint memory, stretches and bad
 * arguments. TestExports.Verify adds --seen with a file in the test folder. TestExports.Run does
 * not, so the first test's memory lands beside the program.
 */
using System.Text;
using EvdaFen.Integrity;
using EvdaFen.Verifier;

namespace EvdaFen.Tests;

/// <summary>One test a job of evdafen-verify, run as the command line runs it.</summary>
public sealed class VerifyCommandTests : IDisposable
{
    private readonly TestExports _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public void WithThePublishedKeyTheExportIsVerifiedAndRememberedBesideTheProgram()
    {
        // Run rather than Verify: with no --seen, the memory goes to DefaultPath. The key is given
        // as the second positional argument.
        var (code, output) = TestExports.Run(_t.Anchored("export.zip"), _t.KeyPem());

        Assert.Equal(VerifyCommand.Verified, code);
        Assert.Contains("The log is unaltered.", output);
        Assert.Contains("3 events, checked against a checkpoint", output);
        Assert.Contains("The checkpoint's signature matches the key you supplied.", output);
        Assert.Contains("The technical report follows.", output);
        foreach (var check in new[] { "0. Format", "1. Signature", "2. Linkage", "3. Recomputation", "4. AnchorBinding" })
            Assert.Contains(check + ": passed", output);
        Assert.Contains("5. Continuity: not run", output);
        Assert.Contains("VERIFIED (0)", output);
        Assert.Contains("The checkpoint is now remembered", output);
        // The chain key is new for each TestExports, so finding it shows that this run wrote the
        // file.
        Assert.Contains(_t.ChainKey, File.ReadAllText(CheckpointMemory.DefaultPath()));
    }

    [Fact]
    public void WithoutAKeyTheSignatureIsNotCheckedAndTheRestRuns()
    {
        // Without a key the signature check is skipped, yet the exit code is still Verified.
        var (code, output) = _t.Verify(_t.Anchored("export.zip"));

        Assert.Equal(VerifyCommand.Verified, code);
        Assert.Contains("The signature was NOT checked", output);
        Assert.Contains("1. Signature: not run - no key given", output);
        Assert.Contains("4. AnchorBinding: passed", output);
    }

    [Fact]
    public void AChainNoAnchorCoversIsConsistentButNotAnchored()
    {
        // No anchor gives exit code 3 even when a key is supplied.
        var (code, output) = _t.Verify(_t.Export("export.zip", _t.Events(2), anchor: null), "--key", _t.KeyPem());

        Assert.Equal(VerifyCommand.ConsistentButUnanchored, code);
        Assert.Contains("The log holds together, but no signed checkpoint covers it yet.", output);
        Assert.Contains("CONSISTENT NOT ANCHORED (3)", output);
    }

    /// <summary>
    /// Each row damages one thing. It expects NotVerified, the headline naming the first failed
    /// check, and a detail text in the report.
    /// </summary>
    [Theory]
    [InlineData("edited event", "recomputation", "3. Recomputation: FAILED")]
    [InlineData("removed event", "linkage", "2. Linkage: FAILED")]
    [InlineData("reordered events", "linkage", "at ingestSeq 3")]
    [InlineData("wrong manifest", "format", "the manifest lists 4 events")]
    [InlineData("wrong key", "signature", "1. Signature: FAILED")]
    [InlineData("not a zip", "format", "the file is not a zip archive")]
    [InlineData("anchor of another chain", "format", "the anchor is for chain")]
    public void ATamperedExportIsNotVerifiedAndNamesTheFirstFailedCheck(string damage, string check, string detail)
    {
        var export = _t.Anchored("export.zip");
        var key = _t.KeyPem();
        var extra = new List<string>();
        switch (damage)
        {
            case "edited event":
                // Only the raw text of event 2 changes; its stored hashes still link, so
                // recomputation is what fails.
                TestExports.Edit(export, "events.ndjson", text => text.Replace("event 2", "event two"));
                break;
            case "removed event":
                TestExports.Edit(export, "events.ndjson", text => string.Join('\n', text.Split('\n').Where((_, i) => i != 1)));
                break;
            case "reordered events":
                // After the swap, event 3 follows event 1, so the link breaks at ingestSeq 3.
                TestExports.Edit(export, "events.ndjson", text =>
                {
                    var lines = text.Split('\n');
                    (lines[1], lines[2]) = (lines[2], lines[1]);
                    return string.Join('\n', lines);
                });
                break;
            case "wrong manifest":
                // The literal match depends on the manifest being written with a space after the
                // colon.
                TestExports.Edit(export, "manifest.json", text => text.Replace("\"eventCount\": 3", "\"eventCount\": 4"));
                break;
            case "wrong key":
                // The PEM of a fresh key that signed nothing replaces the right one.
                using (var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256))
                    key = _t.KeyPem(other);
                break;
            case "not a zip":
                export = _t.File("export.zip", "just text");
                break;
            case "anchor of another chain":
                // A second TestExports has another chain key; its anchor, supplied with --anchor,
                // is refused at the format check.
                var stranger = new TestExports();
                var events = stranger.Events(3);
                extra.AddRange(["--anchor", _t.File("anchor.json", AuditAnchorPublication.ToJson(stranger.Anchor(events[^1], 3)))]);
                // Disposing is safe here because the anchor file already sits in this test's own
                // folder.
                stranger.Dispose();
                break;
        }

        var (code, output) = _t.Verify([export, key, .. extra]);

        Assert.Equal(VerifyCommand.NotVerified, code);
        Assert.Contains($"The {check} check failed.", output);
        Assert.Contains(detail, output);
        Assert.Contains("NOT VERIFIED (1)", output);
    }

    [Fact]
    public void AnAnchorTheUserKeptIsBoundToInsteadOfTheExportsOwn()
    {
        var events = _t.Events(5);
        // The kept anchor covers ingestSeq 3 with id 7, while the export's own covers all 5
        // events.
        var kept = _t.File("kept.json", AuditAnchorPublication.ToJson(_t.Anchor(events[2], 3, anchorId: 7)));
        var export = _t.Export("export.zip", events, _t.Anchor(events[^1], 5));

        var (code, output) = _t.Verify(export, _t.KeyPem(), "--anchor", kept);

        Assert.Equal(VerifyCommand.Verified, code);
        Assert.Contains("id 7, head ingestSeq 3, 3 events", output);
        Assert.Contains("supplied with --anchor", output);
        // The kept anchor is used, and the 2 events after its head are reported separately.
        Assert.Contains("2 events recorded after the anchor", output);
    }

    [Fact]
    public void TheHeadlineFollowsLangThenTheManifestThenTheSystem()
    {
        var events = _t.Events(2);
        var swedishExport = _t.Export("sv.zip", events, _t.Anchor(events[^1], 2), readerLanguage: "sv");
        var plainExport = _t.Export("plain.zip", events, _t.Anchor(events[^1], 2));

        // --lang sv decides for an export with no language, and the manifest's sv decides without
        // --lang; --lang en beats the manifest.
        Assert.StartsWith("Loggen är oförändrad.", _t.Verify(plainExport, "--lang", "sv").Output);
        Assert.StartsWith("Loggen är oförändrad.", _t.Verify(swedishExport).Output);
        Assert.StartsWith("The log is unaltered.", _t.Verify(swedishExport, "--lang", "en").Output);
        var before = Environment.GetEnvironmentVariable("LC_ALL");
        try
        {
            // With no --lang and no manifest language, the system locale decides.
            Environment.SetEnvironmentVariable("LC_ALL", "sv_SE.UTF-8");
            Assert.StartsWith("Loggen är oförändrad.", _t.Verify(plainExport).Output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LC_ALL", before);
        }
    }

    [Fact]
    public void TheAnswerIsSavedWithAFooterAndAFailedSaveKeepsTheVerdict()
    {
        var export = _t.Anchored("export.zip");
        var reportPath = Path.Combine(_t.Dir, "answer.txt");

        var (code, output) = _t.Verify(export, "--report", reportPath);
        var saved = File.ReadAllText(reportPath);
        // A folder that does not exist makes the save fail.
        var (failedCode, failedOutput) = _t.Verify(export, "--report", Path.Combine(_t.Dir, "missing", "answer.txt"));

        Assert.Equal(VerifyCommand.Verified, code);
        // The saved file begins with everything printed before the verdict line, followed by a
        // footer.
        Assert.StartsWith(output[..output.IndexOf("VERIFIED (0)\n")], saved);
        Assert.Contains("This check was run", saved);
        Assert.Contains("The answer is saved in", output);
        // The failed save is reported, but the exit code keeps the verdict.
        Assert.Equal(VerifyCommand.Verified, failedCode);
        Assert.Contains("Could not save the answer", failedOutput);
    }

    [Fact]
    public void ALaterExportIsHeldAgainstTheRememberedCheckpoints()
    {
        var first = _t.Events(3);
        // The first run remembers the checkpoint at ingestSeq 3 in SeenPath.
        Assert.Equal(VerifyCommand.Verified, _t.Verify(_t.Export("first.zip", first, _t.Anchor(first[^1], 3))).Code);
        var memory = File.ReadAllText(_t.SeenPath);
        // The same chain, rewritten from the start and anchored anew, with one more event.
        var rewritten = _t.Events(4, text: "rewritten");
        // Other raw texts give different hashes at the same ingestSeqs, and the new anchor has id
        // 2.
        var later = _t.Export("later.zip", rewritten, _t.Anchor(rewritten[^1], 4, anchorId: 2));

        var (code, output) = _t.Verify(later, _t.KeyPem(), "--forget");

        Assert.Equal(VerifyCommand.NotVerified, code);
        Assert.Contains("The continuity check failed.", output);
        // The event now at ingestSeq 3 is not the one the remembered checkpoint holds.
        Assert.Contains("5. Continuity: FAILED - the event at ingestSeq 3 is not the one in the checkpoint", output);
        // The memory file is left byte for byte as the first run wrote it.
        Assert.Equal(memory, File.ReadAllText(_t.SeenPath));
    }

    [Fact]
    public void AStretchIsVerifiedFromItsStartCheckpointOn()
    {
        var before = _t.Events(3);
        var start = _t.Anchor(before[^1], 3);
        // Events 4 and 5 chain from event 3's hash, the head of the start checkpoint.
        var stretch = _t.Events(2, from: 4, prevHash: before[^1].EventHash);
        var export = _t.Export("stretch.zip", stretch, _t.Anchor(stretch[^1], 5, anchorId: 2), start);

        var (code, output) = _t.Verify(export, _t.KeyPem());

        Assert.Equal(VerifyCommand.Verified, code);
        // Only the 2 events in the file are counted as checked.
        Assert.Contains("2 events, checked against a checkpoint", output);
        Assert.Contains("Start checkpoint:  id 1, head ingestSeq 3", output);
    }

    /// <summary>
    /// Help exits 0 even with a file named. Code 2 is returned for no arguments, an unknown option,
    /// a repeated --lang, --report with no path, a missing export, a key file whose Latin-1 byte
    /// for "å" is not valid UTF-8, and a missing --anchor file.
    /// </summary>
    [Theory]
    [InlineData(0, "-h")]
    [InlineData(0, "x.zip", "--help")]
    [InlineData(2)]
    [InlineData(2, "x.zip", "--verbose")]
    [InlineData(2, "x.zip", "--lang", "sv", "--lang", "en")]
    [InlineData(2, "x.zip", "--report")]
    [InlineData(2, "missing.zip")]
    [InlineData(2, "x.zip", "latin1.pem")]
    [InlineData(2, "x.zip", "--anchor", "missing.json")]
    public void HelpAndWrongArgumentsExitWithoutVerifying(int expected, params string[] args)
    {
        _t.File("x.zip", "not read");
        File.WriteAllBytes(Path.Combine(_t.Dir, "latin1.pem"), Encoding.Latin1.GetBytes("nyckel från portalen"));

        // Every argument containing a dot is a file name and is placed in the test folder.
        var (code, output) = TestExports.Run(args.Select(a => a.Contains('.') ? Path.Combine(_t.Dir, a) : a).ToArray());

        Assert.Equal(expected, code);
        Assert.DoesNotContain("VERIFIED", output);
        // Usage is printed except where a file is the problem, that is for the .pem and
        // missing-file rows.
        if (!args.Any(a => a.EndsWith(".pem") || a.StartsWith("missing")))
            Assert.StartsWith("usage: evdafen-verify", output);
    }
}
