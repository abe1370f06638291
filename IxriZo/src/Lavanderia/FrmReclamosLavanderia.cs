/*
 * Shows the laundry's claims, either only the pending ones or every claim in a date range, and
 * lets the user raise, resolve or cancel a claim. Refrescar checks the inputs, sets the
 * _consultando flag and runs the service query on a background task. Pintar then adds text columns
 * to the returned table, totals the active rows, binds the grid and writes the summary label.
 * Every action method returns at once while that flag is set, and it re-runs Refrescar only after
 * its dialog or service call succeeds. View_RowStyle colours each row from the Estado text that
 * Pintar wrote.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Lavanderia;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Lavanderia;

/// <summary>
/// Bandeja de reclamos de la lavandería: lista los reclamos, pendientes o de un
/// periodo, y permite levantarlos, resolverlos y cancelarlos. El resumen muestra
/// lo pagado a clientes y lo bonificado.
/// </summary>
public sealed class FrmReclamosLavanderia : XtraForm
{
    /// <summary>
    /// Result carried back from the background task. HayTablas is false only when the service
    /// reports it is not available. Fallo is the service's out flag, and Tabla may be null even
    /// when HayTablas is true.
    /// </summary>
    private sealed record Lectura(bool HayTablas, DataTable? Tabla, bool Fallo);

    /// <summary>
    /// CambioPendientes puts one of these two instructions back when the mode changes, so the label
    /// never describes the other mode's results.
    /// </summary>
    private const string InstruccionPendientes = "Presione «Consultar» para ver los reclamos pendientes.";
    private const string InstruccionTodos = "Elija el periodo y presione «Consultar» para ver todos los reclamos de ese periodo.";

    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel _flpBarra;
    private SimpleButton _btnLevantar;
    private SimpleButton _btnResolver;
    private SimpleButton _btnCancelarReclamo;
    private CheckEdit _chkPendientes;
    private FlowLayoutPanel _flpPeriodo;
    private LabelControl _lblDesde;
    private DateEdit _dtDesde;
    private LabelControl _lblHasta;
    private DateEdit _dtHasta;
    private SimpleButton _btnConsultar;
    private LabelControl _lblResumen;
    private DevExpress.XtraGrid.GridControl _grid;
    private GridView _view;

    public FrmReclamosLavanderia()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        PintarResumen(TemaTouch.AzulFuerte);
        TemaTouch.AccionPrincipal(_btnConsultar);
    }

    private void PintarResumen(Color color)
    {
        _lblResumen.Appearance.ForeColor = color;
        _lblResumen.Appearance.Options.UseForeColor = true;
    }

    private void FrmReclamosLavanderia_Load(object? sender, EventArgs e)
    {
        // Both ends are taken at midnight. Desde is set to 30 days before today and Hasta to
        // today. The editors stay disabled until the pending-only check is cleared, because the
        // check starts on.
        var hoy = HorarioSistema.Ahora().Date;
        _dtDesde.EditValue = hoy.AddDays(-30);
        _dtHasta.EditValue = hoy;
    }

    private void ChkPendientes_CheckedChanged(object? sender, EventArgs e) => CambioPendientes();
    private void BtnConsultar_Click(object? sender, EventArgs e) => Refrescar();
    private void BtnLevantar_Click(object? sender, EventArgs e) => Levantar();
    private void BtnResolver_Click(object? sender, EventArgs e) => Resolver();
    private void BtnCancelarReclamo_Click(object? sender, EventArgs e) => CancelarReclamo();
    private void View_DoubleClick(object? sender, EventArgs e) => Resolver();

    private void CambioPendientes()
    {
        var pendientes = _chkPendientes.Checked;
        // The date range only applies when the check is off. While a query runs,
        // PonerConsultando(false) in Refrescar's finally works out the enabled state again.
        _dtDesde.Enabled = _dtHasta.Enabled = !pendientes;
        // Returning here keeps the label and grid from being wiped while a query is still running.
        if (_consultando)
            return;
        // Changing mode throws away the old rows, so the grid never shows the other mode's results
        // under the new heading.
        VaciarRejilla();
        _lblResumen.Text = pendientes ? InstruccionPendientes : InstruccionTodos;
        PintarResumen(TemaTouch.AzulFuerte);
    }

    /// <summary>
    /// Quita de la rejilla los reclamos y columnas de la consulta anterior.
    /// </summary>
    private void VaciarRejilla()
    {
        // Pairing BeginUpdate with EndUpdate in finally makes the view repaint again even if
        // clearing throws.
        _view.BeginUpdate();
        try
        {
            // Columns are cleared together with the data source, so the next table builds its
            // columns from scratch. ConfigurarColumnas then finds them by field name.
            _view.Columns.Clear();
            _grid.DataSource = null;
        }
        finally
        {
            _view.EndUpdate();
        }
    }

    /// <summary>
    /// Set from just before the background query until Refrescar's finally. It stops a second query
    /// from starting and keeps the actions from working on a list that is being replaced.
    /// </summary>
    private bool _consultando;
    private const string TextoConsultar = "Consultar";

    private void PonerConsultando(bool consultando)
    {
        UseWaitCursor = consultando;
        _btnConsultar.Enabled = !consultando;
        _btnConsultar.Text = consultando ? "Consultando…" : TextoConsultar;
        _chkPendientes.Enabled = !consultando;
        // The date editors are usable only when no query is running and the pending-only check is
        // off.
        var pendientes = _chkPendientes.Checked && !consultando;
        _dtDesde.Enabled = _dtHasta.Enabled = !consultando && !pendientes;
    }

    /// <summary>
    /// Validation happens before the flag is set, so a rejected period leaves the form idle. Any
    /// exception after the flag is set ends in the catch, and the finally always clears the flag.
    /// </summary>
    private async void Refrescar()
    {
        if (_consultando)
            return;
        var soloPendientes = _chkPendientes.Checked;
        DateTime? desde = null, hasta = null;
        // In range mode both dates must be chosen and Desde must not be later than Hasta. For
        // example, Desde set after Hasta shows a message and no query runs.
        if (!soloPendientes)
        {
            desde = _dtDesde.EditValue is DateTime dDesde ? dDesde : null;
            hasta = _dtHasta.EditValue is DateTime dHasta ? dHasta : null;
            if (desde == null || hasta == null)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar «Consultar».",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (desde > hasta)
            {
                XtraMessageBox.Show(this, "Elija un periodo válido: la fecha «Desde» no puede ser posterior a «Hasta».",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        _consultando = true;
        PonerConsultando(true);
        _lblResumen.Text = "Consultando…";
        PintarResumen(TemaTouch.AzulFuerte);
        try
        {
            Lectura lectura;
            try
            {
                // Es alcance de TIENDA y va antes del trabajo de fondo.
                FranquiciaReportGuard.AlcanceTiendas();

                // Consulta en segundo plano; el formulario no se toca hasta volver.
                lectura = await System.Threading.Tasks.Task.Run(() =>
                {
                    // The range and the mode were read into locals on the UI thread, so this
                    // lambda touches no control. Returning HayTablas false makes Pintar report
                    // missing tables instead of an empty list.
                    if (!LavanderiaReclamoService.Disponible())
                        return new Lectura(HayTablas: false, Tabla: null, Fallo: false);
                    var t = LavanderiaReclamoService.ObtenerReclamos(0, soloPendientes,
                                out var fallo, desde, hasta);
                    return new Lectura(HayTablas: true, Tabla: t, Fallo: fallo);
                });
                // The form may have closed during the await. Stopping here avoids writing to
                // disposed controls, and the finally still clears the flag.
                if (IsDisposed)
                    return;
                Pintar(lectura, soloPendientes);
                return;
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                    return;
                VaciarRejilla();
                // The returned folio is shown in the label. The context text records either the
                // pending-only mode or the range formatted as yyyy-MM-dd.
                var folio = ErroresUi.Mostrar(this, nameof(FrmReclamosLavanderia) + "." + nameof(Refrescar),
                    "No se pudieron consultar los reclamos.", ex,
                    soloPendientes ? "solo pendientes" : $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                _lblResumen.Text = $"No se pudo consultar (folio {folio}). " +
                                   "Revise la conexión y vuelva a presionar «Consultar».";
                PintarResumen(ColorSemantico.Neutro);
                return;
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns, so a failed or abandoned query
            // never leaves the actions blocked.
            _consultando = false;
            if (!IsDisposed)
                PonerConsultando(false);
        }
    }

    /// <summary>
    /// Has three outcomes: tables not found, query failed, or data. Each failure clears the grid,
    /// so the rows of an older query cannot pass as current.
    /// </summary>
    private void Pintar(Lectura l, bool soloPendientes)
    {
        if (!l.HayTablas)
        {
            VaciarRejilla();
            _lblResumen.Text = "No se encontraron las tablas de reclamos: o esta caja todavía " +
                               "no las tiene, o no se pudo preguntar al servidor. " +
                               "Revise la conexión y vuelva a presionar «Consultar».";
            PintarResumen(ColorSemantico.Neutro);
            return;
        }
        // A failure gets its own message, different from the empty-list text, so zero rows is
        // never read as "no claims".
        if (l.Fallo || l.Tabla == null)
        {
            VaciarRejilla();
            _lblResumen.Text = "No se pudo consultar la lista de reclamos. Esto NO significa que no haya " +
                               "ninguno: revise la conexión y vuelva a presionar «Consultar».";
            PintarResumen(ColorSemantico.Neutro);
            return;
        }
        var dt = l.Tabla;

        // La rejilla muestra la resolución y el estado en PALABRAS.
        if (!dt.Columns.Contains("ResolucionTexto")) dt.Columns.Add("ResolucionTexto", typeof(string));
        // The columns are added only when the table lacks them, so a table that already has them
        // is reused.
        if (!dt.Columns.Contains("Estado")) dt.Columns.Add("Estado", typeof(string));

        decimal pagado = 0, bonificado = 0;
        int pendientes = 0;
        foreach (DataRow r in dt.Rows)
        {
            // Ent turns a null Resolucion into 0 before the cast.
            var res = (ReclamoLavanderiaPlan.Resolucion)Ent(r["Resolucion"]);
            var monto = Dec(r["MontoAutorizado"]);
            r["ResolucionTexto"] = ReclamoLavanderiaPlan.Nombre(res);
            // A cancelled claim reads "Cancelado" whatever its resolution. Otherwise a pending
            // claim reads "PENDIENTE" and anything else reads "Resuelto". View_RowStyle compares
            // these exact strings.
            r["Estado"] = !Bit(r["Activo"]) ? "Cancelado"
                        : res == ReclamoLavanderiaPlan.Resolucion.Pendiente ? "PENDIENTE"
                        : "Resuelto";

            // Cancelled rows stay in the grid but are left out of the counts and sums. For
            // example, with one cancelled, one pending and one resolved row, the label shows 3
            // claims and 1 unresolved, and the totals come only from the pending and resolved
            // rows.
            if (!Bit(r["Activo"]))
                continue;
            if (res == ReclamoLavanderiaPlan.Resolucion.Pendiente)
                pendientes++;
            pagado += ReclamoLavanderiaPlan.CostoEnEfectivo(res, monto);
            bonificado += ReclamoLavanderiaPlan.VentaSacrificada(res, monto);
        }

        _grid.DataSource = dt;
        ConfigurarColumnas();

        PintarResumen(TemaTouch.AzulFuerte);
        // Rows.Count includes cancelled claims, so a list of only cancelled claims still gets the
        // summary line.
        if (dt.Rows.Count == 0)
        {
            _lblResumen.Text = soloPendientes
                ? "No hay reclamos pendientes."
                : "No hay reclamos en el periodo elegido.";
            return;
        }
        _lblResumen.Text = $"{dt.Rows.Count} reclamo(s)   ·   {pendientes} sin resolver   ·   " +
                           $"Pagado a clientes: {Pesos(pagado)}   ·   Bonificado: {Pesos(bonificado)}";
    }

    private void ConfigurarColumnas()
    {
        // These columns stay in the table only for Resolver and CancelarReclamo, which read them
        // from the DataRow, so hiding them does not affect those reads.
        foreach (var ident in new[] { "IdReclamo", "IdOrden", "Resolucion", "IdGasto",
                                      "IdMovimientoCaja", "TipoExigeAutorizacion", "Activo",
                                      "TotalOrden", "Anticipo", "IdVenta" })
            gax(ident, ident, visible: false);

        gax("Estado", "Estado", 90);
        gax("Folio", "Folio", 90);
        gax("FolioOrden", "Orden", 110);
        gax("NombreCliente", "Cliente", 170);
        gax("TelefonoCliente", "Teléfono", 100);
        // Fecha is set up here instead of through gax because it also needs a date-and-time
        // display format.
        var col = _view.Columns["Fecha"];
        if (col != null)
        {
            col.Caption = "Fecha";
            col.Width = 125;
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            col.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }
        gax("TipoReclamo", "Tipo", 150);
        gax("Descripcion", "Qué reclama", 250);
        gax("ValorReclamado", "Valor que dice", 110);
        gax("ResolucionTexto", "Resolución", 130);
        gax("MontoAutorizado", "Autorizado", 100);
        gax("SaldoOrden", "Saldo orden", 100);
        gax("Levanto", "Levantó", 120);
        gax("Resolvio", "Resolvió", 120);
        gax("Autorizo", "Autorizó", 120);
        gax("NotaResolucion", "Nota", 200);
        gax("FechaResolucion", "Resuelto el", 125);
        gax("MotivoCancelacion", "Motivo de cancelación", 160);

        GridViewHelper.AplicarTodasMejoras(_view);

        // Sin resumen numérico: la columna trae ids sin significado que sumar;
        // los totales ya van aparte.
        foreach (var ident in new[] { "IdReclamo", "IdOrden", "IdGasto", "IdMovimientoCaja" })
            _view.Columns[ident]?.Summary.Clear();
    }

    private void View_RowStyle(object? sender, RowStyleEventArgs e)
    {
        // Rows with negative handles are not data rows, and reading cell values from them makes no
        // sense.
        if (e.RowHandle < 0)
            return;
        try
        {
            // A missing or null Estado becomes "", which matches neither style and leaves the row
            // undecorated.
            var estado = _view.GetRowCellValue(e.RowHandle, "Estado")?.ToString() ?? "";
            if (estado == "Cancelado")
            {
                e.Appearance.ForeColor = TemaTouch.TextoTenue;
                e.Appearance.Options.UseForeColor = true;
                e.Appearance.FontStyleDelta = FontStyle.Strikeout;
                e.Appearance.Options.UseFont = true;
            }
            else if (estado == "PENDIENTE")
            {
                var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = texto;
                e.Appearance.Options.UseBackColor = true;
                e.Appearance.Options.UseForeColor = true;
            }
        }
        catch { /* decorar filas no debe tumbar la pantalla */ }
    }

    /// <summary>
    /// The $ sign is literal, and the group and decimal separators follow the current culture, so
    /// in en-US 1234.5 prints as $1,234.50.
    /// </summary>
    private static string Pesos(decimal v) => v.ToString("$#,##0.00");

    /// <summary>
    /// Returns null when no data row has focus, including when the focused handle is negative.
    /// </summary>
    private DataRow? FilaEnFoco()
        => _view.FocusedRowHandle >= 0 ? _view.GetDataRow(_view.FocusedRowHandle) : null;

    // ======================================================================
    // Acciones
    // ======================================================================

    private void Levantar()
    {
        if (_consultando)
            return;
        // The user must hold this permission before the raise dialog opens. RequirePermission is
        // given the form as owner.
        if (!RoleGuard.RequirePermission(this, "FUNC_LAV_ENTREGA"))
            return;
        using var f = new FrmLevantarReclamoLavanderia();
        // The list is reloaded only when the dialog ends with OK. Cancelling the dialog leaves the
        // current rows on screen.
        if (f.ShowDialog(this) == DialogResult.OK)
            Refrescar();
    }

    private void Resolver()
    {
        if (_consultando)
            return;
        var fila = FilaEnFoco();
        if (fila == null)
        {
            XtraMessageBox.Show(this, "Elija primero un reclamo de la lista.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A cancelled claim is rejected before the resolution is checked, so a cancelled claim
        // that was still pending gets the cancellation message.
        if (!Bit(fila["Activo"]))
        {
            XtraMessageBox.Show(this, "Ese reclamo está cancelado.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Only a pending claim may be resolved. To change a decision, the claim is cancelled and a
        // new one is raised.
        if (Ent(fila["Resolucion"]) != (int)ReclamoLavanderiaPlan.Resolucion.Pendiente)
        {
            XtraMessageBox.Show(this, "Este reclamo ya se resolvió. Para cambiar la decisión hay que " +
                                      "cancelarlo y levantar uno nuevo.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every value comes from the focused row through the null-tolerant readers, so DBNull
        // reaches the dialog as "" or 0, or as true for the authorization flag.
        using var f = new FrmResolverReclamoLavanderia(
            idReclamo: Ent(fila["IdReclamo"]),
            folio: Txt(fila["Folio"]),
            folioOrden: Txt(fila["FolioOrden"]),
            cliente: Txt(fila["NombreCliente"]),
            descripcion: Txt(fila["Descripcion"]),
            valorReclamado: Dec(fila["ValorReclamado"]),
            saldoOrden: Dec(fila["SaldoOrden"]),
            tipoExigeAutorizacion: Bit(fila["TipoExigeAutorizacion"]));
        if (f.ShowDialog(this) == DialogResult.OK)
            Refrescar();
    }

    private void CancelarReclamo()
    {
        if (_consultando)
            return;
        if (!RoleGuard.RequirePermission(this, "FUNC_LAV_ENTREGA"))
            return;
        var fila = FilaEnFoco();
        if (fila == null)
        {
            XtraMessageBox.Show(this, "Elija primero el reclamo que desea cancelar.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Only a pending claim can be cancelled here. The message explains that any money already
        // paid is reversed from the expense's own screen.
        if (Ent(fila["Resolucion"]) != (int)ReclamoLavanderiaPlan.Resolucion.Pendiente)
        {
            XtraMessageBox.Show(this, "Ese reclamo ya se resolvió. Si hubo una indemnización, el gasto se " +
                                      "cancela desde su propia pantalla, con su contra-asiento — cancelar " +
                                      "aquí no devolvería el dinero.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var raw = DevExpress.XtraEditors.XtraInputBox.Show(
            "¿Por qué se cancela este reclamo?", "Cancelar reclamo", string.Empty);
        // A null result from the input box ends without any message.
        if (raw == null)
            return;
        var motivo = raw;
        // A reason made only of spaces is rejected. The trimmed reason is what gets stored.
        if (motivo.Trim().Length == 0)
        {
            XtraMessageBox.Show(this, "No se canceló: hace falta escribir el motivo, que queda en el expediente del reclamo.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The user id is 0 when there is no current user. The service's error text is shown as it
        // is, and the list reloads only on success.
        if (!LavanderiaReclamoService.Cancelar(Ent(fila["IdReclamo"]), motivo.Trim(),
                Program.UsuarioActual?.IdUsuario ?? 0, out var error))
        {
            XtraMessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Refrescar();
    }

    // ======================================================================
    // Lectura segura de la fila
    // ======================================================================

    private static string Txt(object? o) => o == null || o == DBNull.Value ? "" : (o.ToString() ?? "").Trim();
    /// <summary>
    /// Null or DBNull gives 0. Any other value goes through Convert.ToInt32, which throws on text
    /// that is not numeric.
    /// </summary>
    private static int Ent(object? o) => o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
    private static decimal Dec(object? o) => o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
    /// <summary>
    /// Null or DBNull counts as true, so a row with no Activo value is treated as an active claim.
    /// </summary>
    private static bool Bit(object? o) => o == null || o == DBNull.Value || Convert.ToBoolean(o);

    /// <summary>
    /// A field that is not in the view is skipped silently. A width of 0 keeps the width the column
    /// already has.
    /// </summary>
    private void gax(string campo, string caption, int ancho = 0, bool visible = true)
    {
        var col = _view.Columns[campo];
        if (col == null)
            return;
        col.Caption = caption;
        col.Visible = visible;
        if (ancho > 0)
            col.Width = ancho;
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the designer container, when there is one, before the base form disposes its
        // controls.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The check starts on and both date editors start disabled, which matches the initial
    /// pending-only instruction. The grid is read-only and shows a footer. The grid is added first
    /// and the bar last, so the top bar and the bottom label take their space before the grid fills
    /// the rest.
    /// </summary>
    private void InitializeComponent()
    {
        _flpBarra = new FlowLayoutPanel();
        _btnLevantar = new SimpleButton();
        _btnResolver = new SimpleButton();
        _btnCancelarReclamo = new SimpleButton();
        _chkPendientes = new CheckEdit();
        _flpPeriodo = new FlowLayoutPanel();
        _lblDesde = new LabelControl();
        _dtDesde = new DateEdit();
        _lblHasta = new LabelControl();
        _dtHasta = new DateEdit();
        _btnConsultar = new SimpleButton();
        _lblResumen = new LabelControl();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new GridView();
        _flpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_chkPendientes.Properties).BeginInit();
        _flpPeriodo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        SuspendLayout();
        //
        // _flpBarra
        //
        _flpBarra.AutoSize = true;
        _flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpBarra.Controls.Add(_btnLevantar);
        _flpBarra.Controls.Add(_btnResolver);
        _flpBarra.Controls.Add(_btnCancelarReclamo);
        _flpBarra.Controls.Add(_chkPendientes);
        _flpBarra.Controls.Add(_flpPeriodo);
        _flpBarra.Controls.Add(_btnConsultar);
        _flpBarra.Dock = DockStyle.Top;
        _flpBarra.Name = "_flpBarra";
        _flpBarra.Padding = new Padding(8, 6, 8, 2);
        _flpBarra.TabIndex = 0;
        //
        // _btnLevantar
        //
        _btnLevantar.Name = "_btnLevantar";
        _btnLevantar.Size = new Size(150, 27);
        _btnLevantar.TabIndex = 0;
        _btnLevantar.Text = "Levantar reclamo";
        _btnLevantar.Click += BtnLevantar_Click;
        //
        // _btnResolver
        //
        _btnResolver.Name = "_btnResolver";
        _btnResolver.Size = new Size(120, 27);
        _btnResolver.TabIndex = 1;
        _btnResolver.Text = "Resolver…";
        _btnResolver.Click += BtnResolver_Click;
        //
        // _btnCancelarReclamo
        //
        _btnCancelarReclamo.Name = "_btnCancelarReclamo";
        _btnCancelarReclamo.Size = new Size(140, 27);
        _btnCancelarReclamo.TabIndex = 2;
        _btnCancelarReclamo.Text = "Cancelar reclamo";
        _btnCancelarReclamo.Click += BtnCancelarReclamo_Click;
        //
        // _chkPendientes
        //
        _chkPendientes.Margin = new Padding(18, 6, 6, 3);
        _chkPendientes.Name = "_chkPendientes";
        _chkPendientes.Properties.Caption = "Solo los pendientes";
        _chkPendientes.Size = new Size(160, 20);
        _chkPendientes.TabIndex = 3;
        _chkPendientes.EditValue = true;
        _chkPendientes.CheckedChanged += ChkPendientes_CheckedChanged;
        //
        // _flpPeriodo
        //
        _flpPeriodo.AutoSize = true;
        _flpPeriodo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpPeriodo.Controls.Add(_lblDesde);
        _flpPeriodo.Controls.Add(_dtDesde);
        _flpPeriodo.Controls.Add(_lblHasta);
        _flpPeriodo.Controls.Add(_dtHasta);
        _flpPeriodo.Margin = new Padding(0);
        _flpPeriodo.Name = "_flpPeriodo";
        _flpPeriodo.TabIndex = 4;
        _flpPeriodo.WrapContents = false;
        //
        // _lblDesde
        //
        _lblDesde.Margin = new Padding(3, 7, 3, 3);
        _lblDesde.Name = "_lblDesde";
        _lblDesde.TabIndex = 0;
        _lblDesde.Text = "Desde";
        //
        // _dtDesde
        //
        _dtDesde.Enabled = false;
        _dtDesde.Margin = new Padding(3, 4, 3, 3);
        _dtDesde.Name = "_dtDesde";
        _dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton() });
        _dtDesde.Size = new Size(110, 22);
        _dtDesde.TabIndex = 1;
        //
        // _lblHasta
        //
        _lblHasta.Margin = new Padding(6, 7, 3, 3);
        _lblHasta.Name = "_lblHasta";
        _lblHasta.TabIndex = 2;
        _lblHasta.Text = "Hasta";
        //
        // _dtHasta
        //
        _dtHasta.Enabled = false;
        _dtHasta.Margin = new Padding(3, 4, 3, 3);
        _dtHasta.Name = "_dtHasta";
        _dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton() });
        _dtHasta.Size = new Size(110, 22);
        _dtHasta.TabIndex = 3;
        //
        // _btnConsultar
        //
        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new Size(110, 27);
        _btnConsultar.TabIndex = 5;
        _btnConsultar.Text = TextoConsultar;
        _btnConsultar.Click += BtnConsultar_Click;
        //
        // _lblResumen
        //
        _lblResumen.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblResumen.Appearance.Options.UseFont = true;
        _lblResumen.Appearance.Options.UseTextOptions = true;
        _lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblResumen.Dock = DockStyle.Bottom;
        _lblResumen.Name = "_lblResumen";
        _lblResumen.Padding = new Padding(12, 6, 12, 8);
        _lblResumen.TabIndex = 2;
        _lblResumen.Text = InstruccionPendientes;
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ColumnAutoWidth = false;
        _view.OptionsView.ShowFooter = true;
        _view.RowStyle += View_RowStyle;
        _view.DoubleClick += View_DoubleClick;
        //
        // FrmReclamosLavanderia
        //
        ClientSize = new Size(1180, 620);
        Controls.Add(_grid);
        Controls.Add(_lblResumen);
        Controls.Add(_flpBarra);
        Name = "FrmReclamosLavanderia";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Reclamos";
        Load += FrmReclamosLavanderia_Load;
        ((System.ComponentModel.ISupportInitialize)_chkPendientes.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).EndInit();
        _flpPeriodo.ResumeLayout(false);
        _flpPeriodo.PerformLayout();
        _flpBarra.ResumeLayout(false);
        _flpBarra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
