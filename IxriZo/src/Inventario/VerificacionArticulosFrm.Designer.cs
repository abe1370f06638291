using System;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Inventario
{
    partial class VerificacionArticulosFrm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaAlmacen;
        private LabelControl lblAlmacen;
        private LookUpEdit luAlmacen;
        private CheckEdit chkSoloDif;
        private SimpleButton btnVerificar;
        private SimpleButton btnAplicar;
        private SimpleButton btnSaldoIni;
        private SimpleButton btnReFechar;
        private LabelControl lblResumen;

        private GridControl grid;
        private GridView view;
        private GridColumn colClave;
        private GridColumn colDescripcion;
        private GridColumn colAlmacen;
        private GridColumn colTalla;
        private GridColumn colExistSistema;
        private GridColumn colExistRecalc;
        private GridColumn colDiferencia;
        private GridColumn colAuxSistema;
        private GridColumn colAuxRecalc;
        private GridColumn colDiferenciaAux;
        private GridColumn colTieneMovs;

        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaAlmacen = new System.Windows.Forms.TableLayoutPanel();
            this.lblAlmacen = new DevExpress.XtraEditors.LabelControl();
            this.luAlmacen = new DevExpress.XtraEditors.LookUpEdit();
            this.chkSoloDif = new DevExpress.XtraEditors.CheckEdit();
            this.btnVerificar = new DevExpress.XtraEditors.SimpleButton();
            this.btnAplicar = new DevExpress.XtraEditors.SimpleButton();
            this.btnSaldoIni = new DevExpress.XtraEditors.SimpleButton();
            this.btnReFechar = new DevExpress.XtraEditors.SimpleButton();
            this.lblResumen = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colClave = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colDescripcion = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colAlmacen = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colTalla = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colExistSistema = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colExistRecalc = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colDiferencia = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colAuxSistema = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colAuxRecalc = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colDiferenciaAux = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colTieneMovs = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpFiltros.SuspendLayout();
            this.tlpCeldaAlmacen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.luAlmacen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSoloDif.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.SuspendLayout();
            // 
            // flpFiltros
            // 
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpCeldaAlmacen);
            this.flpFiltros.Controls.Add(this.chkSoloDif);
            this.flpFiltros.Controls.Add(this.btnVerificar);
            this.flpFiltros.Controls.Add(this.btnAplicar);
            this.flpFiltros.Controls.Add(this.btnSaldoIni);
            this.flpFiltros.Controls.Add(this.btnReFechar);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 6, 6, 4);
            this.flpFiltros.TabIndex = 0;
            // 
            // tlpCeldaAlmacen
            // 
            // La etiqueta y el desplegable van por dentro de su propia celda en vez de ir
            // sueltos: así quedan alineados entre sí sin importar a qué altura caigan en la
            // línea de filtros (que se parte en dos cuando la ventana se estrecha), y se
            // pueden mover o achicar los dos a la vez moviendo esta celda.
            this.tlpCeldaAlmacen.AutoSize = true;
            this.tlpCeldaAlmacen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaAlmacen.ColumnCount = 2;
            this.tlpCeldaAlmacen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmacen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmacen.Controls.Add(this.lblAlmacen, 0, 0);
            this.tlpCeldaAlmacen.Controls.Add(this.luAlmacen, 1, 0);
            this.tlpCeldaAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 16, 3);
            this.tlpCeldaAlmacen.Name = "tlpCeldaAlmacen";
            this.tlpCeldaAlmacen.RowCount = 1;
            this.tlpCeldaAlmacen.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmacen.TabIndex = 0;
            // 
            // lblAlmacen
            // 
            this.lblAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblAlmacen.Name = "lblAlmacen";
            this.lblAlmacen.TabIndex = 0;
            this.lblAlmacen.Text = "Almacén:";
            // 
            // luAlmacen
            // 
            this.luAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.luAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.luAlmacen.Name = "luAlmacen";
            this.luAlmacen.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo));
            this.luAlmacen.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén", 200)});
            this.luAlmacen.Properties.DisplayMember = "Nombre";
            this.luAlmacen.Properties.NullText = "(Todos los almacenes)";
            this.luAlmacen.Properties.PopupWidth = 260;
            this.luAlmacen.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            this.luAlmacen.Properties.ValueMember = "IdAlmacen";
            this.luAlmacen.Size = new System.Drawing.Size(200, 20);
            this.luAlmacen.TabIndex = 1;
            this.luAlmacen.EditValueChanged += new System.EventHandler(this.luAlmacen_EditValueChanged);
            // 
            // chkSoloDif
            // 
            this.chkSoloDif.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkSoloDif.Margin = new System.Windows.Forms.Padding(0, 3, 16, 3);
            this.chkSoloDif.Name = "chkSoloDif";
            this.chkSoloDif.Properties.Caption = "Solo con diferencia";
            this.chkSoloDif.Size = new System.Drawing.Size(150, 20);
            this.chkSoloDif.TabIndex = 1;
            this.chkSoloDif.CheckedChanged += new System.EventHandler(this.chkSoloDif_CheckedChanged);
            // 
            // btnVerificar
            // 
            this.btnVerificar.Enabled = false;
            this.btnVerificar.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            this.btnVerificar.Name = "btnVerificar";
            this.btnVerificar.Size = new System.Drawing.Size(110, 26);
            this.btnVerificar.TabIndex = 2;
            this.btnVerificar.Text = "Verificar";
            this.btnVerificar.Click += new System.EventHandler(this.BtnVerificar_Click);
            // 
            // btnAplicar
            // 
            this.btnAplicar.Enabled = false;
            this.btnAplicar.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            this.btnAplicar.Name = "btnAplicar";
            this.btnAplicar.Size = new System.Drawing.Size(130, 26);
            this.btnAplicar.TabIndex = 3;
            this.btnAplicar.Text = "Aplicar recálculo";
            this.btnAplicar.Click += new System.EventHandler(this.BtnAplicar_Click);
            // 
            // btnSaldoIni
            // 
            this.btnSaldoIni.Enabled = false;
            this.btnSaldoIni.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            this.btnSaldoIni.Name = "btnSaldoIni";
            this.btnSaldoIni.Size = new System.Drawing.Size(165, 26);
            this.btnSaldoIni.TabIndex = 4;
            this.btnSaldoIni.Text = "Establecer saldo inicial";
            this.btnSaldoIni.Click += new System.EventHandler(this.BtnSaldoInicial_Click);
            // 
            // btnReFechar
            // 
            this.btnReFechar.Enabled = false;
            this.btnReFechar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.btnReFechar.Name = "btnReFechar";
            this.btnReFechar.Size = new System.Drawing.Size(210, 26);
            this.btnReFechar.TabIndex = 5;
            this.btnReFechar.Text = "Corregir fecha del saldo inicial";
            this.btnReFechar.ToolTip = "Los saldos iniciales que se anclaron con la fecha del día en que se presionó el botón hacen que «Inventario a una fecha» devuelva 0 para todo el pasado. Esto los mueve a cuando de verdad correspondían. Enseña primero qué se movería.";
            this.btnReFechar.Click += new System.EventHandler(this.BtnReFecharSaldoInicial_Click);
            // 
            // lblResumen
            // 
            this.lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblResumen.Appearance.Options.UseFont = true;
            this.lblResumen.Appearance.Options.UseTextOptions = true;
            this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
            this.lblResumen.TabIndex = 2;
            this.lblResumen.Text = TextoInstruccion;
            // 
            // grid
            // 
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 1;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            // 
            // view
            // 
            this.view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colClave,
            this.colDescripcion,
            this.colAlmacen,
            this.colTalla,
            this.colExistSistema,
            this.colExistRecalc,
            this.colDiferencia,
            this.colAuxSistema,
            this.colAuxRecalc,
            this.colDiferenciaAux,
            this.colTieneMovs});
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsCustomization.AllowFilter = true;
            this.view.OptionsView.ColumnAutoWidth = false;
            this.view.OptionsView.ShowFooter = true;
            this.view.OptionsView.ShowGroupPanel = false;
            this.view.RowStyle += new DevExpress.XtraGrid.Views.Grid.RowStyleEventHandler(this.View_RowStyle);
            // 
            // colClave
            // 
            this.colClave.AppearanceHeader.Options.UseTextOptions = true;
            this.colClave.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colClave.Caption = "Clave";
            this.colClave.FieldName = "Clave";
            this.colClave.Name = "colClave";
            this.colClave.OptionsColumn.AllowEdit = false;
            this.colClave.Visible = true;
            this.colClave.VisibleIndex = 0;
            this.colClave.Width = 90;
            // 
            // colDescripcion
            // 
            this.colDescripcion.AppearanceHeader.Options.UseTextOptions = true;
            this.colDescripcion.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colDescripcion.Caption = "Descripción";
            this.colDescripcion.FieldName = "Descripcion";
            this.colDescripcion.Name = "colDescripcion";
            this.colDescripcion.OptionsColumn.AllowEdit = false;
            this.colDescripcion.Visible = true;
            this.colDescripcion.VisibleIndex = 1;
            this.colDescripcion.Width = 230;
            // 
            // colAlmacen
            // 
            this.colAlmacen.AppearanceHeader.Options.UseTextOptions = true;
            this.colAlmacen.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colAlmacen.Caption = "Almacén";
            this.colAlmacen.FieldName = "Almacen";
            this.colAlmacen.Name = "colAlmacen";
            this.colAlmacen.OptionsColumn.AllowEdit = false;
            this.colAlmacen.Visible = true;
            this.colAlmacen.VisibleIndex = 2;
            this.colAlmacen.Width = 120;
            // 
            // colTalla
            // 
            this.colTalla.AppearanceHeader.Options.UseTextOptions = true;
            this.colTalla.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colTalla.Caption = "Talla";
            this.colTalla.FieldName = "Talla";
            this.colTalla.Name = "colTalla";
            this.colTalla.OptionsColumn.AllowEdit = false;
            this.colTalla.Visible = true;
            this.colTalla.VisibleIndex = 3;
            this.colTalla.Width = 60;
            // 
            // colExistSistema
            // 
            this.colExistSistema.AppearanceCell.Options.UseTextOptions = true;
            this.colExistSistema.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colExistSistema.AppearanceHeader.Options.UseTextOptions = true;
            this.colExistSistema.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colExistSistema.Caption = "Exist. sistema";
            this.colExistSistema.DisplayFormat.FormatString = "N4";
            this.colExistSistema.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colExistSistema.FieldName = "ExistSistema";
            this.colExistSistema.Name = "colExistSistema";
            this.colExistSistema.OptionsColumn.AllowEdit = false;
            this.colExistSistema.Visible = true;
            this.colExistSistema.VisibleIndex = 4;
            this.colExistSistema.Width = 100;
            // 
            // colExistRecalc
            // 
            this.colExistRecalc.AppearanceCell.Options.UseTextOptions = true;
            this.colExistRecalc.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colExistRecalc.AppearanceHeader.Options.UseTextOptions = true;
            this.colExistRecalc.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colExistRecalc.Caption = "Exist. recalc.";
            this.colExistRecalc.DisplayFormat.FormatString = "N4";
            this.colExistRecalc.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colExistRecalc.FieldName = "ExistRecalc";
            this.colExistRecalc.Name = "colExistRecalc";
            this.colExistRecalc.OptionsColumn.AllowEdit = false;
            this.colExistRecalc.Visible = true;
            this.colExistRecalc.VisibleIndex = 5;
            this.colExistRecalc.Width = 100;
            // 
            // colDiferencia
            // 
            this.colDiferencia.AppearanceCell.Options.UseTextOptions = true;
            this.colDiferencia.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colDiferencia.AppearanceHeader.Options.UseTextOptions = true;
            this.colDiferencia.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colDiferencia.Caption = "Diferencia";
            this.colDiferencia.DisplayFormat.FormatString = "N4";
            this.colDiferencia.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colDiferencia.FieldName = "Diferencia";
            this.colDiferencia.Name = "colDiferencia";
            this.colDiferencia.OptionsColumn.AllowEdit = false;
            this.colDiferencia.Visible = true;
            this.colDiferencia.VisibleIndex = 6;
            this.colDiferencia.Width = 95;
            // 
            // colAuxSistema
            // 
            this.colAuxSistema.AppearanceCell.Options.UseTextOptions = true;
            this.colAuxSistema.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colAuxSistema.AppearanceHeader.Options.UseTextOptions = true;
            this.colAuxSistema.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colAuxSistema.Caption = "Aux. sistema";
            this.colAuxSistema.DisplayFormat.FormatString = "N4";
            this.colAuxSistema.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colAuxSistema.FieldName = "AuxSistema";
            this.colAuxSistema.Name = "colAuxSistema";
            this.colAuxSistema.OptionsColumn.AllowEdit = false;
            this.colAuxSistema.Visible = true;
            this.colAuxSistema.VisibleIndex = 7;
            this.colAuxSistema.Width = 95;
            // 
            // colAuxRecalc
            // 
            this.colAuxRecalc.AppearanceCell.Options.UseTextOptions = true;
            this.colAuxRecalc.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colAuxRecalc.AppearanceHeader.Options.UseTextOptions = true;
            this.colAuxRecalc.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colAuxRecalc.Caption = "Aux. recalc.";
            this.colAuxRecalc.DisplayFormat.FormatString = "N4";
            this.colAuxRecalc.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colAuxRecalc.FieldName = "AuxRecalc";
            this.colAuxRecalc.Name = "colAuxRecalc";
            this.colAuxRecalc.OptionsColumn.AllowEdit = false;
            this.colAuxRecalc.Visible = true;
            this.colAuxRecalc.VisibleIndex = 8;
            this.colAuxRecalc.Width = 95;
            // 
            // colDiferenciaAux
            // 
            this.colDiferenciaAux.AppearanceCell.Options.UseTextOptions = true;
            this.colDiferenciaAux.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colDiferenciaAux.AppearanceHeader.Options.UseTextOptions = true;
            this.colDiferenciaAux.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colDiferenciaAux.Caption = "Dif. aux.";
            this.colDiferenciaAux.DisplayFormat.FormatString = "N4";
            this.colDiferenciaAux.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colDiferenciaAux.FieldName = "DiferenciaAux";
            this.colDiferenciaAux.Name = "colDiferenciaAux";
            this.colDiferenciaAux.OptionsColumn.AllowEdit = false;
            this.colDiferenciaAux.Visible = true;
            this.colDiferenciaAux.VisibleIndex = 9;
            this.colDiferenciaAux.Width = 85;
            // 
            // colTieneMovs
            // 
            this.colTieneMovs.AppearanceCell.Options.UseTextOptions = true;
            this.colTieneMovs.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colTieneMovs.AppearanceHeader.Options.UseTextOptions = true;
            this.colTieneMovs.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colTieneMovs.Caption = "Movs";
            this.colTieneMovs.FieldName = "TieneMovs";
            this.colTieneMovs.Name = "colTieneMovs";
            this.colTieneMovs.OptionsColumn.AllowEdit = false;
            this.colTieneMovs.Width = 50;
            // 
            // VerificacionArticulosFrm
            // 
            this.ClientSize = new System.Drawing.Size(1134, 641);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblResumen);
            this.Controls.Add(this.flpFiltros);
            this.MinimumSize = new System.Drawing.Size(640, 420);
            this.Name = "VerificacionArticulosFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Verificación de artículos";
            this.Load += new System.EventHandler(this.VerificacionArticulosFrm_Load);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.tlpCeldaAlmacen.ResumeLayout(false);
            this.tlpCeldaAlmacen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.luAlmacen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSoloDif.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
