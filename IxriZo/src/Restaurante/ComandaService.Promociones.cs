/*
 * Runs tab (comanda) operations inside a SQL Server transaction that the caller opens and owns:
 * appending notes under a row lock, pricing one unit of an item with the tab's rounding,
 * cancelling a platform tab line by line, and reconciling A-by-B gift promotions. Reconciliation
 * reads the live lines, folds existing gift lines back into their origin line, reprices to the
 * tier when the tab has no price list, then plans gifts with JuegoAxB and splits them out through
 * SacarRegaloComandaEnTx. Schema probes shape the SQL so optional columns and child tables are
 * read only when present, and the two static schema flags remember only a positive answer.
 * Promotion lookups share a 60-second cache keyed by article and store, and reconciliation works
 * under the savepoint "PromoComanda" so that a failure or a run that changes nothing leaves the
 * lines as they were.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Ventas;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaService
    {
        // Anexa observaciones/alerta a la cuenta DENTRO de la transacción que la graba,
        // con el candado UPDLOCK de la revisión de estado: si la cuenta ya se cerró o se
        // canceló, se avisa con una excepción en vez de anexarse en silencio.
        internal static string GuardarObservacionesComandaEnTx(SqlConnection cnn, SqlTransaction tx,
            int idComanda, string texto, int? idUsuario)
        {
            int status; string actual;
            // UPDLOCK keeps the row locked until the transaction ends, so a concurrent close or
            // cancel cannot slip in between this status check and the UPDATE below.
            using (var cmd = new SqlCommand(@"
                SELECT Status, ISNULL(Observaciones, N'')
                FROM dbo.MaestroComandas WITH (UPDLOCK, ROWLOCK)
                WHERE IdComanda = @id", cnn, tx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;
                using var rd = cmd.ExecuteReader();
                // A missing row is an error, not a silent no-op, so the caller's transaction can
                // roll back.
                if (!rd.Read()) throw new InvalidOperationException("La cuenta ya no existe.");
                status = Convert.ToInt32(rd.GetValue(0));
                actual = Convert.ToString(rd.GetValue(1)) ?? "";
            }
            if (!Core.Restaurante.ObservacionesMesa.SePuedeEditar(status))
                throw new InvalidOperationException(
                    "La cuenta ya se cerró o se canceló: sus observaciones ya no se cambian.");

            string nuevo = Core.Restaurante.ObservacionesMesa.Componer(actual, texto);
            // When the composed text equals the current one, nothing is written and no log entry
            // is made; the current text is returned as is.
            if (string.Equals(nuevo, actual, StringComparison.Ordinal)) return actual;

            // The log entry and the UPDATE share the transaction, so both commit or both roll
            // back.
            RegistrarAccionComanda(cnn, tx, "Observaciones", idComanda, 0, 0, "", 0m, 0m,
                Core.Restaurante.ObservacionesMesa.TextoBitacora(actual, texto), idUsuario, null);
            // The Status BETWEEN 1 AND 4 guard repeats the state rule in SQL, and LEFT keeps at
            // most 500 characters in the column.
            using (var cmd = new SqlCommand(
                "UPDATE dbo.MaestroComandas SET Observaciones = LEFT(@o, 500)" +
                " WHERE IdComanda = @id AND Status BETWEEN 1 AND 4", cnn, tx))
            {
                cmd.Parameters.Add("@o", SqlDbType.NVarChar, 500).Value = nuevo;   // tope de la columna
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;
                cmd.ExecuteNonQuery();
            }
            return nuevo;
        }

        /// <summary>
        /// Returns the tax-inclusive price of one unit at the given list price: it builds a single
        /// line (quantity 1, no discount) with the article's IVA and IEPS and its
        /// price-includes-tax flag, runs the sale calculator with the tab's rounding, and rounds
        /// the total half away from zero, e.g. 12.345 becomes 12.35.
        /// </summary>
        internal decimal PrecioDeComandaConLista(int idArticulo, decimal precioLista)
        {
            var art = ArticuloCache.Obtener(idArticulo);
            decimal iva = TasaIvaDeArticulo(art);
            var (iepsTipo, iepsPct) = ResolverIepsComanda(idArticulo);
            // Con el redondeo de la comanda el total sale redondeado como en caja.
            var linea = new VentaCalculo.LineaInput(1m, precioLista, 0m, iva,
                iepsTipo ?? string.Empty, iepsPct, art.PrecioIncluyeImpuesto);
            var c = VentaCalculo.Calcular(new[] { linea }, 0m, 0m, LeerRedondeoComanda());
            return Math.Round(c.Total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Cancels every live line of the tab and then the tab itself; lines still at status 1 are
        /// just marked 5, and the others go through CancelarPartidaEnTx, whose results are
        /// returned. The exception at the end leaves the line changes already made in the same
        /// transaction for the caller to roll back.
        /// </summary>
        internal static List<ResultadoCancelacionPartida>
            CancelarComandaDePlataformaEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda,
                string motivo, int? idUsuario, int idAlmacen, int idCaja)
        {
            var res = new List<ResultadoCancelacionPartida>();
            var ids = new List<(int Id, int Status)>();
            // UPDLOCK with HOLDLOCK locks the line set, so no line can be added or changed by
            // others while the tab is being cancelled.
            using (var cmd = new SqlCommand(
                "SELECT IdDetalleComanda, ISNULL(Status, 1) FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) " +
                "WHERE IdComanda = @c AND ISNULL(Status, 1) <> 5 ORDER BY IdDetalleComanda", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@c", idComanda);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    ids.Add((rd.GetInt32(0), Convert.ToInt32(rd.GetValue(1))));
            }
            foreach (var (Id, Status0) in ids)
            {
                if (Status0 == 1)
                {
                    using var upd = new SqlCommand(
                        "UPDATE dbo.DetalleComandas SET Status = 5 WHERE IdDetalleComanda = @id AND ISNULL(Status, 1) = 1", cnn, tx);
                    upd.Parameters.AddWithValue("@id", Id);
                    upd.ExecuteNonQuery();
                }
                else
                {
                    // Only status 4 returns stock; other non-1 statuses are cancelled without
                    // returning stock.
                    bool saldrAlmacen = Status0 == 4;   // ya despachada: devuelve inventario
                    res.Add(CancelarPartidaEnTx(cnn, tx, Id, saldrAlmacen, motivo, idUsuario, null, idAlmacen, idCaja));
                }
            }
            // Closes the tab as status 6 and appends the reason to its notes, cut to 500
            // characters; tabs already at 5 or 6 or linked to a sale are not touched.
            using (var upd = new SqlCommand(
                @"
                UPDATE dbo.MaestroComandas
                SET    Status = 6, FechaCierre = " + HorarioSistema.SqlAhora() + @",
                       Observaciones = LEFT(ISNULL(Observaciones, N'') + N' | CANCELADA POR LA PLATAFORMA: ' + @m, 500)
                WHERE  IdComanda = @c AND Status NOT IN (5, 6) AND IdVenta IS NULL", cnn, tx))
            {
                upd.Parameters.AddWithValue("@c", idComanda);
                upd.Parameters.AddWithValue("@m", motivo ?? string.Empty);
                // Exactly one row must change; zero means the tab was already closed, cancelled or
                // charged.
                if (upd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "La comanda ya estaba cerrada o cancelada, o ya se cobró: si se cobró, lo que procede es cancelar la VENTA.");
            }
            // Totals are recomputed last, after every line has its final status.
            RecalcularTotalesComanda(idComanda, cnn, tx);
            return res;
        }


        /// <summary>
        /// Only a true result is kept; while the column is missing the check runs again on every
        /// call.
        /// </summary>
        private static bool HayColumnaRecargoDomicilio(SqlConnection cnn, SqlTransaction tx)
        {
            if (_hayColumnaRecargoDomicilio) return true;
            _hayColumnaRecargoDomicilio = ColumnaExiste(cnn, tx, "DetalleComandas", "RecargoDomicilioPct");
            return _hayColumnaRecargoDomicilio;
        }

        /// <summary>
        /// True only when all four promotion columns exist; the gift logic needs every one of them.
        /// </summary>
        private static bool ColumnasPromoComanda(SqlConnection cnn, SqlTransaction tx)
        {
            if (_hayColumnasPromoComanda == true) return true;
            using var cmd = new SqlCommand(
                @"SELECT CASE WHEN COL_LENGTH('dbo.DetalleComandas','EsRegalo') IS NULL
                OR COL_LENGTH('dbo.DetalleComandas','IdPromocionRegalo') IS NULL OR COL_LENGTH('dbo.DetalleComandas','IdDetalleOrigenRegalo') IS NULL
                OR COL_LENGTH('dbo.DetalleComandas','PrecioDeLista') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            bool si = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            if (si) _hayColumnasPromoComanda = true;              // false no se cachea: se reintenta
            return si;
        }

        private static bool TablaExisteComanda(SqlConnection cnn, SqlTransaction tx, string tabla)
        {
            // OBJECT_ID with type 'U' matches user tables only, so a view of the same name does
            // not count.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // Promoción A/B/regalo vigente para un artículo en esta tienda, con cache
        // de 60 s para no consultar el catálogo en cada renglón.
        private static (int CantidadA, int CantidadB, int IdDescuento)? PromoComanda(int idArticulo, out bool fallo)
        {
            fallo = false;
            // The store is part of the key, so each store keeps its own cached answers.
            var k = (idArticulo, Program.IdTienda);
            // Entries older than 60 seconds are fetched again; a cached null (no promotion) is
            // also served, so a missing promotion is remembered too.
            if (_promoCache.TryGetValue(k, out var en))
                if ((DateTime.UtcNow - en.Item1).TotalSeconds < 60)
                    return en.Item2;
            var rel = IxriZo.Precios.PromocionesAxBService.ObtenerPromocionAxBConId(idArticulo, Program.IdTienda, 0, 0, out fallo);
            if (!fallo) _promoCache[k] = (DateTime.UtcNow, rel);    // un fallo no contamina el cache
            return rel;
        }

        // IVA general de la configuración; 16 % si no está.
        private static decimal TasaIvaGeneral()
        {
            try
            {
                string s = new ConfigService().Get("GEN_IVA") ?? string.Empty;
                // The setting is a percentage, e.g. "16" gives 0.16; an empty, zero, negative or
                // unparsable value, or any read failure, falls back to 0.16. Parsing uses the
                // current culture.
                return decimal.TryParse(s, out var p) && p > 0m ? p / 100m : 0.16m;
            }
            catch { return 0.16m; }
        }

        private object Escalar(SqlConnection cnn, SqlTransaction tx, string sql, int idComanda)
        {
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@c", idComanda);
            return cmd.ExecuteScalar();
        }

        // Lee partidas vigentes con los campos que deciden la promoción. Es un
        // SELECT explícito: las columnas opcionales se consultan solo si existen.
        private List<PartidaPromo> LeerPartidasPromo(SqlConnection cnn, SqlTransaction tx, int idComanda)
        {
            // Missing columns are replaced by constants, so the column positions 0 to 12 read
            // below stay fixed whatever the schema has.
            var extraCortesia = ColumnaExiste(cnn, tx, "DetalleComandas", "EsCortesia") ? "ISNULL(d.EsCortesia,0)" : "CAST(0 AS BIT)";
            // Una partida con modificadores o con piezas de kit se reconoce por sus
            // tablas hijas, si existen.
            var condConfig = new List<string>();
            if (TablaExisteComanda(cnn, tx, "DetalleComandaModificadores"))
                condConfig.Add("EXISTS (SELECT 1 FROM dbo.DetalleComandaModificadores m WHERE m.IdDetalleComanda = d.IdDetalleComanda)");
            if (TablaExisteComanda(cnn, tx, "DetalleComandaKitItems"))
                condConfig.Add("EXISTS (SELECT 1 FROM dbo.DetalleComandaKitItems k WHERE k.IdDetalleComanda = d.IdDetalleComanda)");
            // With no child tables every line counts as having no extras.
            string extraConConfig = condConfig.Count == 0 ? "0"
                : "CASE WHEN " + string.Join(" OR ", condConfig) + " THEN 1 ELSE 0 END";
            string extraRecargoDom = HayColumnaRecargoDomicilio(cnn, tx)
                ? "d.RecargoDomicilioPct"
                : "CAST(NULL AS DECIMAL(9,4))";
            var lista = new List<PartidaPromo>();
            using var cmd = new SqlCommand($@"
SELECT d.IdDetalleComanda, d.IdArticulo, ISNULL(d.Status,1), d.Cantidad, d.PrecioUnitario, ISNULL(d.Descuento,0),
       ISNULL(d.EsRegalo,0), ISNULL(d.IdPromocionRegalo,0), ISNULL(d.IdDetalleOrigenRegalo,0), ISNULL(d.PrecioDeLista,0), {extraCortesia},
       {extraConConfig}, {extraRecargoDom}
FROM dbo.DetalleComandas d
WHERE d.IdComanda = @c AND ISNULL(d.Status,1) <> 5
ORDER BY d.Linea", cnn, tx);
            cmd.Parameters.AddWithValue("@c", idComanda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Column 9 (PrecioDeLista) is read as a flag, so any nonzero value becomes true.
                lista.Add(new PartidaPromo
                {
                    Id = rd.GetInt32(0), IdArticulo = rd.GetInt32(1), Status = Convert.ToInt32(rd.GetValue(2)),
                    Cantidad = Convert.ToDecimal(rd.GetValue(3)), Precio = Convert.ToDecimal(rd.GetValue(4)),
                    Descuento = Convert.ToDecimal(rd.GetValue(5)), EsRegalo = Convert.ToBoolean(rd.GetValue(6)),
                    IdPromoRegalo = Convert.ToInt32(rd.GetValue(7)), IdOrigen = Convert.ToInt32(rd.GetValue(8)),
                    PrecioDeLista = Convert.ToBoolean(rd.GetValue(9)), EsCortesia = Convert.ToBoolean(rd.GetValue(10)),
                    ConExtras = Convert.ToInt32(rd.GetValue(11)) == 1,
                    RecargoPct = rd.IsDBNull(12) ? null : Convert.ToDecimal(rd.GetValue(12)),
                });
            }
            return lista;
        }

        /// <summary>
        /// Rebuilds the tab's A-by-B gift lines inside the caller's transaction: it clears old
        /// gifts, may reprice, plans new gifts and rolls back to its savepoint when the run changes
        /// nothing or fails. It never throws; errors are only logged.
        /// </summary>
        internal void ReconciliarPromocionesEnTx(int idComanda, SqlConnection cnn, SqlTransaction tx)
        {
            // Tells the catch block whether a savepoint exists to roll back to.
            bool guardONaprevio = false;   // ¿ya se tomó el punto de guardado?
            try
            {
                // These exits happen before the savepoint, so there is nothing to undo.
                if (idComanda <= 0 || !ColumnasPromoComanda(cnn, tx)) return;

                // Punto de guardado: cualquier throw deshace hasta acá.
                tx.Save("PromoComanda");
                guardONaprevio = true;

                // Las comandas de plataforma traen el precio y la promoción de la
                // plataforma: no se repricean.
                if (ColumnaExiste(cnn, tx, "MaestroComandas", "IdOrdenPlataforma"))
                {
                    int idOrdenPlataforma = Convert.ToInt32(Escalar(cnn, tx,
                        "EXEC sp_executesql N'SELECT ISNULL(IdOrdenPlataforma,0) FROM dbo.MaestroComandas WHERE IdComanda=@c', N'@c INT', @c=@c", idComanda) ?? 0);
                    // The returns from here down to the catalog check come before any write, so
                    // leaving the savepoint unused is harmless.
                    if (idOrdenPlataforma > 0) return;
                }

                int idListaPrecio = ColumnaExiste(cnn, tx, "MaestroComandas", "IdListaPrecio")
                    ? Convert.ToInt32(Escalar(cnn, tx,
                        "EXEC sp_executesql N'SELECT ISNULL(IdListaPrecio,0) FROM dbo.MaestroComandas WHERE IdComanda=@c', N'@c INT', @c=@c", idComanda) ?? 0)
                    : 0;
                int? tipoServicio = null;
                if (ColumnaExiste(cnn, tx, "MaestroComandas", "TipoServicio"))
                {
                    object valor = Escalar(cnn, tx,
                        "EXEC sp_executesql N'SELECT TipoServicio FROM dbo.MaestroComandas WHERE IdComanda=@c', N'@c INT', @c=@c", idComanda);
                    // A NULL TipoServicio stays null instead of becoming zero.
                    tipoServicio = valor != null && valor != DBNull.Value ? Convert.ToInt32(valor) : (int?)null;
                }
                decimal porcDescuentoCuenta = ColumnaExiste(cnn, tx, "MaestroComandas", "PorcentajeDescuento")
                    ? Convert.ToDecimal(Escalar(cnn, tx,
                        "SELECT ISNULL(PorcentajeDescuento,0) FROM dbo.MaestroComandas WHERE IdComanda=@c", idComanda) ?? 0m)
                    : 0m;

                var partidas = LeerPartidasPromo(cnn, tx, idComanda);
                if (partidas.Count == 0) return;
                // Captura la huella antes de cualquier re-precio y antes de reescribir
                // regalos: así una corrida que no cambia nada puede volver al punto de guardado.
                string huella = Huella(partidas);

                // Promoción A/B/regalo vigente por artículo.
                var rel = new Dictionary<int, (int CantidadA, int CantidadB, int IdDescuento)?>();
                bool rA = OfertasCajaConfig.AplicaPromociones;
                if (rA)
                    foreach (var idArt in partidas.Select(p => p.IdArticulo).Distinct())
                    {
                        var r = PromoComanda(idArt, out bool f);
                        // One unconfirmed catalog lookup aborts the whole run before anything is
                        // written, instead of applying promotions only partly.
                        if (f) return;    // catálogo no confirmado: no tocar
                        rel[idArt] = r;
                    }

                decimal tasa = TasaIvaGeneral();

                // Limpieza estructural: cada regalo vuelve a sumarse a su partida
                // origen o, si ya no la tiene, se convierte en partida normal,
                // antes de re-planear.
                foreach (var hijo in partidas.Where(p => p.IdPromoRegalo > 0).ToList())
                {
                    // A gift folds back only into a non-gift origin line with the same status.
                    var padre = partidas.FirstOrDefault(x => x.Id == hijo.IdOrigen
                        && x.IdPromoRegalo == 0 && x.Status == hijo.Status);
                    if (padre != null)
                    {
                        decimal cantidad = padre.Cantidad + hijo.Cantidad;
                        // The origin's discount scales with its new quantity: origin 2 units with
                        // 10.00 off plus a 1-unit gift gives 3 units and 10.00 × 3 / 2 = 15.00; an
                        // origin with zero quantity gets 0.
                        decimal descuento = padre.Cantidad > 0m ? Math.Round(
                            padre.Descuento * cantidad / padre.Cantidad, 2, MidpointRounding.AwayFromZero) : 0m;
                        ReescribirLineaEnTx(cnn, tx, padre.Id, padre.IdArticulo, cantidad,
                            padre.Precio, descuento, tasa);
                        using (var del = new SqlCommand("DELETE FROM dbo.DetalleComandas WHERE IdDetalleComanda=@id", cnn, tx))
                        {
                            del.Parameters.AddWithValue("@id", hijo.Id);
                            del.ExecuteNonQuery();
                        }
                        continue;
                    }
                    // A gift whose origin is gone or does not match becomes an ordinary line with
                    // no discount.
                    using (var upd = new SqlCommand("UPDATE dbo.DetalleComandas SET EsRegalo=0, IdPromocionRegalo=NULL, IdDetalleOrigenRegalo=NULL WHERE IdDetalleComanda=@id", cnn, tx))
                    {
                        upd.Parameters.AddWithValue("@id", hijo.Id);
                        upd.ExecuteNonQuery();
                    }
                    ReescribirLineaEnTx(cnn, tx, hijo.Id, hijo.IdArticulo, hijo.Cantidad,
                        hijo.Precio, 0m, tasa);
                }
                // Lines are read again because the merges and deletes changed them.
                partidas = LeerPartidasPromo(cnn, tx, idComanda);

                // Tier repricing runs only when the tab has no price list of its own.
                if (idListaPrecio <= 0)
                    RepreciarComandaAlEscalon(cnn, tx, partidas, tipoServicio, tasa);

                // Tras el re-precio se releen las partidas; el catálogo de promociones
                // ya se trajo arriba.
                partidas = LeerPartidasPromo(cnn, tx, idComanda);     // sobre lo que queda despues de las limpiezas
                if (rA)
                {
                    var aplica = new List<PartidaPromo>();
                    var renglones = new List<JuegoAxB.Renglon>();
                    foreach (var p in partidas)
                    {
                        // Gifts, courtesy lines, lines with modifiers or kit pieces and
                        // non-positive quantities never take part in a promotion.
                        if (p.EsRegalo || p.EsCortesia || p.ConExtras || p.Cantidad <= 0m) continue;
                        // A line with its own discount is skipped only when the tab itself has no
                        // percentage discount.
                        if (porcDescuentoCuenta <= 0m && p.Descuento > 0m) continue;    // con descuento propio no entra
                        if (!rel.TryGetValue(p.IdArticulo, out var r) || !r.HasValue)
                            continue;
                        var art = Articulos.ArticuloCache.Obtener(p.IdArticulo);
                        if (art.NoPermiteDescuento) continue;
                        // The row's index is aplica.Count, so reg.Indice below points back to this
                        // line in aplica.
                        renglones.Add(new JuegoAxB.Renglon(aplica.Count, r.Value.CantidadA, p.IdArticulo, p.Cantidad, p.Precio, r.Value.CantidadB, r.Value.IdDescuento));
                        aplica.Add(p);
                    }

                    foreach (var paq in JuegoAxB.Planear(renglones))
                    {

                        string leyenda = JuegoAxB.Leyenda(paq.A, paq.B,
                            IxriZo.Precios.PromocionesConsumoService.Nombre('A', paq.IdPromocion));
                        foreach (var reg in paq.Regalos)
                            SacarRegaloComandaEnTx(cnn, tx, idComanda, aplica[reg.Indice], reg.Piezas, paq.IdPromocion, leyenda, tasa);
                    }
                }

                // Si el re-precio y la promocion no mueven nada, se vuelve al punto de guardado.
                if (Huella(LeerPartidasPromo(cnn, tx, idComanda)) == huella)
                    tx.Rollback("PromoComanda");
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed after logging, so the caller's transaction goes on
                // without the promotion.
                Helpers.AppLogger.Warn($"[ComandaService.Promociones] comanda {idComanda}: {ex.Message}");
                if (guardONaprevio)
                {
                    // Se deshace lo hecho desde el punto de guardado: la comanda queda sin promoción.
                    try { tx.Rollback("PromoComanda"); } catch { /* la tx ya se fue por arriba */ }
                }
            }
        }

        private static string Huella(List<PartidaPromo> ps)
        {
            // Huella ordenada de las partidas: el id de un regalo no cuenta (se recrea),
            // solo su contenido. Se forma con cultura invariante.
            return string.Join("|", ps.Select(p => string.Create(CultureInfo.InvariantCulture,
                $"{(p.IdPromoRegalo > 0 ? 0 : p.Id)};{p.IdArticulo};{p.Status};{p.Cantidad:0.####};{p.Precio:0.####};{p.Descuento:0.##};{p.IdPromoRegalo};{p.IdOrigen};{p.EsRegalo}"))
                .OrderBy(s => s, System.StringComparer.Ordinal));
        }
    }
}
