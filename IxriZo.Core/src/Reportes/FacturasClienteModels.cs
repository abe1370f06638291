/*
 * Describes the inputs and outputs of a per-client invoice report: options chosen before fetching,
 * per-invoice balances, flat report rows, and a result that bundles those rows with decimal totals
 * and integer counters. The types carry no logic of their own, and every property is set only at
 * construction, so an instance stays fixed once built.
 */
namespace IxriZo.Core.Reportes;

/// <summary>
/// Resultado de la conciliación por factura.
/// </summary>
public readonly record struct SaldoFacturaCliente(
    decimal Total,
    decimal Cancelado,
    decimal Pagado,
    decimal NotasCredito,
    decimal Saldo,
    decimal AFavor,
    bool CanceladaAlCorte);

/// <summary>
/// One flat report row. IdPadre is nullable, so a row can stand with no parent, and Nivel records
/// the row's kind.
/// </summary>
public sealed class NodoFacturas
{
    public long Id { get; init; }
    public long? IdPadre { get; init; }
    public NivelFacturas Nivel { get; init; }
    public DateTime? Fecha { get; init; }
    public int? Parcialidad { get; init; }
    public int Documentos { get; init; }
    public decimal Total { get; init; }
    public decimal Cancelado { get; init; }
    public decimal Pagado { get; init; }
    public decimal NotasCredito { get; init; }
    public decimal Saldo { get; init; }
    public decimal AFavor { get; init; }
    /// <summary>
    /// The text fields start as empty strings rather than null when an initializer leaves them out.
    /// </summary>
    public string Concepto { get; init; } = "";
    public string Tipo { get; init; } = "";
    public string Metodo { get; init; } = "";
    public string Forma { get; init; } = "";
    public string Estado { get; init; } = "";
    public string Tienda { get; init; } = "";
    public string Tickets { get; init; } = "";
    public int IdCliente { get; init; }
    public string TipoCliente { get; init; } = "";
    public string Rfc { get; init; } = "";
    public int IdFactura { get; init; }
    public int IdComplemento { get; init; }
    public string Uuid { get; init; } = "";
    public string Referencia { get; init; } = "";
    public decimal Cantidad { get; init; }
    public decimal Precio { get; init; }
    public decimal Descuento { get; init; }
    public decimal Importe { get; init; }
}

/// <summary>
/// Lo que el operador decide antes de traer: por estado fiscal, por pago y el corte.
/// </summary>
public sealed class OpcionesFacturasCliente
{
    public FiltroEstadoFiscal Estado { get; init; }
    public FiltroPagoFactura Pago { get; init; }
    /// <summary>
    /// Null when no cut date is given.
    /// </summary>
    public DateTime? Corte { get; init; }
}

public sealed class ResultadoFacturasCliente
{
    /// <summary>
    /// Defaults to an empty list, so a result built without rows can still be enumerated with no
    /// null check.
    /// </summary>
    public IReadOnlyList<NodoFacturas> Nodos { get; init; } = [];

    public int Clientes { get; init; }
    public int Facturas { get; init; }
    public decimal Total { get; init; }
    public decimal Cancelado { get; init; }
    public decimal Pagado { get; init; }
    public decimal NotasCredito { get; init; }
    public decimal Saldo { get; init; }
    public decimal AFavor { get; init; }
    public int FueraPorEstado { get; init; }
    public int FueraPorPago { get; init; }
    public int AbonosDespuesDelCorte { get; init; }
    public int AbonosNoVigentes { get; init; }
    public int ComplementosSobrePue { get; init; }
    public int AbonosHuerfanos { get; init; }
    public int Articulos { get; init; }
}
