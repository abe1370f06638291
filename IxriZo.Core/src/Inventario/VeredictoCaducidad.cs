namespace IxriZo.Core.Inventario;

/// <summary>Qué tan creíble es la fecha de caducidad capturada.</summary>
public enum VeredictoCaducidad
{
    Valida,
    /// <summary>La fecha no puede ser.</summary>
    Imposible,
    /// <summary>La fecha ya pasó.</summary>
    Vencida,
}
