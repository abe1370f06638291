namespace IxriZo.Core.Gastos;

/// <summary>
/// "Nota de crédito del proveedor sobre un gasto": la bonificación, devolución o descuento
/// posterior a la compra se captura como un documento DENTRO del gasto, y su efecto contable y fiscal
/// se decide por SALDO y MÉTODO, no por quién la captura:
///   • CRÉDITO + sin pago:           BAJA lo que se le debe al proveedor (saldo).
///   • CONTADO + salió de caja:      REGRESA a la caja (entradas).
///   • CONTADO + no salió de caja:   REGRESA por banco o tarjeta: no toca la caja, que no tuvo nada.
///   • Se paga y queda a favor:      queda como SALDO A FAVOR con el proveedor.
/// La cancelación revierte EXACTAMENTE el asiento que hizo el alta.
/// </summary>
public static class NotaGastoPlan
{
    public const string SerieFolio = "NG";
    public const string OrigenCaja = "NotaGasto";
    public const string OrigenCancelacionCaja = "CancelacionNotaGasto";
    public const string TipoIncremento = "Incremento";
    public const string TipoRetiro = "Retiro";

    /// <summary>
    /// Contra-documentos del proveedor.
    /// </summary>
    public const string ConceptoAbonoProveedor = "OtrosAbonos";
    public const string ConceptoCargoProveedor = "OtrosCargos";

    /// <summary>El IVA que se le REGRESA al gasto: proporcional al IVA del gasto.</summary>
    public static decimal IvaDe(GastoParaNota g, decimal total)
        => g == null || g.Total <= 0 || g.Iva <= 0 ? 0m : R(total * g.Iva / g.Total);

    /// <summary>Destino de una nota NUEVA sobre <paramref name="g"/>; null + <paramref name="motivo"/> si no procede.</summary>
    public static DestinoNotaGasto? Destino(GastoParaNota? g, out string motivo)
    {
        motivo = "";
        if (g == null) { motivo = "No se recibió el gasto."; return null; }
        if (!g.Activo) { motivo = "El gasto está CANCELADO: no admite notas de crédito."; return null; }
        if (!g.EsCredito)
            return g.SalioDeCaja ? DestinoNotaGasto.Caja : DestinoNotaGasto.Banco;
        // No payment on credit yet, so the whole note only lowers the debt.
        if (g.PagadoCredito <= Tolerancia) return DestinoNotaGasto.Deuda;
        // Retentions are taken off the total because they are not paid to the supplier. Example:
        // total 1000 with 100 retained counts as settled when payments plus earlier debt notes
        // reach 899.995.
        if (g.PagadoCredito + g.NotasDeudaPrevias >= g.Total - Math.Max(0m, g.Retenciones) - Tolerancia)
            return DestinoNotaGasto.Saldo;
        motivo = "El gasto a crédito tiene pagos y todavía se debe: no se sabe si la bonificación baja lo que "
               + "se debe o lo que ya se pagó. Pague solo lo que corresponde, o registre la nota cuando el gasto "
               + "quede pagado (queda como saldo a favor).";
        return null;
    }

    /// <summary>
    /// Calcula el asiento de la nota para un monto. No escribe nada.
    /// <paramref name="hayCajaAbierta"/> solo importa cuando el destino es la caja.
    /// </summary>
    public static PlanNotaGasto Planear(GastoParaNota g, decimal total, bool hayCajaAbierta)
    {
        // A plan with a message carries zero amounts and Banco as its destination, so a rejected
        // plan can never reach the till.
        PlanNotaGasto No(string m) => new(m, DestinoNotaGasto.Banco, 0m, 0m, 0m, 0m, 0m, "");
        // Destino runs again here, so a cancelled or partly paid credit expense is rejected before
        // any amount is checked.
        if (Destino(g, out string motivo) is not DestinoNotaGasto destino) return No(motivo);
        total = R(total);
        if (total <= 0m) return No("El importe de la nota tiene que ser mayor que cero.");
        // Lo que ya bonificaron las notas previas no vuelve a bonificarse.
        var restaParaEliminar = R(g.Total - g.NotasPrevias);
        if (total > restaParaEliminar + Tolerancia)
            return No(restaParaEliminar <= 0m
                ? "El gasto ya está bonificado completo por sus notas de crédito."
                : $"La nota no puede pasar de lo que queda del gasto: {restaParaEliminar:N2} "
                + "(su importe menos las notas que ya tiene).");
        // The till is checked only after the amount, so an invalid amount is reported even when
        // the till is closed.
        if (destino == DestinoNotaGasto.Caja && !hayCajaAbierta)
            return No("El gasto salió de la caja y lo bonificado regresa a ella: habilite la caja para registrar la nota.");

        // LAS RETENCIONES: bajar el gasto baja lo que nos retuvieron SOBRE él, en la PRORRATA del gasto
        // ENTRE TODAS LAS NOTAS, para que dos notas que juntas vacían el gasto devuelvan todas las
        // retenciones y ni una más.
        decimal Parte(decimal retencion)
        {
            if (retencion <= 0m || g.Total <= 0m) return 0m;
            // Each note takes the difference of two cumulative shares, not its own share, so the
            // rounding never adds up past the retention. Example: retention 10.00 on a 30.00
            // expense with notes of 10 and 20 gives 3.33 and then 10.00 − 3.33 = 6.67, which is
            // 10.00 in total.
            return Math.Max(0m, R(retencion * Prop(g.NotasPrevias + total)) - R(retencion * Prop(g.NotasPrevias)));
        }
        // Clamped to 0..1 so that notes up to the tolerance over the total never return more than
        // the whole retention.
        decimal Prop(decimal x) => Math.Min(1m, Math.Max(0m, x / g.Total));
        var ivaRetenidoRevert = Parte(g.IvaRetenido);
        var isrRetenidoRevert = Parte(g.IsrRetenido);
        var localRetenidoRevert = Parte(g.LocalRetenido);
        var sumaRetenidosRevert = ivaRetenidoRevert + isrRetenidoRevert + localRetenidoRevert;
        // No warning when the destination is Deuda, because the reversed retentions only reduce
        // what is owed.
        string avisoRetenciones = sumaRetenidosRevert > 0m && destino != DestinoNotaGasto.Deuda
            ? $"La nota disminuye {sumaRetenidosRevert:N2} de retenciones que ya se efectuaron (IVA {ivaRetenidoRevert:N2}, "
              + $"ISR {isrRetenidoRevert:N2}, locales {localRetenidoRevert:N2}): se restan de lo retenido por enterar "
              + $"del mes de la nota. Si lo retenido ya se enteró en la declaración de su mes, corregirlo puede requerir "
              + $"una declaración complementaria de ese mes: revíselo con su contador." : "";
        return new PlanNotaGasto(
            null, destino, total, IvaDe(g, total),
            ivaRetenidoRevert, isrRetenidoRevert, localRetenidoRevert, avisoRetenciones);
    }

    /// <summary>Revierte EXACTAMENTE el asiento de la nota, con los importes que guardó; un 0 no hace nada.</summary>
    public static PlanNotaGasto PlanearCancelacion(DestinoNotaGasto destino, decimal total, decimal iva,
        bool activa, bool hayCajaAbierta, decimal ivaRetenido = 0m, decimal isrRetenido = 0m, decimal localRetenido = 0m)
    {
        if (!activa) return new PlanNotaGasto("La nota de crédito ya estaba cancelada.", destino, 0m, 0m, 0m, 0m, 0m, "");
        if (total <= 0m) return new PlanNotaGasto("La nota de crédito no tiene importe.", destino, 0m, 0m, 0m, 0m, 0m, "");
        // Cancelling a till refund takes the cash back out, so an open till is needed for that as
        // well.
        if (destino == DestinoNotaGasto.Caja && !hayCajaAbierta)
            return new PlanNotaGasto("Lo que la nota regresó a la caja tiene que volver a salir de ella: habilite la caja para cancelarla.",
                destino, 0m, 0m, 0m, 0m, 0m, "");
        // The stored amounts are only rounded and never recalculated, so the cancellation matches
        // the original entry even if the expense has changed since.
        return new PlanNotaGasto(null, destino, R(total), R(iva), R(ivaRetenido), R(isrRetenido), R(localRetenido), "");
    }

    /// <summary>Neto que la nota mueve en la caja (positivo = entró; negativo = salió).</summary>
    public static decimal NetoCaja(PlanNotaGasto alta, PlanNotaGasto cancelacion)
        => (alta.AsientaCaja ? alta.Neto : 0m) - (cancelacion.AsientaCaja ? cancelacion.Neto : 0m);

    public static string Texto(DestinoNotaGasto d) => d switch
    {
        DestinoNotaGasto.Caja => "regresa a la caja",
        DestinoNotaGasto.Banco => "regresa por banco (no toca la caja)",
        DestinoNotaGasto.Deuda => "baja lo que se le debe al proveedor",
        _ => "queda como saldo a favor con el proveedor",
    };

    // Igualdad con tolerancia: un pago de $200.00 de un total de $200.004 ya es el total.
    private static readonly decimal Tolerancia = 0.005m;

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
