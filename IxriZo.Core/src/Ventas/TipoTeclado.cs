namespace IxriZo.Core.Ventas;

/// <summary>
/// Tipo del teclado de ingreso de un concepto, tal como viene en
/// la columna <c>TEC</c> de pvOpciones.
/// </summary>
public enum TipoTeclado
{
    /// <summary>Alfanumérico (<c>'A'</c>, valor por omisión al cargar la fila).</summary>
    Alfanumerico,

    /// <summary>Numérico con punto decimal (<c>'N'</c>).</summary>
    Numerico,

    /// <summary>Entero (<c>'E'</c>).</summary>
    Entero,

    /// <summary>Clave numérica (<c>'X'</c>).</summary>
    ClaveNumerica,
}
