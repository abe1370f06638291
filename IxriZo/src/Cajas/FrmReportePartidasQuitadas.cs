/*
 * Shows, per cashier and shift, the sale lines removed from tickets before payment, with quantity,
 * price, amount, who authorized it and how the ticket ended. On load the form checks the
 * permission, probes once whether the database has the tracking table, and keeps the schema it
 * read; filter loading only happens after that. Consultar copies the filters into a Consulta
 * record, locks the buttons and runs Leer in the background. The result goes to Enlazar, or to
 * FalloDeConsulta on error, and in both cases FinDeConsulta unlocks the UI. The flags _negada,
 * _consultando and _esquemaLeido gate every entry point, so nothing queries before the schema is
 * known, twice at once, or after the form closes.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Cajas;

/// <summary>
/// Reporte de las partidas que el cajero quitó antes de cobrar: lo que se iba a vender y no se vendió, con la cantidad,
/// el precio, el importe y el supervisor que lo autorizó. Y donde quedó cada uno de esos tickets: cobrado, suspendido a una
/// cotización o descartado.
/// </summary>
public class FrmReportePartidasQuitadas : XtraForm, IAperturaAutorizada
{
    private const string Titulo     = "Partidas quitadas antes de cobrar";
    private const string TextoInicial = "Elija los filtros y presione Consultar.";
    private const string TextoSinEsquema =
        "Esta base todavía no tiene el rastro de las partidas quitadas: aplique las migraciones " +
        "(Administración → Verificar y reparar tablas) y vuelva a abrir esta ventana.";

    /// <summary>
    /// Assigned by FiltroMovimientosBar.Montar in ConfigurarUi, which the constructor calls, so it
    /// is set before any event handler can run.
    /// </summary>
    private FiltroMovimientosBar _filtros = null!;
    private SegundoPlanoUi? _segundoPlano;

    /// <summary>El esquema se lee una sola vez al abrir.</summary>
    private PartidasQuitadasConsultaSql.Esquema? _esquema;
    /// <summary>
    /// Becomes true only after the probe finds the table; until then Consultar returns immediately,
    /// so a filter bar event after a failed load does nothing.
    /// </summary>
    private bool _esquemaLeido;
    private bool _negada;
    /// <summary>
    /// Set by Consultar and cleared by FinDeConsulta; while true, a second Consultar and Limpiar
    /// are both ignored.
    /// </summary>
    private bool _consultando;
    /// <summary>
    /// Incremented with Interlocked inside Leer, which runs as background work, and read with
    /// Volatile by ConsultasRealizadas.
    /// </summary>
    private int _consultas;
    private string? _permisoAutorizadoAlAbrir;
    /// <summary>
    /// Text painted over the grid when it has no rows: the initial prompt, the "no results" message
    /// after a successful query, or the failure message.
    /// </summary>
    private string _textoVacio = TextoInicial;

    private System.ComponentModel.IContainer? components;
    private GridControl gridPartidas;
    private DevExpress.XtraGrid.Views.Grid.GridView gvPartidas;
    private GridColumn colFecha;
    private GridColumn colTienda;
    private GridColumn colCaja;
    private GridColumn colCorte;
    private GridColumn colCajero;
    private GridColumn colQuePaso;
    private GridColumn colClave;
    private GridColumn colDescripcion;
    private GridColumn colCantidadAntes;
    private GridColumn colCantidadQuitada;
    private GridColumn colPrecioUnitario;
    private GridColumn colImporte;
    private GridColumn colAutorizo;
    private GridColumn colDestino;
    private LabelControl lblResumen;

    public FrmReportePartidasQuitadas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>Cuántas consultas se mandaron a SQL.</summary>
    internal int ConsultasRealizadas => Volatile.Read(ref _consultas);

    /// <summary>La consulta en curso (o null).</summary>
    internal Task? ConsultaEnCurso { get; private set; }
    internal FiltroMovimientosBar Filtros => _filtros;
    internal DevExpress.XtraGrid.Views.Grid.GridView Vista => gvPartidas;

    /// <summary>Lo que dice el texto de los totales.</summary>
    internal string TextoResumen => lblResumen.Text;

    private void ConfigurarUi()
    {
        _segundoPlano = new SegundoPlanoUi(this);

        // Bringing the Fill-docked grid to the front makes WinForms dock it last, so it takes only
        // the space left after the docked controls.
        _filtros = FiltroMovimientosBar.Montar(this);
        gridPartidas.BringToFront();
        // Only the store and register filters are offered; the grid groups by cashier and shift
        // instead.
        _filtros.MostrarFiltros(tienda: true, almacen: false, caja: true, cajero: false, vendedor: false);
        _filtros.Consultar += Consultar;
        _filtros.Limpiado += Limpiar;

        // With "#,##0.###" a quantity of 1234.5 shows as 1,234.5, and with "$#,##0.00" an amount
        // of 1234.5 shows as $1,234.50.
        Numero(colCantidadAntes,  "#,##0.###");
        Numero(colCantidadQuitada, "#,##0.###");
        Numero(colPrecioUnitario, "$#,##0.00");
        Numero(colImporte,        "$#,##0.00");
        colFecha.DisplayFormat.FormatType   = FormatType.DateTime;
        colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";

        // Footer totals count rows by Descripcion and add up Importe over the whole result; the
        // group summaries below give the same figures per cashier and per shift.
        colDescripcion.Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Count, "Descripcion", "Partidas: {0:n0}"));
        colImporte.Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, "Importe", "{0:$#,##0.00}"));
        // Por cajero y por turno: que la gerencia vea de inmediato quién quita más.
        gvPartidas.GroupSummary.Add(new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Count, "Descripcion", colDescripcion, "Partidas: {0:n0}"));
        gvPartidas.GroupSummary.Add(new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum,   "Importe",     colImporte,     "{0:$#,##0.00}"));

        // Buscador sobre la grilla.
        GridViewHelper.AplicarBusqueda(gvPartidas);
        GridViewHelper.AsegurarScroll(gvPartidas);

        colImporte.ToolTip        = "Lo que se iba a cobrar por lo que se quitó: la parte proporcional del total del renglón antes del cambio, con impuestos y descuentos.";
        colDestino.ToolTip        = "Se cobró (con el folio de la venta), se suspendió (con el folio de la cotización), se descartó el ticket, o sin documento si la ventana se cerró y su borrador sigue en la caja.";
        colAutorizo.ToolTip       = "El supervisor que autorizó quitar la partida. Vacío si el cajero tenía el permiso, o si bajó una cantidad (bajar una cantidad no pide permiso).";

        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    /// <summary>
    /// Applies the number format and right-aligns both cell and header; UseTextOptions must be true
    /// or the alignment is not applied.
    /// </summary>
    private static void Numero(GridColumn col, string formato)
    {
        col.DisplayFormat.FormatType   = FormatType.Numeric;
        col.DisplayFormat.FormatString = formato;
        col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
        col.AppearanceCell.Options.UseTextOptions = true;
        col.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Far;
        col.AppearanceHeader.Options.UseTextOptions = true;
    }

    /// <summary>
    /// Stores the permission the opener reports as granted through IAperturaAutorizada; the code
    /// shown here only keeps the value.
    /// </summary>
    string? IAperturaAutorizada.PermisoAutorizadoAlAbrir
    {
        get => _permisoAutorizadoAlAbrir;
        set => _permisoAutorizadoAlAbrir = value;
    }

    private void FrmReportePartidasQuitadas_Load(object? sender, EventArgs e)
    {
        // If the permission is denied, the schema is never read, so _esquemaLeido stays false and
        // Consultar stays inert until the form closes.
        if (!RoleGuard.RequirePermissionAlAbrir(this, "FUNC_RPT_PARTIDAS_QUITADAS", "consultar las partidas quitadas antes de cobrar")) { Negar(); return; }

        // La base de la tienda puede no tener todavía esta tabla: se sondea antes de consultar.
        PartidasQuitadasConsultaSql.Esquema esquema = default;
        // The callback assigns the captured local esquema and returns HayTabla as the availability
        // answer; when it is false, the notice is shown and the form closes.
        var respuesta = SondaEsquema.Preguntar(
            "FrmReportePartidasQuitadas.Esquema",
            cnn => { esquema = PartidasQuitadasConsultaSql.Sondear(cnn); return esquema.HayTabla; });

        if (!respuesta.Disponible)
        {
            SondaEsquema.Avisar(this, respuesta, "FrmReportePartidasQuitadas.Esquema", TextoSinEsquema, Titulo, MessageBoxIcon.Information);
            Negar();
            return;
        }

        _esquema = esquema;
        _esquemaLeido = true;

        // A failure here is reported but the form stays open with the schema read, so the user can
        // still press Consultar.
        try
        {
            _filtros.Cargar();
            _filtros.SincronizarVisibilidad(PartidasQuitadasConsultaSql.Columnas);
            FuenteGridPos.Aplicar(gvPartidas);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReportePartidasQuitadas.Load",
                "No se pudieron cargar los filtros de la consulta.", ex);
        }
    }

    /// <summary>Se va con el permiso negado.</summary>
    private void Negar()
    {
        _negada = true;
        // Close is posted with BeginInvoke so it runs after the Load handler returns rather than
        // inside it.
        BeginInvoke(Close);
    }

    /// <summary>
    /// False once access is denied or the form is being disposed; background callbacks check it
    /// before touching any control.
    /// </summary>
    private bool Viva => !_negada && !IsDisposed && !Disposing;

    private void Consultar()
    {
        if (_consultando || !Viva || !_esquemaLeido) return;

        Consulta consulta;
        try
        {
            // The WHERE fragment and dates are captured on the UI thread into an immutable record,
            // so editing the filters during the query changes neither the SQL nor the dates shown
            // in an error.
            consulta = new Consulta(_filtros.ConstruirWhere(PartidasQuitadasConsultaSql.Columnas), _filtros.FechaDesde, _filtros.FechaHasta);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReportePartidasQuitadas.Filtros",
                "No se pudieron leer los filtros de la consulta.", ex);
            return;
        }

        _consultando = true;
        _filtros.BtnConsultar.Enabled = false;
        _filtros.BtnLimpiar.Enabled = false;
        lblResumen.Text = "Consultando…";
        UseWaitCursor = true;

        // _esquema has a value here because _esquemaLeido is only set right after it is assigned.
        var esquema = _esquema!.Value;
        // An exception thrown by Enlazar is routed to FalloDeConsulta too, and both paths end in
        // FinDeConsulta through finally, so the buttons cannot stay locked after an error.
        ConsultaEnCurso = _segundoPlano!.Correr(
            trabajo: () => Leer(consulta, esquema),
            listo: resultado =>
            {
                try
                {
                    // Se cerró mientras consultaba: no se toca la grilla de un formulario muerto.
                    if (!Viva) return;
                    Enlazar(resultado.datos, resultado.resumen);
                }
                catch (Exception ex)
                {
                    FalloDeConsulta(ex, consulta);
                }
                finally { FinDeConsulta(); }
            },
            fallo: ex =>
            {
                try { FalloDeConsulta(ex, consulta); }
                finally { FinDeConsulta(); }
            });
    }

    /// <summary>
    /// Runs off the UI thread and touches no control; it opens its own connection, which is
    /// disposed when the method ends.
    /// </summary>
    private (DataTable datos, string resumen) Leer(Consulta consulta, PartidasQuitadasConsultaSql.Esquema esquema)
    {
        // Counted before the connection opens, so failed attempts count as well.
        Interlocked.Increment(ref _consultas);

        using var cnn = SqlConnectionFactory.OpenNew();
        // The SQL text comes from the filter fragment and the schema, while the period limits
        // travel as the @desde and @hasta parameters.
        using var cmd = new SqlCommand(PartidasQuitadasConsultaSql.Consulta(consulta.Where, esquema), cnn);
        cmd.Parameters.AddWithValue("@desde", consulta.Desde);
        cmd.Parameters.AddWithValue("@hasta", consulta.Hasta);

        var datos = ConsultaSqlDiag.Llenar(cmd, "FrmReportePartidasQuitadas.Consultar");
        // The summary text is built with the same still-open connection and the filled table.
        var resumen = PartidasQuitadasConsultaSql.Completar(cnn, datos);
        return (datos, resumen);
    }

    /// <summary>Entrega el resultado a la grilla.</summary>
    internal void Enlazar(DataTable datos, string resumen)
    {
        // Binding inside BeginUpdate/EndUpdate repaints once instead of on each change.
        gvPartidas.BeginUpdate();
        try
        {
            gridPartidas.DataSource = datos;
            GridViewHelper.AsegurarScroll(gvPartidas);
        }
        finally { gvPartidas.EndUpdate(); }

        // Desplegado por defecto: si no, los totales por cajero y por turno no se ven.
        gvPartidas.ExpandAllGroups();

        // Set after binding, so an empty result shows the "no results" message rather than the
        // initial prompt.
        _textoVacio = "No hay partidas quitadas en el periodo con los filtros elegidos.";
        lblResumen.Text = resumen;
    }

    private void FalloDeConsulta(Exception ex, Consulta consulta)
    {
        // If the form is closing, no dialog is shown and no control is touched.
        if (!Viva) return;
        gridPartidas.DataSource = null;
        _textoVacio = "No se pudo consultar. Vuelva a presionar Consultar.";
        // The folio returned when the error is shown is repeated in the summary label next to the
        // retry hint.
        var folio = ErroresUi.Mostrar(this, "FrmReportePartidasQuitadas.Consultar",
            "No se pudieron consultar las partidas quitadas del periodo.", ex,
            $"desde {consulta.Desde:yyyy-MM-dd} hasta {consulta.Hasta:yyyy-MM-dd}");
        lblResumen.Text = "No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.";
    }

    private void FinDeConsulta()
    {
        // Cleared before the Viva check, so the flag resets even when the form is closing.
        _consultando = false;
        if (!Viva) return;
        UseWaitCursor = false;
        _filtros.BtnConsultar.Enabled = true;
        _filtros.BtnLimpiar.Enabled = true;
        // Repaint so the empty-grid text reflects the new _textoVacio.
        gvPartidas.Invalidate();
    }

    private void Limpiar()
    {
        if (_consultando) return;
        gridPartidas.DataSource = null;
        _textoVacio = TextoInicial;
        gvPartidas.Invalidate();
        lblResumen.Text = TextoInicial;
    }

    private void gv_CustomDrawEmptyForeground(object sender, CustomDrawEventArgs e)
    {
        // Draws the message only when the view has no rows; 1 or more rows leave the normal
        // drawing alone.
        if (sender is DevExpress.XtraGrid.Views.Grid.GridView g && g.RowCount > 0) return;
        e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Cajero has GroupIndex 0 and Corte 1, so rows group by cashier and then by shift;
    /// CantidadAntes is added without Visible set, so it starts hidden.
    /// </summary>
    private void InitializeComponent()
    {
        gridPartidas = new GridControl();
        gvPartidas = new DevExpress.XtraGrid.Views.Grid.GridView();
        colFecha = new GridColumn();
        colTienda = new GridColumn();
        colCaja = new GridColumn();
        colCorte = new GridColumn();
        colCajero = new GridColumn();
        colQuePaso = new GridColumn();
        colClave = new GridColumn();
        colDescripcion = new GridColumn();
        colCantidadAntes = new GridColumn();
        colCantidadQuitada = new GridColumn();
        colPrecioUnitario = new GridColumn();
        colImporte = new GridColumn();
        colAutorizo = new GridColumn();
        colDestino = new GridColumn();
        lblResumen = new LabelControl();
        ((System.ComponentModel.ISupportInitialize)gridPartidas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvPartidas).BeginInit();
        SuspendLayout();
        //
        // gridPartidas
        //
        gridPartidas.Dock = DockStyle.Fill;
        gridPartidas.MainView = gvPartidas;
        gridPartidas.Name = "gridPartidas";
        gridPartidas.TabIndex = 0;
        gridPartidas.ViewCollection.AddRange(new BaseView[] { gvPartidas });
        //
        // gvPartidas
        //
        gvPartidas.Columns.AddRange(new GridColumn[] { colFecha, colTienda, colCaja, colCorte, colCajero, colQuePaso, colClave, colDescripcion, colCantidadAntes, colCantidadQuitada, colPrecioUnitario, colImporte, colAutorizo, colDestino });
        gvPartidas.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
        gvPartidas.GridControl = gridPartidas;
        gvPartidas.Name = "gvPartidas";
        gvPartidas.OptionsBehavior.Editable = false;
        gvPartidas.OptionsBehavior.ReadOnly = true;
        gvPartidas.OptionsSelection.EnableAppearanceFocusedCell = false;
        gvPartidas.OptionsView.ShowFooter = true;
        gvPartidas.OptionsView.ShowGroupPanel = true;
        gvPartidas.CustomDrawEmptyForeground += gv_CustomDrawEmptyForeground;
        //
        // colFecha
        //
        colFecha.Caption = "Fecha y hora";
        colFecha.FieldName = "Fecha";
        colFecha.Name = "colFecha";
        colFecha.Visible = true;
        colFecha.VisibleIndex = 0;
        colFecha.Width = 130;
        //
        // colTienda
        //
        colTienda.Caption = "Tienda";
        colTienda.FieldName = "Tienda";
        colTienda.Name = "colTienda";
        colTienda.Visible = true;
        colTienda.VisibleIndex = 1;
        colTienda.Width = 120;
        //
        // colCaja
        //
        colCaja.Caption = "Caja";
        colCaja.FieldName = "Caja";
        colCaja.Name = "colCaja";
        colCaja.Visible = true;
        colCaja.VisibleIndex = 2;
        colCaja.Width = 110;
        //
        // colCorte
        //
        colCorte.Caption = "Turno (corte)";
        colCorte.FieldName = "Corte";
        colCorte.GroupIndex = 1;
        colCorte.Name = "colCorte";
        colCorte.Visible = true;
        colCorte.Width = 130;
        //
        // colCajero
        //
        colCajero.Caption = "Cajero";
        colCajero.FieldName = "Cajero";
        colCajero.GroupIndex = 0;
        colCajero.Name = "colCajero";
        colCajero.Visible = true;
        colCajero.Width = 140;
        //
        // colQuePaso
        //
        colQuePaso.Caption = "Qué pasó";
        colQuePaso.FieldName = "QuePaso";
        colQuePaso.Name = "colQuePaso";
        colQuePaso.Visible = true;
        colQuePaso.VisibleIndex = 3;
        colQuePaso.Width = 120;
        //
        // colClave
        //
        colClave.Caption = "Clave";
        colClave.FieldName = "Clave";
        colClave.Name = "colClave";
        colClave.Visible = true;
        colClave.VisibleIndex = 4;
        colClave.Width = 100;
        //
        // colDescripcion
        //
        colDescripcion.Caption = "Artículo";
        colDescripcion.FieldName = "Descripcion";
        colDescripcion.Name = "colDescripcion";
        colDescripcion.Visible = true;
        colDescripcion.VisibleIndex = 5;
        colDescripcion.Width = 220;
        //
        // colCantidadAntes
        //
        colCantidadAntes.Caption = "Cantidad que había";
        colCantidadAntes.FieldName = "CantidadAntes";
        colCantidadAntes.Name = "colCantidadAntes";
        colCantidadAntes.Width = 110;
        //
        // colCantidadQuitada
        //
        colCantidadQuitada.Caption = "Cantidad quitada";
        colCantidadQuitada.FieldName = "CantidadQuitada";
        colCantidadQuitada.Name = "colCantidadQuitada";
        colCantidadQuitada.Visible = true;
        colCantidadQuitada.VisibleIndex = 6;
        colCantidadQuitada.Width = 100;
        //
        // colPrecioUnitario
        //
        colPrecioUnitario.Caption = "Precio";
        colPrecioUnitario.FieldName = "PrecioUnitario";
        colPrecioUnitario.Name = "colPrecioUnitario";
        colPrecioUnitario.Visible = true;
        colPrecioUnitario.VisibleIndex = 7;
        colPrecioUnitario.Width = 100;
        //
        // colImporte
        //
        colImporte.Caption = "Importe quitado";
        colImporte.FieldName = "Importe";
        colImporte.Name = "colImporte";
        colImporte.Visible = true;
        colImporte.VisibleIndex = 8;
        colImporte.Width = 110;
        //
        // colAutorizo
        //
        colAutorizo.Caption = "Autorizó";
        colAutorizo.FieldName = "Autorizo";
        colAutorizo.Name = "colAutorizo";
        colAutorizo.Visible = true;
        colAutorizo.VisibleIndex = 9;
        colAutorizo.Width = 130;
        //
        // colDestino
        //
        colDestino.Caption = "En qué terminó el ticket";
        colDestino.FieldName = "Destino";
        colDestino.Name = "colDestino";
        colDestino.Visible = true;
        colDestino.VisibleIndex = 10;
        colDestino.Width = 190;
        //
        // lblResumen
        //
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Bottom;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(10, 5, 10, 5);
        lblResumen.TabIndex = 1;
        lblResumen.Text = TextoInicial;
        //
        // FrmReportePartidasQuitadas
        //
        ClientSize = new System.Drawing.Size(1180, 640);
        Controls.Add(gridPartidas);
        Controls.Add(lblResumen);
        Name = "FrmReportePartidasQuitadas";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmReportePartidasQuitadas_Load;
        ((System.ComponentModel.ISupportInitialize)gridPartidas).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvPartidas).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>La consulta exacta que se mandó a SQL.</summary>
    private sealed record Consulta(string Where, DateTime Desde, DateTime Hasta);
}
