namespace IxriZo.Produccion;

partial class FrmVersionesReceta
{
    /// <summary>requerido por el diseñador de Windows Forms</summary>
    private System.ComponentModel.IContainer? components = null;

    /// <summary>Limpia los recursos que se estén usando.</summary>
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
        lblInstruccion = new DevExpress.XtraEditors.LabelControl();
        tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
        gridVersiones = new DevExpress.XtraGrid.GridControl();
        viewVersiones = new DevExpress.XtraGrid.Views.Grid.GridView();
        colVersion = new DevExpress.XtraGrid.Columns.GridColumn();
        colEstado = new DevExpress.XtraGrid.Columns.GridColumn();
        colFechaAlta = new DevExpress.XtraGrid.Columns.GridColumn();
        colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
        colRendimiento = new DevExpress.XtraGrid.Columns.GridColumn();
        colRenglones = new DevExpress.XtraGrid.Columns.GridColumn();
        colOrdenes = new DevExpress.XtraGrid.Columns.GridColumn();
        colGuardo = new DevExpress.XtraGrid.Columns.GridColumn();
        lblCambios = new DevExpress.XtraEditors.LabelControl();
        gridDetalle = new DevExpress.XtraGrid.GridControl();
        viewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
        colTipo = new DevExpress.XtraGrid.Columns.GridColumn();
        colClave = new DevExpress.XtraGrid.Columns.GridColumn();
        colInsumo = new DevExpress.XtraGrid.Columns.GridColumn();
        colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
        colMerma = new DevExpress.XtraGrid.Columns.GridColumn();
        colEtapa = new DevExpress.XtraGrid.Columns.GridColumn();
        flpPie = new System.Windows.Forms.FlowLayoutPanel();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        tlpCuerpo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridVersiones).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewVersiones).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridDetalle).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewDetalle).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        // 
        // lblInstruccion
        // 
        lblInstruccion.Appearance.Options.UseTextOptions = true;
        lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblInstruccion.Dock = System.Windows.Forms.DockStyle.Top;
        lblInstruccion.Name = "lblInstruccion";
        lblInstruccion.Padding = new System.Windows.Forms.Padding(10, 8, 10, 6);
        lblInstruccion.TabIndex = 0;
        lblInstruccion.Text = "Cada vez que la receta se guarda con cambios nace una versión nueva; las anteriores se conservan con su detalle y con las órdenes que se produjeron con ellas. Elija una versión para ver qué llevaba y qué cambió.";
        // 
        // tlpCuerpo
        // 
        tlpCuerpo.ColumnCount = 1;
        tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpCuerpo.Controls.Add(gridVersiones, 0, 0);
        tlpCuerpo.Controls.Add(lblCambios, 0, 1);
        tlpCuerpo.Controls.Add(gridDetalle, 0, 2);
        tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpCuerpo.Name = "tlpCuerpo";
        tlpCuerpo.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
        tlpCuerpo.RowCount = 3;
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 45F));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 55F));
        tlpCuerpo.TabIndex = 1;
        // 
        // gridVersiones
        // 
        gridVersiones.Dock = System.Windows.Forms.DockStyle.Fill;
        gridVersiones.MainView = viewVersiones;
        gridVersiones.Name = "gridVersiones";
        gridVersiones.TabIndex = 0;
        gridVersiones.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewVersiones });
        // 
        // viewVersiones
        // 
        viewVersiones.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colVersion, colEstado, colFechaAlta, colNombre, colRendimiento, colRenglones, colOrdenes, colGuardo });
        viewVersiones.GridControl = gridVersiones;
        viewVersiones.Name = "viewVersiones";
        viewVersiones.OptionsBehavior.Editable = false;
        viewVersiones.OptionsView.ShowGroupPanel = false;
        viewVersiones.FocusedRowChanged += viewVersiones_FocusedRowChanged;
        // 
        // colVersion
        // 
        colVersion.Caption = "Versión";
        colVersion.FieldName = "Versión";
        colVersion.Name = "colVersion";
        colVersion.Visible = true;
        colVersion.VisibleIndex = 0;
        colVersion.Width = 60;
        // 
        // colEstado
        // 
        colEstado.Caption = "Estado";
        colEstado.FieldName = "Estado";
        colEstado.Name = "colEstado";
        colEstado.Visible = true;
        colEstado.VisibleIndex = 1;
        colEstado.Width = 70;
        // 
        // colFechaAlta
        // 
        colFechaAlta.Caption = "Fecha de alta";
        colFechaAlta.FieldName = "Fecha de alta";
        colFechaAlta.Name = "colFechaAlta";
        colFechaAlta.Visible = true;
        colFechaAlta.VisibleIndex = 2;
        colFechaAlta.Width = 110;
        // 
        // colNombre
        // 
        colNombre.Caption = "Nombre";
        colNombre.FieldName = "Nombre";
        colNombre.Name = "colNombre";
        colNombre.Visible = true;
        colNombre.VisibleIndex = 3;
        colNombre.Width = 170;
        // 
        // colRendimiento
        // 
        colRendimiento.Caption = "Rendimiento";
        colRendimiento.FieldName = "Rendimiento";
        colRendimiento.Name = "colRendimiento";
        colRendimiento.Visible = true;
        colRendimiento.VisibleIndex = 4;
        colRendimiento.Width = 80;
        // 
        // colRenglones
        // 
        colRenglones.Caption = "Renglones";
        colRenglones.FieldName = "Renglones";
        colRenglones.Name = "colRenglones";
        colRenglones.Visible = true;
        colRenglones.VisibleIndex = 5;
        colRenglones.Width = 70;
        // 
        // colOrdenes
        // 
        colOrdenes.Caption = "Órdenes";
        colOrdenes.FieldName = "Órdenes";
        colOrdenes.Name = "colOrdenes";
        colOrdenes.Visible = true;
        colOrdenes.VisibleIndex = 6;
        colOrdenes.Width = 65;
        // 
        // colGuardo
        // 
        colGuardo.Caption = "Guardó";
        colGuardo.FieldName = "Guardó";
        colGuardo.Name = "colGuardo";
        colGuardo.Visible = true;
        colGuardo.VisibleIndex = 7;
        colGuardo.Width = 120;
        // 
        // lblCambios
        // 
        lblCambios.Appearance.Options.UseTextOptions = true;
        lblCambios.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblCambios.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblCambios.Dock = System.Windows.Forms.DockStyle.Fill;
        lblCambios.Name = "lblCambios";
        lblCambios.Padding = new System.Windows.Forms.Padding(4, 6, 4, 6);
        lblCambios.TabIndex = 1;
        // 
        // gridDetalle
        // 
        gridDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
        gridDetalle.MainView = viewDetalle;
        gridDetalle.Name = "gridDetalle";
        gridDetalle.TabIndex = 2;
        gridDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewDetalle });
        // 
        // viewDetalle
        // 
        viewDetalle.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colTipo, colClave, colInsumo, colCantidad, colMerma, colEtapa });
        viewDetalle.GridControl = gridDetalle;
        viewDetalle.Name = "viewDetalle";
        viewDetalle.OptionsBehavior.Editable = false;
        viewDetalle.OptionsView.ShowGroupPanel = false;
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
        // colClave
        // 
        colClave.Caption = "Clave";
        colClave.FieldName = "Clave";
        colClave.Name = "colClave";
        colClave.Visible = true;
        colClave.VisibleIndex = 1;
        colClave.Width = 90;
        // 
        // colInsumo
        // 
        colInsumo.Caption = "Insumo o sub-receta";
        colInsumo.FieldName = "Insumo o sub-receta";
        colInsumo.Name = "colInsumo";
        colInsumo.Visible = true;
        colInsumo.VisibleIndex = 2;
        colInsumo.Width = 230;
        // 
        // colCantidad
        // 
        colCantidad.Caption = "Cantidad (por rendimiento)";
        colCantidad.FieldName = "Cantidad";
        colCantidad.Name = "colCantidad";
        colCantidad.Visible = true;
        colCantidad.VisibleIndex = 3;
        colCantidad.Width = 110;
        // 
        // colMerma
        // 
        colMerma.Caption = "% Merma";
        colMerma.FieldName = "% Merma";
        colMerma.Name = "colMerma";
        colMerma.Visible = true;
        colMerma.VisibleIndex = 4;
        colMerma.Width = 70;
        // 
        // colEtapa
        // 
        colEtapa.Caption = "Etapa";
        colEtapa.FieldName = "Etapa";
        colEtapa.Name = "colEtapa";
        colEtapa.Visible = true;
        colEtapa.VisibleIndex = 5;
        colEtapa.Width = 110;
        // 
        // flpPie
        // 
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpPie.Name = "flpPie";
        flpPie.Padding = new System.Windows.Forms.Padding(6);
        flpPie.TabIndex = 2;
        // 
        // btnCerrar
        // 
        btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(90, 30);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        // 
        // FrmVersionesReceta
        // 
        CancelButton = btnCerrar;
        ClientSize = new System.Drawing.Size(820, 560);
        Controls.Add(tlpCuerpo);
        Controls.Add(lblInstruccion);
        Controls.Add(flpPie);
        Name = "FrmVersionesReceta";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmVersionesReceta_Load;
        tlpCuerpo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridVersiones).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewVersiones).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridDetalle).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewDetalle).EndInit();
        flpPie.ResumeLayout(false);
        flpPie.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
    #endregion

    private DevExpress.XtraEditors.LabelControl lblInstruccion;
    private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
    private DevExpress.XtraGrid.GridControl gridVersiones;
    private DevExpress.XtraGrid.Views.Grid.GridView viewVersiones;
    private DevExpress.XtraGrid.Columns.GridColumn colVersion;
    private DevExpress.XtraGrid.Columns.GridColumn colEstado;
    private DevExpress.XtraGrid.Columns.GridColumn colFechaAlta;
    private DevExpress.XtraGrid.Columns.GridColumn colNombre;
    private DevExpress.XtraGrid.Columns.GridColumn colRendimiento;
    private DevExpress.XtraGrid.Columns.GridColumn colRenglones;
    private DevExpress.XtraGrid.Columns.GridColumn colOrdenes;
    private DevExpress.XtraGrid.Columns.GridColumn colGuardo;
    private DevExpress.XtraEditors.LabelControl lblCambios;
    private DevExpress.XtraGrid.GridControl gridDetalle;
    private DevExpress.XtraGrid.Views.Grid.GridView viewDetalle;
    private DevExpress.XtraGrid.Columns.GridColumn colTipo;
    private DevExpress.XtraGrid.Columns.GridColumn colClave;
    private DevExpress.XtraGrid.Columns.GridColumn colInsumo;
    private DevExpress.XtraGrid.Columns.GridColumn colCantidad;
    private DevExpress.XtraGrid.Columns.GridColumn colMerma;
    private DevExpress.XtraGrid.Columns.GridColumn colEtapa;
    private System.Windows.Forms.FlowLayoutPanel flpPie;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;
}
