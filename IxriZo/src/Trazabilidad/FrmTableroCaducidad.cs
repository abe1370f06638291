/*
 * Shows lots that are close to expiry in a DevExpress grid, with filters, a colour-coded status
 * per row, optional AI recommendations, and a way to turn recommended promotions into price
 * offers. On Load the form reads the cost permission, then runs Refrescar. Refrescar stores the
 * full query result in _data, rebuilds the three filter combos from it and calls AplicarFiltros.
 * AplicarFiltros binds a filtered copy to the grid and writes the summary line. The AI button
 * writes its suggestions directly onto the visible row objects, which are the same objects held in
 * _data. The offers button then reads those suggestions back, plans one offer per article and
 * store group, and creates each offer separately, collecting any failures.
 */
namespace IxriZo.Trazabilidad;

using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

public sealed class FrmTableroCaducidad : XtraForm
{
    // Resaltado por color del grid: rojo Critico/Caducado, amarillo Proximo, verde Ok.
    // El Semaforo lo calcula el servicio, aquí solo se pinta.
    private static readonly Color RojoBg = Color.FromArgb(255, 205, 205);
    private static readonly Color RojoFg = Color.FromArgb(150, 0, 0);
    private static readonly Color AmarBg = Color.FromArgb(255, 240, 190);
    private static readonly Color AmarFg = Color.FromArgb(130, 90, 0);
    private static readonly Color VerdeBg = Color.FromArgb(220, 245, 220);

    /// <summary>
    /// Before each AI request the previous source is cancelled and replaced; Dispose cancels and
    /// disposes the current one.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Full, unfiltered result of the last query. It starts empty so filtering before the first
    /// load finds no rows, and it is reset to empty when the query fails.
    /// </summary>
    private List<LoteCaducidadDetalle> _data = [];
    /// <summary>
    /// Set once on Load. It controls whether money totals appear in the summary and in the AI
    /// message.
    /// </summary>
    private bool _veCostos;
    // Alcance del reparto a sus tiendas (qué se le dejó de mostrar y por qué).
    private IxriZo.Core.Franquicias.MotivoSinCifras _sinLotes;
    /// <summary>
    /// Text inserted right after "Lotes" in the summary, taken from the lock built in Refrescar.
    /// </summary>
    private string _deSusTiendas = string.Empty;

    private DevExpress.XtraEditors.PanelControl _pnlTop;
    private DevExpress.XtraEditors.LabelControl _lblDias;
    private DevExpress.XtraEditors.SpinEdit _spnDias;
    private DevExpress.XtraEditors.LabelControl _lblAlmacen;
    private DevExpress.XtraEditors.ComboBoxEdit _cboAlmacen;
    private DevExpress.XtraEditors.LabelControl _lblMarca;
    private DevExpress.XtraEditors.ComboBoxEdit _cboMarca;
    private DevExpress.XtraEditors.LabelControl _lblProv;
    private DevExpress.XtraEditors.ComboBoxEdit _cboProv;
    private DevExpress.XtraEditors.SimpleButton _btnRefrescar;
    private DevExpress.XtraEditors.SimpleButton _btnIA;
    private DevExpress.XtraEditors.PanelControl _pnlResumen;
    private DevExpress.XtraEditors.LabelControl _lblResumen;
    private DevExpress.XtraEditors.SimpleButton _btnOfertas;
    private DevExpress.XtraEditors.LabelControl _lblAvisoFranquicia;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _gridView;

    public FrmTableroCaducidad()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Filtros cascada: elegir almacén/marca/proveedor filtra el
        // grid y el resumen al momento, sin consulta nueva.
        _cboAlmacen.SelectedIndexChanged += (_, _) => AplicarFiltros();
        _cboMarca.SelectedIndexChanged += (_, _) => AplicarFiltros();
        _cboProv.SelectedIndexChanged += (_, _) => AplicarFiltros();
        _btnRefrescar.Click += (_, _) => Refrescar();

        // Keeps the offers button 240 px from the right edge. The button is 230 px wide, which
        // leaves about a 10 px margin.
        _pnlResumen.Resize += (_, _) =>
            _btnOfertas.Location = new Point(_pnlResumen.ClientSize.Width - 240, 5);

        // Each field name must match a property of LoteCaducidadDetalle. AplicarPermisoCostos
        // removes columns by these same names. Call order sets the column order.
        AgregarColumna("Clave", "Clave", 75);
        AgregarColumna("Nombre", "Artículo", 220);
        AgregarColumna("Marca", "Marca", 90);
        AgregarColumna("NumeroLote", "Lote", 90);
        AgregarColumna("FechaCaducidad", "Caduca", 85);
        AgregarColumna("DiasRestantes", "Días", 50);
        AgregarColumna("Almacen", "Almacén", 100);
        AgregarColumna("Proveedor", "Proveedor", 130);
        AgregarColumna("Cantidad", "Cant.", 65, "N2");
        AgregarColumna("Costo", "Costo", 75, "N2");
        AgregarColumna("ValorEnRiesgo", "Valor en riesgo", 100, "C2");
        AgregarColumna("AccionIA", "Acción IA", 95);
        AgregarColumna("DescuentoIaPct", "Desc.%", 55, "N0");
        AgregarColumna("PerdidaEstimada", "Pérdida est.", 90, "C2");
        AgregarColumna("DetalleIA", "Justificación IA", 240);

        // The permission must be read before the first refresh, because AplicarFiltros uses
        // _veCostos to decide whether to add money totals.
        Load += (_, _) => { AplicarPermisoCostos(); Refrescar(); };
    }

    // Cuadros de costos: si el usuario (o la etapa) no ve costos, se quitan las columnas
    // que muestran costo y valor en riesgo.
    private void AplicarPermisoCostos()
    {
        _veCostos = Inventario.CostosVisibles.Permitido();
        if (_veCostos) return;
        // Any of these columns that is missing is skipped rather than causing an error.
        foreach (string nombre in new[] { "Costo", "ValorEnRiesgo", "PerdidaEstimada", "DetalleIA" })
        {
            GridColumn col = _gridView.Columns[nombre];
            if (col != null) _gridView.Columns.Remove(col);
        }
    }

    private void GridView_RowStyle(object sender, RowStyleEventArgs e)
    {
        // Negative handles are not data rows, such as group rows, so they keep the default style.
        if (e.RowHandle < 0) return;
        if (_gridView.GetRow(e.RowHandle) is not LoteCaducidadDetalle row) return;
        // Ok changes only the background. Any other value leaves the row's default appearance.
        switch (row.Semaforo)
        {
            case SemaforoCaducidad.Critico:
            case SemaforoCaducidad.Caducado:
                e.Appearance.BackColor = RojoBg;
                e.Appearance.ForeColor = RojoFg;
                break;
            case SemaforoCaducidad.Proximo:
                e.Appearance.BackColor = AmarBg;
                e.Appearance.ForeColor = AmarFg;
                break;
            case SemaforoCaducidad.Ok:
                e.Appearance.BackColor = VerdeBg;
                break;
        }
    }

    private void Refrescar()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            // A null spin value falls back to 90 days. The spin editor itself limits the value to
            // 1 to 3650.
            int dias = Convert.ToInt32(_spnDias.EditValue ?? 90);
            // Candado individual de Lotes y Caducidades.
            var candado = CandadoLotes.Armar();
            var lectura = CaducidadTableroService.Consultar(dias, candado);
            _data = lectura.Lotes;
            _deSusTiendas = candado.DeSusTiendas;
            _sinLotes = lectura.SinLotes;
            AvisoFranquicia(lectura.SinLotes);
            // The combos are built from the full data, not the filtered rows, so every value can
            // still be picked after another filter narrows the grid.
            PoblarCombo(_cboAlmacen, _data.Select(d => d.Almacen));
            PoblarCombo(_cboMarca, _data.Select(d => d.Marca));
            PoblarCombo(_cboProv, _data.Select(d => d.Proveedor));
            AplicarFiltros();
        }
        catch (Exception ex)
        {
            // Sin conexión el formulario no se bloquea ni truena: muestra el aviso y el
            // folio, y espera un Actualizar cuando regrese la red.
            _data = [];
            // The grid is bound to an empty list and the AI button is disabled until a refresh
            // succeeds.
            _grid.DataSource = _data;
            _btnIA.Enabled = false;
            string folio = Diagnostico.ErroresUi.Mostrar(this, "FrmTableroCaducidad.Refrescar",
                "No se pudo consultar el tablero de caducidades.", ex);
            _lblResumen.Text = "No se pudo consultar el tablero (folio " + folio +
                "). Revise la conexión con el servidor y presione Actualizar.";
        }
        finally { Cursor = Cursors.Default; }
    }

    private static void PoblarCombo(DevExpress.XtraEditors.ComboBoxEdit cbo,
        IEnumerable<string> valores)
    {
        string actual = cbo.Text;
        cbo.Properties.Items.Clear();
        cbo.Properties.Items.Add("(Todos)");
        foreach (string v in valores.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x))
            cbo.Properties.Items.Add(v);
        cbo.Text = cbo.Properties.Items.Cast<object>().Any(o => o?.ToString() == actual) ? actual : "(Todos)";
    }

    private void AplicarFiltros()
    {
        if (_data == null) return;
        IEnumerable<LoteCaducidadDetalle> q = _data;
        if (EsFiltro(_cboAlmacen)) q = q.Where(d => d.Almacen == _cboAlmacen.Text);
        if (EsFiltro(_cboMarca)) q = q.Where(d => d.Marca == _cboMarca.Text);
        if (EsFiltro(_cboProv)) q = q.Where(d => d.Proveedor == _cboProv.Text);
        // A new List is created on each call. The AI and offers handlers rely on DataSource being
        // a List<LoteCaducidadDetalle> to get exactly the rows on screen.
        List<LoteCaducidadDetalle> lista = q.ToList();
        _grid.DataSource = lista;
        _gridView.RefreshData();
        // Sin lotes que mostrar no se prende la IA: no hay qué recomendar.
        _btnIA.Enabled = _sinLotes == IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno;

        if (_sinLotes != IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno)
        {
            _lblResumen.Text = string.Empty;
            return;
        }

        // Example: four rows marked Critico, Caducado, Proximo and Ok give "Lotes: 4", urgentes 2
        // and proximos 1.
        int urgentes = lista.Count(x => x.Semaforo is SemaforoCaducidad.Critico or SemaforoCaducidad.Caducado);
        int proximos = lista.Count(x => x.Semaforo == SemaforoCaducidad.Proximo);
        _lblResumen.Text = $"Lotes{_deSusTiendas}: {lista.Count}   |   🔴 Crítico/caducado: {urgentes}   |   🟡 Próximo: {proximos}";
        if (_veCostos)
        {
            // The urgent value also includes Proximo rows, unlike the red count. With values 100,
            // 50, 30 and 20 for Critico, Caducado, Proximo and Ok, the urgent value is 180 out of
            // 200.
            decimal totalRiesgo = lista.Sum(x => x.ValorEnRiesgo);
            decimal urgenteRiesgo = lista.Where(x => x.Semaforo is SemaforoCaducidad.Caducado
                or SemaforoCaducidad.Critico or SemaforoCaducidad.Proximo).Sum(x => x.ValorEnRiesgo);
            _lblResumen.Text += $"   |   Valor en riesgo (urgente): {urgenteRiesgo:C2}   de   {totalRiesgo:C2} total";
        }
    }

    private static bool EsFiltro(DevExpress.XtraEditors.ComboBoxEdit cbo)
        => !string.IsNullOrWhiteSpace(cbo.Text) && cbo.Text != "(Todos)";

    // Bloque no monetario visible: por qué no salen cifras de lotes/caducidades.
    private void AvisoFranquicia(IxriZo.Core.Franquicias.MotivoSinCifras motivo)
    {
        if (motivo == IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno)
        {
            _lblAvisoFranquicia.Text = string.Empty;
            _lblAvisoFranquicia.Visible = false;
            return;
        }
        (Color fondo, Color texto) = Helpers.ColorSemantico.Suave(Helpers.ColorSemantico.Neutro);
        _lblAvisoFranquicia.Appearance.BackColor = fondo;
        _lblAvisoFranquicia.Appearance.ForeColor = texto;
        _lblAvisoFranquicia.Appearance.Options.UseBackColor = true;
        _lblAvisoFranquicia.Appearance.Options.UseForeColor = true;
        _lblAvisoFranquicia.Text = IxriZo.Core.Franquicias.FranquiciaAlcance.Aviso(motivo);
        _lblAvisoFranquicia.Visible = true;
    }

    // La IA toma los lotes visibles y se pinta la acción sugerida con su justificación.
    private async void BtnIA_Click(object sender, EventArgs e)
    {
        // Falls back to the full data when the grid is not bound to a list.
        var lista = _grid.DataSource as List<LoteCaducidadDetalle> ?? _data;
        if (lista.Count == 0)
        {
            XtraMessageBox.Show("No hay lotes por vencer para analizar.", "Sugerencias IA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Cancelling an earlier request makes its await end in OperationCanceledException, which
        // puts back that request's saved summary text.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _btnIA.Enabled = false;
        // The summary before the request is saved so the result can be appended to it, or the
        // summary restored on failure or cancellation.
        string textoPrev = _lblResumen.Text;
        _lblResumen.Text = "🤖 Analizando lotes por vencer con IA...";
        try
        {
            var bl = new IACaducidadService();
            ResultadoCaducidadIA resultado = await bl.RecomendarAsync(lista, _cts.Token);
            // If several recommendations share an IdLote, only the first is used. Rows without a
            // recommendation keep their previous AI values.
            Dictionary<int, RecomendacionCaducidadIA> porLote = resultado.Recomendaciones
                .GroupBy(r => r.IdLote).ToDictionary(g => g.Key, g => g.First());

            foreach (LoteCaducidadDetalle l in lista)
            {
                if (!porLote.TryGetValue(l.IdLote, out RecomendacionCaducidadIA r)) continue;
                // Example: Accion "PROMOCION", discount 15 and destination "Centro" give
                // "PROMOCION 15% → Centro". The action stays at the start of the text, which the
                // PROMOCION prefix checks depend on.
                l.AccionIA = r.Accion + (r.DescuentoSugeridoPct > 0 ? $" {r.DescuentoSugeridoPct:N0}%" : "")
                    + (string.IsNullOrWhiteSpace(r.AlmacenDestino) ? "" : $" → {r.AlmacenDestino}");
                l.DescuentoIaPct = r.DescuentoSugeridoPct;
                l.PerdidaEstimada = r.PerdidaEstimada;
                l.DetalleIA = r.Justificacion;
            }
            _gridView.RefreshData();
            // Offers are possible only when at least one row's action starts with PROMOCION
            // (case-insensitive) and has a discount above zero.
            _btnOfertas.Enabled = lista.Any(l =>
                l.AccionIA.StartsWith("PROMOCION", StringComparison.OrdinalIgnoreCase) && l.DescuentoIaPct > 0);

            // TuvoIA false means the suggestions came from the local heuristic instead of the
            // remote model.
            string origen = resultado.TuvoIA ? "IA (Claude)" : "heurística local (IA no configurada)";
            if (_veCostos)
            {
                // The estimated loss is summed over every visible row, including those that got no
                // recommendation this time.
                decimal total = lista.Sum(x => x.PerdidaEstimada);
                _lblResumen.Text = textoPrev + $"   |   🤖 {origen}: pérdida estimada {total:C2} si no se actúa";
            }
            else
                _lblResumen.Text = textoPrev + "   |   🤖 " + origen + ": sugerencias listas";
        }
        catch (OperationCanceledException) { _lblResumen.Text = textoPrev; }
        catch (Exception ex)
        {
            _lblResumen.Text = textoPrev;
            XtraMessageBox.Show("No se pudo obtener el análisis de IA: " + ex.Message,
                "Sugerencias IA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _btnIA.Enabled = true; }
    }

    // Convierte las promociones recomendadas en ofertas de verdad.
    private void BtnOfertas_Click(object sender, EventArgs e)
    {
        // Uses the same PROMOCION-and-positive-discount test that enabled the button.
        var origen = (_grid.DataSource as List<LoteCaducidadDetalle> ?? _data)
            .Where(l => l.AccionIA.StartsWith("PROMOCION", StringComparison.OrdinalIgnoreCase)
                        && l.DescuentoIaPct > 0).ToList();
        if (origen.Count == 0)
        {
            XtraMessageBox.Show("No hay promociones recomendadas. Use primero «🤖 Sugerencias IA».",
                "Ofertas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // If the permission is denied, the method returns without creating anything.
        if (!Security.RoleGuard.RequirePermissionSalvoEstricta(this, "FUNC_CFG_PRECIOS", "Crear ofertas desde el Tablero de Caducidades"))
            return;

        // Only the date is passed to the planner; the time of day is dropped.
        var hoy = Configuracion.HorarioSistema.Ahora().Date;
        // Una oferta por promoción y por grupo de almacenes donde están esos mismos lotes.
        var planOfertas = Core.Inventario.OfertaCaducidadPlan.Planear(
            origen.Select(l => new Core.Inventario.LoteParaOferta(l.IdArticulo, l.Nombre,
                l.IdAlmacen, l.DescuentoIaPct, l.FechaCaducidad)), hoy);
        // Up to ten article names are listed. For example, 13 names without a store show ten names
        // plus "y 3 más".
        string aviso = planOfertas.SinAlmacen.Count == 0 ? ""
            : "\n\nNo se sabe en qué almacén están algunos lotes de: " + string.Join(", ",
                planOfertas.SinAlmacen.Take(10)) + (planOfertas.SinAlmacen.Count > 10
                    ? $" y {planOfertas.SinAlmacen.Count - 10} más" : "") +
                ". Esos lotes no generan oferta: asígneles su almacén en " +
                "«Lotes y Caducidades» o cree la oferta a mano.";
        if (planOfertas.Ofertas.Count == 0)
        {
            XtraMessageBox.Show("No se puede crear ninguna oferta: no se sabe en qué almacén " +
                "están los lotes recomendados." + aviso, "Aplicar ofertas recomendadas",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Maps store id to store name using the first row seen for each id. Rows without an
        // IdAlmacen are skipped. ListaAlmacenes shows "almacén 7" when a name is missing or empty.
        var nombresAlmacen = _data.Where(d => d.IdAlmacen.HasValue)
            .GroupBy(d => d.IdAlmacen!.Value).ToDictionary(g => g.Key, g => g.First().Almacen);
        // Los IDs de almacén no le dicen nada a quien revisa las ofertas recién creadas.
        string ListaAlmacenes(IEnumerable<int> ids) => string.Join(", ", ids.Select(a =>
            nombresAlmacen.TryGetValue(a, out string n) && n.Length > 0 ? n : "almacén " + a));
        // Any answer other than Yes cancels before any offer is created.
        if (XtraMessageBox.Show("Se darán de alta " + planOfertas.Ofertas.Count + " oferta(s) con " +
            "los descuentos recomendados por la IA, vigentes hasta la caducidad de cada artículo " +
            "y SOLO en los almacenes donde están esos lotes; en los demás el precio no cambia." +
            aviso + "\n\n¿Continuar?", "Aplicar ofertas recomendadas",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        int creadas = 0;
        var fallos = new List<string>();
        // The current user is read once and used for every offer.
        var usuario = Precios.AlcancePromocionesRepo.UsuarioActual();
        try
        {
            Cursor = Cursors.WaitCursor;
            foreach (var p in planOfertas.Ofertas)
            {
                // Long names are cut to 40 characters. For example, with a 20% discount the name
                // is "Caducidad: " plus the first 40 characters plus " 20% (IA)".
                string nombreOferta = "Caducidad: " + Trunc(p.Nombre, 40) + $" {p.DescuentoPct:N0}% (IA)";
                string motivo = $"Oferta «{nombreOferta}» de {p.DescuentoPct:N0}% del " +
                    $"{p.Inicio:dd/MM/yyyy} al {p.Fin:dd/MM/yyyy}, solo en {ListaAlmacenes(p.Almacenes)}, " +
                    "creada desde el Tablero de Caducidades (sugerencia de la IA).";
                // Each offer has its own try block, so one failure does not stop the rest.
                try
                {
                    Precios.OfertasService.CrearOfertaCaducidad(
                        nombreOferta, p.DescuentoPct, p.Inicio, p.Fin, p.IdArticulo,
                        p.Almacenes, motivo, usuario);
                    creadas++;
                }
                // Tope de descuento o tienda fuera del alcance: un artículo menos, no todo.
                catch (Precios.PromocionNegadaException pn) { fallos.Add(Trunc(p.Nombre, 40) + ": " + pn.Message); }
                catch (Exception ex)
                {
                    // Unexpected errors are logged with a folio, and the folio is shown next to
                    // the article name.
                    string folio = Diagnostico.ErroresUi.Registrar(
                        "FrmTableroCaducidad.Ofertas", ex, $"artículo {p.IdArticulo}");
                    fallos.Add(Trunc(p.Nombre, 40) + " (folio " + folio + ")");
                }
            }
        }
        finally { Cursor = Cursors.Default; }
        // Only the first ten failures are listed in the message.
        string encabezado = "Se crearon " + creadas + " oferta(s), cada una solo en los almacenes " +
            "de sus lotes. Puede verlas o cambiarlas en " +
            "Precios → Ofertas y promociones → Ofertas.";
        if (fallos.Count > 0)
            encabezado += "\n\nNo se pudieron crear (no quedó nada a medias):\n• " + string.Join("\n• ", fallos.Take(10));
        XtraMessageBox.Show(encabezado, "Ofertas", MessageBoxButtons.OK,
            fallos.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        // Disabled only after at least one offer is created. If every offer failed, the button
        // stays enabled so the user can retry.
        if (creadas > 0) _btnOfertas.Enabled = false;
    }

    /// <summary>
    /// A null string becomes empty, a string of n characters or fewer is returned unchanged, and a
    /// longer one is cut to its first n characters.
    /// </summary>
    private static string Trunc(string s, int n)
        => string.IsNullOrEmpty(s) || s.Length <= n ? s ?? "" : s[..n];

    protected override void Dispose(bool disposing)
    {
        // Cancels any AI request still running before the form's controls are released.
        if (disposing) { _cts?.Cancel(); _cts?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the controls. Docked controls are added in reverse order: the grid goes first so it
    /// fills the remaining space, and the last panel added sits at the very top. On screen the
    /// order is the filter bar, then the summary, then the notice, then the grid.
    /// </summary>
    private void InitializeComponent()
    {
        _pnlTop = new PanelControl();
        _lblDias = new LabelControl();
        _spnDias = new SpinEdit();
        _lblAlmacen = new LabelControl();
        _cboAlmacen = new ComboBoxEdit();
        _lblMarca = new LabelControl();
        _cboMarca = new ComboBoxEdit();
        _lblProv = new LabelControl();
        _cboProv = new ComboBoxEdit();
        _btnRefrescar = new SimpleButton();
        _btnIA = new SimpleButton();

        _pnlResumen = new PanelControl();
        _lblResumen = new LabelControl();
        _btnOfertas = new SimpleButton();
        _lblAvisoFranquicia = new LabelControl();

        _grid = new GridControl();
        _gridView = new GridView();

        Text = "Tablero de Caducidades  ⏳";
        Width = 1180;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 520);

        SuspendLayout();

        _pnlTop.Dock = DockStyle.Top;
        _pnlTop.Height = 46;
        _pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        _pnlTop.Padding = new Padding(8, 8, 8, 4);

        _lblDias.Text = "Vencen en (días):";
        _lblDias.Location = new Point(8, 14);
        _lblDias.AutoSizeMode = LabelAutoSizeMode.None;
        _lblDias.Width = 105;

        _spnDias.Location = new Point(116, 10);
        _spnDias.Width = 70;
        _spnDias.Properties.IsFloatValue = false;
        _spnDias.Properties.MinValue = 1;
        _spnDias.Properties.MaxValue = 3650;
        _spnDias.EditValue = 90;

        _lblAlmacen.Text = "Almacén:";
        _lblAlmacen.Location = new Point(200, 14);
        _lblAlmacen.AutoSizeMode = LabelAutoSizeMode.None;
        _lblAlmacen.Width = 55;

        _cboAlmacen.Location = new Point(258, 10);
        _cboAlmacen.Width = 150;
        _cboAlmacen.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;

        _lblMarca.Text = "Marca:";
        _lblMarca.Location = new Point(420, 14);
        _lblMarca.AutoSizeMode = LabelAutoSizeMode.None;
        _lblMarca.Width = 45;

        _cboMarca.Location = new Point(468, 10);
        _cboMarca.Width = 150;
        _cboMarca.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;

        _lblProv.Text = "Proveedor:";
        _lblProv.Location = new Point(630, 14);
        _lblProv.AutoSizeMode = LabelAutoSizeMode.None;
        _lblProv.Width = 65;

        _cboProv.Location = new Point(698, 10);
        _cboProv.Width = 160;
        _cboProv.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;

        _btnRefrescar.Text = "🔄 Actualizar";
        _btnRefrescar.Location = new Point(872, 8);
        _btnRefrescar.Size = new Size(110, 30);

        _btnIA.Text = "🤖 Sugerencias IA";
        _btnIA.Location = new Point(990, 8);
        _btnIA.Size = new Size(150, 30);
        _btnIA.Appearance.BackColor = Color.FromArgb(0, 90, 160);
        _btnIA.Appearance.ForeColor = Color.White;
        _btnIA.Appearance.Options.UseBackColor = true;
        _btnIA.Appearance.Options.UseForeColor = true;
        _btnIA.Click += BtnIA_Click;

        _pnlTop.Controls.AddRange([_lblDias, _spnDias, _lblAlmacen, _cboAlmacen,
            _lblMarca, _cboMarca, _lblProv, _cboProv, _btnRefrescar, _btnIA]);

        _pnlResumen.Dock = DockStyle.Top;
        _pnlResumen.Height = 38;
        _pnlResumen.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        _pnlResumen.Padding = new Padding(10, 6, 8, 4);

        _lblResumen.Location = new Point(10, 9);
        _lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
        _lblResumen.Size = new Size(840, 20);
        _lblResumen.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);

        _btnOfertas.Text = "🏷\uFE0F Aplicar ofertas recomendadas";
        _btnOfertas.Size = new Size(230, 28);
        _btnOfertas.Enabled = false;
        _btnOfertas.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnOfertas.Appearance.BackColor = Color.FromArgb(200, 110, 0);
        _btnOfertas.Appearance.ForeColor = Color.White;
        _btnOfertas.Appearance.Options.UseBackColor = true;
        _btnOfertas.Appearance.Options.UseForeColor = true;
        _btnOfertas.Click += BtnOfertas_Click;

        _pnlResumen.Controls.Add(_lblResumen);
        _pnlResumen.Controls.Add(_btnOfertas);

        _lblAvisoFranquicia.Dock = DockStyle.Top;
        _lblAvisoFranquicia.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblAvisoFranquicia.Appearance.Options.UseTextOptions = true;
        _lblAvisoFranquicia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblAvisoFranquicia.Padding = new Padding(10, 8, 10, 8);
        _lblAvisoFranquicia.Visible = false;

        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _gridView;
        _grid.ViewCollection.Add(_gridView);

        _gridView.OptionsBehavior.Editable = false;
        _gridView.OptionsView.ShowGroupPanel = false;
        _gridView.OptionsView.ColumnAutoWidth = false;
        _gridView.RowStyle += GridView_RowStyle;

        _gridView.Columns.Clear();

        Controls.Add(_grid);
        Controls.Add(_lblAvisoFranquicia);
        Controls.Add(_pnlResumen);
        Controls.Add(_pnlTop);
        ResumeLayout();
    }

    /// <summary>
    /// VisibleIndex is set to the current column count so columns show in call order. A non-empty
    /// format such as "N2" or "C2" is applied as a numeric display format.
    /// </summary>
    private void AgregarColumna(string campo, string titulo, int ancho, string formato = "")
    {
        var col = new DevExpress.XtraGrid.Columns.GridColumn
        {
            FieldName = campo,
            Caption = titulo,
            Width = ancho,
            VisibleIndex = _gridView.Columns.Count
        };

        if (!string.IsNullOrEmpty(formato))
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = formato;
        }

        _gridView.Columns.Add(col);
    }
}
