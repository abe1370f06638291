/*
 * Posts the accepted cash-box transfers resolved within the period. Each row is read with a flag
 * for an existing current posting. Each pending transfer then gets its company names (razón
 * social), which are resolved only for cash, its per-store cash accounts and a plan. It is either
 * listed as pending in a dry run or registered as an income policy under the destination store.
 * Transfers that are already posted are summed into one row per day and destination store, and a
 * missing TraspasosCaja table ends the method with no rows.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

// Traspasos entre cajas.
public static partial class ContabilizacionAutomaticaService
{
    private static void TraspasosEntreCajas(DateTime desde, DateTime hasta, bool escribir, Resultado r, RazonSocialDeDocumentos rc)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Without the table, the method adds nothing to the result.
        using (var existe = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.TraspasosCaja','U') IS NULL THEN 0 ELSE 1 END", cnn))
        {
            if (Convert.ToInt32(existe.ExecuteScalar() ?? 0) != 1)
            {
                return;
            }
        }
        var lista = new List<(TraspasoContable t, bool ya)>();
        // The comparison on the date part makes both period days inclusive, whatever the
        // resolution time.
        using (var cmd = new SqlCommand(@"
SELECT t.IdTraspasoCaja AS Id, t.Folio AS Folio, t.FechaResolucion AS Fecha,
       t.IdCajaOrigen AS IdCajaOrigen, t.IdTiendaOrigen AS IdTiendaOrigen, t.IdCajaDestino AS IdCajaDestino, t.IdTiendaDestino AS IdTiendaDestino,
       t.IdFormaPago AS IdFormaPago, t.Monto AS Monto,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = t.IdTraspasoCaja AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.TraspasosCaja t
 WHERE t.Estatus = @e AND t.FechaResolucion IS NOT NULL AND CAST(t.FechaResolucion AS DATE) BETWEEN @desde AND @hasta
 ORDER BY t.FechaResolucion, t.IdTraspasoCaja", cnn))
        {
            cmd.Parameters.AddWithValue("@t", "TraspasoCaja");
            cmd.Parameters.AddWithValue("@e", "Aceptado");
            Rango(cmd, desde, hasta);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                var idForma = Convert.ToInt32(dr["IdFormaPago"]);
                lista.Add((new TraspasoContable(Convert.ToInt32(dr["Id"]), dr["Folio"]?.ToString() ?? "",
                    Convert.ToDateTime(dr["Fecha"]),
                    Convert.ToInt32(dr["IdCajaOrigen"]), Convert.ToInt32(dr["IdTiendaOrigen"]),
                    Convert.ToInt32(dr["IdCajaDestino"]), Convert.ToInt32(dr["IdTiendaDestino"]),
                    FormasPagoFlags.NombreDe(idForma, $"forma {idForma}"), FormasPagoFlags.EsEfectivo(idForma),
                    Convert.ToDecimal(dr["Monto"])), Convert.ToBoolean(dr["Ya"])));
            }
        }
        if (lista.Count == 0) { return; }
        // Shared by all transfers of the run, so each store's cash accounts are read once.
        var cuentas = new Dictionary<int, CuentasCorteCaja>();
        // (id, día, tienda) de los traspasos ya contabilizados, para el aviso por día.
        var aTotal = new List<(int id, DateTime dia, int? tienda)>();
        foreach (var (t, ya) in lista)
        {
            // Transfers that are already posted are grouped under their destination store.
            if (ya) { aTotal.Add((t.Id, t.Fecha, t.IdTiendaDestino)); continue; }
            var folio = PolizaTraspasoCajaPlan.Folio(t.Folio, t.Id);
            var dia = t.Fecha.Date;
            var rsOrigen = new ResolucionRazonSocial();
            var rsDestino = new ResolucionRazonSocial();
            string? cuentaOrigen = null, cuentaDestino = null;
            // Only cash transfers resolve company names; other payment forms keep the default
            // resolution and its IdRazonSocial.
            if (t.FormaEsEfectivo)
            {
                rsOrigen = rc.Rs.DeDocumento(t.IdCajaOrigen, idAlmacen: null, t.IdTiendaOrigen, t.Fecha);
                rsDestino = rc.Rs.DeDocumento(t.IdCajaDestino, idAlmacen: null, t.IdTiendaDestino, t.Fecha);
                RazonSocialDeDocumentos.Avisar(r.Avisos, rsOrigen);
                RazonSocialDeDocumentos.Avisar(r.Avisos, rsDestino);
                // Warnings for both sides are recorded first; if both sides fail, the destination
                // error is the one reported.
                if ((rsDestino.Error ?? rsOrigen.Error) is { } e) { r.Renglones.Add(Renglon(ResultadoRenglon.Omitido, e, null, t, folio, dia)); continue; }
            }
            // Cash accounts are read only when the plan needs them, each side from its own store
            // through the shared cache.
            if (PolizaTraspasoCajaPlan.NecesitaCuentas(t))
            {
                // Cada caja su propia cuenta de efectivo.
                cuentaOrigen = CuentasCajaDeTienda(cnn, t.IdTiendaOrigen, cuentas, r).Caja;
                cuentaDestino = CuentasCajaDeTienda(cnn, t.IdTiendaDestino, cuentas, r).Caja;
            }
            var plan = PolizaTraspasoCajaPlan.Planear(t, rsOrigen.IdRazonSocial, rsDestino.IdRazonSocial,
                rc.Rs.NombreDe(rsOrigen.IdRazonSocial), rc.Rs.NombreDe(rsDestino.IdRazonSocial),
                cuentaOrigen, cuentaDestino);
            // A plan that emits nothing is reported as omitted, with the plan's reason.
            if (!plan.Emite)
            {
                r.Renglones.Add(Renglon(plan.NadaQueAsentar ? ResultadoRenglon.Omitido : ResultadoRenglon.Omitido, plan.Motivo, null, t, folio, dia));
                continue;
            }
            var concepto = PolizaTraspasoCajaPlan.Concepto(t) + rc.EnConcepto(rsDestino.IdRazonSocial, dia);
            // With escribir false nothing is written, and the row carries the concept the policy
            // would get.
            if (!escribir) { r.Renglones.Add(Renglon(ResultadoRenglon.PorContabilizar, concepto, null, t, folio, dia)); continue; }
            // The policy is dated by the resolution day and filed under the destination store and
            // company name.
            var id = RegistrarDocumento("Caja", "TraspasoCaja", t.Id, folio, concepto, plan.Partidas, dia, t.IdTiendaDestino, TipoPoliza.Ingreso, "TraspasoCaja", r.IdLote, out var avisoFolio, rsDestino.IdRazonSocial);
            // A null id means registration failed, and the row then shows the folio notice;
            // otherwise the notice tells whether the folio was already in the book.
            r.Renglones.Add(Renglon(id == null ? ResultadoRenglon.Omitido : (PolizaLibro.YaEstaba(avisoFolio) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado), id == null ? avisoFolio : concepto, id, t, folio, dia));
        }
        // For example, three posted transfers on one day for store 5 give a single YaEstaba row
        // with a count of 3 and a "TC" day folio.
        foreach (var (dia, tienda, ids) in ContabilizacionAutomatica.AgruparPorDia(aTotal, x => x.dia, x => x.tienda))
        {
            r.Renglones.Add(new RenglonLote("TraspasoCaja", null, ContabilizacionAutomatica.FolioDia("TC", dia, tienda), dia, 0m, ResultadoRenglon.YaEstaba, $"{ids.Count} traspaso(s) entre cajas ya contabilizado(s).", null, ids.Count, tienda));
        }
    }
}
