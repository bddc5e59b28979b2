/*
 * Tests the strict JSON field readers, the anchor payload's canonical bytes, reading an anchor
 * publication, and checking its signature against published PEM keys. Anchor and signature cases
 * start from a valid anchor signed with the TestExports key. AuditAnchorPublication.ToJson turns
 * it into published JSON, which is edited through JsonNode and then read or verified again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvdaFen.Integrity;

namespace EvdaFen.Tests;

public sealed class JsonAndAnchorTests : IDisposable
{
    private readonly TestExports _t = new();

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// A reader returns a value only for the exact JSON kind and form. A whole number written 5.0
    /// or 5e2 is refused, as is 2^63, one past long.MaxValue. A GUID must be plain and hyphenated.
    /// A hash needs 64 hex digits in either case. Base64 must be padded standard base64 with no
    /// spaces or URL-safe characters.
    /// </summary>
    [Theory]
    [InlineData("integer", "-12", true)]
    [InlineData("integer", "5.0", false)]
    [InlineData("integer", "5e2", false)]
    [InlineData("integer", "9223372036854775808", false)]
    [InlineData("integer", "\"5\"", false)]
    [InlineData("guid", "\"0f8fad5b-d9cb-469f-a165-70867728950e\"", true)]
    [InlineData("guid", "\"{0f8fad5b-d9cb-469f-a165-70867728950e}\"", false)]
    [InlineData("guid", "\"0f8fad5bd9cb469fa16570867728950e\"", false)]
    [InlineData("hash", "\"00000000000000000000000000000000000000000000000000000000000000aB\"", true)]
    [InlineData("hash", "\"0000000000000000000000000000000000000000000000000000000000000ab\"", false)]
    [InlineData("base64", "\"QUJDRA==\"", true)]
    [InlineData("base64", "\"QUJD RA=\"", false)]
    [InlineData("base64", "\"QUJD-A__\"", false)]
    [InlineData("base64", "\"QUJDRA\"", false)]
    [InlineData("string", "12", false)]
    [InlineData("string", "null", false)]
    public void StrictJsonReadsOnlyWhatTheFilePlainlyStates(string reader, string value, bool read)
    {
        // Wrapping the value under "v" gives every reader the same shape.
        using var document = JsonDocument.Parse($"{{\"v\":{value}}}");
        var root = document.RootElement;
        object? result = reader switch
        {
            "integer" => StrictJson.IntegerField(root, "v"),
            "guid" => StrictJson.GuidField(root, "v"),
            "hash" => StrictJson.HashField(root, "v"),
            "base64" => StrictJson.Base64Field(root, "v"),
            _ => StrictJson.StringField(root, "v"),
        };

        Assert.Equal(read, result is not null);
    }

    [Fact]
    public void ThePayloadRoundTripsThroughItsCanonicalBytes()
    {
        // MicrosecondUtcNow yields whole microseconds (ticks divisible by 10, a tick being 100
        // ns), and the assertion below expects that time back unchanged after the round trip.
        var anchoredAt = AuditAnchorPayload.MicrosecondUtcNow();
        var payload = new AuditAnchorPayload("chain", RandomNumberGenerator.GetBytes(32), 7, 9, anchoredAt);

        // The "!" is needed because FromCanonicalBytes returns null for input it refuses.
        var back = AuditAnchorPayload.FromCanonicalBytes(payload.CanonicalBytes())!;

        Assert.Equal(0, anchoredAt.Ticks % 10);
        Assert.Equal((payload.ChainKey, payload.HeadIngestSeq, payload.EventCount, anchoredAt),
            (back.ChainKey, back.HeadIngestSeq, back.EventCount, back.AnchoredAt));
        // The hash is compared on its own because a byte array inside a tuple compares by
        // reference.
        Assert.Equal(payload.HeadEventHash, back.HeadEventHash);
    }

    /// <summary>
    /// Each row swaps one piece of the canonical text, whose fields are separated by U+001F. The
    /// rows drop the event count, add a trailing field, lowercase the hash, sign the ingestSeq with
    /// - or +, or replace the Z offset with +02:00. Each change must make FromCanonicalBytes return
    /// null.
    /// </summary>
    [Theory]
    [InlineData("\u001F9\u001F", "\u001F")]
    [InlineData("Z\u001F", "Z\u001Fextra\u001F")]
    [InlineData("\u001FABCD", "\u001Fabcd")]
    [InlineData("\u001F7\u001F", "\u001F-7\u001F")]
    [InlineData("\u001F7\u001F", "\u001F+7\u001F")]
    [InlineData("Z\u001F", "+02:00\u001F")]
    public void FromCanonicalBytesRefusesAnythingNotCanonical(string from, string to)
    {
        // The hash starts with ABCD so that one row can find its uppercase hex and lowercase it.
        var hash = Convert.FromHexString("ABCD" + new string('0', 60));
        // A fixed UTC time makes the text end the time with Z before a separator, which two rows
        // edit.
        var payload = new AuditAnchorPayload("chain", hash, 7, 9, new DateTimeOffset(2026, 5, 12, 14, 3, 0, TimeSpan.Zero));
        var text = Encoding.UTF8.GetString(payload.CanonicalBytes());

        Assert.Null(AuditAnchorPayload.FromCanonicalBytes(Encoding.UTF8.GetBytes(text.Replace(from, to))));
    }

    [Fact]
    public void ASignedPayloadWinsOverTheFilesOwnFields()
    {
        var events = _t.Events(2);
        // Only the file's own fields are changed; signedPayload stays as it was.
        var json = JsonNode.Parse(AuditAnchorPublication.ToJson(_t.Anchor(events[^1], 2, anchorId: 5)))!;
        json["chainKey"] = "another";
        json["headIngestSeq"] = 99;

        var anchor = AuditAnchorPublication.Read(json.ToJsonString());

        // Read takes chain key and head from the signed bytes, so the edits to chainKey and
        // headIngestSeq are ignored. The anchor id still comes from the file.
        Assert.True(anchor.ValuesFromSignedBytes);
        Assert.Equal((5L, _t.ChainKey, 2L), (anchor.AnchorId, anchor.Payload.ChainKey, anchor.Payload.HeadIngestSeq));
    }

    [Theory]
    [InlineData("", "", "anchoredAt ok")]
    [InlineData("chainKey", "eventCount", "the anchor has a missing or invalid chainKey")]
    [InlineData("headEventHash", "", "the anchor has a missing or invalid headEventHash")]
    [InlineData("anchoredAt", "", "the anchor has a missing or invalid anchoredAt")]
    public void WithoutASignedPayloadEveryFieldIsRequiredAndTheFirstMissingIsNamed(string remove, string alsoRemove, string expected)
    {
        // anchoredAt is set to a second-precision text so that AnchoredAtText can be compared
        // exactly.
        var json = JsonNode.Parse(AuditAnchorPublication.ToJson(_t.Anchor(_t.Events(1)[0], 1)))!.AsObject();
        json["anchoredAt"] = "2026-05-12T14:03:00Z";
        // signedPayload is always removed, so the file's own fields are all that Read has. An
        // empty name removes nothing, which is why the first row still reads. The chainKey row
        // also drops eventCount, and only chainKey is named.
        foreach (var name in new[] { "signedPayload", remove, alsoRemove })
            json.Remove(name);

        if (remove == "")
        {
            var anchor = AuditAnchorPublication.Read(json.ToJsonString());
            Assert.False(anchor.ValuesFromSignedBytes);
            Assert.Equal("2026-05-12T14:03:00Z", anchor.AnchoredAtText);
            Assert.Equal(new DateTimeOffset(2026, 5, 12, 14, 3, 0, TimeSpan.Zero), anchor.Payload.AnchoredAt);
        }
        else
        {
            // The FormatException message names the first missing field.
            Assert.Equal(expected, Assert.Throws<FormatException>(() => AuditAnchorPublication.Read(json.ToJsonString())).Message);
        }
    }

    /// <summary>
    /// A quoted "7" and 7.5 are both refused as anchorId, which must be a JSON integer.
    /// </summary>
    [Theory]
    [InlineData("{", "the anchor is not valid JSON")]
    [InlineData("[1]", "the anchor is not a JSON object")]
    [InlineData("{\"anchorId\":\"7\"}", "the anchor has a missing or invalid anchorId")]
    [InlineData("{\"anchorId\":7.5}", "the anchor has a missing or invalid anchorId")]
    public void ReadRefusesWhatIsNotAnAnchor(string json, string expected)
        => Assert.Equal(expected, Assert.Throws<FormatException>(() => AuditAnchorPublication.Read(json)).Message);

    /// <summary>
    /// Verify returns null when a published key checks the signature; otherwise it returns the
    /// reason. The stored signature is hex of the UTF-8 text "vault:vN:" followed by base64.
    /// </summary>
    [Theory]
    [InlineData("version not published", "key version v1 is not among the published keys")]
    [InlineData("not vault form", "the anchor is not signed in the published form (vault:vN:...), so no published key can check it")]
    [InlineData("P1363 signature", "the key for v1 does not verify this anchor's signature")]
    [InlineData("no signedPayload", "the anchor carries no signedPayload, so there is nothing to check the signature over")]
    public void TheSignatureIsCheckedOnlyInThePublishedForm(string damage, string expected)
    {
        var anchor = _t.Anchor(_t.Events(1)[0], 1);
        var json = JsonNode.Parse(AuditAnchorPublication.ToJson(anchor))!.AsObject();
        var pem = _t.Key.ExportSubjectPublicKeyInfoPem();
        switch (damage)
        {
            case "not vault form":
                // The same DER signature without the "vault:" prefix.
                json["signature"] = Convert.ToHexString(Encoding.UTF8.GetBytes("v1:" + Convert.ToBase64String(anchor.Signature)));
                break;
            case "P1363 signature":
                // A correct signature by the right key, but in fixed-field P1363 form rather than
                // DER. It is reported as not verifying.
                var raw = _t.Key.SignData(anchor.Payload.CanonicalBytes(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                json["signature"] = Convert.ToHexString(Encoding.UTF8.GetBytes("vault:v1:" + Convert.ToBase64String(raw)));
                break;
            case "no signedPayload":
                json.Remove("signedPayload");
                break;
        }

        // The lookup gets the key version and returns its PEM texts; an empty list means the
        // version has no published key.
        Assert.Equal(expected, AuditAnchorSignature.Verify(json.ToJsonString(),
            version => damage == "version not published" ? [] : [pem]));
    }

    [Fact]
    public void AnyCompletePemBlockOfTheVersionMayVerify()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The text holds a stranger's key, the right key, and a block cut off before its end line.
        var text = other.ExportSubjectPublicKeyInfoPem() + "\n" + _t.Key.ExportSubjectPublicKeyInfoPem()
            + "\n-----BEGIN PUBLIC KEY-----\nMFkw\n-----END PUBLIC";
        var anchorJson = AuditAnchorPublication.ToJson(_t.Anchor(_t.Events(1)[0], 1));

        var blocks = AuditAnchorSignature.PemBlocks(text);

        // The cut-off block is dropped; only the two complete blocks count.
        Assert.Equal(2, blocks.Count);
        Assert.EndsWith("-----END PUBLIC KEY-----", blocks[1]);
        // Null means one of the version's blocks verified, even though the first block belongs to
        // another key.
        Assert.Null(AuditAnchorSignature.Verify(anchorJson, _ => blocks));
    }
}
