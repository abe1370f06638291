/*
 * Turns the inventory kardex movements in a date range into one journal entry per legal entity,
 * day and warehouse, and reports every movement it cannot post. It first probes the schema. If the
 * probe gives no row or the kardex is unavailable, it returns without reporting anything; if costs
 * are not stored, it returns with a warning. It then reads each movement with its already-posted
 * flag and builds a per-movement plan from the store's inventory accounts. Each movement that can
 * post gets its legal entity resolved, and those that resolve are grouped and summed. Each group
 * goes to RegistrarGrupo, while already-posted, cost-less, unresolved and netted-out movements
 * become report rows or warnings on `r`.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Dapper;
using IxriZo.Core.Contabilidad;
using static IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        // Mermas y diferencias de inventario (o, con `apertura`, existencia inicial y cargas masivas): se toman
        // los movimientos del kardex con su costo guardado y se asientan en una póliza de diario por día,
        // almacén y razón social. Lo ya contabilizado, lo que no tiene costo y lo que no tiene cuenta se reporta.
        private static void MermasYDiferencias(DateTime desde, DateTime hasta, bool escribir, Resultado r,
            RazonSocialDeDocumentos rc, bool apertura = false)
        {
            // `clase` is both the `@t` query parameter and the class written on every report row,
            // so posted and reported rows share the same key.
            var clase = apertura ? "AperturaInventario" : "MovimientoInventario";
            var etiqueta = apertura ? "Existencia inicial y carga masiva de inventario" : "Mermas y diferencias de inventario";

            // One connection serves the schema probe, the movement read, the minimum-id query and,
            // through CuentasPara, the account lookups, and it lives until the method ends.
            using var cnn = SqlConnectionFactory.OpenNew("MermasYDiferencias");

            // Seis banderas: qué tablas y columnas del kardex existen en esta base.
            const string capacidad = """
SELECT CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NULL THEN 0 ELSE 1 END AS MI,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS CS,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','observaciones') IS NULL THEN 0 ELSE 1 END AS OB,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL THEN 0 ELSE 1 END AS FO,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_tienda') IS NULL THEN 0 ELSE 1 END AS TK,
       CASE WHEN OBJECT_ID('dbo.Almacenes','U') IS NULL OR COL_LENGTH('dbo.Almacenes','IdTienda') IS NULL THEN 0 ELSE 1 END AS TA
""";
            // `opciones` is only assigned after a row is read; when no row comes back the method
            // returns first, so it is never used unassigned.
            OpcionesInventario opciones;
            using (var cap = new SqlCommand(capacidad, cnn))
            using (var rd = cap.ExecuteReader())
            {
                // Flags are read by ordinal in the SELECT's column order (MI, CS, OB, FO, TK, TA),
                // so reordering the query's columns would shuffle the options passed to
                // OpcionesInventario.
                bool B(int f) => rd.GetInt32(f) == 1;
                if (!rd.Read()) return;
                opciones = new OpcionesInventario(B(0), B(1), B(2), B(3), B(4), B(5));
            }
            if (!opciones.Disponible) return;
            // Sin costo en el kardex no hay con qué valuar: se avisa.
            if (!opciones.Costos)
            {
                r.Avisos.Add(etiqueta + ": esta base no guarda en el kardex el costo de cada movimiento, " +
                             "así que no hay con qué valuarlos. Cierre IxriZo y vuelva a entrar (o use " +
                             "Verificar/Reparar tablas) para que se apliquen las migraciones; mientras tanto " +
                             "se capturan a mano.");
                return;
            }

            // Uno por movimiento; se agrupan después.
            var lote = new List<(MovimientoInventarioContable Mov, bool Asentado)>();
            // The SQL text is built from the detected columns and from `apertura`; Rango adds the
            // date bounds as parameters on the same command.
            using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.MovimientosInventario(opciones, apertura), cnn))
            {
                cmd.Parameters.AddWithValue("@t", clase);
                Rango(cmd, desde, hasta);

                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Only the first character of Tipo is kept, and a null or empty Tipo becomes a
                    // space.
                    var t = rd["Tipo"]?.ToString() ?? "";
                    var mov = new MovimientoInventarioContable(
                        Convert.ToInt64(rd["Id"]), Convert.ToDateTime(rd["Fecha"]), Convert.ToInt32(rd["IdAlmacen"]),
                        Int(rd["IdTienda"]), t.Length > 0 ? t[0] : ' ',
                        rd["Origen"] == DBNull.Value ? null : rd["Origen"].ToString(), Convert.ToDecimal(rd["Cantidad"]),
                        D(rd["CostoPromedio"]), D(rd["CostoUltimo"]),
                        rd["Folio"] == DBNull.Value ? null : rd["Folio"].ToString(), false);

                    // `Ya` marks a movement already posted; such movements are still loaded so
                    // they can be counted in the YaEstaba rows.
                    lote.Add((mov, Convert.ToBoolean(rd["Ya"])));
                }
            }
            if (lote.Count == 0) return;

            // Los movimientos sin ningún costo y anteriores al primero que lo guardó quedan marcados como
            // SinCostoCongelado; el plan decide con eso el motivo de esos renglones.
            if (lote.Any(x => !x.Asentado && !x.Mov.CostoPromedio.HasValue && !x.Mov.CostoUltimo.HasValue))
            {
                // `despliegue` is the lowest kardex id with any stored cost across the whole
                // table, not only the range, hence the longer timeout; null means no row ever
                // stored a cost. For example, with `despliegue` at 500, a cost-less movement 480
                // is marked while a cost-less movement 520 is not; with null, every cost-less one
                // is marked.
                long? despliegue;
                using (var min = new SqlCommand("""
SELECT MIN(id) FROM dbo.movimientos_inventario WHERE CostoPromedioSnap IS NOT NULL OR CostoUltimoSnap IS NOT NULL
""", cnn) { CommandTimeout = 300 })
                {
                    var valor = min.ExecuteScalar();
                    despliegue = valor != null && valor != DBNull.Value ? Convert.ToInt64(valor) : null;
                }
                for (var i = 0; i < lote.Count; i++)
                {
                    // Tuples in the list are replaced whole, and the record is copied with `with`,
                    // because the movement is not changed in place.
                    var (m, asentado) = lote[i];
                    if (!m.CostoPromedio.HasValue && !m.CostoUltimo.HasValue &&
                        (!despliegue.HasValue || m.Id < despliegue.Value))
                        lote[i] = (m with { SinCostoCongelado = true }, asentado);
                }
            }

            var cache = new Dictionary<int, CuentasInventario>();
            var sellosNormales = MermasNormalesConfig.SellosNormales();
            // Despite its name, this collects every already-posted movement, to be reported
            // grouped by day and warehouse.
            var recuentosDeVencido = new List<(DateTime Fecha, int IdAlmacen, int? IdTienda)>();
            var emite = new List<(MovimientoInventarioContable Mov, int? Rs, PlanPolizaIngresos Plan)>();
            var sinCosto = 0;
            foreach (var par in lote) {
                var mov = par.Mov;
                // Already-posted movements skip plan building and entity resolution entirely.
                if (par.Asentado) {
                    recuentosDeVencido.Add((mov.Fecha, mov.IdAlmacen, mov.IdTienda));
                    continue;
                }

                var folio  = PolizaInventarioPlan.Folio(mov.Id);
                // El id del kardex es BIGINT: si no cabe en un INT, el renglón queda sin número de documento.
                int? etq = mov.Id is > 0 and <= int.MaxValue ? (int)mov.Id : null;

                // Accounts come from the movement's store; the shared `cache` keeps repeated
                // stores from rereading them.
                var cuentas = CuentasPara(mov.IdTienda);
                var plan  = PolizaInventarioPlan.Construir(mov, cuentas);
                if (!plan.Emite) {
                    // Sin motivo es un renglón sin costo o con cantidad cero: se cuenta y se avisa al final.
                    if (string.IsNullOrEmpty(plan.Motivo)) { sinCosto++; continue; }
                    // The failure motive is matched by substring, so one motive can add several
                    // missing roles at once.
                    if (plan.Motivo.Contains("MERMAS")) r.RolesFaltantes.Add("MERMAS");
                    if (plan.Motivo.Contains("DIFERENCIAS DE INVENTARIO")) r.RolesFaltantes.Add("DIFERENCIAS_INVENTARIO");
                    if (plan.Motivo.Contains("SALDOS INICIALES")) r.RolesFaltantes.Add("SALDOS_INICIALES");
                    r.Renglones.Add(new RenglonLote(clase, etq, folio, mov.Fecha.Date, 0m, ResultadoRenglon.Fallido,
                        plan.Motivo, null, 1, mov.IdTienda));
                    continue;
                }

                // The legal entity is resolved from warehouse, store and date; Avisar runs before
                // the check, so its warnings are kept whether or not it resolved, and an
                // unresolved movement is reported as failed with its plan's amount.
                var de = rc.Rs.DeDocumento(null, mov.IdAlmacen, mov.IdTienda, mov.Fecha);
                RazonSocialDeDocumentos.Avisar(r.Avisos, de);
                if (!de.Resuelta)
                    r.Renglones.Add(new RenglonLote(clase, etq, folio, mov.Fecha.Date, ContabilizacionAutomatica.Importe(plan.Partidas),
                        ResultadoRenglon.Fallido, de.Error, null, 1, mov.IdTienda));
                else
                    emite.Add((mov, de.IdRazonSocial, plan));
            }
            // Cost-less or zero-quantity movements produce no rows of their own, only this one
            // warning with their count.
            if (sinCosto > 0)
                r.Avisos.Add($"{etiqueta}: {sinCosto} renglón(es) del kardex no tienen costo en su almacén (o su " +
                             "cantidad es cero) y no hay nada que asentar. Si el artículo sí costaba, capture su costo y la póliza a mano.");

            // Un renglón por día y almacén con lo que ya estaba contabilizado.
            foreach (var g in recuentosDeVencido
                .GroupBy(x => (x.Fecha.Date, x.IdAlmacen))
                .OrderBy(g => g.Key.Date).ThenBy(g => g.Key.IdAlmacen))
                    r.Renglones.Add(new RenglonLote(clase, null, FolioGrupo(g.Key.Date, g.Key.IdAlmacen),
                        g.Key.Date, 0m,
                        ResultadoRenglon.YaEstaba,
                        $"{g.Count()} movimiento(s) de inventario ya contabilizado(s).",
                        null, g.Count(), g.First().IdTienda));

            // Grouping includes the legal entity, so one day and warehouse can yield several
            // entries; ordering is by date, warehouse, then entity, with a null entity sorted
            // first through int.MinValue.
            foreach (var g in emite
                .GroupBy(x => (x.Rs, x.Mov.Fecha.Date, x.Mov.IdAlmacen))
                .OrderBy(g => g.Key.Date).ThenBy(g => g.Key.IdAlmacen).ThenBy(g => g.Key.Rs ?? int.MinValue)) {
                // Sumar merges the group's entries; an empty result means debits and credits
                // cancelled out, which is handled below.
                var partidas = ContabilizacionAutomatica.Sumar(g.Select(x => x.Plan.Partidas));
                var tienda = g.First().Mov.IdTienda;
                // Movements whose origin has the Merma nature are counted as waste; the rest are
                // counted as adjustments in the concept text.
                var mermas = g.Count(x => PolizaInventarioPlan.Naturaleza(x.Mov.Origen) ==
                                          NaturalezaInventario.Merma);
                // The label is the day-and-warehouse folio plus the entity suffix, so groups
                // differing only by entity get distinct labels.
                var etq = $"{FolioGrupo(g.Key.Date, g.Key.IdAlmacen)}{rc.Sufijo(g.Key.Rs, g.Key.Date)}";
                var conc = (apertura
                        ? $"Existencia inicial y carga masiva de inventario del {g.Key.Date:dd/MM/yyyy}, " +
                          $"almacén {g.Key.IdAlmacen} ({g.Count()} renglón(es))"
                        : $"Mermas y diferencias de inventario del {g.Key.Date:dd/MM/yyyy}, almacén {g.Key.IdAlmacen} " +
                          $"({mermas} de merma, {g.Count() - mermas} de ajuste)") + rc.EnConcepto(g.Key.Rs, g.Key.Date);
                // Each document carries its id, folio, amount and serialized entries, which
                // RegistrarGrupo or the netted-out rows receive per movement.
                var docsG = g.Select(x => ((int)x.Mov.Id, PolizaInventarioPlan.Folio(x.Mov.Id),
                    ContabilizacionAutomatica.Importe(x.Plan.Partidas),
                    ContabilizacionAutomatica.Serializar(x.Plan.Partidas))).ToList();
                // Si las salidas y entradas del día se compensan, no hay asiento: se reporta cada movimiento.
                if (partidas.Count == 0)
                    foreach (var (movId, folio, importe, serie) in docsG)
                        r.Renglones.Add(new RenglonLote(clase, movId, folio,
                            g.Key.Date, importe, ResultadoRenglon.Omitido,
                            "Lo que salió y lo que entró en ese almacén ese día se compensa al centavo: no hay " +
                            "asiento que registrar.", null, 1, tienda));
                else RegistrarGrupo(r, escribir,
                    clase, "Inventario", apertura ? "AperturaInventarioDia" : "InventarioDia",
                    TipoPoliza.Diario, etq,
                    conc, partidas, g.Key.Date, tienda, docsG, () => { }, g.Key.Rs);
            }

            // Null and DBNull both become a missing cost, which is what the cost-less checks above
            // test for.
            static decimal? D(object valor) =>
                valor != null && valor != DBNull.Value ? Convert.ToDecimal(valor) : null;

            // Cuentas de inventario de la tienda (una lectura por tienda) y folio del grupo de día y almacén.
            CuentasInventario CuentasPara(int? tienda)
            {
                // The shared state goes to CuentasDeInventario by `ref` in one EstadoInventario,
                // so `cache` entries it adds persist across calls.
                var e = new EstadoInventario { apertura = apertura, cache = cache, cnn = cnn, r = r, sellosNormales = sellosNormales };
                return CuentasDeInventario(tienda, ref e);
            }
            string FolioGrupo(DateTime dia, int alm)
            {
                // Only `apertura` is set because the folio needs just that from the shared state,
                // so opening and regular folios stay distinct.
                var e = new EstadoInventario { apertura = apertura };
                return FolioInventario(dia, alm, ref e);
            }
        }
    }
}
