using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas;

public sealed partial class FrmVentasArticuloLibre : XtraForm
{
    #region Windows Form Designer generated code

    // Layout nativo. Filtros en un FlowLayoutPanel (AutoSize) arriba, cada filtro
    // en su propio TableLayoutPanel interno (etiqueta + control), anclado a la
    // izquierda. Abajo, una barra de estado; el GridControl ocupa el resto.

    private DevExpress.XtraEditors.CheckedComboBoxEdit cboCajas;

    private DevExpress.XtraEditors.CheckedComboBoxEdit cboCajeros;

    private DevExpress.XtraEditors.CheckedComboBoxEdit cboTiendas;

    private IContainer components;

    private DevExpress.XtraEditors.SimpleButton btnConsultar;

    private DevExpress.XtraEditors.SimpleButton btnExportar;

    private DevExpress.XtraEditors.DateEdit dtDesde;

    private DevExpress.XtraEditors.DateEdit dtHasta;

    private System.Windows.Forms.FlowLayoutPanel flpFiltros;

    private DevExpress.XtraEditors.LabelControl lblCaja;

    private DevExpress.XtraEditors.LabelControl lblCajero;

    private DevExpress.XtraEditors.LabelControl lblDesde;

    private DevExpress.XtraEditors.LabelControl lblEstado;

    private DevExpress.XtraEditors.LabelControl lblHasta;

    private DevExpress.XtraEditors.LabelControl lblTienda;

    private System.Windows.Forms.TableLayoutPanel tlpCaja;

    private System.Windows.Forms.TableLayoutPanel tlpCajero;

    private System.Windows.Forms.TableLayoutPanel tlpDesde;

    private System.Windows.Forms.TableLayoutPanel tlpHasta;

    private System.Windows.Forms.TableLayoutPanel tlpTienda;

    private GridControl grid;

    private GridView view;

    /// <summary>Libera los recursos en uso.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Método necesario para admitir el Diseñador. No se puede modificar
    /// el contenido de este método con el editor de código.
    /// </summary>
    private void InitializeComponent()
    {
        this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        this.tlpDesde = new System.Windows.Forms.TableLayoutPanel();
        this.lblDesde = new DevExpress.XtraEditors.LabelControl();
        this.dtDesde = new DevExpress.XtraEditors.DateEdit();
        this.tlpHasta = new System.Windows.Forms.TableLayoutPanel();
        this.lblHasta = new DevExpress.XtraEditors.LabelControl();
        this.dtHasta = new DevExpress.XtraEditors.DateEdit();
        this.tlpTienda = new System.Windows.Forms.TableLayoutPanel();
        this.lblTienda = new DevExpress.XtraEditors.LabelControl();
        this.cboTiendas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        this.tlpCaja = new System.Windows.Forms.TableLayoutPanel();
        this.lblCaja = new DevExpress.XtraEditors.LabelControl();
        this.cboCajas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        this.tlpCajero = new System.Windows.Forms.TableLayoutPanel();
        this.lblCajero = new DevExpress.XtraEditors.LabelControl();
        this.cboCajeros = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        this.btnExportar = new DevExpress.XtraEditors.SimpleButton();
        this.lblEstado = new DevExpress.XtraEditors.LabelControl();
        this.grid = new DevExpress.XtraGrid.GridControl();
        this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.flpFiltros.SuspendLayout();
        this.tlpDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
        this.tlpHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
        this.tlpTienda.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).BeginInit();
        this.tlpCaja.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).BeginInit();
        this.tlpCajero.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboCajeros.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
        this.SuspendLayout();
        //
        // flpFiltros — barra superior, ajusta su alto al de la fila más alta de
        // los filtros (los combos de Tienda, Caja y Cajero).
        //
        this.flpFiltros.AutoSize = true;
        this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpFiltros.Controls.Add(this.tlpDesde);
        this.flpFiltros.Controls.Add(this.tlpHasta);
        this.flpFiltros.Controls.Add(this.tlpTienda);
        this.flpFiltros.Controls.Add(this.tlpCaja);
        this.flpFiltros.Controls.Add(this.tlpCajero);
        this.flpFiltros.Controls.Add(this.btnConsultar);
        this.flpFiltros.Controls.Add(this.btnExportar);
        this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpFiltros.Name = "flpFiltros";
        this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        this.flpFiltros.TabIndex = 0;
        //
        // tlpDesde
        //
        this.tlpDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpDesde.AutoSize = true;
        this.tlpDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpDesde.ColumnCount = 2;
        this.tlpDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpDesde.Controls.Add(this.lblDesde, 0, 0);
        this.tlpDesde.Controls.Add(this.dtDesde, 1, 0);
        this.tlpDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpDesde.Name = "tlpDesde";
        this.tlpDesde.RowCount = 1;
        this.tlpDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpDesde.TabIndex = 0;
        //
        // lblDesde
        //
        this.lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblDesde.Name = "lblDesde";
        this.lblDesde.TabIndex = 0;
        this.lblDesde.Text = "Desde:";
        //
        // dtDesde
        //
        this.dtDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtDesde.EditValue = null;
        this.dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtDesde.Name = "dtDesde";
        this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Size = new System.Drawing.Size(115, 20);
        this.dtDesde.TabIndex = 1;
        //
        // tlpHasta
        //
        this.tlpHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpHasta.AutoSize = true;
        this.tlpHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpHasta.ColumnCount = 2;
        this.tlpHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpHasta.Controls.Add(this.lblHasta, 0, 0);
        this.tlpHasta.Controls.Add(this.dtHasta, 1, 0);
        this.tlpHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpHasta.Name = "tlpHasta";
        this.tlpHasta.RowCount = 1;
        this.tlpHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpHasta.TabIndex = 1;
        //
        // lblHasta
        //
        this.lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblHasta.Name = "lblHasta";
        this.lblHasta.TabIndex = 0;
        this.lblHasta.Text = "Hasta:";
        //
        // dtHasta
        //
        this.dtHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtHasta.EditValue = null;
        this.dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtHasta.Name = "dtHasta";
        this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Size = new System.Drawing.Size(115, 20);
        this.dtHasta.TabIndex = 1;
        //
        // tlpTienda
        //
        this.tlpTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpTienda.AutoSize = true;
        this.tlpTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpTienda.ColumnCount = 2;
        this.tlpTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpTienda.Controls.Add(this.lblTienda, 0, 0);
        this.tlpTienda.Controls.Add(this.cboTiendas, 1, 0);
        this.tlpTienda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpTienda.Name = "tlpTienda";
        this.tlpTienda.RowCount = 1;
        this.tlpTienda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpTienda.TabIndex = 2;
        //
        // lblTienda
        //
        this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblTienda.Name = "lblTienda";
        this.lblTienda.TabIndex = 0;
        this.lblTienda.Text = "Tienda:";
        //
        // cboTiendas
        //
        this.cboTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboTiendas.Name = "cboTiendas";
        this.cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cboTiendas.Size = new System.Drawing.Size(180, 20);
        this.cboTiendas.TabIndex = 1;
        this.cboTiendas.EditValueChanged += new System.EventHandler(this.cboTiendas_EditValueChanged);
        //
        // tlpCaja
        //
        this.tlpCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCaja.AutoSize = true;
        this.tlpCaja.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCaja.ColumnCount = 2;
        this.tlpCaja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCaja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCaja.Controls.Add(this.lblCaja, 0, 0);
        this.tlpCaja.Controls.Add(this.cboCajas, 1, 0);
        this.tlpCaja.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCaja.Name = "tlpCaja";
        this.tlpCaja.RowCount = 1;
        this.tlpCaja.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCaja.TabIndex = 3;
        //
        // lblCaja
        //
        this.lblCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCaja.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCaja.Name = "lblCaja";
        this.lblCaja.TabIndex = 0;
        this.lblCaja.Text = "Caja:";
        //
        // cboCajas
        //
        this.cboCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboCajas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboCajas.Name = "cboCajas";
        this.cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cboCajas.Size = new System.Drawing.Size(180, 20);
        this.cboCajas.TabIndex = 1;
        //
        // tlpCajero
        //
        this.tlpCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCajero.AutoSize = true;
        this.tlpCajero.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCajero.ColumnCount = 2;
        this.tlpCajero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCajero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCajero.Controls.Add(this.lblCajero, 0, 0);
        this.tlpCajero.Controls.Add(this.cboCajeros, 1, 0);
        this.tlpCajero.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCajero.Name = "tlpCajero";
        this.tlpCajero.RowCount = 1;
        this.tlpCajero.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCajero.TabIndex = 4;
        //
        // lblCajero
        //
        this.lblCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCajero.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCajero.Name = "lblCajero";
        this.lblCajero.TabIndex = 0;
        this.lblCajero.Text = "Cajero:";
        //
        // cboCajeros
        //
        this.cboCajeros.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboCajeros.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboCajeros.Name = "cboCajeros";
        this.cboCajeros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cboCajeros.Size = new System.Drawing.Size(180, 20);
        this.cboCajeros.TabIndex = 1;
        //
        // btnConsultar
        //
        this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.btnConsultar.Name = "btnConsultar";
        this.btnConsultar.Size = new System.Drawing.Size(110, 28);
        this.btnConsultar.TabIndex = 5;
        this.btnConsultar.Text = TextoConsultar;
        this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
        //
        // btnExportar
        //
        this.btnExportar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnExportar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.btnExportar.Name = "btnExportar";
        this.btnExportar.Size = new System.Drawing.Size(120, 28);
        this.btnExportar.TabIndex = 6;
        this.btnExportar.Text = "Exportar Excel";
        this.btnExportar.Click += new System.EventHandler(this.btnExportar_Click);
        //
        // lblEstado — barra de estado al pie de la ventana.
        //
        this.lblEstado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        this.lblEstado.Appearance.Options.UseFont = true;
        this.lblEstado.Appearance.Options.UseTextOptions = true;
        this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblEstado.Name = "lblEstado";
        this.lblEstado.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
        this.lblEstado.TabIndex = 2;
        this.lblEstado.Text = "Elija el periodo y presione Consultar.";
        //
        // grid — el resto.
        //
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.MainView = this.view;
        this.grid.Name = "grid";
        this.grid.TabIndex = 1;
        this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.view });
        //
        // view — solo lectura, sin panel de agrupación, con pie.
        //
        this.view.GridControl = this.grid;
        this.view.Name = "view";
        this.view.OptionsBehavior.Editable = false;
        this.view.OptionsView.ColumnAutoWidth = false;
        this.view.OptionsView.ShowFooter = true;
        this.view.OptionsView.ShowGroupPanel = false;
        //
        // FrmVentasArticuloLibre
        //
        this.ClientSize = new System.Drawing.Size(984, 601);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.flpFiltros);
        this.Controls.Add(this.lblEstado);
        this.Name = "FrmVentasArticuloLibre";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = Titulo;
        this.Load += new System.EventHandler(this.FrmVentasArticuloLibre_Load);
        this.flpFiltros.ResumeLayout(false);
        this.flpFiltros.PerformLayout();
        this.tlpDesde.ResumeLayout(false);
        this.tlpDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
        this.tlpHasta.ResumeLayout(false);
        this.tlpHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
        this.tlpTienda.ResumeLayout(false);
        this.tlpTienda.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).EndInit();
        this.tlpCaja.ResumeLayout(false);
        this.tlpCaja.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).EndInit();
        this.tlpCajero.ResumeLayout(false);
        this.tlpCajero.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboCajeros.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
