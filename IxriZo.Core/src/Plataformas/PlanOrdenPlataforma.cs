using System.Globalization;

namespace IxriZo.Core.Plataformas;

/// <summary>
/// Convierte una <see cref="OrdenPlataforma"/> en la comanda que IxriZo guarda: los artículos del
/// catálogo salen por su código de producto con su precio e importe, los descuentos se reparten al
/// renglón y las opciones del platillo viajan como modificadores o componentes.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>Un código que no es la clave de un artículo activo del catálogo deja el renglón sin reconocer, y la
/// orden no se acepta.</item>
/// <item>Dentro de un platillo, los grupos, las ranuras de kit y los modificadores se casan con las opciones
/// del catálogo, y se verifica que sean de ese platillo.</item>
/// <item>El descuento del restaurante se reparte en centavos entre los renglones que lo referencian, o entre
/// todos si ninguno lo referencia; la suma cuadra, centavo a centavo, con el total de la orden.</item>
/// <item>Los precios y las cantidades que traen más decimales de los que IxriZo guarda (2 y 3) son un
/// impedimento, no un redondeo: la comanda cobraría otra cosa.</item>
/// </list>
/// Es determinista: no depende de la hora.
/// </remarks>
public static class PlanOrdenPlataforma
{
    /// <summary>La comanda guarda el precio y el descuento en centavos.</summary>
    public const int DecimalesPrecio = 2;

    /// <summary>La comanda guarda la cantidad en milésimas.</summary>
    public const int DecimalesCantidad = 3;

    /// <summary>Redondea al centavo, con los medios lejos del cero (AWAY_FROM_ZERO).</summary>
    public static decimal Redondear(decimal importe) => decimal.Round(importe, DecimalesPrecio, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Planea la comanda de IxriZo a partir de la orden de la plataforma.
    /// </summary>
    /// <param name="orden">La orden de la plataforma.</param>
    /// <param name="catalogo">Los artículos de IxriZo, por ID.</param>
    /// <param name="preciosLista">Opcional: el precio de la lista de precios que la plataforma tiene por
    /// producto (id de artículo de IxriZo → precio vigente). Sirve para detectar que un precio en la
    /// orden no es el de la plataforma.</param>
    /// <param name="opciones">Opcional: las ranuras y los modificadores del catálogo de la tienda, para
    /// aterrizar renglones de platillos compuestos.</param>
    public static PlanComandaPlataforma Planear(
        OrdenPlataforma orden,
        IReadOnlyDictionary<int, ArticuloCatalogo> catalogo,
        IReadOnlyDictionary<int, decimal>? preciosLista = null,
        OpcionesCatalogo? opciones = null)
    {
        ArgumentNullException.ThrowIfNull(orden);
        // A null catalog behaves as an empty one, so every dish ends up unrecognized and the order
        // is blocked.
        catalogo ??= new Dictionary<int, ArticuloCatalogo>();
        opciones ??= OpcionesCatalogo.Ninguna;

        var impedimentos = new List<string>();
        var avisos = new List<string>();
        var renglones = new List<Borrador>();
        var noReconocidos = new List<NoReconocido>();
        var ctx = new Contexto(catalogo, opciones, renglones, noReconocidos, impedimentos);

        if (orden.EsCancelacion)
            impedimentos.Add("Es un aviso de cancelación de la plataforma, no una orden nueva.");
        if (orden.ImpuestosAparte != 0m)
            impedimentos.Add($"La orden trae los impuestos aparte ({Pesos(orden.ImpuestosAparte)}), como en las regiones donde el " +
                             "precio no los incluye; no se acepta hasta revisarla.");
        if (orden.Articulos.Count == 0)
            impedimentos.Add("La orden no trae platillos.");

        foreach (var articulo in orden.Articulos)
            Procesar(articulo, 1m, null, null, ctx);

        foreach (var r in renglones)
        {
            // This check runs after all options are attached, because one line's options can come
            // from several sub-items. Options of 0.333 each add up to a total with more than two
            // decimals.
            if (r.PrecioOpciones != decimal.Round(r.PrecioOpciones, 2))
                impedimentos.Add($"Las opciones de «{r.Descripcion}» suman {Numero(r.PrecioOpciones)} por unidad, con más de " +
                                 "dos decimales: la comanda guarda centavos y cobraría otra cosa.");
        }
        if (noReconocidos.Count > 0)
            impedimentos.Add(noReconocidos.Count == 1
                               ? "Un platillo o modificador no es un artículo de IxriZo."
                               : $"{noReconocidos.Count} platillos o modificadores no son artículos de IxriZo.");

        // This has to run after every option is attached. Bruto includes the option prices, and
        // the proportional split depends on it.
        RepartirDescuentos(orden, renglones, impedimentos, avisos);

        var porLista = new List<DiferenciaLista>();
        if (preciosLista is not null)
        {
            // Una vez por artículo y precio.
            var cotejados = new HashSet<(int, decimal)>();
            foreach (var r in renglones)
            {
                // Each article and price pair is compared against the list only once, however many
                // lines repeat it.
                if (!cotejados.Add((r.IdArticulo, r.Precio))) continue;
                if (!preciosLista.TryGetValue(r.IdArticulo, out var listado))
                    porLista.Add(new DiferenciaLista(r.IdArticulo, r.Descripcion, r.Precio, null));
                else if (decimal.Abs(r.Precio - listado) >= 0.01m)
                    porLista.Add(new DiferenciaLista(r.IdArticulo, r.Descripcion, r.Precio, listado));
            }
            if (porLista.Count > 0)
                avisos.Add(porLista.Count == 1
                             ? "Un platillo trae un precio distinto al de la lista de la plataforma, o no está en ella; se cobra el de la orden."
                             : $"{porLista.Count} platillos traen un precio distinto al de la lista de la plataforma, o no están en ella; se cobra el de la orden.");
        }

        List<RenglonPlataforma> lineas =
        [
            .. renglones.Select(b => new RenglonPlataforma(b.IdArticulo, b.Descripcion, b.Cantidad, b.Precio, b.Descuento, b.Notas, b.Plu, b.DePlatillo)
            {
                Modificadores = b.Modificadores.ToList(),
                Componentes = b.Componentes.ToList(),
            }),
        ];

        var importeLineas = lineas.Sum(r => r.Importe);
        // The charged amount and the fees are rounded to cents before comparing, so sub-cent noise
        // raises no warning.
        var cobradoRedondeado = Redondear(orden.TotalCobrado);
        var cargosRedondeados = Redondear(orden.Cargos.Total);

        if (orden.EsPrueba)
            avisos.Add("Es una orden de prueba de Deliverect.");
        if (!orden.Pagada && orden.PorCobrar > 0m)
            avisos.Add($"La plataforma dice que falta cobrarle {Pesos(orden.PorCobrar)} al cliente.");
        // La diferencia con lo cobrado solo se avisa; la comanda se plantea igual.
        if (cobradoRedondeado > 0m)
        {
            var diferencia = cobradoRedondeado - (importeLineas + cargosRedondeados);
            // For example, 250.00 charged against lines of 230.00 plus fees of 15.00 warns of a
            // 5.00 difference.
            if (decimal.Abs(diferencia) >= 0.01m)
                avisos.Add(
                    $"La plataforma cobró {Pesos(cobradoRedondeado)}; los platillos suman {Pesos(importeLineas)} y los cargos {Pesos(cargosRedondeados)}. " +
                    $"Diferencia de {Pesos(diferencia)} (sin verificar qué incluye lo cobrado).");
        }

        var descuentoRest = Redondear(orden.DescuentoRestaurante);
        var descuentoPlat = Redondear(orden.Descuentos.Sum(d => d.ImportePlataforma));

        return new PlanComandaPlataforma(
            Renglones: lineas,
            NoReconocidos: noReconocidos,
            Diferencias: porLista,
            Cargos: orden.Cargos,
            DescuentoRestaurante: descuentoRest,
            DescuentoPlataforma: descuentoPlat,
            RebajaPlataforma: Redondear(orden.RebajaPlataforma),
            TotalCobrado: cobradoRedondeado,
            Impedimentos: impedimentos.Distinct().ToList(),
            Avisos: avisos.Distinct().ToList());
    }

    // ---------------------------------------------------------------------
    // Emparejar renglones: PLU y grupos de platillos compuestos
    // ---------------------------------------------------------------------

    /// <summary>
    /// Convierte un renglón de la plataforma o un subproducto en su expresión en IxriZo: un artículo del
    /// catálogo, un modificador o un componente de un platillo compuesto. Si no se sabe qué hacer, queda
    /// como renglón no reconocido y la orden no se acepta.
    /// </summary>
    private static void Procesar(ArticuloOrden a, decimal factor, Borrador? destinoNotas, string? nombrePadre, Contexto ctx)
    {
        // An empty name becomes a readable placeholder so the messages never show «».
        var nombre = a.Nombre.Length == 0 ? "(sin nombre)" : a.Nombre;
        // Quantities multiply down the tree. An option for 2 inside a dish ordered 3 times counts
        // 6 when it becomes its own line or when it is validated.
        var cantidad = a.Cantidad * factor;
        ValidarMontos(a, nombre, cantidad, ctx.Impedimentos);

        var plu = PluDeliverect.Interpretar((a.Plu ?? string.Empty).Trim());
        // Dentro de un platillo, un código que no es de artículo es una opción de ese platillo.
        if (destinoNotas is not null && plu.Tipo is not (TipoPlu.Desconocido or TipoPlu.Articulo))
        {
            ProcesarOpcion(a, plu, nombre, factor, destinoNotas, ranuraPadre: null, ctx);
            return;
        }

        var (articulo, motivo) = Resolver(a.Plu ?? string.Empty, nombre, ctx.Catalogo);

        // Un artículo del catálogo es un renglón; sus subartículos cuelgan de él.
        if (articulo is not null)
        {
            var renglon = new Borrador(articulo.IdArticulo, articulo.Nombre, cantidad, a.PrecioUnitario, a.Plu ?? string.Empty, nombrePadre, a.Descuentos);
            renglon.AgregarNota(a.Nota);

            // A zero quantity adds no line, but its sub-items are still processed against it, so
            // their blockers and unrecognized entries still appear.
            if (cantidad > 0)
                ctx.Renglones.Add(renglon);
            foreach (var sub in a.Subarticulos)
                Procesar(sub, cantidad, renglon, articulo.Nombre, ctx);
            return;
        }

        // Dentro de un platillo, una opción que no está en el catálogo y viene sin precio queda como nota
        // del renglón. Una con precio no puede cobrarse como nota.
        if (destinoNotas is not null && a.PrecioUnitario == 0m)
        {
            destinoNotas.AgregarNota(NotaDeModificador(a, nombre));

            foreach (var sub in a.Subarticulos)
                Procesar(sub, cantidad, destinoNotas, nombrePadre, ctx);
            return;
        }

        // Una opción que llega suelta, fuera de un platillo, se explica como tal.
        var motivoReal = destinoNotas is null && plu.Tipo is not (TipoPlu.Desconocido or TipoPlu.Articulo)
            ? $"«{nombre}» ({a.Plu}) es una opción de un platillo, no un platillo: tiene que venir dentro de él."
            : motivo;
        ctx.NoReconocidos.Add(new NoReconocido(a.Plu ?? string.Empty, nombre, a.PrecioUnitario, motivoReal));
        foreach (var sub in a.Subarticulos)
            Procesar(sub, cantidad, null, nombre, ctx);
    }

    /// <summary>
    /// Una opción del platillo por su código. Los PLU llevan el ID del platillo al que pertenecen, así
    /// que se verifica antes de ponerla: una opción de otro platillo jamás entra en este.
    /// </summary>
    private static void ProcesarOpcion(
        ArticuloOrden a, PluInterpretado plu, string nombre, decimal factor,
        Borrador b, RanuraCatalogo? ranuraPadre, Contexto ctx)
    {
        switch (plu.Tipo)
        {
            case TipoPlu.GrupoQuitar:
            case TipoPlu.GrupoAgregar:
                // A group PLU carries its dish id. When it doesn't match, the option is reported
                // instead of attached to the wrong dish.
                if (plu.Id != b.IdArticulo)
                {
                    Ignorada($"El grupo «{nombre}» ({a.Plu}) es de otro platillo, no de «{b.Descripcion}».");
                    return;
                }
                if (a.PrecioUnitario != 0m)
                    ctx.Impedimentos.Add($"El grupo «{nombre}» de «{b.Descripcion}» viene con precio ({Pesos(a.PrecioUnitario)}).");
                RenglonCompuesto(null);
                return;

            case TipoPlu.RanuraKit:
                if (!ctx.Opciones.Ranuras.TryGetValue(plu.Id, out var ranura) || ranura.IdArticuloKit != b.IdArticulo)
                {
                    Ignorada($"La ranura «{nombre}» ({a.Plu}) no es del kit «{b.Descripcion}».");
                    return;
                }
                if (a.PrecioUnitario != 0m)
                    ctx.Impedimentos.Add($"La ranura «{nombre}» de «{b.Descripcion}» viene con precio ({Pesos(a.PrecioUnitario)}).");
                RenglonCompuesto(ranura);
                return;

            case TipoPlu.Modificador:
                if (!ctx.Opciones.Modificadores.TryGetValue(plu.Id, out var mod))
                {
                    Ignorada($"El modificador {plu.Id} («{nombre}») no existe en este catálogo.");
                    return;
                }
                if (!mod.Activo)
                {
                    Ignorada($"El modificador «{mod.Nombre}» ({a.Plu}) está dado de baja.");
                    return;
                }
                // Only an Extra modifier may carry a price. Any other type with a price is a
                // blocker, but it is still attached so the line reflects the order.
                if (mod.Tipo != TipoModificador.Extra && a.PrecioUnitario != 0m)
                    ctx.Impedimentos.Add($"«{mod.Nombre}» de «{b.Descripcion}» es un modificador sin costo en IxriZo y la orden " +
                                         $"lo cobra a {Pesos(a.PrecioUnitario)}: revise la carta de Deliverect.");
                // A remove action on a modifier that adds in the catalog is a blocker, not a
                // silent inversion.
                if (a.Accion == AccionModificador.Quitar && mod.Tipo != TipoModificador.Remover)
                    ctx.Impedimentos.Add($"La orden QUITA «{mod.Nombre}» de «{b.Descripcion}», y en IxriZo ese modificador agrega.");

                // The modifier keeps its quantity per dish, not multiplied by the dish quantity.
                // Its price enters the gross through PrecioOpciones, once per unit of the dish.
                b.Modificadores.Add(new ModificadorRenglon(mod.IdModificador, mod.Nombre, mod.Tipo, a.Cantidad, a.PrecioUnitario));
                b.AgregarNota(a.Nota);
                foreach (var sub in a.Subarticulos)
                    Procesar(sub, b.Cantidad, b, b.Descripcion, ctx);
                return;

            case TipoPlu.OpcionKit:
                var mismo = ranuraPadre is not null && ranuraPadre.IdKitSlot == plu.Id;
                // A kit option under its own slot reuses the slot already resolved. Otherwise it
                // is looked up by id and must belong to this dish's kit.
                var r = mismo ? ranuraPadre! : ctx.Opciones.Ranuras.TryGetValue(plu.Id, out var encontrada) ? encontrada : null;
                if (r is null || r.IdArticuloKit != b.IdArticulo)
                {
                    Ignorada($"«{nombre}» ({a.Plu}) es de una ranura que no es del kit «{b.Descripcion}».");
                    return;
                }
                if (!ctx.Catalogo.TryGetValue(plu.IdArticulo, out var articulo) || articulo is null)
                {
                    Ignorada($"El artículo {plu.IdArticulo} («{nombre}») de la ranura «{r.Etiqueta}» no existe en este catálogo.");
                    return;
                }
                if (!articulo.Activo)
                {
                    Ignorada($"El artículo {plu.IdArticulo} («{articulo.Nombre}») de la ranura «{r.Etiqueta}» está dado de baja.");
                    return;
                }
                b.Componentes.Add(new ComponenteRenglon(r.IdKitSlot, r.Etiqueta, articulo.IdArticulo, articulo.Nombre, a.Cantidad, a.PrecioUnitario));
                if (a.Nota.Length > 0)
                    b.AgregarNota(articulo.Nombre + ": " + a.Nota);
                foreach (var sub in a.Subarticulos)
                    Procesar(sub, b.Cantidad, b, b.Descripcion, ctx);
                return;
        }

        // Cualquier otro tipo se procesa como renglón dentro del platillo.
        Procesar(a, factor, b, b.Descripcion, ctx);

        // La opción queda fuera del platillo y la orden no se acepta.
        void Ignorada(string motivo) =>
            ctx.NoReconocidos.Add(new NoReconocido(a.Plu ?? string.Empty, nombre, a.PrecioUnitario, motivo));

        // Las opciones de un grupo o de una ranura: un artículo (o un código desconocido) entra como
        // platillo dentro de este; lo demás, como opción.
        void RenglonCompuesto(RanuraCatalogo? r)
        {
            foreach (var sub in a.Subarticulos)
            {
                var nombreSub = sub.Nombre.Length == 0 ? "(sin nombre)" : sub.Nombre;
                var pluSub = PluDeliverect.Interpretar((sub.Plu ?? string.Empty).Trim());
                // Articles and unknown codes inside a group become their own lines or notes under
                // this dish. Everything else is validated here, because ProcesarOpcion does not
                // validate.
                if (pluSub.Tipo is TipoPlu.Articulo or TipoPlu.Desconocido)
                {
                    Procesar(sub, b.Cantidad, b, b.Descripcion, ctx);
                    continue;
                }
                ValidarMontos(sub, nombreSub, sub.Cantidad * b.Cantidad, ctx.Impedimentos);
                ProcesarOpcion(sub, pluSub, nombreSub, b.Cantidad, b, r, ctx);
            }
        }
    }

    private static void ValidarMontos(ArticuloOrden a, string nombre, decimal cantidad, List<string> impedimentos)
    {
        if (a.Cantidad <= 0)
            impedimentos.Add($"«{nombre}» viene con cantidad {Numero(a.Cantidad)}.");
        if (a.PrecioUnitario < 0)
            impedimentos.Add($"«{nombre}» viene con precio negativo ({Pesos(a.PrecioUnitario)}).");
        // A price like 10.005 is a blocker, not rounded, because the ticket stores cents.
        if (a.PrecioUnitario != decimal.Round(a.PrecioUnitario, 2))
            impedimentos.Add($"«{nombre}» viene con un precio de más de dos decimales ({Numero(a.PrecioUnitario)}): " +
                             "la comanda guarda centavos y cobraría otra cosa.");
        // This checks the quantity after multiplication. For example, 0.5 inside 0.125 gives
        // 0.0625, which has four decimals and is blocked.
        if (cantidad != decimal.Round(cantidad, 3))
            impedimentos.Add($"«{nombre}» viene con una cantidad de más de tres decimales ({Numero(cantidad)}): " +
                             "la comanda guarda milésimas.");
    }

    /// <summary>
    /// El código de producto de Deliverect es la clave del artículo en IxriZo: entero positivo sin
    /// relleno en el catálogo.
    /// </summary>
    private static (ArticuloCatalogo? Articulo, string Motivo) Resolver(string plu, string nombre, IReadOnlyDictionary<int, ArticuloCatalogo> catalogo)
    {
        // Only surrounding spaces are tolerated. The same trimmed text is what gets matched.
        var texto = (plu ?? string.Empty).Trim();
        if (texto.Length == 0)
            return (null, $"«{nombre}» no trae código de producto.");

        // NumberStyles.None rejects signs, spaces and separators. The round-trip comparison also
        // rejects leading zeros, so "007" does not match item 7.
        if (!int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0
            || !string.Equals(id.ToString(CultureInfo.InvariantCulture), texto, StringComparison.Ordinal))
            return (null, $"El código «{texto}» de «{nombre}» no es la clave de un artículo de IxriZo.");

        if (!catalogo.TryGetValue(id, out var articulo) || articulo is null)
            return (null, $"El artículo {id} («{nombre}») no existe en este catálogo.");
        if (!articulo.Activo)
            return (null, $"El artículo {id} («{articulo.Nombre}») está dado de baja.");

        return (articulo, string.Empty);
    }

    /// <summary>Una opción convertida en nota del renglón: «SIN» si se quita, y «N×» delante si la cantidad
    /// no es uno; la nota de la opción va entre paréntesis.</summary>
    private static string NotaDeModificador(ArticuloOrden a, string nombre)
    {
        // Removing an item ignores the quantity. An added 2 of cheese becomes "2× Queso", and a
        // quantity of 1 shows no prefix.
        var texto = a.Accion == AccionModificador.Quitar
            ? "SIN " + nombre
            : (a.Cantidad != 1m ? Numero(a.Cantidad) + "× " : string.Empty) + nombre;
        return a.Nota.Length > 0 ? texto + " (" + a.Nota + ")" : texto;
    }

    // ---------------------------------------------------------------------
    // Descuentos
    // ---------------------------------------------------------------------

    private static void RepartirDescuentos(OrdenPlataforma orden, List<Borrador> renglones,
        List<string> impedimentos, List<string> avisos)
    {
        // Reference 0 is excluded, so a line pointing at 0 gets the unknown-discount warning.
        var referenciasValidas = orden.Descuentos.Select(d => d.Referencia).Where(r => r != 0).ToHashSet();

        foreach (var renglon in renglones)
            foreach (var referencia in renglon.Referencias)
                if (!referenciasValidas.Contains(referencia))
                    avisos.Add($"«{renglon.Descripcion}» hace referencia a un descuento ({referencia}) que no viene en la orden.");

        // Solo se reparte el descuento que paga el restaurante.
        var totalCentavos = Centavos(orden.DescuentoRestaurante);
        var detalle = orden.Descuentos.Where(d => Centavos(d.ImporteRestaurante) > 0).ToList();
        var sumaDetalle = detalle.Sum(d => Centavos(d.ImporteRestaurante));

        // The detail alone never applies a discount. The order total decides whether there is one.
        if (totalCentavos == 0)
        {
            if (sumaDetalle > 0)
                avisos.Add($"El detalle trae descuentos del restaurante por {Pesos(sumaDetalle)}, pero el descuento total de la orden viene en cero: no se aplicó ninguno.");
            return;
        }

        var brutoTotal = renglones.Sum(b => Centavos(b.Bruto));
        // A discount larger than all the dishes together is a blocker, and no line receives any
        // discount. Each line's Descuento keeps its default of zero.
        if (totalCentavos > brutoTotal)
        {
            impedimentos.Add($"El descuento del restaurante ({Pesos(totalCentavos)}) es mayor que los platillos ({Pesos(brutoTotal)}).");
            return;
        }

        var todos = Enumerable.Range(0, renglones.Count).ToList();
        var asignado = new long[renglones.Count];

        // The per-discount detail is used only when its cents match the order total exactly.
        // Otherwise the total is split proportionally over all lines, so the lines always add up
        // to the order discount.
        if (sumaDetalle == totalCentavos)
        {
            // El detalle reconcilia: cada descuento se aplica a los renglones que su referencia señala.
            long porAplicar = 0;
            foreach (var descuento in detalle)
            {
                var importe = Centavos(descuento.ImporteRestaurante);
                // Reference 0 points to no line. That amount, and any reference that no line
                // carries, goes into one pool split over every line.
                var indices = descuento.Referencia == 0
                                ? []
                                : todos.Where(i => renglones[i].Referencias.Contains(descuento.Referencia)).ToList();
                if (indices.Count == 0)
                {
                    porAplicar += importe;
                    continue;
                }
                Sumar(asignado, RepartirCentavos(importe, indices, renglones));
            }
            if (porAplicar > 0)
                Sumar(asignado, RepartirCentavos(porAplicar, todos, renglones));
        }
        else
        {
            if (sumaDetalle > 0)
                avisos.Add($"El detalle de descuentos del restaurante ({Pesos(sumaDetalle)}) no suma el descuento total " +
                           $"({Pesos(totalCentavos)}); se repartió el total entre todos los platillos.");
            Sumar(asignado, RepartirCentavos(totalCentavos, todos, renglones));
        }

        // Ningún platillo puede quedar con un total negativo.
        long devuelto = 0;
        for (var i = 0; i < renglones.Count; i++)
        {
            var bruto = Centavos(renglones[i].Bruto);
            if (asignado[i] <= bruto) continue;
            devuelto += asignado[i] - bruto;
            asignado[i] = bruto;
        }
        if (devuelto > 0)
        {
            avisos.Add($"Un descuento de platillo era mayor que su importe; lo que sobraba ({Pesos(devuelto)}) se repartió entre los demás platillos.");
            // The returned cents fill lines from the largest gross down, and each line takes only
            // up to its own gross. Since the order total was already checked against the sum of
            // gross amounts, the surplus always finds room.
            foreach (var i in todos.OrderByDescending(i => Centavos(renglones[i].Bruto)).ThenBy(i => i))
            {
                var hueco = Centavos(renglones[i].Bruto) - asignado[i];
                var lleva = Math.Min(hueco, devuelto);
                asignado[i] += lleva;
                devuelto -= lleva;
                if (devuelto == 0) break;
            }
        }

        // The integer cents go back to pesos only here, so every split above works without
        // rounding drift.
        for (var i = 0; i < renglones.Count; i++)
            renglones[i].Descuento = (decimal)asignado[i] / 100m;
    }

    /// <summary>
    /// Reparto proporcional en centavos: cada renglón recibe la parte que le tocó truncada al centavo, y
    /// lo que sobra se le da al renglón de mayor bruto. Así se reparte el total y ningún renglón recibe
    /// un importe negativo.
    /// </summary>
    private static long[] RepartirCentavos(long monto, IReadOnlyList<int> indices, List<Borrador> renglones)
    {
        var salida = new long[renglones.Count];
        if (monto <= 0 || indices.Count == 0) return salida;

        var base_ = indices.Sum(i => Centavos(renglones[i].Bruto));
        // With no gross amount to weigh by, the whole amount goes to the first listed line. The
        // clamp in RepartirDescuentos then spreads anything over that line's gross.
        if (base_ <= 0)
        {
            // Nada que repartir en proporción: todo al primero, y ningún renglón queda en negativo.
            salida[indices[0]] = monto;
            return salida;
        }

        long repartido = 0;
        foreach (var i in indices)
        {
            // Each line's share is truncated to the cent, so the sum never exceeds the amount. For
            // example, 100 cents over gross amounts of 300 and 200 cents gives 60 and 40. Over
            // three lines of 100 each it gives 33, 33 and 33, and the missing cent goes out below.
            var prorrateo = (long)decimal.Floor((decimal)monto * Centavos(renglones[i].Bruto) / base_);
            salida[i] = prorrateo;
            repartido += prorrateo;
        }

        // The remainder is always smaller than the number of lines, because each line loses less
        // than one cent to truncation.
        var sobrante = monto - repartido;
        if (sobrante > 0)
        {
            // Ties on gross amount go to the lowest index, so the same order always gives the same
            // split.
            var mayor = indices.OrderByDescending(i => Centavos(renglones[i].Bruto)).ThenBy(i => i).First();
            salida[mayor] += sobrante;
        }
        return salida;
    }

    private static void Sumar(long[] destino, long[] origen)
    {
        // Both arrays are as long as the line list, because RepartirCentavos always allocates one
        // slot per line.
        for (var i = 0; i < destino.Length; i++) destino[i] += origen[i];
    }

    /// <summary>
    /// The amount is rounded half away from zero to whole cents: 1.005 becomes 101 and -1.005
    /// becomes -101.
    /// </summary>
    private static long Centavos(decimal importe) => (long)decimal.Round(importe * 100m, 0, MidpointRounding.AwayFromZero);

    private static string Pesos(long centavos) => Pesos(centavos / 100m);

    private static string Pesos(decimal importe) => (importe < 0 ? "-$" : "$") + decimal.Abs(importe).ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static string Numero(decimal n) => n.ToString("0.####", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------------
    // Estado intermedio del plan
    // ---------------------------------------------------------------------

    /// <summary>
    /// Estado intermedio del plan: los platillos que IxriZo aceptó y la razón de los que quedaron fuera.
    /// </summary>
    private sealed record Contexto(
        IReadOnlyDictionary<int, ArticuloCatalogo> Catalogo,
        OpcionesCatalogo Opciones,
        List<Borrador> Renglones,
        List<NoReconocido> NoReconocidos,
        List<string> Impedimentos);

    /// <summary>
    /// Platillo en forma de trabajo. El descuento se reparte en centavos y se fija al final.
    /// </summary>
    private sealed class Borrador
    {
        public Borrador(int idArticulo, string descripcion, decimal cantidad, decimal precio, string plu, string? dePlatillo, IReadOnlyList<int> referencias)
        {
            IdArticulo = idArticulo;
            Descripcion = descripcion;
            Cantidad = cantidad;
            Precio = precio;
            Plu = plu;
            DePlatillo = dePlatillo;
            Referencias = referencias;
        }

        public int IdArticulo { get; }
        public string Descripcion { get; }
        public decimal Cantidad { get; }
        public decimal Precio { get; }
        public string Plu { get; }
        public string? DePlatillo { get; }
        public IReadOnlyList<int> Referencias { get; }

        public decimal Descuento { get; set; }
        public decimal PrecioOpciones => Modificadores.Sum(m => m.Extra) + Componentes.Sum(c => c.Extra);
        /// <summary>
        /// The gross amount is rounded half away from zero. For example, 2 × (85.50 + 12.25) is
        /// 195.50.
        /// </summary>
        public decimal Bruto => PlanOrdenPlataforma.Redondear(Cantidad * (Precio + PrecioOpciones));

        public List<ModificadorRenglon> Modificadores { get; } = new();
        public List<ComponenteRenglon> Componentes { get; } = new();

        private readonly List<string> _notas = new();
        public string Notas => string.Join("; ", _notas);
        /// <summary>
        /// Blank notes are dropped and the rest are trimmed, so the joined text has no empty "; ;"
        /// segments.
        /// </summary>
        public void AgregarNota(string nota)
        {
            if (!string.IsNullOrWhiteSpace(nota))
                _notas.Add(nota.Trim());
        }
    }
}
