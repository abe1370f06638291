/*
 * Shows a searchable grid of CRM prospects and opens a prospect's record to create or edit one.
 * Consultar is the single reload path: it fetches the stage definitions and the alert threshold
 * together with the table, binds the table, hides internal columns and formats the date. The cell
 * painter then reads those cached values on every paint. Typing restarts a 400 ms timer so a
 * reload runs once after typing pauses, while Enter and the checkbox reload at once. The _listo
 * flag, set after the first load, keeps filter events and the empty-grid message quiet during
 * startup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Crm;
using IxriZo.Helpers;

namespace IxriZo.Crm;

/// <summary>Lista de prospectos.</summary>
public sealed class FrmCrmProspectos : XtraForm
{
    /// <summary>
    /// Stage definitions keyed by stage id, replaced on each reload and read by the cell painter; a
    /// key that is not found yields a null stage.
    /// </summary>
    private Dictionary<int, EtapaDef> _etapas = new();
    /// <summary>
    /// Days-without-activity threshold passed to SeguimientoCrm.Alerta; 7 holds only until a query
    /// overwrites it.
    /// </summary>
    private int _umbral = 7;
    private bool _listo;

    private System.ComponentModel.IContainer components = null!;
    private DevExpress.XtraBars.BarManager barManager1 = null!;
    private DevExpress.XtraBars.Bar barTools = null!;
    private DevExpress.XtraBars.BarButtonItem barBtnNuevo = null!;
    private DevExpress.XtraBars.BarButtonItem barBtnAbrir = null!;
    private DevExpress.XtraBars.BarButtonItem barBtnExportarExcel = null!;
    private DevExpress.XtraBars.BarButtonItem barBtnCerrar = null!;
    private DevExpress.XtraBars.BarDockControl barDockControlTop = null!;
    private DevExpress.XtraBars.BarDockControl barDockControlBottom = null!;
    private DevExpress.XtraBars.BarDockControl barDockControlLeft = null!;
    private DevExpress.XtraBars.BarDockControl barDockControlRight = null!;
    private FlowLayoutPanel flowFiltros = null!;
    private LabelControl lblBuscar = null!;
    private TextEdit txtBuscar = null!;
    private CheckEdit chkInactivos = null!;
    private System.Windows.Forms.Timer timerBuscar = null!;
    private DevExpress.XtraGrid.GridControl gridControl1 = null!;
    private GridView gridView1 = null!;

    public FrmCrmProspectos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Consultas.ConsultaVistasLayoutHelper.Attach(this);
        Reportes.GridDobleClic.Propio(gridView1);
        gridView1.RowCellStyle += gridView1_RowCellStyle;
        CrmUi.MensajeVacio(gridView1, () =>
        {
            if (!_listo) return null;
            return string.IsNullOrWhiteSpace(txtBuscar.Text)
                ? "Todavía no hay prospectos. Presione «Nuevo prospecto» para registrar el primero."
                : "Ningún prospecto coincide con la búsqueda. Pruebe con parte del nombre, del teléfono o del correo.";
        });
    }

    private void FrmCrmProspectos_Load(object? sender, EventArgs e)
    {
        Consultar();
        // Set only after the first query, so the empty-grid callback returns null and the filter
        // handlers do nothing while the form is loading.
        _listo = true;
    }

    private void Consultar()
    {
        // Cancels any pending debounced search, so an Enter press or checkbox change does not
        // trigger a second reload when the timer fires.
        timerBuscar.Stop();
        CrmUi.Intentar(this, "Lista de prospectos", () =>
        {
            var ctx = CrmContexto.Actual();
            _etapas = CrmService.Etapas();
            _umbral = CrmService.DiasAlerta();
            DataTable t = CrmService.ListarProspectos(ctx, txtBuscar.Text, chkInactivos.Checked);
            gridControl1.DataSource = t;

            Reportes.GridViewHelper.AplicarPresentacionColumnas(gridView1);
            // Columns absent from the table are skipped, so a result without one of these fields
            // still loads.
            foreach (string col in new[] { "IdProspecto", "IdEtapa", "FechaUltimaActividad", "Activo", "IdEtapaVisible" })
            {
                GridColumn? c = gridView1.Columns[col];
                if (c != null) c.Visible = false;
            }
            GridColumn? alta = gridView1.Columns["Alta"];
            if (alta != null)
            {
                alta.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                alta.DisplayFormat.FormatString = "dd/MM/yyyy";
            }
            gridView1.BestFitColumns();
        });
    }

    private void gridView1_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Returns null for row handles with no DataRow behind them, and such cells keep their
        // default look.
        DataRow? dr = gridView1.GetDataRow(e.RowHandle);
        if (dr == null) return;
        // A DBNull or non-int stage id becomes key 0; if that key is not in the dictionary, etapa
        // stays null.
        _etapas.TryGetValue(dr["IdEtapaVisible"] is int v ? v : 0, out EtapaDef? etapa);

        if (e.Column.FieldName == "Etapa")
        {
            var (fondo, texto) = CrmUi.ColorEtapa(etapa);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }
        else if (e.Column.FieldName == "Días sin actividad" && dr["Días sin actividad"] is int dias)
        {
            // Closed stages are passed as inactive, and a row with no known stage counts as
            // active.
            bool activa = etapa == null || !EtapaCrm.EsCerrada(etapa);
            if (SeguimientoCrm.Alerta(dias, _umbral, activa))
            {
                var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = texto;
            }
        }
    }

    private int? IdSeleccionado()
    {
        DataRow? dr = gridView1.GetFocusedDataRow();
        // A missing focused row or a non-int id gives null.
        return dr?["IdProspecto"] is int id ? id : null;
    }

    private void Abrir(int? id)
    {
        // The list is reloaded only when the record form reports true.
        if (CrmUi.AbrirProspecto(this, id, null)) Consultar();
    }

    private void barBtnNuevo_ItemClick(object? sender, DevExpress.XtraBars.ItemClickEventArgs e) => Abrir(null);

    private void barBtnAbrir_ItemClick(object? sender, DevExpress.XtraBars.ItemClickEventArgs e)
    {
        int? id = IdSeleccionado();
        // The message depends on whether the list is empty or only lacks a focused row.
        if (id.HasValue) Abrir(id.Value);
        else XtraMessageBox.Show(this,
            gridView1.RowCount == 0
                ? "No hay prospectos en la lista. Presione «Nuevo prospecto» para registrar uno."
                : "Elija primero el prospecto en la lista.", "Abrir ficha", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void gridView1_DoubleClick(object? sender, EventArgs e)
    {
        int? id = IdSeleccionado();
        if (id.HasValue) Abrir(id.Value);
    }

    private void txtBuscar_EditValueChanged(object? sender, EventArgs e)
    {
        if (!_listo) return;
        // Stop then Start restarts the 400 ms interval. Five keystrokes 100 ms apart therefore
        // reload once, 400 ms after the last one.
        timerBuscar.Stop();
        timerBuscar.Start();
    }

    /// <summary>
    /// Consultar stops the timer itself, so each typing pause fires at most one reload.
    /// </summary>
    private void timerBuscar_Tick(object? sender, EventArgs e) => Consultar();

    private void chkInactivos_CheckedChanged(object? sender, EventArgs e)
    {
        if (_listo) Consultar();
    }

    /// <summary>Intro busca al instante, sin esperar el retardo de teclear.</summary>
    private void txtBuscar_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // Marks Enter as handled so the editor does not also process the keystroke.
        e.SuppressKeyPress = true;
        Consultar();
    }

    private void barBtnExportarExcel_ItemClick(object? sender, DevExpress.XtraBars.ItemClickEventArgs e)
    {
        // Nothing is exported when no path comes back.
        string? ruta = Reportes.PdfExportHelper.ResolverRutaExport("Excel|*.xlsx", "Prospectos.xlsx");
        if (ruta != null) Reportes.PdfExportHelper.ExportarXlsx(gridControl1, ruta, Text);
    }

    private void barBtnCerrar_ItemClick(object? sender, DevExpress.XtraBars.ItemClickEventArgs e) => Close();

    protected override void Dispose(bool disposing)
    {
        // Disposes the container that holds the bar manager and the search timer.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Grid is added first so that, with WinForms docking order, it fills the space left by the
    /// filter panel and bar dock controls added after it.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        barManager1 = new DevExpress.XtraBars.BarManager(components);
        barTools = new DevExpress.XtraBars.Bar();
        barBtnNuevo = new DevExpress.XtraBars.BarButtonItem();
        barBtnAbrir = new DevExpress.XtraBars.BarButtonItem();
        barBtnExportarExcel = new DevExpress.XtraBars.BarButtonItem();
        barBtnCerrar = new DevExpress.XtraBars.BarButtonItem();
        barDockControlTop = new DevExpress.XtraBars.BarDockControl();
        barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
        barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
        barDockControlRight = new DevExpress.XtraBars.BarDockControl();
        flowFiltros = new FlowLayoutPanel();
        lblBuscar = new LabelControl();
        txtBuscar = new TextEdit();
        chkInactivos = new CheckEdit();
        timerBuscar = new System.Windows.Forms.Timer(components);
        gridControl1 = new DevExpress.XtraGrid.GridControl();
        gridView1 = new GridView();
        ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
        flowFiltros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkInactivos.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
        SuspendLayout();
        //
        // barManager1
        //
        barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { barTools });
        barManager1.DockControls.Add(barDockControlTop);
        barManager1.DockControls.Add(barDockControlBottom);
        barManager1.DockControls.Add(barDockControlLeft);
        barManager1.DockControls.Add(barDockControlRight);
        barManager1.Form = this;
        barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { barBtnNuevo, barBtnAbrir, barBtnExportarExcel, barBtnCerrar });
        barManager1.MainMenu = barTools;
        barManager1.MaxItemId = 4;
        //
        // barTools
        //
        barTools.BarName = "Tools";
        barTools.DockCol = 0;
        barTools.DockRow = 0;
        barTools.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
        barTools.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[]
        {
            new DevExpress.XtraBars.LinkPersistInfo(barBtnNuevo),
            new DevExpress.XtraBars.LinkPersistInfo(barBtnAbrir),
            new DevExpress.XtraBars.LinkPersistInfo(barBtnExportarExcel),
            new DevExpress.XtraBars.LinkPersistInfo(barBtnCerrar)
        });
        barTools.OptionsBar.MultiLine = true;
        barTools.OptionsBar.UseWholeRow = true;
        barTools.Text = "Tools";
        //
        // barBtnNuevo
        //
        barBtnNuevo.Caption = "Nuevo prospecto";
        barBtnNuevo.Id = 0;
        barBtnNuevo.Name = "barBtnNuevo";
        barBtnNuevo.ItemClick += barBtnNuevo_ItemClick;
        //
        // barBtnAbrir
        //
        barBtnAbrir.Caption = "Abrir ficha";
        barBtnAbrir.Id = 1;
        barBtnAbrir.Name = "barBtnAbrir";
        barBtnAbrir.ItemClick += barBtnAbrir_ItemClick;
        //
        // barBtnExportarExcel
        //
        barBtnExportarExcel.Caption = "Exportar Excel";
        barBtnExportarExcel.Id = 2;
        barBtnExportarExcel.Name = "barBtnExportarExcel";
        barBtnExportarExcel.ItemClick += barBtnExportarExcel_ItemClick;
        //
        // barBtnCerrar
        //
        barBtnCerrar.Caption = "Cerrar";
        barBtnCerrar.Id = 3;
        barBtnCerrar.Name = "barBtnCerrar";
        barBtnCerrar.ItemClick += barBtnCerrar_ItemClick;
        //
        // flowFiltros
        //
        flowFiltros.AutoSize = true;
        flowFiltros.Controls.Add(lblBuscar);
        flowFiltros.Controls.Add(txtBuscar);
        flowFiltros.Controls.Add(chkInactivos);
        flowFiltros.Dock = DockStyle.Top;
        flowFiltros.Name = "flowFiltros";
        flowFiltros.Padding = new Padding(6, 6, 6, 4);
        flowFiltros.TabIndex = 0;
        //
        // lblBuscar
        //
        lblBuscar.Margin = new Padding(3, 8, 3, 3);
        lblBuscar.Name = "lblBuscar";
        lblBuscar.TabIndex = 0;
        lblBuscar.Text = "Buscar";
        //
        // txtBuscar
        //
        txtBuscar.Name = "txtBuscar";
        txtBuscar.Size = new Size(300, 22);
        txtBuscar.TabIndex = 1;
        txtBuscar.Properties.NullValuePrompt = "Nombre, contacto, RFC, teléfono o correo";
        txtBuscar.EditValueChanged += txtBuscar_EditValueChanged;
        txtBuscar.KeyDown += txtBuscar_KeyDown;
        //
        // chkInactivos
        //
        chkInactivos.Margin = new Padding(8, 5, 3, 3);
        chkInactivos.Name = "chkInactivos";
        chkInactivos.Properties.Caption = "Incluir los desactivados";
        chkInactivos.Size = new Size(170, 20);
        chkInactivos.TabIndex = 2;
        chkInactivos.CheckedChanged += chkInactivos_CheckedChanged;
        //
        // timerBuscar
        //
        timerBuscar.Interval = 400;
        timerBuscar.Tick += timerBuscar_Tick;
        //
        // gridControl1
        //
        gridControl1.Dock = DockStyle.Fill;
        gridControl1.MainView = gridView1;
        gridControl1.MenuManager = barManager1;
        gridControl1.Name = "gridControl1";
        gridControl1.TabIndex = 4;
        gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
        //
        // gridView1
        //
        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        gridView1.OptionsBehavior.Editable = false;
        gridView1.OptionsView.ShowGroupPanel = false;
        gridView1.OptionsView.ShowIndicator = false;
        gridView1.DoubleClick += gridView1_DoubleClick;
        //
        // FrmCrmProspectos
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1000, 600);
        Controls.Add(gridControl1);
        Controls.Add(flowFiltros);
        Controls.Add(barDockControlLeft);
        Controls.Add(barDockControlRight);
        Controls.Add(barDockControlBottom);
        Controls.Add(barDockControlTop);
        Name = "FrmCrmProspectos";
        Text = "Lista de prospectos";
        WindowState = FormWindowState.Maximized;
        Load += FrmCrmProspectos_Load;
        ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
        flowFiltros.ResumeLayout(false);
        flowFiltros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkInactivos.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
