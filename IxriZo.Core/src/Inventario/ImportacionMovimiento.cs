/*
 * Turns the rows read from an import file into a plan for an inventory movement, made of accepted
 * lines, rejected lines and a summary text. Planear makes two passes. The first pass merges rows
 * that share an article key (plus size or lot, when the article manages them), sums their
 * quantities and notes any conflicting file costs. The second pass walks the merged entries in
 * first-seen order and either accepts each one or rejects it with a reason. Casar,
 * CostoBaseDeLinea and Describir support that second pass, and only purchases pick a cost.
 */
namespace IxriZo.Core.Inventario;

public static class ImportacionMovimiento
{
    /// <summary>
    /// Compares the trimmed text with each trimmed valid entry, ignoring case, and returns the
    /// catalog's own spelling of the first match: "m" against ["M ", "L"] gives "M". Blank text, a
    /// null list or no match gives null.
    /// </summary>
    public static string Casar(string texto, IReadOnlyList<string> validos)
    {
        string t = (texto ?? string.Empty).Trim();
        if (t.Length == 0 || validos is null) return null;

        foreach (string v in validos)
            if (string.Equals((v ?? string.Empty).Trim(), t, StringComparison.OrdinalIgnoreCase))
                return (v ?? string.Empty).Trim();

        return null;
    }

    /// <summary>
    /// Ordena lo que leyó el motor y decide qué sí puede entrar al
    /// documento.
    /// </summary>
    public static PlanImportacionMovimiento Planear(IEnumerable<ArticuloDelArchivo> articulos, bool esCompra)
    {
        var aceptadas = new List<LineaImportada>();
        var rechazadas = new List<RechazoImportacion>();

        // Un mismo artículo (y, si maneja tallas, una misma talla) en dos
        // renglones suma, no se pide resolver dos veces.
        var porLlave = new Dictionary<string, ArticuloDelArchivo>(StringComparer.OrdinalIgnoreCase);
        // Remembers the file line where each key first got a cost, so that a later conflicting
        // cost can cite both lines.
        var lineaDelCosto = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Y cuáles traían costo contradictorio dentro del mismo archivo: ahí
        // el documento no tiene con qué decidir y el error es del archivo,
        // no de los costos del catálogo.
        var choqueDelArchivo = new Dictionary<string, (decimal Previo, int LineaPrevia, decimal Actual, int LineaActual)>(StringComparer.OrdinalIgnoreCase);
        // Keeps keys in first-appearance order, because Dictionary enumeration order is not
        // guaranteed; accepted and rejected lines therefore follow the file.
        var orden = new List<string>();

        foreach (ArticuloDelArchivo leido in articulos ?? Enumerable.Empty<ArticuloDelArchivo>())
        {
            // Null rows and rows with a blank key are dropped silently and appear in neither list.
            if (leido is null) continue;
            string clave = (leido.Clave ?? string.Empty).Trim();
            if (clave.Length == 0) continue;

            string detalle = (leido.Detalle ?? string.Empty).Trim();
            string llave = (leido.ManejaTallas || leido.ManejaLote) && detalle.Length > 0
                ? clave + "\u0001" + detalle
                : clave;

            // Quantity and cost are converted before merging, so sums and comparisons use the
            // converted values. The cost becomes null when it is missing or not positive.
            decimal cantidad = ConteoEscaneoCalculo.CantidadEfectiva(leido.Cantidad, leido.FactorEquivalente, leido.CantidadEmbebida);
            decimal? costo = CostoBaseDeLinea(leido.CostoArchivo, leido.FactorEquivalente);

            if (porLlave.TryGetValue(llave, out ArticuloDelArchivo ya))
            {
                // A merged row keeps the first row's article, name, flags and line number; only
                // its quantity grows.
                ya.Cantidad += cantidad;

                if (costo is not null)
                {
                    if (ya.CostoArchivo is null)
                    {
                        ya.CostoArchivo = costo;
                        lineaDelCosto[llave] = leido.Linea;
                    }
                    else if (ya.CostoArchivo.Value != costo.Value && !choqueDelArchivo.ContainsKey(llave))
                    {
                        choqueDelArchivo[llave] = (ya.CostoArchivo.Value, lineaDelCosto[llave], costo.Value, leido.Linea);
                    }
                }

                // Supplier and warehouse costs are taken from a later row only while the kept
                // value is zero or negative.
                if (ya.CostoProveedor <= 0m) ya.CostoProveedor = leido.CostoProveedor;
                if (ya.CostoAlmacen <= 0m) ya.CostoAlmacen = leido.CostoAlmacen;
                continue;
            }

            // Stores a new object rather than the one read, so the merges above mutate only this
            // copy and never the caller's rows.
            porLlave[llave] = new ArticuloDelArchivo
            {
                Clave = clave,
                IdArticulo = leido.IdArticulo,
                MotivoSinArticulo = leido.MotivoSinArticulo,
                Nombre = leido.Nombre,
                Cantidad = cantidad,
                ManejaTallas = leido.ManejaTallas,
                ManejaLote = leido.ManejaLote,
                PorRollo = leido.PorRollo,
                Linea = leido.Linea,
                CostoArchivo = costo,
                CostoProveedor = leido.CostoProveedor,
                CostoAlmacen = leido.CostoAlmacen,
                Detalle = detalle.Length > 0 ? detalle : null,
                TallasValidas = leido.TallasValidas,
                LotesValidos = leido.LotesValidos
            };

            if (costo is not null)
                lineaDelCosto[llave] = leido.Linea;

            orden.Add(llave);
        }

        foreach (string llave in orden)
        {
            ArticuloDelArchivo leido = porLlave[llave];

            // Checks run in a fixed order: article, quantity, size or lot, roll, then cost. Each
            // rejection skips the rest of the checks, so a key gets at most one reason.
            if (leido.IdArticulo <= 0)
            {
                rechazadas.Add(new RechazoImportacion
                {
                    Clave = leido.Clave,
                    Linea = leido.Linea,
                    Motivo = leido.MotivoSinArticulo.Length > 0
                        ? leido.MotivoSinArticulo
                        : $"«{leido.Clave}» no está en el catálogo de artículos. Dele de alta o corrija la clave en el archivo."
                });
                continue;
            }

            // The quantity tested here is the merged one, so rows of 5 and -5 for the same key add
            // up to 0 and the key is rejected.
            if (leido.Cantidad <= 0m)
            {
                // Si llega una línea en cero o negativa viene de un archivo
                // mal hecho o de un conteo mal ingresado: no se inventa un
                // mínimo y no se regala.
                rechazadas.Add(new RechazoImportacion
                {
                    Clave = leido.Clave,
                    Linea = leido.Linea,
                    Motivo = $"«{leido.Clave}» quedó en {leido.Cantidad:0.####}. Un movimiento no puede " +
                             "llevar una cantidad cero ni negativa."
                });
                continue;
            }

            // Si el archivo NO trae la talla pero el artículo la maneja, no
            // se inventa: el renglón queda PENDIENTE y se piden las tallas
            // en la pantalla, que es donde hay catálogo para decidir sin
            // adivinar.
            string detalleFiltrado = leido.ManejaTallas || leido.ManejaLote ? (leido.Detalle ?? string.Empty).Trim() : string.Empty;
            bool requiereAsignacion = false;

            // La cantidad la manda el ARCHIVO quede como quede; la talla y
            // el lote no. Y un lote que el almacén no tiene no se calla ni
            // se adivina: sin lote no se puede sacar mercancía.
            if (leido.ManejaTallas)
            {
                if (detalleFiltrado.Length == 0)
                {
                    requiereAsignacion = true;
                }
                else
                {
                    // A matched size replaces the file text with the catalog spelling. A non-match
                    // is rejected, and the message lists at most 12 valid sizes, followed by "…"
                    // when there are more.
                    string casada = Casar(detalleFiltrado, leido.TallasValidas);
                    if (casada is null)
                    {
                        rechazadas.Add(new RechazoImportacion
                        {
                            Clave = leido.Clave,
                            Linea = leido.Linea,
                            Motivo = leido.TallasValidas.Count == 0
                                ? $"«{leido.Clave}» maneja TALLAS y no se pudieron leer las que tiene " +
                                  $"dadas de alta, así que «{detalleFiltrado}» no se puede dar por buena."
                                : $"«{leido.Clave}» no tiene la talla «{detalleFiltrado}». Las que tiene son: " +
                                  string.Join(", ", leido.TallasValidas.Take(12)) +
                                  (leido.TallasValidas.Count > 12 ? "…" : "") + "."
                        });
                        continue;
                    }

                    detalleFiltrado = casada;
                }
            }
            else if (leido.ManejaLote)
            {
                if (detalleFiltrado.Length == 0)
                {
                    requiereAsignacion = true;
                }
                else if (!esCompra)
                {
                    string casado = Casar(detalleFiltrado, leido.LotesValidos);
                    if (casado is null)
                    {
                        // Unlike sizes, an empty lot list does not reject the line: it becomes
                        // pending with its detail cleared.
                        if (leido.LotesValidos.Count == 0)
                        {
                            // No se pudieron leer los lotes: no se puede
                            // culpar a un lote que no se sabe si exista.
                            requiereAsignacion = true;
                            detalleFiltrado = string.Empty;
                        }
                        else
                        {
                            rechazadas.Add(new RechazoImportacion
                            {
                                Clave = leido.Clave,
                                Linea = leido.Linea,
                                Motivo = $"«{leido.Clave}» no tiene el lote «{detalleFiltrado}» en este almacén. " +
                                         "No se puede sacar mercancía de un lote que no existe. Los que tiene son: " +
                                         string.Join(", ", leido.LotesValidos.Take(12)) +
                                         (leido.LotesValidos.Count > 12 ? "…" : "") + "."
                            });
                            continue;
                        }
                    }
                    else
                    {
                        detalleFiltrado = casado;
                    }
                }
            }

            // The roll check runs after the size and lot checks, so a roll article with a bad size
            // is reported for the size.
            if (leido.PorRollo)
            {
                rechazadas.Add(new RechazoImportacion
                {
                    Clave = leido.Clave,
                    Linea = leido.Linea,
                    Motivo = $"«{leido.Clave}» se controla por ROLLO y el archivo no dice de qué pieza. Captúrelo a mano."
                });
                continue;
            }

            decimal costoBase = 0m;
            OrigenCosto origen = OrigenCosto.Ninguno;

            // Only purchases choose a cost; every other movement accepts the line with cost 0 and
            // origin Ninguno.
            if (esCompra)
            {
                // The conflict is reported on the earlier of the two lines, and the whole key is
                // rejected.
                if (choqueDelArchivo.TryGetValue(llave, out (decimal Previo, int LineaPrevia, decimal Actual, int LineaActual) choque))
                {
                    rechazadas.Add(new RechazoImportacion
                    {
                        Clave = leido.Clave,
                        Linea = choque.LineaPrevia,
                        Motivo = $"«{leido.Clave}» viene con costos distintos: {choque.Previo:0.####} en la línea {choque.LineaPrevia} y {choque.Actual:0.####} en la {choque.LineaActual}. El documento lleva UN costo por " +
                                 "artículo: deje una sola línea por artículo o corrija el costo."
                    });
                    continue;
                }

                decimal? delArchivo = leido.CostoArchivo;
                // Priority is the file cost, then the supplier cost, then the warehouse cost, each
                // used only when positive. The file cost was already converted and rounded in the
                // first pass; the other two are rounded here. For example, with no file cost and a
                // supplier cost of 12.345678, the result is 12.3457 from Proveedor.
                if (delArchivo is > 0m)
                {
                    costoBase = delArchivo.Value;
                    origen = OrigenCosto.Archivo;
                }
                else if (leido.CostoProveedor > 0m)
                {
                    costoBase = Redondear(leido.CostoProveedor);
                    origen = OrigenCosto.Proveedor;
                }
                else if (leido.CostoAlmacen > 0m)
                {
                    costoBase = Redondear(leido.CostoAlmacen);
                    origen = OrigenCosto.Almacen;
                }
                else
                {
                    rechazadas.Add(new RechazoImportacion
                    {
                        Clave = leido.Clave,
                        Linea = leido.Linea,
                        Motivo = $"«{leido.Clave}» no trae costo en el archivo, y ni el proveedor del " +
                                 "documento ni este almacén tienen un costo registrado para él. " +
                                 "Captúrelo a mano: entrar con costo cero hunde el costo del artículo " +
                                 "y con él el margen de todas sus ventas."
                    });
                    continue;
                }
            }

            // Pending lines (RequiereAsignacion) are accepted with an empty Detalle, to be
            // completed on the screen.
            aceptadas.Add(new LineaImportada
            {
                IdArticulo = leido.IdArticulo,
                Clave = leido.Clave,
                Nombre = leido.Nombre,
                Cantidad = leido.Cantidad,
                Costo = costoBase,
                Origen = origen,
                Detalle = detalleFiltrado,
                RequiereAsignacion = requiereAsignacion
            });
        }

        return new PlanImportacionMovimiento
        {
            Aceptadas = aceptadas,
            Rechazadas = rechazadas,
            Resumen = Describir(aceptadas, rechazadas, esCompra)
        };
    }

    /// <summary>
    /// El costo de lo que el archivo da, ya en BASE.
    /// </summary>
    private static decimal? CostoBaseDeLinea(decimal? costoArchivo, decimal factor)
    {
        // Returning null for a zero or negative cost makes the merge treat it as "no cost", so it
        // neither fills nor conflicts.
        if (costoArchivo is null || costoArchivo <= 0m)
            return null;

        // A factor of 1, 0 or a negative value only rounds the cost; any other factor is converted
        // to base by UnidadEntradaCalculo.CostoABase as an entry.
        return factor > 0m && factor != 1m
            ? IxriZo.Core.Articulos.UnidadEntradaCalculo.CostoABase(costoArchivo.Value, factor, esEntrada: true)
            : Redondear(costoArchivo.Value);
    }

    /// <summary>
    /// Rounds to 4 decimals with midpoints away from zero: 1.23455 becomes 1.2346, and -1.23455
    /// becomes -1.2346.
    /// </summary>
    private static decimal Redondear(decimal costo)
        => Math.Round(costo, 4, MidpointRounding.AwayFromZero);

    private static string Describir(List<LineaImportada> ok, List<RechazoImportacion> no, bool esCompra)
    {
        // With nothing accepted and nothing rejected, which happens for an empty file or one whose
        // rows all lack a key, a fixed message replaces the summary.
        if (ok.Count == 0 && no.Count == 0)
            return "El archivo no trae ningún renglón que se pueda importar.";

        // Units add up the accepted quantities only, after merging and conversion.
        decimal unidades = ok.Sum(a => a.Cantidad);
        string entra = ok.Count == 0
            ? "Ningún renglón del archivo puede entrar a este movimiento."
            : ok.Count == 1
                ? $"Entra 1 artículo, {unidades:0.####} unidades."
                : $"Entran {ok.Count} artículos, {unidades:0.####} unidades.";

        string origenDelCosto = string.Empty;
        // The cost breakdown appears only for purchases with accepted lines. Origins with a count
        // of zero are left out of it.
        if (esCompra && ok.Count > 0)
        {
            var partes = new List<string>();
            int delArchivo = ok.Count(a => a.Origen == OrigenCosto.Archivo);
            int delProveedor = ok.Count(a => a.Origen == OrigenCosto.Proveedor);
            int delAlmacen = ok.Count(a => a.Origen == OrigenCosto.Almacen);

            if (delArchivo > 0) partes.Add($"{delArchivo} del archivo");
            if (delProveedor > 0) partes.Add($"{delProveedor} del último costo del proveedor");
            if (delAlmacen > 0) partes.Add($"{delAlmacen} del último costo de este almacén");

            // The total is the sum of Cantidad × Costo, formatted with two decimals in the current
            // culture. For example, 3 × 10.5 plus 2 × 4 gives 39.50.
            decimal importe = ok.Sum(a => a.Cantidad * a.Costo);
            origenDelCosto = " Costo: " + string.Join(", ", partes) + ". Suma cantidad × costo: " + importe.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + ".";
        }

        // This part starts with two spaces, which separate it from the sentences before it.
        string porQue = no.Count == 0
            ? string.Empty
            : no.Count == 1
                ? "  1 renglón NO se puede importar (se detalla abajo)."
                : $"  {no.Count} renglones NO se pueden importar (se detallan abajo).";

        return entra + origenDelCosto + porQue;
    }
}
