/*
 * Documents the automatic posting rules and posts the agreed customer discounts that were applied
 * when invoices were collected. Plantillas turns the template lines into a display table, filling
 * in the configured account for each role. DescuentosPactados reads the invoices in the date range
 * and skips those that already have a current policy. It loads each invoice's discount lines and
 * the tickets (sales) behind them, then decides per invoice whether to omit it, fail it, preview
 * it or register its policy. Every outcome is added to r.Renglones, with razón social warnings
 * added to r.Avisos.
 */
using System.Data;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

/// <summary>
/// Acceso a datos para la contabilización automática: lee las tablas operativas y escribe las pólizas del
/// lote. Un documento que ya tiene póliza vigente no se vuelve a escribir.
/// </summary>
public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Las reglas del asiento automático, con sus renglones: las plantillas de
    /// <see cref="PlantillasContables.Renglones"/> ya resueltas con las cuentas por rol, en el orden en que
    /// sale el asiento.
    /// </summary>
    public static DataTable Plantillas()
    {
        // Builds one row per template line, with human-readable column headers; the row values are
        // added in the same order as these columns.
        DataTable t = new DataTable();
        t.Columns.Add("Operación", typeof(string));
        t.Columns.Add("Orden", typeof(int));
        t.Columns.Add("Lado", typeof(string));
        t.Columns.Add("Rol", typeof(string));
        t.Columns.Add("Cuenta", typeof(string));
        t.Columns.Add("De dónde sale el importe", typeof(string));
        t.Columns.Add("Cuándo aplica", typeof(string));
        t.Columns.Add("Obligatoria", typeof(bool));

        Dictionary<string, string> roles;
        // The role-to-account map is read on its own connection, which is closed before the loop;
        // the loop only uses the in-memory dictionary.
        using (SqlConnection cn = SqlConnectionFactory.OpenNew("Plantillas",
                   "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs"))
        {
            roles = PolizaPeriodoService.LeerCuentasPorRol(cn);
        }

        foreach (RenglonPlantilla r in PlantillasContables.Renglones)
        {
            string cuenta;
            // Roles written in parentheses have no account to look up and show "—".
            if (r.Rol.StartsWith("(", StringComparison.Ordinal))
            {
                cuenta = "—";
            }
            else if (r.PorTasa)
            {
                // Todas las cuentas que existen con ese rol: puede haber más de una.
                List<string> del = roles
                    .Where(kv => kv.Key.StartsWith(r.Rol, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + " → " + kv.Value).ToList();
                // Per-rate roles list every key that starts with the role, sorted ordinally; for
                // example role "X" with keys "X16" and "X8" shows "X16 → a; X8 → b", and no match
                // shows "FALTA (una por tasa)".
                cuenta = del.Count == 0 ? "FALTA (una por tasa)" : string.Join("; ", del);
            }
            else
            {
                // A role that is missing from the map, or mapped to a blank account, shows
                // "FALTA".
                cuenta = roles.TryGetValue(r.Rol, out string? c) && !string.IsNullOrWhiteSpace(c) ? c : "FALTA";
            }

            // Any side other than Cargo or Abono shows as "Según signo". Per-rate roles get a
            // "<tasa>" suffix, and dynamic lines get " (cuenta dinámica)" appended to their
            // condition.
            t.Rows.Add(r.Operacion, r.Orden, r.Lado switch
            {
                LadoPlantilla.Cargo => "Cargo",
                LadoPlantilla.Abono => "Abono",
                _ => "Según signo",
            }, r.PorTasa ? r.Rol + "<tasa>" : r.Rol, cuenta, r.OrigenMonto,
                r.Condicion + (r.Dinamica ? " (cuenta dinámica)" : ""), r.Obligatorio);
        }
        return t;
    }

    /// <summary>
    /// Both bounds are sent as SQL date values with the time of day dropped, so 2024-03-05 17:30 is
    /// sent as 2024-03-05.
    /// </summary>
    private static void Rango(SqlCommand cmd, DateTime desde, DateTime hasta)
    {
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
    }

    /// <summary>
    /// Null or empty input returns ""; longer strings are cut to max characters, so ("ABCDEF", 4)
    /// returns "ABCD".
    /// </summary>
    private static string Recortar(string s, int max) =>
        string.IsNullOrEmpty(s) ? "" : s.Length > max ? s.Substring(0, max) : s;

    // ----- descuento pactado del cliente -----

    /// <summary>
    /// Contabiliza los descuentos pactados que se aplicaron al cobrar facturas, a partir de
    /// <c>FacturaDescuentoPactado</c>. Las facturas que ya tienen póliza vigente sólo se cuentan.
    /// </summary>
    private static void DescuentosPactados(DateTime desde, DateTime hasta, DateTime? inicioVentas, bool escribir,
        Resultado r, RazonSocialDeDocumentos rc, HashSet<int> ingresoListo)
    {
        using SqlConnection cnn = SqlConnectionFactory.OpenNew("DescuentosPactados",
            "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.DescuentosPactados.cs");

        // OBJECT_ID with type N'U' checks only for a user table, so the query returns 1 when the
        // discount table exists and 0 when it does not.
        using (SqlCommand existe = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
        {
            // A null scalar is treated as 0, so the method returns as if the table were absent.
            if (Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 0)
            {
                // Esta base no tiene descuentos pactados: se omite en silencio.
                return;
            }
        }

        // The probe result shapes the generated SQL for both the invoice query and the line query;
        // when it is not available, nothing is added to the batch.
        var sondeo = SondearNotas(cnn);
        if (!sondeo.Disponible)
        {
            return;
        }

        List<(int IdFactura, string Serie, string Folio, DateTime Fecha, int? IdTienda, bool Cancelada)> facturas =
            new List<(int IdFactura, string Serie, string Folio, DateTime Fecha, int? IdTienda, bool Cancelada)>();
        // The invoice query gets a 120-second timeout instead of the default, and it is filtered
        // by the date range.
        using (SqlCommand cmd = new SqlCommand(
            ContabilizacionAutomaticaSql.DescuentosPactados(sondeo), cnn) { CommandTimeout = 120 })
        {
            Rango(cmd, desde, hasta);
            using SqlDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Serie and Folio are trimmed, and a null value becomes "" so that the folio
                // concatenation later never sees null.
                facturas.Add((Convert.ToInt32(rd["IdFactura"]),
                    rd["Serie"]?.ToString()?.Trim() ?? "", rd["Folio"]?.ToString()?.Trim() ?? "",
                    Convert.ToDateTime(rd["Fecha"]), Int(rd["IdTienda"]),
                    Convert.ToBoolean(rd["Cancelada"])));
            }
        }

        // With no invoices, the method returns before any other query runs, so it writes no
        // summary row either.
        if (facturas.Count == 0) return;

        // Facturas que ya tienen póliza vigente.
        HashSet<int> yaProcesado = new HashSet<int>();
        // Reads every current discount policy, not only those in the range; membership is checked
        // per invoice in the loop.
        using (SqlCommand cmd = new SqlCommand(@"
SELECT pd.IdDocumento AS IdDocumento FROM dbo.PolizaDocumentos pd WHERE pd.TipoDocumento = @t AND pd.Vigente = 1", cnn))
        {
            cmd.Parameters.AddWithValue("@t", "DescuentoPactadoCliente");
            using SqlDataReader rd = cmd.ExecuteReader();
            while (rd.Read()) yaProcesado.Add(Convert.ToInt32(rd["IdDocumento"]));
        }

        // Renglones por factura.
        Dictionary<int, List<RenglonDescuentoPactado>> renglones = new Dictionary<int, List<RenglonDescuentoPactado>>();
        // Invoice ids are sent in batches. The callback groups the returned rows by invoice,
        // creating each list on its first row, so an invoice with no rows gets no entry.
        PorLotes(cnn, facturas.Select(f => f.IdFactura).ToList(), ids =>
            ContabilizacionAutomaticaSql.RenglonesDescuentoPactado(sondeo, ids),
            rd =>
            {
                int idFactura = Convert.ToInt32(rd["IdFactura"]);
                if (!renglones.TryGetValue(idFactura, out List<RenglonDescuentoPactado>? lista))
                {
                    lista = new List<RenglonDescuentoPactado>();
                    renglones[idFactura] = lista;
                }
                lista.Add(new RenglonDescuentoPactado(Convert.ToInt32(rd["IdVenta"]), Convert.ToDecimal(rd["TasaIva"]),
                    Convert.ToDecimal(rd["Base"]), Convert.ToDecimal(rd["Iva"]), Convert.ToDecimal(rd["Reducido"]),
                    Convert.ToBoolean(rd["Activo"])));
            }, null);

        // Las ventas de los tickets, con la marca de si su ingreso ya tiene póliza vigente.
        var sondeoDevoluciones = SondearDevoluciones(cnn);
        // Collects the distinct tickets from all lines, active or not, so that every ticket
        // referenced later can be looked up.
        List<int> idsVenta = renglones.Values.SelectMany(x => x).Select(x => x.IdVenta).Distinct().ToList();
        Dictionary<int, (string Folio, DateTime Fecha, bool Cancelada, int? IdTienda, int? IdRazonSocial, bool Contabilizada)> venta =
            new Dictionary<int, (string Folio, DateTime Fecha, bool Cancelada, int? IdTienda, int? IdRazonSocial, bool Contabilizada)>();
        if (idsVenta.Count > 0)
        {
            // A ticket counts as posted when a current policy exists for it as "Venta" or
            // "VentaCosto". Its folio is the trimmed Serie plus Folio, and an empty result is
            // later treated as a missing ticket.
            PorLotes(cnn, idsVenta, ids => "SELECT t.IdVenta, t.Serie, t.Folio, t.Fecha, t.Cancelada, " +
                    "t.IdTienda, t.IdRazonSocial, CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd" +
                    " WHERE pd.IdDocumento = t.IdVenta AND pd.TipoDocumento IN (@ti, @tc) AND pd.Vigente = 1)" +
                    " THEN 1 ELSE 0 END AS Contabilizada FROM dbo.Ventas t" +
                    " WHERE t.IdVenta IN (" + ids + ")",
                rd => venta[Convert.ToInt32(rd["IdVenta"])] =
                    ((rd["Serie"]?.ToString()?.Trim() ?? "") + (rd["Folio"]?.ToString()?.Trim() ?? ""),
                    Convert.ToDateTime(rd["Fecha"]), Convert.ToBoolean(rd["Cancelada"]),
                    Int(rd["IdTienda"]), Int(rd["IdRazonSocial"]), Convert.ToBoolean(rd["Contabilizada"])),
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@ti", "Venta");
                    cmd.Parameters.AddWithValue("@tc", "VentaCosto");
                });
        }

        // These values are shared by all invoices: the sales period ranges used for classifying
        // tickets, the sorted positive VAT rates, and a per-store cache of income accounts.
        List<RangoCubierto> ejecucionVentas = LeerRangosDePeriodo(cnn, "Ingresos", "PeriodoVentas");
        SortedSet<decimal> tasas = new SortedSet<decimal>(renglones.Values.SelectMany(x => x).Select(x => x.TasaIva).Where(t => t > 0));
        Dictionary<int, (CuentasIngresos Cuentas, string Rol)> cache = new Dictionary<int, (CuentasIngresos Cuentas, string Rol)>();
        int yaAsentados = 0;

        // Each invoice passes through the checks in a fixed order: already posted, cancelled,
        // active tickets, missing tickets, pending sales, razón social, accounts, plan, then
        // preview or write. The first check that fails ends that invoice.
        foreach ((int IdFactura, string Serie, string Folio, DateTime Fecha, int? IdTienda, bool Cancelada) f in facturas)
        {
            string folioFactura = (f.Serie + f.Folio).Trim();
            List<RenglonDescuentoPactado> mios = renglones.TryGetValue(f.IdFactura, out List<RenglonDescuentoPactado>? rr)
                ? rr
                : new List<RenglonDescuentoPactado>();
            // The case starts with an empty ticket list; the store and the ticket folios are
            // filled in later with a with-expression, just before the plan is built.
            DescuentoPactadoContable caso = new DescuentoPactadoContable(f.IdFactura, folioFactura, f.Fecha.Date, f.IdTienda,
                "", mios);
            // The amount is computed before any check, so every result row for this invoice
            // reports it, including omitted and failed ones.
            decimal importe = PolizaDescuentoPactadoPlan.Importe(caso);

            // Every row is recorded under the "DescuentoPactadoCliente" type with this invoice's
            // id, date and amount and a count of 1. The folio falls back to the invoice folio when
            // no policy folio is given.
            void Avisar(ResultadoRenglon resultado, string mensaje, int? idPoliza, string? folioPoliza, int? idTienda)
            {
                r.Renglones.Add(new RenglonLote("DescuentoPactadoCliente", f.IdFactura, folioPoliza ?? folioFactura,
                    f.Fecha, importe, resultado, mensaje, idPoliza, 1, idTienda));
            }

            // Invoices that are already posted get no row of their own; they are counted toward
            // the summary row at the end.
            if (yaProcesado.Contains(f.IdFactura)) { yaAsentados++; continue; }

            // Si la factura se canceló, su descuento se deshizo con ella.
            if (f.Cancelada)
            {
                Avisar(ResultadoRenglon.Omitido, "La factura se canceló antes de contabilizarse: su descuento se deshizo con ella.",
                    null, null, null);
                continue;
            }

            // Los tickets con abono activo del descuento.
            List<int> tickets = mios.Where(x => x.AbonoActivo).Select(x => x.IdVenta).Distinct().ToList();
            // Only lines whose credit is still active count. When none remain, the invoice is
            // omitted instead of failed.
            if (tickets.Count == 0)
            {
                Avisar(ResultadoRenglon.Omitido,
                    "El descuento de la factura ya no tiene abono vivo en la cuenta del cliente (su venta se canceló): no lleva póliza.",
                    null, null, null);
                continue;
            }
            // A ticket absent from Ventas, or one whose folio came back empty, fails the whole
            // invoice.
            if (tickets.Any(id => !venta.TryGetValue(id, out var vt) || vt.Folio.Length == 0))
            {
                Avisar(ResultadoRenglon.Fallido,
                    "Un ticket de la factura ya no está en la base: capture la póliza del descuento a mano.",
                    null, null, null);
                continue;
            }

            // El descuento no se asienta mientras alguna de sus ventas no tenga su ingreso contabilizado.
            bool pendiente = false;
            // A ticket counts as posted if its policy was already current or if its income was
            // posted earlier in this same run (ingresoListo). If any ticket must wait for its
            // sale, the invoice is pending.
            foreach (int id in tickets)
            {
                var vt = venta[id];
                EstadoContable estado = ContabilizacionAutomatica.Clasificar(vt.Fecha, false,
                    vt.Contabilizada || ingresoListo.Contains(id), inicioVentas, ejecucionVentas);
                if (PolizaDevolucionVentaPlan.Decidir(vt.Cancelada, estado, estado).Item1 == AccionDevolucion.EsperaSuVenta)
                {
                    pendiente = true;
                }
            }
            string foliosVenta = string.Join(", ", tickets.Select(id => venta[id].Folio));
            if (pendiente)
            {
                Avisar(ResultadoRenglon.Fallido,
                    "Sus ventas (ticket " + foliosVenta + ") todavía no están contabilizadas: el descuento revertiría un ingreso que el libro no tiene. Contabilice esos días y vuelva a correr éste.",
                    null, null, null);
                continue;
            }

            // The razón social is resolved from the first active ticket only. The store is the
            // invoice's own store, or the first ticket's store when the invoice has none.
            var primero = venta[tickets[0]];
            ResolucionRazonSocial dr = rc.DeVenta(cnn, tickets[0], null, primero.IdTienda, primero.Fecha, null);
            int? idTd = f.IdTienda ?? primero.IdTienda;
            RazonSocialDeDocumentos.Avisar(r.Avisos, dr);

            // An unresolved razón social fails the invoice with the resolver's own error text.
            if (!dr.Resuelta) { Avisar(ResultadoRenglon.Fallido, dr.Error!, null, null, idTd); continue; }

            // Cuenta de Descuentos sobre ventas.
            (CuentasIngresos cuentas, string faltaCuenta) = CuentasDelRenglon(cnn, tasas, cache, idTd);
            // A non-empty faltaCuenta names the role whose account is missing for this store, and
            // that fails the invoice.
            if (faltaCuenta.Length > 0)
            {
                Avisar(ResultadoRenglon.Fallido,
                    "Falta capturar la cuenta de Descuentos sobre ventas (rol " + faltaCuenta + "): el descuento no se asienta contra Ventas.",
                    null, null, idTd); continue;
            }

            (IReadOnlyList<PartidaIngreso> partidas, string errL) = PolizaDescuentoPactadoPlan.Construir(
                caso with { IdTienda = idTd, FoliosVenta = foliosVenta }, cuentas);
            // The plan's error text decides the outcome: the exact no-active-credit message is an
            // omission, and any other error is a failure. An empty result without an error is
            // reported with a fixed message.
            if (errL.Length > 0 || partidas.Count == 0)
            {
                Avisar(errL == "El descuento de la factura ya no tiene abono vivo en la cuenta del cliente (su venta se canceló): no lleva póliza." ? ResultadoRenglon.Omitido : ResultadoRenglon.Fallido,
                    errL.Length > 0 ? errL : "La devolución no regresó dinero ni costo: no hay nada que asentar.",
                    null, null, idTd); continue;
            }

            // The folio combines the plan's folio with the razón social suffix, and the concept
            // appends the store and the razón social text when they apply.
            string folioBase = PolizaDescuentoPactadoPlan.Folio(f.Serie, f.Folio) + rc.Sufijo(dr.IdRazonSocial, f.Fecha);
            string concepto = $"Descuento pactado en la factura {folioFactura} (tickets {foliosVenta})" +
                (idTd.HasValue ? $", tienda {idTd.Value}" : "") + rc.EnConcepto(dr.IdRazonSocial, f.Fecha);
            // In preview mode nothing is written; the row is marked PorContabilizar and shows the
            // concept and the folio that would be used.
            if (!escribir)
            {
                Avisar(ResultadoRenglon.PorContabilizar, concepto, null, folioBase, idTd);
                continue;
            }

            // A null policy id means registration failed, and the returned key becomes the
            // message. Otherwise the key tells apart a policy that already existed from one
            // written now.
            int? idPoliza = RegistrarDocumento("Ingresos", "DescuentoPactadoCliente",
                f.IdFactura, folioBase, concepto, partidas, f.Fecha.Date, idTd,
                TipoPoliza.Ingreso, "DescuentoPactadoCliente", r.IdLote, out string clave, dr.IdRazonSocial);
            Avisar(idPoliza is null ? ResultadoRenglon.Fallido : (PolizaLibro.YaEstaba(clave) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado),
                idPoliza is null ? clave : concepto, idPoliza, folioBase, idTd);
        }

        // Los ya procesados también quedan registrados en la lista del lote.
        if (yaAsentados > 0)
        {
            // A single summary row stands for all skipped invoices: it has no document id, uses
            // the folio "DSC" and the range end date, and carries an amount of 0 with the count in
            // the count field.
            r.Renglones.Add(new RenglonLote("DescuentoPactadoCliente", null, "DSC", hasta, 0m,
                ResultadoRenglon.YaEstaba, $"{yaAsentados} descuento(s) pactado(s) ya contabilizado(s).",
                null, yaAsentados, null));
        }
    }
}
