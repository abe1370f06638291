namespace IxriZo.Consultas;

/// <summary>
/// Mapeo de dimensiones a sus columnas de consulta (alias). Dejar una columna vacía la
/// oculta de la barra y desactiva su filtro en la consulta.
/// </summary>
public sealed class FiltroMovimientosColumnas
{
    /// <summary>IdTienda.</summary>
    public string ColTienda { get; init; }
    /// <summary>IdAlmacen (origen).</summary>
    public string ColAlmacen { get; init; }
    /// <summary>IdAlmacenDestino (solo Transferencias).</summary>
    public string ColAlmacenDestino { get; init; }
    /// <summary>IdCaja (estación).</summary>
    public string ColCaja { get; init; }
    /// <summary>IdUsuario (operador).</summary>
    public string ColCajero { get; init; }
    /// <summary>IdVendedor (FK a Vendedores).</summary>
    public string ColVendedor { get; init; }
    /// <summary>
    /// Columna Fecha del movimiento (Compras/Ventas/Mermas/Transferencias), campo del
    /// filtro de período.
    /// </summary>
    public string ColFecha { get; init; } = "";
    /// <summary>
    /// La pantalla consulta una fuente SIN dimensión física de tienda; ColTienda se deja vacío.
    /// </summary>
    public bool SinDimensionDeTienda { get; init; }
}
