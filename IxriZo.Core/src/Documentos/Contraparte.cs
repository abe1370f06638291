namespace IxriZo.Core.Documentos;

/// <summary>Con quién va un documento: la contraparte que se muestra en su encabezado.</summary>
public enum Contraparte
{
    Cliente,
    Proveedor,
    Almacen,
    Cajero,
    Franquiciatario,
    Mesero,
}
