using System.Windows.Forms;

namespace IxriZo.Pedidos;

partial class FrmReporteRepartos
{
    private System.ComponentModel.IContainer components = null;

    private FlowLayoutPanel fila = null!;
    private DevExpress.XtraEditors.LabelControl lblDel = null!;
    private DevExpress.XtraEditors.DateEdit _dtDesde = null!;
    private DevExpress.XtraEditors.LabelControl lblAl = null!;
    private DevExpress.XtraEditors.DateEdit _dtHasta = null!;
    private DevExpress.XtraEditors.LookUpEdit _cboRepartidor = null!;
    private DevExpress.XtraEditors.SimpleButton btnConsultar = null!;
    private DevExpress.XtraEditors.LabelControl _lblEstado = null!;

    private DevExpress.XtraTab.XtraTabControl _tabs = null!;
    private DevExpress.XtraTab.XtraTabPage pgArbol = null!;
    private DevExpress.XtraTreeList.TreeList _arbol = null!;
    private DevExpress.XtraTab.XtraTabPage pgResumen = null!;
    private DevExpress.XtraGrid.GridControl _gridResumen = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaResumen = null!;
    private DevExpress.XtraTab.XtraTabPage pgFormas = null!;
    private DevExpress.XtraGrid.GridControl _gridFormas = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaFormas = null!;
    private DevExpress.XtraTab.XtraTabPage pgDetalle = null!;
    private DevExpress.XtraGrid.GridControl _gridDetalle = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaDetalle = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        fila = new FlowLayoutPanel();
        lblDel = new DevExpress.XtraEditors.LabelControl();
        _dtDesde = new DevExpress.XtraEditors.DateEdit();
        lblAl = new DevExpress.XtraEditors.LabelControl();
        _dtHasta = new DevExpress.XtraEditors.DateEdit();
        _cboRepartidor = new DevExpress.XtraEditors.LookUpEdit();
        btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        _lblEstado = new DevExpress.XtraEditors.LabelControl();
        _tabs = new DevExpress.XtraTab.XtraTabControl();
        pgArbol = new DevExpress.XtraTab.XtraTabPage();
        _arbol = new DevExpress.XtraTreeList.TreeList();
        pgResumen = new DevExpress.XtraTab.XtraTabPage();
        _gridResumen = new DevExpress.XtraGrid.GridControl();
        _vistaResumen = new DevExpress.XtraGrid.Views.Grid.GridView();
        pgFormas = new DevExpress.XtraTab.XtraTabPage();
        _gridFormas = new DevExpress.XtraGrid.GridControl();
        _vistaFormas = new DevExpress.XtraGrid.Views.Grid.GridView();
        pgDetalle = new DevExpress.XtraTab.XtraTabPage();
        _gridDetalle = new DevExpress.XtraGrid.GridControl();
        _vistaDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
        fila.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_cboRepartidor.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_tabs).BeginInit();
        _tabs.SuspendLayout();
        pgArbol.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_arbol).BeginInit();
        pgResumen.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridResumen).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaResumen).BeginInit();
        pgFormas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridFormas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaFormas).BeginInit();
        pgDetalle.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridDetalle).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaDetalle).BeginInit();
        SuspendLayout();

        // fila superior
        fila.Controls.Add(lblDel);
        fila.Controls.Add(_dtDesde);
        fila.Controls.Add(lblAl);
        fila.Controls.Add(_dtHasta);
        fila.Controls.Add(_cboRepartidor);
        fila.Controls.Add(btnConsultar);
        fila.Controls.Add(_lblEstado);
        fila.AutoSize = true;
        fila.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        fila.Dock = DockStyle.Top;
        fila.Location = new System.Drawing.Point(0, 0);
        fila.Name = "fila";
        fila.Padding = new Padding(8);
        fila.Size = new System.Drawing.Size(1180, 50);
        fila.TabIndex = 0;
        lblDel.Location = new System.Drawing.Point(3, 3);
        lblDel.Name = "lblDel";
        lblDel.Padding = new Padding(0, 6, 4, 0);
        lblDel.Size = new System.Drawing.Size(24, 19);
        lblDel.TabIndex = 0;
        lblDel.Text = "Del:";

        _dtDesde.EditValue = null;
        _dtDesde.Location = new System.Drawing.Point(33, 3);
        _dtDesde.Name = "_dtDesde";
        _dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _dtDesde.Size = new System.Drawing.Size(120, 20);
        _dtDesde.TabIndex = 1;

        lblAl.Location = new System.Drawing.Point(159, 3);
        lblAl.Name = "lblAl";
        lblAl.Padding = new Padding(8, 6, 4, 0);
        lblAl.Size = new System.Drawing.Size(24, 19);
        lblAl.TabIndex = 2;
        lblAl.Text = "al:";

        _dtHasta.EditValue = null;
        _dtHasta.Location = new System.Drawing.Point(189, 3);
        _dtHasta.Name = "_dtHasta";
        _dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _dtHasta.Size = new System.Drawing.Size(120, 20);
        _dtHasta.TabIndex = 3;

        _cboRepartidor.Location = new System.Drawing.Point(315, 3);
        _cboRepartidor.Name = "_cboRepartidor";
        _cboRepartidor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _cboRepartidor.Properties.NullText = "(todos los repartidores)";
        _cboRepartidor.Size = new System.Drawing.Size(200, 20);
        _cboRepartidor.TabIndex = 4;

        btnConsultar.Location = new System.Drawing.Point(521, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new System.Drawing.Size(120, 28);
        btnConsultar.TabIndex = 5;
        btnConsultar.Text = "Consultar (F5)";
        btnConsultar.Click += BtnConsultar_Click;

        _lblEstado.Appearance.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
        _lblEstado.Appearance.Options.UseForeColor = true;
        _lblEstado.Location = new System.Drawing.Point(647, 3);
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new Padding(16, 6, 0, 0);
        _lblEstado.Size = new System.Drawing.Size(196, 19);
        _lblEstado.TabIndex = 6;
        _lblEstado.Text = "Elija el periodo y presione Consultar.";

        // pestañas
        _tabs.Dock = DockStyle.Fill;
        _tabs.Location = new System.Drawing.Point(0, 54);
        _tabs.Name = "_tabs";
        _tabs.SelectedTabPage = pgArbol;
        _tabs.Size = new System.Drawing.Size(1180, 586);
        _tabs.TabIndex = 0;
        _tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { pgArbol, pgResumen, pgFormas, pgDetalle });

        pgArbol.Controls.Add(_arbol);
        pgArbol.Name = "pgArbol";
        pgArbol.Size = new System.Drawing.Size(1178, 561);
        pgArbol.Text = "Detalle por repartidor (árbol)";
        _arbol.Dock = DockStyle.Fill;
        _arbol.KeyFieldName = "Id";
        _arbol.Location = new System.Drawing.Point(0, 0);
        _arbol.Name = "_arbol";
        _arbol.OptionsBehavior.Editable = false;
        _arbol.OptionsView.ShowIndicator = false;
        _arbol.ParentFieldName = "IdPadre";
        _arbol.Size = new System.Drawing.Size(1178, 561);
        _arbol.TabIndex = 0;
        _arbol.NodeCellStyle += ArbolNodeCellStyle;

        pgResumen.Controls.Add(_gridResumen);
        pgResumen.Name = "pgResumen";
        pgResumen.Size = new System.Drawing.Size(1178, 561);
        pgResumen.Text = "Productividad";
        _gridResumen.Dock = DockStyle.Fill;
        _gridResumen.Location = new System.Drawing.Point(0, 0);
        _gridResumen.MainView = _vistaResumen;
        _gridResumen.Name = "_gridResumen";
        _gridResumen.Size = new System.Drawing.Size(1178, 561);
        _gridResumen.TabIndex = 0;
        _gridResumen.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaResumen });
        _vistaResumen.GridControl = _gridResumen;
        _vistaResumen.Name = "_vistaResumen";
        _vistaResumen.OptionsBehavior.Editable = false;

        pgFormas.Controls.Add(_gridFormas);
        pgFormas.Name = "pgFormas";
        pgFormas.Size = new System.Drawing.Size(1178, 561);
        pgFormas.Text = "Cobros por forma de pago";
        _gridFormas.Dock = DockStyle.Fill;
        _gridFormas.Location = new System.Drawing.Point(0, 0);
        _gridFormas.MainView = _vistaFormas;
        _gridFormas.Name = "_gridFormas";
        _gridFormas.Size = new System.Drawing.Size(1178, 561);
        _gridFormas.TabIndex = 0;
        _gridFormas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaFormas });
        _vistaFormas.GridControl = _gridFormas;
        _vistaFormas.Name = "_vistaFormas";
        _vistaFormas.OptionsBehavior.Editable = false;

        pgDetalle.Controls.Add(_gridDetalle);
        pgDetalle.Name = "pgDetalle";
        pgDetalle.Size = new System.Drawing.Size(1178, 561);
        pgDetalle.Text = "Detalle de repartos";
        _gridDetalle.Dock = DockStyle.Fill;
        _gridDetalle.Location = new System.Drawing.Point(0, 0);
        _gridDetalle.MainView = _vistaDetalle;
        _gridDetalle.Name = "_gridDetalle";
        _gridDetalle.Size = new System.Drawing.Size(1178, 561);
        _gridDetalle.TabIndex = 0;
        _gridDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaDetalle });
        _vistaDetalle.GridControl = _gridDetalle;
        _vistaDetalle.Name = "_vistaDetalle";
        _vistaDetalle.OptionsBehavior.Editable = false;
        _vistaDetalle.OptionsView.ShowAutoFilterRow = true;

        // form
        ClientSize = new System.Drawing.Size(1180, 640);
        Controls.Add(_tabs);
        Controls.Add(fila);
        KeyPreview = true;
        Name = "FrmReporteRepartos";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Repartos por repartidor";
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteRepartos_Load;
        KeyDown += FrmReporteRepartos_KeyDown;
        fila.ResumeLayout(false);
        fila.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_cboRepartidor.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_tabs).EndInit();
        _tabs.ResumeLayout(false);
        pgArbol.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_arbol).EndInit();
        pgResumen.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridResumen).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaResumen).EndInit();
        pgFormas.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridFormas).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaFormas).EndInit();
        pgDetalle.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridDetalle).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaDetalle).EndInit();
        ResumeLayout(false);
    }
}
