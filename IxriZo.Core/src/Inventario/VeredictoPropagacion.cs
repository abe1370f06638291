namespace IxriZo.Core.Inventario;

/// <summary>Qué costo de la compra se propaga a un almacén.</summary>
public enum VeredictoPropagacion
{
    /// <summary>Es el almacén de la compra.</summary>
    EsElDeLaCompra,
    /// <summary>La propagación está apagada.</summary>
    Apagada,
    /// <summary>El artículo no tiene fila en ese almacén.</summary>
    SinFila,
    /// <summary>Sólo el último costo.</summary>
    SoloUltimo,
    /// <summary>El último costo y el promedio.</summary>
    UltimoYPromedio,
}
