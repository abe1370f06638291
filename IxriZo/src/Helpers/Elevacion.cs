namespace IxriZo.Helpers;

/// <summary>Qué tan levantada se ve una tarjeta que pinta <see cref="Diseno.Tarjeta"/> (de menos a más).</summary>
public enum Elevacion
{
    Ninguna = 0,
    Baja = 1,
    Control = 2,
    Alta = 3,
    Flotante = 4,
}
