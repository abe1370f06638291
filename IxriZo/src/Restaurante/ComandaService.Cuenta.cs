using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;
using IxriZo.Restaurante.Models;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Descuento a NIVEL DE CUENTA (toda la comanda). El porcentaje se aplica partida por
    /// partida, cada una con su desglose fiscal (<c>CalcularPartida</c>) y el tope de su
    /// artículo; la cuenta solo suma los resultados.
    /// </summary>
    public sealed partial class ComandaService
    {
        // ── DESCUENTO DE CUENTA ────────────────────────────────────────────────

        /// <summary>Lo que pasaría de aplicar el porcentaje a toda la cuenta, sin guardar nada.</summary>
        public DescuentoCuentaPlan PrevisualizarDescuentoCuenta(int idComanda, int idMotivoAjuste, decimal? porcentajeManual = null)
        {
            // The motive row decides everything that follows; a missing, inactive or
            // cancellation-type motive yields a plan carrying only Impedimento, with no amounts.
            using var cnn = Abrir();

            // El motivo manda: su porcentaje sugerido si no se teclea otro, y su tipo
            // (cortesía o cancelación).
            string motivo = string.Empty;
            decimal sugerido = 0m;
            bool requiereAut = false;
            int tipo = 0;
            bool activo = false;
            using (var cmd = new SqlCommand(
                "SELECT Nombre, PorcentajeSugerido, RequiereAutorizacion, Tipo, Activo\r\n" +
                    "                    FROM dbo.MotivosAjusteComanda WHERE IdMotivoAjuste = @m", cnn))
            {
                cmd.Parameters.AddWithValue("@m", idMotivoAjuste);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return new DescuentoCuentaPlan { Impedimento = "El motivo ya no existe en el catálogo." };
                motivo    = r["Nombre"]?.ToString() ?? string.Empty;
                // A NULL suggested percentage becomes 0, so unless a manual percentage is passed
                // the plan stops at the "greater than zero" check.
                sugerido  = r["PorcentajeSugerido"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PorcentajeSugerido"]);
                requiereAut = r["RequiereAutorizacion"] != DBNull.Value && Convert.ToBoolean(r["RequiereAutorizacion"]);
                tipo      = r["Tipo"] == DBNull.Value ? 0 : Convert.ToInt32(r["Tipo"]);
                activo    = r["Activo"] != DBNull.Value && Convert.ToBoolean(r["Activo"]);
            }
            if (!activo) return new DescuentoCuentaPlan { Impedimento = "El motivo '" + motivo + "' está desactivado." };
            // Type 1 is treated as courtesy further down; only type 3 is refused here, any other
            // type is previewed as an ordinary discount.
            if (tipo == 3) // 3 = cancelación
                return new DescuentoCuentaPlan { Impedimento = "'" + motivo + "' es un motivo de CANCELACIÓN, no de descuento." };

            // A manual percentage always wins over the suggested one, even when it is outside the
            // allowed range; the next two checks reject 0 or less and anything above 100.
            decimal porcentaje = porcentajeManual ?? sugerido;
            if (porcentaje <= 0m) return new DescuentoCuentaPlan { Impedimento = "El porcentaje debe ser mayor a cero." };
            if (porcentaje > 100m) return new DescuentoCuentaPlan { Impedimento = "El porcentaje no puede pasar de 100." };

            // Preview runs with no transaction and aplicar false, so nothing is written; motive id
            // 0 also keeps the per-item motive mark off.
            var (ajuste, totalDespues, impedimento, aviso) =
                SimularDescuento(idComanda, porcentaje, cnn, null, aplicar: false, esCortesia: tipo == 1, idMotivoAjuste: 0);

            // A valid percentage can still produce no discount when every item's cap cuts it to
            // zero; that is reported as an impediment, with the cap warning appended when there is
            // one.
            if (string.IsNullOrEmpty(impedimento) && ajuste <= 0m)
                impedimento = string.IsNullOrEmpty(aviso)
                    ? "Ninguna partida de esta cuenta admite ese descuento."
                    : "Ninguna partida de esta cuenta admite ese descuento. " + aviso;

            return new DescuentoCuentaPlan
            {
                IdMotivoAjuste = idMotivoAjuste, Motivo = motivo, Porcentaje = porcentaje,
                RequiereAutorizacion = requiereAut,
                ImporteEstimado = ajuste, TotalDespues = totalDespues,
                Impedimento = impedimento, Aviso = aviso
            };
        }

        /// <summary>
        /// Aplica el descuento a TODA la cuenta en su propia transacción: cada partida recibe
        /// su parte (vía <c>CalcularPartida</c>), topada por artículo, y se recalculan los
        /// totales de la comanda. El importe queda firmado en la bitácora.
        /// </summary>
        public void AplicarDescuentoCuenta(int idComanda, int idMotivoAjuste, decimal porcentaje, int? idUsuarioAutoriza, string cliente = null, int? idUsuario = null)
        {
            // Same 0 < p ≤ 100 range as the core method, checked before a connection is opened.
            if (porcentaje <= 0m || porcentaje > 100m)
                throw new InvalidOperationException("El porcentaje del descuento debe estar entre 0 y 100.");

            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction();
            try
            {
                AplicarDescuentoCuentaEnTx(cnn, tx, idComanda, idMotivoAjuste, porcentaje, idUsuarioAutoriza, cliente, idUsuario);
                tx.Commit();
            }
            catch
            {
                // A failing rollback is only logged so the original exception is the one rethrown.
                try { tx.Rollback(); } catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ComandaService] " + ex.Message); }
                throw;
            }
        }

        /// <summary>
        /// Núcleo del descuento de toda la cuenta, para correr DENTRO de la transacción de quien
        /// ya opera sobre la comanda. Misma regla que el descuento normal de una cuenta.
        /// <paramref name="cliente"/> es la identidad del pedido; se firma en la nota de la
        /// bitácora junto con el concepto del descuento.
        /// </summary>
        internal void AplicarDescuentoCuentaEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda, int idMotivoAjuste, decimal porcentaje, int? idUsuarioAutoriza, string cliente, int? idUsuario)
        {
            // Checked again here because callers inside their own transaction reach this method
            // without the public wrapper.
            if (porcentaje <= 0m || porcentaje > 100m)
                throw new InvalidOperationException("El porcentaje del descuento debe estar entre 0 y 100.");

            // Una cuenta cobrada o cancelada no se descuenta: el dinero ya se fue.
            using (var c = new SqlCommand(
                "SELECT ISNULL(Status,1) FROM dbo.MaestroComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @id", cnn, tx))
            {
                c.Parameters.AddWithValue("@id", idComanda);
                var st = c.ExecuteScalar();
                if (st == null || st == DBNull.Value) throw new InvalidOperationException("La cuenta ya no existe.");
                int status = Convert.ToInt32(st);
                if (status == (int)StatusComanda.Cobrada || status == (int)StatusComanda.Cancelada)
                    throw new InvalidOperationException("La cuenta ya está cerrada o cancelada: no admite descuento.");
            }

            bool esCortesia = false;
            using (var c = new SqlCommand(
                "SELECT ISNULL(Tipo,0) FROM dbo.MotivosAjusteComanda WHERE IdMotivoAjuste = @m", cnn, tx))
            {
                c.Parameters.AddWithValue("@m", idMotivoAjuste);
                object t = c.ExecuteScalar();
                // A missing motive or a NULL type counts as not courtesy rather than an error.
                esCortesia = t != null && t != DBNull.Value && Convert.ToInt32(t) == 1; // 1 = cortesía
            }

            // Applies per-item amounts first; any impediment (such as no items) throws and the
            // caller's transaction is rolled back.
            var (importe, totalDespues, impedimento, avisoTope) =
                SimularDescuento(idComanda, porcentaje, cnn, tx, aplicar: true, esCortesia: esCortesia, idMotivoAjuste: idMotivoAjuste);
            if (!string.IsNullOrEmpty(impedimento)) throw new InvalidOperationException(impedimento);

            string nombreMotivo;
            using (var c = new SqlCommand(
                "SELECT ISNULL(Nombre, N'') FROM dbo.MotivosAjusteComanda WHERE IdMotivoAjuste = @m", cnn, tx))
            {
                c.Parameters.AddWithValue("@m", idMotivoAjuste);
                nombreMotivo = Convert.ToString(c.ExecuteScalar()) ?? "";
            }
            // El concepto del descuento va en la BITÁCORA, con el cliente del pedido.
            string concepto = porcentaje.ToString("0.##", CultureInfo.InvariantCulture) + " % a toda la cuenta"
                              + (nombreMotivo.Length > 0 ? " «" + nombreMotivo + "»" : "");
            // The amount logged is the reduction computed by the simulation, not the raw
            // percentage of the list total.
            RegistrarAccionComanda(cnn, tx, "DescuentoCuenta", idComanda, 0, 0,
                                   "", 0m, importe,
                                   IxriZo.Core.Restaurante.PantallaComanda.NotaConCliente(concepto, cliente),
                                   idUsuario, idUsuarioAutoriza);

            // Se firman en la cuenta el motivo, el porcentaje y quién autorizó.
            using (var c = new SqlCommand(@"
                UPDATE dbo.MaestroComandas
                   SET IdMotivoAjuste      = @m,
                       PorcentajeDescuento = @p,
                       AutorizoDescuento   = @a
                 WHERE IdComanda = @id", cnn, tx))
            {
                c.Parameters.AddWithValue("@m", idMotivoAjuste);
                c.Parameters.AddWithValue("@p", porcentaje);
                // Without an authorising user the column is set to NULL, clearing any earlier
                // value.
                c.Parameters.AddWithValue("@a", idUsuarioAutoriza ?? (object)DBNull.Value);
                c.Parameters.AddWithValue("@id", idComanda);
                c.ExecuteNonQuery();
            }
            // Promotions are reconciled before totals are summed, so the order header reflects
            // both the new item amounts and any promotion changes.
            ReconciliarPromocionesEnTx(idComanda, cnn, tx);
            RecalcularTotalesComanda(idComanda, cnn, tx);
        }

        /// <summary>
        /// Calcula CUÁNTO se iría de descuento (y qué total quedaría), partida por partida,
        /// con la misma matemática fiscal de <c>CalcularPartida</c>.<br/>
        /// Con <paramref name="aplicar"/> escribe también el desglose fiscal y la firma de
        /// motivo de cada partida.
        /// </summary>
        internal (decimal Ajuste, decimal TotalDespues, string Impedimento, string Aviso) SimularDescuento(
            int idComanda, decimal porcentaje, SqlConnection cnn, SqlTransaction tx,
            bool aplicar = false, bool esCortesia = false, int idMotivoAjuste = 0)
        {
            var partidas = new List<(int IdDetalle, int Idr, decimal Cantidad, decimal PrecioLista)>();
            // Gift items from promotions are excluded only where that column exists; on older
            // schemas every non-cancelled item is discounted.
            string filtroRegalo = ColumnaExiste(cnn, tx, "DetalleComandas", "IdPromocionRegalo")
                ? " AND ISNULL(IdPromocionRegalo,0) = 0" : string.Empty;
            using (var cmd = new SqlCommand(
                "SELECT IdDetalleComanda, IdArticulo, Cantidad, PrecioUnitario\r\n" +
                    "                    FROM dbo.DetalleComandas\r\n" +
                    "                   WHERE IdComanda = @id AND ISNULL(Status,1) <> 5" + filtroRegalo + "\r\n" +
                    "                   ORDER BY IdDetalleComanda", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idComanda);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    partidas.Add((Convert.ToInt32(r["IdDetalleComanda"]), Convert.ToInt32(r["IdArticulo"]),
                                  Convert.ToDecimal(r["Cantidad"]), Convert.ToDecimal(r["PrecioUnitario"])));
            }
            if (partidas.Count == 0)
                return (0m, 0m, "La cuenta no tiene partidas que descontar.", string.Empty);

            decimal ajuste = 0m, totalDespues = 0m;
            bool esPlataforma = EsOrdenDePlataforma(cnn, tx, idComanda);
            // Un jalón para todas las partidas: el IEPS se lee de la memoria, no una query por renglón.
            PrecargarIeps(partidas.Select(p => p.Idr));
            var topadas = new List<string>();  // artículos que se rebajaron MENOS por su tope
            // El motivo se guarda en la partida solo al aplicar, con un motivo y si existen
            // las columnas de ajuste.
            bool guardarMotivoPartida = aplicar && idMotivoAjuste > 0 && TienenColumnasDeAjuste(cnn, tx);
            foreach (var p in partidas)
            {
                // Base and discount are each rounded to cents away from zero; e.g. 3 × 33.335 =
                // 100.005 → 100.01, and 15 % of it is 15.0015 → 15.00.
                decimal baseP = Math.Round(p.Cantidad * p.PrecioLista, 2, MidpointRounding.AwayFromZero);
                decimal descPartida = Math.Round(baseP * porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
                decimal descPedido = descPartida;
                // El porcentaje se aplica a LA CUENTA, partida por partida, hasta donde su
                // artículo lo permita (no se le niega a la cuenta entera).
                descPartida = RecortarPorTopeArticulo(p.Idr, baseP, descPartida, esCortesia, out string motivoTope);
                // Only items whose cap actually lowered the amount are counted for the warning,
                // not ones merely having a cap reason.
                if (motivoTope.Length > 0 && descPartida < descPedido)
                    topadas.Add(p.Idr.ToString());
                var (total, ivaP, subP) = CalcularPartida(p.Idr, p.Cantidad, p.PrecioLista, descPartida, 0m, null, true);

                // The reduction is measured against the item's price without discount, which
                // depends on whether the order comes from a platform, not simply as the discount
                // value.
                ajuste += ImporteSinDescuento(p.Idr, p.Cantidad, p.PrecioLista, descPartida, total, esPlataforma) - total;
                totalDespues += total;

                // Preview stops here; only apply mode writes the fiscal breakdown of each item.
                if (!aplicar) continue;
                using (var u = new SqlCommand(@"
                    UPDATE dbo.DetalleComandas
                       SET Descuento = @d, Subtotal = @s, IVA = @iva, Total = @t
                     WHERE IdDetalleComanda = @id", cnn, tx))
                {
                    u.Parameters.AddWithValue("@d", descPartida);
                    u.Parameters.AddWithValue("@s", subP);
                    u.Parameters.AddWithValue("@iva", ivaP);
                    u.Parameters.AddWithValue("@t", total);
                    u.Parameters.AddWithValue("@id", p.IdDetalle);
                    u.ExecuteNonQuery();
                }
                if (guardarMotivoPartida)
                {
                    // An item left with zero discount is cleared of courtesy flag and motive and
                    // skips the rest of the loop.
                    if (descPartida <= 0m)
                    {
                        // Sin descuento real la partida no lleva motivo: se limpia cualquier
                        // marca anterior para que el reporte por motivo no la cuente.
                        using var ac = new SqlCommand(@"
                            UPDATE dbo.DetalleComandas
                               SET EsCortesia = 0, IdMotivoAjuste = NULL, ImporteCortesia = 0
                             WHERE IdDetalleComanda = @id", cnn, tx);
                        ac.Parameters.AddWithValue("@id", p.IdDetalle);
                        ac.ExecuteNonQuery();
                        continue;
                    }
                    // El importe firmado es lo que el cliente deja de pagar frente al precio lleno.
                    decimal baseLleno = CalcularPartida(p.Idr, p.Cantidad, p.PrecioLista, 0m, 0m, null, true).Item1;
                    using var mot = new SqlCommand(@"
                    UPDATE dbo.DetalleComandas
                       SET EsCortesia = @cor, IdMotivoAjuste = @m, ImporteCortesia = @imp
                     WHERE IdDetalleComanda = @id", cnn, tx);
                    mot.Parameters.AddWithValue("@cor", esCortesia);
                    mot.Parameters.AddWithValue("@m", idMotivoAjuste);
                    mot.Parameters.AddWithValue("@imp", Math.Max(0m, baseLleno - total));
                    mot.Parameters.AddWithValue("@id", p.IdDetalle);
                    mot.ExecuteNonQuery();
                }
            }
            string avisoTope = topadas.Count == 0 ? string.Empty
                : topadas.Count == 1
                    ? "1 partida se rebajó menos: su artículo tiene tope de descuento (o no lo permite)."
                    : topadas.Count + " partidas se rebajaron menos: su artículo tiene tope de descuento (o no lo permite).";
            return (ajuste, totalDespues, string.Empty, avisoTope);
        }
    }
}
