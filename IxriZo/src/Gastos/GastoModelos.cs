namespace IxriZo.Gastos;

using IxriZo.Compras.CfdiXml;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Gastos;

/// <summary>Una fila del catálogo CategoriaGasto.</summary>
public sealed class CategoriaGasto {
    /// <summary>
    /// Catalog key; GastoCaptura.IdCategoriaGasto refers to a row by this value.
    /// </summary>
    public int Id { get; init; }
    public string Nombre { get; init; } = string.Empty;
    public bool EsFijo { get; init; }
    /// <summary>
    /// Defaults to true, so a row that does not set it counts toward profit.
    /// </summary>
    public bool AfectaUtilidad { get; init; } = true;

    /// <summary>Tipo de operación DIOT de la categoría (puede ser nulo).</summary>
    public string? TipoOperacionDiot { get; init; }

    /// <summary>Código DIOT de la naturaleza del IVA de la categoría (puede ser nulo).</summary>
    public string? NaturalezaIvaDiot { get; init; }

    /// <summary>La categoría tiene un uso exclusivo por el que el IVA no es acreditable.</summary>
    public bool IvaNoAcreditablePorUso => DiotCalculo.UsoExclusivoDe(NaturalezaIvaDiot) != null;
}

/// <summary>
/// Captura de un PAGO DE GASTO: categoría, proveedor, forma de pago, importes, retenciones y la factura
/// (XML CFDI) con su descomposición de importes.
/// </summary>
public sealed class GastoCaptura {
    public int IdCategoriaGasto { get; init; }
    public int? IdProveedor { get; init; }
    public int? IdArticulo { get; init; }
    public string Concepto { get; init; } = string.Empty;
    public string Referencia { get; init; } = string.Empty;
    /// <summary>
    /// Total and Iva are captured independently; nothing in this type checks that Iva fits within
    /// Total.
    /// </summary>
    public decimal Total { get; init; }
    public decimal Iva { get; init; }

    public int? IdFormaPago { get; init; }
    /// <summary>
    /// Non-nullable, so a capture that never sets Pago carries the enum's default member rather
    /// than "no method".
    /// </summary>
    public FormaPagoGasto Pago { get; init; }
    public bool Deducible { get; init; }
    public decimal IvaRetenido { get; init; }
    public decimal IsrRetenido { get; init; }
    public decimal LocalRetenido { get; init; }
    public string? Uuid { get; init; }
    public CfdiRecibido? Factura { get; init; }

    /// <summary>Descomposición por concepto del total del XML. Null = sin detalle.</summary>
    public ImportesGasto? ImportesXml { get; init; }
}

/// <summary>Resultado de registrar un gasto: el gasto, el movimiento de caja (si lo hubo) y el asiento CxP (si lo hubo).</summary>
public sealed class GastoResultado {
    public int IdGasto { get; init; }
    public string Folio { get; init; } = string.Empty;
    public string Categoria { get; init; } = string.Empty;
    public decimal Total { get; init; }
    /// <summary>
    /// Kept apart from Total so the result can report both the total and the amount paid.
    /// </summary>
    public decimal Pagado { get; init; }
    public decimal IvaRetenido { get; init; }
    public decimal IsrRetenido { get; init; }
    public decimal LocalRetenido { get; init; }
    /// <summary>
    /// When false, IdMovimientoCaja and FolioMovimiento are expected to stay null.
    /// </summary>
    public bool AsentoCaja { get; init; }
    public int? IdMovimientoCaja { get; init; }
    public int? FolioMovimiento { get; init; }
    public bool AsentoCxp { get; init; }
    public string? Uuid { get; init; }
}
