/*
 * Defines one member that returns an implementer's canonical byte array.
 */
namespace EvdaFen.Integrity;

public interface ICanonicalSignable
{
    byte[] CanonicalBytes();
}
