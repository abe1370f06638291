/*
 * Shows a dialog where the user records the physical count of one article roll by roll, one row
 * per roll in a DataTable bound to a DevExpress grid. On load the table is filled in layers: first
 * the rolls the system lists for the article and warehouse, then the lines already captured in
 * this count (matched to existing rows or appended), then the suggested numbering series for new
 * rolls. Every add, edit or delete in the table recalculates the totals and compares them with the
 * previously captured article total. Saving assigns numbers to unnumbered rows and rejects
 * duplicate numbers and new rolls without meters. It also asks for confirmation about uncounted
 * system rolls and about a sum that doesn't match, then hands the lines to
 * ConteoLoteService.GuardarLineas and closes with OK. The editable flag disables the generate,
 * remove and save buttons and makes every defined grid column read-only.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Inventario;
using IxriZo.Inventario;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Conteo físico de un artículo con trazabilidad, <b>rollo por rollo</b>: por cada pieza un renglón con su
/// <b>número de rollo y sus metros contados</b>.
///
/// <para>El renglón es el <b>rollo</b>, no el artículo: la suma de las piezas es la cantidad contada y se cuadra
/// contra el total físico que ya se hubiera capturado del artículo.</para>
/// </summary>
public sealed class FrmConteoRollos : XtraForm
{
    readonly int _idConteo;
    readonly int _idArticulo;
    readonly string _clave;
    readonly string _nombre;
    readonly string _almacenNombre;
    readonly int? _idAlmacen;
    /// <summary>
    /// Held already rounded. Null means there is nothing to reconcile against, so the
    /// reconciliation label stays empty and Guardar skips the mismatch question.
    /// </summary>
    readonly decimal? _totalCapturado;
    readonly bool _editable;
    /// <summary>
    /// Holds one row per roll with columns IdLote, NumeroLote, Sistema, Contado and EsNuevo. Every
    /// list and check in the form reads from this table, not from the grid.
    /// </summary>
    readonly DataTable _dt = new();

    /// <summary>
    /// These are the numbering series defaults, which the values read in Load replace. The
    /// consecutive number advances after generating rows and after a save that fills in numbers, so
    /// later rolls don't reuse a number already handed out.
    /// </summary>
    int _siguienteConsecutivo = 1;
    int _anchoSerie = 4;
    string _prefijoSerie = "R-";

    /// <summary>Total acumulado que quedó guardado (la suma de los rollos contados). Solo válido al cerrar con OK.</summary>
    public decimal? TotalGuardado { get; private set; }

    /// <param name="totalCapturado">Total físico que el usuario ya capturó para el artículo (puede ser nulo).</param>
    /// <param name="editable">
    /// True si el conteo aún permite cambios: con <paramref name="editable"/>
    /// false la pantalla se ve pero no se puede escribir ni guardar.
    /// </param>
    public FrmConteoRollos(int idConteo, int idArticulo, string clave, string nombre, string almacenNombre,
        int? idAlmacen, decimal? totalCapturado, bool editable)
    {
        _idConteo = idConteo;
        _idArticulo = idArticulo;
        _clave = clave ?? string.Empty;
        _nombre = nombre ?? string.Empty;
        _almacenNombre = almacenNombre ?? string.Empty;
        _idAlmacen = idAlmacen;
        // Rounded with the same CapturaRollos.Redondear used on the roll sums, so that comparing
        // the two totals gives exactly zero when they match.
        _totalCapturado = totalCapturado.HasValue ? CapturaRollos.Redondear(totalCapturado.Value) : null;
        _editable = editable;
        // The order matters: the controls must exist before ConfigurarUi writes to them, and the
        // table needs its columns before the grid is bound to it.
        InitializeComponent();
        ConstruirTabla();
        ConfigurarUi();
    }

    void ConstruirTabla()
    {
        _dt.Columns.Add("IdLote", typeof(int));
        _dt.Columns.Add("NumeroLote", typeof(string));
        _dt.Columns.Add("Sistema", typeof(decimal));   // metros que el sistema cree, solo lectura
        _dt.Columns.Add("Contado", typeof(decimal));   // DBNull si el usuario no capturó este rollo
        _dt.Columns.Add("EsNuevo", typeof(bool));      // rollo creado aquí: apareció pero no estaba en el sistema
        // RowChanged fires on both Rows.Add and cell edits, so generated, loaded and edited rows
        // all refresh the totals without an explicit call.
        _dt.RowChanged += (_, _) => ActualizarTotales();
        _dt.RowDeleted += (_, _) => ActualizarTotales();
    }

    void ConfigurarUi()
    {
        // The warehouse part is added only when a name was given; a null name was turned into an
        // empty string in the constructor.
        lblArticulo.Text = _clave + "  ·  " + _nombre + (_almacenNombre.Length > 0 ? "     ·     Almacén: " + _almacenNombre : string.Empty);
        lblTotalCapturado.Text = _totalCapturado.HasValue
            ? $"Total contado del artículo: {_totalCapturado.Value:N2} m"
            : "Sin total capturado: la suma de las piezas será el total contado.";

        // Número editable solo en las piezas que este conteo creó; las del sistema vienen identificadas.
        var editorNumero = new RepositoryItemSpinEdit { IsFloatValue = true, MinValue = 0m, MaxValue = 999999m };
        // With mask n2 and a range of 0 to 999999, negative meters cannot be typed in the grid.
        editorNumero.Mask.EditMask = "n2";
        gridRollos.RepositoryItems.Add(editorNumero);

        // Only these three columns are defined. Sistema is always read-only, and the other two
        // become read-only as well when the form is not editable (see Far).
        Far("NumeroLote", "N° de rollo", ancho: 150, soloLectura: false);
        Far("Sistema", "Metros en el sistema", ancho: 150, soloLectura: true, fmt: "n2");
        Far("Contado", "Metros contados", ancho: 150, soloLectura: false, editor: editorNumero, fmt: "n2");

        gridRollos.DataSource = _dt;
        // Generar y quitar son captura: un conteo cerrado o ya aplicado no se toca.
        btnGenerar.Enabled = btnQuitar.Enabled = btnGuardar.Enabled = _editable;
    }

    void FrmConteoRollos_Load(object sender, System.EventArgs e)
    {
        // 1) Las piezas que el sistema conoce en este almacén, con su saldo, SIN marcar capturado: que el usuario
        //    vea primero el anaquel completo y decida cuáles cuenta.
        foreach (var lote in RolloService.ObtenerRollos(_idArticulo, _idAlmacen))
        {
            var fila = _dt.NewRow();
            fila["IdLote"] = lote.IdLote;
            fila["NumeroLote"] = lote.NumeroLote;
            fila["Sistema"] = lote.CantidadActual;
            // DBNull rather than 0 keeps two meanings apart: a blank roll keeps its balance when
            // the count is applied, while an explicit 0 records that the roll is gone.
            fila["Contado"] = System.DBNull.Value;
            fila["EsNuevo"] = false;
            _dt.Rows.Add(fila);
        }

        // 2) Encima, lo que ya se había capturado en este conteo: metros contados y rollos nuevos.
        foreach (var cap in ConteoLoteService.ObtenerLineasCapturadas(_idConteo, _idArticulo))
        {
            // Un rollo existente (IdLote > 0) se casa por su id; uno nuevo (IdLote <= 0) aún no tiene id y se casa
            // por su número.
            var fila = cap.IdLote > 0
                ? _dt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt32(r["IdLote"]) == cap.IdLote)
                : _dt.Rows.Cast<DataRow>().FirstOrDefault(r =>
                    string.Equals(r["NumeroLote"]?.ToString()?.Trim(), cap.NumeroLote.Trim(), System.StringComparison.OrdinalIgnoreCase));
            // A matched row only takes the captured meters. It keeps its own IdLote, its system
            // quantity and its EsNuevo flag.
            if (fila != null)
            {
                fila["Contado"] = cap.Contado.HasValue ? (object)cap.Contado.Value : System.DBNull.Value;
            }
            else
            {
                // A captured line with no matching row is appended. EsNuevo is true only for ids
                // <= 0, so a line with a positive id that the system no longer lists comes back as
                // a system roll, whose number cannot be edited and which cannot be removed.
                var nueva = _dt.NewRow();
                nueva["IdLote"] = cap.IdLote;
                nueva["NumeroLote"] = cap.NumeroLote;
                nueva["Sistema"] = cap.ExistenciaSistema;
                nueva["Contado"] = cap.Contado.HasValue ? (object)cap.Contado.Value : System.DBNull.Value;
                nueva["EsNuevo"] = cap.IdLote <= 0;
                _dt.Rows.Add(nueva);
            }
        }

        // 3) Número propuesto para los rollos que se creen, leído de lo que ya está guardado en la base.
        var sugerido = RolloService.SugerirNumero(_idArticulo, null);
        _prefijoSerie = sugerido.Prefijo;
        _siguienteConsecutivo = sugerido.Consecutivo;
        _anchoSerie = sugerido.Ancho;

        // Called explicitly because an empty table raises no row events, and the labels would
        // otherwise keep their designer text.
        ActualizarTotales();
        // Conteo nuevo: el usuario decide cuántas piezas genera. Conteo existente: se revisa lo capturado.
        if (_dt.Rows.Count == 0)
        {
            spnCuantos.Focus();
        }
        else
        {
            gridRollos.Focus();
        }
    }

    void BtnGenerar_Click(object sender, System.EventArgs e) => GenerarRenglones();
    void BtnQuitar_Click(object sender, System.EventArgs e) => QuitarRenglon();
    void BtnGuardar_Click(object sender, System.EventArgs e) => Guardar();
    /// <summary>
    /// Cancel leaves TotalGuardado null, so the caller has nothing to read.
    /// </summary>
    void BtnCancelar_Click(object sender, System.EventArgs e) { DialogResult = DialogResult.Cancel; Close(); }

    void VistaRollos_ShowingEditor(object sender, CancelEventArgs e)
    {
        // El número de un rollo que ya apareció en el sistema no se altera: ahí la identidad es ese número.
        if (vistaRollos.FocusedColumn?.FieldName != "NumeroLote") return;
        var fila = vistaRollos.GetDataRow(vistaRollos.FocusedRowHandle);
        // A row whose EsNuevo is DBNull is treated as new here, so its number stays editable.
        if (fila != null && fila["EsNuevo"] != DBNull.Value && !Convert.ToBoolean(fila["EsNuevo"]))
        {
            e.Cancel = true;
        }
    }

    /// <summary>Agrega <see cref="spnCuantos"/> renglones para rollos que el sistema no conocía, con su número correlativo.</summary>
    void GenerarRenglones()
    {
        int cuantos = (int)spnCuantos.Value;
        // The designer limits the spin editor to 1–999, so this guard only matters if that range
        // is changed.
        if (cuantos <= 0) return;

        var numeros = CapturaRollos.Generar(_prefijoSerie, _siguienteConsecutivo, cuantos, _anchoSerie);
        // The row count before adding is the data-source index of the first generated row, which
        // is used below to focus it.
        int primeroNuevo = _dt.Rows.Count;
        for (int i = 0; i < cuantos; i++)
        {
            var fila = _dt.NewRow();
            fila["IdLote"] = 0;
            // If Generar returns fewer numbers than requested, the remaining rows start unnumbered
            // and Guardar numbers them.
            fila["NumeroLote"] = i < numeros.Count ? numeros[i] : string.Empty;
            fila["Sistema"] = 0m;
            // Si se dio el metraje de cada rollo, se propone; si no, los metros quedan en blanco.
            fila["Contado"] = spnMetrosStd.Value > 0 ? (object)spnMetrosStd.Value : System.DBNull.Value;
            fila["EsNuevo"] = true;
            _dt.Rows.Add(fila);
        }
        // Example: consecutive 5 with 3 rows requested uses 5, 6 and 7 and leaves 8 for the next
        // call.
        _siguienteConsecutivo += cuantos;

        // GetRowHandle maps the data-source index to the grid's row handle, which can differ when
        // the view is sorted. A negative handle means the row is not shown, so no focus or editor
        // is opened.
        int handle = vistaRollos.GetRowHandle(primeroNuevo);
        if (handle >= 0)
        {
            vistaRollos.FocusedRowHandle = handle;
            vistaRollos.FocusedColumn = vistaRollos.Columns["Contado"];
            gridRollos.Focus();
            vistaRollos.ShowEditor();
        }
    }

    void QuitarRenglon()
    {
        var fila = vistaRollos.GetDataRow(vistaRollos.FocusedRowHandle);
        if (fila == null) return;
        // Only rows created in this form or captured as new can be removed. A system roll stays in
        // the count and is zeroed instead.
        if (fila["EsNuevo"] == DBNull.Value || !Convert.ToBoolean(fila["EsNuevo"]))
        {
            XtraMessageBox.Show(
                "Esa pieza existe en el sistema y no se quita del conteo: si ya no está en el anaquel, "
                + "capture 0 en sus metros contados y al aplicar el conteo saldrá con su kardex.",
                "Pieza del sistema", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        // An Added row is removed from the table entirely, while other rows are only marked
        // Deleted. That is why every loop over _dt skips Deleted rows.
        vistaRollos.DeleteRow(vistaRollos.FocusedRowHandle);
    }

    /// <summary>Suma de lo capturado y cuadre contra el total físico ya capturado del artículo.</summary>
    void ActualizarTotales()
    {
        decimal suma = 0m;
        int conContado = 0;
        int sinContar = 0;
        foreach (DataRow fila in _dt.Rows)
        {
            // Reading a column of a Deleted row throws DeletedRowInaccessibleException, so these
            // rows must be skipped before any value is read.
            if (fila.RowState == DataRowState.Deleted) continue;
            if (fila["Contado"] == DBNull.Value) { sinContar++; continue; }
            // Each roll is rounded before it is added, the same way Guardar builds its total, so
            // the label and the saved sum agree.
            suma += CapturaRollos.Redondear(Convert.ToDecimal(fila["Contado"]));
            conContado++;
        }
        lblTotales.Text = $"{conContado} pieza(s) con metros   ·   {suma:N2} m en total" + (sinContar > 0 ? $"   ·   {sinContar} sin metros capturados" : string.Empty);

        if (!_totalCapturado.HasValue)
        {
            lblCuadre.Text = string.Empty;
            return;
        }
        // Cuadre contra el total físico YA capturado: cuánto falta o sobra, o confirmación.
        decimal diferencia = CapturaRollos.Redondear(suma - _totalCapturado.Value);
        if (diferencia == 0m)
        {
            lblCuadre.Text = "Cuadra con el total contado ✓";
            lblCuadre.Appearance.ForeColor = Color.FromArgb(0, 130, 60);
        }
        else
        {
            lblCuadre.Text = diferencia < 0m
                ? $"Faltan {Math.Abs(diferencia):N2} m para llegar al total contado"
                : $"Sobran {diferencia:N2} m contra el total contado";
            lblCuadre.Appearance.ForeColor = Color.FromArgb(200, 60, 40);
        }
    }

    void Guardar()
    {
        // These calls commit a value still being typed in the grid into its DataRow. Without them
        // the last edit would be missed by every check below.
        vistaRollos.CloseEditor();
        vistaRollos.UpdateCurrentRow();

        var filas = _dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).ToList();
        // Blank meters become 0 only in this list, which is used for numbering. The saved lines
        // read Contado from the rows again, so blank still means null.
        var rollos = filas.Select(r => new RolloCapturado(
            r["NumeroLote"]?.ToString(),
            r["Contado"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Contado"]))).ToList();

        // Un rollo nuevo sin número se rotula con el consecutivo del almacén, contándose los que en este mismo
        // guardado le ganaron la vuelta. Las filas siguen el orden de la lista, así que basta asignar por índice.
        var n = CapturaRollos.CompletarNumeros(rollos, _prefijoSerie, _siguienteConsecutivo, _anchoSerie);
        // filas and rollos are built from the same list in the same order, so index i refers to
        // the same roll in both.
        for (int i = 0; i < filas.Count; i++)
        {
            if (rollos[i].Numero.Length == 0)
            {
                filas[i]["NumeroLote"] = n.Rollos[i].Numero;
            }
        }
        if (n.Completados > 0) _siguienteConsecutivo = n.SiguienteConsecutivo;

        // El número de rollo identifica al rollo dentro del conteo: repetirlo revolvería dos piezas como una.
        var repetido = filas.GroupBy(r => (r["NumeroLote"]?.ToString() ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault(g => g.Count() > 1);
        if (repetido != null)
        {
            XtraMessageBox.Show($"El número de rollo \"{repetido.Key}\" viene repetido: cada pieza lleva el suyo.",
                "Número repetido", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // A new roll with blank or non-positive meters blocks the save entirely. A system roll
        // left blank only triggers the question below.
        var nuevos = filas.Where(r => Convert.ToBoolean(r["EsNuevo"])
                                      && (r["Contado"] == DBNull.Value || Convert.ToDecimal(r["Contado"]) <= 0)).ToList();
        if (nuevos.Count > 0)
        {
            // Un rollo nuevo SIN metros no cuenta nada: no se guarda.
            XtraMessageBox.Show(
                $"Hay {nuevos.Count} rollo(s) nuevo(s) sin metros. Escriba cuánto mide cada uno, "
                + "o quite el renglón: un rollo nuevo de 0 m no es un rollo.",
                "Faltan metros", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // These rolls are saved with a null count, which keeps their system balance.
        int sinMetros = filas.Count(r => !Convert.ToBoolean(r["EsNuevo"]) && r["Contado"] == DBNull.Value);
        if (sinMetros > 0
            && XtraMessageBox.Show(
                $"{sinMetros} pieza(s) del sistema quedaron SIN metros capturados y conservan su saldo al aplicar "
                + "el conteo. Si alguna ya no está en el anaquel, capture 0 en sus metros.\r\n\r\n¿Guardar así?",
                "Piezas sin contar", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Blank rows are left out of the sum; 0 rows add nothing but still count as counted.
        decimal total = filas.Where(r => r["Contado"] != DBNull.Value)
                             .Sum(r => CapturaRollos.Redondear(Convert.ToDecimal(r["Contado"])));

        // With no captured total, the sum of the rolls is saved without asking.
        if (_totalCapturado.HasValue && CapturaRollos.Redondear(total - _totalCapturado.Value) != 0m)
        {
            // La suma de las piezas SÍ es la cantidad de este conteo; si ya había un total físico y no cuadra, se
            // elige cuál queda. Al guardar por rollo la suma manda, y el usuario lo sabe de una vez.
            DialogResult elegida = XtraMessageBox.Show(
                $"La suma de las piezas es {total:N2} m y el total contado fue {_totalCapturado.Value:N2} m.\r\n\r\n"
                + $"¿Guardar {total:N2} m como el total contado del artículo?\r\n\r\n"
                + "Sí = el conteo se queda con la suma de las piezas.\r\nNo = volver a la captura.",
                "La suma no cuadra con el total", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (elegida != DialogResult.Yes) return;
        }

        // New rolls keep IdLote 0 or their negative id. The numbers are trimmed here, matching how
        // Load compares them.
        var lineas = filas.Select(r => new LoteConteoLinea
        {
            IdLote = Convert.ToInt32(r["IdLote"]),
            NumeroLote = (r["NumeroLote"]?.ToString() ?? string.Empty).Trim(),
            Caducidad = null,
            ExistenciaSistema = r["Sistema"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Sistema"]),
            // Una pieza SIN metros va con Contado nulo: conserva su saldo. Un 0 explícito sí es conteo físico
            // de rollo agotado.
            Contado = r["Contado"] == DBNull.Value ? (decimal?)null : CapturaRollos.Redondear(Convert.ToDecimal(r["Contado"])),
        }).ToList();

        Cursor = Cursors.WaitCursor;
        try
        {
            // TotalGuardado is set only when GuardarLineas returns. On an exception the dialog
            // stays open with its rows, so the user can retry.
            TotalGuardado = ConteoLoteService.GuardarLineas(_idConteo, _idArticulo, lineas);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (System.Exception ex)
        {
            XtraMessageBox.Show("No se guardó el conteo por rollo: " + ex.Message, "Error",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on both success and failure, so the wait cursor is always restored.
            Cursor = Cursors.Default;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Controls added later are docked first, so panelPie docks to the bottom, then lblArticulo,
    /// lblTotalCapturado, flujoGenerar and lblAyuda stack at the top. The grid, added first, fills
    /// what is left.
    /// </summary>
    private void InitializeComponent()
    {
        this.lblArticulo = new DevExpress.XtraEditors.LabelControl();
        this.lblTotalCapturado = new DevExpress.XtraEditors.LabelControl();
        this.flujoGenerar = new System.Windows.Forms.FlowLayoutPanel();
        this.lblNuevos = new DevExpress.XtraEditors.LabelControl();
        this.lblCuantos = new DevExpress.XtraEditors.LabelControl();
        this.spnCuantos = new DevExpress.XtraEditors.SpinEdit();
        this.lblMetrosStd = new DevExpress.XtraEditors.LabelControl();
        this.spnMetrosStd = new DevExpress.XtraEditors.SpinEdit();
        this.btnGenerar = new DevExpress.XtraEditors.SimpleButton();
        this.btnQuitar = new DevExpress.XtraEditors.SimpleButton();
        this.lblAyuda = new DevExpress.XtraEditors.LabelControl();
        this.gridRollos = new DevExpress.XtraGrid.GridControl();
        this.vistaRollos = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.panelPie = new System.Windows.Forms.TableLayoutPanel();
        this.lblTotales = new DevExpress.XtraEditors.LabelControl();
        this.lblCuadre = new DevExpress.XtraEditors.LabelControl();
        this.flujoBotones = new System.Windows.Forms.FlowLayoutPanel();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)(this.spnCuantos.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnMetrosStd.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridRollos)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.vistaRollos)).BeginInit();
        this.flujoGenerar.SuspendLayout();
        this.panelPie.SuspendLayout();
        this.flujoBotones.SuspendLayout();
        this.SuspendLayout();
        //
        // lblArticulo
        //
        this.lblArticulo.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        this.lblArticulo.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 90, 158);
        this.lblArticulo.Appearance.Options.UseFont = true;
        this.lblArticulo.Appearance.Options.UseForeColor = true;
        this.lblArticulo.Appearance.Options.UseTextOptions = true;
        this.lblArticulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblArticulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblArticulo.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblArticulo.Location = new System.Drawing.Point(0, 0);
        this.lblArticulo.Name = "lblArticulo";
        this.lblArticulo.Padding = new System.Windows.Forms.Padding(12, 8, 12, 2);
        this.lblArticulo.Size = new System.Drawing.Size(860, 27);
        this.lblArticulo.TabIndex = 0;
        this.lblArticulo.Text = "Artículo";
        //
        // lblTotalCapturado
        //
        this.lblTotalCapturado.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5F);
        this.lblTotalCapturado.Appearance.Options.UseFont = true;
        this.lblTotalCapturado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblTotalCapturado.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblTotalCapturado.Location = new System.Drawing.Point(0, 27);
        this.lblTotalCapturado.Name = "lblTotalCapturado";
        this.lblTotalCapturado.Padding = new System.Windows.Forms.Padding(12, 0, 12, 6);
        this.lblTotalCapturado.Size = new System.Drawing.Size(860, 23);
        this.lblTotalCapturado.TabIndex = 1;
        this.lblTotalCapturado.Text = "Total contado del artículo";
        //
        // flujoGenerar: "¿Cuántos rollos nuevos?  [n]  Metros de cada uno: [m]  [Agregar renglones]  [Quitar renglón]".
        //
        this.flujoGenerar.AutoSize = true;
        this.flujoGenerar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flujoGenerar.Controls.Add(this.lblNuevos);
        this.flujoGenerar.Controls.Add(this.lblCuantos);
        this.flujoGenerar.Controls.Add(this.spnCuantos);
        this.flujoGenerar.Controls.Add(this.lblMetrosStd);
        this.flujoGenerar.Controls.Add(this.spnMetrosStd);
        this.flujoGenerar.Controls.Add(this.btnGenerar);
        this.flujoGenerar.Controls.Add(this.btnQuitar);
        this.flujoGenerar.Dock = System.Windows.Forms.DockStyle.Top;
        this.flujoGenerar.Location = new System.Drawing.Point(0, 50);
        this.flujoGenerar.Name = "flujoGenerar";
        this.flujoGenerar.Padding = new System.Windows.Forms.Padding(9, 2, 9, 2);
        this.flujoGenerar.Size = new System.Drawing.Size(860, 40);
        this.flujoGenerar.TabIndex = 2;
        //
        // lblNuevos
        //
        this.lblNuevos.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
        this.lblNuevos.Appearance.Options.UseFont = true;
        this.lblNuevos.Location = new System.Drawing.Point(12, 12);
        this.lblNuevos.Margin = new System.Windows.Forms.Padding(3, 10, 9, 3);
        this.lblNuevos.Name = "lblNuevos";
        this.lblNuevos.Size = new System.Drawing.Size(170, 13);
        this.lblNuevos.TabIndex = 6;
        this.lblNuevos.Text = "Rollos que el sistema no conocía:";
        //
        // lblCuantos
        //
        this.lblCuantos.Location = new System.Drawing.Point(6, 12);
        this.lblCuantos.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
        this.lblCuantos.Name = "lblCuantos";
        this.lblCuantos.Size = new System.Drawing.Size(115, 13);
        this.lblCuantos.TabIndex = 0;
        this.lblCuantos.Text = "¿Cuántos rollos nuevos?";
        //
        // spnCuantos
        //
        this.spnCuantos.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
        this.spnCuantos.Location = new System.Drawing.Point(127, 8);
        this.spnCuantos.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.spnCuantos.Name = "spnCuantos";
        this.spnCuantos.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton()});
        this.spnCuantos.Properties.MaxValue = new decimal(new int[] { 999, 0, 0, 0 });
        this.spnCuantos.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        this.spnCuantos.Size = new System.Drawing.Size(60, 20);
        this.spnCuantos.TabIndex = 1;
        //
        // lblMetrosStd
        //
        this.lblMetrosStd.Location = new System.Drawing.Point(193, 12);
        this.lblMetrosStd.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
        this.lblMetrosStd.Name = "lblMetrosStd";
        this.lblMetrosStd.Size = new System.Drawing.Size(75, 13);
        this.lblMetrosStd.TabIndex = 2;
        this.lblMetrosStd.Text = "Metros de c/u:";
        //
        // spnMetrosStd
        //
        this.spnMetrosStd.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        this.spnMetrosStd.Location = new System.Drawing.Point(274, 8);
        this.spnMetrosStd.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.spnMetrosStd.Name = "spnMetrosStd";
        this.spnMetrosStd.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton()});
        this.spnMetrosStd.Properties.IsFloatValue = true;
        this.spnMetrosStd.Properties.Mask.EditMask = "n2";
        this.spnMetrosStd.Properties.MaxValue = new decimal(new int[] { 999999, 0, 0, 0 });
        this.spnMetrosStd.Size = new System.Drawing.Size(90, 20);
        this.spnMetrosStd.TabIndex = 3;
        //
        // btnGenerar
        //
        this.btnGenerar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
        this.btnGenerar.Appearance.ForeColor = System.Drawing.Color.White;
        this.btnGenerar.Appearance.Options.UseBackColor = true;
        this.btnGenerar.Appearance.Options.UseForeColor = true;
        this.btnGenerar.Location = new System.Drawing.Point(370, 5);
        this.btnGenerar.Name = "btnGenerar";
        this.btnGenerar.Size = new System.Drawing.Size(140, 26);
        this.btnGenerar.TabIndex = 4;
        this.btnGenerar.Text = "Agregar renglones";
        this.btnGenerar.Click += new System.EventHandler(this.BtnGenerar_Click);
        //
        // btnQuitar
        //
        this.btnQuitar.Location = new System.Drawing.Point(516, 5);
        this.btnQuitar.Name = "btnQuitar";
        this.btnQuitar.Size = new System.Drawing.Size(120, 26);
        this.btnQuitar.TabIndex = 5;
        this.btnQuitar.Text = "Quitar renglón";
        this.btnQuitar.Click += new System.EventHandler(this.BtnQuitar_Click);
        //
        // lblAyuda
        //
        this.lblAyuda.Appearance.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
        this.lblAyuda.Appearance.Options.UseForeColor = true;
        this.lblAyuda.Appearance.Options.UseTextOptions = true;
        this.lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblAyuda.Location = new System.Drawing.Point(0, 122);
        this.lblAyuda.Name = "lblAyuda";
        this.lblAyuda.Padding = new System.Windows.Forms.Padding(12, 4, 12, 4);
        this.lblAyuda.Size = new System.Drawing.Size(860, 21);
        this.lblAyuda.TabIndex = 3;
        this.lblAyuda.Text = "Escriba los metros contados de cada pieza. Una pieza que ya no está se captura en 0; una que se deja en blanco conserva su saldo.";
        //
        // gridRollos
        //
        this.gridRollos.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridRollos.Location = new System.Drawing.Point(0, 143);
        this.gridRollos.MainView = this.vistaRollos;
        this.gridRollos.Name = "gridRollos";
        this.gridRollos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
        this.vistaRollos});
        this.gridRollos.Size = new System.Drawing.Size(860, 275);
        this.gridRollos.TabIndex = 4;
        //
        // vistaRollos
        //
        this.vistaRollos.GridControl = this.gridRollos;
        this.vistaRollos.Name = "vistaRollos";
        this.vistaRollos.OptionsSelection.EnableAppearanceFocusedCell = false;
        this.vistaRollos.OptionsView.ShowGroupPanel = false;
        this.vistaRollos.ShowingEditor += new System.ComponentModel.CancelEventHandler(this.VistaRollos_ShowingEditor);
        //
        // panelPie: dos columnas. A la izquierda el total contado y el cuadre; a la derecha los botones Guardar y
        // Cancelar, que ocupan las dos filas y se quedan siempre visibles al pie.
        //
        this.panelPie.AutoSize = true;
        this.panelPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.panelPie.ColumnCount = 2;
        this.panelPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.panelPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.panelPie.Controls.Add(this.lblTotales, 0, 0);
        this.panelPie.Controls.Add(this.lblCuadre, 0, 1);
        this.panelPie.Controls.Add(this.flujoBotones, 1, 0);
        this.panelPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.panelPie.Location = new System.Drawing.Point(0, 418);
        this.panelPie.Name = "panelPie";
        this.panelPie.Padding = new System.Windows.Forms.Padding(9, 4, 9, 6);
        this.panelPie.RowCount = 2;
        this.panelPie.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.panelPie.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.panelPie.SetRowSpan(this.flujoBotones, 2);
        this.panelPie.Size = new System.Drawing.Size(860, 62);
        this.panelPie.TabIndex = 5;
        //
        // lblTotales
        //
        this.lblTotales.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
        this.lblTotales.Appearance.Options.UseFont = true;
        this.lblTotales.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this.lblTotales.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblTotales.Location = new System.Drawing.Point(12, 7);
        this.lblTotales.Name = "lblTotales";
        this.lblTotales.Size = new System.Drawing.Size(560, 22);
        this.lblTotales.TabIndex = 0;
        this.lblTotales.Text = "0 pieza(s)";
        //
        // lblCuadre
        //
        this.lblCuadre.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
        this.lblCuadre.Appearance.Options.UseFont = true;
        this.lblCuadre.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this.lblCuadre.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblCuadre.Location = new System.Drawing.Point(12, 35);
        this.lblCuadre.Name = "lblCuadre";
        this.lblCuadre.Size = new System.Drawing.Size(560, 22);
        this.lblCuadre.TabIndex = 1;
        //
        // flujoBotones
        //
        this.flujoBotones.AutoSize = true;
        this.flujoBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flujoBotones.Controls.Add(this.btnGuardar);
        this.flujoBotones.Controls.Add(this.btnCancelar);
        this.flujoBotones.Anchor = System.Windows.Forms.AnchorStyles.Right;
        this.flujoBotones.WrapContents = false;
        this.flujoBotones.Location = new System.Drawing.Point(578, 7);
        this.flujoBotones.Name = "flujoBotones";
        this.flujoBotones.Size = new System.Drawing.Size(270, 38);
        this.flujoBotones.TabIndex = 2;
        //
        // btnCancelar
        //
        this.btnCancelar.Location = new System.Drawing.Point(167, 3);
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new System.Drawing.Size(100, 32);
        this.btnCancelar.TabIndex = 1;
        this.btnCancelar.Text = "Cancelar";
        this.btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
        //
        // btnGuardar
        //
        this.btnGuardar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 130, 60);
        this.btnGuardar.Appearance.ForeColor = System.Drawing.Color.White;
        this.btnGuardar.Appearance.Options.UseBackColor = true;
        this.btnGuardar.Appearance.Options.UseForeColor = true;
        this.btnGuardar.Location = new System.Drawing.Point(3, 3);
        this.btnGuardar.Name = "btnGuardar";
        this.btnGuardar.Size = new System.Drawing.Size(158, 32);
        this.btnGuardar.TabIndex = 0;
        this.btnGuardar.Text = "Guardar conteo por rollo";
        this.btnGuardar.Click += new System.EventHandler(this.BtnGuardar_Click);
        //
        // FrmConteoRollos
        //
        this.ClientSize = new System.Drawing.Size(860, 480);
        this.Controls.Add(this.gridRollos);
        this.Controls.Add(this.lblAyuda);
        this.Controls.Add(this.flujoGenerar);
        this.Controls.Add(this.lblTotalCapturado);
        this.Controls.Add(this.lblArticulo);
        this.Controls.Add(this.panelPie);
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(520, 380);
        this.Name = "FrmConteoRollos";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Conteo físico por rollo";
        this.Load += new System.EventHandler(this.FrmConteoRollos_Load);
        ((System.ComponentModel.ISupportInitialize)(this.spnCuantos.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnMetrosStd.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridRollos)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.vistaRollos)).EndInit();
        this.flujoGenerar.ResumeLayout(false);
        this.flujoGenerar.PerformLayout();
        this.panelPie.ResumeLayout(false);
        this.panelPie.PerformLayout();
        this.flujoBotones.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.ComponentModel.IContainer components;
    private LabelControl lblArticulo;
    private LabelControl lblTotalCapturado;
    private LabelControl lblNuevos;
    private FlowLayoutPanel flujoGenerar;
    private LabelControl lblCuantos;
    /// <summary>
    /// Limited by the designer to 1–999 whole rolls per click of Agregar renglones.
    /// </summary>
    private SpinEdit spnCuantos;
    private LabelControl lblMetrosStd;
    private SpinEdit spnMetrosStd;
    private SimpleButton btnGenerar;
    private SimpleButton btnQuitar;
    private LabelControl lblAyuda;
    private GridControl gridRollos;
    /// <summary>
    /// Its ShowingEditor handler keeps system roll numbers from being edited.
    /// </summary>
    private GridView vistaRollos;
    private TableLayoutPanel panelPie;
    private LabelControl lblTotales;
    private LabelControl lblCuadre;
    private FlowLayoutPanel flujoBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnGuardar;

    /// <summary>Columna de la <see cref="vistaRollos"/>.</summary>
    void Far(string fn, string cap, int ancho, bool soloLectura, RepositoryItem editor = null, string fmt = "")
    {
        var col = new GridColumn
        {
            FieldName = fn,
            Caption = cap,
            Width = ancho,
            VisibleIndex = vistaRollos.Columns.Count,
        };
        // soloLectura is combined with the form-wide flag, so a closed count leaves every defined
        // column read-only whatever the caller passed.
        col.OptionsColumn.ReadOnly = soloLectura || !_editable;
        if (editor != null) col.ColumnEdit = editor;
        // An empty fmt keeps the column's default display; a non-empty one is applied as a numeric
        // format such as "n2".
        if (fmt.Length > 0)
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = fmt;
        }
        vistaRollos.Columns.Add(col);
    }
}
