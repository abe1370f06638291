namespace IxriZo.Produccion
{
    partial class FrmImportarRecetasPT
    {
        /// <summary>Variable del diseñador requerida.</summary>
        private System.ComponentModel.IContainer components = null;

        #region Código generado por el Diseñador de Windows Forms

        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private DevExpress.XtraEditors.LabelControl lblInstruccion;
        private System.Windows.Forms.FlowLayoutPanel flpEstados;
        private DevExpress.XtraEditors.LabelControl lblTodas;
        private DevExpress.XtraEditors.LabelControl lblSinReceta;
        private DevExpress.XtraEditors.LabelControl lblDistintas;
        private DevExpress.XtraEditors.LabelControl lblCoinciden;
        private DevExpress.XtraEditors.LabelControl lblSinComponentes;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
        private DevExpress.XtraGrid.GridControl gridPropuestas;
        private DevExpress.XtraGrid.Views.Grid.GridView viewPropuestas;
        private DevExpress.XtraGrid.Columns.GridColumn colImportar;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repoImportar;
        private DevExpress.XtraGrid.Columns.GridColumn colClave;
        private DevExpress.XtraGrid.Columns.GridColumn colProducto;
        private DevExpress.XtraGrid.Columns.GridColumn colEstado;
        private DevExpress.XtraGrid.Columns.GridColumn colRenglones;
        private DevExpress.XtraGrid.Columns.GridColumn colRecetaActual;
        private DevExpress.XtraGrid.Columns.GridColumn colQueSeHara;
        private DevExpress.XtraGrid.Columns.GridColumn colAvisos;
        private DevExpress.XtraGrid.Columns.GridColumn colResultado;
        private DevExpress.XtraEditors.LabelControl lblDetalle;
        private DevExpress.XtraGrid.GridControl gridLineas;
        private DevExpress.XtraGrid.Views.Grid.GridView viewLineas;
        private DevExpress.XtraGrid.Columns.GridColumn colTipo;
        private DevExpress.XtraGrid.Columns.GridColumn colClaveInsumo;
        private DevExpress.XtraGrid.Columns.GridColumn colInsumo;
        private DevExpress.XtraGrid.Columns.GridColumn colCantidad;
        private DevExpress.XtraGrid.Columns.GridColumn colMerma;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnImportar;
        private DevExpress.XtraEditors.SimpleButton btnDesmarcar;
        private DevExpress.XtraEditors.SimpleButton btnMarcarSinReceta;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.LabelControl lblAvance;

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

        private void InitializeComponent()
        {
            lblTitulo = new DevExpress.XtraEditors.LabelControl();
            lblInstruccion = new DevExpress.XtraEditors.LabelControl();
            flpEstados = new System.Windows.Forms.FlowLayoutPanel();
            lblTodas = new DevExpress.XtraEditors.LabelControl();
            lblSinReceta = new DevExpress.XtraEditors.LabelControl();
            lblDistintas = new DevExpress.XtraEditors.LabelControl();
            lblCoinciden = new DevExpress.XtraEditors.LabelControl();
            lblSinComponentes = new DevExpress.XtraEditors.LabelControl();
            tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            gridPropuestas = new DevExpress.XtraGrid.GridControl();
            viewPropuestas = new DevExpress.XtraGrid.Views.Grid.GridView();
            colImportar = new DevExpress.XtraGrid.Columns.GridColumn();
            repoImportar = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            colClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colProducto = new DevExpress.XtraGrid.Columns.GridColumn();
            colEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            colRenglones = new DevExpress.XtraGrid.Columns.GridColumn();
            colRecetaActual = new DevExpress.XtraGrid.Columns.GridColumn();
            colQueSeHara = new DevExpress.XtraGrid.Columns.GridColumn();
            colAvisos = new DevExpress.XtraGrid.Columns.GridColumn();
            colResultado = new DevExpress.XtraGrid.Columns.GridColumn();
            lblDetalle = new DevExpress.XtraEditors.LabelControl();
            gridLineas = new DevExpress.XtraGrid.GridControl();
            viewLineas = new DevExpress.XtraGrid.Views.Grid.GridView();
            colTipo = new DevExpress.XtraGrid.Columns.GridColumn();
            colClaveInsumo = new DevExpress.XtraGrid.Columns.GridColumn();
            colInsumo = new DevExpress.XtraGrid.Columns.GridColumn();
            colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colMerma = new DevExpress.XtraGrid.Columns.GridColumn();
            flpPie = new System.Windows.Forms.FlowLayoutPanel();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            btnImportar = new DevExpress.XtraEditors.SimpleButton();
            btnDesmarcar = new DevExpress.XtraEditors.SimpleButton();
            btnMarcarSinReceta = new DevExpress.XtraEditors.SimpleButton();
            btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            lblAvance = new DevExpress.XtraEditors.LabelControl();
            flpEstados.SuspendLayout();
            tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridPropuestas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewPropuestas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)repoImportar).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridLineas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewLineas).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            // 
            // lblTitulo
            // 
            lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Padding = new System.Windows.Forms.Padding(10, 10, 10, 2);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Importar recetas de productos terminados";
            // 
            // lblInstruccion
            // 
            lblInstruccion.Appearance.Options.UseTextOptions = true;
            lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblInstruccion.Dock = System.Windows.Forms.DockStyle.Top;
            lblInstruccion.Name = "lblInstruccion";
            lblInstruccion.Padding = new System.Windows.Forms.Padding(10, 2, 10, 6);
            lblInstruccion.TabIndex = 1;
            lblInstruccion.Text = "Arma la receta de producción de cada artículo activo marcado «Es producto terminado», con los componentes de su ficha: la cantidad por pieza, rendimiento 1 y sin merma. La receta que ya existe y es distinta no se marca sola; si se marca, se guarda como versión nueva y la anterior se conserva. Elija un renglón para ver lo que llevará la receta.";
            // 
            // flpEstados
            // 
            flpEstados.AutoSize = true;
            flpEstados.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpEstados.Controls.Add(lblTodas);
            flpEstados.Controls.Add(lblSinReceta);
            flpEstados.Controls.Add(lblDistintas);
            flpEstados.Controls.Add(lblCoinciden);
            flpEstados.Controls.Add(lblSinComponentes);
            flpEstados.Dock = System.Windows.Forms.DockStyle.Top;
            flpEstados.Name = "flpEstados";
            flpEstados.Padding = new System.Windows.Forms.Padding(8, 2, 8, 6);
            flpEstados.TabIndex = 2;
            // 
            // lblTodas
            // 
            lblTodas.Cursor = System.Windows.Forms.Cursors.Hand;
            lblTodas.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            lblTodas.Name = "lblTodas";
            lblTodas.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblTodas.TabIndex = 0;
            lblTodas.Text = "Todos";
            lblTodas.Click += lblEstado_Click;
            // 
            // lblSinReceta
            // 
            lblSinReceta.Cursor = System.Windows.Forms.Cursors.Hand;
            lblSinReceta.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            lblSinReceta.Name = "lblSinReceta";
            lblSinReceta.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblSinReceta.TabIndex = 1;
            lblSinReceta.Text = "Sin receta";
            lblSinReceta.Click += lblEstado_Click;
            // 
            // lblDistintas
            // 
            lblDistintas.Cursor = System.Windows.Forms.Cursors.Hand;
            lblDistintas.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            lblDistintas.Name = "lblDistintas";
            lblDistintas.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblDistintas.TabIndex = 2;
            lblDistintas.Text = "Distintas a la ficha";
            lblDistintas.Click += lblEstado_Click;
            // 
            // lblCoinciden
            // 
            lblCoinciden.Cursor = System.Windows.Forms.Cursors.Hand;
            lblCoinciden.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            lblCoinciden.Name = "lblCoinciden";
            lblCoinciden.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblCoinciden.TabIndex = 3;
            lblCoinciden.Text = "Ya coinciden";
            lblCoinciden.Click += lblEstado_Click;
            // 
            // lblSinComponentes
            // 
            lblSinComponentes.Cursor = System.Windows.Forms.Cursors.Hand;
            lblSinComponentes.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            lblSinComponentes.Name = "lblSinComponentes";
            lblSinComponentes.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblSinComponentes.TabIndex = 4;
            lblSinComponentes.Text = "Sin componentes";
            lblSinComponentes.Click += lblEstado_Click;
            // 
            // tlpCuerpo
            // 
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCuerpo.Controls.Add(gridPropuestas, 0, 0);
            tlpCuerpo.Controls.Add(lblDetalle, 0, 1);
            tlpCuerpo.Controls.Add(gridLineas, 0, 2);
            tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            tlpCuerpo.RowCount = 3;
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 60F));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 40F));
            tlpCuerpo.TabIndex = 3;
            // 
            // gridPropuestas
            // 
            gridPropuestas.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPropuestas.MainView = viewPropuestas;
            gridPropuestas.Name = "gridPropuestas";
            gridPropuestas.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] { repoImportar });
            gridPropuestas.TabIndex = 0;
            gridPropuestas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewPropuestas });
            // 
            // viewPropuestas
            // 
            viewPropuestas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colImportar, colClave, colProducto, colEstado, colRenglones, colRecetaActual, colQueSeHara, colAvisos, colResultado });
            viewPropuestas.GridControl = gridPropuestas;
            viewPropuestas.Name = "viewPropuestas";
            viewPropuestas.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewPropuestas.OptionsView.ShowGroupPanel = false;
            viewPropuestas.OptionsView.ShowIndicator = false;
            viewPropuestas.FocusedRowChanged += viewPropuestas_FocusedRowChanged;
            viewPropuestas.ShowingEditor += viewPropuestas_ShowingEditor;
            viewPropuestas.CellValueChanged += viewPropuestas_CellValueChanged;
            viewPropuestas.RowCellStyle += viewPropuestas_RowCellStyle;
            viewPropuestas.CustomDrawEmptyForeground += viewPropuestas_CustomDrawEmptyForeground;
            viewPropuestas.ColumnFilterChanged += viewPropuestas_ColumnFilterChanged;
            // 
            // colImportar
            // 
            colImportar.Caption = "Importar";
            colImportar.ColumnEdit = repoImportar;
            colImportar.FieldName = "Importar";
            colImportar.Name = "colImportar";
            colImportar.OptionsColumn.FixedWidth = true;
            colImportar.Visible = true;
            colImportar.VisibleIndex = 0;
            colImportar.Width = 64;
            // 
            // repoImportar
            // 
            repoImportar.AutoHeight = false;
            repoImportar.Name = "repoImportar";
            repoImportar.EditValueChanged += repoImportar_EditValueChanged;
            // 
            // colClave
            // 
            colClave.Caption = "Clave";
            colClave.FieldName = "Clave";
            colClave.Name = "colClave";
            colClave.OptionsColumn.AllowEdit = false;
            colClave.Visible = true;
            colClave.VisibleIndex = 1;
            colClave.Width = 90;
            // 
            // colProducto
            // 
            colProducto.Caption = "Producto terminado";
            colProducto.FieldName = "Producto";
            colProducto.Name = "colProducto";
            colProducto.OptionsColumn.AllowEdit = false;
            colProducto.Visible = true;
            colProducto.VisibleIndex = 2;
            colProducto.Width = 200;
            // 
            // colEstado
            // 
            colEstado.Caption = "Estado";
            colEstado.FieldName = "Estado";
            colEstado.Name = "colEstado";
            colEstado.OptionsColumn.AllowEdit = false;
            colEstado.Visible = true;
            colEstado.VisibleIndex = 3;
            colEstado.Width = 120;
            // 
            // colRenglones
            // 
            colRenglones.Caption = "Renglones";
            colRenglones.FieldName = "Renglones";
            colRenglones.Name = "colRenglones";
            colRenglones.OptionsColumn.AllowEdit = false;
            colRenglones.Visible = true;
            colRenglones.VisibleIndex = 4;
            colRenglones.Width = 70;
            // 
            // colRecetaActual
            // 
            colRecetaActual.Caption = "Receta actual";
            colRecetaActual.FieldName = "RecetaActual";
            colRecetaActual.Name = "colRecetaActual";
            colRecetaActual.OptionsColumn.AllowEdit = false;
            colRecetaActual.Visible = true;
            colRecetaActual.VisibleIndex = 5;
            colRecetaActual.Width = 90;
            // 
            // colQueSeHara
            // 
            colQueSeHara.Caption = "Qué se hará";
            colQueSeHara.FieldName = "QueSeHara";
            colQueSeHara.Name = "colQueSeHara";
            colQueSeHara.OptionsColumn.AllowEdit = false;
            colQueSeHara.Visible = true;
            colQueSeHara.VisibleIndex = 6;
            colQueSeHara.Width = 320;
            // 
            // colAvisos
            // 
            colAvisos.Caption = "Avisos";
            colAvisos.FieldName = "Avisos";
            colAvisos.Name = "colAvisos";
            colAvisos.OptionsColumn.AllowEdit = false;
            colAvisos.Visible = true;
            colAvisos.VisibleIndex = 7;
            colAvisos.Width = 220;
            // 
            // colResultado
            // 
            colResultado.Caption = "Resultado";
            colResultado.FieldName = "Resultado";
            colResultado.Name = "colResultado";
            colResultado.OptionsColumn.AllowEdit = false;
            colResultado.Visible = true;
            colResultado.VisibleIndex = 8;
            colResultado.Width = 200;
            // 
            // lblDetalle
            // 
            lblDetalle.Appearance.Options.UseTextOptions = true;
            lblDetalle.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblDetalle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            lblDetalle.Name = "lblDetalle";
            lblDetalle.Padding = new System.Windows.Forms.Padding(4, 6, 4, 6);
            lblDetalle.TabIndex = 1;
            lblDetalle.Text = "Elija un producto para ver lo que llevará su receta.";
            // 
            // gridLineas
            // 
            gridLineas.Dock = System.Windows.Forms.DockStyle.Fill;
            gridLineas.MainView = viewLineas;
            gridLineas.Name = "gridLineas";
            gridLineas.TabIndex = 2;
            gridLineas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewLineas });
            // 
            // viewLineas
            // 
            viewLineas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colTipo, colClaveInsumo, colInsumo, colCantidad, colMerma });
            viewLineas.GridControl = gridLineas;
            viewLineas.Name = "viewLineas";
            viewLineas.OptionsBehavior.Editable = false;
            viewLineas.OptionsView.ShowGroupPanel = false;
            viewLineas.OptionsView.ShowIndicator = false;
            // 
            // colTipo
            // 
            colTipo.Caption = "Tipo";
            colTipo.FieldName = "Tipo";
            colTipo.Name = "colTipo";
            colTipo.Visible = true;
            colTipo.VisibleIndex = 0;
            colTipo.Width = 80;
            // 
            // colClaveInsumo
            // 
            colClaveInsumo.Caption = "Clave";
            colClaveInsumo.FieldName = "Clave";
            colClaveInsumo.Name = "colClaveInsumo";
            colClaveInsumo.Visible = true;
            colClaveInsumo.VisibleIndex = 1;
            colClaveInsumo.Width = 90;
            // 
            // colInsumo
            // 
            colInsumo.Caption = "Insumo o sub-receta";
            colInsumo.FieldName = "Insumo";
            colInsumo.Name = "colInsumo";
            colInsumo.Visible = true;
            colInsumo.VisibleIndex = 2;
            colInsumo.Width = 260;
            // 
            // colCantidad
            // 
            colCantidad.Caption = "Cantidad (por rendimiento)";
            colCantidad.FieldName = "Cantidad";
            colCantidad.Name = "colCantidad";
            colCantidad.Visible = true;
            colCantidad.VisibleIndex = 3;
            colCantidad.Width = 130;
            // 
            // colMerma
            // 
            colMerma.Caption = "% Merma";
            colMerma.FieldName = "Merma";
            colMerma.Name = "colMerma";
            colMerma.Visible = true;
            colMerma.VisibleIndex = 4;
            colMerma.Width = 80;
            // 
            // flpPie
            // 
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCerrar);
            flpPie.Controls.Add(btnImportar);
            flpPie.Controls.Add(btnDesmarcar);
            flpPie.Controls.Add(btnMarcarSinReceta);
            flpPie.Controls.Add(btnConsultar);
            flpPie.Controls.Add(lblAvance);
            flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new System.Windows.Forms.Padding(6);
            flpPie.TabIndex = 4;
            // 
            // btnCerrar
            // 
            btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(90, 30);
            btnCerrar.TabIndex = 5;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            // 
            // btnImportar
            // 
            btnImportar.Margin = new System.Windows.Forms.Padding(3, 3, 12, 3);
            btnImportar.Name = "btnImportar";
            btnImportar.Size = new System.Drawing.Size(190, 30);
            btnImportar.TabIndex = 4;
            btnImportar.Text = "Importar recetas marcadas";
            btnImportar.Click += btnImportar_Click;
            // 
            // btnDesmarcar
            // 
            btnDesmarcar.Name = "btnDesmarcar";
            btnDesmarcar.Size = new System.Drawing.Size(120, 30);
            btnDesmarcar.TabIndex = 3;
            btnDesmarcar.Text = "Desmarcar todo";
            btnDesmarcar.Click += btnDesmarcar_Click;
            // 
            // btnMarcarSinReceta
            // 
            btnMarcarSinReceta.Name = "btnMarcarSinReceta";
            btnMarcarSinReceta.Size = new System.Drawing.Size(190, 30);
            btnMarcarSinReceta.TabIndex = 2;
            btnMarcarSinReceta.Text = "Marcar las que no tienen receta";
            btnMarcarSinReceta.Click += btnMarcarSinReceta_Click;
            // 
            // btnConsultar
            // 
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(130, 30);
            btnConsultar.TabIndex = 1;
            btnConsultar.Text = "Volver a consultar";
            btnConsultar.Click += btnConsultar_Click;
            // 
            // lblAvance
            // 
            lblAvance.Margin = new System.Windows.Forms.Padding(3, 9, 12, 3);
            lblAvance.Name = "lblAvance";
            lblAvance.TabIndex = 0;
            lblAvance.Visible = false;
            // 
            // FrmImportarRecetasPT
            // 
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(1000, 620);
            Controls.Add(tlpCuerpo);
            Controls.Add(flpEstados);
            Controls.Add(lblInstruccion);
            Controls.Add(lblTitulo);
            Controls.Add(flpPie);
            Name = "FrmImportarRecetasPT";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Importar recetas de productos terminados";
            FormClosing += FrmImportarRecetasPT_FormClosing;
            Load += FrmImportarRecetasPT_Load;
            flpEstados.ResumeLayout(false);
            flpEstados.PerformLayout();
            tlpCuerpo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridPropuestas).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewPropuestas).EndInit();
            ((System.ComponentModel.ISupportInitialize)repoImportar).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridLineas).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewLineas).EndInit();
            flpPie.ResumeLayout(false);
            flpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
