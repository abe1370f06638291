/*
 * Holds the SQL for purchase-order lines by store, split into steps that a caller chains in order.
 * Sondear reads the dbo catalog columns of the tables involved, and Evaluar turns those names into
 * an Esquema. The Esquema holds the first required table or column that is missing, plus flags for
 * the optional unit, abbreviation and supplier-code columns. Consulta refuses an unavailable
 * schema and uses the flags to pick expressions that fall back to empty text, so the result keeps
 * the same columns. AgregarEstatus binds the status values whose placeholders Consulta wrote, and
 * Leer maps each row of the executed query into a RenglonOrdenCompra.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;

namespace IxriZo.Consultas.Compras;

/// <summary>
/// El SQL de la consulta de órdenes de compra por tienda, aparte.
///
/// El detalle completa clave y nombre con <c>Articulos</c>. La unidad la
/// resuelve <c>Articulos.IdUnidad → Unidades</c>. La clave del proveedor es
/// subconsulta aparte, con el proveedor de la orden (<c>CodigoProveedor</c>).
/// </summary>
internal static class OrdenesCompraPorTiendaSql
{
    /// <summary>Las tablas <i>y columnas</i> que la consulta lee. Una columna
    /// sola no basta: un esquema a medias reventaría el SQL entero.</summary>
    internal static readonly (string Tabla, string[] Columnas)[] Obligatorias =
    [
        ("OrdenesCompra",
            new[] { "IdOrdenCompra", "Folio", "Fecha", "IdProveedor", "IdAlmacen", "Estatus" }),
        ("OrdenesCompraDetalle",
            new[] { "IdOrdenCompra", "IdArticulo", "Clave", "Nombre", "CantidadSolicitada", "PrecioUnitario", "Subtotal" }),
        ("Almacenes", new[] { "IdAlmacen", "Nombre", "IdTienda" }),
        ("Tiendas", new[] { "IdTienda", "Nombre" }),
        ("Proveedores", new[] { "IdProveedor", "Nombre" }),
        ("Articulos", new[] { "IdArticulo", "Clave", "Nombre" }),
    ];

    /// <summary>Los filtros leen la orden; la tienda, la que cuelga del
    /// almacén de la orden.</summary>
    internal static readonly FiltroMovimientosColumnas Columnas = new()
    {
        ColFecha = "oc.Fecha",
        ColTienda = "al.IdTienda",
        ColAlmacen = "oc.IdAlmacen",
    };

    /// <summary>
    /// Collects, case-insensitively, every table name found and every column as 'Tabla.Columna'. It
    /// covers the six required tables plus the optional Unidades and ArticulosProveedor, in the dbo
    /// schema only. The optional transaction is passed to the command so the probe can run on a
    /// connection that has one open.
    /// </summary>
    internal static Esquema Sondear(SqlConnection cnn, SqlTransaction? tx = null)
    {
        var tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        const string sql = @"
SELECT t.name, c.name
FROM   sys.tables t
JOIN   sys.columns c ON c.object_id = t.object_id
WHERE  t.schema_id = SCHEMA_ID(N'dbo')
  AND  t.name IN (N'OrdenesCompra', N'OrdenesCompraDetalle', N'Almacenes', N'Tiendas', N'Proveedores', N'Articulos',
                  N'Unidades', N'ArticulosProveedor');";

        using var cmd = new SqlCommand(sql, cnn, tx);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            tablas.Add(dr.GetString(0));
            // Keys use the same 'Tabla.Columna' form that Evaluar looks up, for example
            // 'Articulos.IdUnidad'.
            cols.Add(dr.GetString(0) + "." + dr.GetString(1));
        }

        return Evaluar(tablas, cols);
    }

    internal static Esquema Evaluar(ISet<string> tablas, ISet<string> columnas)
    {
        // Checks run in array order and stop at the first gap, checking a table before its own
        // columns. For example, if OrdenesCompraDetalle lacks Subtotal, Faltante is 'la columna
        // OrdenesCompraDetalle.Subtotal' and all three flags are false.
        foreach (var (tabla, obligatorias) in Obligatorias)
        {
            if (!tablas.Contains(tabla))
                return new Esquema("la tabla " + tabla, false, false, false);

            foreach (var col in obligatorias)
                if (!columnas.Contains(tabla + "." + col))
                    return new Esquema("la columna " + tabla + "." + col, false, false, false);
        }

        // La unidad es del artículo, y como todo lo de aquí es opcional.
        bool uni = columnas.Contains("Articulos.IdUnidad")
                && columnas.Contains("Unidades.IdUnidad")
                && columnas.Contains("Unidades.Nombre");

        // La abreviatura se pregunta aparte: saber leer el nombre no prueba
        // que la columna esté ahí.
        bool abr = uni && columnas.Contains("Unidades.Abreviatura");

        // The supplier code needs all three ArticulosProveedor columns that the subquery in
        // Consulta reads. A missing one turns the feature off rather than failing the schema.
        bool cp = columnas.Contains("ArticulosProveedor.IdArticulo")
               && columnas.Contains("ArticulosProveedor.IdProveedor")
               && columnas.Contains("ArticulosProveedor.CodigoProveedor");

        return new Esquema(Faltante: null,
            HayUnidad: uni,
            HayAbreviatura: abr,
            HayCodigoProveedor: cp);
    }

    /// <summary>
    /// El nombre del parámetro de un estatus. Los parámetros de los estatus
    /// empiezan en 0.
    /// </summary>
    internal static string ParamEstatus(int i) => "@est" + i.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The proveedores IN clause and whereBarra are appended as they are after the fixed
    /// conditions, with the bar text last. numEstatus must match the number of values later given
    /// to AgregarEstatus, because each placeholder needs a parameter.
    /// </summary>
    internal static string Consulta(Esquema e, string whereBarra, int numEstatus,
                                    IEnumerable<int> proveedores)
    {
        // Throws before building any text when a required table or column is missing, and the
        // message names it, as in 'El esquema no tiene la tabla Tiendas.'
        if (!e.Disponible)
            throw new InvalidOperationException("El esquema no tiene " + e.Faltante + ".");
        if (numEstatus <= 0)
            throw new ArgumentOutOfRangeException(nameof(numEstatus),
                "Hace falta al menos un estatus.");

        // Abreviatura, o en su defecto el nombre.
        string uni = !e.HayUnidad ? "CAST(N'' AS NVARCHAR(50))"
                   : e.HayAbreviatura
                        ? "ISNULL(NULLIF(LTRIM(RTRIM(u.Abreviatura)), N''), ISNULL(u.Nombre, N''))"
                        : "ISNULL(u.Nombre, N'')";

        // The join reads ar.IdUnidad, so it is appended after the Articulos join, on its own line.
        string joinUni = e.HayUnidad ? "\nLEFT JOIN dbo.Unidades u ON u.IdUnidad = ar.IdUnidad" : string.Empty;

        // Correlacionada con el proveedor de la ORDEN, no con el del renglón: el
        // renglón no trae proveedor.
        string codProv = e.HayCodigoProveedor
            ? @"ISNULL((SELECT TOP 1 ap.CodigoProveedor FROM dbo.ArticulosProveedor ap
                            WHERE ap.IdArticulo = d.IdArticulo AND ap.IdProveedor = oc.IdProveedor
                              AND NULLIF(LTRIM(RTRIM(ap.CodigoProveedor)), N'') IS NOT NULL), N'')"
            : "CAST(N'' AS NVARCHAR(100))";

        var est = new StringBuilder();
        // Writes the placeholder list for the IN; with numEstatus 3 it becomes '@est0, @est1,
        // @est2'.
        for (int i = 0; i < numEstatus; i++)
            est.Append(i == 0 ? "" : ", ").Append(ParamEstatus(i));

        // Statuses are compared against ISNULL(oc.Estatus, N''), so an order with NULL status
        // matches only if one value is empty text. Lines with zero, negative or NULL requested
        // quantity are left out. Key and name take the article's trimmed value first, then the
        // line's, then empty. The store comes through the order's warehouse by LEFT JOIN, so an
        // order whose warehouse is missing still appears, with NULL IdTienda.
        return $@"
SELECT  oc.IdOrdenCompra,
        ISNULL(oc.Folio, N'')                                                   AS Folio,
        oc.IdProveedor,
        ISNULL(p.Nombre, N'')                                                   AS Proveedor,
        al.IdTienda,
        ISNULL(t.Nombre, N'')                                                   AS Tienda,
        oc.IdAlmacen,
        ISNULL(al.Nombre, N'')                                                  AS Almacen,
        d.IdArticulo,
        COALESCE(NULLIF(LTRIM(RTRIM(ar.Clave)), N''), NULLIF(LTRIM(RTRIM(d.Clave)), N''), N'')   AS Clave,
        {codProv}                                                                AS CodigoProveedor,
        COALESCE(NULLIF(LTRIM(RTRIM(ar.Nombre)), N''), NULLIF(LTRIM(RTRIM(d.Nombre)), N''), N'') AS Articulo,
        {uni}                                                                AS Unidad,
        CAST(ISNULL(d.CantidadSolicitada, 0) AS DECIMAL(18,4))                  AS Cantidad,
        CAST(ISNULL(d.PrecioUnitario, 0) AS DECIMAL(18,4))                      AS PrecioUnitario,
        CAST(ISNULL(d.Subtotal, 0) AS DECIMAL(18,2))                            AS Importe
FROM    dbo.OrdenesCompra oc
JOIN    dbo.OrdenesCompraDetalle d ON d.IdOrdenCompra = oc.IdOrdenCompra
LEFT JOIN dbo.Almacenes  al ON al.IdAlmacen  = oc.IdAlmacen
LEFT JOIN dbo.Tiendas    t  ON t.IdTienda    = al.IdTienda
LEFT JOIN dbo.Proveedores p ON p.IdProveedor = oc.IdProveedor
LEFT JOIN dbo.Articulos  ar ON ar.IdArticulo = d.IdArticulo{joinUni}
WHERE   ISNULL(oc.Estatus, N'') IN ({est})
  AND   ISNULL(d.CantidadSolicitada, 0) > 0{ReporteFiltros.InClause("oc.IdProveedor", proveedores)}{whereBarra}";
    }

    /// <summary>
    /// Adds one NVarChar(20) parameter per value, named with ParamEstatus from 0 up, to match the
    /// placeholders Consulta wrote for the same count. With an empty list no parameters are added.
    /// </summary>
    internal static void AgregarEstatus(SqlCommand cmd, IReadOnlyList<string> estatus)
    {
        for (int i = 0; i < estatus.Count; i++)
            cmd.Parameters.Add(ParamEstatus(i), SqlDbType.NVarChar, 20).Value = estatus[i];
    }

    internal static List<RenglonOrdenCompra> Leer(SqlDataReader dr)
    {
        var lista = new List<RenglonOrdenCompra>();
        while (dr.Read())
        {
            // IdProveedor and IdTienda become null on DBNull, while a NULL IdAlmacen becomes 0.
            // The decimal columns are never NULL because the query wraps them in ISNULL.
            lista.Add(new RenglonOrdenCompra(
                Convert.ToInt32(dr["IdOrdenCompra"]),
                dr["Folio"] as string,
                dr["IdProveedor"] is DBNull ? null : Convert.ToInt32(dr["IdProveedor"]),
                dr["Proveedor"] as string,
                dr["IdTienda"] is DBNull ? null : Convert.ToInt32(dr["IdTienda"]),
                dr["Tienda"] as string,
                dr["IdAlmacen"] is DBNull ? 0 : Convert.ToInt32(dr["IdAlmacen"]),
                dr["Almacen"] as string,
                Convert.ToInt32(dr["IdArticulo"]),
                dr["Clave"] as string,
                dr["CodigoProveedor"] as string,
                dr["Articulo"] as string,
                dr["Unidad"] as string,
                Convert.ToDecimal(dr["Cantidad"]),
                Convert.ToDecimal(dr["PrecioUnitario"]),
                Convert.ToDecimal(dr["Importe"])));
        }
        return lista;
    }

    /// <summary>De qué depende una consulta, sin abrir la conexión.</summary>
    internal sealed record Esquema(string? Faltante, bool HayUnidad, bool HayAbreviatura, bool HayCodigoProveedor)
    {
        /// <summary>
        /// An Esquema from Evaluar either names what is missing, with every flag false, or has
        /// Faltante null and can be used by Consulta.
        /// </summary>
        public bool Disponible => Faltante == null;
    }
}
