namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Estado de cuenta de un proveedor al corte, con los movimientos del EDC de cuentas por pagar
/// (tipo, folio y folio fiscal de cada uno). Los saldos en pesos salen de los totales.
/// </summary>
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
    /// <summary>Saldo anterior más cargos menos abonos.</summary>
    public decimal SaldoActual => SaldoAnterior + TotalCargos - TotalAbonos;
    public decimal SaldoVencido { get; set; }
    public List<MovimientoProveedor> Movimientos { get; set; } = [];

    // Saldos por moneda.
    public IReadOnlyDictionary<string, decimal> SaldosEnMoneda { get; set; } = new Dictionary<string, decimal>();
}
