using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Articulos;

public sealed partial class FrmClaveUnidadSat
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        lblAviso = new LabelControl();
        lblResumen = new LabelControl();
        flpOpciones = new FlowLayoutPanel();
        chkSoloPendientes = new DevExpress.XtraEditors.CheckEdit();
        chkIncluirH87 = new DevExpress.XtraEditors.CheckEdit();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        colClave = new DevExpress.XtraGrid.Columns.GridColumn();
        colArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
        colUnidad = new DevExpress.XtraGrid.Columns.GridColumn();
        colClaveArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
        colClaveUnidad = new DevExpress.XtraGrid.Columns.GridColumn();
        colSeTimbraHoy = new DevExpress.XtraGrid.Columns.GridColumn();
        colQuedaria = new DevExpress.XtraGrid.Columns.GridColumn();
        colSituacion = new DevExpress.XtraGrid.Columns.GridColumn();
        lblInfo = new LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnDeshacer = new SimpleButton();
        btnAplicar = new SimpleButton();
        btnActualizar = new SimpleButton();
        flpOpciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)chkSoloPendientes.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkIncluirH87.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // lblAviso
        // 
        lblAviso.Appearance.Options.UseTextOptions = true;
        lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAviso.Dock = DockStyle.Top;
        lblAviso.Name = "lblAviso";
        lblAviso.Padding = new Padding(12, 10, 12, 4);
        lblAviso.TabIndex = 0;
        lblAviso.Text = "Revisando si a alguna unidad de medida le falta su clave del SAT…";
        // 
        // lblResumen
        // 
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(12, 2, 12, 4);
        lblResumen.TabIndex = 1;
        lblResumen.Text = "Leyendo el catálogo de artículos…";
        // 
        // flpOpciones
        // 
        flpOpciones.AutoSize = true;
        flpOpciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpOpciones.Controls.Add(chkSoloPendientes);
        flpOpciones.Controls.Add(chkIncluirH87);
        flpOpciones.Dock = DockStyle.Top;
        flpOpciones.Name = "flpOpciones";
        flpOpciones.Padding = new Padding(8, 0, 8, 2);
        flpOpciones.TabIndex = 2;
        // 
        // chkSoloPendientes
        // 
        chkSoloPendientes.EditValue = true;
        chkSoloPendientes.Margin = new Padding(3, 3, 12, 3);
        chkSoloPendientes.Name = "chkSoloPendientes";
        chkSoloPendientes.Properties.Caption = "Ver solo los que cambiarían";
        chkSoloPendientes.Size = new System.Drawing.Size(220, 20);
        chkSoloPendientes.TabIndex = 0;
        chkSoloPendientes.CheckedChanged += chkOpcion_CheckedChanged;
        // 
        // chkIncluirH87
        // 
        chkIncluirH87.Margin = new Padding(3, 3, 3, 3);
        chkIncluirH87.Name = "chkIncluirH87";
        chkIncluirH87.Properties.Caption = "Incluir también los que hoy dicen H87 y su unidad dice otra cosa";
        chkIncluirH87.Size = new System.Drawing.Size(460, 20);
        chkIncluirH87.TabIndex = 1;
        chkIncluirH87.CheckedChanged += chkOpcion_CheckedChanged;
        // 
        // grid
        // 
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 3;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        // 
        // view
        // 
        view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colClave, colArticulo, colUnidad, colClaveArticulo, colClaveUnidad, colSeTimbraHoy, colQuedaria, colSituacion });
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ColumnAutoWidth = false;
        view.OptionsView.ShowGroupPanel = false;
        view.RowStyle += view_RowStyle;
        // 
        // colClave
        // 
        colClave.Caption = "Clave";
        colClave.FieldName = "Clave";
        colClave.Name = "colClave";
        colClave.Visible = true;
        colClave.VisibleIndex = 0;
        // 
        // colArticulo
        // 
        colArticulo.Caption = "Artículo";
        colArticulo.FieldName = "Artículo";
        colArticulo.Name = "colArticulo";
        colArticulo.Visible = true;
        colArticulo.VisibleIndex = 1;
        // 
        // colUnidad
        // 
        colUnidad.Caption = "Unidad";
        colUnidad.FieldName = "Unidad";
        colUnidad.Name = "colUnidad";
        colUnidad.Visible = true;
        colUnidad.VisibleIndex = 2;
        // 
        // colClaveArticulo
        // 
        colClaveArticulo.Caption = "Clave del artículo";
        colClaveArticulo.FieldName = "Clave del artículo";
        colClaveArticulo.Name = "colClaveArticulo";
        colClaveArticulo.Visible = true;
        colClaveArticulo.VisibleIndex = 3;
        // 
        // colClaveUnidad
        // 
        colClaveUnidad.Caption = "Clave de la unidad";
        colClaveUnidad.FieldName = "Clave de la unidad";
        colClaveUnidad.Name = "colClaveUnidad";
        colClaveUnidad.Visible = true;
        colClaveUnidad.VisibleIndex = 4;
        // 
        // colSeTimbraHoy
        // 
        colSeTimbraHoy.Caption = "Se timbra hoy";
        colSeTimbraHoy.FieldName = "Se timbra hoy";
        colSeTimbraHoy.Name = "colSeTimbraHoy";
        colSeTimbraHoy.Visible = true;
        colSeTimbraHoy.VisibleIndex = 5;
        // 
        // colQuedaria
        // 
        colQuedaria.Caption = "Quedaría";
        colQuedaria.FieldName = "Quedaría";
        colQuedaria.Name = "colQuedaria";
        colQuedaria.Visible = true;
        colQuedaria.VisibleIndex = 6;
        // 
        // colSituacion
        // 
        colSituacion.Caption = "Situación";
        colSituacion.FieldName = "Situación";
        colSituacion.Name = "colSituacion";
        colSituacion.Visible = true;
        colSituacion.VisibleIndex = 7;
        // 
        // lblInfo
        // 
        lblInfo.Appearance.Options.UseTextOptions = true;
        lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblInfo.Dock = DockStyle.Bottom;
        lblInfo.Name = "lblInfo";
        lblInfo.Padding = new Padding(12, 4, 12, 2);
        lblInfo.TabIndex = 4;
        lblInfo.Text = "—";
        // 
        // flpBotones
        // 
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnDeshacer);
        flpBotones.Controls.Add(btnAplicar);
        flpBotones.Controls.Add(btnActualizar);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(8, 2, 8, 8);
        flpBotones.TabIndex = 5;
        // 
        // btnCerrar
        // 
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(90, 28);
        btnCerrar.TabIndex = 3;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        // 
        // btnDeshacer
        // 
        btnDeshacer.Margin = new Padding(3, 3, 12, 3);
        btnDeshacer.Name = "btnDeshacer";
        btnDeshacer.Size = new System.Drawing.Size(170, 28);
        btnDeshacer.TabIndex = 2;
        btnDeshacer.Text = "Deshacer último lote";
        btnDeshacer.Click += btnDeshacer_Click;
        // 
        // btnAplicar
        // 
        btnAplicar.Enabled = false;
        btnAplicar.Name = "btnAplicar";
        btnAplicar.Size = new System.Drawing.Size(100, 28);
        btnAplicar.TabIndex = 1;
        btnAplicar.Text = "Aplicar";
        btnAplicar.Click += btnAplicar_Click;
        // 
        // btnActualizar
        // 
        btnActualizar.Name = "btnActualizar";
        btnActualizar.Size = new System.Drawing.Size(100, 28);
        btnActualizar.TabIndex = 0;
        btnActualizar.Text = "Actualizar";
        btnActualizar.Click += btnActualizar_Click;
        // 
        // FrmClaveUnidadSat
        // 
        CancelButton = btnCerrar;
        ClientSize = new System.Drawing.Size(1080, 620);
        Controls.Add(grid);
        Controls.Add(lblInfo);
        Controls.Add(flpBotones);
        Controls.Add(flpOpciones);
        Controls.Add(lblResumen);
        Controls.Add(lblAviso);
        MinimumSize = new System.Drawing.Size(820, 480);
        Name = "FrmClaveUnidadSat";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmClaveUnidadSat_Load;
        flpOpciones.ResumeLayout(false);
        flpOpciones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)chkSoloPendientes.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkIncluirH87.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private LabelControl lblAviso;
    private LabelControl lblResumen;
    private FlowLayoutPanel flpOpciones;
    private DevExpress.XtraEditors.CheckEdit chkSoloPendientes;
    private DevExpress.XtraEditors.CheckEdit chkIncluirH87;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;
    private DevExpress.XtraGrid.Columns.GridColumn colClave;
    private DevExpress.XtraGrid.Columns.GridColumn colArticulo;
    private DevExpress.XtraGrid.Columns.GridColumn colUnidad;
    private DevExpress.XtraGrid.Columns.GridColumn colClaveArticulo;
    private DevExpress.XtraGrid.Columns.GridColumn colClaveUnidad;
    private DevExpress.XtraGrid.Columns.GridColumn colSeTimbraHoy;
    private DevExpress.XtraGrid.Columns.GridColumn colQuedaria;
    private DevExpress.XtraGrid.Columns.GridColumn colSituacion;
    private LabelControl lblInfo;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
    private SimpleButton btnDeshacer;
    private SimpleButton btnAplicar;
    private SimpleButton btnActualizar;
}
