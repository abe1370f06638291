/*
 * Posts the wallet top-ups collected in a date range as daily income entries, after probing the
 * schema and returning early when the cash movement table or its origin and payment-form columns
 * are absent. Collected top-ups are read once. Those already marked as posted are only summarized
 * per day and store. Every other one must resolve a payment destination, pass the
 * partial-redemption check and resolve a legal entity before a customer-liability plan is built.
 * Valid plans are grouped by legal entity, then by day and store, and each group goes to
 * RegistrarGrupo with the escribir flag. Wallet balance changes without money only raise a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Contabilidad;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        /// <summary>
        /// r collects result rows and warnings; rc resolves the legal entity of each document and
        /// supplies the folio suffix and concept text for each entity and day.
        /// </summary>
        private static void RecargasMonedero(DateTime desde, DateTime hasta, bool escribir, Resultado r, RazonSocialDeDocumentos rc)
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew("RecargasMonedero");
            // existe requires the cash table plus its origin and payment-form columns; tOk and cOk
            // pick the query variant with store and till columns; mOk requires the wallet movement
            // table with IdVenta; mDev picks the variant with IdDevolucion.
            bool existe, tOk, cOk, mOk, mDev;
            using (var q = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NOT NULL THEN 1 ELSE 0 END AS MC,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_tienda') IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_caja') IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN OBJECT_ID('dbo.MovimientosMonedero','U') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosMonedero','IdVenta') IS NOT NULL THEN 1 ELSE 0 END AS MM,
       CASE WHEN COL_LENGTH('dbo.MovimientosMonedero','IdDevolucion') IS NULL THEN 0 ELSE 1 END AS MD", cnn))
            {
                using var d = q.ExecuteReader();
                if (!d.Read()) return;
                existe = d.GetInt32(0) == 1; tOk = d.GetInt32(1) == 1; cOk = d.GetInt32(2) == 1;
                mOk = d.GetInt32(3) == 1; mDev = d.GetInt32(4) == 1;
            }
            // Without the cash table neither the top-ups nor the uncollected-balance warning are
            // processed, even when the wallet table exists.
            if (!existe) return;

            // Ya marks a movement that is already posted; the payment form, store and till may be
            // null.
            var i = new List<(int IdMov, DateTime Fecha, decimal Monto, int? IdFormaPago, int? IdTienda, int? IdCaja, bool Ya)>();
            using (var cmd = new SqlCommand(Core.Contabilidad.ContabilizacionAutomaticaSql.RecargasMonederoCobradas(tOk, cOk), cnn))
            {
                cmd.Parameters.AddWithValue("@t", "RecargaMonedero");
                Rango(cmd, desde, hasta);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) i.Add((Convert.ToInt32(rd["IdMov"]), Convert.ToDateTime(rd["Fecha"]),
                    Convert.ToDecimal(rd["Monto"]), Int(rd["IdFormaPago"]), Int(rd["IdTienda"]), Int(rd["IdCaja"]),
                    Convert.ToBoolean(rd["Ya"])));
            }

            // Lo que cambió el saldo sin dinero (cortesías y ajustes) no se asienta: solo se avisa.
            if (mOk)
            {
                // Collected amounts are keyed by date without time. For example, if the wallet
                // shows 500 recharged on a day and 300 was collected, 200 counts as uncollected.
                // Differences of 0.005 or less are ignored, and a day where more was collected
                // than recharged adds nothing.
                var cobradasPorDia = i.GroupBy(x => x.Fecha.Date).ToDictionary(g => g.Key, g => g.Sum(x => x.Monto));
                using var cmd = new SqlCommand(Core.Contabilidad.ContabilizacionAutomaticaSql.MonederoSinDinero(mDev), cnn);
                Rango(cmd, desde, hasta);
                using var rd = cmd.ExecuteReader();
                decimal sinCobro = 0m, ajustes = 0m;
                while (rd.Read())
                {
                    var dia = Convert.ToDateTime(rd["Dia"]);
                    // A Dia value that carries a time part never matches a key, so the whole
                    // recharge of that day counts as uncollected.
                    var resto = Convert.ToDecimal(rd["Recargas"]) - (cobradasPorDia.TryGetValue(dia, out var cobrado) ? cobrado : 0m);
                    if (resto > 0.005m) sinCobro += resto;
                    // Adjustments are summed with their sign, whatever the collected total is.
                    ajustes += Convert.ToDecimal(rd["Ajustes"]);
                }
                // The warning runs before the empty check below, so it is issued even when nothing
                // was collected.
                if (sinCobro != 0m || ajustes != 0m)
                    r.Avisos.Add($"Monedero: en el rango hay {sinCobro:N2} de recargas SIN cobro (cortesías) y {ajustes:N2} de ajustes "
                        + "que cambiaron el saldo de los clientes sin dinero. No se asientan solos: capture su póliza a mano contra la cuenta que corresponda (promoción o corrección) y Monedero y vales.");
            }

            if (i.Count == 0) return;

            // Lookups are loaded once per call. metodoPuntos and canjeDe are year readers applied
            // to each movement's year, and cache holds the store accounts across the loop.
            var flags = Cajas.FormasPagoFlags.Catalogo().ToDictionary(f => f.Id, f => f);
            var bancos = PolizaPeriodoService.CuentasBancariasContables(cnn);
            var metodoPuntos = ContabilidadPuntosConfig.Lector();
            var canjeDe = ContabilidadPuntosConfig.LectorCanje();
            var cache = new Dictionary<int, (Core.Contabilidad.CuentasIngresos, string)>();

            var pendientes = new List<(int IdMov, DateTime Fecha, decimal Monto, int? IdTienda)>();
            var planes = new List<(int IdMov, DateTime Fecha, int? IdTienda, int? IdRazonSocial, Core.Contabilidad.PlanPolizaIngresos Plan)>();
            foreach (var x in i)
            {
                var folio = Core.Contabilidad.PolizaPasivoClientePlan.FolioRecarga(x.IdMov);
                // Posted movements skip every check and only feed the summary rows.
                if (x.Ya) { pendientes.Add((x.IdMov, x.Fecha, x.Monto, x.IdTienda)); continue; }

                // A null destination means no payment form could place the money in the till or
                // the bank, so the movement fails with a count of 1.
                var (destino, _, forma, refe, cuenta) = DestinoDe(x.IdFormaPago, flags, bancos, metodoPuntos(x.Fecha.Year));
                if (destino == null)
                {
                    r.Renglones.Add(new RenglonLote("RecargaMonedero", x.IdMov, folio, x.Fecha.Date, x.Monto, ResultadoRenglon.Fallido, "La recarga no tiene forma de pago: no se sabe si entró al cajón o al banco. Capture su póliza a mano.", null, 1, x.IdTienda));
                    continue;
                }
                var canje = MotivoCanjeParcial(destino, canjeDe(x.Fecha.Year));
                if (canje != null)
                {
                    r.Renglones.Add(new RenglonLote("RecargaMonedero", x.IdMov, folio, x.Fecha.Date, x.Monto, ResultadoRenglon.Fallido, canje, null, 1, x.IdTienda));
                    continue;
                }
                var rs = rc.Rs.DeDocumento(x.IdCaja, null, x.IdTienda, x.Fecha);
                // Warnings from entity resolution are added even when it succeeds.
                RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
                if (!rs.Resuelta)
                {
                    r.Renglones.Add(new RenglonLote("RecargaMonedero", x.IdMov, folio, x.Fecha.Date, x.Monto, ResultadoRenglon.Fallido, rs.Error, null, 1, x.IdTienda));
                    continue;
                }
                // Pasivo con el cliente: la recarga es un encargo que la tienda no ha devengado.
                var cuentasR = CuentasIngresosDeTienda(x.IdTienda, cnn, cache);
                var planR = Core.Contabilidad.PolizaPasivoClientePlan.Construir(
                    new Core.Contabilidad.DineroCliente(x.IdMov, x.Fecha, x.IdTienda, x.IdCaja, x.Monto,
                        new Core.Contabilidad.Cobro(destino.Value, x.Monto, forma, refe, cuenta), false),
                    cuentasR.Item1, cuentasR.Item2, "Recargas de monedero");
                // The plan can decline to emit, and its Motivo becomes the failure text.
                if (!planR.Emite) { r.Renglones.Add(new RenglonLote("RecargaMonedero", x.IdMov, folio, x.Fecha.Date, x.Monto, ResultadoRenglon.Fallido, planR.Motivo, null, 1, x.IdTienda)); continue; }
                planes.Add((x.IdMov, x.Fecha, x.IdTienda, rs.IdRazonSocial, planR));
            }

            // One YaEstaba row is added per day and store, with a REC folio, the summed amount and
            // the piece count.
            foreach (var (dia, tienda, piezas) in Core.Contabilidad.ContabilizacionAutomatica.AgruparPorDia(pendientes, static p => p.Fecha, static p => p.IdTienda))
                r.Renglones.Add(new RenglonLote("RecargaMonedero", null, Core.Contabilidad.ContabilizacionAutomatica.FolioDia("REC", dia, tienda), dia,
                    piezas.Sum(static x => x.Monto), ResultadoRenglon.YaEstaba, $"{piezas.Count} recarga(s) de monedero ya contabilizada(s).", null, piezas.Count, tienda));

            // Grouping by legal entity first keeps one day's entry from mixing entities, and the
            // suffix makes folios distinct per entity. Each group sends its summed partidas plus,
            // per movement, its id, folio, amount and serialized partidas. The trailing callback
            // does nothing.
            foreach (var grupo in planes.GroupBy(static p => p.IdRazonSocial))
                foreach (var (dia, tienda, piezas) in Core.Contabilidad.ContabilizacionAutomatica.AgruparPorDia(grupo, static p => p.Fecha, static p => p.IdTienda))
                    RegistrarGrupo(r, escribir, "RecargaMonedero", "Clientes", "RecargasMonederoDia", TipoPoliza.Ingreso,
                        Core.Contabilidad.ContabilizacionAutomatica.FolioDia("REC", dia, tienda) + rc.Sufijo(grupo.Key, dia),
                        $"Recargas de monedero del {dia:dd/MM/yyyy}" + (tienda is int tg ? $", tienda {tg}" : "") + $" ({piezas.Count} recarga(s))" + rc.EnConcepto(grupo.Key, dia),
                        Core.Contabilidad.ContabilizacionAutomatica.Sumar(piezas.Select(static x => x.Plan.Partidas)), dia, tienda,
                        piezas.Select(static x => (x.IdMov, Core.Contabilidad.PolizaPasivoClientePlan.FolioRecarga(x.IdMov), Core.Contabilidad.ContabilizacionAutomatica.Importe(x.Plan.Partidas), Core.Contabilidad.ContabilizacionAutomatica.Serializar(x.Plan.Partidas))).ToList(),
                        () => { }, grupo.Key);

            // Cuentas de ingresos de la tienda y la del monedero de clientes (una lectura por tienda).
            (CuentasIngresos, string) CuentasIngresosDeTienda(int? tienda, SqlConnection c, Dictionary<int, (CuentasIngresos, string)> k)
            {
                // Connection, cache and result are packed into an EstadoMonedero that is passed by
                // ref to CuentasDeIngresos.
                var e = new EstadoMonedero { cnn = c, cache = k, r = r };
                return CuentasDeIngresos(tienda, ref e);
            }
        }
    }
}
