/*
 * Builds, without opening any connection, the SQL text that automatic accounting reads: schema
 * probes, the period queries for each kind of document, and the link insert. Each area has a probe
 * constant whose columns report which optional tables and columns exist. The caller reads that row
 * into an Opciones record and passes the record to the builders. A builder replaces every absent
 * column with a typed constant, and returns "" when the area's flag is false. Queries take
 * @desde/@hasta and parameters such as @t, @m and @o; id lists arrive as ready-made
 * comma-separated text for IN (...). Many queries return a Ya bit taken from a vigente
 * PolizaDocumentos link. Cancellation queries compare links against reversals filtered with
 * PolizaLibroSql.SinContraAsiento.
 */
using System.Data;
using System.Reflection;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Construcción pura (sin conexión) de los SELECT y las sondas que lee la
/// contabilización automática de lo ocurrido en operación. CONTRATO DE LECTURA:
/// parámetros @desde/@hasta y un parámetro por tipo de documento.
///
/// Sondas: cada una devuelve una columna por tabla o columna opcional. En 0 = la base
/// no tiene ese campo: el SELECT correspondiente usa un valor fijo en vez de reventar
/// con «Invalid column name». Se sondean con OBJECT_ID/COL_LENGTH.
/// Los nombres de columna/tabla son fijos.
/// </summary>
public static partial class ContabilizacionAutomaticaSql
{
    /// <summary>Sonda de las tablas del libro de pólizas y de la contabilización.</summary>
    public const string SondaEsquema = """

SELECT CASE WHEN OBJECT_ID('dbo.Polizas','U') IS NOT NULL
             AND OBJECT_ID('dbo.PolizaPartidas','U') IS NOT NULL
             AND OBJECT_ID('dbo.PolizaDocumentos','U') IS NOT NULL
             AND OBJECT_ID('dbo.ContabilizacionLotes','U') IS NOT NULL
             AND OBJECT_ID('dbo.ContabilizacionErrores','U') IS NOT NULL
            THEN 1 ELSE 0 END
""";

    /// <summary>Cobros a clientes y devoluciones dinerarias del periodo. Si <c>Disponible</c>
    /// es falso, no hay libro de movimientos que leer.</summary>
    public readonly record struct OpcionesCobros(bool Libro, bool Concepto, bool FormaPago,
        bool Venta, bool Activo, bool Referencia, bool TablaClientes,
        bool Tienda = false, bool Pago = false, bool Caja = false,
        bool Observaciones = false)
    {
        /// <summary>Si falta el libro de movimientos o su concepto, no hay operación.</summary>
        public bool Disponible => Libro && Concepto;
    }

    /// <summary>Sonda de los movimientos de cliente: una columna por bandera de OpcionesCobros.</summary>
    public const string SondaCobros = """

SELECT CASE WHEN OBJECT_ID('dbo.MovimientosClientes','U') IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Concepto')    IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdFormaPago') IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdVenta')     IS NULL THEN 0 ELSE 1 END AS V,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Activo')      IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Referencia')  IS NULL THEN 0 ELSE 1 END AS R,
       CASE WHEN OBJECT_ID('dbo.Clientes','U') IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdTienda')    IS NULL THEN 0 ELSE 1 END AS TD,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdPago')      IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdCaja')      IS NULL THEN 0 ELSE 1 END AS CJ,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Observaciones') IS NULL THEN 0 ELSE 1 END AS OB
""";

    /// <summary>Sonda de franquicias: franquiciatarios con cliente espejo y liquidaciones de consignación.</summary>
    public const string SondaFranquicias = """

SELECT CASE WHEN OBJECT_ID('dbo.Franquiciatarios','U') IS NULL OR OBJECT_ID('dbo.TraspasosFranquicia','U') IS NULL
              OR COL_LENGTH('dbo.Franquiciatarios','IdClienteEspejo') IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN OBJECT_ID('dbo.LiquidacionConsignacion','U') IS NULL THEN 0 ELSE 1 END AS L
""";

    /// <summary>
    /// Already includes its parentheses, so queries write "IN {TiposEntrada}" with no parentheses
    /// of their own. The same list with NOT IN, as in ComponentesVendidos, selects the outgoing
    /// movements. Changing the list changes every devolution, credit-note and component query at
    /// once.
    /// </summary>
    private const string TiposEntrada = "('C','D','P','E','I')";

    /// <summary>Filtro de los abonos de cliente del periodo que son un cobro («Pago» o «ComplementoPago»).</summary>
    private static string FiltroCobro(OpcionesCobros o, string alias) => $"""
{alias}.TipoMovimiento = N'Abono'
   AND LTRIM(RTRIM(ISNULL({alias}.Concepto, N''))) IN (N'Pago', N'ComplementoPago')
   AND CAST({alias}.Fecha AS DATE) BETWEEN @desde AND @hasta{(o.Activo ? " AND ISNULL(" + alias + ".Activo, 1) = 1" : "")}
""";

    /// <summary>SELECT (parametrizado: @desde/@hasta) de los movimientos de cliente que
    /// son un cobro. «Ya» marca los que tienen póliza de cobro o liga vigente.</summary>
    public static string Cobros(OpcionesCobros o)
    {
        // Each optional column becomes either the real column or a typed constant. Every alias in
        // the SELECT therefore exists with a stable type, and the reader can fetch by name
        // whatever the schema. The NVARCHAR lengths of the empty constants set the column type the
        // reader sees.
        string forma = o.FormaPago ? "mc.IdFormaPago" : "CAST(NULL AS INT)";
        string venta = o.Venta ? "mc.IdVenta" : "CAST(NULL AS INT)";
        string referencia = o.Referencia ? "ISNULL(mc.Referencia, N'')" : "CAST(N'' AS NVARCHAR(120))";
        string tienda = o.Tienda ? "mc.IdTienda" : "CAST(NULL AS INT)";
        string pago = o.Pago ? "mc.IdPago" : "CAST(NULL AS INT)";
        string caja = o.Caja ? "mc.IdCaja" : "CAST(NULL AS INT)";
        string observaciones = o.Observaciones ? "ISNULL(mc.Observaciones, N'')" : "CAST(N'' AS NVARCHAR(500))";
        // Despite its name, this holds the JOIN clause placed right after FROM, not a date. It is
        // empty when the probe found no Clientes table. In that case the c alias does not exist,
        // which is why nombre must fall back too.
        string desde = o.TablaClientes ? "LEFT JOIN dbo.Clientes c ON c.IdCliente = mc.IdCliente" : "";
        // Sin la tabla de clientes el nombre no existe y el SELECT entero reventaba con «Invalid column name».
        string nombre = o.TablaClientes ? "ISNULL(c.Nombre, N'')" : "CAST(N'' AS NVARCHAR(200))";
        // En el acto: «Pago» sin IdVenta cuya referencia es el folio de una venta del mismo
        // cliente y día, con su cargo «Venta» y un pago con la misma forma de pago.
        string enElActo = o.Venta && o.Referencia && o.FormaPago
            ? @"CAST(CASE WHEN mc.IdVenta IS NULL
                     AND LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) = N'Pago' AND ISNULL(mc.Referencia, N'') <> N''
                     AND EXISTS (SELECT 1 FROM dbo.Ventas v
                                  WHERE v.Folio = mc.Referencia AND v.IdCliente = mc.IdCliente
                                    AND CAST(v.Fecha AS DATE) = CAST(mc.Fecha AS DATE)
                                    AND EXISTS (SELECT 1 FROM dbo.MovimientosClientes mv
                                                 WHERE mv.IdVenta = v.IdVenta AND mv.TipoMovimiento = N'Cargo'
                                                   AND LTRIM(RTRIM(ISNULL(mv.Concepto, N''))) = N'Venta')
                                    AND EXISTS (SELECT 1 FROM dbo.Pagos pg
                                                 WHERE pg.IdVenta = v.IdVenta AND pg.IdFormaPago = mc.IdFormaPago))
                THEN 1 ELSE 0 END AS BIT)"
            : "CAST(0 AS BIT)";
        // Ya is tested against the fixed module 'Clientes' and origin 'CobroCliente', not against
        // @m/@o, so this query needs only @desde/@hasta. EnElActo is a real test only when Venta,
        // Referencia and FormaPago all exist; otherwise it is a constant 0 bit. The WHERE clause
        // comes from FiltroCobro. InstantaneasDeVentasCobradas and CobrosAsentadosDeVentas use the
        // same filter, so all three queries work on the same set of cobros for a given period and
        // Activo flag.
        return
            $"""

            SELECT mc.IdMovimientoCliente AS IdMov,
                   mc.IdCliente            AS IdCliente,
                   {nombre}                AS Cliente,
                   mc.Fecha                AS Fecha,
                   LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) AS Concepto,
                   ISNULL(mc.Monto, 0)     AS Monto,
                   {forma}                 AS IdFormaPago,
                   {venta}                 AS IdVenta,
                   {referencia}            AS Referencia,
                   {tienda}                AS IdTienda,
                   {pago}                  AS IdPago,
                   {caja}                  AS IdCaja,
                   {observaciones}         AS Observaciones,
                   {enElActo}              AS EnElActo,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.Polizas p
                                           WHERE p.Modulo = N'Clientes' AND p.Origen = N'CobroCliente'
                                             AND p.IdDocumento = mc.IdMovimientoCliente
                                             AND {PolizaLibroSql.SinContraAsiento("p")})
                               -- O lo amparó OTRA póliza con su liga vigente: la del libro de clientes («Pólizas de clientes y
                               -- proveedores» deja una por cobro desde el 13-oct-2026). Sin esto, mover la fecha de inicio
                               -- volvía a asentar el cobro.
                               OR EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                                           WHERE pd.TipoDocumento = N'CobroCliente'
                                             AND pd.IdDocumento = mc.IdMovimientoCliente AND pd.Vigente = 1)
                             THEN 1 ELSE 0 END AS BIT) AS Ya
              FROM dbo.MovimientosClientes mc
              {desde}
             WHERE {FiltroCobro(o, "mc")}
             ORDER BY mc.Fecha, mc.IdMovimientoCliente
            """;
    }

    /// <summary>Asientos vigentes de venta de las ventas cobradas en el periodo.</summary>
    public static string InstantaneasDeVentasCobradas(OpcionesCobros o)
        => !o.Venta ? ""
        : $"""
           SELECT pd.IdDocumento AS IdVenta, pd.Asiento AS Asiento
             FROM dbo.PolizaDocumentos pd
            WHERE pd.TipoDocumento = N'{PolizaDocumentoPlan.Venta}' AND pd.Vigente = 1
              AND pd.IdDocumento IN (SELECT mc.IdVenta FROM dbo.MovimientosClientes mc
                                      WHERE {FiltroCobro(o, "mc")} AND mc.IdVenta IS NOT NULL)
           """;

    /// <summary>Cobros con liga vigente de las ventas cobradas en el periodo.</summary>
    public static string CobrosAsentadosDeVentas(OpcionesCobros o)
        => !o.Venta ? ""
        : $"""
           SELECT x.IdVenta AS IdVenta, ISNULL(x.Monto, 0) AS Monto, pd.Asiento AS Asiento
             FROM dbo.PolizaDocumentos pd
            INNER JOIN dbo.MovimientosClientes x ON x.IdMovimientoCliente = pd.IdDocumento
            WHERE pd.TipoDocumento = N'{PolizaDocumentoPlan.CobroCliente}' AND pd.Vigente = 1
              AND x.IdVenta IN (SELECT mc.IdVenta FROM dbo.MovimientosClientes mc
                                 WHERE {FiltroCobro(o, "mc")} AND mc.IdVenta IS NOT NULL)
           """;

    /// <summary>Partidas de las pólizas registradas de traspaso de franquicia (y, si la base
    /// las tiene, de sus liquidaciones y devoluciones de consignación), con el cliente espejo
    /// del franquiciatario.</summary>
    public static string PartidasDeFranquicias(bool hayLiquidaciones)
        => "\r\nSELECT f.IdClienteEspejo AS IdCliente, p.IdPoliza AS IdPoliza, ISNULL(d.Cuenta, N'') AS Cuenta, ISNULL(d.Concepto, N'') AS Concepto,\r\n       ISNULL(d.Cargo, 0) AS Cargo, ISNULL(d.Abono, 0) AS Abono\r\n  FROM dbo.Franquiciatarios f\r\n INNER JOIN dbo.TraspasosFranquicia t ON t.IdFranquiciatario = f.IdFranquiciatario\r\n INNER JOIN dbo.Polizas p ON p.Modulo = N'Traspaso'\r\n        AND ((p.Origen = N'Traspaso' AND p.IdDocumento = t.IdTraspaso)"
           + (hayLiquidaciones
               ? "\r\n          OR (p.Origen IN (N'LiquidacionFranquicia', N'DevolucionConsignacion')\r\n              AND p.IdDocumento IN (SELECT l.IdLiquidacion FROM dbo.LiquidacionConsignacion l WHERE l.IdTraspaso = t.IdTraspaso))"
               : "")
           + ")\r\n INNER JOIN dbo.PolizaPartidas d ON d.IdPoliza = p.IdPoliza\r\n WHERE f.IdClienteEspejo IS NOT NULL\r\n   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'\r\n   AND " + PolizaLibroSql.SinContraAsiento("p");

    /// <summary>Cobros con liga vigente de los clientes espejo de franquicia.</summary>
    public static string CobrosAsentadosDeFranquicias(OpcionesCobros o)
        => $"""
           SELECT x.IdCliente AS IdCliente, ISNULL(x.Monto, 0) AS Monto, pd.Asiento AS Asiento,
                  {(o.Concepto ? "LTRIM(RTRIM(ISNULL(x.Concepto, N'')))" : "CAST(N'' AS NVARCHAR(50))")} AS Concepto,
                  {(o.Observaciones ? "ISNULL(x.Observaciones, N'')" : "CAST(N'' AS NVARCHAR(500))")} AS Observaciones
             FROM dbo.PolizaDocumentos pd
            INNER JOIN dbo.MovimientosClientes x ON x.IdMovimientoCliente = pd.IdDocumento
            INNER JOIN dbo.Franquiciatarios f ON f.IdClienteEspejo = x.IdCliente
            WHERE pd.TipoDocumento = N'{PolizaDocumentoPlan.CobroCliente}' AND pd.Vigente = 1{(o.Venta ? " AND x.IdVenta IS NULL" : "")}
           """;

    /// <summary>Pólizas vigentes de cobro cuyo movimiento de cliente ya está inactivo.</summary>
    public static string CobrosCanceladosConPoliza(OpcionesCobros o)
        => o.Activo
            ? $"""
               SELECT p.IdPoliza AS IdPoliza, mc.IdMovimientoCliente AS IdMov, ISNULL(p.Folio, N'') AS Folio, mc.Fecha AS Fecha,
                      ISNULL(mc.Monto, 0) AS Monto
                 FROM dbo.Polizas p
                INNER JOIN dbo.MovimientosClientes mc ON mc.IdMovimientoCliente = p.IdDocumento
                WHERE p.Modulo = N'Clientes' AND p.Origen = N'{PolizaDocumentoPlan.CobroCliente}'
                  AND {PolizaLibroSql.SinContraAsiento("p")}
                  AND ISNULL(mc.Activo, 1) = 0
               """
            : "";

    /// <summary>Pólizas registradas y vigentes del módulo y origen dados.</summary>
    public static string PolizasDePeriodo => $"""

                 SELECT p.IdPoliza AS IdPoliza, ISNULL(p.Folio, N'') AS Folio, p.Fecha AS Fecha, p.IdDocumento AS IdDocumento,
                        ISNULL(p.Concepto, N'') AS Concepto
                   FROM dbo.Polizas p
                  WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento IS NOT NULL
                    AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
                    AND {PolizaLibroSql.SinContraAsiento("p")}
                 """;

    /// <summary>Ligas vigentes de las ventas del periodo.</summary>
    public const string LigasVigentesDeVentas = """

SELECT pd.IdDocumento AS IdDocumento, pd.IdPoliza AS IdPoliza
  FROM dbo.PolizaDocumentos pd
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1
   AND pd.IdDocumento IN (SELECT v.IdVenta FROM dbo.Ventas v WHERE CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta)
""";

    /// <summary>Fecha de cancelación de una venta según la bitácora, si la base la tiene.</summary>
    public const string FechaCancelacionVenta = """

IF OBJECT_ID(N'dbo.AuditLog','U') IS NOT NULL
    EXEC sp_executesql N'SELECT MIN(a.Fecha) FROM dbo.AuditLog a
                          WHERE a.EntidadTipo = N''Venta'' AND a.EntidadId = @e AND a.Accion = N''Cancelar''',
                       N'@e NVARCHAR(50)', @e = @e;
""";

    /// <summary>Alta de una liga vigente entre póliza y documento.</summary>
    public const string InsertarLiga = """

INSERT INTO dbo.PolizaDocumentos (IdPoliza, TipoDocumento, IdDocumento, Folio, Importe, Asiento, Vigente, IdLote)
VALUES (@p, @t, @d, @f, @i, @a, 1, @l);
""";

    /// <summary>Días de venta del periodo con liga vigente del módulo y origen dados.</summary>
    public static string DiasAsentados => $"""

                 SELECT DISTINCT CAST(v.Fecha AS DATE) AS Dia
                   FROM dbo.PolizaDocumentos pd
                 INNER JOIN dbo.Polizas p ON p.IdPoliza = pd.IdPoliza
                 INNER JOIN dbo.Ventas  v ON v.IdVenta  = pd.IdDocumento
                 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1
                   AND p.Modulo = @m AND p.Origen = @o
                   AND CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta
                 """;

    /// <summary>Ventas canceladas con liga vigente y sin póliza de reversa vigente.</summary>
    public static string CanceladasPorRevertir => "\r\nSELECT pd.IdDocumento AS IdVenta, ISNULL(pd.Folio, N'') AS Folio, pd.Asiento AS Asiento,\r\n       CAST(v.Fecha AS DATE) AS FechaVenta, pd.Importe AS Importe, p0.IdTienda AS IdTienda\r\n  FROM dbo.PolizaDocumentos pd\r\n INNER JOIN dbo.Ventas   v  ON v.IdVenta   = pd.IdDocumento\r\n INNER JOIN dbo.Polizas  p0 ON p0.IdPoliza = pd.IdPoliza\r\n WHERE pd.TipoDocumento = @t AND pd.Vigente = 1 AND ISNULL(v.Cancelada, 0) = 1\r\n   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p\r\n                    WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = pd.IdDocumento\r\n                      AND " + PolizaLibroSql.SinContraAsiento("p") + ")";

    /// <summary>Reversas vigentes cuyo documento ya no tiene liga vigente.</summary>
    public static string CancelacionesHuerfanas => "\r\nSELECT p.IdPoliza AS IdPoliza, p.IdDocumento AS IdVenta, ISNULL(p.Folio, N'') AS Folio, p.Fecha AS Fecha\r\n  FROM dbo.Polizas p\r\n WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento IS NOT NULL\r\n   AND " + PolizaLibroSql.SinContraAsiento("p") + "\r\n   AND NOT EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd\r\n                    WHERE pd.TipoDocumento = @t AND pd.IdDocumento = p.IdDocumento AND pd.Vigente = 1)";

    /// <summary>Banderas de la sonda de devoluciones.</summary>
    public readonly record struct OpcionesDevoluciones(bool Kardex, bool Compuesto, bool CajaKardex,
        bool TiendaKardex, bool CajaMovs, bool Cuenta, bool Monedero, bool CostoVenta, bool IepsVenta,
        bool CuentaActivo = false, bool VentaTienda = false, bool VentaCaja = false,
        bool CuentaDevolucion = false, bool MonederoDevolucion = false,
        bool PrecioKardex = false, bool CostosKardex = false)
    {
        /// <summary>El kárdex de devoluciones es la única fuente del documento.</summary>
        public bool Disponible => Kardex;
    }

    /// <summary>Sonda de devoluciones (movimiento_inventario.origen_documento='Devolucion').</summary>
    public const string SondaDevoluciones = "\r\nSELECT CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_inventario','folio') IS NOT NULL\r\n             AND OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL THEN 1 ELSE 0 END AS K,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_articulo_compuesto') IS NULL THEN 0 ELSE 1 END AS C,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_caja') IS NULL THEN 0 ELSE 1 END AS KC,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_tienda') IS NULL THEN 0 ELSE 1 END AS KT,\r\n       CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NOT NULL THEN 1 ELSE 0 END AS MC,\r\n       CASE WHEN OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL\r\n             AND COL_LENGTH('dbo.MovimientosClientes','IdVenta') IS NOT NULL\r\n             AND COL_LENGTH('dbo.MovimientosClientes','Concepto') IS NOT NULL THEN 1 ELSE 0 END AS CU,\r\n       CASE WHEN OBJECT_ID('dbo.MovimientosMonedero','U') IS NOT NULL\r\n             AND COL_LENGTH('dbo.MovimientosMonedero','IdVenta') IS NOT NULL THEN 1 ELSE 0 END AS MO,\r\n       CASE WHEN COL_LENGTH('dbo.DetalleVentas','CostoUnitario') IS NULL THEN 0 ELSE 1 END AS CO,\r\n       CASE WHEN COL_LENGTH('dbo.DetalleVentas','IEPS') IS NULL THEN 0 ELSE 1 END AS IE,\r\n       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Activo') IS NULL THEN 0 ELSE 1 END AS CA,\r\n       CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda') IS NULL THEN 0 ELSE 1 END AS VT,\r\n       CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END AS VC,\r\n       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdDevolucion') IS NULL THEN 0 ELSE 1 END AS CD,\r\n       CASE WHEN COL_LENGTH('dbo.MovimientosMonedero','IdDevolucion') IS NULL\r\n              OR COL_LENGTH('dbo.MovimientosMonedero','Concepto') IS NULL THEN 0 ELSE 1 END AS MD,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NULL THEN 0 ELSE 1 END AS PK,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL\r\n              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS CK";


    /// <summary>Banderas de la sonda de cortes; cada nombre es una columna de SondaCortes.</summary>
    public sealed record OpcionesCortes(bool Disponible, bool FechaCierreReal, bool RequiereArqueo,
        bool FormaFondo, bool Folio, bool Repartidor, bool EsCobranza, bool EsAnticipo, bool EsMonedero, bool GastoLiga,
        bool Traspasos = false, bool DevolucionProveedor = false);

    /// <summary>Lee la sonda de cortes emparejando cada bandera con la columna del mismo nombre.</summary>
    public static OpcionesCortes LeerOpcionesCortes(IDataRecord rd)
    {
        // Builds the record through reflection so that the constructor's parameter names act as
        // the contract with the probe's column aliases. A sealed positional record exposes only
        // its primary constructor as public, so this check fails only if another public
        // constructor is declared.
        ConstructorInfo[] constructores = typeof(OpcionesCortes).GetConstructors();
        // With zero constructors or more than one, the code cannot tell which parameter list
        // matches the probe, so it throws before reading any column.
        if (constructores.Length != 1)
            throw new InvalidOperationException(
                $"OpcionesCortes tiene {constructores.Length} constructores públicos y la sonda se lee contra su primario: " +
                "deje uno solo, o diga aquí cuál es el de la sonda.");
        ConstructorInfo primario = constructores[0];

        // Maps each column alias to its ordinal, ignoring case. If the probe repeated an alias,
        // the last ordinal would win.
        Dictionary<string, int> columnas = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rd.FieldCount; i++) columnas[rd.GetName(i)] = i;

        // The primary constructor's parameter names equal the property names, including Traspasos
        // and DevolucionProveedor, which have defaults. Those defaults are never used here: every
        // parameter must arrive as a probe column.
        ParameterInfo[] parametros = primario.GetParameters();
        // Every slot is filled, so the array always has one value per parameter in constructor
        // order, which is what Invoke needs.
        object[] argumentos = new object[parametros.Length];
        List<string> faltantes = new();
        for (int i = 0; i < parametros.Length; i++)
        {
            // A parameter without a name becomes "", which matches no column and is reported as
            // missing.
            string bandera = parametros[i].Name ?? "";
            // The probe's CASE expressions yield only 0 or 1, so 1 means true and anything else
            // means false. A DBNull value would make Convert.ToInt32 throw instead of giving
            // false.
            if (columnas.TryGetValue(bandera, out int col))
                argumentos[i] = Convert.ToInt32(rd.GetValue(col)) == 1;
            else
            {
                // Collects every missing name instead of stopping at the first, so one failure
                // reports all the gaps. The false assigned below only fills the slot before the
                // throw.
                faltantes.Add(bandera);
                argumentos[i] = false;
            }
        }
        // Checked after the loop, so any gap in the probe stops the read, even when the row would
        // otherwise build a valid record.
        if (faltantes.Count > 0)
            throw new InvalidOperationException(
                "La sonda de los cortes de caja no trae una columna por cada bandera: falta(n) «"
                + string.Join("», «", faltantes) + "». Es un defecto del programa (la sonda y sus banderas viven " +
                "en el mismo archivo): agregue esa columna a SondaCortes con el MISMO nombre de la bandera.");

        // Invoke passes the arguments positionally. Example: a probe row with Disponible=1 and
        // every other column 0 yields OpcionesCortes(true, false, ...) with Traspasos and
        // DevolucionProveedor also false.
        return (OpcionesCortes)primario.Invoke(argumentos);
    }

    /// <summary>Expresión de fecha de un corte cerrado: el cierre real si la base lo tiene.</summary>
    private static string FechaCorte(OpcionesCortes o)
        => o.FechaCierreReal ? "ISNULL(c.FechaCierreReal, c.Fecha)" : "c.Fecha";

    /// <summary>SELECT (parametrizado: @desde/@hasta) de los cortes CERRADOS del periodo.</summary>
    public static string CortesCerrados(OpcionesCortes o)
    {
        // The date expression is chosen once and used in the SELECT, the WHERE and the ORDER BY,
        // so the date shown, the range filter and the order all agree. With FechaCierreReal
        // present, a cut whose real closing is null falls back to c.Fecha.
        string fecha = FechaCorte(o);
        // Only cuts with Estatus 'Cerrada' are returned. Ya checks links of type @t against the
        // cut id, so the caller binds @t, @desde and @hasta.
        return
            $"""

            SELECT c.IdCorteCaja AS Id, {(o.Folio ? "ISNULL(c.Folio, N'')" : "N''")} AS Folio, {fecha} AS Fecha,
                   c.IdTienda AS IdTienda, c.IdCaja AS IdCaja, ISNULL(c.FondoInicial, 0) AS FondoInicial,
                   {(o.FormaFondo ? "c.IdFormaPagoFondo" : "CAST(NULL AS INT)")} AS IdFormaPagoFondo,
                   ISNULL(c.EfectivoEsperado, 0) AS EfectivoEsperado, ISNULL(c.EfectivoReal, 0) AS EfectivoReal,
                   {(o.RequiereArqueo ? "CAST(ISNULL(c.RequiereArqueo, 0) AS BIT)" : "CAST(0 AS BIT)")} AS RequiereArqueo,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                                           WHERE pd.TipoDocumento = @t AND pd.IdDocumento = c.IdCorteCaja AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
              FROM dbo.CorteCaja c
             WHERE c.Estatus = N'Cerrada' AND CAST({fecha} AS DATE) BETWEEN @desde AND @hasta
             ORDER BY {fecha}, c.IdCorteCaja
            """;
    }

    /// <summary>Movimientos de caja de los cortes dados, con los datos del traspaso y de la
    /// devolución a proveedor que los originan cuando la base los tiene.</summary>
    public static string MovimientosDeCortes(OpcionesCortes o, string idsCsv)
        => "\r\nSELECT mc.id AS Id, mc.apertura_id AS IdCorte, ISNULL(mc.tipo_movimiento, N'') AS Tipo, ISNULL(mc.monto, 0) AS Monto,\r\n       mc.id_forma_pago AS IdFormaPago, mc.origen_documento AS Origen, mc.motivo AS Motivo,\r\n       " + (o.Traspasos ? "tr.FechaResolucion" : "CAST(NULL AS DATETIME)") + " AS FechaTraspaso,\r\n       " + (o.Traspasos ? "tr.ConPoliza" : "CAST(NULL AS BIT)") + " AS TraspasoConPoliza,\r\n       "
           + (o.Traspasos ? "tr.IdTiendaOrigen" : "CAST(NULL AS INT)") + " AS TraspasoTiendaOrigen,\r\n       "
           + (o.Traspasos ? "tr.IdTiendaDestino" : "CAST(NULL AS INT)") + " AS TraspasoTiendaDestino,\r\n       "
           + (o.DevolucionProveedor ? "dv.Fecha" : "CAST(NULL AS DATETIME)") + " AS FechaDevolucionProveedor,\r\n       "
           + (o.DevolucionProveedor ? "dv.ConPoliza" : "CAST(NULL AS BIT)") + " AS DevolucionProveedorConPoliza,\r\n       "
           + (o.EsCobranza ? "CAST(mc.es_cobranza AS BIT)" : "CAST(NULL AS BIT)") + " AS EsCobranza,\r\n       "
           + (o.EsAnticipo ? "CAST(mc.es_anticipo AS BIT)" : "CAST(NULL AS BIT)") + " AS EsAnticipo,\r\n       "
           + (o.EsMonedero ? "CAST(mc.es_monedero AS BIT)" : "CAST(NULL AS BIT)") + " AS EsMonedero,\r\n       "
           + "CAST(" + (o.Repartidor ? "CASE WHEN mc.id_repartidor IS NULL THEN 0 ELSE 1 END" : "0") + " AS BIT) AS ConRepartidor,\r\n       "
           + "CAST(" + (o.GastoLiga ? "CASE WHEN EXISTS (SELECT 1 FROM dbo.Gastos g WHERE g.IdMovimientoCaja = mc.id) THEN 1 ELSE 0 END" : "0") + " AS BIT) AS LigadoAGasto\r\n  FROM dbo.movimientos_caja mc\r\n"
           + (o.Traspasos ? "  OUTER APPLY (SELECT t.FechaResolucion, t.IdTiendaOrigen, t.IdTiendaDestino,\r\n                      CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd\r\n                                              WHERE pd.TipoDocumento = N'TraspasoCaja'\r\n                                                AND pd.IdDocumento = t.IdTraspasoCaja AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS ConPoliza\r\n                 FROM dbo.TraspasosCaja t\r\n                WHERE mc.origen_documento = N'TraspasoCaja' AND t.IdTraspasoCaja = mc.id_documento\r\n                  AND t.Estatus = N'Aceptado') tr\r\n" : "")
           + (o.DevolucionProveedor ? "  OUTER APPLY (SELECT dp.Fecha,\r\n                      CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd\r\n                                              WHERE pd.TipoDocumento = N'DevolucionProveedor'\r\n                                                AND pd.IdDocumento = dp.IdMovimientoProveedor AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS ConPoliza\r\n                 FROM dbo.MovimientosProveedores dp\r\n                WHERE mc.origen_documento = N'DevolucionProveedor'\r\n                  AND dp.IdMovimientoProveedor = mc.id_documento\r\n                  AND dp.Concepto = N'DevolucionMercancia') dv\r\n" : "")
           + $" WHERE mc.apertura_id IN ({idsCsv})\r\n ORDER BY mc.apertura_id, mc.id";

    /// <summary>SELECT (parametrizado: @desde/@hasta) de los clientes con
    /// movimientos de puntos en el periodo.</summary>
    public static string ClientesConPuntos(bool activo) => @"
SELECT DISTINCT pc.IdCliente
  FROM dbo.PuntosClientes pc
 WHERE CAST(pc.Fecha AS DATE) BETWEEN @desde AND @hasta" + (activo ? " AND ISNULL(pc.Activo, 1) = 1" : "");

    /// <summary>Todos los movimientos de puntos hasta @hasta de los clientes dados: el
    /// saldo de apertura sale de sumar los anteriores al desde y el resto son los
    /// del periodo, en el orden del libro.</summary>
    public static string LibroPuntos(bool activo, bool tienda, bool caja, string idsCsv)
        => $@"
SELECT pc.IdPuntoCliente AS Id, pc.Fecha AS Fecha, pc.IdCliente AS IdCliente, pc.Concepto AS Concepto,
       ISNULL(pc.Puntos, 0) AS Puntos, pc.IdVenta AS IdVenta, pc.Referencia AS Referencia,
       {(tienda ? "v.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda, {(caja ? "v.IdCaja" : "CAST(NULL AS INT)")} AS IdCaja,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = pc.IdPuntoCliente AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.PuntosClientes pc
  LEFT JOIN dbo.Ventas v ON v.IdVenta = pc.IdVenta
 WHERE pc.IdCliente IN ({idsCsv}) AND CAST(pc.Fecha AS DATE) <= @hasta{(activo ? " AND ISNULL(pc.Activo, 1) = 1" : "")}
 ORDER BY pc.IdCliente, pc.Fecha, pc.IdPuntoCliente";

    /// <summary>
    /// Quotes each value as an N'...' literal, doubling any single quote inside it, and joins the
    /// literals with commas. Example: ["A", "O'B"] gives "N'A', N'O''B'". An empty sequence gives
    /// "", so callers' lists need at least one element for IN (...) to be valid SQL.
    /// </summary>
    private static string EnLista(IEnumerable<string> valores)
        => string.Join(", ", valores.Select(v => "N'" + v.Replace("'", "''") + "'"));

    /// <summary>Sonda de inventario: kárdex, costos congelados, observaciones, folio y tienda.</summary>
    public const string SondaInventario = """

SELECT CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NULL THEN 0 ELSE 1 END AS MI,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS CS,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','observaciones') IS NULL THEN 0 ELSE 1 END AS OB,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL THEN 0 ELSE 1 END AS FO,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_tienda') IS NULL THEN 0 ELSE 1 END AS TK,
       CASE WHEN OBJECT_ID('dbo.Almacenes','U') IS NULL OR COL_LENGTH('dbo.Almacenes','IdTienda') IS NULL THEN 0 ELSE 1 END AS TA
""";

    /// <summary>Primer renglón del kárdex con costo congelado.</summary>
    public const string PrimerKardexConCosto = """

SELECT MIN(id) FROM dbo.movimientos_inventario WHERE CostoPromedioSnap IS NOT NULL OR CostoUltimoSnap IS NOT NULL
""";

    /// <summary>Banderas de la sonda de inventario.</summary>
    public readonly record struct OpcionesInventario(
        bool Disponible, bool Costos, bool Observaciones, bool Folio, bool TiendaKardex, bool TiendaAlmacen);

    /// <summary>Merma, diferencias y aperturas de almacén (origen_documento en las listas
    /// de PolizaInventarioPlan). Cualquier otro origen queda fuera.</summary>
    public static string MovimientosInventario(OpcionesInventario o, bool apertura = false)
    {
        // Without movimientos_inventario or its origen_documento column there is nothing to read,
        // so the builder returns "".
        if (!o.Disponible) return "";
        // The store comes from COALESCE(warehouse store, kardex store). When both exist the
        // warehouse's store wins and the kardex column is only a fallback. When neither exists the
        // result is NULL.
        string tiendaAlmacen = o.TiendaAlmacen ? "al.IdTienda" : "CAST(NULL AS INT)";
        string tiendaKardex = o.TiendaKardex ? "mi.id_tienda" : "CAST(NULL AS INT)";

        // Las diferencias cuyas observaciones indican que vienen de otro documento se excluyen.
        string fueraDeOtroDocumento = o.Observaciones
            ? $"""

   AND NOT (mi.origen_documento IN ({EnLista(PolizaInventarioPlan.SellosDiferencia)})
            AND ({string.Join(" OR ", PolizaInventarioPlan.ObservacionesDeOtroDocumento.Select(
                x => "ISNULL(mi.observaciones, N'') LIKE N'" + x.Replace("'", "''") + "'"))}))
"""
            : "";

        // Sin costo congelado, los sellos sin costo toman el último costo previo del mismo artículo y almacén.
        string sinCosto = EnLista(PolizaInventarioPlan.SellosSinCostoCongelado);
        // Local function for one snapshot column. It keeps the row's own value. If that value is
        // null and the origin is in SellosSinCostoCongelado, it takes the value from the latest
        // earlier row (lower id) of the same article and warehouse that has a value; otherwise the
        // result is NULL. Example: row 10 has cost 5.2, and row 12 has none with an origin in the
        // list, so row 12 reads 5.2. It is called only when o.Costos is true, because it names the
        // snapshot columns.
        string previo(string col) =>
            $"COALESCE(mi.{col}, CASE WHEN mi.origen_documento IN ({sinCosto}) THEN " +
            $"(SELECT TOP 1 x.{col} FROM dbo.movimientos_inventario x " +
            $"  WHERE x.id_articulo = mi.id_articulo AND x.id_almacen = mi.id_almacen AND x.id < mi.id AND x.{col} IS NOT NULL " +
            $"  ORDER BY x.id DESC) END)";

        // With apertura the origins are SellosApertura; otherwise they are SellosMerma followed by
        // SellosDiferencia. The cast gives both branches of the conditional the type
        // IEnumerable<string>. The exclusion text starts with a newline and AND, so it joins the
        // date filter directly. Ya checks links of type @t on mi.id.
        return $"""

SELECT mi.id AS Id, mi.fecha AS Fecha, mi.id_almacen AS IdAlmacen, COALESCE({tiendaAlmacen}, {tiendaKardex}) AS IdTienda,
       mi.tipo_movimiento AS Tipo, mi.origen_documento AS Origen, ISNULL(mi.cantidad, 0) AS Cantidad,
       {(o.Costos ? previo("CostoPromedioSnap") : "CAST(NULL AS DECIMAL(18,6))")} AS CostoPromedio,
       {(o.Costos ? previo("CostoUltimoSnap") : "CAST(NULL AS DECIMAL(18,6))")} AS CostoUltimo,
       {(o.Folio ? "mi.folio" : "CAST(NULL AS NVARCHAR(50))")} AS Folio,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = mi.id AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.movimientos_inventario mi{(o.TiendaAlmacen ? "\r\n  LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = mi.id_almacen" : "")}
 WHERE mi.origen_documento IN ({EnLista(apertura
                ? (IEnumerable<string>)PolizaInventarioPlan.SellosApertura
                : PolizaInventarioPlan.SellosMerma.Concat(PolizaInventarioPlan.SellosDiferencia))})
   AND CAST(mi.fecha AS DATE) BETWEEN @desde AND @hasta{fueraDeOtroDocumento}
 ORDER BY mi.fecha, mi.id
""";
    }

    /// <summary>Primera salida por TRASPASO del mismo folio, artículo y almacén origen.
    /// UN SOLO renglón por entrada aunque varios traspasos compartan folio.</summary>
    private static string SalidaDelOrigen(string folio, string articulo, string almacenOrigen)
        => $"\r\n OUTER APPLY (SELECT TOP 1 x.id, x.CostoPromedioSnap, x.CostoUltimoSnap FROM dbo.movimientos_inventario x\r\n               WHERE x.folio = {folio} AND x.id_articulo = {articulo} AND x.id_almacen = {almacenOrigen}\r\n                 AND x.tipo_movimiento = 'T'\r\n               ORDER BY x.id) s";

    /// <summary>Los dos sellos de las entradas por traspaso.</summary>
    private static string SellosTraspaso => "N'Transferencia', N'Resurtido'";

    /// <summary>Entradas por TRASPASO ENTRE ALMACENES recibidas en el periodo, cruzadas con
    /// Transferencias por folio y almacén destino, con el costo de la salida del origen.</summary>
    public static string EntradasDeTraspaso => $"""

SELECT e.id AS Id, e.fecha AS Fecha, tr.Folio AS Folio, tr.IdAlmacenOrigen AS IdAlmacenOrigen, ao.IdTienda AS IdTiendaOrigen,
       tr.IdAlmacenDestino AS IdAlmacenDestino, ad.IdTienda AS IdTiendaDestino, ISNULL(e.cantidad, 0) AS Cantidad,
       s.CostoPromedioSnap AS CostoPromedio, s.CostoUltimoSnap AS CostoUltimo, s.id AS IdSalida,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = e.id AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @to AND pd.IdDocumento = e.id AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS YaOrigen
  FROM dbo.movimientos_inventario e
 CROSS APPLY (SELECT TOP 1 t.Folio, t.IdAlmacenOrigen, t.IdAlmacenDestino FROM dbo.Transferencias t
               WHERE t.Folio = e.folio AND t.IdAlmacenDestino = e.id_almacen
               ORDER BY t.IdTransferencia) tr
  LEFT JOIN dbo.Almacenes ao ON ao.IdAlmacen = tr.IdAlmacenOrigen
  LEFT JOIN dbo.Almacenes ad ON ad.IdAlmacen = tr.IdAlmacenDestino{SalidaDelOrigen("e.folio", "e.id_articulo", "tr.IdAlmacenOrigen")}
 WHERE e.tipo_movimiento = 'E' AND e.origen_documento IN ({SellosTraspaso})
   AND ISNULL(e.folio, N'') <> N'' AND tr.IdAlmacenOrigen <> tr.IdAlmacenDestino
   AND CAST(e.fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY e.fecha, e.id
""";

    /// <summary>PÉRDIDA POR TRASPASO: lo que salió y no llegó (CantidadMerma) de las
    /// transferencias recibidas (y canceladas, si se pide), fechada por la recepción o por
    /// el último movimiento del folio, con el costo de la salida del origen.</summary>
    public static string PerdidasDeTraspaso(bool devuelta, bool fechaRecepcion) => $"""

SELECT d.IdDetalleTransferencia AS Id, f.Fecha AS Fecha, t.Folio AS Folio, t.IdAlmacenOrigen AS IdAlmacenOrigen,
       ao.IdTienda AS IdTiendaOrigen, t.IdAlmacenDestino AS IdAlmacenDestino, ad.IdTienda AS IdTiendaDestino,
       ISNULL(d.CantidadMerma, 0) AS Cantidad,
       s.CostoPromedioSnap AS CostoPromedio, s.CostoUltimoSnap AS CostoUltimo, s.id AS IdSalida,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = d.IdDetalleTransferencia AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS Ya,
       CAST(0 AS BIT) AS YaOrigen
  FROM dbo.DetalleTransferencias d
  JOIN dbo.Transferencias t ON t.IdTransferencia = d.IdTransferencia
  LEFT JOIN dbo.Almacenes ao ON ao.IdAlmacen = t.IdAlmacenOrigen
  LEFT JOIN dbo.Almacenes ad ON ad.IdAlmacen = t.IdAlmacenDestino
 CROSS APPLY (SELECT COALESCE({(fechaRecepcion ? "CASE WHEN t.Estatus = N'Recibida' THEN t.FechaRecepcion END" : "CAST(NULL AS DATETIME)")},
                              (SELECT MAX(k.fecha) FROM dbo.movimientos_inventario k WHERE k.folio = t.Folio)) AS Fecha) f{SalidaDelOrigen("t.Folio", "d.IdArticulo", "t.IdAlmacenOrigen")}
 WHERE ISNULL(d.CantidadMerma, 0) > 0
   AND t.Estatus IN (N'Recibida'{(devuelta ? ", N'Cancelada'" : "")})
   AND f.Fecha IS NOT NULL AND CAST(f.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY f.Fecha, d.IdDetalleTransferencia
""";

    /// <summary>Banderas de la sonda de facturas directas.</summary>
    public readonly record struct OpcionesFacturasDirectas(
        bool Facturas, bool TipoComprobante, bool IdVenta, bool IdTienda, bool Cancelada,
        bool FechaCancelacion, bool Global, bool Puente, bool Origen, bool MetodoPago,
        bool FormaPago, bool Caja, bool CajaForma, bool CajaTienda, bool CajaCaja,
        bool Kardex, bool KardexCostos, bool KardexTiendaAlmacen, bool Relacion)
    {
        /// <summary>Sin la tabla de facturas, el documento no existe.</summary>
        public bool Disponible => Facturas;
    }

    /// <summary>Sonda de la frontera fiscal directa.</summary>
    public const string SondaFacturasDirectas = "\r\nSELECT CASE WHEN OBJECT_ID('dbo.Facturas','U') IS NOT NULL AND COL_LENGTH('dbo.Facturas','UUID') IS NOT NULL\r\n             AND COL_LENGTH('dbo.Facturas','Serie') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Folio') IS NOT NULL\r\n             AND COL_LENGTH('dbo.Facturas','Total') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Fecha') IS NOT NULL\r\n             AND COL_LENGTH('dbo.Facturas','IdCliente') IS NOT NULL THEN 1 ELSE 0 END AS F,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NULL THEN 0 ELSE 1 END AS TC,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','IdVenta') IS NULL THEN 0 ELSE 1 END AS IV,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','IdTienda') IS NULL THEN 0 ELSE 1 END AS IT,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END AS CA,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','FechaCancelacion') IS NULL THEN 0 ELSE 1 END AS FC,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','EsFacturaGlobal') IS NULL THEN 0 ELSE 1 END AS EG,\r\n       CASE WHEN OBJECT_ID('dbo.FacturasVentas','U') IS NOT NULL AND COL_LENGTH('dbo.FacturasVentas','IdFactura') IS NOT NULL\r\n             AND COL_LENGTH('dbo.FacturasVentas','IdVenta') IS NOT NULL THEN 1 ELSE 0 END AS FV,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','DocumentoOrigenId') IS NOT NULL\r\n             AND COL_LENGTH('dbo.Facturas','TipoDocumentoOrigen') IS NOT NULL THEN 1 ELSE 0 END AS DO,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','MetodoPago') IS NULL THEN 0 ELSE 1 END AS MP,\r\n       CASE WHEN COL_LENGTH('dbo.Facturas','FormaPago') IS NULL THEN 0 ELSE 1 END AS FP,\r\n       CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL THEN 1 ELSE 0 END AS MC,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NULL THEN 0 ELSE 1 END AS MCF,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_tienda') IS NULL THEN 0 ELSE 1 END AS MCT,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_caja') IS NULL THEN 0 ELSE 1 END AS MCC,\r\n       CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NOT NULL THEN 1 ELSE 0 END AS KX,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL\r\n              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS KC,\r\n       CASE WHEN OBJECT_ID('dbo.Almacenes','U') IS NULL OR COL_LENGTH('dbo.Almacenes','IdTienda') IS NULL THEN 0 ELSE 1 END AS KT,\r\n       CASE WHEN OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL THEN 1 ELSE 0 END AS RE";

    /// <summary>Banderas de la sonda de anticipos de pedidos y lavandería.</summary>
    public readonly record struct OpcionesAnticipos(bool Caja, bool Tienda, bool CajaCol,
        bool Pedidos, bool IepsPedido, string DetallePedido, bool Lavanderia, bool TasaArticulo,
        bool Exento, bool OrigenVenta)
    {
        /// <summary>Anticipo sin caja, nada que leer.</summary>
        public bool Disponible => Caja;
    }

    /// <summary>Sonda de anticipos: caja, pedidos y su tabla de detalle, lavandería,
    /// tasas de artículo y documento de origen de la venta.</summary>
    public const string SondaAnticipos = """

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
            THEN 0 ELSE 1 END AS VO
""";

    /// <summary>Sellos de movimientos_caja.origen_documento de los anticipos.</summary>
    public const string SelloAnticipoPedido = "AnticipoPedido";

    /// <summary>
    /// Works together with SelloAnticipoPedido. MovimientosAnticipo reads both origins, and
    /// RecibosDeVentas maps TipoDocumentoOrigen 'LAVANDERIA' to this seal and 'PEDIDO' to the
    /// other. Any other origin type gives a NULL origin, so that sale joins no receipt.
    /// </summary>
    public const string SelloAnticipoLavanderia = "LavOrden";

    /// <summary>Recibos de anticipo con liga vigente del documento dado por sello e id.</summary>
    public const string RecibosAsentadosDeDocumento = """

SELECT pd.IdDocumento AS IdMov, ISNULL(pd.Importe, 0) AS Importe, pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.movimientos_caja mc ON mc.id = pd.IdDocumento
 WHERE pd.TipoDocumento = N'AnticipoCliente' AND pd.Vigente = 1
   AND mc.origen_documento = @sello AND mc.id_documento = @doc
""";

    /// <summary>Sonda de RECARGAS DEL MONEDERO cobradas en caja.</summary>
    public const string SondaRecargasMonedero = "\r\nSELECT CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL\r\n             AND COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NOT NULL THEN 1 ELSE 0 END AS MC,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_tienda') IS NULL THEN 0 ELSE 1 END AS T,\r\n       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_caja') IS NULL THEN 0 ELSE 1 END AS C,\r\n       CASE WHEN OBJECT_ID('dbo.MovimientosMonedero','U') IS NOT NULL\r\n             AND COL_LENGTH('dbo.MovimientosMonedero','IdVenta') IS NOT NULL THEN 1 ELSE 0 END AS MM,\r\n       CASE WHEN COL_LENGTH('dbo.MovimientosMonedero','IdDevolucion') IS NULL THEN 0 ELSE 1 END AS MD";

    /// <summary>Sonda de las recargas de tiempo aire.</summary>
    public const string SondaRecargas = """

SELECT CASE WHEN OBJECT_ID('dbo.RecargasEmida','U') IS NULL OR COL_LENGTH('dbo.RecargasEmida','IdVenta') IS NULL
              OR COL_LENGTH('dbo.RecargasEmida','Monto') IS NULL OR COL_LENGTH('dbo.RecargasEmida','Estatus') IS NULL
            THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.RecargasEmida','FechaRegistro') IS NULL THEN 0 ELSE 1 END AS F
""";

    /// <summary>Número y monto de las recargas aprobadas del periodo sin venta.</summary>
    public const string RecargasSinTicket = """

SELECT COUNT(*) AS Recargas, ISNULL(SUM(ISNULL(r.Monto, 0)), 0) AS Monto
  FROM dbo.RecargasEmida r
 WHERE r.Estatus = @aprobada AND (r.IdVenta IS NULL OR r.IdVenta = 0)
   AND CAST(r.FechaRegistro AS DATE) BETWEEN @desde AND @hasta
""";

    /// <summary>Monto y número de recargas aprobadas de las ventas dadas (separadas por comas).</summary>
    public static string RecargasDeVentas(string idsCsv) => @"
SELECT r.IdVenta AS IdVenta, SUM(ISNULL(r.Monto, 0)) AS Monto, COUNT(*) AS Recargas
  FROM dbo.RecargasEmida r
 WHERE r.IdVenta IN (" + idsCsv + @") AND r.Estatus = @aprobada
 GROUP BY r.IdVenta";

    /// <summary>Movimientos de caja (Incremento/Retiro) del periodo con sello de anticipo.</summary>
    public static string MovimientosAnticipo(OpcionesAnticipos o)
        => !o.Caja ? "" : $"""

SELECT mc.id AS IdMov, mc.fecha AS Fecha, LTRIM(RTRIM(mc.tipo_movimiento)) AS Tipo, ISNULL(mc.monto, 0) AS Monto,
       mc.id_forma_pago AS IdFormaPago, mc.id_documento AS IdDocumento, mc.origen_documento AS Sello,
       {(o.Tienda ? "mc.id_tienda" : "CAST(NULL AS INT)")} AS IdTienda,
       {(o.CajaCol ? "mc.id_caja" : "CAST(NULL AS INT)")} AS IdCaja,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento IN (N'{PolizaDocumentoPlan.AnticipoCliente}',
                                                          N'{PolizaDocumentoPlan.DevolucionAnticipo}')
                                 AND pd.IdDocumento = mc.id AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.movimientos_caja mc
 WHERE mc.origen_documento IN (N'{SelloAnticipoPedido}', N'{SelloAnticipoLavanderia}')
   AND LTRIM(RTRIM(mc.tipo_movimiento)) IN (N'Incremento', N'Retiro')
   AND CAST(mc.fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY mc.fecha, mc.id
""";

    /// <summary>Total, IVA neto de IEPS y tasas distintas de las líneas del pedido @doc.</summary>
    public static string DocumentoPedido(OpcionesAnticipos o)
    {
        // Without a Pedidos table the builder returns "", so the caller skips the pedido lookup.
        if (!o.Pedidos) return "";
        // Rates are read only when the probe found a detail table (a non-empty name) and
        // Articulos.TasaIVA. Otherwise Tasas is an empty string. With Exento, exempt articles
        // count as rate 0. STRING_AGG joins the distinct rates with ';', so rates 16 and 0 give
        // "0;16" or "16;0"; without WITHIN GROUP the order is not fixed. The table name goes
        // inside brackets exactly as the probe returned it.
        string tasas = o.DetallePedido.Length > 0 && o.TasaArticulo
            ? $"""
               (SELECT STRING_AGG(CONVERT(NVARCHAR(20), x.Tasa), N';') FROM (SELECT DISTINCT
                        {(o.Exento ? "CASE WHEN ISNULL(a.Exento, 0) = 1 THEN 0 ELSE ISNULL(a.TasaIVA, 0) END" : "ISNULL(a.TasaIVA, 0)")} AS Tasa
                      FROM dbo.[{o.DetallePedido}] d INNER JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
                     WHERE d.IdPedido = p.IdPedido) x)
               """
            : "CAST(N'' AS NVARCHAR(400))";
        // Iva is IVA minus IEPS when Pedidos.IEPS exists; otherwise it is plain IVA. Example: IVA
        // 16.00 and IEPS 3.00 give 13.00. @doc is the pedido id, and the query returns at most one
        // row.
        return $"""

SELECT ISNULL(p.Total, 0) AS Total,
       ISNULL(p.IVA, 0) - {(o.IepsPedido ? "ISNULL(p.IEPS, 0)" : "0")} AS Iva,
       {tasas} AS Tasas
  FROM dbo.Pedidos p WHERE p.IdPedido = @doc
""";
    }

    /// <summary>Total, IVA y tasas distintas de las líneas de la orden de lavandería @doc.
    /// Sin Articulos.TasaIVA las tasas quedan vacías.</summary>
    public static string DocumentoLavanderia(OpcionesAnticipos o)
    {
        // Without both laundry tables the builder returns "", so the caller skips the order
        // lookup.
        if (!o.Lavanderia) return "";
        // Same rate logic as DocumentoPedido, but the detail table is fixed as LavOrdenDetalle, so
        // only TasaArticulo decides. Inside the SQL, o is the alias of LavOrdenes, not the C#
        // parameter.
        string tasas = o.TasaArticulo
            ? $"""
               (SELECT STRING_AGG(CONVERT(NVARCHAR(20), x.Tasa), N';') FROM (SELECT DISTINCT
                        {(o.Exento ? "CASE WHEN ISNULL(a.Exento, 0) = 1 THEN 0 ELSE ISNULL(a.TasaIVA, 0) END" : "ISNULL(a.TasaIVA, 0)")} AS Tasa
                      FROM dbo.LavOrdenDetalle d INNER JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
                     WHERE d.IdOrden = o.IdOrden) x)
               """
            : "CAST(N'' AS NVARCHAR(400))";
        // Iva is returned without any IEPS adjustment. @doc is the order id, and the query returns
        // at most one row.
        return $"""

SELECT ISNULL(o.Total, 0) AS Total, ISNULL(o.IVA, 0) AS Iva, {tasas} AS Tasas
  FROM dbo.LavOrdenes o WHERE o.IdOrden = @doc
""";
    }

    /// <summary>Cuenta las ventas con póliza de venta vigente materializadas desde el
    /// documento @doc del tipo @tipo.</summary>
    public static string VentaDelDocumentoEnLibro(OpcionesAnticipos o)
        => !o.OrigenVenta ? "" : $"""

SELECT COUNT(*) FROM dbo.Ventas v
 WHERE v.DocumentoOrigenId = @doc AND UPPER(LTRIM(RTRIM(ISNULL(v.TipoDocumentoOrigen, N'')))) = @tipo
   AND EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                WHERE pd.TipoDocumento = N'{PolizaDocumentoPlan.Venta}' AND pd.IdDocumento = v.IdVenta AND pd.Vigente = 1)
""";

    /// <summary>Recibos de anticipo asentados del documento de origen de cada venta dada.</summary>
    public static string RecibosDeVentas(OpcionesAnticipos o, string ids)
        => !o.OrigenVenta || !o.Caja ? "" : $"""

SELECT v.IdVenta AS IdVenta, ISNULL(pd.Importe, 0) AS Importe, pd.Asiento AS Asiento
  FROM dbo.Ventas v
 INNER JOIN dbo.movimientos_caja mc
         ON mc.id_documento = v.DocumentoOrigenId
        AND mc.origen_documento = CASE UPPER(LTRIM(RTRIM(ISNULL(v.TipoDocumentoOrigen, N''))))
                                      WHEN N'PEDIDO' THEN N'{SelloAnticipoPedido}'
                                      WHEN N'LAVANDERIA' THEN N'{SelloAnticipoLavanderia}' END
 INNER JOIN dbo.PolizaDocumentos pd
         ON pd.TipoDocumento = N'{PolizaDocumentoPlan.AnticipoCliente}' AND pd.IdDocumento = mc.id AND pd.Vigente = 1
 WHERE v.IdVenta IN ({ids})
""";

    /// <summary>Recargas del monedero cobradas en caja en el periodo: importe, forma de
    /// pago y, si la base las tiene, tienda y caja del movimiento.</summary>
    public static string RecargasMonederoCobradas(bool tienda, bool caja)
        => $"""

SELECT mc.id AS IdMov, mc.fecha AS Fecha, ISNULL(mc.monto, 0) AS Monto, mc.id_forma_pago AS IdFormaPago,
       {(tienda ? "mc.id_tienda" : "CAST(NULL AS INT)")} AS IdTienda, {(caja ? "mc.id_caja" : "CAST(NULL AS INT)")} AS IdCaja,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = mc.id AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.movimientos_caja mc
 WHERE mc.origen_documento = N'MonederoRecarga' AND mc.tipo_movimiento = N'Incremento'
   AND CAST(mc.fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY mc.fecha, mc.id
""";

    /// <summary>Por día, recargas del monedero sin venta (ni devolución) y ajustes.</summary>
    public static string MonederoSinDinero(bool conDevolucion) => $"""

SELECT CAST(mm.Fecha AS DATE) AS Dia,
       SUM(CASE WHEN mm.Concepto = N'Recarga' AND mm.IdVenta IS NULL{(conDevolucion ? " AND mm.IdDevolucion IS NULL" : "")}
                THEN ISNULL(mm.Importe, 0) ELSE 0 END) AS Recargas,
       SUM(CASE WHEN mm.Concepto = N'Ajuste' THEN ISNULL(mm.Importe, 0) ELSE 0 END) AS Ajustes
  FROM dbo.MovimientosMonedero mm
 WHERE CAST(mm.Fecha AS DATE) BETWEEN @desde AND @hasta
 GROUP BY CAST(mm.Fecha AS DATE)
""";

}
