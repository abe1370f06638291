namespace IxriZo.Contabilidad
{
    partial class FrmCalculoAnualIsr
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.FlowLayoutPanel flpRazon;
        private DevExpress.XtraEditors.LabelControl lblRazon;
        private DevExpress.XtraEditors.LookUpEdit lkpRazon;
        private DevExpress.XtraEditors.LabelControl lblEjercicio;
        private DevExpress.XtraEditors.SpinEdit spnEjercicio;
        private DevExpress.XtraEditors.LabelControl lblInicio;
        private DevExpress.XtraEditors.ComboBoxEdit cmbInicio;
        private DevExpress.XtraEditors.SimpleButton btnDatos;
        private System.Windows.Forms.FlowLayoutPanel flpCaptura;
        private DevExpress.XtraEditors.LabelControl lblOtros;
        private DevExpress.XtraEditors.SpinEdit spnOtros;
        private DevExpress.XtraEditors.LabelControl lblPersonales;
        private DevExpress.XtraEditors.SpinEdit spnPersonales;
        private DevExpress.XtraEditors.LabelControl lblRetencion;
        private DevExpress.XtraEditors.SpinEdit spnRetencion;
        private DevExpress.XtraEditors.SimpleButton btnCalcular;
        private DevExpress.XtraEditors.LabelControl lblRegimen;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
        private DevExpress.XtraGrid.GridControl gridCalculo;
        private DevExpress.XtraGrid.Views.Grid.GridView viewCalculo;
        private DevExpress.XtraEditors.GroupControl grpPartidas;
        private DevExpress.XtraGrid.GridControl gridPartidas;
        private DevExpress.XtraGrid.Views.Grid.GridView viewPartidas;
        private System.Windows.Forms.FlowLayoutPanel flpPartidas;
        private DevExpress.XtraEditors.SimpleButton btnAgregarPartida;
        private DevExpress.XtraEditors.SimpleButton btnBajaPartida;
        private DevExpress.XtraEditors.GroupControl grpTabla;
        private DevExpress.XtraGrid.GridControl gridTabla;
        private DevExpress.XtraGrid.Views.Grid.GridView viewTabla;
        private DevExpress.XtraEditors.SimpleButton btnGuardarTabla;
        private DevExpress.XtraEditors.LabelControl lblAvisos;
        private DevExpress.XtraGrid.GridControl gridHistorial;
        private DevExpress.XtraGrid.Views.Grid.GridView viewHistorial;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnPresentacion;
        private DevExpress.XtraEditors.SimpleButton btnCoeficiente;
        private DevExpress.XtraEditors.SimpleButton btnPtu;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.flpRazon = new System.Windows.Forms.FlowLayoutPanel();
            this.lblRazon = new DevExpress.XtraEditors.LabelControl();
            this.lkpRazon = new DevExpress.XtraEditors.LookUpEdit();
            this.lblEjercicio = new DevExpress.XtraEditors.LabelControl();
            this.spnEjercicio = new DevExpress.XtraEditors.SpinEdit();
            this.lblInicio = new DevExpress.XtraEditors.LabelControl();
            this.cmbInicio = new DevExpress.XtraEditors.ComboBoxEdit();
            this.btnDatos = new DevExpress.XtraEditors.SimpleButton();
            this.flpCaptura = new System.Windows.Forms.FlowLayoutPanel();
            this.lblOtros = new DevExpress.XtraEditors.LabelControl();
            this.spnOtros = new DevExpress.XtraEditors.SpinEdit();
            this.lblPersonales = new DevExpress.XtraEditors.LabelControl();
            this.spnPersonales = new DevExpress.XtraEditors.SpinEdit();
            this.lblRetencion = new DevExpress.XtraEditors.LabelControl();
            this.spnRetencion = new DevExpress.XtraEditors.SpinEdit();
            this.btnCalcular = new DevExpress.XtraEditors.SimpleButton();
            this.lblRegimen = new DevExpress.XtraEditors.LabelControl();
            this.tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            this.gridCalculo = new DevExpress.XtraGrid.GridControl();
            this.viewCalculo = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.grpPartidas = new DevExpress.XtraEditors.GroupControl();
            this.gridPartidas = new DevExpress.XtraGrid.GridControl();
            this.viewPartidas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpPartidas = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAgregarPartida = new DevExpress.XtraEditors.SimpleButton();
            this.btnBajaPartida = new DevExpress.XtraEditors.SimpleButton();
            this.grpTabla = new DevExpress.XtraEditors.GroupControl();
            this.gridTabla = new DevExpress.XtraGrid.GridControl();
            this.viewTabla = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.btnGuardarTabla = new DevExpress.XtraEditors.SimpleButton();
            this.lblAvisos = new DevExpress.XtraEditors.LabelControl();
            this.gridHistorial = new DevExpress.XtraGrid.GridControl();
            this.viewHistorial = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnPresentacion = new DevExpress.XtraEditors.SimpleButton();
            this.btnCoeficiente = new DevExpress.XtraEditors.SimpleButton();
            this.btnPtu = new DevExpress.XtraEditors.SimpleButton();
            this.tlpPrincipal.SuspendLayout();
            this.flpFiltros.SuspendLayout();
            this.flpRazon.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpRazon.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnEjercicio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbInicio.Properties)).BeginInit();
            this.flpCaptura.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnOtros.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnPersonales.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnRetencion.Properties)).BeginInit();
            this.tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridCalculo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCalculo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpPartidas)).BeginInit();
            this.grpPartidas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridPartidas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPartidas)).BeginInit();
            this.flpPartidas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpTabla)).BeginInit();
            this.grpTabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridTabla)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewTabla)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridHistorial)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewHistorial)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();

            // tlpPrincipal
            this.tlpPrincipal.ColumnCount = 1;
            this.tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPrincipal.Controls.Add(this.flpFiltros, 0, 0);
            this.tlpPrincipal.Controls.Add(this.flpCaptura, 0, 1);
            this.tlpPrincipal.Controls.Add(this.lblRegimen, 0, 2);
            this.tlpPrincipal.Controls.Add(this.tlpCuerpo, 0, 3);
            this.tlpPrincipal.Controls.Add(this.lblAvisos, 0, 4);
            this.tlpPrincipal.Controls.Add(this.gridHistorial, 0, 5);
            this.tlpPrincipal.Controls.Add(this.flpBotones, 0, 6);
            this.tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpPrincipal.Name = "tlpPrincipal";
            this.tlpPrincipal.Padding = new System.Windows.Forms.Padding(8);
            this.tlpPrincipal.RowCount = 7;
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 65F));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 35F));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.AutoScroll = true;
            this.tlpPrincipal.Size = new System.Drawing.Size(1084, 701);
            this.tlpPrincipal.TabIndex = 0;

            // flpFiltros
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.Controls.Add(this.flpRazon);
            this.flpFiltros.Controls.Add(this.lblEjercicio);
            this.flpFiltros.Controls.Add(this.spnEjercicio);
            this.flpFiltros.Controls.Add(this.lblInicio);
            this.flpFiltros.Controls.Add(this.cmbInicio);
            this.flpFiltros.Controls.Add(this.btnDatos);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Size = new System.Drawing.Size(1062, 36);
            this.flpFiltros.TabIndex = 0;

            // flpRazon
            this.flpRazon.AutoSize = true;
            this.flpRazon.Controls.Add(this.lblRazon);
            this.flpRazon.Controls.Add(this.lkpRazon);
            this.flpRazon.Margin = new System.Windows.Forms.Padding(0);
            this.flpRazon.Name = "flpRazon";
            this.flpRazon.Size = new System.Drawing.Size(330, 30);
            this.flpRazon.TabIndex = 0;

            // lblRazon
            this.lblRazon.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.lblRazon.Name = "lblRazon";
            this.lblRazon.Size = new System.Drawing.Size(70, 13);
            this.lblRazon.TabIndex = 0;
            this.lblRazon.Text = "Razón social:";

            // lkpRazon
            this.lkpRazon.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.lkpRazon.Name = "lkpRazon";
            this.lkpRazon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpRazon.Size = new System.Drawing.Size(250, 20);
            this.lkpRazon.TabIndex = 1;
            this.lkpRazon.EditValueChanged += new System.EventHandler(this.Ejercicio_EditValueChanged);

            // lblEjercicio
            this.lblEjercicio.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
            this.lblEjercicio.Name = "lblEjercicio";
            this.lblEjercicio.Size = new System.Drawing.Size(48, 13);
            this.lblEjercicio.TabIndex = 1;
            this.lblEjercicio.Text = "Ejercicio:";

            // spnEjercicio
            this.spnEjercicio.EditValue = new decimal(new int[] { 2026, 0, 0, 0 });
            this.spnEjercicio.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.spnEjercicio.Name = "spnEjercicio";
            this.spnEjercicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnEjercicio.Properties.IsFloatValue = false;
            this.spnEjercicio.Properties.Mask.EditMask = "0000";
            this.spnEjercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
            this.spnEjercicio.Properties.MinValue = new decimal(new int[] { 2000, 0, 0, 0 });
            this.spnEjercicio.Size = new System.Drawing.Size(70, 20);
            this.spnEjercicio.TabIndex = 2;
            this.spnEjercicio.EditValueChanged += new System.EventHandler(this.Ejercicio_EditValueChanged);

            // lblInicio
            this.lblInicio.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
            this.lblInicio.Name = "lblInicio";
            this.lblInicio.Size = new System.Drawing.Size(150, 13);
            this.lblInicio.TabIndex = 3;
            this.lblInicio.Text = "El ejercicio empezó en:";

            // cmbInicio
            this.cmbInicio.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.cmbInicio.Name = "cmbInicio";
            this.cmbInicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbInicio.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            this.cmbInicio.Size = new System.Drawing.Size(110, 20);
            this.cmbInicio.TabIndex = 4;
            this.cmbInicio.EditValueChanged += new System.EventHandler(this.Filtro_EditValueChanged);

            // btnDatos
            this.btnDatos.Margin = new System.Windows.Forms.Padding(9, 3, 3, 3);
            this.btnDatos.Name = "btnDatos";
            this.btnDatos.Size = new System.Drawing.Size(150, 30);
            this.btnDatos.TabIndex = 5;
            this.btnDatos.Text = "Datos del ejercicio…";
            this.btnDatos.Click += new System.EventHandler(this.btnDatos_Click);

            // flpCaptura
            this.flpCaptura.AutoSize = true;
            this.flpCaptura.Controls.Add(this.lblOtros);
            this.flpCaptura.Controls.Add(this.spnOtros);
            this.flpCaptura.Controls.Add(this.lblPersonales);
            this.flpCaptura.Controls.Add(this.spnPersonales);
            this.flpCaptura.Controls.Add(this.lblRetencion);
            this.flpCaptura.Controls.Add(this.spnRetencion);
            this.flpCaptura.Controls.Add(this.btnCalcular);
            this.flpCaptura.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpCaptura.Name = "flpCaptura";
            this.flpCaptura.Size = new System.Drawing.Size(1062, 36);
            this.flpCaptura.TabIndex = 1;

            // lblOtros
            this.lblOtros.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.lblOtros.Name = "lblOtros";
            this.lblOtros.Size = new System.Drawing.Size(220, 13);
            this.lblOtros.TabIndex = 0;
            this.lblOtros.Text = "Ingresos de otros capítulos (persona física): $";

            // spnOtros
            this.spnOtros.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnOtros.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.spnOtros.Name = "spnOtros";
            this.spnOtros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnOtros.Properties.IsFloatValue = true;
            this.spnOtros.Properties.Mask.EditMask = "n2";
            this.spnOtros.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            this.spnOtros.Size = new System.Drawing.Size(110, 20);
            this.spnOtros.TabIndex = 1;
            this.spnOtros.EditValueChanged += new System.EventHandler(this.Filtro_EditValueChanged);

            // lblPersonales
            this.lblPersonales.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
            this.lblPersonales.Name = "lblPersonales";
            this.lblPersonales.Size = new System.Drawing.Size(180, 13);
            this.lblPersonales.TabIndex = 2;
            this.lblPersonales.Text = "Deducciones personales (ya topadas): $";

            // spnPersonales
            this.spnPersonales.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnPersonales.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.spnPersonales.Name = "spnPersonales";
            this.spnPersonales.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnPersonales.Properties.IsFloatValue = true;
            this.spnPersonales.Properties.Mask.EditMask = "n2";
            this.spnPersonales.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            this.spnPersonales.Size = new System.Drawing.Size(110, 20);
            this.spnPersonales.TabIndex = 3;
            this.spnPersonales.EditValueChanged += new System.EventHandler(this.Filtro_EditValueChanged);

            // lblRetencion
            this.lblRetencion.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
            this.lblRetencion.Name = "lblRetencion";
            this.lblRetencion.Size = new System.Drawing.Size(220, 13);
            this.lblRetencion.TabIndex = 4;
            this.lblRetencion.Text = "ISR retenido no capturado en los pagos: $";

            // spnRetencion
            this.spnRetencion.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnRetencion.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.spnRetencion.Name = "spnRetencion";
            this.spnRetencion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnRetencion.Properties.IsFloatValue = true;
            this.spnRetencion.Properties.Mask.EditMask = "n2";
            this.spnRetencion.Properties.MaxValue = new decimal(new int[] { 99999999, 0, 0, 0 });
            this.spnRetencion.Size = new System.Drawing.Size(110, 20);
            this.spnRetencion.TabIndex = 5;
            this.spnRetencion.EditValueChanged += new System.EventHandler(this.Filtro_EditValueChanged);

            // btnCalcular
            this.btnCalcular.Margin = new System.Windows.Forms.Padding(9, 3, 3, 3);
            this.btnCalcular.Name = "btnCalcular";
            this.btnCalcular.Size = new System.Drawing.Size(110, 30);
            this.btnCalcular.TabIndex = 6;
            this.btnCalcular.Text = "Calcular";
            this.btnCalcular.Click += new System.EventHandler(this.btnCalcular_Click);

            // lblRegimen
            this.lblRegimen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblRegimen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblRegimen.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.lblRegimen.Name = "lblRegimen";
            this.lblRegimen.Size = new System.Drawing.Size(1062, 13);
            this.lblRegimen.TabIndex = 2;
            this.lblRegimen.Text = "Elija el ejercicio y presione Calcular.";

            // tlpCuerpo
            this.tlpCuerpo.ColumnCount = 2;
            this.tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tlpCuerpo.Controls.Add(this.gridCalculo, 0, 0);
            this.tlpCuerpo.Controls.Add(this.grpPartidas, 1, 0);
            this.tlpCuerpo.Controls.Add(this.grpTabla, 1, 1);
            this.tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCuerpo.Margin = new System.Windows.Forms.Padding(0);
            this.tlpCuerpo.MinimumSize = new System.Drawing.Size(0, 220);
            this.tlpCuerpo.Name = "tlpCuerpo";
            this.tlpCuerpo.RowCount = 2;
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tlpCuerpo.SetRowSpan(this.gridCalculo, 2);
            this.tlpCuerpo.Size = new System.Drawing.Size(1068, 330);
            this.tlpCuerpo.TabIndex = 3;

            // gridCalculo
            this.gridCalculo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridCalculo.MainView = this.viewCalculo;
            this.gridCalculo.Name = "gridCalculo";
            this.gridCalculo.Size = new System.Drawing.Size(634, 324);
            this.gridCalculo.TabIndex = 0;
            this.gridCalculo.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewCalculo });
            this.viewCalculo.GridControl = this.gridCalculo;
            this.viewCalculo.Name = "viewCalculo";
            this.viewCalculo.OptionsBehavior.Editable = false;
            this.viewCalculo.OptionsView.ShowGroupPanel = false;

            // grpPartidas
            this.grpPartidas.Controls.Add(this.gridPartidas);
            this.grpPartidas.Controls.Add(this.flpPartidas);
            this.grpPartidas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpPartidas.Name = "grpPartidas";
            this.grpPartidas.Size = new System.Drawing.Size(422, 192);
            this.grpPartidas.TabIndex = 1;
            this.grpPartidas.Text = "Partidas a mano de la conciliación";

            // gridPartidas
            this.gridPartidas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPartidas.MainView = this.viewPartidas;
            this.gridPartidas.Name = "gridPartidas";
            this.gridPartidas.Size = new System.Drawing.Size(418, 130);
            this.gridPartidas.TabIndex = 0;
            this.gridPartidas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewPartidas });
            this.viewPartidas.GridControl = this.gridPartidas;
            this.viewPartidas.Name = "viewPartidas";
            this.viewPartidas.OptionsBehavior.Editable = false;
            this.viewPartidas.OptionsView.ShowGroupPanel = false;

            // flpPartidas
            this.flpPartidas.AutoSize = true;
            this.flpPartidas.Controls.Add(this.btnAgregarPartida);
            this.flpPartidas.Controls.Add(this.btnBajaPartida);
            this.flpPartidas.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPartidas.Name = "flpPartidas";
            this.flpPartidas.Size = new System.Drawing.Size(418, 36);
            this.flpPartidas.TabIndex = 1;

            // btnAgregarPartida
            this.btnAgregarPartida.Name = "btnAgregarPartida";
            this.btnAgregarPartida.Size = new System.Drawing.Size(150, 30);
            this.btnAgregarPartida.TabIndex = 0;
            this.btnAgregarPartida.Text = "Agregar partida…";
            this.btnAgregarPartida.Click += new System.EventHandler(this.btnAgregarPartida_Click);

            // btnBajaPartida
            this.btnBajaPartida.Name = "btnBajaPartida";
            this.btnBajaPartida.Size = new System.Drawing.Size(150, 30);
            this.btnBajaPartida.TabIndex = 1;
            this.btnBajaPartida.Text = "Dar de baja…";
            this.btnBajaPartida.Click += new System.EventHandler(this.btnBajaPartida_Click);

            // grpTabla
            this.grpTabla.Controls.Add(this.gridTabla);
            this.grpTabla.Controls.Add(this.btnGuardarTabla);
            this.grpTabla.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpTabla.Name = "grpTabla";
            this.grpTabla.Size = new System.Drawing.Size(422, 126);
            this.grpTabla.TabIndex = 2;
            this.grpTabla.Text = "Tabla anual del RESICO de personas físicas (art. 113-F)";
            this.grpTabla.Visible = false;

            // gridTabla
            this.gridTabla.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridTabla.MainView = this.viewTabla;
            this.gridTabla.Name = "gridTabla";
            this.gridTabla.Size = new System.Drawing.Size(418, 70);
            this.gridTabla.TabIndex = 0;
            this.gridTabla.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewTabla });
            this.viewTabla.GridControl = this.gridTabla;
            this.viewTabla.Name = "viewTabla";
            this.viewTabla.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Bottom;
            this.viewTabla.OptionsView.ShowGroupPanel = false;

            // btnGuardarTabla
            this.btnGuardarTabla.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.btnGuardarTabla.Name = "btnGuardarTabla";
            this.btnGuardarTabla.Size = new System.Drawing.Size(418, 30);
            this.btnGuardarTabla.TabIndex = 1;
            this.btnGuardarTabla.Text = "Guardar la tabla del ejercicio…";
            this.btnGuardarTabla.Click += new System.EventHandler(this.btnGuardarTabla_Click);

            // lblAvisos
            this.lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAvisos.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.lblAvisos.Name = "lblAvisos";
            this.lblAvisos.Size = new System.Drawing.Size(1062, 13);
            this.lblAvisos.TabIndex = 4;
            this.lblAvisos.Text = " ";

            // gridHistorial
            this.gridHistorial.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridHistorial.MainView = this.viewHistorial;
            this.gridHistorial.MinimumSize = new System.Drawing.Size(0, 90);
            this.gridHistorial.Name = "gridHistorial";
            this.gridHistorial.Size = new System.Drawing.Size(1062, 160);
            this.gridHistorial.TabIndex = 5;
            this.gridHistorial.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewHistorial });
            this.viewHistorial.GridControl = this.gridHistorial;
            this.viewHistorial.Name = "viewHistorial";
            this.viewHistorial.OptionsBehavior.Editable = false;
            this.viewHistorial.OptionsView.ShowGroupPanel = false;
            this.viewHistorial.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.viewHistorial_FocusedRowChanged);

            // flpBotones
            this.flpBotones.AutoSize = true;
            this.flpBotones.Controls.Add(this.btnCerrar);
            this.flpBotones.Controls.Add(this.btnGuardar);
            this.flpBotones.Controls.Add(this.btnPresentacion);
            this.flpBotones.Controls.Add(this.btnCoeficiente);
            this.flpBotones.Controls.Add(this.btnPtu);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Size = new System.Drawing.Size(1062, 36);
            this.flpBotones.TabIndex = 6;

            // btnCerrar
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(110, 30);
            this.btnCerrar.TabIndex = 4;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);

            // btnGuardar
            this.btnGuardar.Enabled = false;
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(150, 30);
            this.btnGuardar.TabIndex = 0;
            this.btnGuardar.Text = "Guardar cálculo";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);

            // btnPresentacion
            this.btnPresentacion.Enabled = false;
            this.btnPresentacion.Name = "btnPresentacion";
            this.btnPresentacion.Size = new System.Drawing.Size(180, 30);
            this.btnPresentacion.TabIndex = 1;
            this.btnPresentacion.Text = "Registrar presentación…";
            this.btnPresentacion.Click += new System.EventHandler(this.btnPresentacion_Click);

            // btnCoeficiente
            this.btnCoeficiente.Enabled = false;
            this.btnCoeficiente.Name = "btnCoeficiente";
            this.btnCoeficiente.Size = new System.Drawing.Size(230, 30);
            this.btnCoeficiente.TabIndex = 2;
            this.btnCoeficiente.Text = "Llevar el coeficiente al ejercicio siguiente…";
            this.btnCoeficiente.Click += new System.EventHandler(this.btnCoeficiente_Click);

            // btnPtu
            this.btnPtu.Enabled = false;
            this.btnPtu.Name = "btnPtu";
            this.btnPtu.Size = new System.Drawing.Size(190, 30);
            this.btnPtu.TabIndex = 3;
            this.btnPtu.Text = "Mandar la PTU a Nómina…";
            this.btnPtu.Click += new System.EventHandler(this.btnPtu_Click);

            // FrmCalculoAnualIsr
            this.ClientSize = new System.Drawing.Size(1100, 740);
            this.Controls.Add(this.tlpPrincipal);
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "FrmCalculoAnualIsr";
            this.Text = "Cálculo anual del ISR";
            this.Load += new System.EventHandler(this.FrmCalculoAnualIsr_Load);
            this.tlpPrincipal.ResumeLayout(false);
            this.tlpPrincipal.PerformLayout();
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.flpRazon.ResumeLayout(false);
            this.flpRazon.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpRazon.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnEjercicio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbInicio.Properties)).EndInit();
            this.flpCaptura.ResumeLayout(false);
            this.flpCaptura.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnOtros.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnPersonales.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnRetencion.Properties)).EndInit();
            this.tlpCuerpo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridCalculo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCalculo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpPartidas)).EndInit();
            this.grpPartidas.ResumeLayout(false);
            this.grpPartidas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridPartidas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPartidas)).EndInit();
            this.flpPartidas.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grpTabla)).EndInit();
            this.grpTabla.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridTabla)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewTabla)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridHistorial)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewHistorial)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
