/*
 * Posts the closed cash-register counts of a period as journal entries, one per count not yet
 * posted. After a probe query confirms the feature is available, it reads the counts in the range,
 * then reads movements in batches only for the pending ones and groups them by count. For each
 * pending count it nets the opening float, increments and withdrawals into one cash–vault transfer
 * and adds any count difference. It checks the accounts and the legal entity, then records or only
 * lists the entry. Counts already posted are reported together, one row per day and store.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Los cortes de caja cerrados del periodo: el fondo que entró de la bóveda, los retiros a la
    /// bóveda y los incrementos (neteados en un solo traspaso caja–bóveda) y la diferencia del
    /// arqueo (sobrante o faltante). Los retiros ligados a un gasto, los traspasos entre cajas y
    /// las devoluciones a proveedor los asienta su propio documento; la cobranza, su cobro.
    /// </summary>
    private static void CortesDeCaja(DateTime desde, DateTime hasta, bool escribir, Resultado r,
        RazonSocialDeDocumentos rc, DateTime? inicioTraspasos, DateTime? inicioDevolucionesProveedor)
    {
        using var cnn = SqlConnectionFactory.OpenNew("CortesDeCaja");
        ContabilizacionAutomaticaSql.OpcionesCortes o;
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.SondaCortes, cnn))
        using (var rd = cmd.ExecuteReader())
        {
            // No probe row means there is nothing to read, so the pass ends without adding rows.
            if (!rd.Read()) return;
            o = ContabilizacionAutomaticaSql.LeerOpcionesCortes(rd);
        }
        if (!o.Disponible) return;

        var cortes = new List<(CorteContable C, bool Ya)>();
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.CortesCerrados(o), cnn) { CommandTimeout = 120 })
        {
            Rango(cmd, desde, hasta);
            cmd.Parameters.AddWithValue("@t", ContabilizacionAutomatica.TipoCorteCaja);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int? formaFondo = Int(rd["IdFormaPagoFondo"]);
                // A float with no payment form counts as cash; the Ya column marks counts already
                // posted for this document type.
                cortes.Add((new CorteContable(Convert.ToInt32(rd["Id"]), rd["Folio"]?.ToString() ?? "", Convert.ToDateTime(rd["Fecha"]),
                    Int(rd["IdTienda"]), Int(rd["IdCaja"]), Convert.ToDecimal(rd["FondoInicial"]),
                    formaFondo is null || FormasPagoFlags.EsEfectivo(formaFondo.Value),
                    Convert.ToDecimal(rd["EfectivoEsperado"]), Convert.ToDecimal(rd["EfectivoReal"]), false,
                    Convert.ToBoolean(rd["RequiereArqueo"])), Convert.ToBoolean(rd["Ya"])));
            }
        }
        // The ctx object below holds the connection, the account cache and the movement list that
        // the batch reader fills.
        if (cortes.Count == 0) return;

        var ctx = new ContextoCortes
        {
            cnn = cnn, r = r, o = o, cache = new Dictionary<int, CuentasCorteCaja>(),
            leidos = new List<(int Id, int IdCorte, decimal Monto, string Tipo, string Origen, string Motivo, int? IdFormaPago, bool? EsCobranza, bool? EsAnticipo, bool? EsMonedero, bool LigadoAGasto, bool ConRepartidor, DateTime? FechaTraspaso, bool TraspasoConPoliza, int? TraspasoTiendaOrigen, int? TraspasoTiendaDestino, DateTime? FechaDevolucionProveedor, bool DevolucionProveedorConPoliza)>(),
        };
        // Movements are read only for pending counts, so posted counts add no query load.
        var pendientes = cortes.Where(x => !x.Ya).Select(x => x.C.IdCorte).ToList();
        if (pendientes.Count > 0) PorLotes(cnn, pendientes, ctx.SqlMovimientos, ctx.LeerMovimiento);
        // A lookup returns an empty sequence for a count with no movements, so the loop below
        // needs no key check.
        var movimientos = ctx.leidos.ToLookup(x => x.IdCorte);

        var yaAsentados = new List<CorteContable>();
        foreach (var (c, ya) in cortes)
        {
            // The entry folio falls back to the numeric id, formatted culture-invariant, when the
            // count has no folio of its own.
            string folio = "CRT-" + (c.Folio.Length > 0 ? c.Folio : c.IdCorte.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (ya) { yaAsentados.Add(c); continue; }
            void Renglon(ResultadoRenglon res, string motivo, decimal importe, int? idPoliza = null, string? folioPoliza = null)
                => r.Renglones.Add(new RenglonLote(ContabilizacionAutomatica.TipoCorteCaja, c.IdCorte, folioPoliza ?? folio,
                    c.Fecha.Date, importe, res, motivo, idPoliza, 1, c.IdTienda));

            // Accounts are read through the context's per-store cache, so a store is looked up
            // once per pass.
            var cuentas = ctx.Cuentas(c.IdTienda);
            // Solo el efectivo que va y viene de la bóveda; lo demás lo asienta su documento.
            decimal retiros = 0m, incrementos = 0m;
            foreach (var m in movimientos[c.IdCorte])
            {
                // Only a true flag excludes a movement; a null cobranza, anticipo or monedero flag
                // keeps it in the sum.
                if (m.LigadoAGasto || m.ConRepartidor || m.EsCobranza == true || m.EsAnticipo == true || m.EsMonedero == true) continue;
                // El traspaso y la devolución a proveedor sin póliza propia, y fuera del tramo de su
                // fecha de inicio, nadie los asienta: se avisa para capturarlos a mano.
                if (m.Origen == "TraspasoCaja" || m.Origen == "DevolucionProveedor")
                {
                    bool traspaso = m.Origen == "TraspasoCaja";
                    bool conPoliza = traspaso ? m.TraspasoConPoliza : m.DevolucionProveedorConPoliza;
                    DateTime cuando = (traspaso ? m.FechaTraspaso : m.FechaDevolucionProveedor) ?? c.Fecha;
                    // A warning is raised only when the movement has no entry of its own and its
                    // date (or the count's date if it has none) is before its type's start date,
                    // or no start date is set. It is skipped from the net either way.
                    if (!conPoliza && !((traspaso ? inicioTraspasos : inicioDevolucionesProveedor) is DateTime ini && cuando.Date >= ini.Date))
                        r.Avisos.Add($"Corte {folio}: el movimiento {m.Id} ({(traspaso ? "traspaso entre cajas" : "devolución a proveedor")}, " +
                            $"{Math.Abs(m.Monto):N2}) es anterior a la fecha de inicio de su tipo y no tiene póliza: captúrelo a mano.");
                    continue;
                }
                // A movement without a payment form is treated as cash.
                if (m.IdFormaPago is int f && !FormasPagoFlags.EsEfectivo(f)) continue;
                // Abs makes the sum independent of the stored sign; types other than Retiro and
                // Incremento are ignored.
                if (m.Tipo == "Retiro") retiros += Math.Abs(m.Monto);
                else if (m.Tipo == "Incremento") incrementos += Math.Abs(m.Monto);
            }
            // A float paid in a non-cash form did not come from the vault, so it adds nothing.
            decimal fondo = c.FondoEsEfectivo ? c.FondoInicial : 0m;
            // Example: float 500, increments 200, withdrawals 1,000 give -300, so cash is credited
            // 300 and the vault debited 300.
            decimal neto = Math.Round(fondo + incrementos - retiros, 2);
            var diferencia = new Arqueo(c.EfectivoEsperado, c.EfectivoReal).Diferencia;

            var partidas = new List<PartidaIngreso>();
            var faltan = new List<string>();
            // A zero net adds no transfer lines, so the vault account is required only when there
            // is something to move.
            if (neto != 0m)
            {
                if (cuentas.Boveda.Length == 0) faltan.Add(RolesCuenta.Boveda);
                partidas.Add(neto > 0
                    ? new PartidaIngreso(cuentas.Caja, "Fondo e incrementos de caja desde la bóveda", neto, 0m)
                    : new PartidaIngreso(cuentas.Caja, "Retiros de caja a la bóveda", 0m, -neto));
                partidas.Add(neto > 0
                    ? new PartidaIngreso(cuentas.Boveda, "Fondo e incrementos de caja desde la bóveda", 0m, neto)
                    : new PartidaIngreso(cuentas.Boveda, "Retiros de caja a la bóveda", -neto, 0m));
            }
            // Un arqueo pendiente no deja su diferencia: se avisa y se asienta lo demás.
            if (diferencia != 0m && c.ArqueoPendiente)
                r.Avisos.Add($"Corte {folio}: su arqueo está pendiente; la diferencia de {diferencia:N2} no se asienta hasta aclararlo.");
            else if (diferencia > 0m)
            {
                // A positive difference is treated as a surplus: cash is debited and the surplus
                // account credited.
                if (cuentas.Sobrantes.Length == 0) faltan.Add(RolesCuenta.SobrantesDeCaja);
                partidas.Add(new PartidaIngreso(cuentas.Caja, "Sobrante del arqueo", diferencia, 0m));
                partidas.Add(new PartidaIngreso(cuentas.Sobrantes, "Sobrante del arqueo", 0m, diferencia));
            }
            else if (diferencia < 0m)
            {
                // A negative difference is a shortage: the shortage account is debited and cash
                // credited for its absolute value.
                if (cuentas.Faltantes.Length == 0) faltan.Add(RolesCuenta.FaltantesDeCaja);
                partidas.Add(new PartidaIngreso(cuentas.Faltantes, "Faltante del arqueo", -diferencia, 0m));
                partidas.Add(new PartidaIngreso(cuentas.Caja, "Faltante del arqueo", 0m, -diferencia));
            }
            // The amount is taken before the checks so failed rows still show it.
            decimal importe = ContabilizacionAutomatica.Importe(partidas);
            if (partidas.Count == 0)
            { Renglon(ResultadoRenglon.Omitido, "El corte no movió efectivo entre la caja y la bóveda ni tuvo diferencia: no hay nada que asentar.", 0m); continue; }
            // Cash is checked only after the empty case, so a count with nothing to post never
            // fails for a missing cash account.
            if (cuentas.Caja.Length == 0) faltan.Add(RolesCuenta.Caja);
            if (faltan.Count > 0)
            {
                foreach (var rol in faltan) r.RolesFaltantes.Add(rol);
                Renglon(ResultadoRenglon.Fallido, "Falta capturar la cuenta de " + string.Join(", ", faltan.Distinct()) + ": el corte no se asienta.", importe);
                continue;
            }
            // The legal entity is resolved from register, store and date; its warnings are added
            // even when it resolves.
            var rs = rc.Rs.DeDocumento(c.IdCaja, null, c.IdTienda, c.Fecha);
            RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
            if (!rs.Resuelta) { Renglon(ResultadoRenglon.Fallido, rs.Error!, importe); continue; }

            // The suffix ties the folio to the legal entity and date, so the same count can yield
            // a different entry folio.
            string folioPoliza = folio + rc.Sufijo(rs.IdRazonSocial, c.Fecha);
            string concepto = $"Corte de caja {folio} del {c.Fecha:dd/MM/yyyy}" + (c.IdTienda is int t ? $", tienda {t}" : "")
                + rc.EnConcepto(rs.IdRazonSocial, c.Fecha);
            // In simulation nothing is written; the row carries the concept and the folio it would
            // use.
            if (!escribir) { Renglon(ResultadoRenglon.PorContabilizar, concepto, importe, null, folioPoliza); continue; }
            int? idPoliza = RegistrarDocumento("Caja", ContabilizacionAutomatica.OrigenCorteCaja, c.IdCorte, folioPoliza, concepto,
                partidas, c.Fecha.Date, c.IdTienda, TipoPoliza.Diario, ContabilizacionAutomatica.TipoCorteCaja, r.IdLote,
                out string marca, rs.IdRazonSocial);
            // A null id means failure and marca holds the reason; otherwise marca tells whether
            // the entry already existed.
            Renglon(idPoliza is null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(marca) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                idPoliza is null ? marca : concepto, importe, idPoliza, folioPoliza);
        }

        // Posted counts get no per-count row: each day and store group gives one YaEstaba row with
        // its count and zero amount.
        foreach (var g in ContabilizacionAutomatica.AgruparPorDia(yaAsentados, x => x.Fecha, x => x.IdTienda))
            r.Renglones.Add(new RenglonLote(ContabilizacionAutomatica.TipoCorteCaja, null,
                ContabilizacionAutomatica.FolioDia("CRT", g.Dia, g.TiendaId), g.Dia, 0m, ResultadoRenglon.YaEstaba,
                $"{g.Items.Count} corte(s) de caja ya contabilizado(s).", null, g.Items.Count, g.TiendaId));
    }
}
