namespace IxriZo.Lavanderia
{
    partial class FrmRecepcionLavanderia
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.FlowLayoutPanel _flpEncabezado;
        private System.Windows.Forms.Panel _pnlCliente;
        private DevExpress.XtraEditors.LabelControl _lblCliente;
        private DevExpress.XtraEditors.TextEdit _txtCliente;
        private System.Windows.Forms.Panel _pnlTelefono;
        private DevExpress.XtraEditors.LabelControl _lblTelefono;
        private DevExpress.XtraEditors.TextEdit _txtTelefono;
        private DevExpress.XtraEditors.SimpleButton _btnBuscarCliente;
        private DevExpress.XtraEditors.LabelControl _lblClienteLigado;
        private System.Windows.Forms.Panel _pnlPrometida;
        private DevExpress.XtraEditors.LabelControl _lblPrometida;
        private DevExpress.XtraEditors.DateEdit _dtPrometida;
        private DevExpress.XtraEditors.CheckEdit _chkExpress;
        private System.Windows.Forms.Panel _pnlUbicacion;
        private DevExpress.XtraEditors.LabelControl _lblUbicacion;
        private DevExpress.XtraEditors.LookUpEdit _lkpUbicacion;
        private System.Windows.Forms.TableLayoutPanel _tlpObs;
        private DevExpress.XtraEditors.LabelControl _lblObs;
        private DevExpress.XtraEditors.MemoEdit _txtObs;
        private System.Windows.Forms.Panel _pnlDefectos;
        private DevExpress.XtraEditors.SimpleButton _btnDefectos;
        private DevExpress.XtraEditors.LabelControl _lblDefectos;
        private System.Windows.Forms.FlowLayoutPanel _flpPartidas;
        private DevExpress.XtraEditors.TextEdit _txtBuscarServicio;
        private DevExpress.XtraEditors.LabelControl _lblBusqueda;
        private DevExpress.XtraEditors.SimpleButton _btnAgregarPartida;
        private DevExpress.XtraEditors.SimpleButton _btnQuitarPartida;
        private DevExpress.XtraEditors.SimpleButton _btnLeerBascula;
        private DevExpress.XtraEditors.LabelControl _lblAviso;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private System.Windows.Forms.TableLayoutPanel _tlpPie;
        private DevExpress.XtraEditors.LabelControl _lblTotal;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;

        /// <summary>
        /// Clean up any resources being used.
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._flpEncabezado = new System.Windows.Forms.FlowLayoutPanel();
            this._pnlCliente = new System.Windows.Forms.Panel();
            this._lblCliente = new DevExpress.XtraEditors.LabelControl();
            this._txtCliente = new DevExpress.XtraEditors.TextEdit();
            this._pnlTelefono = new System.Windows.Forms.Panel();
            this._lblTelefono = new DevExpress.XtraEditors.LabelControl();
            this._txtTelefono = new DevExpress.XtraEditors.TextEdit();
            this._btnBuscarCliente = new DevExpress.XtraEditors.SimpleButton();
            this._lblClienteLigado = new DevExpress.XtraEditors.LabelControl();
            this._pnlPrometida = new System.Windows.Forms.Panel();
            this._lblPrometida = new DevExpress.XtraEditors.LabelControl();
            this._dtPrometida = new DevExpress.XtraEditors.DateEdit();
            this._chkExpress = new DevExpress.XtraEditors.CheckEdit();
            this._pnlUbicacion = new System.Windows.Forms.Panel();
            this._lblUbicacion = new DevExpress.XtraEditors.LabelControl();
            this._lkpUbicacion = new DevExpress.XtraEditors.LookUpEdit();
            this._tlpObs = new System.Windows.Forms.TableLayoutPanel();
            this._lblObs = new DevExpress.XtraEditors.LabelControl();
            this._txtObs = new DevExpress.XtraEditors.MemoEdit();
            this._pnlDefectos = new System.Windows.Forms.Panel();
            this._btnDefectos = new DevExpress.XtraEditors.SimpleButton();
            this._lblDefectos = new DevExpress.XtraEditors.LabelControl();
            this._flpPartidas = new System.Windows.Forms.FlowLayoutPanel();
            this._txtBuscarServicio = new DevExpress.XtraEditors.TextEdit();
            this._lblBusqueda = new DevExpress.XtraEditors.LabelControl();
            this._btnAgregarPartida = new DevExpress.XtraEditors.SimpleButton();
            this._btnQuitarPartida = new DevExpress.XtraEditors.SimpleButton();
            this._btnLeerBascula = new DevExpress.XtraEditors.SimpleButton();
            this._lblAviso = new DevExpress.XtraEditors.LabelControl();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._tlpPie = new System.Windows.Forms.TableLayoutPanel();
            this._lblTotal = new DevExpress.XtraEditors.LabelControl();
            this._btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this._flpEncabezado.SuspendLayout();
            this._pnlCliente.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtCliente.Properties)).BeginInit();
            this._pnlTelefono.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtTelefono.Properties)).BeginInit();
            this._pnlPrometida.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtPrometida.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtPrometida.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkExpress.Properties)).BeginInit();
            this._pnlUbicacion.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpUbicacion.Properties)).BeginInit();
            this._tlpObs.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtObs.Properties)).BeginInit();
            this._pnlDefectos.SuspendLayout();
            this._flpPartidas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtBuscarServicio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            this._tlpPie.SuspendLayout();
            this.SuspendLayout();
            // 
            // _flpEncabezado
            // 
            this._flpEncabezado.AutoSize = true;
            this._flpEncabezado.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._flpEncabezado.Controls.Add(this._pnlCliente);
            this._flpEncabezado.Controls.Add(this._pnlTelefono);
            this._flpEncabezado.Controls.Add(this._btnBuscarCliente);
            this._flpEncabezado.Controls.Add(this._lblClienteLigado);
            this._flpEncabezado.Controls.Add(this._pnlPrometida);
            this._flpEncabezado.Controls.Add(this._chkExpress);
            this._flpEncabezado.Controls.Add(this._pnlUbicacion);
            this._flpEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
            this._flpEncabezado.Location = new System.Drawing.Point(0, 0);
            this._flpEncabezado.Name = "_flpEncabezado";
            this._flpEncabezado.Padding = new System.Windows.Forms.Padding(9, 6, 9, 0);
            this._flpEncabezado.Size = new System.Drawing.Size(1000, 74);
            this._flpEncabezado.TabIndex = 2;
            // 
            // _pnlCliente
            // 
            this._pnlCliente.Controls.Add(this._lblCliente);
            this._pnlCliente.Controls.Add(this._txtCliente);
            this._pnlCliente.Name = "_pnlCliente";
            this._pnlCliente.Size = new System.Drawing.Size(372, 28);
            this._pnlCliente.TabIndex = 0;
            // 
            // _lblCliente
            // 
            this._lblCliente.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblCliente.Location = new System.Drawing.Point(0, 6);
            this._lblCliente.Name = "_lblCliente";
            this._lblCliente.Size = new System.Drawing.Size(96, 18);
            this._lblCliente.TabIndex = 1;
            this._lblCliente.Text = "Cliente";
            // 
            // _txtCliente
            // 
            this._txtCliente.Location = new System.Drawing.Point(100, 3);
            this._txtCliente.Name = "_txtCliente";
            this._txtCliente.Size = new System.Drawing.Size(268, 22);
            this._txtCliente.TabIndex = 0;
            this._txtCliente.EditValueChanged += TxtCliente_EditValueChanged;
            // 
            // _pnlTelefono
            // 
            this._pnlTelefono.Controls.Add(this._lblTelefono);
            this._pnlTelefono.Controls.Add(this._txtTelefono);
            this._pnlTelefono.Name = "_pnlTelefono";
            this._pnlTelefono.Size = new System.Drawing.Size(236, 28);
            this._pnlTelefono.TabIndex = 1;
            // 
            // _lblTelefono
            // 
            this._lblTelefono.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblTelefono.Location = new System.Drawing.Point(0, 6);
            this._lblTelefono.Name = "_lblTelefono";
            this._lblTelefono.Size = new System.Drawing.Size(76, 18);
            this._lblTelefono.TabIndex = 1;
            this._lblTelefono.Text = "Teléfono";
            // 
            // _txtTelefono
            // 
            this._txtTelefono.Location = new System.Drawing.Point(80, 3);
            this._txtTelefono.Name = "_txtTelefono";
            this._txtTelefono.Size = new System.Drawing.Size(150, 22);
            this._txtTelefono.TabIndex = 0;
            // 
            // _btnBuscarCliente
            // 
            this._btnBuscarCliente.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this._btnBuscarCliente.Name = "_btnBuscarCliente";
            this._btnBuscarCliente.Size = new System.Drawing.Size(180, 24);
            this._btnBuscarCliente.TabIndex = 2;
            this._btnBuscarCliente.Text = "Buscar cliente (Ctrl+B)";
            this._btnBuscarCliente.Click += BtnBuscarCliente_Click;
            // 
            // _lblClienteLigado
            // 
            this._lblClienteLigado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblClienteLigado.Margin = new System.Windows.Forms.Padding(5, 9, 3, 3);
            this._lblClienteLigado.Name = "_lblClienteLigado";
            this._lblClienteLigado.Size = new System.Drawing.Size(170, 18);
            this._lblClienteLigado.TabIndex = 10;
            // 
            // _pnlPrometida
            // 
            this._pnlPrometida.Controls.Add(this._lblPrometida);
            this._pnlPrometida.Controls.Add(this._dtPrometida);
            this._pnlPrometida.Name = "_pnlPrometida";
            this._pnlPrometida.Size = new System.Drawing.Size(252, 28);
            this._pnlPrometida.TabIndex = 3;
            // 
            // _lblPrometida
            // 
            this._lblPrometida.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblPrometida.Location = new System.Drawing.Point(0, 6);
            this._lblPrometida.Name = "_lblPrometida";
            this._lblPrometida.Size = new System.Drawing.Size(96, 18);
            this._lblPrometida.TabIndex = 1;
            this._lblPrometida.Text = "Prometida";
            // 
            // _dtPrometida
            // 
            this._dtPrometida.EditValue = null;
            this._dtPrometida.Location = new System.Drawing.Point(100, 3);
            this._dtPrometida.Name = "_dtPrometida";
            this._dtPrometida.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtPrometida.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtPrometida.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this._dtPrometida.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this._dtPrometida.Size = new System.Drawing.Size(150, 22);
            this._dtPrometida.TabIndex = 0;
            // 
            // _chkExpress
            // 
            this._chkExpress.Margin = new System.Windows.Forms.Padding(11, 6, 3, 3);
            this._chkExpress.Name = "_chkExpress";
            this._chkExpress.Properties.Caption = "Urgente (aplica recargo)";
            this._chkExpress.Size = new System.Drawing.Size(190, 22);
            this._chkExpress.TabIndex = 4;
            this._chkExpress.CheckedChanged += ChkExpress_CheckedChanged;
            // 
            // _pnlUbicacion
            // 
            this._pnlUbicacion.Controls.Add(this._lblUbicacion);
            this._pnlUbicacion.Controls.Add(this._lkpUbicacion);
            this._pnlUbicacion.Name = "_pnlUbicacion";
            this._pnlUbicacion.Size = new System.Drawing.Size(284, 28);
            this._pnlUbicacion.TabIndex = 5;
            // 
            // _lblUbicacion
            // 
            this._lblUbicacion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblUbicacion.Location = new System.Drawing.Point(0, 6);
            this._lblUbicacion.Name = "_lblUbicacion";
            this._lblUbicacion.Size = new System.Drawing.Size(76, 18);
            this._lblUbicacion.TabIndex = 1;
            this._lblUbicacion.Text = "Ubicación";
            // 
            // _lkpUbicacion
            // 
            this._lkpUbicacion.Location = new System.Drawing.Point(80, 3);
            this._lkpUbicacion.Name = "_lkpUbicacion";
            this._lkpUbicacion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._lkpUbicacion.Properties.NullText = "(sin asignar)";
            this._lkpUbicacion.Size = new System.Drawing.Size(200, 22);
            this._lkpUbicacion.TabIndex = 0;
            // 
            // _tlpObs
            // 
            this._tlpObs.ColumnCount = 3;
            this._tlpObs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this._tlpObs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tlpObs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 172F));
            this._tlpObs.Controls.Add(this._lblObs, 0, 0);
            this._tlpObs.Controls.Add(this._txtObs, 1, 0);
            this._tlpObs.Controls.Add(this._pnlDefectos, 2, 0);
            this._tlpObs.Dock = System.Windows.Forms.DockStyle.Top;
            this._tlpObs.Location = new System.Drawing.Point(0, 74);
            this._tlpObs.Name = "_tlpObs";
            this._tlpObs.Padding = new System.Windows.Forms.Padding(9, 2, 9, 2);
            this._tlpObs.RowCount = 1;
            this._tlpObs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tlpObs.Size = new System.Drawing.Size(1000, 54);
            this._tlpObs.TabIndex = 3;
            // 
            // _lblObs
            // 
            this._lblObs.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this._lblObs.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblObs.Location = new System.Drawing.Point(3, 20);
            this._lblObs.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this._lblObs.Name = "_lblObs";
            this._lblObs.Size = new System.Drawing.Size(92, 18);
            this._lblObs.TabIndex = 10;
            this._lblObs.Text = "Observaciones";
            // 
            // _txtObs
            // 
            this._txtObs.Dock = System.Windows.Forms.DockStyle.Fill;
            this._txtObs.Name = "_txtObs";
            this._txtObs.Size = new System.Drawing.Size(684, 44);
            this._txtObs.TabIndex = 0;
            // 
            // _pnlDefectos
            // 
            this._pnlDefectos.Controls.Add(this._btnDefectos);
            this._pnlDefectos.Controls.Add(this._lblDefectos);
            this._pnlDefectos.Dock = System.Windows.Forms.DockStyle.Fill;
            this._pnlDefectos.Name = "_pnlDefectos";
            this._pnlDefectos.Size = new System.Drawing.Size(166, 44);
            this._pnlDefectos.TabIndex = 1;
            // 
            // _btnDefectos
            // 
            this._btnDefectos.Location = new System.Drawing.Point(3, 0);
            this._btnDefectos.Name = "_btnDefectos";
            this._btnDefectos.Size = new System.Drawing.Size(160, 24);
            this._btnDefectos.TabIndex = 0;
            this._btnDefectos.Text = "Estado de las prendas…";
            this._btnDefectos.Click += BtnDefectos_Click;
            // 
            // _lblDefectos
            // 
            this._lblDefectos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblDefectos.Location = new System.Drawing.Point(3, 26);
            this._lblDefectos.Name = "_lblDefectos";
            this._lblDefectos.Size = new System.Drawing.Size(160, 18);
            this._lblDefectos.TabIndex = 1;
            // 
            // _flpPartidas
            // 
            this._flpPartidas.AutoSize = true;
            this._flpPartidas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._flpPartidas.Controls.Add(this._txtBuscarServicio);
            this._flpPartidas.Controls.Add(this._btnAgregarPartida);
            this._flpPartidas.Controls.Add(this._btnQuitarPartida);
            this._flpPartidas.Controls.Add(this._btnLeerBascula);
            this._flpPartidas.Controls.Add(this._lblBusqueda);
            this._flpPartidas.Dock = System.Windows.Forms.DockStyle.Top;
            this._flpPartidas.Location = new System.Drawing.Point(0, 128);
            this._flpPartidas.Name = "_flpPartidas";
            this._flpPartidas.Padding = new System.Windows.Forms.Padding(7, 4, 7, 2);
            this._flpPartidas.Size = new System.Drawing.Size(1000, 39);
            this._flpPartidas.TabIndex = 1;
            // 
            // _txtBuscarServicio
            // 
            this._txtBuscarServicio.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this._txtBuscarServicio.Name = "_txtBuscarServicio";
            this._txtBuscarServicio.Properties.NullValuePrompt = "Clave o nombre del servicio o artículo y Enter (F2)";
            this._txtBuscarServicio.Size = new System.Drawing.Size(340, 22);
            this._txtBuscarServicio.TabIndex = 0;
            this._txtBuscarServicio.ToolTip = "Escanee o teclee la clave del artículo, o parte del nombre del servicio, y presione Enter: se agrega la partida.";
            this._txtBuscarServicio.KeyDown += TxtBuscarServicio_KeyDown;
            this._txtBuscarServicio.EditValueChanged += TxtBuscarServicio_EditValueChanged;
            // 
            // _btnAgregarPartida
            // 
            this._btnAgregarPartida.Name = "_btnAgregarPartida";
            this._btnAgregarPartida.Size = new System.Drawing.Size(124, 27);
            this._btnAgregarPartida.TabIndex = 1;
            this._btnAgregarPartida.Text = "Agregar partida";
            this._btnAgregarPartida.Click += BtnAgregarPartida_Click;
            // 
            // _btnQuitarPartida
            // 
            this._btnQuitarPartida.Name = "_btnQuitarPartida";
            this._btnQuitarPartida.Size = new System.Drawing.Size(118, 27);
            this._btnQuitarPartida.TabIndex = 2;
            this._btnQuitarPartida.Text = "Quitar partida";
            this._btnQuitarPartida.Click += BtnQuitarPartida_Click;
            // 
            // _btnLeerBascula
            // 
            this._btnLeerBascula.Name = "_btnLeerBascula";
            this._btnLeerBascula.Size = new System.Drawing.Size(110, 27);
            this._btnLeerBascula.TabIndex = 3;
            this._btnLeerBascula.Text = "Leer báscula";
            this._btnLeerBascula.Click += BtnLeerBascula_Click;
            // 
            // _lblBusqueda
            // 
            this._lblBusqueda.Appearance.Options.UseTextOptions = true;
            this._lblBusqueda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblBusqueda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this._lblBusqueda.Margin = new System.Windows.Forms.Padding(10, 6, 3, 3);
            this._lblBusqueda.Name = "_lblBusqueda";
            this._lblBusqueda.Size = new System.Drawing.Size(380, 16);
            this._lblBusqueda.TabIndex = 4;
            this._lblBusqueda.Visible = false;
            // 
            // _lblAviso
            // 
            this._lblAviso.Appearance.Options.UseTextOptions = true;
            this._lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this._lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblAviso.Location = new System.Drawing.Point(0, 167);
            this._lblAviso.Name = "_lblAviso";
            this._lblAviso.Padding = new System.Windows.Forms.Padding(12, 0, 12, 4);
            this._lblAviso.Size = new System.Drawing.Size(1000, 4);
            this._lblAviso.TabIndex = 10;
            // 
            // _grid
            // 
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 171);
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.Size = new System.Drawing.Size(1000, 409);
            this._grid.TabIndex = 0;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
            // 
            // _view
            // 
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsView.ShowGroupPanel = false;
            this._view.CellValueChanged += View_CellValueChanged;
            // 
            // _tlpPie
            // 
            this._tlpPie.ColumnCount = 2;
            this._tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 206F));
            this._tlpPie.Controls.Add(this._lblTotal, 0, 0);
            this._tlpPie.Controls.Add(this._btnGuardar, 1, 0);
            this._tlpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._tlpPie.Location = new System.Drawing.Point(0, 580);
            this._tlpPie.Name = "_tlpPie";
            this._tlpPie.RowCount = 1;
            this._tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tlpPie.Size = new System.Drawing.Size(1000, 60);
            this._tlpPie.TabIndex = 4;
            // 
            // _lblTotal
            // 
            this._lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblTotal.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblTotal.Name = "_lblTotal";
            this._lblTotal.Padding = new System.Windows.Forms.Padding(9, 0, 0, 0);
            this._lblTotal.Size = new System.Drawing.Size(788, 54);
            this._lblTotal.TabIndex = 1;
            this._lblTotal.Text = "Total: $0.00";
            // 
            // _btnGuardar
            // 
            this._btnGuardar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this._btnGuardar.Margin = new System.Windows.Forms.Padding(3, 3, 13, 3);
            this._btnGuardar.Name = "_btnGuardar";
            this._btnGuardar.Size = new System.Drawing.Size(190, 34);
            this._btnGuardar.TabIndex = 0;
            this._btnGuardar.Text = "Recibir ropa (F10)";
            this._btnGuardar.Click += BtnGuardar_Click;
            // 
            // FrmRecepcionLavanderia
            // 
            this.Text = "Recepción de ropa";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(1000, 640);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblAviso);
            this.Controls.Add(this._flpPartidas);
            this.Controls.Add(this._tlpObs);
            this.Controls.Add(this._flpEncabezado);
            this.Controls.Add(this._tlpPie);
            this.Name = "FrmRecepcionLavanderia";
            this.Load += new System.EventHandler(this.FrmRecepcionLavanderia_Load);
            this._flpEncabezado.ResumeLayout(false);
            this._pnlCliente.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._txtCliente.Properties)).EndInit();
            this._pnlTelefono.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._txtTelefono.Properties)).EndInit();
            this._pnlPrometida.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._dtPrometida.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtPrometida.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkExpress.Properties)).EndInit();
            this._pnlUbicacion.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._lkpUbicacion.Properties)).EndInit();
            this._tlpObs.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._txtObs.Properties)).EndInit();
            this._pnlDefectos.ResumeLayout(false);
            this._flpPartidas.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._txtBuscarServicio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            this._tlpPie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
