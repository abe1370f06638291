/*
 * Builds the SQL for the production-order listing and adapts it to whichever optional tables and
 * columns exist. Leer probes the schema into an Esquema, and that Esquema decides what
 * ColumnasBarra and Consulta emit. ColumnasBarra maps the filter bar's columns onto the order
 * table, and Consulta assembles the SELECT, adding cost and posting-status columns only when they
 * are requested and present.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Consulta de ÓRDENES DE PRODUCCIÓN: una fila por orden con su artículo producido,
    /// cantidad planeada/producida, estado, costo (opcional), fechas y estado de su póliza.
    /// </summary>
    public static class OrdenesProduccionConsultaSql
    {
        /// <summary>
        /// The flags record whether the OrdenesProduccion table exists, whether it has an IdCaja
        /// column and whether the Polizas table exists.
        /// </summary>
        public sealed record Esquema(bool Tabla, bool IdCaja, bool Polizas);

        /// <summary>
        /// Columnas de la orden que usa la barra de filtros de movimientos.
        /// </summary>
        public static FiltroMovimientosColumnas ColumnasBarra(Esquema e) => new()
        {
            ColFecha = "o.FechaPlan",
            ColTienda = "o.IdTienda",
            ColAlmacen = "o.IdAlmacenInsumos",
            ColAlmacenDestino = "o.IdAlmacenPT",
            ColCaja = e.IdCaja ? "o.IdCaja" : null,
            ColCajero = "o.IdUsuario",
            // Una orden no tiene vendedor.
            ColVendedor = null,
        };

        /// <summary>
        /// Pass the caller's transaction when the connection has one open, because SqlCommand
        /// refuses to run on such a connection without it.
        /// </summary>
        public static Esquema Leer(SqlConnection cnn, SqlTransaction? trx = null)
        {
            const string sql = @"
                SELECT CASE WHEN OBJECT_ID(N'dbo.OrdenesProduccion','U') IS NULL THEN 0 ELSE 1 END,
                       CASE WHEN COL_LENGTH('dbo.OrdenesProduccion','IdCaja') IS NULL THEN 0 ELSE 1 END,
                       CASE WHEN OBJECT_ID(N'dbo.Polizas','U') IS NULL THEN 0 ELSE 1 END";
            using SqlCommand cmd = new(sql, cnn, trx);
            using SqlDataReader r = cmd.ExecuteReader();
            // The probe has no FROM clause, so it always returns exactly one row.
            r.Read();
            return new(r.GetInt32(0) == 1, r.GetInt32(1) == 1, r.GetInt32(2) == 1);
        }

        /// <summary>
        /// The caller's where text is appended right after "WHERE 1=1", so each condition must
        /// begin with AND. A null where adds nothing.
        /// </summary>
        public static string Consulta(Esquema e, bool verCostos, string where)
        {
            // The cost column carries its own trailing comma, so it can sit between Estado and
            // FechaPlan without breaking the list.
            string costo = verCostos ? "\n       o.CostoTotalReal         AS CostoTotal," : "";
            // «Sí» si hay póliza registrada sin contraasiento; «Falta» sólo para órdenes terminadas sin ella.
            const string modulo = "Produccion";
            const string origen = "OrdenProduccion";
            const string origenCancelacion = "CancelacionOrdenProduccion";
            // The returned text is a condition on alias p, which is spliced into each subquery
            // that names the Polizas table p.
            string abierta = PolizaLibroSql.SinContraAsiento("p");
            // For a Cancelada order this gives Reversada if a cancellation entry exists, Falta
            // reversa if an open registered entry remains, and blank otherwise. Any other order
            // gives Sí with an open registered entry, Falta if it is Terminada without one, and
            // blank otherwise. A NULL Estatus counts as Registrada.
            string polizas = e.Polizas
                ? $@",
       CASE WHEN o.Estado = N'Cancelada' THEN
                 CASE WHEN EXISTS (SELECT 1 FROM dbo.Polizas p
                                    WHERE p.Modulo = N'{modulo}' AND p.Origen = N'{origenCancelacion}'
                                      AND p.IdDocumento = o.IdOrden) THEN N'Reversada'
                      WHEN EXISTS (SELECT 1 FROM dbo.Polizas p
                                    WHERE p.Modulo = N'{modulo}' AND p.Origen = N'{origen}'
                                      AND p.IdDocumento = o.IdOrden
                                      AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
                                      AND {abierta}) THEN N'Falta reversa'
                      ELSE N'' END
            WHEN EXISTS (SELECT 1 FROM dbo.Polizas p
                          WHERE p.Modulo = N'{modulo}' AND p.Origen = N'{origen}'
                            AND p.IdDocumento = o.IdOrden
                            AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
                            AND {abierta}) THEN N'Sí'
            WHEN o.Estado = N'Terminada' THEN N'Falta'
            ELSE N'' END              AS Poliza"
                : "";
            // The LEFT JOIN keeps orders whose article row is missing, with null ClavePT and
            // ProductoTerminado. Rows come newest first by IdOrden.
            return $@"
SELECT o.IdOrden                AS Id,
       o.Folio                  AS Folio,
       a.Clave                  AS ClavePT,
       a.Nombre                 AS ProductoTerminado,
       o.CantidadPlaneada       AS Planeada,
       o.CantidadProducida      AS Producida,
       o.Estado                 AS Estado,{costo}
       o.FechaPlan              AS FechaPlan,
       o.FechaFin               AS FechaFin{polizas}
FROM dbo.OrdenesProduccion o
LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT
WHERE 1=1{where ?? ""}
ORDER BY o.IdOrden DESC";
        }

    }
}
