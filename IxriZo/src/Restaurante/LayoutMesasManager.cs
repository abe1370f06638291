using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// Tarifa de renta de mesa de un Tipo de Mesa: el articulo de servicio
/// (<see cref="IdArticuloServicio"/>), la tarifa de tiempo (<see cref="Tarifa"/>)
/// y si cobra tiempo.
/// </summary>
public sealed class TarifaMesaInfo
{
    public int IdTipoMesa { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>Articulo de servicio del tipo de mesa (null si no hay).</summary>
    public int? IdArticuloServicio { get; set; }
    /// <summary>
    /// Only the flag is shown here; the rate data in Tarifa is kept even when this is false.
    /// </summary>
    public bool CobraTiempo { get; set; }
    public TarifaTiempo Tarifa { get; set; }
}

/// <summary>
/// Periodo de tiempo de una comanda.
/// Abierto = <see cref="FechaFin"/> null.
/// </summary>
public sealed class PeriodoTiempo
{
    public int IdComandaTiempo { get; set; }
    public int IdComanda { get; set; }
    public int? IdMesa { get; set; }
    public int? IdTipoMesa { get; set; }
    public string NombreTipo { get; set; } = "";
    public DateTime FechaInicio { get; set; }
    /// <summary>
    /// A null end means the period is still running; Abierto is based on this field alone.
    /// </summary>
    public DateTime? FechaFin { get; set; }
    public TarifaTiempo Tarifa { get; set; }
    public int? IdArticuloServicio { get; set; }
    public int? IdDetalleComanda { get; set; }
    /// <summary>
    /// Importe and MinutosCobrados have no tie to the dates here; whoever fills them keeps them in
    /// line.
    /// </summary>
    public decimal Importe { get; set; }
    public int MinutosCobrados { get; set; }
    public bool Abierto => FechaFin == null;
}
