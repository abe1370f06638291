/*
 * Posts journal entries for stock transfers between stores over a date range, on one shared SQL
 * connection. It first checks which tables and columns the database has. It then reads transfer
 * entries, and shrinkage losses where supported, and flags movements that have no frozen cost and
 * predate the first stored cost snapshot. Each row gets a legal entity resolved for its origin and
 * destination. The planner decides what each row posts. Rows that post are grouped into entries by
 * source, book, entity, folio and date and handed to RegistrarGrupo. Other rows become failed
 * lines or per-day omitted lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// All results, warnings and missing roles go into r. escribir is only forwarded to
    /// RegistrarGrupo, and rc supplies entity resolution plus the entry-number and concept
    /// suffixes.
    /// </summary>
    private static void TraspasosEntreTiendas(DateTime desde, DateTime hasta, bool escribir, Resultado r, RazonSocialDeDocumentos rc)
    {
        // The same open connection is passed to Leer, to the snapshot query and to
        // CuentasTiendaTraspaso, so it must stay open until the final loop ends.
        using var cnn = SqlConnectionFactory.OpenNew("TraspasosEntreTiendas");
        ContabilizacionAutomaticaSql.OpcionesTraspasoAlmacen o;
        // The query returns one row of six 0/1 flags: base tables and keys, cost snapshot columns,
        // store per warehouse, shrinkage columns, returned quantity and reception date. The column
        // order must match the positional constructor arguments below.
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.Transferencias','U') IS NULL OR OBJECT_ID('dbo.movimientos_inventario','U') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NULL
              OR COL_LENGTH('dbo.Transferencias','Folio') IS NULL OR COL_LENGTH('dbo.Transferencias','IdTransferencia') IS NULL
              OR COL_LENGTH('dbo.Transferencias','IdAlmacenOrigen') IS NULL
              OR COL_LENGTH('dbo.Transferencias','IdAlmacenDestino') IS NULL THEN 0 ELSE 1 END AS D,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS CS,
       CASE WHEN OBJECT_ID('dbo.Almacenes','U') IS NULL OR COL_LENGTH('dbo.Almacenes','IdTienda') IS NULL THEN 0 ELSE 1 END AS TA,
       CASE WHEN OBJECT_ID('dbo.DetalleTransferencias','U') IS NULL
              OR COL_LENGTH('dbo.DetalleTransferencias','CantidadMerma') IS NULL
              OR COL_LENGTH('dbo.DetalleTransferencias','IdTransferencia') IS NULL
              OR COL_LENGTH('dbo.DetalleTransferencias','IdArticulo') IS NULL
              OR COL_LENGTH('dbo.Transferencias','Estatus') IS NULL THEN 0 ELSE 1 END AS ME,
       CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','CantidadDevuelta') IS NULL THEN 0 ELSE 1 END AS DV,
       CASE WHEN COL_LENGTH('dbo.Transferencias','FechaRecepcion') IS NULL THEN 0 ELSE 1 END AS FR", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            // A flag counts as true only when the column holds exactly 1.
            bool B(int columna) => rd.GetInt32(columna) == 1;
            // If the probe returns no row, the method ends without adding any warning.
            if (!rd.Read()) return;
            o = new ContabilizacionAutomaticaSql.OpcionesTraspasoAlmacen(B(0), B(1), B(2), B(3), B(4), B(5));
        }
        // Without the base transfer tables there is nothing to read, so the method returns
        // silently.
        if (!o.Disponible) return;
        // Without cost snapshots or a store per warehouse, neither the receiving store nor the
        // value can be known. The method adds one warning and posts nothing.
        if (!o.Costos || !o.TiendaAlmacen)
        {
            r.Avisos.Add(
                "Traspasos entre tiendas: esta base no guarda en el kardex el costo de cada movimiento o la "
                + "tienda de cada almacén, así que no se puede saber qué tienda recibió ni con qué valor. "
                + "Cierre IxriZo y vuelva a entrar (o use Verificar/Reparar tablas) para que se apliquen las "
                + "migraciones; mientras tanto se capturan a mano.");
            return;
        }
        var leidos = new List<(TraspasoAlmacenContable T, long? Mov, bool SinEntrada, bool SinSalida)>();
        // Entry rows are read first, with the loss flag set to false. Leer appends them to leidos.
        Leer(ContabilizacionAutomaticaSql.EntradasDeTraspaso, false, desde, hasta, r, cnn, leidos);
        // Loss rows are read only when the shrinkage columns exist. The SQL variant depends on
        // whether the returned-quantity and reception-date columns exist.
        if (o.Merma)
            Leer(ContabilizacionAutomaticaSql.PerdidasDeTraspaso(o.Devuelta, o.FechaRecepcion), true, desde, hasta, r, cnn, leidos);
        if (leidos.Count == 0) return;

        // Un movimiento sin costo congelado anterior al primer snapshot guardado se marca como tal.
        if (leidos.Any(x => x.Mov.HasValue && !x.T.CostoPromedio.HasValue && !x.T.CostoUltimo.HasValue))
        {
            // This holds the lowest kardex id that has any cost snapshot. It is null when no
            // movement has one.
            long? primerSnap;
            using (var cmd = new SqlCommand("\r\nSELECT MIN(id) FROM dbo.movimientos_inventario WHERE CostoPromedioSnap IS NOT NULL OR CostoUltimoSnap IS NOT NULL", cnn))
            {
                // The query scans the whole movement table without a date filter, which is why it
                // gets a long timeout.
                cmd.CommandTimeout = 300;
                object valor = cmd.ExecuteScalar();
                primerSnap = valor != null && valor != DBNull.Value ? Convert.ToInt64(valor) : null;
            }

            // The loop works by index because the tuples are value copies, so a changed row must
            // be written back to leidos[i].
            for (int i = 0; i < leidos.Count; i++)
            {
                var leido = leidos[i];
                long? mov = leido.Mov;

                if (!mov.HasValue)
                {
                    continue;
                }

                long idMov = mov.GetValueOrDefault();
                decimal? costo = leido.T.CostoPromedio;

                // The last cost is used only when there is no average cost. The row is flagged
                // only when both are missing.
                if (!costo.HasValue)
                {
                    costo = leido.T.CostoUltimo;

                    // For example, with a first snapshot at id 500, a costless movement 420 is
                    // flagged and 600 is not. With no snapshot at all, every costless movement is
                    // flagged.
                    if (!costo.HasValue && (!primerSnap.HasValue || idMov < primerSnap.GetValueOrDefault()))
                    {
                        leido.T = leido.T with { SinCostoCongelado = true };
                        leidos[i] = leido;
                    }
                }
            }
        }

        // This per-store account cache is shared by every CuentasTiendaTraspaso call in this run.
        var cache = new Dictionary<int, (string, string, string, string)>();

        // Each element is one side of one transfer to post, carrying its entity, store, document
        // folio and planned lines.
        var grupos = new List<(string Fuente, string Libro, int? Rs, string Folio, DateTime Fecha, int? Tienda, int Id, (string Documento, IReadOnlyList<PartidaIngreso> Partidas) Detalle)>();
        // These are rows that post nothing, kept only as date and store for the omitted-line
        // summary.
        var sueltos = new List<(DateTime Fecha, int? Tienda)>();
        int sinMovimiento = 0;

        foreach (var leido in leidos)
        {
            var t = leido.T;
            bool sinEntrada = leido.SinEntrada;
            bool sinSalida = leido.SinSalida;
            // The id is capped to fit an int. For example, 3,000,000,000 becomes 2,147,483,647.
            int id = (int)Math.Min(t.Id, int.MaxValue);
            string folio = t.EsPerdida ? PolizaTraspasoAlmacenPlan.FolioPerdida(t.Id) : PolizaTraspasoAlmacenPlan.FolioEntrada(t.Id);

            // A loss flagged SinEntrada, or an entry flagged with both flags, produces no entry.
            // It is counted under the origin store for a loss and under the destination store for
            // an entry.
            if (sinEntrada && (t.EsPerdida || sinSalida))
            {
                sueltos.Add((t.Fecha.Date, t.EsPerdida ? t.IdTiendaOrigen : t.IdTiendaDestino));
                continue;
            }

            // Both sides are resolved and warned about even for losses, although a loss only fails
            // on the origin side.
            ResolucionRazonSocial origen = rc.Rs.DeDocumento(null, t.IdAlmacenOrigen, t.IdTiendaOrigen, t.Fecha);
            ResolucionRazonSocial destino = rc.Rs.DeDocumento(null, t.IdAlmacenDestino, t.IdTiendaDestino, t.Fecha);
            RazonSocialDeDocumentos.Avisar(r.Avisos, origen);
            RazonSocialDeDocumentos.Avisar(r.Avisos, destino);

            string error;
            if (!t.EsPerdida)
            {
                error = origen.Error ?? destino.Error;
            }
            else
            {
                error = origen.Error;
            }

            // An unresolved entity gives a failed line with amount 0 and one document, under the
            // same store the omitted case would use.
            if (error != null)
            {
                r.Renglones.Add(new RenglonLote(
                    t.EsPerdida ? "PerdidaTraspaso" : "TraspasoAlmacen",
                    id,
                    folio,
                    t.Fecha.Date,
                    0m,
                    ResultadoRenglon.Fallido,
                    error,
                    null,
                    1,
                    t.EsPerdida ? t.IdTiendaOrigen : t.IdTiendaDestino));
                continue;
            }

            CuentasTraspasoAlmacen cuentas = null;
            // Accounts are looked up only when the planner asks for them for this pair of
            // entities.
            if (PolizaTraspasoAlmacenPlan.NecesitaCuentas(t, origen.IdRazonSocial, destino.IdRazonSocial))
            {
                (string, string, string, string) cuentasOrigen = CuentasTiendaTraspaso(t.IdTiendaOrigen, cnn, r, cache);
                (string, string, string, string) cuentasDestino = CuentasTiendaTraspaso(t.IdTiendaDestino, cnn, r, cache);
                // Item1 comes from each store's own side and Item2 from the origin only. Item3
                // prefers the origin, falling back to the destination, and Item4 prefers the
                // destination, falling back to the origin.
                cuentas = new CuentasTraspasoAlmacen(cuentasOrigen.Item1, cuentasDestino.Item1, cuentasOrigen.Item2, cuentasOrigen.Item3 ?? cuentasDestino.Item3, cuentasDestino.Item4 ?? cuentasOrigen.Item4);
            }

            PlanPolizaTraspasoAlmacen plan = PolizaTraspasoAlmacenPlan.Planear(t, origen.IdRazonSocial, destino.IdRazonSocial, cuentas);

            if (!plan.Emite)
            {
                // Rows that move nothing are only counted, for the warning after the loop.
                if (plan.NadaQueAsentar)
                {
                    sinMovimiento++;
                }
                else
                {
                    // Missing roles are found by substring in the planner's reason. A
                    // related-parties reason adds both the debtor and the creditor role.
                    if (plan.Motivo.Contains("INVENTARIOS"))
                    {
                        r.RolesFaltantes.Add("INVENTARIOS");
                    }
                    if (plan.Motivo.Contains("MERMAS"))
                    {
                        r.RolesFaltantes.Add("MERMAS");
                    }
                    if (plan.Motivo.Contains("PARTES_RELACIONADAS"))
                    {
                        r.RolesFaltantes.Add("DEUDORES_PARTES_RELACIONADAS");
                        r.RolesFaltantes.Add("ACREEDORES_PARTES_RELACIONADAS");
                    }
                    r.Renglones.Add(new RenglonLote(
                        t.EsPerdida ? "PerdidaTraspaso" : "TraspasoAlmacen",
                        id,
                        folio,
                        t.Fecha.Date,
                        0m,
                        ResultadoRenglon.Fallido,
                        plan.Motivo,
                        null,
                        1,
                        t.EsPerdida ? t.IdTiendaOrigen : t.IdTiendaDestino));
                }
            }
            else if (t.EsPerdida)
            {
                // A loss posts only the origin book, under the origin store and entity.
                grupos.Add(("PerdidaTraspaso", "PerdidaTraspaso", origen.IdRazonSocial, t.Folio, t.Fecha.Date, t.IdTiendaOrigen, id, (folio, plan.LibroOrigen)));
            }
            else
            {
                // An entry can give up to two entries: the destination half unless SinEntrada, and
                // the origin half unless SinSalida, each only when it has lines.
                if (!sinEntrada && plan.LibroDestino.Count > 0)
                {
                    grupos.Add(("TraspasoAlmacen", "TraspasoAlmacen", destino.IdRazonSocial, t.Folio, t.Fecha.Date, t.IdTiendaDestino, id, (folio, plan.LibroDestino)));
                }

                if (!sinSalida && plan.LibroOrigen.Count > 0)
                {
                    grupos.Add(("TraspasoAlmacenOrigen", "TraspasoAlmacenOrigen", origen.IdRazonSocial, t.Folio, t.Fecha.Date, t.IdTiendaOrigen, id, (folio, plan.LibroOrigen)));
                }

                // With SinEntrada set and no origin lines, the row still produces nothing, so it
                // is reported as omitted.
                if (sinEntrada && plan.LibroOrigen.Count == 0)
                {
                    sueltos.Add((t.Fecha.Date, t.IdTiendaDestino));
                }
            }
        }

        if (sinMovimiento > 0)
        {
            r.Avisos.Add($"Traspasos entre tiendas: {sinMovimiento} renglón(es) no mueven nada en el libro (la misma tienda, la misma cuenta de " + "Inventarios, sin costo en el almacén de origen o sin cantidad).");
        }

        // Omitted rows are grouped by day and store into one line each, ordered by date. Three
        // rows from one store on one day give one line with count 3.
        foreach (var dia in sueltos
            .GroupBy(x => (x.Fecha, x.Tienda))
            .OrderBy(g => g.Key.Fecha))
        {
            r.Renglones.Add(new RenglonLote(
                "TraspasoAlmacen",
                null,
                ContabilizacionAutomatica.FolioDia("TRA", dia.Key.Fecha, dia.Key.Tienda),
                dia.Key.Fecha,
                0m,
                ResultadoRenglon.Omitido,
                $"{dia.Count()} renglón(es) de traspaso entre tiendas ya contabilizado(s).",
                null,
                dia.Count(),
                dia.Key.Tienda));
        }

        // Tienda and Id are not in the key, so transfers sharing source, book, entity, folio and
        // date are summed into one entry. The order is by date, then folio and source compared
        // ordinally.
        foreach (var grupo in grupos
            .GroupBy(x => (x.Fuente, x.Libro, x.Rs, x.Folio, x.Fecha))
            .OrderBy(g => g.Key.Fecha)
            .ThenBy(g => g.Key.Folio, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Fuente, StringComparer.Ordinal))
        {
            var key = grupo.Key;
            IReadOnlyList<PartidaIngreso> partidas = ContabilizacionAutomatica.Sumar(grupo.Select(x => x.Detalle.Partidas));
            // The store of a merged group is taken from its first element.
            int? tienda = grupo.First().Tienda;
            string prefijo = key.Fuente == "PerdidaTraspaso" ? "TRP" : key.Fuente == "TraspasoAlmacenOrigen" ? "TRO" : "TRA";
            // The entry number is the source prefix, the folio cut to 30 characters and the date
            // as yyyyMMdd, followed by the entity suffix.
            string poliza = $"{prefijo}-{Recortar(key.Folio, 30)}-{key.Fecha:yyyyMMdd}" + rc.Sufijo(key.Rs, key.Fecha);

            string concepto = PolizaTraspasoAlmacenPlan.Concepto(key.Folio, key.Fecha, key.Fuente == "PerdidaTraspaso") + ((key.Fuente == "TraspasoAlmacenOrigen") ? " (la mitad de la tienda que envía)" : "") + rc.EnConcepto(key.Rs, key.Fecha);

            // Each transfer in the group is kept as its own document, with its id, folio, amount
            // and serialized lines.
            List<(int, string, decimal, string)> documentos = grupo
                .Select(x => (x.Id, x.Detalle.Documento, ContabilizacionAutomatica.Importe(x.Detalle.Partidas), ContabilizacionAutomatica.Serializar(x.Detalle.Partidas)))
                .ToList();
            // The empty delegate means no extra step runs after registration.
            RegistrarGrupo(r, escribir, key.Fuente, "Inventario", key.Libro, TipoPoliza.Diario, poliza, concepto, partidas, key.Fecha, tienda, documentos, delegate { }, key.Rs);
        }
    }
}
