namespace IxriZo.Core.Ventas;

/// <summary>Qué se hace con una línea al armar paquetes.</summary>
public enum TipoAccionPaquete
{
    Aplicar,
    Partir,
    Soltar,
}
