/*
 * Posts customer rebates and reverses rebates cancelled after posting, adding rows to the shared
 * batch result. RebajasCliente reads the rebates of the range, the current rebate links, and the
 * headers and taxed lines of their tickets in batches. It then checks each rebate against its
 * sale's ledger state, which also counts sales posted earlier in the run through ingresoListo, and
 * against the sales period policies. It builds the reversal against the discount or bonus account
 * and registers a Diario policy or previews it. RebajasClienteCanceladas inverts the entry stored
 * when a cancelled rebate was posted and registers it dated today, but never before the rebate.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Las rebajas a clientes del periodo (descuento posterior a la venta o bonificación): cada una
    /// revierte la parte del ingreso de su ticket, con su IVA prorrateado, contra la cuenta del
    /// cliente. Espera a que la venta tenga su ingreso en el libro.
    /// </summary>
    private static void RebajasCliente(DateTime desde, DateTime hasta, DateTime? inicioVentas, bool escribir,
        Resultado r, RazonSocialDeDocumentos rc, HashSet<int> ingresoListo)
    {
        using var cnn = SqlConnectionFactory.OpenNew("RebajasCliente");
        // hay marks the rebate table and activo its Activo column; the rebate query is built
        // according to activo.
        bool hay, activo;
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.SondaRebajasCliente, cnn))
        using (var rd = cmd.ExecuteReader())
        {
            if (!rd.Read()) return;
            hay = Convert.ToInt32(rd["R"]) == 1;
            activo = Convert.ToInt32(rd["A"]) == 1;
        }
        if (!hay) return;

        var rebajas = new List<(long IdMov, string Concepto, decimal Monto, DateTime Fecha, bool Activo, int? IdVenta, decimal Reducido)>();
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.RebajasCliente(activo), cnn) { CommandTimeout = 120 })
        {
            Rango(cmd, desde, hasta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                rebajas.Add((Convert.ToInt64(rd["IdMov"]), rd["Concepto"]?.ToString() ?? "", Convert.ToDecimal(rd["Monto"]),
                    Convert.ToDateTime(rd["Fecha"]), Convert.ToBoolean(rd["Activo"]), Int(rd["IdVenta"]), Convert.ToDecimal(rd["Reducido"])));
        }
        // With no rebates in the range, not even the summary row is added.
        if (rebajas.Count == 0) return;

        // Every current RebajaCliente link, not only those of the range; a rebate found here is
        // already posted.
        var ligas = new HashSet<long>();
        using (var cmd = new SqlCommand("SELECT pd.IdDocumento FROM dbo.PolizaDocumentos pd WHERE pd.TipoDocumento = @t AND pd.Vigente = 1", cnn))
        {
            cmd.Parameters.AddWithValue("@t", "RebajaCliente");
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) ligas.Add(Convert.ToInt64(rd[0]));
        }

        // El ticket de cada rebaja: su encabezado y sus renglones con el IVA por tasa.
        var od = SondearDevoluciones(cnn);
        var esq = PolizaPeriodoService.LeerEsquema(cnn);
        var catalogo = PolizaPeriodoService.LeerTasasConocidas(cnn, esq);
        // venta keeps each ticket's header and ledger flags. renglones keeps its lines with tax.
        // sinTasa holds tickets whose tax no catalog rate explains. tasasIva and tasasIeps gather
        // the rates seen, so the account lookup covers each one.
        var venta = new Dictionary<int, (string Folio, DateTime Fecha, bool Cancelada, int? IdTienda, int? IdCaja, bool IngresoEnLibro, bool CostoEnLibro)>();
        var renglones = new Dictionary<int, List<RenglonVendido>>();
        var sinTasa = new HashSet<int>();
        var tasasIva = new SortedSet<decimal>();
        var tasasIeps = new SortedSet<decimal>();
        // Only positive sale ids are looked up, each once.
        var ids = rebajas.Where(x => x.IdVenta is > 0).Select(x => x.IdVenta!.Value).Distinct().ToList();
        if (ids.Count > 0)
        {
            // Tickets are read in batches with the returned-sales header query; @ti and @tc name
            // the income and cost link types of a sale.
            PorLotes(cnn, ids, l => ContabilizacionAutomaticaSql.VentasDevueltas(od, l), rd => LeerVentaDevuelta(rd, venta),
                cmd => { cmd.Parameters.AddWithValue("@ti", "Venta"); cmd.Parameters.AddWithValue("@tc", "VentaCosto"); });
            PorLotes(cnn, ids, l => ConsultaRenglonesVenta(od, esq, l),
                rd => LeerRenglonVendido(rd, catalogo, sinTasa, tasasIva, tasasIeps, renglones));
        }
        // Sales inside a current sales period policy count as already having their income in the
        // ledger.
        var rangos = LeerRangosDePeriodo(cnn, "Ingresos", "PeriodoVentas");
        var cache = new Dictionary<int, Dictionary<string, string>>();
        // Counts linked rebates, which get one summary row instead of a row each.
        int yaHechas = 0;

        foreach (var x in rebajas)
        {
            string folio = PolizaRebajaClientePlan.Folio(x.Concepto, x.IdMov);
            // IdMov is a long; the row's document id is null when it does not fit in an int.
            void Renglon(ResultadoRenglon res, string motivo, int? tienda = null, int? idPoliza = null, string? folioPoliza = null)
                => r.Renglones.Add(new RenglonLote("RebajaCliente", x.IdMov <= int.MaxValue ? (int)x.IdMov : null, folioPoliza ?? folio,
                    x.Fecha.Date, x.Monto, res, motivo, idPoliza, 1, tienda));

            // The link check comes first, so a linked rebate is counted even if it was later
            // cancelled; that case is handled by RebajasClienteCanceladas.
            if (ligas.Contains(x.IdMov)) { yaHechas++; continue; }
            // The ledger's document id is an int, so a larger movement number fails here. This
            // also keeps the later cast to int in range.
            if (x.IdMov > int.MaxValue) { Renglon(ResultadoRenglon.Fallido, "El número del movimiento no cabe en el libro de pólizas; captúrelo a mano."); continue; }
            if (!x.Activo) { Renglon(ResultadoRenglon.Omitido, "La rebaja se canceló antes de contabilizarse: no hay nada que asentar."); continue; }
            if (x.IdVenta is not int idVenta || !venta.TryGetValue(idVenta, out var v))
            { Renglon(ResultadoRenglon.Fallido, "La rebaja no tiene ticket (o su ticket ya no está en la base): no se sabe su IVA. Capture su póliza a mano."); continue; }
            // The sale counts as posted if it has its own link or was posted earlier in this run.
            // Decidir gets the same state twice, so only the income state decides here.
            var estado = ContabilizacionAutomatica.Clasificar(v.Fecha, false, v.IngresoEnLibro || ingresoListo.Contains(idVenta), inicioVentas, rangos);
            var (accion, _) = PolizaDevolucionVentaPlan.Decidir(v.Cancelada, estado, estado);
            if (accion == AccionDevolucion.VentaCancelada)
            { Renglon(ResultadoRenglon.Omitido, PolizaRebajaClientePlan.MotivoSinAbono, v.IdTienda); continue; }
            // Failed rather than omitted, so the rebate is picked up again on a later run once its
            // sale's day is posted.
            if (accion == AccionDevolucion.EsperaSuVenta)
            {
                Renglon(ResultadoRenglon.Fallido, $"Su venta (ticket {v.Folio}) todavía no está contabilizada: la rebaja revertiría un ingreso que el libro no tiene. Contabilice ese día y vuelva a correr éste.", v.IdTienda);
                continue;
            }
            if (sinTasa.Contains(idVenta))
            { Renglon(ResultadoRenglon.Fallido, $"El ticket {v.Folio} trae un impuesto que ninguna tasa del catálogo explica: capture la póliza a mano.", v.IdTienda); continue; }
            var rs = rc.DeVenta(cnn, idVenta, v.IdCaja, v.IdTienda, v.Fecha);
            RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
            if (!rs.Resuelta) { Renglon(ResultadoRenglon.Fallido, rs.Error!, v.IdTienda); continue; }

            // La cuenta de «ventas» de la reversa es la de descuentos o la de bonificaciones.
            var mapa = RolesDeTienda(cnn, v.IdTienda, cache);
            var faltan = new List<string>();
            // The income accounts come from the rates seen across all tickets. Ventas is then
            // replaced: a concept of "Bonificacion" after trimming uses OTROS_ABONOS_CLIENTES, and
            // any other concept uses DESCUENTOS_VENTAS.
            var cuentas = PolizaPeriodoService.CuentasIngresosDesde(mapa, tasasIva, tasasIeps, faltan) with
            {
                Ventas = PolizaPeriodoService.Cuenta(mapa, x.Concepto.Trim() == "Bonificacion" ? "OTROS_ABONOS_CLIENTES" : "DESCUENTOS_VENTAS"),
            };
            foreach (var rol in faltan) r.RolesFaltantes.Add(rol);
            // A ticket whose lines were not read passes an empty list, and the plan then decides
            // the reason.
            var (partidas, motivo) = PolizaRebajaClientePlan.Construir(new RebajaClienteContable(x.IdMov, x.Concepto, x.Monto,
                x.Reducido, x.Fecha.Date, idVenta, v.Folio, v.IdTienda, v.IdCaja,
                renglones.TryGetValue(idVenta, out var rv) ? rv : new List<RenglonVendido>()), cuentas);
            if (partidas.Count == 0) { Renglon(ResultadoRenglon.Fallido, motivo, v.IdTienda); continue; }

            string folioPoliza = folio + rc.Sufijo(rs.IdRazonSocial, x.Fecha);
            string concepto = PolizaRebajaClientePlan.ConceptoCargo(x.Concepto) + " del ticket " + v.Folio
                + (v.IdTienda is int t ? $", tienda {t}" : "") + rc.EnConcepto(rs.IdRazonSocial, x.Fecha);
            // A dry run lists the rebate as pending with its folio and concept and writes nothing.
            if (!escribir) { Renglon(ResultadoRenglon.PorContabilizar, concepto, v.IdTienda, null, folioPoliza); continue; }
            int? idPoliza = RegistrarDocumento("Ingresos", "RebajaCliente", (int)x.IdMov, folioPoliza, concepto, partidas,
                x.Fecha.Date, v.IdTienda, TipoPoliza.Diario, "RebajaCliente", r.IdLote, out string marca, rs.IdRazonSocial);
            // A null id fails with marca as the reason. A marca that says the policy already
            // existed yields YaEstaba; otherwise the row is Contabilizado.
            Renglon(idPoliza is null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(marca) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                idPoliza is null ? marca : concepto, v.IdTienda, idPoliza, folioPoliza);
        }

        // One summary row with folio REB, dated hasta, amount 0, and the count of linked rebates.
        if (yaHechas > 0)
            r.Renglones.Add(new RenglonLote("RebajaCliente", null, "REB", hasta, 0m, ResultadoRenglon.YaEstaba,
                $"{yaHechas} rebaja(s) a clientes ya contabilizada(s).", null, yaHechas, null));
    }

    /// <summary>
    /// Las rebajas que se cancelaron después de contabilizarse: se invierte el asiento que se guardó
    /// y se registra con la fecha de la rebaja. Si el asiento no se puede leer o no cuadra, solo se avisa.
    /// </summary>
    private static void RebajasClienteCanceladas(bool escribir, Resultado r, RazonSocialDeDocumentos rc)
    {
        using var cnn = SqlConnectionFactory.OpenNew("RebajasClienteCanceladas");
        // Reversing needs the Activo column to tell a cancelled rebate from an active one.
        using (var sonda = new SqlCommand(ContabilizacionAutomaticaSql.SondaRebajasCliente, cnn))
        using (var rd = sonda.ExecuteReader())
            // Sin la tabla de rebajas o sin la columna Activo no hay rebaja cancelada que reconocer.
            if (!rd.Read() || Convert.ToInt32(rd["R"]) == 0 || Convert.ToInt32(rd["A"]) == 0) return;

        // Asiento is the entry serialized when the rebate was posted, read as empty when NULL. An
        // empty Asiento deserializes into nothing to invert and fails below.
        var candidatas = new List<(int IdMov, string Folio, string Asiento, decimal Importe, DateTime Fecha, int? IdTienda)>();
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.RebajasCanceladasPorRevertir, cnn))
        {
            // @ti is the rebate link type, and @m and @o the module and origin of the cancellation
            // policies the query relies on.
            cmd.Parameters.AddWithValue("@ti", "RebajaCliente");
            cmd.Parameters.AddWithValue("@m", "Ingresos");
            cmd.Parameters.AddWithValue("@o", "CancelacionRebajaCliente");
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                candidatas.Add((Convert.ToInt32(dr["IdMov"]), dr["Folio"]?.ToString() ?? "",
                    dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString() ?? "", Convert.ToDecimal(dr["Importe"]),
                    Convert.ToDateTime(dr["Fecha"]), Int(dr["IdTienda"])));
        }
        foreach (var c in candidatas)
        {
            var inv = ContabilizacionAutomatica.Invertir(ContabilizacionAutomatica.Deserializar(c.Asiento));
            // An empty or unbalanced inversion is never posted; the row fails and asks for a
            // manual counter-entry.
            if (inv.Count == 0 || !ContabilizacionAutomatica.Cuadra(inv))
            {
                r.Renglones.Add(new RenglonLote("RebajaCliente", c.IdMov, c.Folio, c.Fecha.Date, c.Importe, ResultadoRenglon.Fallido,
                    "La rebaja se canceló y no se pudo leer el asiento que se guardó al contabilizarla: no se revierte a ciegas. Capture el contra-asiento a mano.",
                    null, 1, c.IdTienda));
                continue;
            }
            // La rebaja no guarda su fecha de cancelación: la reversa va con la fecha de hoy, nunca antes de la rebaja.
            DateTime fecha = HorarioSistema.Ahora().Date;
            // A rebate dated after today is reversed on its own date, so the reversal never
            // precedes it.
            if (fecha < c.Fecha.Date) fecha = c.Fecha.Date;
            string concepto = $"Cancelación de la rebaja {c.Folio} (del {c.Fecha:dd/MM/yyyy})";
            // A dry run only lists the pending reversal, dated as it would be posted.
            if (!escribir)
            {
                r.Renglones.Add(new RenglonLote("RebajaCliente", c.IdMov, c.Folio, fecha, c.Importe, ResultadoRenglon.PorContabilizar,
                    concepto + ": se invierte lo que se asentó.", null, 1, c.IdTienda));
                continue;
            }
            // The folio is the rebate's folio with a CAN- prefix. The legal entity is taken from
            // the rebate's existing link rather than resolved again.
            int? idPoliza = PolizaLibro.Registrar("Ingresos", "CancelacionRebajaCliente", c.IdMov, "CAN-" + c.Folio, concepto,
                inv.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(), out string detalle,
                c.IdTienda, fecha, TipoPoliza.Diario, idRazonSocial: rc.DeLiga(cnn, "RebajaCliente", c.IdMov));
            // The result follows the same rule as posting: failed with the detail, YaEstaba when
            // the detail says so, otherwise Contabilizado.
            r.Renglones.Add(new RenglonLote("RebajaCliente", c.IdMov, c.Folio, fecha, c.Importe,
                idPoliza == null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(detalle) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                idPoliza == null ? detalle : concepto, idPoliza, 1, c.IdTienda));
        }
    }
}
