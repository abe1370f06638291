/*
 * Builds the SQL for the uninvoiced sales query against a database whose optional tables and
 * columns vary. Esquema.Detectar probes each optional object once, and its flags decide which
 * filter expressions Columnas hands to the filter bar and which SELECT expressions and joins
 * ConstruirSql emits. A constant stands in for each missing column, so the base result columns
 * stay fixed. ConstruirSql then appends the caller's filter fragments and drops invoiced sales
 * through an anti-join.
 */
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using IxriZo.CFDI;
using Microsoft.Data.SqlClient;
using System;

namespace IxriZo.Consultas.Ventas
{
    public sealed partial class FrmNotasNoFacturadas
    {
        /// <summary>
        /// Tablas y columnas opcionales presentes en la base de datos. En bases
        /// antiguas pueden faltar, así que cada una se toma en el SELECT
        /// únicamente si existe.
        /// </summary>
        internal sealed class Esquema
        {
            public IxriZo.Core.Fiscal.EsquemaFacturacion Facturacion { get; init; }
            public bool Hora          { get; init; }
            public bool Saldo         { get; init; }
            public bool Cancelada     { get; init; }
            public bool Tienda        { get; init; }
            public bool TiendasNombre { get; init; }
            public bool Caja          { get; init; }
            public bool Almacen       { get; init; }
            public bool CajasAlmacen  { get; init; }
            public bool Usuario       { get; init; }
            public bool Vendedor      { get; init; }

            /// <summary>
            /// Facturacion is probed further only when dbo.Facturas exists; otherwise a default
            /// EsquemaFacturacion is used. For TiendasNombre and CajasAlmacen, the &amp;&amp; skips
            /// the column probe when the table itself is missing.
            /// </summary>
            internal static Esquema Detectar(SqlConnection cnn, SqlTransaction? trx) => new()
            {
                Facturacion = HasTabla(cnn, trx, "Facturas")
                    ? IxriZo.CFDI.VentaFacturadaService.Detectar(cnn, trx)
                    : new IxriZo.Core.Fiscal.EsquemaFacturacion(),
                Hora          = HasColumna(cnn, trx, "Ventas", "Hora"),
                Saldo         = HasColumna(cnn, trx, "Ventas", "SaldoPendiente"),
                Cancelada     = HasColumna(cnn, trx, "Ventas", "Cancelada"),
                Tienda        = HasColumna(cnn, trx, "Ventas", "IdTienda"),
                TiendasNombre = HasTabla(cnn, trx, "Tiendas") && HasColumna(cnn, trx, "Tiendas", "Nombre"),
                Caja          = HasColumna(cnn, trx, "Ventas", "IdCaja"),
                Almacen       = HasColumna(cnn, trx, "Ventas", "IdAlmacen"),
                CajasAlmacen  = HasTabla(cnn, trx, "Cajas") && HasColumna(cnn, trx, "Cajas", "IdAlmacen"),
                Usuario       = HasColumna(cnn, trx, "Ventas", "IdUsuario"),
                Vendedor      = HasColumna(cnn, trx, "Ventas", "IdVendedor"),
            };

            /// <summary>
            /// COL_LENGTH returns NULL when either the table or the column is missing, so both
            /// cases give false, and a null scalar also reads as 0. The name is always prefixed
            /// with dbo, so a table in another schema counts as absent.
            /// </summary>
            internal static bool HasColumna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }

            /// <summary>
            /// OBJECT_ID with type 'U' matches only user tables, so a view named dbo.&lt;tabla&gt;
            /// yields false.
            /// </summary>
            internal static bool HasTabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@o, 'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        /// <summary>
        /// Columna y JOIN del almacén de una venta (alias "v", cajas "cjv").
        /// Null si la venta no trae almacén.
        /// </summary>
        internal static (string Cols, string Join)? AlmacenDeLaVenta(Esquema e)
            => FacturasClienteSql.AlmacenDeVenta(e.Almacen, e.Caja, e.CajasAlmacen, "v", "cjv");

        /// <summary>
        /// Each expression is null when Ventas lacks that column. conAlmacen lets the caller leave
        /// out the warehouse expression even when the schema supports one.
        /// </summary>
        internal static FiltroMovimientosColumnas Columnas(Esquema e, bool conAlmacen) => new()
        {
            ColFecha    = "v.Fecha",
            ColTienda   = e.Tienda   ? "v.IdTienda"  : null,
            ColAlmacen  = conAlmacen ? AlmacenDeLaVenta(e)?.Cols : null,
            ColCaja     = e.Caja     ? "v.IdCaja"    : null,
            ColCajero   = e.Usuario  ? "v.IdUsuario" : null,
            ColVendedor = e.Vendedor ? "v.IdVendedor": null,
        };

        /// <summary>
        /// Arma la consulta de ventas no canceladas que no figuran entre las
        /// ventas facturadas (<see cref="IxriZo.Core.Fiscal.VentaFacturada.ConsultaFacturados"/>).
        /// </summary>
        internal static string ConstruirSql(Esquema e, string whereBarra,
            string selectTipo, string whereTipo)
        {
            // Style 108 renders the time as hh:mi:ss. Without a Hora column, an empty string keeps
            // the Hora result column present.
            string selHora = e.Hora ? "CONVERT(VARCHAR(8), v.Hora, 108)" : "''";
            string selSaldo = e.Saldo ? "ISNULL(v.SaldoPendiente,0)" : "0";
            // This gives WHERE a body to which whereBarra, whereFac and whereTipo are appended
            // verbatim, so each must be empty or begin with AND.
            string whereVentas = e.Cancelada ? "ISNULL(v.Cancelada,0) = 0" : "1 = 1";
            // The Tiendas join matches on v.IdTienda, so the store name needs both the Ventas
            // column and Tiendas.Nombre.
            bool tiendasNombre = e.Tienda && e.TiendasNombre;
            string selTienda = tiendasNombre
                ? "ISNULL(LTRIM(RTRIM(tv.Nombre)), N'')"
                : "N''";
            string joinTdaNom = tiendasNombre ? "\nLEFT JOIN dbo.Tiendas tv ON tv.IdTienda = v.IdTienda" : string.Empty;
            // Unlike the filter expression in Columnas, this join is emitted whenever the schema
            // supports a warehouse, whether or not one is selected.
            string joinAlm = AlmacenDeLaVenta(e)?.Join ?? string.Empty;

            // vnf is the set of invoiced sales. LEFT JOIN plus IS NULL keeps only sales with no
            // match, and a sale listed several times in vnf is still dropped rather than
            // duplicated. With neither a link nor a flag detected, nothing is excluded, and every
            // non-cancelled sale that passes the filters is listed.
            bool facturadoAlgo = e.Facturacion.AlgunaLiga || e.Facturacion.BanderaVenta;
            string joinFac = facturadoAlgo
                ? "\nLEFT JOIN (" + IxriZo.Core.Fiscal.VentaFacturada.ConsultaFacturados(e.Facturacion, true) +
                  ") vnf ON vnf.IdVenta = v.IdVenta"
                : string.Empty;
            string whereFac = facturadoAlgo ? "\n  AND vnf.IdVenta IS NULL" : string.Empty;

            // selectTipo follows SaldoPendiente directly, so it must be empty or begin with a
            // comma. Rows come newest first, with IdVenta breaking ties within the same date.
            return $@"
SELECT
    v.Folio                                        AS Folio,
    v.Fecha                                        AS Fecha,
    {selHora}                                      AS Hora,
    {selTienda}                                    AS Tienda,
    ISNULL(c.Nombre, N'PÚBLICO EN GENERAL')        AS Cliente,
    ISNULL(v.Subtotal,0)                           AS Subtotal,
    ISNULL(v.Descuento,0)                          AS Descuento,
    ISNULL(v.IVA,0)                                AS IVA,
    ISNULL(v.Total,0)                              AS Total,
    {selSaldo}                                     AS SaldoPendiente{selectTipo}
FROM dbo.Ventas v
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente{joinTdaNom}{joinAlm}{joinFac}
WHERE {whereVentas}{whereBarra}{whereFac}{whereTipo}
ORDER BY v.Fecha DESC, v.IdVenta DESC";
        }
    }
}
