/*
 * Builds a draft purchase order from whatever a production order still needs of its input
 * materials. GenerarOrdenCompra calls InsumosParaComprar for the pending quantities, optionally
 * narrowed to one stage, and ContextoOrden for the order's folio, destination warehouse and stage
 * name. It then passes the lines to OrdenCompraService.Guardar and reads back the folio assigned
 * to the new purchase order. Each query opens its own connection. The two read helpers log errors
 * and return empty or default values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Compras;
using IxriZo.Configuracion;

namespace IxriZo.Produccion
{
    public static class ProduccionComprasService
    {
        /// <summary>
        /// One pending input line; Cantidad is planned minus consumed quantity, not the full
        /// planned amount.
        /// </summary>
        public sealed class InsumoCompra
        {
            public int IdArticulo { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal Cantidad { get; set; }
            public decimal CostoUnitario { get; set; }
        }

        /// <summary>
        /// A nonpositive idOrden returns an empty list without touching the database. On any
        /// exception the error is logged and the rows read so far are returned.
        /// </summary>
        public static List<InsumoCompra> InsumosParaComprar(int idOrden, int idEtapa)
        {
            var lista = new List<InsumoCompra>();
            if (idOrden <= 0) return lista;
            try
            {
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("InsumosParaComprar"))
                {
                    // The stage filter is used only when the schema actually has the IdEtapa
                    // column; otherwise the stage argument is ignored.
                    bool tieneIdEtapaIns = ColumnaExiste(cnn, "OrdenProduccionInsumos", "IdEtapa");
                    bool filtrarPorEtapa = idEtapa > 0 && tieneIdEtapaIns;

                    bool hayPorEtapa = false;
                    // If the stage has no input rows, hayPorEtapa stays false and the whole
                    // order's pending inputs are returned. For example, idEtapa 3 with no rows for
                    // stage 3 yields every stage's lines rather than none.
                    if (filtrarPorEtapa)
                    {
                        using var ck = new SqlCommand("SELECT COUNT(*) FROM dbo.OrdenProduccionInsumos WHERE IdOrden=@o AND IdEtapa=@e", cnn);
                        ck.Parameters.AddWithValue("@o", idOrden);
                        ck.Parameters.AddWithValue("@e", idEtapa);
                        hayPorEtapa = Convert.ToInt32(ck.ExecuteScalar() ?? 0) > 0;
                    }

                    // @e is added below only when this clause references it.
                    string where = hayPorEtapa ? " AND i.IdEtapa=@e" : "";
                    // Nombre falls back to Descripcion when it is null or empty. The LEFT JOIN
                    // keeps inputs whose article row is missing, giving them an empty Clave and
                    // Nombre. The remainder expression is repeated in WHERE because the Cant alias
                    // cannot be used there.
                    using var cmd = new SqlCommand($@"
                    SELECT i.IdArticuloInsumo,
                           ISNULL(a.Clave,'') AS Clave,
                           ISNULL(NULLIF(a.Nombre,''), ISNULL(a.Descripcion,'')) AS Nombre,
                           (ISNULL(i.CantidadPlaneada,0) - ISNULL(i.CantidadConsumida,0)) AS Cant,
                           ISNULL(i.CostoUnitario,0) AS CU
                    FROM dbo.OrdenProduccionInsumos i
                    LEFT JOIN dbo.Articulos a ON a.IdArticulo = i.IdArticuloInsumo
                    WHERE i.IdOrden=@o AND (ISNULL(i.CantidadPlaneada,0) - ISNULL(i.CantidadConsumida,0)) > 0{where}
                    ORDER BY Nombre", cnn);
                    cmd.Parameters.AddWithValue("@o", idOrden);
                    if (hayPorEtapa) cmd.Parameters.AddWithValue("@e", idEtapa);

                    using var rd = cmd.ExecuteReader();
                    // Cantidad is rounded to four decimals, away from zero, so 1.23455 becomes
                    // 1.2346.
                    while (rd.Read())
                        lista.Add(new InsumoCompra
                        {
                            IdArticulo = Convert.ToInt32(rd["IdArticuloInsumo"]),
                            Clave = rd["Clave"]?.ToString() ?? "",
                            Nombre = rd["Nombre"]?.ToString() ?? "",
                            Cantidad = Math.Round(Convert.ToDecimal(rd["Cant"]), 4, MidpointRounding.AwayFromZero),
                            CostoUnitario = Convert.ToDecimal(rd["CU"])
                        });
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ProduccionCompras.InsumosParaComprar] " + ex.Message); }
            return lista;
        }

        /// <summary>
        /// Returns the new purchase order id and sets folioOc to its folio. It throws
        /// InvalidOperationException when nothing is pending, which also happens when
        /// InsumosParaComprar swallowed a database error.
        /// </summary>
        public static int GenerarOrdenCompra(int idOrden, int idEtapa, int idProveedor, out string folioOc)
        {
            folioOc = "";
            var insumos = InsumosParaComprar(idOrden, idEtapa);
            if (insumos.Count == 0)
                throw new InvalidOperationException("No hay insumos pendientes por comprar en esta etapa.");

            var (folioOrden, idAlmDestino, nombreEtapa) = ContextoOrden(idOrden, idEtapa);

            // The purchase price of each line is the production input's recorded unit cost.
            var lineas = insumos.Select(i => new OrdenCompraLinea
            {
                IdArticulo = i.IdArticulo,
                Clave = i.Clave,
                Nombre = i.Nombre,
                CantidadSolicitada = i.Cantidad,
                PrecioUnitario = i.CostoUnitario
            }).ToList();

            // With folio F1 and stage Corte the note reads "Producción F1 · etapa Corte". Without
            // a stage name it reads "Producción F1 (insumos)".
            string etapaTxt = string.IsNullOrWhiteSpace(nombreEtapa) ? " (insumos)" : " · etapa " + nombreEtapa;
            string notas = "Producción " + folioOrden + etapaTxt;

            // Saved with id 0 and status Borrador; the return value is treated as the new order's
            // id.
            int nuevo = OrdenCompraService.Guardar(
                idOrdenCompra: 0,
                idProveedor: idProveedor,
                idAlmacen: idAlmDestino,
                fecha: HorarioSistema.Ahora(),
                observaciones: notas,
                estatus: "Borrador",
                detalle: lineas);

            // The folio is read after saving, on a separate connection, and is empty if the row or
            // the folio is missing.
            using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("GenerarOrdenCompra"))
            using (var qf = new SqlCommand("SELECT ISNULL(Folio,'') FROM dbo.OrdenesCompra WHERE IdOrdenCompra=@id", cnn))
            {
                qf.Parameters.AddWithValue("@id", nuevo);
                folioOc = qf.ExecuteScalar()?.ToString() ?? "";
            }

            return nuevo;
        }

        /// <summary>
        /// The warehouse defaults to Program.IdAlmacen, or 0, and is replaced by IdAlmacenInsumos
        /// only when that is positive.
        /// </summary>
        private static (string folio, int idAlm, string etapa) ContextoOrden(int idOrden, int idEtapa)
        {
            string folio = "";
            string etapa = "";
            int idAlm = Program.IdAlmacen ?? 0;
            try
            {
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ContextoOrden"))
                {
                    using (var cmd = new SqlCommand("SELECT ISNULL(Folio,''), ISNULL(IdAlmacenInsumos,0) FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        using var rd = cmd.ExecuteReader();
                        if (rd.Read())
                        {
                            folio = rd.GetString(0);
                            int a = Convert.ToInt32(rd.GetValue(1));
                            if (a > 0) idAlm = a;
                        }
                    }
                    // The stage name is looked up only for a positive idEtapa. Otherwise it stays
                    // empty, and the purchase order note falls back to the "(insumos)" wording.
                    if (idEtapa > 0)
                    {
                        using var cmd2 = new SqlCommand("SELECT ISNULL(Nombre,'') FROM dbo.EtapasProduccion WHERE IdEtapa=@e", cnn);
                        cmd2.Parameters.AddWithValue("@e", idEtapa);
                        etapa = cmd2.ExecuteScalar()?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ProduccionCompras.ContextoOrden] " + ex.Message); }
            return (folio, idAlm, etapa);
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is absent, so both cases
        /// report false. The table name is qualified with dbo.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string col)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
