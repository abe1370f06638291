namespace IxriZo.Restaurante;

/// <summary>Estado de captura de una partida (<c>DetalleComandas.Status</c>): 1 = activa, aún sin enviar.</summary>
public enum eStatusDetalle
{
    Activo = 1,
}
