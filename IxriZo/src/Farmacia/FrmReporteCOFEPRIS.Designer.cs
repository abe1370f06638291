namespace IxriZo.Farmacia
{
    partial class FrmReporteCOFEPRIS
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlFiltros = new System.Windows.Forms.FlowLayoutPanel();
            lblDesde = new DevExpress.XtraEditors.LabelControl();
            _dDesde = new DevExpress.XtraEditors.DateEdit();
            lblHasta = new DevExpress.XtraEditors.LabelControl();
            _dHasta = new DevExpress.XtraEditors.DateEdit();
            lblTipo = new DevExpress.XtraEditors.LabelControl();
            _cmbTipo = new DevExpress.XtraEditors.ComboBoxEdit();
            lblGrupo = new DevExpress.XtraEditors.LabelControl();
            _cmbGrupo = new DevExpress.XtraEditors.LookUpEdit();
            lblSubgrupo = new DevExpress.XtraEditors.LabelControl();
            _cmbSubgrupo = new DevExpress.XtraEditors.LookUpEdit();
            _btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            _btnExcel = new DevExpress.XtraEditors.SimpleButton();
            pnlResumen = new DevExpress.XtraEditors.PanelControl();
            _lblResumen = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            colFecha = new DevExpress.XtraGrid.Columns.GridColumn();
            colTipoMov = new DevExpress.XtraGrid.Columns.GridColumn();
            colMedicamento = new DevExpress.XtraGrid.Columns.GridColumn();
            colGrupo = new DevExpress.XtraGrid.Columns.GridColumn();
            colSubgrupo = new DevExpress.XtraGrid.Columns.GridColumn();
            colListaLgs = new DevExpress.XtraGrid.Columns.GridColumn();
            colRegistro = new DevExpress.XtraGrid.Columns.GridColumn();
            colLote = new DevExpress.XtraGrid.Columns.GridColumn();
            colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colSaldoAnt = new DevExpress.XtraGrid.Columns.GridColumn();
            colSaldoAct = new DevExpress.XtraGrid.Columns.GridColumn();
            colFolioReceta = new DevExpress.XtraGrid.Columns.GridColumn();
            colMedico = new DevExpress.XtraGrid.Columns.GridColumn();
            colCedula = new DevExpress.XtraGrid.Columns.GridColumn();
            colPaciente = new DevExpress.XtraGrid.Columns.GridColumn();
            colDomicilio = new DevExpress.XtraGrid.Columns.GridColumn();
            colTipoDoc = new DevExpress.XtraGrid.Columns.GridColumn();
            colUsuario = new DevExpress.XtraGrid.Columns.GridColumn();
            colPeriodo = new DevExpress.XtraGrid.Columns.GridColumn();
            colObservaciones = new DevExpress.XtraGrid.Columns.GridColumn();
            ((System.ComponentModel.ISupportInitialize)_dDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbGrupo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbSubgrupo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlResumen).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            pnlFiltros.SuspendLayout();
            pnlResumen.SuspendLayout();
            SuspendLayout();
            // 
            // pnlFiltros
            // 
            pnlFiltros.AutoSize = true;
            pnlFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            pnlFiltros.Controls.Add(lblDesde);
            pnlFiltros.Controls.Add(_dDesde);
            pnlFiltros.Controls.Add(lblHasta);
            pnlFiltros.Controls.Add(_dHasta);
            pnlFiltros.Controls.Add(lblTipo);
            pnlFiltros.Controls.Add(_cmbTipo);
            pnlFiltros.Controls.Add(lblGrupo);
            pnlFiltros.Controls.Add(_cmbGrupo);
            pnlFiltros.Controls.Add(lblSubgrupo);
            pnlFiltros.Controls.Add(_cmbSubgrupo);
            pnlFiltros.Controls.Add(_btnBuscar);
            pnlFiltros.Controls.Add(_btnExcel);
            pnlFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            pnlFiltros.Name = "pnlFiltros";
            pnlFiltros.Padding = new System.Windows.Forms.Padding(4);
            pnlFiltros.Size = new System.Drawing.Size(1100, 40);
            pnlFiltros.TabIndex = 0;
            // 
            // lblDesde
            // 
            lblDesde.Margin = new System.Windows.Forms.Padding(6, 9, 3, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 1;
            lblDesde.Text = "Desde:";
            // 
            // _dDesde
            // 
            _dDesde.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            _dDesde.Name = "_dDesde";
            _dDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            _dDesde.Size = new System.Drawing.Size(110, 24);
            _dDesde.TabIndex = 2;
            // 
            // lblHasta
            // 
            lblHasta.Margin = new System.Windows.Forms.Padding(6, 9, 3, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 3;
            lblHasta.Text = "Hasta:";
            // 
            // _dHasta
            // 
            _dHasta.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            _dHasta.Name = "_dHasta";
            _dHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            _dHasta.Size = new System.Drawing.Size(110, 24);
            _dHasta.TabIndex = 4;
            // 
            // lblTipo
            // 
            lblTipo.Margin = new System.Windows.Forms.Padding(6, 9, 3, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 5;
            lblTipo.Text = "Tipo:";
            // 
            // _cmbTipo
            // 
            _cmbTipo.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            _cmbTipo.Name = "_cmbTipo";
            _cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbTipo.Properties.Items.AddRange(new object[] { "MENSUAL", "INVENTARIO", "POR MEDICAMENTO", "POR MÉDICO" });
            _cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbTipo.Size = new System.Drawing.Size(150, 24);
            _cmbTipo.TabIndex = 6;
            // 
            // lblGrupo
            // 
            lblGrupo.Margin = new System.Windows.Forms.Padding(6, 9, 3, 3);
            lblGrupo.Name = "lblGrupo";
            lblGrupo.TabIndex = 7;
            lblGrupo.Text = "Grupo:";
            // 
            // _cmbGrupo
            // 
            _cmbGrupo.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            _cmbGrupo.Name = "_cmbGrupo";
            _cmbGrupo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbGrupo.Properties.NullText = "(Todos)";
            _cmbGrupo.Properties.ShowHeader = false;
            _cmbGrupo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbGrupo.Size = new System.Drawing.Size(230, 24);
            _cmbGrupo.TabIndex = 8;
            _cmbGrupo.EditValueChanged += CmbGrupo_EditValueChanged;
            // 
            // lblSubgrupo
            // 
            lblSubgrupo.Margin = new System.Windows.Forms.Padding(6, 9, 3, 3);
            lblSubgrupo.Name = "lblSubgrupo";
            lblSubgrupo.TabIndex = 9;
            lblSubgrupo.Text = "Subgrupo:";
            // 
            // _cmbSubgrupo
            // 
            _cmbSubgrupo.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            _cmbSubgrupo.Name = "_cmbSubgrupo";
            _cmbSubgrupo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbSubgrupo.Properties.NullText = "(Todos)";
            _cmbSubgrupo.Properties.ShowHeader = false;
            _cmbSubgrupo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbSubgrupo.Size = new System.Drawing.Size(200, 24);
            _cmbSubgrupo.TabIndex = 10;
            // 
            // _btnBuscar
            // 
            _btnBuscar.Margin = new System.Windows.Forms.Padding(8, 3, 3, 3);
            _btnBuscar.Name = "_btnBuscar";
            _btnBuscar.Size = new System.Drawing.Size(90, 28);
            _btnBuscar.TabIndex = 11;
            _btnBuscar.Text = "🔍 Generar";
            _btnBuscar.Click += BtnBuscar_Click;
            // 
            // _btnExcel
            // 
            _btnExcel.Margin = new System.Windows.Forms.Padding(8, 3, 3, 3);
            _btnExcel.Name = "_btnExcel";
            _btnExcel.Size = new System.Drawing.Size(80, 28);
            _btnExcel.TabIndex = 12;
            _btnExcel.Text = "📊 Excel";
            _btnExcel.Click += BtnExcel_Click;
            // 
            // pnlResumen
            // 
            pnlResumen.Controls.Add(_lblResumen);
            pnlResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlResumen.Name = "pnlResumen";
            pnlResumen.Size = new System.Drawing.Size(1100, 30);
            pnlResumen.TabIndex = 2;
            // 
            // _lblResumen
            // 
            _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Padding = new System.Windows.Forms.Padding(6, 4, 6, 0);
            _lblResumen.TabIndex = 0;
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.TabIndex = 1;
            // 
            // _view
            // 
            _view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colFecha, colTipoMov, colMedicamento, colGrupo, colSubgrupo, colListaLgs, colRegistro, colLote, colCantidad, colSaldoAnt, colSaldoAct, colFolioReceta, colMedico, colCedula, colPaciente, colDomicilio, colTipoDoc, colUsuario, colPeriodo, colObservaciones });
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.CustomDrawCell += View_CustomDrawCell;
            // 
            // colFecha
            // 
            colFecha.Caption = "Fecha";
            colFecha.FieldName = "FechaMovimiento";
            colFecha.Name = "colFecha";
            colFecha.Visible = true;
            colFecha.VisibleIndex = 0;
            colFecha.Width = 130;
            colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            // 
            // colTipoMov
            // 
            colTipoMov.Caption = "Tipo Mov.";
            colTipoMov.FieldName = "TipoMovimiento";
            colTipoMov.Name = "colTipoMov";
            colTipoMov.Visible = true;
            colTipoMov.VisibleIndex = 1;
            colTipoMov.Width = 90;
            // 
            // colMedicamento
            // 
            colMedicamento.Caption = "Medicamento";
            colMedicamento.FieldName = "NombreArticulo";
            colMedicamento.Name = "colMedicamento";
            colMedicamento.Visible = true;
            colMedicamento.VisibleIndex = 2;
            colMedicamento.Width = 220;
            // 
            // colGrupo
            // 
            colGrupo.Caption = "Grupo";
            colGrupo.FieldName = "NombreGrupo";
            colGrupo.Name = "colGrupo";
            colGrupo.Visible = true;
            colGrupo.VisibleIndex = 3;
            colGrupo.Width = 170;
            // 
            // colSubgrupo
            // 
            colSubgrupo.Caption = "Subgrupo";
            colSubgrupo.FieldName = "NombreClasificacion";
            colSubgrupo.Name = "colSubgrupo";
            colSubgrupo.Visible = true;
            colSubgrupo.VisibleIndex = 4;
            colSubgrupo.Width = 170;
            // 
            // colListaLgs
            // 
            colListaLgs.Caption = "Lista LGS";
            colListaLgs.FieldName = "GrupoClasificacion";
            colListaLgs.Name = "colListaLgs";
            colListaLgs.Visible = true;
            colListaLgs.VisibleIndex = 5;
            colListaLgs.Width = 120;
            // 
            // colRegistro
            // 
            colRegistro.Caption = "Reg. Sanitario";
            colRegistro.FieldName = "RegistroSanitario";
            colRegistro.Name = "colRegistro";
            colRegistro.Visible = true;
            colRegistro.VisibleIndex = 6;
            colRegistro.Width = 110;
            // 
            // colLote
            // 
            colLote.Caption = "Lote";
            colLote.FieldName = "Lote";
            colLote.Name = "colLote";
            colLote.Visible = true;
            colLote.VisibleIndex = 7;
            colLote.Width = 90;
            // 
            // colCantidad
            // 
            colCantidad.Caption = "Cantidad";
            colCantidad.FieldName = "CantidadMovimiento";
            colCantidad.Name = "colCantidad";
            colCantidad.Visible = true;
            colCantidad.VisibleIndex = 8;
            colCantidad.Width = 85;
            colCantidad.DisplayFormat.FormatString = "N2";
            colCantidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // 
            // colSaldoAnt
            // 
            colSaldoAnt.Caption = "Saldo Ant.";
            colSaldoAnt.FieldName = "SaldoAnterior";
            colSaldoAnt.Name = "colSaldoAnt";
            colSaldoAnt.Visible = true;
            colSaldoAnt.VisibleIndex = 9;
            colSaldoAnt.Width = 90;
            colSaldoAnt.DisplayFormat.FormatString = "N2";
            colSaldoAnt.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // 
            // colSaldoAct
            // 
            colSaldoAct.Caption = "Saldo Act.";
            colSaldoAct.FieldName = "SaldoActual";
            colSaldoAct.Name = "colSaldoAct";
            colSaldoAct.Visible = true;
            colSaldoAct.VisibleIndex = 10;
            colSaldoAct.Width = 90;
            colSaldoAct.DisplayFormat.FormatString = "N2";
            colSaldoAct.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // 
            // colFolioReceta
            // 
            colFolioReceta.Caption = "Folio Receta";
            colFolioReceta.FieldName = "FolioReceta";
            colFolioReceta.Name = "colFolioReceta";
            colFolioReceta.Visible = true;
            colFolioReceta.VisibleIndex = 11;
            colFolioReceta.Width = 120;
            // 
            // colMedico
            // 
            colMedico.Caption = "Médico";
            colMedico.FieldName = "NombreMedico";
            colMedico.Name = "colMedico";
            colMedico.Visible = true;
            colMedico.VisibleIndex = 12;
            colMedico.Width = 180;
            // 
            // colCedula
            // 
            colCedula.Caption = "Cédula méd.";
            colCedula.FieldName = "CedulaMedico";
            colCedula.Name = "colCedula";
            colCedula.Visible = true;
            colCedula.VisibleIndex = 13;
            colCedula.Width = 100;
            // 
            // colPaciente
            // 
            colPaciente.Caption = "Paciente";
            colPaciente.FieldName = "NombrePaciente";
            colPaciente.Name = "colPaciente";
            colPaciente.Visible = true;
            colPaciente.VisibleIndex = 14;
            colPaciente.Width = 180;
            // 
            // colDomicilio
            // 
            colDomicilio.Caption = "Domicilio paciente";
            colDomicilio.FieldName = "DomicilioPaciente";
            colDomicilio.Name = "colDomicilio";
            colDomicilio.Visible = true;
            colDomicilio.VisibleIndex = 15;
            colDomicilio.Width = 200;
            // 
            // colTipoDoc
            // 
            colTipoDoc.Caption = "Tipo Doc.";
            colTipoDoc.FieldName = "TipoDocumento";
            colTipoDoc.Name = "colTipoDoc";
            colTipoDoc.Visible = true;
            colTipoDoc.VisibleIndex = 16;
            colTipoDoc.Width = 80;
            // 
            // colUsuario
            // 
            colUsuario.Caption = "Usuario";
            colUsuario.FieldName = "Usuario";
            colUsuario.Name = "colUsuario";
            colUsuario.Visible = true;
            colUsuario.VisibleIndex = 17;
            colUsuario.Width = 90;
            // 
            // colPeriodo
            // 
            colPeriodo.Caption = "Período";
            colPeriodo.FieldName = "PeriodoReporte";
            colPeriodo.Name = "colPeriodo";
            colPeriodo.Visible = true;
            colPeriodo.VisibleIndex = 18;
            colPeriodo.Width = 80;
            // 
            // colObservaciones
            // 
            colObservaciones.Caption = "Observaciones";
            colObservaciones.FieldName = "Observaciones";
            colObservaciones.Name = "colObservaciones";
            colObservaciones.Visible = true;
            colObservaciones.VisibleIndex = 19;
            colObservaciones.Width = 200;
            // 
            // FrmReporteCOFEPRIS
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1100, 600);
            Controls.Add(_grid);
            Controls.Add(pnlResumen);
            Controls.Add(pnlFiltros);
            Name = "FrmReporteCOFEPRIS";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Reporte COFEPRIS — Movimientos de Controlados";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += FrmReporteCOFEPRIS_Load;
            ((System.ComponentModel.ISupportInitialize)_dDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbGrupo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbSubgrupo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlResumen).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            pnlFiltros.ResumeLayout(false);
            pnlFiltros.PerformLayout();
            pnlResumen.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.FlowLayoutPanel pnlFiltros;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit _dDesde;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit _dHasta;
        private DevExpress.XtraEditors.LabelControl lblTipo;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbTipo;
        private DevExpress.XtraEditors.LabelControl lblGrupo;
        private DevExpress.XtraEditors.LookUpEdit _cmbGrupo;
        private DevExpress.XtraEditors.LabelControl lblSubgrupo;
        private DevExpress.XtraEditors.LookUpEdit _cmbSubgrupo;
        private DevExpress.XtraEditors.SimpleButton _btnBuscar;
        private DevExpress.XtraEditors.SimpleButton _btnExcel;
        private DevExpress.XtraEditors.PanelControl pnlResumen;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private DevExpress.XtraGrid.Columns.GridColumn colFecha;
        private DevExpress.XtraGrid.Columns.GridColumn colTipoMov;
        private DevExpress.XtraGrid.Columns.GridColumn colMedicamento;
        private DevExpress.XtraGrid.Columns.GridColumn colGrupo;
        private DevExpress.XtraGrid.Columns.GridColumn colSubgrupo;
        private DevExpress.XtraGrid.Columns.GridColumn colListaLgs;
        private DevExpress.XtraGrid.Columns.GridColumn colRegistro;
        private DevExpress.XtraGrid.Columns.GridColumn colLote;
        private DevExpress.XtraGrid.Columns.GridColumn colCantidad;
        private DevExpress.XtraGrid.Columns.GridColumn colSaldoAnt;
        private DevExpress.XtraGrid.Columns.GridColumn colSaldoAct;
        private DevExpress.XtraGrid.Columns.GridColumn colFolioReceta;
        private DevExpress.XtraGrid.Columns.GridColumn colMedico;
        private DevExpress.XtraGrid.Columns.GridColumn colCedula;
        private DevExpress.XtraGrid.Columns.GridColumn colPaciente;
        private DevExpress.XtraGrid.Columns.GridColumn colDomicilio;
        private DevExpress.XtraGrid.Columns.GridColumn colTipoDoc;
        private DevExpress.XtraGrid.Columns.GridColumn colUsuario;
        private DevExpress.XtraGrid.Columns.GridColumn colPeriodo;
        private DevExpress.XtraGrid.Columns.GridColumn colObservaciones;
    }
}
