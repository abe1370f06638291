/*
 * Kit handling, schema probes and cancellation of a whole comanda. The probe helpers (column
 * existence, kit flag, kit components) answer false on any database error, so callers fall back to
 * the plain path on schemas that lack those objects. Kit stock exits read the components stored
 * for the line, expand them with KitVenta.Salidas and post one inventory movement per result on
 * the caller's transaction. CancelarComanda locks the header, refuses collected, billed, already
 * cancelled or other-store comandas, and then cancels the platform order, lines, header, open
 * times and mesa in one transaction. TotalParaCobro reconciles promotions and rebuilds the header
 * sums from the lines before it reads the total.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Restaurante.Models;
using IxriZo.Core.Restaurante;
using IxriZo.Inventario;
using IxriZo.Configuracion;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaService
    {
        /// <summary>
        /// ¿Existe la columna IdCajaEnvio en DetalleComandas? Solo se recuerda el sí: mientras
        /// no exista se vuelve a preguntar.
        /// </summary>
        private static bool HayColumnaCajaEnvio(SqlConnection cnn, SqlTransaction tx)
        {
            // A stored true short-circuits every later call. A stored false is not trusted, so the
            // next call queries again, and a column added while the program runs is picked up
            // then.
            if (_hayColumnaCajaEnvio) return true;
            _hayColumnaCajaEnvio = ColumnaExiste(cnn, tx, "DetalleComandas", "IdCajaEnvio");
            return _hayColumnaCajaEnvio;
        }

        /// <summary>¿Existe la columna en la tabla (esquema dbo)? Ante cualquier error, false.</summary>
        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction tx, string tabla, string columna)
        {
            try
            {
                // COL_LENGTH gives NULL when either the table or the column is missing, and the
                // CASE maps that to 0. The table name gets the dbo. prefix, so only that schema is
                // probed.
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch
            {
                // A transient failure reads as "column missing". Callers then take the
                // older-schema path for that call only, because a false result is never cached by
                // HayColumnaCajaEnvio.
                return false;
            }
        }

        /// <summary>
        /// ¿El artículo es Kit (receta con EsKit=1)? Lee la bandera
        /// directo del SqlConnection enviado por el caller (misma connection / mismo tx).
        /// Si la columna EsKit no existe en BD devuelve false (caso single negocio
        /// viejo / migración incompleta).
        /// </summary>
        private static bool EsArticuloKit(int idArticulo, SqlConnection cnn, SqlTransaction tx)
        {
            using var cmd = new SqlCommand("SELECT ISNULL(EsKit,0) FROM dbo.Articulos WHERE IdArticulo = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            try
            {
                // ExecuteScalar returns null when no article row matches, and `?? 0` turns that
                // into "not a kit". ISNULL covers a NULL flag on an existing row.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>¿La partida tiene componentes de kit registrados? Ante cualquier error, false.</summary>
        private static bool TieneComponentesKit(int idDetalle, SqlConnection cnn, SqlTransaction tx)
        {
            using var cmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.DetalleComandaKitItems WHERE IdDetalleComanda = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idDetalle);
            try
            {
                // TOP 1 stops at the first component row. Apart from errors, null is returned only
                // when the line has no components.
                return cmd.ExecuteScalar() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Da salida de inventario a los componentes del kit de una partida, según la cantidad
        /// de kits vendidos. Cada movimiento se anota como "Componente de kit".
        /// </summary>
        private static void AplicarSalidaComponentesKit(int idDetalle, decimal cantidadKit, int idAlmacen, int idVenta,
            SqlConnection cnn, SqlTransaction tx, ConsumoOcurrido consumo = null, char tipo = 'T', string origen = "V",
            string observacionBase = null, string folio = null, string referencia = null,
            int? idUsuario = null, int? idArticuloKit = null)
        {
            // Only the article id and the per-kit quantity come from the row. The other
            // constructor arguments are left as 0 or empty.
            var componentes = new List<IxriZo.Core.Ventas.ComponenteKit>();
            using (var cmd = new SqlCommand(@"
                SELECT IdArticulo, Cantidad
                FROM   dbo.DetalleComandaKitItems
                WHERE  IdDetalleComanda = @id", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idDetalle);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    componentes.Add(new IxriZo.Core.Ventas.ComponenteKit(0, Convert.ToInt32(r["IdArticulo"]), string.Empty,
                                                                          Convert.ToDecimal(r["Cantidad"]), string.Empty, 0m));
            }

            // Salidas turns the components and the number of kits sold into per-article
            // quantities. Each result becomes one movement passed the caller's transaction, using
            // the defaults tipo 'T' and origen "V" unless the caller gives others.
            foreach (var salida in IxriZo.Core.Ventas.KitVenta.Salidas(componentes, cantidadKit))
            {
                // The caller's text comes first, so "Venta 12" becomes "Venta 12 | Componente de
                // kit".
                string observacion = string.IsNullOrWhiteSpace(observacionBase)
                    ? "Componente de kit"
                    : observacionBase + " | Componente de kit";
                InventarioService.RegistrarMovimiento(tipo, salida.IdArticulo, idAlmacen, salida.Cantidad, idVenta,
                                                      origen, idUsuario, observacion, tx, null, null,
                                                      referencia, consumo, folio, idArticuloKit);
            }
        }

        /// <summary>
        /// A non-blank motivo is required before any connection is opened. Every step below shares
        /// one transaction, and the motivo is appended to the header and to the closed time rows.
        /// </summary>
        public void CancelarComanda(int idComanda, string motivo, int? idUsuario = null)
        {
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("Para cancelar la cuenta completa hay que escribir el motivo.");

            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction();
            try
            {
                int? idMesa;
                int? idTiendaComanda;
                string folio;
                // UPDLOCK with HOLDLOCK keeps the header locked until commit, so a concurrent
                // cobro cannot close the comanda between these checks and the updates below.
                using (var cmd = new SqlCommand(
                    "SELECT IdMesa, Status, IdVenta, IdTienda, Folio FROM dbo.MaestroComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @id", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idComanda);
                    using var r = cmd.ExecuteReader();
                    if (!r.Read()) throw new InvalidOperationException("Comanda no encontrada.");
                    idMesa          = r["IdMesa"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdMesa"]);
                    idTiendaComanda = r["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdTienda"]);
                    folio           = r["Folio"] == DBNull.Value ? null : Convert.ToString(r["Folio"]);
                    int status = Convert.ToInt32(r["Status"]);
                    bool tieneVenta = r["IdVenta"] != DBNull.Value;
                    // Either condition blocks the cancellation: a comanda whose status is still
                    // open but already has an IdVenta is refused too.
                    if (status == (int)StatusComanda.Cobrada || tieneVenta)
                        throw new InvalidOperationException(
                            "Esta cuenta YA fue cobrada (tiene venta registrada): no se puede cancelar. " +
                            "Si procede, cancele la VENTA desde el POS (deja contra-asiento y reversa inventario).");
                    if (status == (int)StatusComanda.Cancelada)
                        throw new InvalidOperationException("Esta comanda ya estaba cancelada.");
                }

                // Multi-tienda — la comanda que se va cancelar tiene que ser de la tienda activa.
                int idTiendaReq = ContextoCaja.IdTiendaRequerida;
                // The store name is looked up only when the check refuses, and only to build the
                // explanation text, so a permitted cancellation runs no extra query.
                var veTienda = TiendaRestaurante.ComandaParaCancelar(folio, idTiendaComanda, idTiendaReq, null);
                if (!veTienda.Permitido)
                    throw new InvalidOperationException(
                        TiendaRestaurante.ComandaParaCancelar(folio, idTiendaComanda, idTiendaReq, NombreTienda(cnn, tx, idTiendaComanda)).Explicacion);

                // Plataforma: la orden de plataforma ligada se cancela en la misma transacción,
                // antes que el resto.
                OrdenesPlataformaService.CancelarOrdenDeComandaEnTx(cnn, tx, idComanda, motivo, idUsuario, ContextoCaja.IdCajaRequerida);

                // Detalle → 5=CANCELADO; la comanda → 6=CANCELADA.
                using (var cmd = new SqlCommand(@"
                    UPDATE dbo.DetalleComandas SET Status = 5
                    WHERE  IdComanda = @id AND Status NOT IN (4,5);
                    UPDATE dbo.MaestroComandas
                    SET    Status = 6, FechaCierre = " + HorarioSistema.SqlAhora() + @",
                           Observaciones = LEFT(ISNULL(Observaciones, '') + ' | CANCELADA: ' + @m, 500)
                    WHERE  IdComanda = @id;", cnn, tx))
                {
                    // Lines already in status 4 or 5 keep it. LEFT caps Observaciones at 500
                    // characters, so on a long history the appended motivo can be cut short.
                    cmd.Parameters.AddWithValue("@id", idComanda);
                    cmd.Parameters.AddWithValue("@m", motivo ?? "");
                    cmd.ExecuteNonQuery();
                }

                // Cerrar el tiempo abierto de ESTA comanda (por IdComanda, no por IdMesa).
                using (var cmd = new SqlCommand(@"
                    IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
                    UPDATE dbo.ComandaTiempos
                       SET FechaFin = ISNULL(FechaFin, " + HorarioSistema.SqlAhora() + @"), Activo = 0,
                           Observaciones = LEFT('CANCELADO CON LA COMANDA: ' + @m, 300)
                     WHERE IdComanda = @id AND FechaFin IS NULL;", cnn, tx))
                {
                    // The OBJECT_ID guard lets this run on databases without ComandaTiempos. Only
                    // rows still open (FechaFin NULL) are touched.
                    cmd.Parameters.AddWithValue("@id", idComanda);
                    cmd.Parameters.AddWithValue("@m", motivo ?? "");
                    cmd.ExecuteNonQuery();
                }

                // A mesa in a group frees every mesa of that group (status 1). A lone mesa goes
                // through ActualizarStatusMesa, and a comanda with no mesa skips this step.
                if (idMesa != null)
                {
                    var gId = ObtenerIdGrupoMesa(idMesa.Value, cnn, tx);
                    if (gId != null)
                        using (var cmd2 = new SqlCommand("UPDATE dbo.Mesas SET Status = 1 WHERE IdGrupoMesa = @g", cnn, tx))
                        {
                            cmd2.Parameters.AddWithValue("@g", gId.Value);
                            cmd2.ExecuteNonQuery();
                        }
                    else
                        ActualizarStatusMesa(idMesa.Value, StatusMesa.Libre, tx);
                }

                tx.Commit();
            }
            catch
            {
                // Any refusal or failure above, including the platform cancellation done on this
                // transaction, is undone before the exception propagates.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Not read-only: the promotion reconciliation and the recalculated sums are committed
        /// along with the read.
        /// </summary>
        public decimal TotalParaCobro(int idComanda)
        {
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                // Misma reconciliación que el cobro antes de leer el total.
                ReconciliarPromocionesEnTx(idComanda, cnn, tx);
                // Runs after the reconciliation because promotions can change line amounts that
                // the header sums depend on.
                RecalcularTotalesComanda(idComanda, cnn, tx);
                using var cmd = new SqlCommand("SELECT ISNULL(Total,0) FROM dbo.MaestroComandas WHERE IdComanda=@id", cnn, tx);
                cmd.Parameters.AddWithValue("@id", idComanda);
                // ExecuteScalar gives null for a missing comanda, and `?? 0m` turns that into 0.
                var t = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
                tx.Commit();
                return t;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>Llamar al agregar/editar/cancelar items para mantener MaestroComandas.Total actualizado.</summary>
        private static void RecalcularTotalesComanda(int idComanda, SqlConnection cnn, SqlTransaction tx)
        {
            // Each header field becomes the sum over lines whose Status is not 5. For example,
            // lines totalling 100 and 50 plus a cancelled 30 give Total 150. Lines with a NULL
            // Status are left out as well, since `NULL <> 5` is not true. A comanda with no
            // remaining lines gets 0 through ISNULL.
            using var cmd = new SqlCommand(@"
                UPDATE dbo.MaestroComandas
                SET    Subtotal  = ISNULL((SELECT SUM(Subtotal) FROM dbo.DetalleComandas
                                           WHERE IdComanda = @id AND Status <> 5), 0),
                       Descuento = ISNULL((SELECT SUM(Descuento) FROM dbo.DetalleComandas
                                           WHERE IdComanda = @id AND Status <> 5), 0),
                       IVA       = ISNULL((SELECT SUM(IVA)      FROM dbo.DetalleComandas
                                           WHERE IdComanda = @id AND Status <> 5), 0),
                       Total     = ISNULL((SELECT SUM(Total)    FROM dbo.DetalleComandas
                                           WHERE IdComanda = @id AND Status <> 5), 0)
                WHERE  IdComanda = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idComanda);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Every call opens a new connection, and each caller disposes it with `using`.
        /// </summary>
        private SqlConnection Abrir() =>
            IxriZo.Helpers.SqlConnectionFactory.OpenNew("Abrir");
    }
}
