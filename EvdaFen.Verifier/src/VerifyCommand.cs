using System;
using System.IO;
using EvdaFen.Integrity.Export;

namespace EvdaFen.Verifier;

/// <summary>
/// <code>evdafen-verify</code> — the auditor-facing verifier.
///
/// <see cref="Run"/> takes the output and error writers as parameters, and
/// the verdict is the return value.
/// </summary>
public static class VerifyCommand
{
    /// <summary>The log is as the checkpoint records it. Exit 0.</summary>
    public const int Verified = 0;

    /// <summary>
    /// Evidence does not check out: a hash recomputes differently, a link does
    /// not continue, the checkpoint is not signed by Branevo, or the chain is
    /// not the one the checkpoint commits to. Exit 1.
    /// </summary>
    public const int NotVerified = 1;

    /// <summary>
    /// The export itself could not be checked: the arguments were wrong, or a
    /// file could not be read. Exit 2.
    /// </summary>
    public const int CouldNotRun = 2;

    /// <summary>
    /// Everything that could be checked holds together, but no signed
    /// checkpoint covers it yet. Exit 3, deliberately apart from 1, so a
    /// caller that only asked about verification does not read "not vouched
    /// for by anyone" as "tampered".
    /// </summary>
    public const int ConsistentButUnanchored = 3;

    // --key is accepted as an alternative to the positional key path.
    private const string Usage = """
usage: evdafen-verify <export.zip> [<key.pem>] [--anchor <anchor.json>] [--lang sv|en]

Verifies a Evdafen integrity export offline: the checkpoint was signed by
Branevo, every event links to the one before it, every hash recomputes from the
event's content, and the chain carries exactly the head the checkpoint signed.

  <key.pem>        the verification key published on the Branevo trust portal.
                   Without it the signature check is skipped and the rest still
                   runs.
  --anchor <file>  bind to this anchor instead of the one inside the export,
                   e.g. one you saved from an earlier export
  --lang <code>    answer in this language (sv or en). Without it, the language
                   the export was asked for in, then the system's, then English.
  --report <file>  also save the answer as a file, to keep with the export
  --seen <file>    the memory of checkpoints verified before (check 5). Defaults to
                   a file beside this program; keep it, it is what lets a later
                   export be held against what you already saw.
  --forget         do not add this export's checkpoint to that memory

You can also check the signature without this program, with openssl and
verify-anchor.sh — the guide on the trust portal shows how.

Exit status: 0 verified, 1 not verified, 3 consistent but not anchored,
2 could not run.
""";

    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        string? exportPath = null;
        string? anchorPath = null;
        string? keyPath = null;
        string? language = null;
        string? reportPath = null;
        string? memoryPath = null;
        bool remember = true;

        // An option that takes a value is accepted once, and only when a value follows it. A
        // repeat, a trailing option with no value, a third positional or an unknown dash argument
        // falls to default and exits 2 with usage.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            switch (arg)
            {
                // Help ends parsing at once with exit 0. Arguments after it are not examined.
                case "-h" or "--help":
                    // Normalizing makes the usage text identical whatever line endings the source
                    // was saved with.
                    output.Write(Usage.ReplaceLineEndings("\n") + "\n");
                    return Verified;
                case "--anchor" when i + 1 < args.Length && anchorPath is null:
                    anchorPath = args[++i];
                    break;
                // --key and the second positional share one slot, so giving both is rejected like
                // a repeat.
                case "--key" when i + 1 < args.Length && keyPath is null:
                    keyPath = args[++i];
                    break;
                case "--lang" when i + 1 < args.Length && language is null:
                    language = args[++i];
                    break;
                case "--report" when i + 1 < args.Length && reportPath is null:
                    reportPath = args[++i];
                    break;
                case "--seen" when i + 1 < args.Length && memoryPath is null:
                    memoryPath = args[++i];
                    break;
                case "--forget":
                    remember = false;
                    break;
                // A positional cannot begin with '-'. The first is the export, the second the key.
                case { } positional when !positional.StartsWith('-') && exportPath is null:
                    exportPath = positional;
                    break;
                case { } positional when !positional.StartsWith('-') && keyPath is null:
                    keyPath = positional;
                    break;
                default:
                    error.Write(Usage.ReplaceLineEndings("\n") + "\n");
                    return CouldNotRun;
            }
        }

        if (exportPath is null)
        {
            error.Write(Usage.ReplaceLineEndings("\n") + "\n");
            return CouldNotRun;
        }

        // Anchor and key are read before the export is opened, so an unreadable or non-UTF-8 file
        // exits 2 before anything is verified.
        string? anchorJson = null;
        if (anchorPath is not null && !TryReadUtf8(anchorPath, out anchorJson))
        {
            error.Write($"error: cannot read {Display(anchorPath)} as UTF-8 text\n");
            return CouldNotRun;
        }

        string? publicKeyPem = null;
        if (keyPath is not null && !TryReadUtf8(keyPath, out publicKeyPem))
        {
            error.Write($"error: cannot read {Display(keyPath)} as UTF-8 text\n");
            return CouldNotRun;
        }

        FileStream stream;
        try
        {
            stream = File.OpenRead(exportPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error.Write($"error: cannot open {Display(exportPath)}\n");
            return CouldNotRun;
        }

        // The memory is loaded before Verify, which receives it. It is updated only after the
        // report has been printed.
        memoryPath ??= CheckpointMemory.DefaultPath();
        var remembered = CheckpointMemory.Load(memoryPath);
        AuditIntegrityVerificationReport report;
        using (stream)
        {
            report = AuditIntegrityExportVerifier.Verify(stream, anchorJson, publicKeyPem, remembered);
        }

        // Resolved after verification so that the export's manifest can take part.
        string headlineLanguage = VerdictHeadline.Resolve(language, report.Manifest);
        string text = ReportRenderer.Render(exportPath, report, headlineLanguage);
        output.Write(text);

        // This message goes to output only. It is not part of the text that --report saves.
        if (remember && CheckpointMemory.Remember(memoryPath, remembered, report))
        {
            output.Write(headlineLanguage == "sv"
                ? $"\nKontrollpunkten är nu ihågkommen i {Display(memoryPath)}, och nästa export hålls mot den.\n"
                : $"\nThe checkpoint is now remembered in {Display(memoryPath)}, and the next"
                    + " export will be held against it.\n");
        }

        if (reportPath is not null)
        {
            WriteReport(reportPath, text, headlineLanguage, output);
        }

        // Every verdict besides the two named maps to 1.
        return report.Verdict switch
        {
            IntegrityVerdict.Verified => Verified,
            IntegrityVerdict.ConsistentButUnanchored => ConsistentButUnanchored,
            _ => NotVerified,
        };
    }

    /// <summary>
    /// Write <paramref name="text"/> to <paramref name="path"/>, and say where it went.
    /// A failed write must not change the verdict the report carries.
    /// </summary>
    internal static void WriteReport(string path, string text, string language, TextWriter output)
    {
        bool sv = language == "sv";
        // The footer time is local and carries no zone, unlike the UTC checkpoint time in the
        // headline.
        string footer = sv
            ? $"\nKontrollen kördes {LocalMoment()} med evdafen-verify.\n"
                + "Filen är en kopia av vad programmet skrev ut. Spara den tillsammans med exporten.\n"
            : $"\nThis check was run {LocalMoment()} with evdafen-verify.\n"
                + "The file is a copy of what the program printed. Keep it with the export.\n";
        // Only the listed exceptions are caught. The exit code is already set by the verdict, and
        // the failure message goes to output, not error.
        try
        {
            File.WriteAllText(path, text + footer);
            output.Write(sv
                ? $"\nSvaret är sparat i {Display(path)}\n"
                : $"\nThe answer is saved in {Display(path)}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            output.Write(sv
                ? $"\nKunde inte spara svaret i {Display(path)} - kontrollen gäller ändå.\n"
                : $"\nCould not save the answer in {Display(path)} - the check still stands.\n");
        }
    }

    private static string LocalMoment()
        => DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    private static bool TryReadUtf8(string path, out string? text)
    {
        text = null;
        try
        {
            // Strict: an invalid byte sequence is an error, not a replacement
            // character.
            byte[] bytes = File.ReadAllBytes(path);
            text = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.DecoderFallbackException)
        {
            // A read error and invalid UTF-8 both come back as false, and Run treats them the same
            // way, with exit 2.
            return false;
        }
    }

    /// <summary>The path as a human sees it, for messages — never raw bytes.</summary>
    internal static string Display(string text) => ReportRenderer.AsciiOnly(text);
}
