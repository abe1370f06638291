namespace IxriZo.Trazabilidad;

public enum SemaforoCaducidad
{
    /// <summary>Fuera de la ventana de advertencia.</summary>
    Ok,
    /// <summary>Vence dentro de la ventana de advertencia.</summary>
    Proximo,
    /// <summary>Vence dentro de días críticos.</summary>
    Critico,
    /// <summary>Ya caducó.</summary>
    Caducado,
    /// <summary>
    /// SinFecha is 4; these members are unnumbered, so inserting one shifts later values.
    /// </summary>
    SinFecha,
}
