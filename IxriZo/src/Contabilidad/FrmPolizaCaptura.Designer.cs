using DevExpress.XtraEditors;
using WF = System.Windows.Forms;

namespace IxriZo.Contabilidad;

public sealed partial class FrmPolizaCaptura
{
    private System.ComponentModel.IContainer components = null;

    private BandaContable _enc;
    private WF.FlowLayoutPanel _piezaFecha;
    private LabelControl _lblFecha;
    private DateEdit _fecha;
    private WF.FlowLayoutPanel _piezaRazon;
    private LabelControl _lblRazon;
    private DevExpress.XtraEditors.LookUpEdit _razon;
    private WF.FlowLayoutPanel _piezaTipo;
    private LabelControl _lblTipo;
    private ComboBoxEdit _tipo;
    private WF.FlowLayoutPanel _piezaConcepto;
    private LabelControl _lblConcepto;
    private TextEdit _concepto;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _vista;
    private PanelControl _pie;
    private BandaContable _barra;
    private SimpleButton _btnGuardar;
    private SimpleButton _btnBorrador;
    private SimpleButton _btnQuitar;
    private LabelControl _estado;
    private MemoEdit _hallazgos;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _enc = new BandaContable();
        _piezaRazon = new WF.FlowLayoutPanel();
        _lblRazon = new LabelControl();
        _razon = new DevExpress.XtraEditors.LookUpEdit();
        _piezaFecha = new WF.FlowLayoutPanel();
        _lblFecha = new LabelControl();
        _fecha = new DateEdit();
        _piezaTipo = new WF.FlowLayoutPanel();
        _lblTipo = new LabelControl();
        _tipo = new ComboBoxEdit();
        _piezaConcepto = new WF.FlowLayoutPanel();
        _lblConcepto = new LabelControl();
        _concepto = new TextEdit();
        _grid = new DevExpress.XtraGrid.GridControl();
        _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
        _pie = new DevExpress.XtraEditors.PanelControl();
        _barra = new BandaContable();
        _btnGuardar = new SimpleButton();
        _btnBorrador = new SimpleButton();
        _btnQuitar = new SimpleButton();
        _estado = new LabelControl();
        _hallazgos = new MemoEdit();

        _piezaRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(_razon.Properties)).BeginInit();
        _piezaFecha.SuspendLayout();
        _piezaTipo.SuspendLayout();
        _piezaConcepto.SuspendLayout();
        _enc.SuspendLayout();
        _barra.SuspendLayout();
        _pie.SuspendLayout();
        SuspendLayout();

        // La razón social va al inicio de la banda —antes de la fecha— y arranca
        // oculta.
        _piezaRazon.AutoSize = true;
        _piezaRazon.AutoSizeMode = WF.AutoSizeMode.GrowAndShrink;
        _piezaRazon.FlowDirection = WF.FlowDirection.LeftToRight;
        _piezaRazon.Margin = new WF.Padding(0, 0, 10, 0);
        _piezaRazon.Name = "_piezaRazon";
        _piezaRazon.WrapContents = false;
        _piezaRazon.Visible = false;
        _piezaRazon.Controls.Add(_lblRazon);
        _piezaRazon.Controls.Add(_razon);

        _lblRazon.Margin = new WF.Padding(0, 6, 4, 0);
        _lblRazon.Name = "_lblRazon";
        _lblRazon.Text = "Razón social:";

        _razon.Name = "_razon";
        _razon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Down) });
        _razon.Properties.NullText = "";
        _razon.Properties.ShowFooter = false;
        _razon.Properties.ShowHeader = false;
        _razon.Size = new System.Drawing.Size(220, 20);
        _razon.TabIndex = 0;

        _piezaFecha.AutoSize = true;
        _piezaFecha.AutoSizeMode = WF.AutoSizeMode.GrowAndShrink;
        _piezaFecha.FlowDirection = WF.FlowDirection.LeftToRight;
        _piezaFecha.Margin = new WF.Padding(0, 0, 10, 0);
        _piezaFecha.WrapContents = false;
        _piezaFecha.Controls.Add(_lblFecha);
        _piezaFecha.Controls.Add(_fecha);

        _lblFecha.Margin = new WF.Padding(0, 6, 4, 0);
        _lblFecha.Name = "_lblFecha";
        _lblFecha.Text = "Fecha:";

        _fecha.Name = "_fecha";
        _fecha.Size = new System.Drawing.Size(116, 20);
        _fecha.TabIndex = 0;
        _fecha.EditValueChanged += Campo_EditValueChanged;

        _piezaTipo.AutoSize = true;
        _piezaTipo.AutoSizeMode = WF.AutoSizeMode.GrowAndShrink;
        _piezaTipo.FlowDirection = WF.FlowDirection.LeftToRight;
        _piezaTipo.Margin = new WF.Padding(0, 0, 10, 0);
        _piezaTipo.WrapContents = false;
        _piezaTipo.Controls.Add(_lblTipo);
        _piezaTipo.Controls.Add(_tipo);

        _lblTipo.Margin = new WF.Padding(0, 6, 4, 0);
        _lblTipo.Name = "_lblTipo";
        _lblTipo.Text = "Tipo:";

        _tipo.Name = "_tipo";
        _tipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _tipo.Properties.Items.AddRange(new object[] { "Ingreso", "Egreso", "Diario", "Orden" });
        _tipo.SelectedIndex = 2;
        _tipo.Size = new System.Drawing.Size(140, 20);
        _tipo.TabIndex = 1;

        _piezaConcepto.AutoSize = true;
        _piezaConcepto.AutoSizeMode = WF.AutoSizeMode.GrowAndShrink;
        _piezaConcepto.FlowDirection = WF.FlowDirection.LeftToRight;
        _piezaConcepto.Margin = new WF.Padding(0, 0, 10, 0);
        _piezaConcepto.WrapContents = false;
        _piezaConcepto.Controls.Add(_lblConcepto);
        _piezaConcepto.Controls.Add(_concepto);

        _lblConcepto.Margin = new WF.Padding(0, 6, 4, 0);
        _lblConcepto.Name = "_lblConcepto";
        _lblConcepto.Text = "Concepto:";

        _concepto.Name = "_concepto";
        _concepto.Size = new System.Drawing.Size(320, 20);
        _concepto.TabIndex = 2;
        _concepto.EditValueChanged += Campo_EditValueChanged;

        _enc.Controls.Add(_piezaRazon);
        _enc.Controls.Add(_piezaFecha);
        _enc.Controls.Add(_piezaTipo);
        _enc.Controls.Add(_piezaConcepto);
        _enc.Name = "_enc";
        _enc.TabIndex = 0;

        _grid.Dock = WF.DockStyle.Fill;
        _grid.MainView = _vista;
        _grid.Name = "_grid";
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });

        _vista.GridControl = _grid;
        _vista.Name = "_vista";
        _vista.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Bottom;
        _vista.CellValueChanged += Vista_CellValueChanged;
        _vista.RowUpdated += Vista_RowUpdated;

        _btnGuardar.Enabled = false;
        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new System.Drawing.Size(130, 26);
        _btnGuardar.TabIndex = 0;
        _btnGuardar.Text = "Guardar póliza";
        _btnGuardar.Click += BtnGuardar_Click;

        _btnBorrador.Enabled = false;
        _btnBorrador.Name = "_btnBorrador";
        _btnBorrador.Size = new System.Drawing.Size(170, 26);
        _btnBorrador.TabIndex = 1;
        _btnBorrador.Text = "Guardar como borrador";
        _btnBorrador.Click += BtnBorrador_Click;

        _btnQuitar.Name = "_btnQuitar";
        _btnQuitar.Size = new System.Drawing.Size(110, 26);
        _btnQuitar.TabIndex = 2;
        _btnQuitar.Text = "Quitar renglón";
        _btnQuitar.Click += BtnQuitar_Click;

        _barra.Dock = WF.DockStyle.Bottom;
        _barra.Controls.Add(_btnGuardar);
        _barra.Controls.Add(_btnBorrador);
        _barra.Controls.Add(_btnQuitar);
        _barra.Name = "_barra";
        _barra.TabIndex = 0;

        _pie.Dock = WF.DockStyle.Bottom;
        _pie.Name = "_pie";
        _pie.Size = new System.Drawing.Size(940, 132);
        _pie.TabIndex = 2;
        _pie.Controls.Add(_hallazgos);
        _pie.Controls.Add(_estado);
        _pie.Controls.Add(_barra);

        _estado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        _estado.Dock = WF.DockStyle.Top;
        _estado.Name = "_estado";
        _estado.Padding = new WF.Padding(8, 4, 8, 0);
        _estado.Size = new System.Drawing.Size(940, 22);

        _hallazgos.Dock = WF.DockStyle.Fill;
        _hallazgos.Name = "_hallazgos";
        _hallazgos.Properties.ReadOnly = true;
        _hallazgos.TabIndex = 3;

        ClientSize = new System.Drawing.Size(940, 620);
        Controls.Add(_grid);
        Controls.Add(_pie);
        Controls.Add(_enc);
        MinimumSize = new System.Drawing.Size(560, 400);
        Name = "FrmPolizaCaptura";
        StartPosition = WF.FormStartPosition.CenterParent;
        Text = "Captura de pólizas";
        Load += FrmPolizaCaptura_Load;

        ((System.ComponentModel.ISupportInitialize)(_razon.Properties)).EndInit();
        _piezaRazon.ResumeLayout(false);
        _piezaFecha.ResumeLayout(false);
        _piezaTipo.ResumeLayout(false);
        _piezaConcepto.ResumeLayout(false);
        _enc.ResumeLayout(false);
        _barra.ResumeLayout(false);
        _pie.ResumeLayout(false);
        ResumeLayout(false);
    }
}
