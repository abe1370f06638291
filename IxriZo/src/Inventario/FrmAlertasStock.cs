using System.Data;
using System.Drawing;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Inventario;

/// <summary>Alertas de existencia con un análisis de inteligencia artificial. Filtra por tienda, almacén,
/// clasificación y tipo de alerta; sobre la cuadrícula muestra las tarjetas del resumen y un panel de IA con el
/// resumen, las urgencias, la recomendación y los patrones detectados. El panel puede colapsarse con un botón y
/// vuelve a expandirse cuando no hay alertas que mostrar o la consulta falla. «Generar OC» abre la vista previa
/// de la orden de compra</summary>
internal sealed partial class FrmAlertasStock : RibbonForm
{
    private AnalisisStockIA? _analisisIA;
    private int _altoIAExpandido;
    private CancellationTokenSource? _cts;
    // filtros usados en la última consulta
    private int? _idTiendaSel, _idAlmacenSel, _idCategoriaSel, _idFamiliaSel, _idSubfamiliaSel;
    private string? _tipoSel;
    private bool _cargandoFiltros;

    public FrmAlertasStock()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnGenerarOC);
        // las tarjetas del resumen llevan el juicio en su color (ColorSemantico); el rótulo, en tenue neutro
        Pintar(lblCriticos, TemaTouch.TextoTenue);
        Pintar(lblBajos, TemaTouch.TextoTenue);
        Pintar(lblTotal, TemaTouch.TextoTenue);
        PintarTarjetas(null);
        IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180); // filtros + resumen + IA + cuadrícula a la vez en un 1366x768
    }

    private void FrmAlertasStock_Load(object sender, EventArgs e)
    {
        try
        {
            // A failure here is only reported. The form stays open, and later queries surface
            // their own errors.
            ConexionCentral.AsegurarConexion();
            AlertasStockSchemaHelper.AsegurarEsquema();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmAlertasStock.Load",
                "No se pudo preparar el módulo de alertas de existencia (la conexión o los procedimientos de la base).", ex);
        }
    }

    /// <summary>
    /// The catalogs are loaded on Shown, after Load has ensured the connection and schema, so the
    /// form is already visible while they load.
    /// </summary>
    private void FrmAlertasStock_Shown(object sender, EventArgs e) => CargarFiltros();

    private void CargarFiltros()
    {
        // While this flag is set, the EditValueChanged handlers do nothing. The cascade is instead
        // loaded explicitly in order: store, then warehouses, then category, then families and
        // subfamilies. Without the flag, each fill would reload its dependents a second time.
        _cargandoFiltros = true;
        try
        {
            LlenarLkp(cmbTienda, StockService.ObtenerTiendas(), "(Todas)");
            CargarAlmacenes();
            LlenarLkp(cmbCategoria, StockService.ObtenerCategorias(), "(Todas)");
            CargarFamilias();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmAlertasStock.CargarFiltros",
                "No se pudieron cargar las tiendas, los almacenes y las clasificaciones del filtro.", ex);
        }
        finally
        {
            _cargandoFiltros = false;
        }
    }

    /// <summary>Llena un filtro de catálogo con su fila «(Todas)» (Id 0).</summary>
    private static void LlenarLkp(LookUpEdit c, IEnumerable<(int Id, string Nombre)> datos, string todos)
    {
        DataTable tabla = new DataTable();
        tabla.Columns.Add("Id", typeof(int));
        tabla.Columns.Add("Nombre", typeof(string));
        // Row Id 0 stands for "all". Setting EditValue to 0 selects it, and Sel turns it into
        // null.
        tabla.Rows.Add(0, todos);
        foreach ((int Id, string Nombre) in datos)
            tabla.Rows.Add(Id, Nombre);
        c.Properties.DataSource = tabla;
        c.Properties.ValueMember = "Id";
        c.Properties.DisplayMember = "Nombre";
        c.EditValue = 0;
    }

    private void CargarAlmacenes()
        => LlenarLkp(cmbAlmacen, StockService.ObtenerAlmacenesPorTienda(Sel(cmbTienda)), "(Todos)");

    private void CargarFamilias()
    {
        LlenarLkp(cmbFamilia, StockService.ObtenerFamilias(Sel(cmbCategoria)), "(Todas)");
        CargarSubfamilias();
    }

    private void CargarSubfamilias()
        => LlenarLkp(cmbSubfamilia, StockService.ObtenerSubfamilias(Sel(cmbFamilia)), "(Todas)");

    /// <summary>
    /// 0, null or any non-int value means no filter.
    /// </summary>
    private static int? Sel(LookUpEdit c) => c.EditValue is int v && v > 0 ? v : null;

    // al cambiar la tienda se reacotan los almacenes; al cambiar categoría o familia, lo de abajo
    private void cmbTienda_EditValueChanged(object sender, EventArgs e) { if (!_cargandoFiltros) CargarAlmacenes(); }
    private void cmbCategoria_EditValueChanged(object sender, EventArgs e) { if (!_cargandoFiltros) CargarFamilias(); }
    private void cmbFamilia_EditValueChanged(object sender, EventArgs e) { if (!_cargandoFiltros) CargarSubfamilias(); }

    private async void btnActualizar_Click(object sender, EventArgs e)
    {
        // Cancel any query still running before starting a new one, so an older result cannot
        // arrive late and overwrite the grid. The token is captured here so this run keeps its own
        // token even if another click replaces _cts.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        btnActualizar.Enabled = false;
        btnGenerarOC.Enabled = false;
        UseWaitCursor = true;
        txtIAResumen.Text = "Consultando las alertas y el análisis de IA…";
        // los filtros con los que se va a consultar; la orden de compra se arma con los mismos
        _idTiendaSel = Sel(cmbTienda);
        _idAlmacenSel = Sel(cmbAlmacen);
        _idCategoriaSel = Sel(cmbCategoria);
        _idFamiliaSel = Sel(cmbFamilia);
        _idSubfamiliaSel = Sel(cmbSubfamilia);
        _tipoSel = cmbTipo.SelectedIndex switch { 1 => "CRITICO", 2 => "BAJO", _ => null };
        // Local copies for the Task.Run lambda: a later click reassigns the fields, and this run
        // must keep filtering by the family and subfamily it started with.
        int? idFamilia = _idFamiliaSel, idSubfamilia = _idSubfamiliaSel;
        try
        {
            // The service query only takes warehouse and category, so store, family, subfamily and
            // type are filtered here on the client. The store filter is needed only when no
            // warehouse is chosen; a chosen warehouse already narrows the results more.
            HashSet<int>? almacenesTienda = _idTiendaSel.HasValue && !_idAlmacenSel.HasValue
                ? new HashSet<int>(StockService.ObtenerAlmacenesPorTienda(_idTiendaSel).ConvertAll(x => x.IdAlmacen))
                : null;
            // The warehouse set above is read before this await, so it reflects the store selected
            // at click time.
            ResultadoAlertasCompleto resultado = await StockService.ObtenerAlertasConIAAsync(_idAlmacenSel, _idCategoriaSel, token);
            // The form may have been closed while the query was awaited; touching its controls
            // then would fail.
            if (IsDisposed) return;
            // The service reports some failures through UltimoErrorAlertas instead of throwing, so
            // a non-empty value is treated as an error.
            string falla = StockService.UltimoErrorAlertas ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(falla)) { MostrarFalla(new InvalidOperationException(falla)); return; }
            IEnumerable<AlertaStock> filtradas = resultado.Alertas;
            if (idFamilia.HasValue || idSubfamilia.HasValue)
            {
                HashSet<int> clasificados = await Task.Run(() => StockService.ArticulosPorClasificacion(null, idFamilia, idSubfamilia), token);
                // Same check after the second await.
                if (IsDisposed) return;
                filtradas = filtradas.Where(a => clasificados.Contains(a.IdArticulo));
            }
            if (almacenesTienda != null)
                filtradas = filtradas.Where(a => almacenesTienda.Contains(a.IdAlmacen));
            if (_tipoSel != null)
            {
                // Copied into a local so the deferred Where below does not read _tipoSel later,
                // when it may hold another value.
                string tipo = _tipoSel;
                filtradas = filtradas.Where(a => string.Equals(a.Alerta, tipo, StringComparison.OrdinalIgnoreCase));
            }
            // ToList runs the deferred filter chain once. The grid, the summary cards and «Generar
            // OC» all share this one list.
            _alertas = filtradas.ToList();
            _analisisIA = resultado.AnalisisIA;
            grid.DataSource = _alertas;
            PintarTarjetas(_alertas);
            ActualizarPanelIA(resultado.TuvoIA);
            btnGenerarOC.Enabled = _alertas.Count > 0;
            if (_alertas.Count == 0)
            {
                txtIAResumen.Text = HayFiltroQueAcota
                    ? "Sin alertas con los filtros elegidos: ningún artículo de esa selección está por debajo de su stock mínimo ni con consumo crítico. " +
                      "Quite filtros y vuelva a presionar «Actualizar» para revisar el resto."
                    : "✔ Sin alertas: ningún artículo está por debajo de su stock mínimo ni con consumo crítico.\r\n\r\n" +
                      "Para recibir alertas configure el «Stock mínimo» de los artículos (en su alta/edición) o registre ventas recientes para que el análisis de consumo detecte rotación.";
                // With nothing in the grid, the AI panel is expanded so the explanatory message is
                // visible.
                if (!_iaExpanded) AlternarIA();   // sin lista que mirar, el análisis toma el alto
            }
        }
        catch (OperationCanceledException oce)
        {
            AppLogger.Debug($"[FrmAlertasStock] {oce.Message}");
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            MostrarFalla(ex);
        }
        finally
        {
            // The form can be disposed by the time the finally block runs; skip restoring controls
            // in that case.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnActualizar.Enabled = true;
            }
        }
    }

    /// <summary>Los filtros con los que se consultó no traen todas las alertas del almacén (tipo, clasificación,
    /// tienda sin almacén elegido u otros).</summary>
    private bool HayFiltroQueAcota
        => _idTiendaSel.HasValue || _idAlmacenSel.HasValue || _idCategoriaSel.HasValue
           || _idFamiliaSel.HasValue || _idSubfamiliaSel.HasValue || _tipoSel != null;

    /// <summary>
    /// Clears the previous results so the grid, the cards and «Generar OC» do not show data from an
    /// older query next to the error.
    /// </summary>
    private void MostrarFalla(Exception ex)
    {
        _alertas = new List<AlertaStock>();
        _analisisIA = null;
        grid.DataSource = _alertas;
        PintarTarjetas(null);
        btnGenerarOC.Enabled = false;
        // The returned folio is shown in the panel so the user can quote it to support.
        string folio = ErroresUi.Mostrar(this, "FrmAlertasStock.Actualizar",
            "No se pudieron consultar las alertas de existencia.", ex, $"almacén {_idAlmacenSel?.ToString() ?? "todos"}, categoría {_idCategoriaSel?.ToString() ?? "todas"}");
        txtIAResumen.Text = $"No se pudieron consultar las alertas (folio {folio}). " +
            "Vuelva a presionar «Actualizar»; si el problema continúa, comunique ese folio a soporte.";
        if (!_iaExpanded) AlternarIA();
    }

    private void btnGenerarOC_Click(object sender, EventArgs e)
    {
        try
        {
            // la OC se arma para el almacén de las alertas a la vista
            int? idAlmacenOrden = AlmacenDeLaOrden(out string? motivoAlmacen);
            if (!idAlmacenOrden.HasValue)
            {
                XtraMessageBox.Show(this, motivoAlmacen, "Elija el almacén", MessageBoxButtons.OK, MessageBoxIcon.Information);
                cmbAlmacen.Focus();
                return;
            }
            // si la vista está acotada, la OC solo considera los artículos con alerta según la consulta; si no,
            // los de todo el almacén
            bool acotada = _idCategoriaSel.HasValue || _idFamiliaSel.HasValue || _idSubfamiliaSel.HasValue || _tipoSel != null;
            // Store and warehouse do not count as narrowing, because the warehouse is what the
            // order is for. Rows with IdAlmacen <= 0 carry no warehouse, so they are kept. For
            // example, alerts in warehouses 3, 3 and 0 with order warehouse 3 keep all three
            // articles. A null list means the whole warehouse.
            IEnumerable<int>? ids = acotada
                ? _alertas.Where(a => a.IdAlmacen == idAlmacenOrden.Value || a.IdAlmacen <= 0).Select(a => a.IdArticulo).Distinct().ToList()
                : null;
            FrmPreviewOrdenCompra frm = new FrmPreviewOrdenCompra(idAlmacenOrden.Value, _analisisIA, ids);
            frm.MdiParent = MdiParent;
            frm.Show();
            frm.BringToFront();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmAlertasStock.GenerarOC", "No se pudo abrir la vista previa de la orden de compra.", ex);
        }
    }

    private void btnNiveles_Click(object sender, EventArgs e)
    {
        try
        {
            using FrmSugerirNiveles frm = new FrmSugerirNiveles();
            frm.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmAlertasStock.Niveles", "No se pudo abrir «Niveles óptimos (IA)».", ex);
        }
    }

    // ===== Panel de IA (expandir / colapsar) ============================================================

    private void btnIAToggle_Click(object sender, EventArgs e) => AlternarIA();

    private void AlternarIA()
    {
        // Remember the expanded height before collapsing, because the collapsed height overwrites
        // pnlIA.Height.
        if (_iaExpanded) _altoIAExpandido = pnlIA.Height;
        _iaExpanded = !_iaExpanded;
        txtIAResumen.Visible = _iaExpanded;
        // solo la cabecera queda a la vista (con un respiro del mismo tono); al expandir, el alto que traía
        pnlIA.Height = _iaExpanded
            ? (_altoIAExpandido > 0 ? _altoIAExpandido : pnlIA.Height)
            : tlpIACabecera.Height + pnlIA.Padding.Vertical + 4;
        btnIAToggle.Text = _iaExpanded ? "▲ Colapsar" : "▼ Expandir";
    }

    // ===== Cuadrícula ====================================================================================

    private void gridView_RowStyle(object sender, RowStyleEventArgs e)
    {
        // Negative handles are not data rows (for example group or filter rows) and have no Alerta
        // value.
        if (e.RowHandle < 0) return;
        string alerta = gridView.GetRowCellValue(e.RowHandle, "Alerta")?.ToString() ?? "";
        Color? color = alerta == "CRITICO" ? ColorSemantico.Malo
            : alerta == "BAJO" ? ColorSemantico.Alerta : (Color?)null;
        if (color is not Color c) return;
        var (fondo, tinta) = ColorSemantico.Suave(c);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = tinta;
    }

    private void gridView_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
    {
        // Only the displayed text changes. The underlying value stays CRITICO or BAJO, which the
        // row color and the card counts compare against.
        if (e.Column != colAlerta || e.Value is not string alerta) return;
        if (string.Equals(alerta, "CRITICO", StringComparison.OrdinalIgnoreCase)) e.DisplayText = "Crítico";
        else if (string.Equals(alerta, "BAJO", StringComparison.OrdinalIgnoreCase)) e.DisplayText = "Bajo";
    }

    // ===== Tarjetas del resumen ==========================================================================

    /// <summary>Las tarjetas llevan el juicio, no la categoría: que haya artículos críticos es urgente y no
    /// lo dice el color de su clave.</summary>
    private void PintarTarjetas(IReadOnlyCollection<AlertaStock>? alertas)
    {
        if (alertas == null)
        {
            Tarjeta(lblCriticosNum, "—", ColorSemantico.Neutro);
            Tarjeta(lblBajosNum, "—", ColorSemantico.Neutro);
            Tarjeta(lblTotalNum, "—", ColorSemantico.Neutro);
            return;
        }
        // Counted from the already filtered list, so the cards match the grid.
        int criticos = alertas.Count(a => a.Alerta == "CRITICO");
        int bajos = alertas.Count(a => a.Alerta == "BAJO");
        int total = alertas.Count;
        Tarjeta(lblCriticosNum, criticos.ToString("n0"), criticos > 0 ? ColorSemantico.Malo : ColorSemantico.Neutro);
        Tarjeta(lblBajosNum, bajos.ToString("n0"), bajos > 0 ? ColorSemantico.Alerta : ColorSemantico.Neutro);
        Tarjeta(lblTotalNum, total.ToString("n0"), ColorSemantico.Neutro);
    }

    private static void Tarjeta(LabelControl cifra, string texto, Color juicio)
    {
        cifra.Text = texto;
        Pintar(cifra, juicio);
    }

    private static void Pintar(LabelControl etiqueta, Color color)
    {
        etiqueta.Appearance.ForeColor = color;
        etiqueta.Appearance.Options.UseForeColor = true;
    }

    /// <summary>Resultados de la consulta vigente (la cuadrícula y el «Generar OC» del mismo almacén)</summary>
    private List<AlertaStock> _alertas = new List<AlertaStock>();
    private bool _iaExpanded = true;

    private void ActualizarPanelIA(bool tuvoIA)
    {
        if (_analisisIA == null)
        {
            // tuvoIA distinguishes an AI that ran but returned no analysis from an AI that is not
            // configured.
            txtIAResumen.Text = tuvoIA
                ? "La IA no pudo generar un análisis en este momento."
                : "⚪ IA no configurada — configure su API Key en Configuración del sistema → pestaña Módulos.";
            lblIATitulo.Text = "⚪  Análisis de Inteligencia Artificial";
            return;
        }
        lblIATitulo.Text = "🤖  Análisis de Inteligencia Artificial";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("📊 RESUMEN EJECUTIVO");
        sb.AppendLine(_analisisIA.ResumenEjecutivo);
        if (_analisisIA.UrgentesHoy.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("🚨 URGENTES HOY:");
            // At most five urgent items are listed, to keep the panel short.
            foreach (AlertaIA u in _analisisIA.UrgentesHoy.Take(5))
                sb.AppendLine($"  • [{u.Urgencia}] {u.Descripcion} — {u.Accion}");
        }
        if (!string.IsNullOrWhiteSpace(_analisisIA.Recomendacion))
        {
            sb.AppendLine();
            sb.AppendLine($"💡 RECOMENDACIÓN: {_analisisIA.Recomendacion}");
        }
        if (_analisisIA.Patrones.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("📈 PATRONES DETECTADOS:");
            // At most three patterns are listed.
            foreach (PatronDetectado p in _analisisIA.Patrones.Take(3))
                sb.AppendLine($"  • [{p.Tipo}] {p.Descripcion}");
        }
        txtIAResumen.Text = sb.ToString().TrimEnd();
    }

    /// <summary>Con un filtro de almacén, ese almacén; con «(Todos)», el de las alertas a la vista solo si
    /// todas son de uno mismo. Con varios y sin elegir uno, la pregunta no se responde sola:
    /// devuelve el motivo para pedirlo.</summary>
    private int? AlmacenDeLaOrden(out string? motivo)
    {
        motivo = null;
        // Example: no warehouse chosen and alerts in warehouses 2 and 2 gives 2. Alerts in 2 and 5
        // give null plus a message listing both. Rows with IdAlmacen <= 0 are ignored here.
        if (_idAlmacenSel.HasValue) return _idAlmacenSel;
        // los que están en la grilla
        var deLaGrilla = _alertas.Where(a => a.IdAlmacen > 0).GroupBy(a => a.IdAlmacen)
            .Select(g => (Id: g.Key, Nombre: g.First().Almacen)).ToList();
        if (deLaGrilla.Count == 1) return deLaGrilla[0].Id;
        // The message names at most four warehouses and adds "…" when there are more. A warehouse
        // without a name is shown as "#Id".
        motivo = deLaGrilla.Count == 0
            ? "Las alertas a la vista no indican su almacén.\n\nElija en el filtro «Almacén» el almacén para el que se arma la orden de compra " +
              "y presione «Actualizar»."
            : $"Las alertas a la vista son de {deLaGrilla.Count} almacenes (" +
              string.Join(", ", deLaGrilla.Take(4).Select(x => string.IsNullOrWhiteSpace(x.Nombre) ? "#" + x.Id : x.Nombre)) +
              (deLaGrilla.Count > 4 ? ", …" : "") +
              ") y una orden de compra se recibe en uno solo.\n\nElija en el filtro «Almacén» el almacén para el que se arma la orden y presione «Actualizar».";
        return null;
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling first makes a pending query end instead of completing into a disposed form.
        if (disposing) { _cts?.Cancel(); _cts?.Dispose(); components?.Dispose(); }
        base.Dispose(disposing);
    }
}
