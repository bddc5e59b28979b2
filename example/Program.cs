// The library's example: writes a signed integrity export, as the platform does before an auditor
// gets one. The key vault that signs anchors in production is not here: this example's own P-256
// key does its part, and its public half is written beside the export for evdafen-verify.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EvdaFen.Integrity;
using EvdaFen.Integrity.Export;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> [count]");
    return 2;
}

var folder = args[0];
var count = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 3;
Directory.CreateDirectory(folder);

// One chain per company: each event's hash continues from the one before it.
var chainKey = AuditChainIntegrity.ChainKey(Guid.NewGuid());
var events = new List<AuditIntegrityExportEvent>();
var prevHash = AuditChainIntegrity.GenesisPrevHash;
for (var seq = 1; seq <= count; seq++)
{
    var rawEvent = $"{{\"action\":\"document.viewed\",\"seq\":{seq}}}";
    var eventHash = AuditChainIntegrity.ComputeEventHash(prevHash, rawEvent);
    events.Add(new AuditIntegrityExportEvent(chainKey, seq, Guid.NewGuid(), prevHash, eventHash, rawEvent));
    prevHash = eventHash;
}

// The anchor over the head, signed as the key vault signs: "vault:v1:" and the DER signature in base64.
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var payload = new AuditAnchorPayload(chainKey, prevHash, count, count, AuditAnchorPayload.MicrosecondUtcNow());
var signature = key.SignData(payload.CanonicalBytes(), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
var anchor = new StoredAuditAnchor(1, payload, "example-key-v1",
    Encoding.UTF8.GetBytes("vault:v1:" + Convert.ToBase64String(signature)));

var exportPath = Path.Combine(folder, "export.zip");
await using (var zip = File.Create(exportPath))
{
    await AuditIntegrityExportWriter.WriteAsync(zip, chainKey, events.ToAsyncEnumerable(), anchor, 0, DateTimeOffset.UtcNow);
}

var keyPath = Path.Combine(folder, "key.pem");
File.WriteAllText(keyPath, key.ExportSubjectPublicKeyInfoPem());
Console.WriteLine($"wrote {exportPath}: {count} events of chain {chainKey}, anchored at ingestSeq {count}");
Console.WriteLine($"wrote {keyPath}: the public key that checks the anchor's signature");
return 0;
