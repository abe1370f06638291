using System;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Resultado de procesar un documento (o un grupo de ellos) dentro de un lote; la fecha puede faltar. </summary>
public sealed record RenglonLote(
    string TipoDocumento,
    int? IdDocumento,
    string Folio,
    DateTime? Fecha,
    decimal Importe,
    ResultadoRenglon Resultado,
    string Motivo,
    int? IdPoliza     = null,
    int Documentos    = 1,
    int? IdTienda     = null);
