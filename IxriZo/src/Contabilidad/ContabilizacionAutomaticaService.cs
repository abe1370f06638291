/*
 * Builds egreso vouchers for supplier credits dated in a range: returns, cancelled returns,
 * rebates and supplier credit notes. Both kinds are read on one open connection with queries
 * chosen by the options probe. Then the purchases they touch, their fiscal lines, their other
 * credits and their payments are loaded, and each purchase's timeline is walked to get each
 * credit's effect on pending VAT. Each credit becomes a row in `r.Renglones` or a group passed to
 * RegistrarGrupo. A shared context and cache supply accounts, purchase motives and the voucher's
 * store.
 */
using IxriZo.Cajas;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// `desde` and `hasta` bound the credits read through Rango, `inicio` limits the other credits
    /// loaded per purchase, and `escribir` is only passed through to RegistrarGrupo.
    /// </summary>
    private static void CreditosDeProveedores(DateTime desde, DateTime hasta, DateTime inicio,
        bool escribir, Resultado r, RazonSocialDeDocumentos rc)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var opciones = CreditosProveedorContables.Sondear(cnn, null);
        // If the probe reports neither Libro nor Notas, nothing is read and no rows are added.
        if (!opciones.Libro && !opciones.Notas) return;

        var rebajas = new List<(long Id, string Proveedor, int IdCompra, DateTime Fecha, bool Cancelacion,
            bool Rebaja, decimal Monto, DesgloseCredito? Desglose, bool Ya, CanalCreditoProveedor? Canal, int? IdFormaPagoReintegro)>();

        // An empty SQL string means the options exclude this kind of credit, so the query is
        // skipped and `rebajas` stays empty.
        string sqlDevoluciones = PolizaCreditoProveedorSql.Devoluciones(opciones);
        if (sqlDevoluciones.Length > 0) using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sqlDevoluciones, cnn))
        {
            // The same three tag strings are used below as the origin of each row, chosen per
            // credit.
            cmd.Parameters.AddWithValue("@tD", "DevolucionProveedor");
            cmd.Parameters.AddWithValue("@tC", "CancelacionDevolucionProveedor");
            cmd.Parameters.AddWithValue("@tR", "RebajaProveedor");
            Rango(cmd, desde, hasta);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // A null ImporteBase means the credit has no fiscal breakdown, and ImporteIva and
                // ImporteIeps are then not read.
                decimal? baseFiscal = dr["ImporteBase"] == DBNull.Value ? null : Convert.ToDecimal(dr["ImporteBase"]);
                string concepto = dr["Concepto"]?.ToString()?.Trim() ?? "";
                bool esRebaja = PolizaCreditoProveedorSql.EsRebaja(concepto);
                // Only non-rebates carry a channel; a rebate's channel is null.
                CanalCreditoProveedor? canal = !esRebaja
                    ? CreditoDevolucionProveedor.CanalDeLetra(dr["CanalCredito"]?.ToString()) : null;
                int? deCuenta = dr["IdFormaPagoReintegro"] == DBNull.Value
                    ? (int?)null : Convert.ToInt32(dr["IdFormaPagoReintegro"]);
                // Cancelacion is true only when the trimmed concept equals "CancelacionDevolucion"
                // exactly.
                rebajas.Add((
                    Convert.ToInt64(dr["Id"]),
                    dr["Proveedor"]?.ToString() ?? "",
                    Convert.ToInt32(dr["IdCompra"]),
                    Convert.ToDateTime(dr["Fecha"]),
                    concepto == "CancelacionDevolucion",
                    esRebaja,
                    Convert.ToDecimal(dr["Monto"]),
                    baseFiscal is null ? (DesgloseCredito?)null :
                        new DesgloseCredito(baseFiscal.Value, Convert.ToDecimal(dr["ImporteIva"]),
                            Convert.ToDecimal(dr["ImporteIeps"])),
                    Convert.ToBoolean(dr["Ya"]), canal, deCuenta));
            }
        }

        var notas = new List<(long Id, string Proveedor, string Folio, DateTime Fecha, decimal Importe,
            DesgloseCredito? Desglose, bool Ya)>();
        string sqlN = PolizaCreditoProveedorSql.Notas(opciones);
        if (sqlN.Length > 0) using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sqlN, cnn))
        {
            cmd.Parameters.AddWithValue("@tN", "NotaCreditoProveedor");
            Rango(cmd, desde, hasta);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                decimal importe = Convert.ToDecimal(dr["Importe"]);
                // A null Subtotal leaves the note without a breakdown; with a subtotal, a null Iva
                // or Ieps counts as 0.
                decimal? subtotal = dr["Subtotal"] == DBNull.Value ? null : Convert.ToDecimal(dr["Subtotal"]);
                notas.Add((
                    Convert.ToInt64(dr["Id"]),
                    dr["Proveedor"]?.ToString() ?? "",
                    dr["Folio"]?.ToString() ?? "",
                    Convert.ToDateTime(dr["Fecha"]),
                    importe,
                    subtotal is null ? null : DesgloseCreditoProveedor.DeNota(importe, subtotal.Value,
                        dr["Iva"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Iva"]),
                        dr["Ieps"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Ieps"])),
                    Convert.ToBoolean(dr["Ya"])));
            }
        }
        // With no credits of either kind there is nothing to post, and the lookups below are
        // skipped.
        if (rebajas.Count == 0 && notas.Count == 0) return;

        // Las compras a las que se aplica alguno de los créditos, y los créditos de esas compras
        var apsNotas = CreditosProveedorContables.AplicacionesDeNotas(cnn, null, notas.Select(n => n.Id));
        // Purchase ids come from the returns plus every purchase a note is applied to,
        // deduplicated, so each purchase is loaded once.
        var idsCompra = rebajas.Select(d => d.IdCompra)
            .Concat(apsNotas.Values.SelectMany(l => l.Select(a => a.IdCompra))).Distinct().ToList();
        var porId = CreditosProveedorContables.Compras(cnn, null, idsCompra);
        var lineas = CreditosProveedorContables.Lineas(cnn, null, opciones, idsCompra);
        var creditos = CreditosProveedorContables.CreditosDeCompras(cnn, null, opciones, idsCompra, inicio);
        // Class 1 credits found on those purchases whose applications were not loaded yet are
        // fetched one id at a time and merged into `apsNotas`. This lets the breakdowns and
        // timelines see every note applied to the purchases.
        foreach (var id in creditos.Where(x => x.Clase == 1).Select(x => x.Id).Distinct()
            .Where(n => !apsNotas.ContainsKey(n)).ToList())
            foreach (var ap in CreditosProveedorContables.AplicacionesDeNotas(cnn, null, new[] { id }))
                apsNotas[ap.Key] = ap.Value;
        var pagos = CreditosProveedorContables.Pagos(cnn, null, idsCompra);
        var desgloses = CreditosProveedorContables.Desgloses(creditos, apsNotas, lineas);
        // El efecto de cada crédito sobre el IVA pendiente de su compra, recorriendo la línea de tiempo
        // de la compra
        var efectos = new Dictionary<(int IdCompra, long IdEvento), EfectoIvaCompra>();
        // Purchases missing from `porId` produce no effects, so their credits look up a default
        // effect below.
        foreach (int idCompra in idsCompra)
            if (porId.TryGetValue(idCompra, out var compraDeIva))
                foreach (var efecto in IvaPendienteCompra.Recorrer(compraDeIva.IvaPendiente, compraDeIva.Total,
                    CreditosProveedorContables.Eventos(idCompra, pagos, creditos, desgloses, null)))
                    efectos[(idCompra, efecto.Id)] = efecto;

        var inicioCompras = FechasInicioContables.Leer("COMPRAS_PAGOS");
        // La cuenta de cada compra es invariante entre sus créditos
        var cache = new Dictionary<int, CuentasCreditoProveedor>();
        // Las cuentas, el motivo de cada compra y la razón social de la póliza salen del contexto
        // de los créditos de proveedor.
        var ctx = new ContextoCreditosProveedor { cache = cache, cnn = cnn, r = r, inicioCompras = inicioCompras, rc = rc };
        // Thin local aliases over the shared context, so the loops below read in terms of what
        // they ask for.
        CuentasCreditoProveedor ModoIva(int? tienda) => ctx.Cuentas(tienda);
        void IndicarFaltanCuentas(string motivo) => ctx.RolesDelMotivo(motivo);
        string CuentasDeLineaDeCompra(CreditosProveedorContables.CompraCredito c, int idCompra) => ctx.MotivoCompra(c, idCompra);
        int? SucursalDePoliza(int idCompra, int? tienda, DateTime fecha, string tipo, int? idDoc, string folio, decimal importe) =>
            ctx.RazonSocial(idCompra, tienda, fecha, tipo, idDoc, folio, importe);

        foreach (var dr in rebajas)
        {
            // Rebaja is tested before Cancelacion in every such ternary, so a rebate flag always
            // wins.
            string origen = dr.Rebaja ? "RebajaProveedor" : dr.Cancelacion ? "CancelacionDevolucionProveedor" : "DevolucionProveedor";
            string folio = dr.Rebaja ? PolizaCreditoProveedorPlan.FolioRebaja(dr.Id)
                : dr.Cancelacion ? PolizaCreditoProveedorPlan.FolioCancelacion(dr.Id)
                : PolizaCreditoProveedorPlan.FolioDevolucion(dr.Id);
            // RenglonLote takes an int reference, so ids outside 1..int.MaxValue are recorded with
            // a null reference; for example, id 0 gives null.
            int? idRef = dr.Id is > 0 and <= int.MaxValue ? (int)dr.Id : null;

            if (dr.Ya)
            {
                r.Renglones.Add(new RenglonLote(origen, idRef, folio, dr.Fecha.Date, dr.Monto,
                    ResultadoRenglon.Omitido, "Ya contabilizada."));
                continue;
            }

            porId.TryGetValue(dr.IdCompra, out var compra);
            // A non-null string is the reason the purchase can't be posted. The row is Fallido
            // only when the purchase was not found; a cancelled or otherwise blocked purchase is
            // Omitido.
            string cuentasCompra = CuentasDeLineaDeCompra(compra, dr.IdCompra);
            if (cuentasCompra is not null)
            {
                r.Renglones.Add(new RenglonLote(origen, idRef, folio, dr.Fecha.Date, dr.Monto,
                    compra?.Cancelada == true ? ResultadoRenglon.Omitido
                        : compra is null ? ResultadoRenglon.Fallido : ResultadoRenglon.Omitido,
                    cuentasCompra, IdTienda: compra?.IdTienda));
                continue;
            }

            // The breakdown key uses class 0 for returns and rebates; a missing breakdown or
            // effect stays at its default.
            desgloses.TryGetValue((0, dr.Id, dr.IdCompra), out var desgloseId);
            efectos.TryGetValue((dr.IdCompra, CreditosProveedorContables.IdEvento(0, dr.Id)), out var efecto);
            // A refund target is built only when the channel is FormaPago and a payment form id
            // exists, with an empty name as the fallback.
            var reintegro = dr.Canal == CanalCreditoProveedor.FormaPago && dr.IdFormaPagoReintegro is int idForma
                ? new ReintegroCreditoProveedor(ComprasPagosContables.DestinoDe(idForma), FormasPagoFlags.NombreDe(idForma, string.Empty))
                : null;
            // Each return or rebate is planned as a single part against its own purchase, using
            // the account modes of that purchase's store.
            var res = PolizaCreditoProveedorPlan.Construir(new CreditoProveedorContable(dr.Rebaja ?
                ClaseCreditoProveedor.Rebaja : dr.Cancelacion ? ClaseCreditoProveedor.CancelacionDevolucion : ClaseCreditoProveedor.Devolucion,
                dr.Id, folio, dr.Fecha, dr.Proveedor, new[] { new ParteCreditoCompra(
                    dr.IdCompra, compra.Folio, desgloseId, efecto, compra.CuentaPendiente) }, null, dr.Canal, reintegro), ModoIva(compra.IdTienda));
            // When the plan can't be emitted, its reason is handed to the context as missing
            // account roles and the row fails.
            if (!res.Emite)
            {
                IndicarFaltanCuentas(res.Motivo);
                r.Renglones.Add(new RenglonLote(origen, idRef, folio, dr.Fecha.Date, dr.Monto, ResultadoRenglon.Fallido, res.Motivo, IdTienda: compra.IdTienda));
                continue;
            }

            // The total is summed from the planned entries and used both for store resolution and
            // in the stored JSON line.
            decimal total = ContabilizacionAutomatica.Importe(res.Partidas);
            int? sucursal = SucursalDePoliza(dr.IdCompra, compra.IdTienda, dr.Fecha, origen, idRef, folio, total);
            // int.MinValue from the store resolver means stop here; this method adds no row of its
            // own in that case.
            if (sucursal == int.MinValue) continue;
            // The concept joins a prefix per class, the supplier, the purchase folio and the date
            // as dd/MM/yyyy, plus the store text from `rc`.
            string concepto = ContabilizacionAutomatica.Concepto(dr.Rebaja ? "Descuento o bonificación del proveedor "
                : dr.Cancelacion ? "Cancelación de devolución al proveedor " : "Devolución de mercancía al proveedor ",
                dr.Proveedor, $", compra {compra.Folio} ({dr.Fecha:dd/MM/yyyy})" + rc.EnConcepto(sucursal, dr.Fecha.Date));
            var lineaCredito = new List<(int IdProveedor, string Folio, decimal Total, string Json)>
                { ((int)dr.Id, folio, total, ContabilizacionAutomatica.Serializar(res.Partidas)) };
            // The voucher folio gets the store suffix for that date, and the callback does
            // nothing.
            RegistrarGrupo(r, escribir, origen, "Proveedores",
                dr.Rebaja ? "RebajaProveedor" : dr.Cancelacion ? "CancelacionDevolucionProveedor"
                    : "DevolucionProveedor",
                TipoPoliza.Egreso, folio + rc.Sufijo(sucursal, dr.Fecha.Date), concepto, res.Partidas, dr.Fecha.Date, compra.IdTienda, lineaCredito, () => { }, sucursal);
        }

        // Both are overwritten by each RepartirNota call through its out parameters.
        DesgloseCredito? desgloseNota = null;
        string motivoRepartoNota = null;
        foreach (var dn in notas)
        {
            int? idRef = dn.Id is > 0 and <= int.MaxValue ? (int)dn.Id : null;
            if (dn.Ya)
            {
                r.Renglones.Add(new RenglonLote("NotaCreditoProveedor", idRef, dn.Folio, dn.Fecha.Date, dn.Importe,
                    ResultadoRenglon.Omitido, "Ya contabilizada."));
                continue;
            }
            // A note with no applications is split over an empty list.
            var aps = apsNotas.TryGetValue(dn.Id, out var l) ? l : new List<(int, decimal)>();
            // A purchase with no fiscal lines is given an empty sequence instead of a missing key.
            var res = PolizaCreditoProveedorPlan.RepartirNota(dn.Importe, dn.Desglose, aps, idc => lineas.TryGetValue(idc, out var ls)
                ? ls : (IEnumerable<LineaFiscalCompra>)Array.Empty<LineaFiscalCompra>(),
                out desgloseNota, out motivoRepartoNota);
            // A non-empty split reason means the note could not be spread over its purchases, so
            // it fails without a voucher.
            if (motivoRepartoNota.Length > 0)
            {
                r.Renglones.Add(new RenglonLote("NotaCreditoProveedor", idRef, dn.Folio, dn.Fecha.Date, dn.Importe,
                    ResultadoRenglon.Fallido, motivoRepartoNota));
                continue;
            }

            string motivoCuentaNota = null!;
            int? sucursalNota = null;
            var nota = new List<ParteCreditoCompra>();
            // The first purchase share that can't be posted stops the loop, and the whole note is
            // then skipped with that reason.
            foreach (var (idc, parte) in res)
            {
                porId.TryGetValue(idc, out var c);
                string motivo = CuentasDeLineaDeCompra(c, idc);
                if (motivo is not null) { motivoCuentaNota = motivo; break; }
                // Only the first purchase's store is kept; it selects the account mode and is
                // passed to RegistrarGrupo as the note's store.
                sucursalNota ??= c.IdTienda;
                // Notes use event class 1 when looking up their effect on each purchase's pending
                // VAT.
                efectos.TryGetValue((idc, CreditosProveedorContables.IdEvento(1, dn.Id)), out var efNota);
                nota.Add(new ParteCreditoCompra(idc, c.Folio, parte, efNota, c.CuentaPendiente));
            }
            if (motivoCuentaNota is not null)
            {
                r.Renglones.Add(new RenglonLote("NotaCreditoProveedor", idRef, dn.Folio, dn.Fecha.Date, dn.Importe,
                    ResultadoRenglon.Omitido, motivoCuentaNota));
                continue;
            }
            // The note is planned as a Bonificacion with one part per purchase and the breakdown
            // produced by the split.
            var nres = PolizaCreditoProveedorPlan.Construir(new CreditoProveedorContable(ClaseCreditoProveedor.Bonificacion,
                dn.Id, dn.Folio, dn.Fecha, dn.Proveedor, nota, desgloseNota,
                null, null), ModoIva(sucursalNota));
            if (!nres.Emite)
            {
                IndicarFaltanCuentas(nres.Motivo);
                r.Renglones.Add(new RenglonLote("NotaCreditoProveedor", idRef, dn.Folio, dn.Fecha.Date, dn.Importe,
                    ResultadoRenglon.Fallido, nres.Motivo, IdTienda: sucursalNota));
                continue;
            }

            decimal total = ContabilizacionAutomatica.Importe(nres.Partidas);
            // Una póliza no carga dos tiendas: se le asigna la de la primera compra afectada
            int? idTiendaNota;
            // With at least one part, the store comes from the first purchase. Otherwise, if the
            // company splits by store on that date, the principal store is used; if not, the store
            // is null.
            if (nota.Count > 0) idTiendaNota = SucursalDePoliza(nota[0].IdCompra, sucursalNota, dn.Fecha,
                "NotaCreditoProveedor", idRef, dn.Folio, total);
            else if (rc.Rs.Separa(dn.Fecha)) idTiendaNota = rc.Rs.Principal;
            else idTiendaNota = null;
            // The same int.MinValue sentinel drops the note without a row here.
            if (idTiendaNota == int.MinValue) continue;
            string concepto = $"Nota de crédito {dn.Folio} de {dn.Proveedor} ({dn.Fecha:dd/MM/yyyy})"
                + rc.EnConcepto(idTiendaNota, dn.Fecha.Date);
            var lineaNota = new List<(int IdProveedor, string Folio, decimal Total, string Json)>
                { ((int)dn.Id, dn.Folio, total, ContabilizacionAutomatica.Serializar(nres.Partidas)) };
            // Both the first purchase's store and the resolved voucher store are passed, since
            // they can differ.
            RegistrarGrupo(r, escribir, "NotaCreditoProveedor", "Proveedores",
                "NotaCreditoProveedor", TipoPoliza.Egreso, dn.Folio + rc.Sufijo(idTiendaNota, dn.Fecha.Date), concepto, nres.Partidas,
                dn.Fecha.Date, sucursalNota, lineaNota, () => { }, idTiendaNota);
        }
    }
}
