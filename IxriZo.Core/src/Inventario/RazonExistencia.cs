namespace IxriZo.Core.Inventario;

/// <summary>Por qué una salida exige o no la existencia.</summary>
public enum RazonExistencia
{
    /// <summary>Nada la exceptúa.</summary>
    Exige,
    /// <summary>El artículo no maneja inventario.</summary>
    NoManejaInventario,
    /// <summary>El artículo permite venderse sin existencia.</summary>
    ArticuloPermite,
    /// <summary>La caja permite quedar en negativo.</summary>
    CajaPermite,
    /// <summary>El consumo ya ocurrió: sólo se avisa.</summary>
    ConsumoOcurrido,
}
