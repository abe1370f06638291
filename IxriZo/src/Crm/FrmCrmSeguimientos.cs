/*
 * Lists the follow-ups due today or overdue for the current CRM context, with an indicator band
 * above the grid. From the list the user can record what happened, mark a follow-up done, or open
 * the prospect. Consultar fetches the list with the current time and builds the indicators from
 * that same DataTable, so the band counts match the rows shown. Mostrar binds both. Every action
 * that reports success runs Consultar again. The _consultado flag keeps the empty-list message
 * hidden until data has been bound once.
 */
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Crm;
using IxriZo.Helpers;
using IxriZo.Reportes;

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Crm;

/// <summary>La pantalla que abre el vendedor cada mañana: lo que HOY tiene que traer a
/// cuenta. De un solo vistazo — cuántos de hoy, cuántos vencidos y cuántas oportunidades
/// llevan tiempo sin tocarse — y debajo, la lista para atenderlo.
/// Es una puerta de entrada: se ve qué hay que traer a cuenta hoy y se registra lo que
/// pasó; si la conversación pide más, un clic abre la ficha del prospecto, donde se le da
/// seguimiento completo.</summary>
public sealed class FrmCrmSeguimientos : XtraForm
{
    /// <summary>
    /// While this is false, the empty-message callback returns null, so "nothing pending" never
    /// shows before a query succeeds.
    /// </summary>
    private bool _consultado;

    private System.ComponentModel.IContainer? components;
    private BarManager barManager1 = null!;
    private Bar barTools = null!;
    private BarButtonItem barBtnRegistrar = null!;
    private BarButtonItem barBtnHecho = null!;
    private BarButtonItem barBtnAbrir = null!;
    private BarButtonItem barBtnActualizar = null!;
    private BarButtonItem barBtnCerrar = null!;
    private BarDockControl barDockControlTop = null!;
    private BarDockControl barDockControlBottom = null!;
    private BarDockControl barDockControlLeft = null!;
    private BarDockControl barDockControlRight = null!;
    private BandaIndicadores banda = null!;
    private DevExpress.XtraGrid.GridControl gridControl1 = null!;
    private GridView gridView1 = null!;

    public FrmCrmSeguimientos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        ConsultaVistasLayoutHelper.Attach(this);
        GridDobleClic.Propio(gridView1);
        gridView1.RowCellStyle += gridView1_RowCellStyle;
        CrmUi.MensajeVacio(gridView1, () => _consultado
            ? "No hay seguimientos pendientes para hoy ni vencidos.\n"
              + "Los que se agenden para otro día aparecen aquí ese día."
            : null);
    }

    /// <summary>
    /// Unlike the funnel report, this form queries as soon as it loads, with no filters.
    /// </summary>
    private void FrmCrmSeguimientos_Load(object sender, EventArgs e) => Consultar();

    // ───────── LA CONSULTA ─────────

    private void Consultar()
    {
        CrmUi.Intentar(this, "Seguimientos", () =>
        {
            CrmContexto contexto = CrmContexto.Actual();
            // La hora actual, para separar lo vencido de lo de hoy.
            DateTime ahora = HorarioSistema.Ahora();
            DataTable dt = CrmService.Seguimientos(contexto, ahora);

            // Los números salen de la misma lista que trae atrás — para que
            // coincidan exacto con el grid aunque alguien agendara algo a mitad.
            Mostrar(dt, CrmService.Indicadores(contexto, dt));
        });
    }

    /// <summary>
    /// The data source is replaced, then columns are adjusted by name. Each lookup is null-checked
    /// because the column set comes from the returned DataTable. The two Id columns stay in the
    /// table for the actions below, but are hidden.
    /// </summary>
    internal void Mostrar(DataTable dt, IndicadoresCrm ind)
    {
        gridControl1.DataSource = dt;
        GridViewHelper.AplicarPresentacionColumnas(gridView1);
        foreach (string columna in new[] { "IdInteraccion", "IdProspecto" })
        {
            DevExpress.XtraGrid.Columns.GridColumn? col = gridView1.Columns[columna];
            if (col is not null)
            {
                col.Visible = false;
            }
        }
        DevExpress.XtraGrid.Columns.GridColumn? enQue = gridView1.Columns["Cuándo"];
        if (enQue is not null)
        {
            enQue.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            enQue.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }
        gridView1.BestFitColumns();
        // The flag is set only after binding, so a failed first query leaves the empty message
        // hidden.
        _consultado = true;

        banda.MostrarEstado(CrmUi.Banda(PresentacionCrm.TarjetasAgenda(
            ind.Hoy, ind.Vencidos, ind.SinActividad, ind.Umbral, ind.Ponderado, ind.Abiertas, ind.MontoAbierto)));
    }

    /// <summary>Lo vencido se pinta como malo; lo de hoy, como alerta. Ambos en tono
    /// suave.</summary>
    private void gridView1_RowCellStyle(object sender, RowCellStyleEventArgs e)
    {
        // Only Estado cells are styled, and grid handles without a data row are skipped.
        if (e.Column.FieldName != "Estado"
            || gridView1.GetDataRow(e.RowHandle) is not { } r)
        {
            return;
        }

        // Any other Estado value, including a non-string one, gets no color and keeps the default
        // appearance.
        Color? color = (r["Estado"] as string) switch
        {
            "Vencido" => ColorSemantico.Malo,
            "Hoy" => ColorSemantico.Alerta,
            _ => null,
        };
        if (color is not { } c)
        {
            return;
        }

        (Color fondo, Color texto) = ColorSemantico.Suave(c);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = texto;
    }

    /// <summary>
    /// Returns the focused row. With no focused row it shows one of two messages, depending on
    /// whether the list is empty, and returns null; callers stop on null.
    /// </summary>
    private DataRow? Seleccionado()
    {
        if (gridView1.GetFocusedDataRow() is { } r)
        {
            return r;
        }

        XtraMessageBox.Show(this,
            gridView1.RowCount == 0
                ? "No hay seguimientos pendientes que atender."
                : "Elija primero el seguimiento en la lista.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    // ───────── ACCIONES ─────────

    /// <summary>Registrar lo que pasó en el seguimiento elegido.</summary>
    private void barBtnRegistrar_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (Seleccionado() is not { } r)
        {
            return;
        }

        using var dlg = new FrmCrmInteraccion();
        // Passes the prospect id, the prospect name (an empty string when it is not a string) and
        // the interaction id. Field<int> needs both ids to be non-null.
        dlg.Preparar(
            r.Field<int>("IdProspecto"),
            r["Prospecto"] as string ?? "",
            r.Field<int>("IdInteraccion"));
        // The list is refreshed only when the dialog closes with OK.
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            Consultar();
        }
    }

    /// <summary>Dar por hecho sin más (se le habló igual que antes, no hay nada nuevo que
    /// apuntar).</summary>
    private void barBtnHecho_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (Seleccionado() is not { } r)
        {
            return;
        }

        // Intentar runs the completion, and its bool result decides whether to refresh.
        if (CrmUi.Intentar(this, "Seguimiento", () =>
            CrmService.CompletarSeguimiento(r.Field<int>("IdInteraccion"), CrmContexto.Actual())))
        {
            Consultar();
        }
    }

    private void AbrirProspecto(bool avisar)
    {
        // From the button, a missing selection shows a message; from a double click, it is ignored
        // silently.
        DataRow? r = avisar ? Seleccionado() : gridView1.GetFocusedDataRow();

        // The list is refreshed only when AbrirProspecto returns true.
        if (r is not null
            && CrmUi.AbrirProspecto(this, r.Field<int>("IdProspecto")))
        {
            Consultar();
        }
    }

    private void barBtnAbrir_ItemClick(object sender, ItemClickEventArgs e) => AbrirProspecto(avisar: true);

    private void gridView1_DoubleClick(object sender, EventArgs e) => AbrirProspecto(avisar: false);

    private void barBtnActualizar_ItemClick(object sender, ItemClickEventArgs e) => Consultar();

    private void barBtnCerrar_ItemClick(object sender, ItemClickEventArgs e) => Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The band is added after the grid, so it docks at the top and the grid fills the space below
    /// it.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        barManager1 = new BarManager(components);
        barTools = new Bar();
        barBtnRegistrar = new BarButtonItem();
        barBtnHecho = new BarButtonItem();
        barBtnAbrir = new BarButtonItem();
        barBtnActualizar = new BarButtonItem();
        barBtnCerrar = new BarButtonItem();
        barDockControlTop = new BarDockControl();
        barDockControlBottom = new BarDockControl();
        barDockControlLeft = new BarDockControl();
        barDockControlRight = new BarDockControl();
        banda = new BandaIndicadores();
        gridControl1 = new DevExpress.XtraGrid.GridControl();
        gridView1 = new GridView();
        ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
        SuspendLayout();

        barManager1.Bars.AddRange(new Bar[] { barTools });
        barManager1.DockControls.Add(barDockControlTop);
        barManager1.DockControls.Add(barDockControlBottom);
        barManager1.DockControls.Add(barDockControlLeft);
        barManager1.DockControls.Add(barDockControlRight);
        barManager1.Form = this;
        barManager1.Items.AddRange(new BarItem[] { barBtnRegistrar, barBtnHecho, barBtnAbrir, barBtnActualizar, barBtnCerrar });
        barManager1.MainMenu = barTools;
        barManager1.MaxItemId = 5;

        barTools.BarName = "Tools";
        barTools.DockCol = 0;
        barTools.DockRow = 0;
        barTools.DockStyle = BarDockStyle.Top;
        barTools.LinksPersistInfo.AddRange(new LinkPersistInfo[]
        {
            new LinkPersistInfo(barBtnRegistrar),
            new LinkPersistInfo(barBtnHecho),
            new LinkPersistInfo(barBtnAbrir, true),
            new LinkPersistInfo(barBtnActualizar, true),
            new LinkPersistInfo(barBtnCerrar),
        });
        barTools.OptionsBar.MultiLine = true;
        barTools.OptionsBar.UseWholeRow = true;
        barTools.Text = "Tools";

        barBtnRegistrar.Caption = "Registrar lo que pasó…";
        barBtnRegistrar.Id = 0;
        barBtnRegistrar.Name = "barBtnRegistrar";
        barBtnRegistrar.ItemClick += barBtnRegistrar_ItemClick;

        barBtnHecho.Caption = "Dar por hecho";
        barBtnHecho.Id = 1;
        barBtnHecho.Name = "barBtnHecho";
        barBtnHecho.ItemClick += barBtnHecho_ItemClick;

        barBtnAbrir.Caption = "Abrir ficha del prospecto";
        barBtnAbrir.Id = 2;
        barBtnAbrir.Name = "barBtnAbrir";
        barBtnAbrir.ItemClick += barBtnAbrir_ItemClick;

        barBtnActualizar.Caption = "Actualizar";
        barBtnActualizar.Id = 3;
        barBtnActualizar.Name = "barBtnActualizar";
        barBtnActualizar.ItemClick += barBtnActualizar_ItemClick;

        barBtnCerrar.Caption = "Cerrar";
        barBtnCerrar.Id = 4;
        barBtnCerrar.Name = "barBtnCerrar";
        barBtnCerrar.ItemClick += barBtnCerrar_ItemClick;

        banda.Dock = DockStyle.Top;
        banda.Name = "banda";
        banda.Padding = new Padding(4, 4, 4, 4);
        banda.Size = new Size(1000, 96);
        banda.TabIndex = 0;

        gridControl1.Dock = DockStyle.Fill;
        gridControl1.MainView = gridView1;
        gridControl1.MenuManager = barManager1;
        gridControl1.Name = "gridControl1";
        gridControl1.TabIndex = 1;
        gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });

        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        gridView1.OptionsBehavior.Editable = false;
        gridView1.OptionsView.ShowGroupPanel = false;
        gridView1.OptionsView.ShowIndicator = false;
        gridView1.DoubleClick += gridView1_DoubleClick;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1000, 600);
        Controls.Add(gridControl1);
        Controls.Add(banda);
        Controls.Add(barDockControlLeft);
        Controls.Add(barDockControlRight);
        Controls.Add(barDockControlBottom);
        Controls.Add(barDockControlTop);
        Name = "FrmCrmSeguimientos";
        Text = "Mis seguimientos de hoy";
        WindowState = FormWindowState.Maximized;
        Load += FrmCrmSeguimientos_Load;

        ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
