/*
 * Posts the month-end revaluation of amounts still owed to suppliers on purchases in another
 * currency, and the reversal of each such entry on the next day. In the first pass, for each month
 * close in range it reads each purchase's balance in pesos and in its own currency, groups the
 * balances by store, and builds one entry per store with PolizaRevaluacionPlan before handing it
 * to RegistrarGrupo. In the second pass it finds the revaluation entries in force for each close,
 * copies their lines, and posts the reversal dated the day after. Both passes use one connection
 * and check LigaVigente first, so a document that is already posted is reported as YaEstaba and
 * not posted again. Rows, warnings and missing roles are all gathered in r.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Helpers;
using IxriZo.Proveedores;

namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        /// <summary>Revaluación de fin de mes de lo que aún se debe a proveedores en otra moneda, con su
        /// reversa al día siguiente. Solo cuando el libro de proveedores lleva moneda y liga de compra.</summary>
        private static void RevaluacionCambiaria(DateTime desde, DateTime hasta, DateTime inicio,
            bool escribir, Resultado r, RazonSocialDeDocumentos rc)
        {
            // Dos cursores a vuelta a la misma conexión no andan: se abre una propia.
            using var cnn = SqlConnectionFactory.OpenNew("RevaluacionCambiaria");
            MonedaLibroProveedor.Sonda sonda = MonedaLibroProveedor.Sondear(cnn);
            // When the probe fails, the method returns without adding any row or warning to r.
            if (!sonda.Compra || !sonda.LigaCompra)
                return;

            // Any close on or after today is skipped below, so a month is revalued only once its
            // close date has passed. A close that falls on today's date is also skipped.
            DateTime hoy = HorarioSistema.Ahora().Date;
            // Without IdTienda every store expression becomes NULL, so all balances fall into a
            // single group with no store.
            bool hayCompraIdTienda = ReporteFiltros.ColExiste(cnn, "Compras", "IdTienda");
            bool hayCompraCancel = ReporteFiltros.ColExiste(cnn, "Compras", "Cancelada");
            const string c = "cmon";                    // la Compras cuyo saldo se mide
            string impM = MonedaLibroProveedor.ImporteSql(sonda, "mp");
            string eTienda = hayCompraIdTienda ? c + ".IdTienda" : "CAST(NULL AS INT)";
            // When Concepto exists, a purchase charge is dated by the purchase itself and not by
            // the movement. A charge recorded after the close for a purchase dated before it
            // therefore still counts in that close's balance.
            string eFecha = !ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Concepto")
                ? "mp.Fecha"
                : "CASE WHEN mp.TipoMovimiento = N'Cargo' AND mp.Concepto = N'Compra' THEN " + c + ".Fecha ELSE mp.Fecha END";

            foreach (DateTime cierre in PolizaRevaluacionPlan.CierresEn(desde, hasta))
            {
                // Closes before inicio.Date are outside the accounting start and are left alone.
                if (cierre < inicio.Date || cierre >= hoy) continue;

                var saldos = new List<(int? IdTienda, SaldoEnMonedaCompra S)>();

                // El saldo de cada compra en otra moneda al cierre, en pesos y en su moneda.
                string sqlRev = $@"
SELECT mp.IdCompra AS IdCompra, ISNULL(MAX({c}.Folio), N'') AS Folio, {eTienda} AS IdTienda, RTRIM({c}.Moneda) AS Moneda,
       SUM(CASE WHEN mp.TipoMovimiento = N'Cargo' THEN mp.Monto ELSE -mp.Monto END) AS SaldoPesos,
       SUM(CASE WHEN mp.TipoMovimiento = N'Cargo' THEN 1 ELSE -1 END * {impM}) AS SaldoMoneda
  FROM dbo.MovimientosProveedores mp
 INNER JOIN dbo.Compras {c} ON {c}.IdCompra = mp.IdCompra
 WHERE ISNULL(mp.Activo, 1) = 1 AND {eFecha} < DATEADD(DAY, 1, @cierre)
   AND {c}.Moneda IS NOT NULL AND RTRIM({c}.Moneda) NOT IN (N'', N'MXN')
   {(hayCompraCancel ? "AND ISNULL(" + c + ".Cancelada, 0) = 0" : "")}
 GROUP BY mp.IdCompra, {eTienda}, RTRIM({c}.Moneda)";
                using (var cmd = new SqlCommand(sqlRev, cnn))
                {
                    // The query filters on dates before @cierre plus one day, so movements made at
                    // any hour of the close day are included.
                    cmd.Parameters.Add("@cierre", SqlDbType.Date).Value = cierre;
                    using var reader = cmd.ExecuteReader();
                    // Charges add and every other movement type subtracts. A NULL sum becomes 0,
                    // and a missing folio or currency becomes an empty string.
                    while (reader.Read())
                        saldos.Add((reader["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["IdTienda"]),
                            new SaldoEnMonedaCompra(Convert.ToInt32(reader["IdCompra"]), reader["Folio"]?.ToString() ?? "",
                                reader["Moneda"]?.ToString() ?? "",
                                reader["SaldoMoneda"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["SaldoMoneda"]),
                                reader["SaldoPesos"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["SaldoPesos"]))));
                }
                // A close with no open foreign-currency balances produces neither an entry nor a
                // row.
                if (saldos.Count == 0) continue;

                // Los tipos de cambio ya leídos en este cierre, por moneda.
                var tcs = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);

                // Una póliza por tienda.
                foreach (var grupo in saldos.GroupBy(x => x.IdTienda).OrderBy(g => g.Key ?? 0))
                {
                    // A null key is the group with no store. It sorts first because OrderBy treats
                    // it as 0.
                    int? idTienda = grupo.Key;
                    string folio = PolizaRevaluacionPlan.Folio(cierre, idTienda, false);
                    // reval is used only as the amount shown on the result rows. A purchase whose
                    // rate is missing or not above zero adds 0 to it. The tcs dictionary is shared
                    // by every lookup in this close.
                    decimal reval = grupo.Sum(x => TipoCambioEnFecha(cnn, null, IxriZo.Core.Compras.MonedaProveedor.Normalizar(x.S.Moneda), cierre, tcs) is decimal tc && tc > 0 ? IxriZo.Core.Compras.MonedaProveedor.Revaluacion(x.S.SaldoMoneda, x.S.SaldoPesos, tc) : 0m);
                    int? doc = PolizaRevaluacionPlan.Documento(cierre, idTienda);
                    // Documento gives null when the store cannot be encoded in the link number, so
                    // this store's revaluation fails and must be entered by hand.
                    if (doc == null)
                    {
                        r.Renglones.Add(new RenglonLote("RevaluacionCambiaria", null, folio, cierre, reval,
                            ResultadoRenglon.Fallido, "La tienda " + idTienda + " no cabe en el número de la liga: capture la revaluación a mano.", null, 1, idTienda));
                        continue;
                    }
                    int liga = (int)doc;
                    // A link still in force for this document number means the close was already
                    // posted for this store.
                    if (LigaVigente(cnn, "RevaluacionCambiaria", liga) is int yaEsta)
                    {
                        r.Renglones.Add(new RenglonLote("RevaluacionCambiaria", liga, folio, cierre, reval,
                            ResultadoRenglon.YaEstaba, "Ya está contabilizada.", null, 1, idTienda));
                        continue;
                    }

                    // La razón social vigente al cierre para la tienda. Sin ella se para.
                    ResolucionRazonSocial rsVig = rc.Rs.DeDocumento(idCaja: null, idAlmacen: null, idTienda, cierre);
                    // Warnings from the resolution are recorded even when it then fails.
                    RazonSocialDeDocumentos.Avisar(r.Avisos, rsVig);
                    if (!rsVig.Resuelta)
                    {
                        r.Renglones.Add(new RenglonLote("RevaluacionCambiaria", liga, folio, cierre, reval,
                            ResultadoRenglon.Fallido, rsVig.Error, null, 1, idTienda));
                        continue;
                    }
                    var cuentasRev = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, idTienda, out var pend);
                    // Pending-account messages are added only once, even when several stores
                    // report the same message.
                    foreach (string p in pend) if (!r.Avisos.Contains(p)) r.Avisos.Add(p);
                    // Blank gain or loss accounts become null, which lets the plan report them as
                    // missing roles and not post to an empty account.
                    var cuentas = new CuentasRevaluacion(PolizaPeriodoService.Cuenta(cuentasRev, "PROVEEDORES"),
                        NullSiVacio(PolizaPeriodoService.Cuenta(cuentasRev, "UTILIDAD_CAMBIARIA")),
                        NullSiVacio(PolizaPeriodoService.Cuenta(cuentasRev, "PERDIDA_CAMBIARIA")));
                    var plan = PolizaRevaluacionPlan.Calcular(grupo.Select(x => x.S), m => TipoCambioEnFecha(cnn, null, m, cierre, tcs), cuentas, cierre);
                    foreach (string rol in plan.RolesFaltantes) r.RolesFaltantes.Add(rol);
                    if (plan.SinTipoCambio.Count > 0 && !r.Avisos.Contains(plan.Motivo)) r.Avisos.Add(plan.Motivo);
                    // Missing roles or a missing rate make the row Fallido. Any other reason the
                    // plan gives for not posting makes it Omitido.
                    if (!plan.Emite)
                    {
                        r.Renglones.Add(new RenglonLote("RevaluacionCambiaria", liga, folio, cierre, reval,
                            plan.RolesFaltantes.Count > 0 || plan.SinTipoCambio.Count > 0 ? ResultadoRenglon.Fallido : ResultadoRenglon.Omitido,
                            plan.Motivo, null, 1, idTienda));
                        continue;
                    }
                    // La razón social va en el concepto de la póliza, además de en el folio.
                    string concepto = "Revaluación de proveedores en otra moneda al " + cierre.ToString("dd/MM/yyyy") + rc.EnConcepto(rsVig.IdRazonSocial, cierre);
                    var grupoRev = new List<(int IdTienda, string Folio, decimal Importe, string Js)>
                        { (liga, folio, ContabilizacionAutomatica.Importe(plan.Partidas), ContabilizacionAutomatica.Serializar(plan.Partidas)) };
                    // The folio carries the legal-entity suffix, and the link is recorded under
                    // liga in grupoRev.
                    RegistrarGrupo(r, escribir, "RevaluacionCambiaria", "Proveedores", "RevaluacionCambiaria", TipoPoliza.Diario, folio + rc.Sufijo(rsVig.IdRazonSocial, cierre), concepto, plan.Partidas, cierre, idTienda, grupoRev, () => { }, rsVig.IdRazonSocial);
                }
            }

            // Y la reversa: cada póliza de revaluación vigente se reversa el día siguiente al cierre.
            foreach (DateTime cierre in PolizaRevaluacionPlan.CierresEn(desde.AddDays(-1), hasta.AddDays(-1)))
            {
                // The reversal day must fall inside desde..hasta. For example, the close of 31 Jan
                // gives a reversal on 1 Feb, which is posted only when 1 Feb is within the range.
                DateTime dia = cierre.AddDays(1); if (dia < desde.Date || dia > hasta.Date) continue;
                // With store 0 the number is the base for the close. The query reads every link
                // from this base up to 999 above it as belonging to this close.
                int doc = (int)PolizaRevaluacionPlan.Documento(cierre, 0)!;
                var pendientes = new List<(int LigaDoc, int IdPoliza, int? IdTienda, int? IdRazonSocial)>();
                // When Polizas has no IdRazonSocial column, the legal entity is NULL and the
                // suffix and concept are built from null.
                using (var cmd = new SqlCommand(@"
SELECT pd.IdDocumento, pd.IdPoliza, p.IdTienda, " + (ReporteFiltros.ColExiste(cnn, "Polizas", "IdRazonSocial") ? "p.IdRazonSocial" : "CAST(NULL AS INT)") + @" AS IdRazonSocial
  FROM dbo.PolizaDocumentos pd INNER JOIN dbo.Polizas p ON p.IdPoliza = pd.IdPoliza
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1 AND pd.IdDocumento BETWEEN @d0 AND @d1", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "RevaluacionCambiaria");
                    cmd.Parameters.AddWithValue("@d0", doc); cmd.Parameters.AddWithValue("@d1", doc + 999);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                        pendientes.Add((Convert.ToInt32(reader["IdDocumento"]), Convert.ToInt32(reader["IdPoliza"]),
                            reader["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["IdTienda"]),
                            reader["IdRazonSocial"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["IdRazonSocial"])));
                }
                foreach (var p in pendientes)
                {
                    string folioRev = PolizaRevaluacionPlan.Folio(cierre, p.IdTienda, true);

                    // The reversal is linked under its own type but with the same document number
                    // as the revaluation, so each revaluation is reversed at most once.
                    if (LigaVigente(cnn, "ReversionRevaluacionCambiaria", p.LigaDoc) is int yaEsta)
                    {
                        r.Renglones.Add(new RenglonLote("ReversionRevaluacionCambiaria", p.LigaDoc, folioRev, cierre.AddDays(1), 0m,
                            ResultadoRenglon.YaEstaba, "Ya está contabilizada.", null, 1, p.IdTienda));
                        continue;
                    }
                    var originales = new List<PartidaIngreso>();
                    // The original lines are read in IdPartida order, with NULL amounts read as 0
                    // and a NULL concept read as an empty string.
                    using (var cmd2 = new SqlCommand("SELECT Cuenta, ISNULL(Concepto, N'') AS Concepto, ISNULL(Cargo, 0) AS Cargo, ISNULL(Abono, 0) AS Abono FROM dbo.PolizaPartidas WHERE IdPoliza = @p ORDER BY IdPartida", cnn))
                    {
                        cmd2.Parameters.AddWithValue("@p", p.IdPoliza);
                        using var reader = cmd2.ExecuteReader();
                        while (reader.Read())
                            originales.Add(new PartidaIngreso(reader["Cuenta"]?.ToString() ?? "", reader["Concepto"]?.ToString() ?? "",
                                Convert.ToDecimal(reader["Cargo"]), Convert.ToDecimal(reader["Abono"])));
                    }
                    // PolizaRevaluacionPlan.Reversa builds the reversing lines from the original
                    // ones.
                    var reversa = PolizaRevaluacionPlan.Reversa(originales);
                    string conceptoRev = "Reversa de la revaluación al " + cierre.ToString("dd/MM/yyyy") + rc.EnConcepto(p.IdRazonSocial, cierre.AddDays(1));
                    var grupoRev = new List<(int IdTienda, string Folio, decimal Importe, string Js)>
                        { (p.LigaDoc, folioRev, ContabilizacionAutomatica.Importe(reversa), ContabilizacionAutomatica.Serializar(reversa)) };
                    // The reversal is dated the day after the close, and its legal entity is the
                    // one stored on the original entry.
                    RegistrarGrupo(r, escribir, "ReversionRevaluacionCambiaria", "Proveedores", "ReversionRevaluacionCambiaria", TipoPoliza.Diario, folioRev + rc.Sufijo(p.IdRazonSocial, cierre.AddDays(1)), conceptoRev, reversa, cierre.AddDays(1), p.IdTienda, grupoRev, () => { }, p.IdRazonSocial);
                }
            }
        }

        /// <summary>La póliza vigente que contabiliza un documento, o nulo si no la hay.</summary>
        private static int? LigaVigente(SqlConnection cnn, string tipo, int idDoc)
        {
            using var q = new SqlCommand("SELECT TOP 1 IdPoliza FROM dbo.PolizaDocumentos WHERE TipoDocumento = @t AND IdDocumento = @d AND Vigente = 1", cnn);
            q.Parameters.AddWithValue("@t", tipo);
            q.Parameters.AddWithValue("@d", idDoc);
            object? id = q.ExecuteScalar();
            // Both "no row" and a NULL IdPoliza give null.
            return id == null || id == DBNull.Value ? (int?)null : Convert.ToInt32(id);
        }

        /// <summary>
        /// Treats null, empty and whitespace-only account codes as missing.
        /// </summary>
        private static string? NullSiVacio(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
