/*
 * Saves a new order (pedido) and runs what follows it, and also holds helpers for quotes
 * (cotizaciones) and for emailing sale tickets. GuardarPedido works out the totals and opens one
 * connection and transaction. Inside it, it inserts the header through InsertarPedidoDirecto,
 * writes the extra header fields and one detail row per grid row, commits, and clears the form.
 * Only after the transaction is disposed does it offer the customer's advance payment, ask for
 * delivery and payment, and print, in that order. Each insert and update reads the table's real
 * columns from sys.columns first, so it names only columns that exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DevExpress.XtraPrinting;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using Dapper;
using IxriZo.Helpers;
using IxriZo.Cajas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Returns true only when the send or offer call it delegates to returns true. It returns
        /// false for an id of zero or less, when the resolved plan neither sends nor asks, when the
        /// offer is deferred, or on any exception. With alaVentana true, a question that would be
        /// asked now is queued to run after the charge instead.
        /// </summary>
        private bool OfrecerCorreoDelTicket(int idVenta, bool alaVentana = false)
        {
            try
            {
                if (idVenta <= 0) return false;

                // El ticket se envía por defecto sin preguntar si hay correo del cliente;
                // solo pregunta "¿desea enviarlo?" cuando no hay correo.
                var plan = IxriZo.Core.Correo.EnvioDocumento.Resolver(
                    Impresion.OpcionesDocumento.ModoEnvio("TICKET_VENTA"),
                    Ventas.TicketEmailService.TieneDestinatario(idVenta),
                    Configuracion.CorreoService.HayConfiguracionValida(out _), false);

                // The plan neither sends nor asks, so nothing happens. The reason is logged only
                // when the plan is marked as degraded.
                if (!plan.Envia && !plan.Pregunta)
                {
                    if (plan.Degradado) Helpers.AppLogger.Debug("[FrmDocumentoVentaBase.OfrecerCorreoDelTicket] " + plan.Motivo);
                    return false;
                }

                if (plan.Envia)
                {
                    // Por defecto: si hay correo, el ticket se manda solo.
                    return Ventas.TicketEmailService.EnviarTicket(this, idVenta);
                }

                // Sin correo: se ofrece.
                if (alaVentana)
                {
                    // El ofrecimiento se deja para después del cobro.
                    OfrecerDespuesDelCobro(IxriZo.Core.Ventas.DespuesDelCobro.Accion.Correo,
                        "Enviar el ticket por correo electrónico",
                        () => Ventas.TicketEmailService.EnviarTicket(this, idVenta));
                    // False because nothing has been sent yet. The lambda captures idVenta and
                    // sends the ticket later, only if the user picks that action after the charge.
                    return false;
                }

                return Ventas.TicketEmailService.OfrecerEnvio(this, idVenta);
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into false, so the caller's flow goes on.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.OfrecerCorreoDelTicket", ex);
                return false;
            }
        }

        /// <summary>
        /// async void, so callers can't await it or catch its errors. The try/catch here is the
        /// only place an exception from the send dialog is handled.
        /// </summary>
        private async void OfrecerCorreoCotizacion(int idCotizacion)
        {
            try
            {
                await Ventas.CotizacionEntregaUi.OfrecerEnviarAsync(this, idCotizacion);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.OfrecerCorreoCotizacion", ex);
            }
        }

        /// <summary>
        /// Same pattern as OfrecerCorreoCotizacion, but for the WhatsApp offer. Exceptions are
        /// logged here because nothing upstream can catch them.
        /// </summary>
        private async void OfrecerWhatsAppCotizacion(int idCotizacion)
        {
            try
            {
                await Ventas.CotizacionEntregaUi.OfrecerWhatsAppAsync(this, idCotizacion);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.OfrecerWhatsAppCotizacion", ex);
            }
        }
        /// <summary>
        /// Reads Vendida and Estado for one quote and passes them to PuedeReescribir together with
        /// esSuspension. Either value stays null when its column is missing, the row doesn't exist,
        /// or the query fails, so the verdict is always computed from whatever could be read.
        /// </summary>
        private IxriZo.Core.Ventas.VeredictoEdicion LeerVeredictoEdicionCotizacion(int idCotizacion, bool esSuspension)
        {
            // Cotizaciones.Vendida / Cotizaciones.Estado no existen en todas las bases — y un
            // SELECT que las nombre invalida TODA la consulta (no solo esas columnas).
            bool? vendida = null;
            string estado = null;

            try
            {
                using var con = Helpers.SqlConnectionFactory.OpenNew("LeerVeredictoEdicionCotizacion");

                // El SELECT se arma con las columnas que existen; la que falta se lee como NULL.
                bool hayVendida = ColumnaExiste("Cotizaciones", "Vendida");
                // Example: only Estado exists. The projection becomes "CAST(NULL AS BIT) AS
                // Vendida, Estado", which keeps Vendida at ordinal 0 and Estado at ordinal 1 for
                // the reader below.
                bool hayEstado  = ColumnaExiste("Cotizaciones", "Estado");

                // When neither column exists, no query runs at all and both values stay null.
                if (hayVendida || hayEstado)
                {
                    string proyeccion =
                        (hayVendida ? "Vendida" : "CAST(NULL AS BIT) AS Vendida") + ", " +
                        (hayEstado  ? "Estado"  : "CAST(NULL AS NVARCHAR(50)) AS Estado");

                    using var cmd = new SqlCommand(
                        $@"SELECT TOP 1 {proyeccion} FROM dbo.Cotizaciones WHERE IdCotizacion = @id", con);
                    cmd.Parameters.AddWithValue("@id", idCotizacion);

                    using var dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // Ordinals 0 and 1 follow the projection order built above, whichever
                        // columns were real.
                        if (!dr.IsDBNull(0)) vendida = dr.GetBoolean(0);
                        if (!dr.IsDBNull(1)) estado  = dr.GetString(1);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read is only logged as a warning. Values read before the failure are
                // kept.
                Helpers.AppLogger.Warn("[LeerVeredictoEdicionCotizacion] " + ex.Message);
            }

            return IxriZo.Core.Ventas.EdicionCotizacion.PuedeReescribir(vendida, estado, esSuspension);
        }
        /// <summary>
        /// True only when the origin type is COTIZACION (compared case-insensitively) and the id is
        /// positive. The early exits leave idCotizacion at 0. A stored id of zero or less is copied
        /// out even though the method returns false.
        /// </summary>
        private bool EsOrigenCotizacionCargada(out int idCotizacion)
        {
            idCotizacion = 0;

            if (!_documentoOrigenId.HasValue || string.IsNullOrWhiteSpace(_tipoDocumentoOrigen))
                return false;

            if (!string.Equals(_tipoDocumentoOrigen, "COTIZACION", StringComparison.OrdinalIgnoreCase))
                return false;

            idCotizacion = _documentoOrigenId.Value;
            return idCotizacion > 0;
        }

        /// <summary>
        /// Builds a case-insensitive set of the column names of dbo.&lt;tabla&gt;, read inside the
        /// given transaction. The 'U' argument to OBJECT_ID restricts the lookup to user tables, so
        /// an unknown name gives an empty set. Unlike ColumnasDeTabla, any query error propagates
        /// to the caller.
        /// </summary>
        private HashSet<string> ObtenerColumnasTabla(string tabla, SqlTransaction trx)
        {
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using var cmd = new SqlCommand(
                @"SELECT name
          FROM sys.columns
          WHERE object_id = OBJECT_ID(@tb, 'U')", trx.Connection, trx);

            cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);

            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                columnas.Add(dr.GetString(0));

            return columnas;
        }

        /// <summary>
        /// Builds the UPDATE's SET list from whichever known columns the table has. Each column
        /// that is found adds its clause and its parameter together, and a column that isn't found
        /// is skipped. Folio is set only when both the column and the folio argument are non-blank.
        /// Estado is always written as "Vigente".
        /// </summary>
        private void ActualizarCotizacionDirecta(
    SqlTransaction trx,
    int idCotizacion,
    decimal subtotal,
    decimal descuento,
    decimal iva,
    decimal total,
    string observaciones,
    string folio = null)
        {
            var sets = ObtenerColumnasTabla("Cotizaciones", trx);

            // Each col* value is treated as absent when blank, so one list of candidate names
            // covers the different naming styles and a missing column just drops its SET clause.
            string colFolio = BuscarColumna(sets, new[] { "Folio", "folio" });
            string colFecha = BuscarColumna(sets, new[] { "Fecha", "fecha" });
            string colHora = BuscarColumna(sets, new[] { "Hora", "hora" });
            string colTienda = BuscarColumna(sets, new[] { "IdTienda", "id_tienda", "TiendaId" });
            string colCliente = BuscarColumna(sets, new[] { "IdCliente", "id_cliente", "ClienteId" });
            string colUsuario = BuscarColumna(sets, new[] { "IdUsuario", "id_usuario", "UsuarioId" });

            string colSubtotal = BuscarColumna(sets, new[] { "Subtotal", "subtotal" });
            string colDescuento = BuscarColumna(sets, new[] { "Descuento", "descuento" });
            string colIVA = BuscarColumna(sets, new[] { "IVA", "iva", "Impuesto", "impuesto" });
            string colTotal = BuscarColumna(sets, new[] { "Total", "total" });
            string colEstado = BuscarColumna(sets, new[] { "Estado", "estado", "Estatus", "estatus" });
            string colObs = BuscarColumna(sets, new[] { "Observaciones", "observaciones", "Comentario", "comentario" });
            string colVen = BuscarColumna(sets, new[] { "IdVendedor", "id_vendedor", "VendedorId" });

            var campos = new List<string>();
            using var cmd = new SqlCommand { Connection = trx.Connection, Transaction = trx };

            if (!string.IsNullOrWhiteSpace(colFolio) && !string.IsNullOrWhiteSpace(folio))
            {
                campos.Add($"[{colFolio}] = @Folio");
                cmd.Parameters.AddWithValue("@Folio", folio);
            }

            if (!string.IsNullOrWhiteSpace(colFecha))
            {
                campos.Add($"[{colFecha}] = @Fecha");
                // Fecha and Hora are each filled from the server clock, read through the same
                // connection and transaction, not from this PC's clock.
                cmd.Parameters.AddWithValue("@Fecha", Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx));
            }

            if (!string.IsNullOrWhiteSpace(colHora))
            {
                campos.Add($"[{colHora}] = @Hora");
                cmd.Parameters.AddWithValue("@Hora", Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx));
            }

            if (!string.IsNullOrWhiteSpace(colTienda))
            {
                campos.Add($"[{colTienda}] = @IdTienda");
                cmd.Parameters.AddWithValue("@IdTienda", Program.IdTienda);
            }

            // Cliente del documento.
            if (!string.IsNullOrWhiteSpace(colCliente))
            {
                campos.Add($"[{colCliente}] = @IdCliente");
                cmd.Parameters.AddWithValue("@IdCliente", ClienteDelDocumento());
            }

            if (!string.IsNullOrWhiteSpace(colUsuario))
            {
                campos.Add($"[{colUsuario}] = @IdUsuario");
                // With no current user, user id 1 is written.
                cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 1);
            }

            if (!string.IsNullOrWhiteSpace(colSubtotal))
            {
                campos.Add($"[{colSubtotal}] = @Subtotal");
                cmd.Parameters.AddWithValue("@Subtotal", subtotal);
            }

            if (!string.IsNullOrWhiteSpace(colDescuento))
            {
                campos.Add($"[{colDescuento}] = @Descuento");
                cmd.Parameters.AddWithValue("@Descuento", descuento);
            }

            if (!string.IsNullOrWhiteSpace(colIVA))
            {
                campos.Add($"[{colIVA}] = @IVA");
                cmd.Parameters.AddWithValue("@IVA", iva);
            }

            if (!string.IsNullOrWhiteSpace(colTotal))
            {
                campos.Add($"[{colTotal}] = @Total");
                cmd.Parameters.AddWithValue("@Total", total);
            }

            if (!string.IsNullOrWhiteSpace(colEstado))
            {
                campos.Add($"[{colEstado}] = @Estado");
                cmd.Parameters.AddWithValue("@Estado", "Vigente");
            }

            if (!string.IsNullOrWhiteSpace(colObs))
            {
                campos.Add($"[{colObs}] = @Observaciones");
                cmd.Parameters.AddWithValue("@Observaciones", observaciones);
            }

            if (!string.IsNullOrWhiteSpace(colVen))
            {
                int idVen = ObtenerIdVendedorSeleccionado();
                campos.Add($"[{colVen}] = @IdVendedor");
                // A seller id of zero or less is stored as NULL instead of 0.
                cmd.Parameters.AddWithValue("@IdVendedor", idVen > 0 ? (object)idVen : DBNull.Value);
            }

            // Condición de pago solo si aplica.
            var (_, _, condPago) = FragmentoCondicionCotizacion(trx);
            // Only the third element of the tuple is used. A null payment condition leaves
            // CondicionPago out of the statement.
            if (condPago != null)
            {
                campos.Add("[CondicionPago] = @CondicionPago");
                cmd.Parameters.AddWithValue("@CondicionPago", condPago);
            }

            // When no known column matched, no statement runs.
            if (campos.Count == 0)
                return;

            cmd.CommandText =
                "UPDATE Cotizaciones SET " + string.Join(", ", campos) +
                " WHERE IdCotizacion = @IdCotizacion";

            // The id parameter is added after CommandText is set. Parameters are bound by name, so
            // the order makes no difference.
            cmd.Parameters.AddWithValue("@IdCotizacion", idCotizacion);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes every detail row of the quote in the resolved detail table, inside the caller's
        /// transaction. When the table has none of the candidate foreign-key columns, it returns
        /// without deleting anything.
        /// </summary>
        private void EliminarDetalleCotizacion(SqlTransaction trx, int idCotizacion)
        {
            string tablaDetalle = ResolverTablaDetalleCotizacion(trx);

            var columnasDetalle = ObtenerColumnasTabla(tablaDetalle, trx);
            string colIdCotizacion = BuscarColumna(columnasDetalle, new[] { "IdCotizacion", "id_cotizacion", "CotizacionId" });

            if (string.IsNullOrWhiteSpace(colIdCotizacion))
                return;

            using var cmd = new SqlCommand(
                $@"DELETE FROM [{tablaDetalle}] WHERE [{colIdCotizacion}] = @IdCotizacion",
                trx.Connection,
                trx);

            cmd.Parameters.AddWithValue("@IdCotizacion", idCotizacion);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// An empty detail grid returns at once: no transaction is opened and nothing is saved or
        /// offered.
        /// </summary>
        private void GuardarPedido()
        {
            if (dtDetalle.Rows.Count == 0)
                return;

            SqlTransaction trx = null;
            SqlConnection cn = null;
            int idPedidoGuardado = 0;
            string folioGuardado = string.Empty;

            // Se captura ANTES de limpiar el formulario (que resetea _clienteIdSeleccionado),
            // para poder ofrecer el anticipo del cliente real.
            int clienteDocGuardado = _clienteIdSeleccionado;

            // Reset first, so a failed save leaves the stored total at 0 when the offer step reads
            // it.
            _totalPedidoGuardado = 0m;
            try
            {
                var (subtotal, descuento, iva, ieps, totalFinal) = CalcularTotalesDocumento();
                // IEPS is folded into the header's IVA amount and is also stored separately below.
                // Example: iva 16 and ieps 8 give a header IVA of 24, and IEPS is stored as 8.
                iva += ieps;

                cn = SqlConnectionFactory.OpenNew("GuardarPedido");
                trx = cn.BeginTransaction();

                decimal descGral = ObtenerDescuentoGeneralPorcentaje();
                // The folio is kept in folioGuardado so the delivery and payment messages can show
                // it after the commit.
                folioGuardado = GenerarFolioUnico();

                idPedidoGuardado = InsertarPedidoDirecto(trx, folioGuardado, subtotal, descuento, iva, totalFinal);

                // IEPS como campo aparte en el encabezado del pedido.
                GuardarIepsEncabezado(trx, "Pedidos", "IdPedido", idPedidoGuardado, ieps);

                // Descuento general en el encabezado: pendiente en cero y el otorgado.
                GuardarDescuentoGeneralEnPedido(trx, idPedidoGuardado, decimal.Zero, descGral);

                // The header writes all use the same transaction, so a failure in any one of them
                // rolls back the inserted order too. The exception is the general-discount update,
                // which handles its own errors.
                GuardarNivelPrecioDocumento(trx, "Pedidos", "IdPedido", idPedidoGuardado, _nivelPrecioManual);
                AplicarOrigenDocumento(trx, "Pedidos", "IdPedido", idPedidoGuardado);
                ActualizarObservacionesDocumento(trx, "Pedidos", "IdPedido", idPedidoGuardado, null);

                // Detail lines are numbered from 1 in the order of the DataTable rows.
                int renglon = 1;

                foreach (DataRow row in dtDetalle.Rows)
                {
                    decimal totalLinea = Convert.ToDecimal(row["Total"]);
                    decimal impLinea = Convert.ToDecimal(row["Impuesto"]);
                    // The line subtotal is derived, not read. Example: Total 116 and Impuesto 16
                    // give a subtotal of 100.
                    decimal subLinea = totalLinea - impLinea;
                    decimal descLinea = Convert.ToDecimal(row["Descuento"]);

                    // Sin descuento propio se usa el descuento de la línea.
                    decimal descPropio = row["DescPropioLinea"] == DBNull.Value
                        ? descLinea
                        : DescuentoMostradoDe(row, Convert.ToDecimal(row["DescPropioLinea"]));

                    // When DescPropioLinea is DBNull, the line's own discount value is the line
                    // discount itself. Otherwise the value comes from DescuentoMostradoDe.
                    InsertarDetallePedidoDirecto(trx,
                                                 idPedidoGuardado,
                                                 renglon,
                                                 Convert.ToInt32(row["ArticuloId"]),
                                                 Convert.ToDecimal(row["Cantidad"]),
                                                 Convert.ToDecimal(row["PrecioUnitario"]),
                                                 descLinea,
                                                 descPropio,
                                                 subLinea,
                                                 impLinea,
                                                 totalLinea,
                                                 PrecioManualDe(row),
                                                 ObservacionDe(row));

                    renglon++;
                }

                // Nothing is committed until every detail row has been inserted. An exception
                // anywhere before this point rolls back the header as well.
                trx.Commit();
                // Set only after a successful commit. This total is what the advance-payment offer
                // receives.
                _totalPedidoGuardado = totalFinal;

                LimpiarFormularioVenta();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.GuardarPedido", ex);
                // A failed rollback is ignored so that the original error is the one shown to the
                // user.
                try { trx?.Rollback(); } catch { }
                XtraMessageBox.Show("Error al guardar pedido: " + ex.Message, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The return skips all post-save steps. The finally block still disposes the
                // transaction and then the connection.
                return;
            }
            finally
            {
                // Disposed here on both success and failure, before the dialogs that follow, so no
                // connection stays open while the user answers them.
                trx?.Dispose();
                cn?.Dispose();
            }

            // Ofrecer el anticipo del cliente con este total. 'clienteDocGuardado' se capturó
            // antes de que LimpiarFormularioVenta() lo resetee.
            OfrecerAnticipoDelPedidoNuevo(idPedidoGuardado, clienteDocGuardado, _totalPedidoGuardado);

            // Asignar repartidor y decidir el cobro.
            PedirRepartidorTrasGuardar(idPedidoGuardado, folioGuardado, clienteDocGuardado);

            // La impresión va al final, solo tras guardar por completo.
            ImprimirPedidoGuardado(idPedidoGuardado);
        }

        /// <summary>
        /// Prints the saved order through the quote print service set for the order origin. Print
        /// errors are only logged, because the order is already stored.
        /// </summary>
        private void ImprimirPedidoGuardado(int idPedido)
        {
            try
            {
                var svc = new Impresion.CotizacionPrintService(Impresion.OrigenImpresionDocumento.Pedido);
                svc.ImprimirCotizacion(idPedido, false);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.ImprimirPedidoGuardado", ex);
            }
        }

        /// <summary>
        /// Pregunta quién lleva el pedido y cómo se cobra, y lo deja así registrado.
        /// </summary>
        private void PedirRepartidorTrasGuardar(int idPedido, string folio, int idCliente)
        {
            // With no valid order id, nothing is asked.
            if (idPedido <= 0) return;

            var sonda = IxriZo.Pedidos.PedidosService.SondearEsquema();
            // When the delivery schema probe fails, the user is told the order was saved but stays
            // unassigned, and no dialog opens.
            if (!sonda.Disponible)
            {
                XtraMessageBox.Show(
                    $"Pedido {folio} guardado.\n\n" +
                    $"{Helpers.SondaEsquema.Texto(sonda, "Esta base todavía no tiene el módulo de reparto (falta aplicar migraciones).")} " +
                    "No se pudo asignar repartidor: el pedido queda pendiente.",
                    "Pedido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                using var frm = new IxriZo.Pedidos.FrmAsignarRepartidor(folio, idCliente);
                // Cancelling the dialog leaves the order pending and shows the pending notice.
                if (frm.ShowDialog(this) != DialogResult.OK)
                {
                    AvisarPedidoPendiente(folio);
                    return;
                }

                // Delivery contact and address are written whether or not a delivery person was
                // chosen.
                IxriZo.Pedidos.PedidosService.ActualizarEntrega(
                    idPedido, frm.Contacto, frm.Telefono, frm.Direccion, frm.Referencia, frm.FechaPrometida);

                // Assignment happens only with a positive delivery-person id. The current user's
                // id is passed and may be null.
                if (frm.IdRepartidor > 0)
                {
                    IxriZo.Pedidos.PedidosService.Asignar(idPedido, frm.IdRepartidor,
                        Program.UsuarioActual?.IdUsuario);
                }

                // Charging now takes priority: the assignment and pending messages below are
                // skipped.
                if (frm.CobrarAhora)
                {
                    CobrarPedidoAhora(idPedido, folio);
                    return;
                }

                if (frm.IdRepartidor <= 0)
                    AvisarPedidoPendiente(folio);
                else
                    XtraMessageBox.Show(
                        $"Pedido {folio} guardado y asignado.\n\nEl repartidor lo cobra al entregar.",
                        "Pedido", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure here happens after the commit, so the message stresses that the
                // order exists and points the user to the delivery orders screen.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.PedirRepartidorTrasGuardar", ex);
                XtraMessageBox.Show(
                    $"El pedido {folio} SÍ quedó guardado, pero no se pudo asignar el repartidor:\n\n{ex.Message}\n\n" +
                    "Asígnelo desde Ventas → Pedidos a domicilio.",
                    "Pedido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Cobra el pedido recién guardado abriendo la pantalla de ventas con el pedido cargado.
        /// Requiere caja abierta.
        /// </summary>
        private void CobrarPedidoAhora(int idPedido, string folio)
        {
            // With no open till, the order is not charged. The warning tells the user where to
            // charge it later.
            if (!Cajas.CajaService.RequiereCajaAbierta(this))
            {
                XtraMessageBox.Show(
                    $"El pedido {folio} quedó guardado, pero no hay caja abierta para cobrarlo.\n\n" +
                    $"Ábrala y cóbrelo desde Ventas → Pedidos a domicilio.",
                    "Pedido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The sales form opens modally with the order already loaded, and is disposed when
                // it closes.
                using var frmVentas = new VentasFrm();
                frmVentas.CargarPedidoParaCobro(idPedido);
                frmVentas.ShowDialog(this);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.CobrarPedidoAhora", ex);
                XtraMessageBox.Show(
                    $"El pedido {folio} SÍ quedó guardado, pero no se pudo abrir el cobro:\n\n{ex.Message}\n\n" +
                    $"Cóbrelo desde Ventas → Pedidos a domicilio.",
                    "Pedido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void AvisarPedidoPendiente(string folio)
        {
            XtraMessageBox.Show(
                $"Pedido {folio} guardado, PENDIENTE de asignar repartidor.\n\n" +
                $"Se asigna desde Ventas → Pedidos a domicilio.",
                "Pedido", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Guarda el descuento general en el ENCABEZADO del pedido, pendiente y otorgado,
        /// cada uno solo si su columna existe. Un fallo se registra sin abortar el guardado.
        /// </summary>
        private static void GuardarDescuentoGeneralEnPedido(
            Microsoft.Data.SqlClient.SqlTransaction trx, int idPedido,
            decimal pctPendiente, decimal pctOtorgado)
        {
            // The two updates run in separate try blocks, so a failure of the first doesn't skip
            // the second. COL_LENGTH makes each UPDATE a no-op when its column is missing.
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    @"IF COL_LENGTH('dbo.Pedidos','DescuentoGeneralPct') IS NOT NULL
                        UPDATE dbo.Pedidos SET DescuentoGeneralPct = @Pct WHERE IdPedido = @Id",
                    trx.Connection, trx);
                // GuardarPedido passes 0 as the pending percentage and the captured general
                // discount as the granted one.
                cmd.Parameters.AddWithValue("@Pct", pctPendiente);
                cmd.Parameters.AddWithValue("@Id", idPedido);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }

            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    @"IF COL_LENGTH('dbo.Pedidos','DescuentoGeneralPctOtorgado') IS NOT NULL
                        UPDATE dbo.Pedidos SET DescuentoGeneralPctOtorgado = @Pct WHERE IdPedido = @Id",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@Pct", pctOtorgado);
                cmd.Parameters.AddWithValue("@Id", idPedido);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
        }

        /// <summary>
        /// Inserts the order header using only the columns the table really has, and returns the
        /// new IdPedido from SCOPE_IDENTITY.
        /// </summary>
        private int InsertarPedidoDirecto(SqlTransaction trx, string folio, decimal subtotal, decimal descuento, decimal iva, decimal total)
        {
            // ColumnasDeTabla returns an empty set on error. Folio and Total then come back null,
            // and the clear exception below is thrown instead of a database error.
            var columnas = ColumnasDePedidos(trx);
            string colFolio = BuscarColumnaExacta(columnas, "Folio");
            string colFecha = BuscarColumnaExacta(columnas, "Fecha");
            string colHora = BuscarColumnaExacta(columnas, "Hora");
            // Candidates are tried in order, so a table with both IdTienda and TiendaId uses
            // IdTienda.
            string colIdTienda = BuscarColumnaExacta(columnas, "IdTienda", "id_tienda", "TiendaId");
            string colIdCliente = BuscarColumnaExacta(columnas, "IdCliente", "id_cliente", "ClienteId");
            string colIdUsuario = BuscarColumnaExacta(columnas, "IdUsuario", "id_usuario", "UsuarioId");
            string colSubtotal = BuscarColumnaExacta(columnas, "Subtotal");
            string colDescuento = BuscarColumnaExacta(columnas, "Descuento");
            string colIVA = BuscarColumnaExacta(columnas, "IVA", "Impuesto");
            string colTotal = BuscarColumnaExacta(columnas, "Total");
            string colVendedor = BuscarColumnaExacta(columnas, "IdVendedor", "id_vendedor", "VendedorId");
            string colCaja = BuscarColumnaExacta(columnas, "IdCaja");
            string colEstatus = BuscarColumnaExacta(columnas, "IdEstatusPedido");

            // Sin folio ni total no hay pedido válido: mejor un mensaje claro que un
            // INSERT abortado con una excepción de columna inválida.
            if (colFolio == null || colTotal == null)
                throw new InvalidOperationException(
                    "La tabla dbo.Pedidos de esta base no tiene las columnas mínimas (Folio y Total). " +
                    "Corra Administración → Verificar y reparar tablas.");

            var campos = new List<string>();
            var parametros = new List<string>();
            using var cmd = new SqlCommand(string.Empty, trx.Connection, trx);

            // Helper local: agrega la columna + parámetro solo si la tabla real la tiene.
            void Add(string colReal, string param, object val)
            {
                // A missing column adds neither a column name nor a parameter, which keeps the two
                // lists the same length. A null value is sent as DBNull.
                if (colReal == null) return;
                campos.Add($"[{colReal}]");
                parametros.Add(param);
                cmd.Parameters.AddWithValue(param, val ?? DBNull.Value);
            }

            var ahora = Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx);

            Add(colFolio, "@Folio", folio);
            // When a Hora column exists, Fecha gets only the date part and Hora the time.
            // Otherwise Fecha gets the full server timestamp. Example: at 14:30 server time with
            // both columns, Fecha is that day at midnight and Hora is 14:30.
            Add(colFecha, "@Fecha", colHora == null ? ahora : ahora.Date);
            Add(colHora, "@Hora", ahora.TimeOfDay);
            Add(colIdTienda, "@IdTienda", Program.IdTienda);
            Add(colIdCliente, "@IdCliente", ClienteDelDocumento());
            Add(colIdUsuario, "@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 1);
            Add(colSubtotal, "@Subtotal", subtotal);
            Add(colDescuento, "@Descuento", descuento);
            Add(colIVA, "@IVA", iva);
            Add(colTotal, "@Total", total);
            if (colVendedor != null)
            {
                // El pedido también se firma con el vendedor capturado.
                int idVendPedido = ObtenerIdVendedorSeleccionado();
                // A seller id of zero or less becomes null, which Add stores as DBNull.
                Add(colVendedor, "@IdVendedor", idVendPedido > 0 ? (object)idVendPedido : null);
            }
            Add(colCaja, "@IdCaja", Program.IdCaja);
            // Every new order is created with status id 1.
            Add(colEstatus, "@IdEstatus", 1);

            // Columnas NOT NULL que la instalación necesite y este producto no conozca.
            CompletarObligatoriasNoConocidas(trx, "Pedidos", cmd, campos, parametros);

            // Built after CompletarObligatoriasNoConocidas, so the filler columns it added are
            // part of the INSERT. SCOPE_IDENTITY in the same batch returns the identity created by
            // this INSERT.
            cmd.CommandText =
                $"INSERT INTO dbo.Pedidos ({string.Join(", ", campos)}) VALUES ({string.Join(", ", parametros)}); " +
                "SELECT CAST(SCOPE_IDENTITY() AS INT);";

            // When no identity value is produced, the scalar is DBNull and Convert.ToInt32 throws.
            // GuardarPedido's catch then rolls back and shows the error.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Rellena con un valor neutro de su tipo las columnas NOT NULL, sin valor por defecto,
        /// que el producto no conoce, para que el INSERT no falle por ellas.
        ///
        /// Va DESPUÉS de las columnas esperadas y no cambia las que ya se agregaron.
        /// </summary>
        private static void CompletarObligatoriasNoConocidas(SqlTransaction trx, string tabla,
            Microsoft.Data.SqlClient.SqlCommand cmd, List<string> nombres, List<string> params_)
        {
            try
            {
                // The names in the list are bracketed, such as "[Folio]", so the brackets are
                // trimmed before the case-insensitive comparison with sys.columns.
                var yaAgregadas = new HashSet<string>(
                    nombres.Select(n => n.Trim('[', ']')), StringComparer.OrdinalIgnoreCase);

                var obligatorias = new List<(string Nombre, string Tipo)>();
                // Selects the columns the INSERT must supply itself: not nullable, not identity,
                // not computed, no default constraint, and not timestamp.
                using (var q = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT c.name, t.name AS tipo
  FROM sys.columns c
  JOIN sys.types   t ON t.user_type_id = c.user_type_id
 WHERE c.object_id = OBJECT_ID(@tb, 'U')
   AND c.is_nullable = 0
   AND c.is_identity = 0
   AND c.is_computed = 0
   AND c.default_object_id = 0
   AND t.name <> 'timestamp'", trx.Connection, trx))
                {
                    q.Parameters.AddWithValue("@tb", "dbo." + tabla);
                    using var dr = q.ExecuteReader();
                    while (dr.Read())
                    {
                        string nombre = dr.GetString(0);
                        // Columns the caller already added are skipped, so their values are never
                        // replaced.
                        if (!yaAgregadas.Contains(nombre))
                            obligatorias.Add((nombre, dr.GetString(1).ToLowerInvariant()));
                    }
                }

                // Fecha/hora del servidor, NO la de esta PC.
                var ahora = Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx);

                foreach (var (nombre, tipo) in obligatorias)
                {
                    object valor;
                    // Each SQL type maps to a neutral value. Example: an int column gets 0, a bit
                    // gets false, and a varchar falls to the default of an empty string.
                    switch (tipo)
                    {
                        case "date": case "datetime": case "datetime2": case "smalldatetime":
                            valor = ahora; break;
                        case "datetimeoffset":
                            valor = new DateTimeOffset(ahora); break;
                        case "time":
                            valor = ahora.TimeOfDay; break;
                        case "bit":
                            valor = false; break;
                        case "smallint": case "int": case "bigint": case "tinyint":
                            valor = 0; break;
                        case "decimal": case "numeric": case "money": case "smallmoney":
                            valor = 0m; break;
                        case "real": case "float":
                            valor = 0.0; break;
                        case "uniqueidentifier":
                            valor = Guid.NewGuid(); break;
                        default:
                            valor = string.Empty; break;   // texto y similares
                    }

                    // The parameter name is the column name prefixed with @auto_, so it can't
                    // clash with the caller's fixed parameter names.
                    string param = "@auto_" + nombre;
                    nombres.Add($"[{nombre}]");
                    params_.Add(param);
                    cmd.Parameters.AddWithValue(param, valor);

                    IxriZo.Helpers.AppLogger.Debug(
                        $"[FrmDocumentoVentaBase] dbo.{tabla}.{nombre} es NOT NULL y el producto no la conoce; " +
                        $"se guarda con el neutro de tipo {tipo}.");
                }
            }
            catch (Exception ex)
            {
                // Mejor esfuerzo: si no se puede consultar, el INSERT sigue como estaba y el
                // error (si lo hay) tendrá el mensaje original, que es más informativo que este.
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }
        }

        private static HashSet<string> ColumnasDePedidos(SqlTransaction trx)
            => ColumnasDeTabla(trx, "Pedidos");

        /// <summary>
        /// Unlike ObtenerColumnasTabla, errors are swallowed here and an empty set is returned.
        /// Callers must treat an empty set as "no optional columns".
        /// </summary>
        private static HashSet<string> ColumnasDeTabla(SqlTransaction trx, string tabla)
        {
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var cmd = new SqlCommand(
                    @"SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) columnas.Add(dr.GetString(0));
            }
            catch (Exception ex)
            {
                // Mejor esfuerzo: sin la lista, las columnas opcionales se omiten del INSERT
                // y el error de fondo se registra en vez de tragarse en silencio.
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }
            // A table with no rows in sys.columns, or a failed lookup, returns an empty set, not
            // null.
            return columnas;
        }

        // Se coteja por nombre EXACTO (sin distinguir mayúsculas), en el orden de los candidatos.
        private static string BuscarColumnaExacta(HashSet<string> columnas, params string[] candidatos)
            => candidatos.Select(c => columnas.FirstOrDefault(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase)))
                         .FirstOrDefault(x => x != null);

    }
}
