namespace IxriZo.Contabilidad;

/// <summary>
/// Reglas de la póliza del corte de caja que tocan a los traspasos de efectivo entre tiendas.
/// </summary>
public static class PolizaCorteCajaPlan
{
    /// Un traspaso sin póliza propia cuyo corte de caja ya está contabilizado.
    public sealed record TraspasoConCorteContabilizado(string Folio, DateTime Fecha, string FolioCorte, int IdPoliza);

    /// El motivo para no mover la fecha de inicio de «Traspasos entre cajas», o <c>null</c> si
    /// ningún traspaso del tramo lo trató ya un corte contabilizado.
    public static string? MotivoCambioFechaTraspasos(DateTime? nueva, DateTime? vigente, IReadOnlyList<TraspasoConCorteContabilizado> traspasos)
    {
        if (traspasos.Count == 0)
            return null;
        var t = traspasos[0];
        string mas = traspasos.Count > 1 ? $" (y {traspasos.Count - 1} más)" : "";
        return $"No se puede cambiar la fecha de inicio de «Traspasos entre cajas» de " +
               $"{vigente?.ToString("dd/MM/yyyy") ?? "sin capturar"} a {nueva?.ToString("dd/MM/yyyy") ?? "sin capturar"}: " +
               $"el traspaso {t.Folio} del {t.Fecha:dd/MM/yyyy}{mas} ya lo asentó el corte {t.FolioCorte} (póliza {t.IdPoliza}).";
    }
}
