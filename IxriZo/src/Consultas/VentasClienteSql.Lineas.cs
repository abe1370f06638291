using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Artículos del ticket: UN renglón por línea de producto.
/// </summary>
internal static partial class VentasClienteSql
{
    /// <summary>
    /// Renglones del detalle de cada venta. La clave la da el catálogo; la
    /// descripción es la de la línea, o el nombre del catálogo, o
    /// «(sin nombre)».
    /// </summary>
    internal static string? Articulos(EsquemaArticulos a, string filtro)
    {
        // Without the table, its IdVenta column or Cantidad, null tells the caller to skip the
        // ticket lines.
        if (!a.Disponible)
            return null;
        // La clave y el nombre solo se resuelven cuando hay catálogo y la
        // línea trae IdArticulo.
        bool resolverArticulo = a.Catalogo && a.IdArticulo;
        string join = resolverArticulo
            ? " LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = dv.IdArticulo"
            : "";
        string clave = resolverArticulo
            ? "ISNULL(NULLIF(LTRIM(RTRIM(ar.Clave)), N''), N'')"
            : "N''";
        // Con catálogo se cruza: la descripción de la línea puede venir
        // vacía. Lo que no se resuelve cae a «(sin nombre)».
        string descripcion = a.Descripcion && resolverArticulo
            ? "COALESCE(NULLIF(LTRIM(RTRIM(dv.Descripcion)), N''), NULLIF(LTRIM(RTRIM(ar.Nombre)), N''), N'(sin nombre)')"
            : a.Descripcion
                ? "ISNULL(NULLIF(LTRIM(RTRIM(dv.Descripcion)), N''), N'(sin nombre)')"
                : resolverArticulo
                    ? "ISNULL(NULLIF(LTRIM(RTRIM(ar.Nombre)), N''), N'(sin nombre)')"
                    : "N'(sin nombre)'";
        // With no Linea column every line is 0, so lines within a sale keep no particular order.
        string linea = a.Linea ? "ISNULL(dv.Linea, 0)" : "0";
        // The 0 literals are cast to DECIMAL so the column type stays the same whether or not the
        // real column exists.
        string precio = a.Precio ? "ISNULL(dv.PrecioUnitario, 0)" : "CAST(0 AS DECIMAL(18,4))";
        string descuento = a.Descuento ? "ISNULL(dv.Descuento, 0)" : "CAST(0 AS DECIMAL(18,2))";
        return $@"
SELECT v.IdVenta,
       {clave}                AS Clave,
       {descripcion}               AS Articulo,
       ISNULL(dv.Cantidad, 0) AS Cantidad,
       {precio}               AS Precio,
       {descuento}            AS Descuento,
       {a.ImporteSql}         AS Importe,
       {linea}                AS Linea
  FROM dbo.Ventas v
  JOIN dbo.DetalleVentas dv ON dv.IdVenta = v.IdVenta{join}
 WHERE 1=1{filtro}
 ORDER BY v.IdVenta, Linea";
    }
}
