namespace IxriZo.Cajas
{
    partial class FrmDashboardCaja
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer tmrRefresco;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private DevExpress.XtraEditors.GroupControl grpTotales;
        private DevExpress.XtraEditors.LabelControl lblFondo;
        private DevExpress.XtraEditors.LabelControl lblVentasEfectivo;
        private DevExpress.XtraEditors.LabelControl lblVentasTarjeta;
        private DevExpress.XtraEditors.LabelControl lblVentasTransferencia;
        private DevExpress.XtraEditors.LabelControl lblVentasOtros;
        private DevExpress.XtraEditors.LabelControl lblTotal;
        private DevExpress.XtraEditors.LabelControl lblEfectivoEnCaja;
        private DevExpress.XtraEditors.GroupControl grpEstadisticas;
        private DevExpress.XtraEditors.LabelControl lblTicketPromedio;
        private DevExpress.XtraEditors.LabelControl lblTicketMaximo;
        private DevExpress.XtraEditors.LabelControl lblHoraPico;
        private DevExpress.XtraEditors.LabelControl lblPctCancelados;
        private DevExpress.XtraEditors.LabelControl lblFormaPredominante;
        private DevExpress.XtraEditors.LabelControl lblPropinas;
        private DevExpress.XtraEditors.GroupControl grpDesglose;
        private DevExpress.XtraGrid.GridControl gridDesglose;
        private DevExpress.XtraGrid.Views.Grid.GridView viewDesglose;
        private DevExpress.XtraEditors.LabelControl lblActualizado;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Method required for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tmrRefresco = new System.Windows.Forms.Timer(this.components);
            this.tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            this.grpTotales = new DevExpress.XtraEditors.GroupControl();
            this.lblFondo = new DevExpress.XtraEditors.LabelControl();
            this.lblVentasEfectivo = new DevExpress.XtraEditors.LabelControl();
            this.lblVentasTarjeta = new DevExpress.XtraEditors.LabelControl();
            this.lblVentasTransferencia = new DevExpress.XtraEditors.LabelControl();
            this.lblVentasOtros = new DevExpress.XtraEditors.LabelControl();
            this.lblTotal = new DevExpress.XtraEditors.LabelControl();
            this.lblEfectivoEnCaja = new DevExpress.XtraEditors.LabelControl();
            this.grpEstadisticas = new DevExpress.XtraEditors.GroupControl();
            this.lblTicketPromedio = new DevExpress.XtraEditors.LabelControl();
            this.lblTicketMaximo = new DevExpress.XtraEditors.LabelControl();
            this.lblHoraPico = new DevExpress.XtraEditors.LabelControl();
            this.lblPctCancelados = new DevExpress.XtraEditors.LabelControl();
            this.lblFormaPredominante = new DevExpress.XtraEditors.LabelControl();
            this.lblPropinas = new DevExpress.XtraEditors.LabelControl();
            this.grpDesglose = new DevExpress.XtraEditors.GroupControl();
            this.gridDesglose = new DevExpress.XtraGrid.GridControl();
            this.viewDesglose = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblActualizado = new DevExpress.XtraEditors.LabelControl();
            this.tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpTotales)).BeginInit();
            this.grpTotales.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpEstadisticas)).BeginInit();
            this.grpEstadisticas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpDesglose)).BeginInit();
            this.grpDesglose.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridDesglose)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewDesglose)).BeginInit();
            this.SuspendLayout();
            // 
            // tmrRefresco
            // 
            this.tmrRefresco.Interval = 15000;
            this.tmrRefresco.Tick += new System.EventHandler(this.tmrRefresco_Tick);
            // 
            // tlpRaiz
            // 
            this.tlpRaiz.ColumnCount = 2;
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpRaiz.Controls.Add(this.grpTotales, 0, 0);
            this.tlpRaiz.Controls.Add(this.grpEstadisticas, 1, 0);
            this.tlpRaiz.Controls.Add(this.grpDesglose, 0, 1);
            this.tlpRaiz.Controls.Add(this.lblActualizado, 0, 2);
            this.tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpRaiz.Name = "tlpRaiz";
            this.tlpRaiz.Padding = new System.Windows.Forms.Padding(8);
            this.tlpRaiz.RowCount = 3;
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 248F));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.tlpRaiz.TabIndex = 0;
            // 
            // grpTotales
            // 
            this.grpTotales.Controls.Add(this.lblEfectivoEnCaja);
            this.grpTotales.Controls.Add(this.lblTotal);
            this.grpTotales.Controls.Add(this.lblVentasOtros);
            this.grpTotales.Controls.Add(this.lblVentasTransferencia);
            this.grpTotales.Controls.Add(this.lblVentasTarjeta);
            this.grpTotales.Controls.Add(this.lblVentasEfectivo);
            this.grpTotales.Controls.Add(this.lblFondo);
            this.grpTotales.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpTotales.Name = "grpTotales";
            this.grpTotales.TabIndex = 0;
            this.grpTotales.Text = "Totales del turno";
            // 
            // lblFondo
            // 
            this.lblFondo.Appearance.FontSizeDelta = 2;
            this.lblFondo.Appearance.Options.UseFont = true;
            this.lblFondo.Appearance.Options.UseTextOptions = true;
            this.lblFondo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblFondo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblFondo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblFondo.Name = "lblFondo";
            this.lblFondo.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblFondo.TabIndex = 0;
            this.lblFondo.Text = "Fondo inicial: $0.00";
            // 
            // lblVentasEfectivo
            // 
            this.lblVentasEfectivo.Appearance.FontSizeDelta = 2;
            this.lblVentasEfectivo.Appearance.Options.UseFont = true;
            this.lblVentasEfectivo.Appearance.Options.UseTextOptions = true;
            this.lblVentasEfectivo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVentasEfectivo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVentasEfectivo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVentasEfectivo.Name = "lblVentasEfectivo";
            this.lblVentasEfectivo.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblVentasEfectivo.TabIndex = 1;
            this.lblVentasEfectivo.Text = "Efectivo: $0.00";
            // 
            // lblVentasTarjeta
            // 
            this.lblVentasTarjeta.Appearance.FontSizeDelta = 2;
            this.lblVentasTarjeta.Appearance.Options.UseFont = true;
            this.lblVentasTarjeta.Appearance.Options.UseTextOptions = true;
            this.lblVentasTarjeta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVentasTarjeta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVentasTarjeta.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVentasTarjeta.Name = "lblVentasTarjeta";
            this.lblVentasTarjeta.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblVentasTarjeta.TabIndex = 2;
            this.lblVentasTarjeta.Text = "Tarjeta: $0.00";
            // 
            // lblVentasTransferencia
            // 
            this.lblVentasTransferencia.Appearance.FontSizeDelta = 2;
            this.lblVentasTransferencia.Appearance.Options.UseFont = true;
            this.lblVentasTransferencia.Appearance.Options.UseTextOptions = true;
            this.lblVentasTransferencia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVentasTransferencia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVentasTransferencia.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVentasTransferencia.Name = "lblVentasTransferencia";
            this.lblVentasTransferencia.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblVentasTransferencia.TabIndex = 3;
            this.lblVentasTransferencia.Text = "Transferencia: $0.00";
            // 
            // lblVentasOtros
            // 
            this.lblVentasOtros.Appearance.FontSizeDelta = 2;
            this.lblVentasOtros.Appearance.Options.UseFont = true;
            this.lblVentasOtros.Appearance.Options.UseTextOptions = true;
            this.lblVentasOtros.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVentasOtros.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVentasOtros.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVentasOtros.Name = "lblVentasOtros";
            this.lblVentasOtros.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblVentasOtros.TabIndex = 4;
            this.lblVentasOtros.Text = "Otros: $0.00";
            // 
            // lblTotal
            // 
            this.lblTotal.Appearance.FontSizeDelta = 5;
            this.lblTotal.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTotal.Appearance.Options.UseFont = true;
            this.lblTotal.Appearance.Options.UseTextOptions = true;
            this.lblTotal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTotal.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTotal.Name = "lblTotal";
            this.lblTotal.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblTotal.TabIndex = 5;
            this.lblTotal.Text = "TOTAL VENTAS: $0.00";
            // 
            // lblEfectivoEnCaja
            // 
            this.lblEfectivoEnCaja.Appearance.FontSizeDelta = 3;
            this.lblEfectivoEnCaja.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblEfectivoEnCaja.Appearance.Options.UseFont = true;
            this.lblEfectivoEnCaja.Appearance.Options.UseTextOptions = true;
            this.lblEfectivoEnCaja.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEfectivoEnCaja.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEfectivoEnCaja.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblEfectivoEnCaja.Name = "lblEfectivoEnCaja";
            this.lblEfectivoEnCaja.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblEfectivoEnCaja.TabIndex = 6;
            this.lblEfectivoEnCaja.Text = "Efectivo esperado en cajón: $0.00";
            // 
            // grpEstadisticas
            // 
            this.grpEstadisticas.Controls.Add(this.lblPropinas);
            this.grpEstadisticas.Controls.Add(this.lblFormaPredominante);
            this.grpEstadisticas.Controls.Add(this.lblPctCancelados);
            this.grpEstadisticas.Controls.Add(this.lblHoraPico);
            this.grpEstadisticas.Controls.Add(this.lblTicketMaximo);
            this.grpEstadisticas.Controls.Add(this.lblTicketPromedio);
            this.grpEstadisticas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpEstadisticas.Name = "grpEstadisticas";
            this.grpEstadisticas.TabIndex = 1;
            this.grpEstadisticas.Text = "Estadísticas del turno";
            // 
            // lblTicketPromedio
            // 
            this.lblTicketPromedio.Appearance.FontSizeDelta = 2;
            this.lblTicketPromedio.Appearance.Options.UseFont = true;
            this.lblTicketPromedio.Appearance.Options.UseTextOptions = true;
            this.lblTicketPromedio.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTicketPromedio.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTicketPromedio.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTicketPromedio.Name = "lblTicketPromedio";
            this.lblTicketPromedio.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblTicketPromedio.TabIndex = 0;
            this.lblTicketPromedio.Text = "Ticket promedio: —";
            // 
            // lblTicketMaximo
            // 
            this.lblTicketMaximo.Appearance.FontSizeDelta = 2;
            this.lblTicketMaximo.Appearance.Options.UseFont = true;
            this.lblTicketMaximo.Appearance.Options.UseTextOptions = true;
            this.lblTicketMaximo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTicketMaximo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTicketMaximo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTicketMaximo.Name = "lblTicketMaximo";
            this.lblTicketMaximo.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblTicketMaximo.TabIndex = 1;
            this.lblTicketMaximo.Text = "Ticket máximo: —";
            // 
            // lblHoraPico
            // 
            this.lblHoraPico.Appearance.FontSizeDelta = 2;
            this.lblHoraPico.Appearance.Options.UseFont = true;
            this.lblHoraPico.Appearance.Options.UseTextOptions = true;
            this.lblHoraPico.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblHoraPico.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblHoraPico.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblHoraPico.Name = "lblHoraPico";
            this.lblHoraPico.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblHoraPico.TabIndex = 2;
            this.lblHoraPico.Text = "Hora pico: —";
            // 
            // lblPctCancelados
            // 
            this.lblPctCancelados.Appearance.FontSizeDelta = 2;
            this.lblPctCancelados.Appearance.Options.UseFont = true;
            this.lblPctCancelados.Appearance.Options.UseTextOptions = true;
            this.lblPctCancelados.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblPctCancelados.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPctCancelados.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPctCancelados.Name = "lblPctCancelados";
            this.lblPctCancelados.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblPctCancelados.TabIndex = 3;
            this.lblPctCancelados.Text = "Cancelados: —";
            // 
            // lblFormaPredominante
            // 
            this.lblFormaPredominante.Appearance.FontSizeDelta = 2;
            this.lblFormaPredominante.Appearance.Options.UseFont = true;
            this.lblFormaPredominante.Appearance.Options.UseTextOptions = true;
            this.lblFormaPredominante.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblFormaPredominante.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblFormaPredominante.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblFormaPredominante.Name = "lblFormaPredominante";
            this.lblFormaPredominante.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblFormaPredominante.TabIndex = 4;
            this.lblFormaPredominante.Text = "Forma dominante: —";
            // 
            // lblPropinas
            // 
            this.lblPropinas.Appearance.FontSizeDelta = 2;
            this.lblPropinas.Appearance.Options.UseFont = true;
            this.lblPropinas.Appearance.Options.UseTextOptions = true;
            this.lblPropinas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblPropinas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPropinas.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPropinas.Name = "lblPropinas";
            this.lblPropinas.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.lblPropinas.TabIndex = 5;
            this.lblPropinas.Text = "Propinas: $0.00";
            // 
            // grpDesglose
            // 
            this.tlpRaiz.SetColumnSpan(this.grpDesglose, 2);
            this.grpDesglose.Controls.Add(this.gridDesglose);
            this.grpDesglose.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpDesglose.Name = "grpDesglose";
            this.grpDesglose.TabIndex = 2;
            this.grpDesglose.Text = "Desglose por forma de pago";
            // 
            // gridDesglose
            // 
            this.gridDesglose.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridDesglose.MainView = this.viewDesglose;
            this.gridDesglose.Name = "gridDesglose";
            this.gridDesglose.TabIndex = 0;
            this.gridDesglose.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewDesglose});
            // 
            // viewDesglose
            // 
            this.viewDesglose.GridControl = this.gridDesglose;
            this.viewDesglose.Name = "viewDesglose";
            this.viewDesglose.OptionsBehavior.Editable = false;
            this.viewDesglose.OptionsBehavior.ReadOnly = true;
            this.viewDesglose.OptionsView.ShowGroupPanel = false;
            // 
            // lblActualizado
            // 
            this.lblActualizado.Appearance.FontSizeDelta = -1;
            this.lblActualizado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Italic;
            this.lblActualizado.Appearance.Options.UseFont = true;
            this.lblActualizado.Appearance.Options.UseTextOptions = true;
            this.lblActualizado.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblActualizado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblActualizado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.tlpRaiz.SetColumnSpan(this.lblActualizado, 2);
            this.lblActualizado.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblActualizado.Name = "lblActualizado";
            this.lblActualizado.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblActualizado.TabIndex = 3;
            this.lblActualizado.Text = "Actualizado: nunca";
            // 
            // FrmDashboardCaja
            // 
            this.ClientSize = new System.Drawing.Size(884, 581);
            this.Controls.Add(this.tlpRaiz);
            this.KeyPreview = true;
            this.Name = "FrmDashboardCaja";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Dashboard tiempo real";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmDashboardCaja_FormClosed);
            this.Load += new System.EventHandler(this.FrmDashboardCaja_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmDashboardCaja_KeyDown);
            this.tlpRaiz.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grpTotales)).EndInit();
            this.grpTotales.ResumeLayout(false);
            this.grpTotales.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpEstadisticas)).EndInit();
            this.grpEstadisticas.ResumeLayout(false);
            this.grpEstadisticas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpDesglose)).EndInit();
            this.grpDesglose.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridDesglose)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewDesglose)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
