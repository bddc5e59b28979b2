/*
 * Tests how VerdictHeadline.Resolve picks the headline language: the requested language, then the
 * manifest's readerLanguage, then the locale variables, else English. Unaccepted values such as
 * "fr" or "xx" pass on to the next source, and C and POSIX locales are passed over. A French
 * LC_ALL still gives English rather than reaching LANG.
 */
using EvdaFen.Integrity.Export;
using EvdaFen.Verifier;

namespace EvdaFen.Tests;

public sealed class VerdictHeadlineTests
{
    private static readonly string[] LocaleVariables = ["LC_ALL", "LC_MESSAGES", "LANG", "LANGUAGE"];

    [Theory]
    [InlineData("fr", "sv", null, "sv")]
    [InlineData(null, "xx", "LANG=sv_SE.UTF-8", "sv")]
    [InlineData(null, null, "LC_ALL=C LANG=sv_SE.UTF-8", "sv")]
    [InlineData(null, null, "LC_MESSAGES=POSIX LANGUAGE=sv:en", "sv")]
    [InlineData(null, null, "LC_ALL=fr_FR.UTF-8 LANG=sv_SE.UTF-8", "en")]
    [InlineData(null, null, null, "en")]
    public void ARejectedLanguageFallsToTheNextSource(string? requested, string? manifestLanguage, string? locale, string expected)
    {
        var manifest = new AuditIntegrityExportManifest
        {
            ChainKey = "c", ExportedAt = default, EventCount = 0, EventsSha256 = "", UnchainedEventCount = 0,
            ReaderLanguage = manifestLanguage,
        };
        // The variables are process-wide, so they are saved here and restored in finally.
        var before = LocaleVariables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var name in LocaleVariables)
                Environment.SetEnvironmentVariable(name, null);
            // All four are cleared first; then each space-separated NAME=value pair sets one of
            // them.
            foreach (var setting in (locale ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Split('=')[1]);

            Assert.Equal(expected, VerdictHeadline.Resolve(requested, manifest));
        }
        finally
        {
            foreach (var (name, value) in before)
                Environment.SetEnvironmentVariable(name, value);
        }
    }
}
