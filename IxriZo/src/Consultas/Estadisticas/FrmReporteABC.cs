// IxriZo — Productos que más dejan: clasificación ABC del revisor (Pareto 80-95-100).
//
// Muestra los artículos vendidos en el periodo clasificados A/B/C según el criterio
// elegido (ventas, utilidad o margen), para decidir qué comprar más y de cuáles
// eliminar existencias. A = los más importantes, B = el 80 % real-ish,
// C = el último 5 %. Es una lectura solo de SQL (llamada directa, noBaseDatosProcesada):
// se arma aquí la consulta con EstadisticasSchemaHelper.Build(cnn) y los filtros
// opcionales según las columnas que el esquema reporte disponibles; toda la SQL
// del cálculo vive en ReporteAbcSql (la arma el helper puro).

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Estadisticas;

public sealed partial class FrmReporteABC : XtraForm
{
    /// <summary>Los artículos ordenados por el criterio, cada uno con su clase y sus porcentajes.</summary>
    private DataTable _dt = new();

    private const string Titulo = "Productos que más dejan (ABC)";
    private const string TextoConsultar = "Consultar";
    private const string TextoInstruccion = "Elija el periodo y los filtros, y presione Consultar.";

    /// <summary>Formato monetario de los costos unitarios: 4 decimales (ej. $14.1370). Los costos del Revisor (ultimo / promedio / PEPS) se calculan y se muestran con ese detalle en todo el Revisor; el total de ventas y la utilidad siguen a 2 decimales.</summary>
    private const string FormatoCostoUnitario = "$#,##0.0000";

    /// <summary>
    /// Se enseña la vista enriquecida de piezas vendidas cuando existe y sus dos columnas:
    /// el cálculo de la clase, el % acumulado y la cobertura descuentan las piezas
    /// que se vendieron como parte de un combo, y la fecha de última venta las incluye.
    /// El resto del reporte no cambia; la nota del pie aclara la diferencia.
    /// Se decide al construir la consulta ( _conVistaPiezas refleja lo que realmente corrió).
    /// </summary>
    private bool _conVistaPiezas;

    /// <summary>Umbrales del corte ABC de esta consulta (default 80/95), para las líneas de límite de la gráfica.</summary>
    private decimal _umbralAUsado = 80m;
    private decimal _umbralBUsado = 95m;

    /// <summary>
    /// Los catálogos de los filtros se leen en segundo plano y en una conexión propia:
    /// si el servidor tarda en responder, la ventana sigue respondiendo. Hasta que la
    /// lista llega, los filtros van vacíos y el resumen lo dice. _consultando impide
    /// dos consultas a la vez (un clic en Consultar mientras la otra sigue abierta) y
    /// _lecturaSubfamilias descarta la carga de subfamilias que el usuario ya superó
    /// con otra familia elegida.
    /// </summary>
    private bool _consultando;
    private int _lecturaSubfamilias;

    private bool _veCostos;

    public FrmReporteABC()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Periodo por defecto: del 1° del mes en curso a hoy (hora del sistema operativo).
        var hoy = Configuracion.HorarioSistema.Ahora().Date;
        // The default period runs from the first of the current month through today.
        dtpDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        dtpHasta.EditValue = hoy;
        spnUmbralA.EditValue = 80m;
        spnUmbralB.EditValue = 95m;
        TemaTouch.AccionPrincipal(btnConsultar);
        Estado(TextoInstruccion);
        gridControl.ForceInitialize();

        // Con poco espacio, las gráficas se acotan para dejar lugar a la tabla; se
        // recalcula al mostrar y al redimensionar, y nunca baja de una altura legible.
        Resize += (_, _) => AcotarGraficas();
        Shown += (_, _) => AcotarGraficas();

        // Con una resolución de menos de Full HD la franja de filtros no cabe entera:
        // se envuelven en filas del mismo ancho y el formulario se recorre en vez de
        // salirse de la pantalla (ventana de este mismo módulo).
        UiReflujo.ScrollCuandoNoCabe(this);
    }

    private void AcotarGraficas()
    {
        // The chart strip takes 42 % of the client height, never less than 150 and never more than
        // 300. At 781 px the value is 328, capped to 300. At 380 px it is 159. At 300 px it is
        // 126, raised to 150.
        var alto = Math.Max(150, (int)(ClientSize.Height * 0.42));
        var maximo = Math.Min(300, alto);
        if (tabGraficas.Height != maximo)
            tabGraficas.Height = maximo;
    }

    private async void FrmReporteABC_Load(object? sender, EventArgs e)
    {
        AplicarPermisoCostos();
        btnConsultar.Enabled = false;
        Estado("Cargando las listas de los filtros…");
        try
        {
            var c = await Task.Run(LeerCatalogos);
            // The form can be closed while the catalogs load in the background. Touching its
            // controls after that would fail.
            if (IsDisposed) return;

            // Franquicias (capa pura): dentro de una tienda la lista
            // de tiendas se acota a su propia fila; la matriz de las cadenas
            // sigue con todas y el filtro incremental soporta marcas masivas.
            if (c.Tiendas != null)
                Franquicias.FranquiciaReportGuard.FiltrarCatalogoTiendas(c.Tiendas, "Id");
            if (c.Almacenes != null)
                Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(c.Almacenes, "Id");
            if (c.Tiendas != null)
            {
                lkpTienda.Properties.DataSource = c.Tiendas;
                FiltroTiendas.HabilitarMemoria(lkpTienda);
            }
            Asignar(lkpCaja, c.Cajas);
            Asignar(lkpCajero, c.Cajeros);
            tlpCeldaVendedor.Visible = c.HayVendedor;
            if (c.HayVendedor) Asignar(lkpVendedor, c.Vendedores);
            Asignar(lkpAlmacen, c.Almacenes);
            Asignar(lkpCategoria, c.Categorias);
            Asignar(lkpFamilia, c.Familias);
            Asignar(lkpSubfamilia, c.Subfamilias);

            if (c.Fallas.Count == 0)
            {
                Estado(TextoInstruccion);
                return;
            }

            // Un catálogo que no cargó no bloquea el reporte: queda el selector en blanco.
            var nombres = string.Join(", ", c.Fallas.Select(x => x.Nombre));
            var folio = ErroresUi.Mostrar(this, "FrmReporteABC.Load",
                $"No se pudieron cargar estas listas de los filtros: {nombres}.",
                c.Fallas[0].Error,
                string.Join(" | ", c.Fallas.Select(x => $"{x.Nombre}: {x.Error.Message}")));
            Estado($"No se pudieron cargar estas listas de los filtros: {nombres} (folio {folio}). " +
                $"Puede consultar sin acotar por ellas, o cerrar la ventana y volver a abrirla.",
                ColorSemantico.Neutro);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            var folio = ErroresUi.Mostrar(this, "FrmReporteABC.Load",
                "No se pudieron cargar las listas de los filtros (tiendas, cajas, vendedores, almacenes, " +
                "categorías, familias y subfamilias).",
                ex);
            Estado($"No se pudieron cargar las listas de los filtros (folio {folio}). " +
                "Puede consultar sin acotar por ellas, o cerrar la ventana y volver a abrirla.",
                ColorSemantico.Neutro);
        }
        finally
        {
            // Consultar stays disabled until the catalogs have finished loading or failed, so the
            // first query never runs against half-empty filters.
            if (!IsDisposed) btnConsultar.Enabled = true;
        }
    }

    /// <summary>
    /// Lee los catálogos de los filtros en una conexión propia. Cada catálogo aparte:
    /// si una tabla no carga, no se pierde la consulta completa — la lista queda vacía
    /// y el resumen lo dice.
    /// </summary>
    private static CatalogosFiltro LeerCatalogos()
    {
        var c = new CatalogosFiltro();
        using var cnn = SqlConnectionFactory.OpenNew();
        var schema = EstadisticasSchemaHelper.Build(cnn);
        c.Tiendas = Lista(cnn, c, "tiendas",
            $"SELECT [{schema.TiendasIdCol}] AS Id, [{schema.TiendasNombreCol}] AS Nombre FROM [{schema.TiendasTable}] ORDER BY 2");
        c.Cajas = Lista(cnn, c, "cajas",
            $"SELECT [{schema.CajasIdCol}]   AS Id, [{schema.CajasNombreCol}]   AS Nombre FROM [{schema.CajasTable}]   ORDER BY 2");
        c.Cajeros = Lista(cnn, c, "cajeros",
            $"SELECT [{schema.UsuariosIdCol}] AS Id, [{schema.UsuariosNombreCol}] AS Nombre FROM [{schema.UsuariosTable}] ORDER BY 2");
        // The seller filter exists only when the schema has both the sales column and the sellers
        // table. Otherwise its cell is hidden.
        c.HayVendedor = !string.IsNullOrEmpty(schema.VentasVendedorIdCol) && !string.IsNullOrEmpty(schema.VendedoresTable);
        if (c.HayVendedor)
            c.Vendedores = Lista(cnn, c, "vendedores",
                $"SELECT [{schema.VendedoresIdCol}] AS Id, [{schema.VendedoresNombreCol}] AS Nombre FROM [{schema.VendedoresTable}] ORDER BY 2");
        c.Almacenes = Lista(cnn, c, "almacenes",
            $"SELECT [{schema.AlmacenesIdCol}] AS Id, [{schema.AlmacenesNombreCol}] AS Nombre FROM [{schema.AlmacenesTable}] ORDER BY 2");
        c.Categorias = Lista(cnn, c, "categorías",
            $"SELECT [{schema.CategoriasIdCol}]  AS Id, [{schema.CategoriasDescripcionCol}]  AS Nombre FROM [{schema.CategoriasTable}]  ORDER BY 2");
        c.Familias = Lista(cnn, c, "familias",
            $"SELECT [{schema.FamiliasIdCol}]    AS Id, [{schema.FamiliasDescripcionCol}]    AS Nombre FROM [{schema.FamiliasTable}]    ORDER BY 2");
        c.Subfamilias = Lista(cnn, c, "subfamilias",
            $"SELECT [{schema.SubfamiliasIdCol}] AS Id, [{schema.SubfamiliasDescripcionCol}] AS Nombre FROM [{schema.SubfamiliasTable}] ORDER BY 2");
        return c;
    }

    private static DataTable? Lista(SqlConnection cnn, CatalogosFiltro c, string nombre, string sql)
    {
        try
        {
            var dt = new DataTable();
            using var da = new SqlDataAdapter(sql, cnn);
            da.Fill(dt);
            return dt;
        }
        catch (Exception ex)
        {
            // A failing catalog is recorded and returns null. The other catalogs still load on the
            // same connection.
            c.Fallas.Add((nombre, ex));
            return null;
        }
    }

    private static void Asignar(LookUpEdit lkp, DataTable? dt)
    {
        // A null table means the catalog failed. The lookup keeps its previous source and stays
        // blank.
        if (dt == null) return;
        lkp.Properties.DataSource = dt;
        lkp.EditValue = null;
    }

    /// <summary>
    /// Al elegir una familia, la lista de subfamilias lee SQL y se hace fuera del UI
    /// thread: seguir a mano descarta una lectura que ya no corresponde (el usuario
    /// eligió otra familia antes de que volviera) y avisa si la carga falla, en vez de
    /// tragar la excepción en un async void.
    /// </summary>
    private async void lkpFamilia_EditValueChanged(object? sender, EventArgs e)
    {
        var idFam = lkpFamilia.EditValue;
        // Each family change takes a new ticket number. Only the load whose ticket is still the
        // latest may write the subfamily list, so a slow earlier read never overwrites a newer
        // one.
        var lectura = ++_lecturaSubfamilias;
        lkpSubfamilia.EditValue = null;
        try
        {
            var dt = await Task.Run(() => LeerSubfamilias(idFam));
            // The form may have closed, or another family may have been chosen, while the read was
            // running. In either case the result is dropped.
            if (IsDisposed || lectura != _lecturaSubfamilias) return;
            lkpSubfamilia.Properties.DataSource = dt;
            lkpSubfamilia.EditValue = null;
        }
        catch (Exception ex)
        {
            // A failure from a load that was already superseded is ignored too, so it does not
            // clear the list that a newer load filled.
            if (IsDisposed || lectura != _lecturaSubfamilias) return;
            lkpSubfamilia.Properties.DataSource = null;
            lkpSubfamilia.EditValue = null;
            ErroresUi.Mostrar(this, "FrmReporteABC.Subfamilias",
                "No se pudieron cargar las subfamilias de la familia elegida. La consulta no se acotará por " +
                "subfamilia hasta que vuelva a elegir la familia y la lista se cargue.",
                ex,
                $"IdFamilia={idFam}");
        }
    }

    private static DataTable LeerSubfamilias(object? idFam)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var schema = EstadisticasSchemaHelper.Build(cnn);
        // A null or DBNull family lists every subfamily, and the family parameter is left out.
        var filtrada = idFam != null && idFam != DBNull.Value;
        var sql = filtrada
            ? $"SELECT [{schema.SubfamiliasIdCol}] AS Id, [{schema.SubfamiliasDescripcionCol}] AS Nombre FROM [{schema.SubfamiliasTable}] WHERE IdFamilia = @IdFam ORDER BY 2"
            : $"SELECT [{schema.SubfamiliasIdCol}] AS Id, [{schema.SubfamiliasDescripcionCol}] AS Nombre FROM [{schema.SubfamiliasTable}] ORDER BY 2";
        using var cmd = new SqlCommand(sql, cnn);
        if (filtrada) cmd.Parameters.AddWithValue("@IdFam", idFam!);
        return ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteABC));
    }

    private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

    private async void Consultar()
    {
        // This blocks a second query while one is still running. The flag is cleared in the
        // finally block.
        if (_consultando) return;

        if (dtpDesde.EditValue is not DateTime desde || dtpHasta.EditValue is not DateTime hasta)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var d0 = desde.Date;
        var d1 = hasta.Date;
        if (d1 < d0)
        {
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The filters are read on the UI thread before any await, so the background work never
        // touches controls. It also uses the values as they were at the moment of the click.
        var f = LeerFiltros(d0, d1);
        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        Estado("Consultando…");
        UseWaitCursor = true;

        try
        {
            var schema = await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                return EstadisticasSchemaHelper.Build(cnn);
            });
            if (IsDisposed) return;

            // When the store filter leaves nothing the user may see, the table is emptied and the
            // reason is shown instead of running the query.
            var sinTiendas = FiltroTiendas.Motivo(schema, lkpTienda);
            if (sinTiendas != Core.Franquicias.MotivoSinCifras.Ninguno)
            {
                Vaciar();
                Estado(Core.Franquicias.FranquiciaAlcance.Aviso(sinTiendas), ColorSemantico.Neutro);
                return;
            }

            var op = ArmarOpciones(schema, f);
            var (tabla, conVistaPiezas) = await Task.Run(() => Leer(schema, op, f));
            if (IsDisposed) return;

            // The thresholds and the view flag are stored only after a successful read. This keeps
            // the chart's limit lines and the footer note in step with the data actually shown.
            _umbralAUsado = f.UmbralA;
            _umbralBUsado = f.UmbralB;
            _conVistaPiezas = conVistaPiezas;
            // Cost columns are removed before binding, so the grid, the totals and the Excel
            // export never receive them without the permission.
            if (!_veCostos) QuitarColumnasDeCosto(tabla);
            _dt = tabla;
            gridControl.DataSource = _dt;
            AplicarColumnasGrid();
            ActualizarGraficas();
            ActualizarResumen();
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            Vaciar();
            var folio = ErroresUi.Mostrar(this, "FrmReporteABC.Consultar",
                "No se pudo consultar la clasificación ABC del periodo.",
                ex,
                $"desde {f.Desde:yyyy-MM-dd} hasta {f.Hasta:yyyy-MM-dd}, criterio {f.Criterio}, " +
                $"umbrales {f.UmbralA}/{f.UmbralB}");
            Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.",
                ColorSemantico.Neutro);
        }
        finally
        {
            // The flag is cleared even if the form was closed, so it never stays stuck as true.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Lee los filtros de la pantalla. Solo datos de la pantalla: la conexión se
    /// arma junto con la consulta, en Leer.
    /// </summary>
    private FiltrosAbc LeerFiltros(DateTime desde, DateTime hasta)
    {
        var criterio = cmbCriterio.Text;
        var umbralA = spnUmbralA.EditValue == null ? 80m : Convert.ToDecimal(spnUmbralA.EditValue);
        var umbralB = spnUmbralB.EditValue == null ? 95m : Convert.ToDecimal(spnUmbralB.EditValue);
        // The thresholds are forced into order so that A < B <= 99 always holds: A is clamped to
        // 1–98 first, and then B is raised to at least A + 1 and capped at 99. For example, A = 99
        // and B = 95 become A = 98 and B = 99, and A = 50 and B = 50 become A = 50 and B = 51.
        umbralA = Math.Min(98m, Math.Max(1m, umbralA));
        if (umbralB <= umbralA) umbralB = umbralA + 1m;
        umbralB = Math.Min(99m, umbralB);

        return new FiltrosAbc(desde, hasta, criterio, umbralA, umbralB,
            lkpCaja.EditValue, lkpCajero.EditValue, tlpCeldaVendedor.Visible ? lkpVendedor.EditValue : null,
            lkpAlmacen.EditValue, lkpCategoria.EditValue, lkpFamilia.EditValue, lkpSubfamilia.EditValue);
    }

    /// <summary>
    /// Arma lo que la consulta agrega sobre el esquema real: los filtros solo nombran
    /// las columnas que existen. La SQL en sí la arma ReporteAbcSql.Armar (con
    /// ReporteAbcSql.Resolver ya aplicado al llamarla).
    /// </summary>
    private AbcOpciones ArmarOpciones(EstadisticasSchemaHelper.SchemaMap schema, FiltrosAbc f)
    {
        // ConAlmacen goes to the SQL builder whether or not the sales table has a warehouse
        // column. The warehouse clause on sales is added only when both are true.
        bool conAlmacen = Tiene(f.Almacen);
        return new AbcOpciones
        {
            Criterio = f.Criterio,
            UmbralA = f.UmbralA,
            UmbralB = f.UmbralB,
            ConAlmacen = conAlmacen,
            FiltroTienda = FiltroTiendas.Clausula(schema, lkpTienda, "v"),
            FiltroCaja = FiltroId(schema.VentasCajaIdCol, "v", f.Caja, "@IdCaja"),
            FiltroVendedor = string.Join(" ", new[] {
                FiltroId(schema.VentasUsuarioIdCol, "v", f.Cajero, "@IdCajero"),
                FiltroId(schema.VentasVendedorIdCol, "v", f.Vendedor, "@IdVendedor"),
            }.Where(x => x.Length > 0)),
            FiltroAlmVentas = string.IsNullOrEmpty(schema.VentasAlmacenIdCol) || !conAlmacen
                ? "" : $"AND v.[{schema.VentasAlmacenIdCol}] = @IdAlmacen",
            FiltroCategoria = FiltroId(schema.ArticulosCategoriaIdCol, "a", f.Categoria, "@IdCategoria"),
            FiltroFamilia = FiltroId(schema.ArticulosFamiliaIdCol, "a", f.Familia, "@IdFamilia"),
            FiltroSubfam = FiltroId(schema.ArticulosSubfamiliaIdCol, "a", f.Subfamilia, "@IdSubfamilia"),
        };
    }

    /// <summary>
    /// Resuelve el motor en esta conexión propia, arma y ejecuta la consulta
    /// (todo fuera del hilo de la pantalla).
    /// </summary>
    private static ResultadoAbc Leer(EstadisticasSchemaHelper.SchemaMap schema, AbcOpciones opciones, FiltrosAbc f)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var esquema = ReporteAbcSql.Resolver(cnn, schema);
        // The parts-sold view is used only when it exists and the resolved schema supports it. The
        // returned flag records which path actually ran.
        bool conVistaPiezas = PiezasVendidasSql.UsarVista(cnn) && esquema.PuedeUsarVista;
        using var cmd = new SqlCommand(ReporteAbcSql.Armar(esquema, opciones, conVistaPiezas), cnn);
        // A long period with many items can take a while to classify, so the command gets 120
        // seconds.
        cmd.CommandTimeout = 120;
        cmd.Parameters.AddWithValue("@Desde", f.Desde);
        cmd.Parameters.AddWithValue("@Hasta", f.Hasta);
        AgregarParametroSiTiene(cmd, f.Caja, "@IdCaja", schema.VentasCajaIdCol);
        AgregarParametroSiTiene(cmd, f.Cajero, "@IdCajero", schema.VentasUsuarioIdCol);
        AgregarParametroSiTiene(cmd, f.Vendedor, "@IdVendedor", schema.VentasVendedorIdCol);
        AgregarParametroSiTiene(cmd, f.Categoria, "@IdCategoria", schema.ArticulosCategoriaIdCol);
        AgregarParametroSiTiene(cmd, f.Familia, "@IdFamilia", schema.ArticulosFamiliaIdCol);
        AgregarParametroSiTiene(cmd, f.Subfamilia, "@IdSubfamilia", schema.ArticulosSubfamiliaIdCol);
        // The warehouse parameter is added whenever a warehouse is chosen, because ConAlmacen
        // reaches the SQL independently of the sales column.
        if (Tiene(f.Almacen)) cmd.Parameters.AddWithValue("@IdAlmacen", f.Almacen!);
        return new ResultadoAbc(ConsultaSqlDiag.Llenar(cmd, $"{nameof(FrmReporteABC)}.ConstruirYEjecutar"), conVistaPiezas);
    }

    /// <summary>
    /// Both null and DBNull count as "no value", which means "all" in the filters.
    /// </summary>
    private static bool Tiene(object? valor) => valor != null && valor != DBNull.Value;

    /// <summary>
    /// FiltroId and AgregarParametroSiTiene apply the same two checks, a known column and a chosen
    /// value. This way a parameter exists exactly when a clause names it.
    /// </summary>
    private static string FiltroId(string? col, string alias, object? valor, string param)
    {
        if (string.IsNullOrEmpty(col)) return "";
        return Tiene(valor) ? $"AND {alias}.[{col}] = {param}" : "";
    }

    /// <summary>
    /// This must keep the same rules as FiltroId. Otherwise the SQL would reference a parameter
    /// that was never added, or the reverse.
    /// </summary>
    private static void AgregarParametroSiTiene(SqlCommand cmd, object? valor, string param, string? col)
    {
        if (string.IsNullOrEmpty(col)) return;
        if (Tiene(valor)) cmd.Parameters.AddWithValue(param, valor);
    }

    /// <summary>Vacía tabla, grid y gráficas (sin tocar la franja de avisos).</summary>
    private void Vaciar()
    {
        _dt = new DataTable();
        gridControl.DataSource = null;
        gridView.Columns.Clear();

        chartPareto.Series.Clear();
        chartPareto.Titles.Clear();
        chartPie.Series.Clear();
        chartPie.Titles.Clear();
    }

    private void AplicarPermisoCostos()
    {
        bool permitido;
        try
        {
            permitido = Inventario.CostosVisibles.Permitido();
        }
        catch (Exception ex)
        {
            // If the permission check fails, costs are hidden and the failure is only logged.
            permitido = false;
            ErroresUi.Registrar("FrmReporteABC.PermisoCostos", ex);
        }
        _veCostos = permitido;
        if (_veCostos) return;

        // Sin el permiso, el criterio basado en utilidad/margen se retira: con el catálogo
        // de costos oculto sus valores serían solo de referencia, y aquí no se ofrece.
        var items = cmbCriterio.Properties.Items;
        // The list is walked backwards so that removing an item does not shift the items still to
        // be checked.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i]?.ToString() ?? string.Empty;
            if (item.StartsWith("Utilidad", StringComparison.Ordinal) ||
                item.StartsWith("Margen", StringComparison.Ordinal))
                items.RemoveAt(i);
        }
        // Removing the utility and margin options can leave the selection pointing past the end of
        // the list. It falls back to the first option.
        if (cmbCriterio.SelectedIndex < 0 || cmbCriterio.SelectedIndex >= items.Count)
            cmbCriterio.SelectedIndex = 0;
    }

    /// <summary>
    /// Sin el permiso, el reporte no muestra ni costo ni utilidad: la consulta igual los
    /// calcula y aquí solo se retiran de la tabla mostrada.
    /// </summary>
    private static readonly string[] ColumnasDeCosto =
    [
        "CostoUltimo", "CostoPromedio", "CostoPeps",
        "UtilidadCostoUltimo", "UtilidadCostoPromedio", "UtilidadCostoPeps",
        "MargenPctCostoUltimo", "MargenPctCostoPromedio", "MargenPctCostoPeps",
        "ValorInventario", "ClaseUtilidad", "Venta/Utilidad",
    ];

    /// <summary>Solo los valores que quedarán visibles; el criterio de clasificación no se toca.</summary>
    private static void QuitarColumnasDeCosto(DataTable dt)
    {
        foreach (var c in ColumnasDeCosto)
            if (dt.Columns.Contains(c)) dt.Columns.Remove(c);
    }

    /// <summary>
    /// Configura columnas y formato de la tabla: títulos, anchos, formatos y totales al pie.
    /// </summary>
    private void AplicarColumnasGrid()
    {
        gridView.Columns.Clear();
        // With no rows, no columns are created, and the empty grid stays blank.
        if (_dt.Rows.Count == 0) return;
        gridView.PopulateColumns(_dt);

        // Columnas auxiliares fuera de la vista.
        foreach (var ocultar in new[] { "IdArticulo", "ValorCriterio" })
        {
            var occ = gridView.Columns[ocultar];
            if (occ != null) occ.Visible = false;
        }

        var mon = "$#,##0.00";

        SetCol("Rango", "#", null, 40);
        SetCol("SKU", "Clave", null, 80);
        SetCol("Nombre", "Artículo", null, 200);
        SetCol("Categoria", "Categoría", null, 100);
        SetCol("Familia", "Familia", null, 100);
        SetCol("Subfamilia", "Subfamilia", null, 100);
        SetCol("Unidades", "Unidades", "N2", 80);
        SetCol("PiezasEnCombos", Core.Reportes.PresentacionColumna.Titulo("PiezasEnCombos"), "N2", 80);
        SetCol("TotalPiezas", Core.Reportes.PresentacionColumna.Titulo("TotalPiezas"), "N2", 90);
        SetCol("Unidad", "Unidad", null, 70);
        SetCol("CantidadAuxiliar", "Cant. Aux.", "N2", 80);
        SetCol("UnidadAuxiliar", "Unidad Aux.", null, 80);
        SetCol("TotalVentas", "Ventas $", mon, 100);

        // Costos: tres por artículo para comparar y decidir sin salir del reporte
        // (Último, Promedio y PEPS), con 4 decimales.
        SetCol("CostoUltimo", "Costo Último", FormatoCostoUnitario, 100);
        SetCol("CostoPromedio", "Costo Promedio", FormatoCostoUnitario, 100);
        SetCol("CostoPeps", "Costo PEPS", FormatoCostoUnitario, 100);
        SetCol("UtilidadCostoUltimo", "Util. C.Último", mon, 110);
        SetCol("UtilidadCostoPromedio", "Util. C.Promedio", mon, 110);
        SetCol("UtilidadCostoPeps", "Util. C.PEPS", mon, 110);
        SetCol("MargenPctCostoUltimo", "Margen s/venta % C.Último", "N2", 130);
        SetCol("MargenPctCostoPromedio", "Margen s/venta % C.Prom.", "N2", 130);
        SetCol("MargenPctCostoPeps", "Margen s/venta % C.PEPS", "N2", 130);

        SetCol("Tickets", "Tickets", "N0", 70);
        // The date format is set here because SetCol with a null format leaves an existing format
        // alone. Passing a format to SetCol would force it to numeric.
        var colUltimaVenta = gridView.Columns["UltimaVenta"];
        if (colUltimaVenta != null)
        {
            colUltimaVenta.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colUltimaVenta.DisplayFormat.FormatString = "dd/MM/yyyy";
        }
        SetCol("UltimaVenta", "Última venta", null, 90);
        SetCol("DiasSinVenta", "Días s/venta", "N0", 85);
        SetCol("Existencia", "Existencia", "N2", 85);
        SetCol("ValorInventario", "Valor inv.", mon, 100);
        SetCol("DiasCobertura", "Días cobertura", "N1", 95);

        // The percentages come from the query already computed. They are only formatted here.
        SetCol("PctIndividual", "% Individual", "N2", 80);
        SetCol("PctAcumulado", "% Acumulado", "N2", 80);
        SetCol("ClaseABC", "Clase", null, 55);
        SetCol("ClaseUtilidad", "Clase utilidad", null, 85);
        SetCol("Venta/Utilidad", "Venta/Utilidad", null, 95);

        // Resumen al pie: totales de ventas, valor de inventario y utilidad a costo promedio.
        foreach (var col in new[] { "TotalVentas", "ValorInventario", "UtilidadCostoPromedio" })
        {
            var c = gridView.Columns[col];
            if (c != null)
                c.Summary.Add(DevExpress.Data.SummaryItemType.Sum, col, "{0:" + mon + "}");
        }

        gridView.BestFitColumns();
    }

    private void SetCol(string field, string caption, string? fmt, int width)
    {
        var col = gridView.Columns[field];
        if (col == null) return;
        col.Caption = caption;
        col.Width = width;
        if (fmt != null)
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = fmt;
        }
    }

    /// <summary>
    /// Resalta la celda de la clase A con el tono neutro de la paleta semántica vigente.
    /// </summary>
    private void GridView_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // The style is evaluated for every cell, so anything outside the class column returns
        // right away.
        if (e.Column?.FieldName != "ClaseABC") return;
        if (gridView.GetRow(e.RowHandle) is not DataRowView row) return;
        var clase = row["ClaseABC"]?.ToString();

        // El resaltado solo se usa para la clase A (los artículos más importantes).
        if (!string.Equals(clase, "A", StringComparison.Ordinal)) return;

        var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Neutro);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = texto;
        e.Appearance.Options.UseBackColor = true;
        e.Appearance.Options.UseForeColor = true;
    }

    private void ActualizarGraficas()
    {
        DibujarPareto();
        DibujarPastel();
    }

    private void DibujarPareto()
    {
        chartPareto.Series.Clear();
        chartPareto.Titles.Clear();
        if (_dt.Rows.Count == 0) return;

        var dt = _dt;
        chartPareto.Titles.Add(new DevExpress.XtraCharts.ChartTitle
        {
            Text = $"Pareto ABC — {cmbCriterio.Text} ({dt.Rows.Count} artículos)",
            Font = TemaTouch.Fuente(10, bold: true)
        });

        // Barras del criterio + línea del % acumulado.
        var s1 = new DevExpress.XtraCharts.Series("Valor", DevExpress.XtraCharts.ViewType.Bar)
        {
            DataSource = dt,
            ArgumentDataMember = "Nombre"
        };
        s1.ValueDataMembers.AddRange(new[] { "ValorCriterio" });
        ((DevExpress.XtraCharts.BarSeriesView)s1.View).Color = TemaTouch.Acento;
        s1.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;

        var s2 = new DevExpress.XtraCharts.Series("% Acumulado", DevExpress.XtraCharts.ViewType.Line)
        {
            DataSource = dt,
            ArgumentDataMember = "Nombre"
        };
        s2.ValueDataMembers.AddRange(new[] { "PctAcumulado" });
        ((DevExpress.XtraCharts.LineSeriesView)s2.View).Color = TemaTouch.Texto;
        ((DevExpress.XtraCharts.LineSeriesView)s2.View).LineStyle.Thickness = 2;
        s2.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;

        chartPareto.Series.Add(s1);
        chartPareto.Series.Add(s2);

        // Eje secundario 0–100 % para la curva, líneas en los umbrales y las barras
        // mostrando pocos nombres rotados.
        if (chartPareto.Diagram is DevExpress.XtraCharts.XYDiagram xy)
        {
            xy.AxisX.Label.Angle = -45;

            // Escala propia de la línea: va de 0 a 100 %, alineada con las barras.
            xy.AxisX.Label.EnableAntialiasing = DevExpress.Utils.DefaultBoolean.True;
            // The cumulative line gets its own axis fixed at 0–100, so it and the threshold lines
            // do not follow the scale of the bars.
            xy.SecondaryAxesY.Clear();
            var ejeSec = new DevExpress.XtraCharts.SecondaryAxisY("% Acumulado")
            {
                Alignment = DevExpress.XtraCharts.AxisAlignment.Far
            };
            ejeSec.NumericOptions.Format = DevExpress.XtraCharts.NumericFormat.Number;
            ejeSec.NumericOptions.Precision = 0;
            ejeSec.WholeRange.SetMinMaxValues(0, 100);
            xy.SecondaryAxesY.Add(ejeSec);
            if (s2.View is DevExpress.XtraCharts.XYDiagramSeriesViewBase xyv)
                xyv.AxisY = ejeSec;

            // Líneas guía punteadas: punto de corte (A…B…C), sin bandas de color.
            var umbralA = _umbralAUsado.ToString("0.##", CultureInfo.InvariantCulture);
            var umbralB = _umbralBUsado.ToString("0.##", CultureInfo.InvariantCulture);
            var lineaA = new DevExpress.XtraCharts.ConstantLine($"{umbralA} % — Límite A/B")
                {
                    AxisValue = (double)_umbralAUsado,
                    Color = TemaTouch.TextoTenue,
                    LineStyle = { DashStyle = DevExpress.XtraCharts.DashStyle.Dash, Thickness = 1 },
                };
            var lineaB = new DevExpress.XtraCharts.ConstantLine($"{umbralB} % — Límite B/C")
                {
                    AxisValue = (double)_umbralBUsado,
                    Color = TemaTouch.TextoTenue,
                    LineStyle = { DashStyle = DevExpress.XtraCharts.DashStyle.Dash, Thickness = 1 },
                };
            lineaA.Title.Text = $"{umbralA} % (A/B)";
            lineaA.Title.Visible = true;
            lineaB.Title.Text = $"{umbralB} % (B/C)";
            lineaB.Title.Visible = true;
            ejeSec.ConstantLines.Add(lineaA);
            ejeSec.ConstantLines.Add(lineaB);
        }
    }

    private void DibujarPastel()
    {
        chartPie.Series.Clear();
        chartPie.Titles.Clear();
        if (_dt.Rows.Count == 0) return;

        chartPie.Titles.Add(new DevExpress.XtraCharts.ChartTitle
        {
            Text = "Distribución de artículos por clase ABC",
            Font = TemaTouch.Fuente(10, bold: true)
        });

        // A row with no class is grouped under "?" instead of failing.
        var grupos = _dt.AsEnumerable()
            .GroupBy(r => r["ClaseABC"]?.ToString() ?? "?")
            .Select(g => new { Clase = g.Key, Articulos = g.Count(), Valor = g.Sum(r => Convert.ToDecimal(r["ValorCriterio"])) })
            .OrderBy(x => x.Clase).ToList();

        var s = new DevExpress.XtraCharts.Series("Artículos por clase", DevExpress.XtraCharts.ViewType.Pie)
        {
            LabelsVisibility = DevExpress.Utils.DefaultBoolean.True
        };
        var pie = (DevExpress.XtraCharts.PieSeriesView)s.View;
        pie.ExplodeMode = DevExpress.XtraCharts.PieExplodeMode.UsePoints;

        foreach (var g in grupos)
        {
            var etiqueta = $"{g.Clase}\n{g.Articulos} arts\n${g.Valor:N0}";
            // The slice size is the number of items. The amount of the criterion only appears in
            // the label.
            s.Points.Add(new DevExpress.XtraCharts.SeriesPoint(etiqueta, g.Articulos));
        }

        chartPie.Series.Add(s);
    }

    private void ActualizarResumen()
    {
        if (_dt.Rows.Count == 0)
        {
            Estado("No hay artículos vendidos en el periodo elegido con esos filtros.");
            return;
        }

        int totalArts = _dt.Rows.Count;
        var grupos = _dt.AsEnumerable()
            .GroupBy(r => r["ClaseABC"]?.ToString() ?? "?")
            .ToDictionary(g => g.Key, g => (Arts: g.Count(), Valor: g.Sum(r => Convert.ToDecimal(r["ValorCriterio"]))));

        string Fmt(string k)
        {
            // A class with no items still shows up, as 0 items, so the summary always lists A, B
            // and C.
            if (!grupos.TryGetValue(k, out var v)) return $"Clase {k}: 0 arts";
            // The share is by item count, not by value. For example, 12 items out of 48 gives 25.0
            // %.
            var por = v.Arts * 100.0 / totalArts;
            return $"Clase {k}: {v.Arts} arts ({por:N1} %)  ${v.Valor:N0}";
        }

        var nota = NotaDeCombos(
            _conVistaPiezas,
            cmbCriterio.Text.StartsWith("Uni", StringComparison.Ordinal),
            _dt);
        Estado($"Total: {totalArts} artículos   |   {Fmt("A")}   |   {Fmt("B")}   |   {Fmt("C")}{nota}");
    }

    /// <summary>
    /// Nota al pie cuando se usó la vista enriquecida y el periodo trae piezas que
    /// salieron dentro de combos.
    /// </summary>
    private static string NotaDeCombos(bool conVistaPiezas, bool porUnidades, DataTable dt)
    {
        // The note appears only when the parts view was used and at least one row has combo pieces
        // greater than zero. Null is treated as no pieces.
        if (!conVistaPiezas || !dt.Columns.Contains("PiezasEnCombos")) return "";
        var hayEnCombos = dt.AsEnumerable().Any(
            r => !r.IsNull("PiezasEnCombos") && Convert.ToDecimal(r["PiezasEnCombos"]) > 0m);
        if (!hayEnCombos) return "";
        return porUnidades
            ? "   |   Hay piezas que salieron en combos: la clase, la cobertura y la última venta las cuentan"
            : "   |   Hay piezas que salieron en combos: la cobertura y la última venta las cuentan";
    }

    /// <summary>Escribe en la franja de avisos y, si se indica, la pinta con el tono dado.</summary>
    private void Estado(string texto, Color? tono = null)
    {
        lblResumen.Text = texto;
        // Without a tone, the background color is switched off so the strip does not keep the
        // color of an earlier warning.
        if (tono is Color c)
        {
            var (fondo, letra) = ColorSemantico.Suave(c);
            lblResumen.Appearance.BackColor = fondo;
            lblResumen.Appearance.ForeColor = letra;
            lblResumen.Appearance.Options.UseBackColor = true;
        }
        else
        {
            lblResumen.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblResumen.Appearance.Options.UseBackColor = false;
        }
        lblResumen.Appearance.Options.UseForeColor = true;
    }

    // ----- Exportar -----

    private void btnExcelGrid_Click(object? sender, EventArgs e) => ExportarExcel();
    private void btnPdfChart_Click(object? sender, EventArgs e) => ExportarGrafica(".pdf");
    private void btnImgChart_Click(object? sender, EventArgs e) => ExportarGrafica(".png");

    private void ExportarExcel()
    {
        if (_dt.Rows.Count == 0)
        {
            XtraMessageBox.Show(this, "No hay resultados que exportar. Elija el periodo y presione Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"ReporteABC_{Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            gridView.ExportToXlsx(dlg.FileName);
            XtraMessageBox.Show(this, $"Se exportó la tabla a:\n{dlg.FileName}", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteABC.ExportarExcel",
                "No se pudo exportar la tabla a Excel. Revise que el archivo no esté abierto en otro programa.",
                ex, dlg.FileName);
        }
    }

    private void ExportarGrafica(string ext)
    {
        if (_dt.Rows.Count == 0)
        {
            XtraMessageBox.Show(this, "No hay una gráfica que exportar. Elija el periodo y presione Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // La pestaña seleccionada manda: Pareto o pastel.
        var onPareto = tabGraficas.SelectedTabPage == tabPareto;
        var chart = onPareto ? chartPareto : chartPie;
        var nombre = onPareto ? "Pareto" : "Pastel";

        using var dlg = new SaveFileDialog
        {
            Filter = ext == ".pdf" ? "PDF (*.pdf)|*.pdf" : "PNG (*.png)|*.png",
            FileName = $"ABC_{nombre}_{Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}{ext}"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            if (ext == ".pdf")
                chart.ExportToPdf(dlg.FileName);
            else
                chart.ExportToImage(dlg.FileName, ImageFormat.Png);
            XtraMessageBox.Show(this, $"Se exportó la gráfica a:\n{dlg.FileName}", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteABC.ExportarGrafica",
                "No se pudo exportar la gráfica. Revise que el archivo no esté abierto en otro programa.",
                ex, dlg.FileName);
        }
    }

    /// <summary>Catálogos de los filtros leídos en segundo plano, con las listas que fallaron.</summary>
    private sealed class CatalogosFiltro
    {
        public DataTable? Tiendas;
        public DataTable? Cajas;
        public DataTable? Cajeros;
        public DataTable? Vendedores;
        public DataTable? Almacenes;
        public DataTable? Categorias;
        public DataTable? Familias;
        public DataTable? Subfamilias;
        public bool HayVendedor;
        public readonly List<(string Nombre, Exception Error)> Fallas = new();
    }

    /// <summary>Los filtros de la pantalla, tomados en el hilo de la interfaz antes de consultar.</summary>
    private sealed record FiltrosAbc(
        DateTime Desde,
        DateTime Hasta,
        string Criterio,
        decimal UmbralA,
        decimal UmbralB,
        object? Caja,
        object? Cajero,
        object? Vendedor,
        object? Almacen,
        object? Categoria,
        object? Familia,
        object? Subfamilia);

    /// <summary>La tabla de la consulta y si se usó la vista enriquecida de piezas.</summary>
    private sealed record ResultadoAbc(DataTable Tabla, bool ConVistaPiezas);
}
