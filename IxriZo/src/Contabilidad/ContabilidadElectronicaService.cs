/*
 * Builds the monthly electronic accounting files (account catalog, trial balance, journal entries,
 * folio auxiliary and account auxiliary) from SQL Server data and hands them to
 * AnexoVeinticuatroXml. Each public method takes an EnvioContabilidad, and months outside 1–12
 * either produce a file from empty inputs or, for the balance, mean the closing balance of month
 * 13. Balances come from ContabilidadService.ArmarBalanza with different closing-entry modes.
 * Journal entries come from LeerPolizas, which opens its own connection and, when asked, reads
 * their CFDI through LeerComprobantes on that same connection. Queries adapt to the schema by
 * probing tables and columns with Tabla and Col first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

public static class ContabilidadElectronicaService
{
    /// <summary>Catálogo de cuentas, todas con saldo cero: las activas del catálogo, las que usa la
    /// balanza del mes y los ancestros de ambas que estén en el catálogo.</summary>
    public static IxriZo.Core.Contabilidad.ArchivoContabilidad Catalogo(EnvioContabilidad envio)
    {
        // The full account tree, inactive accounts included; activity is filtered below.
        List<ContabilidadService.CuentaEditable> arbol = ContabilidadService.LeerCuentas();
        // Codes are trimmed and compared ignoring case, and g.First() keeps one entry per code, so
        // ToDictionary cannot throw on repeats such as "1101 " and "1101".
        Dictionary<string, ContabilidadService.CuentaEditable> porCodigo = arbol
            .GroupBy(c => c.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Cuentas a incluir: las activas del catálogo y las que usa la balanza del mes.
        HashSet<string> incluir = new(arbol.Where(c => c.Activo).Select(c => c.Codigo.Trim()), StringComparer.OrdinalIgnoreCase);

        // Only months 1–12 add accounts from a monthly balance; any other month yields active
        // accounts plus their ancestors.
        if (envio.Mes is >= 1 and <= 12)
        {
            // Closing entries are excluded here, so December's balance does not carry the year-end
            // closing.
            Balanza b = BalanzaDelMes(envio.Anio, envio.Mes, envio.IdRazonSocial);
            // A failed balance read aborts the whole catalog with the balance's own message,
            // rather than silently emitting a catalog without the month's accounts.
            if (LecturaFallida(b)) return new ArchivoContabilidad("", "", b.Motivo);
            // Balance accounts are added even if inactive. Codes absent from the catalog also
            // enter the set but are dropped below, since only tree entries are emitted. Ancestors
            // are then collected over a ToList snapshot because the set is modified inside the
            // loop.
            foreach (RenglonBalanza r in b.Renglones) incluir.Add(r.Cuenta.Trim());
        }

        // Ancestros de cada cuenta incluida, si están en el catálogo.
        foreach (string cod in incluir.ToList())
            foreach (string anc in CuentaJerarquia.AncestrosDe(cod))
                if (porCodigo.ContainsKey(anc)) incluir.Add(anc);

        // Selects from the tree, not from the set. Every tree entry whose trimmed code is included
        // passes, and each balance is fixed at zero because a catalog carries no amounts.
        IEnumerable<CuentaBalanza> dondeConSaldo = arbol
            .Where(c => incluir.Contains(c.Codigo.Trim()))
            .Select(c => new CuentaBalanza(c.Codigo, c.Nombre, c.Naturaleza, 0m, c.CodigoAgrupador));
        // The XML builder receives the account sequence unevaluated, so the filter runs when it
        // enumerates it.
        return AnexoVeinticuatroXml.Catalogo(envio, dondeConSaldo);
    }

    /// <summary>Balanza del mes —o del cierre, si el mes es 13—, con sus cuentas mayores.</summary>
    public static IxriZo.Core.Contabilidad.ArchivoContabilidad Balanza(EnvioContabilidad envio)
    {
        int anio = envio.Anio;
        // Any month of 13 or more is treated as the closing month. Without a registered closing
        // entry it stops with an explanatory message instead of producing a balance identical to
        // December's.
        if (envio.Mes >= 13 && !ContabilidadService.EjercicioTieneCierre(anio, envio.IdRazonSocial))
            return new ArchivoContabilidad("", "",
                $"El ejercicio {anio} no tiene póliza de cierre registrada. El mes 13 es la balanza del " +
                "CIERRE: sin él saldría igual que diciembre, con las cuentas de resultados sin cancelar. " +
                "Aplique primero el cierre en Cierre de ejercicio.");

        // Mes 13: solo el cierre del ejercicio.
        Balanza balanza = envio.Mes >= 13
            ? ContabilidadService.ArmarBalanza(anio, new DateTime(anio, 1, 1), new DateTime(anio, 12, 31), CierreEnBalanza.SoloCierre, envio.IdRazonSocial)
            : BalanzaDelMes(anio, envio.Mes, envio.IdRazonSocial);

        // Month 13 spans 1 Jan–31 Dec with SoloCierre, so only the closing entries move the
        // balances. Parent (mayor) accounts from the tree are added only when the balance can be
        // emitted. Otherwise the balance goes to the builder as returned.
        if (balanza.Emite)
            balanza = IxriZo.Core.Contabilidad.BalanzaCalculo.ConMayores(balanza, ContabilidadService.LeerArbol());

        // BalanzaXml receives either the enriched balance or the original one with its Emite flag
        // and reason.
        return AnexoVeinticuatroXml.BalanzaXml(envio, balanza);
    }

    /// <summary>Pólizas del mes, con los UUID de los CFDI en cada poliza.</summary>
    public static IxriZo.Core.Contabilidad.ArchivoContabilidad Polizas(EnvioContabilidad envio,
                                                                        SolicitudContabilidad solicitud)
    {
        // Months outside 1–12 produce the entries file from empty account and entry lists.
        if (envio.Mes is < 1 or > 12)
            return AnexoVeinticuatroXml.Polizas(envio, solicitud, Array.Empty<CuentaBalanza>(),
                                                Array.Empty<PolizaAnexo>());
        // Every catalog account, active or not, at zero balance, so the builder can resolve any
        // account an entry uses.
        IEnumerable<CuentaBalanza> dondeConSaldo = ContabilidadService.LeerCuentas()
            .Select(c => new CuentaBalanza(c.Codigo, c.Nombre, c.Naturaleza, 0m, c.CodigoAgrupador));
        // fallaCfdi stays empty unless reading the CFDI threw, in which case the entries come back
        // with no documents.
        List<PolizaAnexo> polizas = LeerPolizas(envio.Anio, envio.Mes, envio.IdRazonSocial, conComprobantes: true,
                                                out string fallaCfdi);
        // The warning is attached only if the file was actually generated, as a non-destructive
        // copy of the returned record. A CFDI failure therefore never blocks the entries file,
        // unlike the folio auxiliary.
        ArchivoContabilidad armado = AnexoVeinticuatroXml.Polizas(envio, solicitud, dondeConSaldo, polizas);
        // Si no se pudieron leer los CFDI, el archivo sale con un aviso.
        if (fallaCfdi.Length != 0 && armado.Generado)
            return armado with
            {
                Aviso = $"Las pólizas salen SIN los UUID de sus CFDI: no se pudieron leer ({fallaCfdi})."
            };
        return armado;
    }

    /// <summary>Auxiliar de folios de las pólizas del mes.</summary>
    public static IxriZo.Core.Contabilidad.ArchivoContabilidad AuxiliarFolios(EnvioContabilidad envio,
                                                                               SolicitudContabilidad solicitud)
    {
        // Same out-of-range handling as Polizas, with no entries.
        if (envio.Mes is < 1 or > 12)
            return AnexoVeinticuatroXml.AuxiliarFolios(envio, solicitud, Array.Empty<PolizaAnexo>());
        List<PolizaAnexo> polizas = LeerPolizas(envio.Anio, envio.Mes, envio.IdRazonSocial,
                                                conComprobantes: true, out string fallaCfdi);
        // Here a CFDI read failure is fatal: the folio auxiliary is the list of documents, so
        // producing it without them is refused.
        if (fallaCfdi.Length > 0)
            // Sin los CFDI el auxiliar saldría incompleto: no se genera.
            return new ArchivoContabilidad("", "",
                "No se pudieron leer los CFDI de las pólizas del mes, así que no se genera el auxiliar " +
                "de folios: " + fallaCfdi);
        return AnexoVeinticuatroXml.AuxiliarFolios(envio, solicitud, polizas);
    }

    /// <summary>Auxiliar de cuentas: los movimientos del mes, en detalle.</summary>
    public static IxriZo.Core.Contabilidad.ArchivoContabilidad AuxiliarCuentas(EnvioContabilidad envio,
                                                                                SolicitudContabilidad solicitud)
    {
        // Months outside 1–12 produce the auxiliary from empty inputs.
        if (envio.Mes is < 1 or > 12)
            return AnexoVeinticuatroXml.AuxiliarCuentas(envio, solicitud, Array.Empty<CuentaBalanza>(),
                                                        Array.Empty<PolizaAnexo>());

        int anio = envio.Anio;
        int mes = envio.Mes;
        // Month range: for February in a leap year, 1 Feb plus one month is 1 Mar, and minus one
        // day is 29 Feb.
        DateTime desde = new(anio, mes, 1);
        // Unlike BalanzaDelMes, this includes closing entries in the balance.
        Balanza bal = ContabilidadService.ArmarBalanza(anio, desde, desde.AddMonths(1).AddDays(-1),
                                                       CierreEnBalanza.Incluir, envio.IdRazonSocial);
        // Only a read failure stops here; an empty but valid balance continues with zero opening
        // balances.
        if (LecturaFallida(bal))
            return new ArchivoContabilidad("", "", bal.Motivo);

        // Expects at most one balance row per trimmed code, compared ignoring case; ToDictionary
        // throws ArgumentException on a repeat.
        Dictionary<string, decimal> saldoIni = bal.Renglones.ToDictionary(r => r.Cuenta.Trim(),
                                                                          r => r.SaldoInicial,
                                                                          StringComparer.OrdinalIgnoreCase);
        // Saldo inicial de cada cuenta, tomado de la balanza del mes.
        IEnumerable<CuentaBalanza> dondeConSaldo = ContabilidadService.LeerCuentas().Select(c =>
            new CuentaBalanza(c.Codigo, c.Nombre, c.Naturaleza,
                              saldoIni.TryGetValue(c.Codigo.Trim(), out decimal ini) ? ini : 0m,
                              c.CodigoAgrupador));
        // Entries are read without CFDI and the failure text is discarded, since the account
        // auxiliary does not list documents.
        return AnexoVeinticuatroXml.AuxiliarCuentas(envio, solicitud, dondeConSaldo,
                                                    LeerPolizas(anio, mes, envio.IdRazonSocial, conComprobantes: false,
                                                                out _));
    }

    /// <summary>
    /// All three conditions must hold: a balance that cannot be emitted, has no rows and gives a
    /// reason starting with "No se pudo" counts as a read failure. Any other non-emittable balance
    /// is treated as a legitimate result.
    /// </summary>
    private static bool LecturaFallida(Balanza b)
        => !b.Emite && b.Renglones.Count == 0 && b.Motivo.StartsWith("No se pudo", StringComparison.Ordinal);

    private static Balanza BalanzaDelMes(int ej, int mes, int? idRazonSocial)
    {
        DateTime desde = new(ej, mes, 1);
        // Whole calendar month with closing entries excluded; shared by Catalogo and the monthly
        // branch of Balanza.
        return ContabilidadService.ArmarBalanza(ej, desde, desde.AddMonths(1).AddDays(-1), CierreEnBalanza.Excluir, idRazonSocial);
    }

    /// <summary>
    /// Los CFDI ligados a las pólizas del rango de fechas, agrupados por póliza.
    /// </summary>
    internal static Dictionary<int, List<ComprobanteNacional>> LeerComprobantes(
        Microsoft.Data.SqlClient.SqlConnection cnn, DateTime desde, DateTime hasta, int? idRazonSocial,
        bool todasLasRazones = false)
    {
        // Shorthand so the flag list below stays readable; each call runs a query.
        bool T(string tabla) => Tabla(cnn, tabla);

        // Sales CFDI require four columns across two tables, all of them present, or sales are
        // left out entirely.
        bool cVentas = Col(cnn, "Facturas", "UUID") && Col(cnn, "Facturas", "Total") &&
                       Col(cnn, "Facturas", "IdCliente") && Col(cnn, "Clientes", "RFC");
        // Supplier RFC is a prerequisite for purchases, expenses, supplier payments and supplier
        // credit notes.
        bool cRfcProv = Col(cnn, "Proveedores", "RFC");
        bool cCompras = cRfcProv && Col(cnn, "Compras", "UUID_CFDI") && Col(cnn, "Compras", "IdProveedor") &&
                        Col(cnn, "Compras", "Total");
        bool cPagosProv = cRfcProv && Col(cnn, "PagosProveedores", "UUID") && Col(cnn, "PagosProveedores", "IdProveedor") &&
                          Col(cnn, "PagosProveedores", "Monto");

        // Stays null unless the probe succeeded and reported either applications or a purchase
        // link, so the builder gets no supplier-payment-to-purchase detail otherwise.
        IxriZo.Core.Contabilidad.PolizaPagoProveedorSql.Opcionales? opcCp = null;
        if (T("PagosProveedores"))
        {
            var sond = PolizaPagoProveedorService.Sondear(cnn, null, out bool ok);
            if (ok && (sond.Aplicaciones || sond.IdCompra))
                opcCp = sond;
        }

        // Each flag tells ComprobantesPolizaSql.Armar whether a source or optional column exists.
        // With todasLasRazones the company filter is off, and no @rz parameter is added.
        var opc = new ComprobantesPolizaSql.Opcionales(
            Liga: T("PolizaDocumentos"),
            LigaVigente: Col(cnn, "PolizaDocumentos", "Vigente"),
            RazonSocial: !todasLasRazones && Col(cnn, "Polizas", "IdRazonSocial"),
            Facturas: cVentas,
            FacturaIdVenta: Col(cnn, "Facturas", "IdVenta"),
            FacturasVentas: Col(cnn, "FacturasVentas", "IdVenta") && Col(cnn, "FacturasVentas", "IdFactura"),
            FacturaCancelada: Col(cnn, "Facturas", "Cancelada"),
            FacturaEstatus: Col(cnn, "Facturas", "Estatus"),
            FacturaTipo: Col(cnn, "Facturas", "TipoComprobante"),
            Compras: cCompras,
            Gastos: cRfcProv && Col(cnn, "Gastos", "Uuid") && Col(cnn, "Gastos", "IdProveedor") &&
                    Col(cnn, "Gastos", "Total"),
            Pagos: cPagosProv,
            PagoMoneda: Col(cnn, "PagosProveedores", "Moneda"),
            PagoTipoCambio: Col(cnn, "PagosProveedores", "TipoCambio"),
            PagosCompras: opcCp,
            NotasProveedor: cRfcProv && Col(cnn, "NotasCreditoProveedor", "UUID") &&
                         Col(cnn, "NotasCreditoProveedor", "IdProveedor") && Col(cnn, "NotasCreditoProveedor", "Importe"),
            CobrosRep: Col(cnn, "MovimientosClientes", "IdPago") && Col(cnn, "MovimientosClientes", "IdMovimientoCliente") &&
                       Col(cnn, "PagosCFDI", "UUID") && Col(cnn, "PagosCFDI", "Monto") && Col(cnn, "Clientes", "RFC"),
            CobroRepMoneda: Col(cnn, "PagosCFDI", "Moneda"),
            CobroRepTipoCambio: Col(cnn, "PagosCFDIPago", "TipoCambio") && Col(cnn, "PagosCFDIPago", "IdPagoCFDI") && Col(cnn, "PagosCFDIPago", "Orden"),
            CompraMoneda: Col(cnn, "Compras", "Moneda") && Col(cnn, "Compras", "TipoCambio") && Col(cnn, "Compras", "TotalMoneda"),
            NotaMoneda: Col(cnn, "NotasCreditoProveedor", "Moneda") && Col(cnn, "NotasCreditoProveedor", "TipoCambio") && Col(cnn, "NotasCreditoProveedor", "ImporteMoneda"),
            Importados: T("PolizaComprobantesImportados"));

        // Documents grouped by IdPoliza, in the order the query returns them.
        Dictionary<int, List<ComprobanteNacional>> por = new();
        using SqlCommand q = new(ComprobantesPolizaSql.Armar(opc), cnn) { CommandTimeout = 120 };
        // Time parts are dropped to match the Date-typed parameters.
        q.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
        q.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
        // @rz is added only when the company filter is in the SQL; a null company id is sent as
        // DBNull.
        if (opc.RazonSocial)
            q.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRazonSocial ?? DBNull.Value;
        using SqlDataReader r = q.ExecuteReader();
        while (r.Read())
        {
            int p = Convert.ToInt32(r["IdPoliza"]);
            if (!por.TryGetValue(p, out var docs))
                por[p] = docs = new List<ComprobanteNacional>();
            // Null RFC becomes empty, null amount becomes 0, and null currency or exchange rate
            // stays null so the builder can tell it was absent.
            docs.Add(new ComprobanteNacional(r["Uuid"]?.ToString() ?? "", r["Rfc"] == DBNull.Value ? "" : r["Rfc"].ToString() ?? "",
                                             r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]),
                                             r["Moneda"] == DBNull.Value ? null : r["Moneda"].ToString(),
                                             r["TipoCambio"] == DBNull.Value ? null : Convert.ToDecimal(r["TipoCambio"])));
        }
        // Entries with no documents are simply absent from the dictionary.
        return por;
    }

    /// <summary>Si la tabla existe en el esquema dbo.</summary>
    private static bool Tabla(SqlConnection cnn, string tabla)
    {
        using SqlCommand c = new("SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cnn);
        // OBJECT_ID with type 'U' matches only user tables, always in schema dbo.
        c.Parameters.AddWithValue("@t", "dbo." + tabla);
        // A null scalar is treated as "not found".
        return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Pólizas registradas del mes, con sus partidas y, si se piden, sus CFDI. Solo lectura.
    /// Una póliza es de ajuste si su periodo contable es el 13 o posterior.
    /// </summary>
    internal static List<PolizaAnexo> LeerPolizas(int anio, int mes, int? idRazonSocial,
                                                  bool conComprobantes, out string fallaCfdi)
    {
        // Assigned first so the out parameter is always set, even when no entries are found or
        // CFDI are not requested.
        fallaCfdi = "";
        DateTime desde = new(anio, mes, 1);
        // Last day of the month, as in BalanzaDelMes.
        DateTime hasta = desde.AddMonths(1).AddDays(-1);
        using SqlConnection c = SqlConnectionFactory.OpenNew();

        bool col(string tabla, string columna) => Col(c, tabla, columna);
        // Optional columns are probed so the SELECT always returns the same column names, using
        // NULL or 0 where a column is missing.
        bool conTipo = col("Polizas", "TipoPoliza");
        bool conNumero = col("Polizas", "NumeroPoliza");
        bool conPeriodo = col("Polizas", "IdPeriodo") && col("PeriodosContables", "Mes");
        // Any non-empty text returned here is appended to the WHERE clause and needs the @rz
        // parameter added below.
        string filtro = PolizaLibroSql.FiltroRazon("p", col("Polizas", "IdRazonSocial"));
        string zTipo = conTipo ? "p.TipoPoliza" : "CAST(NULL AS INT)";
        string zNum = conNumero ? "p.NumeroPoliza" : "CAST(NULL AS INT)";
        // An entry counts as an adjustment when its accounting period has Mes of 13 or more;
        // without period data none do.
        string zAjuste = conPeriodo
            ? "CASE WHEN EXISTS (SELECT 1 FROM dbo.PeriodosContables pc WHERE pc.IdPeriodo = p.IdPeriodo AND pc.Mes >= 13) THEN 1 ELSE 0 END"
            : "0";
        using SqlCommand q = new(@"
SELECT p.IdPoliza, p.Fecha, p.Concepto,
       " + zTipo + @"   AS TipoPoliza,
       " + zNum + @" AS NumeroPoliza,
       " + zAjuste + @" AS EnAjuste,
       d.Cuenta, d.Concepto AS ConceptoPartida,
       ISNULL(d.Cargo, 0) AS Cargo, ISNULL(d.Abono, 0) AS Abono
  FROM dbo.Polizas p
 INNER JOIN dbo.PolizaPartidas d ON d.IdPoliza = p.IdPoliza
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'" + filtro + @"
 ORDER BY p.Fecha, p.IdPoliza, d.IdPartida", c);
        if (filtro.Length > 0)
            q.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRazonSocial ?? DBNull.Value;
        q.Parameters.Add("@desde", SqlDbType.Date).Value = desde;
        q.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta;
        // Keeps the first-seen order of entry ids, which follows the ORDER BY of date, then id.
        List<int> orden = new();
        // Header per entry; the join repeats it on every line, so it is read only once.
        Dictionary<int, (DateTime Fecha, string Concepto, TipoPoliza? Tipo, int? Numero, bool Ajuste)> cab = new();
        Dictionary<int, List<PartidaAnexo>> par = new();
        using (SqlDataReader r = q.ExecuteReader())
        while (r.Read())
        {
            // Because of the inner join, entries with no lines never appear.
            int id = Convert.ToInt32(r["IdPoliza"]);
            if (!cab.ContainsKey(id))
            {
                TipoPoliza? tipo = null;
                if (r["TipoPoliza"] != DBNull.Value)
                {
                    int v = Convert.ToInt32(r["TipoPoliza"]);
                    // Values outside the TipoPoliza enum become null instead of an undefined cast.
                    if (Enum.IsDefined(typeof(TipoPoliza), v)) tipo = (TipoPoliza)v;
                }
                int? numero = r["NumeroPoliza"] == DBNull.Value ? null : Convert.ToInt32(r["NumeroPoliza"]);
                bool enAjuste = Convert.ToInt32(r["EnAjuste"]) == 1;
                cab[id] = (Convert.ToDateTime(r["Fecha"]), r["Concepto"]?.ToString() ?? "", tipo, numero, enAjuste);
                par[id] = new List<PartidaAnexo>();
                orden.Add(id);
            }
            // Lines are appended in IdPartida order, with a null Cargo or Abono already turned
            // into 0 by the query.
            par[id].Add(new PartidaAnexo(r["Cuenta"]?.ToString() ?? "",
                                         r["ConceptoPartida"] == DBNull.Value ? "" : r["ConceptoPartida"].ToString() ?? "",
                                         Convert.ToDecimal(r["Cargo"]), Convert.ToDecimal(r["Abono"])));
        }
        // Un error al leer los CFDI no se toma como "no tienen": la falla se le entrega al que llama.
        Dictionary<int, List<ComprobanteNacional>> cfdi = new();
        // CFDI are queried only when requested and at least one entry exists, reusing the open
        // connection.
        if (conComprobantes && orden.Count > 0)
            try { cfdi = LeerComprobantes(c, desde, hasta, idRazonSocial); }
            catch (Exception ex)
            {
                AppLogger.Error($"[ContabilidadElectronica] CFDI de las pólizas {mes:00}/{anio}: {ex.Message}", ex);
                // Only the message is kept; cfdi stays empty, so every entry gets null documents.
                fallaCfdi = ex.Message;
            }
        // Builds the result in orden sequence; documents are null for entries without CFDI.
        return orden.Select(id =>
        {
            var h = cab[id];
            return new PolizaAnexo(id, h.Fecha, h.Concepto, h.Tipo, h.Numero, h.Ajuste, par[id],
                                   cfdi.TryGetValue(id, out var docs) ? docs : null);
        }).ToList();
    }

    /// <summary>
    /// COL_LENGTH returns NULL when either the dbo table or the column does not exist, so one query
    /// covers both cases.
    /// </summary>
    private static bool Col(SqlConnection c, string tabla, string columna)
    {
        using SqlCommand cmd = new("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", c);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        // A null scalar counts as a missing column.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
