using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Franquicias;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;

namespace IxriZo.Consultas.Ventas;

sealed partial class FrmReporteTotalesVentas
{
    /// <summary>
    /// El alcance de franquicias no deja ver cifras: vacía el reporte y dice el motivo.
    /// </summary>
    void MostrarSinVentas(Peticion p)
    {
        // The reason for the empty report is kept in a field. The credit-note notice is cleared so
        // no message from an earlier query is left showing.
        _avisoSinCifras = FranquiciaAlcance.Aviso(p.SinVentas);
        _avisoNc = "";
        Vaciar();
        Estado($"{_avisoSinCifras}   ·   Periodo consultado: {p.Desde:dd/MM/yyyy} al {p.Hasta:dd/MM/yyyy}.",
            IxriZo.Helpers.ColorSemantico.Neutro);
    }

    // -------- preparar (lee los controles: solo en el hilo de la interfaz) ------

    Peticion PrepararPeticion(DateTime desde, DateTime hasta)
    {
        // This reads WinForms controls, so PrepararPeticion must run on the UI thread. Leer then
        // runs off it, using only the snapshot in Peticion.
        var eje = EjeElegido();
        bool comparar = _chkComparar.Checked;
        var (antDesde, antHasta) = comparar ? PeriodoAnterior(desde, hasta) : default;

        // Los parámetros del periodo van en el comando. Nunca concatenados en el SQL.
        var cmd = new SqlCommand();
        _barCatalogo.AgregarParametros(cmd);
        cmd.Parameters.Add("@Desde", SqlDbType.DateTime).Value = desde;
        cmd.Parameters.Add("@Hasta", SqlDbType.DateTime).Value = hasta;
        if (comparar)
        {
            cmd.Parameters.Add("@DesdeAnt", SqlDbType.DateTime).Value = antDesde;
            cmd.Parameters.Add("@HastaAnt", SqlDbType.DateTime).Value = antHasta;
        }

        // La meta solo se busca cuando el eje es solo la fecha o solo el mes. La cuenta va
        // aparte, al leer, con el filtro de tienda del reporte.
        string? tipoMeta = null;
        var tiendasMeta = new List<int>();
        bool todasMeta = false;
        string avisoMeta = "";
        // The goal exists only for a single-axis "Fecha" or "Mes" report. Any added axis, such as
        // a store, leaves tipoMeta null and Leer adds no Meta column.
        bool diario = eje.Count == 1 && eje[0] == "Fecha";
        bool mensual = eje.Count == 1 && eje[0] == "Mes";
        if (diario || mensual)
        {
            try
            {
                var tiendas = ReporteFiltros.Seleccionados(_cboTiendas);
                tiendasMeta = FranquiciaReportGuard.IdsEfectivosTiendas(tiendas);
                // "All stores" for the goal holds only when nothing is selected and the franchise
                // scope is not restricted. A restricted user with an empty selection still gets
                // just their effective stores.
                todasMeta = tiendas.Count == 0 && !FranquiciaReportGuard.AlcanceTiendas().Restringido;
                tipoMeta = diario ? "Diario" : "Mensual";
            }
            catch (Exception mex)
            {
                // A failure here only drops the goal column. The report still runs, and the folio
                // in the message points to the logged error.
                var folioMeta = ErroresUi.Registrar("FrmReporteTotalesVentas.Meta", mex);
                avisoMeta = $"no se pudo leer la meta de ventas (folio {folioMeta}): la columna de meta no se pinta";
            }
        }

        var p = new Peticion
        {
            Desde = desde,
            Hasta = hasta,
            Eje = eje,
            Metodo = MetodoElegido(),
            CosteoTexto = _cboMetodo.Text ?? string.Empty,
            PuedeVerCosto = _puedeVerCosto,
            Comparar = comparar,
            AntDesde = antDesde,
            AntHasta = antHasta,
            Comando = cmd,
            TipoMeta = tipoMeta,
            TiendasMeta = tiendasMeta,
            TodasMeta = todasMeta,
            AvisoMeta = avisoMeta
        };
        LeerFiltros(p);
        return p;
    }

    // -------- leer (red: sin tocar la pantalla) ----------------------------------

    Resultado Leer(Peticion p)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

        // El costeo se resuelve sobre la conexión que se usa.
        var plan = ResolverCosto(cnn, "dv", CostoDeHoy("a", true), p.Metodo);

        string sql = TotalesVentasSql.Construir(ArmarOpciones(cnn, plan, p), p.Comando, out bool paraGrid);

        // The command built in PrepararPeticion is disposed here, so a Peticion can be read only
        // once. Re-running a query needs a new Peticion.
        using var cmd = p.Comando;
        cmd.Connection = cnn;
        cmd.CommandText = sql;
        cmd.CommandTimeout = 180;

        var dt = ConsultaSqlDiag.Llenar(cmd, "FrmReporteTotalesVentas");

        // Users without cost permission get the table with every cost and profit column removed
        // before it reaches the grid. A new cost-derived column must be added to this list, or it
        // will show.
        if (!p.PuedeVerCosto)
        {
            foreach (var col in new[] { "Costo", "Utilidad", "UtCostoPct", "UtVentaPct",
                "RenglonesCostoHoy", "UtilidadAnterior",
                "DifUtilidad", "VarUtilidadPct", "UtVentaPctAnterior", "DifUtVentaPctPP",
                "UtCostoPctAnterior", "DifUtCostoPctPP", "SubtotalAnterior" })
                if (dt.Columns.Contains(col)) dt.Columns.Remove(col);
        }

        // La columna Meta solo en el eje diario o mensual, y solo para el que trae una meta.
        var (hayMeta, metaTipo, avisoMeta) = AgregarMeta(dt, p);
        return new Resultado(dt, plan, paraGrid, hayMeta, metaTipo, avisoMeta);
    }

    // -------- pintar (UI) ---------------------------------------------------------

    void Pintar(Peticion p, Resultado r)
    {
        _ejeConsultado = p.Eje;
        _ncEnConsulta = r.ConNotasCredito;
        _comparandoEnConsulta = p.Comparar;
        // The previous-period dates are kept only while comparing. Otherwise the old values stay
        // from an earlier query and must not be read.
        if (p.Comparar) { _antDesde = p.AntDesde; _antHasta = p.AntHasta; }

        _compEnConsulta = p.CompEnConsulta;
        _motivoComp = p.MotivoComp;
        _hayMeta = r.HayMeta;
        _metaTipo = r.MetaTipo;
        _avisoMeta = r.AvisoMeta;

        _desdeConsultado = p.Desde;
        _hastaConsultado = p.Hasta;
        _costeoConsultado = p.CosteoTexto;
        _restarDevConsultado = p.RestarDevoluciones;
        // El aviso de notas de crédito dice por qué no se restaron.
        _avisoNc = r.ConNotasCredito && p.SinNotasCredito != MotivoSinCifras.Ninguno
            ? FranquiciaAlcance.Aviso(p.SinNotasCredito)
            : "";
        // Quitar la columna que ya no hace falta (el grid reconstruye al fijar la fuente).
        if (_avisoNc.Length > 0 && r.Tabla.Columns.Contains("NotasCredito"))
            r.Tabla.Columns.Remove("NotasCredito");

        // Rearmar el grid desde cero: si quedan los grupos de la consulta anterior, el grid
        // choca porque la nueva consulta trae otras columnas.
        _grid.DataSource = null;
        // Grouping and sorting go before the columns. Groups that point to columns the new table
        // lacks would fail when the grid rebinds.
        _view.ClearGrouping();
        _view.ClearSorting();
        _view.Columns.Clear();
        _grid.DataSource = r.Tabla;

        PintarColumnas();
        Resumir(r.Tabla, r.Plan);
        PintarGrafica();
        // Settings are saved only after a successful paint, so a query that fails leaves the
        // previous saved settings in place.
        GuardarConfig();
    }

    // -------- lectura de los controles --------------------------------------------

    static CostoVentaSql.Plan ResolverCosto(SqlConnection cnn, string aliasDetalle,
        string costoDeHoy, Core.Inventario.MetodoCosteo metodo) =>
        CostoVentaSql.Resolver(cnn, "DetalleVentas", aliasDetalle, costoDeHoy, metodo);

    string CostoDeHoy(string aliasArticulo, bool conExistencias)
    {
        // Without a known item cost column the current cost is 0. With stock enabled, the stock's
        // average cost takes priority and the item cost is the fallback.
        string fuente = _colCostoArticulo != null ? $"ISNULL({aliasArticulo}.[{_colCostoArticulo}], 0)" : "0";
        return conExistencias && _usarExistencias ? $"ISNULL(ec.CostoPromedio, {fuente})" : fuente;
    }

    void AplicarPreset()
    {
        if (_preset == null) return;
        // Limpiar lo que este preset no tenga: nunca heredar el eje de la consulta anterior.
        foreach (var chk in new[] { _chkTienda, _chkAlmacen, _chkCaja, _chkDia, _chkHora, _chkDiaSemana,
            _chkCajero, _chkVendedor, _chkCliente, _chkMes, _chkTasaIeps, _chkSemana })
            chk.Checked = false;
        _rgAgrupador.EditValue = "";

        void Marcar(CheckEdit chk) => MarcarSiHabilitado(chk);
        foreach (var c in _preset.Eje)
            switch (c)
            {
                case "Tienda": Marcar(_chkTienda); break;
                case "Almacen": Marcar(_chkAlmacen); break;
                case "Caja": Marcar(_chkCaja); break;
                case "Fecha": Marcar(_chkDia); break;
                case "Mes": Marcar(_chkMes); break;
                case "Hora": Marcar(_chkHora); break;
                case "DiaSemana": Marcar(_chkDiaSemana); break;
                case "TasaIeps": Marcar(_chkTasaIeps); break;
                case "Semana": Marcar(_chkSemana); break;
                case "Cajero": Marcar(_chkCajero); break;
                case "Vendedor": Marcar(_chkVendedor); break;
                case "Cliente": Marcar(_chkCliente); break;
                // "Clave" and "Articulo" both select the item grouper, which always adds the pair
                // together.
                case "Clave":
                case "Articulo": PonerAgrupador("art", true); break;
                // A grouper is set only when the database has that column. Otherwise the preset
                // leaves the grouper empty.
                case "Categoria": PonerAgrupador("cat", _tieneCatArt); break;
                case "Familia": PonerAgrupador("fam", _tieneFamArt); break;
                case "Subfamilia": PonerAgrupador("sub", _tieneSubfamArt); break;
                case "Tipo": PonerAgrupador("tipo", _tieneArtTipo); break;
                case "Proveedor": PonerAgrupador("prov", _tieneArtProveedor); break;
            }

        if (_preset.Promedios)
            _chkTicketProm.Checked = _chkArtProm.Checked = true;
        if (_preset.AbrirEnGrafica)
            _tabs.SelectedTabPage = _pgGraficas;
    }

    void PonerAgrupador(string clave, bool disponible)
    {
        if (disponible) _rgAgrupador.EditValue = clave;
    }

    List<string> EjeElegido()
    {
        var eje = new List<string>();
        if (_chkTienda.Checked && _tieneTienda) eje.Add("Tienda");
        // Warehouse comes only from inventory movement lines, so it needs both the movement table
        // and its warehouse column.
        if (_chkAlmacen.Checked && _tieneMovInv && _tieneMovAlmacen) eje.Add("Almacen");   // solo de las líneas de inventario
        if (_chkCaja.Checked && _tieneCaja) eje.Add("Caja");
        if (_chkCajero.Checked) eje.Add("Cajero");
        if (_chkVendedor.Checked && _tieneVendedor) eje.Add("Vendedor");
        if (_chkCliente.Checked) eje.Add("Cliente");

        // Solo uno de los tres estilos de fecha se agrega: el mes manda sobre la semana y
        // la semana sobre el día.
        if (_chkMes.Checked) eje.Add("Mes");
        else if (_chkSemana.Checked) eje.Add("Semana");
        else if (_chkDia.Checked) eje.Add("Fecha");

        if (_chkDiaSemana.Checked) eje.Add("DiaSemana");
        if (_chkTasaIeps.Checked) eje.Add("TasaIeps");
        if (_chkHora.Checked) eje.Add("Hora");

        switch (_rgAgrupador.EditValue?.ToString())
        {
            case "art": eje.Add("Clave"); eje.Add("Articulo"); break;
            case "cat": eje.Add("Categoria"); break;
            case "fam": eje.Add("Familia"); break;
            case "sub": eje.Add("Subfamilia"); break;
            // Tipo and Proveedor check availability again because a saved config can restore the
            // grouper value on a database that lacks the column.
            case "tipo": if (_tieneArtTipo) eje.Add("Tipo"); break;
            case "prov": if (_tieneArtProveedor) eje.Add("Proveedor"); break;
        }
        return eje;
    }

    void LeerFiltros(Peticion p)
    {
        var eje = p.Eje;

        // Las listas de ids seleccionados. Una lista vacía es "sin filtro".
        var almacenes = ReporteFiltros.Seleccionados(_cboAlmacenes);
        var cajas = ReporteFiltros.Seleccionados(_cboCajas);
        var cajeros = ReporteFiltros.Seleccionados(_cboCajeros);
        var vendedores = ReporteFiltros.Seleccionados(_cboVendedores);

        // A missing store column still gets the franchise lock, so a restricted user never sees
        // unfiltered sales.
        string filtroVentas = (_tieneTienda
            ? ReporteFiltros.FiltroTiendaCandado("v.IdTienda", _cboTiendas)
            : ReporteFiltros.CandadoFranquicia())
            + (_tieneCaja ? ReporteFiltros.InClause("v.IdCaja", cajas) : "")
            + ReporteFiltros.InClause("v.IdUsuario", cajeros)
            + (_tieneVendedor ? ReporteFiltros.InClause("v.IdVendedor", vendedores) : "")
            + (_tieneCancel ? " AND ISNULL(v.Cancelada,0) = 0" : "");

        string filtroDevoluciones = _tieneTienda
            ? ReporteFiltros.FiltroTiendaCandado("vd.IdTienda", _cboTiendas)
            : ReporteFiltros.CandadoFranquicia();
        // Returns are filtered only when the list is non-empty. For the sales filter, an empty
        // list in InClause is treated as no filter.
        if (_tieneCaja && cajas.Count > 0) filtroDevoluciones += ReporteFiltros.InClause("vd.IdCaja", cajas);
        if (cajeros.Count > 0) filtroDevoluciones += ReporteFiltros.InClause("vd.IdUsuario", cajeros);
        if (_tieneVendedor && vendedores.Count > 0) filtroDevoluciones += ReporteFiltros.InClause("vd.IdVendedor", vendedores);
        // Returns without an originating sale (IdVenta null) stay in. Only returns linked to a
        // cancelled sale are dropped.
        if (_tieneCancel) filtroDevoluciones += " AND (vd.IdVenta IS NULL OR ISNULL(vd.Cancelada,0) = 0)";
        // Solo las líneas de inventario se acotan por almacén.
        if (almacenes.Count > 0 && _tieneMovAlmacen)
            filtroDevoluciones += " AND md.id_almacen IN (" + string.Join(",", almacenes) + ")";

        // Las notas de crédito se acotan por la tienda que las registró.
        string candadoNotasCredito = _tieneFactIdVenta && _tieneTienda
            ? ReporteFiltros.FiltroTiendaCandado("vn.IdTienda", _cboTiendas)
            : ReporteFiltros.CandadoFranquicia();

        // Decide si el alcance de franquicias deja ver las ventas y las notas de crédito,
        // y por qué motivo no.
        bool restringido = FranquiciaReportGuard.AlcanceTiendas().Restringido;
        // The effective store count matters only under a restricted scope. Otherwise it stays 0
        // and does not limit anything.
        int tiendasEfectivas = restringido
            ? FranquiciaReportGuard.IdsEfectivosTiendas(ReporteFiltros.Seleccionados(_cboTiendas)).Count : 0;
        p.SinVentas = FranquiciaAlcance.SinVentas(restringido, tiendasEfectivas, _tieneTienda);
        p.SinNotasCredito = FranquiciaAlcance.SinNotasCredito(restringido, tiendasEfectivas,
            _tieneTienda, _tieneFactIdVenta);

        // Los filtros de catálogo: los del artículo y los del cliente.
        string filtroArticulo = _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
        {
            ColCategoria = _tieneCatArt ? "a.IdCategoria" : null,
            ColFamilia = _tieneFamArt ? "a.IdFamilia" : null,
            ColSubfamilia = _tieneSubfamArt ? "a.IdSubfamilia" : null,
            ColProveedor = _tieneArtProveedor ? "a.IdProveedor" : null,
            ColTipoArticulo = _tieneArtTipo ? "a.Tipo" : null
        });
        string filtroCliente = _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
        {
            ColCliente = "v.IdCliente",
            ColIdClienteParaTipo = "v.IdCliente"
        });
        string filtroClienteDevol = _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
        {
            ColCliente = "vd.IdCliente",
            ColIdClienteParaTipo = "vd.IdCliente"
        });
        filtroVentas += filtroCliente;
        filtroDevoluciones += filtroClienteDevol;
        if (_tieneFactIdVenta)
            candadoNotasCredito += _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
            {
                ColCliente = "vn.IdCliente",
                ColIdClienteParaTipo = "vn.IdCliente"
            });

        // El comprometido se acota con los mismos filtros de tienda, caja, cajero,
        // vendedor y cliente.
        string candadoComprometido = ReporteFiltros.FiltroTiendaCandado("p.IdTienda", _cboTiendas);
        if (_ctxPedidos.TieneCaja && cajas.Count > 0)
            candadoComprometido += ReporteFiltros.InClause("p.IdCaja", cajas);
        if (_ctxPedidos.TieneUsuario && cajeros.Count > 0)
            candadoComprometido += ReporteFiltros.InClause("p.IdUsuario", cajeros);
        if (_ctxPedidos.TieneVendedor && vendedores.Count > 0)
            candadoComprometido += ReporteFiltros.InClause("p.IdVendedor", vendedores);
        if (_ctxPedidos.TieneCliente)
            candadoComprometido += _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
            {
                ColCliente = "p.IdCliente",
                ColIdClienteParaTipo = "p.IdCliente"
            });

        // La rama de pedidos comprometidos: solo si se puede ubicar en el eje elegido y
        // no hay un filtro de artículo puesto.
        string motivoComp = "";
        bool chkCompOk = _chkComprometido.Checked
            && PedidoComprometidoSql.PuedeUbicar(_ctxPedidos, eje, almacenes.Count > 0, out motivoComp);
        if (chkCompOk && filtroArticulo.Length > 0)
        {
            chkCompOk = false;
            motivoComp = "los pedidos comprometidos no se pintan con un filtro de artículo puesto (categoría, familia, subfamilia, proveedor o tipo): el pedido todavía no es un renglón de venta y no se puede acotar con la misma regla";
        }
        // The reason is cleared when the box is unchecked, so a message appears only when the user
        // asked for committed orders and they could not be shown.
        if (!_chkComprometido.Checked) motivoComp = "";

        // Fechar la venta por el pedido de origen, si se puede.
        bool chkFechaPedidoOk = _chkFechaPedido.Checked && _ctxPedidos.PuedeFecharPorPedido;

        int minutosCorte = MinutosCorte();

        // --- un instantáneo para la red (ver Peticion) ---
        p.Almacenes = almacenes;
        p.MinutosCorte = minutosCorte;
        p.RestarDevoluciones = _chkRestarDev.Checked;
        p.Alineacion = AlineacionElegida();
        p.DiasDelPeriodo = DiasDelPeriodo(p.Desde, p.Hasta);
        p.FiltroVentas = filtroVentas;
        p.FiltroDevoluciones = filtroDevoluciones;
        p.CandadoNotasCredito = candadoNotasCredito;
        p.FiltroArticulo = filtroArticulo;
        // A client filter cannot reach credit notes that have no link to a sale, so those notes
        // are excluded rather than counted for every client.
        p.ExcluirNotasCredito = filtroCliente.Length > 0 && !_tieneFactIdVenta;
        p.CompEnConsulta = chkCompOk;
        p.MotivoComp = motivoComp;
        p.RamaComprometido = chkCompOk ? PedidoComprometidoSql.Rama(_ctxPedidos, candadoComprometido, minutosCorte) : "";
        p.JoinPedidoOrigen = chkFechaPedidoOk ? PedidoComprometidoSql.JoinPedidoOrigen(_ctxPedidos, "v", "po") : "";
        // The sale date expression is always set, with or without the origin-order join, so the
        // SQL always has a date to group by.
        p.ExprFechaVenta = PedidoComprometidoSql.FechaVenta(_ctxPedidos, "v", chkFechaPedidoOk, "po");
    }

    TotalesVentasSql.Opciones ArmarOpciones(SqlConnection cnn, CostoVentaSql.Plan plan, Peticion p)
    {
        // La vista de piezas con explosión de compuestos: se usa si existe.
        bool conVistaPiezas = PiezasVendidasSql.UsarVista(cnn);

        return new TotalesVentasSql.Opciones
        {
            TieneTienda = _tieneTienda, TieneCaja = _tieneCaja, TieneVendedor = _tieneVendedor,
            TieneCancel = _tieneCancel, TieneIva = _tieneIva, TieneIeps = _tieneIeps,
            TieneTotalLinea = _tieneTotalLinea, TieneDescLinea = _tieneDescLinea,
            TieneMovInv = _tieneMovInv, TieneMovPrecio = _tieneMovPrecio,
            TieneMovTienda = _tieneMovTienda, TieneMovCaja = _tieneMovCaja,
            TieneMovAlmacen = _tieneMovAlmacen, TieneFacturas = _tieneFacturas,
            TieneFactSerie = _tieneFactSerie, TieneFactCancel = _tieneFactCancel,
            TieneFactIdVenta = _tieneFactIdVenta,
            CostoUnitarioVenta = plan.CostoUnitario,
            // Las devoluciones se valoran con el mismo método de costeo.
            CostoUnitarioDevolucion = ResolverCosto(cnn, "dvd", CostoDeHoy("ax", false), p.Metodo).CostoUnitario,
            ColumnaCongelada = plan.ColumnaCongelada,
            UsarExistencias = _usarExistencias,
            ExistenciasPorAlmacen = ReporteFiltros.ColExiste(cnn, "Existencias", "IdAlmacen"),
            Eje = p.Eje, Almacenes = _tieneMovInv && _tieneMovAlmacen ? p.Almacenes : new List<int>(),
            MinutosCorte = p.MinutosCorte, RestarDevoluciones = p.RestarDevoluciones,
            CompararAnioAnterior = p.Comparar, Alineacion = p.Alineacion,
            DiasDelPeriodo = p.DiasDelPeriodo,
            TieneArtTipo = _tieneArtTipo, TieneArtProveedor = _tieneArtProveedor,
            FiltroVentas = p.FiltroVentas, FiltroDevoluciones = p.FiltroDevoluciones,
            CandadoNotasCredito = p.CandadoNotasCredito, FiltroArticulo = p.FiltroArticulo,
            ExcluirNotasCredito = p.ExcluirNotasCredito,
            RamaComprometido = p.RamaComprometido, JoinPedidoOrigen = p.JoinPedidoOrigen,
            ExprFechaVenta = p.ExprFechaVenta,
            ConVistaPiezas = conVistaPiezas,
            // Los compuestos en el Kardex solo se buscan cuando se usa la vista de piezas.
            ConCompuestoEnKardex = conVistaPiezas && PiezasVendidasSql.HayCompuestoEnKardex(cnn)
        };
    }

    (DateTime, DateTime) PeriodoAnterior(DateTime desde, DateTime hasta)
    {
        switch (AlineacionElegida())
        {
            // Lo mismo calendario, un año antes: 1–28 mayo 2025 se compara con 1–28 mayo 2024.
            case TotalesVentasSql.AlineacionAnterior.MismoMes:
                // AddYears clamps 29 February to 28 February in a non-leap year, so a period
                // ending on 29 February compares with one ending on the 28th.
                return (desde.AddYears(-1), hasta.AddYears(-1));

            // Lo inmediatamente anterior, con la misma longitud que el periodo elegido.
            // Con "Mes" el anterior es el mes anterior.
            case TotalesVentasSql.AlineacionAnterior.PeriodoAnterior:
                // The "Mes" check shifts by calendar months, so 1–31 March compares with 1–28
                // February (AddMonths clamps to the month's last day). Other axes shift by the day
                // count of the period: 10–16 June (7 days) compares with 3–9 June.
                return _chkMes.Checked
                    ? (desde.AddMonths(-1), hasta.AddMonths(-1))
                    : (desde.AddDays(-DiasDelPeriodo(desde, hasta)), hasta.AddDays(-DiasDelPeriodo(desde, hasta)));

            // El mismo día de la semana, 52 semanas antes.
            default:
                // 364 days is exactly 52 weeks, so every date keeps its day of the week: a Monday
                // maps to a Monday a year earlier. This differs from AddYears, which keeps the
                // calendar day instead.
                return (desde.AddDays(-364), hasta.AddDays(-364));
        }
    }

    static int DiasDelPeriodo(DateTime desde, DateTime hasta) =>
        Math.Max(1, (int)(hasta.Date - desde.Date).TotalDays + 1);

    // -------- configuración guardada ----------------------------------------------
    // La clave lleva el preset y el id de usuario: cada quien conserva su configuración
    // y cada preset tiene la suya.
    static string ClaveConfig(string preset)
        => $"RPT_TOTVTAS_{(preset.Length > 0 ? preset.ToUpperInvariant() + "_" : "")}U{Program.UsuarioActual?.IdUsuario ?? 0}";

    /// <summary>
    /// Guarda el periodo, el costeo, el agrupador, los filtros y las casillas en el config
    /// del usuario. Se llama en Pintar, tras cada consulta.
    /// </summary>
    void GuardarConfig()
    {
        try
        {
            var partes = new List<string>
            {
                "periodo=" + (_cboPeriodo.SelectedIndex > 0 ? _cboPeriodo.Text : ""),
                "comparaCon=" + _cboComparaCon.Text,
                "costeo=" + _cboMetodo.Text,
                "agrup=" + _rgAgrupador.EditValue,
                "tiendas=" + _cboTiendas.EditValue,
                "cajas=" + _cboCajas.EditValue,
                "almacenes=" + _cboAlmacenes.EditValue,
                "cajeros=" + _cboCajeros.EditValue,
                "vendedores=" + _cboVendedores.EditValue
            };
            foreach (var (clave, c) in CasillasGuardables())
                partes.Add($"{clave}={(c.Checked ? "1" : "0")}");
            new IxriZo.Configuracion.ConfigService().Set(ClaveConfig(ClavePreset), string.Join("|", partes));
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmReporteTotalesVentas] guardar config: " + ex.Message); }
    }

    void RestaurarConfig()
    {
        try
        {
            var cfg = new IxriZo.Configuracion.ConfigService();
            var s = cfg.Get(ClaveConfig(ClavePreset)) ?? "";
            if (s.Length == 0) return;
            var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var par in s.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = par.IndexOf('=');
                // A pair with no "=" or an empty key is skipped. Later duplicates overwrite
                // earlier ones. Key matching ignores case.
                if (i > 0) mapa[par[..i]] = par[(i + 1)..];
            }
            CapturaMapa capM = new() { mapa = mapa };
            string Q(string k) => LeerValor(k, ref capM);
            void Rt(CheckedComboBoxEdit combo, string k) => AplicarCombo(combo, k, ref capM);
            foreach (var (clave, c) in CasillasGuardables())
                if (c.Enabled && mapa.TryGetValue(clave, out var v)) c.Checked = v == "1";
            var metGuard = Q("costeo");
            if (metGuard.Length > 0 && _cboMetodo.Enabled) _cboMetodo.Text = metGuard;
            var compara = Q("comparaCon");
            if (compara.Length > 0) _cboComparaCon.Text = compara;
            var agrup = Q("agrup");
            if (agrup.Length > 0) _rgAgrupador.EditValue = agrup;
            Rt(_cboTiendas, "tiendas");
            Rt(_cboCajas, "cajas");
            Rt(_cboAlmacenes, "almacenes");
            Rt(_cboCajeros, "cajeros");
            Rt(_cboVendedores, "vendedores");
            // Al final: el rango setea DateEdits y volvería a disparar.
            var periodo = Q("periodo");
            // The period goes last because setting the dates fires events that would act on a
            // half-restored form.
            if (periodo.Length > 0) { _cboPeriodo.Text = periodo; AplicarPeriodoRapido(); }
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmReporteTotalesVentas] restaurar config: " + ex.Message); }
    }

    IEnumerable<(string clave, DevExpress.XtraEditors.CheckEdit c)> CasillasGuardables()
    {
        yield return ("dTienda", _chkTienda); yield return ("dAlmacen", _chkAlmacen);
        yield return ("dCaja", _chkCaja); yield return ("dDia", _chkDia);
        yield return ("dHora", _chkHora); yield return ("dMes", _chkMes);
        yield return ("dDiaSem", _chkDiaSemana); yield return ("dCajero", _chkCajero);
        yield return ("dVendedor", _chkVendedor);
        yield return ("dTasaIeps", _chkTasaIeps); yield return ("dSemana", _chkSemana); yield return ("dCliente", _chkCliente);
        yield return ("restarDev", _chkRestarDev);
        yield return ("ticketProm", _chkTicketProm); yield return ("artProm", _chkArtProm);
        yield return ("turno", _chkTurno);
        yield return ("comparar", _chkComparar); yield return ("comprometido", _chkComprometido);
        yield return ("fechaPedido", _chkFechaPedido);
    }

    /// <summary>Llena la fecha según el periodo escogido. Con "Rango" no toca nada:
    /// quedan las que se hayan puesto a mano.</summary>
    void AplicarPeriodoRapido()
    {
        if (_cboPeriodo.SelectedIndex <= 0) return;
        var hoy = IxriZo.Configuracion.HorarioSistema.Ahora().Date;               // el día del sistema
        // DayOfWeek puts Sunday at 0. Adding 6 and taking mod 7 counts days since Monday, so on a
        // Sunday this steps back 6 days.
        var lunesActual = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));   // lunes de esta semana
        var mesActual = new DateTime(hoy.Year, hoy.Month, 1);
        var (desde, hasta) = _cboPeriodo.Text switch
        {
            "Hoy" => (hoy, hoy),
            "Ayer" => (hoy.AddDays(-1), hoy.AddDays(-1)),
            "Esta semana" => (lunesActual, hoy),
            "Semana anterior" => (lunesActual.AddDays(-7), lunesActual.AddDays(-1)),
            "Este mes" => (mesActual, hoy),
            "Mes anterior" => (mesActual.AddMonths(-1), mesActual.AddDays(-1)),
            "Este año" => (new DateTime(hoy.Year, 1, 1), hoy),
            "Año anterior" => (new DateTime(hoy.Year - 1, 1, 1), new DateTime(hoy.Year - 1, 12, 31)),
            _ => (_dtDesde.DateTime.Date, _dtHasta.DateTime.Date)
        };
        // The flag marks these changes as coming from code, so date-change handlers can ignore
        // them.
        _aplicandoPeriodo = true;
        try { _dtDesde.DateTime = desde; _dtHasta.DateTime = hasta; }
        finally { _aplicandoPeriodo = false; }
    }

    /// <summary>
    /// La alineación del periodo anterior: el selector de comparación manda; si no, con el
    /// mes se compara el mismo mes del año previo y, sin él, las 52 semanas anteriores.
    /// </summary>
    TotalesVentasSql.AlineacionAnterior AlineacionElegida()
    {
        // Index 1 of the comparison selector forces the immediately preceding period. Any other
        // index falls back to a rule that depends on whether the month axis is checked.
        if (_cboComparaCon.SelectedIndex == 1) return TotalesVentasSql.AlineacionAnterior.PeriodoAnterior;
        if (_chkMes.Checked) return TotalesVentasSql.AlineacionAnterior.MismoMes;
        return TotalesVentasSql.AlineacionAnterior.CincuentaYDosSemanas;
    }
}
