namespace IxriZo.Consultas.Estadisticas
{
    using System.Drawing;
    using System.Windows.Forms;
    partial class TableroEjecutivoFrm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpCeldaPeriodo = new TableLayoutPanel();
            lblPeriodo = new DevExpress.XtraEditors.LabelControl();
            cmbPeriodo = new DevExpress.XtraEditors.ComboBoxEdit();
            tlpCeldaTiendas = new TableLayoutPanel();
            lblTiendas = new DevExpress.XtraEditors.LabelControl();
            lkpTienda = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            btnActualizar = new DevExpress.XtraEditors.SimpleButton();
            btnMetas = new DevExpress.XtraEditors.SimpleButton();
            lblResumen = new DevExpress.XtraEditors.LabelControl();
            flpTarjetas = new FlowLayoutPanel();
            pnlVentas = new DevExpress.XtraEditors.PanelControl();
            lblVentas = new DevExpress.XtraEditors.LabelControl();
            lblTitVentas = new DevExpress.XtraEditors.LabelControl();
            pnlTickets = new DevExpress.XtraEditors.PanelControl();
            lblTickets = new DevExpress.XtraEditors.LabelControl();
            lblTitTickets = new DevExpress.XtraEditors.LabelControl();
            pnlTicketProm = new DevExpress.XtraEditors.PanelControl();
            lblTicketProm = new DevExpress.XtraEditors.LabelControl();
            lblTitTicketProm = new DevExpress.XtraEditors.LabelControl();
            pnlMargen = new DevExpress.XtraEditors.PanelControl();
            lblMargen = new DevExpress.XtraEditors.LabelControl();
            lblTitMargen = new DevExpress.XtraEditors.LabelControl();
            pnlInventario = new DevExpress.XtraEditors.PanelControl();
            lblInventario = new DevExpress.XtraEditors.LabelControl();
            lblTitInventario = new DevExpress.XtraEditors.LabelControl();
            pnlRotacion = new DevExpress.XtraEditors.PanelControl();
            lblRotacion = new DevExpress.XtraEditors.LabelControl();
            lblTitRotacion = new DevExpress.XtraEditors.LabelControl();
            pnlMeta = new DevExpress.XtraEditors.PanelControl();
            lblMeta = new DevExpress.XtraEditors.LabelControl();
            lblTitMeta = new DevExpress.XtraEditors.LabelControl();
            split = new DevExpress.XtraEditors.SplitContainerControl();
            chart = new DevExpress.XtraCharts.ChartControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblNota = new DevExpress.XtraEditors.LabelControl();
            flpFiltros.SuspendLayout();
            tlpCeldaPeriodo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cmbPeriodo.Properties).BeginInit();
            tlpCeldaTiendas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).BeginInit();
            flpTarjetas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlVentas).BeginInit();
            pnlVentas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlTickets).BeginInit();
            pnlTickets.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlTicketProm).BeginInit();
            pnlTicketProm.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMargen).BeginInit();
            pnlMargen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlInventario).BeginInit();
            pnlInventario.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlRotacion).BeginInit();
            pnlRotacion.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMeta).BeginInit();
            pnlMeta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)split).BeginInit();
            ((System.ComponentModel.ISupportInitialize)split.Panel1).BeginInit();
            split.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)split.Panel2).BeginInit();
            split.Panel2.SuspendLayout();
            split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chart).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            // 
            // flpFiltros
            // 
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaPeriodo);
            flpFiltros.Controls.Add(tlpCeldaTiendas);
            flpFiltros.Controls.Add(btnActualizar);
            flpFiltros.Controls.Add(btnMetas);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;
            // 
            // tlpCeldaPeriodo
            // 
            tlpCeldaPeriodo.Anchor = AnchorStyles.Left;
            tlpCeldaPeriodo.AutoSize = true;
            tlpCeldaPeriodo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaPeriodo.ColumnCount = 2;
            tlpCeldaPeriodo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaPeriodo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaPeriodo.Controls.Add(lblPeriodo, 0, 0);
            tlpCeldaPeriodo.Controls.Add(cmbPeriodo, 1, 0);
            tlpCeldaPeriodo.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaPeriodo.Name = "tlpCeldaPeriodo";
            tlpCeldaPeriodo.RowCount = 1;
            tlpCeldaPeriodo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaPeriodo.TabIndex = 0;
            // 
            // lblPeriodo
            // 
            lblPeriodo.Anchor = AnchorStyles.Left;
            lblPeriodo.Margin = new Padding(0, 3, 6, 3);
            lblPeriodo.Name = "lblPeriodo";
            lblPeriodo.TabIndex = 0;
            lblPeriodo.Text = "Período:";
            // 
            // cmbPeriodo
            // 
            cmbPeriodo.Anchor = AnchorStyles.Left;
            cmbPeriodo.EditValue = "Este mes";
            cmbPeriodo.Margin = new Padding(0, 3, 0, 3);
            cmbPeriodo.Name = "cmbPeriodo";
            cmbPeriodo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbPeriodo.Properties.Items.AddRange(new object[] { "Hoy", "Esta semana", "Este mes", "Este año", "Últimos 30 días" });
            cmbPeriodo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            cmbPeriodo.Size = new Size(160, 20);
            cmbPeriodo.TabIndex = 1;
            cmbPeriodo.SelectedIndexChanged += cmbPeriodo_SelectedIndexChanged;
            // 
            // tlpCeldaTiendas
            // 
            tlpCeldaTiendas.Anchor = AnchorStyles.Left;
            tlpCeldaTiendas.AutoSize = true;
            tlpCeldaTiendas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaTiendas.ColumnCount = 2;
            tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTiendas.Controls.Add(lblTiendas, 0, 0);
            tlpCeldaTiendas.Controls.Add(lkpTienda, 1, 0);
            tlpCeldaTiendas.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaTiendas.Name = "tlpCeldaTiendas";
            tlpCeldaTiendas.RowCount = 1;
            tlpCeldaTiendas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaTiendas.TabIndex = 1;
            // 
            // lblTiendas
            // 
            lblTiendas.Anchor = AnchorStyles.Left;
            lblTiendas.Margin = new Padding(0, 3, 6, 3);
            lblTiendas.Name = "lblTiendas";
            lblTiendas.TabIndex = 0;
            lblTiendas.Text = "Tiendas:";
            // 
            // lkpTienda
            // 
            lkpTienda.Anchor = AnchorStyles.Left;
            lkpTienda.Margin = new Padding(0, 3, 0, 3);
            lkpTienda.Name = "lkpTienda";
            lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpTienda.Properties.DisplayMember = "Nombre";
            lkpTienda.Properties.NullText = "(Todas)";
            lkpTienda.Properties.SelectAllItemVisible = true;
            lkpTienda.Properties.ValueMember = "IdTienda";
            lkpTienda.Size = new Size(240, 20);
            lkpTienda.TabIndex = 1;
            lkpTienda.EditValueChanged += lkpTienda_EditValueChanged;
            // 
            // btnActualizar
            // 
            btnActualizar.Anchor = AnchorStyles.Left;
            btnActualizar.Margin = new Padding(0, 3, 8, 3);
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(110, 28);
            btnActualizar.TabIndex = 2;
            btnActualizar.Text = cTxtActualizar;
            btnActualizar.Click += btnActualizar_Click;
            // 
            // btnMetas
            // 
            btnMetas.Anchor = AnchorStyles.Left;
            btnMetas.Margin = new Padding(0, 3, 8, 3);
            btnMetas.Name = "btnMetas";
            btnMetas.Size = new Size(140, 28);
            btnMetas.TabIndex = 3;
            btnMetas.Text = "Configurar metas";
            btnMetas.Click += btnMetas_Click;
            // 
            // lblResumen
            // 
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Top;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new Padding(8, 4, 8, 4);
            lblResumen.TabIndex = 1;
            lblResumen.Text = cTxtInstruccion;
            // 
            // flpTarjetas
            // 
            flpTarjetas.AutoSize = true;
            flpTarjetas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpTarjetas.Controls.Add(pnlVentas);
            flpTarjetas.Controls.Add(pnlTickets);
            flpTarjetas.Controls.Add(pnlTicketProm);
            flpTarjetas.Controls.Add(pnlMargen);
            flpTarjetas.Controls.Add(pnlInventario);
            flpTarjetas.Controls.Add(pnlRotacion);
            flpTarjetas.Controls.Add(pnlMeta);
            flpTarjetas.Dock = DockStyle.Top;
            flpTarjetas.Name = "flpTarjetas";
            flpTarjetas.Padding = new Padding(10, 8, 10, 6);
            flpTarjetas.TabIndex = 2;
            // 
            // pnlVentas
            // 
            pnlVentas.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlVentas.Controls.Add(lblVentas);
            pnlVentas.Controls.Add(lblTitVentas);
            pnlVentas.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            pnlVentas.LookAndFeel.UseDefaultLookAndFeel = false;
            pnlVentas.Margin = new Padding(5);
            pnlVentas.Name = "pnlVentas";
            pnlVentas.Padding = new Padding(10, 10, 10, 6);
            pnlVentas.Size = new Size(224, 92);
            pnlVentas.TabIndex = 0;
            // 
            // lblVentas
            // 
            lblVentas.Appearance.FontSizeDelta = 11;
            lblVentas.Appearance.FontStyleDelta = FontStyle.Bold;
            lblVentas.Appearance.Options.UseFont = true;
            lblVentas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblVentas.Dock = DockStyle.Fill;
            lblVentas.Name = "lblVentas";
            lblVentas.TabIndex = 1;
            lblVentas.Text = "—";
            // 
            // lblTitVentas
            // 
            lblTitVentas.Appearance.FontSizeDelta = -1;
            lblTitVentas.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitVentas.Appearance.Options.UseFont = true;
            lblTitVentas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitVentas.Dock = DockStyle.Top;
            lblTitVentas.Name = "lblTitVentas";
            lblTitVentas.Padding = new Padding(2, 0, 0, 4);
            lblTitVentas.TabIndex = 0;
            lblTitVentas.Text = "VENTAS DEL PERÍODO";
            // 
            // pnlTickets
            // 
            pnlTickets.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlTickets.Controls.Add(lblTickets);
            pnlTickets.Controls.Add(lblTitTickets);
            pnlTickets.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            pnlTickets.LookAndFeel.UseDefaultLookAndFeel = false;
            pnlTickets.Margin = new Padding(5);
            pnlTickets.Name = "pnlTickets";
            pnlTickets.Padding = new Padding(10, 10, 10, 6);
            pnlTickets.Size = new Size(224, 92);
            pnlTickets.TabIndex = 1;
            // 
            // lblTickets
            // 
            lblTickets.Appearance.FontSizeDelta = 11;
            lblTickets.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTickets.Appearance.Options.UseFont = true;
            lblTickets.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblTickets.Dock = DockStyle.Fill;
            lblTickets.Name = "lblTickets";
            lblTickets.TabIndex = 1;
            lblTickets.Text = "—";
            // 
            // lblTitTickets
            // 
            lblTitTickets.Appearance.FontSizeDelta = -1;
            lblTitTickets.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitTickets.Appearance.Options.UseFont = true;
            lblTitTickets.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitTickets.Dock = DockStyle.Top;
            lblTitTickets.Name = "lblTitTickets";
            lblTitTickets.Padding = new Padding(2, 0, 0, 4);
            lblTitTickets.TabIndex = 0;
            lblTitTickets.Text = "TICKETS";
            // 
            // pnlTicketProm
            // 
            pnlTicketProm.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlTicketProm.Controls.Add(lblTicketProm);
            pnlTicketProm.Controls.Add(lblTitTicketProm);
            pnlTicketProm.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            pnlTicketProm.LookAndFeel.UseDefaultLookAndFeel = false;
            pnlTicketProm.Margin = new Padding(5);
            pnlTicketProm.Name = "pnlTicketProm";
            pnlTicketProm.Padding = new Padding(10, 10, 10, 6);
            pnlTicketProm.Size = new Size(224, 92);
            pnlTicketProm.TabIndex = 2;
            // 
            // lblTicketProm
            // 
            lblTicketProm.Appearance.FontSizeDelta = 11;
            lblTicketProm.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTicketProm.Appearance.Options.UseFont = true;
            lblTicketProm.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblTicketProm.Dock = DockStyle.Fill;
            lblTicketProm.Name = "lblTicketProm";
            lblTicketProm.TabIndex = 1;
            lblTicketProm.Text = "—";
            // 
            // lblTitTicketProm
            // 
            lblTitTicketProm.Appearance.FontSizeDelta = -1;
            lblTitTicketProm.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitTicketProm.Appearance.Options.UseFont = true;
            lblTitTicketProm.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitTicketProm.Dock = DockStyle.Top;
            lblTitTicketProm.Name = "lblTitTicketProm";
            lblTitTicketProm.Padding = new Padding(2, 0, 0, 4);
            lblTitTicketProm.TabIndex = 0;
            lblTitTicketProm.Text = "TICKET PROMEDIO";
            // 
            // pnlMargen
            // 
            pnlMargen.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlMargen.Controls.Add(lblMargen);
            pnlMargen.Controls.Add(lblTitMargen);
            pnlMargen.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            pnlMargen.LookAndFeel.UseDefaultLookAndFeel = false;
            pnlMargen.Margin = new Padding(5);
            pnlMargen.Name = "pnlMargen";
            pnlMargen.Padding = new Padding(10, 10, 10, 6);
            pnlMargen.Size = new Size(224, 92);
            pnlMargen.TabIndex = 3;
            // 
            // lblMargen
            // 
            lblMargen.Appearance.FontSizeDelta = 11;
            lblMargen.Appearance.FontStyleDelta = FontStyle.Bold;
            lblMargen.Appearance.Options.UseFont = true;
            lblMargen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblMargen.Dock = DockStyle.Fill;
            lblMargen.Name = "lblMargen";
            lblMargen.TabIndex = 1;
            lblMargen.Text = "—";
            // 
            // lblTitMargen
            // 
            lblTitMargen.Appearance.FontSizeDelta = -1;
            lblTitMargen.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitMargen.Appearance.Options.UseFont = true;
            lblTitMargen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitMargen.Dock = DockStyle.Top;
            lblTitMargen.Name = "lblTitMargen";
            lblTitMargen.Padding = new Padding(2, 0, 0, 4);
            lblTitMargen.TabIndex = 0;
            lblTitMargen.Text = "MARGEN BRUTO";
            // 
            // pnlInventario
            // 
            pnlInventario.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlInventario.Controls.Add(lblInventario);
            pnlInventario.Controls.Add(lblTitInventario);
            pnlInventario.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            pnlInventario.LookAndFeel.UseDefaultLookAndFeel = false;
            pnlInventario.Margin = new Padding(5);
            pnlInventario.Name = "pnlInventario";
            pnlInventario.Padding = new Padding(10, 10, 10, 6);
            pnlInventario.Size = new Size(224, 92);
            pnlInventario.TabIndex = 4;
            // 
            // lblInventario
            // 
            lblInventario.Appearance.FontSizeDelta = 11;
            lblInventario.Appearance.FontStyleDelta = FontStyle.Bold;
            lblInventario.Appearance.Options.UseFont = true;
            lblInventario.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblInventario.Dock = DockStyle.Fill;
            lblInventario.Name = "lblInventario";
            lblInventario.TabIndex = 1;
            lblInventario.Text = "—";
            // 
            // lblTitInventario
            // 
            lblTitInventario.Appearance.FontSizeDelta = -1;
            lblTitInventario.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitInventario.Appearance.Options.UseFont = true;
            lblTitInventario.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitInventario.Dock = DockStyle.Top;
            lblTitInventario.Name = "lblTitInventario";
            lblTitInventario.Padding = new Padding(2, 0, 0, 4);
            lblTitInventario.TabIndex = 0;
            lblTitInventario.Text = "VALOR DEL INVENTARIO";
            // 
            // pnlRotacion
            // 
            pnlRotacion.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlRotacion.Controls.Add(lblRotacion);
            pnlRotacion.Controls.Add(lblTitRotacion);
            pnlRotacion.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            pnlRotacion.LookAndFeel.UseDefaultLookAndFeel = false;
            pnlRotacion.Margin = new Padding(5);
            pnlRotacion.Name = "pnlRotacion";
            pnlRotacion.Padding = new Padding(10, 10, 10, 6);
            pnlRotacion.Size = new Size(224, 92);
            pnlRotacion.TabIndex = 5;
            // 
            // lblRotacion
            // 
            lblRotacion.Appearance.FontSizeDelta = 11;
            lblRotacion.Appearance.FontStyleDelta = FontStyle.Bold;
            lblRotacion.Appearance.Options.UseFont = true;
            lblRotacion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblRotacion.Dock = DockStyle.Fill;
            lblRotacion.Name = "lblRotacion";
            lblRotacion.TabIndex = 1;
            lblRotacion.Text = "—";
            // 
            // lblTitRotacion
            // 
            lblTitRotacion.Appearance.FontSizeDelta = -1;
            lblTitRotacion.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitRotacion.Appearance.Options.UseFont = true;
            lblTitRotacion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitRotacion.Dock = DockStyle.Top;
            lblTitRotacion.Name = "lblTitRotacion";
            lblTitRotacion.Padding = new Padding(2, 0, 0, 4);
            lblTitRotacion.TabIndex = 0;
            lblTitRotacion.Text = "ROTACIÓN (anual)";
            // 
            // pnlMeta
            // 
            pnlMeta.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlMeta.Controls.Add(lblMeta);
            pnlMeta.Controls.Add(lblTitMeta);
            pnlMeta.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            pnlMeta.LookAndFeel.UseDefaultLookAndFeel = false;
            pnlMeta.Margin = new Padding(5);
            pnlMeta.Name = "pnlMeta";
            pnlMeta.Padding = new Padding(10, 10, 10, 6);
            pnlMeta.Size = new Size(224, 92);
            pnlMeta.TabIndex = 6;
            // 
            // lblMeta
            // 
            lblMeta.Appearance.FontSizeDelta = 11;
            lblMeta.Appearance.FontStyleDelta = FontStyle.Bold;
            lblMeta.Appearance.Options.UseFont = true;
            lblMeta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblMeta.Dock = DockStyle.Fill;
            lblMeta.Name = "lblMeta";
            lblMeta.TabIndex = 1;
            lblMeta.Text = "—";
            // 
            // lblTitMeta
            // 
            lblTitMeta.Appearance.FontSizeDelta = -1;
            lblTitMeta.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitMeta.Appearance.Options.UseFont = true;
            lblTitMeta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitMeta.Dock = DockStyle.Top;
            lblTitMeta.Name = "lblTitMeta";
            lblTitMeta.Padding = new Padding(2, 0, 0, 4);
            lblTitMeta.TabIndex = 0;
            lblTitMeta.Text = "% DE LA META";
            // 
            // split
            // 
            split.Dock = DockStyle.Fill;
            split.Horizontal = false;
            split.Name = "split";
            // 
            // split.Panel1
            // 
            split.Panel1.Controls.Add(chart);
            // 
            // split.Panel2
            // 
            split.Panel2.Controls.Add(grid);
            split.Size = new Size(1164, 470);
            split.SplitterPosition = 300;
            split.TabIndex = 3;
            // 
            // chart
            // 
            chart.Dock = DockStyle.Fill;
            chart.Legend.Name = "Default Legend";
            chart.Name = "chart";
            chart.SeriesSerializable = new DevExpress.XtraCharts.Series[0];
            chart.Size = new Size(1164, 300);
            chart.TabIndex = 0;
            // 
            // grid
            // 
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 0;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            // 
            // view
            // 
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            // 
            // lblNota
            // 
            lblNota.Appearance.Options.UseTextOptions = true;
            lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblNota.Dock = DockStyle.Bottom;
            lblNota.Name = "lblNota";
            lblNota.Padding = new Padding(8, 4, 8, 4);
            lblNota.TabIndex = 4;
            lblNota.Text = "Ventas y ticket promedio incluyen impuestos. El margen es el de «Utilidad por periodo»: venta sin impuestos, devoluciones descontadas y el costo congelado de cada venta. Solo lectura.";
            // 
            // TableroEjecutivoFrm
            // 
            ClientSize = new Size(1164, 721);
            Controls.Add(split);
            Controls.Add(lblNota);
            Controls.Add(flpTarjetas);
            Controls.Add(lblResumen);
            Controls.Add(flpFiltros);
            Name = "TableroEjecutivoFrm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Titulo;
            Load += TableroEjecutivoFrm_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpCeldaPeriodo.ResumeLayout(false);
            tlpCeldaPeriodo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cmbPeriodo.Properties).EndInit();
            tlpCeldaTiendas.ResumeLayout(false);
            tlpCeldaTiendas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).EndInit();
            flpTarjetas.ResumeLayout(false);
            flpTarjetas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlVentas).EndInit();
            pnlVentas.ResumeLayout(false);
            pnlVentas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlTickets).EndInit();
            pnlTickets.ResumeLayout(false);
            pnlTickets.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlTicketProm).EndInit();
            pnlTicketProm.ResumeLayout(false);
            pnlTicketProm.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMargen).EndInit();
            pnlMargen.ResumeLayout(false);
            pnlMargen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlInventario).EndInit();
            pnlInventario.ResumeLayout(false);
            pnlInventario.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlRotacion).EndInit();
            pnlRotacion.ResumeLayout(false);
            pnlRotacion.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMeta).EndInit();
            pnlMeta.ResumeLayout(false);
            pnlMeta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split.Panel1).EndInit();
            split.Panel1.ResumeLayout(false);
            split.Panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split.Panel2).EndInit();
            split.Panel2.ResumeLayout(false);
            split.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split).EndInit();
            split.ResumeLayout(false);
            split.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)chart).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpCeldaPeriodo;
        private DevExpress.XtraEditors.LabelControl lblPeriodo;
        private DevExpress.XtraEditors.ComboBoxEdit cmbPeriodo;
        private TableLayoutPanel tlpCeldaTiendas;
        private DevExpress.XtraEditors.LabelControl lblTiendas;
        private DevExpress.XtraEditors.CheckedComboBoxEdit lkpTienda;
        private DevExpress.XtraEditors.SimpleButton btnActualizar;
        private DevExpress.XtraEditors.SimpleButton btnMetas;
        private DevExpress.XtraEditors.LabelControl lblResumen;
        private FlowLayoutPanel flpTarjetas;
        private DevExpress.XtraEditors.PanelControl pnlVentas;
        private DevExpress.XtraEditors.LabelControl lblVentas;
        private DevExpress.XtraEditors.LabelControl lblTitVentas;
        private DevExpress.XtraEditors.PanelControl pnlTickets;
        private DevExpress.XtraEditors.LabelControl lblTickets;
        private DevExpress.XtraEditors.LabelControl lblTitTickets;
        private DevExpress.XtraEditors.PanelControl pnlTicketProm;
        private DevExpress.XtraEditors.LabelControl lblTicketProm;
        private DevExpress.XtraEditors.LabelControl lblTitTicketProm;
        private DevExpress.XtraEditors.PanelControl pnlMargen;
        private DevExpress.XtraEditors.LabelControl lblMargen;
        private DevExpress.XtraEditors.LabelControl lblTitMargen;
        private DevExpress.XtraEditors.PanelControl pnlInventario;
        private DevExpress.XtraEditors.LabelControl lblInventario;
        private DevExpress.XtraEditors.LabelControl lblTitInventario;
        private DevExpress.XtraEditors.PanelControl pnlRotacion;
        private DevExpress.XtraEditors.LabelControl lblRotacion;
        private DevExpress.XtraEditors.LabelControl lblTitRotacion;
        private DevExpress.XtraEditors.PanelControl pnlMeta;
        private DevExpress.XtraEditors.LabelControl lblMeta;
        private DevExpress.XtraEditors.LabelControl lblTitMeta;
        private DevExpress.XtraEditors.SplitContainerControl split;
        private DevExpress.XtraCharts.ChartControl chart;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraEditors.LabelControl lblNota;
    }
}
