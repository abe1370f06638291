namespace IxriZo.Trazabilidad
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using Microsoft.Data.SqlClient;
    using IxriZo.Articulos;
    using IxriZo.Core.Articulos;
    using IxriZo.Core.Datos;
    using IxriZo.Core.Franquicias;
    using IxriZo.Core.Impresion;
    using IxriZo.Core.Inventario;
    using IxriZo.Franquicias;
    using IxriZo.Helpers;

    /// <summary>
    /// Existencia desglosada hasta la pieza. El árbol va así: variedad (artículo) ▸ almacén ▸
    /// pieza ▸ la salida o venta que la descontó.
    ///
    /// <para>
    /// De dónde sale cada nivel:
    /// </para>
    /// <para>
    /// • Pieza (Lotes): Numero, Tono, Ancho, CantidadInicial, CantidadActual, Estado,
    ///   Almacen (texto) e IdAlmacen.
    /// </para>
    /// <para>
    /// • Pieza ↘ venta (MovimientosLote): TipoMovimiento 'SALIDA' o 'MERMA'. Con TipoDocumento
    ///   'VENTA' o 'V', el IdDocumento es el IdVenta. De Ventas salen el Folio, la Fecha, el
    ///   cliente y si se canceló. El precio y el total salen de DetalleVentas y los pagos de
    ///   Pagos. Lo que no es venta se lista con su tipo y su documento.
    /// </para>
    ///
    /// <para>CONTRATO: SOLO LECTURA. Ninguna consulta escribe en la base: no cierra piezas,
    /// no arregla existencias y no repara nada.</para>
    /// </summary>
    public static class ExistenciasPorPiezaRepo
    {
        public const string ColId = "Id";
        public const string ColPadre = "IdPadre";
        public const string ColNivel = "Nivel";

        // Niveles del árbol. El 3 son las salidas de la pieza (MovimientosLote).
        public const int NivelArticulo = 0;
        public const int NivelAlmacen = 1;
        public const int NivelPieza = 2;
        public const int NivelSalida = 3;
        /// <summary>A quién se le vendió la pieza. Va bajo la venta.</summary>
        public const int NivelCliente = 4;
        /// <summary>Cómo se pagó esa venta. Va bajo el cliente.</summary>
        public const int NivelFormaPago = 5;

        public static ExistenciasPorPieza Consultar(string filtro, bool soloConPiezas) =>
            Consultar(new FiltroPiezas { Texto = filtro, SoloConPiezas = soloConPiezas, ConVentas = false });

        public static ExistenciasPorPieza Consultar(FiltroPiezas filtro)
        {
            // Any failure becomes a result with FalloConsulta set and an empty node table with the
            // full schema, so callers can bind it without a null check.
            try
            {
                var (soloLasSuyas, suyas) = FranquiciaReportGuard.AlcanceAlmacenes();
                using var cnn = SqlConnectionFactory.OpenNew(nameof(Consultar));
                return Consultar(cnn, null, filtro, soloLasSuyas, suyas);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ExistenciasPorPiezaRepo] " + ex.Message);
                // The message is logged at debug level and also returned in Error for the view.
                return new ExistenciasPorPieza { FalloConsulta = true, Error = ex.Message, Nodos = TablaNodos() };
            }
        }

        public static ExistenciasPorPieza Consultar(SqlConnection cnn, SqlTransaction? tx, string filtro, bool soloConPiezas,
            bool restringido, IReadOnlyCollection<int> almacenesPermitidos) =>
            Consultar(cnn, tx, new FiltroPiezas { Texto = filtro, SoloConPiezas = soloConPiezas, ConVentas = false },
                restringido, almacenesPermitidos);

        /// <summary>
        /// La consulta completa: existencias por almacén y las piezas que las explican. Con
        /// ventas, cada pieza lleva las salidas que la bajaron y, si fueron ventas, el cliente
        /// y los pagos.
        ///
        /// <paramref name="restringido"/> con una lista vacía de almacenes no se lee como
        /// «todos»: devuelve un reporte vacío.
        /// </summary>
        public static ExistenciasPorPieza Consultar(SqlConnection cnn, SqlTransaction? tx, FiltroPiezas filtro,
            bool restringido, IReadOnlyCollection<int> almacenesPermitidos)
        {
            filtro ??= new FiltroPiezas();
            DataTable nodes = TablaNodos();
            var avisos = new List<string>();
            var permitidos = new HashSet<int>(almacenesPermitidos ?? Array.Empty<int>());
            // A restricted caller with no permitted warehouses gets an empty report. An empty list
            // here must never fall through to an unfiltered query, which would list every
            // warehouse.
            if (restringido && permitidos.Count == 0) return new ExistenciasPorPieza { Nodos = nodes };
            string texto = (filtro.Texto ?? string.Empty).Trim();

            // ── Alcance por tienda/almacén: se traduce en un conjunto de IdAlmacen y se filtra por id.
            var daAlcance = new List<int>();
            bool acotado = false;
            if (filtro.IdTienda is > 0)
            {
                var deTienda = AlmacenesDeTienda(cnn, tx, filtro.IdTienda.Value, avisos);
                if (deTienda is not null) { daAlcance.AddRange(deTienda); acotado = true; }
            }
            if (filtro.IdAlmacen is > 0)
            {
                int uno = filtro.IdAlmacen.Value;
                // Si el almacén cae dentro de la tienda se queda; si no, no hay nada en común.
                daAlcance = acotado ? daAlcance.Where(a => a == uno).ToList() : new List<int> { uno };
                acotado = true;
            }
            // An empty scope after narrowing means no rows can match. It returns here instead of
            // reaching the empty-string branch of soloAlmacenes, which would mean "no warehouse
            // filter".
            if (acotado && daAlcance.Count == 0)
            {
                avisos.Add("La tienda y el almacén elegidos no tienen nada en común: no hay qué listar.");
                return new ExistenciasPorPieza { Nodos = nodes, Avisos = avisos };
            }
            var efectivos = FranquiciaAlcance.Efectivos(restringido, permitidos, daAlcance);
            // The list holds only ints, so it is joined straight into the IN clauses below. An
            // empty string means no warehouse condition at all, so every query that uses it checks
            // for emptiness first.
            string soloAlmacenes = efectivos.Count > 0 ? string.Join(",", efectivos.Distinct()) : string.Empty;

            // id→nombre solo para poner el nombre junto al número en la vista (no filtra).
            Dictionary<int, string> nombresAlmacen = NombresDeAlmacenes(cnn, tx);

            // Talla/ancho: si las existencias llevan esa columna, cada fila es de una talla. En
            // el esquema viejo sale NULL constante y se cae en la rama neutral.
            bool tieneColTalla = ColumnaExiste(cnn, tx, "dbo.Existencias", "IdArticuloTalla");
            bool tieneActivo = ColumnaExiste(cnn, tx, "dbo.Articulos", "Activo");
            bool tieneManejaInv = ColumnaExiste(cnn, tx, "dbo.Articulos", "ManejaInventario");
            bool tonoAncho = TrazabilidadService.LotesTienenColumnasDeTela(cnn, tx);

            // El artículo y sus existencias por almacén.
            var lineasArt = new Dictionary<int, ArticuloAcumulado>();
            {
                string whereArt = "WHERE 1=1"
                                  + (tieneActivo ? " AND ISNULL(a.Activo,1) = 1" : string.Empty)
                                  + (tieneManejaInv ? " AND ISNULL(a.ManejaInventario,1) = 1" : string.Empty)
                                  + " AND (@f = N'' OR a.Clave LIKE @fl OR a.Nombre LIKE @fl)";
                // Por agrupador se guarda la frase del WHERE y, aparte, su parámetro con su valor.
                var paramsAgrup = new List<(string prm, int val)>();
                void Agrupador(int? id, AgrupacionBusqueda amb, string etiqueta, string prm)
                {
                    // The "is not > 0" test also catches null, so an unset grouping filter adds
                    // nothing.
                    if (id is not > 0) return;
                    string colWhere = AgrupacionCatalogoRepo.ColumnaEnArticulos(cnn, tx, amb);
                    if (colWhere.Length == 0)
                    {
                        avisos.Add("El filtro por " + etiqueta + " no aplica: esta base no tiene esa columna en Artículos.");
                        return;
                    }
                    // The column name comes from AgrupacionCatalogoRepo and goes in brackets. The
                    // id value is still passed as a parameter.
                    whereArt += " AND a.[" + colWhere + "] = " + prm;
                    paramsAgrup.Add((prm, id.Value));
                }
                Agrupador(filtro.IdFamilia, AgrupacionBusqueda.Familia, "familia", "@fam");
                Agrupador(filtro.IdSubfamilia, AgrupacionBusqueda.Subfamilia, "subfamilia", "@sub");
                Agrupador(filtro.IdCategoria, AgrupacionBusqueda.Categoria, "categoría", "@cat");
                string filtroAlmacenArt = string.IsNullOrEmpty(soloAlmacenes)
                    ? string.Empty : " AND e.IdAlmacen IN (" + soloAlmacenes + ")";
                string colTallaArt = tieneColTalla ? "e.IdArticuloTalla" : "CAST(NULL AS INT)";
                using var cmdArt = new SqlCommand(
                    $@"
SELECT a.IdArticulo, ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Nombre,
       {colTallaArt} AS IdArticuloTalla, ISNULL(e.Existencia,0) AS Existencia, e.IdExistencia,
       ISNULL(e.IdAlmacen,0) AS IdAlmacen
  FROM dbo.Articulos a
  LEFT JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo{filtroAlmacenArt}
 {whereArt}
 ORDER BY a.Nombre, a.IdArticulo;", cnn, tx);
                cmdArt.Parameters.AddWithValue("@f", texto);
                cmdArt.Parameters.AddWithValue("@fl", TextoBusqueda.ParametroLikeContiene(texto));
                foreach (var (prm, val) in paramsAgrup) cmdArt.Parameters.AddWithValue(prm, val);
                using var rArt = cmdArt.ExecuteReader();
                while (rArt.Read())
                {
                    int idArt = rArt.GetInt32(0);
                    if (!lineasArt.TryGetValue(idArt, out var ac)) lineasArt[idArt] = ac = new ArticuloAcumulado(
                        rArt.GetString(1), rArt.GetString(2));
                    // This is a LEFT JOIN row with no Existencias match. The article is still
                    // registered above, so it can appear through its pieces even with no stock
                    // row.
                    if (rArt.IsDBNull(5)) continue; // sin renglón en Existencias (para este almacén/talla)
                    int idAlm = rArt.GetInt32(6);
                    decimal exist = rArt.GetDecimal(4);
                    var t = ac.Existencia.GetValueOrDefault(idAlm);
                    // An IdExistencia of NULL was already skipped above. Here a NULL talla marks a
                    // neutral row. Take neutral 10 plus tallas 4 and 6 in one warehouse: both
                    // totals are kept, and line 265 uses 10 rather than 20.
                    if (rArt.IsDBNull(3)) { t.tNeutro += exist; t.anyNeutral = true; } else t.tTalla += exist;
                    ac.Existencia[idAlm] = t;
                }
            }

            // Las piezas.
            var piezas = new List<Pieza>();
            {
                // Si los lotes no guardan tono ni ancho, no se lee la columna y la grilla se
                // queda sin esos campos.
                string colTela = tonoAncho
                    ? "ISNULL(l.Tono,''), ISNULL(l.Ancho,0)"
                    : "CAST('' AS NVARCHAR(60)), CAST(0 AS DECIMAL(18,3))";
                string filtroAlmacenLote = string.Empty;
                if (!string.IsNullOrEmpty(soloAlmacenes))
                    // Por id, y respaldado por el nombre solo cuando el lote todavía no lleva id.
                    filtroAlmacenLote = tonoAncho
                        ? " AND (l.IdAlmacen IN (" + soloAlmacenes + ")"
                          + " OR (l.IdAlmacen IS NULL AND LTRIM(RTRIM(l.Almacen)) IN"
                          + " (SELECT LTRIM(RTRIM(Nombre)) FROM dbo.Almacenes WHERE IdAlmacen IN (" + soloAlmacenes + "))))"
                        : " AND LTRIM(RTRIM(l.Almacen)) IN (SELECT LTRIM(RTRIM(Nombre)) FROM dbo.Almacenes WHERE IdAlmacen IN (" + soloAlmacenes + "))";
                // Even with exhausted pieces included, pieces with a negative current quantity are
                // still left out.
                string whereEstado = filtro.IncluirAgotadas ? " AND l.CantidadActual >= 0" : " AND l.CantidadActual > 0";
                string whereProveedor = string.Empty;
                if (filtro.IdProveedor is > 0)
                {
                    // Si la base no tiene la columna, el filtro se AVISA y no se aplica.
                    if (ColumnaExiste(cnn, tx, "dbo.Lotes", "IdProveedor")) whereProveedor = " AND l.IdProveedor = @prov";
                    else avisos.Add("El filtro por proveedor no aplica: esta base no guarda el proveedor de la pieza.");
                }
                string colAlmCompara = "ISNULL(" + AvisoCampana.ExpresionAlmacenLote(tonoAncho) + ", 0)";
                using var cmdPz = new SqlCommand(
                    $@"
SELECT l.IdLote, l.IdArticulo, l.NumeroLote, l.CantidadInicial, l.CantidadActual,
       ISNULL(l.Estado,'ACTIVO'), l.FechaEntrada, ISNULL(l.Almacen,''), {colTela},
       {colAlmCompara} AS IdAlmacenPieza
  FROM dbo.Lotes l
 WHERE 1=1{whereEstado}{filtroAlmacenLote}{whereProveedor}
 ORDER BY l.IdArticulo, l.NumeroLote, l.IdLote;", cnn, tx);
                // The ! is safe here because whereProveedor is only filled when IdProveedor is
                // greater than 0.
                if (whereProveedor.Length > 0) cmdPz.Parameters.AddWithValue("@prov", filtro.IdProveedor!.Value);
                using var r = cmdPz.ExecuteReader();
                while (r.Read())
                {
                    var p = new Pieza(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4),
                                      r.GetString(5), r.GetDateTime(6), r.GetString(7), r.GetString(8), r.GetDecimal(9),
                                      r.GetInt32(10));
                    // The state filter runs in memory on the readable state, after SQL has already
                    // applied the quantity condition.
                    string estado = EstadoLegible(p.Estado, p.Inicial, p.Actual);
                    bool cumpleEstado = filtro.Estado switch
                    {
                        EstadoPiezaFiltro.Cerradas => estado == "Cerrada",
                        EstadoPiezaFiltro.Abiertas => estado == "Abierta",
                        EstadoPiezaFiltro.Retazos => estado == "Retazo",
                        _ => true
                    };
                    if (cumpleEstado) piezas.Add(p);
                }
            }
            // Un filtro de pieza (estado o proveedor) deja fuera al artículo que no tiene piezas.
            bool filtroDePieza = filtro.Estado != EstadoPiezaFiltro.Todas || filtro.IdProveedor is > 0;
            // A piece filter implies solo-con-piezas. Otherwise articles with stock but no
            // matching pieces would still appear.
            bool soloConPiezas = filtro.SoloConPiezas || filtroDePieza;
            var porArticulo = piezas.GroupBy(p => p.IdArticulo).ToDictionary(g => g.Key, g => g.ToList());

            // Salidas y ventas: por IdLote en MovimientosLote.
            var salidasPorLote = new Dictionary<int, List<Salida>>();
            var ventas = new Dictionary<int, Venta>();
            var pagos = new Dictionary<int, List<(string forma, decimal monto)>>();
            var lineas = new Dictionary<(int idVenta, int idArticulo), List<Linea>>();
            // LeerSalidas depends on piezas not being empty. It builds the IdArticulo IN list from
            // piezas, and an empty list would produce invalid SQL.
            if (filtro.ConVentas && piezas.Count > 0) LeerSalidas(cnn, tx, piezas, salidasPorLote, ventas, pagos, lineas, avisos);

            // El árbol: artículo ▸ almacén ▸ pieza ▸ salida ▸ cliente ▸ forma de pago.
            int seq = 1;
            int totalArtAbiertos = 0, totalPiezasAbiertas = 0, totalVentasCruzadas = 0;
            int totalPzCuadraParcial = 0, totalAlmDesc = 0, totalDescEscondido = 0;
            decimal totalExistGlobal = 0m, totalEnPiezasGlobal = 0m;
            foreach (var art in lineasArt.OrderBy(a => a.Value.Nombre).ThenBy(a => a.Key))
            {
                int idArt = art.Key;
                var acArt = art.Value;
                List<Pieza>? ps;
                porArticulo.TryGetValue(idArt, out ps);
                int pzConDesglose = ps?.Count ?? 0;

                // For each warehouse, neutral rows win over talla rows, following the rule in
                // ArticuloAcumulado.
                var reparto = ExistenciasPorAlmacen.Repartir(
                    acArt.Existencia.Select(kv => new ExistenciasPorAlmacen.FilaExistencia(
                        kv.Key, kv.Value.anyNeutral ? kv.Value.tNeutro : kv.Value.tTalla)),
                    (ps ?? new List<Pieza>()).Select(p => new ExistenciasPorAlmacen.FilaPieza(p.IdAlmacen, p.Almacen, p.Actual)),
                    nombresAlmacen);
                decimal existenciaArt = reparto.Existencia;
                // Con solo-con-piezas entra el artículo que tiene piezas; si no, también el que
                // tiene existencia.
                if (pzConDesglose != 0 || (!soloConPiezas && existenciaArt != 0m))
                {
                    decimal artEnPzs = reparto.EnPiezas;
                    decimal artDif = reparto.Diferencia;
                    // Node ids come from a single counter, so they are unique across the table.
                    // The root uses 0 as its parent.
                    int nodoArt = seq++;
                    DataRow nArt = Nodo(nodes, nodoArt, 0, NivelArticulo, idArt, 0);
                    nArt["Clave"] = acArt.Clave;
                    nArt["Descripcion"] = acArt.Nombre;
                    nArt["Existencia"] = existenciaArt;
                    nArt["EnPiezas"] = artEnPzs;
                    nArt["Diferencia"] = artDif;
                    nArt["Piezas"] = pzConDesglose;
                    // The article total matches while some warehouses do not. The count of
                    // mismatched warehouses is shown in the state text.
                    if (reparto.DescuadreEscondido)
                        nArt["Estado"] = "cuadra en total, NO por almacén (" + reparto.AlmacenesDescuadrados + ")";
                    nodes.Rows.Add(nArt);
                    totalArtAbiertos++;
                    totalExistGlobal += existenciaArt;
                    totalEnPiezasGlobal += artEnPzs;
                    if (artDif != 0m) totalPzCuadraParcial++;
                    totalAlmDesc += reparto.AlmacenesDescuadrados;
                    if (reparto.DescuadreEscondido) totalDescEscondido++;

                    // The grouping key must be built exactly as the key at line 310. Pieces with a
                    // warehouse id use "#id"; pieces without one use "$" plus the trimmed
                    // upper-case name. Pieces whose key matches no warehouse from the breakdown
                    // are not shown under any warehouse.
                    var porAlmacen = (ps ?? new List<Pieza>())
                            .GroupBy(p => p.IdAlmacen <= 0
                                ? "$" + (p.Almacen ?? string.Empty).Trim().ToUpperInvariant()
                                : "#" + p.IdAlmacen)
                            .ToDictionary(g => g.Key, g => g.ToList());
                    foreach (var al in reparto.Almacenes)
                    {
                        int nodoAl = seq++;
                        DataRow nAl = Nodo(nodes, nodoAl, nodoArt, NivelAlmacen, idArt, 0);
                        nAl["Descripcion"] = al.Almacen;
                        nAl["Almacen"] = al.Almacen;
                        nAl["Existencia"] = al.Existencia;
                        nAl["EnPiezas"] = al.EnPiezas;
                        nAl["Diferencia"] = al.Diferencia;
                        nAl["Piezas"] = al.Piezas;
                        if (!al.AlmacenConocido) nAl["Estado"] = "sin ligar al catálogo de almacenes";
                        nodes.Rows.Add(nAl);
                        // This mirrors the key at line 293. The "(sin almacén)" label maps to "$"
                        // with an empty name, which matches pieces that have neither an id nor a
                        // name.
                        string clave = al.IdAlmacen <= 0
                            ? "$" + (al.Almacen == "(sin almacén)" ? string.Empty : al.Almacen.ToUpperInvariant())
                            : "#" + al.IdAlmacen;
                        if (porAlmacen.TryGetValue(clave, out List<Pieza>? lpz))
                            foreach (Pieza p in lpz)
                            {
                                int nodoPz = seq++;
                                DataRow nPz = Nodo(nodes, nodoPz, nodoAl, NivelPieza, idArt, p.IdLote);
                                nPz["Descripcion"] = p.Numero; nPz["Pieza"] = p.Numero; nPz["Tono"] = p.Tono;
                                // A width of 0 means none was recorded, so the cell is left empty
                                // instead of showing 0.
                                nPz["Ancho"] = p.Ancho > 0m ? p.Ancho : DBNull.Value;
                                nPz["Almacen"] = p.Almacen;
                                nPz["Existencia"] = p.Actual;
                                nPz["Estado"] = EstadoLegible(p.Estado, p.Inicial, p.Actual);
                                nPz["Entrada"] = FormatoFechaDocumento.SoloFecha(p.Entrada);
                                nodes.Rows.Add(nPz);
                                totalPiezasAbiertas++;
                                // Bajo la pieza, sus salidas; bajo cada venta, el cliente, y bajo
                                // el cliente, las formas de pago.
                                if (!salidasPorLote.TryGetValue(p.IdLote, out List<Salida>? sls)) continue;
                                foreach (Salida s in sls)
                                {
                                    int nodoSal = seq++;
                                    DataRow nSal = Nodo(nodes, nodoSal, nodoPz, NivelSalida, idArt, p.IdLote);
                                    nSal["Fecha"] = FormatoFechaDocumento.SoloFecha(s.Fecha);
                                    nSal["Cantidad"] = s.Cantidad;
                                    // Exits that are not sales are added as a single node, with no
                                    // client or payment below them.
                                    if (!s.EsVenta) { nSal["Descripcion"] = s.Etiqueta; nodes.Rows.Add(nSal); continue; }
                                    // The count includes sales whose header is no longer in
                                    // Ventas.
                                    totalVentasCruzadas++;
                                    if (!ventas.TryGetValue(s.IdDocumento, out Venta? v))
                                    {
                                        nSal["Descripcion"] = "Venta #" + s.IdDocumento + " (ya no está en Ventas)";
                                        nodes.Rows.Add(nSal);
                                        continue;
                                    }
                                    // With an empty folio, the ticket is labelled by the sale id.
                                    nSal["Descripcion"] = "Ticket " + (v.Folio.Length > 0 ? v.Folio : "#" + s.IdDocumento) + (v.Cancelada ? "  (CANCELADA)" : string.Empty);
                                    // A date stored as NULL is read as default. In that case the
                                    // exit keeps its own MovimientosLote date.
                                    if (v.Fecha != default) nSal["Fecha"] = FormatoFechaDocumento.SoloFecha(v.Fecha);
                                    // Precio y total salen de las líneas de DetalleVentas.
                                    var (precio, total, derivado) = PrecioYTotal(lineas, s.IdDocumento, idArt, s.Cantidad);
                                    if (precio.HasValue) { nSal["Precio"] = precio.Value; nSal["Total"] = total; }
                                    if (derivado) nSal["Estado"] = "total derivado";
                                    nodes.Rows.Add(nSal);

                                    // El cliente BAJO la venta y la forma de pago bajo el cliente.
                                    int nodoCl = seq++;
                                    DataRow nCl = Nodo(nodes, nodoCl, nodoSal, NivelCliente, idArt, p.IdLote);
                                    nCl["Descripcion"] = v.Cliente.Length > 0 ? v.Cliente : "Público en general";
                                    nCl["Clave"] = v.IdCliente > 0 ? v.IdCliente.ToString() : string.Empty;
                                    nodes.Rows.Add(nCl);
                                    // Every client node always gets at least one payment child.
                                    // When none were read, that child is a placeholder with no
                                    // Total.
                                    if (pagos.TryGetValue(s.IdDocumento, out var pls) && pls.Count > 0)
                                        foreach (var (forma, monto) in pls)
                                        {
                                            DataRow nPg = Nodo(nodes, seq++, nodoCl, NivelFormaPago, idArt, p.IdLote);
                                            nPg["Descripcion"] = forma;
                                            nPg["Total"] = monto;
                                            nodes.Rows.Add(nPg);
                                        }
                                    else
                                    {
                                        DataRow nPg = Nodo(nodes, seq++, nodoCl, NivelFormaPago, idArt, p.IdLote);
                                        nPg["Descripcion"] = "(sin pagos registrados)";
                                        nodes.Rows.Add(nPg);
                                    }
                                }
                            }
                    }
                }
            }

            return new ExistenciasPorPieza
            {
                Nodos = nodes,
                Articulos = totalArtAbiertos,
                Piezas = totalPiezasAbiertas,
                Ventas = totalVentasCruzadas,
                TotalExistencia = totalExistGlobal,
                TotalEnPiezas = totalEnPiezasGlobal,
                ConDiferencia = totalPzCuadraParcial,
                AlmacenesDescuadrados = totalAlmDesc,
                ConDescuadreEscondido = totalDescEscondido,
                EsquemaSinTela = !tonoAncho,
                Avisos = avisos
            };
        }

        /// <summary>
        /// Precio y total de la salida, tomados de las líneas de la venta para ese artículo.
        /// Primero se busca una línea no usada con la cantidad exacta del corte; si no la hay,
        /// el total se deriva del precio de la primera línea.
        /// </summary>
        private static (decimal? precio, decimal total, bool derivado) PrecioYTotal(
            Dictionary<(int idVenta, int idArticulo), List<Linea>> lineas, int idVenta, int idArticulo, decimal metros)
        {
            // With no DetalleVentas lines for this sale and article, the price comes back null and
            // the row keeps Precio and Total empty.
            if (!lineas.TryGetValue((idVenta, idArticulo), out List<Linea>? ls) || ls.Count == 0) return (null, 0m, false);
            // Usada makes two cuts of the same length in one sale take two different lines instead
            // of matching the same line twice. Only lines with the exact quantity are matched;
            // equality is on decimals, so 3.50 equals 3.5.
            Linea? exacta = ls.FirstOrDefault(x => !x.Usada && x.Cantidad == metros);
            if (exacta is not null) { exacta.Usada = true; return (exacta.Precio, exacta.Total, false); }
            // The fallback takes the first line even if it was already used by an exact match, so
            // its price may be applied to several cuts.
            Linea? primera = ls[0];
            // El precio registrado se conserva tal cual; el total de ESTE corte se deriva
            // multiplicando los metros de la pieza, y la columna lo marca como derivado.
            // Redondeo a 2 decimales.
            decimal derivado = Math.Round(metros * primera.Precio, 2, MidpointRounding.AwayFromZero);
            return (primera.Precio, derivado, true);
        }

        /// <summary>Qué dice del estado de la pieza. "Cerrada" es la que no ha bajado de su cantidad inicial; "Abierta", la que ya se cortó.</summary>
        private static string EstadoLegible(string estado, decimal inicial, decimal actual)
        {
            // A piece at zero or below reads "Agotada" whatever its stored Estado says. RETAZO and
            // BLOQUEADO are checked only while stock remains.
            if (actual <= 0m) return "Agotada";
            if (string.Equals(estado, "RETAZO", StringComparison.OrdinalIgnoreCase)) return "Retazo";
            if (string.Equals(estado, "BLOQUEADO", StringComparison.OrdinalIgnoreCase)) return "Bloqueada";
            // A piece with an initial quantity of 0 always reads "Cerrada".
            return inicial > 0m && actual < inicial ? "Abierta" : "Cerrada";
        }

        /// <summary>
        /// This only creates and fills a row with empty defaults; the caller adds it to the table
        /// after setting its own columns. The column names must match TablaNodos.
        /// </summary>
        private static DataRow Nodo(DataTable dt, int id, int padre, int nivel, int idArticulo, int idLote)
        {
            DataRow r = dt.NewRow();
            r[ColId] = id; r[ColPadre] = padre; r[ColNivel] = nivel;
            r["IdArticulo"] = idArticulo; r["IdLote"] = idLote;
            r["Clave"] = string.Empty; r["Descripcion"] = string.Empty;
            r["Pieza"] = string.Empty; r["Tono"] = string.Empty; r["Ancho"] = DBNull.Value;
            r["Almacen"] = string.Empty; r["Existencia"] = DBNull.Value; r["EnPiezas"] = DBNull.Value; r["Diferencia"] = DBNull.Value; r["Piezas"] = DBNull.Value;
            r["Estado"] = string.Empty; r["Entrada"] = string.Empty; r["Fecha"] = string.Empty;
            r["Cantidad"] = DBNull.Value; r["Precio"] = DBNull.Value; r["Total"] = DBNull.Value;
            return r;
        }

        /// <summary>
        /// Columns added here must stay in step with the defaults in Nodo. A missing one throws
        /// when Nodo assigns it.
        /// </summary>
        private static DataTable TablaNodos()
        {
            var dt = new DataTable("ExistenciasPorPieza");
            dt.Columns.Add(ColId, typeof(int)); dt.Columns.Add(ColPadre, typeof(int)); dt.Columns.Add(ColNivel, typeof(int));
            dt.Columns.Add("IdArticulo", typeof(int)); dt.Columns.Add("IdLote", typeof(int));
            dt.Columns.Add("Clave", typeof(string)); dt.Columns.Add("Descripcion", typeof(string));
            dt.Columns.Add("Pieza", typeof(string)); dt.Columns.Add("Tono", typeof(string)); dt.Columns.Add("Ancho", typeof(decimal));
            dt.Columns.Add("Almacen", typeof(string)); dt.Columns.Add("Existencia", typeof(decimal)); dt.Columns.Add("EnPiezas", typeof(decimal)); dt.Columns.Add("Diferencia", typeof(decimal)); dt.Columns.Add("Piezas", typeof(int));
            dt.Columns.Add("Estado", typeof(string)); dt.Columns.Add("Entrada", typeof(string)); dt.Columns.Add("Fecha", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal)); dt.Columns.Add("Precio", typeof(decimal)); dt.Columns.Add("Total", typeof(decimal));
            return dt;
        }

        /// <summary>Los IdAlmacen que caen en una tienda, por el id y nunca por el nombre. Null si el esquema no ata almacén a tienda.</summary>
        private static List<int>? AlmacenesDeTienda(SqlConnection cnn, SqlTransaction? tx, int idTienda, List<string> avisos)
        {
            // Returns null when the schema has no IdTienda. The caller then leaves the store out
            // of the scope instead of treating it as empty.
            if (!ColumnaExiste(cnn, tx, "dbo.Almacenes", "IdTienda"))
            { avisos.Add("El filtro por tienda no aplica: esta base no liga los almacenes a una tienda."); return null; }
            var ids = new List<int>();
            using (var cmd = new SqlCommand("SELECT IdAlmacen FROM dbo.Almacenes WHERE IdTienda = @t;", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@t", idTienda);
                using var r = cmd.ExecuteReader();
                while (r.Read()) ids.Add(r.GetInt32(0));
                // An empty list is returned as is. Since acotado becomes true, the caller stops
                // with an empty report.
                if (ids.Count == 0) avisos.Add("La tienda elegida no tiene almacenes.");
                return ids;
            }
        }

        /// <summary>
        /// id→nombre de almacén, para que la vista muestre el nombre de cada almacén junto a su número.
        /// </summary>
        private static Dictionary<int, string> NombresDeAlmacenes(SqlConnection cnn, SqlTransaction? tx)
        {
            var d = new Dictionary<int, string>();
            try
            {
                using var cmd = new SqlCommand("SELECT IdAlmacen, ISNULL(Nombre,'') FROM dbo.Almacenes;", cnn, tx);
                using var r = cmd.ExecuteReader();
                while (r.Read()) d[r.GetInt32(0)] = r.GetString(1);
            }
            catch (Exception ex) { AppLogger.Debug("[ExistenciasPorPiezaRepo] nombres de almacén: " + ex.Message); }
            return d;
        }

        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla, string columna)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so both
            // cases read as false.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END;", cnn, tx);
            cmd.Parameters.AddWithValue("@t", tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            object? o = cmd.ExecuteScalar();
            return o is not null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }

        private static bool ObjetoExiste(SqlConnection cnn, SqlTransaction? tx, string objeto)
        {
            // The 'U' type only matches user tables, so a view with the same name reads as
            // missing.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END;", cnn, tx);
            cmd.Parameters.AddWithValue("@o", objeto);
            object? o = cmd.ExecuteScalar();
            return o is not null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }

        private sealed class ArticuloAcumulado
        {
            public ArticuloAcumulado(string clave, string nombre) { Clave = clave; Nombre = nombre; }
            public string Clave { get; }
            public string Nombre { get; }
            /// <summary>Por almacén: la suma de las filas con talla, la de las filas sin talla y si hubo
            /// alguna sin talla. Si la hubo cuentan solo las neutras; si no, la suma de las tallas.
            /// Sumar todas las filas duplicaría la existencia.</summary>
            public Dictionary<int, (decimal tTalla, decimal tNeutro, bool anyNeutral)> Existencia { get; }
                = new Dictionary<int, (decimal tTalla, decimal tNeutro, bool anyNeutral)>();
        }

        private sealed record Pieza(int IdLote, int IdArticulo, string Numero, decimal Inicial, decimal Actual,
                                     string Estado, DateTime Entrada, string Almacen, string Tono, decimal Ancho, int IdAlmacen);

        private sealed record Salida(int IdLote, string Tipo, string TipoDoc, int IdDocumento, decimal Cantidad, DateTime Fecha)
        {
            /// <summary>Venta cruzable con la tabla de ventas. Las demás salidas se muestran con su tipo y su documento.</summary>
            public bool EsVenta => IdDocumento > 0 && (TipoDoc.Contains("VENTA", StringComparison.OrdinalIgnoreCase)
                                                        || TipoDoc.Equals("V", StringComparison.OrdinalIgnoreCase));

            public string Etiqueta
            {
                get
                {
                    string t = Tipo.Equals("MERMA", StringComparison.OrdinalIgnoreCase) ? "Merma" : "Salida";
                    return TipoDoc.Length > 0 ? t + " · " + TipoDoc + (IdDocumento > 0 ? " #" + IdDocumento : string.Empty) : t;
                }
            }
        }

        /// <summary>La cabecera del documento: folio, fecha, cliente y si se canceló.</summary>
        private sealed record Venta(string Folio, DateTime Fecha, int IdCliente, string Cliente, bool Cancelada);

        /// <summary>Una línea de metros del documento (una talla, con su precio) para colgar su total a la pieza.</summary>
        private sealed class Linea
        {
            public Linea(decimal cantidad, decimal precio, decimal total) { Cantidad = cantidad; Precio = precio; Total = total; }
            public decimal Cantidad { get; }
            public decimal Precio { get; }
            public decimal Total { get; }
            public bool Usada { get; set; }
        }

        /// <summary>
        /// Salidas + ventas de las piezas mostradas (MovimientosLote + Ventas + DetalleVentas + Pagos).
        /// SELECT únicamente.
        /// </summary>
        private static void LeerSalidas(SqlConnection cnn, SqlTransaction? tx, List<Pieza> piezas,
            Dictionary<int, List<Salida>> salidasPorLote, Dictionary<int, Venta> ventas,
            Dictionary<int, List<(string forma, decimal monto)>> pagos,
            Dictionary<(int idVenta, int idArticulo), List<Linea>> lineas, List<string> avisos)
        {
            if (!ObjetoExiste(cnn, tx, "dbo.MovimientosLote"))
            { avisos.Add("Sin kardex de piezas (MovimientosLote): no se pueden colgar las ventas."); return; }
            // IdLote values go into IN in batches of 500, which keeps each statement bounded. They
            // are ints, so they are concatenated directly.
            foreach (int[] chunk in piezas.Select(p => p.IdLote).Distinct().Chunk(500))
            {
                using var cmd = new SqlCommand(@"
SELECT ml.IdLote, ml.TipoMovimiento, ISNULL(ml.TipoDocumento,''), ISNULL(ml.IdDocumento,0), ml.Cantidad, ml.Fecha
  FROM dbo.MovimientosLote ml
 WHERE ml.IdLote IN (" + string.Join(",", chunk) + @")
   AND ml.TipoMovimiento IN ('SALIDA','MERMA')
 ORDER BY ml.Fecha, ml.IdMovLote;", cnn, tx);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var s = new Salida(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetDecimal(4),
                                        r.IsDBNull(5) ? default : r.GetDateTime(5));
                    if (!salidasPorLote.TryGetValue(s.IdLote, out List<Salida>? l)) salidasPorLote[s.IdLote] = l = new List<Salida>();
                    l.Add(s);
                }
            }
            // Only exits that count as sales reach Ventas, DetalleVentas and Pagos. Mermas and
            // other documents stop at the exit node.
            var idVentas = salidasPorLote.Values.SelectMany(l => l).Where(s => s.EsVenta).Select(s => s.IdDocumento).Distinct().ToList();
            if (idVentas.Count == 0) return;
            if (!ObjetoExiste(cnn, tx, "dbo.Ventas")) { avisos.Add("Sin tabla de ventas: los tickets no se pueden leer."); return; }
            bool tieneCancelada = ColumnaExiste(cnn, tx, "dbo.Ventas", "Cancelada");
            bool tieneFolio = ColumnaExiste(cnn, tx, "dbo.Ventas", "Folio");
            bool tieneClientes = ObjetoExiste(cnn, tx, "dbo.Clientes") && ColumnaExiste(cnn, tx, "dbo.Clientes", "Nombre");
            bool tieneDetalle = ObjetoExiste(cnn, tx, "dbo.DetalleVentas");
            bool tienePagos = ObjetoExiste(cnn, tx, "dbo.Pagos");
            // Monto is preferred over Importe. If neither exists, colPago is empty and payments
            // are not read, so every sale gets the "(sin pagos registrados)" node.
            string colPago = tienePagos && ColumnaExiste(cnn, tx, "dbo.Pagos", "Monto") ? "Monto"
                             : tienePagos && ColumnaExiste(cnn, tx, "dbo.Pagos", "Importe") ? "Importe" : string.Empty;
            bool tienePagoTipo = tienePagos && ColumnaExiste(cnn, tx, "dbo.Pagos", "Tipo");
            bool tieneFormasPago = ObjetoExiste(cnn, tx, "dbo.FormasPago") && ColumnaExiste(cnn, tx, "dbo.FormasPago", "Nombre");
            // Se filtra por los artículos del reporte: una venta puede traer muchas líneas de otros artículos.
            string idArts = string.Join(",", piezas.Select(p => p.IdArticulo).Distinct());
            foreach (int[] chunk in idVentas.Chunk(500))
            {
                string inv = string.Join(",", chunk);
                using var cmdV = new SqlCommand($@"
SELECT v.IdVenta, {(tieneFolio ? "ISNULL(v.Folio,'')" : "''")}, v.Fecha, ISNULL(v.IdCliente,0),
       {(tieneClientes ? "ISNULL(c.Nombre,'')" : "''")}, {(tieneCancelada ? "CAST(ISNULL(v.Cancelada,0) AS BIT)" : "CAST(0 AS BIT)")}
  FROM dbo.Ventas v{(tieneClientes ? " LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente" : string.Empty)}
 WHERE v.IdVenta IN ({inv});", cnn, tx);
                // A sale id with no row in Ventas is simply left out of the dictionary. The tree
                // then shows it as "ya no está en Ventas".
                using (var rv = cmdV.ExecuteReader())
                    while (rv.Read())
                        ventas[rv.GetInt32(0)] = new Venta(rv.GetString(1), rv.IsDBNull(2) ? default : rv.GetDateTime(2),
                                                           rv.GetInt32(3), rv.GetString(4), rv.GetBoolean(5));
                if (tieneDetalle)
                {
                    using var cmdD = new SqlCommand($@"
SELECT d.IdVenta, d.IdArticulo, d.Cantidad, ISNULL(d.PrecioUnitario,0), ISNULL(d.Total,0)
  FROM dbo.DetalleVentas d
 WHERE d.IdVenta IN ({inv}) AND d.IdArticulo IN ({idArts})
 ORDER BY d.IdVenta, d.Linea;", cnn, tx);
                    using var rd = cmdD.ExecuteReader();
                    while (rd.Read())
                    {
                        var k = (rd.GetInt32(0), rd.GetInt32(1));
                        if (!lineas.TryGetValue(k, out List<Linea>? ls)) lineas[k] = ls = new List<Linea>();
                        ls.Add(new Linea(rd.GetDecimal(2), rd.GetDecimal(3), rd.GetDecimal(4)));
                    }
                }
                if (tienePagos && colPago.Length > 0)
                {
                    string nombre = tieneFormasPago ? "ISNULL(fp.Nombre, 'Forma ' + CAST(ISNULL(p.IdFormaPago,0) AS NVARCHAR(10)))"
                                    : "'Forma ' + CAST(ISNULL(p.IdFormaPago,0) AS NVARCHAR(10))";
                    using var cmdP = new SqlCommand($@"
SELECT p.IdVenta, {nombre}, ISNULL(p.[{colPago}],0)
  FROM dbo.Pagos p{(tieneFormasPago ? " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago" : string.Empty)}
 WHERE p.IdVenta IN ({inv}){(tienePagoTipo ? " AND ISNULL(p.Tipo,'Pago') = 'Pago'" : string.Empty)}
 ORDER BY p.IdVenta, p.IdPago;", cnn, tx);
                    using var rp = cmdP.ExecuteReader();
                    while (rp.Read())
                    {
                        int idV = rp.GetInt32(0);
                        if (!pagos.TryGetValue(idV, out var l)) pagos[idV] = l = new List<(string, decimal)>();
                        l.Add((rp.GetString(1), rp.GetDecimal(2)));
                    }
                }
            }
        }
    }
}
