/*
 * Filter criteria for the payables tray, defaulting to pending documents only, a 30-day look-ahead
 * and today's date as the cutoff.
 */
namespace IxriZo.CuentasPorPagar;

public sealed class FiltroCxP
{
    public int?     IdProveedor      { get; set; }
    public bool     SoloPendientes   { get; set; } = true;
    public bool     SoloVencidos     { get; set; }
    public int      DiasProximosVenc { get; set; } = 30;    // Días hacia adelante para "por vencer"
    public DateTime? VenceDesde      { get; set; }
    public DateTime? VenceHasta      { get; set; }
    /// <summary>
    /// Evaluated on each construction and truncated to midnight by .Date.
    /// </summary>
    public DateTime  FechaCorte      { get; set; } = Configuracion.HorarioSistema.Ahora().Date;
}
