/*
 * Builds the Deliverect link window. The title and help labels dock at the top, and the status
 * label and the Close panel dock at the bottom. A one-column table fills the rest: link controls,
 * links grid, channel controls, channels grid. Clicks and grid focus changes call handlers in the
 * other partial, and Load starts the reading.
 */
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors;

namespace IxriZo.Restaurante
{
    partial class FrmEnlaceDeliverect
    {
        private System.ComponentModel.IContainer components = null;
        private LabelControl lblTitulo;
        private LabelControl lblAyuda;
        private TableLayoutPanel tlpCuerpo;
        private LabelControl lblEnlaces;
        private FlowLayoutPanel flpEnlace;
        private LabelControl lblTienda;
        private LookUpEdit lkpTienda;
        private SimpleButton btnGenerar;
        private SimpleButton btnCopiar;
        private SimpleButton btnDarDeBaja;
        private SimpleButton btnPublicarCarta;
        private GridControl gridEnlaces;
        private GridView viewEnlaces;
        private LabelControl lblCanales;
        private FlowLayoutPanel flpCanal;
        private LabelControl lblCanal;
        /// <summary>
        /// Whole numbers only, from 1 to 999999, starting at 1.
        /// </summary>
        private SpinEdit spnCanal;
        private LabelControl lblPlataforma;
        private LookUpEdit lkpPlataforma;
        private SimpleButton btnLigar;
        private SimpleButton btnDesligar;
        private GridControl gridCanales;
        private GridView viewCanales;
        private LabelControl lblEstado;
        private FlowLayoutPanel pnlBotones;
        private SimpleButton btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// tlpCuerpo is added to the form first, so it docks last and its Fill takes only the space
        /// left between the top and bottom docked controls. Its two 50% rows then split that
        /// remainder evenly between the grids.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitulo = new DevExpress.XtraEditors.LabelControl();
            this.lblAyuda = new DevExpress.XtraEditors.LabelControl();
            this.tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            this.lblEnlaces = new DevExpress.XtraEditors.LabelControl();
            this.flpEnlace = new System.Windows.Forms.FlowLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.lkpTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.btnGenerar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCopiar = new DevExpress.XtraEditors.SimpleButton();
            this.btnDarDeBaja = new DevExpress.XtraEditors.SimpleButton();
            this.btnPublicarCarta = new DevExpress.XtraEditors.SimpleButton();
            this.gridEnlaces = new DevExpress.XtraGrid.GridControl();
            this.viewEnlaces = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblCanales = new DevExpress.XtraEditors.LabelControl();
            this.flpCanal = new System.Windows.Forms.FlowLayoutPanel();
            this.lblCanal = new DevExpress.XtraEditors.LabelControl();
            this.spnCanal = new DevExpress.XtraEditors.SpinEdit();
            this.lblPlataforma = new DevExpress.XtraEditors.LabelControl();
            this.lkpPlataforma = new DevExpress.XtraEditors.LookUpEdit();
            this.btnLigar = new DevExpress.XtraEditors.SimpleButton();
            this.btnDesligar = new DevExpress.XtraEditors.SimpleButton();
            this.gridCanales = new DevExpress.XtraGrid.GridControl();
            this.viewCanales = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpCuerpo.SuspendLayout();
            this.flpEnlace.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridEnlaces)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewEnlaces)).BeginInit();
            this.flpCanal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnCanal.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpPlataforma.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridCanales)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCanales)).BeginInit();
            this.pnlBotones.SuspendLayout();
            this.SuspendLayout();
            //
            // lblTitulo
            //
            this.lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo.Location = new System.Drawing.Point(0, 0);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Padding = new System.Windows.Forms.Padding(12, 12, 12, 2);
            this.lblTitulo.Size = new System.Drawing.Size(900, 38);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Enlace con Deliverect";
            //
            // lblAyuda
            //
            this.lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAyuda.Appearance.Options.UseTextOptions = true;
            this.lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAyuda.Location = new System.Drawing.Point(0, 38);
            this.lblAyuda.Name = "lblAyuda";
            this.lblAyuda.Padding = new System.Windows.Forms.Padding(12, 0, 12, 6);
            this.lblAyuda.Size = new System.Drawing.Size(900, 38);
            this.lblAyuda.TabIndex = 1;
            this.lblAyuda.Text = "Genere el código de la sucursal y tecléelo en Deliverect, sin espacios, como identificador del POS de esa ubicación. Cuando llegue la primera orden de cada plataforma, ligue su canal.";
            //
            // tlpCuerpo
            //
            this.tlpCuerpo.ColumnCount = 1;
            this.tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCuerpo.Controls.Add(this.lblEnlaces, 0, 0);
            this.tlpCuerpo.Controls.Add(this.flpEnlace, 0, 1);
            this.tlpCuerpo.Controls.Add(this.gridEnlaces, 0, 2);
            this.tlpCuerpo.Controls.Add(this.lblCanales, 0, 3);
            this.tlpCuerpo.Controls.Add(this.flpCanal, 0, 4);
            this.tlpCuerpo.Controls.Add(this.gridCanales, 0, 5);
            this.tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCuerpo.Location = new System.Drawing.Point(0, 76);
            this.tlpCuerpo.Name = "tlpCuerpo";
            this.tlpCuerpo.Padding = new System.Windows.Forms.Padding(8, 0, 8, 0);
            this.tlpCuerpo.RowCount = 6;
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpCuerpo.Size = new System.Drawing.Size(900, 446);
            this.tlpCuerpo.TabIndex = 2;
            //
            // lblEnlaces
            //
            this.lblEnlaces.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEnlaces.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEnlaces.Location = new System.Drawing.Point(11, 3);
            this.lblEnlaces.Name = "lblEnlaces";
            this.lblEnlaces.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
            this.lblEnlaces.Size = new System.Drawing.Size(878, 20);
            this.lblEnlaces.TabIndex = 0;
            this.lblEnlaces.Text = "Código de enlace de cada sucursal";
            //
            // flpEnlace
            //
            this.flpEnlace.AutoSize = true;
            this.flpEnlace.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpEnlace.Controls.Add(this.lblTienda);
            this.flpEnlace.Controls.Add(this.lkpTienda);
            this.flpEnlace.Controls.Add(this.btnGenerar);
            this.flpEnlace.Controls.Add(this.btnCopiar);
            this.flpEnlace.Controls.Add(this.btnDarDeBaja);
            this.flpEnlace.Controls.Add(this.btnPublicarCarta);
            this.flpEnlace.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpEnlace.Location = new System.Drawing.Point(8, 26);
            this.flpEnlace.Margin = new System.Windows.Forms.Padding(0);
            this.flpEnlace.Name = "flpEnlace";
            this.flpEnlace.Size = new System.Drawing.Size(884, 40);
            this.flpEnlace.TabIndex = 1;
            //
            // lblTienda
            //
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Location = new System.Drawing.Point(3, 12);
            this.lblTienda.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.Size = new System.Drawing.Size(52, 16);
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Sucursal:";
            //
            // lkpTienda
            //
            this.lkpTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpTienda.Location = new System.Drawing.Point(64, 9);
            this.lkpTienda.Name = "lkpTienda";
            this.lkpTienda.Properties.NullText = "";
            this.lkpTienda.Properties.ShowHeader = false;
            this.lkpTienda.Size = new System.Drawing.Size(200, 22);
            this.lkpTienda.TabIndex = 1;
            this.lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // btnGenerar
            //
            this.btnGenerar.Location = new System.Drawing.Point(270, 4);
            this.btnGenerar.Name = "btnGenerar";
            this.btnGenerar.Size = new System.Drawing.Size(140, 32);
            this.btnGenerar.TabIndex = 2;
            this.btnGenerar.Text = "Generar código";
            this.btnGenerar.Click += new System.EventHandler(this.btnGenerar_Click);
            //
            // btnCopiar
            //
            this.btnCopiar.Location = new System.Drawing.Point(416, 4);
            this.btnCopiar.Name = "btnCopiar";
            this.btnCopiar.Size = new System.Drawing.Size(130, 32);
            this.btnCopiar.TabIndex = 3;
            this.btnCopiar.Text = "Copiar código";
            this.btnCopiar.Click += new System.EventHandler(this.btnCopiar_Click);
            //
            // btnDarDeBaja
            //
            this.btnDarDeBaja.Location = new System.Drawing.Point(552, 4);
            this.btnDarDeBaja.Name = "btnDarDeBaja";
            this.btnDarDeBaja.Size = new System.Drawing.Size(120, 32);
            this.btnDarDeBaja.TabIndex = 4;
            this.btnDarDeBaja.Text = "Dar de baja…";
            this.btnDarDeBaja.Click += new System.EventHandler(this.btnDarDeBaja_Click);
            //
            // btnPublicarCarta
            //
            this.btnPublicarCarta.Location = new System.Drawing.Point(678, 4);
            this.btnPublicarCarta.Name = "btnPublicarCarta";
            this.btnPublicarCarta.Size = new System.Drawing.Size(130, 32);
            this.btnPublicarCarta.TabIndex = 5;
            this.btnPublicarCarta.Text = "Publicar carta…";
            this.btnPublicarCarta.Click += new System.EventHandler(this.btnPublicarCarta_Click);
            //
            // gridEnlaces
            //
            this.gridEnlaces.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridEnlaces.Location = new System.Drawing.Point(11, 69);
            this.gridEnlaces.MainView = this.viewEnlaces;
            this.gridEnlaces.Name = "gridEnlaces";
            this.gridEnlaces.Size = new System.Drawing.Size(878, 131);
            this.gridEnlaces.TabIndex = 2;
            this.gridEnlaces.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewEnlaces });
            //
            // viewEnlaces
            //
            this.viewEnlaces.GridControl = this.gridEnlaces;
            this.viewEnlaces.Name = "viewEnlaces";
            this.viewEnlaces.OptionsBehavior.Editable = false;
            this.viewEnlaces.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.viewEnlaces.OptionsView.ShowGroupPanel = false;
            this.viewEnlaces.OptionsView.ShowIndicator = false;
            this.viewEnlaces.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.viewEnlaces_FocusedRowChanged);
            //
            // lblCanales
            //
            this.lblCanales.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblCanales.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblCanales.Location = new System.Drawing.Point(11, 206);
            this.lblCanales.Name = "lblCanales";
            this.lblCanales.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.lblCanales.Size = new System.Drawing.Size(878, 24);
            this.lblCanales.TabIndex = 3;
            this.lblCanales.Text = "Canales de Deliverect ligados a una plataforma de delivery";
            //
            // flpCanal
            //
            this.flpCanal.AutoSize = true;
            this.flpCanal.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCanal.Controls.Add(this.lblCanal);
            this.flpCanal.Controls.Add(this.spnCanal);
            this.flpCanal.Controls.Add(this.lblPlataforma);
            this.flpCanal.Controls.Add(this.lkpPlataforma);
            this.flpCanal.Controls.Add(this.btnLigar);
            this.flpCanal.Controls.Add(this.btnDesligar);
            this.flpCanal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpCanal.Location = new System.Drawing.Point(8, 233);
            this.flpCanal.Margin = new System.Windows.Forms.Padding(0);
            this.flpCanal.Name = "flpCanal";
            this.flpCanal.Size = new System.Drawing.Size(884, 40);
            this.flpCanal.TabIndex = 4;
            //
            // lblCanal
            //
            this.lblCanal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCanal.Location = new System.Drawing.Point(3, 12);
            this.lblCanal.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
            this.lblCanal.Name = "lblCanal";
            this.lblCanal.Size = new System.Drawing.Size(38, 16);
            this.lblCanal.TabIndex = 0;
            this.lblCanal.Text = "Canal:";
            //
            // spnCanal
            //
            this.spnCanal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnCanal.EditValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.spnCanal.Location = new System.Drawing.Point(50, 9);
            this.spnCanal.Name = "spnCanal";
            this.spnCanal.Properties.IsFloatValue = false;
            this.spnCanal.Properties.MaxValue = new decimal(new int[] {
            999999,
            0,
            0,
            0});
            this.spnCanal.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.spnCanal.Size = new System.Drawing.Size(90, 22);
            this.spnCanal.TabIndex = 1;
            this.spnCanal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // lblPlataforma
            //
            this.lblPlataforma.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPlataforma.Location = new System.Drawing.Point(149, 12);
            this.lblPlataforma.Margin = new System.Windows.Forms.Padding(6, 3, 6, 3);
            this.lblPlataforma.Name = "lblPlataforma";
            this.lblPlataforma.Size = new System.Drawing.Size(64, 16);
            this.lblPlataforma.TabIndex = 2;
            this.lblPlataforma.Text = "Plataforma:";
            //
            // lkpPlataforma
            //
            this.lkpPlataforma.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpPlataforma.Location = new System.Drawing.Point(222, 9);
            this.lkpPlataforma.Name = "lkpPlataforma";
            this.lkpPlataforma.Properties.NullText = "";
            this.lkpPlataforma.Properties.ShowHeader = false;
            this.lkpPlataforma.Size = new System.Drawing.Size(180, 22);
            this.lkpPlataforma.TabIndex = 3;
            this.lkpPlataforma.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // btnLigar
            //
            this.btnLigar.Location = new System.Drawing.Point(408, 4);
            this.btnLigar.Name = "btnLigar";
            this.btnLigar.Size = new System.Drawing.Size(110, 32);
            this.btnLigar.TabIndex = 4;
            this.btnLigar.Text = "Ligar";
            this.btnLigar.Click += new System.EventHandler(this.btnLigar_Click);
            //
            // btnDesligar
            //
            this.btnDesligar.Location = new System.Drawing.Point(524, 4);
            this.btnDesligar.Name = "btnDesligar";
            this.btnDesligar.Size = new System.Drawing.Size(120, 32);
            this.btnDesligar.TabIndex = 5;
            this.btnDesligar.Text = "Quitar liga…";
            this.btnDesligar.Click += new System.EventHandler(this.btnDesligar_Click);
            //
            // gridCanales
            //
            this.gridCanales.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridCanales.Location = new System.Drawing.Point(11, 276);
            this.gridCanales.MainView = this.viewCanales;
            this.gridCanales.Name = "gridCanales";
            this.gridCanales.Size = new System.Drawing.Size(878, 167);
            this.gridCanales.TabIndex = 5;
            this.gridCanales.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewCanales });
            //
            // viewCanales
            //
            this.viewCanales.GridControl = this.gridCanales;
            this.viewCanales.Name = "viewCanales";
            this.viewCanales.OptionsBehavior.Editable = false;
            this.viewCanales.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.viewCanales.OptionsView.ShowGroupPanel = false;
            this.viewCanales.OptionsView.ShowIndicator = false;
            this.viewCanales.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.viewCanales_FocusedRowChanged);
            //
            // lblEstado
            //
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblEstado.Location = new System.Drawing.Point(0, 522);
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(12, 6, 12, 2);
            this.lblEstado.Size = new System.Drawing.Size(900, 24);
            this.lblEstado.TabIndex = 3;
            //
            // pnlBotones
            //
            this.pnlBotones.AutoSize = true;
            this.pnlBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pnlBotones.Controls.Add(this.btnCerrar);
            this.pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.pnlBotones.Location = new System.Drawing.Point(0, 546);
            this.pnlBotones.Name = "pnlBotones";
            this.pnlBotones.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            this.pnlBotones.Size = new System.Drawing.Size(900, 60);
            this.pnlBotones.TabIndex = 4;
            //
            // btnCerrar
            //
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Location = new System.Drawing.Point(786, 9);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(100, 40);
            this.btnCerrar.TabIndex = 0;
            this.btnCerrar.Text = "Cerrar";
            //
            // FrmEnlaceDeliverect
            //
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(900, 606);
            this.Controls.Add(this.tlpCuerpo);
            this.Controls.Add(this.lblAyuda);
            this.Controls.Add(this.lblTitulo);
            this.Controls.Add(this.lblEstado);
            this.Controls.Add(this.pnlBotones);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(520, 380);
            this.Name = "FrmEnlaceDeliverect";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Enlace con Deliverect";
            this.Load += new System.EventHandler(this.FrmEnlaceDeliverect_Load);
            this.tlpCuerpo.ResumeLayout(false);
            this.tlpCuerpo.PerformLayout();
            this.flpEnlace.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridEnlaces)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewEnlaces)).EndInit();
            this.flpCanal.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.spnCanal.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpPlataforma.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridCanales)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCanales)).EndInit();
            this.pnlBotones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
