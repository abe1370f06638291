using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;

namespace IxriZo.CFDI;

public partial class CancelacionFacturasFrm
{
    private System.ComponentModel.IContainer? components = null;
    private LabelControl lblTitulo = null!;
    private GroupControl grpBusqueda = null!;
    private LabelControl lblBuscar = null!;
    private TextEdit txtBuscar = null!;
    private SimpleButton btnBuscar = null!;
    private CheckEdit chkMostrarCanceladas = null!;
    private SimpleButton btnVentasPorCancelar = null!;
    private GroupControl grpFacturas = null!;
    private GridControl gridControlFacturas = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView gridViewFacturas = null!;
    private GroupControl grpDetalle = null!;
    private LabelControl lblSerie = null!;
    private LabelControl txtSerie = null!;
    private LabelControl lblFolio = null!;
    private LabelControl txtFolio = null!;
    private LabelControl lblUUID = null!;
    private LabelControl txtUUID = null!;
    private LabelControl lblFecha = null!;
    private LabelControl txtFecha = null!;
    private LabelControl lblCliente = null!;
    private LabelControl txtCliente = null!;
    private LabelControl lblRFC = null!;
    private LabelControl txtRFC = null!;
    private LabelControl lblTotalFactura = null!;
    private LabelControl txtTotalFactura = null!;
    private LabelControl lblEstatus = null!;
    private LabelControl txtEstatus = null!;
    private GroupControl grpCancelacion = null!;
    private LabelControl lblMotivoCancelacion = null!;
    private DevExpress.XtraEditors.ComboBoxEdit cmbMotivoCancelacion = null!;
    private LabelControl lblFolioSustitucion = null!;
    private TextEdit txtFolioSustitucion = null!;
    private LabelControl lblObservaciones = null!;
    private MemoEdit txtObservaciones = null!;
    private CheckEdit chkCancelarVentaAsociada = null!;
    private LabelControl lblVentaAsociada = null!;
    private SimpleButton btnCancelarFactura = null!;
    private SimpleButton btnCancelarYRefacturar = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnReconciliar = null!;
    private LabelControl lblMensaje = null!;
    private System.Windows.Forms.TableLayoutPanel tlpPie = null!;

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
        lblTitulo = new LabelControl();
        grpBusqueda = new GroupControl();
        lblBuscar = new LabelControl();
        txtBuscar = new TextEdit();
        btnBuscar = new SimpleButton();
        chkMostrarCanceladas = new CheckEdit();
        btnVentasPorCancelar = new DevExpress.XtraEditors.SimpleButton();
        grpFacturas = new GroupControl();
        gridControlFacturas = new GridControl();
        gridViewFacturas = new DevExpress.XtraGrid.Views.Grid.GridView();
        grpDetalle = new GroupControl();
        lblSerie = new LabelControl();
        txtSerie = new LabelControl();
        lblFolio = new LabelControl();
        txtFolio = new LabelControl();
        lblUUID = new LabelControl();
        txtUUID = new LabelControl();
        lblFecha = new LabelControl();
        txtFecha = new LabelControl();
        lblCliente = new LabelControl();
        txtCliente = new LabelControl();
        lblRFC = new LabelControl();
        txtRFC = new LabelControl();
        lblTotalFactura = new LabelControl();
        txtTotalFactura = new LabelControl();
        lblEstatus = new LabelControl();
        txtEstatus = new LabelControl();
        grpCancelacion = new GroupControl();
        lblMotivoCancelacion = new LabelControl();
        cmbMotivoCancelacion = new DevExpress.XtraEditors.ComboBoxEdit();
        lblFolioSustitucion = new LabelControl();
        txtFolioSustitucion = new TextEdit();
        lblObservaciones = new LabelControl();
        txtObservaciones = new MemoEdit();
        chkCancelarVentaAsociada = new CheckEdit();
        lblVentaAsociada = new LabelControl();
        btnCancelarFactura = new SimpleButton();
        btnCancelarYRefacturar = new SimpleButton();
        btnCerrar = new SimpleButton();
        btnReconciliar = new SimpleButton();
        lblMensaje = new LabelControl();
        tlpPie = new System.Windows.Forms.TableLayoutPanel();
        ((System.ComponentModel.ISupportInitialize)grpBusqueda).BeginInit();
        grpBusqueda.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkMostrarCanceladas.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grpFacturas).BeginInit();
        grpFacturas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridControlFacturas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridViewFacturas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grpDetalle).BeginInit();
        grpDetalle.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grpCancelacion).BeginInit();
        grpCancelacion.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbMotivoCancelacion.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtFolioSustitucion.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtObservaciones.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkCancelarVentaAsociada.Properties).BeginInit();
        tlpPie.SuspendLayout();
        SuspendLayout();

        // --- Título ---
        lblTitulo.Appearance.Font = new Font("Tahoma", 14F, FontStyle.Bold);
        lblTitulo.Appearance.Options.UseFont = true;
        lblTitulo.Location = new Point(20, 12);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Text = "Cancelación de Facturas";

        // --- Grupo Búsqueda ---
        grpBusqueda.Location = new Point(20, 45);
        grpBusqueda.Name = "grpBusqueda";
        grpBusqueda.Size = new Size(1060, 55);
        grpBusqueda.Text = "Buscar Factura";
        grpBusqueda.Controls.Add(lblBuscar);
        grpBusqueda.Controls.Add(txtBuscar);
        grpBusqueda.Controls.Add(btnBuscar);
        grpBusqueda.Controls.Add(chkMostrarCanceladas);
        grpBusqueda.Controls.Add(btnVentasPorCancelar);

        lblBuscar.Location = new Point(15, 30);
        lblBuscar.Text = "Serie/Folio/UUID/Cliente:";

        txtBuscar.Location = new Point(170, 27);
        txtBuscar.Size = new Size(400, 20);

        btnBuscar.Location = new Point(580, 25);
        btnBuscar.Size = new Size(90, 23);
        btnBuscar.Text = "Buscar";
        btnBuscar.Click += btnBuscar_Click;

        chkMostrarCanceladas.Location = new Point(690, 27);
        chkMostrarCanceladas.Name = "chkMostrarCanceladas";
        chkMostrarCanceladas.Properties.Caption = "Mostrar canceladas";
        chkMostrarCanceladas.Size = new Size(160, 20);

        btnVentasPorCancelar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnVentasPorCancelar.Location = new Point(860, 24);
        btnVentasPorCancelar.Name = "btnVentasPorCancelar";
        btnVentasPorCancelar.Size = new Size(185, 25);
        btnVentasPorCancelar.TabIndex = 4;
        btnVentasPorCancelar.Text = "Ventas por cancelar";
        btnVentasPorCancelar.Click += btnVentasPorCancelar_Click;


        // --- Grupo Facturas ---
        grpFacturas.Location = new Point(20, 108);
        grpFacturas.Name = "grpFacturas";
        grpFacturas.Size = new Size(1060, 280);
        grpFacturas.Text = "Facturas";
        grpFacturas.Controls.Add(gridControlFacturas);

        gridControlFacturas.Dock = DockStyle.Fill;
        gridControlFacturas.MainView = gridViewFacturas;
        gridControlFacturas.Name = "gridControlFacturas";
        gridControlFacturas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[]
            { gridViewFacturas });

        gridViewFacturas.GridControl = gridControlFacturas;
        gridViewFacturas.Name = "gridViewFacturas";
        gridViewFacturas.OptionsView.ShowGroupPanel = false;
        gridViewFacturas.OptionsBehavior.Editable = false;
        gridViewFacturas.OptionsBehavior.ReadOnly = true;
        gridViewFacturas.OptionsSelection.EnableAppearanceFocusedCell = false;

        // --- Grupo Detalle ---
        grpDetalle.Location = new Point(20, 396);
        grpDetalle.Name = "grpDetalle";
        grpDetalle.Size = new Size(540, 180);
        grpDetalle.Text = "Detalle de Factura Seleccionada";
        grpDetalle.Controls.Add(lblSerie);
        grpDetalle.Controls.Add(txtSerie);
        grpDetalle.Controls.Add(lblFolio);
        grpDetalle.Controls.Add(txtFolio);
        grpDetalle.Controls.Add(lblUUID);
        grpDetalle.Controls.Add(txtUUID);
        grpDetalle.Controls.Add(lblFecha);
        grpDetalle.Controls.Add(txtFecha);
        grpDetalle.Controls.Add(lblCliente);
        grpDetalle.Controls.Add(txtCliente);
        grpDetalle.Controls.Add(lblRFC);
        grpDetalle.Controls.Add(txtRFC);
        grpDetalle.Controls.Add(lblTotalFactura);
        grpDetalle.Controls.Add(txtTotalFactura);
        grpDetalle.Controls.Add(lblEstatus);
        grpDetalle.Controls.Add(txtEstatus);

        lblSerie.Location = new Point(15, 30);
        lblSerie.Text = "Serie:";
        txtSerie.Location = new Point(55, 30);
        txtSerie.Text = "";
        txtSerie.Appearance.Font = new Font("Tahoma", 8.5F, FontStyle.Bold);
        txtSerie.Appearance.Options.UseFont = true;

        lblFolio.Location = new Point(100, 30);
        lblFolio.Text = "Folio:";
        txtFolio.Location = new Point(140, 30);
        txtFolio.Text = "";
        txtFolio.Appearance.Font = new Font("Tahoma", 8.5F, FontStyle.Bold);
        txtFolio.Appearance.Options.UseFont = true;

        lblUUID.Location = new Point(200, 30);
        lblUUID.Text = "UUID:";
        txtUUID.Location = new Point(235, 30);
        txtUUID.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        txtUUID.Size = new Size(290, 16);
        txtUUID.Text = "";

        lblFecha.Location = new Point(15, 52);
        lblFecha.Text = "Fecha:";
        txtFecha.Location = new Point(55, 52);
        txtFecha.Text = "";

        lblCliente.Location = new Point(200, 52);
        lblCliente.Text = "Cliente:";
        txtCliente.Location = new Point(250, 52);
        txtCliente.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        txtCliente.Size = new Size(275, 16);
        txtCliente.Text = "";

        lblRFC.Location = new Point(15, 74);
        lblRFC.Text = "RFC:";
        txtRFC.Location = new Point(55, 74);
        txtRFC.Text = "";

        lblTotalFactura.Location = new Point(200, 74);
        lblTotalFactura.Text = "Total:";
        txtTotalFactura.Location = new Point(240, 74);
        txtTotalFactura.Text = "";
        txtTotalFactura.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
        txtTotalFactura.Appearance.Options.UseFont = true;

        lblEstatus.Location = new Point(15, 98);
        lblEstatus.Text = "Estatus:";
        txtEstatus.Location = new Point(65, 98);
        txtEstatus.Text = "";
        txtEstatus.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
        txtEstatus.Appearance.Options.UseFont = true;

        // --- Grupo Cancelación ---
        grpCancelacion.Location = new Point(570, 396);
        grpCancelacion.Name = "grpCancelacion";
        grpCancelacion.Size = new Size(510, 180);
        grpCancelacion.Text = "Datos de Cancelación";
        grpCancelacion.Controls.Add(lblMotivoCancelacion);
        grpCancelacion.Controls.Add(cmbMotivoCancelacion);
        grpCancelacion.Controls.Add(lblFolioSustitucion);
        grpCancelacion.Controls.Add(txtFolioSustitucion);
        grpCancelacion.Controls.Add(lblObservaciones);
        grpCancelacion.Controls.Add(txtObservaciones);
        grpCancelacion.Controls.Add(chkCancelarVentaAsociada);
        grpCancelacion.Controls.Add(lblVentaAsociada);

        lblMotivoCancelacion.Location = new Point(15, 32);
        lblMotivoCancelacion.Text = "Motivo SAT:";
        lblMotivoCancelacion.Appearance.Font = new Font("Tahoma", 8.5F, FontStyle.Bold);
        lblMotivoCancelacion.Appearance.Options.UseFont = true;

        cmbMotivoCancelacion.Location = new Point(90, 29);
        cmbMotivoCancelacion.Size = new Size(400, 20);
        cmbMotivoCancelacion.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmbMotivoCancelacion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(
                DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });

        lblFolioSustitucion.Location = new Point(15, 58);
        lblFolioSustitucion.Text = "Folio Sustitución (UUID):";
        lblFolioSustitucion.Visible = false;
        txtFolioSustitucion.Location = new Point(160, 55);
        txtFolioSustitucion.Size = new Size(330, 20);
        txtFolioSustitucion.Visible = false;

        lblObservaciones.Location = new Point(15, 81);
        lblObservaciones.Text = "Observaciones:";
        txtObservaciones.Location = new Point(15, 99);
        txtObservaciones.Size = new Size(475, 22);
        txtObservaciones.Properties.MaxLength = 500;

        chkCancelarVentaAsociada.Location = new Point(15, 126);
        chkCancelarVentaAsociada.Name = "chkCancelarVentaAsociada";
        chkCancelarVentaAsociada.Properties.Caption = "Cancelar también la venta asociada";
        chkCancelarVentaAsociada.Size = new Size(475, 20);
        // Deshabilitada hasta saber si la venta es cancelable.
        chkCancelarVentaAsociada.Enabled = false;

        lblVentaAsociada.Location = new Point(32, 148);
        lblVentaAsociada.Name = "lblVentaAsociada";
        lblVentaAsociada.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        lblVentaAsociada.Size = new Size(458, 28);
        lblVentaAsociada.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblVentaAsociada.Appearance.ForeColor = Color.DimGray;
        lblVentaAsociada.Appearance.Options.UseForeColor = true;
        lblVentaAsociada.Text = "";

        // Mensaje de estado en la primera columna del pie.
        lblMensaje.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        lblMensaje.Dock = System.Windows.Forms.DockStyle.Fill;
        lblMensaje.Margin = new System.Windows.Forms.Padding(0);
        lblMensaje.Name = "lblMensaje";
        lblMensaje.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
        lblMensaje.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblMensaje.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblMensaje.Appearance.Options.UseFont = true;
        lblMensaje.Appearance.Options.UseForeColor = true;
        lblMensaje.Appearance.Options.UseTextOptions = true;
        lblMensaje.Text = "";

        // --- Botones ---
        tlpPie.ColumnCount = 5;
        tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPie.Controls.Add(lblMensaje, 0, 0);
        tlpPie.Controls.Add(btnReconciliar, 1, 0);
        tlpPie.Controls.Add(btnCancelarYRefacturar, 2, 0);
        tlpPie.Controls.Add(btnCancelarFactura, 3, 0);
        tlpPie.Controls.Add(btnCerrar, 4, 0);
        tlpPie.Location = new Point(20, 585);
        tlpPie.Margin = new System.Windows.Forms.Padding(0);
        tlpPie.Name = "tlpPie";
        tlpPie.RowCount = 1;
        tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpPie.Size = new Size(1060, 35);

        btnReconciliar.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
        btnReconciliar.Name = "btnReconciliar";
        btnReconciliar.Size = new Size(175, 35);
        btnReconciliar.Text = "Reconciliar cancelación";
        btnReconciliar.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
        btnReconciliar.Appearance.Options.UseFont = true;
        btnReconciliar.Enabled = false;
        btnReconciliar.Click += btnReconciliar_Click;

        btnCancelarYRefacturar.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
        btnCancelarYRefacturar.Name = "btnCancelarYRefacturar";
        btnCancelarYRefacturar.Size = new Size(158, 35);
        btnCancelarYRefacturar.Text = "Cancelar y Refacturar";
        btnCancelarYRefacturar.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
        btnCancelarYRefacturar.Appearance.ForeColor = Color.DarkBlue;
        btnCancelarYRefacturar.Appearance.Options.UseFont = true;
        btnCancelarYRefacturar.Appearance.Options.UseForeColor = true;
        btnCancelarYRefacturar.Visible = false; // solo visible con motivo 01 o 02
        btnCancelarYRefacturar.Click += btnCancelarYRefacturar_Click;

        btnCancelarFactura.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
        btnCancelarFactura.Name = "btnCancelarFactura";
        btnCancelarFactura.Size = new Size(140, 35);
        btnCancelarFactura.Text = "Cancelar Factura";
        btnCancelarFactura.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
        btnCancelarFactura.Appearance.ForeColor = Color.DarkRed;
        btnCancelarFactura.Appearance.Options.UseFont = true;
        btnCancelarFactura.Appearance.Options.UseForeColor = true;
        btnCancelarFactura.Click += btnCancelarFactura_Click;

        btnCerrar.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(100, 35);
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;

        // --- Form ---
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1100, 630);
        Controls.Add(lblTitulo);
        Controls.Add(grpBusqueda);
        Controls.Add(grpFacturas);
        Controls.Add(grpDetalle);
        Controls.Add(grpCancelacion);
        Controls.Add(tlpPie);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "CancelacionFacturasFrm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Cancelación de Facturas";
        Load += CancelacionFacturasFrm_Load;

        ((System.ComponentModel.ISupportInitialize)grpBusqueda).EndInit();
        grpBusqueda.ResumeLayout(false);
        grpBusqueda.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkMostrarCanceladas.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grpFacturas).EndInit();
        grpFacturas.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridControlFacturas).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridViewFacturas).EndInit();
        ((System.ComponentModel.ISupportInitialize)grpDetalle).EndInit();
        grpDetalle.ResumeLayout(false);
        grpDetalle.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grpCancelacion).EndInit();
        grpCancelacion.ResumeLayout(false);
        grpCancelacion.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbMotivoCancelacion.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtFolioSustitucion.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtObservaciones.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkCancelarVentaAsociada.Properties).EndInit();
        tlpPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
