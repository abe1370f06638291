namespace IxriZo.Core.Inventario;

/// <summary>De dónde tomó su costo un renglón importado.</summary>
public enum OrigenCosto
{
    Ninguno,
    /// <summary>Del archivo importado.</summary>
    Archivo,
    /// <summary>Del último costo con el proveedor.</summary>
    Proveedor,
    /// <summary>Del costo del almacén.</summary>
    Almacen,
}
