#nullable disable

namespace IxriZo.Consultas
{
    public partial class FrmTicketsDelRenglon : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraGrid.Views.Grid.GridView gvTickets;
        private DevExpress.XtraGrid.GridControl gridTickets;
        private DevExpress.XtraEditors.LabelControl lblEncabezado;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.LabelControl lblAviso;

        public FrmTicketsDelRenglon()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <param name="titulo">Etiqueta del renglón, p. ej. «Artículo 12 — Coca-Cola».</param>
        /// <param name="leer">Consulta que devuelve los tickets del renglón dentro
        ///  del periodo. Corre fuera del hilo de UI; se le pasa una conexión abierta.</param>
        internal FrmTicketsDelRenglon(string titulo, System.Func<Microsoft.Data.SqlClient.SqlConnection, System.Data.DataTable> leer,
            System.Collections.Generic.IReadOnlyCollection<string> columnasConTotal = null)
            : this()
        {
            _leer = leer ?? throw new System.ArgumentNullException(nameof(leer));
            _columnasConTotal = columnasConTotal;
            if (!string.IsNullOrWhiteSpace(titulo)) lblEncabezado.Text = titulo.Trim();
        }

        /// Columnas en las que se dejan los totales; null los deja como vengan.
        private readonly System.Collections.Generic.IReadOnlyCollection<string> _columnasConTotal;

        /// Única vista de la lista.
        internal DevExpress.XtraGrid.Views.Grid.GridView VistaTickets => gvTickets;

        private void ConfigurarUi()
        {
            Helpers.Diseno.Rotulo(lblEncabezado, Helpers.Diseno.Tipo.Realce, Helpers.Diseno.Paleta.Texto);
            Helpers.Diseno.Rotulo(lblAviso, Helpers.Diseno.Tipo.Cuerpo, Helpers.Diseno.Paleta.TextoSecundario);
            Reportes.GridViewHelper.AplicarTodasMejoras(gvTickets);
        }

        private readonly System.Func<Microsoft.Data.SqlClient.SqlConnection, System.Data.DataTable> _leer;
        private bool _cerrada;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            gvTickets = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridTickets = new DevExpress.XtraGrid.GridControl();
            lblEncabezado = new DevExpress.XtraEditors.LabelControl();
            flpPie = new System.Windows.Forms.FlowLayoutPanel();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            lblAviso = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)gvTickets).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridTickets).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            //
            // gvTickets
            //
            gvTickets.GridControl = gridTickets;
            gvTickets.Name = "gvTickets";
            gvTickets.OptionsBehavior.Editable = false;
            gvTickets.OptionsBehavior.ReadOnly = true;
            gvTickets.OptionsView.ShowGroupPanel = false;
            //
            // gridTickets
            //
            gridTickets.Dock = System.Windows.Forms.DockStyle.Fill;
            gridTickets.Location = new System.Drawing.Point(0, 29);
            gridTickets.MainView = gvTickets;
            gridTickets.Name = "gridTickets";
            gridTickets.Size = new System.Drawing.Size(760, 343);
            gridTickets.TabIndex = 1;
            gridTickets.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvTickets });
            //
            // lblEncabezado
            //
            lblEncabezado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
            lblEncabezado.Location = new System.Drawing.Point(0, 0);
            lblEncabezado.Name = "lblEncabezado";
            lblEncabezado.Padding = new System.Windows.Forms.Padding(10, 8, 10, 8);
            lblEncabezado.Size = new System.Drawing.Size(760, 29);
            lblEncabezado.TabIndex = 0;
            lblEncabezado.Text = "Tickets del renglón";
            //
            // flpPie
            //
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCerrar);
            flpPie.Controls.Add(lblAviso);
            flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpPie.Location = new System.Drawing.Point(0, 372);
            flpPie.Name = "flpPie";
            flpPie.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpPie.Size = new System.Drawing.Size(760, 40);
            flpPie.TabIndex = 2;
            //
            // btnCerrar
            //
            btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(104, 28);
            btnCerrar.TabIndex = 0;
            btnCerrar.Text = "Cerrar";
            //
            // lblAviso
            //
            lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblAviso.Margin = new System.Windows.Forms.Padding(3, 9, 12, 3);
            lblAviso.Name = "lblAviso";
            lblAviso.Size = new System.Drawing.Size(420, 18);
            lblAviso.TabIndex = 1;
            lblAviso.Text = "Doble clic sobre un ticket para consultarlo.";
            //
            // FrmTicketsDelRenglon
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(760, 412);
            Controls.Add(gridTickets);
            Controls.Add(flpPie);
            Controls.Add(lblEncabezado);
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(480, 300);
            Name = "FrmTicketsDelRenglon";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Tickets del renglón";
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(FrmTicketsDelRenglon_FormClosing);
            Load += new System.EventHandler(FrmTicketsDelRenglon_Load);
            ((System.ComponentModel.ISupportInitialize)gvTickets).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridTickets).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
