/*
 * A DevExpress dialog that lets the user edit the columns of a ColumnasEdicion: toggle which are
 * visible, rename headers, move them up or down, and filter the list by search text. Cargar must
 * run first; until then every handler does nothing. Refrescar turns the filtered columns into Fila
 * copies bound to the grid. Changes reach the edición only through ValidatingEditor and the button
 * handlers, never through the bound rows. Aceptar and Cancelar just set DialogResult, and the
 * caller reads Edicion afterwards.
 */
using System.ComponentModel;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Vistas;
using IxriZo.Ventas;

namespace IxriZo.Consultas;

// Editor de columnas de una vista guardada: mostrar/ocultar, reordenar y renombrar.
// No decide persistencia: recibe la edición, la muestra y el usuario la confirma
// (Aceptar) o la descarta (Cancelar).
public class FrmColumnasVista : XtraForm
{
    /// <summary>
    /// Grid row copied from a column of the edición. A new list of these is built on every refresh,
    /// so writing to one changes nothing outside the grid.
    /// </summary>
    private sealed class Fila
    {
        public bool Visible { get; set; }
        public string Campo { get; set; } = string.Empty;
        public string NombreOriginal { get; set; } = string.Empty;
        public string Encabezado { get; set; } = string.Empty;
    }

    /// <summary>
    /// Null until Cargar runs; every handler checks it before touching the edición.
    /// </summary>
    private ColumnasEdicion? _edicion;

    public FrmColumnasVista()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Dims the read-only Campo column so the editable columns stand out.
        colCampo.AppearanceCell.ForeColor = TemaTouch.TextoTenue;
        colCampo.AppearanceCell.Options.UseForeColor = true;

        // Stays hidden until Cargar receives a non-blank pie.
        lblPie.Visible = false;
    }

    // edicion: la colección a editar. titulo: rótulo de qué se edita.
    // pie: texto de aviso; vacío u oculto no ocupa espacio.
    internal void Cargar(ColumnasEdicion edicion, string? titulo, string pie)
    {
        _edicion = edicion ?? throw new ArgumentNullException(nameof(edicion));
        // For example, titulo "  Ventas " gives "Columnas de «Ventas»", while null or blank gives
        // "Columnas".
        Text = string.IsNullOrWhiteSpace(titulo) ? "Columnas" : $"Columnas de «{titulo.Trim()}»";
        lblPie.Text = pie ?? string.Empty;
        lblPie.Visible = !string.IsNullOrWhiteSpace(pie);
        // The same flag controls header editing and the restore button, so renaming is either
        // fully on or fully off.
        colEncabezado.OptionsColumn.AllowEdit = edicion.PuedeRenombrar;
        colEncabezado.OptionsColumn.ReadOnly = !edicion.PuedeRenombrar;
        btnRestaurar.Enabled = edicion.PuedeRenombrar;
        Refrescar();
    }

    /// <summary>
    /// Read by the caller once the dialog closes.
    /// </summary>
    internal ColumnasEdicion? Edicion => _edicion;

    // Campo de la fila enfocada, o null si no hay ninguna.
    private string? CampoEnfocado()
    {
        return gvColumnas.GetFocusedRow() is Fila f ? f.Campo : null;
    }

    // Refresca el origen conservando el foco en el mismo campo (Subir/Bajar)
    // y respetando el filtro del buscador.
    private void Refrescar()
    {
        if (_edicion == null)
            return;

        // Read the focused field before DataSource is replaced, because the new list moves the
        // focus back.
        string? campo = CampoEnfocado();
        BindingList<Fila> filas = new BindingList<Fila>(
            _edicion.Filtrar(txtBuscar.Text)
                .Select(c => new Fila
                {
                    Campo = c.Campo,
                    NombreOriginal = c.NombreOriginal,
                    Encabezado = c.Encabezado,
                    Visible = c.Visible,
                })
                .ToList());
        gridColumnas.DataSource = filas;
        if (campo == null)
            return;
        // Finds the row by Campo. If the filter now hides that field, focus stays where the grid
        // put it.
        for (int i = 0; i < filas.Count; i++)
            if (filas[i].Campo == campo)
            {
                // Turns the list index into the grid's row handle.
                gvColumnas.FocusedRowHandle = gvColumnas.GetRowHandle(i);
                break;
            }
    }

    // Valida cada celda al cerrar su editor: ver (no ocultar la última visible)
    // y encabezado (mismas reglas que Renombrar).
    private void GvColumnas_ValidatingEditor(object? sender, DevExpress.XtraEditors.Controls.BaseContainerValidateEditorEventArgs e)
    {
        if (_edicion == null || gvColumnas.GetFocusedRow() is not Fila fila)
            return;
        if (gvColumnas.FocusedColumn == colVer)
        {
            // Any value that isn't a bool counts as false, meaning hide.
            bool ver = e.Value is bool b && b;
            // Mostrar returns false when it refuses the change. Setting Valid to false keeps the
            // editor open and shows the message.
            if (!_edicion.Mostrar(fila.Campo, ver))
            {
                e.Valid = false;
                e.ErrorText = "Debe quedar al menos una columna visible.";
            }
        }
        else if (gvColumnas.FocusedColumn == colEncabezado)
        {
            // Renombrar returns null on success. The cell then gets the header the edición stored,
            // not the raw text that was typed.
            string? error = _edicion.Renombrar(fila.Campo, e.Value as string);
            if (error != null)
            {
                e.Valid = false;
                e.ErrorText = error;
            }
            else
                e.Value = _edicion.Columnas.First(c => c.Campo == fila.Campo).Encabezado;
        }
    }

    private void TxtBuscar_EditValueChanged(object? sender, EventArgs e)
    {
        // Every change to the search text rebuilds the whole list.
        Refrescar();
    }

    private void BtnSubir_Click(object? sender, EventArgs e)
    {
        if (_edicion == null)
            return;
        string? campo = CampoEnfocado();
        // The current filter text is passed along with the field, and the grid refreshes only when
        // Subir reports a move.
        if (campo != null && _edicion.Subir(campo, txtBuscar.Text))
            Refrescar();
    }

    private void BtnBajar_Click(object? sender, EventArgs e)
    {
        if (_edicion == null)
            return;
        string? campo = CampoEnfocado();
        // Same as Subir, with the same filter text and the same refresh rule.
        if (campo != null && _edicion.Bajar(campo, txtBuscar.Text))
            Refrescar();
    }

    private void BtnMostrarTodas_Click(object? sender, EventArgs e)
    {
        // If there is no edición, Refrescar below returns at once, so clicking is harmless.
        _edicion?.MostrarTodas();
        Refrescar();
    }

    private void BtnOcultarTodas_Click(object? sender, EventArgs e)
    {
        _edicion?.OcultarTodas();
        Refrescar();
    }

    private void BtnRestaurar_Click(object? sender, EventArgs e)
    {
        // The button is enabled only when PuedeRenombrar is true, as set in Cargar.
        _edicion?.RestaurarNombres();
        Refrescar();
    }

    protected override void Dispose(bool disposing)
    {
        // components exists only if the designer created it, hence the null check.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        txtBuscar = new DevExpress.XtraEditors.TextEdit();
        gridColumnas = new DevExpress.XtraGrid.GridControl();
        gvColumnas = new DevExpress.XtraGrid.Views.Grid.GridView();
        colVer = new DevExpress.XtraGrid.Columns.GridColumn();
        colEncabezado = new DevExpress.XtraGrid.Columns.GridColumn();
        colOriginal = new DevExpress.XtraGrid.Columns.GridColumn();
        colCampo = new DevExpress.XtraGrid.Columns.GridColumn();
        lblPie = new DevExpress.XtraEditors.LabelControl();
        tlpBotones = new System.Windows.Forms.TableLayoutPanel();
        flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
        btnSubir = new DevExpress.XtraEditors.SimpleButton();
        btnBajar = new DevExpress.XtraEditors.SimpleButton();
        btnMostrarTodas = new DevExpress.XtraEditors.SimpleButton();
        btnOcultarTodas = new DevExpress.XtraEditors.SimpleButton();
        btnRestaurar = new DevExpress.XtraEditors.SimpleButton();
        flpCierre = new System.Windows.Forms.FlowLayoutPanel();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        btnAceptar = new DevExpress.XtraEditors.SimpleButton();
        tlpRaiz.SuspendLayout();
        txtBuscar.Properties.BeginInit();
        gridColumnas.BeginInit();
        gvColumnas.BeginInit();
        tlpBotones.SuspendLayout();
        flpAcciones.SuspendLayout();
        flpCierre.SuspendLayout();
        SuspendLayout();
        tlpRaiz.ColumnCount = 1;
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.Controls.Add(txtBuscar, 0, 0);
        tlpRaiz.Controls.Add(gridColumnas, 0, 1);
        tlpRaiz.Controls.Add(lblPie, 0, 2);
        tlpRaiz.Controls.Add(tlpBotones, 0, 3);
        tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpRaiz.Location = new System.Drawing.Point(0, 0);
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.Padding = new System.Windows.Forms.Padding(8);
        tlpRaiz.RowCount = 4;
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpRaiz.Size = new System.Drawing.Size(640, 480);
        tlpRaiz.TabIndex = 0;
        txtBuscar.Dock = System.Windows.Forms.DockStyle.Fill;
        txtBuscar.Location = new System.Drawing.Point(11, 11);
        txtBuscar.Name = "txtBuscar";
        txtBuscar.Properties.NullValuePrompt = "Buscar columna…";
        txtBuscar.Size = new System.Drawing.Size(618, 20);
        txtBuscar.TabIndex = 0;
        txtBuscar.EditValueChanged += new System.EventHandler(TxtBuscar_EditValueChanged);
        gridColumnas.Dock = System.Windows.Forms.DockStyle.Fill;
        gridColumnas.Location = new System.Drawing.Point(11, 37);
        gridColumnas.MainView = gvColumnas;
        gridColumnas.Name = "gridColumnas";
        gridColumnas.Size = new System.Drawing.Size(618, 362);
        gridColumnas.TabIndex = 1;
        gridColumnas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvColumnas });
        gvColumnas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colVer, colEncabezado, colOriginal, colCampo });
        gvColumnas.GridControl = gridColumnas;
        gvColumnas.Name = "gvColumnas";
        gvColumnas.OptionsCustomization.AllowColumnMoving = false;
        gvColumnas.OptionsCustomization.AllowFilter = false;
        gvColumnas.OptionsCustomization.AllowGroup = false;
        gvColumnas.OptionsCustomization.AllowSort = false;
        gvColumnas.OptionsView.ShowGroupPanel = false;
        gvColumnas.OptionsView.ShowIndicator = false;
        gvColumnas.ValidatingEditor += new DevExpress.XtraEditors.Controls.BaseContainerValidateEditorEventHandler(GvColumnas_ValidatingEditor);
        colVer.Caption = "Ver";
        colVer.FieldName = "Visible";
        colVer.Name = "colVer";
        colVer.Visible = true;
        colVer.VisibleIndex = 0;
        colVer.Width = 48;
        colEncabezado.Caption = "Encabezado";
        colEncabezado.FieldName = "Encabezado";
        colEncabezado.Name = "colEncabezado";
        colEncabezado.Visible = true;
        colEncabezado.VisibleIndex = 1;
        colEncabezado.Width = 220;
        colOriginal.Caption = "Nombre original";
        colOriginal.FieldName = "NombreOriginal";
        colOriginal.Name = "colOriginal";
        colOriginal.OptionsColumn.AllowEdit = false;
        colOriginal.OptionsColumn.ReadOnly = true;
        colOriginal.Visible = true;
        colOriginal.VisibleIndex = 2;
        colOriginal.Width = 200;
        colCampo.Caption = "Campo";
        colCampo.FieldName = "Campo";
        colCampo.Name = "colCampo";
        colCampo.OptionsColumn.AllowEdit = false;
        colCampo.OptionsColumn.ReadOnly = true;
        colCampo.Visible = true;
        colCampo.VisibleIndex = 3;
        colCampo.Width = 150;
        lblPie.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblPie.Dock = System.Windows.Forms.DockStyle.Fill;
        lblPie.Location = new System.Drawing.Point(11, 405);
        lblPie.Name = "lblPie";
        lblPie.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
        lblPie.Size = new System.Drawing.Size(618, 21);
        lblPie.TabIndex = 2;
        tlpBotones.AutoSize = true;
        tlpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpBotones.ColumnCount = 2;
        tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpBotones.Controls.Add(flpAcciones, 0, 0);
        tlpBotones.Controls.Add(flpCierre, 1, 0);
        tlpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpBotones.Location = new System.Drawing.Point(11, 432);
        tlpBotones.Name = "tlpBotones";
        tlpBotones.RowCount = 1;
        tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpBotones.Size = new System.Drawing.Size(618, 37);
        tlpBotones.TabIndex = 3;
        flpAcciones.AutoSize = true;
        flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpAcciones.Controls.Add(btnSubir);
        flpAcciones.Controls.Add(btnBajar);
        flpAcciones.Controls.Add(btnMostrarTodas);
        flpAcciones.Controls.Add(btnOcultarTodas);
        flpAcciones.Controls.Add(btnRestaurar);
        flpAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
        flpAcciones.Location = new System.Drawing.Point(3, 3);
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Size = new System.Drawing.Size(400, 31);
        flpAcciones.TabIndex = 0;

        btnSubir.Name = "btnSubir";
        btnSubir.Size = new System.Drawing.Size(70, 26);
        btnSubir.TabIndex = 0;
        btnSubir.Text = "Subir";
        btnSubir.Click += new System.EventHandler(BtnSubir_Click);

        btnBajar.Name = "btnBajar";
        btnBajar.Size = new System.Drawing.Size(70, 26);
        btnBajar.TabIndex = 1;
        btnBajar.Text = "Bajar";
        btnBajar.Click += new System.EventHandler(BtnBajar_Click);

        btnMostrarTodas.Name = "btnMostrarTodas";
        btnMostrarTodas.Size = new System.Drawing.Size(100, 26);
        btnMostrarTodas.TabIndex = 2;
        btnMostrarTodas.Text = "Mostrar todas";
        btnMostrarTodas.Click += new System.EventHandler(BtnMostrarTodas_Click);

        btnOcultarTodas.Name = "btnOcultarTodas";
        btnOcultarTodas.Size = new System.Drawing.Size(100, 26);
        btnOcultarTodas.TabIndex = 3;
        btnOcultarTodas.Text = "Ocultar todas";
        btnOcultarTodas.Click += new System.EventHandler(BtnOcultarTodas_Click);

        btnRestaurar.Name = "btnRestaurar";
        btnRestaurar.Size = new System.Drawing.Size(120, 26);
        btnRestaurar.TabIndex = 4;
        btnRestaurar.Text = "Restaurar nombres";
        btnRestaurar.Click += new System.EventHandler(BtnRestaurar_Click);

        flpCierre.AutoSize = true;
        flpCierre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpCierre.Controls.Add(btnAceptar);
        flpCierre.Controls.Add(btnCancelar);
        flpCierre.Location = new System.Drawing.Point(409, 3);
        flpCierre.Name = "flpCierre";
        flpCierre.Size = new System.Drawing.Size(206, 31);
        flpCierre.TabIndex = 1;
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Location = new System.Drawing.Point(105, 3);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(96, 26);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        btnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
        btnAceptar.Location = new System.Drawing.Point(3, 3);
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new System.Drawing.Size(96, 26);
        btnAceptar.TabIndex = 0;
        btnAceptar.Text = "Aceptar";
        AcceptButton = btnAceptar;
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(640, 480);
        Controls.Add(tlpRaiz);
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(560, 360);
        Name = "FrmColumnasVista";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Columnas";
        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        txtBuscar.Properties.EndInit();
        gridColumnas.EndInit();
        gvColumnas.EndInit();
        tlpBotones.ResumeLayout(false);
        tlpBotones.PerformLayout();
        flpAcciones.ResumeLayout(false);
        flpCierre.ResumeLayout(false);
        flpCierre.PerformLayout();
        ResumeLayout(false);
    }

    private System.ComponentModel.IContainer? components;

    private System.Windows.Forms.TableLayoutPanel tlpRaiz = null!;
    private DevExpress.XtraEditors.TextEdit txtBuscar = null!;
    private DevExpress.XtraGrid.GridControl gridColumnas = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView gvColumnas = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colVer = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colEncabezado = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colOriginal = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colCampo = null!;
    private DevExpress.XtraEditors.LabelControl lblPie = null!;
    private System.Windows.Forms.TableLayoutPanel tlpBotones = null!;

    private System.Windows.Forms.FlowLayoutPanel flpAcciones = null!;
    private DevExpress.XtraEditors.SimpleButton btnSubir = null!;
    private DevExpress.XtraEditors.SimpleButton btnBajar = null!;
    private DevExpress.XtraEditors.SimpleButton btnMostrarTodas = null!;
    private DevExpress.XtraEditors.SimpleButton btnOcultarTodas = null!;
    private DevExpress.XtraEditors.SimpleButton btnRestaurar = null!;

    private System.Windows.Forms.FlowLayoutPanel flpCierre = null!;
    private DevExpress.XtraEditors.SimpleButton btnCancelar = null!;
    private DevExpress.XtraEditors.SimpleButton btnAceptar = null!;
    #endregion
}
