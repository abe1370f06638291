/*
 * Builds a user list with search and status filter on the left, tabbed details for the chosen user
 * on the right, and a save/close footer.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;

namespace IxriZo.Security
{
    public partial class FrmUsuariosPermisos : XtraForm
    {
        /// <summary>
        /// Layout stays suspended while controls are configured and event handlers wired, then
        /// resumes at the end; the Permisos tab opens selected even though Datos comes first.
        /// </summary>
        private void InitializeComponent()
        {
            lblAyuda = new LabelControl();
            splitPrincipal = new SplitContainerControl();
            tlpIzquierda = new TableLayoutPanel();
            tlpTituloLista = new TableLayoutPanel();
            lblUsuarios = new LabelControl();
            btnNuevo = new SimpleButton();
            btnEliminar = new SimpleButton();
            tlpBusqueda = new TableLayoutPanel();
            txtBuscar = new TextEdit();
            cmbEstado = new ComboBoxEdit();
            gridUsuarios = new DevExpress.XtraGrid.GridControl();
            viewUsuarios = new GridView();
            colUsuario = new GridColumn();
            colNombre = new GridColumn();
            colPuesto = new GridColumn();
            colTienda = new GridColumn();
            colEstado = new GridColumn();
            lblConteo = new LabelControl();
            tlpDerecha = new TableLayoutPanel();
            lblNombre = new LabelControl();
            flpEncabezado = new FlowLayoutPanel();
            lblLogin = new LabelControl();
            lblPuestoRotulo = new LabelControl();
            lnkPuesto = new HyperlinkLabelControl();
            lblPuestoPlano = new LabelControl();
            lblIndicadores = new LabelControl();
            tabs = new XtraTabControl();
            tabPermisos = new XtraTabPage();
            tlpPermisos = new TableLayoutPanel();
            flpPuesto = new FlowLayoutPanel();
            lblPuestoCombo = new LabelControl();
            cmbPuesto = new LookUpEdit();
            chkAtiendeMesas = new CheckEdit();
            lblAtiendeMesasAyuda = new LabelControl();
            lblAviso = new LabelControl();
            permisos = new PermisosPorAreaControl();
            tabDatos = new XtraTabPage();
            tlpDatos = new TableLayoutPanel();
            lblDatosAyuda = new LabelControl();
            lblDatosNotas = new LabelControl();
            lblDatosSinCifrado = new LabelControl();
            tlpDatosCampos = new TableLayoutPanel();
            lblDatosUsuarioRotulo = new LabelControl();
            txtUsuario = new TextEdit();
            lblDatosNombreRotulo = new LabelControl();
            txtNombre = new TextEdit();
            lblDatosActivoRotulo = new LabelControl();
            chkActivo = new CheckEdit();
            lblDatosTiendaRotulo = new LabelControl();
            cmbTienda = new LookUpEdit();
            lblDatosCajaRotulo = new LabelControl();
            cmbCaja = new LookUpEdit();
            lblDatosVendedorRotulo = new LabelControl();
            cmbVendedor = new LookUpEdit();
            chkRepartidor = new CheckEdit();
            lblDatosContrasenaNuevaRotulo = new LabelControl();
            flpContrasena = new FlowLayoutPanel();
            txtContrasena = new TextEdit();
            chkExigirCambio = new CheckEdit();
            lblContrasenaAyuda = new LabelControl();
            lblDatosContrasenaRotulo = new LabelControl();
            lblDatosContrasena = new LabelControl();
            tabUbicacion = new XtraTabPage();
            tlpUbicacion = new TableLayoutPanel();
            lblCajasTitulo = new LabelControl();
            gridCajas = new DevExpress.XtraGrid.GridControl();
            viewCajas = new GridView();
            colCajaAsignada = new GridColumn();
            colCajaNombre = new GridColumn();
            repoCajaAsignada = new RepositoryItemCheckEdit();
            repoCajaNombre = new RepositoryItemMemoEdit();
            lblCajasAyuda = new LabelControl();
            lblCajasDesactivadas = new LabelControl();
            lblCajasExencion = new LabelControl();
            lblFranquiciaApagada = new LabelControl();
            tlpFranquicia = new TableLayoutPanel();
            lblFranquiciaTitulo = new LabelControl();
            cmbFranquicia = new LookUpEdit();
            lblFranquiciaAyuda = new LabelControl();
            tabHistorial = new XtraTabPage();
            tlpHistorial = new TableLayoutPanel();
            flpHistorialFiltros = new FlowLayoutPanel();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            btnConsultar = new SimpleButton();
            lblHistorialEstado = new LabelControl();
            gridHistorial = new DevExpress.XtraGrid.GridControl();
            viewHistorial = new GridView();
            colHFecha = new GridColumn();
            colHTipo = new GridColumn();
            colHOperacion = new GridColumn();
            colHSolicito = new GridColumn();
            colHAutorizo = new GridColumn();
            colHCaja = new GridColumn();
            colHTienda = new GridColumn();
            repoTextoEnvuelto = new RepositoryItemMemoEdit();
            flpPie = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnGuardar = new SimpleButton();
            lblEstado = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)splitPrincipal).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitPrincipal.Panel1).BeginInit();
            splitPrincipal.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitPrincipal.Panel2).BeginInit();
            splitPrincipal.Panel2.SuspendLayout();
            splitPrincipal.SuspendLayout();
            tlpIzquierda.SuspendLayout();
            tlpTituloLista.SuspendLayout();
            tlpBusqueda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbEstado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridUsuarios).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewUsuarios).BeginInit();
            tlpDerecha.SuspendLayout();
            flpEncabezado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)tabs).BeginInit();
            tabs.SuspendLayout();
            tabPermisos.SuspendLayout();
            tlpPermisos.SuspendLayout();
            flpPuesto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cmbPuesto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkAtiendeMesas.Properties).BeginInit();
            tabDatos.SuspendLayout();
            tlpDatos.SuspendLayout();
            tlpDatosCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtUsuario.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbVendedor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkRepartidor.Properties).BeginInit();
            flpContrasena.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtContrasena.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkExigirCambio.Properties).BeginInit();
            tabUbicacion.SuspendLayout();
            tlpUbicacion.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridCajas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewCajas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)repoCajaAsignada).BeginInit();
            ((System.ComponentModel.ISupportInitialize)repoCajaNombre).BeginInit();
            tlpFranquicia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cmbFranquicia.Properties).BeginInit();
            tabHistorial.SuspendLayout();
            tlpHistorial.SuspendLayout();
            flpHistorialFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridHistorial).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewHistorial).BeginInit();
            ((System.ComponentModel.ISupportInitialize)repoTextoEnvuelto).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            //
            // lblAyuda
            //
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = DockStyle.Top;
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Padding = new Padding(12, 10, 12, 6);
            lblAyuda.Text = "Puesto de cada persona y las excepciones que tiene sobre las funciones de ese puesto. Los permisos de todo un puesto se configuran en «Puestos y permisos».";
            //
            // splitPrincipal
            //
            splitPrincipal.CollapsePanel = SplitCollapsePanel.Panel1;
            splitPrincipal.Dock = DockStyle.Fill;
            splitPrincipal.FixedPanel = SplitFixedPanel.None;
            splitPrincipal.Name = "splitPrincipal";
            splitPrincipal.ShowSplitGlyph = DevExpress.Utils.DefaultBoolean.True;
            splitPrincipal.Panel1.MinSize = 240;
            splitPrincipal.Panel2.MinSize = 560;
            splitPrincipal.Panel1.Controls.Add(tlpIzquierda);
            splitPrincipal.Panel2.Controls.Add(tlpDerecha);
            splitPrincipal.SplitterPosition = 300;
            //
            // tlpIzquierda
            //
            tlpIzquierda.ColumnCount = 1;
            tlpIzquierda.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpIzquierda.Controls.Add(tlpTituloLista, 0, 0);
            tlpIzquierda.Controls.Add(tlpBusqueda, 0, 1);
            tlpIzquierda.Controls.Add(gridUsuarios, 0, 2);
            tlpIzquierda.Controls.Add(lblConteo, 0, 3);
            tlpIzquierda.Dock = DockStyle.Fill;
            tlpIzquierda.Name = "tlpIzquierda";
            tlpIzquierda.Padding = new Padding(8, 4, 4, 4);
            tlpIzquierda.RowCount = 4;
            tlpIzquierda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpIzquierda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpIzquierda.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpIzquierda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            //
            // tlpTituloLista
            //
            tlpTituloLista.AutoSize = true;
            tlpTituloLista.ColumnCount = 3;
            tlpTituloLista.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpTituloLista.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTituloLista.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTituloLista.Controls.Add(lblUsuarios, 0, 0);
            tlpTituloLista.Controls.Add(btnNuevo, 1, 0);
            tlpTituloLista.Controls.Add(btnEliminar, 2, 0);
            tlpTituloLista.Dock = DockStyle.Fill;
            tlpTituloLista.Name = "tlpTituloLista";
            tlpTituloLista.RowCount = 1;
            tlpTituloLista.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            //
            // lblUsuarios
            //
            lblUsuarios.Anchor = AnchorStyles.Left;
            lblUsuarios.Appearance.FontStyleDelta = FontStyle.Bold;
            lblUsuarios.Appearance.Options.UseFont = true;
            lblUsuarios.Name = "lblUsuarios";
            lblUsuarios.Text = "Usuarios";
            //
            // btnNuevo
            //
            btnNuevo.Margin = new Padding(6, 0, 0, 4);
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new Size(72, 30);
            btnNuevo.Text = "Nuevo";
            btnNuevo.Click += BtnNuevo_Click;
            //
            // btnEliminar
            //
            btnEliminar.Margin = new Padding(6, 0, 0, 4);
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new Size(92, 30);
            btnEliminar.Text = "Eliminar…";
            btnEliminar.Click += BtnEliminar_Click;
            //
            // tlpBusqueda
            //
            tlpBusqueda.AutoSize = true;
            tlpBusqueda.ColumnCount = 2;
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
            tlpBusqueda.Controls.Add(txtBuscar, 0, 0);
            tlpBusqueda.Controls.Add(cmbEstado, 1, 0);
            tlpBusqueda.Dock = DockStyle.Fill;
            tlpBusqueda.MinimumSize = new Size(0, 38);
            tlpBusqueda.Name = "tlpBusqueda";
            tlpBusqueda.RowCount = 1;
            tlpBusqueda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            //
            // txtBuscar
            //
            txtBuscar.Dock = DockStyle.Fill;
            txtBuscar.Name = "txtBuscar";
            txtBuscar.Properties.NullValuePrompt = "Buscar por usuario, nombre, puesto o tienda";
            txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
            txtBuscar.EditValueChanging += TxtBuscar_EditValueChanging;
            txtBuscar.EditValueChanged += TxtBuscar_EditValueChanged;
            //
            // cmbEstado
            //
            cmbEstado.Dock = DockStyle.Fill;
            cmbEstado.Name = "cmbEstado";
            cmbEstado.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbEstado.Properties.Items.AddRange(new object[] { "Activos", "Inactivos", "Todos" });
            cmbEstado.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbEstado.EditValueChanging += CmbEstado_EditValueChanging;
            cmbEstado.EditValueChanged += CmbEstado_EditValueChanged;
            //
            // gridUsuarios
            //
            gridUsuarios.Dock = DockStyle.Fill;
            gridUsuarios.MainView = viewUsuarios;
            gridUsuarios.Name = "gridUsuarios";
            gridUsuarios.ViewCollection.AddRange(new BaseView[] { viewUsuarios });
            //
            // viewUsuarios
            //
            viewUsuarios.Columns.AddRange(new GridColumn[] { colUsuario, colNombre, colPuesto, colTienda, colEstado });
            viewUsuarios.GridControl = gridUsuarios;
            viewUsuarios.Name = "viewUsuarios";
            viewUsuarios.OptionsBehavior.Editable = false;
            viewUsuarios.OptionsCustomization.AllowFilter = false;
            viewUsuarios.OptionsCustomization.AllowGroup = false;
            viewUsuarios.OptionsCustomization.AllowSort = false;
            viewUsuarios.OptionsMenu.EnableColumnMenu = false;
            viewUsuarios.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewUsuarios.OptionsView.ShowGroupPanel = false;
            viewUsuarios.OptionsView.ShowIndicator = false;
            viewUsuarios.BeforeLeaveRow += ViewUsuarios_BeforeLeaveRow;
            viewUsuarios.FocusedRowChanged += ViewUsuarios_FocusedRowChanged;
            viewUsuarios.RowClick += ViewUsuarios_RowClick;
            viewUsuarios.KeyDown += ViewUsuarios_KeyDown;
            //
            // colUsuario
            //
            colUsuario.Caption = "Usuario";
            colUsuario.FieldName = "Usuario";
            colUsuario.Name = "colUsuario";
            colUsuario.Visible = true;
            colUsuario.VisibleIndex = 0;
            colUsuario.MinWidth = 60;
            colUsuario.Width = 60;
            //
            // colNombre
            //
            colNombre.Caption = "Nombre";
            colNombre.FieldName = "Nombre";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 1;
            colNombre.MinWidth = 78;
            colNombre.Width = 120;
            //
            // colPuesto
            //
            colPuesto.Caption = "Puesto";
            colPuesto.FieldName = "Puesto";
            colPuesto.Name = "colPuesto";
            colPuesto.Visible = true;
            colPuesto.VisibleIndex = 2;
            colPuesto.MinWidth = 68;
            colPuesto.Width = 90;
            //
            // colTienda
            //
            colTienda.Caption = "Tienda";
            colTienda.FieldName = "Tienda";
            colTienda.Name = "colTienda";
            colTienda.Visible = true;
            colTienda.VisibleIndex = 3;
            colTienda.MinWidth = 52;
            colTienda.Width = 70;
            //
            // colEstado
            //
            colEstado.Caption = "Estado";
            colEstado.FieldName = "Estado";
            colEstado.Name = "colEstado";
            colEstado.Visible = true;
            colEstado.VisibleIndex = 4;
            colEstado.MinWidth = 50;
            colEstado.Width = 62;
            //
            // lblConteo
            //
            lblConteo.Name = "lblConteo";
            lblConteo.Padding = new Padding(0, 4, 0, 0);
            //
            // tlpDerecha
            //
            tlpDerecha.ColumnCount = 1;
            tlpDerecha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpDerecha.Controls.Add(lblNombre, 0, 0);
            tlpDerecha.Controls.Add(flpEncabezado, 0, 1);
            tlpDerecha.Controls.Add(tabs, 0, 2);
            tlpDerecha.Dock = DockStyle.Fill;
            tlpDerecha.Name = "tlpDerecha";
            tlpDerecha.Padding = new Padding(4, 4, 4, 4);
            tlpDerecha.RowCount = 3;
            tlpDerecha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDerecha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDerecha.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            //
            // lblNombre
            //
            lblNombre.Appearance.FontSizeDelta = 2;
            lblNombre.Appearance.FontStyleDelta = FontStyle.Bold;
            lblNombre.Appearance.Options.UseFont = true;
            lblNombre.Name = "lblNombre";
            lblNombre.Padding = new Padding(0, 0, 0, 2);
            //
            // flpEncabezado
            //
            flpEncabezado.AutoSize = true;
            flpEncabezado.Controls.Add(lblLogin);
            flpEncabezado.Controls.Add(lblPuestoRotulo);
            flpEncabezado.Controls.Add(lnkPuesto);
            flpEncabezado.Controls.Add(lblPuestoPlano);
            flpEncabezado.Controls.Add(lblIndicadores);
            flpEncabezado.Dock = DockStyle.Fill;
            flpEncabezado.Name = "flpEncabezado";
            //
            // lblLogin
            //
            lblLogin.Margin = new Padding(0, 3, 16, 3);
            lblLogin.Name = "lblLogin";
            //
            // lblPuestoRotulo
            //
            lblPuestoRotulo.Margin = new Padding(0, 3, 4, 3);
            lblPuestoRotulo.Name = "lblPuestoRotulo";
            lblPuestoRotulo.Text = "Puesto:";
            //
            // lnkPuesto
            //
            lnkPuesto.Cursor = Cursors.Hand;
            lnkPuesto.Margin = new Padding(0, 3, 16, 3);
            lnkPuesto.Name = "lnkPuesto";
            lnkPuesto.Visible = false;
            lnkPuesto.Click += LnkPuesto_Click;
            //
            // lblPuestoPlano
            //
            lblPuestoPlano.Margin = new Padding(0, 3, 16, 3);
            lblPuestoPlano.Name = "lblPuestoPlano";
            //
            // lblIndicadores
            //
            lblIndicadores.Margin = new Padding(0, 3, 0, 3);
            lblIndicadores.Name = "lblIndicadores";
            //
            // tabs
            //
            tabs.Dock = DockStyle.Fill;
            tabs.Name = "tabs";
            tabs.TabPages.AddRange(new XtraTabPage[] { tabDatos, tabPermisos, tabUbicacion, tabHistorial });
            tabs.SelectedTabPage = tabPermisos;
            //
            // tabPermisos
            //
            tabPermisos.Controls.Add(tlpPermisos);
            tabPermisos.Name = "tabPermisos";
            tabPermisos.Text = "Permisos";
            //
            // tabDatos
            //
            tabDatos.AutoScroll = true;
            tabDatos.Controls.Add(tlpDatos);
            tabDatos.Name = "tabDatos";
            tabDatos.Text = "Datos";
            //
            // tlpDatos
            //
            tlpDatos.AutoSize = true;
            tlpDatos.ColumnCount = 1;
            tlpDatos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpDatos.Controls.Add(lblDatosAyuda, 0, 0);
            tlpDatos.Controls.Add(lblDatosNotas, 0, 1);
            tlpDatos.Controls.Add(lblDatosSinCifrado, 0, 2);
            tlpDatos.Controls.Add(tlpDatosCampos, 0, 3);
            tlpDatos.Dock = DockStyle.Top;
            tlpDatos.Name = "tlpDatos";
            tlpDatos.Padding = new Padding(6, 6, 6, 4);
            tlpDatos.RowCount = 4;
            tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            //
            // lblDatosAyuda
            //
            lblDatosAyuda.Appearance.Options.UseTextOptions = true;
            lblDatosAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblDatosAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblDatosAyuda.Dock = DockStyle.Fill;
            lblDatosAyuda.Name = "lblDatosAyuda";
            lblDatosAyuda.Padding = new Padding(0, 0, 0, 10);
            //
            // lblDatosNotas
            //
            lblDatosNotas.Appearance.Options.UseTextOptions = true;
            lblDatosNotas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblDatosNotas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblDatosNotas.Dock = DockStyle.Fill;
            lblDatosNotas.Name = "lblDatosNotas";
            lblDatosNotas.Padding = new Padding(0, 0, 0, 10);
            lblDatosNotas.Visible = false;
            //
            // lblDatosSinCifrado
            //
            lblDatosSinCifrado.Appearance.Options.UseTextOptions = true;
            lblDatosSinCifrado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblDatosSinCifrado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblDatosSinCifrado.Dock = DockStyle.Fill;
            lblDatosSinCifrado.Name = "lblDatosSinCifrado";
            lblDatosSinCifrado.Padding = new Padding(0, 0, 0, 10);
            lblDatosSinCifrado.Visible = false;
            //
            // tlpDatosCampos
            //
            tlpDatosCampos.AutoSize = true;
            tlpDatosCampos.ColumnCount = 2;
            tlpDatosCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDatosCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpDatosCampos.Controls.Add(lblDatosUsuarioRotulo, 0, 0);
            tlpDatosCampos.Controls.Add(txtUsuario, 1, 0);
            tlpDatosCampos.Controls.Add(lblDatosNombreRotulo, 0, 1);
            tlpDatosCampos.Controls.Add(txtNombre, 1, 1);
            tlpDatosCampos.Controls.Add(lblDatosActivoRotulo, 0, 2);
            tlpDatosCampos.Controls.Add(chkActivo, 1, 2);
            tlpDatosCampos.Controls.Add(lblDatosTiendaRotulo, 0, 3);
            tlpDatosCampos.Controls.Add(cmbTienda, 1, 3);
            tlpDatosCampos.Controls.Add(lblDatosCajaRotulo, 0, 4);
            tlpDatosCampos.Controls.Add(cmbCaja, 1, 4);
            tlpDatosCampos.Controls.Add(lblDatosVendedorRotulo, 0, 5);
            tlpDatosCampos.Controls.Add(cmbVendedor, 1, 5);
            tlpDatosCampos.Controls.Add(chkRepartidor, 0, 6);
            tlpDatosCampos.SetColumnSpan(chkRepartidor, 2);
            tlpDatosCampos.Controls.Add(lblDatosContrasenaNuevaRotulo, 0, 7);
            tlpDatosCampos.Controls.Add(flpContrasena, 1, 7);
            tlpDatosCampos.Controls.Add(lblDatosContrasenaRotulo, 0, 8);
            tlpDatosCampos.Controls.Add(lblDatosContrasena, 1, 8);
            tlpDatosCampos.Dock = DockStyle.Fill;
            tlpDatosCampos.Name = "tlpDatosCampos";
            tlpDatosCampos.RowCount = 9;
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            //
            // lblDatosUsuarioRotulo
            //
            lblDatosUsuarioRotulo.Anchor = AnchorStyles.Left;
            lblDatosUsuarioRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosUsuarioRotulo.Name = "lblDatosUsuarioRotulo";
            lblDatosUsuarioRotulo.Text = "Usuario";
            //
            // txtUsuario
            //
            txtUsuario.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtUsuario.Margin = new Padding(0, 3, 0, 3);
            txtUsuario.MaximumSize = new Size(560, 0);
            txtUsuario.MinimumSize = new Size(0, 30);
            txtUsuario.Name = "txtUsuario";
            txtUsuario.EditValueChanged += DatoEditado;
            //
            // lblDatosNombreRotulo
            //
            lblDatosNombreRotulo.Anchor = AnchorStyles.Left;
            lblDatosNombreRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosNombreRotulo.Name = "lblDatosNombreRotulo";
            lblDatosNombreRotulo.Text = "Nombre completo";
            //
            // txtNombre
            //
            txtNombre.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNombre.Margin = new Padding(0, 3, 0, 3);
            txtNombre.MaximumSize = new Size(560, 0);
            txtNombre.MinimumSize = new Size(0, 30);
            txtNombre.Name = "txtNombre";
            txtNombre.EditValueChanged += DatoEditado;
            //
            // lblDatosActivoRotulo
            //
            lblDatosActivoRotulo.Anchor = AnchorStyles.Left;
            lblDatosActivoRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosActivoRotulo.Name = "lblDatosActivoRotulo";
            lblDatosActivoRotulo.Text = "Activo";
            //
            // chkActivo
            //
            chkActivo.Anchor = AnchorStyles.Left;
            chkActivo.Margin = new Padding(0, 3, 0, 3);
            chkActivo.Name = "chkActivo";
            chkActivo.Properties.AutoWidth = true;
            chkActivo.Properties.Caption = "Puede entrar al sistema";
            chkActivo.CheckedChanged += DatoEditado;
            //
            // lblDatosTiendaRotulo
            //
            lblDatosTiendaRotulo.Anchor = AnchorStyles.Left;
            lblDatosTiendaRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosTiendaRotulo.Name = "lblDatosTiendaRotulo";
            lblDatosTiendaRotulo.Text = "Tienda predeterminada";
            //
            // cmbTienda
            //
            cmbTienda.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cmbTienda.Margin = new Padding(0, 3, 0, 3);
            cmbTienda.MaximumSize = new Size(560, 0);
            cmbTienda.MinimumSize = new Size(0, 30);
            cmbTienda.Name = "cmbTienda";
            cmbTienda.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.False;
            cmbTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbTienda.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Tienda") });
            cmbTienda.Properties.DisplayMember = "Nombre";
            cmbTienda.Properties.NullText = "Elija la tienda";
            cmbTienda.Properties.PopupWidthMode = PopupWidthMode.UseEditorWidth;
            cmbTienda.Properties.SearchMode = SearchMode.AutoComplete;
            cmbTienda.Properties.ShowHeader = false;
            cmbTienda.Properties.ValueMember = "Id";
            cmbTienda.EditValueChanged += DatoEditado;
            //
            // lblDatosCajaRotulo
            //
            lblDatosCajaRotulo.Anchor = AnchorStyles.Left;
            lblDatosCajaRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosCajaRotulo.Name = "lblDatosCajaRotulo";
            lblDatosCajaRotulo.Text = "Caja predeterminada";
            //
            // cmbCaja
            //
            cmbCaja.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cmbCaja.Margin = new Padding(0, 3, 0, 3);
            cmbCaja.MaximumSize = new Size(560, 0);
            cmbCaja.MinimumSize = new Size(0, 30);
            cmbCaja.Name = "cmbCaja";
            cmbCaja.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.False;
            cmbCaja.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbCaja.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Caja") });
            cmbCaja.Properties.DisplayMember = "Nombre";
            cmbCaja.Properties.NullText = "La de la terminal";
            cmbCaja.Properties.PopupWidthMode = PopupWidthMode.UseEditorWidth;
            cmbCaja.Properties.SearchMode = SearchMode.AutoComplete;
            cmbCaja.Properties.ShowHeader = false;
            cmbCaja.Properties.ValueMember = "Id";
            cmbCaja.EditValueChanged += DatoEditado;
            //
            // lblDatosVendedorRotulo
            //
            lblDatosVendedorRotulo.Anchor = AnchorStyles.Left;
            lblDatosVendedorRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosVendedorRotulo.Name = "lblDatosVendedorRotulo";
            lblDatosVendedorRotulo.Text = "Vendedor asignado";
            //
            // cmbVendedor
            //
            cmbVendedor.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cmbVendedor.Margin = new Padding(0, 3, 0, 3);
            cmbVendedor.MaximumSize = new Size(560, 0);
            cmbVendedor.MinimumSize = new Size(0, 30);
            cmbVendedor.Name = "cmbVendedor";
            cmbVendedor.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.False;
            cmbVendedor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbVendedor.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Vendedor") });
            cmbVendedor.Properties.DisplayMember = "Nombre";
            cmbVendedor.Properties.NullText = "Ninguno";
            cmbVendedor.Properties.PopupWidthMode = PopupWidthMode.UseEditorWidth;
            cmbVendedor.Properties.SearchMode = SearchMode.AutoComplete;
            cmbVendedor.Properties.ShowHeader = false;
            cmbVendedor.Properties.ValueMember = "Id";
            cmbVendedor.EditValueChanged += DatoEditado;
            //
            // chkRepartidor
            //
            chkRepartidor.Anchor = AnchorStyles.Left;
            chkRepartidor.Margin = new Padding(0, 3, 0, 3);
            chkRepartidor.Name = "chkRepartidor";
            chkRepartidor.Properties.AutoWidth = true;
            chkRepartidor.Properties.Caption = "Entrega cuenta propia en el corte";
            chkRepartidor.CheckedChanged += DatoEditado;
            //
            // lblDatosContrasenaNuevaRotulo
            //
            lblDatosContrasenaNuevaRotulo.Anchor = AnchorStyles.Left;
            lblDatosContrasenaNuevaRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosContrasenaNuevaRotulo.Name = "lblDatosContrasenaNuevaRotulo";
            lblDatosContrasenaNuevaRotulo.Text = "Contraseña";
            //
            // flpContrasena
            //
            flpContrasena.AutoSize = true;
            flpContrasena.Controls.Add(txtContrasena);
            flpContrasena.Controls.Add(chkExigirCambio);
            flpContrasena.Controls.Add(lblContrasenaAyuda);
            flpContrasena.Dock = DockStyle.Fill;
            flpContrasena.Margin = new Padding(0);
            flpContrasena.MinimumSize = new Size(0, 38);
            flpContrasena.Name = "flpContrasena";
            //
            // txtContrasena
            //
            txtContrasena.Margin = new Padding(0, 3, 14, 3);
            txtContrasena.Name = "txtContrasena";
            txtContrasena.Properties.UseSystemPasswordChar = true;
            txtContrasena.Size = new Size(220, 24);
            txtContrasena.EditValueChanged += TxtContrasena_EditValueChanged;
            //
            // chkExigirCambio
            //
            chkExigirCambio.Enabled = false;
            chkExigirCambio.Margin = new Padding(0, 4, 14, 3);
            chkExigirCambio.Name = "chkExigirCambio";
            chkExigirCambio.Properties.AutoWidth = true;
            chkExigirCambio.Properties.Caption = "Exigir cambio al ingresar";
            //
            // lblContrasenaAyuda
            //
            lblContrasenaAyuda.Margin = new Padding(0, 7, 0, 3);
            lblContrasenaAyuda.Name = "lblContrasenaAyuda";
            //
            // lblDatosContrasenaRotulo
            //
            lblDatosContrasenaRotulo.Anchor = AnchorStyles.Left;
            lblDatosContrasenaRotulo.Margin = new Padding(0, 4, 24, 4);
            lblDatosContrasenaRotulo.Name = "lblDatosContrasenaRotulo";
            lblDatosContrasenaRotulo.Text = "Cambio de contraseña pendiente";
            //
            // lblDatosContrasena
            //
            lblDatosContrasena.Appearance.Options.UseTextOptions = true;
            lblDatosContrasena.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblDatosContrasena.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblDatosContrasena.Dock = DockStyle.Fill;
            lblDatosContrasena.Margin = new Padding(0, 4, 0, 4);
            lblDatosContrasena.Name = "lblDatosContrasena";
            //
            // tabUbicacion
            //
            tabUbicacion.Controls.Add(tlpUbicacion);
            tabUbicacion.Name = "tabUbicacion";
            tabUbicacion.Text = "Ubicación de trabajo";
            //
            // tlpUbicacion
            //
            tlpUbicacion.ColumnCount = 1;
            tlpUbicacion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpUbicacion.Controls.Add(lblCajasTitulo, 0, 0);
            tlpUbicacion.Controls.Add(gridCajas, 0, 1);
            tlpUbicacion.Controls.Add(lblCajasAyuda, 0, 2);
            tlpUbicacion.Controls.Add(lblCajasDesactivadas, 0, 3);
            tlpUbicacion.Controls.Add(lblCajasExencion, 0, 4);
            tlpUbicacion.Controls.Add(lblFranquiciaApagada, 0, 5);
            tlpUbicacion.Controls.Add(tlpFranquicia, 0, 6);
            tlpUbicacion.Dock = DockStyle.Fill;
            tlpUbicacion.Name = "tlpUbicacion";
            tlpUbicacion.Padding = new Padding(6, 6, 6, 4);
            tlpUbicacion.RowCount = 7;
            tlpUbicacion.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpUbicacion.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpUbicacion.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpUbicacion.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpUbicacion.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpUbicacion.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpUbicacion.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            //
            // lblCajasTitulo
            //
            lblCajasTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
            lblCajasTitulo.Appearance.Options.UseFont = true;
            lblCajasTitulo.Name = "lblCajasTitulo";
            lblCajasTitulo.Padding = new Padding(0, 0, 0, 4);
            lblCajasTitulo.Text = "Cajas autorizadas";
            //
            // gridCajas
            //
            gridCajas.Dock = DockStyle.Fill;
            gridCajas.MainView = viewCajas;
            gridCajas.MinimumSize = new Size(0, 90);
            gridCajas.Name = "gridCajas";
            gridCajas.RepositoryItems.AddRange(new RepositoryItem[] { repoCajaAsignada, repoCajaNombre });
            gridCajas.ViewCollection.AddRange(new BaseView[] { viewCajas });
            //
            // viewCajas
            //
            viewCajas.Columns.AddRange(new GridColumn[] { colCajaAsignada, colCajaNombre });
            viewCajas.GridControl = gridCajas;
            viewCajas.Name = "viewCajas";
            viewCajas.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;
            viewCajas.OptionsCustomization.AllowFilter = false;
            viewCajas.OptionsCustomization.AllowGroup = false;
            viewCajas.OptionsCustomization.AllowSort = false;
            viewCajas.OptionsMenu.EnableColumnMenu = false;
            viewCajas.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewCajas.OptionsView.RowAutoHeight = true;
            viewCajas.OptionsView.ShowGroupPanel = false;
            viewCajas.OptionsView.ShowIndicator = false;
            viewCajas.CellValueChanged += ViewCajas_CellValueChanged;
            //
            // colCajaAsignada
            //
            colCajaAsignada.Caption = "Asignada";
            colCajaAsignada.ColumnEdit = repoCajaAsignada;
            colCajaAsignada.FieldName = "Asignada";
            colCajaAsignada.MinWidth = 80;
            colCajaAsignada.Name = "colCajaAsignada";
            colCajaAsignada.OptionsColumn.FixedWidth = true;
            colCajaAsignada.Visible = true;
            colCajaAsignada.VisibleIndex = 0;
            colCajaAsignada.Width = 80;
            //
            // colCajaNombre
            //
            colCajaNombre.Caption = "Caja";
            colCajaNombre.ColumnEdit = repoCajaNombre;
            colCajaNombre.FieldName = "Caja";
            colCajaNombre.MinWidth = 220;
            colCajaNombre.Name = "colCajaNombre";
            colCajaNombre.OptionsColumn.AllowEdit = false;
            colCajaNombre.Visible = true;
            colCajaNombre.VisibleIndex = 1;
            colCajaNombre.Width = 400;
            //
            // repoCajaAsignada
            //
            repoCajaAsignada.Caption = "";
            repoCajaAsignada.GlyphAlignment = DevExpress.Utils.HorzAlignment.Center;
            repoCajaAsignada.Name = "repoCajaAsignada";
            repoCajaAsignada.EditValueChanged += RepoCajaAsignada_EditValueChanged;
            //
            // repoCajaNombre
            //
            repoCajaNombre.Name = "repoCajaNombre";
            repoCajaNombre.ScrollBars = ScrollBars.None;
            repoCajaNombre.WordWrap = true;
            //
            // lblCajasAyuda
            //
            lblCajasAyuda.Appearance.Options.UseTextOptions = true;
            lblCajasAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblCajasAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblCajasAyuda.Dock = DockStyle.Fill;
            lblCajasAyuda.Name = "lblCajasAyuda";
            lblCajasAyuda.Padding = new Padding(0, 6, 0, 0);
            lblCajasAyuda.Text = "Sin ninguna caja marcada, la persona opera cualquier caja de su tienda.";
            //
            // lblCajasDesactivadas
            //
            lblCajasDesactivadas.Appearance.Options.UseTextOptions = true;
            lblCajasDesactivadas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblCajasDesactivadas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblCajasDesactivadas.Dock = DockStyle.Fill;
            lblCajasDesactivadas.Name = "lblCajasDesactivadas";
            lblCajasDesactivadas.Padding = new Padding(0, 4, 0, 0);
            lblCajasDesactivadas.Visible = false;
            //
            // lblCajasExencion
            //
            lblCajasExencion.Appearance.Options.UseTextOptions = true;
            lblCajasExencion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblCajasExencion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblCajasExencion.Dock = DockStyle.Fill;
            lblCajasExencion.Name = "lblCajasExencion";
            lblCajasExencion.Padding = new Padding(0, 4, 0, 0);
            lblCajasExencion.Visible = false;
            //
            // lblFranquiciaApagada
            //
            lblFranquiciaApagada.Appearance.Options.UseTextOptions = true;
            lblFranquiciaApagada.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblFranquiciaApagada.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblFranquiciaApagada.Dock = DockStyle.Fill;
            lblFranquiciaApagada.Name = "lblFranquiciaApagada";
            lblFranquiciaApagada.Padding = new Padding(0, 10, 0, 0);
            lblFranquiciaApagada.Visible = false;
            //
            // tlpFranquicia
            //
            tlpFranquicia.AutoSize = true;
            tlpFranquicia.ColumnCount = 1;
            tlpFranquicia.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpFranquicia.Controls.Add(lblFranquiciaTitulo, 0, 0);
            tlpFranquicia.Controls.Add(cmbFranquicia, 0, 1);
            tlpFranquicia.Controls.Add(lblFranquiciaAyuda, 0, 2);
            tlpFranquicia.Dock = DockStyle.Fill;
            tlpFranquicia.Name = "tlpFranquicia";
            tlpFranquicia.RowCount = 3;
            tlpFranquicia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFranquicia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFranquicia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFranquicia.Visible = false;
            //
            // lblFranquiciaTitulo
            //
            lblFranquiciaTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
            lblFranquiciaTitulo.Appearance.Options.UseFont = true;
            lblFranquiciaTitulo.Name = "lblFranquiciaTitulo";
            lblFranquiciaTitulo.Padding = new Padding(0, 10, 0, 4);
            lblFranquiciaTitulo.Text = "Franquiciatario";
            //
            // cmbFranquicia
            //
            cmbFranquicia.Name = "cmbFranquicia";
            cmbFranquicia.Size = new Size(320, 24);
            cmbFranquicia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbFranquicia.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Franquiciatario") });
            cmbFranquicia.Properties.DisplayMember = "Nombre";
            cmbFranquicia.Properties.NullText = SinFranquiciatario;
            cmbFranquicia.Properties.ShowHeader = false;
            cmbFranquicia.Properties.ValueMember = "IdFranquiciatario";
            cmbFranquicia.EditValueChanged += CmbFranquicia_EditValueChanged;
            //
            // lblFranquiciaAyuda
            //
            lblFranquiciaAyuda.Appearance.Options.UseTextOptions = true;
            lblFranquiciaAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblFranquiciaAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblFranquiciaAyuda.Dock = DockStyle.Fill;
            lblFranquiciaAyuda.Name = "lblFranquiciaAyuda";
            lblFranquiciaAyuda.Padding = new Padding(0, 6, 0, 0);
            lblFranquiciaAyuda.Text = "En reportes, vistas y estadísticas la persona ve solo la tienda con la que ingresa; si el franquiciatario permite reportes agrupados, ve todas las tiendas de ese franquiciatario.";
            //
            // tabHistorial
            //
            tabHistorial.Controls.Add(tlpHistorial);
            tabHistorial.Name = "tabHistorial";
            tabHistorial.Text = "Historial";
            //
            // tlpHistorial
            //
            tlpHistorial.ColumnCount = 1;
            tlpHistorial.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpHistorial.Controls.Add(flpHistorialFiltros, 0, 0);
            tlpHistorial.Controls.Add(lblHistorialEstado, 0, 1);
            tlpHistorial.Controls.Add(gridHistorial, 0, 2);
            tlpHistorial.Dock = DockStyle.Fill;
            tlpHistorial.Name = "tlpHistorial";
            tlpHistorial.Padding = new Padding(6, 6, 6, 4);
            tlpHistorial.RowCount = 3;
            tlpHistorial.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpHistorial.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpHistorial.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            //
            // flpHistorialFiltros
            //
            flpHistorialFiltros.AutoSize = true;
            flpHistorialFiltros.Controls.Add(lblDesde);
            flpHistorialFiltros.Controls.Add(dtDesde);
            flpHistorialFiltros.Controls.Add(lblHasta);
            flpHistorialFiltros.Controls.Add(dtHasta);
            flpHistorialFiltros.Controls.Add(btnConsultar);
            flpHistorialFiltros.Dock = DockStyle.Fill;
            flpHistorialFiltros.Name = "flpHistorialFiltros";
            //
            // lblDesde
            //
            lblDesde.Margin = new Padding(0, 8, 6, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.Text = "Desde";
            //
            // dtDesde
            //
            dtDesde.EditValue = null;
            dtDesde.Margin = new Padding(0, 4, 18, 3);
            dtDesde.Name = "dtDesde";
            dtDesde.Size = new Size(120, 24);
            dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtDesde.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtDesde.Properties.Mask.UseMaskAsDisplayFormat = true;
            //
            // lblHasta
            //
            lblHasta.Margin = new Padding(0, 8, 6, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.Text = "Hasta";
            //
            // dtHasta
            //
            dtHasta.EditValue = null;
            dtHasta.Margin = new Padding(0, 4, 18, 3);
            dtHasta.Name = "dtHasta";
            dtHasta.Size = new Size(120, 24);
            dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtHasta.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtHasta.Properties.Mask.UseMaskAsDisplayFormat = true;
            //
            // btnConsultar
            //
            btnConsultar.Margin = new Padding(4, 1, 0, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 32);
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += BtnConsultar_Click;
            //
            // lblHistorialEstado
            //
            lblHistorialEstado.Appearance.Options.UseTextOptions = true;
            lblHistorialEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblHistorialEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblHistorialEstado.Dock = DockStyle.Fill;
            lblHistorialEstado.Name = "lblHistorialEstado";
            lblHistorialEstado.Padding = new Padding(0, 6, 0, 6);
            lblHistorialEstado.Text = "Elija el rango de fechas y presione Consultar para ver los cambios a los permisos de esta persona y las autorizaciones que solicitó u otorgó.";
            //
            // gridHistorial
            //
            gridHistorial.Dock = DockStyle.Fill;
            gridHistorial.MainView = viewHistorial;
            gridHistorial.MinimumSize = new Size(0, 120);
            gridHistorial.Name = "gridHistorial";
            gridHistorial.RepositoryItems.AddRange(new RepositoryItem[] { repoTextoEnvuelto });
            gridHistorial.ViewCollection.AddRange(new BaseView[] { viewHistorial });
            //
            // viewHistorial
            //
            viewHistorial.Columns.AddRange(new GridColumn[] { colHFecha, colHTipo, colHOperacion, colHSolicito, colHAutorizo, colHCaja, colHTienda });
            viewHistorial.GridControl = gridHistorial;
            viewHistorial.Name = "viewHistorial";
            viewHistorial.OptionsBehavior.Editable = false;
            viewHistorial.OptionsCustomization.AllowFilter = false;
            viewHistorial.OptionsCustomization.AllowGroup = false;
            viewHistorial.OptionsMenu.EnableColumnMenu = false;
            viewHistorial.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewHistorial.OptionsView.RowAutoHeight = true;
            viewHistorial.OptionsView.ShowGroupPanel = false;
            viewHistorial.OptionsView.ShowIndicator = false;
            viewHistorial.CustomColumnDisplayText += ViewHistorial_CustomColumnDisplayText;
            //
            // colHFecha
            //
            colHFecha.Caption = "Fecha";
            colHFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            colHFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colHFecha.FieldName = "Fecha";
            colHFecha.MinWidth = 118;
            colHFecha.Name = "colHFecha";
            colHFecha.OptionsColumn.FixedWidth = true;
            colHFecha.Visible = true;
            colHFecha.VisibleIndex = 0;
            colHFecha.Width = 118;
            //
            // colHTipo
            //
            colHTipo.Caption = "Tipo";
            colHTipo.ColumnEdit = repoTextoEnvuelto;
            colHTipo.FieldName = "Tipo";
            colHTipo.MinWidth = 140;
            colHTipo.Name = "colHTipo";
            colHTipo.OptionsColumn.FixedWidth = true;
            colHTipo.SortMode = DevExpress.XtraGrid.ColumnSortMode.DisplayText;
            colHTipo.Visible = true;
            colHTipo.VisibleIndex = 1;
            colHTipo.Width = 140;
            //
            // colHOperacion
            //
            colHOperacion.Caption = "Operación";
            colHOperacion.ColumnEdit = repoTextoEnvuelto;
            colHOperacion.FieldName = "Operacion";
            colHOperacion.MinWidth = 180;
            colHOperacion.Name = "colHOperacion";
            colHOperacion.Visible = true;
            colHOperacion.VisibleIndex = 2;
            colHOperacion.Width = 330;
            //
            // colHSolicito
            //
            colHSolicito.Caption = "Solicitó";
            colHSolicito.ColumnEdit = repoTextoEnvuelto;
            colHSolicito.FieldName = "Solicito";
            colHSolicito.MinWidth = 104;
            colHSolicito.Name = "colHSolicito";
            colHSolicito.OptionsColumn.FixedWidth = true;
            colHSolicito.Visible = true;
            colHSolicito.VisibleIndex = 3;
            colHSolicito.Width = 104;
            //
            // colHAutorizo
            //
            colHAutorizo.Caption = "Autorizó";
            colHAutorizo.ColumnEdit = repoTextoEnvuelto;
            colHAutorizo.FieldName = "Autorizo";
            colHAutorizo.MinWidth = 104;
            colHAutorizo.Name = "colHAutorizo";
            colHAutorizo.OptionsColumn.FixedWidth = true;
            colHAutorizo.Visible = true;
            colHAutorizo.VisibleIndex = 4;
            colHAutorizo.Width = 104;
            //
            // colHCaja
            //
            colHCaja.Caption = "Caja";
            colHCaja.ColumnEdit = repoTextoEnvuelto;
            colHCaja.FieldName = "Caja";
            colHCaja.MinWidth = 100;
            colHCaja.Name = "colHCaja";
            colHCaja.OptionsColumn.FixedWidth = true;
            colHCaja.Visible = true;
            colHCaja.VisibleIndex = 5;
            colHCaja.Width = 100;
            //
            // colHTienda
            //
            colHTienda.Caption = "Tienda";
            colHTienda.ColumnEdit = repoTextoEnvuelto;
            colHTienda.FieldName = "Tienda";
            colHTienda.MinWidth = 108;
            colHTienda.Name = "colHTienda";
            colHTienda.OptionsColumn.FixedWidth = true;
            colHTienda.Visible = true;
            colHTienda.VisibleIndex = 6;
            colHTienda.Width = 108;
            //
            // repoTextoEnvuelto
            //
            repoTextoEnvuelto.Name = "repoTextoEnvuelto";
            repoTextoEnvuelto.ScrollBars = ScrollBars.None;
            repoTextoEnvuelto.WordWrap = true;
            //
            // tlpPermisos
            //
            tlpPermisos.ColumnCount = 1;
            tlpPermisos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpPermisos.Controls.Add(flpPuesto, 0, 0);
            tlpPermisos.Controls.Add(lblAviso, 0, 1);
            tlpPermisos.Controls.Add(permisos, 0, 2);
            tlpPermisos.Dock = DockStyle.Fill;
            tlpPermisos.Name = "tlpPermisos";
            tlpPermisos.Padding = new Padding(2, 4, 2, 2);
            tlpPermisos.RowCount = 3;
            tlpPermisos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPermisos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPermisos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            //
            // flpPuesto
            //
            flpPuesto.AutoSize = true;
            flpPuesto.Controls.Add(lblPuestoCombo);
            flpPuesto.Controls.Add(cmbPuesto);
            flpPuesto.Controls.Add(chkAtiendeMesas);
            flpPuesto.Controls.Add(lblAtiendeMesasAyuda);
            flpPuesto.Dock = DockStyle.Fill;
            flpPuesto.Name = "flpPuesto";
            //
            // lblPuestoCombo
            //
            lblPuestoCombo.Margin = new Padding(0, 7, 6, 3);
            lblPuestoCombo.Name = "lblPuestoCombo";
            lblPuestoCombo.Text = "Puesto";
            //
            // cmbPuesto
            //
            cmbPuesto.Name = "cmbPuesto";
            cmbPuesto.Size = new Size(240, 24);
            cmbPuesto.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbPuesto.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Puesto") });
            cmbPuesto.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.False;
            cmbPuesto.Properties.DisplayMember = "Nombre";
            cmbPuesto.Properties.NullText = "(sin puesto)";
            cmbPuesto.Properties.ShowHeader = false;
            cmbPuesto.Properties.ValueMember = "IdRol";
            cmbPuesto.EditValueChanged += CmbPuesto_EditValueChanged;
            //
            // chkAtiendeMesas
            //
            chkAtiendeMesas.Margin = new Padding(24, 4, 6, 3);
            chkAtiendeMesas.Name = "chkAtiendeMesas";
            chkAtiendeMesas.Properties.AutoWidth = true;
            chkAtiendeMesas.Properties.Caption = "Atiende mesas";
            chkAtiendeMesas.CheckedChanged += ChkAtiendeMesas_CheckedChanged;
            //
            // lblAtiendeMesasAyuda
            //
            lblAtiendeMesasAyuda.Margin = new Padding(0, 7, 0, 3);
            lblAtiendeMesasAyuda.Name = "lblAtiendeMesasAyuda";
            lblAtiendeMesasAyuda.Visible = false;
            //
            // lblAviso
            //
            lblAviso.Appearance.Options.UseTextOptions = true;
            lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAviso.Dock = DockStyle.Fill;
            lblAviso.Name = "lblAviso";
            lblAviso.Padding = new Padding(0, 2, 0, 6);
            lblAviso.Visible = false;
            //
            // permisos
            //
            permisos.Dock = DockStyle.Fill;
            permisos.Name = "permisos";
            permisos.CambiosRealizados += Permisos_CambiosRealizados;
            //
            // flpPie
            //
            flpPie.AutoSize = true;
            flpPie.Controls.Add(btnCerrar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Controls.Add(lblEstado);
            flpPie.Dock = DockStyle.Bottom;
            flpPie.FlowDirection = FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new Padding(8);
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(110, 32);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += BtnCerrar_Click;
            //
            // btnGuardar
            //
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(110, 32);
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += BtnGuardar_Click;
            //
            // lblEstado
            //
            lblEstado.Anchor = AnchorStyles.Right;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(0, 8, 12, 0);
            //
            // FrmUsuariosPermisos
            //
            ClientSize = new Size(1240, 720);
            Controls.Add(splitPrincipal);
            Controls.Add(flpPie);
            Controls.Add(lblAyuda);
            MinimumSize = new Size(980, 620);
            Name = "FrmUsuariosPermisos";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            FormClosing += FrmUsuariosPermisos_FormClosing;
            Load += FrmUsuariosPermisos_Load;
            ((System.ComponentModel.ISupportInitialize)splitPrincipal.Panel1).EndInit();
            splitPrincipal.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitPrincipal.Panel2).EndInit();
            splitPrincipal.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitPrincipal).EndInit();
            splitPrincipal.ResumeLayout(false);
            tlpIzquierda.ResumeLayout(false);
            tlpIzquierda.PerformLayout();
            tlpTituloLista.ResumeLayout(false);
            tlpTituloLista.PerformLayout();
            tlpBusqueda.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbEstado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridUsuarios).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewUsuarios).EndInit();
            tlpDerecha.ResumeLayout(false);
            tlpDerecha.PerformLayout();
            flpEncabezado.ResumeLayout(false);
            flpEncabezado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)tabs).EndInit();
            tabs.ResumeLayout(false);
            tabPermisos.ResumeLayout(false);
            tlpPermisos.ResumeLayout(false);
            tlpPermisos.PerformLayout();
            flpPuesto.ResumeLayout(false);
            flpPuesto.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cmbPuesto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkAtiendeMesas.Properties).EndInit();
            tabDatos.ResumeLayout(false);
            tlpDatos.ResumeLayout(false);
            tlpDatos.PerformLayout();
            tlpDatosCampos.ResumeLayout(false);
            tlpDatosCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtUsuario.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbVendedor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkRepartidor.Properties).EndInit();
            flpContrasena.ResumeLayout(false);
            flpContrasena.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtContrasena.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkExigirCambio.Properties).EndInit();
            tabUbicacion.ResumeLayout(false);
            tlpUbicacion.ResumeLayout(false);
            tlpUbicacion.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridCajas).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewCajas).EndInit();
            ((System.ComponentModel.ISupportInitialize)repoCajaAsignada).EndInit();
            ((System.ComponentModel.ISupportInitialize)repoCajaNombre).EndInit();
            tlpFranquicia.ResumeLayout(false);
            tlpFranquicia.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cmbFranquicia.Properties).EndInit();
            tabHistorial.ResumeLayout(false);
            tlpHistorial.ResumeLayout(false);
            tlpHistorial.PerformLayout();
            flpHistorialFiltros.ResumeLayout(false);
            flpHistorialFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridHistorial).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewHistorial).EndInit();
            ((System.ComponentModel.ISupportInitialize)repoTextoEnvuelto).EndInit();
            flpPie.ResumeLayout(false);
            flpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
