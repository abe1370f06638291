namespace IxriZo.CFDI
{
    partial class FrmPagosCFDI
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel _raiz;
        private System.Windows.Forms.TableLayoutPanel _filaCliente;
        private DevExpress.XtraEditors.LabelControl _lblCliente;
        private DevExpress.XtraEditors.LookUpEdit _cmbCliente;
        private DevExpress.XtraEditors.LabelControl _lblFechaComp;
        private DevExpress.XtraEditors.DateEdit _dtFechaComprobante;

        private System.Windows.Forms.TableLayoutPanel _filaTitulo;
        private DevExpress.XtraEditors.LabelControl _lblPagos;
        private System.Windows.Forms.FlowLayoutPanel _flowAcciones;
        private DevExpress.XtraEditors.SimpleButton _btnQuitar;
        private DevExpress.XtraEditors.SimpleButton _btnEditar;
        private DevExpress.XtraEditors.SimpleButton _btnAgregar;

        private System.Windows.Forms.DataGridView _gridPagos;
        private DevExpress.XtraEditors.LabelControl _lblPreview;
        private System.Windows.Forms.DataGridView _gridPreview;
        private DevExpress.XtraEditors.LabelControl _lblAvisos;

        private System.Windows.Forms.TableLayoutPanel _pie;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private DevExpress.XtraEditors.SimpleButton _btnTimbrar;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing) components?.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _raiz = new System.Windows.Forms.TableLayoutPanel();
            _filaCliente = new System.Windows.Forms.TableLayoutPanel();
            _lblCliente = new DevExpress.XtraEditors.LabelControl();
            _cmbCliente = new DevExpress.XtraEditors.LookUpEdit();
            _lblFechaComp = new DevExpress.XtraEditors.LabelControl();
            _dtFechaComprobante = new DevExpress.XtraEditors.DateEdit();
            _filaTitulo = new System.Windows.Forms.TableLayoutPanel();
            _lblPagos = new DevExpress.XtraEditors.LabelControl();
            _flowAcciones = new System.Windows.Forms.FlowLayoutPanel();
            _btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            _btnEditar = new DevExpress.XtraEditors.SimpleButton();
            _btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            _gridPagos = new System.Windows.Forms.DataGridView();
            _lblPreview = new DevExpress.XtraEditors.LabelControl();
            _gridPreview = new System.Windows.Forms.DataGridView();
            _lblAvisos = new DevExpress.XtraEditors.LabelControl();
            _pie = new System.Windows.Forms.TableLayoutPanel();
            _lblResumen = new DevExpress.XtraEditors.LabelControl();
            _btnTimbrar = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)_cmbCliente.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtFechaComprobante.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtFechaComprobante.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridPagos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridPreview).BeginInit();
            _raiz.SuspendLayout();
            _filaCliente.SuspendLayout();
            _filaTitulo.SuspendLayout();
            _flowAcciones.SuspendLayout();
            _pie.SuspendLayout();
            SuspendLayout();

            // _lblCliente
            _lblCliente.Text = "Cliente:";
            _lblCliente.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblCliente.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblCliente.Margin = new System.Windows.Forms.Padding(0, 0, 6, 6);
            _lblCliente.Name = "_lblCliente";
            _lblCliente.Size = new System.Drawing.Size(64, 20);

            // _cmbCliente
            _cmbCliente.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _cmbCliente.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _cmbCliente.Name = "_cmbCliente";
            _cmbCliente.Properties.Buttons.AddRange(new[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbCliente.Properties.NullText = "Seleccione un cliente";
            _cmbCliente.Size = new System.Drawing.Size(200, 22);
            _cmbCliente.EditValueChanged += _cmbCliente_EditValueChanged;

            // _lblFechaComp
            _lblFechaComp.Text = "Fecha comprobante:";
            _lblFechaComp.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblFechaComp.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblFechaComp.Margin = new System.Windows.Forms.Padding(0, 0, 6, 6);
            _lblFechaComp.Name = "_lblFechaComp";
            _lblFechaComp.Size = new System.Drawing.Size(118, 20);

            // _dtFechaComprobante
            _dtFechaComprobante.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _dtFechaComprobante.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            _dtFechaComprobante.Name = "_dtFechaComprobante";
            _dtFechaComprobante.Properties.Buttons.AddRange(new[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dtFechaComprobante.Properties.CalendarTimeProperties.Buttons.AddRange(new[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dtFechaComprobante.Size = new System.Drawing.Size(130, 22);

            // _filaCliente
            _filaCliente.AutoSize = true;
            _filaCliente.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _filaCliente.ColumnCount = 4;
            _filaCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 70F)); // Cliente label
            _filaCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));// Cliente combo
            _filaCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 124F)); // Fecha label
            _filaCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 136F));// Fecha date
            _filaCliente.Controls.Add(_lblCliente, 0, 0);
            _filaCliente.Controls.Add(_cmbCliente, 1, 0);
            _filaCliente.Controls.Add(_lblFechaComp, 2, 0);
            _filaCliente.Controls.Add(_dtFechaComprobante, 3, 0);
            _filaCliente.Dock = System.Windows.Forms.DockStyle.Fill;
            _filaCliente.Margin = new System.Windows.Forms.Padding(0);
            _filaCliente.Name = "_filaCliente";
            _filaCliente.RowCount = 1;
            _filaCliente.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            // _lblPagos
            _lblPagos.Text = "PAGOS RECIBIDOS";
            _lblPagos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblPagos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblPagos.Margin = new System.Windows.Forms.Padding(0, 4, 10, 4);
            _lblPagos.Name = "_lblPagos";
            _lblPagos.Size = new System.Drawing.Size(124, 20);

            // Botones de la fila
            _btnQuitar.Text = "Quitar";
            _btnQuitar.Margin = new System.Windows.Forms.Padding(8, 2, 0, 2);
            _btnQuitar.Name = "_btnQuitar";
            _btnQuitar.Size = new System.Drawing.Size(80, 26);
            _btnQuitar.Click += _btnQuitar_Click;

            _btnEditar.Text = "Editar";
            _btnEditar.Margin = new System.Windows.Forms.Padding(8, 2, 0, 2);
            _btnEditar.Name = "_btnEditar";
            _btnEditar.Size = new System.Drawing.Size(80, 26);
            _btnEditar.Click += _btnEditar_Click;

            _btnAgregar.Text = "Agregar pago";
            _btnAgregar.Margin = new System.Windows.Forms.Padding(8, 2, 0, 2);
            _btnAgregar.Name = "_btnAgregar";
            _btnAgregar.Size = new System.Drawing.Size(110, 26);
            _btnAgregar.Click += _btnAgregar_Click;

            // _flowAcciones
            _flowAcciones.AutoSize = true;
            _flowAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _flowAcciones.Controls.Add(_btnQuitar);
            _flowAcciones.Controls.Add(_btnEditar);
            _flowAcciones.Controls.Add(_btnAgregar);
            _flowAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
            _flowAcciones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            _flowAcciones.Margin = new System.Windows.Forms.Padding(0);
            _flowAcciones.Name = "_flowAcciones";
            _flowAcciones.WrapContents = false;

            // _filaTitulo
            _filaTitulo.AutoSize = true;
            _filaTitulo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _filaTitulo.ColumnCount = 3;
            _filaTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _filaTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _filaTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _filaTitulo.Controls.Add(_lblPagos, 0, 0);
            _filaTitulo.Controls.Add(_flowAcciones, 2, 0);
            _filaTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
            _filaTitulo.Margin = new System.Windows.Forms.Padding(0);
            _filaTitulo.Name = "_filaTitulo";
            _filaTitulo.RowCount = 1;
            _filaTitulo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            // _gridPagos
            _gridPagos.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridPagos.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            _gridPagos.MinimumSize = new System.Drawing.Size(0, 90);
            _gridPagos.Name = "_gridPagos";
            _gridPagos.DoubleClick += _gridPagos_DoubleClick;

            // _lblPreview
            _lblPreview.Text = "LO QUE SE VA A TIMBRAR (parcialidad y saldos por factura)";
            _lblPreview.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblPreview.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            _lblPreview.MinimumSize = new System.Drawing.Size(0, 18);
            _lblPreview.Name = "_lblPreview";
            _lblPreview.Dock = System.Windows.Forms.DockStyle.Fill;

            // _gridPreview
            _gridPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridPreview.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            _gridPreview.MinimumSize = new System.Drawing.Size(0, 90);
            _gridPreview.Name = "_gridPreview";

            // _lblAvisos
            _lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblAvisos.Appearance.ForeColor = System.Drawing.Color.Firebrick;
            _lblAvisos.Appearance.Options.UseForeColor = true;
            _lblAvisos.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            _lblAvisos.MinimumSize = new System.Drawing.Size(0, 34);
            _lblAvisos.Name = "_lblAvisos";
            _lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;

            // _lblResumen
            _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblResumen.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            _lblResumen.MinimumSize = new System.Drawing.Size(0, 34);
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Dock = System.Windows.Forms.DockStyle.Fill;

            // _btnTimbrar
            _btnTimbrar.Text = "Timbrar complemento";
            _btnTimbrar.Anchor = System.Windows.Forms.AnchorStyles.None;
            _btnTimbrar.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            _btnTimbrar.Name = "_btnTimbrar";
            _btnTimbrar.Size = new System.Drawing.Size(170, 30);
            _btnTimbrar.Click += _btnTimbrar_Click;

            // _btnCerrar
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.None;
            _btnCerrar.Margin = new System.Windows.Forms.Padding(0);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(110, 30);
            _btnCerrar.Click += _btnCerrar_Click;

            // _pie
            _pie.AutoSize = true;
            _pie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pie.ColumnCount = 3;
            _pie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _pie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _pie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _pie.Controls.Add(_lblResumen, 0, 0);
            _pie.Controls.Add(_btnTimbrar, 1, 0);
            _pie.Controls.Add(_btnCerrar, 2, 0);
            _pie.Dock = System.Windows.Forms.DockStyle.Fill;
            _pie.Margin = new System.Windows.Forms.Padding(0);
            _pie.Name = "_pie";
            _pie.RowCount = 1;
            _pie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            // _raiz — toda la UI en filas apiladas; las dos tablas reparten el alto sobrante
            // (38 % / 62 %) con Dock=Fill y MinimumSize.
            _raiz.AutoScroll = true;
            _raiz.ColumnCount = 1;
            _raiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _raiz.Controls.Add(_filaCliente, 0, 0);
            _raiz.Controls.Add(_filaTitulo, 0, 1);
            _raiz.Controls.Add(_gridPagos, 0, 2);
            _raiz.Controls.Add(_lblPreview, 0, 3);
            _raiz.Controls.Add(_gridPreview, 0, 4);
            _raiz.Controls.Add(_lblAvisos, 0, 5);
            _raiz.Controls.Add(_pie, 0, 6);
            _raiz.Dock = System.Windows.Forms.DockStyle.Fill;
            _raiz.Name = "_raiz";
            _raiz.Padding = new System.Windows.Forms.Padding(16, 14, 16, 12);
            _raiz.RowCount = 7;
            _raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));   // cliente / fecha
            _raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));   // PAGOS RECIBIDOS + botones
            _raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 38F)); // tabla pagos (Fill, MinimumSize 90)
            _raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));   // título previo
            _raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 62F)); // tabla previo (Fill, MinimumSize 90)
            _raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));   // avisos
            _raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));   // pie

            // FrmPagosCFDI
            AutoScroll = true;
            ClientSize = new System.Drawing.Size(1020, 640);
            Controls.Add(_raiz);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(560, 400);
            Name = "FrmPagosCFDI";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Complemento de pago (REP)";
            Load += FrmPagosCFDI_Load;

            ((System.ComponentModel.ISupportInitialize)_gridPreview).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridPagos).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtFechaComprobante.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtFechaComprobante.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbCliente.Properties).EndInit();
            _pie.ResumeLayout(false);
            _flowAcciones.ResumeLayout(false);
            _filaTitulo.ResumeLayout(false);
            _filaCliente.ResumeLayout(false);
            _raiz.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
