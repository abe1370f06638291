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
}
