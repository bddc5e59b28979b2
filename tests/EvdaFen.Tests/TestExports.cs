using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using EvdaFen.Integrity;
using EvdaFen.Integrity.Export;
using EvdaFen.Verifier;

// Some tests set the system's language variables, which every verification reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdaFen.Tests;

/// <summary>
/// Exports made in a test: a chain of events, anchors signed with a P-256 key the test made, in the
/// form the key vault signs (vault:v1: and the DER signature in base64), written with the library's
/// writer into a folder of its own.
/// </summary>
internal sealed class TestExports : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("evdafen-test-").FullName;
    public readonly string ChainKey = AuditChainIntegrity.ChainKey(Guid.NewGuid());
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public string SeenPath => Path.Combine(Dir, "seen.json");

    public void Dispose()
    {
        Key.Dispose();
        Directory.Delete(Dir, recursive: true);
    }

    /// <summary>Events from ingestSeq <paramref name="from"/> on, chained from <paramref name="prevHash"/>.</summary>
    public List<AuditIntegrityExportEvent> Events(int count, long from = 1, byte[]? prevHash = null, string text = "event")
    {
        var events = new List<AuditIntegrityExportEvent>();
        var prev = prevHash ?? AuditChainIntegrity.GenesisPrevHash;
        for (var seq = from; seq < from + count; seq++)
        {
            var raw = $"{{\"action\":\"{text} {seq}\",\"seq\":{seq}}}";
            var hash = AuditChainIntegrity.ComputeEventHash(prev, raw);
            events.Add(new AuditIntegrityExportEvent(ChainKey, seq, Guid.NewGuid(), prev, hash, raw));
            prev = hash;
        }

        return events;
    }

    /// <summary>An anchor over <paramref name="head"/>, counting <paramref name="eventCount"/> events from genesis.</summary>
    public StoredAuditAnchor Anchor(AuditIntegrityExportEvent head, long eventCount, long anchorId = 1, ECDsa? key = null)
    {
        var payload = new AuditAnchorPayload(head.ChainKey, head.EventHash, head.IngestSeq, eventCount,
            AuditAnchorPayload.MicrosecondUtcNow());
        var der = (key ?? Key).SignData(payload.CanonicalBytes(), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return new StoredAuditAnchor(anchorId, payload, "key-v1", Encoding.UTF8.GetBytes("vault:v1:" + Convert.ToBase64String(der)));
    }

    /// <summary>Writes a file in the folder and returns its path.</summary>
    public string File(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public string KeyPem(ECDsa? key = null) => File("key.pem", (key ?? Key).ExportSubjectPublicKeyInfoPem());

    public string Export(string name, IEnumerable<AuditIntegrityExportEvent> events, StoredAuditAnchor? anchor,
        StoredAuditAnchor? startAnchor = null, string? readerLanguage = null)
    {
        var path = Path.Combine(Dir, name);
        using var stream = System.IO.File.Create(path);
        AuditIntegrityExportWriter.WriteAsync(stream, ChainKey, events.ToAsyncEnumerable(), anchor, 0,
            DateTimeOffset.UtcNow, startAnchor, readerLanguage: readerLanguage).GetAwaiter().GetResult();
        return path;
    }

    /// <summary>A signed export of <paramref name="count"/> events, anchored at its last.</summary>
    public string Anchored(string name, int count = 3)
    {
        var events = Events(count);
        return Export(name, events, Anchor(events[^1], count));
    }

    /// <summary>Rewrites one entry of an export in place; a change to null removes it.</summary>
    public static void Edit(string zipPath, string entryName, Func<string, string?> change)
    {
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update);
        var entry = archive.GetEntry(entryName)!;
        string text;
        using (var reader = new StreamReader(entry.Open()))
            text = reader.ReadToEnd();
        entry.Delete();
        if (change(text) is { } changed)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
            writer.Write(changed);
        }
    }

    /// <summary>Runs evdafen-verify as the command line does, with the memory in this folder.</summary>
    public (int Code, string Output) Verify(params string[] args) => Run([.. args, "--seen", SeenPath]);

    public static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = VerifyCommand.Run(args, output, error);
        return (code, output.ToString() + error);
    }
}
