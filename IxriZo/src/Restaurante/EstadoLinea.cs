namespace IxriZo.Restaurante;

/// <summary>Estado de una partida en cocina (<c>DetalleComandas.Status</c>).</summary>
public enum EstadoLinea
{
    EnCocina = 2,
    Listo = 3,
    Entregado = 4,
    EnPreparacion = 6,
}
