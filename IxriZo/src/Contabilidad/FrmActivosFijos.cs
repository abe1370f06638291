/*
 * Declares the asset register form's fields and builds its layout: a button band on top, a
 * vertical split with the read-only grid above and the capture panel below, and a status footer at
 * the bottom. InitializeComponent wires each button's Click, the grid's FocusedRowChanged and the
 * form's Load to handlers of this partial class, which read and write these same controls.
 * _idEnEdicion is the one piece of state those handlers share beyond the controls themselves.
 */
namespace IxriZo.Contabilidad;

/// <summary>
/// Registro de ACTIVOS FIJOS de la empresa: cada bien con su MOI sin IVA y su fecha de
/// adquisición. El bien que nunca depreció se borra; el depreciado se da de baja.
/// Mientras <c>ActivosFijosService.SondearEsquema</c> dice que la base todavía no está migrada,
/// la banda de botones queda deshabilitada.
/// </summary>
public partial class FrmActivosFijos : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Holds the asset being edited. It is set from the focused grid row, cleared by Limpiar, and
    /// replaced by the id GuardarActivo returns, so the saved asset stays on screen. The baja,
    /// reactivate and delete handlers stop with a status message while it is null.
    /// </summary>
    private int? _idEnEdicion;             // null = bien nuevo

    private readonly System.ComponentModel.IContainer? components = null;
    /// <summary>
    /// Load disables this band when the schema probe fails or the type and store lookups cannot be
    /// read, which disables every button in it at once.
    /// </summary>
    private BandaContable _banda = null!;
    private DevExpress.XtraEditors.SimpleButton _btnNuevo = null!;
    private DevExpress.XtraEditors.SimpleButton _btnGuardar = null!;
    private DevExpress.XtraEditors.SimpleButton _btnBaja = null!;
    private DevExpress.XtraEditors.SimpleButton _btnReactivar = null!;
    private DevExpress.XtraEditors.SimpleButton _btnBorrar = null!;
    private DevExpress.XtraEditors.SimpleButton _btnActualizar = null!;
    private DevExpress.XtraEditors.SplitContainerControl _split = null!;
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _vista = null!;
    private System.Windows.Forms.FlowLayoutPanel _captura = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzDesc = null!;
    private DevExpress.XtraEditors.LabelControl _lblDesc = null!;
    private DevExpress.XtraEditors.TextEdit _txtDesc = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzTipo = null!;
    private DevExpress.XtraEditors.LabelControl _lblTipo = null!;
    private DevExpress.XtraEditors.LookUpEdit _lkpTipo = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzMoi = null!;
    private DevExpress.XtraEditors.LabelControl _lblMoi = null!;
    private DevExpress.XtraEditors.SpinEdit _spnMoi = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzFecha = null!;
    private DevExpress.XtraEditors.LabelControl _lblFecha = null!;
    private DevExpress.XtraEditors.DateEdit _dtAdq = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzRef = null!;
    private DevExpress.XtraEditors.LabelControl _lblRef = null!;
    private DevExpress.XtraEditors.TextEdit _txtRef = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzSerie = null!;
    private DevExpress.XtraEditors.LabelControl _lblSerie = null!;
    private DevExpress.XtraEditors.TextEdit _txtSerie = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzUbi = null!;
    private DevExpress.XtraEditors.LabelControl _lblUbi = null!;
    private DevExpress.XtraEditors.TextEdit _txtUbi = null!;
    private System.Windows.Forms.FlowLayoutPanel _pzTienda = null!;
    /// <summary>
    /// Starts hidden; the load handler passes this panel with _lkpRazon to
    /// SelectorRazonSocial.Cargar.
    /// </summary>
    private System.Windows.Forms.FlowLayoutPanel _pzRazon = null!;
    private DevExpress.XtraEditors.LabelControl _lblRazon = null!;
    private DevExpress.XtraEditors.LookUpEdit _lkpRazon = null!;
    private DevExpress.XtraEditors.LabelControl _lblTienda = null!;
    private DevExpress.XtraEditors.LookUpEdit _lkpTienda = null!;
    private DevExpress.XtraEditors.CheckEdit _chkActivo = null!;
    private DevExpress.XtraEditors.PanelControl _pie = null!;
    private DevExpress.XtraEditors.LabelControl _lblEstado = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    #region Componentes del Diseñador

    /// <summary>
    /// Layouts are suspended before the controls are configured and resumed at the end, so the flow
    /// panels arrange their children only once.
    /// </summary>
    private void InitializeComponent()
    {
        _banda = new IxriZo.Contabilidad.BandaContable();
        _btnNuevo = new DevExpress.XtraEditors.SimpleButton();
        _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        _btnBaja = new DevExpress.XtraEditors.SimpleButton();
        _btnReactivar = new DevExpress.XtraEditors.SimpleButton();
        _btnBorrar = new DevExpress.XtraEditors.SimpleButton();
        _btnActualizar = new DevExpress.XtraEditors.SimpleButton();
        _split = new DevExpress.XtraEditors.SplitContainerControl();
        _grid = new DevExpress.XtraGrid.GridControl();
        _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
        _captura = new System.Windows.Forms.FlowLayoutPanel();
        _pzDesc = new System.Windows.Forms.FlowLayoutPanel();
        _lblDesc = new DevExpress.XtraEditors.LabelControl();
        _txtDesc = new DevExpress.XtraEditors.TextEdit();
        _pzTipo = new System.Windows.Forms.FlowLayoutPanel();
        _lblTipo = new DevExpress.XtraEditors.LabelControl();
        _lkpTipo = new DevExpress.XtraEditors.LookUpEdit();
        _pzMoi = new System.Windows.Forms.FlowLayoutPanel();
        _lblMoi = new DevExpress.XtraEditors.LabelControl();
        _spnMoi = new DevExpress.XtraEditors.SpinEdit();
        _pzFecha = new System.Windows.Forms.FlowLayoutPanel();
        _lblFecha = new DevExpress.XtraEditors.LabelControl();
        _dtAdq = new DevExpress.XtraEditors.DateEdit();
        _pzRef = new System.Windows.Forms.FlowLayoutPanel();
        _lblRef = new DevExpress.XtraEditors.LabelControl();
        _txtRef = new DevExpress.XtraEditors.TextEdit();
        _pzSerie = new System.Windows.Forms.FlowLayoutPanel();
        _lblSerie = new DevExpress.XtraEditors.LabelControl();
        _txtSerie = new DevExpress.XtraEditors.TextEdit();
        _pzUbi = new System.Windows.Forms.FlowLayoutPanel();
        _lblUbi = new DevExpress.XtraEditors.LabelControl();
        _txtUbi = new DevExpress.XtraEditors.TextEdit();
        _pzTienda = new System.Windows.Forms.FlowLayoutPanel();
        _pzRazon = new System.Windows.Forms.FlowLayoutPanel();
        _lblRazon = new DevExpress.XtraEditors.LabelControl();
        _lkpRazon = new DevExpress.XtraEditors.LookUpEdit();
        _lblTienda = new DevExpress.XtraEditors.LabelControl();
        _lkpTienda = new DevExpress.XtraEditors.LookUpEdit();
        _chkActivo = new DevExpress.XtraEditors.CheckEdit();
        _pie = new DevExpress.XtraEditors.PanelControl();
        _lblEstado = new DevExpress.XtraEditors.LabelControl();
        _pzDesc.SuspendLayout();
        _pzTipo.SuspendLayout();
        _pzMoi.SuspendLayout();
        _pzFecha.SuspendLayout();
        _pzRef.SuspendLayout();
        _pzSerie.SuspendLayout();
        _pzUbi.SuspendLayout();
        _pzTienda.SuspendLayout();
        _pzRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(_lkpRazon.Properties)).BeginInit();
        _captura.SuspendLayout();
        _banda.SuspendLayout();
        _pie.SuspendLayout();
        SuspendLayout();
        // _btnNuevo
        _btnNuevo.Name = "_btnNuevo";
        _btnNuevo.Size = new System.Drawing.Size(90, 26);
        _btnNuevo.TabIndex = 0;
        _btnNuevo.Text = "Nuevo";
        _btnNuevo.Click += BtnNuevo_Click;
        // _btnGuardar
        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new System.Drawing.Size(90, 26);
        _btnGuardar.TabIndex = 1;
        _btnGuardar.Text = "Guardar";
        _btnGuardar.Click += BtnGuardar_Click;
        // _btnBaja
        _btnBaja.Name = "_btnBaja";
        _btnBaja.Size = new System.Drawing.Size(130, 26);
        _btnBaja.TabIndex = 2;
        _btnBaja.Text = "Dar de baja o vender";
        _btnBaja.Click += BtnBaja_Click;
        // _btnReactivar
        _btnReactivar.Name = "_btnReactivar";
        _btnReactivar.Size = new System.Drawing.Size(120, 26);
        _btnReactivar.TabIndex = 3;
        _btnReactivar.Text = "Deshacer la baja";
        _btnReactivar.Click += BtnReactivar_Click;
        // _btnBorrar
        _btnBorrar.Name = "_btnBorrar";
        _btnBorrar.Size = new System.Drawing.Size(90, 26);
        _btnBorrar.TabIndex = 4;
        _btnBorrar.Text = "Borrar";
        _btnBorrar.Click += BtnBorrar_Click;
        // _btnActualizar
        _btnActualizar.Name = "_btnActualizar";
        _btnActualizar.Size = new System.Drawing.Size(90, 26);
        _btnActualizar.TabIndex = 5;
        _btnActualizar.Text = "Actualizar";
        _btnActualizar.Click += BtnActualizar_Click;
        _banda.Controls.Add(_btnNuevo);
        _banda.Controls.Add(_btnGuardar);
        _banda.Controls.Add(_btnBaja);
        _banda.Controls.Add(_btnReactivar);
        _banda.Controls.Add(_btnBorrar);
        _banda.Controls.Add(_btnActualizar);
        _banda.Name = "_banda";
        _banda.TabIndex = 0;
        // _split
        _split.Dock = System.Windows.Forms.DockStyle.Fill;
        _split.Horizontal = false;
        _split.Name = "_split";
        _split.SplitterPosition = 250;
        _split.TabIndex = 1;
        _split.Panel1.Controls.Add(_grid);
        _split.Panel1.Text = "Bienes registrados";
        _split.Panel2.Controls.Add(_captura);
        _split.Panel2.Text = "Captura del bien seleccionado";
        // _grid
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.MainView = _vista;
        _grid.Name = "_grid";
        _grid.TabIndex = 0;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista, });
        _vista.FocusedRowChanged += Vista_FocusedRowChanged;
        // _vista
        _vista.GridControl = _grid;
        _vista.Name = "_vista";
        _vista.OptionsBehavior.Editable = false;
        _vista.OptionsView.ShowGroupPanel = false;
        _vista.OptionsView.ShowFooter = true;
        // _captura
        _captura.AutoScroll = true;
        _captura.Controls.Add(_pzDesc);
        _captura.Controls.Add(_pzTipo);
        _captura.Controls.Add(_pzMoi);
        _captura.Controls.Add(_pzFecha);
        _captura.Controls.Add(_pzRef);
        _captura.Controls.Add(_pzSerie);
        _captura.Controls.Add(_pzUbi);
        _captura.Controls.Add(_pzTienda);
        _captura.Controls.Add(_pzRazon);
        _captura.Controls.Add(_chkActivo);
        _captura.Dock = System.Windows.Forms.DockStyle.Fill;
        _captura.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _captura.Name = "_captura";
        _captura.Padding = new System.Windows.Forms.Padding(8);
        _captura.TabIndex = 0;
        _captura.WrapContents = true;
        // _pzDesc
        _pzDesc.AutoSize = true;
        _pzDesc.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzDesc.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzDesc.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzDesc.Name = "_pzDesc";
        _pzDesc.WrapContents = false;
        _pzDesc.Controls.Add(_lblDesc);
        _pzDesc.Controls.Add(_txtDesc);
        // _lblDesc
        _lblDesc.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblDesc.Name = "_lblDesc";
        _lblDesc.Text = "Bien:";
        // _txtDesc
        _txtDesc.Name = "_txtDesc";
        _txtDesc.Size = new System.Drawing.Size(280, 20);
        _txtDesc.TabIndex = 0;
        // _pzTipo
        _pzTipo.AutoSize = true;
        _pzTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzTipo.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzTipo.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzTipo.Name = "_pzTipo";
        _pzTipo.WrapContents = false;
        _pzTipo.Controls.Add(_lblTipo);
        _pzTipo.Controls.Add(_lkpTipo);
        // _lblTipo
        _lblTipo.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblTipo.Name = "_lblTipo";
        _lblTipo.Text = "Tipo de bien:";
        // _lkpTipo
        _lkpTipo.Name = "_lkpTipo";
        _lkpTipo.Properties.DisplayMember = "Etiqueta";
        _lkpTipo.Properties.NullText = "(elija el tipo)";
        _lkpTipo.Properties.ValueMember = "IdTipo";
        _lkpTipo.Size = new System.Drawing.Size(190, 20);
        _lkpTipo.TabIndex = 1;
        // _pzMoi
        _pzMoi.AutoSize = true;
        _pzMoi.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzMoi.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzMoi.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzMoi.Name = "_pzMoi";
        _pzMoi.WrapContents = false;
        _pzMoi.Controls.Add(_lblMoi);
        _pzMoi.Controls.Add(_spnMoi);
        // _lblMoi
        _lblMoi.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblMoi.Name = "_lblMoi";
        _lblMoi.Text = "MOI sin IVA:";
        // _spnMoi
        _spnMoi.Name = "_spnMoi";
        _spnMoi.Properties.IsFloatValue = true;
        _spnMoi.Properties.Mask.EditMask = "n2";
        _spnMoi.Properties.Mask.UseMaskAsDisplayFormat = true;
        _spnMoi.Properties.MaxValue = new decimal(new int[] { 1000000000, 0, 0, 0 });
        _spnMoi.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
        _spnMoi.Size = new System.Drawing.Size(120, 20);
        _spnMoi.TabIndex = 2;
        // _pzFecha
        _pzFecha.AutoSize = true;
        _pzFecha.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzFecha.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzFecha.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzFecha.Name = "_pzFecha";
        _pzFecha.WrapContents = false;
        _pzFecha.Controls.Add(_lblFecha);
        _pzFecha.Controls.Add(_dtAdq);
        // _lblFecha
        _lblFecha.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblFecha.Name = "_lblFecha";
        _lblFecha.Text = "Fecha de adquisición:";
        // _dtAdq
        _dtAdq.Name = "_dtAdq";
        _dtAdq.Size = new System.Drawing.Size(110, 20);
        _dtAdq.TabIndex = 3;
        // _pzRef
        _pzRef.AutoSize = true;
        _pzRef.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzRef.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzRef.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzRef.Name = "_pzRef";
        _pzRef.WrapContents = false;
        _pzRef.Controls.Add(_lblRef);
        _pzRef.Controls.Add(_txtRef);
        // _lblRef
        _lblRef.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblRef.Name = "_lblRef";
        _lblRef.Text = "Factura o referencia:";
        // _txtRef
        _txtRef.Name = "_txtRef";
        _txtRef.Size = new System.Drawing.Size(150, 20);
        _txtRef.TabIndex = 4;
        // _pzSerie
        _pzSerie.AutoSize = true;
        _pzSerie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzSerie.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzSerie.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzSerie.Name = "_pzSerie";
        _pzSerie.WrapContents = false;
        _pzSerie.Controls.Add(_lblSerie);
        _pzSerie.Controls.Add(_txtSerie);
        // _lblSerie
        _lblSerie.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblSerie.Name = "_lblSerie";
        _lblSerie.Text = "Número de serie:";
        // _txtSerie
        _txtSerie.Name = "_txtSerie";
        _txtSerie.Size = new System.Drawing.Size(150, 20);
        _txtSerie.TabIndex = 5;
        // _pzUbi
        _pzUbi.AutoSize = true;
        _pzUbi.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzUbi.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzUbi.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzUbi.Name = "_pzUbi";
        _pzUbi.WrapContents = false;
        _pzUbi.Controls.Add(_lblUbi);
        _pzUbi.Controls.Add(_txtUbi);
        // _lblUbi
        _lblUbi.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblUbi.Name = "_lblUbi";
        _lblUbi.Text = "Ubicación:";
        // _txtUbi
        _txtUbi.Name = "_txtUbi";
        _txtUbi.Size = new System.Drawing.Size(150, 20);
        _txtUbi.TabIndex = 6;
        // _pzTienda
        _pzTienda.AutoSize = true;
        _pzTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzTienda.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzTienda.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzTienda.Name = "_pzTienda";
        _pzTienda.WrapContents = false;
        _pzTienda.Controls.Add(_lblTienda);
        _pzTienda.Controls.Add(_lkpTienda);
        // _lblTienda
        _lblTienda.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblTienda.Name = "_lblTienda";
        _lblTienda.Text = "Tienda:";
        // _lkpTienda
        _lkpTienda.Name = "_lkpTienda";
        _lkpTienda.Properties.DisplayMember = "Nombre";
        _lkpTienda.Properties.NullText = "(toda la empresa)";
        _lkpTienda.Properties.ValueMember = "IdTienda";
        _lkpTienda.Size = new System.Drawing.Size(170, 20);
        _lkpTienda.TabIndex = 7;
        // _pzRazon
        _pzRazon.AutoSize = true;
        _pzRazon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzRazon.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzRazon.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
        _pzRazon.Name = "_pzRazon";
        _pzRazon.Visible = false;
        _pzRazon.WrapContents = false;
        _pzRazon.Controls.Add(_lblRazon);
        _pzRazon.Controls.Add(_lkpRazon);
        // _lblRazon
        _lblRazon.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblRazon.Name = "_lblRazon";
        _lblRazon.Text = "Razón social:";
        // _lkpRazon
        _lkpRazon.Name = "_lkpRazon";
        _lkpRazon.Properties.Buttons.AddRange(
            new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(
                    DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _lkpRazon.Properties.NullText = "";
        _lkpRazon.Properties.ShowFooter = false;
        _lkpRazon.Properties.ShowHeader = false;
        _lkpRazon.Size = new System.Drawing.Size(220, 20);
        _lkpRazon.TabIndex = 8;
        // _chkActivo
        _chkActivo.Margin = new System.Windows.Forms.Padding(0, 2, 12, 6);
        _chkActivo.Name = "_chkActivo";
        _chkActivo.Properties.Caption = "Activo (cuenta en la corrida mensual)";
        _chkActivo.Size = new System.Drawing.Size(230, 20);
        _chkActivo.TabIndex = 8;
        // _pie
        _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        _pie.Name = "_pie";
        _pie.Size = new System.Drawing.Size(1000, 62);
        _pie.TabIndex = 2;
        _pie.Controls.Add(_lblEstado);
        // _lblEstado
        _lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        _lblEstado.Text = "";
        // FrmActivosFijos
        ClientSize = new System.Drawing.Size(1000, 580);
        Controls.Add(_split);
        Controls.Add(_pie);
        Controls.Add(_banda);
        MinimumSize = new System.Drawing.Size(640, 400);
        Name = "FrmActivosFijos";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Activos fijos (bienes de la empresa)";
        Load += FrmActivosFijos_Load;
        _pzDesc.ResumeLayout(false);
        _pzTipo.ResumeLayout(false);
        _pzMoi.ResumeLayout(false);
        _pzFecha.ResumeLayout(false);
        _pzRef.ResumeLayout(false);
        _pzSerie.ResumeLayout(false);
        _pzUbi.ResumeLayout(false);
        _pzTienda.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(_lkpRazon.Properties)).EndInit();
        _pzRazon.ResumeLayout(false);
        _captura.ResumeLayout(false);
        _banda.ResumeLayout(false);
        _pie.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion
}
