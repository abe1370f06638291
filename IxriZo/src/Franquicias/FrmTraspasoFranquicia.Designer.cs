using DevExpress.XtraEditors;

namespace IxriZo.Franquicias;

partial class FrmTraspasoFranquicia
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.FlowLayoutPanel flpAlmacenes;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaOrigen;
    private LabelControl lblOrigen;
    private LookUpEdit lkpOrigen;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaDestino;
    private LabelControl lblDestino;
    private LookUpEdit lkpDestino;
    private System.Windows.Forms.FlowLayoutPanel flpArticulo;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaClave;
    private LabelControl lblClave;
    private TextEdit txtClave;
    private SimpleButton btnAgregar;
    private SimpleButton btnQuitar;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;
    private DevExpress.XtraGrid.Columns.GridColumn colClave;
    private DevExpress.XtraGrid.Columns.GridColumn colNombre;
    private DevExpress.XtraGrid.Columns.GridColumn colCantidad;
    private DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit repCantidad;
    private System.Windows.Forms.FlowLayoutPanel flpPie;
    private SimpleButton btnCerrar;
    private SimpleButton btnRegistrar;
    private DevExpress.XtraGrid.Columns.GridColumn colTasaIva;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.flpAlmacenes = new System.Windows.Forms.FlowLayoutPanel();
        this.tlpCeldaOrigen = new System.Windows.Forms.TableLayoutPanel();
        this.lblOrigen = new DevExpress.XtraEditors.LabelControl();
        this.lkpOrigen = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaDestino = new System.Windows.Forms.TableLayoutPanel();
        this.lblDestino = new DevExpress.XtraEditors.LabelControl();
        this.lkpDestino = new DevExpress.XtraEditors.LookUpEdit();
        this.flpArticulo = new System.Windows.Forms.FlowLayoutPanel();
        this.tlpCeldaClave = new System.Windows.Forms.TableLayoutPanel();
        this.lblClave = new DevExpress.XtraEditors.LabelControl();
        this.txtClave = new DevExpress.XtraEditors.TextEdit();
        this.btnAgregar = new DevExpress.XtraEditors.SimpleButton();
        this.btnQuitar = new DevExpress.XtraEditors.SimpleButton();
        this.grid = new DevExpress.XtraGrid.GridControl();
        this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.colClave = new DevExpress.XtraGrid.Columns.GridColumn();
        this.colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
        this.colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
        this.repCantidad = new DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit();
        this.colTasaIva = new DevExpress.XtraGrid.Columns.GridColumn();
        this.flpPie = new System.Windows.Forms.FlowLayoutPanel();
        this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        this.btnRegistrar = new DevExpress.XtraEditors.SimpleButton();
        this.flpAlmacenes.SuspendLayout();
        this.tlpCeldaOrigen.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpOrigen.Properties)).BeginInit();
        this.tlpCeldaDestino.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpDestino.Properties)).BeginInit();
        this.flpArticulo.SuspendLayout();
        this.tlpCeldaClave.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtClave.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.repCantidad)).BeginInit();
        this.flpPie.SuspendLayout();
        this.SuspendLayout();
        // 
        // flpAlmacenes
        // 
        this.flpAlmacenes.AutoSize = true;
        this.flpAlmacenes.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpAlmacenes.Controls.Add(this.tlpCeldaOrigen);
        this.flpAlmacenes.Controls.Add(this.tlpCeldaDestino);
        this.flpAlmacenes.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpAlmacenes.Name = "flpAlmacenes";
        this.flpAlmacenes.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
        this.flpAlmacenes.TabIndex = 0;
        // 
        // tlpCeldaOrigen
        // 
        this.tlpCeldaOrigen.AutoSize = true;
        this.tlpCeldaOrigen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaOrigen.ColumnCount = 2;
        this.tlpCeldaOrigen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaOrigen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaOrigen.Controls.Add(this.lblOrigen, 0, 0);
        this.tlpCeldaOrigen.Controls.Add(this.lkpOrigen, 1, 0);
        this.tlpCeldaOrigen.Margin = new System.Windows.Forms.Padding(0, 3, 18, 3);
        this.tlpCeldaOrigen.Name = "tlpCeldaOrigen";
        this.tlpCeldaOrigen.RowCount = 1;
        this.tlpCeldaOrigen.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaOrigen.TabIndex = 0;
        // 
        // lblOrigen
        // 
        this.lblOrigen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblOrigen.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
        this.lblOrigen.Name = "lblOrigen";
        this.lblOrigen.TabIndex = 0;
        this.lblOrigen.Text = "Almacén origen (fábrica):";
        // 
        // lkpOrigen
        // 
        this.lkpOrigen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpOrigen.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpOrigen.Name = "lkpOrigen";
        this.lkpOrigen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpOrigen.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Texto", "Almacén") });
        this.lkpOrigen.Properties.DisplayMember = "Texto";
        this.lkpOrigen.Properties.NullText = "(elija almacén)";
        this.lkpOrigen.Properties.ValueMember = "Id";
        this.lkpOrigen.Size = new System.Drawing.Size(220, 20);
        this.lkpOrigen.TabIndex = 1;
        // 
        // tlpCeldaDestino
        // 
        this.tlpCeldaDestino.AutoSize = true;
        this.tlpCeldaDestino.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaDestino.ColumnCount = 2;
        this.tlpCeldaDestino.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDestino.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDestino.Controls.Add(this.lblDestino, 0, 0);
        this.tlpCeldaDestino.Controls.Add(this.lkpDestino, 1, 0);
        this.tlpCeldaDestino.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaDestino.Name = "tlpCeldaDestino";
        this.tlpCeldaDestino.RowCount = 1;
        this.tlpCeldaDestino.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaDestino.TabIndex = 1;
        // 
        // lblDestino
        // 
        this.lblDestino.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblDestino.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblDestino.Name = "lblDestino";
        this.lblDestino.TabIndex = 0;
        this.lblDestino.Text = "Almacén destino:";
        // 
        // lkpDestino
        // 
        this.lkpDestino.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpDestino.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpDestino.Name = "lkpDestino";
        this.lkpDestino.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpDestino.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Texto", "Almacén") });
        this.lkpDestino.Properties.DisplayMember = "Texto";
        this.lkpDestino.Properties.NullText = "(elija almacén)";
        this.lkpDestino.Properties.ValueMember = "Id";
        this.lkpDestino.Size = new System.Drawing.Size(240, 20);
        this.lkpDestino.TabIndex = 1;
        // 
        // flpArticulo
        // 
        this.flpArticulo.AutoSize = true;
        this.flpArticulo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpArticulo.Controls.Add(this.tlpCeldaClave);
        this.flpArticulo.Controls.Add(this.btnAgregar);
        this.flpArticulo.Controls.Add(this.btnQuitar);
        this.flpArticulo.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpArticulo.Name = "flpArticulo";
        this.flpArticulo.Padding = new System.Windows.Forms.Padding(6, 0, 6, 4);
        this.flpArticulo.TabIndex = 1;
        // 
        // tlpCeldaClave
        // 
        this.tlpCeldaClave.AutoSize = true;
        this.tlpCeldaClave.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaClave.ColumnCount = 2;
        this.tlpCeldaClave.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaClave.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaClave.Controls.Add(this.lblClave, 0, 0);
        this.tlpCeldaClave.Controls.Add(this.txtClave, 1, 0);
        this.tlpCeldaClave.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.tlpCeldaClave.Name = "tlpCeldaClave";
        this.tlpCeldaClave.RowCount = 1;
        this.tlpCeldaClave.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaClave.TabIndex = 0;
        // 
        // lblClave
        // 
        this.lblClave.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblClave.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
        this.lblClave.Name = "lblClave";
        this.lblClave.TabIndex = 0;
        this.lblClave.Text = "Artículo (clave):";
        // 
        // txtClave
        // 
        this.txtClave.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.txtClave.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.txtClave.Name = "txtClave";
        this.txtClave.Size = new System.Drawing.Size(160, 20);
        this.txtClave.TabIndex = 1;
        this.txtClave.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtClave_KeyDown);
        // 
        // btnAgregar
        // 
        this.btnAgregar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnAgregar.Name = "btnAgregar";
        this.btnAgregar.Size = new System.Drawing.Size(90, 28);
        this.btnAgregar.TabIndex = 1;
        this.btnAgregar.Text = "Agregar";
        this.btnAgregar.Click += new System.EventHandler(this.btnAgregar_Click);
        // 
        // btnQuitar
        // 
        this.btnQuitar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnQuitar.Name = "btnQuitar";
        this.btnQuitar.Size = new System.Drawing.Size(80, 28);
        this.btnQuitar.TabIndex = 2;
        this.btnQuitar.Text = "Quitar";
        this.btnQuitar.Click += new System.EventHandler(this.btnQuitar_Click);
        // 
        // grid
        // 
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.MainView = this.view;
        this.grid.Name = "grid";
        this.grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] { this.repCantidad });
        this.grid.TabIndex = 2;
        this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.view });
        // 
        // view
        // 
        this.view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { this.colClave, this.colNombre, this.colCantidad, this.colTasaIva });
        this.view.GridControl = this.grid;
        this.view.Name = "view";
        this.view.OptionsView.ShowGroupPanel = false;
        // 
        // colClave
        // 
        this.colClave.Caption = "Clave";
        this.colClave.FieldName = "Clave";
        this.colClave.Name = "colClave";
        this.colClave.OptionsColumn.AllowEdit = false;
        this.colClave.Visible = true;
        this.colClave.VisibleIndex = 0;
        this.colClave.Width = 120;
        // 
        // colNombre
        // 
        this.colNombre.Caption = "Artículo";
        this.colNombre.FieldName = "Nombre";
        this.colNombre.Name = "colNombre";
        this.colNombre.OptionsColumn.AllowEdit = false;
        this.colNombre.Visible = true;
        this.colNombre.VisibleIndex = 1;
        this.colNombre.Width = 300;
        // 
        // colCantidad
        // 
        this.colCantidad.Caption = "Cantidad";
        this.colCantidad.ColumnEdit = this.repCantidad;
        this.colCantidad.FieldName = "Cantidad";
        this.colCantidad.Name = "colCantidad";
        this.colCantidad.Visible = true;
        this.colCantidad.VisibleIndex = 2;
        this.colCantidad.Width = 90;
        // 
        // repCantidad
        // 
        this.repCantidad.AutoHeight = false;
        this.repCantidad.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.repCantidad.IsFloatValue = true;
        this.repCantidad.MaxValue = new decimal(new int[] { 9999999, 0, 0, 0 });
        this.repCantidad.Name = "repCantidad";
        // 
        // colTasaIva
        // 
        this.colTasaIva.Caption = "IVA %";
        this.colTasaIva.FieldName = "TasaIvaPct";
        this.colTasaIva.Name = "colTasaIva";
        this.colTasaIva.Visible = true;
        this.colTasaIva.VisibleIndex = 3;
        this.colTasaIva.Width = 70;
        // 
        // flpPie
        // 
        this.flpPie.AutoSize = true;
        this.flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpPie.Controls.Add(this.btnCerrar);
        this.flpPie.Controls.Add(this.btnRegistrar);
        this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        this.flpPie.Name = "flpPie";
        this.flpPie.Padding = new System.Windows.Forms.Padding(6);
        this.flpPie.TabIndex = 3;
        // 
        // btnCerrar
        // 
        this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new System.Drawing.Size(90, 32);
        this.btnCerrar.TabIndex = 1;
        this.btnCerrar.Text = "Cerrar";
        // 
        // btnRegistrar
        // 
        this.btnRegistrar.Name = "btnRegistrar";
        this.btnRegistrar.Size = new System.Drawing.Size(150, 32);
        this.btnRegistrar.TabIndex = 0;
        this.btnRegistrar.Text = "Registrar traspaso";
        this.btnRegistrar.Click += new System.EventHandler(this.btnRegistrar_Click);
        // 
        // FrmTraspasoFranquicia
        // 
        this.CancelButton = this.btnCerrar;
        this.ClientSize = new System.Drawing.Size(720, 480);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.flpArticulo);
        this.Controls.Add(this.flpAlmacenes);
        this.Controls.Add(this.flpPie);
        this.Name = "FrmTraspasoFranquicia";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Nuevo traspaso / venta a franquicia";
        this.Load += new System.EventHandler(this.FrmTraspasoFranquicia_Load);
        this.flpAlmacenes.ResumeLayout(false);
        this.flpAlmacenes.PerformLayout();
        this.tlpCeldaOrigen.ResumeLayout(false);
        this.tlpCeldaOrigen.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpOrigen.Properties)).EndInit();
        this.tlpCeldaDestino.ResumeLayout(false);
        this.tlpCeldaDestino.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpDestino.Properties)).EndInit();
        this.flpArticulo.ResumeLayout(false);
        this.flpArticulo.PerformLayout();
        this.tlpCeldaClave.ResumeLayout(false);
        this.tlpCeldaClave.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtClave.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.repCantidad)).EndInit();
        this.flpPie.ResumeLayout(false);
        this.flpPie.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
