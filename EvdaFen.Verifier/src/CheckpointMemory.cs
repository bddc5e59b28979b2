using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvdaFen.Integrity.Export;

namespace EvdaFen.Verifier;

/// <summary>
/// The memory of checkpoints verified before: a JSON file that check 5 (Continuity) holds every
/// later export of the same chain against.
/// </summary>
public static class CheckpointMemory
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The file beside this program, used when --seen names no other.</summary>
    public static string DefaultPath() => Path.Combine(AppContext.BaseDirectory, "evdafen-seen.json");

    /// <summary>The checkpoints stored in the file; none while it does not exist yet.</summary>
    public static List<RememberedCheckpoint> Load(string path)
        => File.Exists(path)
            ? JsonSerializer.Deserialize<List<RememberedCheckpoint>>(File.ReadAllText(path), Options) ?? []
            : [];

    /// <summary>
    /// Adds a verified report's anchor to the checkpoints loaded from the file and writes them back,
    /// unless a checkpoint of the same chain and head is already there. True only when one was
    /// added; a file that cannot be written adds nothing and leaves the verdict as it is.
    /// </summary>
    public static bool Remember(string path, List<RememberedCheckpoint> checkpoints, AuditIntegrityVerificationReport report)
    {
        if (report.Verdict != IntegrityVerdict.Verified || report.Anchor is not { } anchor)
        {
            return false;
        }

        var payload = anchor.Payload;
        if (checkpoints.Any(c => c.ChainKey == payload.ChainKey && c.HeadIngestSeq == payload.HeadIngestSeq))
        {
            return false;
        }

        checkpoints.Add(new RememberedCheckpoint(payload.ChainKey, anchor.AnchorId, payload.HeadIngestSeq,
            Convert.ToHexString(payload.HeadEventHash), payload.EventCount, anchor.AnchoredAtText ?? ""));
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(checkpoints, Options));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}
