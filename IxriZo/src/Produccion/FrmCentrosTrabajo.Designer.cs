namespace IxriZo.Produccion
{
   partial class FrmCentrosTrabajo
   {
      /// <summary>
      /// Variable del diseñador necesaria.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      /// <summary>
      /// Limpiar los recursos que se estén usando.
      /// </summary>
      /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      #region Código generado por el Diseñador de Windows Forms

      /// <summary>
      /// Método necesario para admitir el Diseñador. No se puede modificar
      /// el contenido de este método con el editor de código.
      /// </summary>
      private void InitializeComponent()
      {
         _grid = new System.Windows.Forms.DataGridView();
         _lblEstado = new DevExpress.XtraEditors.LabelControl();
         _flpCaptura = new System.Windows.Forms.FlowLayoutPanel();
         _tlpCeldaClave = new System.Windows.Forms.TableLayoutPanel();
         _lblClave = new DevExpress.XtraEditors.LabelControl();
         _txtClave = new DevExpress.XtraEditors.TextEdit();
         _tlpCdaldaZambre = new System.Windows.Forms.TableLayoutPanel();
         _lblNombre = new DevExpress.XtraEditors.LabelControl();
         _txtNombre = new DevExpress.XtraEditors.TextEdit();
         _tlpCeldaCosto = new System.Windows.Forms.TableLayoutPanel();
         _lblCosto = new DevExpress.XtraEditors.LabelControl();
         _spnCosto = new DevExpress.XtraEditors.SpinEdit();
         _chkActivo = new DevExpress.XtraEditors.CheckEdit();
         _flpBotones = new System.Windows.Forms.FlowLayoutPanel();
         _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
         _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
         _btnNuevo = new DevExpress.XtraEditors.SimpleButton();
         ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
         _flpCaptura.SuspendLayout();
         _tlpCeldaClave.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)_txtClave.Properties).BeginInit();
         _tlpCdaldaZambre.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
         _tlpCeldaCosto.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)_spnCosto.Properties).BeginInit();
         ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
         _flpBotones.SuspendLayout();
         SuspendLayout();
         // 
         // _grid
         // 
         _grid.AllowUserToAddRows = false;
         _grid.AllowUserToDeleteRows = false;
         _grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
         _grid.Dock = System.Windows.Forms.DockStyle.Fill;
         _grid.MultiSelect = false;
         _grid.Name = "_grid";
         _grid.ReadOnly = true;
         _grid.RowHeadersVisible = false;
         _grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
         _grid.Size = new System.Drawing.Size(616, 290);
         _grid.TabIndex = 0;
         _grid.DataBindingComplete += Grid_DataBindingComplete;
         _grid.SelectionChanged += Grid_SelectionChanged;
         // 
         // _lblEstado
         // 
         _lblEstado.Appearance.Options.UseTextOptions = true;
         _lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
         _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
         _lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
         _lblEstado.Name = "_lblEstado";
         _lblEstado.Padding = new System.Windows.Forms.Padding(2, 6, 2, 2);
         _lblEstado.Size = new System.Drawing.Size(616, 22);
         _lblEstado.TabIndex = 1;
         _lblEstado.Text = TextoEstadoInicial;
         // 
         // _flpCaptura
         // 
         _flpCaptura.AutoSize = true;
         _flpCaptura.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
         _flpCaptura.Controls.Add(_tlpCeldaClave);
         _flpCaptura.Controls.Add(_tlpCdaldaZambre);
         _flpCaptura.Controls.Add(_tlpCeldaCosto);
         _flpCaptura.Controls.Add(_chkActivo);
         _flpCaptura.Dock = System.Windows.Forms.DockStyle.Bottom;
         _flpCaptura.Name = "_flpCaptura";
         _flpCaptura.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
         _flpCaptura.TabIndex = 2;
         // 
         // _tlpCeldaClave
         // 
         _tlpCeldaClave.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _tlpCeldaClave.AutoSize = true;
         _tlpCeldaClave.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
         _tlpCeldaClave.ColumnCount = 2;
         _tlpCeldaClave.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
         _tlpCeldaClave.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
         _tlpCeldaClave.Controls.Add(_lblClave, 0, 0);
         _tlpCeldaClave.Controls.Add(_txtClave, 1, 0);
         _tlpCeldaClave.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
         _tlpCeldaClave.Name = "_tlpCeldaClave";
         _tlpCeldaClave.RowCount = 1;
         _tlpCeldaClave.RowStyles.Add(new System.Windows.Forms.RowStyle());
         _tlpCeldaClave.TabIndex = 0;
         // 
         // _lblClave
         // 
         _lblClave.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _lblClave.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
         _lblClave.Name = "_lblClave";
         _lblClave.TabIndex = 0;
         _lblClave.Text = "Clave:";
         // 
         // _txtClave
         // 
         _txtClave.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _txtClave.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
         _txtClave.Name = "_txtClave";
         _txtClave.Size = new System.Drawing.Size(120, 20);
         _txtClave.TabIndex = 1;
         // 
         // _tlpCdaldaZambre
         // 
         _tlpCdaldaZambre.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _tlpCdaldaZambre.AutoSize = true;
         _tlpCdaldaZambre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
         _tlpCdaldaZambre.ColumnCount = 2;
         _tlpCdaldaZambre.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
         _tlpCdaldaZambre.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
         _tlpCdaldaZambre.Controls.Add(_lblNombre, 0, 0);
         _tlpCdaldaZambre.Controls.Add(_txtNombre, 1, 0);
         _tlpCdaldaZambre.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
         _tlpCdaldaZambre.Name = "_tlpCdaldaZambre";
         _tlpCdaldaZambre.RowCount = 1;
         _tlpCdaldaZambre.RowStyles.Add(new System.Windows.Forms.RowStyle());
         _tlpCdaldaZambre.TabIndex = 1;
         // 
         // _lblNombre
         // 
         _lblNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _lblNombre.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
         _lblNombre.Name = "_lblNombre";
         _lblNombre.TabIndex = 0;
         _lblNombre.Text = "Nombre:";
         // 
         // _txtNombre
         // 
         _txtNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _txtNombre.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
         _txtNombre.Name = "_txtNombre";
         _txtNombre.Size = new System.Drawing.Size(240, 20);
         _txtNombre.TabIndex = 1;
         // 
         // _tlpCeldaCosto
         // 
         _tlpCeldaCosto.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _tlpCeldaCosto.AutoSize = true;
         _tlpCeldaCosto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
         _tlpCeldaCosto.ColumnCount = 2;
         _tlpCeldaCosto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
         _tlpCeldaCosto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
         _tlpCeldaCosto.Controls.Add(_lblCosto, 0, 0);
         _tlpCeldaCosto.Controls.Add(_spnCosto, 1, 0);
         _tlpCeldaCosto.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
         _tlpCeldaCosto.Name = "_tlpCeldaCosto";
         _tlpCeldaCosto.RowCount = 1;
         _tlpCeldaCosto.RowStyles.Add(new System.Windows.Forms.RowStyle());
         _tlpCeldaCosto.TabIndex = 2;
         // 
         // _lblCosto
         // 
         _lblCosto.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _lblCosto.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
         _lblCosto.Name = "_lblCosto";
         _lblCosto.TabIndex = 0;
         _lblCosto.Text = "Costo por hora:";
         // 
         // _spnCosto
         // 
         _spnCosto.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _spnCosto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
         _spnCosto.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
         _spnCosto.Name = "_spnCosto";
         _spnCosto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
         _spnCosto.Properties.Mask.EditMask = "n4";
         _spnCosto.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
         _spnCosto.Size = new System.Drawing.Size(110, 20);
         _spnCosto.TabIndex = 1;
         // 
         // _chkActivo
         // 
         _chkActivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
         _chkActivo.EditValue = true;
         _chkActivo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
         _chkActivo.Name = "_chkActivo";
         _chkActivo.Properties.Caption = "Activo";
         _chkActivo.Size = new System.Drawing.Size(80, 20);
         _chkActivo.TabIndex = 3;
         // 
         // _flpBotones
         // 
         _flpBotones.AutoSize = true;
         _flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
         _flpBotones.Controls.Add(_btnCerrar);
         _flpBotones.Controls.Add(_btnGuardar);
         _flpBotones.Controls.Add(_btnNuevo);
         _flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
         _flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
         _flpBotones.Name = "_flpBotones";
         _flpBotones.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
         _flpBotones.TabIndex = 3;
         // 
         // _btnCerrar
         // 
         _btnCerrar.Name = "_btnCerrar";
         _btnCerrar.Size = new System.Drawing.Size(100, 30);
         _btnCerrar.TabIndex = 2;
         _btnCerrar.Text = "Cerrar";
         _btnCerrar.Click += BtnCerrar_Click;
         // 
         // _btnGuardar
         // 
         _btnGuardar.Name = "_btnGuardar";
         _btnGuardar.Size = new System.Drawing.Size(100, 30);
         _btnGuardar.TabIndex = 1;
         _btnGuardar.Text = "Guardar";
         _btnGuardar.Click += BtnGuardar_Click;
         // 
         // _btnNuevo
         // 
         _btnNuevo.Name = "_btnNuevo";
         _btnNuevo.Size = new System.Drawing.Size(100, 30);
         _btnNuevo.TabIndex = 0;
         _btnNuevo.Text = "Nuevo";
         _btnNuevo.Click += BtnNuevo_Click;
         // 
         // FrmCentrosTrabajo
         // 
         ClientSize = new System.Drawing.Size(640, 460);
         Controls.Add(_grid);
         Controls.Add(_lblEstado);
         Controls.Add(_flpCaptura);
         Controls.Add(_flpBotones);
         Name = "FrmCentrosTrabajo";
         Padding = new System.Windows.Forms.Padding(12, 12, 12, 10);
         StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
         Text = "Centros de trabajo";
         Load += FrmCentrosTrabajo_Load;
         ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
         _flpCaptura.ResumeLayout(false);
         _flpCaptura.PerformLayout();
         _tlpCeldaClave.ResumeLayout(false);
         _tlpCeldaClave.PerformLayout();
         ((System.ComponentModel.ISupportInitialize)_txtClave.Properties).EndInit();
         _tlpCdaldaZambre.ResumeLayout(false);
         _tlpCdaldaZambre.PerformLayout();
         ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
         _tlpCeldaCosto.ResumeLayout(false);
         _tlpCeldaCosto.PerformLayout();
         ((System.ComponentModel.ISupportInitialize)_spnCosto.Properties).EndInit();
         ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
         _flpBotones.ResumeLayout(false);
         _flpBotones.PerformLayout();
         ResumeLayout(false);
         PerformLayout();
      }

      #endregion

      private System.Windows.Forms.DataGridView _grid;
      private DevExpress.XtraEditors.LabelControl _lblEstado;
      private System.Windows.Forms.FlowLayoutPanel _flpCaptura;
      private System.Windows.Forms.TableLayoutPanel _tlpCeldaClave;
      private DevExpress.XtraEditors.LabelControl _lblClave;
      private DevExpress.XtraEditors.TextEdit _txtClave;
      private System.Windows.Forms.TableLayoutPanel _tlpCdaldaZambre;
      private DevExpress.XtraEditors.LabelControl _lblNombre;
      private DevExpress.XtraEditors.TextEdit _txtNombre;
      private System.Windows.Forms.TableLayoutPanel _tlpCeldaCosto;
      private DevExpress.XtraEditors.LabelControl _lblCosto;
      private DevExpress.XtraEditors.SpinEdit _spnCosto;
      private DevExpress.XtraEditors.CheckEdit _chkActivo;
      private System.Windows.Forms.FlowLayoutPanel _flpBotones;
      private DevExpress.XtraEditors.SimpleButton _btnCerrar;
      private DevExpress.XtraEditors.SimpleButton _btnGuardar;
      private DevExpress.XtraEditors.SimpleButton _btnNuevo;
   }
}
