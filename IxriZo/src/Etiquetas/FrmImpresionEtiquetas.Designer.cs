using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Etiquetas;

partial class FrmImpresionEtiquetas
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        panelFiltros = new FlowLayoutPanel();
        celdaCategoria = new Panel();
        celdaFamilia = new Panel();
        celdaSubfamilia = new Panel();
        celdaTipoFiltro = new Panel();
        celdaAlmacen = new Panel();
        celdaTienda = new Panel();
        celdaNivel = new Panel();
        celdaPlantilla = new Panel();
        celdaBuscarEt = new Panel();
        celdaImpresora = new Panel();
        celdaCantidad = new Panel();
        celdaOrigen = new Panel();
        celdaFolio = new Panel();
        celdaVigencia = new Panel();
        panelBottom = new FlowLayoutPanel();
        gridControl1 = new DevExpress.XtraGrid.GridControl();
        gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
        lblCategoria = new LabelControl();
        cmbCategoria = new ComboBoxEdit();
        lblFamilia = new LabelControl();
        cmbFamilia = new ComboBoxEdit();
        lblSubfamilia = new LabelControl();
        cmbSubfamilia = new ComboBoxEdit();
        lblTipoFiltro = new LabelControl();
        cmbTipo = new ComboBoxEdit();
        lblAlmacen = new LabelControl();
        cmbAlmacen = new ComboBoxEdit();
        lblTienda = new LabelControl();
        cmbTienda = new ComboBoxEdit();
        lblNivelPrecio = new LabelControl();
        cmbNivelPrecio = new ComboBoxEdit();
        lblPlantilla = new LabelControl();
        cmbPlantilla = new ComboBoxEdit();
        btnDisenar = new SimpleButton();
        lblBuscar = new LabelControl();
        txtBuscar = new TextEdit();
        btnBuscar = new SimpleButton();
        lblCantidad = new LabelControl();
        cmbCantidadModo = new ComboBoxEdit();
        spinCantidad = new SpinEdit();
        lblConteo = new LabelControl();
        btnSelTodos = new SimpleButton();
        btnDeselTodos = new SimpleButton();
        btnImprimir = new SimpleButton();
        btnCancelar = new SimpleButton();
        lblImpresora = new LabelControl();
        cmbImpresora = new ComboBoxEdit();
        lblOrigen = new LabelControl();
        cmbOrigen = new ComboBoxEdit();
        chkSoloActivos = new CheckEdit();
        lblFolio = new LabelControl();
        spinFolio = new SpinEdit();
        lblDigitos = new LabelControl();
        spinDigitos = new SpinEdit();
        lblVigencia = new LabelControl();
        dateVigencia = new DateEdit();
        btnFoto = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)cmbImpresora.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbCategoria.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbFamilia.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbSubfamilia.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbAlmacen.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spinCantidad.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbCantidadModo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbNivelPrecio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbPlantilla.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbOrigen.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloActivos.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spinFolio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spinDigitos.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dateVigencia.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dateVigencia.Properties.CalendarTimeProperties).BeginInit();
        SuspendLayout();
        //
        // panelFiltros
        //
        panelFiltros.Dock = DockStyle.Top;
        panelFiltros.AutoSize = true;
        panelFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panelFiltros.WrapContents = true;
        panelFiltros.FlowDirection = FlowDirection.LeftToRight;
        panelFiltros.Padding = new Padding(8, 4, 8, 4);
        panelFiltros.MinimumSize = new Size(0, 40);
        panelFiltros.Name = "panelFiltros";
        panelFiltros.SuspendLayout();
        //
        // celdaCategoria
        //
        lblCategoria.Location = new Point(0, 5);
        lblCategoria.Size = new Size(66, 16);
        cmbCategoria.Location = new Point(70, 3);
        cmbCategoria.Size = new Size(130, 20);
        celdaCategoria.Size = new Size(208, 26);
        celdaCategoria.Margin = new Padding(0, 3, 12, 3);
        celdaCategoria.Controls.Add(lblCategoria);
        celdaCategoria.Controls.Add(cmbCategoria);
        lblCategoria.Text = "Categoría:";
        lblCategoria.AutoSizeMode = LabelAutoSizeMode.None;
        cmbCategoria.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbCategoria.SelectedIndexChanged += Filtro_SelectedIndexChanged;
        cmbCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaFamilia
        //
        lblFamilia.Location = new Point(0, 5);
        lblFamilia.Size = new Size(66, 16);
        cmbFamilia.Location = new Point(70, 3);
        cmbFamilia.Size = new Size(130, 20);
        celdaFamilia.Size = new Size(208, 26);
        celdaFamilia.Margin = new Padding(0, 3, 12, 3);
        celdaFamilia.Controls.Add(lblFamilia);
        celdaFamilia.Controls.Add(cmbFamilia);
        lblFamilia.Text = "Familia:";
        lblFamilia.AutoSizeMode = LabelAutoSizeMode.None;
        cmbFamilia.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbFamilia.SelectedIndexChanged += Filtro_SelectedIndexChanged;
        cmbFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaSubfamilia
        //
        lblSubfamilia.Location = new Point(0, 5);
        lblSubfamilia.Size = new Size(66, 16);
        cmbSubfamilia.Location = new Point(70, 3);
        cmbSubfamilia.Size = new Size(130, 20);
        celdaSubfamilia.Size = new Size(208, 26);
        celdaSubfamilia.Margin = new Padding(0, 3, 12, 3);
        celdaSubfamilia.Controls.Add(lblSubfamilia);
        celdaSubfamilia.Controls.Add(cmbSubfamilia);
        lblSubfamilia.Text = "Subfamilia:";
        lblSubfamilia.AutoSizeMode = LabelAutoSizeMode.None;
        cmbSubfamilia.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbSubfamilia.SelectedIndexChanged += Filtro_SelectedIndexChanged;
        cmbSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaTipoFiltro
        //
        lblTipoFiltro.Location = new Point(0, 5);
        lblTipoFiltro.Size = new Size(66, 16);
        cmbTipo.Location = new Point(70, 3);
        cmbTipo.Size = new Size(130, 20);
        celdaTipoFiltro.Size = new Size(208, 26);
        celdaTipoFiltro.Margin = new Padding(0, 3, 12, 3);
        celdaTipoFiltro.Controls.Add(lblTipoFiltro);
        celdaTipoFiltro.Controls.Add(cmbTipo);
        lblTipoFiltro.Text = "Tipo:";
        lblTipoFiltro.AutoSizeMode = LabelAutoSizeMode.None;
        cmbTipo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbTipo.SelectedIndexChanged += Filtro_SelectedIndexChanged;
        cmbTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaAlmacen
        //
        lblAlmacen.Location = new Point(0, 5);
        lblAlmacen.Size = new Size(66, 16);
        cmbAlmacen.Location = new Point(70, 3);
        cmbAlmacen.Size = new Size(130, 20);
        celdaAlmacen.Size = new Size(208, 26);
        celdaAlmacen.Margin = new Padding(0, 3, 12, 3);
        celdaAlmacen.Controls.Add(lblAlmacen);
        celdaAlmacen.Controls.Add(cmbAlmacen);
        lblAlmacen.Text = "Almacén:";
        lblAlmacen.AutoSizeMode = LabelAutoSizeMode.None;
        cmbAlmacen.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbAlmacen.SelectedIndexChanged += Filtro_SelectedIndexChanged;
        cmbAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaTienda
        //
        lblTienda.Location = new Point(0, 5);
        lblTienda.Size = new Size(66, 16);
        cmbTienda.Location = new Point(70, 3);
        cmbTienda.Size = new Size(130, 20);
        celdaTienda.Size = new Size(208, 26);
        celdaTienda.Margin = new Padding(0, 3, 12, 3);
        celdaTienda.Controls.Add(lblTienda);
        celdaTienda.Controls.Add(cmbTienda);
        lblTienda.Text = "Tienda:";
        lblTienda.AutoSizeMode = LabelAutoSizeMode.None;
        cmbTienda.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbTienda.SelectedIndexChanged += Filtro_SelectedIndexChanged;
        cmbTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaNivel
        //
        lblNivelPrecio.Location = new Point(0, 5);
        lblNivelPrecio.Size = new Size(72, 16);
        cmbNivelPrecio.Location = new Point(76, 3);
        cmbNivelPrecio.Size = new Size(150, 20);
        celdaNivel.Size = new Size(234, 26);
        celdaNivel.Margin = new Padding(0, 3, 12, 3);
        celdaNivel.Controls.Add(lblNivelPrecio);
        celdaNivel.Controls.Add(cmbNivelPrecio);
        lblNivelPrecio.Text = "Nivel precio:";
        lblNivelPrecio.AutoSizeMode = LabelAutoSizeMode.None;
        cmbNivelPrecio.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbNivelPrecio.SelectedIndexChanged += Filtro_SelectedIndexChanged;
        cmbNivelPrecio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaPlantilla
        //
        lblPlantilla.Location = new Point(0, 5);
        lblPlantilla.Size = new Size(66, 16);
        cmbPlantilla.Location = new Point(70, 3);
        cmbPlantilla.Size = new Size(150, 20);
        celdaPlantilla.Size = new Size(228, 26);
        celdaPlantilla.Margin = new Padding(0, 3, 12, 3);
        celdaPlantilla.Controls.Add(lblPlantilla);
        celdaPlantilla.Controls.Add(cmbPlantilla);
        lblPlantilla.Text = "Plantilla:";
        lblPlantilla.AutoSizeMode = LabelAutoSizeMode.None;
        cmbPlantilla.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbPlantilla.SelectedIndexChanged += cmbPlantilla_SelectedIndexChanged;
        cmbPlantilla.ToolTip = "Diseño con el que se imprimirán las etiquetas.";
        cmbPlantilla.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // btnDisenar
        //
        btnDisenar.Text = "Diseñar…";
        btnDisenar.Size = new Size(80, 23);
        btnDisenar.Margin = new Padding(0, 4, 12, 4);
        btnDisenar.ToolTip = "Abrir el diseñador de etiquetas.";
        btnDisenar.Click += btnDisenar_Click;
        //
        // celdaBuscarEt
        //
        lblBuscar.Location = new Point(0, 5);
        lblBuscar.Size = new Size(50, 16);
        txtBuscar.Location = new Point(54, 3);
        txtBuscar.Size = new Size(180, 20);
        celdaBuscarEt.Size = new Size(242, 26);
        celdaBuscarEt.Margin = new Padding(0, 3, 12, 3);
        celdaBuscarEt.Controls.Add(lblBuscar);
        celdaBuscarEt.Controls.Add(txtBuscar);
        lblBuscar.Text = "Buscar:";
        lblBuscar.AutoSizeMode = LabelAutoSizeMode.None;
        //
        // btnBuscar
        //
        btnBuscar.Text = "Buscar";
        btnBuscar.Size = new Size(70, 23);
        btnBuscar.Margin = new Padding(0, 4, 12, 4);
        btnBuscar.Click += btnBuscar_Click;
        //
        // celdaCantidad
        //
        lblCantidad.Text = "Cantidad a imprimir:";
        lblCantidad.AutoSizeMode = LabelAutoSizeMode.None;
        lblCantidad.Size = new Size(116, 16);
        lblCantidad.Location = new Point(0, 5);
        cmbCantidadModo.Location = new Point(120, 3);
        cmbCantidadModo.Size = new Size(130, 20);
        cmbCantidadModo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbCantidadModo.SelectedIndexChanged += cmbCantidadModo_SelectedIndexChanged;
        cmbCantidadModo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spinCantidad.Location = new Point(256, 3);
        spinCantidad.Size = new Size(60, 20);
        celdaCantidad.Size = new Size(320, 26);
        celdaCantidad.Margin = new Padding(0, 3, 12, 3);
        celdaCantidad.Controls.Add(lblCantidad);
        celdaCantidad.Controls.Add(cmbCantidadModo);
        celdaCantidad.Controls.Add(spinCantidad);
        spinCantidad.Properties.MinValue = 1;
        spinCantidad.Properties.MaxValue = 999;
        spinCantidad.Properties.IsFloatValue = false;
        spinCantidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // celdaOrigen
        //
        lblOrigen.Text = "Etiquetas de:";
        lblOrigen.AutoSizeMode = LabelAutoSizeMode.None;
        lblOrigen.Location = new Point(0, 5);
        lblOrigen.Size = new Size(76, 16);
        cmbOrigen.Location = new Point(80, 3);
        cmbOrigen.Size = new Size(150, 20);
        cmbOrigen.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbOrigen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cmbOrigen.ToolTip = "Artículos (precio y código), credenciales de EMPLEADOS de Nómina o de USUARIOS del sistema, o una etiqueta libre.";
        cmbOrigen.SelectedIndexChanged += cmbOrigen_SelectedIndexChanged;
        celdaOrigen.Size = new Size(238, 26);
        celdaOrigen.Margin = new Padding(0, 3, 12, 3);
        celdaOrigen.Controls.Add(lblOrigen);
        celdaOrigen.Controls.Add(cmbOrigen);
        //
        // chkSoloActivos
        //
        chkSoloActivos.Properties.Caption = "Solo activos";
        chkSoloActivos.Size = new Size(96, 20);
        chkSoloActivos.Margin = new Padding(0, 6, 12, 3);
        chkSoloActivos.Checked = true;
        chkSoloActivos.Visible = false;
        chkSoloActivos.CheckedChanged += chkSoloActivos_CheckedChanged;
        //
        // celdaFolio
        //
        lblFolio.Text = "Folio inicial:";
        lblFolio.AutoSizeMode = LabelAutoSizeMode.None;
        lblFolio.Location = new Point(0, 5);
        lblFolio.Size = new Size(70, 16);
        spinFolio.Location = new Point(74, 3);
        spinFolio.Size = new Size(90, 20);
        spinFolio.Properties.IsFloatValue = false;
        spinFolio.Properties.MinValue = 0;
        spinFolio.Properties.MaxValue = 999999999;
        spinFolio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spinFolio.ToolTip = "El primer número de este lote. Cada etiqueta física lleva el siguiente; al terminar se propone donde se quedó.";
        lblDigitos.Text = "Dígitos:";
        lblDigitos.AutoSizeMode = LabelAutoSizeMode.None;
        lblDigitos.Location = new Point(170, 5);
        lblDigitos.Size = new Size(44, 16);
        spinDigitos.Location = new Point(216, 3);
        spinDigitos.Size = new Size(46, 20);
        spinDigitos.Properties.IsFloatValue = false;
        spinDigitos.Properties.MinValue = 0;
        spinDigitos.Properties.MaxValue = 12;
        spinDigitos.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spinDigitos.ToolTip = "Ceros a la izquierda: con 6, el folio 123 sale 000123. Un folio más largo nunca se recorta.";
        celdaFolio.Size = new Size(266, 26);
        celdaFolio.Margin = new Padding(0, 3, 12, 3);
        celdaFolio.Visible = false;
        celdaFolio.Controls.Add(lblFolio);
        celdaFolio.Controls.Add(spinFolio);
        celdaFolio.Controls.Add(lblDigitos);
        celdaFolio.Controls.Add(spinDigitos);
        //
        // celdaVigencia
        //
        lblVigencia.Text = "Vigencia:";
        lblVigencia.AutoSizeMode = LabelAutoSizeMode.None;
        lblVigencia.Location = new Point(0, 5);
        lblVigencia.Size = new Size(52, 16);
        dateVigencia.Location = new Point(56, 3);
        dateVigencia.Size = new Size(110, 20);
        dateVigencia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dateVigencia.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        dateVigencia.ToolTip = "La fecha hasta la que vale la credencial. Vacía, el elemento de vigencia no imprime nada.";
        celdaVigencia.Size = new Size(170, 26);
        celdaVigencia.Margin = new Padding(0, 3, 12, 3);
        celdaVigencia.Visible = false;
        celdaVigencia.Controls.Add(lblVigencia);
        celdaVigencia.Controls.Add(dateVigencia);
        panelFiltros.Controls.AddRange(new Control[]
        {
            celdaOrigen, chkSoloActivos, celdaCategoria, celdaFamilia, celdaSubfamilia, celdaTipoFiltro,
            celdaAlmacen, celdaTienda, celdaNivel, celdaPlantilla, btnDisenar, celdaBuscarEt, btnBuscar,
            celdaCantidad, celdaFolio, celdaVigencia,
        });
        panelFiltros.ResumeLayout(false);
        //
        // gridControl1
        //
        gridControl1.Dock = DockStyle.Fill;
        gridControl1.MainView = gridView1;
        gridControl1.Name = "gridControl1";
        gridControl1.ViewCollection.Add(gridView1);
        //
        // gridView1
        //
        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
        gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
        gridView1.OptionsView.ShowGroupPanel = false;
        gridView1.OptionsView.ShowIndicator = false;
        //
        // panelBottom
        //
        panelBottom.Dock = DockStyle.Bottom;
        panelBottom.AutoSize = true;
        panelBottom.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panelBottom.WrapContents = true;
        panelBottom.FlowDirection = FlowDirection.LeftToRight;
        panelBottom.Padding = new Padding(8, 6, 8, 6);
        panelBottom.MinimumSize = new Size(0, 44);
        //
        // celdaImpresora
        //
        lblImpresora.Location = new Point(0, 6);
        lblImpresora.AutoSizeMode = LabelAutoSizeMode.None;
        lblImpresora.Size = new Size(64, 18);
        lblImpresora.Text = "Impresora:";
        cmbImpresora.Location = new Point(68, 3);
        cmbImpresora.Size = new Size(280, 24);
        celdaImpresora.Size = new Size(356, 30);
        celdaImpresora.Margin = new Padding(0, 3, 12, 3);
        celdaImpresora.Controls.Add(lblImpresora);
        celdaImpresora.Controls.Add(cmbImpresora);
        cmbImpresora.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbImpresora.ToolTip = "Impresora destino para esta impresión (predeterminada: la del diseño).";
        cmbImpresora.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        //
        // lblConteo
        //
        lblConteo.AutoSizeMode = LabelAutoSizeMode.None;
        lblConteo.Size = new Size(220, 26);
        lblConteo.Margin = new Padding(0, 5, 12, 5);
        lblConteo.Text = "Artículos encontrados: 0";
        lblConteo.Appearance.Font = new Font("Tahoma", 8.5F, FontStyle.Bold);
        //
        // botones
        //
        btnSelTodos.Text = "Sel. todos";
        btnSelTodos.Size = new Size(80, 28);
        btnSelTodos.Margin = new Padding(0, 4, 8, 4);
        btnSelTodos.Click += btnSelTodos_Click;
        btnDeselTodos.Text = "Desel. todos";
        btnDeselTodos.Size = new Size(90, 28);
        btnDeselTodos.Margin = new Padding(0, 4, 8, 4);
        btnDeselTodos.Click += btnDeselTodos_Click;
        btnImprimir.Text = "Imprimir";
        btnImprimir.Size = new Size(90, 28);
        btnImprimir.Margin = new Padding(0, 4, 8, 4);
        btnImprimir.Click += btnImprimir_Click;
        btnImprimir.Appearance.BackColor = Color.FromArgb(0, 120, 215);
        btnImprimir.Appearance.ForeColor = Color.White;
        btnFoto.Text = "📷 Foto…";
        btnFoto.Size = new Size(90, 28);
        btnFoto.Margin = new Padding(0, 4, 8, 4);
        btnFoto.Click += btnFoto_Click;
        btnFoto.ToolTip = "Guarda o quita la foto de la credencial de la persona del renglón donde está el cursor.";
        btnFoto.Visible = false;
        btnCancelar.Text = "Cerrar";
        btnCancelar.Size = new Size(80, 28);
        btnCancelar.Margin = new Padding(0, 4, 8, 4);
        btnCancelar.Click += btnCancelar_Click;
        panelBottom.Controls.AddRange(new Control[]
        {
            celdaImpresora, lblConteo, btnSelTodos, btnDeselTodos, btnFoto, btnImprimir, btnCancelar,
        });
        //
        // FrmImpresionEtiquetas
        //
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(950, 580);
        Controls.Add(gridControl1);
        Controls.Add(panelFiltros);
        Controls.Add(panelBottom);
        Name = "FrmImpresionEtiquetas";
        Text = "Impresión de Etiquetas";
        WindowState = FormWindowState.Maximized;
        Load += FrmImpresionEtiquetas_Load;
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbCategoria.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbFamilia.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbSubfamilia.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbAlmacen.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spinCantidad.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbCantidadModo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbNivelPrecio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbPlantilla.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbImpresora.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbOrigen.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloActivos.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spinFolio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spinDigitos.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dateVigencia.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dateVigencia.Properties).EndInit();
        ResumeLayout(false);
    }

    private FlowLayoutPanel panelFiltros;
    private Panel celdaCategoria;
    private Panel celdaFamilia;
    private Panel celdaSubfamilia;
    private Panel celdaTipoFiltro;
    private Panel celdaAlmacen;
    private Panel celdaTienda;
    private Panel celdaNivel;
    private Panel celdaPlantilla;
    private Panel celdaBuscarEt;
    private Panel celdaImpresora;
    private Panel celdaCantidad;
    private FlowLayoutPanel panelBottom;
    private DevExpress.XtraGrid.GridControl gridControl1;
    private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
    private LabelControl lblCategoria;
    private ComboBoxEdit cmbCategoria;
    private LabelControl lblFamilia;
    private ComboBoxEdit cmbFamilia;
    private LabelControl lblSubfamilia;
    private ComboBoxEdit cmbSubfamilia;
    private LabelControl lblTipoFiltro;
    private ComboBoxEdit cmbTipo;
    private LabelControl lblAlmacen;
    private ComboBoxEdit cmbAlmacen;
    private LabelControl lblTienda;
    private ComboBoxEdit cmbTienda;
    private LabelControl lblNivelPrecio;
    private ComboBoxEdit cmbNivelPrecio;
    private LabelControl lblPlantilla;
    private ComboBoxEdit cmbPlantilla;
    private SimpleButton btnDisenar;
    private LabelControl lblBuscar;
    private TextEdit txtBuscar;
    private SimpleButton btnBuscar;
    private LabelControl lblCantidad;
    private ComboBoxEdit cmbCantidadModo;
    private SpinEdit spinCantidad;
    private LabelControl lblConteo;
    private SimpleButton btnSelTodos;
    private SimpleButton btnDeselTodos;
    private SimpleButton btnImprimir;
    private SimpleButton btnCancelar;
    private LabelControl lblImpresora;
    private ComboBoxEdit cmbImpresora;
    private Panel celdaOrigen;
    private Panel celdaFolio;
    private Panel celdaVigencia;
    private LabelControl lblOrigen;
    private ComboBoxEdit cmbOrigen;
    private CheckEdit chkSoloActivos;
    private LabelControl lblFolio;
    private SpinEdit spinFolio;
    private LabelControl lblDigitos;
    private SpinEdit spinDigitos;
    private LabelControl lblVigencia;
    private DateEdit dateVigencia;
    private SimpleButton btnFoto;
}
