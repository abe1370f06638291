/*
 * Adds, edits and reads the lines of a restaurant order (comanda) in SQL Server, pricing each line
 * with the shared VentaCalculo routine so that line subtotal, tax and total follow the same rules
 * as a sale. The public entry points open their own connection and transaction, and the
 * in-transaction methods do the work. After a line is inserted or its quantity changes, the code
 * runs the same chain: reconcile promotions, re-apply any standing percentage discount, then
 * recalculate order totals. Line rounding settings are read once per process into static fields
 * shared by every instance. Optional columns are checked for before they are written, so the code
 * also runs on schemas that lack them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Restaurante.Models;
using IxriZo.Ventas;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaService
    {
        // ── Redondeo del Total de la LÍNEA de comanda ───────────────
        // Fuente: POS_REDONDEO_PRECIO/PASO/MODO. UNA sola lectura por proceso con cache estático.
        private static IxriZo.Core.Ventas.RedondeoOpciones? LeerRedondeoComanda()
        {
            // After the first call this returns the cached value without reading configuration
            // again. A null cache means rounding is off or reading failed.
            if (_redondeoLeido) return _redondeoCache;
            // The flag is set before the read. If the read throws, it is not retried, and every
            // later call returns null until the process restarts.
            _redondeoLeido = true;  // intenta UNA vez por proceso; si falla, cache a null y sigue
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                // ACTIVO: SOLO POS_REDONDEO_PRECIO.
                string redPrecio = (cfg.Get("POS_REDONDEO_PRECIO") ?? string.Empty).Trim();
                // Only "TRUE" or "SI" (in any case) or exactly "1" turn rounding on. A missing key
                // reads as an empty string, so it disables rounding.
                bool activo = string.Equals(redPrecio, "TRUE", StringComparison.OrdinalIgnoreCase)
                    || redPrecio == "1"
                    || string.Equals(redPrecio, "SI", StringComparison.OrdinalIgnoreCase);
                if (!activo) { _redondeoCache = null; return null; }

                // The step defaults to 0.10 when POS_REDONDEO_PASO is missing, cannot be parsed or
                // is not positive. Parsing uses the invariant culture, so the decimal separator is
                // '.'.
                decimal paso = 0.10m;
                if (decimal.TryParse(cfg.Get("POS_REDONDEO_PASO") ?? string.Empty,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var p) && p > 0)
                    paso = p;
                if (paso <= 0) { _redondeoCache = null; return null; }

                var modo = (cfg.Get("POS_REDONDEO_MODO") ?? string.Empty).Trim().ToUpperInvariant();
                // The mode is picked by the prefix of the upper-cased value: "arriba_5" gives
                // Arriba, "ABAJO" gives Abajo, and anything else, including empty, gives Cercano.
                var m = modo.StartsWith("ABAJO") ? IxriZo.Core.Ventas.ModoRedondeo.Abajo
                    : modo.StartsWith("ARRIBA") ? IxriZo.Core.Ventas.ModoRedondeo.Arriba
                    : IxriZo.Core.Ventas.ModoRedondeo.Cercano;
                _redondeoCache = new IxriZo.Core.Ventas.RedondeoOpciones(paso, m);
            }
            catch { _redondeoCache = null; }
            // The same cached options are used by both line insertion and quantity edits, so both
            // round a line the same way.
            return _redondeoCache;
        }

        /// <summary>
        /// Tasa de IVA efectiva del artículo, alineada con VentaCalculo:
        /// si el artículo es exento → 0;
        /// en otro caso la tasa del esquema fiscal.
        /// </summary>
        internal static decimal TasaIvaDeArticulo(ArticuloSnapshot snap)
        {
            // An exempt article always gets 0, whatever its scheme rate. A non-exempt article with
            // no scheme rate also gets 0.
            if (snap.Exento) return 0m;
            return snap.TasaIvaEsquema ?? 0m;
        }

        /// <summary>
        /// Descuento de línea por oferta sin modificar el precio de la línea.
        /// Devuelve siempre el precio base; descuento = 0 si no hay promo elegible.
        /// </summary>
        public (decimal descuentoLinea, decimal precioBasePsec) ResolverOfertaComanda(
            int idArticulo, decimal precioBase, decimal cantidad, decimal tasaIvaFallback)
        {
            // Every failure path, including an exception, returns a zero discount with the
            // unchanged base price. A broken offer lookup therefore never stops a line from being
            // priced.
            try
            {
                // Non-positive article id, price or quantity cannot carry an offer.
                if (idArticulo <= 0 || precioBase <= 0 || cantidad <= 0)
                    return (0m, precioBase);
                // This global switch turns off all offers at the till.
                if (!IxriZo.Ventas.OfertasCajaConfig.AplicaOfertas)
                    return (0m, precioBase);

                // An article flagged NoPermiteDescuento never receives an offer discount, even if
                // an offer exists for it.
                var snap = ArticuloCache.Obtener(idArticulo);
                if (snap.NoPermiteDescuento) return (0m, precioBase);

                decimal tasaIva = TasaIvaDeArticulo(snap);
                var (indIeps, ieps) = ResolverIepsComanda(idArticulo);
                // An IEPS indicator of "Cuota" means the value is passed to the offer as a fixed
                // amount (IepsCuota). Any other indicator passes it as a rate (IepsTasa), with the
                // other slot set to 0.
                bool indCuota = string.Equals(indIeps, "Cuota", StringComparison.OrdinalIgnoreCase);

                var fiscal = new IxriZo.Core.Ventas.FiscalOferta(
                    TasaIva: tasaIva,
                    IepsTasa: indCuota ? 0m : ieps,
                    IepsCuota: indCuota ? ieps : 0m,
                    PrecioIncluyeImpuesto: snap.PrecioIncluyeImpuesto);

                // When the store has no warehouse id, 0 is passed as the warehouse.
                var oferta = OfertasService.ObtenerOfertaAplicada(
                    idArticulo: idArticulo,
                    precioBaseUnitario: precioBase,
                    fiscal: fiscal,
                    idTienda: Program.IdTienda,
                    idAlmacen: Program.IdAlmacen ?? 0);
                // Offers of type Nivel, and offers with a non-positive percentage, are not turned
                // into a line discount here.
                if (oferta == null
                    || oferta.Tipo == IxriZo.Core.Ventas.TipoDescuentoOferta.Nivel
                    || oferta.DescuentoPct <= 0)
                    return (0m, precioBase);

                // Only this offer's id is checked. The offer is dropped when the returned map
                // contains its id, or when requiereTranspaso comes back true.
                var disp = PromocionesConsumoService.DisponibleOfertas(
                    new[] { oferta.IdOferta }, out var requiereTranspaso);
                if (requiereTranspaso || disp.ContainsKey(oferta.IdOferta))
                    return (0m, precioBase);

                // Descuento de línea = ROUND(precioBase * cantidad * descuentoPct / 100, 2)
                decimal descLinea = Math.Round(
                    precioBase * cantidad * oferta.DescuentoPct / 100m,
                    2, MidpointRounding.AwayFromZero);
                // Example: base 85.00 × quantity 3 × 10 / 100 = 25.50. The discount is an amount
                // for the whole line, not per unit, and the price is returned untouched.
                return (descLinea, precioBase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ComandaService] oferta: {ex.Message}");
                return (0m, precioBase);
            }
        }

        // ── Líneas ────────────────────────────────────────────────────
        public int AgregarArticulo(
            int idComanda, int idArticulo, decimal cantidad,
            decimal precioUnitario, decimal tasaIva,
            decimal descuento = 0m, string notas = "",
            List<ModificadorAplicado>? modificadores = null,
            List<IxriZo.Restaurante.FrmSeleccionarComponentesKit.ComponenteElegido>? componentesKit = null,
            int? tiempoOrden = default,
            int? lugar = default,
            bool precioDeLista = false,
            decimal? recargoDomicilioPct = default,
            int? idListaPrecio = default,
            int? nivelPrecio = default,
            bool? precioIncluyeImpuesto = default)
        {
            // Runs AgregarArticuloEnTx inside this method's own transaction. Any failure rolls
            // back the line, its modifiers, its kit components and the recalculated totals
            // together, then rethrows.
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                int idDetalle = AgregarArticuloEnTx(cnn, tx, idComanda, idArticulo, cantidad,
                    precioUnitario, tasaIva, descuento, notas, modificadores, componentesKit, precioIncluyeImpuesto,
                    precioDeLista: precioDeLista, recargoDomicilioPct: recargoDomicilioPct,
                    idListaPrecio: idListaPrecio, nivelPrecio: nivelPrecio);

                // Tiempo de orden: columna opcional DetalleComandas.TiempoOrden; si no existe, se ignora.
                if (tiempoOrden.HasValue && ColumnaExiste(cnn, tx, "DetalleComandas", "TiempoOrden"))
                {
                    const string qT = "EXEC sp_executesql N'UPDATE dbo.DetalleComandas SET TiempoOrden = @t WHERE IdDetalleComanda = @d', N'@t TINYINT, @d INT', @t=@t, @d=@d";
                    using var cmdT = new SqlCommand(qT, cnn, tx);
                    // The course value is passed through the catalog's Normalizar before being
                    // stored. The parameter is declared TINYINT.
                    cmdT.Parameters.AddWithValue("@t", TiemposOrdenadoService.Catalogo().Normalizar(tiempoOrden));
                    cmdT.Parameters.AddWithValue("@d", idDetalle);
                    cmdT.ExecuteNonQuery();
                }

                // Seat numbers are clamped at zero, so a lugar of -2 is stored as 0. The write is
                // skipped when the NumLugar column does not exist.
                if (lugar.HasValue && ColumnaExiste(cnn, tx, "DetalleComandas", "NumLugar"))
                {
                    const string qL = "EXEC sp_executesql N'UPDATE dbo.DetalleComandas SET NumLugar = @l WHERE IdDetalleComanda = @d', N'@l INT, @d INT', @l=@l, @d=@d";
                    using var cmdL = new SqlCommand(qL, cnn, tx);
                    cmdL.Parameters.AddWithValue("@l", Math.Max(0, lugar.Value));
                    cmdL.Parameters.AddWithValue("@d", idDetalle);
                    cmdL.ExecuteNonQuery();
                }

                // The commit comes only after both optional updates, so the course and seat are
                // never saved without the line itself.
                tx.Commit();
                return idDetalle;
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// The caller owns the open connection and transaction and must commit or roll back; this
        /// method never does. It returns the new IdDetalleComanda. With aplicarRedondeo false, no
        /// rounding options are passed to VentaCalculo.
        /// </summary>
        internal int AgregarArticuloEnTx(
            SqlConnection cnn, SqlTransaction tx,
            int idComanda, int idArticulo, decimal cantidad,
            decimal precioUnitario, decimal tasaIva,
            decimal descuento = 0m, string notas = "",
            List<ModificadorAplicado>? modificadores = null,
            List<IxriZo.Restaurante.FrmSeleccionarComponentesKit.ComponenteElegido>? componentesKit = null,
            bool? precioIncluyeImpuesto = null,
            Boolean aplicarRedondeo = true,
            bool precioDeLista = false,
            decimal? recargoDomicilioPct = default,
            int? idListaPrecio = default,
            int? nivelPrecio = default)
        {
            // Only AgregaConCosto modifiers raise the unit price. For example, price 120 plus
            // extras of 15 and 10 gives 145, which is stored as PrecioUnitario.
            decimal extrasTotales = 0m;
            if (modificadores != null)
            {
                foreach (var m in modificadores)
                    if (m.Tipo == TipoModificador.AgregaConCosto) extrasTotales += m.PrecioExtra;
            }
            decimal precioEfectivo = precioUnitario + extrasTotales;

            // IEPS por artículo: la tasa de IVA sola no basta para un artículo gravado con IEPS.
            var snap = ArticuloCache.Obtener(idArticulo);
            // The tax rate used for pricing comes from the article snapshot, and the IEPS comes
            // from ResolverIepsComanda.
            decimal tasaIvaArt = TasaIvaDeArticulo(snap);
            var (indIeps, iepsVal) = ResolverIepsComanda(idArticulo);

            // Precio del renglón con la MISMA canonicalización fiscal que VentaCalculo.Calcular.
            var calc = IxriZo.Core.Ventas.VentaCalculo.Calcular(
                new[] {
                    new IxriZo.Core.Ventas.VentaCalculo.LineaInput(
                        cantidad, precioEfectivo, descuento, tasaIvaArt,
                        indIeps ?? string.Empty, iepsVal,
                        precioIncluyeImpuesto ?? snap.PrecioIncluyeImpuesto)
                }, 0m, 0m, aplicarRedondeo ? LeerRedondeoComanda() : null);
            // VentaCalculo's total is rounded again to two decimals with half away from zero,
            // which is the scale stored in the row.
            decimal totRedondeado = Math.Round(calc.Total, 2, MidpointRounding.AwayFromZero);
            decimal ieTotal = Math.Round(calc.Ieps, 2, MidpointRounding.AwayFromZero);
            // The IVA column stores IVA and IEPS combined. IEPS alone is kept in ieTotal for the
            // optional IEPS column.
            decimal ivTotal = Math.Round(calc.Iva + calc.Ieps, 2, MidpointRounding.AwayFromZero);
            // The subtotal is the total minus both taxes, floored at zero. Example: total 116.00
            // with taxes 16.00 gives 100.00.
            decimal subtotal = totRedondeado - ivTotal;
            if (subtotal < 0) subtotal = 0;

            // Próxima línea por comanda: UPDLOCK + transacción del llamador serializan
            // altas concurrentes sobre la misma comanda.
            int proximaLinea;
            const string qMax = "SELECT ISNULL(MAX(Linea), 0) + 1 FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @id";
            using (var c = new SqlCommand(qMax, cnn, tx))
            {
                c.Parameters.AddWithValue("@id", idComanda);
                proximaLinea = Convert.ToInt32(c.ExecuteScalar());
            }

            // New lines are inserted with Status 1, the pending state that ActualizarCantidadLinea
            // requires for edits. SCOPE_IDENTITY returns the id generated by this INSERT.
            const string qIns = @"
                    INSERT INTO dbo.DetalleComandas
                        (IdComanda, IdArticulo, Linea, Cantidad, PrecioUnitario,
                         Descuento, Subtotal, IVA, Total, Status, Notas)
                    VALUES
                        (@IdComanda, @IdArticulo, @Linea, @Cantidad, @PrecioUnitario,
                         @Descuento, @Subtotal, @IVA, @Total, 1, @Notas);
                    SELECT CAST(SCOPE_IDENTITY() AS INT);";
            using var cmd = new SqlCommand(qIns, cnn, tx);
            cmd.Parameters.AddWithValue("@IdComanda", idComanda);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@Linea", proximaLinea);
            cmd.Parameters.AddWithValue("@Cantidad", cantidad);
            cmd.Parameters.AddWithValue("@PrecioUnitario", precioEfectivo);
            cmd.Parameters.AddWithValue("@Descuento", descuento);
            cmd.Parameters.AddWithValue("@Subtotal", subtotal);
            cmd.Parameters.AddWithValue("@IVA", ivTotal);
            cmd.Parameters.AddWithValue("@Total", totRedondeado);
            cmd.Parameters.AddWithValue("@Notas", notas);
            // The later steps need this id, which is why they all run after the INSERT.
            int idDet = Convert.ToInt32(cmd.ExecuteScalar());

            // Todos los bloques que dependen del id de la fila recién creada van aquí,
            // después del INSERT, en orden de dependencia.

            // IEPS: persistirlo si la columna existe. Best-effort.
            if (ieTotal > 0)
            {
                // The column is looked up with COL_LENGTH, and any error is logged at debug level
                // and swallowed. The IEPS write only happens when the line's IEPS is above zero.
                try
                {
                    using var ci = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.DetalleComandas','IEPS') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                    if (Convert.ToInt32(ci.ExecuteScalar() ?? 0) == 1)
                    {
                        using var cu = new SqlCommand(
                            "UPDATE dbo.DetalleComandas SET IEPS = @i WHERE IdDetalleComanda = @id", cnn, tx);
                        cu.Parameters.AddWithValue("@i", ieTotal);
                        cu.Parameters.AddWithValue("@id", idDet);
                        cu.ExecuteNonQuery();
                    }
                }
                catch (Exception exI) { AppLogger.Debug($"[ComandaService] IEPS detalle: {exI.Message}"); }
            }

            // Modificadores ligados a la misma transacción.
            if (modificadores != null)
            {
                // Each modifier becomes one row tied to the new line. PrecioExtra is stored as 0
                // for types other than AgregaConCosto, so the stored extras add up to the amount
                // folded into the unit price. A null insumo is stored as DBNull.
                foreach (var m in modificadores)
                {
                    const string qMod = @"
                            INSERT INTO dbo.DetalleComandaModificadores
                                (IdDetalleComanda, IdModificador, Tipo, NombreSnapshot,
                                 PrecioExtra, AfectaInventario, IdArticuloInsumo, CantidadDelta)
                            VALUES
                                (@det, @mod, @tipo, @nom, @pe, @ai, @ins, @cd);";
                    using var cmdM = new SqlCommand(qMod, cnn, tx);
                    cmdM.Parameters.AddWithValue("@det", idDet);
                    cmdM.Parameters.AddWithValue("@mod", m.IdModificador);
                    cmdM.Parameters.AddWithValue("@tipo", (byte)m.Tipo);
                    cmdM.Parameters.AddWithValue("@nom", m.Nombre);
                    cmdM.Parameters.AddWithValue("@pe", m.Tipo == TipoModificador.AgregaConCosto ? m.PrecioExtra : 0m);
                    cmdM.Parameters.AddWithValue("@ai", m.AfectaInventario);
                    cmdM.Parameters.AddWithValue("@ins", m.IdArticuloInsumo ?? (object)DBNull.Value);
                    cmdM.Parameters.AddWithValue("@cd", m.CantidadDelta);
                    cmdM.ExecuteNonQuery();
                }
            }

            // Componentes de kit, ya con el id de la línea.
            InsertarComponentesKitEnTx(cnn, tx, idDet, componentesKit);

            // Bandera de precio de lista en la línea.
            if (precioDeLista && ColumnaExiste(cnn, tx, "DetalleComandas", "PrecioDeLista"))
            {
                // The flag is only ever set to 1. When precioDeLista is false the column is not
                // touched.
                const string qPL = "EXEC sp_executesql N'UPDATE dbo.DetalleComandas SET PrecioDeLista = 1 WHERE IdDetalleComanda = @d', N'@d INT', @d=@d";
                using var cmdPL = new SqlCommand(qPL, cnn, tx);
                cmdPL.Parameters.AddWithValue("@d", idDet);
                cmdPL.ExecuteNonQuery();
            }

            // The write runs only when a percentage was given and HayColumnaRecargoDomicilio
            // reports the column.
            if (recargoDomicilioPct.HasValue && HayColumnaRecargoDomicilio(cnn, tx))
            {
                const string qRecarg = "EXEC sp_executesql N'UPDATE dbo.DetalleComandas SET RecargoDomicilioPct = @p WHERE IdDetalleComanda = @d', N'@p DECIMAL(9,4), @d INT', @p=@p, @d=@d";
                using var cmdR = new SqlCommand(qRecarg, cnn, tx);
                // The parameter is typed explicitly as DECIMAL(9,4), matching the type declared in
                // the sp_executesql parameter list.
                cmdR.Parameters.Add("@p", SqlDbType.Decimal).Value = recargoDomicilioPct.Value;
                cmdR.Parameters["@p"].Precision = 9;
                cmdR.Parameters["@p"].Scale = 4;
                cmdR.Parameters.AddWithValue("@d", idDet);
                cmdR.ExecuteNonQuery();
            }

            // Procedencia de precio por renglón (lista/nivel del catálogo).
            if (idListaPrecio.HasValue || nivelPrecio.HasValue)
                GuardarListaPartidaEnTx(cnn, tx, idDet, idListaPrecio, nivelPrecio);

            // The order matters. Promotions are reconciled first, then the standing discount is
            // redistributed, and only then are order totals recalculated, so the totals include
            // both.
            ReconciliarPromocionesEnTx(idComanda, cnn, tx);
            // Re-aplicar descuento por % si la cuenta ya traía descuento vigente.
            // Sin esto, agregar un item después del descuento del mesero deja
            // MaestroComandas.PorcentajeDescuento apuntando a un valor que ya no
            // corresponde a ningún subtotal real.
            ReaplicarDescuentoVigente(idComanda, cnn, tx);
            // Order totals are recalculated inside the caller's transaction, so they roll back
            // together with the line if anything later fails.
            RecalcularTotalesComanda(idComanda, cnn, tx);
            return idDet;
        }

        /// <summary>
        /// Si la comanda tiene PorcentajeDescuento > 0, re-llama SimularDescuento
        /// para repartir el monto sobre los subtotales actuales y dejar el campo
        /// PorcentajeDescuento alineado con el nuevo descuento total.
        /// Pasa por SimularDescuento en vez de duplicar la fórmula para mantener
        /// una sola fuente de verdad del cálculo.
        /// </summary>
        private void ReaplicarDescuentoVigente(int idComanda, SqlConnection cnn, SqlTransaction tx)
        {
            // Any error here is logged as a warning and swallowed. A problem re-applying the
            // discount does not undo the line change that triggered it.
            try
            {
                // If the schema has no PorcentajeDescuento column, there is nothing to re-apply.
                if (!ColumnaExiste(cnn, tx, "MaestroComandas", "PorcentajeDescuento")) return;

                decimal pct;
                int idMotivoAjuste = 0;
                using (var cmdR = new SqlCommand(
                    "SELECT ISNULL(PorcentajeDescuento,0), ISNULL(IdMotivoAjuste,0) FROM dbo.MaestroComandas WHERE IdComanda=@id", cnn, tx))
                {
                    cmdR.Parameters.AddWithValue("@id", idComanda);
                    using var r = cmdR.ExecuteReader();
                    // If the order row is missing, the method returns without doing anything.
                    if (!r.Read()) return;
                    pct = Convert.ToDecimal(r.GetValue(0));
                    idMotivoAjuste = Convert.ToInt32(r.GetValue(1));
                }
                // A null or zero stored percentage means no discount is in force.
                if (pct <= 0) return;

                // The motive counts as a sale motive only when its Tipo is 1. A missing motive row
                // or a null Tipo leaves it false.
                bool esMotivoVenta = false;
                if (idMotivoAjuste > 0)
                {
                    using var cmdT = new SqlCommand(
                        "SELECT ISNULL(Tipo,0) FROM dbo.MotivosAjusteComanda WHERE IdMotivoAjuste = @m",
                        cnn, tx);
                    cmdT.Parameters.AddWithValue("@m", idMotivoAjuste);
                    var tipoRaw = cmdT.ExecuteScalar();
                    esMotivoVenta = tipoRaw != null && tipoRaw != DBNull.Value && Convert.ToInt32(tipoRaw) == 1;
                }

                // Passes the stored percentage and motive, so SimularDescuento redistributes the
                // discount over the current line subtotals.
                SimularDescuento(idComanda, pct, cnn, tx, true, esMotivoVenta, idMotivoAjuste);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[ComandaService] re-aplicar descuento vigente: {ex.Message}");
            }
        }

        public ResultadoCancelacionPartida CancelarArticulo(int idDetalleComanda, string? motivo = null, int? idUsuario = null,
            int? idAutoriza = null)
        {
            // Delegates to CancelarPartida with false as its second argument and the same motive
            // and user data.
            return CancelarPartida(idDetalleComanda, false, motivo, idUsuario, idAutoriza);
        }

        /// <summary>
        /// Correccion rapida de cantidad de una linea AUN NO ENVIADA a cocina: reescribe la cantidad
        /// y recalcula Subtotal/IVA/Total de ese renglon con VentaCalculo.
        /// Solo permite editar lineas con Status=1
        /// (pendiente); si ya se envio a cocina el mesero debe cancelar y reagregar.
        /// </summary>
        public void ActualizarCantidadLinea(int idDetalleComanda, decimal nuevaCantidad, decimal tasaIva)
        {
            // Zero or negative quantities are rejected before any connection is opened.
            if (nuevaCantidad <= 0m) throw new ArgumentException("La cantidad debe ser mayor a cero.", nameof(nuevaCantidad));

            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                int idComanda, idArticulo, status;
                decimal precioUnitario, descuento, cantActual;
                using (var cmdL = new SqlCommand(
                    "SELECT IdComanda, IdArticulo, ISNULL(Status,1), PrecioUnitario, ISNULL(Descuento,0), ISNULL(Cantidad,0) FROM dbo.DetalleComandas WHERE IdDetalleComanda=@id",
                    cnn, tx))
                {
                    cmdL.Parameters.AddWithValue("@id", idDetalleComanda);
                    using var rd = cmdL.ExecuteReader();
                    // A missing line throws, and the catch below rolls back.
                    if (!rd.Read()) throw new InvalidOperationException("La línea ya no existe en la comanda.");
                    idComanda = rd.GetInt32(0);
                    idArticulo = rd.GetInt32(1);
                    status = Convert.ToInt32(rd.GetValue(2));
                    precioUnitario = rd.GetDecimal(3);
                    descuento = rd.GetDecimal(4);
                    cantActual = Convert.ToDecimal(rd.GetValue(5));
                }

                // Al cambiar la cantidad el descuento absoluto de la línea sigue a la
                // misma tasa por unidad, sin exceder el importe de la línea.
                if (descuento > 0m && cantActual > 0m && cantActual != nuevaCantidad)
                {
                    // The discount is scaled by the new quantity and capped at the line amount.
                    // For example, 30 on 3 units becomes 20 at quantity 2. At quantity 1 it
                    // becomes 10, but with a unit price of 8 the cap makes it 8.
                    descuento = Math.Round(descuento * nuevaCantidad / cantActual, 2, MidpointRounding.AwayFromZero);
                    decimal maxDescLinea = Math.Round(precioUnitario * nuevaCantidad, 2, MidpointRounding.AwayFromZero);
                    if (descuento > maxDescLinea) descuento = maxDescLinea;
                }

                // The status check runs before any write. A line that is not pending throws and
                // the transaction rolls back untouched.
                if (status != 1) // Pendiente
                    throw new InvalidOperationException("Solo se puede editar una línea que aún no se ha enviado a cocina.");

                // IEPS por artículo: la tasa de IVA sola no basta para un artículo gravado con IEPS.
                var snap = ArticuloCache.Obtener(idArticulo);
                // As on insert, the rate comes from the article snapshot.
                decimal tasaIvaArt = TasaIvaDeArticulo(snap);
                var (indIeps, iepsVal) = ResolverIepsComanda(idArticulo);

                // VentaCalculo = mismo criterio neto/IVA/IEPS que al agregar la línea.
                var calc = IxriZo.Core.Ventas.VentaCalculo.Calcular(
                    new[] { new IxriZo.Core.Ventas.VentaCalculo.LineaInput(
                        nuevaCantidad, precioUnitario, descuento, tasaIvaArt, indIeps ?? string.Empty, iepsVal,
                        snap.PrecioIncluyeImpuesto) }, 0m, 0m, LeerRedondeoComanda());
                decimal totRedondeado = Math.Round(calc.Total, 2, MidpointRounding.AwayFromZero);
                decimal ieTotal = Math.Round(calc.Ieps, 2, MidpointRounding.AwayFromZero);
                decimal ivTotal = Math.Round(calc.Iva + calc.Ieps, 2, MidpointRounding.AwayFromZero);
                // The subtotal is derived the same way as on insert: total minus IVA and IEPS,
                // floored at zero.
                decimal subtotal2 = totRedondeado - ivTotal;
                if (subtotal2 < 0) subtotal2 = 0;

                const string qU = "UPDATE dbo.DetalleComandas SET Cantidad=@c, Descuento=@d, Subtotal=@s, IVA=@iva, Total=@t WHERE IdDetalleComanda=@id";
                using (var cmd = new SqlCommand(qU, cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@c", nuevaCantidad);
                    cmd.Parameters.AddWithValue("@d", descuento);
                    cmd.Parameters.AddWithValue("@s", subtotal2);
                    cmd.Parameters.AddWithValue("@iva", ivTotal);
                    cmd.Parameters.AddWithValue("@t", totRedondeado);
                    cmd.Parameters.AddWithValue("@id", idDetalleComanda);
                    cmd.ExecuteNonQuery();
                }
                // IEPS al día (columna opcional).
                if (ColumnaExiste(cnn, tx, "DetalleComandas", "IEPS"))
                {
                    // The IEPS value is written even when it is zero, so the column always matches
                    // the recalculated line whenever the column exists.
                    const string qI = "UPDATE dbo.DetalleComandas SET IEPS=@i WHERE IdDetalleComanda=@id";
                    using var cmdI = new SqlCommand(qI, cnn, tx);
                    cmdI.Parameters.AddWithValue("@i", ieTotal);
                    cmdI.Parameters.AddWithValue("@id", idDetalleComanda);
                    cmdI.ExecuteNonQuery();
                }

                // Runs the same reconcile, re-discount and totals chain as AgregarArticuloEnTx,
                // before the commit.
                ReconciliarPromocionesEnTx(idComanda, cnn, tx);
                ReaplicarDescuentoVigente(idComanda, cnn, tx);
                RecalcularTotalesComanda(idComanda, cnn, tx);
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>Lectura compacta para la pantalla de edición de línea.</summary>
        public (int IdArticulo, string NombreArticulo, decimal Cantidad, bool EsKit, int Status) ObtenerLineaEditable(int idDetalleComanda)
        {
            using var cnn = Abrir();
            // The transaction lets the kit helper queries share the connection. Committing ends it
            // after the reads.
            using var tx = cnn.BeginTransaction();
            try
            {
                int idArt;
                int status;
                decimal cant;
                string nom;
                const string q = @"
                    SELECT d.IdArticulo, ISNULL(d.Status,1), ISNULL(d.Cantidad,0), ISNULL(a.Nombre,'')
                    FROM dbo.DetalleComandas d LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
                    WHERE d.IdDetalleComanda = @id";
                using (var cmd = new SqlCommand(q, cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idDetalleComanda);
                    using var rd = cmd.ExecuteReader();
                    if (!rd.Read()) throw new InvalidOperationException("La línea ya no existe en la comanda.");
                    idArt = rd.GetInt32(0);
                    status = Convert.ToInt32(rd.GetValue(1));
                    // ISNULL makes a null quantity read as 0.
                    cant = rd.GetDecimal(2);
                    nom = rd.GetString(3);
                }
                // A line counts as a kit only when the article is a kit and the line also has
                // component rows.
                bool esKit = EsArticuloKit(idArt, cnn, tx) && TieneComponentesKit(idDetalleComanda, cnn, tx);
                tx.Commit();
                return (idArt, nom, cant, esKit, status);
            }
            catch { tx.Rollback(); throw; }
        }

        public CambioComponentesKit ActualizarComponentesKit(
            int idDetalleComanda,
            List<IxriZo.Restaurante.FrmSeleccionarComponentesKit.ComponenteElegido> componentes,
            decimal tasaIva = 0m,
            int? idUsuario = null)
        {
            // The work is done by ActualizarComponentesKitEnTx inside this method's own
            // transaction.
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var result = ActualizarComponentesKitEnTx(cnn, tx, idDetalleComanda, componentes, tasaIva, idUsuario);
                tx.Commit();
                return result;
            }
            catch
            {
                // A failure during rollback is swallowed, so the caller sees the original
                // exception.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

    }
}
