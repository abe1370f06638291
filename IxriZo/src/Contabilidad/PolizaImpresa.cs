using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>Una póliza lista para imprimirse: su encabezado, sus partidas y los CFDI que la anclan.</summary>
public sealed record PolizaImpresa(
    EncabezadoPolizaImpresa Encabezado,
    IReadOnlyList<PartidaPolizaImpresa> Partidas,
    IReadOnlyList<ComprobantePolizaImpresa> Comprobantes);
