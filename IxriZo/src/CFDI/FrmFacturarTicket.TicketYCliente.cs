using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Cobranza;

namespace IxriZo.CFDI
{
    public partial class FrmFacturarTicket : XtraForm
    {
        private void SeleccionarTicket()
        {
            if (gridViewTickets.FocusedRowHandle < 0)
            {
                _ventaIdSeleccionada = null;
                gridControlDetalle.DataSource = null;
                LimpiarDatosCliente();
                LimpiarDatosTicket();
                return;
            }

            object ventaId = gridViewTickets.GetFocusedRowCellValue("IdVenta");
            // A row with no IdVenta returns early and leaves the previous ticket's state and
            // fields on screen.
            if (ventaId == null || ventaId == DBNull.Value)
                return;

            _ventaIdSeleccionada = Convert.ToInt32(ventaId);
            // Cleared on every selection so a global-invoice reading from an earlier ticket never
            // leaks into this one. It is only filled again for a "Facturado" ticket.
            _ticketEnGlobal = null;

            object clienteId = gridViewTickets.GetFocusedRowCellValue("IdCliente");
            _clienteIdSeleccionado = clienteId != null && clienteId != DBNull.Value ? Convert.ToInt32(clienteId) : null;
            // Keeps the sale's own client even if the selected client is later replaced by the
            // invoice's receiver.
            _clienteIdVenta = _clienteIdSeleccionado;
            // Also cleared per ticket, so nothing chosen for the previous ticket stays selected.
            _deudorElegido = null;

            _subtotal = Convert.ToDecimal(gridViewTickets.GetFocusedRowCellValue("Subtotal") ?? 0m);
            _iva = Convert.ToDecimal(gridViewTickets.GetFocusedRowCellValue("IVA") ?? 0m);
            _total = Convert.ToDecimal(gridViewTickets.GetFocusedRowCellValue("Total") ?? 0m);
            // This balance drives payment method and form, and blocks invoicing. Null means it
            // could not be read, which is not the same as zero.
            _saldoPendienteVentaSeleccionada = _ventaIdSeleccionada.HasValue
                ? ObtenerSaldoPendienteVenta(_ventaIdSeleccionada.Value)
                : 0m;

            // La recarga va aparte: su importe al proveedor no se factura.
            var recarga = FacturaRecargaService.LeerUno(_ventaIdSeleccionada.Value);
            var decisionR = FacturaRecargaService.Decidir(
                _ventaIdSeleccionada.Value, recarga, _saldoPendienteVentaSeleccionada);
            _avisoRecarga = decisionR.Aviso;

            if (recarga.HasValue)
            {
                var r = recarga.Value;
                // Shown totals leave out the top-up. A ticket total of 500.00 with a provider
                // amount of 100.00 shows 400.00. Subtotal and IVA drop by the top-up's own
                // subtotal and IVA.
                _subtotal -= r.Subtotal;
                _iva -= r.Iva;
                _total -= r.MontoProveedor;
            }

            // El cobro lo manda el debe del ticket; no el renglón.
            AplicarReglasMetodoFormaSegunTicket();

            string estatus = gridViewTickets.GetFocusedRowCellValue("EstatusFactura")?.ToString() ?? string.Empty;
            _motivoSinFacturar = null;

            // «Parcial»: el ticket se factura en partidas y esta pantalla tiene que decirlo,
            // no quedarse en blanco.
            if (string.Equals(estatus, "Parcial", StringComparison.OrdinalIgnoreCase))
            {
                _motivoSinFacturar =
                    "Este ticket ya tiene renglones facturados en partidas: el resto se factura con «Facturar en partidas».";
            }

            string aviso = null;

            // "Facturado" no siempre es una factura viva, por eso se revisa la factura del ticket.
            if (string.Equals(estatus, "Facturado", StringComparison.OrdinalIgnoreCase))
            {
                try { _ticketEnGlobal = TicketEnGlobalService.Leer(_ventaIdSeleccionada.Value); }
                catch (Exception ex)
                {
                    AppLogger.Debug("[FacturarTicket.TicketEnGlobal] " + ex.Message);
                    _ticketEnGlobal = null;
                }

                var viva = ObtenerFacturaDelTicket(_ventaIdSeleccionada.Value);

                // A ticket inside a global invoice takes precedence over its own invoice. Only
                // Esperar and Incluido keep the button enabled, with a notice; any other action
                // blocks with the plan's message.
                if (_ticketEnGlobal is { } g)
                {
                    var plan = TicketEnGlobalUi.Plan(g);
                    switch (plan.Accion)
                    {
                        case TicketEnGlobal.Accion.Esperar:
                        case TicketEnGlobal.Accion.NoSePuede:
                            // El estado y el aviso se dicen en pantalla.
                            aviso = TicketEnGlobalUi.Aviso(g);
                            break;
                        default:
                            _motivoSinFacturar = plan.Mensaje;
                            break;
                    }
                }
                else if (viva != null && !viva.Timbrada && !viva.CancelacionEnProceso)
                {
                    var idClienteFactura = ClienteDeLaFactura(viva.IdFactura);

                    // Se precarga el receptor de la factura para que el reintento lo use.
                    if (idClienteFactura.HasValue && idClienteFactura.Value > 0)
                        _clienteIdSeleccionado = idClienteFactura;

                    aviso = "La factura " + viva.Documento + " de este ticket no se timbró. "
                          + "Revise los datos y presione «Facturar» para reintentar con el mismo folio.";
                }
                else
                {
                    _motivoSinFacturar = MotivoTicketFacturado(_ventaIdSeleccionada.Value, viva);
                }
            }

            // Sin ese dato no se sabe si va PUE o PPD: se bloquea y se explica, no se asume cero.
            if (_motivoSinFacturar == null && !_saldoPendienteVentaSeleccionada.HasValue)
                _motivoSinFacturar =
                    "No se pudo leer cuánto debe el ticket, y sin ese dato no se sabe si la factura "
                    + "va como pagada (PUE) o a crédito (PPD). Revise la conexión y vuelva a elegir el ticket.";

            if (_motivoSinFacturar == null)
                _motivoSinFacturar = TicketSinImpuestosService.MotivoSiNoSeFactura(_ventaIdSeleccionada.Value);

            if (_motivoSinFacturar == null && !decisionR.SeFactura)
                _motivoSinFacturar = decisionR.Motivo;

            // The top-up notice is appended to any other notice. Two notices are shown as one
            // sentence, separated by a space.
            if (aviso == null && _avisoRecarga.Length > 0)
                aviso = _avisoRecarga;
            else if (aviso != null && _avisoRecarga.Length > 0)
                aviso = aviso + " " + _avisoRecarga;

            txtFolio.Text = gridViewTickets.GetFocusedRowCellValue("Folio")?.ToString() ?? "";
            txtSubtotal.Text = _subtotal.ToString("N2");
            txtIVA.Text = _iva.ToString("N2");
            txtTotal.Text = _total.ToString("N2");

            // Client data loads after the invoice receiver may have replaced the client id, so the
            // prefilled data is the receiver's.
            CargarDatosCliente();
            CargarDetalle();
            ActualizarBotonFacturar();

            // Runs after the button update, which may already have written the blocking reason. A
            // notice never covers a reason.
            if (aviso != null && _motivoSinFacturar == null)
                lblMensaje.Text = aviso;
        }

        /// <summary>
        /// Por qué un ticket ya facturado no se vuelve a facturar: primero el motivo de su factura,
        /// luego el de la evaluación de la venta y, si no hay ninguno, el mensaje general.
        /// </summary>
        private static string MotivoTicketFacturado(int idVenta, FacturaTicketInfo viva)
        {
            // The invoice's own reason comes first. A failed evaluation only logs and falls
            // through to the general message.
            if (viva != null && viva.Motivo.Length > 0)
                return viva.Motivo;

            try
            {
                var estado = VentaFacturadaService.Evaluar(idVenta);
                if (!string.IsNullOrWhiteSpace(estado.Motivo))
                    return estado.Motivo;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FacturarTicket.MotivoTicketFacturado] " + ex.Message);
            }

            return "Este ticket ya está facturado. Para volver a facturarlo hay que cancelar su "
                 + "factura en «Buscar y administrar facturas».";
        }



        private void ActualizarBotonFacturar()
        {
            // No se puede facturar con una operación en curso, sin ticket, o con un motivo que
            // lo impide. El motivo se muestra en la caja de avisos.
            bool permitir = !_operacionFacturaEnCurso
                && _ventaIdSeleccionada.HasValue
                && _motivoSinFacturar == null;

            btnFacturar.Enabled = permitir;
            // Invoicing in parts stays available even when a reason blocks the whole ticket. Only
            // an operation in progress or no ticket disables it.
            btnFacturarPartidas.Enabled = !_operacionFacturaEnCurso && _ventaIdSeleccionada.HasValue;

            // An empty reason still blocks the main button, because it is not null, but writes
            // nothing to the label.
            if (!_operacionFacturaEnCurso && !string.IsNullOrEmpty(_motivoSinFacturar))
                lblMensaje.Text = _motivoSinFacturar;
        }

        private void cmbMetodoPago_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Con saldo pendiente y PPD la forma de pago es 99 (Por definir).
            string seleccion = cmbMetodoPago.Text ?? string.Empty;

            // An unread balance counts as zero here, so PPD alone does not force form 99.
            if ((_saldoPendienteVentaSeleccionada ?? 0m) > 0m
                && seleccion.StartsWith("PPD", System.StringComparison.OrdinalIgnoreCase))
            {
                SeleccionarFormaPago("99");
            }
        }

        private void AplicarReglasMetodoFormaSegunTicket()
        {
            // Without a trusted balance both combos are left with no selection, so nothing is
            // preselected by default.
            if (!_saldoPendienteVentaSeleccionada.HasValue)
            {
                // Sin saldo confiable no se preselecciona nada.
                cmbMetodoPago.SelectedIndex = -1;
                cmbFormaPago.SelectedIndex = -1;
                return;
            }

            var decision = IxriZo.Core.Fiscal.MetodoPagoTicket.Decidir(
                _saldoPendienteVentaSeleccionada.Value,
                _ventaIdSeleccionada.HasValue
                    ? CobrosVentaSql.Obtener(_ventaIdSeleccionada.Value)
                    : null,
                "");

            SeleccionarMetodoPago(decision.Metodo);
            if (!string.IsNullOrWhiteSpace(decision.FormaSat))
                SeleccionarFormaPago(decision.FormaSat);
        }

        private void SeleccionarMetodoPago(string metodo)
        {
            if (string.IsNullOrWhiteSpace(metodo)) return;

            foreach (object item in cmbMetodoPago.Properties.Items)
            {
                string texto = item?.ToString() ?? string.Empty;
                // Matches by prefix and the first matching item wins, so item order decides ties.
                if (texto.StartsWith(metodo, StringComparison.OrdinalIgnoreCase))
                {
                    cmbMetodoPago.SelectedItem = item;
                    break;
                }
            }
        }

        private void SeleccionarFormaPago(string forma)
        {
            if (string.IsNullOrWhiteSpace(forma)) return;

            foreach (object item in cmbFormaPago.Properties.Items)
            {
                string texto = item?.ToString() ?? string.Empty;
                if (texto.StartsWith(forma, StringComparison.OrdinalIgnoreCase))
                {
                    cmbFormaPago.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Saldo real que el cliente debe del ticket. Es el dato base de las decisiones
        /// fiscales de la pantalla. Si no se puede leer se regresa null y se bloquea.
        /// </summary>
        private static decimal? ObtenerSaldoPendienteVenta(int idVenta)
        {
            // Un ticket sin id válido no tiene saldo.
            if (idVenta <= 0) return 0m;

            // An id of zero or less returns 0 without touching the database. Any read failure,
            // including a missing ticket, returns null so the caller blocks.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerSaldoPendienteVenta");
                return LeerSaldoPendiente(cnn, null, idVenta, false);
            }
            catch (Exception ex)
            {
                // El llamador decide: null bloquea con aviso.
                AppLogger.Warn($"[FacturarTicket] No se pudo leer el saldo del ticket {idVenta}: {ex.Message}");
                return null;
            }
        }

        private static decimal LeerSaldoPendiente(SqlConnection cnn, SqlTransaction trx, int idVenta, bool conCandado)
        {
            // The locked variant keeps an update lock on the row until the transaction ends. The
            // balance checked cannot change before the invoice is written in that same
            // transaction.
            string sql = conCandado
                ? "SELECT ISNULL(SaldoPendiente, 0) FROM dbo.Ventas WITH (UPDLOCK, ROWLOCK) WHERE IdVenta = @IdVenta"
                : "SELECT ISNULL(SaldoPendiente, 0) FROM dbo.Ventas WHERE IdVenta = @IdVenta";

            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);

            object valor = cmd.ExecuteScalar();
            // A missing row throws instead of returning zero, so a deleted ticket is never treated
            // as fully paid.
            if (valor == null || valor == DBNull.Value)
                throw new InvalidOperationException($"No se encontró el ticket {idVenta}.");

            decimal saldo = Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture);
            // A negative balance is clamped: -5.00 reads as 0.00, i.e. paid.
            return saldo < 0m ? 0m : saldo;
        }

        /// <summary>
        /// Rechazo final contra el saldo vigente, leído con candado dentro de la transacción
        /// recibida: si el método de pago no corresponde al saldo, se aborta.
        /// </summary>
        private static void RevisarMetodoContraSaldoEnTx(
            SqlConnection cnn, SqlTransaction trx, int idVenta, string metodoPago)
        {
            // The method is checked against the locked balance. Any non-empty reason throws and
            // aborts the caller's transaction.
            decimal saldo = LeerSaldoPendiente(cnn, trx, idVenta, true);
            string motivo = IxriZo.Core.Fiscal.MetodoPagoTicket.MotivoContraSaldo(metodoPago, saldo);

            if (motivo.Length > 0)
                throw new InvalidOperationException(motivo);
        }

        private void CargarDatosCliente()
        {
            if (!_clienteIdSeleccionado.HasValue || _clienteIdSeleccionado <= 0)
            {
                LimpiarDatosCliente();
                return;
            }

            try
            {
                bool usaCamposFiscales = ColumnaExiste("Clientes", "RazonSocial");
                // The ?? caches the column check in the nullable field, so it is queried only on
                // the first load. RazonSocial and the CP and use expressions are looked up on
                // every call.
                bool usaRegimen = _usaRegimenFiscalReceptorClientes
                    ?? (_usaRegimenFiscalReceptorClientes = ColumnaExiste("Clientes", "RegimenFiscalReceptor")).Value;
                bool usaUso = _usaUsoCfdiClientes
                    ?? (_usaUsoCfdiClientes = ColumnaExiste("Clientes", "UsoCFDI") || ColumnaExiste("Clientes", "UsoCfdi") || ColumnaExiste("Clientes", "uso_cfdi")).Value;
                string expCp = CfdiSchemaResolver.ObtenerExpresionCodigoPostalCliente();
                // Column spellings are tried in order UsoCFDI, UsoCfdi, uso_cfdi. The first one
                // found is read, and an empty text is returned when none exists.
                string expUso = !usaUso
                    ? "CAST('' AS varchar(10))"
                    : (ColumnaExiste("Clientes", "UsoCFDI") ? "ISNULL(UsoCFDI, '')" : ColumnaExiste("Clientes", "UsoCfdi") ? "ISNULL(UsoCfdi, '')" : "ISNULL(uso_cfdi, '')");

                string sql = $@"
                    SELECT {(usaCamposFiscales ? "ISNULL(NULLIF(RazonSocial, ''), Nombre)" : "Nombre")} AS NombreFacturacion, rfc, email,{expCp} AS CodigoPostalCliente,{(usaRegimen ? " RegimenFiscalReceptor," : " CAST('' AS varchar(10)) AS RegimenFiscalReceptor,")}
                           {expUso} AS UsoCfdiCliente,
                           Direccion
                    FROM Clientes
                    WHERE IdCliente = @Id";

                using var cnn = SqlConnectionFactory.OpenNew("CargarDatosCliente");
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Id", _clienteIdSeleccionado.Value);

                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    txtClienteNombre.Text = r["NombreFacturacion"]?.ToString() ?? "";
                    txtRFC.Text = r["rfc"]?.ToString() ?? "";
                    txtEmail.Text = r["email"]?.ToString() ?? "";
                    txtCP.Text = r["CodigoPostalCliente"]?.ToString() ?? "";

                    string regimenCliente = r["RegimenFiscalReceptor"]?.ToString() ?? "";
                    SeleccionarRegimen(regimenCliente);

                    string usoCliente = r["UsoCfdiCliente"]?.ToString() ?? "";
                    SeleccionarUsoCfdi(usoCliente);

                    // Keeps the data as loaded so the client's own postal code can be restored
                    // when a generic RFC is replaced.
                    _clienteCargado = new ReceptorFactura.Datos(
                        txtClienteNombre.Text, txtRFC.Text, txtCP.Text,
                        regimenCliente, usoCliente, txtEmail.Text, null);
                    // The flag is reset before applying, so a freshly loaded client never goes
                    // through the restore branch with a stale code.
                    // The box is made editable again here, since the restore branch is skipped.
                    _cpPuestoPorGenerico = false;
                    txtCP.Properties.ReadOnly = false;
                    txtCP.ToolTip = string.Empty;
                    AplicarCodigoPostalDelGenerico();
                }
                else
                {
                    // An id with no matching row clears the fields as if no client were selected.
                    LimpiarDatosCliente();
                }
            }
            catch (Exception ex)
            {
                // Sin los datos de la ficha el operador los captura a mano.
                LimpiarDatosCliente();

                var referencia = ErroresUi.Registrar(
                    "FrmFacturarTicket.CargarDatosCliente", ex, $"IdCliente={_clienteIdSeleccionado}");
                lblMensaje.Text = "No se pudieron leer los datos fiscales del cliente (" + referencia
                    + "). Captúrelos o use «Buscar cliente».";
            }
        }

        /// <summary>Snapshot de la captura actual, para los validadores puros.</summary>
        private ReceptorFactura.Datos DatosCapturados()
        {
            return new ReceptorFactura.Datos(
                txtClienteNombre.Text,
                txtRFC.Text,
                txtCP.Text,
                cmbRegimenReceptor.Text,
                cmbUsoCFDI.Text,
                txtEmail.Text,
                ObtenerLugarExpedicionPredeterminado());
        }

        /// <summary>Todos los editores de la sección Receptor, para limpiar y pintar.</summary>
        private IEnumerable<BaseEdit> EditoresDelReceptor()
        {
            yield return txtClienteNombre;
            yield return txtRFC;
            yield return txtCP;
            yield return txtEmail;
            yield return cmbRegimenReceptor;
            yield return cmbUsoCFDI;
            yield return cmbFormaPago;
            yield return cmbMetodoPago;
        }

        /// <summary>El editor que corresponde a cada campo; null si no hay.</summary>
        private BaseEdit EditorDe(ReceptorFactura.Campo campo)
        {
            switch (campo)
            {
                case ReceptorFactura.Campo.Nombre: return txtClienteNombre;
                case ReceptorFactura.Campo.Rfc: return txtRFC;
                case ReceptorFactura.Campo.CodigoPostal: return txtCP;
                case ReceptorFactura.Campo.Correo: return txtEmail;
                case ReceptorFactura.Campo.Regimen: return cmbRegimenReceptor;
                case ReceptorFactura.Campo.UsoCfdi: return cmbUsoCFDI;
                case ReceptorFactura.Campo.FormaPago: return cmbFormaPago;
                case ReceptorFactura.Campo.MetodoPago: return cmbMetodoPago;
                default: return null;
            }
        }

        private void LimpiarMarcasDeError()
        {
            foreach (var editor in EditoresDelReceptor())
                editor.ErrorText = string.Empty;

            _errores.Clear();
            PintarErrores();
        }

        /// <summary>
        /// Marca el campo con su error y, si se pide, le da el foco y selecciona su texto.
        /// </summary>
        private void MarcarCampo(ReceptorFactura.Campo campo, string mensaje, bool enfocar)
        {
            var editor = EditorDe(campo);
            if (editor == null) return;

            editor.ErrorText = mensaje;

            if (!enfocar) return;

            editor.Focus();
            // Combos get focus only, while text editors also get their text selected for retyping.
            if (editor is TextEdit texto && !(editor is ComboBoxEdit))
                texto.SelectAll();
        }

        private void LimpiarDatosCliente()
        {
            txtClienteNombre.Text = "";
            txtRFC.Text = "";
            txtEmail.Text = "";
            txtCP.Text = "";

            // Sin cliente el uso vuelve al primero de la lista.
            if (cmbUsoCFDI.Properties.Items.Count > 0)
                cmbUsoCFDI.SelectedIndex = 0;

            _clienteCargado = null;
            LimpiarMarcasDeError();
        }

        private void LimpiarDatosTicket()
        {
            txtFolio.Text = "";
            txtSubtotal.Text = "0.00";
            txtIVA.Text = "0.00";
            txtTotal.Text = "0.00";
            // An empty reason keeps the main button disabled without writing a message, because
            // the ticket is gone.
            _motivoSinFacturar = string.Empty;

            ActualizarBotonFacturar();
        }

        // Sustituye (o restaura) el CP fiscal con el RFC genérico, y solo con él.
        // Si el cliente cambia de RFC el CP vuelve a ser el suyo y nunca se mezclan.
        private void AplicarCodigoPostalDelGenerico()
        {
            if (ReceptorFactura.EsRfcGenerico(txtRFC.Text))
            {
                // La caja es la del que expide, no la del cliente: queda de solo lectura.
                txtCP.Text = ObtenerLugarExpedicionPredeterminado();
                // Read-only stops the operator from replacing the issuer's code while the generic
                // RFC is in place.
                txtCP.Properties.ReadOnly = true;
                txtCP.ToolTip = "Con el RFC genérico el SAT pide el código postal del lugar "
                              + "de expedición de esta caja: se pone solo y no se guarda en la ficha del cliente.";
                _cpPuestoPorGenerico = true;
                return;
            }

            // A code typed by the user is left alone. Only a code this method put in is undone.
            if (!_cpPuestoPorGenerico) return;   // no tocamos lo que el usuario capturó

            _cpPuestoPorGenerico = false;
            txtCP.Properties.ReadOnly = false;
            txtCP.ToolTip = string.Empty;

            // Se restaura el CP que traía la ficha (vacío si no hay ficha o su RFC es el genérico).
            txtCP.Text = _clienteCargado != null && !ReceptorFactura.EsRfcGenerico(_clienteCargado.Rfc)
                ? _clienteCargado.CodigoPostal ?? string.Empty
                : string.Empty;
        }

        /// <summary>Pinta TODOS los hallazgos: el panel trae la lista completa, no el primero.</summary>
        private void MostrarErrores(IEnumerable<ReceptorFactura.Hallazgo> hallazgos)
        {
            _errores.Clear();

            foreach (var h in hallazgos)
            {
                // Dos vicios del mismo campo se leen en un solo aviso.
                if (_errores.TryGetValue(h.Campo, out var previo))
                    _errores[h.Campo] = previo + " " + h.Mensaje;
                else
                    _errores[h.Campo] = h.Mensaje;
            }

            PintarErrores();
        }

        /// <summary>Añade o actualiza UN error sin tirar los demás del panel.</summary>
        private void AgregarError(ReceptorFactura.Campo campo, string mensaje)
        {
            // Replaces any earlier message for that field instead of appending to it.
            _errores[campo] = mensaje;
            PintarErrores();
        }

        /// <summary>Quita un error YA RESUELTO y repinta el panel.</summary>
        private void QuitarError(ReceptorFactura.Campo campo)
        {
            // Repaints only when something was actually removed.
            if (_errores.Remove(campo))
                PintarErrores();
        }

        /// <summary>
        /// Repinta el panel de errores completo. No quita ninguno: quien sabe que ya está
        /// resuelto llama a <see cref="QuitarError"/>.
        /// </summary>
        private void PintarErrores()
        {
            if (_errores.Count == 0)
            {
                txtErrores.Text = string.Empty;
                txtErrores.Visible = false;
                return;
            }

            // Colors are set for both normal and read-only appearance, so the panel looks the same
            // in either state.
            var (fondo, tinta) = ColorSemantico.Suave(ColorSemantico.Malo);
            txtErrores.Properties.Appearance.BackColor = fondo;
            txtErrores.Properties.Appearance.ForeColor = tinta;
            txtErrores.Properties.AppearanceReadOnly.BackColor = fondo;
            txtErrores.Properties.AppearanceReadOnly.ForeColor = tinta;

            // Una lista con viñetas: el operador ve TODO lo que hay que cambiar de un golpe.
            var cabecera = _errores.Count == 1
                ? "Antes de facturar hay que corregir un dato:"
                : $"Antes de facturar hay que corregir {_errores.Count} datos:";

            txtErrores.Text = cabecera + Environment.NewLine
                + string.Join(Environment.NewLine, _errores.Values.Select(m => "• " + m));
            txtErrores.Visible = true;
        }

        /// <summary>De qué campo es un editor; el valor por omisión si el editor no se reconoce.</summary>
        private ReceptorFactura.Campo CampoDe(BaseEdit editor)
        {
            foreach (ReceptorFactura.Campo campo in Enum.GetValues(typeof(ReceptorFactura.Campo)))
                if (ReferenceEquals(EditorDe(campo), editor))
                    return campo;

            // An unknown editor maps to the enum's default value, which is also a real field when
            // the enum's first member is zero.
            return default;
        }

        private void SeleccionarRegimen(string codigo)
        {
            if (!SeleccionarPorClave(cmbRegimenReceptor, codigo))
                cmbRegimenReceptor.SelectedIndex = -1;
        }

        private void SeleccionarUsoCfdi(string codigo)
        {
            // Si el uso del cliente no está en la lista se selecciona G03.
            if (!SeleccionarPorClave(cmbUsoCFDI, codigo) && !SeleccionarPorClave(cmbUsoCFDI, "G03"))
                cmbUsoCFDI.SelectedIndex = -1;
        }

        /// <summary>
        /// Selecciona en el combo el ítem cuya clave coincide con la del código dado.
        /// Devuelve false si no encuentra ninguno.
        /// </summary>
        private static bool SeleccionarPorClave(ComboBoxEdit combo, string codigo)
        {
            string clave = ReceptorFactura.Clave(codigo);
            // An empty key never matches, so the caller's fallback applies.
            if (clave.Length == 0) return false;

            foreach (object item in combo.Properties.Items)
            {
                // Items are compared by key, case-insensitively, not by full text.
                if (string.Equals(ReceptorFactura.Clave(item?.ToString()), clave, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return true;
                }
            }

            return false;
        }

        private void ConfigurarCamposFiscalesAutomaticos()
        {
            // El régimen del receptor es visible y editable. El lugar de expedición queda
            // fuera de la pantalla y de solo lectura.
            lblRegimenReceptor.Visible = true;
            cmbRegimenReceptor.Visible = true;
            lblLugarExpedicion.Visible = false;
            txtLugarExpedicion.Visible = false;
            txtLugarExpedicion.Properties.ReadOnly = true;
        }

        private void CargarDetalle()
        {
            if (!_ventaIdSeleccionada.HasValue) return;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("CargarDetalle");
                using var cmd = new SqlCommand(@"
                    SELECT dv.Linea,
                           ISNULL(a.Clave, '') AS Clave,
                           ISNULL(a.Nombre, dv.Descripcion) AS Articulo,
                           dv.Cantidad, dv.PrecioUnitario,
                           ISNULL(dv.Descuento, 0) AS Descuento,
                           dv.Subtotal, dv.IVA, dv.Total
                    FROM DetalleVentas dv
                    LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo
                    WHERE dv.IdVenta = @IdVenta
                    ORDER BY dv.Linea", cnn);
                cmd.Parameters.AddWithValue("@IdVenta", _ventaIdSeleccionada.Value);

                var dt = new DataTable("Detalle");
                // The grid creates its columns from the table, so they exist only after the first
                // bind.
                new SqlDataAdapter(cmd).Fill(dt);

                gridControlDetalle.DataSource = dt;

                // Columns are formatted once, and only after the grid has created them.
                if (!_columnasDetalleConfiguradas && gridViewDetalle.Columns.Count > 0)
                {
                    ConfigCol(gridViewDetalle, "Linea", "#", 35, true, "");
                    ConfigCol(gridViewDetalle, "Clave", "Clave", 90, true, "");
                    ConfigCol(gridViewDetalle, "Articulo", "Artículo", 250, true, "");
                    ConfigCol(gridViewDetalle, "Cantidad", "Cant.", 70, true, "N2");
                    ConfigCol(gridViewDetalle, "PrecioUnitario", "Precio", 90, true, "N2");
                    ConfigCol(gridViewDetalle, "Descuento", "Desc.", 70, true, "N2");
                    ConfigCol(gridViewDetalle, "Subtotal", "Subtotal", 90, true, "N2");
                    ConfigCol(gridViewDetalle, "IVA", "IVA", 70, true, "N2");
                    ConfigCol(gridViewDetalle, "Total", "Total", 90, true, "N2");
                    gridViewDetalle.OptionsBehavior.Editable = false;
                    gridViewDetalle.OptionsView.ShowGroupPanel = false;
                    _columnasDetalleConfiguradas = true;
                }
            }
            catch (Exception ex)
            {
                // Sin renglones no se debe facturar: se avisa y queda la referencia.
                ErroresUi.Mostrar(this,
                    "FrmFacturarTicket.CargarDetalle",
                    "No se pudieron leer los artículos del ticket. Vuelva a seleccionarlo; "
                        + "si el problema sigue, no lo facture hasta revisar el ticket.",
                    ex, $"IdVenta={_ventaIdSeleccionada}");
            }
        }
    }
}
