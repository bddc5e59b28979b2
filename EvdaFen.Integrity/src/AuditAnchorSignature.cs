using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvdaFen.Integrity;

/// <summary>
/// Verifies an anchor's signature with the tenant's own copy of the public key.
/// </summary>
public static class AuditAnchorSignature
{
    /// <summary>
    /// Verifies the anchor's signature over the signed bytes, with the tenant's own copy of the
    /// published public keys: the anchor says which key version made the signature, so the
    /// match comes from the published set itself. Returns null when verified, else the reason
    /// it was not.
    /// </summary>
    public static string? Verify(string anchorJson, Func<int, IReadOnlyList<string>> publishedKeys)
    {
        JsonDocument document;

        try
        {
            // Malformed anchor JSON yields a reason string rather than an exception.
            document = JsonDocument.Parse(anchorJson);
        }
        catch (JsonException)
        {
            return "the anchor is not valid JSON";
        }

        using (document)
        {
            var root = document.RootElement;

            if (root.ValueKind is not JsonValueKind.Object)
            {
                return "the anchor is not a JSON object";
            }

            // A malformed signedPayload reads as absent; an empty string decodes to zero bytes and
            // still goes on to the signature check.
            var signedBytes = StrictJson.Base64Field(root, "signedPayload");

            if (signedBytes is null)
            {
                return "the anchor carries no signedPayload, so there is nothing to check the signature over";
            }

            var signatureHex = StrictJson.StringField(root, "signature");

            if (signatureHex is null || !TryParseVaultSignature(signatureHex, out var keyVersion, out var derSignature))
            {
                return "the anchor is not signed in the published form (vault:vN:...), so no published key can check it";
            }

            // Only the version inside the signature selects keys; the anchor's keyId field is not
            // read.
            var keys = publishedKeys(keyVersion);

            if (keys.Count == 0)
            {
                return $"key version v{keyVersion} is not among the published keys";
            }

            string? firstError = null;

            // Several published blocks may carry the same version: any of them verifying is
            // enough; otherwise the first failure is reported.
            foreach (var pem in keys)
            {
                var error = VerifyUnder(pem, signedBytes, derSignature, keyVersion);

                if (error is null)
                {
                    return null;
                }

                firstError ??= error;
            }

            return firstError;
        }
    }

    private static string? VerifyUnder(string pem, byte[] signedBytes, byte[] derSignature, int keyVersion)
    {
        using var ecdsa = ECDsa.Create();

        try
        {
            // A block that will not import becomes this block's reason, and the caller's loop
            // moves on to the next block.
            ecdsa.ImportFromPem(pem);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            return "the key file is not a public key in PEM form";
        }

        // SHA-256 over the signed bytes; the signature must be a DER SEQUENCE, so a raw r||s (IEEE
        // P1363) signature does not verify.
        return ecdsa.VerifyData(signedBytes, derSignature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
            ? null
            : $"the key for v{keyVersion} does not verify this anchor's signature";
    }

    /// <summary>
    /// The complete PEM blocks in the text, in order: every -----BEGIN ...----- through the
    /// next -----END ...----- line.
    /// </summary>
    public static IReadOnlyList<string> PemBlocks(string text)
    {
        const string beginMarker = "-----BEGIN ";
        const string endMarker = "-----END ";
        const string trailer = "-----";

        var blocks = new List<string>();
        var from = 0;

        while (true)
        {
            var begin = text.IndexOf(beginMarker, from, StringComparison.Ordinal);

            if (begin < 0)
            {
                break;
            }

            // Searching from the BEGIN means a block never pairs with an END that precedes it.
            var end = text.IndexOf(endMarker, begin, StringComparison.Ordinal);

            if (end < 0)
            {
                // An incomplete block stops the scan; blocks found before it are still returned.
                break;
            }

            // Searching past "-----END " finds the dashes that close the END line, as in "-----END
            // PUBLIC KEY-----".
            var closing = text.IndexOf(trailer, end + endMarker.Length, StringComparison.Ordinal);

            if (closing < 0)
            {
                break;
            }

            var blockEnd = closing + trailer.Length;
            blocks.Add(text[begin..blockEnd]);
            from = blockEnd;
        }

        return blocks;
    }

    // The anchor's signature is a UTF-8 string in text: "vault" + ':' + "v" + Vault key
    // version + ':' + the DER signature's standard-base64 string, and the line as a whole is
    // hex-encoded. A value not in that form was made by something other than Branevo's key
    // vault; this archive carries only the format Branevo produces.
    private static bool TryParseVaultSignature(string signatureHex, out int keyVersion, out byte[] derSignature)
    {
        keyVersion = 0;
        derSignature = [];

        byte[] raw;

        try
        {
            raw = Convert.FromHexString(signatureHex);
        }
        catch (FormatException)
        {
            return false;
        }

        var text = Encoding.UTF8.GetString(raw);
        // The limit of 3 keeps any further colon in the third part: "vault:v3:" followed by base64
        // splits into "vault", "v3" and the base64, and keyVersion becomes 3.
        var parts = text.Split(':', 3);

        if (parts.Length != 3 || parts[0] is not "vault" || parts[1].Length < 2 || parts[1][0] is not 'v' ||
            !int.TryParse(parts[1][1..], out keyVersion))
        {
            return false;
        }

        try
        {
            derSignature = Convert.FromBase64String(parts[2]);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
