namespace IxriZo.Core.Contabilidad;

/// <summary>Qué tan grave es un hallazgo de la validación de una póliza.</summary>
public enum Severidad
{
    /// <summary>Impide guardar la póliza.</summary>
    Impide,
    /// <summary>Solo se advierte.</summary>
    Advierte,
    Bloquea = Impide
}
