using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Consultas;

namespace IxriZo.Produccion {
    /// <summary>
    /// <b>Lo producido, agrupado por documento.</b> Arma los textos SQL del reporte de producción:
    /// los documentos, sus renglones (las órdenes que los forman), lo producido y lo consumido por
    /// artículo, y las columnas con las que se filtra.
    /// </summary>
    internal static class ProduccionDocumentoConsultaSql {

        /// <summary>En qué fuente vive cada parte del dato.</summary>
        internal const string OrigenRegistro = "Registro de producción", OrigenOrden = "Orden de producción";
        /// <summary>El prefijo de la clave con que se identifica cada documento.</summary>
        internal const string TipoRegistro = "PR", TipoOrden = "P";
        internal const string EstadoAplicado = "Aplicado";
        /// <summary>El nombre de la relación maestro-detalle entre la tabla y sus productos.</summary>
        internal const string Relacion = "Productos";

        // Lo que CUENTA como producción: la orden Terminada, o la Cancelada que sí llegó a producir algo.
        private const string Aplicada  = "o.Estado IN (N'Terminada', N'Cancelada') AND (o.Estado = N'Terminada' OR ISNULL(o.CantidadProducida, 0) > 0)";
        private const string Terminada = "o.Estado = N'Terminada'";

        // El nombre del artículo; si Nombre viene en blanco se usa la Descripcion.
        private const string NombreArticulo = "ISNULL(NULLIF(a.Nombre, N''), ISNULL(a.Descripcion, N''))";

        /// <summary>
        /// Revisa qué hay en la BD: si existe <b>OrdenesProduccion</b>, si existen
        /// <b>DocumentosProduccion</b> y <c>OrdenesProduccion.IdDocumentoProduccion</c>, y si la orden
        /// lleva <c>IdCaja</c>; además, la expresión de la unidad del artículo.
        /// </summary>
        internal static Esquema Sondear(SqlConnection cnn, SqlTransaction trx = null) {
            bool hayOrdenes, hayDocumentos, hayIdCaja;
            using (var cmd = new SqlCommand(@"
                SELECT CASE WHEN OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NULL THEN 0 ELSE 1 END,
                       CASE WHEN OBJECT_ID(N'dbo.DocumentosProduccion', N'U') IS NOT NULL
                             AND COL_LENGTH('dbo.OrdenesProduccion', 'IdDocumentoProduccion') IS NOT NULL THEN 1 ELSE 0 END,
                       CASE WHEN COL_LENGTH('dbo.OrdenesProduccion', 'IdCaja') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            using (var dr = cmd.ExecuteReader()) {
                // The probe SELECT has no FROM, so it always returns exactly one row.
                dr.Read();
                hayOrdenes    = dr.GetInt32(0) == 1;
                hayDocumentos = dr.GetInt32(1) == 1;
                hayIdCaja     = dr.GetInt32(2) == 1;
            }
            // The unit expression is built for the aliases "a" and "un". Every query here joins
            // Articulos as a to match.
            var (unidad, joinUnidad) = DocumentoProduccionService.ExpresionUnidad(cnn, trx, "a", "un");
            return new Esquema(hayOrdenes, hayDocumentos, hayIdCaja, unidad, joinUnidad);
        }

        /// <summary>
        /// Las columnas que filtra el form reutilizable. La <b>Fecha</b> es la del documento o, sin él,
        /// la de fin de la orden; la Tienda y el Cajero son los del documento cuando lo hay.
        /// </summary>
        internal static FiltroMovimientosColumnas Columnas(bool hayIdCaja, bool hayDocumentos = true)
            => Columnas(hayIdCaja, hayDocumentos, colFecha: Fecha(hayDocumentos));

        internal static FiltroMovimientosColumnas Columnas(Esquema esquema)
            => Columnas(esquema.HayIdCaja, esquema.HayDocumentos);

        internal static FiltroMovimientosColumnas ColumnasSinFecha(Esquema esquema)
            => Columnas(esquema.HayIdCaja, esquema.HayDocumentos, colFecha: $"COALESCE({Fecha(esquema.HayDocumentos)}, @desde)");

        private static FiltroMovimientosColumnas Columnas(bool hayIdCaja, bool hayDocumentos, string colFecha)
            => new FiltroMovimientosColumnas {
                ColFecha   = colFecha,
                ColTienda  = hayDocumentos ? "COALESCE(d.IdTienda, o.IdTienda)" : "o.IdTienda",
                ColAlmacen = "o.IdAlmacenInsumos",
                ColAlmacenDestino = "o.IdAlmacenPT",
                ColCaja    = ExpresionCaja(hayIdCaja, hayDocumentos),
                ColCajero  = hayDocumentos ? "COALESCE(d.IdUsuario, o.IdUsuario)" : "o.IdUsuario",
                ColVendedor = null
            };

        private static string Fecha(bool hayDocumentos)
            => hayDocumentos ? "COALESCE(d.Fecha, o.FechaFin)" : "o.FechaFin";

        // La caja del documento manda cuando lo hay.
        private static string ExpresionCaja(bool hayIdCaja, bool hayDocumentos)
            => hayDocumentos
                ? (hayIdCaja ? "COALESCE(d.IdCaja, o.IdCaja)" : "d.IdCaja")
                : (hayIdCaja ? "o.IdCaja" : null);

        /// <summary>Qué regla junta en una fila lo que es el mismo documento de producción: sin
        /// documento cada orden es su propia fila.</summary>
        private static string ClaveDocumento(bool hayDocumentos)
            => hayDocumentos
                ? $"CASE WHEN d.IdDocumentoProduccion IS NULL THEN N'{TipoOrden}:' + CONVERT(NVARCHAR(20), o.IdOrden) ELSE N'{TipoRegistro}:' + CONVERT(NVARCHAR(20), d.IdDocumentoProduccion) END"
                : $"N'{TipoOrden}:' + CONVERT(NVARCHAR(20), o.IdOrden)";
        private static string JoinDocumento(bool hayDocumentos)
            => hayDocumentos ? "\nLEFT JOIN dbo.DocumentosProduccion d ON d.IdDocumentoProduccion = o.IdDocumentoProduccion" : "";

        // El costo de insumos de cada orden y, con documento, lo que se excluye porque los insumos
        // salieron de lo producido dentro del mismo documento: todo el costo cuando lo consumido no
        // pasa de lo producido, y la parte proporcional cuando sí.
        private static string CostoNetoDelDocumento(bool hayDocumentos, string where)
        {
            // This is the input cost of each single order. SeleccionCostoNeto sums it over all
            // orders grouped into the row.
            string cost_total = @"
OUTER APPLY (SELECT SUM(ISNULL(i.CostoTotal, 0)) AS Total
               FROM dbo.OrdenProduccionInsumos i
              WHERE i.IdOrden = o.IdOrden) ci";
            // Without documents there is nothing to share between orders, so the cost is just the
            // input total.
            if (!hayDocumentos) return cost_total;

            // Exclusion is computed per input article that the same document also produces. If all
            // of it was consumed (consumed ≤ produced), its whole cost is excluded; otherwise only
            // the produced share is. Example: 10 units consumed costing 50 and 4 produced gives 50
            // × 4 / 10 = 20 excluded. Articles consumed but never produced inside the document are
            // never excluded.
            string parcel = $@"
CROSS APPLY (SELECT o.IdDocumentoProduccion AS IdDocumento) od
OUTER APPLY (SELECT SUM(CASE WHEN c.Consumido <= p.Producido THEN c.Costo
                             ELSE c.Costo * p.Producido / c.Consumido END) AS Excluido
               FROM (SELECT i.IdArticuloInsumo AS IdArticulo,
                            SUM(ISNULL(i.CantidadConsumida, 0)) AS Consumido, SUM(ISNULL(i.CostoTotal, 0)) AS Costo
                       FROM dbo.OrdenProduccionInsumos i
                       JOIN dbo.OrdenesProduccion o ON o.IdOrden = i.IdOrden
                       LEFT JOIN dbo.DocumentosProduccion d ON d.IdDocumentoProduccion = o.IdDocumentoProduccion
                      WHERE o.IdDocumentoProduccion = od.IdDocumento AND {Aplicada}{where ?? string.Empty}
                      GROUP BY i.IdArticuloInsumo) c
               JOIN (SELECT o.IdArticuloPT AS IdArticulo, SUM(ISNULL(o.CantidadProducida, 0)) AS Producido
                       FROM dbo.OrdenesProduccion o
                       LEFT JOIN dbo.DocumentosProduccion d ON d.IdDocumentoProduccion = o.IdDocumentoProduccion
                      WHERE o.IdDocumentoProduccion = od.IdDocumento AND {Aplicada}{where ?? string.Empty}
                      GROUP BY o.IdArticuloPT) p ON p.IdArticulo = c.IdArticulo
              WHERE c.Consumido > 0) ex";

            return cost_total + parcel;
        }

        private static string SeleccionCostoNeto(bool hayDocumentos)
            => hayDocumentos
                ? "SUM(ISNULL(ci.Total, 0)) - ISNULL(MAX(ex.Excluido), 0)"
                : "SUM(ISNULL(ci.Total, 0))";

        /// <summary>Lo producido, agrupado por documento: la tabla maestro del reporte.</summary>
        internal static string PorDocumento(
                string where, bool verCostos, bool hayIdCaja, bool hayDocumentos = true)
            => PorDocumento(where, verCostos
                , new Esquema(true, hayDocumentos, hayIdCaja));

        internal static string RenglonesDeDocumentos(
            string where, bool verCostos, bool hayIdCaja, bool hayDocumentos = true)
            => RenglonesDeDocumentos(where, verCostos
                , new Esquema(true, hayDocumentos, hayIdCaja));

        internal static string Producido(string where, bool verCostos, bool hayIdCaja, bool hayDocumentos = true)
            => Producido(where, verCostos
                , new Esquema(true, hayDocumentos, hayIdCaja));

        internal static string Consumido(string where, bool verCostos, bool hayIdCaja, bool hayDocumentos = true)
            => Consumido(where, verCostos
                , new Esquema(true, hayDocumentos, hayIdCaja));

        internal static string PorDocumento(
            string where, bool verCostos, Esquema esquema) {
            bool hayDocumentos = esquema.HayDocumentos;
            bool hayIdCaja = esquema.HayIdCaja;
            string clave = ClaveDocumento(hayDocumentos);
            string idDocumento, sinDocumento;
            if (hayDocumentos) {
                // All orders in a document group share the same d row, so MAX just picks that
                // value. For a group made of a lone order it yields NULL, which is what marks "no
                // document".
                idDocumento = "MAX(d.IdDocumentoProduccion)";
                sinDocumento = "MAX(d.IdDocumentoProduccion) IS NULL";
            } else {
                idDocumento = "CAST(NULL AS INT)";
                // Without documents every group is a single order, so every row is typed and
                // sourced as an order.
                sinDocumento = "1 = 1";
            }

            // La caja, aunque la columna no exista.
            string caja = ExpresionCaja(hayIdCaja, hayDocumentos);
            // A typed NULL keeps the IdCaja column present even when no register column exists.
            // CompletarCajas then finds the column and leaves Caja blank.
            string sinCaja = caja != null ? $"MAX({caja})" : "CAST(NULL AS INT)";

            string tienda   = hayDocumentos ? "COALESCE(d.IdTienda, o.IdTienda)" : "o.IdTienda";
            string cajero   = hayDocumentos ? "COALESCE(d.IdUsuario, o.IdUsuario)" : "o.IdUsuario";
            string costoSel = verCostos ? $@"
       {SeleccionCostoNeto(hayDocumentos)} AS Costo,"        : "";
            string costoJoin = verCostos ? CostoNetoDelDocumento(hayDocumentos, where) : "";

            return $@"
SELECT {clave}                                          AS Clave,
       CASE WHEN {sinDocumento} THEN N'{TipoOrden}' ELSE N'{TipoRegistro}' END AS Tipo,
       {idDocumento}                                           AS IdDocumento,
       CASE WHEN {sinDocumento} THEN MIN(o.IdOrden) END       AS IdOrden,
       {(hayDocumentos ? "ISNULL(MAX(d.Folio), MIN(o.Folio))" : "MIN(o.Folio)")}                                           AS Documento,
       {(hayDocumentos ? "ISNULL(MAX(d.Fecha), MAX(o.FechaFin))" : "MAX(o.FechaFin)")}                                           AS Fecha,
       MAX(t.Nombre)                                     AS Tienda,
       {sinCaja}                                            AS IdCaja,
       MAX(ai.Nombre)                                    AS AlmacenInsumos,
       MAX(ap.Nombre)                                    AS AlmacenPT,
       COUNT(DISTINCT o.IdArticuloPT)                    AS Productos,{costoSel}
       MAX(ISNULL(NULLIF(LTRIM(RTRIM(u.Nombre)), N''), ISNULL(u.Usuario, N''))) AS Quien,
       {(hayDocumentos ? "ISNULL(MAX(d.Estado), MAX(o.Estado))" : "MAX(o.Estado)")}                                          AS Estado,
       CASE WHEN {sinDocumento} THEN N'{OrigenOrden}' ELSE N'{OrigenRegistro}' END AS Origen,
       CASE WHEN {(hayDocumentos ? "ISNULL(MAX(d.Estado), MAX(o.Estado))" : "MAX(o.Estado)")} IN (N'Cancelado', N'Cancelada') THEN 0 ELSE 1 END AS Vigente
FROM dbo.OrdenesProduccion o{JoinDocumento(hayDocumentos)}{costoJoin}
LEFT JOIN dbo.Tiendas t    ON t.IdTienda   = {tienda}
LEFT JOIN dbo.Almacenes ai ON ai.IdAlmacen = o.IdAlmacenInsumos
LEFT JOIN dbo.Almacenes ap ON ap.IdAlmacen = o.IdAlmacenPT
LEFT JOIN dbo.Usuarios u   ON u.IdUsuario  = {cajero}
WHERE {Aplicada}{where ?? string.Empty}
GROUP BY {clave}
ORDER BY {(hayDocumentos ? "ISNULL(MAX(d.Fecha), MAX(o.FechaFin))" : "MAX(o.FechaFin)")} DESC, {(hayDocumentos ? "ISNULL(MAX(d.Folio), MIN(o.Folio))" : "MIN(o.Folio)")} DESC";
        }

        /// <summary>Los renglones que bajan de cada fila por <see cref="Relacion"/>: las órdenes que
        /// arman el documento. El costo del renglón es el de su orden.</summary>
        internal static string RenglonesDeDocumentos(string where, bool verCostos, Esquema esquema) {
            bool hayDocumentos = esquema.HayDocumentos;
            // A null result Tipo counts as finished product. MAX keeps the subquery scalar if an
            // order has several PT rows.
            string costoSel = verCostos ? $@"
       (SELECT MAX(x.CostoUnitario) FROM dbo.OrdenProduccionResultados x
         WHERE x.IdOrden = o.IdOrden AND ISNULL(x.Tipo, N'PT') = N'PT') AS CostoUnitario,
       ISNULL(o.CostoTotalReal, 0)                       AS Costo,"               : "";
            return $@"
SELECT {ClaveDocumento(hayDocumentos)}                  AS Clave,
       o.IdOrden                                         AS IdOrden,
       o.Folio                                           AS FolioOrden,
       ISNULL(a.Clave, N'')                              AS ClaveArticulo,
       {NombreArticulo}                                  AS Producto,
       ISNULL(o.CantidadProducida, 0)                    AS Cantidad,
       {esquema.Unidad}                                  AS Unidad,{costoSel}
       o.Estado                                          AS Estado
FROM dbo.OrdenesProduccion o{JoinDocumento(hayDocumentos)}
LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT{esquema.JoinUnidad}
WHERE {Aplicada}{where ?? string.Empty}
ORDER BY o.IdOrden";
        }

        /// <summary>
        /// Lo producido por las órdenes terminadas, por artículo. Con costos va el costo real y el
        /// unitario (costo ÷ cantidad).
        /// </summary>
        internal static string Producido(string where, bool verCostos, Esquema esquema) {
            string costoSel = verCostos ? $@"
       SUM(ISNULL(o.CostoTotalReal, 0))                  AS Costo,
       CASE WHEN SUM(ISNULL(o.CantidadProducida, 0)) > 0
            THEN CONVERT(DECIMAL(18, 4), SUM(ISNULL(o.CostoTotalReal, 0)) / SUM(ISNULL(o.CantidadProducida, 0))) END AS CostoUnitario,"
                                        : "";
            return $@"
SELECT MAX(ISNULL(a.Clave, N''))                          AS Clave,
       MAX({NombreArticulo})                            AS Articulo,
       SUM(ISNULL(o.CantidadProducida, 0))               AS Cantidad,
       MAX({esquema.Unidad})                             AS Unidad,
       COUNT(DISTINCT {ClaveDocumento(esquema.HayDocumentos)}) AS Documentos,{costoSel}
       o.IdArticuloPT                                    AS IdArticuloProducido
FROM dbo.OrdenesProduccion o{JoinDocumento(esquema.HayDocumentos)}
LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT{esquema.JoinUnidad}
WHERE {Terminada}{where ?? string.Empty}
GROUP BY o.IdArticuloPT
ORDER BY MAX({NombreArticulo}), o.IdArticuloPT";
        }

        /// <summary>
        /// Lo consumido por las órdenes terminadas, por artículo, con el mismo filtro.
        /// </summary>
        internal static string Consumido(string where, bool verCostos, Esquema esquema) {
            string costoSel = verCostos ? $@"
       SUM(ISNULL(i.CostoTotal, 0))                      AS Costo,
       CASE WHEN SUM(ISNULL(i.CantidadConsumida, 0)) > 0
            THEN CONVERT(DECIMAL(18, 4), SUM(ISNULL(i.CostoTotal, 0)) / SUM(ISNULL(i.CantidadConsumida, 0))) END AS CostoUnitario,"
                                        : "";
            return $@"
SELECT MAX(ISNULL(a.Clave, N''))                          AS Clave,
       MAX({NombreArticulo})                            AS Articulo,
       SUM(ISNULL(i.CantidadConsumida, 0))               AS Cantidad,
       MAX({esquema.Unidad})                             AS Unidad,
       COUNT(DISTINCT {ClaveDocumento(esquema.HayDocumentos)}) AS Documentos,{costoSel}
       i.IdArticuloInsumo                                AS IdArticuloConsumido
FROM dbo.OrdenProduccionInsumos i
JOIN dbo.OrdenesProduccion o ON o.IdOrden = i.IdOrden{JoinDocumento(esquema.HayDocumentos)}
LEFT JOIN dbo.Articulos a ON a.IdArticulo = i.IdArticuloInsumo{esquema.JoinUnidad}
WHERE {Terminada}{where ?? string.Empty}
GROUP BY i.IdArticuloInsumo
ORDER BY MAX({NombreArticulo}), i.IdArticuloInsumo";
        }

        internal static string SinFecha(string where, Esquema esquema)
            => $@"
SELECT COUNT(*)
FROM dbo.OrdenesProduccion o{JoinDocumento(esquema.HayDocumentos)}
WHERE {Terminada} AND {Fecha(esquema.HayDocumentos)} IS NULL{where ?? string.Empty}";

        /// <summary>La caja de cada documento, por su nombre, tomada del catálogo de cajas.</summary>
        internal static void CompletarCajas(SqlConnection cnn, SqlTransaction trx, DataTable dt) {
            // La columna está siempre, aunque quede en blanco.
            if (!dt.Columns.Contains("Caja")) dt.Columns.Add("Caja", typeof(string));
            // With no IdCaja column or no rows, Caja stays as an empty column.
            if (!dt.Columns.Contains("IdCaja") || dt.Rows.Count == 0) return;

            bool alguna = false;
            foreach (DataRow r in dt.Rows) {
                if (r["IdCaja"] != DBNull.Value) { alguna = true; break; }
            }
            // Skips reading the catalog when no row has a register.
            if (!alguna) return;   // sin caja — la columna queda en blanco.

            IReadOnlyList<CajaDelCatalogo> catalogo = CatalogoCajas.Listar(cnn, trx, false, out bool huboError);
            // A failed catalog read stops the report, rather than showing every register as
            // missing.
            if (huboError)
                throw new InvalidOperationException("No se pudo leer el catálogo de cajas para nombrar la caja de cada documento.");
            var porClave = new Dictionary<int, string>();
            // If the catalog repeats an id, the last name wins.
            foreach (CajaDelCatalogo c in catalogo) porClave[c.IdCaja] = c.Nombre;

            foreach (DataRow r in dt.Rows) {
                if (r["IdCaja"] == DBNull.Value) continue;
                // Convert accepts whatever numeric type the reader gave the column.
                int id = Convert.ToInt32(r["IdCaja"]);
                r["Caja"] = porClave.TryGetValue(id, out string nombre)
                    ? nombre
                    : $"Caja con clave {id} (ya no está en el catálogo de cajas)";
            }
        }

        /// <summary>
        /// El <see cref="DataSet"/> con la tabla de documentos, sus productos y la relación
        /// <see cref="Relacion"/> que los enlaza por <c>Clave</c>.
        /// </summary>
        internal static DataSet Armar(DataTable documentos, DataTable productos) {
            // The table names are set before the tables go into the DataSet. The child table
            // shares its name with the relation.
            documentos.TableName = "Documentos";
            productos.TableName  = Relacion;

            var ds = new DataSet("ProduccionPorDocumento") { Tables = { documentos, productos } };

            ds.Relations.Add(new DataRelation(Relacion,
                documentos.Columns["Clave"], productos.Columns["Clave"],
                /* createConstraints */ false));
            return ds;
        }

        /// <summary>Qué tablas y columnas hay en la BD, y cómo se toma la unidad del artículo.</summary>
        internal readonly record struct Esquema(
            bool HayOrdenes, bool HayDocumentos, bool HayIdCaja,
            string UnidadSeleccion = null, string UnidadJoin = null) {

            /// <summary>
            /// The fallback keeps a typed, empty Unidad column when no unit expression was found.
            /// </summary>
            public string Unidad
                => !string.IsNullOrWhiteSpace(UnidadSeleccion) ? UnidadSeleccion : "CAST(N'' AS NVARCHAR(50))";

            /// <summary>
            /// A null join becomes empty text so it can be appended to the FROM clause directly.
            /// </summary>
            public string JoinUnidad => UnidadJoin ?? "";
        }
    }
}
