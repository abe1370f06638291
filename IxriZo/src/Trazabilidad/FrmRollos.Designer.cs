using DevExpress.XtraEditors;
using DevExpress.XtraGrid;

namespace IxriZo.Trazabilidad
{
    partial class FrmRollos
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.FlowLayoutPanel flujoBusqueda;
        private LabelControl    lblCod;
        private TextEdit        txtCodigo;
        private SimpleButton    btnConsultar;
        private CheckEdit       chkSoloRetazos;
        private SimpleButton    btnBuscar;
        private LabelControl    lblAlmacen;
        private LookUpEdit      lueAlmacen;

        private LabelControl    lblArticulo;
        private GridControl     gridRollos;
        private DevExpress.XtraGrid.Views.Grid.GridView vistaRollos;

        private PanelControl    panelKardex;
        private GridControl     gridKardex;
        private DevExpress.XtraGrid.Views.Grid.GridView vistaKardex;
        private LabelControl    lblKardex;

        private LabelControl    lblResumen;

        private System.Windows.Forms.FlowLayoutPanel flujoAcciones;
        private SimpleButton    btnAlta;
        private SimpleButton    btnMerma;
        private SimpleButton    btnEtiquetas;
        private SimpleButton    btnCorregirAlmacen;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            flujoBusqueda      = new System.Windows.Forms.FlowLayoutPanel();
            lblCod             = new LabelControl();
            txtCodigo          = new TextEdit();
            btnConsultar       = new SimpleButton();
            chkSoloRetazos     = new CheckEdit();
            btnBuscar          = new SimpleButton();
            lblAlmacen         = new LabelControl();
            lueAlmacen         = new LookUpEdit();
            lblArticulo        = new LabelControl();

            gridRollos         = new GridControl();
            vistaRollos        = new DevExpress.XtraGrid.Views.Grid.GridView();

            panelKardex        = new PanelControl();
            gridKardex         = new GridControl();
            vistaKardex        = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblKardex          = new LabelControl();

            lblResumen         = new LabelControl();

            flujoAcciones      = new System.Windows.Forms.FlowLayoutPanel();
            btnAlta            = new SimpleButton();
            btnMerma           = new SimpleButton();
            btnEtiquetas       = new SimpleButton();
            btnCorregirAlmacen = new SimpleButton();

            flujoBusqueda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtCodigo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloRetazos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridRollos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vistaRollos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelKardex).BeginInit();
            panelKardex.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridKardex).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vistaKardex).BeginInit();
            flujoAcciones.SuspendLayout();
            SuspendLayout();
            //
            // flujoBusqueda
            //
            flujoBusqueda.AutoSize     = true;
            flujoBusqueda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flujoBusqueda.Controls.Add(lblCod);
            flujoBusqueda.Controls.Add(txtCodigo);
            flujoBusqueda.Controls.Add(btnConsultar);
            flujoBusqueda.Controls.Add(btnBuscar);
            flujoBusqueda.Controls.Add(lblAlmacen);
            flujoBusqueda.Controls.Add(lueAlmacen);
            flujoBusqueda.Controls.Add(chkSoloRetazos);
            flujoBusqueda.Dock    = System.Windows.Forms.DockStyle.Top;
            flujoBusqueda.Location = new System.Drawing.Point(0, 0);
            flujoBusqueda.Name     = "flujoBusqueda";
            flujoBusqueda.Padding  = new System.Windows.Forms.Padding(9, 6, 9, 2);
            flujoBusqueda.Size     = new System.Drawing.Size(1180, 40);
            flujoBusqueda.TabIndex = 0;
            //
            // lblCod
            //
            lblCod.Location = new System.Drawing.Point(12, 16);
            lblCod.Margin   = new System.Windows.Forms.Padding(3, 10, 3, 3);
            lblCod.Name  = "lblCod";
            lblCod.Size  = new System.Drawing.Size(45, 13);
            lblCod.TabIndex = 0;
            lblCod.Text  = "Artículo:";
            //
            // txtCodigo
            //
            txtCodigo.Location = new System.Drawing.Point(242, 12);
            txtCodigo.Margin   = new System.Windows.Forms.Padding(3, 6, 3, 3);
            txtCodigo.Name     = "txtCodigo";
            txtCodigo.Properties.NullValuePrompt = "Escanee o teclee la clave y presione Enter…";
            txtCodigo.Properties.NullValuePromptShowForEmptyValue = true;
            txtCodigo.Size     = new System.Drawing.Size(220, 20);
            txtCodigo.TabIndex = 1;
            txtCodigo.KeyDown += TxtCodigo_KeyDown;
            //
            // btnConsultar
            //
            btnConsultar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
            btnConsultar.Appearance.ForeColor = System.Drawing.Color.White;
            btnConsultar.Appearance.Options.UseBackColor = true;
            btnConsultar.Appearance.Options.UseForeColor = true;
            btnConsultar.Location = new System.Drawing.Point(528, 9);
            btnConsultar.Name     = "btnConsultar";
            btnConsultar.Size     = new System.Drawing.Size(95, 26);
            btnConsultar.TabIndex = 2;
            btnConsultar.Text     = "Consultar";
            btnConsultar.Click   += BtnConsultar_Click;
            //
            // btnBuscar
            //
            btnBuscar.Location = new System.Drawing.Point(629, 9);
            btnBuscar.Name     = "btnBuscar";
            btnBuscar.Size     = new System.Drawing.Size(125, 26);
            btnBuscar.TabIndex = 3;
            btnBuscar.Text     = "Buscar… (Ctrl+B)";
            btnBuscar.Click   += BtnBuscar_Click;
            //
            // lblAlmacen
            //
            lblAlmacen.Location = new System.Drawing.Point(766, 16);
            lblAlmacen.Margin   = new System.Windows.Forms.Padding(9, 10, 3, 3);
            lblAlmacen.Name  = "lblAlmacen";
            lblAlmacen.Size  = new System.Drawing.Size(45, 13);
            lblAlmacen.TabIndex = 4;
            lblAlmacen.Text  = "Almacén:";
            //
            // lueAlmacen
            //
            lueAlmacen.Location = new System.Drawing.Point(817, 12);
            lueAlmacen.Margin   = new System.Windows.Forms.Padding(3, 6, 3, 3);
            lueAlmacen.Name     = "lueAlmacen";
            lueAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            lueAlmacen.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén")
            });
            lueAlmacen.Properties.DisplayMember     = "Nombre";
            lueAlmacen.Properties.NullText          = "";
            lueAlmacen.Properties.ShowHeader        = false;
            lueAlmacen.Properties.TextEditStyle     = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            lueAlmacen.Properties.ValueMember       = "IdAlmacen";
            lueAlmacen.Size      = new System.Drawing.Size(190, 20);
            lueAlmacen.TabIndex  = 5;
            lueAlmacen.EditValueChanged += LueAlmacen_EditValueChanged;
            //
            // chkSoloRetazos
            //
            chkSoloRetazos.Location = new System.Drawing.Point(629, 12);
            chkSoloRetazos.Margin   = new System.Windows.Forms.Padding(3, 6, 3, 3);
            chkSoloRetazos.Name     = "chkSoloRetazos";
            chkSoloRetazos.Properties.Caption = "Solo retazos";
            chkSoloRetazos.Size     = new System.Drawing.Size(100, 20);
            chkSoloRetazos.TabIndex = 6;
            chkSoloRetazos.CheckedChanged += ChkSoloRetazos_CheckedChanged;
            //
            // lblArticulo
            //
            lblArticulo.Appearance.Font       = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblArticulo.Appearance.ForeColor  = System.Drawing.Color.FromArgb(0, 90, 158);
            lblArticulo.Appearance.Options.UseFont      = true;
            lblArticulo.Appearance.Options.UseForeColor = true;
            lblArticulo.Appearance.Options.UseTextOptions = true;
            lblArticulo.Appearance.TextOptions.WordWrap   = DevExpress.Utils.WordWrap.Wrap;
            lblArticulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblArticulo.Dock     = System.Windows.Forms.DockStyle.Top;
            lblArticulo.Location = new System.Drawing.Point(0, 40);
            lblArticulo.Name     = "lblArticulo";
            lblArticulo.Padding  = new System.Windows.Forms.Padding(12, 2, 12, 4);
            lblArticulo.Size     = new System.Drawing.Size(1180, 24);
            lblArticulo.TabIndex = 1;
            //
            // gridRollos
            //
            gridRollos.Dock     = System.Windows.Forms.DockStyle.Fill;
            gridRollos.Location = new System.Drawing.Point(0, 64);
            gridRollos.MainView = vistaRollos;
            gridRollos.Name     = "gridRollos";
            gridRollos.Size     = new System.Drawing.Size(1180, 366);
            gridRollos.TabIndex = 2;
            gridRollos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[]
            {
                vistaRollos
            });
            //
            // vistaRollos
            //
            vistaRollos.Appearance.EvenRow.BackColor = System.Drawing.Color.FromArgb(245, 248, 252);
            vistaRollos.Appearance.EvenRow.Options.UseBackColor = true;
            vistaRollos.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            vistaRollos.GridControl    = gridRollos;
            vistaRollos.Name           = "vistaRollos";
            vistaRollos.OptionsBehavior.Editable = false;
            vistaRollos.OptionsSelection.CheckBoxSelectorColumnWidth = 30;
            vistaRollos.OptionsSelection.MultiSelect     = true;
            vistaRollos.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CheckBoxRowSelect;
            vistaRollos.OptionsView.EnableAppearanceEvenRow = true;
            vistaRollos.OptionsView.ShowFooter    = true;
            vistaRollos.OptionsView.ShowGroupPanel = false;
            vistaRollos.RowHeight = 22;
            vistaRollos.CustomDrawCell += VistaRollos_CustomDrawCell;
            vistaRollos.FocusedRowChanged += VistaRollos_FocusedRowChanged;
            //
            // panelKardex
            //
            panelKardex.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelKardex.Controls.Add(gridKardex);
            panelKardex.Controls.Add(lblKardex);
            panelKardex.Dock     = System.Windows.Forms.DockStyle.Bottom;
            panelKardex.Location = new System.Drawing.Point(0, 430);
            panelKardex.Name     = "panelKardex";
            panelKardex.Size     = new System.Drawing.Size(1180, 150);
            panelKardex.TabIndex = 3;
            //
            // gridKardex
            //
            gridKardex.Dock     = System.Windows.Forms.DockStyle.Fill;
            gridKardex.Location = new System.Drawing.Point(0, 22);
            gridKardex.MainView = vistaKardex;
            gridKardex.Name     = "gridKardex";
            gridKardex.Size     = new System.Drawing.Size(1180, 128);
            gridKardex.TabIndex = 1;
            gridKardex.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[]
            {
                vistaKardex
            });
            //
            // vistaKardex
            //
            vistaKardex.Appearance.EvenRow.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
            vistaKardex.Appearance.EvenRow.Options.UseBackColor = true;
            vistaKardex.GridControl = gridKardex;
            vistaKardex.Name        = "vistaKardex";
            vistaKardex.OptionsBehavior.Editable = false;
            vistaKardex.OptionsView.EnableAppearanceEvenRow = true;
            vistaKardex.OptionsView.ShowGroupPanel = false;
            vistaKardex.RowHeight = 22;
            //
            // lblKardex
            //
            lblKardex.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            lblKardex.Appearance.Options.UseFont = true;
            lblKardex.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblKardex.Dock     = System.Windows.Forms.DockStyle.Top;
            lblKardex.Location = new System.Drawing.Point(0, 0);
            lblKardex.Name     = "lblKardex";
            lblKardex.Padding  = new System.Windows.Forms.Padding(4, 4, 0, 0);
            lblKardex.Size     = new System.Drawing.Size(1180, 22);
            lblKardex.TabIndex = 0;
            lblKardex.Text     = "Kardex del rollo — elija un rollo arriba";
            //
            // lblResumen
            //
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResumen.Dock     = System.Windows.Forms.DockStyle.Bottom;
            lblResumen.Location = new System.Drawing.Point(0, 630);
            lblResumen.Name     = "lblResumen";
            lblResumen.Padding  = new System.Windows.Forms.Padding(12, 2, 12, 2);
            lblResumen.Size     = new System.Drawing.Size(1180, 20);
            lblResumen.TabIndex = 4;
            //
            // flujoAcciones
            //
            flujoAcciones.AutoSize     = true;
            flujoAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flujoAcciones.Controls.Add(btnAlta);
            flujoAcciones.Controls.Add(btnMerma);
            flujoAcciones.Controls.Add(btnEtiquetas);
            flujoAcciones.Controls.Add(btnCorregirAlmacen);
            flujoAcciones.Dock     = System.Windows.Forms.DockStyle.Bottom;
            flujoAcciones.Location = new System.Drawing.Point(0, 650);
            flujoAcciones.Name     = "flujoAcciones";
            flujoAcciones.Padding  = new System.Windows.Forms.Padding(7, 4, 7, 6);
            flujoAcciones.Size     = new System.Drawing.Size(1180, 46);
            flujoAcciones.TabIndex = 5;
            //
            // btnAlta
            //
            btnAlta.Location = new System.Drawing.Point(10, 7);
            btnAlta.Name     = "btnAlta";
            btnAlta.Size     = new System.Drawing.Size(120, 30);
            btnAlta.TabIndex = 0;
            btnAlta.Text     = "Alta de rollos…";
            btnAlta.Click   += BtnAlta_Click;
            //
            // btnMerma
            //
            btnMerma.Location = new System.Drawing.Point(136, 7);
            btnMerma.Name     = "btnMerma";
            btnMerma.Size     = new System.Drawing.Size(130, 30);
            btnMerma.TabIndex = 1;
            btnMerma.Text     = "Registrar merma…";
            btnMerma.Click   += BtnMerma_Click;
            //
            // btnEtiquetas
            //
            btnEtiquetas.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
            btnEtiquetas.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnEtiquetas.Appearance.ForeColor = System.Drawing.Color.White;
            btnEtiquetas.Appearance.Options.UseBackColor = true;
            btnEtiquetas.Appearance.Options.UseFont = true;
            btnEtiquetas.Appearance.Options.UseForeColor = true;
            btnEtiquetas.Location = new System.Drawing.Point(272, 7);
            btnEtiquetas.Name     = "btnEtiquetas";
            btnEtiquetas.Size     = new System.Drawing.Size(140, 30);
            btnEtiquetas.TabIndex = 2;
            btnEtiquetas.Text     = "Imprimir etiquetas";
            btnEtiquetas.Click   += BtnEtiquetas_Click;
            //
            // btnCorregirAlmacen
            //
            btnCorregirAlmacen.Location = new System.Drawing.Point(418, 7);
            btnCorregirAlmacen.Name     = "btnCorregirAlmacen";
            btnCorregirAlmacen.Size     = new System.Drawing.Size(140, 30);
            btnCorregirAlmacen.TabIndex = 3;
            btnCorregirAlmacen.Text     = "Corregir almacén…";
            btnCorregirAlmacen.Click   += BtnCorregirAlmacen_Click;
            //
            // FrmRollos
            //
            ClientSize = new System.Drawing.Size(1180, 696);
            Controls.Add(gridRollos);
            Controls.Add(panelKardex);
            Controls.Add(lblResumen);
            Controls.Add(flujoAcciones);
            Controls.Add(lblArticulo);
            Controls.Add(flujoBusqueda);
            MinimumSize = new System.Drawing.Size(640, 420);
            Name        = "FrmRollos";
            Text        = "Rollos / Telas";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load  += FrmRollos_Load;
            Shown += FrmRollos_Shown;

            flujoBusqueda.ResumeLayout(false);
            flujoBusqueda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtCodigo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloRetazos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridRollos).EndInit();
            ((System.ComponentModel.ISupportInitialize)vistaRollos).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelKardex).EndInit();
            panelKardex.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridKardex).EndInit();
            ((System.ComponentModel.ISupportInitialize)vistaKardex).EndInit();
            flujoAcciones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        internal static void fav(
            DevExpress.XtraGrid.Views.Grid.GridView v, string fn, string cap, int w, string fmt = "")
        {
            var col = new DevExpress.XtraGrid.Columns.GridColumn
            {
                FieldName = fn,
                Caption   = cap,
                Width     = w,
                VisibleIndex = v.Columns.Count
            };
            if (fmt.Length > 0)
            {
                col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
            v.Columns.Add(col);
        }

        #endregion
    }
}
