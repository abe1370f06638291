/*
 * Reads and saves the monthly VAT proportion used by the DIOT for one fiscal year, month and
 * optional legal entity, and keeps a draft accounting entry for non-creditable VAT in step with
 * it. Leer builds the month's trial balance, derives sales by VAT class and a computed proportion,
 * and pairs them with the newest current stored row. Guardar and AsignarProporcionDocumento each
 * validate and lock before rewriting a proportion, either for the month or for one purchase or
 * expense. Each then writes an audit entry and calls PolizaPreliminar inside the same transaction.
 * PolizaPreliminar discards the month's existing drafts for its origin and folio, rebuilds the
 * plan from posted creditable-VAT lines and per-document proportions, and registers a new draft.
 * Public overloads open their own connection, while internal ones take the caller's connection and
 * transaction, and schema probes let each step skip or fail with a message when a migration is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// La proporción del IVA de un mes (V689). Lee la proporción sugerida del
    /// libro IVA (<see cref="ProporcionMesDiot"/>) y la guarda con su trazabilidad.
    /// </summary>
    public static class DiotProporcionService
    {
        /// <summary>Lee la proporción sugerida del mes para la razón indicada (V689).</summary>
        public static ProporcionMesDiot Leer(int ejercicio, DateTime desde, int? idRazonSocial)
        {
            // Opens its own connection and passes a null transaction, so the reads run outside any
            // transaction.
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
                return Leer(cnn, null, ejercicio, desde, idRazonSocial);
        }

        /// <summary>
        /// Overload that joins a caller's connection and transaction, so Guardar-style callers can
        /// read inside their own unit of work.
        /// </summary>
        internal static ProporcionMesDiot Leer(SqlConnection cnn, SqlTransaction trx,
            int ejercicio, DateTime desde, int? idRazonSocial)
        {
            // Only the year and month of desde are used and the day is ignored, while ejercicio is
            // passed separately as the key for the balance and the stored row.
            int mes = desde.Month;
            // La razón social: la indicada o, sin ella, la principal de los documentos.
            int? rs = Resolver(cnn, trx, idRazonSocial);
            // Builds the calendar month, for example desde in February of a leap year gives the
            // 1st through the 29th.
            var primero = new DateTime(desde.Year, mes, 1);
            DateTime fin = primero.AddMonths(1).AddDays(-1);
            // The balance leaves out closing entries and is filtered by the resolved legal entity,
            // which may be null.
            Balanza balanza = ContabilidadService.ArmarBalanza(cnn, trx, ejercicio, primero, fin,
                CierreEnBalanza.Excluir, rs);
            // Rows flagged Acumulada are dropped, and only each remaining row's grouping code,
            // debit and credit feed the split of sales by VAT class.
            VentasPorClaseIva ventas = ProporcionIvaDiot.DeMovimientos(balanza.Renglones
                .Where(r => !r.Acumulada)
                .Select(r => (r.CodigoAgrupador, r.Debe, r.Haber)));
            // Empty when the balance emits or carries no reason; otherwise the balance's reason is
            // handed on as the exclusion notice.
            string avisoExclusion = balanza.Emite || string.IsNullOrEmpty(balanza.Motivo) ? "" : balanza.Motivo;
            // Calcular returns a nullable value, and it stays null when the sales give no
            // proportion.
            decimal? calculada = ProporcionIvaDiot.Calcular(ventas);

            // With the table missing or no current row, guardada stays null and motivo stays
            // empty, so older databases still get the computed values.
            decimal? guardada = null;
            string motivo = "";
            if (Tabla(cnn, trx))
                using (var cmd = new SqlCommand(@"
SELECT TOP 1 Proporcion, ISNULL(Motivo, N'') AS Motivo
  FROM dbo.DiotProporciones
 WHERE Ejercicio = @e AND Mes = @m AND Vigente = 1
   AND ((@rz IS NULL AND IdRazonSocial IS NULL) OR IdRazonSocial = @rz)
 ORDER BY IdDiotProporcion DESC", cnn, trx))
                {
                    // The query treats a null entity as matching only rows stored with a null
                    // entity, and when several current rows exist the highest id wins.
                    cmd.Parameters.Add("@e", System.Data.SqlDbType.Int).Value = ejercicio;
                    cmd.Parameters.Add("@m", System.Data.SqlDbType.Int).Value = mes;
                    // A null entity is sent as DBNull so the @rz IS NULL branch of the filter
                    // applies.
                    cmd.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object?)rs ?? DBNull.Value;
                    using (SqlDataReader rd = cmd.ExecuteReader())
                        if (rd.Read())
                        {
                            guardada = Convert.ToDecimal(rd["Proporcion"]);
                            motivo = rd["Motivo"]?.ToString() ?? "";
                        }
                }
            return new ProporcionMesDiot(ejercicio, mes, rs, ventas, calculada, guardada, motivo, avisoExclusion);
        }

        /// <summary>
        /// Guarda la proporción del mes. Si ya había una vigente para ese mes, la reemplaza conservando la
        /// anterior (histórica). Devuelve el aviso del preliminar del IVA no acreditable.
        /// </summary>
        public static string Guardar(ProporcionMesDiot leida, decimal proporcion, string motivo, int idUsuario)
        {
            // Everything runs in one transaction that is committed only after the save, the audit
            // entry and the draft all succeed; an exception skips Commit and the disposed
            // transaction is not committed.
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            using (SqlTransaction trx = cnn.BeginTransaction())
            {
                string aviso = Guardar(cnn, trx, leida, proporcion, motivo, idUsuario);
                trx.Commit();
                return aviso;
            }
        }

        /// <summary>
        /// Preconditions: proporcion is a fraction from 0 to 1 (1 means 100 %), the reason is not
        /// blank, and the DiotProporciones table exists.
        /// </summary>
        internal static string Guardar(SqlConnection cnn, SqlTransaction trx, ProporcionMesDiot leida,
            decimal proporcion, string motivo, int idUsuario)
        {
            if (proporcion < 0m || proporcion > 1m)
                throw new InvalidOperationException("La proporción es un porcentaje entre 0 % y 100 %.");
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("Guardar la proporción del mes pide el motivo: queda en la bitácora.");
            if (!Tabla(cnn, trx))
                throw new InvalidOperationException("Esta base todavía no puede guardar la proporción (falta la migración V689): corra Verificar/Reparar tablas.");

            // La anterior se guarda para la bitácora, antes de descartarla.
            decimal anterior = -1;
            // anterior starts at -1 to mean no prior value. UPDLOCK with HOLDLOCK keeps the
            // matching rows and range locked until commit, so two saves for the same key run one
            // after the other.
            using (var c = new SqlCommand(@"
SELECT TOP 1 Proporcion FROM dbo.DiotProporciones WITH (UPDLOCK, HOLDLOCK)
 WHERE Ejercicio = @e AND Mes = @m AND Vigente = 1
   AND ((@rz IS NULL AND IdRazonSocial IS NULL) OR IdRazonSocial = @rz)
 ORDER BY IdDiotProporcion DESC", cnn, trx))
            {
                Parametros(c, leida);
                // When no row exists the scalar is null, the pattern fails, and anterior keeps -1.
                if (c.ExecuteScalar() is decimal prev) anterior = prev;
            }
            // Retires every current row for the key, not only the newest, so the insert below is
            // left as the only current one.
            using (var d = new SqlCommand(@"
UPDATE dbo.DiotProporciones SET Vigente = 0
 WHERE Ejercicio = @e AND Mes = @m AND Vigente = 1
   AND ((@rz IS NULL AND IdRazonSocial IS NULL) OR IdRazonSocial = @rz)", cnn, trx))
            {
                Parametros(d, leida);
                d.ExecuteNonQuery();
            }

            // Stored with four decimals, rounding halves away from zero: 0.12345 becomes 0.1235,
            // which fits the decimal(9,4) parameter.
            decimal valor = Math.Round(proporcion, 4, MidpointRounding.AwayFromZero);
            int id;
            // OUTPUT returns the new row's id, which the draft later records as its origin; the
            // timestamp is a SQL expression from HorarioSistema.
            using (var cmd = new SqlCommand(@"
INSERT INTO dbo.DiotProporciones
    (Ejercicio, Mes, IdRazonSocial, Proporcion, ProporcionCalculada, Gravadas, Exentas, Motivo, Vigente, IdUsuario, FechaRegistro)
OUTPUT INSERTED.IdDiotProporcion
VALUES (@e, @m, @rz, @p, @pc, @g, @x, @motivo, 1, @u, " + HorarioSistema.SqlAhora() + ")", cnn, trx))
            {
                Parametros(cmd, leida);
                cmd.Parameters.Add("@p", System.Data.SqlDbType.Decimal).Value = valor;
                cmd.Parameters["@p"].Precision = 9; cmd.Parameters["@p"].Scale = 4;
                // The computed proportion may be null and is then stored as NULL, keeping the
                // suggestion next to the chosen value.
                cmd.Parameters.Add("@pc", System.Data.SqlDbType.Decimal).Value = (object?)leida.Calculada ?? DBNull.Value;
                cmd.Parameters["@pc"].Precision = 9; cmd.Parameters["@pc"].Scale = 4;
                // Taxed and exempt sales are stored rounded to cents as evidence of how the
                // computed value arose.
                cmd.Parameters.Add("@g", System.Data.SqlDbType.Decimal).Value = Math.Round(leida.Ventas.Gravadas, 2);
                cmd.Parameters["@g"].Precision = 18; cmd.Parameters["@g"].Scale = 2;
                cmd.Parameters.Add("@x", System.Data.SqlDbType.Decimal).Value = Math.Round(leida.Ventas.Exentas, 2);
                cmd.Parameters["@x"].Precision = 18; cmd.Parameters["@x"].Scale = 2;
                // The reason is trimmed and cut to 300 characters to fit the NVarChar(300)
                // parameter.
                string m = motivo.Trim();
                cmd.Parameters.Add("@motivo", System.Data.SqlDbType.NVarChar, 300).Value = m.Length > 300 ? m[..300] : m;
                cmd.Parameters.Add("@u", System.Data.SqlDbType.Int).Value = idUsuario;
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Percentages in the audit text use the es-MX culture, for example 0.85 shows as 85.00
            // %, and the -1 sentinel shows as having no saved proportion.
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            string anteriorTxt = anterior < 0 ? "sin proporción guardada" : (anterior * 100m).ToString("0.00", ci) + " %";
            string calculadaTxt = leida.Calculada is { } cal ? (cal * 100m).ToString("0.00", ci) + " %" : "sin calcular";
            string rsTxt = leida.IdRazonSocial is { } rs ? $", razón social {rs}" : "";
            string detalle = $"DIOT {leida.Mes:00}/{leida.Ejercicio}{rsTxt}: {anteriorTxt} → {(valor * 100m).ToString("0.00", ci)} % (calculada {calculadaTxt}). Motivo: {motivo.Trim()}";
            // The audit entry is written in the same transaction, so it disappears with the save
            // on rollback; the detail is cut to 1000 characters.
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad",
                "Proporción del IVA de la DIOT", detalle.Length > 1000 ? detalle[..1000] : detalle,
                "DIOT", $"{leida.Ejercicio}-{leida.Mes:00}", "Info", nameof(DiotProporcionService));
            // The draft is rebuilt with the rounded value and linked to the row just inserted.
            return PolizaPreliminar(cnn, trx, leida, valor, id);
        }

        // ===== V690: la proporción de un documento que no es de homologación general =====

        /// <summary>
        /// Fija (o quita, con <paramref name="proporcion"/> nula) la proporción de UN documento del mes y deja
        /// su preliminar del IVA no acreditable. Independiente de <see cref="Guardar"/>: no desactiva la del
        /// mes. Devuelve el aviso.
        /// </summary>
        public static string AsignarProporcionDocumento(ProporcionMesDiot leida, string documento,
            int idDocumento, decimal? proporcion, string motivo, int idUsuario)
        {
            // Same pattern as the public Guardar: one connection and one transaction, committed
            // only when every step succeeds.
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            using (SqlTransaction trx = cnn.BeginTransaction())
            {
                string aviso = AsignarProporcionDocumento(cnn, trx, leida, documento, idDocumento, proporcion, motivo, idUsuario);
                trx.Commit();
                return aviso;
            }
        }

        internal static string AsignarProporcionDocumento(SqlConnection cnn, SqlTransaction trx,
            ProporcionMesDiot leida, string documento, int idDocumento, decimal? proporcion, string motivo, int idUsuario)
        {
            // Only the exact text Gasto, after trimming, selects expenses; any other value, null
            // included, is treated as a purchase.
            bool esGasto = string.Equals(documento?.Trim(), "Gasto", StringComparison.Ordinal);
            string tabla = esGasto ? "Gastos" : "Compras";
            string idCol = esGasto ? "IdGasto" : "IdCompra";
            // Without the ProporcionIva column on the chosen table nothing can be stored, so the
            // call stops before touching data.
            if (!Columna(cnn, trx, tabla, "ProporcionIva"))
                throw new InvalidOperationException("Esta base todavía no guarda la proporción de un documento (falta la migración V692): corra Verificar/Reparar tablas.");

            // An expense counts as cancelled when Activo is 0 and a purchase when Cancelada is 1;
            // if that column is absent the expression is the constant 0, so the document is never
            // seen as cancelled.
            string colCancel = esGasto
                ? (Columna(cnn, trx, "Gastos", "Activo")
                      ? "CASE WHEN ISNULL(Activo, 1) = 0 THEN 1 ELSE 0 END" : "0")
                : (Columna(cnn, trx, "Compras", "Cancelada")
                      ? "CASE WHEN ISNULL(Cancelada, 0) = 1 THEN 1 ELSE 0 END" : "0");
            decimal? anterior; bool cancelada; string folio;
            // Locks the document row until commit; the folio falls back to the id as text when
            // Folio is null.
            using (var cmd = new SqlCommand($@"
SELECT ProporcionIva, {colCancel} AS Cancelado, ISNULL(Folio, CAST({idCol} AS NVARCHAR(20))) AS Folio
  FROM dbo.{tabla} WITH (UPDLOCK, HOLDLOCK) WHERE {idCol} = @id", cnn, trx))
            {
                cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // A document that no longer exists stops the operation with a message.
                    if (!r.Read())
                        throw new InvalidOperationException((esGasto ? "El gasto" : "La compra") + " ya no existe.");
                    anterior = r["ProporcionIva"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["ProporcionIva"]);
                    cancelada = Convert.ToInt32(r["Cancelado"]) == 1;
                    folio = r["Folio"]?.ToString() ?? "";
                }
            }

            // A null proportion means removal; a value is rounded to four decimals the same way as
            // the month's proportion.
            decimal? nueva = proporcion is { } v ? Math.Round(v, 4, MidpointRounding.AwayFromZero) : (decimal?)null;
            // RevisarDocumento decides whether the change is allowed; an empty string accepts it
            // and any text is raised as the error.
            string error = IxriZo.Core.Contabilidad.ProporcionIvaDiot.RevisarDocumento(documento, cancelada, anterior, nueva, motivo);
            if (error.Length > 0)
                throw new InvalidOperationException(error);

            // Writing NULL removes the document's own proportion, so it goes back to following the
            // month.
            using (var cmd = new SqlCommand($"UPDATE dbo.{tabla} SET ProporcionIva = @p WHERE {idCol} = @id", cnn, trx))
            {
                cmd.Parameters.Add("@p", System.Data.SqlDbType.Decimal).Value = (object?)nueva ?? DBNull.Value;
                cmd.Parameters["@p"].Precision = 9; cmd.Parameters["@p"].Scale = 4;
                cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
                cmd.ExecuteNonQuery();
            }
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            // Formats for the log: 0.5 shows as 50.00 %, and null shows as «la del mes».
            string Texto(decimal? p) => p is { } pp ? (pp * 100m).ToString("0.00", ci) + " %" : "la del mes";
            string detalle = $"{(esGasto ? "Gasto" : "Compra")} {folio}: proporción del IVA {Texto(anterior)} → {Texto(nueva)} " +
                             $"(DIOT {leida.Mes:00}/{leida.Ejercicio}). Motivo: {motivo.Trim()}";
            // Logged at Warning level, keyed by the document type and its id in invariant culture.
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad",
                "Proporción del IVA de un documento", detalle.Length > 1000 ? detalle[..1000] : detalle,
                esGasto ? "Gasto" : "Compra", idDocumento.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Warning", nameof(DiotProporcionService));

            // El id de la proporción del mes, para dejarla como origen del preliminar por trazabilidad.
            int? idProporcion = null;
            // The current month row's id links the draft to it; with no table or no current row
            // the id stays null and the draft is left unlinked.
            if (Tabla(cnn, trx))
                using (var busca = new SqlCommand(@"
SELECT TOP 1 IdDiotProporcion FROM dbo.DiotProporciones
 WHERE Ejercicio = @e AND Mes = @m AND Vigente = 1
   AND ((@rz IS NULL AND IdRazonSocial IS NULL) OR IdRazonSocial = @rz)
 ORDER BY IdDiotProporcion DESC", cnn, trx))
                {
                    Parametros(busca, leida);
                    if (busca.ExecuteScalar() is int x) idProporcion = x;
                }
            // With no saved month proportion the draft is built at 1 (100 %), so only documents
            // with their own proportion produce adjustments, and the message says so.
            return (leida.Guardada is null ? "El mes no tiene proporción guardada: el preliminar solo ajusta los documentos con proporción propia. " : "") +
                   PolizaPreliminar(cnn, trx, leida, leida.Guardada ?? 1m, idProporcion);
        }

        /// <summary>
        /// Reconcilia el documento preliminar del IVA no acreditable con lo que está capturado AHORA.
        /// Descarta el anterior (su ajuste queda en bitácora) y, si el plan lo emite, registra el nuevo.
        /// Se llama también con 100 % cuando ya no hay proporción: el preliminar desaparece.
        /// </summary>
        internal static string PolizaPreliminar(SqlConnection cnn, SqlTransaction trx,
            ProporcionMesDiot leida, decimal proporcion, int? idProporcion)
        {
            // The draft covers the calendar month of leida and is dated on its last day.
            DateTime mesDate = new DateTime(leida.Ejercicio, leida.Mes, 1);
            DateTime fin = mesDate.AddMonths(1).AddDays(-1);

            // Folio estable por mes: un recálculo localiza el mismo borrador.
            string folio = IxriZo.Core.Contabilidad.PolizaProporcionIvaPlan.Folio(leida.Ejercicio, leida.Mes);

            // Whether Polizas has an entity column decides both the extra filter text and whether
            // @rz is bound.
            bool hayRazon = Columna(cnn, trx, "Polizas", "IdRazonSocial");
            string filtroRazon = IxriZo.Core.Contabilidad.PolizaLibroSql.FiltroRazon("p", hayRazon);
            string origen = "ProporcionIva";
            string anulacion = "Anulacion";

            // 1) Descartar los preliminares vigentes de este origen para el folio y la razón del mes.
            var borradorIds = new List<int>();
            // Only drafts with status Borrador, this origin and this folio are found; registered
            // entries are not touched.
            using (var cmd = new SqlCommand(@"
SELECT p.IdPoliza FROM dbo.Polizas p
 WHERE p.Origen = N'" + origen + @"' AND p.Folio = @folio AND p.Estatus = @bor" + filtroRazon, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@folio", folio);
                cmd.Parameters.AddWithValue("@bor", "Borrador");
                if (hayRazon)
                    cmd.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object?)leida.IdRazonSocial ?? DBNull.Value;
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) borradorIds.Add(r.GetInt32(0));
            }
            // Each old draft is discarded with the new percentage as the reason; a failure throws,
            // aborting the whole transaction.
            foreach (int vieja in borradorIds)
            {
                if (!PolizaLibro.DescartarBorradorEnTrx(cnn, trx, vieja,
                    $"la proporción del IVA de {leida.Mes:00}/{leida.Ejercicio} cambió a {(proporcion * 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} %",
                    out string e1, nameof(DiotProporcionService)))
                    throw new InvalidOperationException($"No se pudo descartar el documento preliminar anterior ({vieja}): {e1}");
            }

            // 2) El desglose mensual que pide la capa y el IVA propio de la DIOT del mes.
            // Las cuentas del IVA acreditable: las del catálogo con código agrupador 118.01 y 118.02.
            var acre = new List<string>();
            // The creditable-VAT accounts are read only when the catalog has the grouping-code
            // column; inactive accounts are skipped and codes are trimmed.
            if (Columna(cnn, trx, "CuentasContables", "CodigoAgrupador"))
                using (var cmd = new SqlCommand(@"
SELECT Codigo FROM dbo.CuentasContables
 WHERE LTRIM(RTRIM(ISNULL(CodigoAgrupador, N''))) IN (N'118.01', N'118.02') AND ISNULL(Activo, 1) = 1", cnn, trx))
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) acre.Add(r.GetString(0).Trim());
            var mensual = new List<IvaAcreditableMes>();
            // With no such accounts the monthly breakdown stays empty and the plan works only from
            // per-document amounts.
            if (acre.Count > 0)
            {
                // One parameter name per account, @c0, @c1 and so on, bound in the same order
                // below.
                string lista = string.Join(", ", acre.Select((_, i) => "@c" + i));
                // Lo ya ajustado por el proceso: sus pólizas y las anulaciones que las apuntan por IdDocumento.
                string ajustadoVigente =
                    $@"(p.Origen = N'{origen}' OR (p.Origen = N'{anulacion}' AND EXISTS (SELECT 1 FROM dbo.Polizas po
                    WHERE po.IdPoliza = p.IdDocumento AND po.Origen = N'{origen}')))";
                // Las marcas se calculan ANTES de sumar: SQL Server no admite una subconsulta dentro de un SUM.
                using (var cmd = new SqlCommand($@"
SELECT d.Cuenta,
       SUM(CASE WHEN m.EsProporcion = 1 THEN 0 ELSE ISNULL(d.Cargo, 0) - ISNULL(d.Abono, 0) END) AS Acreditado,
       SUM(CASE WHEN m.Vigente = 1 THEN ISNULL(d.Abono, 0) - ISNULL(d.Cargo, 0) ELSE 0 END) AS YaAjustado
  FROM dbo.PolizaPartidas d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 -- Las marcas se calculan ANTES de sumar: SQL Server no admite una subconsulta dentro de un SUM.
 CROSS APPLY (SELECT CASE WHEN {ajustadoVigente} THEN 1 ELSE 0 END AS EsProporcion,
                     CASE WHEN p.Origen = N'{origen}' AND {IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p")} THEN 1 ELSE 0 END AS Vigente) m
 WHERE CAST(p.Fecha AS DATE) BETWEEN @ini AND @fin
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   AND ISNULL(p.Modulo, N'') <> N'Cierre'
   AND d.Cuenta IN ({lista}){filtroRazon}
 GROUP BY d.Cuenta", cnn, trx))
                {
                    // Date-typed bounds compare with the entry date cast to DATE, so the whole
                    // last day is included.
                    cmd.Parameters.Add("@ini", System.Data.SqlDbType.Date).Value = mesDate;
                    cmd.Parameters.Add("@fin", System.Data.SqlDbType.Date).Value = fin;
                    int i = 0;
                    // Each account is bound to its matching @c name in list order.
                    foreach (string cta in acre) { cmd.Parameters.Add("@c" + i, System.Data.SqlDbType.NVarChar, 150).Value = cta; i++; }
                    // The entity filter matches the one used when discarding drafts, so a null
                    // entity is sent as DBNull.
                    if (hayRazon) cmd.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object?)leida.IdRazonSocial ?? DBNull.Value;
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            mensual.Add(new IvaAcreditableMes(r.GetString(0).Trim(),
                                Convert.ToDecimal(r["Acreditado"]), Convert.ToDecimal(r["YaAjustado"])));
                }
            }
            // Las cuentas por rol del catálogo, leídas una vez.
            var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
            // A role missing from the catalog gives an empty account, which later lines treat as
            // unavailable.
            string Cta(string rol) => roles.TryGetValue(rol, out string? c) ? c : "";
            var propio = new List<IvaPropioMes>();
            // Per-document amounts are gathered only when at least one of the two tables can carry
            // its own proportion.
            if (Columna(cnn, trx, "Compras", "ProporcionIva") || Columna(cnn, trx, "Gastos", "ProporcionIva"))
            {
                // The month's DIOT is rebuilt with the proportion passed in, so documents are read
                // for the same entity and dates as the draft.
                LecturaDiot diot = ContabilidadDiotService.Leer(cnn, trx, mesDate, fin, leida.IdRazonSocial);
                IxriZo.Core.Contabilidad.Diot d = IxriZo.Core.Contabilidad.DiotCalculo.Construir(
                    diot.Documentos, diot.Devoluciones, proporcion);
                string cuentaAcre = Cta("IVA_ACREDITABLE");
                string cuentaImp = Cta("IVA_ACREDITABLE_IMPORTACION");
                // Import VAT falls back to the general creditable account when no import role is
                // configured.
                if (cuentaImp.Length == 0) cuentaImp = cuentaAcre;
                foreach (IxriZo.Core.Contabilidad.DocumentoDiot doc in d.DocumentosDelPeriodo)
                {
                    // Documents without their own proportion are skipped; they are covered by the
                    // month-level breakdown.
                    if (doc.ProporcionPropia is not { } prop) continue;
                    // Example: Iva16 160, Iva8 0, IvaIntangible 0 and a proportion of 0.6 adds one
                    // entry for the creditable account with 160 at 0.6.
                    decimal totalIva = doc.Iva16 + doc.Iva8 + doc.IvaIntangible;
                    if (totalIva > 0m && cuentaAcre.Length > 0) propio.Add(new IvaPropioMes(cuentaAcre, totalIva, prop));
                    if (doc.IvaImportacion > 0m && cuentaImp.Length > 0) propio.Add(new IvaPropioMes(cuentaImp, doc.IvaImportacion, prop));
                }
            }

            // The plan combines the monthly breakdown, the month proportion, the role accounts and
            // the per-document entries.
            IxriZo.Core.Contabilidad.PlanPolizaProporcionIva plan = IxriZo.Core.Contabilidad.PolizaProporcionIvaPlan.Construir(
                mensual, proporcion,
                leida.Ejercicio, leida.Mes,
                Cta("IVA_NO_ACREDITABLE"),
                Cta("GASTOS"),
                propio);

            string nota = borradorIds.Count > 0 ? "Se descartó el documento preliminar anterior del mes. " : "";
            // When the plan does not emit, earlier drafts stay discarded and no new one is made,
            // which is how a return to 100 % removes the draft.
            if (!plan.Emite)
                return nota + plan.Motivo;

            // 3) Registrar el preliminar.
            int? idPolizaBorrador = PolizaLibro.RegistrarBorradorEnTrx(
                cnn, trx,
                "Manual",
                origen,
                folio,
                $"IVA no acreditable por la proporción de {leida.Mes:00}/{leida.Ejercicio}",
                plan.Partidas.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(),
                out string err,
                fecha: fin,
                tipo: IxriZo.Core.Contabilidad.TipoPoliza.Ingreso,
                idRazonSocial: leida.IdRazonSocial);
            // A null id means the draft was not registered; throwing rolls back the discards and
            // everything saved before.
            if (idPolizaBorrador == null)
                throw new InvalidOperationException("No se pudo dejar el documento preliminar del IVA no acreditable: " + err);

            // V692: la proporción del mes queda COMO ORIGEN de su propio preliminar.
            if (idProporcion.HasValue && Columna(cnn, trx, "DiotProporciones", "IdPolizaBorrador"))
                using (var u = new SqlCommand("UPDATE dbo.DiotProporciones SET IdPolizaBorrador = @pol WHERE IdDiotProporcion = @id", cnn, trx))
                {
                    // The draft is linked back to the proportion row only when an id exists and
                    // the column is present.
                    u.Parameters.AddWithValue("@pol", idPolizaBorrador.Value);
                    u.Parameters.AddWithValue("@id", idProporcion.Value);
                    u.ExecuteNonQuery();
                }

            // A negative NoAcreditable means the draft returns that amount to creditable VAT, and
            // amounts are shown as currency in the es-MX culture.
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            return nota + (plan.NoAcreditable < 0m
                   ? $"Quedó el documento preliminar {folio} que regresa {(-plan.NoAcreditable).ToString("C2", ci)} a IVA acreditable"
                   : $"Quedó el documento preliminar {folio} por {plan.NoAcreditable.ToString("C2", ci)} de IVA no acreditable")
                   + ": revíselo y apruébelo en «Documentos preliminares» de Contabilidad (no entra a la balanza hasta aprobarlo)."
                   + (plan.Aviso.Length > 0 ? " " + plan.Aviso : "");
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        /// give false.
        /// </summary>
        private static bool Columna(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            using (var cmd = new SqlCommand(
                $"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}', '{columna}') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static void Parametros(SqlCommand cmd, ProporcionMesDiot l)
        {
            cmd.Parameters.Add("@e", System.Data.SqlDbType.Int).Value = l.Ejercicio;
            cmd.Parameters.Add("@m", System.Data.SqlDbType.Int).Value = l.Mes;
            cmd.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object?)l.IdRazonSocial ?? DBNull.Value;
        }

        /// <summary>
        /// La razón social de trabajo del mes: la indicada o, sin ella, la principal de los documentos.
        /// Sin ella solo se vería la proporción registrada a nivel «todas».
        /// </summary>
        private static int? Resolver(SqlConnection cnn, SqlTransaction trx, int? idRazonSocial)
        {
            // An explicit entity always wins over the one derived from documents.
            if (idRazonSocial.HasValue) return idRazonSocial;
            // The principal entity may be null, and the queries then match rows stored with a null
            // entity.
            return RazonSocialDeDocumentos.Leer(cnn, trx).Rs.Principal;
        }

        /// <summary>
        /// OBJECT_ID with type U only recognizes a user table, so a view of the same name counts as
        /// missing.
        /// </summary>
        private static bool Tabla(SqlConnection cnn, SqlTransaction trx)
        {
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.DiotProporciones', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
