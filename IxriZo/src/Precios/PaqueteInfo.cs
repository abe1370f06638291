using IxriZo.Core.Ventas;

namespace IxriZo.Precios;

/// <summary>Un paquete (combo de modo 'K') tal como lo edita FrmPaquetes y lo guarda PaqueteService.</summary>
public sealed class PaqueteInfo
{
    /// <summary>0 mientras el paquete no se ha guardado.</summary>
    public int IdPaquete { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool Activo { get; set; }
    public bool TieneVigencia { get; set; }
    public DateTime? FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }
    /// <summary>Juegos que caben en un ticket; null = sin límite.</summary>
    public int? LimitePorTicket { get; set; }
    /// <summary>Tope de juegos en total; null = sin tope.</summary>
    public int? CantidadLimite { get; set; }
    /// <summary>Juegos ya vendidos contra el tope.</summary>
    public int VecesUsada { get; set; }
    public List<MiembroPaquete> Miembros { get; set; } = new();
    /// <summary>Tiendas donde aplica; vacía = todas.</summary>
    public List<int> Tiendas { get; set; } = new();
    /// <summary>Niveles de precio a los que aplica; vacía = todos.</summary>
    public List<int> Niveles { get; set; } = new();
}
