namespace IxriZo.Core.Nomina;

/// <summary>Qué se puede hacer al calcular un finiquito frente a los que ya existen del empleado.</summary>
public enum AccionFiniquito
{
    /// <summary>No hay otro: se genera.</summary>
    Generar,
    /// <summary>Hay uno parecido: se pregunta antes de seguir.</summary>
    Preguntar,
    /// <summary>Hay uno sin timbrar: se reemplaza.</summary>
    Reemplazar,
    /// <summary>No procede.</summary>
    Negar
}
