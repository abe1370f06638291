namespace IxriZo.Inventario;

// Diseñador del conteo físico, escrito como código.
//
// Orden de apilado, arriba a abajo:
//   raíz: [encabezado, acciones, filtros, panel de escaneo, búsqueda,
//          grid (llena), renglón de totales]

public partial class FrmConteoFisico : DevExpress.XtraEditors.XtraForm
{
    private void InitializeComponent()
    {
        gcEncabezado = new DevExpress.XtraEditors.GroupControl();
        lblAlmacenLabel = new DevExpress.XtraEditors.LabelControl();
        lueAlmacen = new DevExpress.XtraEditors.LookUpEdit();
        lblFolioLabel = new DevExpress.XtraEditors.LabelControl();
        lblFolio = new DevExpress.XtraEditors.LabelControl();
        lblEstadoLabel = new DevExpress.XtraEditors.LabelControl();
        lblEstado = new DevExpress.XtraEditors.LabelControl();
        lblFechaLabel = new DevExpress.XtraEditors.LabelControl();
        lblFecha = new DevExpress.XtraEditors.LabelControl();
        btnNuevoConteo = new DevExpress.XtraEditors.SimpleButton();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnAplicarAjustes = new DevExpress.XtraEditors.SimpleButton();
        btnCerrarConteo = new DevExpress.XtraEditors.SimpleButton();
        btnHistorial = new DevExpress.XtraEditors.SimpleButton();
        btnImportar = new DevExpress.XtraEditors.SimpleButton();
        btnExportarExcel = new DevExpress.XtraEditors.SimpleButton();
        btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        gcFiltros = new DevExpress.XtraEditors.GroupControl();
        lblProveedorLabel = new DevExpress.XtraEditors.LabelControl();
        lueProveedor = new DevExpress.XtraEditors.LookUpEdit();
        lblFamiliaLabel = new DevExpress.XtraEditors.LabelControl();
        lueFamilia = new DevExpress.XtraEditors.LookUpEdit();
        lblSubfamiliaLabel = new DevExpress.XtraEditors.LabelControl();
        lueSubfamilia = new DevExpress.XtraEditors.LookUpEdit();
        lblCategoriaLabel = new DevExpress.XtraEditors.LabelControl();
        lueCategoria = new DevExpress.XtraEditors.LookUpEdit();
        gcEscaneo = new DevExpress.XtraEditors.GroupControl();
        lblCodigoLabel = new DevExpress.XtraEditors.LabelControl();
        txtCodigo = new DevExpress.XtraEditors.TextEdit();
        lblCantidadLabel = new DevExpress.XtraEditors.LabelControl();
        txtCantidad = new DevExpress.XtraEditors.TextEdit();
        lblUbicacionEsc = new DevExpress.XtraEditors.LabelControl();
        lueUbicacionEsc = new DevExpress.XtraEditors.LookUpEdit();
        lblUnidadEsc = new DevExpress.XtraEditors.LabelControl();
        cboUnidadEsc = new DevExpress.XtraEditors.ComboBoxEdit();
        chkAuxiliarEsc = new DevExpress.XtraEditors.CheckEdit();
        btnAgregarEscaneo = new DevExpress.XtraEditors.SimpleButton();
        btnDeshacerEscaneo = new DevExpress.XtraEditors.SimpleButton();
        lblUltimoEscaneo = new DevExpress.XtraEditors.LabelControl();
        pnlBuscar = new DevExpress.XtraEditors.PanelControl();
        lblBuscar = new DevExpress.XtraEditors.LabelControl();
        txtBuscar = new DevExpress.XtraEditors.TextEdit();
        chkSoloDiferencias = new DevExpress.XtraEditors.CheckEdit();
        gridConteo = new DevExpress.XtraGrid.GridControl();
        gridViewConteo = new DevExpress.XtraGrid.Views.Grid.GridView();
        lblStats = new DevExpress.XtraEditors.LabelControl();
        _chkCeroNoCapturado = new DevExpress.XtraEditors.CheckEdit();
        _chkSegundaCaptura = new DevExpress.XtraEditors.CheckEdit();
        _lblUbicacionFiltro = new DevExpress.XtraEditors.LabelControl();
        _lueUbicacionFiltro = new DevExpress.XtraEditors.LookUpEdit();
        _chkTraerPorFiltros = new DevExpress.XtraEditors.CheckEdit();
        _chkTraerPorCiclo = new DevExpress.XtraEditors.CheckEdit();
        ((System.ComponentModel.ISupportInitialize)gcEncabezado).BeginInit();
        raiz = new System.Windows.Forms.TableLayoutPanel();
        tlpEncabezado = new System.Windows.Forms.TableLayoutPanel();
        flowAcciones = new System.Windows.Forms.FlowLayoutPanel();
        tlpFiltros = new System.Windows.Forms.TableLayoutPanel();
        tlpEscaneo = new System.Windows.Forms.TableLayoutPanel();
        tlpBuscar = new System.Windows.Forms.TableLayoutPanel();
        gcEncabezado.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkCeroNoCapturado.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkSegundaCaptura.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_lueUbicacionFiltro.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkTraerPorFiltros.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkTraerPorCiclo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gcFiltros).BeginInit();
        gcFiltros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lueProveedor.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueFamilia.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueSubfamilia.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueCategoria.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gcEscaneo).BeginInit();
        gcEscaneo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtCodigo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtCantidad.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueUbicacionEsc.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cboUnidadEsc.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkAuxiliarEsc.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)pnlBuscar).BeginInit();
        pnlBuscar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloDiferencias.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridConteo).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridViewConteo).BeginInit();
        this.SuspendLayout();
        //
        // gcEncabezado - datos del conteo actual
        //
        this.gcEncabezado.Name = "gcEncabezado";
        this.gcEncabezado.TabIndex = 0;
        this.gcEncabezado.Text = "Conteo Actual";
        tlpEncabezado.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpEncabezado.ColumnCount = 4;
        tlpEncabezado.RowCount = 3;
        tlpEncabezado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 68F));
        tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 56F));
        tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        tlpEncabezado.Controls.Add(lblAlmacenLabel, 0, 0);
        tlpEncabezado.Controls.Add(lueAlmacen, 1, 0);
        tlpEncabezado.Controls.Add(lblFolioLabel, 2, 0);
        tlpEncabezado.Controls.Add(lblFolio, 3, 0);
        tlpEncabezado.Controls.Add(lblEstadoLabel, 0, 1);
        tlpEncabezado.Controls.Add(lblEstado, 1, 1);
        tlpEncabezado.Controls.Add(lblFechaLabel, 2, 1);
        tlpEncabezado.Controls.Add(lblFecha, 3, 1);
        tlpEncabezado.Controls.Add(_chkCeroNoCapturado, 0, 2);
        tlpEncabezado.SetColumnSpan(_chkCeroNoCapturado, 2);
        tlpEncabezado.Controls.Add(_chkSegundaCaptura, 2, 2);
        tlpEncabezado.SetColumnSpan(_chkSegundaCaptura, 2);
        this.gcEncabezado.Controls.Add(tlpEncabezado);
        this.gcEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
        this.gcEncabezado.Height = 114;
        //
        // _chkCeroNoCapturado
        //
        this._chkCeroNoCapturado.Dock = System.Windows.Forms.DockStyle.Fill;
        this._chkCeroNoCapturado.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this._chkCeroNoCapturado.TabIndex = 8;
        _chkCeroNoCapturado.Properties.Caption = "Al aplicar, lo NO capturado se ajusta a CERO";
        _chkCeroNoCapturado.ToolTip = "Marcada: los artículos del conteo sin cantidad capturada salen COMPLETOS del inventario al aplicar. Desmarcada: se omiten y conservan su existencia.";
        _chkCeroNoCapturado.CheckedChanged += new System.EventHandler(chkCeroNoCapturado_CheckedChanged);
        //
        // _chkSegundaCaptura
        //
        this._chkSegundaCaptura.Dock = System.Windows.Forms.DockStyle.Fill;
        this._chkSegundaCaptura.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this._chkSegundaCaptura.TabIndex = 9;
        _chkSegundaCaptura.Properties.Caption = "SEGUNDA CAPTURA (verificación a ciegas)";
        _chkSegundaCaptura.ToolTip = "Se captura la pasada que VERIFICA: el primer conteo se oculta para no confirmarlo de memoria.";
        _chkSegundaCaptura.CheckedChanged += new System.EventHandler(chkSegundaCaptura_CheckedChanged);
        // flowAcciones
        this.flowAcciones.Dock = System.Windows.Forms.DockStyle.Top;
        this.flowAcciones.AutoSize = true;
        this.flowAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flowAcciones.WrapContents = true;
        this.flowAcciones.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        this.flowAcciones.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        this.flowAcciones.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.btnNuevoConteo, this.btnGuardar, this.btnConsultar, this.btnImportar,
            this.btnExportarExcel, this.btnHistorial, this.btnCerrarConteo, this.btnAplicarAjustes });
        //
        // Controles de la tabla del encabezado (etiqueta - control)
        //
        this.lblAlmacenLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblAlmacenLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblAlmacenLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblAlmacenLabel.Size = new System.Drawing.Size(56, 16);
        this.lblAlmacenLabel.Text = "Almacén:";
        this.lblAlmacenLabel.TabIndex = 0;
        //
        // lueAlmacen
        //
        this.lueAlmacen.Size = new System.Drawing.Size(260, 20);
        this.lueAlmacen.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lueAlmacen.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.lueAlmacen.TabIndex = 1;
        this.lueAlmacen.Properties.NullText = "-- Seleccionar --";
        this.lueAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.lueAlmacen.EditValueChanging += new DevExpress.XtraEditors.Controls.ChangingEventHandler(this.lueAlmacen_EditValueChanging);
        this.lueAlmacen.EditValueChanged += new System.EventHandler(this.lueAlmacen_EditValueChanged);
        //
        // lblFolioLabel
        //
        this.lblFolioLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblFolioLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblFolioLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblFolioLabel.Size = new System.Drawing.Size(56, 16);
        this.lblFolioLabel.Text = "Folio:";
        this.lblFolioLabel.TabIndex = 2;
        //
        // lblFolio
        //
        this.lblFolio.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblFolio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblFolio.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblFolio.Size = new System.Drawing.Size(56, 16);
        this.lblFolio.Text = "-";
        this.lblFolio.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
        this.lblFolio.Appearance.Options.UseFont = true;
        this.lblFolio.TabIndex = 3;
        //
        // lblEstadoLabel
        //
        this.lblEstadoLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblEstadoLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblEstadoLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblEstadoLabel.Size = new System.Drawing.Size(56, 16);
        this.lblEstadoLabel.Text = "Estado:";
        this.lblEstadoLabel.TabIndex = 4;
        //
        // lblEstado
        //
        this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblEstado.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblEstado.Size = new System.Drawing.Size(56, 16);
        this.lblEstado.Text = "Sin conteo abierto";
        this.lblEstado.TabIndex = 5;
        //
        // lblFechaLabel
        //
        this.lblFechaLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblFechaLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblFechaLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblFechaLabel.Size = new System.Drawing.Size(56, 16);
        this.lblFechaLabel.Text = "Fecha:";
        this.lblFechaLabel.TabIndex = 6;
        //
        // lblFecha
        //
        this.lblFecha.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblFecha.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblFecha.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblFecha.Size = new System.Drawing.Size(56, 16);
        this.lblFecha.Text = "-";
        this.lblFecha.TabIndex = 7;
        //
        // btnNuevoConteo
        //
        this.btnNuevoConteo.Size = new System.Drawing.Size(126, 28);
        this.btnNuevoConteo.Margin = new System.Windows.Forms.Padding(0, 2, 8, 2);
        this.btnNuevoConteo.Text = "Nuevo conteo";
        this.btnNuevoConteo.TabIndex = 10;
        this.btnNuevoConteo.Click += new System.EventHandler(this.btnNuevoConteo_Click);
        //
        // btnGuardar
        //
        this.btnGuardar.Size = new System.Drawing.Size(126, 28);
        this.btnGuardar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 2);
        this.btnGuardar.Text = "Guardar";
        this.btnGuardar.TabIndex = 11;
        this.btnGuardar.ToolTip = "Guarda lo TECLEADO en el grid (Ctrl+S). Lo escaneado se guarda solo, en el momento.";
        this.btnGuardar.Enabled = false;
        this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
        //
        // btnAplicarAjustes
        //
        this.btnAplicarAjustes.Size = new System.Drawing.Size(126, 28);
        this.btnAplicarAjustes.Margin = new System.Windows.Forms.Padding(0, 2, 8, 2);
        this.btnAplicarAjustes.Size = new System.Drawing.Size(140, 28);
        this.btnAplicarAjustes.Text = "Aplicar ajustes…";
        this.btnAplicarAjustes.TabIndex = 17;
        this.btnAplicarAjustes.ToolTip = "Mueve las existencias a lo contado y CIERRA el conteo. Antes de aplicar se enseña qué sale y qué entra.";
        // Negritas: marca la única acción del conteo que MUEVE inventario.
        this.btnAplicarAjustes.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        this.btnAplicarAjustes.Appearance.Options.UseFont = true;
        this.btnAplicarAjustes.Enabled = false;
        this.btnAplicarAjustes.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
        this.btnAplicarAjustes.Appearance.ForeColor = System.Drawing.Color.White;
        this.btnAplicarAjustes.Appearance.Options.UseBackColor = true;
        this.btnAplicarAjustes.Appearance.Options.UseForeColor = true;
        this.btnAplicarAjustes.Click += new System.EventHandler(this.btnAplicarAjustes_Click);
        //
        // btnCerrarConteo
        //
        this.btnCerrarConteo.Size = new System.Drawing.Size(126, 28);
        this.btnCerrarConteo.Margin = new System.Windows.Forms.Padding(24, 2, 8, 2);
        this.btnCerrarConteo.Size = new System.Drawing.Size(140, 28);
        this.btnCerrarConteo.Text = "Cerrar sin aplicar…";
        this.btnCerrarConteo.TabIndex = 16;
        this.btnCerrarConteo.ToolTip = "Cierra el conteo SIN mover existencias. Lo capturado queda en el historial.";
        this.btnCerrarConteo.Enabled = false;
        this.btnCerrarConteo.Click += new System.EventHandler(this.btnCerrarConteo_Click);
        //
        // btnHistorial
        //
        this.btnHistorial.Size = new System.Drawing.Size(126, 28);
        this.btnHistorial.Margin = new System.Windows.Forms.Padding(0, 2, 8, 2);
        this.btnHistorial.Size = new System.Drawing.Size(140, 28);
        this.btnHistorial.Text = "Historial de conteos";
        this.btnHistorial.TabIndex = 15;
        this.btnHistorial.ToolTip = "Lista de todos los conteos de inventario, con su estado y sus diferencias.";
        this.btnHistorial.Click += new System.EventHandler(this.btnHistorial_Click);
        //
        // btnImportar
        //
        this.btnImportar.Size = new System.Drawing.Size(126, 28);
        this.btnImportar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 2);
        this.btnImportar.Text = "Importar…";
        this.btnImportar.TabIndex = 13;
        this.btnImportar.ToolTip = "Crea un conteo nuevo desde un archivo con las columnas Clave y Cantidad (el del colector).";
        this.btnImportar.Click += new System.EventHandler(this.btnImportar_Click);
        //
        // btnExportarExcel
        //
        this.btnExportarExcel.Size = new System.Drawing.Size(126, 28);
        this.btnExportarExcel.Margin = new System.Windows.Forms.Padding(0, 2, 8, 2);
        this.btnExportarExcel.Text = "Exportar a Excel";
        this.btnExportarExcel.TabIndex = 14;
        this.btnExportarExcel.Click += new System.EventHandler(this.btnExportarExcel_Click);
        //
        // btnConsultar
        //
        this.btnConsultar.Size = new System.Drawing.Size(126, 28);
        this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 2);
        this.btnConsultar.Text = "Abrir otro conteo…";
        this.btnConsultar.TabIndex = 12;
        this.btnConsultar.ToolTip = "Abre un conteo anterior para consultarlo.";
        this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
        //
        // gcFiltros - filtros del conteo nuevo
        //
        this.gcFiltros.Name = "gcFiltros";
        this.gcFiltros.TabIndex = 1;
        this.gcFiltros.Text = "Filtros para el conteo nuevo";
        this.tlpFiltros.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpFiltros.ColumnCount = 4;
        this.tlpFiltros.RowCount = 4;
        this.tlpFiltros.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 68F));
        this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 68F));
        this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        this.tlpFiltros.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        this.tlpFiltros.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        this.tlpFiltros.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        this.tlpFiltros.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        this.tlpFiltros.Controls.Add(lblProveedorLabel, 0, 0);
        this.tlpFiltros.Controls.Add(lueProveedor, 1, 0);
        this.tlpFiltros.Controls.Add(lblFamiliaLabel, 2, 0);
        this.tlpFiltros.Controls.Add(lueFamilia, 3, 0);
        this.tlpFiltros.Controls.Add(lblSubfamiliaLabel, 0, 1);
        this.tlpFiltros.Controls.Add(lueSubfamilia, 1, 1);
        this.tlpFiltros.Controls.Add(lblCategoriaLabel, 2, 1);
        this.tlpFiltros.Controls.Add(lueCategoria, 3, 1);
        this.tlpFiltros.Controls.Add(_lblUbicacionFiltro, 0, 2);
        this.tlpFiltros.Controls.Add(_lueUbicacionFiltro, 1, 2);
        this.tlpFiltros.Controls.Add(_chkTraerPorFiltros, 2, 2);
        this.tlpFiltros.SetColumnSpan(_chkTraerPorFiltros, 2);
        this.tlpFiltros.Controls.Add(_chkTraerPorCiclo, 0, 3);
        this.tlpFiltros.SetColumnSpan(_chkTraerPorCiclo, 4);
        this.gcFiltros.Controls.Add(tlpFiltros);
        this.gcFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        this.gcFiltros.Height = 140;
        // Ubicación + traer solo lo que toca contar hoy.
        this._lblUbicacionFiltro.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this._lblUbicacionFiltro.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblUbicacionFiltro.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this._lblUbicacionFiltro.Size = new System.Drawing.Size(56, 16);
        this._lblUbicacionFiltro.Text = "Ubicación:";
        this._lblUbicacionFiltro.TabIndex = 8;
        //
        // _lueUbicacionFiltro
        //
        this._lueUbicacionFiltro.Dock = System.Windows.Forms.DockStyle.Fill;
        this._lueUbicacionFiltro.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this._lueUbicacionFiltro.TabIndex = 9;
        this._lueUbicacionFiltro.Properties.NullText = "-- Todas --";
        this._lueUbicacionFiltro.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        //
        // _chkTraerPorFiltros
        //
        this._chkTraerPorFiltros.Dock = System.Windows.Forms.DockStyle.Fill;
        this._chkTraerPorFiltros.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this._chkTraerPorFiltros.TabIndex = 10;
        this._chkTraerPorFiltros.Checked = true;
        _chkTraerPorFiltros.Properties.Caption = "Traer artículos al grid con estos filtros";
        _chkTraerPorFiltros.ToolTip = "Marcada: el conteo nuevo nace con los artículos que pasan los filtros. Desmarcada: nace VACÍO y solo entra lo que se escanee o se busque; lo que no se cuente conserva su existencia.";
        _chkTraerPorFiltros.CheckedChanged += new System.EventHandler(chkTraerPorFiltros_CheckedChanged);
        //
        // _chkTraerPorCiclo
        //
        this._chkTraerPorCiclo.Dock = System.Windows.Forms.DockStyle.Fill;
        this._chkTraerPorCiclo.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this._chkTraerPorCiclo.TabIndex = 11;
        _chkTraerPorCiclo.Properties.Caption = "Traer solo lo que toca contar hoy";
        _chkTraerPorCiclo.CheckedChanged += new System.EventHandler(chkTraerPorFiltros_CheckedChanged);
        //
        // lblProveedorLabel
        //
        this.lblProveedorLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblProveedorLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblProveedorLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblProveedorLabel.Size = new System.Drawing.Size(56, 16);
        this.lblProveedorLabel.Text = "Proveedor:";
        this.lblProveedorLabel.TabIndex = 0;
        //
        // lueProveedor
        //
        this.lueProveedor.Size = new System.Drawing.Size(200, 20);
        this.lueProveedor.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lueProveedor.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.lueProveedor.TabIndex = 1;
        this.lueProveedor.Properties.NullText = "-- Todos --";
        this.lueProveedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        //
        // lblFamiliaLabel
        //
        this.lblFamiliaLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblFamiliaLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblFamiliaLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblFamiliaLabel.Size = new System.Drawing.Size(56, 16);
        this.lblFamiliaLabel.Text = "Familia:";
        this.lblFamiliaLabel.TabIndex = 2;
        //
        // lueFamilia
        //
        this.lueFamilia.Size = new System.Drawing.Size(170, 20);
        this.lueFamilia.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lueFamilia.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.lueFamilia.TabIndex = 3;
        this.lueFamilia.Properties.NullText = "-- Todas --";
        this.lueFamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.lueFamilia.EditValueChanged += new System.EventHandler(this.lueFamilia_EditValueChanged);
        //
        // lblSubfamiliaLabel
        //
        this.lblSubfamiliaLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblSubfamiliaLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblSubfamiliaLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblSubfamiliaLabel.Size = new System.Drawing.Size(56, 16);
        this.lblSubfamiliaLabel.Text = "Subfamilia:";
        this.lblSubfamiliaLabel.TabIndex = 4;
        //
        // lueSubfamilia
        //
        this.lueSubfamilia.Size = new System.Drawing.Size(170, 20);
        this.lueSubfamilia.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lueSubfamilia.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.lueSubfamilia.TabIndex = 5;
        this.lueSubfamilia.Properties.NullText = "-- Todas --";
        this.lueSubfamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        //
        // lblCategoriaLabel
        //
        this.lblCategoriaLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblCategoriaLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCategoriaLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblCategoriaLabel.Size = new System.Drawing.Size(56, 16);
        this.lblCategoriaLabel.Text = "Categoría:";
        this.lblCategoriaLabel.TabIndex = 6;
        //
        // lueCategoria
        //
        this.lueCategoria.Size = new System.Drawing.Size(170, 20);
        this.lueCategoria.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lueCategoria.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.lueCategoria.TabIndex = 7;
        this.lueCategoria.Properties.NullText = "-- Todas --";
        this.lueCategoria.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        //
        // gcEscaneo - captura por escaneo (Código + Cantidad + Agregar)
        //
        this.gcEscaneo.Name = "gcEscaneo";
        this.gcEscaneo.TabIndex = 2;
        this.gcEscaneo.Text = "Captura por escaneo";
        this.tlpEscaneo.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpEscaneo.ColumnCount = 6;
        this.tlpEscaneo.RowCount = 3;
        this.tlpEscaneo.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        this.tlpEscaneo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 62F));
        this.tlpEscaneo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpEscaneo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 62F));
        this.tlpEscaneo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 104F));
        this.tlpEscaneo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 104F));
        this.tlpEscaneo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 138F));
        this.tlpEscaneo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
        this.tlpEscaneo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
        this.tlpEscaneo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        this.tlpEscaneo.Controls.Add(lblCodigoLabel, 0, 0);
        this.tlpEscaneo.Controls.Add(txtCodigo, 1, 0);
        this.tlpEscaneo.Controls.Add(lblCantidadLabel, 2, 0);
        this.tlpEscaneo.Controls.Add(txtCantidad, 3, 0);
        this.tlpEscaneo.Controls.Add(btnAgregarEscaneo, 4, 0);
        this.tlpEscaneo.Controls.Add(btnDeshacerEscaneo, 5, 0);
        this.tlpEscaneo.Controls.Add(lblUbicacionEsc, 0, 1);
        this.tlpEscaneo.Controls.Add(lueUbicacionEsc, 1, 1);
        this.tlpEscaneo.Controls.Add(lblUnidadEsc, 2, 1);
        this.tlpEscaneo.Controls.Add(cboUnidadEsc, 3, 1);
        this.tlpEscaneo.Controls.Add(chkAuxiliarEsc, 4, 1);
        this.tlpEscaneo.SetColumnSpan(chkAuxiliarEsc, 2);
        this.tlpEscaneo.Controls.Add(lblUltimoEscaneo, 0, 2);
        this.tlpEscaneo.SetColumnSpan(lblUltimoEscaneo, 6);
        this.gcEscaneo.Controls.Add(tlpEscaneo);
        this.gcEscaneo.Dock = System.Windows.Forms.DockStyle.Top;
        this.gcEscaneo.Height = 134;
        //
        // Ubicación / rack + Unidad
        //
        this.lblUbicacionEsc.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblUbicacionEsc.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblUbicacionEsc.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblUbicacionEsc.Size = new System.Drawing.Size(56, 16);
        this.lblUbicacionEsc.Text = "Ubicación:";
        this.lblUbicacionEsc.TabIndex = 7;
        //
        // lueUbicacionEsc
        //
        this.lueUbicacionEsc.Size = new System.Drawing.Size(212, 22);
        this.lueUbicacionEsc.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lueUbicacionEsc.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.lueUbicacionEsc.TabIndex = 8;
        this.lueUbicacionEsc.Properties.NullText = "(sin declarar rack)";
        this.lueUbicacionEsc.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        //
        // lblUnidadEsc
        //
        this.lblUnidadEsc.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblUnidadEsc.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblUnidadEsc.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblUnidadEsc.Size = new System.Drawing.Size(56, 16);
        this.lblUnidadEsc.Text = "Unidad:";
        this.lblUnidadEsc.TabIndex = 9;
        //
        // cboUnidadEsc
        //
        this.cboUnidadEsc.Size = new System.Drawing.Size(150, 22);
        this.cboUnidadEsc.Dock = System.Windows.Forms.DockStyle.Fill;
        this.cboUnidadEsc.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.cboUnidadEsc.TabIndex = 10;
        this.cboUnidadEsc.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        this.cboUnidadEsc.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        //
        // chkAuxiliarEsc
        //
        this.chkAuxiliarEsc.Text = "Contar la existencia AUXILIAR";
        this.chkAuxiliarEsc.Dock = System.Windows.Forms.DockStyle.Fill;
        this.chkAuxiliarEsc.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.chkAuxiliarEsc.TabIndex = 11;
        //
        // lblCodigoLabel
        //
        this.lblCodigoLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblCodigoLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCodigoLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblCodigoLabel.Size = new System.Drawing.Size(56, 16);
        this.lblCodigoLabel.Text = "Código:";
        this.lblCodigoLabel.TabIndex = 0;
        //
        // txtCodigo
        //
        this.txtCodigo.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtCodigo.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.txtCodigo.Size = new System.Drawing.Size(240, 24);
        this.txtCodigo.TabIndex = 1;
        this.txtCodigo.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 11F);
        this.txtCodigo.Properties.Appearance.Options.UseFont = true;
        this.txtCodigo.Properties.NullValuePrompt = "Escanee, teclee la clave o Ctrl+B para buscar...";
        this.txtCodigo.Properties.NullValuePromptShowForEmptyValue = true;
        this.txtCodigo.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCodigo_KeyDown);
        //
        // lblCantidadLabel
        //
        this.lblCantidadLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblCantidadLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCantidadLabel.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblCantidadLabel.Size = new System.Drawing.Size(56, 16);
        this.lblCantidadLabel.Text = "Cantidad:";
        this.lblCantidadLabel.TabIndex = 2;
        //
        // txtCantidad
        //
        this.txtCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.txtCantidad.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.txtCantidad.Size = new System.Drawing.Size(96, 24);
        this.txtCantidad.TabIndex = 3;
        this.txtCantidad.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
        this.txtCantidad.Properties.Appearance.Options.UseFont = true;
        this.txtCantidad.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        this.txtCantidad.Properties.Appearance.Options.UseTextOptions = true;
        this.txtCantidad.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCantidad_KeyDown);
        //
        // btnAgregarEscaneo
        //
        this.btnAgregarEscaneo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnAgregarEscaneo.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.btnAgregarEscaneo.Size = new System.Drawing.Size(96, 24);
        this.btnAgregarEscaneo.Text = "Agregar";
        this.btnAgregarEscaneo.TabIndex = 4;
        this.btnAgregarEscaneo.Appearance.BackColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46);
        this.btnAgregarEscaneo.Appearance.ForeColor = System.Drawing.Color.White;
        this.btnAgregarEscaneo.Appearance.Options.UseBackColor = true;
        this.btnAgregarEscaneo.Appearance.Options.UseForeColor = true;
        this.btnAgregarEscaneo.Click += new System.EventHandler(this.btnAgregarEscaneo_Click);
        //
        // btnDeshacerEscaneo
        //
        this.btnDeshacerEscaneo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnDeshacerEscaneo.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.btnDeshacerEscaneo.Size = new System.Drawing.Size(130, 24);
        this.btnDeshacerEscaneo.Text = "Deshacer último";
        this.btnDeshacerEscaneo.TabIndex = 5;
        this.btnDeshacerEscaneo.Click += new System.EventHandler(this.btnDeshacerEscaneo_Click);
        //
        // lblUltimoEscaneo — en reposo muestra la ayuda del escaneo
        //
        this.lblUltimoEscaneo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblUltimoEscaneo.Text = AyudaEscaneoReposo;
        this.lblUltimoEscaneo.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblUltimoEscaneo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        this.lblUltimoEscaneo.TabIndex = 6;
        this.lblUltimoEscaneo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblUltimoEscaneo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        this.lblUltimoEscaneo.Appearance.Options.UseTextOptions = true;
        this.lblUltimoEscaneo.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold);
        this.lblUltimoEscaneo.Appearance.Options.UseFont = true;
        //
        // pnlBuscar - barra auxiliar en UNA LÍNEA
        //
        this.pnlBuscar.TabIndex = 3;
        this.pnlBuscar.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        this.tlpBuscar.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpBuscar.ColumnCount = 3;
        this.tlpBuscar.RowCount = 1;
        this.tlpBuscar.Padding = new System.Windows.Forms.Padding(4, 4, 8, 4);
        this.tlpBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 52F));
        this.tlpBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 236F));
        this.tlpBuscar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpBuscar.Controls.Add(lblBuscar, 0, 0);
        this.tlpBuscar.Controls.Add(txtBuscar, 1, 0);
        this.tlpBuscar.Controls.Add(chkSoloDiferencias, 2, 0);
        this.pnlBuscar.Controls.Add(tlpBuscar);
        this.pnlBuscar.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlBuscar.Height = 34;
        //
        // Búsqueda
        //
        this.lblBuscar.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblBuscar.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        this.lblBuscar.Size = new System.Drawing.Size(56, 16);
        this.lblBuscar.Text = "Buscar:";
        this.lblBuscar.TabIndex = 0;
        //
        // txtBuscar
        //
        this.txtBuscar.Size = new System.Drawing.Size(280, 20);
        this.txtBuscar.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtBuscar.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.txtBuscar.TabIndex = 1;
        this.txtBuscar.Properties.NullValuePrompt = "Clave o nombre del artículo...";
        this.txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
        this.txtBuscar.EditValueChanged += new System.EventHandler(this.txtBuscar_EditValueChanged);
        //
        // chkSoloDiferencias
        //
        this.chkSoloDiferencias.Size = new System.Drawing.Size(220, 19);
        this.chkSoloDiferencias.Dock = System.Windows.Forms.DockStyle.Fill;
        this.chkSoloDiferencias.Margin = new System.Windows.Forms.Padding(0, 0, 8, 2);
        this.chkSoloDiferencias.TabIndex = 2;
        this.chkSoloDiferencias.Properties.Caption = "Mostrar solo artículos con diferencia";
        this.chkSoloDiferencias.CheckedChanged += new System.EventHandler(this.chkSoloDiferencias_CheckedChanged);
        //
        // gridConteo
        //
        this.gridConteo.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridConteo.MinimumSize = new System.Drawing.Size(0, 120);
        this.gridConteo.Margin = new System.Windows.Forms.Padding(8, 4, 8, 4);
        this.gridConteo.TabIndex = 4;
        this.gridConteo.MainView = this.gridViewConteo;
        this.gridConteo.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridViewConteo });
        this.gridViewConteo.GridControl = this.gridConteo;
        this.gridViewConteo.Name = "gridViewConteo";
        this.gridViewConteo.OptionsView.ShowGroupPanel = false;
        //
        // lblStats
        //
        this.lblStats.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblStats.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.lblStats.Text = "";
        this.lblStats.Margin = new System.Windows.Forms.Padding(8, 0, 8, 4);
        this.lblStats.MinimumSize = new System.Drawing.Size(0, 20);
        this.lblStats.TabIndex = 5;
        this.lblStats.AllowHtmlString = true;
        //
        // raiz - TableLayoutPanel de una columna y 7 renglones: los paneles
        // toman su alto y el grid llena el resto.
        //
        this.raiz.Dock = System.Windows.Forms.DockStyle.Fill;
        this.raiz.ColumnCount = 1;
        this.raiz.RowCount = 7;
        this.raiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.raiz.Controls.Add(this.gcEncabezado, 0, 0);
        this.raiz.Controls.Add(this.flowAcciones, 0, 1);
        this.raiz.Controls.Add(this.gcFiltros, 0, 2);
        this.raiz.Controls.Add(this.gcEscaneo, 0, 3);
        this.raiz.Controls.Add(this.pnlBuscar, 0, 4);
        this.raiz.Controls.Add(this.gridConteo, 0, 5);
        this.raiz.Controls.Add(this.lblStats, 0, 6);
        this.Controls.Add(this.raiz);
        //
        // FrmConteoFisico
        //
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1076, 688);
        this.Name = "FrmConteoFisico";
        this.Text = "Conteo de Inventario Físico";
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        this.Load += new System.EventHandler(this.FrmConteoFisico_Load);
        ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkCeroNoCapturado.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkSegundaCaptura.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_lueUbicacionFiltro.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkTraerPorFiltros.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkTraerPorCiclo.Properties).EndInit();
        gcEncabezado.ResumeLayout(false);
        gcEncabezado.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gcEncabezado).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueProveedor.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueFamilia.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueSubfamilia.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueCategoria.Properties).EndInit();
        gcFiltros.ResumeLayout(false);
        gcFiltros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gcFiltros).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtCodigo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtCantidad.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueUbicacionEsc.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cboUnidadEsc.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkAuxiliarEsc.Properties).EndInit();
        gcEscaneo.ResumeLayout(false);
        gcEscaneo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gcEscaneo).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloDiferencias.Properties).EndInit();
        pnlBuscar.ResumeLayout(false);
        pnlBuscar.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlBuscar).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridViewConteo).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridConteo).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
