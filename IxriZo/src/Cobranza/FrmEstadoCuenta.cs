/*
 * Shows one client's receivables statement for a chosen date range. The form has summary cards, a
 * grid of movements and actions to export, email, add a manual movement or reprint a payment
 * receipt. Loading goes through CargarAsync, which validates the two dates, asks CobranzaService
 * for an EstadoCuentaCliente and keeps the result in _edo. The other actions read that field, and
 * MostrarSinDatos clears it when a query fails or finds nothing. ActualizarAcciones enables the
 * two export buttons only while _edo is set. The PDF export builds HTML locally from the loaded
 * statement and opens it in the browser, while the Excel file and the email are handed to the
 * service and to FrmEnviarEstadoCuenta.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;

using IxriZo.Helpers;

using IxriZo.Ventas;
using IxriZo.Clientes;
using IxriZo.Core.Cobranza;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Estado de cuenta financiero de un cliente (CxC).
    /// 
    /// Funcionalidades:
    /// - Tarjetas: Saldo actual, Saldo vencido, Saldo vigente, Total cargos, Total abonos.
    /// - Rejilla con movimientos financieros.
    /// - Filtrar por rango de fechas.
    /// - Resaltar saldo vencido / movimientos vencidos.
    /// - Exportar a Excel y PDF.
    /// - Enviar por correo.
    /// </summary>
    public sealed class FrmEstadoCuenta : XtraForm
    {
        /// <summary>
        /// Client whose statement is shown. It is fixed for the form's lifetime and passed
        /// unchanged to the service, the manual-movement form and the email form.
        /// </summary>
        private readonly int _idCliente;
        /// <summary>
        /// Service that produces the statement and the Excel file. This form never disposes it.
        /// </summary>
        private readonly CobranzaService _svc;
        /// <summary>
        /// Last statement that loaded successfully. It is null before the first load and after a
        /// failed or empty one. Exports, the client name for manual movements and the holder check
        /// in CorrespondeAlRenglon all read it, so it must only hold data that is currently on
        /// screen.
        /// </summary>
        private EstadoCuentaCliente? _edo;

        // Texto fijo del botón "Actualizar": se recupera en CargarAsync al
        // terminar la carga porque durante ella el botón muestra "Consultando…".
        private const string TextoActualizar = "Actualizar";

        /// <summary>
        /// Designer container. It stays null unless components that need it are added, which is why
        /// Dispose checks it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpEncabezado;
        private DevExpress.XtraEditors.LabelControl lblNombreCliente;
        private DevExpress.XtraEditors.LabelControl lblPeriodo;
        private DevExpress.XtraEditors.LabelControl lblRFC;
        private DevExpress.XtraEditors.LabelControl lblTipoCliente;
        private DevExpress.XtraEditors.LabelControl lblEmail;
        private DevExpress.XtraEditors.LabelControl lblTelefono;
        private System.Windows.Forms.FlowLayoutPanel flpTarjetas;
        private System.Windows.Forms.Panel pnlTarjetaSaldoActual;
        private DevExpress.XtraEditors.LabelControl lblSaldoActual;
        private DevExpress.XtraEditors.LabelControl lblTituloSaldoActual;
        private System.Windows.Forms.Panel pnlTarjetaVencido;
        private DevExpress.XtraEditors.LabelControl lblSaldoVencido;
        private DevExpress.XtraEditors.LabelControl lblTituloVencido;
        private System.Windows.Forms.Panel pnlTarjetaVigente;
        private DevExpress.XtraEditors.LabelControl lblSaldoVigente;
        private DevExpress.XtraEditors.LabelControl lblTituloVigente;
        private System.Windows.Forms.Panel pnlTarjetaCargos;
        private DevExpress.XtraEditors.LabelControl lblTotalCargos;
        private DevExpress.XtraEditors.LabelControl lblTituloCargos;
        private System.Windows.Forms.Panel pnlTarjetaAbonos;
        private DevExpress.XtraEditors.LabelControl lblTotalAbonos;
        private DevExpress.XtraEditors.LabelControl lblTituloAbonos;
        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.FlowLayoutPanel flpCeldaDesde;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit dtDesde;
        private System.Windows.Forms.FlowLayoutPanel flpCeldaHasta;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit dtHasta;
        private DevExpress.XtraEditors.SimpleButton btnActualizar;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private System.Windows.Forms.Panel pnlRejilla;
        private DevExpress.XtraGrid.GridControl gridMovimientos;
        private DevExpress.XtraGrid.Views.Grid.GridView viewMovimientos;
        private DevExpress.XtraGrid.Columns.GridColumn colFecha;
        private DevExpress.XtraGrid.Columns.GridColumn colTipoDoc;
        private DevExpress.XtraGrid.Columns.GridColumn colFolio;
        private DevExpress.XtraGrid.Columns.GridColumn colFormaPago;
        private DevExpress.XtraGrid.Columns.GridColumn colCargo;
        private DevExpress.XtraGrid.Columns.GridColumn colAbono;
        private DevExpress.XtraGrid.Columns.GridColumn colSaldoAcumulado;
        private DevExpress.XtraGrid.Columns.GridColumn colReferencia;
        private DevExpress.XtraGrid.Columns.GridColumn colMoneda;
        private DevExpress.XtraGrid.Columns.GridColumn colObservaciones;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnExportarExcel;
        private DevExpress.XtraEditors.SimpleButton btnExportarPdf;
        private DevExpress.XtraEditors.SimpleButton btnEnviarCorreo;
        private DevExpress.XtraEditors.SimpleButton btnMovimiento;
        private DevExpress.XtraEditors.SimpleButton btnReimprimir;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

        /// <summary>
        /// InitializeComponent must run first because ConfigurarUi recolors the controls it
        /// creates. No data is loaded here; the first query runs from the Load event once the date
        /// editors have values.
        /// </summary>
        public FrmEstadoCuenta(int idCliente, CobranzaService svc)
        {
            InitializeComponent();

            _idCliente = idCliente;
            _svc = svc;

            // El título pasa a ser el del cliente al cargar sus datos (CargarAsync).
            ConfigurarUi();

            // Arrastre de columnas del grid, persistente por formulario (vistas por defecto).
            IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);
        }

        /// <summary>
        /// Encabezado con color de marca, tarjetas con borde fino `Separador` y rejilla a
        /// dos tintas. Pinta por código — no por Designer — porque el color proviene de
        /// `TemaTouch` y no de una propiedad serializable del control.
        /// </summary>
        private void ConfigurarUi()
        {
            // Encabezado: color de marca, igual que el de las demás pantallas del módulo.
            tlpEncabezado.BackColor = TemaTouch.AzulFuerte;
            // Name and cut-off date sit on the dark header, so they are forced to white. The
            // secondary header data uses the theme's on-accent text color.
            PintarTexto(lblNombreCliente, Color.White);
            PintarTexto(lblPeriodo, Color.White);
            foreach (var etiqueta in new[] { lblRFC, lblTipoCliente, lblEmail, lblTelefono })
                PintarTexto(etiqueta, TemaTouch.TextoSobreAcento);

            // The card row, filter bar and button bar share the theme background so the
            // panel-colored cards stand out against it.
            flpTarjetas.BackColor = TemaTouch.Fondo;
            flpFiltros.BackColor = TemaTouch.Fondo;
            flpBotones.BackColor = TemaTouch.Fondo;

            foreach (var tarjeta in new[]
            {
                pnlTarjetaSaldoActual, pnlTarjetaVencido, pnlTarjetaVigente,
                pnlTarjetaCargos, pnlTarjetaAbonos
            })
            {
                // Only the fill is set here; the thin border is drawn by Tarjeta_Paint, which the
                // designer wires to each of these panels.
                tarjeta.BackColor = TemaTouch.Panel;
            }

            // Los títulos de las tarjetas (Saldo actual, Vencido, Vigente, Cargos, Abonos)
            // son etiquetas: van en TextoTenue.
            foreach (var titulo in new[]
            {
                lblTituloSaldoActual, lblTituloVencido, lblTituloVigente,
                lblTituloCargos, lblTituloAbonos
            })
            {
                PintarTexto(titulo, TemaTouch.TextoTenue);
            }

            // En estado vacío el importe es "—": un guion es un marcador, no un dato a
            // juicio, así que va neutro.
            foreach (var importe in Importes())
                PintarTexto(importe, ColorSemantico.Neutro);
            PintarTexto(lblEstado, ColorSemantico.Neutro);

            // Fondo para la rejilla de movimientos
            viewMovimientos.Appearance.EvenRow.BackColor = TemaTouch.FilaAlterna;
            // UseBackColor must be on or the EvenRow color is ignored. The designer also sets
            // EnableAppearanceEvenRow, and both are needed for the alternating tint.
            viewMovimientos.Appearance.EvenRow.Options.UseBackColor = true;

            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>Los cinco importes de las tarjetas de resumen, en orden de aparición.</summary>
        private LabelControl[] Importes() => new[]
        {
            lblSaldoActual, lblSaldoVencido, lblSaldoVigente, lblTotalCargos, lblTotalAbonos
        };

        /// <summary>Tiñe un rótulo y marca el color como explícito (no hereda).</summary>
        private static void PintarTexto(LabelControl lbl, Color color)
        {
            // ForeColor alone is not used by a DevExpress appearance until UseForeColor is set.
            // Calling this again later, as CargarAsync does, overwrites the previous tint.
            lbl.Appearance.ForeColor = color;
            lbl.Appearance.Options.UseForeColor = true;
        }

        /// <summary>Borde fino y tenue alrededor de cada tarjeta.</summary>
        private void Tarjeta_Paint(object? sender, PaintEventArgs e)
        {
            // The same handler serves all five card panels, so the sender decides which one is
            // outlined. A sender that is not a Control draws nothing.
            if (!(sender is Control tarjeta))
                return;

            // Width - 1 and Height - 1 keep the right and bottom edges inside the client area;
            // drawing at Width would put them one pixel outside, where they do not show. The pen
            // is disposed after each paint.
            using (var pluma = new Pen(TemaTouch.Separador))
                e.Graphics.DrawRectangle(pluma, 0, 0, tarjeta.Width - 1, tarjeta.Height - 1);
        }

        /// <summary>
        /// Errors inside CargarAsync are caught there, so awaiting it from this async void handler
        /// does not let them escape. Example: if the system date is day 17 of a month, Desde
        /// becomes day 1 of that month and Hasta day 17, with no time part.
        /// </summary>
        private async void FrmEstadoCuenta_Load(object sender, EventArgs e)
        {
            // El periodo por defecto es el mes en curso: del 1 de este mes a hoy.
            var hoy = Configuracion.HorarioSistema.Ahora().Date;
            dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.DateTime = hoy;

            await CargarAsync();
        }

        /// <summary>
        /// Same entry point as Load. Actualizar is also the form's AcceptButton, so Enter triggers
        /// it too; the disabled-button guard in CargarAsync drops repeat presses while a query
        /// runs.
        /// </summary>
        private async void btnActualizar_Click(object sender, EventArgs e) => await CargarAsync();

        private async void btnExportarExcel_Click(object sender, EventArgs e)
        {
            // Awaited so that failures inside the export's own try block are reported there
            // instead of escaping this async void handler.
            await ExportarExcelAsync();
        }

        private async void btnExportarPdf_Click(object sender, EventArgs e)
        {
            // Awaited for the same reason as the Excel handler: errors inside the export's try
            // block are reported by it.
            await ExportarPDFAsync();
        }

        private void btnEnviarCorreo_Click(object sender, EventArgs e)
        {
            // This button is not tied to ActualizarAcciones, because sending only needs the client
            // id and not a loaded statement.
            EnviarPorCorreo();
        }

        /// <summary>
        /// Esc also reaches this, since btnCerrar is the form's CancelButton.
        /// </summary>
        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Registrar un movimiento manual del cliente (bonificación, descuento, otros
        /// cargos/abonos o saldo inicial). El formulario recibe el cliente ya fijo: en
        /// este punto conocemos al cliente; preguntarlo de nuevo sería pedir lo que se
        /// tiene.
        /// </summary>
        private async void btnMovimiento_Click(object sender, EventArgs e)
        {
            try
            {
                // Before any load, or after MostrarSinDatos, _edo is null and the manual-movement
                // form receives an empty name.
                var cliente = _edo?.NombreCliente ?? "";

                using (var frm = new FrmMovimientoManual(false, _idCliente, cliente))
                {
                    // Only an OK result reloads, so the new movement shows in the grid and cards.
                    // Canceling leaves the current view untouched.
                    if (frm.ShowDialog(this) == DialogResult.OK)
                        await CargarAsync();
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEstadoCuenta.BtnMovimiento_Click",
                    "No fue posible abrir el registro de movimiento.", ex);
            }
        }

        /// <summary>
        /// Reimprime el comprobante de pago del abono seleccionado en la lista.
        /// </summary>
        private void btnReimprimir_Click(object sender, EventArgs e)
        {
            try
            {
                // MovimientoSeleccionado has already told the user why nothing was picked, so a
                // null here just ends the handler.
                var mov = MovimientoSeleccionado();
                if (mov == null)
                    return;

                // A row whose Abono is zero or less is treated as a charge, and only payments have
                // a receipt.
                if (mov.Abono <= 0m)
                {
                    XtraMessageBox.Show(this,
                        "El comprobante de pago sólo existe para los ABONOS (pagos, " +
                        "bonificaciones,\ndescuentos y otros abonos).\n\n" +
                        "El renglón seleccionado es un CARGO: no hay pago que acreditar.",
                        "Reimprimir comprobante", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // A non-positive IdMovimiento means the row has no ledger entry to look a receipt
                // up by.
                if (mov.IdMovimiento <= 0)
                {
                    XtraMessageBox.Show(this,
                        "El renglón seleccionado no tiene un movimiento identificable en " +
                        "el libro, así que no hay asiento del cual emitir el comprobante.",
                        "Reimprimir comprobante", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Guardarraíl: el recibo se contrasta con el renglón; si no corresponde,
                // NO se imprime.
                if (!CorrespondeAlRenglon(mov))
                    return;

                // Reached only after all three checks pass: the row is an abono, it has an id, and
                // CorrespondeAlRenglon accepted the receipt or found none.
                ReciboPagoClienteUi.Reimprimir(this, mov.IdMovimiento);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEstadoCuenta.BtnReimprimir_Click",
                    "No fue posible reimprimir el comprobante.", ex);
            }
        }

        /// <summary>
        /// Renglón que el usuario eligió.
        /// 
        /// Si el enfoque quedó en una fila de grupo se distingue de
        /// "no seleccionó nada" para decir algo más certero.
        /// </summary>
        private MovimientoCliente? MovimientoSeleccionado()
        {
            // GetRow yields the bound MovimientoCliente only for a data row. For a group row, or
            // when nothing is focused, the code falls through to tell the two cases apart.
            if (viewMovimientos.GetRow(viewMovimientos.FocusedRowHandle) is MovimientoCliente mov)
                return mov;

            if (viewMovimientos.IsGroupRow(viewMovimientos.FocusedRowHandle))
            {
                XtraMessageBox.Show(this,
                    "Está parado en un encabezado de grupo.\n\n" +
                    "Seleccione el RENGLÓN del abono cuyo comprobante desea reimprimir.",
                    "Reimprimir comprobante", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                XtraMessageBox.Show(this,
                    "Seleccione en la lista el movimiento cuyo comprobante desea " +
                    "reimprimir.",
                    "Reimprimir comprobante", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // Every non-data path shows a message before returning null.
            return null;
        }

        /// <summary>
        /// Comprueba que el recibo obtenido corresponde al renglón seleccionado.
        /// 
        /// Se contrastan importe, fecha y titular: reimprimir el comprobante de OTRO
        /// movimiento es peor que no imprimir.
        /// 
        /// Si no corresponde, se deja constancia y se detiene la impresión.
        /// </summary>
        private bool CorrespondeAlRenglon(MovimientoCliente mov)
        {
            // The receipt is looked up on the client side by the row's movement id.
            var recibo = ReciboPagoService.ObtenerPorMovimiento(
                ParteRecibo.Cliente, mov.IdMovimiento);
            if (recibo == null)
                return true; // sin recibo: nada con qué contrastar

            // The amount must equal the row's Abono exactly as a decimal, so 100.00 matches 100
            // but 100.01 does not. Only the date part is compared, so different times on the same
            // day still match.
            bool mismoImporte = recibo.Importe == mov.Abono;
            bool mismaFecha = recibo.Fecha.Date == mov.Fecha.Date;

            // El titular puede venir vacío si la consulta no lo trajo: en ese caso no
            // se contrasta (importe y fecha ya acotan lo suficiente).
            string titularRecibo = recibo.ContraparteNombre.Trim();
            string titularRenglon = (_edo?.NombreCliente ?? "").Trim();
            // Both names are trimmed and compared ignoring case. Example: " Cliente Uno " on the
            // receipt and "cliente uno" on the statement match. If either side is empty, the
            // holder check passes.
            bool mismoTitular = titularRecibo.Length == 0
                || titularRenglon.Length == 0
                || string.Equals(titularRecibo, titularRenglon,
                    StringComparison.OrdinalIgnoreCase);

            // All three checks must pass. A single mismatch falls through to the log entry and the
            // warning.
            if (mismoImporte && mismaFecha && mismoTitular)
                return true;

            // The log entry records both sides with amount, date and holder so the mismatch can be
            // traced later; the user message below does not repeat the figures.
            AppLogger.Error(
                $"[FrmEstadoCuenta] el movimiento {mov.IdMovimiento} del estado de " +
                $"cuenta del cliente {_idCliente} devolvió un comprobante que NO " +
                $"corresponde al renglón " +
                $"(renglón: {mov.Abono:N2} del {mov.Fecha:dd/MM/yyyy} de «{titularRenglon}»; " +
                $"asiento: {recibo.Importe:N2} del {recibo.Fecha:dd/MM/yyyy} de " +
                $"«{titularRecibo}»). No se imprime.");

            XtraMessageBox.Show(this,
                "El asiento que devolvió el sistema no corresponde al renglón " +
                "seleccionado (no coinciden el importe, la fecha o el titular), así que " +
                "NO se imprime nada: el comprobante habría mostrado cifras de otro " +
                "movimiento.\n\n" +
                "Actualice el estado de cuenta e inténtelo de nuevo; si vuelve a " +
                "ocurrir, repórtelo.",
                "Reimprimir comprobante", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            // Returning false makes btnReimprimir_Click stop before ReciboPagoClienteUi.Reimprimir
            // is called.
            return false;
        }

        /// <summary>
        /// The work runs in this order: guard against re-entry, validate the dates, disable the
        /// button, await the service, then fill the header, cards and grid, or clear everything on
        /// failure. IsDisposed is checked after the await because the user may close the form while
        /// the query runs, and touching disposed controls would throw.
        /// </summary>
        private async Task CargarAsync()
        {
            // Guardarraíl: el botón queda deshabilitado mientras corre la carga, así un
            // doble clic no dispara dos consultas en paralelo que se pisen los resultados.
            if (!btnActualizar.Enabled)
                return;

            // Validación previa: las dos fechas del periodo deben estar capturadas;
            // una fecha completa llega siempre como DateTime en EditValue.
            var hayDesde = dtDesde.EditValue is DateTime;
            var hayHasta = dtHasta.EditValue is DateTime;

            if (!hayDesde || !hayHasta)
            {
                XtraMessageBox.Show(this,
                    "Capture las dos fechas del periodo y presione «Actualizar».",
                    "Estado de cuenta", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // .Date drops any time part, so the service receives both ends of the range as whole
            // days.
            var desde = dtDesde.DateTime.Date;
            var hasta = dtHasta.DateTime.Date;

            // Equal dates are accepted and form a one-day period.
            if (hasta < desde)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el " +
                    "periodo y vuelva a consultar.",
                    "Estado de cuenta", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // These lines run only after validation passed, so a rejected period never leaves the
            // button disabled. From here on, finally is responsible for restoring it.
            btnActualizar.Enabled = false;
            btnActualizar.Text = "Consultando…";
            MostrarEstado("Consultando…");

            try
            {
                var edo = await _svc.GenerarEstadoCuentaAsync(_idCliente, desde, hasta);

                if (IsDisposed)
                    return;

                // A null statement is treated as an unknown client. The screen is cleared first so
                // no previous client's figures remain, then the user is warned.
                if (edo == null)
                {
                    MostrarSinDatos("No se encontró el cliente.");
                    XtraMessageBox.Show(this,
                        "No se encontró información para el cliente seleccionado.",
                        "Cliente no encontrado", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // _edo is set before the controls are filled, so ActualizarAcciones at the end
                // sees the new statement.
                _edo = edo;

                lblNombreCliente.Text = edo.NombreCliente;
                lblRFC.Text = "RFC: " + edo.RFC;
                lblEmail.Text = edo.Email;
                // An empty phone or client type leaves the label blank instead of showing a bare
                // prefix.
                lblTelefono.Text = string.IsNullOrEmpty(edo.Telefono) ? "" : "Teléfono: " + edo.Telefono;
                lblTipoCliente.Text = string.IsNullOrEmpty(edo.TipoCliente) ? "" : "Tipo: " + edo.TipoCliente;
                lblPeriodo.Text = $"Corte al {edo.FechaCorte:dd/MM/yyyy}";

                // Tarjetas: color por significado — saldo a cargo en rojo, a favor
                // o abonos en verde, cargos neutros. Cero se queda neutro.
                PintarImporte(lblSaldoActual, edo.SaldoActual,
                    edo.SaldoActual > 0m ? ColorSemantico.Malo
                    : edo.SaldoActual < 0m ? ColorSemantico.Bueno
                    : ColorSemantico.Neutro);
                // Overdue is only red or neutral, and the current balance only green or neutral,
                // so a negative value in either shows neutral. For Saldo actual above, 1,250.00 is
                // red, -300.00 (in the client's favor) is green, and 0 is neutral.
                PintarImporte(lblSaldoVencido, edo.SaldoVencido,
                    edo.SaldoVencido > 0m ? ColorSemantico.Malo : ColorSemantico.Neutro);
                PintarImporte(lblSaldoVigente, edo.SaldoVigente,
                    edo.SaldoVigente > 0m ? ColorSemantico.Bueno : ColorSemantico.Neutro);
                PintarImporte(lblTotalCargos, edo.TotalCargos, ColorSemantico.Neutro);
                PintarImporte(lblTotalAbonos, edo.TotalAbonos,
                    edo.TotalAbonos > 0m ? ColorSemantico.Bueno : ColorSemantico.Neutro);

                // DataSource es la lista de movimientos; ajustar el ancho de las columnas
                gridMovimientos.DataSource = edo.Movimientos;
                // Best fit runs after binding because widths are measured from the displayed
                // values. The designer widths are only the starting size, since ColumnAutoWidth is
                // off.
                viewMovimientos.BestFitColumns();

                Text = "Estado de cuenta — " + edo.NombreCliente;

                // N0 adds group separators and no decimals, so 1234 movements shows as 1,234 under
                // an English-style culture.
                MostrarEstado(edo.Movimientos.Count == 0
                    ? "Sin movimientos en el periodo elegido."
                    : $"{edo.Movimientos.Count:N0} movimiento(s) en el periodo.");

                ActualizarAcciones();
            }
            catch (Exception ex)
            {
                // If the form closed during the query, the error is dropped because there are no
                // controls left to report on.
                if (IsDisposed)
                    return;

                MostrarSinDatos("No se pudo consultar el estado de cuenta.");

                Diagnostico.ErroresUi.Mostrar(this, "FrmEstadoCuenta.CargarAsync",
                    "No se pudo consultar el estado de cuenta.", ex);
            }
            finally
            {
                // finally runs on every exit after the button was disabled, including the early
                // returns for an unknown client. The text and enabled state always come back
                // unless the form is gone.
                if (!IsDisposed)
                {
                    btnActualizar.Text = TextoActualizar;
                    btnActualizar.Enabled = true;
                }
            }
        }

        /// <summary>Un importe en su tarjeta, con la tinta de su significado.</summary>
        private static void PintarImporte(LabelControl lbl, decimal importe, Color juicio)
        {
            // C2 uses the current culture's currency format with two decimals; for example, 1234.5
            // becomes $1,234.50 where that culture uses $ and comma grouping.
            lbl.Text = importe.ToString("C2");
            PintarTexto(lbl, juicio);
        }

        /// <summary>Mensaje discreto en la barra de filtros; nunca un MessageBox.</summary>
        private void MostrarEstado(string texto)
        {
            // Status text goes to lblEstado in the filter bar.
            lblEstado.Text = texto;
        }

        /// <summary>
        /// Deja el estado de cuenta en limpio cuando la consulta falla o no hay resultados:
        /// tarjetas sin dato y rejilla vacía, nunca cifras viejas presentadas como vigentes.
        /// </summary>
        private void MostrarSinDatos(string motivo)
        {
            // _edo is cleared first so the export buttons turn off and CorrespondeAlRenglon stops
            // comparing against the previous client's name.
            _edo = null;

            foreach (var importe in Importes())
            {
                importe.Text = "—";
                PintarTexto(importe, ColorSemantico.Neutro);
            }

            lblPeriodo.Text = "";
            // Unbinding the grid removes the old rows, so reprint can no longer pick a stale
            // movement.
            gridMovimientos.DataSource = null;

            MostrarEstado(motivo);

            ActualizarAcciones();
        }

        /// <summary>Los botones de exportar sólo operan sobre un estado de cuenta cargado.</summary>
        private void ActualizarAcciones()
        {
            // Only the two export buttons follow the loaded state. Email, manual movement and
            // reprint stay enabled and do their own checks. Both export methods call this in
            // finally to turn their button back on.
            var hayDatos = _edo != null;

            btnExportarExcel.Enabled = hayDatos;
            btnExportarPdf.Enabled = hayDatos;
        }

        /// <summary>
        /// Resalta el renglón de un movimiento vencido (fondo suave). 
        /// 
        /// En cargos y abonos aplica la escala semántica:
        /// cargo = Malo (rojo), abono = Bueno (verde).
        /// </summary>
        private void viewMovimientos_CustomDrawCell(object sender, DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e)
        {
            // Runs for every drawn cell, so each cell of an overdue row is recolored. Rows that do
            // not hold a MovimientoCliente keep the default look.
            var mov = viewMovimientos.GetRow(e.RowHandle) as MovimientoCliente;
            if (mov == null)
                return;

            if (mov.EsVencido)
            {
                // Fondo suave + texto en la tinta de la alerta suave, no rojo crudo.
                var (fondo, tinta) = ColorSemantico.Suave(ColorSemantico.Alerta);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = tinta;
            }

            // These column colors are applied after the overdue tint and replace only its text
            // color, so an overdue charge cell keeps the alert background but shows the amount in
            // red. Zero amounts are skipped, so empty charge or abono cells keep the row's colors.
            if (e.Column.FieldName == nameof(MovimientoCliente.Cargo) && mov.Cargo > 0m)
            {
                e.Appearance.ForeColor = ColorSemantico.Malo;
            }
            else if (e.Column.FieldName == nameof(MovimientoCliente.Abono) && mov.Abono > 0m)
            {
                e.Appearance.ForeColor = ColorSemantico.Bueno;
            }
            else if (e.Column.FieldName == nameof(MovimientoCliente.SaldoAcumulado)
                && mov.SaldoAcumulado < 0m)
            {
                // For the running balance, negative means in the client's favor and is green,
                // positive means owed and is red, and exactly zero keeps the row's color.
                e.Appearance.ForeColor = ColorSemantico.Bueno;
            }
            else if (e.Column.FieldName == nameof(MovimientoCliente.SaldoAcumulado)
                && mov.SaldoAcumulado > 0m)
            {
                e.Appearance.ForeColor = ColorSemantico.Malo;
            }
        }

        private async Task ExportarExcelAsync()
        {
            if (_edo == null)
                return;

            // The statement is taken into a local before the dialog, so the export uses what was
            // on screen at the click even if a reload replaces _edo meanwhile.
            var edo = _edo;

            // Only a folder is chosen here. The service decides the file name and returns it as
            // archivo, which is then shown to the user.
            using var dlg = new FolderBrowserDialog
            {
                Description = "Seleccione la carpeta donde guardar el estado de cuenta",
                ShowNewFolderButton = true
            };

            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            // The button is disabled during the write to block a second export. ActualizarAcciones
            // in finally turns it back on only if a statement is still loaded.
            btnExportarExcel.Enabled = false;

            try
            {
                var archivo = await _svc.ExportarEstadoCuentaExcelAsync(edo, dlg.SelectedPath);

                if (IsDisposed)
                    return;

                // --- Exportar Excel ---
                XtraMessageBox.Show(this, "Archivo exportado:\n" + archivo, "Exportar Excel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                    return;

                Diagnostico.ErroresUi.Mostrar(this, "FrmEstadoCuenta.ExportarExcelAsync",
                    "No se pudo exportar el estado de cuenta.", ex);
            }
            finally
            {
                if (!IsDisposed)
                    ActualizarAcciones();
            }
        }

        private async Task ExportarPDFAsync()
        {
            if (_edo == null)
                return;

            // The suggested file name replaces spaces in the client name with underscores and
            // appends today's date as yyyyMMdd. For example, a client named "Cliente Uno" gets
            // EstadoCuenta_Cliente_Uno_ followed by eight date digits and .html. Other characters
            // are kept as they are.
            var edo = _edo;

            // Se guarda un HTML que el navegador puede imprimir o guardar como PDF.
            using var sfd = new SaveFileDialog
            {
                Title = "Guardar Estado de Cuenta PDF",
                Filter = "HTML (*.html)|*.html",
                FileName = $"EstadoCuenta_{edo.NombreCliente.Replace(" ", "_")}_{Configuracion.HorarioSistema.Ahora().Date:yyyyMMdd}.html"
            };

            if (sfd.ShowDialog(this) != DialogResult.OK)
                return;

            // Disabled while the file is built and written. The finally block re-enables it
            // through ActualizarAcciones.
            btnExportarPdf.Enabled = false;

            try
            {
                // Building the HTML runs on a thread-pool thread. It only reads the statement and
                // calls static helpers, never a control.
                var htmlContent = await Task.Run(() => GenerarHtmlEstadoCuenta(edo));
                // Written as UTF-8 to match the meta charset in the HTML head, so accented text
                // shows correctly.
                await File.WriteAllTextAsync(sfd.FileName, htmlContent, Encoding.UTF8);

                // Se abre el HTML en el navegador por defecto, donde el usuario
                // puede imprimir o guardar como PDF directamente.
                var psi = new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true };
                // UseShellExecute lets the operating system open the .html file with the default
                // browser. Without it, Process.Start would try to run the file as an executable.
                System.Diagnostics.Process.Start(psi);
                // The return inside try still runs finally, which re-enables the export button.
                return;
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                    return;

                Diagnostico.ErroresUi.Mostrar(this, "FrmEstadoCuenta.ExportarPDFAsync",
                    "No se pudo exportar el estado de cuenta.", ex);
            }
            finally
            {
                if (!IsDisposed)
                    ActualizarAcciones();
            }
        }

        private void EnviarPorCorreo()
        {
            try
            {
                // Abre el envío del estado de cuenta del cliente fijo por correo,
                // mostrado sobre este form.
                using var frm = new FrmEnviarEstadoCuenta(_idCliente, _svc);
                // The email form is modal over this one and receives the client id and service
                // rather than the loaded statement.
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEstadoCuenta.EnviarPorCorreo",
                    "No fue posible abrir el envío del estado de cuenta por correo.", ex);
            }
        }

        /// <summary>
        /// Genera HTML para exportar: el archivo se abre en el navegador, donde se
        /// puede imprimir o guardar como PDF.
        /// </summary>
        private static string GenerarHtmlEstadoCuenta(EstadoCuentaCliente edo)
        {
            // Builds a single HTML page: inline CSS, header, five cards, the movements table with
            // an opening-balance row, and a footer. Text fields from the data are HTML-encoded,
            // while amounts and dates are formatted directly.
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html lang='es'><head><meta charset='UTF-8'>");
            sb.AppendLine("<title>Estado de Cuenta</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;font-size:11px;color:#222;margin:20px;}");
            sb.AppendLine(".header{background:#1e90ff;color:white;padding:12px 16px;border-radius:4px 4px 0 0;}");
            sb.AppendLine(".header h2{margin:0;font-size:16px;} .header p{margin:2px 0;font-size:10px;}");
            sb.AppendLine(".tarjetas{display:flex;gap:10px;padding:10px;background:#f5f7fa;}");
            sb.AppendLine(".tarjeta{background:white;border:1px solid #dde;border-radius:4px;padding:8px 14px;min-width:140px;}");
            sb.AppendLine(".tarjeta .tit{font-size:9px;color:#888;text-transform:uppercase;}");
            sb.AppendLine(".tarjeta .val{font-size:15px;font-weight:bold;}");
            sb.AppendLine(".rojo{color:#dc1414;} .verde{color:#009650;} .azul{color:#1e90ff;}");
            sb.AppendLine("table{width:100%;border-collapse:collapse;margin-top:10px;}");
            sb.AppendLine("th{background:#1e90ff;color:white;padding:5px 8px;text-align:left;font-size:10px;}");
            sb.AppendLine("td{padding:4px 8px;border-bottom:1px solid #eee;font-size:10px;}");
            sb.AppendLine(".venc{background:#fff5c0;} .cargo{color:#c00;} .abono{color:#080;}");
            sb.AppendLine(".footer{margin-top:20px;padding:10px;background:#f5f7fa;font-size:9px;color:#666;border-top:2px solid #1e90ff;}");
            sb.AppendLine("</style></head><body>");

            // Encabezado
            sb.AppendLine("<div class='header'>");
            // The client name is encoded so characters such as < or & print as text and not as
            // markup.
            sb.AppendLine($"<h2>Estado de Cuenta — {System.Net.WebUtility.HtmlEncode(edo.NombreCliente)}</h2>");
            sb.AppendLine($"<p>RFC: {Html(edo.RFC)} | Email: {Html(edo.Email)} | Tel: {Html(edo.Telefono)}</p>");
            if (!string.IsNullOrEmpty(edo.TipoCliente))
                sb.AppendLine($"<p>Tipo de cliente: <strong>{System.Net.WebUtility.HtmlEncode(edo.TipoCliente)}</strong></p>");
            sb.AppendLine($"<p>Corte al: <strong>{edo.FechaCorte:dd/MM/yyyy}</strong></p>");
            sb.AppendLine("</div>");

            // Tarjetas
            sb.AppendLine("<div class='tarjetas'>");
            // Card colors here are fixed per card, unlike the on-screen cards, whose tint depends
            // on the sign of each amount.
            Tarjeta(sb, "Saldo Actual", edo.SaldoActual.ToString("C2"), "rojo");
            Tarjeta(sb, "Saldo Vencido", edo.SaldoVencido.ToString("C2"), "rojo");
            Tarjeta(sb, "Saldo Vigente", edo.SaldoVigente.ToString("C2"), "verde");
            Tarjeta(sb, "Total Cargos", edo.TotalCargos.ToString("C2"), "azul");
            Tarjeta(sb, "Total Abonos", edo.TotalAbonos.ToString("C2"), "verde");
            sb.AppendLine("</div>");

            // Tabla de movimientos
            sb.AppendLine("<table><thead><tr>");
            // These ten headers match the ten cells written for each movement below.
            foreach (var col in new[] { "Fecha", "Tipo", "Folio", "F.Pago", "Cargo", "Abono", "Saldo Acumulado", "Referencia", "Moneda", "Observaciones" })
                sb.AppendLine($"<th>{col}</th>");
            sb.AppendLine("</tr></thead><tbody>");

            // Saldo anterior
            var saldo = edo.SaldoAnterior;
            // The opening-balance row spans the first six columns so its amount lands under "Saldo
            // Acumulado", and three empty cells complete the ten columns.
            sb.AppendLine($"<tr><td colspan='6'><em>Saldo anterior</em></td><td class='{(saldo >= 0 ? "cargo" : "abono")}'><strong>{saldo:C2}</strong></td><td colspan='3'></td></tr>");

            foreach (var mov in edo.Movimientos)
            {
                // The running balance is recomputed from SaldoAnterior in list order instead of
                // using each movement's SaldoAcumulado. Example: an opening of 1,000.00, then a
                // charge of 500.00 gives 1,500.00, then an abono of 700.00 gives 800.00.
                saldo += (mov.Cargo - mov.Abono);
                // Overdue rows get the venc class, a pale yellow background in the CSS above.
                var colorFila = mov.EsVencido ? "venc" : "";
                sb.AppendLine($"<tr class='{colorFila}'>");
                sb.AppendLine($"<td>{mov.Fecha:dd/MM/yyyy}</td>");
                sb.AppendLine($"<td>{Html(mov.TipoDoc)}</td>");
                sb.AppendLine($"<td>{Html(mov.Folio)}</td>");
                sb.AppendLine($"<td>{Html(mov.FormaPago)}</td>");
                // A zero cargo or abono prints an empty cell rather than a zero amount.
                sb.AppendLine($"<td class='cargo'>{(mov.Cargo > 0 ? mov.Cargo.ToString("C2") : "")}</td>");
                sb.AppendLine($"<td class='abono'>{(mov.Abono > 0 ? mov.Abono.ToString("C2") : "")}</td>");
                // A positive balance uses the charge color; zero or negative uses the abono color.
                sb.AppendLine($"<td class='{(saldo > 0 ? "cargo" : "abono")}'><strong>{saldo:C2}</strong></td>");
                sb.AppendLine($"<td>{Html(mov.Referencia)}</td>");
                sb.AppendLine($"<td>{Html(mov.Moneda)}</td>");
                sb.AppendLine($"<td>{System.Net.WebUtility.HtmlEncode(mov.Observaciones)}</td>");
                sb.AppendLine($"</tr>");
            }

            sb.AppendLine("</tbody></table>");

            // Pie de página
            sb.AppendLine("<div class='footer'>");
            // The footer time is taken when the HTML is generated, not when the statement was
            // queried.
            sb.AppendLine($"<strong>Documento generado el {Configuracion.HorarioSistema.Ahora():dd/MM/yyyy HH:mm}</strong>");
            sb.AppendLine("</div>");

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>Texto de un dato como contenido HTML.</summary>
        private static string Html(object? valor) =>
            System.Net.WebUtility.HtmlEncode(Convert.ToString(valor)) ?? "";

        /// <summary>
        /// Values are inserted without encoding. Callers pass only fixed titles, preformatted
        /// amounts and fixed CSS class names.
        /// </summary>
        private static void Tarjeta(StringBuilder sb, string titulo, string valor, string clase)
        {
            sb.AppendLine($"<div class='tarjeta'><div class='tit'>{titulo}</div><div class='val {clase}'>{valor}</div></div>");
        }

        /// <summary>
        /// Only the designer container is disposed here; the service passed to the constructor is
        /// not.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador

        /// <summary>
        /// Docking follows the add order at the end: controls added later dock first. The header
        /// ends up on top, the cards and filters below it, the buttons at the bottom, and the grid
        /// panel fills what remains. Both date editors start empty, which is why Load fills them,
        /// and the export buttons start disabled. Column FieldName strings must match
        /// MovimientoCliente property names, because CustomDrawCell compares them with nameof.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpEncabezado = new System.Windows.Forms.TableLayoutPanel();
            this.lblNombreCliente = new DevExpress.XtraEditors.LabelControl();
            this.lblPeriodo = new DevExpress.XtraEditors.LabelControl();
            this.lblRFC = new DevExpress.XtraEditors.LabelControl();
            this.lblTipoCliente = new DevExpress.XtraEditors.LabelControl();
            this.lblEmail = new DevExpress.XtraEditors.LabelControl();
            this.lblTelefono = new DevExpress.XtraEditors.LabelControl();
            this.flpTarjetas = new System.Windows.Forms.FlowLayoutPanel();
            this.pnlTarjetaSaldoActual = new System.Windows.Forms.Panel();
            this.lblSaldoActual = new DevExpress.XtraEditors.LabelControl();
            this.lblTituloSaldoActual = new DevExpress.XtraEditors.LabelControl();
            this.pnlTarjetaVencido = new System.Windows.Forms.Panel();
            this.lblSaldoVencido = new DevExpress.XtraEditors.LabelControl();
            this.lblTituloVencido = new DevExpress.XtraEditors.LabelControl();
            this.pnlTarjetaVigente = new System.Windows.Forms.Panel();
            this.lblSaldoVigente = new DevExpress.XtraEditors.LabelControl();
            this.lblTituloVigente = new DevExpress.XtraEditors.LabelControl();
            this.pnlTarjetaCargos = new System.Windows.Forms.Panel();
            this.lblTotalCargos = new DevExpress.XtraEditors.LabelControl();
            this.lblTituloCargos = new DevExpress.XtraEditors.LabelControl();
            this.pnlTarjetaAbonos = new System.Windows.Forms.Panel();
            this.lblTotalAbonos = new DevExpress.XtraEditors.LabelControl();
            this.lblTituloAbonos = new DevExpress.XtraEditors.LabelControl();
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.flpCeldaDesde = new System.Windows.Forms.FlowLayoutPanel();
            this.lblDesde = new DevExpress.XtraEditors.LabelControl();
            this.dtDesde = new DevExpress.XtraEditors.DateEdit();
            this.flpCeldaHasta = new System.Windows.Forms.FlowLayoutPanel();
            this.lblHasta = new DevExpress.XtraEditors.LabelControl();
            this.dtHasta = new DevExpress.XtraEditors.DateEdit();
            this.btnActualizar = new DevExpress.XtraEditors.SimpleButton();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.pnlRejilla = new System.Windows.Forms.Panel();
            this.gridMovimientos = new DevExpress.XtraGrid.GridControl();
            this.viewMovimientos = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colFecha = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colTipoDoc = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colFolio = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colFormaPago = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colCargo = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colAbono = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colSaldoAcumulado = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colReferencia = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colMoneda = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colObservaciones = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnExportarExcel = new DevExpress.XtraEditors.SimpleButton();
            this.btnExportarPdf = new DevExpress.XtraEditors.SimpleButton();
            this.btnEnviarCorreo = new DevExpress.XtraEditors.SimpleButton();
            this.btnMovimiento = new DevExpress.XtraEditors.SimpleButton();
            this.btnReimprimir = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpEncabezado.SuspendLayout();
            this.flpTarjetas.SuspendLayout();
            this.pnlTarjetaSaldoActual.SuspendLayout();
            this.pnlTarjetaVencido.SuspendLayout();
            this.pnlTarjetaVigente.SuspendLayout();
            this.pnlTarjetaCargos.SuspendLayout();
            this.pnlTarjetaAbonos.SuspendLayout();
            this.flpFiltros.SuspendLayout();
            this.flpCeldaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
            this.flpCeldaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
            this.pnlRejilla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridMovimientos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewMovimientos)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpEncabezado
            // 
            this.tlpEncabezado.ColumnCount = 3;
            this.tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 170F));
            this.tlpEncabezado.Controls.Add(this.lblNombreCliente, 0, 0);
            this.tlpEncabezado.Controls.Add(this.lblPeriodo, 2, 0);
            this.tlpEncabezado.Controls.Add(this.lblRFC, 0, 1);
            this.tlpEncabezado.Controls.Add(this.lblTipoCliente, 1, 1);
            this.tlpEncabezado.Controls.Add(this.lblEmail, 0, 2);
            this.tlpEncabezado.Controls.Add(this.lblTelefono, 1, 2);
            this.tlpEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
            this.tlpEncabezado.Name = "tlpEncabezado";
            this.tlpEncabezado.Padding = new System.Windows.Forms.Padding(12, 6, 12, 6);
            this.tlpEncabezado.RowCount = 3;
            this.tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpEncabezado.Size = new System.Drawing.Size(1084, 90);
            this.tlpEncabezado.TabIndex = 4;
            // 
            // lblNombreCliente
            // 
            this.lblNombreCliente.Appearance.FontSizeDelta = 5;
            this.lblNombreCliente.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblNombreCliente.Appearance.Options.UseFont = true;
            this.lblNombreCliente.Appearance.Options.UseTextOptions = true;
            this.lblNombreCliente.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblNombreCliente.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblNombreCliente.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.tlpEncabezado.SetColumnSpan(this.lblNombreCliente, 2);
            this.lblNombreCliente.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblNombreCliente.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblNombreCliente.Name = "lblNombreCliente";
            this.lblNombreCliente.Size = new System.Drawing.Size(882, 34);
            this.lblNombreCliente.TabIndex = 0;
            // 
            // lblPeriodo
            // 
            this.lblPeriodo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Italic;
            this.lblPeriodo.Appearance.Options.UseFont = true;
            this.lblPeriodo.Appearance.Options.UseTextOptions = true;
            this.lblPeriodo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblPeriodo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblPeriodo.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblPeriodo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblPeriodo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblPeriodo.Margin = new System.Windows.Forms.Padding(0);
            this.lblPeriodo.Name = "lblPeriodo";
            this.lblPeriodo.Size = new System.Drawing.Size(170, 34);
            this.lblPeriodo.TabIndex = 1;
            // 
            // lblRFC
            // 
            this.lblRFC.Appearance.Options.UseTextOptions = true;
            this.lblRFC.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblRFC.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblRFC.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblRFC.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblRFC.Margin = new System.Windows.Forms.Padding(2, 0, 8, 0);
            this.lblRFC.Name = "lblRFC";
            this.lblRFC.Size = new System.Drawing.Size(431, 22);
            this.lblRFC.TabIndex = 2;
            // 
            // lblTipoCliente
            // 
            this.lblTipoCliente.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTipoCliente.Appearance.Options.UseFont = true;
            this.lblTipoCliente.Appearance.Options.UseTextOptions = true;
            this.lblTipoCliente.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTipoCliente.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblTipoCliente.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTipoCliente.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTipoCliente.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblTipoCliente.Name = "lblTipoCliente";
            this.lblTipoCliente.Size = new System.Drawing.Size(433, 22);
            this.lblTipoCliente.TabIndex = 3;
            // 
            // lblEmail
            // 
            this.lblEmail.Appearance.Options.UseTextOptions = true;
            this.lblEmail.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblEmail.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblEmail.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblEmail.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEmail.Margin = new System.Windows.Forms.Padding(2, 0, 8, 0);
            this.lblEmail.Name = "lblEmail";
            this.lblEmail.Size = new System.Drawing.Size(431, 22);
            this.lblEmail.TabIndex = 4;
            // 
            // lblTelefono
            // 
            this.lblTelefono.Appearance.Options.UseTextOptions = true;
            this.lblTelefono.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTelefono.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblTelefono.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTelefono.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTelefono.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblTelefono.Name = "lblTelefono";
            this.lblTelefono.Size = new System.Drawing.Size(433, 22);
            this.lblTelefono.TabIndex = 5;
            // 
            // flpTarjetas
            // 
            this.flpTarjetas.AutoSize = true;
            this.flpTarjetas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpTarjetas.Controls.Add(this.pnlTarjetaSaldoActual);
            this.flpTarjetas.Controls.Add(this.pnlTarjetaVencido);
            this.flpTarjetas.Controls.Add(this.pnlTarjetaVigente);
            this.flpTarjetas.Controls.Add(this.pnlTarjetaCargos);
            this.flpTarjetas.Controls.Add(this.pnlTarjetaAbonos);
            this.flpTarjetas.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpTarjetas.Name = "flpTarjetas";
            this.flpTarjetas.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
            this.flpTarjetas.TabIndex = 3;
            // 
            // pnlTarjetaSaldoActual
            // 
            this.pnlTarjetaSaldoActual.Controls.Add(this.lblSaldoActual);
            this.pnlTarjetaSaldoActual.Controls.Add(this.lblTituloSaldoActual);
            this.pnlTarjetaSaldoActual.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjetaSaldoActual.Name = "pnlTarjetaSaldoActual";
            this.pnlTarjetaSaldoActual.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this.pnlTarjetaSaldoActual.Size = new System.Drawing.Size(184, 72);
            this.pnlTarjetaSaldoActual.TabIndex = 0;
            this.pnlTarjetaSaldoActual.Paint += new System.Windows.Forms.PaintEventHandler(this.Tarjeta_Paint);
            // 
            // lblSaldoActual
            // 
            this.lblSaldoActual.Appearance.FontSizeDelta = 5;
            this.lblSaldoActual.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblSaldoActual.Appearance.Options.UseFont = true;
            this.lblSaldoActual.Appearance.Options.UseTextOptions = true;
            this.lblSaldoActual.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblSaldoActual.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSaldoActual.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSaldoActual.Name = "lblSaldoActual";
            this.lblSaldoActual.Size = new System.Drawing.Size(168, 42);
            this.lblSaldoActual.TabIndex = 1;
            this.lblSaldoActual.Text = "—";
            // 
            // lblTituloSaldoActual
            // 
            this.lblTituloSaldoActual.Appearance.FontSizeDelta = -1;
            this.lblTituloSaldoActual.Appearance.Options.UseFont = true;
            this.lblTituloSaldoActual.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTituloSaldoActual.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTituloSaldoActual.Name = "lblTituloSaldoActual";
            this.lblTituloSaldoActual.Size = new System.Drawing.Size(168, 18);
            this.lblTituloSaldoActual.TabIndex = 0;
            this.lblTituloSaldoActual.Text = "Saldo Actual";
            // 
            // pnlTarjetaVencido
            // 
            this.pnlTarjetaVencido.Controls.Add(this.lblSaldoVencido);
            this.pnlTarjetaVencido.Controls.Add(this.lblTituloVencido);
            this.pnlTarjetaVencido.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjetaVencido.Name = "pnlTarjetaVencido";
            this.pnlTarjetaVencido.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this.pnlTarjetaVencido.Size = new System.Drawing.Size(184, 72);
            this.pnlTarjetaVencido.TabIndex = 1;
            this.pnlTarjetaVencido.Paint += new System.Windows.Forms.PaintEventHandler(this.Tarjeta_Paint);
            // 
            // lblSaldoVencido
            // 
            this.lblSaldoVencido.Appearance.FontSizeDelta = 5;
            this.lblSaldoVencido.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblSaldoVencido.Appearance.Options.UseFont = true;
            this.lblSaldoVencido.Appearance.Options.UseTextOptions = true;
            this.lblSaldoVencido.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblSaldoVencido.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSaldoVencido.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSaldoVencido.Name = "lblSaldoVencido";
            this.lblSaldoVencido.Size = new System.Drawing.Size(168, 42);
            this.lblSaldoVencido.TabIndex = 1;
            this.lblSaldoVencido.Text = "—";
            // 
            // lblTituloVencido
            // 
            this.lblTituloVencido.Appearance.FontSizeDelta = -1;
            this.lblTituloVencido.Appearance.Options.UseFont = true;
            this.lblTituloVencido.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTituloVencido.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTituloVencido.Name = "lblTituloVencido";
            this.lblTituloVencido.Size = new System.Drawing.Size(168, 18);
            this.lblTituloVencido.TabIndex = 0;
            this.lblTituloVencido.Text = "Saldo Vencido";
            // 
            // pnlTarjetaVigente
            // 
            this.pnlTarjetaVigente.Controls.Add(this.lblSaldoVigente);
            this.pnlTarjetaVigente.Controls.Add(this.lblTituloVigente);
            this.pnlTarjetaVigente.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjetaVigente.Name = "pnlTarjetaVigente";
            this.pnlTarjetaVigente.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this.pnlTarjetaVigente.Size = new System.Drawing.Size(184, 72);
            this.pnlTarjetaVigente.TabIndex = 2;
            this.pnlTarjetaVigente.Paint += new System.Windows.Forms.PaintEventHandler(this.Tarjeta_Paint);
            // 
            // lblSaldoVigente
            // 
            this.lblSaldoVigente.Appearance.FontSizeDelta = 5;
            this.lblSaldoVigente.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblSaldoVigente.Appearance.Options.UseFont = true;
            this.lblSaldoVigente.Appearance.Options.UseTextOptions = true;
            this.lblSaldoVigente.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblSaldoVigente.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSaldoVigente.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSaldoVigente.Name = "lblSaldoVigente";
            this.lblSaldoVigente.Size = new System.Drawing.Size(168, 42);
            this.lblSaldoVigente.TabIndex = 1;
            this.lblSaldoVigente.Text = "—";
            // 
            // lblTituloVigente
            // 
            this.lblTituloVigente.Appearance.FontSizeDelta = -1;
            this.lblTituloVigente.Appearance.Options.UseFont = true;
            this.lblTituloVigente.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTituloVigente.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTituloVigente.Name = "lblTituloVigente";
            this.lblTituloVigente.Size = new System.Drawing.Size(168, 18);
            this.lblTituloVigente.TabIndex = 0;
            this.lblTituloVigente.Text = "Saldo Vigente";
            // 
            // pnlTarjetaCargos
            // 
            this.pnlTarjetaCargos.Controls.Add(this.lblTotalCargos);
            this.pnlTarjetaCargos.Controls.Add(this.lblTituloCargos);
            this.pnlTarjetaCargos.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjetaCargos.Name = "pnlTarjetaCargos";
            this.pnlTarjetaCargos.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this.pnlTarjetaCargos.Size = new System.Drawing.Size(184, 72);
            this.pnlTarjetaCargos.TabIndex = 3;
            this.pnlTarjetaCargos.Paint += new System.Windows.Forms.PaintEventHandler(this.Tarjeta_Paint);
            // 
            // lblTotalCargos
            // 
            this.lblTotalCargos.Appearance.FontSizeDelta = 5;
            this.lblTotalCargos.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTotalCargos.Appearance.Options.UseFont = true;
            this.lblTotalCargos.Appearance.Options.UseTextOptions = true;
            this.lblTotalCargos.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTotalCargos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTotalCargos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTotalCargos.Name = "lblTotalCargos";
            this.lblTotalCargos.Size = new System.Drawing.Size(168, 42);
            this.lblTotalCargos.TabIndex = 1;
            this.lblTotalCargos.Text = "—";
            // 
            // lblTituloCargos
            // 
            this.lblTituloCargos.Appearance.FontSizeDelta = -1;
            this.lblTituloCargos.Appearance.Options.UseFont = true;
            this.lblTituloCargos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTituloCargos.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTituloCargos.Name = "lblTituloCargos";
            this.lblTituloCargos.Size = new System.Drawing.Size(168, 18);
            this.lblTituloCargos.TabIndex = 0;
            this.lblTituloCargos.Text = "Total Cargos";
            // 
            // pnlTarjetaAbonos
            // 
            this.pnlTarjetaAbonos.Controls.Add(this.lblTotalAbonos);
            this.pnlTarjetaAbonos.Controls.Add(this.lblTituloAbonos);
            this.pnlTarjetaAbonos.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjetaAbonos.Name = "pnlTarjetaAbonos";
            this.pnlTarjetaAbonos.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this.pnlTarjetaAbonos.Size = new System.Drawing.Size(184, 72);
            this.pnlTarjetaAbonos.TabIndex = 4;
            this.pnlTarjetaAbonos.Paint += new System.Windows.Forms.PaintEventHandler(this.Tarjeta_Paint);
            // 
            // lblTotalAbonos
            // 
            this.lblTotalAbonos.Appearance.FontSizeDelta = 5;
            this.lblTotalAbonos.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTotalAbonos.Appearance.Options.UseFont = true;
            this.lblTotalAbonos.Appearance.Options.UseTextOptions = true;
            this.lblTotalAbonos.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTotalAbonos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTotalAbonos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTotalAbonos.Name = "lblTotalAbonos";
            this.lblTotalAbonos.Size = new System.Drawing.Size(168, 42);
            this.lblTotalAbonos.TabIndex = 1;
            this.lblTotalAbonos.Text = "—";
            // 
            // lblTituloAbonos
            // 
            this.lblTituloAbonos.Appearance.FontSizeDelta = -1;
            this.lblTituloAbonos.Appearance.Options.UseFont = true;
            this.lblTituloAbonos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTituloAbonos.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTituloAbonos.Name = "lblTituloAbonos";
            this.lblTituloAbonos.Size = new System.Drawing.Size(168, 18);
            this.lblTituloAbonos.TabIndex = 0;
            this.lblTituloAbonos.Text = "Total Abonos";
            // 
            // flpFiltros
            // 
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.flpCeldaDesde);
            this.flpFiltros.Controls.Add(this.flpCeldaHasta);
            this.flpFiltros.Controls.Add(this.btnActualizar);
            this.flpFiltros.Controls.Add(this.lblEstado);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpFiltros.TabIndex = 0;
            // 
            // flpCeldaDesde
            // 
            this.flpCeldaDesde.AutoSize = true;
            this.flpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCeldaDesde.Controls.Add(this.lblDesde);
            this.flpCeldaDesde.Controls.Add(this.dtDesde);
            this.flpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.flpCeldaDesde.Name = "flpCeldaDesde";
            this.flpCeldaDesde.TabIndex = 0;
            this.flpCeldaDesde.WrapContents = false;
            // 
            // lblDesde
            // 
            this.lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDesde.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            this.lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 4, 3);
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.Size = new System.Drawing.Size(36, 15);
            this.lblDesde.TabIndex = 0;
            this.lblDesde.Text = "Desde:";
            // 
            // dtDesde
            // 
            this.dtDesde.EditValue = null;
            this.dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.dtDesde.Name = "dtDesde";
            this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtDesde.Size = new System.Drawing.Size(110, 20);
            this.dtDesde.TabIndex = 1;
            // 
            // flpCeldaHasta
            // 
            this.flpCeldaHasta.AutoSize = true;
            this.flpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCeldaHasta.Controls.Add(this.lblHasta);
            this.flpCeldaHasta.Controls.Add(this.dtHasta);
            this.flpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.flpCeldaHasta.Name = "flpCeldaHasta";
            this.flpCeldaHasta.TabIndex = 1;
            this.flpCeldaHasta.WrapContents = false;
            // 
            // lblHasta
            // 
            this.lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblHasta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            this.lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 4, 3);
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.Size = new System.Drawing.Size(34, 15);
            this.lblHasta.TabIndex = 0;
            this.lblHasta.Text = "Hasta:";
            // 
            // dtHasta
            // 
            this.dtHasta.EditValue = null;
            this.dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.dtHasta.Name = "dtHasta";
            this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtHasta.Size = new System.Drawing.Size(110, 20);
            this.dtHasta.TabIndex = 1;
            // 
            // btnActualizar
            // 
            this.btnActualizar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnActualizar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnActualizar.Name = "btnActualizar";
            this.btnActualizar.Size = new System.Drawing.Size(110, 32);
            this.btnActualizar.TabIndex = 2;
            this.btnActualizar.Text = TextoActualizar;
            this.btnActualizar.Click += new System.EventHandler(this.btnActualizar_Click);
            // 
            // lblEstado
            // 
            this.lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            this.lblEstado.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Size = new System.Drawing.Size(214, 15);
            this.lblEstado.TabIndex = 3;
            this.lblEstado.Text = "Elija el periodo y presione «Actualizar».";
            // 
            // pnlRejilla
            // 
            this.pnlRejilla.Controls.Add(this.gridMovimientos);
            this.pnlRejilla.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlRejilla.Name = "pnlRejilla";
            this.pnlRejilla.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.pnlRejilla.TabIndex = 1;
            // 
            // gridMovimientos
            // 
            this.gridMovimientos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridMovimientos.MainView = this.viewMovimientos;
            this.gridMovimientos.Name = "gridMovimientos";
            this.gridMovimientos.TabIndex = 0;
            this.gridMovimientos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.viewMovimientos});
            // 
            // viewMovimientos
            // 
            this.viewMovimientos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                this.colFecha,
                this.colTipoDoc,
                this.colFolio,
                this.colFormaPago,
                this.colCargo,
                this.colAbono,
                this.colSaldoAcumulado,
                this.colReferencia,
                this.colMoneda,
                this.colObservaciones});
            this.viewMovimientos.GridControl = this.gridMovimientos;
            this.viewMovimientos.Name = "viewMovimientos";
            this.viewMovimientos.OptionsBehavior.Editable = false;
            this.viewMovimientos.OptionsView.ColumnAutoWidth = false;
            this.viewMovimientos.OptionsView.EnableAppearanceEvenRow = true;
            this.viewMovimientos.OptionsView.ShowGroupPanel = false;
            this.viewMovimientos.RowHeight = 22;
            this.viewMovimientos.CustomDrawCell += new DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventHandler(this.viewMovimientos_CustomDrawCell);
            // 
            // colFecha
            // 
            this.colFecha.Caption = "Fecha";
            this.colFecha.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.colFecha.FieldName = "Fecha";
            this.colFecha.Name = "colFecha";
            this.colFecha.Visible = true;
            this.colFecha.VisibleIndex = 0;
            this.colFecha.Width = 80;
            // 
            // colTipoDoc
            // 
            this.colTipoDoc.Caption = "Tipo";
            this.colTipoDoc.FieldName = "TipoDoc";
            this.colTipoDoc.Name = "colTipoDoc";
            this.colTipoDoc.Visible = true;
            this.colTipoDoc.VisibleIndex = 1;
            this.colTipoDoc.Width = 70;
            // 
            // colFolio
            // 
            this.colFolio.Caption = "Folio";
            this.colFolio.FieldName = "Folio";
            this.colFolio.Name = "colFolio";
            this.colFolio.Visible = true;
            this.colFolio.VisibleIndex = 2;
            this.colFolio.Width = 100;
            // 
            // colFormaPago
            // 
            this.colFormaPago.Caption = "Forma de pago";
            this.colFormaPago.FieldName = "FormaPago";
            this.colFormaPago.Name = "colFormaPago";
            this.colFormaPago.Visible = true;
            this.colFormaPago.VisibleIndex = 3;
            this.colFormaPago.Width = 100;
            // 
            // colCargo
            // 
            this.colCargo.Caption = "Cargo";
            this.colCargo.DisplayFormat.FormatString = "N2";
            this.colCargo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colCargo.FieldName = "Cargo";
            this.colCargo.Name = "colCargo";
            this.colCargo.Visible = true;
            this.colCargo.VisibleIndex = 4;
            this.colCargo.Width = 90;
            // 
            // colAbono
            // 
            this.colAbono.Caption = "Abono";
            this.colAbono.DisplayFormat.FormatString = "N2";
            this.colAbono.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colAbono.FieldName = "Abono";
            this.colAbono.Name = "colAbono";
            this.colAbono.Visible = true;
            this.colAbono.VisibleIndex = 5;
            this.colAbono.Width = 90;
            // 
            // colSaldoAcumulado
            // 
            this.colSaldoAcumulado.Caption = "Saldo Acumulado";
            this.colSaldoAcumulado.DisplayFormat.FormatString = "N2";
            this.colSaldoAcumulado.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colSaldoAcumulado.FieldName = "SaldoAcumulado";
            this.colSaldoAcumulado.Name = "colSaldoAcumulado";
            this.colSaldoAcumulado.Visible = true;
            this.colSaldoAcumulado.VisibleIndex = 6;
            this.colSaldoAcumulado.Width = 110;
            // 
            // colReferencia
            // 
            this.colReferencia.Caption = "Referencia";
            this.colReferencia.FieldName = "Referencia";
            this.colReferencia.Name = "colReferencia";
            this.colReferencia.Visible = true;
            this.colReferencia.VisibleIndex = 7;
            this.colReferencia.Width = 100;
            // 
            // colMoneda
            // 
            this.colMoneda.Caption = "Moneda";
            this.colMoneda.FieldName = "Moneda";
            this.colMoneda.Name = "colMoneda";
            this.colMoneda.Visible = true;
            this.colMoneda.VisibleIndex = 8;
            this.colMoneda.Width = 60;
            // 
            // colObservaciones
            // 
            this.colObservaciones.Caption = "Observaciones";
            this.colObservaciones.FieldName = "Observaciones";
            this.colObservaciones.Name = "colObservaciones";
            this.colObservaciones.Visible = true;
            this.colObservaciones.VisibleIndex = 9;
            this.colObservaciones.Width = 160;
            // 
            // flpBotones
            // 
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnExportarExcel);
            this.flpBotones.Controls.Add(this.btnExportarPdf);
            this.flpBotones.Controls.Add(this.btnEnviarCorreo);
            this.flpBotones.Controls.Add(this.btnMovimiento);
            this.flpBotones.Controls.Add(this.btnReimprimir);
            this.flpBotones.Controls.Add(this.btnCerrar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.flpBotones.TabIndex = 2;
            // 
            // btnExportarExcel
            // 
            this.btnExportarExcel.Enabled = false;
            this.btnExportarExcel.Name = "btnExportarExcel";
            this.btnExportarExcel.Size = new System.Drawing.Size(130, 32);
            this.btnExportarExcel.TabIndex = 0;
            this.btnExportarExcel.Text = "Exportar Excel";
            this.btnExportarExcel.Click += new System.EventHandler(this.btnExportarExcel_Click);
            // 
            // btnExportarPdf
            // 
            this.btnExportarPdf.Enabled = false;
            this.btnExportarPdf.Name = "btnExportarPdf";
            this.btnExportarPdf.Size = new System.Drawing.Size(120, 32);
            this.btnExportarPdf.TabIndex = 1;
            this.btnExportarPdf.Text = "Exportar PDF";
            this.btnExportarPdf.Click += new System.EventHandler(this.btnExportarPdf_Click);
            // 
            // btnEnviarCorreo
            // 
            this.btnEnviarCorreo.Name = "btnEnviarCorreo";
            this.btnEnviarCorreo.Size = new System.Drawing.Size(150, 32);
            this.btnEnviarCorreo.TabIndex = 2;
            this.btnEnviarCorreo.Text = "Enviar por correo";
            this.btnEnviarCorreo.Click += new System.EventHandler(this.btnEnviarCorreo_Click);
            // 
            // btnMovimiento
            // 
            this.btnMovimiento.Name = "btnMovimiento";
            this.btnMovimiento.Size = new System.Drawing.Size(140, 32);
            this.btnMovimiento.TabIndex = 3;
            this.btnMovimiento.Text = "+ Movimiento";
            this.btnMovimiento.ToolTip = "Registrar bonificación, descuento, otros cargos/abonos o saldo inicial";
            this.btnMovimiento.Click += new System.EventHandler(this.btnMovimiento_Click);
            // 
            // btnReimprimir
            // 
            this.btnReimprimir.Name = "btnReimprimir";
            this.btnReimprimir.Size = new System.Drawing.Size(190, 32);
            this.btnReimprimir.TabIndex = 4;
            this.btnReimprimir.Text = "Reimprimir comprobante";
            this.btnReimprimir.ToolTip = "Vuelve a imprimir el comprobante del ABONO seleccionado en la lista";
            this.btnReimprimir.Click += new System.EventHandler(this.btnReimprimir_Click);
            // 
            // btnCerrar
            // 
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(100, 32);
            this.btnCerrar.TabIndex = 5;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // FrmEstadoCuenta
            // 
            this.AcceptButton = this.btnActualizar;
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(1084, 701);
            this.Controls.Add(this.pnlRejilla);
            this.Controls.Add(this.flpBotones);
            this.Controls.Add(this.flpFiltros);
            this.Controls.Add(this.flpTarjetas);
            this.Controls.Add(this.tlpEncabezado);
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "FrmEstadoCuenta";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Estado de cuenta";
            this.Load += new System.EventHandler(this.FrmEstadoCuenta_Load);
            this.tlpEncabezado.ResumeLayout(false);
            this.tlpEncabezado.PerformLayout();
            this.flpTarjetas.ResumeLayout(false);
            this.flpTarjetas.PerformLayout();
            this.pnlTarjetaSaldoActual.ResumeLayout(false);
            this.pnlTarjetaVencido.ResumeLayout(false);
            this.pnlTarjetaVigente.ResumeLayout(false);
            this.pnlTarjetaCargos.ResumeLayout(false);
            this.pnlTarjetaAbonos.ResumeLayout(false);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.flpCeldaDesde.ResumeLayout(false);
            this.flpCeldaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
            this.flpCeldaHasta.ResumeLayout(false);
            this.flpCeldaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
            this.pnlRejilla.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridMovimientos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewMovimientos)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.flpBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
