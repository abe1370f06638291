namespace IxriZo.Core.Inventario;

/// <summary>Método con que la sucursal valora sus salidas.</summary>
public enum MetodoCosteo
{
    /// <summary>Costo promedio (el predeterminado).</summary>
    Promedio,
    /// <summary>Último costo.</summary>
    Ultimo,
    /// <summary>Primeras entradas, primeras salidas.</summary>
    Peps,
}
