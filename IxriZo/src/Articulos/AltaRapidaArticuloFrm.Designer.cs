namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
    {
        private void InitializeComponent()
        {
            this.tabControl = new DevExpress.XtraTab.XtraTabControl();
            this.tabGeneral = new DevExpress.XtraTab.XtraTabPage();
            this.tabInventario = new DevExpress.XtraTab.XtraTabPage();
            this.tabPrecios = new DevExpress.XtraTab.XtraTabPage();
            this.tabCfdi = new DevExpress.XtraTab.XtraTabPage();
            this.tabConfiguracion = new DevExpress.XtraTab.XtraTabPage();
            this.tabControlado = new DevExpress.XtraTab.XtraTabPage();
            this.lblGrupoControlado = new DevExpress.XtraEditors.LabelControl();
            this.lblGrupoControl = new DevExpress.XtraEditors.LabelControl();
            this.lkpGrupoControl = new DevExpress.XtraEditors.LookUpEdit();
            this.lkpClasificacion = new DevExpress.XtraEditors.LookUpEdit();
            this.lblMaxUnidadesReceta = new DevExpress.XtraEditors.LabelControl();
            this.spinMaxUnidadesReceta = new DevExpress.XtraEditors.SpinEdit();
            this.lblRegistroSanitario = new DevExpress.XtraEditors.LabelControl();
            this.txtRegistroSanitario = new DevExpress.XtraEditors.TextEdit();
            this.lblClaveProductoControl = new DevExpress.XtraEditors.LabelControl();
            this.txtClaveProductoControl = new DevExpress.XtraEditors.TextEdit();
            this.lblNotaControlado = new DevExpress.XtraEditors.LabelControl();
            this.tabProveedores = new DevExpress.XtraTab.XtraTabPage();
            this.tabCompuestos = new DevExpress.XtraTab.XtraTabPage();
            this.tabImagen = new DevExpress.XtraTab.XtraTabPage();
            this.picImagen = new DevExpress.XtraEditors.PictureEdit();
            this.btnCargarImagen = new DevExpress.XtraEditors.SimpleButton();
            this.btnPegarImagen = new DevExpress.XtraEditors.SimpleButton();
            this.btnQuitarImagen = new DevExpress.XtraEditors.SimpleButton();
            this.lblInfoImagen = new DevExpress.XtraEditors.LabelControl();
            this.txtSKU = new DevExpress.XtraEditors.TextEdit();
            this.txtCodigoBarras = new DevExpress.XtraEditors.TextEdit();
            this.txtEquivalentes = new DevExpress.XtraEditors.TextEdit();
            this.gridEquivalencias = new DevExpress.XtraGrid.GridControl();
            this.viewEquivalencias = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.txtNombre = new DevExpress.XtraEditors.TextEdit();
            this.memoDescripcion = new DevExpress.XtraEditors.MemoEdit();
            this.lkpFamilia = new DevExpress.XtraEditors.LookUpEdit();
            this.lkpSubFamilia = new DevExpress.XtraEditors.LookUpEdit();
            this.lkpCategoria = new DevExpress.XtraEditors.LookUpEdit();
            this.chkActivo = new DevExpress.XtraEditors.CheckEdit();
            this.chkEsCompuesto = new DevExpress.XtraEditors.CheckEdit();
            this.chkEsInsumo = new DevExpress.XtraEditors.CheckEdit();
            this.chkEsPlatillo = new DevExpress.XtraEditors.CheckEdit();
            this.lblTiempoOrden = new DevExpress.XtraEditors.LabelControl();
            this.lkpTiempoOrden = new DevExpress.XtraEditors.LookUpEdit();
            this.txtCosto = new DevExpress.XtraEditors.TextEdit();
            this.txtStockMinimo = new DevExpress.XtraEditors.TextEdit();
            this.txtStockMaximo = new DevExpress.XtraEditors.TextEdit();
            this.lueAlmacenInv = new DevExpress.XtraEditors.LookUpEdit();
            this.txtExistenciaActual = new DevExpress.XtraEditors.TextEdit();
            this.txtRelacionCompraVenta = new DevExpress.XtraEditors.TextEdit();
            this.lkpUnidadEntrada = new DevExpress.XtraEditors.LookUpEdit();
            this.lkpUnidadSalida = new DevExpress.XtraEditors.LookUpEdit();
            this.chkManejaInventario = new DevExpress.XtraEditors.CheckEdit();
            this.txtPrecioBase = new DevExpress.XtraEditors.TextEdit();
            this.txtPrecioVenta = new DevExpress.XtraEditors.TextEdit();
            this.txtMargenVenta = new DevExpress.XtraEditors.TextEdit();
            this.lkpListaPrecios = new DevExpress.XtraEditors.LookUpEdit();
            this.gridPreciosLista = new DevExpress.XtraGrid.GridControl();
            this.viewPreciosLista = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gridPreciosVolumen = new DevExpress.XtraGrid.GridControl();
            this.viewPreciosVolumen = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lkpClaveSAT = new DevExpress.XtraEditors.LookUpEdit();
            this.lkpUnidadSAT = new DevExpress.XtraEditors.LookUpEdit();
            this.lkpObjetoImpuesto = new DevExpress.XtraEditors.LookUpEdit();
            this.txtIVA = new DevExpress.XtraEditors.SpinEdit();
            this.chkExento = new DevExpress.XtraEditors.CheckEdit();
            this.chkEsPesable = new DevExpress.XtraEditors.CheckEdit();
            this.chkRequiereReceta = new DevExpress.XtraEditors.CheckEdit();
            this.chkManejeLote = new DevExpress.XtraEditors.CheckEdit();
            this.chkEsTelaPorRollo = new DevExpress.XtraEditors.CheckEdit();
            this.chkManejeCaducidad = new DevExpress.XtraEditors.CheckEdit();
            this.chkPermiteVentaSinExistencia = new DevExpress.XtraEditors.CheckEdit();
            this.chkManejaUnidadAuxiliar = new DevExpress.XtraEditors.CheckEdit();
            this.lkpUnidadAuxiliar = new DevExpress.XtraEditors.LookUpEdit();
            this.chkManejaTara = new DevExpress.XtraEditors.CheckEdit();
            this.chkManejaTallas = new DevExpress.XtraEditors.CheckEdit();
            this.txtTaraDefault = new DevExpress.XtraEditors.TextEdit();
            this.gridArticulosProveedor = new DevExpress.XtraGrid.GridControl();
            this.viewArticulosProveedor = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblArticulosProveedor = new DevExpress.XtraEditors.LabelControl();
            this.gridComponentesCompuestos = new DevExpress.XtraGrid.GridControl();
            this.viewComponentesCompuestos = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblComponentesCompuestos = new DevExpress.XtraEditors.LabelControl();
            this.chkEsProductoTerminado = new DevExpress.XtraEditors.CheckEdit();
            this.btnQuitarComponentes = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.lblSKU = new DevExpress.XtraEditors.LabelControl();
            this.lblCodigoBarras = new DevExpress.XtraEditors.LabelControl();
            this.lblEquivalentes = new DevExpress.XtraEditors.LabelControl();
            this.lblNombre = new DevExpress.XtraEditors.LabelControl();
            this.lblDescripcionDetalle = new DevExpress.XtraEditors.LabelControl();
            this.lblFamilia = new DevExpress.XtraEditors.LabelControl();
            this.lblSubFamilia = new DevExpress.XtraEditors.LabelControl();
            this.lblCategoria = new DevExpress.XtraEditors.LabelControl();
            this.lblCosto = new DevExpress.XtraEditors.LabelControl();
            this.lblStockMinimo = new DevExpress.XtraEditors.LabelControl();
            this.lblStockMaximo = new DevExpress.XtraEditors.LabelControl();
            this.lblAlmacenInv = new DevExpress.XtraEditors.LabelControl();
            this.lblExistenciaActual = new DevExpress.XtraEditors.LabelControl();
            this.lblRelacionCompraVenta = new DevExpress.XtraEditors.LabelControl();
            this.lblUnidadEntrada = new DevExpress.XtraEditors.LabelControl();
            this.lblUnidadSalida = new DevExpress.XtraEditors.LabelControl();
            this.lblPrecioBase = new DevExpress.XtraEditors.LabelControl();
            this.lblPrecioVenta = new DevExpress.XtraEditors.LabelControl();
            this.lblMargenVenta = new DevExpress.XtraEditors.LabelControl();
            this.lblResumenPrecio = new DevExpress.XtraEditors.LabelControl();
            this.lblSeccionMasDatos = new DevExpress.XtraEditors.LabelControl();
            this.lblListasPrecios = new DevExpress.XtraEditors.LabelControl();
            this.lblPreciosVolumen = new DevExpress.XtraEditors.LabelControl();
            this.lblClaveSat = new DevExpress.XtraEditors.LabelControl();
            this.lblUnidadSat = new DevExpress.XtraEditors.LabelControl();
            this.lblObjetoImpuesto = new DevExpress.XtraEditors.LabelControl();
            this.lblIva = new DevExpress.XtraEditors.LabelControl();
            this.lblUnidadAuxiliar = new DevExpress.XtraEditors.LabelControl();
            this.lblTaraDefault = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).BeginInit();
            this.tabControl.SuspendLayout();
            this.tabGeneral.SuspendLayout();
            this.tabInventario.SuspendLayout();
            this.tabPrecios.SuspendLayout();
            this.tabCfdi.SuspendLayout();
            this.tabConfiguracion.SuspendLayout();
            this.tabProveedores.SuspendLayout();
            this.tabCompuestos.SuspendLayout();
            this.tabImagen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picImagen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtSKU.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCodigoBarras.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEquivalentes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridEquivalencias)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewEquivalencias)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoDescripcion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpFamilia.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpSubFamilia.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCategoria.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsCompuesto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsInsumo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsPlatillo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTiempoOrden.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCosto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtStockMinimo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtStockMaximo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueAlmacenInv.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtExistenciaActual.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtRelacionCompraVenta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadEntrada.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadSalida.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaInventario.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPrecioBase.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPrecioVenta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMargenVenta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpListaPrecios.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPreciosLista)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPreciosLista)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPreciosVolumen)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPreciosVolumen)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpClaveSAT.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadSAT.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpObjetoImpuesto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtIVA.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkExento.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsPesable.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkRequiereReceta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejeLote.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsTelaPorRollo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejeCaducidad.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkPermiteVentaSinExistencia.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaUnidadAuxiliar.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadAuxiliar.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpClasificacion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpGrupoControl.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinMaxUnidadesReceta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtRegistroSanitario.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClaveProductoControl.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaTara.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaTallas.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtTaraDefault.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridArticulosProveedor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewArticulosProveedor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridComponentesCompuestos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewComponentesCompuestos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsProductoTerminado.Properties)).BeginInit();
            this.SuspendLayout();
            //
            // tabControl
            //
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedTabPage = this.tabGeneral;
            this.tabControl.Size = new System.Drawing.Size(1036, 680);
            this.tabControl.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this.tabGeneral, this.tabInventario, this.tabPrecios, this.tabCfdi,
            this.tabConfiguracion, this.tabControlado, this.tabProveedores, this.tabCompuestos, this.tabImagen});
            //
            // tabGeneral
            //
            this.tabGeneral.Text = "General";
            this.tabGeneral.AutoScroll = true;
            this.tabGeneral.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblSKU, this.txtSKU,
                this.lblNombre, this.txtNombre,
                this.lblFamilia, this.lkpFamilia,
                this.lblSubFamilia, this.lkpSubFamilia,
                this.lblCategoria, this.lkpCategoria,
                this.lblCodigoBarras, this.txtCodigoBarras,
                this.lblEquivalentes, this.gridEquivalencias, this.txtEquivalentes,
                this.chkActivo,
                this.lblDescripcionDetalle, this.memoDescripcion,
            });
            //
            // SKU
            //
            this.lblSKU.Location = new System.Drawing.Point(20, CFG_SANGRIA);
            this.lblSKU.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSKU.Size = new System.Drawing.Size(120, 22);
            this.lblSKU.Text = "Clave";
            this.txtSKU.Location = new System.Drawing.Point(150, 20);
            this.txtSKU.Size = new System.Drawing.Size(300, 28);
            this.txtSKU.Properties.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            //
            // Nombre (en la columna derecha, a la altura de la clave)
            //
            this.lblNombre.Location = new System.Drawing.Point(470, CFG_SANGRIA);
            this.lblNombre.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblNombre.Size = new System.Drawing.Size(100, 22);
            this.lblNombre.Text = "Nombre";
            this.txtNombre.Location = new System.Drawing.Point(580, 20);
            this.txtNombre.Size = new System.Drawing.Size(320, 28);
            this.txtNombre.Properties.MaxLength = 200;
            // --- Descripción larga (ocupa todo el ancho, va debajo de la
            // clasificación) ---
            this.lblDescripcionDetalle.Location = new System.Drawing.Point(20, 376);
            this.lblDescripcionDetalle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDescripcionDetalle.Size = new System.Drawing.Size(120, 22);
            this.lblDescripcionDetalle.Text = "Descripción";
            this.memoDescripcion.Location = new System.Drawing.Point(150, 372);
            this.memoDescripcion.Size = new System.Drawing.Size(840, 150);
            this.memoDescripcion.Properties.MaxLength = 1000;
            this.memoDescripcion.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            //
            // Resumen de precio (derecha) y sección de más datos
            //
            this.tabGeneral.Controls.Add(this.lblPrecioVenta);
            this.tabGeneral.Controls.Add(this.txtPrecioVenta);
            this.tabGeneral.Controls.Add(this.lblMargenVenta);
            this.tabGeneral.Controls.Add(this.txtMargenVenta);
            this.tabGeneral.Controls.Add(this.lblResumenPrecio);
            this.tabGeneral.Controls.Add(this.lblSeccionMasDatos);

            // --- Precio de venta (tecleable) y margen, en la cuadrícula de 2 columnas ---
            this.lblPrecioVenta.Location = new System.Drawing.Point(20, 164);
            this.lblPrecioVenta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblPrecioVenta.Size = new System.Drawing.Size(125, 22);
            this.lblPrecioVenta.Text = "Precio de venta *";
            this.txtPrecioVenta.Name = "txtPrecioVenta";
            this.txtPrecioVenta.Location = new System.Drawing.Point(150, 160);
            this.txtPrecioVenta.Size = new System.Drawing.Size(140, 28);
            this.txtPrecioVenta.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtPrecioVenta.Properties.MaskSettings.Set("mask", "n2");
            this.txtPrecioVenta.Properties.NullValuePrompt = "Con impuestos";
            this.txtPrecioVenta.ToolTip = "Lo que paga el cliente por una unidad, con IVA e IEPS.";
            this.txtPrecioVenta.EditValueChanged += new System.EventHandler(this.txtPrecioVenta_EditValueChanged);

            this.lblMargenVenta.Location = new System.Drawing.Point(300, 164);
            this.lblMargenVenta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblMargenVenta.Size = new System.Drawing.Size(65, 22);
            this.lblMargenVenta.Text = "Margen %";
            this.txtMargenVenta.Name = "txtMargenVenta";
            this.txtMargenVenta.Location = new System.Drawing.Point(370, 160);
            this.txtMargenVenta.Size = new System.Drawing.Size(85, 28);
            this.txtMargenVenta.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtMargenVenta.Properties.MaskSettings.Set("mask", "n2");
            this.txtMargenVenta.ToolTip = "Utilidad sobre el último costo. Tecléela para calcular el precio de venta.";
            this.txtMargenVenta.EditValueChanged += new System.EventHandler(this.txtMargenVenta_EditValueChanged);

            this.lblResumenPrecio.Location = new System.Drawing.Point(490, 158);
            this.lblResumenPrecio.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblResumenPrecio.Size = new System.Drawing.Size(CFG_ANCHO_COL, 34);
            this.lblResumenPrecio.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblResumenPrecio.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblResumenPrecio.Appearance.Options.UseTextOptions = true;
            this.lblResumenPrecio.Text = "";

            // --- "Más datos (opcional)" ---
            this.lblSeccionMasDatos.Location = new System.Drawing.Point(20, 240);
            this.lblSeccionMasDatos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSeccionMasDatos.Size = new System.Drawing.Size(910, 22);
            this.lblSeccionMasDatos.LineVisible = true;
            this.lblSeccionMasDatos.LineLocation = DevExpress.XtraEditors.LineLocation.Bottom;
            this.lblSeccionMasDatos.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblSeccionMasDatos.Appearance.Options.UseFont = true;
            this.lblSeccionMasDatos.Text = "Más datos (opcional)";
            this.lblFamilia.Location = new System.Drawing.Point(20, 70);
            this.lblFamilia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblFamilia.Size = new System.Drawing.Size(120, 22);
            this.lblFamilia.Text = "Familia";
            this.lkpFamilia.Location = new System.Drawing.Point(150, 66);
            this.lkpFamilia.Size = new System.Drawing.Size(300, 28);
            this.lkpFamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lkpFamilia.EditValueChanged += new System.EventHandler(this.lkpFamilia_EditValueChanged);
            this.lblSubFamilia.Location = new System.Drawing.Point(470, 70);
            this.lblSubFamilia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSubFamilia.Size = new System.Drawing.Size(100, 22);
            this.lblSubFamilia.Text = "Subfamilia";
            this.lkpSubFamilia.Location = new System.Drawing.Point(580, 66);
            this.lkpSubFamilia.Size = new System.Drawing.Size(320, 28);
            this.lkpSubFamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblCategoria.Location = new System.Drawing.Point(20, 116);
            this.lblCategoria.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCategoria.Size = new System.Drawing.Size(120, 22);
            this.lblCategoria.Text = "Categoría";
            this.lkpCategoria.Location = new System.Drawing.Point(150, 112);
            this.lkpCategoria.Size = new System.Drawing.Size(300, 28);
            this.lkpCategoria.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblCodigoBarras.Location = new System.Drawing.Point(470, 116);
            this.lblCodigoBarras.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCodigoBarras.Size = new System.Drawing.Size(100, 22);
            this.lblCodigoBarras.Text = "Código barras";
            this.txtCodigoBarras.Location = new System.Drawing.Point(580, 112);
            this.txtCodigoBarras.Size = new System.Drawing.Size(320, 28);
            this.lblEquivalentes.Location = new System.Drawing.Point(20, 162);
            this.lblEquivalentes.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblEquivalentes.Size = new System.Drawing.Size(120, 22);
            this.lblEquivalentes.Text = "Equivalencias";
            this.gridEquivalencias.Location = new System.Drawing.Point(150, 158);
            this.gridEquivalencias.MainView = this.viewEquivalencias;
            this.gridEquivalencias.Size = new System.Drawing.Size(840, 170);
            this.gridEquivalencias.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewEquivalencias });
            this.viewEquivalencias.GridControl = this.gridEquivalencias;
            this.viewEquivalencias.Name = "viewEquivalencias";
            this.txtEquivalentes.Location = new System.Drawing.Point(150, 336);
            this.txtEquivalentes.Size = new System.Drawing.Size(840, 28);
            this.txtEquivalentes.Visible = false;
            this.chkActivo.Location = new System.Drawing.Point(20, 336);
            this.chkActivo.Size = new System.Drawing.Size(220, CFG_SANGRIA);
            this.chkActivo.Properties.AutoWidth = false;
            this.chkActivo.Properties.Caption = "Activo";
            this.chkEsCompuesto.Location = new System.Drawing.Point(350, 132);
            this.chkEsCompuesto.Size = new System.Drawing.Size(220, CFG_SANGRIA);
            this.chkEsCompuesto.Properties.AutoWidth = false;
            this.chkEsCompuesto.Properties.Caption = "Es compuesto";
            this.chkEsInsumo.Location = new System.Drawing.Point(350, 168);
            this.chkEsInsumo.Size = new System.Drawing.Size(300, CFG_SANGRIA);
            this.chkEsInsumo.Properties.AutoWidth = false;
            this.chkEsInsumo.Properties.Caption = "Es insumo (ocultar del buscador del POS)";
            this.chkEsPlatillo.Location = new System.Drawing.Point(350, 240);
            this.chkEsPlatillo.Size = new System.Drawing.Size(CFG_ANCHO_COL, CFG_SANGRIA);
            this.chkEsPlatillo.Properties.AutoWidth = false;
            this.chkEsPlatillo.Properties.Caption = "Es platillo (comanda y carta de las plataformas)";
            this.chkEsPlatillo.ToolTip = "Se marca en lo que se sirve en el restaurante. La carta que se publica " +
                "en las plataformas de reparto (Deliverect) lleva solo los platillos, y con " +
                "«Mostrar solo artículos marcados como platillo» encendida en Configuración, la " +
                "comanda y el kiosko enseñan solo éstos. Nace sin marcar.";
            this.chkEsPlatillo.Visible = false;
            // Tiempo de ordenado: en qué tiempo sale el platillo a la cocina
            // (Entrada, Plato fuerte, Postre…).
            this.lblTiempoOrden.Location = new System.Drawing.Point(350, 272);
            this.lblTiempoOrden.Size = new System.Drawing.Size(140, 20);
            this.lblTiempoOrden.Text = "Tiempo de ordenado:";
            this.lblTiempoOrden.Visible = false;
            this.lkpTiempoOrden.Location = new System.Drawing.Point(500, 270);
            this.lkpTiempoOrden.Size = new System.Drawing.Size(200, CFG_SANGRIA);
            this.lkpTiempoOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lkpTiempoOrden.Properties.NullText = "(el que le toque)";
            this.lkpTiempoOrden.Properties.ShowHeader = false;
            this.lkpTiempoOrden.ToolTip = "En qué tiempo sale este platillo a la cocina (Entrada, Plato fuerte, " +
                "Postre…). «(el que le toque)»: el último capturado o el primero, según " +
                "la configuración del restaurante.";
            this.lkpTiempoOrden.Visible = false;
            this.chkEsTelaPorRollo.Location = new System.Drawing.Point(350, 204);
            this.chkEsTelaPorRollo.Size = new System.Drawing.Size(320, CFG_SANGRIA);
            this.chkEsTelaPorRollo.Properties.AutoWidth = false;
            this.chkEsTelaPorRollo.Properties.Caption = "Es tela por ROLLO (cada pieza con su propio saldo)";
            this.chkEsTelaPorRollo.Enabled = false;
            this.tabInventario.Text = "Inventario";
            this.tabInventario.AutoScroll = true;
            this.tabInventario.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblAlmacenInv,               this.lueAlmacenInv,
                this.lblExistenciaActual,         this.txtExistenciaActual,
                this.lblCosto,                    this.txtCosto,
                this.lblStockMinimo,              this.txtStockMinimo,
                this.lblStockMaximo,              this.txtStockMaximo,
                this.lblUnidadEntrada,            this.lkpUnidadEntrada,
                this.lblUnidadSalida,             this.lkpUnidadSalida,
                this.lblRelacionCompraVenta,      this.txtRelacionCompraVenta,
                this.chkManejaInventario,
            });
            this.lblAlmacenInv.Location = new System.Drawing.Point(20, CFG_SANGRIA);
            this.lblAlmacenInv.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblAlmacenInv.Size = new System.Drawing.Size(120, 22);
            this.lblAlmacenInv.Text = "Almacén";
            this.lueAlmacenInv.Location = new System.Drawing.Point(150, 20);
            this.lueAlmacenInv.Size = new System.Drawing.Size(300, 28);
            this.lueAlmacenInv.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblExistenciaActual.Location = new System.Drawing.Point(470, CFG_SANGRIA);
            this.lblExistenciaActual.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblExistenciaActual.Size = new System.Drawing.Size(105, 22);
            this.lblExistenciaActual.Text = "Existencia actual";
            this.txtExistenciaActual.Location = new System.Drawing.Point(580, 20);
            this.txtExistenciaActual.Size = new System.Drawing.Size(320, 28);
            this.txtExistenciaActual.Properties.ReadOnly = true;
            this.txtExistenciaActual.TabStop = false;
            this.txtExistenciaActual.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtExistenciaActual.Properties.MaskSettings.Set("mask", "n4");
            this.lblCosto.Location = new System.Drawing.Point(20, 70);
            this.lblCosto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCosto.Size = new System.Drawing.Size(120, 22);
            this.lblCosto.Text = "Costo";
            this.txtCosto.Location = new System.Drawing.Point(150, 66);
            this.txtCosto.Size = new System.Drawing.Size(300, 28);
            this.txtCosto.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtCosto.Properties.MaskSettings.Set("mask", "n2");
            this.lblStockMinimo.Location = new System.Drawing.Point(470, 70);
            this.lblStockMinimo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblStockMinimo.Size = new System.Drawing.Size(100, 22);
            this.lblStockMinimo.Text = "Existencia mínima";
            this.txtStockMinimo.Location = new System.Drawing.Point(580, 66);
            this.txtStockMinimo.Size = new System.Drawing.Size(320, 28);
            this.txtStockMinimo.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtStockMinimo.Properties.MaskSettings.Set("mask", "n2");
            this.lblStockMaximo.Location = new System.Drawing.Point(20, 116);
            this.lblStockMaximo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblStockMaximo.Size = new System.Drawing.Size(120, 22);
            this.lblStockMaximo.Text = "Existencia máxima";
            this.txtStockMaximo.Location = new System.Drawing.Point(150, 112);
            this.txtStockMaximo.Size = new System.Drawing.Size(300, 28);
            this.txtStockMaximo.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtStockMaximo.Properties.MaskSettings.Set("mask", "n2");
            this.lblUnidadEntrada.Location = new System.Drawing.Point(470, 116);
            this.lblUnidadEntrada.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblUnidadEntrada.Size = new System.Drawing.Size(100, 22);
            this.lblUnidadEntrada.Text = "Unidad entrada";
            this.lkpUnidadEntrada.Location = new System.Drawing.Point(580, 112);
            this.lkpUnidadEntrada.Size = new System.Drawing.Size(320, 28);
            this.lkpUnidadEntrada.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblUnidadSalida.Location = new System.Drawing.Point(20, 162);
            this.lblUnidadSalida.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblUnidadSalida.Size = new System.Drawing.Size(120, 22);
            this.lblUnidadSalida.Text = "Unidad salida";
            this.lkpUnidadSalida.Location = new System.Drawing.Point(150, 158);
            this.lkpUnidadSalida.Size = new System.Drawing.Size(320, 28);
            this.lkpUnidadSalida.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblRelacionCompraVenta.Location = new System.Drawing.Point(470, 162);
            this.lblRelacionCompraVenta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblRelacionCompraVenta.Size = new System.Drawing.Size(140, 22);
            this.lblRelacionCompraVenta.Text = "Relación compra/venta";
            this.txtRelacionCompraVenta.Location = new System.Drawing.Point(615, 158);
            this.txtRelacionCompraVenta.Size = new System.Drawing.Size(285, 28);
            this.txtRelacionCompraVenta.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtRelacionCompraVenta.Properties.MaskSettings.Set("mask", "n4");
            this.chkManejaInventario.Location = new System.Drawing.Point(20, 204);
            this.chkManejaInventario.Size = new System.Drawing.Size(260, CFG_SANGRIA);
            this.chkManejaInventario.Properties.AutoWidth = false;
            this.chkManejaInventario.Properties.Caption = "Maneja inventario";
            this.tabPrecios.Text = "Precios";
            this.tabPrecios.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblPrecioBase, this.txtPrecioBase,
                this.lblListasPrecios, this.lkpListaPrecios,
                this.lblPreciosVolumen, this.gridPreciosVolumen,
            });
            this.lblPrecioBase.Location = new System.Drawing.Point(20, CFG_SANGRIA);
            this.lblPrecioBase.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblPrecioBase.Size = new System.Drawing.Size(120, 22);
            this.lblPrecioBase.Text = "Precio base";
            this.txtPrecioBase.Location = new System.Drawing.Point(150, 20);
            this.txtPrecioBase.Size = new System.Drawing.Size(300, 28);
            this.txtPrecioBase.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtPrecioBase.Properties.MaskSettings.Set("mask", "n2");
            this.lblListasPrecios.Location = new System.Drawing.Point(20, 68);
            this.lblListasPrecios.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblListasPrecios.Size = new System.Drawing.Size(120, 22);
            this.lblListasPrecios.Text = "Lista de precios";
            this.lkpListaPrecios.Location = new System.Drawing.Point(150, 64);
            this.lkpListaPrecios.Size = new System.Drawing.Size(300, 28);
            this.lkpListaPrecios.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lkpListaPrecios.EditValueChanged += new System.EventHandler(this.lkpListaPrecios_EditValueChanged);
            this.lblPreciosVolumen.Location = new System.Drawing.Point(20, 108);
            this.lblPreciosVolumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblPreciosVolumen.Size = new System.Drawing.Size(120, 22);
            this.lblPreciosVolumen.Text = "Precios por volumen";
            this.gridPreciosVolumen.Location = new System.Drawing.Point(20, 132);
            this.gridPreciosVolumen.Size = new System.Drawing.Size(970, 472);
            this.gridPreciosVolumen.MainView = this.viewPreciosVolumen;
            this.gridPreciosVolumen.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewPreciosVolumen });
            this.tabCfdi.Text = "CFDI";
            this.tabCfdi.AutoScroll = true;
            this.tabCfdi.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblClaveSat, this.lkpClaveSAT,
                this.lblUnidadSat, this.lkpUnidadSAT,
                this.lblObjetoImpuesto, this.lkpObjetoImpuesto,
                this.lblIva, this.txtIVA,
                this.chkExento,
            });
            this.lblClaveSat.Location = new System.Drawing.Point(20, CFG_SANGRIA);
            this.lblClaveSat.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblClaveSat.Size = new System.Drawing.Size(120, 22);
            this.lblClaveSat.Text = "Clave SAT";
            this.lkpClaveSAT.Location = new System.Drawing.Point(150, 20);
            this.lkpClaveSAT.Size = new System.Drawing.Size(840, 28);
            this.lkpClaveSAT.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblUnidadSat.Location = new System.Drawing.Point(20, 70);
            this.lblUnidadSat.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblUnidadSat.Size = new System.Drawing.Size(120, 22);
            this.lblUnidadSat.Text = "Unidad SAT";
            this.lkpUnidadSAT.Location = new System.Drawing.Point(150, 66);
            this.lkpUnidadSAT.Size = new System.Drawing.Size(840, 28);
            this.lkpUnidadSAT.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblObjetoImpuesto.Location = new System.Drawing.Point(20, 116);
            this.lblObjetoImpuesto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblObjetoImpuesto.Size = new System.Drawing.Size(120, 22);
            this.lblObjetoImpuesto.Text = "Objeto de impuesto";
            this.lkpObjetoImpuesto.Location = new System.Drawing.Point(150, 112);
            this.lkpObjetoImpuesto.Size = new System.Drawing.Size(840, 28);
            this.lkpObjetoImpuesto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblIva.Location = new System.Drawing.Point(20, 162);
            this.lblIva.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblIva.Size = new System.Drawing.Size(120, 22);
            this.lblIva.Text = "IVA (%)";
            this.txtIVA.Location = new System.Drawing.Point(150, 158);
            this.txtIVA.Size = new System.Drawing.Size(300, 28);
            this.txtIVA.EditValue = 16m;
            this.txtIVA.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.txtIVA.Properties.MaxValue = 100m;
            this.chkExento.Location = new System.Drawing.Point(470, 162);
            this.chkExento.Size = new System.Drawing.Size(220, CFG_SANGRIA);
            this.chkExento.Properties.AutoWidth = false;
            this.chkExento.Properties.Caption = "Exento";
            // --- Configuración ---
            this.tabConfiguracion.Text = "Configuración";
            this.tabConfiguracion.AutoScroll = true;
            this.tabConfiguracion.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.chkEsPesable, this.chkRequiereReceta, this.chkManejeLote,
                this.chkManejeCaducidad,
                this.chkPermiteVentaSinExistencia,
                this.chkManejaTallas, this.chkEsCompuesto, this.chkEsInsumo,
                this.chkEsPlatillo, this.lblTiempoOrden, this.lkpTiempoOrden,
                this.chkEsTelaPorRollo,
                this.chkManejaUnidadAuxiliar, this.lblUnidadAuxiliar, this.lkpUnidadAuxiliar,
                this.chkManejaTara, this.lblTaraDefault, this.txtTaraDefault,
            });
            this.tabControlado.Text = "Controlado COFEPRIS";
            this.tabControlado.AutoScroll = true;
            this.tabControlado.PageVisible = false;
            this.tabControlado.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblNotaControlado,
                this.lblGrupoControl, this.lkpGrupoControl,
                this.lblGrupoControlado, this.lkpClasificacion,
                this.lblMaxUnidadesReceta, this.spinMaxUnidadesReceta,
                this.lblRegistroSanitario, this.txtRegistroSanitario,
                this.lblClaveProductoControl, this.txtClaveProductoControl });
            this.lblNotaControlado.Location = new System.Drawing.Point(20, 16);
            this.lblNotaControlado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblNotaControlado.Size = new System.Drawing.Size(680, 18);
            this.lblNotaControlado.Text = "Elija el grupo (art. 226 LGS) y su subgrupo. Con «Requiere receta» se " +
                "ofrecen los grupos I a IV; sin ella, V y VI.";
            this.lblGrupoControl.Location = new System.Drawing.Point(20, 56);
            this.lblGrupoControl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblGrupoControl.Size = new System.Drawing.Size(120, 22);
            this.lblGrupoControl.Text = "Grupo";
            this.lkpGrupoControl.Location = new System.Drawing.Point(150, 52);
            this.lkpGrupoControl.Size = new System.Drawing.Size(360, 28);
            this.lkpGrupoControl.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lkpGrupoControl.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.lkpGrupoControl.Properties.NullText = "(Seleccione un grupo)";
            this.lblGrupoControlado.Location = new System.Drawing.Point(20, 96);
            this.lblGrupoControlado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblGrupoControlado.Size = new System.Drawing.Size(120, 22);
            this.lblGrupoControlado.Text = "Subgrupo";
            this.lkpClasificacion.Location = new System.Drawing.Point(150, 92);
            this.lkpClasificacion.Size = new System.Drawing.Size(360, 28);
            this.lkpClasificacion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lkpClasificacion.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.lkpClasificacion.Properties.NullText = "(Seleccione un subgrupo)";
            this.lblMaxUnidadesReceta.Location = new System.Drawing.Point(20, 136);
            this.lblMaxUnidadesReceta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblMaxUnidadesReceta.Size = new System.Drawing.Size(120, 22);
            this.lblMaxUnidadesReceta.Text = "Máx. unid. por receta";
            this.spinMaxUnidadesReceta.Location = new System.Drawing.Point(150, 132);
            this.spinMaxUnidadesReceta.Size = new System.Drawing.Size(120, 28);
            this.spinMaxUnidadesReceta.Properties.IsFloatValue = false;
            this.spinMaxUnidadesReceta.Properties.MinValue = 0;
            this.spinMaxUnidadesReceta.Properties.MaxValue = 9999;
            this.spinMaxUnidadesReceta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblRegistroSanitario.Location = new System.Drawing.Point(20, 176);
            this.lblRegistroSanitario.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblRegistroSanitario.Size = new System.Drawing.Size(120, 22);
            this.lblRegistroSanitario.Text = "Registro sanitario";
            this.txtRegistroSanitario.Location = new System.Drawing.Point(150, 172);
            this.txtRegistroSanitario.Size = new System.Drawing.Size(360, 28);
            this.txtRegistroSanitario.Properties.MaxLength = 50;
            this.lblClaveProductoControl.Location = new System.Drawing.Point(20, 216);
            this.lblClaveProductoControl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblClaveProductoControl.Size = new System.Drawing.Size(120, 22);
            this.lblClaveProductoControl.Text = "Clave producto";
            this.txtClaveProductoControl.Location = new System.Drawing.Point(150, 212);
            this.txtClaveProductoControl.Size = new System.Drawing.Size(360, 28);
            this.txtClaveProductoControl.Properties.MaxLength = 50;
            this.chkEsPesable.Location = new System.Drawing.Point(20, CFG_SANGRIA);
            this.chkEsPesable.Size = new System.Drawing.Size(300, CFG_SANGRIA);
            this.chkEsPesable.Properties.AutoWidth = false;
            this.chkEsPesable.Properties.Caption = "Es pesable";
            this.chkRequiereReceta.Location = new System.Drawing.Point(20, 60);
            this.chkRequiereReceta.Size = new System.Drawing.Size(300, CFG_SANGRIA);
            this.chkRequiereReceta.Properties.AutoWidth = false;
            this.chkRequiereReceta.Properties.Caption = "Requiere receta";
            this.chkManejeLote.Location = new System.Drawing.Point(350, CFG_SANGRIA);
            this.chkManejeLote.Size = new System.Drawing.Size(300, CFG_SANGRIA);
            this.chkManejeLote.Properties.AutoWidth = false;
            this.chkManejeLote.Properties.Caption = "Maneja lote";
            this.chkManejeLote.CheckedChanged += new System.EventHandler(this.chkManejeLote_CheckedChanged);
            this.chkManejeCaducidad.Location = new System.Drawing.Point(350, 60);
            this.chkManejeCaducidad.Size = new System.Drawing.Size(300, CFG_SANGRIA);
            this.chkManejeCaducidad.Properties.AutoWidth = false;
            this.chkManejeCaducidad.Properties.Caption = "Maneja caducidad";
            this.chkManejaTallas.Location = new System.Drawing.Point(350, 96);
            this.chkManejaTallas.Size = new System.Drawing.Size(300, CFG_SANGRIA);
            this.chkManejaTallas.Properties.AutoWidth = false;
            this.chkManejaTallas.Properties.Caption = "Maneja tallas";
            this.chkPermiteVentaSinExistencia.Location = new System.Drawing.Point(20, 96);
            this.chkPermiteVentaSinExistencia.Size = new System.Drawing.Size(320, CFG_SANGRIA);
            this.chkPermiteVentaSinExistencia.Properties.AutoWidth = false;
            this.chkPermiteVentaSinExistencia.Properties.Caption = "Permite venta sin existencia";
            this.chkManejaUnidadAuxiliar.Location = new System.Drawing.Point(20, 132);
            this.chkManejaUnidadAuxiliar.Size = new System.Drawing.Size(320, CFG_SANGRIA);
            this.chkManejaUnidadAuxiliar.Properties.AutoWidth = false;
            this.chkManejaUnidadAuxiliar.Properties.Caption = "Maneja unidad auxiliar";
            this.chkManejaUnidadAuxiliar.CheckedChanged += new System.EventHandler(this.chkManejaUnidadAuxiliar_CheckedChanged);
            this.lblUnidadAuxiliar.Location = new System.Drawing.Point(20, 172);
            this.lblUnidadAuxiliar.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblUnidadAuxiliar.Size = new System.Drawing.Size(120, 22);
            this.lblUnidadAuxiliar.Text = "Unidad auxiliar";
            this.lkpUnidadAuxiliar.Location = new System.Drawing.Point(150, 168);
            this.lkpUnidadAuxiliar.Size = new System.Drawing.Size(300, 28);
            this.lkpUnidadAuxiliar.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.chkManejaTara.Location = new System.Drawing.Point(20, 216);
            this.chkManejaTara.Size = new System.Drawing.Size(320, CFG_SANGRIA);
            this.chkManejaTara.Properties.AutoWidth = false;
            this.chkManejaTara.Properties.Caption = "Maneja tara";
            this.chkManejaTara.CheckedChanged += new System.EventHandler(this.chkManejaTara_CheckedChanged);
            this.lblTaraDefault.Location = new System.Drawing.Point(20, 256);
            this.lblTaraDefault.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTaraDefault.Size = new System.Drawing.Size(120, 22);
            this.lblTaraDefault.Text = "Tara por defecto";
            this.txtTaraDefault.Location = new System.Drawing.Point(150, 252);
            this.txtTaraDefault.Size = new System.Drawing.Size(110, 28);
            this.txtTaraDefault.Properties.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
            this.txtTaraDefault.Properties.MaskSettings.Set("mask", "n3");
            this.tabProveedores.Text = "Proveedores";
            this.tabProveedores.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblArticulosProveedor, this.gridArticulosProveedor,
            });
            this.lblArticulosProveedor.Location = new System.Drawing.Point(20, CFG_SANGRIA);
            this.lblArticulosProveedor.Text = "Proveedores del artículo y el COSTO con cada uno " +
                "(cada compra lo actualiza)";
            this.gridArticulosProveedor.Location = new System.Drawing.Point(20, 56);
            this.gridArticulosProveedor.MainView = this.viewArticulosProveedor;
            this.gridArticulosProveedor.Size = new System.Drawing.Size(970, 548);
            this.gridArticulosProveedor.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewArticulosProveedor });
            this.viewArticulosProveedor.GridControl = this.gridArticulosProveedor;
            this.viewArticulosProveedor.Name = "viewArticulosProveedor";
            this.tabCompuestos.Text = "Componentes";
            this.tabCompuestos.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblComponentesCompuestos, this.chkEsProductoTerminado,
                this.btnQuitarComponentes,
                this.gridComponentesCompuestos,
            });
            this.lblComponentesCompuestos.Location = new System.Drawing.Point(20, CFG_SANGRIA);
            this.lblComponentesCompuestos.Text = "Componentes del artículo compuesto";
            this.chkEsProductoTerminado.Location = new System.Drawing.Point(280, 20);
            this.chkEsProductoTerminado.Name = "chkEsProductoTerminado";
            this.chkEsProductoTerminado.Size = new System.Drawing.Size(260, CFG_SANGRIA);
            this.chkEsProductoTerminado.Properties.Caption = "Es Producto Terminado (Producción)";
            this.btnQuitarComponentes.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.btnQuitarComponentes.Location = new System.Drawing.Point(560, 20);
            this.btnQuitarComponentes.Name = "btnQuitarComponentes";
            this.btnQuitarComponentes.Size = new System.Drawing.Size(170, CFG_SANGRIA);
            this.btnQuitarComponentes.Text = "Quitar componente(s)";
            this.btnQuitarComponentes.ToolTip = "Quita de la receta los renglones elegidos (también con la tecla Supr). Nada se borra hasta guardar.";
            this.btnQuitarComponentes.Click += new System.EventHandler(this.btnQuitarComponentes_Click);
            // GridControl: receta de insumos (o materias primas, si es de
            // producción) de un artículo compuesto/producto terminado.
            this.gridComponentesCompuestos.Location = new System.Drawing.Point(20, 56);
            this.gridComponentesCompuestos.MainView = this.viewComponentesCompuestos;
            this.gridComponentesCompuestos.Size = new System.Drawing.Size(970, 548);
            this.gridComponentesCompuestos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewComponentesCompuestos });
            this.viewComponentesCompuestos.GridControl = this.gridComponentesCompuestos;
            this.viewComponentesCompuestos.Name = "viewComponentesCompuestos";
            this.tabImagen.Text = "Imagen";
            this.tabImagen.AutoScroll = true;
            this.tabImagen.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.picImagen, this.btnCargarImagen, this.btnPegarImagen,
                this.btnQuitarImagen, this.lblInfoImagen,
            });
            this.picImagen.Location = new System.Drawing.Point(20, 20);
            this.picImagen.Size = new System.Drawing.Size(500, 500);
            this.picImagen.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            this.btnCargarImagen.Location = new System.Drawing.Point(540, 20);
            this.btnCargarImagen.Size = new System.Drawing.Size(220, 38);
            this.btnCargarImagen.Text = "Cargar imagen...";
            this.btnCargarImagen.ImageOptions.SvgImage = null;
            this.btnPegarImagen.Location = new System.Drawing.Point(540, 68);
            this.btnPegarImagen.Size = new System.Drawing.Size(220, 38);
            this.btnPegarImagen.Text = "Pegar del portapapeles";
            this.btnQuitarImagen.Location = new System.Drawing.Point(540, 116);
            this.btnQuitarImagen.Size = new System.Drawing.Size(220, 38);
            this.btnQuitarImagen.Text = "Quitar imagen";
            this.lblInfoImagen.Location = new System.Drawing.Point(540, 168);
            this.lblInfoImagen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblInfoImagen.Size = new System.Drawing.Size(220, 80);
            this.lblInfoImagen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblInfoImagen.Text = "Formatos: JPG, PNG, BMP, GIF.\nLa imagen se redimensiona a 600×600 px antes de guardarse.";
            //
            // Botones
            //
            this.btnGuardar.Location = new System.Drawing.Point(824, 704);
            this.btnGuardar.Size = new System.Drawing.Size(100, 30);
            this.btnGuardar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            this.btnCancelar.Location = new System.Drawing.Point(936, 704);
            this.btnCancelar.Size = new System.Drawing.Size(100, 30);
            this.btnCancelar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            //
            // Form
            //
            this.AcceptButton = this.btnGuardar;
            this.CancelButton = this.btnCancelar;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1060, 748);
            this.MinimumSize = new System.Drawing.Size(600, 420);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.btnGuardar);
            this.Controls.Add(this.btnCancelar);
            this.Name = "AltaRapidaArticuloFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Alta Rápida de Artículo";
            this.Load += new System.EventHandler(this.AltaRapidaArticuloFrm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).EndInit();
            this.tabControl.ResumeLayout(false);
            this.tabGeneral.ResumeLayout(false);
            this.tabGeneral.PerformLayout();
            this.tabInventario.ResumeLayout(false);
            this.tabInventario.PerformLayout();
            this.tabPrecios.ResumeLayout(false);
            this.tabPrecios.PerformLayout();
            this.tabCfdi.ResumeLayout(false);
            this.tabCfdi.PerformLayout();
            this.tabConfiguracion.ResumeLayout(false);
            this.tabConfiguracion.PerformLayout();
            this.tabProveedores.ResumeLayout(false);
            this.tabProveedores.PerformLayout();
            this.tabCompuestos.ResumeLayout(false);
            this.tabCompuestos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtSKU.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCodigoBarras.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEquivalentes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridEquivalencias)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewEquivalencias)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoDescripcion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpFamilia.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpSubFamilia.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCategoria.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsCompuesto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsInsumo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsPlatillo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTiempoOrden.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCosto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtStockMinimo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtStockMaximo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueAlmacenInv.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtExistenciaActual.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtRelacionCompraVenta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadEntrada.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadSalida.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaInventario.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPrecioBase.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPrecioVenta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMargenVenta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpListaPrecios.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPreciosLista)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPreciosLista)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPreciosVolumen)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewPreciosVolumen)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpClaveSAT.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadSAT.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpObjetoImpuesto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtIVA.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkExento.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsPesable.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkRequiereReceta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejeLote.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsTelaPorRollo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejeCaducidad.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkPermiteVentaSinExistencia.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaUnidadAuxiliar.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpUnidadAuxiliar.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpClasificacion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpGrupoControl.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinMaxUnidadesReceta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtRegistroSanitario.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClaveProductoControl.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaTara.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkManejaTallas.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtTaraDefault.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridArticulosProveedor)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewArticulosProveedor)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridComponentesCompuestos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewComponentesCompuestos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEsProductoTerminado.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picImagen.Properties)).EndInit();
            this.tabImagen.ResumeLayout(false);
            this.tabImagen.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
