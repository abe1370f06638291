namespace IxriZo.Core.Ventas;

/// <summary>Dónde se capturan los datos de una partida.</summary>
public enum DestinoCaptura
{
    Directo,
    Franja,
    Ventana,
}
