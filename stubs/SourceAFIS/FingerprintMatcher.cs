// SourceAFIS: stand-in for the SourceAFIS fingerprint matcher, which no registry here serves. Only the members the project calls.
namespace SourceAFIS;

/// <summary>Comparador contra una plantilla sonda: sin motor, nunca encuentra coincidencia.</summary>
public class FingerprintMatcher
{
    public FingerprintMatcher(FingerprintTemplate probe) { }

    /// <summary>Similitud con el candidato: siempre 0 (no coincide).</summary>
    public double Match(FingerprintTemplate candidate) => 0;
}
