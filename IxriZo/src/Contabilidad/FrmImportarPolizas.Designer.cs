namespace IxriZo.Contabilidad
{
    partial class FrmImportarPolizas
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
            this.flpArchivo = new System.Windows.Forms.FlowLayoutPanel();
            this.btnElegir = new DevExpress.XtraEditors.SimpleButton();
            this.btnPlantilla = new DevExpress.XtraEditors.SimpleButton();
            this.lblArchivo = new DevExpress.XtraEditors.LabelControl();
            this.flpOpciones = new System.Windows.Forms.FlowLayoutPanel();
            this.flpRazon = new System.Windows.Forms.FlowLayoutPanel();
            this.lblRazon = new DevExpress.XtraEditors.LabelControl();
            this.lkpRazon = new DevExpress.XtraEditors.LookUpEdit();
            this.lblModo = new DevExpress.XtraEditors.LabelControl();
            this.rgModo = new DevExpress.XtraEditors.RadioGroup();
            this.lblResumen = new DevExpress.XtraEditors.LabelControl();
            this.gridPolizas = new DevExpress.XtraGrid.GridControl();
            this.viewPolizas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblCuentas = new DevExpress.XtraEditors.LabelControl();
            this.gridCuentas = new DevExpress.XtraGrid.GridControl();
            this.viewCuentas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpAsignar = new System.Windows.Forms.FlowLayoutPanel();
            this.lblAsignar = new DevExpress.XtraEditors.LabelControl();
            this.lkpCuentaDestino = new DevExpress.XtraEditors.LookUpEdit();
            this.btnAsignar = new DevExpress.XtraEditors.SimpleButton();
            this.gridHistorial = new DevExpress.XtraGrid.GridControl();
            this.viewHistorial = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnImportar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpPrincipal.SuspendLayout();
            this.flpArchivo.SuspendLayout();
            this.flpOpciones.SuspendLayout();
            this.flpRazon.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpRazon.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rgModo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPolizas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPolizas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridCuentas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCuentas)).BeginInit();
            this.flpAsignar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCuentaDestino.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridHistorial)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewHistorial)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpPrincipal
            // 
            this.tlpPrincipal.AutoScroll = true;
            this.tlpPrincipal.ColumnCount = 1;
            this.tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPrincipal.Controls.Add(this.flpArchivo, 0, 0);
            this.tlpPrincipal.Controls.Add(this.flpOpciones, 0, 1);
            this.tlpPrincipal.Controls.Add(this.lblResumen, 0, 2);
            this.tlpPrincipal.Controls.Add(this.gridPolizas, 0, 3);
            this.tlpPrincipal.Controls.Add(this.lblCuentas, 0, 4);
            this.tlpPrincipal.Controls.Add(this.gridCuentas, 0, 5);
            this.tlpPrincipal.Controls.Add(this.flpAsignar, 0, 6);
            this.tlpPrincipal.Controls.Add(this.gridHistorial, 0, 7);
            this.tlpPrincipal.Controls.Add(this.flpBotones, 0, 8);
            this.tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpPrincipal.Name = "tlpPrincipal";
            this.tlpPrincipal.Padding = new System.Windows.Forms.Padding(8);
            this.tlpPrincipal.RowCount = 9;
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPrincipal.Size = new System.Drawing.Size(1000, 680);
            this.tlpPrincipal.TabIndex = 0;
            // 
            // flpArchivo
            // 
            this.flpArchivo.AutoSize = true;
            this.flpArchivo.Controls.Add(this.btnElegir);
            this.flpArchivo.Controls.Add(this.btnPlantilla);
            this.flpArchivo.Controls.Add(this.lblArchivo);
            this.flpArchivo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpArchivo.Name = "flpArchivo";
            this.flpArchivo.Size = new System.Drawing.Size(978, 36);
            this.flpArchivo.TabIndex = 0;
            // 
            // btnElegir
            // 
            this.btnElegir.Name = "btnElegir";
            this.btnElegir.Size = new System.Drawing.Size(150, 30);
            this.btnElegir.TabIndex = 0;
            this.btnElegir.Text = "Elegir archivo…";
            this.btnElegir.Click += new System.EventHandler(this.btnElegir_Click);
            // 
            // btnPlantilla
            // 
            this.btnPlantilla.Name = "btnPlantilla";
            this.btnPlantilla.Size = new System.Drawing.Size(170, 30);
            this.btnPlantilla.TabIndex = 1;
            this.btnPlantilla.Text = "Descargar plantilla…";
            this.btnPlantilla.Click += new System.EventHandler(this.btnPlantilla_Click);
            // 
            // lblArchivo
            // 
            this.lblArchivo.Margin = new System.Windows.Forms.Padding(9, 10, 3, 3);
            this.lblArchivo.Name = "lblArchivo";
            this.lblArchivo.Size = new System.Drawing.Size(300, 13);
            this.lblArchivo.TabIndex = 2;
            this.lblArchivo.Text = "XML de pólizas del SAT, plantilla en Excel o CSV, o TXT de CONTPAQi.";
            // 
            // flpOpciones
            // 
            this.flpOpciones.AutoSize = true;
            this.flpOpciones.Controls.Add(this.flpRazon);
            this.flpOpciones.Controls.Add(this.lblModo);
            this.flpOpciones.Controls.Add(this.rgModo);
            this.flpOpciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpOpciones.Name = "flpOpciones";
            this.flpOpciones.Size = new System.Drawing.Size(978, 36);
            this.flpOpciones.TabIndex = 1;
            // 
            // flpRazon
            // 
            this.flpRazon.AutoSize = true;
            this.flpRazon.Controls.Add(this.lblRazon);
            this.flpRazon.Controls.Add(this.lkpRazon);
            this.flpRazon.Margin = new System.Windows.Forms.Padding(0);
            this.flpRazon.Name = "flpRazon";
            this.flpRazon.Size = new System.Drawing.Size(330, 30);
            this.flpRazon.TabIndex = 0;
            // 
            // lblRazon
            // 
            this.lblRazon.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.lblRazon.Name = "lblRazon";
            this.lblRazon.Size = new System.Drawing.Size(70, 13);
            this.lblRazon.TabIndex = 0;
            this.lblRazon.Text = "Razón social:";
            // 
            // lkpRazon
            // 
            this.lkpRazon.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.lkpRazon.Name = "lkpRazon";
            this.lkpRazon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpRazon.Size = new System.Drawing.Size(250, 20);
            this.lkpRazon.TabIndex = 1;
            this.lkpRazon.EditValueChanged += new System.EventHandler(this.lkpRazon_EditValueChanged);
            // 
            // lblModo
            // 
            this.lblModo.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
            this.lblModo.Name = "lblModo";
            this.lblModo.Size = new System.Drawing.Size(60, 13);
            this.lblModo.TabIndex = 1;
            this.lblModo.Text = "Entran como:";
            // 
            // rgModo
            // 
            this.rgModo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.rgModo.Name = "rgModo";
            this.rgModo.Size = new System.Drawing.Size(460, 26);
            this.rgModo.TabIndex = 2;
            // 
            // lblResumen
            // 
            this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblResumen.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Size = new System.Drawing.Size(978, 13);
            this.lblResumen.TabIndex = 2;
            this.lblResumen.Text = "Elija el archivo: se revisa completo antes de escribir nada.";
            // 
            // gridPolizas
            // 
            this.gridPolizas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPolizas.MainView = this.viewPolizas;
            this.gridPolizas.MinimumSize = new System.Drawing.Size(0, 110);
            this.gridPolizas.Name = "gridPolizas";
            this.gridPolizas.Size = new System.Drawing.Size(978, 200);
            this.gridPolizas.TabIndex = 3;
            this.gridPolizas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewPolizas});
            // 
            // viewPolizas
            // 
            this.viewPolizas.GridControl = this.gridPolizas;
            this.viewPolizas.Name = "viewPolizas";
            this.viewPolizas.OptionsBehavior.Editable = false;
            this.viewPolizas.OptionsView.ShowGroupPanel = false;
            // 
            // lblCuentas
            // 
            this.lblCuentas.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.lblCuentas.Name = "lblCuentas";
            this.lblCuentas.Size = new System.Drawing.Size(500, 13);
            this.lblCuentas.TabIndex = 4;
            this.lblCuentas.Text = "Cuentas del archivo y la cuenta del catálogo a la que van:";
            // 
            // gridCuentas
            // 
            this.gridCuentas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridCuentas.MainView = this.viewCuentas;
            this.gridCuentas.MinimumSize = new System.Drawing.Size(0, 90);
            this.gridCuentas.Name = "gridCuentas";
            this.gridCuentas.Size = new System.Drawing.Size(978, 120);
            this.gridCuentas.TabIndex = 5;
            this.gridCuentas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewCuentas});
            // 
            // viewCuentas
            // 
            this.viewCuentas.GridControl = this.gridCuentas;
            this.viewCuentas.Name = "viewCuentas";
            this.viewCuentas.OptionsBehavior.Editable = false;
            this.viewCuentas.OptionsView.ShowGroupPanel = false;
            // 
            // flpAsignar
            // 
            this.flpAsignar.AutoSize = true;
            this.flpAsignar.Controls.Add(this.lblAsignar);
            this.flpAsignar.Controls.Add(this.lkpCuentaDestino);
            this.flpAsignar.Controls.Add(this.btnAsignar);
            this.flpAsignar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpAsignar.Name = "flpAsignar";
            this.flpAsignar.Size = new System.Drawing.Size(978, 36);
            this.flpAsignar.TabIndex = 6;
            // 
            // lblAsignar
            // 
            this.lblAsignar.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.lblAsignar.Name = "lblAsignar";
            this.lblAsignar.Size = new System.Drawing.Size(210, 13);
            this.lblAsignar.TabIndex = 0;
            this.lblAsignar.Text = "La cuenta elegida arriba va a:";
            // 
            // lkpCuentaDestino
            // 
            this.lkpCuentaDestino.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.lkpCuentaDestino.Name = "lkpCuentaDestino";
            this.lkpCuentaDestino.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpCuentaDestino.Properties.NullText = "(elija la cuenta del catálogo)";
            this.lkpCuentaDestino.Size = new System.Drawing.Size(320, 20);
            this.lkpCuentaDestino.TabIndex = 1;
            // 
            // btnAsignar
            // 
            this.btnAsignar.Margin = new System.Windows.Forms.Padding(9, 3, 3, 3);
            this.btnAsignar.Name = "btnAsignar";
            this.btnAsignar.Size = new System.Drawing.Size(150, 30);
            this.btnAsignar.TabIndex = 2;
            this.btnAsignar.Text = "Asignar y recordar";
            this.btnAsignar.Click += new System.EventHandler(this.btnAsignar_Click);
            // 
            // gridHistorial
            // 
            this.gridHistorial.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridHistorial.MainView = this.viewHistorial;
            this.gridHistorial.MinimumSize = new System.Drawing.Size(0, 80);
            this.gridHistorial.Name = "gridHistorial";
            this.gridHistorial.Size = new System.Drawing.Size(978, 90);
            this.gridHistorial.TabIndex = 7;
            this.gridHistorial.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewHistorial});
            // 
            // viewHistorial
            // 
            this.viewHistorial.GridControl = this.gridHistorial;
            this.viewHistorial.Name = "viewHistorial";
            this.viewHistorial.OptionsBehavior.Editable = false;
            this.viewHistorial.OptionsView.ShowGroupPanel = false;
            // 
            // flpBotones
            // 
            this.flpBotones.AutoSize = true;
            this.flpBotones.Controls.Add(this.btnCerrar);
            this.flpBotones.Controls.Add(this.btnImportar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Size = new System.Drawing.Size(978, 36);
            this.flpBotones.TabIndex = 8;
            // 
            // btnCerrar
            // 
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(110, 30);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // btnImportar
            // 
            this.btnImportar.Enabled = false;
            this.btnImportar.Name = "btnImportar";
            this.btnImportar.Size = new System.Drawing.Size(150, 30);
            this.btnImportar.TabIndex = 0;
            this.btnImportar.Text = "Importar";
            this.btnImportar.Click += new System.EventHandler(this.btnImportar_Click);
            // 
            // FrmImportarPolizas
            // 
            this.ClientSize = new System.Drawing.Size(1000, 680);
            this.Controls.Add(this.tlpPrincipal);
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "FrmImportarPolizas";
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmImportarPolizas_Load);
            this.tlpPrincipal.ResumeLayout(false);
            this.tlpPrincipal.PerformLayout();
            this.flpArchivo.ResumeLayout(false);
            this.flpArchivo.PerformLayout();
            this.flpOpciones.ResumeLayout(false);
            this.flpOpciones.PerformLayout();
            this.flpRazon.ResumeLayout(false);
            this.flpRazon.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpRazon.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rgModo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPolizas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPolizas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridCuentas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCuentas)).EndInit();
            this.flpAsignar.ResumeLayout(false);
            this.flpAsignar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCuentaDestino.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridHistorial)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewHistorial)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
        private System.Windows.Forms.FlowLayoutPanel flpArchivo;
        private DevExpress.XtraEditors.SimpleButton btnElegir;
        private DevExpress.XtraEditors.SimpleButton btnPlantilla;
        private DevExpress.XtraEditors.LabelControl lblArchivo;
        private System.Windows.Forms.FlowLayoutPanel flpOpciones;
        private System.Windows.Forms.FlowLayoutPanel flpRazon;
        private DevExpress.XtraEditors.LabelControl lblRazon;
        private DevExpress.XtraEditors.LookUpEdit lkpRazon;
        private DevExpress.XtraEditors.LabelControl lblModo;
        private DevExpress.XtraEditors.RadioGroup rgModo;
        private DevExpress.XtraEditors.LabelControl lblResumen;
        private DevExpress.XtraGrid.GridControl gridPolizas;
        private DevExpress.XtraGrid.Views.Grid.GridView viewPolizas;
        private DevExpress.XtraEditors.LabelControl lblCuentas;
        private DevExpress.XtraGrid.GridControl gridCuentas;
        private DevExpress.XtraGrid.Views.Grid.GridView viewCuentas;
        private System.Windows.Forms.FlowLayoutPanel flpAsignar;
        private DevExpress.XtraEditors.LabelControl lblAsignar;
        private DevExpress.XtraEditors.LookUpEdit lkpCuentaDestino;
        private DevExpress.XtraEditors.SimpleButton btnAsignar;
        private DevExpress.XtraGrid.GridControl gridHistorial;
        private DevExpress.XtraGrid.Views.Grid.GridView viewHistorial;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnImportar;
    }
}
