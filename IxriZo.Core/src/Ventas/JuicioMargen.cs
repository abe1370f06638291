namespace IxriZo.Core.Ventas;

/// <summary>Cómo queda el margen de un renglón de paquete.</summary>
public enum JuicioMargen
{
    SinDato,
    Correcto,
    BajoMinimo,
    BajoCosto,
}
