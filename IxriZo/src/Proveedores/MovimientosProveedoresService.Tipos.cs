/*
 * Plain data carriers for a supplier account statement. EstadoCuentaProveedor holds the supplier
 * header, the period totals and the list of MovimientoProveedor rows, and each row carries its own
 * running balance and an optional foreign-currency amount. The two balance properties are not
 * stored: they are recomputed from the totals every time they are read.
 */
namespace IxriZo.Proveedores;

public sealed class MovimientoProveedor
{
    public long IdMovimiento { get; set; }
    public int IdProveedor { get; set; }
    public string NombreProveedor { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string TipoMovimiento { get; set; } = "";
    public string Concepto { get; set; } = "";
    public decimal Cargo { get; set; }
    public decimal Abono { get; set; }
    public decimal SaldoAcumulado { get; set; }
    public string FormaPago { get; set; } = "";
    public string Referencia { get; set; } = "";
    public string Observaciones { get; set; } = "";
    public string Usuario { get; set; } = "";
    public bool EsVencido { get; set; }
    /// <summary>
    /// Defaults to "MXN" and is only used as the currency label next to ImporteMoneda.
    /// </summary>
    public string Moneda { get; set; } = "MXN";
    public string Uuid { get; set; } = "";
    /// <summary>
    /// Null means the row has no foreign-currency amount, and ImporteMonedaTexto then renders as an
    /// empty string.
    /// </summary>
    public decimal? ImporteMoneda { get; set; }

    // El importe en su moneda, listo para mostrarse.
    public string ImporteMonedaTexto => ImporteMoneda is not { } importe
        ? ""
        : $"{importe:N2} {Moneda}";
}

public sealed class EstadoCuentaProveedor
{
    public int IdProveedor { get; set; }
    public string NombreProveedor { get; set; } = "";
    public string RFC { get; set; } = "";
    public string Email { get; set; } = "";
    public string Telefono { get; set; } = "";
    public DateTime FechaCorte { get; set; }
    public decimal SaldoAnterior { get; set; }
    public decimal TotalCargos { get; set; }
    public decimal TotalAbonos { get; set; }
    /// <summary>
    /// Example: SaldoAnterior 1,000 plus TotalCargos 500 minus TotalAbonos 300 gives 1,200.
    /// </summary>
    public decimal SaldoActual => SaldoAnterior + TotalCargos - TotalAbonos;
    public decimal SaldoVencido { get; set; }
    /// <summary>
    /// Continuing that example, a SaldoVencido of 200 leaves 1,000 current. The value follows
    /// SaldoActual, so it changes whenever the totals change.
    /// </summary>
    public decimal SaldoVigente => SaldoActual - SaldoVencido;
    public List<MovimientoProveedor> Movimientos { get; set; } = [];

    // Saldos por moneda.
    public IReadOnlyDictionary<string, decimal> SaldosEnMoneda { get; set; } = new Dictionary<string, decimal>();
}
