namespace IxriZo.Consultas;

partial class FrmEncabezadosPantallas
{
    private System.ComponentModel.IContainer? components = null;

    private System.Windows.Forms.TableLayoutPanel tlpRaiz;
    private DevExpress.XtraEditors.LabelControl lblAviso;

    private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
    private System.Windows.Forms.TableLayoutPanel tlpIzquierda;
    private DevExpress.XtraEditors.TextEdit txtBuscar;
    private DevExpress.XtraGrid.GridControl gridPantallas;
    private DevExpress.XtraGrid.Views.Grid.GridView gvPantallas;
    private DevExpress.XtraGrid.Columns.GridColumn colTitulo;
    private DevExpress.XtraGrid.Columns.GridColumn colRenombradas;
    private DevExpress.XtraGrid.Columns.GridColumn colColumnas;
    private DevExpress.XtraGrid.Columns.GridColumn colUltimaVez;
    private DevExpress.XtraGrid.Columns.GridColumn colClave;

    private System.Windows.Forms.TableLayoutPanel tlpDerecha;
    private DevExpress.XtraTab.XtraTabControl tabDetalle;
    private DevExpress.XtraTab.XtraTabPage pagColumnas;
    private DevExpress.XtraGrid.GridControl gridColumnas;
    private DevExpress.XtraGrid.Views.Grid.GridView gvColumnas;
    private DevExpress.XtraGrid.Columns.GridColumn colCampo;
    private DevExpress.XtraGrid.Columns.GridColumn colOriginal;
    private DevExpress.XtraGrid.Columns.GridColumn colPublicado;
    private DevExpress.XtraGrid.Columns.GridColumn colUltimaVezColumna;
    private DevExpress.XtraTab.XtraTabPage pagBitacora;
    private DevExpress.XtraGrid.GridControl gridBitacora;
    private DevExpress.XtraGrid.Views.Grid.GridView gvBitacora;

    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnRestaurar;
    private DevExpress.XtraEditors.SimpleButton btnActualizar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        lblAviso = new DevExpress.XtraEditors.LabelControl();
        tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
        tlpIzquierda = new System.Windows.Forms.TableLayoutPanel();
        txtBuscar = new DevExpress.XtraEditors.TextEdit();
        gridPantallas = new DevExpress.XtraGrid.GridControl();
        gvPantallas = new DevExpress.XtraGrid.Views.Grid.GridView();
        colTitulo = new DevExpress.XtraGrid.Columns.GridColumn();
        colRenombradas = new DevExpress.XtraGrid.Columns.GridColumn();
        colColumnas = new DevExpress.XtraGrid.Columns.GridColumn();
        colUltimaVez = new DevExpress.XtraGrid.Columns.GridColumn();
        colClave = new DevExpress.XtraGrid.Columns.GridColumn();
        tlpDerecha = new System.Windows.Forms.TableLayoutPanel();
        tabDetalle = new DevExpress.XtraTab.XtraTabControl();
        pagColumnas = new DevExpress.XtraTab.XtraTabPage();
        gridColumnas = new DevExpress.XtraGrid.GridControl();
        gvColumnas = new DevExpress.XtraGrid.Views.Grid.GridView();
        colCampo = new DevExpress.XtraGrid.Columns.GridColumn();
        colOriginal = new DevExpress.XtraGrid.Columns.GridColumn();
        colPublicado = new DevExpress.XtraGrid.Columns.GridColumn();
        colUltimaVezColumna = new DevExpress.XtraGrid.Columns.GridColumn();
        pagBitacora = new DevExpress.XtraTab.XtraTabPage();
        gridBitacora = new DevExpress.XtraGrid.GridControl();
        gvBitacora = new DevExpress.XtraGrid.Views.Grid.GridView();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnRestaurar = new DevExpress.XtraEditors.SimpleButton();
        btnActualizar = new DevExpress.XtraEditors.SimpleButton();
        tlpRaiz.SuspendLayout();
        tlpCuerpo.SuspendLayout();
        tlpIzquierda.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridPantallas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvPantallas).BeginInit();
        tlpDerecha.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)tabDetalle).BeginInit();
        tabDetalle.SuspendLayout();
        pagColumnas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridColumnas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvColumnas).BeginInit();
        pagBitacora.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridBitacora).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvBitacora).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpRaiz
        //
        tlpRaiz.ColumnCount = 1;
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.Controls.Add(lblAviso, 0, 0);
        tlpRaiz.Controls.Add(tlpCuerpo, 0, 1);
        tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpRaiz.Location = new System.Drawing.Point(0, 0);
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.Padding = new System.Windows.Forms.Padding(8);
        tlpRaiz.RowCount = 2;
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.Size = new System.Drawing.Size(980, 520);
        tlpRaiz.TabIndex = 0;
        //
        // lblAviso
        //
        lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAviso.Dock = System.Windows.Forms.DockStyle.Fill;
        lblAviso.Location = new System.Drawing.Point(11, 11);
        lblAviso.Name = "lblAviso";
        lblAviso.Size = new System.Drawing.Size(958, 13);
        lblAviso.TabIndex = 0;
        lblAviso.Text = "Solo aparecen las pantallas abiertas desde esta versión; una columna"
                      + " que la pantalla arma con ciertos filtros aparece hasta que alguien la ve.";
        //
        // tlpCuerpo
        //
        tlpCuerpo.ColumnCount = 2;
        tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 38F));
        tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 62F));
        tlpCuerpo.Controls.Add(tlpIzquierda, 0, 0);
        tlpCuerpo.Controls.Add(tlpDerecha, 1, 0);
        tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpCuerpo.Location = new System.Drawing.Point(11, 30);
        tlpCuerpo.Name = "tlpCuerpo";
        tlpCuerpo.RowCount = 1;
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpCuerpo.Size = new System.Drawing.Size(958, 479);
        tlpCuerpo.TabIndex = 1;
        //
        // tlpIzquierda
        //
        tlpIzquierda.ColumnCount = 1;
        tlpIzquierda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpIzquierda.Controls.Add(txtBuscar, 0, 0);
        tlpIzquierda.Controls.Add(gridPantallas, 0, 1);
        tlpIzquierda.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpIzquierda.Location = new System.Drawing.Point(3, 3);
        tlpIzquierda.Name = "tlpIzquierda";
        tlpIzquierda.RowCount = 2;
        tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpIzquierda.Size = new System.Drawing.Size(358, 473);
        tlpIzquierda.TabIndex = 0;
        //
        // txtBuscar
        //
        txtBuscar.Dock = System.Windows.Forms.DockStyle.Fill;
        txtBuscar.Location = new System.Drawing.Point(3, 3);
        txtBuscar.Name = "txtBuscar";
        txtBuscar.Properties.NullValuePrompt = "Buscar pantalla…";
        txtBuscar.Size = new System.Drawing.Size(352, 20);
        txtBuscar.TabIndex = 0;
        txtBuscar.EditValueChanged += TxtBuscar_EditValueChanged;
        //
        // gridPantallas
        //
        gridPantallas.Dock = System.Windows.Forms.DockStyle.Fill;
        gridPantallas.Location = new System.Drawing.Point(3, 29);
        gridPantallas.MainView = gvPantallas;
        gridPantallas.Name = "gridPantallas";
        gridPantallas.Size = new System.Drawing.Size(352, 441);
        gridPantallas.TabIndex = 1;
        gridPantallas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPantallas });
        //
        // gvPantallas
        //
        gvPantallas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
        {
            colTitulo, colColumnas, colRenombradas, colUltimaVez, colClave
        });
        gvPantallas.GridControl = gridPantallas;
        gvPantallas.Name = "gvPantallas";
        gvPantallas.OptionsBehavior.ReadOnly = true;
        gvPantallas.OptionsView.ShowGroupPanel = false;
        gvPantallas.FocusedRowChanged += GvPantallas_FocusedRowChanged;
        //
        // colTitulo
        //
        colTitulo.Caption = "Pantalla";
        colTitulo.FieldName = "Titulo";
        colTitulo.Name = "colTitulo";
        colTitulo.Visible = true;
        colTitulo.VisibleIndex = 0;
        //
        // colColumnas
        //
        colColumnas.Caption = "Columnas";
        colColumnas.FieldName = "Columnas";
        colColumnas.Name = "colColumnas";
        colColumnas.Visible = true;
        colColumnas.VisibleIndex = 1;
        //
        // colRenombradas
        //
        colRenombradas.Caption = "Renombradas";
        colRenombradas.FieldName = "Renombradas";
        colRenombradas.Name = "colRenombradas";
        colRenombradas.Visible = true;
        colRenombradas.VisibleIndex = 2;
        //
        // colUltimaVez
        //
        colUltimaVez.Caption = "Última vez vista";
        colUltimaVez.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        colUltimaVez.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        colUltimaVez.FieldName = "UltimaVez";
        colUltimaVez.Name = "colUltimaVez";
        colUltimaVez.Visible = true;
        colUltimaVez.VisibleIndex = 3;
        //
        // colClave
        //
        colClave.Caption = "Clave";
        colClave.FieldName = "Clave";
        colClave.Name = "colClave";
        colClave.Visible = true;
        colClave.VisibleIndex = 4;
        //
        // tlpDerecha
        //
        tlpDerecha.ColumnCount = 1;
        tlpDerecha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpDerecha.Controls.Add(tabDetalle, 0, 0);
        tlpDerecha.Controls.Add(flpBotones, 0, 1);
        tlpDerecha.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpDerecha.Location = new System.Drawing.Point(367, 3);
        tlpDerecha.Name = "tlpDerecha";
        tlpDerecha.RowCount = 2;
        tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpDerecha.Size = new System.Drawing.Size(588, 473);
        tlpDerecha.TabIndex = 1;
        //
        // tabDetalle
        //
        tabDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
        tabDetalle.Location = new System.Drawing.Point(3, 3);
        tabDetalle.Name = "tabDetalle";
        tabDetalle.SelectedTabPage = pagColumnas;
        tabDetalle.Size = new System.Drawing.Size(582, 430);
        tabDetalle.TabIndex = 0;
        tabDetalle.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { pagColumnas, pagBitacora });
        //
        // pagColumnas
        //
        pagColumnas.Controls.Add(gridColumnas);
        pagColumnas.Name = "pagColumnas";
        pagColumnas.Size = new System.Drawing.Size(580, 405);
        pagColumnas.Text = "Columnas";
        //
        // gridColumnas
        //
        gridColumnas.Dock = System.Windows.Forms.DockStyle.Fill;
        gridColumnas.Location = new System.Drawing.Point(0, 0);
        gridColumnas.MainView = gvColumnas;
        gridColumnas.Name = "gridColumnas";
        gridColumnas.Size = new System.Drawing.Size(580, 405);
        gridColumnas.TabIndex = 0;
        gridColumnas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvColumnas });
        //
        // gvColumnas
        //
        gvColumnas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
        {
            colCampo, colOriginal, colPublicado, colUltimaVezColumna
        });
        gvColumnas.GridControl = gridColumnas;
        gvColumnas.Name = "gvColumnas";
        gvColumnas.OptionsView.ShowGroupPanel = false;
        gvColumnas.ValidatingEditor += GvColumnas_ValidatingEditor;
        //
        // colCampo
        //
        colCampo.Caption = "Campo";
        colCampo.FieldName = "Campo";
        colCampo.Name = "colCampo";
        colCampo.OptionsColumn.AllowEdit = false;
        colCampo.Visible = true;
        colCampo.VisibleIndex = 0;
        //
        // colOriginal
        //
        colOriginal.Caption = "Nombre original";
        colOriginal.FieldName = "Original";
        colOriginal.Name = "colOriginal";
        colOriginal.OptionsColumn.AllowEdit = false;
        colOriginal.Visible = true;
        colOriginal.VisibleIndex = 1;
        //
        // colPublicado
        //
        colPublicado.Caption = "Encabezado publicado";
        colPublicado.FieldName = "Publicado";
        colPublicado.Name = "colPublicado";
        colPublicado.Visible = true;
        colPublicado.VisibleIndex = 2;
        //
        // colUltimaVezColumna
        //
        colUltimaVezColumna.Caption = "Última vez vista";
        colUltimaVezColumna.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        colUltimaVezColumna.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        colUltimaVezColumna.FieldName = "UltimaVez";
        colUltimaVezColumna.Name = "colUltimaVezColumna";
        colUltimaVezColumna.OptionsColumn.AllowEdit = false;
        colUltimaVezColumna.Visible = true;
        colUltimaVezColumna.VisibleIndex = 3;
        //
        // pagBitacora
        //
        pagBitacora.Controls.Add(gridBitacora);
        pagBitacora.Name = "pagBitacora";
        pagBitacora.Size = new System.Drawing.Size(580, 405);
        pagBitacora.Text = "Bitácora";
        //
        // gridBitacora
        //
        gridBitacora.Dock = System.Windows.Forms.DockStyle.Fill;
        gridBitacora.Location = new System.Drawing.Point(0, 0);
        gridBitacora.MainView = gvBitacora;
        gridBitacora.Name = "gridBitacora";
        gridBitacora.Size = new System.Drawing.Size(580, 405);
        gridBitacora.TabIndex = 0;
        gridBitacora.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvBitacora });
        //
        // gvBitacora
        //
        gvBitacora.GridControl = gridBitacora;
        gvBitacora.Name = "gvBitacora";
        gvBitacora.OptionsBehavior.ReadOnly = true;
        gvBitacora.OptionsView.ShowGroupPanel = false;
        //
        // flpBotones
        //
        flpBotones.Anchor = System.Windows.Forms.AnchorStyles.Right;
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Controls.Add(btnRestaurar);
        flpBotones.Controls.Add(btnActualizar);
        flpBotones.Location = new System.Drawing.Point(197, 439);
        flpBotones.Name = "flpBotones";
        flpBotones.Size = new System.Drawing.Size(388, 31);
        flpBotones.TabIndex = 1;
        //
        // btnGuardar
        //
        btnGuardar.Location = new System.Drawing.Point(3, 3);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(120, 26);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += BtnGuardar_Click;
        //
        // btnRestaurar
        //
        btnRestaurar.Location = new System.Drawing.Point(129, 3);
        btnRestaurar.Name = "btnRestaurar";
        btnRestaurar.Size = new System.Drawing.Size(130, 26);
        btnRestaurar.TabIndex = 1;
        btnRestaurar.Text = "Restaurar nombre";
        btnRestaurar.Click += BtnRestaurar_Click;
        //
        // btnActualizar
        //
        btnActualizar.Location = new System.Drawing.Point(265, 3);
        btnActualizar.Name = "btnActualizar";
        btnActualizar.Size = new System.Drawing.Size(120, 26);
        btnActualizar.TabIndex = 2;
        btnActualizar.Text = "Actualizar (F5)";
        btnActualizar.Click += BtnActualizar_Click;
        //
        // FrmEncabezadosPantallas
        //
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(980, 520);
        Controls.Add(tlpRaiz);
        Name = "FrmEncabezadosPantallas";
        Text = "Encabezados de las pantallas";
        Load += FrmEncabezadosPantallas_Load;
        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        tlpCuerpo.ResumeLayout(false);
        tlpIzquierda.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridPantallas).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvPantallas).EndInit();
        tlpDerecha.ResumeLayout(false);
        tlpDerecha.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)tabDetalle).EndInit();
        tabDetalle.ResumeLayout(false);
        pagColumnas.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridColumnas).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvColumnas).EndInit();
        pagBitacora.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridBitacora).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvBitacora).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
