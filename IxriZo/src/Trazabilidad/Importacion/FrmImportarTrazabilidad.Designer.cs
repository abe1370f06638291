namespace IxriZo.Trazabilidad.Importacion {
    partial class FrmImportarTrazabilidad {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel tlpLayout = new System.Windows.Forms.TableLayoutPanel();
        private System.Windows.Forms.FlowLayoutPanel flpTop = new System.Windows.Forms.FlowLayoutPanel();
        private DevExpress.XtraEditors.RadioGroup radTipo = new DevExpress.XtraEditors.RadioGroup();
        private DevExpress.XtraEditors.SimpleButton btnPlantilla = new DevExpress.XtraEditors.SimpleButton();
        private System.Windows.Forms.TableLayoutPanel tlpCeldaArchivo = new System.Windows.Forms.TableLayoutPanel();
        private DevExpress.XtraEditors.LabelControl lblArchivo = new DevExpress.XtraEditors.LabelControl();
        private DevExpress.XtraEditors.TextEdit txtArchivo = new DevExpress.XtraEditors.TextEdit();
        private DevExpress.XtraEditors.SimpleButton btnSelArchivo = new DevExpress.XtraEditors.SimpleButton();
        private System.Windows.Forms.FlowLayoutPanel flpOpciones = new System.Windows.Forms.FlowLayoutPanel();
        private DevExpress.XtraEditors.LabelControl lblOpciones = new DevExpress.XtraEditors.LabelControl();
        private DevExpress.XtraEditors.CheckEdit chkAdvertencias = new DevExpress.XtraEditors.CheckEdit();
        private DevExpress.XtraEditors.CheckEdit chkActualizar = new DevExpress.XtraEditors.CheckEdit();
        private System.Windows.Forms.FlowLayoutPanel flpResumen = new System.Windows.Forms.FlowLayoutPanel();
        private DevExpress.XtraEditors.LabelControl lblValidos = new DevExpress.XtraEditors.LabelControl();
        private DevExpress.XtraEditors.LabelControl lblAdvertencias = new DevExpress.XtraEditors.LabelControl();
        private DevExpress.XtraEditors.LabelControl lblErrores = new DevExpress.XtraEditors.LabelControl();
        private DevExpress.XtraEditors.LabelControl lblIgnorados = new DevExpress.XtraEditors.LabelControl();
        private DevExpress.XtraEditors.PanelControl pnlGrid = new DevExpress.XtraEditors.PanelControl();
        private DevExpress.XtraTab.XtraTabControl tabResultados = new DevExpress.XtraTab.XtraTabControl();
        private DevExpress.XtraTab.XtraTabPage tabPreview = new DevExpress.XtraTab.XtraTabPage();
        private DevExpress.XtraGrid.GridControl gridPreview = new DevExpress.XtraGrid.GridControl();
        private DevExpress.XtraGrid.Views.Grid.GridView viewPreview = new DevExpress.XtraGrid.Views.Grid.GridView();
        private DevExpress.XtraTab.XtraTabPage tabErrores = new DevExpress.XtraTab.XtraTabPage();
        private DevExpress.XtraGrid.GridControl gridErrores = new DevExpress.XtraGrid.GridControl();
        private DevExpress.XtraGrid.Views.Grid.GridView viewErrores = new DevExpress.XtraGrid.Views.Grid.GridView();
        private DevExpress.XtraGrid.Columns.GridColumn colErrFila = new DevExpress.XtraGrid.Columns.GridColumn();
        private DevExpress.XtraGrid.Columns.GridColumn colErrCampo = new DevExpress.XtraGrid.Columns.GridColumn();
        private DevExpress.XtraGrid.Columns.GridColumn colErrTipo = new DevExpress.XtraGrid.Columns.GridColumn();
        private DevExpress.XtraGrid.Columns.GridColumn colErrDescripcion = new DevExpress.XtraGrid.Columns.GridColumn();
        private DevExpress.XtraGrid.Columns.GridColumn colErrValor = new DevExpress.XtraGrid.Columns.GridColumn();
        private System.Windows.Forms.FlowLayoutPanel flpProgreso = new System.Windows.Forms.FlowLayoutPanel();
        private DevExpress.XtraEditors.LabelControl lblProg = new DevExpress.XtraEditors.LabelControl();
        private DevExpress.XtraEditors.ProgressBarControl progreso = new DevExpress.XtraEditors.ProgressBarControl();
        private System.Windows.Forms.FlowLayoutPanel flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        private DevExpress.XtraEditors.SimpleButton btnValidar = new DevExpress.XtraEditors.SimpleButton();
        private DevExpress.XtraEditors.SimpleButton btnImportar = new DevExpress.XtraEditors.SimpleButton();
        private DevExpress.XtraEditors.SimpleButton btnExportErr = new DevExpress.XtraEditors.SimpleButton();
        private DevExpress.XtraEditors.SimpleButton btnCerrar = new DevExpress.XtraEditors.SimpleButton();

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.tlpLayout.SuspendLayout();
            this.flpTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.radTipo.Properties)).BeginInit();
            this.tlpCeldaArchivo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtArchivo.Properties)).BeginInit();
            this.flpOpciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chkAdvertencias.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActualizar.Properties)).BeginInit();
            this.flpResumen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlGrid)).BeginInit();
            this.pnlGrid.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tabResultados)).BeginInit();
            this.tabResultados.SuspendLayout();
            this.tabPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridPreview)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPreview)).BeginInit();
            this.tabErrores.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridErrores)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewErrores)).BeginInit();
            this.flpProgreso.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.progreso.Properties)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();

            // --- raíz: una pila vertical de bloques (6 filas) ---
            this.tlpLayout.ColumnCount = 1;
            this.tlpLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpLayout.Controls.Add(this.flpTop, 0, 0);
            this.tlpLayout.Controls.Add(this.flpOpciones, 0, 1);
            this.tlpLayout.Controls.Add(this.flpResumen, 0, 2);
            this.tlpLayout.Controls.Add(this.pnlGrid, 0, 3);
            this.tlpLayout.Controls.Add(this.flpProgreso, 0, 4);
            this.tlpLayout.Controls.Add(this.flpBotones, 0, 5);
            this.tlpLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpLayout.Name = "tlpLayout";
            this.tlpLayout.Padding = new System.Windows.Forms.Padding(8);
            this.tlpLayout.RowCount = 6;
            this.tlpLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpLayout.TabIndex = 0;

            // === Bloque 1: arriba (flujo con salto de renglón) =================
            // Radios, Descargar plantilla, la fila Archivo Excel + su cuadro y
            // Examinar: caben de corrido si hay sitio y bajan solos cuando no.
            this.flpTop.AutoSize = true;
            this.flpTop.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpTop.Controls.Add(this.radTipo);
            this.flpTop.Controls.Add(this.btnPlantilla);
            this.flpTop.Controls.Add(this.tlpCeldaArchivo);
            this.flpTop.Controls.Add(this.btnSelArchivo);
            this.flpTop.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpTop.Name = "flpTop";
            this.flpTop.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpTop.TabIndex = 0;

            this.radTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.radTipo.EditValue = 0;
            this.radTipo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.radTipo.Name = "radTipo";
            this.radTipo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Lotes / Caducidades"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Números de Serie")});
            this.radTipo.Size = new System.Drawing.Size(260, 44);
            this.radTipo.TabIndex = 0;
            this.radTipo.EditValueChanged += new System.EventHandler(this.radTipo_EditValueChanged);

            this.btnPlantilla.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnPlantilla.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnPlantilla.Name = "btnPlantilla";
            this.btnPlantilla.Size = new System.Drawing.Size(170, 28);
            this.btnPlantilla.TabIndex = 1;
            this.btnPlantilla.Text = "⬇ Descargar Plantilla";
            this.btnPlantilla.Click += new System.EventHandler(this.BtnPlantilla_Click);

            this.tlpCeldaArchivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaArchivo.AutoSize = true;
            this.tlpCeldaArchivo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaArchivo.ColumnCount = 2;
            this.tlpCeldaArchivo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaArchivo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaArchivo.Controls.Add(this.lblArchivo, 0, 0);
            this.tlpCeldaArchivo.Controls.Add(this.txtArchivo, 1, 0);
            this.tlpCeldaArchivo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaArchivo.Name = "tlpCeldaArchivo";
            this.tlpCeldaArchivo.RowCount = 1;
            this.tlpCeldaArchivo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaArchivo.TabIndex = 2;

            this.lblArchivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblArchivo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblArchivo.Name = "lblArchivo";
            this.lblArchivo.TabIndex = 0;
            this.lblArchivo.Text = "Archivo Excel:";

            this.txtArchivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtArchivo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtArchivo.Name = "txtArchivo";
            this.txtArchivo.Properties.ReadOnly = true;
            this.txtArchivo.Size = new System.Drawing.Size(300, 20);
            this.txtArchivo.TabIndex = 1;

            this.btnSelArchivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnSelArchivo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnSelArchivo.Name = "btnSelArchivo";
            this.btnSelArchivo.Size = new System.Drawing.Size(120, 26);
            this.btnSelArchivo.TabIndex = 3;
            this.btnSelArchivo.Text = "📂 Examinar...";
            this.btnSelArchivo.Click += new System.EventHandler(this.BtnSelArchivo_Click);

            // === Bloque 2: opciones (flujo con salto de renglón) ===============
            this.flpOpciones.AutoSize = true;
            this.flpOpciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpOpciones.Controls.Add(this.lblOpciones);
            this.flpOpciones.Controls.Add(this.chkAdvertencias);
            this.flpOpciones.Controls.Add(this.chkActualizar);
            this.flpOpciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpOpciones.Name = "flpOpciones";
            this.flpOpciones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpOpciones.TabIndex = 1;

            this.lblOpciones.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblOpciones.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblOpciones.Appearance.Options.UseFont = true;
            this.lblOpciones.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblOpciones.Name = "lblOpciones";
            this.lblOpciones.TabIndex = 0;
            this.lblOpciones.Text = "Opciones de importación:";

            this.chkAdvertencias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkAdvertencias.EditValue = true;
            this.chkAdvertencias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.chkAdvertencias.Name = "chkAdvertencias";
            this.chkAdvertencias.Properties.Caption = "Importar filas con advertencias (no sólo filas sin errores)";
            this.chkAdvertencias.Size = new System.Drawing.Size(380, 20);
            this.chkAdvertencias.TabIndex = 1;

            this.chkActualizar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkActualizar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.chkActualizar.Name = "chkActualizar";
            this.chkActualizar.Properties.Caption = "Actualizar lotes duplicados en BD (sólo para Lotes)";
            this.chkActualizar.Size = new System.Drawing.Size(340, 20);
            this.chkActualizar.TabIndex = 2;

            // === Bloque 3: resumen de validación (flujo con salto de renglón) ==
            this.flpResumen.AutoSize = true;
            this.flpResumen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpResumen.Controls.Add(this.lblValidos);
            this.flpResumen.Controls.Add(this.lblAdvertencias);
            this.flpResumen.Controls.Add(this.lblErrores);
            this.flpResumen.Controls.Add(this.lblIgnorados);
            this.flpResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpResumen.Name = "flpResumen";
            this.flpResumen.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpResumen.TabIndex = 2;

            this.lblValidos.Appearance.FontSizeDelta = 1;
            this.lblValidos.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblValidos.Appearance.Options.UseFont = true;
            this.lblValidos.Appearance.Options.UseTextOptions = true;
            this.lblValidos.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblValidos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblValidos.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblValidos.Name = "lblValidos";
            this.lblValidos.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblValidos.Size = new System.Drawing.Size(190, 32);
            this.lblValidos.TabIndex = 0;
            this.lblValidos.Text = "✅  Válidos: —";

            this.lblAdvertencias.Appearance.FontSizeDelta = 1;
            this.lblAdvertencias.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblAdvertencias.Appearance.Options.UseFont = true;
            this.lblAdvertencias.Appearance.Options.UseTextOptions = true;
            this.lblAdvertencias.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblAdvertencias.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblAdvertencias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblAdvertencias.Name = "lblAdvertencias";
            this.lblAdvertencias.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblAdvertencias.Size = new System.Drawing.Size(190, 32);
            this.lblAdvertencias.TabIndex = 1;
            this.lblAdvertencias.Text = "⚠\uFE0F   Advertencias: —";

            this.lblErrores.Appearance.FontSizeDelta = 1;
            this.lblErrores.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblErrores.Appearance.Options.UseFont = true;
            this.lblErrores.Appearance.Options.UseTextOptions = true;
            this.lblErrores.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblErrores.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblErrores.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblErrores.Name = "lblErrores";
            this.lblErrores.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblErrores.Size = new System.Drawing.Size(190, 32);
            this.lblErrores.TabIndex = 2;
            this.lblErrores.Text = "❌  Errores: —";

            this.lblIgnorados.Appearance.FontSizeDelta = 1;
            this.lblIgnorados.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblIgnorados.Appearance.Options.UseFont = true;
            this.lblIgnorados.Appearance.Options.UseTextOptions = true;
            this.lblIgnorados.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblIgnorados.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblIgnorados.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblIgnorados.Name = "lblIgnorados";
            this.lblIgnorados.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblIgnorados.Size = new System.Drawing.Size(190, 32);
            this.lblIgnorados.TabIndex = 3;
            this.lblIgnorados.Text = "⏭\uFE0F   Ignorados: —";

            // === Bloque 4: vista previa y errores (se estira con la ventana) ==
            this.pnlGrid.Controls.Add(this.tabResultados);
            this.pnlGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlGrid.MinimumSize = new System.Drawing.Size(0, 160);
            this.pnlGrid.Name = "pnlGrid";
            this.pnlGrid.TabIndex = 3;

            this.tabResultados.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabResultados.Name = "tabResultados";
            this.tabResultados.SelectedTabPage = this.tabPreview;
            this.tabResultados.TabIndex = 0;
            this.tabResultados.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
                this.tabPreview,
                this.tabErrores});

            this.tabPreview.Controls.Add(this.gridPreview);
            this.tabPreview.Name = "tabPreview";
            this.tabPreview.Text = "Vista Previa";

            this.gridPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPreview.MainView = this.viewPreview;
            this.gridPreview.Name = "gridPreview";
            this.gridPreview.TabIndex = 0;
            this.gridPreview.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.viewPreview});

            this.viewPreview.GridControl = this.gridPreview;
            this.viewPreview.Name = "viewPreview";
            this.viewPreview.OptionsBehavior.Editable = false;
            this.viewPreview.OptionsView.ShowGroupPanel = false;
            this.viewPreview.CustomDrawCell += new DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventHandler(this.ViewPreview_CustomDrawCell);

            this.tabErrores.Controls.Add(this.gridErrores);
            this.tabErrores.Name = "tabErrores";
            this.tabErrores.Text = "Errores y Advertencias";

            this.gridErrores.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridErrores.MainView = this.viewErrores;
            this.gridErrores.Name = "gridErrores";
            this.gridErrores.TabIndex = 0;
            this.gridErrores.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.viewErrores});

            this.viewErrores.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                this.colErrFila, this.colErrCampo, this.colErrTipo, this.colErrDescripcion, this.colErrValor});
            this.viewErrores.GridControl = this.gridErrores;
            this.viewErrores.Name = "viewErrores";
            this.viewErrores.OptionsBehavior.Editable = false;
            this.viewErrores.OptionsView.ColumnAutoWidth = false;
            this.viewErrores.OptionsView.ShowGroupPanel = false;
            this.viewErrores.CustomDrawCell += new DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventHandler(this.ViewErrores_CustomDrawCell);

            this.colErrFila.Caption = "Fila"; this.colErrFila.FieldName = "Fila"; this.colErrFila.Name = "colErrFila"; this.colErrFila.Visible = true; this.colErrFila.VisibleIndex = 0; this.colErrFila.Width = 50;
            this.colErrCampo.Caption = "Campo"; this.colErrCampo.FieldName = "Campo"; this.colErrCampo.Name = "colErrCampo"; this.colErrCampo.Visible = true; this.colErrCampo.VisibleIndex = 1; this.colErrCampo.Width = 100;
            this.colErrTipo.Caption = "Tipo"; this.colErrTipo.FieldName = "Tipo"; this.colErrTipo.Name = "colErrTipo"; this.colErrTipo.Visible = true; this.colErrTipo.VisibleIndex = 2; this.colErrTipo.Width = 90;
            this.colErrDescripcion.Caption = "Descripción"; this.colErrDescripcion.FieldName = "Descripcion"; this.colErrDescripcion.Name = "colErrDescripcion"; this.colErrDescripcion.Visible = true; this.colErrDescripcion.VisibleIndex = 3; this.colErrDescripcion.Width = 420;
            this.colErrValor.Caption = "Valor"; this.colErrValor.FieldName = "Valor"; this.colErrValor.Name = "colErrValor"; this.colErrValor.Visible = true; this.colErrValor.VisibleIndex = 4; this.colErrValor.Width = 160;

            // === Bloque 5: progreso ============================================
            this.flpProgreso.AutoSize = true;
            this.flpProgreso.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpProgreso.Controls.Add(this.lblProg);
            this.flpProgreso.Controls.Add(this.progreso);
            this.flpProgreso.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpProgreso.Name = "flpProgreso";
            this.flpProgreso.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpProgreso.TabIndex = 4;

            this.lblProg.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblProg.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblProg.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblProg.Name = "lblProg";
            this.lblProg.Size = new System.Drawing.Size(300, 18);
            this.lblProg.TabIndex = 0;
            this.lblProg.Text = "Listo.";

            this.progreso.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.progreso.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.progreso.Name = "progreso";
            this.progreso.Size = new System.Drawing.Size(360, 14);
            this.progreso.TabIndex = 1;

            // === Bloque 6: barra de botones (flujo con salto de renglón) ======
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnValidar);
            this.flpBotones.Controls.Add(this.btnImportar);
            this.flpBotones.Controls.Add(this.btnExportErr);
            this.flpBotones.Controls.Add(this.btnCerrar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpBotones.TabIndex = 5;

            this.btnValidar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnValidar.Enabled = false;
            this.btnValidar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnValidar.Name = "btnValidar";
            this.btnValidar.Size = new System.Drawing.Size(130, 30);
            this.btnValidar.TabIndex = 0;
            this.btnValidar.Text = "🔍 Validar";
            this.btnValidar.Click += new System.EventHandler(this.BtnValidar_Click);

            this.btnImportar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnImportar.Enabled = false;
            this.btnImportar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnImportar.Name = "btnImportar";
            this.btnImportar.Size = new System.Drawing.Size(130, 30);
            this.btnImportar.TabIndex = 1;
            this.btnImportar.Text = "⬆ Importar";
            this.btnImportar.Click += new System.EventHandler(this.BtnImportar_Click);

            this.btnExportErr.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnExportErr.Enabled = false;
            this.btnExportErr.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnExportErr.Name = "btnExportErr";
            this.btnExportErr.Size = new System.Drawing.Size(150, 30);
            this.btnExportErr.TabIndex = 2;
            this.btnExportErr.Text = "📄 Exportar errores";
            this.btnExportErr.Click += new System.EventHandler(this.BtnExportarErrores_Click);

            this.btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnCerrar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(100, 30);
            this.btnCerrar.TabIndex = 3;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);

            // === Form ============================================================
            this.ClientSize = new System.Drawing.Size(996, 600);
            this.Controls.Add(this.tlpLayout);
            this.MinimumSize = new System.Drawing.Size(620, 420);
            this.Name = "FrmImportarTrazabilidad";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Importar desde Excel";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;

            this.tlpLayout.ResumeLayout(false);
            this.tlpLayout.PerformLayout();
            this.flpTop.ResumeLayout(false);
            this.flpTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.radTipo.Properties)).EndInit();
            this.tlpCeldaArchivo.ResumeLayout(false);
            this.tlpCeldaArchivo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtArchivo.Properties)).EndInit();
            this.flpOpciones.ResumeLayout(false);
            this.flpOpciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chkAdvertencias.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActualizar.Properties)).EndInit();
            this.flpResumen.ResumeLayout(false);
            this.flpResumen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlGrid)).EndInit();
            this.pnlGrid.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.tabResultados)).EndInit();
            this.tabResultados.ResumeLayout(false);
            this.tabPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridPreview)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPreview)).EndInit();
            this.tabErrores.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridErrores)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewErrores)).EndInit();
            this.flpProgreso.ResumeLayout(false);
            this.flpProgreso.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.progreso.Properties)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.flpBotones.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
