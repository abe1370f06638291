// SourceAFIS: stand-in for the SourceAFIS fingerprint matcher, which no registry here serves. Only the members the project calls.
namespace SourceAFIS;

/// <summary>Plantilla de huella leída de sus bytes guardados.</summary>
public class FingerprintTemplate
{
    public FingerprintTemplate(byte[] serialized) { }
}
