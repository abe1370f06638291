using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Sobrantes de caja que quedaron en PASIVO, en la cuenta de rol <c>SOBRANTES_POR_ACLARAR</c>, hasta que se aclaren.
/// Este servicio encuentra esos pendientes y registra la póliza de traslado que arma
/// <see cref="PolizaAclaracionSobrantePlan"/>: a otros productos o a la devolución a su dueño.
/// </summary>
public static class SobrantesCajaService
{
    /// <summary>Cuenta que guarda los sobrantes por aclarar, o null si el catálogo no la tiene.</summary>
    internal static string? CuentaPorAclarar(SqlConnection cnn, SqlTransaction? trx)
    {
        return PolizaPeriodoService.LeerCuentasPorRol(cnn, trx).TryGetValue("SOBRANTES_POR_ACLARAR", out var cuenta)
            && !string.IsNullOrWhiteSpace(cuenta)
                ? cuenta
                : null;
    }

    /// <param name="aviso">Si el catálogo no trae la cuenta de rol, sin ella no hay pendientes ni aclaraciones: se cuenta así.</param>
    public static List<Pendiente> Pendientes(DateTime desde, DateTime hasta, out string aviso)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        return Pendientes(cnn, null, desde, hasta, out aviso);
    }

    /// <summary>
    /// <paramref name="soloCorte"/> acota al corte que se va a aclarar y lo lee con <c>UPDLOCK</c>, para que
    /// <c>Aclarar</c> y <c>Pendientes</c> no puedan contar cosas distintas.
    /// </summary>
    internal static List<Pendiente> Pendientes(SqlConnection cnn, SqlTransaction? trx, DateTime desde, DateTime hasta, out string aviso,
        int? soloCorte = null)
    {
        aviso = "";

        var pendientes = new List<Pendiente>();
        var cta = CuentaPorAclarar(cnn, trx);
        if (cta is null)
        {
            aviso = "El catálogo no tiene la cuenta de SOBRANTES POR ACLARAR: los sobrantes del arqueo van directo "
                  + "a otros productos y no hay nada que aclarar aquí. Para llevarlos como pasivo hasta aclararlos, "
                  + "siembre el catálogo base (agrega la 205-02-000) o capture una cuenta con ese rol.";
            return pendientes;
        }

        // Sobrante is the sum of the closing's credits to the liability account; Aclarado sums
        // debits to that same account by non-reversed clarification entries of the same document.
        // Example: 150.00 credited, 100.00 already cleared, PorAclarar 50.00.
        var consulta = $"""
            SELECT pd.IdDocumento, p.IdPoliza, p.Fecha, ISNULL(p.Folio, N'') AS Folio, p.IdTienda,
                   SUM(d.Abono) AS Sobrante,
                   ISNULL((SELECT SUM(da.Cargo) FROM dbo.Polizas a
                             JOIN dbo.PolizaPartidas da ON da.IdPoliza = a.IdPoliza
                            WHERE a.Origen = @oa AND a.IdDocumento = pd.IdDocumento AND da.Cuenta = @cta
                              AND ISNULL(a.Estatus, N'Registrada') = N'Registrada'
                              AND {PolizaLibroSql.SinContraAsiento("a")}), 0) AS Aclarado
              FROM dbo.PolizaDocumentos pd
              JOIN dbo.Polizas p {(soloCorte is not null ? "WITH (UPDLOCK, HOLDLOCK)" : "")} ON p.IdPoliza = pd.IdPoliza
              JOIN dbo.PolizaPartidas d ON d.IdPoliza = p.IdPoliza
             WHERE pd.TipoDocumento = @tipo AND pd.Vigente = 1
               AND p.Origen = @oc AND d.Concepto = @con AND d.Cuenta = @cta AND d.Abono > 0
               AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
               AND {PolizaLibroSql.SinContraAsiento("p")}
               {(soloCorte is not null ? "AND pd.IdDocumento = @id" : "AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta")}
             GROUP BY pd.IdDocumento, p.IdPoliza, p.Fecha, p.Folio, p.IdTienda
             ORDER BY p.Fecha, p.IdPoliza
            """;
        using var cmd = new SqlCommand(consulta, cnn, trx);
        cmd.Parameters.AddWithValue("@oa", "AclaracionSobrante");
        cmd.Parameters.AddWithValue("@oc", "CorteCaja");
        cmd.Parameters.AddWithValue("@tipo", "CorteCaja");
        cmd.Parameters.AddWithValue("@con", "Sobrante de caja por aclarar");
        cmd.Parameters.AddWithValue("@cta", cta);
        if (soloCorte is int idCorte) { cmd.Parameters.AddWithValue("@id", idCorte); }
        else { cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date; cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date; }
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            pendientes.Add(new Pendiente(dr.GetInt32(0), dr.GetInt32(1), dr.GetDateTime(2), dr.GetString(3),
                dr.IsDBNull(4) ? null : dr.GetInt32(4), dr.GetDecimal(5), dr.GetDecimal(6)));
        }

        if (soloCorte is null)
        {
            // Only the listing appends orphan clarifications; when one closing is being cleared
            // they are left out, so FirstOrDefault in AclararEnTrx only ever sees the closing's
            // own row.
            pendientes.AddRange(AclaracionesSinSobrante(cnn, trx, cta!));
        }

        // Rows from both queries are merged, so order is applied again here by date and closing
        // id.
        return pendientes.OrderBy(x => x.Fecha).ThenBy(x => x.IdCorte).ToList();
    }

    /// <summary>
    /// Aclaraciones vigentes cuyo corte ya no trae sobrante por aclarar. Su <c>Sobrante</c> sale en cero y su
    /// <c>Aclarado</c> con lo que la aclaración cargó a la cuenta de pasivo.
    /// </summary>
    internal static List<Pendiente> AclaracionesSinSobrante(SqlConnection cnn, SqlTransaction? trx, string cta)
    {
        // These rows come with Sobrante at zero, so PorAclarar is negative, showing a
        // clarification whose closing no longer carries a pending overage.
        var encontradas = new List<Pendiente>();
        var sql = $"""
            SELECT a.IdDocumento, a.IdPoliza, a.Fecha, ISNULL(a.Folio, N'') AS Folio, a.IdTienda, SUM(da.Cargo) AS Aclarado
              FROM dbo.Polizas a
              JOIN dbo.PolizaPartidas da ON da.IdPoliza = a.IdPoliza
             WHERE a.Origen = @oa AND a.IdDocumento IS NOT NULL AND da.Cuenta = @cta AND da.Cargo > 0
               AND ISNULL(a.Estatus, N'Registrada') = N'Registrada'
               AND {PolizaLibroSql.SinContraAsiento("a")}
               AND NOT EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                                 JOIN dbo.Polizas p ON p.IdPoliza = pd.IdPoliza
                                 JOIN dbo.PolizaPartidas d ON d.IdPoliza = p.IdPoliza
                                WHERE pd.TipoDocumento = @tipo AND pd.Vigente = 1 AND pd.IdDocumento = a.IdDocumento
                                  AND p.Origen = @oc AND d.Concepto = @con AND d.Cuenta = @cta AND d.Abono > 0
                                  AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
                                  AND {PolizaLibroSql.SinContraAsiento("p")})
             GROUP BY a.IdDocumento, a.IdPoliza, a.Fecha, a.Folio, a.IdTienda
            """;
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@oa", "AclaracionSobrante");
        cmd.Parameters.AddWithValue("@oc", "CorteCaja");
        cmd.Parameters.AddWithValue("@tipo", "CorteCaja");
        cmd.Parameters.AddWithValue("@con", "Sobrante de caja por aclarar");
        cmd.Parameters.AddWithValue("@cta", cta);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            encontradas.Add(new Pendiente(dr.GetInt32(0), dr.GetInt32(1), dr.GetDateTime(2), dr.GetString(3),
                dr.IsDBNull(4) ? null : dr.GetInt32(4), 0m, dr.GetDecimal(5)));
        }
        return encontradas;
    }

    /// <summary>El <b>id de póliza</b> de la aclaración vigente del corte (y su folio) si ya se aclaró, o null.</summary>
    internal static (int IdPoliza, string Folio)? AclaracionVigenteDelCorte(SqlConnection cnn, SqlTransaction? trx, int idPolizaCorte)
    {
        // When a closing has more than one live clarification, the highest policy id is returned.
        var sql = "\r\nSELECT TOP 1 a.IdPoliza, ISNULL(a.Folio, N'')\r\n  FROM dbo.PolizaDocumentos pd\r\n  JOIN dbo.Polizas a ON a.Origen = @oa AND a.IdDocumento = pd.IdDocumento\r\n WHERE pd.IdPoliza = @p AND pd.TipoDocumento = @tipo\r\n   AND ISNULL(a.Estatus, N'Registrada') = N'Registrada'\r\n   AND " + IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("a") + "\r\n ORDER BY a.IdPoliza DESC";
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@oa", "AclaracionSobrante");
        cmd.Parameters.AddWithValue("@tipo", "CorteCaja");
        cmd.Parameters.AddWithValue("@p", idPolizaCorte);
        using var dr = cmd.ExecuteReader();
        return dr.Read() ? (dr.GetInt32(0), dr.GetString(1)) : null;
    }

    /// <summary>
    /// Aclara el pendiente del corte <paramref name="idCorte"/> con el destino escogido y guarda la póliza de
    /// traslado. Devuelve la póliza creada, o null con el motivo.
    /// </summary>
    public static int? Aclarar(int idCorte, DestinoSobrante destino, string motivoUsuario, out string motivo)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            var idPoliza = AclararEnTrx(cnn, trx, idCorte, destino, motivoUsuario, out motivo);
            // A refusal with no exception still rolls back, so a lock or partial write from the
            // recalculation is not kept.
            if (idPoliza is null) { trx.Rollback(); return null; }
            trx.Commit();
            return idPoliza;
        }
        catch
        {
            // Rollback failures are swallowed so the original exception is the one rethrown.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    internal static int? AclararEnTrx(SqlConnection cnn, SqlTransaction trx, int idCorte,
        DestinoSobrante destino, string motivoUsuario, out string motivo)
    {
        // El sobrante se recalcula DENTRO de esta misma transacción y bajo el candado del propio corte (UPDLOCK): dos
        // aclaraciones en paralelo del mismo corte se encolan, y la segunda no encuentra nada que aclarar.
        var pendiente = Pendientes(cnn, trx, DateTime.MinValue, DateTime.MaxValue, out var aviso, idCorte).FirstOrDefault();
        if (pendiente is null)
        {
            // A missing role account gives no rows; its warning is passed on instead of the
            // generic message.
            motivo = aviso.Length > 0 ? aviso : "Ese corte no tiene un sobrante por aclarar (o su póliza ya se anuló).";
            return null;
        }

        // Destination accounts are read per store, while the liability account comes from the
        // catalog roles through CuentaPorAclarar.
        var roles = PolizaPeriodoService.LeerCuentasDeTienda(cnn, trx, pendiente.IdTienda);
        string? Cta(string rol) => roles.TryGetValue(rol, out var c) && !string.IsNullOrWhiteSpace(c) ? c : null;
        // Any role the store lacks arrives as null and the plan decides whether it can still emit.
        var cuentas = new CuentasAclaracionSobrante(CuentaPorAclarar(cnn, trx), Cta("SOBRANTES_CAJA"), Cta("BOVEDA"), Cta("CAJA"));

        var plan = PolizaAclaracionSobrantePlan.Construir(
            pendiente.PorAclarar, destino, motivoUsuario, cuentas, pendiente.Folio);
        if (!plan.Emite) { motivo = plan.Motivo; return null; }

        // The clarification is tied to the closing through IdDocumento, which is how the queries
        // above match it back.
        var idPoliza = PolizaLibro.RegistrarEnTrx(cnn, trx, "Caja", "AclaracionSobrante",
            idDocumento: idCorte, folio: "ACL-" + pendiente.Folio,
            concepto: destino == DestinoSobrante.DeLaTienda
                ? $"Sobrante del corte {pendiente.Folio} aclarado: es de la tienda"
                : $"Sobrante del corte {pendiente.Folio} aclarado: se devolvió a su dueño",
            partidas: plan.Partidas.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(),
            out motivo, idTienda: pendiente.IdTienda,
            tipo: TipoPoliza.Diario,
            idRazonSocial: PolizaLibro.RazonSocialDe(cnn, trx, pendiente.IdPolizaCorte));
        if (idPoliza is null) { return null; }
        // RegistrarEnTrx can return an id together with a message saying the entry already
        // existed; that case is treated as a refusal and no audit entry is written.
        if (PolizaLibro.YaEstaba(motivo))
        {
            motivo = "Ese corte ya tiene su aclaración. Si su sobrante cambió, anule la aclaración en la consulta de pólizas y vuelva a aclararlo completo.";
            return null;
        }

        // The audit entry is written inside the same transaction, so it exists only if the policy
        // commits.
        IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "AclararSobrante",
            $"Se aclaró el sobrante de {pendiente.PorAclarar.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} del corte {pendiente.Folio} "
            + (destino == DestinoSobrante.DeLaTienda ? "como de la tienda (otros productos)" : "como devuelto a su dueño")
            + $": {motivoUsuario.Trim()}. Póliza #{idPoliza}.",
            "Polizas", idPoliza.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Info", "FrmSobrantesPorAclarar");

        motivo = plan.Motivo;
        return idPoliza;
    }

    /// <summary><c>PorAclarar</c> es lo que sigue siendo pasivo: <c>Sobrante - Aclarado</c>.</summary>
    public sealed record Pendiente(int IdCorte, int IdPolizaCorte, DateTime Fecha, string Folio, int? IdTienda,
        decimal Sobrante, decimal Aclarado)
    {
        /// <summary>
        /// Rounded to two decimals, so tiny leftovers from the subtraction do not show as pending.
        /// Example: 150.00 - 100.00 gives 50.00.
        /// </summary>
        public decimal PorAclarar => Math.Round(Sobrante - Aclarado, 2);
    }
}
