/*
 * Saves a point-of-sale sale to SQL Server as one transaction. Guardar opens its own connection
 * and transaction, calls GuardarEnTx, and commits only if every step succeeds. Callers that
 * already hold a transaction call GuardarEnTx directly. GuardarEnTx checks the contract and
 * inserts the Ventas header. It then runs detail lines with their inventory moves, promotion
 * limits, points, client movements, payments, prescriptions, lot outputs, wallet consumption and
 * origin marks, all on the same transaction. Optional columns are probed before they are added to
 * SQL. Some steps throw to force a rollback, while others only log or return warning text in
 * VentaGuardada.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using IxriZo.Cajas;
using IxriZo.Clientes;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Trazabilidad;
using Microsoft.Data.SqlClient;


namespace IxriZo.Ventas
{
    /// <summary>
    /// Stateless apart from the config service; every step works on the caller's transaction and
    /// data passed in, so one instance can serve many sales.
    /// </summary>
    public sealed class VentaGuardadoService
    {
        /// <summary>
        /// Read only for two settings: the free-article key and the hard FEFO flag.
        /// </summary>
        private readonly ConfigService _configService;

        /// <summary>
        /// Shared by all instances in the process. It counts every GuardarEnTx call, including
        /// calls that later fail validation or roll back.
        /// </summary>
        private static long _llamadasGuardarEnTx;
        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit read even where long reads are not atomic.
        /// </summary>
        internal static long LlamadasGuardarEnTx => Interlocked.Read(ref _llamadasGuardarEnTx);

        public VentaGuardadoService()
            : this(new ConfigService())
        {
        }

        /// <summary>
        /// A null config service throws at once rather than failing later inside a sale.
        /// </summary>
        public VentaGuardadoService(ConfigService configService)
        {
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }

        /// <summary>
        /// Owns both the connection and the transaction. The result is returned only after Commit,
        /// so a caller never sees the id of a sale that was rolled back.
        /// </summary>
        public VentaGuardada Guardar(VentaPorGuardar venta, ContextoCaja ctx)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Guardar));
            using var trx = cnn.BeginTransaction();

            try
            {
                var result = GuardarEnTx(cnn, trx, venta, ctx);
                trx.Commit();
                return result;
            }
            catch
            {
                // The rollback is wrapped so that a failing rollback cannot replace the original
                // exception; the bare throw keeps that exception's stack.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Series passed to the folio generator when the sale has no reserved folio.
        /// </summary>
        private const string SerieVenta = "T";
        /// <summary>
        /// Optional payment-table columns that ConsumirMonederosEnTrx reads to find the wallet and
        /// its code.
        /// </summary>
        private const string ColMonederoId = "MonederoId";
        private const string ColMonederoCodigo = "MonederoCodigo";

        /// <summary>
        /// Does not commit or roll back; the caller owns the transaction. The order matters: the
        /// header must exist first because every later step needs its IdVenta. The lines must be
        /// inserted before free articles and custom descriptions update them by line number. Any
        /// exception leaves partial rows that only the caller's rollback removes.
        /// </summary>
        public VentaGuardada GuardarEnTx(
            SqlConnection cnn,
            SqlTransaction trx,
            VentaPorGuardar venta,
            ContextoCaja ctx)
        {
            // Counted before the argument checks, so rejected calls are included.
            Interlocked.Increment(ref _llamadasGuardarEnTx);

            if (cnn == null) throw new ArgumentNullException(nameof(cnn));
            if (trx == null) throw new ArgumentNullException(nameof(trx));
            if (venta == null) throw new ArgumentNullException(nameof(venta));
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // Reference check: every command below is built on trx.Connection, so a transaction
            // from another connection is rejected here.
            if (!ReferenceEquals(trx.Connection, cnn))
                throw new ArgumentException("La transacción no es de esa conexión.", nameof(trx));

            // InsertarRenglones pairs detail row i with PorRenglon[i]. For example, 3 detail rows
            // with 2 resolved entries fail here instead of throwing out of range after some lines
            // were already inserted.
            if (venta.PorRenglon == null
                || venta.Detalle == null
                || venta.PorRenglon.Count != venta.Detalle.Rows.Count)
                throw new ArgumentException(
                    $"PorRenglon trae {venta.PorRenglon?.Count ?? 0} renglones y el detalle {venta.Detalle?.Rows.Count ?? 0}: " +
                    "van por índice y tienen que ser del mismo largo.",
                    nameof(venta));


            // ConstruirLineasPago indexes EsEfectivoPorForma directly. Each form that the payments
            // use, with a null form counting as the principal one, must therefore have an entry.
            // Example: payments in forms 1 and 4 with only 1 in the dictionary throw here, naming
            // 4.
            var formasSinCambio = FormasQueDecidenElCambio(venta.Pagos, venta.IdFormaPagoPrincipal)
                .Where(f => venta.EsEfectivoPorForma == null || !venta.EsEfectivoPorForma.ContainsKey(f))
                .ToList();
            if (formasSinCambio.Count > 0)
                throw new ArgumentException(
                    "EsEfectivoPorForma no trae la decisión «es efectivo» de la(s) forma(s) "
                    + string.Join(", ", formasSinCambio)
                    + ": quien arma el contrato la decide para cada forma de la venta.",
                    nameof(venta));

            // Runs before any insert, so a refused credit writes nothing.
            RevisarLimiteDeCredito(trx, venta);

            var total = venta.Total;

            // Returns the new IdVenta that every later step keys on.
            int idVenta = InsertarVentaDirecta(trx, venta.Subtotal, venta.Descuento, venta.ImpuestoTrasladado, total, venta.IdFormaPagoPrincipal, venta.SaldoPendiente, venta.IdCliente, venta, ctx);

            DocumentoVentaSql.GuardarIepsEncabezado(
                trx,
                tabla: "Ventas",
                columnaId: "IdVenta",
                id: idVenta,
                ieps: venta.Ieps);

            // El vendedor viene en la venta ya armada.
            DocumentoVentaSql.GuardarIdVendedor(trx, idVenta, venta.IdVendedor);

            // Failures inside are only logged; the sale goes on.
            GuardarFormaPagoCredito(trx, idVenta, venta);

            AplicarOrigenDocumento(trx, "Ventas", "IdVenta", idVenta, venta);
            ActualizarObservacionesDocumento(trx, "Ventas", "IdVenta", idVenta, venta);

            InsertarRenglones(trx, idVenta, venta, ctx);

            // The folio is read back from the stored row and used as the reference text for
            // promotions, points, client movements and the free-article table.
            string folio = DocumentoVentaSql.ObtenerFolioVenta(idVenta, trx);

            RegistrarArticulosLibres(trx, idVenta, folio, venta, ctx);

            PersistirDescripcionesPersonalizadas(trx, idVenta, venta);

            // Links prepaid top-ups to this sale inside the same transaction.
            IxriZo.Recargas.RecargaRepository.VincularRecargasEnTx(trx, idVenta, venta.Recargas);

            ConsumirTopesEnTx(trx, idVenta, folio, venta, ctx);

            // Point redemption problems throw; accumulation problems come back as warning text
            // instead.
            string avisoPuntos = RegistrarPuntosVenta(trx, idVenta, venta.IdCliente, total, folio, venta, ctx);

            // The charge for the whole total is recorded before the payments, which
            // RegistrarMovimientosClienteAbonosVenta then posts against the client.
            AsentarCargoCliente(trx, idVenta, folio, venta, ctx);

            RegistrarPagosVenta(trx, idVenta, total, venta.IdFormaPagoPrincipal, venta, ctx);

            RegistrarMovimientosClienteAbonosVenta(
                trx,
                venta.IdCliente,
                idVenta,
                folio,
                venta.SaldoPendiente,
                venta,
                ctx);

            // Runs after payments and overwrites the header's Fecha with the full timestamp and
            // its status.
            AsegurarDatosVenta(trx, idVenta, ctx);

            // Both prescription steps throw on failure, so the whole sale is rolled back.
            PersistirRecetas(trx, idVenta, folio, venta, ctx);

            RegistrarExencionReceta(trx, idVenta, folio, venta, ctx);

            var avisos = new List<string>();
            // Lot and PEPS failures are appended to avisos rather than thrown, except roll pieces,
            // which abort.
            DescontarLotesVentaEnTrx(trx, idVenta, avisos, venta, ctx);

            // Throws when a wallet payment has no wallet id, which rolls back the sale.
            ConsumirMonederosEnTrx(trx, idVenta, venta, ctx);

            MarcarOrigenVendido(trx, idVenta, venta);

            MarcarAnticiposAplicadosEnTrx(trx, idVenta, venta);

            return new VentaGuardada(idVenta, folio, avisos, avisoPuntos);
        }
        /// <summary>
        /// Applies only to credit sales with a positive pending balance and a client that is not
        /// the anonymous counter client. It throws with the verdict's reason when the limit needs
        /// authorization and the sale does not carry it.
        /// </summary>
        private static void RevisarLimiteDeCredito(SqlTransaction trx, VentaPorGuardar venta)
        {
            var esCredito = venta.HayFormaCredito && venta.SaldoPendiente > 0m;
            if (!esCredito) return;
            if (IxriZo.Clientes.ClienteMostrador.EsAnonimo(venta.IdCliente, trx)) return;

            var veredicto = IxriZo.Clientes.LimiteCreditoCliente
                .RevisarEnTransaccion(venta.IdCliente, venta.SaldoPendiente, trx);

            if (veredicto.RequiereAutorizacion && !venta.CreditoSobreLimiteAutorizado)
                throw new InvalidOperationException(veredicto.Motivo);
        }
        /// <summary>
        /// Builds the column and value lists in parallel. Every optional column is added to both
        /// lists, and its parameter is added under the same condition, so the lists and parameters
        /// stay aligned. The subtotal, discount and other figures are passed separately from venta.
        /// </summary>
        private static int InsertarVentaDirecta(SqlTransaction trx, decimal subtotal, decimal descuento, decimal iva, decimal total, int idFormaPago, decimal saldoPendiente, int idCliente, VentaPorGuardar venta, ContextoCaja ctx)
        {
            bool existeIdCaja =
                DocumentoVentaSql.VentasColumnaExiste(trx, "IdCaja");

            bool existeFechaInicioCaptura =
                DocumentoVentaSql.VentasColumnaExiste(trx, "FechaInicioCaptura");

            bool existeDescuentoFormaPago =
                DocumentoVentaSql.VentasColumnaExiste(trx, "DescuentoFormaPago");

            bool existeIdAlmacen =
                DocumentoVentaSql.VentasColumnaExiste(trx, "IdAlmacen");

            // A null cashbox is stored as NULL when the IdCaja column exists.
            int? cajaVenta = ctx.IdCaja;

            var columnas = new List<string>
            {
                "Folio",
                "Fecha",
                "Hora",
                "IdTienda"
            };

            var valores = new List<string>
            {
                "@Folio",
                "@Fecha",
                "@Hora",
                "@IdTienda"
            };

            if (existeIdCaja)
            {
                columnas.Add("IdCaja");
                valores.Add("@IdCaja");
            }

            columnas.AddRange(new[]
            {
                "IdCliente",
                "IdFormaPago",
                "IdUsuario",
                "Subtotal",
                "Descuento",
                "IVA",
                "Total",
                "SaldoPendiente",
                "Cancelada"
            });

            // Cancelada is written as the literal 0, not as a parameter.
            valores.AddRange(new[]
            {
                "@IdCliente",
                "@IdFormaPago",
                "@IdUsuario",
                "@Subtotal",
                "@Descuento",
                "@IVA",
                "@Total",
                "@SaldoPendiente",
                "0"
            });

            if (existeFechaInicioCaptura)
            {
                columnas.Add("FechaInicioCaptura");
                valores.Add("@FechaInicioCaptura");
            }

            if (existeDescuentoFormaPago)
            {
                columnas.Add("DescuentoFormaPago");
                valores.Add("@DescuentoFormaPago");
            }

            // A warehouse id of zero or less leaves IdAlmacen out, even when the column exists.
            int almacenParaVenta = ctx.IdAlmacen;

            if (existeIdAlmacen && almacenParaVenta > 0)
            {
                columnas.Add("IdAlmacen");
                valores.Add("@IdAlmacen");
            }

            // Turno operativo (IdCorteCaja) de la venta.
            (string, string, string, int? IdCorteCaja) fragmentoTurno = IxriZo.Cajas.CajaService.FragmentoTurnoVenta(
                trx.Connection, trx, ctx.IdTienda, cajaVenta);
            // Only the shift id of the tuple is used here; the sale is tied to the shift only when
            // one was found for this store and cashbox.
            bool ligaTurnoEnVentas = fragmentoTurno.IdCorteCaja.HasValue;
            if (ligaTurnoEnVentas)
            {
                columnas.Add("IdCorteCaja");
                valores.Add("@IdCorteCaja");
            }

            string sqlVenta;
            // SCOPE_IDENTITY returns the identity created by this INSERT in this scope, which
            // ExecuteScalar reads as the new IdVenta.
            sqlVenta = $@"
INSERT INTO Ventas
(
    {string.Join(", ", columnas)}
)
VALUES
(
    {string.Join(", ", valores)}
);

SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var cmd = new SqlCommand(sqlVenta, trx.Connection, trx);

            if (ligaTurnoEnVentas)
            {
                cmd.Parameters.AddWithValue("@IdCorteCaja", fragmentoTurno.IdCorteCaja.Value);
            }

            // Uses the reserved folio if there is one; otherwise it generates one inside this
            // transaction.
            cmd.Parameters.AddWithValue("@Folio", FolioDeLaVentaEnTx(trx, venta, ctx));
            // Date and time are stored separately from the same instant; AsegurarDatosVenta later
            // writes the full instant to Fecha.
            cmd.Parameters.AddWithValue("@Fecha", ctx.Ahora.Date);
            cmd.Parameters.AddWithValue("@Hora", ctx.Ahora.TimeOfDay);
            cmd.Parameters.AddWithValue("@IdTienda", ctx.IdTienda);

            if (existeIdCaja)
            {
                cmd.Parameters.AddWithValue("@IdCaja", cajaVenta ?? (object)DBNull.Value);
            }

            cmd.Parameters.AddWithValue("@IdCliente", idCliente);
            cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
            cmd.Parameters.AddWithValue("@IdUsuario", ctx.IdUsuario);
            cmd.Parameters.AddWithValue("@Subtotal", subtotal);
            cmd.Parameters.AddWithValue("@Descuento", descuento);
            cmd.Parameters.AddWithValue("@IVA", iva);
            cmd.Parameters.AddWithValue("@Total", total);
            cmd.Parameters.AddWithValue("@SaldoPendiente", saldoPendiente);

            if (existeFechaInicioCaptura)
            {
                // A missing capture start is stored as NULL.
                cmd.Parameters.AddWithValue(
                    "@FechaInicioCaptura",
                    venta.InicioCaptura.HasValue
                        ? venta.InicioCaptura.Value
                        : (object)DBNull.Value);
            }

            if (existeDescuentoFormaPago)
            {
                cmd.Parameters.AddWithValue(
                    "@DescuentoFormaPago",
                    venta.DescuentoFormaPago);
            }

            if (existeIdAlmacen && almacenParaVenta > 0)
            {
                cmd.Parameters.AddWithValue("@IdAlmacen", almacenParaVenta);
            }


            // ExecuteScalar returns the SELECT's value; a failed insert throws instead of
            // returning.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// A non-blank reserved folio always wins. Otherwise FolioService builds a folio from the
        /// sale series and the cashbox folio number, in the caller's transaction.
        /// </summary>
        private static string FolioDeLaVentaEnTx(
            SqlTransaction trx,
            VentaPorGuardar venta,
            ContextoCaja ctx)
        {
            if (!string.IsNullOrWhiteSpace(venta.FolioReservado))
                return venta.FolioReservado;


            return new Servicios.FolioService()
                .GenerarFolioEnTx(
                    trx.Connection,
                    trx,
                    SerieVenta,
                    ctx.NumeroCajaFolio);
        }

        /// <summary>
        /// Writes to IdFormaPagoCredito the client-credit form with the largest positive amount.
        /// Example: credit lines of 300 in form 7 and 500 in form 9 store 9 and log that there are
        /// 2 lines. On a tie the first line wins, because only a strictly greater amount replaces
        /// it. Any error, including a missing column, is only logged.
        /// </summary>
        private static void GuardarFormaPagoCredito(SqlTransaction trx, int idVenta, VentaPorGuardar venta)
        {
            // Nothing to do without a sale id, a connection or a payments table.
            if (idVenta <= 0 || trx?.Connection == null || venta.Pagos == null) return;

            try
            {

                int idCredito = 0;
                decimal mayor = 0m;
                int lineas = 0;
                foreach (System.Data.DataRow fila in venta.Pagos.Rows)
                {
                    // Deleted DataRows cannot be read, so they are skipped.
                    if (fila.RowState == System.Data.DataRowState.Deleted) continue;
                    int idf = fila["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(fila["IdFormaPago"]);
                    if (!EsFormaPagoCreditoClientes(idf)) continue;
                    // Without a Monto column or with a NULL amount the line counts as zero and is
                    // ignored.
                    decimal monto = fila.Table.Columns.Contains("Monto") && fila["Monto"] != DBNull.Value ? Convert.ToDecimal(fila["Monto"]) : 0m;
                    if (monto <= 0m) continue;
                    lineas++;
                    if (monto > mayor) { mayor = monto; idCredito = idf; }
                }
                // No positive credit line means the column is left untouched.
                if (idCredito <= 0) return;
                if (lineas > 1)
                {
                    AppLogger.Debug(
                        $"[VentaGuardadoService] La venta {idVenta} lleva {lineas} líneas de crédito; el corte la " +
                        $"atribuye a la mayor (forma {idCredito}).");
                }


                // COL_LENGTH is NULL when the column does not exist, so the update is skipped on
                // schemas without it.
                using (var chk = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdFormaPagoCredito') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx))
                {
                    int existe = Convert.ToInt32(chk.ExecuteScalar() ?? 0);
                    if (existe == 0) return;
                }

                using var cmd = new SqlCommand(
                    "UPDATE dbo.Ventas SET IdFormaPagoCredito = @f WHERE IdVenta = @id", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@f", idCredito);
                cmd.Parameters.AddWithValue("@id", idVenta);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

                // Errors here do not stop the sale; they are only logged.
                AppLogger.Debug("[VentaGuardadoService] Forma del crédito: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the sale's source document id and type on the header. It does so only when both
        /// values are present and both columns exist on the table, so a half-written origin is
        /// never stored.
        /// </summary>
        private static void AplicarOrigenDocumento(
            SqlTransaction trx,
            string tabla,
            string campoId,
            int idDocumento,
            VentaPorGuardar venta)
        {
            if (venta.IdDocumentoOrigen == null
                || string.IsNullOrWhiteSpace(venta.TipoDocumentoOrigen))
                return;

            if (!DocumentoVentaSql.ColumnaExiste(tabla, "DocumentoOrigenId", trx)
                || !DocumentoVentaSql.ColumnaExiste(tabla, "TipoDocumentoOrigen", trx))
                return;

            // The table and id column come from the caller's string constants; only the values go
            // through parameters.
            string sql = $@"
UPDATE {tabla}
SET DocumentoOrigenId = @OrigenId,
    TipoDocumentoOrigen = @TipoOrigen
WHERE {campoId} = @Id";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);

            cmd.Parameters.AddWithValue("@OrigenId", venta.IdDocumentoOrigen.Value);
            cmd.Parameters.AddWithValue("@TipoOrigen", venta.TipoDocumentoOrigen);
            cmd.Parameters.AddWithValue("@Id", idDocumento);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The observations column name is resolved per table, and a blank name skips the update.
        /// The explicit text argument takes precedence over venta.Observaciones. With neither, the
        /// column is set to an empty string rather than left NULL.
        /// </summary>
        private static void ActualizarObservacionesDocumento(
            SqlTransaction trx,
            string tabla,
            string campoId,
            int idDocumento,
            VentaPorGuardar venta,
            string? observaciones = null)
        {
            string campoObservaciones =
                DocumentoVentaSql.ObtenerColumnaObservaciones(tabla, trx);

            if (string.IsNullOrWhiteSpace(campoObservaciones))
            {

                return;
            }

            // Trimmed before saving, so whitespace-only notes become an empty string.
            string texto =
                (observaciones ?? venta.Observaciones ?? string.Empty).Trim();


            string sql = $@"
        UPDATE [{tabla}]
        SET [{campoObservaciones}] = @Observaciones
        WHERE [{campoId}] = @IdDocumento";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);

            cmd.Parameters.AddWithValue("@Observaciones", texto);
            cmd.Parameters.AddWithValue("@IdDocumento", idDocumento);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// linea (from 1) and iIdx (from 0) move together. linea is the DetalleVentas line number
        /// that later steps find again by counting rows from 1, so the detail row order must not
        /// change between these steps. Each line gets exactly one inventory movement: by size, by
        /// kit components, or a plain one.
        /// </summary>
        private static void InsertarRenglones(SqlTransaction trx, int idVenta, VentaPorGuardar venta, ContextoCaja ctx)
        {

            int linea = 1;
            int iIdx = 0;

            foreach (DataRow row in venta.Detalle.Rows)
            {
                var resuelto = venta.PorRenglon[iIdx];

                decimal cantidad = Convert.ToDecimal(row["Cantidad"]);
                decimal precioUnitario = Convert.ToDecimal(row["PrecioUnitario"]);
                decimal total = Convert.ToDecimal(row["Total"]);

                decimal impuesto = Convert.ToDecimal(row["Impuesto"]);
                // The line subtotal is derived, not read. Example: a total of 116 with tax of 16
                // gives 100.
                decimal subtotalLinea = total - impuesto;

                int idArticulo = Convert.ToInt32(row["ArticuloId"]);

                // The size column is optional; without it, or with NULL, the line has no size.
                int? idTalla = row.Table.Columns.Contains("IdArticuloTalla")
                               && row["IdArticuloTalla"] != DBNull.Value
                    ? Convert.ToInt32(row["IdArticuloTalla"])
                    : (int?)null;

                // The optional columns (volume discount, gift flag, line note) default to 0, false
                // or null when the detail table lacks them.
                InsertarDetalleVentaDirecto(
                    trx, ctx, idVenta, linea, idArticulo, cantidad,
                    precioUnitario,
                    Convert.ToDecimal(row["Descuento"]),
                    subtotalLinea,
                    impuesto,
                    total,
                    descuentoVolumen: (row.Table.Columns.Contains("DescVolumenLinea")
                                       && row["DescVolumenLinea"] != DBNull.Value)
                                      ? Convert.ToDecimal(row["DescVolumenLinea"]) : 0m,
                    tasaIvaLinea: resuelto.TasaIva,
                    esRegalo: row.Table.Columns.Contains("EsRegalo")
                              && row["EsRegalo"] != DBNull.Value && Convert.ToBoolean(row["EsRegalo"]),
                    observacionLinea: row.Table.Columns.Contains("ObservacionLinea")
                                      && row["ObservacionLinea"] != DBNull.Value
                                      ? Convert.ToString(row["ObservacionLinea"]) : null,
                    idPromocionRegalo: RegaloAxBDeFila(row));

                // Zero means no auxiliary quantity; the plain inventory move then receives null
                // instead of 0.
                decimal cantidadAuxiliar = row.Table.Columns.Contains("CantidadAuxiliar")
                                          && row["CantidadAuxiliar"] != DBNull.Value
                    ? Convert.ToDecimal(row["CantidadAuxiliar"])
                    : 0m;

                // IEPS is written per line after the row exists; a missing value is saved as 0.
                DocumentoVentaSql.GuardarIepsDetalle(
                    trx,
                    tabla: "DetalleVentas",
                    colDocId: "IdVenta",
                    idDoc: idVenta,
                    linea: linea,
                    ieps: row.Table.Columns.Contains("IEPS") && row["IEPS"] != DBNull.Value
                        ? Convert.ToDecimal(row["IEPS"])
                        : 0m);

                DocumentoVentaSql.GuardarCantidadAuxiliarDetalle(
                    trx,
                    idVenta,
                    linea,
                    cantidadAuxiliar);

                DocumentoVentaSql.GuardarTallaDetalle(
                    trx,
                    idVenta,
                    linea,
                    idTalla);

                // Nivel de lista del renglón: trazabilidad del precio.
                DocumentoVentaSql.GuardarNivelListaDetalle(
                    trx,
                    idVenta,
                    linea,
                    resuelto.NivelPrecio,
                    resuelto.IdListaPrecio);

                // Combo virtual: la composición congelada por línea.
                var componentesKit = KitVentaService.ComponentesDeFila(row);
                // A null result means the row is not a kit, and nothing is stored for components.
                if (componentesKit != null)
                {
                    KitVentaService.GuardarComponentes(trx, idVenta, linea, componentesKit);
                }

                // A size takes priority over a kit, and a kit over a plain move, so a sized kit
                // row moves stock only by size.
                if (idTalla.HasValue)
                {

                    Inventario.MovimientoTallaService.RegistrarMovimiento(
                        tipoMovimiento: 'T',
                        idArticulo: idArticulo,
                        idAlmacen: ctx.IdAlmacen,
                        idArticuloTalla: idTalla,
                        cantidad: cantidad,
                        idDocumento: idVenta,
                        origenDocumento: "NotaVenta",
                        idUsuario: ctx.IdUsuario,
                        observaciones: "Salida por nota de venta",
                        trx: trx);
                }
                else if (componentesKit != null)
                {

                    KitVentaService.DescontarComponentes(
                        trx, ctx.IdAlmacen, componentesKit, cantidad, idVenta, ctx.IdUsuario, idArticulo);
                }
                else
                {

                    // Passes the auxiliary quantity only when it is positive.
                    RegistrarMovimientoInventarioDocumento(
                        trx: trx,
                        ctx: ctx,
                        idArticulo: idArticulo,
                        cantidad: cantidad,
                        idDocumento: idVenta,
                        cantidadAuxiliar: cantidadAuxiliar > 0m ? cantidadAuxiliar : (decimal?)null);
                }


                linea++;
                iIdx++;
            }
        }

        /// <summary>
        /// Optional columns are probed again on each call, so every line repeats these checks. The
        /// stored unit cost is worked out in SQL. It takes the largest non-zero CostoPromedio in
        /// Existencias for the article, then Articulos.Costo, then 0. A recipe snapshot with a
        /// positive average replaces that expression with the snapshot average.
        /// </summary>
        private static void InsertarDetalleVentaDirecto(SqlTransaction trx, ContextoCaja ctx, int idVenta, int linea, int idArticulo, decimal cantidad, decimal precioUnitario, decimal descuento, decimal subtotal, decimal iva, decimal total, decimal descuentoVolumen = 0m, decimal? tasaIvaLinea = null, bool esRegalo = false, string? observacionLinea = null, int idPromocionRegalo = 0)
        {

            bool existeCostoUnitario =
                DocumentoVentaSql.ColumnaExisteTrx(
                    trx,
                    "DetalleVentas",
                    "CostoUnitario");

            // CostoPromedio is only checked when there is a CostoUnitario column to fill.
            bool existeCostoPromedio =
                existeCostoUnitario
                && DocumentoVentaSql.ColumnaExisteTrx(
                    trx,
                    "Existencias",
                    "CostoPromedio");

            string sqlCostoCampo =
                existeCostoUnitario ? ", CostoUnitario" : "";

            string sqlCostoValor =
                !existeCostoUnitario
                    ? ""
                    : existeCostoPromedio
                        ? @", COALESCE((
                                    SELECT MAX(NULLIF(e.CostoPromedio,0))
                                    FROM dbo.Existencias e
                                    WHERE e.IdArticulo=@IdArticulo
                                ), (
                                    SELECT a.Costo
                                    FROM dbo.Articulos a
                                    WHERE a.IdArticulo=@IdArticulo
                                ), 0)"
                        : @", ISNULL((
                                    SELECT a.Costo
                                    FROM dbo.Articulos a
                                    WHERE a.IdArticulo=@IdArticulo
                                ), 0)";

            // The snapshot is captured only when DetalleVentas has snapshot columns.
            bool ligarSnapshot = CostoSnapshotService.TablaTieneSnapshot(trx.Connection, trx, "DetalleVentas");
            IxriZo.Core.Inventario.CostoSnapshot snap = default;
            if (ligarSnapshot)
                snap = CostoSnapshotService.Capturar(trx.Connection, trx, idArticulo, ctx.IdAlmacen, cantidad, true);
            string sqlSnapCampos  = ligarSnapshot ? ", CostoUltimoSnap, CostoPromedioSnap, CostoPepsSnap" : "";
            string sqlSnapValores = ligarSnapshot ? ", @CostoUltimoSnap, @CostoPromedioSnap, @CostoPepsSnap" : "";


            // Overrides the SQL cost expression; the matching parameter is added at the end under
            // the same condition.
            if (existeCostoUnitario && snap.DeReceta && snap.Promedio > 0m)
                sqlCostoValor = ", @CostoRecetaLinea";

            bool existeDescVolumen =
                DocumentoVentaSql.ColumnaExisteTrx(trx, "DetalleVentas", "DescuentoVolumen");
            string sqlDescVolCampo = existeDescVolumen ? ", DescuentoVolumen" : "";
            string sqlDescVolValor = existeDescVolumen ? ", @DescuentoVolumen" : "";

            bool existeTasaIvaLinea =
                DocumentoVentaSql.ColumnaExisteTrx(trx, "DetalleVentas", "TasaIvaLinea");
            string sqlTasaIvaCampo = existeTasaIvaLinea ? ", TasaIvaLinea" : "";
            string sqlTasaIvaValor = existeTasaIvaLinea ? ", @TasaIvaLinea" : "";

            bool existeEsRegalo =
                DocumentoVentaSql.ColumnaExisteTrx(trx, "DetalleVentas", "EsRegalo");
            string sqlEsRegaloCampo = existeEsRegalo ? ", EsRegalo" : "";
            string sqlEsRegaloValor = existeEsRegalo ? ", @EsRegalo" : "";

            bool existeObservacion =
                DocumentoVentaSql.ColumnaExisteTrx(trx, "DetalleVentas", "Observacion");
            string sqlObservacionCampo = existeObservacion ? ", Observacion" : "";
            string sqlObservacionValor = existeObservacion ? ", @Observacion" : "";

            bool existeIdPromoRegalo =
                DocumentoVentaSql.ColumnaExisteTrx(trx, "DetalleVentas", "IdPromocionRegalo");
            string sqlIdPromoRegaloCampo = existeIdPromoRegalo ? ", IdPromocionRegalo" : "";
            string sqlIdPromoRegaloValor = existeIdPromoRegalo ? ", @IdPromocionRegalo" : "";

            // Field and value fragments are appended in the same order, so each optional column
            // lines up with its value.
            string sql = @"
INSERT INTO DetalleVentas
(IdVenta, Linea, IdArticulo, Cantidad, PrecioUnitario, Descuento, Subtotal, IVA, Total"
+ sqlCostoCampo + sqlSnapCampos + sqlDescVolCampo + sqlTasaIvaCampo + sqlEsRegaloCampo + sqlObservacionCampo + sqlIdPromoRegaloCampo + @")
VALUES
(@IdVenta, @Linea, @IdArticulo, @Cantidad, @PrecioUnitario, @Descuento, @Subtotal, @IVA, @Total"
+ sqlCostoValor + sqlSnapValores + sqlDescVolValor + sqlTasaIvaValor + sqlEsRegaloValor + sqlObservacionValor + sqlIdPromoRegaloValor + ");";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);


            // Rounded to 4 decimals, for example 1.234567 becomes 1.2346; zero or negative values
            // are stored as NULL.
            if (existeDescVolumen)
                cmd.Parameters.AddWithValue("@DescuentoVolumen",
                    descuentoVolumen > 0m ? Math.Round(descuentoVolumen, 4) : (object)DBNull.Value);

            // A non-empty fragment means the TasaIvaLinea column exists; a missing rate is stored
            // as NULL.
            if (sqlTasaIvaCampo.Length > 0)
                cmd.Parameters.AddWithValue("@TasaIvaLinea", tasaIvaLinea.HasValue
                    ? (object)tasaIvaLinea.Value
                    : DBNull.Value);

            // Only true is written; a non-gift line stores NULL, not 0.
            if (existeEsRegalo)
                cmd.Parameters.AddWithValue("@EsRegalo", esRegalo ? (object)true : DBNull.Value);

            if (existeIdPromoRegalo)
                cmd.Parameters.AddWithValue("@IdPromocionRegalo",
                    idPromocionRegalo > 0 ? (object)idPromocionRegalo : DBNull.Value);

            // The note is trimmed, and blank notes become NULL.
            if (existeObservacion)
                cmd.Parameters.AddWithValue("@Observacion",
                    !string.IsNullOrWhiteSpace(observacionLinea) ? observacionLinea!.Trim() : (object)DBNull.Value);

            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.Parameters.AddWithValue("@Linea", linea);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@Cantidad", cantidad);
            cmd.Parameters.AddWithValue("@PrecioUnitario", precioUnitario);
            cmd.Parameters.AddWithValue("@Descuento", descuento);
            cmd.Parameters.AddWithValue("@Subtotal", subtotal);
            cmd.Parameters.AddWithValue("@IVA", iva);
            cmd.Parameters.AddWithValue("@Total", total);

            // Snapshot costs of zero or less are stored as NULL, not 0.
            if (ligarSnapshot)
            {
                cmd.Parameters.AddWithValue("@CostoUltimoSnap",   snap.Ultimo   > 0m ? (object)snap.Ultimo   : DBNull.Value);
                cmd.Parameters.AddWithValue("@CostoPromedioSnap", snap.Promedio > 0m ? (object)snap.Promedio : DBNull.Value);
                cmd.Parameters.AddWithValue("@CostoPepsSnap",     snap.Peps     > 0m ? (object)snap.Peps     : DBNull.Value);
            }

            if (existeCostoUnitario && snap.DeReceta && snap.Promedio > 0m)
                cmd.Parameters.AddWithValue("@CostoRecetaLinea", snap.Promedio);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A plain stock output from the context's warehouse, linked to the sale with the same
        /// origin label as size movements.
        /// </summary>
        private static void RegistrarMovimientoInventarioDocumento(SqlTransaction trx, ContextoCaja ctx, int idArticulo, decimal cantidad, int idDocumento, decimal? cantidadAuxiliar = null)
        {
            int idAlmacenParaVenta = ctx.IdAlmacen;

            InventarioService.RegistrarMovimiento(
                tipoMovimiento: 'T',
                idArticulo: idArticulo,
                idAlmacen: idAlmacenParaVenta,
                cantidad: cantidad,
                idDocumento: idDocumento,
                origenDocumento: "NotaVenta",
                idUsuario: ctx.IdUsuario,
                observaciones: "Salida por nota de venta",
                trx: trx,
                cantidadAuxiliar: cantidadAuxiliar);
        }

        /// <summary>
        /// Handles lines whose SKU equals the configured free-article key, compared without case.
        /// The line counter counts every detail row from 1, like InsertarRenglones, so it matches
        /// the stored Linea. Both statements check in SQL that their column or table exists, and
        /// failures are swallowed so the sale still saves.
        /// </summary>
        private void RegistrarArticulosLibres(SqlTransaction trx, int idVenta, string folio, VentaPorGuardar venta, ContextoCaja ctx)
        {
            // Falls back to "0" when the setting is blank or unreadable.
            string claveDeLibre = ObtenerClaveArticuloLibre();
            int linea = 0;

            foreach (DataRow r in venta.Detalle.Rows)
            {
                linea++;
                string sku = r["SKU"]?.ToString() ?? string.Empty;
                if (!string.Equals(sku, claveDeLibre, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                string desc = r["Descripcion"]?.ToString();
                // A blank description is replaced by a fixed label so the line always has text.
                if (string.IsNullOrWhiteSpace(desc)) desc = "ARTÍCULO LIBRE";
                // NULL quantity, price or total are recorded as 0 in the free-article log.
                decimal cant = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                decimal precio = r["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PrecioUnitario"]);
                decimal total = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);

                try
                {
                    using (var cmd0 = new SqlCommand(
                        @"IF COL_LENGTH('dbo.DetalleVentas','Descripcion') IS NOT NULL
                          UPDATE dbo.DetalleVentas SET Descripcion=@d WHERE IdVenta=@v AND Linea=@l", trx.Connection, trx))
                    {
                        cmd0.Parameters.AddWithValue("@d", desc);
                        cmd0.Parameters.AddWithValue("@v", idVenta);
                        cmd0.Parameters.AddWithValue("@l", linea);
                        cmd0.ExecuteNonQuery();
                    }
                }
                catch { }

                try
                {
                    // The date comes from HorarioSistema's SQL expression, not from ctx.Ahora like
                    // the rest of the sale.
                    using (var cmd = new SqlCommand(
                        @"
IF OBJECT_ID('dbo.VentasArticuloLibre','U') IS NOT NULL
INSERT INTO dbo.VentasArticuloLibre
    (IdVenta, Folio, Fecha, Linea, Descripcion, Cantidad, PrecioUnitario, Total, IdUsuario, IdCaja, IdTienda)
VALUES
    (@v, @f, " + HorarioSistema.SqlAhora() + @", @l, @d, @cant, @precio, @total, @u, @caja, @tienda)", trx.Connection, trx))
                    {
                        cmd.Parameters.AddWithValue("@v", idVenta);
                        cmd.Parameters.AddWithValue("@f", string.IsNullOrWhiteSpace(folio) ? (object)DBNull.Value : folio);
                        cmd.Parameters.AddWithValue("@l", linea);
                        cmd.Parameters.AddWithValue("@d", desc);
                        cmd.Parameters.AddWithValue("@cant", cant);
                        cmd.Parameters.AddWithValue("@precio", precio);
                        cmd.Parameters.AddWithValue("@total", total);
                        cmd.Parameters.AddWithValue("@u", (object)ctx.IdUsuario ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@caja", ctx.IdCaja ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@tienda", ctx.IdTienda);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Trims the configured key; a blank value or any error returns "0".
        /// </summary>
        private string ObtenerClaveArticuloLibre()
        {
            try
            {
                var cfg = _configService.Get("POS_ARTICULO_LIBRE_CLAVE");
                return string.IsNullOrWhiteSpace(cfg) ? "0" : cfg.Trim();
            }
            catch { return "0"; }
        }

        /// <summary>
        /// Overwrites the stored description only for lines that have a size or whose text spans
        /// several lines. Other lines keep whatever description the insert left. Empty descriptions
        /// are skipped, and errors are swallowed.
        /// </summary>
        private static void PersistirDescripcionesPersonalizadas(SqlTransaction trx, int idVenta, VentaPorGuardar venta)
        {
            int linea = 0;
            foreach (DataRow r in venta.Detalle.Rows)
            {
                linea++;
                string desc = r["Descripcion"]?.ToString() ?? string.Empty;
                bool tieneTalla = r.Table.Columns.Contains("IdArticuloTalla") &&
                                  r["IdArticuloTalla"] != DBNull.Value;
                if (string.IsNullOrWhiteSpace(desc)) continue;
                if (!tieneTalla && !desc.Contains('\n') && !desc.Contains('\r')) continue;
                try
                {
                    using var cmd = new SqlCommand(
                        @"IF COL_LENGTH('dbo.DetalleVentas','Descripcion') IS NOT NULL
                          UPDATE dbo.DetalleVentas SET Descripcion=@d WHERE IdVenta=@v AND Linea=@l", trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@d", desc);
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    cmd.Parameters.AddWithValue("@l", linea);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Collects one consumption entry for each row with a direct offer, plus AxB and package
        /// entries. It sends them in one call with the folio as reference. AxB rows have no offer
        /// id and are counted separately by ConsumosAxB.
        /// </summary>
        private static void ConsumirTopesEnTx(SqlTransaction trx, int idVenta, string referencia, VentaPorGuardar venta, ContextoCaja ctx)
        {
            // Defensive: GuardarEnTx has already rejected a null detail.
            if (venta.Detalle == null) return;

            var consumos = new List<Precios.PromocionesConsumoService.Consumo>();

            foreach (DataRow r in FilasConPromocion(venta.Detalle))
            {
                int idOferta = IdOfertaDeFila(r);
                if (idOferta <= 0) continue; // la zona AxB reparte más abajo, con sus propios "usos"

                decimal cantidad = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                consumos.Add(new Precios.PromocionesConsumoService.Consumo(
                    'O',
                    idOferta,
                    Convert.ToInt32(r["ArticuloId"]),
                    Core.Ventas.TopePromocionTicket.Consumo(cantidad)));
            }

            consumos.AddRange(ConsumosAxB(venta.Detalle));
            consumos.AddRange(Precios.PaqueteService.ConsumosDeTicket(trx, venta.Detalle));

            Precios.PromocionesConsumoService.ConsumirEnTx(
                trx,
                idVenta,
                consumos,
                referencia,
                ctx.IdUsuario);
        }

        /// <summary>
        /// Redemption runs first and throws when points are disabled or the client cannot redeem,
        /// which rolls back the sale. Accumulation runs only when points are on and the client
        /// earns them. Its failure is logged and returned as warning text instead of throwing.
        /// </summary>
        private static string? RegistrarPuntosVenta(SqlTransaction trx, int idVenta, int idCliente, decimal total, string folio, VentaPorGuardar venta, ContextoCaja ctx)
        {
            string? avisoPuntos = null;
            int? idUsuario = ctx.IdUsuario;


            if (venta.PuntosCanjeadosCantidad > 0m)
            {
                if (!Clientes.PuntosClientesService.Habilitado())
                {
                    throw new InvalidOperationException(
                        "Hay un pago con puntos pero el sistema de puntos está apagado: no se puede descontar. " +
                        "Quite ese pago o encienda los puntos en Configuración → Puntos.");
                }
                if (!Clientes.PuntosClientesService.ClienteCanjea(idCliente, trx))
                {
                    throw new InvalidOperationException(
                        "Hay un pago con puntos y la venta no tiene un cliente registrado (F6): no hay de quién descontarlos. " +
                        "Elija al cliente o quite ese pago.");
                }



                Clientes.PuntosClientesService.Canjear(
                    idCliente,
                    venta.PuntosCanjeadosCantidad,
                    idVenta,
                    "CANJE-" + folio,
                    $"Canje de {venta.PuntosCanjeadosCantidad:N0} puntos en venta {folio}",
                    idUsuario,
                    trx);
            }

            // Checked again because the first check only guards redemption; a sale with no
            // redemption still needs it before accumulating.
            if (!Clientes.PuntosClientesService.Habilitado()) return avisoPuntos;
            if (!Clientes.PuntosClientesService.ClienteAcumula(idCliente, trx)) return avisoPuntos;


            decimal puntosCalculados = 0m;
            try
            {
                decimal montoCredito = 0m;
                // When credit is excluded, client-credit payments are summed and passed so those
                // amounts earn no points. Example: 300 in cash and 700 on credit send 700.
                if (Clientes.PuntosClientesService.ExcluirCredito())
                {
                    foreach (DataRow p in venta.Pagos.Rows)
                    {
                        if (p.RowState == DataRowState.Deleted) continue;
                        if (p["IdFormaPago"] == DBNull.Value || p["Monto"] == DBNull.Value) continue;
                        if (Cajas.FormasPagoFlags.EsCreditoClientes(Convert.ToInt32(p["IdFormaPago"])))
                            montoCredito += Convert.ToDecimal(p["Monto"]);
                    }
                }

                // Pesos already paid with points and each line's own discount are passed too, so
                // the points service can leave them out.
                var resAcum = Clientes.PuntosClientesService.AcumularPorVenta(
                    trx.Connection, trx,
                    idVenta, idCliente,
                    pesosPagadosConPuntos: venta.PuntosCanjeadosPesos,
                    pesosACredito: montoCredito,
                    referencia: "ACUM-" + folio,
                    observaciones: "Puntos por compra " + folio,
                    idUsuario: idUsuario,
                    descuentoPropioPorRenglon: DescuentoPropioPorRenglon(venta.Detalle));
                puntosCalculados = resAcum.Total;
            }
            catch (Exception exPts)
            {
                AppLogger.Error(
                    $"[Puntos.Acumular] venta {folio} (IdVenta={idVenta}), cliente {idCliente}: " +
                    $"NO se acumularon {puntosCalculados:N0} puntos. La venta SÍ se guarda.", exPts);
                // Returned to the caller through VentaGuardada instead of interrupting the sale.
                avisoPuntos =
                    $"No se pudieron acumular {puntosCalculados:N0} puntos al cliente en la venta {folio}.\n\n" +
                    $"Detalle: {exPts.Message}\n\n" +
                    $"La venta SÍ se guardó y se cobró. Los puntos se pueden abonar a mano desde el cliente.";
            }

            return avisoPuntos;
        }

        /// <summary>
        /// Charges the client the full total: "Venta" when part of it stays pending, "VentaContado"
        /// otherwise. A total of zero or less records nothing.
        /// </summary>
        private static void AsentarCargoCliente(SqlTransaction trx, int idVenta, string referenciaVenta, VentaPorGuardar venta, ContextoCaja ctx)
        {
            if (venta.Total > 0m)
            {
                string tipoCargo = venta.SaldoPendiente > 0m ? "Venta" : "VentaContado";

                MovimientosClientesService.RegistrarMovimiento(
                    idCliente: venta.IdCliente,
                    concepto: tipoCargo,
                    monto: venta.Total,
                    idVenta: idVenta,
                    referencia: referenciaVenta,
                    observaciones: "Cargo por venta",
                    idUsuario: ctx.IdUsuario,
                    trx: trx);
            }
        }

        /// <summary>
        /// Builds payment lines and queues each form's authorization references in row order. The
        /// change calculator then splits the sale total. Each resulting line is registered with the
        /// next reference of its form. Example: two form-3 rows with references A1 and B2 give the
        /// first form-3 line A1 and the second B2; lines without references get an empty string.
        /// </summary>
        private static void RegistrarPagosVenta(SqlTransaction trx, int idVenta, decimal totalVenta, int idFormaPagoDefault, VentaPorGuardar venta, ContextoCaja ctx)
        {
            int idUsuario = ctx.IdUsuario;

            // Checked once per sale; every payment then follows the same path.
            bool existeSpPago = DocumentoVentaSql.ProcedimientoExiste("spPagoRegistrar", trx);

            bool huboPago = false;

            var lineas = ConstruirLineasPago(idFormaPagoDefault, venta.Pagos, venta.EsEfectivoPorForma);

            var referenciaPorForma = new Dictionary<int, Queue<string>>();
            if (venta.Pagos.Columns.Contains("Autorizacion"))
            {
                foreach (DataRow filaPago in venta.Pagos.Rows)
                {
                    if (filaPago.RowState == DataRowState.Deleted) continue;
                    string refAut = filaPago["Autorizacion"] != DBNull.Value
                                    ? (filaPago["Autorizacion"]?.ToString() ?? "") : "";
                    if (string.IsNullOrWhiteSpace(refAut)) continue;
                    // A NULL form falls back to the default here too, so references queue under
                    // the same key the payment lines use.
                    int idForma = filaPago["IdFormaPago"] == DBNull.Value
                        ? idFormaPagoDefault
                        : Convert.ToInt32(filaPago["IdFormaPago"]);
                    if (!referenciaPorForma.TryGetValue(idForma, out var cola))
                    {
                        cola = new Queue<string>();
                        referenciaPorForma[idForma] = cola;
                    }
                    cola.Enqueue(refAut.Trim());
                }
            }

            // The calculator removes the change, so the amounts registered add up to what is kept,
            // not to what was tendered.
            foreach (var linea in IxriZo.Cajas.CalculadoraCambio.RepartirConCambio(lineas, totalVenta))
            {
                int idForma = linea.idFormaPago;
                decimal importe = linea.monto;
                string referencia =
                    referenciaPorForma.TryGetValue(idForma, out var colaRef) && colaRef.Count > 0
                        ? colaRef.Dequeue()
                        : "";
                RegistrarPagoVenta(trx, existeSpPago, idVenta, idForma, idUsuario, importe, ctx, referencia);
                huboPago = true;
            }

            // A fallback for when the calculator yields no lines: the whole total is recorded in
            // the default form, unless the sale is entirely on client credit.
            if (!huboPago && totalVenta > 0m && !EsVentaACredito(venta.Pagos))
            {
                RegistrarPagoVenta(trx, existeSpPago, idVenta, idFormaPagoDefault, idUsuario, totalVenta, ctx, "");
            }
        }

        /// <summary>
        /// One line per non-deleted payment row. A NULL amount becomes 0 and a NULL form becomes
        /// the default. Each line carries its client-credit flag and the caller's cash decision.
        /// The dictionary indexer throws when a form is missing, which GuardarEnTx prevents by
        /// checking FormasQueDecidenElCambio first.
        /// </summary>
        private static List<IxriZo.Cajas.CalculadoraCambio.LineaPago> ConstruirLineasPago(
                    int idFormaPagoDefault, DataTable pagos, IReadOnlyDictionary<int, bool> esEfectivoPorForma)
        {
            var lineas = new List<IxriZo.Cajas.CalculadoraCambio.LineaPago>();
            foreach (DataRow fila in pagos.Rows)
            {
                if (fila.RowState == DataRowState.Deleted) continue;
                decimal importe = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"]);
                int idForma = fila["IdFormaPago"] == DBNull.Value
                    ? idFormaPagoDefault
                    : Convert.ToInt32(fila["IdFormaPago"]);
                lineas.Add(new IxriZo.Cajas.CalculadoraCambio.LineaPago(
                    idForma, importe, EsFormaPagoCreditoClientes(idForma), esEfectivoPorForma[idForma]));
            }
            return lineas;
        }

        /// <summary>
        /// Distinct forms among non-deleted rows, with NULL mapped to the principal form exactly as
        /// ConstruirLineasPago does, so the check covers every key its indexer uses. A null table
        /// gives an empty set.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyCollection<int> FormasQueDecidenElCambio(
            DataTable pagos, int idFormaPagoPrincipal)
        {
            var formas = new System.Collections.Generic.HashSet<int>();
            if (pagos != null)
                foreach (DataRow fila in pagos.Rows)
                    if (fila.RowState != DataRowState.Deleted)
                        formas.Add(fila["IdFormaPago"] == DBNull.Value
                            ? idFormaPagoPrincipal
                            : Convert.ToInt32(fila["IdFormaPago"]));
            return formas;
        }

        /// <summary>
        /// True only when at least one row is client credit and no other row has a positive amount.
        /// Example: credit 500 and cash 0 is true; credit 500 and cash 100 is false. An empty table
        /// is false. A NULL form counts as 0, which is never credit.
        /// </summary>
        private static bool EsVentaACredito(DataTable pagos)
        {
            if (pagos.Rows.Count == 0) return false;
            bool huboCreditoClientes = false;
            foreach (DataRow fila in pagos.Rows)
            {
                int idForma = fila["IdFormaPago"] == DBNull.Value
                    ? 0
                    : Convert.ToInt32(fila["IdFormaPago"]);

                if (EsFormaPagoCreditoClientes(idForma))
                {
                    huboCreditoClientes = true;
                    continue;
                }

                decimal importe = fila["Monto"] == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(fila["Monto"]);
                if (importe > 0m) return false;
            }
            return huboCreditoClientes;
        }

        /// <summary>
        /// Ids of zero or less are never credit, and the flag lookup is skipped for them.
        /// </summary>
        private static bool EsFormaPagoCreditoClientes(int idFormaPago)
        {
            return idFormaPago > 0
                   && FormasPagoFlags.EsCreditoClientes(idFormaPago);
        }

        /// <summary>
        /// With the stored procedure: call it, then tag the origin, freeze the bank commission and
        /// copy the payment to VentasPagos. Without it: insert into Pagos, adding IdCaja only if
        /// the column exists and the shift fragment if one applies. If that insert fails, a second
        /// insert with the Importe column is tried. The same follow-up steps run afterwards.
        /// </summary>
        private static void RegistrarPagoVenta(SqlTransaction trx, bool existeSpPago, int idVenta, int idFormaPago, int idUsuario, decimal monto, ContextoCaja ctx, string referencia = "")
        {

            // A null reference is stored as an empty string, not NULL.
            if (referencia == null) referencia = "";

            if (existeSpPago)
            {
                using var cmd = new SqlCommand("spPagoRegistrar", trx.Connection, trx)
                {
                    CommandType = CommandType.StoredProcedure
                };

                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@Moneda", "MXN");
                cmd.Parameters.AddWithValue("@Referencia", referencia);
                cmd.Parameters.AddWithValue("@Tipo", "Pago");
                cmd.Parameters.AddWithValue("@Fecha", ctx.Ahora);
                cmd.Parameters.AddWithValue("@IdCaja", (object?)ctx.IdCaja ?? DBNull.Value);

                cmd.ExecuteNonQuery();
                ActualizarOrigenPago(trx, idVenta, monto);
                SellarComisionBancaria(trx, idVenta, idFormaPago, ctx);
                RegistrarPagoVentaEnVentasPagos(trx, idVenta, idFormaPago, monto, ctx);
                return;
            }


            // If the probe itself fails, the column is treated as absent.
            bool existeIdCaja = false;

            try
            {
                using var checkCmd = new SqlCommand(
                    "SELECT COL_LENGTH('dbo.Pagos','IdCaja')",
                    trx.Connection,
                    trx);

                object? v = checkCmd.ExecuteScalar();
                // COL_LENGTH returns NULL for a missing column, which ExecuteScalar surfaces as
                // DBNull.
                existeIdCaja = v != null && v != DBNull.Value;
            }
            catch (Exception ex)
            {
                AppLogger.Debug ($"[VentaGuardadoService] {ex.Message}");
            }

            int? idCajaDoc = ctx.IdCaja;

            // Turno operativo (IdCorteCaja) del pago.
            (string Columna, string Valor, string Nombre, int? IdCorteCaja) fragmentoTurnoPago = IxriZo.Cajas.CajaService
                .FragmentoTurnoPago(trx.Connection, trx, ctx.IdTienda, idCajaDoc);

            // The shift fragment's column and value text are spliced into both statements; its
            // parameter name is bound only when a shift id exists.
            try
            {
                string sqlPago = existeIdCaja
                    ? $@"INSERT INTO Pagos (IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha, IdCaja{fragmentoTurnoPago.Columna})
VALUES (@IdVenta, @IdFormaPago, @IdUsuario, @Monto, @Moneda, @Referencia, @Tipo, @Fecha, @IdCaja{fragmentoTurnoPago.Valor})"
                    : $@"INSERT INTO Pagos (IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha{fragmentoTurnoPago.Columna})
VALUES (@IdVenta, @IdFormaPago, @IdUsuario, @Monto, @Moneda, @Referencia, @Tipo, @Fecha{fragmentoTurnoPago.Valor})";

                using var cmd = new SqlCommand(sqlPago, trx.Connection, trx);

                if (fragmentoTurnoPago.IdCorteCaja.HasValue)
                {
                    cmd.Parameters.AddWithValue(fragmentoTurnoPago.Nombre, fragmentoTurnoPago.IdCorteCaja.Value);
                }

                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@Moneda", "MXN");
                cmd.Parameters.AddWithValue("@Referencia", referencia);
                cmd.Parameters.AddWithValue("@Tipo", "Pago");
                cmd.Parameters.AddWithValue("@Fecha", ctx.Ahora);

                if (existeIdCaja)
                {
                    cmd.Parameters.AddWithValue("@IdCaja", (object?)idCajaDoc ?? DBNull.Value);
                }

                cmd.ExecuteNonQuery();
                ActualizarOrigenPago(trx, idVenta, monto);
            }
            catch
            {
                // A narrower insert using the Importe column. It leaves out user, currency,
                // reference and cashbox.
                string sqlAlterno =
                     $@"INSERT INTO Pagos (IdVenta, IdFormaPago, Importe, Tipo, Fecha{fragmentoTurnoPago.Columna})
VALUES (@VentaId, @IdFormaPago, @Importe, @Tipo, @Fecha{fragmentoTurnoPago.Valor})";

                using var cmd2 = new SqlCommand(sqlAlterno, trx.Connection, trx);

                if (fragmentoTurnoPago.IdCorteCaja.HasValue)
                {
                    cmd2.Parameters.AddWithValue(fragmentoTurnoPago.Nombre, fragmentoTurnoPago.IdCorteCaja.Value);
                }

                cmd2.Parameters.AddWithValue("@VentaId", idVenta);
                cmd2.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                cmd2.Parameters.AddWithValue("@Importe", monto);
                cmd2.Parameters.AddWithValue("@Tipo", "Pago");
                cmd2.Parameters.AddWithValue("@Fecha", ctx.Ahora);

                cmd2.ExecuteNonQuery();
                ActualizarOrigenPago(trx, idVenta, monto);
            }

            // Runs after either insert path, so every payment gets the commission step and the
            // VentasPagos copy.
            SellarComisionBancaria(trx, idVenta, idFormaPago, ctx);

            RegistrarPagoVentaEnVentasPagos(trx, idVenta, idFormaPago, monto, ctx);
        }

        /// <summary>
        /// Marks one payment as coming from this sale. It picks the sale's newest payment with no
        /// origin yet and the same amount. Because it runs right after each insert, that is the row
        /// just added. Example: two 100 payments are tagged one per call. It does nothing unless
        /// both origin columns and an amount column (Monto, else Importe) exist.
        /// </summary>
        private static void ActualizarOrigenPago(
            SqlTransaction trx,
            int idVenta,
            decimal monto)
        {
            if (!DocumentoVentaSql.ColumnaExiste("Pagos", "DocumentoOrigenId", trx)
                || !DocumentoVentaSql.ColumnaExiste("Pagos", "TipoDocumentoOrigen", trx))
            {
                return;
            }

            string columnaMonto =
                DocumentoVentaSql.ColumnaExiste("Pagos", "Monto", trx)
                    ? "Monto"
                    : DocumentoVentaSql.ColumnaExiste("Pagos", "Importe", trx)
                        ? "Importe"
                        : null;

            if (string.IsNullOrWhiteSpace(columnaMonto))
            {
                return;
            }


            // The movement type is looked up only when Pagos has the column.
            int? idTipoMovPago = null;
            if (DocumentoVentaSql.ColumnaExiste("Pagos", "IdTipoMovimiento", trx))
                idTipoMovPago = IxriZo.Cajas.TiposMovimientoCajaRepo.PagoVenta(
                    trx.Connection, trx);
            string sqlIdTipoMov = idTipoMovPago.HasValue
                ? ", p.IdTipoMovimiento = @IdTipoMov" : string.Empty;

            string sql = $@"
UPDATE p
SET p.DocumentoOrigenId = @IdVenta,
    p.TipoDocumentoOrigen = @TipoDocumento{sqlIdTipoMov}
FROM Pagos p
WHERE p.IdPago = (
    SELECT TOP (1) p2.IdPago
    FROM Pagos p2
    WHERE p2.IdVenta = @IdVenta
      AND (p2.DocumentoOrigenId IS NULL OR p2.DocumentoOrigenId = 0)
      AND p2.TipoDocumentoOrigen IS NULL
      AND ISNULL(p2.[{columnaMonto}], 0) = @Monto
    ORDER BY p2.IdPago DESC
);";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.Parameters.AddWithValue("@TipoDocumento", "VENTA");
            cmd.Parameters.AddWithValue("@Monto", monto);
            if (idTipoMovPago.HasValue)
                cmd.Parameters.AddWithValue("@IdTipoMov", idTipoMovPago.Value);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Freezes the commission rate on this sale's payments of this form that have no rate yet,
        /// so rates already frozen stay. No rate to freeze means no update. Errors are only logged.
        /// </summary>
        private static void SellarComisionBancaria(SqlTransaction trx, int idVenta, int idFormaPago, ContextoCaja ctx)
        {
            try
            {
                decimal? tasa = IxriZo.Cajas.ComisionBancariaService
                    .TasaParaCongelar(idFormaPago, 0, ctx.Ahora);
                if (!tasa.HasValue) return;


                using var cmd = new SqlCommand(
                    @"
UPDATE dbo.Pagos
   SET TasaComisionBancaria = @tasa,
       PlazoMesesSinIntereses = 0
 WHERE IdVenta = @venta
   AND IdFormaPago = @forma
   AND TasaComisionBancaria IS NULL", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@tasa", tasa.Value);
                cmd.Parameters.AddWithValue("@venta", idVenta);
                cmd.Parameters.AddWithValue("@forma", idFormaPago);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentaGuardadoService] sellar comisión bancaria: {ex.Message}");
            }
        }

        /// <summary>
        /// First tries the VentasPagos layout keyed by form name. If that fails, it retries with
        /// the id-based columns. If both fail, the error is only logged and the sale goes on.
        /// </summary>
        private static void RegistrarPagoVentaEnVentasPagos(SqlTransaction trx, int idVenta, int idFormaPago, decimal importe, ContextoCaja ctx)
        {
            var idCajaVenta = ctx.IdCaja;

            // The name is resolved before either insert, even though only the first insert uses
            // it.
            string nombreFormaPago = ObtenerNombreFormaPago(idFormaPago, trx);

            try
            {
                using var cmd = new SqlCommand(
                        @"INSERT INTO VentasPagos (VentaId, FormaPago, Importe, CajaId, Fecha)
VALUES (@VentaId, @FormaPago, @Importe, @CajaId, @Fecha)", trx.Connection, trx);

                cmd.Parameters.AddWithValue("@VentaId", idVenta);
                cmd.Parameters.AddWithValue("@FormaPago", nombreFormaPago);
                cmd.Parameters.AddWithValue("@Importe", importe);
                cmd.Parameters.AddWithValue("@CajaId", idCajaVenta.HasValue ? (object)idCajaVenta.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@Fecha", ctx.Ahora);

                cmd.ExecuteNonQuery();
                return;
            }
            catch
            {
            }

            try
            {
                using var cmd2 = new SqlCommand(
                    @"INSERT INTO VentasPagos (IdVenta, IdFormaPago, Importe, IdCaja, Fecha)
VALUES (@VentaId, @IdFormaPago, @Importe, @CajaId, @Fecha)", trx.Connection, trx);

                cmd2.Parameters.AddWithValue("@VentaId", idVenta);
                cmd2.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                cmd2.Parameters.AddWithValue("@Importe", importe);
                cmd2.Parameters.AddWithValue("@CajaId", idCajaVenta.HasValue ? (object)idCajaVenta.Value : DBNull.Value);
                cmd2.Parameters.AddWithValue("@Fecha", ctx.Ahora);
                cmd2.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug ($"[VentaGuardadoService] {ex.Message}"); }
        }

        /// <summary>
        /// With a transaction it reads inside it; without one it opens its own connection. A
        /// missing name or any error returns the id as text. Example: form 5 with no row gives "5".
        /// </summary>
        private static string ObtenerNombreFormaPago(int idFormaPago, SqlTransaction trx = null)
        {
            try
            {
                if (trx != null)
                {
                    using var cmd = new SqlCommand("SELECT TOP 1 Nombre FROM FormasPago WHERE IdFormaPago = @IdFormaPago", trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                    return cmd.ExecuteScalar()?.ToString() ?? idFormaPago.ToString();
                }
                using var cnnTmp = SqlConnectionFactory.OpenNew(nameof(ObtenerNombreFormaPago));
                using var cmdTmp = new SqlCommand("SELECT TOP 1 Nombre FROM FormasPago WHERE IdFormaPago = @IdFormaPago", cnnTmp);
                cmdTmp.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                return cmdTmp.ExecuteScalar()?.ToString() ?? idFormaPago.ToString();
            }
            catch
            {
                return idFormaPago.ToString();
            }
        }

        /// <summary>
        /// Every positive payment that is not on client credit is recorded as a client movement,
        /// net of cash change. Deleted rows are skipped.
        /// </summary>
        private static void RegistrarMovimientosClienteAbonosVenta(SqlTransaction trx, int idCliente, int idVenta, string referencia, decimal saldoPendiente, VentaPorGuardar venta, ContextoCaja ctx)
        {
            // Client ids or sale ids of zero or less record nothing.
            if (idCliente <= 0 || idVenta <= 0)
            {
                return;
            }

            // The change planner takes cash change off, so only the amount kept is recorded.
            foreach (var cobro in IxriZo.Cajas.CalculadoraCambio.RepartirConCambio(
                ConstruirLineasPago(venta.IdFormaPagoPrincipal, venta.Pagos, venta.EsEfectivoPorForma), venta.Total))
            {
                decimal montoPago = cobro.monto;

                // Zero or negative amounts left after change are skipped.
                if (montoPago <= 0)
                {
                    continue;
                }

                int idFormaPago = cobro.idFormaPago;

                // Credit amounts are skipped; they stay owed under the charge from
                // AsentarCargoCliente.
                if (EsFormaPagoCreditoClientes(idFormaPago))
                {
                    continue;
                }

                // The concept depends on whether any balance is pending. The form id is passed
                // only when it is positive.
                MovimientosClientesService.RegistrarMovimiento(
                    idCliente,
                    saldoPendiente <= 0 ? "PagoContado" : "Pago",
                    montoPago,
                    null,
                    null,
                    idFormaPago > 0 ? idFormaPago : (int?)null,
                    referencia,
                    "Pago de venta",
                    ctx.IdUsuario,
                    trx);
            }
        }

        private static void AsegurarDatosVenta(SqlTransaction trx, int idVenta, ContextoCaja ctx)
        {
            int? idCajaVenta = ctx.IdCaja;

            bool existeIdCajaVentas = DocumentoVentaSql.ColumnaExiste("Ventas", "IdCaja", trx);
            bool existeCajaIdVentas = DocumentoVentaSql.ColumnaExiste("Ventas", "CajaId", trx);
            bool existeEstatus = DocumentoVentaSql.ColumnaExiste("Ventas", "Estatus", trx);
            bool existeFecha = DocumentoVentaSql.ColumnaExiste("Ventas", "Fecha", trx);

            var sets = new List<string>();

            // The command is built before its text so that parameters can be added as each SET
            // clause is chosen.
            using var cmd = new SqlCommand();
            cmd.Connection = trx.Connection;
            cmd.Transaction = trx;

            if (existeFecha)
            {
                sets.Add("Fecha = @Fecha");
                cmd.Parameters.AddWithValue("@Fecha", ctx.Ahora);
            }

            if (existeEstatus)
            {
                sets.Add("Estatus = @Estatus");
                cmd.Parameters.AddWithValue("@Estatus", "CERRADA");
            }

            if (idCajaVenta.HasValue)
            {
                if (existeIdCajaVentas)
                {
                    sets.Add("IdCaja = @IdCaja");
                    cmd.Parameters.AddWithValue("@IdCaja", idCajaVenta.Value);
                }
                else if (existeCajaIdVentas)
                {
                    sets.Add("CajaId = @IdCaja");
                    cmd.Parameters.AddWithValue("@IdCaja", idCajaVenta.Value);
                }
            }

            // No applicable column means no statement.
            if (sets.Count == 0)
            {
                return;
            }

            cmd.CommandText = "UPDATE Ventas SET " + string.Join(", ", sets) + " WHERE IdVenta = @IdVenta";
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Any failure is logged and rethrown as an InvalidOperationException with a message for
        /// the user, so the caller's transaction rolls back the whole sale.
        /// </summary>
        private static void PersistirRecetas(SqlTransaction trx, int idVenta, string referenciaVenta, VentaPorGuardar venta, ContextoCaja ctx)
        {
            try
            {
                RecetasPosPersistence.PersistirEnTrx(
                    trx, idVenta,
                    venta.IdCliente,
                    venta.Detalle,
                    ctx.Usuario);
            }
            catch (Exception exReceta)
            {

                AppLogger.Error(
                    $"[VentaGuardadoService.GuardarEnTx] no se pudo asentar la receta/libro COFEPRIS de la venta {referenciaVenta}: " +
                    "la venta se revierte",
                    exReceta);
                throw new InvalidOperationException(
                    "No se pudo registrar la RECETA ni el libro de control (COFEPRIS) de esta venta, así que no se guardó nada." + Environment.NewLine + Environment.NewLine +
                    "Un medicamento que requiere receta no puede entregarse sin su asiento en el libro: es la obligación que se " +
                    "revisa en la verificación sanitaria." + Environment.NewLine + Environment.NewLine +
                    "Detalle: " + exReceta.Message, exReceta);
            }
        }

        /// <summary>
        /// Same policy as the prescriptions: a failure aborts the sale. A null client type is
        /// passed as an empty string and a null cashbox as 0.
        /// </summary>
        private static void RegistrarExencionReceta(SqlTransaction trx, int idVenta, string referenciaVenta, VentaPorGuardar venta, ContextoCaja ctx)
        {
            try
            {
                Farmacia.ExencionRecetaService.RegistrarEnTrx(
                    trx, idVenta,
                    referenciaVenta,
                    venta.IdCliente,
                    venta.NombreCliente,
                    venta.TipoCliente ?? string.Empty,
                    venta.Detalle,
                    ctx.Usuario,
                    ctx.IdTienda,
                    ctx.IdCaja ?? 0);
            }
            catch (Exception exEx)
            {
                AppLogger.Error(
                    $"[VentaGuardadoService.GuardarEnTx] no se pudo asentar la bitacora de exencion de receta de la venta {referenciaVenta}: la venta se revierte",
                    exEx);
                throw new InvalidOperationException(
                    "No se pudo registrar en la bitácora que este medicamento salió SIN receta por el tipo de cliente, así que no se guardó nada." + Environment.NewLine + Environment.NewLine +
                    "La exención solo se puede sostener si queda el registro de quién, cuándo y a qué cliente se le dejó de pedir." + Environment.NewLine + Environment.NewLine +
                    "Detalle: " + exEx.Message, exEx);
            }
        }

        /// <summary>
        /// Does nothing without an IdLote column. Rows fall into three groups: roll pieces (EsRollo
        /// with a lot), chosen lots (a lot, not a roll) and PEPS rows (LotePeps). A roll failure of
        /// type InvalidOperationException aborts the sale. Lot and PEPS failures only become
        /// warnings. Rows with zero or NULL quantity are ignored in every group.
        /// </summary>
        private void DescontarLotesVentaEnTrx(SqlTransaction trx, int idVenta, List<string> avisos, VentaPorGuardar venta, ContextoCaja ctx)
        {
            var dtDetalle = venta.Detalle;

            if (!dtDetalle.Columns.Contains("IdLote")) return;

            bool hayColLotePeps  = dtDetalle.Columns.Contains("LotePeps");
            bool hayColEsRollo   = dtDetalle.Columns.Contains("EsRollo");

            // Without an EsRollo column there are no rolls, and every row with a lot is treated as
            // a chosen lot.
            var rollos = hayColEsRollo
                ? dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => r["EsRollo"] != DBNull.Value
                             && Convert.ToBoolean(r["EsRollo"])
                             && r["IdLote"] != DBNull.Value
                             && Convert.ToInt32(r["IdLote"]) > 0)
                    .Select(r => (
                        idLote:   Convert.ToInt32(r["IdLote"]),
                        cantidad: r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"])))
                    .Where(p => p.cantidad > 0m)
                    .ToList()
                : new List<(int idLote, decimal cantidad)>();

            // The authorizing user for selling an expired lot comes from the row; 0 means none.
            var partidas = dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r["IdLote"] != DBNull.Value && Convert.ToInt32(r["IdLote"]) > 0
                            && (!hayColEsRollo || r["EsRollo"] == DBNull.Value || !Convert.ToBoolean(r["EsRollo"])))
                .Select(r => (
                    idLote:    Convert.ToInt32(r["IdLote"]),
                    cantidad:  r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]),
                    idAutoriza: AutorizacionCaducadoDeFila(r).idUsuario))
                .Where(p => p.cantidad > 0m)
                .ToList();

            if (rollos.Count > 0)
            {
                string usuarioRollo = ctx.Usuario;

                foreach (var p in rollos)
                {
                    try
                    {
                        Trazabilidad.RolloService.DescontarRollo(
                            trx.Connection, trx,
                            p.idLote, p.cantidad,
                            "VENTA", idVenta,
                            usuarioRollo);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // La transacción se revierte.
                        throw new InvalidOperationException(
                            "No se guardó la venta: " + ex.Message
                            + Environment.NewLine + Environment.NewLine
                            + "Quite la partida y vuelva a escanear o elegir la pieza.", ex);
                    }
                }
            }

            // A mutable list, because hard FEFO may add rows to it below.
            var pepsRows = hayColLotePeps
                ? dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => r["LotePeps"] != DBNull.Value && Convert.ToBoolean(r["LotePeps"]))
                    .Select(r => (
                        idArticulo: Convert.ToInt32(r["ArticuloId"]),
                        cantidad:   r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]),
                        idAutoriza: AutorizacionCaducadoDeFila(r).idUsuario,
                        cantidadAut: AutorizacionCaducadoDeFila(r).cantidad))
                    .Where(p => p.cantidad > 0m)
                    .ToList()
                : new List<(int idArticulo, decimal cantidad, int idAutoriza, decimal cantidadAut)>();

            // With hard FEFO, lot-managed articles that have neither a lot nor a PEPS mark are
            // also sent through PEPS, with no expiry authorization.
            if (FefoDuroCfg())
            {
                foreach (DataRow r in dtDetalle.Rows)
                {
                    int idArticulo = r["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(r["ArticuloId"]);
                    decimal cantidad = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    if (idArticulo <= 0 || cantidad <= 0m) continue;

                    bool yaMarcado = (r["IdLote"] != DBNull.Value && Convert.ToInt32(r["IdLote"]) > 0)
                        || (hayColLotePeps && r["LotePeps"] != DBNull.Value && Convert.ToBoolean(r["LotePeps"]));
                    if (yaMarcado) continue;

                    if (!IxriZo.Articulos.ArticuloCache.Obtener(idArticulo).ManejeLote) continue;

                    pepsRows.Add((idArticulo, cantidad, 0, 0m));
                }
            }

            // Nothing to send to the traceability service.
            if (partidas.Count == 0 && pepsRows.Count == 0) return;

            string usuario = ctx.Usuario;

            var cnn = trx.Connection;

            var svc = new TrazabilidadService();

            foreach (var p in partidas)
            {
                try
                {
                    SalidaLoteElegidoDeVenta(svc, cnn, trx, p.idLote, p.cantidad, p.idAutoriza, idVenta, usuario, avisos, ctx);
                }
                catch (Exception exAutuali)
                {
                    avisos.Add($"Lote {p.idLote}: {exAutuali.Message}");
                    AppLogger.Warn($"[VentaGuardadoService] SalidaLote {p.idLote}: {exAutuali.Message}");
                }
            }

            foreach (var p in pepsRows)
            {
                try
                {
                    SalidaPepsDeVenta(svc, cnn, trx,
                        p.idArticulo, p.cantidad, p.idAutoriza, p.cantidadAut, idVenta, usuario, avisos);
                }
                catch (Exception exPeps)
                {
                    avisos.Add($"PEPS artículo {p.idArticulo}: {exPeps.Message}");
                    AppLogger.Warn($"[VentaGuardadoService] SalidaPeps art {p.idArticulo}: {exPeps.Message}");
                }
            }
        }

        /// <summary>
        /// TRUE, 1 or SI (case-insensitive, trimmed) turn it on; anything else, or an error reading
        /// the setting, returns false.
        /// </summary>
        private bool FefoDuroCfg()
        {
            try
            {
                string v = (_configService.Get("INV_FEFO_DURO") ?? string.Empty).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Missing columns or NULL values give 0 for both user and quantity.
        /// </summary>
        private static (int idUsuario, decimal cantidad) AutorizacionCaducadoDeFila(DataRow r)
        {
            int idUsuario = r.Table.Columns.Contains("LoteCaducadoAut")
                            && r["LoteCaducadoAut"] != DBNull.Value
                ? Convert.ToInt32(r["LoteCaducadoAut"])
                : 0;
            decimal cantidad = r.Table.Columns.Contains("LoteCaducadoCant")
                               && r["LoteCaducadoCant"] != DBNull.Value
                ? Convert.ToDecimal(r["LoteCaducadoCant"])
                : 0m;
            return (idUsuario, cantidad);
        }

        /// <summary>
        /// Lot details are read before the output, and only when nobody authorized it. As a result,
        /// only unauthorized outputs of an expired lot add a warning. An authorizer id of zero or
        /// less is sent as null.
        /// </summary>
        private static void SalidaLoteElegidoDeVenta(
            TrazabilidadService svc, Microsoft.Data.SqlClient.SqlConnection cnn, SqlTransaction trx,
            int idLote, decimal cantidad, int idAutoriza, int idVenta,
            string usuario, List<string> avisos, ContextoCaja ctx)
        {
            (string lote, DateTime? caducidad, string articuloClave, string articuloNombre)? loteInfo = null;
            if (idAutoriza <= 0)
                loteInfo = svc.LeerLoteBasico(cnn, trx, idLote);

            svc.RegistrarSalidaLote(cnn, trx, new SalidaLoteDto
            {
                IdLote = idLote,
                Cantidad = cantidad,
                TipoDocumento = "VENTA",
                IdDocumento = idVenta,
                Observaciones = "Salida por nota de venta",
                Usuario = usuario,
                IdUsuarioAutoriza = idAutoriza > 0 ? idAutoriza : (int?)null
            });

            DateTime hoy = ctx.Ahora;
            if (loteInfo.HasValue
                && Core.Inventario.LoteCaducado.EstaCaducado(loteInfo.Value.caducidad, loteInfo.Value.articuloClave, hoy))
            {
                avisos.Add(Core.Inventario.LoteCaducado.AvisoCaducadoSinAutorizacion(
                    loteInfo.Value.articuloNombre,
                    loteInfo.Value.lote,
                    cantidad,
                    loteInfo.Value.caducidad,
                    loteInfo.Value.articuloClave,
                    hoy));
            }
        }

        /// <summary>
        /// When the expired quantity not taken is above 0.00005, that warning is added. Otherwise a
        /// warning is added if the lots did not cover the quantity. At most one warning per call.
        /// </summary>
        private static void SalidaPepsDeVenta(
            TrazabilidadService svc, Microsoft.Data.SqlClient.SqlConnection cnn, SqlTransaction trx,
            int idArticulo, decimal cantidad, int idAutoriza, decimal cantidadAutorizada, int idVenta,
            string usuario, List<string> avisos)
        {
            var res = svc.RegistrarSalidaPeps(cnn, trx, idArticulo, cantidad, "VENTA",
                idVenta, usuario, almacen: null,
                tipoSalida: Core.Inventario.TipoSalidaLote.Venta,
                caducadoAutorizado: cantidadAutorizada,
                idUsuarioAutoriza: idAutoriza > 0 ? idAutoriza : (int?)null);
            if (res.CaducadoSinTomar > 0.00005m)
                avisos.Add(Core.Inventario.LoteCaducado.AvisoCaducadoSinTomar(
                    idArticulo,
                    Inventario.ExistenciaSalidaService.Nombre(cnn, trx, idArticulo),
                    cantidad,
                    res.Cubierto,
                    res.CaducadoSinTomar,
                    Core.Inventario.TipoSalidaLote.Venta));
            else if (Core.Inventario.ExistenciaSalida.LoteNoCubre(cantidad, res.Cubierto))
                avisos.Add(Core.Inventario.ExistenciaSalida.AvisoLoteNoCubre(
                    idArticulo,
                    Inventario.ExistenciaSalidaService.Nombre(cnn, trx, idArticulo),
                    cantidad,
                    res.Cubierto));
        }

        /// <summary>
        /// Runs only when payments carry a wallet id column. Rows with a wallet id and a positive
        /// amount are consumed against that wallet. A positive amount in a wallet form with no id
        /// throws, because there is no balance to charge.
        /// </summary>
        private static void ConsumirMonederosEnTrx(SqlTransaction trx, int idVenta, VentaPorGuardar venta, ContextoCaja ctx)
        {
            if (!venta.Pagos.Columns.Contains(ColMonederoId))
                return;

            // Read once per sale, before the loop.
            var formasMonedero = ObtenerFormasMonedero();

            foreach (DataRow pago in venta.Pagos.Rows)
            {
                if (pago.RowState == DataRowState.Deleted) continue;

                int idMonedero = LeerEnteroColumna(pago, ColMonederoId);
                decimal monto = pago["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(pago["Monto"]);

                if (idMonedero <= 0)
                {
                    int idForma = pago["IdFormaPago"] == DBNull.Value
                        ? 0 : Convert.ToInt32(pago["IdFormaPago"]);
                    if (monto > 0m && formasMonedero.Contains(idForma))
                    {
                        throw new InvalidOperationException(
                            $"El pago de {monto:C2} con «{LeerTextoColumna(pago, "FormaPago")}» no trae el " +
                            "código del vale, así que no hay saldo que descontar. Captúrelo en el renglón " +
                            "del pago o use otra forma de pago.");
                    }
                    continue;
                }

                // Zero or negative wallet amounts are not consumed.
                if (monto <= 0m) continue;

                string codigo = LeerTextoColumna(pago, ColMonederoCodigo);

                MonederoService.Consumir(
                    idMonedero,
                    monto,
                    idVenta,
                    ctx.IdUsuario,
                    codigo,
                    $"Pago de la venta {idVenta}",
                    trx);
            }
        }

        /// <summary>
        /// Uses its own connection, outside the sale's transaction, and checks two possible table
        /// names. Errors give an empty set, in which case no form is treated as a wallet and the
        /// missing-code check never throws.
        /// </summary>
        private static HashSet<int> ObtenerFormasMonedero()
        {
            var ids = new HashSet<int>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerFormasMonedero));
                using var cmd = new SqlCommand(
                    @"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','EsMonedero') IS NOT NULL
    SELECT IdFormaPago FROM dbo.FormasPago WHERE ISNULL(EsMonedero,0)=1
ELSE IF OBJECT_ID('dbo.FormasDePago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasDePago','EsMonedero') IS NOT NULL
    SELECT IdFormaPago FROM dbo.FormasDePago WHERE ISNULL(EsMonedero,0)=1", cnn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) ids.Add(Convert.ToInt32(rd[0]));
            }
            catch (Exception ex)
            {
                AppLogger.Debug ($"[Monedero] formas: {ex.Message}");
            }
            return ids;
        }

        /// <summary>
        /// A missing column, NULL or read error gives an empty string.
        /// </summary>
        private static string LeerTextoColumna(DataRow p, string col)
        {
            try
            {
                if (!p.Table.Columns.Contains(col) || p[col] == DBNull.Value) return "";
                return Convert.ToString(p[col]) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// A missing column, NULL or an unconvertible value gives 0.
        /// </summary>
        private static int LeerEnteroColumna(DataRow p, string col)
        {
            try
            {
                if (!p.Table.Columns.Contains(col) || p[col] == DBNull.Value) return 0;
                return Convert.ToInt32(p[col]);
            }
            catch { return 0; }
        }

        /// <summary>
        /// A loaded order is marked sold through the orders service. A loaded quotation is flagged
        /// Vendida, but only if that column exists.
        /// </summary>
        private static void MarcarOrigenVendido(SqlTransaction trx, int idVenta, VentaPorGuardar venta)
        {
            if (EsOrigenPedidoCargado(venta, out var idPedido))
                MarcarPedidoVendidoEnTrx(trx, idPedido, idVenta);

            if (EsOrigenCotizacionCargada(venta, out var idCotizacion))
            {
                using var cmd = new SqlCommand(
                    @"IF COL_LENGTH('dbo.Cotizaciones','Vendida') IS NOT NULL
                       UPDATE dbo.Cotizaciones SET Vendida = 1 WHERE IdCotizacion = @Id",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@Id", idCotizacion);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True only for a "PEDIDO" origin (case-insensitive) with a positive id.
        /// </summary>
        private static bool EsOrigenPedidoCargado(VentaPorGuardar venta, out int idPedido)
        {
            idPedido = 0;
            if (!venta.IdDocumentoOrigen.HasValue || string.IsNullOrWhiteSpace(venta.TipoDocumentoOrigen))
                return false;
            if (!string.Equals(venta.TipoDocumentoOrigen, "PEDIDO", StringComparison.OrdinalIgnoreCase))
                return false;
            idPedido = venta.IdDocumentoOrigen.Value;
            return idPedido > 0;
        }

        /// <summary>
        /// True only for a "COTIZACION" origin (case-insensitive) with a positive id.
        /// </summary>
        private static bool EsOrigenCotizacionCargada(VentaPorGuardar venta, out int idCotizacion)
        {
            idCotizacion = 0;
            if (!venta.IdDocumentoOrigen.HasValue || string.IsNullOrWhiteSpace(venta.TipoDocumentoOrigen))
                return false;
            if (!string.Equals(venta.TipoDocumentoOrigen, "COTIZACION", StringComparison.OrdinalIgnoreCase))
                return false;
            idCotizacion = venta.IdDocumentoOrigen.Value;
            return idCotizacion > 0;
        }

        private static void MarcarPedidoVendidoEnTrx(SqlTransaction trx, int idPedido, int idVenta)
        {
            Pedidos.PedidosService.MarcarVendidoEnTrx(trx, idPedido, idVenta);
        }

        /// <summary>
        /// Only sales loaded from an order apply advances. The amount passed is the sum of
        /// advance-application payments.
        /// </summary>
        private static void MarcarAnticiposAplicadosEnTrx(SqlTransaction trx, int idVenta, VentaPorGuardar venta)
        {
            if (!EsOrigenPedidoCargado(venta, out int idPedido))
                return;

            if (trx?.Connection == null)
                return;

            decimal montoAnticipo = MontoAnticipoEnPagos(venta.Pagos);

            AnticipoPedidoService.MarcarAplicados(
                trx.Connection,
                trx,
                idPedido,
                idVenta,
                montoAnticipo);
        }

        /// <summary>
        /// Sums non-deleted rows whose form applies an advance. Example: 200 in an advance form
        /// plus 300 in cash gives 200. No table or no form column gives 0.
        /// </summary>
        private static decimal MontoAnticipoEnPagos(DataTable dtPagos)
        {
            decimal total = 0m;
            if (dtPagos == null || !dtPagos.Columns.Contains("IdFormaPago"))
                return 0m;

            foreach (DataRow r in dtPagos.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                int idForma = r["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdFormaPago"]);
                if (idForma <= 0 || !FormasPagoFlags.EsAplicacionAnticipo(idForma)) continue;
                total += r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]);
            }
            return total;
        }

        /// <summary>
        /// Returns 0 when the column is missing or NULL.
        /// </summary>
        private static int RegaloAxBDeFila(DataRow r)
            => r.Table.Columns.Contains("RegaloAxBId") && r["RegaloAxBId"] != DBNull.Value
                ? Convert.ToInt32(r["RegaloAxBId"]) : 0;

        private static int IdOfertaDeFila(DataRow r)
            => r.Table.Columns.Contains("OfertaId") && r["OfertaId"] != DBNull.Value
                ? Convert.ToInt32(r["OfertaId"]) : 0;

        private static bool AxBDeFila(DataRow r)
            => r.Table.Columns.Contains("PromoAxB") && r["PromoAxB"] != DBNull.Value
               && Convert.ToBoolean(r["PromoAxB"]);

        private static bool MarcaDeFilaCombo(DataRow r, string columna)
            => r.Table.Columns.Contains(columna) && r[columna] != DBNull.Value
               && Convert.ToBoolean(r[columna]);

        private static bool EsRegaloDeFila(DataRow r) => MarcaDeFilaCombo(r, "EsRegalo");

        /// <summary>
        /// Keeps non-deleted rows that have an article and are not gifts, and that carry either an
        /// offer id or the AxB flag.
        /// </summary>
        private static List<DataRow> FilasConPromocion(DataTable dtDetalle)
            => dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted
                            && r["ArticuloId"] != DBNull.Value
                            && !EsRegaloDeFila(r)
                            && (IdOfertaDeFila(r) > 0 || AxBDeFila(r)))
                .ToList();

        /// <summary>
        /// Groups gift rows by their AxB promotion and skips promotions where A is not greater than
        /// B. Each group's uses are the floor of its total gift pieces divided by A minus B, which
        /// RepartirUsos then splits by article. Example: A=4, B=2 and gift rows of 3 and 2 pieces
        /// give floor(5/2) = 2 uses.
        /// </summary>
        private static List<Precios.PromocionesConsumoService.Consumo> ConsumosAxB(DataTable dtDetalle)
        {
            var consumos = new List<Precios.PromocionesConsumoService.Consumo>();
            if (dtDetalle == null || !dtDetalle.Columns.Contains("RegaloAxBId")) return consumos;

            // Materialized before grouping; deleted and detached rows are left out.
            foreach (var grupo in dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted
                            && r.RowState != DataRowState.Detached
                            && RegaloAxBDeFila(r) > 0)
                .ToList()
                .GroupBy(RegaloAxBDeFila))
            {
                var ab = Precios.PromocionesAxBService.ObtenerAB(grupo.Key);
                if (ab == null || ab.Value.A <= ab.Value.B) continue;

                int aPorCada = ab.Value.A - ab.Value.B;
                var regalos = grupo.Select((r, i) => new Core.Ventas.JuegoAxB.Regalo(
                    i,
                    Convert.ToInt32(r["ArticuloId"]),
                    r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"])
                )).ToList();

                int usosUsados = (int)Math.Floor(
                    regalos.Sum(x => x.Piezas) / aPorCada);

                foreach (var (idArticulo, usos) in Core.Ventas.JuegoAxB.RepartirUsos(regalos, usosUsados, aPorCada))
                {
                    consumos.Add(new Precios.PromocionesConsumoService.Consumo(
                        'A',
                        grupo.Key,
                        idArticulo,
                        usos));
                }
            }
            return consumos;
        }

        /// <summary>
        /// Keys are 1-based positions among non-deleted rows. A NULL discount adds no key but still
        /// advances the position. With no column the result is null.
        /// </summary>
        private static IReadOnlyDictionary<int, decimal>? DescuentoPropioPorRenglon(DataTable dtDetalle)
        {
            if (!dtDetalle.Columns.Contains("DescPropioLinea")) return null;
            var res = new Dictionary<int, decimal>();
            int i = 1;
            foreach (DataRow r in dtDetalle.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                if (r["DescPropioLinea"] != DBNull.Value)
                    res[i] = Convert.ToDecimal(r["DescPropioLinea"]);
                i++;
            }
            return res;
        }
    }
}
