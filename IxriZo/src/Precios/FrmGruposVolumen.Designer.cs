using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Precios
{
    partial class FrmGruposVolumen
    {
        private IContainer components = null;
        private LabelControl lblExplica;
        private PanelControl pnlLista;
        private GridControl gridGrupos;
        private GridView gvGrupos;
        private TableLayoutPanel tlpDetalle;
        private FlowLayoutPanel flpEncabezado;
        private LabelControl lblNombre;
        private TextEdit txtNombre;
        private LabelControl lblOrden;
        private SpinEdit spnOrden;
        private CheckEdit chkActivo;
        private FlowLayoutPanel flpMiembro;
        private LabelControl lblAgregar;
        private ComboBoxEdit cmbAmbito;
        private LookUpEdit lueValor;
        private ComboBoxEdit cmbTipo;
        private SimpleButton btnAgregarMiembro;
        private SimpleButton btnQuitarMiembro;
        private GridControl gridMiembros;
        private GridView gvMiembros;
        private LabelControl lblResumen;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnNuevo;
        private SimpleButton btnGuardar;
        private SimpleButton btnEliminar;
        private SimpleButton btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblExplica = new LabelControl();
            this.pnlLista = new PanelControl();
            this.gridGrupos = new GridControl();
            this.gvGrupos = new GridView();
            this.tlpDetalle = new TableLayoutPanel();
            this.flpEncabezado = new FlowLayoutPanel();
            this.lblNombre = new LabelControl();
            this.txtNombre = new TextEdit();
            this.lblOrden = new LabelControl();
            this.spnOrden = new SpinEdit();
            this.chkActivo = new CheckEdit();
            this.flpMiembro = new FlowLayoutPanel();
            this.lblAgregar = new LabelControl();
            this.cmbAmbito = new ComboBoxEdit();
            this.lueValor = new LookUpEdit();
            this.cmbTipo = new ComboBoxEdit();
            this.btnAgregarMiembro = new SimpleButton();
            this.btnQuitarMiembro = new SimpleButton();
            this.gridMiembros = new GridControl();
            this.gvMiembros = new GridView();
            this.lblResumen = new LabelControl();
            this.flpBotones = new FlowLayoutPanel();
            this.btnNuevo = new SimpleButton();
            this.btnGuardar = new SimpleButton();
            this.btnEliminar = new SimpleButton();
            this.btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.pnlLista)).BeginInit();
            this.pnlLista.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridGrupos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvGrupos)).BeginInit();
            this.tlpDetalle.SuspendLayout();
            this.flpEncabezado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnOrden.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).BeginInit();
            this.flpMiembro.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbAmbito.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueValor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTipo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridMiembros)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvMiembros)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // lblExplica
            this.lblExplica.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblExplica.Dock = DockStyle.Top;
            this.lblExplica.Name = "lblExplica";
            this.lblExplica.Padding = new Padding(8, 6, 8, 6);
            this.lblExplica.Size = new System.Drawing.Size(984, 44);
            this.lblExplica.TabIndex = 0;
            this.lblExplica.Text = "Los artículos de un grupo SUMAN su cantidad para buscar su escalón de precio: si el ticket lleva 4 de un refresco y 8 de otro del mismo grupo, los dos toman el precio de 12. Cada artículo conserva sus propios precios por cantidad. Solo suman juntos los de la misma unidad de venta.";
            // pnlLista (lista de grupos a la izquierda)
            this.pnlLista.Controls.Add(this.gridGrupos);
            this.pnlLista.Dock = DockStyle.Left;
            this.pnlLista.Name = "pnlLista";
            this.pnlLista.Size = new System.Drawing.Size(200, 500);
            this.pnlLista.TabIndex = 1;
            // gridGrupos
            this.gridGrupos.Dock = DockStyle.Fill;
            this.gridGrupos.MainView = this.gvGrupos;
            this.gridGrupos.Name = "gridGrupos";
            this.gridGrupos.Size = new System.Drawing.Size(196, 496);
            this.gridGrupos.TabIndex = 0;
            this.gridGrupos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvGrupos });
            this.gvGrupos.GridControl = this.gridGrupos;
            this.gvGrupos.Name = "gvGrupos";
            this.gvGrupos.OptionsBehavior.Editable = false;
            this.gvGrupos.OptionsView.ShowGroupPanel = false;
            this.gvGrupos.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gvGrupos_FocusedRowChanged);
            // tlpDetalle
            this.tlpDetalle.ColumnCount = 1;
            this.tlpDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlpDetalle.Controls.Add(this.flpEncabezado, 0, 0);
            this.tlpDetalle.Controls.Add(this.flpMiembro, 0, 1);
            this.tlpDetalle.Controls.Add(this.gridMiembros, 0, 2);
            this.tlpDetalle.Controls.Add(this.lblResumen, 0, 3);
            this.tlpDetalle.Dock = DockStyle.Fill;
            this.tlpDetalle.Name = "tlpDetalle";
            this.tlpDetalle.Padding = new Padding(6, 0, 6, 0);
            this.tlpDetalle.RowCount = 4;
            this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpDetalle.Size = new System.Drawing.Size(704, 500);
            this.tlpDetalle.TabIndex = 2;
            // flpEncabezado (nombre, orden, activo)
            this.flpEncabezado.AutoSize = true;
            this.flpEncabezado.Controls.Add(this.lblNombre);
            this.flpEncabezado.Controls.Add(this.txtNombre);
            this.flpEncabezado.Controls.Add(this.lblOrden);
            this.flpEncabezado.Controls.Add(this.spnOrden);
            this.flpEncabezado.Controls.Add(this.chkActivo);
            this.flpEncabezado.Dock = DockStyle.Fill;
            this.flpEncabezado.Name = "flpEncabezado";
            this.flpEncabezado.Size = new System.Drawing.Size(692, 32);
            this.flpEncabezado.TabIndex = 0;
            // lblNombre
            this.lblNombre.Margin = new Padding(3, 8, 3, 3);
            this.lblNombre.Name = "lblNombre";
            this.lblNombre.Size = new System.Drawing.Size(44, 13);
            this.lblNombre.TabIndex = 0;
            this.lblNombre.Text = "Nombre:";
            // txtNombre
            this.txtNombre.Name = "txtNombre";
            this.txtNombre.Properties.MaxLength = 100;
            this.txtNombre.Size = new System.Drawing.Size(210, 20);
            this.txtNombre.TabIndex = 1;
            this.txtNombre.EditValueChanged += new System.EventHandler(this.Captura_Cambio);
            // lblOrden
            this.lblOrden.Margin = new Padding(12, 8, 3, 3);
            this.lblOrden.Name = "lblOrden";
            this.lblOrden.Size = new System.Drawing.Size(34, 13);
            this.lblOrden.TabIndex = 2;
            this.lblOrden.Text = "Orden:";
            // spnOrden
            this.spnOrden.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnOrden.Name = "spnOrden";
            this.spnOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.spnOrden.Properties.IsFloatValue = false;
            this.spnOrden.Properties.MaxValue = new decimal(new int[] { 9999, 0, 0, 0 });
            this.spnOrden.Size = new System.Drawing.Size(70, 20);
            this.spnOrden.TabIndex = 3;
            this.spnOrden.EditValueChanged += new System.EventHandler(this.Captura_Cambio);
            // chkActivo
            this.chkActivo.EditValue = true;
            this.chkActivo.Margin = new Padding(12, 3, 3, 3);
            this.chkActivo.Name = "chkActivo";
            this.chkActivo.Properties.Caption = "Activo";
            this.chkActivo.Size = new System.Drawing.Size(80, 20);
            this.chkActivo.TabIndex = 4;
            this.chkActivo.CheckedChanged += new System.EventHandler(this.Captura_Cambio);
            // flpMiembro (barra de agregar miembros)
            this.flpMiembro.AutoSize = true;
            this.flpMiembro.Controls.Add(this.lblAgregar);
            this.flpMiembro.Controls.Add(this.cmbAmbito);
            this.flpMiembro.Controls.Add(this.lueValor);
            this.flpMiembro.Controls.Add(this.cmbTipo);
            this.flpMiembro.Controls.Add(this.btnAgregarMiembro);
            this.flpMiembro.Controls.Add(this.btnQuitarMiembro);
            this.flpMiembro.Dock = DockStyle.Fill;
            this.flpMiembro.Name = "flpMiembro";
            this.flpMiembro.Size = new System.Drawing.Size(692, 34);
            this.flpMiembro.TabIndex = 1;
            // lblAgregar
            this.lblAgregar.Margin = new Padding(3, 8, 3, 3);
            this.lblAgregar.Name = "lblAgregar";
            this.lblAgregar.Size = new System.Drawing.Size(40, 13);
            this.lblAgregar.TabIndex = 0;
            this.lblAgregar.Text = "Suman:";
            // cmbAmbito
            this.cmbAmbito.Name = "cmbAmbito";
            this.cmbAmbito.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.cmbAmbito.Properties.Items.AddRange(new object[] { "Familia", "Subfamilia", "Categoria", "Tipo", "Articulo" });
            this.cmbAmbito.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbAmbito.Size = new System.Drawing.Size(110, 20);
            this.cmbAmbito.TabIndex = 1;
            this.cmbAmbito.SelectedIndexChanged += new System.EventHandler(this.cmbAmbito_SelectedIndexChanged);
            // lueValor
            this.lueValor.Name = "lueValor";
            this.lueValor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lueValor.Properties.NullText = "";
            this.lueValor.Properties.ShowHeader = false;
            this.lueValor.Size = new System.Drawing.Size(210, 20);
            this.lueValor.TabIndex = 2;
            // cmbTipo
            this.cmbTipo.Name = "cmbTipo";
            this.cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.cmbTipo.Size = new System.Drawing.Size(180, 20);
            this.cmbTipo.TabIndex = 3;
            this.cmbTipo.Visible = false;
            // btnAgregarMiembro
            this.btnAgregarMiembro.Name = "btnAgregarMiembro";
            this.btnAgregarMiembro.Size = new System.Drawing.Size(90, 24);
            this.btnAgregarMiembro.TabIndex = 4;
            this.btnAgregarMiembro.Text = "Agregar";
            this.btnAgregarMiembro.Click += new System.EventHandler(this.btnAgregarMiembro_Click);
            // btnQuitarMiembro
            this.btnQuitarMiembro.Name = "btnQuitarMiembro";
            this.btnQuitarMiembro.Size = new System.Drawing.Size(90, 24);
            this.btnQuitarMiembro.TabIndex = 5;
            this.btnQuitarMiembro.Text = "Quitar";
            this.btnQuitarMiembro.Click += new System.EventHandler(this.btnQuitarMiembro_Click);
            // gridMiembros
            this.gridMiembros.Dock = DockStyle.Fill;
            this.gridMiembros.MainView = this.gvMiembros;
            this.gridMiembros.Name = "gridMiembros";
            this.gridMiembros.Size = new System.Drawing.Size(692, 380);
            this.gridMiembros.TabIndex = 2;
            this.gridMiembros.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvMiembros });
            this.gvMiembros.GridControl = this.gridMiembros;
            this.gvMiembros.Name = "gvMiembros";
            this.gvMiembros.OptionsBehavior.Editable = false;
            this.gvMiembros.OptionsView.ShowGroupPanel = false;
            // lblResumen
            this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblResumen.Dock = DockStyle.Fill;
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Padding = new Padding(0, 4, 0, 4);
            this.lblResumen.Size = new System.Drawing.Size(692, 21);
            this.lblResumen.TabIndex = 3;
            // flpBotones
            this.flpBotones.AutoSize = true;
            this.flpBotones.Controls.Add(this.btnNuevo);
            this.flpBotones.Controls.Add(this.btnGuardar);
            this.flpBotones.Controls.Add(this.btnEliminar);
            this.flpBotones.Controls.Add(this.btnCerrar);
            this.flpBotones.Dock = DockStyle.Bottom;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new Padding(6);
            this.flpBotones.Size = new System.Drawing.Size(984, 42);
            this.flpBotones.TabIndex = 3;
            // btnNuevo
            this.btnNuevo.Name = "btnNuevo";
            this.btnNuevo.Size = new System.Drawing.Size(100, 26);
            this.btnNuevo.TabIndex = 0;
            this.btnNuevo.Text = "Nuevo";
            this.btnNuevo.Click += new System.EventHandler(this.btnNuevo_Click);
            // btnGuardar
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(100, 26);
            this.btnGuardar.TabIndex = 1;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            // btnEliminar
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.Size = new System.Drawing.Size(100, 26);
            this.btnEliminar.TabIndex = 2;
            this.btnEliminar.Text = "Eliminar";
            this.btnEliminar.Click += new System.EventHandler(this.btnEliminar_Click);
            // btnCerrar
            this.btnCerrar.Margin = new Padding(24, 3, 3, 3);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(100, 26);
            this.btnCerrar.TabIndex = 3;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(984, 586);
            this.Controls.Add(this.tlpDetalle);
            this.Controls.Add(this.pnlLista);
            this.Controls.Add(this.flpBotones);
            this.Controls.Add(this.lblExplica);
            this.MinimumSize = new System.Drawing.Size(640, 420);
            this.Name = "FrmGruposVolumen";
            this.Text = "Precio por volumen, sumando por grupo";
            this.Load += new System.EventHandler(this.FrmGruposVolumen_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pnlLista)).EndInit();
            this.pnlLista.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridGrupos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvGrupos)).EndInit();
            this.tlpDetalle.ResumeLayout(false);
            this.tlpDetalle.PerformLayout();
            this.flpEncabezado.ResumeLayout(false);
            this.flpEncabezado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnOrden.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).EndInit();
            this.flpMiembro.ResumeLayout(false);
            this.flpMiembro.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbAmbito.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueValor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTipo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridMiembros)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvMiembros)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
