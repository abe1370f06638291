namespace IxriZo.Restaurante
{
    public sealed partial class FrmCajaRestaurante
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private System.Windows.Forms.TableLayoutPanel tlpBotones;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnHabilitar;
        private DevExpress.XtraEditors.SimpleButton btnMovimiento;
        private DevExpress.XtraEditors.SimpleButton btnArqueo;
        private DevExpress.XtraEditors.SimpleButton btnCorteX;
        private DevExpress.XtraEditors.SimpleButton btnCorteZ;
        private DevExpress.XtraEditors.SimpleButton btnRepetirCorte;
        private DevExpress.XtraEditors.SimpleButton btnTerminal;
        private DevExpress.XtraEditors.SimpleButton btnFacturar;
        private DevExpress.XtraEditors.SimpleButton btnFacturarMultiples;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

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
            this.lblTitulo = new DevExpress.XtraEditors.LabelControl();
            this.tlpBotones = new System.Windows.Forms.TableLayoutPanel();
            this.flpPie = new System.Windows.Forms.FlowLayoutPanel();
            this.btnHabilitar = new DevExpress.XtraEditors.SimpleButton();
            this.btnMovimiento = new DevExpress.XtraEditors.SimpleButton();
            this.btnArqueo = new DevExpress.XtraEditors.SimpleButton();
            this.btnCorteX = new DevExpress.XtraEditors.SimpleButton();
            this.btnCorteZ = new DevExpress.XtraEditors.SimpleButton();
            this.btnRepetirCorte = new DevExpress.XtraEditors.SimpleButton();
            this.btnTerminal = new DevExpress.XtraEditors.SimpleButton();
            this.btnFacturar = new DevExpress.XtraEditors.SimpleButton();
            this.btnFacturarMultiples = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();

            this.tlpBotones.SuspendLayout();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();

            // 
            // lblTitulo
            // 
            this.lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo.Location = new System.Drawing.Point(0, 0);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Padding = new System.Windows.Forms.Padding(18, 12, 18, 6);
            this.lblTitulo.Size = new System.Drawing.Size(440, 44);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Operaciones de caja";

            // 
            // tlpBotones  — 9 opciones en una cuadrícula de una columna;
            // el formulario no tiene logica propia, solo cablea estos botones a OperacionesCajaRestaurante
            // 
            this.tlpBotones.ColumnCount = 1;
            this.tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpBotones.Controls.Add(this.btnHabilitar, 0, 0);
            this.tlpBotones.Controls.Add(this.btnMovimiento, 0, 1);
            this.tlpBotones.Controls.Add(this.btnArqueo, 0, 2);
            this.tlpBotones.Controls.Add(this.btnCorteX, 0, 3);
            this.tlpBotones.Controls.Add(this.btnCorteZ, 0, 4);
            this.tlpBotones.Controls.Add(this.btnRepetirCorte, 0, 5);
            this.tlpBotones.Controls.Add(this.btnTerminal, 0, 6);
            this.tlpBotones.Controls.Add(this.btnFacturar, 0, 7);
            this.tlpBotones.Controls.Add(this.btnFacturarMultiples, 0, 8);
            this.tlpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpBotones.Location = new System.Drawing.Point(0, 44);
            this.tlpBotones.Name = "tlpBotones";
            this.tlpBotones.Padding = new System.Windows.Forms.Padding(15, 0, 15, 0);
            this.tlpBotones.RowCount = 9;
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
            this.tlpBotones.Size = new System.Drawing.Size(440, 486);
            this.tlpBotones.TabIndex = 1;

            // 
            // flpPie
            // 
            this.flpPie.Controls.Add(this.btnCerrar);
            this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPie.Location = new System.Drawing.Point(0, 530);
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new System.Windows.Forms.Padding(15, 6, 15, 6);
            this.flpPie.Size = new System.Drawing.Size(440, 64);
            this.flpPie.TabIndex = 2;
            this.flpPie.WrapContents = false;

            // 
            // botones del menu
            // 
            this.btnHabilitar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnHabilitar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnHabilitar.Name = "btnHabilitar";
            this.btnHabilitar.Size = new System.Drawing.Size(404, 48);
            this.btnHabilitar.TabIndex = 0;
            this.btnHabilitar.Text = "Habilitar caja";
            this.btnHabilitar.Click += new System.EventHandler(this.btnHabilitar_Click);

            this.btnMovimiento.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnMovimiento.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnMovimiento.Name = "btnMovimiento";
            this.btnMovimiento.Size = new System.Drawing.Size(404, 48);
            this.btnMovimiento.TabIndex = 1;
            this.btnMovimiento.Text = "Movimiento de caja (retiro / ingreso)";
            this.btnMovimiento.Click += new System.EventHandler(this.btnMovimiento_Click);

            this.btnArqueo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnArqueo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnArqueo.Name = "btnArqueo";
            this.btnArqueo.Size = new System.Drawing.Size(404, 48);
            this.btnArqueo.TabIndex = 2;
            this.btnArqueo.Text = "Arqueo de caja";
            this.btnArqueo.Click += new System.EventHandler(this.btnArqueo_Click);

            this.btnCorteX.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnCorteX.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnCorteX.Name = "btnCorteX";
            this.btnCorteX.Size = new System.Drawing.Size(404, 48);
            this.btnCorteX.TabIndex = 3;
            this.btnCorteX.Text = "Corte X  ·  total de caja";
            this.btnCorteX.Click += new System.EventHandler(this.btnCorteX_Click);

            this.btnCorteZ.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnCorteZ.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnCorteZ.Name = "btnCorteZ";
            this.btnCorteZ.Size = new System.Drawing.Size(404, 48);
            this.btnCorteZ.TabIndex = 4;
            this.btnCorteZ.Text = "Corte de caja (Z)";
            this.btnCorteZ.Click += new System.EventHandler(this.btnCorteZ_Click);

            this.btnRepetirCorte.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnRepetirCorte.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnRepetirCorte.Name = "btnRepetirCorte";
            this.btnRepetirCorte.Size = new System.Drawing.Size(404, 48);
            this.btnRepetirCorte.TabIndex = 5;
            this.btnRepetirCorte.Text = "Repetir corte de caja  ·  reimprimir";
            this.btnRepetirCorte.Click += new System.EventHandler(this.btnRepetirCorte_Click);

            this.btnTerminal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnTerminal.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnTerminal.Name = "btnTerminal";
            this.btnTerminal.Size = new System.Drawing.Size(404, 48);
            this.btnTerminal.TabIndex = 6;
            this.btnTerminal.Text = "Operaciones de terminal (reimprimir / cancelar)";
            this.btnTerminal.Click += new System.EventHandler(this.btnTerminal_Click);

            this.btnFacturar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnFacturar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnFacturar.Name = "btnFacturar";
            this.btnFacturar.Size = new System.Drawing.Size(404, 48);
            this.btnFacturar.TabIndex = 7;
            this.btnFacturar.Text = "Facturar un ticket";
            this.btnFacturar.Click += new System.EventHandler(this.btnFacturar_Click);

            this.btnFacturarMultiples.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnFacturarMultiples.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnFacturarMultiples.Name = "btnFacturarMultiples";
            this.btnFacturarMultiples.Size = new System.Drawing.Size(404, 48);
            this.btnFacturarMultiples.TabIndex = 8;
            this.btnFacturarMultiples.Text = "Facturar varios tickets";
            this.btnFacturarMultiples.Click += new System.EventHandler(this.btnFacturarMultiples_Click);

            // 
            // btnCerrar
            // 
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(404, 48);
            this.btnCerrar.TabIndex = 9;
            this.btnCerrar.Text = "Cerrar";

            // 
            // FrmCajaRestaurante
            // 
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(440, 594);
            this.Controls.Add(this.tlpBotones);
            this.Controls.Add(this.lblTitulo);
            this.Controls.Add(this.flpPie);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmCajaRestaurante";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Operaciones de caja";

            this.tlpBotones.ResumeLayout(false);
            this.flpPie.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
