using IxriZo.Core.Inventario;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>Lo que dejó un envío a cocina: las partidas enviadas, las retenidas por existencia y sus faltantes.</summary>
public sealed class ResultadoEnvioCocina
{
    /// <summary>Partidas (IdDetalleComanda) que sí se enviaron.</summary>
    public List<int> Enviados { get; } = new();
    /// <summary>Nombres de los platillos detenidos por falta de existencia.</summary>
    public List<string> Retenidos { get; } = new();
    /// <summary>Insumos que no alcanzan, sin repetir.</summary>
    public List<FaltanteExistencia> Faltantes { get; } = new();
    /// <summary>El tiempo llamado que quedó tras el envío.</summary>
    public int? TiempoLlamado { get; set; }

    /// <summary>El aviso de lo retenido, con el detalle de existencia.</summary>
    public string AvisoRetenidos(string cuando)
        => EnvioCocinaAutomatico.AvisoRetenidos(Retenidos, cuando,
            Faltantes.Count == 0 ? "" : ExistenciaSalida.Aviso(Faltantes, "mandarlo a cocina"));
}
