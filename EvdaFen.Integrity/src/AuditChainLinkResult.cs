/*
 * Declares three named results for a chain link: intact, broken link, hash mismatch.
 */
namespace EvdaFen.Integrity;

public enum AuditChainLinkResult
{
    Intact,
    BrokenLink,
    HashMismatch
}
