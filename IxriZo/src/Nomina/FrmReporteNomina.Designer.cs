namespace IxriZo.Nomina
{
    partial class FrmReporteNomina
    {
        /// <summary>
        /// Variable del diseñador requerida.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el diseñador de componentes

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaPeriodo = new System.Windows.Forms.TableLayoutPanel();
            lblPeriodo = new DevExpress.XtraEditors.LabelControl();
            luPeriodo = new DevExpress.XtraEditors.LookUpEdit();
            btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            lblResumen = new DevExpress.XtraEditors.LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            colEmpleado = new DevExpress.XtraGrid.Columns.GridColumn();
            colEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            colPercepciones = new DevExpress.XtraGrid.Columns.GridColumn();
            colIsr = new DevExpress.XtraGrid.Columns.GridColumn();
            colImss = new DevExpress.XtraGrid.Columns.GridColumn();
            colOtrasDeducciones = new DevExpress.XtraGrid.Columns.GridColumn();
            colNeto = new DevExpress.XtraGrid.Columns.GridColumn();
            colUuid = new DevExpress.XtraGrid.Columns.GridColumn();
            flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            btnCuentas = new DevExpress.XtraEditors.SimpleButton();
            btnGenerarPoliza = new DevExpress.XtraEditors.SimpleButton();
            btnVerPoliza = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            flpFiltros.SuspendLayout();
            tlpCeldaPeriodo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)luPeriodo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            // 
            // flpFiltros
            // 
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaPeriodo);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;
            // 
            // tlpCeldaPeriodo
            // 
            tlpCeldaPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaPeriodo.AutoSize = true;
            tlpCeldaPeriodo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaPeriodo.ColumnCount = 2;
            tlpCeldaPeriodo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPeriodo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPeriodo.Controls.Add(lblPeriodo, 0, 0);
            tlpCeldaPeriodo.Controls.Add(luPeriodo, 1, 0);
            tlpCeldaPeriodo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaPeriodo.Name = "tlpCeldaPeriodo";
            tlpCeldaPeriodo.RowCount = 1;
            tlpCeldaPeriodo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPeriodo.TabIndex = 0;
            // 
            // lblPeriodo
            // 
            lblPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblPeriodo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblPeriodo.Name = "lblPeriodo";
            lblPeriodo.TabIndex = 0;
            lblPeriodo.Text = "Período:";
            // 
            // luPeriodo
            // 
            luPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            luPeriodo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            luPeriodo.Name = "luPeriodo";
            luPeriodo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            luPeriodo.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("FechaInicio", "Inicio"), new DevExpress.XtraEditors.Controls.LookUpColumnInfo("FechaFin", "Fin"), new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Estado", "Estado") });
            luPeriodo.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            luPeriodo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            luPeriodo.Properties.DisplayMember = "FechaInicio";
            luPeriodo.Properties.NullText = "(elija un período)";
            luPeriodo.Properties.ValueMember = "IdPeriodo";
            luPeriodo.Size = new System.Drawing.Size(320, 20);
            luPeriodo.TabIndex = 1;
            luPeriodo.EditValueChanged += luPeriodo_EditValueChanged;
            // 
            // btnConsultar
            // 
            btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(110, 28);
            btnConsultar.TabIndex = 1;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += btnConsultar_Click;
            // 
            // lblResumen
            // 
            lblResumen.Appearance.FontSizeDelta = 1;
            lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblResumen.Appearance.Options.UseFont = true;
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Elija el período y presione Consultar.";
            // 
            // grid
            // 
            grid.Dock = System.Windows.Forms.DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            // 
            // view
            // 
            view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colEmpleado, colEstado, colPercepciones, colIsr, colImss, colOtrasDeducciones, colNeto, colUuid });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowGroupPanel = false;
            // 
            // colEmpleado
            // 
            colEmpleado.Caption = "Empleado";
            colEmpleado.FieldName = "Empleado";
            colEmpleado.Name = "colEmpleado";
            colEmpleado.Visible = true;
            colEmpleado.VisibleIndex = 0;
            colEmpleado.Width = 200;
            // 
            // colEstado
            // 
            colEstado.Caption = "Estado";
            colEstado.FieldName = "Estado";
            colEstado.Name = "colEstado";
            colEstado.Visible = true;
            colEstado.VisibleIndex = 1;
            colEstado.Width = 90;
            // 
            // colPercepciones
            // 
            colPercepciones.Caption = "Percepciones";
            colPercepciones.FieldName = "Percepciones";
            colPercepciones.Name = "colPercepciones";
            colPercepciones.Visible = true;
            colPercepciones.VisibleIndex = 2;
            colPercepciones.Width = 110;
            // 
            // colIsr
            // 
            colIsr.Caption = "ISR retenido";
            colIsr.FieldName = "ISR";
            colIsr.Name = "colIsr";
            colIsr.Visible = true;
            colIsr.VisibleIndex = 3;
            colIsr.Width = 100;
            // 
            // colImss
            // 
            colImss.Caption = "IMSS (cuota obrera)";
            colImss.FieldName = "IMSS";
            colImss.Name = "colImss";
            colImss.Visible = true;
            colImss.VisibleIndex = 4;
            colImss.Width = 110;
            // 
            // colOtrasDeducciones
            // 
            colOtrasDeducciones.Caption = "Otras deducciones";
            colOtrasDeducciones.FieldName = "OtrasDeducciones";
            colOtrasDeducciones.Name = "colOtrasDeducciones";
            colOtrasDeducciones.Visible = true;
            colOtrasDeducciones.VisibleIndex = 5;
            colOtrasDeducciones.Width = 110;
            // 
            // colNeto
            // 
            colNeto.Caption = "Neto";
            colNeto.FieldName = "Neto";
            colNeto.Name = "colNeto";
            colNeto.Visible = true;
            colNeto.VisibleIndex = 6;
            colNeto.Width = 100;
            // 
            // colUuid
            // 
            colUuid.Caption = "UUID";
            colUuid.FieldName = "UUID";
            colUuid.Name = "colUuid";
            colUuid.Visible = true;
            colUuid.VisibleIndex = 7;
            colUuid.Width = 240;
            // 
            // flpAcciones
            // 
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnCuentas);
            flpAcciones.Controls.Add(btnGenerarPoliza);
            flpAcciones.Controls.Add(btnVerPoliza);
            flpAcciones.Controls.Add(btnCerrar);
            flpAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
            flpAcciones.TabIndex = 3;
            // 
            // btnCuentas
            // 
            btnCuentas.Name = "btnCuentas";
            btnCuentas.Size = new System.Drawing.Size(110, 30);
            btnCuentas.TabIndex = 0;
            btnCuentas.Text = "Cuentas...";
            btnCuentas.Click += btnCuentas_Click;
            // 
            // btnGenerarPoliza
            // 
            btnGenerarPoliza.Name = "btnGenerarPoliza";
            btnGenerarPoliza.Size = new System.Drawing.Size(200, 30);
            btnGenerarPoliza.TabIndex = 1;
            btnGenerarPoliza.Text = "Generar póliza del período";
            btnGenerarPoliza.Click += btnGenerarPoliza_Click;
            // 
            // btnVerPoliza
            // 
            btnVerPoliza.Name = "btnVerPoliza";
            btnVerPoliza.Size = new System.Drawing.Size(160, 30);
            btnVerPoliza.TabIndex = 2;
            btnVerPoliza.Text = "Ver póliza generada";
            btnVerPoliza.Click += btnVerPoliza_Click;
            // 
            // btnCerrar
            // 
            btnCerrar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(90, 30);
            btnCerrar.TabIndex = 3;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            // 
            // FrmReporteNomina
            // 
            ClientSize = new System.Drawing.Size(900, 520);
            Controls.Add(grid);
            Controls.Add(lblResumen);
            Controls.Add(flpFiltros);
            Controls.Add(flpAcciones);
            Name = "FrmReporteNomina";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Reportes de nómina";
            Load += FrmReporteNomina_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpCeldaPeriodo.ResumeLayout(false);
            tlpCeldaPeriodo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)luPeriodo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaPeriodo;
        private DevExpress.XtraEditors.LabelControl lblPeriodo;
        private DevExpress.XtraEditors.LookUpEdit luPeriodo;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.LabelControl lblResumen;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraGrid.Columns.GridColumn colEmpleado;
        private DevExpress.XtraGrid.Columns.GridColumn colEstado;
        private DevExpress.XtraGrid.Columns.GridColumn colPercepciones;
        private DevExpress.XtraGrid.Columns.GridColumn colIsr;
        private DevExpress.XtraGrid.Columns.GridColumn colImss;
        private DevExpress.XtraGrid.Columns.GridColumn colOtrasDeducciones;
        private DevExpress.XtraGrid.Columns.GridColumn colNeto;
        private DevExpress.XtraGrid.Columns.GridColumn colUuid;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.SimpleButton btnCuentas;
        private DevExpress.XtraEditors.SimpleButton btnGenerarPoliza;
        private DevExpress.XtraEditors.SimpleButton btnVerPoliza;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
    }
}
