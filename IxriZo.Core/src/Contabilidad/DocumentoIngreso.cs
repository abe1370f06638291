using System;
using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Documento de ingreso con sus importes, impuestos y cobros.
/// </summary>
public sealed record DocumentoIngreso(
    int IdDocumento,
    string Folio,
    DateTime Fecha,
    bool Cancelada,
    bool Facturada,
    decimal BaseGravable,
    decimal Descuento,
    IReadOnlyList<ImpuestoTrasladado> Iva,
    IReadOnlyList<ImpuestoTrasladado> Ieps,
    IReadOnlyList<Cobro> Cobros,
    int? IdTienda = null,
    int? IdCaja = null,
    IReadOnlyList<ImpuestoTrasladado>? IvaYaCausado = null,
    decimal DeTerceros = 0m,
    IReadOnlyList<Cobro>? Propinas = null,
    IReadOnlyList<BaseClaseIva>? Clases = null);
