using System.Collections.Generic;
using System.Linq;
using EvdaFen.Integrity.Export;

namespace EvdaFen.Verifier;

/// <summary>
/// The line an auditor reads first, in Swedish or in English.
///
/// Language is decided in this order:
///
/// 1. <c>--lang</c> on the command line.
/// 2. The export's own manifest (<c>reader_language</c>).
/// 3. The operating system's language.
/// 4. English, when nothing above says otherwise.
///
/// The technical report itself stays in English whatever is chosen; Swedish
/// goes with the headline.
/// </summary>
public static class VerdictHeadline
{
    /// <summary>
    /// Each source goes through the same normalizer. A value it rejects yields null, so the next
    /// source is tried. "en" is reached only when all three are rejected or absent.
    /// </summary>
    public static string Resolve(string? requested, AuditIntegrityExportManifest? manifest)
    {
        return AuditIntegrityExportFormat.NormalizeReaderLanguage(requested)
            ?? AuditIntegrityExportFormat.NormalizeReaderLanguage(manifest?.ReaderLanguage)
            ?? AuditIntegrityExportFormat.NormalizeReaderLanguage(OperatingSystemLanguage())
            ?? AuditIntegrityExportFormat.DefaultReaderLanguage;
    }

    private static string? OperatingSystemLanguage()
    {
        // POSIX locale names: "sv_SE.UTF-8".
        foreach (string name in new[] { "LC_ALL", "LC_MESSAGES", "LANG", "LANGUAGE" })
        {
            string? value = System.Environment.GetEnvironmentVariable(name);
            // The first variable that is set and is not "C" or "POSIX" ends the search, even if
            // the normalizer later rejects its value. Later variables are then not consulted.
            if (!string.IsNullOrWhiteSpace(value) && value != "C" && value != "POSIX")
            {
                // Stop at the dot (codeset) or at LANGUAGE's own separator.
                return value.Split('.', ':')[0];
            }
        }

        return null;
    }

    /// <summary>
    /// The headline on its own: what was checked, the verdict, and what to do
    /// next when the verdict is not "unaltered". Swedish when the language is
    /// "sv", English otherwise.
    /// </summary>
    public static IEnumerable<string> Lines(AuditIntegrityVerificationReport report, string language)
    {
        // Only the exact code "sv" gives Swedish. Run passes the code Resolve returned.
        bool sv = language == "sv";

        switch (report.Verdict)
        {
            case IntegrityVerdict.Verified:
                // Every number on these lines is copied from the report,
                // so the headline cannot say something the checks did not.
                yield return sv ? "Loggen är oförändrad." : "The log is unaltered.";
                yield return sv
                    ? $"{Number(report.EventsVerified)} händelser, kontrollerade mot en kontrollpunkt"
                        + $" som Branevo signerade {Moment(report)}."
                    : $"{Number(report.EventsVerified)} events, checked against a checkpoint Branevo"
                        + $" signed {Moment(report)}.";
                yield return SignatureLine(report, sv);
                break;
            case IntegrityVerdict.ConsistentButUnanchored:
                yield return sv
                    ? "Loggen hänger ihop, men ingen signerad kontrollpunkt täcker den ännu."
                    : "The log holds together, but no signed checkpoint covers it yet.";
                yield return sv
                    ? $"{Number(report.EventsVerified)} händelser hänger ihop. Det är normalt strax efter att"
                        + " händelser registrerats — exportera igen senare."
                    : $"{Number(report.EventsVerified)} events hold together. This is normal shortly after events"
                        + " are recorded — export again later.";
                break;
            default:
                // Any verdict other than the two above must carry at least one Failed check, or
                // First throws InvalidOperationException. When several failed, the first in Checks
                // order is named.
                IntegrityCheckResult failed = report.Checks.First(
                    c => c.Status == IntegrityCheckStatus.Failed);
                yield return sv ? "Något stämmer inte." : "Something does not add up.";
                yield return sv
                    ? $"Kontrollen {FailedCheck(failed.Check, sv)} underkändes."
                    : $"The {FailedCheck(failed.Check, sv)} check failed.";
                // Continuity is held against checkpoints seen before, so downloading again would
                // not change it. Every other check gets the re-download advice first.
                if (failed.Check == IntegrityCheckId.Continuity)
                {
                    yield return sv
                        ? "Fråga Branevo om en återställning från säkerhetskopia har deklarerats för er logg."
                        : "Ask Branevo whether a restore from backup has been declared for your log.";
                }
                else
                {
                    yield return sv
                        ? "Ladda ner exporten igen först — en avbruten nedladdning ger samma svar."
                        : "Download the export again first — an interrupted download gives the same answer.";
                }
                yield return sv
                    ? "Kvarstår det: spara filerna precis som ni fick dem och kontakta Branevo."
                    : "If it persists, keep the files exactly as you received them and contact Branevo.";
                break;
        }

        // A blank line separates the headline from whatever follows it.
        yield return "";
        yield return sv
            ? "Den tekniska rapporten nedan är på engelska."
            : "The technical report follows.";
    }

    /// <summary>
    /// What the checkpoint signature check concluded.
    /// <see cref="IntegrityCheckStatus.Passed"/> is the only result that says
    /// the signature was actually checked; anything else leaves open whether
    /// the seals are genuine, and says how to close that.
    /// </summary>
    private static string SignatureLine(AuditIntegrityVerificationReport report, bool sv)
    {
        // This needs a Signature entry with status Passed. A missing entry or any other status
        // prints the NOT-checked line, so a Verified run without a key never reads as signed.
        bool checkedAndMatched = report.Checks.Any(
            c => c.Check == IntegrityCheckId.Signature && c.Status == IntegrityCheckStatus.Passed);
        return checkedAndMatched
            ? sv ? "Kontrollpunktens signatur stämmer mot nyckeln ni angav."
                 : "The checkpoint's signature matches the key you supplied."
            : sv ? "Signaturen är INTE kontrollerad — kör igen med nyckeln från trust-portalen."
                 : "The signature was NOT checked — run again with the key from the trust portal.";
    }

    /// <summary>
    /// The failed check's name as it reads in the sentence
    /// "The {name} check failed.", with a Swedish phrasing for the Swedish sentence.
    /// </summary>
    private static string FailedCheck(IntegrityCheckId check, bool sv) => check switch
    {
        IntegrityCheckId.Format => sv ? "av filens form (Format)" : "format",
        IntegrityCheckId.Signature => sv ? "av signaturen (Signature)" : "signature",
        IntegrityCheckId.Linkage => sv ? "av länkningen (Linkage)" : "linkage",
        IntegrityCheckId.Recomputation => sv ? "av omräkningen (Recomputation)" : "recomputation",
        IntegrityCheckId.AnchorBinding => sv ? "av ankarbindningen (Anchor binding)" : "anchor binding",
        _ => sv ? "mot vad ni redan sett (Continuity)" : "continuity",
    };

    private static string Moment(AuditIntegrityVerificationReport report)
    {
        // The anchoring time in UTC, as a file without signedPayload may show it with another
        // offset: 2026-05-12T16:03:00+02:00 -> "2026-05-12 14:03 UTC". A missing anchor prints "?".
        return report.Anchor is { } anchor
            ? anchor.Payload.AnchoredAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC"
            : "?";
    }

    /// <summary>
    /// Invariant culture keeps the count independent of the machine's regional settings.
    /// </summary>
    private static string Number(long value)
        => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
