/*
 * Builds the plain-text README placed inside an integrity export and returns it as one string: a
 * Swedish half, a divider line, then an English half with the same sections in the same order. The
 * chain key and the verification guide address are inserted into both halves. The isSegment flag
 * adds the start-anchor.json entry to each contents list and the step that checks both
 * checkpoints. The method keeps no state, so the same arguments always give the same text.
 */
using System.Text;

namespace EvdaFen.Integrity.Export;

/// <summary>
/// The README that goes inside an export, Swedish first and English second.
///
/// Kept in code next to its fill-in values rather than as a loose file the export
/// builder copies in, so it stays in step with the export it documents.
/// </summary>
public static class AuditIntegrityExportReadme
{
    /// <summary>
    /// Only the isSegment flag decides whether start-anchor.json and its check are described;
    /// nothing here looks at the archive, so the caller must pass true exactly when the export
    /// includes that file.
    /// </summary>
    public static string Build(string chainKey, string verificationGuideUrl, bool isSegment)
    {
        var text = new StringBuilder();
        // Appends a bare '\n' instead of using AppendLine, so the README has LF line endings on
        // every platform rather than Environment.NewLine; calling Line() with no argument writes a
        // blank line.
        void Line(string line = "") => text.Append(line).Append('\n');

        Line("BRANEVO — EXPORT FÖR VERIFIERING AV AUDITLOGGEN");
        Line("English below.");
        Line();
        // The chain key is inserted verbatim with no escaping or wrapping, and the English half
        // repeats it at 449.
        Line($"Kedja: {chainKey}");
        Line();
        Line("INNEHÅLL");
        Line("  events.ndjson      en rad per händelse, i ordning, med hashar");
        Line("  anchor.json        den signerade kontrollpunkten");
        // This is the segment-only contents entry; the English half has the same condition at 454,
        // so the two lists stay alike.
        if (isSegment)
        {
            Line("  start-anchor.json  kontrollpunkten den här sträckan fortsätter från");
        }
        Line("  manifest.json      vad exporten innehåller");
        Line("  README.txt         den här filen");
        Line();
        Line("HÄMTA VERKTYGEN HÄR — INTE HÄRIFRÅN");
        // The guide address goes on its own indented line, and the English half repeats it at 462.
        Line($"  {verificationGuideUrl}");
        Line();
        Line("  Där finns ett färdigt program för Windows, Mac och Linux, tillsammans med Branevo");
        Line("  publika nyckel och filernas SHA-256. Ladda ner, packa upp bredvid den här filen och");
        Line("  kör programmet på den. Verktygen följer medvetet INTE med i den här filen: ett");
        Line("  granskningsverktyg som levereras av det som ska granskas bevisar ingenting.");
        Line();
        Line("SÅ GÖR NI");
        Line();
        Line("  Windows: dubbelklicka på programmet och dra in den här zip-filen i fönstret.");
        Line("  Mac: högerklicka på programmet, välj Öppna, och dra in zip-filen i fönstret.");
        Line("  Linux: ./evdafen-verify <den här zip-filen> key.pem");
        Line();
        // The outcome names and the numbers in parentheses are repeated word for word at 475, so a
        // change to one half needs the same change in the other.
        Line("  Svaret är VERIFIED (0), CONSISTENT NOT ANCHORED (3) eller NOT VERIFIED (1).");
        Line("  Guiden förklarar vad varje utfall betyder och vad man gör då.");
        Line();
        Line("  Spara mappen där programmet ligger. Det skriver ner varje kontrollpunkt det");
        Line("  granskat och håller nästa export mot allt ni redan sett — den kontrollen är den");
        Line("  enda som avslöjar en logg som skrivits om i sin helhet.");
        Line();
        Line("VILL NI HELLRE KÖRA VARJE KONTROLL FÖR SIG");
        Line();
        Line("  1. Är kontrollpunkten signerad av Branevo? Kräver bara openssl och jq.");
        Line("       bash verify-anchor.sh anchor.json key.pem");
        // For a segment, both checkpoints need the signature check, so the second command names
        // start-anchor.json; the English half matches this at 486.
        if (isSegment)
        {
            Line("     Kör den på BÅDA kontrollpunkterna — sträckan vilar på dem båda:");
            Line("       bash verify-anchor.sh start-anchor.json key.pem");
        }

        Line("     Jämför fingeravtrycket som skrivs ut med det som står på portalen.");
        Line();
        Line("  2-4. Är händelserna historiken bakom kontrollpunkten?");
        Line("       python3 verify_audit.py <den här zip-filen>");
        Line();
        Line("GRÄNSERNA");
        Line("  Verifieringen bevisar vad loggen innehåller, inte vad den saknar, och den gäller");
        Line("  den här kopian. Spara filerna oförändrade: kontrollpunkten här kan användas för att");
        Line("  kontrollera en senare export.");
        Line();
        // The divider marks where the Swedish half ends and the English half begins; apart from
        // its heading lines, the English half mirrors every section above in the same order.
        Line("──────────────────────────────────────────────────────────────────────────────");
        Line();
        Line("BRANEVO — AUDIT LOG INTEGRITY EXPORT");
        Line();
        Line($"Chain: {chainKey}");
        Line();
        Line("CONTENTS");
        Line("  events.ndjson      one line per event, in order, with its hashes");
        Line("  anchor.json        the signed checkpoint");
        if (isSegment)
        {
            Line("  start-anchor.json  the checkpoint this stretch continues from");
        }
        Line("  manifest.json      what the export contains");
        Line("  README.txt         this file");
        Line();
        Line("GET THE TOOLS HERE — NOT FROM THIS FILE");
        Line($"  {verificationGuideUrl}");
        Line();
        Line("  There you will find a ready-to-run program for Windows, Mac and Linux, together with");
        Line("  the Branevo public key and each file's SHA-256. Download it, unpack it next to this");
        Line("  file and run it on this file. The tools are deliberately NOT included here: a");
        Line("  verifier shipped by the system it is meant to check proves nothing.");
        Line();
        Line("WHAT TO DO");
        Line();
        Line("  Windows: double-click the program and drag this zip file into the window.");
        Line("  Mac: right-click the program, choose Open, and drag this zip file into the window.");
        Line("  Linux: ./evdafen-verify <this zip file> key.pem");
        Line();
        Line("  The answer is VERIFIED (0), CONSISTENT NOT ANCHORED (3) or NOT VERIFIED (1).");
        Line("  The guide explains what each outcome means and what to do about it.");
        Line();
        Line("  Keep the folder the program lives in. It writes down every checkpoint it has");
        Line("  verified and holds the next export against everything you have already seen —");
        Line("  that check is the only one that catches a log rewritten in full.");
        Line();
        Line("IF YOU WOULD RATHER RUN EACH CHECK YOURSELF");
        Line();
        Line("  1. Was the checkpoint signed by Branevo? Needs only openssl and jq.");
        Line("       bash verify-anchor.sh anchor.json key.pem");
        if (isSegment)
        {
            Line("     Run it on BOTH checkpoints — the stretch rests on both:");
            Line("       bash verify-anchor.sh start-anchor.json key.pem");
        }

        Line("     Compare the fingerprint it prints with the one listed on the portal.");
        Line();
        Line("  2-4. Are the events the history behind the checkpoint?");
        Line("       python3 verify_audit.py <this zip file>");
        Line();
        Line("THE LIMITS");
        Line("  Verification proves what the log contains, not what it leaves out, and it applies to");
        Line("  this copy. Keep the files unchanged: the checkpoint here can be used to check a later");
        Line("  export.");

        // Every line written by Line ends in '\n', so the text ends with one newline after the
        // last sentence and has no blank line after it.
        return text.ToString();
    }
}
