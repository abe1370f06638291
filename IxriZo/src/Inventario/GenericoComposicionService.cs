using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// <para>
    /// Capa de datos de la composición de genéricos.
    /// </para>
    /// <para>
    /// <b>Contrato: todos los métodos usan la transacción que recibe y no abren
    /// ni confirman ninguna.</b> La transferencia pertenece al trámite (alta,
    /// cancelación, modificación) y sus contadores no pueden moverse antes que él:
    /// una segunda conexión vería el stock ya reducido o el consecutivo ya
    /// gastado, y en un rechazo aguas arriba quedaría consumido sin respaldo.
    /// </para>
    /// </summary>
    public static class GenericoComposicionService
    {
        /// <summary>Clave del origen de reposición por devolución.</summary>
        public const string OrigenReposicion = "ReposicionGenerico";

        /// <summary>Indica si el artículo es un genérico (aparece en ArticulosGenericos).</summary>
        public static bool EsGenerico(SqlConnection cnn, SqlTransaction trx, int idArticulo)
        {
            // Ids of zero or below are never generic, so the query is skipped for them.
            if (idArticulo <= 0) return false;
            try
            {
                // If the ArticulosGenericos table does not exist, the query returns 0 instead of
                // failing, and every article counts as non-generic.
                using (SqlCommand cmd = new SqlCommand(
                    @"IF OBJECT_ID('dbo.ArticulosGenericos','U') IS NULL
                          SELECT 0;
                      ELSE
                          SELECT COUNT(1) FROM dbo.ArticulosGenericos
                           WHERE IdArticuloGenerico = @g;", cnn, trx))
                {
                    cmd.Parameters.Add("@g", System.Data.SqlDbType.Int).Value = idArticulo;
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure, a closed connection included, is only logged at debug level and
                // read as "not generic". The caller cannot tell an error from a real "no".
                IxriZo.Helpers.AppLogger.Debug("[GenericoComposicion] EsGenerico: " + ex.Message);
                return false;
            }
        }

        /// <summary>Capas del genérico en el almacén, de la más vieja a la más nueva.</summary>
        public static List<RenglonComposicion> Capas(SqlConnection cnn, SqlTransaction trx,
                                                     int idGenerico, int idAlmacen)
        {
            // On error the list comes back empty or partial, never null. An empty result looks the
            // same as a composition with no stock.
            List<RenglonComposicion> lista = new List<RenglonComposicion>();
            try
            {
                // The ORDER BY puts the oldest entry first, which is the order Consumir spends
                // layers in. IdComposicion breaks ties between entries with the same date, so the
                // order stays stable.
                using (SqlCommand cmd = new SqlCommand(
                    @"
SELECT gc.IdComposicion, gc.IdArticuloReal, gc.CantidadRestante, gc.CostoUnitario, gc.FechaEntrada,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Descripcion
  FROM dbo.GenericoComposicion gc
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = gc.IdArticuloReal
 WHERE gc.IdArticuloGenerico = @gen
   AND gc.IdAlmacen          = @alm
   AND gc.CantidadRestante   > 0
 ORDER BY gc.FechaEntrada, gc.IdComposicion;", cnn, trx))
                {
                    cmd.Parameters.Add("@gen", System.Data.SqlDbType.Int).Value = idGenerico;
                    cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacen;
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // A null quantity or cost reads as 0, and a null date reads as
                            // DateTime.MinValue, which sorts first here.
                            lista.Add(new RenglonComposicion(
                                dr.GetInt32(0),
                                dr.GetInt32(1),
                                dr.IsDBNull(2) ? 0m : dr.GetDecimal(2),
                                dr.IsDBNull(3) ? 0m : dr.GetDecimal(3),
                                dr.IsDBNull(4) ? DateTime.MinValue : dr.GetDateTime(4),
                                dr.IsDBNull(5) ? string.Empty : dr.GetString(5)));
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Error("[GenericoComposicion] Capas: " + ex.Message, ex); }
            return lista;
        }

        /// <summary>Capas que un documento acreditó (OrigenDocumento = folio), sobre la transacción del trámite.</summary>
        public static List<RenglonComposicion> CapasDeDocumento(SqlConnection cnn, SqlTransaction trx,
                                                                 string folio)
        {
            List<RenglonComposicion> lista = new List<RenglonComposicion>();
            // A null or blank folio returns an empty list and does not query the database.
            if (string.IsNullOrWhiteSpace(folio)) return lista;
            try
            {
                // Unlike Capas, this reads layers of any generic, any warehouse and any remaining
                // quantity, including layers already at 0. It returns everything the document
                // credited.
                using (SqlCommand cmd = new SqlCommand(
                    @"
SELECT gc.IdComposicion, gc.IdArticuloReal, gc.CantidadRestante, gc.CostoUnitario, gc.FechaEntrada,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Descripcion
  FROM dbo.GenericoComposicion gc
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = gc.IdArticuloReal
 WHERE gc.OrigenDocumento = @f
 ORDER BY gc.FechaEntrada, gc.IdComposicion;", cnn, trx))
                {
                    // The folio is trimmed and sent as NVarChar(30), the same size used when
                    // OrigenDocumento is written in Reponer.
                    cmd.Parameters.Add("@f", System.Data.SqlDbType.NVarChar, 30).Value = folio.Trim();
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            lista.Add(new RenglonComposicion(
                                dr.GetInt32(0),
                                dr.GetInt32(1),
                                dr.IsDBNull(2) ? 0m : dr.GetDecimal(2),
                                dr.IsDBNull(3) ? 0m : dr.GetDecimal(3),
                                dr.IsDBNull(4) ? DateTime.MinValue : dr.GetDateTime(4),
                                dr.IsDBNull(5) ? string.Empty : dr.GetString(5)));
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Error("[GenericoComposicion] CapasDeDocumento: " + ex.Message, ex); }
            return lista;
        }

        /// <summary>
        /// Descuenta una cantidad del genérico en el almacén, capa por capa.
        /// Devuelve el consumo aplicado (cuánto de cada articulo real salió).
        /// </summary>
        public static List<ConsumoGenerico> Consumir(SqlConnection cnn, SqlTransaction trx,
                                                     int idGenerico, int idAlmacen, decimal cantidad)
        {
            List<ConsumoGenerico> aplicado = new List<ConsumoGenerico>();
            // A zero or negative quantity consumes nothing and returns an empty list, with no
            // database access.
            if (cantidad <= 0m) return aplicado;

            List<RenglonComposicion> capas = Capas(cnn, trx, idGenerico, idAlmacen);
            // If the generic has no layers in this warehouse, nothing is logged as missing either;
            // only a partial plan further on reaches the log.
            if (capas.Count == 0) return aplicado;   // composición vacía: sin capas no hay consumo que aplicar

            // The plan only splits the quantity across layers, oldest first. Nothing is written
            // until the UPDATE loop below runs.
            PlanConsumoGenerico plan = IxriZo.Core.Inventario.GenericoComposicion.Consumir(capas, cantidad);

            foreach (ConsumoGenerico c in plan.Consumos)
            {
                // The CASE keeps the stored remainder at 0 or above, even if another write lowered
                // the layer after Capas read it.
                using (SqlCommand cmd = new SqlCommand(
                    @"
UPDATE dbo.GenericoComposicion
   SET CantidadRestante = CASE WHEN CantidadRestante - @q < 0 THEN 0 ELSE CantidadRestante - @q END
 WHERE IdComposicion = @id;", cnn, trx))
                {
                    cmd.Parameters.Add("@q",  System.Data.SqlDbType.Decimal).Value = c.Cantidad;
                    cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value     = c.IdComposicion;
                    cmd.ExecuteNonQuery();
                    // The consumption is recorded as the plan requested it, not clamped, so a
                    // caller that gives it back through Reponer or DescontarCapas uses those same
                    // amounts.
                    aplicado.Add(c);
                }
            }

            // La composición no alcanzó a cubrir toda la salida: el faltante no se
            // repartió entre artículos reales. Se deja en bitácora, no se aborta:
            // la venta no debe caerse por esto.
            if (plan.Incompleto)
                IxriZo.Helpers.AppLogger.Debug(
                    $"[GenericoComposicion] Genérico {idGenerico} almacén {idAlmacen}: salieron {cantidad:N4} y la composición sólo respaldaba {plan.Cubierto:N4}. " +
                    $"Faltan {plan.SinRespaldo:N4} sin saber de qué artículo salieron.");

            return aplicado;
        }

        /// <summary>
        /// <para>
        /// Devuelve cantidad a las capas, de la más nueva a la más vieja.
        /// </para>
        /// <para>
        /// Cada capa se recarga hasta su cantidad inicial, también las que acabaron
        /// en 0. Lo que no cabe en ninguna capa se abre como capa nueva del artículo
        /// real de la capa más reciente con margen; si no hay ninguna, sólo queda en
        /// bitácora.
        /// </para>
        /// </summary>
        public static void Reponer(SqlConnection cnn, SqlTransaction trx,
                                   int idGenerico, int idAlmacen, decimal cantidad, int idUsuario)
        {
            // A zero or negative quantity is ignored.
            if (cantidad <= 0m) return;

            List<RenglonComposicion> capas = new List<RenglonComposicion>();
            // The layers are read newest first, so a return refills the most recent entries before
            // the older ones.
            decimal disponible;
            try
            {
                // Se lee el tope (CantidadInicial) de cada capa: al reponer se
                // recarga hasta ese tope y el excedente pasa a la siguiente capa
                // con lugar.
                using (SqlCommand cmd = new SqlCommand(
                    @"
SELECT IdComposicion, IdArticuloReal, CantidadInicial, CantidadRestante, CostoUnitario, FechaEntrada
  FROM dbo.GenericoComposicion
 WHERE IdArticuloGenerico = @gen AND IdAlmacen = @alm
 ORDER BY FechaEntrada DESC, IdComposicion DESC;", cnn, trx))
                {
                    cmd.Parameters.Add("@gen", System.Data.SqlDbType.Int).Value = idGenerico;
                    cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacen;
                    // The capas list holds each layer's free margin (CantidadInicial minus
                    // CantidadRestante), not its stock. For example, a layer with initial 10 and
                    // remaining 4 has a margin of 6.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Mientras este reader está abierto no se puede ejecutar
                        // otro comando sobre la misma conexión. Por eso aquí
                        // sólo se LEEN renglones y el margen restante, y las
                        // escrituras se hacen después.
                        while (dr.Read())
                        {
                            decimal tope    = dr.IsDBNull(2) ? 0m : dr.GetDecimal(2); // CantidadInicial
                            decimal resta   = dr.IsDBNull(3) ? 0m : dr.GetDecimal(3); // CantidadRestante actual
                            decimal margen  = tope - resta;
                            // Full layers are left out, so the first element of capas is the
                            // newest layer that still has room.
                            if (margen <= 0m) continue;                               // ya está al tope
                            capas.Add(new RenglonComposicion(
                                dr.GetInt32(0),                                       // IdComposicion
                                dr.GetInt32(1),                                       // IdArticuloReal
                                margen,                                               // Cantidad = margen libre
                                dr.IsDBNull(4) ? 0m : dr.GetDecimal(4),
                                dr.IsDBNull(5) ? DateTime.MinValue : dr.GetDateTime(5),
                                ""));
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Error("[GenericoComposicion] Reponer/leer: " + ex.Message, ex); return; }

            disponible = cantidad;
            foreach (RenglonComposicion c in capas)
            {
                if (disponible <= 0m) break;

                // Example: returning 8 into margins of 6 and 5 puts 6 into the first layer and 2
                // into the second, leaving 0 available.
                decimal restaurar = Math.Min(disponible, c.Cantidad);
                if (restaurar <= 0m) continue;

                // The CASE caps the layer at CantidadInicial in case its remainder changed since
                // it was read.
                using (SqlCommand cmd = new SqlCommand(
                    @"
UPDATE dbo.GenericoComposicion
   SET CantidadRestante = CASE WHEN CantidadRestante + @q > CantidadInicial
                               THEN CantidadInicial ELSE CantidadRestante + @q END
 WHERE IdComposicion = @id;", cnn, trx))
                {
                    cmd.Parameters.Add("@q",  System.Data.SqlDbType.Decimal).Value = restaurar;
                    cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value     = c.IdComposicion;
                    cmd.ExecuteNonQuery();
                    disponible -= restaurar;
                }
            }

            // La cantidad no cupo en el margen disponible de las capas.
            if (disponible > 0m)
            {
                AppLogger.Debug(
                    $"[GenericoComposicion] Reposición de {disponible:N4} sin capa donde colgarse " +
                    $"(genérico {idGenerico}, almacén {idAlmacen}): se abre capa sin artículo resuelto.");
                // Sólo se abre capa si hay un artículo real al cual atribuirla;
                // toma el artículo y el costo de la capa más reciente con margen.
                RenglonComposicion usarArticulo = System.Linq.Enumerable.FirstOrDefault(capas);
                // With no layer that had margin, IdArticuloReal is not above 0, so no layer is
                // opened and the surplus only appears in the log written above.
                if (usarArticulo.IdArticuloReal > 0)
                {
                    // The new layer starts full (initial equals remaining) and is tagged with
                    // OrigenReposicion, so it can be told apart from layers a document credited.
                    using (SqlCommand cmd = new SqlCommand(
                        "INSERT INTO dbo.GenericoComposicion " +
                        "    (IdArticuloGenerico, IdAlmacen, IdArticuloReal, CantidadInicial, CantidadRestante, " +
                        "     CostoUnitario, FechaEntrada, OrigenDocumento, IdUsuario) " +
                        "VALUES (@gen, @alm, @real, @cant, @cant, @costo, " + HorarioSistema.SqlAhora() + ", @origen, @usr);", cnn, trx))
                    {
                        cmd.Parameters.Add("@gen",    System.Data.SqlDbType.Int).Value       = idGenerico;
                        cmd.Parameters.Add("@alm",    System.Data.SqlDbType.Int).Value       = idAlmacen;
                        cmd.Parameters.Add("@real",   System.Data.SqlDbType.Int).Value       = usarArticulo.IdArticuloReal;
                        cmd.Parameters.Add("@cant",   System.Data.SqlDbType.Decimal).Value   = disponible;
                        cmd.Parameters.Add("@costo",  System.Data.SqlDbType.Decimal).Value   = usarArticulo.CostoUnitario;
                        cmd.Parameters.Add("@origen", System.Data.SqlDbType.NVarChar, 30).Value = OrigenReposicion;
                        cmd.Parameters.Add("@usr",    System.Data.SqlDbType.Int).Value       = idUsuario;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Vuelve a descontar de las capas las cantidades indicadas, sin bajar de 0.
        /// </summary>
        public static void DescontarCapas(SqlConnection cnn, SqlTransaction trx,
                                          IEnumerable<ConsumoGenerico> capas)
        {
            // A null list is ignored. Quantities of zero or below are skipped one by one.
            if (capas == null) return;
            foreach (ConsumoGenerico c in capas)
            {
                if (c.Cantidad <= 0m) continue;
                // The same clamp to 0 as in Consumir: if a layer does not have enough, it ends at
                // 0 and the rest of the quantity is not reflected anywhere.
                using (SqlCommand cmd = new SqlCommand(
                    @"
UPDATE dbo.GenericoComposicion
   SET CantidadRestante = CASE WHEN CantidadRestante - @q < 0 THEN 0 ELSE CantidadRestante - @q END
 WHERE IdComposicion = @id;", cnn, trx))
                {
                    cmd.Parameters.Add("@q",  System.Data.SqlDbType.Decimal).Value = c.Cantidad;
                    cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value     = c.IdComposicion;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
