namespace IxriZo.Core.Datos;

/// <summary>Cómo está un índice frente a su definición.</summary>
public enum EstadoIndice
{
    /// <summary>No existe: se crea.</summary>
    Ausente,
    /// <summary>Trae todo lo que la base puede darle.</summary>
    Completo,
    /// <summary>Le faltan columnas incluidas: se reconstruye.</summary>
    Incompleto,
    /// <summary>Es de otra forma que la definición: no se toca.</summary>
    Distinto,
    /// <summary>Está deshabilitado: se reconstruye.</summary>
    Inhabilitado,
    /// <summary>No aplica en esta base.</summary>
    Inaplicable,
}
