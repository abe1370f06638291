using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Impresion;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Reporte de venta del mesero en papel: resumen, cuentas, formas de pago, comisión, venta por
/// categoría y por artículo, y transferencias.
///
/// Hay dos formas de impresión con el mismo contenido. <see cref="Armar"/> da renglones de texto al
/// ancho del rollo. <see cref="Estructurado"/> da bloques que la impresora acomoda al ancho que tenga.
/// </summary>
public static class ReporteMeseroPapel
{
    /// <summary>Ancho mínimo en columnas mono.</summary>
    public const int ColumnasMinimas = 32;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const string NoSePudoLeer = "NO SE PUDO LEER";

    private static string Dinero(decimal v) => v.ToString("#,##0.00", Inv);

    private static string Cantidad(decimal v) => v.ToString("#,##0.###", Inv);

    /// <summary>
    /// Abreviatura de una forma de pago: hasta tres letras, la primera en mayúscula. Cuando el nombre no
    /// trae letras, o llega vacío, da "?".
    /// </summary>
    public static string Abreviatura(string nombreForma)
    {
        // Only letters count, so spaces, digits and punctuation are skipped before taking three.
        // For example, "T. crédito" gives "Tcr" and "Efectivo" gives "Efe".
        var letras = new string((nombreForma ?? string.Empty).Where(char.IsLetter).Take(3).ToArray());
        if (letras.Length == 0) return "?";
        // The range [1..] is empty for a one-letter name, so "x" gives "X".
        return char.ToUpper(letras[0], Inv) + letras[1..].ToLower(Inv);
    }

    /// <summary>
    /// La forma de cobro de una cuenta para la tabla del papel: una forma, "Mix" cuando se cobró con
    /// varias, y "Cré" cuando no tiene pagos o todos quedaron a crédito a nombre del cliente.
    /// </summary>
    public static string FormaDelTicket(TicketMesero t, IReadOnlyDictionary<int, string> nombres)
    {
        // Null Pagos is treated as no payments, which gives "Cré".
        var pagos = t.Pagos ?? System.Array.Empty<PagoTicket>();
        var ids = pagos.Select(p => p.IdFormaPago).Distinct().ToList();
        // Credit applies only when every payment is client credit. A credit payment plus a payment
        // in another form has two ids and falls to "Mix".
        if (ids.Count == 0 || pagos.All(p => p.EsCreditoClientes)) return "Cré";
        if (ids.Count > 1) return "Mix";
        // A form id with no entry in nombres, or a null map, passes null to Abreviatura, which
        // prints "?".
        return Abreviatura(nombres != null && nombres.TryGetValue(ids[0], out var n) ? n : null);
    }

    /// <summary>
    /// Consumo y propina por forma de pago, de mayor a menor consumo. La propina es la del reparto
    /// dentro de cada forma (ver <see cref="PropinaPorForma"/>).
    /// </summary>
    public static ResumenFormas PorForma(IReadOnlyList<TicketMesero> tickets)
    {
        var consumoPorForma = new Dictionary<int, decimal>();
        var propinaPorForma = new Dictionary<int, decimal>();
        var sinPago = 0m;
        var propinaProrrateada = 0m;
        foreach (var t in tickets ?? System.Array.Empty<TicketMesero>())
        {
            // Null Pagos counts as zero paid. The whole ticket total then goes to sinPago.
            var pagos = t.Pagos ?? System.Array.Empty<PagoTicket>();
            foreach (var p in pagos)
                consumoPorForma[p.IdFormaPago] = (consumoPorForma.TryGetValue(p.IdFormaPago, out var c) ? c : 0m) + p.Monto;
            var reparto = PropinaPorForma.Repartir(pagos);
            foreach (var (forma, monto) in reparto.PorForma)
                propinaPorForma[forma] = (propinaPorForma.TryGetValue(forma, out var ac) ? ac : 0m) + monto;
            // Each ticket adds whatever its payments do not cover. For example, a total of 500
            // with 300 paid adds 200. An overpaid ticket adds a negative amount, which offsets the
            // others.
            sinPago += t.Total - pagos.Sum(p => p.Monto);
            // When the split is estimated, the whole tip of the ticket is reported as prorated,
            // not only the estimated share.
            if (reparto.Estimada) propinaProrrateada += pagos.Sum(p => p.Propina);
        }

        // The union keeps a form that received only tip. Rows with both amounts at zero are
        // dropped. Ties on consumption are ordered by id so the order does not change between
        // prints.
        var filas = consumoPorForma.Keys.Union(propinaPorForma.Keys)
            .Select(id => new ResumenForma(
                id,
                consumoPorForma.TryGetValue(id, out var co) ? co : 0m,
                propinaPorForma.TryGetValue(id, out var pr) ? pr : 0m))
            .Where(f => f.Consumo != 0m || f.Propina != 0m)
            .OrderByDescending(f => f.Consumo)
            .ThenBy(f => f.IdFormaPago)
            .ToList();
        return new ResumenFormas(filas, sinPago, propinaProrrateada);
    }

    /// <summary>
    /// Papel en renglones de texto, al ancho de columnas dado (nunca menos de <see cref="ColumnasMinimas"/>).
    /// </summary>
    public static List<string> Armar(DatosReporteMesero d, int columnas)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        // A narrower width is raised to 32, so every fixed label below is sized against at least
        // 32 columns.
        var c = Math.Max(ColumnasMinimas, columnas);
        var r = new List<string>();

        // The order of these calls is the order of the sections on paper.
        Encabezado(r, d, c);
        Resumen(r, d, c);
        Cuentas(r, d, c);
        Formas(r, d, c);
        Comision(r, d, c);
        Agrupado(r, "VENTA POR CATEGORÍAS", "CATEGORÍA", d.EstadoCategorias, d.Categorias, d, c);
        Agrupado(r, "VENTA POR ARTÍCULO", "ARTÍCULO", d.EstadoArticulos, d.Articulos, d, c);
        Transferencias(r, d, c);
        return r;
    }

    private static void Encabezado(List<string> r, DatosReporteMesero d, int c)
    {
        Centrado(r, d.Tienda, c);
        // Hasta is treated as the exclusive end. Without hours, a Hasta that falls the day after
        // Desde is a single day. Otherwise the last day shown is Hasta minus one. For example,
        // Desde on the 1st and Hasta on the 4th prints "del 1 al 3".
        var rango = d.VentanaConHora
            ? "Reporte del " + FormatoFechaDocumento.FechaHora(d.Desde) + " al " + FormatoFechaDocumento.FechaHora(d.Hasta)
            : d.Hasta.Date == d.Desde.Date.AddDays(1)
                ? "Reporte del día: " + FormatoFechaDocumento.SoloFecha(d.Desde)
                : "Reporte del " + FormatoFechaDocumento.SoloFecha(d.Desde) + " al " + FormatoFechaDocumento.SoloFecha(d.Hasta.Date.AddDays(-1));
        Centrado(r, rango, c);
        Centrado(r, "Impreso: " + FormatoFechaDocumento.FechaHora(d.Impreso), c);
        r.Add(string.Empty);
        Centrado(r, "REPORTE DE VENTA DEL MESERO", c);
        // The trim drops the trailing " · " when the name is null or empty, so "7 · " prints as
        // "7". It also drops trailing spaces from the name itself.
        Centrado(r, ("Mesero: " + d.IdMesero.ToString(Inv) + " · " + d.Mesero).TrimEnd(' ', '·'), c);
        r.Add(new string('-', c));
    }

    private static void Resumen(List<string> r, DatosReporteMesero d, int c)
    {
        if (d.EstadoConteos == EstadoBloque.Legible)
        {
            Par(r, "Comensales", d.Comensales.ToString("#,##0", Inv), c);
            Par(r, "Cuentas atendidas", (d.Abiertas + d.Cobradas + d.Canceladas).ToString("#,##0", Inv), c);
            // Los tres estados se imprimen siempre, incluso en cero, para que la suma cuadre a la vista
            // y se note cuando hay cuentas de la ventana todavía abiertas al imprimir.
            Par(r, "  Abiertas (al imprimir)", d.Abiertas.ToString("#,##0", Inv), c);
            Par(r, "  Cobradas", d.Cobradas.ToString("#,##0", Inv), c);
            Par(r, "  Canceladas", d.Canceladas.ToString("#,##0", Inv), c);
        }
        else
        {
            Par(r, "Cuentas atendidas", NoSePudoLeer, c);
        }

        if (d.EstadoTickets != EstadoBloque.Legible)
        {
            Par(r, "Total de venta", NoSePudoLeer, c);
            return;
        }

        var tickets = d.Tickets;
        var total = tickets.Sum(x => x.Total);
        // Pagos is summed here without a null check, unlike in PorForma, so a ticket with null
        // Pagos throws here.
        var propina = tickets.Sum(x => x.Pagos.Sum(p => p.Propina));
        var subtotal = tickets.Sum(x => x.Subtotal);
        var impuestos = tickets.Sum(x => x.Impuestos);
        Par(r, "Total de venta", Dinero(total), c);
        Par(r, "Propina", Dinero(propina), c);
        Par(r, "Venta + propina", Dinero(total + propina), c);
        r.Add(string.Empty);
        Par(r, "Venta sin impuestos", Dinero(subtotal), c);
        // Discounts are informative only. They are not part of the control below, because the
        // subtotal already has them subtracted.
        Par(r, "Descuentos aplicados (ya restados)", Dinero(tickets.Sum(x => x.Descuento)), c);
        Par(r, "IVA e IEPS", Dinero(impuestos), c);
        Par(r, "Venta generada", Dinero(total), c);
        // Control: la venta sin impuestos más los impuestos tiene que ser la venta generada. Se imprime
        // sólo cuando no cuadra.
        if (subtotal + impuestos != total)
            Par(r, "Diferencia", Dinero(total - subtotal - impuestos), c);
    }

    private static void Cuentas(List<string> r, DatosReporteMesero d, int c)
    {
        Titulo(r, "CUENTAS Y FORMAS DE PAGO", c);
        if (d.EstadoTickets != EstadoBloque.Legible) { r.Add(NoSePudoLeer); return; }
        // This return also keeps the Max calls below off an empty list, where they would throw.
        if (d.Tickets.Count == 0) { r.Add("Sin cuentas cobradas"); return; }

        var renglones = d.Tickets.Select(t =>
        {
            var propina = t.Pagos.Sum(p => p.Propina);
            return (
                Folio: t.Folio ?? string.Empty,
                Mesa: string.IsNullOrWhiteSpace(t.Mesa) ? "-" : t.Mesa.Trim(),
                Consumo: Dinero(t.Total),
                Prop: Dinero(propina),
                Tot: Dinero(t.Total + propina),
                Fp: FormaDelTicket(t, d.NombresForma));
        }).ToList();

        // El monto se parte en Consumo, Propina y Total porque un número solo no dice cuánto del
        // ingreso es de la propina.
        int wF = Math.Max(5, renglones.Max(f => f.Folio.Length));
        // Each minimum is the length of its header ("FOLIO" 5, "MESA" 4, "CONSUMO" 7, "PROPINA" 7,
        // "TOTAL" 5). The money widths also consider the totals row, which can be wider than any
        // single account.
        int wM = Math.Max(4, renglones.Max(f => f.Mesa.Length));
        int wC = Math.Max(7, Math.Max(Dinero(d.Tickets.Sum(t => t.Total)).Length, renglones.Max(f => f.Consumo.Length)));
        int wP = Math.Max(7, Math.Max(Dinero(d.Tickets.Sum(t => t.Pagos.Sum(p => p.Propina))).Length, renglones.Max(f => f.Prop.Length)));
        var total = Dinero(d.Tickets.Sum(t => t.Total));
        var propinaSum = Dinero(d.Tickets.Sum(t => t.Pagos.Sum(p => p.Propina)));
        var totalConPropina = Dinero(d.Tickets.Sum(t => t.Total) + d.Tickets.Sum(t => t.Pagos.Sum(p => p.Propina)));
        int wT = Math.Max(5, Math.Max(Dinero(d.Tickets.Sum(t => t.Total + t.Pagos.Sum(p => p.Propina))).Length, renglones.Max(f => f.Tot.Length)));

        string Linea(string f, string m, string co, string pr, string to, string fp)
            => f.PadRight(wF) + " " + m.PadRight(wM) + " " + co.PadLeft(wC) + " " + pr.PadLeft(wP) + " " + to.PadLeft(wT) + " " + fp.PadRight(3);

        // Cuando la tabla completa cabe en el ancho, cada cuenta va en un solo renglón.
        if (wF + wM + wC + wP + wT + 3 + 5 <= c)
        {
            // TrimEnd removes the padding of the last column so no line ends in spaces.
            r.Add(Linea("FOLIO", "MESA", "CONSUMO", "PROPINA", "TOTAL", "F.P").TrimEnd());
            foreach (var f in renglones)
                r.Add(Linea(f.Folio, f.Mesa, f.Consumo, f.Prop, f.Tot, f.Fp).TrimEnd());
            r.Add(new string('-', c));
            r.Add(Linea("Total:", "", total, propinaSum, totalConPropina, "").TrimEnd());
            return;
        }

        // Si no cabe, arriba van el folio, la mesa y la forma, y abajo los tres importes: en una sola
        // línea cuando caben, y si no, cada uno como par etiqueta-valor.
        var importesEnUno = 4 + wC + wP + wT <= c;

        Arriba(r, "FOLIO MESA", "F.P", c);
        // The amounts header is printed only in the one-line layout. In the pair layout each
        // amount carries its own label.
        if (importesEnUno) r.Add(ImportesEnUno("CONSUMO", "PROPINA", "TOTAL"));
        foreach (var f in renglones)
        {
            Arriba(r, f.Folio + " " + f.Mesa, f.Fp, c);
            ImportesDeCuenta(f.Consumo, f.Prop, f.Tot);
        }
        r.Add(new string('-', c));
        r.Add("Total:");
        // The totals use the same layout choice as the accounts, so they line up under them.
        ImportesDeCuenta(total, propinaSum, totalConPropina);

        string ImportesEnUno(string co, string pr, string to) => "  " + co.PadLeft(wC) + " " + pr.PadLeft(wP) + " " + to.PadLeft(wT);

        void ImportesDeCuenta(string co, string pr, string to)
        {
            if (importesEnUno) r.Add(ImportesEnUno(co, pr, to));
            else
            {
                Par(r, "  Consumo", co, c);
                Par(r, "  Propina", pr, c);
                Par(r, "  Total", to, c);
            }
        }
    }

    private static void Formas(List<string> r, DatosReporteMesero d, int c)
    {
        Titulo(r, "FORMAS DE PAGO", c);
        if (d.EstadoTickets != EstadoBloque.Legible) { r.Add(NoSePudoLeer); return; }

        var resumen = PorForma(d.Tickets);
        foreach (var f in resumen.Formas)
        {
            // El nombre de la forma va completo.
            var nombre = d.NombresForma.TryGetValue(f.IdFormaPago, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n.Trim()
                : "Forma " + f.IdFormaPago.ToString(Inv);
            // The name is wrapped rather than cut, so a long name takes several lines.
            r.AddRange(TicketTexto.Envolver(nombre, c));
            // Las cifras de la forma van sangradas un nivel bajo su nombre.
            Par(r, "  Consumo", Dinero(f.Consumo), c);
            Par(r, "  Propina", Dinero(f.Propina), c);
            Par(r, "  Total", Dinero(f.Consumo + f.Propina), c);
        }
        if (resumen.SinPagoRegistrado != 0m)
            Par(r, "Sin pago registrado (crédito)", Dinero(resumen.SinPagoRegistrado), c);

        // Unpaid (credit) consumption is added back, so this consumption matches the sales total
        // in the summary even when part was not paid.
        var consumo = resumen.Formas.Sum(f => f.Consumo) + resumen.SinPagoRegistrado;
        var propina = resumen.Formas.Sum(f => f.Propina);
        r.Add(new string('-', c));
        Par(r, "Consumo", Dinero(consumo), c);
        Par(r, "Propina", Dinero(propina), c);
        Par(r, "Total", Dinero(consumo + propina), c);
        // This note appears only when some mixed payment had its tip estimated, warning that the
        // per-form tips are a split and not recorded amounts.
        if (resumen.PropinaProrrateada != 0m)
            r.AddRange(TicketTexto.Envolver("* Propina de cobros mixtos prorrateada: " + Dinero(resumen.PropinaProrrateada), c));
    }

    private static void Comision(List<string> r, DatosReporteMesero d, int c)
    {
        // NoLegible omits the section, title included. NoSePudoLeer keeps the title and shows the
        // message, so a read failure stays visible.
        if (d.EstadoComision == EstadoBloque.NoLegible) return;
        Titulo(r, "COMISIÓN DEVENGADA", c);
        if (d.EstadoComision == EstadoBloque.NoSePudoLeer) { r.Add(NoSePudoLeer); return; }
        if (!d.ComisionConfigurada) { r.Add("Sin comisión configurada"); return; }
        Par(r, "Comisión", Dinero(d.Comision), c);
    }

    /// <summary>Categorías y artículos llevan el mismo cuerpo: nombre, cantidad, monto.</summary>
    private static void Agrupado(List<string> r, string titulo, string encabezado, EstadoBloque estado,
        IReadOnlyList<RenglonVentaAgrupada> renglones, DatosReporteMesero d, int c)
    {
        if (estado == EstadoBloque.NoLegible) return;
        Titulo(r, titulo, c);
        if (estado == EstadoBloque.NoSePudoLeer) { r.Add(NoSePudoLeer); return; }
        // The empty check comes before the Max calls, which would throw on an empty list.
        if (renglones.Count == 0) { r.Add("Sin ventas"); return; }

        // El nombre va entero y va primero; la cantidad y el monto se alinean a la derecha, y bajan a su
        // propio renglón cuando no caben junto al nombre.
        var anchoCantidad = Math.Max(4, renglones.Max(x => Cantidad(x.Cantidad).Length));
        var anchoMonto = Math.Max(5, renglones.Max(x => Dinero(x.Subtotal).Length));
        static string Derecha(string q, string m, int aq, int am) => q.PadLeft(aq) + " " + m.PadLeft(am);

        // The header goes through Par, like the rows, so it uses the same right alignment as the
        // figures.
        Par(r, encabezado, Derecha("CANT", "MONTO", anchoCantidad, anchoMonto), c);
        foreach (var x in renglones)
            Par(r, (x.Nombre ?? string.Empty), Derecha(Cantidad(x.Cantidad), Dinero(x.Subtotal), anchoCantidad, anchoMonto), c);

        var subtotal = renglones.Sum(x => x.Subtotal);
        var impuestos = renglones.Sum(x => x.Impuestos);
        var total = renglones.Sum(x => x.Total);
        r.Add(new string('-', c));
        Par(r, "Subtotal", Dinero(subtotal), c);
        Par(r, "IVA e IEPS", Dinero(impuestos), c);
        Par(r, "Total", Dinero(total), c);
        // This compares the group total against the collected tickets only when those could be
        // read. Any gap, positive or negative, is printed.
        if (d.EstadoTickets == EstadoBloque.Legible && d.Tickets.Sum(t => t.Total) != total)
            r.AddRange(TicketTexto.Envolver("Diferencia contra lo cobrado: " + Dinero(d.Tickets.Sum(t => t.Total) - total), c));
    }

    private static void Transferencias(List<string> r, DatosReporteMesero d, int c)
    {
        if (d.EstadoTransferencias == EstadoBloque.NoLegible) return;
        Titulo(r, "TRANSFERENCIAS", c);
        if (d.EstadoTransferencias == EstadoBloque.NoSePudoLeer) { r.Add(NoSePudoLeer); return; }
        if (d.Transferencias.Count == 0) { r.Add("Sin transferencias"); return; }

        // Transfers are sorted by time here regardless of the order in which they arrive.
        foreach (var t in d.Transferencias.OrderBy(x => x.Hora))
        {
            var mesa = string.IsNullOrWhiteSpace(t.Mesa) ? string.Empty : " · Mesa " + t.Mesa.Trim();
            r.AddRange(TicketTexto.Envolver(FormatoFechaDocumento.SoloHora(t.Hora) + " " + t.FolioComanda + mesa, c));
            // El movimiento va en sus propios renglones, sangrado.
            foreach (var l in TicketTexto.Envolver((t.Entrego ? "Entregó a " : "Recibió de ") + t.OtroMesero, c - 2))
                r.Add("  " + l);
        }
    }

    /// <summary>
    /// Contrapartida estructurada del papel. No reparte renglones a mano: la impresora acomoda los pares,
    /// las tablas y las notas al ancho que tenga el rollo en turno.
    /// </summary>
    public static PapelEstructurado Estructurado(DatosReporteMesero d)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        var bloques = new List<BloquePapel>();

        // ---- Resumen: cuentas y totales.
        var resumen = new List<ParPapel>();
        // This mirrors Resumen in the text version. The fourth argument is the indent level that
        // subordinates the three states.
        if (d.EstadoConteos == EstadoBloque.Legible)
        {
            resumen.Add(new ParPapel("Comensales", d.Comensales.ToString("#,##0", Inv), false, 0, false));
            resumen.Add(new ParPapel("Cuentas atendidas", (d.Abiertas + d.Cobradas + d.Canceladas).ToString("#,##0", Inv), false, 0, false));
            // Los tres estados siempre, incluso en cero, y subordinados a las cuentas atendidas.
            resumen.Add(new ParPapel("Abiertas (al imprimir)", d.Abiertas.ToString("#,##0", Inv), false, 1, false));
            resumen.Add(new ParPapel("Cobradas", d.Cobradas.ToString("#,##0", Inv), false, 1, false));
            resumen.Add(new ParPapel("Canceladas", d.Canceladas.ToString("#,##0", Inv), false, 1, false));
        }
        else
        {
            resumen.Add(new ParPapel("Cuentas atendidas", NoSePudoLeer, false, 0, false));
        }

        if (d.EstadoTickets != EstadoBloque.Legible)
        {
            resumen.Add(new ParPapel("Total de venta", NoSePudoLeer, false, 0, false));
            bloques.Add(new ParesPapel { Titulo = "RESUMEN", Pares = resumen });
        }
        else
        {
            var tickets = d.Tickets;
            var total = tickets.Sum(x => x.Total);
            var propina = tickets.Sum(x => x.Pagos.Sum(p => p.Propina));
            var subtotal = tickets.Sum(x => x.Subtotal);
            var impuestos = tickets.Sum(x => x.Impuestos);
            resumen.Add(new ParPapel("Total de venta", Dinero(total), false, 0, false));
            resumen.Add(new ParPapel("Propina", Dinero(propina), false, 0, false));
            resumen.Add(new ParPapel("Venta + propina", Dinero(total + propina), true, 0, false));
            bloques.Add(new ParesPapel { Titulo = "RESUMEN", Pares = resumen });

            var desgloque = new List<ParPapel>
            {
                new("Venta sin impuestos", Dinero(subtotal), false, 0, false),
                new("Descuentos aplicados (ya restados)", Dinero(tickets.Sum(x => x.Descuento)), false, 0, false),
                new("IVA e IEPS", Dinero(impuestos), false, 0, false),
                new("Venta generada", Dinero(total), true, 0, false),
            };
            // As on the text version, the difference line is added only when subtotal plus taxes
            // does not equal the total.
            if (subtotal + impuestos != total)
                desgloque.Add(new("Diferencia", Dinero(total - subtotal - impuestos), false, 0, true));
            bloques.Add(new ParesPapel { Titulo = "DESGLOSE DE LA VENTA", Pares = desgloque });
        }

        // ---- Cuentas y formas de pago: una fila por cuenta, con consumo y propina por separado.
        if (d.EstadoTickets != EstadoBloque.Legible)
        {
            bloques.Add(new NotaPapel { Titulo = "CUENTAS Y FORMAS DE PAGO", Texto = NoSePudoLeer, Estilo = EstiloNota.Alerta });
        }
        else
        {
            // Each row carries two forms: the cells for the wide table and two LineaRollo lines
            // for a narrow roll.
            var filas = d.Tickets.Select<TicketMesero, RenglonPapel>(t =>
            {
                var propinaT = t.Pagos.Sum(p => p.Propina);
                var tieneMesa = !string.IsNullOrWhiteSpace(t.Mesa);
                var mesa = tieneMesa ? t.Mesa.Trim() : "Sin mesa";
                var fp = FormaDelTicket(t, d.NombresForma);
                var folio = t.Folio ?? string.Empty;
                // En el rollo, cada cuenta va en dos renglones: folio, mesa y forma; debajo consumo,
                // propina y total.
                return new RenglonPapel(
                    new[] { folio, mesa, Dinero(t.Total), Dinero(propinaT), Dinero(t.Total + propinaT), fp },
                    new[]
                    {
                        new LineaRollo(folio + (tieneMesa ? " · Mesa " + mesa : " · Sin mesa"), fp, true, 0),
                        new LineaRollo("Consumo " + Dinero(t.Total) + " · Propina " + Dinero(propinaT),
                            Dinero(t.Total + propinaT), false, 1)
                    });
            }).ToList();
            bloques.Add(new TablaPapel
            {
                Titulo = "CUENTAS Y FORMAS DE PAGO",
                Columnas = new[]
                {
                    new ColumnaPapel("Folio", 150f), new ColumnaPapel("Mesa", 150f, false, true, false),
                    new ColumnaPapel("Consumo", 120f, Derecha: true), new ColumnaPapel("Propina", 110f, Derecha: true),
                    new ColumnaPapel("Total", 120f, Derecha: true), new ColumnaPapel("F.P.", 60f)
                },
                Renglones = filas,
                SiVacia = "Sin cuentas cobradas"
            });
            // The totals block is skipped with no accounts. The table itself still shows its
            // SiVacia text.
            if (d.Tickets.Count > 0)
            {
                var consumo = d.Tickets.Sum(t => t.Total);
                var propina = d.Tickets.Sum(t => t.Pagos.Sum(p => p.Propina));
                bloques.Add(new ParesPapel { Pares = new[]
                {
                    new ParPapel("Consumo", Dinero(consumo), false, 0, false),
                    new ParPapel("Propina", Dinero(propina), false, 0, false), new ParPapel("Total", Dinero(consumo + propina), true, 0, false)
                }});
            }
        }

        // ---- Formas de pago: la forma y, sangradas, sus cifras.
        if (d.EstadoTickets != EstadoBloque.Legible)
        {
            bloques.Add(new NotaPapel { Titulo = "FORMAS DE PAGO", Texto = NoSePudoLeer, Estilo = EstiloNota.Alerta });
        }
        else
        {
            var resumenFormas = PorForma(d.Tickets);
            var pares = new List<ParPapel>();
            foreach (var f in resumenFormas.Formas)
            {
                // Same fallback as the text version: a missing or blank name prints as "Forma "
                // plus its id.
                var nombre = !d.NombresForma.TryGetValue(f.IdFormaPago, out var n) || string.IsNullOrWhiteSpace(n)
                    ? "Forma " + f.IdFormaPago.ToString(Inv)
                    : n.Trim();
                // The form name is a pair with an empty value, acting as the header of the
                // indented figures below it.
                pares.Add(new ParPapel(nombre, string.Empty, false, 0, true));
                pares.Add(new ParPapel("Consumo", Dinero(f.Consumo), false, 1, false));
                pares.Add(new ParPapel("Propina", Dinero(f.Propina), false, 1, false));
                pares.Add(new ParPapel("Total", Dinero(f.Consumo + f.Propina), false, 1, false));
            }
            if (resumenFormas.SinPagoRegistrado != 0m)
                pares.Add(new ParPapel("Sin pago registrado (crédito)", Dinero(resumenFormas.SinPagoRegistrado), false, 0, false));
            bloques.Add(new ParesPapel { Titulo = "FORMAS DE PAGO", Pares = pares });

            // The credit amount is added back, as in the text version, so the totals match the
            // summary.
            var consumo = resumenFormas.Formas.Sum(f => f.Consumo) + resumenFormas.SinPagoRegistrado;
            var propina = resumenFormas.Formas.Sum(f => f.Propina);
            bloques.Add(new ParesPapel { Pares = new[]
            {
                new ParPapel("Consumo", Dinero(consumo), false, 0, false),
                new ParPapel("Propina", Dinero(propina), false, 0, false), new ParPapel("Total", Dinero(consumo + propina), true, 0, false)
            }});
            if (resumenFormas.PropinaProrrateada != 0m)
                bloques.Add(new NotaPapel { Texto = "* Propina de cobros mixtos prorrateada: " + Dinero(resumenFormas.PropinaProrrateada), Estilo = EstiloNota.Tenue });
        }

        // ---- Comisión devengada.
        if (d.EstadoComision != EstadoBloque.NoLegible)
        {
            if (d.EstadoComision == EstadoBloque.NoSePudoLeer)
                bloques.Add(new NotaPapel { Titulo = "COMISIÓN DEVENGADA", Texto = NoSePudoLeer, Estilo = EstiloNota.Alerta });
            else if (!d.ComisionConfigurada)
                bloques.Add(new NotaPapel { Titulo = "COMISIÓN DEVENGADA", Texto = "Sin comisión configurada" });
            else
                bloques.Add(new ParesPapel { Titulo = "COMISIÓN DEVENGADA", Pares = new[] { new ParPapel("Comisión", Dinero(d.Comision), true, 0, false) } });
        }

        // ---- Ventas por categoría y por artículo.
        AgrupadoEstructurado(bloques, "VENTA POR CATEGORÍAS", "Categoría", d.EstadoCategorias, d.Categorias, d);
        AgrupadoEstructurado(bloques, "VENTA POR ARTÍCULO", "Artículo", d.EstadoArticulos, d.Articulos, d);

        // ---- Transferencias: una fila por movimiento, en orden de hora.
        if (d.EstadoTransferencias != EstadoBloque.NoLegible)
        {
            if (d.EstadoTransferencias == EstadoBloque.NoSePudoLeer)
                bloques.Add(new NotaPapel { Titulo = "TRANSFERENCIAS", Texto = NoSePudoLeer, Estilo = EstiloNota.Alerta });
            else
                bloques.Add(new TablaPapel
                {
                    Titulo = "TRANSFERENCIAS",
                    Columnas = new[]
                    {
                        new ColumnaPapel("Hora", 90f), new ColumnaPapel("Comanda", 150f), new ColumnaPapel("Mesa", 100f),
                        new ColumnaPapel("Movimiento", 430f, false, true, false)
                    },
                    Renglones = d.Transferencias.OrderBy(x => x.Hora)
                        .Select(t =>
                        {
                            var hora = FormatoFechaDocumento.SoloHora(t.Hora);
                            var mesa = string.IsNullOrWhiteSpace(t.Mesa) ? string.Empty : t.Mesa.Trim();
                            var movimiento = (t.Entrego ? "Entregó a " : "Recibió de ") + t.OtroMesero;
                            // En el rollo: hora, comanda y mesa en un renglón; el movimiento debajo.
                            return new RenglonPapel(new[] { hora, t.FolioComanda, mesa, movimiento }, new[]
                            {
                                new LineaRollo(hora + " " + t.FolioComanda + (mesa.Length > 0 ? " · Mesa " + mesa : string.Empty), "", false, 0),
                                new LineaRollo(movimiento, string.Empty, false, 1)
                            });
                        })
                        .ToList(),
                    SiVacia = "Sin transferencias"
                });
        }

        return new PapelEstructurado
        {
            Titulo = "REPORTE DE VENTA DEL MESERO",
            Campos = new[]
            {
                new CampoPapel("Tienda", (d.Tienda ?? string.Empty).Trim()),
                new CampoPapel("Periodo", Periodo(d)),
                new CampoPapel("Mesero", (d.IdMesero.ToString(Inv) + " · " + d.Mesero).TrimEnd(' ', '·')),
                new CampoPapel("Impreso", FormatoFechaDocumento.FechaHora(d.Impreso))
            },
            Bloques = bloques
        };
    }

    /// <summary>
    /// This is the same period logic as Encabezado without the "Reporte" wording. A change to one
    /// should be made in the other.
    /// </summary>
    private static string Periodo(DatosReporteMesero d)
        => d.VentanaConHora
            ? "Del " + FormatoFechaDocumento.FechaHora(d.Desde) + " al " + FormatoFechaDocumento.FechaHora(d.Hasta)
            : d.Hasta.Date == d.Desde.Date.AddDays(1)
                ? FormatoFechaDocumento.SoloFecha(d.Desde)
                : "Del " + FormatoFechaDocumento.SoloFecha(d.Desde) + " al " + FormatoFechaDocumento.SoloFecha(d.Hasta.Date.AddDays(-1));

    /// <summary>
    /// Categorías y artículos llevan el mismo cuerpo: nombre, cantidad y monto; al cerrar, las sumas.
    /// </summary>
    private static void AgrupadoEstructurado(List<BloquePapel> bloques, string titulo, string encabezado, EstadoBloque estado,
        IReadOnlyList<RenglonVentaAgrupada> renglones, DatosReporteMesero d)
    {
        if (estado == EstadoBloque.NoLegible) return;
        if (estado == EstadoBloque.NoSePudoLeer) { bloques.Add(new NotaPapel { Titulo = titulo, Texto = NoSePudoLeer, Estilo = EstiloNota.Alerta }); return; }

        bloques.Add(new TablaPapel
        {
            Titulo = titulo,
            Columnas = new[]
            {
                new ColumnaPapel(encabezado, 470f, false, true, false), new ColumnaPapel("Cantidad", 130f, Derecha: true),
                new ColumnaPapel("Monto", 170f, Derecha: true)
            },
            // El nombre no se parte a mano: la impresora lo envuelve al ancho real del rollo.
            Renglones = renglones.Select(x => new RenglonPapel(new[]
            {
                x.Nombre ?? string.Empty, Cantidad(x.Cantidad), Dinero(x.Subtotal)
            }, new[]
            {
                // En el rollo: cantidad y nombre a la izquierda, monto a la derecha.
                new LineaRollo(Cantidad(x.Cantidad) + "  " + (x.Nombre ?? string.Empty), Dinero(x.Subtotal), false, 0)
            })).ToList(),
            SiVacia = "Sin ventas"
        });
        // The table is added even when empty so its SiVacia text prints. Only the sums and the
        // difference are skipped.
        if (renglones.Count == 0) return;
        var subtotal = renglones.Sum(x => x.Subtotal);
        var impuestos = renglones.Sum(x => x.Impuestos);
        var total = renglones.Sum(x => x.Total);
        // Al cerrar, las sumas del grupo.
        bloques.Add(new ParesPapel { Pares = new[]
        {
            new ParPapel("Subtotal", Dinero(subtotal), false, 0, false),
            new ParPapel("IVA e IEPS", Dinero(impuestos), false, 0, false),
            new ParPapel("Total", Dinero(total), true, 0, false)
        }});
        // The difference note depends on readable tickets, as in the text version.
        if (d.EstadoTickets == EstadoBloque.Legible)
        {
            var diferencia = d.Tickets.Sum(t => t.Total) - total;
            if (diferencia != 0m) bloques.Add(new NotaPapel { Texto = "Diferencia contra lo cobrado: " + Dinero(diferencia), Estilo = EstiloNota.Alerta });
        }
    }

    private static void Titulo(List<string> r, string titulo, int c)
    {
        r.Add(string.Empty);
        Centrado(r, titulo, c);
        r.Add(new string('-', c));
    }

    private static void Centrado(List<string> r, string texto, int c)
    {
        foreach (var l in TicketTexto.Envolver((texto ?? string.Empty).Trim(), c))
            r.Add(l.Length >= c ? l : new string(' ', (c - l.Length) / 2) + l);
    }

    /// <summary>
    /// Par etiqueta-valor. Sólo cae a dos renglones cuando la línea no entraría junta: entonces la
    /// etiqueta se envuelve y el valor va solo, alineado a la derecha.
    /// </summary>
    private static void Par(List<string> r, string etiqueta, string valor, int c)
    {
        // The 1 reserves at least one space between label and value. Exactly c characters still
        // fits on one line.
        if (etiqueta.Length + 1 + valor.Length <= c)
        {
            r.Add(TicketTexto.DosColumnas(etiqueta, valor, c));
            return;
        }
        // When the pair does not fit, only the label is wrapped. The value goes alone on the next
        // line, aligned right.
        r.AddRange(TicketTexto.Envolver(etiqueta, c));
        r.Add(TicketTexto.DosColumnas(string.Empty, valor, c));
    }

    /// <summary>Par izquierda-derecha para las líneas de folio y mesa con su forma de pago.</summary>
    private static void Arriba(List<string> r, string izquierda, string derecha, int c)
    {
        if (izquierda.Length + 1 + derecha.Length <= c)
        {
            r.Add(TicketTexto.DosColumnas(izquierda, derecha, c));
            return;
        }
        r.AddRange(TicketTexto.Envolver(izquierda, c));
        r.Add(TicketTexto.DosColumnas(string.Empty, derecha, c));
    }
}
