using System.Globalization;

namespace IxriZo.Core.Impresion;

/// <summary>
/// El acuse de un movimiento de almacén —entrada, salida, traspaso o ajuste—,
/// a una columna para la tira y estructurado para el papel.
/// </summary>
public static class AcuseAlmacenRollo
{
    /// <summary>Título del movimiento: «RECEPCIÓN DE COMPRA», «TRASPASO ENTRE
    /// ALMACENES» o, para cualquier otro (salida, ajuste),
    /// «MOVIMIENTO DE ALMACÉN · &lt;TIPO&gt;».</summary>
    public static string Titulo(string tipoMovimiento)
    {
        var tipo = (tipoMovimiento ?? string.Empty).Trim();
        // Only an exact "Compra" counts as a purchase; "Transfer…" or "Traspaso…" prefixes both
        // count as transfers.
        if (tipo.Equals("Compra", StringComparison.OrdinalIgnoreCase)) return "RECEPCIÓN DE COMPRA";
        if (tipo.StartsWith("Transfer", StringComparison.OrdinalIgnoreCase)
            || tipo.StartsWith("Traspaso", StringComparison.OrdinalIgnoreCase))
            return "TRASPASO ENTRE ALMACENES";
        // ToUpper uses the invariant culture so the title does not change with the machine's
        // locale.
        return tipo.Length == 0 ? "MOVIMIENTO DE ALMACÉN" : "MOVIMIENTO DE ALMACÉN · " + tipo.ToUpper(Inv);
    }

    /// <summary>Dinero del acuse: $0.00, con signo para el ajuste negativo.</summary>
    public static string Dinero(decimal v)
        => (v < 0m ? "-$" : "$") + Math.Abs(v).ToString("#,##0.00", Inv);

    /// <summary>Cantidad con separador de miles y hasta tres decimales.</summary>
    public static string Cantidad(decimal v) => Cantidad(v, 3);

    /// <summary>Cantidad con hasta <paramref name="decimales"/> posiciones; los
    /// ceros de relleno no se imprimen.</summary>
    internal static string Cantidad(decimal v, int decimales)
        => v.ToString("#,##0." + new string('#', Math.Max(0, decimales)), Inv);

    /// <summary>Arma la tira del acuse.</summary>
    public static IReadOnlyList<string> Armar(DatosAcuseAlmacen d)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        // Width is held to at least 16 columns so the rule, field labels and signature line still
        // fit.
        var cols = Math.Max(16, d.Columnas);
        var regla = new string('-', cols);
        var l = new List<string>();

        foreach (var h in d.Encabezado) l.Add(Centrar(h, cols));
        if (d.Encabezado.Count > 0) l.Add(regla);

        foreach (var t in TicketTexto.Envolver(Titulo(d.TipoMovimiento), cols)) l.Add(Centrar(t, cols));
        l.Add(regla);
        Campo(l, "Folio", d.Folio, cols);
        Campo(l, "Fecha", d.FechaHora, cols);
        // The transfer test reads the built title, so it follows the same prefix rules as Titulo.
        var esTraspaso = Titulo(d.TipoMovimiento).StartsWith("TRASPASO", StringComparison.Ordinal);
        Campo(l, esTraspaso ? "Sale de" : "Almacén", d.Almacen, cols);
        Campo(l, "Llega a", d.AlmacenDestino, cols);
        Campo(l, "Proveedor", d.Proveedor, cols);
        Campo(l, "Factura", d.Referencia, cols);
        Campo(l, "UUID", d.Uuid, cols);
        // A purchase order id of 0 or less means none and the field is left out.
        if (d.IdOrdenCompra > 0) Campo(l, "Orden de compra", "#" + d.IdOrdenCompra.ToString(Inv), cols);
        Campo(l, "Capturó", d.Usuario, cols);

        l.Add(regla);
        decimal uds = 0m;
        foreach (var r in d.Renglones) {
            // The units total adds raw quantities across mixed units, so 2 KG plus 3 PZA prints 5.
            uds += r.Cantidad;
            foreach (var n in TicketTexto.Envolver((r.Clave + " " + r.Nombre).Trim(), cols)) l.Add(n);
            var izq = "  " + Cantidad(r.Cantidad) + (r.Unidad.Length > 0 ? " " + r.Unidad : string.Empty);
            // Si el renglón NO trae costo, la línea se queda en la cantidad: poner
            // x 0.00 dice que costó cero y sería mentira.
            if (r.CostoUnitario != 0m || r.Importe != 0m)
                ConImporte(l, izq + " x " + Dinero(r.CostoUnitario), Dinero(r.Importe), cols);
            else
                foreach (var n in TicketTexto.Envolver(izq, cols)) l.Add(n);
            // CRLF is normalized first so Windows line breaks don't leave stray carriage returns;
            // blank lines are dropped.
            foreach (var e in (r.Extra ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
                if (e.Trim().Length > 0)
                    foreach (var n in TicketTexto.Envolver(e, cols)) l.Add(n);
        }
        l.Add(regla);
        l.Add(TicketTexto.DosColumnas("Renglones: " + d.Renglones.Count.ToString(Inv), "Unidades: " + Cantidad(uds), cols));

        if (d.Totales.Count > 0) {
            l.Add(regla);
            foreach (var t in d.Totales) {
                if (t.Fuerte) l.Add(new string('=', cols));
                l.Add(TicketTexto.DosColumnas(t.Etiqueta, Dinero(t.Importe), cols));
            }
        }

        if (d.Pagos.Count > 0) {
            l.Add(regla);
            l.Add("Forma de pago:");
            foreach (var p in d.Pagos) {
                var nombre = "  " + (p.Key ?? string.Empty).Trim();
                var valor = Dinero(p.Value);
                // The 1 is the minimum single space between name and amount.
                if (nombre.Length + 1 + valor.Length <= cols)
                    l.Add(TicketTexto.DosColumnas(nombre, valor, cols));
                else {
                    // Nombre largo: envuelto con sangría y el importe a la
                    // derecha en su propio renglón.
                    foreach (var n in TicketTexto.Envolver(nombre.Trim(), Math.Max(1, cols - 2)))
                        l.Add("  " + n);
                    // Empty left side puts the amount alone, right-aligned, under the wrapped
                    // name.
                    l.Add(TicketTexto.DosColumnas(string.Empty, valor, cols));
                }
            }
        }

        if (d.Observaciones.Trim().Length > 0) {
            l.Add(regla);
            foreach (var n in TicketTexto.Envolver("Observaciones: " + d.Observaciones.Trim(), cols)) l.Add(n);
        }
        // The location notice goes after observations and right before signatures, with no rule
        // above it.
        if (d.AvisoUbicaciones.Trim().Length > 0)
            foreach (var n in TicketTexto.Envolver(d.AvisoUbicaciones.Trim(), cols)) l.Add(n);

        Firmas(l, esTraspaso
            ? new[] { "Entregó (sale)", "Recibió (llega)" }
            : new[] { "Entregó", "Recibió" }, cols);
        return l;
    }

    /// <summary>
    /// Al final, la fila de firmas: por cada etiqueta dos renglones en blanco,
    /// la raya centrada (hasta 28 columnas) y la etiqueta centrada debajo.
    /// </summary>
    internal static void Firmas(List<string> l, IEnumerable<string> etiquetas, int cols)
    {
        // The signature line is capped at 28 characters so it stays short on wide sheets.
        var raya = new string('_', Math.Min(cols, 28));
        foreach (var etiqueta in etiquetas) {
            l.Add(string.Empty);
            l.Add(string.Empty);
            l.Add(Centrar(raya, cols));
            foreach (var n in TicketTexto.Envolver((etiqueta ?? string.Empty).Trim(), cols)) l.Add(Centrar(n, cols));
        }
    }

    /// <summary>Campo «Etiqueta: valor», envuelto si hace falta. Vacío se omite.</summary>
    internal static void Campo(List<string> l, string etiqueta, string valor, int cols)
    {
        var v = (valor ?? string.Empty).Trim();
        // Empty or blank values skip the whole field, label included.
        if (v.Length == 0) return;
        foreach (var n in TicketTexto.Envolver(etiqueta + ": " + v, cols)) l.Add(n);
    }

    /// <summary>Izquierda a la izquierda y <paramref name="der"/> a la DERECHA en
    /// un mismo renglón, dejando <paramref name="sangria"/> columnas libres
    /// a la izquierda. Si no cabe, izquierda envuelta con la misma sangría e
    /// importe debajo, a la derecha.</summary>
    internal static void ConImporte(List<string> l, string izq, string der, int cols, int sangria = 0)
    {
        var margen = new string(' ', Math.Max(0, sangria));
        // An empty right side always takes the wrapped path, so no trailing gap is padded in.
        if (der.Length == 0 || sangria + izq.Length + 1 + der.Length > cols) {
            foreach (var n in TicketTexto.Envolver(izq, Math.Max(1, cols - margen.Length))) l.Add(margen + n);
            if (der.Length > 0) l.Add(der.PadLeft(cols));
        }
        else l.Add(TicketTexto.DosColumnas(margen + izq, der, cols));
    }

    internal static string Centrar(string texto, int cols)
    {
        var s = (texto ?? string.Empty).Trim();
        // Text as wide as the column or wider is returned unpadded; wrapping is left to the
        // caller.
        if (s.Length >= cols) return s;
        // Odd leftover space goes to the right: 5 characters in 10 columns get 2 leading spaces.
        return new string(' ', (cols - s.Length) / 2) + s;
    }

    /// <summary>
    /// El acuse estructurado para el impresor de papel, con las mismas firmas
    /// que la tira.
    /// </summary>
    public static PapelEstructurado Estructurado(DatosAcuseAlmacen d) {
        if (d == null) throw new ArgumentNullException(nameof(d));
        var titulo = AcuseAlmacenRollo.Titulo(d.TipoMovimiento);
        var traspaso = titulo.StartsWith("TRASPASO", System.StringComparison.Ordinal);

        // Los mismos campos que arma Armar, en orden; el folio va aparte.
        var campos = new List<CampoPapel> {
            new("Fecha", d.FechaHora),
            new(traspaso ? "Sale de" : "Almacén", d.Almacen),
            new("Llega a", d.AlmacenDestino),
            new("Proveedor", d.Proveedor),
            new("Factura", d.Referencia),
            new("UUID", d.Uuid),
            new("Orden de compra", d.IdOrdenCompra > 0 ? "#" + d.IdOrdenCompra.ToString(Inv) : string.Empty),
            new("Capturó", d.Usuario)
        };

        // Si el renglón no trae costo la línea se queda en la cantidad: poner
        // «x 0.00» dice que costó cero y sería mentira.
        var renglones = new List<RenglonPapel>();
        decimal uds = 0;
        foreach (var r in d.Renglones) {
            uds += r.Cantidad;
            // Same costed test as the ticket, so the sheet and the ticket agree on which rows show
            // money.
            var conCosto = r.CostoUnitario != 0 || r.Importe != 0;
            var cantidadUnidad = AcuseAlmacenRollo.Cantidad(r.Cantidad) + (r.Unidad.Length > 0 ? " " + r.Unidad : string.Empty);
            var lineas = new List<LineaRollo> {
                new LineaRollo((r.Clave + " " + r.Nombre).Trim(), string.Empty, false, 0),
                conCosto
                    ? new LineaRollo(cantidadUnidad + " x " + AcuseAlmacenRollo.Dinero(r.CostoUnitario), AcuseAlmacenRollo.Dinero(r.Importe), false, 1)
                    : new LineaRollo(cantidadUnidad, string.Empty, false, 1)
            };
            // Cost cells stay empty for rows without cost, matching the ticket line.
            renglones.Add(new RenglonPapel(
                new[] { r.Clave, r.Nombre, AcuseAlmacenRollo.Cantidad(r.Cantidad), r.Unidad,
                    conCosto ? AcuseAlmacenRollo.Dinero(r.CostoUnitario) : string.Empty,
                    conCosto ? AcuseAlmacenRollo.Dinero(r.Importe) : string.Empty },
                lineas, 0, false,
                string.Join("\n", (r.Extra ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0)),
                false));
        }

        var bloques = new List<BloquePapel> {
            new TablaPapel {
                // Column widths and the Artículo flag are read by the paper printer; keep the
                // column order aligned with the six cells per row.
                Titulo = "PARTIDAS",
                Columnas = new[] {
                    new ColumnaPapel("Clave", 90f, false, false, false),
                    new ColumnaPapel("Artículo", 300f, false, true, false),
                    new ColumnaPapel("Cantidad", 85f, true, false, false),
                    new ColumnaPapel("Unidad", 70f, false, false, false),
                    new ColumnaPapel("Costo unitario", 105f, true, false, false),
                    new ColumnaPapel("Importe", 120f, true, false, false)
                },
                Renglones = renglones
            },
            new ParesPapel { Pares = new[] {
                new ParPapel("Renglones", d.Renglones.Count.ToString(Inv), false, 0, false),
                new ParPapel("Unidades", AcuseAlmacenRollo.Cantidad(uds), false, 0, false)
            } }
        };

        // Totales y forma de pago sólo si el acuse los trae.
        if (d.Totales.Count > 0)
            bloques.Add(new ParesPapel { Pares = d.Totales.Select(t => new ParPapel(t.Etiqueta, AcuseAlmacenRollo.Dinero(t.Importe), t.Fuerte, 0, false)).ToList() });
        if (d.Pagos.Count > 0)
            bloques.Add(new ParesPapel { Titulo = "Forma de pago",
                Pares = d.Pagos.Select(p => new ParPapel((p.Key ?? string.Empty).Trim(), AcuseAlmacenRollo.Dinero(p.Value), false, 0, false)).ToList() });
        if (d.Observaciones.Trim().Length > 0)
            bloques.Add(new NotaPapel { Rotulo = "Observaciones", Texto = d.Observaciones.Trim() });
        if (d.AvisoUbicaciones.Trim().Length > 0)
            bloques.Add(new NotaPapel { Texto = d.AvisoUbicaciones.Trim(), Estilo = EstiloNota.Alerta });

        // Signatures repeat those of Armar; change both together so the ticket and the sheet
        // match.
        return new PapelEstructurado {
            Titulo = titulo,
            Folio = d.Folio.Trim(),
            Campos = campos,
            Bloques = bloques,
            Firmas = traspaso
                ? new[] { "Entregó (sale)", "Recibió (llega)" }
                : new[] { "Entregó", "Recibió" }
        };
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
