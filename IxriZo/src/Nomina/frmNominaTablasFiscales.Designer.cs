namespace IxriZo.Nomina
{
    partial class FrmNominaTablasFiscales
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
            this.flpVigencia = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaVigencia = new System.Windows.Forms.TableLayoutPanel();
            this.lblVigencia = new DevExpress.XtraEditors.LabelControl();
            this.txtVigencia = new DevExpress.XtraEditors.TextEdit();
            this.tlpCeldaPeriodicidad = new System.Windows.Forms.TableLayoutPanel();
            this.lblPeriodicidad = new DevExpress.XtraEditors.LabelControl();
            this.luPeriodicidad = new DevExpress.XtraEditors.LookUpEdit();
            this.btnVerificarVigencia = new DevExpress.XtraEditors.SimpleButton();
            this.tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            this.grpIsr = new DevExpress.XtraEditors.GroupControl();
            this.gridIsr = new DevExpress.XtraGrid.GridControl();
            this.viewIsr = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colIsrLimiteInferior = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colIsrLimiteSuperior = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colIsrCuotaFija = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colIsrPorcentaje = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpIsr = new System.Windows.Forms.FlowLayoutPanel();
            this.btnImportarCsv = new DevExpress.XtraEditors.SimpleButton();
            this.grpSubsidio = new DevExpress.XtraEditors.GroupControl();
            this.gridSubsidio = new DevExpress.XtraGrid.GridControl();
            this.viewSubsidio = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colSubLimiteInferior = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colSubLimiteSuperior = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colSubSubsidio = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpSubsidio = new System.Windows.Forms.FlowLayoutPanel();
            this.btnGuardarTablas = new DevExpress.XtraEditors.SimpleButton();
            this.grpRiesgo = new DevExpress.XtraEditors.GroupControl();
            this.gridRiesgo = new DevExpress.XtraGrid.GridControl();
            this.viewRiesgo = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colRiesgoDescripcion = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colRiesgoPorcentaje = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colRiesgoNotas = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpRiesgo = new System.Windows.Forms.FlowLayoutPanel();
            this.btnGuardarRiesgo = new DevExpress.XtraEditors.SimpleButton();
            this.lblAyudaValores = new DevExpress.XtraEditors.LabelControl();
            this.flpValores = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaUma = new System.Windows.Forms.TableLayoutPanel();
            this.lblUma = new DevExpress.XtraEditors.LabelControl();
            this.spnUma = new DevExpress.XtraEditors.SpinEdit();
            this.tlpCeldaSmg = new System.Windows.Forms.TableLayoutPanel();
            this.lblSmg = new DevExpress.XtraEditors.LabelControl();
            this.spnSmg = new DevExpress.XtraEditors.SpinEdit();
            this.btnGuardarConfig = new DevExpress.XtraEditors.SimpleButton();
            this.flpPie = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.flpVigencia.SuspendLayout();
            this.tlpCeldaVigencia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtVigencia.Properties)).BeginInit();
            this.tlpCeldaPeriodicidad.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.luPeriodicidad.Properties)).BeginInit();
            this.tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpIsr)).BeginInit();
            this.grpIsr.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridIsr)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewIsr)).BeginInit();
            this.flpIsr.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpSubsidio)).BeginInit();
            this.grpSubsidio.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridSubsidio)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewSubsidio)).BeginInit();
            this.flpSubsidio.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpRiesgo)).BeginInit();
            this.grpRiesgo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridRiesgo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewRiesgo)).BeginInit();
            this.flpRiesgo.SuspendLayout();
            this.flpValores.SuspendLayout();
            this.tlpCeldaUma.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnUma.Properties)).BeginInit();
            this.tlpCeldaSmg.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnSmg.Properties)).BeginInit();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();
            // 
            // flpVigencia
            // 
            this.flpVigencia.AutoSize = true;
            this.flpVigencia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpVigencia.Controls.Add(this.tlpCeldaVigencia);
            this.flpVigencia.Controls.Add(this.tlpCeldaPeriodicidad);
            this.flpVigencia.Controls.Add(this.btnVerificarVigencia);
            this.flpVigencia.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpVigencia.Name = "flpVigencia";
            this.flpVigencia.Padding = new System.Windows.Forms.Padding(6, 4, 6, 2);
            this.flpVigencia.TabIndex = 0;
            // 
            // tlpCeldaVigencia
            // 
            this.tlpCeldaVigencia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaVigencia.AutoSize = true;
            this.tlpCeldaVigencia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaVigencia.ColumnCount = 2;
            this.tlpCeldaVigencia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaVigencia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaVigencia.Controls.Add(this.lblVigencia, 0, 0);
            this.tlpCeldaVigencia.Controls.Add(this.txtVigencia, 1, 0);
            this.tlpCeldaVigencia.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaVigencia.Name = "tlpCeldaVigencia";
            this.tlpCeldaVigencia.RowCount = 1;
            this.tlpCeldaVigencia.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaVigencia.TabIndex = 0;
            // 
            // lblVigencia
            // 
            this.lblVigencia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblVigencia.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblVigencia.Name = "lblVigencia";
            this.lblVigencia.TabIndex = 0;
            this.lblVigencia.Text = "Vigencia (año):";
            // 
            // txtVigencia
            // 
            this.txtVigencia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtVigencia.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtVigencia.Name = "txtVigencia";
            this.txtVigencia.Size = new System.Drawing.Size(70, 20);
            this.txtVigencia.TabIndex = 1;
            // 
            // tlpCeldaPeriodicidad
            // 
            this.tlpCeldaPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaPeriodicidad.AutoSize = true;
            this.tlpCeldaPeriodicidad.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaPeriodicidad.ColumnCount = 2;
            this.tlpCeldaPeriodicidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaPeriodicidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaPeriodicidad.Controls.Add(this.lblPeriodicidad, 0, 0);
            this.tlpCeldaPeriodicidad.Controls.Add(this.luPeriodicidad, 1, 0);
            this.tlpCeldaPeriodicidad.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaPeriodicidad.Name = "tlpCeldaPeriodicidad";
            this.tlpCeldaPeriodicidad.RowCount = 1;
            this.tlpCeldaPeriodicidad.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaPeriodicidad.TabIndex = 1;
            // 
            // lblPeriodicidad
            // 
            this.lblPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPeriodicidad.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblPeriodicidad.Name = "lblPeriodicidad";
            this.lblPeriodicidad.TabIndex = 0;
            this.lblPeriodicidad.Text = "Periodicidad:";
            // 
            // luPeriodicidad
            // 
            this.luPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.luPeriodicidad.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.luPeriodicidad.Name = "luPeriodicidad";
            this.luPeriodicidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.luPeriodicidad.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 40),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descripcion", "Descripción")});
            this.luPeriodicidad.Properties.DisplayMember = "Descripcion";
            this.luPeriodicidad.Properties.NullText = "(todas las de la vigencia)";
            this.luPeriodicidad.Properties.ValueMember = "Clave";
            this.luPeriodicidad.Size = new System.Drawing.Size(260, 20);
            this.luPeriodicidad.TabIndex = 1;
            this.luPeriodicidad.EditValueChanged += new System.EventHandler(this.luPeriodicidad_EditValueChanged);
            // 
            // btnVerificarVigencia
            // 
            this.btnVerificarVigencia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnVerificarVigencia.Name = "btnVerificarVigencia";
            this.btnVerificarVigencia.Size = new System.Drawing.Size(150, 28);
            this.btnVerificarVigencia.TabIndex = 2;
            this.btnVerificarVigencia.Text = "Verificar vigencia...";
            this.btnVerificarVigencia.Click += new System.EventHandler(this.btnVerificarVigencia_Click);
            // 
            // tlpCuerpo
            // 
            this.tlpCuerpo.ColumnCount = 1;
            this.tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCuerpo.Controls.Add(this.grpIsr, 0, 0);
            this.tlpCuerpo.Controls.Add(this.grpSubsidio, 0, 1);
            this.tlpCuerpo.Controls.Add(this.grpRiesgo, 0, 2);
            this.tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCuerpo.Name = "tlpCuerpo";
            this.tlpCuerpo.Padding = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.tlpCuerpo.RowCount = 3;
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 36F));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 32F));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 32F));
            this.tlpCuerpo.TabIndex = 1;
            // 
            // grpIsr
            // 
            this.grpIsr.Controls.Add(this.gridIsr);
            this.grpIsr.Controls.Add(this.flpIsr);
            this.grpIsr.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpIsr.Name = "grpIsr";
            this.grpIsr.TabIndex = 0;
            this.grpIsr.Text = TituloIsr;
            // 
            // gridIsr
            // 
            this.gridIsr.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridIsr.MainView = this.viewIsr;
            this.gridIsr.Name = "gridIsr";
            this.gridIsr.TabIndex = 0;
            this.gridIsr.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewIsr});
            // 
            // viewIsr
            // 
            this.viewIsr.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colIsrLimiteInferior,
            this.colIsrLimiteSuperior,
            this.colIsrCuotaFija,
            this.colIsrPorcentaje});
            this.viewIsr.GridControl = this.gridIsr;
            this.viewIsr.Name = "viewIsr";
            this.viewIsr.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Bottom;
            this.viewIsr.OptionsView.ShowGroupPanel = false;
            // 
            // colIsrLimiteInferior
            // 
            this.colIsrLimiteInferior.Caption = "Límite inferior";
            this.colIsrLimiteInferior.FieldName = "LimiteInferior";
            this.colIsrLimiteInferior.Name = "colIsrLimiteInferior";
            this.colIsrLimiteInferior.Visible = true;
            this.colIsrLimiteInferior.VisibleIndex = 0;
            this.colIsrLimiteInferior.Width = 120;
            // 
            // colIsrLimiteSuperior
            // 
            this.colIsrLimiteSuperior.Caption = "Límite superior";
            this.colIsrLimiteSuperior.FieldName = "LimiteSuperior";
            this.colIsrLimiteSuperior.Name = "colIsrLimiteSuperior";
            this.colIsrLimiteSuperior.Visible = true;
            this.colIsrLimiteSuperior.VisibleIndex = 1;
            this.colIsrLimiteSuperior.Width = 120;
            // 
            // colIsrCuotaFija
            // 
            this.colIsrCuotaFija.Caption = "Cuota fija";
            this.colIsrCuotaFija.FieldName = "CuotaFija";
            this.colIsrCuotaFija.Name = "colIsrCuotaFija";
            this.colIsrCuotaFija.Visible = true;
            this.colIsrCuotaFija.VisibleIndex = 2;
            this.colIsrCuotaFija.Width = 110;
            // 
            // colIsrPorcentaje
            // 
            this.colIsrPorcentaje.Caption = "% sobre el excedente";
            this.colIsrPorcentaje.FieldName = "PorcentajeExcedente";
            this.colIsrPorcentaje.Name = "colIsrPorcentaje";
            this.colIsrPorcentaje.Visible = true;
            this.colIsrPorcentaje.VisibleIndex = 3;
            this.colIsrPorcentaje.Width = 130;
            // 
            // flpIsr
            // 
            this.flpIsr.AutoSize = true;
            this.flpIsr.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpIsr.Controls.Add(this.btnImportarCsv);
            this.flpIsr.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpIsr.Name = "flpIsr";
            this.flpIsr.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.flpIsr.TabIndex = 1;
            // 
            // btnImportarCsv
            // 
            this.btnImportarCsv.Name = "btnImportarCsv";
            this.btnImportarCsv.Size = new System.Drawing.Size(190, 28);
            this.btnImportarCsv.TabIndex = 0;
            this.btnImportarCsv.Text = "Importar CSV a ISR...";
            this.btnImportarCsv.Click += new System.EventHandler(this.btnImportarCsv_Click);
            // 
            // grpSubsidio
            // 
            this.grpSubsidio.Controls.Add(this.gridSubsidio);
            this.grpSubsidio.Controls.Add(this.flpSubsidio);
            this.grpSubsidio.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpSubsidio.Name = "grpSubsidio";
            this.grpSubsidio.TabIndex = 1;
            this.grpSubsidio.Text = TituloSubsidio;
            // 
            // gridSubsidio
            // 
            this.gridSubsidio.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridSubsidio.MainView = this.viewSubsidio;
            this.gridSubsidio.Name = "gridSubsidio";
            this.gridSubsidio.TabIndex = 0;
            this.gridSubsidio.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewSubsidio});
            // 
            // viewSubsidio
            // 
            this.viewSubsidio.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colSubLimiteInferior,
            this.colSubLimiteSuperior,
            this.colSubSubsidio});
            this.viewSubsidio.GridControl = this.gridSubsidio;
            this.viewSubsidio.Name = "viewSubsidio";
            this.viewSubsidio.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Bottom;
            this.viewSubsidio.OptionsView.ShowGroupPanel = false;
            // 
            // colSubLimiteInferior
            // 
            this.colSubLimiteInferior.Caption = "Límite inferior";
            this.colSubLimiteInferior.FieldName = "LimiteInferior";
            this.colSubLimiteInferior.Name = "colSubLimiteInferior";
            this.colSubLimiteInferior.Visible = true;
            this.colSubLimiteInferior.VisibleIndex = 0;
            this.colSubLimiteInferior.Width = 120;
            // 
            // colSubLimiteSuperior
            // 
            this.colSubLimiteSuperior.Caption = "Límite superior";
            this.colSubLimiteSuperior.FieldName = "LimiteSuperior";
            this.colSubLimiteSuperior.Name = "colSubLimiteSuperior";
            this.colSubLimiteSuperior.Visible = true;
            this.colSubLimiteSuperior.VisibleIndex = 1;
            this.colSubLimiteSuperior.Width = 120;
            // 
            // colSubSubsidio
            // 
            this.colSubSubsidio.Caption = "Subsidio";
            this.colSubSubsidio.FieldName = "Subsidio";
            this.colSubSubsidio.Name = "colSubSubsidio";
            this.colSubSubsidio.Visible = true;
            this.colSubSubsidio.VisibleIndex = 2;
            this.colSubSubsidio.Width = 110;
            // 
            // flpSubsidio
            // 
            this.flpSubsidio.AutoSize = true;
            this.flpSubsidio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpSubsidio.Controls.Add(this.btnGuardarTablas);
            this.flpSubsidio.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpSubsidio.Name = "flpSubsidio";
            this.flpSubsidio.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.flpSubsidio.TabIndex = 1;
            // 
            // btnGuardarTablas
            // 
            this.btnGuardarTablas.Name = "btnGuardarTablas";
            this.btnGuardarTablas.Size = new System.Drawing.Size(340, 28);
            this.btnGuardarTablas.TabIndex = 0;
            this.btnGuardarTablas.Text = "Guardar ISR + subsidio de esta vigencia/periodicidad";
            this.btnGuardarTablas.Click += new System.EventHandler(this.btnGuardarTablas_Click);
            // 
            // grpRiesgo
            // 
            this.grpRiesgo.Controls.Add(this.gridRiesgo);
            this.grpRiesgo.Controls.Add(this.flpRiesgo);
            this.grpRiesgo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpRiesgo.Name = "grpRiesgo";
            this.grpRiesgo.TabIndex = 2;
            this.grpRiesgo.Text = TituloRiesgo;
            // 
            // gridRiesgo
            // 
            this.gridRiesgo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridRiesgo.MainView = this.viewRiesgo;
            this.gridRiesgo.Name = "gridRiesgo";
            this.gridRiesgo.TabIndex = 0;
            this.gridRiesgo.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewRiesgo});
            // 
            // viewRiesgo
            // 
            this.viewRiesgo.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colRiesgoDescripcion,
            this.colRiesgoPorcentaje,
            this.colRiesgoNotas});
            this.viewRiesgo.GridControl = this.gridRiesgo;
            this.viewRiesgo.Name = "viewRiesgo";
            this.viewRiesgo.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.False;
            this.viewRiesgo.OptionsView.ShowGroupPanel = false;
            // 
            // colRiesgoDescripcion
            // 
            this.colRiesgoDescripcion.Caption = "Clase";
            this.colRiesgoDescripcion.FieldName = "Descripcion";
            this.colRiesgoDescripcion.Name = "colRiesgoDescripcion";
            this.colRiesgoDescripcion.OptionsColumn.AllowEdit = false;
            this.colRiesgoDescripcion.Visible = true;
            this.colRiesgoDescripcion.VisibleIndex = 0;
            this.colRiesgoDescripcion.Width = 220;
            // 
            // colRiesgoPorcentaje
            // 
            this.colRiesgoPorcentaje.Caption = "% cuota patronal";
            this.colRiesgoPorcentaje.FieldName = "PorcentajeCuotaPatronal";
            this.colRiesgoPorcentaje.Name = "colRiesgoPorcentaje";
            this.colRiesgoPorcentaje.Visible = true;
            this.colRiesgoPorcentaje.VisibleIndex = 1;
            this.colRiesgoPorcentaje.Width = 120;
            // 
            // colRiesgoNotas
            // 
            this.colRiesgoNotas.Caption = "Notas";
            this.colRiesgoNotas.FieldName = "Notas";
            this.colRiesgoNotas.Name = "colRiesgoNotas";
            this.colRiesgoNotas.Visible = true;
            this.colRiesgoNotas.VisibleIndex = 2;
            this.colRiesgoNotas.Width = 260;
            // 
            // flpRiesgo
            // 
            this.flpRiesgo.AutoSize = true;
            this.flpRiesgo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpRiesgo.Controls.Add(this.btnGuardarRiesgo);
            this.flpRiesgo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpRiesgo.Name = "flpRiesgo";
            this.flpRiesgo.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.flpRiesgo.TabIndex = 1;
            // 
            // btnGuardarRiesgo
            // 
            this.btnGuardarRiesgo.Name = "btnGuardarRiesgo";
            this.btnGuardarRiesgo.Size = new System.Drawing.Size(220, 28);
            this.btnGuardarRiesgo.TabIndex = 0;
            this.btnGuardarRiesgo.Text = "Guardar % de riesgo IMSS";
            this.btnGuardarRiesgo.Click += new System.EventHandler(this.btnGuardarRiesgo_Click);
            // 
            // lblAyudaValores
            // 
            this.lblAyudaValores.Appearance.Options.UseTextOptions = true;
            this.lblAyudaValores.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAyudaValores.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAyudaValores.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblAyudaValores.Name = "lblAyudaValores";
            this.lblAyudaValores.Padding = new System.Windows.Forms.Padding(10, 6, 10, 0);
            this.lblAyudaValores.TabIndex = 2;
            this.lblAyudaValores.Text = "La UMA vigente la usa el cálculo oficial del IMSS (el excedente de 3 UMA). El salario mínimo general (área geográfica general) es el tope del Art. 486 LFT para la prima de antigüedad; en la Zona Libre de la Frontera Norte vale otro: ajústelo si la tienda está ahí.";
            // 
            // flpValores
            // 
            this.flpValores.AutoSize = true;
            this.flpValores.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpValores.Controls.Add(this.tlpCeldaUma);
            this.flpValores.Controls.Add(this.tlpCeldaSmg);
            this.flpValores.Controls.Add(this.btnGuardarConfig);
            this.flpValores.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpValores.Name = "flpValores";
            this.flpValores.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this.flpValores.TabIndex = 3;
            // 
            // tlpCeldaUma
            // 
            this.tlpCeldaUma.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaUma.AutoSize = true;
            this.tlpCeldaUma.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaUma.ColumnCount = 2;
            this.tlpCeldaUma.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaUma.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaUma.Controls.Add(this.lblUma, 0, 0);
            this.tlpCeldaUma.Controls.Add(this.spnUma, 1, 0);
            this.tlpCeldaUma.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaUma.Name = "tlpCeldaUma";
            this.tlpCeldaUma.RowCount = 1;
            this.tlpCeldaUma.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaUma.TabIndex = 0;
            // 
            // lblUma
            // 
            this.lblUma.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblUma.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblUma.Name = "lblUma";
            this.lblUma.TabIndex = 0;
            this.lblUma.Text = "UMA vigente ($/día):";
            // 
            // spnUma
            // 
            this.spnUma.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnUma.EditValue = null;
            this.spnUma.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnUma.Name = "spnUma";
            this.spnUma.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnUma.Properties.Mask.EditMask = "n4";
            this.spnUma.Properties.MaxValue = new decimal(new int[] { 100000, 0, 0, 0 });
            this.spnUma.Size = new System.Drawing.Size(110, 20);
            this.spnUma.TabIndex = 1;
            // 
            // tlpCeldaSmg
            // 
            this.tlpCeldaSmg.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaSmg.AutoSize = true;
            this.tlpCeldaSmg.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaSmg.ColumnCount = 2;
            this.tlpCeldaSmg.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaSmg.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaSmg.Controls.Add(this.lblSmg, 0, 0);
            this.tlpCeldaSmg.Controls.Add(this.spnSmg, 1, 0);
            this.tlpCeldaSmg.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaSmg.Name = "tlpCeldaSmg";
            this.tlpCeldaSmg.RowCount = 1;
            this.tlpCeldaSmg.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaSmg.TabIndex = 1;
            // 
            // lblSmg
            // 
            this.lblSmg.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblSmg.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblSmg.Name = "lblSmg";
            this.lblSmg.TabIndex = 0;
            this.lblSmg.Text = "Salario mínimo general ($/día):";
            // 
            // spnSmg
            // 
            this.spnSmg.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnSmg.EditValue = null;
            this.spnSmg.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnSmg.Name = "spnSmg";
            this.spnSmg.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnSmg.Properties.Mask.EditMask = "n2";
            this.spnSmg.Properties.MaxValue = new decimal(new int[] { 100000, 0, 0, 0 });
            this.spnSmg.Size = new System.Drawing.Size(110, 20);
            this.spnSmg.TabIndex = 1;
            // 
            // btnGuardarConfig
            // 
            this.btnGuardarConfig.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnGuardarConfig.Name = "btnGuardarConfig";
            this.btnGuardarConfig.Size = new System.Drawing.Size(150, 28);
            this.btnGuardarConfig.TabIndex = 2;
            this.btnGuardarConfig.Text = "Guardar UMA / SMG";
            this.btnGuardarConfig.Click += new System.EventHandler(this.btnGuardarConfig_Click);
            // 
            // flpPie
            // 
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnCerrar);
            this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
            this.flpPie.TabIndex = 4;
            // 
            // btnCerrar
            // 
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(90, 30);
            this.btnCerrar.TabIndex = 0;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // FrmNominaTablasFiscales
            // 
            this.ClientSize = new System.Drawing.Size(920, 640);
            this.Controls.Add(this.tlpCuerpo);
            this.Controls.Add(this.lblAyudaValores);
            this.Controls.Add(this.flpValores);
            this.Controls.Add(this.flpPie);
            this.Controls.Add(this.flpVigencia);
            this.Name = "FrmNominaTablasFiscales";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmNominaTablasFiscales_Load);
            this.flpVigencia.ResumeLayout(false);
            this.flpVigencia.PerformLayout();
            this.tlpCeldaVigencia.ResumeLayout(false);
            this.tlpCeldaVigencia.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtVigencia.Properties)).EndInit();
            this.tlpCeldaPeriodicidad.ResumeLayout(false);
            this.tlpCeldaPeriodicidad.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.luPeriodicidad.Properties)).EndInit();
            this.tlpCuerpo.ResumeLayout(false);
            this.tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpIsr)).EndInit();
            this.grpIsr.ResumeLayout(false);
            this.grpIsr.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridIsr)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewIsr)).EndInit();
            this.flpIsr.ResumeLayout(false);
            this.flpIsr.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpSubsidio)).EndInit();
            this.grpSubsidio.ResumeLayout(false);
            this.grpSubsidio.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridSubsidio)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewSubsidio)).EndInit();
            this.flpSubsidio.ResumeLayout(false);
            this.flpSubsidio.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpRiesgo)).EndInit();
            this.grpRiesgo.ResumeLayout(false);
            this.grpRiesgo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridRiesgo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewRiesgo)).EndInit();
            this.flpRiesgo.ResumeLayout(false);
            this.flpRiesgo.PerformLayout();
            this.flpValores.ResumeLayout(false);
            this.flpValores.PerformLayout();
            this.tlpCeldaUma.ResumeLayout(false);
            this.tlpCeldaUma.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnUma.Properties)).EndInit();
            this.tlpCeldaSmg.ResumeLayout(false);
            this.tlpCeldaSmg.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnSmg.Properties)).EndInit();
            this.flpPie.ResumeLayout(false);
            this.flpPie.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpVigencia;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaVigencia;
        private DevExpress.XtraEditors.LabelControl lblVigencia;
        private DevExpress.XtraEditors.TextEdit txtVigencia;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaPeriodicidad;
        private DevExpress.XtraEditors.LabelControl lblPeriodicidad;
        private DevExpress.XtraEditors.LookUpEdit luPeriodicidad;
        private DevExpress.XtraEditors.SimpleButton btnVerificarVigencia;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
        private DevExpress.XtraEditors.GroupControl grpIsr;
        private DevExpress.XtraGrid.GridControl gridIsr;
        private DevExpress.XtraGrid.Views.Grid.GridView viewIsr;
        private DevExpress.XtraGrid.Columns.GridColumn colIsrLimiteInferior;
        private DevExpress.XtraGrid.Columns.GridColumn colIsrLimiteSuperior;
        private DevExpress.XtraGrid.Columns.GridColumn colIsrCuotaFija;
        private DevExpress.XtraGrid.Columns.GridColumn colIsrPorcentaje;
        private System.Windows.Forms.FlowLayoutPanel flpIsr;
        private DevExpress.XtraEditors.SimpleButton btnImportarCsv;
        private DevExpress.XtraEditors.GroupControl grpSubsidio;
        private DevExpress.XtraGrid.GridControl gridSubsidio;
        private DevExpress.XtraGrid.Views.Grid.GridView viewSubsidio;
        private DevExpress.XtraGrid.Columns.GridColumn colSubLimiteInferior;
        private DevExpress.XtraGrid.Columns.GridColumn colSubLimiteSuperior;
        private DevExpress.XtraGrid.Columns.GridColumn colSubSubsidio;
        private System.Windows.Forms.FlowLayoutPanel flpSubsidio;
        private DevExpress.XtraEditors.SimpleButton btnGuardarTablas;
        private DevExpress.XtraEditors.GroupControl grpRiesgo;
        private DevExpress.XtraGrid.GridControl gridRiesgo;
        private DevExpress.XtraGrid.Views.Grid.GridView viewRiesgo;
        private DevExpress.XtraGrid.Columns.GridColumn colRiesgoDescripcion;
        private DevExpress.XtraGrid.Columns.GridColumn colRiesgoPorcentaje;
        private DevExpress.XtraGrid.Columns.GridColumn colRiesgoNotas;
        private System.Windows.Forms.FlowLayoutPanel flpRiesgo;
        private DevExpress.XtraEditors.SimpleButton btnGuardarRiesgo;
        private DevExpress.XtraEditors.LabelControl lblAyudaValores;
        private System.Windows.Forms.FlowLayoutPanel flpValores;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaUma;
        private DevExpress.XtraEditors.LabelControl lblUma;
        private DevExpress.XtraEditors.SpinEdit spnUma;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaSmg;
        private DevExpress.XtraEditors.LabelControl lblSmg;
        private DevExpress.XtraEditors.SpinEdit spnSmg;
        private DevExpress.XtraEditors.SimpleButton btnGuardarConfig;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
    }
}
