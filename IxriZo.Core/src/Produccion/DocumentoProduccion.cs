using IxriZo.Core.Inventario;

namespace IxriZo.Core.Produccion;

// El documento impreso y enviado por correo: los productos que se van a ordenar —todo lo
// que hay en la captura, no solo el producto que está a la vista, y cada insumo se suma
// entre todos— y, enseguida, los insumos del lote completo, cada uno con lo que hay, lo que
// dejaría y lo que falta.
//
// Este módulo no toca la base: decide qué va en el papel —qué productos, en qué
// orden, qué insumos y cuánto— y deja que el formulario ponga nombres, precios y
// existencias.
public static class DocumentoProduccion
{
    // La clave de configuración con el texto de las firmas de este documento.
    public const string ClaveFirmas = "PROD_DOC_FIRMAS";

    // Las firmas predeterminadas, separadas por «|».
    public const string FirmasDeFabrica = "Elaboró|Recibió";

    // El costo indiviso de cada insumo concentrado se redondea a cuatro decimales.
    private const int DecimalesCosto = 4;

    // Lo capturado, único por producto: la cantidad suma lo capturado y la caducidad
    // queda con la más antigua. Las líneas en cero o negativas, y las que se perderían
    // al guardar, no entran.
    public static IReadOnlyList<LineaCaptura> Unificar(IEnumerable<LineaCaptura> lineas)
    {
        // The first-seen order of each product is kept apart because a Dictionary does not promise
        // to keep insertion order, and the paper must follow the capture.
        var orden = new List<int>();
        var sumas = new Dictionary<int, decimal>();
        var caducidades = new Dictionary<int, DateTime?>();

        foreach (var linea in lineas)
        {
            // Lines are filtered before they are summed, so one line that would be lost never
            // affects the total of the others.
            if (linea.Cantidad <= 0 || CantidadInventario.SePierdeAlGuardar(linea.Cantidad)) continue;

            if (!sumas.ContainsKey(linea.IdArticuloPT))
            {
                orden.Add(linea.IdArticuloPT);
                sumas[linea.IdArticuloPT] = 0m;
                caducidades[linea.IdArticuloPT] = null;
            }

            sumas[linea.IdArticuloPT] += linea.Cantidad;
            // A line with no expiry date never replaces a known one. A product keeps a null date
            // only when none of its lines had one.
            if (linea.Caducidad is { } nueva &&
                (caducidades[linea.IdArticuloPT] is not { } actual || nueva < actual))
                caducidades[linea.IdArticuloPT] = nueva;
        }

        // Rounding is done once, on the sum, not on each line. This keeps the small rounding error
        // of each line from adding up.
        return orden
            .Select(id => new LineaCaptura(id, CantidadInventario.Redondear(sumas[id]), caducidades[id]))
            .ToList();
    }

    // El orden del papel: el de la captura, y delante de cada producto los que figuran
    // como insumo suyo en la misma hoja. `insumosDe` da los insumos de la receta de cada
    // producto.
    public static OrdenDocumento Ordenar(IReadOnlyList<int> ptsEnCaptura, Func<int, IEnumerable<int>> insumosDe)
    {
        var captura = ptsEnCaptura.Distinct().ToList();
        var dentro = new HashSet<int>(captura);

        // Only inputs that are also in this capture matter. An input outside the paper never
        // blocks a product. A product that lists itself here can never become ready.
        var antes = captura.ToDictionary(id => id, id => new HashSet<int>(insumosDe(id).Where(dentro.Contains)));

        var ordenados = new List<int>();
        var hechos = new HashSet<int>();
        var pendientes = new List<int>(captura);
        while (pendientes.Count > 0)
        {
            // This always takes the earliest pending product in capture order whose inputs are
            // already placed. So the capture order changes only where a recipe forces it. For
            // example, with capture [A, B] where A uses B, the result is [B, A].
            var i = pendientes.FindIndex(id => antes[id].All(hechos.Contains));
            // No pending product is ready, so what is left depends on a cycle.
            if (i < 0) break;
            ordenados.Add(pendientes[i]);
            hechos.Add(pendientes[i]);
            pendientes.RemoveAt(i);
        }

        if (pendientes.Count == 0)
            return new OrdenDocumento(ordenados, Array.Empty<int>());

        // Con un ciclo no hay orden posible: se devuelven los productos que forman parte
        // de él, sin orden.
        var enCiclo = pendientes.Where(id => SeAlcanzaASiMismo(id, antes)).ToList();
        return new OrdenDocumento(Array.Empty<int>(), enCiclo);
    }

    // ¿Vuelve a sí mismo siguiendo sus insumos dentro del documento?
    private static bool SeAlcanzaASiMismo(int inicio, Dictionary<int, HashSet<int>> antes)
    {
        var visitados = new HashSet<int>();
        // The search starts from the inputs, not from `inicio`. This makes it return true only
        // when a path actually comes back, including a product that is its own input.
        var pila = new Stack<int>(antes[inicio]);
        while (pila.Count > 0)
        {
            var id = pila.Pop();
            if (id == inicio) return true;
            // The visited set stops the walk from looping forever through a different cycle that
            // does not contain `inicio`.
            if (!visitados.Add(id)) continue;
            foreach (var mas in antes[id]) pila.Push(mas);
        }
        return false;
    }

    // Lo que necesitan TODAS las órdenes juntas, un renglón por insumo en su unidad.
    public static IReadOnlyList<InsumoDocumento> Concentrar(IEnumerable<ProductoDocumento> productos)
    {
        var orden = new List<int>();
        var totales = new Dictionary<int, (InsumoDocumento insumo, decimal cantidad, decimal costo)>();

        foreach (var insumo in productos.SelectMany(p => p.Insumos))
        {
            // The key, name and unit come from the first time each input appears. Later
            // appearances only add quantity and cost.
            if (totales.TryGetValue(insumo.IdArticulo, out var acumulado))
                totales[insumo.IdArticulo] = (acumulado.insumo,
                    acumulado.cantidad + insumo.Cantidad, acumulado.costo + insumo.CostoTotal);
            else
            {
                orden.Add(insumo.IdArticulo);
                totales[insumo.IdArticulo] = (insumo, insumo.Cantidad, insumo.CostoTotal);
            }
        }

        // El costo indiviso es el total entre la cantidad, redondeado a cuatro decimales;
        // el total queda tal como se sumó.
        return orden
            .Select(id =>
            {
                var (insumo, cantidad, costo) = totales[id];
                // An input with a total quantity of zero gets a unit cost of 0 instead of dividing
                // by zero. Example: a cost of 10 over 3 units gives 3.3333.
                var indiviso = cantidad == 0m ? 0m : Math.Round(costo / cantidad, DecimalesCosto, MidpointRounding.AwayFromZero);
                return new InsumoDocumento(id, insumo.Clave, insumo.Nombre, insumo.Unidad, cantidad, indiviso, costo);
            })
            .ToList();
    }

    // Lo que se necesita contra lo que hay. `mismoAlmacen` es cuando la producción sale y
    // entra al mismo almacén: lo que el documento enlista como producto cuenta entre lo que
    // hay al resolver un insumo. Un renglón falta solo si el insumo exige existencia y lo
    // que quedaría es negativo.
    public static IReadOnlyList<RenglonUso> Uso(IReadOnlyList<ProductoDocumento> productosEnOrden,
        IReadOnlyDictionary<int, ExistenciaInsumo> existencias, bool mismoAlmacen)
    {
        // A product that appears more than once adds up all of its quantities.
        var producido = productosEnOrden.GroupBy(p => p.IdArticulo)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Cantidad));

        return Concentrar(productosEnOrden).Select(c =>
        {
            // An input with no entry in `existencias` keeps `hay` and `queda` as null and is never
            // marked as missing.
            existencias.TryGetValue(c.IdArticulo, out var e);
            decimal? hay = e?.Hay;
            decimal? queda = null;
            if (hay is { } h)
            {
                // What is produced only counts when it goes into the same warehouse the input is
                // taken from.
                var producir = mismoAlmacen && producido.TryGetValue(c.IdArticulo, out var p) ? p : 0m;
                queda = h + producir - c.Cantidad;
            }
            return new RenglonUso(c.IdArticulo, c.Clave, c.Nombre, c.Unidad, c.Cantidad, hay, queda,
                Falta: e is { Exige: true } && queda is { } q && q < 0);
        }).ToList();
    }

    // El consumo de cada producto por separado, en el orden del documento: cada insumo
    // descuenta de lo que dejó el producto anterior. Un renglón falta solo si el insumo
    // falta en el concentrado y lo que queda tras ese producto es negativo.
    public static IReadOnlyList<RenglonUsoProducto> UsoPorProducto(
        IReadOnlyList<ProductoDocumento> productosEnOrden, IReadOnlyList<RenglonUso> usoConcentrado,
        bool mismoAlmacen)
    {
        // lo que hay antes de la corrida, por artículo, y lo que va quedando
        var existente = new Dictionary<int, RenglonUso>();
        var quedan = new Dictionary<int, decimal?>();
        foreach (var renglon in usoConcentrado)
            if (!existente.ContainsKey(renglon.IdArticulo))
            {
                existente[renglon.IdArticulo] = renglon;
                // Inputs that are not in the summary stay out of `quedan`, so their `queda` is
                // always null.
                quedan[renglon.IdArticulo] = renglon.Hay;
            }

        var detalle = new List<RenglonUsoProducto>();
        foreach (var producto in productosEnOrden)
        {
            foreach (var insumo in producto.Insumos)
            {
                // Here `q` is the stock before this product uses the input. It goes into the row
                // as `Hay`, and `queda` is the stock after.
                var queda = quedan.TryGetValue(insumo.IdArticulo, out var q) ? q - insumo.Cantidad : null;
                if (quedan.ContainsKey(insumo.IdArticulo)) quedan[insumo.IdArticulo] = queda;
                // A per-product row can only be missing if the summary already marks that input as
                // missing. A dip below zero that later output covers is not shown as missing.
                var falta = existente.TryGetValue(insumo.IdArticulo, out var r) && r.Falta
                            && queda is { } restante && restante < 0;
                detalle.Add(new RenglonUsoProducto(producto.IdArticulo, producto.Clave, producto.Nombre,
                    new RenglonUso(insumo.IdArticulo, insumo.Clave, insumo.Nombre, insumo.Unidad,
                        insumo.Cantidad, q, queda, falta)));
            }
            // A product's output is added only after its own inputs are taken. A product never
            // uses what it makes itself, but the products after it can. It is skipped when the
            // stock is unknown.
            if (mismoAlmacen && quedan.TryGetValue(producto.IdArticulo, out var h0) && h0 is { } h)
                quedan[producto.IdArticulo] = h + producto.Cantidad;
        }
        return detalle;
    }

    // La advertencia que se enseña antes de mandar el documento: nombra cuánto falta de
    // cada insumo, o devuelve null si todo alcanza.
    public static string? AvisoFaltantes(IReadOnlyList<RenglonUso> uso)
    {
        // Formatting uses the invariant culture and drops trailing zeros, so a `Queda` of -2.50
        // reads "faltan 2.5", whatever the machine's culture is.
        var faltantes = uso.Where(r => r.Falta && r.Queda is < 0)
            .Select(r => $"{r.Nombre} (faltan {(-r.Queda)!.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}{(string.IsNullOrWhiteSpace(r.Unidad) ? "" : " " + r.Unidad)})")
            .ToList();
        return faltantes.Count == 0 ? null : "No alcanza la existencia de: " + string.Join("; ", faltantes) + ".";
    }
}
