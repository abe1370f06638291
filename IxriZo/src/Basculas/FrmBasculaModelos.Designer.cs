using System.Windows.Forms;

namespace IxriZo.Basculas;

partial class FrmBasculaModelos
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.FlowLayoutPanel flpBarra = null!;
    private DevExpress.XtraEditors.SimpleButton btnNuevaMarca = null!;
    private DevExpress.XtraEditors.SimpleButton btnNuevoModelo = null!;
    private DevExpress.XtraEditors.SimpleButton btnGuardar = null!;
    private DevExpress.XtraEditors.SimpleButton btnEliminarModelo = null!;
    private DevExpress.XtraEditors.LabelControl lblAyuda = null!;
    private DevExpress.XtraEditors.SplitContainerControl split = null!;
    private DevExpress.XtraGrid.GridControl gridMarcas = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView viewMarcas = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colMarcaNombre = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colMarcaOrden = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colMarcaActivo = null!;
    private DevExpress.XtraGrid.GridControl gridModelos = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView viewModelos = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModMarca = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModModelo = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModVersion = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModCapacidad = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModLongDescripcion = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModPrecioMaximo = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModFormato = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModPuerto = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModTipoPesable = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModTipoPieza = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colModActivo = null!;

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
        flpBarra = new System.Windows.Forms.FlowLayoutPanel();
        btnNuevaMarca = new DevExpress.XtraEditors.SimpleButton();
        btnNuevoModelo = new DevExpress.XtraEditors.SimpleButton();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnEliminarModelo = new DevExpress.XtraEditors.SimpleButton();
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        split = new DevExpress.XtraEditors.SplitContainerControl();
        gridMarcas = new DevExpress.XtraGrid.GridControl();
        viewMarcas = new DevExpress.XtraGrid.Views.Grid.GridView();
        colMarcaNombre = new DevExpress.XtraGrid.Columns.GridColumn();
        colMarcaOrden = new DevExpress.XtraGrid.Columns.GridColumn();
        colMarcaActivo = new DevExpress.XtraGrid.Columns.GridColumn();
        gridModelos = new DevExpress.XtraGrid.GridControl();
        viewModelos = new DevExpress.XtraGrid.Views.Grid.GridView();
        colModMarca = new DevExpress.XtraGrid.Columns.GridColumn();
        colModModelo = new DevExpress.XtraGrid.Columns.GridColumn();
        colModVersion = new DevExpress.XtraGrid.Columns.GridColumn();
        colModCapacidad = new DevExpress.XtraGrid.Columns.GridColumn();
        colModLongDescripcion = new DevExpress.XtraGrid.Columns.GridColumn();
        colModPrecioMaximo = new DevExpress.XtraGrid.Columns.GridColumn();
        colModFormato = new DevExpress.XtraGrid.Columns.GridColumn();
        colModPuerto = new DevExpress.XtraGrid.Columns.GridColumn();
        colModTipoPesable = new DevExpress.XtraGrid.Columns.GridColumn();
        colModTipoPieza = new DevExpress.XtraGrid.Columns.GridColumn();
        colModActivo = new DevExpress.XtraGrid.Columns.GridColumn();

        flpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)split).BeginInit();
        ((System.ComponentModel.ISupportInitialize)split.Panel1).BeginInit();
        split.Panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)split.Panel2).BeginInit();
        split.Panel2.SuspendLayout();
        split.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridMarcas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewMarcas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridModelos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewModelos).BeginInit();
        SuspendLayout();

        // flpBarra de herramientas
        flpBarra.AutoSize = true;
        flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBarra.Controls.Add(btnNuevaMarca);
        flpBarra.Controls.Add(btnNuevoModelo);
        flpBarra.Controls.Add(btnGuardar);
        flpBarra.Controls.Add(btnEliminarModelo);
        flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
        flpBarra.Name = "flpBarra";
        flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
        flpBarra.TabIndex = 0;

        // btnNuevaMarca
        btnNuevaMarca.Enabled = false;
        btnNuevaMarca.Name = "btnNuevaMarca";
        btnNuevaMarca.Size = new System.Drawing.Size(110, 28);
        btnNuevaMarca.TabIndex = 0;
        btnNuevaMarca.Text = "Nueva marca";
        btnNuevaMarca.Click += new System.EventHandler(btnNuevaMarca_Click);

        // btnNuevoModelo
        btnNuevoModelo.Enabled = false;
        btnNuevoModelo.Name = "btnNuevoModelo";
        btnNuevoModelo.Size = new System.Drawing.Size(110, 28);
        btnNuevoModelo.TabIndex = 1;
        btnNuevoModelo.Text = "Nuevo modelo";
        btnNuevoModelo.Click += new System.EventHandler(btnNuevoModelo_Click);

        // btnGuardar
        btnGuardar.Enabled = false;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(130, 28);
        btnGuardar.TabIndex = 2;
        btnGuardar.Text = "Guardar cambios";
        btnGuardar.Click += new System.EventHandler(btnGuardar_Click);

        // btnEliminarModelo
        btnEliminarModelo.Enabled = false;
        btnEliminarModelo.Name = "btnEliminarModelo";
        btnEliminarModelo.Size = new System.Drawing.Size(130, 28);
        btnEliminarModelo.TabIndex = 3;
        btnEliminarModelo.Text = "Eliminar modelo";
        btnEliminarModelo.Click += new System.EventHandler(btnEliminarModelo_Click);

        // lblAyuda
        lblAyuda.Appearance.Options.UseTextOptions = true;
        lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Padding = new System.Windows.Forms.Padding(10, 0, 10, 6);
        lblAyuda.TabIndex = 1;
        lblAyuda.Text = "Los códigos de TIPO se confirman en la báscula: sin ellos no se puede enviar.";

        // split (marcas arriba, modelos abajo)
        split.Dock = System.Windows.Forms.DockStyle.Fill;
        split.Horizontal = false;
        split.Name = "split";
        split.Panel1.Controls.Add(gridMarcas);
        split.Panel1.ShowCaption = true;
        split.Panel1.Text = "Marcas";
        split.Panel2.Controls.Add(gridModelos);
        split.Panel2.ShowCaption = true;
        split.Panel2.Text = "Modelos";
        split.Size = new System.Drawing.Size(1080, 560);
        split.SplitterPosition = 170;
        split.TabIndex = 2;

        // gridMarcas
        gridMarcas.Dock = System.Windows.Forms.DockStyle.Fill;
        gridMarcas.MainView = viewMarcas;
        gridMarcas.Name = "gridMarcas";
        gridMarcas.TabIndex = 0;
        gridMarcas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewMarcas });

        // viewMarcas
        viewMarcas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colMarcaNombre, colMarcaOrden, colMarcaActivo });
        viewMarcas.GridControl = gridMarcas;
        viewMarcas.Name = "viewMarcas";
        viewMarcas.OptionsView.ColumnAutoWidth = true;
        viewMarcas.OptionsView.ShowGroupPanel = false;

        // colMarcaNombre
        colMarcaNombre.Caption = "Marca";
        colMarcaNombre.FieldName = "Nombre";
        colMarcaNombre.Name = "colMarcaNombre";
        colMarcaNombre.Visible = true;
        colMarcaNombre.VisibleIndex = 0;
        colMarcaNombre.Width = 150;

        // colMarcaOrden
        colMarcaOrden.Caption = "Orden";
        colMarcaOrden.FieldName = "Orden";
        colMarcaOrden.Name = "colMarcaOrden";
        colMarcaOrden.Visible = true;
        colMarcaOrden.VisibleIndex = 1;
        colMarcaOrden.Width = 60;

        // colMarcaActivo
        colMarcaActivo.Caption = "Activa";
        colMarcaActivo.FieldName = "Activo";
        colMarcaActivo.Name = "colMarcaActivo";
        colMarcaActivo.Visible = true;
        colMarcaActivo.VisibleIndex = 2;
        colMarcaActivo.Width = 60;

        // gridModelos
        gridModelos.Dock = System.Windows.Forms.DockStyle.Fill;
        gridModelos.MainView = viewModelos;
        gridModelos.Name = "gridModelos";
        gridModelos.TabIndex = 0;
        gridModelos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewModelos });

        // viewModelos
        viewModelos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
        {
            colModMarca, colModModelo, colModVersion, colModCapacidad,
            colModLongDescripcion, colModPrecioMaximo, colModFormato, colModPuerto,
            colModTipoPesable, colModTipoPieza, colModActivo
        });
        viewModelos.GridControl = gridModelos;
        viewModelos.Name = "viewModelos";
        viewModelos.OptionsView.ColumnAutoWidth = false;
        viewModelos.OptionsView.ShowGroupPanel = false;

        // colModMarca (sólo lectura: el modelo no se cambia de marca con solo editar la celda)
        colModMarca.Caption = "Marca";
        colModMarca.FieldName = "Marca";
        colModMarca.Name = "colModMarca";
        colModMarca.OptionsColumn.AllowEdit = false;
        colModMarca.Visible = true;
        colModMarca.VisibleIndex = 0;
        colModMarca.Width = 110;

        // colModModelo
        colModModelo.Caption = "Modelo";
        colModModelo.FieldName = "Modelo";
        colModModelo.Name = "colModModelo";
        colModModelo.Visible = true;
        colModModelo.VisibleIndex = 1;
        colModModelo.Width = 110;

        // colModVersion
        colModVersion.Caption = "Versión";
        colModVersion.FieldName = "Version";
        colModVersion.Name = "colModVersion";
        colModVersion.Visible = true;
        colModVersion.VisibleIndex = 2;
        colModVersion.Width = 90;

        // colModCapacidad
        colModCapacidad.Caption = "PLUs que caben";
        colModCapacidad.FieldName = "CapacidadPlus";
        colModCapacidad.Name = "colModCapacidad";
        colModCapacidad.Visible = true;
        colModCapacidad.VisibleIndex = 3;
        colModCapacidad.Width = 95;

        // colModLongDescripcion
        colModLongDescripcion.Caption = "Largo descripción";
        colModLongDescripcion.FieldName = "LongDescripcion";
        colModLongDescripcion.Name = "colModLongDescripcion";
        colModLongDescripcion.Visible = true;
        colModLongDescripcion.VisibleIndex = 4;
        colModLongDescripcion.Width = 110;

        // colModPrecioMaximo
        colModPrecioMaximo.Caption = "Precio máximo";
        colModPrecioMaximo.FieldName = "PrecioMaximo";
        colModPrecioMaximo.Name = "colModPrecioMaximo";
        colModPrecioMaximo.Visible = true;
        colModPrecioMaximo.VisibleIndex = 5;
        colModPrecioMaximo.Width = 100;

        // colModFormato
        colModFormato.Caption = "Formato de archivo";
        colModFormato.FieldName = "ClaveFormato";
        colModFormato.Name = "colModFormato";
        colModFormato.Visible = true;
        colModFormato.VisibleIndex = 6;
        colModFormato.Width = 140;

        // colModPuerto
        colModPuerto.Caption = "Puerto";
        colModPuerto.FieldName = "PuertoDefault";
        colModPuerto.Name = "colModPuerto";
        colModPuerto.Visible = true;
        colModPuerto.VisibleIndex = 7;
        colModPuerto.Width = 65;

        // colModTipoPesable
        colModTipoPesable.Caption = "Código «por peso»";
        colModTipoPesable.FieldName = "CodigoTipoPesable";
        colModTipoPesable.Name = "colModTipoPesable";
        colModTipoPesable.Visible = true;
        colModTipoPesable.VisibleIndex = 8;
        colModTipoPesable.Width = 120;

        // colModTipoPieza
        colModTipoPieza.Caption = "Código «por pieza»";
        colModTipoPieza.FieldName = "CodigoTipoPieza";
        colModTipoPieza.Name = "colModTipoPieza";
        colModTipoPieza.Visible = true;
        colModTipoPieza.VisibleIndex = 9;
        colModTipoPieza.Width = 120;

        // colModActivo
        colModActivo.Caption = "Activo";
        colModActivo.FieldName = "Activo";
        colModActivo.Name = "colModActivo";
        colModActivo.Visible = true;
        colModActivo.VisibleIndex = 10;
        colModActivo.Width = 60;

        // FrmBasculaModelos
        ClientSize = new System.Drawing.Size(1080, 600);
        Controls.Add(split);
        Controls.Add(lblAyuda);
        Controls.Add(flpBarra);
        Name = "FrmBasculaModelos";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Modelos de básculas";
        Load += new System.EventHandler(FrmBasculaModelos_Load);

        flpBarra.ResumeLayout(false);
        flpBarra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)split.Panel1).EndInit();
        split.Panel1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)split.Panel2).EndInit();
        split.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)split).EndInit();
        split.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridMarcas).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewMarcas).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridModelos).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewModelos).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
