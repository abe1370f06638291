/*
 * Holds supplier balance figures: a breakdown that derives a balance from its parts, a
 * verification result that compares a stored balance against that breakdown, a payment result and
 * a receipt line tied to a movement.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;

namespace IxriZo.Proveedores;

public sealed class DesgloseSaldoProv
{
    public decimal SaldoInicial { get; set; }
    public decimal ComprasCredito { get; set; }
    public decimal OtrosCargos { get; set; }
    public decimal Pagos { get; set; }
    public decimal OtrosAbonos { get; set; }
    public decimal Bonificaciones { get; set; }
    public decimal Descuentos { get; set; }
    /// <summary>
    /// Charges add and every kind of credit subtracts. For example, opening 100 plus purchases 50,
    /// minus payments 30, bonuses 5 and discounts 5, gives 110.
    /// </summary>
    public decimal SaldoCalculado => SaldoInicial + ComprasCredito + OtrosCargos
                                   - Pagos - OtrosAbonos - Bonificaciones - Descuentos;
}

public sealed class ResultadoPagoProv
{
    public int IdPagoProveedor { get; set; }
    public string Folio { get; set; } = string.Empty;
    public decimal SaldoNuevo { get; set; }
    public string AvisoCaja { get; set; } = string.Empty;
}

public sealed class ResultadoVerificacionProv
{
    public decimal SaldoAlmacenado { get; set; }
    public decimal SaldoCalculado => Desglose.SaldoCalculado;
    public decimal Diferencia => Math.Abs(SaldoAlmacenado - SaldoCalculado);
    /// <summary>
    /// The difference is absolute, so either sign counts. A gap of 0.005 is not flagged, while 0.01
    /// or more is.
    /// </summary>
    public bool HayDiscrepancia => Diferencia >= 0.01m;
    public DesgloseSaldoProv Desglose { get; set; } = new();
}

internal sealed class ReciboRenglonProveedor
{
    internal long IdMovimiento { get; set; }
    internal decimal QuitadoAlSaldoDeLaCompra { get; set; }
    internal decimal SaldoDeLaCompraAntes { get; set; }
}
