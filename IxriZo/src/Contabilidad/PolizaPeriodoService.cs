using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.CFDI;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Construye las pólizas de un periodo (<see cref="PlanPolizaIngresos"/> y
/// <see cref="PlanPolizaCosto"/>) a partir de las ventas de SQL Server: lee el esquema, el
/// catálogo de cuentas y los renglones de venta, y arma las pólizas por cuenta.
/// </summary>
/// <remarks>
/// <para>
/// <b>Aviso de que el costo está incompleto.</b> Si el periodo tiene renglones sin costo
/// congelado la partida de costo se construye solo con lo que sí está, y la app lo dice: la
/// utilidad saldría inflada por esa diferencia.
/// </para>
/// </remarks>
public static class PolizaPeriodoService
{
    /// <summary>
    /// Lee el esquema del periodo: qué columnas y tablas existen en <b>esta</b> base.
    /// </summary>
    public static EsquemaContable LeerEsquema(SqlConnection cnn)
    {
        // COL_LENGTH returns NULL both when the table is missing and when the column is missing,
        // so either case reads as "column absent" (0).
        bool Col(string t, string c) => Escalar(cnn,
            $"SELECT CASE WHEN COL_LENGTH('dbo.{t}','{c}') IS NULL THEN 0 ELSE 1 END") == 1;
        bool Tab(string t) => Escalar(cnn,
            $"SELECT CASE WHEN OBJECT_ID('dbo.{t}','U') IS NULL THEN 0 ELSE 1 END") == 1;

        return new EsquemaContable(
            DetalleTieneIeps: Col("DetalleVentas", "IEPS"),
            DetalleTieneCosto: Col("DetalleVentas", "CostoUnitario"),
            DetalleTieneAlmacen: Col("DetalleVentas", "IdAlmacen"),
            VentasTieneIdTienda: Col("Ventas", "IdTienda"),
            Tab("Facturas"),
            Col("Facturas", "IdVenta"),
            ExisteFacturasVentas: Tab("FacturasVentas"),
            ColumnaTasaIvaArticulo: Col("Articulos", "TasaIVA") ? "TasaIVA" : Col("Articulos", "TasaIva") ? "TasaIva" : null,
            Facturacion: VentaFacturadaService.Detectar(cnn, null),
            PagosTieneEsCobranza: Col("Pagos", "EsCobranza"),
            // Movimientos de clientes ligados a la venta: la tabla y sus columnas de venta,
            // concepto, tipo e id.
            CreditoEnLibroClientes: Tab("MovimientosClientes") &&
                Col("MovimientosClientes", "IdVenta") && Col("MovimientosClientes", "Concepto") &&
                Col("MovimientosClientes", "TipoMovimiento") && Col("MovimientosClientes", "IdMovimientoCliente"),
            LibroClientesTieneActivo: Col("MovimientosClientes", "Activo"),
            VentasTieneIdCaja: Col("Ventas", "IdCaja"), // la sucursal = su caja (sin IdSucursal aparte)
            ArticuloTieneExento: Col("Articulos", "Exento"));
    }

    /// <summary>Ingresos y costo del periodo más los avisos del periodo.</summary>
    public sealed class ResultadoPeriodo
    {
        /// <summary>Póliza de ingresos del periodo.</summary>
        public PlanPolizaIngresos? Ingresos { get; init; }
        /// <summary>Null cuando la base no congela el costo por línea.</summary>
        public PlanPolizaCosto? Costo { get; init; }
        /// <summary>Avisos para la página: cuentas en semilla, costo incompleto.</summary>
        public IReadOnlyList<string> Avisos { get; init; } = [];
        /// <summary>
        /// Roles que el periodo necesita y no están asignados.
        /// </summary>
        public IReadOnlyList<string> RolesFaltantes { get; init; } = [];
    }

    /// <summary>Lee el catálogo de cuentas y resuelve los roles a códigos.</summary>
    /// <returns>rol → código; un rol ausente no tiene cuenta y su asiento no se postea.</returns>
    public static Dictionary<string, string> LeerCuentasPorRol(SqlConnection cnn) =>
        LeerCuentasPorRol(cnn, null);

    /// <summary>Como <see cref="LeerCuentasPorRol(SqlConnection)"/>, dentro de una transacción.</summary>
    public static Dictionary<string, string> LeerCuentasPorRol(SqlConnection cnn, SqlTransaction? trx)
    {
        var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // If the catalog table is missing, the map comes back empty. Every role then counts as
        // unassigned instead of raising an error.
        if (Escalar(cnn, trx, "SELECT CASE WHEN OBJECT_ID('dbo.CuentasContables','U') IS NULL THEN 0 ELSE 1 END") == 0)
            return mapa;

        // Seed accounts are filtered out only when the EsSemilla column exists. Without it, every
        // active row counts.
        string ep = Escalar(cnn, trx,
            "SELECT CASE WHEN COL_LENGTH('dbo.CuentasContables','EsSemilla') IS NULL THEN 0 ELSE 1 END") == 1
            ? " AND ISNULL(EsSemilla, 0) = 0" : "";

        using var cmd = new SqlCommand(
            $@"SELECT Rol, Codigo FROM dbo.CuentasContables
                    WHERE Rol IS NOT NULL AND LTRIM(RTRIM(Rol)) <> ''
                      AND ISNULL(Codigo,'') <> '' AND ISNULL(Activo,1) = 1{ep}
                 ORDER BY IdCuenta", cnn, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            string rol = rd["Rol"]?.ToString()?.Trim() ?? "";
            string cod = rd["Codigo"]?.ToString()?.Trim() ?? "";
            // For a role that appears more than once, the row with the lowest IdCuenta wins
            // because of the ORDER BY. Because the comparer ignores case, "caja" and "CAJA" count
            // as the same role.
            if (rol.Length > 0 && cod.Length > 0 && !mapa.ContainsKey(rol))
                mapa[rol] = cod;
        }
        return mapa;
    }

    /// <summary>
    /// El mapa de cuentas que manda para una tienda concreta: la categoría que se le asignó
    /// sustituye cada rol que su esquema cubre, con semilla como respaldo por rol; el resto no
    /// se toca. Sin tienda, sin categoría o con la categoría sin cuentas, es el mapa común
    /// (<see cref="LeerCuentasPorRol(SqlConnection)"/>) sin sustitución.
    /// </summary>
    public static Dictionary<string, string> LeerCuentasDeTienda(
        SqlConnection cnn, SqlTransaction? trx, int? idTienda)
        => LeerCuentasDeTienda(cnn, trx, idTienda, out _);

    /// <summary>
    /// Forma completa: además del mapa, entrega en <paramref name="avisos"/> los avisos de la
    /// sustitución. Sin sustitución, lista vacía.
    /// </summary>
    public static Dictionary<string, string> LeerCuentasDeTienda(
        SqlConnection cnn, SqlTransaction? trx, int? idTienda,
        out IReadOnlyList<string> avisos)
    {
        var mapa = LeerCuentasPorRol(cnn, trx);
        avisos = Array.Empty<string>();
        // A null, zero or negative store means no store filter, so the common map is returned
        // without substitution.
        if (idTienda is null or <= 0) return mapa;

        int idCategoria = CategoriaTiendaRepo.CategoriaDeTienda(cnn, trx, idTienda.Value);
        if (idCategoria <= 0) return mapa;

        var cuentas = CategoriaTiendaRepo.Cuentas(cnn, trx, idCategoria);
        // A category with no accounts is not an error. The common map stands and there are no
        // warnings.
        if (cuentas.Count == 0) return mapa;   // éxito vacío: categoría sin cuentas asignadas

        var resuelto = CuentaPorCategoriaTienda.Resolver(mapa, cuentas);
        avisos = resuelto.Avisos;
        // The result is copied with a case-insensitive comparer so that role lookups behave the
        // same as with the common map.
        return new Dictionary<string, string>(resuelto.Cuentas, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing role returns an empty string, never null. Callers test Length == 0 or use
    /// NuloSiVacio.
    /// </summary>
    internal static string Cuenta(Dictionary<string, string> mapa, string rol) =>
        mapa.TryGetValue(rol, out string? c) ? c : "";

    /// <summary>Prepara los dos planes de póliza de un periodo.</summary>
    /// <remarks>
    /// El alcance de la póliza de ingresos lo decide la empresa: se entrega aquí y el plan
    /// construye según él qué bases y abonos entran.
    /// </remarks>
    public static ResultadoPeriodo Preparar(DateTime desde, DateTime hasta, int? idTienda,
        AlcanceIngresos alcance)
    {
        var avisos = new List<string>();
        var faltantes = new List<string>();

        using var cnn = SqlConnectionFactory.OpenNew();
        EsquemaContable esq = LeerEsquema(cnn);
        // The substitution warnings are added first, so they appear before the period's data
        // warnings.
        Dictionary<string, string> cuentas = LeerCuentasDeTienda(cnn, null, idTienda, out var alertas);
        avisos.AddRange(alertas);

        List<DocumentoIngreso> docs = LeerDocumentos(cnn, esq, desde, hasta, idTienda, avisos,
            out var tasasIva, out var tasasIeps,
            FechasInicioContables.Leer("PROPINAS"));

        CuentasIngresos cuentasIngresos = CuentasIngresosDesde(
            cuentas, tasasIva, tasasIeps, faltantes);
        PlanPolizaIngresos plan = PolizaIngresosPlan.Construir(docs, cuentasIngresos, alcance);

        PlanPolizaCosto? costo = null;
        // The cost entry is built only when DetalleVentas carries CostoUnitario. Otherwise Costo
        // stays null and a warning explains why.
        if (esq.DetalleTieneCosto)
        {
            List<LineaCosto> lineas = LeerCosto(cnn, esq, desde, hasta, idTienda);
            CuentasCosto cuentasCosto = CuentasCostoDesde(cuentas, faltantes);
            costo = PolizaCostoPlan.Construir(lineas, cuentasCosto);

            // Una línea sin costo congelado no entra a la póliza y la utilidad resulta inflada:
            // el libro se deja como es, pero el usuario se entera.
            if (costo.Emite && costo.Cobertura < 0.995m)
                avisos.Add(
                    $"El costo solo cubre el {costo.Cobertura * 100:N1}% de lo vendido: " +
                    $"{costo.LineasSinCosto} línea(s) sin costo congelado. La utilidad del " +
                    "periodo saldrá inflada por esa diferencia.");
        }
        else
        {
            avisos.Add("Esta base no congela el costo por línea (falta DetalleVentas.CostoUnitario): " +
                       "no hay póliza de costo de ventas que generar.");
        }

        return new ResultadoPeriodo
        {
            Ingresos = plan,
            Costo = costo,
            Avisos = avisos,
            RolesFaltantes = faltantes.Distinct()
                                      .OrderBy(x => x).ToList()
        };
    }

    /// <summary>Un rol ausente cuenta como «no asignado» (nulo), no como vacío.</summary>
    internal static string? NuloSiVacio(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Arma el juego de cuentas de ingresos desde el mapa del periodo y anota en
    /// <paramref name="faltantes"/> cada rol requerido sin cuenta: el IVA o IEPS trasladado de
    /// una tasa con movimiento y las cuentas base de ventas y cobro.
    /// </summary>
    internal static CuentasIngresos CuentasIngresosDesde(
        Dictionary<string, string> cuentas,
        IEnumerable<decimal> tasasIva,
        IEnumerable<decimal> tasasIeps,
        List<string> faltantes)
    {
        // Only rates that actually had activity in the period are required. A rate with no sales
        // does not demand an account.
        var ivaTrasladado = new Dictionary<decimal, string>();
        var ivaNoCobrado = new Dictionary<decimal, string>();
        foreach (decimal t in tasasIva)
        {
            string rolT = RolesCuenta.IvaTrasladado(t);
            string cuentaT = Cuenta(cuentas, rolT);
            if (cuentaT.Length == 0) faltantes.Add(rolT);
            else ivaTrasladado[t] = cuentaT;
            // The uncollected-VAT account is optional per rate. Its absence is not reported as
            // missing.
            string cuentaNC = Cuenta(cuentas, RolesCuenta.IvaNoCobrado(t));
            if (cuentaNC.Length > 0) ivaNoCobrado[t] = cuentaNC;
        }
        var ieps = new Dictionary<decimal, string>();
        foreach (decimal t in tasasIeps)
        {
            string rol = RolesCuenta.IepsTrasladado(t);
            string c = Cuenta(cuentas, rol);
            if (c.Length == 0) faltantes.Add(rol); else ieps[t] = c;
        }

        // These base roles are always required, even if the period never used them.
        foreach (string rol in new[] { "VENTAS", "CAJA", "BANCOS",
                                       "TPV_POR_COBRAR", "CLIENTES",
                                       "PLATAFORMA_EXTERNA" })
            if (Cuenta(cuentas, rol).Length == 0) faltantes.Add(rol);

        return new CuentasIngresos(
            Ventas: Cuenta(cuentas, "VENTAS"),
            IvaTrasladadoPorTasa: ivaTrasladado,
            Caja: Cuenta(cuentas, "CAJA"),
            Bancos: Cuenta(cuentas, "BANCOS"),
            TpvPorCobrar: Cuenta(cuentas, "TPV_POR_COBRAR"),
            Clientes: Cuenta(cuentas, "CLIENTES"),
            PlataformaExterna: Cuenta(cuentas, "PLATAFORMA_EXTERNA"),
            IepsTrasladadoPorTasa: ieps.Count > 0 ? ieps : null,
            DescuentosSobreVentas: NuloSiVacio(Cuenta(cuentas, "DESCUENTOS_VENTAS")),
            AjustePorRedondeo: NuloSiVacio(Cuenta(cuentas, "AJUSTE_REDONDEO")),
            IvaNoCobradoPorTasa: ivaNoCobrado.Count > 0 ? ivaNoCobrado : null,
            AnticiposClientes: NuloSiVacio(Cuenta(cuentas, "ANTICIPOS_CLIENTES")),
            MonederoClientes: NuloSiVacio(Cuenta(cuentas, "MONEDERO_CLIENTES")),
            PuntosCanjeados: NuloSiVacio(Cuenta(cuentas, "PUNTOS_CANJEADOS")),
            PuntosPorRedimir: NuloSiVacio(Cuenta(cuentas, "PUNTOS_POR_REDIMIR")),
            SaldoRecargas: NuloSiVacio(Cuenta(cuentas, "SALDO_RECARGAS")),
            PropinasPorPagar: NuloSiVacio(Cuenta(cuentas, "PROPINAS_POR_PAGAR")),
            VentasTasa0: NuloSiVacio(Cuenta(cuentas, "VENTAS_TASA_0")),
            VentasExentas: NuloSiVacio(Cuenta(cuentas, "VENTAS_EXENTAS")));
    }

    /// <summary>Arma las cuentas de costo de venta desde el mapa; faltantes por separado.</summary>
    internal static CuentasCosto CuentasCostoDesde(Dictionary<string, string> cuentas,
        List<string> faltantes)
    {
        var cuentasCosto = new CuentasCosto(
            CostoDeVentas: Cuenta(cuentas, "COSTO_VENTAS"),
            Inventarios: Cuenta(cuentas, "INVENTARIOS"),
            null);
        if (cuentasCosto.CostoDeVentas.Length == 0) faltantes.Add("COSTO_VENTAS");
        if (cuentasCosto.Inventarios.Length == 0) faltantes.Add("INVENTARIOS");
        return cuentasCosto;
    }

    /// <summary>Lee las ventas del periodo como documentos de ingreso: bases e impuestos por tasa y sus cobros.</summary>
    internal static List<DocumentoIngreso> LeerDocumentos(SqlConnection cnn, EsquemaContable esq,
        DateTime desde, DateTime hasta, int? idTienda, List<string> avisos,
        out SortedSet<decimal> tasasIva, out SortedSet<decimal> tasasIeps,
        DateTime? propinasDesde = null)
    {
        tasasIva = new SortedSet<decimal>();
        tasasIeps = new SortedSet<decimal>();
        var conocidas = LeerTasasConocidas(cnn, esq);
        Dictionary<int, List<Cobro>> cobros = LeerCobros(cnn, esq, desde, hasta, idTienda);
        // Cargos a crédito del cliente asociados a cada venta.
        Dictionary<int, List<ContabilizacionAutomatica.CargoCredito>> credito =
            LeerCredito(cnn, esq, desde, hasta, idTienda);

        // Tienda y caja de cada venta.
        var tiendaVenta = new Dictionary<int, int?>();
        var cajaVenta = new Dictionary<int, int?>();

        var mapa = new Dictionary<int, (string Folio, DateTime Fecha, bool Cancelada,
            bool Facturada, decimal Base, decimal Descuento,
            Dictionary<decimal, decimal> Ivas, Dictionary<decimal, decimal> Ieps)>();
        int sinClasificar = 0;
        decimal montoSinClasificar = 0;

        // Por venta, las bases de sus renglones no gravados, por clase de IVA.
        var clasesPorVenta = new Dictionary<int, List<BaseClaseIva>>();
        // One row per ticket line. The sale-level fields (folio, date, store, register) repeat on
        // every line of the same sale.
        using (var cmd = new SqlCommand(PolizaPeriodoSql.Ingresos(esq, idTienda.HasValue), cnn))
        {
            Rango(cmd, desde, hasta, idTienda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int id = Convert.ToInt32(rd["IdVenta"]);
                // IdTienda/IdCaja llegan repetidos por cada renglón del ticket: se toman
                // de la primera fila.
                if (!tiendaVenta.ContainsKey(id))
                    tiendaVenta[id] = rd["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(rd["IdTienda"]);
                if (!cajaVenta.ContainsKey(id))
                    cajaVenta[id] = rd["IdCaja"] == DBNull.Value ? null : Convert.ToInt32(rd["IdCaja"]);
                // Tuples are value types, so the updated row must be written back to the map after
                // the sums (see mapa[id] = row below).
                if (!mapa.TryGetValue(id, out var row))
                {
                    row = (rd["Folio"]?.ToString() ?? "", Convert.ToDateTime(rd["Fecha"]),
                        Convert.ToBoolean(rd["Cancelada"]), Convert.ToBoolean(rd["Facturada"]),
                        0m, 0m, new Dictionary<decimal, decimal>(),
                        new Dictionary<decimal, decimal>());
                }

                decimal bas = Dec(rd["BaseLinea"]);
                decimal iva = Dec(rd["IvaLinea"]);
                decimal ieps = Dec(rd["IepsLinea"]);
                // La TasaIVA del catálogo del artículo del renglón (null si no la tiene): pista
                // para resolver la tasa efectiva de la línea.
                decimal? tasaC = rd["TasaIvaArticulo"] == DBNull.Value
                    ? null : Dec(rd["TasaIvaArticulo"]);
                decimal desc = Dec(rd["DescuentoLinea"]);
                row.Base += bas;
                row.Descuento += desc;
                // Clase de IVA por renglón: los no gravados se guardan aparte con su base y descuento.
                var clase = ClasificacionIvaVenta.DeRenglon(
                    iva, Convert.ToBoolean(rd["ExentoArticulo"]), tasaC);
                // Only non-taxed lines (zero-rated or exempt) keep a separate base. Taxed lines
                // contribute through Ivas.
                if (clase != ClaseIvaVenta.Gravada)
                {
                    if (!clasesPorVenta.TryGetValue(id, out var cl))
                        clasesPorVenta[id] = cl = new List<BaseClaseIva>();
                    cl.Add(new BaseClaseIva(clase, bas, desc));
                }
                // Lines are summed unrounded and rounded once per sale. For example, three lines
                // of 0.333 sum to 0.999, which rounds to 1.00.
                Acumular(row.Ivas, bas, iva, conocidas, tasaC, ref sinClasificar, ref montoSinClasificar);
                // IEPS has no catalog hint, so its rate is resolved from the base and the amount
                // alone.
                Acumular(row.Ieps, bas, ieps, conocidas, null, ref sinClasificar, ref montoSinClasificar);
                // Tuples are value types, so this write-back is what keeps the accumulated sums.
                mapa[id] = row;
            }
        }

        var docs = new List<DocumentoIngreso>();
        // Método de puntos y canje configurados, por año.
        Func<int, MetodoPuntos> metodoPuntosDe = ContabilidadPuntosConfig.Lector();
        Func<int, decimal> canjeDe = ContabilidadPuntosConfig.LectorCanje();

        foreach (var (id, row) in mapa)
        {
            // The rates with activity are collected here to decide which accounts
            // CuentasIngresosDesde requires.
            foreach (decimal t in row.Ivas.Keys) tasasIva.Add(t);
            foreach (decimal t in row.Ieps.Keys) tasasIeps.Add(t);

            List<Cobro> cobrosVenta = cobros.TryGetValue(id, out var cs) ? cs : new List<Cobro>();

            // Cobros con puntos o monedero: se aplica el método de puntos del año de la venta
            // y se parte el canje.
            if (cobrosVenta.Any(c => c.Destino is DestinoCobro.PuntosDescuento or DestinoCobro.MonederoClientes))
            {
                // The points method is taken from the sale's year, not from the run date. A period
                // spanning two years can therefore mix methods.
                MetodoPuntos metodo = metodoPuntosDe(row.Fecha.Year);
                var aplicados = cobrosVenta.Select(c => c with
                    {
                        Destino = NaturalezaFormaPago.AplicarMetodoPuntos(c.Destino, metodo),
                    });
                // The split ratio only applies under MitadMitad. With any other method, the full
                // redemption (r = 1) goes to a single destination.
                decimal r = metodo == MetodoPuntos.PasivoAlOtorgar ? canjeDe(row.Fecha.Year) : 1m;
                cobrosVenta = NaturalezaFormaPago.PartirCanje(aplicados, r);
            }

            // Venta con cargos a crédito del cliente y sin cobro a crédito: se agrega el crédito
            // que queda por cubrir frente a lo cobrado.
            if (credito.TryGetValue(id, out var cargos) &&
                !cobrosVenta.Any(c => c.Destino == DestinoCobro.Clientes))
            {
                decimal debe = ContabilizacionAutomatica.CreditoDeVenta(
                    ContabilizacionAutomatica.ImporteCredito(cargos),
                    cobrosVenta.Sum(c => c.Importe));
                // A zero or negative remainder means the payments already cover the credit, so
                // nothing is added.
                if (debe > 0m)
                    cobrosVenta = cobrosVenta
                        .Append(new Cobro(DestinoCobro.Clientes, debe, "Crédito"))
                        .ToList();
            }

            docs.Add(new DocumentoIngreso(
                IdDocumento: id,
                Folio: row.Folio,
                Fecha: row.Fecha,
                Cancelada: row.Cancelada,
                Facturada: row.Facturada,
                BaseGravable: Math.Round(row.Base, 2),
                Descuento: Math.Round(row.Descuento, 2),
                Iva: row.Ivas.Select(x => new ImpuestoTrasladado(x.Key, Math.Round(x.Value, 2))).ToList(),
                row.Ieps.Select(x => new ImpuestoTrasladado(x.Key, Math.Round(x.Value, 2))).ToList(),
                Cobros: cobrosVenta,
                IdTienda: tiendaVenta.TryGetValue(id, out var ti) ? ti : null,
                IdCaja: cajaVenta.TryGetValue(id, out var ca) ? ca : null,
                Clases: clasesPorVenta.TryGetValue(id, out var bc) ? ClasificacionIvaVenta.Sumar(bc) : null));
        }

        // Order matters here. The advance VAT needs the final Anticipo payments, and tips and
        // top-ups are attached on top of the finished documents.
        AdjuntarIvaDelAnticipo(cnn, docs);
        AdjuntarRecargas(cnn, docs, desde, hasta, avisos);
        // Las propinas solo entran desde su fecha de inicio contable.
        if (propinasDesde is { } corteP)
            AdjuntarPropinas(cnn, esq, desde, hasta, idTienda, corteP, docs, avisos);

        if (sinClasificar > 0)
            avisos.Add($"{sinClasificar} renglón(es) con impuesto que ninguna tasa del catálogo " +
                       $"explica ({montoSinClasificar:N2} en total). No se clasificaron: meterlos a la " +
                       $"tasa más común los declararía con una base que no les toca.");
        return docs;
    }

    /// <summary>
    /// El IVA que ya se causó en los anticipos aplicados a cada venta, leído de los asientos de
    /// sus recibos y repartido en proporción a lo aplicado; se adjunta como IVA ya causado.
    /// </summary>
    private static void AdjuntarIvaDelAnticipo(SqlConnection cnn, List<DocumentoIngreso> docs)
    {
        // A document can come without Cobros, so null is treated as "no payments".
        List<int> ventas = docs.Where(d => (d.Cobros ?? Array.Empty<Cobro>()).Any(c => c.Destino == DestinoCobro.AnticiposClientes))
                               .Select(d => d.IdDocumento).Distinct().ToList();
        if (ventas.Count == 0) return;
        // Qué tablas y columnas opcionales existen para leer los recibos de anticipo.
        ContabilizacionAutomaticaSql.OpcionesAnticipos opciones;
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NULL OR COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NULL
              OR COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NULL OR COL_LENGTH('dbo.movimientos_caja','id_documento') IS NULL
            THEN 0 ELSE 1 END AS MC,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_tienda') IS NULL THEN 0 ELSE 1 END AS TD,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_caja') IS NULL THEN 0 ELSE 1 END AS CJ,
       CASE WHEN OBJECT_ID('dbo.Pedidos','U') IS NULL THEN 0 ELSE 1 END AS PE,
       CASE WHEN COL_LENGTH('dbo.Pedidos','IEPS') IS NULL THEN 0 ELSE 1 END AS PI,
       CASE WHEN OBJECT_ID('dbo.DetailPedidos','U') IS NOT NULL THEN N'DetailPedidos'
            WHEN OBJECT_ID('dbo.DetallePedidos','U') IS NOT NULL THEN N'DetallePedidos'
            WHEN OBJECT_ID('dbo.PedidosDetalle','U') IS NOT NULL THEN N'PedidosDetalle' ELSE N'' END AS DP,
       CASE WHEN OBJECT_ID('dbo.LavOrdenes','U') IS NULL OR OBJECT_ID('dbo.LavOrdenDetalle','U') IS NULL THEN 0 ELSE 1 END AS LV,
       CASE WHEN COL_LENGTH('dbo.Articulos','TasaIVA') IS NULL THEN 0 ELSE 1 END AS TA,
       CASE WHEN COL_LENGTH('dbo.Articulos','Exento') IS NULL THEN 0 ELSE 1 END AS EX,
       CASE WHEN COL_LENGTH('dbo.Ventas','DocumentoOrigenId') IS NULL OR COL_LENGTH('dbo.Ventas','TipoDocumentoOrigen') IS NULL
            THEN 0 ELSE 1 END AS VO", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            // The existence query always returns one row. If it somehow returned none, advances
            // are skipped.
            if (!rd.Read()) return;
            opciones = new ContabilizacionAutomaticaSql.OpcionesAnticipos(
                Caja: rd.GetInt32(0) == 1, Tienda: rd.GetInt32(1) == 1,
                CajaCol: rd.GetInt32(2) == 1, Pedidos: rd.GetInt32(3) == 1,
                IepsPedido: rd.GetInt32(4) == 1, DetallePedido: rd.GetString(5),
                Lavanderia: rd.GetInt32(6) == 1, TasaArticulo: rd.GetInt32(7) == 1,
                Exento: rd.GetInt32(8) == 1, OrigenVenta: rd.GetInt32(9) == 1);
        }
        // The builder is probed with a dummy list ("0"). An empty SQL means these options cannot
        // read advance receipts, so nothing is attached.
        if (ContabilizacionAutomaticaSql.RecibosDeVentas(opciones, "0").Length == 0) return;

        var asientos = new Dictionary<int, List<(decimal Importe, decimal Iva1, decimal Iva2)>>();
        // IDs are sent in batches of 500 inside an IN list. The invariant culture keeps each ID as
        // plain digits.
        for (int i = 0; i < ventas.Count; i += 500)
        {
            string lista = string.Join(",", ventas.Skip(i).Take(500)
                                                  .Select(x => x.ToString(CultureInfo.InvariantCulture)));
            using var cmd = new SqlCommand(ContabilizacionAutomaticaSql.RecibosDeVentas(opciones, lista), cnn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int v = Convert.ToInt32(rd["IdVenta"]);
                var (iva1, iva2) = PolizaAnticipoPlan.IvaDelAsiento(
                    ContabilizacionAutomatica.Deserializar(rd["Asiento"] == DBNull.Value
                        ? "" : rd["Asiento"].ToString()));
                decimal importe = Convert.ToDecimal(rd["Importe"]);
                if (!asientos.TryGetValue(v, out var lista2)) asientos[v] = lista2 = new();
                lista2.Add((importe, iva1, iva2));
            }
        }
        // The already-collected VAT is set only when a valid proportion exists and the result is
        // positive. The other documents stay unchanged.
        for (int d = 0; d < docs.Count; d++)
            if (asientos.TryGetValue(docs[d].IdDocumento, out var cargos))
                if (PolizaAnticipoPlan.ProporcionIva(cargos) is (decimal pt, decimal pi)
                    && PolizaAnticipoPlan.IvaYaCausado(
                        docs[d].Cobros.Where(c => c.Destino == DestinoCobro.AnticiposClientes)
                                      .Sum(c => c.Importe), (pt, pi)) is var ya and > 0m)
                    docs[d] = docs[d] with
                    {
                        IvaYaCausado = new[] { new ImpuestoTrasladado(pi, ya) },
                    };
    }

    /// <summary>
    /// Adjunta a cada venta desde la fecha de inicio contable sus propinas, repartidas por
    /// forma de pago. La propina cobrada a crédito no entra a la póliza: solo se avisa su monto.
    /// </summary>
    private static void AdjuntarPropinas(SqlConnection cnn, EsquemaContable esq,
        DateTime desde, DateTime hasta, int? idTienda, DateTime propinasDesde,
        List<DocumentoIngreso> docs, List<string> avisos)
    {
        // Sin la columna de propina no hay propinas que contabilizar.
        bool porForma;
        using (var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH('dbo.Pagos','Propina') IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.Pagos','PropinaPorForma') IS NULL THEN 0 ELSE 1 END AS M", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            // Without the Propina column, tips are not accounted for. PropinaPorForma only chooses
            // between the per-method amount and the combined one.
            if (!rd.Read() || rd.GetInt32(0) != 1) return;
            porForma = rd.GetInt32(1) == 1;
        }

        // Solo las ventas desde la fecha de inicio contable de las propinas.
        var conPropinas = new HashSet<int>(docs.Where(d => d.Fecha.Date >= propinasDesde.Date)
                                               .Select(d => d.IdDocumento));
        if (conPropinas.Count == 0) return;

        // Naturaleza de cada forma de pago.
        var flags = FormasPagoFlags.Catalogo().ToDictionary(f => f.Id);
        var cuentaBancaria = CuentasBancariasContables(cnn);

        var pagosPorVenta = new Dictionary<int, List<PagoTicket>>();
        var nombrePorForma = new Dictionary<int, string>();
        using (var cmd = new SqlCommand(PolizaPeriodoSql.Propinas(esq, idTienda.HasValue, porForma), cnn))
        {
            Rango(cmd, desde, hasta, idTienda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int id = Convert.ToInt32(rd["IdVenta"]);
                // Payments from sales before the cutoff are discarded even though the query
                // returns them.
                if (!conPropinas.Contains(id)) continue;
                // A null payment method becomes 0. That ID is not in the catalog, so Destino
                // resolves it without flags.
                int forma = rd["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdFormaPago"]);
                nombrePorForma[forma] = rd["FormaPago"]?.ToString() ?? "";
                if (!pagosPorVenta.TryGetValue(id, out var lista))
                    pagosPorVenta[id] = lista = new();
                lista.Add(new PagoTicket(
                    IdFormaPago: forma,
                    Monto: Dec(rd["Monto"]),
                    Propina: Dec(rd["Propina"]),
                    EsCreditoClientes: flags.TryGetValue(forma, out var f) && f.CreditoClientes,
                    PorForma: Convert.ToInt32(rd["PorForma"]) == 1));
            }
        }

        var cobrosPorDocumento = new Dictionary<int, List<Cobro>>();
        decimal aCredito = 0, sinAtribuir = 0;
        foreach (var (id, pagos) in pagosPorVenta)
        {
            RepartoPropina reparto = PropinaPorForma.Repartir(pagos);
            // When the split is estimated, the sale's whole tip amount is added to the warning,
            // not just the difference.
            if (reparto.Estimada) sinAtribuir += pagos.Sum(p => p.Propina);
            foreach (var (idForma, monto) in reparto.PorForma)
            {
                // A zero share adds no payment line.
                if (monto == 0m) continue;
                DestinoCobro destino = Destino(idForma, flags);
                // La propina a crédito no entra a la póliza: solo se avisa.
                if (destino == DestinoCobro.Clientes) { aCredito += monto; continue; }
                string nombre = nombrePorForma.TryGetValue(idForma, out string? n) ? n : "";
                cobrosPorDocumento.TryGetValue(id, out var cobrosVenta);

                (string CuentaContable, string Nombre) cuenta = default;
                // Only bank-bound methods with a registered bank account that maps to an
                // accounting code carry their own account. The rest use the plan's default
                // account.
                bool vinculada = destino == DestinoCobro.Bancos
                    && flags.TryGetValue(idForma, out var propia)
                    && propia.IdCuentaBancaria is int idCuenta
                    && cuentaBancaria.TryGetValue(idCuenta, out cuenta);

                (cobrosVenta ??= new List<Cobro>()).Add(vinculada
                    ? new Cobro(destino, monto, nombre, cuenta.CuentaContable, cuenta.Nombre)
                    : new Cobro(destino, monto, nombre));
                cobrosPorDocumento[id] = cobrosVenta;
            }
        }
        // Sales without tips keep Propinas unchanged.
        for (int d = 0; d < docs.Count; d++)
            if (conPropinas.Contains(docs[d].IdDocumento))
                if (cobrosPorDocumento.TryGetValue(docs[d].IdDocumento, out var cs))
                    docs[d] = docs[d] with
                    {
                        Propinas = cs,
                    };

        if (aCredito > 0m)
            avisos.Add($"Propinas: {aCredito:N2} de propina cobrada a crédito en el rango no va en esta póliza: " +
                       "la de la habitación está en el estado de cuenta del huésped como «otros cargos» y la asienta " +
                       "«Pólizas de clientes y proveedores» contra Propinas por pagar al personal; la de otro crédito " +
                       "no la debe nadie en el libro y se reclasifica a mano.");
        // The estimated split is recorded and only reported. The amount is not corrected.
        if (sinAtribuir > 0m)
            avisos.Add($"Propinas: {sinAtribuir:N2} de propina de cobros con varias formas que guardaron la propina junta " +
                       "(antes del 6-oct-2026) " +
                       "se repartió entre las formas del ticket en proporción a lo pagado, igual que en el corte y en el reporte del mesero: es una estimación.");
    }

    /// <summary>
    /// Adjunta a cada venta el monto de sus recargas y pagos de servicio aprobados: el total de
    /// la venta los incluye y no son ingreso propio. Además avisa de las recargas aprobadas del
    /// rango que no están ligadas a ningún ticket.
    /// </summary>
    private static void AdjuntarRecargas(SqlConnection cnn, List<DocumentoIngreso> docs,
        DateTime desde, DateTime hasta, List<string> avisos)
    {
        // Sin la tabla de recargas (o sus columnas) no hay nada que adjuntar.
        bool existe, fecha;
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.RecargasEmida','U') IS NULL OR COL_LENGTH('dbo.RecargasEmida','IdVenta') IS NULL
              OR COL_LENGTH('dbo.RecargasEmida','Monto') IS NULL OR COL_LENGTH('dbo.RecargasEmida','Estatus') IS NULL
            THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.RecargasEmida','FechaRegistro') IS NULL THEN 0 ELSE 1 END AS F", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            // If the existence check returns no row, there is nothing to attach and no warning.
            if (!rd.Read()) return;
            existe = rd.GetInt32(0) == 1;
            fecha = rd.GetInt32(1) == 1;
        }
        // A table lacking IdVenta, Monto or Estatus counts as missing.
        if (!existe) return;

        // Solo las recargas aprobadas.
        const string aprobada = "Aprobada";
        var montos = new Dictionary<int, decimal>();
        // Distinct keeps the IN list free of repeated IDs.
        var ventas = docs.Select(d => d.IdDocumento).Distinct().ToList();
        for (int i = 0; i < ventas.Count; i += 500)
        {
            string lista = string.Join(",", ventas.Skip(i).Take(500)
                                                  .Select(x => x.ToString(CultureInfo.InvariantCulture)));
            using var cmd = new SqlCommand(ContabilizacionAutomaticaSql.RecargasDeVentas(lista), cnn);
            // Status is passed as a parameter, not concatenated into the SQL.
            cmd.Parameters.AddWithValue("@aprobada", aprobada);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                montos[Convert.ToInt32(rd["IdVenta"])] = Convert.ToDecimal(rd["Monto"]);
        }
        for (int d = 0; d < docs.Count; d++)
            if (montos.TryGetValue(docs[d].IdDocumento, out decimal m) && m > 0m)
                docs[d] = docs[d] with { DeTerceros = Math.Round(m, 2) };

        // El aviso de recargas sin ticket necesita la fecha de registro.
        if (!fecha) return;

        // Sin filtro de tienda: abarca todas las tiendas.
        using var av = new SqlCommand(@"
SELECT COUNT(*) AS Recargas, ISNULL(SUM(ISNULL(r.Monto, 0)), 0) AS Monto
  FROM dbo.RecargasEmida r
 WHERE r.Estatus = @aprobada AND (r.IdVenta IS NULL OR r.IdVenta = 0)
   AND CAST(r.FechaRegistro AS DATE) BETWEEN @desde AND @hasta", cnn);
        av.Parameters.AddWithValue("@aprobada", aprobada);
        // Date parameters compare against CAST(... AS DATE), so the full last day of the range is
        // included.
        av.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
        av.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
        using var avr = av.ExecuteReader();
        if (avr.Read() && Convert.ToInt32(avr["Recargas"]) > 0)
            avisos.Add($"{Convert.ToInt32(avr["Recargas"])} recarga(s) o pago(s) de servicio APROBADOS por " +
                       $"{Convert.ToDecimal(avr["Monto"]):N2} en el rango (de todas las tiendas) no están ligados a " +
                       $"ningún ticket: si se cobraron, su monto quedó en Ventas y no salió del saldo con el " +
                       $"proveedor; si no, se entregaron sin cobrarse. Revise el reporte de recargas y capture la " +
                       $"póliza a mano.");
    }

    private static void Acumular(Dictionary<decimal, decimal> destino,
        decimal bas, decimal impuesto, IReadOnlyList<decimal> catalogo, decimal? pista,
        ref int sinClasificar, ref decimal montoSinClasificar)
    {
        // A line with neither base nor tax adds nothing and is not counted as unclassified.
        if (impuesto == 0m && bas == 0m) return;
        switch (TasaEfectivaLinea.ResolverConPista(bas, impuesto, catalogo, pista, out decimal clave, out _))
        {
            case TasaEfectivaLinea.Resultado.Resuelta: break;
            default:
                // Sin tasa que lo explique: cuenta como sin clasificar si lleva impuesto.
                if (impuesto != 0m) { sinClasificar++; montoSinClasificar += Math.Abs(impuesto); }
                return;
        }
        if (impuesto == 0m && clave == 0m) return;
        destino.TryGetValue(clave, out decimal sumado);
        destino[clave] = sumado + impuesto;
    }

    /// <summary>
    /// Tasas de IVA conocidas: las del catálogo de artículos más la tasa cero; si el catálogo
    /// no guarda tasas, además 16% y 8%.
    /// </summary>
    internal static List<decimal> LeerTasasConocidas(SqlConnection cnn, EsquemaContable esq)
    {
        // The set starts with 0, so zero-rated and exempt lines always have a rate that explains
        // them.
        var tasas = new SortedSet<decimal> { 0m }; // exento = tasa cero
        if (string.IsNullOrWhiteSpace(esq.ColumnaTasaIvaArticulo))
        {
            // Articulos sin columna de tasa: las dos tasas operativas de México.
            tasas.Add(0.16m);
            tasas.Add(0.08m);
            return tasas.ToList();
        }

        try
        {
            using var cmd = new SqlCommand(
                $"SELECT DISTINCT CAST({esq.ColumnaTasaIvaArticulo} AS DECIMAL(9,4)) AS T " +
                $"FROM dbo.Articulos WHERE {esq.ColumnaTasaIvaArticulo} IS NOT NULL", cnn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Redundant with the IS NOT NULL filter, but it protects Dec and the division.
                if (rd["T"] == DBNull.Value) continue;
                // Una tasa guardada como porcentaje (16) se lleva a fracción (0.16); solo entran
                // tasas en el rango [0,1].
                decimal t = Dec(rd["T"]);
                // Rates above 1 are treated as percentages: 16 becomes 0.16 and 8 becomes 0.08. A
                // value of 0.16 stays as it is. Out-of-range values are dropped.
                if (t > 1m) t /= 100m;
                // Rounding to 4 decimals matches the DECIMAL(9,4) cast, so equal rates fall on the
                // same key.
                if (t >= 0m && t <= 1m) tasas.Add(Math.Round(t, 4));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[PolizaPeriodo.Tasas] " + ex.Message);
            // The failure is wrapped and rethrown. Without rates the lines could not be
            // classified, and the period is not built.
            throw new InvalidOperationException(
                "No se pudieron leer las tasas de IVA de los artículos: " + ex.Message, ex);
        }
        // A count of 1 can only mean the seeded 0, because the catalog brought no valid rates.
        if (tasas.Count <= 1)
        {
            // Solo el 0: se agregan las tasas operativas.
            tasas.Add(0.16m);
            tasas.Add(0.08m);
        }
        return tasas.ToList();
    }

    private static Dictionary<int, List<ContabilizacionAutomatica.CargoCredito>> LeerCredito(
        SqlConnection cnn, EsquemaContable esq, DateTime desde, DateTime hasta, int? idTienda)
    {
        var map = new Dictionary<int, List<ContabilizacionAutomatica.CargoCredito>>();
        string sql = PolizaPeriodoSql.Credito(esq, idTienda.HasValue);
        // An empty SQL means the schema cannot link client movements to sales, so there is no
        // credit.
        if (string.IsNullOrEmpty(sql)) return map;
        using var cmd = new SqlCommand(sql, cnn);
        Rango(cmd, desde, hasta, idTienda);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            int id = Convert.ToInt32(rd["IdVenta"]);
            if (!map.TryGetValue(id, out var lista))
                map[id] = lista = new List<ContabilizacionAutomatica.CargoCredito>();
            lista.Add(new ContabilizacionAutomatica.CargoCredito(
                Convert.ToInt64(rd["IdMovimiento"]), Dec(rd["Monto"]), Convert.ToBoolean(rd["Activo"])));
        }
        return map;
    }

    private static Dictionary<int, List<Cobro>> LeerCobros(SqlConnection cnn, EsquemaContable esq,
        DateTime desde, DateTime hasta, int? idTienda)
    {
        var map = new Dictionary<int, List<Cobro>>();
        // Naturaleza de cada forma de pago por sus casillas.
        var flags = FormasPagoFlags.Catalogo().ToDictionary(f => f.Id);
        var cuentaBancaria = CuentasBancariasContables(cnn);
        using var cmd = new SqlCommand(PolizaPeriodoSql.Cobros(esq, idTienda.HasValue), cnn);
        Rango(cmd, desde, hasta, idTienda);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            int id = Convert.ToInt32(rd["IdVenta"]);
            int forma = rd["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdFormaPago"]);
            string nombre = rd["FormaPago"]?.ToString() ?? "";
            decimal importe = Dec(rd["Importe"]);
            // Un cobro en cero no aporta.
            if (importe == 0m) continue;
            if (!map.TryGetValue(id, out var lista)) map[id] = lista = new List<Cobro>();
            var destino = Destino(forma, flags);
            (string CuentaContable, string Nombre) cuenta = default;
            // Only bank-bound methods with a bank account mapped to an accounting code carry it.
            bool vinculada = destino == DestinoCobro.Bancos
                && flags.TryGetValue(forma, out var propia)
                && propia.IdCuentaBancaria is int idCuenta
                && cuentaBancaria.TryGetValue(idCuenta, out cuenta);
            lista.Add(vinculada
                ? new Cobro(destino, importe, nombre, cuenta.CuentaContable, cuenta.Nombre)
                : new Cobro(destino, importe, nombre));
        }
        return map;
    }

    /// <summary>Cada cuenta bancaria → el código de su cuenta contable y el nombre de la cuenta.</summary>
    internal static Dictionary<int, (string CuentaContable, string Nombre)> CuentasBancariasContables(
        SqlConnection cnn)
    {
        var map = new Dictionary<int, (string, string)>();
        try
        {
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL
    EXEC(N'SELECT cb.IdCuentaBancaria, cc.Codigo, cb.Nombre
             FROM dbo.CuentasBancarias cb
             JOIN dbo.CuentasContables cc ON cc.IdCuenta = cb.IdCuentaContable');", cnn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                if (!rd.IsDBNull(1))
                    map[rd.GetInt32(0)] = (rd.GetString(1).Trim(), rd.GetString(2).Trim());
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[PolizaPeriodo.Bancos] " + ex.Message);
            // The failure is rethrown, so payments are not posted without knowing their bank
            // account.
            throw new InvalidOperationException(
                "No se pudo leer la cuenta contable de cada cuenta bancaria: " + ex.Message, ex);
        }
        return map;
    }

    /// <summary>
    /// Destino de la contrapartida según las casillas de la forma de pago; una forma sin
    /// casillas en el catálogo la resuelve <see cref="NaturalezaFormaPago"/> sin ellas.
    /// </summary>
    private static DestinoCobro Destino(int idForma, Dictionary<int, FormasPagoFlags.Flags> flags) =>
        NaturalezaFormaPago.Destino(
            flags.TryGetValue(idForma, out var f)
                ? FormasPagoFlags.Casillas(f)
                : (CasillasFormaPago?)null,
            MetodoPuntos.DescuentoAlCanjear);

    /// <summary>Las líneas de costo de las ventas del periodo.</summary>
    internal static List<LineaCosto> LeerCosto(SqlConnection cnn, EsquemaContable esq,
        DateTime desde, DateTime hasta, int? idTienda)
    {
        var lineas = new List<LineaCosto>();
        string sql = PolizaPeriodoSql.Costo(esq, idTienda.HasValue);
        if (string.IsNullOrEmpty(sql)) return lineas;
        using var cmd = new SqlCommand(sql, cnn);
        Rango(cmd, desde, hasta, idTienda);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lineas.Add(new LineaCosto(
                IdDocumento: Convert.ToInt32(rd["IdVenta"]),
                Folio: rd["Folio"]?.ToString() ?? "",
                IdAlmacen: rd["IdAlmacen"] == DBNull.Value ? null : Convert.ToInt32(rd["IdAlmacen"]),
                Costo: Dec(rd["Costo"]),
                TieneCosto: Convert.ToBoolean(rd["TieneCosto"]),
                ImporteVenta: Dec(rd["ImporteVenta"])));
        return lineas;
    }

    // ---------------------------------------------------------------- helpers

    private static void Rango(SqlCommand cmd, DateTime desde, DateTime hasta, int? idTienda)
    {
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
        // With no store, @tienda goes as NULL. The SQL is built knowing whether it has a store
        // filter.
        cmd.Parameters.Add("@tienda", SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
    }

    /// <summary>
    /// A database NULL counts as zero in every sum.
    /// </summary>
    private static decimal Dec(object o) => o == DBNull.Value ? 0m : Convert.ToDecimal(o);

    private static int Escalar(SqlConnection cnn, string sql)
        => Escalar(cnn, null, sql);

    private static int Escalar(SqlConnection cnn, SqlTransaction? trx, string sql)
    {
        using var cmd = new SqlCommand(sql, cnn, trx);
        // A null scalar is read as 0, meaning "does not exist".
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

}
