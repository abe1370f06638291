using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;

namespace IxriZo.Farmacia
{
    partial class FrmTiposReceta
    {
        private System.ComponentModel.IContainer components = null;
        private LayoutControl layoutControl1;
        private TextEdit txtClave, txtNombre, txtColor, txtFundamento;
        private SpinEdit spnDiasVigencia, spnMaxSurtidos;
        private CheckEdit chkPermiteControlados, chkRequiereSello, chkRequiereFirma, chkActivo;
        private LabelControl lblAyuda;
        private SimpleButton btnGuardar, btnCancelar;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem itemClave, itemNombre, itemDiasVigencia, itemMaxSurtidos, itemPermiteControlados,
            itemRequiereSello, itemRequiereFirma, itemColor, itemFundamento, itemActivo, itemAyuda;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1, emptySpaceItem2;
        private LayoutControlItem itemGuardar, itemCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            txtClave = new TextEdit();
            txtNombre = new TextEdit();
            spnDiasVigencia = new SpinEdit();
            spnMaxSurtidos = new SpinEdit();
            chkPermiteControlados = new CheckEdit();
            chkRequiereSello = new CheckEdit();
            chkRequiereFirma = new CheckEdit();
            txtColor = new TextEdit();
            txtFundamento = new TextEdit();
            chkActivo = new CheckEdit();
            lblAyuda = new LabelControl();
            btnGuardar = new SimpleButton();
            btnCancelar = new SimpleButton();
            layoutControlGroup1 = new LayoutControlGroup();
            itemClave = new LayoutControlItem();
            itemNombre = new LayoutControlItem();
            itemDiasVigencia = new LayoutControlItem();
            itemMaxSurtidos = new LayoutControlItem();
            itemPermiteControlados = new LayoutControlItem();
            itemRequiereSello = new LayoutControlItem();
            itemRequiereFirma = new LayoutControlItem();
            itemColor = new LayoutControlItem();
            itemFundamento = new LayoutControlItem();
            itemActivo = new LayoutControlItem();
            itemAyuda = new LayoutControlItem();
            emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            emptySpaceItem2 = new DevExpress.XtraLayout.EmptySpaceItem();
            itemGuardar = new LayoutControlItem();
            itemCancelar = new LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtClave.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnDiasVigencia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnMaxSurtidos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkPermiteControlados.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkRequiereSello.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkRequiereFirma.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtColor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFundamento.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemClave).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemNombre).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemDiasVigencia).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemMaxSurtidos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemPermiteControlados).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemRequiereSello).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemRequiereFirma).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemColor).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemFundamento).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemActivo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemAyuda).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemGuardar).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemCancelar).BeginInit();
            SuspendLayout();

            // layoutControl1
            layoutControl1.Controls.Add(txtClave);
            layoutControl1.Controls.Add(txtNombre);
            layoutControl1.Controls.Add(spnDiasVigencia);
            layoutControl1.Controls.Add(spnMaxSurtidos);
            layoutControl1.Controls.Add(chkPermiteControlados);
            layoutControl1.Controls.Add(chkRequiereSello);
            layoutControl1.Controls.Add(chkRequiereFirma);
            layoutControl1.Controls.Add(txtColor);
            layoutControl1.Controls.Add(txtFundamento);
            layoutControl1.Controls.Add(chkActivo);
            layoutControl1.Controls.Add(lblAyuda);
            layoutControl1.Controls.Add(btnGuardar);
            layoutControl1.Controls.Add(btnCancelar);
            layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(0, 0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new System.Drawing.Size(620, 380);
            layoutControl1.TabIndex = 0;

            // txtClave
            txtClave.Location = new System.Drawing.Point(152, 12);
            txtClave.Name = "txtClave";
            txtClave.Properties.MaxLength = 20;
            txtClave.Size = new System.Drawing.Size(456, 20);
            txtClave.StyleController = layoutControl1;
            txtClave.TabIndex = 0;

            // txtNombre
            txtNombre.Location = new System.Drawing.Point(152, 36);
            txtNombre.Name = "txtNombre";
            txtNombre.Properties.MaxLength = 100;
            txtNombre.Size = new System.Drawing.Size(456, 20);
            txtNombre.StyleController = layoutControl1;
            txtNombre.TabIndex = 1;

            // spnDiasVigencia
            spnDiasVigencia.EditValue = new decimal(new int[] { 30, 0, 0, 0 });
            spnDiasVigencia.Location = new System.Drawing.Point(152, 60);
            spnDiasVigencia.Name = "spnDiasVigencia";
            spnDiasVigencia.Properties.IsFloatValue = false;
            spnDiasVigencia.Properties.MaxValue = new decimal(new int[] { 3650, 0, 0, 0 });
            spnDiasVigencia.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            spnDiasVigencia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnDiasVigencia.Size = new System.Drawing.Size(456, 20);
            spnDiasVigencia.StyleController = layoutControl1;
            spnDiasVigencia.TabIndex = 2;

            // spnMaxSurtidos
            spnMaxSurtidos.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            spnMaxSurtidos.Location = new System.Drawing.Point(152, 84);
            spnMaxSurtidos.Name = "spnMaxSurtidos";
            spnMaxSurtidos.Properties.IsFloatValue = false;
            spnMaxSurtidos.Properties.MaxValue = new decimal(new int[] { 99, 0, 0, 0 });
            spnMaxSurtidos.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            spnMaxSurtidos.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnMaxSurtidos.Size = new System.Drawing.Size(456, 20);
            spnMaxSurtidos.StyleController = layoutControl1;
            spnMaxSurtidos.TabIndex = 3;

            // chkPermiteControlados
            chkPermiteControlados.Location = new System.Drawing.Point(12, 108);
            chkPermiteControlados.Name = "chkPermiteControlados";
            chkPermiteControlados.Properties.Caption = "Sirve para recetar medicamentos controlados";
            chkPermiteControlados.Size = new System.Drawing.Size(596, 19);
            chkPermiteControlados.StyleController = layoutControl1;
            chkPermiteControlados.TabIndex = 4;

            // chkRequiereSello
            chkRequiereSello.Location = new System.Drawing.Point(12, 131);
            chkRequiereSello.Name = "chkRequiereSello";
            chkRequiereSello.Properties.Caption = "La farmacia la sella al surtirla";
            chkRequiereSello.Size = new System.Drawing.Size(596, 19);
            chkRequiereSello.StyleController = layoutControl1;
            chkRequiereSello.TabIndex = 5;

            // chkRequiereFirma
            chkRequiereFirma.EditValue = true;
            chkRequiereFirma.Location = new System.Drawing.Point(12, 154);
            chkRequiereFirma.Name = "chkRequiereFirma";
            chkRequiereFirma.Properties.Caption = "Lleva la firma del médico";
            chkRequiereFirma.Size = new System.Drawing.Size(596, 19);
            chkRequiereFirma.StyleController = layoutControl1;
            chkRequiereFirma.TabIndex = 6;

            // txtColor
            txtColor.Location = new System.Drawing.Point(152, 177);
            txtColor.Name = "txtColor";
            txtColor.Properties.MaxLength = 30;
            txtColor.Size = new System.Drawing.Size(456, 20);
            txtColor.StyleController = layoutControl1;
            txtColor.TabIndex = 7;

            // txtFundamento
            txtFundamento.Location = new System.Drawing.Point(152, 201);
            txtFundamento.Name = "txtFundamento";
            txtFundamento.Properties.MaxLength = 100;
            txtFundamento.Size = new System.Drawing.Size(456, 20);
            txtFundamento.StyleController = layoutControl1;
            txtFundamento.TabIndex = 8;

            // chkActivo
            chkActivo.EditValue = true;
            chkActivo.Location = new System.Drawing.Point(12, 225);
            chkActivo.Name = "chkActivo";
            chkActivo.Properties.Caption = "Activo (se ofrece al capturar una receta)";
            chkActivo.Size = new System.Drawing.Size(596, 19);
            chkActivo.StyleController = layoutControl1;
            chkActivo.TabIndex = 9;

            // lblAyuda
            lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyuda.Location = new System.Drawing.Point(12, 248);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new System.Drawing.Size(596, 52);
            lblAyuda.StyleController = layoutControl1;
            lblAyuda.TabIndex = 10;
            lblAyuda.Text = "Lo que se captura aquí rige las recetas NUEVAS: una receta ya capturada conserva los surtidos y el vencimiento con que se guardó. Máx. surtidos es cuántas veces se puede surtir; la vigencia se cuenta desde la fecha de emisión. Una receta con un medicamento controlado no se puede guardar con más surtidos de los que dice su tipo.";

            // btnGuardar
            btnGuardar.Location = new System.Drawing.Point(454, 346);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(75, 22);
            btnGuardar.StyleController = layoutControl1;
            btnGuardar.TabIndex = 11;
            btnGuardar.Text = "Guardar";

            // btnCancelar
            btnCancelar.Location = new System.Drawing.Point(533, 346);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(75, 22);
            btnCancelar.StyleController = layoutControl1;
            btnCancelar.TabIndex = 12;
            btnCancelar.Text = "Cancelar";

            // layoutControlGroup1
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] { itemClave, itemNombre, itemDiasVigencia,
                itemMaxSurtidos, itemPermiteControlados, itemRequiereSello, itemRequiereFirma, itemColor,
                itemFundamento, itemActivo, itemAyuda, emptySpaceItem1, emptySpaceItem2, itemGuardar, itemCancelar });
            layoutControlGroup1.Name = "Root";
            layoutControlGroup1.Size = new System.Drawing.Size(620, 380);
            layoutControlGroup1.TextVisible = false;

            itemClave.Control = txtClave;
            itemClave.Location = new System.Drawing.Point(0, 0);
            itemClave.Name = "itemClave";
            itemClave.Size = new System.Drawing.Size(600, 24);
            itemClave.Text = "Clave";
            itemClave.TextSize = new System.Drawing.Size(128, 13);

            itemNombre.Control = txtNombre;
            itemNombre.Location = new System.Drawing.Point(0, 24);
            itemNombre.Name = "itemNombre";
            itemNombre.Size = new System.Drawing.Size(600, 24);
            itemNombre.Text = "Nombre";
            itemNombre.TextSize = new System.Drawing.Size(128, 13);

            itemDiasVigencia.Control = spnDiasVigencia;
            itemDiasVigencia.Location = new System.Drawing.Point(0, 48);
            itemDiasVigencia.Name = "itemDiasVigencia";
            itemDiasVigencia.Size = new System.Drawing.Size(600, 24);
            itemDiasVigencia.Text = "Días de vigencia";
            itemDiasVigencia.TextSize = new System.Drawing.Size(128, 13);

            itemMaxSurtidos.Control = spnMaxSurtidos;
            itemMaxSurtidos.Location = new System.Drawing.Point(0, 72);
            itemMaxSurtidos.Name = "itemMaxSurtidos";
            itemMaxSurtidos.Size = new System.Drawing.Size(600, 24);
            itemMaxSurtidos.Text = "Máx. surtidos";
            itemMaxSurtidos.TextSize = new System.Drawing.Size(128, 13);

            itemPermiteControlados.Control = chkPermiteControlados;
            itemPermiteControlados.Location = new System.Drawing.Point(0, 96);
            itemPermiteControlados.Name = "itemPermiteControlados";
            itemPermiteControlados.Size = new System.Drawing.Size(600, 23);
            itemPermiteControlados.TextSize = new System.Drawing.Size(0, 0);
            itemPermiteControlados.TextVisible = false;

            itemRequiereSello.Control = chkRequiereSello;
            itemRequiereSello.Location = new System.Drawing.Point(0, 119);
            itemRequiereSello.Name = "itemRequiereSello";
            itemRequiereSello.Size = new System.Drawing.Size(600, 23);
            itemRequiereSello.TextSize = new System.Drawing.Size(0, 0);
            itemRequiereSello.TextVisible = false;

            itemRequiereFirma.Control = chkRequiereFirma;
            itemRequiereFirma.Location = new System.Drawing.Point(0, 142);
            itemRequiereFirma.Name = "itemRequiereFirma";
            itemRequiereFirma.Size = new System.Drawing.Size(600, 23);
            itemRequiereFirma.TextSize = new System.Drawing.Size(0, 0);
            itemRequiereFirma.TextVisible = false;

            itemColor.Control = txtColor;
            itemColor.Location = new System.Drawing.Point(0, 165);
            itemColor.Name = "itemColor";
            itemColor.Size = new System.Drawing.Size(600, 24);
            itemColor.Text = "Color de la receta";
            itemColor.TextSize = new System.Drawing.Size(128, 13);

            itemFundamento.Control = txtFundamento;
            itemFundamento.Location = new System.Drawing.Point(0, 189);
            itemFundamento.Name = "itemFundamento";
            itemFundamento.Size = new System.Drawing.Size(600, 24);
            itemFundamento.Text = "Fundamento legal";
            itemFundamento.TextSize = new System.Drawing.Size(128, 13);

            itemActivo.Control = chkActivo;
            itemActivo.Location = new System.Drawing.Point(0, 213);
            itemActivo.Name = "itemActivo";
            itemActivo.Size = new System.Drawing.Size(600, 23);
            itemActivo.TextSize = new System.Drawing.Size(0, 0);
            itemActivo.TextVisible = false;

            itemAyuda.Control = lblAyuda;
            itemAyuda.Location = new System.Drawing.Point(0, 236);
            itemAyuda.Name = "itemAyuda";
            itemAyuda.Size = new System.Drawing.Size(600, 56);
            itemAyuda.TextSize = new System.Drawing.Size(0, 0);
            itemAyuda.TextVisible = false;

            emptySpaceItem1.AllowHotTrack = false;
            emptySpaceItem1.Location = new System.Drawing.Point(0, 292);
            emptySpaceItem1.Name = "emptySpaceItem1";
            emptySpaceItem1.Size = new System.Drawing.Size(600, 42);
            emptySpaceItem1.TextSize = new System.Drawing.Size(0, 0);

            emptySpaceItem2.AllowHotTrack = false;
            emptySpaceItem2.Location = new System.Drawing.Point(0, 334);
            emptySpaceItem2.Name = "emptySpaceItem2";
            emptySpaceItem2.Size = new System.Drawing.Size(442, 26);
            emptySpaceItem2.TextSize = new System.Drawing.Size(0, 0);

            itemGuardar.Control = btnGuardar;
            itemGuardar.Location = new System.Drawing.Point(442, 334);
            itemGuardar.Name = "itemGuardar";
            itemGuardar.Size = new System.Drawing.Size(79, 26);
            itemGuardar.TextSize = new System.Drawing.Size(0, 0);
            itemGuardar.TextVisible = false;

            itemCancelar.Control = btnCancelar;
            itemCancelar.Location = new System.Drawing.Point(521, 334);
            itemCancelar.Name = "itemCancelar";
            itemCancelar.Size = new System.Drawing.Size(79, 26);
            itemCancelar.TextSize = new System.Drawing.Size(0, 0);
            itemCancelar.TextVisible = false;

            // FrmTiposReceta
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(620, 380);
            Controls.Add(layoutControl1);
            Name = "FrmTiposReceta";
            Text = "Tipos de receta";
            Load += FrmTiposReceta_Load;
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtClave.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnDiasVigencia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnMaxSurtidos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkPermiteControlados.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkRequiereSello.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkRequiereFirma.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtColor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFundamento.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemClave).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemNombre).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemDiasVigencia).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemMaxSurtidos).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemPermiteControlados).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemRequiereSello).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemRequiereFirma).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemColor).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemFundamento).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemActivo).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemAyuda).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemGuardar).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemCancelar).EndInit();
            ResumeLayout(false);
        }
    }
}
