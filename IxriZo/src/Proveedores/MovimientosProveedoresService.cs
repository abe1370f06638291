/*
 * Keeps the supplier payables ledger (MovimientosProveedores) and the stored balance on
 * Proveedores consistent. RegistrarMovimiento writes the ledger rows: it locks the supplier,
 * recomputes the prior balance from active rows, inserts the row with whatever optional columns
 * the schema has, updates the stored balance and, for abonos tied to a purchase, lowers that
 * purchase's SaldoPendiente. RegistrarPago and CancelarPagoProveedor build on it. They write or
 * reverse the PagosProveedores record, its application row, the foreign-currency figures and the
 * cash-drawer entry inside one transaction, which they open themselves when the caller passes
 * none. Schema probes are cached per process until InvalidarCacheEsquema clears them, and the read
 * side builds statements, pending-purchase lists and balance checks.
 */
using IxriZo.Bancos;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace IxriZo.Proveedores
{
    // Administración real de la cuenta de proveedores
    //   - Estado de cuenta: Cargos (compras a crédito) y Abonos (pagos) con saldo acumulado.
    //   - Registro y cancelación de pagos por su ID.
    //   - Verificador y recalculador de saldo.
    //   - Integración con caja (salida por pago y reverso por cancelación).
    //
    // Metodología de saldo: sólo movimientos Activo=1; saldo = SUM(cargos) − SUM(abonos).
    // El campo Proveedores.SaldoActual se mantiene sincronizado en cada movimiento y en el
    // recálculo correctivo.
    internal static class MovimientosProveedoresService
    {
        /// <summary>
        /// Ledger table name, used both in schema probes and spliced into the dynamic SQL in
        /// brackets.
        /// </summary>
        private const string Tabla = "MovimientosProveedores";

        // Cache por proceso de la existencia de tablas y columnas.
        private static readonly ConcurrentDictionary<string, bool> _tablaCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys look like "PROV.Tabla.Columna" and compare case-insensitively. A cached false is
        /// kept like a cached true, so a column added while the process runs is only seen after
        /// InvalidarCacheEsquema.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _columnaCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a concept to the ledger's TipoMovimiento text. The two cash concepts are fixed
        /// before the classifier is asked, and any concept that Clasificar does not report as Abono
        /// becomes "Cargo".
        /// </summary>
        public static string TipoDeConcepto(string concepto)
        {
            // PagoContado is an abono and CompraContado a cargo by type, but EsContadoProv keeps
            // both from moving the balance.
            if (concepto == "PagoContado") return "Abono";
            if (concepto == "CompraContado") return "Cargo";
            return CuentasPagarSaldoCalculo.Clasificar(concepto) != CuentasPagarSaldoCalculo.Naturaleza.Abono
                ? "Cargo"
                : "Abono";
        }

        // Concepto fuera de catálogo se reporta y se etiqueta «OtrosAbonos»/«OtrosCargos» según su
        // signo; el texto original queda en Observaciones.
        internal static (string Canonico, string Observaciones) NormalizarConcepto(string concepto, string observaciones)
        {
            // A null concept is treated as empty and trimmed before the catalog lookup, so " Pago
            // " is accepted as "Pago" when "Pago" is canonical.
            string entrada = (concepto ?? string.Empty).Trim();
            if (CuentasPagarSaldoCalculo.EsCanonico(entrada)) return (entrada, observaciones);

            // The fallback label depends only on whether Clasificar reports Abono. Every other
            // classification, including an empty concept, ends up as OtrosCargos.
            string etiqueta = CuentasPagarSaldoCalculo.Clasificar(entrada) ==
                              CuentasPagarSaldoCalculo.Naturaleza.Abono ? "OtrosAbonos" : "OtrosCargos";
            AppLogger.Warn($"[MovimientosProveedoresService] Concepto fuera de catálogo: '{entrada}'. Se asienta como " +
                           $"'{etiqueta}' y el texto queda en Observaciones. Corregir el llamador para que use " +
                           $"una constante de ConceptoMovimientoProv.");
            // Builds the detail that preserves the original text. Entry "Ajuste" with observations
            // "x" gives "Ajuste — x". A blank entry keeps the observations as they are, and blank
            // observations give just the entry.
            string detalle = string.IsNullOrWhiteSpace(entrada)
                ? (observaciones ?? string.Empty)
                : (string.IsNullOrWhiteSpace(observaciones) ? entrada : entrada + " — " + observaciones);
            // Whitespace-only detail becomes null, which RegistrarMovimiento later writes as
            // DBNull.
            return (etiqueta, string.IsNullOrWhiteSpace(detalle) ? null : detalle);
        }

        // Las operaciones de contado no mueven el saldo de la cuenta por pagar.
        private static bool EsContadoProv(string concepto) =>
            concepto == "CompraContado" || concepto == "PagoContado";

        /// <summary>
        /// Registra el movimiento en <c>MovimientosProveedores</c> y, en la MISMA
        /// transacción, reduce el saldo pendiente de la compra relacionada. Si algo falla no se
        /// registra el movimiento ni se reduce la cuenta: la operación nunca queda parcial.
        /// </summary>
        public static decimal RegistrarMovimiento(
            int idProveedor,
            string concepto,
            decimal monto,
            int? idCompra = null,
            int? idFormaPago = null,
            string referencia = null,
            string observaciones = null,
            int? idUsuario = null,
            int? idPagoProveedor = null,
            SqlTransaction trx = null,
            // Histórico. Modo normal = now.
            DateTime? fecha = null,
            DesgloseCredito? desglose = null,
            bool reducirSaldoCompra = true,
            // La tienda donde ocurre ESTE movimiento; NULL ⇒ contextual.
            int? idTiendaAsiento = null,
            MonedaProveedor.EnMoneda enMoneda = null,
            decimal? tasaIva = null,
            string folio = null,
            IxriZo.Core.Compras.CanalCreditoProveedor? canalCredito = null,
            int? idFormaPagoReintegro = null,
            ReciboRenglonProveedor recibo = null)
        {
            // Both argument checks run before any connection is opened, so bad input never touches
            // the database.
            if (idProveedor <= 0) throw new ArgumentException("IdProveedor inválido.", nameof(idProveedor));
            if (monto <= 0m) throw new ArgumentException("El monto debe ser mayor a cero.", nameof(monto));

            // El IVA capturado SÓLO lo declara una nota de débito u «Otros cargos».
            bool conIva = tasaIva.HasValue && tasaIva.Value > 0m;
            // This check uses the concept exactly as received, before trimming or normalization. A
            // padded " NotaDebito" with a rate is therefore rejected.
            if (conIva &&
                concepto != "OtrosCargos" &&
                concepto != "NotaDebito")
                throw new ArgumentException("Solo una nota de débito u «Otros cargos» lleva IVA capturado.", nameof(tasaIva));

            (concepto, observaciones) = NormalizarConcepto(concepto, observaciones);

            // Computed after normalization, so an off-catalog concept takes the sign of the label
            // it was given.
            var tipo = TipoDeConcepto(concepto);

            // With no caller transaction this method opens a connection and owns the transaction,
            // committing, rolling back and disposing it. With a caller transaction, commit,
            // rollback and disposal stay with the caller.
            var ownConn = trx == null;
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew(nameof(RegistrarMovimiento), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            if (ownConn) trx = cnn.BeginTransaction();

            // Everything from the supplier lock to the commit runs in this block. On failure the
            // catch rolls back only an owned transaction and always rethrows.
            try
            {
                // Serializa movimientos por proveedor para que el saldo calculado y la
                // actualización de la cuenta no mezclen operaciones concurrentes.
                BloquearProveedor(idProveedor, trx!);

                // SaldoAnterior recalculado dentro de la MISMA transacción.
                var saldoAnterior = CalcularDesglose(idProveedor, cnn, trx!).SaldoCalculado;

                // Cash concepts record the row but keep the balance. From a prior balance of 1,000
                // with monto 200, an Abono gives 800, a Cargo gives 1,200 and PagoContado stays at
                // 1,000.
                var contado = EsContadoProv(concepto);
                var saldoNuevo = contado
                    ? saldoAnterior
                    : tipo == "Abono" ? saldoAnterior - monto : saldoAnterior + monto;

                // Optional-column probes go through the cached ColumnaExiste using this
                // transaction, so the first probe runs inside it.
                bool tieneConcepto = ColumnaExiste(Tabla, "Concepto", trx);
                bool tieneUsuario = ColumnaExiste(Tabla, "IdUsuario", trx);
                bool tieneCaja = ColumnaExiste(Tabla, "IdCaja", trx);
                bool tieneTienda = ColumnaExiste(Tabla, "IdTienda", trx);
                // The user falls back to the operation context. The cash register always comes
                // from the context, and the store comes from idTiendaAsiento or, failing that, the
                // context.
                var idUsuarioFinal = idUsuario ?? ContextoOperacion.IdUsuario;
                var idCajaFinal = ContextoOperacion.IdCaja;
                var idTiendaFinal = idTiendaAsiento ?? ContextoOperacion.IdTienda;

                bool tieneIdPagoProv = ColumnaExiste(Tabla, "IdPagoProveedor", trx);
                // Base columns are always written. Estatus 'Aplicado' and Activo 1 are literals,
                // so the new row counts at once in CalcularDesglose for later movements in the
                // same transaction.
                var sbCols = new StringBuilder("IdProveedor, Fecha, TipoMovimiento, Monto, SaldoAnterior, SaldoNuevo, IdCompra, IdFormaPago, Referencia, Observaciones, Estatus, Activo");
                // Without an explicit fecha, the server-side time expression from
                // HorarioSistema.SqlAhora is inlined into VALUES. Only a supplied date becomes a
                // parameter.
                var fechaSql = fecha.HasValue ? "@Fecha" : HorarioSistema.SqlAhora();
                var sbVals = new StringBuilder($"@IdProveedor, {fechaSql}, @Tipo, @Monto, @SaldoAnterior, @SaldoNuevo, @IdCompra, @IdFormaPago, @Referencia, @Observaciones, 'Aplicado', 1");

                // Each optional column is appended to both builders in the same order, which keeps
                // the column list and the value list aligned position by position.
                if (tieneConcepto) { sbCols.Append(", Concepto"); sbVals.Append(", @Concepto"); }
                if (tieneUsuario) { sbCols.Append(", IdUsuario"); sbVals.Append(", @IdUsuario"); }
                if (tieneCaja) { sbCols.Append(", IdCaja"); sbVals.Append(", @IdCaja"); }
                if (tieneTienda) { sbCols.Append(", IdTienda"); sbVals.Append(", @IdTienda"); }
                if (tieneIdPagoProv) { sbCols.Append(", IdPagoProveedor"); sbVals.Append(", @IdPagoProveedor"); }

                // Columnas de desglose (base/IVA/IEPS) sólo si existen.
                bool tieneDesglose = desglose.HasValue &&
                    ColumnaExiste(Tabla, "ImporteBase", trx) &&
                    ColumnaExiste(Tabla, "ImporteIva", trx) &&
                    ColumnaExiste(Tabla, "ImporteIeps", trx);
                // The breakdown must equal monto rounded to two decimals. For monto 116.004, a
                // breakdown totalling 116.00 passes and 116.01 throws before the insert, which
                // rolls everything back.
                if (tieneDesglose)
                {
                    // El desglose es de ESTE importe.
                    if (desglose!.Value.Total != decimal.Round(monto, 2))
                        throw new InvalidOperationException(
                            $"El desglose del movimiento ({desglose.Value.Total:N2}) no suma su importe ({monto:N2}): no se registra.");
                    sbCols.Append(", ImporteBase, ImporteIva, ImporteIeps");
                    sbVals.Append(", @ImporteBase, @ImporteIva, @ImporteIeps");
                }

                // El importe en la moneda del proveedor, sólo si la base tiene las columnas.
                bool tieneMoneda = enMoneda != null &&
                    ColumnaExiste(Tabla, "Moneda", trx) && ColumnaExiste(Tabla, "TipoCambio", trx) &&
                    ColumnaExiste(Tabla, "ImporteMoneda", trx);
                // All three currency columns must exist. Otherwise the foreign amount is not
                // written and the row is still recorded in pesos only.
                if (tieneMoneda)
                {
                    sbCols.Append(", Moneda, TipoCambio, ImporteMoneda");
                    sbVals.Append(", @Moneda, @TipoCambioMon, @ImporteMoneda");
                }

                // Unlike the breakdown and currency columns, these three are required as soon as
                // any credit datum is supplied. A schema without them aborts the whole movement
                // instead of dropping the data.
                bool tieneFolioCredito = folio != null || canalCredito.HasValue || idFormaPagoReintegro.HasValue;
                if (tieneFolioCredito)
                {
                    if (!ColumnaExiste(Tabla, "Folio", trx) || !ColumnaExiste(Tabla, "CanalCredito", trx) ||
                        !ColumnaExiste(Tabla, "IdFormaPagoReintegro", trx))
                        throw new InvalidOperationException(
                            "Esta base todavía no tiene el folio ni el canal de las devoluciones a proveedor " +
                            "(migración V738). Entre a Configuración → Verificar/Reparar tablas y vuelva a intentarlo.");
                    sbCols.Append(", Folio, CanalCredito, IdFormaPagoReintegro");
                    sbVals.Append(", @Folio, @CanalCredito, @IdFormaPagoReintegro");
                }

                // El id del renglón se devuelve cuando hay IVA que asentar o un recibo que lo necesita.
                bool volverIdMovimiento = conIva || recibo != null;
                // The SCOPE_IDENTITY select is appended only when the new id is needed, and it
                // runs in the same batch so it returns this insert's identity.
                using var cmd = new SqlCommand(
                    $"INSERT INTO dbo.[{Tabla}] ({sbCols}) VALUES ({sbVals})" +
                    (volverIdMovimiento ? "; SELECT CAST(SCOPE_IDENTITY() AS BIGINT);" : ""), cnn, trx);

                cmd.Parameters.AddWithValue("@IdProveedor", idProveedor);
                if (tieneMoneda)
                {
                    cmd.Parameters.AddWithValue("@Moneda", enMoneda!.Moneda);
                    cmd.Parameters.AddWithValue("@TipoCambioMon", enMoneda.TipoCambio);
                    cmd.Parameters.AddWithValue("@ImporteMoneda", enMoneda.Importe);
                }
                // @Fecha is bound only when fechaSql referenced it; otherwise the inlined server
                // expression needs no parameter.
                if (fecha.HasValue) cmd.Parameters.AddWithValue("@Fecha", fecha.Value);
                cmd.Parameters.AddWithValue("@Tipo", tipo);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@SaldoAnterior", saldoAnterior);
                cmd.Parameters.AddWithValue("@SaldoNuevo", saldoNuevo);
                // Absent ids become DBNull, and blank reference or observation text is stored as
                // NULL rather than as an empty string.
                cmd.Parameters.AddWithValue("@IdCompra", (object?)idCompra ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdFormaPago", (object?)idFormaPago ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Referencia", string.IsNullOrWhiteSpace(referencia) ? (object)DBNull.Value : referencia!);
                cmd.Parameters.AddWithValue("@Observaciones", string.IsNullOrWhiteSpace(observaciones) ? (object)DBNull.Value : observaciones!);

                if (tieneConcepto) cmd.Parameters.AddWithValue("@Concepto", concepto);
                if (tieneUsuario) cmd.Parameters.AddWithValue("@IdUsuario", (object)idUsuarioFinal ?? DBNull.Value);
                if (tieneCaja) cmd.Parameters.AddWithValue("@IdCaja", (object)idCajaFinal ?? DBNull.Value);
                if (tieneTienda) cmd.Parameters.AddWithValue("@IdTienda", (object)idTiendaFinal ?? DBNull.Value);
                if (tieneIdPagoProv) cmd.Parameters.AddWithValue("@IdPagoProveedor", (object?)idPagoProveedor ?? DBNull.Value);
                if (tieneFolioCredito)
                {
                    // The folio is trimmed and a blank one becomes NULL. The channel is stored as
                    // the letter that CreditoDevolucionProveedor.LetraDe gives for it.
                    cmd.Parameters.AddWithValue("@Folio", string.IsNullOrWhiteSpace(folio) ? (object)DBNull.Value : folio!.Trim());
                    cmd.Parameters.AddWithValue("@CanalCredito", !canalCredito.HasValue
                        ? (object)DBNull.Value : CreditoDevolucionProveedor.LetraDe(canalCredito.Value));
                    cmd.Parameters.AddWithValue("@IdFormaPagoReintegro", (object?)idFormaPagoReintegro ?? DBNull.Value);
                }
                if (tieneDesglose)
                {
                    cmd.Parameters.AddWithValue("@ImporteBase", desglose!.Value.Base);
                    cmd.Parameters.AddWithValue("@ImporteIva", desglose.Value.Iva);
                    cmd.Parameters.AddWithValue("@ImporteIeps", desglose.Value.Ieps);
                }

                if (volverIdMovimiento)
                {
                    // The new ledger id goes back to the receipt. The VAT charge is registered
                    // with the same connection and transaction, so it rolls back together with the
                    // row.
                    long idMov = Convert.ToInt64(cmd.ExecuteScalar());
                    if (recibo != null) recibo.IdMovimiento = idMov;
                    if (conIva)
                        CargosIvaService.RegistrarEnTx(cnn, trx!, LibroTercero.Proveedores, idMov,
                            monto, tasaIva.Value, idUsuarioFinal);
                }
                else cmd.ExecuteNonQuery();
                // The stored balance is overwritten with the value computed from the ledger, which
                // keeps Proveedores in step with each movement.
                ActualizarSaldoProveedor(idProveedor, saldoNuevo, trx);

                // Reducción atómica del saldo pendiente de la compra (nunca negativo).
                if (reducirSaldoCompra && tipo == "Abono" && idCompra.HasValue && idCompra.Value > 0)
                {
                    // Runs only for abonos with a positive purchase id and reducirSaldoCompra left
                    // true. The previous pending amount and what was actually removed go back to
                    // the receipt.
                    var (antesCxp, quitadoCxp) = ReducirSaldoPendienteCompra(idCompra.Value, monto, trx!);
                    if (recibo != null) { recibo.SaldoDeLaCompraAntes = antesCxp; recibo.QuitadoAlSaldoDeLaCompra = quitadoCxp; }
                }

                // Commits only an owned transaction. With a caller's transaction, the returned
                // balance is still uncommitted and disappears if the caller rolls back.
                if (ownConn) trx!.Commit();
                return saldoNuevo;
            }
            catch
            {
                // A failing rollback is logged at debug level and swallowed, so the original
                // exception is the one rethrown.
                if (ownConn) { try { trx!.Rollback(); } catch (Exception ex) { AppLogger.Debug("[MovimientosProveedoresService] " + ex.Message); } }
                throw;
            }
            finally
            {
                // Only an owned transaction and connection are disposed; a caller's remain usable
                // after this method returns.
                if (ownConn)
                {
                    trx?.Dispose();
                    cnn.Dispose();
                }
            }
        }

        /// <summary>
        /// Registra un pago/abono al proveedor: inserta el pago con folio propio, su aplicación a la compra,
        /// el movimiento Abono y, si el plan lo pide, la partida de caja; todo en una transacción.
        /// El monto llega en la moneda del pago y <paramref name="tipoCambio"/> lo lleva a pesos.
        /// </summary>
        public static ResultadoPagoProv RegistrarPago(
            int idProveedor,
            decimal monto,
            int? idFormaPago = null,
            int? idCompra = null,
            string referencia = null,
            string observaciones = null,
            int? idUsuario = null,
            string usuarioNombre = null,
            decimal tipoCambio = 1m,
            string moneda = "MXN",
            string concepto = "Pago",
            SqlTransaction trx = null,
            // Histórico; NULL = now.
            DateTime? fecha = null,
            bool alCapturarLaCompra = false,
            // La partida de caja del pago; el llamador arma el plan y aquí sólo se escribe.
            PagoProveedorCajaPlan.Plan planCaja = null,
            int? idCuentaBancaria = null,
            int? idTiendaAsiento = null)
        {
            // Validation happens before any lock or connection.
            if (idProveedor <= 0) throw new ArgumentException("IdProveedor inválido.", nameof(idProveedor));
            if (monto <= 0m) throw new ArgumentException("El monto debe ser mayor a cero.", nameof(monto));

            // The payment form is checked before any connection is opened; a form that is not
            // money throws PagoProveedorRechazadoException.
            RevisarFormaDelPago(idFormaPago, alCapturarLaCompra);

            bool ownConn = trx == null;
            // A cash entry is written only when a plan is present and the plan says it posts.
            bool asientaCaja = planCaja != null && planCaja.Asienta;
            // The current store id drives both the cash-cut lock and the cash entry below.
            int idTienda = Program.IdTienda;
            // El candado del corte sólo cuando el pago toca la caja con transacción propia.
            using var candado = ownConn && asientaCaja ? TomarCandadoCorte(idTienda) : null;
            // Same ownership rule as RegistrarMovimiento: a connection and transaction are opened
            // here only when the caller supplied none.
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew(nameof(RegistrarPago), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            if (ownConn) trx = cnn.BeginTransaction();

            try
            {
                // The supplier row is locked first. RegistrarMovimiento takes the same lock again
                // later in this transaction, which it already holds.
                BloquearProveedor(idProveedor, trx!);

                // The captured amount in pesos, using the payment's rate, or a rate of 1 when the
                // given rate is zero or negative.
                var pesosCaptura = MonedaProveedor.APesos(monto, tipoCambio <= 0m ? 1m : tipoCambio);

                // La compra en su moneda, sólo para pagos a crédito de una compra concreta.
                CompraEnMoneda.Leida compra = idCompra.HasValue && idCompra.Value > 0 && !EsContadoProv(concepto)
                    ? CompraEnMoneda.Leer(idCompra.Value, trx)
                    : null;

                // Stays null when no purchase is given, the concept is cash, or Leer returned
                // null: purchase not found, currency normalized to MXN, or currency columns
                // missing.
                MonedaProveedor.Aplicacion aplicacion = null;
                if (compra != null)
                {
                    // When the payment is captured with the purchase, the whole amount in pesos
                    // counts as both historic and paid pesos with no fluctuation. It is converted
                    // to the purchase currency at the purchase's own rate, and no Procede check
                    // runs.
                    if (alCapturarLaCompra)
                        aplicacion = new MonedaProveedor.Aplicacion(
                            MonedaProveedor.AMoneda(pesosCaptura, compra.TipoCambio), pesosCaptura, pesosCaptura, 0m, null);
                    else
                    {
                        // Same currency as the purchase uses the payment's own rate. Otherwise the
                        // catalog rate for the payment date is used, or 0 when the catalog has
                        // none.
                        var tcPago = CompraEnMoneda.TipoCambioDelPago(compra, moneda, tipoCambio,
                            fecha ?? HorarioSistema.Ahora(), alCapturarLaCompra, trx);
                        // Aplicar works out the currency amount and the pesos. A refusal throws
                        // here, before the payment, the application or the ledger row is written.
                        aplicacion = MonedaProveedor.Aplicar(compra.Documento, moneda, tcPago, monto);
                        if (!aplicacion.Procede)
                            throw new PagoProveedorRechazadoException("No se registró el pago: " + aplicacion.Motivo);
                    }
                }
                // For a foreign purchase, the historic pesos drive the cap check, the application
                // row and the ledger. Otherwise the captured pesos do.
                var pesosAplicados = aplicacion?.PesosHistoricos ?? pesosCaptura;

                // Tope de lo SOLICITADO, con la fila bloqueada.
                if (!alCapturarLaCompra && idCompra.HasValue && idCompra.Value > 0 && !EsContadoProv(concepto))
                    RevisarTopeCompra(idCompra.Value, pesosAplicados, trx);

                // The payment record stores monto in the payment currency, and its ImporteMXN is
                // recomputed from the same rate rule.
                var (idPago, folioPago) = InsertarPagoProveedor(idProveedor, monto, idFormaPago, referencia,
                    observaciones, idUsuario, usuarioNombre, tipoCambio, moneda, idCompra, trx, fecha, alCapturarLaCompra,
                    idCuentaBancaria);

                // idPago is null when PagosProveedores does not exist. The application rows are
                // then skipped, but the ledger movement is still written.
                if (idPago.HasValue && idCompra.HasValue && idCompra.Value > 0)
                {
                    // ImporteAplicado holds the historic pesos. CompletarAplicacion then adds the
                    // currency amount and the pesos actually paid, and their difference is the
                    // fluctuation that cancellation later subtracts.
                    InsertarAplicacionPago(idPago.Value, idCompra.Value, pesosAplicados, trx);
                    if (aplicacion != null)
                        CompraEnMoneda.CompletarAplicacion(idPago.Value, idCompra.Value, aplicacion.ImporteMoneda, aplicacion.PesosPagados, trx);
                }

                // Runs in this transaction, so it does not commit on its own. When the concept
                // resolves to Abono, it also lowers the purchase's SaldoPendiente by
                // pesosAplicados.
                var saldo = RegistrarMovimiento(idProveedor, concepto, pesosAplicados, idCompra, idFormaPago, referencia, observaciones,
                    idUsuario, idPago, trx, fecha, idTiendaAsiento: idTiendaAsiento,
                    enMoneda: compra != null && aplicacion != null
                        ? new MonedaProveedor.EnMoneda(compra.Moneda, compra.TipoCambio, aplicacion.ImporteMoneda)
                        : null);

                // La PARTIDA DE CAJA del pago, en la misma transacción: si falla, el pago se revierte entero.
                var avisoCaja = string.Empty;
                // The cash entry shares the transaction. If it throws, the catch rolls back the
                // payment, the application and the ledger row together.
                if (asientaCaja)
                {
                    CajaService.AplicarPagoProveedorEnCaja(idTienda, Program.IdCaja, idPago.GetValueOrDefault(), planCaja,
                        ("Pago a proveedor " + folioPago).Trim(), trx);
                    // The notice uses the plan's amount, not monto, since the plan decides what
                    // leaves the drawer.
                    avisoCaja = $"Se retiraron ${planCaja.Monto:N2} de la caja.";
                }

                // The result carries the folio, the balance returned by RegistrarMovimiento and
                // any cash notice; the id is 0 when no payment table exists.
                if (ownConn) trx!.Commit();
                return new ResultadoPagoProv { IdPagoProveedor = idPago.GetValueOrDefault(), Folio = folioPago, SaldoNuevo = saldo, AvisoCaja = avisoCaja };
            }
            catch
            {
                if (ownConn) { try { trx!.Rollback(); } catch (Exception ex) { AppLogger.Debug("[MovimientosProveedoresService] " + ex.Message); } }
                throw;
            }
            finally
            {
                if (ownConn) { trx?.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Valida que la forma de pago sirva para pagar al proveedor (o para capturar la compra).
        /// </summary>
        internal static void RevisarFormaDelPago(int? idFormaPago, bool alCapturarLaCompra)
        {
            // Without a positive form id there is nothing to validate, and the payment proceeds.
            if (!idFormaPago.HasValue || idFormaPago.Value <= 0) return;

            var id = idFormaPago.Value;
            var nombre = FormasPagoFlags.NombreDe(id, null);
            var casillas = FormasPagoFlags.CasillasProveedor(id);

            // The verdict depends on context: a form allowed while capturing a purchase can be
            // refused for a standalone payment.
            VeredictoFormaProveedor veredicto = alCapturarLaCompra
                ? FormaPagoProveedor.AlCapturarCompra(nombre, casillas)
                : FormaPagoProveedor.AlPagar(nombre, casillas);

            // Only a money verdict passes.
            if (veredicto.Uso == UsoFormaProveedor.Dinero) return;
            // Credit in our favour gets its own message because it is not a payment at all.
            if (veredicto.Uso == UsoFormaProveedor.CreditoAFavorNuestro)
                throw new PagoProveedorRechazadoException(FormaPagoProveedor.MotivoCreditoAFavorNoEsPago(nombre));
            // Another refusal uses its own reason. A non-money verdict that is not flagged as a
            // refusal falls back to the payment-time diagnosis for its message.
            throw new PagoProveedorRechazadoException(veredicto.EsRechazo
                ? veredicto.Motivo
                : FormaPagoProveedor.AlPagar(nombre, casillas).Motivo);   // el diagnóstico del PAGO
        }

        /// <summary>
        /// Inserta el registro del pago en <c>PagosProveedores</c> con folio propio y devuelve su id + folio.
        /// Las columnas opcionales sólo se escriben si existen en la base.
        /// </summary>
        private static (int? Id, string Folio) InsertarPagoProveedor(
            int idProveedor, decimal monto, int? idFormaPago, string referencia, string observaciones,
            int? idUsuario, string usuarioNombre, decimal tipoCambio, string moneda, int? idCompra,
            SqlTransaction trx, DateTime? fecha = null, bool capturadoConCompra = false, int? idCuentaBancaria = null)
        {
            // Without the table, no folio is consumed and the caller gets (null, empty).
            if (!TablaExiste("PagosProveedores", trx)) return (null, string.Empty);

            // The folio is taken under a range lock that lasts until the transaction ends, so two
            // payments cannot get the same number.
            var folio = GenerarFolioPagoProveedor(trx!);

            // A rate of zero or below is stored as 1, matching the conversion used for ImporteMXN.
            var tcEfectivo = tipoCambio <= 0 ? 1m : tipoCambio;
            var importeMXN = MonedaProveedor.APesos(monto, tcEfectivo);

            // The INSERT is built incrementally; only the folio, supplier and amount are always
            // present.
            using var cmd = new SqlCommand { Connection = trx!.Connection, Transaction = trx };
            var cols = new List<string> { "Folio", "IdProveedor", "Monto" };
            var vals = new List<string> { "@Folio", "@IdProveedor", "@Monto" };
            cmd.Parameters.AddWithValue("@Folio", folio);
            cmd.Parameters.AddWithValue("@IdProveedor", idProveedor);
            cmd.Parameters.AddWithValue("@Monto", monto);

            // Columna opcional: sólo se agrega si existe en la tabla.
            void AgregarColumna(string col, string param, object value)
            {
                // A missing column is skipped silently and its parameter is never added.
                if (!ColumnaExiste("PagosProveedores", col, trx)) return;
                cols.Add(col);
                vals.Add(param);
                cmd.Parameters.AddWithValue(param, value ?? (object)DBNull.Value);
            }
            AgregarColumna("ImporteMXN", "@ImporteMXN", importeMXN);
            // A blank currency is stored as "MXN".
            AgregarColumna("Moneda", "@Moneda", string.IsNullOrWhiteSpace(moneda) ? "MXN" : moneda);
            AgregarColumna("TipoCambio", "@TipoCambio", tcEfectivo);
            AgregarColumna("IdFormaPago", "@IdFormaPago", (object?)idFormaPago ?? DBNull.Value);
            AgregarColumna("Referencia", "@Referencia", string.IsNullOrWhiteSpace(referencia) ? (object)DBNull.Value : referencia);
            AgregarColumna("Observaciones", "@Observaciones", string.IsNullOrWhiteSpace(observaciones) ? (object)DBNull.Value : observaciones);
            AgregarColumna("IdUsuario", "@IdUsuario", (object?)idUsuario ?? DBNull.Value);
            AgregarColumna("Usuario", "@Usuario", string.IsNullOrWhiteSpace(usuarioNombre) ? (object)DBNull.Value : usuarioNombre);
            // The date is written only when supplied; otherwise the column is left out of the
            // INSERT.
            if (fecha.HasValue) AgregarColumna("Fecha", "@Fecha", fecha.Value);
            AgregarColumna("CapturadoConCompra", "@CapturadoConCompra", capturadoConCompra);
            // An explicit bank account wins. Otherwise the account linked to the payment form is
            // used, if that account is still active.
            AgregarColumna("IdCuentaBancaria", "@IdCuentaBancaria", (object?)(idCuentaBancaria ?? CuentaBancariaPorOmision(idFormaPago, trx)) ?? DBNull.Value);
            // The purchase link is written only for a positive id.
            if (idCompra.HasValue && idCompra.Value > 0)
                AgregarColumna("IdCompra", "@IdCompra", idCompra.Value);

            // SCOPE_IDENTITY, cast to INT, returns this insert's id in the same round trip.
            cmd.CommandText = $"INSERT INTO dbo.PagosProveedores ({string.Join(", ", cols)}) " +
                              $"VALUES ({string.Join(", ", vals)}); SELECT CAST(SCOPE_IDENTITY() AS INT);";
            var result = cmd.ExecuteScalar();
            // The folio is returned even when no identity came back, so the caller can still label
            // the cash entry.
            return (result != null && result != DBNull.Value ? Convert.ToInt32(result) : (int?)null, folio);
        }

        // La cuenta bancaria ligada a la forma de pago, sólo si la cuenta sigue activa.
        internal static int? CuentaBancariaPorOmision(int? idFormaPago, SqlTransaction trx)
        {
            // No form or a non-positive form id means no default account.
            if (!idFormaPago.HasValue || idFormaPago.Value <= 0) return null;
            if (!ColumnaExiste("FormasPago", "IdCuentaBancaria", trx) || !TablaExiste("CuentasBancarias", trx)) return null;
            // The join drops inactive accounts, and a NULL Activo counts as active. No matching
            // row gives null.
            using var cmd = new SqlCommand(@"
                SELECT fp.IdCuentaBancaria
                  FROM dbo.FormasPago fp
                  JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = fp.IdCuentaBancaria AND ISNULL(cb.Activo, 1) = 1
                 WHERE fp.IdFormaPago = @f", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@f", idFormaPago.Value);
            var v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value ? Convert.ToInt32(v) : null;
        }

        /// <summary>Siguiente folio para pagos: PPG-AAAA-NNNNNN (consecutivo por año), bajo bloqueo
        /// UPDLOCK,HOLDLOCK.</summary>
        private static string GenerarFolioPagoProveedor(SqlTransaction trx)
        {
            // The year comes from the current system time, not from the payment's fecha, so a
            // historic payment gets a current-year folio.
            var prefijo = $"PPG-{HorarioSistema.Ahora().Year}-";
            // The consecutive is the highest numeric tail of this year's folios plus one; TRY_CAST
            // skips tails that are not numbers. UPDLOCK with HOLDLOCK makes a concurrent generator
            // wait until this transaction ends.
            using var cmd = new SqlCommand(@"
                SELECT ISNULL(MAX(TRY_CAST(RIGHT(Folio,6) AS INT)),0)+1
                FROM dbo.PagosProveedores WITH (UPDLOCK, HOLDLOCK)
                WHERE Folio LIKE @p + '%'", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@p", prefijo);
            // An empty result set still yields MAX NULL turned into 0 by ISNULL, so the first
            // folio of a year is 1.
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
            // Zero-padded to six digits: 42 becomes "PPG-AAAA-000042" style text with the current
            // year in place of AAAA.
            return prefijo + n.ToString("D6");
        }

        /// <summary>
        /// El tope del pago: <c>ImportePago &lt;= SaldoPendiente de la compra</c>. Fila bloqueada con
        /// UPDLOCK para que dos pagos concurrentes a la misma factura no pasen los dos por separado.
        /// </summary>
        public static void RevisarTopeCompra(int idCompra, decimal importe, SqlTransaction trx)
        {
            // Without the table or its pending column there is no cap, and any amount passes.
            if (!TablaExiste("Compras", trx) || !ColumnaExiste("Compras", "SaldoPendiente", trx)) return;

            // Missing columns are replaced by constants, so the SELECT keeps the same four
            // positions on any schema.
            var selCanc = ColumnaExiste("Compras", "Cancelada", trx) ? "ISNULL(Cancelada,0)" : "CAST(0 AS BIT)";
            var selFolio = ColumnaExiste("Compras", "Folio", trx) ? "Folio" : "CAST(NULL AS NVARCHAR(40))";
            // UPDLOCK keeps the purchase row locked until commit, so a second concurrent payment
            // reads it only after the first has reduced it.
            using var cmd = new SqlCommand($@"
                SELECT SaldoPendiente, ISNULL(Total,0), {selCanc}, {selFolio}
                FROM dbo.Compras WITH (UPDLOCK, ROWLOCK)
                WHERE IdCompra = @id", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idCompra);

            decimal? saldo; decimal total; bool cancelada; string folio;
            using (var dr = cmd.ExecuteReader())
            {
                // A purchase deleted since the list was opened stops the payment with an
                // instruction to reload.
                if (!dr.Read())
                    throw new PagoProveedorRechazadoException(
                        $"No se registró el pago: la compra #{idCompra} ya no existe. Vuelva a abrir la lista de pendientes.");
                // A NULL pending balance is passed as null, not zero, and
                // TopePagoProveedor.Evaluar decides how to treat it together with the total.
                saldo = dr.IsDBNull(0) ? (decimal?)null : Convert.ToDecimal(dr.GetValue(0));
                total = Convert.ToDecimal(dr.GetValue(1));
                cancelada = Convert.ToBoolean(dr.GetValue(2));
                // The message shows "#id" when the purchase has no folio.
                folio = dr.IsDBNull(3) ? $"#{idCompra}" : Convert.ToString(dr.GetValue(3)) ?? $"#{idCompra}";
            }

            // The decision and its wording come from TopePagoProveedor.Evaluar; a refusal throws
            // and undoes the transaction.
            var veredicto = TopePagoProveedor.Evaluar(importe, saldo, total, cancelada, folio);
            if (!veredicto.Procede) throw new PagoProveedorRechazadoException(veredicto.Motivo);
        }

        // La primera compra a la que se aplicó el pago (un pago puede aplicarse a varias facturas).
        private static int? PrimeraCompraAplicada(int idPagoProveedor, SqlTransaction trx)
        {
            // Without an application table there is no purchase to report.
            if (!TablaExiste("PagosProveedoresAplicaciones", trx)) return null;
            // With several purchases, the lowest IdDocumento is returned, not the first inserted.
            using var cmd = new SqlCommand(@"
                SELECT TOP 1 IdDocumento FROM dbo.PagosProveedoresAplicaciones
                WHERE IdPagoProveedor = @id AND TipoDocumento = 'COMPRA' ORDER BY IdDocumento", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idPagoProveedor);
            var v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value ? Convert.ToInt32(v) : (int?)null;
        }

        /// <summary>
        /// Graba el ancla pago↔compra en PagosProveedoresAplicaciones, en la MISMA transacción que el pago.
        /// </summary>
        private static void InsertarAplicacionPago(int idPago, int idCompra, decimal monto, SqlTransaction trx)
        {
            // Without the table the link is not recorded, and the cancellation later cannot
            // restore per-purchase balances from it.
            if (!TablaExiste("PagosProveedoresAplicaciones", trx)) return;
            // ImporteAplicado is stored in pesos, and cancellation adds it back to the purchase's
            // SaldoPendiente.
            using var cmd = new SqlCommand(@"
                INSERT INTO dbo.PagosProveedoresAplicaciones (IdPagoProveedor, IdDocumento, TipoDocumento, ImporteAplicado)
                VALUES (@IdPago, @IdDoc, 'COMPRA', @Monto)", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdPago", idPago);
            cmd.Parameters.AddWithValue("@IdDoc", idCompra);
            cmd.Parameters.AddWithValue("@Monto", monto);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Cancela un pago/abono ya registrado: regresa su retiro de caja, revierte la aplicación a la compra
        /// (incrementa el saldo pendiente de cada factura relacionada, acotado por su Total), marca el pago como
        /// cancelado (Cancelado = 1) y registra los movimientos compensatorios (Cargo) que restauran el saldo.
        /// </summary>
        /// <remarks>
        /// <para>Se repone exactamente el importe que en su día disminuyó cada factura,
        /// tomado de PagosProveedoresAplicaciones, y se acota por su total.</para>
        /// <para>Es transaccional y hace commit de una sola vez con todo el procedimiento.</para>
        /// </remarks>
        public static ResultadoPagoProv CancelarPagoProveedor(int idPagoProveedor, string motivo = null,
                                                              int? idUsuario = null, SqlTransaction trx = null)
        {
            // Rejected before any lock is taken.
            if (idPagoProveedor <= 0) throw new ArgumentException("IdPagoProveedor inválido.", nameof(idPagoProveedor));

            // The cash-cut lock is taken only with an owned transaction; a caller with its own
            // transaction is responsible for that.
            bool ownTrx = trx == null;
            int idTienda = Program.IdTienda;
            using var candado = ownTrx ? TomarCandadoCorte(idTienda) : null;
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew(nameof(CancelarPagoProveedor), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            if (ownTrx) trx = cnn.BeginTransaction();
            try
            {
                // A missing payment table is reported as a refusal rather than a SQL error.
                if (!TablaExiste("PagosProveedores", trx)) throw new PagoProveedorRechazadoException("No existe la tabla PagosProveedores.");

                // Each optional column falls back to a constant, so the reader keeps five fixed
                // positions.
                bool tieneCancelado = ColumnaExiste("PagosProveedores", "Cancelado", trx);
                var selCanc = tieneCancelado ? "ISNULL(Cancelado,0)" : "CAST(0 AS BIT)";
                var selMxn = ColumnaExiste("PagosProveedores", "ImporteMXN", trx) ? "ImporteMXN" : "CAST(NULL AS DECIMAL(18,4))";
                var selCapCompra = ColumnaExiste("PagosProveedores", "CapturadoConCompra", trx)
                    ? "ISNULL(CapturadoConCompra,0)" : "CAST(0 AS BIT)";

                int idProveedor; decimal monto; bool cancelado; decimal? importeMXN; bool capturadoConCompra;
                // UPDLOCK on the payment row makes concurrent cancellations of the same payment
                // queue, and the second one then finds it already cancelled.
                using (var cmd = new SqlCommand($@"
                    SELECT IdProveedor, Monto, {selCanc}, {selMxn}, {selCapCompra}
                    FROM dbo.PagosProveedores WITH (UPDLOCK, ROWLOCK)
                    WHERE IdPagoProveedor = @id", trx!.Connection, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idPagoProveedor);
                    using var dr = cmd.ExecuteReader();
                    if (!dr.Read()) throw new PagoProveedorRechazadoException($"No existe el pago #{idPagoProveedor}.");
                    // Columns are read by position in the order of the SELECT above.
                    idProveedor = Convert.ToInt32(dr[0]);
                    monto = Convert.ToDecimal(dr[1]);
                    cancelado = Convert.ToBoolean(dr[2]);
                    importeMXN = dr.IsDBNull(3) ? (decimal?)null : Convert.ToDecimal(dr[3]);
                    capturadoConCompra = Convert.ToBoolean(dr[4]);
                }

                // Repeating a cancellation writes nothing and just returns the stored balance, so
                // it can be retried.
                if (cancelado)
                {
                    // Ya cancelado: nada que escribir; el saldo se lee antes de cerrar la transacción.
                    var saldoActual = ObtenerSaldoActual(idProveedor, trx);
                    if (ownTrx) trx!.Commit();
                    return new ResultadoPagoProv { IdPagoProveedor = idPagoProveedor, Folio = string.Empty,
                        SaldoNuevo = saldoActual };
                }

                // The supplier can only be locked after its id has been read from the payment.
                BloquearProveedor(idProveedor, trx!);

                // Un pago capturado junto con su compra (o de contado) sólo se deshace cancelando la compra.
                if (capturadoConCompra || PagoEsDeContado(idPagoProveedor, trx!))
                    throw new PagoProveedorRechazadoException(
                        $"El pago #{idPagoProveedor} se capturó junto con la compra, así que no se cancela suelto: " +
                        "cancele la COMPRA completa (Consultas → Compras → Cancelar), que regresa el dinero, la mercancía y la cuenta del proveedor juntos. No se canceló nada.");

                // El importe a restituir en pesos, sin la fluctuación cambiaria del pago.
                decimal montoReverso = (importeMXN.HasValue && importeMXN.Value > 0m ? importeMXN.Value : monto)
                                       - CompraEnMoneda.FluctuacionDelPago(idPagoProveedor, trx);

                // The cash-drawer reversal runs before any balance change and inside the same
                // transaction, so a later failure returns the drawer too.
                var reversaCaja = CajaService.RevertirPagoProveedorEnCaja(idTienda, Program.IdCaja, idPagoProveedor, trx);
                var avisoCaja = reversaCaja.Aviso;
                // When nothing went back and no withdrawal is linked to this payment, an older
                // withdrawal recorded against the purchase for the same amount is looked for.
                // Finding one only changes the notice; no money moves.
                if (reversaCaja.Regresado == 0m && !CajaService.TieneRetiroDelPago(idPagoProveedor, trx))
                {
                    var idCompraAplicada = PrimeraCompraAplicada(idPagoProveedor, trx!);
                    if (idCompraAplicada.HasValue && CajaService.TieneRetiroLegadoPorCompra(idCompraAplicada.Value, trx, montoReverso))
                        avisoCaja = "Este pago parece haberse registrado antes de que el retiro de caja quedara ligado al pago (hay un retiro de esa compra por el mismo importe), así que no se regresó dinero al cajón automáticamente. Si ese pago salió del cajón, registre el INCREMENTO a mano con la misma forma de pago.";
                }

                // Lo devuelto a cada compra se lee de la aplicación del pago.
                if (TablaExiste("PagosProveedoresAplicaciones", trx) && TablaExiste("Compras", trx) && ColumnaExiste("Compras", "SaldoPendiente", trx))
                {
                    // Each purchase gets back exactly its applied pesos, capped at its Total, and
                    // a NULL pending balance counts as 0. Example: Total 1,000, pending 900 and
                    // 300 applied give 1,000, not 1,200.
                    using var cmdRev = new SqlCommand(@"
                        UPDATE c SET c.SaldoPendiente =
                            CASE WHEN ISNULL(c.SaldoPendiente,0) + a.ImporteAplicado > c.Total
                                 THEN c.Total
                                 ELSE ISNULL(c.SaldoPendiente,0) + a.ImporteAplicado END
                        FROM dbo.Compras c
                        INNER JOIN dbo.PagosProveedoresAplicaciones a
                            ON a.IdDocumento = c.IdCompra AND a.TipoDocumento = 'COMPRA'
                        WHERE a.IdPagoProveedor = @id", trx!.Connection, trx);
                    cmdRev.Parameters.AddWithValue("@id", idPagoProveedor);
                    cmdRev.ExecuteNonQuery();
                }

                // Without a Cancelado column the payment is never marked, and the repeated-call
                // shortcut above never applies.
                if (tieneCancelado)
                {
                    using var cmdCan = new SqlCommand("UPDATE dbo.PagosProveedores SET Cancelado = 1 WHERE IdPagoProveedor = @id", trx!.Connection, trx);
                    cmdCan.Parameters.AddWithValue("@id", idPagoProveedor);
                    cmdCan.ExecuteNonQuery();
                }

                // El cheque del pago se cancela junto con él.
                ChequeService.CancelarDelPagoEnTx(
                    trx!.Connection, trx, idPagoProveedor, motivo, idUsuario);

                // Movimiento compensatorio: un cargo por cada abono que el pago dejó en el libro, si cuadran
                // con el importe a restituir; si no, un solo cargo por el total.
                var (abonos, tiendaRegistro) = AbonosDelPagoEnLibro(idPagoProveedor, trx);
                // The per-purchase abonos must add up to the amount to restore within one cent.
                // Abonos of 600 and 400 against 1,000 give two cargos; if fluctuation left 980 to
                // restore, one cargo of 980 with no purchase is written instead.
                bool cuadra = abonos.Count > 0 && Math.Abs(abonos.Sum(a => a.Item2) - montoReverso) <= 0.01m;
                // The loop always runs at least once, so this ends up holding the balance after
                // the last compensating movement.
                decimal saldoFinal = 0m;
                // The single fallback entry carries no purchase and the whole amount to restore.
                var partidas = cuadra ? abonos : new List<(int?, decimal)> { (null, montoReverso) };
                // Each compensating movement goes through RegistrarMovimiento in this transaction.
                // A matched entry without a purchase keeps the store where the abono was recorded,
                // and each purchase entry carries the currency amount read from its application.
                foreach (var (idCompraAbono, importe) in partidas)
                {
                    saldoFinal = RegistrarMovimiento(idProveedor, "CancelacionPago", importe, idCompraAbono, null,
                        $"Cancelación pago #{idPagoProveedor}", motivo, idUsuario, idPagoProveedor, trx,
                        idTiendaAsiento: cuadra && !idCompraAbono.HasValue ? tiendaRegistro : null,
                        enMoneda: idCompraAbono.HasValue
                            ? CompraEnMoneda.EnMonedaDeLaAplicacion(idPagoProveedor, idCompraAbono.Value, trx)
                            : null);
                }

                // Purchase balances, the cancelled flag, the cheque, the drawer and the ledger are
                // all committed at once.
                if (ownTrx) trx!.Commit();
                return new ResultadoPagoProv { IdPagoProveedor = idPagoProveedor, Folio = string.Empty, SaldoNuevo = saldoFinal, AvisoCaja = avisoCaja };
            }
            catch
            {
                // Same rollback rule as the other writers: only an owned transaction, and the
                // original exception is rethrown.
                if (ownTrx) { try { trx!.Rollback(); } catch (Exception ex) { AppLogger.Debug("[MovimientosProveedoresService] " + ex.Message); } }
                throw;
            }
            finally
            {
                // Only owned resources are disposed; the cash-cut lock connection is released by
                // its using declaration.
                if (ownTrx)
                {
                    trx?.Dispose();
                    cnn.Dispose();
                }
            }
        }

        // Los abonos que el pago dejó en el libro, agrupados por compra, y la tienda donde se registraron.
        internal static (List<(int? IdCompra, decimal Importe)> PorCompra, int? Tienda) AbonosDelPagoEnLibro(int idPagoProveedor, SqlTransaction trx)
        {
            // Without the payment link column nothing can be matched, and the caller falls back to
            // a single cargo.
            if (!ColumnaExiste(Tabla, "IdPagoProveedor", trx))
                return (new List<(int?, decimal)>(), null);

            // Each filter and column is included only if the schema has it, so the query runs on
            // older tables.
            var filtroActivo = ColumnaExiste(Tabla, "Activo", trx) ? " AND ISNULL(Activo, 1) = 1" : "";
            bool tieneConcepto = ColumnaExiste(Tabla, "Concepto", trx);
            var selConcepto = tieneConcepto ? "ISNULL(Concepto, N'')" : "N''";
            var selTienda = ColumnaExiste(Tabla, "IdTienda", trx) ? "IdTienda" : "CAST(NULL AS INT)";
            // Rows with concept SaldoFavorEnviado count whatever their TipoMovimiento is, but only
            // when the Concept column exists.
            var orSaldoFavor = tieneConcepto ? " OR Concepto = N'SaldoFavorEnviado'" : "";

            // Rows are read in insertion order, and AbonosEnLibroProveedor.Agrupar merges them per
            // purchase and picks the registering store.
            var renglones = new List<AbonosEnLibroProveedor.Renglon>();
            using (var cmd = new SqlCommand($@"
                SELECT IdCompra, ISNULL(Monto, 0), {selConcepto}, {selTienda} FROM dbo.[{Tabla}]
                WHERE IdPagoProveedor = @id AND (TipoMovimiento = N'Abono'{orSaldoFavor}){filtroActivo}
                ORDER BY IdMovimientoProveedor", trx.Connection, trx))
            {
                cmd.Parameters.AddWithValue("@id", idPagoProveedor);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    renglones.Add(new AbonosEnLibroProveedor.Renglon(
                        dr.IsDBNull(0) ? (int?)null : Convert.ToInt32(dr.GetValue(0)),
                        Convert.ToDecimal(dr.GetValue(1)),
                        dr.GetString(2),
                        dr.IsDBNull(3) ? (int?)null : Convert.ToInt32(dr.GetValue(3))));
                }
            }

            // Copied into a new list so the caller receives a plain mutable list of tuples.
            var resultado = AbonosEnLibroProveedor.Agrupar(renglones);
            return (new List<(int?, decimal)>(resultado.PorCompra), resultado.TiendaRegistro);
        }

        // El pago quedó asentado como contado (PagoContado) en el libro.
        internal static bool PagoEsDeContado(int idPagoProveedor, SqlTransaction trx)
        {
            // Without either column, no payment can be recognised as cash.
            if (!ColumnaExiste(Tabla, "IdPagoProveedor", trx) || !ColumnaExiste(Tabla, "Concepto", trx)) return false;
            // A payment counts as cash if any ledger row linked to it has concept PagoContado.
            using var cmd = new SqlCommand("SELECT COUNT(1) FROM dbo.MovimientosProveedores WHERE IdPagoProveedor = @id AND Concepto = @c", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idPagoProveedor);
            cmd.Parameters.AddWithValue("@c", "PagoContado");
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        // Candado del corte de la tienda: no se mueve dinero mientras corre un Corte Z.
        internal static SqlConnection TomarCandadoCorte(int idTienda)
        {
            // AdquirirCandadoCorte returns a connection that holds the cut lock, together with the
            // lock state.
            var cnn = CajaService.AdquirirCandadoCorte(idTienda, out var estado);
            // A running cut refuses the operation before anything is written.
            if (estado == CajaService.EstadoCandadoCorte.Ocupado)
                throw new PagoProveedorRechazadoException("En esta tienda hay un Corte Z (o una cancelación de venta) en curso. Espere a que termine y vuelva a intentarlo. No se registró nada.");
            // The caller disposes this connection through its using declaration, which releases
            // the lock.
            return cnn;
        }

        public static int ObtenerDiasCreditoProveedor(int idProveedor, SqlTransaction trx = null)
        {
            // An invalid id or a missing terms table means 0 days.
            if (idProveedor <= 0) return 0;
            try
            {
                if (!TablaExiste("CondicionesPagoProveedor", trx)) return 0;
                // Any row for the supplier is taken and NULL days read as 0.
                const string sql = "SELECT TOP 1 ISNULL(DiasCredito,0) FROM dbo.CondicionesPagoProveedor WHERE IdProveedor=@id";
                // Inside a caller transaction the same connection is reused; otherwise a
                // short-lived connection is opened.
                if (trx != null)
                {
                    using var cmdTx = new SqlCommand(sql, trx.Connection, trx);
                    cmdTx.Parameters.AddWithValue("@id", idProveedor);
                    var vTx = cmdTx.ExecuteScalar();
                    return vTx == null || vTx == DBNull.Value ? 0 : Convert.ToInt32(vTx);
                }
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerDiasCreditoProveedor), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@id", idProveedor);
                var v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
            }
            catch
            {
                // Any failure, including a connection error, is reported as 0 days.
                return 0;
            }
        }

        public static decimal ObtenerSaldoActual(int idProveedor, SqlTransaction trx = null)
        {
            // An invalid id gives 0 without querying.
            if (idProveedor <= 0) return 0m;
            // Either column spelling is accepted, and the name comes from a fixed pair, never from
            // input.
            var col = ColumnaExiste("Proveedores", "SaldoActual", trx) ? "SaldoActual"
                    : ColumnaExiste("Proveedores", "saldo_actual", trx) ? "saldo_actual" : null;
            // Without a stored column, the balance is computed from the ledger instead.
            if (col == null)
            {
                if (trx != null) return CalcularDesglose(idProveedor, trx.Connection, trx).SaldoCalculado;
                return CalcularDesglose(idProveedor).SaldoCalculado;
            }

            // NULL reads as 0; ExecuteScalar returns null when the supplier does not exist, which
            // also becomes 0.
            var sql = "SELECT ISNULL([" + col + "], 0) FROM Proveedores WHERE IdProveedor = @id";
            if (trx != null)
            {
                using var cmdTx = new SqlCommand(sql, trx.Connection, trx);
                cmdTx.Parameters.AddWithValue("@id", idProveedor);
                return Convert.ToDecimal(cmdTx.ExecuteScalar() ?? 0m);
            }
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerSaldoActual), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@id", idProveedor);
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
        }

        // El saldo que el usuario puede ver según el alcance de su candado de cuentas por pagar.
        public static decimal ObtenerSaldoSegunAlcance(int idProveedor, CandadoCxP candado)
        {
            // Unrestricted users see the stored balance.
            if (!candado.Restringido) return ObtenerSaldoActual(idProveedor, null);
            // A restricted user's balance is computed from ledger rows within their scope, never
            // from the stored column.
            if (idProveedor <= 0 || !TablaExiste(Tabla, null)) return 0m;

            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerSaldoSegunAlcance), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            // The scope clauses are resolved on this connection and spliced into the balance
            // query.
            var clausulas = candado.Resolver(cnn);
            using var cmd = new SqlCommand(CandadoMovimientosProveedor.ConsultaSaldo(ColumnaExiste(Tabla, "Concepto", null), clausulas.Libro), cnn);
            cmd.Parameters.AddWithValue("@id", idProveedor);
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
        }

        public static DataTable ObtenerMovimientos(int idProveedor, CandadoCxP candado)
        {
            // An invalid id gives an empty table with no columns.
            if (idProveedor <= 0) return new DataTable();

            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerMovimientos), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            var clausulas = candado.Resolver(cnn);
            // Adds the row-level scope filter on movement ids when the lock is restrictive.
            var filtroAlcance = CandadoMovimientosProveedor.RenglonPorId(clausulas.Restringido, "m.IdMovimientoProveedor", clausulas.Libro);
            bool tieneConcepto = ColumnaExiste(Tabla, "Concepto");
            // Picks the first name column that exists on Usuarios. Without IdUsuario on the
            // ledger, or without any of these columns, the user join is left out.
            string colUsuario = ColumnaExiste(Tabla, "IdUsuario")
                ? ColumnaExiste("Usuarios", "NombreCompleto") ? "NombreCompleto"
                  : ColumnaExiste("Usuarios", "Nombre") ? "Nombre"
                  : ColumnaExiste("Usuarios", "Usuario") ? "Usuario" : null
                : null;
            bool conUsuario = colUsuario != null;

            // Returns active rows newest first. The statement filter from CargoCompraPlan applies
            // only when Concept exists.
            using var cmd = new SqlCommand($@"
                SELECT
                    m.IdMovimientoProveedor,
                    m.Fecha,
                    {(tieneConcepto ? "m.Concepto," : "")}
                    m.TipoMovimiento,
                    m.Monto,
                    ISNULL(m.SaldoAnterior, 0) AS SaldoAnterior,
                    ISNULL(m.SaldoNuevo,    0) AS SaldoNuevo,
                    ISNULL(m.Referencia,   '') AS Referencia,
                    ISNULL(m.Observaciones,'') AS Observaciones,
                    m.Estatus
                    {(conUsuario ? ", ISNULL(u.[" + colUsuario + "], '') AS Usuario" : "")}
                FROM dbo.[{Tabla}] m
                {(conUsuario ? "LEFT JOIN Usuarios u ON u.IdUsuario = m.IdUsuario" : "")}
                WHERE m.IdProveedor = @id
                  AND ISNULL(m.Activo, 1) = 1
                  {(tieneConcepto ? "AND " + CargoCompraPlan.CondicionSqlEstadoCuenta("m") : "")}{filtroAlcance}
                ORDER BY m.IdMovimientoProveedor DESC", cnn);
            cmd.Parameters.AddWithValue("@id", idProveedor);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        public static DataTable ObtenerComprasPendientesProveedor(int idProveedor, CandadoCxP candado)
        {
            if (idProveedor <= 0) return new DataTable();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerComprasPendientesProveedor), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
                var clausulas = candado.Resolver(cnn);
                // Without a pending column the whole Total counts as pending.
                var selPendiente = ColumnaExiste("Compras", "SaldoPendiente") ? "ISNULL(c.SaldoPendiente, 0)" : "c.Total";
                // Non-cancelled purchases with something pending, newest date first, restricted by
                // the lock's purchase clause.
                using var cmd = new SqlCommand($@"
                    SELECT c.IdCompra,
                           ISNULL(c.Folio, CAST(c.IdCompra AS NVARCHAR)) AS Folio,
                           CONVERT(DATE, c.Fecha) AS Fecha,
                           c.Total,
                           {selPendiente} AS Pendiente
                    FROM Compras c
                    WHERE c.IdProveedor  = @id
                      AND ISNULL(c.Cancelada, 0) = 0
                      AND {selPendiente}   > 0{clausulas.Compras}
                    ORDER BY c.Fecha DESC, c.IdCompra DESC", cnn);
                cmd.Parameters.AddWithValue("@id", idProveedor);
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
            catch
            {
                // Any failure gives an empty table, so the screen shows no pending purchases
                // instead of an error.
                return new DataTable();
            }
        }

        // Formas de pago activas que se ofrecen al pagar a un proveedor.
        public static DataTable ObtenerFormasPago()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerFormasPago), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
                // Active forms only, and a NULL Activo counts as active.
                using var cmd = new SqlCommand("SELECT IdFormaPago, Nombre FROM FormasPago WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn);
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                // Walks backwards so removing a row does not shift the rows still to be checked.
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    // Only ids read as int are checked; a row whose id comes back as another type
                    // is kept.
                    if (dt.Rows[i]["IdFormaPago"] is int id && !FormasPagoFlags.SeOfreceAlPagarProveedor(id))
                        dt.Rows.RemoveAt(i);
                }
                return dt;
            }
            catch
            {
                return new DataTable();
            }
        }

        /// <summary>
        /// The public overload always opens its own connection and uses no transaction.
        /// </summary>
        public static DesgloseSaldoProv CalcularDesglose(int idProveedor)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(CalcularDesglose), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            return CalcularDesglose(idProveedor, cnn, null);
        }

        private static DesgloseSaldoProv CalcularDesglose(int idProveedor, SqlConnection cnn, SqlTransaction trx)
        {
            var desglose = new DesgloseSaldoProv();
            // An invalid id returns an all-zero breakdown.
            if (idProveedor <= 0) return desglose;

            // Older ledgers without Concept are summed only by TipoMovimiento into purchases and
            // payments.
            if (!ColumnaExiste(Tabla, "Concepto", trx))
            {
                // Base sin Concepto: sólo cargos y abonos.
                using var cmdLegacy = new SqlCommand(@"
SELECT
    ISNULL(SUM(CASE WHEN TipoMovimiento='Cargo' THEN Monto ELSE 0 END),0),
    ISNULL(SUM(CASE WHEN TipoMovimiento='Abono' THEN Monto ELSE 0 END),0)
FROM dbo.MovimientosProveedores
WHERE IdProveedor=@id AND ISNULL(Activo,1)=1", cnn, trx);
                cmdLegacy.Parameters.AddWithValue("@id", idProveedor);
                using var drLegacy = cmdLegacy.ExecuteReader();
                if (drLegacy.Read())
                {
                    // GetDecimal is safe here because ISNULL in the query never returns NULL.
                    desglose.ComprasCredito = drLegacy.GetDecimal(0);
                    desglose.Pagos = drLegacy.GetDecimal(1);
                }
                return desglose;
            }

            // Builds a SQL expression giving +1 or −1 per row from concept and type, used only for
            // concepts without a bucket of their own.
            var signo = CuentasPagarSaldoCalculo.ExpresionSignoSql("Concepto", "TipoMovimiento");
            // Each known concept has one bucket, and cash concepts fall in none, so they never
            // affect the balance. Unknown concepts go to other charges or to unbucketed abonos
            // depending on that sign.
            using var cmd = new SqlCommand($@"
SELECT
    ISNULL(SUM(CASE WHEN Concepto = 'SaldoInicial'                              THEN Monto ELSE 0 END),0) AS SaldoInicial,
    ISNULL(SUM(CASE WHEN Concepto = 'Compra'                                    THEN Monto ELSE 0 END),0) AS ComprasCredito,
    ISNULL(SUM(CASE WHEN Concepto IN ('Pago','ComplementoPago')                 THEN Monto ELSE 0 END),0) AS Pagos,
    ISNULL(SUM(CASE WHEN Concepto IN ('OtrosAbonos','CancelacionCompra')        THEN Monto ELSE 0 END),0) AS OtrosAbonos,
    ISNULL(SUM(CASE WHEN Concepto IN ('Bonificacion','NotaCredito')             THEN Monto ELSE 0 END),0) AS Bonificaciones,
    ISNULL(SUM(CASE WHEN Concepto = 'Descuento'                                 THEN Monto ELSE 0 END),0) AS Descuentos,
    -- Cargos sin rubro propio: los declarados y CUALQUIER concepto desconocido que el signo
    -- haya resuelto como cargo (+1), incluidos los legacy sin concepto.
    ISNULL(SUM(CASE WHEN Concepto IN ('OtrosCargos','NotaDebito','CancelacionPago') THEN Monto
                    WHEN ISNULL(Concepto,'') NOT IN ('SaldoInicial','Compra','Pago','ComplementoPago',
                                                     'OtrosAbonos','CancelacionCompra','Bonificacion',
                                                     'NotaCredito','Descuento','CompraContado','PagoContado')
                         AND ({signo}) = 1                                      THEN Monto
                    ELSE 0 END),0) AS OtrosCargos,
    -- Abonos sin rubro propio: los desconocidos que el signo resolvió como abono (−1).
    ISNULL(SUM(CASE WHEN ISNULL(Concepto,'') NOT IN ('SaldoInicial','Compra','Pago','ComplementoPago',
                                                     'OtrosAbonos','CancelacionCompra','Bonificacion',
                                                     'NotaCredito','Descuento','CompraContado','PagoContado',
                                                     'OtrosCargos','NotaDebito','CancelacionPago')
                         AND ({signo}) = -1                                     THEN Monto
                    ELSE 0 END),0) AS AbonosSinRubro
FROM dbo.MovimientosProveedores
WHERE IdProveedor = @id
  AND ISNULL(Activo,1) = 1
  AND {CargoCompraPlan.CondicionSqlEstadoCuenta("")}", cnn, trx);
            // The query is built with the same statement filter as the listings.
            cmd.Parameters.AddWithValue("@id", idProveedor);
            using var dr = cmd.ExecuteReader();

            decimal Col(string nombre)
            {
                // Columns are read by name so the order of the SELECT can change safely.
                int ordinal = dr.GetOrdinal(nombre);
                return dr.IsDBNull(ordinal) ? 0m : dr.GetDecimal(ordinal);
            }

            if (dr.Read())
            {
                desglose.SaldoInicial = Col("SaldoInicial");
                desglose.ComprasCredito = Col("ComprasCredito");
                desglose.OtrosCargos = Col("OtrosCargos");
                desglose.Pagos = Col("Pagos");
                // Unbucketed abonos are folded into other abonos, so the breakdown has no separate
                // field for them.
                desglose.OtrosAbonos = Col("OtrosAbonos") + Col("AbonosSinRubro");
                desglose.Bonificaciones = Col("Bonificaciones");
                desglose.Descuentos = Col("Descuentos");
            }
            return desglose;
        }

        public static ResultadoVerificacionProv VerificarSaldo(int idProveedor)
        {
            // The stored and computed balances are read on separate connections with no shared
            // transaction, so a movement in between can produce a false mismatch.
            return new ResultadoVerificacionProv
            {
                SaldoAlmacenado = ObtenerSaldoActual(idProveedor, null),
                Desglose = CalcularDesglose(idProveedor)
            };
        }

        public static decimal RecalcularSaldo(int idProveedor)
        {
            if (idProveedor <= 0) return 0m;
            // The computed balance is taken first, then written over the stored one.
            var saldo = CalcularDesglose(idProveedor).SaldoCalculado;
            var col = ColumnaExiste("Proveedores", "SaldoActual") ? "SaldoActual"
                    : ColumnaExiste("Proveedores", "saldo_actual") ? "saldo_actual" : null;
            // Without a stored column there is nothing to correct, and the computed balance is
            // returned.
            if (col == null) return saldo;

            using var cnn = SqlConnectionFactory.OpenNew(nameof(RecalcularSaldo), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            // The write uses its own connection, with no lock on the supplier.
            using var cmd = new SqlCommand("UPDATE Proveedores SET [" + col + "]=@s WHERE IdProveedor=@id", cnn);
            cmd.Parameters.AddWithValue("@s", saldo);
            cmd.Parameters.AddWithValue("@id", idProveedor);
            cmd.ExecuteNonQuery();
            return saldo;
        }

        // Recalcula el saldo de cada proveedor activo con discrepancia; devuelve cuántos se corrigieron.
        public static int RecalcularTodosLosSaldos(Action<int, int> progreso = null)
        {
            // The ids are loaded and that connection is closed before the loop, so each check
            // opens its own connections.
            var ids = new List<int>();
            using (var cnn = SqlConnectionFactory.OpenNew(nameof(RecalcularTodosLosSaldos), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs"))
            using (var cmd = new SqlCommand("SELECT IdProveedor FROM Proveedores WHERE ISNULL(Activo,1)=1 ORDER BY IdProveedor", cnn))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read()) ids.Add(dr.GetInt32(0));
            }

            int total = ids.Count;
            int corregidos = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                // Progress is reported 1-based before each supplier is checked: the third of ten
                // reports (3, 10).
                progreso?.Invoke(i + 1, total);
                // Only suppliers flagged with a mismatch are rewritten and counted.
                if (VerificarSaldo(ids[i]).HayDiscrepancia)
                {
                    RecalcularSaldo(ids[i]);
                    corregidos++;
                }
            }
            return corregidos;
        }

        public static async Task<EstadoCuentaProveedor> GenerarEstadoCuentaAsync(int idProveedor, CandadoCxP candado, DateTime? desde = null, DateTime? hasta = null)
        {
            // Runs on a thread-pool thread, with one connection for the whole statement.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(GenerarEstadoCuentaAsync), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
                var clausulas = candado.Resolver(cnn);
                // The cut-off defaults to today at midnight; the query below extends it to the end
                // of that day.
                if (!hasta.HasValue) hasta = HorarioSistema.Ahora().Date;

                EstadoCuentaProveedor edo;
                using (var cmdProv = new SqlCommand(@"
                    SELECT p.IdProveedor, ISNULL(p.Nombre,'') Nombre,
                           ISNULL(p.RFC,'') RFC,
                           ISNULL(p.Email,'') Email,
                           ISNULL(p.Telefono,'') Telefono
                    FROM dbo.Proveedores p WHERE p.IdProveedor = @id", cnn))
                {
                    cmdProv.Parameters.AddWithValue("@id", idProveedor);
                    using var drProv = cmdProv.ExecuteReader();
                    // An unknown supplier gives null rather than an empty statement.
                    if (!drProv.Read()) return null;
                    edo = new EstadoCuentaProveedor
                    {
                        IdProveedor = drProv.GetInt32(0),
                        NombreProveedor = drProv.GetString(1),
                        RFC = drProv.GetString(2),
                        Email = drProv.GetString(3),
                        Telefono = drProv.GetString(4),
                        FechaCorte = hasta.Value
                    };
                }

                // Without desde, SaldoAnterior stays 0 and the listing starts from the first
                // movement.
                if (desde.HasValue)
                {
                    // Cargo rows add and every other type subtracts, and the lock's ledger clause
                    // applies here as in the listing.
                    using var cmdAnt = new SqlCommand(@"
                        SELECT ISNULL(
                            SUM(CASE WHEN TipoMovimiento='Cargo' THEN Monto ELSE -Monto END), 0)
                        FROM dbo.MovimientosProveedores" + clausulas.AliasLibro + @"
                        WHERE IdProveedor = @id AND ISNULL(Activo,1)=1 AND Fecha < @desde" + clausulas.Libro, cnn);
                    cmdAnt.Parameters.AddWithValue("@id", idProveedor);
                    cmdAnt.Parameters.AddWithValue("@desde", desde.Value);
                    var ant = cmdAnt.ExecuteScalar();
                    edo.SaldoAnterior = ant != null && ant != DBNull.Value ? Convert.ToDecimal(ant) : 0m;
                }

                bool tieneConcepto = ColumnaExiste(Tabla, "Concepto", null);
                // The currency and UUID probes decide which expressions and joins are added to the
                // listing SQL.
                var sondaMoneda = MonedaLibroProveedor.Sondear(cnn, null);
                var sondaUuid = UuidLibroProveedor.Sondear(cnn, null);
                // Active rows only, up to the cut-off, and limited by the lock's ledger scope.
                var where = new StringBuilder("WHERE mp.IdProveedor = @id AND ISNULL(mp.Activo,1)=1");
                if (desde.HasValue) where.Append(" AND mp.Fecha >= @desde");
                where.Append(" AND mp.Fecha <= @hasta");
                where.Append(clausulas.Libro);

                // Cargo and Abono are split into separate columns; any other type yields 0 in
                // both. Rows come in date order, with ties broken by id so the running balance is
                // stable.
                var sql = $@"
                    SELECT
                        mp.IdMovimientoProveedor,
                        mp.Fecha,
                        mp.TipoMovimiento,
                        mp.Monto,
                        CASE WHEN mp.TipoMovimiento='Cargo' THEN mp.Monto ELSE 0 END AS Cargo,
                        CASE WHEN mp.TipoMovimiento='Abono' THEN mp.Monto ELSE 0 END AS Abono,
                        {(tieneConcepto ? "ISNULL(mp.Concepto,'')" : "''")} AS Concepto,
                        ISNULL(fp.Nombre,'') AS FormaPago,
                        ISNULL(mp.Referencia,'') AS Referencia,
                        ISNULL(mp.Observaciones,'') AS Observaciones,
                        {MonedaLibroProveedor.MonedaSql(sondaMoneda, "mp")} AS Moneda,
                        {MonedaLibroProveedor.ImporteSql(sondaMoneda, "mp")} AS ImporteMoneda,
                        {UuidLibroProveedor.Sql(sondaUuid)} AS Uuid
                    FROM dbo.MovimientosProveedores mp
                    LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mp.IdFormaPago{MonedaLibroProveedor.Join(sondaMoneda, "mp")}{UuidLibroProveedor.Aplicar(sondaUuid, "mp")}
                    {where}
                    ORDER BY mp.Fecha, mp.IdMovimientoProveedor";

                // The running balance starts from the opening balance.
                decimal saldoAcumulado = edo.SaldoAnterior;
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idProveedor);
                    if (desde.HasValue) cmd.Parameters.AddWithValue("@desde", desde.Value);
                    // The cut-off becomes the last second of that day: day D is queried up to D at
                    // 23:59:59.
                    cmd.Parameters.AddWithValue("@hasta", hasta.Value.Date.AddDays(1).AddSeconds(-1));
                    using var dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // The CASE expressions never return NULL, so GetDecimal is safe here.
                        decimal cargo = dr.GetDecimal(4);
                        decimal abono = dr.GetDecimal(5);
                        // Each row moves the running balance by its cargo minus its abono.
                        saldoAcumulado += cargo - abono;
                        var mov = new MovimientoProveedor
                        {
                            IdMovimiento = dr.GetInt64(0),
                            IdProveedor = idProveedor,
                            NombreProveedor = edo.NombreProveedor,
                            Fecha = dr.GetDateTime(1),
                            TipoMovimiento = dr.GetString(2),
                            Cargo = cargo,
                            Abono = abono,
                            SaldoAcumulado = saldoAcumulado,
                            Concepto = dr.GetString(6),
                            FormaPago = dr.GetString(7),
                            Referencia = dr.GetString(8),
                            Observaciones = dr.GetString(9),
                            Moneda = dr.GetString(10)
                        };
                        mov.ImporteMoneda = dr.IsDBNull(11) ? (decimal?)null : dr.GetDecimal(11);
                        mov.Uuid = dr.IsDBNull(12) ? "" : dr.GetString(12);
                        edo.Movimientos.Add(mov);
                        edo.TotalCargos += cargo;
                        edo.TotalAbonos += abono;
                    }
                }

                // A failing overdue query is logged at debug level and leaves SaldoVencido at 0
                // instead of failing the statement.
                try
                {
                    if (ColumnaExiste("Compras", "SaldoPendiente", null))
                    {
                        using var cmdVenc = new SqlCommand(CuentasPorPagarService.SaldoVencidoSql(
                            CuentasPorPagarService.VenceCompra(cnn), clausulas.Compras,
                            CuentasPorPagarService.GastosVencidosSql(cnn, clausulas.Gastos)), cnn);
                        cmdVenc.Parameters.AddWithValue("@id", idProveedor);
                        var venc = cmdVenc.ExecuteScalar();
                        edo.SaldoVencido = venc != null && venc != DBNull.Value ? Convert.ToDecimal(venc) : 0m;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[MovimientosProveedoresService] " + ex.Message);
                }

                // Per-currency balances are computed up to the same cut-off and within the same
                // scope.
                edo.SaldosEnMoneda = MonedaLibroProveedor.SaldosEnMoneda(cnn, idProveedor, hasta.Value, clausulas.Libro, null);
                return edo;
            });
        }

        // Exporta el estado de cuenta a CSV en la carpeta indicada y devuelve la ruta del archivo.
        public static async Task<string> ExportarEstadoCuentaExcelAsync(EstadoCuentaProveedor edo, string carpeta)
        {
            return await Task.Run(() =>
            {
                // Every field is quoted and inner quotes are doubled: the text a"b becomes "a""b".
                static string CampoCsv(object v) => "\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"";
                static string LineaCsv(params object[] campos) => string.Join(",", campos.Select(CampoCsv));

                // Spaces in the supplier name become underscores, and the file name carries
                // today's date as yyyyMMdd. Other characters are left as they are.
                var ruta = Path.Combine(carpeta, $"EdoCta_{edo.NombreProveedor.Replace(" ", "_")}_{HorarioSistema.Ahora().Date:yyyyMMdd}.csv");
                // The file is overwritten rather than appended, and written in UTF-8.
                using var sw = new StreamWriter(ruta, false, Encoding.UTF8);
                // The title line is written raw, without the quoting helper.
                sw.WriteLine("ESTADO DE CUENTA - PROVEEDOR");
                sw.WriteLine(LineaCsv("Proveedor:", edo.NombreProveedor));
                sw.WriteLine(LineaCsv("RFC:", edo.RFC));
                sw.WriteLine(LineaCsv("Fecha de Corte:", edo.FechaCorte.ToString("dd/MM/yyyy")));
                sw.WriteLine(LineaCsv("Saldo Anterior:", edo.SaldoAnterior.ToString("N2")));
                sw.WriteLine();
                sw.WriteLine(LineaCsv("Fecha", "Tipo", "Concepto", "F.Pago", "Cargo", "Abono", "Saldo Acumulado", "Referencia", "En su moneda", "Folio fiscal (UUID)"));
                foreach (var m in edo.Movimientos)
                {
                    sw.WriteLine(LineaCsv(m.Fecha.ToString("dd/MM/yyyy"), m.TipoMovimiento, m.Concepto, m.FormaPago,
                        m.Cargo.ToString("N2"), m.Abono.ToString("N2"), m.SaldoAcumulado.ToString("N2"),
                        m.Referencia, m.ImporteMonedaTexto, m.Uuid));
                }
                sw.WriteLine();
                sw.WriteLine(LineaCsv("Total Cargos:", edo.TotalCargos.ToString("N2")));
                sw.WriteLine(LineaCsv("Total Abonos:", edo.TotalAbonos.ToString("N2")));
                sw.WriteLine(LineaCsv("Saldo Actual:", edo.SaldoActual.ToString("N2")));
                // The per-currency balance line appears only when there is at least one currency
                // balance.
                if (edo.SaldosEnMoneda.Count > 0)
                    sw.WriteLine(LineaCsv("Saldo en su moneda:", MonedaLibroProveedor.Texto(edo.SaldosEnMoneda)));
                return ruta;
            });
        }

        internal static void BloquearProveedor(int idProveedor, SqlTransaction trx)
        {
            // UPDLOCK holds the supplier row until the transaction ends, so movements for the same
            // supplier take turns. An unknown id locks nothing and raises no error.
            using var cmd = new SqlCommand("SELECT TOP 1 1 FROM Proveedores WITH (UPDLOCK, ROWLOCK) WHERE IdProveedor = @id", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idProveedor);
            cmd.ExecuteScalar();
        }

        // Reduce el saldo pendiente de la compra (nunca por debajo de cero) y devuelve el saldo previo
        // y lo que se le quitó.
        private static (decimal Antes, decimal Quitado) ReducirSaldoPendienteCompra(int idCompra, decimal monto, SqlTransaction trx)
        {
            // Without the pending column nothing is reduced and (0, 0) is returned.
            if (!ColumnaExiste("Compras", "SaldoPendiente", trx)) return (0m, 0m);
            // With pending NULL, Total 1,000 and monto 300, the balance goes from 1,000 to 700 and
            // 300 is removed. Pending 200 with monto 300 stops at 0 and removes 200. A cancelled
            // purchase is not touched and gives (0, 0).
            using var cmd = new SqlCommand(@"
                DECLARE @mov TABLE (Antes DECIMAL(18,2), Despues DECIMAL(18,2));
                UPDATE Compras
                SET SaldoPendiente = CASE
                    WHEN ISNULL(SaldoPendiente, Total) - @Monto < 0 THEN 0
                    ELSE ISNULL(SaldoPendiente, Total) - @Monto
                END
                OUTPUT CAST(ISNULL(deleted.SaldoPendiente, deleted.Total) AS DECIMAL(18,2)),
                       CAST(inserted.SaldoPendiente AS DECIMAL(18,2))
                  INTO @mov
                WHERE IdCompra = @IdCompra
                  AND ISNULL(Cancelada, 0) = 0;
                SELECT ISNULL((SELECT SUM(Antes) FROM @mov), 0),
                       ISNULL((SELECT SUM(Antes - Despues) FROM @mov), 0);", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@Monto", monto);
            cmd.Parameters.AddWithValue("@IdCompra", idCompra);
            using var dr = cmd.ExecuteReader();
            // The batch always ends with a one-row SELECT, so this is a guard only.
            if (!dr.Read()) return (0m, 0m);
            return (dr.IsDBNull(0) ? 0m : dr.GetDecimal(0), dr.IsDBNull(1) ? 0m : dr.GetDecimal(1));
        }

        private static void ActualizarSaldoProveedor(int idProveedor, decimal saldo, SqlTransaction trx)
        {
            // Either column spelling is accepted, and without a column nothing is stored.
            var col = ColumnaExiste("Proveedores", "SaldoActual", trx) ? "SaldoActual"
                    : ColumnaExiste("Proveedores", "saldo_actual", trx) ? "saldo_actual" : null;
            if (col == null) return;

            var sql = "UPDATE Proveedores SET [" + col + "]=@s WHERE IdProveedor=@id";
            // Inside a transaction the update shares it; otherwise it runs on its own connection
            // and commits immediately.
            if (trx != null)
            {
                using var cmdTx = new SqlCommand(sql, trx.Connection, trx);
                cmdTx.Parameters.AddWithValue("@s", saldo);
                cmdTx.Parameters.AddWithValue("@id", idProveedor);
                cmdTx.ExecuteNonQuery();
                return;
            }
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ActualizarSaldoProveedor), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@s", saldo);
            cmd.Parameters.AddWithValue("@id", idProveedor);
            cmd.ExecuteNonQuery();
        }

        private static bool TablaExiste(string tabla, SqlTransaction trx = null)
        {
            // Lookups are always against the dbo schema.
            var clave = "dbo." + tabla;
            // Cached answers skip the query entirely, including those first obtained inside
            // another transaction.
            if (_tablaCache.TryGetValue(clave, out var existe)) return existe;
            try
            {
                const string sql = "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END";
                if (trx != null)
                {
                    using var cmdTx = new SqlCommand(sql, trx.Connection, trx);
                    cmdTx.Parameters.AddWithValue("@t", clave);
                    bool rTx = Convert.ToInt32(cmdTx.ExecuteScalar() ?? 0) == 1;
                    // TryAdd keeps whichever answer was stored first when two threads probe at
                    // once.
                    _tablaCache.TryAdd(clave, rTx);
                    return rTx;
                }
                using var cnn = SqlConnectionFactory.OpenNew(nameof(TablaExiste), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@t", clave);
                bool r = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                _tablaCache.TryAdd(clave, r);
                return r;
            }
            catch
            {
                // A failed probe answers false without caching it, so the next call tries again.
                return false;
            }
        }

        internal static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx = null)
        {
            // The prefix separates these keys from table keys. The table name is passed
            // unqualified to COL_LENGTH.
            var clave = "PROV." + tabla + "." + columna;
            if (_columnaCache.TryGetValue(clave, out var existe)) return existe;
            try
            {
                const string sql = "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END";
                if (trx != null)
                {
                    using var cmdTx = new SqlCommand(sql, trx.Connection, trx);
                    cmdTx.Parameters.AddWithValue("@t", tabla);
                    cmdTx.Parameters.AddWithValue("@c", columna);
                    bool rTx = Convert.ToInt32(cmdTx.ExecuteScalar() ?? 0) == 1;
                    _columnaCache.TryAdd(clave, rTx);
                    return rTx;
                }
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ColumnaExiste), "C:\\ixrizo-inst\\IxriZo\\Proveedores\\MovimientosProveedoresService.cs");
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                bool r = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                _columnaCache.TryAdd(clave, r);
                return r;
            }
            catch
            {
                // Like TablaExiste, an error answers false and is not cached.
                return false;
            }
        }

        /// <summary>
        /// Clears both caches so the next probes read the current schema, for example after tables
        /// are repaired.
        /// </summary>
        internal static void InvalidarCacheEsquema()
        {
            _tablaCache.Clear();
            _columnaCache.Clear();
        }
    }
}
