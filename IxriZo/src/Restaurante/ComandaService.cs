using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Articulos;
using IxriZo.Core.Ventas;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Acceso a datos para Comandas usando las tablas dbo.MaestroComandas y
    /// dbo.DetalleComandas. Las columnas opcionales que todavía no existen se
    /// omiten desde codigo (no se rompe).
    /// </summary>
    public sealed partial class ComandaService
    {
        private static bool _hayColumnaLugar;

        private static RedondeoOpciones? _redondeoCache;
        private static bool _redondeoLeido;

        private static bool _hayColumnaTiempo;
        private static bool _hayColumnaCajaEnvio;
        private static bool _hayColumnaFolioMesero;
        private static bool _hayColumnaRecargoDomicilio;
        private static bool? _hayColumnasPromoComanda;

        /// <summary>
        /// Recorta el descuento al tope que admite el artículo. Las cortesías no se
        /// recortan. Si el recorte ocurre, el aviso explica por qué.
        /// </summary>
        internal static decimal RecortarPorTopeArticulo(int idArticulo, decimal bruto, decimal descuento,
            bool esCortesia, out string aviso)
        {
            aviso = string.Empty;
            // A zero or negative discount or gross amount passes through unchanged and leaves the
            // warning empty.
            if (descuento <= 0 || bruto <= 0) return descuento;
            // Comps are never capped, not even on items that do not allow discounts.
            if (esCortesia) return descuento;

            ArticuloSnapshot snap;
            try
            {
                snap = ArticuloCache.Obtener(idArticulo);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ComandaService.RecortarPorTopeArticulo] " + ex.Message);
                // If the item cannot be read, the full discount is still applied and the caller
                // gets a warning instead of an exception.
                aviso = "No se pudo leer el tope de descuento del artículo: se aplicó sin ese límite.";
                return descuento;
            }

            // A maximum of zero or less means there is no cap, not a cap of 0%. Blocking all
            // discounts is done only through NoPermiteDescuento.
            decimal? tope = snap.DescuentoMaximo > 0 ? snap.DescuentoMaximo : null;
            decimal recortado = DescuentoLinea.RecortarAlTope(bruto, descuento, tope, snap.NoPermiteDescuento, false);
            if (recortado < descuento)
            {
                // The warning is set only when the discount was actually reduced. The second
                // message is used only when a cap exists, so reading tope.Value is guarded.
                aviso = snap.NoPermiteDescuento
                    ? "El artículo no permite descuento."
                    : $"El artículo no admite más de {tope.Value:0.##}% de descuento.";
            }
            return recortado;
        }

        /// <summary>
        /// Calcula total, impuestos (IVA + IEPS) y subtotal de una partida con el
        /// mismo motor que la venta.
        /// </summary>
        internal (decimal Total, decimal Iva, decimal Subtotal) CalcularPartida(int idArticulo, decimal cantidad,
            decimal precio, decimal descuento, decimal tasaIvaFallback = 0m, bool? precioIncluyeImpuesto = null,
            bool aplicarRedondeo = true)
        {
            var snapCal = ArticuloCache.Obtener(idArticulo);
            var ivaCal = TasaIvaDeArticulo(snapCal);
            var (iepsTipo, iepsTasa) = ResolverIepsComanda(idArticulo);
            var lineaCal = new VentaCalculo.LineaInput(
                Cantidad: cantidad, PrecioUnitario: precio, DescuentoLinea: descuento,
                TasaIva: ivaCal, IepsTipoFactor: iepsTipo ?? string.Empty, IepsValor: iepsTasa,
                PrecioIncluyeImpuesto: precioIncluyeImpuesto ?? snapCal.PrecioIncluyeImpuesto);
            var totalesCal = VentaCalculo.Calcular(new[] { lineaCal },
                redondeo: aplicarRedondeo ? LeerRedondeoComanda() : null);
            // Amounts are rounded to cents away from zero, matching ReescribirLineaEnTx. Both must
            // stay in step for PartidaSinDescuento to match stored totals.
            decimal total = Math.Round(totalesCal.Total, 2, MidpointRounding.AwayFromZero);
            // The returned tax figure combines IVA and IEPS, so the subtotal excludes both taxes.
            decimal iva = Math.Round(totalesCal.Iva + totalesCal.Ieps, 2, MidpointRounding.AwayFromZero);
            decimal subtotal = total - iva;
            // The subtotal is clamped at zero so that rounding on a tiny line can never produce a
            // negative subtotal.
            if (subtotal < 0) subtotal = 0;
            return (total, iva, subtotal);
        }

        /// <summary>
        /// Importe que tendría la partida sin su descuento. Si no se puede
        /// reconstruir, devuelve el total guardado.
        /// </summary>
        public decimal ImporteSinDescuento(int idArticulo, decimal cantidad, decimal precioUnitario,
            decimal descuento, decimal total, bool deOrdenDePlataforma = false)
        {
            // A line with no discount already holds its undiscounted amount.
            if (descuento == 0m) return total;
            var partida = PartidaSinDescuento(idArticulo, cantidad, precioUnitario, descuento, total, deOrdenDePlataforma);
            // If no combination reproduces the stored total, or reading fails, the stored total is
            // returned.
            return partida?.Item1 ?? total;
        }

        /// <summary>
        /// Reconstruye total y subtotal sin descuento probando las combinaciones de
        /// entrada (precio con o sin impuesto, con o sin redondeo) hasta dar con la
        /// que reproduce el total guardado.
        /// </summary>
        internal (decimal Total, decimal Subtotal)? PartidaSinDescuento(int idArticulo, decimal cantidad,
            decimal precioUnitario, decimal descuento, decimal total, bool deOrdenDePlataforma = false)
        {
            // Returns null, and never a tuple, for a line with no discount.
            if (descuento == 0m) return null;
            try
            {
                bool ficha = ArticuloCache.Obtener(idArticulo).PrecioIncluyeImpuesto;
                bool conRedondeo = LeerRedondeoComanda() != null;
                foreach (var (incluyeImpuesto, redondear) in CombinacionesDeEntrada(ficha, conRedondeo, deOrdenDePlataforma))
                {
                    // A combination counts only when the line with its discount reproduces the
                    // stored total to the cent. The first match wins, so the order from
                    // CombinacionesDeEntrada decides between two combinations that happen to give
                    // the same total.
                    if (CalcularPartida(idArticulo, cantidad, precioUnitario, descuento, 0m, incluyeImpuesto, redondear).Item1 == total)
                    {
                        var sinDescuento = CalcularPartida(idArticulo, cantidad, precioUnitario, 0m, 0m, incluyeImpuesto, redondear);
                        return (sinDescuento.Item1, sinDescuento.Item3);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[ComandaService.PartidaSinDescuento] artículo {idArticulo}: {ex.Message}");
                return null;
            }
        }

        private static IEnumerable<(bool IncluyeImpuesto, bool Redondear)> CombinacionesDeEntrada(bool ficha,
            bool conRedondeo, bool deOrdenDePlataforma)
        {
            // The HashSet keeps the first position of each pair, so the platform pair stays first
            // even though the loop adds it again.
            var vistas = new HashSet<(bool, bool)>();
            var candidatas = new List<(bool, bool)>();
            // Las órdenes de plataforma llegan con precio con impuesto y sin redondeo.
            if (deOrdenDePlataforma) candidatas.Add((true, false));
            // The item record's own setting is tried before its opposite, and rounding before no
            // rounding. For example, with a price including tax, rounding configured and a
            // platform order, the order is (true,false), (true,true), (false,true), (false,false).
            // The later copy of (true,false) is dropped by the set.
            foreach (bool incluye in new[] { ficha, !ficha })
            {
                foreach (bool redondear in conRedondeo ? new[] { true, false } : new[] { true })
                    candidatas.Add((incluye, redondear));
            }
            foreach (var candidata in candidatas)
            {
                // Nothing is yielded until the caller asks, so combinations after the first match
                // are never calculated.
                if (vistas.Add(candidata))
                    yield return candidata;
            }
        }

        /// <summary>
        /// Indica si la comanda proviene de una plataforma externa
        /// (IdOrdenPlataforma &gt; 0). Si la columna no existe, devuelve false.
        /// </summary>
        internal static bool EsOrdenDePlataforma(SqlConnection cnn, SqlTransaction? tx, int idComanda)
        {
            if (idComanda <= 0) return false;
            try
            {
                // COL_LENGTH is checked before running a dynamic query, so that a database without
                // the column neither fails to compile nor returns a row. A null result then reads
                // as false.
                using var cmd = new SqlCommand(
                    "IF COL_LENGTH('dbo.MaestroComandas','IdOrdenPlataforma') IS NOT NULL " +
                    "EXEC sp_executesql N'SELECT CASE WHEN ISNULL(IdOrdenPlataforma,0) > 0 THEN 1 ELSE 0 END " +
                    "FROM dbo.MaestroComandas WHERE IdComanda=@c', N'@c INT', @c=@c",
                    cnn, tx);
                cmd.Parameters.AddWithValue("@c", idComanda);
                var v = cmd.ExecuteScalar();
                // A missing row or missing column yields null and counts as not a platform order.
                return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ComandaService.EsOrdenDePlataforma] {ex.Message}");
                return false;
            }
        }

        public bool EsOrdenDePlataforma(int idComanda)
        {
            if (idComanda <= 0) return false;
            // Any failure to connect is also treated as not a platform order.
            try { using var cnn = Abrir(); return EsOrdenDePlataforma(cnn, null, idComanda); }
            catch { return false; }
        }
        private static bool TienenColumnasDeAjuste(SqlConnection cnn, SqlTransaction tx)
        {
            // DetalleComandas puede no traer todavía la bandera, el motivo ni el
            // importe de la cortesía: sin esas columnas la zona queda sin funcionalidad.
            try
            {
                using var cmd = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH('dbo.DetalleComandas','EsCortesia') IS NULL
                                    OR COL_LENGTH('dbo.DetalleComandas','IdMotivoAjuste') IS NULL
                                    OR COL_LENGTH('dbo.DetalleComandas','ImporteCortesia') IS NULL
                              THEN 0 ELSE 1 END", cnn, tx);
                // All three columns must exist, otherwise adjustment columns are never read or
                // written.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ComandaService.TienenColumnasDeAjuste] {ex.Message}");
                return false;
            }
        }

        private void ReescribirLineaEnTx(SqlConnection cnn, SqlTransaction tx, int idDetalle,
            int idArticulo, decimal cantidad, decimal precioUnitario, decimal descuento, decimal tasaIva)
        {
            // Mismo motor que CalcularPartida.
            var snapCal = ArticuloCache.Obtener(idArticulo);
            var ivaCal = TasaIvaDeArticulo(snapCal);
            var (iepsTipo, iepsTasa) = ResolverIepsComanda(idArticulo);
            var lineaCal = new VentaCalculo.LineaInput(
                Cantidad: cantidad, PrecioUnitario: precioUnitario, DescuentoLinea: descuento,
                TasaIva: ivaCal, IepsTipoFactor: iepsTipo ?? string.Empty, IepsValor: iepsTasa,
                PrecioIncluyeImpuesto: snapCal.PrecioIncluyeImpuesto);
            var totalesCal = VentaCalculo.Calcular(new[] { lineaCal },
                redondeo: LeerRedondeoComanda());
            // IEPS is rounded on its own for its column, and again inside the combined tax figure.
            // Because of this, the stored IVA column includes IEPS.
            decimal total = Math.Round(totalesCal.Total, 2, MidpointRounding.AwayFromZero);
            decimal ieps = Math.Round(totalesCal.Ieps, 2, MidpointRounding.AwayFromZero);
            decimal iva = Math.Round(totalesCal.Iva + totalesCal.Ieps, 2, MidpointRounding.AwayFromZero);
            decimal subtotal = total - iva;
            if (subtotal < 0) subtotal = 0;

            using var cmd = new SqlCommand(@"
                UPDATE dbo.DetalleComandas
                   SET Cantidad = @c, PrecioUnitario = @p, Descuento = @d,
                       Subtotal = @s, IVA = @iva, Total = @t
                 WHERE IdDetalleComanda = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@c", cantidad);
            cmd.Parameters.AddWithValue("@p", precioUnitario);
            cmd.Parameters.AddWithValue("@d", descuento);
            cmd.Parameters.AddWithValue("@s", subtotal);
            cmd.Parameters.AddWithValue("@iva", iva);
            cmd.Parameters.AddWithValue("@t", total);
            cmd.Parameters.AddWithValue("@id", idDetalle);
            cmd.ExecuteNonQuery();

            // The IEPS column is optional, so it is written in a separate statement only when it
            // exists. The first UPDATE must not name it.
            if (ColumnaExiste(cnn, tx, "DetalleComandas", "IEPS"))
            {
                using var cmdIeps = new SqlCommand(
                    "UPDATE dbo.DetalleComandas SET IEPS=@i WHERE IdDetalleComanda=@id", cnn, tx);
                cmdIeps.Parameters.AddWithValue("@i", ieps);
                cmdIeps.Parameters.AddWithValue("@id", idDetalle);
                cmdIeps.ExecuteNonQuery();
            }
        }

        // Lee la línea con UPDLOCK+HOLDLOCK: la misma cuenta puede correrse desde
        // dos terminales a la vez, y entre la lectura y la escritura no debe entrar
        // nadie más a modificar esa partida.
        private static LineaComanda LeerLinea(SqlConnection cnn, SqlTransaction tx, int idDetalle)
        {
            using var cmd = new SqlCommand(@"
                SELECT d.IdComanda, d.IdArticulo, ISNULL(d.Status,1), d.Cantidad, d.PrecioUnitario,
                       ISNULL(d.Descuento,0), ISNULL(d.Total,0), ISNULL(a.Nombre,'')
                FROM   dbo.DetalleComandas d WITH (UPDLOCK, HOLDLOCK)
                LEFT   JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
                WHERE  d.IdDetalleComanda = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idDetalle);
            using var rd = cmd.ExecuteReader();
            // A line deleted between the screen and this call fails here, before anything is
            // written.
            if (!rd.Read()) throw new InvalidOperationException("La partida ya no existe en la cuenta.");
            return new LineaComanda
            {
                IdComanda = rd.GetInt32(0),
                IdArticulo = rd.GetInt32(1),
                Status = Convert.ToInt32(rd.GetValue(2)),
                Cantidad = rd.GetDecimal(3),
                Precio = rd.GetDecimal(4),
                Descuento = rd.GetDecimal(5),
                Total = rd.GetDecimal(6),
                Articulo = rd.GetString(7)
            };
        }

        /// <summary>
        /// Una cuenta ya cobrada es histórica: sus partidas ya no se corrigen.
        /// Tampoco se corrigen las de una cuenta cancelada.
        /// </summary>
        private static void ExigirCuentaSinCobrarEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda)
        {
            // UPDLOCK+HOLDLOCK: sin el lock, una corrección podía colarse entre la
            // verificación y la escritura mientras otra transacción cobraba la cuenta.
            using var cmd = new SqlCommand(
                "SELECT Status, IdVenta FROM dbo.MaestroComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @c", cnn, tx);
            cmd.Parameters.AddWithValue("@c", idComanda);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) throw new InvalidOperationException("La cuenta de esa partida ya no existe.");
            int status = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
            int? idVenta = rd.IsDBNull(1) ? null : Convert.ToInt32(rd.GetValue(1));
            // A linked sale blocks the change even if the status was never set to 5.
            if (idVenta != null || status == 5)
                throw new InvalidOperationException(
                    "Esta cuenta ya se cobró" + (idVenta != null ? $" (venta #{idVenta})" : "") +
                    ": sus partidas ya no se corrigen. Si el cobro estuvo mal, lo que procede es corregir o cancelar la venta.");
            if (status == 6) throw new InvalidOperationException("Esta cuenta está cancelada.");
        }

        /// <summary>
        /// Refresca ImporteCortesia cuando la partida solo cambia de cantidad o
        /// precio y ya lleva motivo de ajuste.
        /// </summary>
        private void ActualizarImporteNoCobradoEnTx(SqlConnection cnn, SqlTransaction tx,
            int idDetalle, int idArticulo, decimal cantidad, decimal precio, decimal tasaIva)
        {
            // Without the adjustment columns this step is skipped silently, and the correction
            // goes ahead.
            if (!TienenColumnasDeAjuste(cnn, tx)) return;
            decimal bruto;
            using (var cmd = new SqlCommand(
                "SELECT ISNULL(Total,0) FROM dbo.DetalleComandas WHERE IdDetalleComanda = @id AND IdMotivoAjuste IS NOT NULL", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idDetalle);
                var o = cmd.ExecuteScalar();
                // Only lines that already carry an adjustment motive get their waived amount
                // refreshed.
                if (o == null || o == DBNull.Value) return;    // sin ajuste: nada que refrescar
                bruto = Convert.ToDecimal(o);
            }
            // Lo que costaba con precio plano: el total de la línea sin el ajuste.
            var (enCanceladas, _, _) = CalcularPartida(idArticulo, cantidad, precio, 0m, tasaIva, null, aplicarRedondeo: true);
            using var upd = new SqlCommand(
                "UPDATE dbo.DetalleComandas SET ImporteCortesia = @imp WHERE IdDetalleComanda = @id", cnn, tx);
            // The waived amount is the flat-price total minus the stored total, clamped at zero.
            upd.Parameters.AddWithValue("@imp", Math.Max(0m, enCanceladas - bruto));
            upd.Parameters.AddWithValue("@id", idDetalle);
            upd.ExecuteNonQuery();
        }

        /// <summary>
        /// Cambia cantidad y/o precio de una partida que ya se confirmó, sin
        /// cancelarla. Transaccional con UPDLOCK+HOLDLOCK sobre la partida y la
        /// cuenta.
        ///
        /// Toda corrección pide un MOTIVO y queda registrada.
        /// </summary>
        public void CorregirPartida(int idDetalle, decimal nuevaCantidad, decimal? nuevoPrecio,
            decimal tasaIva, string motivo, int? idUsuario, int? idAutoriza)
        {
            // Zero is rejected so that removing a line always goes through cancellation and its
            // own record.
            if (nuevaCantidad <= 0)
                throw new ArgumentException("La cantidad debe ser mayor a cero. Para quitar la partida, cancélela.",
                    nameof(nuevaCantidad));
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException(
                    "Toda corrección necesita motivo: es lo único que la distingue de un ajuste a modo.");

            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var linea = LeerLinea(cnn, tx, idDetalle);
                // The line is locked before the order, and every method here takes its locks in
                // that same order: line first, then order.
                ExigirCuentaSinCobrarEnTx(cnn, tx, linea.IdComanda);
                if (linea.Status == 5) throw new InvalidOperationException("Esa partida está cancelada.");

                decimal precio = nuevoPrecio ?? linea.Precio;
                // A price of zero is allowed. Only negative prices are rejected.
                if (precio < 0) throw new InvalidOperationException("El precio no puede ser negativo.");

                // El descuento manual va atado a unidades: se prorratea a la nueva cantidad.
                decimal descuento = linea.Descuento;
                // Prorating needs a positive old quantity to divide by. A zero or unchanged
                // quantity, or no discount, keeps the discount as it is. For example, a 30.00
                // discount on 3 units becomes 30 / 3 × 2 = 20.00 when the quantity drops to 2.
                if (linea.Cantidad > 0 && nuevaCantidad != linea.Cantidad && descuento > 0)
                    descuento = Math.Round(descuento / linea.Cantidad * nuevaCantidad, 2, MidpointRounding.AwayFromZero);

                ReescribirLineaEnTx(cnn, tx, idDetalle, linea.IdArticulo, nuevaCantidad, precio, descuento, tasaIva);
                ActualizarImporteNoCobradoEnTx(cnn, tx, idDetalle, linea.IdArticulo, nuevaCantidad, precio, tasaIva);

                // Tras corregir el precio, el PrecioDeLista viejo ya no sirve como
                // referencia: se pone en cero.
                if (nuevoPrecio.HasValue && nuevoPrecio.Value != linea.Precio &&
                    ColumnaExiste(cnn, tx, "DetalleComandas", "PrecioDeLista"))
                {
                    using var cmdLista = new SqlCommand(
                        "EXEC sp_executesql N'UPDATE dbo.DetalleComandas SET PrecioDeLista = 0 " +
                        "WHERE IdDetalleComanda = @d', N'@d INT', @d=@d", cnn, tx);
                    cmdLista.Parameters.AddWithValue("@d", idDetalle);
                    cmdLista.ExecuteNonQuery();
                }

                if (nuevoPrecio.HasValue && nuevoPrecio.Value != linea.Precio)
                    GuardarListaPartidaEnTx(cnn, tx, idDetalle, null, null);

                // Promotions are reconciled before the totals are recalculated, so the order
                // totals include any promotion change the correction causes.
                ReconciliarPromocionesEnTx(linea.IdComanda, cnn, tx);
                RecalcularTotalesComanda(linea.IdComanda, cnn, tx);

                // The log records both the old and the new quantity even when the quantity is
                // unchanged. The price is logged only when it changed.
                string detalles = $"{motivo.Trim()} · cantidad {linea.Cantidad:0.###}→{nuevaCantidad:0.###}"
                    + (nuevoPrecio.HasValue && nuevoPrecio.Value != linea.Precio
                        ? $" · precio {linea.Precio:N2}→{precio:N2}" : "");
                RegistrarAccionComanda(cnn, tx, "Corregida", linea.IdComanda, idDetalle,
                    linea.IdArticulo, linea.Articulo, nuevaCantidad, linea.Total, detalles, idUsuario, idAutoriza);

                tx.Commit();
            }
            catch
            {
                // A failed rollback is swallowed so that the original exception is the one that
                // reaches the caller.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        // ============================ Cortesía y descuentos ============================

        /// <summary>
        /// Aplica una cortesía (motivo de tipo Cortesia) o un ajuste/descuento a NIVEL
        /// DE PARTIDA. Reescribe la línea con el descuento recortado por el tope del
        /// Artículo y deja el motivo en la partida.
        ///
        /// Guarda en ImporteCortesia lo que se dejó de cobrar.
        /// </summary>
        public string AplicarAjustePartida(int idDetalle, int idMotivo, decimal porcentaje,
            decimal tasaIva, string? nota, int? idUsuario, int? idAutoriza)
        {
            // The range is checked before a connection is opened. Zero is rejected and 100 is
            // allowed.
            if (porcentaje <= 0 || porcentaje > 100)
                throw new InvalidOperationException("El porcentaje debe estar entre 0 y 100.");

            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                string aviso = AplicarAjustePartidaEnTx(cnn, tx, idDetalle, idMotivo, porcentaje,
                    tasaIva, nota, idUsuario, idAutoriza);
                tx.Commit();
                return aviso;
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Versión transaccional para que quien ya abrió la transacción no tenga que
        /// saber cómo se construye la línea.
        /// </summary>
        internal string AplicarAjustePartidaEnTx(SqlConnection cnn, SqlTransaction tx, int idDetalle,
            int idMotivo, decimal porcentaje, decimal tasaIva, string? nota, int? idUsuario, int? idAutoriza)
        {
            // This is checked again because callers with their own transaction reach this method
            // directly.
            if (porcentaje <= 0 || porcentaje > 100)
                throw new InvalidOperationException("El porcentaje debe estar entre 0 y 100.");
            string aviso = string.Empty;

            var linea = LeerLinea(cnn, tx, idDetalle);
            ExigirCuentaSinCobrarEnTx(cnn, tx, linea.IdComanda);
            if (linea.Status == 5) throw new InvalidOperationException("Esa partida está cancelada.");

            int tipo = 1; string motivoNombre = "";
            using (var cmd = new SqlCommand(
                "SELECT Tipo, Nombre FROM dbo.MotivosAjusteComanda WHERE IdMotivoAjuste = @m", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@m", idMotivo);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("El motivo no existe en el catálogo.");
                tipo = Convert.ToInt32(rd.GetValue(0));
                motivoNombre = rd.IsDBNull(1) ? "" : rd.GetString(1);
            }

            // Importe bruto de la partida con precio plano: el descuento y el tope
            // del Artículo se calculan sobre ese mismo importe.
            decimal bruto = Math.Round(linea.Cantidad * linea.Precio, 2, MidpointRounding.AwayFromZero);

            decimal descuento = Math.Round(bruto * porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
            // Revenue before the change is computed with no discount, so ImporteCortesia is
            // measured against the flat price and not against any earlier adjustment on the line.
            decimal ingresoActual = CalcularPartida(linea.IdArticulo, linea.Cantidad, linea.Precio,
                0m, tasaIva, null, aplicarRedondeo: true).Item1;
            // Only motive type 1 is a comp and skips the cap. Every other type is cut to the
            // item's maximum, or to zero if the item allows no discount.
            descuento = RecortarPorTopeArticulo(linea.IdArticulo, bruto, descuento, tipo == 1, out aviso);
            // Si el tope deja el descuento en cero y no es cortesía, no hay ajuste que aplicar.
            if (descuento <= 0 && tipo != 1)
                throw new InvalidOperationException(
                    aviso + " Para no cobrarlo, use un motivo de CORTESÍA.");

            ReescribirLineaEnTx(cnn, tx, idDetalle, linea.IdArticulo, linea.Cantidad, linea.Precio, descuento, tasaIva);

            decimal ingresoNuevo;
            // The total is read back from the row instead of recalculated, so ImporteCortesia uses
            // exactly what ReescribirLineaEnTx stored.
            using (var cmd = new SqlCommand("SELECT ISNULL(Total,0) FROM dbo.DetalleComandas WHERE IdDetalleComanda = @id",
                cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idDetalle);
                ingresoNuevo = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }

            // This is clamped at zero so that a discount which rounding turns into no change never
            // stores a negative waived amount.
            decimal importeCortesia = Math.Max(0m, ingresoActual - ingresoNuevo);

            using (var cmd = new SqlCommand(@"
                UPDATE dbo.DetalleComandas
                   SET EsCortesia = @cor, IdMotivoAjuste = @m, ImporteCortesia = @imp
                 WHERE IdDetalleComanda = @id", cnn, tx))
            {
                // The comp flag follows the motive type, so changing a line's motive can switch it
                // between comp and discount.
                cmd.Parameters.AddWithValue("@cor", tipo == 1);
                cmd.Parameters.AddWithValue("@m", idMotivo);
                cmd.Parameters.AddWithValue("@imp", importeCortesia);
                cmd.Parameters.AddWithValue("@id", idDetalle);
                cmd.ExecuteNonQuery();
            }

            ReconciliarPromocionesEnTx(linea.IdComanda, cnn, tx);
            RecalcularTotalesComanda(linea.IdComanda, cnn, tx);

            string det = $"{motivoNombre} ({porcentaje:0.##}%)" + (string.IsNullOrWhiteSpace(nota) ? "" : " · " + nota.Trim());
            // The amount logged is the waived amount, not the line total.
            RegistrarAccionComanda(cnn, tx, tipo == 1 ? "Cortesia" : "DescuentoLinea", linea.IdComanda, idDetalle,
                linea.IdArticulo, linea.Articulo, linea.Cantidad, importeCortesia, det, idUsuario, idAutoriza);

            return aviso;
        }

        /// <summary>
        /// Quita cortesía/descuento a una partida aún no cobrada y la regresa a su
        /// precio plano.
        /// </summary>
        public void QuitarAjustePartida(int idDetalle, decimal tasaIva, int? idUsuario, int? idAutoriza)
        {
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var linea = LeerLinea(cnn, tx, idDetalle);
                ExigirCuentaSinCobrarEnTx(cnn, tx, linea.IdComanda);
                // The line is rewritten at its current quantity and price with no discount before
                // the adjustment columns are cleared.
                ReescribirLineaEnTx(cnn, tx, idDetalle, linea.IdArticulo, linea.Cantidad, linea.Precio, 0m, tasaIva);
                using (var cmd = new SqlCommand(@"
                    UPDATE dbo.DetalleComandas
                       SET EsCortesia = 0, IdMotivoAjuste = NULL, ImporteCortesia = 0
                     WHERE IdDetalleComanda = @id", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idDetalle);
                    cmd.ExecuteNonQuery();
                }
                // Promotions are reconciled again because removing the adjustment changes the line
                // total.
                ReconciliarPromocionesEnTx(linea.IdComanda, cnn, tx);

                RecalcularTotalesComanda(linea.IdComanda, cnn, tx);
                RegistrarAccionComanda(cnn, tx, "AjusteQuitado", linea.IdComanda, idDetalle,
                    linea.IdArticulo, linea.Articulo, linea.Cantidad, linea.Total, "Se retiró la cortesía/descuento", idUsuario, idAutoriza);

                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }
    }
}
