using IxriZo.Core.Estacionamiento;

namespace IxriZo.Estacionamiento;

/// <summary>Una tarifa de la tienda, con su nombre y su definición.</summary>
public sealed class TarifaVigente
{
    public int IdTarifa { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// The default is a single-tier rate with amount 0, so a new object always has a defined rate.
    /// </summary>
    public TarifaEstacionamiento Tarifa { get; set; } = TarifaEstacionamiento.UnTramo(0m, 60, 0, 0, 0, ModoRedondeo.Exacto);

    /// <summary>El servicio (artículo del catálogo) ligado a esta tarifa; <c>null</c> si no tiene
    /// uno.</summary>
    public int? IdArticuloServicio { get; set; }
}
