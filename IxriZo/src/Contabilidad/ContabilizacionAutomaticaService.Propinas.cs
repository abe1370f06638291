/*
 * Posts the tip distributions of a date range to the ledger, one policy per distribution, and adds
 * rows to the batch result. It first probes the schema. If the distribution tables or their
 * cash-cut column are missing, it adds nothing. Optional columns and the cut table are swapped for
 * typed NULLs in the read query. Each distribution is then skipped if already linked, omitted if
 * its cut predates the start date, or run through the store's accounts, the plan and the legal
 * entity. It is then either previewed or registered. Already-linked distributions end as one
 * informative row per day and store.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Los repartos de propinas del periodo: lo entregado al personal sale de la caja contra las
    /// propinas por pagar (un ajuste que resta, al revés). Las propinas de un corte anterior a la
    /// fecha de inicio no llegaron al pasivo, así que su reparto no se asienta.
    /// </summary>
    private static void RepartosDePropinas(DateTime desde, DateTime hasta, DateTime inicio, bool escribir,
        Resultado r, RazonSocialDeDocumentos rc)
    {
        using var cnn = SqlConnectionFactory.OpenNew("RepartosDePropinas");
        // hay needs both distribution tables and the IdCierreCaja column; ajuste marks the
        // adjusted-distribution column; corte marks the cash-cut table.
        bool hay, ajuste, corte;
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NULL OR OBJECT_ID(N'dbo.RepartosPropinaDetalle', N'U') IS NULL
              OR COL_LENGTH('dbo.RepartosPropina', 'IdCierreCaja') IS NULL THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.RepartosPropina', 'IdRepartoAjustado') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN OBJECT_ID(N'dbo.CorteCaja', N'U') IS NULL THEN 0 ELSE 1 END AS C", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            // A probe with no row ends the flow without adding anything to the result.
            if (!rd.Read()) return;
            hay = Convert.ToInt32(rd["R"]) == 1;
            ajuste = Convert.ToInt32(rd["A"]) == 1;
            corte = Convert.ToInt32(rd["C"]) == 1;
        }
        if (!hay) return;

        // Ya is true when a current PolizaDocumentos link of the tip-distribution type exists for
        // the distribution.
        var repartos = new List<(RepartoPropinaContable Rp, int? IdTienda, int? IdCaja, DateTime? FechaCorte, bool Ya)>();
        // Repartido is the sum of the detail amounts, or 0 with no details. Rows are filtered by
        // the calendar date of Fecha and ordered by date and id, so the preview lists them in that
        // order.
        using (var cmd = new SqlCommand($@"
SELECT rp.IdReparto AS Id, rp.Fecha AS Fecha, rp.IdCierreCaja AS IdCierreCaja, ISNULL(rp.TotalPropina, 0) AS Total,
       ISNULL((SELECT SUM(d.Importe) FROM dbo.RepartosPropinaDetalle d WHERE d.IdReparto = rp.IdReparto), 0) AS Repartido,
       {(ajuste ? "rp.IdRepartoAjustado" : "CAST(NULL AS INT)")} AS IdRepartoAjustado,
       {(corte ? "c.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda, {(corte ? "c.IdCaja" : "CAST(NULL AS INT)")} AS IdCaja,
       {(corte ? "c.Fecha" : "CAST(NULL AS DATETIME)")} AS FechaCorte,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = rp.IdReparto AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.RepartosPropina rp
  {(corte ? "LEFT JOIN dbo.CorteCaja c ON c.IdCorteCaja = rp.IdCierreCaja" : "")}
 WHERE CAST(rp.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY rp.Fecha, rp.IdReparto", cnn) { CommandTimeout = 120 })
        {
            Rango(cmd, desde, hasta);
            cmd.Parameters.AddWithValue("@t", ContabilizacionAutomatica.TipoRepartoPropina);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                repartos.Add((new RepartoPropinaContable(Convert.ToInt32(rd["Id"]), Convert.ToDateTime(rd["Fecha"]),
                        Int(rd["IdCierreCaja"]), Convert.ToDecimal(rd["Repartido"]), Convert.ToDecimal(rd["Total"]),
                        Int(rd["IdRepartoAjustado"])),
                    Int(rd["IdTienda"]), Int(rd["IdCaja"]),
                    rd["FechaCorte"] == DBNull.Value ? null : Convert.ToDateTime(rd["FechaCorte"]), Convert.ToBoolean(rd["Ya"])));
        }

        // The role map is cached per store, so distributions of the same store read it once.
        var cache = new Dictionary<int, Dictionary<string, string>>();
        var yaAsentados = new List<(DateTime Fecha, int? Tienda)>();
        foreach (var (rp, tienda, caja, fechaCorte, ya) in repartos)
        {
            string folio = PolizaPropinaPlan.Folio(rp.Id);
            // The amount shown on rows is rounded to cents and made positive, so an adjustment
            // with Repartido -125.456 shows 125.46.
            decimal importe = Math.Abs(Math.Round(rp.Repartido, 2));
            // Local helper that closes over the current distribution. folioPoliza replaces the
            // base folio once the legal-entity suffix is known.
            void Renglon(ResultadoRenglon res, string motivo, int? idPoliza = null, string? folioPoliza = null)
                => r.Renglones.Add(new RenglonLote(ContabilizacionAutomatica.TipoRepartoPropina, rp.Id, folioPoliza ?? folio,
                    rp.Fecha.Date, importe, res, motivo, idPoliza, 1, tienda));

            // Already-posted distributions get no row of their own; they are only counted in the
            // per-day summary at the end.
            if (ya) { yaAsentados.Add((rp.Fecha, tienda)); continue; }
            // The cut's date wins over the distribution's date when the cut is known. A cut one
            // day before inicio omits its distribution even if the distribution itself falls after
            // inicio.
            if ((fechaCorte ?? rp.Fecha).Date < inicio.Date)
            {
                Renglon(ResultadoRenglon.Omitido, "Las propinas de su corte son anteriores a la fecha de inicio de «Propinas»: la venta no " +
                    "las llevó a propinas por pagar, así que su reparto no se asienta.");
                continue;
            }
            var roles = RolesDeTienda(cnn, tienda, cache);
            var plan = PolizaPropinaPlan.Construir(rp, new CuentasPropinas(PolizaPeriodoService.Cuenta(roles, RolesCuenta.PropinasPorPagar),
                PolizaPeriodoService.Cuenta(roles, RolesCuenta.Caja)));
            // An empty plan with nothing distributed is just omitted; any other empty plan is a
            // failure with the plan's reason.
            if (plan.Partidas.Count == 0)
            {
                Renglon(rp.Repartido == 0m ? ResultadoRenglon.Omitido : ResultadoRenglon.Fallido, plan.Motivo);
                continue;
            }
            // Warnings from the entity lookup are kept even when it resolves; an unresolved entity
            // fails the row with its error.
            var rs = rc.Rs.DeDocumento(caja, null, tienda, rp.Fecha);
            RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
            if (!rs.Resuelta) { Renglon(ResultadoRenglon.Fallido, rs.Error!); continue; }

            string folioPoliza = folio + rc.Sufijo(rs.IdRazonSocial, rp.Fecha);
            // Adjustment 12 of cut 40 at store 3 gives "Ajuste del reparto de propinas 12 del
            // corte 40, tienda 3" followed by the entity text.
            string concepto = (rp.IdRepartoAjustado is int aj ? $"Ajuste del reparto de propinas {aj}" : "Reparto de propinas")
                + (rp.IdCierreCaja is int ci ? $" del corte {ci}" : "") + (tienda is int t ? $", tienda {t}" : "")
                + rc.EnConcepto(rs.IdRazonSocial, rp.Fecha);
            // In a dry run the row is listed as pending with the policy's folio and concept, and
            // nothing is written.
            if (!escribir) { Renglon(ResultadoRenglon.PorContabilizar, concepto, null, folioPoliza); continue; }
            // A positive distribution takes cash out and is an Egreso; otherwise, as with an
            // adjustment that subtracts, the policy is an Ingreso.
            int? idPoliza = RegistrarDocumento("Caja", ContabilizacionAutomatica.OrigenRepartoPropina, rp.Id, folioPoliza, concepto,
                plan.Partidas, rp.Fecha.Date, tienda, rp.Repartido > 0 ? TipoPoliza.Egreso : TipoPoliza.Ingreso,
                ContabilizacionAutomatica.TipoRepartoPropina, r.IdLote, out string marca, rs.IdRazonSocial);
            // A null id fails with marca as the reason. A marca that says the policy already
            // existed yields YaEstaba; otherwise the row is Contabilizado.
            Renglon(idPoliza is null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(marca) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                idPoliza is null ? marca : concepto, idPoliza, folioPoliza);
        }

        // Los ya contabilizados: un renglón informativo por día y tienda.
        foreach (var g in ContabilizacionAutomatica.AgruparPorDia(yaAsentados, x => x.Fecha, x => x.Tienda))
            r.Renglones.Add(new RenglonLote(ContabilizacionAutomatica.TipoRepartoPropina, null,
                ContabilizacionAutomatica.FolioDia("PRP", g.Dia, g.TiendaId), g.Dia, 0m, ResultadoRenglon.YaEstaba,
                $"{g.Items.Count} reparto(s) de propinas ya contabilizado(s).", null, g.Items.Count, g.TiendaId));
    }
}
