/*
 * Builds a sales report in two shapes from a SQL Server database whose schema differs between
 * installations: one row per sale, or one row per sale line. On load the form probes which tables
 * and columns exist and stores the answers in flag fields. It then disables the filters the
 * database cannot serve and fills the lookup lists; choosing a store or family reloads the
 * dependent register, warehouse and subfamily lists. Consultar checks the dates and builds the SQL
 * text from those flags and the chosen filters. It runs the query off the UI thread with nullable
 * parameters, binds the grid and writes a status strip explaining the totals and the credit-note
 * subtraction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Ventas:
    ///   1. Por documento: una fila por VENTA; folio, fecha, tienda, caja, almacén, cliente, usuario,
    ///      subtotal, IVA, total. Opción de restar notas de crédito para ver la venta NETA.
    ///   2. Por artículo: una fila por renglón; factor de la unidad de entrada, unidad auxiliar y su
    ///      cantidad, cantidad regular, cantidad en la unidad de entrada, precio y costo.
    /// Los filtros y las columnas se arman según lo que traiga el esquema de la base.
    /// </summary>
    public class FrmReporteVentas : XtraForm
    {
        #region Constantes

        /// <summary>
        /// Values of the two mode radio items. The constructor, the export title and the choice of
        /// SQL builder all compare against them, so the RadioGroup items in the designer must use
        /// the same constants.
        /// </summary>
        private const string ModoDocumento = "doc";
        /// <summary>
        /// Protected so a derived form can pass it to the protected constructor and open directly
        /// in the per-article mode.
        /// </summary>
        protected const string ModoArticulo = "art";

        /// <summary>
        /// Export titles; Exportar hands one of them to TipoClienteReporte.Titulo according to the
        /// mode selected at export time.
        /// </summary>
        private const string TituloDocumento = "Ventas por Documento";
        private const string TituloArticulo = "Ventas por Artículo";

        /// <summary>Texto fijo del botón Consultar; se restaura al terminar cada consulta.</summary>
        private const string TextoConsultar = "Consultar";

        /// <summary>Valor de la columna Estatus para la nota de crédito (identifica sus filas y las cuenta).</summary>
        private const string EstatusNotaCredito = "Devolución (NC)";

        /// <summary>Almacén de la venta, tomado del primer movimiento de inventario del documento.</summary>
        private const string AlmacenDoc = "OUTER APPLY (SELECT TOP 1 a.Nombre FROM dbo.movimientos_inventario mi JOIN dbo.Almacenes a ON a.IdAlmacen = mi.id_almacen WHERE mi.id_documento = v.IdVenta AND mi.origen_documento LIKE '%Venta%') alm";

        #endregion

        #region Campos

        /// <summary>
        /// Mode requested by the constructor, already reduced to one of the two constants;
        /// ConfigurarUi copies it into rgModo once.
        /// </summary>
        private readonly string _modoInicial;
        /// <summary>
        /// Guard against a second Consultar while one is running. It is set before the first await
        /// and cleared in finally, so a failed query does not leave the button ignored.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// True while CargarLookups refills the lists. Each refill sets EditValue to null, which
        /// raises the store and family change handlers, and those must not start cascades in the
        /// middle of the initial load.
        /// </summary>
        private bool _cargandoCatalogos;

        // Qué filtros admite esta base: se LEE del esquema (tablas y columnas) y no se supone.
        // Nunca se escribe en ellas; solo se leen sus nombres de columna.
        private bool _tieneTienda;
        private bool _tieneCaja;
        private bool _tieneSubtotal;
        private bool _tieneIva;
        private bool _tieneCancel;
        private bool _tieneSaldo;
        private bool _tieneCosto;
        private bool _tieneVendedor;
        private bool _tieneCatArt;
        private bool _tieneFamArt;
        private bool _tieneSubfamArt;
        /// <summary>
        /// Set only at the end of AplicarEsquema. Until then the cascade handlers do nothing, and
        /// Consultar reads the schema itself before building any SQL, because every SQL fragment
        /// depends on these flags.
        /// </summary>
        private bool _resuelto;
        /// <summary>
        /// Whether Facturas records IdTienda. This decides whether credit notes can be narrowed by
        /// store, and therefore whether they can be subtracted at all under a franchise lock.
        /// </summary>
        private bool _tieneFactTienda;
        /// <summary>
        /// Whether a Unidades table exists; without it the unit name columns come out empty even
        /// when the article has unit keys.
        /// </summary>
        private bool _tieneUnidades;
        /// <summary>
        /// Whether DetalleVentas has CantidadAuxiliar; otherwise the auxiliary quantity column is a
        /// constant zero.
        /// </summary>
        private bool _tieneCantAux;

        #endregion

        #region Constructores

        /// <summary>
        /// The default constructor opens in the per-document mode.
        /// </summary>
        public FrmReporteVentas() : this(ModoDocumento) { }

        /// <summary>
        /// Any value other than the article constant falls back to the document mode. Schema and
        /// lists are read in Load, not here, so constructing the form runs no query.
        /// </summary>
        protected FrmReporteVentas(string modoInicial)
        {
            InitializeComponent();

            _modoInicial = modoInicial == ModoArticulo ? ModoArticulo : ModoDocumento;

            // Must follow InitializeComponent because it writes to the date editors, the mode
            // radio group and the grid view.
            ConfigurarUi();
        }

        /// <summary>Expresión del nombre de caja con las columnas que SÍ existen en esta base (nunca se supone el esquema).</summary>
        private string _cajaNombreCol = "CAST(cj.IdCaja AS nvarchar(10))";

        // Unidades de la ficha del artículo, leídas del esquema: las claves no son las mismas en
        // todos los repositorios. Mientras _colUniEnt esté vacío, las columnas de unidad se omiten.
        private string _colUniEnt = "";
        private string _colUniSal = "";
        private string _colFactor = "";
        private string _colUniAuxTxt = "";
        /// <summary>
        /// Key and name columns of Unidades. The defaults stay when the table is missing, and in
        /// that case the unit joins are not emitted anyway.
        /// </summary>
        private string _uniPk = "IdUnidad";
        private string _uniNom = "Nombre";

        #endregion

        #region Propiedades

        /// <summary>
        /// Reads the radio group live, so code that runs after an await should use a snapshot taken
        /// earlier (Consultar copies it into porArticulo).
        /// </summary>
        private bool PorArticulo { get { return rgModo.EditValue?.ToString() == ModoArticulo; } }

        #endregion

        #region Métodos de la clase

        private void ConfigurarUi()
        {
            // The default period is the current month to date. On the 17th, Desde becomes the 1st
            // and Hasta the 17th, both without a time part.
            DateTime hoy = HorarioSistema.Ahora().Date;
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.EditValue = hoy;
            // Setting the value may raise SelectedIndexChanged; with no data bound yet, the
            // handler only updates the enabled state of the net checkbox.
            rgModo.EditValue = _modoInicial;

            // La resta de devoluciones se calcula por documento; el modo «Por artículo» muestra
            // renglones, no documentos, así que no la aplica.
            chkRestarDev.Enabled = !PorArticulo;

            // Las columnas de porcentaje se promedian sin contar los renglones sin valor.
            if (PiezasVendidasSql.VistaHabilitada)
            {
                // Registered only when the piece view is enabled, the same switch PorArticuloSql
                // uses to choose its view-based query.
                GridViewHelper.PromediarSinNulos(view, "Margen %", "Utilidad s/costo %");
            }

            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>
        /// Schema first, lists second: the list queries and the enabled state of the filters both
        /// depend on the flags AplicarEsquema sets.
        /// </summary>
        private void FrmReporteVentas_Load(object sender, EventArgs e)
        {
            try
            {
                // Runs synchronously on the UI thread, so the window waits for the schema probes
                // before it finishes opening.
                AplicarEsquema(LeerEsquema());
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteVentas.Load",
                    "No se pudo leer qué filtros admite esta base ni cargar sus listas (tiendas, cajas, clientes…). Consultar lo vuelve a intentar; para elegir de las listas, cierre y vuelva a abrir la ventana.", ex);
                // Returning here leaves _resuelto false and the lists unloaded. Consultar will
                // retry the schema read, but it does not reload the lists.
                return;
            }

            CargarLookups();
        }

        /// <summary>
        /// Lo que la base sí trae, leído del esquema: las ventas llevan tienda, caja, subtotal, IVA,
        /// cancelación, saldo y costo de detalle; los artículos llevan categoría, familia y subfamilia;
        /// la tabla de unidades o la ficha del artículo pueden llamarse distinto según el repositorio.
        /// </summary>
        private static EsquemaVentas LeerEsquema()
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew("LeerEsquema");

            // All probes share the one connection opened above; each local function passes its
            // table and column straight to ReporteFiltros.
            bool ExisteCol(string tabla, string col) => ReporteFiltros.ColExiste(cnn, tabla, col, null);
            bool ExisteTab(string tabla) => ReporteFiltros.TablaExiste(cnn, tabla, null);

            // Nombre de la primera columna que exista; "" si ninguna.
            string PrimeraCol(string tabla, params string[] cols)
            {
                // The first match wins, so each candidate list is in order of preference. Example:
                // with both IdUnidadSalida and IdUnidad present, ColUniSal becomes IdUnidadSalida.
                foreach (string c in cols)
                {
                    if (ExisteCol(tabla, c)) return c;
                }
                return "";
            }

            // Probed once and reused. Without Unidades, the key and name default to IdUnidad and
            // Nombre, and no unit join uses them.
            bool tablaUni = ExisteTab("Unidades");
            // Every flag the SQL builders need is gathered into one record, so the probe can run
            // off the UI thread (Consultar calls it through Task.Run) and be applied in one step.
            // UniPk tries IdUnidad, then id_unidad, then takes id without probing it. UniNom tries
            // Nombre, then takes nombre.
            return new EsquemaVentas(
                Tienda: ExisteCol("Ventas", "IdTienda"),
                Caja: ExisteCol("Ventas", "IdCaja"),
                Subtotal: ExisteCol("Ventas", "Subtotal"),
                Iva: ExisteCol("Ventas", "IVA"),
                Cancel: ExisteCol("Ventas", "Cancelada"),
                Saldo: ExisteCol("Ventas", "SaldoPendiente"),
                CostoUnitario: ExisteCol("DetalleVentas", "CostoUnitario"),
                Vendedor: ExisteCol("Ventas", "IdVendedor"),
                CatArt: ExisteCol("Articulos", "IdCategoria"),
                FamArt: ExisteCol("Articulos", "IdFamilia"),
                SubfamArt: ExisteCol("Articulos", "IdSubfamilia"),
                CajaNombreCol: ResolverCajaNombre(ExisteCol),
                ColUniEnt: PrimeraCol("Articulos", "IdUnidadEntrada", "id_unidad_entrada"),
                ColUniSal: PrimeraCol("Articulos", "IdUnidadSalida", "id_unidad_salida",
                    "IdUnidad", "id_unidad", "IdUnidadMedida"),
                ColFactor: PrimeraCol("Articulos", "RelacionCompraVenta", "relacion_compra_venta",
                    "RelacionUnidadCompraVenta", "FactorConversion", "factor_conversion", "FactorUnidadAuxiliar"),
                ColUniAuxTxt: PrimeraCol("Articulos", "UnidadAuxiliar", "unidad_auxiliar"),
                CantAux: ExisteCol("DetalleVentas", "CantidadAuxiliar"),
                Unidades: tablaUni,
                UniPk: !tablaUni ? "IdUnidad" : ExisteCol("Unidades", "IdUnidad") ? "IdUnidad" :
                       ExisteCol("Unidades", "id_unidad") ? "id_unidad" : "id",
                UniNom: !tablaUni ? "Nombre" : ExisteCol("Unidades", "Nombre") ? "Nombre" : "nombre",
                TablaCajas: ExisteTab("Cajas"),
                CajasConTienda: ExisteCol("Cajas", "IdTienda"),
                AlmacenesConTienda: ExisteCol("Almacenes", "IdTienda"),
                TablaFamilias: ExisteTab("Familias"),
                TablaSubfamilias: ExisteTab("SubFamilias"),
                SubfamConFamilia: ExisteCol("SubFamilias", "IdFamilia"),
                FacturaTienda: ExisteCol("Facturas", "IdTienda"));

        }

        /// <summary>
        /// Columna del nombre de la caja que exista en la base, en orden de preferencia:
        /// Nombre → Descripcion / NumeroCaja → clave. El fallback puro conserva la consulta legible
        /// cuando la tabla existe pero no trae descriptores.
        /// </summary>
        private static string ResolverCajaNombre(Func<string, string, bool> colExiste)
        {
            // The name column wins outright. Otherwise description and number are combined, and
            // the key is the last resort, so a display text always exists.
            if (colExiste("Cajas", "Nombre")) return "cj.Nombre";

            bool desc = colExiste("Cajas", "Descripcion");
            bool num = colExiste("Cajas", "NumeroCaja");
            // With both columns, a register whose Descripcion is empty or NULL and whose
            // NumeroCaja is 3 shows Caja 3; a non-empty description is shown as it is.
            if (desc && num) return "ISNULL(NULLIF(cj.Descripcion,''), N'Caja ' + CAST(cj.NumeroCaja AS nvarchar(10)))";
            if (desc) return "cj.Descripcion";
            if (num) return "N'Caja ' + CAST(cj.NumeroCaja AS nvarchar(10))";
            return "CAST(cj.IdCaja AS nvarchar(10))";
        }

        /// <summary>
        /// Copies the probe result into the fields read by the SQL properties and list loaders. It
        /// then disables the filters the database cannot serve and gives them an explanatory null
        /// text. It touches controls, so it runs on the UI thread.
        /// </summary>
        private void AplicarEsquema(EsquemaVentas e)
        {
            _tieneTienda = e.Tienda;
            _tieneCaja = e.Caja;
            _tieneSubtotal = e.Subtotal;
            _tieneIva = e.Iva;
            _tieneCancel = e.Cancel;
            _tieneSaldo = e.Saldo;
            // The cost, profit and margin columns need both the CostoUnitario column and the
            // FUNC_RPT_UTILIDAD permission; without either, the per-article SQL leaves out all
            // four.
            _tieneCosto = e.CostoUnitario && RoleGuard.HasPermission("FUNC_RPT_UTILIDAD");
            _tieneVendedor = e.Vendedor;
            _tieneCatArt = e.CatArt;
            _tieneFamArt = e.FamArt;
            _tieneSubfamArt = e.SubfamArt;
            _cajaNombreCol = e.CajaNombreCol;
            _colUniEnt = e.ColUniEnt;
            _colUniSal = e.ColUniSal;
            _colFactor = e.ColFactor;
            _colUniAuxTxt = e.ColUniAuxTxt;
            _tieneCantAux = e.CantAux;
            _tieneUnidades = e.Unidades;
            _uniPk = e.UniPk;
            _uniNom = e.UniNom;
            _tablaCajas = e.TablaCajas;
            _cajasConTienda = e.CajasConTienda;
            _almacenesConTienda = e.AlmacenesConTienda;
            _tablaFamilias = e.TablaFamilias;
            _tablaSubfamilias = e.TablaSubfamilias;
            _subfamConFamilia = e.SubfamConFamilia;
            _tieneFactTienda = e.FacturaTienda;

            // A disabled filter keeps EditValue null, so its parameter goes out as DBNull; its
            // WHERE fragment is also omitted when the column is missing.
            lkpCaja.Enabled = _tieneCaja;
            if (!_tieneCaja)
            {
                lkpCaja.Properties.NullText = "(no disponible)";
                lkpCaja.ToolTip = "Esta base no registra caja en la venta.";
            }
            lkpVendedor.Enabled = _tieneVendedor;
            if (!_tieneVendedor)
            {
                lkpVendedor.Properties.NullText = "(no disponible)";
                lkpVendedor.ToolTip = "Esta base no separa vendedor del cajero (migración V217).";
            }
            lkpCategoria.Enabled = _tieneCatArt;
            if (!_tieneCatArt) lkpCategoria.Properties.NullText = "(no disponible)";
            lkpFamilia.Enabled = _tieneFamArt;
            if (!_tieneFamArt) lkpFamilia.Properties.NullText = "(no disponible)";
            lkpSubfamilia.Enabled = _tieneSubfamArt;
            if (!_tieneSubfamArt) lkpSubfamilia.Properties.NullText = "(no disponible)";
            // Set last, so the cascade handlers and Consultar only see a fully applied schema.
            _resuelto = true;
        }

        /// <summary>
        /// Fills every list and collects the failures instead of stopping at the first, then shows
        /// a single notice at the end. Lists for filters the schema lacks are not queried and keep
        /// their disabled state.
        /// </summary>
        private void CargarLookups()
        {
            var fallas = new List<(string Filtro, Exception Error)>();
            // Each CargarLookup sets EditValue to null, which raises the store and family
            // handlers. This flag stops them from reloading dependent lists mid-load, and the
            // finally always clears it.
            _cargandoCatalogos = true;
            try
            {
                // The store list appends the ReporteFiltros.FiltroTiendaCandado fragment; the 1=1
                // lets that fragment begin with AND.
                Anotar(fallas, "Tienda", CargarLookup(lkpTienda,
                    () => $"SELECT IdTienda AS Id, Nombre FROM dbo.Tiendas WHERE 1=1{ReporteFiltros.FiltroTiendaCandado("IdTienda")} ORDER BY Nombre", "(Todas)"));
                Anotar(fallas, "Cliente", CargarLookup(lkpCliente,
                    () => "SELECT IdCliente AS Id, Nombre FROM dbo.Clientes ORDER BY Nombre", "(Todos)"));
                Anotar(fallas, "Usuario", CargarLookup(lkpUsuario,
                    () => "SELECT IdUsuario AS Id, Nombre FROM dbo.Usuarios ORDER BY Nombre", "(Todos)"));
                // Only queried when Ventas has IdVendedor; inactive sellers are left out, and a
                // NULL Activo counts as active.
                if (_tieneVendedor)
                {
                    Anotar(fallas, "Vendedor", CargarLookup(lkpVendedor,
                        () => "SELECT IdVendedor AS Id, Nombre FROM dbo.Vendedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", "(Todos)"));
                }

                if (_tieneCatArt)
                {
                    Anotar(fallas, "Categoría", CargarLookup(lkpCategoria,
                        () => "SELECT IdCategoria AS Id, Nombre FROM dbo.Categorias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", "(Todas)"));
                }

                // Needs both the article column and the Familias table. With only the column, the
                // list stays unloaded while the WHERE fragment still exists for the family
                // parameter.
                if (_tieneFamArt && _tablaFamilias)
                {
                    Anotar(fallas, "Familia", CargarLookup(lkpFamilia,
                        () => "SELECT IdFamilia AS Id, Nombre FROM dbo.Familias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", "(Todas)"));
                }
                // Loaded after families; no family is chosen at this point, so every subfamily
                // appears.
                CargarSubfamilias(fallas);

                // Registers and warehouses come after the store list, whose value is null here, so
                // they load without a store restriction.
                CargarCajas(fallas);
                CargarAlmacenes(fallas);
            }
            finally
            {
                _cargandoCatalogos = false;
            }

            // The client-type combo is filled after the finally and outside the failure
            // collection; its row is hidden when TipoClienteReporte reports it unavailable.
            TipoClienteReporte.CargarCombo(cboTipoCliente);
            tlpTipoCliente.Visible = TipoClienteReporte.Disponible;
            AvisarFallas(fallas, "FrmReporteVentas.Catalogos");
        }

        // Tablas que el filtro lee: sin ambas no hay subfamilia que filtrar.
        private bool _tablaFamilias;
        /// <summary>
        /// The subfamily list loads only when the table exists, and is narrowed to the chosen
        /// family only when the table stores IdFamilia.
        /// </summary>
        private bool _tablaSubfamilias;
        private bool _subfamConFamilia;

        // Cajas y almacenes se acotan a la tienda elegida solo si su tabla guarda la tienda:
        // se consulta por tabla, no se supone.
        private bool _tablaCajas;
        private bool _cajasConTienda;
        private bool _almacenesConTienda;

        /// <summary>
        /// Counts the credit notes that pass the subtraction's series, cancellation and date tests
        /// but record no store, so a store filter leaves them out. The date bounds mirror the main
        /// query, including the extra day added to the end date.
        /// </summary>
        private const string SqlNotasSinTienda = @"
SELECT COUNT(*)
FROM dbo.Facturas f
WHERE UPPER(ISNULL(f.Serie,'')) LIKE 'NC%'
  AND ISNULL(f.Cancelada,0) = 0
  AND f.Fecha >= @FechaInicio AND f.Fecha < DATEADD(DAY,1,@FechaFin)
  AND f.IdTienda IS NULL";

        // Las cajas se acotan a la tienda elegida cuando la tabla de cajas guarda la tienda.
        private void CargarCajas(List<(string Filtro, Exception Error)> fallas)
        {
            // Nothing to load if sales carry no register or the Cajas table is missing; the
            // disabled state set by AplicarEsquema stays.
            if (!_tieneCaja || !_tablaCajas) return;

            int? tienda = Val(lkpTienda.EditValue);
            // The chosen store id is an int produced by Val and is written into the text. Without
            // IdTienda in Cajas, every register is listed whatever store is chosen.
            string where = tienda.HasValue && _cajasConTienda ? $"WHERE cj.IdTienda = {tienda.Value}" : "";
            // The ORDER BY repeats the name expression because it may be a computed ISNULL or
            // concatenation rather than a plain column.
            string sql = $"SELECT cj.IdCaja AS Id, {_cajaNombreCol} AS Nombre FROM dbo.Cajas cj {where} ORDER BY {_cajaNombreCol}";
            Anotar(fallas, "Caja", CargarLookup(lkpCaja, () => sql, "(Todas)"));
        }

        private void CargarAlmacenes(List<(string Filtro, Exception Error)> fallas)
        {
            // Unlike registers, warehouses are always loaded. The store narrows them only when
            // Almacenes stores IdTienda, and the warehouse candado fragment is always appended.
            int? tienda = Val(lkpTienda.EditValue);
            string wTienda = tienda.HasValue && _almacenesConTienda ? $" AND IdTienda = {tienda.Value}" : "";
            Anotar(fallas, "Almacén", CargarLookup(lkpAlmacen,
                () => "SELECT IdAlmacen AS Id, Nombre FROM dbo.Almacenes WHERE 1=1" + wTienda + ReporteFiltros.FiltroAlmacenCandado("IdAlmacen") + " ORDER BY Nombre", "(Todos)"));
        }

        /// <summary>
        /// Subfamilias de la familia elegida; sin familia, todas.
        /// </summary>
        private void CargarSubfamilias(List<(string Filtro, Exception Error)> fallas)
        {
            // Skipped when the article lacks IdSubfamilia or the SubFamilias table is missing.
            if (!_tieneSubfamArt || !_tablaSubfamilias) return;

            int? fam = Val(lkpFamilia.EditValue);
            // Example: with family 4 chosen and IdFamilia present in SubFamilias, the text gets
            // WHERE IdFamilia = 4. With no family, or without that column, all subfamilies are
            // listed.
            string where = fam.HasValue && _subfamConFamilia ? $"WHERE IdFamilia = {fam.Value}" : "";
            Anotar(fallas, "Subfamilia", CargarLookup(lkpSubfamilia, () => "SELECT IdSubFamilia AS Id, Nombre FROM dbo.SubFamilias " + where + " ORDER BY Nombre", "(Todas)"));
        }

        /// <summary>
        /// Llena la lista con las columnas Id/Nombre de la consulta. Devuelve la falla (o null) en
        /// vez de mostrarla, para que quien llama arme un solo aviso con todas. Si falla, la lista
        /// queda en blanco: una lista vacía es mejor que una ventana que no abre.
        /// </summary>
        private static Exception CargarLookup(LookUpEdit lkp, Func<string> sql, string nullText)
        {
            // The SQL text is produced inside the try, so an exception while building it is
            // returned like a query failure. The connection is disposed before the DataTable is
            // bound.
            try
            {
                string txt = sql();
                var dt = new DataTable();
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("CargarLookup"))
                using (var da = new SqlDataAdapter(txt, cnn))
                {
                    da.Fill(dt);
                }
                // Bound only after a successful fill. The lookup shows Nombre and returns Id, the
                // aliases every list query uses.
                lkp.Properties.DataSource = dt;
                lkp.Properties.DisplayMember = "Nombre";
                lkp.Properties.ValueMember = "Id";
                lkp.Properties.NullText = nullText;
                // The previous selection is cleared, since its id may not be in the new list (for
                // example, a register of another store).
                lkp.EditValue = null;
                return null;
            }
            catch (Exception ex)
            {
                // On failure the list is emptied and its null text says it failed, so the filter
                // behaves as no filter.
                lkp.Properties.DataSource = null;
                lkp.Properties.NullText = "(no se pudo cargar)";
                lkp.EditValue = null;
                return ex;
            }
        }

        /// <summary>
        /// Records only real failures, so an empty list tells AvisarFallas that nothing went wrong.
        /// </summary>
        private static void Anotar(List<(string Filtro, Exception Error)> fallas, string filtro, Exception error)
        {
            if (error != null) fallas.Add((filtro, error));
        }

        /// <summary>
        /// Un solo aviso que dice CUÁLES listas no cargaron, en vez de dejarlas en blanco sin explicación.
        /// </summary>
        private void AvisarFallas(List<(string Filtro, Exception Error)> fallas, string origen)
        {
            // Empty list: nothing failed and nothing is shown.
            if (fallas.Count == 0) return;

            // Example: failures in Caja and Almacén give the plural text naming Caja, Almacén.
            string quienes = string.Join(", ", fallas.Select(f => f.Filtro));
            string queda = fallas.Count == 1
                ? "No se pudo cargar la lista del filtro " + quienes + ": ese filtro queda sin opciones y los demás se pueden usar."
                : "No se pudieron cargar las listas de los filtros " + quienes + ": esos filtros quedan sin opciones y los demás se pueden usar.";
            // The first exception is reported in full; the detail string lists each failed filter
            // with its own message, separated by a vertical bar.
            ErroresUi.Mostrar(this, origen, queda, fallas[0].Error, string.Join(" | ", fallas.Select(f => f.Filtro + ": " + f.Error.Message)));
        }

        /// <summary>
        /// A store change reloads registers and warehouses to match the store. It is skipped during
        /// the initial load and before the schema is applied, because CargarCajas reads schema
        /// flags.
        /// </summary>
        private void lkpTienda_EditValueChanged(object sender, EventArgs e)
        {
            if (_cargandoCatalogos || !_resuelto) return;
            var fallas = new List<(string Filtro, Exception Error)>();
            CargarCajas(fallas);
            CargarAlmacenes(fallas);
            AvisarFallas(fallas, "FrmReporteVentas.CascadaTienda");
        }

        /// <summary>
        /// A family change reloads the subfamilies for that family, under the same two guards as
        /// the store cascade.
        /// </summary>
        private void lkpFamilia_EditValueChanged(object sender, EventArgs e)
        {
            if (_cargandoCatalogos || !_resuelto) return;
            var fallas = new List<(string Filtro, Exception Error)>();
            CargarSubfamilias(fallas);
            AvisarFallas(fallas, "FrmReporteVentas.CascadaFamilia");
        }

        /// <summary>
        /// Al cambiar de modo se vacía el resultado anterior hasta que se vuelva a presionar Consultar.
        /// </summary>
        private void rgModo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The net subtraction only applies to the document mode, so the checkbox follows the
            // mode.
            chkRestarDev.Enabled = !PorArticulo;
            // Nothing shown yet, so there is no stale result to discard.
            if (grid.DataSource == null) return;

            // The two modes have different columns, so the old rows are dropped rather than left
            // under the wrong mode; Enlazar rebuilds the columns on the next query.
            grid.DataSource = null;
            Estado(PorArticulo
                ? "Presione Consultar para ver las ventas por artículo."
                : "Presione Consultar para ver las ventas por documento.");
        }

        private void chkRestarDev_CheckedChanged(object sender, EventArgs e)
        {
            // Switching between net and gross changes which rows exist (credit notes appear or
            // not), so the previous result is discarded the same way.
            if (grid.DataSource == null) return;

            grid.DataSource = null;
            Estado(chkRestarDev.Checked
                ? "Presione Consultar para ver la venta neta (con las devoluciones restadas)."
                : "Presione Consultar para ver la venta sin restar las devoluciones.");
        }

        private void chkAgruparTipo_CheckedChanged(object sender, EventArgs e)
        {
            // Grouping is applied to the bound view at once, without a new query.
            TipoClienteReporte.PrepararGrid(view, chkAgruparTipo.Checked, "Tipo de cliente");
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        /// <summary>
        /// async void because it serves the button click. Every exception is caught inside. After
        /// each await the form may already be closed, hence the IsDisposed checks before touching
        /// controls.
        /// </summary>
        private async void Consultar()
        {
            // Reentry guard: a click during a running query is ignored.
            if (_consultando) return;

            // Sin ambas fechas no se consulta.
            if (!(dtDesde.EditValue is DateTime desdeLocal) || !(dtHasta.EditValue is DateTime hastaLocal))
            {
                XtraMessageBox.Show(this,
                    "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the date part is used, and the SQL adds one day to the end date to include the
            // whole last day. For example, Desde 1 March and Hasta 31 March select Fecha >= 1
            // March 00:00 and < 1 April 00:00.
            DateTime desde = desdeLocal.Date;
            DateTime hasta = hastaLocal.Date;

            // Equal dates are allowed and select a single day.
            if (hasta < desde)
            {
                XtraMessageBox.Show(this,
                    $"La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The mode is captured before any await, so the probe results and the SQL text always
            // belong to the same mode.
            bool porArticulo = PorArticulo;
            _consultando = true;
            // The whole filter bar, mode included, is disabled while the query runs, so the values
            // read after the awaits are still the ones in place at the click.
            flpFiltros.Enabled = false;
            btnConsultar.Text = "Consultando…";
            UseWaitCursor = true;
            Estado("Consultando las ventas del periodo…");

            try
            {
                // Lazy schema read for when Load failed. It runs off the UI thread and is applied
                // back on it; the lookup lists are not reloaded here.
                if (!_resuelto)
                {
                    var esquemaTarea = Task.Run(LeerEsquema);
                    EsquemaVentas esquema = await esquemaTarea;
                    // If the form was closed during the await, the method ends here; the finally
                    // still clears _consultando.
                    if (IsDisposed) return;
                    AplicarEsquema(esquema);
                }

                // Any reason other than Ninguno stops before querying: the grid is cleared and the
                // FranquiciaAlcance.Aviso text is shown along with the period.
                Core.Franquicias.MotivoSinCifras sinVentas =
                    ReporteFiltros.MotivoSinVentas(_tieneTienda);
                if (sinVentas != Core.Franquicias.MotivoSinCifras.Ninguno)
                {
                    grid.DataSource = null;
                    Estado(Core.Franquicias.FranquiciaAlcance.Aviso(sinVentas)
                        + $"   ·   Periodo consultado: {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.",
                        ColorSemantico.Neutro);
                    return;
                }

                // La vista de piezas y el compuesto en el Kardex se sondean al consultar por artículo.
                bool conVistaPiezas = false;
                bool conCompuestoEnKardex = false;
                if (porArticulo)
                {
                    // Only the per-article mode needs the piece probes. They run as a background
                    // task, and the returned pair is split into the two locals.
                    var pieTarea = Task.Run(SondearPiezas);
                    (conVistaPiezas, conCompuestoEnKardex) = await pieTarea;
                    if (IsDisposed) return;
                }

                // Resta de devoluciones: solo por documento y sin filtro de usuario, vendedor o tipo
                // de cliente, datos que la nota de crédito no guarda; con ese filtro no se resta y se avisa.
                bool restaDev = !porArticulo
                                && chkRestarDev.Checked;
                // Read once, so the flags below agree with each other; SqlPorDocumento checks the
                // same three conditions again to decide whether to add the credit-note UNION.
                bool hayFiltroPersona = HayFiltroPersona;
                bool candado = ReporteFiltros.HayCandadoDeFranquicia();

                // Las notas de crédito se acotan a la tienda de su factura cuando esta columna está en
                // el esquema; sin ella y con candado de franquicia no se pueden restar.
                bool restaNotas = restaDev && !hayFiltroPersona && NotasAcotables;
                // Flags for ExplicarResultado, one per case it explains. Net checked with a seller
                // chosen gives DevolucionesSinRestar. Net checked with no person filter, no
                // Facturas.IdTienda and a franchise lock gives NotasFueraPorFranquicia. Net
                // checked with a register chosen gives RestaDevoluciones together with
                // NotasSinAcotar.
                var consulta = new Consulta(
                    porArticulo, conVistaPiezas,
                    RestaDevoluciones: restaNotas,
                    DevolucionesSinRestar: restaDev && hayFiltroPersona,
                    NotasSinAcotar: restaNotas && HayFiltroQueNoAcotaNotas(),
                    NotasFueraPorFranquicia: restaDev && !hayFiltroPersona && !NotasAcotables,
                    NotasSoloSusTiendas: restaNotas && candado && _tieneFactTienda);

                // The SQL text is built on the UI thread because its properties read schema fields
                // and controls; only execution moves to the background.
                string sql = porArticulo ? PorArticuloSql(OpcionesPorArticulo(conVistaPiezas, conCompuestoEnKardex)) : SqlPorDocumento();
                // Every list value goes through Val, so an empty selection becomes null and
                // reaches SQL as DBNull, which each @X IS NULL test treats as no filter.
                var p = new Parametros(
                    desde, hasta,
                    Val(lkpTienda.EditValue),
                    Val(lkpCaja.EditValue),
                    Val(lkpAlmacen.EditValue),
                    Val(lkpCliente.EditValue),
                    Val(lkpUsuario.EditValue),
                    Val(lkpVendedor.EditValue),
                    Val(lkpCategoria.EditValue),
                    Val(lkpFamilia.EditValue),
                    Val(lkpSubfamilia.EditValue),
                    TipoClienteReporte.Seleccionado(cboTipoCliente));

                // Notas de crédito SIN tienda: al filtrar por tienda no entran a la resta, así que se
                // cuentan para decirlo en vez de dejar la venta neta en silencio.
                bool consultaNotasSinTienda = restaNotas && _tieneFactTienda && !candado && p.IdTienda.HasValue;
                // A null text tells Leer to skip the count.
                string sqlSinTienda = consultaNotasSinTienda ? SqlNotasSinTienda : null;

                // The count and the main query both run on one background connection.
                Lectura lectura = await Task.Run(() => Leer(sql, p, sqlSinTienda));
                if (IsDisposed) return;

                // The count is only known after reading, so it is folded into the flags through a
                // record copy.
                Pintar(lectura.Tabla, consulta with { NotasSinTienda = lectura.NotasSinTienda });
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // A failed query leaves no partial result on screen.
                grid.DataSource = null;
                // ErroresUi.Mostrar returns a folio that the status strip repeats; the period and
                // mode go along as detail.
                string folio = ErroresUi.Mostrar(this, "FrmReporteVentas.Consultar",
                    "No se pudieron consultar las ventas del periodo.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, {(porArticulo ? "por artículo" : "por documento")}");
                Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.",
                    ColorSemantico.Neutro);
            }
            finally
            {
                // _consultando is cleared even after the form is closed; controls are only touched
                // while the form still exists.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    flpFiltros.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Sondeos al SQL Server de la modalidad por artículo, corridos en un solo hilo porque
        /// comparten conexión: si la vista trae piezas calculadas y, entonces, si alguna salida del
        /// detalle viene de un compuesto.
        /// </summary>
        private static (bool ConVistaPiezas, bool ConCompuestoEnKardex) SondearPiezas()
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew("SondearPiezas");
            // One connection serves both probes, in order: the compound check runs only when the
            // view is in use, otherwise the second value is false.
            bool vista = PiezasVendidasSql.UsarVista(cnn);
            return (vista, vista && PiezasVendidasSql.HayCompuestoEnKardex(cnn));
        }

        /// <summary>
        /// Runs on a worker thread and touches no control, only the SQL text and the parameter
        /// values prepared on the UI thread.
        /// </summary>
        private static Lectura Leer(string sql, Parametros p, string sqlNotasSinTienda)
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew("Leer");

            int notasSinTienda = 0;
            // The optional credit-note count runs first, on the same connection.
            if (sqlNotasSinTienda != null)
            {
                using var cmdSt = new SqlCommand(sqlNotasSinTienda, cnn) { CommandTimeout = 90 };
                cmdSt.Parameters.AddWithValue("@FechaInicio", p.Desde);
                cmdSt.Parameters.AddWithValue("@FechaFin", p.Hasta);
                // A null scalar becomes 0 through the ??, so the count is always a number.
                notasSinTienda = Convert.ToInt32(cmdSt.ExecuteScalar() ?? 0);
            }

            // CommandTimeout is in seconds, so each command may run for up to 90 seconds.
            using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 90 };
            cmd.Parameters.AddWithValue("@FechaInicio", p.Desde);
            cmd.Parameters.AddWithValue("@FechaFin", p.Hasta);
            // Every filter parameter is added whether or not the built SQL uses it; a null id is
            // sent as DBNull so the query's @X IS NULL branch matches.
            cmd.Parameters.AddWithValue("@IdTienda", (object)p.IdTienda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCaja", (object)p.IdCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdAlmacen", (object)p.IdAlmacen ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCliente", (object)p.IdCliente ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdUsuario", (object)p.IdUsuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdVendedor", (object)p.IdVendedor ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCategoria", (object)p.IdCategoria ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdFamilia", (object)p.IdFamilia ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdSubfamilia", (object)p.IdSubfamilia ?? DBNull.Value);
            TipoClienteReporte.AgregarParametro(cmd, p.TipoCliente);

            DataTable tabla = ConsultaSqlDiag.Llenar(cmd, "FrmReporteVentas");
            // Client-type values are normalized in the filled table before binding, under the same
            // column name the SQL emits.
            TipoClienteReporte.Canonizar(tabla, "Tipo de cliente");
            return new Lectura(tabla, notasSinTienda);
        }

        /// <summary>
        /// Binds the rows, adjusts the columns for the mode, then explains the totals;
        /// ExplicarResultado runs last so it reads the final table.
        /// </summary>
        private void Pintar(DataTable dt, Consulta c)
        {
            Enlazar(dt);

            if (c.PorArticulo)
            {
                // Las columnas de piezas se marcan según haya vista de piezas; Observación se trata aparte.
                foreach (string col in new[] { "PiezasEnCombos", "TotalPiezas", "Observación" })
                {
                    // PiezasEnCombos and TotalPiezas get true as the third argument and
                    // Observación gets false; all three are looked up by the column names the SQL
                    // emits.
                    GridViewHelper.ColumnaDePiezas(view.Columns[col], c.ConVistaPiezas, col != "Observación");
                }
            }

            // El orden y el nombre de las columnas de utilidad y margen los fija el método de utilidad.
            MetodoUtilidadColumnas.Acomodar(view, "Utilidad s/costo %", "Margen %", BaseMargen.SobreVenta,
                $"(Importe − Costo) ÷ Costo; el importe lleva impuestos.", $"(Importe − Costo) ÷ Importe; el importe lleva impuestos.", "");

            // Widths are fitted after binding and before the view helpers run.
            view.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(view);
            // Reapplies the client-type grouping, which depends on the columns just bound.
            TipoClienteReporte.PrepararGrid(view, chkAgruparTipo.Checked, "Tipo de cliente");

            ExplicarResultado(dt, c);
        }

        /// <summary>
        /// Keeps the existing columns when the new table has the same set, so widths and order
        /// survive a repeated query. Otherwise it clears them between BeginUpdate and EndUpdate, so
        /// the grid redraws only once.
        /// </summary>
        private void Enlazar(DataTable dt)
        {
            if (view.Columns.Count > 0 && !MismasColumnas(dt))
            {
                view.BeginUpdate();
                try { grid.DataSource = null; view.Columns.Clear(); }
                finally { view.EndUpdate(); }
            }

            grid.DataSource = dt;
            // With no columns (first query, or after a change of column set) they are generated
            // from the data table.
            if (view.Columns.Count == 0) view.PopulateColumns();
        }

        /// <summary>
        /// Las columnas solo se quitan y recrean cuando cambia el conjunto (por ejemplo, al cambiar
        /// de modo): así se evita el vaciado visible de la cuadrícula en cada consulta.
        /// </summary>
        private bool MismasColumnas(DataTable dt)
        {
            // Example: a document result and an article result differ by count alone, so switching
            // modes always rebuilds.
            if (view.Columns.Count != dt.Columns.Count) return false;

            foreach (DataColumn dc in dt.Columns)
            {
                // The same count with one name missing also forces a rebuild.
                if (view.Columns[dc.ColumnName] == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Declara, en la misma franja del resultado, si se restaron las devoluciones y por qué no:
        /// contar las filas de nota de crédito en la venta neta equivocaría a quien lee, pero no
        /// restarlas sin decirlo dejaría la cifra engañosa.
        /// </summary>
        private void ExplicarResultado(DataTable dt, Consulta c)
        {
            // An empty result is explained before anything is summed.
            if (dt.Rows.Count == 0)
            {
                Estado("No hay ventas en el periodo y los filtros elegidos.");
                return;
            }

            // In the article mode each row is a sale line, so the count is of lines and the amount
            // is the sum of Importe.
            if (c.PorArticulo)
            {
                // En artículos cada renglón de venta es una fila: el conteo son renglones, no ventas.
                Estado($"{dt.Rows.Count:N0} renglones por {Pesos(Sumar(dt, "Importe"))} en el periodo.");
                return;
            }

            // Credit-note rows are counted only when they were queried. They are recognized by
            // their Estatus text, so the literal in the UNION and EstatusNotaCredito must stay
            // equal.
            int notas = c.RestaDevoluciones ? ContarNotas(dt) : 0;
            // Example: 10 rows with 2 credit notes gives 8 sales. Total already includes the
            // notes' negative totals, so its sum is the net figure.
            int ventas = dt.Rows.Count - notas;
            decimal total = Sumar(dt, "Total");

            if (c.RestaDevoluciones)
            {
                // Cuántas filas del detalle son las notas de crédito (su Total es negativo y se
                // restan solas), para que la cifra se pueda conciliar a la vista.
                string txt = $"{ventas:N0} ventas y {notas:N0} notas de crédito en el periodo: " +
                             $"venta neta {Pesos(total)}.";
                // aviso marks conditions that make the net figure uncertain; it switches the strip
                // to the alert tone.
                bool aviso = false;
                if (c.NotasSinAcotar)
                {
                    // Hay filtros que las notas no pueden seguir: se avisa que las notas restadas no
                    // se acotan por ellos.
                    txt += _tieneFactTienda
                        ? " Las notas de crédito restadas se acotan solo por tienda: no por caja, almacén, cliente ni artículo."
                        : " Las notas de crédito restadas son todas las del periodo: no se acotan por tienda, caja, almacén, cliente ni artículo.";
                    aviso = true;
                }

                // The count comes from SqlNotasSinTienda and can only be above zero when a store
                // filter was applied.
                if (c.NotasSinTienda > 0)
                {
                    // Notas sin tienda: no caen bajo el filtro por tienda y se quedan fuera de la resta.
                    txt += $" {c.NotasSinTienda:N0} nota(s) de crédito del periodo no registran su tienda (son anteriores a que la " +
                           "factura la guardara) y no se restaron.";
                    aviso = true;
                }

                // The franchise note is informational and does not set aviso.
                if (c.NotasSoloSusTiendas)
                {
                    // Con candado de franquicia solo se restan las notas que registran una de sus tiendas.
                    txt += " Solo se restan las notas de crédito que registran una tienda de su franquicia; " +
                           "las que no registran tienda no se restan.";
                }

                // Con la cifra en duda la franja se resalta; el caso normal va en tono neutro.
                if (aviso)
                    Estado(txt, ColorSemantico.Alerta);
                else
                    Estado(txt);
                return;
            }

            // Sin restar, «Total» es la suma bruta de las ventas del periodo.
            string brutas = $"{ventas:N0} ventas por {Pesos(total)} en el periodo.";

            // Under a franchise lock without Facturas.IdTienda, nothing is subtracted and the
            // strip gives the reason in the alert tone.
            if (c.NotasFueraPorFranquicia)
            {
                // Con candado de franquicia y sin tienda en la factura no se sabe qué notas son de sus tiendas.
                Estado(brutas + " No se restaron las notas de crédito: esta base no guarda la tienda de la factura " +
                       "y su usuario está acotado a una franquicia, así que no se sabe cuáles son de sus tiendas.",
                       ColorSemantico.Alerta);
                return;
            }

            // Con filtro de usuario, vendedor o tipo de cliente la resta no se aplica: las notas no
            // guardan esos datos.
            Estado(c.DevolucionesSinRestar
                ? brutas + " No se restaron las devoluciones: las notas de crédito no guardan el usuario, el vendedor ni el tipo de cliente."
                : brutas);
            return;

            // Exact, case-sensitive match against the literal the UNION writes.
            static int ContarNotas(DataTable dt)
            {
                // Without an Estatus column, no row counts as a credit note.
                if (!dt.Columns.Contains("Estatus")) return 0;
                int n = 0;
                foreach (DataRow r in dt.Rows)
                    if (string.Equals(Convert.ToString(r["Estatus"]), EstatusNotaCredito, StringComparison.Ordinal)) n++;
                return n;
            }
        }

        /// <summary>
        /// A missing column sums to 0. NULL cells are skipped, since Convert.ToDecimal does not
        /// accept DBNull.
        /// </summary>
        private static decimal Sumar(DataTable dt, string columna)
        {
            if (!dt.Columns.Contains(columna)) return 0m;
            decimal s = 0m;
            foreach (DataRow r in dt.Rows) if (!(r[columna] is DBNull)) s += Convert.ToDecimal(r[columna]);
            return s;
        }

        /// <summary>
        /// Custom format with a literal dollar sign; group and decimal separators follow the
        /// current culture, so 1234.5 becomes $1,234.50 where a comma groups thousands.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        /// <summary>
        /// Writes the status strip. Each call either applies a colour pair or resets to the default
        /// look, so a previous tone never lingers on a neutral message.
        /// </summary>
        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;

            // Con tono la franja toma sus colores suaves; sin tono vuelve a la apariencia neutra.
            if (tono.HasValue)
            {
                // ColorSemantico.Suave turns the tone into a background and text colour pair.
                var (fondo, letra) = ColorSemantico.Suave(tono.Value);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = letra;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }

        /// <summary>
        /// Filters the credit notes cannot follow, because notes store neither user, seller nor
        /// client type; any one of them disables the subtraction.
        /// </summary>
        private bool HayFiltroPersona =>
            Val(lkpUsuario.EditValue).HasValue
            || Val(lkpVendedor.EditValue).HasValue
            || TipoClienteReporte.Seleccionado(cboTipoCliente) != null;

        /// <summary>Filtros elegidos que la nota de crédito no puede seguir.</summary>
        private bool HayFiltroQueNoAcotaNotas() =>
            (!_tieneFactTienda && Val(lkpTienda.EditValue).HasValue)
            || Val(lkpCaja.EditValue).HasValue
            || Val(lkpAlmacen.EditValue).HasValue
            || Val(lkpCliente.EditValue).HasValue
            || Val(lkpCategoria.EditValue).HasValue
            || Val(lkpFamilia.EditValue).HasValue
            || Val(lkpSubfamilia.EditValue).HasValue;

        /// <summary>
        /// Credit notes can be subtracted when their store is known, or when the user has no
        /// franchise lock. Otherwise there is no way to tell which notes belong to the user's
        /// stores.
        /// </summary>
        private bool NotasAcotables => _tieneFactTienda || !ReporteFiltros.HayCandadoDeFranquicia();

        /// <summary>
        /// Store and franchise conditions on f.IdTienda for the credit-note branch. When Facturas
        /// lacks IdTienda this is empty, and every note of the period enters.
        /// </summary>
        private string WhereTiendaNc => !_tieneFactTienda ? ""
            : " AND (@IdTienda IS NULL OR f.IdTienda = @IdTienda)" + ReporteFiltros.CandadoFranquicia("f.IdTienda", null, null, null, false);

        /// <summary>
        /// Column fragments fall back to a dash or zero literal when the schema lacks the column,
        /// so the SELECT has the same columns on every database.
        /// </summary>
        private string ColTienda => _tieneTienda ? "ISNULL(t.Nombre,'—')" : "'—'";
        private string ColCaja => _tieneCaja && _tablaCajas ? "ISNULL(" + _cajaNombreCol + ",'—')" : "'—'";
        private string ColSubtotal => _tieneSubtotal ? "ISNULL(v.Subtotal,0)" : "0";
        private string ColIva => _tieneIva ? "ISNULL(v.IVA,0)" : "0";
        /// <summary>
        /// Status comes from the pending balance: any balance above 0 reads Con saldo. Without the
        /// column, every sale reads Vigente.
        /// </summary>
        private string ColEstatus => _tieneSaldo
            ? "CASE WHEN ISNULL(v.SaldoPendiente,0) > 0 THEN 'Con saldo' ELSE 'Pagada' END"
            : "'Vigente'";
        /// <summary>
        /// Joins are emitted only with the columns they need; the matching column fragments use the
        /// same aliases t, cj, uu and vd.
        /// </summary>
        private string JoinTienda => _tieneTienda ? "LEFT JOIN dbo.Tiendas t ON t.IdTienda = v.IdTienda" : "";
        private string JoinCaja => _tieneCaja && _tablaCajas ? "LEFT JOIN dbo.Cajas cj ON cj.IdCaja = v.IdCaja" : "";
        private string ColUsuario => "ISNULL(uu.Nombre,'—')";
        private string ColVendedor => _tieneVendedor ? "ISNULL(vd.Nombre,'—')" : "'—'";
        private string JoinUsuario => "LEFT JOIN dbo.Usuarios uu ON uu.IdUsuario = v.IdUsuario";
        private string JoinVendedor => _tieneVendedor ? "LEFT JOIN dbo.Vendedores vd ON vd.IdVendedor = v.IdVendedor" : "";

        /// <summary>
        /// Unit names need both the article key column and the Unidades table, otherwise an empty
        /// text. The aliases ue and us must match JoinUniEnt and JoinUniSal.
        /// </summary>
        private string ColUniEnt => _colUniEnt != "" && _tieneUnidades ? "ISNULL(ue." + _uniNom + ",'')" : "''";
        private string ColUniSal => _colUniSal != "" && _tieneUnidades ? "ISNULL(us." + _uniNom + ",'')" : "''";
        /// <summary>
        /// A missing column or a NULL factor counts as 1, cast to decimal(18,4).
        /// </summary>
        private string ColFactorUni => _colFactor != ""
            ? "CAST(ISNULL(ar." + _colFactor + ",1) AS decimal(18,4))"
            : "CAST(1 AS decimal(18,4))";
        private string ColUniAux => _colUniAuxTxt != "" ? "ISNULL(ar." + _colUniAuxTxt + ",'')" : "''";
        /// <summary>
        /// The join columns come from the probe, so one database may join ue.IdUnidad =
        /// ar.IdUnidadEntrada while another joins ue.id_unidad = ar.id_unidad_entrada.
        /// </summary>
        private string JoinUniEnt => _colUniEnt != "" && _tieneUnidades
            ? "LEFT JOIN dbo.Unidades ue ON ue." + _uniPk + " = ar." + _colUniEnt
            : "";
        private string JoinUniSal => _colUniSal != "" && _tieneUnidades
            ? "LEFT JOIN dbo.Unidades us ON us." + _uniPk + " = ar." + _colUniSal
            : "";

        /// <summary>
        /// Client-type select fragment from TipoClienteReporte, placed right after the last regular
        /// column in both queries.
        /// </summary>
        private string ColTipoCliente => TipoClienteReporte.SelectComa("cl.TipoCliente", "Tipo de cliente");

        /// <summary>La nota de crédito no guarda tipo de cliente: columna fija para el UNION.</summary>
        private static string ColTipoClienteNc => TipoClienteReporte.Disponible ? ",\n    CAST(N'—' AS nvarchar(60))" : "";

        private string WhereTipoCliente => TipoClienteReporte.Where("cl.TipoCliente", cboTipoCliente);
        /// <summary>
        /// Cancelled sales are excluded only where the column exists; a NULL counts as not
        /// cancelled.
        /// </summary>
        private string WhereCancel => _tieneCancel ? "AND ISNULL(v.Cancelada,0)=0 " : "";
        /// <summary>
        /// Without IdTienda on Ventas the store parameter is ignored, but
        /// ReporteFiltros.CandadoFranquicia is still appended, with a null column.
        /// </summary>
        private string WhereTienda => _tieneTienda
            ? "AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda) " + ReporteFiltros.CandadoFranquicia("v.IdTienda", null, null, null, false) + " "
            : ReporteFiltros.CandadoFranquicia(null, null, null, null, false) + " ";
        private string WhereCaja => _tieneCaja ? "AND (@IdCaja IS NULL OR v.IdCaja = @IdCaja) " : "";
        /// <summary>
        /// Usuario is emitted in every schema, unlike the optional filters around it.
        /// </summary>
        private string WhereUsuario => "AND (@IdUsuario IS NULL OR v.IdUsuario = @IdUsuario) ";
        private string WhereVendedor => _tieneVendedor ? "AND (@IdVendedor IS NULL OR v.IdVendedor = @IdVendedor) " : "";

        /// <summary>
        /// Per-article filters act on the line's own article (alias ar): a line enters only if its
        /// article matches every chosen level.
        /// </summary>
        private string WhereCatArt =>
            (_tieneCatArt ? "AND (@IdCategoria IS NULL OR ar.IdCategoria = @IdCategoria) " : "")
            + (_tieneFamArt ? "AND (@IdFamilia IS NULL OR ar.IdFamilia = @IdFamilia) " : "")
            + (_tieneSubfamArt ? "AND (@IdSubfamilia IS NULL OR ar.IdSubfamilia = @IdSubfamilia) " : "");

        /// <summary>Por documento: la venta entra si algún renglón cumple la categoría, familia o subfamilia.</summary>
        private string WhereCatDoc
        {
            get
            {
                // No classification columns, so no clause at all.
                if (!_tieneCatArt && !_tieneFamArt && !_tieneSubfamArt) return "";

                // Starting from 1=1 lets each present level be appended with AND.
                string cond = "1=1";
                if (_tieneCatArt) cond += " AND (@IdCategoria IS NULL OR arc.IdCategoria = @IdCategoria)";
                if (_tieneFamArt) cond += " AND (@IdFamilia IS NULL OR arc.IdFamilia = @IdFamilia)";
                if (_tieneSubfamArt) cond += " AND (@IdSubfamilia IS NULL OR arc.IdSubfamilia = @IdSubfamilia)";

                // With all three parameters NULL, the EXISTS is skipped. Otherwise a sale enters
                // when at least one of its lines has an article matching every chosen level.
                // Example: with family 4 chosen, a sale with lines in families 2 and 4 is kept
                // whole, with its full Total.
                return @"AND ((@IdCategoria IS NULL AND @IdFamilia IS NULL AND @IdSubfamilia IS NULL) OR EXISTS (
    SELECT 1 FROM dbo.DetalleVentas dvc JOIN dbo.Articulos arc ON arc.IdArticulo = dvc.IdArticulo
    WHERE dvc.IdVenta = v.IdVenta AND " + cond + ")) ";
            }
        }

        /// <summary>
        /// Document query: one row per sale, optionally followed by credit-note rows; the sale's
        /// warehouse comes from the AlmacenDoc OUTER APPLY.
        /// </summary>
        private string SqlPorDocumento()
        {
            // The warehouse filter uses EXISTS, so a sale with movements in several warehouses
            // matches any of them, while the Almacen column shows just the TOP 1 row the OUTER
            // APPLY picks.
            string ventas = $@"
SELECT v.Folio,
       CAST(v.Fecha AS date)  AS Fecha,
       {ColTienda}            AS Tienda,
       {ColCaja}              AS Caja,
       ISNULL(alm.Nombre,'—') AS Almacen,
       ISNULL(cl.Nombre,'—')  AS Cliente,
       {ColUsuario}           AS Usuario,
       {ColVendedor}          AS Vendedor,
       {ColSubtotal}          AS Subtotal,
       {ColIva}               AS IVA,
       ISNULL(v.Total,0)      AS Total,
       {ColEstatus}           AS Estatus{ColTipoCliente}
FROM dbo.Ventas v
{JoinTienda}
{JoinCaja}
{JoinUsuario}
{JoinVendedor}
LEFT JOIN dbo.Clientes cl ON cl.IdCliente = v.IdCliente
{AlmacenDoc}
WHERE v.Fecha >= @FechaInicio AND v.Fecha < DATEADD(DAY,1,@FechaFin) {WhereCancel}
  {WhereTienda}{WhereCaja}{WhereUsuario}{WhereVendedor}{WhereCatDoc}{WhereTipoCliente}
  AND (@IdCliente IS NULL OR v.IdCliente = @IdCliente)
  AND (@IdAlmacen IS NULL OR EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2
        WHERE mi2.id_documento = v.IdVenta AND mi2.origen_documento LIKE '%Venta%' AND mi2.id_almacen = @IdAlmacen))";

            // Con la resta activada las notas de crédito entran como filas con total negativo.
            if (chkRestarDev.Checked && !HayFiltroPersona && NotasAcotables)
            {
                // The credit-note branch must keep the sales SELECT's column count and order. That
                // means dashes for store, register and warehouse, the note label as client, and
                // dashes for user and seller. Subtotal and IVA are zero, followed by a negative
                // Total and the Estatus literal, plus the client-type column when available. -ABS
                // makes a stored 150 or -150 both enter as -150.
                return $@"SELECT * FROM (
{ventas}
UNION ALL
SELECT
    ISNULL(f.Serie,'') + CAST(f.Folio AS nvarchar(20)),
    CAST(f.Fecha AS date),
    CAST(N'—' AS nvarchar(200)),
    CAST(N'—' AS nvarchar(200)),
    CAST(N'—' AS nvarchar(200)),
    CAST(N'(Nota de crédito)' AS nvarchar(200)),
    CAST(N'—' AS nvarchar(200)),
    CAST(N'—' AS nvarchar(200)),
    CAST(0 AS decimal(18,2)),
    CAST(0 AS decimal(18,2)),
    -ABS(ISNULL(f.Total,0)),
    CAST(N'Devolución (NC)' AS nvarchar(60)){ColTipoClienteNc}
FROM dbo.Facturas f
WHERE UPPER(ISNULL(f.Serie,'')) LIKE 'NC%'
  AND ISNULL(f.Cancelada,0) = 0
  AND f.Fecha >= @FechaInicio AND f.Fecha < DATEADD(DAY,1,@FechaFin){WhereTiendaNc}
) X
ORDER BY Fecha DESC, Folio";
            }

            // Without the UNION, the sort uses the base table columns directly.
            return ventas + @"
ORDER BY v.Fecha DESC, v.Folio";
        }

        /// <summary>
        /// Packs the instance fragments so the static PorArticuloSql can build its text without
        /// reading the form.
        /// </summary>
        private VentasPorArticuloSqlOpciones OpcionesPorArticulo(bool conVistaPiezas, bool conCompuestoEnKardex)
        {
            return new VentasPorArticuloSqlOpciones
            {
                ColTienda = ColTienda,
                ColCaja = ColCaja,
                ColUsuario = ColUsuario,
                ColVendedor = ColVendedor,
                ColUniEnt = ColUniEnt,
                ColUniSal = ColUniSal,
                ColFactorUni = ColFactorUni,
                ColUniAux = ColUniAux,
                ColTipoCliente = ColTipoCliente,
                JoinUniEnt = JoinUniEnt,
                JoinUniSal = JoinUniSal,
                JoinTienda = JoinTienda,
                JoinCaja = JoinCaja,
                JoinUsuario = JoinUsuario,
                JoinVendedor = JoinVendedor,
                WhereCancel = WhereCancel,
                WhereTienda = WhereTienda,
                WhereCaja = WhereCaja,
                WhereUsuario = WhereUsuario,
                WhereVendedor = WhereVendedor,
                WhereCatArt = WhereCatArt,
                WhereTipoCliente = WhereTipoCliente,
                ColFactor = _colFactor,
                TieneCantAux = _tieneCantAux,
                TieneCosto = _tieneCosto,
                ConVistaPiezas = conVistaPiezas,
                ConCompuestoEnKardex = conCompuestoEnKardex
            };
        }

        /// <summary>
        /// Consulta por artículo. Con la vista de piezas habilitada, cantidades e importes se toman
        /// por renglón de la vista (los componentes de combos incluidos); si no, la consulta anterior.
        /// </summary>
        internal static string PorArticuloSql(VentasPorArticuloSqlOpciones o)
        {
            // R and N wrap a line expression for the view alias pv through PiezasVendidasSql: R
            // for quantities and the amount, N for price, cost, profit and percentages.
            string R(string expr) => PiezasVendidasSql.DelRenglon(expr, "pv");
            string N(string expr) => PiezasVendidasSql.DelRenglonONulo(expr, "pv");

            // With the view switched off, the per-line query without pieces is returned unchanged.
            if (!PiezasVendidasSql.VistaHabilitada) return PorArticuloSqlAntes(o);

            // Unir receives the sale, line, article and quantity columns plus the alias pv; the
            // article join below reads pv.IdArticulo, so this fragment must define pv.
            string unir = PiezasVendidasSql.Unir(o.ConVistaPiezas, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv");
            // Line amount: the stored Total when present, otherwise quantity times unit price.
            string importe = "ISNULL(dv.Total, dv.Cantidad * dv.PrecioUnitario)";
            // Margin over the sale amount, in percent, and 0 when the amount is 0. Example:
            // Importe 100, Cantidad 2, CostoUnitario 30 gives a cost of 60 and a margin of (100 −
            // 60) × 100 / 100 = 40.
            string margen = @"CASE WHEN ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) <> 0
                 THEN (ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) - dv.Cantidad*ISNULL(dv.CostoUnitario,0)) * 100.0
                      / ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario)
                 ELSE 0 END";
            // Profit over cost, using the same numbers: (100 − 60) × 100 / 60 = 66.67 after the
            // decimal(10,2) cast. It is 0 when the cost is 0.
            string sobreCosto = @"CASE WHEN dv.Cantidad*ISNULL(dv.CostoUnitario,0) <> 0
                 THEN (ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) - dv.Cantidad*ISNULL(dv.CostoUnitario,0)) * 100.0
                      / (dv.Cantidad*ISNULL(dv.CostoUnitario,0))
                 ELSE 0 END";
            // Either all four columns or none, appended after Importe; the leading comma is part
            // of the fragment.
            string costo = !o.TieneCosto ? "" : $@",
       CAST({N("dv.Cantidad * ISNULL(dv.CostoUnitario,0)")} AS decimal(18,2)) AS Costo,
       CAST({N("ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) - dv.Cantidad*ISNULL(dv.CostoUnitario,0)")} AS decimal(18,2)) AS Utilidad,
       CAST({N(margen)} AS decimal(10,2)) AS [Margen %],
       CAST({N(sobreCosto)} AS decimal(10,2)) AS [Utilidad s/costo %]";
            string cantAux = o.TieneCantAux
                ? "CAST(" + R("ISNULL(dv.CantidadAuxiliar,0)") + " AS decimal(18,4))"
                : "CAST(0 AS decimal(18,4))";
            // Quantity in the entry unit is the sold quantity divided by the factor. Example: 24
            // with factor 12 gives 2, and a NULL factor counts as 1 and gives 24. A zero factor
            // becomes NULL through NULLIF, so the cell is NULL instead of raising a division
            // error.
            string cantUe = o.ColFactor != ""
                ? "CAST(" + R("dv.Cantidad / NULLIF(ISNULL(ar." + o.ColFactor + ",1),0)") + " AS decimal(18,4))"
                : "CAST(" + R("dv.Cantidad") + " AS decimal(18,4))";
            // Rows flagged as combo pieces name their combo, read through the second Articulos
            // alias arc joined below.
            string observacion = o.ConVistaPiezas
                ? "CAST(CASE WHEN pv.EnCombo = 1 THEN N'En combo: ' + ISNULL(arc.Nombre, N'') ELSE N'' END AS nvarchar(260)) AS [Observación]"
                : "CAST(N'' AS nvarchar(260)) AS [Observación]";
            string joinCombo = o.ConVistaPiezas ? "LEFT JOIN dbo.Articulos arc ON arc.IdArticulo = pv.IdArticuloCombo" : "";
            // Two copies of the same condition, because the OUTER APPLY uses alias mi and the
            // warehouse filter uses mi2.
            string almRenglon = PiezasVendidasSql.AlmacenDelRenglon(o.ConVistaPiezas, o.ConCompuestoEnKardex, "mi", "pv");
            string almRenglonFiltro = PiezasVendidasSql.AlmacenDelRenglon(o.ConVistaPiezas, o.ConCompuestoEnKardex, "mi2", "pv");

            // Sorted by date, folio and line, then by the combo flag and article name, so the rows
            // of one line stay together.
            return $@"
SELECT v.Folio,
       CAST(v.Fecha AS date)  AS Fecha,
       {o.ColTienda}            AS Tienda,
       {o.ColCaja}              AS Caja,
       ISNULL(a2.Nombre,'—')  AS Almacen,
       ISNULL(cl.Nombre,'—')  AS Cliente,
       {o.ColUsuario}           AS Usuario,
       {o.ColVendedor}          AS Vendedor,
       ISNULL(ar.Clave,'')    AS Clave,
       ISNULL(ar.Nombre,'')   AS Articulo,
       {observacion},
       {o.ColUniEnt}            AS [Unidad entrada],
       {o.ColUniSal}            AS [Unidad salida],
       {o.ColFactorUni}         AS Factor,
       {o.ColUniAux}            AS [Unidad auxiliar],
       {cantAux}           AS [Cantidad auxiliar],
       {R("dv.Cantidad")}            AS [Cantidad regular],
       {cantUe}           AS [Cantidad unidad entrada],
       {PiezasVendidasSql.ColumnasNuevasPorRenglon("pv")},
       {N("dv.PrecioUnitario")}      AS Precio,
       {R(importe)} AS Importe{costo}{o.ColTipoCliente}
FROM dbo.DetalleVentas dv {unir}
JOIN dbo.Ventas v          ON v.IdVenta = dv.IdVenta
LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = pv.IdArticulo
{joinCombo}
{o.JoinUniEnt}
{o.JoinUniSal}
{o.JoinTienda}
{o.JoinCaja}
{o.JoinUsuario}
{o.JoinVendedor}
LEFT JOIN dbo.Clientes cl  ON cl.IdCliente = v.IdCliente
OUTER APPLY (SELECT TOP 1 a.Nombre FROM dbo.movimientos_inventario mi
             JOIN dbo.Almacenes a ON a.IdAlmacen = mi.id_almacen
             WHERE mi.id_documento = v.IdVenta AND {almRenglon}
               AND mi.origen_documento LIKE '%Venta%'{PiezasVendidasSql.DesempateAlmacen(o.ConVistaPiezas, "mi", "a.IdAlmacen", "a.Nombre")}) a2
WHERE v.Fecha >= @FechaInicio AND v.Fecha < DATEADD(DAY,1,@FechaFin) {o.WhereCancel}
  {o.WhereTienda}{o.WhereCaja}{o.WhereUsuario}{o.WhereVendedor}{o.WhereCatArt}{o.WhereTipoCliente}
  AND (@IdCliente IS NULL OR v.IdCliente = @IdCliente)
  AND (@IdAlmacen IS NULL OR EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2
        WHERE mi2.id_documento = v.IdVenta AND {almRenglonFiltro}
          AND mi2.origen_documento LIKE '%Venta%' AND mi2.id_almacen = @IdAlmacen))
ORDER BY v.Fecha DESC, v.Folio, dv.Linea, pv.EnCombo, ar.Nombre";
        }

        /// <summary>Consulta por artículo sin la vista de piezas: un renglón de detalle por fila.</summary>
        private static string PorArticuloSqlAntes(VentasPorArticuloSqlOpciones o)
        {
            // Same four cost expressions as the view query, without the row wrappers.
            string costo = !o.TieneCosto ? "" : @",
       CAST(dv.Cantidad * ISNULL(dv.CostoUnitario,0) AS decimal(18,2)) AS Costo,
       CAST(ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) - dv.Cantidad*ISNULL(dv.CostoUnitario,0) AS decimal(18,2)) AS Utilidad,
       CAST(CASE WHEN ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) <> 0
                 THEN (ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) - dv.Cantidad*ISNULL(dv.CostoUnitario,0)) * 100.0
                      / ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario)
                 ELSE 0 END AS decimal(10,2)) AS [Margen %],
       CAST(CASE WHEN dv.Cantidad*ISNULL(dv.CostoUnitario,0) <> 0
                 THEN (ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) - dv.Cantidad*ISNULL(dv.CostoUnitario,0)) * 100.0
                      / (dv.Cantidad*ISNULL(dv.CostoUnitario,0))
                 ELSE 0 END AS decimal(10,2)) AS [Utilidad s/costo %]";
            string cantAux = o.TieneCantAux ? "CAST(ISNULL(dv.CantidadAuxiliar,0) AS decimal(18,4))" : "CAST(0 AS decimal(18,4))";
            string cantUe = o.ColFactor != ""
                ? "CAST(dv.Cantidad / NULLIF(ISNULL(ar." + o.ColFactor + ",1),0) AS decimal(18,4))"
                : "CAST(dv.Cantidad AS decimal(18,4))";

            // Here both the OUTER APPLY and the warehouse filter also match the article, so each
            // line reads a movement of its own article rather than the sale's first movement.
            return $@"
SELECT v.Folio,
       CAST(v.Fecha AS date)  AS Fecha,
       {o.ColTienda}            AS Tienda,
       {o.ColCaja}              AS Caja,
       ISNULL(a2.Nombre,'—')  AS Almacen,
       ISNULL(cl.Nombre,'—')  AS Cliente,
       {o.ColUsuario}           AS Usuario,
       {o.ColVendedor}          AS Vendedor,
       ISNULL(ar.Clave,'')    AS Clave,
       ISNULL(ar.Nombre,'')   AS Articulo,
       {o.ColUniEnt}            AS [Unidad entrada],
       {o.ColUniSal}            AS [Unidad salida],
       {o.ColFactorUni}         AS Factor,
       {o.ColUniAux}            AS [Unidad auxiliar],
       {cantAux}           AS [Cantidad auxiliar],
       dv.Cantidad            AS [Cantidad regular],
       {cantUe}           AS [Cantidad unidad entrada],
       dv.PrecioUnitario      AS Precio,
       ISNULL(dv.Total, dv.Cantidad * dv.PrecioUnitario) AS Importe{costo}{o.ColTipoCliente}
FROM dbo.DetalleVentas dv
JOIN dbo.Ventas v          ON v.IdVenta = dv.IdVenta
LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = dv.IdArticulo
{o.JoinUniEnt}
{o.JoinUniSal}
{o.JoinTienda}
{o.JoinCaja}
{o.JoinUsuario}
{o.JoinVendedor}
LEFT JOIN dbo.Clientes cl  ON cl.IdCliente = v.IdCliente
OUTER APPLY (SELECT TOP 1 a.Nombre FROM dbo.movimientos_inventario mi
             JOIN dbo.Almacenes a ON a.IdAlmacen = mi.id_almacen
             WHERE mi.id_documento = v.IdVenta AND mi.id_articulo = dv.IdArticulo
               AND mi.origen_documento LIKE '%Venta%') a2
WHERE v.Fecha >= @FechaInicio AND v.Fecha < DATEADD(DAY,1,@FechaFin) {o.WhereCancel}
  {o.WhereTienda}{o.WhereCaja}{o.WhereUsuario}{o.WhereVendedor}{o.WhereCatArt}{o.WhereTipoCliente}
  AND (@IdCliente IS NULL OR v.IdCliente = @IdCliente)
  AND (@IdAlmacen IS NULL OR EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2
        WHERE mi2.id_documento = v.IdVenta AND mi2.id_articulo = dv.IdArticulo
          AND mi2.origen_documento LIKE '%Venta%' AND mi2.id_almacen = @IdAlmacen))
ORDER BY v.Fecha DESC, v.Folio, dv.Linea";
        }

        private void btnExcel_Click(object sender, EventArgs e) => Exportar("xlsx");

        private void btnPdf_Click(object sender, EventArgs e) => Exportar("pdf");

        /// <summary>
        /// Exports from the bound grid rather than running a new query.
        /// </summary>
        private void Exportar(string tipo)
        {
            // RowCount 0 covers both no query yet and an empty result.
            if (view.RowCount <= 0)
            {
                XtraMessageBox.Show(this,
                    "No hay datos para exportar. Elija el periodo y presione Consultar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string ext = tipo == "pdf" ? ".pdf" : ".xlsx";
            string filtro = tipo == "pdf" ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx";

            // The suggested file name carries a yyyyMMdd_HHmmss timestamp and the extension that
            // matches the chosen format.
            string ruta = PdfExportHelper.ResolverRutaExport(filtro, $"Ventas_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}{ext}");
            // A null path ends the export without a message.
            if (ruta == null) return;

            try
            {
                // The title follows the current mode and the chosen client type.
                string titulo = TipoClienteReporte.Titulo(PorArticulo ? TituloArticulo : TituloDocumento, cboTipoCliente);
                if (tipo == "pdf") PdfExportHelper.ExportarPdf(grid, ruta, titulo);
                else PdfExportHelper.ExportarXlsx(grid, ruta, titulo);

                XtraMessageBox.Show(this,
                    "Archivo generado:\n" + ruta,
                    "Exportación", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The target path goes along as detail in the error notice.
                ErroresUi.Mostrar(this, "FrmReporteVentas.Exportar", "No se pudo generar el archivo exportado.", ex, ruta);
            }
        }

        /// <summary>
        /// Converts a lookup value to a nullable id. Null or DBNull gives null, and so does any
        /// text that does not parse as an int. Example: 12 gives 12, and abc gives null.
        /// </summary>
        private static int? Val(object v) => v == null || v == DBNull.Value ? (int?)null : int.TryParse(v.ToString(), out int n) ? n : (int?)null;

        #endregion

        #region Tipos

        /// <summary>
        /// Probe result for one database: LeerEsquema produces it and AplicarEsquema consumes it.
        /// </summary>
        private sealed record EsquemaVentas(
            bool Tienda,
            bool Caja,
            bool Subtotal,
            bool Iva,
            bool Cancel,
            bool Saldo,
            bool CostoUnitario,
            bool Vendedor,
            bool CatArt,
            bool FamArt,
            bool SubfamArt,
            string CajaNombreCol,
            string ColUniEnt,
            string ColUniSal,
            string ColFactor,
            string ColUniAuxTxt,
            bool CantAux,
            bool Unidades,
            string UniPk,
            string UniNom,
            bool TablaCajas,
            bool CajasConTienda,
            bool AlmacenesConTienda,
            bool TablaFamilias,
            bool TablaSubfamilias,
            bool SubfamConFamilia,
            bool FacturaTienda);

        /// <summary>
        /// Values bound as SQL parameters; each id is null when its filter is empty.
        /// </summary>
        private sealed record Parametros(
            DateTime Desde,
            DateTime Hasta,
            int? IdTienda,
            int? IdCaja,
            int? IdAlmacen,
            int? IdCliente,
            int? IdUsuario,
            int? IdVendedor,
            int? IdCategoria,
            int? IdFamilia,
            int? IdSubfamilia,
            string TipoCliente);

        /// <summary>
        /// What the status strip must say about a result. The defaults cover the flags set only in
        /// some cases, and NotasSinTienda is filled in after reading.
        /// </summary>
        private sealed record Consulta(
            bool PorArticulo,
            bool ConVistaPiezas,
            bool RestaDevoluciones,
            bool DevolucionesSinRestar,
            bool NotasSinAcotar,
            bool NotasFueraPorFranquicia = false,
            bool NotasSoloSusTiendas = false,
            int NotasSinTienda = 0);

        /// <summary>
        /// The query result plus the count of credit notes without a store, 0 when no count was
        /// run.
        /// </summary>
        private sealed record Lectura(DataTable Tabla, int NotasSinTienda);

        #endregion

        #region Diseñador

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpDesde;
        private LabelControl lblDesde;
        private DateEdit dtDesde;
        private TableLayoutPanel tlpHasta;
        private LabelControl lblHasta;
        private DateEdit dtHasta;
        private RadioGroup rgModo;
        private TableLayoutPanel tlpTienda;
        private LabelControl lblTienda;
        private LookUpEdit lkpTienda;
        private TableLayoutPanel tlpCaja;
        private LabelControl lblCaja;
        private LookUpEdit lkpCaja;
        private TableLayoutPanel tlpAlmacen;
        private LabelControl lblAlmacen;
        private LookUpEdit lkpAlmacen;
        private TableLayoutPanel tlpCliente;
        private LabelControl lblCliente;
        private LookUpEdit lkpCliente;
        private TableLayoutPanel tlpUsuario;
        private LabelControl lblUsuario;
        private LookUpEdit lkpUsuario;
        private TableLayoutPanel tlpVendedor;
        private LabelControl lblVendedor;
        private LookUpEdit lkpVendedor;
        private TableLayoutPanel tlpCategoria;
        private LabelControl lblCategoria;
        private LookUpEdit lkpCategoria;
        private TableLayoutPanel tlpFamilia;
        private LabelControl lblFamilia;
        private LookUpEdit lkpFamilia;
        private TableLayoutPanel tlpSubfamilia;
        private LabelControl lblSubfamilia;
        private LookUpEdit lkpSubfamilia;
        private TableLayoutPanel tlpTipoCliente;
        private LabelControl lblTipoCliente;
        private ComboBoxEdit cboTipoCliente;
        private CheckEdit chkAgruparTipo;
        private CheckEdit chkRestarDev;
        private SimpleButton btnConsultar;
        private SimpleButton btnExcel;
        private SimpleButton btnPdf;
        private LabelControl lblEstado;
        private GridControl grid;
        private GridView view;

        /// <summary>
        /// Disposes the designer container, then lets the base form dispose itself and its child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the filter bar, grid and status strip, and wires the handlers: Load, the mode
        /// change, the store and family cascades, the two checkboxes and the three buttons. The
        /// radio items use the mode constants and the button uses TextoConsultar, so those must
        /// stay in step with the code above.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpDesde = new TableLayoutPanel();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            tlpHasta = new TableLayoutPanel();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            rgModo = new RadioGroup();
            tlpTienda = new TableLayoutPanel();
            lblTienda = new LabelControl();
            lkpTienda = new LookUpEdit();
            tlpCaja = new TableLayoutPanel();
            lblCaja = new LabelControl();
            lkpCaja = new LookUpEdit();
            tlpAlmacen = new TableLayoutPanel();
            lblAlmacen = new LabelControl();
            lkpAlmacen = new LookUpEdit();
            tlpCliente = new TableLayoutPanel();
            lblCliente = new LabelControl();
            lkpCliente = new LookUpEdit();
            tlpUsuario = new TableLayoutPanel();
            lblUsuario = new LabelControl();
            lkpUsuario = new LookUpEdit();
            tlpVendedor = new TableLayoutPanel();
            lblVendedor = new LabelControl();
            lkpVendedor = new LookUpEdit();
            tlpCategoria = new TableLayoutPanel();
            lblCategoria = new LabelControl();
            lkpCategoria = new LookUpEdit();
            tlpFamilia = new TableLayoutPanel();
            lblFamilia = new LabelControl();
            lkpFamilia = new LookUpEdit();
            tlpSubfamilia = new TableLayoutPanel();
            lblSubfamilia = new LabelControl();
            lkpSubfamilia = new LookUpEdit();
            tlpTipoCliente = new TableLayoutPanel();
            lblTipoCliente = new LabelControl();
            cboTipoCliente = new ComboBoxEdit();
            chkAgruparTipo = new CheckEdit();
            chkRestarDev = new CheckEdit();
            btnConsultar = new SimpleButton();
            btnExcel = new SimpleButton();
            btnPdf = new SimpleButton();
            lblEstado = new LabelControl();
            grid = new GridControl();
            view = new GridView();
            flpFiltros.SuspendLayout();
            tlpDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
            tlpHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rgModo.Properties).BeginInit();
            tlpTienda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).BeginInit();
            tlpCaja.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCaja.Properties).BeginInit();
            tlpAlmacen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpAlmacen.Properties).BeginInit();
            tlpCliente.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).BeginInit();
            tlpUsuario.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpUsuario.Properties).BeginInit();
            tlpVendedor.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpVendedor.Properties).BeginInit();
            tlpCategoria.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).BeginInit();
            tlpFamilia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).BeginInit();
            tlpSubfamilia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).BeginInit();
            tlpTipoCliente.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboTipoCliente.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkAgruparTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkRestarDev.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            // 
            // flpFiltros
            // 
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpDesde);
            flpFiltros.Controls.Add(tlpHasta);
            flpFiltros.Controls.Add(rgModo);
            flpFiltros.Controls.Add(tlpTienda);
            flpFiltros.Controls.Add(tlpCaja);
            flpFiltros.Controls.Add(tlpAlmacen);
            flpFiltros.Controls.Add(tlpCliente);
            flpFiltros.Controls.Add(tlpUsuario);
            flpFiltros.Controls.Add(tlpVendedor);
            flpFiltros.Controls.Add(tlpCategoria);
            flpFiltros.Controls.Add(tlpFamilia);
            flpFiltros.Controls.Add(tlpSubfamilia);
            flpFiltros.Controls.Add(tlpTipoCliente);
            flpFiltros.Controls.Add(chkRestarDev);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Controls.Add(btnExcel);
            flpFiltros.Controls.Add(btnPdf);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(8, 6, 8, 4);
            flpFiltros.TabIndex = 0;
            // 
            // tlpDesde
            // 
            tlpDesde.Anchor = AnchorStyles.Left;
            tlpDesde.AutoSize = true;
            tlpDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpDesde.ColumnCount = 2;
            tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDesde.Controls.Add(lblDesde, 0, 0);
            tlpDesde.Controls.Add(dtDesde, 1, 0);
            tlpDesde.Margin = new Padding(0, 3, 12, 3);
            tlpDesde.Name = "tlpDesde";
            tlpDesde.RowCount = 1;
            tlpDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDesde.TabIndex = 0;
            // 
            // lblDesde
            // 
            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Margin = new Padding(0, 3, 6, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";
            // 
            // dtDesde
            // 
            dtDesde.Anchor = AnchorStyles.Left;
            dtDesde.EditValue = null;
            dtDesde.Margin = new Padding(0, 3, 0, 3);
            dtDesde.Name = "dtDesde";
            dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatType = FormatType.DateTime;
            dtDesde.Size = new Size(120, 20);
            dtDesde.TabIndex = 1;
            // 
            // tlpHasta
            // 
            tlpHasta.Anchor = AnchorStyles.Left;
            tlpHasta.AutoSize = true;
            tlpHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpHasta.ColumnCount = 2;
            tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpHasta.Controls.Add(lblHasta, 0, 0);
            tlpHasta.Controls.Add(dtHasta, 1, 0);
            tlpHasta.Margin = new Padding(0, 3, 12, 3);
            tlpHasta.Name = "tlpHasta";
            tlpHasta.RowCount = 1;
            tlpHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpHasta.TabIndex = 1;
            // 
            // lblHasta
            // 
            lblHasta.Anchor = AnchorStyles.Left;
            lblHasta.Margin = new Padding(0, 3, 6, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 0;
            lblHasta.Text = "Hasta:";
            // 
            // dtHasta
            // 
            dtHasta.Anchor = AnchorStyles.Left;
            dtHasta.EditValue = null;
            dtHasta.Margin = new Padding(0, 3, 0, 3);
            dtHasta.Name = "dtHasta";
            dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatType = FormatType.DateTime;
            dtHasta.Size = new Size(120, 20);
            dtHasta.TabIndex = 1;
            // 
            // rgModo
            // 
            rgModo.Anchor = AnchorStyles.Left;
            rgModo.EditValue = ModoDocumento;
            rgModo.Margin = new Padding(0, 3, 12, 3);
            rgModo.Name = "rgModo";
            rgModo.Properties.Appearance.BackColor = Color.Transparent;
            rgModo.Properties.Appearance.Options.UseBackColor = true;
            rgModo.Properties.Columns = 2;
            rgModo.Properties.Items.AddRange(new RadioGroupItem[]
            {
                new RadioGroupItem(ModoDocumento, "Por documento"),
                new RadioGroupItem(ModoArticulo, "Por artículo")
            });
            rgModo.Size = new Size(280, 28);
            rgModo.TabIndex = 2;
            rgModo.SelectedIndexChanged += rgModo_SelectedIndexChanged;
            // 
            // tlpTienda
            // 
            tlpTienda.Anchor = AnchorStyles.Left;
            tlpTienda.AutoSize = true;
            tlpTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpTienda.ColumnCount = 2;
            tlpTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTienda.Controls.Add(lblTienda, 0, 0);
            tlpTienda.Controls.Add(lkpTienda, 1, 0);
            tlpTienda.Margin = new Padding(0, 3, 12, 3);
            tlpTienda.Name = "tlpTienda";
            tlpTienda.RowCount = 1;
            tlpTienda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpTienda.TabIndex = 3;
            // 
            // lblTienda
            // 
            lblTienda.Anchor = AnchorStyles.Left;
            lblTienda.Margin = new Padding(0, 3, 6, 3);
            lblTienda.Name = "lblTienda";
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";
            // 
            // lkpTienda
            // 
            lkpTienda.Anchor = AnchorStyles.Left;
            lkpTienda.Margin = new Padding(0, 3, 0, 3);
            lkpTienda.Name = "lkpTienda";
            lkpTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpTienda.Properties.NullText = "(Todas)";
            lkpTienda.Size = new Size(150, 20);
            lkpTienda.TabIndex = 1;
            lkpTienda.EditValueChanged += lkpTienda_EditValueChanged;
            // 
            // tlpCaja
            // 
            tlpCaja.Anchor = AnchorStyles.Left;
            tlpCaja.AutoSize = true;
            tlpCaja.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCaja.ColumnCount = 2;
            tlpCaja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCaja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCaja.Controls.Add(lblCaja, 0, 0);
            tlpCaja.Controls.Add(lkpCaja, 1, 0);
            tlpCaja.Margin = new Padding(0, 3, 12, 3);
            tlpCaja.Name = "tlpCaja";
            tlpCaja.RowCount = 1;
            tlpCaja.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaja.TabIndex = 4;
            // 
            // lblCaja
            // 
            lblCaja.Anchor = AnchorStyles.Left;
            lblCaja.Margin = new Padding(0, 3, 6, 3);
            lblCaja.Name = "lblCaja";
            lblCaja.TabIndex = 0;
            lblCaja.Text = "Caja:";
            // 
            // lkpCaja
            // 
            lkpCaja.Anchor = AnchorStyles.Left;
            lkpCaja.Margin = new Padding(0, 3, 0, 3);
            lkpCaja.Name = "lkpCaja";
            lkpCaja.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCaja.Properties.NullText = "(Todas)";
            lkpCaja.Size = new Size(150, 20);
            lkpCaja.TabIndex = 1;
            // 
            // tlpAlmacen
            // 
            tlpAlmacen.Anchor = AnchorStyles.Left;
            tlpAlmacen.AutoSize = true;
            tlpAlmacen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpAlmacen.ColumnCount = 2;
            tlpAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpAlmacen.Controls.Add(lblAlmacen, 0, 0);
            tlpAlmacen.Controls.Add(lkpAlmacen, 1, 0);
            tlpAlmacen.Margin = new Padding(0, 3, 12, 3);
            tlpAlmacen.Name = "tlpAlmacen";
            tlpAlmacen.RowCount = 1;
            tlpAlmacen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAlmacen.TabIndex = 5;
            // 
            // lblAlmacen
            // 
            lblAlmacen.Anchor = AnchorStyles.Left;
            lblAlmacen.Margin = new Padding(0, 3, 6, 3);
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.TabIndex = 0;
            lblAlmacen.Text = "Almacén:";
            // 
            // lkpAlmacen
            // 
            lkpAlmacen.Anchor = AnchorStyles.Left;
            lkpAlmacen.Margin = new Padding(0, 3, 0, 3);
            lkpAlmacen.Name = "lkpAlmacen";
            lkpAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpAlmacen.Properties.NullText = "(Todos)";
            lkpAlmacen.Size = new Size(150, 20);
            lkpAlmacen.TabIndex = 1;
            // 
            // tlpCliente
            // 
            tlpCliente.Anchor = AnchorStyles.Left;
            tlpCliente.AutoSize = true;
            tlpCliente.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCliente.ColumnCount = 2;
            tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCliente.Controls.Add(lblCliente, 0, 0);
            tlpCliente.Controls.Add(lkpCliente, 1, 0);
            tlpCliente.Margin = new Padding(0, 3, 12, 3);
            tlpCliente.Name = "tlpCliente";
            tlpCliente.RowCount = 1;
            tlpCliente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCliente.TabIndex = 6;
            // 
            // lblCliente
            // 
            lblCliente.Anchor = AnchorStyles.Left;
            lblCliente.Margin = new Padding(0, 3, 6, 3);
            lblCliente.Name = "lblCliente";
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente:";
            // 
            // lkpCliente
            // 
            lkpCliente.Anchor = AnchorStyles.Left;
            lkpCliente.Margin = new Padding(0, 3, 0, 3);
            lkpCliente.Name = "lkpCliente";
            lkpCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCliente.Properties.NullText = "(Todos)";
            lkpCliente.Size = new Size(150, 20);
            lkpCliente.TabIndex = 1;
            // 
            // tlpUsuario
            // 
            tlpUsuario.Anchor = AnchorStyles.Left;
            tlpUsuario.AutoSize = true;
            tlpUsuario.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpUsuario.ColumnCount = 2;
            tlpUsuario.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpUsuario.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpUsuario.Controls.Add(lblUsuario, 0, 0);
            tlpUsuario.Controls.Add(lkpUsuario, 1, 0);
            tlpUsuario.Margin = new Padding(0, 3, 12, 3);
            tlpUsuario.Name = "tlpUsuario";
            tlpUsuario.RowCount = 1;
            tlpUsuario.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpUsuario.TabIndex = 7;
            // 
            // lblUsuario
            // 
            lblUsuario.Anchor = AnchorStyles.Left;
            lblUsuario.Margin = new Padding(0, 3, 6, 3);
            lblUsuario.Name = "lblUsuario";
            lblUsuario.TabIndex = 0;
            lblUsuario.Text = "Usuario:";
            // 
            // lkpUsuario
            // 
            lkpUsuario.Anchor = AnchorStyles.Left;
            lkpUsuario.Margin = new Padding(0, 3, 0, 3);
            lkpUsuario.Name = "lkpUsuario";
            lkpUsuario.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpUsuario.Properties.NullText = "(Todos)";
            lkpUsuario.Size = new Size(150, 20);
            lkpUsuario.TabIndex = 1;
            // 
            // tlpVendedor
            // 
            tlpVendedor.Anchor = AnchorStyles.Left;
            tlpVendedor.AutoSize = true;
            tlpVendedor.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpVendedor.ColumnCount = 2;
            tlpVendedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpVendedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpVendedor.Controls.Add(lblVendedor, 0, 0);
            tlpVendedor.Controls.Add(lkpVendedor, 1, 0);
            tlpVendedor.Margin = new Padding(0, 3, 12, 3);
            tlpVendedor.Name = "tlpVendedor";
            tlpVendedor.RowCount = 1;
            tlpVendedor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpVendedor.TabIndex = 8;
            // 
            // lblVendedor
            // 
            lblVendedor.Anchor = AnchorStyles.Left;
            lblVendedor.Margin = new Padding(0, 3, 6, 3);
            lblVendedor.Name = "lblVendedor";
            lblVendedor.TabIndex = 0;
            lblVendedor.Text = "Vendedor:";
            // 
            // lkpVendedor
            // 
            lkpVendedor.Anchor = AnchorStyles.Left;
            lkpVendedor.Margin = new Padding(0, 3, 0, 3);
            lkpVendedor.Name = "lkpVendedor";
            lkpVendedor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpVendedor.Properties.NullText = "(Todos)";
            lkpVendedor.Size = new Size(150, 20);
            lkpVendedor.TabIndex = 1;
            // 
            // tlpCategoria
            // 
            tlpCategoria.Anchor = AnchorStyles.Left;
            tlpCategoria.AutoSize = true;
            tlpCategoria.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCategoria.ColumnCount = 2;
            tlpCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCategoria.Controls.Add(lblCategoria, 0, 0);
            tlpCategoria.Controls.Add(lkpCategoria, 1, 0);
            tlpCategoria.Margin = new Padding(0, 3, 12, 3);
            tlpCategoria.Name = "tlpCategoria";
            tlpCategoria.RowCount = 1;
            tlpCategoria.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCategoria.TabIndex = 9;
            // 
            // lblCategoria
            // 
            lblCategoria.Anchor = AnchorStyles.Left;
            lblCategoria.Margin = new Padding(0, 3, 6, 3);
            lblCategoria.Name = "lblCategoria";
            lblCategoria.TabIndex = 0;
            lblCategoria.Text = "Categoría:";
            // 
            // lkpCategoria
            // 
            lkpCategoria.Anchor = AnchorStyles.Left;
            lkpCategoria.Margin = new Padding(0, 3, 0, 3);
            lkpCategoria.Name = "lkpCategoria";
            lkpCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCategoria.Properties.NullText = "(Todas)";
            lkpCategoria.Size = new Size(150, 20);
            lkpCategoria.TabIndex = 1;
            // 
            // tlpFamilia
            // 
            tlpFamilia.Anchor = AnchorStyles.Left;
            tlpFamilia.AutoSize = true;
            tlpFamilia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFamilia.ColumnCount = 2;
            tlpFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpFamilia.Controls.Add(lblFamilia, 0, 0);
            tlpFamilia.Controls.Add(lkpFamilia, 1, 0);
            tlpFamilia.Margin = new Padding(0, 3, 12, 3);
            tlpFamilia.Name = "tlpFamilia";
            tlpFamilia.RowCount = 1;
            tlpFamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFamilia.TabIndex = 10;
            // 
            // lblFamilia
            // 
            lblFamilia.Anchor = AnchorStyles.Left;
            lblFamilia.Margin = new Padding(0, 3, 6, 3);
            lblFamilia.Name = "lblFamilia";
            lblFamilia.TabIndex = 0;
            lblFamilia.Text = "Familia:";
            // 
            // lkpFamilia
            // 
            lkpFamilia.Anchor = AnchorStyles.Left;
            lkpFamilia.Margin = new Padding(0, 3, 0, 3);
            lkpFamilia.Name = "lkpFamilia";
            lkpFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpFamilia.Properties.NullText = "(Todas)";
            lkpFamilia.Size = new Size(150, 20);
            lkpFamilia.TabIndex = 1;
            lkpFamilia.EditValueChanged += lkpFamilia_EditValueChanged;
            // 
            // tlpSubfamilia
            // 
            tlpSubfamilia.Anchor = AnchorStyles.Left;
            tlpSubfamilia.AutoSize = true;
            tlpSubfamilia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpSubfamilia.ColumnCount = 2;
            tlpSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpSubfamilia.Controls.Add(lblSubfamilia, 0, 0);
            tlpSubfamilia.Controls.Add(lkpSubfamilia, 1, 0);
            tlpSubfamilia.Margin = new Padding(0, 3, 12, 3);
            tlpSubfamilia.Name = "tlpSubfamilia";
            tlpSubfamilia.RowCount = 1;
            tlpSubfamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpSubfamilia.TabIndex = 11;
            // 
            // lblSubfamilia
            // 
            lblSubfamilia.Anchor = AnchorStyles.Left;
            lblSubfamilia.Margin = new Padding(0, 3, 6, 3);
            lblSubfamilia.Name = "lblSubfamilia";
            lblSubfamilia.TabIndex = 0;
            lblSubfamilia.Text = "Subfamilia:";
            // 
            // lkpSubfamilia
            // 
            lkpSubfamilia.Anchor = AnchorStyles.Left;
            lkpSubfamilia.Margin = new Padding(0, 3, 0, 3);
            lkpSubfamilia.Name = "lkpSubfamilia";
            lkpSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpSubfamilia.Properties.NullText = "(Todas)";
            lkpSubfamilia.Size = new Size(150, 20);
            lkpSubfamilia.TabIndex = 1;
            // 
            // tlpTipoCliente
            // 
            tlpTipoCliente.Anchor = AnchorStyles.Left;
            tlpTipoCliente.AutoSize = true;
            tlpTipoCliente.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpTipoCliente.ColumnCount = 3;
            tlpTipoCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTipoCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTipoCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTipoCliente.Controls.Add(lblTipoCliente, 0, 0);
            tlpTipoCliente.Controls.Add(cboTipoCliente, 1, 0);
            tlpTipoCliente.Controls.Add(chkAgruparTipo, 2, 0);
            tlpTipoCliente.Margin = new Padding(0, 3, 12, 3);
            tlpTipoCliente.Name = "tlpTipoCliente";
            tlpTipoCliente.RowCount = 1;
            tlpTipoCliente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpTipoCliente.TabIndex = 12;
            // 
            // lblTipoCliente
            // 
            lblTipoCliente.Anchor = AnchorStyles.Left;
            lblTipoCliente.Margin = new Padding(0, 3, 6, 3);
            lblTipoCliente.Name = "lblTipoCliente";
            lblTipoCliente.TabIndex = 0;
            lblTipoCliente.Text = "Tipo de cliente:";
            // 
            // cboTipoCliente
            // 
            cboTipoCliente.Anchor = AnchorStyles.Left;
            cboTipoCliente.Margin = new Padding(0, 3, 6, 3);
            cboTipoCliente.Name = "cboTipoCliente";
            cboTipoCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboTipoCliente.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboTipoCliente.Size = new Size(150, 20);
            cboTipoCliente.TabIndex = 1;
            // 
            // chkAgruparTipo
            // 
            chkAgruparTipo.Anchor = AnchorStyles.Left;
            chkAgruparTipo.Margin = new Padding(6, 3, 0, 3);
            chkAgruparTipo.Name = "chkAgruparTipo";
            chkAgruparTipo.Properties.Caption = "Agrupar por tipo";
            chkAgruparTipo.Size = new Size(130, 20);
            chkAgruparTipo.TabIndex = 2;
            chkAgruparTipo.CheckedChanged += chkAgruparTipo_CheckedChanged;
            // 
            // chkRestarDev
            // 
            chkRestarDev.Anchor = AnchorStyles.Left;
            chkRestarDev.Margin = new Padding(0, 3, 12, 3);
            chkRestarDev.Name = "chkRestarDev";
            chkRestarDev.Properties.Caption = "Restar devoluciones (neto)";
            chkRestarDev.Size = new Size(200, 20);
            chkRestarDev.TabIndex = 13;
            chkRestarDev.ToolTip = "Resta las notas de crédito (devoluciones) del periodo para mostrar la venta NETA. Aplica al modo «Por documento»; se omite al filtrar por usuario, vendedor o tipo de cliente, porque las notas de crédito no guardan ese dato.";
            chkRestarDev.CheckedChanged += chkRestarDev_CheckedChanged;
            // 
            // btnConsultar
            // 
            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Margin = new Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 28);
            btnConsultar.TabIndex = 14;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;
            // 
            // btnExcel
            // 
            btnExcel.Anchor = AnchorStyles.Left;
            btnExcel.Margin = new Padding(0, 3, 12, 3);
            btnExcel.Name = "btnExcel";
            btnExcel.Size = new Size(120, 28);
            btnExcel.TabIndex = 15;
            btnExcel.Text = "Exportar Excel";
            btnExcel.Click += btnExcel_Click;
            // 
            // btnPdf
            // 
            btnPdf.Anchor = AnchorStyles.Left;
            btnPdf.Margin = new Padding(0, 3, 0, 3);
            btnPdf.Name = "btnPdf";
            btnPdf.Size = new Size(110, 28);
            btnPdf.TabIndex = 16;
            btnPdf.Text = "Exportar PDF";
            btnPdf.Click += btnPdf_Click;
            // 
            // lblEstado
            // 
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstado.Dock = DockStyle.Bottom;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(10, 5, 10, 5);
            lblEstado.TabIndex = 2;
            lblEstado.Text = "Elija el periodo y presione Consultar.";
            // 
            // grid
            // 
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            // 
            // view
            // 
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            // 
            // FrmReporteVentas
            // 
            ClientSize = new Size(1084, 601);
            Controls.Add(grid);
            Controls.Add(flpFiltros);
            Controls.Add(lblEstado);
            MinimumSize = new Size(880, 480);
            Name = "FrmReporteVentas";
            StartPosition = FormStartPosition.CenterScreen;
            Text = TituloDocumento;
            Load += FrmReporteVentas_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpDesde.ResumeLayout(false);
            tlpDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
            tlpHasta.ResumeLayout(false);
            tlpHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)rgModo.Properties).EndInit();
            tlpTienda.ResumeLayout(false);
            tlpTienda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).EndInit();
            tlpCaja.ResumeLayout(false);
            tlpCaja.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCaja.Properties).EndInit();
            tlpAlmacen.ResumeLayout(false);
            tlpAlmacen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpAlmacen.Properties).EndInit();
            tlpCliente.ResumeLayout(false);
            tlpCliente.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).EndInit();
            tlpUsuario.ResumeLayout(false);
            tlpUsuario.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpUsuario.Properties).EndInit();
            tlpVendedor.ResumeLayout(false);
            tlpVendedor.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpVendedor.Properties).EndInit();
            tlpCategoria.ResumeLayout(false);
            tlpCategoria.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).EndInit();
            tlpFamilia.ResumeLayout(false);
            tlpFamilia.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).EndInit();
            tlpSubfamilia.ResumeLayout(false);
            tlpSubfamilia.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).EndInit();
            tlpTipoCliente.ResumeLayout(false);
            tlpTipoCliente.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboTipoCliente.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkAgruparTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkRestarDev.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
