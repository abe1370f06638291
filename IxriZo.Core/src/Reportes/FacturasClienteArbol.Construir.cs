/*
 * Builds the customer → invoice → payment and item tree for the invoice report, with every amount
 * taken as of the cut date, and formats its one-line summary. Construir first buckets the payments
 * by invoice, dropping those with no known invoice or dated after the cut. It then works out each
 * invoice's balance, applies the state and payment filters, and emits a flat list of nodes. Each
 * node gets a sequential Id and points to its parent by IdPadre. Resumen reads only the totals and
 * counters that Construir leaves in the result.
 */
using System.Globalization;

namespace IxriZo.Core.Reportes;

public static partial class FacturasClienteArbol
{
    /// <summary>Las opciones del combo de estado fiscal, en el orden de <see cref="FiltroEstadoFiscal"/>.</summary>
    public static IReadOnlyList<string> OpcionesEstado { get; } =
        ["Todas", "Timbradas", "Pendientes de timbrar", "En proceso de cancelación", "Canceladas"];

    /// <summary>Las opciones del combo de pago, en el orden de <see cref="FiltroPagoFactura"/>.</summary>
    public static IReadOnlyList<string> OpcionesPago { get; } =
        ["Todas", "Con saldo pendiente", "Pagadas", "Con saldo a favor"];

    /// <summary>
    /// Arma el árbol cliente → factura → abonos (y artículos) con la conciliación de cada factura al corte:
    /// lo que un abono o una cancelación hizo después del día de corte no cuenta. Los filtros de estado y
    /// de pago se aplican sobre esa conciliación, y lo que dejan fuera se cuenta aparte.
    /// </summary>
    public static ResultadoFacturasCliente Construir(IReadOnlyList<FacturaCliente> facturas, IReadOnlyList<AbonoFactura> abonos,
        OpcionesFacturasCliente opciones, IReadOnlyList<ArticuloFactura>? articulos = null)
    {
        // El día de corte cuenta completo.
        DateTime? limite = opciones.Corte?.Date.AddDays(1);
        // The limit is midnight after the cut day. With a cut of 15/03 at 10:30, a date of 15/03
        // 23:59 counts and 16/03 00:00 does not. A missing cut or a missing date always counts.
        bool AlCorte(DateTime? fecha) => limite is null || fecha is null || fecha.Value < limite.Value;

        // Payment method by invoice id; if an id repeats, the last invoice wins. Later steps use
        // this map both to spot orphan payments and to check for PUE.
        var metodo = new Dictionary<int, string>();
        foreach (var f in facturas) metodo[f.IdFactura] = f.MetodoPago ?? "";

        int despues = 0, noVigentes = 0, huerfanos = 0, sobrePue = 0;
        var abonosDe = new Dictionary<int, List<AbonoFactura>>();
        foreach (var a0 in abonos ?? [])
        {
            // Orphans are checked before the date, so an orphan dated after the cut is counted
            // only as an orphan.
            if (!metodo.TryGetValue(a0.IdFactura, out var mp)) { huerfanos++; continue; }
            if (!AlCorte(a0.Fecha)) { despues++; continue; }
            // Cancelado después del corte: al corte seguía vigente.
            var a = a0.Cancelado && !AlCorte(a0.FechaCancelacion) ? a0 with { Cancelado = false } : a0;
            // Payments cancelled at the cut stay in the list and still appear as nodes.
            // ImporteAbono makes them add 0.
            if (a.Cancelado) noVigentes++;
            // This counts only payments, not credit notes, on invoices whose trimmed method is
            // PUE. Cancelled ones are included.
            if (a.Tipo == TipoAbonoFactura.Pago && string.Equals(mp.Trim(), "PUE", StringComparison.OrdinalIgnoreCase)) sobrePue++;
            if (!abonosDe.TryGetValue(a.IdFactura, out var l)) abonosDe[a.IdFactura] = l = [];
            l.Add(a);
        }

        int fueraEstado = 0, fueraPago = 0;
        var incluidas = new List<(FacturaCliente F, EstadoFiscalFactura Estado, SaldoFacturaCliente S, List<AbonoFactura> Abonos)>();
        foreach (var f in facturas)
        {
            // An invoice cancelled after the cut is treated as Timbrada, whatever its UUID.
            var estado = f.Estado == EstadoFiscalFactura.Cancelada && !AlCorte(f.FechaCancelacion) ? EstadoFiscalFactura.Timbrada : f.Estado;
            var suyos = abonosDe.TryGetValue(f.IdFactura, out var l) ? l : [];
            bool cancelada = estado == EstadoFiscalFactura.Cancelada;
            decimal cancelado = cancelada ? f.Total : 0m;
            decimal pagado = suyos.Where(a => a.Tipo == TipoAbonoFactura.Pago).Sum(ImporteAbono);
            decimal notas = suyos.Where(a => a.Tipo == TipoAbonoFactura.NotaCredito).Sum(ImporteAbono);
            // A negative net is money in the customer's favour. With Total 1000, pagado 600 and
            // notas 500, net is -100, so Saldo is 0 and AFavor is 100. A cancelled invoice of 1000
            // with 200 paid gives AFavor 200.
            decimal neto = f.Total - cancelado - pagado - notas;
            var s = new SaldoFacturaCliente(f.Total, cancelado, pagado, notas, Math.Max(0m, neto), Math.Max(0m, -neto), cancelada);

            // The state filter runs first, so an invoice that fails both filters is counted only
            // in fueraEstado.
            if (!PasaEstado(opciones.Estado, estado)) { fueraEstado++; continue; }
            if (!PasaPago(opciones.Pago, s)) { fueraPago++; continue; }
            incluidas.Add((f, estado, s, suyos));
        }

        // Items of invoices left out by the filters are never emitted or counted in nArticulos.
        var articulosDe = (articulos ?? []).GroupBy(a => a.IdFactura).ToDictionary(g => g.Key, g => g.ToList());
        var nodos = new List<NodoFacturas>();
        long id = 0;
        int nArticulos = 0;
        // Clients are grouped by IdCliente and sorted by the name on their first included invoice,
        // ignoring case under the current culture.
        foreach (var cliente in incluidas.GroupBy(x => x.F.IdCliente).OrderBy(g => g.First().F.Cliente, StringComparer.CurrentCultureIgnoreCase))
        {
            // One counter numbers every node starting at 1. A parent takes its Id before its
            // children, so each IdPadre refers to a node added earlier in the list.
            long idCliente = ++id;
            var primera = cliente.First().F;
            nodos.Add(new NodoFacturas
            {
                Id = idCliente, Nivel = NivelFacturas.Cliente, Concepto = primera.Cliente ?? "", Tipo = "Cliente",
                Documentos = cliente.Count(), IdCliente = primera.IdCliente, TipoCliente = primera.TipoCliente ?? "", Rfc = primera.Rfc ?? "",
                Total = cliente.Sum(x => x.S.Total), Cancelado = cliente.Sum(x => x.S.Cancelado), Pagado = cliente.Sum(x => x.S.Pagado),
                NotasCredito = cliente.Sum(x => x.S.NotasCredito), Saldo = cliente.Sum(x => x.S.Saldo), AFavor = cliente.Sum(x => x.S.AFavor),
            });
            // Invoices within a client are ordered by date; OrderBy keeps the input order on ties.
            foreach (var (f, estado, s, suyos) in cliente.OrderBy(x => x.F.Fecha))
            {
                long idFactura = ++id;
                nodos.Add(new NodoFacturas
                {
                    Id = idFactura, IdPadre = idCliente, Nivel = NivelFacturas.Factura, Concepto = f.Documento ?? "",
                    Tipo = f.EsGlobal ? "Factura global" : "Factura", Fecha = f.Fecha, Metodo = f.MetodoPago ?? "", Forma = f.FormaPago ?? "",
                    Estado = TextoEstado(estado), Tienda = f.Tienda ?? "", Tickets = f.Tickets ?? "", Uuid = f.Uuid ?? "",
                    IdCliente = f.IdCliente, TipoCliente = f.TipoCliente ?? "", Rfc = f.Rfc ?? "", IdFactura = f.IdFactura,
                    Total = s.Total, Cancelado = s.Cancelado, Pagado = s.Pagado, NotasCredito = s.NotasCredito, Saldo = s.Saldo, AFavor = s.AFavor,
                });
                foreach (var a in suyos.OrderBy(a => a.Fecha))
                {
                    // A payment fills Pagado and IdComplemento, and a credit note fills only
                    // NotasCredito. ImporteAbono gives 0 for both when cancelled.
                    bool pago = a.Tipo == TipoAbonoFactura.Pago;
                    nodos.Add(new NodoFacturas
                    {
                        Id = ++id, IdPadre = idFactura, Nivel = NivelFacturas.Abono, Concepto = a.Documento ?? "",
                        Tipo = pago ? "Pago" : "Nota de crédito", Fecha = a.Fecha, Parcialidad = a.Parcialidad, Forma = a.FormaPago ?? "",
                        Referencia = a.Referencia ?? "", Uuid = a.Uuid ?? "", IdCliente = f.IdCliente, IdComplemento = pago ? a.IdDocumento : 0,
                        Estado = a.Cancelado ? "Cancelado" : a.CancelacionEnProceso ? "En proceso de cancelación" : "Vigente",
                        Pagado = pago ? ImporteAbono(a) : 0m, NotasCredito = pago ? 0m : ImporteAbono(a),
                    });
                }
                // Under each invoice, its items follow all of its payments.
                foreach (var art in articulosDe.TryGetValue(f.IdFactura, out var arts) ? arts : [])
                {
                    nArticulos++;
                    nodos.Add(new NodoFacturas
                    {
                        Id = ++id, IdPadre = idFactura, Nivel = NivelFacturas.Articulo, Concepto = art.Nombre ?? "", Tipo = "Artículo",
                        Referencia = art.Clave ?? "", IdCliente = f.IdCliente, Cantidad = art.Cantidad, Precio = art.Precio,
                        Descuento = art.Descuento, Importe = art.Importe,
                    });
                }
            }
        }

        // Clientes counts distinct ids among the included invoices, so it matches the number of
        // client nodes.
        return new ResultadoFacturasCliente
        {
            Nodos = nodos,
            Clientes = incluidas.Select(x => x.F.IdCliente).Distinct().Count(),
            Facturas = incluidas.Count,
            Total = incluidas.Sum(x => x.S.Total),
            Cancelado = incluidas.Sum(x => x.S.Cancelado),
            Pagado = incluidas.Sum(x => x.S.Pagado),
            NotasCredito = incluidas.Sum(x => x.S.NotasCredito),
            Saldo = incluidas.Sum(x => x.S.Saldo),
            AFavor = incluidas.Sum(x => x.S.AFavor),
            FueraPorEstado = fueraEstado,
            FueraPorPago = fueraPago,
            AbonosDespuesDelCorte = despues,
            AbonosNoVigentes = noVigentes,
            ComplementosSobrePue = sobrePue,
            AbonosHuerfanos = huerfanos,
            Articulos = nArticulos,
        };
    }

    /// <summary>
    /// Todas, and any value not listed, lets every state through.
    /// </summary>
    private static bool PasaEstado(FiltroEstadoFiscal filtro, EstadoFiscalFactura estado) => filtro switch
    {
        FiltroEstadoFiscal.Timbradas => estado == EstadoFiscalFactura.Timbrada,
        FiltroEstadoFiscal.PendientesDeTimbrar => estado == EstadoFiscalFactura.PendienteTimbrar,
        FiltroEstadoFiscal.EnCancelacion => estado == EstadoFiscalFactura.EnCancelacion,
        FiltroEstadoFiscal.Canceladas => estado == EstadoFiscalFactura.Cancelada,
        _ => true,
    };

    /// <summary>
    /// Pagadas leaves out invoices cancelled at the cut, even though their Saldo is 0.
    /// </summary>
    private static bool PasaPago(FiltroPagoFactura filtro, SaldoFacturaCliente s) => filtro switch
    {
        FiltroPagoFactura.ConSaldo => s.Saldo > 0m,
        FiltroPagoFactura.Pagadas => !s.CanceladaAlCorte && s.Saldo == 0m,
        FiltroPagoFactura.ConSaldoAFavor => s.AFavor > 0m,
        _ => true,
    };

    /// <summary>La línea de resumen del árbol: cuántos, los montos y lo que quedó fuera.</summary>
    public static string Resumen(ResultadoFacturasCliente r, DateTime? corte)
    {
        // Negatives print as -$; the invariant culture fixes the comma for thousands and the dot
        // for decimals.
        static string D(decimal v) => v.ToString("$#,##0.00;-$#,##0.00", CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        sb.Append($"{r.Clientes:#,##0} cliente(s), {r.Facturas:#,##0} factura(s): total {D(r.Total)}, cancelado {D(r.Cancelado)}, " +
                  $"pagado {D(r.Pagado)}, notas de crédito {D(r.NotasCredito)}, saldo {D(r.Saldo)}, a favor {D(r.AFavor)}");
        if (corte is { } c) sb.Append(" al corte del " + c.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        sb.Append('.');
        // Only nonzero counters are written, each after three spaces.
        void Nota(int n, string texto) { if (n > 0) sb.Append($"   {n:#,##0} {texto}"); }
        Nota(r.FueraPorEstado, "factura(s) fuera por el estado fiscal.");
        Nota(r.FueraPorPago, "factura(s) fuera por el pago.");
        Nota(r.AbonosDespuesDelCorte, "abono(s) posteriores al corte no cuentan.");
        Nota(r.AbonosNoVigentes, "abono(s) cancelado(s) no restan.");
        Nota(r.ComplementosSobrePue, "complemento(s) de pago sobre facturas PUE.");
        Nota(r.AbonosHuerfanos, "abono(s) de facturas que no están en la consulta.");
        return sb.ToString();
    }
}
