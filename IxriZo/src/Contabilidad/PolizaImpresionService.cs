using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Lee, en pases secuenciales, las pólizas elegidas en el Libro de pólizas para imprimirlas. Sólo lectura,
/// SQL literal con parámetros; cada lector se cierra antes de abrir el siguiente, de modo que NO se abren
/// varios lectores sobre la misma conexión y se devuelve la lista materializada.
/// </summary>
internal static class PolizaImpresionService
{
    /// <summary>Tope de pólizas por impresión.</summary>
    public const int MaximoPorImpresion = 500;

    /// <summary>
    /// Pólizas con su encabezado y sus partidas. Respeta el orden de <paramref name="ids"/> (la consulta del
    /// libro ya entrega Fecha, Tipo, Número), de modo que el LISTADO CORRIDO coincide renglón a renglón con el
    /// libro desde el que se imprimió. Las que no existan se omiten.
    /// </summary>
    public static List<PolizaImpresa> Leer(IReadOnlyList<int> ids)
    {
        // Non-positive and repeated ids are dropped before the cap, so 600 ids with 150 duplicates
        // still yield up to 450 distinct requested entries, and the first 500 in list order win.
        var pedidas = ids.Where(i => i > 0).Distinct().Take(MaximoPorImpresion).ToList();
        var resultado = new List<PolizaImpresa>();
        // An empty or fully filtered list returns an empty result without opening a connection.
        if (pedidas.Count == 0) return resultado;

        // Anexa los parámetros de las pólizas PEDIDAS (los ya filtrados/limitados), no la lista completa.
        void Parametros(SqlCommand cmd)
        {
            // One int parameter per requested id, named @p0..@pN-1 to match the IN list built from
            // the same filtered list.
            for (int i = 0; i < pedidas.Count; i++)
                cmd.Parameters.Add("@p" + i, SqlDbType.Int).Value = pedidas[i];
        }

        // A single connection serves every pass, so each reader must be disposed before the next
        // command runs.
        using var cnn = SqlConnectionFactory.OpenNew(quien: "Leer");

        // Algunas columnas pueden faltar en una base sin migrar, así que la consulta se adapta a lo que
        // la base ya tiene y no se rompe.
        var colP = Columnas(cnn, "Polizas");
        // A missing column is selected as NULL under the same alias, so the reader code can always
        // read it by name.
        string Si(string col, string expr, string alias) => colP.Contains(col) ? $"{expr} AS {alias}" : $"NULL AS {alias}";

        var enc = new Dictionary<int, EncabezadoPolizaImpresa>();
        var razonPorPoliza = new Dictionary<int, int?>();

        // This literal is both the Origen value that marks a cancelling entry and the value
        // embedded in the ContraAsiento subquery; both must stay in step.
        const string anulada = "Anulacion";

        // Company name and RFC are joined only when the column and the table both exist; otherwise
        // they come back as NULL.
        bool hayRazones = colP.Contains("IdRazonSocial") && Existe(cnn, "RazonesSociales");
        // Builds "@p0,@p1,..." from positions, not values, so no id text enters the SQL.
        string idsIn = string.Join(",", pedidas.Select((_, i) => "@p" + i));

        // PASE 1: encabezados. Terminado (se descarta), recién entonces las partidas; NUNCA se
        // mezclan lectores activos sobre esta misma conexión.
        using (var cmd = new SqlCommand($@"
SELECT p.IdPoliza, p.Fecha, ISNULL(p.Folio, N'') AS Folio, ISNULL(p.Modulo, N'') AS Modulo, ISNULL(p.Origen, N'') AS Origen,
       p.IdDocumento, ISNULL(p.Concepto, N'') AS Concepto, ISNULL(p.Estatus, N'') AS Estatus,
       p.TotalCargos, p.TotalAbonos, p.FechaCreacion,
       t.Nombre AS Tienda, u.Nombre AS CapturadaPor,
       {Si("TipoPoliza", "p.TipoPoliza", "TipoPoliza")},
       {Si("NumeroPoliza", "p.NumeroPoliza", "NumeroPoliza")},
       {Si("EnAjuste", "CAST(p.EnAjuste AS INT)", "EnAjuste")},
       {Si("IdRazonSocial", "p.IdRazonSocial", "IdRazonSocial")},
       {(hayRazones ? "rs.Nombre AS RazonSocial, rs.Rfc AS RfcRazon" : "NULL AS RazonSocial, NULL AS RfcRazon")},
       {(colP.Contains("MotivoCancelacion") ? "p.MotivoCancelacion, p.FechaCancelacion, uc.Nombre AS AnuladaPor"
                                            : "NULL AS MotivoCancelacion, NULL AS FechaCancelacion, NULL AS AnuladaPor")},
       {(colP.Contains("IdUsuarioAprueba") ? "ua.Nombre AS AprobadaPor" : "NULL AS AprobadaPor")},
       {Si("FechaAprobacion", "p.FechaAprobacion", "FechaAprobacion")},
       (SELECT TOP 1 pa.IdPoliza FROM dbo.Polizas pa
         WHERE pa.Origen = N'{anulada}' AND pa.IdDocumento = p.IdPoliza ORDER BY pa.IdPoliza) AS ContraAsiento
  FROM dbo.Polizas p
  LEFT JOIN dbo.Tiendas t  ON t.IdTienda  = p.IdTienda
  LEFT JOIN dbo.Usuarios u ON u.IdUsuario = p.IdUsuario
  {(hayRazones ? "LEFT JOIN dbo.RazonesSociales rs ON rs.IdRazonSocial = p.IdRazonSocial" : "")}
  {(colP.Contains("MotivoCancelacion") && colP.Contains("IdUsuarioCancela")
        ? "LEFT JOIN dbo.Usuarios uc ON uc.IdUsuario = p.IdUsuarioCancela"
        : (colP.Contains("MotivoCancelacion") ? "OUTER APPLY (SELECT CAST(NULL AS NVARCHAR(200)) AS Nombre) uc" : ""))}
  {(colP.Contains("IdUsuarioAprueba") ? "LEFT JOIN dbo.Usuarios ua ON ua.IdUsuario = p.IdUsuarioAprueba" : "")}
 WHERE p.IdPoliza IN ({idsIn})", cnn) { CommandTimeout = 60 })
        {
            Parametros(cmd);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                int idPol = Convert.ToInt32(dr["IdPoliza"]);
                // Only cancelling entries get AnulaA; for them IdDocumento holds the cancelled
                // entry's id.
                bool esAnulacion = string.Equals(Txt(dr, "Origen"), anulada, StringComparison.OrdinalIgnoreCase);

                // Kept apart from the header so pass 3 can group by company even when the column
                // is absent and the value is null.
                razonPorPoliza[idPol] = Int(dr, "IdRazonSocial");
                enc[idPol] = new EncabezadoPolizaImpresa
                {
                    IdPoliza = idPol,
                    Fecha = Convert.ToDateTime(dr["Fecha"]),
                    Folio = Txt(dr, "Folio"), Modulo = Txt(dr, "Modulo"), Origen = Txt(dr, "Origen"),
                    IdDocumento = Int(dr, "IdDocumento"),
                    Concepto = Txt(dr, "Concepto"), Estatus = Txt(dr, "Estatus"),
                    TotalCargos = Dec(dr, "TotalCargos"), TotalAbonos = Dec(dr, "TotalAbonos"),
                    FechaCaptura = Fec(dr, "FechaCreacion"),
                    Tienda = Txt(dr, "Tienda"), CapturadaPor = Txt(dr, "CapturadaPor"),
                    Tipo = Int(dr, "TipoPoliza"), Numero = Int(dr, "NumeroPoliza"),
                    EnAjuste = Int(dr, "EnAjuste") == 1,
                    RazonSocial = Txt(dr, "RazonSocial"), Rfc = Txt(dr, "RfcRazon"),
                    MotivoAnulacion = Txt(dr, "MotivoCancelacion"),
                    FechaAnulacion = Fec(dr, "FechaCancelacion"),
                    AnuladaPor = Txt(dr, "AnuladaPor"),
                    AprobadaPor = Txt(dr, "AprobadaPor"),
                    FechaAprobacion = Fec(dr, "FechaAprobacion"),
                    ContraAsiento = Int(dr, "ContraAsiento"),
                    AnulaA = esAnulacion ? Int(dr, "IdDocumento") : null,
                };
            }
        }

        // If none of the ids exist, the line and invoice passes are skipped.
        if (enc.Count == 0) return resultado;

        // PASE 2: partidas, con el nombre de la cuenta por Id o, en su defecto, por código.
        string cta, ctaJoin;
        // Without the accounts table the name is a typed NULL and no join is added, so the line
        // query still runs.
        if (!Existe(cnn, "CuentasContables"))     { cta = "CAST(NULL AS NVARCHAR(150))"; ctaJoin = ""; }
        else if (Columnas(cnn, "PolizaPartidas").Contains("IdCuenta"))
        {
            // Lines with an IdCuenta are named by id; only lines without one fall back to a lookup
            // by code, preferring active accounts, then the lowest id.
            ctaJoin = "LEFT JOIN dbo.CuentasContables c1 ON c1.IdCuenta = d.IdCuenta\r\n" +
                      "  OUTER APPLY (SELECT TOP 1 cc.Nombre FROM dbo.CuentasContables cc\r\n" +
                      "                WHERE d.IdCuenta IS NULL AND cc.Codigo = d.Cuenta ORDER BY cc.Activo DESC, cc.IdCuenta) c2";
            cta = "ISNULL(c1.Nombre, c2.Nombre)";
        }
        else
        {
            // Older layouts have no IdCuenta, so the name is always looked up by code, with the
            // same active-first order.
            ctaJoin = "OUTER APPLY (SELECT TOP 1 cc.Nombre FROM dbo.CuentasContables cc\r\n" +
                      "                WHERE cc.Codigo = d.Cuenta ORDER BY cc.Activo DESC, cc.IdCuenta) c2";
            cta = "c2.Nombre";
        }

        // Lines are grouped by entry; the ORDER BY keeps each entry's lines in IdPartida order.
        var partidas = new Dictionary<int, List<PartidaPolizaImpresa>>();

        using (var cmd = new SqlCommand($@"
SELECT d.IdPoliza, ISNULL(d.Cuenta, N'') AS Cuenta, {cta} AS NombreCuenta, ISNULL(d.Concepto, N'') AS Concepto,
       d.Cargo, d.Abono
  FROM dbo.PolizaPartidas d
  {ctaJoin}
 WHERE d.IdPoliza IN ({idsIn})
 ORDER BY d.IdPoliza, d.IdPartida", cnn) { CommandTimeout = 60 })
        {
            Parametros(cmd);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                int id = Convert.ToInt32(dr["IdPoliza"]);
                // The first line of an entry creates its list; entries with no lines get an empty
                // list when the result is built.
                if (!partidas.TryGetValue(id, out var lst)) partidas[id] = lst = new List<PartidaPolizaImpresa>();
                lst.Add(new PartidaPolizaImpresa(Txt(dr, "Cuenta"), Txt(dr, "NombreCuenta"), Txt(dr, "Concepto"),
                                                 Dec(dr, "Cargo"), Dec(dr, "Abono")));
            }
        }

        // PASE 3: los comprobantes (CFDI) de cada póliza. AUXILIAR: si la lectura de los comprobantes
        // falla, se avisa a la bitácora y las pólizas se imprimen sin esa parte.
        var comprobantes = new Dictionary<int, List<ComprobantePolizaImpresa>>();
        // Any failure here only drops the invoices; headers and lines are still returned.
        try
        {
            // Sólo las pólizas que cuentan en reportes llevan sus comprobantes. Se leen por razón social.
            foreach (var grupoSoc in enc.Values.Where(e => PolizaAnulacionPlan.CuentaEnReportes(e.Estatus))
                                              .GroupBy(e => razonPorPoliza.TryGetValue(e.IdPoliza, out var r) ? r : (int?)null))
            {
                // One read per company covers the whole span of its entries' dates, e.g. 3 June to
                // 28 June, and matches invoices by entry id.
                var desde = grupoSoc.Min(e => e.Fecha).Date;
                var hasta = grupoSoc.Max(e => e.Fecha).Date;
                // The null key (no company) is passed as is, as one more group.
                var porPol = ContabilidadElectronicaService.LeerComprobantes(cnn, desde, hasta, grupoSoc.Key, false);
                foreach (var pol in grupoSoc)
                {
                    if (!porPol.TryGetValue(pol.IdPoliza, out var cfdis)) continue;
                    // The same UUID can arrive more than once; only the first occurrence is kept,
                    // ignoring letter case.
                    comprobantes[pol.IdPoliza] = cfdis
                        .GroupBy(c => c.Uuid, StringComparer.OrdinalIgnoreCase).Select(x => x.First())
                        .Select(c => new ComprobantePolizaImpresa(c.Uuid, c.Rfc, c.MontoTotal)).ToList();
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; no exception reaches the caller.
            AppLogger.Warn($"[PolizaImpresionService] CFDI de las pólizas: {ex.Message}");
        }

        // Se arma respetando el orden del libro. Una póliza que no se encontró queda fuera.
        foreach (var id in pedidas)
            if (enc.TryGetValue(id, out var e))
                resultado.Add(new PolizaImpresa(e,
                    partidas.TryGetValue(id, out var lista) ? lista : (IReadOnlyList<PartidaPolizaImpresa>)new List<PartidaPolizaImpresa>(),
                    comprobantes.TryGetValue(id, out var cfdis) ? cfdis : (IReadOnlyList<ComprobantePolizaImpresa>)new List<ComprobantePolizaImpresa>()));

        return resultado;
    }

    // --------------------------------------------------------------------- helpers de esquema

    private static HashSet<string> Columnas(SqlConnection cnn, string tabla)
    {
        // Column names compare without regard to case, so Contains checks match however the schema
        // spells them.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand(
            "SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@t)", cnn);
        // Only tables in the dbo schema are looked up; an unknown table gives an empty set.
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        using var dr = cmd.ExecuteReader();
        while (dr.Read()) set.Add(dr.GetString(0));
        return set;
    }

    /// <summary>
    /// The 'U' type limits the check to user tables, so a view with the same name counts as absent.
    /// </summary>
    private static bool Existe(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        // A null scalar is treated as 0, meaning the table does not exist.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// NULL becomes an empty string, and text is trimmed.
    /// </summary>
    private static string Txt(SqlDataReader dr, string col)
        => dr[col] == DBNull.Value ? "" : (dr[col]?.ToString() ?? "").Trim();

    private static int? Int(SqlDataReader dr, string col)
        => dr[col] == DBNull.Value ? (int?)null : Convert.ToInt32(dr[col]);

    /// <summary>
    /// NULL amounts print as zero rather than blank.
    /// </summary>
    private static decimal Dec(SqlDataReader dr, string col)
        => dr[col] == DBNull.Value ? 0m : Convert.ToDecimal(dr[col]);

    private static DateTime? Fec(SqlDataReader dr, string col)
        => dr[col] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr[col]);
}
