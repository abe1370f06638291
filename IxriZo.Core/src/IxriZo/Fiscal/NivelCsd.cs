namespace IxriZo.Fiscal;

/// <summary>
/// Severidad del estado del CSD, según los criterios del SAT: válido → vigente y > 30 días;
/// por caducar → válido pero con ≤ 30 días; caducado/inválido → bloquear el timbrado.
/// </summary>
public enum NivelCsd { Ok, Advertencia, Error }
