namespace IxriZo.CFDI;

partial class FrmVentasPorCancelar
{
    /// <summary>
    /// Variable del diseñador.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    private DevExpress.XtraEditors.LabelControl lblInstruccion;
    private DevExpress.XtraGrid.GridControl gridPendientes;
    private DevExpress.XtraGrid.Views.Grid.GridView viewPendientes;
    private DevExpress.XtraGrid.Columns.GridColumn colFactura;
    private DevExpress.XtraGrid.Columns.GridColumn colEstadoFactura;
    private DevExpress.XtraGrid.Columns.GridColumn colVenta;
    private DevExpress.XtraGrid.Columns.GridColumn colFechaVenta;
    private DevExpress.XtraGrid.Columns.GridColumn colTotal;
    private DevExpress.XtraGrid.Columns.GridColumn colCliente;
    private DevExpress.XtraGrid.Columns.GridColumn colSePidio;
    private DevExpress.XtraGrid.Columns.GridColumn colLoPidio;
    private DevExpress.XtraGrid.Columns.GridColumn colMotivo;
    private DevExpress.XtraEditors.LabelControl lblEstado;
    private System.Windows.Forms.FlowLayoutPanel flpPie;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;
    private DevExpress.XtraEditors.SimpleButton btnQuitar;
    private DevExpress.XtraEditors.SimpleButton btnCancelarVenta;

    /// <summary>
    /// Limpiar los recursos que se estén usando.
    /// </summary>
    /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblInstruccion = new DevExpress.XtraEditors.LabelControl();
        gridPendientes = new DevExpress.XtraGrid.GridControl();
        viewPendientes = new DevExpress.XtraGrid.Views.Grid.GridView();
        colFactura = new DevExpress.XtraGrid.Columns.GridColumn();
        colEstadoFactura = new DevExpress.XtraGrid.Columns.GridColumn();
        colVenta = new DevExpress.XtraGrid.Columns.GridColumn();
        colFechaVenta = new DevExpress.XtraGrid.Columns.GridColumn();
        colTotal = new DevExpress.XtraGrid.Columns.GridColumn();
        colCliente = new DevExpress.XtraGrid.Columns.GridColumn();
        colSePidio = new DevExpress.XtraGrid.Columns.GridColumn();
        colLoPidio = new DevExpress.XtraGrid.Columns.GridColumn();
        colMotivo = new DevExpress.XtraGrid.Columns.GridColumn();
        lblEstado = new DevExpress.XtraEditors.LabelControl();
        flpPie = new System.Windows.Forms.FlowLayoutPanel();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        btnQuitar = new DevExpress.XtraEditors.SimpleButton();
        btnCancelarVenta = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)gridPendientes).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewPendientes).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        // 
        // lblInstruccion
        // 
        lblInstruccion.Appearance.Options.UseTextOptions = true;
        lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblInstruccion.Dock = System.Windows.Forms.DockStyle.Top;
        lblInstruccion.Name = "lblInstruccion";
        lblInstruccion.Padding = new System.Windows.Forms.Padding(10, 8, 10, 6);
        lblInstruccion.TabIndex = 0;
        lblInstruccion.Text = "Ventas que se pidió cancelar junto con su factura mientras el SAT confirmaba la cancelación."
            + " Las de una factura YA cancelada se terminan aquí, desde una caja abierta: cancelarlas regresa su dinero desde la caja"
            + " de esta computadora. Las de una factura todavía en proceso esperan al SAT.";
        // 
        // gridPendientes
        // 
        gridPendientes.Dock = System.Windows.Forms.DockStyle.Fill;
        gridPendientes.MainView = viewPendientes;
        gridPendientes.Name = "gridPendientes";
        gridPendientes.TabIndex = 1;
        gridPendientes.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewPendientes });
        // 
        // viewPendientes
        // 
        viewPendientes.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            colFactura, colEstadoFactura, colVenta, colFechaVenta, colTotal, colCliente, colSePidio, colLoPidio, colMotivo });
        viewPendientes.GridControl = gridPendientes;
        viewPendientes.Name = "viewPendientes";
        viewPendientes.OptionsBehavior.Editable = false;
        viewPendientes.OptionsView.ShowGroupPanel = false;
        viewPendientes.FocusedRowChanged += viewPendientes_FocusedRowChanged;
        // 
        // colFactura
        // 
        colFactura.Caption = "Factura";
        colFactura.FieldName = "Factura";
        colFactura.Name = "colFactura";
        colFactura.Visible = true;
        colFactura.VisibleIndex = 0;
        colFactura.Width = 90;
        // 
        // colEstadoFactura
        // 
        colEstadoFactura.Caption = "Estado de la factura";
        colEstadoFactura.FieldName = "Estado de la factura";
        colEstadoFactura.Name = "colEstadoFactura";
        colEstadoFactura.Visible = true;
        colEstadoFactura.VisibleIndex = 1;
        colEstadoFactura.Width = 140;
        // 
        // colVenta
        // 
        colVenta.Caption = "Venta";
        colVenta.FieldName = "Venta";
        colVenta.Name = "colVenta";
        colVenta.Visible = true;
        colVenta.VisibleIndex = 2;
        colVenta.Width = 100;
        // 
        // colFechaVenta
        // 
        colFechaVenta.Caption = "Fecha de la venta";
        colFechaVenta.FieldName = "Fecha de la venta";
        colFechaVenta.Name = "colFechaVenta";
        colFechaVenta.Visible = true;
        colFechaVenta.VisibleIndex = 3;
        colFechaVenta.Width = 95;
        // 
        // colTotal
        // 
        colTotal.Caption = "Total de la venta";
        colTotal.FieldName = "Total de la venta";
        colTotal.Name = "colTotal";
        colTotal.Visible = true;
        colTotal.VisibleIndex = 4;
        colTotal.Width = 95;
        // 
        // colCliente
        // 
        colCliente.Caption = "Cliente";
        colCliente.FieldName = "Cliente";
        colCliente.Name = "colCliente";
        colCliente.Visible = true;
        colCliente.VisibleIndex = 5;
        colCliente.Width = 170;
        // 
        // colSePidio
        // 
        colSePidio.Caption = "Se pidió el";
        colSePidio.FieldName = "Se pidió el";
        colSePidio.Name = "colSePidio";
        colSePidio.Visible = true;
        colSePidio.VisibleIndex = 6;
        colSePidio.Width = 110;
        // 
        // colLoPidio
        // 
        colLoPidio.Caption = "Lo pidió";
        colLoPidio.FieldName = "Lo pidió";
        colLoPidio.Name = "colLoPidio";
        colLoPidio.Visible = true;
        colLoPidio.VisibleIndex = 7;
        colLoPidio.Width = 120;
        // 
        // colMotivo
        // 
        colMotivo.Caption = "Motivo de la cancelación";
        colMotivo.FieldName = "Motivo";
        colMotivo.Name = "colMotivo";
        colMotivo.Visible = true;
        colMotivo.VisibleIndex = 8;
        colMotivo.Width = 220;
        // 
        // lblEstado
        // 
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
        lblEstado.TabIndex = 2;
        // 
        // flpPie
        // 
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Controls.Add(btnQuitar);
        flpPie.Controls.Add(btnCancelarVenta);
        flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpPie.Name = "flpPie";
        flpPie.Padding = new System.Windows.Forms.Padding(6);
        flpPie.TabIndex = 3;
        // 
        // btnCerrar
        // 
        btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(90, 30);
        btnCerrar.TabIndex = 2;
        btnCerrar.Text = "Cerrar";
        // 
        // btnQuitar
        // 
        btnQuitar.Enabled = false;
        btnQuitar.Name = "btnQuitar";
        btnQuitar.Size = new System.Drawing.Size(170, 30);
        btnQuitar.TabIndex = 1;
        btnQuitar.Text = "Quitar de pendientes…";
        btnQuitar.Click += btnQuitar_Click;
        // 
        // btnCancelarVenta
        // 
        btnCancelarVenta.Enabled = false;
        btnCancelarVenta.Name = "btnCancelarVenta";
        btnCancelarVenta.Size = new System.Drawing.Size(170, 30);
        btnCancelarVenta.TabIndex = 0;
        btnCancelarVenta.Text = "Cancelar la venta…";
        btnCancelarVenta.Click += btnCancelarVenta_Click;
        // 
        // FrmVentasPorCancelar
        // 
        CancelButton = btnCerrar;
        ClientSize = new System.Drawing.Size(940, 460);
        Controls.Add(gridPendientes);
        Controls.Add(lblInstruccion);
        Controls.Add(lblEstado);
        Controls.Add(flpPie);
        MinimizeBox = false;
        Name = "FrmVentasPorCancelar";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Ventas por cancelar";
        Load += FrmVentasPorCancelar_Load;
        ((System.ComponentModel.ISupportInitialize)gridPendientes).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewPendientes).EndInit();
        flpPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
