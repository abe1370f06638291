namespace IxriZo.Core.Contabilidad;

/// <summary>Una póliza del periodo, con sus partidas y (si aplica) sus CFDIs.</summary>
public sealed record PolizaAnexo(
    int IdPoliza,
    DateTime Fecha,
    string Concepto,
    TipoPoliza? Tipo,
    int? Numero,
    bool EnAjuste,
    IReadOnlyList<PartidaAnexo> Partidas,
    IReadOnlyList<ComprobanteNacional>? Comprobantes = null);
