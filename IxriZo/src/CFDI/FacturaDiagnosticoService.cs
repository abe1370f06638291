/*
 * Detects which optional columns the invoice tables have, then uses that schema to build
 * parameterized SQL that finds invoices by UUID or by series and number, and to read one invoice's
 * full diagnostic picture. Detectar must run first, because every SQL builder reads its Esquema
 * and puts a constant literal in place of any missing column, so the result column names stay
 * fixed. Buscar runs the SQL from SqlBuscar, and Leer runs the header, complement, credit-note,
 * ticket and other-invoice queries one after another on the given connection and transaction. The
 * candado function goes to CandadoPorVentas to restrict the search, the header read and the
 * other-invoice list.
 */
using IxriZo.Cobranza;
using IxriZo.Consultas;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Reportes;
using Microsoft.Data.SqlClient;
using System.Data;
namespace IxriZo.CFDI;
/// <summary>
/// Búsqueda e historia de una factura, apartada de la forma por ser SQL.
/// Corre sobre la conexión y el candado de la forma.</summary>
internal static class FacturaDiagnosticoService
{
  /// <summary>
  /// The search asks for TopeBusqueda + 1 rows (21), so a result of 21 rows shows that more than 20
  /// invoices matched.
  /// </summary>
  internal const int TopeBusqueda = 20;
  /// <summary>
  /// Merges the two external schema detections with one query that reads whether Facturas has
  /// IdClienteDeudor and what SQL type its Folio column has.
  /// </summary>
  internal static Esquema Detectar(SqlConnection cnn, SqlTransaction trx)
  {
    var basico = FacturasClienteSql.Detectar(cnn, trx);
    var notas  = NotaCreditoAmparoSql.Detectar(cnn, trx);
    // COL_LENGTH is NULL when the column is missing, giving 0; the Folio subquery falls back to
    // N'' when there is no Folio column, so an empty TipoFolio means no Folio column.
    const string Sql = @"
SELECT CASE WHEN COL_LENGTH('dbo.Facturas','IdClienteDeudor') IS NULL THEN 0 ELSE 1 END,
       ISNULL((SELECT TOP 1 t.name FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id
                WHERE c.object_id = OBJECT_ID('dbo.Facturas') AND c.name = 'Folio'), N'')";
    using var cmd = new SqlCommand(Sql, cnn, trx);
    using var rdr = cmd.ExecuteReader();
    // The query has no FROM clause and so always yields exactly one row; the result of Read is
    // therefore not checked.
    rdr.Read();
    return new Esquema
    {
      Base     = basico,
      Notas    = notas,
      Deudor   = rdr.GetInt32(0) == 1,
      TipoFolio = (rdr.IsDBNull(1) ? string.Empty : rdr.GetString(1)).Trim().ToLowerInvariant()
    };
  }
  /// <summary>Busca por lo que se conozca del folio: el UUID, o la serie y
  /// el número.</summary>
  internal static (string Sql, List<SqlParameter> Params) SqlBuscar(
    Esquema e, FolioFacturaBuscado.Resultado folio, Func<string, string> candado)
  {
    var pars  = new List<SqlParameter>();
    var donde = new List<string>();
    var b     = e.Base;
    // A known UUID takes priority and series or number candidates are then ignored; if the table
    // has no UUID column, no condition is added and the method returns empty SQL.
    if (folio.Uuid is not null)
    {
      if (b.Uuid)
      {
        // Matches the UUID both as given and upper-cased, so either stored casing is found even
        // under a case-sensitive collation.
        donde.Add("(f.UUID = @uuidMin OR f.UUID = @uuidMay)");
        pars.Add(new SqlParameter("@uuidMin", SqlDbType.NVarChar, 100) { Value = folio.Uuid });
        pars.Add(new SqlParameter("@uuidMay", SqlDbType.NVarChar, 100) { Value = folio.Uuid.ToUpperInvariant() });
      }
    }
    else if (e.TipoFolio.Length > 0)
    {
      // Sin columna de serie basta el número del primer candidato.
      var candidatos = folio.Candidatos.ToList();
      // Without a Serie column the series cannot tell candidates apart, so only the first
      // candidate's number is kept, with an empty series.
      if (!b.Serie && candidatos.Count > 0)
        candidatos = new List<FolioFacturaBuscado.Candidato> { new(string.Empty, candidatos[0].Numero) };
      for (int i = 0; i < candidatos.Count; i++)
      {
        var c = candidatos[i];
        // Parameter names carry the candidate index (@n0, @n1, ...), so each candidate's number
        // parameter is distinct.
        var numero = FolioIgual(e, "@n" + i, c.Numero, pars);
        // A null here means the number does not fit the column type, for example 70000 for
        // smallint; that candidate is skipped and no parameter is added for it.
        if (numero is null) continue;
        // The series is required only when the column exists and the candidate has a series;
        // otherwise the number alone must match.
        if (b.Serie && c.Serie.Length > 0)
        {
          donde.Add($"(f.Serie = @s{i} AND {numero})");
          pars.Add(new SqlParameter("@s" + i, SqlDbType.NVarChar, 40) { Value = c.Serie });
        }
        else
        {
          donde.Add("(" + numero + ")");
        }
        // For a text Folio, an extra OR alternative compares the stored folio trimmed, upper-cased
        // and stripped of hyphens and spaces with FolioFacturaBuscado.Documento for the candidate.
        if (!e.FolioNumerico)
        {
          // El folio de texto se compara también compacto, sin guiones ni espacios.
          donde.Add($"(REPLACE(REPLACE(UPPER(LTRIM(RTRIM(CONVERT(NVARCHAR(40), f.Folio)))), N'-', N''), N' ', N'') = @compacto{i})");
          pars.Add(new SqlParameter("@compacto" + i, SqlDbType.NVarChar, 60)
            { Value = FolioFacturaBuscado.Documento(c.Serie, c.Numero) });
        }
      }
      // The number-only alternative uses the unindexed name @n, so it cannot clash with @n0, @n1
      // and so on; for example, candidate A-15 binds @n0 and SoloNumero 15 binds @n.
      if (folio.SoloNumero is long impar)
      {
        var numero = FolioIgual(e, "@n", impar, pars);
        if (numero is not null) donde.Add("(" + numero + ")");
      }
    }
    // An empty condition list yields empty SQL, which Buscar treats as no match, so an invalid
    // WHERE () is never built.
    if (donde.Count == 0) return (string.Empty, pars);

    var documento = FacturasClienteSql.DocumentoSql(b, "f");
    // Each missing optional column becomes N'', so the result always has the same column names
    // whatever the schema.
    var serie     = b.Serie ? "LTRIM(RTRIM(ISNULL(f.Serie, N'')))" : "N''";
    var folioSql  = e.TipoFolio.Length > 0 ? "LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(40), f.Folio), N'')))" : "N''";
    var estado    = FacturasClienteArbol.EstadoFiscalSql("f", b.Cancelada, b.EstatusCancelacion,
                                                         b.Estatus, b.Uuid);
    var metodo    = b.MetodoPago ? "LTRIM(RTRIM(ISNULL(f.MetodoPago, N'')))" : "N''";
    // The restriction text is appended after the parenthesized OR group, so it applies to every
    // search alternative alike.
    var candadoSql = CfdiPendientesSql.CandadoPorVentas("f", b.Vias, b.PuedeTienda,
                                                        candado, b.FacturaTienda ? "f.IdTienda" : null, true);
    // Newest invoices come first, and IdFactura descending breaks ties between rows with the same
    // date.
    var sql = $@"
SELECT TOP ({TopeBusqueda + 1}) f.IdFactura,
       {serie} AS Serie,
       {folioSql} AS Folio,
       ISNULL({documento}, CONVERT(NVARCHAR(20), f.IdFactura)) AS Documento,
       f.Fecha,
       LTRIM(RTRIM(ISNULL(c.Nombre, N''))) AS Cliente,
       CONVERT(DECIMAL(18,2), ISNULL(f.Total, 0)) AS Total,
       {estado} AS Estado,
       {metodo} AS MetodoPago
  FROM dbo.Facturas f
  LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
 WHERE ({string.Join(" OR ", donde)}){candadoSql}
 ORDER BY f.Fecha DESC, f.IdFactura DESC";
    return (sql, pars);
  }

  /// <summary>La igualdad por número, según el tipo de la columna Folio.</summary>
  private static string? FolioIgual(Esquema e, string nombre, long numero, List<SqlParameter> pars)
  {
    switch (e.TipoFolio)
    {
      case "int":
        if (numero > int.MaxValue) return null;
        pars.Add(new SqlParameter(nombre, SqlDbType.Int) { Value = (int)numero });
        return "f.Folio = " + nombre;
      case "smallint":
        if (numero > short.MaxValue) return null;
        pars.Add(new SqlParameter(nombre, SqlDbType.SmallInt) { Value = (short)numero });
        return "f.Folio = " + nombre;
      case "tinyint":
        if (numero > byte.MaxValue) return null;
        pars.Add(new SqlParameter(nombre, SqlDbType.TinyInt) { Value = (byte)numero });
        return "f.Folio = " + nombre;
      // Decimal and numeric folios are compared against a BigInt parameter.
      case "bigint": case "decimal": case "numeric":
        pars.Add(new SqlParameter(nombre, SqlDbType.BigInt) { Value = numero });
        return "f.Folio = " + nombre;
      // Text or other types: TRY_CONVERT gives NULL for folios that are not numbers, so those rows
      // simply do not match, while a stored "0015" still matches 15.
      default:
        // Texto: comparar como número daría fallo de conversión con letras.
        pars.Add(new SqlParameter(nombre, SqlDbType.BigInt) { Value = numero });
        return "TRY_CONVERT(BIGINT, LTRIM(RTRIM(CONVERT(NVARCHAR(40), f.Folio)))) = " + nombre;
    }
  }
  /// <summary>
  /// Returns an empty list without touching the database when there is no Facturas table, the folio
  /// cannot be searched, or no condition could be built.
  /// </summary>
  internal static List<Hallada> Buscar(SqlConnection cnn, SqlTransaction trx, Esquema e,
                                       FolioFacturaBuscado.Resultado folio,
                                       Func<string, string> candado)
  {
    var hallada = new List<Hallada>();
    if (!e.Base.Facturas || !folio.SePuedeBuscar) return hallada;
    var (sql, pars) = SqlBuscar(e, folio, candado);
    if (sql.Length == 0) return hallada;
    using var cmd = new SqlCommand(sql, cnn, trx) { CommandTimeout = 60 };
    cmd.Parameters.AddRange(pars.ToArray());
    using var rdr = cmd.ExecuteReader();
    // Texto maps NULL to "" and trims, a NULL date becomes DateTime.MinValue, a NULL total becomes
    // 0, and Estado is cast from the integer produced by EstadoFiscalSql.
    while (rdr.Read())
      hallada.Add(new Hallada(
        Convert.ToInt32(rdr["IdFactura"]), Texto(rdr["Serie"]), Texto(rdr["Folio"]),
        Texto(rdr["Documento"]), rdr["Fecha"] is DateTime f ? f : DateTime.MinValue,
        Texto(rdr["Cliente"]), rdr["Total"] is DBNull ? 0m : Convert.ToDecimal(rdr["Total"]),
        (EstadoFiscalFactura)Convert.ToInt32(rdr["Estado"]), Texto(rdr["MetodoPago"])));
    return hallada;
  }
  internal static string SqlLeer(Esquema e, Func<string, string> candado)
  {
    var b = e.Base;
    var serie     = b.Serie ? "LTRIM(RTRIM(ISNULL(f.Serie, N'')))" : "N''";
    var documento = FacturasClienteSql.DocumentoSql(b, "f");
    var uuid      = b.Uuid ? "ISNULL(f.UUID, N'')" : "N''";
    var estatus   = b.Estatus ? "LTRIM(RTRIM(ISNULL(f.Estatus, N'')))" : "N''";
    // When the column is missing, Cancelada is NULL rather than 0, which lets Leer set it to null
    // (unknown) instead of false.
    var cancel    = b.Cancelada ? "CONVERT(BIT, ISNULL(f.Cancelada, 0))" : "CAST(NULL AS BIT)";
    var statusCan = b.EstatusCancelacion ? "LTRIM(RTRIM(ISNULL(f.EstatusCancelacion, N'')))" : "N''";
    var fechaCan  = b.FechaCancelacion ? "f.FechaCancelacion" : "CAST(NULL AS DATETIME)";
    var metodo    = b.MetodoPago ? "ISNULL(f.MetodoPago, N'')" : "N''";
    var tipo      = b.TipoComprobante ? "LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(5), f.TipoComprobante), N'')))" : "N''";
    var global    = b.EsGlobal ? "CONVERT(BIT, ISNULL(f.EsFacturaGlobal, 0))" : "CONVERT(BIT, 0)";
    var rfc       = b.ClientesRfc ? "LTRIM(RTRIM(ISNULL(c.RFC, N'')))" : "N''";
    // The deudor id, its name and the second Clientes join appear only when IdClienteDeudor
    // exists; otherwise they are 0 and N''.
    var deudor    = e.Deudor ? "ISNULL(f.IdClienteDeudor, 0)" : "0";
    var deudorNom = e.Deudor ? "LTRIM(RTRIM(ISNULL(cd.Nombre, N'')))" : "N''";
    var joinDeud  = e.Deudor
      ? "\n  LEFT JOIN dbo.Clientes cd ON cd.IdCliente = f.IdClienteDeudor" : string.Empty;
    // Paid amount, instalment count and credited amount come from external expression builders and
    // are wrapped in ISNULL(..., 0) in the SELECT.
    var pagado    = ComplementoAmparoSql.PagadoExpr(b.Complementos, "f");
    var parcial   = ComplementoAmparoSql.ParcialidadesExpr(b.Complementos, "f");
    var notas     = NotaCreditoAmparoSql.AcreditadoExpr(e.Notas, "f");
    var candadoSql = CfdiPendientesSql.CandadoPorVentas("f", b.Vias, b.PuedeTienda,
                                                        candado, b.FacturaTienda ? "f.IdTienda" : null, true);
    return $@"
SELECT f.IdFactura,
       {serie} AS Serie,
       ISNULL({documento}, CONVERT(NVARCHAR(20), f.IdFactura)) AS Documento,
       f.Fecha,
       CONVERT(DECIMAL(18,2), ISNULL(f.Total, 0)) AS Total,
       {uuid} AS Uuid,
       {estatus} AS Estatus,
       {cancel} AS Cancelada,
       {statusCan} AS EstatusCancelacion,
       {fechaCan} AS FechaCancelacion,
       {metodo} AS MetodoPago,
       {tipo} AS TipoComprobante,
       {global} AS EsGlobal,
       ISNULL(f.IdCliente, 0) AS IdCliente,
       CONVERT(BIT, CASE WHEN c.IdCliente IS NULL THEN 0 ELSE 1 END) AS ClienteExiste,
       LTRIM(RTRIM(ISNULL(c.Nombre, N''))) AS Cliente,
       {rfc} AS Rfc,
       {deudor} AS IdClienteDeudor,
       {deudorNom} AS ClienteDeudor,
       CONVERT(DECIMAL(18,2), ISNULL({pagado}, 0)) AS Pagado,
       ISNULL({parcial}, 0) AS Parcialidades,
       CONVERT(DECIMAL(18,2), ISNULL({notas}, 0)) AS Notas
  FROM dbo.Facturas f
  LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente{joinDeud}
 WHERE f.IdFactura = @IdFactura{candadoSql}";
  }
  /// <summary>
  /// Returns empty SQL when there is no sales link table or no Ventas, the same condition
  /// SeSabenTickets checks.
  /// </summary>
  internal static string SqlTickets(Esquema e)
  {
    var tabla = FacturaVentaLiga.TablaLigas(e.Base.Vias);
    if (tabla is null || !e.Base.Ventas) return string.Empty;
    var folio = e.Base.VentasFolio ? "LTRIM(RTRIM(ISNULL(v.Folio, N'')))" : "N''";
    // DISTINCT collapses duplicate links, and COUNT(*) OVER () is computed before TOP, so with 14
    // linked sales each of the 10 returned rows carries Total 14; sales with no Ventas row sort
    // last.
    return $@"
SELECT TOP ({10}) x.IdVenta, {folio} AS Folio,
       CONVERT(BIT, CASE WHEN v.IdVenta IS NULL THEN 0 ELSE 1 END) AS Existe,
       COUNT(*) OVER () AS Total
  FROM (SELECT DISTINCT l.IdVenta FROM {tabla} l WHERE l.IdFactura = @IdFactura) x
  LEFT JOIN dbo.Ventas v ON v.IdVenta = x.IdVenta
 ORDER BY CASE WHEN v.IdVenta IS NULL THEN 1 ELSE 0 END, {folio}, x.IdVenta";
  }
  /// <summary>
  /// Lists invoices linked from this one in RelacionCFDI that the EsEgreso condition marks as
  /// egreso; it returns empty SQL when no relation table was detected.
  /// </summary>
  internal static string SqlNotas(Esquema e)
  {
    var n = e.Notas;
    if (!n.Relacion) return string.Empty;
    var b = e.Base;
    var uuid   = n.Uuid ? "ISNULL(nc.UUID, N'')" : "N''";
    var cancel = n.Cancelada ? "CONVERT(BIT, ISNULL(nc.Cancelada, 0))" : "CONVERT(BIT, 0)";
    // Since credit notes live in dbo.Facturas too, the invoice table's column flags decide which
    // columns can be read from nc.
    var fecha  = b.FechaCancelacion ? "nc.FechaCancelacion" : "CAST(NULL AS DATETIME)";
    // EnProceso is true only when the trimmed cancellation status equals 'EnProceso'.
    var enProc = b.EstatusCancelacion
      ? "CONVERT(BIT, CASE WHEN LTRIM(RTRIM(ISNULL(nc.EstatusCancelacion, N''))) = N'EnProceso' THEN 1 ELSE 0 END)"
      : "CONVERT(BIT, 0)";
    var est    = b.Estatus ? "LTRIM(RTRIM(ISNULL(nc.Estatus, N'')))" : "N''";
    var doc    = FacturasClienteSql.DocumentoSql(b, "nc");
    var egreso = NotaCreditoAmparoSql.EsEgreso(n.TipoComprobante, n.Serie, "nc");
    // La vigencia no filtra: se lee para etiquetar la nota, no para ocultarla.
    return $@"
SELECT DISTINCT nc.IdFactura,
       ISNULL({doc}, CONVERT(NVARCHAR(20), nc.IdFactura)) AS Documento,
       nc.Fecha,
       CONVERT(DECIMAL(18,2), ISNULL(nc.Total, 0)) AS Importe,
       {uuid} AS Uuid,
       {cancel} AS Cancelada,
       {fecha} AS FechaCancelacion,
       {enProc} AS EnProceso,
       {est} AS Estatus
  FROM dbo.RelacionCFDI r
 INNER JOIN dbo.Facturas nc ON nc.IdFactura = r.IdFacturaRelacionada
 WHERE r.IdFacturaOrigen = @IdFactura
   AND {egreso}
 ORDER BY nc.Fecha, nc.IdFactura";
  }
  /// <summary>
  /// Self-joins the link table to go from this invoice's sales to other invoices on the same sales,
  /// excluding this invoice, and keeps only those that are still current and of ingreso type.
  /// </summary>
  internal static string SqlOtras(Esquema e, Func<string, string> candado)
  {
    var b = e.Base;
    var tabla = FacturaVentaLiga.TablaLigas(b.Vias);
    if (tabla is null || !b.Ventas) return string.Empty;
    // Current means not cancelled by the Cancelada flag when that column exists, otherwise an
    // Estatus not starting with CANCEL, and otherwise no filter at all.
    var vigente = b.Cancelada ? "ISNULL(f2.Cancelada, 0) = 0"
                  : b.Estatus ? "UPPER(LTRIM(ISNULL(f2.Estatus, N''))) NOT LIKE N'CANCEL%'" : "1 = 1";
    var estado = FacturasClienteArbol.EstadoFiscalSql("f2", b.Cancelada, b.EstatusCancelacion,
                                                      b.Estatus, b.Uuid);
    var metodo = b.MetodoPago ? "LTRIM(RTRIM(ISNULL(f2.MetodoPago, N'')))" : "N''";
    var candadoSql = CfdiPendientesSql.CandadoPorVentas("f2", b.Vias, b.PuedeTienda,
                                                        candado, b.FacturaTienda ? "f2.IdTienda" : null, true);
    return $@"
SELECT DISTINCT f2.IdFactura,
       ISNULL({FacturasClienteSql.DocumentoSql(b, "f2")}, CONVERT(NVARCHAR(20), f2.IdFactura)) AS Documento,
       {estado} AS Estado,
       {metodo} AS MetodoPago
  FROM {tabla} l1
 INNER JOIN {tabla} l2 ON l2.IdVenta = l1.IdVenta
 INNER JOIN dbo.Facturas f2 ON f2.IdFactura = l2.IdFactura
 WHERE l1.IdFactura = @IdFactura AND f2.IdFactura <> @IdFactura
   AND {vigente} AND {FacturasClienteSql.EsIngreso(b, "f2")}{candadoSql}";
  }
  /// <summary>
  /// Returns null when there is no Facturas table, when the id is not positive, or when the header
  /// query finds no row, which includes rows excluded by the candado restriction.
  /// </summary>
  internal static DiagnosticoFacturaComplemento.Datos? Leer(SqlConnection cnn, SqlTransaction trx,
    Esquema e, int idFactura, Func<string, string> candado)
  {
    if (!e.Base.Facturas || idFactura <= 0) return null;
    DiagnosticoFacturaComplemento.Datos? f;
    // Each reader is closed by its using block before the next command runs, because a connection
    // without MARS allows only one open reader at a time.
    using (var cmd = Comando(cnn, trx, SqlLeer(e, candado), idFactura))
    using (var rdr = cmd.ExecuteReader())
    {
      if (!rdr.Read()) return null;
      f = new DiagnosticoFacturaComplemento.Datos
      {
        IdFactura = Convert.ToInt32(rdr["IdFactura"]), Serie = Texto(rdr["Serie"]),
        Documento = Texto(rdr["Documento"]),
        Fecha = rdr["Fecha"] is DateTime fe ? fe : DateTime.MinValue,
        Total = rdr["Total"] is DBNull ? 0m : Convert.ToDecimal(rdr["Total"]),
        Uuid = rdr["Uuid"] is DBNull ? string.Empty : Convert.ToString(rdr["Uuid"]) ?? string.Empty,
        Estatus = Texto(rdr["Estatus"]),
        Cancelada = rdr["Cancelada"] is DBNull ? null : Convert.ToBoolean(rdr["Cancelada"]),
        EstatusCancelacion = Texto(rdr["EstatusCancelacion"]),
        FechaCancelacion = rdr["FechaCancelacion"] as DateTime?,
        MetodoPago = rdr["MetodoPago"] is DBNull ? string.Empty : Convert.ToString(rdr["MetodoPago"]) ?? string.Empty,
        TipoComprobante = Texto(rdr["TipoComprobante"]),
        EsGlobal = rdr["EsGlobal"] is bool ga && ga,
        IdCliente = Convert.ToInt32(rdr["IdCliente"]),
        ClienteExiste = rdr["ClienteExiste"] is bool ce && ce,
        Cliente = Texto(rdr["Cliente"]), Rfc = Texto(rdr["Rfc"]),
        IdClienteDeudor = Convert.ToInt32(rdr["IdClienteDeudor"]),
        ClienteDeudor = Texto(rdr["ClienteDeudor"]),
        Pagado = Convert.ToDecimal(rdr["Pagado"]), Parcialidades = Convert.ToInt32(rdr["Parcialidades"]),
        NotasCredito = Convert.ToDecimal(rdr["Notas"])
      };
    }
    var complementos = new List<DiagnosticoFacturaComplemento.Complemento>();
    var sqlCompl = ComplementoAmparoSql.TodosDeUnaFactura(e.Base.Complementos);
    if (sqlCompl.Length > 0)
      using (var cmd = Comando(cnn, trx, sqlCompl, idFactura))
      using (var rdr = cmd.ExecuteReader())
      {
        while (rdr.Read())
          complementos.Add(new DiagnosticoFacturaComplemento.Complemento(
            Convert.ToInt32(rdr["IdPagoCFDI"]), Texto(rdr["Documento"]),
            rdr["FechaPago"] as DateTime?,
            rdr["Importe"] is DBNull ? 0m : Convert.ToDecimal(rdr["Importe"]),
            rdr["Uuid"] is DBNull ? string.Empty : Convert.ToString(rdr["Uuid"]) ?? string.Empty,
            rdr["Cancelada"] is bool cc && cc,
            rdr["FechaCancelacion"] as DateTime?,
            rdr["EnProceso"] is bool cp && cp, Texto(rdr["Estatus"])));
      }
    var notas = new List<DiagnosticoFacturaComplemento.Nota>();
    var sqlNotas = SqlNotas(e);
    if (sqlNotas.Length > 0)
      using (var cmd = Comando(cnn, trx, sqlNotas, idFactura))
      using (var rdr = cmd.ExecuteReader())
        while (rdr.Read())
          notas.Add(new DiagnosticoFacturaComplemento.Nota(
            Convert.ToInt32(rdr["IdFactura"]), Texto(rdr["Documento"]),
            rdr["Fecha"] as DateTime?,
            rdr["Importe"] is DBNull ? 0m : Convert.ToDecimal(rdr["Importe"]),
            rdr["Uuid"] is DBNull ? string.Empty : Convert.ToString(rdr["Uuid"]) ?? string.Empty,
            rdr["Cancelada"] is bool canc && canc,
            rdr["FechaCancelacion"] as DateTime?,
            rdr["EnProceso"] is bool enp && enp, Texto(rdr["Estatus"])));
    var tickets = new List<DiagnosticoFacturaComplemento.Ticket>();
    var ticketsTotal = 0;
    var sqlTickets = SqlTickets(e);
    if (sqlTickets.Length > 0)
      using (var cmd = Comando(cnn, trx, sqlTickets, idFactura))
      using (var rdr = cmd.ExecuteReader())
        while (rdr.Read())
        {
          tickets.Add(new DiagnosticoFacturaComplemento.Ticket(
            Convert.ToInt32(rdr["IdVenta"]), Texto(rdr["Folio"]),
            rdr["Existe"] is bool ex && ex));
          // Every row carries the same windowed Total, so the last assignment holds the full
          // count; it stays 0 when there are no rows.
          ticketsTotal = Convert.ToInt32(rdr["Total"]);
        }
    // Las otras facturas de las mismas ventas, sólo si ésta está vigente y
    // tiene tickets.
    var otras = new List<DiagnosticoFacturaComplemento.OtraFactura>();
    // Other invoices are looked up only when the classified state is Timbrada and at least one
    // ticket was found.
    var estadoPpd = FacturasClienteArbol.Clasificar(f.Uuid, f.Cancelada, f.EstatusCancelacion,
                                                    f.Estatus);
    var sqlOtras = estadoPpd == EstadoFiscalFactura.Timbrada && tickets.Count > 0
      ? SqlOtras(e, candado) : string.Empty;
    if (sqlOtras.Length > 0)
      using (var cmd = Comando(cnn, trx, sqlOtras, idFactura))
      using (var rdr = cmd.ExecuteReader())
        while (rdr.Read())
          otras.Add(new DiagnosticoFacturaComplemento.OtraFactura(Convert.ToInt32(rdr["IdFactura"]),
            Texto(rdr["Documento"]), (EstadoFiscalFactura)Convert.ToInt32(rdr["Estado"]),
            Texto(rdr["MetodoPago"])));
    // The header read is rebuilt with the collected lists attached; f is always assigned here,
    // because every path that does not assign it has already returned.
    return new DiagnosticoFacturaComplemento.Datos
    {
      IdFactura = f!.IdFactura, Documento = f.Documento, Serie = f.Serie,
      Fecha = f.Fecha, Total = f.Total, Uuid = f.Uuid, Estatus = f.Estatus,
      Cancelada = f.Cancelada, EstatusCancelacion = f.EstatusCancelacion,
      FechaCancelacion = f.FechaCancelacion, MetodoPago = f.MetodoPago,
      TipoComprobante = f.TipoComprobante, EsGlobal = f.EsGlobal,
      IdCliente = f.IdCliente, ClienteExiste = f.ClienteExiste, Cliente = f.Cliente,
      Rfc = f.Rfc, IdClienteDeudor = f.IdClienteDeudor, ClienteDeudor = f.ClienteDeudor,
      Pagado = f.Pagado, Parcialidades = f.Parcialidades, NotasCredito = f.NotasCredito,
      Notas = notas, Complementos = complementos,
      SeSabenTickets = e.SeSabenTickets, Tickets = tickets, TicketsTotal = ticketsTotal,
      Otras = otras
    };
  }
  private static SqlCommand Comando(SqlConnection cnn, SqlTransaction trx, string sql, int idFactura) =>
    new(sql, cnn, trx)
    { CommandTimeout = 60, Parameters = { new SqlParameter("@IdFactura", SqlDbType.Int) { Value = idFactura } } };
  /// <summary>
  /// Turns null or DBNull into an empty string and trims any other value after converting it to a
  /// string.
  /// </summary>
  private static string Texto(object? valor) =>
    valor is null or DBNull ? string.Empty : (Convert.ToString(valor) ?? string.Empty).Trim();

  /// <summary>Un renglón de la búsqueda.</summary>
  internal sealed record Hallada(int IdFactura, string Serie, string Folio, string Documento,
    DateTime Fecha, string Cliente, decimal Total, EstadoFiscalFactura Estado,
    string MetodoPago);
  /// <summary>
  /// Schema flags from Detectar that every SQL builder in the class reads to decide which columns
  /// and joins it may use.
  /// </summary>
  internal sealed class Esquema
  {
    public FacturasClienteSql.Esquema Base { get; init; } = new();
    /// <summary>El tipo SQL de la columna Folio; "" si no hay.</summary>
    public string TipoFolio { get; init; } = string.Empty;
    public NotaCreditoAmparoSql.Esquema Notas { get; init; }
    public bool Deudor { get; init; }
    /// <summary>
    /// Also false when TipoFolio is empty; SqlBuscar reaches this check only when a Folio column
    /// exists.
    /// </summary>
    public bool FolioNumerico => TipoFolio is "int" or "bigint" or "smallint" or "tinyint" or "decimal" or "numeric";
    /// <summary>
    /// True exactly when SqlTickets returns SQL, since both test the link table and Base.Ventas.
    /// </summary>
    public bool SeSabenTickets => FacturaVentaLiga.TablaLigas(Base.Vias) is not null && Base.Ventas;
  }
}
