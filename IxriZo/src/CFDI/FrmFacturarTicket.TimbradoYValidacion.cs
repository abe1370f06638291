using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;

namespace IxriZo.CFDI
{
    public partial class FrmFacturarTicket : XtraForm
    {
        // --- Verificación pre-vuelo -----------------------------------

        // Verifica, dentro de la misma transacción, que el ticket no tenga
        // renglones facturados en partidas y aparta la venta. Si no se puede,
        // devuelve el motivo para el usuario.
        private static bool BloquearSiTicketYaFacturado(int idVenta, SqlTransaction trx, out string motivo)
        {
            // El ticket se factura completo o en partidas, nunca en los dos
            // modos. Si ya tiene partidas, un Facturar completo duplicaría lo ya
            // facturado y sumaría el remanente otra vez.
            if (FacturaParcialService.TicketTieneParcial(idVenta, trx.Connection, trx))
            {
                // This check runs inside the caller's transaction, so the partial-lines test and
                // the reservation below see the same state.
                motivo = "Este ticket ya tiene renglones facturados en partidas. " +
                         "Use «Facturar en partidas» para facturar el remanente.";
                return false;
            }

            // El candado vive en un servicio compartido.
            VentaFacturadaService.Estado estado;
            // If Apartar refuses, the service's own reason is passed straight to the user.
            if (!VentaFacturadaService.Apartar(trx.Connection, trx, idVenta, out estado))
            {
                motivo = estado.Motivo;
                return false;
            }

            // An out parameter must be assigned on every path, so success reports an empty reason.
            motivo = string.Empty;
            return true;
        }

        // --- Timbrado --------------------------------------------------

        private async System.Threading.Tasks.Task<bool> TimbrarFacturaAsync(int idFactura)
        {
            var timbrado = new TimbradoService();

            lblMensaje.Text = "Factura generada. Timbrando...";

            // Task.Run unwraps the returned Task, so `resultado` is the stamping result itself.
            // Execution comes back on the UI thread after the await, which is why the labels and
            // dialogs below can be touched directly.
            var resultado = await System.Threading.Tasks.Task.Run(() =>
                timbrado.TimbrarFacturaAsync(idFactura));

            if (resultado.Exitoso)
            {
                lblMensaje.Text = "Factura timbrada: UUID " + resultado.UUID;

                XtraMessageBox.Show(
                    "Factura generada y timbrada correctamente.\n\nUUID: " + resultado.UUID,
                "Timbrado Exitoso",
                MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Que un fallo de la impresora no se trague en silencio.
                try
                {
                    // Printing runs only after the success dialog. Any failure is caught here, so
                    // a printer problem never turns a stamped invoice into a reported failure.
                    new IxriZo.Impresion.FacturaPrintService().ImprimirFactura(idFactura, true);
                }
                catch (Exception exImp)
                {
                    Diagnostico.ErroresUi.Registrar("FrmFacturarTicket.TimbrarFacturaAsync", exImp);
                    XtraMessageBox.Show(
                        "La factura se timbró correctamente, pero no se pudo generar la impresión:\n" + exImp.Message,
                        "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Ticket que sigue debiendo a crédito: el CFDI recién timbrado
                // queda pendiente de complemento.
                try
                {
                    // Pending payments are registered only when a real ticket id is selected. A
                    // failure is logged and shown, and the success path still reaches the
                    // e-mail offer and returns true.
                    if (_ventaIdSeleccionada.HasValue && _ventaIdSeleccionada.Value > 0)
                    {
                        // The service returns its failures instead of throwing them.
                        var ppd = await _cfdiService.RegistrarPagosTicketParaComplementoPpd(
                            idFactura, _ventaIdSeleccionada.Value);
                        if (!ppd.Exitoso) throw new InvalidOperationException(ppd.Error);
                    }
                }
                catch (Exception exPpd)
                {
                    /* no impide reportar el timbrado exitoso */
                    Diagnostico.ErroresUi.Registrar("FrmFacturarTicket.TimbrarFacturaAsync", exPpd);
                    XtraMessageBox.Show(
                        "La factura se timbró correctamente, pero no se pudo dejar pendiente de complemento de pago:\n" + exPpd.Message,
                        "Complemento de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Ofrece enviar el XML + PDF por correo.
                await CFDI.CfdiCorreoUi.OfrecerEnviarAsync(this, CFDI.CfdiCorreoUi.TipoCfdi.Factura, idFactura);

                return true;
            }

            // No se timbró: se interpreta la respuesta del PAC para el cajero.
            var diag = ReceptorFactura.Interpretar(resultado.Error, txtRFC.Text);

            // Se deja constancia del rechazo en el log.
            IxriZo.Helpers.AppLogger.Warn(
                $"[FacturarTicket] Timbrado rechazado. IdFactura={idFactura}, IdVenta={_ventaIdSeleccionada}, " +
                $"campo={diag.Campo}, naturaleza={diag.Naturaleza}: {diag.DetalleTecnico}");

            // With no selected ticket this looks up id 0. A missing invoice or an empty Documento
            // falls back to the generic header without a number.
            string documento = ObtenerFacturaDelTicket(_ventaIdSeleccionada ?? 0)?.Documento ?? string.Empty;
            string encabezado = string.IsNullOrEmpty(documento)
                ? "La factura quedó guardada, pero NO se timbró."
                : "La factura " + documento + " quedó guardada, pero NO se timbró.";

            // Old marks are cleared first so only the field named in this rejection stays
            // highlighted.
            LimpiarMarcasDeError();

            // Se redacta el porqué y se resalta el campo.
            if (diag.SeCorrigeAqui)
                MarcarCampo(diag.Campo, diag.Titulo + ". " + diag.QueHacer, enfocar: false);

            // The field is marked without focus before the modal dialog. After the dialog it is
            // marked again with puntoInicial true so the cashier lands on it once the box closes.
            lblMensaje.Text = diag.SeCorrigeAqui
                ? "No se timbró: " + diag.Titulo.ToLowerInvariant() + ". Corrija el campo marcado y presione «Facturar»."
                : "No se timbró: " + diag.Titulo.ToLowerInvariant() + ".";

            XtraMessageBox.Show(this,
                encabezado + "\n\n" + ReceptorFactura.Redactar(diag, reintentaConMismoFolio: true),
                diag.Titulo,
                MessageBoxButtons.OK,
                diag.Naturaleza == ReceptorFactura.Naturaleza.DatoCorregible ? MessageBoxIcon.Warning : MessageBoxIcon.Error);

            if (diag.SeCorrigeAqui)
            {
                // The finding is added to the error list only when it can be fixed on this screen.
                // Otherwise the message alone explains the rejection.
                AgregarError(diag.Campo, diag.Titulo + ". " + diag.QueHacer);
                MarcarCampo(diag.Campo, diag.Titulo + ". " + diag.QueHacer, enfocar: true);
            }

            return false;
        }

        // --- Validaciones ----------------------------------------------

        private bool ValidarDatos()
        {
            if (!_ventaIdSeleccionada.HasValue)
            {
                XtraMessageBox.Show("Seleccione un ticket para facturar.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (_usaFacturasVentasDetalle)
            {
                if (FacturaParcialService.TicketTieneParcial(_ventaIdSeleccionada.Value))
                {
                    XtraMessageBox.Show(
                        "Este ticket ya tiene renglones facturados en partidas.\nUse 'Facturar en partidas' para facturar el remanente.",
                        "Facturación en partidas",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }
            }

            // Verificación pre-vuelo: si el ticket ya tiene factura (u otro
            // candado ya lo reservó), no hay nada que facturar.
            try
            {
                var estado = VentaFacturadaService.Evaluar(_ventaIdSeleccionada.Value);
                var viva = estado.FacturaViva;
                // A live invoice that is not stamped, not partial and not being cancelled does not
                // block. The flow continues so that pending invoice can be stamped.
                bool marcaViva = viva != null && !viva.Timbrada && !viva.EsParcial && !viva.CancelacionEnProceso;

                // Reanudar una global que quedó a medias: se reutiliza esa
                // factura.
                bool reanudable = viva != null && viva.EsGlobal
                                  && _ticketEnGlobal != null
                                  && viva.IdFactura == _ticketEnGlobal.Global.IdFactura;

                // Only a ticket that is invoiced by some other route, and is neither a pending
                // live invoice nor the resumable global one, is rejected here.
                if (estado.Facturado && !marcaViva && !reanudable)
                {
                    XtraMessageBox.Show(estado.Motivo, "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Si el chequeo falla, no se detiene el flujo: el bloqueo
                // en firme se pone dentro de la transacción.
                IxriZo.Helpers.AppLogger.Debug("[FacturarTicket.ValidarDatos] estado del ticket: " + ex.Message);
            }

            // Without the balance, PUE and PPD cannot be told apart, so the user must reload the
            // ticket instead of guessing.
            if (!_saldoPendienteVentaSeleccionada.HasValue)
            {
                XtraMessageBox.Show(
                    "No se pudo leer cuánto debe el ticket, y sin ese dato no se sabe si la factura va " +
                    "como pagada (PUE) o a crédito (PPD). Revise la conexión y vuelva a elegir el ticket.",
                    "No se pudo leer el saldo del ticket",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            decimal saldoPendienteVenta = _saldoPendienteVentaSeleccionada.Value;

            // Only the leading SAT code in the combo text is compared. "PPD - Pago en
            // parcialidades" gives "PPD" and "99 - Por definir" gives "99". Shorter text gives an
            // empty code, which matches no rule below.
            string metodoSeleccionado = cmbMetodoPago.Text.Length >= 3
                ? cmbMetodoPago.Text.Substring(0, 3).ToUpperInvariant()
                : string.Empty;

            string formaSeleccionada = cmbFormaPago.Text.Length >= 2
                ? cmbFormaPago.Text.Substring(0, 2)
                : string.Empty;

            // Any balance above zero forces PPD with form 99. The combos are switched for the
            // user, but false is still returned so the change is seen before retrying.
            if (saldoPendienteVenta > 0)
            {
                if (!string.Equals(metodoSeleccionado, "PPD", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(formaSeleccionada, "99", StringComparison.OrdinalIgnoreCase))
                {
                    XtraMessageBox.Show(
                        $"El ticket seleccionado tiene saldo pendiente ({saldoPendienteVenta:N2}).\n" +
                        "Debe facturarse con Método PPD y Forma 99.",
                        "Validación",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    SeleccionarMetodoPago("PPD");
                    SeleccionarFormaPago("99");

                    return false;
                }
            }

            // A balance of zero or less with PPD selected is rejected. The method and form are
            // then reset from the ticket's own rules.
            if (saldoPendienteVenta <= 0 &&
                _ventaIdSeleccionada.HasValue &&
                string.Equals(metodoSeleccionado, "PPD", StringComparison.OrdinalIgnoreCase))
            {
                XtraMessageBox.Show(
                    "El ticket seleccionado ya está pagado.\n" +
                    "Debe facturarse con Método PUE y la forma de pago con la que se cobró.",
                    "Validación",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                AplicarReglasMetodoFormaSegunTicket();

                return false;
            }

            // Una factura PUE describe un cobro que YA hubo, así que la 99
            // «Por definir» la deja sin declarar con qué se pagó.
            if (string.Equals(metodoSeleccionado, "PUE", StringComparison.OrdinalIgnoreCase) &&
                !MetodoPagoTicket.FormaValidaParaPue(formaSeleccionada))
            {
                XtraMessageBox.Show(
                    "Una factura ya cobrada (PUE) no puede llevar la forma de pago 99 «Por definir» ni ir sin forma: " +
                    "la 99 solo va con PPD (regla 2.7.1.29 de la RMF). Elija la forma con la que se cobró.\n\n" +
                    "Si se cobró con una forma que no tiene clave SAT —o la tiene en 99—, capture su clave en " +
                    "Catálogos → Del negocio → Formas de Pago para que no se vuelva a preguntar.",
                    "Validación",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                cmbFormaPago.Focus();
                return false;
            }

            if (!_clienteIdSeleccionado.HasValue || _clienteIdSeleccionado.Value <= 0)
            {
                // Sin cliente no hay ficha donde guardar los datos fiscales.
                XtraMessageBox.Show(
                    "Este ticket no tiene un cliente asignado, así que no hay una ficha donde guardar " +
                    "los datos fiscales.\n\n" +
                    "Use «Buscar cliente» para elegir al cliente que pide la factura, o «Alta rápida» si " +
                    "todavía no está registrado.",
                    "Falta el cliente",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                btnBuscarCliente.Focus();
                return false;
            }

            // The issuing postal code must be exactly five characters. Blank, shorter or longer
            // values all stop here before any call to the provider.
            var lugarExpedicion = ObtenerLugarExpedicionPredeterminado();
            if (string.IsNullOrWhiteSpace(lugarExpedicion) || lugarExpedicion.Length != 5)
            {
                XtraMessageBox.Show(
                    "No está configurado el código postal del lugar de expedición de esta caja, y sin él el SAT " +
                    "no acepta la factura.\n\n" +
                    "Pida al administrador que lo capture en Configuración → Factura electrónica.",
                    "Falta configurar la factura electrónica",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // Los datos capturados se revisan ANTES de salir hacia el PAC.
            LimpiarMarcasDeError();
            var hallazgos = ReceptorFactura.Revisar(DatosCapturados());
            // A form typed but not picked from the list (SelectedIndex -1) counts as a blocking
            // finding, even when its text passed the PUE check above.
            if (cmbFormaPago.SelectedIndex < 0)
            {
                // Sin forma de pago elegida, se suma como dato a corregir.
                hallazgos = hallazgos.Append(
                    new ReceptorFactura.Hallazgo(ReceptorFactura.Campo.FormaPago,
                        "Falta la forma de pago con la que el cliente pagó.",
                        Bloquea: true)).ToList();
            }

            if (hallazgos.Count > 0)
            {
                // Lo primero que viene mal se marca en la pantalla; los demás
                // se dicen en el mensaje.
                ReceptorFactura.Hallazgo primero = hallazgos.FirstOrDefault(h => h.Bloquea) ?? hallazgos[0];
                // Every finding is marked without focus. The chosen one is marked again with focus
                // at the end of each exit path.
                foreach (var h in hallazgos)
                    MarcarCampo(h.Campo, h.Mensaje, enfocar: false);

                var aCorregir = hallazgos.Where(h => h.Bloquea).ToList();
                if (aCorregir.Count > 0)
                {
                    MostrarErrores(aCorregir);
                    lblMensaje.Text = aCorregir.Count == 1
                        ? "No se generó la factura: falta corregir un dato (está abajo de los datos del cliente)."
                        : $"No se generó la factura: faltan corregir {aCorregir.Count} datos (están abajo de los datos del cliente).";
                    MarcarCampo(primero.Campo, primero.Mensaje, enfocar: true);
                    return false;
                }

                // Only warnings remain at this point. The default button is No, so pressing Enter
                // cancels the invoice.
                string resumen = ReceptorFactura.Redactar(hallazgos);
                DialogResult confirmar = XtraMessageBox.Show(this,
                    resumen + "\n\n¿Desea generar la factura de todos modos?",
                    "Revise los datos de la factura",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (confirmar != DialogResult.Yes)
                {
                    MarcarCampo(primero.Campo, primero.Mensaje, enfocar: true);
                    return false;
                }
            }

            // Una factura tiene que amparar un importe mayor a cero.
            if (_total <= 0)
            {
                XtraMessageBox.Show(
                    "El ticket tiene total en cero, y una factura tiene que amparar un importe mayor a cero.",
                    "No se puede facturar",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        // --- Helpers ---------------------------------------------------

        private static bool ColumnaExiste(string tabla, string columna)
        {
            // This overload opens its own connection. Inside a transaction, the overload that
            // takes the SqlTransaction is used instead.
            using (SqlConnection cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
            {
                using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn))
                {
                    // COL_LENGTH returns NULL when the table or column does not exist, so the
                    // query yields 0 instead of failing.
                    cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@columna", columna);

                    int existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    return existe == 1;
                }
            }
        }

        /// <summary>
        /// Si los datos del receptor se tocaron en pantalla y el cliente ya
        /// está ligado, los datos capturados quedan guardados en su ficha
        /// antes de que la factura se timbre.
        /// </summary>
        private bool GuardarEdicionCliente()
        {
            // With no linked customer there is no record to update, and invoicing continues.
            if (!_clienteIdSeleccionado.HasValue || _clienteIdSeleccionado.Value <= 0)
                return true;

            int idCliente = _clienteIdSeleccionado.Value;
            var capturado = ReceptorFactura.Normalizar(DatosCapturados());

            // Con RFC genérico el CP no se toca: se conserva el de la ficha.
            var guardado = _clienteCargado ?? new ReceptorFactura.Datos(null, null, null, null, null, null, null);
            if (ReceptorFactura.EsRfcGenerico(capturado.Rfc))
                capturado = capturado with { CodigoPostal = ReceptorFactura.Normalizar(guardado).CodigoPostal };

            var cambios = ReceptorFactura.Comparar(guardado, capturado);
            // With no differences, nothing is written and no transaction is opened.
            if (cambios.Count == 0)
                return true;

            // La ficha de público en general no se sobrescribe con los datos
            // de un cliente real sin preguntar.
            if (_clienteCargado != null
                && ReceptorFactura.EsRfcGenericoNacional(_clienteCargado.Rfc)
                && !ReceptorFactura.EsRfcGenericoNacional(capturado.Rfc))
            {
                DialogResult sobrescribir = XtraMessageBox.Show(this,
                    $"El ticket es de «{_clienteCargado.Nombre}» (RFC genérico XAXX010101000) y capturó los datos de un " +
                    $"cliente real (RFC {capturado.Rfc}).\n\n" +
                    "Si continúa, esa ficha se sobrescribe con estos datos y los tickets que se vendan después a público " +
                    "en general quedarán a nombre de este cliente.\n\n" +
                    "Para no afectarla, presione No y use «Buscar cliente» o «Alta rápida» para facturar a nombre del cliente.\n\n" +
                    "¿Sobrescribir la ficha de público en general?",
                    "Ficha de público en general",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

                if (sobrescribir != DialogResult.Yes)
                {
                    btnBuscarCliente.Focus();
                    return false;
                }
            }

            try
            {
                using (SqlConnection cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                using (SqlTransaction trx = cn.BeginTransaction())
                {
                    // El UPDATE de la ficha se comparte con Facturación masiva.
                    FichaReceptorService.EscribirEnTx(cn, trx, idCliente, capturado, cambios,
                        "Ticket " + txtFolio.Text, "FrmFacturarTicket");
                    // The record update and its log entry commit together. Any exception leaves
                    // the transaction uncommitted, and the using block disposes it.
                    trx.Commit();
                }
            }
            catch (InvalidOperationException ex)
            {
                // El mensaje del servicio ya explica el problema.
                IxriZo.Helpers.AppLogger.Warn(
                    $"[FrmFacturarTicket.GuardarEdicionCliente] IdCliente={idCliente}: {ex.Message}", ex);

                XtraMessageBox.Show(this,
                    ex.Message + "\n\nNo se generó la factura.",
                    "No se pudo actualizar el cliente",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // An InvalidOperationException carries a message meant for the user. Any other
                // exception goes to the generic error display with technical detail.
                return false;
            }
            catch (Exception ex)
            {
                // Pase lo que pase con el UPDATE, NO se timbra: se mandarían
                // al PAC los datos anteriores del catálogo.
                Diagnostico.ErroresUi.Mostrar(this, "FrmFacturarTicket.GuardarEdicionCliente",
                    "No se pudieron guardar los datos corregidos en la ficha del cliente, " +
                    "así que la factura NO se generó (se habría timbrado con los datos " +
                    "anteriores del catálogo). Los datos siguen capturados en pantalla: " +
                    "vuelva a presionar «Facturar».", ex,
                    contexto: $"IdCliente={idCliente}; cambios={ReceptorFactura.DetalleBitacora(cambios)}");
                return false;
            }

            // The cached record is replaced only after a successful commit. Later comparisons then
            // measure against what is actually stored.
            _clienteCargado = capturado;

            // Se muestran los datos tal como quedaron en la ficha.
            txtRFC.Text = capturado.Rfc;
            txtClienteNombre.Text = capturado.Nombre;

            // A postal code put on screen for a generic RFC is left as shown instead of being
            // replaced by the record's value.
            if (!_cpPuestoPorGenerico)
                txtCP.Text = capturado.CodigoPostal;

            // Example: changes to RFC and name read "Ficha del cliente actualizada: rfc, nombre."
            lblMensaje.Text = "Ficha del cliente actualizada: " +
                              string.Join(", ", cambios.Select(c => c.Etiqueta.ToLowerInvariant())) + ".";

            return true;
        }

        private static void AplicarOrigenFactura(int idFactura, int idVenta, SqlTransaction trx)
        {
            // Both origin columns must exist. If the schema lacks either one, the invoice is saved
            // without its origin link and no error is raised.
            if (!ColumnaExiste("Facturas", "DocumentoOrigenId", trx) ||
                !ColumnaExiste("Facturas", "TipoDocumentoOrigen", trx))
            {
                return;
            }

            string sql = @"
UPDATE Facturas
SET DocumentoOrigenId = @IdVenta,
    TipoDocumentoOrigen = @TipoOrigen
WHERE IdFactura = @IdFactura";

            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                // The origin type is always the literal "VENTA" for invoices created from a
                // ticket.
                cmd.Parameters.AddWithValue("@TipoOrigen", "VENTA");
                cmd.Parameters.AddWithValue("@IdFactura", idFactura);
                cmd.ExecuteNonQuery();
            }
        }

        private static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx)
        {
            string sql = @"
SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END";

            // Running on the caller's connection and transaction keeps the schema check inside the
            // same unit of work as the UPDATE.
            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@columna", columna);

                int existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);

                return existe == 1;
            }
        }
    }
}
