/*
 * Builds production suggestions for each finished product from actual sales. Obtener first totals
 * units sold over the last ventanaDias days into a dictionary, using the SQL from VendidoSql. It
 * then reads every active article with an active recipe, along with its stock in the given
 * warehouse and the planned quantity of its open orders, and passes those figures to
 * ProduccionCalculo for daily consumption, coverage days and the suggested quantity. The two steps
 * use separate connections, and each one catches, logs and continues, so a sales failure leaves
 * products at zero sales and a catalog failure returns the items read so far.
 */
using System;
using System.Collections.Generic;
using IxriZo.Core.Produccion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Datos para la planeación de producción: consumo y sugerido por DEMANDA REAL.
    /// Con la vista de piezas habilitada, las piezas vendidas dentro de combos cuentan como consumo.
    /// </summary>
    public static class ProduccionDemandaService
    {
        /// <summary>SQL de piezas vendidas de los últimos @d días (con combos expandidos si la vista está habilitada).</summary>
        internal static string VendidoSql(bool conVista)
        {
            // Without the pieces view, conVista is ignored and sales come straight from
            // DetalleVentas, with no combo expansion and no PiezasEnCombos column.
            if (!Consultas.PiezasVendidasSql.VistaHabilitada)
                return @"
                    SELECT dv.IdArticulo, ISNULL(SUM(ISNULL(dv.Cantidad,0)),0) AS Vendido
                    FROM dbo.Ventas v
                    INNER JOIN dbo.DetalleVentas dv ON dv.IdVenta = v.IdVenta
                    WHERE ISNULL(v.Cancelada,0) = 0 AND v.Fecha >= DATEADD(DAY, -@d, CAST(" + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @" AS DATE))
                    GROUP BY dv.IdArticulo";
            // The fragment from Unir brings in alias pv, which the SELECT, WHERE and GROUP BY rely
            // on. Both branches skip canceled sales, treating a NULL Cancelada as not canceled.
            // They keep sales dated on or after @d days before the date of the SqlAhora
            // expression, so @d = 30 starts at midnight 30 days back.
            var cte = Consultas.PiezasVendidasSql.Unir(conVista, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv");
            return $@"
                    SELECT pv.IdArticulo, ISNULL(SUM(pv.Piezas),0) AS Vendido,
                           SUM(CASE WHEN pv.EnCombo = 1 THEN pv.Piezas ELSE 0 END) AS PiezasEnCombos
                    FROM dbo.Ventas v
                    INNER JOIN dbo.DetalleVentas dv ON dv.IdVenta = v.IdVenta
                    {cte}
                    WHERE ISNULL(v.Cancelada,0) = 0 AND v.Fecha >= DATEADD(DAY, -@d, CAST({IxriZo.Configuracion.HorarioSistema.SqlAhora()} AS DATE))
                      AND {IxriZo.Consultas.PiezasVendidasSql.SoloMercancia("pv")}
                    GROUP BY pv.IdArticulo";
        }

        public sealed class Sugerencia
        {
            public int IdArticulo { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal VendidoPeriodo { get; set; }
            public decimal ConsumoDiario { get; set; }
            public decimal Existencia { get; set; }
            public decimal EnCamino { get; set; }
            public decimal DiasCobertura { get; set; }
            public decimal Sugerido { get; set; }
        }

        /// <summary>
        /// A ventanaDias of zero or below falls back to 30, so the SQL window and the daily average
        /// both get a positive period. horizonteDias and leadTimeDias are passed through unchecked.
        /// </summary>
        public static List<Sugerencia> Obtener(int idAlmacenPT, int ventanaDias = 30, int horizonteDias = 7, int leadTimeDias = 3)
        {
            var lista = new List<Sugerencia>();
            if (ventanaDias <= 0) ventanaDias = 30;

            // Ventas por producto terminado en la ventana
            var vendido = new Dictionary<int, decimal>();
            try
            {
                using var c = SqlConnectionFactory.OpenNew(nameof(Obtener));
                // UsarVista decides on this connection whether the combo-expanding query is used.
                using var cmd = new SqlCommand(VendidoSql(IxriZo.Consultas.PiezasVendidasSql.UsarVista(c)), c);
                cmd.Parameters.AddWithValue("@d", ventanaDias);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                    // Piezas vendidas, incluidas las que salieron dentro de un combo cuando
                    // la vista de piezas está habilitada.
                    vendido[Convert.ToInt32(dr["IdArticulo"])] = Convert.ToDecimal(dr["Vendido"]);
            }
            catch (Exception exV)
            {
                // Logged only at Debug level. The dictionary stays empty or partly filled, and the
                // catalog step still runs.
                IxriZo.Helpers.AppLogger.Debug("[ProduccionDemanda] ventas: " + exV.Message);
            }

            // Catálogo de PT (los que tienen receta) + existencia actual
            try
            {
                using var c = SqlConnectionFactory.OpenNew(nameof(Obtener));
                // A NULL Activo or Activa counts as active, and DISTINCT keeps an article with
                // several recipes to one row. Existencia is 0 when there is no stock row in @alm.
                // EnCamino sums the planned quantity of orders that are neither Terminada nor
                // Cancelada, with no warehouse filter.
                using var cmd = new SqlCommand(@"
                    SELECT a.IdArticulo,
                           ISNULL(NULLIF(a.Clave,''),'') AS Clave,
                           ISNULL(NULLIF(a.Nombre,''), ISNULL(a.Descripcion,'')) AS Nombre,
                           ISNULL(e.Existencia,0) AS Existencia,
                           ISNULL((SELECT SUM(ISNULL(op.CantidadPlaneada,0)) FROM dbo.OrdenesProduccion op
                                   WHERE op.IdArticuloPT = a.IdArticulo
                                     AND op.Estado NOT IN (N'Terminada', N'Cancelada')),0) AS EnCamino
                    FROM dbo.Articulos a
                    INNER JOIN (SELECT DISTINCT IdArticuloPT FROM dbo.RecetasProduccion WHERE ISNULL(Activa,1)=1) r
                            ON r.IdArticuloPT = a.IdArticulo
                    LEFT JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @alm
                    WHERE ISNULL(a.Activo,1) = 1
                    ORDER BY Nombre", c);
                cmd.Parameters.AddWithValue("@alm", idAlmacenPT);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    var id = Convert.ToInt32(dr["IdArticulo"]);
                    // Products that have a recipe but no sales in the window get 0 sold.
                    var v = vendido.TryGetValue(id, out var vv) ? vv : 0m;
                    var diario = ProduccionCalculo.ConsumoDiarioPromedio(v, ventanaDias);
                    var exist = Convert.ToDecimal(dr["Existencia"]);
                    var enCamino = Convert.ToDecimal(dr["EnCamino"]);
                    var sug = ProduccionCalculo.SugerenciaPorDemanda(exist, diario, horizonteDias, leadTimeDias, enCamino, 0m);
                    lista.Add(new Sugerencia
                    {
                        IdArticulo = id,
                        Clave = dr["Clave"]?.ToString() ?? "",
                        Nombre = dr["Nombre"]?.ToString() ?? "",
                        VendidoPeriodo = v,
                        ConsumoDiario = diario,
                        Existencia = exist,
                        EnCamino = enCamino,
                        DiasCobertura = ProduccionCalculo.DiasCobertura(exist, diario),
                        Sugerido = sug
                    });
                }
            }
            catch (Exception exP)
            {
                // A failure here still returns the suggestions built before the error, which may
                // be none.
                IxriZo.Helpers.AppLogger.Debug("[ProduccionDemanda] PT: " + exP.Message);
            }
            return lista;
        }
    }
}
