/*
 * Lists payment complements that are already stamped but whose collection never reached the cash
 * box, and lets the user post them as INGRESO into the open cash cut. Buscar gets a diagnosis from
 * ComplementoCajaReparador.Diagnosticar, keeps its repairable items in _pendientes and mirrors
 * each one as a row of _dt, which the grid shows. PintarResumen uses that diagnosis to decide
 * whether the apply button is enabled. Aplicar reads the checks and chosen forms back from _dt and
 * matches them to _pendientes by IdPagoCFDI. It asks for confirmation, with a separate prompt for
 * items from closed cuts, then hands the survivors to Reparar and searches again. Buscar must run
 * before Aplicar, because _pendientes starts empty and the apply button starts disabled.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cobranza;
using IxriZo.Helpers;
using System.Data;

namespace IxriZo.CFDI;

/// <summary>
/// Complementos de pago ya timbrados cuyo cobro no entró a la caja: los lista y permite
/// asentarlos como INGRESO en el corte abierto, por la forma de pago con la que se cobraron.
/// </summary>
internal sealed class FrmCajaFaltanteComplemento : XtraForm
{
    /// <summary>
    /// Designer container; Dispose releases it only when it has been assigned.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    private DevExpress.XtraEditors.PanelControl panelTop;
    private DevExpress.XtraEditors.LabelControl _lblViejos;
    private DevExpress.XtraEditors.LabelControl lblExplicacion;
    private DevExpress.XtraEditors.PanelControl panelBottom;
    private DevExpress.XtraEditors.SimpleButton _btnCerrar;

    private readonly SimpleButton _btnBuscar = new();
    private readonly SimpleButton _btnAplicar = new();
    private readonly LabelControl _lblResumen = new();

    /// <summary>
    /// Grid data source, with one row per pending item. The user's Aplicar check and chosen IdForma
    /// live only here until Aplicar copies them back to the matching _pendientes item through the
    /// IdPagoCFDI column.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// Result of the last diagnosis, replaced on each search. Aplicar and SoloDondeFaltaLaForma
    /// look items up here by IdPagoCFDI, so a row whose id is not found is neither applied nor
    /// editable.
    /// </summary>
    private List<ComplementoCajaReparador.ComplementoSinCaja> _pendientes = [];

    /// <summary>
    /// The null-forgiving initializers hold only until InitializeComponent, which the constructor
    /// calls first.
    /// </summary>
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;

    public FrmCajaFaltanteComplemento()
    {
        // Must run first: it creates the grid, view, labels and panelTop that ConfigurarUi and
        // ArmarTabla use.
        InitializeComponent();
        ConfigurarUi();
        ArmarTabla();
    }

    private void ConfigurarUi()
    {
        _lblViejos.Appearance.ForeColor = Color.FromArgb(150, 90, 0);
        _lblViejos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

        // These buttons are created and wired in code, not in the designer. _btnAplicar starts
        // disabled and only PintarResumen or Aplicar's finally block turns it on.
        _btnBuscar.Text = "Buscar faltantes"; _btnBuscar.Size = new Size(140, 28); _btnBuscar.Click += BtnBuscar_Click;
        _btnAplicar.Text = "Meter a la caja"; _btnAplicar.Size = new Size(140, 28); _btnAplicar.Enabled = false;
        _btnAplicar.Click += BtnAplicar_Click;
        _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _lblResumen.Size = new Size(440, 22);
        _lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblResumen.Text = "Presione «Buscar faltantes».";

        // The search button, apply button and summary label are placed side by side in one band
        // inside panelTop.
        var bar = UiReflujo.Banda(UiReflujo.CampoSuelto(_btnBuscar, 140, 30),
                                   UiReflujo.CampoSuelto(_btnAplicar, 140, 30),
                                   UiReflujo.CampoSuelto(_lblResumen, 440, 26));
        UiReflujo.EnContenedor(panelTop, bar);
    }

    private void BtnBuscar_Click(object? s, EventArgs e) => Buscar();
    private void BtnAplicar_Click(object? s, EventArgs e) => Aplicar();
    private void BtnCerrar_Click(object? s, EventArgs e) => Close();

    // ══════════════════ TABLA ══════════════════
    private void ArmarTabla()
    {
        // The schema is built once, in the constructor. Later searches only clear and refill rows,
        // so the column setup survives repeated searches.
        _dt.Columns.Add("Aplicar", typeof(bool));
        _dt.Columns.Add("IdPagoCFDI", typeof(int));
        _dt.Columns.Add("Comprobante", typeof(string));
        _dt.Columns.Add("Fecha", typeof(DateTime));
        _dt.Columns.Add("Cliente", typeof(string));
        _dt.Columns.Add("Importe", typeof(decimal));
        _dt.Columns.Add("Formas", typeof(string));
        _dt.Columns.Add("NoEntra", typeof(string));
        _dt.Columns.Add("Corte", typeof(string));
        _dt.Columns.Add("IdForma", typeof(int));   // elegida a mano cuando el SAT no se resolvió
        // Binding comes after the columns exist. ConfigurarColumnas works on whatever columns the
        // view ends up with and does nothing if there are none.
        _grid.DataSource = _dt;
    }

    private void Buscar()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            // The diagnosis carries the repairable list plus the flags and totals PintarResumen
            // needs: error, missing document link, open box, items of this cut, older items and
            // unstamped ones.
            var d = ComplementoCajaReparador.Diagnosticar();
            _pendientes = d.Reparables;

            // Only the rows are cleared, so the checks and chosen forms from the previous search
            // are discarded.
            _dt.Rows.Clear();
            foreach (var p in _pendientes)
            {
                var r = _dt.NewRow();
                // Marcado por defecto SOLO los que entran al corte abierto: el asistente no
                // decide por el usuario si hay que entregar dinero de un corte ya cerrado.
                r["Aplicar"] = p.PuedeEntrar && !p.FueraDeTurno;
                r["IdPagoCFDI"] = p.IdPagoCFDI;
                r["Comprobante"] = p.Comprobante;
                // A DataRow cell rejects null for a DateTime column, so a missing payment date is
                // stored as DBNull.Value.
                r["Fecha"] = (object?)p.FechaPago ?? DBNull.Value;
                r["Cliente"] = string.IsNullOrWhiteSpace(p.Cliente) ? "(sin cliente resuelto)" : p.Cliente;
                r["Importe"] = p.Importe;
                r["Formas"] = p.Formas;
                // Rows that need a hand-picked form get a hint pointing the user to the «Con qué
                // forma» column.
                r["NoEntra"] = p.RequiereForma
                    ? p.NoEntra + "  →  Elija la forma en «Con qué forma» y aplique."
                    : p.NoEntra;
                r["Corte"] = p.FueraDeTurno ? "Corte anterior" : "Corte abierto";
                // 0 means no form chosen yet; Aplicar treats any value of 0 or less as missing.
                r["IdForma"] = 0;
                // Lo que se va a meter a la caja.
                r["Importe"] = p.ImporteAEntrar;
                _dt.Rows.Add(r);
            }
            // Columns are reconfigured after every fill. imc only sets properties, so repeating it
            // is harmless.
            ConfigurarColumnas();
            PintarResumen(d);
        }
        catch (Exception ex)
        {
            // A failure is logged and shown, and the finally block restores the cursor whichever
            // path is taken.
            Diagnostico.ErroresUi.Registrar("FrmCajaFaltanteComplemento.Buscar", ex, null);
            XtraMessageBox.Show("No se pudo revisar los complementos:\n" + ex.Message,
                                "Complementos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Checks run in a fixed order: diagnosis error, then missing document link, then no open box,
    /// then the normal summary. The first two return early and leave the apply button disabled.
    /// </summary>
    private void PintarResumen(ComplementoCajaReparador.Diagnostico d)
    {
        if (!string.IsNullOrEmpty(d.Error))
        {
            _btnAplicar.Enabled = false;
            _lblResumen.Text = "No se pudo revisar: " + d.Error;
            return;
        }

        // Without the link between a cash movement and the payment that caused it, applied items
        // would keep appearing here. Applying them again would put the money in twice, so the
        // screen stays blocked.
        if (d.SinSelloDeDocumento)
        {
            _btnAplicar.Enabled = false;
            _lblResumen.Text = "Esta base no puede ligar un movimiento de caja con el pago que lo " +
                               "originó (le falta la migración V381). Sin eso el sistema no sabe qué " +
                               "cobros ya entraron: los complementos seguirían apareciendo aquí " +
                               "aunque se apliquen, y aplicarlos otra vez metería el dinero DOS veces.";
            _lblViejos.Text = "Corra Configuración → Verificar/Reparar tablas y vuelva a entrar. " +
                              "Esta pantalla se queda bloqueada hasta entonces, a propósito.";
            return;
        }

        if (!d.CajaAbierta)
        {
            _btnAplicar.Enabled = false;
            _lblResumen.Text = _pendientes.Count == 0
                ? "No hay caja abierta en esta terminal."
                : $"{_pendientes.Count} complemento(s) por {d.TotalReparable:N2} — pero NO hay " +
                  "caja abierta: habilite la caja primero.";
        }
        else
        {
            // aEntrar counts only items of the open cut that can enter, while aRevisar covers
            // everything else, including items from earlier cuts. Example: 5 pending, 3 in this
            // cut of which 2 can enter, gives aEntrar 2 and aRevisar 3.
            var aEntrar = d.DelTurno.Count(p => p.PuedeEntrar);
            var aRevisar = _pendientes.Count - aEntrar;
            // The button is enabled if any pending item can enter, including items from closed
            // cuts, even when aEntrar is 0.
            _btnAplicar.Enabled = _pendientes.Any(p => p.PuedeEntrar);
            _lblResumen.Text = _pendientes.Count == 0
                ? "No hay cobros de complementos pendientes de entrar a la caja."
                : aEntrar == 0
                    ? $"Ninguno del corte abierto puede entrar; hay {aRevisar} renglón(es) — vea las últimas columnas."
                    : $"{aEntrar} complemento(s) por {d.TotalReparable:N2} pueden entrar al corte abierto" +
                      (aRevisar > 0 ? $"; otros {aRevisar} necesitan revisión — vea las últimas columnas." : ".");
        }

        // The unstamped warning is prefixed to the older-cuts text. When both are empty,
        // _lblViejos is cleared.
        var aviso = d.SinTimbrar > 0
            ? $"ATENCIÓN: hay {d.SinTimbrar} complemento(s) SIN TIMBRAR por {d.ImporteSinTimbrar:N2} que NO " +
              "aparecen aquí: el dinero de un complemento entra al cajón al TIMBRARSE, así que " +
              "mientras no se timbren no hay nada que meter. Revise por qué falló el timbrado.  "
            : string.Empty;
        var viejos = d.Viejos;
        _lblViejos.Text = aviso + (viejos.Count > 0
            ? $"Hay {viejos.Count} complemento(s) de CORTES ANTERIORES por {d.TotalViejo:N2} que " +
              "tampoco entraron. Se listan desmarcados: aplicarlos sube el esperado de ESTE corte, " +
              "así que hágalo solo si ese dinero sigue en el cajón."
            : string.Empty);
    }

    private void ConfigurarColumnas()
    {
        if (_view.Columns.Count == 0) return;
        imc("Aplicar", "Aplicar", 60, editable: true);
        imc("IdPagoCFDI", "Id", 50);
        imc("Comprobante", "Complemento", 110);
        imc("Fecha", "Fecha del pago", 130, "dd/MM/yyyy HH:mm");
        imc("Cliente", "Cliente", 240);
        imc("Importe", "Entra a la caja", 110, "n2");
        imc("Formas", "Por la forma", 160);
        imc("NoEntra", "Lo que NO entra, y por qué", 240);
        imc("Corte", "Corte", 120);

        ConfigurarColumnaForma();
    }

    /// <summary>
    /// La forma de pago que el SAT trae en el complemento y que este negocio no tiene dada
    /// de alta: el asistente NO la inventa, pero deja elegirla aquí. La lista solo se
    /// despliega en el renglón que la necesita.
    /// </summary>
    private void ConfigurarColumnaForma()
    {
        // ColumnByFieldName returns null when the view has no such column, and then nothing is set
        // up.
        var col = _view.Columns.ColumnByFieldName("IdForma");
        if (col is null) return;

        col.Caption = "Con qué forma";
        col.Width = 170;
        // Count - 1 moves the column to the last visible position, after the explanation columns.
        col.VisibleIndex = _view.Columns.Count - 1;
        // The lookup shows Nombre and stores the selected Id in the row's IdForma cell.
        var editor = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit
        {
            DataSource = Cobranza.ComplementoCajaReparador.FormasElegibles(),
            DisplayMember = "Nombre",
            ValueMember = "Id",
            NullText = "(elija la forma)",
            ShowHeader = false
        };
        _grid.RepositoryItems.Add(editor);
        col.ColumnEdit = editor;
        col.OptionsColumn.AllowEdit = true;   // la única editable, pero SOLO donde falta la forma

        // Removing the handler before adding it keeps a single subscription, even though each
        // search calls this method again.
        _view.ShowingEditor -= SoloDondeFaltaLaForma;
        _view.ShowingEditor += SoloDondeFaltaLaForma;
    }

    /// <summary>
    /// ShowingEditor fires before a cell editor opens. Only the IdForma column is filtered here;
    /// every other column keeps the AllowEdit set by imc.
    /// </summary>
    private void SoloDondeFaltaLaForma(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_view.FocusedColumn?.FieldName != "IdForma")
            return;

        // Solo el renglón que lo necesita editable.
        var id = _view.GetFocusedRowCellValue("IdPagoCFDI") is int v ? v : 0;
        var pendiente = _pendientes.FirstOrDefault(p => p.IdPagoCFDI == id);
        e.Cancel = pendiente is null || !pendiente.RequiereForma;
    }

    // ══════════════════ APLICAR ══════════════════
    private void Aplicar()
    {
        // These calls push an edit still open in the grid, such as a checkbox just clicked, into
        // _dt before the rows are read.
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        var elegidos = new List<ComplementoCajaReparador.ComplementoSinCaja>();
        foreach (DataRow r in _dt.Rows)
        {
            if (r["Aplicar"] == DBNull.Value || !Convert.ToBoolean(r["Aplicar"])) continue;
            var id = Convert.ToInt32(r["IdPagoCFDI"]);
            var p = _pendientes.FirstOrDefault(x => x.IdPagoCFDI == id);
            if (p is null) continue;

            // The chosen form is copied onto the pending item before the checks below, so Reparar
            // receives it for items that need one.
            p.IdFormaElegida = r["IdForma"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdForma"]);
            // Sin forma no se va: se dejaría marcado en silencio y no pasaría nada, que es
            // exactamente lo que este botón no puede hacer.
            if (!p.PuedeEntrar) continue;
            // Items that need a form but have none chosen are left out of the selection.
            if (p.RequiereForma && p.IdFormaElegida <= 0) continue;
            elegidos.Add(p);
        }

        if (elegidos.Count == 0)
        {
            // This tells apart the case where marked rows only lack a chosen form, which gets a
            // specific message, from the case where nothing marked can enter at all.
            if (_dt.Rows.Cast<DataRow>().Any(r => r["Aplicar"] != DBNull.Value && Convert.ToBoolean(r["Aplicar"])
                    && (r["IdForma"] == DBNull.Value || Convert.ToInt32(r["IdForma"]) <= 0)
                    && _pendientes.Any(p => p.IdPagoCFDI == Convert.ToInt32(r["IdPagoCFDI"]) && p.RequiereForma)))
            {
                XtraMessageBox.Show(
                    "A los complementos marcados les falta la FORMA DE PAGO: el sistema no puede " +
                    "deducirla porque la clave del SAT que traen no está dada de alta en el " +
                    "catálogo del negocio.\n\nElíjala en la columna «Con qué forma» del renglón y " +
                    "vuelva a aplicar. Queda guardada en el propio complemento, así que solo hay " +
                    "que hacerlo una vez.",
                    "Falta la forma de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            XtraMessageBox.Show(
                "No hay ningún complemento marcado que PUEDA entrar a la caja.\n\n" +
                "Los renglones con importe en cero están en la lista solo para mostrar por qué " +
                "no entran —casi siempre porque la forma de pago del SAT que trae el complemento " +
                "no está dada de alta en Catálogos → Formas de Pago—. Eso se corrige ahí y después " +
                "se vuelve a buscar.",
                "Complementos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // CON CORTE ABIERTO: sin él no se registra nada.
        if (!Cajas.CajaService.RequiereCajaAbierta(this))
            return;

        // CORTE: el dinero de estos complementos se cobró en un corte que YA CERRÓ. Meterlo
        // aquí sin advertir lo convierte en un faltante fantasma del día en curso.
        var aDeCortesCerrados = elegidos.Where(x => x.FueraDeTurno).ToList();
        // Items collected in a cut that has already closed would raise the expected amount of the
        // current cut, so they get their own warning.
        if (aDeCortesCerrados.Count > 0)
        {
            var total0 = aDeCortesCerrados.Sum(x => x.ImporteAEntrar);
            // At most 10 items are listed. With 13, ten lines are shown followed by "… y 3 más".
            if (XtraMessageBox.Show(
                    $"{aDeCortesCerrados.Count} de los marcados son de CORTES YA CERRADOS, por {total0:N2}:\n" +
                    string.Join("\n", aDeCortesCerrados.Take(10).Select(x =>
                        $"  • {x.Comprobante} {x.FechaPago:dd/MM/yyyy} — {x.Cliente}: {x.Importe:N2}")) +
                    (aDeCortesCerrados.Count > 10 ? $"\n  … y {aDeCortesCerrados.Count - 10} más." : string.Empty) +
                    "\n\nEse dinero se cobró en un corte que YA CERRÓ. Al asentarlo aquí, el esperado " +
                    "de ESTE corte sube por un cobro que no se hizo en él:\n" +
                    "  • Si el efectivo sigue en el cajón (nadie supo que estaba), el corte queda CORRECTO.\n" +
                    "  • Si ya se depositó o se entregó, este corte va a cerrar con FALTANTE por ese importe.\n\n" +
                    "El corte de aquel día NO se modifica: ya está cerrado.\n\n¿Aplicarlos de todas formas?",
                    "Cobros de cortes anteriores",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                // Answering No drops only the closed-cut items; the rest continue to the general
                // confirmation. If nothing remains, the method stops.
                elegidos = elegidos.Where(x => !x.FueraDeTurno).ToList();
                if (elegidos.Count == 0) return;
            }
        }

        // The total shown is the sum of ImporteAEntrar over the items that survived the closed-cut
        // prompt.
        var total = elegidos.Sum(s => s.ImporteAEntrar);
        if (XtraMessageBox.Show(
                $"Se van a registrar {elegidos.Count} cobro(s) de complemento por {total:N2} como " +
                "INGRESO en el corte abierto.\n\n" +
                "El efectivo (y el saldo de cada forma) ESPERADO de este corte va a SUBIR por ese " +
                "importe, porque ese dinero ya está en el cajón.\n" +
                "No se emite ni se cancela ningún CFDI, y el saldo de los clientes no cambia.\n\n" +
                "¿Continuar?",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            Cursor = Cursors.WaitCursor;
            // The button is disabled while Reparar runs. The finally block then re-enables it
            // whenever _dt still has rows, after Buscar has refreshed the table.
            _btnAplicar.Enabled = false;

            // The result reports how many items were posted and failed, the total entered,
            // messages, and whether the box closed midway.
            var r = ComplementoCajaReparador.Reparar(elegidos);
            // At most 20 messages are shown. With 25, twenty are listed followed by "… y 5 más".
            var mensajes = r.Mensajes.Count > 0
                ? "\n\n" + string.Join("\n", r.Mensajes.Take(20)) +
                  (r.Mensajes.Count > 20 ? $"\n… y {r.Mensajes.Count - 20} más (ver bitácora)." : string.Empty)
                : string.Empty;
            var cerrada = r.CajaCerrada
                ? "\n\nLa caja se cerró antes de terminar: lo que falta se puede volver a intentar con la caja abierta."
                : string.Empty;
            XtraMessageBox.Show(
                $"Cobros registrados en la caja: {r.Reparados} por {r.TotalIngresado:N2}." +
                (r.Fallidos > 0 ? $"\nNo entraron: {r.Fallidos}." : string.Empty) + cerrada + mensajes,
                "Complementos", MessageBoxButtons.OK,
                r.Fallidos > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // The search is repeated so that items that entered the box drop out of the list.
            Buscar();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Registrar("FrmCajaFaltanteComplemento.Aplicar", ex, null);
            XtraMessageBox.Show("Falló el registro en la caja:\n" + ex.Message, "Complementos",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; _btnAplicar.Enabled = _dt.Rows.Count > 0; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Controls are added as grid, panelTop, _lblViejos, lblExplicacion, panelBottom. Docking
    /// processes them from last to first: panelBottom takes the bottom, lblExplicacion goes at y 0,
    /// _lblViejos at 34, panelTop at 68, and the grid fills the remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        this.panelTop = new DevExpress.XtraEditors.PanelControl();
        this._lblViejos = new DevExpress.XtraEditors.LabelControl();
        this.lblExplicacion = new DevExpress.XtraEditors.LabelControl();
        this.panelBottom = new DevExpress.XtraEditors.PanelControl();
        this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        this._grid = new DevExpress.XtraGrid.GridControl();
        this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
        ((System.ComponentModel.ISupportInitialize)(this.panelTop)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.panelBottom)).BeginInit();
        this.panelBottom.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
        this.SuspendLayout();

        this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelTop.Location = new System.Drawing.Point(0, 68);
        this.panelTop.Name = "panelTop";
        this.panelTop.Size = new System.Drawing.Size(984, 40);
        this.panelTop.TabIndex = 3;

        this._lblViejos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this._lblViejos.Dock = System.Windows.Forms.DockStyle.Top;
        this._lblViejos.Location = new System.Drawing.Point(0, 34);
        this._lblViejos.Name = "_lblViejos";
        this._lblViejos.Padding = new System.Windows.Forms.Padding(6, 2, 6, 0);
        this._lblViejos.Size = new System.Drawing.Size(984, 34);
        this._lblViejos.TabIndex = 2;

        this.lblExplicacion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblExplicacion.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblExplicacion.Location = new System.Drawing.Point(0, 0);
        this.lblExplicacion.Name = "lblExplicacion";
        this.lblExplicacion.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
        this.lblExplicacion.Size = new System.Drawing.Size(984, 34);
        this.lblExplicacion.TabIndex = 1;
        this.lblExplicacion.Text = "Complementos YA TIMBRADOS cuyo cobro nunca se registró en la caja: el dinero está en el cajón y el corte no lo espera.\r\nAplicar lo asienta como INGRESO en el corte abierto, por la forma de pago con la que el cliente pagó. Los de CORTES ANTERIORES también se listan, desmarcados. No se emite ni se modifica ningún CFDI.";

        this.panelBottom.Controls.Add(this._btnCerrar);
        this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.panelBottom.Location = new System.Drawing.Point(0, 457);
        this.panelBottom.Name = "panelBottom";
        this.panelBottom.Size = new System.Drawing.Size(984, 44);
        this.panelBottom.TabIndex = 4;

        this._btnCerrar.Location = new System.Drawing.Point(12, 8);
        this._btnCerrar.Name = "_btnCerrar";
        this._btnCerrar.Size = new System.Drawing.Size(100, 28);
        this._btnCerrar.TabIndex = 0;
        this._btnCerrar.Text = "Cerrar";
        this._btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);

        this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this._grid.Location = new System.Drawing.Point(0, 0);
        this._grid.MainView = this._view;
        this._grid.Name = "_grid";
        this._grid.Size = new System.Drawing.Size(984, 501);
        this._grid.TabIndex = 0;
        this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
        this._view.GridControl = this._grid;
        this._view.Name = "_view";
        this._view.OptionsSelection.MultiSelect = false;
        this._view.OptionsView.ColumnAutoWidth = false;
        this._view.OptionsView.ShowGroupPanel = false;

        this.Controls.Add(this._grid);
        this.Controls.Add(this.panelTop);
        this.Controls.Add(this._lblViejos);
        this.Controls.Add(this.lblExplicacion);
        this.Controls.Add(this.panelBottom);
        this.MinimizeBox = false;
        this.Name = "FrmCajaFaltanteComplemento";
        this.Size = new System.Drawing.Size(1000, 540);
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Cobros de complementos que no entraron a la caja";
        ((System.ComponentModel.ISupportInitialize)(this.panelTop)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.panelBottom)).EndInit();
        this.panelBottom.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
        this.ResumeLayout(false);
    }

    /// <summary>
    /// Sets the caption, width, editability and optional custom display format of one column. A
    /// field the view lacks is ignored.
    /// </summary>
    private void imc(string campo, string titulo, int ancho, string? formato = null, bool editable = false)
    {
        var c = _view.Columns.ColumnByFieldName(campo);
        if (c is null) return;
        c.Caption = titulo;
        c.Width = ancho;
        c.OptionsColumn.AllowEdit = editable;
        if (formato != null)
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            c.DisplayFormat.FormatString = formato;
        }
    }
}
