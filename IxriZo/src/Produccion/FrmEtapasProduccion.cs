/*
 * Maintains the catalog of production stages in a grid plus an edit panel, working on a DataTable
 * built from EtapasProduccionService. On Load, Cargar first probes the table, then lists every
 * stage, active or not. It sets _catalogoLeido, which gates the three editing buttons and whether
 * the work-center lookup is filled at all. Selecting a row copies it into the editors and into
 * _idSel. Guardar sends an Etapa whose IdEtapa is _idSel, so 0 creates a stage and any other value
 * updates one. Colors travel as HTML text through ColorTranslator in both directions.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Produccion;

/// <summary>
/// Catálogo de las etapas por las que pasa una prenda en producción
/// (<c>ProduccionEtapa</c>): Corte, Confección, Terminado, o las que cada cliente necesite.
/// Cada etapa tiene un orden, un color (para los indicadores y el avance) y un centro de trabajo.
/// </summary>
/// <remarks>
/// Las etapas son datos de la planta, no una lista fija del sistema: por eso se alta desde aquí
/// y se recorren en el orden que se configuró. No se borran: al desactivar dejan de elegirse en
/// las pantallas nuevas, pero los eventos ya registrados siguen apuntando a su etapa.
/// </remarks>
public class FrmEtapasProduccion : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Used as the window text and as the caption of every message box on this form.
    /// </summary>
    private const string Titulo = "Etapas de producción";

    /// <summary>Color con el que arranca el selector cuando la etapa nueva todavía no tiene uno.</summary>
    private static readonly System.Drawing.Color ColorEtapaPorOmision =
        System.Drawing.Color.FromArgb(66, 165, 245);

    /// <summary>
    /// Id de la etapa cargada en el formulario, o 0 si el formulario está en alta.
    /// </summary>
    private int _idSel;

    /// <summary>Se vuelve verdadero solo si se pudieron leer las etapas.</summary>
    private bool _catalogoLeido;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.DataGridView grid;
    private System.Windows.Forms.FlowLayoutPanel flpCampos;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaClave;
    private DevExpress.XtraEditors.LabelControl lblClave;
    private DevExpress.XtraEditors.TextEdit txtClave;
    private System.Windows.Forms.TableLayoutPanel tlpCdaldaZambre;
    private DevExpress.XtraEditors.LabelControl lblNombre;
    private DevExpress.XtraEditors.TextEdit txtNombre;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaOrden;
    private DevExpress.XtraEditors.LabelControl lblOrden;
    private DevExpress.XtraEditors.SpinEdit spnOrden;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaColor;
    private DevExpress.XtraEditors.LabelControl lblColor;
    private DevExpress.XtraEditors.ColorEdit colColor;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCentro;
    private DevExpress.XtraEditors.LabelControl lblCentro;
    private DevExpress.XtraEditors.LookUpEdit lkpCentro;
    private DevExpress.XtraEditors.CheckEdit chkActivo;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnNuevo;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnDesactivar;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;

    public FrmEtapasProduccion()
    {
        // InitializeComponent must run first because ConfigurarUi touches colColor and btnGuardar,
        // which it creates.
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Ajuste que conviene hacer en código: el color por omisión para una etapa nueva,
    /// el tema compartido del POS y el desplazamiento cuando la ventana no cabe.
    /// Se llama una vez desde el constructor, después de InitializeComponent.
    /// </summary>
    private void ConfigurarUi()
    {
        // El selector arranca con un color determinado; sin esto se abriría en blanco y la etapa
        // se guardaría sin color aunque el operario no haya decidido uno.
        colColor.Color = ColorEtapaPorOmision;
        TemaTouch.AccionPrincipal(btnGuardar);
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmEtapasProduccion_Load(object sender, EventArgs e)
    {
        Cargar();
        // If the probe or the read fails, the lookup is left without a data source and the editing
        // buttons stay disabled.
        if (_catalogoLeido) CargarCentros();
    }

    /// <summary>
    /// Llena el combo de centros de trabajo desde <c>ProduccionCentroTrabajo</c> (activos).
    /// Una etapa es válida sin centro —las operaciones genéricas, como embobinado, no están
    /// atadas a un centro—, por eso el control deja el valor en blanco.
    /// </summary>
    private void CargarCentros()
    {
        try
        {
            var tabla = new DataTable();
            // The column names "Id" and "Nombre" must match the ValueMember and DisplayMember set
            // on lkpCentro in InitializeComponent.
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Nombre", typeof(string));
            foreach (var centro in CentrosTrabajoService.Listar(soloActivos: true))
                tabla.Rows.Add(centro.IdCentroTrabajo, centro.Nombre);
            lkpCentro.Properties.DataSource = tabla;
        }
        catch (Exception ex) { ErroresUi.Mostrar(this, "FrmEtapasProduccion.CargarCentros", "No se pudo cargar la lista de centros de trabajo.", ex, null); }
    }

    private void Cargar()
    {
        try
        {
            // Todas, activas o no: el operario necesita ver también las que dio de baja para saber
            // que existen y por qué ya no aparecen al registrar.
            ResultadoSonda estado = EtapasProduccionService.SondearTabla();
            // Returning here skips filling the grid, but the finally block still runs
            // HabilitarAcciones, which disables the buttons.
            if (!estado.Disponible)
            {
                _catalogoLeido = false;
                SondaEsquema.Avisar(this, estado, "FrmEtapasProduccion.Esquema",
                    "Falta la tabla de etapas de producción. Aplique las migraciones (reinicie el programa).",
                    "Producción", MessageBoxIcon.Warning);
                return;
            }

            // CargarSeleccion and grid_CellFormatting read these columns back by name, so renaming
            // one breaks those methods.
            var tabla = new DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Orden", typeof(int));
            tabla.Columns.Add("Clave", typeof(string));
            tabla.Columns.Add("Nombre", typeof(string));
            tabla.Columns.Add("Color", typeof(string));
            tabla.Columns.Add("Centro", typeof(string));
            tabla.Columns.Add("Activo", typeof(bool));
            tabla.Columns.Add("IdCentro", typeof(int));   // oculta; se usa para llenar el form
            foreach (var e in EtapasProduccionService.Listar(soloActivas: false))
            {
                // A missing color becomes "" so the readers fall back to the default color. A
                // missing center becomes DBNull, which the `is int` test in CargarSeleccion turns
                // into null.
                tabla.Rows.Add(e.IdEtapa, e.Orden, e.Clave, e.Nombre,
                    e.Color ?? "", e.CentroNombre, e.Activo, e.IdCentroTrabajo ?? (object)DBNull.Value);
            }
            grid.DataSource = tabla;
            // Id and IdCentro stay in the table for CargarSeleccion but are hidden. The null
            // checks cover a grid that has not generated those columns.
            if (grid.Columns["Id"] != null) grid.Columns["Id"].Visible = false;
            if (grid.Columns["IdCentro"] != null) grid.Columns["IdCentro"].Visible = false;
            // Other Fill columns keep the default weight of 100. With five visible peers, Orden
            // gets 40 of 540 parts, about 7% of the width.
            if (grid.Columns["Orden"] != null) grid.Columns["Orden"].FillWeight = 40f;

            _catalogoLeido = true;
        }
        catch (Exception ex)
        {
            _catalogoLeido = false;
            ErroresUi.Mostrar(this, "FrmEtapasProduccion.Cargar", "No se pudieron cargar las etapas de producción.", ex, null);
        }
        finally { HabilitarAcciones(); }
    }

    /// <summary>
    /// All three actions share one flag. Cerrar is never disabled.
    /// </summary>
    private void HabilitarAcciones()
    {
        btnNuevo.Enabled = _catalogoLeido;
        btnGuardar.Enabled = _catalogoLeido;
        btnDesactivar.Enabled = _catalogoLeido;
    }

    /// <summary>
    /// Pinta la celda del color con el propio color de la etapa. El valor llega como
    /// texto hexadecimal ("#RRGGBB"), así que el operario puede reconocer la etapa de un
    /// vistazo sin leer el código.
    /// </summary>
    private void grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
        if (grid.Columns[e.ColumnIndex].Name != "Color") return;
        string hex = e.Value?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(hex)) return;
        // FromHtml throws on text it cannot parse. For example, "#42A5F5" gives RGB(66,165,245),
        // the same as ColorEtapaPorOmision.
        try { grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.BackColor = System.Drawing.ColorTranslator.FromHtml(hex); }
        catch { /* un color que no se puede leer deja la celda como estaba */ }
    }

    private void grid_SelectionChanged(object sender, EventArgs e) { CargarSeleccion(); }

    private void CargarSeleccion()
    {
        // There is no DataRowView when the grid has no current row, and then the editors keep
        // their values.
        var fila = grid.CurrentRow?.DataBoundItem as DataRowView;
        if (fila == null) return;
        _idSel = Convert.ToInt32(fila.Row["Id"]);
        txtClave.Text = fila.Row["Clave"]?.ToString() ?? "";
        txtNombre.Text = fila.Row["Nombre"]?.ToString() ?? "";
        spnOrden.Value = fila.Row["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(fila.Row["Orden"]);

        string hex = fila.Row["Color"]?.ToString() ?? "";
        // An empty or unparseable stored color falls back to the default, so the picker never
        // shows a blank value.
        try { colColor.Color = string.IsNullOrWhiteSpace(hex) ? ColorEtapaPorOmision : System.Drawing.ColorTranslator.FromHtml(hex); }
        catch { colColor.Color = ColorEtapaPorOmision; }

        // DBNull counts as inactive.
        chkActivo.Checked = fila.Row["Activo"] != DBNull.Value && Convert.ToBoolean(fila.Row["Activo"]);

        // DBNull and non-positive ids both become null, which makes the lookup show its NullText,
        // "(ninguno)".
        lkpCentro.EditValue = fila.Row["IdCentro"] is int id && id > 0 ? id : null;
    }

    private void LimpiarForm()
    {
        // Resetting to 0 makes the next Guardar create a stage instead of updating one.
        _idSel = 0;
        txtClave.Text = "";
        txtNombre.Text = "";
        spnOrden.Value = 0;
        colColor.Color = ColorEtapaPorOmision;
        lkpCentro.EditValue = null;
        chkActivo.Checked = true;
        // Nombre is the only field Guardar requires.
        txtNombre.Focus();
    }

    private void btnNuevo_Click(object sender, EventArgs e) { LimpiarForm(); }


    private void btnGuardar_Click(object sender, EventArgs e) { Guardar(); }

    /// <summary>
    /// Guarda el formulario. Si hay una etapa cargada la actualiza, si no la crea: el mismo botón,
    /// como en las demás pantallas del módulo.
    /// </summary>
    private void Guardar()
    {
        // This repeats the disabled-button rule, so a call that arrives without the button click
        // still stops.
        if (!_catalogoLeido) return;
        if (string.IsNullOrWhiteSpace(txtNombre.Text))
        {
            XtraMessageBox.Show(this, "Escriba el nombre de la etapa.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            txtNombre.Focus();
            return;
        }
        try
        {
            // Nombre is non-blank here because of the check above. Clave may still be an empty
            // string.
            var etapa = new EtapasProduccionService.Etapa
            {
                IdEtapa = _idSel,
                Clave = txtClave.Text.Trim(),
                Nombre = txtNombre.Text.Trim(),
                Orden = Convert.ToInt32(spnOrden.Value),
                IdCentroTrabajo = lkpCentro.EditValue is int idc && idc > 0 ? idc : (int?)null,
                Color = System.Drawing.ColorTranslator.ToHtml(colColor.Color),
                Activo = chkActivo.Checked,
            };
            // If the service throws, the form keeps its values so the operator can retry, and the
            // error text includes the id.
            EtapasProduccionService.Guardar(etapa);
            LimpiarForm();
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmEtapasProduccion.Guardar", "No se pudo guardar la etapa de producción.", ex, $"IdEtapa={_idSel}");
        }
    }

    private void btnDesactivar_Click(object sender, EventArgs e) { Desactivar(); }

    private void btnCerrar_Click(object sender, EventArgs e) { Close(); }

    /// <summary>
    /// Desactiva la etapa seleccionada.
    /// No se borra: un <c>ProduccionEventoMovimiento</c> ya registrado puede apuntar a esa etapa y
    /// romper la historia de la prenda. Pide confirmación en duro antes de tocarla.
    /// </summary>
    private void Desactivar()
    {
        if (!_catalogoLeido) return;
        // An _idSel of 0 means the form is in create mode with no stored stage loaded.
        if (_idSel <= 0) { XtraMessageBox.Show(this, "Seleccione una etapa.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        DialogResult resp = XtraMessageBox.Show(this,
            "¿Desactivar la etapa seleccionada? No se borra: deja de mostrarse en el flujo de producción.",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes, including closing the dialog, cancels the deactivation.
        if (resp != DialogResult.Yes) return;

        try
        {
            // After it succeeds, the form returns to create mode and the grid reloads with the
            // stage now shown as inactive.
            EtapasProduccionService.Desactivar(_idSel);
            LimpiarForm();
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmEtapasProduccion.Desactivar", "No se pudo desactivar la etapa de producción.", ex, $"IdEtapa={_idSel}");
        }
    }

    protected override void Dispose(bool disposing)
    {
        // InitializeComponent never assigns components, so this null check keeps Dispose from
        // throwing.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The last control added docks first, so flpBotones sits at the very bottom, flpCampos above
    /// it, and the grid fills the rest. Nuevo, Guardar and Desactivar start disabled until
    /// HabilitarAcciones runs. The order spinner accepts whole numbers up to 9999.
    /// </summary>
    private void InitializeComponent()
    {
        grid = new System.Windows.Forms.DataGridView();
        flpCampos = new System.Windows.Forms.FlowLayoutPanel();
        tlpCeldaClave = new System.Windows.Forms.TableLayoutPanel();
        lblClave = new DevExpress.XtraEditors.LabelControl();
        txtClave = new DevExpress.XtraEditors.TextEdit();
        tlpCdaldaZambre = new System.Windows.Forms.TableLayoutPanel();
        lblNombre = new DevExpress.XtraEditors.LabelControl();
        txtNombre = new DevExpress.XtraEditors.TextEdit();
        tlpCeldaOrden = new System.Windows.Forms.TableLayoutPanel();
        lblOrden = new DevExpress.XtraEditors.LabelControl();
        spnOrden = new DevExpress.XtraEditors.SpinEdit();
        tlpCeldaColor = new System.Windows.Forms.TableLayoutPanel();
        lblColor = new DevExpress.XtraEditors.LabelControl();
        colColor = new DevExpress.XtraEditors.ColorEdit();
        tlpCeldaCentro = new System.Windows.Forms.TableLayoutPanel();
        lblCentro = new DevExpress.XtraEditors.LabelControl();
        lkpCentro = new DevExpress.XtraEditors.LookUpEdit();
        chkActivo = new DevExpress.XtraEditors.CheckEdit();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnNuevo = new DevExpress.XtraEditors.SimpleButton();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnDesactivar = new DevExpress.XtraEditors.SimpleButton();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        flpCampos.SuspendLayout();
        tlpCeldaClave.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtClave.Properties).BeginInit();
        tlpCdaldaZambre.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
        tlpCeldaOrden.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spnOrden.Properties).BeginInit();
        tlpCeldaColor.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)colColor.Properties).BeginInit();
        tlpCeldaCentro.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lkpCentro.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // grid
        //
        grid.AllowUserToAddRows = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Dock = DockStyle.Fill;
        grid.MultiSelect = false;
        grid.Name = "grid";
        grid.ReadOnly = true;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.TabIndex = 0;
        grid.CellFormatting += grid_CellFormatting;
        grid.SelectionChanged += grid_SelectionChanged;
        //
        // flpCampos
        //
        flpCampos.AutoSize = true;
        flpCampos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpCampos.Controls.Add(tlpCeldaClave);
        flpCampos.Controls.Add(tlpCdaldaZambre);
        flpCampos.Controls.Add(tlpCeldaOrden);
        flpCampos.Controls.Add(tlpCeldaColor);
        flpCampos.Controls.Add(tlpCeldaCentro);
        flpCampos.Controls.Add(chkActivo);
        flpCampos.Dock = DockStyle.Bottom;
        flpCampos.Name = "flpCampos";
        flpCampos.Padding = new Padding(6, 6, 6, 0);
        flpCampos.TabIndex = 1;
        //
        // tlpCeldaClave
        //
        tlpCeldaClave.Anchor = AnchorStyles.Left;
        tlpCeldaClave.AutoSize = true;
        tlpCeldaClave.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaClave.ColumnCount = 2;
        tlpCeldaClave.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaClave.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaClave.Controls.Add(lblClave, 0, 0);
        tlpCeldaClave.Controls.Add(txtClave, 1, 0);
        tlpCeldaClave.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaClave.Name = "tlpCeldaClave";
        tlpCeldaClave.RowCount = 1;
        tlpCeldaClave.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaClave.TabIndex = 0;
        //
        // lblClave
        //
        lblClave.Anchor = AnchorStyles.Left;
        lblClave.Margin = new Padding(0, 3, 6, 3);
        lblClave.Name = "lblClave";
        lblClave.TabIndex = 0;
        lblClave.Text = "Clave:";
        //
        // txtClave
        //
        txtClave.Anchor = AnchorStyles.Left;
        txtClave.Margin = new Padding(0, 3, 0, 3);
        txtClave.Name = "txtClave";
        txtClave.Size = new System.Drawing.Size(110, 20);
        txtClave.TabIndex = 1;
        //
        // tlpCdaldaZambre
        //
        tlpCdaldaZambre.Anchor = AnchorStyles.Left;
        tlpCdaldaZambre.AutoSize = true;
        tlpCdaldaZambre.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCdaldaZambre.ColumnCount = 2;
        tlpCdaldaZambre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCdaldaZambre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCdaldaZambre.Controls.Add(lblNombre, 0, 0);
        tlpCdaldaZambre.Controls.Add(txtNombre, 1, 0);
        tlpCdaldaZambre.Margin = new Padding(0, 3, 12, 3);
        tlpCdaldaZambre.Name = "tlpCdaldaZambre";
        tlpCdaldaZambre.RowCount = 1;
        tlpCdaldaZambre.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCdaldaZambre.TabIndex = 1;
        //
        // lblNombre
        //
        lblNombre.Anchor = AnchorStyles.Left;
        lblNombre.Margin = new Padding(0, 3, 6, 3);
        lblNombre.Name = "lblNombre";
        lblNombre.TabIndex = 0;
        lblNombre.Text = "Nombre:";
        //
        // txtNombre
        //
        txtNombre.Anchor = AnchorStyles.Left;
        txtNombre.Margin = new Padding(0, 3, 0, 3);
        txtNombre.Name = "txtNombre";
        txtNombre.Size = new System.Drawing.Size(230, 20);
        txtNombre.TabIndex = 1;
        //
        // tlpCeldaOrden
        //
        tlpCeldaOrden.Anchor = AnchorStyles.Left;
        tlpCeldaOrden.AutoSize = true;
        tlpCeldaOrden.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaOrden.ColumnCount = 2;
        tlpCeldaOrden.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaOrden.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaOrden.Controls.Add(lblOrden, 0, 0);
        tlpCeldaOrden.Controls.Add(spnOrden, 1, 0);
        tlpCeldaOrden.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaOrden.Name = "tlpCeldaOrden";
        tlpCeldaOrden.RowCount = 1;
        tlpCeldaOrden.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaOrden.TabIndex = 2;
        //
        // lblOrden
        //
        lblOrden.Anchor = AnchorStyles.Left;
        lblOrden.Margin = new Padding(0, 3, 6, 3);
        lblOrden.Name = "lblOrden";
        lblOrden.TabIndex = 0;
        lblOrden.Text = "Orden:";
        //
        // spnOrden
        //
        spnOrden.Anchor = AnchorStyles.Left;
        spnOrden.EditValue = 0m;
        spnOrden.Margin = new Padding(0, 3, 0, 3);
        spnOrden.Name = "spnOrden";
        spnOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        spnOrden.Properties.IsFloatValue = false;
        spnOrden.Properties.MaxValue = 9999m;
        spnOrden.Size = new System.Drawing.Size(70, 20);
        spnOrden.TabIndex = 1;
        //
        // tlpCeldaColor
        //
        tlpCeldaColor.Anchor = AnchorStyles.Left;
        tlpCeldaColor.AutoSize = true;
        tlpCeldaColor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaColor.ColumnCount = 2;
        tlpCeldaColor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaColor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaColor.Controls.Add(lblColor, 0, 0);
        tlpCeldaColor.Controls.Add(colColor, 1, 0);
        tlpCeldaColor.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaColor.Name = "tlpCeldaColor";
        tlpCeldaColor.RowCount = 1;
        tlpCeldaColor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaColor.TabIndex = 3;
        //
        // lblColor
        //
        lblColor.Anchor = AnchorStyles.Left;
        lblColor.Margin = new Padding(0, 3, 6, 3);
        lblColor.Name = "lblColor";
        lblColor.TabIndex = 0;
        lblColor.Text = "Color:";
        //
        // colColor
        //
        colColor.Anchor = AnchorStyles.Left;
        colColor.Margin = new Padding(0, 3, 0, 3);
        colColor.Name = "colColor";
        colColor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        colColor.Size = new System.Drawing.Size(70, 20);
        colColor.TabIndex = 1;
        //
        // tlpCeldaCentro
        //
        tlpCeldaCentro.Anchor = AnchorStyles.Left;
        tlpCeldaCentro.AutoSize = true;
        tlpCeldaCentro.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaCentro.ColumnCount = 2;
        tlpCeldaCentro.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCentro.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCentro.Controls.Add(lblCentro, 0, 0);
        tlpCeldaCentro.Controls.Add(lkpCentro, 1, 0);
        tlpCeldaCentro.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaCentro.Name = "tlpCeldaCentro";
        tlpCeldaCentro.RowCount = 1;
        tlpCeldaCentro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCentro.TabIndex = 4;
        //
        // lblCentro
        //
        lblCentro.Anchor = AnchorStyles.Left;
        lblCentro.Margin = new Padding(0, 3, 6, 3);
        lblCentro.Name = "lblCentro";
        lblCentro.TabIndex = 0;
        lblCentro.Text = "Centro de trabajo:";
        //
        // lkpCentro
        //
        lkpCentro.Anchor = AnchorStyles.Left;
        lkpCentro.Margin = new Padding(0, 3, 0, 3);
        lkpCentro.Name = "lkpCentro";
        lkpCentro.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        lkpCentro.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Centro") });
        lkpCentro.Properties.DisplayMember = "Nombre";
        lkpCentro.Properties.NullText = "(ninguno)";
        lkpCentro.Properties.ValueMember = "Id";
        lkpCentro.Size = new System.Drawing.Size(230, 20);
        lkpCentro.TabIndex = 1;
        //
        // chkActivo
        //
        chkActivo.Anchor = AnchorStyles.Left;
        chkActivo.EditValue = true;
        chkActivo.Margin = new Padding(0, 3, 12, 3);
        chkActivo.Name = "chkActivo";
        chkActivo.Properties.Caption = "Activo";
        chkActivo.Size = new System.Drawing.Size(80, 20);
        chkActivo.TabIndex = 5;
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnNuevo);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Controls.Add(btnDesactivar);
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(6, 2, 6, 6);
        flpBotones.TabIndex = 2;
        //
        // btnNuevo
        //
        btnNuevo.Enabled = false;
        btnNuevo.Name = "btnNuevo";
        btnNuevo.Size = new System.Drawing.Size(90, 30);
        btnNuevo.TabIndex = 0;
        btnNuevo.Text = "Nuevo";
        btnNuevo.Click += btnNuevo_Click;
        //
        // btnGuardar
        //
        btnGuardar.Enabled = false;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(100, 30);
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;
        //
        // btnDesactivar
        //
        btnDesactivar.Enabled = false;
        btnDesactivar.Name = "btnDesactivar";
        btnDesactivar.Size = new System.Drawing.Size(100, 30);
        btnDesactivar.TabIndex = 2;
        btnDesactivar.Text = "Desactivar";
        btnDesactivar.Click += btnDesactivar_Click;
        //
        // btnCerrar
        //
        btnCerrar.Margin = new Padding(18, 3, 3, 3);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(90, 30);
        btnCerrar.TabIndex = 3;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // FrmEtapasProduccion
        //
        ClientSize = new System.Drawing.Size(720, 500);
        Controls.Add(grid);
        Controls.Add(flpCampos);
        Controls.Add(flpBotones);
        Name = "FrmEtapasProduccion";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmEtapasProduccion_Load;
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtClave.Properties).EndInit();
        tlpCeldaClave.ResumeLayout(false);
        tlpCeldaClave.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
        tlpCdaldaZambre.ResumeLayout(false);
        tlpCdaldaZambre.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spnOrden.Properties).EndInit();
        tlpCeldaOrden.ResumeLayout(false);
        tlpCeldaOrden.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)colColor.Properties).EndInit();
        tlpCeldaColor.ResumeLayout(false);
        tlpCeldaColor.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)lkpCentro.Properties).EndInit();
        tlpCeldaCentro.ResumeLayout(false);
        tlpCeldaCentro.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
        flpCampos.ResumeLayout(false);
        flpCampos.PerformLayout();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
