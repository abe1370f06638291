/*
 * Builds the form's controls: a one-column table of thirteen auto-sized rows inside a scrolling
 * panel, and a footer whose buttons flow right to left. It wires the KeyDown, EditValueChanged,
 * Click and Load handlers implemented in the main form file. Cerrar closes the form through its
 * Cancel dialog result.
 */
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Restaurante
{
    partial class FrmRegistrarMerma
    {
        private IContainer? components = null;

        private Panel pnlScroll = null!;
        private TableLayoutPanel tlpFicha = null!;
        private LabelControl lblCodigo = null!;
        private TextEdit _txtCodigo = null!;
        private LabelControl lblManual = null!;
        private LookUpEdit _luArticulo = null!;
        private LabelControl _lblArticuloSel = null!;
        private LabelControl lblCantidad = null!;
        private SpinEdit _spnCantidad = null!;
        private LabelControl lblAlmacen = null!;
        private LookUpEdit _luAlmacen = null!;
        private LabelControl lblCausa = null!;
        private LookUpEdit _luCausa = null!;
        private LabelControl lblObs = null!;
        private MemoEdit _memo = null!;
        private FlowLayoutPanel flpPie = null!;
        private SimpleButton btnCerrar = null!;
        private SimpleButton btnGuardar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlScroll = new Panel();
            this.tlpFicha = new TableLayoutPanel();
            this.lblCodigo = new LabelControl();
            this._txtCodigo = new TextEdit();
            this.lblManual = new LabelControl();
            this._luArticulo = new LookUpEdit();
            this._lblArticuloSel = new LabelControl();
            this.lblCantidad = new LabelControl();
            this._spnCantidad = new SpinEdit();
            this.lblAlmacen = new LabelControl();
            this._luAlmacen = new LookUpEdit();
            this.lblCausa = new LabelControl();
            this._luCausa = new LookUpEdit();
            this.lblObs = new LabelControl();
            this._memo = new MemoEdit();
            this.flpPie = new FlowLayoutPanel();
            this.btnCerrar = new SimpleButton();
            this.btnGuardar = new SimpleButton();
            this.pnlScroll.SuspendLayout();
            this.tlpFicha.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtCodigo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._luArticulo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnCantidad.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._luAlmacen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._luCausa.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._memo.Properties)).BeginInit();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();

            // pnlScroll
            this.pnlScroll.AutoScroll = true;
            this.pnlScroll.Controls.Add(this.tlpFicha);
            this.pnlScroll.Dock = DockStyle.Fill;
            this.pnlScroll.Location = new System.Drawing.Point(0, 0);
            this.pnlScroll.Name = "pnlScroll";
            this.pnlScroll.Size = new System.Drawing.Size(440, 420);
            this.pnlScroll.TabIndex = 0;

            // tlpFicha
            this.tlpFicha.AutoSize = true;
            this.tlpFicha.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpFicha.ColumnCount = 1;
            this.tlpFicha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlpFicha.Controls.Add(this.lblCodigo, 0, 0);
            this.tlpFicha.Controls.Add(this._txtCodigo, 0, 1);
            this.tlpFicha.Controls.Add(this.lblManual, 0, 2);
            this.tlpFicha.Controls.Add(this._luArticulo, 0, 3);
            this.tlpFicha.Controls.Add(this._lblArticuloSel, 0, 4);
            this.tlpFicha.Controls.Add(this.lblCantidad, 0, 5);
            this.tlpFicha.Controls.Add(this._spnCantidad, 0, 6);
            this.tlpFicha.Controls.Add(this.lblAlmacen, 0, 7);
            this.tlpFicha.Controls.Add(this._luAlmacen, 0, 8);
            this.tlpFicha.Controls.Add(this.lblCausa, 0, 9);
            this.tlpFicha.Controls.Add(this._luCausa, 0, 10);
            this.tlpFicha.Controls.Add(this.lblObs, 0, 11);
            this.tlpFicha.Controls.Add(this._memo, 0, 12);
            this.tlpFicha.Dock = DockStyle.Top;
            this.tlpFicha.Location = new System.Drawing.Point(0, 0);
            this.tlpFicha.Name = "tlpFicha";
            this.tlpFicha.Padding = new Padding(10, 8, 10, 4);
            this.tlpFicha.RowCount = 13;
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpFicha.Size = new System.Drawing.Size(440, 400);
            this.tlpFicha.TabIndex = 0;

            // lblCodigo
            this.lblCodigo.Margin = new Padding(3, 6, 3, 1);
            this.lblCodigo.Name = "lblCodigo";
            this.lblCodigo.TabIndex = 0;
            this.lblCodigo.Text = "Código (escanee o teclee):";

            // _txtCodigo
            this._txtCodigo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this._txtCodigo.Name = "_txtCodigo";
            this._txtCodigo.Size = new System.Drawing.Size(414, 22);
            this._txtCodigo.TabIndex = 1;
            this._txtCodigo.KeyDown += new KeyEventHandler(this._txtCodigo_KeyDown);

            // lblManual
            this.lblManual.Margin = new Padding(3, 6, 3, 1);
            this.lblManual.Name = "lblManual";
            this.lblManual.TabIndex = 2;
            this.lblManual.Text = "…o seleccione manualmente:";

            // _luArticulo
            this._luArticulo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this._luArticulo.Name = "_luArticulo";
            this._luArticulo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._luArticulo.Properties.DisplayMember = "Nombre";
            this._luArticulo.Properties.NullText = "(buscar artículo)";
            this._luArticulo.Properties.ValueMember = "IdArticulo";
            this._luArticulo.Size = new System.Drawing.Size(414, 22);
            this._luArticulo.TabIndex = 3;
            this._luArticulo.EditValueChanged += new System.EventHandler(this._luArticulo_EditValueChanged);

            // _lblArticuloSel
            this._lblArticuloSel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this._lblArticuloSel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblArticuloSel.Margin = new Padding(3, 6, 3, 3);
            this._lblArticuloSel.Name = "_lblArticuloSel";
            this._lblArticuloSel.Size = new System.Drawing.Size(414, 20);
            this._lblArticuloSel.TabIndex = 4;
            this._lblArticuloSel.Text = "(sin artículo seleccionado)";

            // lblCantidad
            this.lblCantidad.Margin = new Padding(3, 6, 3, 1);
            this.lblCantidad.Name = "lblCantidad";
            this.lblCantidad.TabIndex = 5;
            this.lblCantidad.Text = "Cantidad:";

            // _spnCantidad
            this._spnCantidad.Anchor = AnchorStyles.Left;
            this._spnCantidad.Name = "_spnCantidad";
            this._spnCantidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._spnCantidad.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this._spnCantidad.Size = new System.Drawing.Size(150, 22);
            this._spnCantidad.TabIndex = 6;

            // lblAlmacen
            this.lblAlmacen.Margin = new Padding(3, 6, 3, 1);
            this.lblAlmacen.Name = "lblAlmacen";
            this.lblAlmacen.TabIndex = 7;
            this.lblAlmacen.Text = "Almacén:";

            // _luAlmacen
            this._luAlmacen.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this._luAlmacen.Name = "_luAlmacen";
            this._luAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._luAlmacen.Properties.DisplayMember = "Nombre";
            this._luAlmacen.Properties.ValueMember = "IdAlmacen";
            this._luAlmacen.Size = new System.Drawing.Size(414, 22);
            this._luAlmacen.TabIndex = 8;

            // lblCausa
            this.lblCausa.Margin = new Padding(3, 6, 3, 1);
            this.lblCausa.Name = "lblCausa";
            this.lblCausa.TabIndex = 9;
            this.lblCausa.Text = "Causa:";

            // _luCausa
            this._luCausa.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this._luCausa.Name = "_luCausa";
            this._luCausa.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._luCausa.Properties.DisplayMember = "Nombre";
            this._luCausa.Properties.NullText = "(sin clasificar)";
            this._luCausa.Properties.ValueMember = "IdCausa";
            this._luCausa.Size = new System.Drawing.Size(414, 22);
            this._luCausa.TabIndex = 10;

            // lblObs
            this.lblObs.Margin = new Padding(3, 6, 3, 1);
            this.lblObs.Name = "lblObs";
            this.lblObs.TabIndex = 11;
            this.lblObs.Text = "Observaciones:";

            // _memo
            this._memo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this._memo.Name = "_memo";
            this._memo.Size = new System.Drawing.Size(414, 60);
            this._memo.TabIndex = 12;

            // flpPie
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnCerrar);
            this.flpPie.Controls.Add(this.btnGuardar);
            this.flpPie.Dock = DockStyle.Bottom;
            this.flpPie.FlowDirection = FlowDirection.RightToLeft;
            this.flpPie.Location = new System.Drawing.Point(0, 420);
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new Padding(6, 2, 6, 2);
            this.flpPie.Size = new System.Drawing.Size(440, 60);
            this.flpPie.TabIndex = 1;

            // btnCerrar
            this.btnCerrar.DialogResult = DialogResult.Cancel;
            this.btnCerrar.Margin = new Padding(4);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(110, 48);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";

            // btnGuardar
            this.btnGuardar.Margin = new Padding(4);
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(180, 48);
            this.btnGuardar.TabIndex = 0;
            this.btnGuardar.Text = "Registrar merma";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);

            // FrmRegistrarMerma
            this.ClientSize = new System.Drawing.Size(440, 480);
            this.Controls.Add(this.pnlScroll);
            this.Controls.Add(this.flpPie);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmRegistrarMerma";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Registrar merma";
            this.Load += new System.EventHandler(this.FrmRegistrarMerma_Load);
            this.pnlScroll.ResumeLayout(false);
            this.pnlScroll.PerformLayout();
            this.tlpFicha.ResumeLayout(false);
            this.tlpFicha.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtCodigo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._luArticulo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnCantidad.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._luAlmacen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._luCausa.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._memo.Properties)).EndInit();
            this.flpPie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
