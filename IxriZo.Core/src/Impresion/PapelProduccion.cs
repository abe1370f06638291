/*
 * Builds the printed form of a production document in two shapes from the same
 * DatosPapelProduccion. Armar writes fixed-width roll lines. Estructurado returns a
 * PapelEstructurado made of tables, totals, a note and signatures. In both, Separar picks the
 * layout: either each product with its own insumos, or all products followed by the summed list
 * from DocumentoProduccion.Concentrar. VerCostos adds cost lines or columns and a total, and
 * CostoDe is the single cost rule behind every product amount and the total. The roll helpers all
 * append to one shared list, so the order of calls is the printed order.
 */
namespace IxriZo.Core.Impresion;

using System.Linq;
using System.Globalization;
using IxriZo.Core.Produccion;

/// <summary>Datos de un documento de producción, ya nombrados para imprimirse.</summary>
public sealed class DatosPapelProduccion
{
    /// <summary>
    /// True puts each product with its own insumos beneath it; false lists the products first and
    /// then one summed insumo list.
    /// </summary>
    public bool Separar { get; init; }
    public bool VerCostos { get; init; }
    public bool Cancelado { get; init; }
    public IReadOnlyList<string> Encabezado { get; init; } = Array.Empty<string>();
    public string Folio { get; init; } = "";
    public string FechaHora { get; init; } = "";
    public string Tienda { get; init; } = "";
    public string Caja { get; init; } = "";
    public string AlmacenInsumos { get; init; } = "";
    public string AlmacenPT { get; init; } = "";
    public string Elaboro { get; init; } = "";
    public string Observaciones { get; init; } = "";
    public IReadOnlyList<ProductoDocumento> Productos { get; init; } = Array.Empty<ProductoDocumento>();
    public string MotivoCancelacion { get; init; } = "";
    /// <summary>
    /// Armar never uses this below 16.
    /// </summary>
    public int Columnas { get; init; } = 40;
    public string Firmas { get; init; } = "Elaboró|Recibió";
}

/// <summary>
/// Arma el papel de un documento de producción: salida de insumos y entrada del producto terminado.
/// </summary>
public static class PapelProduccion
{
    public const string Titulo = "PRODUCCIÓN";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Cuántos espacios deja la columna de la cantidad.</summary>
    private const int SangriaCantidad = 2;

    /// <summary>Y los insumos, debajo de su producto.</summary>
    private const int SangriaInsumoDeProducto = 4;

    /// <summary>
    /// El costo del renglón: el de sus insumos si trae, y el de la lista si no.
    /// </summary>
    public static decimal CostoDe(ProductoDocumento p)
    {
        // Uses the insumos' CostoTotal sum without rounding it again; only the list-price fallback
        // is rounded, e.g. 3 × 1.235 = 3.705 → 3.71 (away from zero).
        if (p == null) throw new ArgumentNullException(nameof(p));
        return p.Insumos.Count > 0
            ? p.Insumos.Sum(i => i.CostoTotal)
            : Math.Round(p.Cantidad * p.CostoUnitario, 2, MidpointRounding.AwayFromZero);
    }

    public static IReadOnlyList<string> Armar(DatosPapelProduccion d)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));

        // Keeps a usable width for narrow printers: Columnas = 10 gives 16, so every rule and wrap
        // below uses at least 16 characters.
        var cols = Math.Max(16, d.Columnas);
        var raya = new string('-', cols);

        var t = new List<string>();

        // El encabezado, centrado, y la raya que lo cierra.
        foreach (var l in d.Encabezado)
            t.Add(AcuseAlmacenRollo.Centrar(l, cols));
        // The rule under the header is added only when there is a header, so the title is not
        // preceded by an empty ruled block.
        if (d.Encabezado.Count > 0) t.Add(raya);

        foreach (var l in TicketTexto.Envolver(Titulo, cols))
            t.Add(AcuseAlmacenRollo.Centrar(l, cols));

        // Marca de raya
        t.Add(raya);

        // The cancellation notice and its reason sit between the title and the fields, so they are
        // the first thing read after the title.
        if (d.Cancelado)
        {
            foreach (var l in TicketTexto.Envolver("DOCUMENTO CANCELADO", cols))
                t.Add(AcuseAlmacenRollo.Centrar(l, cols));
            AcuseAlmacenRollo.Campo(t, "Motivo", d.MotivoCancelacion, cols);
            t.Add(raya);
        }

        void Campo(string etiq, string valor) => AcuseAlmacenRollo.Campo(t, etiq, valor, cols);

        // The line count is saved here so the closing rule is added only if the field calls
        // appended something; otherwise no second rule follows the one above.
        var largoEncabezado = t.Count;
        Campo("Folio", d.Folio);
        Campo("Fecha", d.FechaHora);
        Campo("Tienda", d.Tienda);
        Campo("Caja", d.Caja);
        Campo("Insumos salen de", d.AlmacenInsumos);
        Campo("Producto entra a", d.AlmacenPT);
        Campo("Elaboró", d.Elaboro);
        if (t.Count > largoEncabezado) t.Add(raya);

        // With no products, the body, the product count and the cost total are all skipped, and
        // the output goes straight to observations and signatures.
        if (d.Productos.Count > 0)
        {
            if (d.Separar) CuerpoSeparado(t, d, cols);
            else           CuerpoConcentrado(t, d, cols, raya);

            t.Add(raya);
            t.Add("Productos: " + d.Productos.Count.ToString(Inv));

            // A pedido: el costo total del movimiento.
            if (d.VerCostos)
            {
                // Sums CostoDe per product, the same amount each product line shows, so the total
                // agrees with the lines, including the per-product rounding.
                var total = d.Productos.Sum(CostoDe);
                // A double rule marks the money total off from the ordinary dashed rules.
                t.Add(new string('=', cols));
                AcuseAlmacenRollo.ConImporte(t, "Costo total", AcuseAlmacenRollo.Dinero(total), cols, 0);
            }
        }

        // Las observaciones van antes de las firmas.
        if (d.Observaciones.Trim().Length > 0)
        {
            t.Add(raya);
            Campo("Observaciones", d.Observaciones);
        }

        // Signatures always close the roll, even for an empty or cancelled document.
        AcuseAlmacenRollo.Firmas(t, FirmasDocumento.Etiquetas(d.Firmas), cols);
        return t;
    }

    /// <summary>
    /// Los productos y, debajo, los insumos sumados, separados por una raya.
    /// </summary>
    private static void CuerpoConcentrado(List<string> t, DatosPapelProduccion d, int cols, string raya)
    {
        // In this layout products print without their insumos, because the insumos follow
        // afterwards as one combined list.
        Rotulo(t, "PRODUCTO TERMINADO", cols);
        foreach (var p in d.Productos) Producto(t, p, d.VerCostos, false, cols);

        var insumos = DocumentoProduccion.Concentrar(d.Productos);
        // When no product has insumos, neither the separating rule nor the INSUMOS label is
        // printed.
        if (insumos.Count == 0) return;
        t.Add(raya);
        Rotulo(t, "INSUMOS", cols);
        // Summed insumos sit at indent 0, so their name starts at the margin and their quantity at
        // 2.
        foreach (var i in insumos) Insumo(t, i, d.VerCostos, 0, cols);
    }

    /// <summary>Cada producto con sus insumos debajo, separados por un renglón en blanco.</summary>
    private static void CuerpoSeparado(List<string> t, DatosPapelProduccion d, int cols)
    {
        Rotulo(t, "PRODUCTO TERMINADO E INSUMOS", cols);
        for (var i = 0; i < d.Productos.Count; i++)
        {
            // The blank line goes only between products, never before the first one.
            if (i > 0) t.Add(string.Empty);
            Producto(t, d.Productos[i], d.VerCostos, true, cols);
        }
    }

    /// <summary>
    /// El rótulo de una sección, partido por palabras al ancho.
    /// </summary>
    private static void Rotulo(List<string> l, string texto, int cols)
    {
        foreach (var r in TicketTexto.Envolver(texto, cols))
            l.Add(r);
    }

    /// <summary>
    /// Prints the wrapped name, then the quantity with the order folio on the right at indent 2,
    /// then the optional cost line, then, only in the separated layout, the insumos at indent 4.
    /// </summary>
    private static void Producto(List<string> l, ProductoDocumento p, bool verCostos, bool conInsumos, int cols)
    {
        // El nombre, partido por palabras cuando no cabe.
        foreach (var r in TicketTexto.Envolver((p.Clave + " " + p.Nombre).Trim(), cols))
            l.Add(r);

        // Debajo del nombre, la cantidad con su unidad y el folio de la orden.
        AcuseAlmacenRollo.ConImporte(
            l, Cantidad(p.Cantidad, p.Unidad), (p.FolioOrden ?? string.Empty).Trim(), cols, SangriaCantidad);

        if (verCostos)
            AcuseAlmacenRollo.ConImporte(
                l,
                "Costo " + Unitario(p.CostoUnitario) + " c/u",
                AcuseAlmacenRollo.Dinero(CostoDe(p)),
                cols,
                SangriaCantidad);

        // Products without insumos print no "Insumos:" label.
        if (!conInsumos || p.Insumos.Count == 0) return;

        // Los insumos del producto, bajo su encabezado.
        l.Add(new string(' ', SangriaCantidad) + "Insumos:");
        foreach (var i in p.Insumos) Insumo(l, i, verCostos, SangriaInsumoDeProducto, cols);
    }

    private static void Insumo(List<string> l, InsumoDocumento i, bool verCostos, int sangria, int cols)
    {
        // The name is wrapped to cols minus the indent, so the prefix plus the text still fits the
        // width; Math.Max(1, …) keeps the width positive when the indent reaches cols.
        var sang = new string(' ', sangria);

        // El nombre, partido por palabras y con la sangría del nivel.
        foreach (var r in TicketTexto.Envolver((i.Clave + " " + i.Nombre).Trim(), Math.Max(1, cols - sangria)))
            l.Add(sang + r);

        // With costs this reads like "2.5 kg x $12.50" with CostoTotal on the right; without costs
        // the right side stays empty.
        var cant = Cantidad(i.Cantidad, i.Unidad);
        AcuseAlmacenRollo.ConImporte(
            l,
            verCostos ? cant + " x " + Unitario(i.CostoUnitario) : cant,
            verCostos ? AcuseAlmacenRollo.Dinero(i.CostoTotal) : string.Empty,
            cols,
            sangria + SangriaCantidad);
    }

    /// <summary>La cantidad, sin ceros de más: <c>8</c>, <c>2.5</c>, <c>0.333</c>.</summary>
    public static string Cantidad(decimal v)
        => AcuseAlmacenRollo.Cantidad(v, 4);

    /// <summary>
    /// La cantidad con su unidad.
    /// </summary>
    private static string Cantidad(decimal v, string unidad)
    {
        // A null or blank unit adds no trailing space: (8, "pza") gives "8 pza", and (8, null)
        // gives "8".
        var u = (unidad ?? string.Empty).Trim();
        return Cantidad(v) + (u.Length > 0 ? " " + u : string.Empty);
    }

    /// <summary>
    /// El costo unitario, con dos a cuatro decimales.
    /// </summary>
    public static string Unitario(decimal v)
        => (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("#,##0.00##", Inv);

    /// <summary>
    /// El mismo documento como datos: tablas de producto e insumos, totales, observaciones y firmas.
    /// </summary>
    public static PapelEstructurado Estructurado(DatosPapelProduccion d)
    {
        // Mirrors Armar, but the header fields become Campos, the folio is kept apart, and
        // cancellation becomes Aviso and AvisoDetalle instead of lines.
        if (d == null) throw new ArgumentNullException(nameof(d));

        var bloques = new List<BloquePapel>();

        if (d.Productos.Count > 0)
        {
            // One table: each product row is bold and is followed by its insumos at level 1;
            // products with no insumos add just their own row.
            if (d.Separar)
            {
                var r = new List<RenglonPapel>();
                foreach (var p in d.Productos)
                {
                    // The bold flag is set both on the first rollo line and on the row itself.
                    r.Add(RenglonProducto(p, d.VerCostos, negrita: true));
                    foreach (var i in p.Insumos) r.Add(RenglonInsumo(i, d.VerCostos, nivel: 1));
                }
                bloques.Add(new TablaPapel { Titulo = "PRODUCTO TERMINADO E INSUMOS",
                    Columnas = ColumnasInsumo(d.VerCostos), Renglones = r });
            }
            else
            {
                // The non-separated layout uses two tables with the same columns: plain product
                // rows, then the summed insumos at level 0.
                bloques.Add(new TablaPapel
                {
                    Titulo = "PRODUCTO TERMINADO",
                    Subtitulo = "Entra al almacén de producto terminado.",
                    Columnas = ColumnasInsumo(d.VerCostos),
                    Renglones = d.Productos.Select(p => RenglonProducto(p, d.VerCostos, false)).ToList(),
                });

                var insumos = DocumentoProduccion.Concentrar(d.Productos);
                if (insumos.Count > 0)
                    bloques.Add(new TablaPapel { Titulo = "INSUMOS",
                        Subtitulo = "Salen del almacén de insumos, sumados.",
                        Columnas = ColumnasInsumo(d.VerCostos),
                        Renglones = insumos.Select(i => RenglonInsumo(i, d.VerCostos, 0)).ToList() });
            }

            var totales = new List<ParPapel>
            {
                new("Productos", d.Productos.Count.ToString(Inv)),
            };
            // The cost total is the only pair built with Fuerte set.
            if (d.VerCostos)
                totales.Add(new ParPapel(
                    "Costo total", AcuseAlmacenRollo.Dinero(d.Productos.Sum(CostoDe)), true));
            bloques.Add(new ParesPapel { Pares = totales });
        }

        if (d.Observaciones.Trim().Length > 0)
            bloques.Add(new NotaPapel { Rotulo = "Observaciones", Texto = d.Observaciones.Trim() });

        // Null-safe here, unlike the Folio and Observaciones trims. The reason shows only when the
        // document is cancelled and the reason is not blank.
        var mot = (d.MotivoCancelacion ?? string.Empty).Trim();
        return new PapelEstructurado
        {
            Titulo = Titulo,
            Folio = d.Folio.Trim(),
            Aviso = d.Cancelado ? "DOCUMENTO CANCELADO" : string.Empty,
            AvisoDetalle = d.Cancelado && mot.Length > 0 ? "Motivo: " + mot : string.Empty,
            Campos = new[]
            {
                new CampoPapel("Fecha", d.FechaHora),
                new CampoPapel("Tienda", d.Tienda),
                new CampoPapel("Caja", d.Caja),
                new CampoPapel("Insumos salen de", d.AlmacenInsumos),
                new CampoPapel("Producto entra a", d.AlmacenPT),
                new CampoPapel("Elaboró", d.Elaboro)
            },
            Bloques = bloques,
            Firmas = FirmasDocumento.Etiquetas(d.Firmas)
        };
    }

    /// <summary>Las columnas de las tablas; con costos, dos más.</summary>
    private static IReadOnlyList<ColumnaPapel> ColumnasInsumo(bool verCostos)
    {
        // Five columns without costs and seven with them; RenglonProducto and RenglonInsumo fill
        // their cells in this same order, so changing one side means changing the other.
        var c = new List<ColumnaPapel>
        {
            new("Clave", 90, false, false, false),
            new("Nombre", 300F, false, true, false),
            new("Cantidad", 95, true, false, false),
            new("Unidad", 70, false, false, false),
            new("Orden", 100, false, false, false)
        };
        if (verCostos)
        {
            c.Add(new ColumnaPapel("Costo unitario", 90, true, false, false));
            c.Add(new ColumnaPapel("Costo", 100, true, false, false));
        }
        return c;
    }

    private static RenglonPapel RenglonProducto(ProductoDocumento p, bool verCostos, bool negrita)
    {
        // Each row carries two forms: rollo lines for roll output (name at level 0, quantity and
        // folio at level 1) and cells in column order.
        var orden = (p.FolioOrden ?? string.Empty).Trim();
        var lineas = new List<LineaRollo>
        {
            new((p.Clave + " " + p.Nombre).Trim(), string.Empty, negrita, 0),
            new(Cantidad(p.Cantidad, p.Unidad), orden, false, 1)
        };
        if (verCostos)
            lineas.Add(new LineaRollo("Costo " + Unitario(p.CostoUnitario) + " c/u",
                AcuseAlmacenRollo.Dinero(CostoDe(p)), false, 1));
        // The quantity cell has no unit, because the unit has its own column.
        var celdas = new List<string>
        {
            (p.Clave ?? string.Empty).Trim(), (p.Nombre ?? string.Empty).Trim(),
            Cantidad(p.Cantidad), (p.Unidad ?? string.Empty).Trim(), orden
        };
        if (verCostos)
        {
            celdas.Add(Unitario(p.CostoUnitario));
            celdas.Add(AcuseAlmacenRollo.Dinero(CostoDe(p)));
        }
        return new RenglonPapel(celdas, lineas, 0, negrita);
    }

    private static RenglonPapel RenglonInsumo(InsumoDocumento i, bool verCostos, int nivel)
    {
        var cant = Cantidad(i.Cantidad, i.Unidad);
        // The name goes at nivel × 2 and the quantity at nivel × 2 + 1: level 1 gives 2 and 3,
        // level 0 gives 0 and 1, the same as product lines.
        var lineas = new List<LineaRollo>
        {
            new((i.Clave + " " + i.Nombre).Trim(), string.Empty, false, nivel * 2),
            new(verCostos ? cant + " x " + Unitario(i.CostoUnitario) : cant,
                verCostos ? AcuseAlmacenRollo.Dinero(i.CostoTotal) : string.Empty, false, nivel * 2 + 1)
        };
        // The Orden cell is empty for insumos but still present, so the cell count matches the
        // columns.
        var celdas = new List<string>
        {
            (i.Clave ?? string.Empty).Trim(), (i.Nombre ?? string.Empty).Trim(),
            Cantidad(i.Cantidad), (i.Unidad ?? string.Empty).Trim(), string.Empty
        };
        if (verCostos)
        {
            celdas.Add(Unitario(i.CostoUnitario));
            celdas.Add(AcuseAlmacenRollo.Dinero(i.CostoTotal));
        }
        // Insumo rows are never bold; only the level is passed.
        return new RenglonPapel(celdas, lineas, nivel);
    }
}
