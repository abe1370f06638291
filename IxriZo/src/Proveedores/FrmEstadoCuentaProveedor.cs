/*
 * Shows the account statement of one supplier in a modal window. A date range from the filter bar
 * is sent to MovimientosProveedoresService together with the scope lock built by CandadoCxP. The
 * returned EstadoCuentaProveedor is kept in _edo and spread over the header labels, five balance
 * cards and the movements grid. CargarAsync is the only method that fills _edo; it runs on Load
 * and on Actualizar, and the _consultando flag stops a second query from starting while one is
 * pending. The CSV export, the HTML export and the payment receipt reprint all read _edo, so their
 * buttons stay disabled until a query leaves a statement there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Cobranza;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.CuentasPorPagar;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Ventana MODAL del estado de cuenta de UN proveedor SELECCIONADO en
    /// la lista de proveedores (no carga uno por omisión). Muestra los saldos
    /// del proveedor en tarjetas y los movimientos del periodo en una rejilla
    /// con saldo acumulado, exporta el estado de cuenta a CSV o a un HTML
    /// imprimible y reimprime el comprobante de un pago.
    ///
    /// El cálculo lo hace
    /// <see cref="MovimientosProveedoresService.GenerarEstadoCuentaAsync"/> y la
    /// exportación a CSV se delega también en el servicio. Esta pantalla NO genera
    /// SQL ni lee la base: sólo arma la petición, conserva el resultado y arma el
    /// informe HTML a partir de él.
    ///
    /// Candado por alcance: para un actor con alcance restringido la consulta sólo
    /// toma en cuenta las tiendas que tiene a su cargo. La pantalla SOLO arma el
    /// candado y se lo entrega a la consulta.
    /// </summary>
    public sealed class FrmEstadoCuentaProveedor : XtraForm
    {
        /// <summary>
        /// Título de la ventana y de los avisos de la consulta.
        /// </summary>
        private const string Titulo = "Estado de cuenta del proveedor";

        /// <summary>
        /// Proveedor seleccionado en la lista; el cálculo se hace para ÉL.
        /// </summary>
        private readonly int _idProveedor;

        /// <summary>
        /// Último EstadoCuentaProveedor consultado: alimenta el encabezado,
        /// las tarjetas y la exportación. Null mientras el panel no se haya podido consultar.
        /// </summary>
        private EstadoCuentaProveedor? _edo;

        /// <summary>
        /// Indica si una consulta está en curso. Mientras sea true no se lanza
        /// otra consulta.
        /// </summary>
        private bool _consultando;

        /// <summary>
        /// Texto que se pinta en la rejilla cuando no tiene renglones.
        /// </summary>
        private string _textoRejillaVacia = "Consultando el estado de cuenta del proveedor…";

        /// <summary>
        /// Ventana MODAL del estado de cuenta del proveedor elegido en la lista. El
        /// mismo proveedor se reusa entre varias fechas, así que se conserva el id en
        /// lugar del EstadoCuentaProveedor y se recalcula al pulsar Actualizar.
        /// </summary>
        public FrmEstadoCuentaProveedor(int idProveedor)
        {
            // The designer-built controls must exist before ConfigurarUi styles them. The stored
            // id is used by every later CargarAsync, and the first of those runs from the Load
            // handler rather than here.
            InitializeComponent();
            _idProveedor = idProveedor;
            ConfigurarUi();
        }

        #region Apariencia

        /// <summary>
        /// Pinta el encabezado, las tarjetas, los paneles y la rejilla con la
        /// paleta de TemaTouch.
        /// </summary>
        private void ConfigurarUi()
        {
            // Header strip: dark fill with white name and period text, while the RFC line gets a
            // separate colour meant to contrast with the accent.
            tlpEncabezado.BackColor = TemaTouch.AzulFuerte;
            foreach (var etiqueta in new[] { lblNombre, lblPeriodo })
            {
                etiqueta.Appearance.ForeColor = Color.White;
                etiqueta.Appearance.Options.UseForeColor = true;
            }
            lblRfc.Appearance.ForeColor = TemaTouch.TextoSobreAcento;
            lblRfc.Appearance.Options.UseForeColor = true;

            flpTarjetas.BackColor = TemaTouch.Fondo;
            // All five card panels share the panel colour; their 1px border is drawn separately by
            // Tarjeta_Paint.
            foreach (var tarjeta in new[] { pnlTarjetaSaldo, pnlTarjetaVencido,
                                               pnlTarjetaVigente, pnlTarjetaCargos,
                                               pnlTarjetaAbonos })
            {
                tarjeta.BackColor = TemaTouch.Panel;
            }
            // Card titles are dimmed so the values below them stand out.
            foreach (var titulo in new[] { lblSaldoTitulo, lblVencidoTitulo,
                                              lblVigenteTitulo, lblCargosTitulo,
                                              lblAbonosTitulo })
            {
                titulo.Appearance.ForeColor = TemaTouch.TextoTenue;
                titulo.Appearance.Options.UseForeColor = true;
            }
            // Cards start with a dash so they are not blank before the first query returns.
            TarjetasSinDato("—");

            tlpFiltros.BackColor = TemaTouch.Fondo;
            flpBotones.BackColor = TemaTouch.Fondo;

            // This colour only takes effect because the designer sets EnableAppearanceEvenRow on
            // the view.
            view.Appearance.EvenRow.BackColor = TemaTouch.FilaAlterna;
            view.Appearance.EvenRow.Options.UseBackColor = true;

            // Columnas numéricas con separador de miles y exactamente
            // dos decimales.
            foreach (var col in new[] { colCargo, colAbono, colSaldoAcumulado })
            {
                // The designer sets only FormatType on these columns; the format string is added
                // here. With a culture that uses a comma for thousands and a period for decimals,
                // 1234.5 shows as $1,234.50 and zero shows as $0.00.
                col.DisplayFormat.FormatType   = FormatType.Numeric;
                col.DisplayFormat.FormatString = "$#,##0.00";
            }
        }

        #endregion Apariencia

        #region Carga de datos

        /// <summary>
        /// Al abrir; rango por omisión = inicio de mes a HOY.
        /// </summary>
        private async void FrmEstadoCuentaProveedor_Load(object? sender, EventArgs e)
        {
            // Taking .Date drops the time, so the default range runs from the 1st of the current
            // month to today; on the 17th, for example, it covers the 1st through the 17th.
            var hoy = HorarioSistema.Ahora().Date;
            dteDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            dteHasta.DateTime = hoy;
            // This is awaited inside an async void handler, where an escaping exception would
            // reach the UI thread unhandled; that is why CargarAsync catches everything itself.
            await CargarAsync();
        }

        /// <summary>Botón Actualizar: recalcula el estado de cuenta del periodo.</summary>
        private async void BtnActualizar_Click(object? sender, EventArgs e)
        {
            // Uses the same guarded path as Load; while a query is running, the _consultando check
            // ignores the click and the button itself is disabled.
            await CargarAsync();
        }

        /// <summary>Cierra la ventana.</summary>
        private void BtnCerrar_Click(object? sender, EventArgs e)
        {
            Close();
        }

        /// <summary>Botón Exportar CSV: pide la carpeta y la delega al servicio.</summary>
        private async void BtnExportarCsv_Click(object? sender, EventArgs e)
        {
            // The export writes the statement already held in _edo; it does not query again.
            await ExportarCsvAsync();
        }

        /// <summary>Botón Exportar HTML: pide el archivo y genera el informe.</summary>
        private async void BtnExportarHtml_Click(object? sender, EventArgs e)
        {
            await ExportarHtmlAsync();
        }

        #endregion Carga de datos

        #region Eventos de controles

        /// <summary>Tarjetas: marco de 1px del color Separador para que se vean como tarjetas.</summary>
        private void Tarjeta_Paint(object? sender, PaintEventArgs e)
        {
            // Only a Control sender has a size to outline; the designer attaches this handler to
            // the five card panels.
            if (sender is not Control marco)
                return;
            using var pluma = new Pen(TemaTouch.Separador);
            // Width - 1 and Height - 1 keep the right and bottom edges of the 1px outline inside
            // the panel, so all four sides are visible.
            e.Graphics.DrawRectangle(pluma, 0, 0, marco.Width - 1, marco.Height - 1);
        }

        /// <summary>
        /// Letrero que aparece en la rejilla cuando no hay ningún movimiento que mostrar,
        /// para que un estado de cuenta vacío no se vea como una falla de carga; varía según
        /// el caso y se pinta en la parte superior de la rejilla.
        /// </summary>
        private void view_CustomDrawEmptyForeground(object? sender, CustomDrawEventArgs e)
        {
            // DataRowCount counts data rows only, so the text appears both when DataSource is null
            // and when the list is empty. An empty _textoRejillaVacia turns the text off.
            if (view.DataRowCount > 0 || string.IsNullOrEmpty(_textoRejillaVacia))
                return;

            using var formato = new StringFormat
            {
                Alignment     = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            using var pincel = new SolidBrush(IxriZo.Helpers.ColorSemantico.Neutro);
            // The text box is inset 16px on each side and 24px from the top, and is 64px tall.
            // Math.Max keeps its width at zero instead of negative when the grid is narrower than
            // 32px.
            var area = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24,
                                     Math.Max(0, e.Bounds.Width  - 32), 64);
            e.Graphics.DrawString(_textoRejillaVacia, grid.Font, pincel, area, formato);
        }

        /// <summary>
        /// Reimprime el comprobante del pago seleccionado en el estado de cuenta,
        /// localizando su movimiento en el libro del proveedor.
        /// </summary>
        private void BtnReimprimir_Click(object? sender, EventArgs e)
        {
            try
            {
                // MovimientoSeleccionado has already told the user why nothing is usable, so a
                // null result simply ends the click here.
                var mov = MovimientoSeleccionado();
                if (mov is null)
                    return;

                // The checks run in order: an amount was actually paid, a concept is stored, that
                // concept equals Pago, and the ledger id is positive. Each failure shows its own
                // reason and stops.
                if (mov.Abono <= 0)
                {
                    XtraMessageBox.Show(this,
                        "El comprobante sólo se emite para movimientos que SACARON dinero.\n\n" +
                        "El renglón seleccionado es un CARGO: no hay pago que acreditar.",
                        "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A null Concepto is treated as empty, and trimming lets a value such as ' pago '
                // still match Pago under the case-insensitive comparison below.
                var tipo = (mov.Concepto ?? "").Trim();
                if (tipo.Length == 0)
                {
                    XtraMessageBox.Show(this,
                        "Este movimiento no tiene guardado su concepto, así que no puede distinguirse " +
                        "un pago de otro tipo de abono y no es posible emitir el comprobante.",
                        "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!string.Equals(tipo, "Pago", StringComparison.OrdinalIgnoreCase))
                {
                    XtraMessageBox.Show(this,
                        "El comprobante sólo se emite para movimientos de tipo Pago; " +
                        $"el seleccionado es «{tipo}».",
                        "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (mov.IdMovimiento <= 0)
                {
                    XtraMessageBox.Show(this,
                        "El renglón seleccionado no tiene un movimiento identificable en el libro, " +
                        "así que no hay asiento del cual emitir el comprobante.",
                        "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Last guard: the ledger entry fetched for this id must agree with the row before
                // anything is printed. CorrespondeAlRenglon shows its own message when it refuses.
                if (!CorrespondeAlRenglon(mov))
                    return;

                // Printing is delegated by ledger id, with this form passed as the owner window.
                ReciboPagoProveedorUi.Reimprimir(this, mov.IdMovimiento);
            }
            catch (Exception ex)
            {
                // Any exception from the checks or from printing ends up here, reported with the
                // supplier id as context.
                ErroresUi.Mostrar(this, "Proveedores.FrmEstadoCuentaProveedor.Reimprimir",
                    "No se pudo reimprimir el comprobante del pago.", ex,
                    $"IdProveedor={_idProveedor}");
            }
        }

        /// <summary>
        /// Confirma que el asiento que devolvió el motor corresponde de verdad al renglón
        /// que el operador eligió.
        /// </summary>
        private bool CorrespondeAlRenglon(MovimientoProveedor mov)
        {
            // Looks up the receipt entry on the supplier side for the row's ledger id.
            var asiento = ReciboPagoService.ObtenerPorMovimiento(
                ParteRecibo.Proveedor, mov.IdMovimiento);
            // When no entry is found this check does not block; the reprint call is left to deal
            // with that id.
            if (asiento is null)
                return true;

            // Amounts are compared exactly as decimals, and dates by calendar day only, so a
            // difference in time of day does not count as a mismatch.
            var mismoImporte = asiento.Importe == mov.Abono;
            var mismaFecha   = asiento.Fecha.Date == mov.Fecha.Date;
            // Names are compared trimmed and ignoring case, and a blank name on either side counts
            // as a match, so only two different non-empty names fail. For example, 'Norte ' and
            // 'norte' match, 'Norte' and '' match, and 'Norte' and 'Sur' do not.
            var mismoNombre  = string.Equals(
                asiento.ContraparteNombre.Trim(),
                (_edo?.NombreProveedor ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase)
                || asiento.ContraparteNombre.Trim().Length == 0
                || (_edo?.NombreProveedor ?? "").Trim().Length == 0;

            if (mismoImporte && mismaFecha && mismoNombre)
                return true;

            // The mismatch is logged with the amount, date and name from both sides before the
            // user is told, so the difference can still be traced after the dialog is closed.
            AppLogger.Error(
                $"[FrmEstadoCuentaProveedor] el movimiento {mov.IdMovimiento} del estado de cuenta del " +
                $"proveedor {_idProveedor} devolvió un comprobante que NO corresponde al renglón " +
                $"(renglón: {mov.Abono:N2} del {mov.Fecha:dd/MM/yyyy} de «{(_edo?.NombreProveedor ?? "").Trim()}»; " +
                $"asiento: {asiento.Importe:N2} del {asiento.Fecha:dd/MM/yyyy} de «{asiento.ContraparteNombre.Trim()}»). " +
                "No se imprime.");
            XtraMessageBox.Show(this,
                "El asiento que devolvió el sistema no corresponde al renglón seleccionado " +
                "(no coinciden el importe, la fecha o el titular), así que NO se imprime nada: el " +
                "comprobante habría mostrado cifras de otro movimiento.\n\n" +
                "Actualice el estado de cuenta e inténtelo de nuevo; si vuelve a ocurrir, repórtelo.",
                "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        #endregion Eventos de controles

        #region Métodos de carga y exportación

        /// <summary>
        /// La fila del estado de cuenta seleccionada en la rejilla. Valida la selección
        /// para que el usuario reciba un aviso del motivo si no hay nada que reimprimir, y
        /// devuelve null si no está seleccionado un renglón válido.
        /// </summary>
        private MovimientoProveedor? MovimientoSeleccionado()
        {
            // GetRow returns the bound MovimientoProveedor for a data row. For a group row, or
            // when no row has focus, the cast yields null, and the cases below tell the user which
            // of the two it was.
            var mov = view.GetRow(view.FocusedRowHandle) as MovimientoProveedor;
            if (mov is not null)
                return mov;

            if (view.IsGroupRow(view.FocusedRowHandle))
            {
                XtraMessageBox.Show(this,
                    "Está parado en un encabezado de grupo.\n\nSeleccione el RENGLÓN del pago cuyo " +
                    "comprobante desea reimprimir.",
                    "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            XtraMessageBox.Show(this,
                "Seleccione en la lista el movimiento cuyo comprobante desea reimprimir.",
                "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        /// <summary>
        /// Calcula el estado del proveedor para el periodo elegido y refresca el
        /// encabezado, las tarjetas y la rejilla. Sin ambas fechas, o con "Hasta" anterior
        /// a "Desde", avisa y no consulta.
        /// </summary>
        private async Task CargarAsync()
        {
            // Re-entry guard: Load and Actualizar are async void, so without it a second call made
            // while the first is awaiting would start a parallel query whose result could
            // overwrite the first.
            if (_consultando)
                return;

            // EditValue is null when a date editor has been cleared; the pattern match rejects
            // that case and any value that is not a DateTime.
            if (dteDesde.EditValue is not DateTime desdeRaw || dteHasta.EditValue is not DateTime hastaRaw)
            {
                XtraMessageBox.Show(this,
                    "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Actualizar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only the date parts are compared, so a Hasta equal to Desde is accepted as a one-day
            // period.
            if (hastaRaw.Date < desdeRaw.Date)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a " +
                    "presionar Actualizar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var desde = desdeRaw.Date;
            var hasta = hastaRaw.Date;
            // The scope lock is built once per query; its Restringido flag is read again below to
            // label the period.
            var candado = CandadoCxP.Armar();
            // State is reset before the await. _edo goes null so the exports and reprint cannot
            // use a statement from the previous period, and the buttons stay disabled until the
            // query ends.
            _consultando  = true;
            _edo          = null;
            btnActualizar.Enabled = false;
            HabilitarAcciones(false);
            UseWaitCursor = true;

            // Limpia lo que haya; el estado anterior no pertenece a esta consulta.
            grid.DataSource = null;
            lblPeriodo.Text = "—";
            _textoRejillaVacia = "Consultando el estado de cuenta del proveedor…";
            TarjetasSinDato("Consultando…");
            // Invalidate makes the grid repaint its empty-state text now that the text has
            // changed.
            view.Invalidate();

            try
            {
                // No ConfigureAwait is used, so in WinForms the continuation resumes on the UI
                // thread, where the controls below can be updated.
                EstadoCuentaProveedor? edo = await MovimientosProveedoresService.GenerarEstadoCuentaAsync(_idProveedor, candado, desde, hasta);
                // The window may have been closed while the query ran, and touching disposed
                // controls would throw, so the method stops here.
                if (IsDisposed)
                    return;

                // A null result is taken to mean the supplier was not found. The header and cards
                // are blanked and _edo stays null, so the finally block leaves the actions
                // disabled.
                if (edo is null)
                {
                    lblNombre.Text = string.Empty;
                    lblRfc.Text    = string.Empty;
                    lblPeriodo.Text = "—";
                    TarjetasSinDato("—");
                    Text = Titulo;
                    _textoRejillaVacia = "No se encontró el proveedor.";
                    XtraMessageBox.Show(this,
                        "No se encontró el proveedor en la base de datos; pudo haberse eliminado " +
                        "desde otra caja.\n\nCierre esta ventana y vuelva a consultar la lista de " +
                        "proveedores.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // _edo is set before the screen is filled, because the finally block decides from
                // it whether to enable the actions.
                _edo = edo;
                lblNombre.Text  = edo.NombreProveedor;
                lblRfc.Text     = DatosDeContacto(edo);
                // The label shows FechaCorte from the result, not the chosen Hasta date, and adds
                // a note when the actor's scope is restricted to their own stores.
                lblPeriodo.Text = $"Corte al {edo.FechaCorte:dd/MM/yyyy}" +
                                  (candado.Restringido ? "  ·  Solo sus tiendas" : "");
                Text            = $"Estado de cuenta — {edo.NombreProveedor}";

                PintarTarjetas(edo);

                _textoRejillaVacia = "No hay movimientos del proveedor en el periodo elegido.";
                // The movement list is bound directly, so the grid shows each row's SaldoAcumulado
                // as computed by the service. BestFitColumns then sizes the columns to the loaded
                // content.
                grid.DataSource = edo.Movimientos;
                view.BestFitColumns();
                return;
            }
            catch (Exception ex)
            {
                // Respaldo: jamás debe quedar una falla sólo en el log.
                if (IsDisposed)
                    return;

                // On failure nothing from the attempt is kept; clearing _edo and the grid keeps
                // the exports and reprint disabled.
                _edo           = null;
                grid.DataSource = null;
                TarjetasSinDato("No se pudo consultar");
                _textoRejillaVacia = "No se pudo consultar el estado de cuenta del proveedor.";
                view.Invalidate();

                // Mostrar reports the error with the period as context and returns a folio. The
                // folio is then placed in the grid's empty-state text, so the reference stays
                // visible after the dialog closes.
                var folio = ErroresUi.Mostrar(this, "Proveedores.FrmEstadoCuentaProveedor.Cargar",
                    "No se pudo consultar el estado de cuenta del proveedor.", ex,
                    $"IdProveedor={_idProveedor}; desde={desde:yyyy-MM-dd}; hasta={hasta:yyyy-MM-dd}");
                _textoRejillaVacia = "No se pudo consultar el estado de cuenta del proveedor " +
                                     $"(folio {folio}). Presione Actualizar para volver a intentarlo.";
                return;
            }
            finally
            {
                // This runs after success, a null result, an early return after disposal, or a
                // failure. _consultando is cleared in every case so Actualizar works again, while
                // controls are touched only if the form still exists.
                _consultando  = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnActualizar.Enabled = true;
                    // The actions are enabled only if this query left a statement in _edo.
                    HabilitarAcciones(_edo is not null);
                    view.Invalidate();
                }
            }
        }

        /// <summary>
        /// Habilita o deshabilita las exportaciones y la reimpresión según si hay un
        /// estado de cuenta que respaldar.
        /// </summary>
        private void HabilitarAcciones(bool hayEstado)
        {
            btnExportarCsv.Enabled   = hayEstado;
            btnExportarHtml.Enabled  = hayEstado;
            btnReimprimir.Enabled    = hayEstado;
        }

        /// <summary>
        /// La línea de contacto bajo el nombre: RFC y, separados por " · ", correo y
        /// teléfono sólo cuando no van vacíos, para no dejar separadores sueltos.
        /// </summary>
        private static string DatosDeContacto(EstadoCuentaProveedor edo)
        {
            // Builds the contact line from the RFC plus any non-blank email or phone. For example,
            // RFC X with a blank email and a phone of ' 555 ' gives 'RFC: X   ·   Tel: 555'.
            var sb = new StringBuilder("RFC: ").Append(edo.RFC);
            if (!string.IsNullOrWhiteSpace(edo.Email))
                sb.Append("   ·   ").Append(edo.Email.Trim());
            if (!string.IsNullOrWhiteSpace(edo.Telefono))
                sb.Append("   ·   Tel: ").Append(edo.Telefono.Trim());
            return sb.ToString();
        }

        /// <summary>
        /// Pone el mismo texto, en color neutro, en las 5 tarjetas de saldos.
        /// </summary>
        private void TarjetasSinDato(string texto)
        {
            // Used for the initial dash, the 'Consultando…' state and the error states; each call
            // also resets the value colour to neutral.
            foreach (var valor in new[] { lblSaldo, lblVencido, lblVigente, lblCargos, lblAbonos })
                PintarValor(valor, texto, IxriZo.Helpers.ColorSemantico.Neutro);
        }

        /// <summary>
        /// Pinta las 5 tarjetas con el resumen de saldos del estado de cuenta: subtítulo del
        /// Saldo actual con la moneda en la que se debe (o sin ella) y la
        /// columna "En su moneda" sólo se muestra si hay movimientos en otra moneda.
        /// </summary>
        private void PintarTarjetas(EstadoCuentaProveedor edo)
        {
            // Current and overdue balances are red, the not-yet-due balance and payments are
            // green, and charges are neutral. The HTML report shows the charges card in blue
            // instead.
            PintarValor(lblSaldo,    Dinero(edo.SaldoActual),   IxriZo.Helpers.ColorSemantico.Malo);
            PintarValor(lblVencido,  Dinero(edo.SaldoVencido),  IxriZo.Helpers.ColorSemantico.Malo);
            PintarValor(lblVigente,  Dinero(edo.SaldoVigente),  IxriZo.Helpers.ColorSemantico.Bueno);
            PintarValor(lblCargos,   Dinero(edo.TotalCargos),   IxriZo.Helpers.ColorSemantico.Neutro);
            PintarValor(lblAbonos,   Dinero(edo.TotalAbonos),   IxriZo.Helpers.ColorSemantico.Bueno);

            // An empty text from MonedaLibroProveedor.Texto leaves the plain title and clears the
            // tooltip. Any other text is appended after ' · ' and repeated in the tooltip.
            var monedaSaldos = MonedaLibroProveedor.Texto(edo.SaldosEnMoneda);
            lblSaldoTitulo.Text = monedaSaldos.Length > 0
                ? $"Saldo actual · {monedaSaldos}"
                : "Saldo actual";
            lblSaldoTitulo.ToolTip = monedaSaldos.Length > 0
                ? $"Lo que se debe en otra moneda: {monedaSaldos}"
                : string.Empty;

            // The 'En su moneda' column is hidden by default and shown only when at least one
            // movement has an ImporteMoneda. It is then placed right after Saldo acumulado, at
            // index 7 when that column sits at 6, which pushes the later columns one place to the
            // right.
            colImporteMoneda.Visible = edo.Movimientos.Any(m => m.ImporteMoneda.HasValue);
            if (colImporteMoneda.Visible)
                colImporteMoneda.VisibleIndex = colSaldoAcumulado.VisibleIndex + 1;
        }

        /// <summary>
        /// Texto y color de un LabelControl de tarjeta.
        /// </summary>
        private static void PintarValor(LabelControl valor, string texto, Color color)
        {
            // The UseForeColor option must be on, or the label keeps its default colour and
            // ignores Appearance.ForeColor.
            valor.Text = texto;
            valor.Appearance.ForeColor = color;
            valor.Appearance.Options.UseForeColor = true;
        }

        /// <summary>Formatea como moneda.</summary>
        private static string Dinero(decimal importe)
        {
            // In this custom format '$' is a literal and the separators come from the current
            // culture. Negative values get a leading minus, so -50 becomes -$50.00.
            return importe.ToString("$#,##0.00");
        }

        /// <summary>
        /// Pone en rojo el Cargo, en verde el Abono, y el Saldo acumulado
        /// según sea deudor (rojo) o a favor (verde).
        /// </summary>
        private void view_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
        {
            // Cells of group rows and other non-data rows keep their default drawing.
            if (view.GetRow(e.RowHandle) is not MovimientoProveedor mov)
                return;

            // Only non-zero charges and payments are coloured; zero amounts keep the default
            // colour.
            if (e.Column.FieldName == nameof(MovimientoProveedor.Cargo) &&
                mov.Cargo > 0m)
            {
                e.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Malo;
                return;
            }

            if (e.Column.FieldName == nameof(MovimientoProveedor.Abono) &&
                mov.Abono > 0m)
            {
                e.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Bueno;
                return;
            }

            if (e.Column.FieldName == nameof(MovimientoProveedor.SaldoAcumulado))
            {
                // A positive running balance is owed (red) and a negative one is in favour
                // (green); exactly zero keeps the default colour.
                if (mov.SaldoAcumulado > 0m)
                    e.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Malo;
                else if (mov.SaldoAcumulado < 0m)
                    e.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Bueno;
            }
        }

        /// <summary>
        /// Pide la carpeta y delega la exportación en
        /// <see cref="MovimientosProveedoresService.ExportarEstadoCuentaExcelAsync"/>; al terminar
        /// avisa con la ruta del archivo.
        /// </summary>
        private async Task ExportarCsvAsync()
        {
            // The statement is copied to a local first, so a reload that sets _edo to null during
            // the export cannot change what gets written.
            var edo = _edo;
            if (edo is null)
            {
                XtraMessageBox.Show(this,
                    "Primero consulte el estado de cuenta: todavía no hay nada que exportar.",
                    "Exportar CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new FolderBrowserDialog
            {
                Description       = "Elija la carpeta donde se guardará el archivo CSV",
                ShowNewFolderButton = true
            };
            // Cancelling the folder dialog ends the export without changing the button state.
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            // The button is disabled during the write so a double click cannot start a second
            // export.
            btnExportarCsv.Enabled = false;
            try
            {
                // The service writes the file in the chosen folder and returns the path shown in
                // the confirmation message.
                var ruta = await MovimientosProveedoresService.ExportarEstadoCuentaExcelAsync(edo, dlg.SelectedPath);
                if (IsDisposed)
                    return;

                XtraMessageBox.Show(this,
                    $"Archivo exportado:\n{ruta}",
                    "Exportar CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                    return;
                // Respaldo: jamás debe quedar una falla sólo en el log.
                ErroresUi.Mostrar(this, "Proveedores.FrmEstadoCuentaProveedor.ExportarCsv",
                    "No se pudo exportar el estado de cuenta del proveedor a CSV.", ex,
                    $"IdProveedor={_idProveedor}; carpeta={dlg.SelectedPath}");
            }
            finally
            {
                // Re-enabled only if a statement is still loaded and no query is running, since
                // either can change during the await.
                if (!IsDisposed)
                    btnExportarCsv.Enabled = _edo is not null && !_consultando;
            }
        }

        /// <summary>
        /// Pide el archivo destino, genera el informe HTML imprimible con el contenido del estado
        /// consultado y lo abre tras guardarlo.
        /// </summary>
        private async Task ExportarHtmlAsync()
        {
            var edo = _edo;
            if (edo is null)
            {
                XtraMessageBox.Show(this,
                    "Primero consulte el estado de cuenta: todavía no hay nada que exportar.",
                    "Exportar HTML", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Title    = "Guardar el estado de cuenta en HTML",
                Filter   = "HTML (*.html)|*.html",
                FileName = $"EdoCta_{NombreDeArchivo(edo.NombreProveedor)}_{HorarioSistema.Ahora().Date:yyyyMMdd}"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            btnExportarHtml.Enabled = false;
            try
            {
                // The HTML is built off the UI thread from the local copy; GenerarHtml is static
                // and touches no controls, which is what allows this.
                var html = await Task.Run(() => GenerarHtml(edo));
                // Encoding.UTF8 matches the charset declared in the page's meta tag.
                await File.WriteAllTextAsync(dlg.FileName, html, Encoding.UTF8);
                if (IsDisposed)
                    return;
            }
            catch (Exception ex)
            {
                // On a build or write failure the file is not opened. The button is re-enabled
                // here because the return below exits before the later finally block is reached.
                if (!IsDisposed)
                {
                    ErroresUi.Mostrar(this, "Proveedores.FrmEstadoCuentaProveedor.ExportarHtml",
                        "No se pudo exportar el estado de cuenta del proveedor a HTML.", ex,
                        $"IdProveedor={_idProveedor}; archivo={dlg.FileName}");
                    btnExportarHtml.Enabled = _edo is not null && !_consultando;
                }
                return;
            }

            try
            {
                // UseShellExecute hands the path to the shell, which opens it with the program
                // associated with .html files.
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The file already exists at this point, so the message includes its path even
                // though opening it failed.
                ErroresUi.Mostrar(this, "Proveedores.FrmEstadoCuentaProveedor.AbrirHtml",
                    "El estado de cuenta se guardó en «" + dlg.FileName +
                    "», pero no se pudo abrir.", ex,
                    $"IdProveedor={_idProveedor}");
            }
            finally
            {
                btnExportarHtml.Enabled = _edo is not null && !_consultando;
            }
        }

        /// <summary>
        /// Deja el nombre del proveedor sin espacios ni caracteres inválidos para usarlo como
        /// nombre de archivo sugerido.
        /// </summary>
        private static string NombreDeArchivo(string nombre)
        {
            // Each character is copied, with spaces and characters the platform rejects in file
            // names replaced by '_'. For example, ' Mi Proveedor S/A ' is trimmed and becomes
            // 'Mi_Proveedor_S_A'.
            var sb = new StringBuilder(nombre.Length);
            var invalidos = Path.GetInvalidFileNameChars();
            foreach (var c in nombre.Trim())
                sb.Append(c == ' ' || Array.IndexOf(invalidos, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Arma el informe HTML imprimible: encabezado con el proveedor, tarjetas de saldos y la
        /// tabla de movimientos con una columna de saldo acumulado. No corre consultas: recibe
        /// el EstadoCuentaProveedor ya calculado.
        /// </summary>
        private static string GenerarHtml(EstadoCuentaProveedor edo)
        {
            var sb = new StringBuilder();
            // Styles are placed inline in the head so the single saved file renders without any
            // other resources.
            sb.AppendLine("<!DOCTYPE html><html lang='es'><head><meta charset='UTF-8'>");
            sb.AppendLine("<title>Estado de cuenta del proveedor</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;font-size:11px;color:#222;margin:20px;}");
            sb.AppendLine(".header{background:#0064b4;color:white;padding:12px 16px;border-radius:4px 4px 0 0;}");
            sb.AppendLine(".header h2{margin:0;font-size:16px;} .header p{margin:2px 0;font-size:10px;}");
            sb.AppendLine(".tarjetas{display:flex;gap:10px;padding:10px;background:#f5f7fa;}");
            sb.AppendLine(".tarjeta{background:white;border:1px solid #dde;border-radius:4px;padding:8px 14px;min-width:140px;}");
            sb.AppendLine(".tarjeta .tit{font-size:9px;color:#888;text-transform:uppercase;}");
            sb.AppendLine(".tarjeta .val{font-size:15px;font-weight:bold;}");
            sb.AppendLine(".rojo{color:#dc1414;} .verde{color:#009650;} .azul{color:#0064b4;}");
            sb.AppendLine("table{width:100%;border-collapse:collapse;margin-top:10px;}");
            sb.AppendLine("th{background:#0064b4;color:white;padding:5px 8px;text-align:left;font-size:10px;}");
            sb.AppendLine("td{padding:4px 8px;border-bottom:1px solid #eee;font-size:10px;}");
            sb.AppendLine(".cargo{color:#c00;} .abono{color:#080;}");
            sb.AppendLine(".footer{margin-top:20px;padding:10px;background:#f5f7fa;font-size:9px;color:#666;border-top:2px solid #0064b4;}");
            sb.AppendLine("</style></head><body>");

            // Encabezado del proveedor
            sb.AppendLine("<div class='header'>");
            // Every text that comes from the statement passes through H before it is placed in the
            // markup.
            sb.AppendLine($"<h2>Estado de cuenta — {H(edo.NombreProveedor)}</h2>");
            // Unlike the on-screen contact line, a blank email or phone is still printed with its
            // label.
            sb.AppendLine($"<p>RFC: {H(edo.RFC)} | Correo: {H(edo.Email)} | Tel: {H(edo.Telefono)}</p>");
            sb.AppendLine($"<p>Corte al: <strong>{edo.FechaCorte:dd/MM/yyyy}</strong></p>");
            sb.AppendLine("</div>");

            // Tarjetas de saldos
            sb.AppendLine("<div class='tarjetas'>");
            Tarjeta(sb, "Saldo actual",   Dinero(edo.SaldoActual),   "rojo");
            Tarjeta(sb, "Saldo vencido",  Dinero(edo.SaldoVencido),  "rojo");
            Tarjeta(sb, "Saldo vigente",  Dinero(edo.SaldoVigente),  "verde");
            Tarjeta(sb, "Total de cargos", Dinero(edo.TotalCargos),  "azul");
            Tarjeta(sb, "Total de abonos", Dinero(edo.TotalAbonos),  "verde");
            sb.AppendLine("</div>");

            // Tabla de movimientos con saldo acumulado arrancando en "Saldo anterior"
            sb.AppendLine("<table><thead><tr>");
            // The column headers are fixed literals, so they are not encoded.
            foreach (var col in new[] { "Fecha", "Tipo", "Concepto", "Forma de pago",
                                        "Cargo", "Abono", "Saldo acumulado",
                                        "Referencia", "Observaciones" })
            {
                sb.AppendLine($"<th>{col}</th>");
            }
            sb.AppendLine("</tr></thead><tbody>");

            // The report recomputes the running balance itself: it starts from SaldoAnterior and
            // adds Cargo minus Abono for each movement in list order, instead of reading each
            // row's SaldoAcumulado. For example, an opening 100 plus a 50 charge gives 150, and a
            // 200 payment then gives -50, shown in the payment colour.
            var acumulado = edo.SaldoAnterior;
            // The opening row spans the six columns before the balance. Here a zero opening
            // balance gets the charge class, while in the movement rows below a zero gets the
            // payment class.
            sb.AppendLine($"<tr><td colspan='6'><em>Saldo anterior</em></td>" +
                          $"<td class='{(acumulado >= 0m ? "cargo" : "abono")}'><strong>{Dinero(acumulado)}</strong></td>" +
                          $"<td colspan='2'></td></tr>");

            foreach (var m in edo.Movimientos)
            {
                acumulado += m.Cargo - m.Abono;
                sb.AppendLine("<tr>");
                sb.AppendLine($"<td>{m.Fecha:dd/MM/yyyy}</td>");
                sb.AppendLine($"<td>{H(m.TipoMovimiento)}</td>");
                sb.AppendLine($"<td>{H(m.Concepto)}</td>");
                sb.AppendLine($"<td>{H(m.FormaPago)}</td>");
                // Zero amounts print as empty cells instead of $0.00.
                sb.AppendLine($"<td class='cargo'>{(m.Cargo > 0m ? Dinero(m.Cargo) : "")}</td>");
                sb.AppendLine($"<td class='abono'>{(m.Abono > 0m ? Dinero(m.Abono) : "")}</td>");
                sb.AppendLine($"<td class='{(acumulado > 0m ? "cargo" : "abono")}'><strong>{Dinero(acumulado)}</strong></td>");
                sb.AppendLine($"<td>{H(m.Referencia)}</td>");
                sb.AppendLine($"<td>{H(m.Observaciones)}</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody></table>");

            // Pie
            sb.AppendLine("<div class='footer'>");
            // The footer shows when the file was generated, taken from HorarioSistema, which is
            // separate from the statement's cut-off date.
            sb.AppendLine($"<strong>Documento generado el {HorarioSistema.Ahora():dd/MM/yyyy HH:mm}</strong>");
            sb.AppendLine("</div>");

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Codifica para HTML un texto que viene de la base de datos; convierte
        /// los caracteres que el navegador interpretaría como marcado (&lt;, &gt;, &amp;…) en sus
        /// entidades, de modo que un nombre con comillas o marcadores no rompa el informe
        /// ni se interprete como código.
        /// </summary>
        private static string H(string? texto) => WebUtility.HtmlEncode(texto ?? string.Empty);

        /// <summary>
        /// Añade a <paramref name="sb"/> una tarjetita del informe impreso con su título, valor
        /// y clase de color (rojo, verde o azul).
        /// </summary>
        private static void Tarjeta(StringBuilder sb, string titulo, string valor, string clase)
        {
            // Title and value are inserted without encoding; the only callers pass fixed titles
            // and Dinero output.
            sb.AppendLine($"<div class='tarjeta'><div class='tit'>{titulo}</div>" +
                          $"<div class='val {clase}'>{valor}</div></div>");
        }

        #endregion Métodos de carga y exportación

        #region Diseñador

        /// <summary>
        /// Designer-managed container that Dispose releases together with the form.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel tlpEncabezado = null!;
        private LabelControl lblNombre = null!;
        private LabelControl lblPeriodo = null!;
        private LabelControl lblRfc = null!;
        private FlowLayoutPanel flpTarjetas = null!;
        private Panel pnlTarjetaSaldo = null!;
        private LabelControl lblSaldo = null!;
        private LabelControl lblSaldoTitulo = null!;
        private Panel pnlTarjetaVencido = null!;
        private LabelControl lblVencido = null!;
        private LabelControl lblVencidoTitulo = null!;
        private Panel pnlTarjetaVigente = null!;
        private LabelControl lblVigente = null!;
        private LabelControl lblVigenteTitulo = null!;
        private Panel pnlTarjetaCargos = null!;
        private LabelControl lblCargos = null!;
        private LabelControl lblCargosTitulo = null!;
        private Panel pnlTarjetaAbonos = null!;
        private LabelControl lblAbonos = null!;
        private LabelControl lblAbonosTitulo = null!;
        private TableLayoutPanel tlpFiltros = null!;
        private LabelControl lblDesde = null!;
        private DateEdit dteDesde = null!;
        private LabelControl lblHasta = null!;
        private DateEdit dteHasta = null!;
        private SimpleButton btnActualizar = null!;
        private GridControl grid = null!;
        private GridView view = null!;
        private GridColumn colFecha = null!;
        private GridColumn colTipo = null!;
        private GridColumn colConcepto = null!;
        private GridColumn colFormaPago = null!;
        private GridColumn colCargo = null!;
        private GridColumn colAbono = null!;
        private GridColumn colSaldoAcumulado = null!;
        private GridColumn colReferencia = null!;
        private GridColumn colUuid = null!;
        /// <summary>
        /// Hidden at start; PintarTarjetas makes it visible when any movement carries an amount in
        /// another currency.
        /// </summary>
        private GridColumn colImporteMoneda = null!;
        private GridColumn colObservaciones = null!;
        private FlowLayoutPanel flpBotones = null!;
        private SimpleButton btnExportarCsv = null!;
        private SimpleButton btnExportarHtml = null!;
        private SimpleButton btnReimprimir = null!;
        private SimpleButton btnCerrar = null!;

        /// <summary>
        /// Releases the components container only on explicit disposal, then lets the base form
        /// dispose its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control and suspends layout while configuring them. The header, cards and
        /// filter bar are docked at the top, the buttons at the bottom, and the grid fills the
        /// rest. It wires the card paint, grid drawing, button and Load events, and makes
        /// Actualizar the Enter button and Cerrar the Escape button. The export and reprint buttons
        /// start disabled.
        /// </summary>
        private void InitializeComponent()
        {
            tlpEncabezado = new TableLayoutPanel();
            lblNombre = new LabelControl();
            lblPeriodo = new LabelControl();
            lblRfc = new LabelControl();
            flpTarjetas = new FlowLayoutPanel();
            pnlTarjetaSaldo = new Panel();
            lblSaldo = new LabelControl();
            lblSaldoTitulo = new LabelControl();
            pnlTarjetaVencido = new Panel();
            lblVencido = new LabelControl();
            lblVencidoTitulo = new LabelControl();
            pnlTarjetaVigente = new Panel();
            lblVigente = new LabelControl();
            lblVigenteTitulo = new LabelControl();
            pnlTarjetaCargos = new Panel();
            lblCargos = new LabelControl();
            lblCargosTitulo = new LabelControl();
            pnlTarjetaAbonos = new Panel();
            lblAbonos = new LabelControl();
            lblAbonosTitulo = new LabelControl();
            tlpFiltros = new TableLayoutPanel();
            lblDesde = new LabelControl();
            dteDesde = new DateEdit();
            lblHasta = new LabelControl();
            dteHasta = new DateEdit();
            btnActualizar = new SimpleButton();
            grid = new GridControl();
            view = new GridView();
            colFecha = new GridColumn();
            colTipo = new GridColumn();
            colConcepto = new GridColumn();
            colFormaPago = new GridColumn();
            colCargo = new GridColumn();
            colAbono = new GridColumn();
            colSaldoAcumulado = new GridColumn();
            colReferencia = new GridColumn();
            colUuid = new GridColumn();
            colImporteMoneda = new GridColumn();
            colObservaciones = new GridColumn();
            flpBotones = new FlowLayoutPanel();
            btnExportarCsv = new SimpleButton();
            btnExportarHtml = new SimpleButton();
            btnReimprimir = new SimpleButton();
            btnCerrar = new SimpleButton();
            tlpEncabezado.SuspendLayout();
            flpTarjetas.SuspendLayout();
            pnlTarjetaSaldo.SuspendLayout();
            pnlTarjetaVencido.SuspendLayout();
            pnlTarjetaVigente.SuspendLayout();
            pnlTarjetaCargos.SuspendLayout();
            pnlTarjetaAbonos.SuspendLayout();
            tlpFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpEncabezado
            //
            tlpEncabezado.ColumnCount = 2;
            tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpEncabezado.Controls.Add(lblNombre, 0, 0);
            tlpEncabezado.Controls.Add(lblPeriodo, 1, 0);
            tlpEncabezado.Controls.Add(lblRfc, 0, 1);
            tlpEncabezado.Dock = DockStyle.Top;
            tlpEncabezado.Name = "tlpEncabezado";
            tlpEncabezado.Padding = new Padding(10, 4, 10, 4);
            tlpEncabezado.RowCount = 2;
            tlpEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            tlpEncabezado.Size = new Size(1000, 60);
            tlpEncabezado.TabIndex = 4;
            //
            // lblNombre
            //
            lblNombre.Appearance.FontSizeDelta = 4;
            lblNombre.Appearance.FontStyleDelta = FontStyle.Bold;
            lblNombre.Appearance.Options.UseFont = true;
            lblNombre.Appearance.Options.UseTextOptions = true;
            lblNombre.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblNombre.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblNombre.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblNombre.AutoSizeMode = LabelAutoSizeMode.None;
            lblNombre.Dock = DockStyle.Fill;
            lblNombre.Margin = new Padding(3, 0, 3, 0);
            lblNombre.Name = "lblNombre";
            lblNombre.Size = new Size(830, 30);
            lblNombre.TabIndex = 0;
            //
            // lblPeriodo
            //
            lblPeriodo.Anchor = AnchorStyles.Right;
            lblPeriodo.Appearance.FontStyleDelta = FontStyle.Italic;
            lblPeriodo.Appearance.Options.UseFont = true;
            lblPeriodo.Margin = new Padding(12, 0, 3, 0);
            lblPeriodo.Name = "lblPeriodo";
            lblPeriodo.TabIndex = 1;
            lblPeriodo.Text = "—";
            //
            // lblRfc
            //
            lblRfc.Appearance.Options.UseTextOptions = true;
            lblRfc.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblRfc.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblRfc.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblRfc.AutoSizeMode = LabelAutoSizeMode.None;
            lblRfc.Dock = DockStyle.Fill;
            lblRfc.Margin = new Padding(3, 0, 3, 0);
            lblRfc.Name = "lblRfc";
            lblRfc.Size = new Size(830, 22);
            lblRfc.TabIndex = 2;
            //
            // flpTarjetas
            //
            flpTarjetas.AutoSize = true;
            flpTarjetas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpTarjetas.Controls.Add(pnlTarjetaSaldo);
            flpTarjetas.Controls.Add(pnlTarjetaVencido);
            flpTarjetas.Controls.Add(pnlTarjetaVigente);
            flpTarjetas.Controls.Add(pnlTarjetaCargos);
            flpTarjetas.Controls.Add(pnlTarjetaAbonos);
            flpTarjetas.Dock = DockStyle.Top;
            flpTarjetas.Name = "flpTarjetas";
            flpTarjetas.Padding = new Padding(8, 5, 8, 5);
            flpTarjetas.Size = new Size(1000, 68);
            flpTarjetas.TabIndex = 3;
            //
            // pnlTarjetaSaldo
            //
            pnlTarjetaSaldo.Controls.Add(lblSaldo);
            pnlTarjetaSaldo.Controls.Add(lblSaldoTitulo);
            pnlTarjetaSaldo.Margin = new Padding(2, 3, 8, 3);
            pnlTarjetaSaldo.Name = "pnlTarjetaSaldo";
            pnlTarjetaSaldo.Padding = new Padding(6, 3, 6, 3);
            pnlTarjetaSaldo.Size = new Size(184, 52);
            pnlTarjetaSaldo.TabIndex = 0;
            pnlTarjetaSaldo.Paint += Tarjeta_Paint;
            //
            // lblSaldo
            //
            lblSaldo.Appearance.FontSizeDelta = 2;
            lblSaldo.Appearance.FontStyleDelta = FontStyle.Bold;
            lblSaldo.Appearance.Options.UseFont = true;
            lblSaldo.Appearance.Options.UseTextOptions = true;
            lblSaldo.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblSaldo.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblSaldo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblSaldo.AutoSizeMode = LabelAutoSizeMode.None;
            lblSaldo.Dock = DockStyle.Fill;
            lblSaldo.Name = "lblSaldo";
            lblSaldo.Size = new Size(172, 28);
            lblSaldo.TabIndex = 1;
            lblSaldo.Text = "—";
            //
            // lblSaldoTitulo
            //
            lblSaldoTitulo.Appearance.FontSizeDelta = -1;
            lblSaldoTitulo.Appearance.Options.UseFont = true;
            lblSaldoTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblSaldoTitulo.Dock = DockStyle.Top;
            lblSaldoTitulo.Name = "lblSaldoTitulo";
            lblSaldoTitulo.Size = new Size(172, 18);
            lblSaldoTitulo.TabIndex = 0;
            lblSaldoTitulo.Text = "Saldo actual";
            //
            // pnlTarjetaVencido
            //
            pnlTarjetaVencido.Controls.Add(lblVencido);
            pnlTarjetaVencido.Controls.Add(lblVencidoTitulo);
            pnlTarjetaVencido.Margin = new Padding(2, 3, 8, 3);
            pnlTarjetaVencido.Name = "pnlTarjetaVencido";
            pnlTarjetaVencido.Padding = new Padding(6, 3, 6, 3);
            pnlTarjetaVencido.Size = new Size(184, 52);
            pnlTarjetaVencido.TabIndex = 1;
            pnlTarjetaVencido.Paint += Tarjeta_Paint;
            //
            // lblVencido
            //
            lblVencido.Appearance.FontSizeDelta = 2;
            lblVencido.Appearance.FontStyleDelta = FontStyle.Bold;
            lblVencido.Appearance.Options.UseFont = true;
            lblVencido.Appearance.Options.UseTextOptions = true;
            lblVencido.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblVencido.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblVencido.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblVencido.AutoSizeMode = LabelAutoSizeMode.None;
            lblVencido.Dock = DockStyle.Fill;
            lblVencido.Name = "lblVencido";
            lblVencido.Size = new Size(172, 28);
            lblVencido.TabIndex = 1;
            lblVencido.Text = "—";
            //
            // lblVencidoTitulo
            //
            lblVencidoTitulo.Appearance.FontSizeDelta = -1;
            lblVencidoTitulo.Appearance.Options.UseFont = true;
            lblVencidoTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblVencidoTitulo.Dock = DockStyle.Top;
            lblVencidoTitulo.Name = "lblVencidoTitulo";
            lblVencidoTitulo.Size = new Size(172, 18);
            lblVencidoTitulo.TabIndex = 0;
            lblVencidoTitulo.Text = "Saldo vencido";
            //
            // pnlTarjetaVigente
            //
            pnlTarjetaVigente.Controls.Add(lblVigente);
            pnlTarjetaVigente.Controls.Add(lblVigenteTitulo);
            pnlTarjetaVigente.Margin = new Padding(2, 3, 8, 3);
            pnlTarjetaVigente.Name = "pnlTarjetaVigente";
            pnlTarjetaVigente.Padding = new Padding(6, 3, 6, 3);
            pnlTarjetaVigente.Size = new Size(184, 52);
            pnlTarjetaVigente.TabIndex = 2;
            pnlTarjetaVigente.Paint += Tarjeta_Paint;
            //
            // lblVigente
            //
            lblVigente.Appearance.FontSizeDelta = 2;
            lblVigente.Appearance.FontStyleDelta = FontStyle.Bold;
            lblVigente.Appearance.Options.UseFont = true;
            lblVigente.Appearance.Options.UseTextOptions = true;
            lblVigente.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblVigente.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblVigente.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblVigente.AutoSizeMode = LabelAutoSizeMode.None;
            lblVigente.Dock = DockStyle.Fill;
            lblVigente.Name = "lblVigente";
            lblVigente.Size = new Size(172, 28);
            lblVigente.TabIndex = 1;
            lblVigente.Text = "—";
            //
            // lblVigenteTitulo
            //
            lblVigenteTitulo.Appearance.FontSizeDelta = -1;
            lblVigenteTitulo.Appearance.Options.UseFont = true;
            lblVigenteTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblVigenteTitulo.Dock = DockStyle.Top;
            lblVigenteTitulo.Name = "lblVigenteTitulo";
            lblVigenteTitulo.Size = new Size(172, 18);
            lblVigenteTitulo.TabIndex = 0;
            lblVigenteTitulo.Text = "Saldo vigente";
            //
            // pnlTarjetaCargos
            //
            pnlTarjetaCargos.Controls.Add(lblCargos);
            pnlTarjetaCargos.Controls.Add(lblCargosTitulo);
            pnlTarjetaCargos.Margin = new Padding(2, 3, 8, 3);
            pnlTarjetaCargos.Name = "pnlTarjetaCargos";
            pnlTarjetaCargos.Padding = new Padding(6, 3, 6, 3);
            pnlTarjetaCargos.Size = new Size(184, 52);
            pnlTarjetaCargos.TabIndex = 3;
            pnlTarjetaCargos.Paint += Tarjeta_Paint;
            //
            // lblCargos
            //
            lblCargos.Appearance.FontSizeDelta = 2;
            lblCargos.Appearance.FontStyleDelta = FontStyle.Bold;
            lblCargos.Appearance.Options.UseFont = true;
            lblCargos.Appearance.Options.UseTextOptions = true;
            lblCargos.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblCargos.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblCargos.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblCargos.AutoSizeMode = LabelAutoSizeMode.None;
            lblCargos.Dock = DockStyle.Fill;
            lblCargos.Name = "lblCargos";
            lblCargos.Size = new Size(172, 28);
            lblCargos.TabIndex = 1;
            lblCargos.Text = "—";
            //
            // lblCargosTitulo
            //
            lblCargosTitulo.Appearance.FontSizeDelta = -1;
            lblCargosTitulo.Appearance.Options.UseFont = true;
            lblCargosTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblCargosTitulo.Dock = DockStyle.Top;
            lblCargosTitulo.Name = "lblCargosTitulo";
            lblCargosTitulo.Size = new Size(172, 18);
            lblCargosTitulo.TabIndex = 0;
            lblCargosTitulo.Text = "Total de cargos";
            //
            // pnlTarjetaAbonos
            //
            pnlTarjetaAbonos.Controls.Add(lblAbonos);
            pnlTarjetaAbonos.Controls.Add(lblAbonosTitulo);
            pnlTarjetaAbonos.Margin = new Padding(2, 3, 8, 3);
            pnlTarjetaAbonos.Name = "pnlTarjetaAbonos";
            pnlTarjetaAbonos.Padding = new Padding(6, 3, 6, 3);
            pnlTarjetaAbonos.Size = new Size(184, 52);
            pnlTarjetaAbonos.TabIndex = 4;
            pnlTarjetaAbonos.Paint += Tarjeta_Paint;
            //
            // lblAbonos
            //
            lblAbonos.Appearance.FontSizeDelta = 2;
            lblAbonos.Appearance.FontStyleDelta = FontStyle.Bold;
            lblAbonos.Appearance.Options.UseFont = true;
            lblAbonos.Appearance.Options.UseTextOptions = true;
            lblAbonos.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblAbonos.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblAbonos.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblAbonos.AutoSizeMode = LabelAutoSizeMode.None;
            lblAbonos.Dock = DockStyle.Fill;
            lblAbonos.Name = "lblAbonos";
            lblAbonos.Size = new Size(172, 28);
            lblAbonos.TabIndex = 1;
            lblAbonos.Text = "—";
            //
            // lblAbonosTitulo
            //
            lblAbonosTitulo.Appearance.FontSizeDelta = -1;
            lblAbonosTitulo.Appearance.Options.UseFont = true;
            lblAbonosTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblAbonosTitulo.Dock = DockStyle.Top;
            lblAbonosTitulo.Name = "lblAbonosTitulo";
            lblAbonosTitulo.Size = new Size(172, 18);
            lblAbonosTitulo.TabIndex = 0;
            lblAbonosTitulo.Text = "Total de abonos";
            //
            // tlpFiltros
            //
            tlpFiltros.ColumnCount = 6;
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126f));
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126f));
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpFiltros.Controls.Add(lblDesde, 0, 0);
            tlpFiltros.Controls.Add(dteDesde, 1, 0);
            tlpFiltros.Controls.Add(lblHasta, 2, 0);
            tlpFiltros.Controls.Add(dteHasta, 3, 0);
            tlpFiltros.Controls.Add(btnActualizar, 4, 0);
            tlpFiltros.Dock = DockStyle.Top;
            tlpFiltros.Name = "tlpFiltros";
            tlpFiltros.Padding = new Padding(6, 3, 6, 3);
            tlpFiltros.RowCount = 1;
            tlpFiltros.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpFiltros.Size = new Size(1000, 40);
            tlpFiltros.TabIndex = 0;
            //
            // lblDesde
            //
            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";
            //
            // dteDesde
            //
            dteDesde.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            dteDesde.EditValue = null;
            dteDesde.Name = "dteDesde";
            dteDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dteDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dteDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dteDesde.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dteDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dteDesde.Properties.EditFormat.FormatType = FormatType.DateTime;
            dteDesde.Size = new Size(120, 20);
            dteDesde.TabIndex = 1;
            //
            // lblHasta
            //
            lblHasta.Anchor = AnchorStyles.Left;
            lblHasta.Margin = new Padding(12, 3, 3, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 2;
            lblHasta.Text = "Hasta:";
            //
            // dteHasta
            //
            dteHasta.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            dteHasta.EditValue = null;
            dteHasta.Name = "dteHasta";
            dteHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dteHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dteHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dteHasta.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dteHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dteHasta.Properties.EditFormat.FormatType = FormatType.DateTime;
            dteHasta.Size = new Size(120, 20);
            dteHasta.TabIndex = 3;
            //
            // btnActualizar
            //
            btnActualizar.Anchor = AnchorStyles.Left;
            btnActualizar.Margin = new Padding(12, 3, 3, 3);
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(100, 28);
            btnActualizar.TabIndex = 4;
            btnActualizar.Text = "Actualizar";
            btnActualizar.Click += BtnActualizar_Click;
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new BaseView[] { view });
            //
            // view
            //
            view.Columns.AddRange(new GridColumn[] {
                colFecha, colTipo, colConcepto, colFormaPago, colCargo, colAbono,
                colSaldoAcumulado, colReferencia, colImporteMoneda, colObservaciones, colUuid });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.EnableAppearanceEvenRow = true;
            view.OptionsView.ShowGroupPanel = false;
            view.RowHeight = 22;
            view.CustomDrawCell += view_CustomDrawCell;
            view.CustomDrawEmptyForeground += view_CustomDrawEmptyForeground;
            //
            // colFecha
            //
            colFecha.Caption = "Fecha";
            colFecha.DisplayFormat.FormatString = "dd/MM/yyyy";
            colFecha.DisplayFormat.FormatType = FormatType.DateTime;
            colFecha.FieldName = "Fecha";
            colFecha.Name = "colFecha";
            colFecha.Visible = true;
            colFecha.VisibleIndex = 0;
            colFecha.Width = 80;
            //
            // colTipo
            //
            colTipo.Caption = "Tipo";
            colTipo.FieldName = "TipoMovimiento";
            colTipo.Name = "colTipo";
            colTipo.Visible = true;
            colTipo.VisibleIndex = 1;
            colTipo.Width = 65;
            //
            // colConcepto
            //
            colConcepto.Caption = "Concepto";
            colConcepto.FieldName = "Concepto";
            colConcepto.Name = "colConcepto";
            colConcepto.Visible = true;
            colConcepto.VisibleIndex = 2;
            colConcepto.Width = 110;
            //
            // colFormaPago
            //
            colFormaPago.Caption = "Forma de pago";
            colFormaPago.FieldName = "FormaPago";
            colFormaPago.Name = "colFormaPago";
            colFormaPago.Visible = true;
            colFormaPago.VisibleIndex = 3;
            colFormaPago.Width = 100;
            //
            // colCargo
            //
            colCargo.Caption = "Cargo";
            colCargo.DisplayFormat.FormatType = FormatType.Numeric;
            colCargo.FieldName = "Cargo";
            colCargo.Name = "colCargo";
            colCargo.Visible = true;
            colCargo.VisibleIndex = 4;
            colCargo.Width = 90;
            //
            // colAbono
            //
            colAbono.Caption = "Abono";
            colAbono.DisplayFormat.FormatType = FormatType.Numeric;
            colAbono.FieldName = "Abono";
            colAbono.Name = "colAbono";
            colAbono.Visible = true;
            colAbono.VisibleIndex = 5;
            colAbono.Width = 90;
            //
            // colSaldoAcumulado
            //
            colSaldoAcumulado.Caption = "Saldo acumulado";
            colSaldoAcumulado.DisplayFormat.FormatType = FormatType.Numeric;
            colSaldoAcumulado.FieldName = "SaldoAcumulado";
            colSaldoAcumulado.Name = "colSaldoAcumulado";
            colSaldoAcumulado.Visible = true;
            colSaldoAcumulado.VisibleIndex = 6;
            colSaldoAcumulado.Width = 110;
            //
            // colReferencia
            //
            colReferencia.Caption = "Referencia";
            colReferencia.FieldName = "Referencia";
            colReferencia.Name = "colReferencia";
            colReferencia.Visible = true;
            colReferencia.VisibleIndex = 7;
            colReferencia.Width = 100;
            //
            // colImporteMoneda
            //
            colImporteMoneda.Caption = "En su moneda";
            colImporteMoneda.FieldName = "ImporteMonedaTexto";
            colImporteMoneda.Name = "colImporteMoneda";
            colImporteMoneda.OptionsColumn.AllowEdit = false;
            colImporteMoneda.Width = 110;
            //
            // colObservaciones
            //
            colObservaciones.Caption = "Observaciones";
            colObservaciones.FieldName = "Observaciones";
            colObservaciones.Name = "colObservaciones";
            colObservaciones.Visible = true;
            colObservaciones.VisibleIndex = 8;
            colObservaciones.Width = 160;
            //
            // colUuid
            //
            colUuid.Caption = "Folio fiscal (UUID)";
            colUuid.FieldName = "Uuid";
            colUuid.Name = "colUuid";
            colUuid.OptionsColumn.AllowEdit = false;
            colUuid.Visible = true;
            colUuid.VisibleIndex = 9;
            colUuid.Width = 260;
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnExportarCsv);
            flpBotones.Controls.Add(btnExportarHtml);
            flpBotones.Controls.Add(btnReimprimir);
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(6, 5, 6, 5);
            flpBotones.TabIndex = 2;
            //
            // btnExportarCsv
            //
            btnExportarCsv.Enabled = false;
            btnExportarCsv.Name = "btnExportarCsv";
            btnExportarCsv.Size = new Size(120, 30);
            btnExportarCsv.TabIndex = 0;
            btnExportarCsv.Text = "Exportar CSV";
            btnExportarCsv.ToolTip = "Guarda el estado de cuenta consultado en un archivo CSV";
            btnExportarCsv.Click += BtnExportarCsv_Click;
            //
            // btnExportarHtml
            //
            btnExportarHtml.Enabled = false;
            btnExportarHtml.Name = "btnExportarHtml";
            btnExportarHtml.Size = new Size(120, 30);
            btnExportarHtml.TabIndex = 1;
            btnExportarHtml.Text = "Exportar HTML";
            btnExportarHtml.ToolTip = "Guarda el estado de cuenta consultado como página HTML y la abre";
            btnExportarHtml.Click += BtnExportarHtml_Click;
            //
            // btnReimprimir
            //
            btnReimprimir.Enabled = false;
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new Size(180, 30);
            btnReimprimir.TabIndex = 2;
            btnReimprimir.Text = "Reimprimir comprobante";
            btnReimprimir.ToolTip = "Vuelve a imprimir el comprobante del pago seleccionado en la lista";
            btnReimprimir.Click += BtnReimprimir_Click;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 30);
            btnCerrar.TabIndex = 3;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += BtnCerrar_Click;
            //
            // FrmEstadoCuentaProveedor
            //
            AcceptButton = btnActualizar;
            CancelButton = btnCerrar;
            ClientSize = new Size(1000, 601);
            Controls.Add(grid);
            Controls.Add(flpBotones);
            Controls.Add(tlpFiltros);
            Controls.Add(flpTarjetas);
            Controls.Add(tlpEncabezado);
            MinimumSize = new Size(640, 420);
            Name = "FrmEstadoCuentaProveedor";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            Load += FrmEstadoCuentaProveedor_Load;
            tlpEncabezado.ResumeLayout(false);
            tlpEncabezado.PerformLayout();
            pnlTarjetaSaldo.ResumeLayout(false);
            pnlTarjetaSaldo.PerformLayout();
            pnlTarjetaVencido.ResumeLayout(false);
            pnlTarjetaVencido.PerformLayout();
            pnlTarjetaVigente.ResumeLayout(false);
            pnlTarjetaVigente.PerformLayout();
            pnlTarjetaCargos.ResumeLayout(false);
            pnlTarjetaCargos.PerformLayout();
            pnlTarjetaAbonos.ResumeLayout(false);
            pnlTarjetaAbonos.PerformLayout();
            flpTarjetas.ResumeLayout(false);
            flpTarjetas.PerformLayout();
            tlpFiltros.ResumeLayout(false);
            tlpFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Diseñador
    }
}
