namespace IxriZo.Core.Recargas;

/// <summary>Reparte las recargas guardadas por lo que su estatus dice del saldo con el proveedor.</summary>
public static class TotalesRecargas
{
    /// <summary>
    /// El grupo de una recarga por el texto de su columna <c>Estatus</c> (sin espacios en los
    /// extremos y sin distinguir mayúsculas).
    /// </summary>
    public static GrupoRecarga Clasificar(string? estatus)
    {
        var e = (estatus ?? string.Empty).Trim();
        if (e.Equals(ResultadoRecarga.EstatusAprobada, StringComparison.OrdinalIgnoreCase)) return GrupoRecarga.Cobrada;
        if (e.Equals(ResultadoRecarga.EstatusRechazada, StringComparison.OrdinalIgnoreCase)
            || e.Equals(ResultadoRecarga.EstatusError, StringComparison.OrdinalIgnoreCase)) return GrupoRecarga.Rechazada;
        if (ResultadoRecarga.EsPendiente(e)
            || e.Equals(ResultadoRecarga.EstatusPorAclarar, StringComparison.OrdinalIgnoreCase)) return GrupoRecarga.SinConfirmar;
        return GrupoRecarga.Otro;
    }

    /// <summary>Cuántas y cuánto por grupo; las que no traen monto se cuentan aparte.</summary>
    public sealed record Totales(
        int Cobradas, decimal MontoCobrado, decimal ComisionCobrada,
        int SinConfirmar, decimal MontoSinConfirmar,
        int Rechazadas, decimal MontoRechazado,
        int Otras, decimal MontoOtras,
        int SinMonto, bool ConComision);

    /// <summary>
    /// Suma los renglones (estatus, monto, comisión) por grupo. Un monto null no suma cero: cuenta
    /// como renglón sin monto. La comisión sólo cuenta en las cobradas.
    /// </summary>
    public static Totales Sumar(IEnumerable<(string? Estatus, decimal? Monto, decimal? Comision)> renglones, bool conComision)
    {
        int cobradas = 0, sinConfirmar = 0, rechazadas = 0, otras = 0, sinMonto = 0;
        decimal cobrado = 0m, comision = 0m, porConfirmar = 0m, rechazado = 0m, deOtras = 0m;
        foreach (var (estatus, monto, com) in renglones)
        {
            if (monto is null) { sinMonto++; continue; }
            switch (Clasificar(estatus))
            {
                case GrupoRecarga.Cobrada:
                    cobradas++; cobrado += monto.Value;
                    if (conComision) comision += com ?? 0m;
                    break;
                case GrupoRecarga.SinConfirmar: sinConfirmar++; porConfirmar += monto.Value; break;
                case GrupoRecarga.Rechazada: rechazadas++; rechazado += monto.Value; break;
                default: otras++; deOtras += monto.Value; break;
            }
        }
        return new Totales(cobradas, cobrado, comision, sinConfirmar, porConfirmar, rechazadas, rechazado,
            otras, deOtras, sinMonto, conComision);
    }

    /// <summary>El pie del reporte: lo cobrado (con su comisión) y, aparte, lo que no movió el saldo.</summary>
    public static string Texto(Totales t, Func<decimal, string> pesos)
    {
        var partes = new List<string>
        {
            $"Cobradas: {t.Cobradas} por {pesos(t.MontoCobrado)}" + (t.ConComision ? $" (comisión {pesos(t.ComisionCobrada)})" : string.Empty),
        };
        if (t.SinConfirmar > 0) partes.Add($"Sin confirmar: {t.SinConfirmar} por {pesos(t.MontoSinConfirmar)}");
        if (t.Rechazadas > 0) partes.Add($"Rechazadas: {t.Rechazadas} por {pesos(t.MontoRechazado)}");
        if (t.Otras > 0) partes.Add($"Otro estatus: {t.Otras} por {pesos(t.MontoOtras)}");
        if (t.SinMonto > 0) partes.Add($"Sin monto: {t.SinMonto}");
        return string.Join("   ·   ", partes);
    }
}
