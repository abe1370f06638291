namespace IxriZo.Articulos
{
    partial class FrmEditarFotosArticulo
    {

        private global::System.ComponentModel.IContainer components = null;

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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            tlpIzquierda = new System.Windows.Forms.TableLayoutPanel();
            pic = new DevExpress.XtraEditors.PictureEdit();
            tlpAcciones = new System.Windows.Forms.TableLayoutPanel();
            btnCargar = new DevExpress.XtraEditors.SimpleButton();
            btnPegar = new DevExpress.XtraEditors.SimpleButton();
            btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            btnPrincipal = new DevExpress.XtraEditors.SimpleButton();
            btnVerGrande = new DevExpress.XtraEditors.SimpleButton();
            lblInfo = new DevExpress.XtraEditors.LabelControl();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            flpMiniaturas = new System.Windows.Forms.FlowLayoutPanel();
            tlpFoto1 = new System.Windows.Forms.TableLayoutPanel();
            picFoto1 = new DevExpress.XtraEditors.PictureEdit();
            lblFoto1 = new DevExpress.XtraEditors.LabelControl();
            tlpFoto2 = new System.Windows.Forms.TableLayoutPanel();
            picFoto2 = new DevExpress.XtraEditors.PictureEdit();
            lblFoto2 = new DevExpress.XtraEditors.LabelControl();
            tlpFoto3 = new System.Windows.Forms.TableLayoutPanel();
            picFoto3 = new DevExpress.XtraEditors.PictureEdit();
            lblFoto3 = new DevExpress.XtraEditors.LabelControl();
            tlpFoto4 = new System.Windows.Forms.TableLayoutPanel();
            picFoto4 = new DevExpress.XtraEditors.PictureEdit();
            lblFoto4 = new DevExpress.XtraEditors.LabelControl();
            tlpFoto5 = new System.Windows.Forms.TableLayoutPanel();
            picFoto5 = new DevExpress.XtraEditors.PictureEdit();
            lblFoto5 = new DevExpress.XtraEditors.LabelControl();
            lblResumenFotos = new DevExpress.XtraEditors.LabelControl();
            tlpRaiz.SuspendLayout();
            tlpIzquierda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pic.Properties).BeginInit();
            tlpAcciones.SuspendLayout();
            flpMiniaturas.SuspendLayout();
            tlpFoto1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto1.Properties).BeginInit();
            tlpFoto2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto2.Properties).BeginInit();
            tlpFoto3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto3.Properties).BeginInit();
            tlpFoto4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto4.Properties).BeginInit();
            tlpFoto5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto5.Properties).BeginInit();
            SuspendLayout();
            // 
            // tlpRaiz
            // 
            tlpRaiz.ColumnCount = 2;
            tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 300F));
            tlpRaiz.Controls.Add(tlpIzquierda, 0, 0);
            tlpRaiz.Controls.Add(tlpAcciones, 1, 0);
            tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new System.Windows.Forms.Padding(12);
            tlpRaiz.RowCount = 1;
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.TabIndex = 0;
            // 
            // tlpIzquierda
            // 
            tlpIzquierda.ColumnCount = 1;
            tlpIzquierda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpIzquierda.Controls.Add(pic, 0, 0);
            tlpIzquierda.Controls.Add(flpMiniaturas, 0, 1);
            tlpIzquierda.Controls.Add(lblResumenFotos, 0, 2);
            tlpIzquierda.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpIzquierda.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            tlpIzquierda.Name = "tlpIzquierda";
            tlpIzquierda.RowCount = 3;
            tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpIzquierda.TabIndex = 0;
            // 
            // pic
            // 
            pic.Dock = System.Windows.Forms.DockStyle.Fill;
            pic.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            pic.Name = "pic";
            pic.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pic.Properties.NullText = "Sin foto";
            pic.Properties.ShowMenu = false;
            pic.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            pic.TabIndex = 0;
            pic.TabStop = false;
            // 
            // tlpAcciones
            // 
            tlpAcciones.ColumnCount = 1;
            tlpAcciones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpAcciones.Controls.Add(btnCargar, 0, 0);
            tlpAcciones.Controls.Add(btnPegar, 0, 1);
            tlpAcciones.Controls.Add(btnQuitar, 0, 2);
            tlpAcciones.Controls.Add(btnPrincipal, 0, 3);
            tlpAcciones.Controls.Add(btnVerGrande, 0, 4);
            tlpAcciones.Controls.Add(lblInfo, 0, 5);
            tlpAcciones.Controls.Add(btnCerrar, 0, 6);
            tlpAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpAcciones.Margin = new System.Windows.Forms.Padding(0);
            tlpAcciones.Name = "tlpAcciones";
            tlpAcciones.RowCount = 7;
            tlpAcciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAcciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAcciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAcciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAcciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAcciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpAcciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAcciones.TabIndex = 1;
            // 
            // btnCargar
            // 
            btnCargar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnCargar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            btnCargar.Name = "btnCargar";
            btnCargar.Size = new System.Drawing.Size(300, 42);
            btnCargar.TabIndex = 0;
            btnCargar.Text = "Cargar foto…";
            btnCargar.Click += btnCargar_Click;
            // 
            // btnPegar
            // 
            btnPegar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnPegar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            btnPegar.Name = "btnPegar";
            btnPegar.Size = new System.Drawing.Size(300, 42);
            btnPegar.TabIndex = 1;
            btnPegar.Text = "Pegar foto";
            btnPegar.Click += btnPegar_Click;
            // 
            // btnQuitar
            // 
            btnQuitar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnQuitar.Enabled = false;
            btnQuitar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            btnQuitar.Name = "btnQuitar";
            btnQuitar.Size = new System.Drawing.Size(300, 42);
            btnQuitar.TabIndex = 2;
            btnQuitar.Text = "Quitar esta foto";
            btnQuitar.Click += btnQuitar_Click;
            // 
            // btnPrincipal
            // 
            btnPrincipal.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnPrincipal.Enabled = false;
            btnPrincipal.Margin = new System.Windows.Forms.Padding(0, 16, 0, 8);
            btnPrincipal.Name = "btnPrincipal";
            btnPrincipal.Size = new System.Drawing.Size(300, 42);
            btnPrincipal.TabIndex = 3;
            btnPrincipal.Text = "★ Hacer principal";
            btnPrincipal.Click += btnPrincipal_Click;
            // 
            // btnVerGrande
            // 
            btnVerGrande.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnVerGrande.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            btnVerGrande.Name = "btnVerGrande";
            btnVerGrande.Size = new System.Drawing.Size(300, 42);
            btnVerGrande.TabIndex = 4;
            btnVerGrande.Text = "Ver fotos en grande";
            btnVerGrande.Click += btnVerGrande_Click;
            // 
            // lblInfo
            // 
            lblInfo.Appearance.Options.UseTextOptions = true;
            lblInfo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            lblInfo.Margin = new System.Windows.Forms.Padding(0, 8, 0, 8);
            lblInfo.Name = "lblInfo";
            lblInfo.TabIndex = 5;
            lblInfo.Text = "Hasta 5 fotos por artículo. Elija una miniatura y cárguela, péguela o quítela con los botones.\r\nLa ★ principal es la que se ve en las listas, en la cuadrícula y en el punto de venta.\r\nLos cambios se guardan de inmediato.";
            // 
            // btnCerrar
            // 
            btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnCerrar.Margin = new System.Windows.Forms.Padding(0);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(300, 42);
            btnCerrar.TabIndex = 6;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            // 
            // flpMiniaturas
            // 
            flpMiniaturas.AutoSize = true;
            flpMiniaturas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpMiniaturas.Controls.Add(tlpFoto1);
            flpMiniaturas.Controls.Add(tlpFoto2);
            flpMiniaturas.Controls.Add(tlpFoto3);
            flpMiniaturas.Controls.Add(tlpFoto4);
            flpMiniaturas.Controls.Add(tlpFoto5);
            flpMiniaturas.Dock = System.Windows.Forms.DockStyle.Fill;
            flpMiniaturas.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            flpMiniaturas.Name = "flpMiniaturas";
            flpMiniaturas.TabIndex = 1;
            // 
            // tlpFoto1
            // 
            tlpFoto1.AutoSize = true;
            tlpFoto1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFoto1.ColumnCount = 1;
            tlpFoto1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpFoto1.Controls.Add(picFoto1, 0, 0);
            tlpFoto1.Controls.Add(lblFoto1, 0, 1);
            tlpFoto1.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
            tlpFoto1.Name = "tlpFoto1";
            tlpFoto1.RowCount = 2;
            tlpFoto1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto1.TabIndex = 0;
            // 
            // picFoto1
            // 
            picFoto1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            picFoto1.Cursor = System.Windows.Forms.Cursors.Hand;
            picFoto1.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            picFoto1.Name = "picFoto1";
            picFoto1.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            picFoto1.Properties.NullText = " ";
            picFoto1.Properties.ShowMenu = false;
            picFoto1.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            picFoto1.Size = new System.Drawing.Size(88, 88);
            picFoto1.TabIndex = 0;
            picFoto1.TabStop = false;
            picFoto1.MouseUp += picFoto_MouseUp;
            // 
            // lblFoto1
            // 
            lblFoto1.Appearance.Options.UseTextOptions = true;
            lblFoto1.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblFoto1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblFoto1.Margin = new System.Windows.Forms.Padding(0);
            lblFoto1.Name = "lblFoto1";
            lblFoto1.Size = new System.Drawing.Size(92, 18);
            lblFoto1.TabIndex = 1;
            lblFoto1.Text = "Foto 1";
            // 
            // tlpFoto2
            // 
            tlpFoto2.AutoSize = true;
            tlpFoto2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFoto2.ColumnCount = 1;
            tlpFoto2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpFoto2.Controls.Add(picFoto2, 0, 0);
            tlpFoto2.Controls.Add(lblFoto2, 0, 1);
            tlpFoto2.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
            tlpFoto2.Name = "tlpFoto2";
            tlpFoto2.RowCount = 2;
            tlpFoto2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto2.TabIndex = 1;
            // 
            // picFoto2
            // 
            picFoto2.Anchor = System.Windows.Forms.AnchorStyles.Top;
            picFoto2.Cursor = System.Windows.Forms.Cursors.Hand;
            picFoto2.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            picFoto2.Name = "picFoto2";
            picFoto2.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            picFoto2.Properties.NullText = " ";
            picFoto2.Properties.ShowMenu = false;
            picFoto2.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            picFoto2.Size = new System.Drawing.Size(88, 88);
            picFoto2.TabIndex = 0;
            picFoto2.TabStop = false;
            picFoto2.MouseUp += picFoto_MouseUp;
            // 
            // lblFoto2
            // 
            lblFoto2.Appearance.Options.UseTextOptions = true;
            lblFoto2.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblFoto2.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblFoto2.Margin = new System.Windows.Forms.Padding(0);
            lblFoto2.Name = "lblFoto2";
            lblFoto2.Size = new System.Drawing.Size(92, 18);
            lblFoto2.TabIndex = 1;
            lblFoto2.Text = "Foto 2";
            // 
            // tlpFoto3
            // 
            tlpFoto3.AutoSize = true;
            tlpFoto3.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFoto3.ColumnCount = 1;
            tlpFoto3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpFoto3.Controls.Add(picFoto3, 0, 0);
            tlpFoto3.Controls.Add(lblFoto3, 0, 1);
            tlpFoto3.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
            tlpFoto3.Name = "tlpFoto3";
            tlpFoto3.RowCount = 2;
            tlpFoto3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto3.TabIndex = 2;
            // 
            // picFoto3
            // 
            picFoto3.Anchor = System.Windows.Forms.AnchorStyles.Top;
            picFoto3.Cursor = System.Windows.Forms.Cursors.Hand;
            picFoto3.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            picFoto3.Name = "picFoto3";
            picFoto3.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            picFoto3.Properties.NullText = " ";
            picFoto3.Properties.ShowMenu = false;
            picFoto3.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            picFoto3.Size = new System.Drawing.Size(88, 88);
            picFoto3.TabIndex = 0;
            picFoto3.TabStop = false;
            picFoto3.MouseUp += picFoto_MouseUp;
            // 
            // lblFoto3
            // 
            lblFoto3.Appearance.Options.UseTextOptions = true;
            lblFoto3.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblFoto3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblFoto3.Margin = new System.Windows.Forms.Padding(0);
            lblFoto3.Name = "lblFoto3";
            lblFoto3.Size = new System.Drawing.Size(92, 18);
            lblFoto3.TabIndex = 1;
            lblFoto3.Text = "Foto 3";
            // 
            // tlpFoto4
            // 
            tlpFoto4.AutoSize = true;
            tlpFoto4.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFoto4.ColumnCount = 1;
            tlpFoto4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpFoto4.Controls.Add(picFoto4, 0, 0);
            tlpFoto4.Controls.Add(lblFoto4, 0, 1);
            tlpFoto4.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
            tlpFoto4.Name = "tlpFoto4";
            tlpFoto4.RowCount = 2;
            tlpFoto4.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto4.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto4.TabIndex = 3;
            // 
            // picFoto4
            // 
            picFoto4.Anchor = System.Windows.Forms.AnchorStyles.Top;
            picFoto4.Cursor = System.Windows.Forms.Cursors.Hand;
            picFoto4.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            picFoto4.Name = "picFoto4";
            picFoto4.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            picFoto4.Properties.NullText = " ";
            picFoto4.Properties.ShowMenu = false;
            picFoto4.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            picFoto4.Size = new System.Drawing.Size(88, 88);
            picFoto4.TabIndex = 0;
            picFoto4.TabStop = false;
            picFoto4.MouseUp += picFoto_MouseUp;
            // 
            // lblFoto4
            // 
            lblFoto4.Appearance.Options.UseTextOptions = true;
            lblFoto4.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblFoto4.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblFoto4.Margin = new System.Windows.Forms.Padding(0);
            lblFoto4.Name = "lblFoto4";
            lblFoto4.Size = new System.Drawing.Size(92, 18);
            lblFoto4.TabIndex = 1;
            lblFoto4.Text = "Foto 4";
            // 
            // tlpFoto5
            // 
            tlpFoto5.AutoSize = true;
            tlpFoto5.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFoto5.ColumnCount = 1;
            tlpFoto5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpFoto5.Controls.Add(picFoto5, 0, 0);
            tlpFoto5.Controls.Add(lblFoto5, 0, 1);
            tlpFoto5.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
            tlpFoto5.Name = "tlpFoto5";
            tlpFoto5.RowCount = 2;
            tlpFoto5.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto5.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpFoto5.TabIndex = 4;
            // 
            // picFoto5
            // 
            picFoto5.Anchor = System.Windows.Forms.AnchorStyles.Top;
            picFoto5.Cursor = System.Windows.Forms.Cursors.Hand;
            picFoto5.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            picFoto5.Name = "picFoto5";
            picFoto5.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            picFoto5.Properties.NullText = " ";
            picFoto5.Properties.ShowMenu = false;
            picFoto5.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            picFoto5.Size = new System.Drawing.Size(88, 88);
            picFoto5.TabIndex = 0;
            picFoto5.TabStop = false;
            picFoto5.MouseUp += picFoto_MouseUp;
            // 
            // lblFoto5
            // 
            lblFoto5.Appearance.Options.UseTextOptions = true;
            lblFoto5.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblFoto5.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblFoto5.Margin = new System.Windows.Forms.Padding(0);
            lblFoto5.Name = "lblFoto5";
            lblFoto5.Size = new System.Drawing.Size(92, 18);
            lblFoto5.TabIndex = 1;
            lblFoto5.Text = "Foto 5";
            // 
            // lblResumenFotos
            // 
            lblResumenFotos.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblResumenFotos.Appearance.Options.UseTextOptions = true;
            lblResumenFotos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumenFotos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResumenFotos.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            lblResumenFotos.Name = "lblResumenFotos";
            lblResumenFotos.Size = new System.Drawing.Size(468, 18);
            lblResumenFotos.TabIndex = 2;
            lblResumenFotos.Text = "Foto 1 de 5";
            // 
            // FrmEditarFotosArticulo
            // 
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(824, 640);
            Controls.Add(tlpRaiz);
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(760, 560);
            Name = "FrmEditarFotosArticulo";
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Gestionar fotos del artículo";
            FormClosed += FrmEditarFotosArticulo_FormClosed;
            Load += FrmEditarFotosArticulo_Load;
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            tlpIzquierda.ResumeLayout(false);
            tlpIzquierda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pic.Properties).EndInit();
            tlpAcciones.ResumeLayout(false);
            tlpAcciones.PerformLayout();
            flpMiniaturas.ResumeLayout(false);
            flpMiniaturas.PerformLayout();
            tlpFoto1.ResumeLayout(false);
            tlpFoto1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto1.Properties).EndInit();
            tlpFoto2.ResumeLayout(false);
            tlpFoto2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto2.Properties).EndInit();
            tlpFoto3.ResumeLayout(false);
            tlpFoto3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto3.Properties).EndInit();
            tlpFoto4.ResumeLayout(false);
            tlpFoto4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto4.Properties).EndInit();
            tlpFoto5.ResumeLayout(false);
            tlpFoto5.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picFoto5.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private global::System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private global::System.Windows.Forms.TableLayoutPanel tlpIzquierda;
        private global::DevExpress.XtraEditors.PictureEdit pic;
        private global::System.Windows.Forms.TableLayoutPanel tlpAcciones;
        private global::DevExpress.XtraEditors.SimpleButton btnCargar;
        private global::DevExpress.XtraEditors.SimpleButton btnPegar;
        private global::DevExpress.XtraEditors.SimpleButton btnQuitar;
        private global::DevExpress.XtraEditors.SimpleButton btnPrincipal;
        private global::DevExpress.XtraEditors.SimpleButton btnVerGrande;
        private global::DevExpress.XtraEditors.LabelControl lblInfo;
        private global::DevExpress.XtraEditors.SimpleButton btnCerrar;
        private global::System.Windows.Forms.FlowLayoutPanel flpMiniaturas;
        private global::System.Windows.Forms.TableLayoutPanel tlpFoto1;
        private global::DevExpress.XtraEditors.PictureEdit picFoto1;
        private global::DevExpress.XtraEditors.LabelControl lblFoto1;
        private global::System.Windows.Forms.TableLayoutPanel tlpFoto2;
        private global::DevExpress.XtraEditors.PictureEdit picFoto2;
        private global::DevExpress.XtraEditors.LabelControl lblFoto2;
        private global::System.Windows.Forms.TableLayoutPanel tlpFoto3;
        private global::DevExpress.XtraEditors.PictureEdit picFoto3;
        private global::DevExpress.XtraEditors.LabelControl lblFoto3;
        private global::System.Windows.Forms.TableLayoutPanel tlpFoto4;
        private global::DevExpress.XtraEditors.PictureEdit picFoto4;
        private global::DevExpress.XtraEditors.LabelControl lblFoto4;
        private global::System.Windows.Forms.TableLayoutPanel tlpFoto5;
        private global::DevExpress.XtraEditors.PictureEdit picFoto5;
        private global::DevExpress.XtraEditors.LabelControl lblFoto5;
        private global::DevExpress.XtraEditors.LabelControl lblResumenFotos;
    }
}
