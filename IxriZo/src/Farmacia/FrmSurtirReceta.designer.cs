namespace IxriZo.Farmacia
{
    partial class FrmSurtirReceta
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private System.Windows.Forms.TableLayoutPanel tlpCabecera;
        private DevExpress.XtraEditors.LabelControl lblFolioEt;
        private DevExpress.XtraEditors.LabelControl _lblFolioVal;
        private DevExpress.XtraEditors.LabelControl lblVigenciaEt;
        private DevExpress.XtraEditors.LabelControl _lblVigVal;
        private DevExpress.XtraEditors.PanelControl _pnlSemaforo;
        private DevExpress.XtraEditors.LabelControl _lblSemaforo;
        private DevExpress.XtraEditors.LabelControl lblMedicoEt;
        private DevExpress.XtraEditors.LabelControl _lblMedicoVal;
        private DevExpress.XtraEditors.LabelControl lblPacienteEt;
        private DevExpress.XtraEditors.LabelControl _lblPacienteVal;
        private DevExpress.XtraEditors.LabelControl lblSurtidoEt;
        private DevExpress.XtraEditors.LabelControl _lblSurtidoVal;
        private DevExpress.XtraEditors.LabelControl _lblAviso;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private DevExpress.XtraGrid.Columns.GridColumn colClave;
        private DevExpress.XtraGrid.Columns.GridColumn colNombre;
        private DevExpress.XtraGrid.Columns.GridColumn colRecetada;
        private DevExpress.XtraGrid.Columns.GridColumn colSurtida;
        private DevExpress.XtraGrid.Columns.GridColumn colPendiente;
        private System.Windows.Forms.TableLayoutPanel tlpObservaciones;
        private DevExpress.XtraEditors.LabelControl lblObservaciones;
        private DevExpress.XtraEditors.MemoEdit _txtObs;
        private System.Windows.Forms.TableLayoutPanel tlpPie;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            tlpCabecera = new System.Windows.Forms.TableLayoutPanel();
            lblFolioEt = new DevExpress.XtraEditors.LabelControl();
            _lblFolioVal = new DevExpress.XtraEditors.LabelControl();
            lblVigenciaEt = new DevExpress.XtraEditors.LabelControl();
            _lblVigVal = new DevExpress.XtraEditors.LabelControl();
            _pnlSemaforo = new DevExpress.XtraEditors.PanelControl();
            _lblSemaforo = new DevExpress.XtraEditors.LabelControl();
            lblMedicoEt = new DevExpress.XtraEditors.LabelControl();
            _lblMedicoVal = new DevExpress.XtraEditors.LabelControl();
            lblPacienteEt = new DevExpress.XtraEditors.LabelControl();
            _lblPacienteVal = new DevExpress.XtraEditors.LabelControl();
            lblSurtidoEt = new DevExpress.XtraEditors.LabelControl();
            _lblSurtidoVal = new DevExpress.XtraEditors.LabelControl();
            _lblAviso = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            colClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
            colRecetada = new DevExpress.XtraGrid.Columns.GridColumn();
            colSurtida = new DevExpress.XtraGrid.Columns.GridColumn();
            colPendiente = new DevExpress.XtraGrid.Columns.GridColumn();
            tlpObservaciones = new System.Windows.Forms.TableLayoutPanel();
            lblObservaciones = new DevExpress.XtraEditors.LabelControl();
            _txtObs = new DevExpress.XtraEditors.MemoEdit();
            tlpPie = new System.Windows.Forms.TableLayoutPanel();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            tlpRaiz.SuspendLayout();
            tlpCabecera.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_pnlSemaforo).BeginInit();
            _pnlSemaforo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            tlpObservaciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtObs.Properties).BeginInit();
            tlpPie.SuspendLayout();
            SuspendLayout();
            //
            // tlpRaiz
            //
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(tlpCabecera, 0, 0);
            tlpRaiz.Controls.Add(_lblAviso, 0, 1);
            tlpRaiz.Controls.Add(_grid, 0, 2);
            tlpRaiz.Controls.Add(tlpObservaciones, 0, 3);
            tlpRaiz.Controls.Add(tlpPie, 0, 4);
            tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpRaiz.Location = new System.Drawing.Point(0, 0);
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.RowCount = 5;
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRaiz.Size = new System.Drawing.Size(884, 561);
            tlpRaiz.TabIndex = 0;
            //
            // tlpCabecera
            //
            tlpCabecera.AutoSize = true;
            tlpCabecera.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCabecera.ColumnCount = 5;
            tlpCabecera.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCabecera.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 55F));
            tlpCabecera.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCabecera.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45F));
            tlpCabecera.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCabecera.Controls.Add(lblFolioEt, 0, 0);
            tlpCabecera.Controls.Add(_lblFolioVal, 1, 0);
            tlpCabecera.Controls.Add(lblVigenciaEt, 2, 0);
            tlpCabecera.Controls.Add(_lblVigVal, 3, 0);
            tlpCabecera.Controls.Add(_pnlSemaforo, 4, 0);
            tlpCabecera.Controls.Add(lblMedicoEt, 0, 1);
            tlpCabecera.Controls.Add(_lblMedicoVal, 1, 1);
            tlpCabecera.Controls.Add(lblPacienteEt, 0, 2);
            tlpCabecera.Controls.Add(_lblPacienteVal, 1, 2);
            tlpCabecera.Controls.Add(lblSurtidoEt, 0, 3);
            tlpCabecera.Controls.Add(_lblSurtidoVal, 1, 3);
            tlpCabecera.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCabecera.Location = new System.Drawing.Point(3, 3);
            tlpCabecera.Name = "tlpCabecera";
            tlpCabecera.Padding = new System.Windows.Forms.Padding(4);
            tlpCabecera.RowCount = 4;
            tlpCabecera.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCabecera.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCabecera.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCabecera.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCabecera.SetColumnSpan(_lblMedicoVal, 3);
            tlpCabecera.SetColumnSpan(_lblPacienteVal, 3);
            tlpCabecera.SetColumnSpan(_lblSurtidoVal, 3);
            tlpCabecera.SetRowSpan(_pnlSemaforo, 2);
            tlpCabecera.Size = new System.Drawing.Size(878, 96);
            tlpCabecera.TabIndex = 0;
            //
            // lblFolioEt
            //
            lblFolioEt.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFolioEt.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblFolioEt.Appearance.Options.UseFont = true;
            lblFolioEt.Name = "lblFolioEt";
            lblFolioEt.TabIndex = 0;
            lblFolioEt.Text = "Folio interno:";
            //
            // _lblFolioVal
            //
            _lblFolioVal.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lblFolioVal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblFolioVal.Name = "_lblFolioVal";
            _lblFolioVal.Size = new System.Drawing.Size(380, 15);
            _lblFolioVal.TabIndex = 1;
            _lblFolioVal.Text = " ";
            //
            // lblVigenciaEt
            //
            lblVigenciaEt.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblVigenciaEt.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblVigenciaEt.Appearance.Options.UseFont = true;
            lblVigenciaEt.Margin = new System.Windows.Forms.Padding(16, 3, 3, 3);
            lblVigenciaEt.Name = "lblVigenciaEt";
            lblVigenciaEt.TabIndex = 2;
            lblVigenciaEt.Text = "Vigencia:";
            //
            // _lblVigVal
            //
            _lblVigVal.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lblVigVal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblVigVal.Name = "_lblVigVal";
            _lblVigVal.Size = new System.Drawing.Size(240, 15);
            _lblVigVal.TabIndex = 3;
            _lblVigVal.Text = " ";
            //
            // _pnlSemaforo
            //
            _pnlSemaforo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _pnlSemaforo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            _pnlSemaforo.Controls.Add(_lblSemaforo);
            _pnlSemaforo.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
            _pnlSemaforo.Name = "_pnlSemaforo";
            _pnlSemaforo.Size = new System.Drawing.Size(150, 40);
            _pnlSemaforo.TabIndex = 4;
            //
            // _lblSemaforo
            //
            _lblSemaforo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblSemaforo.Appearance.Options.UseFont = true;
            _lblSemaforo.Appearance.Options.UseTextOptions = true;
            _lblSemaforo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblSemaforo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblSemaforo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            _lblSemaforo.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblSemaforo.Name = "_lblSemaforo";
            _lblSemaforo.Size = new System.Drawing.Size(146, 36);
            _lblSemaforo.TabIndex = 0;
            _lblSemaforo.Text = " ";
            //
            // lblMedicoEt
            //
            lblMedicoEt.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblMedicoEt.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblMedicoEt.Appearance.Options.UseFont = true;
            lblMedicoEt.Name = "lblMedicoEt";
            lblMedicoEt.TabIndex = 5;
            lblMedicoEt.Text = "Médico:";
            //
            // _lblMedicoVal
            //
            _lblMedicoVal.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lblMedicoVal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblMedicoVal.Name = "_lblMedicoVal";
            _lblMedicoVal.Size = new System.Drawing.Size(640, 15);
            _lblMedicoVal.TabIndex = 6;
            _lblMedicoVal.Text = " ";
            //
            // lblPacienteEt
            //
            lblPacienteEt.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblPacienteEt.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblPacienteEt.Appearance.Options.UseFont = true;
            lblPacienteEt.Name = "lblPacienteEt";
            lblPacienteEt.TabIndex = 7;
            lblPacienteEt.Text = "Paciente:";
            //
            // _lblPacienteVal
            //
            _lblPacienteVal.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lblPacienteVal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblPacienteVal.Name = "_lblPacienteVal";
            _lblPacienteVal.Size = new System.Drawing.Size(780, 15);
            _lblPacienteVal.TabIndex = 8;
            _lblPacienteVal.Text = " ";
            //
            // lblSurtidoEt
            //
            lblSurtidoEt.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblSurtidoEt.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblSurtidoEt.Appearance.Options.UseFont = true;
            lblSurtidoEt.Name = "lblSurtidoEt";
            lblSurtidoEt.TabIndex = 9;
            lblSurtidoEt.Text = "Surtido:";
            //
            // _lblSurtidoVal
            //
            _lblSurtidoVal.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lblSurtidoVal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblSurtidoVal.Name = "_lblSurtidoVal";
            _lblSurtidoVal.Size = new System.Drawing.Size(780, 15);
            _lblSurtidoVal.TabIndex = 10;
            _lblSurtidoVal.Text = " ";
            //
            // _lblAviso
            //
            _lblAviso.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lblAviso.Appearance.Options.UseTextOptions = true;
            _lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblAviso.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            _lblAviso.Name = "_lblAviso";
            _lblAviso.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
            _lblAviso.Size = new System.Drawing.Size(878, 42);
            _lblAviso.TabIndex = 1;
            _lblAviso.Text = "Esta pantalla es de CONSULTA. El medicamento se surte y se cobra en el PUNTO DE VENTA, como cualquier otra venta: al capturar un artículo que requiere receta, el POS pide los datos de la receta y registra el libro de control (COFEPRIS) junto con el ticket.";
            //
            // _grid
            //
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(3, 157);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(878, 290);
            _grid.TabIndex = 2;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            //
            // _view
            //
            _view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colClave, colNombre, colRecetada, colSurtida, colPendiente });
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.RowStyle += View_RowStyle;
            //
            // colClave
            //
            colClave.Caption = "Clave";
            colClave.FieldName = "ClaveArticulo";
            colClave.Name = "colClave";
            colClave.Visible = true;
            colClave.VisibleIndex = 0;
            colClave.Width = 110;
            //
            // colNombre
            //
            colNombre.Caption = "Descripción";
            colNombre.FieldName = "NombreArticulo";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 1;
            colNombre.Width = 300;
            //
            // colRecetada
            //
            colRecetada.Caption = "Recetada";
            colRecetada.DisplayFormat.FormatString = "N2";
            colRecetada.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colRecetada.FieldName = "CantidadRecetada";
            colRecetada.Name = "colRecetada";
            colRecetada.Visible = true;
            colRecetada.VisibleIndex = 2;
            colRecetada.Width = 90;
            //
            // colSurtida
            //
            colSurtida.Caption = "Ya Surtida";
            colSurtida.DisplayFormat.FormatString = "N2";
            colSurtida.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colSurtida.FieldName = "CantidadSurtida";
            colSurtida.Name = "colSurtida";
            colSurtida.Visible = true;
            colSurtida.VisibleIndex = 3;
            colSurtida.Width = 90;
            //
            // colPendiente
            //
            colPendiente.Caption = "Pendiente";
            colPendiente.DisplayFormat.FormatString = "N2";
            colPendiente.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colPendiente.FieldName = "CantidadPendiente";
            colPendiente.Name = "colPendiente";
            colPendiente.Visible = true;
            colPendiente.VisibleIndex = 4;
            colPendiente.Width = 90;
            //
            // tlpObservaciones
            //
            tlpObservaciones.AutoSize = true;
            tlpObservaciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpObservaciones.ColumnCount = 2;
            tlpObservaciones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpObservaciones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpObservaciones.Controls.Add(lblObservaciones, 0, 0);
            tlpObservaciones.Controls.Add(_txtObs, 1, 0);
            tlpObservaciones.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpObservaciones.Location = new System.Drawing.Point(3, 453);
            tlpObservaciones.Name = "tlpObservaciones";
            tlpObservaciones.RowCount = 1;
            tlpObservaciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpObservaciones.Size = new System.Drawing.Size(878, 58);
            tlpObservaciones.TabIndex = 3;
            //
            // lblObservaciones
            //
            lblObservaciones.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            lblObservaciones.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblObservaciones.Appearance.Options.UseFont = true;
            lblObservaciones.Margin = new System.Windows.Forms.Padding(7, 6, 3, 3);
            lblObservaciones.Name = "lblObservaciones";
            lblObservaciones.TabIndex = 0;
            lblObservaciones.Text = "Observaciones:";
            //
            // _txtObs
            //
            _txtObs.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _txtObs.Name = "_txtObs";
            _txtObs.Properties.ReadOnly = true;
            _txtObs.Size = new System.Drawing.Size(760, 52);
            _txtObs.TabIndex = 1;
            //
            // tlpPie
            //
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 2;
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.Controls.Add(_btnCerrar, 1, 0);
            tlpPie.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpPie.Location = new System.Drawing.Point(3, 517);
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new System.Windows.Forms.Padding(4);
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.Size = new System.Drawing.Size(878, 48);
            tlpPie.TabIndex = 4;
            //
            // _btnCerrar
            //
            _btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            _btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(110, 34);
            _btnCerrar.TabIndex = 0;
            _btnCerrar.Text = "Cerrar";
            //
            // FrmSurtirReceta
            //
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(884, 561);
            Controls.Add(tlpRaiz);
            MinimumSize = new System.Drawing.Size(640, 480);
            Name = "FrmSurtirReceta";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Receta — consulta de surtido";
            CancelButton = _btnCerrar;
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            tlpCabecera.ResumeLayout(false);
            tlpCabecera.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_pnlSemaforo).EndInit();
            _pnlSemaforo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            tlpObservaciones.ResumeLayout(false);
            tlpObservaciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtObs.Properties).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            ResumeLayout(false);
        }
    }
}
