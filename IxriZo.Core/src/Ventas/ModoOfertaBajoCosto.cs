namespace IxriZo.Core.Ventas;

/// <summary>Qué hacer con una oferta que deja el precio bajo el costo.</summary>
public enum ModoOfertaBajoCosto
{
    Avisar,
    Reducir,
    Bloquear,
}
