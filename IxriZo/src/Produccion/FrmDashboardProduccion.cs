using System.Data;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Inventario;

namespace IxriZo.Produccion;

/// <summary>
/// Dashboard ejecutivo de Producción. Tarjetas: órdenes terminadas, unidades producidas, costo
/// total, costo unitario promedio, % de merma y el desglose material / mano de obra / indirectos;
/// dos tablas: la merma por causa y los productos terminados de mayor costo.
///
/// El alcance de franquicia se aplica aquí: el formulario arma el candado de tiendas y se lo pasa
/// al servicio en cada consulta.
///
/// El candado de costos es de columna: sin el permiso, el costo total, los desgloses y el costo
/// unitario se pintan con un guion. El % de merma y la tabla de merma no llevan costos y no se
/// ocultan: son porcentajes y unidades.
/// </summary>
public sealed partial class FrmDashboardProduccion : DevExpress.XtraEditors.XtraForm
{
    private const string Titulo = "Dashboard ejecutivo";
    private const string TextoConsultar = "Consultar";

    public FrmDashboardProduccion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Arranca en el último mes hasta hoy. HorarioSistema.Ahora(), porque el «hoy» del sistema
        // vive en su horario y no en el de este PC.
        var hoy = Configuracion.HorarioSistema.Ahora().Date;
        // AddMonths clamps to the end of the month: from March 31 it starts on the last day of
        // February.
        dtDesde.EditValue = hoy.AddMonths(-1);
        dtHasta.EditValue = hoy;

        // The cards wrap controls built in InitializeComponent, so they must be created after it
        // and before Vaciar, which paints all eight.
        _tOrdenes = new Tarjeta(pnlOrdenes, lblOrdenesValor);
        _tUnidades = new Tarjeta(pnlUnidades, lblUnidadesValor);
        _tCostoTotal = new Tarjeta(pnlCostoTotal, lblCostoTotalValor);
        _tCostoUnitario = new Tarjeta(pnlCostoUnitario, lblCostoUnitarioValor);
        _tMerma = new Tarjeta(pnlMerma, lblMermaValor);
        _tMaterial = new Tarjeta(pnlMaterial, lblMaterialValor);
        _tManoObra = new Tarjeta(pnlManoObra, lblManoObraValor);
        _tIndirectos = new Tarjeta(pnlIndirectos, lblIndirectosValor);

        Vaciar();

        // Apretada, la ventana se desplaza en vez de cortar la botonera.
        IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 200);
    }

    // ------------------------------------------------------------------
    //  Tarjetas
    // ------------------------------------------------------------------

    private Tarjeta _tOrdenes = null!;
    private Tarjeta _tUnidades = null!;
    private Tarjeta _tCostoTotal = null!;
    private Tarjeta _tCostoUnitario = null!;
    private Tarjeta _tMerma = null!;
    private Tarjeta _tMaterial = null!;
    private Tarjeta _tManoObra = null!;
    private Tarjeta _tIndirectos = null!;

    /// <summary>
    /// Vaciar walks this list. A new card must be added here as well, or it keeps the previous
    /// period's figure after a failure.
    /// </summary>
    private Tarjeta[] Tarjetas() => new[]
    {
        _tOrdenes, _tUnidades, _tCostoTotal, _tCostoUnitario, _tMerma, _tMaterial, _tManoObra, _tIndirectos,
    };

    /// <summary>Pinta una tarjeta con su valor y su color semántico.</summary>
    private sealed class Tarjeta
    {
        public Tarjeta(
            DevExpress.XtraEditors.PanelControl panel,
            DevExpress.XtraEditors.LabelControl valor)
        {
            Panel = panel;
            Valor = valor;
        }

        public DevExpress.XtraEditors.PanelControl Panel { get; }
        public DevExpress.XtraEditors.LabelControl Valor { get; }

        /// <summary>
        /// Without UseBackColor the panel ignores Appearance.BackColor and keeps its skin color.
        /// </summary>
        public void Pintar(string valor, System.Drawing.Color color)
        {
            Valor.Text = valor;
            Panel.Appearance.BackColor = color;
            Panel.Appearance.Options.UseBackColor = true;
        }
    }

    /// <summary>
    /// El estado de las tarjetas cuando no hay nada que enseñar: un guion sobre el gris neutro
    /// (<see cref="IxriZo.Helpers.ColorSemantico.Neutro"/>) y nunca un cero rojo. Lo usan el
    /// inicio del formulario y cada consulta que falla: las cifras de la pasada anterior no son
    /// de este periodo.
    /// </summary>
    private void Vaciar()
    {
        foreach (var tarjeta in Tarjetas())
            tarjeta.Pintar("—", Helpers.ColorSemantico.Neutro);
    }

    // ------------------------------------------------------------------
    //  Tablas
    // ------------------------------------------------------------------

    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    /// <summary>
    /// Da texto legible a los encabezados de las columnas autogeneradas: «Órdenes» se lee mejor
    /// que «Ordenes» y «Costo total» que «CostoTotal».
    /// </summary>
    private void gridMerma_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
    {
        Encabezado(gridMerma, "Ordenes", "Órdenes");
        Encabezado(gridMerma, "UnidadesMerma", "Unidades de merma");
    }

    private void gridTop_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
    {
        Encabezado(gridTop, "Ordenes", "Órdenes");
        Encabezado(gridTop, "CostoTotal", "Costo total");

        // Without the cost permission the service may return no CostoTotal column, hence the null
        // check.
        var costo = gridTop.Columns["CostoTotal"];
        if (costo != null)
        {
            costo.DefaultCellStyle.Format = "$#,##0.00";
            costo.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
    }

    private static void Encabezado(DataGridView grid, string columna, string texto)
    {
        var datos = grid.Columns[columna]; // columnas autogeneradas: el encabezado es su Name
        if (datos != null)
            datos.HeaderText = texto;
    }

    // ------------------------------------------------------------------
    //  Consulta
    // ------------------------------------------------------------------

    private bool _consultando;

    /// <summary>Lo que devuelve una consulta: los KPIs, las dos tablas y si se ven costos.</summary>
    private sealed record Lectura(
        ProduccionDashboardService.Kpis Kpis,
        DataTable Merma,
        DataTable Top,
        bool VerCostos);

    private async void Consultar()
    {
        // Re-entry guard: a second click or Enter while the first query is still awaiting returns
        // here, even before the button is disabled below.
        if (_consultando)
            return;

        // Los dos extremos del rango: si alguno no es una fecha (campo vacío), se avisa y se
        // sale, nunca un cast que tumba el formulario.
        if (!(dtDesde.EditValue is DateTime desde && dtHasta.EditValue is DateTime hasta))
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                this,
                "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (hasta.Date < desde.Date)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                this,
                "La fecha «Hasta» es anterior a la fecha «Desde». " +
                "Corrija el periodo y vuelva a presionar Consultar.",
                Titulo,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Only the date parts go on. Desde equal to Hasta is a valid one-day period.
        DateTime d = desde.Date;
        DateTime h = hasta.Date;

        // The store lock and the cost permission are read once, on the UI thread, before Task.Run.
        // All three queries use the same lock, and VerCostos travels with the result, so painting
        // follows the permission the service actually used.
        string candado = FranquiciaReportGuard.ClausulaTiendaIn("o.IdTienda");
        bool verCostos = CostosVisibles.Permitido();

        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        lblEstado.Text = "Consultando…";
        UseWaitCursor = true;

        try
        {
            // Una sola pasada a la base, fuera del hilo de UI: los KPIs y las dos tablas.
            Lectura lectura = await Task.Run(() => new Lectura(
                ProduccionDashboardService.ObtenerKpis(
                    d, h, candado, verCostos),
                ProduccionDashboardService.MermaPorCausa(d, h, candado),
                ProduccionDashboardService.TopProductos(d, h, candado, verCostos, 10),
                verCostos));

            // Si el form se cerró mientras, no se toca nada sobre él.
            if (IsDisposed)
                return;

            Pintar(lectura, d, h);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
                return;

            // Sin dejar las cifras de la consulta anterior: esas no son de este periodo. El folio
            // permite al soporte localizar el error registrado.
            LimpiarResultado();
            // ErroresUi.Mostrar returns the folio, and the status label repeats it after the
            // dialog closes.
            string folio = ErroresUi.Mostrar(
                this,
                $"{nameof(FrmDashboardProduccion)}.{nameof(Consultar)}",
                "No se pudieron consultar los indicadores de producción del periodo.",
                ex,
                $"desde {d:yyyy-MM-dd} hasta {h:yyyy-MM-dd}");

            lblEstado.Text =
                $"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.";
        }
        finally
        {
            // The flag is cleared even when the form is gone, so the guard never stays stuck.
            _consultando = false;
            // Si el form ya se cerró, no hay nada que restaurar.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Deja las tarjetas con el guion y las dos tablas sin datos. Lo usa un fallo de «Consultar»,
    /// para no juzgar con cifras que ya no son de este periodo.
    /// </summary>
    private void LimpiarResultado()
    {
        Vaciar();
        gridMerma.DataSource = null;
        gridTop.DataSource = null;
    }

    /// <summary>
    /// Pinta el resultado. El color de la merma: verde (<see cref="Helpers.ColorSemantico.Bueno"/>)
    /// si no hubo pérdida en el periodo, rojo (<see cref="Helpers.ColorSemantico.Malo"/>) si se
    /// produjo menos de lo planeado. <c>0</c> también es bueno: no hay merma que reportar.
    /// </summary>
    private void Pintar(Lectura l, DateTime desde, DateTime hasta)
    {
        var k = l.Kpis;
        // "Something to show" depends on finished orders, not on units. With orders but 0 units,
        // every card is still painted except the unit cost.
        bool hay = k.OrdenesTerminadas > 0;
        // Sin unidades producidas no hay costo unitario que mostrar.
        bool divisable = k.UnidadesProducidas > 0m;

        _tOrdenes.Pintar(k.OrdenesTerminadas.ToString("#,##0"), Helpers.ColorSemantico.Neutro);
        _tUnidades.Pintar(k.UnidadesProducidas.ToString("#,##0.###"), Helpers.ColorSemantico.Neutro);

        // Las cifras de pesos: sin el permiso de ver costos van con guion.
        bool verCostos = l.VerCostos;
        _tCostoTotal.Pintar(verCostos ? Pesos(k.CostoTotal) : "—",
            Helpers.ColorSemantico.Neutro);
        _tCostoUnitario.Pintar(verCostos && divisable
                ? Pesos(k.CostoUnitarioProm)
                : "—",
            Helpers.ColorSemantico.Neutro);
        _tMaterial.Pintar(verCostos ? Pesos(k.CostoMaterial) : "—",
            Helpers.ColorSemantico.Neutro);
        _tManoObra.Pintar(verCostos ? Pesos(k.CostoMO) : "—",
            Helpers.ColorSemantico.Neutro);
        _tIndirectos.Pintar(verCostos ? Pesos(k.CostoIndirecto) : "—",
            Helpers.ColorSemantico.Neutro);

        // Con 0 terminadas, el guion sobre gris neutro y no un cero pintado.
        if (hay)
        {
            _tMerma.Pintar(
                k.MermaPct.ToString("#,##0.00' %'"),
                k.MermaPct > 0m ? Helpers.ColorSemantico.Malo : Helpers.ColorSemantico.Bueno);
        }
        else
        {
            _tMerma.Pintar("—", Helpers.ColorSemantico.Neutro);
        }

        // Las tablas: una tabla de merma sin columnas no se enlaza.
        gridMerma.DataSource = l.Merma.Columns.Count > 0 ? l.Merma : null;
        // The top table is bound as it comes, even when it has no columns. Only merma is checked
        // for that.
        gridTop.DataSource = l.Top;

        // Orders without an application date are counted apart. They appear in both status
        // messages, including the one for an empty period.
        string detalle = k.TerminadasSinFecha > 0
            ? $"   ·   {k.TerminadasSinFecha:n0} orden(es) terminada(s) sin fecha de aplicación " +
              "no entran en ningún periodo."
            : "";

        if (!hay)
        {
            lblEstado.Text =
                "No hay órdenes terminadas en el periodo elegido." + detalle;
            return;
        }

        // La explicación del color en el estado, y el aviso cuando los costos no se enseñan.
        string explicacion = k.MermaPct > 0m
            ? "La merma va en rojo: se produjo menos de lo planeado."
            : "La merma va en verde: se produjo lo planeado o más.";
        // When costs are hidden, the status says so, so the dashes are not read as missing data.
        string aviso = l.VerCostos
            ? ""
            : "   ·   Los costos no se enseñan: su usuario no tiene el permiso de ver costos.";

        lblEstado.Text =
            $"{k.OrdenesTerminadas:n0} orden(es) terminada(s) del " +
            $"{desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.   ·   {explicacion}" + aviso + detalle;
    }

    /// <summary>
    /// A literal "$" with the current culture's group and decimal separators, for example 1234.5m
    /// gives "$1,234.50" under a culture that uses "," and ".".
    /// </summary>
    private static string Pesos(decimal valor) => valor.ToString("$#,##0.00");
}
