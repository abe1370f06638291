/*
 * Posts loyalty-point movements for a date range as income policies. It first checks that the
 * points table and the sales columns it needs exist, then lists the clients with points in the
 * range and reads their whole point ledger in batches from the capture start date. Each movement
 * in the range is classified and turned into entries. It then becomes one of three things: an
 * already-posted movement summarised per day and store, a failed row, or a pending movement.
 * Pending movements are grouped by razón social, day and store and registered as one policy per
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        // ---------------------------------------------------------- puntos de lealtad

        /// <summary>
        /// Asienta los movimientos de puntos de lealtad del rango, agrupados por día, tienda y
        /// razón social; los ya contabilizados y los inválidos quedan como renglones del lote.
        /// </summary>
        private static void PuntosLealtad(DateTime? inicio, DateTime desde, DateTime hasta,
            bool escribir, Resultado r, RazonSocialDeDocumentos rc)
        {
            // The same open connection serves the schema check, the client query, the batched
            // ledger reads and the per-store account lookups, and is disposed when the method
            // returns.
            using var cnn = SqlConnectionFactory.OpenNew("PuntosLealtad");
            bool tablasOk, activo, conTienda, conCaja;
            using (var ck = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.PuntosClientes','U') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','IdPuntoCliente') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','IdVenta') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','Referencia') IS NOT NULL THEN 1 ELSE 0 END AS PC,
       CASE WHEN COL_LENGTH('dbo.PuntosClientes','Activo') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda') IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END AS C", cnn))
            using (var rd = ck.ExecuteReader())
            {
                if (!rd.Read()) return;
                // The first flag is set only when the table and all three of its key columns
                // exist; if any is missing, the method returns at 41 without adding rows or
                // warnings.
                tablasOk = rd.GetInt32(0) == 1;
                // This flag is passed to ClientesConPuntos and to the ledger context, so it
                // changes the SQL both of them build.
                activo = rd.GetInt32(1) == 1;
                conTienda = rd.GetInt32(2) == 1;
                conCaja = rd.GetInt32(3) == 1;
            }
            if (!tablasOk) return;
            var clientes = new List<int>();
            using (var c = new SqlCommand(ContabilizacionAutomaticaSql.ClientesConPuntos(activo), cnn))
            {
                Rango(c, desde, hasta);
                using (var rd = c.ExecuteReader()) while (rd.Read()) clientes.Add(Convert.ToInt32(rd[0]));
            }
            // With no clients in range the method returns before the start-date check, so a
            // missing start date raises no warning in that case.
            if (clientes.Count == 0) return;
            // Método de los puntos de cada año del rango.
            var metodo = ContabilidadPuntosConfig.Lector();
            bool conPlan = false;
            // The loop stops at the first year whose method is pasivo. For a range spanning three
            // years where only the middle one is pasivo, the third year is never queried.
            for (int año = desde.Year; año <= hasta.Year && !conPlan; año++)
                conPlan = metodo(año) == MetodoPuntos.Pasivo;
            if (inicio == null)
            {
                // Sin fecha de inicio capturada no se asienta nada; con el método pasivo se avisa.
                if (conPlan) r.Avisos.Add("Puntos de lealtad (método «pasivo al otorgar»): no se contabilizan solos hasta capturar su fecha de inicio (botón «Fechas por tipo…»). Mientras tanto, el pasivo con los clientes se captura a mano.");
                return;
            }
            var libro = new List<(MovimientoPuntos, bool)>();
            // Movements are read from the start date, not from desde, so classification sees the
            // earlier history a movement may depend on. Rows outside the requested range are
            // dropped later, in the loop.
            // El libro de puntos de los clientes, leído con el contexto de .ContextosPorFlujo (LibroPuntos de IxriZo.Core).
            var ctx = new ContextoPuntos { activo = activo, conTienda = conTienda, conCaja = conCaja, libro = libro, hasta = hasta, inicio = inicio, metodo = metodo, cnn = cnn, r = r };
            // libro is handed to the context as the same list instance, so the batched reads add
            // their movements straight into it.
            PorLotes(cnn, clientes, ctx.SqlLibro, ctx.LeerMovimiento, ctx.Parametros);
            // ToDictionary throws on a repeated Id, so each movement must appear once in libro.
            // The bool is the posted flag checked at 87.
            var juegos = libro.ToDictionary(x => x.Item1.Id, x => x.Item2);
            // This redemption value is used only as a fallback amount when a movement yields no
            // entries.
            decimal valor = PuntosClientesService.ValorCanje();
            Func<int, decimal> lectorValor = ContabilidadPuntosConfig.LectorCanje();
            var cache = new Dictionary<int, CuentasPuntos>();
            var pasivoDeMes = 0m;   // método pasivo + ajustes: la póliza del mes no puede llevarlos
            var caducados = 0m;     // puntos caducados que no se ligan con ninguna compra
            var yaContabilizados = new List<(int Id, DateTime Fecha, int? Tienda)>();
            var dependientes = new List<(int Id, DateTime Fecha, int? Tienda, int? Nit, IReadOnlyList<PartidaIngreso> Partidas)>();
            foreach (var d in PolizaPuntosLealtadPlan.Clasificar(libro.Select(x => x.Item1)))
            {
                var mov = d.Mov;
                // Classification ran over the full history from the start date; only here are
                // movements outside desde..hasta dropped.
                if (mov.Fecha.Date < desde || mov.Fecha.Date > hasta) continue;
                // Adjustments count toward the warning at 105 only in years whose method is
                // pasivo.
                if (d.Ajuste != 0m && metodo(mov.Fecha.Year) == MetodoPuntos.Pasivo) pasivoDeMes += d.Ajuste;
                // The predicate treats any date on or after the start date as eligible for
                // posting.
                var (partidas, caducado, aviso) = PolizaPuntosLealtadPlan.Construir(d, f => f.Date >= inicio.Value.Date,
                    valor, CuentasDeTienda(d.IdTienda), lectorValor);
                caducados += caducado;
                // A movement with neither entries nor a warning is skipped silently and appears in
                // no row.
                if (partidas.Count == 0 && aviso.Length == 0) continue;
                var folio = PolizaPuntosLealtadPlan.Folio(mov.Id);
                // Without entries, the amount is the absolute point count times the value, floored
                // at zero. For example, -150 points at 0.5 gives 75.00, and a negative value gives
                // 0.
                var importe = partidas.Count > 0 ? ContabilizacionAutomatica.Importe(partidas)
                    : Math.Round(Math.Abs(mov.Puntos) * Math.Max(0m, valor), 2);
                // The posted check comes first, so a posted movement that also carries a warning
                // appears only in the informative summary.
                if (juegos.TryGetValue(mov.Id, out bool posteada) && posteada)
                    yaContabilizados.Add((mov.Id, mov.Fecha, d.IdTienda));
                else if (aviso.Length > 0)
                    r.Renglones.Add(new RenglonLote("PuntosLealtad", mov.Id, folio, mov.Fecha.Date, importe,
                        ResultadoRenglon.Fallido, aviso, null, 1, d.IdTienda));
                else
                {
                    // Razón social de la caja de la venta de los puntos; si no se resuelve, el
                    // movimiento queda inválido.
                    var rs = rc.Rs.DeDocumento(d.IdCaja, null, d.IdTienda, mov.Fecha);
                    // The resolution's warnings are added before Resuelta is checked, so they
                    // appear whether or not the movement fails.
                    RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
                    if (!rs.Resuelta)
                        r.Renglones.Add(new RenglonLote("PuntosLealtad", mov.Id, folio, mov.Fecha.Date, importe,
                            ResultadoRenglon.Fallido, rs.Error, null, 1, d.IdTienda));
                    else
                        dependientes.Add((mov.Id, mov.Fecha, d.IdTienda, rs.IdRazonSocial, partidas));
                }
            }
            // Adjustments with opposite signs can sum to zero, and in that case no warning is
            // raised.
            if (pasivoDeMes != 0m)
                r.Avisos.Add($"Puntos de lealtad: en el rango hay {pasivoDeMes:N0} puntos de AJUSTES (capturados a mano) que cambiaron lo que " +
                    "se les debe a los clientes. No se asientan solos: capture su póliza a mano contra Puntos de lealtad por redimir, al valor de canje.");
            if (caducados != 0m)
                r.Avisos.Add($"Puntos de lealtad: caducaron {caducados:N0} puntos que el libro no puede ligar con ninguna compra (su " +
                    "historia está incompleta). No se asentaron: revise el estado de puntos de esos clientes.");
            // Movimientos ya contabilizados: un renglón informativo por día y tienda.
            foreach (var g in ContabilizacionAutomatica.AgruparPorDia(yaContabilizados, x => x.Fecha, x => x.Tienda))
            r.Renglones.Add(new RenglonLote("PuntosLealtad", null, ContabilizacionAutomatica.FolioDia("PTS", g.Dia, g.TiendaId), g.Dia, 0m,
                ResultadoRenglon.Omitido, $"{g.Items.Count} movimiento(s) de puntos ya contabilizado(s).", null, g.Items.Count, g.TiendaId));
            // Grouping by razón social before day and store yields one policy per razón social,
            // day and store. rc.Sufijo keeps their folios apart.
            foreach (var g in dependientes.GroupBy(x => x.Nit))
            foreach (var d in ContabilizacionAutomatica.AgruparPorDia(g, x => x.Fecha, x => x.Tienda))
            {
                // Sumar merges the entries of every movement in the group into one set for the
                // day's policy.
                var partidas = ContabilizacionAutomatica.Sumar(d.Items.Select(x => x.Partidas));
                var folio = ContabilizacionAutomatica.FolioDia("PTS", d.Dia, d.TiendaId) + rc.Sufijo(g.Key, d.Dia);
                var concepto = $"Puntos de lealtad del {d.Dia:dd/MM/yyyy}" + (d.TiendaId != null ? $", tienda {d.TiendaId}" : "")
                    + $" ({d.Items.Count} movimiento(s))" + rc.EnConcepto(g.Key, d.Dia);
                // Each movement keeps its own folio, amount and serialized entries in the detail,
                // so the group policy can be traced back to its movements.
                var detalle = d.Items.Select(x => (x.Id, PolizaPuntosLealtadPlan.Folio(x.Id), ContabilizacionAutomatica.Importe(x.Partidas),
                    ContabilizacionAutomatica.Serializar(x.Partidas))).ToList();
                // The callback does nothing. g.Key passes the razón social to the registration.
                RegistrarGrupo(r, escribir, "PuntosLealtad", "Clientes", "PuntosLealtadDia", TipoPoliza.Ingreso, folio,
                    concepto, partidas, d.Dia, d.TiendaId, detalle, () => { }, g.Key);
            }

            // Store accounts are cached per store for the whole run. A null store is keyed as 0,
            // so it shares a slot with store id 0.
            CuentasPuntos CuentasDeTienda(int? idTienda)
            {
                int clave = idTienda ?? 0;
                if (!cache.TryGetValue(clave, out var cuentas))
                    cache[clave] = cuentas = LeerCuentasPuntos(cnn, idTienda);
                return cuentas;
            }
            // Las cuentas de puntos de la tienda; los roles sin cuenta se anotan en el resultado (.CuentasYPendientesIva).
            CuentasPuntos LeerCuentasPuntos(SqlConnection c, int? idTienda)
                => CuentasPuntosDeTienda(c, idTienda, new Dictionary<int, CuentasPuntos>(), r);
        }

        /// <summary>Importe cobrado del documento, redondeado a centavos.</summary>
        private static decimal Cobrado(DocumentoIngreso d) => Math.Round(d.Cobros?.Sum(c => c.Importe) ?? 0m, 2);

        private static void Resumir(Resultado r, List<DocumentoIngreso> docs, string tipo, string prefijo,
            ResultadoRenglon resultado, Func<int, string> motivo)
        {
            // One summary row is added per day and store. Its amount is the sum of each document's
            // collected total, counted as 0 when it has no collections and rounded to cents, and
            // motivo receives the document count.
            foreach (var d in ContabilizacionAutomatica.AgruparPorDia(docs, x => x.Fecha, x => x.IdTienda))
                r.Renglones.Add(new RenglonLote(tipo, null, ContabilizacionAutomatica.FolioDia(prefijo, d.Dia, d.TiendaId),
                    d.Dia, d.Items.Sum(Cobrado), resultado, motivo(d.Items.Count), null, d.Items.Count, d.TiendaId));
        }
    }
}
