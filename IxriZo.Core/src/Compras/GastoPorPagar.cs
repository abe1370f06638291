using System;
using System.Collections.Generic;

namespace IxriZo.Core.Compras;

/// <summary>
/// Los gastos a crédito de un proveedor: lo que se les ha pagado, lo que deben y si un pago
/// puede aplicárseles.
/// </summary>
public static class GastoPorPagar
{
    /// <summary>El tipo de documento con que se aplican los pagos a un gasto.</summary>
    public const string TipoDocumento = "GASTO";

    /// <summary>
    /// Half a cent absorbs decimal rounding: with 100.00 owed, a 100.004 payment is accepted.
    /// </summary>
    const decimal Tolerancia = 0.005m;

    /// <summary>Lo pagado al gasto <c>{alias}</c>, sumado de sus aplicaciones de pago.</summary>
    public static string PagadoSql(string alias, bool pagoTieneCancelado) =>
        "ISNULL((SELECT SUM(gpa.ImporteAplicado) FROM dbo.PagosProveedoresAplicaciones gpa " +
        "INNER JOIN dbo.PagosProveedores gpp ON gpp.IdPagoProveedor = gpa.IdPagoProveedor " +
        $"WHERE gpa.TipoDocumento = N'{TipoDocumento}' AND gpa.IdDocumento = {alias}.IdGasto" +
        (pagoTieneCancelado ? " AND ISNULL(gpp.Cancelado, 0) = 0" : "") +
        "), 0)";

    /// <summary>Lo que aún se debe del gasto: total, menos retenciones, menos lo pagado.</summary>
    public static string SaldoSql(string alias, bool pagoTieneCancelado, string retencionesSql = "") =>
        $"(ISNULL({alias}.Total, 0){(string.IsNullOrEmpty(retencionesSql) ? "" : " - " + retencionesSql)} - {PagadoSql(alias, pagoTieneCancelado)})";

    /// <summary>La suma de las retenciones que tiene la tabla, o vacío si no tiene ninguna.</summary>
    public static string RetencionesSql(string alias, bool hayIva, bool hayIsr, bool hayLocal)
    {
        var partes = new List<string>();
        if (hayIva) partes.Add("ISNULL(" + alias + ".IvaRetenido, 0)");
        if (hayIsr) partes.Add("ISNULL(" + alias + ".IsrRetenido, 0)");
        if (hayLocal) partes.Add("ISNULL(" + alias + ".LocalRetenido, 0)");
        // Returns an empty string when there is no column, which SaldoSql reads as "subtract
        // nothing".
        return partes.Count == 0 ? "" : "(" + string.Join(" + ", partes) + ")";
    }

    /// <summary>Lo que las notas de crédito activas del gasto bajan de su deuda.</summary>
    public static string NotasDeudaSql(string alias, bool conRetenciones = false) =>
        $"ISNULL((SELECT SUM({(conRetenciones ? "gnc.Total - gnc.IvaRetenido - gnc.IsrRetenido - gnc.LocalRetenido" : "gnc.Total")}) FROM dbo.GastosNotasCredito gnc " +
        $"WHERE gnc.IdGasto = {alias}.IdGasto AND gnc.Activo = 1 AND gnc.Destino = N'Deuda'), 0)";

    /// <summary>El gasto es a crédito y sigue activo.</summary>
    public static string VivoSql(string alias) =>
        $"ISNULL({alias}.EsCredito, 0) = 1 AND ISNULL({alias}.Activo, 1) = 1";

    /// <summary>
    /// ¿Se le puede aplicar <paramref name="importe"/> al gasto? Lo rechaza si el gasto está
    /// cancelado, se pagó al registrarlo, es de otro proveedor o el pago excede lo que debe.
    /// </summary>
    public static TopePagoProveedor.Veredicto Evaluar(decimal importe, decimal saldo, bool activo, bool esCredito, bool delProveedor, string? folio)
    {
        string etq = string.IsNullOrWhiteSpace(folio) ? "el gasto" : "el gasto " + folio.Trim();
        // A negative balance (overpaid) is treated as owing zero, so any positive payment then
        // gets the "owes nothing" message.
        decimal debe = Math.Max(0m, saldo);

        // Zero or negative amounts are refused first, so the later checks always see a positive
        // amount.
        if (importe <= 0m)
            return new TopePagoProveedor.Veredicto(false, debe, 0m,
                $"El importe a aplicar a {etq} tiene que ser mayor que cero.");

        if (!activo)
            return new TopePagoProveedor.Veredicto(false, 0m, importe,
                $"No se puede pagar {etq}: está CANCELADO. Si el pago corresponde a otra factura, aplíquelo a ésa; " +
                $"si no, regístrelo como pago a cuenta, sin factura.");

        if (!esCredito)
            return new TopePagoProveedor.Veredicto(false, 0m, importe,
                $"No se puede pagar {etq}: se pagó al registrarlo (no es a crédito).");

        if (!delProveedor)
            return new TopePagoProveedor.Veredicto(false, 0m, importe,
                $"No se puede pagar {etq}: es de otro proveedor.");

        // Applies the same half-cent margin: owing 250.00, a payment of 250.005 still passes.
        if (importe <= debe + Tolerancia)
            return new TopePagoProveedor.Veredicto(true, debe, 0m, string.Empty);

        decimal exceso = importe - debe;
        // At or below the margin the gasto is treated as settled, which often means another till
        // paid it first.
        string motivo = debe <= Tolerancia
            ? $"No se registró el pago: {etq} ya no debe nada. Puede que otra caja lo haya pagado mientras usted capturaba. " +
              $"Si de todos modos se le entregó el dinero al proveedor, regístrelo como pago a cuenta, sin factura."
            : $"No se registró el pago: {etq} debe {TopePagoProveedor.Pesos(debe)} y el pago que se le aplica es de " +
              $"{TopePagoProveedor.Pesos(importe)} ({TopePagoProveedor.Pesos(exceso)} de más). Aplique como máximo " +
              $"{TopePagoProveedor.Pesos(debe)}; lo que se quiera dar de más regístrelo como pago a cuenta, sin factura.";

        return new TopePagoProveedor.Veredicto(false, debe, exceso, motivo);
    }

    /// <summary>Las aplicaciones agrupadas por gasto.</summary>
    public static IReadOnlyList<(int, decimal)> PorGasto(IEnumerable<(int, decimal)> aplicaciones) =>
        TopePagoProveedor.PorCompra(aplicaciones);

    /// <summary>
    /// Por qué no se puede cancelar un gasto con pagos aplicados, o vacío si se puede.
    /// </summary>
    public static string MotivoNoSeCancela(decimal pagado, string? folio)
    {
        // Half a cent or less paid is treated as nothing, so the gasto can be cancelled.
        if (pagado <= Tolerancia)
            return string.Empty;

        return $"El gasto {folio} ya tiene {TopePagoProveedor.Pesos(pagado)} pagados al proveedor. Cancele primero esos pagos " +
               $"(Cuentas por pagar → Pagos Detallados → «Cancelar pago seleccionado») y después el gasto. No se canceló nada.";
    }
}
